using Xunit;

namespace Dalmerix.Studio.Tests;

/// Structural analysis as a user runs it: every gravity load arrives at the supports.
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
}
