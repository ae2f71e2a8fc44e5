/*
 * Builds the options dialog on three tabs: appearance (theme, interface scale, menu bar), autosave
 * minutes, and pick-box, grip, snap-aperture and marker sizes in pixels. The text boxes start from
 * the controller's current values. On OK, Apply checks every number before writing the sizes to
 * EditController's static settings and the autosave time to the controller instance. Theme, scale
 * and menu bar are only stored in properties for the caller to read afterwards. The colour and
 * visual-effect buttons open their own dialogs and apply any accepted result at once, whether or
 * not this dialog is later confirmed.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp Tùy chọn (OP): giao diện (chủ đề, cỡ giao diện, thanh menu), tự lưu, cỡ ô chọn / nắm / dấu
/// bắt điểm. Đồng ý chỉ đóng khi mọi số hợp lệ; người gọi đọc UiScale, MenuBar, Theme.
/// </summary>
public sealed class OptionsDialog : AvaDialog
{
    /// <summary>Các cỡ giao diện chọn được (%).</summary>
    public static readonly int[] UiScales = { 100, 110, 125, 150, 175, 200 };
    /// <summary>
    /// The order matches the theme combo's items, so Apply maps the selected index straight back to
    /// a theme name.
    /// </summary>
    private static readonly string[] Themes = { "hethong", "sang", "toi" };
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    private readonly EditController c;
    private readonly ComboBox theme, scale;
    private readonly CheckBox menu;
    private readonly TextBox save, pick, grip, snap, marker;
    private readonly TextBlock err;

    /// <summary>The drawing window colours chosen this session (DrawingColorsDialog keys).</summary>
    static IDictionary<string, string> drawColors;
    /// <summary>
    /// Starts as the value passed in and changes only in a successful Apply.
    /// </summary>
    public int UiScale { get; private set; }
    public bool MenuBar { get; private set; }
    /// <summary>hethong / sang / toi.</summary>
    public string Theme { get; private set; }

    public OptionsDialog(EditController ctl, int uiScale, bool menuBar, string themeNow)
    {
        c = ctl; UiScale = uiScale; MenuBar = menuBar; Theme = themeNow;
        Title = Lang.T("Tùy chọn");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;

        // A theme name not in Themes gives IndexOf -1, which Math.Max turns into the first entry.
        theme = new ComboBox { Name = "theme", Width = 200, ItemsSource = new[] { Lang.T("Theo hệ điều hành"), Lang.T("Sáng"), Lang.T("Tối") },
            SelectedIndex = Math.Max(0, Array.IndexOf(Themes, themeNow)) };
        // A scale not in UiScales also shows the first entry; for example, a scale of 120 displays
        // "100 %".
        scale = new ComboBox { Name = "scale", Width = 200, ItemsSource = UiScales.Select(p => p + " %").ToList(),
            SelectedIndex = Math.Max(0, Array.IndexOf(UiScales, uiScale)) };
        menu = new CheckBox { Name = "menubar", Content = Lang.T("Hiển thị Menu"), IsChecked = menuBar };
        save = Num("savetime", c.SaveTime); pick = Num("pickbox", EditController.PickPx);
        grip = Num("gripsize", EditController.GripPx); snap = Num("aperture", EditController.SnapPx);
        marker = Num("markersize", EditController.MarkerPx);

        var ui = DlgUi.Grid2(200);
        DlgUi.Row(ui, "Chủ đề:", theme);
        DlgUi.Row(ui, "Cỡ giao diện:", scale);
        DlgUi.Span(ui, menu);
        var colors = DlgUi.Btn("Màu khung vẽ…"); colors.Name = "colors";
        // drawColors is static, so colours accepted here seed the colours dialog the next time
        // during the session; before the first accepted choice it is null.
        colors.Click += (_, _) => { var d = new DrawingColorsDialog(drawColors); if (Dlg.ShowModal(d, this) == true) DrawingColorsDialog.Apply(drawColors = d.Colors); };
        DlgUi.Span(ui, colors);
        var files = DlgUi.Grid2(200);
        DlgUi.Row(files, "Tự lưu sau (phút, 0 = tắt):", save, 80);
        var sel = DlgUi.Grid2(200);
        DlgUi.Row(sel, "Ô chọn (điểm ảnh):", pick, 80);
        DlgUi.Row(sel, "Cỡ nắm (điểm ảnh):", grip, 80);
        DlgUi.Row(sel, "Ô bắt điểm (điểm ảnh):", snap, 80);
        DlgUi.Row(sel, "Dấu bắt điểm (điểm ảnh):", marker, 80);
        var effects = DlgUi.Btn("Hiệu ứng hiển thị…"); effects.Name = "effects";
        effects.Click += (_, _) =>
        {
            // The effects dialog is seeded with the current static settings, and they are
            // overwritten only when it returns true.
            var d = new VisualEffectDialog(EditController.PreviewFilter, EditController.SelArea, EditController.WindowAreaColor, EditController.CrossingAreaColor, EditController.SelAreaOpacity);
            if (Dlg.ShowModal(d, this) != true) return;
            EditController.PreviewFilter = d.PreviewFilter; EditController.SelArea = d.Area;
            EditController.WindowAreaColor = d.WindowColor; EditController.CrossingAreaColor = d.CrossingColor; EditController.SelAreaOpacity = d.Opacity;
        };
        DlgUi.Span(sel, effects);
        var tabs = new TabControl { Name = "tabs", Width = 480, Height = 260 };
        tabs.Items.Add(new TabItem { Header = Lang.T("Giao diện"), Content = new Border { Padding = new Thickness(12), Child = ui } });
        tabs.Items.Add(new TabItem { Header = Lang.T("Mở và lưu"), Content = new Border { Padding = new Thickness(12), Child = files } });
        tabs.Items.Add(new TabItem { Header = Lang.T("Chọn"), Content = new Border { Padding = new Thickness(12), Child = sel } });

        err = DlgUi.Note(""); err.Name = "err"; err.Foreground = DlgUi.Err;
        var ok = DlgUi.Btn("Đồng ý", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        // DialogResult is set only when Apply succeeds; otherwise err holds the reason and the
        // dialog stays as it is.
        ok.Click += (_, _) => { if (Apply()) DialogResult = true; };
        cancel.Click += (_, _) => Close();
        var page = new StackPanel();
        page.Children.Add(tabs);
        page.Children.Add(err);
        Content = DlgUi.Shell(page, DlgUi.Bar(ok, cancel), false);
    }

    private static TextBox Num(string name, double v)
    {
        // Invariant format with at most two decimals: 3 shows "3", 2.5 shows "2.5" and 1.234 shows
        // "1.23".
        var t = DlgUi.Box(v.ToString("0.##", CI));
        t.Name = name;
        return t;
    }

    /// <summary>
    /// Reads every field first and writes nothing when one is out of range, so a bad value leaves
    /// all settings as they were.
    /// </summary>
    public bool Apply()
    {
        // A value passes only if it parses and lies within lo..hi inclusive.
        bool Read(TextBox t, double lo, double hi, out double v)
            => DlgUi3.Num(t, out v) && v >= lo && v <= hi;
        // Checks run in order and stop at the first failing group, whose message is the only one
        // shown.
        if (!Read(save, 0, 600, out double s)) return Fail("Tự lưu: 0 – 600 phút");
        if (!Read(pick, 1, 50, out double p) || !Read(grip, 1, 50, out double g) || !Read(snap, 1, 50, out double a))
            return Fail("Ô chọn, cỡ nắm, ô bắt điểm: 1 – 50 điểm ảnh");
        if (!Read(marker, 2, 20, out double m)) return Fail("Dấu bắt điểm: 2 – 20 điểm ảnh");
        // Math.Round rounds halves to even, so 2.5 minutes becomes 2 and 3.5 becomes 4.
        c.SaveTime = (int)Math.Round(s);
        EditController.PickPx = p; EditController.GripPx = g; EditController.SnapPx = a; EditController.MarkerPx = m;
        // Math.Max guards against a combo with no selection (-1) by falling back to the first
        // entry.
        UiScale = UiScales[Math.Max(0, scale.SelectedIndex)];
        MenuBar = menu.IsChecked == true;
        Theme = Themes[Math.Max(0, theme.SelectedIndex)];
        return true;
    }

    private bool Fail(string why)
    {
        err.Text = Lang.T(why);
        return false;
    }
}
