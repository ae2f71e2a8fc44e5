using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// Structural design on a taller house, run as a user starts it.
[Collection("MBTD state")]
public class TallHouseDesignTests
{
    [Fact]
    public void Design_R_cuts_a_beam_only_while_the_steel_its_shallower_section_needs_fits()
    {
        // A 5 × 20 m house of six storeys and a roof room, its structure from KCTD, its slabs from SANTD.
        UiMem.Dir = null;
        UiMem.Reload();
        PlanState.Opt = PgOpt.Typical(3, true);
        PlanState.Editing = false; PlanState.Edit = null; PlanState.HasLot = false; PlanState.Index = 0;
        string dir = Directory.CreateTempSubdirectory("tallkc").FullName, dwg = Path.Combine(dir, "a.dwg"), scr = Path.Combine(dir, "a.scr");
        File.WriteAllText(scr, "MBTDLO\n\n0,0\n5000,20000\n\nMBTDVE\nKCTD\n300\nSANTD\nS1\n\n-TANG\nTHEM\nTUM\n20.6\n"
            + string.Concat(new[] { "4\"\n10.4", "5\"\n13.8", "6\"\n17.2" }.Select(s => "THEM\n\"TẦNG " + s + "\nCHEP\n\"TẦNG 3\"\n\"TẦNG " + s[..2] + "\nCO\n")) + "\n");
        Assert.Equal(0, CoreConsole.Execute(new[] { "/new", dwg, "/s", scr, "/save" }, new StringWriter(), new LorlefenLicUnix(dir)));
        var doc = DalmerixCad.Open(dwg);
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1000, H = 800 });
        // Wind and earthquake on; columns at 500 × 600 and beams 700 deep first, so R cuts for seven rounds.
        foreach (var a in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "K" }) ctl.Submit(a);
        var cols = KcMembers.ProjectOf(doc).Items.Where(i => i.Type == "cot" || i.Type == "dam").ToDictionary(i => i.Id,
            i => i.Type == "cot" ? new Dictionary<string, double> { ["b"] = 500, ["h"] = 600 } : new Dictionary<string, double> { ["h"] = 700 });
        ed.Begin("cột"); try { KcMembers.ApplyTypes(ed, cols, null); } finally { ed.End(); }
        ctl.Submit("TKKC"); ctl.Submit("R");
        var plan = ScriptCmds.LastKcPlan;
        Assert.True(plan.Error == null && plan.Fail.Count == 0, ScriptCmds.LastKcDesignReport);
    }
}
