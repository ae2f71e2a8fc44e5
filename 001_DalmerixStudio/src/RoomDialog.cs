/*
 * Builds the modal form for room label options, fills it from a KtRooms.Opts and produces a new
 * Opts only when OK passes validation. The five "show" checkboxes map to a five-character "0"/"1"
 * Flags string in the fixed order code, name, area, floor, level, both when filling the form (Put)
 * and when reading it back (OK handler). OK rejects a non-positive height or all-unchecked flags
 * by writing a message into the error text and keeping the dialog open. Load and Save read and
 * write the same "room_"-prefixed UiMem keys in the same formats, so stored values round-trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;

namespace Dalmerix.Studio;

/// <summary>
/// Nhãn phòng. Mọi quy tắc ghi nhãn phòng nằm trong KtRooms(Kiến trúc) —
/// dialog chỉ giữ bộ nhớ, xây form và gom bản ghi.
///
/// Các layout bên trong là Avalonia Grid, mọi căn chỉnh đều bằng thuộc
/// tính layout — không dựng chuỗi XAML.
/// </summary>
public sealed class RoomDialog : AvaDialog {
    /// <summary>
    /// Invariant culture keeps the dot as the decimal separator whatever the system locale, so
    /// stored and displayed numbers parse the same way.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    readonly TextBox code = DlgUi.Box("", 200);
    readonly TextBox name = DlgUi.Box("", 200);
    readonly TextBox floor = DlgUi.Box("", 200);
    readonly TextBox level = DlgUi.Box("", 200);
    readonly TextBox height = DlgUi.Box("", 80);
    /// <summary>
    /// Each checkbox supplies one character of Flags; the character order differs from the row
    /// order on screen.
    /// </summary>
    readonly CheckBox sCode = new(), sName = new(), sFloor = new(),
                      sLevel = new(), sArea = new();
    readonly ComboBox prec = new() { Width = 80 };
    /// <summary>
    /// Sharing the GroupName with pick makes the two radios exclusive, and only auto's state is
    /// kept, as Opts.Auto.
    /// </summary>
    readonly RadioButton auto = new() { GroupName = "room_bound" };
    readonly RadioButton pick = new() { GroupName = "room_bound" };
    readonly TextBlock err = new() {
        Foreground = DlgUi.Err,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Width = 410, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
    };

    /// <summary>
    /// Stays null unless OK succeeds; Ask returns it only when the modal result is true.
    /// </summary>
    public KtRooms.Opts? Opts { get; private set; }

    public RoomDialog(KtRooms.Opts o) {
        Title = Lang.T("Nhãn phòng (PHONG)");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize     = false;

        // Tên control.
        code.Name = "code"; name.Name = "name"; floor.Name = "floor";
        level.Name = "level"; height.Name = "height"; prec.Name = "prec";
        err.Name = "err";
        sCode.Name = "showcode"; sName.Name = "showname"; sFloor.Name = "showfloor";
        sLevel.Name = "showlevel"; sArea.Name = "showarea";
        auto.Name = "auto"; pick.Name = "pick";

        foreach (var c in new[] { sCode, sName, sFloor, sLevel }) c.Content = Lang.T("Hiện");
        sArea.Content  = Lang.T("Hiện diện tích (S = … m²)");
        auto.Content   = Lang.T("Dò biên tự động (bấm giữa phòng)");
        pick.Content   = Lang.T("Chọn polyline kín tự vẽ");

        var precs = new List<string>();
        // The items are "0" to "4", so SelectedIndex equals the chosen number of decimals.
        for (int i = 0; i <= 4; i++) precs.Add(i.ToString(CI));
        prec.ItemsSource = precs;
        Put(o);

        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        int r = 0;
        // Each call adds one auto-height row with the label in column 0, control a in column 1 and
        // optional control b in column 2, then advances r.
        void row(string lbl, Control? a, Control? b) {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock { Text = Lang.T(lbl),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 3, 8, 3) };
            Grid.SetRow(t, r); g.Children.Add(t);
            if (a != null) {
                // CheckBox(ToggleButton) phải co (neo trái) — kéo dãn sẽ
                // đẩy hộp đánh dấu sang phải thẳng hàng với ô nhập.
                a.Margin = a is CheckBox || a is RadioButton
                    ? new Avalonia.Thickness(0, -2, 8, -2)
                    : new Avalonia.Thickness(0, 3, 8, 3);
                a.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                Grid.SetRow(a, r); Grid.SetColumn(a, 1);
                // Without a b control, a spans columns 1 and 2 so it is not squeezed into the
                // narrow middle column.
                if (b == null) Grid.SetColumnSpan(a, 2);
                g.Children.Add(a);
            }
            if (b != null) {
                b.Margin = new Avalonia.Thickness(0, -2, 0, -2);
                b.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                Grid.SetRow(b, r); Grid.SetColumn(b, 2); g.Children.Add(b);
            }
            r++;
        }
        row("Mã phòng", code, sCode);
        row("Tên phòng", name, sName);
        row("Vật liệu sàn", floor, sFloor);
        row("Tầng", level, sLevel);
        row("", sArea, null);
        row("Cao chữ (mm giấy)", height, null);
        row("Số chữ số thập phân", prec, null);
        row("Biên phòng", auto, null);
        row("", pick, null);

        var hint = new TextBlock {
            Text = Lang.T("Mã kết thúc bằng số tự tăng sau mỗi phòng (P01 → P02). Dữ liệu KT_ROOM giữ đủ mã, tên, vật liệu, tầng — bảng diện tích (BDT) đọc được dù không hiện."),
            Foreground = DlgUi.Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Width = 410, Margin = new Avalonia.Thickness(0, 8, 0, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        var ok = DlgUi.Btn("Đặt nhãn", accent: true); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", cancel: true); cancel.Name = "cancel";
        err.Margin = new Avalonia.Thickness(0, 4, 0, 0);
        var body = new StackPanel();
        body.Children.Add(g); body.Children.Add(hint); body.Children.Add(err);
        Content = DlgUi.Shell(body, DlgUi.Bar(ok, cancel));

        ok.Click += (_, _) => {
            // Replacing the comma makes "2,5" parse as 2.5; empty, non-numeric, zero or negative
            // input stops here and the dialog stays open.
            if (!double.TryParse((height.Text ?? "").Replace(',', '.'),
                NumberStyles.Float, CI, out var ht) || ht <= 0) {
                err.Text = Lang.T("Cao chữ phải là số dương."); return;
            }
            // The order is code, name, area, floor, level, the same indexes Put reads with On(0)
            // to On(4).
            string fl =
                (sCode.IsChecked == true ? "1" : "0") + (sName.IsChecked == true ? "1" : "0") +
                (sArea.IsChecked == true ? "1" : "0") + (sFloor.IsChecked == true ? "1" : "0") +
                (sLevel.IsChecked == true ? "1" : "0");
            // At least one item must be shown; "00000" is refused.
            if (fl == "00000") {
                err.Text = Lang.T("Chưa tick mục nào để hiện lên bản vẽ."); return;
            }
            // Text fields are trimmed, and Math.Max turns a SelectedIndex of -1 (nothing selected)
            // into precision 0.
            Opts = new KtRooms.Opts {
                Code = (code.Text ?? "").Trim(), Name = (name.Text ?? "").Trim(),
                Floor = (floor.Text ?? "").Trim(), Level = (level.Text ?? "").Trim(),
                Flags = fl, Height = ht, Precision = Math.Max(0, prec.SelectedIndex),
                Auto = auto.IsChecked == true
            };
            DialogResult = true;
        };
        // Closing without setting DialogResult leaves Opts null, so Ask returns null.
        cancel.Click += (_, _) => Close();
    }

    void Put(KtRooms.Opts o) {
        code.Text = o.Code ?? ""; name.Text = o.Name ?? ""; floor.Text = o.Floor ?? "";
        level.Text = o.Level ?? "";
        // "0.###" keeps at most three decimals: 2.5 shows as "2.5" and 2.12345 as "2.123".
        height.Text = o.Height.ToString("0.###", CI);
        sCode.IsChecked = o.On(0); sName.IsChecked = o.On(1); sArea.IsChecked = o.On(2);
        sFloor.IsChecked = o.On(3); sLevel.IsChecked = o.On(4);
        // Clamping to 0–4 matches the five combo items: a stored 7 selects "4" and -3 selects "0".
        prec.SelectedIndex = Math.Max(0, Math.Min(4, o.Precision));
        // Exactly one radio is checked, so the boundary mode always has a value.
        auto.IsChecked = o.Auto; pick.IsChecked = !o.Auto;
    }

    /// <summary>Hộp thoại nhãn phòng; null nếu huỷ.</summary>
    public static KtRooms.Opts? Ask(KtRooms.Opts o) {
        // The input object itself is returned, without Put or validation.
        if (!Dlg.HasUi) return o; // headless: giữ nguyên
        var dlg = new RoomDialog(o);
        return Dlg.ShowModal(dlg) == true ? dlg.Opts : null;
    }

    /// <summary>Test: điền form từ bộ tuỳ chọn.</summary>
    public void TestSet(KtRooms.Opts o) { if (o != null) Put(o); }

    /// <summary>Lỗi đang hiện — test kiểm tra thông báo validate.</summary>
    public string TestErr => err.Text;

    // ---------- bộ nhớ ----------

    static string M(string k, string d) {
        // A stored empty string counts as missing and yields the default d.
        string v = TorvoLia.UiMem.Get("room_" + k);
        return string.IsNullOrEmpty(v) ? d : v;
    }

    public static KtRooms.Opts Load() {
        // Default flags "11110" show code, name, area and floor and hide level.
        var o = new KtRooms.Opts {
            Code = M("code", "P01"), Name = M("name", "PHONG KHACH"),
            Floor = M("floor", "GACH LAT"), Level = M("level", "TANG 1"),
            Flags = M("flags", "11110"), Auto = M("auto", "1") == "1"
        };
        // A stored height that does not parse or is not positive leaves Height at the Opts
        // default.
        if (double.TryParse(M("height", "2.5"), NumberStyles.Float, CI, out var h) && h > 0)
            o.Height = h;
        // Stored precision is clamped to 0–4, the range the combo offers.
        if (int.TryParse(M("prec", "2"), out var pr)) o.Precision = Math.Max(0, Math.Min(4, pr));
        // Only the length is checked, so any five-character string passes as Flags.
        if (o.Flags.Length != 5) o.Flags = "11110";
        return o;
    }

    /// <summary>
    /// Height uses the same "0.###" invariant format as the form, so Load parses it back; precision
    /// and auto are stored as digits.
    /// </summary>
    public static void Save(KtRooms.Opts o) {
        TorvoLia.UiMem.Set("room_code", o.Code); TorvoLia.UiMem.Set("room_name", o.Name);
        TorvoLia.UiMem.Set("room_floor", o.Floor); TorvoLia.UiMem.Set("room_level", o.Level);
        TorvoLia.UiMem.Set("room_flags", o.Flags);
        TorvoLia.UiMem.Set("room_height", o.Height.ToString("0.###", CI));
        TorvoLia.UiMem.Set("room_prec", o.Precision.ToString(CI));
        TorvoLia.UiMem.Set("room_auto", o.Auto ? "1" : "0");
    }
}
