/*
 * Script commands for the wall ("KT") model, each an iterator of prompts that yields a request and
 * then reads the reply from c.R. The commands rebuild wall hatches from their linked boundaries,
 * give copied floor plans their own wall source, update line-weight groups on the KT layers, and
 * manage, apply and extend multi-layer wall types. Commands that change the drawing wrap their
 * edits in a single Ed.Begin/Ed.End group, with End in a finally block so the group is closed even
 * when an edit throws. Links between entities are handle-valued properties such as KT_OWNER,
 * KT_HOST and KT_HOSTW, written with Kx.Set and followed through KtModel.RefsTo or ByHandle.
 */
using System.Linq;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Rebuilds the selected KT hatches from their boundaries. It uses the shared cnhtMat, cnhtGap
    /// and cnhtAng fields, so the next run starts from the last values chosen. Every boundary is
    /// checked first, and new hatches are built before any old one is deleted. If any step fails,
    /// the drawing is left unchanged.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtHatchRefresh(ScriptCtx c)
    {
        // A gap of zero or less counts as unset and is replaced by the document default before the
        // dialog shows it.
        if (cnhtGap <= 0) cnhtGap = KtWalls.DefaultGap(c.Doc);
        // When there is no UI, the dialog is skipped and the stored material, gap and angle are
        // used as they are.
        if (Dlg.HasUi) { var dlg = new HatchDialog(null, cnhtMat, cnhtGap, cnhtAng, null, 1, false) { Title = "Cập nhật hatch KT (CNHT) — mẫu mới" };
            if (Dlg.ShowModal(dlg) != true) yield break;
            cnhtMat = dlg.Mat;
            // A zero or negative gap from the dialog keeps the previous gap rather than storing an
            // unusable spacing.
            if (dlg.Gap > 0) cnhtGap = dlg.Gap;
            cnhtAng = dlg.Angle;
        }
        // Materials above 6 are floor patterns, which this command does not handle.
        if (cnhtMat > 6) { c.Note("CNHT nhận mẫu vật liệu 1–6 (mẫu lát sàn: dùng LSAN / HTG)."); yield break; }
        // The default answer comes from the remembered "alt" value, so the last choice is offered
        // again.
        yield return c.Key("xoay 90° xen kẽ giữa các biên? [C = có / K = không]", "C K", c.Mem("alt") > 0 ? "C" : "K");
        if (c.R.None) yield break;
        bool alt = c.R.Is("C");
        c.SetMem("alt", alt ? 1 : 0);
        yield return c.Select("chọn HATCH KT (lớp KT-HATCH) cần tạo lại theo biên rồi Enter");
        // A null selection becomes an empty list. Only Hatch entities on layer KT-HATCH are kept,
        // with the layer name compared ignoring case.
        var hfs = (c.R.Sel ?? new System.Collections.Generic.List<ACadSharp.Entities.Entity>()).OfType<ACadSharp.Entities.Hatch>()
            .Where(h => h.Layer != null && h.Layer.Name.Equals("KT-HATCH", System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (hfs.Count == 0) { c.Note("Không có HATCH KT nào trong các đối tượng chọn."); yield break; }
        var m = KtModel.Build(c.Doc);
        var owners = new System.Collections.Generic.List<ACadSharp.Entities.Entity>();
        // This validation pass stops at the first problem hatch, before anything is built or
        // deleted.
        foreach (var hf in hfs)
        {
            var o = m.ByHandle(Kx.Handle(hf, "KT_OWNER"));
            if (o == null) { c.Note("Hatch chưa liên kết hoặc mất biên. Chưa thay hatch nào."); yield break; }
            // Only Region, Circle and LwPolyline boundaries are accepted. Arc is rejected
            // separately because in ACadSharp an Arc is also a Circle.
            if ((o is not ACadSharp.Entities.Region && o is not ACadSharp.Entities.Circle
                && o is not ACadSharp.Entities.LwPolyline) || o is ACadSharp.Entities.Arc)
            { c.Note("Loại biên " + o.ObjectName + " không được hỗ trợ. Chưa thay hatch nào."); yield break; }
            // Several selected hatches can share one boundary; the boundary is kept once, so it
            // gets only one new hatch.
            if (!owners.Contains(o)) owners.Add(o);
        }
        var nfs = new System.Collections.Generic.List<ACadSharp.Entities.Entity>();
        int i = 0;
        foreach (var o in owners)
        {
            // Rotation alternates by boundary order when alt is on. With cnhtAng = 0, boundaries
            // 0, 1 and 2 get 0, π/2 and 0.
            double r = cnhtAng + (alt && i % 2 == 1 ? System.Math.PI / 2 : 0);
            // Regions are hatched from their loops with any material. Circles and polylines go
            // through ColumnHatch, and only when the material is 1–6; otherwise nf is null.
            ACadSharp.Entities.Hatch? nf = o is ACadSharp.Entities.Region
                ? KtWalls.MakeHatch(c.Doc, KtEdit.Loops(o), cnhtMat, cnhtGap, r)
                : cnhtMat >= 1 && cnhtMat <= 6 ? KtColumns.ColumnHatch(c.Doc, o, cnhtMat, cnhtGap, r) : null;
            // When building fails for a valid material, the command exits while nothing has been
            // deleted yet.
            if (nf == null && cnhtMat >= 1 && cnhtMat <= 6) { c.Note("Không tạo lại được hatch. Giữ hatch cũ."); yield break; }
            // Each new hatch is linked back to its boundary, so later runs and RefsTo can find it.
            if (nf != null) { Kx.Set(nf, "KT_OWNER", ((ACadSharp.CadObject)o).Handle); nfs.Add(nf); }
            i++;
        }
        // The hatches to delete are every hatch that points to these boundaries, including ones
        // that were not selected. Distinct removes a hatch found through more than one boundary.
        var olds = owners.SelectMany(o => m.RefsTo(o, "KT_OWNER")).OfType<ACadSharp.Entities.Hatch>().Distinct().ToList();
        c.Ed.Begin("Cập nhật hatch KT");
        try
        {
            c.Ed.Delete(olds.Cast<ACadSharp.Entities.Entity>().ToList());
            if (nfs.Count > 0) c.Ed.AddEntities(nfs, "Hatch mới");
            // Nguồn tường (KT_SOURCE) giữ mẫu/khoảng/góc hatch: cập nhật nguồn
            // để hatch mới khớp với nguồn.
            var wallSrcs = owners.Select(o => KtDoors.SourceOf(c.Doc, o)).Where(s => s != null).Distinct().ToList();
            if (wallSrcs.Count > 0)
                c.Ed.EditProps(wallSrcs, s =>
                {
                    // Writes the new material (as short), gap and angle into KT_SOURCE, so walls
                    // redrawn later use the same pattern.
                    Kx.Set(s, "KT_SOURCE", (short)cnhtMat, cnhtGap, cnhtAng);
                }, "Mẫu hatch nguồn tường");
        }
        finally { c.Ed.End(); }
        c.Note("Đã tạo lại hatch cho " + owners.Count + " biên (" + KtPatterns.Label(cnhtMat) + ").");
    }
    // ---- Khớp đối tượng nguồn mặt bằng chép ----
    /// <summary>Điểm đại diện đối tượng: insert → tọa độ chèn; biên/polyline → tâm box.</summary>
    private static double[]? EntPoint(ACadSharp.Entities.Entity e)
    {
        // Returns the insertion point for a block reference, otherwise the centre of KtModel.Box.
        // Returns null when there is no box.
        if (e is ACadSharp.Entities.Insert ins) return new[] { ins.InsertPoint.X, ins.InsertPoint.Y };
        var b = KtModel.Box(e);
        return b == null ? null : new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 };
    }
    /// <summary>
    /// True when the entity's representative point lies inside the box widened by 1000 drawing
    /// units on every side. A null box or a missing point gives false.
    /// </summary>
    private static bool OnSource(ACadSharp.Entities.Entity e, double[]? box)
        => box != null && EntPoint(e) is { } p && p[0] >= box[0] - 1000 && p[0] <= box[2] + 1000
           && p[1] >= box[1] - 1000 && p[1] <= box[3] + 1000;
    /// <summary>Tìm dời (ox,oy) khớp NHIỀU NHẤT đối tượng far↔near cùng kiểu cùng
    /// vị trí trong sai số 1 đv vẽ — toán học thuần (testable). null = không khớp nổi.</summary>
    private static double[]? CopyOffset(System.Collections.Generic.List<ACadSharp.Entities.Entity> far,
                                        System.Collections.Generic.List<ACadSharp.Entities.Entity> near)
    {
        // Two entities are treated as the same kind when they are inserts of the same block name,
        // using the dynamic block definition when there is one. Every non-insert has kind "", so
        // all non-inserts match each other.
        string kind(ACadSharp.Entities.Entity e) => e switch
        {
            ACadSharp.Entities.Insert ins => ins.Block == null ? "" : (DynBlock.Definition(ins)?.Name ?? ins.Block.Name),
            _ => "",
        };
        double[]? best = null; int bestC = -1;
        // Each same-kind pair (f, n) proposes the offset pf − pn, which is then scored against all
        // entities. The cost grows with far² × near².
        foreach (var f in far) foreach (var n in near)
        {
            if (kind(f) != kind(n)) continue;
            var pf = EntPoint(f); var pn = EntPoint(n);
            if (pf == null || pn == null) continue;
            // Example: far doors at (10000,0) and (10500,0) with near doors at (0,0) and (500,0).
            // The pair gives (10000,0), and both far doors then land on near doors, so the count
            // is 2.
            double ox = pf[0] - pn[0], oy = pf[1] - pn[1];
            int c = 0;
            foreach (var x in far) { var px = EntPoint(x); if (px != null
                && near.Any(y => { var py = EntPoint(y); return py != null
                    && System.Math.Sqrt((px[0] - ox - py[0]) * (px[0] - ox - py[0])
                                        + (px[1] - oy - py[1]) * (px[1] - oy - py[1])) < 1.0; })) c++; }
            // Only a strictly higher count replaces the best, so on a tie the first pair found
            // wins. The result is null only when no pair has matching kinds and points.
            if (c > bestC) { bestC = c; best = new[] { ox, oy }; }
        }
        return best;
    }
    /// <summary>Tách nguồn tường riêng cho các mặt bằng chép đang dùng chung nguồn.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtAdoptCopies(ScriptCtx c)
    {
        // res[0] is the number of copies given their own source; res[1] is how many of those had
        // their walls and hatches rebuilt.
        var res = AdoptCopiesRun(c.Ed);
        int n = res[0], wn = res[1];
        c.Note("Mặt bằng chép: đã tách nguồn tường riêng cho " + n + " bản chép"
               + (wn > 0 ? ", dựng lại tường + hatch cho " + wn + " bản chép đã mất tường" : "")
               + (n == 0 ? " (không có bản chép nào dùng chung nguồn tường)." : "."));
        yield break;
    }

    /// <summary>Lõi tách nguồn — trả {số bản chép, số bản chép dựng lại tường}.</summary>
    internal static int[] AdoptCopiesRun(CadEditor ed)
    {
        // Works on the editor directly, so it can run without a script context. It returns
        // {copies, copies whose walls were rebuilt}.
        var doc = ed.Doc;
        int n = 0, wn = 0;
        ed.Begin("Tách nguồn mặt bằng chép");
        try
        {
            // ToList takes a snapshot first, because copying sources inside the loop adds entities
            // to doc.Entities.
            foreach (var src in doc.Entities.Where(KtModel.IsSource).ToList())
            {
                double[]? box = KtModel.Box(src);
                if (box == null) continue;            // nguồn không có box không khớp
                // The model is rebuilt for each source, since earlier copies and handle changes
                // have altered the references.
                var m = KtModel.Build(doc);
                // far holds every door insert hosted on this source, and farW holds its Region or
                // LwPolyline walls.
                var far = m.RefsTo(src, "KT_HOST").OfType<ACadSharp.Entities.Insert>().Cast<ACadSharp.Entities.Entity>().ToList();
                var farW = m.RefsTo(src, "KT_HOSTW")
                            .Where(e => e is ACadSharp.Entities.Region || e is ACadSharp.Entities.LwPolyline).ToList();
                // Doors within the source box (plus the 1000 margin) are the originals. They serve
                // as the reference pattern for CopyOffset and are never moved to a copy.
                var nearC = far.Where(e => OnSource(e, box)).ToList();
                // Cửa tại chỗ KHÔNG TÁCH.
                var farC = far.Where(e => !OnSource(e, box)).ToList();
                var farWo = farW.Where(e => !OnSource(e, box)).ToList();
                int guard = 0;
                // Each pass takes one copy out of the remaining far doors and walls. The guard
                // caps this at 50 passes per source.
                while ((farC.Count > 0 || farWo.Count > 0) && guard++ < 50)
                {
                    // dời theo tường bản chép mồ côi, không có thì khớp cửa theo nguồn
                    double[]? delta;
                    if (farWo.Count > 0)
                    {
                        var t = KtModel.Box(farWo[0])!;
                        // The offset is the centre of the first orphaned wall minus the centre of
                        // the source box. It is used when any far wall remains.
                        delta = new[] { (t[0] + t[2]) / 2 - (box[0] + box[2]) / 2, (t[1] + t[3]) / 2 - (box[1] + box[3]) / 2 };
                    }
                    else delta = CopyOffset(farC, nearC);
                    if (delta == null) break;
                    // The source box shifted by delta. Far doors and walls that fall inside it
                    // belong to this copy.
                    var b0 = new[] { box[0] + delta[0], box[1] + delta[1], box[2] + delta[0], box[3] + delta[1] };
                    var mC = farC.Where(e => OnSource(e, b0)).ToList();
                    var mW = farWo.Where(e => OnSource(e, b0)).ToList();
                    // Không khớp gì: bỏ phần tử đầu để vòng lặp luôn tiến.
                    if (mC.Count == 0 && mW.Count == 0) { if (farC.Count > 0) farC.RemoveAt(0); if (farWo.Count > 0) farWo.RemoveAt(0); continue; }
                    // Copies the source entity by delta. The copy becomes the new source for the
                    // matched doors and walls.
                    var cp = ed.Copy(new[] { src }, delta[0], delta[1]).FirstOrDefault();
                    if (cp == null) break;             // chặn an toàn (test không có editor thật)
                    // Phải đặt TRƯỚC mọi edit cửa/tường: mỗi EditEntity rebuild
                    // quét toàn model; nếu cửa đã trỏ nguồn chép còn invisible,
                    // rebuild lần trước sẽ vẽ thêm bản thứ hai dưới tầng khóa.
                    if (!cp.IsInvisible)
                        ed.EditProps(new[] { cp }, x => x.IsInvisible = true, "Ẩn nguồn bản chép");
                    // n counts every copy made, whether or not walls were found for it.
                    n++;
                    if (mC.Count > 0)
                        ed.EditProps(mC, e => Kx.Set(e, "KT_HOST", ((ACadSharp.CadObject)cp).Handle), "Cửa trỏ nguồn bản chép");
                    if (mW.Count > 0)
                        ed.EditProps(mW, e => Kx.Set(e, "KT_HOSTW", ((ACadSharp.CadObject)cp).Handle), "Tường trỏ nguồn bản chép");
                    // With no wall of its own at this offset, the copy's hosted geometry is
                    // rebuilt from its handle and counted in wn.
                    if (mW.Count == 0) { KtEdit.RebuildHosts(ed, new[] { ((ACadSharp.CadObject)cp).Handle }); wn++; }
                    // Removes the entities handled in this pass, so the next pass only sees
                    // entities not yet assigned.
                    farC = farC.Except(mC).ToList();
                    farWo = farWo.Except(mW).ToList();
                }
            }
        }
        finally { ed.End(); }
        return new[] { n, wn };
    }
    // ---- Nét / lớp KT — nhóm nét KT-04-1/2/3 --------------------------

    /// <summary>Cập nhật net/lop (CNNET) — chọn nhóm nét cho các lớp KT.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtRefreshNets(ScriptCtx c)
    {
        // Three picks: line group (defaulting to index 3, the five-step set), whether objects on
        // KT layers are reset to ByLayer, and whether LTSCALE is set to 1. A null result means the
        // form was cancelled.
        var fv = SimpleForm.Ask("Cập nhật nét / lớp KT (CNNET)", "cnnet", new[] {
            SimpleForm.Field.Pick("netgroup", "Nhóm nét (mảnh / đậm / rất đậm)", 3,
                "0.13 / 0.25 / 0.50 mm", "0.18 / 0.35 / 0.70 mm", "0.25 / 0.50 / 1.00 mm",
                "Chuẩn HSKT 5 bậc: 0.40 / 0.20 / 0.13 / 0.09 / 0.05 mm"),
            SimpleForm.Field.Pick("objects", "Đối tượng trên lớp KT", 0, "Đưa về ByLayer", "Giữ nguyên"),
            SimpleForm.Field.Pick("netscale", "LTSCALE = 1 (tỉ lệ nét theo đối tượng)", 0, "Có", "Không") }, null, "Cập nhật");
        if (fv == null) yield break;
        // The group index is clamped to 0–3, the four listed options, before it is stored or used.
        int g = System.Math.Max(0, System.Math.Min(3, fv.I("netgroup")));
        var trio = KtNets(g);
        // Index 0 of each pick is the "yes" answer, as in "Có" and "Đưa về ByLayer".
        bool scale = fv.I("netscale") == 0;
        c.Ed.Begin("Cập nhật nét / lớp KT");
        int[] res;
        try
        {
            // The chosen group is saved in the root record VNM_NHOMNET, inside the same edit group
            // as the layer changes.
            KtPutRootRecord(c.Ed, "VNM_NHOMNET", 90, g, "Nhóm nét");
            res = KtNetSync(c, g, true, fv.I("objects") == 0);
            // LTSCALE is written only when the current value differs from 1 by more than 1e-12,
            // which avoids an edit that changes nothing.
            if (scale && System.Math.Abs(c.Doc.Header.LineTypeScale - 1.0) > 1e-12) c.C.SetLtScale(1.0);
        }
        finally { c.Ed.End(); }
        // res[0] is the number of layers written, res[1] the objects moved to ByLayer, and res[2]
        // those skipped on locked layers. trio[0] and trio[1] are shown divided by 100, as mm.
        c.Note("Đã ghi " + res[0] + " lớp KT (KT-TRUC KT-04-" + trio[0] + " / "
               + (trio[0] / 100d).ToString("0.00", KCI) + " mm, KT-TUONG "
               + (trio[1] / 100d).ToString("0.00", KCI) + " mm)"
               + (scale ? ", LTSCALE = 1" : "")
               + "; đối tượng đổi ByLayer: " + res[1]
               + "; bỏ qua (lớp khóa): " + res[2] + ".");
    }

    // ---- Kiểu tường nhiều lớp ------------------------------------------------

    private static void RegKtWallType()
    {
                // Registers the three wall-type commands with their display titles and their alias
                // lists.
                Reg("KIEUTUONG", "KIỂU TƯỜNG NHIỀU LỚP", "KIEUTUONG WALLTYPE", c => KtWallTypeCmd(c));
                Reg("DOIKIEUTUONG", "ĐỔI KIỂU ĐOẠN TƯỜNG", "DOIKIEUTUONG DKTUONG", c => KtWallTypeSetCmd(c));
                Reg("KEODAITUONG", "KÉO DÀI TƯỜNG TỚI MẶT TƯỜNG", "KEODAITUONG KDT WALLEXTEND", c => KtWallExtendCmd(c));
    }
    /// <summary>Kéo dài (lệnh KEODAITUONG): bấm gần đầu tường cần kéo rồi bấm
    /// tường đích.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtWallExtendCmd(ScriptCtx c)
    {
        // A wall here is a KT wall or any entity owned through KT_OWNER or KT_FINISH_OWNER, so
        // hatches and finish layers can be clicked too.
        System.Func<ACadSharp.Entities.Entity, bool> isW = e => KtModel.IsWall(e)
            || Kx.Has(e, "KT_OWNER") || Kx.Has(e, "KT_FINISH_OWNER");
        int done = 0; string? last = null;
        while (true)
        {
            yield return c.Point("KÉO DÀI TƯỜNG: bấm GẦN ĐẦU tường cần kéo (Enter = xong)");
            if (c.R.None) break;
            // A keyword reply restarts the prompt; Enter with nothing ends the command.
            if (c.R.Key != null) continue;
            double px = c.R.X, py = c.R.Y;
            // Looks for the wall within 300 units of the click. The click point is kept because
            // Extend uses it to choose which end to lengthen.
            var wall = KtDoors.WallAt(c.Doc, c.Doc.Entities.Where(isW).ToList(), px, py, 300);
            if (wall == null) { c.Note("Không thấy tường KT tại điểm bấm."); continue; }
            yield return c.Point("bấm tường ĐÍCH (đầu tường kéo tới mặt tường này)");
            if (c.R.None) break;
            if (c.R.Key != null) continue;
            var target = KtDoors.WallAt(c.Doc, c.Doc.Entities.Where(isW).ToList(), c.R.X, c.R.Y, 300);
            if (target == null) { c.Note("Không thấy tường KT đích tại điểm bấm."); continue; }
            // Extend returns an error text, or null on success, with verb describing what it did.
            var err = KtWallExtend.Extend(c.Ed, wall, px, py, target, out string? verb);
            if (err != null) { c.Note("Chưa kéo: " + err); continue; }
            last = verb ?? "Đã kéo";
            // A result saying the end already touched ("đã chạm") is shown but not counted as
            // extended.
            if (verb == null || !verb.Contains("đã chạm")) done++;
            c.Note(last + " — bấm tiếp, Enter = xong.");
        }
        // The summary uses the last verb. When nothing was counted, only the last message is
        // repeated.
        if (done > 0) c.Note("Đã kéo " + done + " đầu tường (" + last + ").");
        else if (last != null) c.Note(last);
    }

    private static string WallTypeList(ACadSharp.CadDocument doc)
    {
        // Lists the types numbered from 1, marking the current one with a star (matched ignoring
        // case), followed by its description and spec string.
        var all = KtWallTypes.All(doc);
        var cur = KtWallTypes.Current;
        return string.Join("\n", all.Select((t, i) =>
            (string.Equals(t.Name, cur, System.StringComparison.OrdinalIgnoreCase) ? "★ " : "  ")
            + (i + 1) + ". " + t.Name + " — " + t.Describe() + "   [" + t.Spec + "]"));
    }

    /// <summary>KIỂU TƯỜNG (KIEUTUONG / WALLTYPE): quản lý catalog + hiện hành —
    /// lệnh thuần, không vẽ. TU vẽ tường theo kiểu hiện hành.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtWallTypeCmd(ScriptCtx c)
    {
        // When a dialog hook is installed, the whole command runs in it, and any non-empty text it
        // returns is shown.
        if (KtWallTypes.UseDialog)
        {
            var r = KtWallTypes.DialogHook!(c.Ed, false);
            if (!string.IsNullOrEmpty(r)) c.Note(r);
            yield break;
        }
        while (true)
        {
            // Current is read again on each pass, so changes made with H or M show up in the next
            // prompt.
            var cur = KtWallTypes.Current;
            yield return c.Key("KIỂU TƯỜNG (hiện hành: " + (cur.Length > 0 ? cur : "tự do")
                + ") [? danh sách / H đặt hiện hành / M tạo hoặc sửa / R đổi tên / X xóa] (Enter = xong)",
                "? H M R X");
            if (c.R.None) break;
            if (c.R.Is("?"))
            {
                c.Report("Kiểu tường", WallTypeList(c.Doc));
                // The same list goes to the report and, joined on one line, to the note line.
                c.Note(WallTypeList(c.Doc).Replace("\n", " · "));
            }
            else if (c.R.Is("H"))
            {
                yield return c.Text("tên hoặc số thứ tự kiểu (rỗng = tự do theo D / V / M của TU)", cur);
                // Cancelling or giving a blank answer clears the current type, so TU falls back to
                // its own D / V / M options.
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) { KtWallTypes.Current = ""; c.Note("TU vẽ theo tùy chọn D / V / M (không kiểu)."); }
                else
                {
                    var t = KtWallTypes.Find(c.Doc, c.R.Text);
                    if (t == null) c.Note("Không có kiểu \"" + c.R.Text + "\"");
                    else { KtWallTypes.Current = t.Name; c.Note("Kiểu tường hiện hành: " + t.Name + " — " + t.Describe()); }
                }
            }
            else if (c.R.Is("M"))
            {
                yield return c.Text("tên kiểu (có rồi thì sửa)", cur.Length > 0 ? cur : "Tường mới");
                if (c.R.None) continue;
                if (string.IsNullOrWhiteSpace(c.R.Text)) continue;
                var name = c.R.Text.Trim();
                // An existing type with this name is loaded, so its spec becomes the default text
                // and the save counts as an edit.
                var old = KtWallTypes.Get(c.Doc, name);
                yield return c.Text("các lớp từ TRÁI sang PHẢI chiều vẽ, lõi có * (vật liệu lõi "
                    + string.Join(" ", KtWallTypes.CoreCodes) + "; hoàn thiện " + string.Join(" ", KtWallTypes.FinCodes) + ")",
                    old != null ? old.Spec : "VUA:15|GACH:220*|VUA:15", true);
                if (c.R.None) continue;
                // Parse returns null and fills perr when the spec is invalid, and nothing is
                // stored.
                var t = WallType.Parse(name, c.R.Text, out var perr);
                if (t == null) { c.Note("Chưa lưu: " + perr); continue; }
                var werr = KtWallTypes.Put(c.Ed, t);
                if (werr != null) { c.Note(werr); continue; }
                var skipped = new System.Collections.Generic.List<string>();
                // Walls that already exist are updated only when an existing type was edited.
                // Failures go into skipped, and at most three are shown.
                int upd = old != null ? KtWallTypes.UpdateInstances(c.Ed, t, skipped) : 0;
                c.Note("Đã lưu kiểu \"" + t.Name + "\" — " + t.Describe()
                    + (upd > 0 ? "; cập nhật " + upd + " tường" : "")
                    + (skipped.Count > 0 ? "; lỗi: " + string.Join("; ", skipped.Take(3)) : ""));
            }
            else if (c.R.Is("R"))
            {
                yield return c.Text("kiểu cần đổi tên (tên hoặc số)", cur);
                if (c.R.None) continue;
                var old = KtWallTypes.Find(c.Doc, c.R.Text);
                if (old == null) { c.Note("Không có kiểu \"" + c.R.Text + "\""); continue; }
                yield return c.Text("tên mới", old.Name);
                if (c.R.None) continue;
                // Rename returns an error text or null. The note shows the new name with
                // surrounding whitespace trimmed.
                var rerr = KtWallTypes.Rename(c.Ed, old.Name, c.R.Text);
                c.Note(rerr ?? "Đã đổi tên kiểu thành \"" + c.R.Text.Trim() + "\"");
            }
            else if (c.R.Is("X"))
            {
                yield return c.Text("kiểu cần xóa (tên hoặc số)");
                if (c.R.None) continue;
                var t = KtWallTypes.Find(c.Doc, c.R.Text);
                if (t == null) { c.Note("Không có kiểu \"" + c.R.Text + "\""); continue; }
                var xerr = KtWallTypes.Remove(c.Ed, t.Name);
                // Removing a type leaves the walls that used it with their current shape.
                c.Note(xerr ?? "Đã xóa kiểu \"" + t.Name + "\" (tường đang dùng giữ nguyên hình).");
            }
        }
    }

    /// <summary>ĐỔI KIỂU TƯỜNG: áp một kiểu vào đoạn tường đã vẽ.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtWallTypeSetCmd(ScriptCtx c)
    {
        WallType? t = null;
        if (KtWallTypes.UseDialog)
        {
            // The dialog returns a type name, or null when cancelled. A name that Get does not
            // know leaves t null, and the command ends.
            var r = KtWallTypes.DialogHook!(c.Ed, true);
            if (r == null) yield break;
            t = KtWallTypes.Get(c.Doc, r);
        }
        else
        while (true)
        {
            if (t == null)
            {
                yield return c.Text("kiểu mới cho đoạn tường (tên hoặc số; ? = danh sách)", KtWallTypes.Current);
                if (c.R.None) yield break;
                // "?" shows the list and asks again; any unknown name also asks again.
                if (c.R.Text.Trim() == "?") { c.Note(WallTypeList(c.Doc).Replace("\n", " · ")); continue; }
                t = KtWallTypes.Find(c.Doc, c.R.Text);
                if (t == null) { c.Note("Không có kiểu \"" + c.R.Text + "\""); continue; }
                break;
            }
            break;
        }
        if (t == null) yield break;
        int done = 0;
        while (true)
        {
            // The prompt repeats the chosen type and its total thickness, so each click applies
            // the same type.
            yield return c.Point("ĐỔI KIỂU TƯỜNG → \"" + t.Name + "\" (" + KtWallTypes.Fm(t.Total) + " mm): bấm vào đoạn tường (Enter = xong)");
            if (c.R.None) break;
            if (c.R.Key != null) continue;
            double px = c.R.X, py = c.R.Y;
            // Uses the same wall test as KEODAITUONG, within 300 units of the click.
            var f = KtDoors.WallAt(c.Doc, c.Doc.Entities.Where(e => KtModel.IsWall(e) || Kx.Has(e, "KT_OWNER") || Kx.Has(e, "KT_FINISH_OWNER")).ToList(), px, py, 300);
            if (f == null) { c.Note("Không thấy tường KT tại điểm bấm."); continue; }
            // Changes only the segment at the clicked point. An error text means that segment was
            // left as it was.
            var serr = KtWallTypes.SetTypeAt(c.Ed, f, t, px, py);
            if (serr != null) { c.Note("Chưa đổi: " + serr); continue; }
            done++;
            c.Note("Đã đổi đoạn tường sang \"" + t.Name + "\" — bấm tiếp, Enter = xong.");
        }
        if (done > 0) c.Note("Đã đổi kiểu " + done + " đoạn tường sang \"" + t.Name + "\".");
    }

}
