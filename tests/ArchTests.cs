using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class ArchTests
{
    [Fact]
    public void A_stair_record_reads_back_its_parameters()
    {
        var p = new StairP { Kind = 2, N = 17, H = 3300, Rail = false, SecName = "A\"B" };
        Assert.True(KtStair.ParseInput(KtStair.Input(p, 100, 200, 0.5, 300, 400), out var spec, out var bx, out _, out var ang, out _, out _));
        var q = StairShopCmds.ParseSpec(spec);
        Assert.Equal((2, 17, 3300.0, false, "A\"B"), (q.Kind, q.N, q.H, q.Rail, q.SecName));
        Assert.Equal((100.0, 0.5), (bx, ang));
        // Later values win and unknown names are skipped, as the spec line of THANG relies on.
        Assert.Equal(11, StairShopCmds.ParseSpec("N=9;Foo=1;N=11").N);
    }
}
