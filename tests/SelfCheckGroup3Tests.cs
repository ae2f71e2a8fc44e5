/*
 * Writes a console script that sets up three storeys with their regions, defines column type C1,
 * slab S1 and beam D1, places six columns, two beams and a slab, then runs CoreConsole with the
 * TKKC command after the script and saves. The tests read ScriptCmds.LastKcPlan, left behind by
 * that run, or reopen the saved drawing. The second class resets the shared PlanState and UiMem
 * statics, sets an L-shaped lot, regenerates the plan and checks its wall and room points against
 * the lot. It is in the "MBTD state" collection, so xUnit does not run it in parallel with other
 * tests of that collection.
 */
using Xunit;
using TorvoLia;

namespace Dalmerix.Studio.Tests;

// TKKC on a one-storey frame the console builds: a round column type, a two-span beam with a low
// second span, and a slab.
public class SelfCheckGroup3Tests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with its contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("selfcheck3").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The col and beam text is spliced into the -QLTH Cot and -QLD lines, so a test can change the
    /// column or beam definition without rewriting the script.
    /// </summary>
    string Frame(string design, string col = "hinh=1 b=400 h=400", string beam = "h=450")
    {
        string scr = Path.Combine(dir, "kc.scr"), dwg = Path.Combine(dir, "kc.dwg");
        // Each storey's region has its own base point (0,0, 30000,0 and 60000,0). The columns lie
        // in the T1 region, and the beams and slab lie in the MAI region; for example 34000,0 is
        // 4000 from T1's base point, matching the 4000 spans.
        File.WriteAllLines(scr, new[]
        {
            "-TANG THEM MONG -1.5 THEM T1 0 THEM MAI 3.6 VUNG MONG -3000,-3000 11000,7000 0,0 VUNG T1 27000,-3000 41000,7000 30000,0 VUNG MAI 57000,-3000 71000,7000 60000,0 ",
            "-QLTH Cot C1 " + col + " nt=1 H1=3600 H=3600 hd=450 cotChan=-0.05 ",
            "-QLTH San S1 t=120 bd=220 hdam=450 ",
            "-QLD D1 b=220 " + beam + " hs=120 cotPelroro=3.6 \"spans=4000 4000\" \"truc=1 2 3\" \"hsp=0 200\" ",
            "DCOT C1 30000,0 34000,0 38000,0 30000,4000 34000,4000 38000,4000 ",
            "DD D1 60000,0 68000,0  60000,4000 68000,4000  ",
            "DSAN S1 60000,0 68000,4000 ",
        });
        var log = new StringWriter();
        // The design given after /c runs on the drawing the script built, and /save writes it back
        // to kc.dwg.
        int rc = CoreConsole.Execute(new[] { "/new", dwg, "/s", scr, "/c", design, "/save" }, log, new LorlefenLicUnix(Path.Combine(dir, "lic")));
        Assert.True(rc == 0, log.ToString());
        return dwg;
    }

    [Fact]
    public void A_round_column_type_is_designed_with_bars_that_cover_its_steel_and_stays_round()
    {
        Frame("TKKC X");
        var c1 = ScriptCmds.LastKcPlan.Types.Single(t => t.Name == "C1");
        Assert.Null(c1.Skip);
        Assert.Equal(c1.New["b"], c1.New["h"]);
        // Provided steel must equal the bar count times one bar's area π·dM²/4: with 6 bars of dM
        // 20, that is 6 · 314.16 = 1884.96.
        Assert.True(c1.ProvTop >= c1.ReqTop && c1.ProvTop == TorvoLia.ColShape.BarCount(c1.New) * Math.PI * c1.New["dM"] * c1.New["dM"] / 4);
    }

    [Fact]
    public void A_reduction_that_runs_to_its_last_round_writes_the_sections_it_analysed_last()
    {
        var doc = DalmerixCad.Open(Frame("TKKC R", "b=600 h=600", "h=900"));
        var plan = ScriptCmds.LastKcPlan;
        // The larger 600 × 600 columns and 900-deep beam make the R reduction run all 8 analyses.
        // The saved sections are compared as sorted lists, so frame order does not matter.
        Assert.Equal(8, plan.Analyses);
        Assert.Equal(plan.Last.M.Frames.Select(f => f.Sec).Order(), KcAnalytic.Build(doc).Frames.Select(f => f.Sec).Order());
    }

    [Fact]
    public void A_span_with_its_own_low_depth_is_raised_alone_to_the_beam_minimum()
    {
        // The script set hsp to "0 200". After the design only the second entry changes, to 250,
        // and the beam's own h stays 450.
        var d1 = KcCad.Load(DalmerixCad.Open(Frame("TKKC "))).Find("D1");
        Assert.Equal("0 250", d1.TS("hsp"));
        Assert.Equal(450, d1.P["h"]);
    }
}

[Collection("MBTD state")]
public class SelfCheckGroup3PlanTests
{
    [Fact]
    public void On_an_L_shaped_lot_the_plan_walls_and_rooms_stay_inside_the_lot()
    {
        // The lot is 8000 wide up to y 10000 and 5000 wide from there to y 15000, so x 5000–8000,
        // y 10000–15000 is cut out.
        var lot = new List<double[]> { new double[] { 0, 0 }, new double[] { 8000, 0 }, new double[] { 8000, 10000 }, new double[] { 5000, 10000 }, new double[] { 5000, 15000 }, new double[] { 0, 15000 } };
        UiMem.Dir = null;
        UiMem.Reload();
        // These statics outlive a test, so values left by an earlier plan test are cleared before
        // regenerating.
        PlanState.Editing = false; PlanState.Edit = null; PlanState.EditPlan = null; PlanState.Index = 0;
        // W and D match the lot's bounding box, 8000 × 15000.
        PlanState.Opt = PgOpt.Parse("W=8000;D=15000;Front=0;Rear=0;Party=1;To=220;Ti=110", PgOpt.Typical(2, true));
        PlanState.HasLot = true; PlanState.Ox = 0; PlanState.Oy = 0; PlanState.Ux = 1; PlanState.Uy = 0;
        PlanState.LotPoly = lot;
        try
        {
            PlanState.RegenerateNow();
            // In the first floor of the parsed data, the first element of each entry in list 5
            // (walls) and the first list inside each entry of list 6 (rooms) are flattened into
            // x,y pairs by Chunk(2).
            var floors = (List<object>)KtSection.ReadSexp(MbtdCmds.DataStr(0, 0));
            var f = (List<object>)floors[0];
            var pts = ((List<object>)f[5]).Select(w => (List<object>)((List<object>)w)[0])
                .Concat(((List<object>)f[6]).Select(r => ((List<object>)r).OfType<List<object>>().First()))
                .SelectMany(q => q.Select(Convert.ToDouble).Chunk(2)).ToList();
            // Without points, Assert.All would pass on nothing.
            Assert.NotEmpty(pts);
            // Each point must lie inside the lot within 1, and the failure message names the
            // point.
            Assert.All(pts, v => Assert.True(PlanLot.Inside(lot, v[0], v[1], 1), v[0] + "," + v[1]));
        }
        finally { PlanState.HasLot = false; PlanState.LotPoly = null; }
    }
}
