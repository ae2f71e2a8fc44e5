/*
 * Script commands that re-edit a stored stair or tank view, and that align, lock, equal-space,
 * dimension-lock and pin building components. Each command is an iterator that yields Ask prompts
 * (Pick, Key, Select, Number) to the script context, and after each yield it reads the answer from
 * c.R. PickFace and FaceAtPoint turn a click or a dimension's extension origin into an AlignFace
 * by way of KtAlign.Owner, Faces and Nearest, checked against a KtModel built from the current
 * document. The commands then call KtAlign.Align, Lock or EqCreate to move and bind the faces.
 * Once something has moved, the model is rebuilt and faces are looked up again by descriptor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio
{
    /// <summary>Lorlefen script commands.</summary>
    public static partial class ScriptCmds
    {
        /// <summary>KTEDIT — re-edits a bound "KT-view" (cầu thang vẽ bằng THANG / bể vẽ bằng MBTD) from its
        /// stored PARAMS in place.</summary>
        static IEnumerable<Ask> KtEditLinked(ScriptCtx c)
        {
            // The iterator resumes here with the pick result in c.R, so every check below reads
            // the answer to this prompt.
            yield return c.Pick("chọn hình liên kết cần sửa (cầu thang vẽ bằng THANG / MBTD)");
            if (c.R.None) yield break;
            if (c.R.Ent == null) yield break;
            // KtStair.Get maps the picked entity to its bound view record, and null means the
            // entity belongs to no view.
            var v = KtStair.Get(c.Doc, c.R.Ent);
            if (v == null) { c.Note("Đối tượng không thuộc hình liên kết nào (VNM_VIEW)."); yield break; }
            // Tank views ("BE") are handed to KtTankEdit by re-yielding each of its prompts, and
            // then this command ends.
            if (v.Kind == "BE") { foreach (var a in KtTankEdit(c, v)) yield return a; yield break; }
            if (v.Kind != "THANG")
            {
                c.Note("Lorlefen: SCT hiện sửa được cầu thang và bể; hình loại " + v.Kind + " chưa có (sửa bằng AutoCAD có Dalmerix).");
                yield break;
            }
            // ParseInput splits the stored input into a shape spec, a base point px/py, a height
            // ph and a label point ex/ey.
            if (!KtStair.ParseInput(v.Input, out string shape, out double px, out double py, out double ph, out double ex, out double ey))
            { c.Note("Không đọc được thông số cầu thang " + v.Id + "."); yield break; }
            // Adding AnchorShift to both the base point and the label point rebuilds the stair
            // where its anchor now sits, not at the stored coordinates.
            var ax = KtStair.AnchorShift(c.Doc, v);
            px += ax.X; py += ax.Y; ex += ax.X; ey += ax.Y;
            var p = TorvoLia.StairShopCmds.ParseSpec(shape);
            // A positive stored view scale wins, and zero or a negative value falls back to the
            // document's dimension scale.
            double scale = v.Scale > 0 ? v.Scale : KtDims.Scale(c.Doc);
            // Without a UI the parsed spec is reused unchanged. With a UI, any dialog result other
            // than true aborts before the drawing is touched.
            if (Dlg.HasUi)
            {
                var f = new StairForm(scale);
                f.Preset(p);
                if (Dlg.ShowModal(f) != true) yield break;
                p = f.P;
            }
            // Build NEW entities first (the old ones are deleted only after the rebuild succeeds).
            var hs = new HashSet<ulong>(v.Handles);
            // The old entities are collected by stored handle before the build, so the list
            // reflects the view as it was saved.
            var old = c.Doc.Entities.Where(e => hs.Contains(e.Handle)).ToList();
            // lx and ly are nullable and passed by ref so Build can change the label point, and
            // the Put call falls back to px/py if either ends up null.
            double? lx = ex, ly = ey;
            List<Entity> bubs;
            string warn2;
            // If Build throws, the command exits here and the old entities stay in the drawing.
            try { bubs = KtStair.Build(c.Doc, p, scale, px, py, ph, ref lx, ref ly, out warn2); }
            catch (Exception ex2) { c.Note("Lỗi vẽ cầu thang: " + ex2.Message); yield break; }
            // Deletion runs only after a successful build, and nothing is deleted when no stored
            // handle matched a live entity.
            if (old.Count > 0) c.Ed.Delete(old);
            // Tagging the new entities with the same view Id lets KtStair.Get find them on the
            // next edit.
            KtStair.Tag(bubs, v.Id);
            c.Ed.AddEntities(bubs, "Sửa cầu thang");
            // Put rewrites the view record with the edited spec, the possibly moved label point,
            // the scale and the new entity list, so the next KTEDIT starts from this state.
            KtStair.Put(c.Ed, v.Id, "THANG", KtStair.Input(p, px, py, ph, lx ?? px, ly ?? py),
                scale, bubs, px, py, null, null);
            c.Note("Đã vẽ lại cầu thang " + v.Id + ". " + warn2);
        }

        // ----------------------------------------------------- KHOÁ LIÊN KẾT — ALIGN / LOCK KIỂU REVIT
        // CĂN: bấm mặt tham chiếu (trục, mặt tường, cạnh cột / cửa / đồ đạc) rồi bấm các mặt cần căn.
        //      K thì khóa lần căn vừa rồi: tham chiếu dời, cấu kiện đi theo.
        // KHOÁ KÍCH THƯỚC: bấm kích thước thẳng — cấu kiện bám vào hai gốc kích thước;
        //      Enter ngay = giữ khoảng, gõ số = dời cấu kiện đến khoảng đó rồi khóa.
        static void RegKtAlign()
        {
            // Each Reg call passes a command name, a title, a space-separated alias list and the
            // iterator that runs the command.
            Reg("CANKHOA", "CĂN + KHÓA (ALIGN KIỂU REVIT)", "CANKHOA CANRV ALIGNLOCK", KtAlignCmd);
            Reg("MOKHOA", "BỎ KHÓA CĂN", "MOKHOA UNLOCKALIGN", KtUnlockCmd);
            Reg("KHOAKT", "KHÓA / ĐIỀU KHIỂN KÍCH THƯỚC", "KHOAKT KHOAKICHTHUOC DIMLOCK", KtDimLockCmd);
            Reg("CACHDEU", "CÁCH ĐỀU (EQ)", "CACHDEU EQ BANGNHAU EQDIM", KtEqCmd);
            Reg("CANCAO", "CĂN THEO CAO ĐỘ", "CANCAO CANCAODO ALIGNZ", KtAlignZCmd);
            Reg("GHIM", "GHIM CẤU KIỆN (PIN)", "GHIM PIN PN", KtPinCmd);
            Reg("BOGHIM", "BỎ GHIM (UNPIN)", "BOGHIM UNPIN UP", KtUnpinCmd);
        }

        /// <summary>
        /// Returns the unit measuring direction of a dimension: the rotation angle for a linear
        /// dimension, otherwise the normalised FirstPoint→SecondPoint vector. For example, points
        /// (0,0) and (3,4) give (0.6, 0.8). A zero-length aligned dimension gives (1,0) and false.
        /// </summary>
        static bool DimDir(DimensionAligned dim, out double mx, out double my)
        {
            if (dim is DimensionLinear dl) { mx = Math.Cos(dl.Rotation); my = Math.Sin(dl.Rotation); return true; }
            var dx = dim.SecondPoint.X - dim.FirstPoint.X;
            var dy = dim.SecondPoint.Y - dim.FirstPoint.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) { mx = 1; my = 0; return false; }
            mx = dx / len;
            my = dy / len;
            return true; // kích thước xiên — các mặt cũng phải xiên cùng hướng
        }

        /// <summary>CACHDEU — KHÓA CÁCH ĐỀU nhiều mặt. M: bấm lần lượt từng mặt của chuỗi;
        /// K: chọn các kích thước thẳng cùng phương (gốc gióng phải nằm trên các mặt) rồi Enter.</summary>
        static IEnumerable<Ask> KtEqCmd(ScriptCtx c)
        {
            // When the answer carries no key, mode falls back to K below, and the command stops
            // only when the answer is None with no key.
            yield return c.Key("CÁCH ĐỀU (EQ) [K chọn chuỗi kích thước / M bấm lần lượt các mặt / ? liệt kê]", "K M ?", "K");
            if (c.R.None && c.R.Key == null) yield break;
            var mode = (c.R.Key ?? "K").ToUpperInvariant();
            if (mode == "?")
            {
                // "?" only lists the stored equal-spacing chains and ends without creating one.
                var lst = KtAlign.LoadEq(c.Doc);
                c.Report("Cách đều", lst.Count == 0 ? "(chưa có chuỗi cách đều — CACHDEU)" : string.Join("\n", lst.Select(q => KtAlign.DescribeEq(c.Doc, q))));
                yield break;
            }
            var faces = new List<AlignFace>();
            var dims = new List<string>();
            // indexOf matches a face by same owner entity and same descriptor, so a face shared by
            // two dimensions is stored once and both dimensions refer to one index.
            Func<AlignFace, int> indexOf = f => faces.FindIndex(q => ReferenceEquals(KtAlign.Owner(c.Doc, q.E), KtAlign.Owner(c.Doc, f.E)) && q.Desc == f.Desc);
            if (mode == "M")
            {
                // Pick filter: null accepts the entity, and the message rejects one whose faces
                // are all marked Dup.
                Func<Entity, string> anyFace = e => KtAlign.Faces(c.Doc, null, e).Any(f => !f.Dup) ? null : "đối tượng không có mặt thẳng";
                while (true)
                {
                    // The prompt text grows with the chain: U is offered once a face exists, and
                    // Enter-to-finish appears from the fourth pick on, though the loop ends on
                    // Enter at any count.
                    yield return c.Pick("CÁCH ĐỀU: bấm mặt thứ " + (faces.Count + 1) + (faces.Count == 0 ? " — mốc đầu (trục, mặt tường, cạnh / tâm cửa, cột, đồ đạc)" : "") + (faces.Count > 0 ? " [U bỏ mặt vừa chọn]" : "") + (faces.Count >= 3 ? " (Enter = xong — mặt cuối là mốc)" : ""), anyFace, "U");
                    // U drops the last face and prompts again, and on an empty chain it simply
                    // prompts again.
                    if (c.R.Is("U")) { if (faces.Count > 0) faces.RemoveAt(faces.Count - 1); continue; }
                    if (c.R.None) break;
                    if (c.R.Ent == null) break;
                    var m = KtModel.Build(c.Doc);
                    // The first face is the clicked entity's nearest face to the click. Every
                    // later face is looked up through PickFace with faces[0] as the reference.
                    var f = faces.Count == 0 ? KtAlign.Nearest(c.Doc, m, c.R.Ent, c.R.X, c.R.Y, null, true) : PickFace(c, m, faces[0], c.R.Ent, c.R.X, c.R.Y, true);
                    if (f == null) { c.Note(faces.Count == 0 ? "Đối tượng không có mặt thẳng." : "Không có mặt song song với " + faces[0].What + "."); continue; }
                    // Only one face per owner is allowed, so a second face of a component already
                    // in the chain is refused.
                    if (faces.Any(q => ReferenceEquals(KtAlign.Owner(c.Doc, q.E), KtAlign.Owner(c.Doc, f.E)))) { c.Note("Cấu kiện đã có trong chuỗi."); continue; }
                    faces.Add(f);
                    c.Note("Mặt " + faces.Count + ": " + f.What + ".");
                }
                // Enter on the very first prompt leaves the chain empty and ends the command
                // without creating anything.
                if (faces.Count == 0) yield break;
            }
            else
            {
                yield return c.Select("CÁCH ĐỀU: chọn các kích thước THẲNG của chuỗi (≥ 2, cùng phương — gốc gióng trên trục / mặt tường / cạnh hoặc tâm cửa, cột) rồi Enter");
                // Selection order is kept, and only DimensionAligned entities are used
                // (DimensionLinear passes the type test too), with anything else dropped without a
                // note.
                var dvs = (c.R.Sel ?? new List<Entity>()).OfType<DimensionAligned>().ToList();
                if (dvs.Count == 0) { c.Note("Chưa chọn kích thước thẳng nào."); yield break; }
                // The first dimension's direction is the reference for the whole chain.
                if (!DimDir(dvs[0], out var dvx, out var dvy)) { c.Note("Kích thước dài 0."); yield break; }
                var model = KtModel.Build(c.Doc);
                // Theo THỨ TỰ chọn.
                foreach (var dim in dvs)
                {
                    // For unit vectors the cross product is the sine of the angle between them, so
                    // any dimension more than 0.5° off the first aborts. For example, (1,0)
                    // against (0.9998,0.0175) gives about 0.0175, which is above sin 0.5° ≈
                    // 0.0087.
                    if (!DimDir(dim, out var mx, out var my) || Math.Abs(mx * dvy - my * dvx) > Math.Sin(0.5 * Math.PI / 180)) { c.Note("Các kích thước phải cùng phương."); yield break; }
                    // The second origin excludes the first face's owner, so the two origins of one
                    // dimension cannot resolve to the same component.
                    var f1 = FaceAtPoint(c, model, dim, dim.FirstPoint, dvx, dvy, null);
                    var f2 = f1 == null ? null : FaceAtPoint(c, model, dim, dim.SecondPoint, dvx, dvy, KtAlign.Owner(c.Doc, f1.E));
                    if (f1 == null || f2 == null) { c.Note("Không tìm thấy mặt cấu kiện tại gốc gióng của kích thước " + dim.Handle.ToString("X") + " (gốc gióng phải nằm trên trục / mặt tường / cạnh hoặc tâm cửa, cột)."); yield break; }
                    // A dimension is recorded as "handleHex:i1:i2", where the indices point into
                    // faces, so consecutive dimensions that share an origin reuse one entry.
                    var i1 = indexOf(f1); if (i1 < 0) { faces.Add(f1); i1 = faces.Count - 1; }
                    var i2 = indexOf(f2); if (i2 < 0) { faces.Add(f2); i2 = faces.Count - 1; }
                    dims.Add(dim.Handle.ToString("X") + ":" + i1 + ":" + i2);
                }
            }
            var msg = KtAlign.EqCreate(c.Ed, faces, dims);
            // The last stored chain is taken to be the one EqCreate just wrote.
            var eq = KtAlign.LoadEq(c.Doc).LastOrDefault();
            // A non-null msg counts as failure only when that chain's face count differs from the
            // picked count. Otherwise the message is appended in brackets to the success note.
            c.Note(msg != null && eq?.Count != faces.Count ? "CÁCH ĐỀU: " + msg : "Đã đặt CÁCH ĐỀU: " + (eq != null ? KtAlign.DescribeEq(c.Doc, eq).Replace("CÁCH ĐỀU: ", "") : "") + (msg != null ? " (" + msg + ")" : "") + " — mốc dời thì các mặt giữa tự chia lại (MOKHOA để bỏ).");
        }

        // ----------------------------------------------------- GHIM CẤU KIỆN (PIN) + BỎ GHIM
        static IEnumerable<Ask> KtPinCmd(ScriptCtx c)
        {
            yield return c.Select("GHIM: chọn cấu kiện (tường, cột, cửa, trục, đồ đạc, đường…) rồi Enter — cấu kiện ghim không dời / xóa được");
            var sel = c.R.Sel ?? new List<Entity>();
            if (sel.Count == 0) yield break;
            var skipped = new List<string>();
            // Pin returns the number of newly pinned entities and appends its skip reasons to
            // skipped.
            int n = KtPin.Pin(c.Ed, sel, skipped);
            // At most four distinct skip reasons are shown, with an ellipsis when the raw list had
            // more than four entries.
            c.Note((n > 0 ? "Đã ghim " + n + " cấu kiện (BOGHIM / bấm dấu ghim để bỏ)." : "Không ghim thêm cấu kiện nào (đã ghim sẵn?).") + (skipped.Count > 0 ? " Bỏ qua: " + string.Join("; ", skipped.Distinct().Take(4)) + (skipped.Count > 4 ? "…" : "") : ""));
        }

        static IEnumerable<Ask> KtUnpinCmd(ScriptCtx c)
        {
            // The pinned list is loaded before prompting so its count can appear in the prompt,
            // and the "?" listing uses this same snapshot.
            var all = KtPin.Load(c.Doc);
            yield return c.Key("BỎ GHIM (" + all.Count + " cấu kiện đang ghim) [C chọn cấu kiện / T bỏ hết / ? liệt kê]", "C T ?", "C");
            if (c.R.None && c.R.Key == null) yield break;
            var m = (c.R.Key ?? "C").ToUpperInvariant();
            if (m == "?")
            {
                c.Report("Cấu kiện đang ghim", all.Count == 0 ? "(chưa ghim cấu kiện nào — GHIM)" : string.Join("\n", all.Select(r => KtPin.Describe(c.Doc, r))));
                yield break;
            }
            // T passes null in place of a selection, and the returned count is reported.
            if (m == "T") { int n = KtPin.Unpin(c.Ed, null); c.Note("Đã bỏ ghim " + n + " cấu kiện."); yield break; }
            yield return c.Select("chọn cấu kiện bỏ ghim rồi Enter");
            var sel = c.R.Sel ?? new List<Entity>();
            if (sel.Count == 0) yield break;
            // A zero count means none of the selected entities was reported as unpinned.
            int k = KtPin.Unpin(c.Ed, sel);
            c.Note(k > 0 ? "Đã bỏ ghim " + k + " cấu kiện." : "Các đối tượng chọn không ghim.");
        }

        /// <summary>
        /// r is the current reference face, and null means ask for one. lastE, lastDesc and lastRef
        /// record the latest alignment so that K can lock it, and done counts successful
        /// alignments.
        /// </summary>
        static IEnumerable<Ask> KtAlignCmd(ScriptCtx c)
        {
            AlignFace r = null;
            Entity lastE = null; string lastDesc = null; AlignFace lastRef = null; int done = 0;
            Func<Entity, string> anyFace = e => KtAlign.Faces(c.Doc, null, e).Any(f => !f.Dup) ? null : "đối tượng không có mặt thẳng";
            while (true)
            {
                if (r == null)
                {
                    yield return c.Pick("CĂN: chọn ĐƯỜNG THAM CHIẾU (trục, mặt tường, cạnh cột / cửa / đồ đạc, đường thẳng) — bấm gần mặt muốn dùng", anyFace);
                    if (c.R.None || c.R.Ent == null) yield break;
                    // Unlike the first face of an equal-spacing chain, the reference is looked up
                    // with the last Nearest argument false.
                    r = KtAlign.Nearest(c.Doc, KtModel.Build(c.Doc), c.R.Ent, c.R.X, c.R.Y, null, false);
                    if (r == null) { c.Note("Đối tượng không có mặt thẳng để làm tham chiếu."); continue; }
                    c.Note("Tham chiếu: " + r.What + ". Bấm mặt SONG SONG của cấu kiện cần căn.");
                }
                else
                {
                    // A grid face (descriptor "G,…") is found again through FindGrid, and other
                    // faces are re-read from their entity. The reference is refreshed every round
                    // because the previous alignment may have changed the model.
                    var target = r.Desc.StartsWith("G,", StringComparison.Ordinal) ? KtAlign.FindGrid(c.Doc, r.Desc) : r.E;
                    // An entity with no Document is no longer in the drawing, so the reference is
                    // dropped and asked for again.
                    var rr = target != null && target.Document != null ? KtAlign.FaceOf(c.Doc, KtModel.Build(c.Doc), target, r.Desc) : null;
                    if (rr == null) { c.Note("Tham chiếu không còn — chọn lại."); r = null; continue; }
                    r = rr;
                }
                yield return c.Pick("chọn MẶT cấu kiện cần căn theo " + r.What + " [K khóa lần căn vừa rồi / R tham chiếu khác] (Enter = xong)", anyFace, "K R");
                // Enter with no key ends the loop.
                if (c.R.None && c.R.Key == null) break;
                if (c.R.Is("R")) { r = null; continue; }
                if (c.R.Is("K"))
                {
                    // K needs a previous alignment whose entity is still in the drawing. lastE is
                    // cleared after locking, so the same alignment cannot be locked twice.
                    if (lastE == null || lastE.Document == null) { c.Note("Chưa có lần căn nào để khóa."); continue; }
                    var m = KtModel.Build(c.Doc);
                    // Both faces are looked up again by descriptor in a fresh model, because Align
                    // has moved the target.
                    var f = KtAlign.FaceOf(c.Doc, m, lastE, lastDesc);
                    var rt = lastRef.Desc.StartsWith("G,", StringComparison.Ordinal) ? KtAlign.FindGrid(c.Doc, lastRef.Desc) : lastRef.E;
                    var rref = rt != null ? KtAlign.FaceOf(c.Doc, m, rt, lastRef.Desc) : null;
                    if (f == null || rref == null) { c.Note("Không tìm lại được mặt vừa căn."); continue; }
                    // A lock offset of 0 keeps the aligned face on the reference line.
                    KtAlign.Lock(c.Ed, rref, f, 0);
                    c.Note("Đã khóa: " + f.What + " ↔ " + rref.What + " — tham chiếu dời thì cấu kiện đi theo (MOKHOA để bỏ).");
                    lastE = null;
                    continue;
                }
                if (c.R.Ent == null) continue;
                var m3 = KtModel.Build(c.Doc);
                // PickFace skips the reference's own owner, so a face cannot be aligned to its own
                // component.
                var f2 = PickFace(c, m3, r, c.R.Ent, c.R.X, c.R.Y);
                if (f2 == null) { c.Note("Cấu kiện không có mặt song song với " + r.What + "."); continue; }
                // The offset is taken before Align so the note can report how far the face moved.
                // A value of 0.05 or less counts as already in line, and -12.34 is reported as
                // 12.3 mm.
                var off = KtAlign.Offset(r, f2);
                var err = KtAlign.Align(c.Ed, r, f2);
                // On error the last* fields stay unchanged, so K still locks the previous
                // successful alignment.
                if (err != null) { c.Note(err); continue; }
                lastE = f2.E;
                lastDesc = f2.Desc;
                lastRef = r;
                done++;
                c.Note(Math.Abs(off) <= 0.05 ? f2.What + " đã thẳng hàng với " + r.What + " — K để khóa." : "Đã căn " + f2.What + " theo " + r.What + " (dời " + Math.Round(Math.Abs(off), 1) + " mm) — K để khóa.");
            }
            // The summary appears only when at least one alignment succeeded.
            if (done > 0) c.Note("Đã căn " + done + " lần.");
        }

        /// <summary>Picks the face the user clicked: the clicked object's own face first, otherwise the
        /// nearest face among the objects around the click (the reference's owner excluded).</summary>
        static AlignFace PickFace(ScriptCtx c, KtModel m, AlignFace r, Entity hit, double x, double y, bool center = false)
        {
            var doc = c.Doc;
            var own = KtAlign.Owner(doc, r.E);

            // The clicked object's owner is tried first.
            var tag = KtAlign.Owner(doc, hit);
            // A click on the reference's own component skips straight to the box search.
            if (tag != null && !ReferenceEquals(tag, own))
            {
                var tf = KtAlign.Nearest(doc, m, tag, x, y, r, center);
                if (tf != null) return tf;
            }
            // The pick half-size is 8 screen units divided by ViewK, turning them into model
            // units, and ViewK is floored at 1e-9 so the division stays finite. For example, ViewK
            // 0.1 gives 80 model units.
            double pick = 8.0 / Math.Max(1e-9, c.ViewK);

            AlignFace best = null;
            double bd = double.MaxValue;
            // seen compares by reference, so each owner is evaluated once even when several of its
            // entities fall inside the box.
            var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            foreach (var e in c.InBox(x - pick, y - pick, x + pick, y + pick, crossing: false))
            {
                var gp = KtAlign.Owner(doc, e);
                if (gp == null || ReferenceEquals(gp, own) || !seen.Add(gp)) continue;
                var f = KtAlign.Nearest(doc, m, gp, x, y, r, center);
                if (f == null) continue;
                // The winner is the face closest to the click across all owners, and on a tie the
                // first one found is kept.
                var d = f.DistTo(x, y);
                if (d < bd) { bd = d; best = f; }
            }
            // The result is null when no owner in the box has a usable face.
            return best;
        }

        /// <summary>The face perpendicular to the dimension direction nearest point
        /// <paramref name="p"/> — small band around the dim's gốc gióng.</summary>
        static AlignFace FaceAtPoint(ScriptCtx c, KtModel m, Entity dim, CSMath.XYZ p, double mx, double my, Entity exclude)
        {
            var doc = c.Doc;
            // The band is 6 screen units in model terms but never under 2. ViewK 1 gives 6, while
            // ViewK 5 gives 1.2, which is raised to 2.
            var band = Math.Max(2.0, 6.0 / Math.Max(1e-9, c.ViewK));
            AlignFace best = null;
            double bd = double.MaxValue;
            var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            foreach (var e in c.InBox(p.X - band, p.Y - band, p.X + band, p.Y + band, crossing: true))
            {
                // The dimension itself and every other dimension are ignored as face owners.
                if (ReferenceEquals(e, dim) || e is Dimension) continue;
                var gp = KtAlign.Owner(doc, e);
                if (gp == null || ReferenceEquals(gp, exclude) || !seen.Add(gp)) continue;
                foreach (var f in KtAlign.Faces(doc, m, gp))
                {
                    // The face's (Ux, Uy) dotted with the measuring direction must not exceed sin
                    // 0.5°, which keeps faces within half a degree of perpendicular to it. Dup
                    // faces are skipped.
                    if (f.Dup || Math.Abs(f.Ux * mx + f.Uy * my) > Math.Sin(0.5 * Math.PI / 180)) continue;
                    var d = f.DistTo(p.X, p.Y);
                    if (d > band) continue;
                    // grid and wall faces win over other faces at the same distance
                    var dd = d + (f.Desc.StartsWith("G,", StringComparison.Ordinal) || f.Desc.StartsWith("W,", StringComparison.Ordinal) ? 0.0 : 0.01);
                    if (dd < bd) { bd = dd; best = f; }
                }
            }
            // The fallback runs only when nothing was found within the band.
            if (best == null)
            { // fallback: centre axes of blocks, columns and column regions in a wider box
                // The box is a fixed 1500 units each way whatever the zoom, yet a face must still
                // lie within the band of p. Owners already examined in the first pass are skipped.
                foreach (var e in c.InBox(p.X - 1500, p.Y - 1500, p.X + 1500, p.Y + 1500, crossing: false))
                {
                    if (e is Dimension) continue;
                    var gp = KtAlign.Owner(doc, e);
                    if (gp == null || ReferenceEquals(gp, exclude) || seen.Contains(gp)) continue;
                    // Only Inserts, columns and Regions on layer KT-COT (case-insensitive) are
                    // considered.
                    if (!(gp is Insert || KtModel.IsColumn(gp) || (gp is Region && string.Equals(gp.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase)))) continue;
                    seen.Add(gp);
                    foreach (var f in KtAlign.Faces(doc, m, gp))
                    {
                        // Only faces marked Center are taken, with the same 0.5° perpendicular
                        // test.
                        if (!f.Center || Math.Abs(f.Ux * mx + f.Uy * my) > Math.Sin(0.5 * Math.PI / 180)) continue;
                        var d = f.DistTo(p.X, p.Y);
                        if (d > band || d >= bd) continue;
                        bd = d;
                        best = f;
                    }
                }
            }
            return best;
        }

        /// <summary>KHOAKT — khóa kích thước mặt-tới-mặt: cấu kiện bám hai mặt tại hai gốc gióng của kích
        /// thước. Chọn một kích thước THẲNG → xác định khoảng (mặc định = khoảng hiện tại; D đổi phía cố định).</summary>
        static IEnumerable<Ask> KtDimLockCmd(ScriptCtx c)
        {
            // The filter accepts only DimensionAligned entities, which includes linear ones.
            yield return c.Pick("KHÓA KÍCH THƯỚC: chọn kích thước thẳng giữa hai cấu kiện (gốc gióng trên mặt tường / cột / trục…)", e => e is DimensionAligned ? null : "không phải kích thước thẳng");
            var dim = c.R.Ent as DimensionAligned;
            if (c.R.None || dim == null) yield break;
            var model = KtModel.Build(c.Doc);
            double mx, my;
            // Same direction rule as DimDir, but a zero-length aligned dimension aborts instead of
            // defaulting.
            if (dim is DimensionLinear dl) { mx = Math.Cos(dl.Rotation); my = Math.Sin(dl.Rotation); }
            else
            {
                var dx = dim.SecondPoint.X - dim.FirstPoint.X;
                var dy = dim.SecondPoint.Y - dim.FirstPoint.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) { c.Note("Kích thước dài 0."); yield break; }
                mx = dx / len;
                my = dy / len;
            }
            var f1 = FaceAtPoint(c, model, dim, dim.FirstPoint, mx, my, null);
            // The second origin excludes the first face's owner, as in CACHDEU.
            var f2 = f1 == null ? null : FaceAtPoint(c, model, dim, dim.SecondPoint, mx, my, KtAlign.Owner(c.Doc, f1.E));
            if (f1 == null || f2 == null) { c.Note("Không tìm thấy mặt cấu kiện tại " + (f1 == null ? "gốc gióng thứ nhất" : "gốc gióng thứ hai") + " (gốc gióng phải nằm trên mặt tường / cột / trục…, vuông góc phương đo)."); yield break; }
            double off, cur, v;
            while (true)
            {
                // The signed offset is recomputed each round because D swaps which face is f1.
                off = KtAlign.Offset(f1, f2);
                cur = Math.Abs(off);
                // The default answer is the current gap rounded to two decimals.
                yield return c.Number("KHÓA KÍCH THƯỚC " + f2.What + " ↔ " + f1.What + " — khoảng mới (Enter = khóa khoảng hiện tại " + ScriptCtx.F(Math.Round(cur, 2)) + ") [D đổi phía cố định]", Math.Round(cur, 2), null, false, false, "D");
                // D swaps the fixed face (f1) and the moving face (f2), then prompts again.
                if (c.R.Is("D")) { var tmp = f1; f1 = f2; f2 = tmp; c.Note("Cố định: " + f1.What + " — dời: " + f2.What + "."); continue; }
                // Enter keeps the current gap, and a negative number prompts again.
                v = c.R.None ? cur : c.R.Num;
                if (v < 0) { c.Note("Khoảng phải ≥ 0."); continue; }
                break;
            }
            // The requested gap takes the sign of the current offset, so the moving face stays on
            // the same side. With off = -250 and v = 300, mag = -300, and off = 0 counts as
            // positive.
            var mag = (off >= 0 ? 1 : -1) * v;
            // The component moves only when the requested gap differs from the current one by more
            // than 1e-6.
            if (Math.Abs(v - cur) > 1e-6) { var err = KtAlign.Align(c.Ed, f1, f2, mag); if (err != null) { c.Note(err); yield break; } }
            // re-find both faces at their CURRENT spots and bind
            var model2 = KtModel.Build(c.Doc);
            // After the move, both faces are found again at their current positions in a fresh
            // model, with grid faces found again through FindGrid.
            var fr1 = f1.Desc.StartsWith("G,", StringComparison.Ordinal) ? KtAlign.FindGrid(c.Doc, f1.Desc) : f1.E;
            var nf1 = fr1 != null ? KtAlign.FaceOf(c.Doc, model2, fr1, f1.Desc) : null;
            var nf2 = KtAlign.FaceOf(c.Doc, model2, f2.E, f2.Desc);
            if (nf1 == null || nf2 == null) { c.Note("Không tìm lại được hai mặt sau khi dời."); yield break; }
            // End sits in finally, so the edit group closes even if SyncDim throws.
            c.Ed.Begin("Kích thước bám mặt");
            try { KtAlign.SyncDim(c.Ed, dim, nf1, nf2); } finally { c.Ed.End(); }
            // Unlike CANKHOA's zero-offset lock, this lock keeps the signed gap and the dimension,
            // so the dimension follows both faces.
            KtAlign.Lock(c.Ed, nf1, nf2, mag, dim);
            c.Note("Đã khóa kích thước: " + f2.What + " ↔ " + f1.What + (Math.Abs(v - cur) > 1e-6 ? " — đã dời cấu kiện cho khoảng = " + ScriptCtx.F(v) + " mm" : " — giữ khoảng " + ScriptCtx.F(Math.Round(cur, 2)) + " mm") + ". Tham chiếu dời thì cấu kiện đi theo, kích thước bám hai mặt (MOKHOA để bỏ).");
        }
    }
}
