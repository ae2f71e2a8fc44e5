/*
 * Recomputes the boundary loops of associative hatches from the current geometry of the entities
 * they reference, so a hatch can follow its boundary after those entities change. Rebuild turns
 * each boundary entity into segments in one shared frame and chains them into a closed loop, or
 * re-traces the region through HatchBoundary when chaining fails. It then matches the loop's
 * direction and start to the stored loop and converts it to hatch edges. Same compares the result
 * with what is stored and Apply writes it. Consistent, Check, Precompute and Take find hatches
 * that currently match their boundaries, and Find sorts touched entities into following and loose
 * hatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using BoundaryPath = ACadSharp.Entities.Hatch.BoundaryPath;

namespace Dalmerix.Studio;

public static class HatchFollow
{
    /// <summary>
    /// Segment from A to B. Bulge is the tangent of a quarter of the signed sweep, positive
    /// counterclockwise, and C and R hold the center and radius of arcs. Full marks a whole circle
    /// whose A and B coincide, where Bulge carries only the direction.
    /// </summary>
    struct HSeg { public double Ax, Ay, Bx, By, Bulge, Cx, Cy, R; public bool Arc, Full; }
/// <summary>
/// Swapping the endpoints and negating the bulge traces the same curve backward, so center and
/// radius stay as they are.
/// </summary>
static HSeg Rev(HSeg s) { var t = s; t.Ax = s.Bx; t.Ay = s.By; t.Bx = s.Ax; t.By = s.Ay; t.Bulge = -s.Bulge; return t; }
// Nghiêng → loại (0); pháp tuyến +Z → 1, −Z → −1.
static int Side(XYZ n)
{
    // Any X or Y component above 1e-9 counts as tilted and returns 0, which callers treat as
    // unsupported.
    if (Math.Abs(n.X) > 1e-9 || Math.Abs(n.Y) > 1e-9) return 0;
    return n.Z < 0 ? -1 : 1;
}

/// <summary>
/// X is multiplied by the hatch side times the entity's side, so when the two normals disagree X is
/// negated and bulges flip, putting all geometry in the hatch's frame. Tilted or unsupported
/// entities give null and a reason in why.
/// </summary>
static List<HSeg> SegsOf(Entity e, int sh, out string why)
{
    why = null;
    var r = new List<HSeg>();
    switch (e)
    {
        case ACadSharp.Entities.Line l:
            r.Add(new HSeg { Ax = sh * l.StartPoint.X, Ay = l.StartPoint.Y, Bx = sh * l.EndPoint.X, By = l.EndPoint.Y });
            return r;
        case ACadSharp.Entities.Arc c:
        {
            int k = Side(c.Normal); if (k == 0) { why = "cung nghiêng"; return null; }
            int s = sh * k;
            // The sweep is normalized to (0, 2π]. For example, start 3π/2 and end π/2 give −π,
            // which becomes π and a bulge of tan(π/4) = 1.
            double sw = c.EndAngle - c.StartAngle; while (sw <= 0) sw += 2 * Math.PI;
            double x = c.Center.X, y = c.Center.Y, rr = c.Radius;
            r.Add(new HSeg { Ax = s * (x + rr * Math.Cos(c.StartAngle)), Ay = y + rr * Math.Sin(c.StartAngle), Bx = s * (x + rr * Math.Cos(c.EndAngle)), By = y + rr * Math.Sin(c.EndAngle), Bulge = s * Math.Tan(sw / 4), Cx = s * x, Cy = y, R = rr, Arc = true });
            return r;
        }
        case ACadSharp.Entities.Circle o:
        {
            int k = Side(o.Normal); if (k == 0) { why = "tròn nghiêng"; return null; }
            double s = sh * k;
            double x = s * o.Center.X, y = o.Center.Y;
            // A circle becomes one Full segment that starts and ends at angle 0. Its bulge is set
            // to 1 here, and Orient settles the final direction.
            r.Add(new HSeg { Ax = x + o.Radius, Ay = y, Bx = x + o.Radius, By = y, Bulge = 1, Cx = x, Cy = y, R = o.Radius, Arc = true, Full = true });
            return r;
        }
        case ACadSharp.Entities.LwPolyline pl:
        {
            int k = Side(pl.Normal); if (k == 0) { why = "đa tuyến nghiêng"; return null; }
            int s = sh * k;
            int n = pl.Vertices.Count;
            if (n < 2) { why = "đa tuyến < 2 đỉnh"; return null; }
            int segN = pl.IsClosed ? n : n - 1;
            for (int i = 0; i < segN; i++)
            {
                var p = pl.Vertices[i]; var q = pl.Vertices[(i + 1) % n];
                double ax = s * p.Location.X, ay = p.Location.Y, bx = s * q.Location.X, by = q.Location.Y, bu = s * p.Bulge;
                // Skipping zero-length segments keeps Center from dividing by a zero chord length.
                if (Math.Abs(ax - bx) < 1e-12 && Math.Abs(ay - by) < 1e-12) continue; // đỉnh trùng
                var h = new HSeg { Ax = ax, Ay = ay, Bx = bx, By = by, Bulge = bu };
                if (Math.Abs(bu) > 1e-12) Center(ref h);
                r.Add(h);
            }
            return r;
        }
        default: why = e.GetType().Name; return null;
    }
}

// Tâm + bán kính từ bulge = tan(θ/4), bulge dương ngược chiều kim đồng hồ.
static void Center(ref HSeg s)
{
    // The center lies at distance h from the chord midpoint along the chord normal, on the side
    // given by the bulge sign. For example, A=(0,0), B=(2,0) and bulge 1 give d=2, r = 2·2/4 = 1
    // and h = 1 − 1 = 0, so the center is the midpoint (1,0): a half circle.
    double cx = s.Bx - s.Ax, cy = s.By - s.Ay;
    double d = Math.Sqrt(cx * cx + cy * cy);
    double bu = s.Bulge;
    double r = d * (1 + bu * bu) / (4 * Math.Abs(bu));
    double h = r - Math.Abs(bu) * d / 2;
    double mx = (s.Ax + s.Bx) / 2, my = (s.Ay + s.By) / 2;
    double px = -cy / d, py = cx / d;
    double sg = bu > 0 ? 1 : -1;
    s.Cx = mx + sg * px * h; s.Cy = my + sg * py * h; s.R = r; s.Arc = true;
}

// Dựng LẠI biên hatch từ vị trí HIỆN TẠI của đối tượng biên. Trả danh sách vòng MỚI (chưa ghi), hoặc null + lý do.
public static List<List<BoundaryPath.Edge>> Rebuild(Hatch h, CadDocument doc, out string why)
{
    // Returns one edge list per path, in the order of h.Paths, and Same and Apply pair paths by
    // that index. A failure in any path returns null for the whole hatch.
    why = null;
    int sh = Side(h.Normal);
    if (sh == 0) { why = "hatch nghiêng"; return null; }
    var paths = new List<List<BoundaryPath.Edge>>();
    foreach (var p in h.Paths)
    {
        // Paths without boundary entities are cloned unchanged, so the result shares no edge
        // objects with the hatch.
        if (p.Entities.Count == 0) { paths.Add(p.Edges.Select(x => x.Clone()).ToList()); continue; } // không có đối tượng biên — edge tự đủ
        // A boundary entity whose Document is no longer doc counts as removed, and the rebuild
        // stops.
        if (p.Entities.Any(e => e == null || e.Document != doc)) { why = "đối tượng biên đã xóa"; return null; }
        List<HSeg> circle = null; var segs = new List<HSeg>();
        bool bad = false;
        // One entity that can't be converted marks the path bad, which sends it to Retrace instead
        // of Chain.
        foreach (var e in p.Entities) { var s = SegsOf(e, sh, out var wy); if (s == null) { bad = true; break; } segs.AddRange(s); }
        if (!bad && segs.Count == 1 && segs[0].Full) circle = segs;
        else if (!bad && segs.Count > 0) circle = Chain(segs);
        // Chuỗi hỏng thì dò lại vùng.
        if (circle == null) { circle = Retrace(p, sh, out why); if (circle == null) return null; }
        // Matching the stored direction and start lets an unchanged boundary rebuild to the same
        // edges, so Same can compare them pair by pair.
        Orient(circle, p);
        paths.Add(ToEdges(circle, p.IsPolyline, p));
    }
    return paths;
}

// Dò lại vùng từ đối tượng biên quanh một điểm nằm trong vòng cũ; lấy vòng dương lớn nhất.
static List<HSeg> Retrace(BoundaryPath p, int sh, out string why)
{
    // The stored loop only supplies a seed point: it is flattened by Poly and a point inside it is
    // found, then HatchBoundary.Find traces from there through the entities' current segments.
    why = null;
    var old = OldSegs(p);
    if (old == null || old.Count == 0) { why = "vòng cũ không đọc được"; return null; }
    var segs = new List<Seg>();
    foreach (var e in p.Entities) HatchBoundary.Collect(e, segs);
    if (segs.Count == 0) { why = "biên rỗng"; return null; }
    // For a hatch facing −Z, X is negated. Arcs get start angle π − A0 and a negated sweep, so
    // they trace the mirrored curve.
    if (sh < 0)
        segs = segs.Select(s => s.IsArc ? Seg.Arc(-s.Cx, s.Cy, s.R, Math.PI - s.A0, -s.Sw) : Seg.Line(-s.X0, s.Y0, -s.X1, s.Y1)).ToList();
    if (!InsidePoint(Poly(old), out double x, out double y)) { why = "không tìm được điểm trong vòng cũ"; return null; }
    double ext = 1;
    foreach (var s in segs) ext = Math.Max(ext, Math.Max(Math.Max(Math.Abs(s.X0), Math.Abs(s.Y0)), Math.Max(Math.Abs(s.X1), Math.Abs(s.Y1))));
    // The tolerance scales with the largest coordinate, with a floor of 1e-6. Coordinates up to
    // 1000 keep the floor, and 1e4 gives 1e-5.
    var res = HatchBoundary.Find(segs, x, y, Math.Max(1e-6, 1e-9 * ext), out string err);
    if (res == null) { why = "dò lại vùng không được: " + err; return null; }
    // Only loops with positive area are candidates, and the largest one is kept.
    var best = res.Paths.Where(l => HatchBoundary.Area(l) > 0).OrderByDescending(l => HatchBoundary.Area(l)).FirstOrDefault();
    if (best == null) { why = "dò lại vùng không được"; return null; }
    return best.Select(s => s.IsArc
        ? new HSeg { Ax = s.X0, Ay = s.Y0, Bx = s.X1, By = s.Y1, Bulge = Math.Tan(s.Sw / 4), Cx = s.Cx, Cy = s.Cy, R = s.R, Arc = true }
        : new HSeg { Ax = s.X0, Ay = s.Y0, Bx = s.X1, By = s.Y1 }).ToList();
}

// Đa giác xấp xỉ; cung chia mỗi bước tối đa 8°.
static List<double[]> Poly(List<HSeg> loop)
{
    // Straight segments add only their start point, because the next segment closes them. Arcs add
    // n points from the start angle, leaving out the end point, with n at least 2.
    var P = new List<double[]>();
    foreach (var s in loop)
    {
        if (!s.Arc || Math.Abs(s.Bulge) < 1e-12) { P.Add(new[] { s.Ax, s.Ay }); continue; }
        double a0 = Math.Atan2(s.Ay - s.Cy, s.Ax - s.Cx);
        // A Full circle's bulge sign sets the direction of one whole turn. Other arcs recover
        // their sweep as 4·atan(bulge), so a bulge of 1 gives π.
        double sw = s.Full ? Math.Sign(s.Bulge) * 2 * Math.PI : 4 * Math.Atan(s.Bulge);
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sw) / 0.13962634015954636));
        for (int i = 0; i < n; i++)
        {
            double t = a0 + sw * i / n;
            P.Add(new[] { s.Cx + s.R * Math.Cos(t), s.Cy + s.R * Math.Sin(t) });
        }
    }
    return P;
}

static bool InPoly(List<double[]> P, double x, double y)
{
    bool inside = false;
    // Even-odd ray cast: each edge that straddles y and crosses to the right of x toggles the
    // result. The straddle test also keeps horizontal edges out of the division.
    for (int i = 0, j = P.Count - 1; i < P.Count; j = i++)
        if ((P[i][1] > y) != (P[j][1] > y) && x < (P[j][0] - P[i][0]) * (y - P[i][1]) / (P[j][1] - P[i][1]) + P[i][0])
            inside = !inside;
    return inside;
}

// Trọng tâm nếu nằm trong; không thì giữa khoảng rộng nhất trên vài đường quét ngang.
static bool InsidePoint(List<double[]> P, out double x, out double y)
{
    x = y = 0;
    if (P.Count < 3) return false;
    double a2 = 0, sx = 0, sy = 0, lo = double.MaxValue, hi = double.MinValue;
    for (int i = 0, j = P.Count - 1; i < P.Count; j = i++)
    {
        // Shoelace terms: a2 sums twice the signed area and sx, sy the centroid numerators, giving
        // the centroid sx/(3·a2), sy/(3·a2). lo and hi record the Y range for the fallback.
        double cr = P[j][0] * P[i][1] - P[i][0] * P[j][1];
        a2 += cr;
        sx += (P[j][0] + P[i][0]) * cr;
        sy += (P[j][1] + P[i][1]) * cr;
        lo = Math.Min(lo, P[i][1]); hi = Math.Max(hi, P[i][1]);
    }
    if (Math.Abs(a2) > 1e-12)
    {
        x = sx / (3 * a2); y = sy / (3 * a2);
        // The centroid of a concave outline can fall outside it, so it is tested before use.
        if (InPoly(P, x, y)) return true;
    }
    // Fallback scan lines sit at fixed fractions of the height, middle first. On each line, the
    // sorted crossings pair up into interior spans, and the midpoint of the widest span is
    // returned.
    foreach (double f in new[] { 0.5, 0.37, 0.63, 0.21, 0.79 })
    {
        double yy = lo + (hi - lo) * f;
        var xs = new List<double>();
        for (int i = 0, j = P.Count - 1; i < P.Count; j = i++)
            if ((P[i][1] > yy) != (P[j][1] > yy))
                xs.Add((P[j][0] - P[i][0]) * (yy - P[i][1]) / (P[j][1] - P[i][1]) + P[i][0]);
        xs.Sort();
        double best = 0;
        for (int k = 0; k + 1 < xs.Count; k += 2)
            if (xs[k + 1] - xs[k] > best) { best = xs[k + 1] - xs[k]; x = (xs[k] + xs[k + 1]) / 2; y = yy; }
        if (best > 0) return true;
    }
    return false;
}

// Nối các đoạn thành một vòng kín; null nếu không nối được.
static List<HSeg> Chain(List<HSeg> segs)
{
    // Works greedily from the first segment: it repeatedly takes the first remaining segment whose
    // start meets the loop end within tol, or else one whose end meets it, which is then reversed.
    // For example, a drawing reaching 1e6 gives tol = 1e-3.
    double ext = 0;
    foreach (var s in segs) ext = Math.Max(ext, Math.Max(Math.Max(Math.Abs(s.Ax), Math.Abs(s.Ay)), Math.Max(Math.Abs(s.Bx), Math.Abs(s.By))));
    double tol = Math.Max(1e-6, 1e-9 * ext);
    var rest = new List<HSeg>(segs.Skip(1));
    var loop = new List<HSeg> { segs[0] };
    Func<double, double, double, double, bool> eq = (ax, ay, bx, by) => Math.Abs(ax - bx) <= tol && Math.Abs(ay - by) <= tol;
    bool flipped = false;
    while (rest.Count > 0)
    {
        var last = loop[loop.Count - 1];
        int idx = -1; bool rev = false;
        for (int i = 0; i < rest.Count && idx < 0; i++)
        {
            if (eq(rest[i].Ax, rest[i].Ay, last.Bx, last.By)) { idx = i; rev = false; }
            else if (eq(rest[i].Bx, rest[i].By, last.Bx, last.By)) { idx = i; rev = true; }
        }
        if (idx < 0)
        {
            // If nothing attaches to the first segment, it is reversed once to try its other end.
            // Any later gap fails the chain.
            if (loop.Count == 1 && !flipped) { loop[0] = Rev(loop[0]); flipped = true; }
            else return null;
        }
        else
        {
            loop.Add(rev ? Rev(rest[idx]) : rest[idx]);
            rest.RemoveAt(idx);
        }
    }
    var first = loop[0]; var end = loop[loop.Count - 1];
    // The last end must meet the first start, or the loop is not closed.
    if (!eq(first.Ax, first.Ay, end.Bx, end.By)) return null;
    return loop;
}

// Diện tích có dấu (dương = ngược chiều kim đồng hồ).
static double Area(List<HSeg> loop)
{
    // Each chord adds its shoelace term, and each arc adds the segment between chord and arc, r²(θ
    // − sin θ) before halving. For example, a half circle of radius 1 has θ = π, which adds π and
    // gives π/2 after halving. A Full segment returns the signed disk area at once.
    double a = 0;
    foreach (var s in loop)
    {
        if (s.Full) return Math.Sign(s.Bulge) * Math.PI * s.R * s.R;
        a += s.Ax * s.By - s.Bx * s.Ay;
        if (s.Arc && Math.Abs(s.Bulge) > 1e-12)
        {
            double th = 4 * Math.Atan(Math.Abs(s.Bulge));
            a += Math.Sign(s.Bulge) * s.R * s.R * (th - Math.Sin(th));
        }
    }
    return a / 2;
}

// Giữ chiều và điểm bắt đầu của vòng cũ.
static void Orient(List<HSeg> loop, BoundaryPath p)
{
    var old = OldSegs(p);
    if (old == null || old.Count == 0) return;
    if (loop.Count == 1 && loop[0].Full)
    {
        var c = loop[0];
        // For a whole circle, the direction comes from the stored area sign, and the start moves
        // to the angle of the old first start point.
        if (Area(old) < 0) c.Bulge = -1;
        double t = Math.Atan2(old[0].Ay - c.Cy, old[0].Ax - c.Cx);
        c.Ax = c.Bx = c.Cx + c.R * Math.Cos(t);
        c.Ay = c.By = c.Cy + c.R * Math.Sin(t);
        loop[0] = c;
        return;
    }
    double ao = Area(old), an = Area(loop);
    // Opposite area signs mean opposite traversal. Reversing the order and every segment keeps the
    // loop connected.
    if (ao * an < 0)
    {
        loop.Reverse();
        for (int i = 0; i < loop.Count; i++) loop[i] = Rev(loop[i]);
    }
    // The loop is rotated to begin at the segment whose start is nearest, by Manhattan distance,
    // to the old first start.
    int at = 0; double best = double.MaxValue;
    for (int i = 0; i < loop.Count; i++)
    {
        double d = Math.Abs(loop[i].Ax - old[0].Ax) + Math.Abs(loop[i].Ay - old[0].Ay);
        if (d < best) { best = d; at = i; }
    }
    if (at > 0)
    {
        var rot = loop.Skip(at).Concat(loop.Take(at)).ToList();
        loop.Clear();
        loop.AddRange(rot);
    }
}

// Đọc vòng biên hiện có trong hatch; null nếu gặp loại edge không đọc được.
static List<HSeg> OldSegs(BoundaryPath p)
{
    // Reads stored edges into the same segment form Rebuild produces. It returns null on any other
    // edge type, so callers can tell an unreadable loop from an empty one.
    var r = new List<HSeg>();
    foreach (var edge in p.Edges)
    {
        switch (edge)
        {
            case BoundaryPath.Line l:
                r.Add(new HSeg { Ax = l.Start.X, Ay = l.Start.Y, Bx = l.End.X, By = l.End.Y });
                break;
            case BoundaryPath.Arc a:
            {
                double dir = a.CounterClockWise ? 1 : -1;
                // For clockwise edges, the stored angles are negated before cos and sin, and dir
                // turns the positive sweep into a negative bulge.
                double s0 = dir * a.StartAngle, s1 = dir * a.EndAngle;
                double sw = a.EndAngle - a.StartAngle; if (sw < 0) sw += 2 * Math.PI;
                var h = new HSeg
                {
                    Ax = a.Center.X + a.Radius * Math.Cos(s0), Ay = a.Center.Y + a.Radius * Math.Sin(s0),
                    Bx = a.Center.X + a.Radius * Math.Cos(s1), By = a.Center.Y + a.Radius * Math.Sin(s1),
                    Cx = a.Center.X, Cy = a.Center.Y, R = a.Radius, Arc = true
                };
                // A sweep within 1e-9 of a full turn becomes a Full segment.
                if (sw >= 2 * Math.PI - 1e-9) { h.Full = true; h.Bulge = dir; }
                else h.Bulge = dir * Math.Tan(sw / 4);
                r.Add(h);
                break;
            }
            case BoundaryPath.Polyline pl:
            {
                int n = pl.Vertices.Count;
                int segN = pl.IsClosed ? n : n - 1;
                for (int i = 0; i < segN; i++)
                {
                    var v = pl.Vertices[i]; var w = pl.Vertices[(i + 1) % n];
                    // Polyline vertices carry their bulge in Z. Center runs only for a nonzero
                    // bulge between distinct points.
                    var h = new HSeg { Ax = v.X, Ay = v.Y, Bx = w.X, By = w.Y, Bulge = v.Z };
                    if (Math.Abs(v.Z) > 1e-12 && (Math.Abs(v.X - w.X) > 1e-12 || Math.Abs(v.Y - w.Y) > 1e-12)) Center(ref h);
                    r.Add(h);
                }
                break;
            }
            default:
                return null;
        }
    }
    return r;
}

/// <summary>
/// In polyline form, a whole circle becomes two opposite vertices each bulging ±1, that is, two
/// half circles. For example, center (0,0) and start (1,0) give the second vertex (−1,0).
/// </summary>
static List<BoundaryPath.Edge> ToEdges(List<HSeg> loop, bool poly, BoundaryPath old)
{
    var r = new List<BoundaryPath.Edge>();
    if (poly && loop.Count == 1 && loop[0].Full)
    {
        var c = loop[0];
        var pl = new BoundaryPath.Polyline { IsClosed = true };
        double bu = c.Bulge > 0 ? 1 : -1;
        pl.Vertices.Add(new XYZ(c.Ax, c.Ay, bu));
        pl.Vertices.Add(new XYZ(2 * c.Cx - c.Ax, 2 * c.Cy - c.Ay, bu));
        r.Add(pl);
        return r;
    }
    if (poly)
    {
        var pl = new BoundaryPath.Polyline { IsClosed = true };
        foreach (var s in loop) pl.Vertices.Add(new XYZ(s.Ax, s.Ay, s.Arc ? s.Bulge : 0));
        r.Add(pl);
        return r;
    }
    foreach (var s in loop)
    {
        if (!s.Arc || Math.Abs(s.Bulge) < 1e-12)
        {
            r.Add(new BoundaryPath.Line { Start = new XY(s.Ax, s.Ay), End = new XY(s.Bx, s.By) });
            continue;
        }
        // Arc edges get a start angle normalized to [0, 2π) and an end angle equal to the start
        // plus the positive sweep. The angle is negated for clockwise arcs, which is the inverse
        // of how OldSegs reads them.
        bool ccw = s.Bulge > 0;
        double dir = ccw ? 1 : -1;
        double sw = s.Full ? 2 * Math.PI : 4 * Math.Atan(Math.Abs(s.Bulge));
        double a0 = dir * Math.Atan2(s.Ay - s.Cy, s.Ax - s.Cx);
        while (a0 < 0) a0 += 2 * Math.PI;
        while (a0 >= 2 * Math.PI) a0 -= 2 * Math.PI;
        r.Add(new BoundaryPath.Arc { Center = new XY(s.Cx, s.Cy), Radius = s.R, StartAngle = a0, EndAngle = a0 + sw, CounterClockWise = ccw });
    }
    return r;
}

// So vòng mới với vòng đang lưu; dev = sai lệch lớn nhất.
public static bool Same(Hatch h, List<List<BoundaryPath.Edge>> paths, out double dev)
{
    // Both sides go through OldSegs, so segments are compared pair by pair in order. Any count or
    // kind mismatch sets dev to double.MaxValue, and two unreadable paths at the same index are
    // skipped.
    dev = 0;
    if (paths.Count != h.Paths.Count) { dev = double.MaxValue; return false; }
    for (int k = 0; k < paths.Count; k++)
    {
        var a = OldSegs(h.Paths[k]);
        var b = OldSegs(new BoundaryPath(paths[k]));
        if (a == null || b == null)
        {
            if (a != null || b != null) { dev = double.MaxValue; return false; }
            continue;
        }
        if (a.Count != b.Count) { dev = double.MaxValue; return false; }
        for (int i = 0; i < a.Count; i++)
        {
            dev = Math.Max(dev, Math.Max(Math.Max(Math.Abs(a[i].Ax - b[i].Ax), Math.Abs(a[i].Ay - b[i].Ay)), Math.Max(Math.Abs(a[i].Bx - b[i].Bx), Math.Abs(a[i].By - b[i].By))));
            // A line paired with an arc fails only if one of them has a real bulge, so a polyline
            // vertex with bulge 0 matches a plain line.
            if (a[i].Arc != b[i].Arc && (Math.Abs(a[i].Bulge) > 1e-9 || Math.Abs(b[i].Bulge) > 1e-9)) { dev = double.MaxValue; return false; }
            if (a[i].Arc && b[i].Arc)
                dev = Math.Max(dev, Math.Max(Math.Abs(a[i].Cx - b[i].Cx) + Math.Abs(a[i].Cy - b[i].Cy), Math.Abs(a[i].R - b[i].R)));
        }
    }
    // Acceptance tolerance is max(1e-7, 1e-10·largest stored coordinate).
    double ext = 1;
    foreach (var p in h.Paths)
        foreach (var s in OldSegs(p) ?? new List<HSeg>())
            ext = Math.Max(ext, Math.Max(Math.Abs(s.Ax), Math.Abs(s.Ay)));
    return dev <= Math.Max(1e-7, 1e-10 * ext);
}

// Ghi vòng mới vào các path có đối tượng biên.
public static void Apply(Hatch h, List<List<BoundaryPath.Edge>> paths)
{
    // Paths without boundary entities are left untouched, and the edges of every other path are
    // replaced whole.
    for (int i = 0; i < paths.Count && i < h.Paths.Count; i++)
    {
        var p = h.Paths[i];
        if (p.Entities.Count == 0) continue;
        p.Edges.Clear();
        foreach (var e in paths[i]) p.Edges.Add(e);
    }
}

/// <summary>
/// Per-document result of Precompute. Because the table is a ConditionalWeakTable, an entry doesn't
/// keep its document alive.
/// </summary>
static readonly ConditionalWeakTable<CadDocument, HashSet<Hatch>> pre = new ConditionalWeakTable<CadDocument, HashSet<Hatch>>();

public static void Precompute(CadDocument doc)
{
    var set = Consistent(doc);
    pre.AddOrUpdate(doc, set);
}

public static HashSet<Hatch> Take(CadDocument doc)
{
    // The cached set is handed out once and then removed, so later calls recompute.
    if (pre.TryGetValue(doc, out var set)) { pre.Remove(doc); return set; }
    return Consistent(doc);
}

// Các hatch liên kết mà biên đang lưu khớp với đối tượng biên.
public static HashSet<Hatch> Consistent(CadDocument doc)
{
    // Block records whose names start with "*" are skipped, except those starting with
    // *Model_Space or *Paper_Space, compared case-insensitively.
    var r = new HashSet<Hatch>(ReferenceEqualityComparer.Instance);
    foreach (var br in doc.BlockRecords)
    {
        if (br.Name.StartsWith("*") && !br.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) && !br.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)) continue;
        foreach (var h in br.Entities.OfType<Hatch>())
            if (Check(h, doc)) r.Add(h);
    }
    return r;
}

public static bool Check(Hatch h, CadDocument doc)
{
    // Requires an associative hatch with at least one linked path, and each linked entity must be
    // non-null with the hatch in its Reactors. Only then is the loop rebuilt and compared.
    if (!h.IsAssociative || h.Paths.All(p => p.Entities.Count == 0)) return false;
    if (h.Paths.Any(p => p.Entities.Any(e => e == null || !e.Reactors.Contains(h)))) return false;
    var paths = Rebuild(h, doc, out string why);
    return paths != null && Same(h, paths, out double dev);
}

// follow: hatch có đối tượng biên bị chạm; loose: hatch bị chạm mà không kèm đối tượng biên nào.
public static void Find(IEnumerable<Entity> touched, CadDocument doc, out List<Hatch> follow, out List<Hatch> loose)
{
    // A HashSet passed in is used as is, with its own comparer; any other sequence is copied into
    // a reference-equality set.
    var set = touched as HashSet<Entity> ?? new HashSet<Entity>(touched, ReferenceEqualityComparer.Instance);
    var fol = new HashSet<Hatch>(ReferenceEqualityComparer.Instance);
    var lo = new List<Hatch>();
    foreach (var e in set)
    {
        if (e == null || e.Document != doc) continue;
        if (e is Hatch hh && hh.IsAssociative && hh.Paths.Any(p => p.Entities.Count > 0))
        {
            // An associative hatch that was touched while none of its boundary entities were
            // touched is loose.
            if (!hh.Paths.Any(p => p.Entities.Any(set.Contains))) lo.Add(hh);
        }
        // A hatch found through an entity's reactors follows only if it is associative, belongs to
        // doc and lists that entity in a path.
        foreach (var r in e.Reactors)
        {
            if (r is Hatch h && h.IsAssociative && h.Document == doc && h.Paths.Any(p => p.Entities.Contains(e)))
                fol.Add(h);
        }
    }
    follow = fol.ToList();
    loose = lo;
}
}
