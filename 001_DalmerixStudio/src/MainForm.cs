/*
 * A modal editor for a project's structural items, showing one item type at a time with a live
 * drawing preview. Editing the name, the quantity or a schema field writes straight into the
 * selected item, then RefreshList rewrites the list text and a debounced RefreshPreview rebuilds
 * the drawing. A shared `busy` flag stops control events from writing back while controls are
 * being refilled. Action buttons close the dialog with DialogResult true and set Act (plus
 * BatchIds for multi-draw), and the caller does the drawing. Nested classes supply the span grid,
 * the zoomable preview with clickable dimensions, and the pick, preset and settings dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SkiaSharp;
using TorvoLia;
using A = TorvoLia.Acad;

namespace Dalmerix.Studio;

/// <summary>Bảng Tùy chọn vẽ móng.</summary>
public sealed class MainForm : AvaDialog
{
    /// <summary>
    /// Every number this dialog formats or parses uses the invariant culture, so a decimal point
    /// stays '.' whatever the OS locale is.
    /// </summary>
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    internal static readonly IBrush Amber = new SolidColorBrush(Color.FromRgb(227, 164, 67), 1);
    internal static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(143, 93, 15), 1);
    internal static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(224, 138, 80), 1);

    /// <summary>
    /// The project is edited in place: items, the selection (Sel/Current) and the global N/S
    /// dictionaries are changed directly, so the caller sees every change even when the dialog is
    /// dismissed.
    /// </summary>
    readonly Project prj;
    /// <summary>
    /// Placed-symbol counts keyed by item name. Placed looks them up with ToUpperInvariant on
    /// OrigName or Name, so only upper-case keys can ever match.
    /// </summary>
    readonly Dictionary<string, int> counts;
    /// <summary>
    /// Strips on the drawing. Placed tells beams, panels and linear parts apart by whether Spans is
    /// set and by the Panel flag.
    /// </summary>
    readonly List<StripInst> strips;
    /// <summary>
    /// Type keys for this mode. cboType lists them in the same order, so a combo index maps
    /// straight back to a key.
    /// </summary>
    readonly string[] TypeKeys;
    readonly bool beams;
    /// <summary>
    /// Results the caller reads after the dialog closes. Act stays null for a plain close. Discard
    /// is set only by the discard button.
    /// </summary>
    public string? Act; public bool Discard;
    /// <summary>
    /// Filled only by PickMany, together with Act "ctn". Otherwise it stays empty.
    /// </summary>
    public List<string> BatchIds = new();
    readonly ComboBox cboType, cboView;
    readonly ListBox lst = new ListBox();
    readonly TextBox txtName, numQty;
    readonly CheckBox chkAuto;
    readonly TextBlock lblPlaced, lblInfo, lblWarn;
    readonly Grid fields = new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*," + FieldColW.ToString(CI)),
        Margin = new Thickness(0, 0, 14, 0),
    };
    /// <summary>Rộng cột thông số, nhỏ đủ để đặt cạnh xem trước nhưng không quá chật.</summary>
    internal const double FieldColW = 200;

    // Xem trước mặt bằng/mặt cắt, phóng to và kéo được bằng chuột.
    readonly KcView pv = new();
    readonly Button bAdd;
    /// <summary>
    /// Debounce timer for the preview. Each RefreshPreviewSoon restarts the 250 ms wait, so a burst
    /// of keystrokes produces one render after typing pauses.
    /// </summary>
    readonly DispatcherTimer pvTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Schema key → input control for the selected item. ShowItem rebuilds it through BuildFields.
    /// TestSetField and PvApply write through it, so edits run the same validation as typing.
    /// </summary>
    Dictionary<string, Control> fieldCtl = new();
    /// <summary>
    /// Initial preview titles. SyncViewList replaces this list with the titles Views.Detail returns
    /// once an item is rendered.
    /// </summary>
    List<string> viewNames = new() { "Mặt bằng", "Mặt cắt 1-1", "Mặt cắt 2-2", "Thống kê thép" };
    string curType;
    /// <summary>
    /// True while code is filling controls. Every UI event handler returns early while it is set,
    /// so programmatic updates do not feed back into the item or trigger extra renders.
    /// </summary>
    bool busy;
    /// <summary>
    /// A Ctx.Mode scope acquired when the window opens and disposed when it closes.
    /// </summary>
    IDisposable? mode;

    public MainForm(Project prj, Dictionary<string, int> counts, List<StripInst> strips) : this(prj, counts, strips, false) { }
    public MainForm(Project prj, Dictionary<string, int> counts, List<StripInst> strips, bool beams)
    {
        this.beams = beams;
        TypeKeys = Defs.PartTypes(beams);
        this.prj = prj;
        // Null collections become empty ones, so Placed and the preview code can query them
        // without null checks.
        this.counts = counts ?? new Dictionary<string, int>();
        this.strips = strips ?? new List<StripInst>();
        Title = Brand.Title(Lang.T(PartTitle()) + Ctx.GS("name"));
        Width = 1200; Height = 780; MinWidth = 1000; MinHeight = 580;
        // Called after Width/Height are set, so it can shrink them (and the minimums) to fit the
        // screen's working area.
        FitScreen(this);
        // Starts on the project's current item type if this mode offers that type, otherwise on
        // the first type key.
        curType = prj.Current != null && TypeKeys.Contains(prj.Current.Type) ? prj.Current.Type : TypeKeys[0];

        // The timer is stopped before rendering so each burst fires once, not every 250 ms.
        pvTimer.Tick += (_, _) => { pvTimer.Stop(); RefreshPreview(); };
        pv.Name = "preview";
        // KcView calls this on every render to find editable dimensions: the selected item's
        // schema parameters plus the project globals. It returns null when nothing of the current
        // type is selected.
        pv.Params = () =>
        {
            var it = Cur;
            if (it == null) { return null; }
            var all = PvParam.FromSchema(Defs.Sch(it.Type), k => it.V(k), k => it.TS(k));
            all.AddRange(PvParam.Globals(prj));
            return all;
        };
        pv.Apply = PvApply;

        // Starts on index 0 for beams and index 1 otherwise; in the default list index 1 is the
        // first section view. SyncViewList may later replace the items.
        cboView = new ComboBox { Name = "view", Width = 190, MinHeight = 26, ItemsSource = viewNames.Select(x => Lang.T(x)).ToList(), SelectedIndex = beams ? 0 : 1 };
        cboView.SelectionChanged += (_, _) => { if (!busy) { RefreshPreview(); } };
        var viewBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var viewLbl = new TextBlock { Text = Lang.T("Xem trước:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        DockPanel.SetDock(viewLbl, Dock.Left);
        viewBar.Children.Add(viewLbl);
        DockPanel.SetDock(cboView, Dock.Left);
        viewBar.Children.Add(cboView);
        viewBar.Children.Add(new TextBlock { Text = Lang.T("Lăn chuột: phóng to · Kéo: di chuyển · Nhấp đúp: toàn cảnh"), Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        lblInfo = new TextBlock { Name = "info", TextWrapping = TextWrapping.Wrap, MinHeight = 34, Margin = new Thickness(0, 6, 0, 0) };
        lblWarn = new TextBlock { Name = "warn", TextWrapping = TextWrapping.Wrap, Foreground = Warn, Margin = new Thickness(0, 4, 0, 0) };
        var pvWrap = new DockPanel { Margin = new Thickness(8) };
        // Các chú thích PHẢI được dán trước khi phần cuối lấp chỗ còn lại, nếu không sẽ bị mất.
        DockPanel.SetDock(viewBar, Dock.Top);
        pvWrap.Children.Add(viewBar);
        DockPanel.SetDock(lblInfo, Dock.Bottom);
        pvWrap.Children.Add(lblInfo);
        DockPanel.SetDock(lblWarn, Dock.Bottom);
        pvWrap.Children.Add(lblWarn);
        // Added last with no Dock set, so the framed preview fills whatever space the docked bar
        // and labels leave.
        pvWrap.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = pv });

        // Cột thông số: tên, số lượng, các thông số.
        txtName = new TextBox { Name = "name", FontSize = 16, FontWeight = FontWeight.Bold, Width = 170, MinHeight = 28, HorizontalAlignment = HorizontalAlignment.Left };
        // The name goes through A.SafeName. If that gives an empty string, the item keeps its
        // previous name. The list is refreshed at once because its rows show the name.
        txtName.TextChanging += (_, _) => { if (busy || Cur == null) { return; } var n = A.SafeName(txtName.Text ?? ""); if (n == "") { return; } Cur!.Name = n; RefreshList(); RefreshPreviewSoon(); };
        chkAuto = new CheckBox { Name = "auto", Content = Lang.T("Đếm số lượng theo bản vẽ"), Margin = new Thickness(0, 6, 0, 0) };
        // Toggling automatic counting changes which count applies. UpdateQtyUi re-enables or
        // disables the quantity box, and the preview is redrawn immediately, not debounced.
        chkAuto.IsCheckedChanged += (_, _) => { if (busy || Cur == null) { return; } Cur!.QtyAuto = chkAuto.IsChecked == true; UpdateQtyUi(); RefreshList(); RefreshPreview(); };
        // Quantity box clamped to 0–100000. The callback rounds to the nearest integer, e.g.
        // typing 2.6 stores 3.
        numQty = NumBox(1, 0, 100000, 0, 1, 80, v => { if (busy || Cur == null) { return; } Cur!.Qty = (int)Math.Round(v); RefreshList(); RefreshPreviewSoon(); });
        numQty.Name = "qty";
        lblPlaced = new TextBlock { Foreground = Amber, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4), Name = "placed" };
        // Four rows: name, the auto-count checkbox, the placed-count message, and the quantity
        // row. The checkbox and message span both columns.
        var top = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
        };
        Put(top, new TextBlock { Text = Lang.T("Tên:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, 0, 0, 1);
        Put(top, txtName, 0, 1, 1);
        Put(top, chkAuto, 1, 0, 2);
        Put(top, lblPlaced, 2, 0, 2);
        Put(top, new TextBlock { Text = Lang.T("Số cấu kiện giống nhau:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, 3, 0, 1);
        Put(top, numQty, 3, 1, 1);
        // Horizontal scrolling is disabled, so the field grid wraps to the column width and only
        // scrolls vertically.
        var fieldScroll = new ScrollViewer { Content = fields, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var left = new DockPanel { Width = 450, Margin = new Thickness(8, 8, 4, 8) };
        DockPanel.SetDock(top, Dock.Top);
        left.Children.Add(top);
        left.Children.Add(fieldScroll);

        // Cột danh sách: loại + danh sách + nút.
        var head = new StackPanel();
        head.Children.Add(Caption(beams || Ctx.Body ? "LOẠI CẤU KIỆN" : "LOẠI MÓNG", 0));
        // Items are built from TypeKeys in order and the initial index comes from curType, which
        // keeps combo index and type key aligned.
        cboType = new ComboBox { Name = "type", HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 14, MinHeight = 28, ItemsSource = TypeKeys.Select(t => Lang.T(Defs.Label[t])).ToList(), SelectedIndex = Array.IndexOf(TypeKeys, curType) };
        cboType.SelectionChanged += (_, _) => { if (busy || cboType.SelectedIndex < 0) { return; } SwitchType(TypeKeys[cboType.SelectedIndex]); };
        head.Children.Add(cboType);
        head.Children.Add(Caption("DANH SÁCH", 10));
        lst.Name = "list";
        lst.FontSize = 14;
        DlgUi.Compact(lst);
        // The list index maps into ShownItems, the same filtered order RefreshList uses for the
        // rows. The chosen item's Id becomes the project selection, and the editor is refilled.
        lst.SelectionChanged += (_, _) => { if (busy) { return; } var shown = ShownItems(); var i = lst.SelectedIndex; if (i >= 0 && i < shown.Count) { prj.Sel = shown[i].Id; ShowItem(); } };

        // Two equal columns and five rows. Full-width buttons span both columns, paired buttons
        // take one each.
        var barAdd = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        bAdd = Btn("+ Thêm", "add", AddItem);
        Put(barAdd, bAdd, 0, 0, 2);
        Put(barAdd, Btn("Nhân bản", "dup", Dup), 1, 0, 1);
        Put(barAdd, Btn("Xóa", "delete", Del), 1, 1, 1);
        Put(barAdd, Btn("Lưu mẫu…", "savepreset", SavePreset), 2, 0, 1);
        Put(barAdd, Btn("Lấy mẫu…", "loadpreset", LoadPreset), 2, 1, 1);
        Put(barAdd, Btn("Xuất dự án…", "export", ExportPrj), 3, 0, 1);
        Put(barAdd, Btn("Nhập dự án…", "import", ImportPrj), 3, 1, 1);
        Put(barAdd, Btn("Thông số chung…", "settings", Settings), 4, 0, 2);
        // Các nút có MinWidth mặc định, tràn 230 thì dính vào cột bên.
        foreach (var bb in barAdd.Children.OfType<Button>()) { bb.HorizontalAlignment = HorizontalAlignment.Stretch; bb.MinWidth = 0; bb.Margin = new Thickness(2); }

        var right = new DockPanel { Width = 230, Margin = new Thickness(8) };
        DockPanel.SetDock(head, Dock.Top); right.Children.Add(head);
        DockPanel.SetDock(barAdd, Dock.Bottom); right.Children.Add(barAdd);
        right.Children.Add(lst);

        // The multi-draw button opens PickDlg; its label depends on Ctx.Body and the beams flag.
        var bCoc = Btn(Ctx.Body ? "Vẽ nhiều cấu kiện…" : beams ? "Vẽ nhiều dầm…" : "Vẽ nhiều móng…", "ctn", PickMany, 150);
        var bCt = Btn(Ctx.Body ? "Vẽ chi tiết" : beams ? "Vẽ chi tiết dầm" : "Vẽ chi tiết móng", "ct", () => Go("ct"), 150);
        var bDat = Btn("Đặt lên bản vẽ", "dat", () => Go("dat"), 150);
        // In beam mode without Ctx.Body this button requests the "mbd" action; otherwise it
        // requests "luoi".
        var bLuoi = beams && !Ctx.Body ? Btn("Vẽ nhanh mặt bằng dầm", "mbd", () => Go("mbd"), 190) : Btn("Vẽ lưới trục", "luoi", () => Go("luoi"), 120);
        var bKl = Btn("Thống kê → Excel", "kl", () => Go("kl"), 160);
        bKl.Background = Accent; bKl.Foreground = Brushes.White;     // nút duy nhất được tô
        // Discard closes with DialogResult false, and the Closing handler then stores false in
        // Tag.
        var bHuy = Btn("Hủy thay đổi", "discard", () => { Discard = true; DialogResult = false; }, 120);
        // Plain close: DialogResult true with no action.
        var bHide = Btn("Đóng", "cancel", () => { Act = null; DialogResult = true; }, 90);
        // IsCancel makes Escape press this button, so Escape keeps the edits and closes with no
        // action.
        bHide.IsCancel = true;
        var btns = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 4, 8, 8) };
        foreach (var b in new[] { bCoc, bCt, bDat, bLuoi, bKl, bHuy, bHide })
        {
            b.Margin = new Thickness(4, 0, 0, 0);
            btns.Children.Add(b);
        }

        var bottom = new DockPanel();
        DockPanel.SetDock(btns, Dock.Bottom); bottom.Children.Add(btns);
        DockPanel.SetDock(right, Dock.Left); bottom.Children.Add(right);
        DockPanel.SetDock(left, Dock.Left); bottom.Children.Add(left);
        bottom.Children.Add(pvWrap);
        Content = bottom;

        // First fill of list and fields, run inside a short Ctx.Mode scope because the window is
        // not open yet.
        using (Ctx.Mode(beams)) { SwitchType(curType); }
        // `??=` keeps only one long-lived scope, even if Opened fires more than once.
        Opened += (_, _) => { mode ??= Ctx.Mode(beams); };
        // Tag is set only if nothing has set it yet. It becomes false after a discard and true
        // otherwise.
        Closing += delegate { Tag ??= !Discard; };
        // Stops a pending preview tick from firing after close, then releases the mode scope.
        Closed += delegate { pvTimer.Stop(); mode?.Dispose(); mode = null; };
    }

    /// <summary>Kiểm thử: chọn loại cấu kiện theo khóa.</summary>
    public bool TestSelectType(string type)
    {
        // Setting SelectedIndex raises SelectionChanged, which runs SwitchType. Success means
        // curType now matches, which also holds if that type was already selected.
        int i = Array.IndexOf(TypeKeys, type);
        if (i < 0) { return false; }
        cboType.SelectedIndex = i;
        return curType == type;
    }

    /// <summary>Kiểm thử: tên các mục trong danh sách (đúng thứ tự hiện có).</summary>
    public List<string> TestItems => ShownItems().Select(x => x.Name).ToList();

    /// <summary>Kiểm thử: chọn mục theo vị trí; false nếu vượt hàng.</summary>
    public bool TestSelectItem(int i)
    {
        // Bounds follow the filtered list of the current type. Setting the index runs the list's
        // SelectionChanged handler, which selects the item and refills the editor.
        if (i < 0 || i >= ShownItems().Count) { return false; }
        lst.SelectedIndex = i;
        return true;
    }

    /// <summary>Kiểm thử / sửa nhanh: ghi thông số theo khóa (tự đặt text rồi kích hoạt sự kiện).</summary>
    public bool TestSetField(string key, string text)
    {
        // Writing into the control, not the item, makes the control's own handlers parse, clamp
        // and store the value, just as if the user had typed it.
        if (key == null || !fieldCtl.TryGetValue(key, out var c)) { return false; }
        if (c is SpanTable tb) { tb.TestSet(text ?? ""); return true; }
        if (c is TextBox at) { at.Text = text ?? ""; return true; }
        // Only "1" or "true" (any case) checks the box; any other text unchecks it.
        if (c is CheckBox ac) { ac.IsChecked = text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase); return true; }
        if (c is ComboBox cb)
        {
            // The text must be an integer index. The result is false when the combo rejects the
            // index and keeps a different selection.
            if (!int.TryParse(text, out int v)) { return false; }
            cb.SelectedIndex = v;
            return cb.SelectedIndex == v;
        }
        return false;
    }

    /// <summary>Kiểm thử: vẽ lại xem trước ngay.</summary>
    public void TestRefresh()
    {
        // Cancels any pending debounced render so the render below is the only one.
        pvTimer.Stop();
        RefreshPreview();
    }

    /// <summary>Kiểm thử: danh sách hình xem trước.</summary>
    public List<string> TestViewNames => viewNames.ToList();
    /// <summary>Kiểm thử: chọn hình xem trước theo chỉ số.</summary>
    public bool TestSelectView(int i) { if (i < 0 || i >= viewNames.Count) { return false; } cboView.SelectedIndex = i; return true; }

    /// <summary>Kiểm thử: dòng khối lượng.</summary>
    public string TestInfo => lblInfo.Text!;
    /// <summary>Kiểm thử: dòng cảnh báo.</summary>
    public string TestWarn => lblWarn.Text!;
    public string TestPlaced => lblPlaced.Text!;
    /// <summary>Kiểm thử: có hạng mục vẽ trong khung (không trắng).</summary>
    public bool TestHasPreview => pv.HasImage;
    /// <summary>Kiểm thử: ảnh xem trước.</summary>
    public SKBitmap TestPreview(int w, int h) => pv.Snapshot(w, h);

    /// <summary>
    /// Each entry is the comma-joined parameter keys of one hot area, then "=" and the first
    /// parameter's display text.
    /// </summary>
    internal List<string> TestHots => pv.TestHots.Select(h => string.Join(",", h.Ps.Select(p => p.Key)) + "=" + h.Ps[0].ShowText).ToList();
    internal bool TestClickHot(int i) => pv.TestClickHot(i);
    internal void TestAddItem() => AddItem();
    /// <summary>Kiểm thử: giá trị một thông số của cấu kiện đang chọn.</summary>
    internal double TestValue(string k) { var it = Cur; return it == null ? double.NaN : it.V(k); }
    /// <summary>Kiểm thử: vẽ lại xem trước.</summary>
    internal void TestRender() => pv.InvalidateVisual();

    /// <summary>Kiểm thử: bấm một nút thao tác của hộp.</summary>
    public void TestAct(string act)
    {
        // Mirrors the close and discard buttons. Any other action goes through Go, with the same
        // checks as the real buttons.
        switch (act)
        {
            case "close": Act = null; DialogResult = true; break;
            case "discard": Discard = true; DialogResult = false; break;
            default: Go(act); break;
        }
    }

    /// <summary>Nhãn loại đứng giữa câu phải viết thường.</summary>
    static string Lower(string s) => s.Replace("Móng", "móng").Replace("Giằng", "giằng").Replace("Cọc", "cọc").Replace("Dầm", "dầm").Replace("Cột", "cột").Replace("Sàn", "sàn").Replace("Vách", "vách").Replace("Lanh tô", "lanh tô").Replace("Ô văng", "ô văng").Replace("Thang bộ", "thang bộ");

    /// <summary>
    /// Prefix for the window title; Settings rebuilds the title with it after a possible
    /// project-name change.
    /// </summary>
    string PartTitle() => Ctx.Body ? "Kết cấu thân — " : beams ? "Dầm — " : "Móng — ";

    /// <summary>
    /// The project's current item counts only if it is of the type shown. Selecting an item of
    /// another type therefore makes every editing handler see "nothing selected".
    /// </summary>
    Mong? Cur { get { var it = prj.Current; return it != null && it.Type == curType ? it : null; } }

    /// <summary>
    /// Keeps prj.Items order, so list rows, list indexes and the index used by Del all refer to the
    /// same sequence.
    /// </summary>
    List<Mong> ShownItems() { return prj.Items.Where(i => i.Type == curType).ToList(); }

    void PickMany()
    {
        // Offers every item of any type this mode handles, not only the type currently shown.
        var items = prj.Items.Where(i => TypeKeys.Contains(i.Type)).ToList();
        if (items.Count == 0) { Dlg.Msg(Lang.T(Ctx.Body ? "Chưa có cấu kiện nào." : beams ? "Chưa có dầm nào." : "Chưa có móng nào."), Title, this, DlgIcon.None); return; }
        var dlg = new PickDlg(items, Ctx.Body ? "Vẽ chi tiết nhiều cấu kiện" : beams ? "Vẽ chi tiết nhiều dầm" : "Vẽ chi tiết nhiều móng", Cur);
        // A cancel or an empty choice leaves this dialog open and Act unchanged.
        if (Dlg.ShowModal(dlg, this) != true || dlg.Chosen.Count == 0) { return; }
        // Ids, not item references, are handed to the caller, and Act "ctn" tells it to draw the
        // whole batch.
        BatchIds = dlg.Chosen.Select(i => i.Id).ToList();
        Act = "ctn";
        DialogResult = true;
    }

    /// <summary>
    /// Validates the request, then closes with DialogResult true and Act set for the caller.
    /// Refused actions show a message and keep the dialog open.
    /// </summary>
    void Go(string act)
    {
        // Lưới trục, thống kê và mặt bằng dầm không cần có cấu kiện đang chọn.
        if (Cur == null && act != "luoi" && act != "kl" && act != "mbd") { Dlg.Msg(Lang.T("Chưa có " + Lower(Defs.Label[curType]) + " nào. Bấm \"+ Thêm\" để tạo."), Title, this, DlgIcon.None); return; }
        // The "dat" action is refused for the "cocbt" type. For that type Placed derives the count
        // from pile caps instead of placed symbols.
        if (act == "dat" && curType == "cocbt")
        {
            Dlg.Msg(Lang.T("Cọc BTCT không đặt trực tiếp lên bản vẽ: số cọc lấy theo tổng số cọc trong các đài cọc cùng cạnh cọc (hoặc nhập tay)."), Title, this, DlgIcon.None);
            return;
        }
        Act = act; DialogResult = true;
    }

    /// <summary>
    /// Changes the shown type: relabels the add button, makes sure the selection belongs to the
    /// type if possible, then refreshes list and editor.
    /// </summary>
    void SwitchType(string t)
    {
        curType = t;
        bAdd.Content = Lang.T("+ Thêm " + Lower(Defs.Label[t]));
        var shown = ShownItems();
        // If the current selection is of another type, the first item of the new type is selected.
        // With none, prj.Sel is left as it was, so Cur stays null and ShowItem shows the empty
        // state.
        if (Cur == null) { prj.Sel = shown.Count > 0 ? shown[0].Id : prj.Sel; }
        RefreshList();
        ShowItem();
    }

    int Placed(Mong it)
    {
        // Cọc BTCT không tự chèn vào bản vẽ: số cọc là tổng cọc trong các đài cọc cùng cạnh cọc.
        if (it.Type == "cocbt")
        {
            // Sums piles over "coc" items with shape 0 whose Dc is within 1 of this item's D
            // (300.5 matches 300, 301 does not). Each cap adds CountFor(its placed count) × its
            // pile positions, e.g. 3 × 4 = 12.
            return prj.Items.Where(m => m.Type == "coc" && m.P["shape"] == 0 && Math.Abs(m.P["Dc"] - it.P["D"]) < 1)
                .Sum(m => m.CountFor(counts.TryGetValue((m.OrigName ?? m.Name).ToUpperInvariant(), out var c) ? c : 0) * Calc.PilePos(m.P).Count);
        }
        // Dầm đếm theo các dải có nhịp.
        if (Defs.IsBeam(it.Type))
        {
            // Beams count the strips that carry spans and whose name matches OrigName (or Name)
            // without regard to case.
            return strips.Count(s => s.Spans != null
                && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));
        }
        // Sàn đếm theo các ô sàn.
        if (Defs.IsPanel(it.Type))
        {
            // Panel types count strips flagged as panels with a matching name.
            return strips.Count(s => s.Panel && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));
        }
        // Linear types count strips that are neither spanned nor panels.
        if (Defs.IsLinear(it.Type)) { return strips.Count(s => s.Spans == null && !s.Panel && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase)); }
        // Everything else uses the placed-symbol dictionary. TryGetValue leaves n at 0 when the
        // name is absent.
        int n; counts.TryGetValue((it.OrigName ?? it.Name).ToUpperInvariant(), out n);
        return n;
    }

    /// <summary>
    /// Rewrites every row of the current type and restores the list selection. The previous busy
    /// value is saved and restored, not cleared, so calls from code that already holds busy keep it
    /// set.
    /// </summary>
    void RefreshList()
    {
        var was = busy; busy = true;
        try
        {
            var shown = ShownItems();
            var cur = Cur;
            // Replacing ItemsSource can raise SelectionChanged. The busy flag keeps that from
            // changing prj.Sel while rows are rebuilt.
            lst.ItemsSource = shown.Select(it =>
            {
                int c = Placed(it);
                // Row text is name and effective count, with a drawing tag when automatic counting
                // is on and something is placed, e.g. "M1    × 4  (bản vẽ)".
                return it.Name + "    × " + it.CountFor(c) + (it.QtyAuto && c > 0 ? Lang.T("  (bản vẽ)") : "");
            }).ToList();
            int ix = cur != null ? shown.IndexOf(cur) : -1;
            // When the current item is not of this type, no row is reselected.
            if (ix >= 0) { lst.SelectedIndex = ix; }
        }
        finally { busy = was; }
    }

    void UpdateQtyUi()
    {
        var it = Cur;
        if (it == null) { return; }
        int placed = Placed(it);
        // The typed quantity is editable unless automatic counting is on and the drawing has at
        // least one placement. For example, QtyAuto with 0 placed keeps the box enabled because
        // the typed number is what gets counted.
        numQty.IsEnabled = !it.QtyAuto || placed <= 0;
        if (it.Type == "cocbt")
        {
            // "cocbt" gets its own message, built from the pile total that Placed computes from
            // matching caps.
            lblPlaced.Text = Lang.T(placed > 0 ? "Các đài cọc cạnh " + Calc.I(it.P["D"]) + " có tổng " + placed + " cọc."
                + (it.QtyAuto ? " Thống kê theo số này." : " Đang dùng số nhập tay.") : "Chưa có đài cọc cạnh " + Calc.I(it.P["D"]) + ": thống kê theo số nhập tay.");
            return;
        }
        // The unit word follows the same type tests as Placed: segments, panels, beams, or the
        // lower-cased type label.
        lblPlaced.Text = Lang.T(placed > 0 ? "Trên bản vẽ đang có " + placed + (Defs.IsLinear(it.Type) ? " đoạn." : Defs.IsPanel(it.Type) ? " ô sàn." : Defs.IsBeam(it.Type) ? " dầm." : " " + Lower(Defs.Label[it.Type]) + ".")
            + (it.QtyAuto ? " Thống kê theo số này." : " Đang dùng số nhập tay.") : "Chưa đặt trên bản vẽ: thống kê theo số nhập tay.");
    }

    /// <summary>
    /// Fills the editor from Cur: name, auto flag, quantity, then a fresh field grid from the
    /// type's schema, and finally one immediate render.
    /// </summary>
    void ShowItem()
    {
        var it = Cur;
        // Set without saving the old value; the finally block always clears it. Filling controls
        // raises change events that must not write back or schedule renders.
        busy = true;
        try
        {
            bool has = it != null;
            txtName.IsEnabled = has; chkAuto.IsEnabled = has; numQty.IsEnabled = has;
            if (it == null)
            {
                txtName.Text = "";
                // With no item, the field grid and key map are emptied, so TestSetField and
                // PvApply find nothing to edit.
                fields.Children.Clear(); fields.RowDefinitions.Clear();
                fieldCtl.Clear();
                lblPlaced.Text = Lang.T("Chưa có " + Lower(Defs.Label[curType]) + ". Bấm \"+ Thêm\".");
                // A null drawing clears the scene, and the preview shows only its background.
                pv.D = null;
                lblInfo.Text = ""; lblWarn.Text = "";
                return;
            }
            txtName.Text = it.Name;
            chkAuto.IsChecked = it.QtyAuto;
            // Shown clamped to the box's 0–100000 range. The stored Qty is not changed here.
            numQty.Text = Math.Min(100000, Math.Max(0, it.Qty)).ToString(CI);
            UpdateQtyUi();
            var sc = Defs.Sch(it.Type);
            // Numeric setters write into it.P. Text setters write into it.T and then call
            // Calc.SyncSpans. Both schedule a debounced render only outside busy, so events raised
            // while the grid is built are silent.
            fieldCtl = BuildFields(fields, sc, k => it.V(k), (k, v) => { it.P[k] = v; if (!busy) { RefreshPreviewSoon(); } }, k => it.TS(k), (k, v) =>
            {
                it.T[k] = v;
                Calc.SyncSpans(it);
                if (!busy) { RefreshPreviewSoon(); }
            }, this);
        }
        finally { busy = false; }
        // Runs after the finally, so busy is already false and the render is not suppressed.
        RefreshPreview();
    }

    /// <summary>
    /// Handles a value typed on a preview dimension. It returns null on success or a message for
    /// the preview to show. Globals are tried first, then spans, then plain fields.
    /// </summary>
    string? PvApply(PvParam p, double v)
    {
        var it = Cur;
        if (it == null || p == null) { return Lang.T("Chưa chọn cấu kiện."); }
        // SetGlobal returns "" when the key is not global, null when it applied the value, or a
        // message when it refused it.
        string? g = PvParam.SetGlobal(prj, p, v);
        if (g != "")
        {
            if (g == null) { RefreshPreview(); return null; }
            return Lang.T(g);
        }
        // Một quãng nhịp: chỉnh đúng trục đó trong bảng danh sách.
        string? key; int pos;
        // For a span key, the item's span string is rewritten with the new value at that position
        // and fed through the table control, so its handlers store and sync it.
        if (PvParam.SpanKey(p.Key, out key, out pos))
        {
            if (!TestSetField(key!, PvParam.SpansWith(it.TS(key!), pos, v))) { return Lang.T("Không sửa được nhịp này ở đây."); }
        }
        else
        {
            // Metres are rounded to 3 decimals and everything else to an integer, e.g. 1.23456 m →
            // "1.235" and 2400.6 → "2401".
            double val = p.Unit == "m" ? Math.Round(v, 3) : Math.Round(v);
            if (!TestSetField(p.Key, val.ToString(p.Unit == "m" ? "0.###" : "0", CI))) { return Lang.T("Thông số này không sửa được ở đây."); }
            // Ô tự đưa số về biên → báo rõ, đừng im lặng giữ số khác con số đã gõ.
            if (Math.Abs(it.V(p.Key) - val) > 1e-6) { return Lang.T("Giá trị ngoài giới hạn của ô."); }
        }
        // Forces an immediate render; the field setters only scheduled a debounced one.
        RefreshPreview();
        return null;
    }

    /// <summary>
    /// Restarting resets the 250 ms wait, so only the last edit in a burst renders.
    /// </summary>
    void RefreshPreviewSoon()
    {
        pvTimer.Stop();
        pvTimer.Start();
    }

    /// <summary>
    /// Builds the detail views for Cur, shows the chosen one and writes the volume line and
    /// warnings. Any exception blanks the preview and is reported in the warning line.
    /// </summary>
    void RefreshPreview()
    {
        pvTimer.Stop();
        var it = Cur;
        if (it == null) { return; }
        try
        {
            // The quantity starts as the effective count; a positive count from LinearMode
            // replaces it.
            int qty = it.CountFor(Placed(it));
            int detQty;
            Cmds.LinearMode(it, strips, out detQty);
            if (detQty > 0) { qty = detQty; }
            // A "giang" item counted automatically with something placed is rendered with quantity
            // 1.
            if (it.Type == "giang" && it.QtyAuto && Placed(it) > 0) { qty = 1; }
            Res res;
            // At least 1 is passed, so a zero quantity still draws one item. The totals below
            // still multiply by the unclamped qty.
            var views = Views.Detail(Cmds.ForDetail(it, strips), Math.Max(1, qty), out res);
            SyncViewList(views);
            // The combo index is clamped to the views returned, so a shorter view list cannot
            // index past its end.
            pv.D = views[Math.Max(0, Math.Min(views.Count - 1, cboView.SelectedIndex))].D;
            pv.ResetView();
            // Concrete sums parts whose code starts with "BT" except "BTL"; formwork sums "VK"
            // parts except "VKL".
            double concVol = res.Parts.Where(p => p.Code.StartsWith("BT") && p.Code != "BTL").Sum(p => p.V);
            double forVol = res.Parts.Where(p => p.Code.StartsWith("VK") && p.Code != "VKL").Sum(p => p.V);
            // Figures for one item and for qty items, e.g. 0.500 m³ with qty 4 gives 2.000 m³.
            lblInfo.Text = Lang.T(string.Format("1 cấu kiện: bê tông {0:0.000} m³ · ván khuôn {1:0.00} m² · cốt thép {2:0.0} kg   |   {3} cấu kiện: bê tông {4:0.000} m³ · thép {5:0.0} kg",
                concVol, forVol, res.Kg, qty, concVol * qty, res.Kg * qty));
            var warns = Calc.Warnings(it);
            lblWarn.Text = warns.Count > 0 ? "⚠ " + string.Join("   ⚠ ", warns.Select(x => Lang.T(x))) : "";
        }
        catch (Exception ex)
        {
            // A failed build leaves no stale drawing on screen.
            pv.D = null;
            lblWarn.Text = Lang.T("Không dựng được hình: ") + ex.Message;
        }
    }

    /// <summary>
    /// Replaces the preview combo's titles only when the view list really changed, then keeps the
    /// previous index where possible.
    /// </summary>
    void SyncViewList(List<TorvoLia.View> views)
    {
        var names = views.Select(v => v.Title).ToList();
        // An identical title list leaves the combo untouched, so the selection stays put across
        // re-renders.
        if (names.SequenceEqual(viewNames)) { return; }
        int keep = cboView.SelectedIndex;
        var was = busy; busy = true;
        try
        {
            viewNames = names;
            cboView.ItemsSource = names.Select(x => Lang.T(x)).ToList();
            // The old index is clamped to the new range, and an unset index becomes 1. For
            // example, index 3 with a two-view list becomes 1.
            cboView.SelectedIndex = Math.Max(0, Math.Min(names.Count - 1, keep < 0 ? 1 : keep));
        }
        finally { busy = was; }
    }

    void AddItem()
    {
        // A new item of the shown type with the next free name, appended to the end of prj.Items
        // and selected.
        var it = Project.NewItem(curType, prj.NextName(curType));
        var cur = Cur;      // kế thừa cao độ từ cấu kiện đang chọn
        if (cur != null)
            foreach (var k in new[] { "cotDay", "cotDat", "cotCo" })
                if (cur.P.ContainsKey(k)) { it.P[k] = cur.P[k]; }
        prj.Items.Add(it);
        prj.Sel = it.Id;
        RefreshList();
        ShowItem();
    }

    /// <summary>
    /// Copies the selection under a fresh name and inserts it directly after the original, so it
    /// appears just below it in the list.
    /// </summary>
    void Dup()
    {
        var cur = Cur;
        if (cur == null) { return; }
        var c = cur.Clone();
        c.Name = prj.NextName(cur.Type);
        prj.Items.Insert(prj.Items.IndexOf(cur) + 1, c);
        prj.Sel = c.Id;
        RefreshList();
        ShowItem();
    }

    void Del()
    {
        var cur = Cur;
        if (cur == null) { return; }
        if (!Dlg.Ask(Lang.T("Xóa móng " + cur.Name + " khỏi danh sách?\nCác ký hiệu đã đặt trên bản vẽ vẫn giữ nguyên nhưng không được thống kê."), Title, this, DlgIcon.Question, true)) { return; }
        // Position within the shown list, taken before removal so the neighbour at the same place
        // can be selected.
        int i = ShownItems().IndexOf(cur);
        prj.Items.Remove(cur);
        var restShown = ShownItems();
        // Selects the item now at the same position, or the new last one. For example, deleting
        // the 3rd of 3 selects the 2nd. With none of this type left, the first item of any type is
        // selected (making Cur null), or nothing at all.
        prj.Sel = restShown.Count > 0 ? restShown[Math.Min(i, restShown.Count - 1)].Id : (prj.Items.Count > 0 ? prj.Items[0].Id : null);
        RefreshList();
        ShowItem();
    }

    // ---------------- Thư viện mẫu ----------------

    void SavePreset()
    {
        var it = Cur;
        if (it == null) { return; }
        // The suggested preset name is the item's name. A blank or cancelled answer aborts.
        string? name = DlgUi3.Ask(this, Brand.Title("Lưu mẫu thông số"), "Tên mẫu (" + Defs.Label[it.Type] + "):", it.Name);
        if (string.IsNullOrWhiteSpace(name)) { return; }
        name = name.Trim();
        // Names are compared without regard to case within the same type. Overwriting needs
        // confirmation.
        if (Library.Load().Any(p => p.Type == it.Type && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            && !Dlg.Ask(Lang.T("Đã có mẫu \"") + name + Lang.T("\". Ghi đè?"), Title, this, DlgIcon.Question, true)) { return; }
        try
        {
            // A write failure is caught and shown, and nothing else changes.
            Library.Put(it, name);
            Dlg.Msg(Lang.T("Đã lưu mẫu \"") + name + "\".\n" + Lang.T("Mẫu dùng được cho mọi bản vẽ trên máy này") + " (" + Library.FilePath + ").", Title, this, DlgIcon.None);
        }
        catch (Exception ex) { Dlg.Msg(Lang.T("Không lưu được mẫu: ") + ex.Message, Title, this, DlgIcon.None); }
    }

    void LoadPreset()
    {
        // The dialog offers "apply to current" only when Cur exists.
        var dlg = new PresetDlg(curType, Cur);
        if (Dlg.ShowModal(dlg, this) != true || dlg.Chosen == null) { return; }
        // Creates a new item from the preset when asked, or when nothing of this type is selected;
        // otherwise the preset overwrites the current item.
        if (dlg.AsNew || Cur == null)
        {
            var it = Project.NewItem(curType, prj.NextName(curType));
            Library.Apply(dlg.Chosen, it);
            prj.Items.Add(it);
            prj.Sel = it.Id;
        }
        else { Library.Apply(dlg.Chosen, Cur); }
        RefreshList();
        ShowItem();
    }

    void ExportPrj()
    {
        var dlg = new FilePick
        {
            Filter = Lang.T("Dự án Dalmerix (*.vnm)") + "|*.vnm",
            DefaultExt = "vnm",
            FileName = string.Join("_", (Ctx.GS("name") ?? "DuAn").Split(System.IO.Path.GetInvalidFileNameChars())) + ".vnm",
            Title = Brand.Title(Lang.T("Xuất dự án (toàn bộ cấu kiện và thông số chung)")),
        };
        if (!Dlg.PickSave(dlg, this)) { return; }
        try
        {
            // UTF-8 without a byte-order mark, one line per serialized entry.
            System.IO.File.WriteAllLines(dlg.FileName, prj.Serialize(), new System.Text.UTF8Encoding(false));
            Dlg.Msg(Lang.T("Đã xuất " + prj.Items.Count + " cấu kiện ra") + "\n" + dlg.FileName, Title, this, DlgIcon.None);
        }
        catch (Exception ex) { Dlg.Msg(Lang.T("Không ghi được file: ") + ex.Message, Title, this, DlgIcon.None); }
    }

    void ImportPrj()
    {
        var dlg = new FilePick
        {
            Filter = Lang.T("Dự án Dalmerix (*.vnm)") + "|*.vnm|" + Lang.T("Tất cả (*.*)") + "|*.*",
            Title = Brand.Title(Lang.T("Nhập dự án")),
        };
        if (!Dlg.PickOpen(dlg, this)) { return; }
        Project imp;
        // A read or parse failure is reported, and the project is left untouched.
        try { imp = Project.Parse(System.IO.File.ReadAllLines(dlg.FileName, System.Text.Encoding.UTF8)); }
        catch (Exception ex) { Dlg.Msg(Lang.T("File không đúng định dạng: ") + ex.Message, Title, this, DlgIcon.None); return; }
        // Three answers: yes merges items and globals, no merges items only, cancel aborts.
        bool? yes = Dlg.AskCancel(Lang.T("File có " + imp.Items.Count + " cấu kiện.") + "\n\n"
            + Lang.T("Có: cập nhật cấu kiện trùng tên, thêm cấu kiện mới và lấy cả thông số chung.") + "\n"
            + Lang.T("Không: chỉ cập nhật / thêm cấu kiện."), Title, this, DlgIcon.Question, true);
        if (!yes.HasValue) { return; }      // người dùng hủy nguyên thao tác
        int updated = 0, added = 0;
        foreach (var itImp in imp.Items)
        {
            // Matching uses type plus name, without regard to case.
            Mong? exists = prj.Items.FirstOrDefault(i => i.Type == itImp.Type && string.Equals(i.Name, itImp.Name, StringComparison.OrdinalIgnoreCase));
            if (exists != null)
            {
                // Parameters and texts are copied into new dictionaries, so the imported project
                // shares nothing with this one. Only P, T and Qty are replaced; name and auto flag
                // keep their current values.
                exists.P = new Dictionary<string, double>(itImp.P);
                exists.T = new Dictionary<string, string>(itImp.T);
                exists.Qty = itImp.Qty;
                updated++;
            }
            else
            {
                var clone = itImp.Clone();
                // An imported name already used by an item of another type gets a fresh name;
                // otherwise it is kept.
                clone.Name = prj.Items.Any(i => string.Equals(i.Name, itImp.Name, StringComparison.OrdinalIgnoreCase)) ? prj.NextName(itImp.Type) : itImp.Name;
                prj.Items.Add(clone);
                added++;
            }
        }
        if (yes == true)
        {
            // The value from Ctx.GS("name") is read before the globals are overwritten and written
            // back into prj.S["name"] afterwards, so an import does not rename the project.
            string gk = Ctx.GS("name");
            foreach (var kv in imp.N) { prj.N[kv.Key] = kv.Value; }
            foreach (var kv in imp.S) { prj.S[kv.Key] = kv.Value; }
            prj.S["name"] = gk;
        }
        // The list and editor are refreshed because updated items may include the selected one.
        RefreshList(); ShowItem();
        Dlg.Msg(Lang.T("Đã cập nhật " + updated + " và thêm " + added + " cấu kiện."), Title, this, DlgIcon.None);
    }

    void Settings()
    {
        // The settings dialog writes into prj as fields change; there is no cancel path.
        Dlg.ShowModal(new SettingsDlg(prj, beams), this);
        Title = Brand.Title(Lang.T(PartTitle()) + Ctx.GS("name"));
        RefreshPreview();      // thông số chung ghi thẳng vào prj → phải ép vẽ lại
    }

    /// <summary>
    /// Column span is set only when wider than one column, so single cells keep the default.
    /// </summary>
    static void Put(Grid g, Control c, int row, int col, int span) { Grid.SetRow(c, row); Grid.SetColumn(c, col); if (span > 1) { Grid.SetColumnSpan(c, span); } g.Children.Add(c); }
    /// <summary>
    /// Wraps the action in a Click handler and sets a minimum width only when one is given.
    /// </summary>
    static Button Btn(string text, string name, Action a, double minW = 0) { var b = DlgUi.Btn(text, false, false); b.Name = name; if (minW > 0) { b.MinWidth = minW; } b.Click += delegate { a(); }; return b; }
    static TextBlock Caption(string text, double top) { return new TextBlock { Text = Lang.T(text), FontWeight = FontWeight.Bold, FontSize = 11.5, Foreground = DlgUi.Dim, Margin = new Thickness(0, top, 0, 3) }; }

    /// <summary>Co cửa sổ vào vùng làm việc của màn hình để nút không bị che.</summary>
    internal static void FitScreen(Window w)
    {
        // Layout errors here are swallowed; the window then keeps its requested size.
        try
        {
            var screens = w.Screens;
            if (screens == null) { return; }
            // Prefers the screen holding the main window, otherwise the primary screen.
            var scr = AvaUi.Main != null ? screens.ScreenFromWindow(AvaUi.Main) : null;
            scr ??= screens.Primary;
            if (scr == null) { return; }
            double sc = scr.Scaling > 0 ? scr.Scaling : 1;
            // Working area in device-independent units minus a margin. For example, 1366×768 at
            // scale 1 gives width cap 1350 and height cap 728, so a 780-high window drops to 728
            // while MinHeight 580 stays.
            double cap = scr.WorkingArea.Width / sc - 16;
            double cy = scr.WorkingArea.Height / sc - 40;
            // Caps of 300 or less are ignored. A minimum larger than the cap is lowered with it,
            // otherwise the shrink could not take effect.
            if (cap > 300 && w.Width > cap) { w.Width = cap; if (w.MinWidth > cap) { w.MinWidth = cap; } }
            if (cy > 300 && w.Height > cy) { w.Height = cy; if (w.MinHeight > cy) { w.MinHeight = cy; } }
        }
        catch { }
    }

    /// <summary>Đọc số, chấp nhận cả dấu phẩy thập phân; hỏng trả false.</summary>
    internal static bool TryNum(string? s, out double v)
        => double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, CI, out v);

    /// <summary>Ô nhập số có phím ↑↓ và <b>khóa biên</b>, căn phải.</summary>
    internal static TextBox NumBox(double value, double min, double max, int dec, double inc, double width, Action<double> changed)
    {
        // Không tự ghi lại chữ khi đang gõ dở; chỉ đưa về số hợp lệ khi rời ô.
        string f = "0." + new string('#', Math.Max(2, dec));
        // The format has at least two optional decimals, e.g. dec 0 → "0.##" and dec 3 → "0.###".
        System.Func<double, double> clamp = x => Math.Max(min, Math.Min(max, x));
        System.Func<double, string> F = x => x.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
        // `cur` holds the last valid clamped value, shared by the text, focus and arrow-key
        // handlers below.
        double cur = clamp(value);
        var tb = new TextBox { Text = F(cur), Width = width, TextAlignment = Avalonia.Media.TextAlignment.Right, MinHeight = 26, Padding = new Thickness(5, 2), HorizontalAlignment = HorizontalAlignment.Left };
        // Every parsable edit is clamped and reported at once, but the text is not rewritten while
        // typing. For example, with max 100000, typing 250000 reports 100000 while the box still
        // shows 250000.
        tb.TextChanging += (_, _) => { if (TryNum(tb.Text, out double v2)) { cur = clamp(v2); changed(cur); } };
        // On leaving the box, unparsable or out-of-range text is replaced with the last accepted
        // value. Text that is already equal is not reassigned.
        tb.LostFocus += (_, _) => { if (!TryNum(tb.Text, out double v2) || clamp(v2) != v2) { var s2 = F(cur); if (tb.Text != s2) { tb.Text = s2; } } };
        // Tunnel routing lets the box see Up/Down before the TextBox handles them as caret moves.
        tb.AddHandler(InputElement.KeyDownEvent, (_, ke) =>
        {
            if (ke.Key != Key.Up && ke.Key != Key.Down) { return; }
            // Rounding to 6 decimals removes float tails, e.g. 0.15 + 0.05 shows "0.2", not a long
            // fraction.
            tb.Text = F(Math.Round(clamp(cur + (ke.Key == Key.Up ? inc : -inc)), 6));
            tb.CaretIndex = (tb.Text ?? "").Length; ke.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        return tb;
    }

    /// <summary>Dựng lưới ô thông số theo đặc tả; dùng chung cho cấu kiện và thông số chung.</summary>
    internal static Dictionary<string, Control> BuildFields(Grid t, Grp[] sch,
        System.Func<string, double> getN, System.Action<string, double> setN,
        System.Func<string, string> getS, System.Action<string, string> setS, Window owner)
    {
        // Rebuilds grid `t` from the schema groups: a heading per group, full-width rows for spans
        // and folder fields, and label/control pairs for the rest. It returns key → control.
        var ctl = new Dictionary<string, Control>();
        t.Children.Clear(); t.RowDefinitions.Clear();
        int row = 0;
        // A full-width row spanning both columns.
        System.Action<Control> head = delegate (Control c)
        {
            t.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(c, row); Grid.SetColumn(c, 0); Grid.SetColumnSpan(c, 2);
            t.Children.Add(c); row++;
        };
        // A label in column 0 and its control in column 1 on the same new row.
        System.Action<Control, Control> pair = delegate (Control l, Control c)
        {
            t.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(l, row); Grid.SetColumn(l, 0); t.Children.Add(l);
            Grid.SetRow(c, row); Grid.SetColumn(c, 1); t.Children.Add(c);
            row++;
        };

        foreach (var g in sch)
        {
            head(new TextBlock { Text = Lang.T(g.Name).ToUpper(System.Globalization.CultureInfo.CurrentCulture), FontWeight = FontWeight.Bold, FontSize = 11.5, Foreground = Amber,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 3) });
            foreach (var fl in g.F)
            {
                if (fl.T == "spans")
                {
                    head(new TextBlock { Text = Lang.T(fl.L), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) });
                    // The second column of the span table comes from the "hsp" text. Unparsable
                    // tokens become 0, which the table shows blank.
                    var hs = (getS("hsp") ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => { double hv; return double.TryParse(x, System.Globalization.NumberStyles.Float, CI, out hv) ? hv : 0; }).ToList();
                    var tbl = new SpanTable(Views.ParseSp(getS(fl.K) ?? "").ToList(), true, hs, "Chiều cao h (trống = h chung)", "f_" + fl.K) { Height = 210, Margin = new Thickness(0, 0, 0, 4) };
                    // Each change writes both strings: "hsp" first, then the field's own key.
                    tbl.Changed += () => { setS("hsp", tbl.Value2); setS(fl.K, tbl.Value); };
                    head(tbl); ctl[fl.K] = tbl;
                    continue;
                }
                if (fl.T == "dir")
                {
                    head(new TextBlock { Text = Lang.T(fl.L), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) });
                    var row2 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 4) };
                    // Folder text is stored trimmed on every change.
                    var tbd = new TextBox { Text = getS(fl.K) ?? "", MinHeight = 26, Padding = new Thickness(5, 2) };
                    tbd.Name = "f_" + fl.K;
                    tbd.TextChanging += (_, _) => setS(fl.K, (tbd.Text ?? "").Trim());
                    var bd = DlgUi.Btn("Chọn…", false, false);
                    bd.MinWidth = 0; bd.Margin = new Thickness(4, 0, 0, 0); bd.Name = "f_" + fl.K + "_pick";
                    bd.Click += (_, _) =>
                    {
                        // A cancelled or empty pick leaves the text unchanged. A non-empty pick
                        // sets the text, which stores it through TextChanging.
                        string? picked = Dlg.PickFolder(Brand.Title(Lang.T("Chọn thư mục lưu file khối lượng")), tbd.Text, owner);
                        if (!string.IsNullOrEmpty(picked)) { tbd.Text = picked; }
                    };
                    Grid.SetColumn(bd, 1);
                    row2.Children.Add(tbd); row2.Children.Add(bd);
                    head(row2); ctl[fl.K] = tbd;
                    continue;
                }
                // The unit suffix is omitted for diameter, bool, select and text fields.
                var lb = new TextBlock { Text = Lang.T(fl.L) + (fl.U != "" && fl.T != "dia" && fl.T != "bool" && fl.T != "sel" && fl.T != "txt" ? " (" + Lang.X(fl.U) + ")" : ""), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 6, 4) };
                Control c;
                if (fl.T == "txt")
                {
                    var tb = new TextBox { Text = getS(fl.K) ?? "", Width = FieldColW, MinHeight = 26, Padding = new Thickness(5, 2) };
                    tb.TextChanging += (_, _) => setS(fl.K, tb.Text ?? "");
                    c = tb;
                }
                else if (fl.T == "bool")
                {
                    // Stored as 1/0; any positive value shows as checked.
                    var cb = new CheckBox { IsChecked = getN(fl.K) > 0 };
                    cb.IsCheckedChanged += (_, _) => setN(fl.K, cb.IsChecked == true ? 1 : 0);
                    c = cb;
                }
                else if (fl.T == "dia" || fl.T == "sel")
                {
                    // Diameter fields use the fixed Defs.Dias list with "Ø" labels; select fields
                    // use the schema's own value and label arrays.
                    double[] vals = fl.T == "dia" ? Defs.Dias : fl.OV;
                    string[] lab = fl.T == "dia" ? Defs.Dias.Select(d => "Ø" + d.ToString(CI)).ToArray() : fl.OL.Select(x => Lang.T(x)).ToArray();
                    var cb = new ComboBox { ItemsSource = lab.ToList(), Width = fl.T == "sel" ? FieldColW : 90, MinHeight = 26 };
                    int ix = Array.IndexOf(vals, getN(fl.K)); cb.SelectedIndex = ix >= 0 ? ix : 0;      // không khớp → mục đầu
                    // The index is checked against the value array before writing.
                    cb.SelectionChanged += (_, _) => { if (cb.SelectedIndex >= 0 && cb.SelectedIndex < vals.Length) { setN(fl.K, vals[cb.SelectedIndex]); } };
                    c = cb;
                }
                else
                {
                    // Lengths get 3 decimals and a 0.05 step, "int" fields step by 1, others by
                    // 10. All are clamped to −100000…1000000.
                    bool isLen = fl.U == "m" || fl.T == "m";
                    c = NumBox(getN(fl.K), -100000, 1000000, isLen ? 3 : 0, isLen ? 0.05 : fl.T == "int" ? 1 : 10, 90, v => setN(fl.K, v));
                }
                // Controls are named "f_" plus the key, matching the names used elsewhere for span
                // tables and folder fields.
                c.Name = "f_" + fl.K;
                c.Margin = new Thickness(0, 2); c.VerticalAlignment = VerticalAlignment.Center;
                c.HorizontalAlignment = HorizontalAlignment.Left;       // ô nằm về BÊN TRÁI, không kéo giãn
                ctl[fl.K] = c;
                pair(lb, c);
            }
        }
        return ctl;
    }

    /// <summary>
    /// Bảng nhập các quãng nhịp giữa hai trục, có thể thêm một cột số thứ hai.
    /// </summary>
    internal sealed class SpanTable : Border
    {
        /// <summary>
        /// The caller's list itself, not a copy. Adding, inserting, deleting and committing change
        /// that list directly.
        /// </summary>
        public readonly List<double> V;
        /// <summary>Cột thứ hai (tùy chọn).</summary>
        public readonly List<double>? V2;
        /// <summary>
        /// Chooses axis naming: numeric names when true, the other Views naming otherwise.
        /// </summary>
        readonly bool numeric;
        readonly string cols;
        /// <summary>
        /// Prefix for this table's control names, taken from the name argument or a default based
        /// on `numeric`.
        /// </summary>
        readonly string key;
        /// <summary>Sự kiện khi giá trị đổi.</summary>
        public event System.Action? Changed;
        /// <summary>
        /// Set while rows are rebuilt, so LostFocus commits fired by removed text boxes are
        /// ignored.
        /// </summary>
        bool busy;

        /// <summary>
        /// Space-separated, at most two decimals, e.g. [3600, 4200.5] → "3600 4200.5".
        /// </summary>
        public string Value => string.Join(" ", V.Select(v => v.ToString("0.##", CI)));
        public string Value2 => V2 == null ? "" : string.Join(" ", V2.Select(v => v.ToString("0.##", CI)));
        public SpanTable(List<double> vals, bool numeric) : this(vals, numeric, null, null) { }
        public SpanTable(List<double> vals, bool numeric, List<double>? vals2, string? head2, string? name = null)
        {
            V = vals;
            this.numeric = numeric;
            key = name ?? (numeric ? "spanx" : "spany");
            Name = key;
            Height = 236;
            // The optional second column is padded with zeros or trimmed so it has exactly one
            // entry per span.
            if (vals2 != null)
            {
                V2 = vals2;
                while (V2.Count < V.Count) V2.Add(0);
                while (V2.Count > V.Count) V2.RemoveAt(V2.Count - 1);
            }
            // Two columns without a second value, three with one.
            cols = V2 == null ? "55*,45*" : "36*,32*,32*";
            var hdr = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(cols),
                Background = DlgUi.Head,
            };
            var hdrs = new System.Collections.Generic.List<string> { "Nhịp (trục – trục)", "Khoảng cách (mm)" };
            if (V2 != null) { hdrs.Add(head2 ?? ""); }
            for (int i = 0; i < hdrs.Count; i++)
            {
                var hc = new TextBlock
                {
                    Text = Lang.T(hdrs[i]),
                    FontSize = 12,
                    Foreground = DlgUi.Dim,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(6, 3, 4, 3),
                };
                Grid.SetColumn(hc, i);
                hdr.Children.Add(hc);
            }

            // `rows` is a field initializer, so it already exists when the constructor body runs.
            var scroll = new ScrollViewer
            {
                Content = rows,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };

            var dp = new DockPanel();
            DockPanel.SetDock(hdr, Dock.Top);
            dp.Children.Add(hdr);      // tiêu đề cột luôn thấy khi bảng dài
            dp.Children.Add(scroll);

            var bar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            bar.Children.Add(SBtn("+ Thêm trục", "add", Add));
            bar.Children.Add(SBtn("Chèn trục", "insert", Insert));
            bar.Children.Add(SBtn("Sửa trục", "edit", EditSel));
            bar.Children.Add(SBtn("Xóa trục", "del", Del));
            var outer = new DockPanel();
            DockPanel.SetDock(bar, Dock.Bottom);    // nút luôn ở dưới
            outer.Children.Add(bar);
            outer.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = dp });
            Child = outer;
            // Initial build selects the last span.
            Rebuild(V.Count - 1, false);
        }

        readonly StackPanel rows = new StackPanel();
        readonly List<Border> labs = new List<Border>();
        readonly List<TextBox> cells = new List<TextBox>();
        /// <summary>
        /// −1 means no row is selected; Insert then inserts at 0 and EditSel falls back to the last
        /// row.
        /// </summary>
        int sel = -1;       // dòng đang chọn (0-based)

        /// <summary>
        /// Buttons are named from the table key, e.g. "spanx_add".
        /// </summary>
        Button SBtn(string t, string n, System.Action a)
        {
            var b = new Button
            {
                Content = Lang.T(t),
                Padding = new Thickness(8, 3),
                Margin = new Thickness(0, 0, 6, 0),
                Name = key + "_" + n,
            };
            b.Click += (_, _) => a();
            return b;
        }

        /// <summary>
        /// Axis name for an index; row i spans axes i and i+1.
        /// </summary>
        string AxName(int i) => numeric ? Views.AxisNum(i) : Views.AxisChu(i);
        // Mỗi hàng = một ĐOẠN (khoảng cách / độ dày), ở giữa hai trục.
        string RowLabel(int i) => AxName(i) + " – " + AxName(i + 1);
        static string Fmt(double v) => v.ToString("0.##", CI);

        /// <summary>
        /// Display text for a cell. In the second column a missing or non-positive value shows
        /// blank, meaning the common height applies.
        /// </summary>
        string CellText(int i, bool second)
        {
            if (!second)
            {
                return i >= V.Count ? "" : Fmt(V[i]);
            }
            return (V2 == null || i >= V2.Count || V2[i] <= 0) ? "" : Fmt(V2[i]);
        }

        /// <summary>
        /// Builds one row: a focusable label plus one or two number cells. The handlers capture the
        /// row index and the build generation `g`.
        /// </summary>
        Control Row(int i, int g)
        {
            var g2 = new Grid { ColumnDefinitions = new ColumnDefinitions(cols) };
            var lab = new Border
            {
                Focusable = true,
                Background = i == sel ? DlgUi.Sel : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = RowLabel(i),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 3, 4, 3),  // không chữ giáp biên khung
                },
            };
            // A click selects and focuses the label, and a double click also starts editing the
            // distance cell.
            lab.PointerPressed += (_, e) =>
            {
                SelectRow(i);
                lab.Focus();
                if (e.ClickCount == 2) { EditCell(i); }
                e.Handled = true;
            };
            // Delete removes the selected span, F2 edits it, and Up/Down move the selection
            // between labels.
            lab.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Delete) { Del(); e.Handled = true; return; }
                if (e.Key == Key.F2) { EditCell(i); e.Handled = true; return; }
                if (e.Key == Key.Up && i > 0 && i - 1 < labs.Count) { SelectRow(i - 1); labs[i - 1].Focus(); e.Handled = true; return; }
                if (e.Key == Key.Down && i + 1 < labs.Count) { SelectRow(i + 1); labs[i + 1].Focus(); e.Handled = true; }
            };
            Grid.SetColumn(lab, 0);
            g2.Children.Add(lab);
            labs.Add(lab);

            // Only distance cells are kept in `cells`, so EditCell always targets the first number
            // column.
            var tb = Cell(i, false, g);
            Grid.SetColumn(tb, 1);
            g2.Children.Add(tb);
            cells.Add(tb);
            if (V2 != null)
            {
                var tb2 = Cell(i, true, g);
                Grid.SetColumn(tb2, 2);
                g2.Children.Add(tb2);
            }
            return g2;
        }

        /// <summary>
        /// A right-aligned monospace cell. It commits on focus loss and on Enter, and restores its
        /// text on Escape.
        /// </summary>
        TextBox Cell(int i, bool second, int g)
        {
            var tb = new TextBox
            {
                Text = CellText(i, second),
                FontFamily = Mono,
                TextAlignment = TextAlignment.Right,
                MinHeight = 24,
                Padding = new Thickness(4, 1),
                Margin = new Thickness(1),
                Name = key + (second ? "_h" : "_v") + i,
            };
            tb.GotFocus += (_, _) => SelectRow(i);
            // Commits when focus leaves; a stale generation is ignored inside Commit.
            tb.LostFocus += (_, _) => Commit(i, second, tb, g);
            tb.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Enter)        // chốt số, về danh sách — không nhảy ô khác
                {
                    Commit(i, second, tb, g);
                    // Refocuses the label only if the rows have not been rebuilt since this cell
                    // was made.
                    if (g == gen && i < labs.Count) { labs[i].Focus(); }
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape discards the typed text and shows the stored value again.
                    tb.Text = CellText(i, second);
                    if (g == gen && i < labs.Count) { labs[i].Focus(); }
                    e.Handled = true;
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            return tb;
        }

        /// <summary>
        /// Recolours every label so only the selected row is highlighted.
        /// </summary>
        void SelectRow(int i)
        {
            sel = i;
            for (int k = 0; k < labs.Count; k++) { labs[k].Background = k == sel ? DlgUi.Sel : Brushes.Transparent; }
        }

        void Fire() => Changed?.Invoke();

        /// <summary>Ghi giá trị trên MỘT hàng. Hàng đã bị dựng lại hoặc khi đang tải thì bỏ qua.</summary>
        void Commit(int r, bool second, TextBox tb, int g)
        {
            // Skipped during a rebuild, for rows from an older build, or when the index no longer
            // exists.
            if (busy || g != gen || r < 0 || r >= V.Count) { return; }
            // Accepts a decimal comma as well as a point.
            bool ok = double.TryParse((tb.Text ?? "").Replace(",", ".").Trim(),
                System.Globalization.NumberStyles.Float, CI, out double v);
            if (second && V2 != null)
            {
                // In the second column, invalid or non-positive input clears the value to 0, shown
                // blank.
                V2[r] = ok && v > 0 ? Math.Round(v, 2) : 0;
                tb.Text = V2[r] > 0 ? Fmt(V2[r]) : "";
                Fire();
                return;
            }
            // A distance changes only for a positive number, rounded to 2 decimals, e.g. 3600.456
            // → 3600.46. Otherwise, e.g. "-5", the cell shows the previous value again.
            if (ok && v > 0) { V[r] = Math.Round(v, 2); }
            tb.Text = Fmt(V[r]);
            // Changed fires even when the value was rejected.
            Fire();
        }

        void EditCell(int i)
        {
            // Does nothing when the row has no cell.
            if (i < 0 || i >= cells.Count) { return; }
            var tb = cells[i];
            tb.Focus();
            tb.SelectAll();
            try { tb.BringIntoView(); } catch { }
        }

        void EditSel()
        {
            // Without a selection, the last span is edited; an empty table does nothing.
            int i = sel >= 0 ? sel : V.Count - 1;
            if (i < 0) { return; }
            SelectRow(i);
            EditCell(i);
        }

        /// <summary>
        /// Each row captures the value current when it was built. Handlers compare it so they never
        /// act on rows that have been replaced.
        /// </summary>
        int gen;                // số đếm giao diện; đổi sau mỗi lần dựng lại
        void Rebuild(int s, bool scroll)
        {
            // Clearing the rows can make a focused cell lose focus and call Commit; busy makes
            // those calls no-ops.
            busy = true;
            // Incremented before the rows are built, so the new rows capture the new generation.
            gen++;
            try
            {
                rows.Children.Clear();
                labs.Clear();
                cells.Clear();
                // A selection index outside the new range becomes −1.
                sel = s >= 0 && s < V.Count ? s : -1;
                for (int i = 0; i < V.Count; i++)
                {
                    rows.Children.Add(Row(i, gen));
                }
            }
            finally { busy = false; }
            // Scrolling is posted to the UI dispatcher so the new rows are laid out before
            // BringIntoView runs.
            if (scroll && sel >= 0)
            {
                var lab = labs[sel];
                Dispatcher.UIThread.Post(() =>
                {
                    try { lab.BringIntoView(); lab.Focus(); } catch { }
                });
            }
        }

        /// <summary>Đổi nhãn hàng cho khớp tên trục mới mà không đổi số liệu đã nhập.</summary>
        public void Relabel()
        {
            // Changes label text only; values and rows stay as they are.
            for (int i = 0; i < labs.Count && i < V.Count; i++)
            {
                if (labs[i].Child is TextBlock tb) { tb.Text = RowLabel(i); }
            }
        }

        void Add()
        {
            // A new span copies the last one, or is 3600 in an empty table; the second column
            // copies its last value or 0.
            V.Add(V.Count > 0 ? V[V.Count - 1] : 3600);
            if (V2 != null) { V2.Add(V2.Count > 0 ? V2[V2.Count - 1] : 0); }
            Rebuild(V.Count - 1, true);
            Fire();
        }

        void Insert()
        {
            // The insert position is the selection clamped to 0…Count. For example, V=[3000,4000]
            // with row 1 selected gives [3000,4000,4000].
            int i = Math.Max(0, Math.Min(sel, V.Count));
            V.Insert(i, V.Count > 0 ? V[Math.Min(i, V.Count - 1)] : 3600);
            if (V2 != null) { V2.Insert(Math.Min(i, V2.Count), V2.Count > 0 ? V2[Math.Min(i, V2.Count - 1)] : 0); }
            Rebuild(i, true);
            Fire();
        }

        void Del()
        {
            int i = sel;
            if (i < 0 || i >= V.Count) { return; }
            V.RemoveAt(i);
            if (V2 != null && i < V2.Count) { V2.RemoveAt(i); }
            // The span now at the same place is selected, or the last one. An emptied table ends
            // with no selection.
            Rebuild(Math.Min(i, V.Count - 1), true);
            Fire();
        }

        /// <summary>Ghi một quãng nhịp theo vị trí.</summary>
        internal bool SetAt(int i, double v)
        {
            // Unlike Commit, this neither rounds nor rejects non-positive values; it only checks
            // the index.
            if (i < 0 || i >= V.Count) { return false; }
            V[i] = v;
            Rebuild(i, false);
            Fire();
            return true;
        }

        /// <summary>Thay toàn bộ số liệu trên bảng.</summary>
        internal void TestSet(string spans)
        {
            // Refills the existing list in place and resizes the second column to match, filling
            // with zeros.
            V.Clear();
            V.AddRange(Views.ParseSp(spans ?? ""));
            if (V2 != null)
            {
                while (V2.Count < V.Count) { V2.Add(0); }
                while (V2.Count > V.Count) { V2.RemoveAt(V2.Count - 1); }
            }
            Rebuild(V.Count - 1, false);
            Fire();
        }

        internal int TestRows => labs.Count;

        static readonly FontFamily Mono = UiFont.Mono;
    }

    /// <summary>
    /// Ảnh xem trước vẽ bằng đúng bộ vẽ của CAD (Scene → SceneRenderer), rồi chép vào
    /// WriteableBitmap để hiện.
    /// </summary>
    internal sealed class KcView : Control
    {
        /// <summary>
        /// The item drawing currently shown. Setting D rebuilds the scene from it.
        /// </summary>
        Dwg? d;
        /// <summary>
        /// Renderable scene built from `d`; null shows only the background.
        /// </summary>
        Scene? sc;
        /// <summary>
        /// View transform in device pixels (W, H, scale K, centre Cx/Cy). It is reused across
        /// renders so pan and zoom persist.
        /// </summary>
        readonly ViewXf vx = new();
        /// <summary>
        /// Pixel buffer reused between renders; it is replaced only when the pixel size changes.
        /// </summary>
        WriteableBitmap? frame;
        /// <summary>
        /// True once the user has zoomed or panned. Render then keeps the view instead of
        /// refitting.
        /// </summary>
        bool user;
        /// <summary>
        /// Last pointer position during a drag, in device-independent units; null when not
        /// dragging.
        /// </summary>
        Point? drag;
        // Thông số sửa trực tiếp ngay trên kích thước của hình.
        /// <summary>Danh sách thông số của cấu kiện đang xem.</summary>
        internal System.Func<List<PvParam>?>? Params;
        /// <summary>Ghi một thông số; trả null nếu được, hoặc lời báo lỗi.</summary>
        internal System.Func<PvParam, double, string?>? Apply;
        /// <summary>Các vùng bấm được vừa vẽ.</summary>
        readonly List<PvHot> hots = new();
        /// <summary>
        /// The hot area under the pointer or being edited.
        /// </summary>
        PvHot? hot;
        /// <summary>Các vùng bấm được vừa vẽ (kiểm thử).</summary>
        internal List<PvHot> TestHots => hots;
        Point downAt;
        /// <summary>
        /// Set once the pointer travels more than 4 units after a press; a release without it
        /// counts as a click.
        /// </summary>
        bool moved;

        /// <summary>
        /// Clipping keeps a zoomed drawing inside the frame; focusability lets a click take
        /// keyboard focus.
        /// </summary>
        public KcView() { ClipToBounds = true; Focusable = true; }

        public Dwg? D
        {
            get => d;
            set
            {
                d = value;
                // Any new drawing drops the old scene and the user's pan/zoom, so the next render
                // refits.
                sc = null;
                user = false;
                try
                {
                    // The drawing is placed at the origin with no offset. InvalidateVisual runs in
                    // finally, so a failed build still repaints.
                    if (value != null) { sc = DalmerixScene.Build(new[] { Tuple.Create(value, 0.0, 0.0) }, ""); }
                }
                finally { InvalidateVisual(); }
            }
        }

        /// <summary>Thay hình vẽ mà vẫn giữ khung nhìn người dùng đã chỉnh.</summary>
        internal void Replace(Dwg value)
        {
            // Saves the flag around the D setter, which always clears it.
            bool keep = user;
            D = value;
            user = keep;
        }
        /// <summary>
        /// True only when a scene exists and has at least one item.
        /// </summary>
        public bool HasImage => sc != null && sc.Items.Count > 0;
        /// <summary>Đưa hình về vừa khung.</summary>
        public void ResetView() { user = false; InvalidateVisual(); }

        /// <summary>Hệ số HiDPI của cửa sổ.</summary>
        double Scale
        {
            get
            {
                // Falls back to 1 when the control has no top level or reports a non-positive
                // scaling.
                var tl = TopLevel.GetTopLevel(this);
                double s = tl == null ? 1 : tl.RenderScaling;
                return s > 0 ? s : 1;
            }
        }

        /// <summary>
        /// Renders the scene into a pixel buffer with SkiaSharp, draws it at control size, then
        /// finds and paints the editable dimension areas for that frame.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            context.FillRectangle(Bg, new Rect(Bounds.Size));
            double scale = Scale;
            // Pixel size is the control size times the scaling, e.g. 400×300 at 1.5 gives 600×450.
            int pw = (int)Math.Round(Bounds.Width * scale);
            int ph = (int)Math.Round(Bounds.Height * scale);
            if (pw < 1 || ph < 1 || sc == null) { return; }
            vx.W = pw;
            vx.H = ph;
            // The view is refitted unless the user has adjusted it and the scale is valid.
            if (!user || vx.K <= 0) { vx.Fit(sc); }
            if (frame == null || frame.PixelSize.Width != pw || frame.PixelSize.Height != ph)
            {
                frame?.Dispose();
                frame = new WriteableBitmap(new PixelSize(pw, ph), new Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Premul);
            }
            // The locked buffer memory backs a SkiaSharp surface, so drawing goes straight into
            // the bitmap.
            using (var fb = frame.Lock())
            {
                using var sf = SKSurface.Create(new SKImageInfo(fb.Size.Width, fb.Size.Height,
                    SKColorType.Bgra8888, SKAlphaType.Premul), fb.Address, fb.RowBytes);
                if (sf == null) { return; }
                var c = sf.Canvas;
                c.Clear(BgSk);
                // Rendering is serialized on a shared lock; a render error clears the canvas
                // instead of propagating.
                lock (RenderGate.Lock)
                {
                    try { SceneRenderer.Render(c, sc, vx, null, null, true, 1); }
                    catch { c.Clear(BgSk); }
                }
                c.Flush();
            }
            // The pixel image is scaled back to the control's device-independent size.
            context.DrawImage(frame, new Rect(0, 0, pw, ph), new Rect(Bounds.Size));
            // Hot areas are recomputed after every render because their screen positions depend on
            // the current view.
            FindHots(scale);
            PvEdit.Paint(context, hots, hot);
        }

        static readonly IBrush Bg = new SolidColorBrush(Color.FromRgb(30, 36, 43), 1);
        static readonly SKColor BgSk = new(0x1e, 0x24, 0x2b);

        /// <summary>Tìm các kích thước bấm được trên khung ảnh vừa vẽ.</summary>
        void FindHots(double s)
        {
            // The previous hot area is remembered so it can stay highlighted if it lands in the
            // same place.
            var old = hot;
            hots.Clear();
            hot = null;
            if (Params == null || Apply == null || sc == null || vx.K <= 0) { return; }
            List<PvParam> ps;
            // A failing parameter callback leaves no hot areas for this frame.
            try { ps = Params() ?? new List<PvParam>(); } catch { return; }
            if (ps.Count == 0) { return; }
            var raw = new List<KeyValuePair<E, List<PvParam>>>();
            var rects = new List<Avalonia.Rect>();
            foreach (var mt in sc.Items)
            {
                if (mt.Owner is not E e) { continue; }
                // Only 'H' and 'V' dimensions, and 'T' texts with a non-empty key, can be edited.
                if (e.T != 'H' && e.T != 'V' && !(e.T == 'T' && !string.IsNullOrEmpty(e.K))) { continue; }
                var own = PvParam.ForDim(e, ps);
                if (own.Count == 0) { continue; }
                // Khung ở pixel của ảnh rồi đổi về Avalonia (pixel ÷ s).
                double ax = vx.Sx(mt.Bx0) / s, bx = vx.Sx(mt.Bx1) / s;
                // The two y ends are converted separately; the min/max below orders them whatever
                // direction the view uses.
                double ay = vx.Sy(mt.By1) / s, by = vx.Sy(mt.By0) / s;
                double l = Math.Min(ax, bx), r = Math.Max(ax, bx), t = Math.Min(ay, by), b = Math.Max(ay, by);
                // Areas entirely outside the control are skipped.
                if (r < 0 || b < 0 || l > Bounds.Width || t > Bounds.Height) { continue; }
                raw.Add(new KeyValuePair<E, List<PvParam>>(e, own));
                rects.Add(new Avalonia.Rect(new Point(l, t), new Point(r, b)));
            }
            // Span entries are resolved in place before hot areas are made from them.
            PvParam.ResolveSpans(raw);
            for (int i = 0; i < raw.Count; i++)
            {
                var hotNew = new PvHot(rects[i], raw[i].Value);
                hots.Add(hotNew);
                // The old hot area carries over when its rectangle moved by less than half a unit
                // in both x and y.
                if (old != null && Math.Abs(old.R.X - hotNew.R.X) < 0.5 && Math.Abs(old.R.Y - hotNew.R.Y) < 0.5) { hot = hotNew; }
            }
        }

        /// <summary>Kiểm thử: bấm một vùng (mở ô nhập).</summary>
        internal bool TestClickHot(int i)
        {
            if (i < 0 || i >= hots.Count) { return false; }
            hot = hots[i];
            PvEdit.Edit(this, hot, Apply!);
            // Succeeds when an input box opened or PvEdit counted a quiet choice.
            return PvEdit.Open != null || PvEdit.QuietChoices > 0;
        }

        /// <summary>Kiểm thử và in ấn: một ảnh đủ khung vẽ (không WriteableBitmap).</summary>
        internal SKBitmap Snapshot(int w, int h)
        {
            var bmp = new SKBitmap(Math.Max(1, w), Math.Max(1, h), false);
            using (var c = new SKCanvas(bmp))
            {
                c.Clear(BgSk);
                if (sc != null)
                {
                    // A fresh fitted view is used, so the snapshot ignores the user's pan and
                    // zoom.
                    var v = new ViewXf { W = bmp.Width, H = bmp.Height };
                    v.Fit(sc);
                    lock (RenderGate.Lock) { SceneRenderer.Render(c, sc, v, null, null, true, 1); }
                }
            }
            return bmp;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (sc == null || vx.K <= 0 || e.Delta.Y == 0) { return; }
            var p = e.GetPosition(this);
            double scale = Scale;       // hệ số K tính theo pixel, tâm thì ở điểm
            // Zooms by 1.2 in or out around the pointer, converted to pixels because the view
            // works in pixels.
            vx.ZoomAt(p.X * scale, p.Y * scale, MacScroll.WheelNotch(e.Delta.Y) > 0 ? 1.2 : 1 / 1.2);
            user = true;
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var pp = e.GetCurrentPoint(this).Properties;
            if (!pp.IsLeftButtonPressed && !pp.IsMiddleButtonPressed) { return; }
            // A double click restores the fitted view and does not start a drag.
            if (e.ClickCount == 2) { drag = null; ResetView(); e.Handled = true; return; }
            Focus();
            drag = e.GetPosition(this);
            downAt = drag.Value;
            moved = false;
            // Capturing keeps move and release events coming even if the pointer leaves the
            // control.
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var p = e.GetPosition(this);
            if (!drag.HasValue)                    // không kéo — chỉ rê chuột
            {
                // While hovering, the hot area under the pointer is tracked. Cursor, tooltip and
                // highlight change only when it differs from the last one.
                var h = PvEdit.At(hots, p);
                if (!ReferenceEquals(h, hot))
                {
                    hot = h;
                    Cursor = h != null ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
                    ToolTip.SetTip(this, PvEdit.Tip(h));
                    InvalidateVisual();
                }
                return;
            }
            if (vx.K <= 0) { return; }
            // Movement is measured as |dx|+|dy| from the press point; more than 4 units counts as
            // a drag.
            if (Math.Abs(p.X - downAt.X) + Math.Abs(p.Y - downAt.Y) > 4) { moved = true; }
            if (!moved) { return; }                // bấm mà không kéo
            double sc = Scale;
            // Pointer movement in pixels, measured from the previous move, not from the press.
            double dx = (p.X - drag.Value.X) * sc, dy = (p.Y - drag.Value.Y) * sc;
            drag = p;
            // Example: K = 2 and a 10-pixel drag to the right moves Cx by −5 drawing units.
            vx.Cx -= dx / vx.K;              // tâm = điểm CAD ở giữa khung
            vx.Cy += dy / vx.K;
            user = true;
            InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // A release is ignored when no drag was started here, for example after a double
            // click.
            if (!drag.HasValue) { return; }
            drag = null;
            e.Pointer.Capture(null);
            // Không kéo mà bấm vào kích thước → mở ô nhập ngay tại đó.
            if (!moved)
            {
                // Only a press-release without dragging can open the input box on a dimension.
                var h = PvEdit.At(hots, e.GetPosition(this));
                if (h != null) { hot = h; PvEdit.Edit(this, h, Apply!); }
            }
        }
    }

    /// <summary>Hộp thoại chọn cấu kiện để <b>vẽ chi tiết</b> (nhiều cấu kiện cùng lúc).</summary>
    sealed class PickDlg : AvaDialog
    {
        /// <summary>
        /// Items ticked when OK was pressed, in the order they were offered.
        /// </summary>
        public List<Mong> Chosen = new();
        public PickDlg(List<Mong> items, string title, Mong? cur)
        {
            Title = Brand.Title(Lang.T(title));
            Width = 420; Height = 520; MinWidth = 320; MinHeight = 300;
            var tip = new TextBlock
            {
                Text = Lang.T("Đánh dấu các cấu kiện cần vẽ. Chi tiết được xếp lần lượt từ trên xuống, bắt đầu từ điểm bạn chọn."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(14, 12, 14, 6),
            };
            var list = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
            var checks = new List<CheckBox>();
            for (int i = 0; i < items.Count; i++)
            {
                var m = items[i];
                // Every item starts ticked. Beam entries also show their span string with "+"
                // between spans.
                var ck = new CheckBox
                {
                    Content = Lang.T(Defs.Label[m.Type]) + " " + m.Name
                              + (Defs.IsBeam(m.Type) ? "   (" + m.TS("spans").Replace(" ", "+") + ")" : ""),
                    IsChecked = true,
                    FontSize = 14,
                    Margin = new Thickness(0, 1),
                    Name = "c" + i,
                };
                checks.Add(ck);
                list.Children.Add(ck);
            }
            var scroll = new ScrollViewer
            {
                Content = list,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Name = "list",
            };
            var bAll = DlgUi.Btn("Tất cả", false, false); bAll.Name = "all"; bAll.MinWidth = 0;
            bAll.Click += (_, _) => { foreach (var ck in checks) { ck.IsChecked = true; } };
            var bNone = DlgUi.Btn("Bỏ chọn", false, false); bNone.Name = "none"; bNone.MinWidth = 0;
            bNone.Click += (_, _) => { foreach (var ck in checks) { ck.IsChecked = false; } };
            var ok = DlgUi.Btn("Vẽ các mục đã chọn", true, false); ok.Name = "ok";
            var cancel = DlgUi.Btn("Hủy", false, true); cancel.Name = "cancel";
            cancel.Click += (_, _) => Close();
            ok.Click += (_, _) =>
            {
                // Collects the ticked items by index. With none ticked, a message is shown and the
                // dialog stays open.
                Chosen = Enumerable.Range(0, items.Count).Where(i => checks[i].IsChecked == true).Select(i => items[i]).ToList();
                if (Chosen.Count == 0) { Dlg.Msg(Lang.T("Chưa chọn cấu kiện nào."), Title, this, DlgIcon.None); return; }
                DialogResult = true;
            };
            var dp = new DockPanel();
            DockPanel.SetDock(tip, Dock.Top);
            dp.Children.Add(tip);
            var bar = DlgUi.BarLR(new Control[] { bAll, bNone }, new[] { ok, cancel });
            DockPanel.SetDock(bar, Dock.Bottom);
            dp.Children.Add(bar);
            dp.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Margin = new Thickness(14, 0), Child = scroll });
            Content = dp;
        }
    }

    /// <summary>Hộp thoại thư viện mẫu thông số của một loại cấu kiện.</summary>
    sealed class PresetDlg : AvaDialog
    {
        /// <summary>
        /// Read by LoadPreset after the dialog returns true: the chosen preset, and whether to
        /// create a new item from it.
        /// </summary>
        public Library.Preset? Chosen;
        public bool AsNew;
        readonly string type;
        /// <summary>
        /// Header and rows share these column widths so their columns line up.
        /// </summary>
        const string Cols = "150,300,130";
        readonly ListBox lv = new ListBox();

        public PresetDlg(string type, Mong? cur)
        {
            this.type = type;
            Title = Brand.Title(Lang.T("Thư viện mẫu – ") + Lang.T(Defs.Label[type]));
            Width = 640; Height = 420; MinWidth = 420; MinHeight = 260;
            lv.Name = "list";
            DlgUi.Compact(lv);
            var hdr = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Background = DlgUi.Head };
            var heads = new[] { "Tên mẫu", "Thông số chính", "Ngày lưu" };
            for (int i = 0; i < heads.Length; i++)
            {
                var hc = new TextBlock { Text = Lang.T(heads[i]), FontSize = 12, Foreground = DlgUi.Dim, Margin = new Thickness(8, 4, 4, 4) };
                Grid.SetColumn(hc, i);
                hdr.Children.Add(hc);
            }
            var close = DlgUi.Btn("Đóng", false, true); close.Name = "cancel";
            close.Click += (_, _) => Close();
            var del = DlgUi.Btn("Xóa mẫu", false, false); del.Name = "delete";
            // After a confirmed delete, the list is refilled from the library.
            del.Click += (_, _) =>
            {
                var p = Sel();
                if (p == null) { return; }
                if (Dlg.Ask(Lang.T("Xóa mẫu \"") + p.Name + "\"?", Title, this, DlgIcon.Question, true))
                {
                    Library.Delete(p.Type, p.Name);
                    Fill();
                }
            };
            var bNew = DlgUi.Btn("Tạo mới từ mẫu", false, false); bNew.Name = "new";
            bNew.Click += (_, _) => Pick(true);
            Button? bApply = null;
            // Applying to an existing item is offered only when one is selected.
            if (cur != null)
            {
                bApply = DlgUi.Btn(Lang.T("Áp dụng cho ") + cur.Name, false, false); bApply.Name = "apply";
                bApply.Click += (_, _) => Pick(false);
            }
            // A double click applies the preset to the current item when there is one, and creates
            // a new item otherwise.
            lv.DoubleTapped += (_, _) => Pick(cur == null);
            var bar = bApply != null ? DlgUi.Bar(new[] { bApply, bNew, del, close }) : DlgUi.Bar(new[] { bNew, del, close });
            var dp = new DockPanel { Margin = new Thickness(10, 10, 10, 0) };
            DockPanel.SetDock(bar, Dock.Bottom);
            dp.Children.Add(bar);
            DockPanel.SetDock(hdr, Dock.Top);
            dp.Children.Add(hdr);
            dp.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1, 0, 1, 1), Child = lv });
            Content = dp;
            Fill();
        }

        static Control Row(string a, string b, string c)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
            var texts = new[] { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                var tb = new TextBlock { Text = texts[i] ?? "", TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 6, 0) };
                Grid.SetColumn(tb, i);
                g.Children.Add(tb);
            }
            return g;
        }

        void Fill()
        {
            lv.Items.Clear();
            // Shows only presets of this dialog's type, sorted by name.
            foreach (var p in Library.Load().Where(x => x.Type == type).OrderBy(x => x.Name))
            {
                lv.Items.Add(new ListBoxItem { Content = Row(p.Name, Library.Summary(p), p.Saved), Tag = p });
            }
            if (lv.Items.Count == 0)
            {
                // The placeholder row has no Tag, so Sel returns null for it and Pick just shows a
                // message.
                lv.Items.Add(new ListBoxItem { Content = Row(Lang.T("(chưa có mẫu)"), Lang.T("Bấm \"Lưu mẫu…\" trong hộp thoại để lưu"), "") });
            }
        }

        Library.Preset? Sel()
        {
            if (lv.SelectedItem is not ListBoxItem it) { return null; }
            return it.Tag as Library.Preset;
        }

        void Pick(bool asNew)
        {
            // Pick requires a real preset selection before closing with DialogResult true.
            var p = Sel();
            if (p == null) { Dlg.Msg(Lang.T("Chọn một mẫu trong danh sách."), Title, this, DlgIcon.None); return; }
            Chosen = p;
            AsNew = asNew;
            DialogResult = true;
        }
    }

    /// <summary>Hộp thoại thông số chung của dự án.</summary>
    sealed class SettingsDlg : AvaDialog
    {
        public SettingsDlg(Project prj, bool beams)
        {
            Title = Brand.Title(Lang.T(beams ? "Thông số chung — phần dầm" : "Thông số chung — phần móng"));
            Width = 480; Height = 660; MinWidth = 380; MinHeight = 300;
            FitScreen(this);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(10, 4, 14, 10) };
            // Fields read project values and fall back to the Defs defaults when a key is absent.
            // Beam mode uses the beam schema.
            BuildFields(grid, beams ? Defs.PSchDam() : Defs.PSch(),
                k => prj.N.TryGetValue(k, out var n) ? n : Defs.ProjectN[k],
                (k, v) =>
                {
                    // Keys starting with "sDet" or "sLay" ignore values below 1, so the project
                    // keeps its previous value.
                    if ((k.StartsWith("sDet") || k.StartsWith("sLay")) && v < 1) { return; }
                    prj.N[k] = v;
                },
                k => prj.S.TryGetValue(k, out var s) ? s : Defs.ProjectS[k],
                (k, v) => { prj.S[k] = v; },
                this);
            // Every edit is already written into the project, so the only button just closes the
            // dialog.
            var ok = DlgUi.Btn("Xong", false, true); ok.Name = "ok";
            ok.Click += (_, _) => Close();
            var bar = DlgUi.Bar(new[] { ok });
            bar.Margin = DlgUi.BarPad;
            var dp = new DockPanel();
            DockPanel.SetDock(bar, Dock.Bottom);
            dp.Children.Add(bar);
            dp.Children.Add(new ScrollViewer
            {
                Content = grid,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            });
            Content = dp;
        }
    }
}
