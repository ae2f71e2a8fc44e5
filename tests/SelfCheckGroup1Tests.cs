using Xunit;

namespace Dalmerix.Studio.Tests;

/// The shared-grid, storey-level, section and team checks, run through Program.Main as a user types them.
public class SelfCheckGroup1Tests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfg1").FullName;

    // A window made by an earlier test leaves its form hook behind; a headless start has none.
    static int Start(params string[] args)
    {
        bool sample = KcCad.TestSample;
        var hook = SimpleForm.UiHook;
        SimpleForm.UiHook = null;
        try { return Program.Main(args); }
        finally { KcCad.TestSample = sample; SimpleForm.UiHook = hook; }
    }

    [Fact]
    public void Datum_grid_and_level_edits_follow_on_every_storey_and_section()
    {
        // Undo of a redraw keeps the sections' order; TRUC's axis "1" joins a grid that has an axis 1;
        // a renamed bubble and an edited or moved level mark redraw every section.
        Assert.Equal(0, Start("--headless", "Datum", Scratch()));
    }

    [Fact]
    public void GridEdit_a_typed_grid_dimension_moves_the_axes_beyond_it_with_their_members()
        => Assert.Equal(0, Start("--headless", "GridEdit", Scratch()));

    [Fact]
    public void Vg_keeps_the_categories_it_hides_through_the_project_record()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "vg"));
        var c = new EditController();
        c.Attach(ed, new ViewXf { W = 800, H = 600 });
        foreach (var t in new[] { "VG", "M", "CUA", "A", "VG", "M", "TUONG", "W", "0.7" }) c.Submit(t);
        var v = KtModelVis.View(doc);
        Assert.Equal(("A", "W70"), (v.Vg["CUA"], v.Vg["TUONG"]));
    }
}
