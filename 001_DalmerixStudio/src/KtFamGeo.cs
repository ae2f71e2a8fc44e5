using System.Globalization;
using System.Linq;
using Clipper2Lib;

namespace Dalmerix.Studio;

/// <summary>Hình học Family Editor: làm sạch/bo góc đa giác 2D, tam giác hoá, dựng khối lưới tam giác (đùn, quét, quay, blend), biến đổi/trừ khối, bao mặt bằng.</summary>
public static class KtFamGeo
{
    static double Area2(List<double[]> p) { double a = 0; for (int i = 0; i < p.Count; i++) { var q = p[i]; var r = p[(i + 1) % p.Count]; a += q[0] * r[1] - r[0] * q[1]; } return a / 2; }

    /// <summary>Bỏ trùng liên tiếp; khép mở (điểm đầu = cuối ⇒ bỏ); bỏ đỉnh thẳng hàng; đảm bảo ngược chiều kim đồng hồ trong mặt 2D (Area &gt; 0).</summary>
    public static List<double[]> Clean(List<double[]> p)
    {
        var q = new List<double[]>();
        foreach (var pt in p) { if (q.Count == 0 || Math.Abs(q[^1][0] - pt[0]) + Math.Abs(q[^1][1] - pt[1]) > 1e-6) q.Add(pt); }
        if (q.Count > 1 && Math.Abs(q[0][0] - q[^1][0]) + Math.Abs(q[0][1] - q[^1][1]) < 1e-6) q.RemoveAt(q.Count - 1);
        for (int i = 0; i < q.Count && q.Count > 3;)
        {
            var a = q[(i + q.Count - 1) % q.Count]; var b = q[i]; var c = q[(i + 1) % q.Count];
            // Drops a vertex when its neighbours are collinear with it; the index is kept so the
            // new neighbour is tested again, and the loop stops at 3 points.
            if (Math.Abs((b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0])) < 1e-9) q.RemoveAt(i);
            else i++;
        }
        // Area2 is the shoelace signed area, positive for counter-clockwise order.
        if (q.Count >= 3 && Area2(q) < 0) q.Reverse();
        return q;
    }

    /// <summary>Bo tròn mọi đỉnh đa giác 2D một bán kính r (cung chia mỗi đoạn ≤15°); đỉnh gần thẳng giữ nguyên.
    /// Bán kính quá lớn so với cạnh kề ⇒ trả đa giác đã làm sạch, <c>err</c> = lý do.</summary>
    public static List<double[]> Fillet(List<double[]> poly, double r, out string? err)
    {
        err = null;
        var p = Clean(poly); int n = p.Count;
        if (r <= 1e-6 || n < 3) return p;
        var o = new List<double[]>();
        for (int i = 0; i < n; i++)
        {
            var A = p[(i + n - 1) % n]; var B = p[i]; var C = p[(i + 1) % n];
            double ax = A[0] - B[0], ay = A[1] - B[1], cx = C[0] - B[0], cy = C[1] - B[1];
            double la = Math.Sqrt(ax * ax + ay * ay), lc = Math.Sqrt(cx * cx + cy * cy);
            ax /= la; ay /= la; cx /= lc; cy /= lc;
            double th = Math.Acos(Math.Max(-1, Math.Min(1, ax * cx + ay * cy)));
            if (th > Math.PI - 1e-6) { o.Add(B); continue; } // gần thẳng ⇒ không bo
            double t = r / Math.Tan(th / 2);
            // The tangent length t = r/tan(θ/2) must fit within half of the shorter adjacent edge,
            // so neighbouring fillets cannot overlap; e.g. at a 90° corner t = r, so r = 5 needs
            // edges of at least 10.
            if (t > Math.Min(la, lc) / 2 + 1e-6) { err = $"bán kính {r.ToString("0.###", CultureInfo.InvariantCulture)} quá lớn (cạnh kề ngắn nhất {Math.Min(la, lc).ToString("0.#", CultureInfo.InvariantCulture)}, cần ≥ {(2 * t).ToString("0.#", CultureInfo.InvariantCulture)})"; return p; }
            double bx = ax + cx, by = ay + cy; double bn = Math.Sqrt(bx * bx + by * by); bx /= bn; by /= bn;
            // The arc centre lies on the angle bisector at distance r/sin(θ/2) from the corner.
            double D = r / Math.Sin(th / 2), ox = B[0] + bx * D, oy = B[1] + by * D;
            double a1 = Math.Atan2(B[1] + ay * t - oy, B[0] + ax * t - ox), a2 = Math.Atan2(B[1] + cy * t - oy, B[0] + cx * t - ox);
            double dA = a2 - a1; while (dA > Math.PI) dA -= 2 * Math.PI; while (dA < -Math.PI) dA += 2 * Math.PI;
            // Splits the arc into steps of at most 15° (π/12) and always at least 2; e.g. a 90°
            // corner gives 6 steps and 7 points.
            int m = Math.Max(2, (int)Math.Ceiling(Math.Abs(dA) / (Math.PI / 12) - 1e-9));
            for (int k = 0; k <= m; k++) { double a = a1 + dA * k / m; o.Add(new[] { ox + r * Math.Cos(a), oy + r * Math.Sin(a) }); }
        }
        return o;
    }

    /// <summary>Ear clipping — cắt đa giác đơn thành tam giác theo chỉ số đỉnh; giới hạn 10000 vòng lặp khi vòng bẩn.</summary>
    public static List<int[]> Triangulate(List<double[]> p)
    {
        var tris = new List<int[]>(); var v = Enumerable.Range(0, p.Count).ToList(); int safe = 0;
        double cr(double[] a, double[] b, double[] c) => (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
        while (v.Count > 3 && safe++ < 10000)
        {
            bool cut = false;
            for (int i = 0; i < v.Count; i++)
            {
                int ia = v[(i + v.Count - 1) % v.Count], ib = v[i], ic = v[(i + 1) % v.Count];
                var A = p[ia]; var B = p[ib]; var C = p[ic];
                if (cr(A, B, C) <= 1e-12) continue; // lõm / suy biến
                bool ok = true;
                // An ear is rejected when any remaining vertex lies inside or on the triangle,
                // including on its edges within 1e-12.
                foreach (var j in v) { if (j == ia || j == ib || j == ic) continue; var P = p[j]; if (cr(A, B, P) >= -1e-12 && cr(B, C, P) >= -1e-12 && cr(C, A, P) >= -1e-12) { ok = false; break; } }
                if (!ok) continue;
                tris.Add(new[] { ia, ib, ic }); v.RemoveAt(i); cut = true; break;
            }
            if (!cut) break;
        }
        // Whatever is left (3 vertices, or more if no ear was found) is fanned from the first
        // vertex.
        for (int i = 1; i + 1 < v.Count; i++) tris.Add(new[] { v[0], v[i], v[i + 1] });
        return tris;
    }

    static void Tri(List<double> t, double[] a, double[] b, double[] c) { t.AddRange(new[] { a[0], a[1], a[2], b[0], b[1], b[2], c[0], c[1], c[2] }); }
    static void Quad(List<double> t, double[] a, double[] b, double[] c, double[] d) { Tri(t, a, b, c); Tri(t, a, c, d); }
    static List<double> Prism(List<double[]> b, List<double[]> top, List<int[]> caps)
    {
        var t = new List<double>(); int n = b.Count;
        // The caps reuse the base triangulation for both rings; the bottom cap is wound in reverse
        // so both caps face outward.
        foreach (var tr in caps) { Tri(t, b[tr[0]], b[tr[2]], b[tr[1]]); Tri(t, top[tr[0]], top[tr[1]], top[tr[2]]); } // nắp đáy đảo chiều, nắp trên xuôi
        for (int i = 0; i < n; i++) { int j = (i + 1) % n; Quad(t, b[i], b[j], top[j], top[i]); }
        return t;
    }

    /// <summary>Đùn đa giác khép kín 2D theo mặt sketch ("XY"→đùn Z / "XZ"→theo Y / "YZ"→theo X) giữa 2 khoảng cách từ mặt sketch.</summary>
    public static List<double> Extrude(List<double[]> prof, string plane, double a0, double a1)
    {
        var b = Clean(prof);
        if (b.Count < 3 || Math.Abs(a1 - a0) < 1e-6) return new List<double>();
        if (a1 < a0) (a0, a1) = (a1, a0);
        Func<double[], double, double[]> M = (plane ?? "XY").ToUpperInvariant() switch
        {
            "XZ" => (q, d) => new[] { q[0], d, q[1] },
            "YZ" => (q, d) => new[] { d, q[0], q[1] },
            _ => (q, d) => new[] { q[0], q[1], d }
        };
        var caps = Triangulate(b);
        var lo = b.Select(q => M(q, a0)).ToList(); var hi = b.Select(q => M(q, a1)).ToList();
        // The cap winding depends on the plane mapping (XZ mirrors orientation), so the mesh is
        // flipped whenever its signed volume comes out negative.
        var t = Prism(lo, hi, caps); if (Volume(t) < 0) FlipAll(t); return t; // đảm bảo V > 0
    }

    /// <summary>Quét (sweep): profile 2D (ngang, z) dựng theo phân giác pháp tuyến tại mỗi đỉnh đường dẫn đa giác, tịnh tiến theo z0.</summary>
    public static List<double> Sweep(List<double[]> path, double z0, List<double[]> prof)
    {
        var t = new List<double>();
        var pa = new List<double[]>(); // bỏ đỉnh trùng liên tiếp + bỏ điểm khép thừa
        foreach (var p in path) if (pa.Count == 0 || Math.Abs(pa[^1][0] - p[0]) + Math.Abs(pa[^1][1] - p[1]) > 1e-6) pa.Add(p);
        var c = Clean(prof); if (pa.Count < 2 || c.Count < 3) return t;
        bool closed = pa.Count > 2 && Math.Abs(pa[0][0] - pa[^1][0]) + Math.Abs(pa[0][1] - pa[^1][1]) < 1e-6;
        if (closed) pa.RemoveAt(pa.Count - 1);
        int n = pa.Count;
        Func<int, double[]> dir = i => { var A = pa[i]; var B = pa[(i + 1) % n]; double dx = B[0] - A[0], dy = B[1] - A[1], l = Math.Sqrt(dx * dx + dy * dy); return new[] { dx / l, dy / l }; };
        var rings = new List<List<double[]>>();
        for (int i = 0; i < n; i++)
        {
            // At the ends of an open path the missing neighbour edge is replaced by the adjacent
            // one, so the end sections stand square to their edge.
            var dIn = i > 0 || closed ? dir((i + n - 1) % n) : dir(0);
            var dOut = i < n - 1 || closed ? dir(i % n) : dir(n - 2);
            var bis = new[] { -dIn[1] - dOut[1], dIn[0] + dOut[0] };
            double bl = Math.Sqrt(bis[0] * bis[0] + bis[1] * bis[1]);
            // The bisector vanishes on a full U-turn; the incoming edge's normal is used instead.
            if (bl < 1e-9) { bis = new[] { -dIn[1], dIn[0] }; bl = 1; }
            bis[0] /= bl; bis[1] /= bl;
            // Scales the offset by 1/cos of the half turn angle so the wall thickness stays
            // constant across a corner; the clamp at 0.2 limits the stretch to 5× on very sharp
            // turns.
            double sc = 1 / Math.Max(0.2, bis[0] * -dIn[1] + bis[1] * dIn[0]); // miter dài hơn khi góc gấp
            rings.Add(c.Select(q => new[] { pa[i][0] + bis[0] * q[0] * sc, pa[i][1] + bis[1] * q[0] * sc, z0 + q[1] }).ToList());
        }
        int m = c.Count;
        for (int i = 0; i < (closed ? n : n - 1); i++)
        {
            var A = rings[i]; var B = rings[(i + 1) % n];
            for (int k = 0; k < m; k++) { int kk = (k + 1) % m; Quad(t, A[k], B[k], B[kk], A[kk]); }
        }
        if (!closed)
        {
            foreach (var tr in Triangulate(c)) { Tri(t, rings[0][tr[0]], rings[0][tr[1]], rings[0][tr[2]]); Tri(t, rings[n - 1][tr[0]], rings[n - 1][tr[2]], rings[n - 1][tr[1]]); }
        }
        if (Volume(t) < 0) FlipAll(t);
        return t;
    }

    /// <summary>Quay (revolve): quay profile <c>prof</c> (đa giác 2D (bán kính ≥0, z)) quanh trục đứng tại (cx,cy) một góc <c>ang</c> (1..360°), chia xấp xỉ seg đoạn/360°;
    /// cạnh nằm trên trục (bán kính ~0) bỏ qua; có 2 nắp đầu khi góc chưa đủ vòng. Trả rỗng khi profile &lt;3 điểm.</summary>
    public static List<double> Revolve(double cx, double cy, List<double[]> prof, double ang, int seg = 32)
    {
        var t = new List<double>();
        var c = Clean(prof.Select(q => new[] { Math.Max(0, q[0]), q[1] }).ToList());
        if (c.Count < 3) return t;
        ang = Math.Max(1, Math.Min(360, ang));
        bool full = ang >= 359.999;
        // At least 3 segments; e.g. seg 32 at 90° gives 8.
        int n = Math.Max(3, (int)Math.Ceiling(seg * ang / 360));
        var sets = new List<List<double[]>>();
        for (int s = 0; s <= n; s++)
        {
            double a = ang * Math.PI / 180 * s / n, ca = Math.Cos(a), sa = Math.Sin(a);
            sets.Add(c.Select(q => new[] { cx + q[0] * ca, cy + q[0] * sa, q[1] }).ToList());
        }
        int m = c.Count;
        for (int s = 0; s < n; s++)
        {
            // With a full turn the last segment joins back to the first ring, so the duplicate
            // ring at 360° is never used.
            var A = sets[s]; var B = sets[full && s == n - 1 ? 0 : s + 1];
            for (int k = 0; k < m; k++)
            {
                // Profile points with radius ~0 lie on the axis and stay fixed while rotating, so
                // a quad touching them collapses to one triangle and an edge lying on the axis
                // adds no faces.
                int kk = (k + 1) % m; bool l0 = c[k][0] < 1e-6, l1 = c[kk][0] < 1e-6;
                if (l0 && l1) continue;
                if (l0) Tri(t, A[k], B[kk], A[kk]);
                else if (l1) Tri(t, A[k], B[k], A[kk]);
                else Quad(t, A[k], B[k], B[kk], A[kk]);
            }
        }
        if (!full) // 2 nắp ở góc đầu và góc cuối
        {
            foreach (var tr in Triangulate(c)) { Tri(t, sets[0][tr[0]], sets[0][tr[1]], sets[0][tr[2]]); Tri(t, sets[n][tr[0]], sets[n][tr[2]], sets[n][tr[1]]); }
        }
        if (Volume(t) < 0) FlipAll(t);
        return t;
    }

    static double[] Centroid(List<double[]> p)
    { double x = 0, y = 0; foreach (var q in p) { x += q[0]; y += q[1]; } return new[] { x / p.Count, y / p.Count }; }
    static List<double[]> RotateStart(List<double[]> p, int s) { var r = new List<double[]>(p.Count); for (int i = 0; i < p.Count; i++) r.Add(p[(s + i) % p.Count]); return r; }
    // tham số cung-dài ∈[0,1] tại từng đỉnh (chu vi tính cả cạnh khép về đỉnh đầu)
    static List<double> PerimParams(List<double[]> p)
    {
        var r = new List<double>() { 0 }; double acc = 0, per = 0;
        for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; per += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1])); }
        // Vertex i gets the arc length up to i divided by the full perimeter; e.g. a 1×1 square
        // gives 0, 0.25, 0.5, 0.75.
        for (int i = 0; i + 1 < p.Count; i++) { var a = p[i]; var b = p[i + 1]; acc += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1])); r.Add(acc / per); }
        return r;
    }
    // Nội suy điểm profile tại từng tham số u trong T; idx[i] = vị trí của đỉnh gốc i trong T
    static List<double[]> Resample(List<double[]> p, List<double> tp, List<double> T, out int[] idx)
    {
        var r = new List<double[]>(T.Count); idx = new int[p.Count]; int seg = 0;
        for (int k = 0; k < T.Count; k++)
        {
            double u = T[k];
            while (seg + 1 < p.Count && tp[seg + 1] <= u + 1e-9) seg++;
            if (Math.Abs(u - tp[seg]) < 1e-9) { idx[seg] = k; r.Add(p[seg]); continue; }
            // Past the last vertex the end parameter is 1, so the closing edge back to vertex 0 is
            // interpolated too.
            double u1 = seg + 1 < p.Count ? tp[seg + 1] : 1, f = (u - tp[seg]) / (u1 - tp[seg]);
            var a = p[seg]; var b = p[(seg + 1) % p.Count];
            r.Add(new[] { a[0] + f * (b[0] - a[0]), a[1] + f * (b[1] - a[1]) });
        }
        return r;
    }
    // Tam giác hoá nắp vòng: mỗi tam giác của poly ánh vào vòng đã lấy mẫu lại; tam giác có điểm chèn trên cạnh thì quạt quanh trọng tâm
    static void CapRing(List<double> t, List<double[]> poly, int[] idx, List<double[]> ring, bool down)
    {
        int P = poly.Count, T = ring.Count;
        foreach (var tr in Triangulate(poly))
        {
            var rim = new List<double[]>();
            for (int j = 0; j < 3; j++)
            {
                int p = tr[j]; int q = tr[(j + 1) % 3];
                rim.Add(ring[idx[p]]);
                // Only a triangle side along the polygon boundary (p → p+1) can contain inserted
                // samples; they are appended in ring order. When q is vertex 0, the run goes up to
                // the end of the ring.
                if (q == (p + 1) % P) { int stop = idx[q] == 0 ? T : idx[q]; for (int m = idx[p] + 1; m < stop; m++) rim.Add(ring[m % T]); }
            }
            if (rim.Count == 3) { if (down) Tri(t, rim[0], rim[2], rim[1]); else Tri(t, rim[0], rim[1], rim[2]); }
            else
            {
                var root = new[] { (ring[idx[tr[0]]][0] + ring[idx[tr[1]]][0] + ring[idx[tr[2]]][0]) / 3,
                    (ring[idx[tr[0]]][1] + ring[idx[tr[1]]][1] + ring[idx[tr[2]]][1]) / 3,
                    (ring[idx[tr[0]]][2] + ring[idx[tr[1]]][2] + ring[idx[tr[2]]][2]) / 3 };
                // Triangles with inserted boundary samples are fanned around the centroid of their
                // three corners, so the cap shares every vertex with the side wall and leaves no
                // cracks.
                for (int j = 0; j < rim.Count; j++) { var a = rim[j]; var b = rim[(j + 1) % rim.Count]; if (down) Tri(t, root, b, a); else Tri(t, root, a, b); }
            }
        }
    }

    /// <summary>Blend: nối đa giác đáy (z0) và đa giác đỉnh (z1) bằng mặt vỏ tuyến tính. Đỉnh đầu đáy = đỉnh có góc cực nhỏ nhất quanh trọng tâm, đỉnh đầu trên = đỉnh có góc cực gần nhất;
    /// hai vòng được lấy mẫu lại theo tham số chu vi chung, kèm 2 nắp. Yêu cầu đa giác đơn.</summary>
    public static List<double> Blend(List<double[]> bot, List<double[]> top, double z0, double z1)
    {
        var t = new List<double>();
        var bo = Clean(bot); var to = Clean(top);
        if (bo.Count < 3 || to.Count < 3 || Math.Abs(z1 - z0) < 1e-6) return t;
        if (z1 < z0) { (bo, to) = (to, bo); (z0, z1) = (z1, z0); }
        var cb = Centroid(bo); var ct = Centroid(to);
        // Polar angle mapped into [0, 2π); tiny negative values become 0, so a point just below
        // the +X axis does not jump to near 2π.
        Func<double[], double[], double> pa = (c, P) => { double a = Math.Atan2(P[1] - c[1], P[0] - c[0]); return a < -1e-12 ? a + 2 * Math.PI : Math.Max(0, a); };
        int s1 = 0; for (int i = 1; i < bo.Count; i++) if (pa(cb, bo[i]) < pa(cb, bo[s1]) - 1e-9) s1 = i;
        double theta = pa(cb, bo[s1]); int s2 = 0; double best = double.MaxValue;
        // Angle difference is wrapped so 350° and 10° count as 20° apart.
        for (int i = 0; i < to.Count; i++) { double ad = Math.Abs(pa(ct, to[i]) - theta); ad = Math.Min(ad, 2 * Math.PI - ad); if (ad < best - 1e-9) { best = ad; s2 = i; } }
        bo = RotateStart(bo, s1); to = RotateStart(to, s2);
        var tb = PerimParams(bo); var tt = PerimParams(to);
        var U = tb.Concat(tt).OrderBy(v => v).ToList();
        // Both rings share the merged, deduplicated parameter list, so they have equal length N
        // and the side quads pair sample k with sample k.
        var Ub = new List<double>(); foreach (var v in U) if (Ub.Count == 0 || v - Ub[^1] > 1e-6) Ub.Add(v);
        // For each common parameter, reuses the ring's own vertex parameter when it lies within
        // 1e-6, so original corners map exactly onto the resampled ring and Resample records their
        // index.
        Func<List<double>, List<double>> setOf = (tp) => (from v in Ub select tp.FirstOrDefault(x => Math.Abs(x - v) <= 1e-6, v)).ToList();
        var rbot = Resample(bo, tb, setOf(tb), out var ib);
        var rtop = Resample(to, tt, setOf(tt), out var it);
        var lo = rbot.Select(p => new[] { p[0], p[1], z0 }).ToList();
        var hi = rtop.Select(p => new[] { p[0], p[1], z1 }).ToList();
        int N = Ub.Count;
        for (int k = 0; k < N; k++) { int kk = (k + 1) % N; Quad(t, lo[k], lo[kk], hi[kk], hi[k]); }
        CapRing(t, bo, ib, lo, true); CapRing(t, to, it, hi, false);
        if (Volume(t) < 0) FlipAll(t);
        return t;
    }

    static double[] V3(double x, double y, double z) => new[] { x, y, z };
    static double[] Cross(double[] a, double[] b) => V3(a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]);
    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    static double[]? Unit(double[] a) { double l = Math.Sqrt(Dot(a, a)); return l < 1e-12 ? null : V3(a[0] / l, a[1] / l, a[2] / l); }
    // Xoay v theo phép quay đưa a về b (a cùng hướng b ⇒ giữ nguyên; a ngược b ⇒ quay 180° quanh axis180)
    static double[] RotAB(double[] v, double[] a, double[] b, double[] axis180)
    {
        var c = Cross(a, b); double s = Math.Sqrt(Dot(c, c)); double d = Dot(a, b);
        if (s < 1e-12) { if (d > 0) return v; c = axis180; s = 0; d = -1; } else c = V3(c[0] / s, c[1] / s, c[2] / s);
        var kv = Cross(c, v); double dot = Dot(c, v);
        // Rodrigues rotation with sin = s, cos = d about the unit axis c; the reversed case sets s
        // = 0 and d = -1, giving the 180° turn about axis180.
        return V3(v[0] * d + kv[0] * s + c[0] * dot * (1 - d), v[1] * d + kv[1] * s + c[1] * dot * (1 - d), v[2] * d + kv[2] * s + c[2] * dot * (1 - d));
    }

    /// <summary>Quét theo đường dẫn 3D: tiết diện prof dựng trong khung vuông góc với từng cạnh (khung quay theo cạnh kế tiếp), nối miter ở đỉnh giữa; có nắp khi đường dẫn hở.</summary>
    public static List<double> Sweep3(List<double[]> path, List<double[]> prof)
    {
        var t = new List<double>();
        var pa = new List<double[]>();
        foreach (var p in path) if (pa.Count == 0 || Math.Abs(pa[^1][0] - p[0]) + Math.Abs(pa[^1][1] - p[1]) + Math.Abs(pa[^1][2] - p[2]) > 1e-6) pa.Add(p);
        var c = Clean(prof); if (pa.Count < 2 || c.Count < 3) return t;
        // Needs at least 4 points to count as closed, i.e. 3 distinct vertices after dropping the
        // repeated end point.
        bool closed = pa.Count > 3 && Math.Abs(pa[0][0] - pa[^1][0]) + Math.Abs(pa[0][1] - pa[^1][1]) + Math.Abs(pa[0][2] - pa[^1][2]) < 1e-6;
        if (closed) pa.RemoveAt(pa.Count - 1);
        int n = pa.Count; int N = closed ? n : n - 1;
        var dir = new List<double[]>();
        for (int i = 0; i < N; i++) { var A = pa[i]; var B = pa[(i + 1) % n]; dir.Add(Unit(V3(B[0] - A[0], B[1] - A[1], B[2] - A[2]))!); }
        // Khung chuyển: 2 trục khung xoay theo phép quay đưa hướng cạnh trước về hướng cạnh sau.
        var T = new List<double[]>(); var Nr = new List<double[]>();
        // The first section axis is horizontal (z × edge); for a vertical first edge that cross
        // product is zero and +Y is used instead.
        var t0 = Unit(Cross(V3(0, 0, 1), dir[0])) ?? V3(0, 1, 0); T.Add(t0); Nr.Add(Cross(dir[0], t0));
        // Parallel transport: both frame axes are turned by the minimal rotation from one edge to
        // the next, so the section does not twist; for a 180° reversal the axis is the previous
        // normal.
        for (int i = 1; i < N; i++) { T.Add(RotAB(T[i - 1], dir[i - 1], dir[i], Nr[i - 1])); Nr.Add(RotAB(Nr[i - 1], dir[i - 1], dir[i], Nr[i - 1])); }
        var rings = new List<List<double[]>>();
        for (int i = 0; i < n; i++)
        {
            // Which edge frame a vertex uses: the last vertex of an open path takes the final
            // edge, vertex 0 takes the closing edge when closed (edge 0 when open), every other
            // vertex takes the edge coming in.
            int di = !closed && i == n - 1 ? N - 1 : i == 0 ? (closed ? N - 1 : 0) : i - 1;
            var A = pa[i];
            // Đỉnh giữa (hoặc đường dẫn khép): chiếu tiết diện dọc cạnh vào mặt phân giác (miter).
            var Tm = dir[di]; var Nm = T[di]; var Bm = Nr[di];
            double[]? joined = null;
            if (closed || (i > 0 && i < n - 1))
            {
                var pe = dir[i % N]; var uu = Unit(V3(Tm[0] + pe[0], Tm[1] + pe[1], Tm[2] + pe[2]));
                if (uu != null) joined = uu;
            }
            var ring = new List<double[]>();
            foreach (var q in c)
            {
                var p0 = V3(A[0] + Nm[0] * q[0] + Bm[0] * q[1], A[1] + Nm[1] * q[0] + Bm[1] * q[1], A[2] + Nm[2] * q[0] + Bm[2] * q[1]);
                // Slides each section point along the incoming edge direction until it lies in the
                // miter plane through A; the dot product is clamped to 0.2, so a sharp turn
                // stretches the joint at most 5×.
                if (joined != null) { double d = Math.Max(0.2, Dot(Tm, joined)), e = -((p0[0] - A[0]) * joined[0] + (p0[1] - A[1]) * joined[1] + (p0[2] - A[2]) * joined[2]) / d; p0 = V3(p0[0] + e * Tm[0], p0[1] + e * Tm[1], p0[2] + e * Tm[2]); }
                ring.Add(p0);
            }
            rings.Add(ring);
        }
        int m = c.Count;
        for (int i = 0; i < N; i++)
        {
            var a = rings[i]; var bb = rings[(i + 1) % n];
            for (int k = 0; k < m; k++) { int kk = (k + 1) % m; Quad(t, a[k], bb[k], bb[kk], a[kk]); }
        }
        if (!closed) { foreach (var tr in Triangulate(c)) { Tri(t, rings[0][tr[0]], rings[0][tr[1]], rings[0][tr[2]]); Tri(t, rings[n - 1][tr[0]], rings[n - 1][tr[2]], rings[n - 1][tr[1]]); } }
        if (Volume(t) < 0) FlipAll(t);
        return t;
    }

    /// <summary>Đưa khối 3D vào khung f = [gốc(3), trục X(3), trục Y(3), trục Z(3)].</summary>
    public static List<double> ToFrame(IList<double> t, double[] f)
    {
        var o = new List<double>(t.Count);
        for (int i = 0; i + 2 < t.Count; i += 3)
        {
            double x = t[i], y = t[i + 1], z = t[i + 2];
            o.Add(f[0] + x * f[3] + y * f[6] + z * f[9]);
            o.Add(f[1] + x * f[4] + y * f[7] + z * f[10]);
            o.Add(f[2] + x * f[5] + y * f[8] + z * f[11]);
        }
        return o;
    }

    /// <summary>Biến đổi khối 3D: quay rot (độ) quanh trục z rồi dịch (dx,dy,dz).</summary>
    public static List<double> Xform(IList<double> t, double dx, double dy, double dz, double rot)
    {
        double a = rot * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
        var o = new List<double>(t.Count);
        for (int i = 0; i + 2 < t.Count; i += 3) { double x = t[i], y = t[i + 1]; o.Add(x * cs - y * sn + dx); o.Add(x * sn + y * cs + dy); o.Add(t[i + 2] + dz); }
        return o;
    }

    /// <summary>Khối hộp đặc định-hướng (12 tam giác) từ hai góc đối.</summary>
    public static List<double> BoxMesh(double x0, double x1, double y0, double y1, double z0, double z1)
    {
        var prof = new List<double[]> { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } };
        return Extrude(prof, "XY", z0, z1);
    }

    /// <summary>Thể tích khối lưới đặc định-hướng kín.</summary>
    public static double Volume(IList<double> t) => Csg3D.Volume(t);
    public static void FlipAll(IList<double> t) => Csg3D.FlipAll(t);

    /// <summary>Bounding box [xmin,ymin,zmin,xmax,ymax,zmax].</summary>
    public static double[] Bounds(IList<double> t)
    {
        var b = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
        for (int i = 0; i + 2 < t.Count; i += 3)
        {
            for (int k = 0; k < 3; k++) { b[k] = Math.Min(b[k], t[i + k]); b[k + 3] = Math.Max(b[k + 3], t[i + k]); }
        }
        return b;
    }

    /// <summary>Đường bao mặt bằng: hợp hình chiếu XY của mọi tam giác không suy biến ⇒ các đa giác [x0,y0,x1,y1,...] (≥3 điểm).</summary>
    public static List<double[]> PlanOutline(IList<double> t)
    {
        var subj = new PathsD();
        for (int i = 0; i + 8 < t.Count; i += 9)
        {
            double x0 = t[i], y0 = t[i + 1], x1 = t[i + 3], y1 = t[i + 4], x2 = t[i + 6], y2 = t[i + 7];
            double cr = (x1 - x0) * (y2 - y1) - (y1 - y0) * (x2 - x1);
            if (Math.Abs(cr) < 1e-6) continue;
            var p = new PathD { new PointD(x0, y0), new PointD(x1, y1), new PointD(x2, y2) };
            // Each triangle is forced counter-clockwise so that the NonZero union covers every
            // triangle regardless of its 3D facing.
            if (cr < 0) p.Reverse();
            subj.Add(p);
        }
        var cp = new ClipperD(3);
        cp.AddSubject(subj);
        var sol = new PathsD();
        cp.Execute(ClipType.Union, FillRule.NonZero, sol); // hợp các tam giác chồng nhau
        // Keeps only rings with at least 3 points (6 coordinates).
        return sol.Select(p => { var a = new double[p.Count * 2]; for (int i = 0; i < p.Count; i++) { a[2 * i] = p[i].x; a[2 * i + 1] = p[i].y; } return a; }).Where(l => l.Length >= 6).ToList();
    }

    /// <summary>Trừ khối (CSG): a − b. <c>null</c> khi lỗi hoặc thể tích kết quả không hợp lý.</summary>
    public static List<double>? Subtract(List<double> a, List<double> b)
    {
        // The result is rejected as implausible when its volume is below -1, above the volume of a
        // by more than 0.01% + 1, or smaller than vol(a) − vol(b) by more than max(1, 0.01% of
        // vol(a)); e.g. a = 1000, b = 200 accepts roughly 799..1001.
        try { var r = Csg3D.Subtract(Csg3D.FromTriangles(a), Csg3D.FromTriangles(b)); var o = Csg3D.ToTriangles(r); double v = Volume(a), vb = Volume(b), vo = Volume(o); return vo < -1 || vo > v * 1.0001 + 1 || vo < v - vb - Math.Max(1, v * 0.0001) ? null : o; } catch { return null; }
    }

    /// <summary>Dựng Model3D.Item từ lưới tam giác: P = toạ độ float; Edges = cạnh không chung đúng 2 tam giác hoặc cạnh gấp có pháp tuyến lệch &gt;25°.</summary>
    public static Model3D.Item Item(IList<double> t)
    {
        var P = new float[t.Count]; for (int i = 0; i < t.Count; i++) P[i] = (float)t[i];
        var edges = new List<float[]>();
        // Vertices are rounded to 0.01 before keying, so two triangles whose shared corners differ
        // by less than about 0.005 per axis still pair up; the key orders the two ends, so AB and
        // BA map to the same edge.
        var dict = new Dictionary<string, List<double[]>>(); // khoá = cặp đỉnh làm tròn 0.01 ⇒ (pháp tuyến, 2 đầu mút) của các tam giác chung cạnh
        string vk(int i) => Math.Round(t[i], 2).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(t[i + 1], 2).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(t[i + 2], 2).ToString(CultureInfo.InvariantCulture);
        for (int i = 0; i + 8 < t.Count; i += 9)
        {
            double ex = t[i + 3] - t[i], ey = t[i + 4] - t[i + 1], ez = t[i + 5] - t[i + 2], fx = t[i + 6] - t[i], fy = t[i + 7] - t[i + 1], fz = t[i + 8] - t[i + 2];
            double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx, nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (nl < 1e-12) continue;
            var nrm = new[] { nx / nl, ny / nl, nz / nl };
            for (int k = 0; k < 3; k++)
            {
                int a = i + 3 * k, b = i + 3 * ((k + 1) % 3);
                var sa = vk(a); var sb = vk(b); var key = string.CompareOrdinal(sa, sb) < 0 ? sa + "|" + sb : sb + "|" + sa;
                if (!dict.TryGetValue(key, out var L)) dict[key] = L = new List<double[]>();
                L.Add(new[] { nrm[0], nrm[1], nrm[2], t[a], t[a + 1], t[a + 2], t[b], t[b + 1], t[b + 2] });
            }
        }
        // Two triangles sharing an edge draw it only when their unit normals differ by more than
        // 25° (0.436 rad, cos ≈ 0.906); edges with one or three or more triangles are always
        // drawn.
        foreach (var L in dict.Values) if (L.Count != 2 || L[0][0] * L[1][0] + L[0][1] * L[1][1] + L[0][2] * L[1][2] < Math.Cos(0.43633231299858238)) edges.Add(new[] { (float)L[0][3], (float)L[0][4], (float)L[0][5], (float)L[0][6], (float)L[0][7], (float)L[0][8] });
        return new Model3D.Item { Face = true, P = P, Edges = edges, Outward = true };
    }
}
