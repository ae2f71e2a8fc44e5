/*
 * Builds the plot stamp dialog and its nested advanced-options dialog, both working on a clone of
 * the PlotStamp passed in. Collect copies the checkboxes and the two user text boxes into that
 * clone, both when OK is pressed and before the advanced dialog opens, so that dialog sees the
 * current values. The advanced dialog checks its own fields against a throwaway stamp on OK. Only
 * when it returns true does the outer dialog apply those fields to its clone and redraw the
 * preview through Sync. The edited values are exposed through the public Stamp field.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Hộp Dấu in: chọn các trường in kèm bản vẽ, hai trường riêng và khung xem trước vị trí
/// dấu; nút Nâng cao mở hộp sửa góc đặt, hướng, độ lệch, phông chữ và tệp nhật ký.</summary>
public sealed class PlotStampDialog : AvaDialog
{
    /// <summary>
    /// Invariant culture keeps offset and height text in dot-decimal form whatever the system
    /// locale; with the "0.###" format 2.5 shows as "2.5", 10 as "10" and 1.23456 as "1.235".
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Negative top and bottom margins pull stacked checkboxes and radio buttons closer together
    /// than their default spacing.
    /// </summary>
    private static readonly Thickness Tight = new(0, -2, 0, -2);

    // Viền khung nhóm (xám thẫm) và viền tờ giấy xem trước.
    private static readonly IBrush GroupLine = new SolidColorBrush(Color.FromRgb(74, 85, 96));
    private static readonly IBrush SheetLine = new SolidColorBrush(Color.FromRgb(144, 152, 160));

    /// <summary>
    /// Picks the English text when Lang.En is set and the Vietnamese text otherwise; the dialog
    /// labels are built through this.
    /// </summary>
    private static string L(string vi, string en) => Lang.En ? en : vi;

    /// <summary>Thay cho việc mở hộp Nâng cao khi kiểm thử. null →
    /// <see cref="Dlg.ShowModal"/>.</summary>
    internal static Func<Window, bool?>? AdvancedProbe;

    /// <summary>Bảy hộp chọn các trường của dấu in, theo thứ tự trong PlotStamp.</summary>
    private readonly CheckBox[] fields = new CheckBox[7];
    private readonly TextBox user1 = DlgUi.Box("", 230), user2 = DlgUi.Box("", 230);
    /// <summary>
    /// The canvas has a fixed PW by PH size, so Sync can place the sheet and the mark with absolute
    /// coordinates.
    /// </summary>
    private readonly Canvas preview = new() { Width = PW, Height = PH };
    private Border? mark; // vạch dấu trên bản xem trước
    public PlotStamp Stamp;

    public PlotStampDialog(PlotStamp s)
    {
        // Working on a clone means Cancel, which only closes the window, leaves the caller's stamp
        // untouched; a null argument gives a fresh default stamp instead.
        Stamp = (s ?? new PlotStamp()).Clone();
        Title = L("Dấu in", "Plot Stamp");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;

        string[] vi = ["Tên bản vẽ", "Tên Layout", "Ngày giờ", "Tên đăng nhập", "Tên thiết bị",
            "Khổ giấy", "Tỉ lệ in"];
        string[] en = ["Drawing name", "Layout name", "Date and Time", "Login name", "Device name",
            "Paper size", "Plot scale"];
        // Initial states are read in the same order as the label arrays and as Collect writes them
        // back, so index i means the same field in all three places.
        bool[] val = [Stamp.DrawingName, Stamp.LayoutName, Stamp.DateTime, Stamp.LoginName,
            Stamp.DeviceName, Stamp.PaperSize, Stamp.PlotScale];
        var left = new StackPanel();
        var right = new StackPanel { Margin = new Thickness(18, 0, 16, 0) };
        // The first four fields go into the left column and the remaining three into the right
        // one.
        for (int i = 0; i < fields.Length; i++)
        {
            var cb = new CheckBox { Content = L(vi[i], en[i]), IsChecked = val[i], Margin = Tight };
            cb.Name = $"f{i}";
            cb.IsCheckedChanged += (_, _) => Sync(); // hộp chọn điều khiển bản xem trước
            fields[i] = cb;
            (i < 4 ? left : right).Children.Add(cb);
        }
        var fieldsRow = new StackPanel { Orientation = Orientation.Horizontal };
        fieldsRow.Children.Add(left);
        fieldsRow.Children.Add(right);

        preview.Name = "preview";
        var previewFrame = new Border { BorderBrush = GroupLine, BorderThickness = new Thickness(1),
            Child = preview, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };

        var upper = new StackPanel { Orientation = Orientation.Horizontal };
        upper.Children.Add(Group(L("Các trường của dấu in", "Plot stamp fields"), fieldsRow));
        var previewCol = new StackPanel();
        previewCol.Children.Add(new TextBlock { Text = L("Xem trước", "Preview"),
            FontWeight = FontWeight.SemiBold, Margin = new Thickness(16, 0, 0, 2) });
        previewCol.Children.Add(previewFrame);
        upper.Children.Add(previewCol);

        user1.Text = Stamp.User1 ?? "";
        user2.Text = Stamp.User2 ?? "";
        user1.Name = "user1"; user2.Name = "user2";
        var udf = new StackPanel();
        udf.Children.Add(Line(L("Trường riêng 1:", "User defined field 1:"), user1));
        udf.Children.Add(Line(L("Trường riêng 2:", "User defined field 2:"), user2));

        var adv = DlgUi.Btn(L("Nâng cao…", "Advanced..."), false, false);
        adv.Name = "advanced";
        adv.Margin = new Thickness(0);
        adv.Click += (_, _) => Advanced();
        var ok = DlgUi.Btn("OK", true, false); ok.Name = "ok"; ok.Width = 90;
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true); cancel.Name = "cancel"; cancel.Width = 90;
        // OK copies the controls into Stamp before setting DialogResult, so the stamp is already
        // filled in when the dialog reports true.
        ok.Click += (_, _) => { Collect(); DialogResult = true; };
        // Cancel closes without setting DialogResult, so no true result is reported.
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        // With LastChildFill off, Advanced docks left and OK/Cancel dock right, leaving empty
        // space between them.
        var bar = new DockPanel { Margin = DlgUi.BarPad, LastChildFill = false };
        DockPanel.SetDock(adv, Dock.Left);
        bar.Children.Add(adv);
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);

        var body = new StackPanel { Margin = DlgUi.Pad };
        body.Children.Add(upper);
        var udfGroup = Group(L("Trường do người dùng đặt", "User defined fields"), udf);
        udfGroup.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(udfGroup);

        var pane = new StackPanel();
        pane.Children.Add(body);
        pane.Children.Add(bar);
        Content = pane;
        // Draws the first preview from the cloned stamp's location and orientation.
        Sync();
        Opened += (_, _) => ok.Focus();
    }

    // Kích thước khung xem trước (pixel); PW cũng là bề rộng nhãn của Line.
    private const double PW = 150;
    private const double PH = 110;

    /// <summary>Chép trạng thái các ô vào Stamp.</summary>
    private void Collect()
    {
        // Comparing with true turns an unchecked or indeterminate (null) state into false.
        Stamp.DrawingName = fields[0].IsChecked == true;
        Stamp.LayoutName = fields[1].IsChecked == true;
        Stamp.DateTime = fields[2].IsChecked == true;
        Stamp.LoginName = fields[3].IsChecked == true;
        Stamp.DeviceName = fields[4].IsChecked == true;
        Stamp.PaperSize = fields[5].IsChecked == true;
        Stamp.PlotScale = fields[6].IsChecked == true;
        // A null box text is stored as an empty string, so User1 and User2 are never null after
        // Collect.
        Stamp.User1 = user1.Text ?? "";
        Stamp.User2 = user2.Text ?? "";
    }

    /// <summary>Vẽ lại tờ giấy xem trước với vạch đỏ ở góc và theo hướng của dấu in.</summary>
    private void Sync()
    {
        // The canvas is rebuilt on every call: the old sheet and mark are dropped, so repeated
        // calls never stack children.
        preview.Children.Clear();
        // With PW 150, PH 110 and a 12 pixel pad, the sheet is 126 by 86 pixels.
        double pad = 12, w = PW - 2 * pad, h = PH - 2 * pad;
        var frame = new Border { Width = w, Height = h, Background = Brushes.White,
            BorderBrush = SheetLine, BorderThickness = new Thickness(1) };
        Canvas.SetLeft(frame, pad);
        Canvas.SetTop(frame, pad);
        preview.Children.Add(frame);
        bool left = Stamp.Location == 0 || Stamp.Location == 2; // góc trái: trên trái, dưới trái
        // Indices follow the advanced dialog's location list (0 Top Left, 1 Top Right, 2 Bottom
        // Left, 3 Bottom Right), so 0 and 1 are the top corners.
        bool top = Stamp.Location == 0 || Stamp.Location == 1;
        // The mark spans 60 percent of the sheet side it runs along and is 3 pixels thick across
        // it.
        double len = Stamp.Vertical ? h * 0.6 : w * 0.6;
        double mm = 3;
        double markW = Stamp.Vertical ? mm : len, markH = Stamp.Vertical ? len : mm;
        this.mark = new Border { Width = markW, Height = markH, Background = Brushes.Red};
        // The mark sits 4 pixels inside the sheet edge; for a horizontal bottom-right stamp of
        // length 75.6, left is 12+126-4-75.6 = 58.4 and top is 12+86-4-3 = 91.
        Canvas.SetLeft(mark, left ? pad + 4 : pad + w - 4 - markW);
        Canvas.SetTop(mark, top ? pad + 4 : pad + h - 4 - markH);
        preview.Children.Add(mark);
    }

    /// <summary>Mở hộp nâng cao trên bản Stamp đã cập nhật; chọn OK thì ghi các tùy chọn vào Stamp
    /// và vẽ lại bản xem trước.</summary>
    private void Advanced()
    {
        // Collect runs first so checkbox and user text edits are kept in Stamp, because the
        // advanced dialog is built from Stamp and its Apply then writes into it.
        Collect();
        var dlg = new AdvancedDialog(Stamp);
        // When the test hook is set it replaces the modal show and supplies the result.
        bool? accepted = AdvancedProbe != null ? AdvancedProbe(dlg) : Dlg.ShowModal(dlg, this);
        if (accepted == true)
        {
            // After a true result, Apply writes the advanced fields into Stamp; its return value
            // is not checked here.
            dlg.Apply(Stamp);
            // Redraw because the location or orientation may have changed.
            Sync();
        }
    }

    public void TestField(int i, bool check)
    {
        // Out-of-range indices are ignored instead of throwing.
        if (i >= 0 && i < fields.Length) fields[i].IsChecked = check;
    }

    public void TestCollect() => Collect();

    /// <summary>
    /// Two children means the sheet frame plus the red mark that Sync adds.
    /// </summary>
    public bool TestHasPreview => preview.Children.Count >= 2 && mark is not null;

    /// <summary>
    /// Gives the mark's left, top, width and height, or null if no mark has been drawn.
    /// </summary>
    public double[]? TestMark => mark is null ? null :
        [Canvas.GetLeft(mark), Canvas.GetTop(mark), mark.Width, mark.Height];

    /// <summary>Khung nhóm: tiêu đề đậm vừa trên một viền bo góc.</summary>
    internal static Control Group(string head, Control body)
    {
        // Top alignment keeps a group placed beside taller content from stretching to its height.
        var box = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        box.Children.Add(new TextBlock { Text = head, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(2, 0, 0, 2) });
        box.Children.Add(new Border { BorderBrush = GroupLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2), Padding = new Thickness(8, 6, 8, 8), Child = body });
        return box;
    }

    /// <summary>Dòng «nhãn [hộp]».</summary>
    internal static Control Line(string label, Control box)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        // The fixed label width PW lines up the boxes of consecutive lines in one column; the
        // upside checkbox uses the same width as its left margin to line up with them.
        row.Children.Add(new TextBlock { Text = label, Width = PW, VerticalAlignment = VerticalAlignment.Center });
        box.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(box);
        return row;
    }

    /// <summary>Các tùy chọn nâng cao của dấu in: góc đặt, hướng, lộn ngược, độ lệch, phông chữ,
    /// cao chữ, một dòng và tệp nhật ký.</summary>
    public sealed class AdvancedDialog : AvaDialog
    {
        private readonly ComboBox loc, orient;
        private readonly AutoCompleteBox font;
        private readonly CheckBox upside, single, log;
        private readonly RadioButton fromArea, fromBorder;
        private readonly TextBox ox, oy, txtH, logPath;
        private readonly TextBlock err;
        private bool fromBusy; // chặn gọi lại khi SetFrom đổi cả hai nút chọn

        public AdvancedDialog(PlotStamp s)
        {
            loc = new ComboBox { Width = 180 };
            orient = new ComboBox { Width = 180 };
            font = new AutoCompleteBox { Width = 200, FilterMode = AutoCompleteFilterMode.Contains,
                MinimumPrefixLength = 0, MaxDropDownHeight = 280 };
            upside = new CheckBox();
            single = new CheckBox();
            log = new CheckBox { Margin = Tight };
            fromArea = new RadioButton { GroupName = "psoff" };
            fromBorder = new RadioButton { GroupName = "psoff", Margin = Tight };
            ox = DlgUi.Box("", 80); oy = DlgUi.Box("", 80); txtH = DlgUi.Box("", 80);
            logPath = DlgUi.Box("", 350);
            err = new TextBlock { Foreground = DlgUi.Err, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 370, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0) };

            Title = L("Dấu in — tùy chọn nâng cao", "Advanced Options");
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;

            loc.Name = "loc"; orient.Name = "orient"; font.Name = "font"; upside.Name = "upside";
            single.Name = "single"; log.Name = "log"; fromArea.Name = "fromarea";
            fromBorder.Name = "fromborder"; ox.Name = "ox"; oy.Name = "oy"; txtH.Name = "height";
            logPath.Name = "logpath"; err.Name = "error";

            loc.ItemsSource = new List<string> { L("Trên trái", "Top Left"), L("Trên phải", "Top Right"),
                L("Dưới trái", "Bottom Left"), L("Dưới phải", "Bottom Right") };
            orient.ItemsSource = new List<string> { L("Ngang", "Horizontal"), L("Dọc", "Vertical") };
            // Stored locations outside 0..3 are clamped, so -1 selects Top Left and 7 selects
            // Bottom Right.
            loc.SelectedIndex = Math.Max(0, Math.Min(3, s.Location));
            orient.SelectedIndex = s.Vertical ? 1 : 0;
            upside.Content = L("Lộn ngược", "Upside-down");
            upside.IsChecked = s.UpsideDown;
            ox.Text = s.OffX.ToString("0.###", CI); oy.Text = s.OffY.ToString("0.###", CI);
            fromArea.Content = L("Lệch tính từ vùng in được", "Offset relative to printable area");
            fromBorder.Content = L("Lệch tính từ mép giấy", "Offset relative to paper border");
            // The pair is set before the handlers below are attached, so it starts consistent
            // without triggering them.
            SetFrom(s.FromPaperBorder);
            // Each handler reacts only to its own button becoming checked, and fromBusy stops the
            // re-entrant call when SetFrom changes the other button.
            fromArea.IsCheckedChanged += (_, _) => { if (!fromBusy && fromArea.IsChecked == true) SetFrom(false); };
            fromBorder.IsCheckedChanged += (_, _) => { if (!fromBusy && fromBorder.IsChecked == true) SetFrom(true); };

            // Phông chữ của hệ thống, bỏ trùng và xếp theo tên.
            try
            {
                // Distinct removes repeated family names before a case-insensitive sort in the
                // current culture.
                font.ItemsSource = SKFontManager.Default.FontFamilies.Distinct()
                    .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch
            {
                // Không đọc được phông hệ thống: danh sách để trống.
            }
            // A null stored font falls back to Arial, the same default Apply uses for a blank box.
            font.Text = s.Font ?? "Arial";
            ToolTip.SetTip(font, L(
                "Gõ tên họ phông: gõ vài chữ để lọc danh sách, xóa trống ô để xem cả danh sách.",
                "Type the font family name: type a few letters to filter the list, clear the box to see the whole list."));

            txtH.Text = s.Height.ToString("0.###", CI);
            single.Content = L("Dấu in một dòng", "Single line plot stamp");
            single.IsChecked = s.SingleLine;
            log.Content = L("Ghi tệp nhật ký", "Create a log file");
            log.IsChecked = s.Log;
            // A blank stored path shows PlotStamp.DefaultLog; Apply turns that default back into
            // an empty string, so an untouched default is still stored as empty.
            logPath.Text = string.IsNullOrWhiteSpace(s.LogPath) ? PlotStamp.DefaultLog : s.LogPath;

            var where = new StackPanel();
            where.Children.Add(Line(L("Góc đặt:", "Location:"), loc));
            where.Children.Add(Line(L("Hướng:", "Orientation:"), orient));
            upside.Margin = new Thickness(PW, -2, 0, -2); // dưới dòng hướng
            where.Children.Add(upside);
            where.Children.Add(Line(L("Lệch X (mm):", "X offset (mm):"), ox));
            where.Children.Add(Line(L("Lệch Y (mm):", "Y offset (mm):"), oy));
            fromArea.Margin = new Thickness(0, 2, 0, -2);
            where.Children.Add(fromArea);
            where.Children.Add(fromBorder);
            var text = new StackPanel();
            text.Children.Add(Line(L("Phông chữ:", "Font:"), font));
            text.Children.Add(Line(L("Cao chữ (mm):", "Height (mm):"), txtH));
            single.Margin = new Thickness(0, 2, 0, -2);
            text.Children.Add(single);
            var logBox = new StackPanel();
            logBox.Children.Add(log);
            logPath.Margin = new Thickness(0, 4, 0, 0);
            logPath.HorizontalAlignment = HorizontalAlignment.Left;
            logBox.Children.Add(logPath);

            var innerBox = new StackPanel { Margin = DlgUi.Pad };
            innerBox.Children.Add(Group(L("Vị trí và độ lệch", "Location and offset"), where));
            var textGroup = Group(L("Chữ", "Text properties"), text);
            textGroup.Margin = new Thickness(0, 10, 0, 0);
            innerBox.Children.Add(textGroup);
            var logGroup = Group(L("Tệp nhật ký", "Log file location"), logBox);
            logGroup.Margin = new Thickness(0, 10, 0, 0);
            innerBox.Children.Add(logGroup);
            innerBox.Children.Add(err);

            var ok = DlgUi.Btn("OK", true, false); ok.Name = "ok"; ok.Width = 90;
            var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true); cancel.Name = "cancel"; cancel.Width = 90;
            ok.Click += (_, _) =>
            {
                // Validation runs against a throwaway stamp so nothing is written before the
                // caller applies the values; on failure the dialog stays open with the error text
                // shown.
                var probe = new PlotStamp();
                if (Apply(probe)) DialogResult = true;
            };
            cancel.Click += (_, _) => Close();
            var foot = DlgUi.Bar(ok, cancel);
            foot.Margin = DlgUi.BarPad;
            var pane = new StackPanel();
            pane.Children.Add(innerBox);
            pane.Children.Add(foot);
            Content = pane;
            Opened += (_, _) => ok.Focus();
        }

        /// <summary>Đặt cả hai nút chọn cùng lúc mà không để sự kiện của chúng gọi lại.</summary>
        private void SetFrom(bool border)
        {
            // The flag is cleared in finally, so an exception from a setter cannot leave the radio
            // handlers blocked.
            fromBusy = true;
            try
            {
                fromBorder.IsChecked = border;
                fromArea.IsChecked = !border;
            }
            finally { fromBusy = false; }
        }

        /// <summary>
        /// These test accessors read and set the controls directly; TestFromBorder goes through
        /// SetFrom so both radio buttons stay in step.
        /// </summary>
        public int TestLocation { get => loc.SelectedIndex; set => loc.SelectedIndex = value; }
        public bool TestVertical { get => orient.SelectedIndex == 1; set => orient.SelectedIndex = value ? 1 : 0; }
        public bool TestFromBorder
        {
            get => fromBorder.IsChecked == true;
            set => SetFrom(value);
        }

        public string TestError => err.Text ?? "";

        /// <summary>Kiểm tra các ô; hợp lệ thì ghi vào <paramref name="s"/> và trả về true, không thì
        /// hiện lý do trên hộp và trả về false. Độ lệch âm vẫn hợp lệ.</summary>
        public bool Apply(PlotStamp s)
        {
            // Both offsets must parse; negative values pass because no sign check follows.
            if (!PropModel.Num(ox.Text, out double x) || !PropModel.Num(oy.Text, out double y))
            {
                err.Text = L("Độ lệch phải là số (mm)", "Offsets must be numbers (mm)");
                return false;
            }
            // Zero and negative heights are rejected, and s is only written after both checks
            // pass, so a failed call leaves s untouched.
            if (!PropModel.Num(txtH.Text, out double height) || height <= 0)
            {
                err.Text = L("Cao chữ phải là số > 0 (mm)", "Height must be a number > 0 (mm)");
                return false;
            }
            // A SelectedIndex of -1, with nothing selected, is stored as location 0.
            s.Location = Math.Max(0, loc.SelectedIndex);
            s.Vertical = orient.SelectedIndex == 1;
            s.UpsideDown = upside.IsChecked == true;
            s.OffX = x;
            s.OffY = y;
            s.FromPaperBorder = fromBorder.IsChecked == true;
            // Blank font text stores Arial; otherwise surrounding spaces are trimmed.
            s.Font = string.IsNullOrWhiteSpace(font.Text) ? "Arial" : font.Text.Trim();
            s.Height = height;
            s.SingleLine = single.IsChecked == true;
            s.Log = log.IsChecked == true;
            string path = (logPath.Text ?? "").Trim();
            // A path equal to the default, ignoring case, is stored as an empty string, which the
            // constructor shows again as the default.
            s.LogPath = string.Equals(path, PlotStamp.DefaultLog, StringComparison.OrdinalIgnoreCase) ? "" : path;
            // Clearing the text removes a message left by an earlier failed attempt.
            err.Text = "";
            return true;
        }
    }
}
