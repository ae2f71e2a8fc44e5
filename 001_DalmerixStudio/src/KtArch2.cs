/*
 * Stores architectural add-ons in entity extended data and derives geometry and drawing marks from
 * it: stacked walls, hand-sketched floors that are flat, sloped along one edge or meshed from
 * per-vertex elevations, holes tied to a floor by handle, multi-storey shafts, and reference lines
 * mirrored to every storey. Readers such as StackOf, FloorOf, ShaftOf and ReadPoints turn xdata
 * into small model objects. StackPolys and FloorWithHoles build solids from those objects, using
 * Clipper2 and a constrained Delaunay mesh. Follow runs after edits: RefFollow syncs reference
 * lines, orphaned holes lose their tag, then Regen replaces generated marks by source handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Clipper2Lib;
using TorvoLia;

namespace Dalmerix.Studio
{
    // ================================================================
    // Kiến trúc bổ sung:
    //   1. Tường chồng (phần thấp theo kiểu tường + các đoạn phía trên
    //      theo cấu tạo riêng)
    //   2. Sàn phác vẽ tay (polyline đóng, dốc một mặt hoặc nhiều mặt
    //      theo cao độ từng đỉnh)
    //   3. Lỗ trên sàn phác (polyline đóng gắn handle của sàn)
    //   4. Lỗ thông tầng: dấu X sinh tự động ở các tầng từ gốc tới đỉnh
    //   5. Mặt phẳng tham chiếu: đường gốc được sao tự động sang mọi tầng
    // Dữ liệu lưu trong xdata app LORLEFEN_*; cắt/đục lỗ dùng Clipper2.
    // ================================================================
    public static class KtArch2
    {
        /// <summary>
        /// Each app name is an xdata key that ties one feature's record to its entity; generated
        /// marks carry ArrowApp or ShaftCopyApp holding the source handle, which is how Derived and
        /// Regen find them.
        /// </summary>
        public const string StackApp = "LORLEFEN_STACK";     // tường chồng
        public const string FloorApp = "LORLEFEN_SAN";       // sàn phác vẽ tay
        public const string ArrowApp = "LORLEFEN_SANARROW";  // mũi tên sinh của sàn
        public const string ShaftApp = "LORLEFEN_SHAFT";     // khu lỗ thông tầng (gốc)
        public const string ShaftCopyApp = "LORLEFEN_SHAFTCOPY"; // dấu sinh tự động
        public const string RefApp = "LORLEFEN_REFPLANE";    // mặt phẳng tham chiếu
        public const string HoleApp = "LORLEFEN_SANLO";      // lỗ trên một sàn phác
        /// <summary>
        /// Layer names for generated floor marks, shaft marks and reference lines; floor and shaft
        /// layers go through KtWalls.EnsureLayer, the reference layer through RefLayerOf.
        /// </summary>
        public const string FloorLayer = "KT-SANPHAC";   // đường sinh tự động sàn
        public const string ShaftLayer = "KT-LOTHONG";
        public const string RefLayer = "KT-MPTC";        // mặt phẳng tham chiếu
        public const string PtApp = "LORLEFEN_SANDIEM";      // cao độ từng đỉnh sàn
        public const string RefBaseApp = "LORLEFEN_REFTANG"; // tầng gốc của đường tham chiếu
        public const string RefCopyApp = "LORLEFEN_REFCOPY"; // bản sao: handle gốc + tên tầng

        /// <summary>
        /// Formats with at most three decimals in invariant culture, so 120 gives "120" and 1200.5
        /// gives "1200.5" whatever the machine locale is.
        /// </summary>
        static string F(double v) { return v.ToString("0.###", CI); }

        /// <summary>
        /// A boxed double passes straight through; anything else is turned into an invariant string
        /// and parsed, and null or unparsable values give 0, so callers must read 0 as "absent or
        /// zero".
        /// </summary>
        static double D(object o)
        {
            if (o is double) return (double)o;
            double v;
            return double.TryParse(Convert.ToString(o, CI), NumberStyles.Float, CI, out v) ? v : 0;
        }

        /// <summary>
        /// Spec is a composition string in wall-type syntax; Describe prints a non-positive H as
        /// reaching the top.
        /// </summary>
        public sealed class StackSeg { public string Spec = ""; public double H; }  // H<=0: tới đỉnh

        /// <summary>
        /// Describe joins the lower height and each upper segment into one line, e.g. H0 = 900 with
        /// one segment of H 0 prints the segment as reaching the top rather than a height.
        /// </summary>
        public sealed class Stack
        {
            public double H0;                               // chiều cao phần thấp, mm
            public List<StackSeg> Up = new List<StackSeg>();
            public string Describe()
            {
                return "dưới " + F(H0) + " mm theo kiểu tường; " +
                    string.Join("; ", Up.Select(u => u.Spec + " cao " + (u.H > 0 ? F(u.H) + " mm" : "tới đỉnh")));
            }
        }

        /// <summary>
        /// Reads the flat xdata list H0, spec1, h1, spec2, h2, …; at least three values (H0 plus
        /// one pair) are needed, otherwise the wall's source entity is tried before giving up.
        /// </summary>
        public static Stack StackOf(CadDocument doc, Entity wall)
        {
            if (wall == null) return null;
            var vals = Kx.Values(wall, StackApp);
            // Tường vừa sửa kiểu là bản mới, không mang dữ liệu cũ: đọc từ nguồn.
            if (vals.Count < 3)
            {
                // The ReferenceEquals check avoids rereading the same entity when SourceOf returns
                // the wall itself.
                Entity src = doc != null ? KtDoors.SourceOf(doc, wall) : null;
                if (src != null && !ReferenceEquals(src, wall)) vals = Kx.Values(src, StackApp);
            }

            if (vals.Count < 3) return null;
            var s = new Stack { H0 = D(vals[0]) };
            // Values are consumed in spec/height pairs and a trailing spec with no height is
            // dropped; e.g. [900, "A", 1200, "B", 0] gives two segments, the second with H 0.
            for (int i = 1; i + 1 < vals.Count; i += 2)
            {
                string spec = Convert.ToString(vals[i], CI) ?? "";
                if (spec.Length > 0) s.Up.Add(new StackSeg { Spec = spec, H = D(vals[i + 1]) });
            }
            // A result needs a positive lower height and at least one named segment; anything else
            // reads as "no stacked wall".
            return s.H0 > 0 && s.Up.Count > 0 ? s : null;
        }

        /// <summary>
        /// Goes through ed.EditProps so the change is recorded by the editor under the given label;
        /// a null stack removes the app instead of writing an empty record.
        /// </summary>
        public static void SetStack(CadEditor ed, Entity wall, Stack s)
        {
            ed.EditProps(new List<Entity> { wall }, e =>
            {
                if (s == null) { Kx.Remove(e, StackApp); return; }
                var vals = new List<object> { s.H0 };
                // Spec is written before height for each segment, the same pairing StackOf reads
                // back.
                foreach (var u in s.Up) { vals.Add(u.Spec); vals.Add(u.H); }
                Kx.Set(e, StackApp, vals.ToArray());
            }, s == null ? "Bỏ tường chồng" : "Tường chồng");
        }

        // ---- đa giác tường theo cấu tạo phía trên -------------------------
        public static List<List<double[]>> StackPolys(System.Collections.Generic.IList<WallComp> comps,
            string spec, out string err)
        {
            // Builds plan polygons for one upper segment: every wall component is cloned with its
            // composition replaced by spec and its type cleared, so the geometry depends only on
            // spec; on a parse or build failure err is set and null is returned.
            err = null;
            var doan = new List<WallComp>();
            foreach (var c in comps)
            {
                // Cloning keeps the caller's components unchanged while Spec and Type are
                // overwritten.
                var d = c.Clone();
                d.Spec = spec;
                d.Type = ""; // đoạn trên chỉ theo cấu tạo, bỏ kiểu
                doan.Add(d);
            }
            string msg;
            // Only the parse message is used here; the parsed type itself is discarded because
            // KtWallTypes.Build works from the cloned components.
            if (WallType.Parse("", spec, out msg) == null)
            {
                err = "cấu tạo \"" + spec + "\": " + msg;
                return null;
            }
            var geo = KtWallTypes.Build(doan);
            if (geo.Error != null) { err = geo.Error; return null; }

            var list = new List<List<double[]>>();
            // Each band array is flat x0, y0, x1, y1, …; a trailing odd value is ignored and
            // pieces under three points are dropped, e.g. a 7-number array yields three points.
            Action<IEnumerable<double[]>> add = band =>
            {
                foreach (var q in band)
                {
                    var p = new List<double[]>();
                    for (int i = 0; i + 1 < q.Length; i += 2)
                        p.Add(new[] { q[i], q[i + 1] });
                    if (p.Count >= 3) list.Add(p);
                }
            };
            // Core, fin and patch polygons all go into one list with no marker of which band they
            // came from.
            foreach (var q in geo.Core) add(q);
            foreach (var kv in geo.Fin) foreach (var q in kv.Value) add(q);
            foreach (var q in geo.FinPatch) add(q);
            return list;
        }

        // ---- hình học phẳng ---------------------------------------------
        // điểm nằm trong đa giác (ray cast), p có thể CW/CCW
        public static bool InPoly(List<double[]> p, double x, double y)
        {
            // Even-odd ray cast toward +x that works for either winding; a point exactly on an
            // edge may land either way, which is why Facets also tests OnEdge.
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                // The half-open test counts a vertex lying exactly at height y once and guarantees
                // the divisor p[j][1] − p[i][1] is non-zero.
                if ((p[i][1] > y) != (p[j][1] > y) &&
                    x < (p[j][0] - p[i][0]) * (y - p[i][1]) / (p[j][1] - p[i][1]) + p[i][0])
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Smallest distance from (x,y) to any edge segment, including the closing edge from the
        /// last vertex back to the first; the projection t is clamped to [0,1], and a zero-length
        /// edge measures to its vertex. For the square (0,0),(10,0),… and point (5,−2), t = 0.5 and
        /// the result is 2; an empty list returns double.MaxValue.
        /// </summary>
        static double OnEdge(List<double[]> p, double x, double y)
        {
            double best = double.MaxValue;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                double dx = b[0] - a[0], dy = b[1] - a[1];
                double len2 = dx * dx + dy * dy;
                double t = len2 < 1e-12 ? 0
                    : Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / len2));
                double ex = a[0] + dx * t - x, ey = a[1] + dy * t - y;
                best = Math.Min(best, Math.Sqrt(ex * ex + ey * ey));
            }
            return best;
        }

        // ---- Delaunay: tam giác hóa các đỉnh (x,y,z) — mỗi tam giác 9 số.
        public static List<double[]> Delaunay(List<double[]> v)
        {
            // Triangulation uses only x and y; z is carried through so each triangle comes back as
            // nine numbers, three per corner.
            return DelaunayIdx(v).Select(t => Tri(v, t)).ToList();
        }

        /// <summary>
        /// Expands an index triple into nine numbers, so every input vertex must have at least
        /// three components.
        /// </summary>
        static double[] Tri(List<double[]> v, int[] t)
        {
            var a = v[t[0]]; var b = v[t[1]]; var c = v[t[2]];
            return new[] { a[0], a[1], a[2], b[0], b[1], b[2], c[0], c[1], c[2] };
        }

        /// <summary>
        /// Twice the signed area of a-b-c, positive when counterclockwise; (0,0),(1,0),(0,1) gives
        /// 1.
        /// </summary>
        static double Orient(double[] a, double[] b, double[] c)
        {
            return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
        }

        // a-b CẮT c-d (cắt thật, không tính chạm đỉnh/dọc theo).
        static bool Cross(double[] a, double[] b, double[] c, double[] d)
        {
            // The tolerance scales with the combined extent of both segments, so each endpoint
            // must lie clearly on opposite sides; touching at an endpoint, collinear overlap or an
            // endpoint on the other segment all return false.
            double tol = Math.Max(1e-9,
                Math.Abs(b[0] - a[0]) + Math.Abs(b[1] - a[1]) +
                Math.Abs(d[0] - c[0]) + Math.Abs(d[1] - c[1])) * 1e-9;
            double o1 = Orient(a, b, c), o2 = Orient(a, b, d);
            double o3 = Orient(c, d, a), o4 = Orient(c, d, b);
            return (o1 > tol && o2 < -tol || o1 < -tol && o2 > tol) &&
                   (o3 > tol && o4 < -tol || o3 < -tol && o4 > tol);
        }

        // Delaunay ràng buộc biên: v[0..nb) là đường bao theo thứ tự; cạnh bao
        // còn thiếu được khôi phục bằng lật cạnh, rồi bỏ các tam giác có
        // trọng tâm nằm ngoài bao.
        public static List<double[]> Constrained(List<double[]> v, int nb)
        {
            // The first nb vertices must be the boundary in order and the rest are interior
            // points; with nb below 3 no edge is enforced and nothing is clipped, giving plain
            // Delaunay.
            var tris = DelaunayIdx(v);
            if (nb >= 3)
            {
                // Two indices sharing a triangle always form one of its edges, so this detects
                // whether a boundary edge already exists in the mesh.
                Func<int, int, bool> hasEdge = (a, b) => tris.Any(t =>
                    (t[0] == a || t[1] == a || t[2] == a) &&
                    (t[0] == b || t[1] == b || t[2] == b));
                // Walks every boundary edge i → i+1, including the closing edge nb−1 → 0.
                for (int i = 0; i < nb; i++)
                {
                    int a = i, b = (i + 1) % nb;
                    if (hasEdge(a, b)) continue;
                    // cạnh thiếu: lật các cạnh trong tam giác đang CẮT nó
                    var cross = new List<int[]>();
                    // Collects mesh edges that properly cross the missing edge; edges touching a
                    // or b cannot cross it properly, and the reverse check stops an edge shared by
                    // two triangles from being queued twice.
                    foreach (var t in tris)
                        for (int k = 0; k < 3; k++)
                        {
                            int u = t[k], w = t[(k + 1) % 3];
                            if (u == a || u == b || w == a || w == b) continue;
                            if (!Cross(v[a], v[b], v[u], v[w])) continue;
                            if (cross.Any(e => e[0] == w && e[1] == u)) continue; // cạnh chung
                            cross.Add(new[] { u, w });
                        }
                    // Edges whose surrounding quadrilateral is not convex are re-queued, so the
                    // guard caps the loop at 20000 steps.
                    int guard = 0;
                    while (cross.Count > 0 && guard++ < 20000)
                    {
                        var e = cross[0]; cross.RemoveAt(0);
                        int u = e[0], w = e[1];
                        // The two triangles sharing edge u-w are located; if an earlier flip
                        // already removed that edge, fewer than two exist and the entry is
                        // dropped.
                        int i1 = tris.FindIndex(t => t.Contains(u) && t.Contains(w));
                        if (i1 < 0) continue;
                        int i2 = tris.FindIndex(i1 + 1, t => t.Contains(u) && t.Contains(w));
                        if (i2 < 0) continue;
                        int q1 = tris[i1].First(k => k != u && k != w);
                        int q2 = tris[i2].First(k => k != u && k != w);
                        // A flip is only valid when the quadrilateral u-q1-w-q2 is strictly
                        // convex, i.e. the new diagonal q1-q2 crosses u-w; otherwise the edge
                        // waits at the back of the queue for other flips to change its neighbours.
                        if (!Cross(v[q1], v[q2], v[u], v[w])) { cross.Add(e); continue; }
                        var t1 = new[] { q1, u, q2 }; var t2 = new[] { q1, q2, w };
                        foreach (var t in new[] { t1, t2 })
                            if (Orient(v[t[0]], v[t[1]], v[t[2]]) < 0) { int s = t[1]; t[1] = t[2]; t[2] = s; }
                        tris[i1] = t1; tris[i2] = t2;
                        // The new diagonal is queued again only if it still crosses the boundary
                        // edge a-b.
                        if (q1 != a && q1 != b && q2 != a && q2 != b && Cross(v[a], v[b], v[q1], v[q2]))
                            cross.Add(new[] { q1, q2 });
                    }
                }
                // After all boundary edges are in place, triangles whose centroid falls outside
                // the boundary are removed, which clears concave notches and everything beyond the
                // outline.
                var bound = v.Take(nb).ToList();
                tris = tris.Where(t =>
                {
                    var z = v;
                    double mx = (z[t[0]][0] + z[t[1]][0] + z[t[2]][0]) / 3;
                    double my = (z[t[0]][1] + z[t[1]][1] + z[t[2]][1]) / 3;
                    return InPoly(bound, mx, my);
                }).ToList();
            }
            return tris.Select(t => Tri(v, t)).ToList();
        }

        // Delaunay Bowyer–Watson trên các đỉnh — trả chỉ số đỉnh của từng
        // tam giác (CCW), bỏ tam giác suy biến.
        static List<int[]> DelaunayIdx(List<double[]> v)
        {
            // Bowyer–Watson insertion: fewer than three vertices give an empty result.
            var res = new List<int[]>();
            int n = v.Count;
            if (n < 3) return res;
            double minx = v.Min(q => q[0]), maxx = v.Max(q => q[0]);
            double miny = v.Min(q => q[1]), maxy = v.Max(q => q[1]);
            // The super-triangle spans 20 times the point extent plus 1, so it encloses every
            // point even when all points coincide; points spanning 1000 × 400 give M = 20001.
            double M = Math.Max(maxx - minx, maxy - miny) * 20 + 1;
            double cx = (minx + maxx) / 2, cy = (miny + maxy) / 2;
            var P = new List<double[]>(v);
            P.Add(new[] { cx - M, cy - M, 0 });
            P.Add(new[] { cx + M, cy - M, 0 });
            P.Add(new[] { cx, cy + M, 0 });
            var tris = new List<int[]> { new[] { n, n + 1, n + 2 } };
            // Returns centre x, centre y and squared radius; a collinear triangle gets an
            // infinite-like radius, so any inserted point counts as inside and the triangle is
            // always replaced.
            Func<int[], double[]> circum = t =>
            {
                var a = P[t[0]]; var b = P[t[1]]; var c = P[t[2]];
                double d = 2 * (a[0] * (b[1] - c[1]) + b[0] * (c[1] - a[1]) + c[0] * (a[1] - b[1]));
                if (Math.Abs(d) < 1e-12) return new[] { 0.0, 0.0, double.MaxValue };
                double a2 = a[0] * a[0] + a[1] * a[1];
                double b2 = b[0] * b[0] + b[1] * b[1];
                double c2 = c[0] * c[0] + c[1] * c[1];
                double ux = (a2 * (b[1] - c[1]) + b2 * (c[1] - a[1]) + c2 * (a[1] - b[1])) / d;
                double uy = (a2 * (c[0] - b[0]) + b2 * (a[0] - c[0]) + c2 * (b[0] - a[0])) / d;
                return new[] { ux, uy, (a[0] - ux) * (a[0] - ux) + (a[1] - uy) * (a[1] - uy) };
            };
            for (int i = 0; i < n; i++)
            {
                var p = P[i];
                var bad = new List<int[]>();
                // The 1 − 1e-12 factor shrinks the circle slightly so points that are cocircular,
                // within rounding, do not mark a triangle bad.
                foreach (var t in tris)
                {
                    var c = circum(t);
                    if ((p[0] - c[0]) * (p[0] - c[0]) + (p[1] - c[1]) * (p[1] - c[1]) < c[2] * (1 - 1e-12))
                        bad.Add(t);
                }
                // The cavity boundary is every edge of the bad triangles minus those met in
                // reverse from a neighbouring bad triangle; each remaining edge is joined to the
                // new point.
                var poly = new List<int[]>();
                foreach (var t in bad)
                    for (int k = 0; k < 3; k++)
                    {
                        int a = t[k], b = t[(k + 1) % 3];
                        int rev = poly.FindIndex(e => e[0] == b && e[1] == a);
                        if (rev >= 0) poly.RemoveAt(rev); else poly.Add(new[] { a, b });
                    }
                foreach (var t in bad) tris.Remove(t);
                foreach (var e in poly) tris.Add(new[] { e[0], e[1], i });
            }
            // Triangles still using a super-triangle corner are discarded, near-zero-area ones
            // (|2·area| < 1e-9) are skipped, and clockwise ones are reordered so all come out
            // counterclockwise.
            foreach (var t in tris)
            {
                if (t.Any(k => k >= n)) continue;
                var a = P[t[0]]; var b = P[t[1]]; var c = P[t[2]];
                double twice = (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
                if (Math.Abs(twice) < 1e-9) continue;
                res.Add(twice < 0 ? new[] { t[0], t[2], t[1] } : new[] { t[0], t[1], t[2] });
            }
            return res;
        }

        // ---- sàn phác vẽ tay ---------------------------------------------
        public sealed class SketchFloor
        {
            /// <summary>
            /// Spec through By are the seven leading FloorApp values in the order FloorOf reads and
            /// WriteFloor writes them; Points and Bound are not part of that record.
            /// </summary>
            public string Spec = "BT:120*";   // cấu tạo theo cú pháp kiểu tường
            public double Off;                // cao độ HOÀN THIỆN tại A (cạnh đầu)
            public double Slope;              // % dốc
            public double Ax, Ay, Bx, By;      // cạnh đầu A→B: hướng dốc
            // Nhiều mặt: điểm cao độ (x, y, z mm).
            public List<double[]> Points = new List<double[]>();
            // Đường bao (x,y) của polyline.
            public List<double[]> Bound;
            // Bề dày từ cấu tạo — mm, tối thiểu 10
            public double T
            {
                // Spec is parsed on every access; an unparsable spec gives 120 and a parsed total
                // below 10 is raised to 10.
                get
                {
                    string _; var tp = WallType.Parse("", Spec, out _);
                    return tp == null ? 120 : Math.Max(10, tp.Total);
                }
            }

            // Cao độ HOÀN THIỆN tại (x,y): tăng Slope% theo hướng A→B.
            public double PlaneZ(double x, double y)
            {
                // Off plus Slope percent times the projection of (x,y) − A onto the unit A→B
                // direction; with A(0,0), B(1000,0), Off 0 and Slope 2, point (500,300) gives 10.
                // A zero slope or coincident A and B gives Off everywhere.
                double ex = Bx - Ax, ey = By - Ay, L = Math.Sqrt(ex * ex + ey * ey);
                if (Slope == 0 || L < 1e-9) return Off;
                return Off + Slope / 100 * ((x - Ax) * ex + (y - Ay) * ey) / L;
            }

            // Nhiều mặt: nội suy trên facet chứa (x,y); 1 mặt: mặt phẳng
            public double ZAt(double x, double y)
            {
                // Takes the facet with the smallest OutDist, stopping at the first that contains
                // the point; a point outside the mesh extrapolates the nearest facet's plane, and
                // an empty mesh falls back to PlaneZ.
                if (!Multi) return PlaneZ(x, y);
                var fs = Facets();
                if (fs.Count == 0) return PlaneZ(x, y);
                double[] best = null; double bestD = double.MaxValue;
                foreach (var f in fs)
                {
                    double d = OutDist(f, x, y);
                    if (d < bestD) { bestD = d; best = f; }
                    if (d <= 0) break;
                }
                return FacetZ(best, x, y);
            }

            // Lưới nhiều mặt: đỉnh bao (cao độ theo điểm trùng hoặc mặt phẳng)
            // + điểm cao độ nằm trong hoặc sát bao, tam giác hóa ràng buộc biên.
            public List<double[]> Facets()
            {
                // The mesh is built once and cached in _facets, so later edits to Points, Bound,
                // Off or Slope on the same object do not change it.
                if (_facets != null) return _facets;
                var ps = new List<double[]>();
                // Boundary vertices come first and in order, as Constrained requires; each takes z
                // from an elevation point within 1 mm in x and y, otherwise from the single-slope
                // plane.
                foreach (var b in Bound)
                {
                    var hit = Points.FirstOrDefault(p =>
                        Math.Abs(p[0] - b[0]) <= 1 && Math.Abs(p[1] - b[1]) <= 1);
                    ps.Add(new[] { b[0], b[1], hit != null ? hit[2] : PlaneZ(b[0], b[1]) });
                }
                // Elevation points already matched to a boundary vertex, or within 1 mm of one
                // already added, are skipped; the rest are kept only if inside the boundary or
                // within 1 mm of an edge.
                foreach (var p in Points)
                {
                    if (Bound.Any(b => Math.Abs(p[0] - b[0]) <= 1 && Math.Abs(p[1] - b[1]) <= 1))
                        continue;
                    if (ps.Any(q => Math.Abs(q[0] - p[0]) <= 1 && Math.Abs(q[1] - p[1]) <= 1))
                        continue;
                    if (InPoly(Bound, p[0], p[1]) || OnEdge(Bound, p[0], p[1]) <= 1)
                        ps.Add(new[] { p[0], p[1], p[2] });
                }
                return _facets = Constrained(ps, Bound.Count);
            }
            List<double[]> _facets;

            /// <summary>
            /// Multi-facet mode needs at least one elevation point and a boundary of three or more
            /// vertices; otherwise the floor uses the plane.
            /// </summary>
            public bool Multi { get { return Points.Count > 0 && Bound != null && Bound.Count >= 3; } }

            /// <summary>
            /// Barycentric interpolation over a nine-number triangle, extrapolating the plane
            /// outside it; for (0,0,0),(100,0,10),(0,100,20) and point (50,50), den = 10000, l1 =
            /// 0, l2 = 0.5, so z = 15. A degenerate triangle returns the first corner's z.
            /// </summary>
            public static double FacetZ(double[] f, double x, double y)
            {
                double x1 = f[0], y1 = f[1], z1 = f[2], x2 = f[3], y2 = f[4], z2 = f[5],
                    x3 = f[6], y3 = f[7], z3 = f[8];
                double den = (y2 - y3) * (x1 - x3) + (x3 - x2) * (y1 - y3);
                if (Math.Abs(den) < 1e-12) return z1;
                double l1 = ((y2 - y3) * (x - x3) + (x3 - x2) * (y - y3)) / den;
                double l2 = ((y3 - y1) * (x - x3) + (x1 - x3) * (y - y3)) / den;
                return l1 * z1 + l2 * z2 + (1 - l1 - l2) * z3;
            }

            // Khoảng cách có dấu từ (x,y) tới tam giác CCW: ≤ 0 là nằm trong.
            public static double OutDist(double[] f, double x, double y)
            {
                // For each edge the signed distance to its line is positive on the right of the
                // edge direction, which is outside for a counterclockwise triangle, and the
                // maximum is kept; for (0,0),(10,0),(0,10) the point (5,−3) gives 3. If all edges
                // are zero-length the result stays double.MinValue.
                double d = double.MinValue;
                for (int k = 0; k < 3; k++)
                {
                    double x1 = f[3 * k], y1 = f[3 * k + 1];
                    double x2 = f[3 * ((k + 1) % 3)], y2 = f[3 * ((k + 1) % 3) + 1];
                    double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-12) continue;
                    d = Math.Max(d, ((x - x1) * dy - (y - y1) * dx) / len);
                }
                return d;
            }
        }

        public static SketchFloor FloorOf(Entity e)
        {
            // Only a closed LwPolyline with at least seven FloorApp values counts as a sketch
            // floor; Bound comes from the polyline's current vertices and Points from ReadPoints.
            var pl = e as LwPolyline;
            if (pl == null || !pl.IsClosed) return null;
            var v = Kx.Values(e, FloorApp);
            if (v.Count < 7) return null;
            return new SketchFloor
            {
                Spec = Convert.ToString(v[0], CI) ?? "BT:120*",
                Off = D(v[1]), Slope = D(v[2]), Ax = D(v[3]), Ay = D(v[4]),
                Bx = D(v[5]), By = D(v[6]),
                Points = ReadPoints(e),
                Bound = Pts(pl),
            };
        }

        public static void WriteFloor(Entity e, SketchFloor f)
        {
            // Writes the seven core values directly on the entity, not through the editor;
            // per-vertex elevations are stored separately by WritePoints.
            Kx.Set(e, FloorApp, f.Spec, f.Off, f.Slope, f.Ax, f.Ay, f.Bx, f.By);
        }

        /// <summary>
        /// Invariant culture for every number-to-string conversion used on xdata and labels.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        // Lỗ trên sàn phác: polyline đóng gắn app LORLEFEN_SANLO = handle của sàn.
        public static Dictionary<ulong, List<LwPolyline>> AllHoles(CadDocument doc)
        {
            // Rescans every entity on each call and groups closed polylines with at least three
            // vertices and HoleApp by the floor handle they store; a zero handle is skipped.
            var map = new Dictionary<ulong, List<LwPolyline>>();
            foreach (var e in doc.Entities)
            {
                var pl = e as LwPolyline;
                if (pl == null || !pl.IsClosed || pl.Vertices.Count < 3 || !Kx.Has(pl, HoleApp)) continue;
                ulong f = Kx.Handle(pl, HoleApp);
                if (f == 0) continue;
                List<LwPolyline> bucket;
                if (!map.TryGetValue(f, out bucket)) map[f] = bucket = new List<LwPolyline>();
                bucket.Add(pl);
            }
            return map;
        }

        // Các lỗ gắn với handle hiện hành của sàn.
        public static List<LwPolyline> HolesOf(CadDocument doc, LwPolyline floor)
        {
            // Looks up holes by the floor's current handle; a null floor or a floor without holes
            // gives a new empty list, never null.
            List<LwPolyline> res;
            return floor != null && AllHoles(doc).TryGetValue(floor.Handle, out res)
                ? res : new List<LwPolyline>();
        }

        /// <summary>
        /// Checks only the type and the app, not closure or vertex count, so it accepts polylines
        /// that AllHoles would skip.
        /// </summary>
        public static bool IsHole(Entity e) { return e is LwPolyline && Kx.Has(e, HoleApp); }

        // Khối sàn phác từ vùng đã trừ lỗ: phẳng → G3 theo vòng (bao + lỗ);
        // dốc/nhiều mặt → lưới tam giác mặt trên, mặt dưới và mặt bên.
        public static List<G3> FloorWithHoles(SketchFloor sf, PathsD region)
        {
            // Region is the floor outline already minus its holes; paths under three points or
            // with an area of 1 mm² or less are dropped before anything is built.
            var res = new List<G3>();
            double t = sf.T;
            string what = sf.Multi ? "sàn dốc nhiều mặt" : sf.Slope != 0 ? "sàn dốc" : "sàn phác";
            var paths = region.Where(p => p.Count >= 3 && Math.Abs(Clipper.Area(p)) > 1).ToList();
            if (paths.Count == 0) return res;

            // A path is a hole when its first point lies inside an odd number of the other paths;
            // each path is then reversed as needed so outer boundaries have positive area and
            // holes negative. With one outline and one hole, the hole's depth is 1 and the
            // outline's is 0.
            var isHole = new bool[paths.Count];
            for (int j = 0; j < paths.Count; j++)
            {
                int depth = 0;
                var sample = paths[j][0];
                for (int o = 0; o < paths.Count; o++)
                    if (o != j && Clipper.PointInPolygon(sample, paths[o]) != PointInPolygonResult.IsOutside) depth++;
                isHole[j] = depth % 2 == 1;
                if ((Clipper.Area(paths[j]) > 0) == isHole[j])
                { var rev = new PathD(paths[j]); rev.Reverse(); paths[j] = rev; }
            }

            // A flat single-slope floor becomes one G3 per outer path, with every hole
            // containing-tested against it added as an inner loop, extruded from Off − t up to
            // Off.
            if (sf.Slope == 0 && !sf.Multi)
            {
                for (int j = 0; j < paths.Count; j++)
                {
                    if (isHole[j]) continue;
                    var loops = new List<List<double[]>>
                        { paths[j].Select(q => new[] { q.x, q.y }).ToList() };
                    for (int k = 0; k < paths.Count; k++)
                        if (isHole[k] && Clipper.PointInPolygon(paths[k][0], paths[j]) != PointInPolygonResult.IsOutside)
                            loops.Add(paths[k].Select(q => new[] { q.x, q.y }).ToList());
                    res.Add(new G3 { Loops = loops, Zb = sf.Off - t, Zt = sf.Off,
                        Layer = "KT-3D-SAN", What = what });
                }
                return res;
            }

            // Triangles accumulate as nine numbers each; every quad call appends exactly one
            // triangle.
            var tris = new List<double>();
            Action<double, double, double, double, double, double, double, double, double> quad =
                (ax, ay, az, bx, by, bz, cx, cy, cz) => tris.AddRange(new[]
                { ax, ay, az, bx, by, bz, cx, cy, cz });

            // In multi-facet mode the region is cut by each facet triangle so every piece is
            // lifted by one facet plane and the top follows the creases; pieces with total area of
            // 1e-3 or less are dropped. Otherwise the whole region is one block lifted by sf.ZAt.
            var facets = sf.Multi ? sf.Facets() : null; // lưới nhiều mặt
            var blocks = new List<Tuple<PathsD, double[]>>();
            if (facets != null && facets.Count > 0)
            {
                foreach (var f in facets)
                {
                    var tri = new PathsD();
                    tri.Add(new PathD(new[]
                        { new PointD(f[0], f[1]), new PointD(f[3], f[4]), new PointD(f[6], f[7]) }));
                    var clip = Clipper.Intersect(new PathsD(paths), tri, FillRule.NonZero, 4);
                    if (clip.Count > 0 && Math.Abs(clip.Sum(q => Clipper.Area(q))) > 1e-3)
                        blocks.Add(Tuple.Create(clip, f));
                }
            }
            else blocks.Add(Tuple.Create(new PathsD(paths), (double[])null));

            Func<double[], double, double, double> zAt = (f, x, y) => f != null ? SketchFloor.FacetZ(f, x, y) : sf.ZAt(x, y);
            foreach (var b in blocks)
            {
                // Each triangle is forced counterclockwise; the top face is kept in that order at
                // z and the bottom face is reversed at z − t so it faces down, with thickness
                // measured vertically.
                foreach (var tr in Acis3D.Triangulate(b.Item1)) // đưa tam giác về chiều CCW
                {
                    var a = tr[0]; var c = tr[1]; var d = tr[2];
                    if ((c.x - a.x) * (d.y - a.y) - (c.y - a.y) * (d.x - a.x) < 0) { var s = c; c = d; d = s; }
                    double az = zAt(b.Item2, a.x, a.y), cz = zAt(b.Item2, c.x, c.y), dz = zAt(b.Item2, d.x, d.y);
                    quad(a.x, a.y, az, c.x, c.y, cz, d.x, d.y, dz);
                    quad(a.x, a.y, az - t, d.x, d.y, dz - t, c.x, c.y, cz - t);
                }
            }
            // Side walls run along every region path, outlines and holes alike; each edge is split
            // where it crosses facet edges so every piece lies in a single facet.
            foreach (var rp in paths)
            {
                for (int i = 0; i < rp.Count; i++)
                {
                    var a = rp[i]; var c = rp[(i + 1) % rp.Count];
                    var cuts = new List<double> { 0, 1 };
                    if (facets != null) foreach (var f in facets) for (int k = 0; k < 3; k++)
                    {
                        double x3 = f[3 * k], y3 = f[3 * k + 1];
                        double x4 = f[3 * ((k + 1) % 3)], y4 = f[3 * ((k + 1) % 3) + 1];
                        double dex = c.x - a.x, dey = c.y - a.y, ddx = x4 - x3, ddy = y4 - y3;
                        double den = dex * ddy - dey * ddx;
                        if (Math.Abs(den) < 1e-12) continue;
                        double ux = x3 - a.x, uy = y3 - a.y;
                        // tt is the position along the region edge and uu along the facet edge;
                        // only crossings strictly inside the region edge are added, while
                        // crossings at facet-edge ends are accepted within 1e-9.
                        double tt = (ux * ddy - uy * ddx) / den, uu = (ux * dey - uy * dex) / den;
                        if (tt > 1e-9 && tt < 1 - 1e-9 && uu >= -1e-9 && uu <= 1 + 1e-9) cuts.Add(tt);
                    }
                    cuts.Sort();
                    for (int k = 0; k + 1 < cuts.Count; k++)
                    {
                        // Cuts closer than 1e-9 are skipped, so a crossing reported by two facets
                        // sharing an edge does not produce a zero-length piece.
                        if (cuts[k + 1] - cuts[k] < 1e-9) continue;
                        double x1 = a.x + (c.x - a.x) * cuts[k], y1 = a.y + (c.y - a.y) * cuts[k];
                        double x2 = a.x + (c.x - a.x) * cuts[k + 1], y2 = a.y + (c.y - a.y) * cuts[k + 1];
                        double[] fc = null;
                        if (facets != null)
                        {
                            // The piece's facet is the one with the smallest OutDist from its
                            // midpoint; without facets fc stays null and zAt falls back to the
                            // floor plane.
                            double px = (x1 + x2) / 2, py = (y1 + y2) / 2, best = double.MaxValue;
                            foreach (var f in facets)
                            {
                                double ov = SketchFloor.OutDist(f, px, py);
                                if (ov < best) { best = ov; fc = f; }
                            }
                        }
                        // Two triangles make the vertical face between z − t and z across the
                        // piece; their winding follows the path direction set by the orientation
                        // pass above.
                        double z1 = zAt(fc, x1, y1), z2 = zAt(fc, x2, y2);
                        quad(x1, y1, z1 - t, x2, y2, z2 - t, x2, y2, z2);
                        quad(x1, y1, z1 - t, x2, y2, z2, x1, y1, z1);
                    }
                }
            }
            // All sloped or faceted triangles go into a single G3.
            res.Add(new G3 { Tris = tris, Layer = "KT-3D-SAN", What = what });
            return res;
        }

        // Diện tích thực (m²) = bao − lỗ, tính bằng Clipper2 trên tọa độ mm.
        public static double NetArea(CadDocument doc, LwPolyline floor)
        {
            // Outline minus holes under NonZero fill, area in mm² divided by 1e6 for m²; a 5000 ×
            // 4000 outline with one 1000 × 1000 hole gives 19.
            var outer = new PathsD();
            outer.Add(new PathD(Pts(floor).Select(q => new PointD(q[0], q[1]))));
            var holes = new PathsD(HolesOf(doc, floor).Select(h => new PathD(Pts(h).Select(q => new PointD(q[0], q[1])))));
            var clip = holes.Count > 0 ? Clipper.Difference(outer, holes, FillRule.NonZero) : outer;
            return Math.Abs(clip.Sum(p => Clipper.Area(p))) / 1e6;
        }

        // XY của 1 polyline — pháp tuyến ngược (Z < 0) thì lật dấu X.
        public static List<double[]> Pts(LwPolyline pl)
        {
            // When the polyline's normal points down, X is mirrored so the points come out in
            // world XY.
            return pl.Vertices.Select(v =>
                new[] { pl.Normal.Z < 0 ? -v.Location.X : v.Location.X, v.Location.Y }).ToList();
        }

        // Cao độ từng đỉnh lưu trong app LORLEFEN_SANDIEM: tọa độ 3D, kèm chỉ số
        // đỉnh và tổng số đỉnh của polyline lúc ghi.
        public static List<double[]> ReadPoints(Entity e)
        {
            // Each point is a world coordinate record, optionally followed by an Int16 vertex
            // index and an Int32 vertex count; any other record, such as the leading string from
            // WritePoints, is ignored.
            var list = new List<double[]>();
            var xd = Kx.Get(e, PtApp);
            if (xd == null) return list;
            double[] cur = null;
            foreach (var r in xd.Records)
            {
                var wc = r as ExtendedDataWorldCoordinate;
                if (wc != null)
                {
                    // Index −1 and count 0 mark a point with no vertex link until the following
                    // records fill them in.
                    cur = new[] { wc.Value.X, wc.Value.Y, wc.Value.Z, -1, 0 }; // idx, tổng số đỉnh
                    list.Add(cur);
                    continue;
                }
                var i16 = r as ExtendedDataInteger16;
                if (i16 != null && cur != null) { cur[3] = i16.Value; continue; }
                var i32 = r as ExtendedDataInteger32;
                if (i32 != null && cur != null) cur[4] = i32.Value;
            }
            // If a point's index is valid and its stored vertex count equals the current count,
            // its XY is taken from that vertex, so elevations follow moved vertices while z is
            // kept; after adding or removing a vertex the stored XY is used.
            var pl = e as LwPolyline;
            if (pl != null)
            {
                int total = pl.Vertices.Count;
                var xy = Pts(pl);
                // chỉ số hợp lệ và tổng số đỉnh khớp → lấy XY từ đỉnh hiện tại
                foreach (var q in list)
                {
                    int i = (int)q[3];
                    if (i >= 0 && i < total && (int)q[4] == total)
                    { q[0] = xy[i][0]; q[1] = xy[i][1]; }
                }
            }
            // Index and count are stripped; callers see plain x, y, z triples.
            return list.Select(q => new[] { q[0], q[1], q[2] }).ToList();
        }

        public static void WritePoints(Entity e, List<double[]> pts)
        {
            // A null or empty list removes the app instead of storing an empty record.
            if (pts == null || pts.Count == 0) { Kx.Remove(e, PtApp); return; }
            var data = new List<ExtendedDataRecord> { new ExtendedDataString("v1") };
            var pl = e as LwPolyline;
            var verts = pl != null ? pl.Vertices : null;
            var xy = pl != null ? Pts(pl) : null;
            // At most 600 points are written; each links to the first vertex within 1 mm, and
            // points matching no vertex get no index or count so they keep their own XY when read.
            foreach (var p in pts.Take(600))
            {
                data.Add(new ExtendedDataWorldCoordinate(new XYZ(p[0], p[1], p[2])));
                int idx = xy == null ? -1 :
                    xy.FindIndex(v => Math.Abs(v[0] - p[0]) <= 1 && Math.Abs(v[1] - p[1]) <= 1);
                if (idx < 0) continue;
                data.Add(new ExtendedDataInteger16((short)idx));      // chỉ số (≤32767)
                data.Add(new ExtendedDataInteger32(verts.Count));      // tổng số đỉnh
            }
            // Existing records are replaced in place, otherwise a new ExtendedData is added; like
            // WriteFloor this writes directly, not through the editor.
            var x = Kx.Get(e, PtApp);
            if (x != null) { x.Records.Clear(); x.Records.AddRange(data); }
            else e.ExtendedData.Add(PtApp, new ExtendedData(data));
        }

        // Hình tự sinh cho sàn phác: nhiều mặt → dấu chữ thập + cao độ từng
        // điểm; có dốc → mũi tên theo cạnh đầu + chữ độ dốc. Lớp KT-SANPHAC,
        // gắn app LORLEFEN_SANARROW = handle sàn.
        static List<Entity> ArrowOf(CadDocument doc, LwPolyline pl, SketchFloor f)
        {
            // In multi-facet mode each elevation point gets a cross plus a label; the cross size
            // is 2% of the larger boundary extent clamped to 80–250, so an 8000-wide floor gives
            // 160.
            var res = new List<Entity>();
            if (f.Multi)
            {
                var crossLayer = KtWalls.EnsureLayer(doc, FloorLayer);
                var bd = f.Bound;
                double sz = Math.Max(80, Math.Min(250,
                    Math.Max(bd.Max(q => q[0]) - bd.Min(q => q[0]), bd.Max(q => q[1]) - bd.Min(q => q[1])) * 0.02));
                foreach (var p in f.Points)
                {
                    var l1 = new Line { StartPoint = new XYZ(p[0] - sz / 2, p[1] - sz / 2, 0),
                        EndPoint = new XYZ(p[0] + sz / 2, p[1] + sz / 2, 0), Layer = crossLayer };
                    var l2 = new Line { StartPoint = new XYZ(p[0] - sz / 2, p[1] + sz / 2, 0),
                        EndPoint = new XYZ(p[0] + sz / 2, p[1] - sz / 2, 0), Layer = crossLayer };
                    // The label is rounded to 0.1 with "+" for non-negative values, so 12.36 shows
                    // "+12.4" and −5 shows "-5".
                    var t = new TextEntity { Value = (p[2] >= 0 ? "+" : "") + F(Math.Round(p[2], 1)),
                        Height = sz * 0.8, InsertPoint = new XYZ(p[0] + sz * 0.7, p[1] + sz * 0.3, 0), Layer = crossLayer };
                    // A failure to get the text style is swallowed and the label keeps its default
                    // style.
                    try { var ts = KtDoors.KtTextStyle(doc); if (ts != null) t.Style = ts; } catch { }
                    foreach (var x in new Entity[] { l1, l2, t })
                    { Kx.Set(x, ArrowApp, pl.Handle); res.Add(x); }
                }
            }
            if (f.Slope == 0) return res; // sàn phẳng/nhiều mặt: chỉ có dấu chữ thập
            double dx = f.Bx - f.Ax, dy = f.By - f.Ay, L = Math.Sqrt(dx * dx + dy * dy);
            // An A→B edge shorter than 1 mm produces no arrow; otherwise dx, dy become a unit
            // direction.
            if (L < 1) return res;
            dx /= L; dy /= L;
            // Arrowhead length is 12% of A→B clamped to 150–600, so a 3000 mm edge gives 360.
            double s = Math.Max(150, Math.Min(600, L * 0.12)); // cánh mũi tên ~1/8 cạnh
            var layer = KtWalls.EnsureLayer(doc, FloorLayer);
            var line = new Line {
                StartPoint = new CSMath.XYZ(f.Ax, f.Ay, 0), EndPoint = new CSMath.XYZ(f.Bx, f.By, 0),
                Layer = layer,
            };
            // The head is a closed triangle with its tip at B and two base corners s back along
            // the line and 0.35·s to either side.
            var head = new LwPolyline { IsClosed = true, Layer = layer };
            foreach (var p in new[] { new CSMath.XY(f.Bx, f.By),
                new CSMath.XY(f.Bx - dx * s - dy * s * 0.35, f.By - dy * s + dx * s * 0.35),
                new CSMath.XY(f.Bx - dx * s + dy * s * 0.35, f.By - dy * s - dx * s * 0.35) })
                head.Vertices.Add(new LwPolyline.Vertex(p));
            // Chữ dọc theo cạnh, lệch sang trái hướng A→B
            double rot = Math.Atan2(dy, dx);
            // Adding π when the direction points left or straight down keeps the text from reading
            // upside down.
            if (rot > Math.PI / 2 || rot <= -Math.PI / 2) rot += Math.PI;
            // The label shows the slope's absolute value, sits at the edge midpoint offset 0.5·s
            // to the left of A→B, and is at least 120 high.
            var text = new TextEntity {
                Value = "i = " + F(Math.Abs(f.Slope)) + "%",
                Height = Math.Max(120, s * 0.6),
                InsertPoint = new CSMath.XYZ((f.Ax + f.Bx) / 2 - dy * s * 0.5,
                    (f.Ay + f.By) / 2 + dx * s * 0.5, 0),
                Rotation = rot, Layer = layer,
            };
            try { var ts = KtDoors.KtTextStyle(doc); if (ts != null) text.Style = ts; } catch { }
            // Every generated entity stores the floor handle, which is how Regen later finds and
            // replaces it.
            foreach (var x in new Entity[] { line, head, text })
            {
                Kx.Set(x, ArrowApp, pl.Handle);
                res.Add(x);
            }
            return res;
        }

        // ---- khu lỗ thông tầng -------------------------------------------
        public sealed class Shaft
        {
            /// <summary>
            /// Base and Top are storey names matched case-insensitively in Regen; Roof is stored as
            /// "1" or "0".
            /// </summary>
            public string Base = "", Top = "";
            public bool Roof;
        }

        public static Shaft ShaftOf(Entity e)
        {
            var pl = e as LwPolyline;
            if (pl == null || !pl.IsClosed) return null;
            // Only string values are kept, so indexes refer to string entries; fewer than two
            // gives no shaft.
            var v = Kx.Values(e, ShaftApp).OfType<string>().ToList();
            if (v.Count < 2) return null;
            return new Shaft { Base = v[0], Top = v[1], Roof = v.Count > 2 && v[2] == "1" };
        }

        public static void WriteShaft(Entity e, Shaft s)
        {
            Kx.Set(e, ShaftApp, s.Base, s.Top, s.Roof ? "1" : "0");
        }

        // Dấu của một lỗ thông tầng: đường bao (khi outline) + 2 đường chéo
        // hình X, lớp KT-LOTHONG, gắn app LORLEFEN_SHAFTCOPY = handle nguồn.
        static List<Entity> ShaftMarks(CadDocument doc, LwPolyline src, double dx, double dy, bool outline)
        {
            // Builds the marks for one storey shifted by (dx,dy): an outline copy when outline is
            // true and an X in every case, each tagged with the source handle.
            var res = new List<Entity>();
            var layer = KtWalls.EnsureLayer(doc, ShaftLayer);
            var sp = Pts(src);
            if (outline)
            {
                var outline2 = new LwPolyline { IsClosed = true, Layer = layer };
                foreach (var p in sp)
                    outline2.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(p[0] + dx, p[1] + dy)));
                res.Add(outline2);
            }
            // Hai đường chéo: 4 đỉnh thì nối 0–2 và 1–3, còn lại theo khung bao.
            double[] d1, d2, e1, e2;
            // A four-vertex outline is crossed along its own diagonals; any other shape is crossed
            // along its bounding-box corners.
            if (sp.Count == 4) { d1 = sp[0]; d2 = sp[2]; e1 = sp[1]; e2 = sp[3]; }
            else
            {
                double minx = sp.Min(p => p[0]), maxx = sp.Max(p => p[0]);
                double miny = sp.Min(p => p[1]), maxy = sp.Max(p => p[1]);
                d1 = new[] { minx, miny }; d2 = new[] { maxx, maxy };
                e1 = new[] { maxx, miny }; e2 = new[] { minx, maxy };
            }
            res.Add(new Line {
                StartPoint = new CSMath.XYZ(d1[0] + dx, d1[1] + dy, 0),
                EndPoint = new CSMath.XYZ(d2[0] + dx, d2[1] + dy, 0), Layer = layer,
            });
            res.Add(new Line {
                StartPoint = new CSMath.XYZ(e1[0] + dx, e1[1] + dy, 0),
                EndPoint = new CSMath.XYZ(e2[0] + dx, e2[1] + dy, 0), Layer = layer,
            });
            foreach (var x in res) Kx.Set(x, ShaftCopyApp, src.Handle);
            return res;
        }

        public static List<Storey> Levels(CadDocument doc)
        {
            // Only storeys with a region are kept, in the order Storeys.Get returns them; Regen's
            // base-to-top range depends on that order.
            return Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).ToList();
        }

        // ================================================================
        // Mặt phẳng tham chiếu: đường gắn app LORLEFEN_REFPLANE (tên), lớp
        // KT-MPTC. Đường gốc nhớ tầng gốc trong app LORLEFEN_REFTANG; ở mọi tầng
        // khác có một bản sao cùng vị trí tương đối, gắn app LORLEFEN_REFCOPY =
        // handle đường gốc + tên tầng.
        // ================================================================

        public static Line MakeRef(CadDocument doc, CSMath.XY a, CSMath.XY b, string name)
        {
            // The line is created but not added to the document; the caller adds it. A null name
            // is stored as an empty string.
            var l = new Line
            {
                StartPoint = new CSMath.XYZ(a.X, a.Y, 0),
                EndPoint = new CSMath.XYZ(b.X, b.Y, 0),
                Layer = RefLayerOf(doc),
            };
            Kx.Set(l, RefApp, name ?? "");
            return l;
        }

        static Layer RefLayerOf(CadDocument doc)
        {
            Layer l;
            // An existing layer is reused as is; otherwise one is created with colour index 3, not
            // plotted, with the linetype if EnsureLinetype returns one, and added directly to the
            // layer table.
            if (doc.Layers.TryGetValue(RefLayer, out l)) return l;
            // Lớp không in (PlotFlag = false), nét KT-02-13 nếu có.
            l = new Layer(RefLayer) { Color = new Color(3), PlotFlag = false };
            var wj = KtWalls.EnsureLinetype(doc, "KT-02-13");
            if (wj != null) l.LineType = wj;
            doc.Layers.Add(l);
            return l;
        }

        public static string RefName(Entity e)
        {
            // The first RefApp value is the name; no values gives null.
            var v = Kx.Values(e, RefApp);
            return v.Count > 0 ? Convert.ToString(v[0], CI) : null;
        }

        public static bool IsRef(Entity e) { return e is Line && Kx.Has(e, RefApp); }

        /// <summary>
        /// A copy carries both RefApp and RefCopyApp; an original carries only RefApp.
        /// </summary>
        public static bool IsRefCopy(Entity e) { return IsRef(e) && Kx.Has(e, RefCopyApp); }

        // Tầng gốc của đường tham chiếu: tầng đã ghi nếu còn chứa trung điểm,
        // không thì tầng chứa trung điểm; null khi không thuộc tầng nào.
        static Storey RefBase(List<Storey> lv, Line src)
        {
            // Uses the line's midpoint: the recorded storey is kept only while it still contains
            // that point, otherwise the storey at the midpoint is used, so a line moved into
            // another storey's region changes its base.
            double mx = (src.StartPoint.X + src.EndPoint.X) / 2, my = (src.StartPoint.Y + src.EndPoint.Y) / 2;
            string was = Convert.ToString(Kx.Values(src, RefBaseApp).FirstOrDefault(), CI);
            var byName = lv.FirstOrDefault(t => string.Equals(t.Name, was, StringComparison.OrdinalIgnoreCase));
            if (byName == null || !byName.Contains(mx, my)) return Storeys.At(lv, mx, my);
            return byName;
        }

        static string RefCopyStorey(Entity e)
        {
            // The second RefCopyApp value is the storey name; the first is the source handle.
            var v = Kx.Values(e, RefCopyApp);
            return v.Count > 1 ? Convert.ToString(v[1], CI) : null;
        }

        // Đường gốc còn sống của một bản sao; null nếu không còn.
        static Line RefSourceOf(CadDocument doc, Entity copy)
        {
            // The source must resolve by a non-zero handle to a Line in this document that is a
            // reference line and not itself a copy; anything else gives null.
            ulong h = Kx.Handle(copy, RefCopyApp);
            CadObject o;
            var src = h != 0 && doc.TryGetCadObject(h, out o) ? o as Line : null;
            return src != null && ReferenceEquals(src.Document, doc) && IsRef(src) && !IsRefCopy(src)
                ? src : null;
        }

        // Đồng bộ mặt phẳng tham chiếu giữa các tầng: sửa bản sao ở một tầng
        // → đường gốc theo; xóa bản sao → xóa đường gốc; bản sao mất nguồn bị
        // xóa; đường gốc thêm/sửa bản sao ở mọi tầng khác.
        // Trả số đối tượng đã thêm/sửa/xóa.
        public static int RefFollow(CadEditor ed, HashSet<Entity> touched)
        {
            // Only touched lines with RefApp are handled; with none, nothing changes and 0 is
            // returned.
            var doc = ed.Doc;
            var refs = touched.Where(e => e is Line && Kx.Has(e, RefApp)).ToList();
            if (refs.Count == 0) return 0;
            var lv = Levels(doc);
            int changed = 0;
            var cur = new List<Line>();
            var hitByHandle = new Dictionary<Line, Line>();
            var deadBuddies = new List<Line>();
            foreach (var e in refs)
            {
                // Originals still in the document go to cur; for copies, a deleted copy queues its
                // source for deletion and a live one is remembered as the first edited copy of its
                // source.
                if (!IsRefCopy(e)) { if (ReferenceEquals(e.Document, doc)) cur.Add((Line)e); continue; }
                var src = RefSourceOf(doc, e);
                if (src == null) continue;
                if (!ReferenceEquals(e.Document, doc)) deadBuddies.Add(src);
                else if (!hitByHandle.ContainsKey(src)) hitByHandle[src] = (Line)e;
            }
            // All copies are listed once before deletions, then trimmed as orphans are removed.
            var allCopies = doc.Entities.OfType<Line>().Where(KtArch2.IsRefCopy).ToList();
            if (deadBuddies.Count > 0)
            {
                ed.Delete(deadBuddies.Distinct().Cast<Entity>().ToList());
                changed += deadBuddies.Count;
            }
            // bản sao không còn đường gốc → xóa
            var orph = allCopies.Where(c => ReferenceEquals(c.Document, doc) && RefSourceOf(doc, c) == null).ToList();
            if (orph.Count > 0)
            {
                ed.Delete(orph.Cast<Entity>().ToList());
                changed += orph.Count;
                allCopies = allCopies.Except(orph).ToList();
            }
            // An edited copy drives its source, unless the source itself was touched: the source
            // moves to the copy's position plus the offset from the copy storey's origin to the
            // base storey's; base (0,0), copy storey (0,20000) and copy start (100,20500) give
            // source start (100,500).
            foreach (var kv in hitByHandle)
            {
                var src = kv.Key; var cp = kv.Value;
                if (cur.Contains(src) || !ReferenceEquals(src.Document, doc)) continue;
                var bs = RefBase(lv, src); if (bs == null) continue; // không thuộc tầng nào
                var ts = lv.FirstOrDefault(t => string.Equals(t.Name, RefCopyStorey(cp), StringComparison.OrdinalIgnoreCase));
                if (ts == null) continue;
                double dx = bs.Ox - ts.Ox, dy = bs.Oy - ts.Oy;
                string nm = RefName(cp);
                var a = new CSMath.XYZ(cp.StartPoint.X + dx, cp.StartPoint.Y + dy, 0.0);
                var b = new CSMath.XYZ(cp.EndPoint.X + dx, cp.EndPoint.Y + dy, 0.0);
                ed.EditProps(new List<Entity> { src }, x =>
                {
                    var l = (Line)x;
                    l.StartPoint = a;
                    l.EndPoint = b;
                    Kx.Set(l, RefApp, nm ?? "");
                    Kx.Set(l, RefBaseApp, bs.Name);
                }, "Mặt phẳng tham chiếu theo bản ở " + ts.Name);
                // The updated source joins cur so the loop below pushes the change out to the
                // copies on every other storey.
                cur.Add(src);
                changed++;
            }
            // A source with no base storey loses all its copies; otherwise each other storey gets
            // one copy at the source shifted by that storey's origin minus the base origin.
            foreach (var src in cur.Distinct())
            {
                var bs = RefBase(lv, src);
                var pre = allCopies.Where(c => ReferenceEquals(c.Document, doc) && Kx.Handle(c, RefCopyApp) == src.Handle).ToList();
                if (bs == null)
                {
                    if (pre.Count > 0) { ed.Delete(pre.Cast<Entity>().ToList()); changed += pre.Count; }
                    continue;
                }
                // The base storey name is rewritten only when missing or different, so an
                // unchanged line is not edited.
                if (!Kx.Has(src, RefBaseApp) || Convert.ToString(Kx.Values(src, RefBaseApp).FirstOrDefault(), CI) != bs.Name)
                    ed.EditProps(new List<Entity> { src }, x => Kx.Set(x, RefBaseApp, bs.Name), "Mặt phẳng tham chiếu: tầng gốc");
                string nm = RefName(src) ?? "";
                var fresh = new List<Entity>();
                var keep = new HashSet<Line>();
                foreach (var st in lv)
                {
                    if (st == bs) continue; // tầng gốc giữ đường vẽ thật
                    double dx = st.Ox - bs.Ox, dy = st.Oy - bs.Oy;
                    var a = new CSMath.XYZ(src.StartPoint.X + dx, src.StartPoint.Y + dy, 0.0);
                    var b = new CSMath.XYZ(src.EndPoint.X + dx, src.EndPoint.Y + dy, 0.0);
                    // mỗi tầng một bản sao: bản ghi đúng tên tầng và chưa được giữ
                    var look = pre.FirstOrDefault(c =>
                        string.Equals(RefCopyStorey(c), st.Name, StringComparison.OrdinalIgnoreCase) && !keep.Contains(c));
                    // chưa có: tạo bản sao mới, ghi handle gốc + tên tầng
                    if (look == null)
                    {
                        var copy = MakeRef(doc, new CSMath.XY(a.X, a.Y), new CSMath.XY(b.X, b.Y), nm);
                        Kx.Set(copy, RefCopyApp, src.Handle, st.Name);
                        // A new copy inherits the source's colour, linetype and linetype scale; a
                        // failure leaves the layer defaults.
                        try { copy.Color = src.Color; copy.LineType = src.LineType; copy.LineTypeScale = src.LineTypeScale; } catch { }
                        fresh.Add(copy);
                        continue;
                    }
                    keep.Add(look);
                    // A copy counts as moved when the summed absolute coordinate differences
                    // exceed 1e-6, and is updated together with its name.
                    bool moved = Math.Abs(look.StartPoint.X - a.X) + Math.Abs(look.StartPoint.Y - a.Y) +
                        Math.Abs(look.EndPoint.X - b.X) + Math.Abs(look.EndPoint.Y - b.Y) > 1e-6;
                    bool renamed = RefName(look) != nm;
                    if (moved || renamed)
                    {
                        ed.EditProps(new List<Entity> { look }, x =>
                        {
                            var l = (Line)x;
                            l.StartPoint = a; l.EndPoint = b;
                            Kx.Set(l, RefApp, nm);
                        }, "Mặt phẳng tham chiếu các tầng");
                        changed++;
                    }
                }
                // Copies not claimed by any current storey, such as those for removed or renamed
                // storeys, are deleted.
                var gon = pre.Where(c => !keep.Contains(c)).ToList();
                if (gon.Count > 0) { ed.Delete(gon.Cast<Entity>().ToList()); changed += gon.Count; }
                if (fresh.Count > 0) { ed.AddEntities(fresh, "Mặt phẳng tham chiếu các tầng"); changed += fresh.Count; }
            }
            // After any change, entities returned by ed.OpenTouchedNow are merged into touched so
            // the caller's later passes see them.
            if (changed > 0)
                foreach (var g in ed.OpenTouchedNow()) touched.Add(g);
            return changed;
        }

        // Hình tự sinh (dấu lỗ thông tầng, mũi tên sàn)
        public static bool Derived(Entity e)
        {
            // Generated marks are recognised only by their apps, not by layer.
            return Kx.Has(e, ShaftCopyApp) || Kx.Has(e, ArrowApp);
        }

        // ---- tính lại hình tự sinh ---------------------------------------
        // Sàn phác / lỗ thông tầng vừa đổi hoặc vừa xóa: sinh lại dấu và mũi
        // tên; khi có sàn bị xóa thì gỡ dấu lỗ của các lỗ không còn sàn.
        public static int Follow(CadEditor ed, HashSet<Entity> touched)
        {
            // Reference lines are synced first; that count is not part of the return value, which
            // is Regen's count of new marks.
            if (touched == null || touched.Count == 0) return 0;
            RefFollow(ed, touched); // mặt phẳng tham chiếu
            var doc = ed.Doc;
            var srcs = new List<Entity>();
            var gone = new HashSet<ulong>();
            bool floorChanged = false;
            foreach (var e in touched)
            {
                // Generated marks are skipped so regeneration never treats its own output as a
                // source.
                if (Derived(e)) continue; // hình tự sinh: bỏ qua
                bool isFloor = Kx.Has(e, FloorApp), isShaft = Kx.Has(e, ShaftApp);
                if (!isFloor && !isShaft) continue;
                // đã bị xóa khỏi bản vẽ
                if (e.Document == null) { gone.Add(e.Handle); floorChanged |= isFloor; }
                else srcs.Add(e);
            }
            if (srcs.Count == 0 && gone.Count == 0) return 0;
            // Only when a floor was deleted, holes whose stored handle no longer resolves to a
            // floor in this document lose their HoleApp tag; the polylines themselves stay.
            if (floorChanged)
            {
                var orph = doc.Entities.Where(e =>
                {
                    if (!Kx.Has(e, HoleApp)) return false;
                    CadObject o;
                    var floor = doc.TryGetCadObject(Kx.Handle(e, HoleApp), out o) ? o as Entity : null;
                    return floor == null || !ReferenceEquals(floor.Document, doc) || !Kx.Has(floor, FloorApp);
                }).ToList();
                if (orph.Count > 0) ed.EditProps(orph, x => Kx.Remove(x, HoleApp), "Bỏ lỗ của sàn phác đã xóa");
            }
            return Regen(ed, srcs, gone);
        }

        // Xóa hình tự sinh cũ của các nguồn rồi sinh lại.
        public static int Regen(CadEditor ed, IList<Entity> srcs, ICollection<ulong> gone = null)
        {
            // Old marks are collected for every source handle, living or deleted, new ones are
            // built only for living sources, and the old are deleted before the new are added;
            // only new marks are counted.
            var doc = ed.Doc;
            var hs = new HashSet<ulong>(srcs.Select(e => e.Handle));
            if (gone != null) hs.UnionWith(gone);
            var old = doc.Entities.Where(e =>
                (Kx.Has(e, ShaftCopyApp) && hs.Contains(Kx.Handle(e, ShaftCopyApp))) ||
                (Kx.Has(e, ArrowApp) && hs.Contains(Kx.Handle(e, ArrowApp)))).ToList();
            var fresh = new List<Entity>();
            var lv = Levels(doc);
            foreach (var e in srcs)
            {
                var pl = e as LwPolyline;
                // Sources that are not polylines or no longer belong to this document get no new
                // marks.
                if (pl == null || !ReferenceEquals(pl.Document, doc)) continue;
                var fl = FloorOf(pl);
                // A polyline tagged as both floor and shaft gets both kinds of marks.
                if (fl != null) fresh.AddRange(ArrowOf(doc, pl, fl));
                var s = ShaftOf(pl);
                if (s == null) continue;
                int ib = lv.FindIndex(t => string.Equals(t.Name, s.Base, StringComparison.OrdinalIgnoreCase));
                int it = lv.FindIndex(t => string.Equals(t.Name, s.Top, StringComparison.OrdinalIgnoreCase));
                // When the base storey name is not found, a single X is drawn in place without an
                // outline.
                if (ib < 0) { fresh.AddRange(ShaftMarks(doc, pl, 0, 0, false)); continue; }
                if (it < ib) it = ib; // tầng đỉnh dưới tầng gốc: chỉ tầng gốc
                // Marks go on each storey from base to top in Levels order; the base gets only the
                // X because the source polyline is already its outline, and storey origins (0,0)
                // and (30000,0) shift the next storey's marks by 30000 in x.
                for (int i = ib; i <= it; i++)
                {
                    fresh.AddRange(ShaftMarks(doc, pl, lv[i].Ox - lv[ib].Ox, lv[i].Oy - lv[ib].Oy, i != ib));
                }
            }
            if (old.Count > 0) ed.Delete(old);
            if (fresh.Count > 0) ed.AddEntities(fresh, "Hình tự sinh sàn phác / lỗ thông tầng");
            return fresh.Count;
        }

        // Polyline khu hiện ở tầng của `st`
        public static List<double[]> ShaftAt(LwPolyline pl, Storey baseSt, Storey st)
        {
            // Shifts the shaft outline by the same origin difference Regen uses, giving its XY on
            // storey st.
            double dx = st.Ox - baseSt.Ox, dy = st.Oy - baseSt.Oy;
            return Pts(pl).Select(p => new[] { p[0] + dx, p[1] + dy }).ToList();
        }
    }
}
