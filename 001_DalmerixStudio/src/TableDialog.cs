/*
 * Two modal dialogs for tables: one gathers the settings for a new table, the other edits a
 * table's cell text as a grid of text boxes. The creation dialog checks its four text fields and
 * two check boxes only when OK is pressed. It copies them into read-only properties on success and
 * shows an inline error otherwise. The edit dialog turns the incoming string array into rows of
 * text boxes, lets a toolbar grow or shrink those rows, lays them out again with Rebuild after
 * each change, and on OK copies every box back into Result. Both dialogs expose test hooks that
 * read or write their internal state.
 */
namespace Dalmerix.Studio;

using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>Hộp TẠO bảng (TABLE): số cột/hàng dữ liệu, rộng cột, cao chữ, hàng tiêu đề/đầu cột.</summary>
public sealed class TableNewDialog : AvaDialog
{
    /// <summary>
    /// Raw input fields for column count, data row count, column width and text height; they are
    /// parsed only in Apply.
    /// </summary>
    private readonly TextBox cols, rows, colw, th;
    private readonly CheckBox title, header;
    /// <summary>
    /// Validation message, hidden until Apply first fails; nothing in this dialog hides it again.
    /// </summary>
    private readonly TextBlock err;

    /// <summary>
    /// Filled together by Apply only when every field is valid, so they stay at their defaults
    /// until OK succeeds.
    /// </summary>
    public int Cols { get; private set; }
    public int DataRows { get; private set; }
    public double ColWidth { get; private set; }
    public double TextH { get; private set; }
    public bool TitleRow { get; private set; }
    public bool HeaderRow { get; private set; }

    /// <summary>
    /// h is the current text height; it seeds both the height field and the default column width.
    /// </summary>
    public TableNewDialog(double h)
    {
        cols = DlgUi.Box("3", 80);
        rows = DlgUi.Box("3", 80);
        colw = DlgUi.Box("", 80);
        th = DlgUi.Box("", 80); // mặc định = cao chữ văn bản, nhập tay nếu muốn khác
        title = new CheckBox { IsChecked = true };
        header = new CheckBox { IsChecked = true };
        err = new TextBlock
        {
            Foreground = DlgUi.Err, Margin = new Thickness(14, 0, 14, 4),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 330, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false
        };

        Title = Lang.T("Chèn bảng (TABLE)");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        cols.Name = "cols"; rows.Name = "rows"; colw.Name = "colwidth"; th.Name = "height";
        title.Name = "title"; header.Name = "header"; err.Name = "error";
        title.Content = Lang.T("Hàng tiêu đề (gộp cột)");
        header.Content = Lang.T("Hàng đầu cột");
        // Example: h = 2.5 gives "2.5"; the invariant culture keeps a dot as the decimal separator
        // in every locale.
        th.Text = h.ToString("0.###", CultureInfo.InvariantCulture);
        // The default column width is h * 40 / 4.5; with h = 2.5 that is 22.22…, shown as "22.2"
        // by the one-decimal format.
        colw.Text = (h * 40 / 4.5).ToString("0.#", CultureInfo.InvariantCulture);

        var g = new Grid { Margin = new Thickness(14, 12, 14, 8), ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        g.ColumnDefinitions[0].MinWidth = 130;
        int r = 0;
        // Appends one auto-height grid row with the label in column 0 and the control in column 1,
        // then advances r, so the call order fixes the row order. Check boxes get negative
        // vertical margins, and their empty label strings leave column 0 blank.
        void row(string l, Control el)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var lab = new TextBlock { Text = Lang.T(l), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 12, 3) };
            Grid.SetRow(lab, r);
            g.Children.Add(lab);
            el.Margin = el is CheckBox ? new Thickness(0, -2, 0, -2) : new Thickness(0, 3, 0, 3);
            el.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(el, r);
            Grid.SetColumn(el, 1);
            g.Children.Add(el);
            r++;
        }

        row("Số cột:", cols);
        row("Số hàng dữ liệu:", rows);
        row("Rộng cột:", colw);
        row("Cao chữ:", th);
        row("", title);
        row("", header);

        var note = new TextBlock
        {
            Text = Lang.T("Đồng ý → bấm góc trên trái của bảng, rồi nhập nội dung các ô. Kiểu bảng theo cao chữ (Standard / DALMERIX_<cao chữ>) — AutoCAD mở và sửa được."),
            Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, MaxWidth = 330,
            Margin = new Thickness(14, 0, 14, 6), HorizontalAlignment = HorizontalAlignment.Left
        };

        void ok(object s, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Only success sets DialogResult; a failure leaves the dialog open with the message
            // Apply wrote.
            if (Apply()) DialogResult = true; else err.IsVisible = true;
        }
        void cancel(object s, Avalonia.Interactivity.RoutedEventArgs e) => Close();
        var okB = DlgUi.Btn("Đồng ý", true); okB.Name = "ok"; okB.Click += ok;
        var noB = DlgUi.Btn("Thôi", false, true); noB.Name = "cancel"; noB.Click += cancel;
        var bar = DlgUi.Bar(okB, noB);
        bar.Margin = DlgUi.BarPad;

        Content = new StackPanel { Children = { g, note, err, bar } };
        // Focusing and selecting the column count lets typing replace the default "3" at once.
        Opened += (_, _) => { cols.Focus(); cols.SelectAll(); };
    }

    /// <summary>TEST HOOK: lỗi hiện tại.</summary>
    public string TestError => err.Text ?? "";

    /// <summary>Kiểm tra + lấy về. true nếu hợp lệ.</summary>
    private bool Apply()
    {
        // The checks run in order and stop at the first failure, so only one message shows at a
        // time. Columns must be a trimmed integer from 1 to 50, and data rows from 0 to 500, with
        // zero accepted.
        if (!int.TryParse((cols.Text ?? "").Trim(), out int c) || c < 1 || c > 50) { err.Text = Lang.T("Số cột 1 … 50"); return false; }
        if (!int.TryParse((rows.Text ?? "").Trim(), out int n) || n < 0 || n > 500) { err.Text = Lang.T("Số hàng dữ liệu 0 … 500"); return false; }
        // Width and height are parsed through PropModel.Num and must be strictly positive.
        if (!PropModel.Num(colw.Text, out double w) || w <= 0) { err.Text = Lang.T("Rộng cột > 0"); return false; }
        if (!PropModel.Num(th.Text, out double hh) || hh <= 0) { err.Text = Lang.T("Cao chữ > 0"); return false; }
        // Assigned only after every check passes, so a failed attempt leaves earlier values
        // untouched.
        Cols = c; DataRows = n; ColWidth = w; TextH = hh;
        TitleRow = title.IsChecked == true; HeaderRow = header.IsChecked == true;
        return true;
    }
}

/// <summary>Hộp nhập / SỬA NỘI DUNG bảng = một lưới ô chữ: sửa ô trực tiếp trên lưới; +hàng/−hàng/+cột/−cột.</summary>
public sealed class TableEditDialog : AvaDialog
{
    /// <summary>
    /// Rows are kept the same length: Cols reads row 0, and the toolbar adds or removes one box in
    /// every row together. With a title row, row 0 still holds one box per column, but Rebuild
    /// shows only the first.
    /// </summary>
    private readonly List<List<TextBox>> cells;       // [hàng][cột] — hàng 0..#title-1 gộp ngang = hàng tiêu đề
    private readonly Grid grid;
    private readonly int titleRows;                   // 1 nếu có hàng tiêu đề gộp cột, 0 nếu không
    public string[,]? Result { get; private set; }    // nội dung sau khi Đồng ý

    /// <summary><paramref name="titleMerged"/> = true: hàng đầu gộp ngang làm tiêu đề.
    /// false: mọi ô đều là dữ liệu, không có hàng tiêu đề riêng.</summary>
    public TableEditDialog(string[,] g, bool titleMerged)
    {
        cells = new List<List<TextBox>>();
        grid = new Grid { Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };

        Title = Lang.T("Sửa nội dung bảng");
        SizeToContent = SizeToContent.WidthAndHeight;
        titleRows = titleMerged ? 1 : 0;
        grid.Name = "grid";

        // Creates one TextBox per source cell, named by its position in the source array.
        for (int r = 0; r < g.GetLength(0); r++)
        {
            var lst = new List<TextBox>();
            for (int c = 0; c < g.GetLength(1); c++)
                lst.Add(Box(g[r, c], r, c));
            cells.Add(lst);
        }
        Rebuild();

        // The new row gets Cols empty boxes, indexed after the current last row.
        var addrow = Tool("+ Hàng", "addrow"); addrow.Click += (_, _) => { int r = cells.Count, cc = Cols; var add = new List<TextBox>(); for (int c = 0; c < cc; c++) add.Add(Box("", r, c)); cells.Add(add); Rebuild(); };
        // Drops the last row but always keeps at least 1 + titleRows rows, so a title row plus one
        // more survives.
        var delrow = Tool("− Hàng", "delrow", 6); delrow.Click += (_, _) => { if (cells.Count > 1 + titleRows) { cells.RemoveAt(cells.Count - 1); Rebuild(); } };
        // Appends one empty box to every row, including the hidden title-row cells, so the rows
        // stay equal in length.
        var addcol = Tool("+ Cột", "addcol", 16); addcol.Click += (_, _) => { for (int r = 0; r < cells.Count; r++) cells[r].Add(Box("", r, cells[r].Count)); Rebuild(); };
        // Removes the last box of every row; at least one column is always kept.
        var delcol = Tool("− Cột", "delcol", 6); delcol.Click += (_, _) => { if (Cols > 1) { foreach (var lst in cells) lst.RemoveAt(lst.Count - 1); Rebuild(); } };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 8, 8, 0) };
        tools.Children.Add(addrow); tools.Children.Add(delrow); tools.Children.Add(addcol); tools.Children.Add(delcol);

        // Copies every box, hidden title-row cells included, into a rows × Cols array; null text
        // becomes "".
        var ok = DlgUi.Btn("Đồng ý", true); ok.Name = "ok"; ok.Click += (_, _) => { int cc = Cols; var outG = new string[cells.Count, cc]; for (int r = 0; r < cells.Count; r++) for (int c = 0; c < cc; c++) outG[r, c] = cells[r][c].Text ?? ""; Result = outG; DialogResult = true; };
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel"; cancel.Click += (_, _) => Close();
        var bar = DlgUi.Bar(ok, cancel);
        bar.Margin = new Thickness(8);

        var scroll = new ScrollViewer
        {
            Content = grid, MaxHeight = 600, MaxWidth = 1100,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
        };
        scroll.Name = "scroll";
        var dock = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(tools);
        dock.Children.Add(bar);
        dock.Children.Add(scroll);
        Content = dock;
        DlgUi.Cap(this, 1200, 800);

        // Mũi tên lên/xuống = sang ô cùng cột ở hàng trên/dưới; sang hàng tiêu đề (gộp ngang) thì về ô đầu.
        grid.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            // Tunnel routing lets this handler see the key before the focused TextBox does. Only
            // Up and Down are handled; other keys pass through.
            if (e.Key != Avalonia.Input.Key.Up && e.Key != Avalonia.Input.Key.Down) return;
            if (e.Source is not TextBox tb || !Find(tb, out int r, out int c)) return;
            // Example: Down from row 2 targets row 3, and Up from row 0 gives -1, which the next
            // check rejects.
            int nr = r + (e.Key == Avalonia.Input.Key.Down ? 1 : -1);
            if (nr < 0 || nr >= cells.Count) return;
            // Moving into the title row goes to column 0, since only that box is shown there.
            // Otherwise the same column is kept, clamped to the target row's length; an empty
            // target row gives -1 and the move is dropped.
            int nc = nr < titleRows ? 0 : Math.Min(c, cells[nr].Count - 1);
            if (nc < 0) return;
            cells[nr][nc].Focus(); cells[nr][nc].SelectAll();
            // Marking the event handled stops the text box from also acting on the arrow key.
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Guarded so an empty grid opens without focusing anything.
        Opened += (_, _) => { if (cells.Count > 0 && cells[0].Count > 0) { cells[0][0].Focus(); cells[0][0].SelectAll(); } };
    }

    /// <summary>
    /// Column count taken from row 0; zero when there are no rows.
    /// </summary>
    private int Cols => cells.Count > 0 ? cells[0].Count : 0;

    private static TextBox Box(string s, int r, int c)
    {
        var tb = new TextBox
        {
            Text = s ?? "", MinWidth = 110, MinHeight = 26,
            Padding = new Thickness(5, 2, 5, 2), Margin = new Thickness(1), AcceptsReturn = false
        };
        // Example: row 2, column 5 gives the name "c2_5", with digits formatted in the invariant
        // culture.
        tb.Name = $"c{r.ToString(CultureInfo.InvariantCulture)}_{c.ToString(CultureInfo.InvariantCulture)}";
        return tb;
    }

    private static Button Tool(string text, string name, double left = 0)
    {
        var b = new Button { Content = Lang.T(text), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(left, 0, 0, 0) };
        b.Name = name;
        return b;
    }

    /// <summary>
    /// Linear search over all rows; it returns false with -1, -1 when the box is not in the grid.
    /// </summary>
    private bool Find(TextBox tb, out int r, out int c)
    {
        for (r = 0; r < cells.Count; r++)
        {
            c = cells[r].IndexOf(tb);
            if (c >= 0) return true;
        }
        r = -1; c = -1;
        return false;
    }

    /// <summary>
    /// Rebuilds the layout from scratch from cells on every change. Title-row boxes past column 0
    /// are skipped but remain in cells and in Result. The first title box spans all columns and is
    /// semibold, while other boxes are reset to normal weight, because a box can move into or out
    /// of the title row.
    /// </summary>
    private void Rebuild()
    {
        grid.Children.Clear(); grid.RowDefinitions.Clear(); grid.ColumnDefinitions.Clear();
        int cols = Cols;
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (int r = 0; r < cells.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (int c = 0; c < cols; c++)
            {
                var tb = cells[r][c];
                if (r < titleRows && c > 0) continue;     // hàng tiêu đề chỉ hiện ô ở cột ĐẦU (gộp ngang)
                Grid.SetRow(tb, r);
                Grid.SetColumn(tb, c);
                Grid.SetColumnSpan(tb, r < titleRows ? cols : 1);
                tb.FontWeight = r < titleRows ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
                grid.Children.Add(tb);
            }
        }
    }

    /// <summary>TEST HOOK: gán nội dung ô.</summary>
    public bool TestSet(int r, int c, string text)
    {
        // Rejects out-of-range indices with false instead of throwing; null text is stored as "".
        if (r < 0 || r >= cells.Count || c < 0 || c >= cells[r].Count) return false;
        cells[r][c].Text = text ?? "";
        return true;
    }
    /// <summary>
    /// Returns null for out-of-range indices; otherwise the box text, with null read as "".
    /// </summary>
    public string TestGet(int r, int c) => (r < 0 || r >= cells.Count || c < 0 || c >= cells[r].Count) ? null! : cells[r][c].Text ?? "";
    public int TestRows => cells.Count;
    public int TestCols => Cols;
}
