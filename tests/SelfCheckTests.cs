using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The program's own self-checks (the --xxxtest flags), run as a user runs them on a scratch folder.
public class SelfCheckTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfcheck").FullName;

    [Fact]
    public void The_3D_view_check_passes_flatshot_sections_views_that_follow_edits_and_hidden_lines()
        => Assert.Equal(0, Acad3DTest.Run(Scratch()));

    [Fact]
    public void The_wall_extend_check_passes_with_auto_join_off_as_the_setting_says()
        => Assert.Equal(0, WallExtendTest.Run(Scratch()));

    [Fact]
    public void An_mline_is_drawn_so_a_click_on_one_of_its_elements_picks_it()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1000, H = 800, K = 1, Cx = 200, Cy = 100 });
        foreach (var t in new[] { "MLINE", "J", "Z", "S", "40", "0,100", "400,100", "" }) ctl.Submit(t);
        var ml = Assert.Single(doc.Entities.OfType<MLine>());
        Assert.Same(ml, ctl.ScriptEntityAt(200, 120));
        Assert.Null(ctl.ScriptEntityAt(200, 100));
    }
}
