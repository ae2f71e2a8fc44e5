using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KtMoreTests
{
    [Fact]
    public void Hip_roof_over_a_rectangle_rises_to_its_ridge_by_the_pitch()
    {
        // 12 × 8 m outline, 35° hip roof, 600 overhang, eaves at +3000 on the wall face:
        // the ridge lies 4000 in from the long walls, so it stands 4000·tan35° above the wall line.
        var o = RoofOpt.Parse("kind=2;pitch=35;over=600;z=3000;gable=0");
        var r = RoofGeo.Build(o.In(new List<RP> { new(0, 0), new(12000, 0), new(12000, 8000), new(0, 8000) }));
        double tan = Math.Tan(35 * Math.PI / 180);
        Assert.Equal(3000 + 4000 * tan, r.ZTop, 0);
        Assert.Equal(3000 - 600 * tan, r.ZEave, 0);
        Assert.Equal(13200.0 * 9200, r.Faces.Sum(f => f.Area), 0);
    }
}
