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

    [Fact]
    public void Hip_roof_over_a_sloped_outline_away_from_the_origin_keeps_its_eave_around_the_walls()
    {
        // A convex trapezoid whose first corner is not at the origin: the eave runs 600 outside
        // the walls on every side.
        var o = RoofOpt.Parse("kind=2;pitch=35;over=600;z=3000;gable=0");
        var r = RoofGeo.Build(o.In(new List<RP> { new(1000, 1000), new(9000, 1000), new(7000, 6000), new(3000, 6000) }));
        Assert.Equal(400, r.Eave.Min(p => p.Y), 0);
        Assert.Equal(6600, r.Eave.Max(p => p.Y), 0);
    }

    // Outward triangles of an axis-aligned box: two per face.
    static List<double> Cube(double a, double b)
    {
        double[][] q =
        {
            new[] { a, a, a, a, b, a, b, b, a, b, a, a }, new[] { a, a, b, b, a, b, b, b, b, a, b, b },
            new[] { a, a, a, b, a, a, b, a, b, a, a, b }, new[] { a, b, a, a, b, b, b, b, b, b, b, a },
            new[] { a, a, a, a, a, b, a, b, b, a, b, a }, new[] { b, a, a, b, b, a, b, b, b, b, a, b },
        };
        var t = new List<double>();
        foreach (var f in q) { t.AddRange(f[0..9]); t.AddRange(f[0..3]); t.AddRange(f[6..12]); }
        return t;
    }

    [Fact]
    public void Mesh_booleans_keep_the_volumes_of_the_pieces()
    {
        // A 10 mm cube less the 5 mm corner cube it shares: 1000 − 125 mm³; their common part is the 125.
        var a = Csg3D.FromTriangles(Cube(0, 10)); var b = Csg3D.FromTriangles(Cube(5, 15));
        Assert.Equal(1000, Csg3D.Volume(Cube(0, 10)), 6);
        Assert.Equal(875, Csg3D.Volume(Csg3D.ToTriangles(Csg3D.Subtract(a, b))), 6);
        var i = Csg3D.ToTriangles(Csg3D.Intersect(a, b));
        Assert.Equal(125, Csg3D.Volume(i), 6);
        Assert.Equal(new double[] { 5, 5, 5, 10, 10, 10 }, Csg3D.Box(i));
    }
}
