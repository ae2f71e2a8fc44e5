/*
 * Searches text-bearing entities for a pattern, lists each match, and can zoom to, select, or
 * rewrite matches. DoFind rebuilds hits and rows from ScriptCmds.TextHits filtered by the regex
 * from Rx. The list binds to rows, and ZoomTo and single replace read the Hit of the selected Row.
 * Replacements go through ScriptCmds.ReplaceAll, then DoFind reruns so the list shows the changed
 * text, while Replaced keeps a running total.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>
/// Lenh FIND trong Acad: tim chu trong text/mtext/thuoc tinh/chu ghi de/o bang,
/// tra cac cho co, double-click de phong toi va chon, thay the tai cho.
/// </summary>
public sealed class FindDialog : AvaDialog
{
    readonly ScriptCtx c;
    readonly TextBox what;
    readonly TextBox repl;
    readonly CheckBox mcase;
    readonly CheckBox whole;
    readonly CheckBox inSel;
    readonly ListBox list;
    readonly TextBlock info;
    List<ScriptCmds.TextHit> hits = new();
    List<Row> rows = new();
    /// <summary>
    /// Snapshot of the editor selection taken at open and never refreshed, so selecting results or
    /// zooming does not change the scope of "in selection".
    /// </summary>
    readonly List<Entity> sel0;
    /// <summary>
    /// Shared by the header and every row grid so the two columns line up.
    /// </summary>
    const string Cols = "200,*";

    /// <summary>
    /// Sum of the counts returned by ReplaceAll over every replace click while the dialog was open.
    /// </summary>
    public int Replaced { get; private set; }

    public FindDialog(ScriptCtx ctx)
    {
        c = ctx;
        sel0 = c.Ed.Selection.ToList();
        Title = Lang.T("Tìm và thay chữ (FIND)");
        Width = 640; Height = 520; MinWidth = 480; MinHeight = 360;
        what = DlgUi.Box(""); repl = DlgUi.Box("");
        mcase = new CheckBox { Content = Lang.T("Phân biệt hoa thường"), Margin = new Avalonia.Thickness(0, 6, 12, 0) };
        whole = new CheckBox { Content = Lang.T("Chỉ cả từ"), Margin = new Avalonia.Thickness(0, 6, 12, 0) };
        inSel = new CheckBox { Content = Lang.T("Chỉ trong tập chọn"), Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        what.Name = "what"; repl.Name = "repl"; mcase.Name = "matchcase"; whole.Name = "whole"; inSel.Name = "insel";
        list = new ListBox(); list.Name = "list";
        // With nothing selected at open, the option starts unchecked and cannot be turned on.
        inSel.IsEnabled = sel0.Count > 0; inSel.IsChecked = sel0.Count > 0;
        info = Util2Ui.Info();
        info.Name = "info";
        list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Row>((r, _) => RowView(r), false);
        list.DoubleTapped += (_, _) => ZoomTo();

        var find = DlgUi.Btn("Tìm", true); find.Name = "find"; find.Click += (_, _) => DoFind();
        var zoom = DlgUi.Btn("Phóng tới"); zoom.Name = "zoom"; zoom.Click += (_, _) => ZoomTo();
        var rep = DlgUi.Btn("Thay thế"); rep.Name = "replace"; rep.Click += (_, _) => DoReplace(false);
        var repAll = DlgUi.Btn("Thay hết"); repAll.Name = "replaceall"; repAll.Click += (_, _) => DoReplace(true);
        var selAll = DlgUi.Btn("Chọn hết kết quả"); selAll.Name = "selectall";
        selAll.Click += (_, _) =>
        {
            // Distinct so an entity that produced several hits is selected only once.
            var es = hits.Select(h => h.E).Distinct().ToList();
            c.SetSelection(es);
            info.Text = Lang.T("Đã chọn ") + es.Count + Lang.T(" đối tượng.");
        };
        var close = DlgUi.Btn("Đóng", false, true); close.Name = "cancel"; close.Click += (_, _) => Close();

        var form = new StackPanel();
        form.Children.Add(DlgUi.Lbl("Tìm chữ:"));
        form.Children.Add(what);
        form.Children.Add(DlgUi.Lbl("Thay bằng:"));
        form.Children.Add(repl);
        var opts = new WrapPanel();
        opts.Children.Add(mcase); opts.Children.Add(whole); opts.Children.Add(inSel);
        form.Children.Add(opts);
        var bot = new StackPanel();
        bot.Children.Add(info);

        var dock = new DockPanel();
        DockPanel.SetDock(form, Dock.Top);
        DockPanel.SetDock(bot, Dock.Bottom);
        dock.Children.Add(form);
        dock.Children.Add(bot);

        // cot nguon rong 200, noi dung chiem phan con lai
        var res = Util2Ui.Table(Util2Ui.Head(Cols, "Nguồn", "Nội dung"), list, new Avalonia.Thickness(0, 8, 0, 0));
        dock.Children.Add(res);

        Content = DlgUi.Shell(dock,
            DlgUi.BarLR(new[] { find, zoom, rep, repAll, selAll }, close));
        // Raises the minimum set earlier from 480 to 640, and widens the window if it is narrower.
        MinWidth = 640;
        if (Width < MinWidth) Width = MinWidth;
        DlgUi.Cap(this, 1200, 800);
        Opened += (_, _) => what.Focus();
        info.Text = Lang.T("Tìm trong TEXT, MTEXT, thuộc tính block, chữ ghi đè kích thước, ô bảng.");
    }

    static Control RowView(Row r)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        if (r is null) return g;
        g.Children.Add(Util2Ui.Cell(Lang.T(r.Where), 0, true));
        g.Children.Add(Util2Ui.Cell(r.Text, 1, false, true));
        return g;
    }

    /// <summary>
    /// Hooks for tests to read rows and drive the list selection.
    /// </summary>
    public int TestCount => rows.Count;
    public void TestSelect(int i) { list.SelectedIndex = i; }
    public string? TestRow(int i) => i >= 0 && i < rows.Count ? rows[i].Where + " | " + rows[i].Text : null;

    System.Text.RegularExpressions.Regex Rx() =>
        ScriptCmds.FindRx(what.Text ?? "", mcase.IsChecked == true, whole.IsChecked == true);

    /// <summary>
    /// Null means no restriction for TextHits; when checked, only snapshot entities still belonging
    /// to the current document are searched.
    /// </summary>
    IEnumerable<Entity>? PoolOf() =>
        inSel.IsChecked == true ? sel0.Where(e => ReferenceEquals(e.Document, c.Doc)) : null;

    void DoFind()
    {
        var w = what.Text ?? "";
        if (w.Length == 0) { info.Text = Lang.T("Gõ chữ cần tìm."); return; }
        var rx = Rx();
        // Text is read through Get at find time, so a later edit is only seen after another
        // DoFind.
        hits = ScriptCmds.TextHits(c.Ed, PoolOf())
            .Where(h => rx.IsMatch(h.Get() ?? "")).ToList();
        rows = hits.Select(h => new Row
        {
            Where = h.Where,
            Text = (h.Get() ?? "").Replace("\n", " ⏎ ").Replace("\\P", " ⏎ "),
            Hit = h,
        }).ToList();
        list.ItemsSource = rows;
        info.Text = hits.Count == 0
            ? Lang.T("Không tìm thấy \"") + w + "\"."
            : Lang.T("Tìm thấy ") + hits.Count + Lang.T(" chỗ trong ")
              + hits.Select(h => h.E).Distinct().Count() + Lang.T(" đối tượng (nháy đúp = phóng tới).");
        if (hits.Count > 0) list.SelectedIndex = 0;          // tu dong sang ket qua dau (nguoi dung khoi bam)
    }

    void ZoomTo()
    {
        // Does nothing when no row is selected or the entity has no bounding box.
        if (list.SelectedItem is not Row { Hit: var h }) return;
        var b = c.Ed.Cs.BoxOf(h.E);
        if (b is null) return;
        double dx = b[2] - b[0], dy = b[3] - b[1];
        // Padding is four times the larger side, with a floor of 1000. A 10 by 2 box gives 40, so
        // the floor of 1000 adds 500 on each side; a 500 by 100 box gives 2000.
        double pad = Math.Max(Math.Max(dx, dy) * 4, 1000);
        c.ZoomWindow(b[0] - pad / 2, b[1] - pad / 2, b[2] + pad / 2, b[3] + pad / 2);
        c.SetSelection(new[] { h.E });
    }

    void DoReplace(bool everything)
    {
        if ((what.Text ?? "").Length == 0) { info.Text = Lang.T("Gõ chữ cần tìm."); return; }
        var rx = Rx();
        IList<ScriptCmds.TextHit> chosen;
        if (everything)
            chosen = ScriptCmds.TextHits(c.Ed, PoolOf());
        else
        {
            if (list.SelectedItem is not Row { Hit: var h })
            { info.Text = Lang.T("Chọn một dòng kết quả (bấm Tìm trước)."); return; }
            // Only the selected hit is passed, but ReplaceAll still applies rx to its whole text.
            chosen = new[] { h };
        }
        var n = ScriptCmds.ReplaceAll(c.Ed, chosen, rx, repl.Text ?? "");
        Replaced += n;
        // DoFind overwrites info.Text, so the replace count is prefixed after it runs.
        DoFind();                                            // ket qua thay doi, lam moi bang
        info.Text = Lang.T("Đã thay ") + n + Lang.T(" chỗ. ") + info.Text;
    }

    /// <summary>
    /// List item: display strings plus the hit it came from.
    /// </summary>
    sealed class Row
    {
        public string Where = "";
        public string Text = "";
        public ScriptCmds.TextHit Hit = null!;
    }
}
