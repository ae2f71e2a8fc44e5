/*
 * Builds a dialog that collects a layer translation plan: pairs of drawing layer name → standard
 * layer name, plus two ByLayer flags, returned through Result when the user confirms. Standard
 * names come from ScriptCmds.LayTransStdNames(std), where std is either a loaded standard drawing
 * or null. The map list holds the state; after every change Refresh rebuilds the left-hand list
 * and the shown mapping lines from it. The constructor ends with SetStd(null, null), so both lists
 * are filled before the dialog is shown. The Test methods drive the same paths without clicks.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ACadSharp;
using ACadSharp.Tables;
using static Dalmerix.Studio.DlgUi;

namespace Dalmerix.Studio;

/// <summary>Dialog đổi lớp theo chuẩn (LAYTRANS): lớp của bản vẽ ↔ lớp chuẩn, lấy từ
/// tệp chuẩn hoặc từ lớp kiến trúc Dalmerix (KT-…); mỗi dòng "lớp của tôi → lớp chuẩn".
/// Chọn nhiều lớp rồi "Ánh xạ →" tới một lớp chuẩn; "Bỏ ánh xạ" gỡ những dòng đã chọn.</summary>
public sealed class LayTransDialog : AvaDialog
{
    readonly CadDocument doc;
    CadDocument std;                       // tệp chuẩn (null = lấy từ lớp Dalmerix)
    readonly ListBox mine, stdList, maps;
    readonly TextBlock src;
    readonly TextBox newName;
    readonly CheckBox fc, fl;
    /// <summary>
    /// Keeps insertion order and, through Add, holds at most one entry per source name, compared
    /// case-insensitively.
    /// </summary>
    readonly List<KeyValuePair<string, string>> map = new();
    /// <summary>
    /// mapLines is rebuilt from map in the same order, so index i in mapLines always describes
    /// map[i]; the delete handler relies on this.
    /// </summary>
    List<string> mineNames = new(), stdNames = new(), mapLines = new();

    /// <summary>
    /// Stays null unless OK is pressed with at least one mapping.
    /// </summary>
    public LayTransPlan Result { get; private set; }

    static Border Framed(Control c) => new()
    {
        Child = c, BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1),
    };

    public LayTransDialog(CadDocument d)
    {
        doc = d;
        Title = Lang.T("Đổi lớp theo chuẩn (LAYTRANS)");
        DlgUi.Resizable(this, 780, 620, 640, 480);
        mine = new ListBox { SelectionMode = SelectionMode.Multiple, MinHeight = 140 };
        stdList = new ListBox { MinHeight = 140 };
        maps = new ListBox { SelectionMode = SelectionMode.Multiple, MinHeight = 80 };
        src = new TextBlock
        {
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = DlgUi.Dim, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        newName = DlgUi.Box("", 150);
        fc = new CheckBox { Content = Lang.T("Đưa màu đối tượng về ByLayer"), Margin = new Thickness(0, 4, 16, 0) };
        fl = new CheckBox { Content = Lang.T("Đưa kiểu đường đối tượng về ByLayer"), Margin = new Thickness(0, 4, 0, 0) };
        mine.Name = "list"; stdList.Name = "std"; maps.Name = "maps"; src.Name = "src";
        newName.Name = "newname"; fc.Name = "forcecolor"; fl.Name = "forcelt";

        DlgUi.Compact(mine); DlgUi.Compact(stdList); DlgUi.Compact(maps);
        // The two layer lists get twice the spare height of the mapping list (2* against *).
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,2*,Auto,Auto,*,Auto") };
        // Hàng 0: nguồn lớp chuẩn.
        var std0 = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
        var ktBtn = DlgUi.Btn("Lớp KT của Dalmerix", false); ktBtn.Name = "kt"; ktBtn.Margin = new Thickness(0);
        var fileBtn = DlgUi.Btn("Tệp chuẩn…", false); fileBtn.Name = "file";
        var lbl0 = DlgUi.Label("Lớp chuẩn:", false);
        lbl0.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(lbl0, Dock.Left); DockPanel.SetDock(ktBtn, Dock.Left); DockPanel.SetDock(fileBtn, Dock.Left);
        std0.Children.Add(lbl0); std0.Children.Add(ktBtn); std0.Children.Add(fileBtn); std0.Children.Add(src);
        Grid.SetRow(std0, 0);
        grid.Children.Add(std0);
        // Hàng 1: hai danh sách + nút ánh xạ ở giữa.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        var left = new DockPanel { LastChildFill = true };
        var l1 = new TextBlock { Text = Lang.T("Lớp của bản vẽ (chọn nhiều)"), Margin = new Thickness(0, 0, 0, 3) };
        DockPanel.SetDock(l1, Dock.Top);
        left.Children.Add(l1); left.Children.Add(Framed(mine));
        var right = new DockPanel { LastChildFill = true };
        var l2 = new TextBlock { Text = Lang.T("Lớp chuẩn"), Margin = new Thickness(0, 0, 0, 3) };
        DockPanel.SetDock(l2, Dock.Top);
        right.Children.Add(l2); right.Children.Add(Framed(stdList));
        var mid = new StackPanel { Margin = new Thickness(10, 40, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        var mapBtn = DlgUi.Btn("Ánh xạ →", false); mapBtn.Name = "map";
        var mapBtn2 = DlgUi.Btn("Ánh xạ cùng tên", false); mapBtn2.Name = "same";
        mapBtn.Margin = mapBtn2.Margin = new Thickness(0, 0, 0, 6);
        mapBtn.HorizontalAlignment = mapBtn2.HorizontalAlignment = HorizontalAlignment.Stretch;
        mid.Children.Add(mapBtn); mid.Children.Add(mapBtn2);
        Grid.SetColumn(left, 0); Grid.SetColumn(mid, 1); Grid.SetColumn(right, 2);
        g.Children.Add(left); g.Children.Add(mid); g.Children.Add(right);
        Grid.SetRow(g, 1);
        grid.Children.Add(g);
        // Hàng 2: thêm lớp mới (đóng vai lớp chuẩn tự tạo).
        var newRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        var newBtn = DlgUi.Btn("Ánh xạ sang lớp mới", false); newBtn.Name = "new";
        var nl = DlgUi.Label("Lớp mới:", false); nl.Margin = new Thickness(0, 0, 6, 0);
        newName.VerticalAlignment = VerticalAlignment.Center;
        newRow.Children.Add(nl); newRow.Children.Add(newName); newRow.Children.Add(newBtn);
        Grid.SetRow(newRow, 2);
        grid.Children.Add(newRow);
        // Hàng 3: tiêu đề danh sách ánh xạ + gỡ.
        var hdr = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2, 0, 4) };
        var del = DlgUi.Btn("Bỏ ánh xạ", false); del.Name = "delete";
        del.Margin = new Thickness(0); del.VerticalAlignment = VerticalAlignment.Center;
        var lbl2 = new TextBlock { Text = Lang.T("Ánh xạ (lớp bản vẽ → lớp chuẩn)"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(del, 1); hdr.Children.Add(lbl2); hdr.Children.Add(del);
        Grid.SetRow(hdr, 3);
        grid.Children.Add(hdr);
        // Hàng 4: danh sách ánh xạ.
        var mapBox = Framed(maps);
        Grid.SetRow(mapBox, 4);
        grid.Children.Add(mapBox);
        // Hàng 5: tùy chọn áp thuộc tính.
        var opts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        opts.Children.Add(fc); opts.Children.Add(fl);
        Grid.SetRow(opts, 5);
        grid.Children.Add(opts);
        var okBtn = DlgUi.Btn("Đổi lớp", accent: true); okBtn.Name = "ok";
        var noBtn = DlgUi.Btn("Thôi", cancel: true); noBtn.Name = "cancel";
        Content = DlgUi.Shell(grid, DlgUi.Bar(okBtn, noBtn));

        ktBtn.Click += (_, _) => SetStd(null, null);
        fileBtn.Click += (_, _) =>
        {
            var fd = new FilePick { Filter = Lang.T("Bản vẽ chuẩn (*.dwg;*.dws;*.dwt;*.dxf)|*.dwg;*.dws;*.dwt;*.dxf") };
            if (!Dlg.PickOpen(fd, this)) return;
            try { SetStd(DalmerixCad.Open(fd.FileName), fd.FileName); }
            catch (System.Exception ex) { Dlg.Msg(Lang.T("Không đọc được tệp: ") + ex.Message, Title, this); }
        };
        // With no standard layer selected, the click does nothing and shows no message.
        mapBtn.Click += (_, _) => { if (stdList.SelectedItem is string to) MapSel(to); };
        stdList.DoubleTapped += (_, _) => { if (stdList.SelectedItem is string to) MapSel(to); };
        newBtn.Click += (_, _) =>
        {
            var to = (newName.Text ?? "").Trim();
            // The name is trimmed and must be non-empty and free of the listed characters;
            // otherwise the click is ignored silently.
            if (to.Length > 0 && to.IndexOfAny("<>/\\\":;?*|=`,".ToCharArray()) < 0) MapSel(to);
        };
        mapBtn2.Click += (_, _) =>
        {
            // This skips the left-list filter in Refresh, so hidden layers such as "0" are also
            // mapped onto themselves if the standard lists them and the drawing has them.
            foreach (var n in ScriptCmds.LayTransStdNames(std))
                if (doc.Layers.Contains(n)) Add(n, n);
            Refresh();
        };
        del.Click += (_, _) =>
        {
            var idx = new List<int>();
            if (maps.SelectedItems is { } sel)
                foreach (var it in sel.OfType<string>())
                {
                    // Layer names are unique ignoring case, so each line is unique and IndexOf
                    // finds its own row.
                    var i = mapLines.IndexOf(it);
                    if (i >= 0 && i < map.Count && !idx.Contains(i)) idx.Add(i);
                }
            // Removes from the highest index down so earlier indices stay valid: with rows 1 and 3
            // selected, row 3 goes first, then row 1.
            foreach (var i in idx.OrderByDescending(x => x)) map.RemoveAt(i);
            Refresh();
        };
        okBtn.Click += (_, _) =>
        {
            // An empty map keeps the dialog open with a message instead of returning an empty
            // plan.
            if (map.Count == 0) { Dlg.Msg(Lang.T("Chưa có ánh xạ nào"), Title, this); return; }
            Result = new LayTransPlan
            {
                Std = std,
                ForceColor = fc.IsChecked == true,
                ForceLinetype = fl.IsChecked == true,
            };
            // Pairs are added in map order, which Add keeps as the order of the last assignment.
            Result.Map.AddRange(map);
            // Signals acceptance to the AvaDialog base; Result is already complete at this point.
            DialogResult = true;
        };
        noBtn.Click += (_, _) => Close();
        // Starts with the built-in Dalmerix KT layers as the standard source.
        SetStd(null, null);
    }

    /// <summary>
    /// Replaces the standard source and its name list but keeps the existing mappings, even those
    /// whose target is not in the new list.
    /// </summary>
    void SetStd(CadDocument d, string path)
    {
        std = d;
        // Only the file name is shown, not the full path.
        src.Text = d == null ? Lang.T("lớp kiến trúc chuẩn của Dalmerix (KT-…)") : System.IO.Path.GetFileName(path);
        stdNames = ScriptCmds.LayTransStdNames(std).ToList();
        stdList.ItemsSource = stdNames;
        Refresh();
    }

    void Add(string from, string to)
    {
        // Drops any mapping for the same source, ignoring case, then appends, so remapping moves
        // the entry to the end. Example: A→X, B→Y, then Add("a","Z") gives B→Y, a→Z.
        map.RemoveAll(kv => string.Equals(kv.Key, from, System.StringComparison.OrdinalIgnoreCase));
        map.Add(new KeyValuePair<string, string>(from, to));
    }

    // Nhiều lớp của bản vẽ cùng một lớp chuẩn (chọn nhiều bên trái rồi ánh xạ).
    List<string> SelMine()
    {
        var list = new List<string>();
        if (mine.SelectedItems is { } sel)
            foreach (var it in sel.OfType<string>()) list.Add(it);
        // Falls back to the single SelectedItem when the multiple selection yields nothing.
        if (list.Count == 0 && mine.SelectedItem is string cur) list.Add(cur);
        return list;
    }

    void MapSel(string to)
    {
        var froms = SelMine();
        // Nothing is mapped unless at least one drawing layer is chosen.
        if (froms.Count == 0) { Dlg.Msg(Lang.T("Chọn lớp của bản vẽ cần đổi (bên trái)"), Title, this); return; }
        // Every selected layer gets the same target; each one replaces its own earlier mapping.
        foreach (var f in froms) Add(f, to);
        Refresh();
    }

    void Refresh()
    {
        // The set is case-insensitive, so a mapping for "wall" also hides the layer "WALL" from
        // the left list.
        var mapped = new HashSet<string>(map.Select(kv => kv.Key), System.StringComparer.OrdinalIgnoreCase);
        // The left list shows only mappable, unmapped layers. It excludes "0" (exact match),
        // Defpoints in any case, names containing "|", and layers already mapped. The list is
        // sorted ignoring case.
        mineNames = doc.Layers.Where(l => l.Name != "0"
            && !l.Name.Equals("Defpoints", System.StringComparison.OrdinalIgnoreCase)
            && !l.Name.Contains("|")
            && !mapped.Contains(l.Name)).OrderBy(l => l.Name, System.StringComparer.OrdinalIgnoreCase)
            .Select(l => l.Name).ToList();
        mine.ItemsSource = mineNames;
        // A mapping whose target equals its source, ignoring case, gets a note that the standard
        // properties will be applied.
        mapLines = map.Select(kv => kv.Key + "  →  " + kv.Value
            + (System.StringComparer.OrdinalIgnoreCase.Equals(kv.Key, kv.Value) ? Lang.T("  (áp thuộc tính chuẩn)") : "")).ToList();
        maps.ItemsSource = mapLines;
    }

    // Test (headless).
    public bool TestMap(string from, string to)
    {
        // Only layers currently in the left list can be mapped, so already-mapped or filtered
        // layers return false; the list's own spelling is stored as the key.
        var i = mineNames.FindIndex(n => string.Equals(n, from, System.StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        Add(mineNames[i], to);
        Refresh();
        return true;
    }
    public bool TestSetStd(string file)
    {
        // Null selects the built-in KT layers. If opening the file throws, the exception is
        // swallowed and false is returned, leaving the previous standard in place.
        if (file == null) SetStd(null, null);
        else
        {
            try { SetStd(DalmerixCad.Open(file), file); }
            catch { return false; }
        }
        return true;
    }
    /// <summary>
    /// Uses a bare arrow without spaces or the property note, unlike the lines shown in the dialog.
    /// </summary>
    public List<string> TestMaps() => map.Select(kv => kv.Key + "→" + kv.Value).ToList();
    public List<string> TestLayers() => mineNames.ToList();
    public List<string> TestStdNames() => stdNames.ToList();
    public bool TestUnmap(string from)
    {
        // Returns true only if a mapping for that source, compared ignoring case, existed and was
        // removed.
        var n = map.RemoveAll(kv => string.Equals(kv.Key, from, System.StringComparison.OrdinalIgnoreCase));
        Refresh();
        return n > 0;
    }
}
