using Xunit;

namespace Dalmerix.Studio.Tests;

// TKKC on a one-storey frame the console builds: a round column type, a two-span beam with a low
// second span, and a slab.
public class SelfCheckGroup3Tests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("selfcheck3").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Frame(string design)
    {
        string scr = Path.Combine(dir, "kc.scr"), dwg = Path.Combine(dir, "kc.dwg");
        File.WriteAllLines(scr, new[]
        {
            "-TANG THEM MONG -1.5 THEM T1 0 THEM MAI 3.6 VUNG MONG -3000,-3000 11000,7000 0,0 VUNG T1 27000,-3000 41000,7000 30000,0 VUNG MAI 57000,-3000 71000,7000 60000,0 ",
            "-QLTH Cot C1 hinh=1 b=400 h=400 nt=1 H1=3600 H=3600 hd=450 cotChan=-0.05 ",
            "-QLTH San S1 t=120 bd=220 hdam=450 ",
            "-QLD D1 b=220 h=450 hs=120 cotPelroro=3.6 \"spans=4000 4000\" \"truc=1 2 3\" \"hsp=0 200\" ",
            "DCOT C1 30000,0 34000,0 38000,0 30000,4000 34000,4000 38000,4000 ",
            "DD D1 60000,0 68000,0  60000,4000 68000,4000  ",
            "DSAN S1 60000,0 68000,4000 ",
        });
        var log = new StringWriter();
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
        Assert.True(c1.ProvTop >= c1.ReqTop && c1.ProvTop == TorvoLia.ColShape.BarCount(c1.New) * Math.PI * c1.New["dM"] * c1.New["dM"] / 4);
    }

    [Fact]
    public void A_span_with_its_own_low_depth_is_raised_alone_to_the_beam_minimum()
    {
        var d1 = KcCad.Load(DalmerixCad.Open(Frame("TKKC "))).Find("D1");
        Assert.Equal("0 250", d1.TS("hsp"));
        Assert.Equal(450, d1.P["h"]);
    }
}
