using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class AcadEntitiesTests
{
    static void Near(double want, double got) => Assert.True(Math.Abs(want - got) < 1e-9, $"want {want}, got {got}");

    [Fact]
    public void Boxes_follow_the_arcs_of_bulges_and_angles()
    {
        // A bulge of 1 from (0,0) to (10,0) is a counter-clockwise half circle, below the chord.
        var pl = new LwPolyline();
        pl.Vertices.Add(new LwPolyline.Vertex(new XY(0, 0)) { Bulge = 1 });
        pl.Vertices.Add(new LwPolyline.Vertex(new XY(10, 0)));
        var b = pl.GetBoundingBox();
        Near(-5, b.Min.Y); Near(0, b.Max.Y); Near(0, b.Min.X); Near(10, b.Max.X);

        // From 270° to 90° the arc passes 0°, so it reaches x = r but not x = -r.
        var arc = new Arc { Center = new XYZ(0, 0, 0), Radius = 2, StartAngle = 1.5 * Math.PI, EndAngle = 0.5 * Math.PI };
        b = arc.GetBoundingBox();
        Near(0, b.Min.X); Near(2, b.Max.X); Near(-2, b.Min.Y); Near(2, b.Max.Y);

        // A clockwise hatch arc runs from -start to -end: here from 0° down to -90°.
        var edge = new Hatch.BoundaryPath.Arc { Radius = 1, StartAngle = 0, EndAngle = 0.5 * Math.PI, CounterClockWise = false };
        b = edge.GetBoundingBox();
        Near(-1, b.Min.Y); Near(0, b.Max.Y);
    }

    [Fact]
    public void Insert_maps_block_points_by_base_point_scale_rotation_and_array_cell()
    {
        var block = new BlockRecord("B");
        block.BlockEntity.BasePoint = new XYZ(1, 0, 0);
        block.Entities.Add(new Line(new XYZ(1, 0, 0), new XYZ(2, 0, 0)));
        var ins = new Insert(block) { InsertPoint = new XYZ(10, 20, 0), XScale = 2, Rotation = Math.PI / 2, RowCount = 2, RowSpacing = 5 };

        var p = ins.GetTransform().ApplyTransform(new XYZ(2, 0, 0), true);
        Near(10, p.X); Near(22, p.Y);
        // The second row lies one row spacing along the rotated y axis, that is towards -x.
        p = ins.GetTransform(0, 1).ApplyTransform(new XYZ(1, 0, 0), true);
        Near(5, p.X); Near(20, p.Y);

        var b = ins.GetBoundingBox();
        Near(5, b.Min.X); Near(10, b.Max.X); Near(20, b.Min.Y); Near(22, b.Max.Y);
    }

    [Fact]
    public void Hatch_scale_and_angle_carry_the_pattern_lines_but_the_stored_fields_do_not()
    {
        var pat = new HatchPattern("U");
        pat.Lines.Add(new HatchPattern.Line { Offset = new XY(0, 3), DashLengths = new List<double> { 4, -1 } });
        var h = new Hatch { IsSolid = false, Pattern = pat };
        h.PatternScale = 2;
        Near(6, pat.Lines[0].Offset.Y); Near(-2, pat.Lines[0].DashLengths[1]);
        h.PatternAngle = Math.PI / 2;
        Near(-6, pat.Lines[0].Offset.X); Near(Math.PI / 2, pat.Lines[0].Angle);

        // The program stores a scale it has already put into the lines through the backing field.
        typeof(Hatch).GetField("_patternScale", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(h, 5.0);
        Near(5, h.PatternScale); Near(-6, pat.Lines[0].Offset.X);
    }

    [Fact]
    public void Spline_and_ellipse_sample_their_own_curves()
    {
        // A clamped cubic passes its end control points and, halfway, (P0 + 3P1 + 3P2 + P3) / 8.
        var sp = new Spline();
        sp.ControlPoints.AddRange(new[] { new XYZ(0, 0, 0), new XYZ(0, 8, 0), new XYZ(8, 8, 0), new XYZ(8, 0, 0) });
        sp.Knots.AddRange(new double[] { 0, 0, 0, 0, 1, 1, 1, 1 });
        Assert.True(sp.TryPolygonalVertexes(3, out var pts));
        Near(0, pts[0].X); Near(8, pts[2].X); Near(4, pts[1].X); Near(6, pts[1].Y);

        var el = new Ellipse { Center = new XYZ(1, 1, 0), MajorAxisEndPoint = new XYZ(0, 4, 0), RadiusRatio = 0.5, StartParameter = 0, EndParameter = Math.PI };
        var e = el.PolygonalVertexes(3);
        Near(5, e[0].Y); Near(-1, e[1].X); Near(-3, e[2].Y);
    }

    [Fact]
    public void Dimensions_measure_along_their_kind()
    {
        var a = new XYZ(0, 0, 0); var c = new XYZ(3, 4, 0);
        Near(5, new DimensionAligned(a, c).Measurement);
        Near(4, new DimensionLinear { FirstPoint = a, SecondPoint = c, Rotation = Math.PI / 2 }.Measurement);
        Near(Math.PI / 2, new DimensionAngular3Pt { AngleVertex = a, FirstPoint = new XYZ(2, 0, 0), SecondPoint = new XYZ(0, 3, 0) }.Measurement);
    }

    [Fact]
    public void MText_plain_text_drops_format_codes()
    {
        var mt = new MText { Value = @"{\fArial|b1;\H2.5x;AB}\PC\~D\\" };
        Assert.Equal("AB\nC\u00A0D\\", mt.PlainText);
    }
}
