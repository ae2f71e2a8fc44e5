/*
 * Builds a dialog that edits a schedule definition and previews it against the open drawing. The
 * definition covers the category, title, chosen columns, up to four filters, three sort levels,
 * grouping and total switches, four calculated columns C1–C4 and per-column formatting. The
 * controls are the only state: Def reads them into a fresh SchedDef and Load writes a SchedDef
 * back, so every edit handler ends in Changed, which rebuilds the preview grid from
 * KtSchedDef.Cells. Parallel key lists map list and combo indices to field keys, and the filling
 * flag silences handlers while code repopulates controls. Whenever the column lists change, the
 * current sort choices are read through Def first and reapplied by FillSorts, because sort combos
 * only offer chosen columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>Bảng thống kê — hộp thoại chọn trường của loại, bộ lọc và sắp xếp, xem trước trực tiếp
/// trên nội dung thật của bản vẽ, xuất CSV.</summary>
public sealed class ScheduleDialog : AvaDialog
{
    /// <summary>
    /// Set only by the OK button, and only when the definition has at least one column; it stays
    /// null when the dialog is cancelled or closed.
    /// </summary>
    public SchedDef Result { get; private set; }
    /// <summary>
    /// Picks the Vietnamese or English text of a label pair from Lang.En, checked each time a label
    /// is built.
    /// </summary>
    static string L(string vi, string en) { return Lang.En ? en : vi; }

    readonly CadEditor ed;
    readonly ComboBox cat;
    readonly TextBox title;
    readonly ListBox avail, chosen;
    /// <summary>
    /// Keys of the fields shown in the avail and chosen list boxes, index for index; chosenKeys
    /// order is the column order of the schedule. Keys are category field keys or calculated-column
    /// keys C1 to C4, and a key normally sits in only one of the two lists.
    /// </summary>
    readonly List<string> availKeys = new List<string>(), chosenKeys = new List<string>();
    /// <summary>
    /// Category codes in the same order as the cat combo items, so cat.SelectedIndex indexes this
    /// list directly.
    /// </summary>
    readonly List<string> catCodes = new List<string>();
    /// <summary>
    /// Field keys behind the filter and sort field combos; combo index 0 is "(none)", so index i
    /// maps to key i - 1. filterKeys holds every field of the category, sortKeys only the chosen
    /// columns.
    /// </summary>
    List<string> filterKeys = new List<string>(), sortKeys = new List<string>();
    /// <summary>
    /// One entry per filter row; fvals holds the value box of the same row at the same index.
    /// </summary>
    readonly List<ComboBox[]> filters = new List<ComboBox[]>();   // [trường, toán tử]
    readonly List<TextBox> fvals = new List<TextBox>();
    readonly List<ComboBox[]> sorts = new List<ComboBox[]>();     // [trường, chiều]
    readonly CheckBox grp, sub, tot, stt, lnk;
    /// <summary>
    /// Each calculated-column row as label box, expression box, decimals box and summable check
    /// box; the row position, not the label, decides its key C1…C4.
    /// </summary>
    readonly List<Tuple<TextBox, TextBox, TextBox, CheckBox>> calcs
        = new List<Tuple<TextBox, TextBox, TextBox, CheckBox>>();
    readonly TextBlock calcInfo;
    readonly ListBox fmtList;
    readonly TextBox fmtHead;
    readonly ComboBox fmtAlign, fmtDec, fmtUnit, fmtSum;
    readonly CheckBox fmtSym, fmtHide;
    readonly TextBlock fmtNote;
    /// <summary>
    /// Per-column format overrides by field key; only non-default formats are kept, and entries for
    /// columns moved back to the available list stay here but Def skips them.
    /// </summary>
    readonly Dictionary<string, SchedFmt> fmts = new Dictionary<string, SchedFmt>();
    /// <summary>
    /// fmtUnit item j maps to fmtUnits[j - 1]; item 0 always means the field's default unit.
    /// </summary>
    List<string> fmtUnits = new List<string>();                   // mã đơn vị có thể chọn của trường
    /// <summary>
    /// Key of the column currently shown in the formatting panel, or null when none is selected.
    /// </summary>
    string fmtKey;
    /// <summary>
    /// Background of the heading cells in the preview grid.
    /// </summary>
    static readonly IBrush HeadBrush = new SolidColorBrush(Color.FromRgb(46, 56, 66));
    /// <summary>
    /// Negative top and bottom margins pull stacked check boxes closer together.
    /// </summary>
    static readonly Thickness Tight = new Thickness(0, -2, 0, -2);
    readonly Grid grid;
    readonly TextBlock info;
    readonly TabControl tabs;
    /// <summary>
    /// True while code writes into controls, so change handlers neither rebuild the preview nor
    /// recurse. ShowLists, FmtRefresh, FmtShow, FillSorts and CalcChanged save and restore the
    /// previous value, so a nested fill does not end an outer one early.
    /// </summary>
    bool filling;
    /// <summary>
    /// Row count of the last preview; 0 while cleared or when no column is chosen, and -1 when
    /// building the rows threw.
    /// </summary>
    int lastRows = 0;

    /// <summary>
    /// Combo box factory shared by every dropdown in the dialog, with fixed width w.
    /// </summary>
    static ComboBox Combo(double w)
    {
        return new ComboBox
        {
            Width = w,
            MinHeight = 26,
            Padding = new Thickness(6, 1, 2, 1),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Wraps a tab body in a scroll viewer that scrolls vertically only, so long pages scroll while
    /// wide content is not given a horizontal bar.
    /// </summary>
    static TabItem Tab(string h, Control body)
    {
        return new TabItem
        {
            Header = new TextBlock { Text = h, FontSize = 12.5 },
            Padding = new Thickness(10, 2, 10, 2),
            MinHeight = 26,
            Content = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            }
        };
    }

    /// <summary>
    /// Dimmed, wrapping explanation text placed above a tab's rows.
    /// </summary>
    static TextBlock Note(string s)
    {
        return new TextBlock
        {
            Text = s,
            Foreground = DlgUi.Dim,
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    /// <summary>
    /// Builds the header, the five tabs, preview and buttons, wiring each edit to Changed,
    /// CalcChanged or FmtEdited, and only then loads start, or the default definition for category
    /// "CUA" when start is null.
    /// </summary>
    public ScheduleDialog(CadEditor e, SchedDef start)
    {
        ed = e;
        Title = L("Bảng thống kê", "Schedule Properties");
        DlgUi.Resizable(this, 780, 700, 700, 600);

        cat = Combo(200); title = DlgUi.Box("", double.NaN);
        avail = new ListBox { MinWidth = 200, Height = 220 };
        chosen = new ListBox { MinWidth = 200, Height = 220 };
        grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        info = new TextBlock { Foreground = DlgUi.Dim, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left };
        tabs = new TabControl { Height = 310, Padding = new Thickness(0) };
        cat.Name = "cat"; title.Name = "title"; avail.Name = "avail"; chosen.Name = "list";
        tabs.Name = "tabs"; grid.Name = "preview"; info.Name = "info";
        DlgUi.Compact(avail); DlgUi.Compact(chosen);
        // Codes and combo items come from the same KtSchedDef.Cats sequence, which keeps their
        // indices aligned.
        foreach (KtSchedDef.Cat k in KtSchedDef.Cats) catCodes.Add(k.Code);
        cat.ItemsSource = KtSchedDef.Cats.Select(x => Lang.X(x.Name)).ToList();
        // A change made by code (Load, TestSetCat) is ignored here; only a user pick resets the
        // definition through CatPicked.
        cat.SelectionChanged += delegate
        {
            if (!filling) CatPicked();
        };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        var lblCat = new TextBlock { Text = L("Loại cấu kiện:", "Category:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        var lblTitle = new TextBlock { Text = L("Tiêu đề:", "Title:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 0) };
        foreach (Control c in new Control[] { lblCat, cat, lblTitle })
        {
            DockPanel.SetDock(c, Dock.Left); head.Children.Add(c);
        }
        head.Children.Add(title);
        // The title is part of Def, so typing in it also rebuilds the preview.
        title.TextChanging += delegate
        {
            Changed();
        };

        // Trường có sẵn | [Thêm →] [← Bỏ] [Lên] [Xuống] | Trường của bảng
        var pickGrid = new Grid { Margin = new Thickness(8), ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = L("Trường có sẵn:", "Available fields:"), Margin = new Thickness(0, 0, 0, 3) });
        left.Children.Add(avail);
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        Func<string, string, Button> mk = delegate (string t, string name)
        {
            Button b = new Button { Content = t, Width = 96, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4, 2, 4, 2), HorizontalContentAlignment = HorizontalAlignment.Center, Name = name };
            mid.Children.Add(b); return b;
        };
        Button add = mk(L("Thêm →", "Add →"), "add"), rm = mk(L("← Bỏ", "← Remove"), "remove"),
               up = mk(L("Lên", "Move up"), "up"), dn = mk(L("Xuống", "Move down"), "down");
        var right = new StackPanel();
        right.Children.Add(new TextBlock { Text = L("Cột của bảng (theo thứ tự):", "Schedule fields (in order):"), Margin = new Thickness(0, 0, 0, 3) });
        right.Children.Add(chosen);
        Grid.SetColumn(mid, 1); Grid.SetColumn(right, 2);
        pickGrid.Children.Add(left); pickGrid.Children.Add(mid); pickGrid.Children.Add(right);
        add.Click += delegate
        {
            Move(true);
        };
        // Double-clicking either list moves its selected field across, the same as the Add and
        // Remove buttons.
        avail.DoubleTapped += delegate
        {
            Move(true);
        };
        rm.Click += delegate
        {
            Move(false);
        };
        chosen.DoubleTapped += delegate
        {
            Move(false);
        };
        up.Click += delegate
        {
            Shift(-1);
        };
        dn.Click += delegate
        {
            Shift(1);
        };

        // Lọc
        var filterP = new StackPanel { Margin = new Thickness(8) };
        filterP.Children.Add(Note(L("Chỉ lấy cấu kiện thỏa MỌI điều kiện (số so theo giá trị, chữ "
            + "không phân biệt dấu / hoa thường):",
            "Include only elements meeting ALL conditions (numbers by value, text ignoring case / accents):")));
        // Four filter rows; Def keeps every row whose field is set, and the note tells the user
        // all conditions must hold.
        for (int i = 0; i < 4; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            ComboBox f = Combo(220), op = Combo(110);
            op.Margin = new Thickness(6, 0, 6, 0);
            TextBox v = DlgUi.Box("", 180);
            f.Name = "flt" + i; op.Name = "fltop" + i; v.Name = "fltval" + i;
            op.ItemsSource = KtSchedDef.Ops.Select(o => Lang.X(o)).ToList();
            op.SelectedIndex = 0;
            f.SelectionChanged += delegate
            {
                Changed();
            };
            op.SelectionChanged += delegate
            {
                Changed();
            };
            v.TextChanging += delegate
            {
                Changed();
            };
            row.Children.Add(new TextBlock
            {
                Text = i == 0 ? L("Lọc theo", "Filter by") : L("và", "and"),
                Width = 60,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(f);
            row.Children.Add(op);
            row.Children.Add(v);
            filterP.Children.Add(row);
            filters.Add(new[] { f, op });
            fvals.Add(v);
        }

        // Sắp xếp / gộp
        var sortP = new StackPanel { Margin = new Thickness(8) };
        // Three sort levels; the subtotal switch groups by the first one, as its label says.
        for (int i = 0; i < 3; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            ComboBox f = Combo(220), dir = Combo(110);
            dir.Margin = new Thickness(6, 0, 0, 0);
            f.Name = "sort" + i;
            dir.Name = "sortdir" + i;
            dir.ItemsSource = new List<string> { L("Tăng dần", "Ascending"), L("Giảm dần", "Descending") };
            dir.SelectedIndex = 0;
            f.SelectionChanged += delegate
            {
                Changed();
            };
            dir.SelectionChanged += delegate
            {
                Changed();
            };
            row.Children.Add(new TextBlock
            {
                Text = i == 0 ? L("Sắp theo", "Sort by") : L("rồi theo", "Then by"),
                Width = 60,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(f);
            row.Children.Add(dir);
            sortP.Children.Add(row);
            sorts.Add(new[] { f, dir });
        }
        // All five switches feed straight into Def and refresh the preview when toggled.
        grp = new CheckBox(); SetText(grp,
            L("Gộp các dòng giống nhau (cộng số lượng, dài, diện tích…) — bỏ = mỗi cấu kiện một dòng",
              "Group identical rows (sum count, length, area…) — off = itemize every instance"));
        sub = new CheckBox(); SetText(sub, L("Dòng cộng sau mỗi nhóm của trường sắp xếp đầu",
            "Subtotal row after each group of the first sort field"));
        tot = new CheckBox(); SetText(tot, L("Dòng tổng cộng", "Grand total row"));
        stt = new CheckBox(); SetText(stt, L("Cột STT", "Row number column"));
        lnk = new CheckBox(); SetText(lnk, L("Gồm cấu kiện của mô hình Lorlefen liên kết (LKDCAD) — cột \"Tệp\"",
            "Include elements of linked Lorlefen models (LKDCAD) — \"File\" column"));
        grp.Name = "group"; sub.Name = "subtotal"; tot.Name = "total"; stt.Name = "stt"; lnk.Name = "links";
        foreach (CheckBox c in new[] { grp, sub, tot, stt, lnk })
        {
            c.Margin = Tight; c.IsCheckedChanged += delegate
            {
                Changed();
            }; sortP.Children.Add(c);
        }

        // Trường tính — C1…C4, công thức trên các trường số (+ − * / ^, ngoặc)
        var calcP = new StackPanel { Margin = new Thickness(8) };
        calcP.Children.Add(Note(L("Cột tính từ các trường số của loại (+ − * / ^, ngoặc, ROUND(x; n),"
            + " MIN, MAX, ABS, SQRT, CEIL, FLOOR, IF(a > b; x; y)) — vd. DTICH*1,05 (hao hụt 5 %):",
            "Columns computed from the category's numeric fields (+ − * / ^, parentheses, ROUND(x; n),"
            + " MIN, MAX, ABS, SQRT, CEIL, FLOOR, IF(a > b; x; y)) — e.g. DTICH*1.05 (5 % waste):")));
        // Four calculated-column rows; the decimals box starts at "2", the same value CalcDefs
        // uses when the text is not a number.
        for (int i = 0; i < 4; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            TextBox nm = DlgUi.Box("", 150), ex = DlgUi.Box("", 230), de = DlgUi.Box("2", 44);
            ex.Margin = new Thickness(6, 0, 6, 0); de.MinWidth = 0;
            CheckBox sm = new CheckBox { Content = "Σ", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            nm.Name = "calcname" + i; ex.Name = "calcexpr" + i; de.Name = "calcdec" + i; sm.Name = "calcsum" + i;
            ToolTip.SetTip(sm, L("Cộng được (dòng cộng / tổng cộng)", "Summable (subtotal / grand total rows)"));
            // Any edit of a calc row goes through CalcChanged, which can add or remove the column
            // from the lists, not just refresh the preview.
            nm.TextChanging += delegate
            {
                CalcChanged();
            };
            ex.TextChanging += delegate
            {
                CalcChanged();
            };
            de.TextChanging += delegate
            {
                CalcChanged();
            };
            sm.IsCheckedChanged += delegate
            {
                CalcChanged();
            };
            row.Children.Add(new TextBlock
            {
                Text = "C" + (i + 1),
                Width = 26,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(nm);
            row.Children.Add(ex);
            row.Children.Add(new TextBlock
            {
                Text = L("số lẻ", "dec."),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            row.Children.Add(de);
            row.Children.Add(sm);
            calcP.Children.Add(row);
            calcs.Add(Tuple.Create(nm, ex, de, sm));
        }
        calcInfo = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        calcInfo.Name = "calcinfo";
        calcP.Children.Add(calcInfo);

        // Định dạng — tên cột / căn lề / số lẻ / đơn vị / tổng, từng cột một
        fmtList = new ListBox { MinWidth = 200, Height = 240 };
        fmtHead = DlgUi.Box("", 230);
        fmtAlign = Combo(170); fmtDec = Combo(170); fmtUnit = Combo(170); fmtSum = Combo(170);
        fmtSym = new CheckBox(); fmtHide = new CheckBox();
        fmtNote = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, MaxWidth = 330, Margin = new Thickness(0, 6, 0, 0) };
        var fmtP = new Grid { Margin = new Thickness(8), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var fl = new StackPanel();
        fl.Children.Add(new TextBlock { Text = L("Cột của bảng:", "Schedule fields:"), Margin = new Thickness(0, 0, 0, 3) });
        fl.Children.Add(fmtList);
        var fc = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), Margin = new Thickness(12, 0, 0, 0) };
        fmtList.Name = "fmtlist"; fmtHead.Name = "fmthead"; fmtAlign.Name = "fmtalign"; fmtDec.Name = "fmtdec";
        fmtUnit.Name = "fmtunit"; fmtSum.Name = "fmtsum"; fmtSym.Name = "fmtsym"; fmtHide.Name = "fmthide"; fmtNote.Name = "fmtnote";
        DlgUi.Compact(fmtList);
        // Items 0 to 3 stand for the stored alignment codes "", "L", "C", "R", as FmtShow and
        // FmtEdited convert them.
        fmtAlign.ItemsSource = new List<string>
        {
            L("Mặc định (giữa)", "Default (center)"),
            L("Trái", "Left"), L("Giữa", "Center"), L("Phải", "Right")
        };
        // Item 0 is the field default, stored as -1; item k stands for k - 1 decimals, so 0 to 6.
        fmtDec.ItemsSource = new List<string>
        {
            L("Theo trường", "Field default"), "0", "1", "2", "3", "4", "5", "6"
        };
        // Items 0, 1, 2 map to stored Sum values -1, 1 and 0.
        fmtSum.ItemsSource = new List<string> { L("Theo trường", "Field default"), L("Cộng tổng", "Calculate totals"), L("Không cộng", "No totals") };
        SetText(fmtSym, L("Hiện ký hiệu đơn vị trong ô", "Show unit symbol in cells"));
        SetText(fmtHide, L("Ẩn cột (vẫn lọc / sắp xếp / gộp theo cột này)", "Hidden field (still filters / sorts / groups)"));
        // fri is the next free grid row; fmtRow puts the label in column 0 and the control in
        // column 1 of that row, then advances it.
        int fri = 0;
        Action<string, Control> fmtRow = delegate (string lbl, Control ctl)
        {
            fc.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var tb = new TextBlock { Text = lbl, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) };
            ctl.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(tb, fri); Grid.SetRow(ctl, fri); Grid.SetColumn(ctl, 1);
            fc.Children.Add(tb); fc.Children.Add(ctl); fri++;
        };
        fmtRow(L("Tên cột:", "Heading:"), fmtHead);
        fmtRow(L("Căn lề:", "Alignment:"), fmtAlign);
        fmtRow(L("Số lẻ:", "Decimals:"), fmtDec);
        fmtRow(L("Đơn vị:", "Units:"), fmtUnit);
        fmtRow(L("Tổng:", "Totals:"), fmtSum);
        // The two check boxes and the note span both columns below the labelled rows; only check
        // boxes get the tight margin.
        foreach (Control c in new Control[] { fmtSym, fmtHide, fmtNote })
        {
            fc.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            c.Margin = c is CheckBox ? Tight : c.Margin;
            Grid.SetRow(c, fri); Grid.SetColumnSpan(c, 2);
            fc.Children.Add(c); fri++;
        }
        Grid.SetColumn(fc, 1);
        fmtP.Children.Add(fl); fmtP.Children.Add(fc);
        // FmtRefresh repopulates fmtList under filling and then calls FmtShow itself, so this
        // handler only reacts to a user selection.
        fmtList.SelectionChanged += delegate
        {
            if (!filling) FmtShow();
        };
        fmtHead.TextChanging += delegate
        {
            FmtEdited();
        };
        foreach (ComboBox c in new[] { fmtAlign, fmtDec, fmtUnit, fmtSum })
        {
            c.SelectionChanged += delegate
            {
                FmtEdited();
            };
        }
        fmtSym.IsCheckedChanged += delegate
        {
            FmtEdited();
        };
        fmtHide.IsCheckedChanged += delegate
        {
            FmtEdited();
        };

        tabs.Items.Add(Tab(L("Cột", "Fields"), pickGrid));
        tabs.Items.Add(Tab(L("Lọc", "Filter"), filterP));
        tabs.Items.Add(Tab(L("Sắp xếp / gộp", "Sorting / Grouping"), sortP));
        tabs.Items.Add(Tab(L("Trường tính", "Calculated"), calcP));
        tabs.Items.Add(Tab(L("Định dạng", "Formatting"), fmtP));
        tabs.SelectedIndex = 0;

        var previewLbl = new TextBlock
        {
            Text = L("Xem trước (nội dung thật của bản vẽ):", "Preview (actual drawing content):"),
            Margin = new Thickness(0, 10, 0, 3)
        };
        var preview = new Border
        {
            BorderBrush = DlgUi.Frame,
            BorderThickness = new Thickness(1),
            MinHeight = 120,
            Child = new ScrollViewer
            {
                Content = grid,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            }
        };

        Button csv = DlgUi.Btn(L("Xuất CSV…", "Export CSV..."), false, false);
        Button ok = DlgUi.Btn(L("Đồng ý", "OK"), true, false);
        Button no = DlgUi.Btn(L("Thôi", "Cancel"), false, true);
        csv.Name = "csv"; ok.Name = "ok"; no.Name = "cancel";
        csv.Click += delegate
        {
            ExportCsv();
        };
        // An empty column list leaves the dialog open with a message, so Result never receives a
        // definition without fields.
        ok.Click += delegate
        {
            SchedDef d = Def();
            if (d.Fields.Count == 0)
            {
                info.Text = L("Cần ít nhất một cột.", "At least one field is required.");
            }
            else
            {
                Result = d; DialogResult = true;
            }
        };
        no.Click += delegate
        {
            Close();
        };

        // The preview border is added last so LastChildFill gives it the remaining height, with
        // info docked below it.
        var content = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(tabs, Dock.Top);
        DockPanel.SetDock(previewLbl, Dock.Top);
        DockPanel.SetDock(info, Dock.Bottom);
        content.Children.Add(head);
        content.Children.Add(tabs);
        content.Children.Add(previewLbl);
        content.Children.Add(info);
        content.Children.Add(preview);
        Content = DlgUi.Shell(content, DlgUi.BarLR(new Control[] { csv }, new[] { ok, no }), false);
        // Load with withCat true also selects the category and sets the title, and ends with the
        // Changed call that draws the first preview.
        Load(start ?? KtSchedDef.Default("CUA"), true);
    }

    /// <summary>
    /// Check box captions are wrapping text blocks capped at 540 wide, so long labels break instead
    /// of widening the dialog.
    /// </summary>
    static void SetText(CheckBox cb, string text)
    {
        cb.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 540 };
    }

    /// <summary>
    /// Category of the current combo selection; without a valid selection it falls back to "CUA",
    /// the same code the constructor uses for a null start.
    /// </summary>
    KtSchedDef.Cat CurCat
    {
        get
        {
            int i = cat.SelectedIndex;
            return KtSchedDef.CatOf(i >= 0 && i < catCodes.Count ? catCodes[i] : "CUA");
        }
    }

    /// <summary>Đổi loại → mặc định cho loại mới (giữ tiêu đề nếu người dùng đã tự đặt).</summary>
    void CatPicked()
    {
        int i = cat.SelectedIndex;
        if (i < 0 || i >= catCodes.Count) return;
        SchedDef d = KtSchedDef.Default(catCodes[i]);
        // The title counts as user-set unless it is blank or equals the default title of any
        // category; so a default title still showing is replaced by the new category's title,
        // while a typed one is kept.
        if (string.IsNullOrWhiteSpace(title.Text)
            || KtSchedDef.Cats.Any(c => c.DefTitle == title.Text))
        {
            // Written under filling so the title's handler does not rebuild the preview before
            // Load has replaced the rest of the definition.
            filling = true; title.Text = d.Title ?? ""; filling = false;
        }
        // withCat false keeps the category selection and title, replacing columns, filters, sorts,
        // calcs and formats.
        Load(d, false);
    }

    /// <summary>
    /// Display text for a key: a category field's translated label, else the calc's label or its
    /// key when the label is empty, else the raw key; a trailing Σ marks summable fields and calcs.
    /// </summary>
    static string LabelOf(KtSchedDef.Cat c, List<SchedCalc> cs, string k)
    {
        SchedField f = c.Field(k);
        if (f != null) return Lang.X(f.Label) + (f.Sum ? "  Σ" : "");
        SchedCalc q = cs.FirstOrDefault(x => x.Key == k);
        return q == null ? k : (string.IsNullOrEmpty(q.Label) ? q.Key : q.Label) + (q.Sum ? "  Σ" : "");
    }
    /// <summary>
    /// Key of the list box's selected item, or null when nothing valid is selected.
    /// </summary>
    static string KeyAt(ListBox lb, List<string> keys)
    {
        int i = lb.SelectedIndex;
        return i >= 0 && i < keys.Count ? keys[i] : null;
    }

    /// <summary>
    /// Rebuilds both field lists from the key lists and reselects sa and sc by key; a key missing
    /// from its list gives IndexOf -1, which clears that selection. It also rebuilds the formatting
    /// list, keeping it in step with chosenKeys.
    /// </summary>
    void ShowLists(string sa, string sc)
    {
        bool f = filling; filling = true;
        List<SchedCalc> cs = CalcDefs();
        KtSchedDef.Cat c = CurCat;
        avail.ItemsSource = availKeys.Select(k => LabelOf(c, cs, k)).ToList();
        chosen.ItemsSource = chosenKeys.Select(k => LabelOf(c, cs, k)).ToList();
        avail.SelectedIndex = sa == null ? -1 : availKeys.IndexOf(sa);
        chosen.SelectedIndex = sc == null ? -1 : chosenKeys.IndexOf(sc);
        FmtRefresh();
        filling = f;
    }

    /// <summary>Liệt kê cột của bảng dựng lại danh sách (dấu "(ẩn)" theo cột), giữ chọn khi có thể.</summary>
    void FmtRefresh()
    {
        // Keeps the column previously shown selected if it is still chosen, otherwise the first
        // column; after removing the column being formatted, the panel moves to column 0, or to
        // nothing when no column is left.
        bool f = filling; filling = true;
        KtSchedDef.Cat c = CurCat;
        List<SchedCalc> cs = CalcDefs();
        fmtList.ItemsSource = chosenKeys.Select(k => LabelOf(c, cs, k)
            + (fmts.ContainsKey(k) && fmts[k].Hide ? L("  (ẩn)", "  (hidden)") : "")).ToList();
        int i = fmtKey == null ? -1 : chosenKeys.IndexOf(fmtKey);
        if (i < 0 && chosenKeys.Count > 0) i = 0;
        fmtList.SelectedIndex = i;
        // filling is restored before FmtShow, which guards itself.
        filling = f; FmtShow();
    }
    /// <summary>
    /// Returns a copy, so callers can change it without altering the stored override; an unknown or
    /// null key yields a blank format carrying only the key.
    /// </summary>
    SchedFmt FmtGet(string key)
    {
        SchedFmt m;
        return fmts.TryGetValue(key ?? "", out m)
            ? new SchedFmt { Key = m.Key, Head = m.Head, Align = m.Align, Dec = m.Dec, Unit = m.Unit,
                Sym = m.Sym, Hide = m.Hide, Sum = m.Sum }
            : new SchedFmt { Key = key ?? "" };
    }
    /// <summary>Nạp trường đang chọn vào các ô định dạng.</summary>
    void FmtShow()
    {
        // Loads the selected column's stored format into the panel and rebuilds the unit list for
        // its field, all under filling so none of these writes reaches FmtEdited.
        bool f = filling; filling = true;
        int i = fmtList.SelectedIndex;
        fmtKey = i >= 0 && i < chosenKeys.Count ? chosenKeys[i] : null;
        // A definition holding only the current calcs lets FieldOf resolve a key like C2 to the
        // calculated column as typed right now.
        SchedField fld = fmtKey == null ? null : KtSchedDef.FieldOf(CurCat, new SchedDef { Calcs = CalcDefs() }, fmtKey);
        SchedFmt m = FmtGet(fmtKey);
        bool has = fld != null;
        // Every format control is disabled when the selected key resolves to no field.
        foreach (Control c in new Control[]
        {
            fmtHead, fmtAlign, fmtDec, fmtUnit, fmtSum, fmtSym, fmtHide
        }) c.IsEnabled = has;
        fmtHead.Text = m.Head ?? "";
        fmtHead.Watermark = fld != null ? Lang.X(fld.Label) : "";
        // Stored format to control index: Dec 2 shows item 3 ("2"), Dec -1 shows item 0, and
        // values above 6 are capped at item 7.
        fmtAlign.SelectedIndex = m.Align == "L" ? 1 : m.Align == "C" ? 2 : m.Align == "R" ? 3 : 0;
        fmtDec.SelectedIndex = m.Dec < 0 ? 0 : Math.Min(7, m.Dec + 1);
        // Decimals and totals apply only to numeric fields; has is tested first so fld is not read
        // when null.
        fmtDec.IsEnabled = has && fld.Num;
        string baseU = KtSchedDef.BaseUnit(fld);
        fmtUnits = KtSchedDef.UnitsFor(fld).ToList();
        List<string> units = new List<string>
        {
            baseU != null ? L("Theo trường (", "Field default (") + KtSchedDef.UnitSym(baseU) + ")"
                : L("(không có đơn vị)", "(no units)")
        };
        units.AddRange(fmtUnits.Select(KtSchedDef.UnitSym));
        fmtUnit.ItemsSource = units;
        // A unit not offered for this field gives IndexOf -1, so the selection falls back to item
        // 0, the field default.
        fmtUnit.SelectedIndex = string.IsNullOrEmpty(m.Unit) ? 0
            : Math.Max(0, fmtUnits.IndexOf(m.Unit) + 1);
        fmtUnit.IsEnabled = has && fmtUnits.Count > 0;
        fmtSym.IsChecked = m.Sym;
        fmtSym.IsEnabled = has && baseU != null;
        fmtHide.IsChecked = m.Hide;
        fmtSum.SelectedIndex = m.Sum < 0 ? 0 : m.Sum == 1 ? 1 : 2;
        fmtSum.IsEnabled = has && fld.Num;
        // Summarises the field's key, type, base unit, default decimals and whether it totals by
        // default.
        fmtNote.Text = fld == null ? ""
            : L("Trường ", "Field ") + fld.Key + (fld.Num
            ? L(" — số", " — numeric") + (baseU != null ? ", " + L("đơn vị ", "unit ") + KtSchedDef.UnitSym(baseU) : "")
            + L(", số lẻ mặc định ", ", default decimals ") + fld.Dec + (fld.Sum ? L(", cộng tổng", ", totals") : "")
            : L(" — chữ", " — text"));
        filling = f;
    }
    void FmtEdited()
    {
        // Ignores control changes made by FmtShow or FmtRefresh, and edits while no column is
        // selected.
        if (filling || fmtKey == null) return;
        // Inverse of the mapping in FmtShow: decimals item 3 gives Dec 2, totals item 2 gives Sum
        // 0, and a unit index outside 1..fmtUnits.Count gives the empty default unit.
        SchedFmt m = new SchedFmt
        {
            Key = fmtKey,
            Head = (fmtHead.Text ?? "").Trim(),
            Align = new[] { "", "L", "C", "R" }[Math.Max(0, Math.Min(3, fmtAlign.SelectedIndex))],
            Dec = fmtDec.SelectedIndex <= 0 ? -1 : fmtDec.SelectedIndex - 1,
            Unit = fmtUnit.SelectedIndex > 0 && fmtUnit.SelectedIndex <= fmtUnits.Count
                ? fmtUnits[fmtUnit.SelectedIndex - 1] : "",
            Sym = fmtSym.IsChecked == true,
            Hide = fmtHide.IsChecked == true,
            Sum = fmtSum.SelectedIndex == 1 ? 1 : fmtSum.SelectedIndex == 2 ? 0 : -1
        };
        // rehide records the previous hidden state; the list is rebuilt only when it flips, since
        // only then does the "(hidden)" mark change.
        bool rehide = fmts.ContainsKey(fmtKey) && fmts[fmtKey].Hide;
        // A format equal to the defaults is dropped rather than stored, keeping fmts limited to
        // real overrides.
        if (m.IsDefault) fmts.Remove(fmtKey); else fmts[fmtKey] = m;
        if (rehide != m.Hide) FmtRefresh();
        Changed();
    }

    /// <summary>
    /// Reads the four calc rows, skipping rows with an empty expression; the key comes from the row
    /// position, so an expression in the third row is C3 even when rows one and two are blank.
    /// Decimals are clamped to 0..6 and default to 2 when not a number: "9" gives 6, "-1" gives 0,
    /// "x" gives 2.
    /// </summary>
    List<SchedCalc> CalcDefs()
    {
        List<SchedCalc> list = new List<SchedCalc>();
        for (int i = 0; i < calcs.Count; i++)
        {
            Tuple<TextBox, TextBox, TextBox, CheckBox> c = calcs[i];
            string expr = (c.Item2.Text ?? "").Trim();
            if (expr.Length == 0) continue;
            int d;
            list.Add(new SchedCalc
            {
                Key = "C" + (i + 1), Label = (c.Item1.Text ?? "").Trim(), Expr = expr,
                Dec = int.TryParse(c.Item3.Text, out d) ? Math.Max(0, Math.Min(6, d)) : 2, Sum = c.Item4.IsChecked == true
            });
        }
        return list;
    }
    /// <summary>Dòng thông tin dưới các ô tính — lỗi công thức và các trường số dùng được của loại.</summary>
    void CalcInfo(List<SchedCalc> cs, KtSchedDef.Cat c)
    {
        // Checks each expression against the category's numeric field keys plus the calc keys
        // ordered before it, so C3 may use C1 and C2 but not itself or C4; each error is listed
        // with its key, followed by the usable numeric fields.
        List<string> bad = new List<string>();
        foreach (SchedCalc q in cs)
        {
            string e = KtSchedDef.Calc.Check(q.Expr,
                c.Fields.Where(f => f.Num).Select(f => f.Key).Concat(
                cs.Where(x => string.CompareOrdinal(x.Key, q.Key) < 0).Select(x => x.Key)));
            if (e != null) bad.Add(q.Key + ": " + Lang.T(e));
        }
        calcInfo.Text = (bad.Count > 0 ? string.Join("; ", bad) + " — " : "") + L("Trường số: ", "Numeric fields: ")
            + string.Join(", ", c.Fields.Where(f => f.Num).Select(f => f.Key + " (" + Lang.X(f.Label) + ")"));
    }
    /// <summary>
    /// Handles any edit of a calc row: refreshes the info line, brings the field lists in line with
    /// the set of non-empty calcs, then rebuilds the sort combos and the preview.
    /// </summary>
    void CalcChanged()
    {
        if (filling) return;
        List<SchedCalc> cs = CalcDefs();
        KtSchedDef.Cat c = CurCat;
        CalcInfo(cs, c);
        // Cột tính biến khỏi danh sách thì bỏ khỏi bảng.
        bool old = filling; filling = true;
        // Sort choices are read before the lists change, while sortKeys still matches the sort
        // combos; FillSorts then restores them by key.
        List<SchedSort> want = Def().Sorts;
        string sa = KeyAt(avail, availKeys), sc = KeyAt(chosen, chosenKeys);
        // A key starting with "C" survives when it is a real field of the category, so only keys
        // of calcs whose expression was cleared are dropped.
        foreach (List<string> l in new List<string>[] { availKeys, chosenKeys })
            l.RemoveAll(k => k.StartsWith("C") && c.Field(k) == null && !cs.Any(q => q.Key == k));
        // Cột tính mới chưa nằm trong bảng nào => đưa vào bảng các cột.
        foreach (SchedCalc q in cs)
            if (!availKeys.Contains(q.Key) && !chosenKeys.Contains(q.Key)) chosenKeys.Add(q.Key);
        // Selections are restored by key; a removed key simply ends with no selection.
        ShowLists(sa, sc);
        FillSorts(want);
        // Changed runs after filling is restored, so the preview shows the new column set.
        filling = old; Changed();
    }

    /// <summary>Nạp cấu hình vào các ô — lọc/sắp nối theo CÙNG TÊN TRƯỜNG (lưu tên chứ không lưu số
    /// cột), các trường không có của loại thì bỏ qua.</summary>
    void Load(SchedDef d, bool withCat)
    {
        // Everything below writes controls, so filling stays true until the end and a single
        // Changed draws the preview.
        filling = true;
        if (withCat)
        {
            // An unknown category code leaves the combo selection as it was.
            int i = catCodes.IndexOf(d.Cat);
            if (i >= 0) cat.SelectedIndex = i;
            title.Text = d.Title ?? "";
        }
        KtSchedDef.Cat c = KtSchedDef.CatOf(d.Cat);
        // Calc boxes are filled first because ShowLists, FillSorts and CalcInfo read the calcs
        // back from these boxes, not from d.
        for (int i = 0; i < calcs.Count; i++)
        {
            SchedCalc q = d.Calcs.FirstOrDefault(x => x.Key == "C" + (i + 1));
            calcs[i].Item1.Text = q == null ? "" : q.Label ?? "";
            calcs[i].Item2.Text = q == null ? "" : q.Expr ?? "";
            calcs[i].Item3.Text = q == null ? "2" : "" + q.Dec;
            calcs[i].Item4.IsChecked = q != null && q.Sum;
        }
        availKeys.Clear(); chosenKeys.Clear();
        fmts.Clear(); fmtKey = null;
        // Null, keyless and default formats are skipped, so fmts holds only real overrides before
        // the lists show their "(hidden)" marks.
        foreach (SchedFmt m in d.Fmts)
            if (m != null && !string.IsNullOrEmpty(m.Key) && !m.IsDefault) fmts[m.Key] = m;
        // Chosen columns keep d's order, skipping keys that resolve to nothing; the available list
        // gets the category fields, then d's calcs, that are not in d.Fields.
        foreach (string k in d.Fields)
            if (KtSchedDef.FieldOf(c, d, k) != null) chosenKeys.Add(k);
        foreach (SchedField f in c.Fields)
            if (!d.Fields.Contains(f.Key)) availKeys.Add(f.Key);
        foreach (SchedCalc q in d.Calcs)
            if (!d.Fields.Contains(q.Key)) availKeys.Add(q.Key);
        ShowLists(null, null);
        // Filter combos offer only the category's own fields, not calcs; a stored filter on an
        // unknown field or operator falls back to item 0.
        filterKeys = c.Fields.Select(x => x.Key).ToList();
        List<string> fkeys = new List<string> { L("(không)", "(none)") };
        fkeys.AddRange(c.Fields.Select(x => Lang.X(x.Label)));
        for (int i = 0; i < filters.Count; i++)
        {
            ComboBox fl = filters[i][0];
            // Each combo gets its own copy of the item list.
            fl.ItemsSource = fkeys.ToList();
            SchedFilter x = i < d.Filters.Count ? d.Filters[i] : null;
            fl.SelectedIndex = x == null ? 0 : Math.Max(0, filterKeys.IndexOf(x.Field) + 1);
            filters[i][1].SelectedIndex = x == null ? 0 : Math.Max(0, Array.IndexOf(KtSchedDef.Ops, x.Op));
            fvals[i].Text = x == null ? "" : x.Value ?? "";
        }
        grp.IsChecked = d.Group;
        sub.IsChecked = d.Sub;
        tot.IsChecked = d.Total;
        stt.IsChecked = d.Stt;
        lnk.IsChecked = d.Links;
        // FillSorts reads chosenKeys, so it must run after the field lists are loaded.
        FillSorts(d.Sorts);
        CalcInfo(CalcDefs(), c);
        filling = false; Changed();
    }

    /// <summary>
    /// Fills the sort combos from the chosen columns in their current order and selects each wanted
    /// level by field key; a field no longer chosen, or a level beyond want, shows "(none)"
    /// ascending.
    /// </summary>
    void FillSorts(List<SchedSort> want)
    {
        bool old = filling; filling = true;
        KtSchedDef.Cat c = CurCat;
        // A definition holding just the calcs lets FieldOf resolve calc keys to labels; keys that
        // resolve to nothing show as the raw key.
        SchedDef sd = new SchedDef { Calcs = CalcDefs() };
        sortKeys = chosenKeys.ToList();
        List<string> skeys = new List<string> { L("(không)", "(none)") };
        foreach (string k in sortKeys)
        {
            SchedField fld = KtSchedDef.FieldOf(c, sd, k);
            skeys.Add(fld != null ? Lang.X(fld.Label) : k);
        }
        for (int i = 0; i < sorts.Count; i++)
        {
            ComboBox fl = sorts[i][0];
            fl.ItemsSource = skeys.ToList();
            SchedSort x = want != null && i < want.Count ? want[i] : null;
            fl.SelectedIndex = x == null ? 0 : Math.Max(0, sortKeys.IndexOf(x.Field) + 1);
            ComboBox sd2 = sorts[i][1];
            sd2.SelectedIndex = x != null && x.Desc ? 1 : 0;
        }
        filling = old;
    }

    /// <summary>
    /// Moves the field selected in avail (add) or chosen (remove) to the end of the other list.
    /// </summary>
    void Move(bool add)
    {
        MoveAt(add, (add ? avail : chosen).SelectedIndex);
    }
    /// <summary>
    /// Does nothing for an out-of-range index. After the move the source list selects the item that
    /// slid into the vacated slot, or its last item: removing index 2 from [A, B, C] selects B, and
    /// the moved key is selected in the target list.
    /// </summary>
    void MoveAt(bool add, int i)
    {
        List<string> from = add ? availKeys : chosenKeys, to = add ? chosenKeys : availKeys;
        if (i < 0 || i >= from.Count) return;
        string k = from[i];
        List<SchedSort> want = Def().Sorts;   // giữ chữ ký sắp xếp đang có qua lần dựng danh sách
        from.RemoveAt(i); to.Add(k);
        string na = from.Count > 0 ? from[Math.Min(i, from.Count - 1)] : null;
        ShowLists(add ? na : k, add ? k : na);
        FillSorts(want);
        Changed();
    }
    void Shift(int d)
    {
        ShiftAt(chosen.SelectedIndex, d);
    }
    /// <summary>
    /// Moves the chosen column at i by d places, -1 up and +1 down; moving past either end, such as
    /// i = 0 with d = -1, does nothing. Sorts are read first and restored by key as in MoveAt.
    /// </summary>
    void ShiftAt(int i, int d)
    {
        int j = i + d;
        if (i < 0 || i >= chosenKeys.Count || j < 0 || j >= chosenKeys.Count) return;
        List<SchedSort> want = Def().Sorts;
        string k = chosenKeys[i];
        chosenKeys.RemoveAt(i); chosenKeys.Insert(j, k);
        ShowLists(KeyAt(avail, availKeys), k);
        FillSorts(want);
        Changed();
    }

    /// <summary>
    /// Builds a new definition from the current controls; the preview, OK, CSV export and the test
    /// hooks all use it. It does not look at filling, so it is also called in the middle of fills.
    /// </summary>
    SchedDef Def()
    {
        SchedDef d = new SchedDef
        {
            Cat = CurCat.Code,
            Title = (title.Text ?? "").Trim(),
            Group = grp.IsChecked == true,
            Sub = sub.IsChecked == true,
            Total = tot.IsChecked == true,
            Stt = stt.IsChecked == true,
            Links = lnk.IsChecked == true
        };
        d.Fields = chosenKeys.ToList();
        d.Calcs = CalcDefs();
        // Formats are attached only for chosen columns with a non-default override, each as a copy
        // from FmtGet.
        foreach (string k in chosenKeys)
        {
            SchedFmt m;
            if (fmts.TryGetValue(k, out m) && !m.IsDefault)
                d.SetFmt(FmtGet(k));
        }
        // A filter row counts only when its field is past "(none)"; the operator index is clamped
        // into KtSchedDef.Ops and the value is trimmed, and an empty value is still added.
        for (int i = 0; i < filters.Count; i++)
        {
            int fi = filters[i][0].SelectedIndex;
            string fk = fi >= 1 && fi <= filterKeys.Count ? filterKeys[fi - 1] : null;
            if (!string.IsNullOrEmpty(fk))
                d.Filters.Add(new SchedFilter
                {
                    Field = fk,
                    Op = KtSchedDef.Ops[Math.Max(0, Math.Min(KtSchedDef.Ops.Length - 1, filters[i][1].SelectedIndex))],
                    Value = (fvals[i].Text ?? "").Trim()
                });
        }
        // Levels without a field are skipped, so a second level set while the first is "(none)"
        // becomes the first sort.
        for (int i = 0; i < sorts.Count; i++)
        {
            int fi = sorts[i][0].SelectedIndex;
            string fk = fi >= 1 && fi <= sortKeys.Count ? sortKeys[fi - 1] : null;
            if (!string.IsNullOrEmpty(fk))
                d.Sorts.Add(new SchedSort { Field = fk, Desc = sorts[i][1].SelectedIndex == 1 });
        }
        return d;
    }

    /// <summary>Dựng lại lưới xem trước từ dữ liệu thật của bản vẽ mỗi lần sửa (tối đa 60 dòng đầu).</summary>
    void Changed()
    {
        // Returns during fills so a batch of control writes redraws once, through the caller's
        // final Changed.
        if (filling) return;
        grid.Children.Clear();
        grid.RowDefinitions.Clear(); grid.ColumnDefinitions.Clear();
        // Grid and row count are cleared first, so an empty or failing definition leaves no stale
        // preview.
        lastRows = 0;
        SchedDef d = Def();
        if (d.Fields.Count == 0)
        {
            info.Text = L("Chọn ít nhất một cột.", "Choose at least one field."); return;
        }
        string[] heads;
        double?[] vals;
        string[] aligns;
        List<string[]> rows;
        try
        {
            // Any exception from building the rows becomes the info text and marks lastRows -1.
            rows = KtSchedDef.Cells(ed.Doc, d, out heads, out vals, out aligns);
        }
        catch (Exception ex)
        {
            lastRows = -1;
            info.Text = ex.Message;
            return;
        }
        // Headings and alignments are kept for the preview test properties.
        lastHeads = heads;
        lastAligns = aligns;
        IBrush frame = DlgUi.Frame;
        for (int c = 0; c < heads.Length; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        const int show = 60;
        // Grid row 0 holds the headings and rows 1..n the first n data rows, n being at most 60;
        // 75 rows give 61 grid rows and a note that only the first 60 are shown.
        int n = Math.Min(rows.Count, show);
        for (int r = 0; r <= n; r++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int c = 0; c < heads.Length; c++)
        {
            var hb = new Border { Background = HeadBrush, BorderBrush = frame, BorderThickness = new Thickness(0, 0, 1, 1) };
            hb.Child = new TextBlock
            {
                Text = heads[c], FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(6, 3, 6, 3)
            };
            Grid.SetColumn(hb, c); grid.Children.Add(hb);
        }
        for (int r = 0; r < n; r++)
        {
            // A row is drawn semi-bold when any cell is exactly "TỔNG CỘNG" or starts with "Cộng
            // "; those are the only texts matched here.
            bool tot = rows[r].Any(x => x == "TỔNG CỘNG" || (x ?? "").StartsWith("Cộng "));
            for (int c = 0; c < heads.Length; c++)
            {
                // Rows shorter than the heading get empty cells.
                var tb = new TextBlock
                {
                    Text = c < rows[r].Length ? rows[r][c] : ""
                };
                tb.Margin = new Thickness(6, 2, 6, 2);
                tb.FontWeight = tot ? FontWeight.SemiBold : FontWeight.Normal;
                // Alignment codes "L", "R" and "C" map directly; any other code is drawn
                // left-aligned.
                tb.HorizontalAlignment = aligns[c] == "L" ? HorizontalAlignment.Left
                    : aligns[c] == "R" ? HorizontalAlignment.Right
                    : aligns[c] == "C" ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                var cb = new Border { BorderBrush = frame, BorderThickness = new Thickness(0, 0, 1, 1), Child = tb };
                Grid.SetRow(cb, r + 1); Grid.SetColumn(cb, c); grid.Children.Add(cb);
            }
        }
        // lastRows is the full count, not the number shown.
        lastRows = rows.Count;
        info.Text = rows.Count + L(" dòng", " rows")
            + (rows.Count > show ? L(" (xem 60 dòng đầu)", " (showing the first 60)") : "")
            + L(" — bảng tự cập nhật khi sửa mô hình.", " — the table updates itself when the model changes.");
    }

    /// <summary>
    /// Asks for a save path named after the title, or the category's default title when the title
    /// is blank, then writes every row; cancelling the picker writes nothing.
    /// </summary>
    void ExportCsv()
    {
        SchedDef d = Def();
        var dlg = new FilePick
        {
            Filter = Lang.T("Tệp CSV (*.csv)|*.csv"),
            FileName = (string.IsNullOrWhiteSpace(d.Title) ? CurCat.DefTitle : d.Title) + ".csv"
        };
        if (!Dlg.PickSave(dlg, this)) return;
        WriteCsv(d, dlg.FileName);
    }

    /// <summary>
    /// Builds the rows again without the 60-row limit and writes them with the headings; success or
    /// the exception's message goes to the info line, and the result tells the caller which
    /// happened.
    /// </summary>
    bool WriteCsv(SchedDef d, string path)
    {
        try
        {
            string[] heads;
            double?[] dummy;
            List<string[]> rows = KtSchedDef.Cells(ed.Doc, d, out heads, out dummy);
            KtTables.Csv(path, heads, rows);
            info.Text = L("Đã xuất ", "Exported ") + rows.Count + L(" dòng ra ", " rows to ") + path;
            return true;
        }
        catch (Exception ex)
        {
            info.Text = ex.Message;
            return false;
        }
    }

    // ===== kiểm tra tự động =====
    public void TestTab(int i)
    {
        // The index is clamped to the existing tabs.
        tabs.SelectedIndex = Math.Max(0, Math.Min(tabs.Items.Count - 1, i));
    }
    public int TestTabCount { get => tabs.Items.Count; }
    /// <summary>
    /// Sets the combo under filling so its handler stays quiet, then calls CatPicked once, as a
    /// user pick would; an unknown code returns false.
    /// </summary>
    public bool TestSetCat(string code)
    {
        int i = catCodes.IndexOf(code ?? "");
        if (i < 0) return false;
        filling = true; cat.SelectedIndex = i; filling = false;
        CatPicked();
        return true;
    }
    public List<string> TestChosen
    {
        get
        {
            return chosenKeys.ToList();
        }
    }
    public List<string> TestAvail
    {
        get
        {
            return availKeys.ToList();
        }
    }
    /// <summary>
    /// Moves by key rather than list position, returning false when the key is not in the source
    /// list.
    /// </summary>
    public bool TestAdd(string key)
    {
        int i = availKeys.IndexOf(key ?? "");
        if (i < 0) return false;
        MoveAt(true, i); return true;
    }
    public bool TestRemove(string key)
    {
        int i = chosenKeys.IndexOf(key ?? "");
        if (i < 0) return false;
        MoveAt(false, i); return true;
    }
    /// <summary>
    /// Returns false only when the key is not chosen; a shift past either end still returns true
    /// with no change.
    /// </summary>
    public bool TestShift(string key, int d)
    {
        int i = chosenKeys.IndexOf(key ?? "");
        if (i < 0) return false;
        ShiftAt(i, d); return true;
    }
    /// <summary>
    /// An unknown field selects "(none)" and an unknown operator item 0; a null operator is looked
    /// up as "=". All writes happen under filling, so one Changed runs at the end.
    /// </summary>
    public void TestSetFilter(int i, string fieldKey, string op, string value)
    {
        if (i < 0 || i >= filters.Count) return;
        filling = true;
        filters[i][0].SelectedIndex = Math.Max(0, filterKeys.IndexOf(fieldKey ?? "") + 1);
        filters[i][1].SelectedIndex = Math.Max(0, Array.IndexOf(KtSchedDef.Ops, op ?? "="));
        fvals[i].Text = value ?? "";
        filling = false; Changed();
    }
    /// <summary>
    /// Only chosen columns can be sort fields, since the lookup goes through sortKeys.
    /// </summary>
    public void TestSetSort(int i, string fieldKey, bool desc)
    {
        if (i < 0 || i >= sorts.Count) return;
        filling = true;
        sorts[i][0].SelectedIndex = Math.Max(0, sortKeys.IndexOf(fieldKey ?? "") + 1);
        sorts[i][1].SelectedIndex = desc ? 1 : 0;
        filling = false; Changed();
    }
    /// <summary>
    /// Ends in CalcChanged, so a new non-empty calc is added to the chosen columns just as from the
    /// UI.
    /// </summary>
    public void TestSetCalc(int i, string label, string expr, int dec, bool sum)
    {
        if (i < 0 || i >= calcs.Count) return;
        filling = true;
        calcs[i].Item1.Text = label ?? "";
        calcs[i].Item2.Text = expr ?? "";
        calcs[i].Item3.Text = "" + dec;
        calcs[i].Item4.IsChecked = sum;
        filling = false; CalcChanged();
    }
    public int TestRows
    {
        get
        {
            return lastRows;
        }
    }
    public string TestInfo
    {
        get
        {
            return info.Text ?? "";
        }
    }
    public string TestCalcInfo
    {
        get
        {
            return calcInfo.Text ?? "";
        }
    }
    public SchedDef TestDef() { return Def(); }
    /// <summary>
    /// Exports the current definition to path without the file picker.
    /// </summary>
    public bool TestCsv(string path)
    {
        return WriteCsv(Def(), path);
    }
    /// <summary>
    /// Selects the column, loads its panel, writes every format control under filling and then runs
    /// FmtEdited once to store the result. Returns false for a key not chosen or a null m, and also
    /// when m.Unit is not offered for the field; the unit then falls back to the field default
    /// while the rest is still applied.
    /// </summary>
    public bool TestSetFmt(string key, SchedFmt m)
    {
        int i = chosenKeys.IndexOf(key ?? "");
        if (i < 0 || m == null) return false;
        fmtList.SelectedIndex = i; FmtShow();
        filling = true;
        fmtHead.Text = m.Head ?? "";
        fmtAlign.SelectedIndex = m.Align == "L" ? 1 : m.Align == "C" ? 2 : m.Align == "R" ? 3 : 0;
        fmtDec.SelectedIndex = m.Dec < 0 ? 0 : Math.Min(7, m.Dec + 1);
        bool okUnit = string.IsNullOrEmpty(m.Unit) || fmtUnits.Contains(m.Unit);
        fmtUnit.SelectedIndex = string.IsNullOrEmpty(m.Unit) ? 0 : Math.Max(0, fmtUnits.IndexOf(m.Unit) + 1);
        fmtSym.IsChecked = m.Sym;
        fmtHide.IsChecked = m.Hide;
        fmtSum.SelectedIndex = m.Sum < 0 ? 0 : m.Sum == 1 ? 1 : 2;
        filling = false; FmtEdited();
        return okUnit;
    }
    public List<string> TestFmtUnits
    {
        get
        {
            return fmtUnits.ToList();
        }
    }
    public string[] TestPreviewHeads
    {
        get
        {
            return lastHeads;
        }
    }
    public string[] TestPreviewAligns
    {
        get
        {
            return lastAligns;
        }
    }
    /// <summary>
    /// Headings and alignments of the last successful preview; empty until one is built, and left
    /// unchanged by a failed or empty preview.
    /// </summary>
    string[] lastHeads = new string[0], lastAligns = new string[0];
}
