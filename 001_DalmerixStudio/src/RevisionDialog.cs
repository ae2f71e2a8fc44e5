using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Ac = ACadSharp;

namespace Dalmerix.Studio;

/// <summary>Sheet Issues / Revisions — the revision log of the drawing set
/// (MAYSD), which feeds the title block's revision table. Revision numbers are
/// the storage key, so they must be unique and non-empty.
///
/// Issued revisions are locked for editing until "Issued" is cleared. The list
/// of display modes comes from Dalmerix.Core.KtRevisions; the per-sheet numbering
/// switch is exposed through <see cref="PerSheet"/>.</summary>
public sealed class RevisionDialog : AvaDialog
{
    /// <summary>
    /// Result stays null unless OK passes validation.
    /// </summary>
    public List<Rev> Result { get; private set; }
    public bool PerSheet { get => perSheet.IsChecked == true; set => perSheet.IsChecked = value; }

    /// <summary>Width of the revision table; the star column takes what the
    /// fixed columns of <see cref="Cols"/> leave.</summary>
    const double TableW = 660;
    /// <summary>
    /// The header and every row parse this same string, so the columns line up. The fixed widths
    /// add up to 434, leaving 226 of TableW's 660 for the star column, less padding.
    /// </summary>
    const string Cols = "50,90,*,110,100,84";

    static string L(string vi, string en) => Lang.En ? en : vi;

    readonly List<Rev> list;
    readonly ListBox lv;
    readonly TextBox no, date, desc, by, to;
    readonly CheckBox issued, perSheet;
    readonly ComboBox show;
    readonly TextBlock info;
    readonly List<TextBlock[]> cells;
    bool filling;
    int lastSel = -1;

    public RevisionDialog(List<Rev> start)
    {
        // A null start becomes a new list. Otherwise the caller's list is edited in place and
        // returned as Result.
        list = start ?? new List<Rev>();
        Title = L("Quản lý sửa đổi", "Sheet Issues / Revisions");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        lv = new ListBox { Height = 220 }; lv.Name = "list";
        no = DlgUi.Box("", 64); no.Name = "no";
        date = DlgUi.Box("", 100); date.Name = "date";
        desc = DlgUi.Box("", 420); desc.Name = "desc";
        by = DlgUi.Box("", 200); by.Name = "by";
        to = DlgUi.Box("", 200); to.Name = "to";
        issued = new CheckBox { Name = "issued" };
        perSheet = new CheckBox { Name = "persheet" };
        show = new ComboBox { Width = 150, MinHeight = 26, Padding = new Thickness(6, 1, 2, 1) }; show.Name = "show";
        show.ItemsSource = KtRevisions.ShowNames.Select(x => Lang.X(x)).ToList();
        info = new TextBlock { Foreground = DlgUi.Dim, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = TableW, HorizontalAlignment = HorizontalAlignment.Left };
        info.Name = "info";

        cells = new List<TextBlock[]>();

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = L("Lần sửa của hồ sơ (bảng sửa đổi trên khung tên hiện các lần có đám mây trên tờ — MAYSD):", "Revisions of the drawing set (the title-block revision table lists those with clouds on the sheet — MAYSD):"),
            Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap, MaxWidth = TableW, HorizontalAlignment = HorizontalAlignment.Left });

        // Header and rows use the same column definitions, inside a fixed-width
        // bordered box.
        var head = new[] { L("Số", "No."), L("Ngày", "Date"), L("Nội dung sửa đổi", "Description"),
            L("Phát hành bởi", "Issued by"), L("Gửi cho", "Issued to"), L("Đã phát hành", "Issued") };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        for (int i = 0; i < head.Length; i++)
        {
            var h = new TextBlock { Text = head[i], FontSize = 12, Foreground = DlgUi.Dim, Margin = new Thickness(0, 4, 6, 4), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(h, i); grid.Children.Add(h);
        }
        var body = new StackPanel();
        body.Children.Add(new Border { Background = DlgUi.Head, Padding = new Thickness(6, 0, 6, 0), Child = grid });
        body.Children.Add(lv);
        var box = new Border { Child = body, Width = TableW, BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(box);
        // The list buttons sit under the table, not in the bottom bar with OK/Cancel.
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        Button Tb(string t, string name) { var b = new Button { Content = t, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0), MinWidth = 64, HorizontalContentAlignment = HorizontalAlignment.Center }; b.Name = name; toolbar.Children.Add(b); return b; }
        var nb = Tb(L("Thêm", "Add"), "new"); var db = Tb(L("Xóa", "Delete"), "delete");
        var ub = Tb(L("Lên", "Move up"), "up"); var dw = Tb(L("Xuống", "Move down"), "down");
        stack.Children.Add(toolbar);

        var rowNo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        rowNo.Children.Add(new TextBlock { Text = L("Số:", "No.:"), Width = 110, VerticalAlignment = VerticalAlignment.Center }); rowNo.Children.Add(no);
        rowNo.Children.Add(new TextBlock { Text = L("Ngày:", "Date:"), Margin = new Thickness(16, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center }); rowNo.Children.Add(date);
        issued.Content = L("Đã phát hành (khóa sửa)", "Issued (locked)"); issued.Margin = new Thickness(16, -2, 0, -2); issued.VerticalAlignment = VerticalAlignment.Center; rowNo.Children.Add(issued);
        stack.Children.Add(rowNo);
        var rowDesc = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        rowDesc.Children.Add(new TextBlock { Text = L("Nội dung:", "Description:"), Width = 110, VerticalAlignment = VerticalAlignment.Center }); rowDesc.Children.Add(desc);
        stack.Children.Add(rowDesc);
        var rowBy = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        rowBy.Children.Add(new TextBlock { Text = L("Phát hành bởi:", "Issued by:"), Width = 110, VerticalAlignment = VerticalAlignment.Center }); rowBy.Children.Add(by);
        rowBy.Children.Add(new TextBlock { Text = L("Gửi cho:", "Issued to:"), Margin = new Thickness(16, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center }); rowBy.Children.Add(to);
        stack.Children.Add(rowBy);
        var rowShow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        rowShow.Children.Add(new TextBlock { Text = L("Hiện:", "Show:"), Width = 110, VerticalAlignment = VerticalAlignment.Center }); rowShow.Children.Add(show);
        perSheet.Content = L("Đánh số theo từng tờ (1, 2… các lần có trên tờ)", "Numbering per sheet (1, 2… revisions on the sheet)");
        perSheet.Margin = new Thickness(16, -2, 0, -2); perSheet.VerticalAlignment = VerticalAlignment.Center;
        rowShow.Children.Add(perSheet);
        stack.Children.Add(rowShow);
        stack.Children.Add(info);

        var ok = DlgUi.Btn(L("Đồng ý", "OK"), accent: true); ok.Name = "ok";
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true); cancel.Name = "cancel";
        ok.Click += (_, _) =>
        {
            // The selected row is flushed first, because a field being edited may not have lost
            // focus yet when OK is clicked.
            Commit(); UpdateRow(lv.SelectedIndex);
            // Numbers must be unique and non-empty: they are the storage key.
            var dup = list.GroupBy(q => q.No).FirstOrDefault(g => g.Count() > 1 || string.IsNullOrWhiteSpace(g.Key));
            if (dup != null) { info.Text = L("Số lần sửa phải khác nhau và không trống: ", "Revision numbers must be unique and non-empty: ") + dup.Key; return; }
            Result = list; DialogResult = true;
        };
        cancel.Click += (_, _) => Close();
        Content = DlgUi.Shell(stack, DlgUi.Bar(ok, cancel));

        nb.Click += (_, _) =>
        {
            Commit();
            // NextNo is called twice on the same list before Add, so the number and the
            // description suffix match.
            var r = new Rev { No = KtRevisions.NextNo(list), Date = DateTime.Now.ToString("dd/MM/yyyy"), Desc = L("Sửa đổi lần ", "Revision ") + KtRevisions.NextNo(list) };
            list.Add(r); Refill(list.Count - 1);
        };
        db.Click += (_, _) =>
        {
            // Commit is not called first: any unsaved edits in the row being deleted are discarded
            // along with it.
            int i = lv.SelectedIndex; if (i < 0 || i >= list.Count) return;
            if (list[i].Issued) { info.Text = L("Lần sửa đã phát hành — bỏ dấu \"Đã phát hành\" trước khi xóa.", "Issued revision — clear \"Issued\" before deleting."); return; }
            // After a deletion the selection stays at the same index, or moves to the new last
            // row. Deleting the only row gives -1, which clears and disables the editor.
            list.RemoveAt(i); Refill(Math.Min(i, list.Count - 1));
        };
        ub.Click += (_, _) => Swap(-1);
        dw.Click += (_, _) => Swap(1);
        // The prior row is committed with lastSel, not SelectedIndex: by the time this fires the
        // selection has already moved, and committing the new index would copy the old editor text
        // into the wrong row.
        lv.SelectionChanged += (_, _) => { if (!filling) { int p = lastSel; Commit(p); UpdateRow(p); ShowRow(lv.SelectedIndex); } };
        // Edits flush to the model when a field loses focus or the row changes.
        foreach (var f in new[] { no, date, desc, by, to })
            f.LostFocus += (_, _) => Edited();
        issued.IsCheckedChanged += (_, _) => { Edited(); };
        show.SelectionChanged += (_, _) => Edited();

        Refill(list.Count - 1);
    }

    /// <summary>One list row: a grid with the header's columns and one TextBlock
    /// per cell. The cells are kept per row (<c>cells[i]</c>) so an edit to row
    /// <c>i</c> refreshes only row <c>i</c>.</summary>
    static ListBoxItem ItemOf(Rev r, out TextBlock[] tb)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols) };
        tb = new TextBlock[6];
        for (int c = 0; c < tb.Length; c++)
        {
            tb[c] = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(tb[c], c); grid.Children.Add(tb[c]);
        }
        SetCells(tb, r);
        return new ListBoxItem { Content = grid, Padding = new Thickness(6, 3, 6, 3), MinHeight = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }

    static void SetCells(TextBlock[] tb, Rev r)
    {
        tb[0].Text = r.No ?? ""; tb[1].Text = r.Date ?? ""; tb[2].Text = r.Desc ?? ""; tb[3].Text = r.By ?? "";
        tb[4].Text = r.To ?? ""; tb[5].Text = r.Issued ? "✓" : "";
    }

    /// <summary>Refresh one row's cells in place. Deleting, inserting or moving
    /// rows needs <see cref="Refill"/> (indices shift).</summary>
    void UpdateRow(int i) { if (i >= 0 && i < list.Count && i < cells.Count) SetCells(cells[i], list[i]); }

    /// <summary>Rebuild the whole list, select <paramref name="sel"/> and load
    /// that row into the editor.</summary>
    void Refill(int sel)
    {
        filling = true;
        try
        {
            lv.Items.Clear(); cells.Clear();
            foreach (var r in list) { lv.Items.Add(ItemOf(r, out var t)); cells.Add(t); }
            // Setting SelectedIndex inside the filling guard keeps SelectionChanged from
            // committing the stale editor into a row whose index has shifted after a delete,
            // insert or move.
            lv.SelectedIndex = sel >= 0 && sel < list.Count ? sel : -1;
        }
        finally { filling = false; }
        // The row is shown after filling is reset, because ShowRow manages the flag itself. The
        // same out-of-range rule maps sel to -1, as with an empty list.
        ShowRow(sel >= 0 && sel < list.Count ? sel : -1);
    }

    /// <summary>Load row <paramref name="i"/> (or clear) into the editor and lock
    /// it when issued. Loading never writes back to the row.</summary>
    void ShowRow(int i)
    {
        // lastSel is recorded before the try block, so it always matches the row now loaded in the
        // editor, including -1 when the editor is cleared.
        filling = true;
        lastSel = i;
        try
        {
            var r = i >= 0 && i < list.Count ? list[i] : null;
            no.Text = r?.No ?? ""; date.Text = r?.Date ?? ""; desc.Text = r?.Desc ?? "";
            by.Text = r?.By ?? ""; to.Text = r?.To ?? "";
            issued.IsChecked = r != null && r.Issued;
            show.SelectedIndex = r != null ? r.Show : -1;
            show.IsEnabled = r != null;
            // A cleared editor (r == null) counts as locked, so no field can be typed into when no
            // row is selected.
            bool locked = r == null || r.Issued;
            foreach (var f in new[] { no, date, desc, by, to }) f.IsEnabled = !locked;
            // The issue toggle stays enabled: an issued row must be unlockable to
            // continue editing, and an unissued one must be issuable.
            issued.IsEnabled = r != null;
            // A message here overwrites any validation or delete warning as soon as another row is
            // loaded.
            info.Text = r == null ? L("Chưa có lần sửa — bấm Thêm.", "No revisions yet — click Add.") : r.Issued ? L("Lần sửa đã phát hành: khóa sửa.", "Issued revision: locked.") : "";
        }
        finally { filling = false; }
    }

    /// <summary>An editor field changed: flush it to the model and repaint the row.</summary>
    void Edited()
    {
        // ShowRow sets the fields and the Issued box, which raises IsCheckedChanged and
        // SelectionChanged. Without this guard, loading a row would write the editor straight back
        // into it.
        if (filling) return;
        int i = lv.SelectedIndex;
        Commit(i);
        UpdateRow(i);           // one row, not the whole list — see UpdateRow
        ShowRow(i);             // refreshes the lock state (issued rows turn read-only)
    }

    void Commit()
    {
        if (filling) return;
        int i = lv.SelectedIndex;
        if (i < 0 || i >= list.Count) return;
        Commit(i);
    }

    /// <summary>Write the editor into row <paramref name="i"/> — the row being
    /// closed, never the one now selected. Called from SelectionChanged with the
    /// prior index and once more on OK for the then-selected row. An issued row
    /// keeps its content; only Issued and Show are written to it.</summary>
    void Commit(int i)
    {
        if (filling || i < 0 || i >= list.Count) return;
        var r = list[i];
        // Text fields are trimmed on write, so " A " and "A" become the same number before the
        // uniqueness check on OK. Null text is written as an empty string, which that check then
        // rejects.
        if (!r.Issued) { r.No = (no.Text ?? "").Trim(); r.Date = (date.Text ?? "").Trim(); r.Desc = (desc.Text ?? "").Trim(); r.By = (by.Text ?? "").Trim(); r.To = (to.Text ?? "").Trim(); }
        // Issued is written before the lock takes effect. Clearing the box on an issued row
        // unlocks it here, while its old content stays untouched because the branch above was
        // skipped.
        r.Issued = issued.IsChecked == true;
        // Show is written only when the combo has a selection, so a row shown with no selection
        // (index -1) keeps its stored display mode instead of being overwritten.
        if (show.SelectedIndex >= 0) r.Show = show.SelectedIndex;
    }

    void Swap(int d)
    {
        // The current row is committed before the swap. Otherwise its unsaved edits would follow
        // the index rather than the row.
        Commit();
        int i = lv.SelectedIndex, j = i + d;
        if (i < 0 || i >= list.Count || j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        Refill(j);
    }

    // ---- Headless test surface ----
    public int TestCount => list.Count;
    public bool TestSelect(int i)
    {
        if (i < 0 || i >= list.Count) return false;
        // This mirrors SelectionChanged: the old row is flushed, then the index is set under the
        // guard so the handler does not commit a second time.
        int p = lv.SelectedIndex; Commit(p); UpdateRow(p);
        filling = true;
        try { lv.SelectedIndex = i; } finally { filling = false; }
        ShowRow(i);
        return true;
    }
    public int TestSelected => lv.SelectedIndex;
    public string TestRow(int i) => i < 0 || i >= cells.Count ? null : string.Join(" | ", cells[i].Select(x => x.Text ?? ""));
    /// <summary>Flush the editor into its row and repaint, the same path as a field edit.</summary>
    public void TestCommit() => Edited();
    public string TestInfo => info.Text ?? "";
}
