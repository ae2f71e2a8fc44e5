using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KcAutoTests
{
    [Fact]
    public void Footing_pressure_adds_fill_weight_and_moment_about_the_long_side()
    {
        // 1500 kN on 2.0 × 1.5 m: 500 + 20 × 1 = 520 kPa; 6 × 100 / (1.5 × 2²) = 100 kPa either way.
        var p = KcFootDesign.Pressure(new KcFootDesign.Load { N = 1500, Mx = 100 }, 2000, 1500, 1, 20);
        Assert.Equal(new[] { 520.0, 620.0, 420.0 }, p.Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public void Three_pile_cap_loads_its_lone_pile_most_when_the_column_sits_at_the_cap_centre()
    {
        // Piles (±450, −450) and (0, 450): the group's centre is y = −150, so 900 kN at the cap centre
        // gives 300 + 135000 × 600 / 540000 = 450 kN on the lone pile and 225 kN on the other two.
        var pts = Calc.PilePos(new Dictionary<string, double> { ["pat"] = 1, ["sx"] = 900, ["sy"] = 900, ["nx"] = 2, ["ny"] = 2 });
        var f = KcFootDesign.PileForces(new KcFootDesign.Load { N = 900 }, pts, 0, 0, 0);
        Assert.Equal(new[] { 450.0, 225.0 }, f.Select(v => Math.Round(v, 9)));
    }
}
