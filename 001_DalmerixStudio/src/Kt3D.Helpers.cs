using ACadSharp.Entities;
using Clipper2Lib;

namespace Dalmerix.Studio;

public static partial class Kt3D
{
    /// <summary>
    /// Chân vế thang so với cốt tầng z0 (mm): thang lên cả tầng (cao h từ nửa cao tầng z1 − z0 trở lên) đứng
    /// trên sàn tầng (0); vế thấp hơn là bậc tam cấp dẫn lên sàn tầng từ bên ngoài, chân ở −h.
    /// </summary>
    public static double StepsBase(double h, double z0, double z1) => h > 0 && h < (z1 - z0) / 2 ? -h : 0;

    /// <summary>Điểm (x, y) trong khung [x0, y0, x1, y1] (kể cả biên).</summary>
    static bool Inside(double[] b, double x, double y) => b[0] <= x && x <= b[2] && b[1] <= y && y <= b[3];

    /// <summary>Vòng kín các đoạn thẳng qua các điểm [x, y].</summary>
    static List<Seg> Poly(List<double[]> p)
        => p.Select((q, i) => Seg.Line(q[0], q[1], p[(i + 1) % p.Count][0], p[(i + 1) % p.Count][1])).ToList();

    /// <summary>Vòng đoạn thành đa giác Clipper; cung chia theo bước góc ≤ 5°.</summary>
    static PathD PathOf(List<Seg> loop)
    {
        var o = new PathD();
        foreach (var s in loop)
        {
            int n = s.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 36))) : 1;
            for (int i = 0; i < n; i++) { var p = s.At((double)i / n); o.Add(new PointD(p.X, p.Y)); }
        }
        return o;
    }

    /// <summary>Mặt (vòng ngoài + lỗ) dời đi (dx, dy).</summary>
    static List<List<Seg>> ShiftFace(List<List<Seg>> face, double dx, double dy)
        => face.Select(l => l.Select(s => { var t = s; t.X0 += dx; t.Y0 += dy; t.X1 += dx; t.Y1 += dy; t.Cx += dx; t.Cy += dy; return t; }).ToList()).ToList();

    /// <summary>Cây đa giác thành các mặt: mỗi vòng ngoài kèm các lỗ trực tiếp của nó; đảo (vòng ngoài trong lỗ) thành mặt riêng.</summary>
    static List<List<List<Seg>>> FacesOf(PolyTreeD tr)
    {
        var o = new List<List<List<Seg>>>();
        List<Seg> Loop(PathD p) => Poly(p.Select(q => new[] { q.x, q.y }).ToList());
        void Walk(PolyPathD outer)
        {
            if (outer.Polygon == null || outer.Polygon.Count < 3) return;
            var f = new List<List<Seg>> { Loop(outer.Polygon) };
            for (int i = 0; i < outer.Count; i++)
            {
                var hole = outer[i];
                if (hole.Polygon != null && hole.Polygon.Count >= 3) f.Add(Loop(hole.Polygon));
                for (int j = 0; j < hole.Count; j++) Walk(hole[j]);
            }
            o.Add(f);
        }
        for (int i = 0; i < tr.Count; i++) Walk(tr[i]);
        return o;
    }

    /// <summary>Lật các mặt của khối lồi có pháp tuyến quay vào trong (so với hướng từ tâm khối tới tâm mặt).</summary>
    static void OrientHull(List<double[]> pts, List<int[]> faces)
    {
        if (pts.Count == 0) return;
        double cx = pts.Average(p => p[0]), cy = pts.Average(p => p[1]), cz = pts.Average(p => p[2]);
        foreach (var f in faces)
        {
            if (f.Length < 3) continue;
            double nx = 0, ny = 0, nz = 0, mx = 0, my = 0, mz = 0;
            for (int i = 0; i < f.Length; i++)
            {
                var a = pts[f[i]]; var b = pts[f[(i + 1) % f.Length]];
                nx += (a[1] - b[1]) * (a[2] + b[2]); ny += (a[2] - b[2]) * (a[0] + b[0]); nz += (a[0] - b[0]) * (a[1] + b[1]);
                mx += a[0]; my += a[1]; mz += a[2];
            }
            if (nx * (mx / f.Length - cx) + ny * (my / f.Length - cy) + nz * (mz / f.Length - cz) < 0) Array.Reverse(f);
        }
    }

    /// <summary>
    /// Mặt bằng của tường / cột / lan can / biên phòng thành các Item (mỗi mặt một Item, vòng ngoài rồi lỗ):
    /// Region theo ACIS, polyline kín theo đỉnh và độ phình, đường tròn một cung; H = chiều cao KT_QTY (0 = không ghi).
    /// </summary>
    static void Classify(Entity e, List<Item> dst)
    {
        List<List<List<Seg>>> faces = null;
        if (e is Region rg) faces = RegionOps.Of(rg, out _);
        else if (e is LwPolyline pl && pl.Vertices.Count >= 3)
        {
            var v = pl.Vertices;
            faces = new() { new() { v.Select((a, i) => Seg.Bulge(a.Location.X, a.Location.Y, v[(i + 1) % v.Count].Location.X, v[(i + 1) % v.Count].Location.Y, a.Bulge)).ToList() } };
        }
        else if (e is Circle c && c.Radius > 0) faces = new() { new() { new() { Seg.Arc(c.Center.X, c.Center.Y, c.Radius, 0, 2 * Math.PI) } } };
        if (faces == null) return;
        var q = Kx.Values(e, "KT_QTY");
        double h = q.Count > 4 && q[4] is double d ? d : 0;
        foreach (var f in faces)
        {
            var of = RegionOps.OrientFace(f);
            if (of.Count == 0) continue;
            var b = RegionOps.Bounds(of[0]);
            dst.Add(new Item { E = e, Face = of, Cx = (b[0] + b[2]) / 2, Cy = (b[1] + b[3]) / 2, H = h });
        }
    }
}
