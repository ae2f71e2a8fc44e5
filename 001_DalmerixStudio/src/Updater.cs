using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dalmerix.Studio;

/// <summary>
/// Tự cập nhật Lorlefen từ <c>https://updates.example/tai/lorlefen.json</c>.
///
/// Windows: tải <c>Lorlefen_&lt;ban&gt;_win64.zip</c> → kiểm SHA-256 → giải nén → chạy
/// <c>CaiDat.ps1</c> trong gói (giữ <c>_Gio</c>/<c>_Tri</c>) → mở lại app.
///
/// macOS / Linux: tải <c>Lorlefen_&lt;ban&gt;_osx-arm64.zip</c> (macOS) / <c>…linux-x64.zip</c>
/// (Linux) → kiểm SHA-256 → giải nén → thay nguyên <c>Lorlefen.app</c> (mac) / thư mục cài
/// (Linux) → mở lại. Không động vào <c>Contents/gio|tri</c> (dữ liệu dán sẽ ở đó) nên
/// không mất dữ liệu người dùng. Gói máy Windows không liên quan nên không được tải.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Nguồn cập nhật — có thể đổi bằng biến môi trường <c>LORLEFEN_UPDATE_URL</c>.
    /// Mỗi nền tảng một tệp (<c>lorlefen-osx-arm64.json</c>, <c>lorlefen-linux-x64.json</c>, …)
    /// trỏ tới đúng gói cùng nền. Gói phát hành trước khi có cơ chế này chỉ có
    /// <c>lorlefen.json</c> (Windows) — máy khác trừ về đó cho đến khi cài bản có sẵn.
    /// </summary>
    public static string ManifestUrl
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("LORLEFEN_UPDATE_URL") ?? "";
            if (!string.IsNullOrEmpty(env)) return env;
            return Rid is null ? "https://updates.example/tai/lorlefen.json"
                               : $"https://updates.example/tai/lorlefen-{Rid}.json";
        }
    }
    static HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };

    // ---- nền tảng ---------------------------------------------------------

    /// <summary>
    /// RID của nền tảng đang chạy — <c>null</c> là Windows (bản cài thử nguyên thuỷ).
    /// </summary>
    public static string? Rid = MakeRid();

    private static string? MakeRid()
    {
        if (OperatingSystem.IsWindows()) return null;
        // Unknown systems get a RID that is neither osx- nor linux-, which makes Supported false.
        string os = OperatingSystem.IsMacOS() ? "osx" : OperatingSystem.IsLinux() ? "linux" : "khac";
        Architecture a = RuntimeInformation.ProcessArchitecture;
        string isa = a == Architecture.Arm64 ? "arm64" : a == Architecture.X64 ? "x64" : a.ToString().ToLowerInvariant();
        return os + "-" + isa;
    }

    public static bool IsMac => Rid is not null && Rid.StartsWith("osx-");
    public static bool Supported => Rid is null || Rid.StartsWith("osx-") || Rid.StartsWith("linux-");
    public static string PlatformName => Rid is null
        ? "Windows"
        : IsMac ? (Rid.EndsWith("arm64") ? "macOS (Apple Silicon)" : "macOS (Intel)")
        : Rid.StartsWith("linux-") ? "Linux " + Rid[6..] : Rid;

    /// <summary>Thư mục cài đang chạy — <c>Lorlefen.app</c> (mac) hoặc thư mục cài (Linux).</summary>
    public static string? InstallTarget = FindTarget();

    /// <summary>
    /// Đường dẫn tới thư mục cài trên mac — tức vị trí của <c>Lorlefen.app</c> đang chạy.
    /// Va bundle phải đúng dạng <c>…/xxx.app/Contents/MacOS</c>.
    /// </summary>
    private static string? FindTarget()
    {
        if (Rid is null) return null;
        try
        {
            string dir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            // On Linux the folder holding the executable is replaced as a whole.
            if (!IsMac) return dir;                                  // Linux: thư mục cài chính là thư mục chứa
            var d = new DirectoryInfo(dir);
            DirectoryInfo? gocApp = d.Parent?.Parent;                // …/Contents/MacOS → …/Lorlefen.app
            // Only a layout of …/X.app/Contents/MacOS counts as an installed bundle; running from
            // anywhere else leaves the target null and self-install is refused.
            return d.Name == "MacOS" && gocApp is not null && gocApp.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? gocApp.FullName : null;
        }
        catch { return null; }
    }

    /// <summary>Phiên bản đang chạy.</summary>
    public static string? Current = ReadVersion();

    /// Phiên bản đang chạy — dòng "Phiên bản…" ghi trong app (đối chiếu 20260710-3234e19).
    private static string? ReadVersion()
    {
        try
        {
            string v = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            // Only the leading date and 4-40 lowercase hex characters are kept, so any suffix
            // after the hash is dropped; a non-matching version yields null, which disables update
            // offers.
            Match m = Regex.Match(v, @"^(\d{8})-([0-9a-f]{4,40})");
            return m.Success ? m.Groups[1].Value + "-" + m.Groups[2].Value : null;
        }
        catch { return null; }
    }

    // ---- kiểm tra ---------------------------------------------------------

    public sealed class Info
    {
        public string? Version, Date, File, Url, Sha256, Notes;
        public long Size;
        public bool Newer;
        public string? Error;
    }

    /// <summary>Tên ngày + mã máy trộn nhau không so được — giống <c>ban_moi_hon</c>.</summary>
    public static bool IsNewer(string? remote, string? cur)
    {
        Match a = Regex.Match(remote ?? "", @"^(\d{8})-(\w+)");
        Match b = Regex.Match(cur ?? "", @"^(\d{8})-(\w+)");
        if (!a.Success || !b.Success) return false;
        // Dates are fixed 8-digit strings, so ordinal comparison orders them chronologically. On
        // the same date any differing hash counts as newer, because hashes carry no order;
        // identical strings are never newer.
        int c = string.CompareOrdinal(a.Groups[1].Value, b.Groups[1].Value);
        return c > 0 || (c == 0 && a.Groups[2].Value != b.Groups[2].Value);
    }

    /// <summary>Đọc manifest. Mọi lỗi trả <see cref="Info.Error"/> — không bao giờ ném ra.</summary>
    public static Info Check()
    {
        var info = new Info();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // The tick-based query parameter makes every request URL unique so caches between
            // client and server cannot return a stale manifest.
            using var resp = http.Send(new HttpRequestMessage(HttpMethod.Get, ManifestUrl + (ManifestUrl.Contains("?") ? "&" : "?") + "t=" + DateTime.Now.Ticks), cts.Token);
            // On macOS and Linux a 404 means no per-platform manifest has been published, which is
            // reported separately from other HTTP errors.
            if (Rid is not null && resp.StatusCode == HttpStatusCode.NotFound)
            {
                info.Error = $"Chưa có bản Lorlefen cho {PlatformName} trên updates.example (bản mới có thể chỉ phát hành cho Windows).";
                return info;
            }
            if (!resp.IsSuccessStatusCode)
            {
                info.Error = $"Máy chủ cập nhật trả lỗi HTTP {(int)resp.StatusCode}.";
                return info;
            }
            string json;
            using (var sr = new StreamReader(resp.Content.ReadAsStream(cts.Token))) json = sr.ReadToEnd();

            using var doc = JsonDocument.Parse(json);
            JsonElement j = doc.RootElement;
            string? S(string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            info.Version = S("ban"); info.Date = S("ngay"); info.File = S("tep"); info.Url = S("url");
            info.Sha256 = (S("sha256") ?? "").ToLowerInvariant(); info.Notes = S("ghichu");
            if (j.TryGetProperty("kichthuoc", out var sz) && sz.ValueKind == JsonValueKind.Number) info.Size = sz.GetInt64();

            // A SHA-256 in hex is exactly 64 characters; anything else is rejected before any
            // download, so later comparisons with Sha always have a real digest.
            if (string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.Url) || info.Sha256.Length != 64)
            {
                info.Error = "Tệp mô tả bản cập nhật không đủ thông tin.";
                return info;
            }
            if (string.IsNullOrEmpty(info.File)) info.File = Path.GetFileName(new Uri(info.Url).AbsolutePath);
            // The manifest may name a file with directory parts; keeping only the final name
            // confines the download to WorkDir.
            info.File = Path.GetFileName(info.File);                 // không để manifest ghi đè ra ngoài thư mục
            // When the running version cannot be read, no update is ever offered.
            info.Newer = Current is not null && IsNewer(info.Version, Current);
        }
        catch (Exception ex) { info.Error = "Không đọc được thông tin cập nhật (" + ex.GetBaseException().Message + ")."; }
        return info;
    }

    // ---- tải + cài --------------------------------------------------------

    public static string WorkDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "capnhat");

    /// <summary>
    /// Tải bản mới, kiểm mã, giải nén. Trả về thư mục chứa <c>CaiDat.ps1</c> — hoặc <c>null</c>
    /// kèm <paramref name="err"/>.
    /// </summary>
    public static string? Download(Info i, Action<long, long>? progress, CancellationToken ct, out string? err)
    {
        err = null;
        if (Rid is not null && CannotInstall() is { } ly) { err = ly; return null; }
        try
        {
            Directory.CreateDirectory(WorkDir);
            string file = Path.Combine(WorkDir, i.File!);
            // A file already present with the expected hash is reused, so an interrupted or
            // repeated update does not download again.
            if (!(File.Exists(file) && Sha(file) == i.Sha256))
            {
                // Downloads go to a side file and are only moved onto the final name after length
                // and hash pass, so the final name never holds a partial or unverified package.
                string tmp = file + ".tai";
                using (var req = new HttpRequestMessage(HttpMethod.Get, i.Url))
                using (var resp = http.Send(req, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (!resp.IsSuccessStatusCode) { err = "Tải bộ cài lỗi HTTP " + (int)resp.StatusCode + "."; return null; }
                    // Falls back to the manifest size when the server sends no Content-Length; if
                    // both are missing total is 0 and the done == total branch never fires, so
                    // progress only reports every 1 MiB.
                    long total = resp.Content.Headers.ContentLength ?? i.Size, done = 0;
                    using (var src = resp.Content.ReadAsStream(ct))
                    using (var dst = File.Create(tmp))
                    {
                        var buf = new byte[1 << 16]; int n; long last = 0;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            dst.Write(buf, 0, n); done += n;
                            // Reports at most once per MiB (1 << 20 = 1048576 bytes) plus once at
                            // the exact end; with a 64 KiB buffer that is roughly every 17 reads.
                            if (done - last > 1 << 20 || done == total) { last = done; progress?.Invoke(done, total); }
                        }
                    }
                }
                // The length check is skipped when the manifest gave no positive size; the hash
                // check always runs and alone decides whether the file is kept.
                if (i.Size > 0 && new FileInfo(tmp).Length != i.Size) { File.Delete(tmp); err = "Tệp tải về sai độ dài — thử lại."; return null; }
                if (Sha(tmp) != i.Sha256) { File.Delete(tmp); err = "Tệp tải về sai mã SHA-256 (hỏng / bị sửa) — đã xóa, không cài."; return null; }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }

            // Strips everything but word characters and hyphens from the manifest version so it
            // cannot steer the extraction folder outside WorkDir; "20260710-3234e19" stays
            // unchanged.
            string outDir = Path.Combine(WorkDir, Regex.Replace(i.Version!, @"[^\w-]", ""));
            // Extraction fails on existing files, so a leftover folder from an earlier attempt of
            // the same version is removed first.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, recursive: true);

            string? result;
            if (Rid is null)
            {
                ZipFile.ExtractToDirectory(file, outDir);
                // Picks the shortest path so a CaiDat.ps1 nearest the archive root wins over
                // copies nested deeper.
                string? ps1 = Directory.GetFiles(outDir, "CaiDat.ps1", SearchOption.AllDirectories)
                    .OrderBy(f => f.Length).FirstOrDefault();
                if (ps1 is null) { err = "Bộ cài không có CaiDat.ps1."; return null; }
                result = Path.GetDirectoryName(ps1);
            }
            else
            {
                result = ExtractUnix(file, outDir, out err);
                if (result is null) return null;
            }

            // chỉ giữ lại bản tải mới nhất
            foreach (string o in Directory.GetFiles(WorkDir, "Lorlefen_*.zip"))
                if (!string.Equals(o, file, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(o); } catch { } }
            return result;
        }
        catch (OperationCanceledException) { err = "Đã hủy tải."; return null; }
        catch (Exception ex) { err = "Không tải / giải nén được bản cập nhật (" + ex.GetBaseException().Message + ")."; return null; }
    }

    public static string Sha(string file)
    {
        using var fs = File.OpenRead(file);
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Giải nén gói macOS/Linux ra <paramref name="outDir"/> và trả về thư mục chứa bản cài
    /// (<c>…/Lorlefen.app</c>, hoặc thư mục Linux) đã chạy được — hoặc <c>null</c> + <paramref name="err"/>.
    /// </summary>
    private static string? ExtractUnix(string zip, string outDir, out string? err)
    {
        err = null;
        Directory.CreateDirectory(outDir);
        if (IsMac)
        {
            // ditto giữ quyền thực thi, symlink và thuộc tính mở rộng — ZipFile.ExtractToDirectory
            // bỏ quyền thực thi (con .NET loader), ra con .NET lõi "Permission denied".
            var ps = Process.Start(new ProcessStartInfo("/usr/bin/ditto") { ArgumentList = { "-x", "-k", zip, outDir },
                                                                            UseShellExecute = false, RedirectStandardError = true });
            // Reads stderr to the end before waiting, so a full pipe cannot block ditto while this
            // thread waits on its exit.
            string o = ps!.StandardError.ReadToEnd(); ps.WaitForExit();
            if (ps.ExitCode != 0) { err = "Không giải nén được bản cập nhật (" + o.Trim() + ")."; return null; }
        }
        else ZipFile.ExtractToDirectory(zip, outDir);

        string appName = IsMac ? "Lorlefen.app" : "Lorlefen";
        // The shortest match is the top-most folder with that name, skipping same-named folders
        // nested inside the package.
        string? gocApp = Directory.GetDirectories(outDir, appName, SearchOption.AllDirectories).OrderBy(f => f.Length).FirstOrDefault();
        string? exe = gocApp is null ? null
            : IsMac ? Path.Combine(gocApp, "Contents", "MacOS", "Dalmerix.Studio") : Path.Combine(gocApp, "Dalmerix.Studio");
        if (exe is null || !File.Exists(exe))
        {
            // Distinguishes a Windows package served to this platform from a malformed one, only
            // to choose the error message.
            bool laWin = Directory.GetFiles(outDir, "CaiDat.ps1", SearchOption.AllDirectories).Length > 0;
            err = laWin ? "Gói tải về là bộ cài Windows, không cài được trên " + PlatformName + "." : "Gói tải về không có " + appName + " — không cài.";
            return null;
        }
        // bảo đảm quyền thực thi cho tệp chạy (ZipFile bỏ mất)
        if (!IsMac)
            foreach (string f in Directory.GetFiles(gocApp!))
            {
                string t = Path.GetFileName(f);
                // Only the main executable, createdump and .sh files get execute bits; other files
                // keep the mode ZipFile gave them.
                if (t == "Dalmerix.Studio" || t == "createdump" || t.EndsWith(".sh"))
                    File.SetUnixFileMode(f, File.GetUnixFileMode(f) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        return gocApp;
    }

    /// <summary>Lý do không tự cài được trên mac/Linux (null = cài được).</summary>
    public static string? CannotInstall()
    {
        if (Rid is null) return null;                         // Windows: bộ cài nguyên thuỷ lo hết
        if (!Supported) return "Tự cập nhật chưa có trên " + PlatformName + ".";
        if (string.IsNullOrEmpty(InstallTarget)) return "Lorlefen đang chạy không phải từ gói Lorlefen.app đã cài — tải bản mới ở updates.example rồi cài tay.";
        try
        {
            // Probes write access to the parent of the install target, because the script moves
            // the whole target away and writes a new one beside it; write access inside the target
            // alone would not be enough. The process id keeps parallel probes from colliding.
            string thu = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(InstallTarget))!, ".lorlefen_thu_ghi_" + Environment.ProcessId);
            File.WriteAllText(thu, ""); File.Delete(thu);
            return null;
        }
        catch { return "Không ghi được vào " + Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(InstallTarget!)) + " (cần quyền quản trị) — cài tay: giải nén gói trong " + WorkDir + " rồi kéo Lorlefen.app vào Applications."; }
    }

    /// <summary>
    /// Tiến trình chạy sau khi Lorlefen thoát: (Win) <c>CaiDat.ps1 &lt;extra&gt;</c> — bộ cài đã
    /// kéo Lorlefen ra; (mac/Linux) copy bản mới đè lên rồi mở lại — xem <c>caidat.sh</c>
    /// và <see cref="InstallLog"/>.
    /// </summary>
    public static void InstallAfterExit(string setupDir, string extra = "", int pid = 0)
    {
        if (pid == 0) pid = Environment.ProcessId;
        // Here extra is only compared with "khongmo"; any other value still relaunches the
        // application.
        if (Rid is not null) { InstallUnix(setupDir, pid, noOpen: extra == "khongmo"); return; }
        // Single quotes are doubled because the path sits inside a PowerShell single-quoted
        // string.
        string ps1 = Path.Combine(setupDir, "CaiDat.ps1").Replace("'", "''");
        // Waits for this process to exit, plus a short pause, so the installer can replace files
        // this process still holds open.
        string cmd = $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 500; & '{ps1}' {extra}";
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"{cmd.Replace("\"", "\\\"")}\"")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = setupDir });
    }

    /// <summary>Log của bộ cài mac/Linux (translocation từng làm mất file → nên có log).</summary>
    public static string InstallLog => Path.Combine(WorkDir, "caidat.log");

    /// <summary><c>newApp</c>: thư mục cài vừa giải nén — <c>…/Lorlefen.app</c> (mac) hoặc thư mục Linux.</summary>
    private static void InstallUnix(string newApp, int pid, bool noOpen)
    {
        // InstallTarget is non-null here only because Download refused to proceed when
        // CannotInstall reported a reason; calling this without that check dereferences null.
        string dst = Path.TrimEndingDirectorySeparator(InstallTarget!);
        string bak = Path.Combine(WorkDir, IsMac ? "Lorlefen_cu.app" : "Lorlefen_cu");
        string sh = Path.Combine(WorkDir, "caidat.sh");
        // The script runs after this process exits, so it cannot rely on in-memory state; every
        // value arrives as a positional argument ($1..$7), in the order built by the ArgumentList
        // below.
        File.WriteAllText(sh, string.Join("\n"
            , "#!/bin/sh"
            , "pid=\"$1\"; new=\"$2\"; dst=\"$3\"; bak=\"$4\"; mac=\"$6\"; mo=\"$7\""
            // log cọc cạch — cài im lìm thì không biết của ai
            , "exec >>\"$5\" 2>&1"
            , "echo \"== $(date '+%Y-%m-%d %H:%M:%S') cai $new -> $dst\""
            , "n=0; while kill -0 \"$pid\" 2>/dev/null; do sleep 0.3; n=$((n+1)); [ $n -gt 2000 ] && { echo 'Lorlefen khong thoat - thoi'; exit 1; }; done"
            , "sleep 0.5"
            , "ok=0"
            // mv KHÔNG copy: nếu ghi bản mới lỗi giữa chừng Lorlefen.app này là bỏ đi rồi.
            , "rm -rf \"$bak\""
            , "if mv \"$dst\" \"$bak\"; then"
            // ditto chép đúng cấu trúc app, symlink, thuộc tính mở rộng, quyền thực thi
            , "  if [ \"$mac\" = 1 ]; then ditto \"$new\" \"$dst\" && ok=1; else cp -R \"$new\" \"$dst\" && ok=1; fi"
            , "  if [ $ok = 1 ]; then echo 'DA CAI'; else echo 'LOI chep ban moi - tra ban cu'; rm -rf \"$dst\"; mv \"$bak\" \"$dst\"; fi"
            , "else echo 'LOI khong cat duoc ban dang dung - giu nguyen'; fi"
            , "if [ \"$mac\" = 1 ]; then"
            // Gatekeeper: gói tải từ mạng mang cờ quarantine — bỏ đi để app mở ra không bị chặn
            , "  xattr -dr com.apple.quarantine \"$dst\" 2>/dev/null"
            , "  /System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister -f \"$dst\" 2>/dev/null"
            , "  [ \"$mo\" = 1 ] && open \"$dst\""
            , "else"
            , "  [ \"$mo\" = 1 ] && nohup \"$dst/Dalmerix.Studio\" >/dev/null 2>&1 &"
            , "fi"
            , "[ $ok = 1 ] && exit 0 || exit 1"
            , ""));
        var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, WorkingDirectory = WorkDir };
        // The order here must match the script's $1..$7; sh is the script path, so pid becomes $1.
        // The sixth and seventh values are "1"/"0" flags the script compares with = 1.
        foreach (string a in new[] { sh, pid.ToString(), newApp, dst, bak, InstallLog, IsMac ? "1" : "0", noOpen ? "0" : "1" }) psi.ArgumentList.Add(a);
        Process.Start(psi);
    }
}
