/*
 * Implements the TRIM, EXTEND, OFFSET, FILLET and MIRROR drawing edits, plus a three-point arc
 * helper. Curves are read as lists of Seg through Curves.Of, and positions along them use a global
 * parameter: the integer part picks the segment and the fraction is the position inside it, so a
 * list of m segments spans 0 to m. Each operation works out new segment lists, then SetGeom writes
 * them back into the existing entity, or Build makes a new entity that takes its properties from
 * CopyProps. Edits go through CadEditor, and multi-step edits sit between ed.Begin and ed.End in
 * try/finally so End runs even when a step throws. TrimPiece, ExtendPiece and FilletPreview reuse
 * the same geometry to return highlight pieces without editing.
 */
using ACadSharp;
using ACadSharp.Entities;
using Math = System.Math;

namespace Dalmerix.Studio;

/// <summary>Thao tác bản vẽ kiểu AutoCAD: TRIM, EXTEND, OFFSET, FILLET, MIRROR.</summary>
public static class DraftOps
{
    /// <summary>
    /// Shared tolerance for comparing parameters, coordinates and angles throughout the class.
    /// </summary>
    private const double E = 1e-9;

    /// <summary>
    /// Copies the display properties and every extended-data entry onto another entity, so a
    /// rebuilt or split part looks like its source; each extended-data entry is rebuilt from a list
    /// of the source's records under the same application name.
    /// </summary>
    internal static void CopyProps(Entity src, Entity dst)
    {
        dst.Layer = src.Layer; dst.Color = src.Color; dst.LineType = src.LineType;
        dst.LineTypeScale = src.LineTypeScale; dst.LineWeight = src.LineWeight;
        // giữ dữ liệu mở rộng trên bản mới
        foreach (var kv in src.ExtendedData)
            dst.ExtendedData.Add(kv.Key.Name, new ACadSharp.XData.ExtendedData(kv.Value.Records.ToList()));
        dst.Transparency = src.Transparency;
    }

    /// <summary>Ghi đoạn vào hình (giữ layer/màu/kiểu của đối tượng).</summary>
    internal static bool SetGeom(Entity e, List<Seg> segs, bool closed = false)
    {
        // Returns false when the entity type and the segment list do not fit, such as a Line given
        // an arc or two segments, or any type not matched below; callers turn false into an error
        // message.
        switch (e)
        {
            case Line ln when segs.Count == 1 && !segs[0].IsArc:
                ln.StartPoint = new(segs[0].X0, segs[0].Y0, ln.StartPoint.Z);
                ln.EndPoint = new(segs[0].X1, segs[0].Y1, ln.EndPoint.Z);
                return true;
            case Arc arc when segs.Count == 1 && segs[0].IsArc:
                var g = segs[0];
                // Arc entities run counterclockwise from StartAngle to EndAngle, so a clockwise
                // sweep is flipped. Example: A0=1, Sw=-0.5 gives a0=0.5 and a1=1.0, which covers
                // the same curve.
                double a0 = g.Sw >= 0 ? g.A0 : g.A0 + g.Sw, a1 = a0 + Math.Abs(g.Sw);
                // Forcing the +Z normal makes the counterclockwise angles above read the right way
                // in the XY plane.
                arc.Normal = new CSMath.XYZ(0, 0, 1);
                arc.Center = new(g.Cx, g.Cy, arc.Center.Z);
                arc.Radius = g.R;
                arc.StartAngle = Norm(a0); arc.EndAngle = Norm(a1);
                return true;
            case LwPolyline pl:
                // An empty list would leave a polyline with no vertices, so it is refused instead.
                if (segs.Count == 0) return false;
                // pháp tuyến âm: lật trục X và chiều bulge
                double zq = pl.Normal.Z < 0 ? -1 : 1;
                var verts = new List<LwPolyline.Vertex>();
                // Each segment adds its start vertex, and that vertex's bulge describes the arc or
                // straight run to the next vertex.
                foreach (var s in segs)
                    verts.Add(new LwPolyline.Vertex(new CSMath.XY(zq * s.X0, s.Y0))
                    {
                        Bulge = zq * s.BulgeValue,
                    });
                // An open polyline needs its final end point as an extra vertex, while a closed
                // one returns to its first vertex on its own.
                if (!closed)
                {
                    var last = segs[^1];
                    verts.Add(new LwPolyline.Vertex(new CSMath.XY(zq * last.X1, last.Y1)));
                }
                // The old vertex list is replaced as a whole, so any per-vertex widths it had are
                // not kept.
                pl.Vertices.Clear();
                pl.Vertices.AddRange(verts);
                pl.IsClosed = closed;
                return true;
        }
        return false;
    }

    /// <summary>Dựng một đối tượng mới (phần bị tách) từ đoạn, cùng kiểu/thuộc tính nguồn.</summary>
    internal static Entity Build(Entity proto, List<Seg> segs, bool closed = false)
    {
        Entity e;
        // Arc derives from Circle, so the second test leaves arcs out; a circle that still forms
        // one full closed arc comes back as a Circle.
        if (proto is Circle && proto is not Arc && closed && segs.Count == 1 && segs[0].IsArc)
        {
            CopyProps(proto, e = new Circle { Center = new(segs[0].Cx, segs[0].Cy, ((Circle)proto).Center.Z), Radius = segs[0].R });
            return e;
        }
        // One straight segment becomes a Line and one arc becomes an Arc, unless the source is a
        // polyline. Polyline sources keep their constant width, elevation and normal, and
        // everything else with several segments becomes a plain LwPolyline.
        e = segs.Count == 1 && !segs[0].IsArc && proto is not LwPolyline ? new Line()
            : segs.Count == 1 && segs[0].IsArc && proto is not LwPolyline ? new Arc()
            : proto is LwPolyline pp ? new LwPolyline { ConstantWidth = pp.ConstantWidth, Elevation = pp.Elevation, Normal = pp.Normal } : new LwPolyline();
        CopyProps(proto, e);
        // The SetGeom result is not checked here, so a mismatch leaves the new entity with default
        // geometry.
        SetGeom(e, segs, closed);
        return e;
    }

    /// <summary>
    /// Maps any angle into [0, 2π). C# % keeps the sign of the dividend, so -0.5 becomes 2π - 0.5 ≈
    /// 5.783.
    /// </summary>
    private static double Norm(double a)
    {
        a %= Math.PI * 2;
        return a < 0 ? a + Math.PI * 2 : a;
    }

    /// <summary>Dựng các đoạn biên của một thực thể: đường cong thường, hoặc đường bao
    /// ACIS của REGION qua <see cref="AcisOutline" />.</summary>
    public static List<Seg>? EdgeSegs(Entity e)
    {
        // Ordinary curves come from Curves.Of first, and only when it gives null is the entity
        // tried as a REGION.
        var lin = Curves.Of(e, out _);
        if (lin != null) return lin;
        if (e is Region r && r.AcisData != null)
        {
            var segs = new List<Seg>();
            var ol = AcisOutline.From(r.AcisData, r.IsBinaryAcisData);
            // If the outline cannot be read, the list stays empty rather than null, so the region
            // is skipped as a cutter or boundary without any error.
            if (ol.Error == null)
                foreach (var loop in ol.Loops)
                {
                    // Each loop is a flat array of x,y pairs, and j wraps to close it. Four points
                    // give the edges 0→1, 1→2, 2→3 and 3→0, all as straight lines.
                    int n = loop.Length / 2;
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        segs.Add(Seg.Line(loop[2 * i], loop[2 * i + 1], loop[2 * j], loop[2 * j + 1]));
                    }
                }
            return segs;
        }
        return null;
    }

    // ---------------- TRIM ----------------
    public static string? Trim(CadEditor ed, Entity e, double px, double py,
                               IEnumerable<Entity> cutters)
    {
        var segs = Curves.Of(e, out bool closed);
        if (segs == null) return "TRIM chưa hỗ trợ " + e.GetType().Name + " (cắt được: đường thẳng, cung, tròn, đa tuyến)";
        int m = segs.Count;
        var ts = new List<double>();
        foreach (var cut in cutters)
        {
            // An entity is never used to cut itself.
            if (cut == e) continue;
            var cs = EdgeSegs(cut);
            if (cs == null) continue;
            // Each hit's local parameter is clamped to [0,1] and added to the segment index. A hit
            // at 0.25 on segment 2 is stored as 2.25.
            for (int i = 0; i < m; i++)
                foreach (var s in cs)
                    foreach (var x in Curves.Intersect(segs[i], s, false))
                        ts.Add(i + Math.Max(0, Math.Min(1, x[2])));
        }
        ts.Sort();
        // gộp điểm trùng
        var uniq = new List<double>();
        // After sorting, a value within E of the last kept value is dropped, so a hit on a shared
        // vertex that both neighbouring segments report counts once.
        foreach (var t in ts) if (uniq.Count == 0 || t - uniq[^1] > E) uniq.Add(t);

        // tham số của điểm bấm trên đường
        double gp = Curves.NearestParam(segs, px, py, out _);

        List<Seg>? keep1 = null, keep2 = null;
        bool newClosed = false;
        if (!closed)
        {
            // đoạn bị bấm: cắt ở hai giao điểm bao nó (nếu không có thì báo lỗi)
            double lo = 0, hi = m;
            // lo ends up as the nearest hit before the picked point, and hi as the nearest hit
            // after it. Example: m=3, hits {0.5, 2.25} and a pick at 1.4 give lo=0.5 and hi=2.25,
            // so 0..0.5 and 2.25..3 are kept.
            foreach (var t in uniq)
            {
                if (t < gp - E && t > lo) lo = t;
                if (t > gp + E && t < hi) hi = t;
            }
            // If neither side has a hit, both bounds stay at the curve's ends and nothing can be
            // cut.
            if (lo <= E && hi >= m - E) return "Không có cạnh cắt cắt qua đoạn này";
            if (lo > E) keep1 = Curves.Piece(segs, 0, lo);       // đầu → giao điểm trái
            if (hi < m - E) keep2 = Curves.Piece(segs, hi, m);   // giao điểm phải → cuối
        }
        else
        {
            // On a closed curve, parameter m is the same point as 0, so it is folded back before
            // the duplicates are removed.
            var uts = uniq.Select(t => t >= m - E ? t - m : t)
                          .Where(t => t >= -E).Distinct().OrderBy(t => t).ToList();
            if (uts.Count < 2) return "Đường kín cần ít nhất hai giao điểm để cắt";
            // cắt mở đường kín: giữ phần từ b vòng tới a, bỏ phần bao điểm bấm
            double a = uts.Where(t => t < gp - E).DefaultIfEmpty(uts[^1]).Max();
            double b = uts.Where(t => t > gp + E).DefaultIfEmpty(uts[0]).Min();
            // Adding m lets the kept piece run across the seam. Example: m=4, hits {1,3}, pick at
            // 2: a=1 and b=3, so aa becomes 5 and the piece 3..5 runs through the start point.
            double aa = a; if (aa <= b + E) aa += m;
            keep1 = Curves.Piece(segs, b, aa);
        }
        // When only the right part survives, it moves into keep1 so that keep1 is always the part
        // written back to the entity.
        if (keep1 == null && keep2 != null) { keep1 = keep2; keep2 = null; }

        ed.Begin("Cắt (TRIM)");
        try
        {
            // Nothing is left to keep, so the whole entity is deleted.
            if (keep1 == null || keep1.Count == 0) { ed.Delete(new[] { e }); return null; }
            // Circles and other closed non-polyline curves must change type after the cut, so they
            // are replaced by a new entity instead of being edited in place.
            if (e is Circle && e is not Arc || (closed && e is not LwPolyline))
            {
                var ne = Build(e, keep1, false);
                ed.Delete(new[] { e });
                ed.AddEntities(new List<Entity> { ne }, "Cắt (TRIM)");
            }
            else
            {
                // newClosed is never set to true, so a trimmed closed polyline is written back as
                // open.
                var newSegs = keep1; bool ok = true;
                ed.EditProps(new[] { e }, x => ok = SetGeom(x, newSegs, newClosed), "Cắt (TRIM)");
                if (!ok) return "Không dựng lại được hình sau khi cắt";
            }
            // The part beyond the right hit becomes a separate entity with the same properties.
            if (keep2 != null && keep2.Count > 0)
                ed.AddEntities(new List<Entity> { Build(e, keep2, false) }, "Cắt (TRIM) — phần tách");
        }
        finally { ed.End(); }
        return null;
    }

    /// <summary>Đoạn bị bấm sẽ bị TRIM cắt bỏ (để tô màu đỏ) — null nếu không giao cạnh cắt.</summary>
    public static List<Seg>? TrimPiece(Entity e, double px, double py, IEnumerable<Entity> cutters)
    {
        // Runs the same hit search as Trim but returns the part that would be removed, for
        // highlighting.
        var segs = Curves.Of(e, out bool closed);
        if (segs == null) return null;
        int m = segs.Count;
        var ts = new List<double>();
        foreach (var cut in cutters)
        {
            if (cut == e) continue;
            var cs = EdgeSegs(cut);
            if (cs == null) continue;
            for (int i = 0; i < m; i++)
                foreach (var s in cs)
                    foreach (var x in Curves.Intersect(segs[i], s, false))
                        ts.Add(i + Math.Max(0, Math.Min(1, x[2])));
        }
        ts.Sort();
        var uniq = new List<double>();
        foreach (var t in ts) if (uniq.Count == 0 || t - uniq[^1] > E) uniq.Add(t);
        double gp = Curves.NearestParam(segs, px, py, out _);
        if (!closed)
        {
            double lo = 0, hi = m;
            foreach (var t in uniq)
            {
                if (t < gp - E && t > lo) lo = t;
                if (t > gp + E && t < hi) hi = t;
            }
            // With no bounding hits, the whole curve is returned if it meets any cutter at all,
            // and null if it meets none.
            if (lo <= E && hi >= m - E) return uniq.Count != 0 ? Curves.Piece(segs, 0, m) : null;
            return Curves.Piece(segs, lo, hi);
        }
        var uts = uniq.Select(t => t >= m - E ? t - m : t)
                      .Where(t => t >= -E).Distinct().OrderBy(t => t).ToList();
        if (uts.Count < 2) return null;
        double a = uts.Where(t => t < gp - E).DefaultIfEmpty(uts[^1]).Max();
        double b = uts.Where(t => t > gp + E).DefaultIfEmpty(uts[0]).Min();
        // Shifting b by m lets the removed piece run from a across the seam; this is the
        // complement of the piece Trim keeps.
        if (b <= a + E) b += m;
        return Curves.Piece(segs, a, b);
    }

    // ---------------- EXTEND ----------------
    public static string? Extend(CadEditor ed, Entity e, double px, double py,
                                 IEnumerable<Entity> bounds)
    {
        var err = ExtendGeom(e, px, py, bounds, out var all, out _);
        if (err != null) return err;
        bool ok = true;
        // ExtendGeom sets all whenever it returns no error, so the null-forgiving use is covered
        // by the check above.
        ed.EditProps(new[] { e }, x => ok = SetGeom(x, all!, false), "Kéo dài (EXTEND)");
        if (!ok) return "Không dựng lại được hình";
        return null;
    }

    /// <summary>Phần sẽ kéo dài thêm (tô đỏ) — chính đoạn mới nối vào.</summary>
    public static List<Seg>? ExtendPiece(Entity e, double px, double py,
                                         IEnumerable<Entity> bounds)
    {
        // Only the newly added segment is returned, and any exception during preview simply yields
        // no highlight.
        try { return ExtendGeom(e, px, py, bounds, out _, out var a) == null ? new List<Seg> { a } : null; }
        catch { return null; }
    }

    private static string? ExtendGeom(Entity e, double px, double py,
                                      IEnumerable<Entity> bounds, out List<Seg>? all, out Seg added)
    {
        all = null; added = default;
        var segs = Curves.Of(e, out bool closed);
        if (segs == null) return "EXTEND chưa hỗ trợ " + e.GetType().Name;
        if (closed) return "Đường kín không kéo dài được";
        int m = segs.Count;
        // The pick chooses the end: a nearest parameter past half the length means the last
        // segment grows, otherwise the first. With m=3, a pick at 2.1 is past 1.5, so the end
        // grows.
        bool atEnd = Curves.NearestParam(segs, px, py, out _) > m / 2.0;
        var last = atEnd ? segs[^1] : segs[0];
        double best = double.NaN, bx = 0, by = 0;
        // cung: tham số ứng với một vòng đầy đủ — giới hạn cho giao điểm
        double lastMax = last.IsArc ? 2 * Math.PI / Math.Abs(last.Sw) : double.MaxValue;
        foreach (var b in bounds)
        {
            if (b == e) continue;
            var bs = EdgeSegs(b); if (bs == null) continue;
            foreach (var s in bs)
                foreach (var x in Curves.Intersect(last, s, true))
                {
                    double t = x[2];
                    // Hits on the existing segment are skipped. A line end accepts t>1 and a line
                    // start accepts t<0. An arc accepts only t in (1, lastMax), because going
                    // backward from its start shows up as t just below lastMax.
                    if (last.IsArc ? t <= 1 + 1e-9 || t >= lastMax - E : atEnd ? t <= 1 + 1e-9 : t >= -E) continue;
                    // chọn giao điểm gần mút nhất
                    if (atEnd ? double.IsNaN(best) || t < best : double.IsNaN(best) || t > best)
                    { best = t; bx = x[0]; by = x[1]; }
                }
        }
        // No boundary crosses the extended line or circle in the chosen direction.
        if (double.IsNaN(best)) return "Không có đường nào để kéo tới";
        Seg newLast;
        if (!last.IsArc)
        {
            // The moved endpoint lands on the hit, and added is the gap between the old end and
            // the hit.
            newLast = atEnd ? Seg.Line(last.X0, last.Y0, bx, by) : Seg.Line(bx, by, last.X1, last.Y1);
            added = atEnd ? Seg.Line(last.X1, last.Y1, bx, by) : Seg.Line(bx, by, last.X0, last.Y0);
        }
        else
        {
            // giữ chiều quay của cung
            newLast = atEnd ? Seg.Arc(last.Cx, last.Cy, last.R, last.A0, last.Sw * best)
                            : Seg.Arc(last.Cx, last.Cy, last.R, last.A0 + last.Sw * (best - lastMax), last.Sw * (1 + lastMax - best));
            added = atEnd ? Seg.Arc(last.Cx, last.Cy, last.R, last.A0 + last.Sw, last.Sw * (best - 1))
                          : Seg.Arc(last.Cx, last.Cy, last.R, last.A0 + last.Sw * (best - lastMax), last.Sw * (lastMax - best));
        }
        // Only the first or last segment is replaced, and the rest of the curve stays as it was.
        all = segs.ToList();
        all[atEnd ? m - 1 : 0] = newLast;
        return null;
    }

    // ---------------- OFFSET ----------------
    /// <summary>Offset một đoạn cơ sở: tịnh tiến (thẳng) hoặc đổi bán kính (cung).</summary>
    private static Seg OffsetSeg(Seg s, double d, out string? err)
    {
        // A positive d moves a line to the left of its direction. An arc's radius shrinks by d
        // when it sweeps counterclockwise and grows when it sweeps clockwise.
        err = null;
        if (!s.IsArc)
        {
            var dir = s.Dir(0);
            double nx = -dir.Y * d, ny = dir.X * d;
            return Seg.Line(s.X0 + nx, s.Y0 + ny, s.X1 + nx, s.Y1 + ny);
        }
        double r2 = s.R - d * Math.Sign(s.Sw);
        // An arc that would collapse returns the unchanged segment with an error, and callers skip
        // or reject it.
        if (r2 <= E) { err = "Khoảng offset lớn hơn bán kính cung"; return s; }
        return Seg.Arc(s.Cx, s.Cy, r2, s.A0, s.Sw);
    }

    public static List<Entity>? Offset(Entity e, double d, double px, double py, out string? err)
    {
        err = null;
        var segs = Curves.Of(e, out bool closed);
        if (segs == null) { err = "OFFSET chưa hỗ trợ " + e.GetType().Name; return null; }
        // The distance must be positive, because the side is taken from the pick rather than from
        // the sign.
        if (d <= 0) { err = "Khoảng offset phải > 0"; return null; }

        // tham số chọn → chia phía đã bấm
        double param = Curves.NearestParam(segs, px, py, out _);
        // Clamping is needed because a pick at the very end gives a parameter of m, whose floor
        // would be past the last segment.
        int si = Math.Min(segs.Count - 1, (int)Math.Floor(param));
        double ls = param - si;
        var s = segs[si];
        var pp = s.At(Math.Max(0, Math.Min(1, ls)));
        var dd = s.Dir(Math.Max(0, Math.Min(1, ls)));
        // The sign of the cross product between the direction and the vector to the pick gives the
        // side. With direction (1,0) and the pick one unit above, the value is 1, which means
        // left.
        double side = Math.Sign(-dd.Y * (px - pp.X) + dd.X * (py - pp.Y));
        // A pick exactly on the curve falls back to the left side.
        if (side == 0) side = 1;

        // Single-piece entities are offset directly, and a circle stays closed, so Build gives
        // back a Circle.
        if (e is Line || e is Arc || e is Circle)
        {
            var os = OffsetSeg(segs[0], side * d, out err);
            if (err != null) return null;
            return new List<Entity> { Build(e, new List<Seg> { os }, closed) };
        }

        // nhiều đoạn: tịnh tiến từng đoạn rồi nối các đỉnh kề bằng giao điểm đường thẳng mở rộng
        var raw = new List<Seg>();
        foreach (var seg in segs)
        {
            // Zero-length segments and arcs that collapse are dropped before the corners are
            // joined.
            if (seg.Length < 1e-12) continue;
            var o = OffsetSeg(seg, side * d, out var sub);
            if (sub != null) continue;
            raw.Add(o);
        }
        if (raw.Count == 0) { err = "Khoảng offset lớn hơn bán kính cung"; return null; }

        int n = raw.Count;
        // corner[i] is the start of raw[i]. An open curve has n+1 slots whose first and last stay
        // null, so its outer ends keep their offset positions.
        var corner = new CSMath.XY?[closed ? n : n + 1];
        for (int index = 0; index < corner.Length; index++)
        {
            if (closed || (index > 0 && index < n))
            {
                var a = raw[(index - 1 + n) % n];
                var b = raw[index % n];
                var want = new CSMath.XY(a.X1, a.Y1);
                var sameEnd = new CSMath.XY(b.X0, b.Y0);
                // Neighbours whose offsets still touch need no corner search.
                if (Math.Abs(want.X - sameEnd.X) < E && Math.Abs(want.Y - sameEnd.Y) < E)
                { corner[index] = want; continue; }
                var cand = Curves.IntersectInf(a, b);
                if (cand.Count > 0)
                {
                    // The infinite lines or circles may meet twice, so the point nearest the
                    // previous segment's end is chosen.
                    corner[index] = cand.OrderBy(c => (c.X - want.X) * (c.X - want.X) + (c.Y - want.Y) * (c.Y - want.Y)).First();
                    continue;
                }
            }
        }

        var res = new List<Seg>();
        for (int i = 0; i < n; i++)
        {
            var o = raw[i];
            // A missing corner falls back to the offset segment's own end points, and the gap is
            // bridged below.
            CSMath.XY p0 = corner[i] ?? new CSMath.XY(o.X0, o.Y0);
            CSMath.XY p1 = (closed ? corner[(i + 1) % n] : corner[i + 1]) ?? new CSMath.XY(o.X1, o.Y1);
            if (!o.IsArc) res.Add(Seg.Line(p0.X, p0.Y, p1.X, p1.Y));
            else
            {
                // Arc end angles are recomputed from the corner points, and the sweep keeps the
                // original turning direction.
                double a0 = Math.Atan2(p0.Y - o.Cy, p0.X - o.Cx);
                double a1 = Math.Atan2(p1.Y - o.Cy, p1.X - o.Cx);
                double sw = o.Sw > 0 ? Norm(a1 - a0) : -Norm(a0 - a1);
                // When both corners fall at the same angle, the arc keeps its original sweep
                // rather than shrinking to zero.
                if (Math.Abs(sw) < 1e-12) sw = o.Sw; // đầy đủ vòng
                res.Add(Seg.Arc(o.Cx, o.Cy, o.R, a0, sw));
            }
            // không có góc chung: nối sang đoạn kế bằng đoạn thẳng
            if (!closed && i == n - 1) continue;
            CSMath.XY? nextCorner = closed ? corner[(i + 1) % n] : corner[i + 1];
            // Where no corner was found, a straight segment joins this end to the next offset
            // segment's start, if they are apart.
            if (nextCorner == null)
            {
                var o2 = raw[(i + 1) % n];
                var last = res[^1];
                if (Math.Abs(last.X1 - o2.X0) > E || Math.Abs(last.Y1 - o2.Y0) > E)
                    res.Add(Seg.Line(last.X1, last.Y1, o2.X0, o2.Y0));
            }
        }
        res = res.Where(s => s.Length > E).ToList();

        // Bẻ tại các chỗ tự cắt, chỉ giữ các phần cách đều đường gốc.
        var valid = Untangle(res, closed, segs, d);
        // Every piece was rejected by Untangle, for example when the distance is larger than the
        // shape can hold.
        if (valid.Count == 0) { err = "Khoảng offset quá lớn — không còn phần nào cách đều đường gốc"; return null; }
        return valid.Select(c => Build(e, c.Item1, c.Item2)).ToList();
    }

    /// <summary>Bẻ đường offset tại các chỗ tự cắt; chỉ giữ các đoạn cách đường gốc ít nhất
    /// khoảng offset rồi nối chúng thành chuỗi.</summary>
    private static List<(List<Seg>, bool)> Untangle(List<Seg> raw, bool closed, List<Seg> src, double d)
    {
        int nn = raw.Count;
        var res = new List<(List<Seg>, bool)>();
        if (nn == 0) return res;
        // dung sai theo độ lớn tọa độ
        double scale = raw.Max(s => Math.Max(Math.Abs(s.X0), Math.Max(Math.Abs(s.Y0), Math.Max(Math.Abs(s.X1), Math.Abs(s.Y1)))));
        // The tolerance grows with the largest coordinate. Coordinates near 1e6 give tol = 1e-3.
        double tol = Math.Max(E, E * scale);
        // band lets a piece sit slightly closer than d and still be kept. d=100 gives 1e-4.
        double band = Math.Max(1e-7, 1e-6 * d);  // bề dày đoạn "bám theo đường gốc" (dung sai sàng lọc)
        // Each offset segment starts with cut parameters 0 and 1, its own ends.
        var cuts = Enumerable.Range(0, nn).Select(_ => new List<double> { 0, 1 }).ToList();
        for (int a = 0; a < nn; a++)
            for (int c = a + 1; c < nn; c++)
            {
                // adjF marks the next segment in order, and adjL marks the closing pair of a
                // closed curve.
                bool adjF = c == a + 1, adjL = closed && a == 0 && c == nn - 1;
                // Overlapping collinear lines have no single crossing, so each end point that lies
                // inside the other segment becomes a cut instead.
                if (!raw[a].IsArc && !raw[c].IsArc && Collinear(raw[a], raw[c], tol))
                {
                    // hai đoạn thẳng chồng nhau/chạm mút: hai mút đoạn này nằm trên đoạn kia
                    foreach (var v in new[] { (X: raw[c].X0, Y: raw[c].Y0), (X: raw[c].X1, Y: raw[c].Y1) })
                    {
                        double t = raw[a].Param(v.X, v.Y);
                        if (t > E && t < 1 - E) cuts[a].Add(t);
                    }
                    foreach (var v in new[] { (X: raw[a].X0, Y: raw[a].Y0), (X: raw[a].X1, Y: raw[a].Y1) })
                    {
                        double t = raw[c].Param(v.X, v.Y);
                        if (t > E && t < 1 - E) cuts[c].Add(t);
                    }
                    continue;
                }
                foreach (var x in Curves.Intersect(raw[a], raw[c], false))
                {
                    double ta = Math.Max(0, Math.Min(1, x[2])), tb = Math.Max(0, Math.Min(1, x[3]));
                    // cặp đoạn kề chạm nhau ở mút chung — không phải chỗ tự cắt
                    if (adjF && ta > 1 - E && tb < E) continue;
                    if (adjL && ta < E && tb > 1 - E) continue;
                    cuts[a].Add(ta); cuts[c].Add(tb);
                }
            }
        var pieces = new List<Seg>();
        var pieceDist = new List<bool>(); // đoạn đủ xa đường gốc để giữ
        for (int a = 0; a < nn; a++)
        {
            // Sorted distinct cuts split each segment into sub-pieces. Slivers shorter than E in
            // parameter or tol in length are skipped.
            var ts = cuts[a].OrderBy(t => t).Distinct().ToList();
            for (int k = 0; k + 1 < ts.Count; k++)
            {
                if (ts[k + 1] - ts[k] < E) continue;
                var p = raw[a].Sub(ts[k], ts[k + 1]);
                if (p.Length < tol) continue;
                var mid = p.At(0.5);
                // A midpoint closer to the source than d - band lies in a self-crossing loop. With
                // d=5, a midpoint only 3 away from the source marks that piece as dropped.
                double dist = src.Min(s => s.Dist(mid.X, mid.Y));
                // bỏ đoạn trùng một đoạn đã có
                bool dup = pieces.Any(q => q.IsArc == p.IsArc
                    && Math.Abs(q.X0 - p.X0) <= tol * 10 && Math.Abs(q.Y0 - p.Y0) <= tol * 10
                    && Math.Abs(q.X1 - p.X1) <= tol * 10 && Math.Abs(q.Y1 - p.Y1) <= tol * 10);
                // Duplicates are still added so that pieces and pieceDist stay aligned index by
                // index, but they are marked as not kept.
                pieces.Add(p);
                pieceDist.Add(!dup && dist >= d - band);
            }
        }

        int m = pieces.Count;
        var kept = new bool[m];
        Func<double, double, double, double, bool> meet = (ax, ay, bx, by) =>
            Math.Abs(ax - bx) <= tol * 10 && Math.Abs(ay - by) <= tol * 10;
        int start = 0;
        // On a closed curve the walk starts at a kept piece whose predecessor is dropped, so a run
        // is not split at index 0; if every piece is kept, the walk starts at 0.
        if (closed)
            for (int k2 = 0; k2 < m; k2++)
                if (pieceDist[k2] && !pieceDist[(k2 - 1 + m) % m]) { start = k2; break; }
        for (int o = 0; o < m; o++)
        {
            int kk = (start + o) % m;
            // Every kept piece not yet in a chain starts a new chain.
            if (!pieceDist[kk] || kept[kk]) continue;
            var chain = new List<Seg> { pieces[kk] };
            kept[kk] = true;
            int cur = kk;
            while (true)
            {
                var last = chain[^1];
                int nx = -1;
                // The search moves forward only, wrapping only when the curve is closed, and takes
                // the first unused kept piece whose start meets the chain's end.
                for (int o2 = 1; o2 < m; o2++)
                {
                    int k3 = closed ? (cur + o2) % m : cur + o2;
                    if (k3 >= m) break;
                    if (pieceDist[k3] && !kept[k3] && meet(last.X1, last.Y1, pieces[k3].X0, pieces[k3].Y0))
                    { nx = k3; break; }
                }
                if (nx < 0) break;
                chain.Add(pieces[nx]);
                kept[nx] = true;
                cur = nx;
            }
            var first = chain[0]; var lastP = chain[^1];
            // A chain counts as closed only if it has more than one piece and its end returns to
            // its start.
            bool shut = chain.Count > 1 && meet(first.X0, first.Y0, lastP.X1, lastP.Y1);
            var merged = Merge(chain);
            // On a closed chain, the last and first pieces are joined across the seam when Merge
            // can combine them into one.
            if (shut && merged.Count > 2)
            {
                var j = Merge(new List<Seg> { merged[^1], merged[0] });
                if (j.Count == 1) { merged[0] = j[0]; merged.RemoveAt(merged.Count - 1); }
            }
            res.Add((merged, shut));
        }
        return res;
    }

    private static bool Collinear(Seg a, Seg b, double tol)
    {
        // Distances are measured along a's unit direction, and a degenerate a is never collinear.
        double dx = a.X1 - a.X0, dy = a.Y1 - a.Y0, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-12) return false;
        dx /= len; dy /= len;
        // khoảng cách vuông góc từ hai mút b tới đường a phải gần 0, và hình chiếu phải chồng lên a
        double d0 = Math.Abs((b.X0 - a.X0) * dy - (b.Y0 - a.Y0) * dx);
        double d1 = Math.Abs((b.X1 - a.X0) * dy - (b.Y1 - a.Y0) * dx);
        // Both end points of b must lie within 10·tol of a's line.
        if (d0 > tol * 10 || d1 > tol * 10) return false;
        double t0 = (b.X0 - a.X0) * dx + (b.Y0 - a.Y0) * dy;
        double t1 = (b.X1 - a.X0) * dx + (b.Y1 - a.Y0) * dy;
        double tmin = tol, tmax = len - tol;
        // b's projection must overlap a's interior. With a of length 10, a b projecting onto
        // 10..15 only touches a's end and is rejected.
        return Math.Max(t0, t1) > tmin && Math.Min(t0, t1) < tmax;
    }

    /// <summary>Gộp các đoạn thẳng liền nhau cùng phương (và các cung cùng tâm, cùng bán kính,
    /// cùng chiều) thành một đoạn dài.</summary>
    private static List<Seg> Merge(List<Seg> chain)
    {
        // Only each segment and the previous merged result are compared, so merging depends on the
        // chain order.
        var res = new List<Seg>();
        foreach (var s in chain)
        {
            if (res.Count > 0)
            {
                var p = res[^1];
                if (!p.IsArc && !s.IsArc)
                {
                    double ax = p.X1 - p.X0, ay = p.Y1 - p.Y0, bx = s.X1 - s.X0, by = s.Y1 - s.Y0;
                    double cross = ax * by - ay * bx, dot = ax * bx + ay * by;
                    double lprod = Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by));
                    // Lines merge only when they point the same way and the cross product is tiny
                    // next to their lengths; dot > 0 stops a reversed segment from merging.
                    if (dot > 0 && Math.Abs(cross) <= 1e-12 * lprod)
                    { res[^1] = Seg.Line(p.X0, p.Y0, s.X1, s.Y1); continue; }
                }
                else if (p.IsArc && s.IsArc && Math.Abs(p.Cx - s.Cx) < E && Math.Abs(p.Cy - s.Cy) < E
                    && Math.Abs(p.R - s.R) < E && Math.Sign(p.Sw) == Math.Sign(s.Sw)
                    && Math.Abs(p.Sw + s.Sw) < Math.PI * 2 - 1e-9)
                { res[^1] = Seg.Arc(p.Cx, p.Cy, p.R, p.A0, p.Sw + s.Sw); continue; }
            }
            // Arcs merge when they share center, radius and turning direction and their total
            // sweep stays under a full turn; the merged arc keeps the earlier arc's start angle.
            res.Add(s);
        }
        return res;
    }

    // ---------------- FILLET ----------------
    /// <summary>Đoạn bo tính được: (điểm cắt 1, điểm cắt 2, đoạn 1 có ở phía giữ, đoạn 2 có ở phía giữ, cung bo).</summary>
    private static string? FilletGeom(Line l1, double p1x, double p1y, Line l2, double p2x, double p2y,
        double r, out CSMath.XY t1, out CSMath.XY t2, out bool s1, out bool s2, out Seg? arc)
    {
        t1 = t2 = default; s1 = s2 = false; arc = null;
        // A line cannot be filleted with itself.
        if (l1 == l2) return "Chọn hai đường khác nhau";
        var a = Seg.Line(l1.StartPoint.X, l1.StartPoint.Y, l1.EndPoint.X, l1.EndPoint.Y);
        var b = Seg.Line(l2.StartPoint.X, l2.StartPoint.Y, l2.EndPoint.X, l2.EndPoint.Y);
        // The corner X is where the two infinite lines meet, and none exists when they are
        // parallel.
        var xs = Curves.IntersectInf(a, b);
        if (xs.Count == 0) return "Hai đường song song — không bo được";
        var X = xs[0];
        CSMath.XY Dir(Seg s, double px, double py)
        {
            var dd = s.Dir(0);
            double t = (px - X.X) * dd.X + (py - X.Y) * dd.Y;
            if (Math.Abs(t) < 1e-12)
            {
                var e2 = Math.Abs((s.X0 - X.X) * dd.X + (s.Y0 - X.Y) * dd.Y) > Math.Abs((s.X1 - X.X) * dd.X + (s.Y1 - X.Y) * dd.Y)
                    ? (x: s.X0, y: s.Y0) : (x: s.X1, y: s.Y1);
                t = (e2.x - X.X) * dd.X + (e2.y - X.Y) * dd.Y;
            }
            return t >= 0 ? dd : new(-dd.X, -dd.Y);
        }
        var u1 = Dir(a, p1x, p1y); var u2 = Dir(b, p2x, p2y);
        double cosA = u1.X * u2.X + u1.Y * u2.Y;
        double ang = Math.Acos(Math.Max(-1, Math.Min(1, cosA)));
        // Rays that are parallel or pointing opposite ways leave no corner to round.
        if (ang < E || Math.PI - ang < E) return "Hai đường song song — không bo được";
        // The distance from X to each tangent point is r/tan(ang/2). For a 90° corner with r=2,
        // this is 2.
        double tan = r > 0 ? r / Math.Tan(ang / 2) : 0; // bo chỉ nối (FILLET R=0): hai mút cũ giao nhau
        var tangent1 = new CSMath.XY(X.X + u1.X * tan, X.Y + u1.Y * tan);
        var tangent2 = new CSMath.XY(X.X + u2.X * tan, X.Y + u2.Y * tan);
        t1 = tangent1; t2 = tangent2;
        // bên giữ: phía của đoạn chứa điểm bấm so với đỉnh
        Func<Line, CSMath.XY, bool> keep = (l, d) =>
            (l.StartPoint.X - X.X) * d.X + (l.StartPoint.Y - X.Y) * d.Y >= (l.EndPoint.X - X.X) * d.X + (l.EndPoint.Y - X.Y) * d.Y;
        s1 = keep(l1, u1); s2 = keep(l2, u2);
        if (r > 0)
        {
            // tâm cung nằm trên tia phân giác trong, bán kính R: tiếp xúc cả hai đoạn tại tangent1/2
            double bx = u1.X + u2.X, by = u1.Y + u2.Y, blen = Math.Sqrt(bx * bx + by * by);
            // The center lies r/sin(ang/2) from X along the bisector. For 90° and r=2, this is
            // about 2.828.
            double hyp = r / Math.Sin(ang / 2);
            var c = new CSMath.XY(X.X + bx / blen * hyp, X.Y + by / blen * hyp);
            double ts1 = Math.Atan2(tangent1.Y - c.Y, tangent1.X - c.X);
            double ts2 = Math.Atan2(tangent2.Y - c.Y, tangent2.X - c.X);
            // The counterclockwise sweep from the first tangent angle to the second is taken, and
            // if it exceeds π the arc starts at the second angle instead.
            double sw = Norm(ts2 - ts1);
            double start = ts1;
            if (sw > Math.PI) { start = ts2; sw = Math.PI * 2 - sw; } // chọn cung ngắn
            arc = Seg.Arc(c.X, c.Y, r, start, sw);
        }
        return null;
    }

    /// <summary>Phần sẽ bo: hai đoạn đã rút + cung (hiện rubber-band).</summary>
    public static List<Seg>? FilletPreview(Line l1, double p1x, double p1y, Line l2, double p2x, double p2y,
        double r, bool trim)
    {
        try
        {
            // Any geometry error or exception gives no preview.
            if (FilletGeom(l1, p1x, p1y, l2, p2x, p2y, r, out var t1, out var t2, out bool s1, out bool s2, out var arc) != null) return null;
            var list = new List<Seg>();
            if (trim) // hai đoạn sau khi rút tới chân cung
            {
                // With trimming on, each line is shown from its kept end to its tangent point.
                list.Add(s1 ? Seg.Line(l1.StartPoint.X, l1.StartPoint.Y, t1.X, t1.Y) : Seg.Line(t1.X, t1.Y, l1.EndPoint.X, l1.EndPoint.Y));
                list.Add(s2 ? Seg.Line(l2.StartPoint.X, l2.StartPoint.Y, t2.X, t2.Y) : Seg.Line(t2.X, t2.Y, l2.EndPoint.X, l2.EndPoint.Y));
            }
            if (arc != null) list.Add(arc.Value);
            return list;
        }
        catch { return null; }
    }

    public static string? Fillet(CadEditor ed, Line l1, double p1x, double p1y, Line l2, double p2x, double p2y, double r)
    {
        var err0 = FilletGeom(l1, p1x, p1y, l2, p2x, p2y, r, out var t1, out var t2, out bool s1, out bool s2, out var arc);
        if (err0 != null) return err0;
        ed.Begin(r > 0 ? "Bo góc (FILLET)" : "Nối góc (FILLET)");
        try
        {
            // On each line, the end point on the corner side moves to its tangent point; with r=0
            // both land on the corner X.
            ed.EditProps(new[] { l1 }, x =>
            {
                if (s1) l1.EndPoint = new(t1.X, t1.Y, l1.EndPoint.Z);
                else l1.StartPoint = new(t1.X, t1.Y, l1.StartPoint.Z);
            }, "Bo góc");
            ed.EditProps(new[] { l2 }, x =>
            {
                if (s2) l2.EndPoint = new(t2.X, t2.Y, l2.EndPoint.Z);
                else l2.StartPoint = new(t2.X, t2.Y, l2.StartPoint.Z);
            }, "Bo góc");
            if (arc != null)
            {
                var c = arc.Value;
                // The arc is placed at Z=0 and takes the first line's layer, color and other
                // properties.
                var arce = new Arc { Center = new(c.Cx, c.Cy, 0), Radius = c.R, StartAngle = Norm(c.A0), EndAngle = Norm(c.A0 + c.Sw) };
                CopyProps(l1, arce);
                ed.AddEntities(new List<Entity> { arce }, "Cung bo góc");
            }
        }
        finally { ed.End(); }
        return null;
    }

    // ---------------- MIRROR ----------------
    public static string? Mirror(CadEditor ed, List<Entity> items, double x1, double y1,
                                 double x2, double y2, bool erase)
    {
        // The mirror axis passes through both points, and ux, uy is its unit direction.
        double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < E) return "Hai điểm đường gương trùng nhau";
        double ux = dx / len, uy = dy / len;
        // lý do bỏ qua theo từng loại đối tượng không gương được
        var skipReasons = new SortedDictionary<string, int>();
        ed.Begin("Gương (MIRROR)");
        try
        {
            // ghi nhận các đối tượng chứa cửa để dựng lại sau khi gương
            var doorHosts = KtEdit.DoorHosts(items);
            // With erase, the originals that belong to this document are mirrored in place;
            // otherwise copies made with zero offset are mirrored.
            var edited = erase
                ? items.Where(e => e.Document == ed.Doc).ToList()
                : ed.Copy(items, 0, 0);   // bản đã chép vào bản vẽ; MIRROR chỉ biến đổi tại chỗ
            var mirrored = new List<Entity>();
            foreach (var e in edited)
            {
                string? rs = null;
                // thử gương trên bản sao để biết đối tượng có gương được không
                var tmp = CadEditor.CloneShare(e, ed.Doc);
                try { rs = EntityOps.Mirror(tmp, x1, y1, ux, uy); }
                catch (Exception ex) { rs = ex.Message; }
                if (rs != null)
                    skipReasons[e.GetType().Name + ": " + rs] = skipReasons.TryGetValue(e.GetType().Name + ": " + rs, out int cnt) ? cnt + 1 : 1;
                else mirrored.Add(e);
            }
            if (!erase)
            {
                // bỏ các bản chép không gương được
                var orphans = edited.Except(mirrored).ToList();
                // Copies that could not be mirrored are removed so they do not stay as unmirrored
                // duplicates.
                if (orphans.Count > 0) ed.Delete(orphans);
            }
            if (mirrored.Count > 0)
                ed.EditProps(mirrored, e =>
                {
                    EntityOps.Mirror(e, x1, y1, ux, uy);
                    // A dimension's picture is made again on its mirrored points.
                    if (e is Dimension d && DimGen.CanRebuild(d)) DimGen.Rebuild(d);
                }, "Gương");
            // With erase, door hosts gathered before the edit are rebuilt; otherwise hosts are
            // gathered from the mirrored copies.
            KtEdit.RebuildHosts(ed, erase ? doorHosts : KtEdit.DoorHosts(mirrored));
            string msg = (erase ? "Đã gương " : "Đã gương bản chép ") + mirrored.Count + " đối tượng";
            if (skipReasons.Count > 0)
                msg += " — bỏ qua: " + string.Join("; ", skipReasons.Select(kv => kv.Key + " ×" + kv.Value));
            // Unlike the other edits, success returns a summary message rather than null.
            return msg;
        }
        finally { ed.End(); }
    }

    /// <summary>Cung đi qua 3 điểm.</summary>
    public static Arc? Arc3(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        // d is zero when the points are collinear, and then no circle passes through all three.
        double d = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
        if (Math.Abs(d) < 1e-12) return null;
        double s1 = x1 * x1 + y1 * y1, s2 = x2 * x2 + y2 * y2, s3 = x3 * x3 + y3 * y3;
        // The circumcenter comes from the standard determinant formula, and r is its distance to
        // the first point.
        double cx = (s1 * (y2 - y3) + s2 * (y3 - y1) + s3 * (y1 - y2)) / d;
        double cy = (s1 * (x3 - x2) + s2 * (x1 - x3) + s3 * (x2 - x1)) / d;
        double r = Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy));
        double a1 = Math.Atan2(y1 - cy, x1 - cx), a2 = Math.Atan2(y2 - cy, x2 - cx), a3 = Math.Atan2(y3 - cy, x3 - cx);
        // The arc turns counterclockwise when the middle point comes before the third going
        // counterclockwise from the first. Example: (1,0), (0,1), (-1,0) give angles 0, π/2 and π,
        // so the arc runs from 0 to π; otherwise the start and end angles are swapped.
        bool ccw = Norm(a2 - a1) < Norm(a3 - a1);
        return ccw
            ? new Arc { Center = new(cx, cy, 0), Radius = r, StartAngle = Norm(a1), EndAngle = Norm(a3) }
            : new Arc { Center = new(cx, cy, 0), Radius = r, StartAngle = Norm(a3), EndAngle = Norm(a1) };
    }
}
