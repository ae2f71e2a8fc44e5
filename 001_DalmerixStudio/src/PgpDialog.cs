/*
 * Builds a modal dialog in code that lets the user pick an alias (.pgp) file and tick aliases to
 * import, then returns the ticked ones as alias/command pairs. The constructor reads the default
 * pgp text once, lists the user files that were found, and loads the preset file or the first
 * found file. SetFile and the file box's selection handler both end in Load, which rebuilds the
 * rows and the items list from AliasStore.Compare. The filling flag stops the selection handler
 * from loading a second time while SetFile changes the selection. Accept reads the checkboxes when
 * OK is pressed, and the Test members drive the same paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Nhập tên tắt (ALIAS) từ tệp ACAD.PGP vào Lorlefen. Mỗi tên tắt trong tệp được so với tệp gốc
/// acad.pgp của AutoCAD (nếu tìm thấy) để đề nghị những mục nên nhập; người dùng chọn các mục
/// cần nhập. Hộp thoại dựng thuần code.
/// </summary>
public sealed class PgpDialog : AvaDialog
{
    private readonly ComboBox files;
    private readonly StackPanel rows;
    private readonly TextBlock info;
    /// <summary>
    /// Pairs each row's checkbox with its compared item in display order; Load rebuilds it, and
    /// Accept and the test members read it.
    /// </summary>
    private readonly List<Tuple<CheckBox, AliasStore.PgpItem>> items =
        new List<Tuple<CheckBox, AliasStore.PgpItem>>();
    /// <summary>
    /// Set only by the OK handler, so it stays null when the dialog is cancelled or closed.
    /// </summary>
    private List<KeyValuePair<string, string>> result;
    /// <summary>
    /// Null when no default file is found or it cannot be read; Load then compares against null and
    /// adds an explanation to the info line.
    /// </summary>
    private readonly string defaultText;
    private List<string> paths = new List<string>();
    /// <summary>
    /// True only while SetFile changes SelectedIndex, so the SelectionChanged handler returns early
    /// instead of loading the same file again.
    /// </summary>
    private bool filling;
    /// <summary>
    /// Shared column widths for every Row grid, so the header and data rows line up: 30 for the
    /// checkbox, then alias, command and note.
    /// </summary>
    const string Cols = "30,90,170,380";

    public static List<KeyValuePair<string, string>> Ask(Window owner)
    {
        var d = new PgpDialog();
        // Returns the chosen pairs only when the modal result is true; any other outcome gives
        // null.
        return Dlg.ShowModal(d, owner) == true ? d.result : null;
    }

    internal PgpDialog(string presetFile = null)
    {
        files = new ComboBox { Width = 520 };
        rows = new StackPanel();
        info = new TextBlock { Foreground = DlgUi.Dim, Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 660, HorizontalAlignment = HorizontalAlignment.Left };

        Title = Lang.T("Nhập tên tắt từ acad.pgp");
        files.Name = "files"; rows.Name = "list"; info.Name = "info";
        files.ItemTemplate = new FuncDataTemplate<string>((s, _) =>
            new TextBlock { Text = s, TextTrimming = TextTrimming.PathSegmentEllipsis });

        var dp = AliasStore.FindDefaultPgp();
        // A read failure is swallowed so the dialog still opens, just without the default file to
        // compare against.
        try { defaultText = dp != null ? System.IO.File.ReadAllText(dp) : null; }
        catch { defaultText = null; }

        var body = new DockPanel { LastChildFill = true };
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(info, Dock.Top);
        var flab = DlgUi.Label("Tệp:"); flab.Margin = new Thickness(0, 0, 6, 0);
        top.Children.Add(flab);
        paths = AliasStore.FindUserPgp().ToList();
        files.ItemsSource = paths;
        top.Children.Add(files);
        var pick = DlgUi.Btn("Chọn tệp…", false, false);
        pick.Name = "pick";
        pick.Click += (_, _) =>
        {
            var f = new FilePick { Title = Lang.T("Tệp tên tắt AutoCAD"),
                Filter = Lang.T("Tên tắt AutoCAD (*.pgp)|*.pgp|Tất cả|*.*") };
            if (Dlg.PickOpen(f, this)) SetFile(f.FileName);
        };
        top.Children.Add(pick);

        body.Children.Add(top);
        body.Children.Add(info);
        var head = Row(null, Lang.T("Tên tắt"), Lang.T("Lệnh AutoCAD"), Lang.T("Trong Lorlefen"));
        head.Margin = new Thickness(0, 8, 0, 2);
        foreach (var t in head.Children.OfType<TextBlock>()) t.FontWeight = FontWeight.SemiBold;
        DockPanel.SetDock(head, Dock.Top);
        body.Children.Add(head);
        var mark = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var mall = DlgUi.Btn("Chọn mọi mục đề nghị", false, false);
        mall.Name = "all"; mall.Margin = new Thickness(0);
        // Resets every box to its own suggestion, so it also unchecks rows that are not suggested.
        mall.Click += (_, _) => { foreach (var it in items) it.Item1.IsChecked = it.Item2.Suggest; };
        var mnone = DlgUi.Btn("Bỏ chọn hết", false, false);
        mnone.Name = "none";
        mnone.Click += (_, _) => { foreach (var it in items) it.Item1.IsChecked = false; };
        mark.Children.Add(mall);
        mark.Children.Add(mnone);
        DockPanel.SetDock(mark, Dock.Bottom);
        body.Children.Add(mark);
        var sc = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        body.Children.Add(new Border { Child = sc, BorderBrush = DlgUi.Frame,
            BorderThickness = new Thickness(0, 1, 0, 1) });

        var ok = DlgUi.Btn("Nhập mục đã chọn", true, false); ok.Name = "ok"; ok.MinWidth = 140;
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        // Accept runs before DialogResult is set, so result already holds the checked pairs when
        // Ask reads it.
        ok.Click += (_, _) => { result = Accept(); DialogResult = true; };
        cancel.Click += (_, _) => Close();

        Content = DlgUi.Shell(body, DlgUi.Bar(ok, cancel));
        DlgUi.Resizable(this, 710, 570, 700, 360);
        // Attached after the list is filled; selections made by SetFile are skipped through the
        // filling flag.
        files.SelectionChanged += (_, _) =>
        {
            if (filling) return;
            var f = files.SelectedItem as string;
            if (f == null) return;
            ToolTip.SetTip(files, f);
            Load(f);
        };

        // demo/test: bắt đầu từ đúng tệp truyền vào (dù có trên máy hay không)
        var start = presetFile ?? (paths.Count > 0 ? paths[0] : null);
        if (start != null) SetFile(start);
        else info.Text = Lang.T("Không thấy acad.pgp của AutoCAD trên máy này — bấm Chọn tệp…");
    }

    /// <summary>Đặt tệp trong ô chọn rồi nạp. Tệp ngoài danh sách (tự chọn qua hộp thoại) được
    /// thêm vào đầu danh sách.</summary>
    void SetFile(string f)
    {
        filling = true;
        try
        {
            // Matching ignores case, so a differently cased path selects the existing entry
            // instead of adding a duplicate.
            var i = paths.FindIndex(p => string.Equals(p, f, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                // A new list is built and assigned, so ItemsSource receives a different object
                // while the previous list is left as it was.
                paths = new List<string>(paths);
                paths.Insert(0, f);
                files.ItemsSource = paths;
                i = 0;
            }
            files.SelectedIndex = i;
        }
        finally { filling = false; }
        // Done here because the selection handler was suppressed while filling was set.
        ToolTip.SetTip(files, f);
        Load(f);
    }

    /// <summary>Một dòng trong PgpDialog: cột 0 là ô chọn, rồi tên tắt, lệnh AutoCAD và ghi chú.
    /// chk = null là dòng tiêu đề, cột 0 để trống.</summary>
    static Grid Row(Control chk, string a, string c, string note)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Margin = new Thickness(0, 1, 0, 1) };
        // The header passes null, so column 0 stays empty and the text columns still start at
        // column 1.
        if (chk != null) g.Children.Add(chk);
        var t1 = new TextBlock { Text = a, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
        var t2 = new TextBlock { Text = c, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
        var t3 = new TextBlock { Text = note, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = DlgUi.Dim };
        // The tooltip shows the full note when the trimmed cell cuts it off; empty notes get none.
        if (!string.IsNullOrEmpty(note)) ToolTip.SetTip(t3, note);
        Grid.SetColumn(t1, 1); Grid.SetColumn(t2, 2); Grid.SetColumn(t3, 3);
        g.Children.Add(t1);
        g.Children.Add(t2);
        g.Children.Add(t3);
        return g;
    }

    internal void Load(string file)
    {
        // Both are cleared before reading, so a failed read leaves no rows and Accept returns
        // nothing from the previous file.
        rows.Children.Clear();
        items.Clear();
        string text;
        try { text = System.IO.File.ReadAllText(file); }
        catch (Exception ex) { info.Text = Lang.T("Không đọc được tệp") + ": " + ex.Message; return; }
        var all = AliasStore.Compare(text, defaultText);
        // Rows are sorted with suggested items first, then the other importable ones, then the
        // rest, each group by alias. Example: suggested "L", importable "A", non-importable "B"
        // display as L, A, B.
        foreach (var x in all.OrderByDescending(x => x.Suggest).ThenByDescending(x => x.CanImport)
            .ThenBy(x => x.Alias))
        {
            // Each box starts checked when the item is suggested and is disabled when the item
            // cannot be imported; Tag holds the alias.
            var cb = new CheckBox { IsChecked = x.Suggest, IsEnabled = x.CanImport,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
                MinHeight = 22, Padding = new Thickness(0), Tag = x.Alias };
            // A null note becomes an empty string before it is translated.
            rows.Children.Add(Row(cb, x.Alias, x.Command, Lang.T(x.Note ?? "")));
            items.Add(Tuple.Create(cb, x));
        }
        // Both counts cover every compared item. Example: 12 aliases, 9 importable and 4 suggested
        // give "…: 12 — … 9, … 4".
        int importable = all.Count(x => x.CanImport), suggested = all.Count(x => x.Suggest);
        info.Text = Lang.T("Tên tắt trong tệp") + ": " + all.Count + " — " + Lang.T("có thể nhập") + " "
            + importable + ", " + Lang.T("đề nghị") + " " + suggested
            + (defaultText == null ? " (" + Lang.T("không thấy acad.pgp mặc định của AutoCAD để so — chỉ đề nghị tên tắt mới; tên tắt Lorlefen đang dùng việc khác thì tự chọn") + ")" : "");
    }

    private List<KeyValuePair<string, string>> Accept()
    {
        // Only boxes that are explicitly checked count (IsChecked == true); the pairs keep display
        // order.
        return items.Where(it => it.Item1.IsChecked == true)
            .Select(it => new KeyValuePair<string, string>(it.Item2.Alias, it.Item2.Command)).ToList();
    }

    /// <summary>Test: đường dẫn trong ô chọn (kèm nạp như khi người dùng chọn).</summary>
    public void TestSetFile(string file) => SetFile(file);

    /// <summary>Test: (tên tắt, được chọn, được bật) theo thứ tự hiển thị.</summary>
    public List<Tuple<string, bool, bool>> TestItems() => items
        .Select(it => Tuple.Create(it.Item2.Alias, it.Item1.IsChecked == true, it.Item1.IsEnabled)).ToList();

    public bool TestCheck(string alias, bool on)
    {
        // Case-insensitive lookup; an unknown or disabled alias returns false and changes nothing,
        // as a user cannot toggle a disabled box.
        var it = items.FirstOrDefault(x => string.Equals(x.Item2.Alias, alias, StringComparison.OrdinalIgnoreCase));
        if (it == null || !it.Item1.IsEnabled) return false;
        it.Item1.IsChecked = on;
        return true;
    }

    /// <summary>
    /// Gives the same list that OK would store in result, without closing the dialog.
    /// </summary>
    public List<KeyValuePair<string, string>> TestAccept() => Accept();
    public string TestInfo => info.Text;
}
