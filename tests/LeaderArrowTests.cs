/*
 * Each test runs console jobs that make a new drawing in a temporary folder, draw into it and save
 * it, then reopens the saved file or reads the console log to check leader arrows,
 * radius-dimension lines and the messages printed after angular and diameter dimensions. The last
 * test instead drives the multileader style form in-process, through swapped-in static hooks.
 */
using ACadSharp.Entities;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Leaders and dimension pictures, run from the console start on a drawing the same run makes.
public class LeaderArrowTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance and so its own folder, which Dispose deletes with all its
    /// contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("s6leader").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Holds the console output of the latest Run, so a test can assert on the messages it printed.
    /// </summary>
    string log = "";

    ACadSharp.CadDocument Run(params string[] commands)
    {
        string a = Path.Combine(dir, "a.dwg");
        // Each command becomes a "/c" argument pair between "/new a.dwg" and "/save", so all the
        // commands run in order on one new drawing before it is written and reopened.
        log = ConsoleJobTests.CoreIn(dir, new[] { "/new", a }.Concat(commands.SelectMany(c => new[] { "/c", c })).Append("/save").ToArray());
        return DalmerixCad.Open(a);
    }

    [Fact]
    public void A_leader_and_a_multileader_are_drawn_with_a_filled_arrow_at_their_tip()
    {
        var doc = Run("LEADER 0,0 3000,2000  Ghi ", "MLEADER 6000,0 9000,2000 Nhan ");
        var fills = CadScene.From(doc, "t").Scene.Items.Where(p => p.Kind == PrimKind.Fill).ToList();
        // The arrow tip is the first picked point: 0,0 for the leader and 6000,0 for the
        // multileader.
        Assert.Contains(fills, p => p.Owner is Leader && p.Pts[0] == 0 && p.Pts[1] == 0);
        Assert.Contains(fills, p => p.Owner is MultiLeader && p.Pts[0] == 6000 && p.Pts[1] == 0);
    }

    [Fact]
    public void A_radius_whose_text_is_set_outside_the_circle_has_its_line_run_on_to_the_text()
    {
        var doc = Run("CIRCLE 0,0 2000", "DIMRADIUS 1414,1414 5000,4000");
        var lines = doc.Entities.OfType<DimensionRadius>().Single().Block.Entities.OfType<Line>();
        // The line leaves the centre and ends past the circle, by the text set at 6403 from the centre.
        var ln = lines.Single(l => l.StartPoint.X == 0 && l.StartPoint.Y == 0);
        // Squared lengths avoid a square root: 6403 is the distance of the text point 5000,4000
        // from the centre, √(5000² + 4000²).
        Assert.InRange(ln.EndPoint.X * ln.EndPoint.X + ln.EndPoint.Y * ln.EndPoint.Y, 4000.0 * 4000, 6403.0 * 6403);
    }

    [Fact]
    public void The_messages_after_an_angle_and_a_diameter_show_the_degree_and_diameter_signs()
    {
        Run("LINE 0,0 5000,0 ", "LINE 0,0 4000,3000 ", "DIMANGULAR 3500,0 3000,2250 4500,1500", "CIRCLE 10000,0 2000", "DIMDIAMETER 11414,1414 14000,4000");
        // The second line points to 4000,3000, so the angle is atan(3/4) ≈ 36.87°, shown as 37;
        // the circle of radius 2000 gives Ø4000.
        Assert.Contains("Đã vẽ kích thước góc 37° ", log);
        Assert.Contains("Đã vẽ kích thước Ø4000 ", log);
    }

    [AvaloniaFact]
    public void The_style_form_applied_to_another_style_left_as_filled_keeps_that_styles_numbers()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
        // Style B is created with its own numbers while Standard is made current, so the form
        // opens on a different style than the one picked.
        ScriptCmds.MLeaderStyleApply(ed, "B", 5, 8, 2, 3.5, 50, false);
        ScriptCmds.CurrentMLeaderStyle = "Standard";
        // Both static hooks are saved so the finally block puts them back for other tests, even if
        // Submit throws.
        var (ui, hook) = (ScriptCmds.MLeaderStyleUi, SimpleForm.UiHook);
        // The form's pick goes to B and every number is applied as the form filled it.
        (ScriptCmds.MLeaderStyleUi, SimpleForm.UiHook) = (false, (t, f, vals, n, ok) =>
            new(vals) { ["style"] = Array.IndexOf(f[0].Choices, "B").ToString() });
        // The swapped hook returns the form's values unchanged except "style", which it sets to
        // B's index among the first field's choices.
        try { ctl.Submit("MLEADERSTYLE"); }
        finally { (ScriptCmds.MLeaderStyleUi, SimpleForm.UiHook) = (ui, hook); }
        doc.MLeaderStyles.TryGet("B", out var b);
        Assert.Equal((5.0, 8.0, 2.0, 3.5, 50.0), (b.ArrowheadSize, b.LandingDistance, b.LandingGap, b.TextHeight, b.ScaleFactor));
    }
}
