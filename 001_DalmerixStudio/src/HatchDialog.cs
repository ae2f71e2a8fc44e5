/*
 * A modal dialog for choosing a hatch fill: either one of the built-in KtPatterns materials and
 * tilings, or a named pattern from a .pat library, plus spacing or scale, angle and the annotative
 * flag. The list shows the KtPatterns entries from index 1 upward, then the library names. A row
 * maps to a material by adding one, and to a library pattern by subtracting KtPatterns.Count - 1.
 * Read checks the fields and writes the public result properties. It runs on every edit through
 * ShowPreview, and on OK, which sets DialogResult true only when Read succeeds. ShowPreview
 * hatches a square in a throwaway document, renders it to a bitmap and shows it with a caption or
 * the validation error.
 */
namespace Dalmerix.Studio;

using System;
using System.Collections.Generic;
using System.Globalization;
using ACadSharp.Entities;
using ACadSharp.Tables.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using SkiaSharp;

/// <summary>
/// The HATCH dialog: pick a material or a .pat library pattern, then click inside closed
/// areas on the canvas.
/// </summary>
public sealed class HatchDialog : AvaDialog
{
    /// <summary>
    /// Invariant culture for every number written into the boxes and the caption, so the decimal
    /// separator is a dot whatever the system locale.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Kept in the same order as the library rows that follow the material rows, so Read can turn a
    /// row back into a name by subtracting KtPatterns.Count - 1.
    /// </summary>
    private readonly List<string> std = new();   // .pat-library pattern names
    private readonly TextBlock gapLbl, info;      // the value row's label (a scale for library patterns) + hint
    private readonly CheckBox annoBox;
    /// <summary>
    /// The spacing the dialog was opened with, restored into the value box whenever the selection
    /// moves from a library pattern back to a material.
    /// </summary>
    private double gap0;
    private readonly ListBox list;
    private readonly Image preview;
    private readonly TextBox gapBox, angBox;

    /// <summary>The chosen material (index into <see cref="KtPatterns"/>); 0 when a library
    /// pattern is picked (see <see cref="Std"/>).</summary>
    public int Mat { get; private set; }
    /// <summary>Spacing in drawing units (mm); 0 = derive from the material.</summary>
    public double Gap { get; private set; }
    /// <summary>Angle in radians (pattern pick angle, or tile rotation).</summary>
    public double Angle { get; private set; }
    /// <summary>Pattern name for a .pat library pick (else null, use <see cref="Mat"/>).</summary>
    public string? Std { get; private set; }
    /// <summary>Pattern scale for library picks (AutoCAD SCALE).</summary>
    public double Scale { get; private set; }
    /// <summary>Annotative (AutoCAD ANNOTATIVE — the hatch resizes with the view scale).</summary>
    public bool Anno { get; private set; }

    /// <summary>
    /// Rows 0 to Count-2 hold materials 1 to Count-1, so the first library row is at index Count-1.
    /// For example, with KtPatterns.Count of 10, rows 0–8 are materials 1–9 and row 9 is std[0].
    /// </summary>
    private bool IsStd => this.list.SelectedIndex >= KtPatterns.Count - 1;

    /// <summary>
    /// mat is a 1-based material index, gap is in mm with 0 meaning derived, and angle is in
    /// radians. A stdName that matches a library entry, ignoring case, takes precedence over mat.
    /// hostDir is passed on to PatternLib.Names.
    /// </summary>
    public HatchDialog(Window owner, int mat, double gap, double angle,
        string? stdName = null, double scale = 1, bool anno = false, string? hostDir = null)
    {
        this.gapLbl = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 3, 6, 3) };
        this.annoBox = new CheckBox { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        this.list = new ListBox { MinWidth = 320, MinHeight = 200 };
        this.preview = new Image { Width = 240, Height = 240, Stretch = Avalonia.Media.Stretch.Uniform };
        this.gapBox = DlgUi.Box("", 90);
        this.angBox = DlgUi.Box("", 90);
        this.info = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Width = 240, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        this.Title = Lang.T("Hatch — chọn mẫu (H)"); this.list.Name = "list"; this.gapBox.Name = "gap"; this.angBox.Name = "angle"; this.annoBox.Name = "anno";
        DlgUi.Compact(this.list);
        var names = new List<string>();
        // Starting at 1 leaves out KtPatterns entry 0. Entries 1–6 get one prefix and 7 upward
        // another, the same split ShowPreview uses to size tile previews. Each label ends in its
        // material number, such as [M3].
        for (int k = 1; k < KtPatterns.Count; k++)
            names.Add(Lang.T(k < 7 ? "Vật liệu: " : "Lát / ốp: ") + Lang.T(KtPatterns.Label(k)) + "   [M" + k + "]");
        // Each library entry is a key/value pair: the key is the pattern name, and the value is
        // appended after a dash only when it is non-empty.
        foreach (var p in PatternLib.Names(hostDir))
        {
            this.std.Add(p.Key);
            names.Add(Lang.T("Mẫu .pat: ") + p.Key + (p.Value.Length > 0 ? " — " + p.Value : ""));
        }
        this.list.ItemsSource = names;
        // stdIdx is -1 when no name was given or when the name is not in the library, and the
        // selection then falls back to mat.
        int stdIdx = stdName == null ? -1
            : this.std.FindIndex(x => x.Equals(stdName, StringComparison.OrdinalIgnoreCase));
        // The material row is mat-1 clamped to 0..Count-2. So mat 0 or a negative mat selects
        // material 1, and a mat past the end selects the last material.
        this.list.SelectedIndex = stdIdx >= 0 ? KtPatterns.Count - 1 + stdIdx
            : Math.Max(0, Math.Min(KtPatterns.Count - 2, mat - 1));
        this.gap0 = gap;
        // The value box carries the scale for a library pick. For a material it carries the
        // spacing, and it is left empty when the spacing is 0 so that the spacing is derived.
        this.gapBox.Text = stdIdx >= 0
            ? scale.ToString("0.###", CI) : gap > 0 ? gap.ToString("0.###", CI) : "";
        // Radians are shown as degrees, for example π/4 displays as 45.
        this.angBox.Text = (angle * 180 / Math.PI).ToString("0.###", CI);
        this.annoBox.IsChecked = anno;
        var sideL = new TextBlock { Text = Lang.T("Mẫu (danh mục Dalmerix + mẫu .pat như AutoCAD):"),
            Margin = new Avalonia.Thickness(0, 0, 0, 4), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        var side = new StackPanel { Width = 260 };
        side.Children.Add(new Avalonia.Controls.Border { BorderBrush = DlgUi.Frame, BorderThickness = new Avalonia.Thickness(1),
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(33, 40, 48)),
            Child = this.preview, HorizontalAlignment = HorizontalAlignment.Left });
        side.Children.Add(this.info);
        var row = new Grid { Margin = new Avalonia.Thickness(0, 8, 0, 0), ColumnDefinitions = new ColumnDefinitions("130,*") };
        // Adds one label-plus-editor grid row. Row 0 reuses the gapLbl field so that lbls can
        // relabel it later, while other rows get a fresh label.
        void R(int r, string lbl, Control el, string tip)
        {
            row.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var lb = r == 0 ? this.gapLbl : new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 3, 6, 3) };
            lb.Text = Lang.T(lbl);
            Grid.SetRow(lb, r); row.Children.Add(lb);
            el.Margin = new Avalonia.Thickness(0, 3, 0, 3); el.HorizontalAlignment = HorizontalAlignment.Left;
            ToolTip.SetTip(el, Lang.T(tip));
            Grid.SetRow(el, r); Grid.SetColumn(el, 1); row.Children.Add(el);
        }
        R(0, "Khoảng nét (mm)", this.gapBox, "Vật liệu gạch / bê tông / BTCT / đá / ký hiệu chung: khoảng giữa hai nét. Trống = theo tường có sẵn (0,7 × tỉ lệ)");
        R(1, "Góc (độ)", this.angBox, "Vật liệu: góc nét (mặc định 45°). Lát sàn: góc lát — 0 = theo trục X");
        side.Children.Add(row);
        this.annoBox.Content = new TextBlock { Text = Lang.T("Chú thích (annotative) — tự co theo tỉ lệ chú thích"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Width = 210 };
        side.Children.Add(this.annoBox);
        side.Children.Add(new Avalonia.Controls.TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Width = 240, Margin = new Avalonia.Thickness(0, 8, 0, 0),
            Foreground = DlgUi.Dim,
            Text = Lang.T("Sau khi chọn: bấm điểm bên trong các vùng kín (tự dò biên + đảo), Enter = tạo một hatch. Mẫu Dalmerix: lớp KT-HATCH (vật liệu) / KT-SAN (lát sàn); mẫu .pat: lớp hiện hành.") });
        var ok = DlgUi.Btn("Chọn vùng", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,*") };
        body.Children.Add(sideL);
        Grid.SetRow(this.list, 1); body.Children.Add(this.list);
        var sideScroll = new ScrollViewer { Content = side, Margin = new Avalonia.Thickness(14, 0, 0, 0), VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetColumn(sideScroll, 1); Grid.SetRowSpan(sideScroll, 2);
        body.Children.Add(sideScroll);
        this.Content = DlgUi.Shell(body, DlgUi.Bar(ok, cancel));
        DlgUi.Resizable(this, 720, 600, 640, 460);
        // The previous selection, used by SelectionChanged to detect a switch between materials
        // and library patterns and to give DefaultAngle the material being left.
        int prevMat = this.list.SelectedIndex + 1;
        bool prevStd = IsStd;
        // Switches the value row's label and tooltip between pattern scale (library) and stroke
        // spacing (material).
        Action lbls = () =>
        {
            this.gapLbl.Text = Lang.T(IsStd ? "Tỉ lệ mẫu" : "Khoảng nét (mm)");
            ToolTip.SetTip(this.gapBox, Lang.T(IsStd
                ? "Tỉ lệ mẫu như ô Scale của AutoCAD (chú thích: tỉ lệ giấy)"
                : "Vật liệu gạch / bê tông / BTCT / đá / ký hiệu chung: khoảng giữa hai nét. Trống = theo tường có sẵn (0,7 × tỉ lệ)"));
        };
        lbls();
        this.list.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared, and there is nothing to update
            // then.
            if (this.list.SelectedIndex < 0) return;
            int m = this.list.SelectedIndex + 1;                 // material index; library rows follow
            if (IsStd != prevStd)
            {
                // Moving between materials and library patterns: reset the fields to the
                // target's own defaults.
                this.gapBox.Text = IsStd ? "1" : (gap0 > 0 ? gap0.ToString("0.###", CI) : "");
                // Entering a material computes its default angle from material 1 and 45° and shows
                // it in degrees. Entering a library pattern resets the boxes to scale 1 and angle
                // 0.
                this.angBox.Text = IsStd ? "0" : (KtPatterns.DefaultAngle(1, m, Math.PI / 4) * 180 / Math.PI).ToString("0.###", CI);
            }
            else if (!IsStd && PropModel.Num(this.angBox.Text, out double a))
            {
                // Within materials, DefaultAngle maps the current angle from the old material to
                // the new one. The box is rewritten only when the result differs by more than
                // 1e-12 rad, so an unchanged angle keeps the text as typed.
                double next = KtPatterns.DefaultAngle(prevMat, m, a * Math.PI / 180);
                if (Math.Abs(next - a * Math.PI / 180) > 1e-12)
                    this.angBox.Text = (next * 180 / Math.PI).ToString("0.###", CI);
            }
            // prevMat only follows material rows, so it still holds the last material while a
            // library pattern is selected.
            if (!IsStd) prevMat = m;
            prevStd = IsStd;
            lbls();
            ShowPreview();
        };
        this.gapBox.TextChanged += (_, _) => ShowPreview();
        this.angBox.TextChanged += (_, _) => ShowPreview();
        // On failure the dialog stays open and the error replaces the hint text.
        ok.Click += (_, _) => { if (Read(out string err)) this.DialogResult = true; else { this.info.Foreground = DlgUi.Err; this.info.Text = Lang.T(err); } };
        cancel.Click += (_, _) => Close();
        // The first preview is drawn once the window has opened.
        this.Opened += (_, _) =>
        {
            ShowPreview();
            // bring the highlighted pattern into view so the material is identifiable at a glance
            if (this.list.SelectedItem != null) this.list.ScrollIntoView(this.list.SelectedItem);
        };
    }

    // Test hook: pick a row by display index and optionally set the fields.
    public void TestPick(int index, double? gapOrScale, double? angleDeg)
    {
        // Setting the index fires SelectionChanged, which may reset both boxes, so the requested
        // values are written afterwards.
        this.list.SelectedIndex = index;
        if (gapOrScale is { } g) this.gapBox.Text = g.ToString("0.###", CI);
        if (angleDeg is { } a) this.angBox.Text = a.ToString("0.###", CI);
    }
    // Inspection: what is on offer / on show.
    public int TestCount => this.list.ItemCount;
    public bool TestHasPreview => this.preview.Source != null;

    /// <summary>
    /// Anno and Angle are written before the kind is decided. Only the properties of the chosen
    /// kind (Std/Mat/Scale or Std/Mat/Gap) are then written, and the others keep their earlier
    /// values.
    /// </summary>
    private bool Read(out string? err)
    {
        err = null;
        this.Anno = this.annoBox.IsChecked ?? false;
        string gapText = (this.gapBox.Text ?? "").Trim();
        if (this.list.SelectedIndex < 0) { err = "Chọn một mẫu"; return false; }
        if (!PropModel.Num(this.angBox.Text, out double ang)) { err = "Góc phải là số (độ)"; return false; }
        this.Angle = ang * Math.PI / 180;
        if (IsStd)
        {
            this.Std = this.std[this.list.SelectedIndex - (KtPatterns.Count - 1)];
            this.Mat = 0; double sc = 1;
            // sc starts at 1, so an empty box yields scale 1. A non-number, zero or a negative
            // value is rejected.
            if (gapText.Length > 0 && (!PropModel.Num(gapText, out sc) || sc <= 0))
            { err = "Tỉ lệ mẫu phải là số > 0"; return false; }
            this.Scale = sc;
            return true;
        }
        this.Std = null;
        this.Mat = this.list.SelectedIndex + 1;
        double g = 0;
        // An empty box leaves g at 0, which means the spacing is derived from the material. Any
        // typed value must parse and be above zero.
        if (gapText.Length > 0 && (!PropModel.Num(gapText, out g) || g <= 0))
        { err = "Khoảng nét phải là số > 0 (hoặc để trống)"; return false; }
        this.Gap = g;
        return true;
    }

    /// <summary>
    /// The image is cleared first so that a failed Read or render leaves no stale picture. Read is
    /// called here for its side effect of refreshing the result properties.
    /// </summary>
    private void ShowPreview()
    {
        this.preview.Source = null;
        if (!Read(out string? err)) { this.info.Foreground = DlgUi.Err; this.info.Text = Lang.T(err!); return; }
        try
        {
            // A spacing of 0 previews at 70.
            double gap = this.Gap > 0 ? this.Gap : 70;
            // The preview square side is 100 × scale for library patterns, and 2400 mm for tiling
            // materials (7 and up). Other materials use ten stroke spacings, with at least 1; for
            // example, a gap of 70 gives a 700 mm square and a scale of 2 gives 200.
            double side = this.Std != null ? 100 * this.Scale : (this.Mat >= 7 ? 2400 : Math.Max(10 * gap, 1));
            var doc = new ACadSharp.CadDocument();
            var h = new Hatch { IsAssociative = false };
            if (this.Std != null)
                PatternLib.Apply(h, PatternLib.Unit(null, this.Std, null, out _), this.Scale, this.Angle, false);
            else
                KtPatterns.Apply(h, this.Mat, gap, this.Angle, new CSMath.XY(0, 0));
            // One external boundary made of a closed polyline square from (0,0) to (side,side).
            var bp = new Hatch.BoundaryPath { Flags = ACadSharp.Entities.BoundaryPathFlags.External | ACadSharp.Entities.BoundaryPathFlags.Polyline };
            var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (var c in new[] { new CSMath.XYZ(0, 0, 0), new CSMath.XYZ(side, 0, 0), new CSMath.XYZ(side, side, 0), new CSMath.XYZ(0, side, 0) })
                pl.Vertices.Add(c);
            bp.Edges.Add(pl); h.Paths.Add(bp);
            doc.Entities.Add(h);
            var scene = CadScene.From(doc, "xem trước");
            // The 480 px bitmap is shown in the 240 px image with uniform stretch, so it is drawn
            // at twice the displayed size.
            const int W = 480;
            using var bmp = new SKBitmap(W, W, false);
            using var cv = new SKCanvas(bmp);
            cv.Clear(SceneRenderer.Background);
            var xf = new ViewXf { W = W, H = W };
            // The view fits the square with a 4% margin on every side.
            xf.Fit(-side * 0.04, -side * 0.04, side * 1.04, side * 1.04);
            SceneRenderer.Render(cv, scene.Scene, xf, null, null);
            this.preview.Source = AvaUi.ToBitmap(bmp);
            this.info.Foreground = DlgUi.Dim;
            // The caption gives the square size, plus the scale for library patterns or the stroke
            // spacing for non-tile materials.
            this.info.Text = this.Std != null
                ? this.Std + Lang.T(" — ô ") + side.ToString("0.##", CI) + Lang.T(", tỉ lệ ") + this.Scale.ToString("0.###", CI)
                : Lang.T(KtPatterns.Label(this.Mat)) + " (" + KtPatterns.Name(this.Mat) + ")"
                  + (this.Mat >= 7 ? Lang.T(" — ô ") + side.ToString("0", CI) + " mm"
                                   : Lang.T(" — ô ") + side.ToString("0", CI) + Lang.T(" mm, nét cách ") + gap.ToString("0.###", CI));
        }
        catch (Exception ex) { this.info.Foreground = DlgUi.Err; this.info.Text = Lang.T("Không dựng được ảnh xem trước: ") + ex.Message; }
    }
}
