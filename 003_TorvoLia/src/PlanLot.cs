using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

// Mẹo chữ -- TIỆN ÍCH Ô ĐẤT: hình học đa giác dùng chung.
//
// Mỗi đỉnh lưu dưới dạng double[2] (x, y).
public static class PlanLot
{
    // Diện tích ký hiệu (dương nếu ngược chiều kim đồng hồ, trong hệ x-phải y-lên)
    public static double SArea(IList<double[]> p)
    {
        // Shoelace sum over edges, wrapping the last vertex back to the first; a unit square
        // listed (0,0),(1,0),(1,1),(0,1) gives s = 2, so area 1. An empty list returns 0.
        double s = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            s += a[0] * b[1] - b[0] * a[1];
        }
        return s / 2;
    }

    public static double Area(IList<double[]> p) => Math.Abs(SArea(p));

    // ĐƠN GIẢN HOÁ đa giác: bỏ đỉnh trùng (trong 1) và đỉnh gần thẳng hàng, đặt hướng
    // ngược chiều kim đồng hồ. Mọi phép giao dùng dạng này.
    public static List<double[]> Ccw(IEnumerable<double[]> pts)
    {
        // Every kept vertex is a fresh two-element copy, so callers can mutate the result without
        // touching the input.
        var r = new List<double[]>();
        foreach (var q in pts)
            if (r.Count == 0 || Math.Abs(q[0] - r[^1][0]) + Math.Abs(q[1] - r[^1][1]) > 1)
                r.Add([q[0], q[1]]);
        // The closing duplicate is removed only after the scan, since the first and last points
        // are never compared inside the loop.
        if (r.Count > 2 && Math.Abs(r[0][0] - r[^1][0]) + Math.Abs(r[0][1] - r[^1][1]) <= 1) r.RemoveAt(r.Count - 1);
        // Orientation is fixed before the collinear pass; that pass only inspects the turn
        // magnitude, so either order would remove the same points, but callers rely on the result
        // being counter-clockwise.
        if (r.Count >= 3 && SArea(r) < 0) r.Reverse();
        // The index is not advanced after a removal so the new neighbour at i is tested again; the
        // loop stops at 3 vertices so a thin triangle is never reduced to a segment.
        for (int i = 0; i < r.Count && r.Count > 3;)
        {
            var a = r[(i + r.Count - 1) % r.Count];
            var b = r[i];
            var c = r[(i + 1) % r.Count];
            var cross = (b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]);
            var span = Math.Sqrt((c[0] - a[0]) * (c[0] - a[0]) + (c[1] - a[1]) * (c[1] - a[1]));
            // The cross product equals the span times the offset of b from line a-c, so this drops
            // b when it lies within about 0.5 of that line (or when cross is at most 0.5 for spans
            // under 1).
            if (Math.Abs(cross) <= 0.5 * Math.Max(span, 1)) r.RemoveAt(i);
            else i++;
        }
        return r;
    }

    // KIỂM LÀ LỒI: mọi đỉnh rẽ trái (sai số 1). Cắt tuần tự (`Clip`) chỉ đúng khi
    // đa giác cắt là lồi.
    public static bool Convex(IList<double[]> p)
    {
        // Null or fewer than 3 vertices counts as not convex, which sends such input down the
        // general path in ClipAny and Inside.
        if (p == null || p.Count < 3) return false;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            var c = p[(i + 2) % p.Count];
            var cross = (b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]);
            // Only clear right turns fail; a collinear or slightly reflex turn (cross between -1
            // and 0) still counts as convex, so the result is for counter-clockwise input only.
            if (cross < -1) return false;
        }
        return true;
    }

    // KIỂM ĐƠN GIẢN: không có hai cạnh không kề nhau nào cắt chéo nhau.
    public static bool Simple(IList<double[]> p)
    {
        int n = p == null ? 0 : p.Count;
        if (n < 3) return false;
        for (int i = 0; i < n; i++)
            for (int k = i + 1; k < n; k++)
            {
                // Adjacent edges share a vertex and are skipped; the pair of first and last edges
                // is also adjacent around the wrap.
                if (k == i + 1) continue;
                bool circ = i == 0 && k == n - 1;
                if (circ) continue;
                if (SegHit(p[i], p[(i + 1) % n], p[k], p[(k + 1) % n])) return false;
            }
        return true;
    }

    // Hai đoạn thẳng cắt chéo nhau thật sự (tích chéo đổi dấu ở cả hai phía)
    static bool SegHit(double[] a, double[] b, double[] c, double[] d)
    {
        const double eps = 1e-6;
        Func<double[], double[], double[], double> cr = (o, u, v) =>
            (u[0] - o[0]) * (v[1] - o[1]) - (u[1] - o[1]) * (v[0] - o[0]);
        double c1 = cr(c, d, a), c2 = cr(c, d, b);
        double c3 = cr(a, b, c), c4 = cr(a, b, d);
        // Both pairs must differ in sign strictly beyond eps, so touching at an endpoint or
        // collinear overlap is never reported as a crossing.
        return (c1 > eps && c2 < -eps || c1 < -eps && c2 > eps)
            && (c3 > eps && c4 < -eps || c3 < -eps && c4 > eps);
    }

    // ĐẠT RANH: bao khả dụng không rỗng và đơn giản
    public static bool Usable(IList<double[]> p) => p != null && p.Count >= 3 && Simple(p);

    // HÌNH CHỮ NHẬT: 4 đỉnh rơi vào 4 góc `w x d` với sai số tol
    public static bool IsRect(IList<double[]> p, double w, double d, double tol)
    {
        if (p.Count != 4) return false;
        var reach = new double[][] { [0, 0], [w, 0], [w, d], [0, d] };
        // Vertex order is ignored and the same vertex may match two corners, so any four points
        // near the corners pass.
        return reach.All(c => p.Any(q => Math.Abs(q[0] - c[0]) <= tol && Math.Abs(q[1] - c[1]) <= tol));
    }

    // GIAO ĐA GIÁC (thuật toán Sutherland-Hodgman theo `clip`)
    public static List<double[]> Clip(IList<double[]> subj, IList<double[]> clip)
    {
        var o = subj.Select(q => new double[] { q[0], q[1] }).ToList();
        // Each pass keeps the part of the subject on the left of one clip edge; the clip must be
        // counter-clockwise and convex for the kept side to be the inside. An empty result stops
        // the loop early.
        for (int e = 0; e < clip.Count && o.Count > 0; e++)
        {
            var a = clip[e];
            var b = clip[(e + 1) % clip.Count];
            Func<double[], double> side = q => (b[0] - a[0]) * (q[1] - a[1]) - (b[1] - a[1]) * (q[0] - a[0]);
            var input = o;
            o = new List<double[]>();
            for (int i = 0; i < input.Count; i++)
            {
                var s = input[(i + input.Count - 1) % input.Count];
                var e2 = input[i];
                double v1 = side(s), v2 = side(e2);
                // Points within 1e-6 of the edge line count as inside, so a subject touching the
                // clip edge keeps that vertex without adding a cut point.
                if (v2 >= -1e-6) { if (v1 < -1e-6) o.Add(Cut(s, e2, v1, v2)); o.Add(e2); }
                else if (v1 >= -1e-6) o.Add(Cut(s, e2, v1, v2));
            }
        }
        return Ccw(o);
    }

    // GIAO ĐA GIÁC TỔNG QUÁT: cắt tuần tự khi một bên lồi; nếu `subj` nằm trọn trong
    // `clip` thì trả `subj`; không thì giao theo cạnh, và nếu giao không khép được thì
    // cắt theo bao lồi của `clip`.
    public static List<double[]> ClipAny(IList<double[]> subj, IList<double[]> clip)
    {
        // If the clip is convex it is used as the cutter directly; otherwise the roles are swapped
        // when the simplified subject is convex, since intersection is symmetric.
        if (Convex(clip)) return Clip(subj, clip);
        var pipe = Ccw(subj);
        if (Convex(pipe)) return Clip(clip, pipe);
        // Containment needs every vertex inside clip within 0.5 and no proper edge crossings; only
        // then is the simplified subject returned unchanged.
        bool all = pipe.All(q => Inside(clip, q[0], q[1], 0.5));
        for (int a = 0; a < pipe.Count && all; a++)
            for (int b = 0; b < clip.Count && all; b++)
                if (SegHit(pipe[a], pipe[(a + 1) % pipe.Count], clip[b], clip[(b + 1) % clip.Count])) all = false;
        if (all) return pipe;
        var it = Intersect(pipe, Ccw(clip));
        if (it != null) return it;
        // Last resort: clipping against the convex hull of clip can keep area lying in clip's
        // notches.
        return Clip(pipe, Hull(clip));
    }

    // GIAO HAI ĐA GIÁC bất kỳ theo lưới cạnh: tách cạnh tại các điểm cắt, giữ cạnh nằm
    // trong đa giác kia (cạnh trùng mép chỉ giữ khi cùng chiều), rồi nối thành vòng và
    // trả vòng có diện tích lớn nhất. Trả `null` nếu có chuỗi cạnh không khép được.
    public static List<double[]> Intersect(IList<double[]> a, IList<double[]> b)
    {
        var n = a.Count;
        var m = b.Count;
        // Fewer than 3 vertices on either side gives an empty list, not null.
        if (n < 3 || m < 3) return new List<double[]>();
        var cutsA = new List<KeyValuePair<double, double[]>>[n];
        var cutsB = new List<KeyValuePair<double, double[]>>[m];
        for (int i = 0; i < n; i++) cutsA[i] = [];
        for (int k = 0; k < m; k++) cutsB[k] = [];
        for (int i = 0; i < n; i++)
        {
            var pa = a[i]; var pb = a[(i + 1) % n];
            double dx = pb[0] - pa[0], dy = pb[1] - pa[1];
            double lp = Math.Sqrt(dx * dx + dy * dy);
            if (lp < 1e-9) continue;
            for (int k = 0; k < m; k++)
            {
                var oa = b[k]; var ob = b[(k + 1) % m];
                double fx = ob[0] - oa[0], fy = ob[1] - oa[1], lo = Math.Sqrt(fx * fx + fy * fy);
                if (lo < 1e-9) continue;
                double den = dx * fy - dy * fx;
                double tx = oa[0] - pa[0], ty = oa[1] - pa[1];
                // The cross-product threshold is relative to both edge lengths, so the parallel
                // test does not depend on scale.
                if (Math.Abs(den) > 1e-9 * lp * lo)
                {
                    double t = (tx * fy - ty * fx) / den;
                    // Parameters are allowed 0.01 of length past each end, so hits at vertices are
                    // kept despite rounding.
                    if (t < -0.01 / lp || t > 1 + 0.01 / lp) continue;
                    double s = (tx * dy - ty * dx) / den;
                    if (s < -0.01 / lo || s > 1 + 0.01 / lo) continue;
                    var q = new double[] { pa[0] + dx * t, pa[1] + dy * t };
                    cutsA[i].Add(new(t, q)); cutsB[k].Add(new(s, q));
                }
                else if (Math.Abs(tx * dy - ty * dx) / lp <= 0.01)
                {
                    // mép trùng: mỗi đỉnh của cạnh này cắt cạnh kia nếu nằm trên nó
                    foreach (var q in new[] { oa, ob })
                    {
                        double t = ((q[0] - pa[0]) * dx + (q[1] - pa[1]) * dy) / (lp * lp);
                        if (t > -0.01 / lp && t < 1 + 0.01 / lp) cutsA[i].Add(new(t, q));
                    }
                    foreach (var q in new[] { pa, pb })
                    {
                        double u = ((q[0] - oa[0]) * fx + (q[1] - oa[1]) * fy) / (lo * lo);
                        if (u > -0.01 / lo && u < 1 + 0.01 / lo) cutsB[k].Add(new(u, q));
                    }
                }
            }
        }
        Func<IList<double[]>, List<KeyValuePair<double, double[]>>[], List<double[][]>> splits = (p, o) =>
        {
            var e = new List<double[][]>();
            for (int i = 0; i < p.Count; i++)
            {
                var s = p[i];
                var t = p[(i + 1) % p.Count];
                // Cuts are applied in order along the edge; points within 0.01 of either current
                // end are skipped, which also merges duplicate cuts.
                foreach (var h in o[i].OrderBy(k => k.Key))
                {
                    var hp = h.Value;
                    if (Dist(hp, s) <= 0.01 || Dist(hp, t) <= 0.01) continue;
                    e.Add([s, hp]);
                    s = hp;
                }
                if (Dist(s, t) > 0.01) e.Add([s, t]);
            }
            return e;
        };
        var A = splits(a, cutsA);
        var B = splits(b, cutsB);
        var edges = new List<double[][]>();
        foreach (var e in A)
        {
            var c = (e[0][0] + e[1][0]) / 2;
            var d = (e[0][1] + e[1][1]) / 2;
            // Midpoint tests decide each split piece: strictly inside b is kept; a midpoint on b's
            // boundary needs the direction check.
            int inB = Where(b, c, d, 0.01);
            if (inB > 0) edges.Add(e);
            else if (inB == 0)
            {
                var ex = e[1][0] - e[0][0];
                var ey = e[1][1] - e[0][1];
                foreach (var f in B)
                {
                    var fx = f[1][0] - f[0][0];
                    var fy = f[1][1] - f[0][1];
                    var L = Math.Sqrt(fx * fx + fy * fy);
                    if (L < 1e-9 || Math.Abs((c - f[0][0]) * fy - (d - f[0][1]) * fx) / L > 0.01) continue;
                    double t = ((c - f[0][0]) * fx + (d - f[0][1]) * fy) / (L * L);
                    if (t <= 0 || t >= 1) continue;
                    // cạnh trùng mép chỉ giữ khi cùng chiều
                    if (ex * fx + ey * fy > 0) edges.Add(e);
                    break;
                }
            }
        }
        foreach (var f in B)
        {
            var c = (f[0][0] + f[1][0]) / 2;
            var d = (f[0][1] + f[1][1]) / 2;
            // B's pieces lying on a's boundary are never added here, so a shared edge appears
            // once, from A.
            if (Where(a, c, d, 0.01) > 0) edges.Add(f);
        }
        if (edges.Count == 0) return new List<double[]>();
        // nối cạnh thành vòng -- chuỗi nào không khép thì trả `null`
        var used = new bool[edges.Count];
        List<double[]> best = null;
        double bestA = 0;
        for (int s = 0; s < edges.Count; s++)
        {
            if (used[s]) continue;
            var chain = new List<double[]>();
            int cur = s;
            bool closed = false;
            // The step cap of edges.Count + 1 bounds the walk even if links form a cycle not
            // returning to the start.
            for (int step = 0; step <= edges.Count; step++)
            {
                used[cur] = true;
                chain.Add(edges[cur][0]);
                var endP = edges[cur][1];
                // The chain closes when its end is within 0.05 of the start edge's first point;
                // the next edge is the first unused one starting within 0.05.
                if (Dist(endP, edges[s][0]) <= 0.05)
                {
                    closed = true;
                    break;
                }
                int nx = -1;
                for (int k = 0; k < edges.Count; k++)
                    if (!used[k] && Dist(edges[k][0], endP) <= 0.05)
                    {
                        nx = k;
                        break;
                    }
                if (nx < 0) break;
                cur = nx;
            }
            // One open chain makes the whole result null, which ClipAny takes as the signal to
            // fall back to the hull.
            if (!closed) return null;
            var r = Ccw(chain);
            double aa = r.Count >= 3 ? Area(r) : 0;
            if (aa > bestA) { bestA = aa; best = r; }
        }
        return best ?? new List<double[]>();
    }

    static double Dist(double[] p, double[] q) => Math.Sqrt(
        (p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]));

    // VỊ TRÍ ĐIỂM so với đa giác: 0 thuộc mép (trong `tol`), 1 trong, -1 ngoài
    static int Where(IList<double[]> p, double x, double y, double tol)
    {
        bool inside = false;
        int n = p.Count;
        double best = double.MaxValue;
        for (int a = 0, b = n - 1; a < n; b = a++)
        {
            // Even-odd ray cast to the right; the strict comparisons on y skip horizontal edges,
            // so the division never divides by zero.
            if (p[a][1] > y != p[b][1] > y && x < (p[b][0] - p[a][0]) * (y - p[a][1]) /
                (p[b][1] - p[a][1]) + p[a][0]) inside = !inside;
            var A = p[b];
            var B = p[a];
            var dx = B[0] - A[0];
            var dy = B[1] - A[1];
            var L2 = dx * dx + dy * dy;
            var t = L2 > 0 ? Math.Max(0, Math.Min(1, ((x - A[0]) * dx + (y - A[1]) * dy) / L2)) : 0;
            best = Math.Min(best, Math.Sqrt(Math.Pow(x - A[0] - t * dx, 2) + Math.Pow(y - A[1] - t * dy, 2)));
        }
        // The boundary test wins over the parity result, so points within tol of any edge return
        // 0.
        if (best <= tol) return 0;
        return inside ? 1 : -1;
    }

    // BAO LỒI của cụm điểm (Andrew monotone chain)
    public static List<double[]> Hull(IList<double[]> pts)
    {
        // Sorting by x then y is required by the monotone chain; fewer than 3 points are returned
        // sorted but not as a hull.
        var s = pts.OrderBy(q => q[0]).ThenBy(q => q[1]).ToList();
        if (s.Count < 3) return s;
        Func<double[], double[], double[], double> cross = (o, a, b) =>
              (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
        var h = new List<double[]>();
        foreach (var q in s)
        {
              while (h.Count >= 2 && cross(h[^2], h[^1], q) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(q);
        }
        // The upper chain may not pop into the lower one; low keeps at least the lower chain plus
        // one point.
        int low = h.Count + 1;
        for (int i = s.Count - 2; i >= 0; i--)
        {
              var q = s[i];
            while (h.Count >= low && cross(h[^2], h[^1], q) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(q);
        }
        // The last point added equals the first and is removed.
        h.RemoveAt(h.Count - 1);
        return h;
    }

    // Điểm cắt của cạnh với mép cắt (nội suy theo khoảng cách có dấu)
    static double[] Cut(double[] s, double[] e, double ss, double se)
    {
        // ss and se lie on opposite sides of zero here, so the denominator is nonzero; ss = 2, se
        // = -6 gives t = 0.25.
        double t = ss / (ss - se);
        return new double[] { s[0] + (e[0] - s[0]) * t, s[1] + (e[1] - s[1]) * t };
    }

    // CO VÀO trong đa giác: dời mỗi cạnh song song một khoảng `t` rồi giao các cạnh kề
    public static List<double[]> Inset(IList<double[]> p, double t)
    {
        int n = p.Count;
        var r = new List<double[]>();
        Func<int, double[]> shift = i =>
        {
            var a = p[i];
            var b = p[(i + 1) % n];
            double dx = b[0] - a[0], dy = b[1] - a[1], L = Math.Sqrt(dx * dx + dy * dy);
            // The offset is to the left of each edge, inward for counter-clockwise input; the unit
            // direction is returned in slots 2 and 3. A zero-length edge divides by zero.
            return new double[] { a[0] - dy / L * t, a[1] + dx / L * t, dx / L, dy / L };
        };
        for (int i = 0; i < n; i++)
        {
            var A = shift((i + n - 1) % n);
            var B = shift(i);
            double det = A[2] * B[3] - A[3] * B[2];
            // Parallel neighbours have no single meeting point, so the shifted start of the
            // current edge is used.
            if (Math.Abs(det) < 1e-9) { r.Add(new[] { B[0], B[1] }); continue; }
            double s = ((B[0] - A[0]) * B[3] - (B[1] - A[1]) * B[2]) / det;
            r.Add(new[] { A[0] + A[2] * s, A[1] + A[3] * s });
        }
        return Ccw(r);
    }

    // ĐIỂM CÓ THUỘC đa giác không (tol>0: trong hoặc sát mép). Đa giác lõm dùng định
    // lý tia kèm khoảng cách tới mép.
    public static bool Inside(IList<double[]> p, double x, double y, double tol)
    {
        // Non-convex or too-short input goes to ray casting plus edge distance; convex input uses
        // the per-edge side test.
        if (!Convex(p))
        {
            bool inner = false;
            int n = p.Count;
            for (int a = 0, b = n - 1; a < n; b = a++)
                if (p[a][1] > y != p[b][1] > y && x < (p[b][0] - p[a][0]) * (y - p[a][1]) /
                    (p[b][1] - p[a][1]) + p[a][0]) inner = !inner;
            double dmin = double.MaxValue;
            for (int a = 0; a < n; a++)
            {
                var A = p[a];
                var B = p[(a + 1) % n];
                double dx = B[0] - A[0], dy = B[1] - A[1];
                double L2 = dx * dx + dy * dy;
                double t = L2 > 0 ? Math.Max(0, Math.Min(1, ((x - A[0]) * dx + (y - A[1]) * dy) / L2)) : 0;
                dmin = Math.Min(dmin, Math.Sqrt(Math.Pow(x - A[0] - t * dx, 2) + Math.Pow(y - A[1] - t * dy, 2)));
            }
            if (!inner) return dmin <= tol;
            // Inside with negative tol requires the point at least -tol from every edge.
            return tol >= 0 || dmin >= -tol;
        }
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double L = Math.Sqrt(dx * dx + dy * dy);
            // Signed distance is positive on the left of each edge, so the convex branch assumes
            // counter-clockwise order; tol > 0 widens the region outward.
            double sgn = (dx * (y - a[1]) - dy * (x - a[0])) / Math.Max(L, 1e-9);
            if (sgn < -tol) return false;
        }
        return true;
    }

    // CẠNH TRONG của đa giác: các cạnh không nằm trên biên khung `w x d` (sai số 1)
    public static List<double[][]> InnerEdges(IList<double[]> p, double w, double d)
    {
        var edges = new List<double[][]>();
        Func<double[], double[], bool> edge = (a, b) =>
            Math.Abs(a[0]) <= 1 && Math.Abs(b[0]) <= 1 ||
            Math.Abs(a[0] - w) <= 1 && Math.Abs(b[0] - w) <= 1 ||
            Math.Abs(a[1]) <= 1 && Math.Abs(b[1]) <= 1 ||
            Math.Abs(a[1] - d) <= 1 && Math.Abs(b[1] - d) <= 1;
        for (int i = 0; i < p.Count; i++)
        {
            var A = p[i];
            var B = p[(i + 1) % p.Count];
            if (!edge(A, B)) edges.Add(new[] { A, B });
        }
        return edges;
    }

    // DẢI chữ nhật dày `t` dựng về phía trái của đoạn a -> b
    public static List<double[]> Band(double[] a, double[] b, double t)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1];
        double L = Math.Sqrt(dx * dx + dy * dy);
        // The left normal scaled to t; a negative t builds the strip on the right. Equal points
        // divide by zero.
        double nx = -dy / L * t, ny = dx / L * t;
        var r = new List<double[]>();
        r.Add([a[0], a[1]]);
        r.Add([b[0], b[1]]);
        r.Add([b[0] + nx, b[1] + ny]);
        r.Add([a[0] + nx, a[1] + ny]);
        return r;
    }

    // HÌNH CHỮ NHẬT từ hai góc
    public static List<double[]> Rect(double x0, double y0, double x1, double y1)
    {
        var r = new List<double[]>();
        r.Add([x0, y0]);
        r.Add([x1, y0]);
        r.Add([x1, y1]);
        r.Add([x0, y1]);
        return r;
    }

    // TRỌNG TÂM của đa giác (suy biến thì lấy trung bình các đỉnh)
    public static double[] Centroid(IList<double[]> p)
    {
        double A = SArea(p);
        // Near-zero area would blow up the 1/(6A) factor, so the vertex mean is used instead.
        if (Math.Abs(A) < 1e-6)
        {
            return [p.Average(q => q[0]), p.Average(q => q[1])];
        }
        double cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            double cr = a[0] * b[1] - b[0] * a[1];
            cx += (a[0] + b[0]) * cr;
            cy += (a[1] + b[1]) * cr;
        }
        // The signed area is kept, so the result is correct for either orientation.
        return [cx / (6 * A), cy / (6 * A)];
    }
}

// Một lần vi phạm luật: mã, thông điệp, tầng và mức cứng/mềm.
public class RuleHit
{
    public string Code;
    public string Msg;
    public int Floor;
    public bool Hard;
    public override string ToString()
        => (Hard ? "[!] " : "[ ] ") + "T" + (Floor + 1) + " " + Code + ": " + Msg;
}
