/*
 * Builds a modal settings dialog with five tabs: snap and grid, polar tracking, object snap,
 * dynamic input, and cursor and right mouse button. The constructor fills every control from the
 * EditController, and Apply writes them back when OK is pressed. Apply checks all five numeric
 * text boxes before it assigns anything, so a bad entry leaves the controller untouched and shows
 * the first error under the tabs. Cancel closes the dialog without writing anything. Every control
 * built through Nm is also stored by name, and the Test* methods use those names to drive the
 * dialog without clicking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Thiết lập vẽ: bước & lưới, dò cực, bắt điểm, dò theo, nhập động, con trỏ/chuột —
/// Đồng ý ghi vào EditController. “Thôi” đóng không đổi.
/// </summary>
public sealed class DraftDialog : AvaDialog
{
    /// <summary>Mã bit chế độ bắt điểm, tên hiển thị (qua <see cref="Lang.T"/>) và tên điều khiển.</summary>
    private static readonly int[]    ModeBits  = { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80, 0x100, 0x200 };
    /// <summary>
    /// Display names in the same order as ModeBits, passed through Lang.T when the checkboxes are
    /// built; index i in all three arrays describes the same mode.
    /// </summary>
    private static readonly string[] ModeNames =
    { "Điểm cuối (END)", "Trung điểm (MID)", "Tâm (CEN)", "Nút (NOD)", "Góc phần tư (QUA)",
      "Giao điểm (INT)", "Điểm chèn (INS)", "Vuông góc (PER)", "Tiếp tuyến (TAN)", "Gần nhất (NEA)" };
    /// <summary>
    /// Control names for the mode checkboxes, used as keys in the named table (for example "per"
    /// finds the checkbox for bit 0x80).
    /// </summary>
    private static readonly string[] ModeKeys = { "end", "mid", "cen", "nod", "qua", "int", "ins", "per", "tan", "nea" };
    /// <summary>
    /// Used for both formatting and parsing, so the decimal separator is always '.' whatever the
    /// system locale is.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>
    /// Read in the constructor and written only by a successful Apply.
    /// </summary>
    private readonly EditController c;
    private readonly CheckBox snapOn, gridOn, polarOn, osOn, otOn, dynOn;
    private readonly TextBox snapU, gridU, gridM, polarInc, cursorBox;
    private readonly ComboBox polarList;              // góc chuẩn ưa dùng: chọn là ghi thẳng vào "Bước góc"
    /// <summary>
    /// Filled by the constructor loop, with modes[i] holding the checkbox for ModeBits[i].
    /// </summary>
    private readonly CheckBox[] modes = new CheckBox[ModeBits.Length];
    private readonly RadioButton[] right;             // Chuột phải: menu / = Enter nhanh / luôn Enter
    /// <summary>
    /// Shows the last validation message; a successful Apply clears it.
    /// </summary>
    private readonly TextBlock err;
    private readonly TabControl tabs;
    /// <summary>Chế độ chuột phải đã chọn (0 = menu, 1 = nhấp nhanh là Enter, 2 = luôn Enter).</summary>
    public int RightMode { get; private set; }

    /// <summary>
    /// Every numeric box starts empty with a width of 100; the constructor fills in the current
    /// values afterwards.
    /// </summary>
    private static TextBox Box() => DlgUi.Box("", 100);

    /// <summary>Số gọn, tối đa bốn chữ số thập phân, văn hóa bất biến.</summary>
    private static string F(double v) => v.ToString("0.####", CI);

    /// <summary>Gắn Name đồng thời ghi vào bảng «tên → điều khiển» để các hàm Test* tra theo tên.</summary>
    private readonly Dictionary<string, Control> named = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The lookup ignores case, so "SNAP" and "snap" find the same control; a second control
    /// registered under the same name would replace the first.
    /// </summary>
    private T Nm<T>(T x, string name) where T : Control { x.Name = name; named[name] = x; return x; }

    /// <summary>
    /// tab picks the page shown at first and is clamped into range; rightMode is stored as-is in
    /// RightMode and also checks the matching radio button after it is clamped to 0–2.
    /// </summary>
    public DraftDialog(EditController ctl, int tab, int rightMode)
    {
        c = ctl;
        RightMode = rightMode;
        Title = Lang.T("Thiết lập vẽ");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;

        // ===== tab 1 Bước & Lưới =====
        tabs = Nm(new TabControl { Margin = new Avalonia.Thickness(14, 12, 14, 6), Width = 580, Height = 400,
                                   Padding = new Avalonia.Thickness(0) }, "tabs");
        snapOn = Nm(new CheckBox { Content = Lang.T("Bật bước lưới (F9)") }, "snap");
        gridOn = Nm(new CheckBox { Content = Lang.T("Bật lưới (F7)") }, "grid");
        snapU  = Nm(Box(), "snapunit");
        gridU  = Nm(Box(), "gridunit");
        gridM  = Nm(Box(), "gridmajor");
        var p = new StackPanel { Margin = new Avalonia.Thickness(12) };
        p.Children.Add(snapOn);
        p.Children.Add(Row("Bước X = Y (SNAPUNIT):", snapU));
        p.Children.Add(new Border { Height = 1, Background = DlgUi.Frame, Margin = new Avalonia.Thickness(0, 10, 0, 10) });
        p.Children.Add(gridOn);
        p.Children.Add(Row("Lưới X = Y (GRIDUNIT):", gridU));
        p.Children.Add(Row("Đường chính mỗi (GRIDMAJOR):", gridM));
        p.Children.Add(Note("Lưới thích ứng như AutoCAD: phóng nhỏ quá thì gộp ô theo số đường chính. " +
                            "Bước / lưới lưu cùng bản vẽ (khung nhìn *Active)."));
        tabs.Items.Add(Tab("Bước và lưới", p));

        // ===== tab 2 Dò cực =====
        polarOn = Nm(new CheckBox { Content = Lang.T("Bật dò cực (F10)") }, "polar");
        polarInc = Nm(Box(), "polarinc");
        // Hộp góc chuẩn ưa dùng cạnh “Bước góc” — chọn là ghi thẳng vào ô bên, vẫn sửa tay được.
        var angs = new[] { 90.0, 45, 30, 22.5, 18, 15, 10, 5 }.Select(a => F(a)).ToList();
        polarList = Nm(new ComboBox { ItemsSource = angs, Width = 110, MinHeight = 26,
                                      Padding = new Avalonia.Thickness(6, 1, 2, 1),
                                      Margin = new Avalonia.Thickness(6, 0, 0, 0),
                                      VerticalAlignment = VerticalAlignment.Center,
                                      PlaceholderText = Lang.En ? "Presets" : "Góc chuẩn" }, "polarlist");
        var prow = new StackPanel { Orientation = Orientation.Horizontal, Children = { polarInc, polarList } };
        // Copies a preset into the text box only when the text differs, which stops this handler
        // and the TextChanged handler below from calling each other without end.
        polarList.SelectionChanged += (s, e) =>                 // chọn góc chuẩn → đi THẲNG vào ô bước góc
        {
            if (polarList.SelectedItem is string a && a != (polarInc.Text ?? ""))
                polarInc.Text = a;
        };
        // Keeps the combo in step with typing; text that is not exactly a preset string, such as
        // "45.0" or "7", gives IndexOf -1 and clears the selection.
        polarInc.TextChanged += (s, e) => polarList.SelectedIndex = angs.IndexOf(polarInc.Text ?? "");
        var q = new StackPanel { Margin = new Avalonia.Thickness(12) };
        q.Children.Add(polarOn);
        q.Children.Add(Row("Bước góc (POLARANG, độ):", prow));
        q.Children.Add(Note("Từ điểm trước, con trỏ gần một hướng bội số của bước góc thì bám theo " +
                            "hướng đó và hiện \"độ dài < góc\"; gõ một số = khoảng cách theo hướng " +
                            "đang bám. Bật dò cực thì tắt vuông góc (F8) và ngược lại. Gõ <45 ở dòng " +
                            "nhắc điểm = khóa góc 45° cho điểm kế tiếp."));
        tabs.Items.Add(Tab("Dò cực", q));

        // ===== tab 3 Bắt điểm =====
        osOn = Nm(new CheckBox { Content = Lang.T("Bật bắt điểm (F3)") }, "osnap");
        otOn = Nm(new CheckBox { Content = Lang.T("Bật dò theo điểm bắt (F11)") }, "otrack");
        var w = new StackPanel { Margin = new Avalonia.Thickness(12) };
        var swOT = new StackPanel { Orientation = Orientation.Horizontal, Children = { osOn, otOn } };
        otOn.Margin = new Avalonia.Thickness(24, 0, 0, 0);
        w.Children.Add(swOT);

        var grid = new Grid { Margin = new Avalonia.Thickness(0, 10, 0, 6),
                              ColumnDefinitions = new ColumnDefinitions("240,240"),
                              HorizontalAlignment = HorizontalAlignment.Left };
        // Places the ten modes in two columns and starts a new auto-height row at each even index;
        // i = 7 goes to row 3, column 1, so ten modes make five rows.
        for (int i = 0; i < ModeBits.Length; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var chk = Nm(new CheckBox { Content = Lang.T(ModeNames[i]) }, ModeKeys[i]);
            Grid.SetRow(chk, i / 2);
            Grid.SetColumn(chk, i % 2);
            grid.Children.Add(chk);
            modes[i] = chk;
        }
        w.Children.Add(grid);

        var both = new StackPanel { Orientation = Orientation.Horizontal };
        var bAll = Nm(new Button { Content = Lang.T("Chọn hết"), Padding = new Avalonia.Thickness(10, 2, 10, 2) }, "all");
        // Check all and clear all only change the mode checkboxes; the master osnap checkbox stays
        // as it is.
        bAll.Click += (s, e) => { foreach (var cb in modes) cb.IsChecked = true; };
        var bNone = Nm(new Button { Content = Lang.T("Bỏ hết"), Padding = new Avalonia.Thickness(10, 2, 10, 2),
                                    Margin = new Avalonia.Thickness(8, 0, 0, 0) }, "none");
        bNone.Click += (s, e) => { foreach (var cb in modes) cb.IsChecked = false; };
        both.Children.Add(bAll);
        both.Children.Add(bNone);
        w.Children.Add(both);
        w.Children.Add(Note("Bắt một lần: gõ END, MID, CEN, NOD, QUA, INT, INS, PER, TAN, NEA, NON ở dòng " +
                            "nhắc điểm hoặc Shift + chuột phải. Dò theo: dừng con trỏ trên điểm bắt ~0,5 s " +
                            "để lấy (dấu +), rồi bám đường ngang / đứng qua nó."));
        tabs.Items.Add(Tab("Bắt điểm", w));

        // ===== tab 4 Nhập động =====
        dynOn = Nm(new CheckBox { Content = Lang.T("Bật nhập động (F12)") }, "dyn");
        var dy = new StackPanel { Margin = new Avalonia.Thickness(12) };
        dy.Children.Add(dynOn);
        dy.Children.Add(Note("Dòng nhắc và chữ đang gõ hiện cạnh con trỏ. Điểm thứ hai trở đi: " +
                             "gõ x,y hoặc d<a là TƯƠNG ĐỐI so với điểm trước (như AutoCAD); " +
                             "# trước tọa độ = tuyệt đối, @ = tương đối. Tắt nhập động: tọa độ gõ " +
                             "là tuyệt đối, @ = tương đối."));
        tabs.Items.Add(Tab("Nhập động", dy));

        // ===== tab 5 Con trỏ và chuột =====
        cursorBox = Nm(Box(), "cursor");
        var cu = new StackPanel { Margin = new Avalonia.Thickness(12) };
        cu.Children.Add(Row("Độ dài chữ thập (CURSORSIZE, % màn hình 1–100):", cursorBox));
        cu.Children.Add(new TextBlock { Text = Lang.T("Chuột phải trong khung vẽ:"),
                                        Margin = new Avalonia.Thickness(0, 12, 0, 4) });
        // The array index is the right-button mode number that Apply stores in RightMode (0 menu,
        // 1 quick click = Enter, 2 always Enter).
        right = new RadioButton[3];
        right[0] = Nm(new RadioButton { Content = Lang.T("Menu theo ngữ cảnh (như AutoCAD mặc định)") }, "right0");
        right[1] = Nm(new RadioButton { Content = Lang.T("Nhấp nhanh = Enter, giữ chuột ≥ 0,25 s = menu") }, "right1");
        right[2] = Nm(new RadioButton { Content = Lang.T("Luôn là Enter (rảnh: lặp lệnh vừa dùng)") }, "right2");
        for (int i = 0; i < right.Length; i++)
        {
            var rb = right[i];
            // A shared group name makes the three buttons mutually exclusive.
            rb.GroupName = "rmode";
            rb.Margin = new Avalonia.Thickness(0, 2, 0, 2);
            cu.Children.Add(rb);
        }
        cu.Children.Add(Note("Shift + chuột phải luôn là menu bắt điểm một lần (đang hỏi điểm)."));
        tabs.Items.Add(Tab("Con trỏ và chuột", cu));

        // Clamps the requested page, so tab 9 with five tabs opens the last page and -1 opens the
        // first.
        tabs.SelectedIndex = Math.Max(0, Math.Min(tabs.Items.Count - 1, tab));

        // ===== giá trị hiện tại =====
        snapOn.IsChecked = c.SnapGridOn;   snapU.Text = F(c.SnapUnit);
        gridOn.IsChecked = c.GridOn;       gridU.Text = F(c.GridUnit);
        gridM.Text = c.GridMajor.ToString(CI);
        polarOn.IsChecked = c.PolarOn;     polarInc.Text = F(c.PolarInc);
        // Gives -1, leaving the combo blank, when the current polar step is not one of the
        // presets.
        polarList.SelectedIndex = angs.IndexOf(F(c.PolarInc));
        osOn.IsChecked = c.SnapOn;         otOn.IsChecked = c.OTrackOn;
        // Each checkbox is ticked when its bit is set in the mode mask; a mask of 0x05 ticks the
        // first and third modes.
        for (int i = 0; i < ModeBits.Length; i++) modes[i].IsChecked = (c.OsMode & ModeBits[i]) != 0;
        dynOn.IsChecked = c.DynOn;
        cursorBox.Text = c.CursorSize.ToString(CI);
        SetRight(Math.Max(0, Math.Min(2, rightMode)));

        // ===== nút bấm =====
        var ok = DlgUi.Btn("Đồng ý", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        // DialogResult is set only after Apply succeeds; on failure the dialog stays open with the
        // message in err.
        ok.Click += (s, e) => { if (Apply()) DialogResult = true; };
        cancel.Click += (s, e) => Close();
        // Sits between the tabs and the button bar and wraps within the tab width.
        err = Nm(new TextBlock { Foreground = DlgUi.Err, Margin = new Avalonia.Thickness(14, 0, 14, 0),
                                 TextWrapping = TextWrapping.Wrap, MaxWidth = 580,
                                 HorizontalAlignment = HorizontalAlignment.Left }, "err");
        var bar = DlgUi.Bar(ok, cancel);
        bar.Margin = new Avalonia.Thickness(14, 4, 14, 12);

        var card = new StackPanel();
        card.Children.Add(tabs);
        card.Children.Add(err);
        card.Children.Add(bar);
        Content = card;
    }

    /// <summary>Một tab với thân cuộn dọc.</summary>
    private static TabItem Tab(string h, Control body) => new TabItem
    {
        Header = new TextBlock { Text = Lang.T(h), FontSize = 12.5 },
        Padding = new Avalonia.Thickness(10, 2, 10, 2),
        MinHeight = 26,
        Content = new ScrollViewer { Content = body,
                                     VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                                     HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
    };

    /// <summary>
    /// The label's 240-pixel minimum width lines up the input boxes across rows on the same page.
    /// </summary>
    private static Control Row(string label, Control box)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        row.Children.Add(new TextBlock { Text = Lang.T(label), VerticalAlignment = VerticalAlignment.Center,
                                         MinWidth = 240, Margin = new Avalonia.Thickness(0, 0, 12, 0) });
        row.Children.Add(box);
        return row;
    }

    /// <summary>
    /// Notes are dimmed help text that wraps at 530 pixels, inside the 580-pixel tab width.
    /// </summary>
    private static TextBlock Note(string s) => new TextBlock
    {
        Text = Lang.T(s), Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, MaxWidth = 530,
        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 10, 0, 0)
    };

    /// <summary>
    /// Checks only index i and unchecks the rest; an out-of-range i leaves all three unchecked.
    /// </summary>
    private void SetRight(int i)
    {
        for (int k = 0; k < right.Length; k++) right[k].IsChecked = (k == i);
    }

    // ---------- hàm kiểm thử ----------
    /// <summary>Gắn/bỏ một công tắc theo tên; false nếu không có tên đó.</summary>
    public bool TestSet(string name, bool on)
    {
        // A null name is looked up as the empty string, which matches nothing in the table.
        if (!named.TryGetValue(name ?? "", out var x)) return false;
        if (x is RadioButton rb)
        {
            // A radio button can only be turned on; asking to turn one off returns false, because
            // the group always keeps one selection.
            int j = Array.IndexOf(right, rb);
            if (j < 0 || !on) return false;
            SetRight(j);
            return true;
        }
        // Checkboxes pass this test; the "all" and "none" buttons and text boxes do not and return
        // false.
        if (x is not ToggleButton tb) return false;
        tb.IsChecked = on;
        return true;
    }

    /// <summary>Trạng thái công tắc theo tên (null nếu không có).</summary>
    public bool? TestGet(string name)
        => named.TryGetValue(name ?? "", out var x) && x is ToggleButton tb ? tb.IsChecked == true : null;

    /// <summary>
    /// Sets a text box by name, storing "" for null text; returns false for unknown names or
    /// controls that are not text boxes.
    /// </summary>
    public bool TestSetText(string name, string text)
    {
        if (!named.TryGetValue(name ?? "", out var x) || x is not TextBox tb) return false;
        tb.Text = text ?? "";
        return true;
    }

    /// <summary>
    /// Returns the text of a named text box, or null when the name is unknown or the control is not
    /// a text box.
    /// </summary>
    public string? TestText(string name)
        => named.TryGetValue(name ?? "", out var x) && x is TextBox tb ? (tb.Text ?? "") : null;

    /// <summary>Chuyển tab theo chỉ số (vẫn chặn vượt biên).</summary>
    public void TestTab(int i) => tabs.SelectedIndex = Math.Max(0, Math.Min(tabs.Items.Count - 1, i));

    /// <summary>
    /// Read-only views of the dialog state for callers that test it.
    /// </summary>
    public int TestTabIndex => tabs.SelectedIndex;
    public int TestTabCount => tabs.Items.Count;
    public string TestError => err.Text ?? "";

    /// <summary>Chạy Apply như nút «Đồng ý».</summary>
    public bool TestApply() => Apply();

    /// <summary>
    /// Trims the input and turns commas into dots, so "2,5" parses as 2.5; input that already has
    /// both, like "1,000.5", becomes "1.000.5" and fails. Float style also accepts a sign and an
    /// exponent.
    /// </summary>
    private static bool Num(string s, out double v)
        => double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CI, out v);

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only one message shows at a
    /// time; assignments start only after all five checks pass.
    /// </summary>
    private bool Apply()
    {
        if (!Num(snapU.Text, out double su) || su <= 0) return Fail("Bước phải là số > 0");
        if (!Num(gridU.Text, out double gu) || gu <= 0) return Fail("Lưới phải là số > 0");
        // The range is checked before rounding, so 0.6 is rejected while 1.4 is accepted and
        // stored as 1.
        if (!Num(gridM.Text, out double gm) || gm < 1 || gm > 100) return Fail("Đường chính mỗi 1 … 100 ô");
        // Zero and negative steps are rejected, but exactly 360 is allowed.
        if (!Num(polarInc.Text, out double pi) || pi <= 0 || pi > 360) return Fail("Bước góc phải trong khoảng (0, 360]");
        if (!Num(cursorBox.Text, out double cs) || cs < 1 || cs > 100) return Fail("CURSORSIZE 1 … 100");

        c.SnapGridOn = snapOn.IsChecked == true;  c.SnapUnit = su;
        // Math.Round rounds halves to even by default, so 2.5 is stored as 2 and 3.5 as 4.
        c.GridOn = gridOn.IsChecked == true;      c.GridUnit = gu;  c.GridMajor = (int)Math.Round(gm);
        c.PolarInc = pi;   c.PolarOn = polarOn.IsChecked == true;
        int m = 0;
        // Builds the mask from the ticked boxes; ticking only the first and third gives 0x01 |
        // 0x04 = 0x05.
        for (int i = 0; i < ModeBits.Length; i++) if (modes[i].IsChecked == true) m |= ModeBits[i];
        c.OsMode = m;
        c.SnapOn = osOn.IsChecked == true && m != 0;      // bật mà không tích chế độ nào thì bỏ
        c.OTrackOn = otOn.IsChecked == true;
        c.DynOn = dynOn.IsChecked == true;
        c.CursorSize = (int)Math.Round(cs);
        // Turning polar on clears ortho; when polar is off, ortho keeps whatever value it had.
        if (c.PolarOn) c.OrthoOn = false;                 // vuông góc và dò cực là hai chế độ loại trừ
        // Takes the checked index; if none is checked, RightMode keeps its earlier value, which
        // may be the unclamped constructor argument.
        for (int i = 0; i < right.Length; i++)
            if (right[i].IsChecked == true) RightMode = i;
        err.Text = "";
        return true;
    }

    /// <summary>
    /// Returns false so checks can end with return Fail(...); the message is translated through
    /// Lang.T before it is shown.
    /// </summary>
    private bool Fail(string s)
    {
        err.Text = Lang.T(s);
        return false;
    }

}
