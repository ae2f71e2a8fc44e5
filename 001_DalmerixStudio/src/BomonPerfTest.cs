using System.Diagnostics;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Chỉ số hai tính năng mới (chế độ khung Bộ môn + xem trước Bộ môn) — dùng để
/// giữ hiệu năng khi mở / gán / trở lại. Không đổi tệp nguồn.</summary>
internal static class BomonPerfTest
{
    /// <summary>Xem trước cách cũ: đổi tạm view-state + Sync, dựng cảnh, rồi trả bộ lọc thật.
    /// Chạy trên cùng luồng — chỉ dùng để so byte.</summary>
    static SKBitmap OldPreview(CadScene cs, Func<string, int> st, double[] ext)
    {
        // Same 660×500 size as the fast preview, so the byte comparison can run over equal-length
        // buffers.
        var bmp = new SKBitmap(660, 500, false);
        // The real view filter is swapped out below, so it is kept here and put back in finally,
        // even if rendering throws.
        var keep = cs.ViewLayer;
        try
        {
            cs.ViewLayer = st;
            cs.SyncLayers();
            using var canvas = new SKCanvas(bmp);
            canvas.Clear(new SKColor(30, 35, 41));
            // If the extent is missing or malformed, only the cleared background is returned.
            if (ext is not null && ext.Length == 4)
            {
                // The margin is 3% of the larger side. For example, an extent 1000 wide and 400
                // tall gets 30 units added on every side.
                double m = Math.Max(ext[2] - ext[0], ext[3] - ext[1]) * 0.03;
                var vx = new ViewXf { W = 660, H = 500 };
                vx.Fit(ext[0] - m, ext[1] - m, ext[2] + m, ext[3] + m);
                SceneRenderer.Render(canvas, cs.Scene, vx, null, null, true, 1);
            }
            canvas.Flush();
        }
        finally { cs.ViewLayer = keep; cs.SyncLayers(); }
        return bmp;
    }

    public static int Run(string dir, string[] dwgs)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        foreach (var f in dwgs)
        {
            // Only an exception raised while checking a file counts toward bad. A SAI line on its
            // own does not change the exit code.
            try { One(f, dir, log); }
            catch (Exception ex) { log.AppendLine("  SAI   " + Path.GetFileName(f) + ": ngoại lệ " + ex); bad++; }
            // The log is written and cleared after each file, so the report keeps every finished
            // file if a later one fails.
            Console.Write(log);
            File.AppendAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(false));
            log.Clear();
        }
        Console.WriteLine("bomonperf: " + (bad == 0 ? "XONG" : bad + " lỗi"));
        return bad == 0 ? 0 : 1;
    }

    static void One(string f, string dir, StringBuilder log)
    {
        string name = Path.GetFileNameWithoutExtension(f);
        log.AppendLine($"== {Path.GetFileName(f)} ({new FileInfo(f).Length / 1048576.0:0.0} MB)");

        var sw = Stopwatch.StartNew();
        var doc = DalmerixCad.Open(f);
        XrefCache.SetHost(doc, f);
        long tOpen = sw.ElapsedMilliseconds;
        sw.Restart();
        var cs = CadScene.From(doc, name);
        long tBuild = sw.ElapsedMilliseconds;
        int mdl = doc.ModelSpace.Entities.Count();
        log.AppendLine($"  mở {tOpen} ms, dựng cảnh {tBuild} ms; {doc.Layers.Count()} lớp, {mdl} đối tượng Mô hình, {cs.Scene.Items.Count} nét cảnh");

        // ── (1a) bảng lớp: lắp một lần, lần hai dùng lại ──
        DisciplineView.Prepared pre = null;
        for (int rep = 0; rep < 2; rep++)
        {
            var st = new long[6];
            sw.Restart();
            // The table is prepared only on the first pass. The second pass times reuse of the
            // same Prepared object.
            if (rep == 0) pre = DisciplineView.Prepare(doc);   // bộ nhớ kẹp sẵn — lần 2 không tốn
            var dalmerix = pre.Dalmerix;
            st[0] = sw.ElapsedMilliseconds;
            sw.Restart();
            var counts = pre.Counts;
            st[1] = sw.ElapsedMilliseconds;
            sw.Restart();
            var expl = DisciplineView.Explainer(doc, dalmerix, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null, null);
            st[2] = sw.ElapsedMilliseconds;
            sw.Restart();
            int unk = 0;
            foreach (var kv in counts) if (expl(kv.Key).Unknown) unk++;
            st[3] = sw.ElapsedMilliseconds;
            sw.Restart();
            var file = DisciplineView.FileClassWhy(doc, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), out _);
            st[4] = sw.ElapsedMilliseconds;
            sw.Restart();
            DisciplineView.ProjectRulesPath(doc); DisciplineView.IsDalmerixDrawing(doc);
            st[5] = sw.ElapsedMilliseconds;
            log.AppendLine($"  mở hộp {(rep == 0 ? "lần đầu" : "lần hai")}: {st.Sum()} ms (tính sẵn: lớp Dalmerix + đếm theo lớp {st[0]+st[1]}, Explainer {st[2]}, lý do {counts.Count} lớp {st[3]}, bộ môn tệp {st[4]}, quy tắc dự án / Dalmerix {st[5]}) — tệp {file ?? "không rõ"}, chưa rõ {unk} lớp");
        }

        // ── đổi khung: chọn lớp làm việc + áp chế độ khung; đo thời gian từng lần và trung bình ──
        var edit = new CadEditor(doc, cs);
        var seq = new[] { "KT", "KC", "DN", "T", "KT", "KC", "DN", "T" };
        int prev = 0;
        var times = new List<string>();
        long sum = 0;
        foreach (var key in seq)
        {
            // "T", and any key without a main view, maps to view 0.
            int i = DisciplineView.MainView(key) >= 0 && key != "T" ? DisciplineView.MainView(key) : 0;
            // The previous view index is passed in, so the work-layer choice depends on the
            // sequence order.
            sw.Restart(); var layer = DisciplineView.WorkLayer(edit, prev, i); long t1 = sw.ElapsedMilliseconds;
            sw.Restart(); DisciplineView.Apply(edit, i); long t2 = sw.ElapsedMilliseconds;
            sum += t1 + t2; times.Add($"{key} {t1 + t2} (lớp làm việc {t1} → {layer?.Name ?? "giữ"}, áp {t2})");
            prev = i;
        }
        log.AppendLine($"  đổi khung: {string.Join("; ", times)} — trung bình {sum / seq.Length} ms");
        // Go back to view 0 so the state checks and previews below start from a known frame.
        DisciplineView.Apply(edit, 0);

        // ── (1b) trạng thái lớp: tính trực tiếp phải khớp tra theo phần nhớ, cho MỌI lớp
        //     của MỌI khung. ──
        var prep = DisciplineView.PreparedFor(edit);
        int mism = 0, total = 0; string first = null;
        for (int i = 0; i < DisciplineView.Views.Length; i++)
        {
            var oldSt = DisciplineView.State(doc, i);
            // The same view is computed twice, once without the prepared data and once through it.
            // Every named layer must give the same state.
            var newSt = DisciplineView.State(doc, i, null, prep);
            foreach (var l in doc.Layers)
            {
                if (string.IsNullOrEmpty(l.Name)) continue;
                total++;
                if (oldSt(l.Name) != newSt(l.Name)) { mism++; if (first == null) first = DisciplineView.Views[i].Key + ":" + l.Name; }
            }
        }
        log.AppendLine($"  {(mism == 0 ? "ĐẠT " : "SAI ")} trạng thái lớp theo phần nhớ = tính mới: {total - mism} / {total} (lớp × khung){(first != null ? ", lệch đầu " + first : "")}");

        // ── (1c) phần nhớ: giữ nguyên khi không sửa, tính lại sau khi vẽ LINE và sau
        //     khi hoàn tác. ──
        var prepNew = DisciplineView.PreparedFor(edit);
        // Reference equality shows the prepared data was not rebuilt when nothing was edited.
        bool keepIdle = ReferenceEquals(prepNew, DisciplineView.PreparedFor(edit));
        long stampIdle = edit.EditStamp;
        edit.AddLine(0, 0, 1000, 0);
        bool changed = edit.EditStamp != stampIdle;
        var prepAfter = DisciplineView.PreparedFor(edit);
        edit.Undo();
        var prepUndone = DisciplineView.PreparedFor(edit);
        // Drawing one LINE must raise Total by exactly one. Undo must produce a fresh object whose
        // Total equals the original.
        bool undoMoves = !ReferenceEquals(prepNew, prepAfter) && !ReferenceEquals(prepAfter, prepUndone)
            && prepUndone.Total == prepNew.Total && prepAfter.Total == prepNew.Total + 1;
        log.AppendLine($"  {(keepIdle && changed && undoMoves ? "ĐẠT " : "SAI ")} phần nhớ: giữ khi không sửa {keepIdle}, tính lại sau vẽ LINE / hoàn tác {undoMoves} ({prepNew.Total} → {prepAfter.Total} → {prepUndone.Total})");
        var ki = new[] { DisciplineView.IndexOf("KT"), DisciplineView.IndexOf("KC"), DisciplineView.IndexOf("DN") };

        // ── (2) xem trước Bộ môn: cũ (đổi tạm cảnh + dựng lại đủ nét) vs nhanh ──
        var custom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Prev(string label, int m, Dictionary<string, string> a, bool save)
        {
            var t = new long[3];
            sw.Restart();
            int v, mu, h;
            using var bmp = MainWindow.BomonPreviewImage(doc, cs, m, a, pre, out v, out mu, out h, t);
            long tBuild = sw.ElapsedMilliseconds;
            sw.Restart();
            // The encoded PNG is thrown away here. It is made only to time encoding.
            using (var img = SKImage.FromBitmap(bmp)) using (img.Encode(SKEncodedImageFormat.Png, 100)) { }
            long tPng = sw.ElapsedMilliseconds;
            log.AppendLine($"  xem trước {DisciplineView.Views[m].Key.PadRight(3)}{label.PadRight(14)}{tBuild,6} ms (đếm {t[0]}, phạm vi + bản sao {t[1]}, vẽ {t[2]}; PNG {tPng}) — hiện / mờ / ẩn {v} / {mu} / {h}");
            if (save)
            {
                using var img = SKImage.FromBitmap(bmp);
                using var d = img.Encode(SKEncodedImageFormat.Png, 90);
                using var o = File.Create(Path.Combine(dir, $"{name}_prev_{DisciplineView.Views[m].Key}.png"));
                d.SaveTo(o);
            }
        }

        // (a) số đếm của xem trước phải khớp duyệt từng đối tượng Mô hình theo trạng thái lớp;
        // (b) ảnh bản sao nông phải trùng từng byte với ảnh cách cũ (đổi tạm cảnh), và cảnh
        //     đang hiện giữ nguyên bộ lọc.
        foreach (int i in ki)
        {
            var st = DisciplineView.State(doc, i, custom);
            int cntA = 0, cntM = 0, cntH = 0;
            foreach (var e in doc.ModelSpace.Entities)
            {
                // An entity with no layer, or a layer with no name, is looked up as "".
                int s = st(e.Layer == null ? "" : (e.Layer.Name ?? ""));
                // State 1 counts as hidden and 2 as muted. Any other value counts as visible.
                if (s == 1) cntH++; else if (s == 2) cntM++; else cntA++;
            }
            // This call is made only for its counts, so the bitmap is released at once.
            var bmp = MainWindow.BomonPreviewImage(doc, cs, i, custom, pre, out int av, out int am, out int ah, null); bmp.Dispose();
            log.AppendLine($"  {(cntA == av && cntM == am && cntH == ah ? "ĐẠT " : "SAI ")} đếm theo lớp = duyệt từng đối tượng ({DisciplineView.Views[i].Key}): {av} / {am} / {ah} — {cntA} / {cntM} / {cntH}");

            var hidden = cs.Scene.LayerHidden;
            var viewLayer = cs.ViewLayer;
            using var newBmp = MainWindow.BomonPreviewImage(doc, cs, i, custom, pre, out av, out am, out ah, null);
            // Reference comparison: the preview must not replace the live scene's filter objects.
            bool filters = cs.Scene.LayerHidden == hidden && cs.ViewLayer == viewLayer;
            sw.Restart();
            using var oldBmp = OldPreview(cs, st, pre.Ext);
            long cSave = sw.ElapsedMilliseconds;
            sw.Restart();
            // A second fast call after warm-up, timed against OldPreview.
            MainWindow.BomonPreviewImage(doc, cs, i, custom, pre, out av, out am, out ah, null).Dispose();
            long cSharp = sw.ElapsedMilliseconds;
            log.AppendLine($"  cách cũ (đổi tạm cảnh, cùng luồng) {cSave} ms — bản sao nông {cSharp} ms");

            // Bytes are compared one by one, so pix counts differing bytes, not pixels.
            int pix = 0; var a = newBmp.Bytes; var b = oldBmp.Bytes;
            for (int k = 0; k < a.Length; k++) if (a[k] != b[k]) pix++;
            log.AppendLine($"  {(pix == 0 && filters ? "ĐẠT " : "SAI ")} ảnh bản sao nông = ảnh đổi tạm cảnh ({DisciplineView.Views[i].Key}): {pix} byte khác; cảnh đang hiện giữ bộ lọc {filters}");
        }
        foreach (int i in ki) Prev("lần đầu", i, custom, true);
        foreach (int i in ki) Prev("lặp lại", i, custom, false);

        // (c) gán lớp nhiều đối tượng nhất cho KC rồi xem trước; sau đó đổi khung vẽ
        //     sang KC và xem trước lại.
        var top = DisciplineView.LayerCounts(doc).OrderByDescending(kv => kv.Value).First().Key;
        custom[top] = "KC";
        log.AppendLine($"  gán {top} → KC:");
        foreach (int i in ki) Prev("sau khi gán", i, custom, false);
        // A new editor switches the displayed frame to KC, so the previews that follow run with
        // that frame active.
        DisciplineView.Apply(new CadEditor(doc, cs), ki[1]);
        log.AppendLine($"  khung vẽ đang ở {DisciplineView.Title(ki[1])}:");
        foreach (int i in ki) Prev("khung KC", i, custom, false);
        foreach (int i in ki) Prev("khung KC lặp", i, custom, false);
    }
}
