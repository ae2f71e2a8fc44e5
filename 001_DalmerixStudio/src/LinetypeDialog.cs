/*
 * A dialog that lists the drawing's linetypes, with ByLayer and ByBlock always first, and lets the
 * user load standard linetypes not yet in the drawing, make one current, delete one, and edit
 * LTSCALE and CELTSCALE. Each action goes through the editor helpers (ScriptCmds, LinetypeLib,
 * RunFn, SetLtScale) and then calls Fill. Fill rebuilds the whole list from the document header
 * and linetype table, keeping the selection by name. Done holds the last action's message, and the
 * Test members drive the same paths as the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using ACadSharp;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Hộp thoại KIỂU ĐƯỜNG thật (LINETYPE): liệt kê những cái trong bản vẽ, nạp thêm cái
/// chuẩn (như acadiso.lin), đặt cái hiện hành (★ — CurrentLinetype) hoặc xóa, và LTSCALE /
/// CELTSCALE.</summary>
public sealed class LinetypeDialog : AvaDialog
{
    /// <summary>
    /// The empty first label sits over the star column, and the three entries match the three
    /// columns in Cols.
    /// </summary>
    private static readonly string[] Heads = { "", "Kiểu đường", "Mô tả" };
    /// <summary>
    /// The header grid and every row built by ItemOf share this spec so they line up: a 24 px star
    /// column, a 170 px name column, and the rest for the description.
    /// </summary>
    private const string Cols = "24,170,*";
    /// <summary>
    /// Joins name and description in each item of the load picker.
    /// </summary>
    private const string Sep = "   —   ";

    private readonly ScriptCtx c;
    private readonly ListBox list;
    private readonly TextBox lts, cel;
    private readonly TextBlock info;

    /// <summary>Thông báo lần thao tác cuối, cho test tự động.</summary>
    public string Done { get; private set; }

    /// <summary>
    /// Evaluated on every access rather than stored, so each use reads c.Doc afresh.
    /// </summary>
    private CadDocument Doc => c.Doc;

    public LinetypeDialog(ScriptCtx ctx)
    {
        c = ctx;
        Title = Lang.T("Kiểu đường (LINETYPE)");
        DlgUi.Resizable(this, 640, 460, 560, 340);

        list = new ListBox { MinHeight = 120 };
        lts = DlgUi.Box("", 90);
        cel = DlgUi.Box("", 90);
        info = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 6, 10, 0) };

        // These names let automated tests find the controls.
        list.Name = "list"; lts.Name = "ltscale"; cel.Name = "celtscale";

        var load = DlgUi.Btn("Nạp…");
        load.Name = "load"; load.Click += (_, _) => LoadMore();
        var cur = DlgUi.Btn("Đặt hiện hành");
        cur.Name = "current";
        cur.Click += (_, _) =>
        {
            // Without a selected row the button does nothing.
            var r = Sel; if (r == null) return;
            ScriptCmds.SetCurrentLinetype(c.Ed, r.Name);
            Done = "Kiểu đường hiện hành: " + r.Name;
            // Fill rewrites info.Text with the linetype count, so the message is set after Fill or
            // it would be lost.
            Fill(); info.Text = Lang.T(Done);
        };
        var del = DlgUi.Btn("Xóa");
        del.Name = "delete";
        del.Click += (_, _) =>
        {
            var r = Sel; if (r == null) return;
            // A non-null return from Delete is shown in place of the success text.
            var msg = LinetypeLib.Delete(c.Ed, r.Name);
            Done = msg ?? "Đã xóa kiểu đường " + r.Name;
            Fill(); info.Text = Lang.T(Done);
        };
        var apply = DlgUi.Btn("Áp dụng tỉ lệ", true);
        apply.Name = "apply"; apply.Click += (_, _) => Scales();
        var close = DlgUi.Btn("Đóng", cancel: true);
        close.Name = "cancel"; close.Click += (_, _) => Close();

        // bảng: tiêu đề + danh sách chọn 1
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        // Adds one header cell per entry in Heads, in the matching grid column.
        for (int i = 0; i < Heads.Length; i++)
        {
            var h = new TextBlock
            {
                Text = Lang.T(Heads[i]), FontSize = 12, Foreground = DlgUi.Dim,
                Margin = new Thickness(0, 4, 4, 4),
            };
            Grid.SetColumn(h, i);
            head.Children.Add(h);
        }
        var headBar = new Border { Background = DlgUi.Head, Padding = new Thickness(6, 0, 6, 0), Child = head };
        DockPanel.SetDock(headBar, Dock.Top);
        // LastChildFill lets the list take all space below the header bar docked on top.
        var grid = new DockPanel { LastChildFill = true };
        grid.Children.Add(headBar);
        grid.Children.Add(list);

        var scales = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var ls = new TextBlock { Text = Lang.T("Tỉ lệ chung (LTSCALE)"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
        var cs = new TextBlock { Text = Lang.T("Tỉ lệ đối tượng mới (CELTSCALE)"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 3, 8, 3) };
        lts.VerticalAlignment = VerticalAlignment.Center;
        cel.VerticalAlignment = VerticalAlignment.Center;
        scales.Children.Add(ls); scales.Children.Add(lts); scales.Children.Add(cs); scales.Children.Add(cel);
        info.Margin = new Thickness(0, 6, 0, 0);
        var foot = new StackPanel();
        foot.Children.Add(scales);
        foot.Children.Add(info);
        // The footer is added to body before the bordered list, so it docks at the bottom and the
        // list fills the rest.
        DockPanel.SetDock(foot, Dock.Bottom);

        var body = new DockPanel { LastChildFill = true };
        body.Children.Add(foot);
        body.Children.Add(new Border { Child = grid, BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1) });

        Content = DlgUi.Shell(body, DlgUi.BarLR(new[] { load, cur, del }, apply, close));
        Fill();
    }

    /// <summary>
    /// Recovers the row from the item's Tag; null when nothing is selected.
    /// </summary>
    private LtRow Sel => (list.SelectedItem as ListBoxItem)?.Tag as LtRow;

    /// <summary>Hàng kiểu đường cho bản vẽ (★ đánh dấu cái hiện hành của bản vẽ).</summary>
    private sealed class LtRow { public string Name, Desc, Cur; }

    /// <summary>Chọn một hàng theo tên (tự động hóa).</summary>
    public bool TestSelect(string name)
    {
        // Matches case-insensitively and selects the first hit; with no match the selection stays
        // as it was and false is returned.
        foreach (var it in list.Items.OfType<ListBoxItem>())
        {
            if ((it.Tag as LtRow)?.Name.Equals(name, StringComparison.OrdinalIgnoreCase) == true)
            { list.SelectedItem = it; return true; }
        }
        return false;
    }

    /// <summary>Tên kiểu đường đang chọn (nút del/current sẽ tác động lên nó).</summary>
    public string TestSelected => Sel?.Name;

    /// <summary>Các tên kiểu đường đang hiện trong bảng.</summary>
    public List<string> TestNames => list.Items.OfType<ListBoxItem>()
        .Select(it => it.Tag as LtRow).Where(r => r != null).Select(r => r.Name).ToList();

    /// <summary>Nạp tên kiểu đường — đi thẳng qua <see cref="LinetypeLib.Load"/> + Fill như nút "Nạp…" (tự động hóa).</summary>
    public void TestLoad(params string[] names) => LoadNames(names.ToList());

    /// <summary>
    /// Builds one row: the star in column 0 (the default), the name in 1 and the description in 2,
    /// with the LtRow kept in Tag for Sel and the tests.
    /// </summary>
    private ListBoxItem ItemOf(LtRow r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        var mark = new TextBlock { Text = r.Cur, VerticalAlignment = VerticalAlignment.Center };
        var nm = new TextBlock { Text = r.Name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        // A null description shows as empty text.
        var desc = new TextBlock { Text = r.Desc ?? "", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(nm, 1); Grid.SetColumn(desc, 2);
        g.Children.Add(mark); g.Children.Add(nm); g.Children.Add(desc);
        return new ListBoxItem
        {
            Content = g, Tag = r, Padding = new Thickness(6, 2, 6, 2),
            MinHeight = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
    }

    private void Fill()
    {
        // A null current name becomes empty, so no row gets the star.
        string cur = Doc.Header.CurrentLineTypeName ?? "";
        // Captured before the list is cleared, because clearing drops the selection; it is
        // restored by name below.
        var sel = Sel;
        ListBoxItem selItem = null;
        var rows = new List<LtRow>();
        // ByLayer / ByBlock luôn liệt kê đầu tiên, không lặp lại từ bảng
        foreach (var syn in new[] { "ByLayer", "ByBlock" })
            rows.Add(new LtRow { Name = syn, Desc = "", Cur = cur.Equals(syn, StringComparison.OrdinalIgnoreCase) ? "★" : "" });
        // Table entries named ByLayer or ByBlock are skipped so the fixed rows are not doubled,
        // and the rest are sorted by name ignoring case; e.g. DASHED, ByLayer, Continuous yields
        // ByLayer, ByBlock, Continuous, DASHED.
        foreach (LineType lt in Doc.LineTypes.Where(
                     x => !x.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                      && !x.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                 .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            rows.Add(new LtRow
            {
                Name = lt.Name,
                Desc = lt.Description,
                Cur = lt.Name.Equals(cur, StringComparison.OrdinalIgnoreCase) ? "★" : "",
            });
        }
        list.Items.Clear();
        foreach (var r in rows)
        {
            var it = ItemOf(r);
            list.Items.Add(it);
            if (sel != null && r.Name.Equals(sel.Name, StringComparison.OrdinalIgnoreCase))
                selItem = it;
        }
        // If the previously selected name no longer exists, as after a delete, the list is left
        // with no selection.
        if (selItem != null) list.SelectedItem = selItem;
        lts.Text = DlgUi3.F(Doc.Header.LineTypeScale);
        cel.Text = DlgUi3.F(Doc.Header.CurrentEntityLinetypeScale);
        // Counts every table entry, including any ByLayer or ByBlock entries folded into the two
        // fixed rows.
        info.Text = $"{Doc.LineTypes.Count()}" + Lang.T(" kiểu đường đã nạp (★ = hiện hành cho đối tượng mới).");
    }

    private void LoadMore()
    {
        // Existing names in a case-insensitive set, so only library linetypes absent from the
        // drawing are offered.
        var have = new HashSet<string>(Doc.LineTypes.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        var miss = LinetypeLib.All.Where(x => !have.Contains(x.Name)).ToList();

        // Allows multiple selection; the name "list" lets automation find the picker inside this
        // child dialog.
        var pick = new ListBox { Height = 320, SelectionMode = SelectionMode.Multiple, Margin = new Thickness(10), Name = "list" };
        foreach (var d in miss)
            pick.Items.Add(new ListBoxItem { Content = d.Name + Sep + d.Desc, Tag = d.Name, Padding = new Thickness(6, 2, 6, 2), MinHeight = 0 });
        var ok = DlgUi.Btn("Nạp", true);
        ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", cancel: true);
        cancel.Name = "cancel";
        var all = DlgUi.Btn("Chọn hết");
        all.Name = "all";
        all.Click += (_, _) => pick.SelectAll();

        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = Lang.T("Kiểu đường chuẩn (như acadiso.lin) chưa có trong bản vẽ — chọn nhiều bằng Ctrl / Shift:"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 10, 10, 0),
        });
        sp.Children.Add(pick);
        sp.Children.Add(DlgUi.Bar(all, ok, cancel));
        var dlg = new AvaDialog { Title = Lang.T("Nạp kiểu đường"), Content = sp, Width = 560, SizeToContent = SizeToContent.Height };

        // Stays null unless OK is pressed, so Cancel or closing the window loads nothing.
        List<string> names = null;
        ok.Click += (_, _) =>
        {
            // The chosen names are collected from each selected item's string Tag before the
            // dialog result is set.
            names = new List<string>();
            if (pick.SelectedItems is { } sel)
                foreach (ListBoxItem it in sel.OfType<ListBoxItem>())
                    if (it.Tag is string s) names.Add(s);
            dlg.DialogResult = true;
        };
        cancel.Click += (_, _) => dlg.Close();
        // Needs both a true result and a collected list before anything is loaded.
        if (Dlg.ShowModal(dlg, this) != true || names == null) return;
        LoadNames(names);
    }

    private void LoadNames(List<string> names)
    {
        // n is the count reported in Done; an empty selection still reaches here and refreshes the
        // list.
        int n = LinetypeLib.Load(c.Ed, names);
        Done = $"Đã nạp {n} kiểu đường";
        Fill(); info.Text = Lang.T(Done);
    }

    private void Scales()
    {
        // Both fields must parse and be positive, otherwise neither scale changes; e.g. "0" or
        // "abc" only shows the message.
        if (!DlgUi3.Num(lts, out double vl) || !DlgUi3.Num(cel, out double vc) || vl <= 0 || vc <= 0)
        { info.Text = Lang.T("Tỉ lệ phải > 0"); return; }
        // Written only when it differs by more than 1e-12, so re-applying the shown values changes
        // nothing.
        if (Math.Abs(vl - Doc.Header.LineTypeScale) > 1e-12) c.C.SetLtScale(vl);
        // The old value and document are captured first so the undo lambda restores this exact
        // value on this document.
        double old = Doc.Header.CurrentEntityLinetypeScale;
        var doc = Doc;
        if (Math.Abs(vc - old) > 1e-12)
            c.Ed.RunFn("CELTSCALE", () => doc.Header.CurrentEntityLinetypeScale = vc,
                       () => doc.Header.CurrentEntityLinetypeScale = old);
        Done = $"LTSCALE = {DlgUi3.F(vl)}, CELTSCALE = {DlgUi3.F(vc)}";
        // The message is shown unlocalized and after Fill, which would otherwise overwrite it.
        Fill(); info.Text = Done;
    }
}
