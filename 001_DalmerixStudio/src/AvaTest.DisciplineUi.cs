/*
 * For each drawing file, this measures how well the window keeps responding while a discipline
 * dialog opens and while the discipline view is switched. It writes the timings to the log and
 * reports pass or fail through Ok. Each file is opened and settled first. Then a DialogProbe,
 * sharing one WinScope with the other files, is hooked into AvaUi.DialogShown, the dialog command
 * is sent, and the loop polls until the probe marks itself done. Afterwards eight view switches
 * are timed, the discipline is reset and the tab is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Dalmerix.Studio;

internal static partial class AvaTest
{
    /// <summary>BOMONUI: giao diện lúc mở hộp thoại — ảnh đầu, gán KC, đổi khung KT.</summary>
    static async Task TestUiDisciplineTimes(MainWindow w, string dir, string[] files, Action<bool, string> Ok, StringBuilder log)
    {
        var scope = new WinScope();
        scope.w = w;
        shotDir = dir;
        Func<int, Task> settle = scope.Settle;
        foreach (string item in files)
        {
            var probe = new DialogProbe();
            probe.scope = scope;
            string name = Path.GetFileNameWithoutExtension(item);
            // A missing file is reported as a failure and skipped, so the remaining files still
            // run.
            if (!File.Exists(item))
            {
                Ok(false, "không có " + item);
                continue;
            }
            Stopwatch sw = Stopwatch.StartNew();
            bool ok = await w.OpenPath(item, false);
            await settle(120000);
            // tOpen includes the settle wait after OpenPath, not only the load itself.
            double tOpen = sw.Elapsed.TotalMilliseconds;
            if (!ok || w.Doc == null || w.Ed.ModelCs == null)
            {
                Ok(false, name + ": không mở được");
                continue;
            }
            ACadSharp.CadDocument doc = w.Doc;
            CadScene cs = w.Ed.ModelCs;
            // These references are kept so that, after the dialog, reference equality shows
            // whether the scene's hidden-layer array or view-layer delegate was replaced; keep is
            // false if either changed.
            bool[] snapH = cs.Scene.LayerHidden;
            Func<string, int> snapLv = cs.ViewLayer;
            // probe.big is the layer with the highest entity count; First throws if LayerCounts
            // yields nothing.
            probe.big = DisciplineView.LayerCounts(doc).OrderByDescending(kv => kv.Value).First().Key;
            probe.tShown = -1.0;
            probe.stOpen = -1.0;
            // Row n of r holds elapsed time and longest stall for step n of steps.
            probe.r = new double[3, 2];
            probe.work = new long[3];
            probe.info = new string[3];
            probe.pf = new string[3];
            probe.done = false;
            // Runs only when BOMONUI_IDLE parses to a positive integer: it waits at most 600 × 50
            // ms = 30 s for the index task, then idles for that many milliseconds, logging gen-2
            // collections and the longest stall.
            if (int.TryParse(Environment.GetEnvironmentVariable("BOMONUI_IDLE") ?? "", out int ms) && ms > 0)
            {
                Task build = cs.Scene.IndexTask;
                for (int k = 0; k < 600 && build != null && !build.IsCompleted; k++)
                {
                    await Task.Delay(50);
                }
                int g = GC.CollectionCount(2);
                var s = new Stall();
                await Task.Delay(ms);
                log.AppendLine("  rảnh " + ms + " ms sau khi mở (chỉ mục xong): GC2 " + (GC.CollectionCount(2) - g) + ", đứng lâu nhất " + F(s.Stop()) + " ms");
            }
            Task idx = cs.Scene.IndexTask;
            string idxAtOpen = idx == null ? "không" : (idx.IsCompleted ? "xong" : "đang dựng");
            int gcOpen = GC.CollectionCount(2);
            probe.sw = Stopwatch.StartNew();
            probe.stall0 = new Stall();
            // The hook must be set before Send so the probe sees the dialog, and it is cleared
            // afterwards so later dialogs do not reach this probe.
            AvaUi.DialogShown = probe.OnShown;
            w.Send("BOMONSOAT");
            // Polls for up to 1200 × 50 ms = 60 s.
            for (int g = 0; g < 1200 && !probe.done; g++)
            {
                await Task.Delay(50);
            }
            AvaUi.DialogShown = null;
            if (!w.Ctl.IsIdle)
            {
                w.Ctl.Escape();
            }
            bool keep = cs.Scene.LayerHidden == snapH && cs.ViewLayer == snapLv;
            string[] steps = new string[3] { "ảnh đầu", "gán " + probe.big + " → KC", "đổi khung KT" };
            List<string> list = new List<string>();
            for (int n = 0; n < 3; n++)
            {
                list.Add(steps[n] + " " + F(probe.r[n, 0]) + " ms (đứng " + F(probe.r[n, 1]) + ", vẽ nền " + probe.work[n] + ": " + probe.pf[n] + ")");
            }
            log.AppendLine("  BOMONUI " + name + ": mở bản vẽ " + F(tOpen) + " ms, " + doc.ModelSpace.Entities.Count + " đối tượng, " + cs.Scene.Items.Count + " nét; hộp hiện sau " + F(probe.tShown) + " ms (đứng " + F(probe.stOpen) + "; chỉ mục chọn lúc mở hộp: " + idxAtOpen + ", GC2 trong cả phiên hộp " + (GC.CollectionCount(2) - gcOpen) + "); " + string.Join("; ", list) + "; " + probe.info[2]);
            double worst = Math.Max(probe.r[0, 1], Math.Max(probe.r[1, 1], probe.r[2, 1]));
            // A pass needs the probe done, the dialog shown, both filter objects unchanged, every
            // step stall under 150 ms, and info for steps 1 and 2 set.
            Ok(probe.done && probe.tShown >= 0.0 && keep && worst < 150.0 && probe.info[1] != null && probe.info[2] != null, name + ": hộp BOMONSOAT — giao diện đứng lâu nhất khi vẽ ảnh xem trước " + F(worst) + " ms (< 150), cảnh khung vẽ giữ bộ lọc " + keep);
            // Four codes are cycled twice; "T" maps to level 0 and the others go through MainView.
            string[] order = new string[8] { "KT", "KC", "DN", "T", "KT", "KC", "DN", "T" };
            List<string> parts = new List<string>();
            double maxCmd = 0.0;
            double sum = 0.0;
            foreach (string code in order)
            {
                int lv = code == "T" ? 0 : DisciplineView.MainView(code);
                int gcCmd = GC.CollectionCount(2);
                var stall = new Stall();
                Stopwatch swCmd = Stopwatch.StartNew();
                w.SetDisciplineUi(lv);
                // cmd times only the synchronous call, ui adds the settle wait, and whole is the
                // longest stall over both.
                double cmd = swCmd.Elapsed.TotalMilliseconds;
                await settle(20000);
                double ui = swCmd.Elapsed.TotalMilliseconds;
                double whole = stall.Stop();
                parts.Add(code + " " + F(cmd) + " / " + F(ui) + " (đứng " + F(whole) + (GC.CollectionCount(2) > gcCmd ? ", GC2" : "") + ")");
                maxCmd = Math.Max(maxCmd, cmd);
                sum += cmd;
            }
            // Resets to level 0 before closing the tab so the next file starts from the default
            // view.
            w.SetDiscipline(0);
            log.AppendLine("  BOMONKHUNG " + name + ": đổi khung (lệnh / tới khi vẽ xong, ms): " + string.Join("; ", parts) + " — lệnh trung bình " + F(sum / order.Length) + ", lâu nhất " + F(maxCmd));
            w.CloseTab(w.Cur, false);
        }
    }
}
