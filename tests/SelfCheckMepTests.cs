using ACadSharp.Entities;
using TorvoLia;
using Xunit;
using static Dalmerix.Studio.Tests.MepFurnishTests;

namespace Dalmerix.Studio.Tests;

// The electrical and water steps of the self-checks, typed as a user would.
[Collection("MBTD state")]
public class SelfCheckMepTests
{
    [Fact]
    public void The_mep_steps_alone_leave_plan_copies_that_the_mep_layout_sheets_take()
    {
        var (doc, ctl) = Lot();
        Type(ctl, "MBTDVE");
        Type(ctl, "DNBT", "");
        Type(ctl, "DNSD", "");
        var x = new DnCtx(ctl.Ed);
        var nen = DnCad.Tagged(x).Where(t => t.Item2[0] == "NEN").Select(t => t.Item1).OfType<Insert>().ToList();
        Assert.NotEmpty(nen);
        // the names the team journal, the perspective follow-up and the link check read
        Assert.All(nen, i => Assert.StartsWith("DALMERIX_DN_NEN_", i.Block.Name));
        Assert.Contains(DnCad.Tagged(x), t => t.Item2[0] == "SODO" && t.Item2[1] == "DIEN");
        Type(ctl, "DTRDN", "A2", "DN-", "C", "L");
        Assert.Contains(Plot.LayoutPages(doc), p => p.Name.StartsWith("DN-", StringComparison.Ordinal));
    }
}
