/*
 * Runs the program's own check classes on a scratch folder, expecting 0, and drives a few commands
 * through an EditController as typed input. Open makes a new document, its editor and a controller
 * attached to the given view; the tests then submit command words and answers one by one and
 * inspect the document. The tests cover markup state, a dash grid across two storeys, picking an
 * mline by its elements, and an associative hatch that follows a moved circle through undo.
 */
using ACadSharp;
using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The program's own self-checks (the --xxxtest flags), run as a user runs them on a scratch folder.
public class SelfCheckTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfcheck").FullName;

    /// <summary>
    /// Each test builds its own view, because the view's scale and centre decide what screen-point
    /// picks hit.
    /// </summary>
    static (CadDocument, CadEditor, EditController) Open(ViewXf view)
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        ctl.Attach(ed, view);
        return (doc, ed, ctl);
    }

    [Fact]
    public void The_3D_view_check_passes_flatshot_sections_views_that_follow_edits_and_hidden_lines()
        => Assert.Equal(0, Acad3DTest.Run(Scratch()));

    [Fact]
    public void The_text_and_table_check_passes_text_exploded_into_outlines_and_its_undo()
        => Assert.Equal(0, Acad7Test.Run(Scratch()));

    [Fact]
    public void The_constraint_check_passes_shapes_following_a_move_a_fixed_part_refusing_it_and_parameters()
        => Assert.Equal(0, ConstraintTest.Run(Scratch()));

    [Fact]
    public void Markup_S_takes_the_markup_it_picks_and_sets_its_state()
    {
        // The view is centred at 550,325, the middle of the markup's corners 500,300 and 600,350.
        var (doc, _, ctl) = Open(new ViewXf { W = 1600, H = 1000, K = 3, Cx = 550, Cy = 325 });
        foreach (var t in new[] { "MARKUP", "A", "500,300", "600,350", "Thêm lan can" }) ctl.Submit(t);
        // The markup's first outline vertex serves as the pick point, so S hits the markup itself.
        var at = ScriptCmds.Markups(doc).Single().Ents.OfType<LwPolyline>().First().Vertices[0].Location;
        // Invariant formatting keeps a dot as the decimal separator in any culture.
        foreach (var t in new[] { "MARKUP", "S", FormattableString.Invariant($"{at.X},{at.Y}"), "Q" }) ctl.Submit(t);
        Assert.Equal(1, ScriptCmds.Markups(doc).Single().State);
    }

    [Fact]
    public void The_wall_extend_check_passes_with_auto_join_off_as_the_setting_says()
        => Assert.Equal(0, WallExtendTest.Run(Scratch()));

    [Fact]
    public void The_wall_split_check_passes_with_a_door_wall_split_into_two_sources()
        => Assert.Equal(0, WallSplitTest.Run(Scratch()));

    [Fact]
    public void The_dash_grid_manager_asks_on_the_command_line_and_draws_the_grid_on_every_storey()
    {
        var (doc, _, ctl) = Open(new ViewXf { W = 1600, H = 1000 });
        // Tầng 2's region has base point 30000,0. The -QLTRUC spacings 4000 4000 4000 give axes at
        // 0, 4000, 8000 and 12000; the empty answers take the defaults, and M ends the command.
        foreach (var t in new[] { "-TANG", "THEM", "Tầng 1", "0", "THEM", "Tầng 2", "3.6", "VUNG", "Tầng 1", "-4000,-4000", "16000,13000", "0,0",
                                  "VUNG", "Tầng 2", "26000,-4000", "46000,13000", "30000,0", "",
                                  "-QLTRUC", "4000 4000 4000", "", "5000 4000", "", "", "M" }) ctl.Submit(t);
        // Idle means that no prompt is still waiting, so every answer was used.
        Assert.True(ctl.IsIdle);
        // Axis 4 on Tầng 2 sits at 30000 + 12000 = 42000.
        Assert.Equal(42000, Assert.IsType<Line>(KtDatum.FindAxis(doc, "Tầng 2", "X", "4")).StartPoint.X, 6);
    }

    [Fact]
    public void An_mline_is_drawn_so_a_click_on_one_of_its_elements_picks_it()
    {
        var (doc, _, ctl) = Open(new ViewXf { W = 1000, H = 800, K = 1, Cx = 200, Cy = 100 });
        // Draws one mline from 0,100 to 400,100 after the J, Z and S 40 options; the empty answer
        // ends it.
        foreach (var t in new[] { "MLINE", "J", "Z", "S", "40", "0,100", "400,100", "" }) ctl.Submit(t);
        var ml = Assert.Single(doc.Entities.OfType<MLine>());
        // A click 20 off the path finds the mline, while one on the path itself finds nothing, so
        // the pick rests on the drawn elements.
        Assert.Same(ml, ctl.ScriptEntityAt(200, 120));
        Assert.Null(ctl.ScriptEntityAt(200, 100));
    }

    [Fact]
    public void An_associative_hatch_follows_its_moved_circle_and_undo_takes_both_back()
    {
        var (_, ed, ctl) = Open(new ViewXf { W = 1000, H = 800, K = 0.2, Cx = 0, Cy = 0 });
        var circle = new Circle { Center = new CSMath.XYZ(0, 0, 0), Radius = 800 };
        var hatch = new Hatch { Pattern = HatchPattern.Solid, IsSolid = true };
        var path = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
        var edge = new Hatch.BoundaryPath.Polyline { IsClosed = true };
        // The triangle lies from y 1500 to 2500, clear of the circle of radius 800 at the origin.
        foreach (var v in new[] { new CSMath.XYZ(-1000, 1500, 0), new CSMath.XYZ(1000, 1500, 0), new CSMath.XYZ(1000, 2500, 0) }) edge.Vertices.Add(v);
        path.Edges.Add(edge); hatch.Paths.Add(path);
        ed.AddEntities(new List<Entity> { hatch, circle }, "t");
        // 1000,2000 lies on the triangle's right edge and picks the hatch; 800,0 lies on the
        // circle and becomes its new boundary.
        foreach (var t in new[] { "HATCHSETBOUNDARY", "1000,2000", "800,0", "" }) ctl.Submit(t);
        ed.Begin("move"); try { ed.Move(new List<Entity> { circle }, 500, 0); } finally { ed.End(); }
        // The boundary is now one path whose first edge is an arc, centred at x 500 after the
        // circle moves 500.
        Assert.Equal(500, Assert.IsType<Hatch.BoundaryPath.Arc>(Assert.Single(hatch.Paths).Edges[0]).Center.X, 6);
        // One undo takes back the move together with the hatch boundary that followed it.
        ed.Undo();
        Assert.Equal(0, Assert.IsType<Hatch.BoundaryPath.Arc>(Assert.Single(hatch.Paths).Edges[0]).Center.X, 6);
    }
}
