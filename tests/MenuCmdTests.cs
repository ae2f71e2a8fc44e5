/*
 * Runs manager and sheet commands through the window, with their dialogs driven by hooks, and
 * through the console with scripts. The console tests check the log text. It also checks that a
 * perspective image's spec survives a save, and runs the updater against a local HTTP server that
 * serves a manifest and a zip package.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Avalonia.Headless.XUnit;
using Dalmerix.Studio;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class MenuCmdTests
{
    static MainWindow Open()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        return w;
    }

    /// <summary>Runs a manager command whose dialog is driven by <paramref name="act"/>, and returns the drawing's project.</summary>
    static TorvoLia.Project Manage(MainWindow w, string cmd, Action<MainForm> act, params string[] then)
    {
        MainForm seen = null;
        // MainForm dialogs go to act, and any other dialog is closed at once so the command can go
        // on.
        AvaUi.DialogShown = d => { if (d is MainForm mf) { seen = mf; act(mf); } else d.Close(); return Task.CompletedTask; };
        // The hook is cleared in finally so that later tests see no hook. The answers in then
        // follow the command, such as a picked point.
        try { w.Send(cmd); foreach (var t in then) w.Send(t); }
        finally { AvaUi.DialogShown = null; }
        Assert.NotNull(seen);
        // The project is read back from the editor's drawing, so it shows what the command stored.
        return KcCad.Open(w.Ed);
    }

    [AvaloniaFact]
    public void The_footing_manager_adds_a_footing_and_draws_its_detail_at_the_picked_point()
    {
        var w = Open();
        // The "ct" action asks for a point, and 0,0 answers it.
        var prj = Manage(w, "QLM", mf => { mf.TestAddItem(); mf.TestAct("ct"); }, "0,0");
        Assert.Equal("don", Assert.Single(prj.Items).Type);
        Assert.NotEmpty(w.Doc.Entities);
        w.Close();
    }

    [AvaloniaFact]
    public void The_column_manager_opens_on_columns_keeps_a_closed_edit_and_drops_a_discarded_one()
    {
        var w = Open();
        var prj = Manage(w, "QLC", mf => { mf.TestAddItem(); mf.TestAct("close"); });
        Assert.Equal("cot", Assert.Single(prj.Items).Type);
        // A second manager command opens on the same column. The discarded edit leaves only the
        // one item kept by the first edit.
        prj = Manage(w, "QLS", mf => { mf.TestAddItem(); mf.TestAct("discard"); });
        Assert.Equal("cot", Assert.Single(prj.Items).Type);
        w.Close();
    }

    [Fact]
    public void Many_member_details_and_the_structure_sheets_run_on_the_command_line()
    {
        string dir = Directory.CreateTempSubdirectory("ctmn").FullName, scr = Path.Combine(dir, "a.scr");
        // The script adds footing M1 with the command-line manager, draws details for all members
        // at 0,0, then makes A3 structure sheets. The log must show 1 of 1 member drawn and sheets
        // KC-00 and KC-01.
        File.WriteAllText(scr, "-QLM\nDON\nM1\n\nCTMN\n*\n0,0\nDTR\nA3\nKC-\nC\nL\n");
        var o = new StringWriter();
        CoreConsole.Execute(new[] { "/new", Path.Combine(dir, "a.dwg"), "/s", scr }, o, new LorlefenLicUnix(dir));
        Assert.Contains("Đã vẽ chi tiết 1/1 cấu kiện", o.ToString());
        Assert.Contains("KC-00, KC-01", o.ToString());
    }

    [Fact]
    public void The_automatic_structure_builds_on_the_generated_plan_once()
    {
        string dir = Directory.CreateTempSubdirectory("kctd").FullName, scr = Path.Combine(dir, "a.scr");
        // The script generates a plan over 0,0 to 5000,20000 and runs KCTD twice. The first run
        // reports columns and pile caps, and the second finds members already in the drawing.
        File.WriteAllText(scr, "MBTDLO\n\n0,0\n5000,20000\n\nMBTDVE\nKCTD\n300\nKCTD\n");
        var o = new StringWriter();
        CoreConsole.Execute(new[] { "/new", Path.Combine(dir, "a.dwg"), "/s", scr }, o, new LorlefenLicUnix(dir));
        Assert.Matches(@"Kết cấu: [1-9]\d* cột .* đài cọc", o.ToString());
        Assert.Contains("KCTD: bản vẽ đã có cấu kiện kết cấu", o.ToString());
    }

    [Fact]
    public void A_saved_perspective_image_is_found_again_for_its_update()
    {
        string dir = Directory.CreateTempSubdirectory("pccn").FullName, dwg = Path.Combine(dir, "a.dwg");
        var doc = DalmerixCad.NewDocument();
        var sp = new KtPersp3D.Spec { K = KtPersp3D.Kind.Plan, Level = 1, CutH = 1400, H = 1700, Title = "PHỐI CẢNH MẶT BẰNG T1", Key = "MB T1" };
        // The spec text is stored as chunks under the app name, which is what All looks for after
        // the file is reopened.
        KtPersp3D.PlaceImage(new CadEditor(doc, CadScene.From(doc, "t")), Path.Combine(dir, "MB_T1_PhoiCanh.png"), 20, 10, 0, 0, 1,
            KtPerspAuto.App, KtPerspAuto.Chunks("PCMB", sp.ToString()), sp.Title, 1);
        DalmerixCad.Save(doc, dwg);
        Assert.Equal("MB T1", Assert.Single(KtPerspAuto.All(DalmerixCad.Open(dwg))).Spec.Key);
    }

    [Fact]
    public void The_build_version_is_read_and_a_newer_loopback_package_is_offered_refused_when_tampered_and_unpacked_when_right()
    {
        // The version is eight digits, a dash and a 4 to 40 character lowercase hex string.
        Assert.Matches(@"^\d{8}-[0-9a-f]{4,40}$", Updater.Current);
        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var s = new StreamWriter(z.CreateEntry("Lorlefen/Dalmerix.Studio").Open())) s.Write("#!/bin/sh\n");
        byte[] pkg = zip.ToArray();
        string sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pkg)).ToLowerInvariant();
        // Binding port 0 makes the system pick a free port, which the HTTP listener then uses.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        string root = "http://127.0.0.1:" + port + "/", body = sha;
        using var http = new HttpListener(); http.Prefixes.Add(root); http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                // Paths ending in .zip get the package, and any other path gets the manifest. The
                // manifest reads body on each request, so changing body changes the next reply.
                byte[] b = ctx.Request.Url!.AbsolutePath.EndsWith(".zip") ? pkg : Encoding.UTF8.GetBytes(
                    "{\"ban\":\"29991231-abcdef1\",\"url\":\"" + root + "Lorlefen_29991231-abcdef1_linux-x64.zip\",\"sha256\":\"" + body + "\"}");
                ctx.Response.OutputStream.Write(b); ctx.Response.Close();
            }
        });
        string before = Environment.GetEnvironmentVariable("LORLEFEN_UPDATE_URL"), work = Updater.WorkDir;
        Environment.SetEnvironmentVariable("LORLEFEN_UPDATE_URL", root + "lorlefen.json");
        Updater.WorkDir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // This digest differs from the package's, so the download must be refused.
            body = new string('0', 64);
            var bad = Updater.Check();
            Assert.True(bad.Newer, bad.Error);
            Assert.Null(Updater.Download(bad, null, default, out string err));
            Assert.Contains("SHA-256", err);
            body = sha;
            // With the right digest, the package is unpacked and its file is found in the returned
            // folder.
            string dir = Updater.Download(Updater.Check(), null, default, out err);
            Assert.True(File.Exists(Path.Combine(dir, "Dalmerix.Studio")), err);
        }
        finally
        {
            // The environment, the work folder and the listener are restored even if an assert
            // fails, and stopping the listener ends the server loop.
            Environment.SetEnvironmentVariable("LORLEFEN_UPDATE_URL", before);
            Directory.Delete(Updater.WorkDir, true);
            Updater.WorkDir = work;
            http.Stop();
        }
    }
}
