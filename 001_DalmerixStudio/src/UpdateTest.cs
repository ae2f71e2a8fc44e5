/*
 * Tests the program's update path end to end against a local HTTP server on the loopback address.
 * Run builds a one-file test package for the current platform, zips it, and publishes a JSON
 * manifest with the zip's SHA-256 and size. It then points LORLEFEN_UPDATE_URL and Updater.WorkDir
 * at that server and folder, and drives Updater through four steps: check, version compare,
 * download, and rejection of a bad hash. An optional fifth step checks that an install on exit is
 * possible. The finally block restores both settings and stops the server; each step's result goes
 * into report.txt and the exit code.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Dalmerix.Studio;

/// <summary>
/// --updatetest &lt;thư mục&gt; [exit]: thử đường cập nhật với một máy chủ cập nhật cục bộ (127.0.0.1, cổng
/// trống, trỏ tới bằng LORLEFEN_UPDATE_URL): đọc tệp mô tả, tải và giải nén gói thử, từ chối gói sai mã
/// SHA-256; exit thêm kiểm cài được khi thoát (không cài). Báo cáo report.txt, mã thoát 0 khi mọi bước ĐẠT.
/// </summary>
static class UpdateTest
{
    public static int Run(string dir, bool exit)
    {
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        void Ok(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }
        // Gói thử: Windows có CaiDat.ps1, mac / Linux có Lorlefen(.app) với tệp chạy Dalmerix.Studio.
        const string ver = "99991231-abcd";
        string pkg = Path.Combine(dir, "goi"), zip = Path.Combine(dir, "Lorlefen_" + ver + ".zip");
        // Clears any package left by an earlier run so that only the fresh test file is zipped.
        if (Directory.Exists(pkg)) Directory.Delete(pkg, true);
        string exe = Updater.Rid is null ? Path.Combine(pkg, "CaiDat.ps1")
            : Updater.IsMac ? Path.Combine(pkg, "Lorlefen.app", "Contents", "MacOS", "Dalmerix.Studio") : Path.Combine(pkg, "Lorlefen", "Dalmerix.Studio");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.WriteAllText(exe, "# goi thu\n");
        // ZipFile.CreateFromDirectory throws if the destination file already exists, so the old
        // zip is removed first.
        File.Delete(zip);
        System.IO.Compression.ZipFile.CreateFromDirectory(pkg, zip);
        var tl = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 makes the OS pick a free port. The listener is stopped right away so
        // HttpListener can take that port.
        tl.Start(); int port = ((IPEndPoint)tl.LocalEndpoint).Port; tl.Stop();
        string url = "http://127.0.0.1:" + port + "/";
        string manifest = JsonSerializer.Serialize(new Dictionary<string, object> {
            ["ban"] = ver, ["ngay"] = "31/12/9999", ["tep"] = Path.GetFileName(zip), ["url"] = url + Path.GetFileName(zip),
            ["sha256"] = Updater.Sha(zip), ["kichthuoc"] = new FileInfo(zip).Length, ["ghichu"] = "gói thử" });
        using var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        var serve = Task.Run(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext q;
                // When the finally block calls http.Stop, GetContext throws, and this catch ends
                // the server task.
                try { q = http.GetContext(); } catch { return; }
                string p = q.Request.Url!.AbsolutePath.TrimStart('/');
                // The server answers only the manifest name and the zip's file name; every other
                // path gets 404 with no body.
                byte[] body = p == "lorlefen.json" ? Encoding.UTF8.GetBytes(manifest) : p == Path.GetFileName(zip) ? File.ReadAllBytes(zip) : null;
                q.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) q.Response.OutputStream.Write(body, 0, body.Length);
                q.Response.Close();
            }
        });
        // Both values are saved here so the finally block can put them back even if a step throws.
        string oldUrl = Environment.GetEnvironmentVariable("LORLEFEN_UPDATE_URL"), oldWork = Updater.WorkDir;
        try
        {
            Environment.SetEnvironmentVariable("LORLEFEN_UPDATE_URL", url + "lorlefen.json");
            Updater.WorkDir = Path.Combine(dir, "capnhat");
            var info = Updater.Check();
            Ok(info.Error == null && info.Version == ver && info.Size > 0, "đọc tệp mô tả: " + (info.Error ?? "bản " + info.Version + ", " + info.Size + " byte"));
            // IsNewer is checked in both directions, so it must be asymmetric, not just true for
            // any pair.
            Ok(Updater.IsNewer(ver, "20200101-0000") && !Updater.IsNewer("20200101-0000", ver), "so bản: " + ver + " mới hơn 20200101-0000");
            string setup = Updater.Download(info, null, CancellationToken.None, out string err);
            Ok(setup != null && Directory.Exists(setup), "tải + giải nén: " + (setup ?? err));
            // Keeps the real URL and size but gives a SHA-256 that differs from the served zip's,
            // so Download must fail with an error message.
            var broken = new Updater.Info { Version = ver + "x", File = "hong.zip", Url = info.Url, Sha256 = new string('0', 64), Size = info.Size };
            Ok(Updater.Download(broken, null, CancellationToken.None, out string err2) == null && err2 != null, "gói sai SHA-256 bị từ chối: " + err2);
            if (exit) Ok(Updater.CannotInstall() == null, "cài được khi thoát: " + (Updater.CannotInstall() ?? Updater.InstallTarget ?? "bộ cài Windows"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LORLEFEN_UPDATE_URL", oldUrl);
            Updater.WorkDir = oldWork;
            http.Stop();
        }
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString());
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
