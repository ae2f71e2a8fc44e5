using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Kiểm tra đường lưu an toàn: lỗi giữa lúc tạo hoặc ghi để nguyên mọi byte tại
/// đích và không còn tệp tạm. Hook lưu chỉ thấy đường dẫn đích, chạy đúng một lần
/// bắt đầu và một lần kết thúc. Kiểm cả phạm vi GC độ trễ thấp khi mở tệp.
/// </summary>
static class SaveSafetyTest
{
    public static int Run(string dir)
    {
        // Chuẩn hóa đường dẫn một lần: kiểm tra reactor so đường dẫn chính xác.
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int bad = 0;
        void OK(bool cond, string msg) { log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + msg); if (!cond) bad++; }
        // Hook và bản dựng xem trước là trạng thái toàn cục; kiểm tra đặt riêng
        // của mình, trả lại khi xong.
        var oldHook = DalmerixCad.SaveHook;
        var oldPreview = DalmerixCad.PreviewOf;
        try
        {
            DalmerixCad.SaveHook = null;
            DalmerixCad.PreviewOf = null;      // không dựng bản xem trước khi lưu
            // A. Bản mới và ghi đè cả hai đuôi (dwg / dxf) + sự kiện bao ngoài.
            foreach (var ext in new[] { ".dwg", ".dxf" })
            {
                string path = Path.Combine(dir, "save" + ext);
                // Lần đầu: tạo mới tệp tại đích.
                var doc = DalmerixCad.NewDocument();
                doc.Entities.Add(new Line(XYZ.Zero, new XYZ(1000, 0, 0)));
                DalmerixCad.Save(doc, path);
                var back = DalmerixCad.Open(path);
                OK(System.Linq.Enumerable.Count(back.Entities) == 1, $"{ext}: tạo mới, đọc lại đủ hình");
                // Lần thứ hai ngay tại chỗ: bản mới thay bản cũ, và hook bao ngoài
                // chạy đúng một lần mỗi chiều.
                doc.Entities.Add(new Circle(new XYZ(500, 500, 0), 100));
                int begins = 0, ends = 0; bool logicalPath = true;
                // The hook compares the path it receives with the real target, so a call made with
                // a temporary file path would clear logicalPath.
                DalmerixCad.SaveHook = (d, p, after) => { logicalPath = logicalPath && p == path; if (after) ends++; else begins++; };
                // Clear the hook in finally so a throwing save cannot leave it set and count later
                // saves.
                try { DalmerixCad.Save(doc, path); } finally { DalmerixCad.SaveHook = null; }
                OK(System.Linq.Enumerable.Count(DalmerixCad.Open(path).Entities) == 2, $"{ext}: thay bản cũ thành công, đọc lại đủ hình");
                OK(begins == 1 && ends == 1 && logicalPath, $"{ext}: reactor chỉ thấy đường dẫn đích, một bắt đầu / kết thúc");
            }

            // B. Lỗi giữa lúc ghi: tài liệu không có SummaryInfo nên việc ghi ném
            // NullReferenceException. Bản cũ phải giữ nguyên từng byte.
            string path2 = Path.Combine(dir, "save.dwg");
            // These golden bytes are the two-entity DWG written by the second save in case A, so
            // case B depends on that loop running first.
            byte[] golden = File.ReadAllBytes(path2);
            var broken = DalmerixCad.NewDocument();
            // A missing SummaryInfo makes the write throw partway through, which tests the failure
            // path after writing has begun.
            broken.SummaryInfo = null;
            // Capture the version before the failing save, because a save to an explicit version
            // changes the header, and the check below needs it back at its old value after the
            // throw.
            bool threw = false; var oldVersion = broken.Header.Version;
            try { DalmerixCad.Save(broken, path2, ACadSharp.ACadVersion.AC1027); }
            catch (NullReferenceException) { threw = true; }
            OK(threw && File.ReadAllBytes(path2).AsSpan().SequenceEqual(golden),
               "lỗi giữa lúc ghi: bản DWG cũ giữ nguyên từng byte");
            OK(Enumerable.Count(DalmerixCad.Open(path2).Entities) == 2, "lỗi ghi: bản cũ vẫn mở được");
            OK(broken.Header.Version == oldVersion, "lỗi ghi: phiên bản tài liệu trong bộ nhớ được trả lại");
            string brokenNew = Path.Combine(dir, "failed-new.dwg");
            // Remove any file left by an earlier run, or the "no file left behind" check could
            // fail for the wrong reason.
            if (File.Exists(brokenNew)) File.Delete(brokenNew);
            threw = false;
            try { DalmerixCad.Save(broken, brokenNew); } catch (NullReferenceException) { threw = true; }
            OK(threw && !File.Exists(brokenNew), "lỗi khi lưu mới: không để lại tệp đích bị hỏng");

            // B′. Cửa ghi phiên bản chính xác cũng có đủ mức an toàn.
            threw = false;
            try { DalmerixCad.SaveAsIs(broken, path2, ACadSharp.ACadVersion.AC1032); } catch (NullReferenceException) { threw = true; }
            OK(threw && File.ReadAllBytes(path2).AsSpan().SequenceEqual(golden),
               "đường ghi của SaveCompat cũng giữ nguyên bản cũ khi lỗi");

            // C. Đích không ghi đè được (thư mục chặn): nói thật, không xóa đích trước.
            string locked = Path.Combine(dir, "blocked.dwg");
            // A directory at the target path means the final replace must fail with IOException.
            // The sentinel file proves the target was not removed before the new file was ready.
            Directory.CreateDirectory(locked);
            File.WriteAllText(Path.Combine(locked, "sentinel"), "giu");
            threw = false;
            try { DalmerixCad.Save(DalmerixCad.NewDocument(), locked); }
            catch (IOException) { threw = true; }
            OK(threw && File.ReadAllText(Path.Combine(locked, "sentinel")) == "giu",
               "không thay được đích: báo lỗi, không xóa dữ liệu tại đích");

            // D. Sạch tệp tạm còn sót (cả thành công lẫn thất bại đều dọn).
            OK(Directory.GetFiles(dir, ".lorlefen_*").Length == 0, "dọn tệp tạm sau cả thành công và thất bại");

            // E. GC low-latency: hai lượt mở lồng nhau chỉ bật một lần, lượt cuối
            // mới trả cài đặt ban đầu.
            CheckGc(OK);
        }
        catch (Exception ex) { OK(false, ex.ToString()); }
        finally { DalmerixCad.SaveHook = oldHook; DalmerixCad.PreviewOf = oldPreview; }

        log.AppendLine("savesafetytest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // The UTF-8 BOM lets editors read the Vietnamese report text correctly.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        // The exit code is 0 only when every check passed.
        return bad == 0 ? 0 : 1;
    }

    static void CheckGc(Action<bool, string> ok)
    {
        var oldMode = System.Runtime.GCSettings.LatencyMode;
        string? oldEnv = Environment.GetEnvironmentVariable("LORLEFEN_OPEN_LOWLAT");
        try
        {
            // A null variable means the default, optimisation-on path is tested first.
            Environment.SetEnvironmentVariable("LORLEFEN_OPEN_LOWLAT", null);
            // Start from a known Interactive mode so the restore checks can tell the original
            // value apart from SustainedLowLatency.
            System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.Interactive;
            // Mở lồng nhau: hai phạm vi độc lập, thử cả hai thứ tự Dispose. Dispose
            // hai lần không được đếm hai lần, và chỉ lượt cuối mới trả GC ban đầu.
            foreach (bool aFirst in new[] { true, false })
            {
                // Two independent scopes test the nested count. Disposing one twice must not drop
                // the count to zero while the other is still open.
                using (var a = OpenGcScope.Enter())
                using (var b = OpenGcScope.Enter())
                {
                    ok(System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.SustainedLowLatency,
                       "hai lượt mở: bật GC độ trễ thấp");
                    (aFirst ? a : b).Dispose();
                    (aFirst ? a : b).Dispose();
                    ok(System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.SustainedLowLatency,
                       $"một lượt còn mở ({(aFirst ? "A" : "B")} xong trước): giữ chế độ, Dispose hai lần an toàn");
                }
                ok(System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.Interactive,
                   "lượt cuối xong: trả đúng GC ban đầu");
            }
            // Lỗi lúc mở vẫn hoàn lại đúng một lần.
            try { using (OpenGcScope.Enter()) throw new IOException("lỗi mở giả lập"); } catch (IOException) { }
            ok(System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.Interactive,
               "mở lỗi: vẫn trả GC ban đầu");
            // Mở song song tám luồng: dùng chung một lần bật.
            using (var cd = new System.Threading.CountdownEvent(8))
            using (var gate = new System.Threading.ManualResetEventSlim())
            {
                // LongRunning gives each task its own thread, so all eight can sit inside a scope
                // at once while blocked on the gate.
                var tasks = System.Linq.Enumerable.Range(0, 8).Select(_ => System.Threading.Tasks.Task.Factory.StartNew(() =>
                { using (OpenGcScope.Enter()) { cd.Signal(); gate.Wait(); } },
                System.Threading.Tasks.TaskCreationOptions.LongRunning)).ToArray();
                try
                {
                    // The countdown reaches zero only when all eight are inside their scopes. The
                    // 10 s timeout turns a stuck thread into a failure instead of a hang.
                    ok(cd.Wait(TimeSpan.FromSeconds(10)) &&
                       System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.SustainedLowLatency,
                       "tám luồng mở đồng thời: dùng chung chế độ GC");
                }
                finally { gate.Set(); System.Threading.Tasks.Task.WaitAll(tasks); }
            }
            ok(System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.Interactive,
               "tám luồng xong: trả GC ban đầu");
            // Tắt tối ưu chỉ qua môi trường: không đổi GC.
            Environment.SetEnvironmentVariable("LORLEFEN_OPEN_LOWLAT", "0");
            using (OpenGcScope.Enter())
                ok(System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.Interactive,
                   "LORLEFEN_OPEN_LOWLAT=0: không đổi chế độ GC");
            ok(System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.Interactive,
               "tắt tối ưu: không đổi GC khi kết thúc");
        }
        finally
        {
            // Put back the caller's environment and GC mode even when a check throws, since both
            // are process-wide.
            Environment.SetEnvironmentVariable("LORLEFEN_OPEN_LOWLAT", oldEnv);
            System.Runtime.GCSettings.LatencyMode = oldMode;
        }
    }
}

/// <summary>
/// Kiểm thử lệnh TOMAUTHEO: tô phòng theo khoảng diện tích, theo tên và theo loại
/// phòng. Ghi ảnh kèm khung chú giải cho hai lược đồ đầu, kiểm thiết lập lưu / đọc
/// lại, rồi trả <see cref="View2D"/> về trạng thái ban đầu.
/// </summary>
static class RoomSchemeTest
{
    public static int Run(string dir, string dwg)
    {
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int bad = 0;
        void OK(bool cond, string msg) { log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + msg); if (!cond) bad++; }
        string snapshot = View2D.Save();
        try
        {
            View2DModel.Install();
            var doc = DalmerixCad.Open(dwg);
            var ed = new CadEditor(doc, CadScene.From(doc, "roomscheme"));
            var ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
            // Gõ từng phần của lệnh, lấy thông báo, rồi thoát lệnh còn dở (tối đa
            // hai lần Escape) trước khi lệnh sau nhận đầu vào.
            Func<string[], string> run = t =>
            {
                foreach (var s in t) ctl.Submit(s);
                string r = ctl.Message ?? "";
                // Up to two Escapes close a command that is still waiting for input, so the next
                // command starts from idle.
                if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return r;
            };
            var scene = ed.ModelCs.Scene;
            // Start from defaults so the scheme values checked below come only from the commands.
            View2D.Reset();
            string r1 = run(new[] { "TOMAUTHEO", "D" });
            var byArea = View2D.Rooms(scene);
            bool okArea = byArea != null && byArea.Count > 0
                && byArea.All(r => r.Kind == View2DModel.AreaLabel(View2DModel.AreaBin(r.Area)));
            var bins = View2DModel.Legend(scene);
            // The legend must list the bins in the same order as the rooms' Order values, and at
            // least two bins are needed for the ordering to mean anything.
            OK(View2D.RoomFill && View2D.RoomScheme == 1 && okArea && bins.Count >= 2
               && bins.Select(t => t.Item1).SequenceEqual(bins.Select(t => t.Item1).OrderBy(l => byArea!.First(r => r.Kind == l).Order)),
               $"TOMAUTHEO D: {byArea?.Count ?? 0} phòng tô theo khoảng diện tích, {bins.Count} khoảng — {r1}");
            OK(byArea!.GroupBy(r => r.Kind).All(g => g.Select(r => r.Color).Distinct().Count() == 1)
               && bins.Select(t => t.Item2).Distinct().Count() == bins.Count,
               "mỗi khoảng một màu, khoảng khác màu khác");
            Snap(scene, Path.Combine(dir, "roomscheme_dientich.png"));
            string r2 = run(new[] { "TOMAUTHEO", "T" });
            var byName = View2D.Rooms(scene);
            var names = View2DModel.Legend(scene);
            // Names are grouped without regard to case, so rooms named with different letter case
            // count as one name and need one colour.
            var groups = byName.GroupBy(r => r.Kind, StringComparer.CurrentCultureIgnoreCase).ToList();
            OK(View2D.RoomScheme == 2 && groups.All(g => g.Select(r => r.Color).Distinct().Count() == 1)
               && groups.Select(g => g.First().Color).Distinct().Count() == groups.Count
               && names.Count == groups.Count,
               $"TOMAUTHEO T: {groups.Count} tên phòng, cùng tên cùng màu, tên khác màu khác — {r2}");
            Snap(scene, Path.Combine(dir, "roomscheme_ten.png"));
            string r3 = run(new[] { "TOMAUTHEO", "L" });
            var byKind = View2D.Rooms(scene);
            OK(View2D.RoomScheme == 0 && byKind.All(r => View2DModel.Kinds.Contains(r.Kind)),
               "TOMAUTHEO L: về tô theo loại phòng — " + r3);
            // Thiết lập đi cùng tài liệu.
            View2D.RoomScheme = 2;
            string packed = View2D.Save();
            View2D.Reset();
            View2D.Load(packed);
            // The packed string must carry the scheme as "sch=2", so it can travel with the
            // document and be read back.
            OK(View2D.RoomScheme == 2 && packed.Contains("sch=2"), "lưu / đọc thiết lập: " + packed);
        }
        catch (Exception ex) { OK(false, "ngoại lệ: " + ex); }
        finally
        {
            View2D.Reset();
            // Reset before Load so settings missing from the snapshot do not keep values from this
            // test.
            View2D.Load(snapshot);
        }
        log.AppendLine("roomschemetest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>Vẽ các phòng đã tô cùng khung chú giải ngoài màn hình, ra tệp PNG
    /// của bài kiểm thử.</summary>
    static void Snap(Scene sc, string file)
    {
        var rooms = View2D.Rooms(sc);
        // No rooms means no image is written.
        if (rooms == null || rooms.Count == 0) return;
        // Chỉ vẽ dải đầu tiên theo Y (gom theo bước 30000).
        var top = rooms.GroupBy(r => Math.Round(r.Box![1] / 30000.0)).OrderBy(g => g.Key).First().ToList();
        double minX = top.Min(r => r.Box![0]), minY = top.Min(r => r.Box![1]);
        double maxX = top.Max(r => r.Box![2]), maxY = top.Max(r => r.Box![3]);
        int w = 900, h = 900;
        // 260 px of width is kept for the 20 px left margin and the legend at w - 230, and 40 px
        // of height for margins top and bottom. A band 64000 wide gives k = 640 / 64000 = 0.01.
        double k = Math.Min((w - 260) / (maxX - minX), (h - 40) / (maxY - minY));
        using var bmp = new SkiaSharp.SKBitmap(w, h, false);
        using var cv = new SkiaSharp.SKCanvas(bmp);
        cv.Clear(SkiaSharp.SKColors.White);
        foreach (var r in top)
        {
            // EvenOdd fill turns inner loops into holes in the room.
            using var path = new SkiaSharp.SKPath { FillType = SkiaSharp.SKPathFillType.EvenOdd };
            foreach (var lp in r.Loops!)
            {
                // Loops are flat x, y pairs. A trailing odd value is ignored.
                for (int i = 0; i + 1 < lp.Length; i += 2)
                {
                    // Drawing Y grows upward but canvas Y grows downward, so Y is flipped against
                    // the bottom margin.
                    float px = (float)(20 + (lp[i] - minX) * k), py = (float)(h - 20 - (lp[i + 1] - minY) * k);
                    if (i == 0) path.MoveTo(px, py); else path.LineTo(px, py);
                }
                path.Close();
            }
            using var paint = new SkiaSharp.SKPaint { Color = r.Color, IsAntialias = true };
            cv.DrawPath(path, paint);
            using var ps = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Gray, IsStroke = true, StrokeWidth = 1, IsAntialias = true };
            cv.DrawPath(path, ps);
        }
        float y0 = 30;
        using var font = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 14, 1f, 0f);
        using var ink = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true };
        foreach (var seg in top.GroupBy(r => r.Kind).OrderBy(g => g.First().Order))
        {
            using var sw = new SkiaSharp.SKPaint { Color = seg.First().Color };
            cv.DrawRect(w - 230, y0 - 12, 18, 14, sw);
            cv.DrawText($"{seg.Key} ({seg.Count()})", w - 205, y0, font, ink);
            y0 += 22;
        }
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        using var fs = File.Create(file);
        data.SaveTo(fs);
    }
}
