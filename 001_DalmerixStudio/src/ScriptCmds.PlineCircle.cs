/*
 * Implements the PLINE command as an iterator that yields Ask prompts and reads each reply from
 * c.R. It keeps a list of mutable vertices plus the pending start and end width, and each option
 * branch appends or edits vertices. When the loop ends, the finally block builds one LwPolyline
 * and adds it with a single AddEntities call. The other helpers support circle and arc commands:
 * bulge and angle math, tangent-tangent-radius centre solving by intersecting offset loci, and Arc
 * construction from start, end and a direction, included angle or radius. The last method calls
 * the command-registration groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

// Các lệnh kiểu AutoCAD. Mọi hàm là command generator: phát Ask cho engine điều
// khiển với R = kết quả.
public static partial class ScriptCmds
{

    // ===== PLINE =====
    // Vẽ polyline: mỗi điểm nhấn thêm một endpoint; LINE ⇄ ARC đổi phân đoạn tiếp theo
    // (đặt bulge ở đỉnh đầu đoạn = tan(góc quét / 4) — DXF convention); constant
    // width bỏ per-vertex đồng bề rộng. Entity AddEntities một lần khi xong.

    static IEnumerable<Ask> PlineCmd(ScriptCtx c)
    {
        // Danh sách đỉnh (x, y, bulge của đoạn sau, bề rộng đầu/cuối)
        var v = new List<PlV>();
        // arc selects how the next picked point is joined. w0 and w1 are the start and end widths
        // of the next segment. Both begin at the remembered "w" value, or 0 when none is stored.
        bool arc = false, closed = false;
        double w0 = c.Mem("w", 0), w1 = w0;
        // Cancelling the first point exits before the try block, so no vertex exists and nothing
        // is drawn.
        yield return c.Point(L("điểm đầu", "Specify start point:"));
        if (c.R.None) yield break;
        // A vertex's bulge and widths describe the segment that leaves it, so they stay at their
        // defaults until a following segment is committed.
        v.Add(new PlV { X = c.R.X, Y = c.R.Y });
        c.Note(L("Bề rộng hiện tại ", "Current line-width is ") + ScriptCtx.F(w0));
        try
        {
            while (true)
            {
                var last = v[^1];
                var from = new XY(last.X, last.Y);
                // tiếp tuyến tại endpoint cuối (để neo tiếp tuyến khi kéo Arc theo rubber)
                double tan = v.Count >= 2
                    ? EndTangent(v[^2].X, v[^2].Y, last.X, last.Y, v[^2].B)
                    : double.NaN;
                // With a single vertex there is no incoming segment, so tan is NaN. The arc
                // branches then use angle 0, which points along +X.
                Ask ask;
                if (!arc)
                {
                    // CLOSE chỉ hiện khi đã có ≥ 2 đỉnh
                    string opts = v.Count >= 2 ? "ARC CLOSE HALFWIDTH LENGTH UNDO WIDTH"
                        : "ARC HALFWIDTH LENGTH UNDO WIDTH";
                    // The option string passed as the third argument is the set of accepted
                    // keywords, so CLOSE can only be chosen once a second vertex exists.
                    ask = c.Point(v.Count >= 2
                        ? L("điểm tiếp hoặc [Arc cung / Close khép kín / Halfwidth nửa bề rộng / Length dài / Undo hoàn tác / Width bề rộng]", "Specify next point or [Arc/Close/Halfwidth/Length/Undo/Width]:")
                        : L("điểm tiếp hoặc [Arc cung / Halfwidth nửa bề rộng / Length dài / Undo hoàn tác / Width bề rộng]", "Specify next point or [Arc/Halfwidth/Length/Undo/Width]:"), from, opts);
                    // The preview closure captures v and last. It redraws the committed segments
                    // from PlSegs and adds a straight candidate segment to the cursor.
                    ask.Rubber = (x, y) =>
                    {
                        var segs = PlSegs(v, false); segs.Add(Seg.Line(last.X, last.Y, x, y));
                        return segs;
                    };
                }
                else
                {
                    ask = c.Point(L("điểm cuối cung hoặc\n[Angle góc / CEnter tâm / CLose khép / Direction hướng / Halfwidth nửa rộng / Line đường / Radius bán kính / Second điểm thứ hai / Undo hoàn tác / Width bề rộng]", "Specify endpoint of arc (hold Ctrl to switch direction) or\n[Angle/CEnter/CLose/Direction/Halfwidth/Line/Radius/Second pt/Undo/Width]:"), from,
                        "ANGLE CENTER CLOSE DIRECTION HALFWIDTH LINE RADIUS SECOND UNDO WIDTH");
                    // The tangent is frozen before the closure so the arc preview stays tangent to
                    // the previous segment, and 0 is used when there is none.
                    double t0 = double.IsNaN(tan) ? 0 : tan;
                    ask.Rubber = (x, y) =>
                    {
                        var segs = PlSegs(v, false);
                        segs.Add(Seg.Bulge(last.X, last.Y, x, y, BulgeTangent(last.X, last.Y, t0, x, y)));
                        return segs;
                    };
                }
                yield return ask;
                // A None reply ends the loop. The finally block still commits whatever was drawn,
                // as with Enter in a drafting prompt.
                if (c.R.None) break;
                if (c.R.Key is null)
                {
                    // A plain pick closes the pending segment. It gets a tangent bulge in arc mode
                    // or 0 in line mode, and takes widths w0→w1. w0 then becomes w1, so after
                    // WIDTH 1 then 3 the first segment tapers 1→3 and later ones are 3→3.
                    last.B = arc ? BulgeTangent(last.X, last.Y, double.IsNaN(tan) ? 0 : tan, c.R.X, c.R.Y) : 0;
                    last.Sw = w0; last.Ew = w1; w0 = w1;
                    v.Add(new PlV { X = c.R.X, Y = c.R.Y });
                }
                else if (c.R.Is("UNDO"))
                {
                    // Removing the last vertex leaves the new last vertex with no outgoing
                    // segment, so its bulge is cleared. Its stored widths and the pending w0/w1
                    // are left as they are.
                    if (v.Count > 1) { v.RemoveAt(v.Count - 1); v[^1].B = 0; }
                    else c.Note(L("Đã về điểm đầu", "All segments already undone."));
                }
                else if (c.R.Is("ARC")) arc = true;
                else if (c.R.Is("LINE")) arc = false;
                else if (c.R.Is("WIDTH") || c.R.Is("HALFWIDTH"))
                {
                    // In half-width mode the prompts show and accept half values, and dividing by
                    // k stores full widths. For example, a half-width of 0.5 gives s0 = 1.
                    bool half = c.R.Is("HALFWIDTH"); double k = half ? 0.5 : 1;
                    yield return c.Number(half ? L("nửa bề rộng đầu", "Specify starting half-width") : L("bề rộng đầu", "Specify starting width"), w0 * k, from, dist: true);
                    // Cancelling the starting width leaves both widths unchanged.
                    if (c.R.None) continue;
                    double s0 = c.R.Num / k;
                    yield return c.Number(half ? L("nửa bề rộng cuối", "Specify ending half-width") : L("bề rộng cuối", "Specify ending width"), s0 * k, from, dist: true);
                    // The ending prompt defaults to the starting width, and cancelling it keeps
                    // the segment at a uniform width s0.
                    double ew = c.R.None ? s0 : c.R.Num / k;
                    // Only the ending width is remembered, so the next PLINE starts uniform at
                    // that width.
                    w0 = s0; w1 = ew; c.SetMem("w", ew);
                }
                else if (c.R.Is("LENGTH"))
                {
                    yield return c.Number(L("chiều dài đoạn", "Specify length of line:"), null, from, dist: true);
                    if (c.R.None) continue;
                    // đoạn mới theo hướng tiếp tuyến cuối (nếu không có → sang phải)
                    double a = double.IsNaN(tan) ? 0 : tan, L2 = c.R.Num;
                    // LENGTH always makes a straight segment (bulge 0), even while arc mode is on.
                    last.B = 0; last.Sw = w0; last.Ew = w1; w0 = w1;
                    v.Add(new PlV { X = last.X + L2 * Math.Cos(a), Y = last.Y + L2 * Math.Sin(a) });
                }
                else if (c.R.Is("CLOSE"))
                {
                    // A closed line outline needs three vertices. In arc mode two are enough,
                    // because the closing arc and the first segment already enclose an area.
                    if (v.Count < (arc ? 2 : 3)) { c.Note(L("Cần thêm đỉnh để khép", "Need more segments to close.")); continue; }
                    var first = v[0];
                    // The bulge written on the last vertex describes the closing segment back to
                    // v[0]. No vertex is added, because IsClosed supplies that segment.
                    last.B = arc ? BulgeTangent(last.X, last.Y, double.IsNaN(tan) ? 0 : tan, first.X, first.Y) : 0;
                    last.Sw = w0; last.Ew = w1; closed = true;
                    break;
                }
                else if (c.R.Is("SECOND"))
                {
                    yield return c.Point(L("điểm thứ hai trên cung", "Specify second point on arc:"), from);
                    if (c.R.None) continue;
                    double mx = c.R.X, my = c.R.Y;
                    var ask3 = c.Point(L("điểm cuối cung", "Specify end point of arc:"), new XY(mx, my));
                    ask3.Rubber = (x, y) =>
                    {
                        var segs = PlSegs(v, false);
                        segs.Add(Seg.Bulge(last.X, last.Y, x, y, Bulge3(last.X, last.Y, mx, my, x, y)));
                        return segs;
                    };
                    yield return ask3;
                    if (c.R.None) continue;
                    // Bulge3 turns the start, the picked second point and the endpoint into the
                    // bulge of the arc through all three.
                    last.B = Bulge3(last.X, last.Y, mx, my, c.R.X, c.R.Y);
                    last.Sw = w0; last.Ew = w1; w0 = w1;
                    v.Add(new PlV { X = c.R.X, Y = c.R.Y });
                }
                else if (c.R.Is("CENTER"))
                {
                    yield return c.Point(L("tâm cung", "Specify center point of arc:"), from);
                    if (c.R.None) continue;
                    // The radius is fixed by the distance from the chosen centre to the current
                    // endpoint. Later picks only choose the sweep, and the real endpoint is placed
                    // on this circle.
                    double cx = c.R.X, cy = c.R.Y, rr = Math.Sqrt((last.X - cx) * (last.X - cx) + (last.Y - cy) * (last.Y - cy));
                    double a0 = AngOf(last.X - cx, last.Y - cy);
                    var ask2 = c.Point(L("điểm cuối cung hoặc [Angle góc / Length dây]", "Specify endpoint of arc (hold Ctrl to switch direction) or [Angle/Length]:"), new XY(cx, cy), "ANGLE LENGTH");
                    ask2.Rubber = (x, y) =>
                    {
                        // NormPos keeps the sweep in (0, 2π], so the preview always runs
                        // counterclockwise from a0.
                        double sw = NormPos(AngOf(x - cx, y - cy) - a0);
                        var segs = PlSegs(v, false); segs.Add(Seg.Arc(cx, cy, rr, a0, sw));
                        return segs;
                    };
                    yield return ask2;
                    if (c.R.None) continue;
                    double sweep;
                    if (c.R.Is("ANGLE"))
                    {
                        yield return c.Number(L("góc chắn", "Specify included angle:"), null, new XY(cx, cy), angle: true);
                        if (c.R.None) continue; sweep = c.R.Num * Math.PI / 180;
                    }
                    else if (c.R.Is("LENGTH"))
                    {
                        yield return c.Number(L("chiều dài dây cung", "Specify length of chord:"), null, from, dist: true);
                        // The clamp keeps Asin defined when the chord is longer than the diameter.
                        // With rr = 5 and a chord of 10 or more, the sweep becomes π.
                        if (c.R.None) continue; sweep = 2 * Math.Asin(Math.Max(-1, Math.Min(1, c.R.Num / (2 * rr))));
                    }
                    else sweep = NormPos(AngOf(c.R.X - cx, c.R.Y - cy) - a0);
                    double epx = cx + rr * Math.Cos(a0 + sweep), epy = cy + rr * Math.Sin(a0 + sweep);
                    // Bulge is tan(sweep/4). A sweep of π gives 1, a half circle, and sweep/4
                    // keeps the tangent finite for sweeps below 2π.
                    last.B = Math.Tan(sweep / 4); last.Sw = w0; last.Ew = w1; w0 = w1;
                    v.Add(new PlV { X = epx, Y = epy });
                }
                else if (c.R.Is("ANGLE"))
                {
                    yield return c.Number(L("góc chắn", "Specify included angle:"), null, from, angle: true);
                    if (c.R.None) continue;
                    // The included angle is entered in degrees. Its sign carries into the bulge,
                    // so a negative angle bends the other way.
                    double sweep = c.R.Num * Math.PI / 180;
                    var ask2 = c.Point(L("điểm cuối cung hoặc [CEnter tâm / Radius bán kính]", "Specify endpoint of arc (hold Ctrl to switch direction) or [CEnter/Radius]:"), from,
                        "CENTER RADIUS");
                    ask2.Rubber = (x, y) =>
                    {
                        var segs = PlSegs(v, false); segs.Add(Seg.Bulge(last.X, last.Y, x, y, Math.Tan(sweep / 4)));
                        return segs;
                    };
                    yield return ask2;
                    if (c.R.None) continue;
                    double epx, epy;
                    if (c.R.Is("CENTER"))
                    {
                        yield return c.Point(L("tâm cung", "Specify center point of arc:"), from);
                        if (c.R.None) continue;
                        double cx = c.R.X, cy = c.R.Y;
                        double rr = Math.Sqrt((last.X - cx) * (last.X - cx) + (last.Y - cy) * (last.Y - cy)),
                               a0 = AngOf(last.X - cx, last.Y - cy);
                        epx = cx + rr * Math.Cos(a0 + sweep); epy = cy + rr * Math.Sin(a0 + sweep);
                    }
                    else if (c.R.Is("RADIUS"))
                    {
                        yield return c.Number(L("bán kính cung", "Specify radius of arc:"), null, from, dist: true);
                        if (c.R.None) continue; double R = c.R.Num;
                        yield return c.Number(L("hướng dây cung", "Specify direction of chord for arc:"), null, from, angle: true);
                        if (c.R.None) continue;
                        // This is the chord length for radius R and the included angle. R = 5 and
                        // 60° give d = 5, laid off from the current endpoint along heading h.
                        double d = 2 * R * Math.Sin(Math.Abs(sweep) / 2),
                               h = c.R.Num * Math.PI / 180;
                        epx = last.X + d * Math.Cos(h); epy = last.Y + d * Math.Sin(h);
                    }
                    else { epx = c.R.X; epy = c.R.Y; }
                    last.B = Math.Tan(sweep / 4); last.Sw = w0; last.Ew = w1; w0 = w1;
                    v.Add(new PlV { X = epx, Y = epy });
                }
                else if (c.R.Is("RADIUS"))
                {
                    yield return c.Number(L("bán kính cung", "Specify radius of arc:"), null, from, dist: true);
                    // The sign of the typed radius is dropped, so this branch always yields a
                    // non-negative bulge.
                    if (c.R.None) continue; double R = Math.Abs(c.R.Num);
                    var ask2 = c.Point(L("điểm cuối cung hoặc [Angle góc]", "Specify endpoint of arc (hold Ctrl to switch direction) or [Angle]:"), from, "ANGLE");
                    ask2.Rubber = (x, y) =>
                    {
                        var segs = PlSegs(v, false);
                        segs.Add(Seg.Bulge(last.X, last.Y, x, y, BulgeRadius(last.X, last.Y, x, y, R)));
                        return segs;
                    };
                    yield return ask2;
                    if (c.R.None) continue;
                    double epx, epy, newb;
                    if (c.R.Is("ANGLE"))
                    {
                        yield return c.Number(L("góc chắn", "Specify included angle:"), null, from, angle: true);
                        if (c.R.None) continue; double sweep = c.R.Num * Math.PI / 180;
                        yield return c.Number(L("hướng dây cung", "Specify direction of chord for arc:"), null, from, angle: true);
                        if (c.R.None) continue;
                        double d = 2 * R * Math.Sin(Math.Abs(sweep) / 2), h = c.R.Num * Math.PI / 180;
                        epx = last.X + d * Math.Cos(h); epy = last.Y + d * Math.Sin(h);
                        newb = Math.Tan(sweep / 4);
                    }
                    else { epx = c.R.X; epy = c.R.Y; newb = BulgeRadius(last.X, last.Y, epx, epy, R); }
                    last.B = newb; last.Sw = w0; last.Ew = w1; w0 = w1;
                    v.Add(new PlV { X = epx, Y = epy });
                }
                else if (c.R.Is("DIRECTION"))
                {
                    yield return c.Number(L("hướng tiếp tuyến tại điểm đầu cung", "Specify the tangent direction for the start point of arc:"), null, from, angle: true);
                    if (c.R.None) continue;
                    double dir = c.R.Num * Math.PI / 180;
                    var ask2 = c.Point(L("điểm cuối cung", "Specify endpoint of the arc:"), from);
                    ask2.Rubber = (x, y) =>
                    {
                        var segs = PlSegs(v, false);
                        segs.Add(Seg.Bulge(last.X, last.Y, x, y, BulgeTangent(last.X, last.Y, dir, x, y)));
                        return segs;
                    };
                    yield return ask2;
                    if (c.R.None) continue;
                    // The endpoint and the typed start tangent together fix the arc. The typed
                    // tangent replaces the inherited one only for this segment.
                    last.B = BulgeTangent(last.X, last.Y, dir, c.R.X, c.R.Y);
                    last.Sw = w0; last.Ew = w1; w0 = w1;
                    v.Add(new PlV { X = c.R.X, Y = c.R.Y });
                }
            }
        }
        finally
        {
            // A finally block in an iterator also runs when the enumerator is disposed early, so a
            // partly drawn polyline is committed then too, provided it has at least two vertices.
            if (v.Count >= 2 || (closed && v.Count >= 2))
            {
                var pl = new LwPolyline { IsClosed = closed };
                for (int i = 0; i < v.Count; i++)
                {
                    // The last vertex of an open polyline has no outgoing segment, so its bulge
                    // and widths are written as 0.
                    var q = v[i]; bool end = i == v.Count - 1;
                    pl.Vertices.Add(new LwPolyline.Vertex(new XY(q.X, q.Y))
                    { Bulge = end && !closed ? 0 : q.B, StartWidth = end && !closed ? 0 : q.Sw,
                      EndWidth = end && !closed ? 0 : q.Ew });
                }
                // bề rộng đồng nhất → constant width + per-vertex 0
                if (pl.Vertices.All(q2 => Math.Abs(q2.StartWidth - pl.Vertices[0].StartWidth) < 1e-12
                                          && Math.Abs(q2.EndWidth - pl.Vertices[0].StartWidth) < 1e-12)
                    && pl.Vertices[0].StartWidth > 0)
                {
                    // The shared width moves to ConstantWidth and the per-vertex values are
                    // zeroed, so the width is stored only once.
                    pl.ConstantWidth = pl.Vertices[0].StartWidth;
                    foreach (var vt in pl.Vertices) { vt.StartWidth = 0; vt.EndWidth = 0; }
                }
                // An exception from AddEntities is swallowed, so the command ends without drawing
                // and without reporting an error.
                try { c.Ed.AddEntities(new List<Entity> { OnLayer(c, pl) },
                                        L("Vẽ đa tuyến " + v.Count + " đỉnh", "PLINE " + v.Count + " vertices")); }
                catch (Exception) { /* pline không hợp lệ (degenerate) → bỏ qua */ }
            }
        }
    }

    /// <summary>Góc chuẩn hóa về (0, 2π].</summary>
    private static double NormPos(double a)
    {
        while (a <= 0) a += Math.PI * 2;
        while (a > Math.PI * 2) a -= Math.PI * 2;
        // For example, -π/2 becomes 3π/2, and exactly 0 becomes 2π rather than 0.
        return a;
    }

    /// <summary>Bulge (= tan(góc/4)) của cung thuận qua 2 điểm có bán kính r.</summary>
    private static double BulgeRadius(double x0, double y0, double x1, double y1, double r)
    {
        // Returns 0 for a non-positive radius or coincident points, which gives a straight
        // segment.
        double chord = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        if (r <= 0 || chord < 1e-12) return 0;
        // If the radius is smaller than half the chord, the ratio is clamped to 1, giving a half
        // circle. A chord of 10 with r = 5 gives inc = π and bulge 1.
        double inc = 2 * Math.Asin(Math.Min(1, chord / (2 * r))); // 0..π
        return Math.Tan(inc / 4);
    }

    private static void RegAcad2()
    {
        // The circle handler is taken from Lisp.LispCommands, while ARC and RECT use methods of
        // this class.
        Reg("CIRCLE", "TRÒN", "CIRCLE C", Lisp.LispCommands.Circle);
        Reg("ARC", "CUNG", "ARC A", ArcCmd);
        Reg("RECT", "CHỮ NHẬT", "RECTANG REC RECTANGLE", Rectang);
    }

    /// <summary>
    /// Uses the decimal count returned by Lu(c) with the invariant culture, so the decimal
    /// separator is always a dot.
    /// </summary>
    private static string FL(ScriptCtx c, double v) =>
        v.ToString("F" + Lu(c), CultureInfo.InvariantCulture);

    private static double Dist(XY a, XY b)
    {
        return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    /// <summary>Thêm đường tròn tâm + bán kính và lưu bán kính vào bộ nhớ.</summary>
    private static void AddCircleE(ScriptCtx c, double cx, double cy, double r)
    {
        // The radius is remembered under "r" after the circle is added.
        c.Ed.AddEntities(new() { OnLayer(c, new Circle { Center = new(cx, cy, 0), Radius = r }) },
            L("Vẽ đường tròn", "CIRCLE"));
        c.SetMem("r", r);
        c.Note(L("Đã vẽ đường tròn R " + F(r), "Circle R " + F(r)));
    }

    /// <summary>Tâm đường tròn bán kính <paramref name="r"/> tiếp hai entity (TTR).
    /// Giao các quỹ tích tâm của hai entity, lấy nghiệm có tổng khoảng cách từ hai
    /// điểm tiếp tới hai vị trí nhấn bé nhất.</summary>
    private static XY? TanTanRadius(Entity e1, XY q1, Entity e2, XY q2, double r)
    {
        // Every locus of the first entity is intersected with every locus of the second, and all
        // candidate centres are pooled.
        var ls1 = TanLoci(e1, r); var ls2 = TanLoci(e2, r);
        var sols = new List<XY>();
        foreach (var a in ls1) foreach (var b in ls2) sols.AddRange(LocusX(a, b));
        // The result stays null when no locus pair meets, for example two parallel lines or an
        // unsupported entity type. On an equal score the earlier candidate is kept.
        XY? best = null; double bs = double.MaxValue;
        foreach (var z in sols)
        {
            var t1 = TanPoint(e1, z); var t2 = TanPoint(e2, z);
            // The score is the distance from each tangent point to the point clicked on that
            // entity. It picks the circle closest to where the user clicked.
            double sc = Dist(t1, q1) + Dist(t2, q2);
            if (sc < bs) { bs = sc; best = z; }
        }
        return best;
    }

    /// <summary>Quỹ tích tâm cách entity một khoảng r: đoạn thẳng → 2 đường thẳng song song
    /// hai phía; tròn/cung → tròn đồng tâm bk R + r và (nếu khác 0) |R − r|.</summary>
    private static List<Locus> TanLoci(Entity e, double r)
    {
        var o = new List<Locus>();
        switch (e)
        {
            case Line l:
                {
                    double dx = l.EndPoint.X - l.StartPoint.X, dy = l.EndPoint.Y - l.StartPoint.Y;
                    // A zero-length line yields no locus. Entity types other than Line and Circle
                    // also yield an empty list.
                    double m = Math.Sqrt(dx * dx + dy * dy); if (m < 1e-12) break;
                    dx /= m; dy /= m;
                    // With a unit direction (dx, dy), the normal (-dy, dx) offsets one copy to the
                    // left by r, and the next line offsets the other copy to the right.
                    o.Add(new Locus { X = l.StartPoint.X - dy * r, Y = l.StartPoint.Y + dx * r, Dx = dx, Dy = dy, R = -1 });
                    o.Add(new Locus { X = l.StartPoint.X + dy * r, Y = l.StartPoint.Y - dx * r, Dx = dx, Dy = dy, R = -1 });
                    break;
                }
            case Circle ci:
                // R + r is the locus for outside tangency. |R − r| is the locus for inside
                // tangency and is skipped when it would be a single point.
                o.Add(new Locus { X = ci.Center.X, Y = ci.Center.Y, R = ci.Radius + r });
                if (Math.Abs(ci.Radius - r) > 1e-12)
                    o.Add(new Locus { X = ci.Center.X, Y = ci.Center.Y, R = Math.Abs(ci.Radius - r) });
                break;
        }
        return o;
    }

    /// <summary>Giao (0/1/2 nghiệm) của hai quỹ tích tâm TTR. R &lt; 0 là đường thẳng
    /// qua (X, Y) hướng (Dx, Dy); còn lại là đường tròn tâm (X, Y) bán kính R.</summary>
    private static IEnumerable<XY> LocusX(Locus a, Locus b)
    {
        if (a.R < 0 && b.R < 0)
        {   // line: p=a+t*a.D, q=b+s*b.D → t*a.Dx - s*b.Dx = b.X-a.X, t*a.Dy - s*b.Dy = b.Y-a.Y
            // This is Cramer's rule for the two line parameters. Parallel directions give det near
            // 0 and no centre.
            double det = a.Dx * b.Dy - a.Dy * b.Dx;
            if (Math.Abs(det) < 1e-12) yield break;
            double t = ((b.X - a.X) * b.Dy - (b.Y - a.Y) * b.Dx) / det;
            yield return new XY(a.X + a.Dx * t, a.Y + a.Dy * t);
            yield break;
        }
        if (a.R < 0 || b.R < 0)
        {
            var l = a.R < 0 ? a : b; var o = a.R < 0 ? b : a;
            // {(l.X+l.Dx*t, l.Y+l.Dy*t)} giao circle(o): t^2 + 2*bq*t + c = 0
            double px = l.X - o.X, py = l.Y - o.Y;
            // Because the line direction is a unit vector, the quadratic's leading coefficient is
            // 1 and the roots are -bq ± √disc.
            double bq = px * l.Dx + py * l.Dy, c = px * px + py * py - o.R * o.R;
            double disc = bq * bq - c;
            // A slightly negative discriminant within a tolerance scaled by the circle size is
            // treated as a touch and clamped to one root.
            if (disc < -1e-9 * Math.Max(1, o.R * o.R)) yield break; // vô nghiệm
            disc = Math.Sqrt(Math.Max(0, disc));
            yield return new XY(l.X + l.Dx * (-bq + disc), l.Y + l.Dy * (-bq + disc));
            if (disc > 0) yield return new XY(l.X + l.Dx * (-bq - disc), l.Y + l.Dy * (-bq - disc));
            yield break;
        }
        // tròn ∩ tròn; đồng tâm → vô nghiệm
        double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy);

        // Concentric circles and circles too far apart or nested give no points. The 1e-9 slack
        // lets near-touching circles count as touching.
        if (d < 1e-12 || d > a.R + b.R + 1e-9 || d < Math.Abs(a.R - b.R) - 1e-9) yield break;
        // A is the distance from a's centre along the centre line to the common chord, and h is
        // the half-chord. For radii 5 and 5 with d = 6, A = 3 and h = 4.
        double A = (a.R * a.R - b.R * b.R + d * d) / (2 * d);
        double h = Math.Sqrt(Math.Max(0, a.R * a.R - A * A));
        double mx = a.X + dx * A / d, my = a.Y + dy * A / d;
        yield return new XY(mx - dy * h / d, my + dx * h / d);
        if (h > 0) yield return new XY(mx + dy * h / d, my - dx * h / d);
    }

    /// <summary>Điểm tiếp tuyến trên <paramref name="e"/> gần <paramref name="p"/>: chiếu lên
    /// đường thẳng chứa line, hoặc theo hướng tâm→p (vòng/cung). p trùng tâm → điểm bên phải tâm.</summary>
    private static XY TanPoint(Entity e, XY p)
    {
        if (e is Line l)
        {
            double vx = l.EndPoint.X - l.StartPoint.X, vy = l.EndPoint.Y - l.StartPoint.Y;
            // The projection uses the infinite line, because t is not clamped to the segment.
            double s = vx * vx + vy * vy; double t = s < 1e-24 ? 0 : (((p.X - l.StartPoint.X) * vx + (p.Y - l.StartPoint.Y) * vy) / s);
            return new(l.StartPoint.X + vx * t, l.StartPoint.Y + vy * t);
        }
        // Any entity that is not a Line is cast to Circle, so other types would throw here.
        var ci = (Circle)e;
        double dx = p.X - ci.Center.X, dy = p.Y - ci.Center.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        if (d < 1e-12) return new(ci.Center.X + ci.Radius, ci.Center.Y);
        return new(ci.Center.X + dx / d * ci.Radius, ci.Center.Y + dy / d * ci.Radius);
    }

    // ===== ARC =====

    /// <summary>Tạo Arc entity từ tâm, bán kính và hai góc; góc chuẩn hóa về [0, 2π).</summary>
    private static Arc? MakeArc(XY ctr, double r, double a0, double a1)
    {
        // Angles are reduced into [0, 2π), and a value within 1e-12 of 2π snaps to 0. For example,
        // -π/2 becomes 3π/2.
        Func<double, double> n = a => { a %= Math.PI * 2; if (a < 0) a += Math.PI * 2; return a >= Math.PI*2-1e-12 ? 0 : a; };
        return new Arc { Center = new(ctr.X, ctr.Y, 0), Radius = r, StartAngle = n(a0), EndAngle = n(a1) };
    }

    /// <summary>Góc của vectơ từ a tới b.</summary>
    private static double Ang(XY a, XY b) => Math.Atan2(b.Y - a.Y, b.X - a.X);

    /// <summary>Thêm cung vào bản vẽ (có undo); cung suy biến thì chỉ báo lỗi.</summary>
    private static void AddArcE(ScriptCtx c, Arc a, double endDir)
    {
        // A null, near-zero, NaN or infinite radius only prints a note, and no entity is added.
        if (a is null || a.Radius <= 1e-12 || double.IsNaN(a.Radius) || double.IsInfinity(a.Radius))
        { c.Note(L("Không dựng được cung", "Invalid arc.")); return; }
        c.Ed.AddEntities(new() { OnLayer(c, a) }, L("Vẽ cung", "ARC"));
        c.Note(L("Đã vẽ cung R " + F(a.Radius), "Arc R " + F(a.Radius)));
    }

    /// <summary>Cung từ điểm đầu, hướng tiếp tuyến tại điểm đầu và điểm cuối.
    /// Hướng tiếp tuyến song song dây cung (det = 0) → null.</summary>
    private static Arc? ArcSED(XY s, double dirA, XY e)
    {
        // (vx, vy) is the left normal of the start tangent. The centre lies on it at signed
        // distance t, found by making the centre equidistant from s and e.
        double ux = Math.Cos(dirA), uy = Math.Sin(dirA), vx = -uy, vy = ux;
        double vcx = e.X - s.X, vcy = e.Y - s.Y;
        double det = 2 * (vcx * vx + vcy * vy);
        if (Math.Abs(det) < 1e-12) return null;
        double t = (vcx * vcx + vcy * vcy) / det;
        var ctr = new XY(s.X + vx * t, s.Y + vy * t);
        // For s = (0,0), a direction of 0 and e = (2,2), t = 8/4 = 2, so the centre is (0,2) and
        // the arc runs counterclockwise from 270° to 0°. A negative t means a clockwise arc, which
        // is stored as counterclockwise from e to s.
        if (t > 0) return MakeArc(ctr, t, Ang(ctr, s), Ang(ctr, e));
        return MakeArc(ctr, -t, Ang(ctr, e), Ang(ctr, s));
    }

    /// <summary>Cung từ điểm đầu, điểm cuối và góc chắn.
    /// <para>AutoCAD: ANGLE dương → CCW từ START tới END; ÂM → CCW từ END tới START.</para></summary>
    private static Arc? ArcSEA(XY s, XY e, double inc)
    {
        double chord = Dist(s, e);
        if (chord < 1e-12 || Math.Abs(Math.Sin(inc / 2)) < 1e-12) return null;
        double r = chord / (2 * Math.Abs(Math.Sin(inc / 2)));
        double mx = (s.X+e.X)/2, my = (s.Y+e.Y)/2;
        double ux = (e.X - s.X) / chord, uy = (e.Y - s.Y) / chord;
        // d is the signed distance from the chord midpoint to the centre along the left normal.
        // For s = (0,0), e = (2,0) and inc = π/2, r ≈ 1.414 and the centre is (1,1).
        double d = chord / 2 / Math.Tan(inc / 2);
        var ctr = new XY(mx - uy * d, my + ux * d);
        return inc > 0 ? MakeArc(ctr, r, Ang(ctr, s), Ang(ctr, e))
                       : MakeArc(ctr, r, Ang(ctr, e), Ang(ctr, s));
    }

    /// <summary>Cung từ điểm đầu, điểm cuối và bán kính.
    /// <para>R dương → cung nhỏ CCW START→END; R âm → cung lớn CCW START→END.</para></summary>
    private static Arc? ArcSER(XY s, XY e, double r)
    {
        double chord = Dist(s, e);
        // Returns null when the radius cannot span the chord, allowing 1e-9 of slack.
        if (Math.Abs(r) < chord / 2 - 1e-9 || chord < 1e-12) return null;
        double inc = 2 * Math.Asin(Math.Min(1, chord / (2 * Math.Abs(r)))); // 0..π
        // The sweep is chosen from the sign of r. For a chord of 2 with r = −√2, inc = π/2 and the
        // sweep is 3π/2.
        double sweep = r > 0 ? inc : Math.PI * 2 - inc;
        return ArcSEA(s, e, sweep);
    }

    private static void RegAcad()
    {
        // Runs every registration group in turn, starting with RegAcad2 above.
        RegAcad2(); RegAcad3(); RegAcad4(); RegAcad5(); RegAcad7(); RegAcad8(); RegAcad9();
        RegArrayEdit(); RegConstraint(); RegDimAssoc(); RegMarkup(); RegMline(); RegSpell(); RegCmdStats();
    }
}
