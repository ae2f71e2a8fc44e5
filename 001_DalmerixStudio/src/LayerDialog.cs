/*
 * Shows a layer table window with one grid row per layer of the editor's document, sorted by name
 * and narrowed by a name filter. Each row has editable cells for on, frozen, locked, colour, line
 * type, line weight, transparency and plot. Fill rebuilds every row from the document, so each
 * cell handler applies its change through the editor, LayerTools or ScriptCmds and then calls Fill
 * to redraw. The selected layer and the per-layer entity counts are fields that Fill and Row
 * share. Messages for the command line collect in Done, which buttons and Note overwrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Quản lý lớp (LAYER) — AutoCAD kiểu, mọi thay đổi hoàn tác được; <see cref="Done"/> trả thông báo ngay cho dòng lệnh.</summary>
public sealed class LayerDialog : AvaDialog
{
    /// <summary>
    /// Line-weight labels for the weight combo box, built once per process; Row matches a layer's
    /// weight against these strings by equality, so both places must format labels the same way.
    /// </summary>
    public static readonly string[] LwChoices = BuildLw();
    private readonly CadEditor ed;
    private ACadSharp.CadDocument Doc => ed.Doc;
    public CadEditor Editor => ed;
    private static string[] BuildLw()
    {
        var l = new List<string> { "Mặc định" };
        // Only enum values whose short code is zero or more become labels; the code divided by 100
        // gives millimetres, so 25 becomes "0.25 mm", formatted with the invariant culture so the
        // decimal point does not follow the user's locale.
        foreach (ACadSharp.LineWeightType v in Enum.GetValues(typeof(ACadSharp.LineWeightType))) if ((short)v >= 0) l.Add(((short)v / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " mm");
        // Distinct keeps one label when two enum names share the same code.
        return l.Distinct().ToArray();
    }

    public LayerDialog(CadEditor e)
    {
        ed = e; Title = Lang.T("Quản lý lớp (LAYER)");
        DlgUi.Resizable(this, 1030, 600, 960, 420);
        // Refills on every activation so changes made elsewhere while the window was inactive show
        // up; any exception from that refill is swallowed.
        Activated += (_, _) => { try { if (IsVisible) Fill(); } catch { } };
        filter.TextChanged += (_, _) => Fill();
        var bNew = DlgUi.Btn("Lớp mới", false, false); bNew.Name = "new"; bNew.Click += (_, _) => NewLayer();
        var bDel = DlgUi.Btn("Xóa lớp", false, false); bDel.Name = "delete"; bDel.Click += (_, _) => DeleteLayer();
        var bCur = DlgUi.Btn("Đặt hiện hành", false, false); bCur.Name = "current"; bCur.Click += (_, _) => SetCurrent();
        var bOn = DlgUi.Btn("Bật + tan hết", false, false);
        bOn.Click += (_, _) =>
        {
            // The off or frozen layers are gathered before the edit, so the count put in Done is
            // the number that actually changed; with none, Edit still runs with an empty list.
            var chg = Doc.Layers.Where(l => !l.IsOn || LayerTools.IsFrozen(l)).ToList();
            LayerTools.Edit(ed, chg, l => { l.IsOn = true; l.Flags &= ~ACadSharp.Tables.LayerFlags.Frozen; }, "Bật + tan mọi lớp", false);
            Done = "Bật + tan " + chg.Count + " lớp"; Fill();
        };
        var bSt = DlgUi.Btn("Trạng thái lớp…", false, false);
        // Runs the layer-state dialog modally; its Done replaces this one's only when it set one,
        // then the table is rebuilt because layer states may have changed.
        bSt.Click += (_, _) => { var dd = new LayerStateDialog(ed); Dlg.ShowModal(dd, this); if (dd.Done != null) Done = dd.Done; Fill(); };
        var bClose = DlgUi.Btn("Đóng", false, true); bClose.Name = "close"; bClose.Click += (_, _) => Close();

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Children = { new TextBlock { Text = Lang.T("Lọc tên: "), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, filter } };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Background = DlgUi.Head, Margin = new Thickness(1, 0, 1, 0) };
        for (int c = 0; c < Heads.Length; c++)
        {
            var t = new TextBlock { Text = Lang.T(Heads[c]), FontSize = 12, Foreground = DlgUi.Dim, Margin = new Thickness(6, 4, 4, 4), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            Grid.SetColumn(t, c); head.Children.Add(t);
        }
        info.Margin = new Thickness(0, 6, 0, 0);
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(top, Dock.Top); dock.Children.Add(top);
        DockPanel.SetDock(head, Dock.Top); dock.Children.Add(head);
        DockPanel.SetDock(info, Dock.Bottom); dock.Children.Add(info);
        dock.Children.Add(new Border
        {
            BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1, 0, 1, 1),
            Child = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        });
        Content = DlgUi.Shell(dock, DlgUi.BarLR(new Control[] { bNew, bDel, bCur, bOn, bSt }, new[] { bClose }), false);
        Fill();
    }

    /// <summary>
    /// Setting Selected from outside rebuilds the rows so the highlight moves; code inside this
    /// class writes the backing field and calls Fill itself.
    /// </summary>
    public ACadSharp.Tables.Layer? Selected { get => selected; set { selected = value; Fill(); } }
    ACadSharp.Tables.Layer? selected;
    /// <summary>
    /// Column widths shared by the header grid and every row grid so they line up; the 11 widths
    /// match the 11 entries of Heads and the column indexes 0 to 10 used in Row.
    /// </summary>
    const string Cols = "26,*,44,74,48,118,150,112,78,38,76";
    static readonly string[] Heads = ["","Tên","Bật","Đóng băng","Khóa","Màu","Kiểu đường","Nét","Trong suốt","In","Đối tượng"];
    readonly StackPanel rows = new();
    readonly TextBox filter = new() { Width = 190, Padding = new Thickness(5, 2), MinHeight = 26 };
    readonly TextBlock info = new() { Foreground = DlgUi.Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(10, 6, 10, 0) };
    /// <summary>Ghi chú cho dòng lệnh sau khi đóng hộp.</summary>
    public string? Done { get; private set; }
    /// <summary>
    /// Replaced on each Fill with the layers that passed the filter, in on-screen order.
    /// </summary>
    public List<ACadSharp.Tables.Layer> Shown = new();   // dòng đang hiển thị theo thứ tự (để chọn)
    List<string> ltChoices = new();
    /// <summary>
    /// Entity counts per layer name, compared without case, refilled by each Fill.
    /// </summary>
    readonly Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);

    internal void Fill(ACadSharp.Tables.Layer? select = null)
    {
        if (select != null) selected = select;
        // ByLayer and ByBlock are left out of the line types offered for a layer; the list is
        // rebuilt on each Fill so line types added meanwhile appear.
        ltChoices = Doc.LineTypes.Where(l => !l.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) && !l.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)).Select(l => l.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        counts.Clear();
        // Counts entities of every block record by their layer name; an entity with no layer is
        // counted under "0". An entity inside a block definition counts once, however many times
        // the block is inserted.
        foreach (var b in Doc.BlockRecords) foreach (var en in b.Entities) { var n = en.Layer?.Name ?? "0"; counts.TryGetValue(n, out var c); counts[n] = c + 1; }
        rows.Children.Clear(); Shown = new();
        var q = (filter.Text ?? "").Trim();
        foreach (var L in Doc.Layers.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // An empty filter shows all layers; otherwise the trimmed text must occur anywhere in
            // the name, ignoring case.
            if (q.Length > 0 && L.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
            Shown.Add(L);
            rows.Children.Add(Row(L));
        }
        // The count is of all layers, not only the filtered ones, and the last Done message is
        // appended.
        info.Text = Doc.Layers.Count() + Lang.T(" lớp — ✓ = hiện hành (nháy đúp dòng để đặt), bấm ô màu để đổi màu. Ctrl+Z sau khi đóng hộp hoàn tác từng thay đổi.") + (Done != null ? "  " + Lang.T(Done) : "");
    }

    /// <summary>
    /// Sets Done and shows the message at once; it stays visible after the next Fill because Fill
    /// appends Done.
    /// </summary>
    void Note(string m) { Done = m; info.Text = Lang.T(m); }
    int CountOf(string n) => counts.TryGetValue(n, out var c) ? c : 0;

    Control Row(ACadSharp.Tables.Layer L)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Background = L == selected ? DlgUi.Sel : Brushes.Transparent, MinHeight = 30 };
        void put(Control c, int col) { Grid.SetColumn(c, col); c.VerticalAlignment = VerticalAlignment.Center; g.Children.Add(c); }
        // A click selects and rebuilds only when this row is not already selected; a double click
        // then makes the layer current.
        g.PointerPressed += (_, a) => { if (!ReferenceEquals(selected, L)) { selected = L; Fill(); } if (a.ClickCount == 2) SetCurrent(); };
        put(new TextBlock { Text = ReferenceEquals(ed.CurrentLayer, L) ? "✓" : "", Foreground = new SolidColorBrush(Color.FromRgb(124, 214, 124)), FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }, 0);
        var name = new TextBox { Text = L.Name, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 2, 4, 2), MinHeight = 24, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        void rename()
        {
            var nn = (name.Text ?? "").Trim();
            // An empty or unchanged name just restores the box text without renaming.
            if (nn.Length == 0 || nn == L.Name) { name.Text = L.Name; return; }
            var old = L.Name;
            var rn = ScriptCmds.RenameItem(ed, "Lớp", old, nn);
            // A non-null result from RenameItem is shown in place of the success note; either way
            // the box is reset to L.Name, which still holds the old name when no rename took
            // place.
            Note(rn ?? "Đã đổi tên lớp " + old + " → " + L.Name); name.Text = L.Name;
        }
        // Focusing the name box repaints row backgrounds directly instead of calling Fill, because
        // Fill would discard this text box and the edit in progress.
        name.GotFocus += (_, _) => { if (!ReferenceEquals(selected, L)) { selected = L; foreach (var r in rows.Children.OfType<Grid>()) r.Background = Brushes.Transparent; g.Background = DlgUi.Sel; } };
        name.LostFocus += (_, _) => rename();
        name.KeyDown += (_, a) => { if (a.Key == Avalonia.Input.Key.Enter) { rename(); a.Handled = true; } else if (a.Key == Avalonia.Input.Key.Escape) { name.Text = L.Name; a.Handled = true; } };
        put(name, 1);
        // cột trạng thái dạng ô cờ (CheckBox) — đúng kiểu AutoCAD, vừa liếc vừa bấm được
        Func<bool, Action<bool>, Control> flag = (val, set) =>
        {
            var c = new CheckBox { IsChecked = val, HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 22, Padding = new Thickness(0) };
            // After the setter runs, Fill redraws from the layer's real state, so a refused change
            // flips the box back.
            c.Click += (_, _) => { set(c.IsChecked == true); Fill(); };
            return c;
        };
        // SetLayerState takes the on and frozen states together, so the current frozen state is
        // passed unchanged.
        put(flag(L.IsOn, v => { if (v != L.IsOn) ed.SetLayerState(L, v, LayerTools.IsFrozen(L)); }), 2);
        // Freezing the current layer is refused with a note; the following Fill unticks the box
        // again.
        put(flag(LayerTools.IsFrozen(L), v => { if (v != LayerTools.IsFrozen(L)) { if (v && ReferenceEquals(ed.CurrentLayer, L)) { Note("Không đóng băng lớp hiện hành"); return; } ed.SetLayerState(L, L.IsOn, v); } }), 3);
        put(flag(LayerTools.IsLocked(L), v => { if (v != LayerTools.IsLocked(L)) LayerTools.SetFlag(ed, new[] { L }, ACadSharp.Tables.LayerFlags.Locked, v, (v ? "Khóa" : "Mở khóa") + " lớp " + L.Name); }), 4);
        // ô màu (bấm mở hộp màu), kiểu đường / nét / trong suốt
        var ctext = PropModel.ColorText(L.Color); var sp = ctext.IndexOf(' ');
        // A text starting with "RGB" drops its first four characters; otherwise it splits at the
        // first space, so a text of the form "code name" shows as the translated name followed by
        // the code in parentheses; text with no space is shown as it is.
        var cname = ctext.StartsWith("RGB") ? ctext[4..] : (sp > 0 ? Lang.X(ctext[(sp + 1)..]) + " (" + ctext[..sp] + ")" : ctext);
        var swPanel = new StackPanel { Orientation = Orientation.Horizontal, Children =
            { new Border { Width = 14, Height = 14, Background = ColorDialog.BrushOf(L.Color), BorderBrush = new SolidColorBrush(Color.FromRgb(122, 132, 144)), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
              new TextBlock { Text = cname, FontSize = 12, VerticalAlignment = VerticalAlignment.Center } } };
        var swBtn = new Button { Content = swPanel, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 2, 4, 2), HorizontalContentAlignment = HorizontalAlignment.Left, HorizontalAlignment = HorizontalAlignment.Stretch };
        // A null pick means the colour dialog was cancelled; the layer's on state is read before
        // the colour is assigned and written back after it.
        swBtn.Click += (_, _) => { var c = ColorDialog.Pick(this, L.Color, false); if (c == null) return; var nc = c.Value; LayerTools.Edit(ed, new[] { L }, l => { var on = l.IsOn; l.Color = nc; l.IsOn = on; }, "Màu lớp " + L.Name, true); Fill(); };
        put(swBtn, 5);
        // A layer without a line type is shown as Continuous.
        var lt = L.LineType?.Name ?? "Continuous";
        var ltb = new ComboBox { ItemsSource = ltChoices, SelectedItem = lt, FontSize = 12, MinHeight = 24, Padding = new Thickness(6, 1, 2, 1), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 1, 2, 1) };
        // The handler is attached after SelectedItem is set, so the initial selection triggers no
        // edit; a name that no longer resolves in the document's line types changes nothing.
        ltb.SelectionChanged += (_, _) => { if (ltb.SelectedItem is string ln && ln != lt && Doc.LineTypes.TryGetValue(ln, out var lty)) { LayerTools.Edit(ed, new[] { L }, l => l.LineType = lty, "Kiểu đường lớp " + L.Name, true); Fill(); } };
        put(ltb, 6);
        // Default and any negative code show "Mặc định"; other weights use the same format as
        // LwChoices so SelectedItem finds its entry.
        var lw0 = L.LineWeight == ACadSharp.LineWeightType.Default || (short)L.LineWeight < 0 ? "Mặc định" : ((short)L.LineWeight / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        var lwb = new ComboBox { ItemsSource = LwChoices, SelectedItem = lw0, FontSize = 12, MinHeight = 24, Padding = new Thickness(6, 1, 2, 1), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 1, 2, 1) };
        // "Mặc định" maps back to Default; other labels are parsed by ParseLw, and a label that
        // fails to parse leaves the layer unchanged.
        lwb.SelectionChanged += (_, _) => { if (lwb.SelectedItem is string ln && ln != lw0) { var w = ACadSharp.LineWeightType.Default; if (ln != "Mặc định" && !ScriptCmds.ParseLw(ln, out w)) return; LayerTools.Edit(ed, new[] { L }, l => l.LineWeight = w, "Nét lớp " + L.Name, true); Fill(); } };
        put(lwb, 7);
        var tr = new TextBox { Text = LayerTools.Transparency(L).ToString(System.Globalization.CultureInfo.InvariantCulture), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 2, 4, 2), MinHeight = 24, FontSize = 12.5, Width = 56, HorizontalAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center };
        void setTr()
        {
            // Accepts whole numbers 0 to 90 inclusive; anything else shows a note and restores the
            // layer's current value.
            if (!int.TryParse((tr.Text ?? "").Trim(), out var tv) || tv < 0 || tv > 90) { Note("Trong suốt: số 0–90"); tr.Text = LayerTools.Transparency(L).ToString(System.Globalization.CultureInfo.InvariantCulture); return; }
            // An unchanged value makes no edit and no rebuild.
            if (tv == LayerTools.Transparency(L)) return;
            LayerTools.Edit(ed, new[] { L }, l => LayerTools.SetTransparency(l, tv), "Trong suốt lớp " + L.Name, true);
            Fill();
        }
        // Commits on focus loss or Enter; when Enter is followed by focus loss, the second call
        // sees an equal value and returns.
        tr.LostFocus += (_, _) => setTr(); tr.KeyDown += (_, a) => { if (a.Key == Avalonia.Input.Key.Enter) { setTr(); a.Handled = true; } };
        put(tr, 8);
        put(flag(L.PlotFlag, v => { if (v != L.PlotFlag) LayerTools.Edit(ed, new[] { L }, l => l.PlotFlag = v, (v ? "In" : "Không in") + " lớp " + L.Name, false); }), 9);
        // Zero entities shows a blank cell rather than 0.
        int c = CountOf(L.Name);
        put(new TextBlock { Text = c > 0 ? c.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(6, 0, 0, 0), TextAlignment = TextAlignment.Left }, 10);
        return g;
    }

    public void NewLayer()
    {
        // New gets the name from NextName and the selected layer, which may be null; a null result
        // means failure, and the message in bad is shown.
        if (LayerTools.New(ed, LayerTools.NextName(Doc), selected, out var bad) is not { } nl)
        { Note(bad); return; }
        // Fill(nl) selects the new layer so its row is highlighted.
        Done = "Lớp mới " + nl.Name + " (đổi tên trong cột Tên)"; Fill(nl);
    }

    public void DeleteLayer()
    {
        if (selected == null) return;
        // A non-null result from Delete is shown and the selection kept; otherwise the selection
        // is cleared before the refill.
        if (LayerTools.Delete(ed, selected) is { } bad1) { Note(bad1); return; }
        Done = "Đã xóa lớp " + selected.Name; selected = null; Fill();
    }

    public void SetCurrent()
    {
        if (selected == null) return;
        // A frozen layer cannot become current, matching the rule in Row that refuses to freeze
        // the current layer.
        if (LayerTools.IsFrozen(selected)) { Note("Không đặt lớp đang đóng băng làm hiện hành"); return; }
        ed.CurrentLayer = selected; Done = "Lớp hiện hành: " + selected.Name; Fill(selected);
    }
}
