/*
 * Provides the interactive commands for railings, handrail cross-sections, wall openings (on plan
 * and in the 3D frame) and curtain walls. Each command is an iterator over Ask prompts: after
 * every yield it reads the answer in c.R, treats option keys as setting changes that loop back to
 * the same prompt, and stops on Enter/Esc. Sizes and choices are stored with c.Mem/c.SetMem or
 * TorvoLia.UiMem, so the next run starts from the last values. HandrailPreset and ClosedPolyPts
 * supply profile point lists to the handrail command, and PathRubber gives the rail and curtain
 * loops their live preview of the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Các lệnh kịch bản: mỗi lệnh là một coroutine trên ScriptCtx — mỗi yield hỏi một bước
// (điểm / chọn / số / phím), kết quả đọc ở c.R; Enter/Esc (c.R.None) kết thúc.

public static partial class ScriptCmds
{
    /// <summary>
    /// Uses the invariant culture, so the decimal separator is always a dot, and drops trailing
    /// zeros: 1100 gives "1100" and 1.5 gives "1.5".
    /// </summary>
    private static string Fm(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    // Bốn tiết diện tay vịn sẵn (mm, điểm gốc (0,0) giữa cạnh trên): N nấm gỗ 70 × 55, O ô-van 60 × 40,
    // D thanh dẹt 50 × 12, L thép góc 50 × 50.
    private static List<double[]> HandrailPreset(string k)
    {
        var pts = new List<double[]>();
        // Any key other than the four letters returns null. The handrail command upper-cases the
        // key before calling.
        switch (k)
        {
            case "N":
                // Thirteen arc points run from angle 0 to π, from (35,-30) over the top to
                // (-35,-30). The neck then goes down and back to (15,-30), and the start point
                // closes the outline.
                for (int i = 0; i <= 12; i++)                  // nấm: nửa ellip 70 × 30 + cổ 30 × 25
                {
                    double a = Math.PI * i / 12.0;
                    // At i = 6 the angle is π/2, giving the point (0,0), which is the top middle
                    // used as origin.
                    pts.Add([35 * Math.Cos(a), -30 + 30 * Math.Sin(a)]);
                }
                pts.Add([-15, -30]); pts.Add([-15, -55]); pts.Add([15, -55]); pts.Add([15, -30]);
                break;
            case "O":
                for (int i = 0; i < 16; i++)                   // ô-van 60 × 40, 16 giác
                {
                    // The ellipse is centred at (0,-20) with radii 30 and 20, so i = 4 lands on
                    // (0,0) at the top.
                    double a = 2 * Math.PI * i / 16.0;
                    pts.Add([30 * Math.Cos(a), -20 + 20 * Math.Sin(a)]);
                }
                break;
            case "D":
                pts.AddRange([[-25, 0], [-25, -12], [25, -12], [25, 0]]);
                break;
            case "L":                                          // thép góc, điểm cơ sở giữa cạnh ngang
                // The horizontal leg is 6 mm thick along the top. The vertical leg is 6 mm thick
                // on the left side, from x = -25 to -19, and reaches down to -50.
                pts.AddRange([[-25, 0], [25, 0], [25, -6], [-19, -6], [-19, -50], [-25, -50]]);
                break;
            default:
                return null;
        }
        return pts;
    }

    // Đa tuyến kín (kể cả đoạn cung bulge) → danh sách đỉnh phẳng, mỗi cung chia thành đoạn ≤ 15°;
    // null nếu không phải đa tuyến, không kín hoặc còn dưới 3 đỉnh.
    private static List<double[]> ClosedPolyPts(Entity e)
    {
        if (e is not LwPolyline p) return null;
        var vs = p.Vertices.ToList();
        int n = vs.Count;
        if (n < 3)
        {
            // Two vertices can still enclose an area when at least one segment is an arc, for
            // example a circle drawn as two semicircles with bulge 1.
            if (n != 2 || !vs.Any(v => Math.Abs(v.Bulge) > 1e-9)) return null;   // 2 đỉnh CHỈ hợp lệ khi có cung
        }
        // The shape counts as closed when the closed flag is set, or when an open polyline with
        // more than two vertices ends where it starts.
        if (!p.IsClosed && !(n > 2 && Math.Abs(vs[0].Location.X - vs[n - 1].Location.X) + Math.Abs(vs[0].Location.Y - vs[n - 1].Location.Y) < 1e-6))
        {
            return null;                                       // không kín
        }
        var out_ = new List<double[]>();
        for (int i = 0; i < n; i++)
        {
            var x0 = vs[i].Location;
            // The modulo wraps the last vertex back to the first, so the bulge on the closing
            // segment is expanded too. A coincident end point gives a zero chord here and is
            // skipped at the chord check.
            var x1 = vs[(i + 1) % n].Location;
            double b = vs[i].Bulge;
            out_.Add([x0.X, x0.Y]);
            if (Math.Abs(b) < 1e-9) continue;
            // Bulge is the tangent of a quarter of the included angle. So bulge 1 gives θ = π, a
            // semicircle, and the sign gives the turning direction.
            double theta = 4 * Math.Atan(b);
            double chord = Math.Sqrt((x1.X - x0.X) * (x1.X - x0.X) + (x1.Y - x0.Y) * (x1.Y - x0.Y));
            if (chord < 1e-9) continue;
            // This follows from chord = 2r·sin(|θ|/2). Example: bulge 1 and a 100 mm chord give θ
            // = π and r = 50.
            double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            double mx = (x0.X + x1.X) / 2, my = (x0.Y + x1.Y) / 2;
            // This is the distance from the chord midpoint to the centre. It is zero for a
            // semicircle, and the absolute value makes it non-negative, so the sign is handled
            // separately below.
            double d = r * Math.Abs(Math.Cos(Math.Abs(theta) / 2));
            // Unit normal to the chord, pointing to the left of the direction from x0 to x1.
            double ex = -(x1.Y - x0.Y) / chord, ey = (x1.X - x0.X) / chord;
            double sign = theta > 0 ? 1 : -1;
            // When |θ| > π, the cosine of |θ|/2 is negative but was made positive above, so the
            // centre is moved to the other side of the chord here.
            if (Math.Abs(theta) > Math.PI) d = -d;            // cung lớn hơn nửa vòng: tâm lật sang bên kia
            double cx = mx + ex * d * sign;
            double cy = my + ey * d * sign;
            double a0 = Math.Atan2(x0.Y - cy, x0.X - cx);
            // A semicircle gives ceil(π / (π/12)) = 12 pieces. The loop then adds 11 interior
            // points, and the arc's end is added as the next vertex. Very small arcs still get two
            // pieces.
            int seg = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 12)));   // ≤ 15° một đoạn thẳng
            for (int k = 1; k < seg; k++)
            {
                double a = a0 + theta * k / seg;
                out_.Add([cx + r * Math.Cos(a), cy + r * Math.Sin(a)]);
            }
        }
        // Drops a final point that repeats the first one, so callers get each corner once.
        if (out_.Count > 1 && Math.Abs(out_[0][0] - out_[^1][0]) + Math.Abs(out_[0][1] - out_[^1][1]) < 1e-6) out_.RemoveAt(out_.Count - 1);
        return out_.Count >= 3 ? out_ : null;
    }

    // Tiết diện tay vịn cho lan can đã vẽ (lan can xây bị bỏ qua): N/O/D/L tiết diện sẵn, T/V tay vịn
    // tròn / vuông, hoặc bấm một đa tuyến kín vẽ tiết diện 1:1 mm rồi bấm điểm gốc. Kiểu chọn được nhớ
    // cho lan can vẽ sau.
    private static IEnumerable<Ask> KtHandrailCmd(ScriptCtx c)
    {
        yield return c.Select("chọn lan can (LANCAN) rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        // Keeps only polylines that carry rail data. Every later step reads that data again
        // through KtElems.RailOf.
        var rails = c.R.Sel!.OfType<LwPolyline>().Where(e => KtElems.RailOf(e) != null).ToList();
        // Kind 0 is the masonry rail (the X choice in KtRailCmd). These rails are counted so the
        // final note can report how many were skipped.
        int masonry = rails.Count(e => KtElems.RailOf(e).Kind == 0);
        rails.RemoveAll(e => KtElems.RailOf(e).Kind == 0);             // xây không có tay vịn riêng
        if (rails.Count == 0) { c.Note(masonry > 0 ? "Lan can xây không có tay vịn rời." : "Không có lan can trong tập chọn."); yield break; }
        List<double[]> prof = null;
        string how = null;
        bool? round = null;
        // The loop repeats until the user gives either a point profile or a round/square choice.
        // Size errors, too many vertices, or a key with no preset all leave both null and ask
        // again.
        while (prof == null && round == null)
        {
            yield return c.Pick("tiết diện tay vịn: bấm ĐA TUYẾN KÍN vẽ tiết diện (mm, 1:1) hoặc [N nấm gỗ / O ô-van / D thanh dẹt / L thép góc / T tròn / V vuông]",
                e => ClosedPolyPts(e) == null ? "Cần đa tuyến KÍN" : null, "N O D L T V");
            if (c.R.None) yield break;
            if (c.R.Key != null)
            {
                // T and V only set the round flag and leave prof null. The profile string written
                // later is then empty, which clears any earlier custom profile.
                if (c.R.Is("T")) { round = true; how = "tròn"; }
                else if (c.R.Is("V")) { round = false; how = "vuông"; }
                else { prof = HandrailPreset(c.R.Key.ToUpperInvariant()); how = c.R.Is("N") ? "nấm gỗ" : c.R.Is("O") ? "ô-van" : c.R.Is("D") ? "thanh dẹt" : "thép góc"; }
                continue;
            }
            // Tiết diện vẽ tay: mỗi chiều 5–500 mm; bấm điểm làm gốc — Enter = giữa cạnh trên.
            var pts = ClosedPolyPts(c.R.Ent);
            // The bounding box is used both for the 5–500 mm size check and for the default origin
            // at the middle of the top edge.
            double x0 = pts.Min(q => q[0]), x1 = pts.Max(q => q[0]), y1 = pts.Max(q => q[1]), y0 = pts.Min(q => q[1]);
            if (x1 - x0 > 500 || y1 - y0 > 500 || x1 - x0 < 5 || y1 - y0 < 5)
            {
                c.Note("Tiết diện phải từ 5 tới 500 mm mỗi chiều (đang " + Fm(Math.Round(x1 - x0, 1)) + " × " + Fm(Math.Round(y1 - y0, 1)) + ").");
                continue;
            }
            yield return c.Point("điểm gốc tiết diện = điểm trên đường đi lan can (Enter = giữa cạnh trên)", null, null, "");
            // Defaults to the middle of the top edge. A clicked point replaces it, but Enter or a
            // key keeps the default.
            double bx = (x0 + x1) / 2, by = y1;
            if (!c.R.None && c.R.Key == null) { bx = c.R.X; by = c.R.Y; }
            // Shifts every vertex so the chosen point becomes (0,0), the same origin convention
            // that the presets use.
            prof = pts.Select(q => new[] { q[0] - bx, q[1] - by }).ToList();
            how = "tùy ý " + Fm(Math.Round(x1 - x0, 1)) + " × " + Fm(Math.Round(y1 - y0, 1));
            // Checks the length of the serialized profile string, not the vertex count. An
            // arc-heavy outline can exceed 2400 characters, and then the loop starts over.
            if (KtElems.ProfString(prof).Length > 2400) { c.Note("Tiết diện quá nhiều đỉnh (giảm cung / đỉnh)."); prof = null; how = null; }
        }
        string ps = prof != null ? KtElems.ProfString(prof) : "";
        // The first element of ProfSize, rounded to 0.1 mm, becomes the handrail width. It stays 0
        // when only round or square was chosen.
        double w = prof != null ? Math.Round(KtElems.ProfSize(prof)[0], 1) : 0;
        // The same profile string, round flag and width are written to every kept rail. The
        // polyline widths are then set to the rail's Hw, so the plan stroke matches the handrail
        // width.
        c.Ed.EditProps(rails.Cast<Entity>().ToList(), e =>
        {
            var g = KtElems.RailOf(e);
            g.Prof = ps;
            if (round != null) g.HRound = round.Value;
            if (prof != null) g.Hw = Math.Max(10, w);                 // bề rộng tay vịn tối thiểu 10 mm
            KtElems.SetRail(e, g);
            var plp = (LwPolyline)e;
            plp.ConstantWidth = g.Hw;
            foreach (var v in plp.Vertices) { v.StartWidth = g.Hw; v.EndWidth = g.Hw; }
        }, "Tiết diện tay vịn");
        // Stores the profile string even when it is empty, so a T/V choice also resets the
        // remembered custom profile. The round flag is stored only when T or V was chosen.
        TorvoLia.UiMem.Set("lancan_kieu_prof", ps);                // nhớ kiểu cho lan can vẽ sau
        if (round != null) TorvoLia.UiMem.Set("lancan_kieu_hr", round.Value ? "1" : "0");
        c.Note("Tay vịn " + how + " cho " + rails.Count + " lan can" + (masonry > 0 ? " (bỏ " + masonry + " lan can xây)" : "") + " — khung 3D cập nhật; lan can vẽ tiếp dùng tiết diện này.");
    }

    // Lỗ mở tường trên mặt bằng: bấm vào tường tại tâm lỗ; R rộng / H cao / B cao bậu đổi kích thước
    // trong vòng lệnh (giá trị được nhớ).
    private static IEnumerable<Ask> KtOpeningCmd(ScriptCtx c)
    {
        // Defaults are 1000 wide, 2100 high and sill 0 mm. The stored values carry over between
        // runs.
        double w = c.Mem("w", 1000), h = c.Mem("h", 2100), s = c.Mem("s", 0);
        int made = 0;
        while (true)
        {                                             // vòng lệnh: bấm liên tiếp, R/H/B đổi kích thước, Enter = xong
            // The kind is recomputed on every prompt from the current height and sill, so the
            // hidden-line warning follows R/H/B changes at once.
            char kind = KtElems.OpeningKind(h, s);
            yield return c.Point("LỖ MỞ TƯỜNG (rộng " + Fm(w) + " × cao " + Fm(h) + ", bậu " + Fm(s) + (kind == 'C' ? " — không vắt qua mặt cắt 1200: mặt bằng nét khuất" : "") + "): bấm vào tường tại tâm lỗ hoặc [R rộng / H cao / B cao bậu] (Enter = xong)", null, "R H B");
            if (c.R.None) break;
            // Widths and heights under 50 mm and negative sills are ignored. Enter on the number
            // prompt keeps the old value.
            if (c.R.Is("R")) { yield return c.Number("bề rộng lỗ (mm)", w); if (!c.R.None && c.R.Num >= 50) { w = c.R.Num; c.SetMem("w", w); } continue; }
            if (c.R.Is("H")) { yield return c.Number("chiều cao lỗ (mm)", h); if (!c.R.None && c.R.Num >= 50) { h = c.R.Num; c.SetMem("h", h); } continue; }
            if (c.R.Is("B")) { yield return c.Number("cao bậu so với sàn (mm)", s); if (!c.R.None && c.R.Num >= 0) { s = c.R.Num; c.SetMem("s", s); } continue; }
            if (c.R.Key != null) continue;          // phím khác: hỏi lại
            double x = c.R.X, y = c.R.Y;
            // Besides walls themselves, entities tagged KT_OWNER or KT_FINISH_OWNER are passed in
            // as candidates. The wall search then uses a 300 mm radius around the click.
            var walls = c.Doc.Entities.Where(e => KtModel.IsWall(e) || Kx.Has(e, "KT_OWNER") || Kx.Has(e, "KT_FINISH_OWNER")).ToList();
            var host = KtDoors.WallAt(c.Doc, walls, x, y, 300);
            if (host == null) { c.Note("Không thấy tường KT tại điểm bấm."); continue; }
            // PlaceOpening returns null on success and a reason text on failure. On success the
            // created entity comes back through lomo.
            string why = KtElems.PlaceOpening(c.Ed, host, x, y, w, h, s, out var lomo);
            if (why != null) { c.Note("Chưa đặt được lỗ mở: " + why); continue; }
            // The second KT_QTY value, when present, is put in front of the size in the note.
            var qty = Kx.Values(lomo, "KT_QTY");
            made++;
            c.Note("Đã đặt lỗ mở " + (qty.Count >= 2 ? qty[1] + " " : "") + Fm(w) + " × " + Fm(h) + (s > 0 ? ", bậu " + Fm(s) : "") + " — bấm tiếp, Enter = xong.");
        }
        if (made > 0) c.Note("Đã đặt " + made + " lỗ mở tường (lớp KT-LOMO; sửa rộng / cao / bậu ở bảng Thuộc tính).");
    }

    // Lỗ mở tường trong khung 3D: bấm góc thứ nhất lên mặt tường, rồi góc đối diện trên cùng mặt đó.
    // Plane3D / Rect3D chỉ đặt trong lúc chờ góc thứ hai và luôn được dọn khi lệnh kết thúc.
    private static IEnumerable<Ask> KtOpening3DCmd(ScriptCtx c)
    {
        int made = 0;
        try
        {
            while (true)
            {
                // The previews are cleared at the start of every round, so a cancelled second
                // corner leaves nothing on screen.
                c.C.Plane3D = null;
                c.C.Rect3D = null;
                yield return c.Point("LỖ MỞ TRÊN MẶT TƯỜNG: góc thứ nhất — bấm lên mặt tường trong khung 3D (Enter = xong)");
                if (c.R.None) break;
                if (c.R.Key != null) continue;
                // A Z value of NaN means the click did not hit a surface in the 3D frame, so no
                // height can be taken from it.
                if (double.IsNaN(c.R.Z)) { c.Note("Bấm lên mặt tường TRONG KHUNG 3D (cao độ lấy theo điểm bấm) — trên mặt bằng dùng LOMO."); continue; }
                double x = c.R.X, y = c.R.Y, z = c.R.Z;
                var walls = c.Doc.Entities.Where(e => KtModel.IsWall(e) || Kx.Has(e, "KT_OWNER") || Kx.Has(e, "KT_FINISH_OWNER")).ToList();
                var host = KtDoors.WallAt(c.Doc, walls, x, y, 300);
                if (host == null) { c.Note("Không thấy tường KT tại điểm bấm."); continue; }
                var hit = KtDoors.WallPick(c.Doc, host, x, y, out var why);
                if (hit == null) { c.Note("Chưa đọc được tường: " + why); continue; }
                // Turns the wall angle into a unit direction vector. All later distances are
                // measured along this direction.
                double ux = Math.Cos(hit.A), uy = Math.Sin(hit.A);
                // The plane holds the first corner and the wall direction, and the rectangle
                // anchor holds the first corner with its height. Both are set only while waiting
                // for the opposite corner.
                c.C.Plane3D = [x, y, ux, uy];
                c.C.Rect3D = [x, y, z];
                yield return c.Point("góc đối diện của lỗ mở trên cùng mặt tường (cao " + Fm(Math.Round(z)) + " so với sàn)", new CSMath.XY(x, y));
                // Cleared right after the answer and before any continue, so the preview never
                // outlives its prompt.
                c.C.Plane3D = null;
                c.C.Rect3D = null;
                if (c.R.None) continue;
                if (c.R.Key != null) continue;
                if (double.IsNaN(c.R.Z)) { c.Note("Góc đối diện cũng bấm trong khung 3D."); continue; }
                double px = c.R.X, py = c.R.Y, pz = c.R.Z;
                // Rộng, cao, bậu làm tròn bội 10 mm; tâm lỗ ở giữa hai góc dọc theo tường.
                double width = (px - x) * ux + (py - y) * uy;
                double w = Math.Round(Math.Abs(width) / 10) * 10;
                // The lower of the two heights becomes the sill, rounded to 10 mm and never below
                // floor level.
                double sill = Math.Max(0, Math.Round(Math.Min(z, pz) / 10) * 10);
                double h = Math.Round(Math.Abs(pz - z) / 10) * 10;
                // The centre lies on the wall line through the first corner, halfway along the
                // signed width. Clicking the corners in either order gives the same centre.
                double mx = x + ux * width / 2, my = y + uy * width / 2;
                string why2 = KtElems.PlaceOpening(c.Ed, host, mx, my, w, h, sill, out var lomo);
                if (why2 != null) { c.Note("Chưa đặt được lỗ mở: " + why2); continue; }
                var qty = Kx.Values(lomo, "KT_QTY");
                made++;
                c.Note("Đã đặt lỗ mở " + (qty.Count >= 2 ? qty[1] + " " : "") + Fm(w) + " × " + Fm(h) + ", bậu " + Fm(sill) + " — bấm tiếp, Enter = xong.");
            }
        }
        finally
        {
            // The finally block also runs when the iterator is disposed early, so the 3D preview
            // is reset however the command ends.
            c.C.Plane3D = null;
            c.C.Rect3D = null;
        }
        if (made > 0) c.Note("Đã đặt " + made + " lỗ mở trên mặt tường (lớp KT-LOMO).");
    }

    // Dây cao su cho đường nhiều điểm: các đoạn đã bấm + đoạn từ điểm cuối tới trỏ
    // (close: thêm đoạn từ trỏ về điểm đầu).
    private static Func<double, double, List<Seg>> PathRubber(List<CSMath.XY> pts, bool close = false) =>
        (x, y) =>
        {
            // The lambda keeps a reference to the caller's list, so points added or removed later
            // show up in the next preview. With no points it returns no segments.
            var segs = new List<Seg>();
            for (int i = 0; i + 1 < pts.Count; i++) segs.Add(Seg.Line(pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y));
            if (pts.Count > 0) segs.Add(Seg.Line(pts[^1].X, pts[^1].Y, x, y));
            // Example: with three points and close set, the preview has two fixed segments, the
            // segment to the cursor, and one segment back to the start, four in all.
            if (close && pts.Count > 1) segs.Add(Seg.Line(x, y, pts[0].X, pts[0].Y));   // đệm trỏ → điểm đầu
            return segs;
        };

    private static IEnumerable<Ask> KtRailCmd(ScriptCtx c)
    {
        // Defaults are kind 1, height 1100 and masonry thickness 110 mm. The kind indexes
        // KtElems.RailKinds.
        int kind = (int)c.Mem("kind", 1);
        double h = c.Mem("h", 1100), t = c.Mem("t", 110);
        var pts = new List<CSMath.XY>();
        bool closed = false;
        while (true)
        {
            string head = pts.Count == 0
                ? "LAN CAN (" + KtElems.RailKinds[kind] + ", cao " + Fm(h) + (kind == 0 ? ", dày " + Fm(t) : "") + "): điểm đầu hoặc [X xây / S song sắt / K kính / H cao / D dày xây / T kiểu tùy biến]"
                : "điểm tiếp hoặc [C khép kín / U bỏ điểm] (Enter = xong)";
            // After the first point, the last point becomes the base for the prompt. The option
            // keys switch from setting keys to close/undo.
            var ask = c.Point(head, pts.Count == 0 ? null : pts[^1], pts.Count == 0 ? "X S K H D T" : "C U");
            ask.Rubber = PathRubber(pts);
            yield return ask;
            if (c.R.None) break; // Enter/Esc
            // T opens the custom rail-type form and leaves the clicked points alone. The type it
            // stores is read through RailTypeMem when the rail is made.
            if (c.R.Is("T")) { SimpleForm.Ask("Kiểu lan can tùy biến", "lancan_kieu", RailFields(RailTypeMem()), "Trụ, tay vịn (tròn / vuông), song (tròn / vuông), kính, thanh dưới — dùng cho lan can vẽ tiếp; lan can đã vẽ: SUALC."); continue; }
            if (c.R.Is("X") || c.R.Is("S") || c.R.Is("K")) { kind = c.R.Is("X") ? 0 : c.R.Is("S") ? 1 : 2; c.SetMem("kind", kind); continue; }
            // Heights under 300 mm and masonry thicknesses under 50 mm are ignored.
            if (c.R.Is("H")) { yield return c.Number("chiều cao lan can (mm)", h); if (!c.R.None && c.R.Num >= 300) { h = c.R.Num; c.SetMem("h", h); } continue; }
            if (c.R.Is("D")) { yield return c.Number("bề dày lan can xây (mm)", t); if (!c.R.None && c.R.Num >= 50) { t = c.R.Num; c.SetMem("t", t); } continue; }
            if (c.R.Is("U"))
            {
                if (pts.Count > 0) pts.RemoveAt(pts.Count - 1);
                continue;
            }
            if (c.R.Is("C"))
            {
                // Closing needs three points and ends input at once. That is why the two-point
                // check below is enough for closed rails as well.
                if (pts.Count >= 3) { closed = true; break; }
                c.Note("Cần ít nhất 3 điểm để khép kín.");
                continue;
            }
            if (c.R.Key != null) continue;
            // Repeated clicks within 1e-6 of the last point are ignored, so no zero-length segment
            // enters the path.
            if (pts.Count == 0 || Math.Abs(pts[^1].X - c.R.X) >= 1e-6 || Math.Abs(pts[^1].Y - c.R.Y) >= 1e-6)
                pts.Add(c.R.P);
        }

        if (pts.Count < 2)
        {
            c.Note("Lan can cần ít nhất 2 điểm.");
            yield break;
        }

        KtElems.MakeRail(c.Ed, pts, closed, kind, h, t, RailTypeMem());
        // The closing segment is added when the rail is closed. Example: (0,0), (3000,0),
        // (3000,4000) closed gives 3000 + 4000 + 5000 = 12000 mm, shown as 12 m.
        double L = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
            L += Math.Sqrt(Math.Pow(pts[i + 1].X - pts[i].X, 2) + Math.Pow(pts[i + 1].Y - pts[i].Y, 2));
        if (closed) L += Math.Sqrt(Math.Pow(pts[0].X - pts[^1].X, 2) + Math.Pow(pts[0].Y - pts[^1].Y, 2));
        c.Note(KtElems.RailKinds[kind] + " cao " + Fm(h) + ", dài " + Fm(Math.Round(L / 1000.0, 2)) + " m (lớp KT-LANCAN; khung 3D dựng song / kính / tay vịn; sửa ở bảng Thuộc tính).");
    }

    private static IEnumerable<Ask> KtCurtainCmd(ScriptCtx c)
    {
        // Defaults are height 3200, grid 1200 × 1600 and base offset 0 mm. Embedding is stored as
        // 1 or 0.
        double h = c.Mem("h", 3200), du = c.Mem("du", 1200), dv = c.Mem("dv", 1600), z0 = c.Mem("z0", 0);
        bool emb = c.Mem("embed", 1) != 0;
        var pts = new List<CSMath.XY>();
        while (true)
        {
            string head = pts.Count == 0
                ? "VÁCH KÍNH MẶT DỰNG (cao " + Fm(h) + ", lưới " + Fm(du) + " × " + Fm(dv) + ", chân +" + Fm(z0) + (emb ? ", nhúng tường" : ", không nhúng tường") + "): điểm đầu hoặc [H cao / L lưới đứng / N lưới ngang / Z cao độ chân / E nhúng tường]"
                : "điểm tiếp hoặc [U bỏ điểm] (Enter = xong)";
            var ask = c.Point(head, pts.Count == 0 ? null : pts[^1], pts.Count == 0 ? "H L N Z E" : "U");
            ask.Rubber = PathRubber(pts);
            yield return ask;
            if (c.R.None) break;
            // Embedding is turned off only when the answer is K.
            if (c.R.Is("E")) { yield return c.Key("nhúng vách vào tường nó chạy trong (khoét tường trên mặt bằng) [C có / K không] <" + (emb ? "C" : "K") + ">", "C K", emb ? "C" : "K"); emb = !c.R.Is("K"); c.SetMem("embed", emb ? 1 : 0); continue; }
            if (c.R.Is("H")) { yield return c.Number("chiều cao vách (mm)", h); if (!c.R.None && c.R.Num >= 300) { h = c.R.Num; c.SetMem("h", h); } continue; }
            if (c.R.Is("L")) { yield return c.Number("khoảng lưới đứng (mm)", du); if (!c.R.None && c.R.Num >= 200) { du = c.R.Num; c.SetMem("du", du); } continue; }
            if (c.R.Is("N")) { yield return c.Number("khoảng lưới ngang (mm)", dv); if (!c.R.None && c.R.Num >= 200) { dv = c.R.Num; c.SetMem("dv", dv); } continue; }
            // The base height has no lower limit here, so a negative value is accepted.
            if (c.R.Is("Z")) { yield return c.Number("cao độ chân vách so với sàn (mm)", z0); if (!c.R.None) { z0 = c.R.Num; c.SetMem("z0", z0); } continue; }
            if (c.R.Is("U"))
            {
                if (pts.Count > 0) pts.RemoveAt(pts.Count - 1);
                continue;
            }
            if (c.R.Key != null) continue;
            if (pts.Count == 0 || Math.Abs(pts[^1].X - c.R.X) >= 1e-6 || Math.Abs(pts[^1].Y - c.R.Y) >= 1e-6)
                pts.Add(c.R.P);
        }

        if (pts.Count < 2)
        {
            c.Note("Vách kính cần ít nhất 2 điểm.");
            yield break;
        }

        var cm = KtElems.MakeCurtain(c.Ed, pts, h, du, dv, 60, 120, z0);
        int cut = 0;
        // Without embedding, the curtain record is marked NoEmbed and no wall is cut. With
        // embedding, the embed call returns the number of walls it cut for the note.
        if (!emb)
        {
            var cr = KtElems.CurtainOf(cm);
            cr.NoEmbed = true;
            KtElems.SetCurtain(cm, cr);
        }
        else
        {
            c.Ed.Begin("Nhúng vách kính vào tường");
            // The Begin/End pair surrounds the embed, and End runs even if Embed throws.
            try { cut = KtCurtainEmbed.Embed(c.Ed, cm, true); }
            finally { c.Ed.End(); }
        }

        // Curtain walls are always open paths, so no closing segment is added.
        double L = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
            L += Math.Sqrt(Math.Pow(pts[i + 1].X - pts[i].X, 2) + Math.Pow(pts[i + 1].Y - pts[i].Y, 2));
        // Area is length times height in mm², divided by 1e6 to give m². Example: 6000 mm × 3200
        // mm gives 19.2 m².
        c.Note("Vách kính mặt dựng dài " + Fm(Math.Round(L / 1000.0, 2)) + " m × cao " + Fm(h) + " = " + Fm(Math.Round(L * h / 1e6, 2)) + " m² (lớp KT-VACHKINH)"
            + (cut > 0 ? " — nhúng " + cut + " tường (đã khoét mặt bằng)" : "") + ".");
    }
}
