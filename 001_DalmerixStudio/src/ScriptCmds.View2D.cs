/*
 * Adds the drawing commands for gradient fills, layer walking, attribute display, text alignment,
 * centre lines, zooming, regeneration and the on-screen 2D display settings to ScriptCmds. Each
 * command is an iterator that yields an Ask prompt and then reads the answer from c.R before its
 * next step, so every answer is checked right after its yield. Choices are kept in c.Mem/c.SetMem
 * or in the static View2D state. Document changes go through c.Ed (AddEntities, EditProps, RunFn)
 * and are followed by Regen or View2DNotify to refresh the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Attributes;
using ACadSharp.IO;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio
{
    // Nhóm lệnh xem + lớp (view layer / zoom / regen / hiển thị 2D) — tách từ ScriptCmds.cs (cắt khối). Cùng class ScriptCmds.
    public static partial class ScriptCmds {
        // Làm nhạt (tint 0..1) — dải màu bán trong suốt dần ra nền, đúng kiểu GRADIENT.
        public static SKColor TintOf(SKColor c, double tint) {
            // The tint is clamped to 0..1. From 0.5 upward each channel blends toward 255, and
            // below 0.5 it scales toward 0. For x=100, k=0.75 gives 100+155*0.5=177.5, which
            // rounds to 178, and k=0.25 gives 50. At k=0.5 the colour is unchanged, and alpha is
            // always kept.
            double k = Math.Max(0, Math.Min(1, tint));
            Func<byte, byte> mix = x => (byte)Math.Round(k >= 0.5 ? x + (255 - x) * (k - 0.5) * 2 : x * k * 2);
            return new SKColor(mix(c.Red), mix(c.Green), mix(c.Blue), c.Alpha);
        }

        // GRADIENT — vùng khép kín hiện tại.
        private static IEnumerable<Ask> GradientCmd(ScriptCtx c) {
            // Defaults come from the command memory, so the last answers are offered again: style
            // index 0, colours 5 and 2, angle 0, centred.
            int gi = (int)c.Mem("name", 0); short c1 = (short)c.Mem("c1", 5); short c2 = (short)c.Mem("c2", 2);
            double ang = c.Mem("ang", 0); bool cen = c.Mem("cen", 1) != 0;
            if (Dlg.HasUi) {
                var v = SimpleForm.Ask("Hatch dải màu (GRADIENT)", "gradient", new SimpleForm.Field[] {
                    SimpleForm.Field.Pick("name", "Kiểu dải màu", gi, GradNames), SimpleForm.Field.Num("c1", "Màu 1 (1–255)", c1),
                    SimpleForm.Field.Num("c2", "Màu 2 (1–255; 0 = một màu nhạt dần)", c2), SimpleForm.Field.Num("ang", "Góc (độ)", ang),
                    SimpleForm.Field.Pick("cen", "Canh giữa", cen ? 0 : 1, "Có", "Không") }, null, "Chọn vùng");
                if (v == null) yield break;
                // Form values are clamped: the style index to the GradNames range, colour 1 to
                // 1..255, and colour 2 to 0..255, where 0 selects the single-colour fade.
                gi = Math.Max(0, Math.Min(GradNames.Length - 1, v.I("name"))); c1 = (short)Math.Max(1, Math.Min(255, v.N("c1", 5)));
                c2 = (short)Math.Max(0, Math.Min(255, v.N("c2", 2))); ang = v.N("ang", 0); cen = v.I("cen") == 0;
            } else {
                // The command-line path never asks about centring, so cen keeps its remembered
                // value there.
                yield return c.Key("kiểu dải màu [" + string.Join(" / ", GradNames) + "]", string.Join(" ", GradNames), GradNames[gi]);
                if (c.R.None) yield break;
                // A typed style that is not in GradNames falls back to index 0 instead of stopping
                // the command.
                gi = Array.IndexOf(GradNames, c.R.Key.ToUpperInvariant()); if (gi < 0) gi = 0;
                yield return c.Number("màu 1 (1–255)", c1); if (c.R.None) yield break; c1 = (short)Math.Max(1, Math.Min(255, c.R.Num));
                yield return c.Number("màu 2 (0 = một màu)", c2); if (c.R.None) yield break; c2 = (short)Math.Max(0, Math.Min(255, c.R.Num));
                yield return c.Number("góc (độ)", ang); if (c.R.None) yield break; ang = c.R.Num;
            }
            // Answers are stored before any region is picked, so they persist even if the user
            // stops after the first pick.
            c.SetMem("name", gi); c.SetMem("c1", c1); c.SetMem("c2", c2); c.SetMem("ang", ang); c.SetMem("cen", cen ? 1 : 0);
            int n = 0;
            while (true) {
                yield return c.Point("điểm bên trong vùng kín (Enter = xong)", null, null, "");
                // Enter or any keyword ends the loop. Only a real point continues to the region
                // lookup.
                if (c.R.None || c.R.Key != null) break;
                var hit = c.C.ScriptRegion(c.R.X, c.R.Y, out var rerr);
                // A click outside a closed region only shows a note, and the loop asks again.
                if (hit == null) { c.Note(rerr ?? "Không thấy vùng kín"); continue; }
                Hatch h = GradientHatch(hit.Paths, GradNames[gi], c1, c2, ang, cen);
                c.Ed.ApplyCurrent(h);
                c.Ed.AddEntities(new List<Entity> { h }, "GRADIENT");
                // The hatch is sent to the bottom only after it is added, so the existing linework
                // stays drawn over the fill.
                DrawOrderOps.ToBottom(c.Ed, h);
                c.Note("GRADIENT " + GradNames[gi] + ": vùng " + (++n) + " — bấm tiếp hoặc Enter");
            }
        }
        // LAYWALK — chỉ hiện các lớp khớp danh sách nhập; xong thì trả lại trạng thái bật/tắt cũ.
        private static IEnumerable<Ask> LayWalkCmd(ScriptCtx c) {
            var doc = c.Doc;
            // The on/off state is keyed by the Layer object itself, so the restore in finally
            // touches exactly these layers.
            var saved = doc.Layers.ToDictionary(l => l, l => l.IsOn);   // nhớ trước để trả lại
            // The finally block also runs when the iterator is disposed early, so layers are
            // restored even if the command is cancelled mid-prompt.
            try {
                while (true) {
                    yield return c.Text("lớp cần xem (danh sách, * ? đại diện; Enter = xong, trả lại các lớp)", "", false);
                    if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) break;
                    var show = new HashSet<Layer>(LayersMatching(doc, c.R.Text));
                    // When a pattern matches nothing, the current visibility is left as it was and
                    // the user is asked again.
                    if (show.Count == 0) { c.Note("Không có lớp khớp " + c.R.Text); continue; }
                    // A layer's flag is written only when it differs, so unchanged layers are not
                    // touched.
                    foreach (var l in doc.Layers) { bool on = show.Contains(l); if (l.IsOn != on) l.IsOn = on; }
                    c.Ed.Regen();
                    // At most 8 layer names are listed, with an ellipsis after them. The count is
                    // of entities whose layer is in the shown set.
                    c.Note("LAYWALK: chỉ hiện " + string.Join(", ", show.Select(l => l.Name).Take(8)) + (show.Count > 8 ? "…" : "")
                        + " (" + c.Doc.Entities.Count(e => e.Layer != null && show.Contains(e.Layer)) + " đối tượng)");
                }
            } finally {
                // Only layers whose state now differs from the snapshot are reset.
                foreach (var kv in saved.Where(kv => kv.Key.IsOn != kv.Value)) kv.Key.IsOn = kv.Value;
                c.Ed.Regen();
            }
        }

        // -ATTDISP — ẩn/hiện thuộc tính trong khối; lưu ở $ATTMODE.
        private static IEnumerable<Ask> AttDispCmd(ScriptCtx c) {
            var h = c.Doc.Header; var cur = h.AttributeVisibility;
            yield return c.Key("hiện thuộc tính [N theo từng thuộc tính / ON hiện cả ẩn / OFF ẩn hết] <"
                + (cur == AttributeVisibilityMode.Normal ? "N" : cur == AttributeVisibilityMode.All ? "ON" : "OFF") + ">",
                "N ON OFF");
            if (c.R.None) yield break;
            // Any answer other than ON or OFF, including N or a blank key, maps to Normal.
            var nv = c.R.Is("ON") ? AttributeVisibilityMode.All : c.R.Is("OFF") ? AttributeVisibilityMode.None : AttributeVisibilityMode.Normal;
            // The do and undo actions capture nv and the old mode cur, so undo restores the exact
            // previous $ATTMODE and regenerates.
            c.Ed.RunFn("ATTDISP", () => { h.AttributeVisibility = nv; c.Ed.Regen(); }, () => { h.AttributeVisibility = cur; c.Ed.Regen(); });
            c.Note("ATTDISP " + c.R.Key);
        }

        // TEXTALIGN — xếp thẳng hàng các chữ theo hướng chỉ, có thể giãn đều.
        private static CSMath.XYZ TextAnchor(Entity e) {
            // For left/baseline single-line text the DXF alignment point is not used, so
            // InsertPoint is the anchor. Every other justification is anchored on AlignmentPoint.
            // Entities that are not text return the origin.
            if (e is MText mt) return mt.InsertPoint;
            if (e is TextEntity te) return te.HorizontalAlignment == TextHorizontalAlignment.Left && te.VerticalAlignment == TextVerticalAlignmentType.Baseline
                ? te.InsertPoint : te.AlignmentPoint;
            return CSMath.XYZ.Zero;
        }
        private static void MoveTextTo(Entity e, double x, double y) {
            // Both points are shifted by the same delta, so the text keeps its justification while
            // its anchor lands on (x, y).
            var p = TextAnchor(e); double dx = x - p.X, dy = y - p.Y;
            if (e is MText m) m.InsertPoint = new CSMath.XYZ(m.InsertPoint.X + dx, m.InsertPoint.Y + dy, m.InsertPoint.Z);
            else if (e is TextEntity t) {
                t.InsertPoint = new CSMath.XYZ(t.InsertPoint.X + dx, t.InsertPoint.Y + dy, t.InsertPoint.Z);
                t.AlignmentPoint = new CSMath.XYZ(t.AlignmentPoint.X + dx, t.AlignmentPoint.Y + dy, t.AlignmentPoint.Z);
            }
        }
        private static IEnumerable<Ask> TextAlignCmd(ScriptCtx c) {
            yield return c.Select("chọn các chữ cần xếp thẳng hàng");
            if (c.R.None || c.R.Sel == null) yield break;
            // Only plain text entities are kept. Other selected objects are dropped without
            // notice.
            var ts = c.R.Sel.Where(IsPlainText).ToList();
            if (ts.Count < 2) { c.Note("Cần ít nhất 2 chữ"); yield break; }
            // The keyword D switches on even spacing and then asks for the reference text a second
            // time.
            yield return c.Pick("chọn chữ làm chuẩn", e => ts.Contains(e) ? null : "chọn một chữ trong tập", "D");
            if (c.R.None) yield break;
            bool distribute = false; var refT = c.R.Ent;
            if (c.R.Is("D")) {
                distribute = true;
                yield return c.Pick("chọn chữ làm chuẩn", e => ts.Contains(e) ? null : "chọn một chữ trong tập");
                if (c.R.None || c.R.Ent == null) yield break;
                refT = c.R.Ent;
            }
            if (refT == null) yield break;
            var rp = TextAnchor(refT);
            yield return c.Point("hướng xếp (vd. bấm thẳng đứng / ngang)", new CSMath.XY(rp.X, rp.Y));
            if (c.R.None) yield break;
            // The second point gives only a direction. It becomes a unit vector (ux, uy), and a
            // click on the reference anchor itself stops the command.
            double ux = c.R.X - rp.X, uy = c.R.Y - rp.Y, ul = Math.Sqrt(ux * ux + uy * uy);
            if (ul < 1e-9) yield break;
            ux /= ul; uy /= ul;
            // Each other text is ranked by t, the projection of its anchor onto the direction
            // measured from the reference anchor. ts0 holds these t values in the same order as
            // others.
            var others = ts.Where(e => e != refT).OrderBy(e => (TextAnchor(e).X - rp.X) * ux + (TextAnchor(e).Y - rp.Y) * uy).ToList();
            var ts0 = others.Select(e => (TextAnchor(e).X - rp.X) * ux + (TextAnchor(e).Y - rp.Y) * uy).ToList();
            double tmax = ts0.Count > 0 ? ts0.Max() : 0, tmin = ts0.Count > 0 ? ts0.Min() : 0;
            int n = c.Ed.EditProps(others, e => {
                // Without D, a text keeps its t and moves onto the line, so only its offset across
                // the line is removed.
                double t = ts0[others.IndexOf(e)];
                if (distribute) {      // đẩy tới theo chiều có tầm xa hơn (dương / âm)
                    // With D the texts are spread out to the farther extreme. For ts0 {2,5,9},
                    // span=9 and the texts land at t=3, 6 and 9. For {3,-2,-7}, span=-7, the order
                    // runs from 3 down to -7, and the texts land at -7/3, -14/3 and -7.
                    double span = Math.Abs(tmax) >= Math.Abs(tmin) ? tmax : tmin;
                    var ld = span >= 0 ? others.OrderBy(x => ts0[others.IndexOf(x)]).ToList()
                        : others.OrderByDescending(x => ts0[others.IndexOf(x)]).ToList();
                    t = span * (ld.IndexOf(e) + 1) / ld.Count;
                }
                MoveTextTo(e, rp.X + ux * t, rp.Y + uy * t);
            }, "TEXTALIGN");
            c.Note("TEXTALIGN: xếp " + n + " chữ theo hướng đã chọn" + (distribute ? " (giãn đều)" : ""));
        }

        // CENTERLINE — đường tâm (kiểu CENTER) giữa hai đường, liên kết hai đường đó.
        private static IEnumerable<Ask> CenterLineCmd(ScriptCtx c) {
            // The conditional has the lowest precedence, so this reads as (Line, or LwPolyline
            // with at least 2 vertices) ? accept : message.
            Func<Entity, string> ok = e => e is Line || e is LwPolyline lw && lw.Vertices.Count >= 2 ? null : "chọn LINE hoặc đoạn thẳng của đa tuyến";
            yield return c.Pick("chọn đường thứ nhất", ok);
            if (c.R.None || c.R.Ent == null) yield break;
            // For a polyline, the segment nearest the pick point is remembered. A Line uses -1.
            Entity e1 = c.R.Ent; int s1 = e1 is LwPolyline p1 ? CenterAssoc.NearestSeg(p1, c.R.X, c.R.Y) : -1;
            if (e1 is LwPolyline && s1 < 0) { c.Note("Đa tuyến không có đoạn thẳng."); yield break; }
            yield return c.Pick("chọn đường thứ hai", ok);
            if (c.R.None || c.R.Ent == null) yield break;
            Entity e2 = c.R.Ent; int s2 = e2 is LwPolyline p2 ? CenterAssoc.NearestSeg(p2, c.R.X, c.R.Y) : -1;
            if (e2 is LwPolyline && s2 < 0) { c.Note("Đa tuyến không có đoạn thẳng."); yield break; }
            // Two different Lines are accepted even though both use -1. Only the same entity with
            // the same segment is rejected.
            if (e1 == e2 && s1 == s2) { c.Note("Chọn hai đường / hai đoạn khác nhau."); yield break; }
            // g0 is scaled by the drawing's dimension scale and passed to both the geometry
            // calculation and the link tag.
            double g0 = 3.5 * KtDims.Scale(c.Doc);
            var g = CenterAssoc.LineGeom(CenterAssoc.SegOf(e1, s1), CenterAssoc.SegOf(e2, s2), g0);
            if (g == null) { c.Note("Hai đường suy biến (trung điểm trùng nhau)."); yield break; }
            var cl = new Line(g[0], g[1]);
            c.Ed.ApplyCurrent(cl);
            // The CENTER linetype is loaded only when missing. TryGetValue then leaves the line on
            // its current linetype if the load did not add it.
            if (!c.Doc.LineTypes.Contains("CENTER")) LinetypeLib.Load(c.Ed, new[] { "CENTER" });
            if (c.Doc.LineTypes.TryGetValue("CENTER", out var lt)) cl.LineType = lt;
            // The link to the two source segments is tagged before the line is added, so the
            // stored entity already carries it.
            CenterAssoc.TagLine(cl, e1, s1, e2, s2, g0);
            c.Ed.AddEntities(new List<Entity> { cl }, "CENTERLINE");
            c.Note("CENTERLINE: đường tâm kiểu CENTER, liên kết với hai đường (sửa đường gốc → đường tâm đi theo)");
        }

        // ====================================================================
        // Lệnh XEM — ZOOM/REGEN
        // ====================================================================
        private static void RegView() {
            // Each command is registered with its command name, a display title and its
            // space-separated aliases.
            Reg("ZOOMCMD", "THU PHÓNG", "Z ZOOM", ZoomCmd);
            Reg("REGEN", "DỰNG LẠI HÌNH", "RE REGENALL REA", Regen);
        }
        private static Reply ZoomFactor(string t) {
            string s = t.Trim().ToUpperInvariant();
            // Input such as 1/100XP gives a=1 and b=100, so Num=0.01, which ZoomCmd inverts into a
            // viewport scale of 100. Input like /5XP or a zero part returns null.
            if (s.EndsWith("XP")) {  // 1/Nxp: tỉ lệ khung nhìn so với không gian giấy — áp vào khung đang kích hoạt
                var body = s.Substring(0, s.Length - 2);
                double a = 1, b = 1;
                if (body.IndexOf('/') > 0 ? (double.TryParse(body.Substring(0, body.IndexOf('/')), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a)
                        && double.TryParse(body.Substring(body.IndexOf('/') + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b) && a > 0 && b > 0)
                    : double.TryParse(body, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a) && a > 0)
                    return new Reply { Key = "XP", Num = a / b };
                return null;
            }
            // The trailing X is optional, so both 2X and 2 become SCALE 2.
            if (s.EndsWith("X")) s = s.Substring(0, s.Length - 1);
            // Text with a comma or a leading @ is not read as a scale, so coordinate input stays
            // available to the point prompt.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x)
                && x > 0 && !t.Contains(',') && !t.StartsWith("@")) return new Reply { Key = "SCALE", Num = x };
            return null;
        }
        private static IEnumerable<Ask> ZoomCmd(ScriptCtx c) {
            // In a 3D view, window and scale zooms are skipped and only zoom extents runs.
            if (View3DState != null && View3DState() != null) {   // đang xem 3D
                c.ZoomExtents(); c.Note("Đang xem 3D: ZOOM = xem toàn bộ (lăn chuột để phóng quanh con trỏ)"); yield break;
            }
            var a0 = c.Point("góc thứ nhất của khung hoặc [E = toàn bộ / P = khung nhìn trước / W = khung / 2X = tỉ lệ / 1/100XP = tỉ lệ khung nhìn]", null, "E A P W", "E");
            // The custom parser runs on typed text so that scale forms come back as the SCALE or
            // XP keys.
            a0.Custom = ZoomFactor;
            yield return a0;
            if (c.R.None) yield break;
            if (c.R.Is("E") || c.R.Is("A")) { c.ZoomExtents(); yield break; }
            // When there is no previous view, the user gets a note instead of a view change.
            if (c.R.Is("P")) { if (!c.ZoomPrevious()) c.Note("Không còn khung nhìn trước"); yield break; }
            if (c.R.Is("SCALE")) { c.ZoomScale(c.R.Num); yield break; }
            // SetVpScale returns false outside a layout viewport, and the note then explains where
            // nXP can be used.
            if (c.R.Is("XP")) { if (!c.C.SetVpScale(1 / c.R.Num)) c.Note("nXP chỉ dùng khi làm việc trong khung nhìn của Layout (MSPACE)"); yield break; }
            if (c.R.Is("W")) {
                // After W a fresh first corner is asked for. Otherwise the point given at the
                // first prompt serves as that corner.
                yield return c.Point("góc thứ nhất của khung", null); if (c.R.None) yield break; }
            var p1 = c.R.P;
            var az = c.Point("góc đối diện", p1);
            // A rubber-band rectangle follows the cursor from the first corner.
            az.Rubber = (x, y) => RectSegs(p1.X, p1.Y, x, y);
            yield return az;
            if (c.R.None) yield break;
            // A window with zero width or height is rejected before ZoomWindow is called.
            if (Math.Abs(c.R.X - p1.X) < 1e-9 || Math.Abs(c.R.Y - p1.Y) < 1e-9) { c.Note("Khung phải có bề rộng và chiều cao"); yield break; }
            c.ZoomWindow(p1.X, p1.Y, c.R.X, c.R.Y);
        }
        private static IEnumerable<Ask> Regen(ScriptCtx c) {
            // Host có thể tự dựng lại qua RegenHook.
            if (RegenHook != null && RegenHook(c.Ed)) yield break;
            // Only c.Ed.Regen is timed. The entity count is taken afterwards.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            c.Ed.Regen();   // dựng lại hình 2D
            c.Note("Đã dựng lại hình " + c.Doc.Entities.Count().ToString() + " đối tượng (" + sw.ElapsedMilliseconds + " ms)");
        }

        // ====================================================================
        // Hiển thị 2D — form trên host qua View2DHook; khi CliOnly thì bỏ qua hook, hỏi trên dòng lệnh.
        // ====================================================================
        private static void RegView2D() {
            // The display model is installed before its commands are registered.
            View2DModel.Install();
            Reg("VIEWDISPLAY", "HIỂN THỊ 2D", "VIEWDISPLAY HIENTHI2D VD2", c => ViewDisplayCmd(c, true));
            Reg("-VIEWDISPLAY", "HIỂN THỊ 2D (DÒNG LỆNH)", "-VIEWDISPLAY", c => ViewDisplayCmd(c, false));
            Reg("ROOMCOLORFILL", "TÔ MÀU PHÒNG", "ROOMCOLORFILL TOMAUPHONG", RoomColorFillCmd);
            Reg("PLANUNDERLAY", "NỀN TẦNG DƯỚI", "PLANUNDERLAY NENTANGDUOI", PlanUnderlayCmd);
            Reg("ROOMLEGEND", "CHÚ GIẢI MÀU PHÒNG", "ROOMLEGEND CHUGIAIPHONG", RoomLegendCmd);
            Reg("ROOMCOLORSCHEME", "SƠ ĐỒ MÀU PHÒNG", "ROOMCOLORSCHEME TOMAUTHEO", RoomSchemeCmd);
            // Detail values 0..2 and Style values 0..2 match the letter positions in "TBC" and
            // "NVD" used by ViewDisplayCmd.
            Reg("DETAIL2DCOARSE", "MỨC CHI TIẾT 2D THÔ", "DETAIL2DCOARSE", c => View2DSet(c, () => View2D.Detail = 0));
            Reg("DETAIL2DMEDIUM", "MỨC CHI TIẾT 2D TRUNG BÌNH", "DETAIL2DMEDIUM", c => View2DSet(c, () => View2D.Detail = 1));
            Reg("DETAIL2DFINE", "MỨC CHI TIẾT 2D CHI TIẾT", "DETAIL2DFINE", c => View2DSet(c, () => View2D.Detail = 2));
            Reg("STYLE2DDRAWN", "KIỂU 2D NHƯ BẢN VẼ", "STYLE2DDRAWN", c => View2DSet(c, () => View2D.Style = 0));
            Reg("STYLE2DMATERIAL", "KIỂU 2D TÔ MÀU VẬT LIỆU", "STYLE2DMATERIAL", c => View2DSet(c, () => View2D.Style = 1));
            Reg("STYLE2DMONO", "KIỂU 2D ĐEN TRẮNG", "STYLE2DMONO", c => View2DSet(c, () => View2D.Style = 2));
            Reg("VIEWDISPLAYRESET", "HIỂN THỊ 2D MẶC ĐỊNH", "VIEWDISPLAYRESET", c => View2DSet(c, View2D.Reset));
        }
        // Yêu cầu giao diện dựng lại hình qua View2DHook.
        private static void View2DNotify() {
            // Exceptions from the host hook are swallowed, so a failing redraw never aborts the
            // command that changed the setting.
            try { View2DHook?.Invoke("redraw"); } catch { }
        }
        // Tóm tắt trạng thái cho NOTE của lệnh.
        public static string View2DSummary() {
            // Detail and Style index the name arrays directly, so both must stay within the array
            // bounds.
            var parts = new List<string> { "mức " + View2D.DetailNames[View2D.Detail].ToLowerInvariant(), "kiểu " + View2D.StyleNames[View2D.Style].ToLowerInvariant() };
            if (View2D.RoomFill) parts.Add("tô màu phòng");
            if (View2D.Underlay) parts.Add("nền tầng dưới");
            return string.Join(", ", parts);
        }
        // VIEWDISPLAY — form trên giao diện qua hook; "-VIEWDISPLAY" hỏi từng mục trên dòng lệnh.
        private static IEnumerable<Ask> ViewDisplayCmd(ScriptCtx c, bool menu) {
            bool done = false;   // hook trả true nghĩa là đã mở form
            // Only the menu variant tries the host form, and only when not CliOnly. A hook that
            // throws or returns false falls through to the command-line prompts.
            try { if (menu && View2DHook != null && !CliOnly && View2DHook.Invoke("menu")) done = true; } catch { }
            if (done) yield break;
            while (true) {
                yield return c.Key("hiển thị 2D [M mức chi tiết " + View2D.DetailNames[View2D.Detail] + " / K kiểu " + View2D.StyleNames[View2D.Style]
                    + " / P tô màu phòng " + OnOff(View2D.RoomFill) + " / G chú giải " + OnOff(View2D.RoomLegend)
                    + " / U nền tầng dưới " + OnOff(View2D.Underlay) + " / R mặc định] (Enter = xong)",
                    "M K P G U R");
                // This break leaves the while loop. The breaks inside the switch cases below only
                // leave the switch, so View2DNotify still runs and the menu repeats.
                if (c.R.None || c.R.Key == null) break;
                switch (c.R.Key.ToUpperInvariant()) {
                case "M":
                    // The default answer is the letter at the current Detail position, for example
                    // B when Detail is 1.
                    yield return c.Key("mức chi tiết 2D [T thô / B trung bình / C chi tiết] <" + View2D.DetailNames[View2D.Detail] + ">", "T B C", "TBC".Substring(View2D.Detail, 1));
                    if (c.R.None || c.R.Key == null) break;
                    // An answer that is not among the letters leaves Detail unchanged. The redraw
                    // notice is still sent.
                    int di = "TBC".IndexOf(c.R.Key.ToUpperInvariant()[0]); if (di < 0) break;
                    View2D.Detail = di; break;
                case "K":
                    yield return c.Key("kiểu hiển thị 2D [N như bản vẽ / V tô màu vật liệu / D đen trắng] <" + View2D.StyleNames[View2D.Style] + ">", "N V D", "NVD".Substring(View2D.Style, 1));
                    if (c.R.None || c.R.Key == null) break;
                    int si = "NVD".IndexOf(c.R.Key.ToUpperInvariant()[0]); if (si < 0) break;
                    View2D.Style = si; break;
                // P, G and U toggle their flags. R restores the defaults held by View2D.Reset.
                case "P": View2D.RoomFill = !View2D.RoomFill; break;
                case "G": View2D.RoomLegend = !View2D.RoomLegend; break;
                case "U": View2D.Underlay = !View2D.Underlay; break;
                case "R": View2D.Reset(); break;
                }
                View2DNotify();
            }
            // The summary lists detail, style, room fill and underlay.
            c.Note("Hiển thị 2D: " + View2DSummary() + " (chỉ trên màn hình — bản in như bản vẽ)");
        }

    }
}
