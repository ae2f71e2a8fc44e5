/*
 * Builds drawings in a private temporary directory by running console jobs, then reopens the saved
 * files to check xrefs, views and layer states. Dispose removes the directory and everything in it
 * after each test.
 */
using Xunit;

namespace Dalmerix.Studio.Tests;

// Insert, view and 3D jobs run from the console start on drawings the same run makes.
public class XrefViewTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("s6view").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void An_attached_xref_draws_the_model_of_its_file_at_its_insertion_point()
    {
        string x = Path.Combine(dir, "x.dwg"), host = Path.Combine(dir, "host.dwg");
        // The xref file holds a single line from 0,0 to 100,0.
        ConsoleJobTests.CoreIn(dir, "/new", x, "/c", "LINE 0,0 100,0 ", "/save");
        ConsoleJobTests.CoreIn(dir, "/new", host, "/c", "-XREF A " + x + " 500,500 2 0", "/save");
        var items = CadScene.From(DalmerixCad.Open(host), "t").Scene.Items;
        // The expected end x of 700 is the insertion x of 500 plus the line's length of 100 times
        // the factor 2 given to -XREF.
        Assert.Contains(items, p => p.Pts is { Length: 4 } q && q[0] == 500 && q[1] == 500 && q[2] == 700);
    }

    [Fact]
    public void A_zoom_window_shows_the_whole_window_and_a_view_saved_there_holds_it()
    {
        string a = Path.Combine(dir, "a.dwg");
        ConsoleJobTests.CoreIn(dir, "/new", a, "/c", "LINE 0,0 100,100 ", "/c", "ZOOM W 0,0 100,100", "/c", "-VIEW S V1", "/save");
        var v = DalmerixCad.Open(a).Views.Single(x => x.Name == "V1");
        // The range allows a small margin above the 100-unit window.
        Assert.InRange(v.Height, 100, 110);
    }

    [Fact]
    public void A_layer_state_saved_in_a_drawing_restores_its_layers_after_the_drawing_is_opened_again()
    {
        string a = Path.Combine(dir, "a.dwg");
        ConsoleJobTests.CoreIn(dir, "/new", a, "/c", "-LAYER M L2 ", "/c", "-LAYERSTATE S ST1", "/c", "-LAYER C 1 L2 ", "/save");
        // The second job reopens the same file and restores ST1. The colour expected is not the 1
        // set after the state was saved, so the value must come from the state.
        ConsoleJobTests.CoreIn(dir, "/i", a, "/c", "-LAYERSTATE R ST1", "/save");
        Assert.Equal(7, DalmerixCad.Open(a).Layers["L2"].Color.Index);
    }
}
