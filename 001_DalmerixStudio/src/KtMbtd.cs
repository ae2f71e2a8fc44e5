/*
 * Finds label positions for room polygons by scoring points on a regular grid, then draws room
 * leaders, axis lines and heads, and converts points between the open floor's world frame and a
 * source-floor frame. LabelLoose searches inside a polygon and LabelOut searches a ring around it;
 * both sample polygon membership with InPoly and distances with PolyDist. RoomLeader calls
 * LabelLoose and PolyDist to find a free arrow tip, routes a stem to it, adds the entities and
 * appends the stem's footprint to the shared boxes list, so later leaders in the same pass avoid
 * it. LabelOut records rejection counts in LastOutDbg only when TidyDebug is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;
using AEnt = ACadSharp.Entities;
using ALine = ACadSharp.Entities.Line;

using static Dalmerix.Studio.KtMbD;
namespace Dalmerix.Studio;

public static partial class KtMbtd
{
    /// <summary>Đặt nhãn giữa lòng phòng: lưới mịn trên AABB đi MỌI ô trong đa giác; phạt phủ vật cản, phần ra ngoài đa giác, phần ra ngoài lot và độ lệch khỏi điểm gợi ý.</summary>
    internal static double[] LabelLoose(List<double[]> pts, double[] lp, double w, double h, List<double[]> boxes, double[] lot = null, List<double[]> dimText = null)
    {
        // Bounding box of the polygon; candidate label centres are taken only from this box.
        double x0 = pts.Min(q => q[0]), y0 = pts.Min(q => q[1]), x1 = pts.Max(q => q[0]), y1 = pts.Max(q => q[1]);
        // The grid step is at least a quarter of the label height, or 1/30 of the longer side. For
        // a 12×6 room with h = 0.5 that is max(0.125, 0.4) = 0.4, giving about 31×16 grid points.
        double st = Math.Max(0.25 * h, Math.Max(x1 - x0, y1 - y0) / 30.0);
        // Keeps only obstacles that could touch a label centred anywhere in the box, by widening
        // the box by w and h.
        var obs = boxes.Where(b => b[0] < x1+w && b[2] > x0-w && b[1] < y1+h && b[3] > y0-h).ToList();
        // Ghi chú dim/text coi như vật cản cứng (×30 phần tử)
        if (dimText != null) obs.AddRange(dimText.Where(b => b[0] < x1+w && b[2] > x0-w && b[1] < y1+h && b[3] > y0-h).SelectMany(b => Enumerable.Repeat(b, 30)));
        double[] best = null;
        double bc = 0;
        // The 1e-6 tolerance lets the last row and column at y1 and x1 survive floating-point
        // drift in the repeated additions.
        for (double y = y0; y <= y1 + 1e-6; y += st)
        for (double x = x0; x <= x1 + 1e-6; x += st)
        {
            if (!InPoly(x, y, pts)) continue;
            // ov is the summed intersection area of the w×h label box with every obstacle, so each
            // repeated dim/text entry adds its overlap again.
            double ov = 0;
            foreach (var b in obs)
                ov += Math.Max(0, Math.Min(b[2], x + w / 2) - Math.Max(b[0], x - w / 2)) * Math.Max(0, Math.Min(b[3], y + h / 2) - Math.Max(b[1], y - h / 2));
            int cnt = 0;
            // Counts how many of 9 sample points (corners, edge midpoints, centre) fall outside
            // the polygon. The centre already passed the check above, so at most 8 can count.
            foreach (var sx in new[] { -0.5, 0.0, 0.5 }) foreach (var sy in new[] { -0.5, 0.0, 0.5 }) if (!InPoly(x + sx * w, y + sy * h, pts)) cnt++;
            // Phần hộp rơi ngoài lot → chịu phạt như ov
            double fo = lot == null ? 0.0 : w * h - Math.Max(0, Math.Min(lot[2], x + w / 2) - Math.Max(lot[0], x - w / 2)) * Math.Max(0, Math.Min(lot[3], y + h / 2) - Math.Max(lot[1], y - h / 2));
            // Score uses weights of 3 for obstacle overlap and for area outside the lot, plus the
            // outside fraction of the label area, plus 0.05·w per unit of distance from the hint.
            // Example: w = 2, h = 0.5, one sample out and 4 units from lp gives 1/9 + 0.4 ≈ 0.51.
            double sc = 3 * ov + cnt / 9.0 * w * h + 3 * fo + 0.05 * w * Math.Sqrt((x - lp[0]) * (x - lp[0]) + (y - lp[1]) * (y - lp[1]));
            // Returns [x, y, ov] with the raw overlap of the winning point, so a caller can test
            // ov == 0 to know the spot is completely free.
            if (best == null || sc < bc) { bc = sc; best = new[] { x, y, ov }; }
        }
        // If no grid point lies inside the polygon, the hint comes back with an overlap of 1, so a
        // zero test reads it as blocked.
        return best ?? new[] { lp[0], lp[1], 1 };
    }

    /// <summary>
    /// Distance from (x, y) to the closed polygon boundary, including the closing edge from the
    /// last vertex back to the first; q receives the nearest boundary point.
    /// </summary>
    private static double PolyDist(double x, double y, List<double[]> pts, out double[] q)
    {
        double best = double.MaxValue; q = pts[0];
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % n];
            double dx = b[0] - a[0], dy = b[1] - a[1], len2 = dx * dx + dy * dy;
            // Projects the point onto the segment and clamps t to [0, 1]; a zero-length segment
            // uses vertex a.
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / len2)) : 0;
            double px = a[0] + t * dx, py = a[1] + t * dy;
            double d = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            if (d < best) { best = d; q = new[] { px, py }; }
        }
        return best;
    }

    /// <summary>Đặt nhãn ngoài trời: lưới mịn (thước dalmerix) quanh biên phòng, trong vùng lot, không đè nhãn đã đặt; chấm điểm xa biên + xuyên cạnh + vướng phòng.</summary>
    internal static double[] LabelOut(List<double[]> pts, double w, double h, List<double[]> obs, List<double[]> hard, double[] lot,
        List<List<double[]>> rooms, List<bool> circ, double R, double S, bool outdoor = false)
    {
        double x0 = pts.Min(q => q[0]), y0 = pts.Min(q => q[1]), x1 = pts.Max(q => q[0]), y1 = pts.Max(q => q[1]);
        // The grid step is at least half of S, otherwise an eighth of the label's smaller side.
        double st = Math.Max(0.5 * S, Math.Min(w, h) / 8.0);
        // Obstacles are prefiltered to the search ring, which extends the bounding box by R plus
        // the label size.
        var cand = obs.Where(b => b[0] < x1 + R + w && b[2] > x0 - R - w && b[1] < y1 + R + h && b[3] > y0 - R - h).ToList();
        var scored = new List<double[]>();
        // Rejection counters for lot, room, distance and obstacle; they are read only for the
        // debug string.
        int cLow = 0, cRoom = 0, cFar = 0, cBusy = 0;
        for (double y = y0 - R; y <= y1 + R + 1e-6; y += st)
        for (double x = x0 - R; x <= x1 + R + 1e-6; x += st)
        {
            var box = new[] { x - w / 2, y - h / 2, x + w / 2, y + h / 2 };
            // The whole label box must lie inside the lot.
            if (lot != null && (box[0] < lot[0] || box[1] < lot[1] || box[2] > lot[2] || box[3] > lot[3])) { cLow++; continue; }
            // The polygon test runs only when the box overlaps the room's bounding box, which is a
            // cheap prefilter.
            if (box[2] > x0 && box[0] < x1 && box[3] > y0 && box[1] < y1)
            {
                bool inside = false;
                foreach (double sx in new[] { 0, 0.5, 1 }) foreach (double sy in new[] { 0, 0.5, 1 })
                    if (InPoly(box[0] + sx * w, box[1] + sy * h, pts)) { inside = true; break; }
                if (inside) { cRoom++; continue; } // hộp chạm vào lòng phòng → bỏ
            }
            double d = PolyDist(x, y, pts, out var q);
            // Candidates whose centre is more than R from the room boundary are dropped.
            if (d > R) { cFar++; continue; }
            // outdoor hoặc nằm trên phòng giao thông: không phạt +10S
            bool sup = false; bool hH = false;
            if (rooms != null) for (int ri = 0; ri < rooms.Count && !hH; ri++)
            {
                var rp = rooms[ri]; bool cs = circ != null && ri < circ.Count && circ[ri];
                // Skips rooms with fewer than 3 vertices and the room being labelled, recognised
                // by the same first vertex and vertex count.
                if (rp.Count < 3 || (Math.Abs(rp[0][0] - pts[0][0]) < 1e-6 && Math.Abs(rp[0][1] - pts[0][1]) < 1e-6 && rp.Count == pts.Count)) continue;
                foreach (double sx in new[] { 0.0, 0.5, 1 }) foreach (double sy in new[] { 0.0, 0.5, 1 })
                    if (InPoly(box[0] + sx * w, box[1] + sy * h, rp)) { if (cs) sup = true; else hH = true; break; }
            }
            if (hH) { cRoom++; continue; }
            if (Ovl(box, cand) > 0) { cBusy++; continue; }
            // Entry layout is [base cost, x, y, d, qx, qy, sup], where the base cost is d plus
            // 10·S unless outdoor or over circulation.
            scored.Add(new[] { d + (outdoor || sup ? 0 : 10 * S), x, y, d, q[0], q[1], sup ? 1.0 : 0.0 });
        }
        double[] best = null;
        double bestP = 0;
        var dims = (hard ?? new List<double[]>()).Where(b => b[0] < x1 + R + w && b[2] > x0 - R - w && b[1] < y1 + R + h && b[3] > y0 - R - h).ToList();
        // Only the 80 cheapest by base cost get the segment tests, which bounds the work.
        foreach (var sc in scored.OrderBy(q => q[0]).Take(80))
        {
            double p = sc[0];
            // The leader from the candidate centre to its nearest boundary point costs S per
            // crossed obstacle, and 10·S per crossed hard box below.
            foreach (var b in cand) if (SegHitsBox(sc[1], sc[2], sc[4], sc[5], b)) p += S;
            foreach (var b in dims) if (SegHitsBox(sc[1], sc[2], sc[4], sc[5], b)) p += 10 * S;
            // Result is [x, y, d, total cost, sup flag, number of accepted candidates]. It stays
            // null when no candidate survives.
            if (best == null || p < bestP) { bestP = p; best = new[] { sc[1], sc[2], sc[3], p, sc[6], scored.Count }; }
        }
        if (TidyDebug) LastOutDbg = "lô " + cLow + ", phòng " + cRoom + ", xa " + cFar + ", vướng " + cBusy + ", được " + scored.Count
            + (lot != null ? " | vùng " + string.Join(" ", lot.Select(v => v.ToString("0", IC))) : "");
        return best;
    }

    /// <summary>
    /// Liang–Barsky clipping of segment A→B against box [xmin, ymin, xmax, ymax]; it returns true
    /// when any part of the segment lies in the box.
    /// </summary>
    private static bool SegHitsBox(double ax, double ay, double bx, double by, double[] b)
    {
        double t0 = 0, t1 = 1, dx = bx - ax, dy = by - ay;
        foreach (var (p, q) in new[] { (-dx, ax - b[0]), (dx, b[2] - ax), (-dy, ay - b[1]), (dy, b[3] - ay) })
        {
            // A segment parallel to this slab that lies outside it can never enter the box.
            if (Math.Abs(p) < 1e-12) { if (q < 0) return false; continue; }
            double r = q / p;
            // For p < 0 the crossing is an entry and raises t0; otherwise it is an exit and lowers
            // t1. An empty range means a miss.
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
        }
        return true;
    }

    /// <summary>Kéo đường dẫn ngay khi đặt nhãn phòng: từ mép hộp nhãn tới một điểm trống trong đa giác (thẳng hoặc gấp khúc quanh hộp nhãn).</summary>
    private static void RoomLeader(Ctx c, AEnt.MText t, List<double[]> pts, double[] box, List<double[]> boxes, double[] txt = null)
    {
        // q is the boundary point nearest the label centre.
        double hx = (box[0] + box[2]) / 2, hy = (box[1] + box[3]) / 2;
        PolyDist(hx, hy, pts, out var q);
        double cx = pts.Average(p => p[0]), cy = pts.Average(p => p[1]);
        // For a concave room whose vertex average falls outside, a 1×1 LabelLoose search with no
        // obstacles supplies an interior point.
        if (!InPoly(cx, cy, pts)) { var lp0 = LabelLoose(pts, new[] { cx, cy }, 1, 1, new List<double[]>()); cx = lp0[0]; cy = lp0[1]; }
        double dx = cx - q[0], dy = cy - q[1], dl = Math.Sqrt(dx * dx + dy * dy);
        // Inset is min(4S, 35% of the smaller bounding side).
        double off = Math.Min(4 * c.S, 0.35 * Math.Min(pts.Max(p => p[0]) - pts.Min(p => p[0]), pts.Max(p => p[1]) - pts.Min(p => p[1])));
        // Steps from q toward the interior point by the inset. Example: q = (0,0), centre (10,0),
        // S = 1, room 20×8 gives off = 2.8 and a point at (2.8, 0).
        double bx = dl > 1 ? q[0] + dx / dl * Math.Min(off, dl) : cx, by = dl > 1 ? q[1] + dy / dl * Math.Min(off, dl) : cy;
        if (!InPoly(bx, by, pts)) { bx = cx; by = cy; }
        // Tìm chỗ trống cỡ 3S quanh điểm đích; không vướng thì dùng
        var lp = LabelLoose(pts, new[] { bx, by }, 3 * c.S, 3 * c.S, boxes);
        // This point is only a fallback; the grid search below replaces it whenever any cell
        // qualifies.
        if (lp[2] == 0) { bx = lp[0]; by = lp[1]; }
        // Route cost is the polyline length plus 20·S for every segment that crosses a stair box.
        double Len(List<double[]> pl) { double L = 0; for (int i = 0; i + 1 < pl.Count; i++) { L += Math.Sqrt((pl[i + 1][0]-pl[i][0])*(pl[i + 1][0]-pl[i][0]) + (pl[i + 1][1]-pl[i][1])*(pl[i + 1][1]-pl[i][1])); foreach (var b in (c.StairInk ?? new List<double[]>())) if (SegHitsBox(pl[i][0], pl[i][1], pl[i+1][0], pl[i+1][1], b)) L += 20 * c.S; } return L; }
        // Dò lưới trong phòng: điểm cách tường ≥2S, không vướng hộp, gần hộp nhãn nhất; phạt đoạn cắt thang
        double hx0 = pts.Min(p => p[0]), hy0 = pts.Min(p => p[1]), hx1 = pts.Max(p => p[0]), hy1 = pts.Max(p => p[1]);
        double hst = Math.Max(1.0 * c.S, Math.Max(hx1 - hx0, hy1 - hy0) / 25.0);
        double arrClear = 1.5 * c.S;
        double bestScore = double.MaxValue;
        var hardL = (c.StairInk ?? new List<double[]>()).Where(b => b[2] > Math.Min(box[0], hx0) && b[0] < Math.Max(box[2], hx1) && b[3] > Math.Min(box[1], hy0) && b[1] < Math.Max(box[3], hy1)).ToList();
        // Cells are centred by starting half a step in from the bounding-box edge.
        for (double gy = hy0 + hst / 2; gy < hy1; gy += hst)
        for (double gx = hx0 + hst / 2; gx < hx1; gx += hst)
        {
            if (!InPoly(gx, gy, pts)) continue;
            if (PolyDist(gx, gy, pts, out _) < 2 * c.S) continue; // quá ngay tường
            if (Ovl(new[] { gx - arrClear, gy - arrClear, gx + arrClear, gy + arrClear }, boxes) > 0) continue;
            double mqx = Math.Max(box[0], Math.Min(box[2], gx));
            double mqy = Math.Max(box[1], Math.Min(box[3], gy));
            // Score is the distance from the cell to the nearest point of the label box, with the
            // clamped point as the leader's attach point.
            double score = Math.Sqrt((gx - mqx) * (gx - mqx) + (gy - mqy) * (gy - mqy));
            foreach (var b in hardL) if (SegHitsBox(mqx, mqy, gx, gy, b)) score += 20 * c.S;
            if (score < bestScore) { bestScore = score; bx = gx; by = gy; }
        }
        if (txt != null && by >= txt[1]) box = txt; // đầu dẫn không nằm dưới chữ thì dẫn tới mép chữ
        // Attach point on the box nearest the arrow tip.
        double mx = Math.Max(box[0], Math.Min(box[2], bx)), my = Math.Max(box[1], Math.Min(box[3], by));
        // No leader is drawn when the tip is within 2S of the box.
        if (Math.Sqrt((bx - mx) * (bx - mx) + (by - my) * (by - my)) < 2 * c.S) return;
        // Các tuyến: thẳng, hoặc gấp khúc chữ L quanh hộp nhãn; chọn tuyến ngắn nhất (phạt cắt thang)
        var routes = new List<List<double[]>>();
        routes.Add(new List<double[]> { new[] { mx, my }, new[] { bx, by } });
        // Corner insets of up to S, but no more than a third of the box width or height.
        double rs = Math.Min(1.0 * c.S, (box[2] - box[0]) / 3), rt = Math.Min(1.0 * c.S, (box[3] - box[1]) / 3);
        if (bx < box[0] || bx > box[2])
        {
            // For a tip left or right of the box, this leg leaves the top or bottom edge inset by
            // rs, then turns horizontal. It is only offered when the tip is also above or below
            // the box.
            double dub = bx < box[0] ? box[0] + rs : box[2] - rs;
            double duy = by > box[3] ? box[3] : by < box[1] ? box[1] : double.NaN;
            if (!double.IsNaN(duy)) routes.Add(new List<double[]> { new[] { dub, duy }, new[] { dub, by }, new[] { bx, by } });
        }
        if (by < box[1] || by > box[3])
        {
            // The mirror case is a horizontal leg from a side edge inset by rt, then a vertical
            // drop to the tip.
            double dvy = by < box[1] ? box[1] + rt : box[3] - rt;
            double dux = bx > box[2] ? box[2] : bx < box[0] ? box[0] : double.NaN;
            if (!double.IsNaN(dux)) routes.Add(new List<double[]> { new[] { dux, dvy }, new[] { bx, dvy }, new[] { bx, by } });
        }
        // The shortest route wins, with stair crossings already added to its length.
        var rt2 = routes.OrderBy(Len).First();
        var p0 = rt2[0]; var pEnd = rt2[1];
        double ddx = pEnd[0] - p0[0], ddy = pEnd[1] - p0[1], ddl = Math.Sqrt(ddx * ddx + ddy * ddy);
        if (ddl > 1)
        {
            double sh = 0.5 * c.S;
            // Pulls the stem's start 0.5·S away from the label along the first segment, so the
            // line does not touch the text.
            rt2[0] = new[] { p0[0] + ddx / ddl * sh, p0[1] + ddy / ddl * sh };
        }
        var lay = Lay(c, "KT-KYHIEU");
        double aw = 0.3 * c.S;
        var arr = new AEnt.LwPolyline { IsClosed = true, Layer = lay, Color = ACadSharp.Color.ByLayer, ConstantWidth = 2 * aw };
        // Two vertices with bulge 1 form two semicircles; with a width of 2·aw they draw a filled
        // dot of diameter about 4·aw at the tip.
        arr.Vertices.Add(new AEnt.LwPolyline.Vertex(new CSMath.XY(bx - aw, by)) { Bulge = 1, StartWidth = 2 * aw, EndWidth = 2 * aw });
        arr.Vertices.Add(new AEnt.LwPolyline.Vertex(new CSMath.XY(bx + aw, by)) { Bulge = 1, StartWidth = 2 * aw, EndWidth = 2 * aw });
        // 2 điểm = đoạn thẳng; ≥3 = polyline gấp khúc
        AEnt.Entity leaderStem;
        if (rt2.Count == 2)
        {
            leaderStem = new ALine
            {
                StartPoint = new CSMath.XYZ(rt2.First()[0], rt2.First()[1], 0),
                EndPoint = new CSMath.XYZ(bx, by, 0),
                Layer = lay, Color = ACadSharp.Color.ByLayer, LineWeight = ACadSharp.LineWeightType.W25
            };
        }
        else
        {
            var stemPl = new AEnt.LwPolyline { IsClosed = false, Layer = lay, Color = ACadSharp.Color.ByLayer, LineWeight = ACadSharp.LineWeightType.W25 };
            foreach (var v in rt2) stemPl.Vertices.Add(new AEnt.LwPolyline.Vertex(new CSMath.XY(v[0], v[1])));
            leaderStem = stemPl;
        }
        var created = new List<AEnt.Entity> { leaderStem, arr };
        // Tags the stem and dot with the label's handle so they stay linked to that MText.
        foreach (var e in created) Kx.Set(e, RoomLdrApp, t.Handle);
        c.Ed.AddEntities(created, "Đường dẫn nhãn phòng");
        // Đường dẫn cũng phải tránh khoảng trống: ghi vào boxes để đường dẫn sau không kéo qua.
        for (int i = 0; i + 1 < rt2.Count; i++) SegBoxes(rt2[i], rt2[i + 1], 0.25 * c.S, new[] { -1e12, -1e12, 1e12, 1e12 }, boxes);
    }

    private static void Axes(Ctx c, List<object> axes)
    {
        // Tick length, bubble size and gap all scale with S.
        double S = c.S, ticks = 5*S, bub = 3.5*S, bc = 0.6*S, gap = 3*S;
        var ents = new List<AEnt.Entity>();
        var lay = Lay(c, "KT-TRUC");
        var stag = AxStagger(c, axes); // khoảng so le đầu trục theo từng trục
        // ai advances before any skip, so stag stays aligned with axes even when an entry is
        // invalid.
        int ai = -1;
        foreach (var o in axes)
        {
            ai++;
            var w = L(o);
            // An entry is [name, start, direction point, optional far end]; entries without a name
            // or points are skipped.
            if (At(w, 0) is not string an) continue;
            var a = P(At(w, 1)); var b = P(At(w, 2)); if (a == null || b == null) continue;
            var e2 = P(At(w, 3));
            double th0 = Math.Atan2(b[1] - a[1], b[0] - a[0]);
            // Only the start and the far end move outward; b is left alone, so without e2 only the
            // start is extended.
            if (stag[ai] > 0)
            {
                // đẩy hai đầu trục ra xa thêm một khoảng so le
                a = new[] { a[0] - stag[ai] * Math.Cos(th0), a[1] - stag[ai] * Math.Sin(th0) };
                if (e2 != null) e2 = new[] { e2[0] + stag[ai] * Math.Cos(th0), e2[1] + stag[ai] * Math.Sin(th0) };
            }
            // The line stops ticks + gap short of the far head; with no far end it runs to b and
            // gets no second head.
            var fe = e2 != null ? new CSMath.XYZ(e2[0] - (ticks + gap) * Math.Cos(th0), e2[1] - (ticks + gap) * Math.Sin(th0), 0) : new CSMath.XYZ(b[0], b[1], 0);
            var ax = new ALine { StartPoint = new CSMath.XYZ(a[0] + (ticks + gap) * Math.Cos(th0), a[1] + (ticks + gap) * Math.Sin(th0), 0), EndPoint = fe, Layer = lay, LineTypeScale = S };
            ents.Add(ax);
            ents.AddRange(ScriptCmds.AxisHead(c.Doc, a[0], a[1], an, ticks, bub, bc, gap));
            if (e2 != null) ents.AddRange(ScriptCmds.AxisHead(c.Doc, e2[0], e2[1], an, ticks, bub, bc, gap));
        }
        if (ents.Count > 0) c.Ed.AddEntities(ents, "Lưới trục");
    }

    /// <summary>[tịnh tiến, xoay] cho điểm thế giới tầng đang mở -> hệ tầng nguồn.</summary>
    private static double[] LocOf(double[] fr, double x, double y)
    {
        // fr is [ox, oy, cos, sin]; this rotates by minus the angle. Example: fr = [10, 0, 0, 1]
        // with point (10, 5) gives (5, 0).
        double dx = x - fr[0], dy = y - fr[1];
        return new[] { dx * fr[2] + dy * fr[3], -dx * fr[3] + dy * fr[2] };
    }
    /// <summary>
    /// Inverse of LocOf: the same fr with (5, 0) returns (10, 5).
    /// </summary>
    private static double[] WorldOf(double[] fr, double a, double b) // hệ tầng nguồn -> thế giới
        => new[] { fr[0] + a * fr[2] - b * fr[3], fr[1] + a * fr[3] + b * fr[2] };

    /// <summary>Dựng đường trục (không đầu trục), thêm vào bản vẽ và trả lại theo đúng thứ tự axes (null cho mục hỏng).</summary>
    private static List<ALine> AxisLines(Ctx c, List<object> axes)
    {
        // Unlike Axes, lines run the full start-to-end length with no stagger or trimming.
        var lines = new List<ALine>();
        var lay = Lay(c, "KT-TRUC");
        var carry = new List<AEnt.Entity>();
        foreach (var o in axes)
        {
            var w = L(o);
            var a = P(At(w, 1)); var b = P(At(w, 2)); var e2 = P(At(w, 3));
            // A null placeholder keeps the result index-aligned with axes.
            if (At(w, 0) is not string || a == null || b == null) { lines.Add(null); continue; }
            var end = e2 ?? b;
            var ln = new ALine { StartPoint = new CSMath.XYZ(a[0], a[1], 0), EndPoint = new CSMath.XYZ(end[0], end[1], 0), Layer = lay, LineTypeScale = c.S };
            lines.Add(ln);
            carry.Add(ln);
        }
        if (carry.Count > 0) c.Ed.AddEntities(carry, "Lưới trục");
        return lines;
    }

    /// <summary>Bao ngoài của thang trung gian trong hệ tầng nguồn từ biên hall, hộp chiếu và các bậc: trả [min ngang, max dọc, max ngang, min dọc].</summary>
    private static double[] Faces(List<object> fl, double[] fr, List<object> steps)
    {
        // NaN marks a side that is still unset, and it stays NaN if no point is found.
        var f = new[] { double.NaN, double.NaN, double.NaN, double.NaN };
        Action<double[]> grow = p =>
        {
            var lw = LocOf(fr, p[0], p[1]);
            // f[0] and f[2] hold the local y minimum and maximum; f[3] and f[1] hold the local x
            // minimum and maximum.
            f[0] = double.IsNaN(f[0]) ? lw[1] : Math.Min(f[0], lw[1]);
            f[2] = double.IsNaN(f[2]) ? lw[1] : Math.Max(f[2], lw[1]);
            f[3] = double.IsNaN(f[3]) ? lw[0] : Math.Min(f[3], lw[0]);
            f[1] = double.IsNaN(f[1]) ? lw[0] : Math.Max(f[1], lw[0]);
        };
        foreach (var item in L(At(fl, 5)) ?? new List<object>())
        {
            var obj = L(item);
            // Entries are taken from slot 5 of fl; those with two or fewer fields or with type 2
            // are ignored.
            if (obj == null || obj.Count <= 2 || D(obj[2]) == 2) continue; // bỏ mục loại 2
            foreach (var p in Flat(obj[0])) grow(p);
        }
        foreach (var po in L(At(fl, 9)) ?? new List<object>()) foreach (var p in Flat(po)) grow(p); // hộp chiếu
        foreach (var s in steps ?? new List<object>())
        {
            var st = L(s);
            // Each step contributes the points in its slots 1 to 4.
            for (int k = 1; k <= 4; k++) { var r = P(At(st, k)); if (r != null) grow(r); }
        }
        return f;
    }
}
