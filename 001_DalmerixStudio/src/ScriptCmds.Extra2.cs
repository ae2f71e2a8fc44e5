/*
 * Builds wipeout masks, revision clouds, splines and xline/ray geometry as interactive commands.
 * Each command is an iterator that yields an Ask prompt and, on resumption, reads the answer from
 * c.R (Key, None, P, Ent, Num) to pick its next step, so the caller must fill c.R before resuming.
 * Point prompts carry a Rubber callback that maps the cursor to preview Seg lists, drawn by the
 * same helpers (Cloud with CloudSegs, SplineSegs, PolySegs, LongSeg) that shape the final entity.
 * Edits go through c.Ed, and Begin/End wraps an add and a delete so they form one group.
 */
using ACadSharp.Entities;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ============================================================ WIPEOUT
    //  Tạo vùng che theo các điểm đa giác hoặc đa tuyến kín (P). Nội dung
    //  bên trong bị phủ kín để ẩn chi tiết.
    internal static Wipeout MakeWipeout(IList<XY> pts)
    {
        // Bounding box of the input; an empty list makes Min throw, so callers pass at least three
        // points.
        double x0 = pts.Min(q => q.X), x1 = pts.Max(q => q.X),
               y0 = pts.Min(q => q.Y), y1 = pts.Max(q => q.Y);
        // The larger extent becomes the side of a square frame at (x0,y0), so the boundary keeps
        // its proportions; for (0,0),(4,0),(4,2) the side is 4.
        double side = Math.Max(x1 - x0, y1 - y0);          // vùng vuông bao quanh
        // All points within 1e-9 of each other give null, which both callers report as degenerate.
        if (side < 1e-9) return null;

        var o = new Wipeout();                             // mặc định: pixel vuông 1×1
        o.InsertPoint = new XYZ(x0, y0, 0);
        o.UVector = new XYZ(side, 0, 0);
        o.VVector = new XYZ(0, side, 0);
        // With U and V each as long as the side, a 1×1 size makes one image pixel cover the whole
        // square.
        o.Size = new XY(1, 1);
        o.ClippingState = true;
        o.Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAligned
                | ImageDisplayFlags.UseClippingBoundary;
        o.Brightness = 50; o.Contrast = 50; o.Fade = 0;    // che kín, đồng nhất
        // đỉnh biên tính trong ảnh [-0.5,0.5]×[-0.5,0.5], trục Y của ảnh hướng xuống dưới
        var clip = pts.Select(q => new XY((q.X - x0) / side - 0.5, 0.5 - (q.Y - y0) / side)).ToList();
        // With x0=y0=0 and side 4, the point (4,2) maps to (4/4-0.5, 0.5-2/4) = (0.5, 0).
        clip.Add(clip[0]);                                  // đa giác đóng kín (1 lặp)
        o.ClipBoundaryVertices = clip;
        return o;
    }

    static System.Collections.Generic.IEnumerable<Ask> WipeoutCmd(ScriptCtx c)
    {
        var pts = new List<XY>();
        while (true)
        {
            // C is accepted as soon as one point exists, though the hint shows it only from two;
            // closing with too few points ends at the three-point check below.
            Ask a = pts.Count == 0
                ? c.Point("điểm đầu vùng che [F khung / P đa tuyến kín]", null, "F P FRAMES POLYLINE")
                : c.Point("điểm tiếp theo (Enter = xong" + (pts.Count >= 2 ? ", C khép" : "") + ") [U bỏ điểm]",
                          pts[^1], "U C UNDO CLOSE");
            // The lambda must see the points of this prompt, not later changes to pts.
            var cur = pts.ToList();                         // chốt bản chụp cho closure (capture)
            if (cur.Count > 0) a.Rubber = (x, y) => PolySegs(cur.Concat(new[] { new XY(x, y) }).ToList(), true);
            yield return a;
            if (c.R.Key != null)
            {
                // Only the first letter is compared, so UNDO, CLOSE and FRAMES act like U, C and
                // F; any other key (P, POLYLINE) reaches the polyline branch below.
                string k = c.R.Key[..1];
                // U on an empty list does nothing; continue asks again.
                if (k == "U") { if (pts.Count > 0) pts.RemoveAt(pts.Count - 1); continue; }
                if (k == "C") break;
                if (k == "F")
                {
                    // The current frame setting picks the default answer: 0 shows OFF, 2 shows D,
                    // anything else ON.
                    int cur1 = WipeVars.Get(c.Doc);
                    var a1 = c.Key("khung vùng che [ON hiện + in / OFF tắt / D chỉ hiện không in]",
                        "ON OFF D DISPLAY", cur1 == 0 ? "OFF" : cur1 == 2 ? "D" : "ON");
                    yield return a1;
                    if (c.R.Key == null) yield break;
                    // OFF gives 0, a key starting with D gives 2, any other answer 1; the setting
                    // is stored and the command ends without drawing.
                    int v = c.R.Is("OFF") ? 0 : (c.R.Key.StartsWith("D") ? 2 : 1);
                    WipeVars.SetUndoable(c.Ed, v);
                    c.Note("WIPEOUTFRAME = " + v + (v == 2 ? " (khung hiện, không in)"
                          : v == 1 ? " (khung hiện và in)" : " (tắt khung)") + ".");
                    yield break;
                }
                // The filter returns a message to reject an entity and null to accept it; bulges
                // are refused because only vertex locations are copied below.
                Ask a2 = c.Pick("chọn đa tuyến kín (chỉ đoạn thẳng)", e =>
                    !(e is LwPolyline q) ? "chọn LWPOLYLINE kín"
                  : !q.IsClosed || q.Vertices.Count < 3 ? "chọn LWPOLYLINE kín" :
                    q.Vertices.Any(vx => Math.Abs(vx.Bulge) > 1e-9)
                        ? "đa tuyến có cung — chỉ nhận đoạn thẳng" : null);
                yield return a2;
                if (c.R.Ent == null) yield break;
                var src = (LwPolyline)c.R.Ent;
                // No closing vertex is added here, because MakeWipeout closes the boundary itself.
                var poly = src.Vertices.Select(vx => new XY(vx.Location.X, vx.Location.Y)).ToList();
                Ask a3 = c.Key("xóa đa tuyến gốc? [Y có / N không]", "Y N", "N");
                yield return a3;
                // MakeWipeout does not use c.R, so the Y/N answer to a3 is still there when read
                // two lines down.
                var w1 = MakeWipeout(poly);
                if (w1 == null) { c.Note("Đa tuyến suy biến."); yield break; }
                // The layer comes from the source polyline, whereas the point-by-point path uses
                // OnLayer.
                w1.Layer = src.Layer;
                bool del = c.R.Is("Y");
                // The finally block ends the group even if the add or the delete throws.
                c.Ed.Begin("Vùng che");
                try { c.Ed.AddEntities(new List<Entity> { w1 }, "Vùng che");
                      if (del) c.Ed.Delete(new List<Entity> { src }); }
                finally { c.Ed.End(); }
                c.Note("Đã tạo vùng che theo đa tuyến (" + poly.Count + " đỉnh)" + (del ? ", xóa đa tuyến gốc." : "."));
                yield break;
            }
            // Enter finishes collection; otherwise the picked point is appended.
            if (c.R.None) break;
            pts.Add(c.R.P);
        }
        if (pts.Count < 3) { c.Note("Vùng che cần ít nhất 3 điểm."); yield break; }
        // MakeWipeout can return null here, which the next line reports.
        var wo = OnLayer(c, MakeWipeout(pts));
        if (wo == null) { c.Note("Các điểm suy biến."); yield break; }
        c.Ed.AddEntities(new List<Entity> { wo }, "Vùng che");
        c.Note("Đã tạo vùng che " + pts.Count + " đỉnh.");
    }

    // ============================================================ REVCLOUD
    //  Xây đám mây: các đỉnh chia đều theo chu vi với khoảng cách bằng độ dài cung,
    //  mỗi cạnh là một cung lồi ra ngoài (hoặc lõm nếu đảo chiều). Cung cuối khớp điểm đầu → khép kín.
    /// <summary>Đám mây LWPOLYLINE khép kín trên đường poly (bỏ điểm lặp đuôi).</summary>
    private static LwPolyline Cloud(IList<XY> poly, double L, bool rev)
    {
        int m = poly.Count;
        // Fewer than 3 vertices, L at or below zero, or NaN (which fails L > 0) give null.
        if (m < 3 || !(L > 0)) return null;
        double[] L1 = new double[m + 1];
        // L1[i] is the perimeter length from poly[0] to poly[i], including the wrap-around edge; a
        // 10×10 square gives 0,10,20,30,40.
        for (int i = 0; i < m; i++) L1[i + 1] = L1[i] + D2Len(poly[i], poly[(i + 1) % m]);
        double tot = L1[m];
        if (tot < 1e-9) return null;
        // Number of arcs, at least 3: perimeter 40 with L=8 gives 5, with L=9 gives 4 (4.44
        // rounded).
        int N = Math.Max(3, (int)Math.Round(tot / L, MidpointRounding.AwayFromZero));
        // Perimeter 40, L=9, N=4: 27 < 40 so step is 9, vertices at 0,9,18,27 and the closing arc
        // spans 13. Perimeter 10, L=8 forces N=3; 16 ≥ 10 so step is 10/3.
        double step = (N - 1) * L < tot ? L : tot / N;
        // Twice the signed shoelace area; positive means counterclockwise winding.
        double area2 = 0;
        for (int i = 0; i < m; i++)
        {
            XY p = poly[i], q = poly[(i + 1) % m];
            area2 += p.X * q.Y - q.X * p.Y;
        }
        double sgn = area2 >= 0 ? 1 : -1;                      // hướng đa giác ngược chiều kim đồng hồ
        // The sign follows the winding so every arc turns the same way relative to the shape; rev
        // flips all of them.
        double bg = (sgn * (rev ? -1 : 1)) * CloudBulge;       // bulge dương = đi ngược chiều kim đồng hồ
        var pl = new LwPolyline { IsClosed = true };
        int seg = 0;
        for (int j = 0; j < N; j++)
        {
            // Arc-length position of vertex j; seg only moves forward as s grows, and the 1e-9
            // tolerance keeps a vertex that lands exactly on a corner at the end (t=1) of the
            // earlier edge.
            double s = Math.Min(j * step, tot);
            while (seg < m - 1 && L1[seg + 1] < s - 1e-9) seg++;
            // A zero-length edge from repeated points gives t=0 instead of dividing by zero.
            double lo = L1[seg + 1] - L1[seg];
            double t = lo > 1e-12 ? (s - L1[seg]) / lo : 0;
            XY a = poly[seg], b = poly[(seg + 1) % m];
            pl.Vertices.Add(new LwPolyline.Vertex(
                new XY(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)) { Bulge = bg });
        }
        return pl; // IsClosed → cung cuối nối N-1 → 0
    }

    /// <summary>Đường vẽ khép kín từ đối tượng chọn (tròn, đa tuyến kín có hoặc không có cung).</summary>
    private static List<XY> CloudPath(Entity e)
    {
        // An Arc passes the Circle type test too, so it is excluded as not closed.
        if (e is Circle ci && !(e is Arc))
        {
            var r = new List<XY>();
            // 256 evenly spaced points counterclockwise from angle 0, without a repeated end
            // point.
            const int N = 256;
            for (int k = 0; k < N; k++)
            {
                double t = 2 * Math.PI * k / N;
                r.Add(new XY(ci.Center.X + ci.Radius * Math.Cos(t),
                             ci.Center.Y + ci.Radius * Math.Sin(t)));
            }
            return r;
        }
        // Two vertices are allowed because their bulges can expand into enough points for Cloud's
        // three-point minimum.
        if (e is LwPolyline q && q.IsClosed && q.Vertices.Count >= 2)
        {
            var v = new List<XY>();
            int cnt = q.Vertices.Count;
            for (int k = 0; k < cnt; k++)
            {
                var p = q.Vertices[k];
                var pn = q.Vertices[(k + 1) % cnt];
                v.Add(new XY(p.Location.X, p.Location.Y));
                // A bulged segment adds 31 interior points from Seg.Bulge; the vertex and the next
                // vertex supply its ends.
                if (Math.Abs(p.Bulge) > 1e-9)              // rời rạc hóa cung trên đỉnh
                {
                    var s = Seg.Bulge(p.Location.X, p.Location.Y, pn.Location.X, pn.Location.Y, p.Bulge);
                    const int ns = 32;
                    for (int k2 = 1; k2 < ns; k2++)
                    {
                        double a = s.A0 + s.Sw * k2 / ns;
                        v.Add(new XY(s.Cx + s.R * Math.Cos(a), s.Cy + s.R * Math.Sin(a)));
                    }
                }
            }
            return v;
        }
        // Any other entity gives null, which the pick filter in RevCloud treats as a rejection.
        return null;
    }

    static List<Seg> CloudSegs(LwPolyline pl)          // các cung của đám mây để xem trước
    {
        var o = new List<Seg>();
        // A null cloud from a failed Cloud call previews as nothing.
        if (pl == null) return o;
        int k = pl.Vertices.Count;
        for (int i = 0; i < k; i++)
        {
            LwPolyline.Vertex a = pl.Vertices[i], b = pl.Vertices[(i + 1) % k];
            // The last vertex links back to the first, matching the closed polyline.
            o.Add(Seg.Bulge(a.Location.X, a.Location.Y, b.Location.X, b.Location.Y, a.Bulge));
        }
        return o;
    }

    static System.Collections.Generic.IEnumerable<Ask> RevCloud(ScriptCtx c)
    {
        double ds = KtDims.Scale(c.Doc);
        // Default arc length is 8 times the document scale unless a remembered value exists.
        double L = c.Mem("arc", 8 * ds);
        bool rev = false;
        string mode = c.Mem("mode", 0) == 1 ? "P" : "R";  // nhớ kiểu vẽ lần trước
        bool fromObject = false;
        while (true)
        {
            c.Note("Độ dài cung: " + L.ToString("0.##", D2C)
                 + " · kiểu: " + (mode == "P" ? "đa giác" : "chữ nhật") + (rev ? " · đảo chiều" : ""));
            Ask a = c.Point((mode == "P" ? "điểm đầu đa giác" : "góc thứ nhất")
                + " [A độ dài cung / O đối tượng / R chữ nhật / P đa giác / D đảo chiều cung]",
                null, "A O R P D");
            yield return a;
            // With no key, Enter cancels; otherwise the picked point stays in c.R.P and is read
            // after the loop as the first corner.
            if (c.R.Key == null)
            {
                if (c.R.None) yield break;
                break;
            }
            switch (c.R.Key)
            {
                case "A":
                    yield return c.Number("độ dài cung", L);
                    // Only a positive number replaces and remembers the arc length.
                    if (!c.R.None && c.R.Num > 0) { L = c.R.Num; c.SetMem("arc", L); }
                    break;
                case "R": case "P":          // nhớ kiểu vẽ lần trước
                    mode = c.R.Key; c.SetMem("mode", mode == "P" ? 1 : 0); break;
                case "D":
                    rev = !rev; break;
                // O is the only key left, so this starts the object path.
                default:
                    fromObject = true; break;
            }
            if (fromObject) break;
        }
        if (fromObject)
        {
            // ---- vẽ từ đối tượng khép kín ----
            Ask a2 = c.Pick("chọn đối tượng kín (đa tuyến kín, đường tròn)", e =>
                CloudPath(e) == null ? "chọn LWPOLYLINE kín hoặc CIRCLE" : null);
            yield return a2;
            if (c.R.Ent == null) yield break;
            Entity src = c.R.Ent;
            var path = CloudPath(src);
            // The object path ignores the D toggle; the cloud is built first to validate, then
            // rebuilt reversed if Y is answered.
            var cl = Cloud(path, L, false);
            if (cl == null) { c.Note("Không dựng được đám mây."); yield break; }
            Ask a3 = c.Key("đảo chiều cung? [Y có / N không]", "Y N", "N");
            yield return a3;
            if (c.R.Is("Y")) cl = Cloud(CloudPath(src), L, true);
            cl.Layer = src.Layer; cl.Color = src.Color;
            // Adding the cloud and deleting the source together replaces the object in one group.
            c.Ed.Begin("Đám mây sửa đổi");
            try
            {
                c.Ed.AddEntities(new List<Entity> { cl }, "Đám mây sửa đổi");
                c.Ed.Delete(new List<Entity> { src });
            }
            finally { c.Ed.End(); }
            c.Note("Đã đổi đối tượng thành đám mây " + cl.Vertices.Count + " cung.");
            yield break;
        }
        // ---- vẽ thủ công ----
        XY p1 = c.R.P;
        var poly = new List<XY> { p1 };
        if (mode == "R")
        {
            Ask a = c.Point("góc đối diện", p1);
            // Every cursor move rebuilds the whole cloud for the preview.
            a.Rubber = (x, y) => CloudSegs(Cloud(RectPts(p1, new XY(x, y)), L, rev));
            yield return a;
            if (c.R.None) yield break;
            poly = RectPts(p1, c.R.P);
        }
        else while (true)
        {
            var cur = poly.ToList();                    // chốt bản chụp cho closure (capture)
            Ask a = c.Point("điểm tiếp theo (Enter = xong) [U bỏ điểm]", cur[^1], "U");
            a.Rubber = (x, y) =>
            {
                var pts = cur.Concat(new[] { new XY(x, y) }).ToList();
                // With fewer than 3 points Cloud would return null, so plain segments are
                // previewed instead.
                return pts.Count < 3 ? PolySegs(pts, false) : CloudSegs(Cloud(pts, L, rev));
            };
            yield return a;
            // The only key here is U; the first point is never removed.
            if (c.R.Key != null) { if (poly.Count > 1) poly.RemoveAt(poly.Count - 1); continue; }
            if (c.R.None) break;
            poly.Add(c.R.P);
        }
        var pl = Cloud(poly, L, rev);
        // Cloud returns null for fewer than 3 points or a zero perimeter, such as a zero-size
        // rectangle.
        if (pl == null) { c.Note("Cần ít nhất 3 đỉnh không trùng nhau."); yield break; }
        c.Ed.AddEntities(new List<Entity> { OnLayer(c, pl) }, "Đám mây sửa đổi");
        c.Note("Đã vẽ đám mây " + pl.Vertices.Count + " cung (độ dài cung " + L.ToString("0.##", D2C) + ").");
    }
    static List<XY> RectPts(XY a, XY b)
    {
        // Corners are normalized and listed counterclockwise, so the area sign is positive
        // whichever corners were picked.
        double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
        return new List<XY> { new XY(x0, y0), new XY(x1, y0), new XY(x1, y1), new XY(x0, y1) };
    }

    // ============================================================ SPLINE
    //  Spline bậc 3 qua các điểm, nút theo dây cung (chord) như SPLINE của AutoCAD.
    static List<Seg> SplineSegs(IList<XY> pts, bool closed)
    {
        var sp = SplineEval.Make(pts, closed);
        // When no spline can be made, the points preview as plain segments.
        if (sp == null) return PolySegs(pts, false);
        double[] coords = SplineEval.Sample(sp, 16);
        var segs = new List<Seg>();
        // Sample gives a flat x,y list; each consecutive pair of points becomes a line, so 6
        // numbers give 2 segments.
        for (int j = 0; j + 3 < coords.Length; j += 2)
            segs.Add(Seg.Line(coords[j], coords[j + 1], coords[j + 2], coords[j + 3]));
        return segs;
    }

    static System.Collections.Generic.IEnumerable<Ask> SplineCmd(ScriptCtx c)
    {
        var pts = new List<XY>();
        bool closed = false;
        while (true)
        {
            var cur = pts.ToList();                    // chốt bản chụp cho closure (capture)
            string opt = cur.Count >= 2 ? " [C khép / U bỏ điểm]" : " [U bỏ điểm]";
            Ask a = cur.Count == 0
                ? c.Point("điểm đầu spline", null)
                : c.Point("điểm tiếp theo (Enter = xong)" + opt, cur[^1], "C U CLOSE UNDO");
            if (cur.Count > 0)
                a.Rubber = (x, y) => SplineSegs(cur.Concat(new[] { new XY(x, y) }).ToList(), false);
            yield return a;
            if (c.R.Key != null)
            {
                if (c.R.Key.StartsWith("U")) { if (pts.Count > 0) pts.RemoveAt(pts.Count - 1); continue; }
                // Any key other than U (C or CLOSE) closes the spline once 3 points exist; with
                // fewer it notes and asks again.
                if (pts.Count >= 3) { closed = true; break; }
                c.Note("Khép spline cần ít nhất 3 điểm.");
                continue;
            }
            if (c.R.None) break;
            pts.Add(c.R.P);
        }
        // Make returns null when the points cannot form a spline, such as a single distinct point.
        var sp = SplineEval.Make(pts, closed);
        if (sp == null) { c.Note("Spline cần ít nhất 2 điểm khác nhau."); yield break; }
        c.Ed.AddEntities(new List<Entity> { OnLayer(c, sp) }, "Spline");
        c.Note("Đã vẽ spline " + (closed ? "kín " : "") + "qua " + pts.Count + " điểm (bậc 3, nút theo dây cung như AutoCAD).");
    }

    // ============================================================ XLINE / RAY
    // Đường dựng vô hạn (XLINE) và tia (RAY).
    static XLine MakeXLine(XY p, double dx, double dy)
    {
        var l = Math.Sqrt(dx * dx + dy * dy);
        // A zero direction vector gives null; otherwise the direction is stored as a unit vector.
        if (l < 1e-12) return null;
        return new XLine { FirstPoint = new XYZ(p.X, p.Y, 0), Direction = new XYZ(dx / l, dy / l, 0) };
    }
    static List<Seg> LongSeg(XY p, double dx, double dy, bool infiniteBack = true)
    {
        var l = Math.Sqrt(dx * dx + dy * dy);
        // A zero direction gives an empty preview.
        if (l < 1e-12) return new List<Seg>();
        // The preview extends to a distance of 1e6 from p whatever the length of (dx,dy). With
        // infiniteBack set, it also extends backward, for an xline rather than a ray.
        double t = 1e6 / l;                          // kéo dài đủ xa để xem trước
        // For dx=3, dy=4: l=5, t=2e5, so the forward end is p+(6e5,8e5), 1e6 away.
        return new List<Seg> {
            Seg.Line(infiniteBack ? p.X - dx * t : p.X, infiniteBack ? p.Y - dy * t : p.Y, p.X + dx * t, p.Y + dy * t) };
    }
}
