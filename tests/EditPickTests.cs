/*
 * Checks that clicks answer commands waiting for an object. Open builds a new document, an editor
 * over its scene and a controller attached to a fixed view. Click maps world coordinates to screen
 * through the controller's view and sends a left press and release there. Each test starts a
 * command, clicks, then inspects the entities or the controller's idle state and message.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// Clicks on objects while a command waits for one: each pick goes on to that command's next step.
public class EditPickTests
{
    internal static (CadDocument, CadEditor, EditController) Open()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        // Fixed view values keep the world-to-screen mapping the same on every run; Click still
        // converts through ctl.View.
        ctl.Attach(ed, new ViewXf { W = 1000, H = 800, K = 4, Cx = 50, Cy = 50 });
        return (doc, ed, ctl);
    }

    internal static void Click(EditController ctl, double wx, double wy)
    {
        // Press and release at the same screen point with no move between them.
        ctl.OnLeftDown(ctl.View.Sx(wx), ctl.View.Sy(wy), false);
        ctl.OnLeftUp(ctl.View.Sx(wx), ctl.View.Sy(wy), false);
    }

    [Fact]
    public void A_click_answers_a_script_command_that_waits_for_an_object()
    {
        var (doc, ed, ctl) = Open();
        ed.AddLine(0, 0, 100, 0);
        ed.AddLine(50, -10, 50, 10);
        ctl.Start("TRIM");
        // The vertical line at x = 50 bounds the cut. Clicking the horizontal line at x = 80 must
        // leave no part past x = 99 and one piece ending at 50.
        Click(ctl, 80, 0);
        Assert.DoesNotContain(doc.Entities.OfType<Line>(), l => l.StartPoint.X > 99 || l.EndPoint.X > 99);
        Assert.Contains(doc.Entities.OfType<Line>(), l => l.StartPoint.Y == 0 && l.EndPoint.Y == 0 && Math.Abs(Math.Max(l.StartPoint.X, l.EndPoint.X) - 50) < 1e-6);
    }

    [Fact]
    public void A_linear_dimension_by_object_measures_the_picked_segment_and_follows_its_ends()
    {
        var (doc, ed, ctl) = Open();
        var l = ed.AddLine(0, 0, 100, 0);
        ctl.Start("DIMLIN");
        // Empty input chooses dimensioning by object. The click at 30,0 picks the line, and 50,20
        // places the dimension line.
        ctl.Submit("");
        Click(ctl, 30, 0);
        Click(ctl, 50, 20);
        var d = Assert.Single(doc.Entities.OfType<DimensionLinear>());
        Assert.Equal(100, d.Measurement, 6);
        // Moving the line's end to 120 through EditProps must carry the dimension's second point
        // along.
        ed.EditProps(new[] { l }, _ => l.EndPoint = new XYZ(120, 0, 0), "stretch");
        Assert.Equal(120, d.SecondPoint.X, 6);
    }

    [Fact]
    public void An_angular_dimension_takes_two_picked_lines_and_a_radial_one_a_picked_circle()
    {
        var (doc, ed, ctl) = Open();
        ed.AddLine(0, 0, 100, 0);
        ed.AddLine(0, 0, 0, 100);
        ctl.Start("DIMANG");
        Click(ctl, 60, 0);
        Click(ctl, 0, 60);
        // The third click places the arc, after which the command has finished.
        Click(ctl, 30, 30);
        Assert.Single(doc.Entities.OfType<DimensionAngular2Line>());
        Assert.True(ctl.IsIdle);

        ed.AddEntities(new List<Entity> { new Circle { Center = new XYZ(70, 70, 0), Radius = 10 } }, "c");
        ctl.Start("DIMRAD");
        // 80,70 lies on the circle centred at 70,70 with radius 10.
        Click(ctl, 80, 70);
        Click(ctl, 90, 90);
        var r = Assert.Single(doc.Entities.OfType<DimensionRadius>());
        Assert.Equal(10, r.Measurement, 6);
    }

    [Fact]
    public void A_click_on_a_non_line_leaves_the_angular_dimension_waiting_for_a_line()
    {
        var (doc, ed, ctl) = Open();
        ed.AddEntities(new List<Entity> { new Circle { Center = new XYZ(50, 50, 0), Radius = 10 } }, "c");
        ctl.Start("DIMANG");
        // 60,50 is on the circle, not on a line, so no dimension is made and the command stays
        // active.
        Click(ctl, 60, 50);
        Assert.False(ctl.IsIdle);
        Assert.Empty(doc.Entities.OfType<Dimension>());
        Assert.Contains("đường thẳng", ctl.Message);
    }

    [Fact]
    public void Match_properties_takes_the_picked_source_for_the_next_clicks()
    {
        var (doc, ed, ctl) = Open();
        var src = ed.AddLine(0, 0, 100, 0);
        var dst = ed.AddLine(0, 50, 100, 50);
        src.Layer = KtWalls.EnsureLayer(doc, "NGUON");
        ctl.Start("MATCHPROP");
        Click(ctl, 40, 0);
        Click(ctl, 40, 50);
        Assert.Equal("NGUON", dst.Layer.Name);
    }

    [Fact]
    public void A_second_break_point_clicked_far_from_the_line_s_ends_is_taken_where_clicked()
    {
        var (doc, ed, ctl) = Open();
        ed.AddLine(100, 0, 300, 0);
        ctl.Start("BREAK");
        foreach (double x in new[] { 150.0, 250.0 })
        {
            // The pointer moves there before each click. At 150 and 250, far from the ends at 100
            // and 300, both breaks are taken as clicked, and 150-250 is removed.
            ctl.OnMove(ctl.View.Sx(x), ctl.View.Sy(0));
            Click(ctl, x, 0);
        }
        var pieces = doc.Entities.OfType<Line>().Select(l => Math.Round(Math.Min(l.StartPoint.X, l.EndPoint.X)) + "-" + Math.Round(Math.Max(l.StartPoint.X, l.EndPoint.X))).OrderBy(t => t);
        Assert.Equal(new[] { "100-150", "250-300" }, pieces);
    }
}
