/*
 * Runs a dialog for managing the document's wall types, or for picking one when opened in pick
 * mode. Fill rebuilds the type list and then calls ShowSel. ShowSel puts a Clone of the selected
 * type into edit, and Draw builds one row of controls per layer plus a plan preview. Every row
 * handler changes only edit and sets dirty. Save re-parses edit's spec and writes it through
 * KtWallTypes between ed.Begin and ed.End, then calls Fill again. The flags filling and drawGen
 * stop handlers from acting during a list rebuild, or from acting on rows a newer Draw has
 * replaced.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp thoại Kiểu tường: danh sách kiểu bên trái; bên phải là cấu tạo các lớp
/// (chức năng, loại lớp, dày, vật liệu 3D), Tổng, Xem trước mặt bằng và Lưu / Đặt hiện hành.
/// </summary>
public sealed class WallTypeDialog : AvaDialog
{
    /// <summary>
    /// Supplies the document (ed.Doc) that types, materials and wall counts are read from, and the
    /// Begin/End pair that brackets each save.
    /// </summary>
    private readonly CadEditor ed;
    /// <summary>
    /// When true, the dialog shows Select/Cancel and Result carries the chosen type name. When
    /// false, Result carries the last status message.
    /// </summary>
    private readonly bool pick;

    /// <summary>
    /// The preview canvas size in pixels. DrawPreview derives all of its coordinates from PW and
    /// PH.
    /// </summary>
    private const double PW = 430;
    private const double PH = 150;
    private const double RW = 700;
    private const double LW = 320;
    /// <summary>
    /// Six column widths shared by the header row and every layer row so their cells line up:
    /// number, function, layer kind, thickness, 3D material, row tools.
    /// </summary>
    private const string Cols = "26,106,150,84,230,96";

    private readonly ListBox list;
    private readonly StackPanel rows;
    private readonly Canvas preview;
    private readonly TextBlock total;
    private readonly TextBlock current;
    private readonly TextBlock status;
    private readonly TextBlock title;
    private readonly CheckBox upd;

    // ---- trạng thái
    private WallType edit;                       // bản sửa
    /// <summary>
    /// The name edit is saved under, and the name quoted in the discard and save prompts.
    /// </summary>
    private string editOf;                       // tên kiểu đang sửa (null = không có)
    /// <summary>
    /// dirty is set by every layer change and cleared after a save, rename, delete or switch of
    /// type. filling is true only while Fill repopulates the list.
    /// </summary>
    private bool dirty, filling;
    /// <summary>
    /// Each Draw increments this value, and every row handler compares it with the value it
    /// captured. Handlers of rows that were cleared therefore do nothing, for example when a
    /// ComboBox reports index -1 as its items are dropped.
    /// </summary>
    private int drawGen;                         // loại bỏ control cũ của lần vẽ trước.

    public string Result { get; private set; }

    /// <summary>
    /// Returns the English text when Lang.En is set, otherwise the Vietnamese text.
    /// </summary>
    private static string L(string vi, string en) => Lang.En ? en : vi;

    private static IBrush Br(byte r, byte g, byte b) =>
        new SolidColorBrush(Color.FromRgb(r, g, b));
    private static ComboBox Combo(double width) => new()
    {
        Width = width, MinHeight = 26, Padding = new Thickness(6, 1, 2, 1),
    };

    /// <summary>
    /// Builds the whole layout first and attaches every handler. Fill is called last, so the
    /// initial selection already runs through ShowSel and Draw with all wiring in place.
    /// </summary>
    public WallTypeDialog(CadEditor e, bool pickMode)
    {
        list = new ListBox { Name = "list", Width = LW, MinHeight = 160 };
        rows = new StackPanel();
        preview = new Canvas
        {
            Name = "preview", Width = PW, Height = PH,
            ClipToBounds = true, Background = Br(33, 40, 48),
        };
        total = new TextBlock { Name = "total", FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center };
        current = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
        status = new TextBlock { Name = "info", Foreground = DlgUi.Dim,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center };
        title = new TextBlock { FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 4) };
        upd = new CheckBox { Name = "update", Margin = new Thickness(0, 6, 0, 0) };

        ed = e;
        pick = pickMode;

        Title = L("Kiểu tường", "Wall Types");
        DlgUi.Resizable(this, 1080, 600, 1000, 460);

        var left = new DockPanel { Width = LW, Margin = new Thickness(0, 0, 14, 0),
            LastChildFill = true,
        };
        // Nhãn "Kiểu:" ở trên danh sách.
        var top = new TextBlock { Text = L("Kiểu:", "Types:"), Margin = new Thickness(0, 0, 0, 3) };
        DockPanel.SetDock(top, Dock.Top);
        left.Children.Add(top);

        // Chép / Mới / Đổi tên / Xóa ở dưới danh sách.
        var lb = new WrapPanel { Width = LW, Margin = new Thickness(0, 6, 0, 0) };
        // A local helper that creates a named button and appends it to the wrap panel below the
        // list.
        Button ListBtn(string t, string nm)
        { var b = new Button { Content = t, Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(8, 3, 8, 3) }; b.Name = nm;
          lb.Children.Add(b); return b; }
        Button bDup = ListBtn(L("Chép thành…", "Duplicate..."), "duplicate");
        Button bNew = ListBtn(L("Mới…", "New..."), "new");
        Button bRen = ListBtn(L("Đổi tên…", "Rename..."), "rename");
        Button bDel = ListBtn(L("Xóa", "Delete"), "delete");
        DockPanel.SetDock(lb, Dock.Bottom);
        left.Children.Add(lb);
        // The list is added after the docked label and button bar, so LastChildFill gives it the
        // height left between them.
        left.Children.Add(list);

        // phải, trên xuống: Tiêu đề · cấu tạo · Tổng + lớp · Xem trước · Cập nhật · Lưu
        var right = new StackPanel { Width = RW, HorizontalAlignment = HorizontalAlignment.Left };
        right.Children.Add(title);
        right.Children.Add(new TextBlock { Text = L(
            "Cấu tạo — các lớp từ TRÁI sang PHẢI chiều vẽ (vẽ thuận chiều kim đồng hồ: trái = mặt ngoài)",
            "Structure — layers from LEFT to RIGHT of the drawing direction (draw clockwise: left = exterior)"),
            Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        // The header reuses Row with plain strings, which Row turns into dim text cells. No number
        // cell is added because num is null.
        var hdr = Row(null, L("Chức năng", "Function"), null,
            L("Loại lớp", "Layer kind"), L("Dày (mm)", "Thickness (mm)"), L("Vật liệu 3D", "3D material"));
        right.Children.Add(new Border { Background = DlgUi.Head,
            BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1, 1, 1, 0),
            Child = hdr });
        right.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Content = rows, MaxHeight = 200,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } });
        var addBar = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0) };
        var bAddL = new Button { Content = L("+ Lớp bên trái", "+ Left layer"),
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 0) };
        bAddL.Name = "addleft";
        var bAddR = new Button { Content = L("+ Lớp bên phải", "+ Right layer"),
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 12, 0) };
        bAddR.Name = "addright";
        addBar.Children.Add(bAddL);
        addBar.Children.Add(bAddR);
        addBar.Children.Add(total);
        right.Children.Add(addBar);
        right.Children.Add(new TextBlock { Text = L("Xem trước (mặt bằng một đoạn tường):",
            "Preview (plan of a wall segment):"), Margin = new Thickness(0, 8, 0, 3) });
        right.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1),
            Child = preview, HorizontalAlignment = HorizontalAlignment.Left });
        right.Children.Add(upd);

        // Lưu / Đặt hiện hành ở cuối cột phải.
        var savebar = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0) };
        var bSave = new Button { Content = L("Lưu kiểu", "Save type"),
            Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 6, 0) };
        bSave.Name = "save";
        var bUse = new Button { Content = L("Đặt hiện hành (TU)", "Set current (WALL)"),
            Padding = new Thickness(12, 3, 12, 3) };
        bUse.Name = "current";
        savebar.Children.Add(bSave);
        savebar.Children.Add(bUse);
        right.Children.Add(savebar);
        var right_sv = new ScrollViewer { Content = right,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // The "Auto" column takes the fixed width of the left panel; the scrollable right column
        // fills the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(right_sv, 1);
        grid.Children.Add(left);
        grid.Children.Add(right_sv);

        var body = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(current, Dock.Top);
        body.Children.Add(current);
        body.Children.Add(grid);

        // The Select button exists only in pick mode; in manage mode the bar holds Close alone.
        var bOk = pick ? DlgUi.Btn(L("Chọn", "Select"), true, false) : null;
        if (bOk != null) bOk.Name = "ok";
        var bCancel = DlgUi.Btn(pick ? L("Thôi", "Cancel") : L("Đóng", "Close"), false, true);
        bCancel.Name = "cancel";
        var bar = pick ? DlgUi.Bar(bOk, bCancel) : DlgUi.Bar(bCancel);
        bar.Margin = new Thickness(0);
        var bottom = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(bar, Dock.Right);
        bottom.Children.Add(bar);
        bottom.Children.Add(status);
        Content = DlgUi.Shell(body, bottom, false);

        // While Fill clears and re-adds items, selection changes are ignored. Fill itself calls
        // ShowSel once at the end.
        list.SelectionChanged += (_, _) => { if (!filling) ShowSel(); };

        // ---------- thêm lớp ----------
        bAddL.Click += (_, _) =>
        {
            // Does nothing when no type is loaded. Inserting at index 0 makes the new layer the
            // leftmost one along the drawing direction. The default layer is VUA, 15 mm thick.
            if (edit == null) return;
            edit.Layers.Insert(0, new WallLayer { Mat = "VUA", T = 15 });
            Touch();
        };
        bAddR.Click += (_, _) =>
        {
            if (edit == null) return;
            edit.Layers.Add(new WallLayer { Mat = "VUA", T = 15 });
            Touch();
        };

        // ---------- lưu / dùng / chép / đổi tên / xóa ----------
        bSave.Click += (_, _) => Save();
        // Unsaved edits are saved first; if that save fails, the current type is left unchanged.
        // Fill is then called again so the star moves to the new current type. In pick mode Result
        // keeps its previous value.
        bUse.Click += (_, _) =>
        {
            var sel = Sel;
            if (sel == null) return;
            if (dirty && !Save()) return;
            KtWallTypes.Current = sel.Name;
            Result = pick ? Result : L("Kiểu tường hiện hành: ", "Current wall type: ") + sel.Name;
            Fill(sel.Name);
            status.Text = L("Kiểu hiện hành của TU: ", "Current type for WALL: ") + sel.Name;
        };
        bDup.Click += (_, _) => Duplicate(false);
        bNew.Click += (_, _) => Duplicate(true);
        bRen.Click += (_, _) => Rename();
        bDel.Click += (_, _) => Delete();

        // ---------- chế độ chọn: Chọn/Thôi ----------
        if (bOk != null)
            bOk.Click += (_, _) =>
            {
                // Saves pending edits before returning the name. A failed save keeps the dialog
                // open, and setting DialogResult closes it.
                var sel = Sel;
                if (sel == null) return;
                if (dirty && !Save()) return;
                Result = sel.Name;
                DialogResult = true;
            };
        // In pick mode Cancel clears Result, so the caller sees that no type was chosen.
        bCancel.Click += (_, _) => { if (pick) Result = null; Close(); };
        // Đóng hộp với kiểu sửa mà chưa Lưu → hỏi trước khi mất dữ liệu
        Closing += (_, ce) =>
        {
            // Asks only in manage mode and only when there are unsaved edits. A false answer from
            // Dlg.Ask cancels the close; a true answer lets it go ahead and the edits are lost.
            if (dirty && !pick && !Dlg.Ask(L("Kiểu \"", "Type \"") + editOf +
                L("\" đã sửa mà chưa lưu. Bỏ thay đổi?", "\" was changed but not saved. Discard changes?"),
                Title, this, DlgIcon.Question, true))
                ce.Cancel = true;
        };

        // mở: cuộn tới kiểu đang chọn
        Opened += (_, _) => { if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem); };

        // Preselects the current wall type if it is in the list; otherwise Fill falls back to the
        // first item.
        Fill(KtWallTypes.Current);
    }

    // ==================== cho kiểm thử ====================

    private string SelName => (list.SelectedItem as ListBoxItem)?.Tag as string;
    /// <summary>
    /// Looks the selected name up in the document again, so Sel is the stored type, not the working
    /// copy in edit.
    /// </summary>
    private WallType Sel => SelName is { } n ? KtWallTypes.Get(ed.Doc, n) : null;

    /// <summary>
    /// Matches names ignoring case. Setting SelectedItem raises SelectionChanged, which runs
    /// ShowSel unless a Fill is in progress.
    /// </summary>
    public bool TestSelect(string name) // chọn kiểu theo tên (ListBoxItem kèm Tag = Name)
    {
        foreach (var it in list.Items.OfType<ListBoxItem>())
            if (string.Equals(it.Tag as string, name, StringComparison.OrdinalIgnoreCase))
            { list.SelectedItem = it; return true; }
        return false;
    }
    public string TestSelected => SelName;
    public int TestCount => list.Items.Count;
    public int TestLayerCount => edit?.Layers.Count ?? 0;
    public string TestSpec => edit?.Spec;
    public bool TestDirty => dirty;
    public string TestStatus => status.Text;
    public bool TestHasPreview => preview.Children.Count > 0;

    /// <summary>
    /// Draw names each row's controls as the prefix plus the layer index, and adds one Grid per
    /// layer in order. So row i in the rows panel is layer i.
    /// </summary>
    private T RowCtl<T>(int row, string prefix) where T : Control
    {
        if (row < 0 || row >= rows.Children.Count) return null;
        if (rows.Children[row] is Grid g)
            return g.Children.OfType<T>().FirstOrDefault(c => c.Name == prefix + row.ToString(CultureInfo.InvariantCulture));
        return null;
    }

    /// <summary>
    /// Puts the formatted value into the thickness box and applies it the way LostFocus would.
    /// Returns true only if the layer now holds that value. A rejected value, such as 0 or 5000,
    /// restores the old text and returns false.
    /// </summary>
    public bool TestSetThick(int row, double thick)
    {
        var tb = RowCtl<TextBox>(row, "thick");
        if (tb == null || edit == null) return false;
        tb.Text = thick.ToString("0.####", CultureInfo.InvariantCulture);
        ApplyThick(row, tb);
        return row < edit.Layers.Count && Math.Abs(edit.Layers[row].T - thick) < 1e-9;
    }
    /// <summary>
    /// The kind ComboBox lists items in the same order as CoreCodes or FinCodes, depending on the
    /// layer. Setting SelectedIndex fires the row handler that writes the code into Mat.
    /// </summary>
    public bool TestSetKind(int row, string code)
    {
        var cb = RowCtl<ComboBox>(row, "mat");
        if (cb == null || edit == null || row >= edit.Layers.Count) return false;
        var codes = edit.Layers[row].Core ? KtWallTypes.CoreCodes : KtWallTypes.FinCodes;
        int i = Array.IndexOf(codes, code);
        if (i < 0) return false;
        cb.SelectedIndex = i;
        return edit.Layers[row].Mat == code;
    }
    /// <summary>
    /// Index 0 is the default entry; material n in the list sits at index n+1. An unknown name
    /// makes FindIndex return -1, which becomes 0 and returns false.
    /// </summary>
    public bool TestSetMaterial(int row, string name)        // "" = Mặc định
    {
        var cb = RowCtl<ComboBox>(row, "mat3d");
        if (cb == null || edit == null || row >= edit.Layers.Count) return false;
        int idx = 0;
        if (!string.IsNullOrEmpty(name))
        {
            idx = KtMaterials.All(ed.Doc).Select(x => x.Name).ToList()
                .FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) + 1;
            if (idx == 0) return false;
        }
        cb.SelectedIndex = idx;
        return true;
    }
    public bool TestSave() => Save();

    // ==================== dựng giao diện ====================

    private void Fill(string select)
    {
        // Rebuilds every list item from KtWallTypes.All. The current type is marked with a star,
        // and each label shows the type's total thickness. The item whose name matches select,
        // ignoring case, is selected; if none matches, the first item is. ScrollIntoView and
        // ShowSel run after filling is reset, so ShowSel runs exactly once per Fill.
        filling = true;
        try
        {
            list.Items.Clear();
            var cur = KtWallTypes.Current;
            current.Text = L("Kiểu tường hiện hành của TU: ", "Current wall type for WALL: ")
                + (cur.Length > 0 ? Lang.X(cur) : L("(tự do — theo D / V / M)", "(free — by D / V / M)"));
            ListBoxItem itemToSelect = null;
            foreach (var wt in KtWallTypes.All(ed.Doc))
            {
                bool isCur = string.Equals(wt.Name, cur, StringComparison.OrdinalIgnoreCase);
                // Names not marked as current get four spaces instead of the star, so the names
                // stay aligned.
                var label = (isCur ? "★ " : "    ") + Lang.X(wt.Name) + "  (" + KtWallTypes.Fm(wt.Total) + ")";
                var it = new ListBoxItem { Content = new TextBlock { Text = label,
                    TextTrimming = TextTrimming.CharacterEllipsis }, Tag = wt.Name,
                    Padding = new Thickness(6, 3), MinHeight = 0,
                };
                ToolTip.SetTip(it, label);
                list.Items.Add(it);
                if (select != null && string.Equals(wt.Name, select, StringComparison.OrdinalIgnoreCase))
                    itemToSelect = it;
            }
            // When the document has no wall types, nothing is selected and ShowSel clears the
            // editor.
            list.SelectedItem = itemToSelect ?? (list.Items.Count > 0 ? list.Items[0] : null);
        }
        finally { filling = false; }
        if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem);
        ShowSel();
    }

    private void ShowSel()
    {
        // If there are unsaved edits and the selection moved to another type, the user is asked
        // whether to save. On yes, Save writes the edits and calls Fill with the saved name.
        // Fill(want) then restores the selection the user clicked, and that nested Fill runs
        // ShowSel itself, so this call returns early. On no, or when the save fails, the edits are
        // dropped below.
        var sel = Sel;
        // Chuyển kiểu khi bản đang sửa dở — hỏi lưu trước khi mất.
        if (dirty && edit != null && (sel == null || !string.Equals(sel.Name, editOf,
            StringComparison.OrdinalIgnoreCase)))
        {
            if (Dlg.Ask(L("Lưu thay đổi của kiểu \"", "Save changes to type \"") + editOf +
                        "\"?", Title, this, DlgIcon.Question, true))
            {
                var want = sel?.Name;
                if (Save()) { Fill(want); return; }
            }
        }
        dirty = false;
        // Incrementing drawGen here disables the handlers of the rows being cleared, just as a new
        // Draw would.
        if (sel == null) { edit = null; editOf = null; title.Text = ""; drawGen++;
            rows.Children.Clear(); preview.Children.Clear(); total.Text = ""; return; }
        // All row handlers modify edit, not sel, so the stored type changes only through Save.
        edit = sel.Clone(null);
        editOf = sel.Name;
        title.Text = Lang.X(sel.Name);
        // The checkbox label shows how many walls use this type. The checkbox is checked by
        // default and disabled when no wall uses the type.
        int used = KtWallTypes.CountUsing(ed.Doc, sel.Name);
        upd.Content = L("Cập nhật mọi tường đang dùng kiểu này khi lưu",
                "Update all walls using this type on save") + " (" + used + ")";
        upd.IsChecked = true;
        upd.IsEnabled = used > 0;
        Draw();
    }

    // Một hàng tiêu đề hoặc hàng lớp theo các cột Cols.
    private static Grid Row(string num, string func, Control funcCtl, object mat, object thick,
        object mat3d, Control tools = null)
    {
        // Adds one Grid cell per non-null value, in the columns of Cols. Controls are placed as
        // given; any other value becomes dim text from its ToString. funcCtl takes precedence over
        // the plain func string, and null cells leave their column empty.
        var g = new Grid { Margin = new Thickness(4, 2) };
        g.ColumnDefinitions = new ColumnDefinitions(Cols);
        void AddCell(object o, int c)
        {
            if (o == null) return;
            Control c2 = o as Control ?? new TextBlock { Text = o.ToString(),
                VerticalAlignment = VerticalAlignment.Center, Foreground = DlgUi.Dim };
            c2.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(c2, c);
            g.Children.Add(c2);
        }
        AddCell(num, 0); AddCell(funcCtl ?? (object)func, 1); AddCell(mat, 2); AddCell(thick, 3); AddCell(mat3d, 4);
        AddCell(tools, 5);
        return g;
    }

    /// <summary>
    /// Used for changes to the layer list itself. A full Draw renumbers rows, re-captures indices
    /// and refreshes roles and arrow states.
    /// </summary>
    private void Touch() { dirty = true; Draw(); }

    // Dựng lại các hàng lớp + xem trước; drawGen bỏ qua sự kiện của control cũ.
    private void Draw()
    {
        // Each row handler captures gen. Once a later Draw increments drawGen, those handlers
        // ignore their events.
        var gen = ++drawGen;
        rows.Children.Clear();
        if (edit == null) return;
        // Finish layers with a smaller index than the core are labelled left finishes; later ones
        // are labelled right finishes.
        int coreIdx = edit.CoreIndex;

        // danh sách vật liệu của bản vẽ
        var mnames = KtMaterials.All(ed.Doc).Select(x => x.Name).ToList();
        var matItems = mnames.Select(nm => Lang.X(nm)).ToList();

        int n = edit.Layers.Count;
        for (int i = 0; i < n; i++)                              // trái → phải chiều vẽ
        {
            // k is a per-iteration copy, so each closure refers to its own row's layer index.
            int k = i;
            var lay = edit.Layers[i];
            // Core layers choose from the core codes, finish layers from the finish codes. The
            // ComboBox items are the matching names in the same order.
            var codes = lay.Core ? KtWallTypes.CoreCodes : KtWallTypes.FinCodes;
            var kindNames = lay.Core ? KtWallTypes.CoreNames : KtWallTypes.FinNames;

            string role = lay.Core ? L("LÕI (kết cấu)", "CORE (structure)") : i < coreIdx
                ? L("Hoàn thiện trái", "Finish, left") : L("Hoàn thiện phải", "Finish, right");

            var cb = Combo(142);
            cb.Name = "mat" + i.ToString(CultureInfo.InvariantCulture);
            cb.ItemsSource = kindNames.Select(nm => Lang.X(nm)).ToList();
            // A Mat code not in the list gives IndexOf -1, so the first kind is displayed. Mat
            // itself is not changed until the user picks a kind.
            cb.SelectedIndex = Math.Max(0, Array.IndexOf(codes, lay.Mat));
            cb.SelectionChanged += (_, _) =>
            {
                // Skips stale rows, an out-of-range index and the -1 fired while items are
                // cleared.
                if (gen != drawGen || edit == null || k >= edit.Layers.Count ||
                    cb.SelectedIndex < 0)  // Avalonia bắn -1 khi clear ItemsSource
                    return;
                // A kind change updates only the preview and totals, without a full Draw, so the
                // row's controls stay in place.
                edit.Layers[k].Mat = codes[cb.SelectedIndex];
                dirty = true;
                DrawPreview();
                Totals();
            };

            var tb = DlgUi.Box(KtWallTypes.Fm(lay.T), 72);
            tb.Name = "thick" + i.ToString(CultureInfo.InvariantCulture);

            var m3 = Combo(222);
            m3.Name = "mat3d" + i.ToString(CultureInfo.InvariantCulture);
            // mục 0 = Mặc định theo Loại lớp
            string dflt = lay.Core
                ? KtMaterials.ForCore(lay.Mat)
                : KtMaterials.ForFinish(lay.Mat);
            var matChoices = new List<string> { L("(mặc định: ", "(default: ") + Lang.X(dflt) + ")" };
            matChoices.AddRange(matItems);
            m3.ItemsSource = matChoices;
            // An empty Material selects the default entry. A name missing from the document's
            // materials gives IndexOf -1, plus 1 is 0, so it also shows the default. With
            // materials ["A","B"], Material "B" selects index 2.
            m3.SelectedIndex = string.IsNullOrEmpty(lay.Material) ? 0
                : Math.Max(0, mnames.IndexOf(lay.Material) + 1);
            m3.SelectionChanged += (_, _) =>
            {
                if (gen == drawGen && edit != null && k < edit.Layers.Count &&
                    m3.SelectedIndex >= 0) // Avalonia bắn -1 khi clear ItemsSource
                {
                    // Reverses the +1 offset, so index 2 maps back to mnames[1]. Index 0 stores an
                    // empty string.
                    edit.Layers[k].Material = m3.SelectedIndex == 0 ? "" : mnames[m3.SelectedIndex - 1]; // 0 = Mặc định
                    dirty = true;
                    Totals();
                }
            };

            // Thickness is applied only when the box loses focus or Enter is pressed, not on every
            // keystroke.
            tb.LostFocus += (_, _) => { if (gen == drawGen) ApplyThick(k, tb); };
            tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { if (gen == drawGen) ApplyThick(k, tb); e.Handled = true; } };

            // nút lên / xuống / bỏ lớp của hàng
            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            // Builds a small named tool button with a tooltip and an initial enabled state, and
            // adds it to the row's tool panel.
            Func<string, string, bool, string, Button> toolBtn = (txt, tip, en, nm) =>
            {
                var b = new Button { Content = new TextBlock { Text = txt, FontSize = 11 },
                    Width = 26, Height = 24, MinWidth = 0, MinHeight = 0,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 3, 0), IsEnabled = en,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center };
                b.Name = nm;
                ToolTip.SetTip(b, tip);
                tools.Children.Add(b);
                return b;
            };
            // Up is disabled on the first row and Down on the last. Remove is disabled for the
            // core layer, so the UI cannot delete it.
            var bUp = toolBtn("↑", L("Lên (sang trái)", "Up (to the left)"), i > 0, "up" + i.ToString(CultureInfo.InvariantCulture));
            var bDown = toolBtn("↓", L("Xuống (sang phải)", "Down (to the right)"), i + 1 < n, "down" + i.ToString(CultureInfo.InvariantCulture));
            var bDel = toolBtn("×", L("Bỏ lớp", "Remove layer"), !lay.Core, "remove" + i.ToString(CultureInfo.InvariantCulture));
            // Moves a layer by removing it and re-inserting it one place over. Touch then redraws
            // so every row's k matches its new position.
            bUp.Click += (_, _) => { if (gen != drawGen || edit == null || k < 1 || k >= edit.Layers.Count) return;
                var x = edit.Layers[k]; edit.Layers.RemoveAt(k); edit.Layers.Insert(k - 1, x); Touch(); };
            bDown.Click += (_, _) => { if (gen != drawGen || edit == null || k + 1 >= edit.Layers.Count) return;
                var x = edit.Layers[k]; edit.Layers.RemoveAt(k); edit.Layers.Insert(k + 1, x); Touch(); };
            bDel.Click += (_, _) => { if (gen != drawGen || edit == null || k >= edit.Layers.Count) return;
                edit.Layers.RemoveAt(k); Touch(); };

            var roleBlk = new TextBlock { Text = role,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = lay.Core ? FontWeight.SemiBold : FontWeight.Normal };
            // Row numbers are shown 1-based, while control names and k stay 0-based.
            rows.Children.Add(Row((i + 1).ToString(CultureInfo.InvariantCulture), null,
                roleBlk, cb, tb, m3, tools));
        }
        Totals();
        DrawPreview();
    }

    private void ApplyThick(int k, TextBox tb)
    {
        // Accepts values greater than 0 and at most 3000. The !(dt > 0) form also rejects NaN. An
        // invalid entry shows a message and puts the layer's stored thickness back in the box. An
        // unchanged value returns early, so merely leaving the box does not mark the type dirty.
        if (edit == null || k >= edit.Layers.Count) return;
        if (!DlgUi3.Num(tb, out double dt) || !(dt > 0) || dt > 3000)
        { status.Text = L("Bề dày phải là số từ 0 đến 3000 mm", "Thickness must be a number between 0 and 3000 mm");
          tb.Text = KtWallTypes.Fm(edit.Layers[k].T); return; }
        if (Math.Abs(dt - edit.Layers[k].T) < 1e-9) return;
        edit.Layers[k].T = dt;
        dirty = true; Totals(); DrawPreview();
    }

    private void Totals()
    {
        // Shows the total and core thicknesses of the working copy, and adds the "not saved" note
        // while dirty is set.
        if (edit == null) { total.Text = ""; return; }
        total.Text = L("Tổng: ", "Total: ") + KtWallTypes.Fm(edit.Total) + " mm  (" +
                L("lõi ", "core ") + KtWallTypes.Fm(edit.CoreT) + ")" +
                (dirty ? L("  — chưa lưu", "  — not saved") : "");
    }

    // màu từng mã loại lớp (mặt bằng)
    private static Color MatColor(string m) => m switch
    {
        "GACH" => Color.FromRgb(186, 92, 72),
        "BT" => Color.FromRgb(150, 152, 156),
        "BTCT" => Color.FromRgb(118, 124, 136),
        "DA" => Color.FromRgb(160, 140, 112),
        "CHUNG" => Color.FromRgb(132, 132, 132),
        "DAC" => Color.FromRgb(92, 92, 92),
        "KHONG" => Color.FromRgb(70, 80, 90),
        "VUA" => Color.FromRgb(196, 176, 146),
        "OPGACH" => Color.FromRgb(120, 172, 204),
        "OPDA" => Color.FromRgb(176, 166, 152),
        "THACHCAO" => Color.FromRgb(222, 222, 210), // trắng
        "CACHNHIET" => Color.FromRgb(230, 202, 96), // vàng
        "SON" => Color.FromRgb(200, 124, 162), // hồng đậm
        _ => Color.FromRgb(128, 128, 128),
    };

    // ---------- xem trước: mặt bằng một đoạn tường, chiều vẽ ngang ----------
    private void DrawPreview()
    {
        // Draws the layers as horizontal strips stacked top to bottom, with the wall running left
        // to right, so each strip's height is proportional to its thickness. A label column on the
        // right names each layer, and a dashed line marks the core's middle.
        preview.Children.Clear();
        if (edit == null || edit.Layers.Count == 0) return;
        // The strips span x = 44 to 280, since 430 - 150 = 280; the 150 px to the right hold the
        // arrow text and the labels.
        const double W = PW, H = PH, left = 44, right = W - 150;
        // hh is pixels per millimetre over the 106 px of usable height. For a 220 mm wall, hh ≈
        // 0.482, so a 200 mm layer is about 96 px tall. Taking Total as at least 1 avoids dividing
        // by zero.
        double len = right - left, T = Math.Max(1, edit.Total),
               trc = 26, hh = (H - 44) / T;
        var txt = Br(154, 166, 178);
        var dim = Br(120, 200, 255);
        var hatch = Br(30, 34, 40);
        var hatchL = Br(235, 225, 215);
        var hatchLight = Br(230, 235, 240);

        void Text(string s, double x, double y, IBrush b = null)
        {
            var t = new TextBlock { Text = s, Foreground = b ?? txt, FontSize = 11 };
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y); preview.Children.Add(t);
        }
        void Line(double xa, double ya, double xb, double yb, IBrush b, double th)
            => preview.Children.Add(new Avalonia.Controls.Shapes.Line
            { StartPoint = new Avalonia.Point(xa, ya), EndPoint = new Avalonia.Point(xb, yb),
              Stroke = b, StrokeThickness = th });

        Text(L("TRÁI", "LEFT"), 6, trc - 4);             // ngoài
        Text(L("PHẢI", "RIGHT"), 6, H - 32);             // trong
        Line(left, 10, right - 8, 10, dim, 1.2);
        preview.Children.Add(new Avalonia.Controls.Shapes.Path
        { Fill = dim, Data = new PolylineGeometry(
            new List<Avalonia.Point> { new(right - 10, 6), new(right, 10), new(right - 10, 14) },
            true) });                                   // mũi tên chiều vẽ
        Text(L("chiều vẽ", "drawing direction"), right + 6, 2, dim);

        // mỗi lớp: một dải ngang theo độ dày
        var lblY = new List<double>(); var lblT = new List<string>();
        // Strips start at y = 26, below the drawing-direction arrow at y = 10.
        double y = trc;
        foreach (var lay in edit.Layers)
        {
            // Each strip is at least 2 px tall so thin layers stay visible. With many thin layers,
            // the stack can therefore run taller than the scaled 106 px.
            double hy = Math.Max(2, lay.T * hh);
            var c = MatColor(lay.Mat);
            var strip = new Avalonia.Controls.Shapes.Rectangle
            {
                Width = len, Height = hy, Fill = ThemeAva.Data(new SolidColorBrush(
                    lay.Core ? Color.FromArgb(150, c.R, c.G, c.B) : c)),
                Stroke = hatch, StrokeThickness = 0.6,
            };
            Canvas.SetLeft(strip, left); Canvas.SetTop(strip, y);
            preview.Children.Add(strip);
            // Only core layers are hatched, and the KHONG and DAC codes get no pattern.
            if (lay.Core && lay.Mat != "KHONG" && lay.Mat != "DAC")
            {
                if (lay.Mat == "BT")
                {
                    // BT uses a dot grid: columns every 9 px and rows every 7 px, with every other
                    // row shifted 4 px. At j = 3, 3 % 14 < 7 gives no shift; at j = 10 the shift
                    // is 4.
                    for (double i = 4; i < len; i += 9)
                        for (double j = 3; j < hy; j += 7)
                        {
                            double dx = i + (j % 14 < 7 ? 0 : 4);
                            // Skips dots that would cross the strip's right or bottom edge.
                            if (dx + 1.6 > len || j + 1.6 > hy) continue;
                            var d = new Avalonia.Controls.Shapes.Ellipse
                            { Width = 1.6, Height = 1.6, Fill = hatchL };
                            Canvas.SetLeft(d, left + dx); Canvas.SetTop(d, y + j);
                            preview.Children.Add(d);
                        }
                }
                else // chéo 45°, cắt theo dải
                {
                    // Each line rises at 45° from the point off on the strip's bottom edge,
                    // stepping 7 px for BTCT and 10 px otherwise. Starting at -hy lets lines that
                    // begin left of the strip still enter it.
                    for (double off = -hy; off < len; off += lay.Mat == "BTCT" ? 7 : 10)
                    {
                        // x0 and x1 clip each line's parameter to the strip. With hy = 20 and off
                        // = -10, x0 = 0.5, so the line starts at (left, y + 10) on the left edge.
                        double x0 = Math.Max(0, -off / hy), x1 = Math.Min(1, (len - off) / hy);
                        if (x1 - x0 < 1e-6) continue;
                        Line(left + off + x0 * hy, y + hy - x0 * hy,
                             left + off + x1 * hy, y + hy - x1 * hy, hatchL, 0.7);
                    }
                }
            }
            // Label anchors are strip centres, recorded in layer order so they match edit.Layers
            // by index.
            lblY.Add(y + hy / 2); lblT.Add(Lang.X(KtWallTypes.MatName(lay.Mat)) + " " + KtWallTypes.Fm(lay.T));
            y += hy;
        }
        // nhãn: dãn đều không chồng nhau; tràn đáy thì dồn ngược lên
        var ly = new double[lblY.Count]; double lo = 2;
        for (int i = 0; i < lblY.Count; i++)
        {
            ly[i] = Math.Max(lblY[i] - 7, lo); lo = ly[i] + 13;
        }
        // over is how far the last label runs past the bottom. The loop moves labels up from the
        // last one and carries the shift to the one above only while the 13 px gap would be
        // broken.
        double over = lo - (H - 2);
        if (over > 0)
            for (int i = lblY.Count - 1; i >= 0; i--)
            {
                ly[i] -= over;
                // Recomputes over as exactly the shift the previous label needs to keep the 13 px
                // gap. Once no overlap remains, the loop stops.
                if (i > 0 && ly[i] - 13 < ly[i - 1]) over = ly[i - 1] - (ly[i] - 13); else break;
            }
        for (int i = 0; i < lblY.Count; i++)
        {
            // Draws a leader from the strip's end to the label: a short horizontal tick, then a
            // slanted run to the label's middle.
            Line(right - 6, lblY[i], right + 10, lblY[i], txt, 0.7);
            Line(right + 10, lblY[i], right + 18, ly[i] + 7, txt, 0.7);
            Text(lblT[i], right + 20, ly[i], edit.Layers[i].Core ? hatchLight : null);
        }
        // trục giữa lõi
        double xm = trc; int coreIdx = edit.CoreIndex;
        for (int i = 0; i < coreIdx; i++) xm += Math.Max(2, edit.Layers[i].T * hh);
        xm += Math.Max(2, edit.CoreT * hh) / 2;
        // A dashed line made of 6 px dashes every 9 px, clipped at right + 4.
        for (double x = left - 10; x < right + 4; x += 9)
            Line(x, xm, Math.Min(x + 6, right + 4), xm, dim, 1);
    }

    // ==================== lưu / dùng ====================

    /// <summary>Parse bản sửa; báo lỗi khi spec sai.</summary>
    private WallType Validated()
    {
        // Re-parses the working copy's spec under the edited name, so Save writes a freshly parsed
        // type. A parse error is shown in the status line and makes Save return false.
        if (edit == null) return null;
        var wt = WallType.Parse(editOf, edit.Spec, out var err);
        if (wt == null) { status.Text = Lang.T(err); return null; }
        return wt;
    }

    /// <summary>
    /// Lưu kiểu đang sửa; không có thay đổi thì không ghi. Khi chọn "Cập nhật" thì
    /// cập nhật luôn các tường đang dùng kiểu này.
    /// </summary>
    private bool Save()
    {
        // Validation runs even with no changes, so an invalid working copy blocks Save; a valid
        // unchanged one returns true without writing.
        var wt = Validated();
        if (wt == null) return false;
        if (!dirty) { status.Text = L("Không có thay đổi.", "No changes."); return true; }
        int updated = 0;
        var failures = new List<string>();
        // End sits in a finally block, so it runs even when Put reports an error and Save returns
        // false.
        ed.Begin("Sửa kiểu tường " + wt.Name);
        try
        {
            var err = KtWallTypes.Put(ed, wt);
            if (err != null) { status.Text = Lang.T(err); return false; }
            // Instances are updated only when the checkbox is checked. Names of walls that could
            // not be updated are collected in failures, and at most three are shown.
            if (upd.IsChecked == true)
                updated = KtWallTypes.UpdateInstances(ed, wt, failures);
        }
        finally { ed.End(); }
        // dirty is cleared only after Put succeeds. This matters because the following Fill
        // re-enters ShowSel, which would otherwise prompt again.
        dirty = false;
        string msg = L("Đã lưu kiểu \"", "Saved type \"") + Lang.X(wt.Name) + "\" — " + Lang.T(wt.Describe()) +
                     (updated > 0 ? L("; cập nhật ", "; updated ") + updated + L(" tường", " walls") : "") +
                     (failures.Count > 0 ? L("; lỗi: ", "; errors: ") + string.Join("; ", failures.Take(3).Select(x => Lang.T(x))) : "");
        status.Text = msg;
        // In manage mode the outcome message becomes Result.
        if (!pick) Result = msg;
        Fill(wt.Name);
        status.Text = msg;
        return true;
    }

    /// <summary>
    /// A blank type is parsed from the fixed spec "GACH:200*"; otherwise the selected type is
    /// cloned under the trimmed name. An existing name is refused before anything is written.
    /// </summary>
    private void Duplicate(bool blank)
    {
        var src = Sel;
        if (!blank && src == null) return;
        var suggest = blank ? L("Tường mới", "New wall")
            : (src != null ? src.Name + L(" (chép)", " (copy)") : L("Tường mới", "New wall"));
        var name = DlgUi3.Ask(this, blank ? L("Kiểu tường mới", "New Wall Type")
                : L("Chép kiểu tường", "Duplicate Wall Type"),
            L("Tên kiểu:", "Type name:"), suggest);
        if (string.IsNullOrWhiteSpace(name)) return;
        if (KtWallTypes.Get(ed.Doc, name) != null)
        { status.Text = L("Đã có kiểu \"", "Type already exists: \"") + name + "\""; return; }
        string err;
        WallType nt = blank
            ? WallType.Parse(name, "GACH:200*", out err)
            : src.Clone(name.Trim());
        if (!blank && edit != null && dirty)
            nt = WallType.Parse(name.Trim(), edit.Spec, out err) ?? nt; // giữ sửa dở
        if (nt == null) return;
        err = KtWallTypes.Put(ed, nt);
        if (err != null) { status.Text = Lang.T(err); return; }
        // Pending edits are not written to the source type; Fill then loads the newly created
        // type.
        dirty = false;
        var msg = L("Đã tạo kiểu \"", "Created type \"") + nt.Name + "\"";
        if (!pick) Result = msg;
        Fill(nt.Name);
        status.Text = msg;
    }

    private void Rename()
    {
        var sel = Sel;
        if (sel == null) return;
        var name = DlgUi3.Ask(this, L("Đổi tên kiểu tường", "Rename Wall Type"),
            L("Tên mới:", "New name:"), sel.Name);
        // An empty name, or one equal to the current name after trimming, changes nothing.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == sel.Name) return;
        var err = KtWallTypes.Rename(ed, sel.Name, name);
        if (err != null) { status.Text = Lang.T(err); return; }
        // Pending edits to the renamed type are dropped, since ShowSel reloads it from the
        // document.
        dirty = false;
        var msg = L("Đã đổi tên thành \"", "Renamed to \"") + name.Trim() + "\"";
        if (!pick) Result = msg;
        Fill(name.Trim());
        status.Text = msg;
    }

    private void Delete()
    {
        var sel = Sel;
        if (sel == null) return;
        // Walls using the type are counted only for the confirmation text. The walls are not
        // changed here.
        var using_ = KtWallTypes.CountUsing(ed.Doc, sel.Name);
        if (!Dlg.Ask(L("Xóa kiểu \"", "Delete type \"") + Lang.X(sel.Name) + "\"?" +
                (using_ > 0 ? "\n" + using_ + L(" tường đang dùng giữ nguyên hình (thành kiểu tự do khi đổi).",
                    " walls using it keep their shape.") : ""), Title, this, DlgIcon.Question, true))
            return;
        var err = KtWallTypes.Remove(ed, sel.Name);
        if (err != null) { status.Text = Lang.T(err); return; }
        dirty = false;
        var msg = L("Đã xóa kiểu \"", "Deleted type \"") + sel.Name + "\"";
        if (!pick) Result = msg;
        // After removal the list is rebuilt around the current type, or the first item if the
        // current one is gone.
        Fill(KtWallTypes.Current);
        status.Text = msg;
    }
}
