using Xunit;

namespace Dalmerix.Studio.Tests;

/// Structural analysis as a user runs it: every gravity and lateral load arrives at the supports.
[Collection("MBTD state")]
public class KcBalanceTests
{
    [Fact]
    public void PTKC_balances_a_balcony_slab_whose_outer_corners_stand_on_no_column_or_beam()
    {
        // A 1.6 m balcony on the second floor's front beam (that plan lies 17 m right of the ground floor's):
        // its outer edge and sides have no beam, and its two outer corners no element to take their load.
        var (_, _, ctl) = SelfCheckKcTests.House("DSAN\nS1\n17110,110\n21890,-1500\n\n");
        ctl.Submit("PTKC");
        ctl.Submit("");
        Assert.Contains("cân bằng tải ↔ phản lực sai 0 %", ctl.Message);
    }

    [Fact]
    public void PTKC_finds_a_beam_under_every_slab_edge_and_loads_beams_with_the_walls_of_every_storey_above_the_ground()
    {
        // KCTD draws a suspended floor's beams on that storey's plan and SANTD its slabs from them: both stand at its floor.
        var (_, _, ctl) = SelfCheckKcTests.House("");
        ctl.Submit("PTKC");
        ctl.Submit("");
        var r = ScriptCmds.LastAnalysis;
        Assert.Equal(0, r.SlabFallback);
        foreach (var name in new[] { "TẦNG 2", "TẦNG 3", "TUM" })
        {
            int lv = r.M.Levels.FindIndex(l => l.Name == name);
            Assert.Contains(r.M.Frames, f => !f.Col && f.Lv == lv && f.Wall.Count > 0);
        }
    }

    [Fact]
    public void PTKC_with_wind_and_earthquake_has_lateral_reactions_equal_to_the_loads_beside_the_rigid_floors()
    {
        var (_, _, ctl) = SelfCheckKcTests.House("");
        foreach (var a in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "T", "C", "" }) ctl.Submit(a);
        var r = ScriptCmds.LastAnalysis;
        double wind = r.Levels.Sum(l => l.Wx);
        Assert.True(r.Diaph > 0);
        Assert.Equal(1, -r.React[4][0] / wind, 1e-9);
        Assert.Equal(1, -r.React[6][0] / r.FbX, 1e-9);
        Assert.Equal(1, -r.React[7][1] / r.FbY, 1e-9);
    }
}
