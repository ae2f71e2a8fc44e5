using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The structure and lot self-checks' faults, run as a user starts them.
[Collection("MBTD state")]
public class SelfCheckKcTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfkc").FullName;

    [Fact]
    public void The_lot_check_compares_each_of_two_rooms_of_one_name_with_its_own_outline_on_the_whole_lot()
    {
        // Its upper storeys hold two "WC riêng" of different sizes, neither touching the lot's notch.
        bool sample = KcCad.TestSample;
        try { Assert.Equal(0, Program.Main(new[] { "--headless", "MbtdLot", Scratch() })); }
        finally { KcCad.TestSample = sample; }
    }

    // A 5 (or `width` mm) × 20 m house, its structure from KCTD, its slabs from SANTD, then the script lines `more`; opened in an editor.
    internal static (ACadSharp.CadDocument Doc, CadEditor Ed, EditController Ctl) House(string more, int width = 5000)
    {
        UiMem.Dir = null;
        UiMem.Reload();
        PlanState.Opt = PgOpt.Typical(3, true);
        PlanState.Editing = false; PlanState.Edit = null; PlanState.HasLot = false; PlanState.Index = 0;
        string dir = Scratch(), dwg = Path.Combine(dir, "a.dwg"), scr = Path.Combine(dir, "a.scr");
        File.WriteAllText(scr, "MBTDLO\n\n0,0\n" + width + ",20000\n\nMBTDVE\nKCTD\n300\nSANTD\nS1\n\n" + more);
        Assert.Equal(0, CoreConsole.Execute(new[] { "/new", dwg, "/s", scr, "/save" }, new StringWriter(), new LorlefenLicUnix(dir)));
        var doc = DalmerixCad.Open(dwg);
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1000, H = 800 });
        return (doc, ed, ctl);
    }

    // The house with the storeys `tang` adds; wind and earthquake on, every column type at 500 × 600 and beam
    // at 700 deep first; then TKKC with the option given.
    static KcAutoDesign.Plan Design(string tang, string option)
    {
        var (doc, ed, ctl) = House("-TANG\n" + tang + "\n");
        foreach (var a in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "K" }) ctl.Submit(a);
        var cols = KcMembers.ProjectOf(doc).Items.Where(i => i.Type == "cot" || i.Type == "dam").ToDictionary(i => i.Id,
            i => i.Type == "cot" ? new Dictionary<string, double> { ["b"] = 500, ["h"] = 600 } : new Dictionary<string, double> { ["h"] = 700 });
        ed.Begin("cột"); try { KcMembers.ApplyTypes(ed, cols, null); } finally { ed.End(); }
        ctl.Submit("TKKC"); ctl.Submit(option);
        var plan = ScriptCmds.LastKcPlan;
        Assert.True(plan.Error == null && plan.Fail.Count == 0, ctl.Message + " " + ScriptCmds.LastKcDesignReport);
        return plan;
    }

    [Fact]
    public void Design_N_splits_a_column_type_whose_lower_storeys_need_a_larger_section_than_the_upper()
    {
        // Four storeys and a roof room: each storey takes the smallest column section its own forces allow.
        var plan = Design("THEM\nTUM\n13.8\nTHEM\n\"TẦNG 4\"\n10.4\nCHEP\n\"TẦNG 3\"\n\"TẦNG 4\"\nCO\n", "N");
        Assert.True(plan.Splits().Count > 0, ScriptCmds.LastKcDesignReport);
        // TUM's columns, each combination's N with its own moments, do not hold their steel in the smaller section
        // of the roof's that the largest N of all combinations with the governing moments let through.
        Assert.DoesNotContain(plan.Splits(), t => t.Levels.Contains("TUM") && t.Levels.Contains("MÁI"));
    }

    [Fact]
    public void Design_N_cuts_no_beam_once_the_drift_nears_its_limit()
        // The house as KCTD draws it: a shallower beam softens the frame too, and a drift past the limit found in the
        // last round grows columns that no analysis checks again.
        => Design("", "N");

    [Fact]
    public void Design_R_cuts_a_beam_only_while_the_steel_its_shallower_section_needs_fits()
        // Six storeys and a roof room: R cuts for seven rounds and must not end needing a larger beam.
        => Design("THEM\nTUM\n20.6\n" + string.Concat(new[] { "4\"\n10.4", "5\"\n13.8", "6\"\n17.2" }
            .Select(s => "THEM\n\"TẦNG " + s + "\nCHEP\n\"TẦNG 3\"\n\"TẦNG " + s[..2] + "\nCO\n")), "R");
}
