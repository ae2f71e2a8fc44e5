/*
 * A dialog collects the options for laying a floor: kind, pattern, laying angle, start point and
 * waste percentage. The constructor fills the controls from a given Opts. Changing the kind calls
 * Fill, which rebuilds the pattern list and keeps mats in the same order as the shown items, so
 * the selected index maps back to a pattern number. The OK handler checks the inputs and builds
 * Result, and Ask shows the dialog modally. Load and Save keep the options in UiMem under "lsan_"
 * keys, and the Test members let scripts drive the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>Dialog for laying tile and wood floors: floor kind, pattern, laying angle, start
/// point (a picked point or the room centre) and waste percentage.</summary>
public sealed class FloorDialog : AvaDialog
{
    /// <summary>Floor kinds, top to bottom of the kind dropdown.</summary>
    private static readonly string[] Kinds =
        { "Gạch / đá lát", "Sàn gỗ — ván lát so le", "Sàn gỗ — xương cá", "Khác: gạch thẻ, mosaic, lam gỗ" };

    /// <summary>
    /// Options passed into and out of the dialog; Mat is a pattern number, read as
    /// KtPatterns.Floor[Mat - 7], Waste is a percentage and Center chooses the room centre over a
    /// picked point.
    /// </summary>
    public sealed class Opts
    {
        public int Mat = 12;
        public double AngleDeg;
        public double Waste = 5;
        public bool Center;
    }

    public Opts Result { get; private set; }

    /// <summary>Pattern number → the first number in its name (0 when there is none).</summary>
    private static int MatSize(int m)
    {
        // Scans for the first run of digits, so a name like "Tile 60x60" gives 60; a name with no
        // digit leaves i = j = length, the empty slice fails TryParse and the result is 0.
        string nm = KtPatterns.Floor[m - 7].Name;
        int i = 0;
        while (i < nm.Length && !char.IsDigit(nm[i])) i++;
        int j = i;
        while (j < nm.Length && char.IsDigit(nm[j])) j++;
        return int.TryParse(nm[i..j], out int s) ? s : 0;
    }

    /// <summary>Fills the pattern list with the patterns of one kind, ordered by size, then by
    /// label.</summary>
    private void Fill(int kind, int select)
    {
        // Pattern numbers run from 7 to 6 + Floor.Length and keep only those whose name classifies
        // as the requested kind, so mats[i] is the pattern behind item i of the list.
        mats = Enumerable.Range(7, KtPatterns.Floor.Length)
            .Where(m => KtFloor.Kind(KtPatterns.Floor[m - 7].Name) == kind)
            .OrderBy(MatSize).ThenBy(m => KtFloor.Label(KtPatterns.Floor[m - 7].Name)).ToList();
        pat.ItemsSource = mats.Select(m => Lang.T(KtPatterns.Label(m))).ToList();
        // The select value -1 from a kind change, or any number not in the list, falls back to the
        // first entry; an empty list leaves no selection, which the OK handler rejects.
        int k = mats.IndexOf(select);
        pat.SelectedIndex = k >= 0 ? k : (mats.Count > 0 ? 0 : -1);
    }

    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    private readonly ComboBox kind = new() { Width = 260 };
    private readonly ComboBox pat = new() { Width = 260 };
    private readonly TextBox ang = DlgUi.Box("", 80);
    private readonly TextBox waste = DlgUi.Box("", 80);
    private readonly RadioButton rPick = new() { GroupName = "lsan_origin" };
    private readonly RadioButton rCenter = new() { GroupName = "lsan_origin" };
    private readonly TextBlock err = new()
    { Foreground = DlgUi.Err, TextWrapping = TextWrapping.Wrap, Width = 470, HorizontalAlignment = HorizontalAlignment.Left };
    private List<int> mats = new();                // pattern numbers of the current list

    public FloorDialog(Opts o)
    {
        Title = Lang.T("Lát sàn gạch / sàn gỗ (LSAN)");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        kind.Name = "kind"; pat.Name = "pat"; ang.Name = "angle"; waste.Name = "waste";
        rPick.Name = "pick"; rCenter.Name = "center"; err.Name = "err";
        rPick.Content = Lang.T("Chọn điểm trên bản vẽ (góc phòng, tim cửa…)");
        rCenter.Content = Lang.T("Tâm phòng — viên cắt đều hai bên");

        kind.ItemsSource = Kinds.Select(s => Lang.X(s)).ToList();
        // o.Mat must index KtPatterns.Floor, because the kind is derived from that pattern's name.
        int k0 = KtFloor.Kind(KtPatterns.Floor[o.Mat - 7].Name);
        // The handler is attached after this first fill, so setting the initial kind does not
        // refill the list with -1 and lose o.Mat's selection.
        kind.SelectedIndex = k0; Fill(k0, o.Mat);
        kind.SelectionChanged += (_, _) => Fill(kind.SelectedIndex, -1);
        // Invariant culture writes a dot decimal, matching the parse in the OK handler.
        ang.Text = o.AngleDeg.ToString("0.###", CI);
        waste.Text = o.Waste.ToString("0.###", CI);
        rPick.IsChecked = !o.Center; rCenter.IsChecked = o.Center;

        // Fixed label column, so all rows line up.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(150)));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        int r = 0;
        // Each call adds one auto-height row with the label in column 0 and the control in column
        // 1; an empty label places the second radio button directly under the first.
        void F(string lbl, Control el)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = Lang.T(lbl), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
            Grid.SetRow(l, r); g.Children.Add(l);
            // Negative vertical margins pull the two radio rows closer together than the other
            // rows.
            el.Margin = el is RadioButton ? new Thickness(0, -2, 0, -2) : new Thickness(0, 3, 0, 3);
            el.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(el, r); Grid.SetColumn(el, 1); g.Children.Add(el);
            r++;
        }
        F("Loại sàn", kind);
        F("Mẫu", pat);
        F("Góc lát (độ)", ang);
        F("Điểm bắt đầu lát", rPick);
        F("", rCenter);
        F("Hao hụt (%)", waste);
        var info = new TextBlock
        {
            Text = Lang.T("Bấm vào giữa từng phòng (biên KT-BIEN-PHONG có sẵn, không có thì tự dò theo tường), Enter = xong. "
                + "Gạch lưới đơn đếm viên nguyên / viên cắt; sàn gỗ tính m² + hao hụt (gạch 5 %, sàn gỗ 7–10 %). Lập bảng: BSAN."),
            Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Width = 470, Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var ok = DlgUi.Btn("Chọn phòng", true);
        ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true);
        cancel.Name = "cancel";
        err.Margin = new Thickness(0, 4, 0, 0);

        var s = new StackPanel();
        s.Children.Add(g); s.Children.Add(info); s.Children.Add(err);
        Content = DlgUi.Shell(s, DlgUi.Bar(ok, cancel));

        ok.Click += (_, _) =>
        {
            if (pat.SelectedIndex < 0 || pat.SelectedIndex >= mats.Count)
            { err.Text = Lang.T("Không có mẫu lát cho loại sàn đã chọn."); return; }
            // Commas become dots, so "7,5" parses as 7.5; any number, including a negative one, is
            // accepted as an angle.
            if (!double.TryParse((ang.Text ?? "").Replace(',', '.'),
                NumberStyles.Float, CI, out double a)) { err.Text = Lang.T("Góc lát phải là số."); return; }
            if (!double.TryParse((waste.Text ?? "").Replace(',', '.'),
                NumberStyles.Float, CI, out double w) || w < 0)
            { err.Text = Lang.T("Hao hụt phải là số ≥ 0."); return; }
            Result = new Opts
            {
                Mat = mats[pat.SelectedIndex], AngleDeg = a, Waste = w,
                Center = rCenter.IsChecked == true,
            };
            // Setting DialogResult to true ends the modal call, and Ask returns Result only for
            // that value.
            DialogResult = true;
        };
        // Closing without DialogResult leaves Ask returning null.
        cancel.Click += (_, _) => Close();
    }

    /// <summary>Null when cancelled, `o` back when there is no window to ask.</summary>
    public static Opts Ask(Opts o)
    {
        // Without a UI the passed options come back unchanged, so callers run without asking.
        if (!Dlg.HasUi) return o;
        var d = new FloorDialog(o);
        return Dlg.ShowModal(d) == true ? d.Result : null;
    }

    /// <summary>Sets the dialog values from a test script; false when the pattern is not
    /// available.</summary>
    public bool TestSet(int mat, double angleDeg, double wastePct, bool center)
    {
        // Range check before indexing Floor, which would otherwise throw.
        if (mat < 7 || mat - 7 >= KtPatterns.Floor.Length) return false;
        int k = KtFloor.Kind(KtPatterns.Floor[mat - 7].Name);
        // Calling Fill after the index change selects mat even if the SelectionChanged handler has
        // just refilled the list with its first entry selected.
        kind.SelectedIndex = k; Fill(k, mat);
        if (mats.IndexOf(mat) < 0) return false;
        ang.Text = angleDeg.ToString("0.###", CI);
        waste.Text = wastePct.ToString("0.###", CI);
        rPick.IsChecked = !center; rCenter.IsChecked = center;
        return true;
    }
    /// <summary>
    /// Returns a copy, so callers cannot alter the dialog's list.
    /// </summary>
    public List<int> TestMats => mats.ToList();    // lists under the current kind
    public string TestErr => err.Text;

    // -- UiMem persistence -------------------------------------------------------
    private static string M(string k, string d)
    { string s = TorvoLia.UiMem.Get("lsan_" + k); return string.IsNullOrEmpty(s) ? d : s; }

    public static Opts Load()
    {
        var o = new Opts();
        // Stored values that fail to parse or fall out of range keep the Opts defaults.
        if (int.TryParse(M("mat", "12"), out int mm) && mm >= 7 && mm < KtPatterns.Count) o.Mat = mm;
        if (double.TryParse(M("ang", "0"), NumberStyles.Float, CI, out double a)) o.AngleDeg = a;
        if (double.TryParse(M("waste", "5"), NumberStyles.Float, CI, out double wv)) o.Waste = wv;
        // Only the stored text "1" means centre; any other value means a picked point.
        o.Center = M("center", "0") == "1";
        return o;
    }
    public static void Save(Opts o)
    {
        TorvoLia.UiMem.Set("lsan_mat", o.Mat.ToString(CI));
        // The "0.###" format keeps at most three decimals, so 12.34567 is stored as "12.346".
        TorvoLia.UiMem.Set("lsan_ang", o.AngleDeg.ToString("0.###", CI));
        TorvoLia.UiMem.Set("lsan_waste", o.Waste.ToString("0.###", CI));
        TorvoLia.UiMem.Set("lsan_center", o.Center ? "1" : "0");
    }
}
