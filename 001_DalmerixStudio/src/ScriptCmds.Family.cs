/*
 * Defines interactive script commands for 3D export, IFC export, family editing and placement, and
 * in-place models. Each command is an iterator that yields Ask prompts, and the reply to each
 * prompt is read from c.R after the yield resumes. Global preferences persist through UiMem, and
 * per-command values persist through c.Mem/c.SetMem. FamilyCmd, the S option of InPlaceCmd and
 * FamPlaceCmd all end in FamPlaceFlow, directly or through FamilyEditFlow. InPlaceCmd samples
 * polylines with PolySample, builds and test-evaluates a definition, stores it, and then places
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>Xuất 3D (.dae / .obj / .glb / .fbx / .skp) kèm vật liệu + ảnh vân; .skp do SketchUp nhập + lưu ở nền.</summary>
        private static IEnumerable<Ask> Xuat3dCmd(ScriptCtx c)
        {
            // The footing/pile toggle starts from the stored UiMem value, where "1" means the
            // footings are included.
            bool mong = UiMem.Get("xuat3d_mong") == "1";
            // Pressing M flips the toggle and asks again. Any other key or an empty reply leaves
            // the loop, and any other kind of reply asks again.
            while (true)
            {
                yield return c.Key(mong
                    ? "XUẤT 3D (.dae / .obj / .glb / .fbx / .skp SketchUp, kèm vật liệu + ảnh vân) [M bỏ móng / cọc] (Enter = chọn tệp)"
                    : "XUẤT 3D (.dae / .obj / .glb / .fbx / .skp SketchUp, kèm vật liệu + ảnh vân) [M kèm móng / cọc] (Enter = chọn tệp)", "M", null);
                if (c.R.Is("M"))
                {
                    // The toggle is saved immediately, so the next run starts with the same
                    // choice.
                    mong = !mong; UiMem.Set("xuat3d_mong", mong ? "1" : "0");
                    c.Note(mong ? "Xuất kèm móng / giằng / cọc." : "Xuất bỏ móng / giằng / cọc (phần dưới mặt đất).");
                }
                else if (c.R.Key != null || c.R.None) break;
            }
            // The suggested base name comes from the drawing's path. Exceptions from PathOf are
            // swallowed, and a missing name falls back to "BanVe".
            string suggest = null;
            try
            {
                string path = DalmerixCad.PathOf(c.Doc);
                if (!string.IsNullOrEmpty(path)) suggest = Path.GetFileNameWithoutExtension(path);
            }
            catch { }
            if (string.IsNullOrWhiteSpace(suggest)) suggest = "BanVe";
            string ext = UiMem.Get("xuat3d_ext");
            // The stored extension must be one of the five supported ones. Null or anything else
            // becomes ".dae".
            if (ext != ".obj" && ext != ".glb" && ext != ".fbx" && ext != ".skp") ext = ".dae";
            // For example, a drawing "Nha.dwg" with ".obj" stored suggests
            // OutDir/<SafeFile("Nha")>_3D.obj.
            string def = Path.Combine(OutDir(c), Cmds.SafeFile(suggest) + "_3D" + ext);
            string vp;
            // With a path hook, a null return cancels the whole command. Otherwise a text prompt
            // is shown, where an empty reply takes the default and surrounding quotes are trimmed.
            if (Export3DPathHook != null)
            {
                vp = Export3DPathHook(def); if (vp == null) yield break;
            }
            else
            {
                yield return c.Text("tệp 3D (.dae / .obj / .glb / .fbx / .skp) <" + def + ">", "", true);
                vp = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim().Trim('"');
            }
            string fx = (Path.GetExtension(vp) ?? "").ToLowerInvariant();
            // An unsupported extension gets ".dae" appended, so "model.txt" becomes
            // "model.txt.dae".
            if (fx != ".dae" && fx != ".obj" && fx != ".glb" && fx != ".fbx" && fx != ".skp") { vp += ".dae"; fx = ".dae"; }
            // The extension actually used is remembered as the default for the next export.
            UiMem.Set("xuat3d_ext", fx);
            Kt3DExport.Report rp = null;
            string err = null;
            // The current synchronization context is captured so that the background .skp step can
            // post its results back to it.
            var ui = SynchronizationContext.Current;
            // The background .skp route needs both a captured context and a SketchUp executable.
            // Without either, the code falls through to the synchronous Kt3DExport.Export call.
            if (fx == ".skp" && ui != null && KtSketchUp.FindExe() != null)
            {
                // PrepSkp runs on the calling thread. Its Report supplies the triangle count that
                // is shown before the background step starts.
                try { rp = Kt3DExport.PrepSkp(c.Doc, vp, mong); }
                catch (Exception e) { err = e.Message; }
                if (err != null) { c.Note("XUAT3D lỗi: " + err); yield break; }
                var prep = rp; string skp = vp;
                // The count is formatted with the invariant thousands separator and commas are
                // then swapped for dots, so 12345 shows as "12.345".
                c.Note("Đã xuất Collada (" + prep.Triangles.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', '.')
                    + " tam giác) — SketchUp đang nhập + lưu " + Path.GetFileName(skp) + " ở nền (có thể mất vài chục giây; làm việc tiếp được)…");
                // FinishSkp runs on the thread pool. The command ends right after starting it, so
                // the user can keep working.
                Task.Run(() =>
                {
                    Kt3DExport.Report done; string bad = null;
                    try { done = Kt3DExport.FinishSkp(prep, skp); }
                    catch (Exception e) { done = prep; bad = e.Message; }
                    // Notes and reports are posted to the captured context instead of being issued
                    // from the worker thread.
                    ui.Post(_ =>
                    {
                        if (bad != null) { c.Note("XUAT3D .skp lỗi: " + bad); return; }
                        // Format "SketchUp" means the .skp was produced. Otherwise the note says
                        // what was kept.
                        c.Note((done.Format == "SketchUp" ? "Đã xuất 3D: " : "Chưa tạo được .skp — đã giữ ") + done.Summary());
                        // Warnings are de-duplicated and capped at 40 lines.
                        if (done.Warn.Count > 0) c.Report("Xuất 3D — lưu ý", string.Join("\n", done.Warn.Distinct().Take(40)));
                    }, null);
                });
                yield break;
            }
            // This is the synchronous path, used for every case that did not take the background
            // .skp route.
            try { rp = Kt3DExport.Export(c.Doc, vp, mong); }
            catch (Exception e) { err = e.Message; }
            if (err != null) { c.Note("XUAT3D lỗi: " + err); yield break; }
            // A non-null TexDir means textures were written to a folder beside the file, and only
            // that folder's name is shown.
            c.Note("Đã xuất 3D: " + rp.Summary() + (rp.TexDir != null ? " — ảnh vân trong thư mục " + Path.GetFileName(rp.TexDir) + " (để cạnh tệp khi chép đi)" : ""));
            if (rp.Warn.Count > 0) c.Report("Xuất 3D — lưu ý", string.Join("\n", rp.Warn.Distinct().Take(40)));
        }

        /// <summary>
        /// Each Reg call passes the command name, its display title, space-separated aliases and
        /// the handler.
        /// </summary>
        private static void RegFamily()
        {
            Reg("FAMILY", "TRÌNH TẠO FAMILY", "FAMILY FAM TAOFAMILY", FamilyCmd);
            Reg("FAMPLACE", "ĐẶT FAMILY", "FAMPLACE DFAM DATFAMILY", FamPlaceCmd);
            Reg("MODELTAICHO", "MÔ HÌNH TẠI CHỖ", "MODELTAICHO KHOITAICHO INPLACE MTC", InPlaceCmd);
            Reg("IFCOUT", "XUẤT IFC", "IFCOUT XUATIFC EXPORTIFC", IfcOutCmd);
        }

        /// <summary>
        /// Opens the family editor with no family preselected.
        /// </summary>
        private static IEnumerable<Ask> FamilyCmd(ScriptCtx c) => FamilyEditFlow(c, null);

        /// <summary>Mở hộp soạn family; lưu / xóa theo kết quả, rồi đặt family được chọn (nếu có).</summary>
        private static IEnumerable<Ask> FamilyEditFlow(ScriptCtx c, string open)
        {
            // Without an editor hook, the command only reports how many families the drawing
            // holds.
            if (FamilyEditorHook == null)
            {
                c.Note("Hộp soạn family chạy trên bản Windows. Ở đây dùng FAMPLACE để đặt family đã có trong bản vẽ (" + KtFamily.All(c.Doc).Count + " family).");
                yield break;
            }
            // A null result from the hook means the user cancelled.
            var ed = FamilyEditorHook(c.Doc, open);
            if (ed == null) yield break;
            var errs = new List<string>();
            int regen = 0;
            // Deletions are applied before saves. regen adds up the counts returned by
            // SaveAndRegen, and errs collects their messages.
            foreach (string nm in ed.Deleted) KtFamily.Remove(c.Ed, nm);
            foreach (var s in ed.Saved) regen += KtFamily.SaveAndRegen(c.Ed, s.Item1, s.Item2, errs);
            // A note appears only when something was saved or deleted, and it lists at most five
            // errors.
            if (ed.Saved.Count + ed.Deleted.Count > 0)
                c.Note("Đã lưu " + ed.Saved.Count + " family" + (ed.Deleted.Count > 0 ? ", xóa " + ed.Deleted.Count : "")
                    + (regen > 0 ? ", cập nhật " + regen + " bản chèn" : "") + "." + (errs.Count > 0 ? " Lỗi: " + string.Join("; ", errs.Take(5)) : ""));
            // The family chosen for placement is looked up by name, and if no definition is found,
            // placement is skipped without a message.
            if (ed.PlaceFamily != null)
            {
                var pd = KtFamily.Get(c.Doc, ed.PlaceFamily);
                if (pd != null) foreach (var a in FamPlaceFlow(c, pd, ed.PlaceType)) yield return a;
            }
        }

        /// <summary>ĐẶT FAMILY: chọn family + kiểu (khi có nhiều) rồi đặt liên tiếp.</summary>
        private static IEnumerable<Ask> FamPlaceCmd(ScriptCtx c)
        {
            // The first family is the default, and the chooser appears only when there is more
            // than one.
            var defs = KtFamily.All(c.Doc);
            if (defs.Count == 0) { c.Note("Bản vẽ chưa có family — FAMILY để tạo (có sẵn mẫu cửa đi, cửa sổ, bàn, tủ)."); yield break; }
            var d = defs[0];
            if (defs.Count > 1)
            {
                // For three families the keys are "1 2 3" and the list reads "1 A / 2 B / 3 C".
                string keys = string.Join(" ", Enumerable.Range(1, defs.Count));
                string list = string.Join(" / ", defs.Select((x, i) => (i + 1) + " " + x.Name));
                // The remembered index is clamped to 1..Count, so a stored 5 with three families
                // defaults to 3.
                int last = (int)Math.Max(1, Math.Min(defs.Count, c.Mem("fam_last", 1)));
                yield return c.Key("ĐẶT FAMILY: family [" + list + "]", keys, last.ToString(CultureInfo.InvariantCulture));
                if (c.R.None) yield break;
                // A missing or out-of-range key falls back to the first family.
                if (!int.TryParse(c.R.Key ?? "1", out int k) || k < 1 || k > defs.Count) k = 1;
                d = defs[k - 1];
                c.SetMem("fam_last", k);
            }
            // type stays null for a family with no types, and a single type is used without
            // asking.
            string type = null;
            if (d.Types.Count > 1)
            {
                string keys = string.Join(" ", Enumerable.Range(1, d.Types.Count));
                string list = string.Join(" / ", d.Types.Select((x, i) => (i + 1) + " " + x.Name));
                yield return c.Key(d.Name + ": kiểu [" + list + "]", keys, "1");
                if (c.R.None) yield break;
                if (!int.TryParse(c.R.Key ?? "1", out int t) || t < 1 || t > d.Types.Count) t = 1;
                type = d.Types[t - 1].Name;
            }
            else if (d.Types.Count == 1) type = d.Types[0].Name;
            foreach (var a in FamPlaceFlow(c, d, type)) yield return a;
        }

        /// <summary>Đặt family tại mỗi điểm bấm: cửa khoét vào tường KT, loại khác hỏi thêm góc xoay.</summary>
        private static IEnumerable<Ask> FamPlaceFlow(ScriptCtx c, KtFamily.Def d, string type)
        {
            // n counts successful placements for the closing summary.
            int n = 0;
            List<Storey> sts = null;
            // Storeys with a region are loaded once for the whole loop. If loading fails, sts
            // stays null and doors get an empty storey name.
            try { sts = Storeys.Get(KcCad.Load(c.Doc, null)).Where(t => t.HasRegion).ToList(); }
            catch { }
            string head = d.Name + (type != null ? " " + type : "");
            while (true)
            {
                if (d.IsDoor)
                {
                    yield return c.Point(head + ": bấm lên TƯỜNG tại tâm ô cửa, phía cửa mở về (Enter = xong)");
                    if (c.R.None) break;
                    double x = c.R.X, y = c.R.Y;
                    double sc = KtDims.Scale(c.Doc);
                    // The search box extends 3·scale around the click, so a scale of 100 gives
                    // ±300. If nothing is found there, every entity in the drawing is searched.
                    var near = c.InBox(x - 3 * sc, y - 3 * sc, x + 3 * sc, y + 3 * sc, true);
                    var wall = KtDoors.WallAt(c.Doc, near.Count > 0 ? near : c.Doc.Entities.ToList(), x, y, 3 * sc);
                    // A click that misses a wall asks again without counting.
                    if (wall == null) { c.Note("Không có tường KT tại điểm bấm."); continue; }
                    var st = sts != null ? Storeys.At(sts, x, y) : null;
                    // The name of the storey containing the click is passed, or "" when there is
                    // none.
                    string err = KtFamily.PlaceDoor(c.Ed, d, type, null, wall, x, y, st != null ? st.Name : "", out var ins);
                    if (err != null) c.Note("FAMPLACE: " + err);
                    else
                    {
                        n++;
                        // The note shows the first "KT_DOOR" value stored on the new insert.
                        c.Note("Đã đặt " + d.Name + " (" + Kx.Values(ins, "KT_DOOR").FirstOrDefault()?.ToString() + ") — tường đã khoét ô cửa.");
                    }
                }
                else
                {
                    yield return c.Point(head + ": điểm chèn (Enter = xong)");
                    if (c.R.None) break;
                    double x = c.R.X, y = c.R.Y;
                    // The last rotation is offered as the default.
                    yield return c.Number("góc xoay (độ; bấm điểm = hướng mặt trước)", c.Mem("fam_rot", 0), new XY(x, y), false, true);
                    // An empty reply keeps the stored angle.
                    double rot = c.R.None ? c.Mem("fam_rot", 0) : c.R.Num;
                    c.SetMem("fam_rot", rot);
                    // Degrees are converted to radians here, so 90 becomes π/2.
                    string err = KtFamily.Place(c.Ed, d, type, null, x, y, rot * Math.PI / 180, out _);
                    if (err != null) c.Note("FAMPLACE: " + err);
                    else n++;
                }
            }
            // The summary is shown only when at least one insert was placed.
            if (n > 0) c.Note("Đã đặt " + n + " bản " + d.Name + ". Chọn bản chèn → bảng Thuộc tính: đổi kiểu / tham số (tham số kiểu đổi mọi bản cùng kiểu).");
        }

        /// <summary>Lấy mẫu đỉnh polyline; đoạn cung (bulge) được chia thành các đoạn ~15°.</summary>
        private static List<double[]> PolySample(LwPolyline pl)
        {
            var O = new List<double[]>();
            // Closed polylines also arc-sample their closing segment. On open ones the last
            // vertex's bulge is ignored because lim is n−1.
            int n = pl.Vertices.Count; bool kin = pl.IsClosed;
            int lim = kin ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                var v = pl.Vertices[i]; O.Add(new[] { v.Location.X, v.Location.Y });
                if (i >= lim || Math.Abs(v.Bulge) < 1e-9) continue;
                var w = pl.Vertices[(i + 1) % n];
                // Bulge is tan(θ/4), so θ = 4·atan(bulge). A bulge of 1 gives θ = π, a semicircle,
                // and a negative bulge gives a clockwise arc.
                double theta = 4 * Math.Atan(v.Bulge);
                double dx = w.Location.X - v.Location.X, dy = w.Location.Y - v.Location.Y;
                double ch = Math.Sqrt(dx * dx + dy * dy);
                if (ch < 1e-9) continue;
                // tâm cung lệch 90° phía bulge>0 (polyline ngược chiều kim — CCW)
                double dist = ch / 2 / Math.Tan(theta / 2);
                double cx = (v.Location.X + w.Location.X) / 2 - dy / ch * dist;
                double cy = (v.Location.Y + w.Location.Y) / 2 + dx / ch * dist;
                double R = Math.Sqrt(Math.Pow(v.Location.X - cx, 2) + Math.Pow(v.Location.Y - cy, 2));
                double a0 = Math.Atan2(v.Location.Y - cy, v.Location.X - cx);
                // Segments number ceil(|θ|/15°) with a minimum of 2, so a semicircle gets 12
                // segments.
                int seg = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 12))); // ~15° / đoạn
                // Only interior arc points are added, stepping θ/seg from the start angle, so a
                // semicircle adds 11 points. The arc's end point arrives as the next vertex, and
                // the first point is never repeated at the end.
                for (int s = 1; s < seg; s++) { double a = a0 + theta * s / seg; O.Add(new[] { cx + R * Math.Cos(a), cy + R * Math.Sin(a) }); }
            }
            // The result is a flat list of {x, y} pairs in drawing coordinates.
            return O;
        }

        private static IEnumerable<Ask> InPlaceCmd(ScriptCtx c)
        {
            // D extrudes a boundary, Q sweeps a profile along a path, and S edits an existing
            // instance.
            yield return c.Key("MÔ HÌNH TẠI CHỖ [D đùn biên / Q quét tiết diện theo đường / S sửa khối đã đặt]", "D Q S", "D");
            if (c.R.None) yield break;
            if (c.R.Is("S"))
            {
                // The filter returns null to accept, or a message to reject the picked entity.
                yield return c.Pick("chọn mô hình tại chỗ (hoặc bản chèn family) cần sửa",
                    e => e is Insert ii && KtFamily.InstanceOf(ii) != null ? null : "cần bản chèn family / mô hình tại chỗ");
                if (c.R.None) yield break;
                if (c.R.Ent == null) yield break;
                var inst = KtFamily.InstanceOf((Insert)c.R.Ent);
                // Editing reuses the family editor on the instance's family, including any
                // placement it requests afterwards.
                foreach (var a in FamilyEditFlow(c, inst.Family)) yield return a;
                yield break;
            }
            bool sweep = c.R.Is("Q");
            LwPolyline src = null; // biên chọn sẵn; null nếu tự vẽ
            bool closed = false;
            // Extrude mode accepts only closed polylines, while sweep mode accepts open ones with
            // at least two vertices.
            yield return c.Pick(sweep ? "chọn ĐƯỜNG DẪN (polyline) hoặc [V vẽ]" : "chọn BIÊN KHỐI (polyline kín) hoặc [V vẽ biên]",
                e => e is LwPolyline w && w.Vertices.Count >= 2 && (sweep || w.IsClosed) ? null
                    : sweep ? "MODELTAICHO: cần polyline" : "MODELTAICHO: cần polyline kín", "V");
            List<double[]> pts;
            // Any reply other than a picked polyline, such as V, switches to drawing the points
            // instead.
            if (c.R.Ent is LwPolyline picked)
            {
                src = picked;
                // Arcs in the picked polyline are sampled into straight segments.
                pts = PolySample(picked);
                closed = picked.IsClosed;
            }
            else
            {
                pts = new List<double[]>();
                while (true)
                {
                    // The previous point is passed along with the next point prompt.
                    XY? prev = null;
                    if (pts.Count > 0) prev = new XY(pts[pts.Count - 1][0], pts[pts.Count - 1][1]);
                    yield return c.Point(pts.Count == 0 ? (sweep ? "điểm đầu đường dẫn" : "điểm đầu biên khối")
                        : "điểm tiếp (Enter = xong" + (sweep ? ", C = khép kín" : "") + ")", prev, sweep ? "C" : null);
                    if (c.R.None) break;
                    // C is offered only in sweep mode, and a drawn boundary for extrusion is
                    // always treated as closed.
                    if (c.R.Is("C")) { closed = true; break; }
                    pts.Add(new[] { c.R.X, c.R.Y });
                }
                if (!sweep) closed = true;
            }
            // bỏ đỉnh trùng liền kề
            for (int k = pts.Count - 1; k > 0; k--)
                if (Math.Abs(pts[k][0] - pts[k - 1][0]) + Math.Abs(pts[k][1] - pts[k - 1][1]) < 1e-6) pts.RemoveAt(k);
            // After duplicate removal, a path needs at least 2 points and a boundary at least 3.
            if (pts.Count < (sweep ? 2 : 3))
            { c.Note("MODELTAICHO: " + (sweep ? "đường dẫn cần ít nhất 2 điểm." : "biên khối cần ít nhất 3 điểm.")); yield break; }
            double ox = pts[0][0], oy = pts[0][1]; // gốc cục bộ = đỉnh đầu tiên
            // The automatic name is kept unless the user replaces it later.
            string name = KtFamily.NextInPlaceName(c.Doc);
            KtFamily.Def d;
            string what;
            if (!sweep)
            {
                // The base elevation is remembered under "z" and the height under "h", which
                // defaults to 450.
                yield return c.Number("cao độ ĐÁY khối so với sàn tầng (mm)", c.Mem("z", 0));
                double z = c.R.None ? c.Mem("z", 0) : c.R.Num; c.SetMem("z", z);
                yield return c.Number("CHIỀU CAO khối (mm)", c.Mem("h", 450));
                double h = c.R.None ? c.Mem("h", 450) : c.R.Num;
                // A height below 1 is rejected before it is stored.
                if (h < 1) { c.Note("MODELTAICHO: chiều cao phải > 0."); yield break; }
                c.SetMem("h", h);
                d = KtFamily.InPlaceExtrude(name, pts, ox, oy, z, h, null);
                // Fn keeps labels short, so 450.0 prints as "450".
                what = "khối đùn " + pts.Count + " đỉnh, đáy " + Fn(z) + ", cao " + Fn(h);
            }
            else
            {
                // C builds a rectangular profile from typed sizes, and P takes an existing closed
                // polyline.
                yield return c.Key("tiết diện [C chữ nhật / P polyline kín vẽ sẵn]", "C P", "C");
                List<double[]> prof;
                if (c.R.Is("P"))
                {
                    yield return c.Pick("chọn TIẾT DIỆN (polyline kín — vẽ như nhìn theo hướng đi của đường dẫn)",
                        e => e is LwPolyline pl2 && pl2.IsClosed && pl2.Vertices.Count >= 3 ? null : "MODELTAICHO: cần polyline kín");
                    // Cancelling or picking nothing ends the command.
                    if (c.R.None || c.R.Ent == null) yield break;
                    var pp = PolySample((LwPolyline)c.R.Ent);
                    yield return c.Point("điểm GỐC của tiết diện (điểm nằm trên đường dẫn, ở cao độ đáy)");
                    if (c.R.None) yield break;
                    double bx = c.R.X, by = c.R.Y;
                    // The picked profile is mapped to local (d, h) with d = bx − x and h = y − by.
                    // A vertex 50 left of and 100 above the base point becomes (50, 100).
                    prof = pp.Select(q => new[] { bx - q[0], q[1] - by }).ToList();
                }
                else
                {
                    yield return c.Number("bề RỘNG tiết diện (mm)", c.Mem("b", 100));
                    double tb = c.R.None ? c.Mem("b", 100) : c.R.Num;
                    yield return c.Number("chiều CAO tiết diện (mm)", c.Mem("ph", 100));
                    double tp = c.R.None ? c.Mem("ph", 100) : c.R.Num;
                    yield return c.Number("lệch ngang tim tiết diện so với đường dẫn (mm; + = bên trái hướng đi)", c.Mem("off", 0));
                    double to = c.R.None ? c.Mem("off", 0) : c.R.Num;
                    // A width or height below 1 is rejected before any value is stored.
                    if (tb < 1 || tp < 1) { c.Note("MODELTAICHO: tiết diện phải > 0."); yield break; }
                    // cục bộ: tiết diện đứng trên gốc — trục d = ngang (lệch trái = d dương), h = cao so với đáy
                    c.SetMem("b", tb); c.SetMem("ph", tp); c.SetMem("off", to);
                    // The rectangle spans the offset ± half the width and runs from 0 to the
                    // height. With b = 100, h = 100 and off = 0 the corners are (−50,0), (50,0),
                    // (50,100) and (−50,100).
                    prof = new List<double[]> { new[] { to - tb / 2, 0 }, new[] { to + tb / 2, 0 }, new[] { to + tb / 2, tp }, new[] { to - tb / 2, tp } };
                }
                yield return c.Number("cao độ ĐÁY tiết diện so với sàn tầng (mm)", c.Mem("zq", 0));
                // The base elevation of the sweep is remembered separately under "zq".
                double zq = c.R.None ? c.Mem("zq", 0) : c.R.Num; c.SetMem("zq", zq);
                // The path is a copy, so appending the closing point leaves pts unchanged.
                var path = new List<double[]>(pts);
                if (closed) path.Add(new[] { pts[0][0], pts[0][1] }); // quét: vòng kín cần điểm đầu lặp
                d = KtFamily.InPlaceSweep(name, path, prof, ox, oy, zq, null);
                // The segment count is path.Count − 1, so a closed four-point path has 5 points
                // and 4 segments.
                what = "khối quét dọc " + (path.Count - 1) + " đoạn" + (closed ? " (khép kín)" : "") + ", đáy " + Fn(zq);
            }
            yield return c.Text("tên mô hình tại chỗ <" + name + ">", "", true);
            // An empty reply keeps the automatic name.
            string nm = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? name : c.R.Text.Trim();
            // A name already used by another family reverts to the automatic one, with a note.
            if (KtFamily.Get(c.Doc, nm) != null) { c.Note("MODELTAICHO: đã có family tên \"" + nm + "\" — dùng tên " + name + "."); nm = name; }
            d.Name = nm;
            // dựng thử trước khi đặt — biên tự cắt / suy biến → thông báo, không bản vẽ nào bị đụng
            var ev = KtFamily.Eval(d, null, null);
            // When Ok is false, up to three evaluation errors are listed.
            if (!ev.Ok || ev.Solids.Count == 0)
            { c.Note("MODELTAICHO: không dựng được khối — " + (ev.Ok ? "biên tự cắt / suy biến" : string.Join("; ", ev.Errors.Take(3))) + "."); yield break; }
            // The definition is stored before Place is called, and its Doc is set before placement
            // as well.
            KtFamily.Put(c.Ed, d);
            d.Doc = c.Doc;
            // The instance goes at the first vertex with no rotation, because the geometry was
            // built relative to that vertex.
            string err = KtFamily.Place(c.Ed, d, null, null, ox, oy, 0, out var ins);
            if (err != null) { c.Note("MODELTAICHO: " + err); yield break; }
            // biên chọn sẵn chưa gắn dữ liệu mở rộng → xóa, khối thay chỗ
            if (src != null && !src.ExtendedData.Any()) c.Erase(new List<Entity> { src });
            // The new instance is left selected so its properties can be edited at once.
            c.SetSelection(new List<Entity> { ins });
            c.Note("Đã dựng mô hình tại chỗ \"" + nm + "\": " + what + ". Sửa Z / H ở bảng Thuộc tính; sửa hình: MODELTAICHO ▸ S (hộp FAMILY).");
        }

        /// <summary>Số gọn cho nhãn (bỏ .000 thừa); dấu chấm thập phân theo InvariantCulture.</summary>
        private static string Fn(double v) => Math.Abs(v - Math.Round(v)) < 1e-6
            ? Math.Round(v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>XUẤT IFC: chọn tệp đích, chọn phiên bản IFC4 / IFC2X3 rồi xuất.</summary>
        private static IEnumerable<Ask> IfcOutCmd(ScriptCtx c)
        {
            // The default file name is derived the same way as in the 3D export, falling back to
            // "BanVe".
            string suggest = null;
            try
            {
                string path = DalmerixCad.PathOf(c.Doc);
                if (!string.IsNullOrEmpty(path)) suggest = Path.GetFileNameWithoutExtension(path);
            }
            catch { }
            if (string.IsNullOrWhiteSpace(suggest)) suggest = "BanVe";
            string def = Path.Combine(OutDir(c), Cmds.SafeFile(suggest) + ".ifc");
            string vp;
            if (IfcPathHook != null)
            {
                // A null return from the hook cancels the export.
                vp = IfcPathHook(def); if (vp == null) yield break;
            }
            else
            {
                yield return c.Text("tệp IFC <" + def + ">", "", true);
                vp = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim().Trim('"');
                // ".ifc" is appended only to a typed path, not to one returned by the hook.
                if (!vp.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)) vp += ".ifc";
            }
            string last = UiMem.Get("ifc_schema");
            // A stored "2" makes IFC2X3 the default, and anything else makes IFC4 the default.
            string def2 = last == "2" ? "2" : "4";
            yield return c.Key("phiên bản IFC [4 IFC4 (Revit 2023+, ReferenceView) / 2 IFC2X3 (phần mềm cũ)] <" + def2 + ">", "4 2", def2);
            // Any reply other than 2, including an empty one, selects IFC4.
            bool v4 = !c.R.Is("2");
            UiMem.Set("ifc_schema", v4 ? "4" : "2");
            KtIfc.Report rp = null;
            string err = null;
            // Failures are caught, and their message is reported instead of a summary.
            try { rp = KtIfc.Export(c.Doc, vp, null, v4); }
            catch (Exception e) { err = e.Message; }
            if (err != null) { c.Note("IFCOUT lỗi: " + err); yield break; }
            c.Note("Đã xuất IFC: " + rp.Summary());
            // As with the 3D export, warnings are de-duplicated and capped at 40 lines.
            if (rp.Warn.Count > 0) c.Report("Xuất IFC — lưu ý", string.Join("\n", rp.Warn.Distinct().Take(40)));
        }

        /// <summary>Tên layout chứa entity (thuộc tính → theo bản chèn chủ); mặc định Model.</summary>
        internal static string SpaceOfEntity(Entity e)
        {
            // For an attribute, the owning Insert is used instead. If the attribute's owner is not
            // an Insert, the attribute itself is checked.
            Entity h = e is AttributeEntity ? e.Owner as Insert : null;
            // An owner that is not a BlockRecord, or a record without a layout, yields "Model".
            return (h != null ? h : e).Owner is ACadSharp.Tables.BlockRecord ins ? ins.Layout?.Name ?? "Model" : "Model";
        }

        /// <summary>
        /// Exposes the FieldKinds table read-only to code outside this class.
        /// </summary>
        internal static IEnumerable<string[]> FieldKindList => FieldKinds;

        /// <summary>
        /// Registers the field insert, update and convert-to-text commands with their aliases.
        /// </summary>
        private static void RegField()
        {
            Reg("FIELD", "CHÈN TRƯỜNG", "FIELD TRUONG", FieldCmd);
            Reg("UPDATEFIELD", "CẬP NHẬT TRƯỜNG", "UPDATEFIELD UPD", UpdateFieldCmd);
            Reg("FIELDTOTEXT", "TRƯỜNG THÀNH CHỮ", "FIELDTOTEXT FTT", FieldToTextCmd);
        }
    }
}
