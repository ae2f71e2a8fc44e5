/*
 * Builds a settings dialog for a CAD-style editor covering the hover-highlight preview, the
 * area-selection colors and opacity, and a bitmask of object kinds excluded from hover preview.
 * Each control's handler writes straight into the public fields and then calls Sync, which
 * refreshes labels, swatches and enablement and redraws both preview bitmaps with SkiaSharp. OK
 * sets DialogResult while Cancel only closes, so callers read the fields after checking the
 * result. The Advanced button opens a nested dialog whose checkboxes rebuild PreviewFilter only on
 * OK.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace Dalmerix.Studio;

// "Visual Effect" settings: the selection-hover preview, the area-selection colors and opacity, and the
// Advanced dialog's "do not hover-tint these objects" filter.
public sealed class VisualEffectDialog : AvaDialog
{
    /// <summary>
    /// Bitmask made of the Item1 values in Filters; only Advanced rewrites it, and only after its
    /// OK.
    /// </summary>
    public int PreviewFilter;
    public int WindowColor;   // ACI swatches (1..255)
    public int CrossingColor;
    /// <summary>
    /// Percentage shown on the slider and passed to the area-fill color.
    /// </summary>
    public int Opacity;
    public bool Area;

    private readonly Image hoverImg, areaImg;
    private readonly CheckBox area;
    private readonly Button winBtn, crossBtn;
    private readonly Slider opacity;
    private readonly TextBlock opVal;

    // Test hook: returns the simulated Advanced dialog result; null in real runs (modal dialog path).
    internal static Func<Window, bool?>? AdvancedProbe;

    /// <summary>
    /// W and H are the preview Image sizes in layout units; Png renders at twice this size.
    /// </summary>
    private const int W = 220, H = 150, Px = 2;

    /// <summary>
    /// Picks the English or Vietnamese text according to Lang.En.
    /// </summary>
    private static string L(string vi, string en) => Lang.En ? en : vi;

    public VisualEffectDialog(int previewFilter, bool areaOn, int winAci, int crossAci, int opacityPct)
    {
        PreviewFilter = previewFilter; Area = areaOn; WindowColor = winAci; CrossingColor = crossAci; Opacity = opacityPct;
        Title = L("Hiệu ứng hiển thị", "Visual Effect Settings"); SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;

        hoverImg = new Image { Width = W, Height = H, Stretch = Stretch.Uniform };
        areaImg = new Image { Width = W, Height = H, Stretch = Stretch.Uniform };
        area = new CheckBox();
        winBtn = new Button { Width = 150, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(4, 3, 4, 3) };
        crossBtn = new Button { Width = 150, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(4, 3, 4, 3) };
        opacity = new Slider { Minimum = 0, Maximum = 100, Width = 150, IsSnapToTickEnabled = true, TickFrequency = 1, SmallChange = 1, LargeChange = 10, VerticalAlignment = VerticalAlignment.Center };
        opVal = new TextBlock { Width = 34, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        // Names let tests locate each control.
        hoverImg.Name = "hover"; areaImg.Name = "areaimg"; area.Name = "area"; winBtn.Name = "window"; crossBtn.Name = "crossing"; opacity.Name = "opacity"; opVal.Name = "opacityval";

        var advanced = new Button { Content = L("Tùy chọn nâng cao…", "Advanced Options..."), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        advanced.Name = "advanced";
        advanced.Click += (_, __) => Advanced();
        var hgrp = Group(L("Hiệu ứng tô sáng khi rê", "Selection Preview Effect"), Frame(hoverImg), advanced);
        area.Content = L("Tô màu vùng khung chọn", "Indicate selection area");
        area.IsChecked = Area;
        // An indeterminate checkbox counts as off.
        area.IsCheckedChanged += (_, __) => { Area = area.IsChecked ?? false; Sync(); };
        // PickAci returns 0 on cancel, so the guard keeps the previous color.
        winBtn.Click += (_, __) => { int v = PickAci(WindowColor); if (v > 0) { WindowColor = v; Sync(); } };
        crossBtn.Click += (_, __) => { int v = PickAci(CrossingColor); if (v > 0) { CrossingColor = v; Sync(); } };
        // This runs before ValueChanged is hooked, so the clamp affects only the slider; an
        // incoming 150 shows 100 while Opacity keeps 150 until the slider moves.
        opacity.Value = Math.Max(0, Math.Min(100, Opacity));
        opacity.ValueChanged += (_, __) => { Opacity = (int)Math.Round(opacity.Value); Sync(); };
        var opRow = new StackPanel { Orientation = Orientation.Horizontal };
        opRow.Children.Add(opacity); opRow.Children.Add(opVal);
        var agrp = Group(L("Hiệu ứng khung chọn", "Area Selection Effect"),
            Frame(areaImg), area,
            Line(L("Màu khung chọn (Window):", "Window selection color:"), winBtn),
            Line(L("Màu khung cắt (Crossing):", "Crossing selection color:"), crossBtn),
            Line(L("Độ đục vùng chọn (%):", "Selection area opacity:"), opRow));

        var body = new StackPanel { Orientation = Orientation.Horizontal, Margin = DlgUi.Pad };
        hgrp.Margin = new Thickness(0, 0, 12, 0);
        body.Children.Add(hgrp); body.Children.Add(agrp);
        var ok = DlgUi.Btn("OK", accent: true); ok.Name = "ok"; ok.Width = 90;
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true); cancel.Name = "cancel"; cancel.Width = 90;
        // Handlers have already written the fields live, so the caller should use them only when
        // DialogResult is true.
        ok.Click += (_, __) => DialogResult = true; cancel.Click += (_, __) => Close();
        var root = new StackPanel();
        root.Children.Add(body);
        var btns = DlgUi.Bar(ok, cancel);
        btns.Margin = DlgUi.BarPad;
        root.Children.Add(btns);
        Content = root;
        // Initial pass so the previews, swatches and enabled states exist before the dialog is
        // shown.
        Sync();
    }

    private static readonly IBrush GroupLine = new SolidColorBrush(Color.FromRgb(74, 85, 96));

    private static Control Group(string head, params Control[] kids)
    {
        var inner = new StackPanel { Margin = new Thickness(8, 6, 8, 8) };
        // Every non-Border child gets a top margin of at least 6; preview frames keep theirs so
        // the image sits flush under the group border.
        foreach (var k in kids) { if (k is not Border) k.Margin = new Thickness(k.Margin.Left, Math.Max(k.Margin.Top, 6), k.Margin.Right, k.Margin.Bottom); inner.Children.Add(k); }
        var box = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        box.Children.Add(new TextBlock { Text = head, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 0, 0, 2) });
        box.Children.Add(new Border { BorderBrush = GroupLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Child = inner });
        return box;
    }

    // A thin container that hugs a bitmap frame without stretching it.
    private static Border Frame(Image img) =>
        new() { BorderBrush = GroupLine, BorderThickness = new Thickness(1), Child = img, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Lays out a fixed 190-wide label to the left of a control, so the rows line up.
    /// </summary>
    private static Control Line(string label, Control box)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = label, Width = 190, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(box);
        return row;
    }

    // Pops the ACI color dialog; 0 = cancel, else an ACI index for previews/colorref.
    private int PickAci(int cur)
    {
        // The current ACI value is narrowed to short for the color dialog; a null result means the
        // user cancelled.
        var pick = ColorDialog.Pick(this, new ACadSharp.Color((short)cur), false);
        if (pick == null) return 0;
        ACadSharp.Color c = pick.Value;
        // Indexed colors in 1..255 are returned as they are; true colors and out-of-range indexes
        // go to the nearest-palette search.
        if (!c.IsTrueColor && c.Index >= 1 && c.Index <= 255) return c.Index;
        // RGB pick: nearest ACI in the palette.
        int best = 7; double bd = double.MaxValue;
        for (short i = 1; i <= 255; i++)
        {
            var p = new ACadSharp.Color(i).GetRgb();
            double d = Sq(p[0] - c.R) + Sq(p[1] - c.G) + Sq(p[2] - c.B);
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    private static double Sq(double v) => v * v;

    /// <summary>
    /// Called after every change; it rebuilds all visible state from the fields, so the order in
    /// which handlers fire doesn't matter.
    /// </summary>
    private void Sync()
    {
        opVal.Text = Opacity.ToString(CultureInfo.InvariantCulture);
        winBtn.Content = Swatch(WindowColor);
        crossBtn.Content = Swatch(CrossingColor);
        // A single Area flag drives the enabled state of both color buttons and the slider.
        winBtn.IsEnabled = crossBtn.IsEnabled = (opacity.IsEnabled = Area);
        hoverImg.Source = Png(DrawHover);
        areaImg.Source = Png(DrawArea);
    }

    /// <summary>
    /// Builds the button content: a 14×14 color square followed by "Color n" in the current
    /// language.
    /// </summary>
    private static Control Swatch(int aci)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Border { Width = 14, Height = 14, Background = ColorDialog.BrushOf(new ACadSharp.Color((short)aci)),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = (Lang.En ? "Color " : "Màu ") + aci, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>Test hook: set both area-preview ACI colors, then render the same previews.</summary>
    public void TestSetColors(int winAci, int crossAci)
    {
        // Zero or negative values leave a color unchanged, and values above 255 are capped, so
        // TestSetColors(300, 0) sets WindowColor to 255 only.
        if (winAci > 0) WindowColor = Math.Min(255, winAci);
        if (crossAci > 0) CrossingColor = Math.Min(255, crossAci);
        Sync();
    }

    /// <summary>Test observation: both preview bitmaps rendered onto the dialog.</summary>
    public bool TestHasPreview => hoverImg.Source != null && areaImg.Source != null;

    /// <summary>
    /// Renders one preview into an off-screen Skia bitmap and converts it for Avalonia; draw
    /// routines work in 220×150 units.
    /// </summary>
    private static Bitmap Png(Action<SKCanvas> draw)
    {
        // 440×300 is 2×W by 2×H, matching the Scale(2) below, so the Uniform stretch shows it at
        // W×H with doubled detail.
        using var skBmp = new SKBitmap(440, 300, false);
        using var canvas = new SKCanvas(skBmp);
        canvas.Clear(new SKColor(33, 40, 48));
        canvas.Scale(2f, 2f);
        draw(canvas);
        canvas.Flush();
        return AvaUi.ToBitmap(skBmp);
    }

    // Three primitives to rubber-band: a rectangle, a circle, a line.
    private static void Shapes(SKCanvas c, SKPaint p)
    {
        // Shared by both previews so the hover tint and the selection boxes sit on the same
        // shapes.
        c.DrawRect(new SKRect(30, 28, 120, 92), p);
        c.DrawCircle(160, 60, 30, p);
        c.DrawLine(24, 122, 196, 108, p);
    }

    /// <summary>
    /// Redraws the circle over its plain stroke with the hover color and a thicker line, then adds
    /// a snap marker.
    /// </summary>
    private void DrawHover(SKCanvas c)
    {
        using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(200, 204, 210) };
        Shapes(c, p);
        // Hovered circle: the hover tint.
        p.Color = EditController.HoverColor; p.StrokeWidth = 2.2f; c.DrawCircle(160, 60, 30, p);
        // The snap square on the hovered circle's perimeter, in gray.
        p.Color = new SKColor(230, 230, 230); p.StrokeWidth = 1; p.IsAntialias = false;
        // A 10-unit square centered near the circle's rightmost point (190, 60).
        c.DrawRect(new SKRect(185.5f, 55.5f, 195.5f, 65.5f), p);
    }

    private void DrawArea(SKCanvas c)
    {
        using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(200, 204, 210) };
        using var fill = new SKPaint { Style = SKPaintStyle.Fill };
        Shapes(c, p);
        // Window box over the rectangle, Crossing box over the circle; filled only when area color is on.
        var winRect = new SKRect(14, 16, 104, 100);
        // The window box encloses the rectangle; the crossing box overlaps the circle and the
        // line.
        var crossRect = new SKRect(116, 46, 206, 134);
        // Fills appear only when area coloring is on; outlines are drawn either way.
        if (Area)
        {
            fill.Color = EditController.AreaFillOf(WindowColor, Opacity); c.DrawRect(winRect, fill);
            fill.Color = EditController.AreaFillOf(CrossingColor, Opacity); c.DrawRect(crossRect, fill);
        }
        // Outlines are drawn after the fills so they stay on top.
        p.IsAntialias = false;
        p.Color = EditController.AreaEdgeOf(WindowColor); c.DrawRect(winRect, p);
        p.Color = EditController.AreaEdgeOf(CrossingColor);
        // A 6-on, 4-off dash sets the crossing box apart from the solid window box.
        using var dash = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0);
        p.PathEffect = dash; c.DrawRect(crossRect, p);
        // Clears the effect from the paint before the dash is disposed at the end of the method.
        p.PathEffect = null;
    }
    /// <summary>
    /// Builds one checkbox for each Filters entry, checked when its bit is set in PreviewFilter. On
    /// OK the mask is rebuilt from zero, so bits not listed in Filters are dropped; checking Tables
    /// and Hatches gives 4 | 16 = 20.
    /// </summary>
    private void Advanced()
    {
        var d = new AvaDialog { Title = L("Tùy chọn nâng cao — tô sáng khi rê", "Advanced Preview Options"), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
        var cb = new CheckBox[Filters.Length];
        var box = new StackPanel { Margin = new Thickness(8, 0, 8, 2) };
        for (int i = 0; i < Filters.Length; i++)
        {
            // Negative vertical margins pack the checkbox rows closer together.
            cb[i] = new CheckBox { Content = Lang.En ? Filters[i].Item3 : Filters[i].Item2, IsChecked = (PreviewFilter & Filters[i].Item1) != 0, Margin = new Thickness(0, -2, 0, -2) };
            // Names such as "f32" let tests find a checkbox by its bit.
            cb[i].Name = "f" + Filters[i].Item1;
            box.Children.Add(cb[i]);
        }
        var body = Group(L("Không tô sáng khi rê các đối tượng:", "Exclude objects from selection preview:"), box);
        body.Margin = DlgUi.Pad;
        var ok = DlgUi.Btn("OK", accent: true); ok.Name = "ok"; ok.Width = 90;
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true); cancel.Name = "cancel"; cancel.Width = 90;
        ok.Click += (_, __) => d.DialogResult = true; cancel.Click += (_, __) => d.Close();
        var root = new StackPanel();
        root.Children.Add(body);
        var btns = DlgUi.Bar(ok, cancel);
        btns.Margin = DlgUi.BarPad;
        root.Children.Add(btns);
        d.Content = root;
        // When the test hook is set, it supplies the result in place of showing the modal.
        bool? r = AdvancedProbe != null ? AdvancedProbe(d) : Dlg.ShowModal(d, this);
        // Cancel or closing the window leaves PreviewFilter unchanged.
        if (r != true) return;
        int f = 0;
        for (int i = 0; i < Filters.Length; i++) if (cb[i].IsChecked == true) f |= Filters[i].Item1;
        PreviewFilter = f;
    }

    /// <summary>
    /// Each entry holds the bit value, the Vietnamese label and the English label; list order sets
    /// display order, so Groups (32) appears before MTEXT (8).
    /// </summary>
    private static readonly Tuple<int, string, string>[] Filters = new[]
    {
        Tuple.Create(1, "Đối tượng trên lớp khóa", "Locked layer objects"),
        Tuple.Create(2, "Tham chiếu ngoài (XREF)", "Xrefs"),
        Tuple.Create(4, "Bảng", "Tables"),
        Tuple.Create(32, "Nhóm", "Groups"),
        Tuple.Create(8, "Chữ nhiều dòng (MTEXT)", "Multiline text"),
        Tuple.Create(16, "Mặt cắt (HATCH)", "Hatches"),
    };
}
