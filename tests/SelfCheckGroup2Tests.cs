/*
 * Builds one drawing of three separate straight walls and saves it to a scratch folder, then hands
 * its path to the HeadlessDyn door, UI and property runs. Each run returns zero on success and
 * writes its progress into a StringBuilder, which the assertion shows as its failure message. The
 * property test chains two runs: the door run writes into a doors folder first, and the property
 * run then opens the walls_cua.dwg it left there.
 */
using System.Text;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The door self-checks on the shipped door and window library, started as the console starts them.
public class SelfCheckGroup2Tests
{
    /// <summary>Three separate 6000-long walls, saved to a scratch folder.</summary>
    static string Walls(string dir)
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "walls"));
        // Walls run along y = 0, 3000 and 6000, each from x 0 to x 6000, so they lie 3000 apart
        // and never meet.
        foreach (double y in new[] { 0.0, 3000, 6000 })
            KtWalls.Make(ed, new[] { new XY(0, y), new XY(6000, y) }, false, new WallOpts(), out _);
        string path = Path.Combine(dir, "walls.dwg");
        DalmerixCad.Save(doc, path);
        return path;
    }

    [Fact]
    public void The_door_check_places_library_doors_and_windows_by_their_width_and_wall_parameters()
    {
        string dir = Directory.CreateTempSubdirectory("selfcheckg2").FullName;
        var log = new StringBuilder();
        // The log becomes the assertion message, so a failing run shows what it wrote.
        Assert.True(HeadlessDyn.DoorRun(Walls(dir), Path.Combine(dir, "out"), log) == 0, log.ToString());
    }

    [Fact]
    public void The_window_check_places_a_door_by_a_click_and_flips_its_hinge_and_swing()
    {
        string dir = Directory.CreateTempSubdirectory("selfcheckg2").FullName;
        var log = new StringBuilder();
        Assert.True(HeadlessDyn.UiRun(Walls(dir), Path.Combine(dir, "out"), log) == 0, log.ToString());
    }

    [Fact]
    public void The_property_check_widens_a_placed_library_door_and_its_opening_and_label_follow()
    {
        string dir = Directory.CreateTempSubdirectory("selfcheckg2").FullName, doors = Path.Combine(dir, "doors");
        var log = new StringBuilder();
        // Assert.Equal stops the test here if the door run fails, before the property run looks
        // for the walls_cua.dwg it should have written.
        Assert.Equal(0, HeadlessDyn.DoorRun(Walls(dir), doors, log));
        Assert.True(HeadlessDyn.PropRun(Path.Combine(doors, "walls_cua.dwg"), Path.Combine(dir, "out"), log) == 0, log.ToString());
    }
}
