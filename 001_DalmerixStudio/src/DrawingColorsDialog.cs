/*
 * Lets the user pick background, crosshair and grid colours for the 2D model view and the sheet
 * view. Each choice is kept as a #RRGGBB string in Colors, where an empty string means the
 * built-in default. Picking a context refills the element list, Key maps the selected element to a
 * colour key, and Sync refreshes the swatch button and redraws the preview from Colors. The
 * filling flag stops the SelectionChanged handlers from running while lists are changed in code,
 * and the Test members drive the same path without clicks. The static Apply pushes a saved
 * dictionary into the renderer and edit-controller statics.
 */
using System;
using System.Collections.Generic;
using ACadSharp;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Drawing Window Colors / Màu khung vẽ:
/// context list (2D model space / sheet) + element list (background/crosshairs/grid major/grid minor)
/// + colour picker button + live preview pane.</summary>
public sealed class DrawingColorsDialog : AvaDialog
{
    /// <summary>
    /// Every colour key the dialog manages; the "model_" and "layout_" prefixes are what the
    /// restore-context button matches on.
    /// </summary>
    private static readonly string[] Keys =
    {
        "model_bg", "model_cross", "model_gridmaj", "model_gridmin",
        "layout_bg", "layout_cross"
    };

    /// <summary>
    /// Key to "#RRGGBB" or "" (default); the constructor fills every entry of Keys, so indexing by
    /// any of them never throws.
    /// </summary>
    public readonly Dictionary<string, string> Colors = new();

    private readonly ListBox ctx;       // model/layout context list
    private readonly ListBox elem;      // element list (background/crosshairs/grid major/grid minor per context)
    private readonly Button colorBtn;   // color picker button (swatch + text)
    private readonly Image preview;     // live preview pane
    private string colorText;           // current element's color label
    /// <summary>
    /// True while the code itself sets ItemsSource or SelectedIndex, so the selection handlers
    /// don't refill or sync halfway through.
    /// </summary>
    private bool filling;

    /// <summary>
    /// When set, PickColor calls this instead of opening ColorDialog; it gets the current colour,
    /// and a null result cancels the change.
    /// </summary>
    internal static Func<SKColor, SKColor?>? PickProbe;

    private static readonly IBrush FrameLine = new SolidColorBrush(Avalonia.Media.Color.FromRgb(74, 85, 96));

    private const int PW = 520, PH = 150;      // preview logical size
    private const int Px = 2;                   // render scale

    /// <summary>
    /// Returns the English text when Lang.En is set, otherwise the Vietnamese one.
    /// </summary>
    private static string L(string vi, string en) => Lang.En ? en : vi;

    public DrawingColorsDialog(IDictionary<string, string>? init)
    {
        // Only keys in Keys are copied from init; a missing key or a null value becomes "", so it
        // shows as default.
        foreach (var k in Keys) Colors[k] = init != null && init.TryGetValue(k, out var c) ? c ?? "" : "";
        Title = L("Màu khung vẽ", "Drawing Window Colors");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ctx = new ListBox { Width = 190, Height = 124 }; ctx.Name = "context";
        elem = new ListBox { Width = 220, Height = 124 }; elem.Name = "list";
        DlgUi.Compact(ctx); DlgUi.Compact(elem);
        ctx.ItemsSource = new List<string> { L("Không gian mô hình 2D", "2D model space"), L("Tờ / Layout", "Sheet / layout") };
        ctx.SelectedIndex = 0;
        // Changing the context swaps the element list, because the sheet context has only two
        // elements.
        ctx.SelectionChanged += (_, _) => { if (!filling) FillElems(); };
        elem.SelectionChanged += (_, _) => { if (!filling) Sync(); };
        colorBtn = new Button { Width = 170, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(4, 3) }; colorBtn.Name = "color";
        colorBtn.Click += (_, _) => PickColor();
        preview = new Image { Width = PW, Height = PH, Stretch = Stretch.Uniform }; preview.Name = "preview";
        colorText = "";

        // restore-element button under the color picker, preview frame, then context restore buttons
        var restore = Btn(L("Trả phần tử về mặc định", "Restore current element"), "restore",
            () => { var key = Key(); if (key != null) { Colors[key] = ""; Sync(); } });

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = DlgUi.Pad };
        top.Children.Add(Col(L("Ngữ cảnh:", "Context:"), ctx));
        top.Children.Add(Col(L("Phần tử giao diện:", "Interface element:"), elem));
        var right = new StackPanel();
        right.Children.Add(colorBtn);
        restore.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        right.Children.Add(restore);
        var colBox = Col(L("Màu:", "Color:"), right); colBox.Margin = new Avalonia.Thickness(0);
        top.Children.Add(colBox);

        var frame = new Border
        {
            BorderBrush = FrameLine, BorderThickness = new Avalonia.Thickness(1),
            Child = preview, Margin = new Avalonia.Thickness(14, 10, 14, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(14, 10, 14, 0) };
        bottom.Children.Add(Btn(L("Trả ngữ cảnh về mặc định", "Restore current context"), "restorectx",
            () => { foreach (var k in Keys) if (k.StartsWith(CtxPrefix()))Colors[k] = ""; Sync(); }));
        bottom.Children.Add(Btn(L("Trả mọi ngữ cảnh", "Restore all contexts"), "restoreall",
            () => { foreach (var k in Keys) Colors[k] = ""; Sync(); }));
        // classic colours: black model background, white crosshairs, default grid
        bottom.Children.Add(Btn(L("Màu cổ điển", "Restore classic colors"), "classic",
            () => { Colors["model_bg"] = "#000000"; Colors["model_cross"] = "#FFFFFF";
                Colors["model_gridmaj"] = ""; Colors["model_gridmin"] = ""; Sync(); }));

        var ok = DlgUi.Btn(L("Áp dụng và đóng", "Apply & Close"), true, false);
        // Only DialogResult is set here; what happens to the window then is left to AvaDialog.
        ok.Name = "ok"; ok.Click += (_, _) => { DialogResult = true; };
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true);
        cancel.Name = "cancel"; cancel.Click += (_, _) => Close();
        var bar = DlgUi.Bar(ok, cancel);
        bar.Margin = DlgUi.BarPad;

        var body = new StackPanel();
        body.Children.Add(top);
        body.Children.Add(frame);
        body.Children.Add(bottom);
        body.Children.Add(bar);
        Content = body;

        // Fills the element list for the initial model context, which also selects the first
        // element and runs the first Sync.
        FillElems();
    }

    /// <summary>
    /// Wraps a control under a caption with a right margin, so the three columns of the top row
    /// stay apart.
    /// </summary>
    private static StackPanel Col(string head, Control body)
    {
        var sp = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 12, 0) };
        sp.Children.Add(new TextBlock { Text = head, Margin = new Avalonia.Thickness(0, 0, 0, 3) });
        sp.Children.Add(body);
        return sp;
    }

    /// <summary>
    /// Builds a named button that runs the action on each click; the name lets the buttons be found
    /// by name.
    /// </summary>
    private static Button Btn(string text, string name, Action a)
    {
        var b = new Button { Content = text, Padding = new Avalonia.Thickness(8, 3),
            Margin = new Avalonia.Thickness(0, 0, 6, 0) };
        b.Name = name;
        b.Click += (_, _) => a();
        return b;
    }

    // ----- logic -----

    private string CtxPrefix() => ctx.SelectedIndex == 1 ? "layout_" : "model_";

    /// <summary>
    /// The element index is read against the current context's order: for the sheet, index 1 is
    /// "layout_cross", and index 2 or 3 there gives null.
    /// </summary>
    private string? Key()
    {
        int sel = elem.SelectedIndex;
        if (sel < 0) return null;
        var keys = ctx.SelectedIndex == 1
            ? new[] { "layout_bg", "layout_cross" }
            : new[] { "model_bg", "model_cross", "model_gridmaj", "model_gridmin" };
        return sel < keys.Length ? keys[sel] : null;
    }

    /// <summary>
    /// Background and crosshairs come first in both contexts, so after a context switch the order
    /// still matches the key arrays in Key.
    /// </summary>
    private void FillElems()
    {
        var items = new List<string>
        {
            L("Nền", "Uniform background"),
            L("Chữ thập", "Crosshairs"),
        };
        if (ctx.SelectedIndex != 1)
        {
            items.Add(L("Đường lưới chính", "Grid major lines"));
            items.Add(L("Đường lưới phụ", "Grid minor lines"));
        }
        filling = true;
        try
        {
            elem.ItemsSource = items;
            // Selecting index 0 while filling is set keeps Sync from firing twice; it runs once
            // below.
            elem.SelectedIndex = 0;
        }
        finally { filling = false; }
        Sync();
    }

    /// <summary>
    /// Does nothing when no element is selected; cancelling either picker leaves Colors unchanged.
    /// </summary>
    private void PickColor()
    {
        string? key = Key();
        if (key == null) return;
        var cur = Cur(key);
        SKColor? chosen;
        if (PickProbe != null)
        {
            chosen = PickProbe(cur);
            if (chosen == null) return;
        }
        else
        {
            // Packs the current colour as 0xRRGGBB, e.g. (255,128,0) becomes 0xFF8000, to seed the
            // picker.
            var acad = ColorDialog.Pick(this, ACadSharp.Color.FromTrueColor((uint)cur.Red << 16 | (uint)cur.Green << 8 | cur.Blue), false);
            if (acad == null) return;
            if (acad.Value.IsTrueColor)
                chosen = new SKColor(acad.Value.R, acad.Value.G, acad.Value.B);
            else
            {
                // A non-true-colour pick is turned into RGB through GetRgb, so Colors always
                // stores a plain #RRGGBB.
                var span = acad.Value.GetRgb();
                chosen = new SKColor(span[0], span[1], span[2]);
            }
        }
        Colors[key] = Hex(chosen.Value);
        Sync();
    }

    /// <summary>
    /// The swatch always shows the effective colour, the default one too, while the label says
    /// "Default" whenever the stored entry is empty.
    /// </summary>
    private void Sync()
    {
        string? key = Key();
        if (key == null) return;
        var c = Cur(key);
        bool isDefault = string.IsNullOrEmpty(Colors[key]);
        colorText = isDefault ? L("Mặc định", "Default") : Hex(c);

        // button content = color swatch + text
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new Border
        {
            Width = 14, Height = 14,
            Background = ThemeAva.Data(new SolidColorBrush(Avalonia.Media.Color.FromRgb(c.Red, c.Green, c.Blue))),
            BorderBrush = Brushes.Gray, BorderThickness = new Avalonia.Thickness(1),
            Margin = new Avalonia.Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock { Text = colorText, VerticalAlignment = VerticalAlignment.Center });
        colorBtn.Content = content;

        preview.Source = RenderPreview();
    }

    /// <summary>
    /// Sets both lists in code the way a user would, with the handlers held off so Sync runs only
    /// once at the end.
    /// </summary>
    public void TestSelect(int context, int element)
    {
        filling = true;
        try { ctx.SelectedIndex = context; }
        finally { filling = false; }
        FillElems();
        filling = true;
        try { elem.SelectedIndex = element; }
        finally { filling = false; }
        Sync();
    }

    public string? TestKey => Key();

    /// <summary>
    /// Refuses unknown keys and non-empty strings that are not strict #RRGGBB; a null or empty hex
    /// resets the entry to default.
    /// </summary>
    public bool TestSet(string? key, string? hex)
    {
        if (key == null || !Colors.ContainsKey(key) || !string.IsNullOrEmpty(hex) && !ParseHex(hex, out _))
            return false;
        Colors[key] = hex ?? "";
        Sync();
        return true;
    }

    public string TestColorText => colorText;

    public bool TestHasPreview => preview.Source != null;

    /// <summary>
    /// Any key not listed, "layout_cross" included, falls through to the dark crosshair colour.
    /// </summary>
    public static SKColor Default(string key) => key switch
    {
        "model_bg"                       => SceneRenderer.BackgroundDefault,
        "model_cross"                    => new SKColor(235, 235, 235),
        "model_gridmaj"                  => new SKColor(58, 67, 78),
        "model_gridmin"                  => new SKColor(44, 52, 61),
        "layout_bg"                      => PaperRender.AroundDefault,
        _                                => new SKColor(30, 34, 38),      // layout_cross
    };

    /// <summary>#RRGGBB from any SKColor.</summary>
    public static string Hex(SKColor c) =>
        "#" + c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");

    /// <summary>Strict parser: #RRGGBB → SKColor; false on failure.</summary>
    public static bool ParseHex(string s, out SKColor c)
    {
        // Only seven-character strings starting with '#' are tried; a non-hex pair makes
        // Convert.ToByte throw, and the catch turns that into false.
        c = default;
        if (string.IsNullOrEmpty(s) || s.Length != 7 || s[0] != '#') return false;
        try
        {
            c = new SKColor(
                Convert.ToByte(s.Substring(1, 2), 16),
                Convert.ToByte(s.Substring(3, 2), 16),
                Convert.ToByte(s.Substring(5, 2), 16));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Parse Colors[key] or fall back to Default.</summary>
    private SKColor Cur(string key)
    {
        // An empty, missing or malformed entry gives the default colour for that key.
        if (!Colors.TryGetValue(key, out var v) || !ParseHex(v, out var c))
            return Default(key);
        return c;
    }

    /// <summary>Live preview pane for the selected context: logical 520×150, rendered at 2×.</summary>
    private Avalonia.Media.Imaging.Bitmap RenderPreview()
    {
        bool layoutCtx = ctx.SelectedIndex == 1;
        // The bitmap is 1040×300 pixels; the Scale(2, 2) after clearing lets all the drawing below
        // use 520×150 logical units.
        const int w = PW * Px, h = PH * Px;
        using var bmp = new SKBitmap(w, h, false);
        using var c = new SKCanvas(bmp);
        using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        var bg = Cur(layoutCtx ? "layout_bg" : "model_bg");
        c.Clear(bg);
        c.Scale(Px, Px);
        // Weighted brightness decides contrast: a white background gives 255 > 128 (light), so the
        // sample lines and derived grid go toward black.
        bool light = (0.299 * bg.Red + 0.587 * bg.Green + 0.114 * bg.Blue) > 128;
        if (layoutCtx)
        {
            // white paper rect with a thin border and a sample circle
            using (var paper = new SKPaint { Color = SKColors.White })
                c.DrawRect(new SKRect(110, 15, 410, 135), paper);
            p.Color = new SKColor(30, 30, 30);
            c.DrawRect(new SKRect(130, 30, 390, 120), p);
            c.DrawCircle(PW / 2, PH / 2, 30, p);
        }
        else
        {
            var minor = Cur("model_gridmin");
            var major = Cur("model_gridmaj");
            // An empty grid entry on a non-default background is derived from that background
            // instead of the fixed default. For a black background, mixing 8% toward white gives
            // (20,20,20) for minor lines and 18% gives (45,45,45) for major lines.
            if (string.IsNullOrEmpty(Colors["model_gridmin"])
                && Hex(bg) != Hex(SceneRenderer.BackgroundDefault))
                minor = Mix(bg, light ? SKColors.Black : SKColors.White, 0.08);
            if (string.IsNullOrEmpty(Colors["model_gridmaj"])
                && Hex(bg) != Hex(SceneRenderer.BackgroundDefault))
                major = Mix(bg, light ? SKColors.Black : SKColors.White, 0.18);
            // Vertical lines every 10 units, x = 0 to 51; each fifth line (x = 0, 5, 10 …) uses
            // the major colour, so major lines fall every 50 units.
            for (int x = 0; x * 10 < PW; x++)
            {
                p.Color = (x % 5 == 0) ? major : minor;
                c.DrawLine(x * 10 + 0.5f, 0, x * 10 + 0.5f, PH, p);
            }
            // Horizontal lines follow the same rule: y = 0 to 14, with a major line every 50
            // units.
            for (int y = 0; y * 10 < PH; y++)
            {
                p.Color = (y % 5 == 0) ? major : minor;
                c.DrawLine(0, y * 10 + 0.5f, PW, y * 10 + 0.5f, p);
            }
            p.Color = light ? SKColors.Black : SKColors.White;
            c.DrawRect(new SKRect(60, 30, 230, 120), p);
            c.DrawCircle(330, 75, 40, p);
            p.Color = new SKColor(255, 80, 80);
            c.DrawLine(250, 120, 460, 30, p);
        }
        // crosshairs on top of everything
        if (!ParseHex(Colors[layoutCtx ? "layout_cross" : "model_cross"], out var cross))
            cross = layoutCtx || light
                ? new SKColor(30, 34, 38)
                : new SKColor(235, 235, 235);
        p.Color = cross;
        // Antialiasing is turned off so the crosshair and its 10-unit box stay crisp at (400.5,
        // 95.5).
        p.IsAntialias = false;
        c.DrawLine(0, 95.5f, PW, 95.5f, p);
        c.DrawLine(400.5f, 0, 400.5f, PH, p);
        c.DrawRect(new SKRect(395.5f, 90.5f, 405.5f, 100.5f), p);
        c.Flush();
        return AvaUi.ToBitmap(bmp);
    }

    /// <summary>
    /// Linear blend from a toward b by t; the byte cast truncates, so 255 × 0.18 = 45.9 becomes 45.
    /// </summary>
    private static SKColor Mix(SKColor a, SKColor b, double t) => new(
        (byte)(a.Red + (b.Red - a.Red) * t),
        (byte)(a.Green + (b.Green - a.Green) * t),
        (byte)(a.Blue + (b.Blue - a.Blue) * t));

    // ----- apply hook -----

    /// <summary>Applies background, crosshair and grid colours; missing or invalid
    /// entries fall back to the defaults.</summary>
    public static void Apply(IDictionary<string, string>? cols)
    {
        // Yields null for a missing dictionary, a missing key or a malformed value.
        SKColor? Read(string k) =>
            cols != null && cols.TryGetValue(k, out var v) && ParseHex(v, out var c)
                ? c : (SKColor?)null;

        var mb = Read("model_bg");
        SceneRenderer.SetBackground(mb.HasValue ? mb.GetValueOrDefault() : SceneRenderer.BackgroundDefault);
        var lb = Read("layout_bg");
        PaperRender.Around = lb.HasValue ? lb.GetValueOrDefault() : PaperRender.AroundDefault;

        // Crosshair entries stay null when unset rather than being replaced with Default, so the
        // edit controller gets "no override" instead.
        EditController.CrossModel = Read("model_cross");
        EditController.CrossLayout = Read("layout_cross");
        SceneRenderer.GridMajorColor = Read("model_gridmaj") ?? Default("model_gridmaj");
        SceneRenderer.GridMinorColor = Read("model_gridmin") ?? Default("model_gridmin");
    }
}
