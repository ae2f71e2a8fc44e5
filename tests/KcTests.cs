using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KcTests
{
    [Fact]
    public void Septic_tank_detail_sizes_the_chambers_from_the_occupants()
    {
        // 10 people × 100 l × 2 days = 2 m³, below the 3 m³ minimum, so 3 m³ governs:
        // L = 3e9 / (1200 · 1200) = 2083 mm, rounded up to 2100; three chambers 1/2, 1/4, 1/4.
        var p = TankP.Defaults(0);
        p.People = 10; p.Q = 100; p.Days = 2; p.Vmin = 3; p.B = 1200; p.Hn = 1200; p.Tw = 220; p.Scale = 50;
        var ents = KtTank.Build(new CadDocument(), p, 100, 0, 0, out var summ);
        Assert.Contains("3.00 m³", summ);
        Assert.Contains("2100 × 1200", summ);
        // Section outline: 2100 + 4 walls of 220 = 2980 mm long, drawn twice the size (1:50 in a 1:100 drawing).
        var outline = ents.OfType<LwPolyline>().First();
        Assert.Equal(5960, outline.Vertices.Max(v => v.Location.X) - outline.Vertices.Min(v => v.Location.X), 6);
        // The plan labels each chamber with its own water volume: 1050 · 1200 · 1.2 m = 1.51 m³, then 0.76 twice.
        var vols = ents.OfType<MText>().Select(t => t.Value).Where(v => v.EndsWith("m³")).ToList();
        Assert.Equal(new[] { "1.51 m³", "0.76 m³", "0.76 m³" }, vols);
    }

    [Fact]
    public void Tank_input_read_back_keeps_the_detail()
    {
        // KtTankEdit redraws a detail from the input stored with it: kind, base point and spec.
        var p = TankP.Defaults(1);
        p.People = 8; p.Q = 150; p.Days = 3; p.B = 2000; p.Auto = true;
        p = p.Checked(new List<string>());
        Assert.True(KtTank.ParseInput(KtTank.Input(p.Kind, p.Spec(), 1500.5, -20), out int kind, out string spec, out double x, out double y));
        var q = KtTank.Parse(spec);
        Assert.Equal((1, 1500.5, -20.0), (kind, x, y));
        Assert.Equal((p.People, p.Q, p.Days, p.B, p.L, p.Cham), (q.People, q.Q, q.Days, q.B, q.L, q.Cham));
        // 8 × 150 × 3 = 3.6 m³ over 2000 × 1200: 1500 mm.
        Assert.Equal(1500, q.L);
    }

    [Fact]
    public void Etabs_and_sap_imports_read_a_round_section_as_its_diameter_both_ways()
    {
        // Round sections as the exports write them: ETABS gives D alone, SAP2000 t3 alone.
        var e2k = KcCsi.ReadE2k("  FRAMESECTION  \"CD400\"  MATERIAL \"B25\"  SHAPE \"Concrete Circle\"  D 0.4  \n");
        var s2k = KcCsi.ReadS2k("TABLE:  \"FRAME SECTION PROPERTIES 01 - GENERAL\"\n   SectionName=CD400   Material=B25   Shape=Circle   t3=0.4   Color=Red\n");
        Assert.Equal(new[] { 0.4, 0.4 }, e2k.FSec["CD400"]);
        Assert.Equal(new[] { 0.4, 0.4 }, s2k.FSec["CD400"]);
    }
}
