using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// MBTDVE draws the current automatic plan into the drawing.
[Collection("MBTD state")]
public class MbtdTests
{
    [Fact]
    public void Drawing_the_automatic_plan_puts_walls_and_a_labelled_room_for_every_cell_on_each_floor()
    {
        UiMem.Dir = null;
        UiMem.Reload();
        PlanState.Opt = PgOpt.Typical(2, false);
        PlanState.Editing = false; PlanState.Edit = null; PlanState.HasLot = false; PlanState.Index = 0;
        foreach (var fl in new[] { "furn", "dim", "axes", "cut", "elev", "steps", "sets" }) PlanState.SetFlag(fl, false);
        PlanState.SetFlag("label", true);
        PlanState.RegenerateNow();
        var plan = PlanState.Current;
        Assert.NotNull(plan);

        var doc = new CadDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        string res = KtMbtd.Draw(ed, MbtdCmds.DataStr(0, 0));

        Assert.StartsWith("Mặt bằng tự động: " + plan.Floors.Count + " tầng", res);
        Assert.Equal(plan.Floors.Sum(f => f.Cells.Count), doc.Entities.OfType<MText>().Count(t => t.Value.Contains("m²")));
        Assert.Contains(doc.Entities, e => e is Region && e.Layer.Name == "KT-TUONG" && Kx.Has(e, "KT_QTY"));
    }
}
