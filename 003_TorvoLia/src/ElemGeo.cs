/*
 * Builds 3D solids and 2D plan data for one floor of free elements from the element records alone.
 * Each size, material and style comes from the element first, then its library type, then a
 * default for its kind. Build runs BuildList, which sends walls, columns, beams, slabs, blocks,
 * rails, nested components and roofs into one ElemOut. BuildRooms then floods a 25 mm obstacle
 * grid from each room's seed point to find the room's polygon. Walls pass through Path, which
 * drops repeated points and offsets both faces by the justification; openings hosted on a wall cut
 * gaps into that wall's segment boxes. Picking (Hit) and snapping (SnapPoints, SnapEdges) then
 * read the same ElemOut.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorvoLia;

namespace TorvoLia
{
/// <summary>Hình khối tham số hoá tính từ dữ liệu phần tử (không cần file GLB) – MỘT nguồn cho mặt bằng và phối cảnh.</summary>
public static class ElemGeo
{
    // ===== Tra cứu đặc trưng (ưu tiên giá trị riêng từng phần tử; rỗng thì kế thừa PgEType) =====
    public static double TOf(PgFree e, PgElem el) { var y = ElemLib.Type(e, el.Type); return el.T > 0 ? el.T : (y != null && y.T > 0 ? y.T : (el.Kind == "SLAB" ? 100 : el.Kind == "RAIL" ? 60 : el.Kind == "ROOM" ? 120 : 110)); }
    /// <summary>
    /// Only DOOR (900) and WIN (1200) get their own default width; every other kind, BEAM included,
    /// falls back to 220.
    /// </summary>
    public static double WOf(PgFree e, PgElem el) { var y = ElemLib.Type(e, el.Type); return el.W > 0 ? el.W : (y != null && y.W > 0 ? y.W : (el.Kind == "DOOR" ? 900 : el.Kind == "WIN" ? 1200 : el.Kind == "BEAM" ? 220 : 220)); }   // WOf: rộng đứng (cột/dầm/cửa/sổ) hoặc bề ngang (cấu kiện)
    /// <summary>
    /// A BEAM defaults to a depth of 300. Any other kind falls back to its resolved width, so a
    /// column with only W set comes out square.
    /// </summary>
    public static double DOf(PgFree e, PgElem el) { var y = ElemLib.Type(e, el.Type); return el.D > 0 ? el.D : (y != null && y.D > 0 ? y.D : (el.Kind == "BEAM" ? 300 : WOf(e, el))); }   // D/ĐỘ SÂU: dầm là cạnh đứng; cấu kiện chữ nhật
    /// <summary>
    /// Height lookup. Element H and type H win when positive; otherwise a default for the kind, or
    /// the room left up to the floor height.
    /// </summary>
    public static double HOf(PgFree e, PgElem el, double floorH)
    {
        var y = ElemLib.Type(e, el.Type);
        // A value of 0 here means neither the element nor its type sets a height.
        double h = el.H > 0 ? el.H : (y != null && y.H > 0 ? y.H : 0);
        if (h > 0) return h;
        // Fixed heights for RAIL, BLOCK, DOOR and WIN. Any other kind runs from its elevation up
        // to the floor height, floored at 100: with floorH 3300, Z 300 gives 3000, and Z 3300
        // gives 100. A NaN Z counts as 0.
        switch (el.Kind) { case "RAIL": return 1100; case "BLOCK": return 1000; case "DOOR": return 2200; case "WIN": return 1400; default: return Math.Max(100, floorH - (double.IsNaN(el.Z) ? 0 : el.Z)); }
    }   // mặc định theo loại
    /// <summary>
    /// Only windows have a sill. A sill of 0 counts as set, unlike the other sizes; only a negative
    /// value falls through to the type and then to 900.
    /// </summary>
    public static double SillOf(PgFree e, PgElem el) { if (el.Kind != "WIN") return 0; var y = ElemLib.Type(e, el.Type); return el.Sill >= 0 ? el.Sill : (y != null && y.Sill >= 0 ? y.Sill : 900); }
    /// <summary>
    /// NaN marks an unset elevation and reads as ground level 0.
    /// </summary>
    public static double ZOf(PgElem el) { return double.IsNaN(el.Z) ? 0 : el.Z; }
    /// <summary>
    /// Only the library type can make an element round; the element record has no flag of its own
    /// here.
    /// </summary>
    public static bool RoundOf(PgFree e, PgElem el) { var y = ElemLib.Type(e, el.Type); return y != null && y.Round; }
    /// <summary>
    /// Material code: the element's own, then its type's, then a default for the kind.
    /// </summary>
    public static string MatOf(PgFree e, PgElem el)
    {
        if (!string.IsNullOrEmpty(el.Mat)) return el.Mat;
        var y = ElemLib.Type(e, el.Type);
        if (y != null && !string.IsNullOrEmpty(y.Mat)) return y.Mat;
        switch (el.Kind)
        {
            case "WALL": return "son";
            case "BEAM":
            case "SLAB": return "betong";
            case "RAIL": return "kinh";
            // Rooms pick their floor material by their OKind code; the two listed codes get one
            // code and all others get the second.
            case "ROOM": return el.OKind == "PN" || el.OKind == "THO" ? "go" : "da";
        }
        return "son";
    }
    /// <summary>
    /// Style comes only from the type. Rails with no typed style default to the "kinh" code, which
    /// BuildRail compares against "xay" to choose solids or a polyline.
    /// </summary>
    public static string StyleOf(PgFree e, PgElem el)
    {
        var y = ElemLib.Type(e, el.Type);
        if (y != null && !string.IsNullOrEmpty(y.Style)) return y.Style;
        return el.Kind == "RAIL" ? "kinh" : "";
    }
    /// <summary>
    /// Opening kind code: element, then type, then "SO" for windows and "CUA" for everything else.
    /// </summary>
    public static string OKindOf(PgFree e, PgElem el)
    {
        var y = ElemLib.Type(e, el.Type);
        if (!string.IsNullOrEmpty(el.OKind)) return el.OKind;
        if (y != null && !string.IsNullOrEmpty(y.OKind)) return y.OKind;
        return el.Kind == "WIN" ? "SO" : "CUA";
    }
    /// <summary>
    /// Model id, or null when neither the element nor a type gives one.
    /// </summary>
    public static string ModelOf(PgFree e, PgElem el)
    {
        var y = ElemLib.Type(e, el.Type);
        if (!string.IsNullOrEmpty(el.Model)) return el.Model;
        return y != null ? y.Model : null;
    }
    /// <summary>
    /// Leaf count: a positive element value wins; otherwise the type's value, or 0 without a type.
    /// </summary>
    public static int LeavesOf(PgFree e, PgElem el)
    {
        var y = ElemLib.Type(e, el.Type);
        if (el.Leaves > 0) return el.Leaves;
        return y != null ? y.Leaves : 0;
    }

    /// <summary>
    /// Display name, in this order: explicit element name, type name, component name, room code
    /// name, roof kind name, furniture label or type label, then the generic kind name.
    /// </summary>
    public static string Title(PgFree e, PgElem el)
    {
        if (!string.IsNullOrEmpty(el.Name)) return el.Name;
        var y = ElemLib.Type(e, el.Type);
        if (y != null) return y.Name;
        if (el.Kind == "COMP") { var c = ElemLib.Comp(e, el.Comp); if (c != null) return c.Name; }
        if (el.Kind == "ROOM") return PlanGen.FreeName(string.IsNullOrEmpty(el.OKind) ? "KHACH" : el.OKind);
        // Leaves is clamped to 1..4 before indexing RoofKinds, so 0 or a negative count reads as
        // entry 1.
        if (el.Kind == "ROOF") return RoofKinds[Math.Max(1, Math.Min(4, el.Leaves))];   // tên loại mái
        // Furniture shows its own label when set, otherwise the label for its furniture type. An
        // element with no Furn data gets the generic furniture word.
        if (el.Kind == "FURN") return el.Furn != null ? (string.IsNullOrEmpty(el.Furn.Label) ? PlanFurn.TypeLabel(el.Furn.Type) : el.Furn.Label) : "Nội thất";
        return KindName(el.Kind);
    }
    public static readonly string[] RoofKinds = { "Mái bằng", "Mái Nhật", "Mái Thái", "Mái Mansard", "Mái một phía" };   // index = Leaves

    /// <summary>Mép hiên mặc định theo loại mái: 1 → 900, 3 → 300, 4 → 500, khác → 600.</summary>
    public static double RoofOverDef(int kind) { return kind == 1 ? 900 : kind == 3 ? 300 : kind == 4 ? 500 : 600; }
    /// <summary>Nới vùng mái theo bước tịnh tiến mỗi cạnh: d &gt; 0 = hiên (ra ngoài), d ≤ 0 trả bản sao.
    /// Giao cạnh kề giới hạn tối đa BA lần bước (chặn góc nhọn).</summary>
    public static System.Collections.Generic.List<double[]> Outset(System.Collections.Generic.List<double[]> p, double d)
    {
        // Points are copied as [x, y], so any extra entries in the input arrays are dropped.
        int n = p.Count;
        var res = new System.Collections.Generic.List<double[]>();
        // A ring of fewer than 3 points, or a zero or negative step, returns a fresh copy rather
        // than the input list.
        if (n < 3 || d <= 0) return p.Select(q => new[] { q[0], q[1] }).ToList();
        // For edge i → i+1, returns the edge's start shifted by d along the right-hand normal (dy,
        // -dx)/L, plus the unit direction. For the counter-clockwise rings Build passes in, the
        // right-hand side is outside.
        Func<int, double[]> un = (int i) =>
        {
            double[] c0 = p[i], c1 = p[(i + 1) % n];
            double dx = c1[0] - c0[0], dy = c1[1] - c0[1], L0 = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length edge would divide by zero, so its length is clamped to a tiny value.
            if (L0 < 1e-6) L0 = 1e-6;
            return new[] { c0[0] + dy / L0 * d, c0[1] - dx / L0 * d, dx / L0, dy / L0 };   // p_moved = p + d*(ny, -nx)
        };
        for (int i = 0; i < n; i++)
        {
            // A is the shifted incoming edge (i-1 → i) and B the shifted outgoing edge (i → i+1);
            // the new vertex is where their lines cross.
            double[] A = un((i + n - 1) % n), B = un(i);
            double[] cur = p[i];
            // den is the cross product of the two edge directions; near zero means the edges are
            // parallel, as at a straight-through vertex.
            double den = A[2] * B[3] - A[3] * B[2];
            double[] np = Math.Abs(den) < 1e-9 ? new[] { B[0], B[1] }
                : new Func<double[]>(() => { double t = ((B[0] - A[0]) * B[3] - (B[1] - A[1]) * B[2]) / den; return new[] { A[0] + A[2] * t, A[1] + A[3] * t }; })();
            double dist = Math.Sqrt((np[0] - cur[0]) * (np[0] - cur[0]) + (np[1] - cur[1]) * (np[1] - cur[1]));
            // Caps the miter at 3·d from the original vertex. A square corner with d = 600 moves
            // 600·√2 ≈ 849, which stays below 1800 and is kept; a needle-sharp corner is pulled
            // back along the same direction.
            if (dist > 3 * d) np = new[] { cur[0] + (np[0] - cur[0]) * 3 * d / dist, cur[1] + (np[1] - cur[1]) * 3 * d / dist };
            res.Add(np);
        }
        return res;
    }

    /// <summary>
    /// Kind code to display word; unknown codes are returned unchanged.
    /// </summary>
    public static string KindName(string k)
    {
        switch (k) { case "WALL": return "Tường"; case "COL": return "Cột"; case "BEAM": return "Dầm"; case "SLAB": return "Sàn"; case "RAIL": return "Lan can"; case "BLOCK": return "Khối"; case "COMP": return "Cấu kiện"; case "DOOR": return "Cửa đi"; case "WIN": return "Cửa sổ"; case "ROOM": return "Phòng"; case "ROOF": return "Mái"; case "FURN": return "Nội thất"; }
        return k;
    }

    // ===== Tường: dải có độ rộng quanh đường vẽ + căn trục =====
    static double[] Dir(double[] a, double[] b)
    {
        // Returns [unit x, unit y, length]. Coincident points give [1, 0, 0], so length sums add
        // nothing and callers never divide by zero.
        double dx = b[0] - a[0], dy = b[1] - a[1], L = Math.Sqrt(dx * dx + dy * dy);
        if (L < 1e-9) return new double[] { 1, 0, 0 };
        return new double[] { dx / L, dy / L, L };   // hướng đơn vị + độ dài
    }
    /// <summary>
    /// Offsets vertex i by a along the left normal (−dy, dx) of the path, mitred at interior
    /// vertices so the offset face stays parallel to both edges.
    /// </summary>
    static double[] OffAt(List<double[]> p, bool closed, int i, double a)
    {
        // Pháp tuyến cạnh vào/ra, đỉnh giữa lấy theo phân giác
        int n = p.Count;
        // On an open path the first vertex has no incoming edge and the last has no outgoing one.
        bool hin = closed || i > 0, hout = closed || i < n - 1;
        double[] din = hin ? Dir(p[(i - 1 + n) % n], p[i]) : null, dout = hout ? Dir(p[i], p[(i + 1) % n]) : null;
        // A lone point has no direction at all and is shifted along +y.
        if (din == null && dout == null) return new[] { p[i][0], p[i][1] + a };
        if (din == null) return new[] { p[i][0] - dout[1] * a, p[i][1] + dout[0] * a };
        if (dout == null) return new[] { p[i][0] - din[1] * a, p[i][1] + din[0] * a };
        double nix = -din[1], niy = din[0], nox = -dout[1], noy = dout[0];
        double sx = nix + nox, sy = niy + noy, sl = Math.Sqrt(sx * sx + sy * sy);
        // Opposite normals (the path doubles back on itself) leave no bisector, so the incoming
        // normal is used.
        if (sl < 1e-6) return new[] { p[i][0] + nix * a, p[i][1] + niy * a };
        sx /= sl; sy /= sl;
        // k is the cosine between the bisector and an edge normal, and a/k keeps distance a from
        // both edges. At a 90° corner k ≈ 0.707, so a = 110 moves 155.6 along the bisector.
        // Clamping k at 0.25 caps the miter at 4·a.
        double k = sx * nix + sy * niy; if (k < 0.25) k = 0.25;
        double scale = a / k;
        return new[] { p[i][0] + sx * scale, p[i][1] + sy * scale };
    }
    /// <summary>
    /// Builds the wall path in four steps: cleans the points, decides open or closed, sets the two
    /// face offsets from the thickness and justification, then computes both mitred face rings.
    /// </summary>
    public static WallPath Path(List<double[]> pts, double t, int just, bool closed)
    {
        // A closed flag needs at least 3 input points.
        var w = new WallPath { Closed = closed && pts.Count >= 3 };
        // A point is kept only when its Manhattan distance to the previous kept point exceeds 0.5,
        // which removes double clicks.
        foreach (var q in pts) if (w.P.Count == 0 || Math.Abs(w.P[w.P.Count - 1][0] - q[0]) + Math.Abs(w.P[w.P.Count - 1][1] - q[1]) > 0.5) w.P.Add(new[] { q[0], q[1] });
        // A closed ring drawn with its first point repeated at the end loses that duplicate, so
        // the closing edge is not zero length.
        if (w.Closed && w.P.Count > 2 && Math.Abs(w.P[0][0] - w.P[w.P.Count - 1][0]) + Math.Abs(w.P[0][1] - w.P[w.P.Count - 1][1]) < 0.5) w.P.RemoveAt(w.P.Count - 1);
        // Cleaning can leave fewer than 3 points, and such a path is treated as open.
        if (w.P.Count < 3) w.Closed = false;
        // Face offsets along the left normal. just > 0 puts the wall right of the line (−t..0),
        // just < 0 left of it (0..t), and 0 centres it; t = 200 centred gives A0 = −100, A1 = 100.
        w.A0 = just > 0 ? -t : (just < 0 ? 0 : -t / 2.0); w.A1 = w.A0 + t;
        // R and L hold one mitred face point per path point, at offsets A0 and A1 respectively.
        for (int i = 0; i < w.P.Count; i++) { w.R.Add(OffAt(w.P, w.Closed, i, w.A0)); w.L.Add(OffAt(w.P, w.Closed, i, w.A1)); }
        return w;
    }
    /// <summary>
    /// Distance along the path to the start of segment i; the modulo covers the closing edge of a
    /// closed path.
    /// </summary>
    public static double SegStart(WallPath w, int i)
    {
        double s = 0;
        for (int k = 0; k < i; k++) s += Dir(w.P[k], w.P[(k + 1) % w.P.Count])[2];
        return s;
    }
    /// <summary>
    /// Passing Segs includes the closing edge, so a closed path's length is its full perimeter.
    /// </summary>
    public static double Length(WallPath w) { return SegStart(w, w.Segs); }
    /// <summary>
    /// Maps distance u along the path to a segment index and the distance into that segment. If u
    /// is past the end it lands on the last segment with local beyond its length. Returns −1 only
    /// when there are no segments.
    /// </summary>
    public static int SegAt(WallPath w, double u, out double local)
    {
        double s = 0; local = u;
        for (int i = 0; i < w.Segs; i++)
        {
            double L = Dir(w.P[i], w.P[(i + 1) % w.P.Count])[2];
            if (u <= s + L + 1e-6 || i == w.Segs - 1) { local = u - s; return i; }
            s += L;
        }
        return -1;
    }
    static double[] Face(WallPath w, int i, double u, bool left)      // mép mặt ngoài (trái) hay trong (phải) tại vị trí u TÍNH TỪ ĐẦU CẠNH i
    {
        int j = (i + 1) % w.P.Count; var d = Dir(w.P[i], w.P[j]);
        double a = left ? w.A1 : w.A0;
        // At segment ends the mitred corner point is used instead of the straight offset, so boxes
        // of adjoining segments meet at the same joint.
        if (u <= 1e-6) return (left ? w.L : w.R)[i];
        if (u >= d[2] - 1e-6) return (left ? w.L : w.R)[j];
        // Between the ends, the face is the segment point shifted perpendicular by the face offset
        // a.
        return new[] { w.P[i][0] + d[0] * u - d[1] * a, w.P[i][1] + d[1] * u + d[0] * a };
    }
    /// <summary>
    /// Returns the point on the wall's centre line at distance u, and the segment angle in radians.
    /// Openings are centred in the wall's thickness this way, not on the drawn line.
    /// </summary>
    public static double[] AxisAt(WallPath w, double u, out double ang)
    {
        double lo; int i = SegAt(w, u, out lo);
        if (i < 0) { ang = 0; return new double[2]; }
        double[] d = Dir(w.P[i], w.P[(i + 1) % w.P.Count]);
        ang = Math.Atan2(d[1], d[0]);
        // The centre offset is the mean of both faces: with just > 0 and t = 200, a = −100, so the
        // point sits 100 to the right of the drawn line. local is clamped onto the segment.
        double a = (w.A0 + w.A1) / 2; lo = Math.Max(0, Math.Min(d[2], lo));
        return new[] { w.P[i][0] + d[0] * lo - d[1] * a, w.P[i][1] + d[1] * lo + d[0] * a };
    }
    public static double Project(WallPath w, double x, double y, out double dist)    // điểm gần nhất của (x,y) trên đường tường: trả vị trí u tính từ đầu đường, dist = khoảng cách
    {
        double bd = double.MaxValue, best = 0, cum = 0;
        for (int i = 0; i < w.Segs; i++)
        {
            var a = w.P[i]; var b = w.P[(i + 1) % w.P.Count]; var d = Dir(a, b);
            // The projection parameter is clamped to the segment, so points beyond an end measure
            // to that end.
            double t = Math.Max(0, Math.Min(d[2], (x - a[0]) * d[0] + (y - a[1]) * d[1]));
            double px = a[0] + d[0] * t, py = a[1] + d[1] * t, dd = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            // The strict comparison keeps the earlier segment on ties. A path with no segments
            // returns 0 with dist = double.MaxValue.
            if (dd < bd) { bd = dd; best = cum + t; }
            cum += d[2];
        }
        dist = bd; return best;
    }

    // ===== Diện tích + khóa tường kín =====
    public static WallPath WallOf(PgFree e, PgElem wl) { return Path(wl.Pts, TOf(e, wl), wl.Just, wl.Closed); }

    /// <summary>
    /// True when floor k has at least one wall flagged closed with 3 or more points. Path may still
    /// open such a wall if cleaning leaves fewer than 3 points.
    /// </summary>
    public static bool HasEnclosure(PgFree e, int k)
    {
        return e != null && k >= 0 && k < e.Floors.Count && e.Floors[k].Elems != null
            && e.Floors[k].Elems.Any(q => q.Kind == "WALL" && q.Closed && q.Pts.Count >= 3);
    }
    /// <summary>Vùng mái từ các tường kín: lấy mặt tường bao có diện tích lớn hơn, chia thành các HCN (không mép hiên);
    /// đa giác không trực giao thì lấy hộp bao.</summary>
    public static System.Collections.Generic.List<double[]> RoofRects(PgFree e, int k)
    {
        // Output rectangles are [minX, minY, maxX, maxY].
        var r = new System.Collections.Generic.List<double[]>();
        if (!HasEnclosure(e, k)) return r;
        foreach (var wl in e.Floors[k].Elems.Where(q => q.Kind == "WALL" && q.Closed && q.Pts.Count >= 3))
        {
            var w = WallOf(e, wl);
            var r0 = w.R.Take(w.P.Count).ToList(); var l0 = w.L.Take(w.P.Count).ToList();
            // Đa giác = phía có diện tích lớn hơn; đa giác không trực giao thì lấy hộp bao
            var poly = Math.Abs(Area(r0)) >= Math.Abs(Area(l0)) ? r0 : l0;
            if (poly.Count < 3) continue;
            // The polygon counts as rectilinear only if every edge is within 1 unit of horizontal
            // or vertical.
            bool rect = true;
            for (int i = 0; i < poly.Count && rect; i++)
            {
                var a0 = poly[i]; var b0 = poly[(i + 1) % poly.Count];
                rect = Math.Abs(a0[0] - b0[0]) < 1 || Math.Abs(a0[1] - b0[1]) < 1;
            }
            // A non-rectilinear outline becomes its bounding box.
            if (!rect) { r.Add(new[] { poly.Min(p => p[0]), poly.Min(p => p[1]), poly.Max(p => p[0]), poly.Max(p => p[1]) }); continue; }
            // Splits the rectilinear polygon into vertical strips at each distinct x, rounded to
            // 0.1.
            var xs = poly.Select(p => Math.Round(p[0], 1)).Distinct().OrderBy(x => x).ToList();
            for (int s = 0; s + 1 < xs.Count; s++)
            {
                // Inside each strip, the horizontal edges that straddle the strip's mid-x give
                // crossing y values; sorted and paired even-odd, they give the covered intervals.
                // For an L with x at 0, 5000 and 8000, tall on the left (y 0..6000) and low on the
                // right (y 0..3000), the strips give [0,0,5000,6000] and [5000,0,8000,3000].
                double xm = (xs[s] + xs[s + 1]) / 2;
                var ys = new System.Collections.Generic.List<double>();
                for (int i = 0; i < poly.Count; i++)
                {
                    var a0 = poly[i]; var b0 = poly[(i + 1) % poly.Count];
                    if (Math.Abs(a0[1] - b0[1]) < 1 && (a0[0] - xm) * (b0[0] - xm) < 0) ys.Add((a0[1] + b0[1]) / 2);
                }
                ys.Sort();
                // Intervals of 1 unit or less are skipped as slivers.
                for (int i = 0; i + 1 < ys.Count; i += 2)
                    if (ys[i + 1] - ys[i] > 1) r.Add(new[] { xs[s], ys[i], xs[s + 1], ys[i + 1] });
            }
        }
        return r;
    }

    // ===== Phần tử tự do → khối =====
    /// <summary>Khối theo tầng (tham số hoá). <paramref name="built"/> = tầng đã dựng để phòng khớp tường thật thay vì tự suy.</summary>
    public static ElemOut Build(PgFree e, int k) { return Build(e, k, null); }
    /// <summary>
    /// built, when given, supplies the obstacles for room detection; otherwise rooms use only this
    /// floor's elements.
    /// </summary>
    public static ElemOut Build(PgFree e, int k, PgFloor built)
    {
        var o = new ElemOut();
        // An empty ElemOut comes back for a null layout, an out-of-range floor or a floor with no
        // element list.
        if (e == null || k < 0 || k >= e.Floors.Count || e.Floors[k].Elems == null) return o;
        double fh = PlanGen.FreeFloorH(e, k);
        BuildList(e, e.Floors[k].Elems, fh, o, 0);
        // Rooms are built after all other elements, so RFLOOR solids follow the structural solids
        // in o.Solids.
        BuildRooms(e, e.Floors[k].Elems, fh, o, built);
        return o;
    }
    /// <summary>
    /// depth counts component nesting: 0 is the floor itself, and BuildComp raises it for each
    /// nested level.
    /// </summary>
    static void BuildList(PgFree e, List<PgElem> els, double fh, ElemOut o, int depth)
    {
        foreach (var el in els)
        {
            try
            {
                // DOOR, WIN, ROOM and FURN produce nothing here. Openings are emitted by their
                // host wall and rooms by BuildRooms.
                switch (el.Kind)
                {
                    case "WALL": BuildWall(e, el, els, fh, o); break;
                    case "COL": BuildCol(e, el, fh, o); break;
                    case "BEAM": BuildBeam(e, el, fh, o); break;
                    case "SLAB":
                        // A slab hangs down from its elevation: Z 3300 with thickness 100 spans
                        // 3200..3300.
                        if (el.Pts.Count >= 3) { double z = ZOf(el); o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "SLAB", Mat = MatOf(e, el), Z0 = z - TOf(e, el), Z1 = z, Ring = el.Pts.Select(p => new[] { p[0], p[1] }).ToList() }); }
                        break;
                    case "BLOCK":
                        // A block stands up from its elevation by its resolved height.
                        if (el.Pts.Count >= 3) { double z = ZOf(el); o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "BLOCK", Mat = MatOf(e, el), Z0 = z, Z1 = z + HOf(e, el, fh), Ring = el.Pts.Select(p => new[] { p[0], p[1] }).ToList() }); }
                        break;
                    case "RAIL": BuildRail(e, el, fh, o); break;
                    case "COMP": BuildComp(e, el, fh, o, depth); break;
                    case "ROOF":
                        // Roofs are only emitted at floor level; roofs inside components are
                        // ignored.
                        if (el.Pts.Count >= 3 && depth == 0)
                        {
                            // The roof ring is made counter-clockwise (positive area) so Outset
                            // pushes the eave outward.
                            var ring = el.Pts.Select(p => new[] { p[0], p[1] }).ToList(); if (Area(ring) < 0) ring.Reverse();
                            // Roof fields reuse generic slots. Leaves is the roof kind clamped to
                            // 1..4, Closed marks gable, W the pitch (0 unset), D the overhang (−1
                            // unset), Off the fall direction in degrees (90 gives FallX 0, FallY
                            // 1), and Z the eave height, or the floor height when 0 or less.
                            o.Roofs.Add(new ElemRoofOut { Id = el.Id, Kind = Math.Max(1, Math.Min(4, el.Leaves)),
                                Gable = el.Closed, Pitch = el.W > 0 ? el.W : 0, Over = el.D > 0 ? el.D : -1,
                                FallX = Math.Round(Math.Cos(el.Off * Math.PI / 180), 6), FallY = Math.Round(Math.Sin(el.Off * Math.PI / 180), 6),
                                Z = el.Z > 0 ? el.Z : fh, Poly = ring, Eave = Outset(ring, el.D > 0 ? el.D : RoofOverDef(el.Leaves)) });
                        }
                        break;
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// Emits the wall as box solids per segment with gaps for hosted openings, plus one ElemOpenOut
    /// per opening.
    /// </summary>
    static void BuildWall(PgFree e, PgElem wl, List<PgElem> all, double fh, ElemOut o)
    {
        // A wall needs at least two points to have a segment.
        if (wl.Pts.Count < 2) return;
        var w = WallOf(e, wl); if (w.Segs < 1) return;
        double z0 = ZOf(wl), z1 = z0 + HOf(e, wl, fh);            // cao độ tường + cao
        double t = TOf(e, wl); string mat = MatOf(e, wl);
        var holes = new List<double[]>();                          // khe của CỬA/SỔ đặt vào tường này: [su,eu,z0,z1]
        // Openings are found in the same list as the wall. For walls inside a component, BuildComp
        // has already remapped Host to the child's negative id.
        foreach (var h in all.Where(q => q.IsOpen && q.Host == wl.Id))
        {
            double wz = WOf(e, h), sill = SillOf(e, h), hh = HOf(e, h, fh);
            // Off is the opening's centre as a distance along the path. The gap spans Off ± W/2
            // and from sill to sill + height above the wall base: Off 2000, W 900, sill 0, H 2200
            // give [1550, 2450, 0, 2200].
            double x = h.Off; holes.Add(new[] { x - wz / 2, x + wz / 2, sill, sill + hh });
            // The opening is placed on the wall's centre line and takes that segment's angle.
            double ang; var c = AxisAt(w, x, out ang);
            string ok = OKindOf(e, h);
            // Into falls back to 1 when unset; WallT carries the wall thickness so Hit can size
            // the opening's pick box.
            var q = new PgOpen { Kind = ok, X = c[0], Y = c[1], AlongX = true, Width = wz, Height = hh, Sill = sill,
                Leaves = LeavesOf(e, h), Model = ModelOf(e, h), Into = h.Into == 0 ? 1 : h.Into, Hinge = h.Hinge, WallT = t };
            o.Opens.Add(new ElemOpenOut { Id = h.Id, Host = wl.Id, Q = q, Ang = ang });
        }
        double s = 0;                                              // quãng đã đi
        for (int i = 0; i < w.Segs; i++)
        {
            double L = Dir(w.P[i], w.P[(i + 1) % w.P.Count])[2];
            // Adds a prism between distances ua and ub on segment i and heights za..zb; pieces
            // under 1 unit long or tall are skipped, which drops empty below-sill parts.
            Action<double, double, double, double> box = (ua, ub, za, zb) =>
            {
                if (ub - ua < 1 || zb - za < 1) return;
                var ring = new List<double[]> { Face(w, i, ua, false), Face(w, i, ub, false), Face(w, i, ub, true), Face(w, i, ua, true) };
                o.Solids.Add(new ElemSolid { Id = wl.Id, Kind = "WALL", Mat = mat, Z0 = za, Z1 = zb, Ring = ring });
            };
            // Takes the gaps that overlap this segment by more than 1 unit, moves them into the
            // segment's own distances clamped to 0..L, and sorts them by start. A gap across a
            // corner cuts both segments.
            var cuts = holes.Where(q => q[1] > s + 1 && q[0] < s + L - 1).Select(q => new[] { Math.Max(0, q[0] - s), Math.Min(L, q[1] - s), q[2], q[3] }).OrderBy(q => q[0]).ToList();
            // c is the cursor up to which the segment is already covered.
            double c = 0;
            foreach (var a in cuts)
            {
                // Full-height wall from the cursor to the gap start; this is empty when gaps
                // overlap and the cursor is already past it.
                box(c, a[0], z0, z1);
                // Overlapping gaps start their partial pieces at the cursor so they do not overlap
                // earlier pieces.
                double m = Math.Max(c, a[0]);
                box(m, a[1], z0, Math.Min(z1, z0 + a[2]));        // phần tường dưới bậu
                box(m, a[1], Math.Max(z0, z0 + a[3]), z1);        // phần tường trên đỉnh khe
                c = Math.Max(c, a[1]);
            }
            // Closes the segment. With L = 5000, gap [1550, 2450, 0, 2200] and height 3000, the
            // pieces are 0–1550 full, 1550–2450 from 2200 to 3000 (the below-sill piece has zero
            // height), and 2450–5000 full.
            box(c, L, z0, z1);
            s += L;
        }
    }
    /// <summary>Vòng hình chữ nhật quay theo ang (độ).</summary>
    static List<double[]> RectRing(double cx, double cy, double w, double d, double angDeg)
    {
        // Corners are built counter-clockwise around the centre in local coordinates, then rotated
        // by the angle.
        double a = angDeg * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
        var r = new List<double[]>();
        foreach (var c in new[] { new[] { -w / 2, -d / 2 }, new[] { w / 2, -d / 2 }, new[] { w / 2, d / 2 }, new[] { -w / 2, d / 2 } })
            r.Add(new[] { cx + c[0] * ca - c[1] * sa, cy + c[0] * sa + c[1] * ca });
        return r;
    }
    /// <summary>
    /// n points counter-clockwise from angle 0, approximating a circle.
    /// </summary>
    public static List<double[]> Circle(double cx, double cy, double r, int n)
    {
        var p = new List<double[]>();
        for (int i = 0; i < n; i++) { double a = 2 * Math.PI * i / n; p.Add(new[] { cx + r * Math.Cos(a), cy + r * Math.Sin(a) }); }
        return p;
    }
    /// <summary>
    /// A column stands on its first point: round types give a 24-sided circle of diameter W,
    /// ignoring D, and others a W×D rectangle rotated by Ang.
    /// </summary>
    static void BuildCol(PgFree e, PgElem el, double fh, ElemOut o)
    {
        if (el.Pts.Count < 1) return;
        double z0 = ZOf(el), z1 = z0 + HOf(e, el, fh), w = WOf(e, el), d = DOf(e, el);
        var ring = RoundOf(e, el) ? Circle(el.Pts[0][0], el.Pts[0][1], w / 2, 24) : RectRing(el.Pts[0][0], el.Pts[0][1], w, d, el.Ang);
        o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "COL", Mat = MatOf(e, el), Z0 = z0, Z1 = z1, Ring = ring });
    }
    static void BuildBeam(PgFree e, PgElem el, double fh, ElemOut o)
    {
        if (el.Pts.Count < 2) return;
        // A beam's top is the floor height plus Z, so Z shifts it relative to the ceiling. It
        // hangs down by D: fh 3300, Z 0, D 300 spans 3000..3300.
        double w = WOf(e, el), d = DOf(e, el), top = fh + ZOf(el);
        // The beam plan uses a centred path of width W, one quad per segment from the mitred
        // corners.
        var bp = Path(el.Pts, w, 0, el.Closed);
        for (int i = 0; i < bp.Segs; i++)
        {
            int j = (i + 1) % bp.P.Count;
            o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "BEAM", Mat = MatOf(e, el), Z0 = top - d, Z1 = top,
                Ring = new List<double[]> { bp.R[i], bp.R[j], bp.L[j], bp.L[i] } });
        }
    }
    static void BuildRail(PgFree e, PgElem el, double fh, ElemOut o)
    {
        if (el.Pts.Count < 2) return;
        string style = StyleOf(e, el); double z0 = ZOf(el), z1 = z0 + HOf(e, el, fh);
        if (style == "xay")   // lan can xây – theo trục với độ dày của nó
        {
            // Masonry rails use their resolved thickness only above 60; since an unset rail
            // thickness resolves to 60, that case builds at 110.
            var bp = Path(el.Pts, TOf(e, el) > 60 ? TOf(e, el) : 110.0, 0, el.Closed);
            for (int i = 0; i < bp.Segs; i++)
            {
                int j = (i + 1) % bp.P.Count;
                o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "RAIL", Mat = MatOf(e, el), Z0 = z0, Z1 = z1,
                    Ring = new List<double[]> { bp.R[i], bp.R[j], bp.L[j], bp.L[i] } });
            }
            return;
        }
        // Other styles are not solids but a polyline with nominal thickness 60, rendered and
        // picked separately.
        var rr = new ElemRailOut { Id = el.Id, Style = style, Mat = MatOf(e, el), Z0 = z0, Z1 = z1, T = 60 };
        foreach (var q in el.Pts) rr.Pts.Add(new[] { q[0], q[1] });
        if (el.Closed && el.Pts.Count > 2) rr.Pts.Add(new[] { el.Pts[0][0], el.Pts[0][1] });   // đóng vòng quanh ban công
        o.Rails.Add(rr);
    }
    /// <summary>Cấu kiện lồng: các phần tử bên trong quay theo ang/co giãn – cửa nằm trên tường con (host lồng).</summary>
    static void BuildComp(PgFree e, PgElem el, double fh, ElemOut o, int depth)
    {
        var c = ElemLib.Comp(e, el.Comp);
        // A component with no library entry or no insertion point builds nothing. Components found
        // at depth 4 or deeper also build nothing, which bounds the recursion even when a
        // component contains itself.
        if (c == null || el.Pts.Count < 1 || depth > 3) return;
        double cx = el.Pts[0][0], cy = el.Pts[0][1], a = el.Ang * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
        // Zero or negative scale factors mean 1.
        double sx = el.SX <= 0 ? 1 : el.SX, sy = el.SY <= 0 ? 1 : el.SY, sz = el.SZ <= 0 ? 1 : el.SZ;
        // Local point to plan point: scale, rotate by Ang, then translate to the insertion point;
        // with Ang 90 and scale 1, local (1000, 0) maps to (cx, cy + 1000).
        Func<double[], double[]> tx = q => { double x = q[0] * sx, y = q[1] * sy; return new[] { cx + x * ca - y * sa, cy + x * sa + y * ca }; };
        double z0 = ZOf(el);   // cao độ của cấu kiện
        // A component with a model file is also output as a placed model, in addition to any child
        // geometry built below.
        if (!string.IsNullOrEmpty(c.Glb)) o.Comps.Add(new ElemCompOut { Id = el.Id, C = c, X = cx, Y = cy, Z = z0, Ang = el.Ang, SX = sx, SY = sy, SZ = sz });
        if (c.Elems == null || c.Elems.Count == 0) return;
        var lst = new List<PgElem>();
        for (int i = 0; i < c.Elems.Count; i++)
        {
            var src = c.Elems[i];
            var p = src.Clone();
            p.Pts = src.Pts.Select(tx).ToList();
            p.Ang = src.Ang + el.Ang;
            // Child elevations are scaled vertically and raised by the component's own elevation.
            p.Z = ZOf(src) * sz + z0;
            // A child without its own height first gets its resolved default height, using this
            // floor's height, so vertical scaling still applies. Components, slabs, beams and
            // openings are left out of this, since their heights resolve differently.
            if (p.H > 0) p.H *= sz;
            else if (src.Kind != "COMP" && src.Kind != "SLAB" && src.Kind != "BEAM" && !src.IsOpen) p.H = HOf(e, src, fh) * sz;
            if (src.Kind == "COMP") { p.SX = src.SX * sx; p.SY = src.SY * sy; p.SZ = src.SZ * sz; }
            if (src.IsOpen) p.Off = src.Off * sx;                  // vị trí dọc trục tường theo tỉ lệ ngang
            // Children get ids −1, −2, … by index, so hosts can be relinked within this copy.
            p.Id = -(i + 1);
            lst.Add(p);
        }
        for (int i = 0; i < c.Elems.Count; i++)                    // cửa trong cấu kiện: host trỏ tới id âm của tường con
            if (c.Elems[i].IsOpen) { int hi = c.Elems.FindIndex(q => q.Id == c.Elems[i].Host); lst[i].Host = hi >= 0 ? -(hi + 1) : 0; }
        // Children build into a separate ElemOut so their results can be relabelled before
        // merging.
        var sub = new ElemOut(); BuildList(e, lst, fh, sub, depth + 1);
        foreach (var s in sub.Solids) { s.Id = el.Id; o.Solids.Add(s); }       // gom vào ID cấu kiện cha (pick/CRUD)
        foreach (var op in sub.Opens) { op.Id = el.Id; op.Host = el.Id; o.Opens.Add(op); }   // host dùng cho move/lọc 3D – vẫn cùng id cha
        foreach (var r in sub.Rails) { r.Id = el.Id; o.Rails.Add(r); }
        foreach (var co in sub.Comps) { co.Id = el.Id; o.Comps.Add(co); }
    }
    /// <summary>Điểm (x,y) nằm trong đa giác (quy tắc chẵn-lẻ).</summary>
    public static bool InPoly(List<double[]> r, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
            if ((r[i][1] > y) != (r[j][1] > y) && x < (r[j][0] - r[i][0]) * (y - r[i][1]) / (r[j][1] - r[i][1]) + r[i][0]) inside = !inside;
        return inside;
    }
    /// <summary>Khoảng cách từ (x,y) tới đoạn a-b.</summary>
    public static double SegDist(double[] a, double[] b, double x, double y)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
        // A zero-length segment measures to point a; otherwise the projection is clamped to the
        // segment.
        double t = l2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / l2));
        double px = a[0] + dx * t - x, py = a[1] + dy * t - y;
        return Math.Sqrt(px * px + py * py);
    }
    // ===== Phòng: lưới vật cản + loang tìm vùng =====
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>Lưới ô 25mm: tô tường/cột/lan can làm vật cản (chỉ xét các ô trong hộp bao của từng vật cản),
    /// tìm vùng phòng bằng loang từ điểm chọn.</summary>
    class RoomGrid
    {
        /// <summary>
        /// Cell size in plan units.
        /// </summary>
        const double C = 25;
        /// <summary>
        /// The grid origin is x0, y0, and solid is row-major with index j·nx + i.
        /// </summary>
        readonly double x0, y0; readonly int nx, ny; readonly bool[] solid;
        /// <summary>
        /// Obstacle polygons kept after rasterising, because Snap fits room corners back onto their
        /// edges.
        /// </summary>
        readonly List<List<double[]>> obs = new List<List<double[]>>();
        /// <summary>
        /// The default mode blocks with every wall, column and rail.
        /// </summary>
        public RoomGrid(PgFree e, List<PgElem> els, double fh, PgFloor built) : this(e, els, fh, built, false) { }
        public RoomGrid(PgFree e, List<PgElem> els, double fh, PgFloor built, bool wallsOnly)
        {
            if (built != null)    // tầng đã dựng = nguồn tường/cột đúng nhất (chế độ chỉ tường bỏ tường lùn)
            {
                // Built walls become axis-aligned boxes; only the walls-only mode skips the low
                // ones.
                foreach (var w in built.Walls.Where(q => !wallsOnly || !q.Low))
                    obs.Add(new List<double[]> { new[] { w.X0, w.Y0 }, new[] { w.X1, w.Y0 }, new[] { w.X1, w.Y1 }, new[] { w.X0, w.Y1 } });
                // Round built columns become 24-sided circles with diameter equal to their x span.
                foreach (var ca in built.Cols)
                    obs.Add(ca.Round ? Circle((ca.X0 + ca.X1) / 2, (ca.Y0 + ca.Y1) / 2, (ca.X1 - ca.X0) / 2, 24)
                        : new List<double[]> { new[] { ca.X0, ca.Y0 }, new[] { ca.X1, ca.Y0 }, new[] { ca.X1, ca.Y1 }, new[] { ca.X0, ca.Y1 } });
            }
            // Scratch output so BuildCol and BuildRail can supply column and rail shapes.
            var bo = new ElemOut();
            foreach (var el in els)
            {
                if (el.Kind == "WALL" && el.Pts.Count >= 2)
                {
                    if (wallsOnly && ElemGeo.HOf(e, el, fh) < 1500) continue;   // tường lùn không chặn
                    var w = ElemGeo.WallOf(e, el);
                    // One quad per wall segment, from the mitred face points.
                    for (int i = 0; i < w.Segs; i++) { int j = (i + 1) % w.P.Count; obs.Add(new List<double[]> { w.R[i], w.R[j], w.L[j], w.L[i] }); }
                }
                else if (el.Kind == "COL") ElemGeo.BuildCol(e, el, fh, bo);
                else if (el.Kind == "RAIL" && !wallsOnly) ElemGeo.BuildRail(e, el, fh, bo);
            }
            // These solids come from columns and masonry rails; other rails arrive in bo.Rails
            // below.
            foreach (var s in bo.Solids) if (s.Ring.Count >= 3) obs.Add(s.Ring);
            // Lan can cũng chặn (dải quanh đường vẽ)
            foreach (var rr in bo.Rails)
                for (int i = 0; i + 1 < rr.Pts.Count; i++)
                {
                    var a = rr.Pts[i]; var b = rr.Pts[i + 1];
                    double dx = b[0] - a[0], dy = b[1] - a[1], l = Math.Sqrt(dx * dx + dy * dy); if (l < 1) continue;
                    // Each rail segment becomes a band at least 60 wide (half-width max(30, T/2)).
                    double hw = Math.Max(30, rr.T / 2); double nx2 = -dy / l * hw, ny2 = dx / l * hw;
                    obs.Add(new List<double[]> { new[] { a[0] - nx2, a[1] - ny2 }, new[] { b[0] - nx2, b[1] - ny2 }, new[] { b[0] + nx2, b[1] + ny2 }, new[] { a[0] + nx2, a[1] + ny2 } });
                }
            // With no obstacles the grid has zero size, so Region and Outline return null.
            if (obs.Count == 0) { solid = new bool[0]; return; }
            double minx = obs.SelectMany(q => q).Min(q => q[0]), miny = obs.SelectMany(q => q).Min(q => q[1]);
            double maxx = obs.SelectMany(q => q).Max(q => q[0]), maxy = obs.SelectMany(q => q).Max(q => q[1]);
            // The grid extends 3 cells beyond the obstacles on every side, so its border ring is
            // always free space reachable from outside.
            x0 = minx - 3 * C; y0 = miny - 3 * C;
            // An obstacle extent of 0..10000 gives x0 = −75 and nx = ceil(10150 / 25) = 406.
            nx = (int)Math.Ceiling((maxx - x0 + 3 * C) / C); ny = (int)Math.Ceiling((maxy - y0 + 3 * C) / C);
            // More than 12 million cells leaves an empty grid instead of allocating it.
            if ((long)nx * ny > 12000000L) { nx = ny = 0; solid = new bool[0]; return; }
            solid = new bool[nx * ny];
            foreach (var o in obs)
            {
                // Each obstacle is tested only inside its bounding-box cells, and a cell is marked
                // solid when its centre lies in the polygon.
                int ax = Math.Max(0, (int)Math.Floor((o.Min(q => q[0]) - x0) / C)), bx = Math.Min(nx - 1, (int)Math.Floor((o.Max(q => q[0]) - x0) / C));
                int ay = Math.Max(0, (int)Math.Floor((o.Min(q => q[1]) - y0) / C)), by = Math.Min(ny - 1, (int)Math.Floor((o.Max(q => q[1]) - y0) / C));
                for (int j = ay; j <= by; j++) for (int i = ax; i <= bx; i++) if (!solid[j * nx + i] && ElemGeo.InPoly(o, x0 + (i + 0.5) * C, y0 + (j + 0.5) * C)) solid[j * nx + i] = true;
            }
        }
        /// <summary>Vùng kín chứa điểm (loang tới vật cản); null nếu lọt ra biên lưới hoặc điểm nằm trong vật cản.</summary>
        public List<double[]> Region(double x, double y)
        {
            if (nx == 0) return null;
            // Cell containing the picked point.
            int si = (int)Math.Floor((x - x0) / C), sj = (int)Math.Floor((y - y0) / C);
            // A seed on the border ring, outside the grid or inside an obstacle gives no room.
            if (si <= 0 || sj <= 0 || si >= nx - 1 || sj >= ny - 1 || solid[sj * nx + si]) return null;
            var reg = new bool[nx * ny];
            var q2 = new Queue<int>();
            // Four-neighbour flood fill through free cells.
            reg[sj * nx + si] = true; q2.Enqueue(sj * nx + si);
            while (q2.Count > 0)
            {
                int k = q2.Dequeue();
                int i = k % nx, j = k / nx;
                // Reaching the border means the fill escaped. Returning before expanding such a
                // cell keeps k ± 1 and k ± nx inside the array.
                if (i == 0 || j == 0 || i == nx - 1 || j == ny - 1) return null;   // lọt ra ngoài nhà
                foreach (int kk in new[] { k - 1, k + 1, k - nx, k + nx })
                    if (!solid[kk] && !reg[kk]) { reg[kk] = true; q2.Enqueue(kk); }
            }
            return Trace(reg);
        }
        /// <summary>Vùng không thuộc phía ngoài nhà (loang ngoài từ biên lưới) chứa điểm; null nếu điểm ở ngoài.</summary>
        public List<double[]> Outline(double x, double y)
        {
            if (nx == 0) return null;
            int si = (int)Math.Floor((x - x0) / C), sj = (int)Math.Floor((y - y0) / C);
            // Only the seed's position is checked here; a seed inside a wall is allowed, since the
            // outline includes wall thickness.
            if (si <= 0 || sj <= 0 || si >= nx - 1 || sj >= ny - 1) return null;
            var outer = new bool[nx * ny];
            var q2 = new Queue<int>();
            // The first fill starts from every border cell at once and marks all free space
            // connected to the outside.
            for (int i = 0; i < nx; i++) { outer[i] = true; q2.Enqueue(i); outer[(ny - 1) * nx + i] = true; q2.Enqueue((ny - 1) * nx + i); }
            for (int j = 1; j < ny - 1; j++) { outer[j * nx] = true; q2.Enqueue(j * nx); outer[j * nx + nx - 1] = true; q2.Enqueue(j * nx + nx - 1); }
            while (q2.Count > 0)
            {
                int k = q2.Dequeue();
                int i = k % nx, j = k / nx;
                // Neighbour steps are bounds-checked because this fill does start on the border.
                if (i > 0 && !solid[k - 1] && !outer[k - 1]) { outer[k - 1] = true; q2.Enqueue(k - 1); }
                if (i < nx - 1 && !solid[k + 1] && !outer[k + 1]) { outer[k + 1] = true; q2.Enqueue(k + 1); }
                if (j > 0 && !solid[k - nx] && !outer[k - nx]) { outer[k - nx] = true; q2.Enqueue(k - nx); }
                if (j < ny - 1 && !solid[k + nx] && !outer[k + nx]) { outer[k + nx] = true; q2.Enqueue(k + nx); }
            }
            // A seed reachable from outside lies outside the building.
            if (outer[sj * nx + si]) return null;
            var reg = new bool[nx * ny];
            // The second fill covers every cell that is not outside, wall cells included, so the
            // outline runs along the outer wall faces. Border cells are all outer, so this fill
            // never leaves the array.
            reg[sj * nx + si] = true; q2.Enqueue(sj * nx + si);
            while (q2.Count > 0)
            {
                int k = q2.Dequeue();
                foreach (int kk in new[] { k - 1, k + 1, k - nx, k + nx })
                    if (!outer[kk] && !reg[kk]) { reg[kk] = true; q2.Enqueue(kk); }
            }
            return Trace(reg);
        }
        /// <summary>
        /// Turns a filled cell set into its largest boundary polygon on the cell-corner lattice,
        /// then cleans and snaps it onto obstacle edges.
        /// </summary>
        List<double[]> Trace(bool[] fill)
        {
            // Mép vùng theo lưới, nối thành vòng; lấy vòng có diện tích lớn nhất
            var next = new Dictionary<long, List<long>>();
            // Corner (i, j) gets a key on a lattice one column wider than the cell grid.
            Func<int, int, long> key = (i, j) => (long)j * (nx + 1) + i;
            Action<long, long> add = (a, b) => { List<long> l; if (!next.TryGetValue(a, out l)) next[a] = l = new List<long>(); l.Add(b); };
            // Every side of a filled cell that faces an unfilled cell adds a directed edge with
            // the filled side on its left, so outer boundaries run counter-clockwise. Neighbour
            // reads assume no filled cell lies on the grid border, which Region and Outline both
            // ensure.
            for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
                {
                    if (!fill[j * nx + i]) continue;
                    if (!fill[(j - 1) * nx + i]) add(key(i, j), key(i + 1, j));
                    if (!fill[j * nx + i + 1]) add(key(i + 1, j), key(i + 1, j + 1));
                    if (!fill[(j + 1) * nx + i]) add(key(i + 1, j + 1), key(i, j + 1));
                    if (!fill[j * nx + i - 1]) add(key(i, j + 1), key(i, j));
                }
            List<double[]> best = null; double bestA = 0;
            while (next.Count > 0)
            {
                // Follows edges from any remaining corner until it returns to the start; every
                // edge taken is removed from the map.
                long start = next.Keys.First(), cur = start;
                var ring = new List<double[]>();
                // The step limit bounds the walk even if a chain never closes.
                for (int g = 0; g < 4000000; g++)
                {
                    ring.Add(new[] { x0 + (cur % (nx + 1)) * C, y0 + (cur / (nx + 1)) * C });
                    List<long> l; if (!next.TryGetValue(cur, out l)) break;
                    // The last outgoing edge is taken; a corner shared by two diagonally touching
                    // cells has two.
                    long nxt = l[l.Count - 1]; l.RemoveAt(l.Count - 1);
                    if (l.Count == 0) next.Remove(cur);
                    cur = nxt;
                    if (cur == start) break;
                }
                // Holes run clockwise and have negative area, so the largest positive ring, the
                // outer boundary, is kept.
                double ar = ElemGeo.Area(ring); if (ar > bestA) { bestA = ar; best = ring; }
            }
            if (best == null || best.Count < 4) return null;
            // Straight runs are merged, steps within 15 (under one cell) are removed, and corners
            // are pulled onto obstacle geometry.
            var sim = Snap(Simplify(Collinear(best), 15));
            // Snapping can create duplicate or straight-through vertices, so they are removed
            // again.
            var sub = Collinear(sim);
            if (sub.Count < 3) return null;
            // The result is returned counter-clockwise.
            if (ElemGeo.Area(sub) < 0) sub.Reverse();   // CCW (thuận chiều trục)
            return sub;
        }
        static List<double[]> Collinear(List<double[]> r)   // bỏ đỉnh trùng/thẳng hàng
        {
            var out2 = new List<double[]>();
            for (int i = 0; i < r.Count; i++)
            {
                var a = r[(i - 1 + r.Count) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                if (Math.Abs(b[0] - a[0]) + Math.Abs(b[1] - a[1]) < 0.5) continue;   // trùng
                // Vertex b is dropped when the turn a → b → c is nearly straight (normalised cross
                // < 1e-3) and continues forward. A spike that reverses direction has a negative
                // dot product and is kept. a is the original previous vertex, not the last kept
                // one.
                double cross = (b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]);
                double la = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
                double lb = Math.Sqrt((c[0] - b[0]) * (c[0] - b[0]) + (c[1] - b[1]) * (c[1] - b[1]));
                if (la > 0 && lb > 0 && Math.Abs(cross) / (la * lb) < 1e-3 && (b[0] - a[0]) * (c[0] - b[0]) + (b[1] - a[1]) * (c[1] - b[1]) > 0) continue;
                out2.Add(b);
            }
            return out2;
        }
        /// <summary>
        /// Douglas–Peucker for a closed ring: the ring is split at the vertex farthest (Manhattan)
        /// from vertex 0, each open chain is simplified, the second chain is closed back to vertex
        /// 0, and the two are rejoined.
        /// </summary>
        static List<double[]> Simplify(List<double[]> r, double tol)
        {
            // Rings under 5 vertices are returned unchanged.
            if (r.Count < 5) return r;
            int far = 0; double best = -1;
            for (int i = 1; i < r.Count; i++) { double d = Math.Abs(r[i][0] - r[0][0]) + Math.Abs(r[i][1] - r[0][1]); if (d > best) { best = d; far = i; } }
            var p = DP(r.GetRange(0, far + 1), tol);
            var q = DP(r.GetRange(far, r.Count - far).Concat(new[] { r[0] }).ToList(), tol);
            // Removes the shared split vertex from p, and the appended copy of vertex 0 from the
            // end of q.
            var outp = new List<double[]>(p); outp.RemoveAt(outp.Count - 1); outp.AddRange(q); outp.RemoveAt(outp.Count - 1); return outp;
        }
        static List<double[]> DP(List<double[]> pts, double tol)
        {
            // Chains of 2 or fewer points are copied as they are.
            if (pts.Count < 3) return new List<double[]>(pts);
            int far = -1; double mx = 0;
            var a0 = pts[0]; var b0 = pts[pts.Count - 1];
            for (int i = 1; i + 1 < pts.Count; i++) { double d = ElemGeo.SegDist(a0, b0, pts[i][0], pts[i][1]); if (d > mx) { mx = d; far = i; } }
            // If no inner point is farther than tol from the chord, only the endpoints remain;
            // otherwise the chain splits at the farthest point and both halves are simplified.
            if (mx <= tol) return new List<double[]> { a0, b0 };
            var l = DP(pts.GetRange(0, far + 1), tol); var rr = DP(pts.GetRange(far, pts.Count - far), tol);
            l.RemoveAt(l.Count - 1); l.AddRange(rr); return l;
        }
        List<double[]> Snap(List<double[]> r)       // đỉnh vùng → giao điểm hai cạnh vật cản gần nhất → đỉnh vật cản gần nhất → hình chiếu lên cạnh gần
        {
            // Search radius of 2.2 cells (55).
            double radius = C * 2.2; var outp = new List<double[]>();
            foreach (var q in r)
            {
                // Các cạnh vật cản lân cận
                var near = new List<double[]>();
                foreach (var o in obs) for (int k = 0; k < o.Count; k++)
                {
                    var a = o[k]; var b = o[(k + 1) % o.Count];
                    // Collects obstacle edges passing within the radius of this vertex.
                    if (ElemGeo.SegDist(a, b, q[0], q[1]) < radius) near.Add(new[] { a[0], a[1], b[0], b[1] });
                }
                // Edge-line crossings are accepted up to 1.5 × radius (82.5) away.
                double[] best = null; double bestD = radius * 1.5;
                for (int i = 0; i < near.Count; i++) for (int j = i + 1; j < near.Count; j++)
                {
                    var p = near[i]; var qq = near[j];
                    double dx = p[2] - p[0], dy = p[3] - p[1], dx2 = qq[2] - qq[0], dy2 = qq[3] - qq[1];
                    double l1 = Math.Sqrt(dx * dx + dy * dy), l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                    if (l1 < 1 || l2 < 1) continue;
                    double cross = dx * dy2 - dy * dx2;
                    // Near-parallel pairs (sine below 0.2, about 11.5°) are skipped because their
                    // crossing is unstable or far away.
                    if (Math.Abs(cross) / (l1 * l2) < 0.2) continue;
                    // Crossing parameter along the first edge's infinite line; the crossing may
                    // lie beyond either segment.
                    double t = ((qq[0] - p[0]) * dy2 - (qq[1] - p[1]) * dx2) / cross;
                    double ix = p[0] + t * dx, iy = p[1] + t * dy;
                    double dd = Math.Sqrt((ix - q[0]) * (ix - q[0]) + (iy - q[1]) * (iy - q[1]));
                    if (dd < bestD) { bestD = dd; best = new[] { ix, iy }; }
                }
                // Không có giao điểm → đỉnh vật cản gần nhất
                if (best == null)
                {
                    // Fallback: the nearest obstacle corner within the radius.
                    bestD = radius;
                    foreach (var o in obs) foreach (var v in o)
                    {
                        double dd = Math.Sqrt((v[0] - q[0]) * (v[0] - q[0]) + (v[1] - q[1]) * (v[1] - q[1]));
                        if (dd < bestD) { bestD = dd; best = v; }
                    }
                }
                // Không có đỉnh → hình chiếu lên cạnh lân cận
                if (best == null)
                {
                    // Last fallback: the nearest point on a nearby edge.
                    bestD = radius;
                    foreach (var ed in near)
                    {
                        double dx = ed[2] - ed[0], dy = ed[3] - ed[1], l2 = dx * dx + dy * dy; if (l2 < 1) continue;
                        double t = Math.Max(0, Math.Min(1, ((q[0] - ed[0]) * dx + (q[1] - ed[1]) * dy) / l2));
                        double xx = ed[0] + t * dx, yy = ed[1] + t * dy, dd = Math.Sqrt((xx - q[0]) * (xx - q[0]) + (yy - q[1]) * (yy - q[1]));
                        if (dd < bestD) { bestD = dd; best = new[] { xx, yy }; }
                    }
                }
                // A vertex with no candidate keeps its grid position.
                outp.Add(best != null ? new[] { best[0], best[1] } : q);
            }
            return outp;
        }
    }

    /// <summary>Đa giác mép phòng tại điểm chọn (chỉ tường cao chặn, phía ngoài nhà loang từ biên).</summary>
    public static List<double[]> OutlineAt(PgFree e, int k, double x, double y, PgFloor built)
    {
        if (e == null || k < 0 || k >= e.Floors.Count) return null;
        // Runs in walls-only mode, where low walls and rails do not block. A floor with no element
        // list counts as empty.
        return new RoomGrid(e, e.Floors[k].Elems ?? new List<PgElem>(), PlanGen.FreeFloorH(e, k), built, true).Outline(x, y);
    }
    /// <summary>
    /// Room polygon at a point using only this floor's elements.
    /// </summary>
    public static List<double[]> RoomAt(PgFree e, int k, double x, double y) { return RoomAt(e, k, x, y, null); }
    public static List<double[]> RoomAt(PgFree e, int k, double x, double y, PgFloor built)
    {
        if (e == null || k < 0 || k >= e.Floors.Count) return null;
        // The default grid mode: every wall, column and rail blocks.
        return new RoomGrid(e, e.Floors[k].Elems ?? new List<PgElem>(), PlanGen.FreeFloorH(e, k), built).Region(x, y);
    }
    /// <summary>Chọn phần tử tự do theo điểm: trả về phần tử của tầng <paramref name="k"/> hoặc null.</summary>
    public static PgElem Hit(PgFree e, int k, ElemOut g, double x, double y, double tol)
    {
        if (e == null || k < 0 || k >= e.Floors.Count) return null;
        var els = e.Floors[k].Elems; if (els == null || els.Count == 0) return null;
        // Linear id lookup into this floor's elements.
        Func<int, PgElem> byId = (int id) => els.FirstOrDefault(q => q.Id == id);
        // Cửa (theo khe hổng cắt – OBB đúng độ sâu tường)
        Func<bool, PgElem> opAt = (bool loose) =>
        {
            foreach (var q in g.Opens)
            {
                // Ang comes from Math.Atan2 in AxisAt, so it is already in radians.
                double c = Math.Cos(q.Ang), s = Math.Sin(q.Ang);
                double dx = x - q.Q.X, dy = y - q.Q.Y, lx = dx * c + dy * s, ly = -dx * s + dy * c;
                if (Math.Abs(lx) <= q.Q.Width / 2 + (loose ? tol : 0) && Math.Abs(ly) <= q.Q.WallT / 2 + tol + 60) { var o = byId(q.Id); if (o != null) return o; }
            }
            return null;
        };
        // A point inside an opening's gap wins over every solid, including its host wall.
        var opHit = opAt(false); if (opHit != null) return opHit;
        // Khối đặc theo thứ tự ưu tiên loại
        var ord = new[] { "COL", "COMP", "FURN", "WALL", "BEAM", "BLOCK", "RAIL", "SLAB" };
        foreach (var kind in ord)
        {
            PgElem best = null; double bestA = double.MaxValue;
            // BuildComp relabels child solids with the parent id, so in the COMP pass a solid of
            // any kind whose id belongs to a component counts.
            foreach (var s in g.Solids.Where(q => q.Kind == kind || (kind == "COMP" && byId(q.Id) != null && byId(q.Id).Kind == "COMP")))
            {
                // In every other pass, relabelled component solids are skipped, so component
                // children are never picked as walls or slabs.
                var o = byId(s.Id); if (o == null) continue; if (kind != "COMP" && o.Kind == "COMP") continue;
                bool inside = InPoly(s.Ring, x, y);
                // Being within tol of any edge of the ring counts as a hit.
                if (!inside) for (int i = 0; i < s.Ring.Count && !inside; i++) inside = SegDist(s.Ring[i], s.Ring[(i + 1) % s.Ring.Count], x, y) <= tol;
                if (!inside) continue;
                double a = Math.Abs(Area(s.Ring));
                if (a < bestA) { bestA = a; best = o; }
            }
            // RAIL: khoảng cách tới bất kỳ đoạn nào
            if (kind == "RAIL") foreach (var r in g.Rails)
                    for (int i = 0; i + 1 < r.Pts.Count; i++) if (SegDist(r.Pts[i], r.Pts[i + 1], x, y) <= tol + 40) { var o = byId(r.Id); if (o != null && o.Kind == "RAIL") return o; }
            // FURN: theo khung bao nội thất
            if (kind == "FURN") foreach (var el in els.Where(q => q.Kind == "FURN"))
                {
                    var fo = FurnFoot(el); if (fo != null && InPoly(fo, x, y)) { double a = Math.Abs(Area(fo)); if (a < bestA) { bestA = a; best = el; } }
                }
            // COMP: theo khung bao cấu kiện
            if (kind == "COMP") foreach (var el in els.Where(q => q.Kind == "COMP"))
                {
                    var fo = CompFoot(e, el); if (fo != null && InPoly(fo, x, y)) { double a = Math.Abs(Area(fo)); if (a < bestA) { bestA = a; best = el; } }
                }
            if (best != null) return best;
        }
        // Cửa: lần nới theo tol dọc bề rộng
        var lp = opAt(true); if (lp != null) return lp;
        // Mái: vùng hiên ngoài đa giác mái hoặc sát mép hiên
        foreach (var r in g.Roofs)
        {
            // A roof is picked in its overhang band (inside the eave, outside the roof polygon) or
            // within tol of the eave line; clicks inside the roof polygon itself fall through to
            // rooms.
            bool inE = InPoly(r.Eave, x, y) && !InPoly(r.Poly, x, y);
            for (int i = 0; !inE && i < r.Eave.Count; i++) inE = SegDist(r.Eave[i], r.Eave[(i + 1) % r.Eave.Count], x, y) <= tol;
            if (inE) { var o = byId(r.Id); if (o != null) return o; }
        }
        // Phòng
        foreach (var r in g.Rooms) if (r.Poly != null ? InPoly(r.Poly, x, y) : (Math.Abs(r.X - x) + Math.Abs(r.Y - y)) < 600) { var o = byId(r.Id); if (o != null) return o; }
        return null;
    }
    public static double Area(List<double[]> r)
    {
        double a = 0;
        // Shoelace sum: positive for counter-clockwise rings with y up.
        for (int i = 0; i < r.Count; i++) { var p = r[i]; var q = r[(i + 1) % r.Count]; a += p[0] * q[1] - q[0] * p[1]; }
        return a / 2;
    }
    /// <summary>Điểm bắt dính: [x, y, loại] – đỉnh phần tử, trung điểm cạnh và đỉnh các khối tường/cột/sàn/khối.</summary>
    public static List<double[]> SnapPoints(PgFree e, int k, ElemOut g)
    {
        var P = new List<double[]>();
        if (e == null || k < 0 || k >= e.Floors.Count) return P;
        // Openings and rooms give no points. Element vertices get type 2 for columns and
        // components, 0 otherwise, and each consecutive pair adds a midpoint of type 1.
        foreach (var el in e.Floors[k].Elems ?? new List<PgElem>())
            if (!el.IsOpen && el.Kind != "ROOM") for (int i = 0; i < el.Pts.Count; i++)
                { P.Add(new[] { el.Pts[i][0], el.Pts[i][1], (el.Kind == "COL" || el.Kind == "COMP") ? 2 : 0 });   // kind 2 = cột/cấu kiện
                  if (i + 1 < el.Pts.Count) P.Add(new[] { (el.Pts[i][0] + el.Pts[i + 1][0]) / 2, (el.Pts[i][1] + el.Pts[i + 1][1]) / 2, 1 }); }   // kind 1 = trung điểm cạnh
        foreach (var s in g.Solids.Where(q => q.Kind == "WALL" || q.Kind == "COL" || q.Kind == "SLAB" || q.Kind == "BLOCK"))
            foreach (var v in s.Ring) P.Add(new[] { v[0], v[1], 0 });                               // kind 0 = đỉnh thường
        return P;
    }
    /// <summary>Cạnh bắt dính: mọi cạnh khối đặc trừ dầm và sàn phòng.</summary>
    public static List<double[]> SnapEdges(ElemOut g)
    {
        var E = new List<double[]>();
        // Each edge is [ax, ay, bx, by], including the closing edge of every ring.
        foreach (var s in g.Solids.Where(q => q.Kind != "BEAM" && q.Kind != "RFLOOR"))
            for (int i = 0; i < s.Ring.Count; i++)
            { var a = s.Ring[i]; var b = s.Ring[(i + 1) % s.Ring.Count]; E.Add(new[] { a[0], a[1], b[0], b[1] }); }
        return E;
    }
    /// <summary>Khung bao nội thất: W×D quay theo Ang.</summary>
    public static List<double[]> FurnFoot(PgElem el)
    {
        if (el == null || el.Furn == null || el.Pts.Count < 1) return null;
        double a = el.Ang * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
        double cx = el.Pts[0][0], cy = el.Pts[0][1];
        // Furniture sizes are floored at 10 so a zero size still gives a pickable box.
        double hw = Math.Max(10, el.Furn.W) / 2, hd = Math.Max(10, el.Furn.D) / 2;
        return new[] { new[] { -hw, -hd }, new[] { hw, -hd }, new[] { hw, hd }, new[] { -hw, hd } }
            .Select(q => new[] { cx + q[0] * ca - q[1] * sa, cy + q[0] * sa + q[1] * ca }).ToList();
    }
    /// <summary>
    /// −90 gives 270 and 450 gives 90.
    /// </summary>
    public static int FurnRot(PgElem el) { return ((int)Math.Round(el.Ang) % 360 + 360) % 360; }   // góc 0-359
    /// <summary>Khung bao cấu kiện: W×D nhân SX/SY, quay theo Ang.</summary>
    public static List<double[]> CompFoot(PgFree e, PgElem el)
    {
        var c = ElemLib.Comp(e, el.Comp); if (c == null || el.Pts.Count < 1) return null;
        // Library sizes are floored at 100 before scaling, and zero or negative scales mean 1.
        double wd = Math.Max(100, c.W) * (el.SX <= 0 ? 1 : el.SX), dd = Math.Max(100, c.D) * (el.SY <= 0 ? 1 : el.SY);
        return RectRing(el.Pts[0][0], el.Pts[0][1], wd, dd, el.Ang);
    }
    static void BuildRooms(PgFree e, List<PgElem> els, double fh, ElemOut o, PgFloor built)
    {
        // Rooms need a seed point; one grid is shared by all rooms on the floor.
        var rs = els.Where(q => q.Kind == "ROOM" && q.Pts.Count >= 1).ToList();
        if (rs.Count == 0) return;
        var rg = new RoomGrid(e, els, fh, built);
        foreach (var rm in rs)
        {
            double x = rm.Pts[0][0], y = rm.Pts[0][1];
            var poly = rg.Region(x, y);
            // Rooms without an OKind get "KHACH". A room whose flood fails keeps a null polygon
            // and area 0 but is still listed, so Hit can pick it near its seed.
            o.Rooms.Add(new ElemRoomOut { Id = rm.Id, Kind = string.IsNullOrEmpty(rm.OKind) ? "KHACH" : rm.OKind,
                Name = Title(e, rm), Poly = poly, Area = poly != null ? Math.Abs(Area(poly)) : 0, X = x, Y = y });
            if (poly != null && rm.Closed)     // sàn trong nhà (chỉ phòng kín)
                o.Solids.Add(new ElemSolid { Id = rm.Id, Kind = "RFLOOR", Mat = MatOf(e, rm), Z0 = -TOf(e, rm), Z1 = 0, Ring = poly });
        }
    }
}
}

/// <summary>Đường tường: các điểm P, mép phải R / trái L (góc vát), độ lệch hai mặt A0 / A1 so với
/// đường vẽ; Segs là số cạnh (kín thì thêm cạnh khép).</summary>
public class WallPath
{
    /// <summary>
    /// P holds the cleaned path points, and R and L hold one mitred face point per entry of P.
    /// </summary>
    public List<double[]> P = new(), R = new(), L = new();
    public bool Closed;
    public double A0, A1;
    public int Segs => Closed ? P.Count : Math.Max(0, P.Count - 1);
}

/// <summary>Khối của một tầng phần tử tự do: khối đặc, cửa trên tường, lan can, cấu kiện có mô hình,
/// mái, phòng.</summary>
public class ElemOut
{
    public List<ElemSolid> Solids = new();
    public List<ElemOpenOut> Opens = new();
    public List<ElemRailOut> Rails = new();
    public List<ElemCompOut> Comps = new();
    public List<ElemRoofOut> Roofs = new();
    public List<ElemRoomOut> Rooms = new();
}
/// <summary>Khối lăng trụ đứng: vành Ring (có thể có lỗ) từ Z0 tới Z1.</summary>
public class ElemSolid
{
    public int Id; public string Kind, Mat; public double Z0, Z1;
    public List<double[]> Ring;
    public List<List<double[]>> Holes = new();
}
/// <summary>
/// Ang is the host segment's angle in radians; Host is the wall id, or the parent component id for
/// openings built inside a component.
/// </summary>
public class ElemOpenOut { public int Id, Host; public PgOpen Q; public double Ang; }
/// <summary>
/// For closed rails Pts repeats the first point at the end; T is the nominal thickness used for
/// picking bands.
/// </summary>
public class ElemRailOut { public int Id; public string Style, Mat; public double Z0, Z1, T; public List<double[]> Pts = new(); }
public class ElemCompOut { public int Id; public PgComp C; public double X, Y, Z, Ang, SX, SY, SZ; }
/// <summary>
/// Kind is 1..4; Pitch 0 and Over −1 mean unset; FallX/FallY is a unit vector; Poly is
/// counter-clockwise and Eave is Poly pushed out by the overhang.
/// </summary>
public class ElemRoofOut { public int Id, Kind; public bool Gable; public double Pitch, Over, FallX, FallY, Z; public List<double[]> Poly, Eave; }
/// <summary>
/// Area is the absolute polygon area, 0 when no polygon was found.
/// </summary>
public class ElemRoomOut { public int Id; public string Kind, Name; public double X, Y, Area; public List<double[]> Poly; }

/// <summary>Tra thư viện của file bố trí theo mã: loại phần tử, cấu kiện, vật liệu; không có thì null.</summary>
public static class ElemLib
{
    /// <summary>
    /// An empty id, a null layout or a missing library gives null; with duplicate ids the first
    /// entry wins.
    /// </summary>
    public static PgEType Type(PgFree e, string id) => string.IsNullOrEmpty(id) ? null : e?.Lib?.Types.FirstOrDefault(t => t.Id == id);
    public static PgComp Comp(PgFree e, string id) => string.IsNullOrEmpty(id) ? null : e?.Lib?.Comps.FirstOrDefault(c => c.Id == id);
    public static PgMat Mat(PgFree e, string id) => string.IsNullOrEmpty(id) ? null : e?.Lib?.Mats.FirstOrDefault(m => m.Id == id);
}
