/*
 * Shows the drawing's table styles in a list, draws a scaled preview table for the selected one
 * and lets the user make it current, create, modify or delete styles through ScriptCmds. Fill
 * rebuilds the list from ed.Doc.TableStyles and picks a selection, then calls ShowStyle. ShowStyle
 * reads the three text heights, writes the summary text and calls DrawPreview. Edit opens a nested
 * modal form whose OK handler creates or changes the style, and then Fill runs again. Each action
 * writes its outcome to Done, and the Test members read back the list and preview state.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp.Objects;

namespace Dalmerix.Studio;

public sealed class TableStyleDialog : AvaDialog
{
    readonly CadEditor ed;
    readonly ListBox list;
    readonly Canvas preview;
    readonly TextBlock title, desc, current;
    /// <summary>
    /// True only while Fill rebuilds the list, so the SelectionChanged handler skips ShowStyle
    /// until the rebuild is over.
    /// </summary>
    bool filling;
    /// <summary>
    /// Preview canvas size; DrawPreview fits the table into 280 by 180 inside it, leaving a 10-unit
    /// margin on each side.
    /// </summary>
    const double PW = 300, PH = 200;
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Last status message from Set Current, Delete or a confirmed Edit; it stays null if the user
    /// only browses.
    /// </summary>
    public string Done { get; private set; }

    /// <summary>
    /// Returns the English text when Lang.En is set, otherwise the first argument.
    /// </summary>
    static string L(string vi, string en) => Lang.En ? en : vi;

    public TableStyleDialog(CadEditor e) : base()
    {
        ed = e;
        Title = L("Kiểu bảng", "Table Style");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        list = new ListBox { Width = 190, Height = 230 };
        list.Name = "list";
        preview = new Canvas { Width = PW, Height = PH, Background = new SolidColorBrush(Color.FromRgb(33, 40, 48)),
                                ClipToBounds = true };
        preview.Name = "preview";
        title = new TextBlock();
        desc = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, Width = PW,
                               Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        desc.Name = "info";
        current = new TextBlock { Margin = new Thickness(10, 10, 10, 4) };
        current.Name = "curtext";

        var left = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
        left.Children.Add(new TextBlock { Text = L("Kiểu:", "Styles:"), Margin = new Thickness(0, 0, 0, 3) });
        left.Children.Add(list);
        var center = new StackPanel { Margin = new Thickness(0, 0, 10, 10) };
        center.Children.Add(title);
        var prevBorder = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(74, 85, 96)),
                                      BorderThickness = new Thickness(1), Child = preview,
                                      Margin = new Thickness(0, 3, 0, 0) };
        center.Children.Add(prevBorder);
        center.Children.Add(desc);
        var right = new StackPanel { Margin = new Thickness(0, 18, 10, 10), Width = 130 };
        Button Btn(string t, string name)
        {
            var b = new Button { Content = t, Margin = new Thickness(0, 0, 0, 6),
                                 Padding = new Thickness(6, 4, 6, 4),
                                 HorizontalAlignment = HorizontalAlignment.Stretch,
                                 HorizontalContentAlignment = HorizontalAlignment.Center };
            b.Name = name;
            right.Children.Add(b);
            return b;
        }
        var bCur = Btn(L("Đặt hiện hành", "Set Current"), "current");
        var bNew = Btn(L("Mới…", "New..."), "new");
        var bEdit = Btn(L("Sửa…", "Modify..."), "modify");
        var bDel = Btn(L("Xóa", "Delete"), "delete");
        // Fill(s) rebuilds the list so the star moves to the new current style, then desc is
        // overwritten because ShowStyle inside Fill had replaced it with the height summary.
        bCur.Click += (_, _) => {
            var s = Sel; if (s == null) return;
            ScriptCmds.TableStyleCurrent = s.Name;
            Done = L("Kiểu bảng hiện hành: ", "Current table style: ") + s.Name;
            Fill(s);
            desc.Text = Done;
        };
        bNew.Click += (_, _) => Edit(null);
        bEdit.Click += (_, _) => { var s = Sel; if (s != null) Edit(s); };
        // ScriptCmds.TableStyleDelete returns null on success or an error key, which is passed
        // through Lang.T for display.
        bDel.Click += (_, _) => {
            var s = Sel; if (s == null) return;
            string err = ScriptCmds.TableStyleDelete(ed, s);
            string ok = err ?? L("Đã xóa kiểu bảng ", "Deleted table style ") + s.Name;
            Done = ok;
            // On failure the same style stays selected; on success null is passed, so Fill falls
            // back to the first remaining style.
            Fill(err != null ? s : null);
            desc.Text = err != null ? Lang.T(err) : ok;
        };
        // Also fires during Fill's Clear and Add calls; the filling guard drops those, and Fill
        // calls ShowStyle once afterwards.
        list.SelectionChanged += (_, _) => { if (!filling) ShowStyle(); };
        list.DoubleTapped += (_, _) => { var s = Sel; if (s != null) Edit(s); };

        var close = DlgUi.Btn(L("Đóng", "Close"), false, true);
        close.Name = "cancel";
        close.Width = 90;
        close.Click += (_, _) => Close();

        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(left);
        body.Children.Add(center);
        body.Children.Add(right);
        var bar = DlgUi.Bar(close);
        bar.Margin = new Thickness(0, 0, 10, 10);
        var panel = new StackPanel();
        panel.Children.Add(current);
        panel.Children.Add(body);
        panel.Children.Add(bar);
        Content = panel;

        // The first fill selects the document's current table style, or the first style when there
        // is none.
        Fill(ScriptCmds.CurrentTableStyle(ed.Doc));
        // The selection made during construction may lie outside the visible rows, so it is
        // scrolled into view once the window opens.
        Opened += (_, _) => { if (list.SelectedItem is ListBoxItem sel) list.ScrollIntoView(sel); };
    }

    /// <summary>
    /// Each item stores the style name in Tag, while its Content carries the star prefix used for
    /// display.
    /// </summary>
    string SelName => list.SelectedItem is ListBoxItem it ? it.Tag as string : null;
    TableStyle Sel
    {
        get
        {
            string name = SelName;
            // The style is looked up by name on each access, so Sel is null when nothing is
            // selected or the name is no longer in the document.
            return name != null && ed.Doc.TableStyles.TryGet(name, out var st) ? st : null;
        }
    }

    /// <summary>
    /// The name match ignores case, and the first match wins. Because filling is false here, the
    /// selection also runs ShowStyle through the SelectionChanged handler.
    /// </summary>
    public bool TestSelect(string name)
    {
        foreach (var it in list.Items.OfType<ListBoxItem>())
            if (string.Equals(it.Tag as string, name, System.StringComparison.OrdinalIgnoreCase))
            {
                list.SelectedItem = it;
                return true;
            }
        return false;
    }

    public string TestSelected => SelName;
    public int TestCount => list.Items.Count;
    public string TestInfo => desc.Text ?? "";
    public bool TestHasPreview => preview.Children.Count > 0;

    void Fill(TableStyle select)
    {
        var cur = ScriptCmds.CurrentTableStyle(ed.Doc);
        string focus = select != null ? select.Name : null;
        object item = null;
        filling = true;
        try
        {
            list.Items.Clear();
            current.Text = L("Kiểu bảng hiện hành: ", "Current table style: ") +
                           (cur != null ? cur.Name : L("(theo cao chữ)", "(by text height)"));
            // Styles are sorted by name using the current culture and ignoring case, so the order
            // does not follow the document's storage order.
            foreach (var st in ed.Doc.TableStyles
                .OrderBy(x => x.Name, System.StringComparer.CurrentCultureIgnoreCase))
            {
                // The current style gets a star and the others get three spaces, so the names stay
                // aligned.
                var it = new ListBoxItem { Content = (st == cur ? "★ " : "   ") + st.Name,
                                           Tag = st.Name, Padding = new Thickness(6, 2, 6, 2),
                                           MinHeight = 0 };
                list.Items.Add(it);
                // This comparison is exact and case-sensitive, unlike TestSelect. Only the first
                // match becomes the focus.
                if (item == null && st.Name == focus) item = it;
            }
            // When no style was asked for, or it is missing, the first item is selected. The list
            // is left with no selection only when it is empty.
            if (item == null && list.Items.Count > 0) item = list.Items[0];
            list.SelectedItem = item;
        }
        finally
        {
            filling = false;
        }
        // With no styles, ShowStyle would find Sel null and leave old content, so the title,
        // preview and text are cleared here.
        if (list.Items.Count == 0)
        {
            title.Text = "";
            preview.Children.Clear();
            desc.Text = L("Bản vẽ chưa có kiểu bảng — bấm Mới…", "No table styles yet — click New...");
            return;
        }
        ShowStyle();
    }

    /// <summary>
    /// Uses the cell's own height when the cell exists and its height is positive, otherwise the
    /// fallback. For example, a null DataCellStyle gives 4.5.
    /// </summary>
    static double H(TableStyle.CellStyle c, double def) =>
        c != null && c.TextHeight > 0 ? c.TextHeight : def;

    void ShowStyle()
    {
        var st = Sel;
        if (st == null) return;
        title.Text = L("Xem trước: ", "Preview of: ") + st.Name;
        // Defaults are chained: header falls back to the data height and title to four thirds of
        // it. A style with no heights set shows 4.5, 4.5 and 6.
        double hData = H(st.DataCellStyle, 4.5), hHeader = H(st.HeaderCellStyle, hData),
               hTitle = H(st.TitleCellStyle, hData * 4 / 3);
        int used = ScriptCmds.TablesOf(ed.Doc, st);
        desc.Text = L("Cao chữ — tiêu đề ", "Text height — Title ") + hTitle.ToString("0.##", CI) +
                    L(", đầu cột ", ", Header ") + hHeader.ToString("0.##", CI) +
                    L(", dữ liệu ", ", Data ") + hData.ToString("0.##", CI) + "\n" +
                    used + L(" bảng dùng kiểu này", " tables use this style");
        DrawPreview(hData, hHeader, hTitle);
    }

    /// <summary>
    /// Puts the text in a 4000 by 4000 border whose center is at (cx, cy), so the text is centered
    /// on that point without measuring it. Hit testing is off so the label takes no pointer input,
    /// and the canvas clips the oversized host.
    /// </summary>
    static Control Centered(string s, double cx, double cy, double size, IBrush brush)
    {
        var t = new TextBlock { Text = s, FontSize = size, Foreground = brush,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center };
        var host = new Border { Width = 4000, Height = 4000, Child = t, IsHitTestVisible = false };
        Canvas.SetLeft(host, cx - 2000);
        Canvas.SetTop(host, cy - 2000);
        return host;
    }

    void DrawPreview(double hData, double hHeader, double hTitle)
    {
        preview.Children.Clear();
        // The padding is a third of the data height, and the column width grows with it: 4.5 gives
        // a pad of 1.5 and columns 40 wide.
        double pad = hData / 3, rowData = hData * 40 / 4.5;
        // Each row is its text height times 4/3 plus padding above and below. There is one title
        // row, one header row and four data rows; data rows at 4.5 are 6 + 3 = 9 high.
        var rows = new[] { hTitle * 4 / 3 + 2 * pad, hHeader * 4 / 3 + 2 * pad,
                           hData * 4 / 3 + 2 * pad, hData * 4 / 3 + 2 * pad, hData * 4 / 3 + 2 * pad,
                           hData * 4 / 3 + 2 * pad };
        const int cols = 3;
        double tableW = cols * rowData, tableH = rows.Sum();
        // A uniform scale fits both dimensions. With heights 6, 4.5 and 4.5: tableW = 120 and
        // tableH = 11 + 5 × 9 = 56, so s = min(2.33, 3.21) = 2.33, ox = 10 and oy ≈ 34.7.
        double s = System.Math.Min(280 / tableW, 180 / tableH);
        double ox = (PW - tableW * s) / 2, oy = (PH - tableH * s) / 2;
        var pen = new SolidColorBrush(Color.FromRgb(170, 176, 182));
        var txt = new SolidColorBrush(Color.FromRgb(120, 200, 255));
        void ln(double x1, double y1, double x2, double y2)
        {
            preview.Children.Add(new Avalonia.Controls.Shapes.Line
            { StartPoint = new Avalonia.Point(x1, y1), EndPoint = new Avalonia.Point(x2, y2),
              Stroke = pen, StrokeThickness = 1 });
        }
        void label(string t1, double cx, double cy, double h) =>
            preview.Children.Add(Centered(t1, cx, cy, System.Math.Max(5, h * s * 1.35), txt));
        double y = oy;
        ln(ox, y, ox + tableW * s, y);
        for (int r = 0; r < rows.Length; r++)
        {
            double y2 = y + rows[r] * s;
            ln(ox, y2, ox + tableW * s, y2);
            ln(ox, y, ox, y2);
            ln(ox + tableW * s, y, ox + tableW * s, y2);
            // The title row spans all three columns, so it gets no inner column lines and has a
            // single centered label.
            if (r > 0)
            {
                ln(ox + rowData * s, y, ox + rowData * s, y2);
                ln(ox + 2 * rowData * s, y, ox + 2 * rowData * s, y2);
            }
            if (r == 0)
                label(L("Tiêu đề", "Title"), ox + tableW * s / 2, (y + y2) / 2, hTitle);
            else
                for (int c = 0; c < 3; c++)
                    label(r == 1 ? L("Đầu cột", "Header") : L("Dữ liệu", "Data"),
                          ox + (c + 0.5) * rowData * s, (y + y2) / 2, r == 1 ? hHeader : hData);
            y = y2;
        }
    }

    /// <summary>
    /// A null argument means create; otherwise the given style is modified. The starting heights
    /// always come from the list selection, so a new style copies the selected style's heights.
    /// </summary>
    void Edit(TableStyle st)
    {
        var it = Sel;
        // A new style's name starts as "Copy of" plus the selected style's name, or "Standard"
        // when nothing is selected. When modifying, the name box is disabled because renaming is
        // not offered.
        var name = DlgUi.Box(st != null ? st.Name : L("Bản sao ", "Copy of ") + (it != null ? it.Name : "Standard"), 180);
        name.Name = "name";
        name.IsEnabled = st == null;
        double curH = H(it?.DataCellStyle, 4.5), curHeader = H(it?.HeaderCellStyle, curH),
              curTitle = H(it?.TitleCellStyle, curH * 4 / 3);
        var data = DlgUi.Box(curH.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), 80);
        var header = DlgUi.Box(curHeader.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), 80);
        var title = DlgUi.Box(curTitle.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), 80);
        data.Name = "data"; header.Name = "header"; title.Name = "title";
        name.Width = PH;
        var grid = new Grid { Margin = new Thickness(14, 12, 14, 6) };
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto");
        grid.ColumnDefinitions[0].MinWidth = 140;
        int row = 0;
        void Row(string lbl, Control c)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock { Text = lbl, VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 3, 12, 3) };
            Grid.SetRow(t, row);
            grid.Children.Add(t);
            c.Margin = new Thickness(0, 3, 0, 3);
            c.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(c, row);
            Grid.SetColumn(c, 1);
            grid.Children.Add(c);
            row++;
        }
        Row(L("Tên kiểu:", "New Style Name:"), name);
        Row(L("Cao chữ tiêu đề:", "Title text height:"), title);
        Row(L("Cao chữ đầu cột:", "Header text height:"), header);
        Row(L("Cao chữ dữ liệu:", "Data text height:"), data);
        var err = new TextBlock { Foreground = DlgUi.Err, IsVisible = false,
                                  TextWrapping = TextWrapping.Wrap, MaxWidth = PW,
                                  Margin = new Thickness(14, 0, 14, 0),
                                  HorizontalAlignment = HorizontalAlignment.Left };
        err.Name = "error";
        var ok = DlgUi.Btn(L("Đồng ý", "OK"), true, false);
        ok.Name = "ok";
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true);
        cancel.Name = "cancel";
        var btnBar = DlgUi.Bar(ok, cancel);
        btnBar.Margin = DlgUi.BarPad;
        var panel = new StackPanel();
        panel.Children.Add(grid);
        panel.Children.Add(err);
        panel.Children.Add(btnBar);
        var w = new AvaDialog
        {
            Title = st == null ? L("Tạo kiểu bảng mới", "Create New Table Style") : L("Sửa kiểu bảng: ", "Modify Table Style: ") + st.Name,
            Content = panel, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false
        };
        // All three boxes must parse, with the checks stopping at the first failure, and each
        // value must be above zero before anything is changed. An error keeps the form open.
        ok.Click += (_, _) => {
            if (!DlgUi3.Num(data, out double hd) || !DlgUi3.Num(header, out double hh) || !DlgUi3.Num(title, out double ht) ||
                hd <= 0 || hh <= 0 || ht <= 0)
            {
                err.Text = L("Cao chữ phải là số > 0", "Text heights must be numbers > 0");
                return;
            }
            if (st == null)
            {
                // TableStyleNew gets the raw name and returns null on success or an error key.
                // Done shows the trimmed name.
                string e = ScriptCmds.TableStyleNew(ed, name.Text ?? "", hd, hh, ht);
                if (e != null) { err.Text = Lang.T(e); return; }
                Done = L("Đã tạo kiểu bảng ", "Created table style ") + (name.Text ?? "").Trim();
            }
            else
            {
                ScriptCmds.TableStyleModify(ed, st, hd, hh, ht);
                Done = L("Đã sửa kiểu bảng ", "Modified table style ") + st.Name;
            }
            // Setting DialogResult to true is what the ShowModal check below tests. Cancel, or
            // closing the window, makes Edit return without refilling.
            w.DialogResult = true;
        };
        // Added after the validation handler, so it runs second and shows the error line only when
        // that handler set some text.
        ok.Click += (_, _) => err.IsVisible = !string.IsNullOrEmpty(err.Text);
        cancel.Click += (_, _) => w.Close();
        // A new style focuses the name box; a modify focuses the title height box. The text is
        // selected so typing replaces it.
        w.Opened += (_, _) => { var f = st == null ? name : title; f.Focus(); f.SelectAll(); };
        if (Dlg.ShowModal(w, this) != true) return;
        var sel = st;
        // After a create, the new style is found again by its trimmed name so that Fill selects
        // it.
        if (sel == null) ed.Doc.TableStyles.TryGet((name.Text ?? "").Trim(), out sel);
        Fill(sel);
        // Fill's ShowStyle replaced desc with the height summary, so the status line is put in
        // front of it.
        desc.Text = Done + "\n" + desc.Text;
    }
}
