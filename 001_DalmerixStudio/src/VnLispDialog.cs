/*
 * Shows a resizable dialog listing the predefined LISP shortcut items from VnLisp.Items. The list
 * can be narrowed by group and by accent-insensitive text, and the chosen command is handed back
 * in Result. The constructor builds the layout and fills the parallel lists names and keys. It
 * then hooks the group box, filter box and checkbox to Fill, which rebuilds the rows and the
 * summary line. Run takes the selected Row's first pair value and sets DialogResult. The Test
 * methods drive the same Fill and Run paths without user input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Dalmerix.Studio;

/// <summary>Bộ sưu tập lệnh LISP Việt — chạy lệnh Lorlefen viết sẵn, tìm được của cả gõ dấu lẫn không dấu.</summary>
public sealed class VnLispDialog : AvaDialog
{
    readonly ComboBox groups = new() { Width = 330 };
    readonly TextBox filter = DlgUi.Box("", 220);
    readonly CheckBox on = new() { Margin = new Thickness(0, 8, 0, 0) };
    readonly ListBox list = new();
    readonly TextBlock info = new() { Foreground = DlgUi.Dim, Margin = new Thickness(0, 6, 0, 0),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = TableW, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Parallel to the combo items: keys[i] is the group id for item i, and the leading null stands
    /// for all groups.
    /// </summary>
    readonly List<string?> keys = new();
    /// <summary>
    /// The row list from the last Fill; the test helpers check their indexes against it.
    /// </summary>
    List<Row> rows = new();

    public string? Result;

    /// <summary>
    /// TableW also caps the info text width, so its wrapping lines up with the table.
    /// </summary>
    const double TableW = 940, Pad = 8;
    /// <summary>
    /// The same column string builds the header grid and every row grid, so their columns align;
    /// the star column takes the remaining width.
    /// </summary>
    const string Cols = "110,125,430,*";   // phím tắt — lệnh Lorlefen — việc (rộng, đọc dễ) — trạng thái (chỉ tra cứu)
    static readonly string[] Heads = { "Phím tắt", "Lệnh Lorlefen", "Việc", "Trạng thái" };

    public VnLispDialog(string group)
    {
        Title = Lang.T("Bảng phím tắt LISP Việt");
        groups.Name = "groups"; filter.Name = "filter"; on.Name = "on"; list.Name = "list"; info.Name = "info";

        var root = new DockPanel { LastChildFill = true };
        var top = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(on, Dock.Top);
        DockPanel.SetDock(info, Dock.Bottom);
        var gl = DlgUi.Label("Nhóm:"); gl.Margin = new Thickness(0, 0, 6, 0); top.Children.Add(gl);
        // The null key goes first, so combo index 0 means no group filter; the names and keys
        // lists grow in the same order.
        var names = new List<string> { Lang.T("Tất cả các nhóm") }; keys.Add(null);
        foreach (var g in VnLisp.Groups) { names.Add(Lang.T(VnLisp.GroupNames[g])); keys.Add(g); }
        groups.ItemsSource = names; top.Children.Add(groups);
        var fl = DlgUi.Label("Lọc:"); fl.Margin = new Thickness(16, 0, 8, 0); top.Children.Add(fl); top.Children.Add(filter);
        root.Children.Add(top);
        on.Content = Lang.T("Bật bộ phím tắt LISP Việt (PHIMTATVN) — tên trùng chạy theo bảng");
        on.IsChecked = VnLisp.On; root.Children.Add(on);

        // Bảng cuộn: tiêu đề dính trên, ô cắt gọn bằng dấu … khi cửa sổ hẹp.
        // Dòng chỉ là lưới tĩnh, list vẫn lo chọn/phím ↑↓/đúp.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        for (int i = 0; i < Heads.Length; i++)
        {
            var h = new TextBlock { Text = Lang.T(Heads[i]), FontSize = 12, Foreground = DlgUi.Dim,
                Margin = new Thickness(0, 4, 8, 4), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            Grid.SetColumn(h, i); head.Children.Add(h);
        }
        DlgUi.Compact(list);
        list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Row>((r, _) => RowView(r));
        var tbl = new DockPanel { LastChildFill = true };
        var hb = new Avalonia.Controls.Border { Background = DlgUi.Head, Padding = new Thickness(8, 0, 8, 0), Child = head };
        DockPanel.SetDock(hb, Dock.Top);
        tbl.Children.Add(hb); tbl.Children.Add(list);
        root.Children.Add(info);   // mô tả + trạng thái ở dưới, bảng thêm cuối để lấp phần giữa
        root.Children.Add(new Avalonia.Controls.Border
        {
            Child = tbl, Margin = new Thickness(0, 8, 0, 0),
            BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1),
        });

        var ok = DlgUi.Btn("Chạy lệnh", accent: true);   // Enter ở đâu cũng chạy ô chọn
        ok.Name = "ok"; ok.MinWidth = 110;
        var cancel = DlgUi.Btn("Đóng", cancel: true);
        cancel.Name = "cancel";
        ok.Click += (_, _) => Run();
        cancel.Click += (_, _) => Close();

        Content = DlgUi.Shell(root, DlgUi.Bar(ok, cancel));
        DlgUi.Resizable(this, 970, 560, 760, 400);

        // IndexOf gives -1 for an unknown group and Max turns that into 0 (all groups); a null
        // group finds the leading null at 0.
        groups.SelectedIndex = Math.Max(0, keys.IndexOf(group));
        // These handlers are attached after the initial SelectedIndex, so that selection does not
        // trigger Fill; the explicit Fill below does the first build.
        groups.SelectionChanged += (_, _) => Fill();
        filter.TextChanging += (_, _) => Fill();
        // The setting is written before Fill, so the rebuilt rows are computed after the change.
        on.Click += (_, _) => { VnLisp.Set(on.IsChecked == true); Fill(); };
        list.DoubleTapped += (_, _) => { if (list.SelectedItem != null) Run(); };
        // Enter is marked handled once the command runs, so it goes no further up the tree.
        list.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter && list.SelectedItem != null) { Run(); e.Handled = true; } };
        Fill();
        Opened += (_, _) => filter.Focus();
    }

    static TextBlock Cell(string text, int col, bool tip = false)
    {
        // Row properties are nullable, so a null becomes an empty cell.
        text ??= "";
        var t = new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
        // The tooltip carries the full text that trimming may hide; empty cells get none.
        if (tip && text.Length > 0) Avalonia.Controls.ToolTip.SetTip(t, text);
        Grid.SetColumn(t, col);
        return t;
    }
    /// <summary>Một dòng — lưới tĩnh đầy đủ, ô cắt gọn khi hẹp (Phím tắt/Việc/Trạng thái có tooltip).</summary>
    static Avalonia.Controls.Control RowView(Row r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        // A null row still gets an empty grid with the same columns.
        if (r == null) return g;
        g.Children.Add(Cell(r.Key, 0, tip: true));
        g.Children.Add(Cell(r.Cmd, 1));
        g.Children.Add(Cell(r.Desc, 2, tip: true));
        g.Children.Add(Cell(r.State, 3, tip: true));
        return g;
    }
    void Run()
    {
        if (list.SelectedItem is not Row r) return;
        // Takes the first pair's value; a row whose pairs have several distinct values showed this
        // same value with "…" in the Cmd column.
        Result = r.Item.Pairs.First().Value;   // lệnh mặc định của dòng
        DialogResult = true;
    }

    /// <summary>Trạng thái của một dòng so với phím SpeedCAD — để anh tra.</summary>
    internal static string StateOf(VnLisp.Item it)
    {
        // Keeps pairs where the key's alias differs, ignoring case, from the value's alias; a
        // value with no alias is compared as itself.
        var rows = it.Pairs.Where(p => !string.Equals(EditController.Alias(p.Key),
            EditController.Alias(p.Value) ?? p.Value, StringComparison.OrdinalIgnoreCase)).ToList();
        // With no differing pair, the row is reported as usable.
        if (rows.Count == 0) return Lang.T("dùng được");
        // Only the first differing pair is named, with "?" when its key has no alias; for example
        // "UI:PANELPROPS" loses its prefix and is then shown as PROPERTIES.
        var b = EditController.Alias(rows[0].Key) ?? "?";
        if (b.StartsWith("UI:", StringComparison.Ordinal)) b = b[3..];
        if (b == "PANELPROPS") b = "PROPERTIES";
        return Lang.T("đang là") + " " + b + " — " + Lang.T("bật PHIMTATVN");
    }

    void Fill()
    {
        // An out-of-range index, such as -1 with nothing selected, falls back to null, meaning all
        // groups.
        string? g = groups.SelectedIndex >= 0 && groups.SelectedIndex < keys.Count ? keys[groups.SelectedIndex] : null;
        // The query is folded the same way as the text it is searched in, so typing "duong"
        // matches "Đường".
        string q = Ascii(filter.Text ?? "").Trim();
        var fendafen = new List<Row>();
        foreach (var it in VnLisp.Items.Where(i => g == null || i.Group == g))
        {
            var desc = Lang.T(it.Desc);
            // The searched text joins the shown key, command, raw description and translated
            // description.
            if (q.Length > 0 && Ascii(it.Shown + " " + it.Cmd + " " + it.Desc + " " + desc)
                    .IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            fendafen.Add(new Row { Key = it.Shown,
                Cmd = it.Pairs.Select(p => p.Value).Distinct().Count() > 1 ? it.Pairs.First().Value + "…" : it.Pairs.First().Value,
                Desc = desc, Group = it.Group, State = StateOf(it), Item = it });
        }
        rows = fendafen; list.ItemsSource = fendafen;
        // Counts the rows whose State is not the translated usable text, which is the same string
        // StateOf returns in that case.
        int moi = fendafen.Count(r => r.State != Lang.T("dùng được"));
        info.Text = Lang.T("Mục") + ": " + fendafen.Count + (moi > 0 ? " — " + moi + " " +
            Lang.T("mục có tên trùng lệnh Lorlefen / AutoCAD: đánh dấu ô trên (PHIMTATVN) để dùng tên theo bảng") : "") + ". "
            + Lang.T("Nháy đúp để chạy lệnh. Tệp .fas / .VLX gốc của SpeedCAD không chạy trong Lorlefen — các lệnh này là bản Lorlefen viết lại.");
    }

    static string Ascii(string s)
    {
        // FormD splits letters from their diacritics, and the loop drops the non-spacing marks;
        // đ/Đ have no decomposition, so they are mapped by hand, for example "Đường" becomes
        // "Duong".
        var d = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var ch in d) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
            != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(ch == 'đ' ? 'd' : ch == 'Đ' ? 'D' : ch);
        return sb.ToString();
    }

    /// <summary>Kiểm tra cảm giác.</summary>
    public List<Row> TestRows() => rows;
    /// <summary>
    /// Sets the text and refills directly, without waiting for an input event.
    /// </summary>
    public void TestFilter(string s) { filter.Text = s ?? ""; Fill(); }
    /// <summary>
    /// Follows the checkbox click path: update the box, write the setting, refill.
    /// </summary>
    public void TestToggle(bool v) { on.IsChecked = v; VnLisp.Set(v); Fill(); }
    /// <summary>
    /// Checks the index against the current rows and returns false when it is out of range.
    /// </summary>
    public bool TestSelect(int i) { if (i < 0 || i >= rows.Count) return false; list.SelectedIndex = i; return true; }
    public string? TestRun() { Run(); return Result; }

    public sealed class Row
    {
        /// <summary>
        /// The source item is kept, so Run can read its pairs.
        /// </summary>
        internal VnLisp.Item Item;
        public string? Key { get; set; }
        public string? Cmd { get; set; }
        public string? Desc { get; set; }
        public string? Group { get; set; }
        public string? State { get; set; }
    }
}
