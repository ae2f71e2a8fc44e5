using Xunit;

namespace Dalmerix.Studio.Tests;

/// Structure on the automatic plan's house, as a user runs it.
[Collection("MBTD state")]
public class KcDesignRoundTests
{
    [Fact]
    public void TKKC_keeps_no_shortfall_of_a_round_whose_grown_column_a_later_round_finds_fitting()
    {
        // Six storeys and a roof room on KCTD's 220 × 220 columns, wind and earthquake on: the first round grows the
        // columns ten steps and still finds their steel not fitting; the next analysis finds it fitting.
        var (_, _, ctl) = SelfCheckKcTests.House("-TANG\nTHEM\nTUM\n20.6\n" + string.Concat(new[] { "4\"\n10.4", "5\"\n13.8", "6\"\n17.2" }
            .Select(s => "THEM\n\"TẦNG " + s + "\nCHEP\n\"TẦNG 3\"\n\"TẦNG " + s[..2] + "\nCO\n")) + "\n");
        foreach (var a in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "K" }) ctl.Submit(a);
        ctl.Submit("TKKC");
        ctl.Submit("");
        Assert.DoesNotContain(ScriptCmds.LastCheck, x => !x.Ok);
        Assert.Empty(ScriptCmds.LastKcPlan.Fail);
    }

    [Fact]
    public void TKKC_N_sets_the_steel_it_plans_when_no_column_type_splits_by_storeys()
    {
        // The house as KCTD draws it, wind and earthquake on with q 4: its sway starts at 86 % of the limit, so N cuts
        // no section, and its columns take one section on every storey.
        var (_, _, ctl) = SelfCheckKcTests.House("");
        foreach (var a in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "4", "1", "P", "C", "K" }) ctl.Submit(a);
        ctl.Submit("TKKC");
        ctl.Submit("N");
        Assert.DoesNotContain(ScriptCmds.LastCheck, x => !x.Ok);
    }

    [Fact]
    public void TKKC_R_writes_back_a_type_whose_last_round_returns_it_to_its_steel_before_the_command()
    {
        // A 6 m wide house of four storeys and a roof room, wind and earthquake on, designed by TKKC N: R's rounds
        // change the beam type's steel, and its last round plans the steel the type had before R.
        var (_, _, ctl) = SelfCheckKcTests.House("-TANG\nTHEM\nTUM\n13.8\nTHEM\n\"TẦNG 4\"\n10.4\nCHEP\n\"TẦNG 3\"\n\"TẦNG 4\"\nCO\n\n", 6000);
        foreach (var a in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "K", "TKKC", "N", "TKKC", "R" }) ctl.Submit(a);
        Assert.DoesNotContain(ScriptCmds.LastCheck, x => !x.Ok);
    }

    [Fact]
    public void The_3D_model_holds_each_suspended_floor_s_beams_under_its_slab()
    {
        // KCTD's beams on the plans of TẦNG 2, TẦNG 3 and TUM, as LIVE3D and XUAT3D build the house.
        var (doc, _, _) = SelfCheckKcTests.House("");
        var tops = Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true, QuadOnly = true }).Parts.Where(p => p.Cat == "DAM").Select(p => p.Zt).Distinct();
        Assert.Equal(new double[] { 3600, 7000, 10400 }, tops.OrderBy(z => z));
    }
}
