using Xunit;

namespace Dalmerix.Studio.Tests;

/// The shared-grid, storey-level, section and team checks, run through Program.Main as a user types them.
public class SelfCheckGroup1Tests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfg1").FullName;

    // A window made by an earlier test leaves its form hook behind; a headless start has none.
    internal static int Start(params string[] args)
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

    [Fact]
    public void A_line_drawn_in_a_phased_view_takes_the_view_phase_and_keeps_it_shown_after_reopening()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "gd")) { AfterStep = KtLinkAuto.Run };
        var c = new EditController();
        c.Attach(ed, new ViewXf { W = 800, H = 600 });
        var old = new ACadSharp.Entities.Line { EndPoint = new CSMath.XYZ(0, 2000, 0) };
        ed.AddEntities(new List<ACadSharp.Entities.Entity> { old }, "old");
        c.Submit("GIAIDOAN"); c.Submit("C");
        var nu = new ACadSharp.Entities.Line { StartPoint = new CSMath.XYZ(0, 2500, 0), EndPoint = new CSMath.XYZ(3000, 2500, 0) };
        ed.AddEntities(new List<ACadSharp.Entities.Entity> { nu }, "new");
        Assert.Equal("Xây mới", Kx.Values(nu, KtModelVis.PhaseApp).FirstOrDefault() as string);
        var path = Path.Combine(Scratch(), "gd.dwg");
        DalmerixCad.Save(doc, path);
        var doc2 = DalmerixCad.Open(path);
        var ed2 = new CadEditor(doc2, CadScene.From(doc2, "gd2"));
        var old2 = doc2.Entities.OfType<ACadSharp.Entities.Line>().First(l => l.EndPoint.Y == 2000);
        Assert.True(ed2.ModelCs.Scene.ObjMode != null && ed2.ModelCs.Scene.ObjMode[old2] == 2);
    }

    [Fact]
    public void Team2_sync_keeps_an_associative_hatch_and_a_deleted_paper_space_layout_stays_deleted()
        => Assert.Equal(0, Start("--headless", "Team2", Scratch()));

    [Fact]
    public void Restoring_the_oldest_backup_of_a_full_backup_folder_brings_it_back()
    {
        // each sync keeps the central file it replaces as a backup, as DONGBO does
        var central = Path.Combine(Scratch(), "tt.dwg");
        for (int v = 0; v <= KtTeam.MaxBackups; v++)
        {
            if (v > 0) KtTeam.Backup(central, v - 1);
            File.WriteAllText(central, "v" + v);
            KtTeam.AppendLog(central, new TeamLogEntry { Ver = v, User = "An" });
        }
        Assert.Null(KtTeam.Restore(central, "An", 0, out _));
        Assert.Equal("v0", File.ReadAllText(central));
    }
}
