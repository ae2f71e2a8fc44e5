using Xunit;

namespace Dalmerix.Studio.Tests;

/// Structure on the automatic plan's house, as a user runs it.
[Collection("MBTD state")]
public class Session6KcTests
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
}
