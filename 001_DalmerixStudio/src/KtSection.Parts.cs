using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Small geometry and lookup steps the section drawing rests on.</summary>
public static partial class KtSection
{
    /// <summary>When set, each axis bubble found is checked against a plain search of all axis texts (BubbleChecked, BubbleBad).</summary>
    internal static bool BubbleCheck;

    /// <summary>How far left the entities reach from x0, stopping at the first gap wider than gap (RightReach mirrored).</summary>
    internal static double LeftReach(IEnumerable<Entity> es, double x0, double gap)
    {
        double reach = x0;
        foreach (double[] s in Spans(es, false).Where(q => q[0] < x0).OrderByDescending(q => q[1]))
        {
            if (s[1] < reach - gap) break;
            reach = Math.Min(reach, s[0]);
        }
        return reach;
    }

    /// <summary>Distance from (x, y) to the line through (px, py) and (qx, qy).</summary>
    static double Perp(double x, double y, double px, double py, double qx, double qy)
    {
        double dx = qx - px, dy = qy - py, l = Math.Sqrt(dx * dx + dy * dy);
        return l < 1e-9 ? Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py)) : Math.Abs((x - px) * dy - (y - py) * dx) / l;
    }

    /// <summary>The finish kind of the span holding u; T (tiles) where no span holds it.</summary>
    static string FinAt(double u, List<Gap> gaps) => gaps.FirstOrDefault(g => g.G0 <= u && u <= g.G1)?.Kind ?? "T";

    /// <summary>The wall above an opening from z0 to z1: the lintel (hatch 3, concrete) then brick (1).</summary>
    static List<double[]> Over(double z0, double z1, double lintel)
    {
        var o = new List<double[]>();
        double zl = Math.Min(z1, z0 + lintel);
        if (zl - z0 > 1) o.Add(new[] { z0, zl, 3.0 });
        if (z1 - zl > 1) o.Add(new[] { zl, z1, 1.0 });
        return o;
    }

    static double AreaL(List<double[]> l)
    {
        double a = 0;
        for (int i = 0; i < l.Count; i++) { var p = l[i]; var q = l[(i + 1) % l.Count]; a += p[0] * q[1] - q[0] * p[1]; }
        return Math.Abs(a) / 2;
    }

    /// <summary>Inside the loop, or within tol of one of its edges.</summary>
    static bool InsideTol(List<double[]> loop, double[] q, double tol)
    {
        var flat = loop.SelectMany(p => new[] { p[0], p[1] }).ToArray();
        if (KtWalls.Inside(flat, q[0], q[1])) return true;
        for (int i = 0; i < loop.Count; i++)
            if (SegDist(q, loop[i], loop[(i + 1) % loop.Count]) <= tol) return true;
        return false;
    }

    static double SegDist(double[] q, double[] a, double[] b)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
        double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((q[0] - a[0]) * dx + (q[1] - a[1]) * dy) / l2));
        double x = a[0] + t * dx - q[0], y = a[1] + t * dy - q[1];
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>The drawing point of the block point (x, y) of an insert: base point, scale, rotation, insertion point.</summary>
    static double[] InsPt(Insert e, double x, double y)
    {
        var bp = e.Block?.BlockEntity?.BasePoint;
        double lx = (x - (bp?.X ?? 0)) * e.XScale, ly = (y - (bp?.Y ?? 0)) * e.YScale;
        double c = Math.Cos(e.Rotation), s = Math.Sin(e.Rotation);
        return new[] { e.InsertPoint.X + lx * c - ly * s, e.InsertPoint.Y + lx * s + ly * c };
    }

    static double BaseX(BlockRecord b) => b.BlockEntity?.BasePoint.X ?? 0;

    /// <summary>[x0, y0, x1, y1] of an entity in its own block, or null when it has no extent.</summary>
    static double[] LBox(Entity e)
    {
        if (batchBox != null && batchBox.TryGetValue(e, out var kept)) return kept;
        double[] box;
        try
        {
            var b = e.GetBoundingBox();
            box = b.Max.X < b.Min.X ? null : new[] { b.Min.X, b.Min.Y, b.Max.X, b.Max.Y };
        }
        catch { box = null; }
        if (batchBox != null) batchBox[e] = box;
        return box;
    }

    /// <summary>A linear dimension from a to b, its line through loc, turned rot, its text at tpos when given.</summary>
    static void Dim(Ctx c, double ax, double ay, double bx, double by, double lx, double ly, double rot, double[] tpos)
        => DimK(c, new[] { ax, ay }, new[] { bx, by }, new[] { lx, ly }, rot, 1, tpos, false);

    /// <summary>
    /// The wall faces seen from the line looking (vx, vy) as far as depth, as [u0, u1, distance]:
    /// sampled every 50 along the line, a face ending where the distance jumps by more than 30.
    /// </summary>
    static List<double[]> Panels(double ox, double oy, double rx, double ry, double vx, double vy, double len, double depth, List<double[]> ws)
    {
        var o = new List<double[]>();
        double[] cur = null;
        for (double u = 25; u < len; u += 50)
        {
            double? y = First(ws, ox + u * rx - vx, oy + u * ry - vy, vx, vy);
            if (y is double t && t - 1 <= depth)
            {
                if (cur != null && Math.Abs(t - 1 - cur[2]) <= 30 && u - cur[1] <= 50) cur[1] = Math.Min(len, u + 25);
                else o.Add(cur = new[] { Math.Max(0, u - 25), Math.Min(len, u + 25), t - 1 });
            }
            else cur = null;
        }
        return o;
    }

    /// <summary>The floor finish codes FinCode gives, in legend order: ground floor, upper floors, roof.</summary>
    static readonly string[] FinCodes = { "N1", "NV", "S1", "S2", "SV", "SB", "SM" };

    /// <summary>
    /// For each level, whether its mark goes below its line: when the level above is nearer than
    /// three text heights, unless the level below is as near and its mark already sits above.
    /// </summary>
    static List<bool> LevelSides(List<double> lv, double h)
    {
        var o = new List<bool>();
        for (int i = 0; i < lv.Count; i++)
            o.Add(i + 1 < lv.Count && lv[i + 1] - lv[i] < 3 * h && !(i > 0 && lv[i] - lv[i - 1] < 3 * h && !o[i - 1]));
        return o;
    }

    /// <summary>Words (lower case) that name a block's front and side view states; the library names them "Mặt đứng" and "Mặt bên".</summary>
    static readonly string[] FrontKeys = { "front", "font", "elevation", "mặt đứng" };
    static readonly string[] SideKeys = { "side", "mặt bên" };

    /// <summary>Half a turned baluster from foot to cap: [height fraction, half-width], within the 180 pitch.</summary>
    static readonly double[][] TcProf =
    {
        new[] { 0.0, 55.0 }, new[] { 0.10, 55.0 }, new[] { 0.12, 35.0 }, new[] { 0.18, 45.0 }, new[] { 0.40, 70.0 }, new[] { 0.58, 40.0 },
        new[] { 0.68, 25.0 }, new[] { 0.80, 35.0 }, new[] { 0.86, 50.0 }, new[] { 0.88, 55.0 }, new[] { 1.0, 55.0 },
    };

    /// <summary>Keeps the boxes of block entities measured until the returned handle is disposed (a run of many details).</summary>
    internal static IDisposable BoxBatch()
    {
        var keep = batchBox;
        batchBox = new Dictionary<object, double[]>(ReferenceEqualityComparer.Instance);
        return new BatchEnd(keep);
    }

    /// <summary>The clear box of the room around (x, y): to the nearest wall face left, right, below and above; null where a side has no wall.</summary>
    public static double[] WcRoomBox(ACadSharp.CadDocument doc, double x, double y)
    {
        var c = new Ctx { Doc = doc };
        Index(c);
        var segs = c.WallSrc.Concat(c.WallVis).SelectMany(w => Segs(w.Item2)).ToList();
        double? l = First(segs, x, y, -1, 0), r = First(segs, x, y, 1, 0), d = First(segs, x, y, 0, -1), u = First(segs, x, y, 0, 1);
        return l == null || r == null || d == null || u == null ? null : new[] { x - l.Value, y - d.Value, x + r.Value, y + u.Value };
    }
}
