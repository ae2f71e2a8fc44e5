/*
 * Builds a roof model from a wall outline and draws it in elevation and section views. Build
 * cleans the outline so it runs counterclockwise and moves it so its first vertex is the origin.
 * It offsets the outline by the overhang to get the eave and flags gable edges. It then splits the
 * eave into convex blocks and gives every non-gable block edge a sloped plane. Each plane is
 * clipped to where it is lowest in its own block and stripped of the area hidden under other
 * blocks' roofs. The surviving pieces are grouped into faces, roof lines are classified and gable
 * walls are built, and Shift moves the result back to the input coordinates. Footprint and
 * UnionRects turn rectangles into outlines, and Elevation and Section project a finished RoofOut.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public static class RoofGeo
{
    /// <summary>
    /// Tolerance for near-collinear tests on cross products of unit vectors and for segment
    /// parameters near 0 or 1.
    /// </summary>
    const double Eps = 1e-6;

    /// <summary>Tên hiển thị của kiểu mái.</summary>
    public static string KindName(int k) => k == 4 ? "Mái một phía" : k == 3 ? "Mái Mansard" : k == 1 ? "Mái Nhật" : "Mái Thái";

    // ---------------- hình học dựng mặt mái ----------------

    public static double Area(List<RP> p)
    {
        // Shoelace sum, so the result is signed: positive for counterclockwise order with y up.
        // Example: (0,0),(1,0),(1,1),(0,1) gives cross terms 0,1,1,0, so 2/2 = 1.
        double s = 0;
        for (int i = 0; i < p.Count; i++) { var q = p[(i+1)%p.Count]; s += p[i].X*q.Y - q.X*p[i].Y; }
        return s / 2;
    }

    public static RP Centroid(List<RP> p)
    {
        // Standard polygon centroid: each edge's cross term weights the sum of its endpoints, and
        // the totals are divided by 3·(twice the area).
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var q = p[(i+1)%p.Count];
            double c = p[i].X*q.Y - q.X*p[i].Y;
            a += c; cx += (p[i].X + q.X) * c; cy += (p[i].Y + q.Y) * c;
        }
        // A near-zero signed area would make the division blow up, so degenerate or collinear
        // input falls back to the plain vertex average.
        return Math.Abs(a) < 1e-9 ? new RP(p.Average(v=>v.X), p.Average(v=>v.Y)) : new RP(cx/(3*a), cy/(3*a));
    }

    /// <summary>Điểm nằm trong đa giác (đếm giao cắt). Điểm cách biên không quá tol cũng tính là trong.</summary>
    public static bool Inside(List<RP> poly, RP p, double tol)
    {
        // Boundary test first, so points on an edge count as inside. With tol 0 only points lying
        // exactly on an edge pass here.
        for (int i = 0; i < poly.Count; i++) if (SegDist(p, poly[i], poly[(i+1)%poly.Count]) <= tol) return true;
        bool inside = false;                                  // crossings
        // Even-odd ray cast toward +x. The straddle check before the division guarantees the two Y
        // values differ, so the denominator is never zero.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }

    public static double SegDist(RP p, RP a, RP b)
    { var ab = b - a; double L2 = ab.Dot(ab); if (L2 < 1e-12) return p.Dist(a);
      // Projects p onto ab and clamps to the segment. Example: p=(5,5), a=(0,0), b=(10,0) gives
      // t=0.5, foot (5,0), distance 5.
      double t = Math.Max(0, Math.Min(1, (p - a).Dot(ab) / L2)); return p.Dist(a + ab * t); }

    public static List<RP> Clean(List<RP> pts)
    {
        var o = new List<RP>();
        // Drops points within 0.5 of the previous kept point. The next line also drops a closing
        // point that repeats the first.
        foreach (var p in pts) if (o.Count == 0 || o[^1].Dist(p) > 0.5) o.Add(p);
        if (o.Count > 1 && o[0].Dist(o[^1]) <= 0.5) o.RemoveAt(o.Count - 1);
        bool changed = true;
        // Removes straight-through middle vertices one at a time and rescans after each removal. A
        // vertex where the path reverses (dot ≤ 0) is kept. The loop never goes below 3 vertices.
        while (changed && o.Count > 3)
        {
            changed = false;
            for (int i = 0; i < o.Count; i++)
            {
                var a = o[(i + o.Count - 1) % o.Count]; var b = o[i]; var c = o[(i + 1) % o.Count];
                var fwd = (b - a).Unit; var nxt = (c - b).Unit;
                if (Math.Abs(fwd.Cross(nxt)) < Eps && (b - a).Dot(c - b) > 0) { o.RemoveAt(i); changed = true; break; }
            }
        }
        // Forces counterclockwise order. AutoGables, Convex, PolyHalves and the outward normals in
        // Build and Lines all rely on this winding.
        if (Area(o) < 0) o.Reverse();
        return o;
    }

    static bool Orthogonal(List<RP> p)
    {
        for (int i = 0; i < p.Count; i++)
        { var d = p[(i+1)%p.Count] - p[i]; if (Math.Abs(d.X) > 0.5 && Math.Abs(d.Y) > 0.5) return false; }
        return true;
    }

    static bool Convex(List<RP> p)
    {
        for (int i = 0; i < p.Count; i++)
        { var a = p[(i+p.Count-1)%p.Count]; var b = p[i]; var c = p[(i+1)%p.Count]; if ((b-a).Cross(c-b) < -Eps) return false; }
        return true;
    }

    // ---------------- chia khối, cắt và trừ đa giác ----------------

    // Dịch đường bao ra ngoài d; đỉnh mới là giao của hai cạnh kề đã dịch.
    public static List<RP> Offset(List<RP> p, double d)
    {
        // Keeps one output vertex per input vertex, so eave edge i stays paired with wall edge i.
        // Build relies on this when it looks up gable flags by eave edge index.
        int n = p.Count; var o = new List<RP>();
        for (int i = 0; i < n; i++)
        {
            var a = p[(i+n-1)%n]; var b = p[i]; var c = p[(i+1)%n];
            // Each adjacent edge is shifted by d opposite to its Left vector. For the
            // counterclockwise outlines used here, this is the outward side named in the method's
            // comment.
            var n1 = (b-a).Unit.Left * -d;
            var n2 = (c-b).Unit.Left * -d;
            // Collinear neighbours make the shifted lines parallel, so LineX fails. The vertex is
            // then simply moved along the second edge's offset.
            if (!LineX(a+n1, b+n1, b+n2, c+n2, out var q)) q = b + n2;
            o.Add(q);
        }
        return o;
    }

    public static bool LineX(RP a, RP b, RP c, RP d, out RP x)
    {
        var r = b - a; var s = d - c; double den = r.Cross(s); x = a;
        // The parallel test is scaled by both lengths, so it compares the sine of the angle, not
        // the raw cross product. On failure x stays at a.
        if (Math.Abs(den) < 1e-9 * r.Len * s.Len) return false;
        // Solves a + r·t on line cd. Example: a=(0,0), b=(2,0), c=(1,-1), d=(1,1) gives den=4,
        // (c−a)×s=2, t=0.5, so x=(1,0).
        x = a + r * ((c - a).Cross(s) / den); return true;
    }

    // Giữ phần đa giác nằm trong nửa mặt phẳng a·x + b·y + c >= 0
    static List<RP> Clip(List<RP> poly, double a, double b, double c)
    {
        // One pass of Sutherland–Hodgman against a single half-plane. Points with f exactly 0
        // count as kept.
        var o = new List<RP>(); int n = poly.Count; if (n == 0) return o;
        for (int i = 0; i < n; i++)
        {
            var p = poly[i]; var q = poly[(i+1)%n];
            double fp = a*p.X + b*p.Y + c, fq = a*q.X + b*q.Y + c;
            if (fp >= 0) o.Add(p);
            // An edge that crosses the boundary gets the point where f reaches 0 by linear
            // interpolation. Example: fp=2, fq=−2 gives t=0.5, the midpoint.
            if ((fp >= 0) != (fq >= 0)) { double t = fp / (fp - fq); o.Add(p + (q - p) * t); }
        }
        // Clipping can emit a vertex twice when it lies on the boundary, so near-duplicates are
        // merged.
        return Dedup(o);
    }

    static List<RP> Dedup(List<RP> o)
    {
        var r = new List<RP>();
        // The tolerance of 1e-3 is far tighter than Clean's 0.5, so clip results keep their fine
        // detail.
        foreach (var p in o) { if (r.Count == 0 || r[^1].Dist(p) > 1e-3) r.Add(p); }
        if (r.Count > 1 && r[0].Dist(r[^1]) <= 1e-3) r.RemoveAt(r.Count - 1);
        return r;
    }

    /// <summary>
    /// Half-plane A·x + B·y + C ≥ 0. It is used both for block edges and for differences between
    /// two roof planes.
    /// </summary>
    struct Half {
        public double A, B, C;
        public Half(double a, double b, double c) => (A, B, C) = (a, b, c);
    }

    static List<Half> PolyHalves(List<RP> poly)
    {
        var r = new List<Half>();
        // n is the edge's Left vector and C = −n·p, so the value is zero on the edge line and
        // grows toward the Left side.
        for (int i = 0; i < poly.Count; i++) { var p = poly[i]; var n = (poly[(i+1)%poly.Count]-p).Unit.Left; r.Add(new Half(n.X, n.Y, -n.Dot(p))); }
        return r;
    }

    // A - C: các miếng của A nằm ngoài khối lồi C (giao các nửa mặt phẳng). Bỏ miếng diện tích <= 50.
    static List<List<RP>> Subtract(List<RP> A, List<Half> C)
    {
        // cur is the part of A still inside every half seen so far. Each step splits off the part
        // on the negative side, which lies outside C.
        var outs = new List<List<RP>>(); var cur = A;
        foreach (var h in C)
        {
            // A slice outside the current half is outside C and is kept, unless it is a sliver of
            // area 50 or less.
            var s = Clip(cur, -h.A, -h.B, -h.C); if (s.Count >= 3 && Math.Abs(Area(s)) > 50) outs.Add(s);
            // Once the remainder vanishes, nothing more can be split off. A remainder that
            // survives every half lies inside C and is discarded.
            cur = Clip(cur, h.A, h.B, h.C); if (cur.Count < 3 || Math.Abs(Area(cur)) <= 50) break;
        }
        return outs;
    }

    /// <summary>
    /// Hợp các hình chữ nhật thành đường bao; cạnh gần nhau hơn d được kéo khớp
    /// và khe hẹp hơn d giữa các hình được lấp.
    /// </summary>
    public static List<List<RP>> Footprint(List<double[]> rects, double d)
    {
        // With no distance, or no rectangles, the rectangles are simply unioned without snapping
        // or gap filling.
        if (d <= 0 || rects.Count == 0) return UnionRects(rects);
        // Normalises every rectangle to [minX, minY, maxX, maxY], whichever corners were given.
        rects = rects.Select(r => new[]{Math.Min(r[0],r[2]),Math.Min(r[1],r[3]),Math.Max(r[0],r[2]),Math.Max(r[1],r[3])}).ToList();
        var vx = rects.SelectMany(r => new[]{r[0], r[2]}).ToList();
        var vy = rects.SelectMany(r => new[]{r[1], r[3]}).ToList();
        // Each side moves outward to the farthest edge coordinate of any rectangle lying more than
        // 1 but less than d beyond it. Example: left x=1000, d=200, another edge at 900 means 900
        // < 999 and 900 > 800, so left becomes 900.
        rects = rects.Select(r => new[]{ vx.Where(v=>v<r[0]-1 && v>r[0]-d).DefaultIfEmpty(r[0]).Min(), vy.Where(v=>v<r[1]-1 && v>r[1]-d).DefaultIfEmpty(r[1]).Min(),
                                         vx.Where(v=>v>r[2]+1 && v<r[2]+d).DefaultIfEmpty(r[2]).Max(), vy.Where(v=>v>r[3]+1 && v<r[3]+d).DefaultIfEmpty(r[3]).Max() }).ToList();
        // Grows every rectangle by d on all sides. This is the dilation half of a morphological
        // closing.
        var b = rects.Select(r => new[]{Math.Min(r[0],r[2])-d,Math.Min(r[1],r[3])-d,Math.Max(r[0],r[2])+d,Math.Max(r[1],r[3])+d}).ToList();
        // The grid box gets another d of margin, so the outermost ring of cells is always empty
        // and becomes a hole.
        double bx0=b.Min(r=>r[0])-d, by0=b.Min(r=>r[1])-d, bx1=b.Max(r=>r[2])+d, by1=b.Max(r=>r[3])+d;
        // Strict inequalities: a point on a rectangle's border is not inside it.
        Func<List<double[]>,double,double,bool> inr = (L,x,y) => L.Any(r=>(x>r[0]&&x<r[2]&&y>r[1]&&y<r[3]));
        // Coordinates are rounded to 0.1 before deduplication, so values that differ only by float
        // noise share one grid line.
        Func<IEnumerable<double>,List<double>> coord = v => v.Select(q=>Math.Round(q,1)).Distinct().OrderBy(q=>q).ToList();
        var bxs = coord(b.SelectMany(r=>new[]{r[0],r[2]}).Concat(new[]{bx0,bx1}));
        var bys = coord(b.SelectMany(r=>new[]{r[1],r[3]}).Concat(new[]{by0,by1}));
        var holes = new List<double[]>();
        // Every grid cell not covered by a grown rectangle is a hole, and each hole is grown by d.
        // Growing the empty space erodes the grown shape back, so gaps the dilation closed stay
        // filled while outer edges return to place.
        for (int i=0;i+1<bxs.Count;i++) for (int j=0;j+1<bys.Count;j++)
            if (!inr(b,(bxs[i]+bxs[i+1])/2,(bys[j]+bys[j+1])/2)) holes.Add(new[]{bxs[i]-d,bys[j]-d,bxs[i+1]+d,bys[j+1]+d});
        // A second grid includes the hole borders, clamped to the margin box, so cell edges fall
        // exactly on the eroded outline.
        var xs = coord(b.SelectMany(r=>new[]{r[0],r[2]}).Concat(holes.SelectMany(r=>new[]{r[0],r[2]})).Where(q=>q>=bx0&&q<=bx1));
        var ys = coord(b.SelectMany(r=>new[]{r[1],r[3]}).Concat(holes.SelectMany(r=>new[]{r[1],r[3]})).Where(q=>q>=by0&&q<=by1));
        var snapped = new List<double[]>();
        for (int i=0;i+1<xs.Count;i++) for (int j=0;j+1<ys.Count;j++)
        { double cx=(xs[i]+xs[i+1])/2, cy=(ys[j]+ys[j+1])/2;
          // A cell is kept when it lies inside the dilated shape and outside every grown hole.
          if (inr(b,cx,cy) && !inr(holes,cx,cy)) snapped.Add(new[]{xs[i],ys[j],xs[i+1],ys[j+1]}); }
        // If erosion removed everything, the snapped rectangles are unioned instead.
        return snapped.Count > 0 ? UnionRects(snapped) : UnionRects(rects);
    }

    public static List<List<RP>> UnionRects(List<double[]> rects)
    {
        var outs = new List<List<RP>>(); if (rects.Count == 0) return outs;
        // Grid lines come from rounded edge coordinates. Each grid cell then lies wholly inside or
        // wholly outside every rectangle.
        var xs = rects.SelectMany(r=>new[]{Math.Round(r[0],1), Math.Round(r[2],1)}).Distinct().OrderBy(v=>v).ToList();
        var ys = rects.SelectMany(r=>new[]{Math.Round(r[1],1), Math.Round(r[3],1)}).Distinct().OrderBy(v=>v).ToList();
        // At least one column and one row are needed, otherwise no area exists.
        int nx = xs.Count - 1, ny = ys.Count - 1; if (nx < 1 || ny < 1) return outs;
        var ins = new bool[nx, ny];
        for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
        {
            double cx = (xs[i] + xs[i+1]) / 2, cy = (ys[j] + ys[j+1]) / 2;
            // A cell is inside when its centre lies strictly within any rectangle. The centre test
            // avoids ambiguity on shared borders.
            ins[i, j] = rects.Any(r => cx > Math.Min(r[0],r[2]) && cx < Math.Max(r[0],r[2]) && cy > Math.Min(r[1],r[3]) && cy < Math.Max(r[1],r[3]));
        }
        // Out-of-range neighbours read as outside, so grid-border cells get boundary edges.
        Func<int,int,bool> q = (i,j) => i >= 0 && j >= 0 && i < nx && j < ny && ins[i, j];
        // Cạnh biên của các ô bên trong, đi ngược chiều kim đồng hồ trên trục y-up
        var edges = new Dictionary<long, List<int[]>>();
        Func<int,int,long> key = (i, j) => (long)i * 100000 + j;
        Action<int,int,int,int> add = (i0,j0,i1,j1) =>
        { if (!edges.TryGetValue(key(i0,j0), out var l)) edges[key(i0,j0)] = l = new List<int[]>(); l.Add(new[]{i1,j1}); };
        // Each inside cell adds the sides whose neighbour is outside, directed so the inside stays
        // on the left. Example: a lone cell gives (i,j)→(i+1,j)→(i+1,j+1)→(i,j+1)→(i,j), a
        // counterclockwise loop.
        for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) if (ins[i, j])
        {
            if (!q(i, j-1)) add(i, j, i+1, j);             // đáy
            if (!q(i+1, j)) add(i+1, j, i+1, j+1);             // phải
            if (!q(i, j+1)) add(i+1, j+1, i, j+1);             // đỉnh
            if (!q(i-1, j)) add(i, j+1, i, j);             // trái
        }
        // Traces loops by following and consuming directed edges from an arbitrary start until it
        // returns there. Where two loops touch at a corner, the first stored edge is taken.
        while (edges.Count > 0)
        {
            var start = edges.First();
            int i0 = (int)(start.Key / 100000), j0 = (int)(start.Key % 100000);
            var pts = new List<int[]> { new[]{i0, j0} };
            int ci = i0, cj = j0;
            // Caps the walk at 100000 steps.
            for (int guard = 0; guard++ < 100000; )
            {
                if (!edges.TryGetValue(key(ci, cj), out var l) || l.Count == 0) break;
                var n = l[0]; l.RemoveAt(0);
                if (l.Count == 0) edges.Remove(key(ci, cj));
                ci = n[0]; cj = n[1];
                if (ci == i0 && cj == j0) break;
                pts.Add(new[]{ci, cj});
            }
            // Collinear grid vertices collapse into single edges through Clean, which also
            // reorients to positive area.
            var poly = Clean(pts.Select(p => new RP(xs[p[0]], ys[p[1]])).ToList());
            // Outer boundaries trace counterclockwise and holes trace clockwise. The area is
            // therefore tested on the raw traced points, because Clean has already flipped holes
            // positive, and holes are dropped.
            if (poly.Count >= 3 && Area(pts.Select(p => new RP(xs[p[0]], ys[p[1]])).ToList()) > 0) outs.Add(poly);
        }
        return outs;
    }

    /// <summary>
    /// Các hình chữ nhật phủ đa giác trực giao, tính trên lưới toạ độ đỉnh: mỗi dải theo x
    /// chỉ giữ những đoạn không nới thêm được sang trái hay phải.
    /// </summary>
    static List<List<RP>> MaxRects(List<RP> poly)
    {
        // The grid comes only from the polygon's own vertex coordinates, rounded to 0.001. Since
        // the polygon is orthogonal, each cell is wholly inside or outside.
        var xs = poly.Select(p => Math.Round(p.X, 3)).Distinct().OrderBy(v => v).ToList();
        var ys = poly.Select(p => Math.Round(p.Y, 3)).Distinct().OrderBy(v => v).ToList();
        int nx = xs.Count - 1, ny = ys.Count - 1;
        var ins = new bool[nx, ny];
        for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
            ins[i, j] = Inside(poly, new RP((xs[i] + xs[i+1]) / 2, (ys[j] + ys[j+1]) / 2), 0);
        // True when every cell in columns [i0,i1) and rows [j0,j1) is inside. A range outside the
        // grid counts as false, so border spans can't extend.
        Func<int,int,int,int,bool> all = (i0,i1,j0,j1) =>
        { if (i0 < 0 || j0 < 0 || i1 > nx || j1 > ny) return false;
          for (int i = i0; i < i1; i++) for (int j = j0; j < j1; j++) if (!ins[i, j]) return false; return true; };
        var outs = new List<List<RP>>();
        // For every column span, maximal vertical runs of fully inside rows are found. A run is
        // kept only if it can't widen by one column left or right.
        for (int i0 = 0; i0 < nx; i0++) for (int i1 = i0 + 1; i1 <= nx; i1++)
        {
            int j = 0;
            while (j < ny)
            {
                if (!all(i0, i1, j, j + 1)) { j++; continue; }
                int j0 = j; while (j < ny && all(i0, i1, j, j + 1)) j++;
                int j1 = j;
                // Example: an L of cells (0,0),(1,0),(0,1). Column 0 alone keeps the full-height
                // strip, columns 0–1 keep the bottom row, and column 1 alone is skipped because
                // column 0 extends it. Rectangles may overlap.
                if (all(i0 - 1, i0, j0, j1) || all(i1, i1 + 1, j0, j1)) continue;
                // Corners are emitted counterclockwise, matching the winding that PolyHalves and
                // the roof planes expect.
                outs.Add(new List<RP> {new RP(xs[i0],ys[j0]), new RP(xs[i1],ys[j0]), new RP(xs[i1],ys[j1]), new RP(xs[i0],ys[j1])});
            }
        }
        return outs;
    }

    /// <summary>
    /// Đầu hồi tự động: cạnh có hai đầu là đỉnh lồi và không dài hơn hai cạnh kề;
    /// hai cạnh liền nhau không cùng là đầu hồi.
    /// </summary>
    static List<bool> AutoGables(List<RP> w)
    {
        int n = w.Count; var r = new List<bool>();
        // A left turn at vertex i means a convex corner, given the counterclockwise winding from
        // Clean.
        Func<int,bool> convex = i => (w[i] - w[(i + n - 1) % n]).Cross(w[(i + 1) % n] - w[i]) > 0;
        Func<int,double> len = i => w[i].Dist(w[(i+1)%n]);
        // Edge i is a gable when both its endpoints are convex and it is at most 1 unit longer
        // than each neighbour. Example: a 10×4 rectangle flags both 4-long ends, since 10 ≤ 4+1
        // fails for the long sides.
        for (int i = 0; i < n; i++)
            r.Add(convex(i) && convex((i+1)%n)
                  && len(i) <= len((i+n-1)%n) + 1 && len(i) <= len((i+1)%n) + 1);
        // Runs in order on the updated flags, so a chain of flagged edges keeps every other one.
        // Example: a square flags all four edges, then edges 0 and 2 are cleared, leaving 1 and 3.
        for (int i = 0; i < n; i++) if (r[i] && r[(i+n-1)%n]) r[i] = false;
        return r;
    }

    static RoofPlane PlaneOf(RP a, RP b, double t, double z0)
    {
        // The linear form A·x + B·y + C equals z0 on line ab, because n·p − n·a is zero there. It
        // changes by t per unit step along n, the edge's Left vector.
        var n = (b - a).Unit.Left; return new RoofPlane { A = t*n.X, B = t*n.Y, C = z0 - t*n.Dot(a) };
    }

    public static RoofOut Build(RoofIn s)
    {
        var r = new RoofOut { In = s };
        // Clean both simplifies the outline and makes it counterclockwise, which later steps
        // require.
        var w = Clean(s.Wall);
        if (w.Count < 3) { r.Note = "Đường bao tường chưa đủ 3 đỉnh."; return r; }
        // All geometry is computed relative to the first vertex, and Shift restores the original
        // position at the end.
        var o0 = w[0]; w = w.Select(p => p - o0).ToList();                  // engine làm việc quanh gốc
        // Pitches are in degrees and become rise-per-run slopes.
        double T = Math.Tan(s.Pitch * Math.PI / 180), T2 = Math.Tan(s.Pitch2 * Math.PI / 180);
        bool man = s.Kind == 3;                                             // Mansard: cánh dưới là mặt chính
        double Tmain = man ? T2 : T;
        // The eave sits Over further out than the wall, so it is lower by slope × overhang.
        // Example: a 30° main pitch gives T≈0.577, and Over=600 puts ZEave about 346 below ZWall.
        r.ZWall = s.ZWall; r.ZEave = s.ZWall - Tmain * s.Over;
        var eave = Offset(w, s.Over);
        // Explicit GableEdges are indices into the cleaned outline. Without them, AutoGables
        // chooses. Everything is false when gables are off.
        var gable = s.Gable ? (s.GableEdges != null ? Enumerable.Range(0, w.Count).Select(i => s.GableEdges.Contains(i)).ToList()
                                                    : AutoGables(w))
                            : w.Select(_ => false).ToList();

        // ---------- khối lồi ----------
        List<List<RP>> blocks;
        if (s.BayFront.Len > 0.5 && !man)
        {
            // Cạnh hướng ra phía BayFront, dài 2400–8000, hai đầu lồi, kề một đỉnh lõm gần → đầu hồi.
            var nw = w.Count; var c = s.BayFront.Unit;
            Func<int,bool> within = i => (w[i] - w[(i + nw - 1) % nw]).Cross(w[(i + 1) % nw] - w[i]) > 0;
            for (int i = 0; i < nw; i++)
            {
                var p0 = w[i]; var p1 = w[(i + 1) % nw];
                // outw is the right-hand normal of the edge, which points out of a
                // counterclockwise outline.
                var qq = p1 - p0; var u = qq.Unit; var outw = new RP(u.Y, -u.X);
                double len = p0.Dist(p1);
                // Considers only edges facing within about 26° of BayFront (cosine ≥ 0.9) whose
                // length is between 2400 and 8000.
                if (outw.Dot(c) < 0.9 || len < 2400 || len > 8000) continue;
                if (!within(i) || !within((i+1)%nw)) continue;
                var prevW = w[(i+nw-1)%nw]; var nextW = w[(i+2)%nw];
                double d1 = prevW.Dist(p0), d2 = p1.Dist(nextW);
                // The edge becomes a gable when an adjacent edge is at most 9000 long and its far
                // end is a concave corner.
                if ((d1 <= 9000 && !within((i+nw-1)%nw)) || (d2 <= 9000 && !within((i+2)%nw))) { gable[i] = true; }
            }
        }
        // Mansard roofs are hipped on every side, so any gable flags set earlier are dropped.
        if (man) gable = w.Select(_ => false).ToList();
        if (s.Kind == 4)
        { var fall = s.ShedFall.Len > Eps ? s.ShedFall.Unit : new RP(0, -1);
          int lo = 0; double lodot = double.MinValue;
          for (int i = 0; i < w.Count; i++)
          { var ed = w[(i + 1) % w.Count] - w[i]; var eu = ed.Unit; var no = new RP(eu.Y, -eu.X); double dy = no.Dot(fall) + 1e-9 * w[i].Dist(w[(i + 1) % w.Count]);
            if (dy > lodot) { lodot = dy; lo = i; } }
          // Every edge except the low one is a gable, so each block gets a single sloped plane.
          gable = w.Select((_, i) => i != lo).ToList();
        }
        // Orthogonal eaves become overlapping maximal rectangles and a convex eave is one block.
        // Otherwise the convex hull stands in, and the note explains this.
        if (Orthogonal(eave)) blocks = MaxRects(eave);
        else if (Convex(eave)) blocks = new List<List<RP>> { new List<RP>(eave) };
        else
        {
            blocks = new List<List<RP>> { Hull(eave) };
            r.Note = "Đường bao lõm, có cạnh xiên: mái tạm phủ theo bao lồi — chia nhà thành các khối (chữ nhật / lồi) rồi vẽ mái từng khối.";
        }
        var bplanes = new List<List<RoofPlane>>();
        foreach (var R in blocks)
        {
            var P = new List<RoofPlane>();
            for (int i = 0; i < R.Count; i++)
            {
                var eA = R[i]; var eB = R[(i + 1) % R.Count];
                // Interior block edges match no eave edge (−1) and always get a plane. A block
                // edge on a gable eave edge gets none, leaving that side open for the gable wall.
                int ei = EaveEdgeOf(eave, eA, eB); if (ei >= 0 && gable[ei]) continue;
                if (man)
                {   // cánh dưới dốc Pitch2, cánh trên dốc Pitch bắt đầu ở cao độ H2
                    P.Add(PlaneOf(eA, eB, T2, r.ZEave));
                    // The upper plane is placed so it reaches ZEave+H2 at run d2, where the lower
                    // plane does. Example: H2=2000 and Pitch2=60° give d2≈1155. Pitch=30° then
                    // gives z0 = ZEave+2000−667. When Pitch is shallower than Pitch2, the
                    // lower-envelope step below gives the lower wing near the eave and the upper
                    // wing beyond d2.
                    double d2 = s.H2 / T2; P.Add(PlaneOf(eA, eB, T, r.ZEave + s.H2 - T * d2));
                }
                else P.Add(PlaneOf(eA, eB, T, r.ZEave));
            }
            bplanes.Add(P);
        }
        r.Blocks = blocks;
        r.BlockPlanes = bplanes;

        // Mỗi mặt phẳng mái: giữ phần thấp nhất so với các mặt khác cùng khối,
        // rồi trừ phần nằm dưới mái của các khối khác.
        var parts = new List<Tuple<RoofPlane, List<RP>>>();
        // Each roof is the lower envelope of its block's planes. A plane keeps the part of its
        // block where every other plane of the block is at least as high.
        for (int bi = 0; bi < blocks.Count; bi++)
            for (int pi = 0; pi < bplanes[bi].Count; pi++)
            {
                var pl = bplanes[bi][pi];
                var keep = new List<RP>(blocks[bi]);
                for (int bj = 0; bj < bplanes[bi].Count && keep.Count >= 3; bj++)
                {
                    if (bj == pi) continue;
                    var pt = bplanes[bi][bj];
                    // Planes reported as the same would each clip the other away, so only the
                    // first one keeps the region.
                    if (pt.Same(pl))
                    {
                        if (bj > pi) continue;                 // mặt trùng đứng sau: giữ bản này
                        keep.Clear(); break;                   // đã có mặt trùng đứng trước
                    }
                    // Keeps points where pt − pl ≥ 0, meaning the other plane is not lower there.
                    keep = Clip(keep, pt.A - pl.A, pt.B - pl.B, pt.C - pl.C);
                }
                if (keep.Count < 3 || Math.Abs(Area(keep)) <= 50) continue;
                var pieces = new List<List<RP>> { keep };
                for (int bj = 0; bj < blocks.Count && pieces.Count > 0; bj++)
                {
                    if (bj == bi) continue;
                    // The small margin settles exact ties. Against an earlier block the tie is
                    // removed from this one, and against a later block it is kept, so shared roof
                    // area is owned once.
                    var margin = bj < bi ? -0.01 : 0.01;
                    var hs = PolyHalves(blocks[bj]);
                    // Together with the block's edge halves, this region is where pl lies inside
                    // block bj and below all of bj's planes, so under bj's roof. Subtract cuts it
                    // away.
                    foreach (var pt in bplanes[bj]) hs.Add(new Half(pt.A - pl.A, pt.B - pl.B, pt.C - pl.C - margin));
                    var next = new List<List<RP>>();
                    foreach (var pc in pieces) next.AddRange(Subtract(pc, hs));
                    pieces = next;
                }
                foreach (var poly in pieces) parts.Add(Tuple.Create(pl, poly));
            }
        foreach (var pp in parts)
        {
            var f = r.Faces.FirstOrDefault(x => x.Pl.Same(pp.Item1));
            // Parts on planes reported as the same merge into one face, whichever block they came
            // from.
            if (f == null) { f = new RoofFace { Id = r.Faces.Count, Pl = pp.Item1 }; r.Faces.Add(f); }
            f.Parts.Add(pp.Item2);
        }
        r.Faces.RemoveAll(f => f.Area < 1000);          // mặt quá nhỏ không đáng một mặt mái
        // Ids are renumbered to equal list positions, because Lines indexes r.Faces by the Id that
        // FaceAt returns.
        for (int i = 0; i < r.Faces.Count; i++) r.Faces[i].Id = i;

        // ---------- tuyến mái ----------
        Lines(r, eave, gable);

        // ---------- đầu hồi: tường theo cạnh, đỉnh lấy theo cao độ mái tại các điểm cắt ----------
        for (int i = 0; i < w.Count; i++)
        {
            // Only gable wall edges get a wall. Its top follows the roof height at every point
            // where a face edge crosses the wall edge.
            if (!gable[i]) continue;
            var a = w[i]; var b = w[(i + 1) % w.Count];
            var cuts = new List<double> { 0, 1 };
            foreach (var f in r.Faces)
                foreach (var seg in f.Edges) if (LineX(a, b, seg[0], seg[1], out var hh))
                { double tt = (hh - a).Dot(b - a) / (b - a).Dot(b - a);
                  double u = (hh - seg[0]).Dot(seg[1] - seg[0]) / (seg[1] - seg[0]).Dot(seg[1] - seg[0]);
                  if (tt > Eps && tt < 1 - Eps && u >= -Eps && u <= 1 + Eps) cuts.Add(tt); }
            cuts = cuts.Distinct().OrderBy(v => v).ToList();
            var poly = new List<double[]>();
            foreach (var tt in cuts)
            {
                var p = a + (b - a) * tt; double z = r.Z(p);
                // Points where r.Z gives NaN are skipped.
                if (!double.IsNaN(z)) poly.Add(new[] { p.X, p.Y, z });
            }
            // The wall runs along its base at wall height, then back along the roof points in
            // reverse, so the vertices form one closed loop. A and B are moved to input
            // coordinates here, while Pts are moved later by Shift.
            if (poly.Count >= 2) { var wa = new RoofWall { A = a + o0, B = b + o0 }; wa.Pts.Add(new[]{a.X,a.Y,r.ZWall}); wa.Pts.Add(new[]{b.X,b.Y,r.ZWall});
                for (int j = poly.Count - 1; j >= 0; j--) wa.Pts.Add(poly[j]);   // đi ngược để khép vòng
                r.Gables.Add(wa); }
        }

        // ---------- không tường: bỏ tường đầu hồi ----------
        if (s.NoWalls) r.Gables.Clear();

        // ---------- chuyển về toạ độ gốc ----------
        Shift(r, o0);
        r.Wall = w.Select(p => p + o0).ToList(); r.Eave = eave.Select(p => p + o0).ToList(); r.GableE = gable;
        // Computed after Shift, so the face vertices and planes are already in input coordinates.
        r.ZTop = r.Faces.Count == 0 ? r.ZEave : r.Faces.SelectMany(f => f.Parts.SelectMany(p => p)).Max(p => r.Z(p));
        return r;
    }

    static List<RP> Hull(List<RP> p)    // bao lồi Andrew (monotone chain)
    {
        // Andrew's monotone chain: sort by x, then y, and build the lower and upper chains
        // separately.
        var pts = p.OrderBy(q=>q.X).ThenBy(q=>q.Y).ToList();
        if (pts.Count < 3) return pts;
        var lo = new List<RP>(); var up = new List<RP>();
        foreach (var pt in pts)
        { while (lo.Count >= 2 && (lo[^1]-lo[^2]).Cross(pt-lo[^1]) <= 0) lo.RemoveAt(lo.Count-1); lo.Add(pt); }
        for (int i = pts.Count-1; i >= 0; i--) { var pt = pts[i]; while (up.Count >= 2 && (up[^1]-up[^2]).Cross(pt-up[^1]) <= 0) up.RemoveAt(up.Count-1); up.Add(pt); }
        // Each chain's last point is the other chain's first, so both are removed before joining
        // into a counterclockwise hull.
        lo.RemoveAt(lo.Count-1); up.RemoveAt(up.Count-1); lo.AddRange(up); return lo;
    }

    static int EaveEdgeOf(List<RP> E, RP a, RP b)
    {
        for (int i = 0; i < E.Count; i++)
        {
            var p = E[i]; var q = E[(i+1)%E.Count]; var u = (q-p).Unit;
            // The block edge must lie on the eave edge's line within 0.5 at both ends.
            if (Math.Abs((a-p).Cross(u)) > 0.5 || Math.Abs((b-p).Cross(u)) > 0.5) continue;
            double ta = (a-p).Dot(u), tb = (b-p).Dot(u), L = p.Dist(q);
            // Their projections must overlap the eave edge by more than 0.5, so a block edge that
            // only touches an eave corner doesn't match.
            if (Math.Min(ta,tb) < L-0.5 && Math.Max(ta,tb) > 0.5) return i;
        }
        return -1;
    }

    static void Shift(RoofOut r, RP o)
    {
        foreach (var R in r.Blocks) for (int i = 0; i < R.Count; i++) R[i] = R[i] + o;
        // Keeps each plane's heights in place: z at the shifted point p+o equals the old z at p
        // when C drops by A·ox + B·oy.
        foreach (var P in r.BlockPlanes) foreach (var pl in P) pl.C -= pl.A * o.X + pl.B * o.Y;
        var done = new HashSet<RoofPlane>();
        foreach (var f in r.Faces)
        {
            // Face planes are often the very objects stored in BlockPlanes, and several faces can
            // share one. Both checks stop a plane from being shifted twice.
            if (done.Add(f.Pl) && !r.BlockPlanes.Any(l => l.Contains(f.Pl))) f.Pl.C -= f.Pl.A * o.X + f.Pl.B * o.Y;
            foreach (var pp in f.Parts) for (int i = 0; i < pp.Count; i++) pp[i] = pp[i] + o;
            foreach (var seg in f.Edges) { seg[0] = seg[0] + o; seg[1] = seg[1] + o; }
        }
        foreach (var l in r.Lines) { l.A = l.A + o; l.B = l.B + o; }
        // Gable wall points are shifted in place. Their A and B ends were already moved in Build.
        foreach (var wl in r.Gables) foreach (var p in wl.Pts) { p[0] += o.X; p[1] += o.Y; }
    }

    static int FaceAt(RoofOut r, RP p)
    {
        // Returns the first face with a part containing the point, or −1 when the point is outside
        // the roof.
        foreach (var f in r.Faces) foreach (var pp in f.Parts) if (Inside(pp, p, 0)) return f.Id;
        return -1;
    }

    /// <summary>Sống / hông / khe / mép / bậc: suy từ cặp mặt mái kề nhau (cao độ + hướng dốc).</summary>
    static void Lines(RoofOut r, List<RP> E, List<bool> gab)
    {
        // Every face vertex is collected so edges can be split where another part's corner lies on
        // them.
        var verts = r.Faces.SelectMany(f => f.Parts.SelectMany(p => p)).ToList();
        var lines = new List<RoofLine>();
        foreach (var f in r.Faces) foreach (var pp in f.Parts)
        for (int i = 0; i < pp.Count; i++)
        {
            var p = pp[i]; var q = pp[(i+1)%pp.Count];
            var e = q - p; double L = e.Len; if (L < 1) continue;
            // Splitting at those corners makes each sub-segment border a single neighbour face, or
            // nothing.
            var odd = new List<double> { 0, 1 };
            foreach (var v in verts)
            { double t = (v - p).Dot(e) / (L * L);
              if (t > 1e-4 && t < 1 - 1e-4 && SegDist(v, p, q) < 0.5) odd.Add(t); }
            odd = odd.Distinct().OrderBy(t => t).ToList();
            // Parts keep the counterclockwise winding of their blocks through clipping, so the
            // side opposite Left is outside the part.
            var outw = e.Unit.Left * -1;                        // pháp tuyến hướng ra ngoài
            for (int k = 0; k + 1 < odd.Count; k++)
            {
                var A = p + e * odd[k]; var B = p + e * odd[k + 1];
                if (A.Dist(B) < 1) continue;
                var mid = (A + B) * 0.5;
                // Probes 3 units outside the sub-segment to find the neighbouring face.
                int nb = FaceAt(r, mid + outw * 3);
                if (nb == f.Id) continue;                       // cạnh nằm giữa hai phần của cùng một mặt — bỏ
                // Every boundary segment is kept as a drawable face edge, even when the neighbour
                // records the roof line instead.
                f.Edges.Add(new[] { A, B });
                // A pair of faces is recorded only from the higher Id, while open edges with no
                // neighbour are always recorded.
                if (nb >= 0 && nb < f.Id) continue;             // mỗi cặp mặt chỉ ghi một lần
                var ln = new RoofLine { A = A, B = B, ZA = f.Pl.Z(A), ZB = f.Pl.Z(B), F1 = f.Id, F2 = nb };
                if (nb < 0)
                {   // không mặt nào kề bên ngoài → mép: đầu hồi hoặc diềm
                    ln.Kind = OnGable(E, gab, mid) ? "GABLE" : "EAVE";
                }
                else
                {
                    var fo = r.Faces[nb].Pl;
                    // A height jump of more than 5 at the midpoint means the faces don't meet, so
                    // the line is a step.
                    if (Math.Abs(fo.Z(mid) - f.Pl.Z(mid)) > 5) ln.Kind = "STEP";  // hai mặt lệch cao độ tại cạnh → bậc
                    else
                    {
                        var into = mid - outw * 50;                // so cao độ hai mặt ở phía trong cạnh
                        // Probes 50 units into this face. When the neighbour's plane is higher
                        // there, this face is on the lower envelope and the edge is convex: ridge,
                        // hip or break. Otherwise it is a valley.
                        double rise = fo.Z(into) - f.Pl.Z(into);
                        // Nearly parallel fall directions mean only the slope changes, as between
                        // Mansard wings, giving a break. A level convex edge is a ridge and a
                        // sloping one is a hip.
                        bool coplanar = f.Fall.Dot(r.Faces[nb].Fall) > 0.999999;
                        ln.Kind = rise > 0 ? (coplanar ? "BREAK" : (Math.Abs(ln.ZA - ln.ZB) < 1 ? "RIDGE" : "HIP"))
                                           : "VALLEY";
                    }
                }
                lines.Add(ln);
            }
        }
        // chắp các đoạn thẳng hàng cùng loại, cùng cặp mặt
        bool changed = true;
        // Repeatedly joins parallel lines of the same kind and the same unordered face pair that
        // share an endpoint, restarting the scan after each join.
        while (changed)
        {
            changed = false;
            for (int i = 0; i < lines.Count && !changed; i++) for (int j = i+1; j < lines.Count && !changed; j++)
            {
                var L1 = lines[i]; var L2 = lines[j];
                if (L1.Kind != L2.Kind) continue;
                if (Math.Min(L1.F1,L1.F2) != Math.Min(L2.F1,L2.F2) || Math.Max(L1.F1,L1.F2) != Math.Max(L2.F1,L2.F2)) continue;
                var d1 = (L1.B-L1.A).Unit; var d2 = (L2.B-L2.A).Unit;
                if (Math.Abs(d1.Cross(d2)) > Eps) continue;
                RoofLine m = null;
                if (L1.B.Dist(L2.A) < 0.5) m = new RoofLine { A=L1.A, ZA=L1.ZA, B=L2.B, ZB=L2.ZB };
                else if (L2.B.Dist(L1.A) < 0.5) m = new RoofLine { A=L2.A, ZA=L2.ZA, B=L1.B, ZB=L1.ZB };
                else if (L1.A.Dist(L2.A) < 0.5) m = new RoofLine { A=L1.B, ZA=L1.ZB, B=L2.B, ZB=L2.ZB };
                else if (L1.B.Dist(L2.B) < 0.5) m = new RoofLine { A=L1.A, ZA=L1.ZA, B=L2.A, ZB=L2.ZA };
                if (m == null) continue;
                // The joined line keeps L1's face ids. Since the pair matches either way round,
                // the order of F1 and F2 may differ from L2's.
                m.Kind = L1.Kind; m.F1 = L1.F1; m.F2 = L1.F2; lines[i] = m; lines.RemoveAt(j); changed = true;
            }
        }
        r.Lines = lines;
        // Face edges are merged too, but only end-to-start, with no face-pair check.
        foreach (var f in r.Faces) f.Edges = MergeSegs(f.Edges);
    }

    static List<RP[]> MergeSegs(List<RP[]> s)
    {
        // Copies each pair, so merging never alters the caller's arrays.
        var o = s.Select(x => new[]{x[0],x[1]}).ToList(); bool ch = true;
        while (ch)
        {
            ch = false;
            for (int i = 0; i < o.Count && !ch; i++) for (int j = i+1; j < o.Count && !ch; j++)
            {
                if (Math.Abs((o[i][1]-o[i][0]).Unit.Cross((o[j][1]-o[j][0]).Unit)) > Eps) continue;
                if (o[i][1].Dist(o[j][0]) < 0.5) { o[i] = new[]{o[i][0],o[j][1]}; o.RemoveAt(j); ch = true; }
                else if (o[j][1].Dist(o[i][0]) < 0.5) { o[i] = new[]{o[j][0],o[i][1]}; o.RemoveAt(j); ch = true; }
            }
        }
        return o;
    }

    static bool OnGable(List<RP> E, List<bool> gab, RP m)
    { for (int i = 0; i < E.Count; i++) if (gab[i] && SegDist(m, E[i], E[(i+1)%E.Count]) < 1) return true; return false; }

    // ---------------- chiếu đứng ----------------

    /// <summary>
    /// Mặt đứng nhìn theo dir: x = hoành độ trên hình chiếu (theo phương vuông góc với dir, gốc o),
    /// y = cao độ tuyệt đối. dmin/dmax giới hạn phần được vẽ theo độ sâu dọc dir.
    /// </summary>
    public static List<RoofView> Elevation(RoofOut r, RP o, RP dir, double dmin = -1e18, double dmax = 1e18)
    {
        // right is the clockwise perpendicular of dir and gives the horizontal screen axis. c is
        // o's depth, so depths are measured from o.
        dir = dir.Unit; var right = new RP(dir.Y, -dir.X); double c = dir.Dot(o);
        // The ±1e18 defaults act as "no limit", and clipping is switched on only when a bound is
        // given.
        bool clip = dmin > -1e17 || dmax < 1e17;
        var outs = new List<RoofView>();
        foreach (var f in r.Faces)
        {
            var v = new RoofView { Face = f };
            var all = new List<RP>();
            foreach (var poly in f.Parts)
            {
                var pp = poly;
                // The two clips keep plan points whose depth dir·p − c lies within [dmin, dmax].
                if (clip) { pp = Clip(pp, dir.X, dir.Y, -c - dmin); if (pp.Count >= 3) pp = Clip(pp, -dir.X, -dir.Y, c + dmax); }
                if (pp.Count < 3 || Math.Abs(Area(pp)) < 100) continue;
                all.AddRange(pp);
                // Each projected vertex is [position along right, height from the face's plane].
                v.Polys.Add(pp.Select(p => new[] { (p - o).Dot(right), f.Pl.Z(p) }).ToList());
            }
            if (all.Count == 0) continue;
            foreach (var seg in f.Edges)
            {
                var a = seg[0]; var b = seg[1];
                if (clip)
                {
                    // Edges are clipped by parameter along the segment. Example: depths 0 to 10
                    // with dmin=2, dmax=5 give s0=0.2, s1=0.5.
                    double ta = dir.Dot(a) - c, tb = dir.Dot(b) - c;
                    double s0 = 0, s1 = 1;
                    // An edge of constant depth is either kept whole or dropped whole.
                    if (Math.Abs(tb - ta) < 1e-9) { if (ta < dmin - Eps || ta > dmax + Eps) continue; }
                    else
                    {
                        double s_a = (dmin - ta) / (tb - ta), s_b = (dmax - ta) / (tb - ta);
                        s0 = Math.Max(0, Math.Min(s_a, s_b)); s1 = Math.Min(1, Math.Max(s_a, s_b));
                        if (s1 - s0 < Eps) continue;
                    }
                    // b is computed from the unmodified a before a is moved, so both ends use the
                    // original segment.
                    var du = b - a; b = a + du * s1; a = a + du * s0;
                }
                v.Edges.Add(new[] { new[] { (a - o).Dot(right), f.Pl.Z(a) }, new[] { (b - o).Dot(right), f.Pl.Z(b) } });
            }
            // Depth is the mean depth of the clipped plan vertices and drives the back-to-front
            // order.
            v.Depth = all.Average(p => (p - o).Dot(dir));
            var normal = new RP(-f.Pl.A, -f.Pl.B);               // mặt nhìn thấy khi hướng dốc quay về phía người nhìn
            // (−A,−B) is the downhill direction of the plane's linear form. A face counts as front
            // when it falls against dir, toward the viewer.
            v.Front = normal.Dot(dir) < 0;
            // Faces whose projection is almost flat, such as those seen edge-on, are dropped when
            // no polygon exceeds 100 in area.
            if (v.Polys.Any(p => Math.Abs(Area(p.Select(q => new RP(q[0], q[1])).ToList())) > 100)) outs.Add(v);
        }
        foreach (var w in r.Gables)
        {
            double depth = w.Pts.Average(p => (new RP(p[0], p[1]) - o).Dot(dir));
            // Gable walls are kept or dropped whole by their mean depth rather than clipped.
            if (depth < dmin || depth > dmax) continue;
            var g = new RoofView { Gable = w };
            var poly = w.Pts.Select(p => new[] { (new RP(p[0], p[1]) - o).Dot(right), p[2] }).ToList();
            if (Math.Abs(Area(poly.Select(q => new RP(q[0], q[1])).ToList())) < 100) continue;
            g.Polys.Add(poly);
            for (int i = 0; i < poly.Count; i++) g.Edges.Add(new[] { poly[i], poly[(i+1)%poly.Count] });
            g.Depth = depth; g.Front = true;
            outs.Add(g);
        }
        // Sorted far to near so later drawing covers earlier, painter's style.
        return outs.OrderByDescending(v => v.Depth).ToList();    // mặt xa vẽ trước, gần vẽ sau
    }

    /// <summary>Mặt cắt thẳng đứng theo đường thẳng 2D trên mặt bằng: từng đoạn giao được của mặt mái, từ trái sang phải.</summary>
    public static List<double[]> Section(RoofOut r, RP p0, RP dir)
    {
        dir = dir.Unit;
        var s = new List<double[]>();
        foreach (var f in r.Faces)
            foreach (var pp in f.Parts)
            {
                double lo = double.MaxValue, hi = double.MinValue;
                for (int i = 0; i < pp.Count; i++)
                {
                    var a = pp[i]; var b = pp[(i + 1) % pp.Count];
                    // Intersects the section line with each part edge and keeps only hits within
                    // the edge's extent.
                    if (!LineX(p0, p0 + dir, a, b, out var x)) continue;
                    double s2 = (x - a).Dot(b - a) / Math.Max(1e-9, (b - a).Dot(b - a));
                    if (s2 < -Eps || s2 > 1 + Eps) continue;
                    // t is the signed distance from p0 along dir.
                    double t = (x - p0).Dot(dir);
                    lo = Math.Min(lo, t); hi = Math.Max(hi, t);
                }
                // Parts are convex because they are clipped from convex blocks by half-planes, so
                // the hits span one chord. Spans under 1, including parts never hit where lo stays
                // at MaxValue, are skipped.
                if (hi - lo < 1) continue;
                var pa = p0 + dir * lo; var pb = p0 + dir * hi;
                // Each entry holds [start t, height at start, end t, height at end, face Id].
                s.Add(new[] { lo, f.Pl.Z(pa), hi, f.Pl.Z(pb), f.Id });
            }
        return s.OrderBy(v => v[0]).ToList();
    }
}
