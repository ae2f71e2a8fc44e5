using System.Text;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KlTests
{
    const string SatHead = "400 0 1 0\n16 Autodesk AutoCAD 19 ASM 228.0.0.65535 NT 3 now\n25.4 1e-06 1e-10\n";

    /// <summary>A region of one face in SAT 4.0 text: the outer square 0..10 and a 2x2 hole at
    /// 4..6, its edges straight lines.</summary>
    static byte[] SquareWithHole()
    {
        var r = new List<string> { "body $-1 $1 $-1 $-1 #", "lump $-1 $-1 $2 $0 #", "shell $-1 $-1 $-1 $3 $-1 $1 #",
            "face $-1 $-1 $5 $2 $-1 $4 forward double out #", "plane-surface $-1 5 5 0 0 0 1 1 0 0 forward_v I I I I #" };
        double[][] loops = { new double[] { 0, 0, 10, 0, 10, 10, 0, 10 }, new double[] { 4, 4, 4, 6, 6, 6, 6, 4 } };
        int id = 5;
        for (int L = 0; L < 2; L++)
        {
            int lid = id, co = lid + 1, m = 4, e = co + m, vx = e + m, cu = vx + m, px = cu + m;
            r.Add($"loop $-1 ${(L == 0 ? px + m : -1)} ${co} $3 #");
            var xy = loops[L];
            for (int i = 0; i < m; i++) r.Add($"coedge $-1 ${co + (i + 1) % m} ${co + (i + m - 1) % m} $-1 ${e + i} forward ${lid} $-1 #");
            for (int i = 0; i < m; i++) r.Add($"edge $-1 ${vx + i} ${vx + (i + 1) % m} ${co + i} ${cu + i} forward #");
            for (int i = 0; i < m; i++) r.Add($"vertex $-1 ${e + i} ${px + i} #");
            for (int i = 0; i < m; i++) r.Add($"straight-curve $-1 {xy[2 * i]} {xy[2 * i + 1]} 0 1 0 0 I I #");
            for (int i = 0; i < m; i++) r.Add($"point $-1 {xy[2 * i]} {xy[2 * i + 1]} 0 #");
            id = px + m;
        }
        return Encoding.ASCII.GetBytes(SatHead + string.Join("\n", r) + "\nEnd-of-ACIS-data\n");
    }

    [Fact]
    public void Region_outline_reads_loops_and_takes_the_hole_from_the_area()
    {
        var o = AcisOutline.From(SquareWithHole(), false);
        Assert.Null(o.Error);
        Assert.Equal(2, o.Loops.Count);
        Assert.Equal(new double[] { 0, 0, 10, 0, 10, 10, 0, 10 }, o.Loops[0]);
        Assert.Equal(100 - 4, o.Area, 9);
        Assert.False(o.Inexact);
    }

    [Fact]
    public void Circle_edge_gives_two_half_circle_bulges_and_its_true_area()
    {
        // One face, one loop, one coedge on a closed circle of radius 2 about (1, 1).
        var sat = SatHead + "body $-1 $1 $-1 $-1 #\nlump $-1 $-1 $2 $0 #\nshell $-1 $-1 $-1 $3 $-1 $1 #\n" +
                  "face $-1 $-1 $4 $2 $-1 $-1 forward double out #\nloop $-1 $-1 $5 $3 #\n" +
                  "coedge $-1 $5 $5 $-1 $6 forward $4 $-1 #\nedge $-1 $7 $7 $5 $8 forward #\nvertex $-1 $6 $9 #\n" +
                  "ellipse-curve $-1 1 1 0 0 0 1 2 0 0 1 I I #\npoint $-1 3 1 0 #\nEnd-of-ACIS-data\n";
        var o = AcisOutline.From(Encoding.ASCII.GetBytes(sat), false);
        Assert.Null(o.Error);
        Assert.Equal(Math.PI * 4, o.Area, 9);
        var f = o.Faces[0][0];
        var want = new double[] { 3, 1, 1, -1, 1, 1 };   // x, y, bulge: two counter-clockwise halves
        for (int i = 0; i < 6; i++) Assert.Equal(want[i], f[i], 9);
    }

    [Fact]
    public void Unreadable_acis_reports_an_error()
    {
        Assert.NotNull(AcisOutline.From(Encoding.ASCII.GetBytes("no acis here"), false).Error);
        Assert.NotNull(AcisOutline.From(Encoding.ASCII.GetBytes("ASM BinaryFile4xxxxxxxxxxxxxxxx\u00FF"), true).Error);
    }
}
