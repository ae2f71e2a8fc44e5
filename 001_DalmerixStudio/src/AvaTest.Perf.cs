/*
 * Runs a performance pass over a list of drawing files inside a live main window, reporting each
 * measured step through Ok and appending raw figures to the log builder. For each file it opens
 * the drawing and waits for the view to finish drawing. It then times mouse moves, single-notch
 * and burst wheel zooms, panning, zoom-extents, redraw, regen, closing the tab and reopening it.
 * Weak references check that the closed document, editor and scene are released. A shared settle
 * helper invalidates the view and polls its Settled flag, so every timing after a view change
 * includes finished drawing. Environment variables optionally add a pre-opened background drawing,
 * open-snapshot checks with a save-and-reopen round trip, and a regen profile.
 */
using Avalonia.Threading;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

internal static partial class AvaTest
{
    private static async Task Perf(MainWindow w, string dir, string[] files, System.Text.StringBuilder log, Action<bool, string> Ok)
    {
        // An empty list reports one failure and returns before any log line is written.
        if (files.Length == 0) { Ok(false, "thiếu bản vẽ"); return; }
        var proc = System.Diagnostics.Process.GetCurrentProcess();
        // Refresh is needed because Process keeps the counters it last read. Integer division
        // truncates to whole megabytes, so 1,572,864 bytes reads as 1 MB.
        Func<long> mem = () => { proc.Refresh(); return proc.WorkingSet64 / 1048576; };
        // Bộ nhớ .NET (GC.GetTotalMemory).
        Func<long> heap = () => GC.GetTotalMemory(true) / 1048576;
        // Nghỉ tới khi vẽ xong.
        Func<int, Task<double>> settle = async maxMs =>
        {
            // The view is invalidated first so a fresh render is always requested, then Settled is
            // polled every 5 ms until it turns true or maxMs passes. Because the check follows the
            // first delay, the result is never much below 5 ms. A result near maxMs means the view
            // never settled.
            var s0 = System.Diagnostics.Stopwatch.StartNew();
            w.View.InvalidateVisual();
            while (s0.ElapsedMilliseconds < maxMs)
            {
                await Task.Delay(5);
                if (w.View.Settled) break;
            }
            return s0.Elapsed.TotalMilliseconds;
        };
        log.AppendLine("  máy: " + Environment.ProcessorCount + " luồng, GC máy chủ " + System.Runtime.GCSettings.IsServerGC
            + ", bộ nhớ lúc đầu " + mem() + " MB");
        // MainWindow.OpenSnapTest is static, so once set it stays on for every file in the loop
        // and enables the snapshot waits and save-and-reopen checks further down.
        if (Environment.GetEnvironmentVariable("LORLEFEN_OPENSNAP_TEST") == "1")
        {
            MainWindow.OpenSnapTest = true;
            Thumbs.Dir = System.IO.Path.Combine(dir, "anhnho"); // riêng cho lượt đo
        }
        // Bản vẽ nặng mở ngầm trước, rồi các bản vẽ đo mở thêm bên cạnh trong cùng một cửa sổ.
        string bg = Environment.GetEnvironmentVariable("AVAPERF_BG");
        // The background drawing's tab is not closed here, so every later file is measured with it
        // still open beside it.
        if (!string.IsNullOrEmpty(bg) && System.IO.File.Exists(bg))
        {
            await w.OpenPath(bg);
            // OpenPath can return after the first phase while OpenRestTask is still building, so
            // that task is awaited before settling and reading the heap.
            if (w.OpenRestTask != null) await w.OpenRestTask;
            await settle(120000);
            log.AppendLine("  mở sẵn " + System.IO.Path.GetFileName(bg) + ": heap " + heap() + " MB");
        }
        foreach (var dwg in files)
        {
            // A missing file is reported and skipped, and the remaining files still run.
            if (!System.IO.File.Exists(dwg)) { Ok(false, "không có " + dwg); continue; }
            var name = System.IO.Path.GetFileNameWithoutExtension(dwg);
            // The size is kept fractional for the report, e.g. 3,145,728 bytes gives 3.0 MB.
            double fileMb = new System.IO.FileInfo(dwg).Length / 1048576.0;
            // Collecting first keeps garbage left from the previous file out of the m0/h0
            // baseline.
            GC.Collect(); GC.WaitForPendingFinalizers();
            long m0 = mem(), h0 = heap();
            // The stall probe starts before the open so that its result covers both open phases
            // and the final drawing.
            var st = new Stall();
            // Đồng hồ chạy từ khi gọi OpenPath.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // These are cleared because the wait loop below detects the first phase by
            // OpenRestTask becoming non-null. A task left over from the previous open would end
            // that wait at once.
            w.OpenRestTask = null; w.OpenFullMs = 0;
            // Đợi tới khi hiện hình trước (pha 1) hoặc mở xong hẳn.
            var openT = w.OpenPath(dwg);
            while (!openT.IsCompleted && w.OpenRestTask == null) await Task.Delay(5);
            string longNote = "";
            double tReady;
            // A still-pending open task means the first phase is on screen and the rest is
            // building, so tReady is taken after settling. Otherwise the drawing opened in one
            // step, and -1 marks tReady to be filled in later.
            if (!openT.IsCompleted)
            {
                await settle(120000);
                tReady = sw.Elapsed.TotalMilliseconds;       // bấy giờ mới đúng là "thấy hình trọn"
                // While the rest still builds, this checks that one wheel notch changes the scale
                // K, that starting LINE leaves the controller idle, and that the view reports
                // NavigateOnly. The notch out restores the zoom before measuring continues.
                if (!openT.IsCompleted)
                {
                    // Phần còn lại dựng ở nền: phóng vẫn được, lệnh phải bị chặn.
                    double k0x = w.View.View.K;
                    w.View.Wheel(w.View.View.W * 0.5, w.View.View.H * 0.5, +1);
                    bool zoomMid = w.View.View.K != k0x;
                    w.StartCmd("LINE");
                    bool cmdIdle = w.Ctl.IsIdle;
                    w.View.Wheel(w.View.View.W * 0.5, w.View.View.H * 0.5, -1);
                    longNote = "; trong lúc dựng phần còn lại: phóng " + (zoomMid ? "được" : "KHÔNG được")
                        + ", lệnh " + (cmdIdle ? "bị chặn" : "KHÔNG bị chặn");
                    Ok(zoomMid && cmdIdle && w.View.NavigateOnly, name + ": pha 2 chỉ xem" + longNote);
                }
            }
            else tReady = -1;
            bool opened = await openT;
            // Captured now because the reopen further down reads OpenPreviewKind again for
            // comparison.
            string snapKind0 = w.OpenPreviewKind;               // loại ảnh lúc mở lần đầu
            // Ở lượt đo ảnh lúc mở, đợi cả ảnh ấy xong.
            if (MainWindow.OpenSnapTest && w.OpenSnapTask != null) await w.OpenSnapTask;
            await settle(120000);
            if (tReady < 0) tReady = sw.Elapsed.TotalMilliseconds;  // bản vẽ tí hon: không có pha hai
            // tFirst is read after the final settle, so it spans the whole build. It is printed
            // only when OpenFullMs is above zero.
            double tFirst = sw.Elapsed.TotalMilliseconds;
            // Stopping after the settle counts stalls during the last drawing pass as part of the
            // open.
            double stOpen = st.Stop();
            if (!opened || w.Doc == null) { Ok(false, name + ": không mở được"); continue; }
            var v = w.View;
            log.AppendLine("  khung vẽ " + v.View.W + " × " + v.View.H + " điểm ảnh (tỉ lệ màn hình "
                + v.RenderScalingPublic.ToString("0.##", CI) + ")");
            // ents enumerates all document entities. prims is the scene item count, or 0 when
            // there is no scene.
            int ents = w.Doc.Entities.Count(); int prims = v.Scene != null ? v.Scene.Items.Count : 0;
            long mOpen = mem(), hOpen = heap();
            // These first-open figures are copied here for the machine-readable PERF line written
            // at the end of the iteration.
            double rMs = w.OpenReadMs, sMs = w.OpenSceneMs, fMs = v.LastBaseMs;
            // The memory delta is in working-set megabytes, e.g. m0 400 and mOpen 650 print +250
            // MB.
            Ok(true, string.Format(CI,
                "{0} ({1:0.0} MB, {2} đối tượng Model, {3} nét): MỞ {4:0.00} s tới khi thấy hình (đọc {5:0.00} s, dựng cảnh {6:0.00} s, vẽ lần đầu {7} ms)"
                    + (w.OpenFullMs > 0 ? "; DỰNG XONG HẾT " + (tFirst / 1000).ToString("0.00", CI)
                        + " s (hiện hình trước)" : "") + "; giao diện đứng lâu nhất {8} ms ({9} nhịp 15 ms); bộ nhớ +{10} MB",
                name, fileMb, ents, prims, tReady / 1000, w.OpenReadMs / 1000, w.OpenSceneMs / 1000, F(v.LastBaseMs), F(stOpen), st.Ticks, mOpen - m0));
            if (st.Gaps.Count > 0) log.AppendLine("  khoảng đứng khi mở " + name + ": " + string.Join("; ", st.Gaps));
            // A null snapshot is skipped silently, and the test continues without the image.
            using (var bmp = v.Snapshot(true)) if (bmp != null) SavePng(bmp, System.IO.Path.Combine(dir, "perf_" + name + "_full.png"));
            // Đo di chuột
            var p = System.Diagnostics.Stopwatch.StartNew();
            // The first move is timed apart from the 30 that follow, so any one-off cost on first
            // hover does not inflate the average.
            w.Ctl.OnMove(v.View.W * 0.5, v.View.H * 0.5);               // lần đầu
            double tMove1 = p.Elapsed.TotalMilliseconds;
            p.Restart();
            // Moves step 9 px right and 5 px down from (0.3W, 0.4H). The total is divided by 30
            // for a per-move average.
            for (int i = 0; i < 30; i++) w.Ctl.OnMove(v.View.W * 0.3 + i * 9, v.View.H * 0.4 + i * 5);
            double tMove = p.Elapsed.TotalMilliseconds / 30;
            // Ảnh CŨ co giãn ngay sau một nấc lăn so với ảnh MỚI ở cùng khung,
            // sau khi vẽ đủ — số càng thấp càng lệch nhiều.
            Func<string, Task<double>> zoomMatch = async tag =>
            {
                // The off-centre anchor (0.47W, 0.52H) makes a scaled old image visibly differ
                // from a new render if the zoom centre is applied wrongly. The stale shot is taken
                // before any wait, so it shows the old image stretched to the new frame.
                v.Wheel(v.View.W * 0.47, v.View.H * 0.52, +1);          // một nấc vào
                var stale = v.Snapshot(false);                          // đúng thời điểm khung mới vừa đến
                await settle(60000);
                var fresh = v.Snapshot(false);
                // Below 0.85 both images are saved for inspection. Both are disposed either way,
                // and the notch out plus settle returns the view to where it started.
                double m = BlockMatch(stale, fresh);
                if (m < 0.85 && stale != null && fresh != null)
                { SavePng(stale, System.IO.Path.Combine(dir, "perf_" + name + "_" + tag + "_cu.png"));
                  SavePng(fresh, System.IO.Path.Combine(dir, "perf_" + name + "_" + tag + "_moi.png")); }
                stale?.Dispose(); fresh?.Dispose();
                v.Wheel(v.View.W * 0.47, v.View.H * 0.52, -1);          // trở lại khung cũ
                await settle(60000);
                return m;
            };
            double match = await zoomMatch("thang");
            // The view is twisted by 30° (π/6 ≈ 0.5236 rad) and rebuilt once, then SyncRenders is
            // counted only across the twisted zoom. The test passes when the twisted match is
            // within 0.1 of the straight one and no synchronous render happened, e.g. 0.93 and
            // 0.86 pass since 0.86 > 0.83.
            double tw0 = UcsOps.ViewTwist(w.Doc);                      // khung nhìn quay 30°
            UcsOps.SetViewTwist(w.Doc, tw0 + 30 * Math.PI / 180);
            v.InvalidateScene(); await settle(60000);                  // dựng 1 lần cho khung quay
            int sync0 = v.SyncRenders;
            double matchTw = await zoomMatch("quay");
            int syncTw = v.SyncRenders - sync0;
            // Restoring the twist and rebuilding leaves later steps on the untwisted view.
            UcsOps.SetViewTwist(w.Doc, tw0);
            v.InvalidateScene(); await settle(60000);
            Ok(matchTw > match - 0.1 && syncTw == 0, $"{name}: ảnh cũ co giãn sau một nấc lăn trùng ảnh vẽ đúng — khung thẳng "
                + (match * 100).ToString("0.0", CI) + " %, khung QUAY 30° " + (matchTw * 100).ToString("0.0", CI) + " % ô 8×8 có nét; lăn trên khung quay vẽ đồng bộ " + syncTw + " lần (phải 0 — vẽ ở luồng phụ)");
            // ZOOM: tám nấc vào, tám nấc ra — đo khung đầu, đúng chỗ, nét lại.
            var stz = new Stall();
            // nz ends at 16 every time (two directions × eight notches), so the averages below
            // never divide by zero.
            double firstMax = 0, firstSum = 0, sharpMax = 0, sharpSum = 0, posMax = 0, posSum = 0; int nz = 0;
            // Resetting here makes the frame and base maxima printed in the ZOOM report cover the
            // zoom, burst and pan steps only.
            v.MaxBaseMs = 0; v.MaxFrameMs = 0;
            foreach (int dirz in new[] { 1, -1 })                        // trong, ngoài — cả hai nhịp lăn
            for (int i = 0; i < 8; i++)
            {
                // All three times come from one stopwatch read in sequence, so tf ≤ tp ≤ full. A
                // frame that never arrives caps tf near 5000 ms.
                int f0 = v.Frames;
                var s1 = System.Diagnostics.Stopwatch.StartNew();
                v.Wheel(v.View.W * 0.47, v.View.H * 0.52, dirz);
                // Đợi khung mới dán lên, tối đa 5 s.
                while (v.Frames == f0 && s1.ElapsedMilliseconds < 5000) await Task.Delay(1);
                double tf = s1.Elapsed.TotalMilliseconds;     // ảnh của khung mới dán lên
                while (!v.AtView && s1.ElapsedMilliseconds < 60000) await Task.Delay(1);
                double tp = s1.Elapsed.TotalMilliseconds;     // đúng chỗ & chi tiết đủ: cái người dùng đợi
                await settle(60000);                          // nét thật khi ngừng hẳn
                double full = s1.Elapsed.TotalMilliseconds;
                firstMax = Math.Max(firstMax, tf); firstSum += tf;
                posMax = Math.Max(posMax, tp); posSum += tp;
                sharpMax = Math.Max(sharpMax, full); sharpSum += full; nz++;
            }
            // stz spans all 16 notches, including each one's settle.
            double stZoom = stz.Stop();
            using (var bmp = v.Snapshot(true)) if (bmp != null) SavePng(bmp, System.IO.Path.Combine(dir, "perf_" + name + "_zoom.png"));
            // Lăn LIÊN TỤC mười hai nấc, rồi ngừng.
            string burst = "";
            // Each burst sends 12 notches 16 ms apart in one direction. The wait times tp and full
            // start after the last notch, not the first.
            foreach (int bd in new[] { 1, -1 })
            {
                int f0 = v.FreshFrames, f1 = v.StaleFrames, dr0 = v.DraftRenders;
                var stb = new Stall();
                for (int i = 0; i < 12; i++) { v.Wheel(v.View.W * 0.47, v.View.H * 0.52, bd); await Task.Delay(16); }
                var s1 = System.Diagnostics.Stopwatch.StartNew();
                while (!v.AtView && s1.ElapsedMilliseconds < 60000) await Task.Delay(1);        // đúng chỗ & chi tiết đủ
                double tp = s1.Elapsed.TotalMilliseconds;
                // Ảnh nháp lúc vừa đúng chỗ (chỉ khi lăn ra), chụp trước khi nét đủ.
                var nhap = bd < 0 && v.IsDraft ? v.Snapshot(false) : null;
                await settle(60000);                          // nét đủ trên chỗ sau cùng
                double full = s1.Elapsed.TotalMilliseconds;
                double stb_ = stb.Stop();
                if (nhap != null)
                {
                    SavePng(nhap, System.IO.Path.Combine(dir, "perf_" + name + "_nhap.png")); nhap.Dispose();
                    using var du = v.Snapshot(false); if (du != null) SavePng(du, System.IO.Path.Combine(dir, "perf_" + name + "_du.png"));
                }
                // fresh plus stale is the number of frames shown during the burst, e.g. 5 fresh
                // and 7 stale print "5 / 12".
                int fresh = v.FreshFrames - f0, stale = v.StaleFrames - f1;
                burst += (burst.Length > 0 ? "; " : "") + (bd > 0 ? "vào" : "ra") + ": khung đúng chỗ " + fresh
                      + " / " + (fresh + stale) + ", nháp " + (v.DraftRenders - dr0)
                      + " lần, sau nấc cuối đúng chỗ " + F(tp) + " ms / nét đủ " + F(full) + " ms, đứng lâu nhất " + F(stb_) + " ms";
                log.AppendLine(string.Format(CI,
                    "BURST {0} {1} fresh={2} stale={3} drafts={4} pos={5:0} sharp={6:0} stall={7:0}",
                    name, bd > 0 ? "in" : "out", fresh, stale, v.DraftRenders - dr0, tp, full, stb_));
            }
            // This result is reported as passed unconditionally; it only carries the burst
            // figures.
            Ok(true, name + ": LĂN LIÊN TỤC 12 nấc / 16 ms — " + burst);
            // TRƯỢT: mười bước dời khung nhìn
            var stp = new Stall();
            var sp = System.Diagnostics.Stopwatch.StartNew();
            // Ten pan steps of (-60, 25) 16 ms apart. tPan includes the final settle.
            for (int i = 0; i < 10; i++) { v.TestPan(-60, 25); await Task.Delay(16); }
            await settle(60000);
            double tPan = sp.Elapsed.TotalMilliseconds;
            double stPan = stp.Stop();
            Ok(true, string.Format("{0}: ZOOM 16 nấc — khung hình đầu trung bình {1} ms (lâu nhất {2}), đúng chỗ trung bình {3} ms (lâu nhất {4}), nét lại trung bình {5} ms (lâu nhất {6}), ghép khung lâu nhất {7} ms, vẽ nền lâu nhất {8} ms, giao diện đứng lâu nhất {9} ms; TRƯỢT 10 bước + nét lại {10} ms (đứng lâu nhất {11} ms); di chuột lần đầu {12} ms, sau đó {13} ms / lần; đối tượng dưới con trỏ {14} nét",
                name, F(firstSum / nz), F(firstMax), F(posSum / nz), F(posMax), F(sharpSum / nz), F(sharpMax), F(v.MaxFrameMs), F(v.MaxBaseMs), F(stZoom), F(tPan), F(stPan), F(tMove1), tMove.ToString("0.00", CI), w.Ctl.HoverPrimCount));
            var sx = System.Diagnostics.Stopwatch.StartNew();
            // The zoom-extents time includes waiting for the view to settle.
            v.ZoomExtents(); await settle(60000); double tZe = sx.Elapsed.TotalMilliseconds;
            // Vẽ lại hình: đo riêng
            await AvaTestRedraw.Run(w, dir, log, Ok, name);
            // PROF riêng của REGEN: chia thời gian Ed.Regen theo từng phần.
            if (Environment.GetEnvironmentVariable("LORLEFEN_REGENPROF") == "1")
            {
                // Prof is replaced with an empty dictionary before Regen and set back to null
                // afterwards. Entries whose keys start with "Update" are summed, and the rest of
                // the Regen time is reported as remainder, e.g. 800 ms total with 650 in updates
                // leaves 150 ms.
                CadEditor.Prof = new Dictionary<string, double>();
                var swp = System.Diagnostics.Stopwatch.StartNew();
                w.Ed.Regen();
                double regenMs = swp.Elapsed.TotalMilliseconds;
                var prof = CadEditor.Prof;
                CadEditor.Prof = null;
                double updates = prof.Where(kv => kv.Key.StartsWith("Update")).Sum(kv => kv.Value);
                log.AppendLine("  REGENPROF " + name + ": Ed.Regen " + F(regenMs) + " ms = "
                    + string.Join(", ", prof.Where(kv => kv.Key.StartsWith("Update")).Select(kv => kv.Key + " " + F(kv.Value)))
                    + "; còn lại (Changed của cửa sổ…) " + F(regenMs - updates) + " ms");
                await settle(120000);
            }
            // REGEN, rồi đóng thẻ, mở lại và đếm heap.
            var stg = new Stall();
            sx.Restart();
            // The 30 ms pause lets the command start before RegenBusy is sampled, so regenBg
            // records whether the regen went to the background. The busy wait is capped at 300 s.
            w.Ctl.Submit("REGEN"); await Task.Delay(30);
            bool regenBg = w.RegenBusy;
            while (w.RegenBusy && sx.ElapsedMilliseconds < 300000) await Task.Delay(10);
            double stRegenBusy = stg.Stop();
            var stg2 = new Stall();                         // cả nét xem lại sau khi ngưng cũng đếm
            await settle(120000);
            double tRegen = sx.Elapsed.TotalMilliseconds;
            // The regen stall is the larger of the stall while busy and the stall during the
            // follow-up settle.
            double stRegen = Math.Max(stRegenBusy, stg2.Stop());
            if (regenBg) log.AppendLine("  REGEN nền " + name + ": đứng lâu nhất trong lúc dựng "
                + F(stRegenBusy) + " ms, sau khi xong " + F(stg2.Max) + " ms");
            // Only weak references are held, so this check does not itself keep the document,
            // editor or model scene alive after the tab closes.
            var wDoc = new WeakReference(w.Doc); var wEd = new WeakReference(w.Ed); var wCs = new WeakReference(w.Ed.ModelCs);
            int trims0 = w.Trims;
            var stc = new Stall();
            sx.Restart();
            w.CloseTab(w.Cur);                                        // đóng chủ động
            double tClose = sx.Elapsed.TotalMilliseconds;
            // Waits up to 100 × 50 ms = 5 s for the trim counter to rise. tTrim stays -1 when it
            // never does.
            for (int i = 0; i < 100 && w.Trims == trims0; i++) await Task.Delay(50);   // thu dọn trả heap về, mỗi tab một lần
            double stClose = stc.Stop();
            double tTrim = w.Trims > trims0 ? w.LastTrimMs : -1;
            // Working set is read before the forced collections, and the heap figure after them.
            long mEnd = mem();
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            long hEnd = heap();
            // A leak is reported if any of the three objects survive two collections with
            // finalizers run between them. LEAKPATH=1 appends the path from LeakOf.
            if (wDoc.IsAlive || wEd.IsAlive || wCs.IsAlive) Ok(false, "RÒ " + name + ": sau khi đóng vẫn sống — tài liệu "
                + wDoc.IsAlive + ", CadEditor " + wEd.IsAlive + ", cảnh " + wCs.IsAlive
                + (Environment.GetEnvironmentVariable("LORLEFEN_LEAKPATH") == "1" ? "\n    " + LeakOf(wDoc, wEd, wCs, w) : ""));
            // Mở lại rồi đóng tiếp + đếm heap.
            sx.Restart();
            var st2 = new Stall();
            // The reopen time includes settling.
            bool re = await w.OpenPath(dwg);
            await settle(120000);
            double tReopen = sx.Elapsed.TotalMilliseconds;
            double stReopen = st2.Stop();
            // Passes when the reopen showed a "khung" preview, or when the file is below
            // OpenPreviewMinMb and no such preview is expected.
            if (MainWindow.OpenSnapTest) Ok(w.OpenPreviewKind == "khung" || fileMb < MainWindow.OpenPreviewMinMb,
                name + ": ảnh lúc mở — lần đầu " + (snapKind0 == "" ? "không" : snapKind0)
                + ", MỞ LẠI " + (w.OpenPreviewKind == "" ? "không" : w.OpenPreviewKind + " sau " + F(w.OpenPreviewMs) + " ms")
                + " (mở lại xong " + F(tReopen) + " ms)");
            // Lưu ở khung nhìn khác rồi mở lại: khung nhìn phải trở về đúng chỗ.
            if (MainWindow.OpenSnapTest && re && w.Cur != null && fileMb >= MainWindow.OpenPreviewMinMb)
            {
                if (w.OpenRestTask != null) await w.OpenRestTask;   // đợi xong trước khi lưu khung nhìn này
                // Two notches in around (0.3W, 0.6H) move the view off its opening position before
                // Cx, Cy and K are recorded.
                v.Wheel(v.View.W * 0.3, v.View.H * 0.6, +2);    // 2 nấc
                await settle(60000);
                double cx = v.View.Cx, cy = v.View.Cy, k0 = v.View.K;
                string copy = System.IO.Path.Combine(dir, "luu_" + System.IO.Path.GetFileName(dwg));
                bool saved = w.SaveTo(copy);
                // Polls up to 100 × 50 ms = 5 s for the .txt beside the cached snapshot path, then
                // waits a further 300 ms before closing.
                for (int i = 0; i < 100; i++)                       // đợi các mẩu khung lưu xong (ảnh + toạ độ)
                {
                    string snk = System.IO.Path.Combine(Thumbs.Dir, "khungmo", System.IO.Path.GetFileNameWithoutExtension(Thumbs.CachePath(copy)));
                    if (System.IO.File.Exists(System.IO.Path.ChangeExtension(snk, ".txt"))) break;   // toạ độ lưu cuối cùng
                    await Task.Delay(50);
                }
                await Task.Delay(300);
                w.CloseTab(w.Cur);
                bool re2 = await w.OpenPath(copy);
                await settle(120000);
                // The centre shift in drawing units times K gives pixels, taking the larger axis,
                // e.g. 0.01 off at K 150 is 1.5 px and passes the < 2 check. dR is the relative
                // scale change, e.g. 100.05 against 100 gives 0.0005, under 0.001.
                double dPix = Math.Max(Math.Abs(v.View.Cx - cx), Math.Abs(v.View.Cy - cy)) * v.View.K;
                double dR = Math.Abs(v.View.K / k0 - 1);
                Ok(saved && re2 && w.OpenPreviewKind == "khung" && dPix < 2 && dR < 0.001,
                    name + ": lưu ở khung nhìn khác → mở lại: ảnh " + (w.OpenPreviewKind == "" ? "không" : w.OpenPreviewKind + " sau " + F(w.OpenPreviewMs) + " ms")
                    + ", khung nhìn lệch " + dPix.ToString("0.0", CI) + " điểm ảnh / tỉ lệ " + (dR * 100).ToString("0.000", CI) + " %");
                if (w.Cur != null) w.CloseTab(w.Cur);        // đóng bản in — lượt này chỉ KIỂM
                // Dọn bản lưu vừa kiểm
                try { System.IO.File.Delete(copy); System.IO.File.Delete(System.IO.Path.ChangeExtension(copy, ".bak")); } catch { }
            }
            WeakReference rDoc2 = null, rEd2 = null, rCs2 = null;
            // The second leak check runs only when the reopen succeeded and a tab is open.
            if (re && w.Cur != null)
            {
                rDoc2 = new WeakReference(w.Doc); rEd2 = new WeakReference(w.Ed); rCs2 = new WeakReference(w.Ed.ModelCs);
                w.CloseTab(w.Cur);
            }
            GC.Collect(); GC.WaitForPendingFinalizers();
            if (rDoc2 != null)                                   // tab vừa mở phải đi theo y như lần đầu
            { for (int i = 0; i < 40 && (rDoc2.IsAlive || rEd2.IsAlive || rCs2.IsAlive); i++) { await Task.Delay(50); GC.Collect(); GC.WaitForPendingFinalizers(); }
              if (rDoc2.IsAlive || rEd2.IsAlive || rCs2.IsAlive) Ok(false, "RÒ " + name + " (mở lại rồi đóng): vẫn sống — tài liệu "
                  + rDoc2.IsAlive + ", CadEditor " + rEd2.IsAlive + ", cảnh " + rCs2.IsAlive
                  + (Environment.GetEnvironmentVariable("LORLEFEN_LEAKPATH") == "1" ? "\n    " + LeakOf(rDoc2, rEd2, rCs2, w) : "")); }
            // Summary of the extents, regen, close, memory and reopen figures. Heap and working
            // set print as before-open / at-open / after-close.
            Ok(true, name + ": XEM HẾT " + F(tZe) + " ms; REGEN " + (regenBg ? "ở luồng nền " : "") + F(tRegen) + " ms (đứng lâu nhất " + F(stRegen) + " ms); ĐÓNG thẻ " + F(tClose) + " ms (đứng lâu nhất " + F(stClose) + " ms; thu dọn trả bộ nhớ "
                + (tTrim < 0 ? "không chạy" : F(tTrim) + " ms") + "), heap .NET trước mở / lúc mở / sau đóng " + h0 + " / " + hOpen + " / " + hEnd + " MB (working set " + m0 + " / " + mOpen + " / " + mEnd + " MB); MỞ LẠI lần hai "
                + (tReopen / 1000).ToString("0.00", CI) + " s (đứng lâu nhất " + F(stReopen) + " ms)");
            // The PERF line uses culture CI so its numbers parse the same on any machine. open is
            // tReady, and first is the first-open base render time.
            log.AppendLine(string.Format(CI,
                "PERF {0} mb={1:0.0} ents={2} prims={3} open={4:0} read={5:0} scene={6:0} first={7:0} stallOpen={8:0} zoomFirst={9:0.0}/{10:0.0} zoomSharp={11:0}/{12:0} stallZoom={13:0} pan={14:0} ze={15:0} regen={16:0} close={17:0} reopen={18:0} memOpen={19} memClosed={20} heap={21}/{22}/{23} trim={24:0} zoomPos={25:0.0}/{26:0.0}",
                name, fileMb, ents, prims, tReady, rMs, sMs, fMs, stOpen, firstSum / nz, firstMax, sharpSum / nz, sharpMax, stZoom, tPan, tZe, tRegen, tClose, tReopen, mOpen, mEnd, h0, hOpen, hEnd, tTrim, posSum / nz, posMax));
            // Clearing the weak references ends the iteration without carrying them into the next
            // file.
            rDoc2 = null; rEd2 = null; rCs2 = null;
        }
        // PeakWorkingSet64 is the process-lifetime peak, so it covers the background drawing and
        // all files.
        log.AppendLine("  bộ nhớ đỉnh " + (proc.PeakWorkingSet64 / 1048576) + " MB");
    }
}
