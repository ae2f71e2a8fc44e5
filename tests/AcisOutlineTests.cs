using System.Text;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class AcisOutlineTests
{
    [Fact]
    public void From_reads_a_region_outline_walking_its_coedges_and_dividing_the_arc()
    {
        // A half disc of radius 2 on the chord (0,0)-(4,0): a straight edge and an arc back.
        const string sat = "400 16 1 0\n16 Autodesk AutoCAD 4 ASM 1 x\n25.4 1e-06 1e-10\n"
            + "body $-1 $1 $-1 $-1 #\nlump $-1 $-1 $2 $0 #\nshell $-1 $-1 $-1 $3 $-1 $1 #\n"
            + "face $-1 $-1 $5 $2 $-1 $4 forward double out #\nplane-surface $-1 2 1 0 0 0 1 1 0 0 forward_v I I I I #\n"
            + "loop $-1 $-1 $6 $3 #\ncoedge $-1 $7 $7 $-1 $8 forward $5 $-1 #\ncoedge $-1 $6 $6 $-1 $9 forward $5 $-1 #\n"
            + "edge $-1 $10 $11 $6 $12 forward #\nedge $-1 $11 $10 $7 $13 forward #\nvertex $-1 $8 $14 #\nvertex $-1 $9 $15 #\n"
            + "straight-curve $-1 0 0 0 1 0 0 F 0 F 4 #\nellipse-curve $-1 2 0 0 0 0 1 2 0 0 1 F 0 F 3.14159 #\n"
            + "point $-1 0 0 0 #\npoint $-1 4 0 0 #\nEnd-of-ACIS-data\n";
        var o = AcisOutline.From(Encoding.ASCII.GetBytes(sat), false);
        Assert.Null(o.Error);
        var loop = Assert.Single(Assert.Single(o.Faces));
        Assert.Equal(new[] { 0.0, 0.0, 4.0, 0.0 }, loop[..4]);
        Assert.True(o.Inexact);
        Assert.InRange(o.Area, 0.99 * Math.PI * 2, Math.PI * 2);
        Assert.All(Enumerable.Range(2, loop.Length / 2 - 2), i => Assert.Equal(2, Math.Sqrt(Math.Pow(loop[2 * i] - 2, 2) + Math.Pow(loop[2 * i + 1], 2)), 6));
    }
}
