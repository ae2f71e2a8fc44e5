using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// PlanState keeps the MBTD state in statics and UiMem, so its checks run one after another in one test.
[Collection("MBTD state")]
public class CmdInfraPlanStateTests
{
    [Fact]
    public void Plan_state_keeps_options_and_flags_steps_round_and_drops_a_drag_layout_when_the_lot_changes()
    {
        UiMem.Dir = null;
        UiMem.Reload();
        // Flags are on until switched off, and the switch is kept where the link snapshots read it.
        Assert.True(PlanState.Flag("furn"));
        int heard = 0; Action onFlag = () => heard++;
        PlanState.FlagChanged += onFlag;
        PlanState.SetFlag("furn", false);
        PlanState.FlagChanged -= onFlag;
        Assert.False(PlanState.Flag("furn"));
        Assert.Equal("0", UiMem.Get("mbtd_furn"));
        Assert.Equal(1, heard);

        // Options saved on this machine come back on the next load.
        PlanState.Opt = PgOpt.Typical(2, false);
        PlanState.Opt.W = 6000; PlanState.Opt.D = 18000;
        PlanState.Save();
        PlanState.Opt = null;
        PlanState.Load();
        Assert.Equal(6000, PlanState.Opt.W);
        Assert.Equal(2, PlanState.Opt.Levels.Count);

        PlanState.Editing = false; PlanState.Edit = null; PlanState.Index = 0;
        PlanState.RegenerateNow();
        Assert.NotEmpty(PlanState.Plans);
        Assert.Null(PlanState.Why);
        Assert.Same(PlanState.Plans[0], PlanState.Current);
        PlanState.Step(-1);
        Assert.Equal(PlanState.Plans.Count - 1, PlanState.Index);

        // A drag layout made for this lot is dropped once the lot width changes.
        PlanState.Edit = new PgFree(); PlanState.Editing = true; PlanState.EditSig = PlanState.Sig(PlanState.Opt);
        int reset = 0; Action onReset = () => reset++;
        PlanState.EditReset += onReset;
        PlanState.RegenerateNow();
        Assert.NotNull(PlanState.Edit);
        PlanState.Opt.W = 7000;
        PlanState.RegenerateNow();
        PlanState.EditReset -= onReset;
        Assert.Equal(1, reset);
        Assert.False(PlanState.Editing);
        Assert.Null(PlanState.Edit);
    }
}
