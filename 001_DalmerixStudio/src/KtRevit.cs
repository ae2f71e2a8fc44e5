using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>Cầu nối Revit: Lorlefen chạy một Revit nạp add-in RenvoNix (cài tạm), truyền file việc qua
/// biến môi trường LORLEFEN_REVIT_JOB và đọc kết quả từ ketqua.txt. Lần chạy đầu Revit có thể hỏi tin cậy
/// add-in — cần BẤM MỘT LẦN "Always Load" trong cửa sổ Revit.</summary>
public static class KtRevit
{
    /// <summary>
    /// Matches the AddInId written into the .addin manifest in Run; the two must stay identical for
    /// Revit to treat them as the same add-in.
    /// </summary>
    public const string AddinId = "6F3A2C1E-9D4B-4E7A-B2C8-0D5E1A7F3B91";
    public sealed class Install { public int Year; public string Dir, Exe; }
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, nint l);
    delegate bool EnumProc(nint h, nint l);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder s, int n);

    /// <summary>Revit đã cài (Revit.exe).</summary>
    public static List<Install> Find()
    {
        var list = new List<Install>();
        // The literal path covers the case where the special folder resolves elsewhere (e.g. a
        // 32-bit process); Distinct avoids scanning the same root twice.
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"C:\Program Files" }.Distinct())
        {
            var root = Path.Combine(pf, "Autodesk");
            if (!Directory.Exists(root)) continue;
            // Substring(6) skips "Revit " to leave the four-digit year, e.g. "Revit 2023" gives
            // 2023; the first directory found for a year wins.
            foreach (var dir in Directory.GetDirectories(root, "Revit 20??"))
                if (int.TryParse(Path.GetFileName(dir).Substring(6), out int y) && File.Exists(Path.Combine(dir, "Revit.exe")) &&
                    !list.Any(i => i.Year == y))
                    list.Add(new Install { Year = y, Dir = dir, Exe = Path.Combine(dir, "Revit.exe") });
        }
        return list.OrderByDescending(i => i.Year).ToList();
    }
    /// <summary>Bản dùng được: 2021..2024 (net48 bridge).</summary>
    public static Install? Usable() => Find().FirstOrDefault(i => i.Year >= 2021 && i.Year <= 2024);

    /// <summary>RenvoNix.dll (net48) đính kèm với Lorlefen.exe hoặc do build.ps1 đặt trong RevitBridge/bin.</summary>
    public static string? BridgeDll()
    {
        var roots = new List<string> { Path.Combine(AppContext.BaseDirectory, "Revit", "RenvoNix.dll") };
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up at most six parent levels from the app folder, checking RevitBridge/bin at
        // each, after the bundled Revit folder.
        for (int i = 0; i < 6 && d != null; i++, d = d.Parent)
            roots.Add(Path.Combine(d.FullName, "RevitBridge", "bin", "RenvoNix.dll"));
        return roots.FirstOrDefault(File.Exists);
    }

    /// <summary>Thư mục làm việc tạm; dọn các thư mục con cũ hơn 2 ngày mỗi lần gọi.</summary>
    public static string WorkRoot()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "revit");
        Directory.CreateDirectory(root);
        // Cleanup failures (files locked by a running Revit) are ignored so the work root is still
        // returned.
        try { foreach (string d in Directory.GetDirectories(root)) if (Directory.GetLastWriteTime(d) < DateTime.Now.AddDays(-2)) Directory.Delete(d, true); } catch { }
        return root;
    }

    /// <summary>Cửa sổ nào của tiến trình Revit đang mở? — Revit CHỜ hỏi tin cậy hay một hộp thoại khác
    /// → báo rõ "chờ hộp thoại", không im lặng cho tới hết timeout.</summary>
    public static string? WaitingDialog(int pid)
    {
        var titles = new List<string>();
        try
        {
            EnumWindows((h, l) =>
            {
                GetWindowThreadProcessId(h, out uint p2);
                if ((int)p2 == pid && IsWindowVisible(h))
                {
                    var sb = new StringBuilder(256); GetWindowText(h, sb, 256);
                    if (sb.Length > 0) titles.Add(sb.ToString());
                }
                return true;
            }, 0);
        }
        catch { return null; }
        string? dlg = titles.FirstOrDefault(s => s.IndexOf("Unsigned", StringComparison.OrdinalIgnoreCase) >= 0
                                              || s.IndexOf("Security", StringComparison.OrdinalIgnoreCase) >= 0);
        if (dlg != null) return $"Revit hỏi tin cậy add-in cầu nối Lorlefen (\"{dlg}\") — bấm \"Always Load\" trong cửa sổ Revit (một lần cho mỗi bản cầu nối)";
        // Any other visible titled window that is not the main Revit window or the splash screen
        // is treated as a blocking dialog.
        dlg = titles.FirstOrDefault(s => !s.StartsWith("Autodesk Revit", StringComparison.OrdinalIgnoreCase) && s.IndexOf("Splash", StringComparison.OrdinalIgnoreCase) < 0);
        return dlg == null ? null : $"Revit đang chờ hộp thoại \"{dlg}\" — xem cửa sổ Revit";
    }

    /// <summary>Chạy Revit với add-in cầu nối RenvoNix (cài tạm nếu chưa có, xóa sau khi xong):
    /// job (kèm khóa out) ghi ra viec.txt dạng key=value, ketqua.txt (tab-sep) đọc về. progress được gọi
    /// mỗi 5 giây (tên hộp thoại đang chờ hoặc thời gian chạy). Revit chưa thoát thì chờ rồi Kill.</summary>
    public static Dictionary<string, List<string>> Run(Dictionary<string, string> job, int timeoutSec, out string? err, Action<string>? progress = null)
    {
        err = null;
        var res = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var inst = Usable();
        if (inst == null) { err = Find().Count > 0 ? $"Revit {Find()[0].Year} chạy .NET 8 — cầu nối Lorlefen hiện hỗ trợ Revit 2021–2024" : "Máy chưa cài Revit 2021–2024"; return res; }
        string? dll = BridgeDll();
        if (dll == null) { err = "Thiếu RenvoNix.dll (RevitBridge\\build.ps1)"; return res; }
        // Millisecond timestamp gives each run its own folder, which WorkRoot later removes once
        // older than 2 days.
        string dir = Path.Combine(WorkRoot(), "viec_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
        Directory.CreateDirectory(dir);
        string jobFile = Path.Combine(dir, "viec.txt"), outFile = Path.Combine(dir, "ketqua.txt");
        // Copied with a case-insensitive comparer so the caller's dictionary is not changed and
        // any caller-supplied "out" key, in any casing, is replaced by this run's result path.
        job = new(job, StringComparer.OrdinalIgnoreCase); job["out"] = outFile;
        // Written without a BOM so the first key is read without stray bytes; values containing
        // newlines would split into extra lines.
        File.WriteAllText(jobFile, string.Join("\n", job.Select(kv => kv.Key + "=" + kv.Value)), new UTF8Encoding(false));
        string iDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", inst.Year.ToString());
        string addin = Path.Combine(iDir, "RenvoNix.addin");
        bool installed = false;
        Process? proc = null;
        try
        {
            // Cài tạm: addin trỏ thẳng tới DLL cầu nối tại chỗ; chỉ xóa lại nếu do ta tạo.
            if (!File.Exists(addin))
            {
                Directory.CreateDirectory(iDir);
                File.WriteAllText(addin, $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<RevitAddIns>\r\n  <AddIn Type=\"Application\">\r\n    <Name>Lorlefen Bridge</Name>\r\n    <Assembly>{System.Security.SecurityElement.Escape(dll)}</Assembly>\r\n    <AddInId>6F3A2C1E-9D4B-4E7A-B2C8-0D5E1A7F3B91</AddInId>\r\n    <FullClassName>RenvoNix.App</FullClassName>\r\n    <VendorId>LORLEFEN</VendorId>\r\n    <VendorDescription>Lorlefen (vendor.example)</VendorDescription>\r\n  </AddIn>\r\n</RevitAddIns>\r\n", new UTF8Encoding(true));
                installed = true;
            }
            var psi = new ProcessStartInfo(inst.Exe) { UseShellExecute = false, WorkingDirectory = inst.Dir };
            psi.Environment["LORLEFEN_REVIT_JOB"] = jobFile;
            proc = Process.Start(psi);
            var sw = Stopwatch.StartNew();
            bool ok = false;
            string? dlg = null;
            while (sw.Elapsed.TotalSeconds < timeoutSec)
            {
                Thread.Sleep(1000);
                // The result file may be read while the bridge is still writing it, so IO errors
                // are swallowed and retried on the next one-second tick; only the "done\t1" line
                // marks completion.
                try { if (File.Exists(outFile)) ok = File.ReadAllText(outFile).Contains("done\t1"); } catch { }
                if (ok || proc.HasExited) break;
                // Revit CHỜ hộp thoại (cửa sổ có tiêu đề nhận ra được) → báo thay vì im lặng tới hết timeout.
                if ((int)sw.Elapsed.TotalSeconds % 5 == 0 && WaitingDialog(proc.Id) is { } d) { dlg = d; progress?.Invoke(dlg); }
                else if ((int)sw.Elapsed.TotalSeconds % 5 == 0) progress?.Invoke("Revit đang chạy " + (int)sw.Elapsed.TotalSeconds + " s");
            }
            // The error is set before waiting for exit, so HasExited reflects the state at loop
            // end, not after the Kill below.
            if (!ok) err = proc.HasExited ? "Revit thoát mà không có kết quả" : $"Quá {timeoutSec} s chưa xong" + (dlg != null ? " — " + dlg : " (Revit có thể đang chờ hộp thoại — vd. tải add-in chưa ký: bấm Always Load)");
            if (!proc.HasExited)
            {
                // On success Revit gets up to 90 s to close on its own; otherwise only 1 s before
                // Kill, since it is already judged stuck or failed.
                if (!proc.WaitForExit(ok ? 90000 : 1000)) { try { proc.Kill(); } catch { } }   // xong thì chờ Revit tự thoát, còn thì Kill
            }
            if (File.Exists(outFile))
                foreach (string line in File.ReadAllLines(outFile, Encoding.UTF8))
                {
                    // Lines without a tab, or with an empty key (tab at position 0), are ignored;
                    // the value keeps everything after the first tab, including further tabs.
                    int t = line.IndexOf('\t'); if (t <= 0) continue;
                    string k = line.Substring(0, t), v = line.Substring(t + 1);
                    // Repeated keys accumulate in order, so a key such as "error" can carry
                    // several values; only the first is reported below.
                    if (!res.TryGetValue(k, out var lst)) res[k] = lst = new List<string>();
                    lst.Add(v);
                }
            // An error from the wait loop takes precedence over one reported by the bridge.
            if (err == null && res.ContainsKey("error")) err = res["error"][0];
        }
        catch (Exception ex) { err = ex.Message; }
        finally
        {
            // Only a manifest this call created is deleted, so an add-in installed permanently by
            // the user is left untouched.
            if (installed) try { File.Delete(addin); } catch { }
        }
        return res;
    }
}
