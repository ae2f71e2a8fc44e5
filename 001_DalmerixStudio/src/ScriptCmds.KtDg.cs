/*
 * Implements the architectural quantity commands: refreshing and auto-dimensioning extracted
 * detail views, building the quantity breakdown, exporting architectural quantities to Excel,
 * linking drawing titles to plan regions, and assigning or labelling component IDs. Each command
 * is an iterator of Ask prompts. It yields a request (key, selection, point or number), and when
 * it resumes it reads the answer from c.R, so the code after each yield relies on c.R holding that
 * prompt's answer. Drawing changes are wrapped in c.Ed.Begin/End inside try/finally, or go through
 * EditProps, Redefine or AddEntities. DGKL, KLKT and KLKTCN all export through KtXlsxSave, which
 * stores the workbook path in project settings so that a later KLKTCN run can write into the same
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ACadSharp;
using ACadSharp.Entities;
using Dalmerix;
using CSMath;

namespace Dalmerix.Studio {
    /// <summary>
    /// Các lệnh khối lượng kiến trúc: hình chi tiết (TCT), diễn giải / xuất Excel khối lượng,
    /// liên kết tên bản vẽ và ID cấu kiện. Đăng ký vào ScriptCmds.All.
    /// </summary>
    public static partial class ScriptCmds {

        #region VNM Kien Truc Core

        /// <summary>
        /// Asks whether to refresh the selected detail views or all of them. For each detail it
        /// collects the objects again from the source region stored with it and rebuilds the block
        /// content at the detail's factor K. A detail with no stored source, or whose source region
        /// now holds no objects, is skipped and listed in the final note.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Ask> KtDetailUpdate(ScriptCtx c) {
            yield return c.Key("cập nhật hình trích [C = chọn / T = tất cả]", "C T", "C");
            // No answer to the key prompt ends the command before anything is changed.
            if (c.R.None) { yield break; }
            List<DetailData> secs;
            // T scans every entity in the document. DetailOf returns null for anything that is not
            // a detail view, and those nulls are filtered out.
            if (c.R.Is("T")) { secs = c.Doc.Entities.Select(DetailOf).Where(d => d != null).ToList(); }
            else {
                yield return c.Select("chọn các HÌNH chi tiết cần cập nhật rồi Enter");
                // A null selection is treated as empty, so the count check below reports that no
                // detail was found.
                secs = (c.R.Sel ?? new List<Entity>()).Select(DetailOf).Where(d => d != null).ToList();
            }
            if (secs.Count == 0) { c.Note("Không có hình chi tiết (TCT) nào."); yield break; }
            int n = 0; var skip = new List<string>();
            foreach (var d in secs) {
                if (d.Src == null) { skip.Add(d.Name + ": không có vùng nguồn lưu kèm (trích bằng bản cũ) — trích lại bằng TCT"); continue; }
                var items = DetailItems(c, d.Src);
                if (items.Count == 0) { skip.Add(d.Name + ": vùng nguồn không còn đối tượng nào (mặt bằng đã bị dời chỗ?)"); continue; }
                // tính mới theo gốc neo hiện tại, rồi THAY nội dung hình trích — DIM và ghi chú bên trên giữ nguyên
                c.Ed.Redefine(d.Ins.Block, DetailClones(c.Ed, items, d.K), "Cập nhật hình trích " + d.Name);
                n++;
            }
            // The note reports refreshed against found, e.g. "3 / 4", and joins the skip reasons
            // with semicolons.
            c.Note("Đã cập nhật " + n + " / " + secs.Count + " hình trích. DIM và ghi chú trên chi tiết được giữ nguyên."
                + (skip.Count > 0 ? " Bỏ qua: " + string.Join("; ", skip) : ""));
        }

        /// <summary>
        /// One selection drives two jobs. Selected dimensions that lie inside a detail frame get
        /// their measurement factor set to 1/K, so they show true size. Each selected detail view
        /// is auto-dimensioned from its source detail.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Ask> KtDetailDims(ScriptCtx c) {
            yield return c.Select("chọn HÌNH chi tiết (TCT) để DIM tự động, và / hoặc các DIM đã vẽ trên hình chi tiết (sửa số đo cho đúng thật) rồi Enter");
            var sel = c.R.Sel ?? new List<Entity>();
            var dims = sel.OfType<Dimension>().ToList();
            var secs = sel.Select(DetailOf).Where(d => d != null).ToList();
            if (dims.Count == 0 && secs.Count == 0) { c.Note("Không chọn được hình chi tiết (TCT) / DIM nào."); yield break; }
            var msgs = new List<string>();
            if (dims.Count > 0) {                                // sửa số đo DIM trong hình chi tiết cho đúng thật
                var all = c.Doc.Entities.Select(DetailOf).Where(d => d != null && d.Frame != null).ToList();
                // A frame is [minX, minY, maxX, maxY] with a 1e-6 tolerance. With frame
                // {0,0,100,50}, the point (100.0000005, 20) still counts as inside.
                bool inF(XYZ p, double[] f) => p.X >= f[0] - 1e-6 && p.X <= f[2] + 1e-6 && p.Y >= f[1] - 1e-6 && p.Y <= f[3] + 1e-6;
                var setv = new Dictionary<Dimension, double>();
                foreach (var d in dims) {
                    if (d is DimensionAligned al) {
                        // Only aligned dimensions are handled, and both definition points must lie
                        // in the same frame. When frames overlap, the last matching detail in
                        // document order wins.
                        var host = all.LastOrDefault(f => inF(al.FirstPoint, f.Frame) && inF(al.SecondPoint, f.Frame));
                        // Example: a detail with K = 0.2 gives 1 / 0.2 = 5, so a drawn length of
                        // 20 measures as 100.
                        if (host != null) setv[d] = 1.0 / host.K;
                    }
                }
                // The lock check covers only the dimensions that found a host. If any of them is
                // on a locked layer, none of them is edited.
                if (setv.Keys.Any(KtLocked)) { c.Note("Có DIM trên lớp khóa. Chưa sửa DIM nào."); yield break; }
                // All hosted dimensions are edited in one undo step, and dn is the count returned.
                // When nothing found a host, EditProps is not called and dn is 0.
                int dn = setv.Count == 0 ? 0 : c.Ed.EditProps(setv.Keys.Cast<Entity>().ToList(), e => {
                    var d = (Dimension)e;
                    DimSetOverrides(d, new Dictionary<int, object> { { 144, setv[d] } });
                    // The geometry is regenerated only where DimGen allows it. Otherwise only the
                    // override value changes.
                    if (DimGen.CanRebuild(d)) { DimGen.Rebuild(d); }
                }, "DIM hình chi tiết");
                // Non-aligned dimensions never receive a value, so they also count toward the
                // shortfall reported here.
                msgs.Add("Đã đặt hệ số đo cho " + dn + " / " + dims.Count + " DIM."
                    + (dn < dims.Count ? " DIM còn lại không nằm trọn trong hình trích nào." : ""));
            }
            foreach (var d in secs) {                            // DIM tự động trên hình trích từ chi tiết gốc
                var made = new List<Dimension>(); var notes = new List<string>();
                // DetailAutoDim is itself a prompt iterator. Its prompts are passed through, and
                // it fills made with new dimensions and notes with messages.
                foreach (var s in DetailAutoDim(c, d, made, notes)) { yield return s; }
                // A cancelled inner prompt ends the whole command, and the combined summary note
                // is not shown.
                if (c.R.None) { yield break; }
                // KtDims.Add returns a message or null. A non-null message is kept with that
                // detail's notes.
                if (made.Count > 0) { string r = KtDims.Add(c.Ed, made, "DIM chi tiết " + d.Name); if (r != null) { notes.Add(r); } }
                msgs.Add("Đã DIM " + made.Count + " kích thước cho chi tiết " + d.Name + "."
                    + (notes.Count > 0 ? " " + string.Join(" ", notes.Distinct()) : ""));
            }
            c.Note(string.Join(" ", msgs));
        }

        /// <summary>
        /// Maps each command name to its handler. KLKT and KLKTCN share KlktWork and differ only by
        /// the update flag.
        /// </summary>
        private static void RegKtDg() {
            Reg("DGKL", "BẢNG DIỄN GIẢI KHỐI LƯỢNG", "DGKL", DgWork);
            Reg("KLKT", "KHỐI LƯỢNG KIẾN TRÚC → EXCEL", "KLKT", c => KlktWork(c, false));
            Reg("KLKTCN", "CẬP NHẬT EXCEL KHỐI LƯỢNG", "KLKTCN", c => KlktWork(c, true));
            Reg("LKBV", "LIÊN KẾT TÊN BẢN VẼ", "LKBV", BvWork);
            Reg("GANID", "GẮN ID CẤU KIỆN", "GANID", IdAssign);
            Reg("IDNHAN", "BẬT / TẮT NHÃN ID", "IDNHAN", IdLabels);
            Reg("TIMID", "TÌM CẤU KIỆN THEO ID", "TIMID", IdFind);
            Reg("DSID", "DANH SÁCH ID → EXCEL", "DSID", IdList);
        }

        /// <summary>
        /// Shows one note per wall error, keyed by the wall's identifier.
        /// </summary>
        private static void DgErrs(ScriptCtx c, KtDg.Data d) { foreach (var er in d.Errs) { c.Note("Lỗi tường " + er.Key + ": " + er.Value); } }
        /// <summary>
        /// Shows one "still missing" note for each issue that KtKl.Audit returns for the context.
        /// </summary>
        private static void DgAudit(ScriptCtx c, KtKl.Ctx kc) { foreach (var iss in KtKl.Audit(kc)) { c.Note("CÒN THIẾU: " + KtKl.IssueLine(iss)); } }

        /// <summary>lưu danh mục khối lượng kiến trúc ra file .xlsx (cả Excel khi gõ KLKT; cập nhật nhanh vào sổ đã có khi gõ KLKTCN) → lưu path.</summary>
        private static string KtXlsxSave(ScriptCtx c, List<TorvoLia.KtXlsx.Item> items, string scope, string grp, bool update) {
            // A null return always means no file was written, whether because the item list was
            // empty, the user cancelled, or the write failed.
            if (items.Count == 0) { c.Note("Chưa có dữ liệu khối lượng kiến trúc để xuất."); return null; }
            var prj = KcCad.Open(c.Ed); string sheet = TorvoLia.Ctx.GS("name");
            string path = null;
            // Update mode reuses the stored workbook only if the setting is non-blank and the file
            // still exists. Otherwise it falls back to choosing a path, the same as a full export.
            if (update && prj.S.TryGetValue("xlFileKienTruc", out var last) && !string.IsNullOrWhiteSpace(last) && File.Exists(last)) {
                path = last;
                c.Note("Cập nhật khối lượng vào file đã có (ghi đè phần cũ): " + last);
            } else {
                if (update) { c.Note("Bản vẽ chưa xuất Excel khối lượng lần nào (hoặc file cũ không còn) — chọn file để lưu."); }
                // Without a UI the file goes to the default output folder. A sheet named "MB1"
                // becomes SafeFile("MB1") + "_KhoiLuongKienTruc.xlsx", and a blank sheet name uses
                // "BanVe".
                path = Dlg.HasUi ? KcExcelPath(c, prj, "KienTruc")
                    : Path.Combine(DefaultOutDir(), TorvoLia.Cmds.SafeFile(string.IsNullOrWhiteSpace(sheet) ? "BanVe" : sheet) + "_KhoiLuongKienTruc.xlsx");
            }
            if (path == null) { c.Note("Đã hủy xuất Excel."); return null; }
            // A full export reads the existing workbook at the target path and passes it to both
            // Build and Save. Update mode passes null.
            var old = update ? null : TorvoLia.XOld.Read(path);
            try {
                // The target folder is created if it is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                TorvoLia.Xlsx.Save(path, old, TorvoLia.KtXlsx.Build(items, scope, grp, sheet, old));
            } catch (Exception ex) { c.Note("Không ghi được file: " + ex.Message + ". File có đang mở trong Excel không?"); return null; }
            // The settings are saved only after a successful write, so a failed write keeps the
            // earlier stored path.
            prj.S["xlDir"] = Path.GetDirectoryName(path); prj.S["xlFileKienTruc"] = path; KcCad.Save(c.Ed, prj);
            c.Note("Đã xuất: " + path);
            // Opening the file afterwards is best effort, and any failure is ignored.
            if (Dlg.HasUi) { try { Dlg.Open(path); } catch { } }
            return path;
        }

        /// <summary>bảng diễn giải (DGKL) theo phạm vi: build, gán mã ID, xuất ra bảng vẽ / CSV / Excel.</summary>
        private static System.Collections.Generic.IEnumerable<Ask> DgWork(ScriptCtx c) {
            // The KlScopeAsk callback fills box, name and ok. If ok is false, no scope was chosen.
            // A null box takes the whole-drawing path with duplicate-plan detection.
            double[] box = null; string name = ""; bool ok = false;
            foreach (var q in KlScopeAsk(c, (b, n, k) => { box = b; name = n; ok = k; })) { yield return q; }
            if (!ok) { c.Note("Chưa chọn phạm vi."); yield break; }
            string title = KlTitle("BẢNG DIỄN GIẢI KHỐI LƯỢNG", name);
            // The edit group stays open across the door prompts yielded inside it. The finally
            // block closes it even if the iterator is abandoned at a prompt, because disposing an
            // iterator runs pending finally blocks.
            c.Ed.Begin("Diễn giải khối lượng DGKL");
            KtKl.Ctx kc; KtDg.Data data; List<KtDg.Row> rows;
            try {
                AdoptCopiesRun(c.Ed);   // phạm vi theo MẶT BẰNG: copy (bức tường 0) tự nhận bức gốc
                kc = new KtKl.Ctx(c.Doc) { Box = box };
                if (box == null) { kc.Dups = KtKl.DuplicatePlans(kc); string dn = KtKl.DupsNote(kc.Dups); if (dn != null) { c.Note(dn); } }
                foreach (var q in KlDoorsAsk(c, kc)) { yield return q; }     // hỏi khoét / lệch chỗ cửa nghi là dạng xếp sát mặt
                // The context is rebuilt after the door prompts so that the calculation reads the
                // drawing as it stands afterwards. The duplicate-plan list found earlier is
                // carried over.
                kc = new KtKl.Ctx(c.Doc) { Box = box, Dups = kc.Dups };
                try { data = KtDg.All(kc, c.Ed); }
                catch (KtQty.Fail fe) { c.Note(fe.Message); yield break; }   // mỗi loại nhà có bộ quy tắc riêng — không có thì không tính bừa
                rows = KtDg.Rows(data.Secs);
                if (rows.Count == 0) { c.Note("Chưa có dữ liệu: GCAO (tường, cửa), TSON, TNGOAI, LSAN, TRAN, OPLEN."); yield break; }
                DgErrs(c, data);
                // The tag text height is the drawing scale × 1.8, so scale 100 gives 180. PutTags
                // returns the number of tags placed.
                c.Note("Đã gán " + KtDg.PutTags(c.Ed, kc, data.Tags, KtDims.Scale(c.Doc) * 1.8) + " mã ID lên bản vẽ (layer KT-KL-ID, màu đỏ, không in).");
            } finally { c.Ed.End(); }
            // Only C and B pick the CSV and table branches. Any other answer, including none,
            // falls through to the Excel export.
            yield return c.Key("xuất bảng diễn giải ra [E = Excel / C = CSV / B = bảng trong bản vẽ]", "E C B", "E");
            if (c.R.Is("C")) {
                var path = Path.Combine(DefaultOutDir(), "Dien_giai_khoi_luong.csv");
                if (Dlg.HasUi) {
                    var fp = new FilePick { Filter = "CSV (*.csv)|*.csv", FileName = "Dien_giai_khoi_luong.csv", Title = TorvoLia.Brand.Title("Lưu CSV diễn giải khối lượng") };
                    // Cancelling the save dialog ends the command, and the audit notes are not
                    // shown.
                    if (!Dlg.PickSave(fp, null)) { yield break; }
                    path = fp.FileName;
                }
                try {
                    // Every field is quoted, inner quotes are doubled and null becomes empty, so
                    // a"b is written as "a""b".
                    string esc(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
                    var sb = new StringBuilder();
                    sb.AppendLine(string.Join(",", KtDg.Headers.Select(esc)));
                    foreach (var p in KtDg.Cells(rows)) { sb.AppendLine(string.Join(",", p.Select(esc))); }
                    // UTF8Encoding(true) writes a byte-order mark that identifies the file as
                    // UTF-8 to readers such as Excel.
                    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                    c.Note("Đã xuất " + path);
                } catch (Exception ex) { c.Note("Không mở được CSV để ghi. " + ex.Message); }
            } else if (c.R.Is("B")) {
                yield return c.Point("điểm đặt bảng diễn giải");
                if (!c.R.None) {
                    // The default table text height is the drawing scale × 2.5, so scale 100 gives
                    // 250.
                    double x = c.R.X, y = c.R.Y, h0 = KtDims.Scale(c.Doc) * 2.5;
                    yield return c.Number("chiều cao chữ bảng trong model mm", (double?)h0);
                    // A missing, zero or negative answer falls back to h0.
                    double hBan = (!c.R.None && c.R.Num > 0) ? c.R.Num : h0;
                    var t = KtTables.Make(c.Ed, title, KtDg.Headers, KtDg.Cells(rows), x, y, hBan, KtDg.Widths, "KT_DGTABLE");
                    c.Ed.AddEntities(new List<Entity> { t }, "Bảng diễn giải");
                }
            } else {
                // Each section's storey is turned into a label using the project's storey list.
                KtXlsxSave(c, KtDg.XlsxItems(data.Secs, s => KtDg.StoreyLabel(TorvoLia.Storeys.Get(KcCad.Load(c.Doc, null)), s.Storey)), name, "", false);
            }
            // The audit runs after every output choice except a cancelled CSV dialog.
            DgAudit(c, kc);
        }

        /// <summary>Khối lượng kiến trúc (KLKT) → file EXCEL.
        /// Có tên bản vẽ đã liên kết → tính theo các bản vẽ đó; không có → tính theo PHẠM VI như cũ.
        /// Trước đó: tự liên kết tên bản vẽ MỚI (có khung *KHUNG* quanh) và tạo ID cấu kiện on-the-fly.
        /// Xuất vào sổ cũ nếu cập nhật (KLKTCN) và bản vẽ ĐÃ xuất.</summary>
        private static System.Collections.Generic.IEnumerable<Ask> KlktWork(ScriptCtx c, bool update) {
            // The first edit group auto-links newly framed plan titles, assigns component IDs and
            // lists the links. If any drawing title is linked, KlBanve does the calculation and
            // the command ends. Otherwise it follows a scope flow like DGKL, places only wall tags
            // and always exports to Excel, reusing the stored workbook when update is true.
            KtKl.Ctx kc = new KtKl.Ctx(c.Doc);
            c.Ed.Begin("Khối lượng kiến trúc KLKT");
            List<KtDg.Link> all;
            try {
                int na = KtDg.AutolinkNew(c.Ed, kc);                    // mặt bằng có khung *KHUNG* MỚI VẼ thêm → tự liên kết
                if (na > 0) { c.Note("Tự liên kết " + na + " tên bản vẽ mới (LKBV → Xem để kiểm tra)."); }
                // idr[0] is the component count. The IDs are written in the same edit group as the
                // auto-linking.
                int[] idr = KtIds.Assign(c.Ed, KtIds.LabelsOn(c.Doc), KtIds.LabelHeight(c.Doc));   // ID on-the-fly trong CÙNG giao dịch
                c.Note("ID cấu kiện: " + idr[0] + " cấu kiện (TIMID để tìm, DSID danh sách).");
                all = KtDg.List(c.Doc);
            } finally { c.Ed.End(); }
            // Linked titles take priority, and the scope prompt is never shown in that case.
            if (all.Count > 0) { foreach (var q in KlBanve(c, all, update)) { yield return q; } yield break; }
            c.Note("Chưa có tên bản vẽ \"MẶT BẰNG …\" nào được liên kết (LKBV) - tính theo phạm vi như cũ.");
            double[] box = null; string name = ""; bool ok = false;
            foreach (var q in KlScopeAsk(c, (b, n, k) => { box = b; name = n; ok = k; })) { yield return q; }
            if (!ok) { c.Note("Chưa chọn phạm vi."); yield break; }
            c.Ed.Begin("Khối lượng kiến trúc KLKT");
            KtKl.Ctx kcc; KtDg.Data data;
            try {
                AdoptCopiesRun(c.Ed);   // phạm vi theo MẶT BẰNG: copy (bức tường 0) tự nhận bức gốc
                kcc = new KtKl.Ctx(c.Doc) { Box = box };
                if (box == null) { kcc.Dups = KtKl.DuplicatePlans(kcc); string dn0 = KtKl.DupsNote(kcc.Dups); if (dn0 != null) { c.Note(dn0); } }
                else { string dn = KtKl.ScopeDupNote(kcc, box); if (dn != null) { c.Note(dn); } }
                foreach (var q in KlDoorsAsk(c, kcc)) { yield return q; }
                kcc = new KtKl.Ctx(c.Doc) { Box = box, Dups = kcc.Dups };
                try { data = KtDg.All(kcc, c.Ed); }
                catch (KtQty.Fail fe) { c.Note(fe.Message); yield break; }   // không có bộ quy tắc cho nhà này — không tính bừa
                if (data.Secs.Count == 0) { c.Note("Chưa có dữ liệu: GCAO (tường, cửa), TSON, TNGOAI, LSAN, TRAN, OPLEN."); yield break; }
                DgErrs(c, data);
                // Only tags whose Half value is set are placed, and the note ties these to the
                // breakdown column in the workbook.
                c.Note("Đã gắn " + KtDg.PutTags(c.Ed, kcc, data.Tags.Where(t => t.Half.HasValue).ToList(), KtDims.Scale(c.Doc) * 1.8) + " mã ID tường lên bản vẽ (layer KT-KL-ID, không in) - khớp cột diễn giải trong Excel.");
            } finally { c.Ed.End(); }
            // The update flag lets KLKTCN write into the previously exported workbook.
            KtXlsxSave(c, KtDg.XlsxItems(data.Secs, s => KtDg.StoreyLabel(TorvoLia.Storeys.Get(KcCad.Load(c.Doc, null)), s.Storey)), name, "", update);
            DgAudit(c, kcc);
        }

        /// <summary>lệnh LKBV (liên kết tên bản vẽ): bấm chữ tên bản vẽ — nằm trong khung bản vẽ
        /// (<c>*KHUNG*</c> quanh hình) thì liên kết luôn theo khung đó, không thì bấm <b>hai góc vùng mặt bằng</b>
        /// (Enter = mặt bằng tường gần tên); <c>T</c> tự động, <c>X</c> xem danh sách, <c>B</c> bỏ liên kết.</summary>
        private static System.Collections.Generic.IEnumerable<Ask> BvWork(ScriptCtx c) {
            // Loops over title picks. The first prompt offers T, X and B with T as the default.
            // Once a title has been linked, the prompt changes and the keywords are dropped.
            bool picked = false;
            while (true) {
                // The check accepts MText, or text that is not an attribute, and anything else is
                // rejected with the message.
                yield return c.Pick(picked ? "chọn tên bản vẽ tiếp theo (Enter: xong)" : "chọn TÊN bản vẽ (chữ \"MẶT BẰNG …\") [T = tự động / X = xem / B = bỏ liên kết]",
                    e => e is MText || e is TextEntity && !(e is AttributeBase) ? null : "Đối tượng chọn không phải chữ (TEXT / MTEXT).", picked ? null : "T X B", picked ? null : "T");
                // T, or Enter on the first prompt, runs auto-linking. After a pick, Enter instead
                // reaches the exit check below.
                if (c.R.Is("T") || (c.R.None && c.R.Ent == null && !picked)) {
                    c.Ed.Begin("Liên kết tên bản vẽ"); int n; try { n = KtDg.Auto(c.Ed, new KtKl.Ctx(c.Doc)); } finally { c.Ed.End(); }
                    var all = KtDg.List(c.Doc);
                    c.Report("LIÊN KẾT TÊN BẢN VẼ", string.Join("\n", all.Select(KtDg.Report)));
                    c.Note("Đã liên kết " + n + " bản vẽ (theo khung *KHUNG*, hoặc theo mặt bằng tường gần tên).");
                    // Counts titles that carry no VNM_BANVE data, i.e. titles still unlinked after
                    // auto-linking.
                    int nx = KtDg.Titles(c.Doc).Count(x => !Kx.Has(x, "VNM_BANVE"));
                    if (nx > 0) { c.Note(nx + " tên \"MẶT BẰNG …\" chưa liên kết (tên không nói rõ công việc, hoặc không có khung / mặt bằng tường gần): gọi LKBV, bấm vào tên đó rồi bấm hai góc vùng."); }
                    yield break;
                }
                if (c.R.Is("X")) {
                    var all = KtDg.List(c.Doc);
                    // The listed title entities are also selected in the drawing.
                    if (all.Count == 0) { c.Note("Chưa có bản vẽ nào được liên kết."); }
                    else { c.Report("BẢN VẼ ĐÃ LIÊN KẾT", string.Join("\n", all.Select(KtDg.Report))); c.Note(all.Count + " bản vẽ đã liên kết (xem báo cáo)."); c.SetSelection(all.Select(l => l.E)); }
                    yield break;
                }
                if (c.R.Is("B")) {
                    yield return c.Pick("chọn tên bản vẽ cần bỏ liên kết", e => e is MText || e is TextEntity ? null : "Chọn chữ.");
                    // The link is removed only when the picked text carries VNM_BANVE data.
                    // Otherwise the note says it was not linked.
                    if (c.R.Ent != null && Kx.Has(c.R.Ent, "VNM_BANVE")) {
                        c.Ed.EditProps(new Entity[] { c.R.Ent }, x => { Kx.Remove(x, "VNM_BANVE"); }, "Bỏ liên kết tên bản vẽ");
                        c.Note("Đã bỏ liên kết.");
                    }
                    else c.Note("Chữ này chưa liên kết.");
                    yield break;
                }
                // Enter or cancel after at least one link ends the loop.
                if (c.R.None || c.R.Ent == null) { yield break; }
                Entity e0 = c.R.Ent;
                picked = true;                           // lần sau hỏi tên TIẾP theo
                // một chữ thuộc KHUNG BẢN VẼ (*KHUNG* quanh hình) → liên kết luôn theo khung đó, không hỏi vùng
                double[] fr = KtDg.FrameAt(c.Doc, e0);
                if (fr == null) {
                    // tên không nằm trong khung → hỏi hai góc vùng; Enter = mặt bằng tường GẦN tên (khung vàng) nếu có
                    var near = KtDg.NearPlan(e0, KtKl.Plans(new KtKl.Ctx(c.Doc)).Select(pl => pl.Box).ToList());
                    var h = c.Point(near != null ? "không có khung bản vẽ quanh tên này - góc thứ nhất vùng mặt bằng <Enter = mặt bằng tường gần tên (khung vàng)>"
                        : "không có khung bản vẽ quanh tên này - góc thứ nhất vùng mặt bằng");
                    // The box {minX, minY, maxX, maxY} is drawn as a four-segment rectangle
                    // preview while the first corner is asked.
                    if (near != null) { var nb = near.Item1; h.Rubber = (x, y) => new List<Seg> { Seg.Line(nb[0], nb[1], nb[2], nb[1]), Seg.Line(nb[2], nb[1], nb[2], nb[3]), Seg.Line(nb[2], nb[3], nb[0], nb[3]), Seg.Line(nb[0], nb[3], nb[0], nb[1]) }; }
                    yield return h;
                    // With no first corner, the near box is used if there is one. If there is
                    // none, fr stays null, nothing is linked and the loop asks again. Two corners
                    // are normalized, so (500,200) and (100,800) give {100,200,500,800}.
                    if (c.R.None) { if (near != null) { fr = near.Item1; } }                 // Enter / ESC = dùng khung gần tên (nếu có)
                    else { double x0 = c.R.X, y0 = c.R.Y; var h2 = c.Point("góc đối diện", new XY(x0, y0)); h2.Rubber = (x, y) => new List<Seg> { Seg.Line(x0, y0, x, y0), Seg.Line(x, y0, x, y), Seg.Line(x, y, x0, y), Seg.Line(x0, y, x0, y0) }; yield return h2; if (!c.R.None) { fr = new double[] { Math.Min(x0, c.R.X), Math.Min(y0, c.R.Y), Math.Max(x0, c.R.X), Math.Max(y0, c.R.Y) }; } }
                }
                if (fr != null) {
                    double[] box = fr;
                    // The title gets its box through EditProps, as one undoable step per title.
                    c.Ed.EditProps(new Entity[] { e0 }, x => { KtDg.Put(x, box, false); }, "Liên kết tên bản vẽ");
                    // The link is looked up again by entity so that the note reports the data as
                    // stored.
                    var l = KtDg.List(c.Doc).FirstOrDefault(l2 => l2.E == e0);
                    if (l != null) { c.Note(KtDg.Report(l)); }
                }
            }
        }
        #endregion

        #region KT ID

        /// <summary>
        /// Assigns IDs without prompting. r[0] is the component count and r[1] the number of new or
        /// changed IDs. The yield break only makes the method an iterator.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Ask> IdAssign(ScriptCtx c) {
            bool lbOn = KtIds.LabelsOn(c.Doc);
            int[] r = KtIds.Assign(c.Ed, lbOn, KtIds.LabelHeight(c.Doc));
            c.Note("ID cấu kiện: " + r[0] + " cấu kiện, " + r[1] + " ID mới / sửa."
                + (lbOn ? " Nhãn ID trên layer DALMERIX-ID (không in) — IDNHAN để tắt." : " Nhãn đang tắt — IDNHAN để bật.")
                + " Đoạn tường (TG…) nhận ID khi tính khối lượng (KLKT / DGKL). TIMID: tìm theo mã; DSID: danh sách ra Excel.");
            yield break;
        }

        /// <summary>
        /// Toggles the label setting. Turning labels on assigns IDs again with labels, and turning
        /// them off removes the labels but keeps the IDs.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Ask> IdLabels(ScriptCtx c) {
            bool on = !KtIds.LabelsOn(c.Doc);
            c.Ed.Begin("Nhãn ID");
            try {
                KtIds.SetLabelsOn(c.Ed, on);
                if (on) {
                    int[] r = KtIds.Assign(c.Ed, true, KtIds.LabelHeight(c.Doc));   // có ID từ lâu → gắn hết vào luôn
                    c.Note("Đã BẬT nhãn ID (" + r[0] + " cấu kiện, layer DALMERIX-ID không in).");
                    // Leaving here still runs the finally block, so the edit group is closed.
                    yield break;
                }
                int gone = KtIds.ClearLabels(c.Ed);
                c.Note("Đã TẮT nhãn ID (xóa " + gone + " nhãn; ID vẫn lưu trên cấu kiện).");
            } finally { c.Ed.End(); }
        }
        #endregion

    }
}
