/*
 * Builds a dialog that lists block samples from a library folder of .dwg files, previews the
 * selected sample and, on accept, returns that sample and, on the door page, placement options.
 * One class serves two pages. The door page uses three fixed files and has an options form with a
 * clickable dimension sketch. The furniture page turns every other .dwg file in the folder into a
 * group and has no form. Control runs from group selection to Reload, FillList, ShowPreview and
 * RebuildSketch; Accept copies the form into a DoorOpts. Static fields carry the folder, group,
 * sample and per-kind options into later dialogs, and the filling flag mutes selection handlers
 * while lists are refilled.
 */
using Avalonia.Controls;

namespace Dalmerix.Studio;

/// <summary>
/// Cửa / cửa sổ thư viện, hoặc đồ đạc thư viện. Chọn loại (đi / sổ / kính) hoặc nhóm, chọn một mẫu có xem trước, và đặt thông số.
/// </summary>
public sealed class DoorDialog : AvaDialog
{
    /// <summary>
    /// Static, so a folder chosen once is reused by later dialogs in the same process; Browse and
    /// Accept write it.
    /// </summary>
    static string? lastDir;               // thư mục thư viện DWG
    /// <summary>
    /// Compared with DoorSample.ToString() in Reload to reselect the door sample accepted last
    /// time.
    /// </summary>
    static string? lastSample;            // mẫu vừa chọn
    /// <summary>
    /// Set only by Accept on the furniture page: the group's file name and the sample's ToString
    /// text.
    /// </summary>
    static string? lastFurnFile, lastFurnSample;  // trang Đồ đạc: nhóm + mẫu vừa chọn

    readonly TextBlock dirText;
    readonly ComboBox kindBox, modeBox;
    readonly CheckBox planOnly, labelBox;
    readonly ListBox list;
    readonly Image preview;
    readonly TextBox wBox, tBox, distBox, codeBox, hBox, sillBox, floorBox, matBox;
    readonly StairForm.DwgView sketch;
    readonly TextBlock info;
    readonly bool furn;
    /// <summary>
    /// Index-aligned with the list box items; Reload replaces it and FillList rebuilds the items
    /// from it.
    /// </summary>
    List<DoorSample> samples = new();
    /// <summary>
    /// Each entry is { label, file name }, index-aligned with kindBox items.
    /// </summary>
    List<string[]> kinds = new();         // nhóm: nhãn + file .dwg
    /// <summary>
    /// Null when no library folder is known; Reload then shows a hint instead of samples.
    /// </summary>
    string? dir;
    /// <summary>
    /// True while ItemsSource or SelectedIndex is changed in code, so the selection handlers return
    /// early instead of reloading against half-updated data.
    /// </summary>
    bool filling;

    public DoorSample? Sample { get; private set; }   // Doc đã hạ về mm
    /// <summary>
    /// Set only by Accept on the door page, so it stays null after a furniture pick.
    /// </summary>
    public DoorOpts? Opts { get; private set; }
    /// <summary>
    /// One-based kind used when the constructor gets a kind outside 1..3; starts at 1 (door).
    /// </summary>
    static int lastKind = 1;
    /// <summary>
    /// Keyed by Kind 1..3; holds the object Accept built, and LoadOpts prefers it over DoorOpts.For
    /// defaults.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, DoorOpts> lastOpts = new();

    /// <summary>
    /// SampleVal compares these lists with KtDoors.Norm of each parameter name, and the first
    /// linear parameter in block order that matches any entry wins.
    /// </summary>
    static readonly string[] WNames = { "RONG", "CHIEU RONG", "WIDTH" };
    static readonly string[] HNames = { "CAO", "CHIEU CAO", "HEIGHT" };
    static readonly string[] SNames = { "CAO BAU", "CAO BE", "CAO BAU CUA" };
    static readonly string[] TNames = { "DAY TUONG", "DAYTUONG", "BE DAY TUONG", "WALL THICKNESS" };
    /// <summary>
    /// Position + 1 equals Kind (door 1, window 2, glass 3); the file names are also excluded from
    /// the furniture groups.
    /// </summary>
    static readonly string[][] DoorKinds = { new[] { "Cửa đi", "door.dwg" }, new[] { "Cửa sổ", "window.dwg" }, new[] { "Kính / vách", "glass.dwg" } };

    static ComboBox Combo() => new() { HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch, MinHeight = 26, Padding = new global::Avalonia.Thickness(6, 1, 2, 1) };

    /// <summary>Nhóm: trang Cửa dùng ba tệp cố định; trang Đồ đạc quét các tệp .dwg khác trong thư mục đã chọn, sắp theo tên danh mục.</summary>
    void LoadKinds()
    {
        // Furniture page: every .dwg in the folder except the three door files (case-insensitive),
        // labelled by CategoryName and sorted by label in the current culture; a missing folder
        // gives an empty list. Door page: a copy of DoorKinds.
        kinds = furn
            ? (dir is not null && Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.dwg").Select(Path.GetFileName).Where(f => !DoorKinds.Any(k => k[1].Equals(f, StringComparison.OrdinalIgnoreCase)))
                    .Select(f => new[] { KtDoors.CategoryName(f), f }).OrderBy(k => k[0], StringComparer.CurrentCulture).ToList()
                : new List<string[]>())
            : DoorKinds.ToList();
        // The index is cleared before the items are swapped, with filling set, so no Reload runs
        // against the old index; callers choose the new index afterwards.
        filling = true;
        try { kindBox.SelectedIndex = -1; kindBox.ItemsSource = kinds.Select(k => Lang.X(k[0])).ToList(); }
        finally { filling = false; }
    }

    /// <summary>Mở trang Cửa. <paramref name="kind"/>: 1 đi, 2 sổ, 3 kính (0 = nhớ lần trước).</summary>
    public DoorDialog(Window owner, int kind, bool furniture = false)
    {
        furn = furniture;
        Title = Lang.T(furniture ? "Đồ đạc thư viện (CNTV)" : "Cửa / cửa sổ thư viện (CUA)");
        DlgUi.Resizable(this, furniture ? 1010 : 1080, furniture ? 490 : 640, furniture ? 900 : 980, furniture ? 400 : 560);

        kindBox = Combo(); kindBox.Name = "groups";
        // Prefers the folder remembered in this process, otherwise asks KtDoors; the result may be
        // null.
        dir = lastDir ?? KtDoors.FindLibrary();
        LoadKinds();
        if (furniture)
        {
            // CNTV: chọn đúng nhóm đã chèn lần trước
            kindBox.SelectedIndex = kinds.Count > 0 ? Math.Max(0, kinds.FindIndex(k => k[1] == lastFurnFile)) : -1;
        }
        else
        {
            // A kind of 0 or any value outside 1..3 falls back to lastKind; for example, kind 2
            // selects index 1, the window file.
            int k0 = kind is >= 1 and <= 3 ? kind : lastKind;
            kindBox.SelectedIndex = k0 - 1;
        }

        planOnly = new CheckBox { Content = Lang.T("Chỉ mặt bằng"), IsChecked = true, Margin = new Avalonia.Thickness(8, 0, 0, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        planOnly.Name = "planonly";
        dirText = new TextBlock { Foreground = DlgUi.Dim, TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 6, 0) };
        dirText.Name = "dir";

        list = new ListBox { MinHeight = 160 };
        list.Name = "list";
        DlgUi.Compact(list);
        preview = new Image { Width = 260, Height = 240, Stretch = global::Avalonia.Media.Stretch.Uniform };
        preview.Name = "preview";
        info = new TextBlock { Foreground = DlgUi.Err, Width = 262, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        info.Name = "info";
        // sơ đồ kích thước tương tác: bấm số trên hình để sửa
        sketch = new StairForm.DwgView { Width = 260, Height = 230 };

        wBox = DlgUi.Box("", double.NaN); wBox.Name = "width";
        tBox = DlgUi.Box("", double.NaN); tBox.Name = "thick";
        distBox = DlgUi.Box("", double.NaN); distBox.Name = "dist";
        codeBox = DlgUi.Box("", double.NaN); codeBox.Name = "code";
        hBox = DlgUi.Box("", double.NaN); hBox.Name = "height";
        sillBox = DlgUi.Box("", double.NaN); sillBox.Name = "sill";
        floorBox = DlgUi.Box("", double.NaN); floorBox.Name = "floor";
        matBox = DlgUi.Box("", double.NaN); matBox.Name = "material";
        // The item order matters: Accept stores the selected index as DoorOpts.Mode, and distBox
        // applies to index 1.
        modeBox = Combo(); modeBox.ItemsSource = new[] { "Tại điểm bấm trên mép tường", "Cách đầu đoạn mép gần điểm bấm", "Chính giữa đoạn mép tường" }.Select(x => Lang.T(x)).ToList(); modeBox.Name = "mode";
        labelBox = new CheckBox { Content = Lang.T("Ghi nhãn cửa (mã rộngXcao)"), IsChecked = true }; labelBox.Name = "label";

        // chọn thư mục thư viện qua một tệp .dwg trong đó
        void Browse()
        {
            var fp = new FilePick { Title = Lang.T("Chọn một tệp trong thư mục By Category của thư viện block Dalmerix"), Filter = Lang.T("Bản vẽ (*.dwg)|*.dwg") };
            if (dir is not null && Directory.Exists(dir)) fp.InitialDirectory = dir;
            if (Dlg.PickOpen(fp, this))
            {
                // Only the folder of the picked file is kept; the file itself just marks the
                // library location.
                dir = Path.GetDirectoryName(fp.FileName);
                lastDir = dir;
                KtDoors.SaveLibrary(dir);
                // Furniture groups depend on the folder's files, so they are rebuilt and the first
                // one is selected.
                if (furniture) { LoadKinds(); kindBox.SelectedIndex = kinds.Count > 0 ? 0 : -1; }
                Reload();
            }
        }

        var browse = new Button { Content = Lang.T("Thư mục…"), Padding = new Avalonia.Thickness(8, 2, 8, 2) };
        browse.Name = "browse";
        browse.Click += (_, _) => Browse();
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        head.Children.Add(dirText); Grid.SetColumn(browse, 1); head.Children.Add(browse);

        var left = new DockPanel { MinWidth = 370, LastChildFill = true };
        DockPanel.SetDock(head, global::Avalonia.Controls.Dock.Top);
        left.Children.Add(head);
        var kindRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        kindRow.Children.Add(new TextBlock { Text = Lang.T("Loại:"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 6, 0) });
        Grid.SetColumn(kindBox, 1); kindRow.Children.Add(kindBox);
        Grid.SetColumn(planOnly, 2); kindRow.Children.Add(planOnly);
        DockPanel.SetDock(kindRow, global::Avalonia.Controls.Dock.Top);
        left.Children.Add(kindRow);
        left.Children.Add(list);

        var prevCol = new StackPanel { Margin = new Avalonia.Thickness(12, 0, 0, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top };
        prevCol.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Avalonia.Thickness(1), Background = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromRgb(0x21, 0x28, 0x30)), Child = preview });
        prevCol.Children.Add(info);
        if (!furniture)
        {
            sketch.Name = "sketch";
            prevCol.Children.Add(new TextBlock { Text = Lang.T("SƠ ĐỒ KÍCH THƯỚC — bấm số để sửa"), Foreground = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromRgb(0xE3, 0xA4, 0x43)), FontWeight = global::Avalonia.Media.FontWeight.Bold, FontSize = 12, Margin = new Avalonia.Thickness(0, 8, 0, 4) });
            prevCol.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Avalonia.Thickness(1), Child = sketch });
            // The sketch pulls values lazily through this delegate; the out sizes are not needed
            // there.
            sketch.Params = () => SketchParams(out _, out _, out _, out _);
            sketch.Apply = SketchApply;
            // Only these four boxes feed the sketch, so only their edits redraw it.
            foreach (var t in new[] { wBox, hBox, sillBox, tBox }) t.TextChanged += (_, _) => RebuildSketch();
        }

        var right = new Grid { Margin = new Avalonia.Thickness(12, 0, 0, 0), Width = furniture ? 320 : 390, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top };
        right.ColumnDefinitions = new ColumnDefinitions("120,*");
        // U appends one label-plus-control row at row r and advances r, which the closure shares.
        int r = 0;
        void U(string lbl, Control el, string? tip)
        {
            right.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = Lang.T(lbl), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 3, 6, 3) };
            Grid.SetRow(l, r); right.Children.Add(l);
            el.Margin = new Avalonia.Thickness(0, 3, 0, 3);
            if (tip is not null) ToolTip.SetTip(el, Lang.T(tip));
            Grid.SetRow(el, r); Grid.SetColumn(el, 1); right.Children.Add(el);
            r++;
        }
        if (!furniture)
        {
            U("Chiều rộng", wBox, "Trống = rộng của mẫu; giá trị đưa về khoảng / bước của tham số");
            U("Dày tường", tBox, "Trống = bề dày tường đo tại điểm bấm (làm tròn 10)");
            U("Cách đặt", modeBox, null); U("Khoảng cách", distBox, "Cách đầu đoạn mép tường (cách đặt thứ 2)");
            U("Mã cửa", codeBox, "AUTO = dùng lại mã cửa cùng kích thước / vật liệu, không thì D / S + số kế tiếp");
            U("Chiều cao", hBox, null); U("Cao bậu", sillBox, "Cửa sổ: cao bậu (thông số Cao bậu của block nếu có)");
            U("Tầng", floorBox, null); U("Vật liệu", matBox, null);
            right.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(labelBox, r); Grid.SetColumnSpan(labelBox, 2); labelBox.Margin = new Avalonia.Thickness(0, 6, 0, 6); right.Children.Add(labelBox); r++;
        }
        else
        {
            right.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var hint = new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                Text = Lang.T("Lớp: ") + "KT-NOITHAT" + Lang.T(".\nSau khi chọn mẫu: bấm điểm chèn → bấm hướng hoặc gõ góc (Enter = 0°). Đặt tiếp nhiều cái, Enter = xong.\nTham số động (kích thước, hình chiếu…) sửa ở bảng Thuộc tính.") };
            hint.Margin = new Avalonia.Thickness(0, 0, 0, 8);
            Grid.SetColumnSpan(hint, 2); right.Children.Add(hint); r++;
        }

        var ok = DlgUi.Btn(furniture ? "Chèn" : "Đặt vào tường", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetColumn(prevCol, 1); Grid.SetColumn(right, 2);
        row.Children.Add(left); row.Children.Add(prevCol); row.Children.Add(right);
        Content = DlgUi.Shell(row, DlgUi.Bar(ok, cancel), false);

        // Handlers are attached only now, so the selections made earlier in the constructor fired
        // nothing. LoadOpts runs before Reload so the form shows the new kind's remembered
        // options.
        kindBox.SelectionChanged += (_, _) => { if (filling) return; if (!furn) LoadOpts(); Reload(); };
        planOnly.IsCheckedChanged += (_, _) => Reload();
        list.SelectionChanged += (_, _) => { if (!filling) ShowPreview(); };
        // A double-tap on a sample acts like the OK button.
        list.DoubleTapped += (_, _) => Accept();
        ok.Click += (_, e) => Accept();
        cancel.Click += (_, _) => Close();
        Opened += (_, _) =>
        {
            // Done on Opened because scrolling needs the list to be laid out.
            if (list.SelectedIndex >= 0) list.ScrollIntoView(list.SelectedIndex);
            list.Focus(Avalonia.Input.NavigationMethod.Unspecified, Avalonia.Input.KeyModifiers.None);
        };
        // Explicit first load, since no handler was attached when the initial group index was set.
        if (!furniture) LoadOpts();
        Reload();
    }

    /// <summary>
    /// One-based kind from the group index, and an index of -1 clamps to 1; for example, index 2
    /// gives 3 (glass). The furniture page computes it too but does not use it for options.
    /// </summary>
    int Kind => Math.Max(0, kindBox.SelectedIndex) + 1;

    void LoadOpts()
    {
        // Remembered options for this kind win; otherwise DoorOpts.For supplies defaults.
        var o = lastOpts.TryGetValue(Kind, out var v) ? v : DoorOpts.For(Kind);
        // A width or thickness of 0 is shown as an empty box, which SketchParams and Accept read
        // as "take it from the sample / wall".
        wBox.Text = o.Width > 0 ? o.Width.ToString(CI) : "";
        tBox.Text = o.Thick > 0 ? o.Thick.ToString(CI) : "";
        modeBox.SelectedIndex = o.Mode;
        distBox.Text = o.Dist.ToString(CI);
        codeBox.Text = o.Code;
        hBox.Text = o.Height.ToString(CI);
        sillBox.Text = o.Sill.ToString(CI);
        floorBox.Text = o.Floor;
        matBox.Text = o.Material;
        labelBox.IsChecked = o.Label;
        // The sill is editable only for windows; SketchApply also refuses edits to a disabled box.
        sillBox.IsEnabled = Kind == 2;
    }

    /// <summary>
    /// Static and keyed by file path case-insensitively, so each library file is turned into a
    /// CadScene once and shared by all its samples and by later dialogs.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, CadScene> previewScenes = new(StringComparer.OrdinalIgnoreCase);   // mỗi tệp một lần

    /// <summary>Đọc các mẫu trong tệp của nhóm đang chọn; "Chỉ mặt bằng" thì chỉ giữ mẫu mặt bằng.</summary>
    void Reload()
    {
        // TestPickGroup compares this counter to learn whether a selection change already
        // triggered Reload.
        reloads++;
        dirText.Text = dir ?? Lang.T("(chưa thấy thư viện DWG — bấm Thư mục…)");
        ToolTip.SetTip(dirText, dir);
        // The list is emptied first so that no stale samples remain on any early-return or error
        // path below.
        samples.Clear();
        FillList(-1);
        info.Text = "";
        if (dir is null)
        {
            info.Foreground = DlgUi.Dim;
            info.Text = Lang.T("Chọn một tệp door.dwg trong AutoCAD\\KienTruc\\Block Library\\By Category của kho Dalmerix (bản add-in đã cài chỉ có .dlib mã hóa — Lorlefen không mở). Thư mục được nhớ cho lần sau.");
            return;
        }
        // Covers an empty group list (a furniture folder with no other .dwg files) or no
        // selection.
        if (kindBox.SelectedIndex < 0 || kindBox.SelectedIndex >= kinds.Count) { info.Foreground = DlgUi.Err; info.Text = Lang.T("Thư mục thư viện không có nhóm nào."); return; }
        var path = Path.Combine(dir, kinds[kindBox.SelectedIndex][1]);
        if (!File.Exists(path)) { info.Foreground = DlgUi.Err; info.Text = Lang.T("Không có ") + Path.GetFileName(path) + Lang.T(" trong thư mục thư viện."); return; }
        try
        {
            Busy(true);
            samples = KtDoors.Samples(path);
            // Keeps samples whose normalized View starts with "MAT BANG"; a null View counts as
            // empty and is dropped.
            if (planOnly.IsChecked == true) samples = samples.Where(s => KtDoors.Norm(s.View ?? "").StartsWith("MAT BANG")).ToList(); // chỉ 2D
        }
        catch (Exception ex) { info.Foreground = DlgUi.Err; info.Text = Lang.T("Không đọc được thư viện: ") + ex.Message; }
        finally { Busy(false); }

        // Reselects the sample accepted last time on this page by its ToString text; if it is not
        // found, the first sample is chosen, and an empty list selects nothing.
        var want = furn ? lastFurnSample : lastSample;
        var idx = want is not null ? samples.FindIndex(s => s.ToString() == want) : -1;
        FillList(idx >= 0 ? idx : (samples.Count > 0 ? 0 : -1));
        if (list.SelectedIndex >= 0) list.ScrollIntoView(list.SelectedIndex);
    }

    void ShowPreview()
    {
        previews++;
        // The old image is cleared first, so an invalid selection or a failure leaves the preview
        // blank.
        preview.Source = null;
        if (list.SelectedIndex < 0 || list.SelectedIndex >= samples.Count) return;
        var s = samples[list.SelectedIndex];
        try
        {
            // The scene is built from the sample's document on first use and then served from the
            // static cache.
            if (!previewScenes.TryGetValue(s.File, out var cs))
                previewScenes[s.File] = cs = CadScene.From(s.Doc, Path.GetFileName(s.File));
            // bb holds minX, minY, maxX, maxY of the insert; if it is null, the method stops
            // before the sketch and info text are updated.
            var bb = KtDoors.InsBox(s.Ins);
            if (bb is null) return;
            // The margin is 8% of the larger side plus 50; for example, a 900 × 2200 box gets 2200
            // × 0.08 + 50 = 226 on every side.
            double pad = Math.Max(bb[2] - bb[0], bb[3] - bb[1]) * 0.08 + 50;
            // Renders at 520 px square; the 260 × 240 Image scales it down uniformly.
            int px = 520;
            using (var bmp = new SkiaSharp.SKBitmap(px, px))
            using (var canvas = new SkiaSharp.SKCanvas(bmp))
            {
                canvas.Clear(SceneRenderer.Background);
                var vx = new ViewXf { W = px, H = px };
                vx.Fit(bb[0] - pad, bb[1] - pad, bb[2] + pad, bb[3] + pad);
                SceneRenderer.Render(canvas, cs.Scene, vx);
                preview.Source = AvaUi.ToBitmap(bmp);
            }
            // Rebuilt here because empty boxes take their sizes from the newly selected sample.
            RebuildSketch();
            // thông số block + kích thước
            var props = DynBlock.Props(s.Ins);
            info.Foreground = DlgUi.Dim;
            // The info text shows the sample name and at most the first four linear parameters.
            info.Text = s.Name + "\n" + string.Join("  ·  ",
                props.Where(p => p.Kind == DynBlock.PropKind.Linear).Take(4).Select(p => p.Name + " " + PropModel.F(p.Value)));
        }
        catch (Exception ex) { info.Foreground = DlgUi.Err; info.Text = Lang.T("Không vẽ được ảnh: ") + ex.Message; }
    }

    /// <summary>
    /// Falls back to def only when parsing fails, so zero and negative values pass through; BoxNum
    /// also rejects values ≤ 0.
    /// </summary>
    static double Num(TextBox t, double def) => PropModel.Num(t.Text, out var v) ? v : def;

    /// <summary>Giá trị tham số dài của mẫu đang chọn (theo tên chuẩn hóa); không có thì def.</summary>
    double SampleVal(string[] names, double def)
    {
        int i = list.SelectedIndex;
        if (i < 0 || i >= samples.Count) return def;
        try
        {
            // Any exception while reading the parameters is swallowed, and a missing or
            // non-positive value also returns def.
            var p = DynBlock.Props(samples[i].Ins).FirstOrDefault(q => q.Kind == DynBlock.PropKind.Linear && names.Contains(KtDoors.Norm(q.Name ?? "")));
            if (p is not null && p.Value > 0) return p.Value;
        }
        catch { }
        return def;
    }

    static double BoxNum(TextBox t, double def) => PropModel.Num(t.Text, out var v) && v > 0 ? v : def;

    /// <summary>Kích thước theo ô đang điền; ô trống thì lấy giá trị của mẫu, không có thì mặc định (rộng 900, cao 2200 / cửa sổ 1400, bậu 900, tường 200).</summary>
    List<TorvoLia.PvParam> SketchParams(out double w, out double h, out double sill, out double t)
    {
        bool win = Kind == 2;
        w = BoxNum(wBox, SampleVal(WNames, 900));
        h = BoxNum(hBox, SampleVal(HNames, win ? 1400 : 2200));
        sill = win ? BoxNum(sillBox, SampleVal(SNames, 900)) : 0;
        t = BoxNum(tBox, SampleVal(TNames, 200));
        var ps = new List<TorvoLia.PvParam>
        {
            new("width", string.IsNullOrWhiteSpace(wBox.Text) ? "Chiều rộng (đang theo mẫu)" : "Chiều rộng", "mm", w),
            new("height", "Chiều cao", "mm", h),
            new("thick", string.IsNullOrWhiteSpace(tBox.Text) ? "Dày tường (đang đo tại tường)" : "Dày tường", "mm", t),
        };
        if (win) ps.Add(new("sill", "Cao bậu", "mm", sill));
        return ps;
    }

    string? SketchApply(TorvoLia.PvParam p, double v)
    {
        // Maps the sketch key back to its box. Writing the box text raises TextChanged, which
        // redraws the sketch.
        var box = p.Key == "width" ? wBox : p.Key == "height" ? hBox : p.Key == "sill" ? sillBox : p.Key == "thick" ? tBox : null;
        if (box is null || !box.IsEnabled) return Lang.T("Thông số này không sửa được ở đây.");
        // Stored as a whole number of millimetres; for example, 912.6 becomes "913". A null return
        // means the edit was accepted.
        box.Text = Math.Round(v).ToString("0", CI);
        return null;
    }

    /// <summary>Dựng lại sơ đồ kích thước từ các ô đang điền.</summary>
    void RebuildSketch()
    {
        if (furn) return;
        // Any failure while building clears the sketch rather than leaving an outdated drawing.
        try { SketchParams(out var w, out var h, out var sl, out var t); sketch.D = TorvoLia.OpeningSketch.Build(Kind, w, h, sl, t); sketch.ResetView(); }
        catch { sketch.D = null; }
    }

    /// <summary>
    /// Test hook: each sketch hotspot as its parameter keys joined by commas, then "=" and the text
    /// of its first parameter.
    /// </summary>
    internal System.Collections.Generic.List<string> TestSketchHots =>
        System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(sketch.TestHots, h =>
            string.Join(",", System.Linq.Enumerable.Select(h.Ps, q => q.Key)) + "=" + h.Ps[0].Text));
    internal bool TestSketchClick(int i) => sketch.TestClickHot(i);
    internal string TestBoxes => "w=" + wBox.Text + " h=" + hBox.Text + " sill=" + sillBox.Text + " t=" + tBox.Text;
    internal StairForm.DwgView TestSketch => sketch;
    public int TestGroupCount => kinds.Count;
    public int TestCount => samples.Count;
    public bool TestHasPreview => preview.Source is not null;
    public string? TestGroup => (kindBox.SelectedIndex >= 0 && kindBox.SelectedIndex < kinds.Count) ? kinds[kindBox.SelectedIndex][1] : null;
    public string? TestSelected => (list.SelectedIndex >= 0 && list.SelectedIndex < samples.Count) ? samples[list.SelectedIndex].ToString() : null;
    public string? TestInfo => info.Text;

    /// <summary>Chọn nhóm (nhãn, tên tệp hoặc chỉ số) — Reload chạy tức thì như khi gõ vào ô, không cần bấm.</summary>
    public bool TestPickGroup(int index)
    {
        // An out-of-range index is refused; the string overload passes -1 when no group matches.
        if (index < 0 || index >= kinds.Count) return false;
        int before = reloads;
        kindBox.SelectedIndex = index;
        // Setting the same index raises no SelectionChanged, so an unchanged counter means Reload
        // must be called here.
        if (reloads == before) { if (!furn) LoadOpts(); Reload(); }
        return true;
    }

    public bool TestPickGroup(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Matches the file name, then the file name without extension, then the label, all
        // case-insensitively.
        return TestPickGroup(kinds.FindIndex(k => k[1].Equals(name, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileNameWithoutExtension(k[1]).Equals(name, StringComparison.OrdinalIgnoreCase)
            || k[0].Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    int reloads, previews;

    public bool TestPick(int index)
    {
        if (index < 0 || index >= samples.Count) return false;
        int before = previews;
        list.SelectedIndex = index;
        // Same idea as TestPickGroup: ShowPreview runs directly only if the selection change did
        // not already call it.
        if (previews == before) ShowPreview();
        return true;
    }

    public bool TestPick(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // The full ToString text is tried first, then the bare Name.
        int i = samples.FindIndex(x => x.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) i = samples.FindIndex(x => (x.Name ?? "").Equals(name, StringComparison.OrdinalIgnoreCase));
        return TestPick(i);
    }

    public void TestPlanOnly(bool on) => planOnly.IsChecked = on;

    /// <summary>
    /// A failure while setting the cursor is ignored, so the busy cursor never blocks loading.
    /// </summary>
    void Busy(bool on) { try { Cursor = on ? new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Wait) : null; } catch { } }

    void FillList(int sel)
    {
        filling = true;
        // The requested index is clamped to -1 when it falls outside the new samples.
        try { list.SelectedIndex = -1; list.ItemsSource = samples.Select(x => Lang.X(x.ToString())).ToList(); list.SelectedIndex = sel >= 0 && sel < samples.Count ? sel : -1; }
        finally { filling = false; }
        ShowPreview();   // SelectedIndex cũ bằng SelectedIndex mới thì không bắn sự kiện nữa
    }
    /// <summary>
    /// Invariant culture keeps numbers in the boxes written and read with a '.' decimal separator.
    /// </summary>
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    void Accept()
    {
        // Nothing is returned while no sample is selected; the dialog stays open with a message.
        if (list.SelectedIndex < 0 || list.SelectedIndex >= samples.Count) { info.Foreground = DlgUi.Err; info.Text = Lang.T("Chọn một mẫu."); return; }
        // The furniture page returns only the sample and remembers its group and folder; Opts
        // stays null.
        if (furn)
        {
            Sample = samples[list.SelectedIndex];
            lastFurnSample = Sample.ToString();
            lastFurnFile = kinds[kindBox.SelectedIndex][1];
            lastDir = dir;
            DialogResult = true;
            return;
        }
        // Starts from fresh defaults for the kind, not from lastOpts, so unparsable height or sill
        // fall back to those defaults.
        var o = DoorOpts.For(Kind);
        // A blank width or thickness is stored as 0, meaning "use the sample / measured wall";
        // unparsable text also becomes 0.
        o.Width = string.IsNullOrWhiteSpace(wBox.Text) ? 0 : Num(wBox, 0);
        o.Thick = string.IsNullOrWhiteSpace(tBox.Text) ? 0 : Num(tBox, 0);
        o.Mode = Math.Max(0, modeBox.SelectedIndex);
        // The distance falls back to 100 when it cannot be parsed, and a blank code becomes
        // "AUTO".
        o.Dist = Num(distBox, 100);
        o.Code = string.IsNullOrWhiteSpace(codeBox.Text) ? "AUTO" : codeBox.Text.Trim();
        o.Height = Num(hBox, o.Height);
        o.Sill = Num(sillBox, o.Sill);
        // A blank floor or material keeps the default value.
        var f = (floorBox.Text ?? "").Trim(); var m = (matBox.Text ?? "").Trim();
        o.Floor = f.Length > 0 ? f : o.Floor;
        o.Material = m.Length > 0 ? m : o.Material;
        o.Label = labelBox.IsChecked == true;
        Sample = samples[list.SelectedIndex];
        Opts = o;
        lastKind = Kind;
        lastSample = Sample.ToString();
        // Saved by kind so the next dialog for the same kind shows these values in LoadOpts.
        lastOpts[Kind] = o;
        lastDir = dir;
        DialogResult = true;
    }
}
