using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Clipper2Lib;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        // ── VÁT — CHAMFER ──
        private static IEnumerable<Ask> ChamferCmd(ScriptCtx c)
        {
            // Stays false until the Multiple option is chosen. Once set, a failed or finished pair
            // returns to the first-line prompt instead of ending the command.
            var multi = false;
            var marks = new List<int>();   // mốc undo TỪNG CẶP vát (để U gỡ từng cặp)
            // Each pass rereads distances, length, angle, method and trim mode from command
            // memory, so values stored by an option branch apply from the next prompt on.
            while (true)
            {
                var d1 = c.Mem("d1", 0.0);
                var d2 = c.Mem("d2", 0.0);
                var cl = c.Mem("len", 0.0);
                var ca = c.Mem("a", 0.0);
                var byAng = c.Mem("m", 0.0) > 0;   // cách vát: 0 = Distance theo hai khoảng, 1 = Angle
                var trim = c.Mem("notrim", 0.0) == 0;   // mặc định Trim
                // The note shows only while no pair has been chamfered and Multiple is off. It
                // therefore reappears with the new values after each Distance, Angle, mEthod or
                // Trim answer.
                if (marks.Count == 0 && !multi) c.Note($"({(trim ? "TRIM" : "NOTRIM")} mode) Current chamfer " + (byAng
                    ? $"Length = {FL(c, cl)}, Angle = {F(ca)}"
                    : $"Dist1 = {FL(c, d1)}, Dist2 = {FL(c, d2)}"));
                yield return c.Pick(L("chọn đường thứ nhất hoặc [Undo / Polyline / Distance khoảng / Angle góc / Trim / mEthod cách vát / Multiple]", "Select first line or [Undo/Polyline/Distance/Angle/Trim/mEthod/Multiple]:"), LineOnly, "UNDO POLYLINE DISTANCE ANGLE TRIM METHOD MULTIPLE");
                // Cancelling at the first prompt ends the command at once.
                if (c.R.None) yield break;
                // Undo rolls the editor back to the most recent recorded mark and drops that mark.
                // With no marks it just prompts again.
                if (c.R.Is("UNDO")) { if (marks.Count > 0) { c.Ed.UndoOpenTo(marks[marks.Count - 1]); marks.RemoveAt(marks.Count - 1); } continue; }
                if (c.R.Is("MULTIPLE")) { multi = true; continue; }
                if (c.R.Is("DISTANCE"))
                {
                    yield return c.Number(L("khoảng vát thứ nhất", "Specify first chamfer distance"), d1, null, true, false);
                    if (c.R.None) continue;
                    // Both distances are taken as absolute values. The second prompt defaults to
                    // the first answer: entering -5 stores 5 and proposes 5 again.
                    var x1 = Math.Abs(c.R.Num); yield return c.Number(L("khoảng vát thứ hai", "Specify second chamfer distance"), x1, null, true, false);
                    if (c.R.None) continue;
                    // The distances and the switch to Distance (m = 0) are stored only after both
                    // answers. Cancelling at the second prompt leaves all stored values as they
                    // were.
                    c.SetMem("d1", x1); c.SetMem("d2", Math.Abs(c.R.Num)); c.SetMem("m", 0);
                    continue;
                }
                if (c.R.Is("ANGLE"))
                {
                    yield return c.Number(L("chiều dài vát trên đường thứ nhất", "Specify chamfer length on the first line"), cl, null, true, false);
                    if (c.R.None) continue;
                    // Only the length is made absolute. The angle is stored exactly as typed.
                    var x1 = Math.Abs(c.R.Num); yield return c.Number(L("góc vát so với đường thứ nhất", "Specify chamfer angle from the first line"), ca, null, false, true);
                    if (c.R.None) continue;
                    // Answering both prompts also switches the method to Angle (m = 1).
                    c.SetMem("len", x1); c.SetMem("a", c.R.Num); c.SetMem("m", 1);
                    continue;
                }
                if (c.R.Is("METHOD"))
                {
                    // The default answer is the current method, so Enter keeps it.
                    yield return c.Key(L("cách vát [Distance hai khoảng / Angle khoảng + góc]", "Enter trim method [Distance/Angle]") + " <" + (byAng ? "Angle" : "Distance") + ">", "DISTANCE ANGLE", byAng ? "ANGLE" : "DISTANCE");
                    // Cancel leaves the method unchanged.
                    if (!c.R.None) c.SetMem("m", c.R.Is("ANGLE") ? 1 : 0);
                    continue;
                }
                if (c.R.Is("TRIM"))
                {
                    yield return c.Key(L("chế độ [Trim cắt / No trim không cắt]", "Enter Trim mode option [Trim/No trim]") + " <" + (trim ? "Trim" : "No trim") + ">", "TRIM NOTRIM", trim ? "TRIM" : "NOTRIM");
                    // Trim mode is stored inverted as "notrim", so the default memory value 0
                    // means Trim.
                    if (!c.R.None) c.SetMem("notrim", c.R.Is("NOTRIM") ? 1 : 0);
                    continue;
                }
                // The Polyline option only prints a note and returns to the first prompt.
                if (c.R.Is("POLYLINE")) { c.Note(L("Vát đa tuyến: Lorlefen chưa hỗ trợ", "Polyline chamfer is not available yet in Lorlefen.")); continue; }
                // Any other answer is a picked entity. The LineOnly filter lets this cast to Line,
                // and the pick point is kept for DoChamfer.
                var l1 = (Line)c.R.Ent; var q1 = c.R.P;
                // The second-pick filter rejects the first line itself and otherwise defers to
                // LineOnly.
                yield return c.Pick(L("chọn đường thứ hai", "Select second line or shift-select to apply corner or [Distance/Angle/Method]:"), (Entity e) => ReferenceEquals(e, l1) ? L("Chọn đường khác", "Cannot chamfer an object to itself.") : LineOnly(e), "DISTANCE ANGLE METHOD");
                if (c.R.None) yield break;
                // With no entity picked, the loop goes back to the first-line prompt.
                if (c.R.Ent != null)
                {
                    var l2 = (Line)c.R.Ent;
                    // The editor's open action count is taken before chamfering, so Undo can later
                    // roll back exactly this pair.
                    var mark = c.Ed.OpenActs;
                    // In No-trim mode all four original endpoints are saved before DoChamfer
                    // changes the lines.
                    var keep = trim ? null : new[] { l1.StartPoint, l1.EndPoint, l2.StartPoint, l2.EndPoint };
                    // Angle mode passes the length and angle. Distance mode passes the first
                    // distance and NaN for the angle. The second distance is passed in both cases.
                    var err = DoChamfer(c.Ed, l1, q1, l2, c.R.P, byAng ? cl : d1, d2, byAng ? ca : double.NaN);
                    // On failure the reason is shown. In Multiple mode the loop continues;
                    // otherwise the command ends.
                    if (err != null) { c.Note(err); if (multi) continue; break; }
                    // No-trim puts both lines back to their saved endpoints as a separate
                    // "Chamfer" edit on top of what DoChamfer recorded.
                    if (keep != null) c.Ed.EditProps(new Entity[] { l1, l2 }, x => { l1.StartPoint = keep[0]; l1.EndPoint = keep[1]; l2.StartPoint = keep[2]; l2.EndPoint = keep[3]; }, "Chamfer");
                    // A mark is recorded only when the chamfer actually added actions, so Undo
                    // never pops a pair that changed nothing.
                    if (c.Ed.OpenActs > mark) marks.Add(mark);
                    // Without Multiple the command ends after one successful pair.
                    if (!multi) break; continue;
                }
            }
        }
        // ── 3D: đăng ký các lệnh ──
        private static void Reg3D()
        {
            // Each registration gives the command name, a description and a space-separated list
            // of names that start it.
            Reg("FLATSHOT", "HÌNH PHẲNG TỪ MÔ HÌNH 3D", "FLATSHOT FSHOT HINHPHANG", FlatShotCmd);
            Reg("SECTIONPLANE", "MẶT PHẲNG CẮT", "SECTIONPLANE SPLANE MATPHANGCAT", SectionPlaneCmd);
            Reg("SECTIONPLANETOBLOCK", "KHỐI MẶT CẮT TỪ MẶT PHẲNG CẮT", "SECTIONPLANETOBLOCK TAOMATCAT", SectionToBlockCmd);
            Reg("VIEWBASE", "HÌNH CHIẾU CƠ SỞ", "VIEWBASE HINHCHIEU", ViewBaseCmd);
            Reg("VIEWPROJ", "HÌNH CHIẾU PHỤ", "VIEWPROJ", ViewProjCmd);
            Reg("VIEWUPDATE", "CẬP NHẬT HÌNH CHIẾU", "VIEWUPDATE", ViewUpdateCmd);
            Reg("VIEWUPDATEAUTO", "TỰ CẬP NHẬT HÌNH CHIẾU", "VIEWUPDATEAUTO", ViewUpdateAutoCmd);
            Reg("VIEWDETAIL", "HÌNH CHI TIẾT", "VIEWDETAIL HINHCHITIET", ViewDetailCmd);
        }
        // Tên khối đầu tiên chưa dùng (prefix1, prefix2, …) — KHÔNG đếm số khối (xóa một khối thì trùng tên khối cũ)
        private static string NextBlockName(CadDocument doc, string prefix)
        {
            // The search starts at 1 and stops at the first free suffix. With FLATSHOT1 and
            // FLATSHOT3 present, it returns FLATSHOT2.
            int i = 1;
            while (doc.BlockRecords.Contains(prefix + i.ToString())) i++;
            return prefix + i.ToString();
        }
        private static Layer HiddenLayer(CadDocument doc)
        {
            // The hidden-line layer is created on first use with colour 8, then reused by name.
            if (!doc.Layers.TryGetValue("LORLEFEN-NETKHUAT", out var lh))
            {
                lh = new Layer("LORLEFEN-NETKHUAT") { Color = new Color(8) };
                // HIDDEN is taken from the document if present, otherwise built from the linetype
                // library and added.
                if (!doc.LineTypes.TryGetValue("HIDDEN", out var ltd))
                {
                    var hd = LinetypeLib.Find("HIDDEN");
                    if (hd != null) { ltd = LinetypeLib.Make(hd); doc.LineTypes.Add(ltd); }
                }
                // If neither source has HIDDEN, the layer keeps its default linetype.
                if (ltd != null) lh.LineType = ltd;
                doc.Layers.Add(lh);
            }
            return lh;
        }
        // loại vùng cắt → mẫu tô: tường 1, kết cấu 3, còn lại 0 (không tô)
        private static int CutMatOf(string cat) => cat switch
        {
            "TUONG" => 1, "SAN" or "DAM" or "COT" or "MONG" or "MAI" or "THANG" or "DOC" => 3, _ => 0,
        };
        // Một shot → entity (X = (wx-bx)*k): nét thấy + nét khuất trên layer ẩn + vùng cắt (tô mẫu theo loại, kèm đường bao)
        private static List<Entity> ShotEnts(CadDocument doc, KtFlatShot.Shot s, double bx, double by, double k)
        {
            // Segments are arrays [x1, y1, x2, y2]. Each coordinate is shifted by the base point
            // and scaled by k.
            var ents = new List<Entity>();
            // The hidden layer is looked up or created only when the shot has hidden segments, so
            // plain views add no layer.
            var lh = s.Hidden.Count > 0 ? HiddenLayer(doc) : null;
            // Example: with bx = 100 and k = 0.5, a segment starting at x = 110 starts at X = 5.
            foreach (var ln in s.Seen) ents.Add(new Line(new XYZ((ln[0] - bx) * k, (ln[1] - by) * k, 0), new XYZ((ln[2] - bx) * k, (ln[3] - by) * k, 0)));
            foreach (var ln in s.Hidden) ents.Add(new Line(new XYZ((ln[0] - bx) * k, (ln[1] - by) * k, 0), new XYZ((ln[2] - bx) * k, (ln[3] - by) * k, 0)) { Layer = lh });
            // Cut regions are grouped by category key, each holding a list of point rings.
            foreach (var kv in s.Cut)
            {
                // Rings with fewer than three points are dropped. The rest are flattened to
                // x,y,x,y arrays in block coordinates.
                var pls = kv.Value.Where(q => q.Count >= 3)
                    .Select(q => q.SelectMany(p => new[] { (p.x - bx) * k, (p.y - by) * k }).ToArray()).ToList();
                // A category whose rings were all dropped produces nothing, not even outlines.
                if (pls.Count == 0) continue;
                var mat = CutMatOf(kv.Key);
                // Only wall and structural categories get a hatch. The pattern scale is the
                // document scale times k, so it shrinks with the view, and the angle is 45°.
                if (mat > 0)
                {
                    // A hatch that fails to build is skipped silently, so the region still gets
                    // its outline.
                    try
                    {
                        var h = KtWalls.MakeHatch(doc, pls, mat, KtDoors.KtScale(doc) * k, Math.PI / 4);
                        if (h != null) { h.Layer = doc.Layers["0"]; ents.Add(h); }
                    }
                    catch { }
                }
                // Every kept ring becomes a closed 0.35 mm polyline, hatched or not. The loop
                // reads the flat array two values at a time.
                foreach (var d in pls) { var pl = new LwPolyline { IsClosed = true, LineWeight = LineWeightType.W35 }; for (var j = 0; j + 1 < d.Length; j += 2) pl.Vertices.Add(new LwPolyline.Vertex(new XY(d[j], d[j + 1]))); ents.Add(pl); }
            }
            return ents;
        }
        // Tạo khối + tham chiếu chèn; undo gỡ khối
        private static Insert MakeShotBlock(ScriptCtx c, string name, List<Entity> ents, XY at)
        {
            // The new block record is filled with the entities before it is registered.
            var doc = c.Doc;
            var nb = new BlockRecord(name);
            foreach (var e in ents) nb.Entities.Add(e);
            // The undoable action adds the record only if its name is still free, and undo purges
            // it only if it is present, so repeated undo/redo steps stay consistent.
            c.Ed.RunFn("Block " + name, () => { if (!doc.BlockRecords.Contains(nb.Name)) doc.BlockRecords.Add(nb); }, () => { if (doc.BlockRecords.Contains(nb.Name)) PurgeOps.DropBlock(doc, nb); });
            // The insert is created from the record looked up by name, so the add action above
            // must already have run. Its point is the caller's position at Z = 0.
            var ins = CadEditor.InsertOf(doc.BlockRecords[name]); ins.InsertPoint = new XYZ(at.X, at.Y, 0);
            OnLayer(c, ins);
            // The insert is returned without being added to a space; each caller adds it itself.
            return ins;
        }
        // Hỏi hướng nhìn: 6 hướng chuẩn, 4 hướng trục đo hoặc góc nhìn 3D đã đặt tên; outAzEl[2] = 0 khi hủy
        private static IEnumerable<Ask> AskViewDir(ScriptCtx c, double[] outAzEl, string def)
        {
            // The default key is passed in, so Enter reuses the caller's remembered direction.
            yield return c.Key("hướng nhìn [T trên / BO dưới / F trước / BA sau / L trái / R phải / SW / SE / NE / NW trục đo / V góc nhìn 3D đã đặt tên]",
                "T BO F BA L R SW SE NE NW V", def);
            // Cancel reports failure through the third slot (0). Callers test that slot instead of
            // a return value.
            if (c.R.None) { outAzEl[2] = 0; yield break; }
            // An empty key, such as a bare Enter, falls back to the default.
            var key = string.IsNullOrEmpty(c.R.Key) ? def : c.R.Key;
            double az, el;
            if (key == "V")
            {
                // Named 3D views come from the document. With none saved, the choice fails with a
                // note.
                var vs = KtViews3D.All(c.Doc).Select(v => v.Name).ToList();
                if (vs.Count == 0) { c.Note("Bản vẽ chưa có góc nhìn 3D đặt tên (lưu trong khung 3D)"); outAzEl[2] = 0; yield break; }
                // The prompt lists at most eight names and proposes the first.
                yield return c.Text("tên góc nhìn (" + string.Join(", ", vs.Take(8)) + ")", vs[0]);
                if (c.R.None) { outAzEl[2] = 0; yield break; }
                // The typed name is trimmed, and null is treated as empty before the lookup.
                var v = KtViews3D.Find(c.Doc, (c.R.Text ?? "").Trim());
                if (v == null) { c.Note("Không có góc nhìn đó"); outAzEl[2] = 0; yield break; }
                az = v.Az; el = v.El;
            }
            else KtFlatShot.StdView(key, out az, out el);
            // The success flag is set to 1 only here, after both angles are known.
            outAzEl[0] = az; outAzEl[1] = el; outAzEl[2] = 1;
            // The chosen key is remembered under "fshot_dir" for later prompts.
            TorvoLia.UiMem.Set("fshot_dir", key);
        }
        // FLATSHOT — hình phẳng từ mô hình 3D: hướng nhìn → nét khuất → điểm chèn ⇒ 1 khối
        private static IEnumerable<Ask> FlatShotCmd(ScriptCtx c)
        {
            // Slots: azimuth, elevation, success flag.
            var dir = new double[3];
            // The default direction is the last remembered one, or SW the first time.
            foreach (var a in AskViewDir(c, dir, TorvoLia.UiMem.Get("fshot_dir") ?? "SW")) yield return a;
            if (dir[2] == 0) yield break;
            // The hidden-line answer is remembered between runs, defaulting to N.
            yield return c.Key("nét khuất [Y hiện / N không]", "Y N", TorvoLia.UiMem.Get("fshot_hid") ?? "N");
            if (c.R.None) yield break;
            var hid = c.R.Key == "Y";
            TorvoLia.UiMem.Set("fshot_hid", hid ? "Y" : "N");
            // A null model comes with a reason, which is shown as is.
            var m = KtFlatShot.Live(c.Doc, out var why);
            if (m == null) { c.Note(why); yield break; }
            var s = KtFlatShot.View(m, dir[0], dir[1], hid);
            if (s.Error != null) { c.Note(s.Error); yield break; }
            // Box gives [minX, minY, maxX, maxY] of the result, or null when there are no lines.
            var b = s.Box();
            if (b == null) { c.Note("Không có nét nào"); yield break; }
            yield return c.Point("điểm chèn (góc trái dưới hình)", null);
            if (c.R.None) yield break;
            var at = c.R.P;
            // With base point (minX, minY) and scale 1, the lower-left corner of the drawing lands
            // on the picked point. Example: a box minimum of (500, 200) becomes (0, 0) inside the
            // block.
            var ins = MakeShotBlock(c, NextBlockName(c.Doc, "FLATSHOT"), ShotEnts(c.Doc, s, b[0], b[1], 1), at);
            c.Ed.AddEntities(new List<Entity> { ins }, "FLATSHOT");
            c.Note($"FLATSHOT: {s.Seen.Count} nét thấy" + (hid ? $", {s.Hidden.Count} nét khuất" : "") + $" (block {ins.Block.Name}, {Math.Round(s.Ms)} ms)");
        }
        // SECTIONPLANE — đường cắt + phía nhìn (lưu trong XData) + hai mũi chỉ hướng; có thể tạo ngay khối mặt cắt
        private static IEnumerable<Ask> SectionPlaneCmd(ScriptCtx c)
        {
            yield return c.Point("MẶT PHẲNG CẮT: điểm đầu đường cắt", null);
            if (c.R.None) yield break;
            var p0 = c.R.P;
            yield return c.Point("điểm cuối đường cắt", p0);
            if (c.R.None) yield break;
            var p1 = c.R.P;
            // The planar length of the cut line is used both for the coincidence test and for
            // arrow sizing.
            var len = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
            // Points closer than 1e-6 would give no direction, so the command stops.
            if (len < 1e-6) { c.Note("Hai điểm trùng nhau"); yield break; }
            yield return c.Point("bấm phía NHÌN (phần giữ lại)", null);
            if (c.R.None) yield break;
            // The sign of the 2D cross product tells which side was clicked. Example: p0 = (0,0),
            // p1 = (10,0) and a click at (5,3) give 10·3 − 0·5 = 30, so side = 1 (left of p0→p1).
            var side = (p1.X - p0.X) * (c.R.Y - p0.Y) - (p1.Y - p0.Y) * (c.R.X - p0.X) >= 0 ? 1 : -1;
            var doc = c.Doc;
            // The section layer is created once with colour 4 and is excluded from plotting.
            if (!doc.Layers.TryGetValue("LORLEFEN-MATPHANGCAT", out var lp))
            {
                lp = new Layer("LORLEFEN-MATPHANGCAT") { Color = new Color(4), PlotFlag = false };
                doc.Layers.Add(lp);
            }
            var pl = new LwPolyline { Layer = lp, ConstantWidth = 0 };
            pl.Vertices.Add(new LwPolyline.Vertex(p0));
            pl.Vertices.Add(new LwPolyline.Vertex(p1));
            // The XData holds a version tag, the side as a short, and 0.0. SectionBlockFrom reads
            // the side back from index 1.
            Kx.Set(pl, SectionPlaneApp, new object[] { "v1", (short)side, 0.0 });
            // ux is the unit direction's x component. Together with the y component it forms the
            // normal (−uy·side, ux·side), which points to the clicked side.
            var ux = (p1.X - p0.X) / len;
            var nx = -((p1.Y - p0.Y) / len) * side;
            var ny = ux * side;
            // The arrow unit is 4% of the line length but at least 100. Markers are twice that
            // long, so a 10000-long line gets 800-long markers.
            var arrow = Math.Max(len * 0.04, 100);
            var ents = new List<Entity> { pl };
            foreach (var p in new[] { p0, p1 })
            {
                var mk = new LwPolyline { Layer = lp };
                mk.Vertices.Add(new LwPolyline.Vertex(p));
                mk.Vertices.Add(new LwPolyline.Vertex(new XY(p.X + nx * arrow * 2, p.Y + ny * arrow * 2)));
                mk.Vertices[0].EndWidth = 0;
                mk.Vertices[0].StartWidth = 0;
                // Markers carry their own XData tag, separate from the cut line's.
                Kx.Set(mk, "LORLEFEN_SECTIONPLANE_MUI", new object[] { "v1" });
                ents.Add(mk);
            }
            c.Ed.AddEntities(ents, "Mặt phẳng cắt");
            c.Note("Mặt phẳng cắt dài " + F(len) + " — SECTIONPLANETOBLOCK để tạo khối mặt cắt");
            // The prompt defaults to Y, so Enter builds the section block right away.
            yield return c.Key("tạo khối mặt cắt ngay? [Y có / N không]", "Y N", "Y");
            if (c.R.None || c.R.Key == "N") yield break;
            // The section is built from the polyline just created, using the same XData the
            // stand-alone command reads.
            foreach (var a in SectionBlockFrom(c, pl)) yield return a;
        }
        // SECTIONPLANETOBLOCK — chọn mặt phẳng cắt có sẵn rồi tạo khối mặt cắt
        private static IEnumerable<Ask> SectionToBlockCmd(ScriptCtx c)
        {
            // Only lightweight polylines carrying the section-plane XData are accepted.
            yield return c.Pick("chọn mặt phẳng cắt (SECTIONPLANE)", (Entity e) => e is LwPolyline && Kx.Has(e, SectionPlaneApp) ? null : "không phải mặt phẳng cắt", null);
            if (c.R.None || c.R.Ent == null) yield break;
            foreach (var a in SectionBlockFrom(c, (LwPolyline)c.R.Ent)) yield return a;
        }
        // Mặt cắt theo đường cắt + phía nhìn ⇒ 1 khối SECTIONn
        private static IEnumerable<Ask> SectionBlockFrom(ScriptCtx c, LwPolyline pl)
        {
            // If the side value is missing, 1 is assumed.
            var vals = Kx.Values(pl, SectionPlaneApp);
            var side = vals.Count > 1 ? Convert.ToInt32(vals[1], CultureInfo.InvariantCulture) : 1;
            // Only the first and last vertices define the cut, so any middle vertices are ignored.
            var p0 = pl.Vertices[0].Location;
            var p1 = pl.Vertices[pl.Vertices.Count - 1].Location;
            // This hidden-line answer is not remembered and always defaults to N.
            yield return c.Key("nét khuất [Y hiện / N không]", "Y N", "N");
            if (c.R.None) yield break;
            var hid = c.R.Key == "Y";
            var m = KtFlatShot.Live(c.Doc, out var why);
            if (m == null) { c.Note(why); yield break; }
            var s = KtFlatShot.Section(m, p0.X, p0.Y, p1.X, p1.Y, side, 0, hid);
            if (s.Error != null) { c.Note(s.Error); yield break; }
            var b = s.Box();
            // A null box here means the plane does not pass through the model.
            if (b == null) { c.Note("Mặt phẳng cắt không cắt qua mô hình"); yield break; }
            yield return c.Point("điểm chèn khối mặt cắt (góc trái dưới)", null);
            if (c.R.None) yield break;
            var at = c.R.P;
            var ins = MakeShotBlock(c, NextBlockName(c.Doc, "SECTION"), ShotEnts(c.Doc, s, b[0], b[1], 1), at);
            c.Ed.AddEntities(new List<Entity> { ins }, "Khối mặt cắt");
            // The region count sums the rings of every category, and the category keys are listed
            // after it.
            c.Note("Khối mặt cắt " + ins.Block.Name + ": " + s.Cut.Sum(kv => kv.Value.Count) + " vùng cắt (" + string.Join(", ", s.Cut.Keys) + "), " + s.Seen.Count + " nét thấy");
        }
        // Hình chiếu tỉ lệ 1:n, gốc toạ độ ở tâm hình; size = kích thước sau tỉ lệ
        private static List<Entity> ViewEnts(CadDocument doc, Model3D m, double az, double el, double n, bool hid, out double[] size, out string err)
        {
            // The size and error outputs start null, and only the failure paths set the error.
            size = null;
            err = null;
            var s = KtFlatShot.View(m, az, el, hid);
            if (s.Error != null) { err = s.Error; return null; }
            var b = s.Box();
            if (b == null) { err = "Không có nét nào"; return null; }
            // Dividing by n applies a 1:n scale, so n must be positive. ViewBaseCmd rejects
            // non-positive answers before this point.
            var k = 1 / n;
            size = new[] { (b[2] - b[0]) * k, (b[3] - b[1]) * k };
            // Using the box centre as the base puts the block origin at the middle of the view.
            // Example: a box 0..2000 × 0..1000 at n = 100 gives size 20 × 10, centred on (1000,
            // 500).
            return ShotEnts(doc, s, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2, k);
        }
        // Đặt một hình chiếu: khối VIEWn + XData {"v1", az, el, n, hid, id8, baseId}
        private static Insert PlaceView(ScriptCtx c, Model3D m, double az, double el, double n, bool hid, XY at, string baseId, out double[] size, out string err)
        {
            var ents = ViewEnts(c.Doc, m, az, el, n, hid, out size, out err);
            if (ents == null) return null;
            MarkHasViews(c.Doc);
            var ins = MakeShotBlock(c, NextBlockName(c.Doc, "VIEW"), ents, at);
            // The view id is the first eight hex digits of a new GUID.
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The stored values are direction, scale and the hidden flag as a short, plus the id
            // and the base view id. A base view stores an empty string as its base id.
            Kx.Set(ins, ViewBaseApp, new object[] { "v1", az, el, n, (short)(hid ? 1 : 0), id, baseId ?? "" });
            c.Ed.AddEntities(new List<Entity> { ins }, "Hình chiếu");
            return ins;
        }
        // VIEWBASE — hướng nhìn → tỉ lệ → nét khuất → điểm đặt ⇒ hình chiếu cơ sở, rồi đặt tiếp hình chiếu phụ
        private static IEnumerable<Ask> ViewBaseCmd(ScriptCtx c)
        {
            var dir = new double[3];
            foreach (var a in AskViewDir(c, dir, TorvoLia.UiMem.Get("vbase_dir") ?? "F")) yield return a;
            if (dir[2] == 0) yield break;
            // Any space other than model space counts as paper space and gets a default scale of
            // 1:100 instead of 1:1.
            var paper = !ReferenceEquals(c.Ed.Space, c.Doc.ModelSpace);
            var n = c.Mem("vbase_n", paper ? 100 : 1);
            yield return c.Number("tỉ lệ 1:N — N", n, null, false, false);
            if (c.R.None) yield break;
            // A zero or negative answer keeps the previous scale and is not stored.
            if (c.R.Num > 0) { n = c.R.Num; c.SetMem("vbase_n", n); }
            yield return c.Key("nét khuất [Y hiện / N không]", "Y N", TorvoLia.UiMem.Get("vbase_hid") ?? "N");
            if (c.R.None) yield break;
            var hid = c.R.Key == "Y";
            TorvoLia.UiMem.Set("vbase_hid", hid ? "Y" : "N");
            var m = KtFlatShot.Live(c.Doc, out var why);
            if (m == null) { c.Note(why); yield break; }
            yield return c.Point("điểm đặt hình chiếu cơ sở (tâm hình)", null);
            if (c.R.None) yield break;
            var at = c.R.P;
            // The reason variable is reused to receive the placement error.
            var ins = PlaceView(c, m, dir[0], dir[1], n, hid, at, null, out var size, out why);
            if (ins == null) { c.Note(why); yield break; }
            c.Note("Hình chiếu cơ sở " + ins.Block.Name + " 1:" + F(n) + " — bấm chỗ đặt hình chiếu phụ (Enter = xong)");
            // The base insert and its scaled size are handed on for placing the projected views.
            foreach (var a in ProjLoop(c, m, ins, size)) yield return a;
        }
        // VIEWPROJ — chọn hình chiếu cơ sở có sẵn rồi đặt hình chiếu phụ
        private static IEnumerable<Ask> ViewProjCmd(ScriptCtx c)
        {
            yield return c.Pick("chọn hình chiếu cơ sở (VIEWBASE)", (Entity e) => e is Insert && Kx.Has(e, ViewBaseApp) ? null : "không phải hình chiếu", null);
            if (c.R.None || c.R.Ent == null) yield break;
            var bas = (Insert)c.R.Ent;
            var m = KtFlatShot.Live(c.Doc, out var why);
            if (m == null) { c.Note(why); yield break; }
            // The size is recomputed from the block's bounds. When the block has no bounds, it
            // falls back to 0 × 0.
            var bb = TableGen.BlockBounds(bas.Block);
            var size = bb == null ? new double[2] : new[] { bb[2] - bb[0], bb[3] - bb[1] };
            foreach (var a in ProjLoop(c, m, bas, size)) yield return a;
        }
    }
}
