/*
 * Builds a modal dialog that loads the document header's unit settings into five combo boxes. A
 * sample line is redrawn whenever a length or angle choice changes, and OK writes the selections
 * back through ScriptCmds.SetUnits. Header enums are matched to combo positions by their index in
 * LTypes and ATypes, so the label lists built in the constructor must keep the same order as those
 * arrays. Cancel only closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>Drawing-units dialog: measurement type, precision for length and
/// angle, and the unit used when content is inserted — with a live sample.</summary>
public sealed class UnitsDialog : AvaDialog
{
    /// <summary>
    /// Order must match the ltype labels: a combo index is used directly as an index into this
    /// array, both when loading and on OK.
    /// </summary>
    static readonly ACadSharp.Types.Units.LinearUnitFormat[] LTypes =
    {
        ACadSharp.Types.Units.LinearUnitFormat.Architectural,
        ACadSharp.Types.Units.LinearUnitFormat.Decimal,
        ACadSharp.Types.Units.LinearUnitFormat.Engineering,
        ACadSharp.Types.Units.LinearUnitFormat.Fractional,
        ACadSharp.Types.Units.LinearUnitFormat.Scientific,
    };
    /// <summary>
    /// Order must match the atype labels; the switch in Sample also relies on these positions (1 =
    /// DMS, 2 = grads, 3 = radians, 4 = surveyor's).
    /// </summary>
    static readonly ACadSharp.Types.Units.AngularUnitFormat[] ATypes =
    {
        ACadSharp.Types.Units.AngularUnitFormat.DecimalDegrees,
        ACadSharp.Types.Units.AngularUnitFormat.DegreesMinutesSeconds,
        ACadSharp.Types.Units.AngularUnitFormat.Gradians,
        ACadSharp.Types.Units.AngularUnitFormat.Radians,
        ACadSharp.Types.Units.AngularUnitFormat.SurveyorsUnits,
    };

    /// <summary>
    /// Returns the second argument when Lang.En is true, otherwise the first; every visible label
    /// goes through it.
    /// </summary>
    static string L(string vi, string en) => Lang.En ? en : vi;

    /// <summary>
    /// Puts a title docked at the top over a bordered stack of the given controls, and returns the
    /// outer DockPanel so a caller can still change its Margin, as lenCol does.
    /// </summary>
    static Control Grp(string head, params Control[] kids)
    {
        var inner = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
        foreach (var k in kids) inner.Children.Add(k);
        var outer = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        var title = new TextBlock { Text = head, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 0, 0, 2) };
        DockPanel.SetDock(title, Dock.Top);
        outer.Children.Add(title);
        outer.Children.Add(new Border
        {
            BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
            Child = inner,
        });
        return outer;
    }

    static TextBlock Lb(string t) => new() { Text = t, Margin = new Thickness(0, 4, 0, 2) };

    private readonly CadEditor ed;
    private readonly ComboBox units = new() { Width = 200 };
    private readonly ComboBox prec = new() { Width = 150 };
    private readonly ComboBox aprec = new() { Width = 150 };
    private readonly ComboBox ltype = new() { Width = 150 };
    private readonly ComboBox atype = new() { Width = 150 };
    private readonly TextBlock sample = new() { Margin = new Thickness(8, 4, 8, 6), FontFamily = UiFont.Mono };

    public UnitsDialog(CadEditor e)
    {
        ed = e;
        var d = ed.Doc.Header;
        Title = L("Đơn vị bản vẽ", "Drawing Units");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        units.Name = "units"; prec.Name = "prec"; aprec.Name = "aprec";
        ltype.Name = "ltype"; atype.Name = "atype"; sample.Name = "sample";

        ltype.ItemsSource = new List<string>
            { L("Kiến trúc", "Architectural"), L("Thập phân", "Decimal"), L("Kỹ thuật", "Engineering"),
              L("Phân số", "Fractional"), L("Khoa học", "Scientific") };
        atype.ItemsSource = new List<string>
            { L("Độ thập phân", "Decimal Degrees"), L("Độ / phút / giây", "Deg/Min/Sec"),
              L("Grad", "Grads"), L("Radian", "Radians"), L("Đơn vị trắc địa", "Surveyor's Units") };
        // IndexOf gives -1 for a header value missing from the array, so unknown linear formats
        // fall back to Decimal (index 1) and unknown angle formats to DecimalDegrees (index 0).
        int li = Array.IndexOf(LTypes, d.LinearUnitFormat); ltype.SelectedIndex = li < 0 ? 1 : li;
        int ai = Array.IndexOf(ATypes, d.AngularUnit); atype.SelectedIndex = ai < 0 ? 0 : ai;

        units.ItemsSource = ScriptCmds.UnitNames.Select(n => Lang.X(n)).ToList();
        // One index is used against UnitNames for labels and UnitChoices for values, here and on
        // OK, so the code treats the two as parallel; an unknown InsUnits value selects the first
        // entry.
        int ic = Array.IndexOf(ScriptCmds.UnitChoices, d.InsUnits); units.SelectedIndex = ic < 0 ? 0 : ic;

        var decimals = new List<string>();
        // Nine patterns whose index equals the number of decimal places, e.g. index 0 gives "0"
        // and index 3 gives "0.000".
        for (int i = 0; i <= 8; i++) decimals.Add(i == 0 ? "0" : "0." + new string('0', i));
        // aprec gets its own copy of the list, so the two combo boxes do not share one list
        // instance.
        prec.ItemsSource = decimals; aprec.ItemsSource = decimals.ToList();
        // Precision is clamped to 0..8 so any header value still selects a real entry, e.g. 12
        // selects 8 and -1 selects 0.
        prec.SelectedIndex = Math.Max(0, Math.Min(8, (int)d.LinearUnitPrecision));
        aprec.SelectedIndex = Math.Max(0, Math.Min(8, (int)d.AngularUnitPrecision));

        // The checkbox is disabled, always unchecked and never read on OK; the tooltip explains
        // why.
        var cw = new CheckBox
        {
            Content = L("Theo chiều kim đồng hồ", "Clockwise"), IsChecked = false, IsEnabled = false,
            Margin = new Thickness(0, 6, 0, 0),
        };
        cw.Name = "clockwise";
        ToolTip.SetTip(cw, L("Lorlefen đo góc ngược chiều kim đồng hồ (ANGDIR 0) như mặc định AutoCAD.",
                             "Lorlefen measures angles counter-clockwise (ANGDIR 0), the AutoCAD default."));
        ToolTip.SetShowOnDisabled(cw, true);
        var lenCol = Grp(L("Độ dài", "Length"), Lb(L("Kiểu:", "Type:")), ltype, Lb(L("Độ chính xác:", "Precision:")), prec);
        var angCol = Grp(L("Góc", "Angle"), Lb(L("Kiểu:", "Type:")), atype, Lb(L("Độ chính xác:", "Precision:")), aprec, cw);
        lenCol.Margin = new Thickness(0, 0, 12, 8);
        var cols = new Grid { ColumnDefinitions = new("Auto,Auto") };
        Grid.SetColumn(angCol, 1); cols.Children.Add(lenCol); cols.Children.Add(angCol);

        var insGrp = Grp(L("Tỉ lệ chèn", "Insertion scale"), Lb(L("Đơn vị để co giãn nội dung chèn vào:",
            "Units to scale inserted content:")), units);
        var sampGrp = Grp(L("Mẫu hiển thị", "Sample Output"), sample);

        var ok = DlgUi.Btn(L("Đồng ý", "OK"), true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true); cancel.Name = "cancel";
        ok.Click += (s, a) =>
        {
            // Math.Max(0, …) turns a -1 "no selection" into the first entry of each list. The
            // precision index is passed on unchanged as the number of decimal places.
            ScriptCmds.SetUnits(ed, ScriptCmds.UnitChoices[Math.Max(0, units.SelectedIndex)],
                (short)Math.Max(0, prec.SelectedIndex), (short)Math.Max(0, aprec.SelectedIndex),
                LTypes[Math.Max(0, ltype.SelectedIndex)], ATypes[Math.Max(0, atype.SelectedIndex)]);
            DialogResult = true;
        };
        cancel.Click += (s, a) => Close();
        // The units combo is not hooked up, because the sample does not depend on the insertion
        // unit.
        foreach (var c in new[] { ltype, atype, prec, aprec })
            c.SelectionChanged += (s, a) => Sample();

        var body = new StackPanel { Margin = new Thickness(14, 12, 14, 0) };
        body.Children.Add(cols);
        body.Children.Add(insGrp);
        body.Children.Add(sampGrp);
        var bar = DlgUi.Bar(ok, cancel);
        bar.Margin = new Thickness(0, 6, 0, 12);
        body.Children.Add(bar);
        Content = body;
        // Draws the first sample once every combo has its initial selection.
        Sample();
    }

    void Sample()
    {
        int lp = Math.Max(0, prec.SelectedIndex), ap = Math.Max(0, aprec.SelectedIndex);
        // Rebuilds the same pattern as the precision list from the selected index, so index 2
        // gives "0.00".
        string lf = lp == 0 ? "0" : "0." + new string('0', lp);
        string af = ap == 0 ? "0" : "0." + new string('0', ap);
        Func<double, string> len = v => v.ToString(lf, DlgUi3.CI);
        // Shows 45 degrees in each notation: 50 grads, π/4 radians, and fixed DMS and bearing text
        // that ignore angle precision. Index 0 and -1 both fall to decimal degrees.
        string ang = atype.SelectedIndex switch
        {
            1 => "45d0'0\"",
            2 => 50.0.ToString(af, DlgUi3.CI) + "g",
            3 => (Math.PI / 4).ToString(af, DlgUi3.CI) + "r",
            4 => "N 45d0'0\" E",
            _ => 45.0.ToString(af, DlgUi3.CI),
        };
        // With length precision 2 and angle precision 0 this gives "1.50,2.00,0.00" on the first
        // line and "3.00<45,0.00" on the second. Lengths reflect only the precision, not the
        // chosen linear type.
        sample.Text = len(1.5) + "," + len(2.0039) + "," + len(0) + "\n" +
                      len(3) + "<" + ang + "," + len(0);
    }
}
