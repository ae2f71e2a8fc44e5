using System;
using System.Linq;
using System.Threading;
using Avalonia;

namespace Dalmerix.Studio;

/// <summary>Kéo dài hiệu lực GC lúc mở tệp suốt quá trình nạp để giảm độ trễ.</summary>
internal sealed class OpenGcScope : IDisposable
{
    private static readonly object gate = new();
    private static int active;
    private static System.Runtime.GCLatencyMode original;
    private int disposed;
    private OpenGcScope() { }

    internal static OpenGcScope? Enter()
    {
        // Setting LORLEFEN_OPEN_LOWLAT=0 turns the scope off and returns null, so callers must handle
        // null, for example with a using declaration.
        if (Environment.GetEnvironmentVariable("LORLEFEN_OPEN_LOWLAT") == "0")
            return null;
        // The scope is allocated before the lock is taken, so the critical section covers only the
        // counter and the GC setting.
        var scope = new OpenGcScope();
        lock (gate)
        {
            // Only the first of several overlapping scopes saves the current mode. Inner scopes
            // must not overwrite the saved value with SustainedLowLatency, or the last Dispose
            // would never restore it.
            if (active == 0)
            {
                original = System.Runtime.GCSettings.LatencyMode;
                System.Runtime.GCSettings.LatencyMode =
                    System.Runtime.GCLatencyMode.SustainedLowLatency;
            }
            active++;
        }
        return scope;
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes Dispose idempotent: a second Dispose on the same scope
        // returns here, so it never decrements the shared count twice.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lock (gate)
        {
            active--;
            // The original mode comes back only when the last overlapping scope closes. With two
            // open scopes, the first Dispose takes active from 2 to 1 and leaves low latency on.
            if (active == 0)
                System.Runtime.GCSettings.LatencyMode = original;
        }
    }
}

static class Program
{
    public static bool Studio;  // chế độ workbench (gate: --studio / env LORLEFEN_STUDIO=1)

    public static string StudioScript; // script chạy headless (--studio-run)

    private static bool IsCoreExe()
    {
        try { return string.Equals(System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? ""), "dcadcore", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    private static int RunCore(string[] a)
    {
        // Console attachment is Windows-only. On other platforms the process keeps the stdout it
        // inherited.
        if (OperatingSystem.IsWindows()) AttachParentConsole();
        try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); } catch { }
        // The platform object is chosen by OS before CoreConsole runs. The Unix variant is built
        // with a null argument.
        LorlefenLic.IPlatform plat = OperatingSystem.IsWindows() ? new LorlefenLicWin() : new LorlefenLicUnix(null);
        // Any exception escaping the core is printed in full with exit code 1, so a script caller
        // sees a failure instead of a crash dialog.
        try { return CoreConsole.Execute(a, Console.Out, plat); }
        catch (Exception ex) { Console.WriteLine("LỖI: " + ex); return 1; }
    }
    // dotnet/dcadcore.exe là exe thuần console (chạy được Git Bash): tự gắn console cha để
    // in ra đầu lệnh; pipe redirect (test capture) thì bỏ qua để không đụng stdout nguyên bản.
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern IntPtr GetStdHandle(int n);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
    private static void AttachParentConsole()
    {
        try
        {
            IntPtr h = GetStdHandle(-11);
            // GetStdHandle(-11) asks for STD_OUTPUT_HANDLE. A valid handle means stdout is already
            // a console or a redirect, such as a pipe in a test capture, so it is left untouched.
            // Both zero and -1 (INVALID_HANDLE_VALUE) count as no stdout.
            if (h != IntPtr.Zero && h != new IntPtr(-1)) return; // đã có stdout (redirect/console)
            // AttachConsole(-1) attaches to the parent process's console. If there is no parent
            // console, nothing is written anywhere.
            if (!AttachConsole(-1)) return;
            // Đừng ghi vào handle STD_OUTPUT gốc (invalid sau attach → dòng đầu bị vứt, vd IN_DAT).
            // Mở nguồn console thật CONOUT$ rồi nhường cho Windows in ra đúng cửa sổ cha.
            IntPtr raw = CreateFileW("CONOUT$", 0x40000000, 0x02, IntPtr.Zero, 3, 0, IntPtr.Zero);
            // The SafeFileHandle owns the CONOUT$ handle (ownsHandle true), so it is closed when
            // the stream is released.
            var fs = new System.IO.FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(raw, true),
                System.IO.FileAccess.Write);
            // This uses UTF-8 without a BOM, so no BOM bytes appear ahead of the first line of
            // output. AutoFlush sends each write straight to the attached window.
            Console.SetOut(new System.IO.StreamWriter(fs, new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            Console.Out.WriteLine(); // prompt mới sau dòng lệnh
        }
        catch { }
    }
    public static string[] Args = new string[0];  // tham số dòng lệnh (toạ độ tự động)

    [STAThread]
    public static int Main(string[] args)
    {
        Args = args ?? new string[0];
        // dalmerix/main.py trở thành adapter mỏng; lệnh console chính thức chạy bằng
        // exe native, chỉ có orchestration hạ tầng và không nạp Avalonia UI.
        if (IsCoreExe() || (Args.Length > 0 && Args[0] == "--core"))
            return RunCore(IsCoreExe() ? Args : Args.Skip(1).ToArray());

        // Any leading "--" argument other than the --studio family turns on sample mode before the
        // test dispatch below. Studio flags still reach ParseStudio unchanged.
        if (Args.Length > 0 && Args[0].StartsWith("--") && !Args[0].StartsWith("--studio"))
            KcCad.TestSample = true; // lệnh/test (--verify, --ddltest...) cũng mở mẫu

        // --coretest <path.dwg>: kiểm tra KC.CAD.DB.* (read/max_id/handle/owner)
        if (Args.Length >= 2 && Args[0] == "--coretest")
            return CoreTest.Run(Args[1]);
        if (Args.Length >= 2 && Args[0] == "--savesafetytest")
            return SaveSafetyTest.Run(Args[1]);

        // lorlefen --inkcmp <mẫu_wpf.json> <candidate> <meta_out> [smoke|perfgate]
        if (Args.Length >= 4 && Args[0] == "--inkcmp")
            return InkCmp.Run(Args);
        if (Args.Length >= 3 && Args[0] == "--stdsurvey")
            return StdSurvey.Run(Args);
        if (Args.Length >= 3 && Args[0] == "--exportlayouttest")
            return ExportLayoutTest.Run(Args);

        // --acad8test <folder>
        if (Args.Length >= 2 && Args[0] == "--acad8test")
            return Acad8Test.Run(Args[1]);
        // --acad9test <folder>
        if (Args.Length >= 2 && Args[0] == "--acad9test")
            return Acad9Test.Run(Args[1]);
        // --constrainttest <in/ của Phần 2>  (round-trip ghi vào out/)
        if (Args.Length >= 2 && Args[0] == "--constrainttest")
            return ConstraintTest.Run(Args[1]);
        // --spelltest <in/> (G2G của DTGR2000.dwg)
        if (Args.Length >= 2 && Args[0] == "--spelltest")
            return SpellTest.Run(Args[1]);
        // --acad3dtest <in/> (ZOOM -1 về 2D top + round-trip)
        if (Args.Length >= 2 && Args[0] == "--acad3dtest")
            return Acad3DTest.Run(Args[1]);
        // --markuptest <in/>
        if (Args.Length >= 2 && Args[0] == "--markuptest")
            return MarkupTest.Run(Args[1]);
        // --bomonreal <folder|dwg…> [--file imap.xml] [--pass 1|2|none|-l idmap=D|path]
        if (Args.Length >= 3 && Args[0] == "--bomonreal")
            return BomonRealTest.Run(Args[1], Args.Skip(2).ToArray());
        // --bomonperf <in/> [--check] — F6/F7 hot paths + baseline JSON
        if (Args.Length >= 3 && Args[0] == "--bomonperf")
            return BomonPerfTest.Run(Args[1], Args.Skip(2).ToArray());
        // --huongdan <win|mac> <out.html> [check]
        if (Args.Length >= 3 && Args[0] == "--huongdan")
        {
            var sb = new System.Text.StringBuilder();
            int hde = HuongDanAva.Run(Args[1], Args[2], Args.Length > 3 && Args[3] == "check", sb);
            // The report is collected in a StringBuilder and written only after the console
            // encoding is switched to UTF-8, so the non-ASCII text is printed correctly.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            Console.Write(sb.ToString());
            return hde;
        }
        // --clashtest <DWG-A> <DWG-B> [--min-intersection|--full-overlap]
        if (Args.Length >= 2 && Args[0] == "--clashtest")
            return ClashTest.Run(Args[1], Args.Skip(2).ToArray());
        // --view3dbench <file.dwg> [--frames N]
        if (Args.Length >= 2 && Args[0] == "--view3dbench")
            return View3DBench.Run(Args[1], Args.Skip(2).ToArray());
        // --wallsplittest <in/> (WALLEDIT split: 2 tường + mặt cắt giữ)
        if (Args.Length >= 2 && Args[0] == "--wallsplittest")
            return WallSplitTest.Run(Args[1]);
        // --acad7test <in/> (tìm text/bảng; bảng = ô TEXT có đặc tả)
        if (Args.Length >= 2 && Args[0] == "--acad7test")
            return Acad7Test.Run(Args[1]);
        // AcadCmdCheck (build mới): --acadcmds <folder .dwg>
        if (Args.Length >= 2 && Args[0] == "--acadcmds")
            return AcadCmdCheck.Run(Args[1]);
        // --roomschemetest <room.dwg> <tièn-lắp.dwg>
        if (Args.Length >= 3 && Args[0] == "--roomschemetest")
            return RoomSchemeTest.Run(Args[1], Args[2]);
        // --ceilshafttest <ceiling.dwg> <cần lam.dwg>
        if (Args.Length >= 3 && Args[0] == "--ceilshafttest")
            return CeilShaftTest.Run(Args[1], Args[2]);
        // --floorshapetest <floor-shapes.dwg>
        if (Args.Length >= 2 && Args[0] == "--floorshapetest")
            return FloorShapeTest.Run(Args[1]);
        // --openbench <file.dwg> <rounds> [gen[:tag]|label] [--line]
        if (Args.Length >= 3 && Args[0] == "--openbench")
            return OpenBench.Run(Args);

        // --arrayassoctest <MDF.dwg> (ARRAY 3D lưới + lọc SURFREV đa mặt)
        if (Args.Length >= 2 && Args[0] == "--arrayassoctest")
            return ArrayAssocTest.Run(Args[1]);
        // --handrailtest <HANDRAIL.dwg> (round-trip)
        if (Args.Length >= 2 && Args[0] == "--handrailtest")
            return HandrailTest.Run(Args[1]);
        // --wallextendtest <in/> (WALLEDIT kéo dài tường = trim_wall)
        if (Args.Length >= 2 && Args[0] == "--wallextendtest")
            return WallExtendTest.Run(Args[1]);
        // --skewaxistest <in/> (SKEW axis-bbox)
        if (Args.Length >= 2 && Args[0] == "--skewaxistest")
            return SkewAxisTest.Run(Args[1]);
        // --rebartest <in/> <lib.rbl> (REBARCMD 0x010D)
        if (Args.Length >= 3 && Args[0] == "--rebartest")
            return RebarTest.Run(Args[1], Args[2]);
        // --vgtest <in/> — verify 4 lệnh (SETSA/SHEAREDIT/FLATLINKED2/BLOCKREFWODA)
        if (Args.Length >= 2 && Args[0] == "--vgtest")
        {
            var sb = new System.Text.StringBuilder();
            int vgr = VgTest.Run(Args[1], sb);
            // The report is saved as report.txt inside the input folder, overwriting any earlier
            // one, before it is echoed to the console.
            System.IO.Directory.CreateDirectory(Args[1]);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Args[1], "report.txt"), sb.ToString());
            Console.Write(sb);
            return vgr;
        }

        // --headless <Tên>[.<Hàm>] <thư mục> [dwg…]: chạy Headless<Tên>.Run (hoặc .<Hàm>) theo thứ tự tham số của nó
        if (Args.Length >= 3 && Args[0] == "--headless")
            return RunCheck(null, "Headless", Args.Skip(1).ToArray()).GetAwaiter().GetResult();
        // --avatest <Tên> <thư mục> [dwg…]: chạy AvaTest<Tên>.Run (hoặc AvaTest.<Tên>) trong cửa sổ rồi đóng cửa sổ
        if (Args.Length >= 3 && Args[0] == "--avatest")
        {
            var check = Args.Skip(1).ToArray(); int verdict = 1;
            Args = new[] { Args[0] }; System.IO.Directory.CreateDirectory(check[1]);
            LorlefenLic.Platform = OperatingSystem.IsWindows() ? new LorlefenLicWin() : new LorlefenLicUnix(null); LorlefenLic.Enforce = true;
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(Args, l => l.Startup += (_, _) =>
            {
                var w = (MainWindow)l.MainWindow!;
                w.NoClosePrompt = true; w.HideStartPage();
                w.Loaded += async (_, _) => { await System.Threading.Tasks.Task.Yield(); verdict = await RunCheck(w, "AvaTest", check); w.Close(); };
            });
            return verdict;
        }
        // --updatetest <dir> [exit]
        if (Args.Length >= 2 && Args[0] == "--updatetest")
            return UpdateTest.Run(Args[1], Args.Length > 2 && Args[2] == "exit");
        // --uifont <label> — in font face UI đã nạp.
        if (Args.Length >= 2 && Args[0] == "--uifont")
            return UiFont.Check(Args[1]);
        // --fontcheck <folder .shx> [--cp <paired.cp.shx>] — smoke/CI
        if (Args.Length >= 3 && Args[0] == "--fontcheck")
            return FontCheck.Run(Args);
        // ParseStudio has to run before the single-instance check, because it removes the studio
        // flags from Args and sets Studio, which the check reads.
        ParseStudio();
        // Lần 2 mở DWG/BOM → gửi vào cửa sổ đang chạy (tái sử dụng layout tốc độ),
        // không spawn process mới. Studio (--studio/--studio-run) luôn vào cửa sổ riêng.
        if (!Studio && Args.Length > 0 && !Args[0].StartsWith("--") && SingleInstance.SendToRunning(Args))
            return 0;
        // Cửa sổ chạy dưới bản quyền như chạy ngầm (lệnh BQ, chế độ xem).
        LorlefenLic.Platform = OperatingSystem.IsWindows() ? new LorlefenLicWin() : new LorlefenLicUnix(null); LorlefenLic.Enforce = true;
        // The window keeps what UiMem holds (plug-ins loaded at start, language …) in the folder of its giaodien.txt.
        try
        {
            TorvoLia.UiMem.Dir = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "DalmerixStudio")).FullName;
        }
        catch { }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(Args);
    }

    /// <summary>Tự thử theo tên: cửa sổ, nhật ký, Ok và string[] điền theo kiểu, mỗi tham số chuỗi lấy một đối số còn lại;
    /// in nhật ký, trả số lỗi (hàm trả int) hoặc số Ok sai.</summary>
    private static async System.Threading.Tasks.Task<int> RunCheck(MainWindow w, string prefix, string[] a)
    {
        var log = new System.Text.StringBuilder(); int bad = 0; var rest = new System.Collections.Generic.Queue<string>(a.Skip(1));
        Action<bool, string> ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        var n = a[0].Split('.');
        var t = typeof(Program).Assembly.GetType("Dalmerix.Studio." + prefix + n[0]) ?? (w != null ? typeof(AvaTest) : null);
        string name = n.Length > 1 ? n[1] : t == typeof(AvaTest) ? n[0] : "Run";
        var m = t?.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .FirstOrDefault(x => x.Name == name && x.GetParameters().Any(q => q.ParameterType == typeof(System.Text.StringBuilder)));
        if (m == null) { Console.WriteLine("không có tự thử " + prefix + a[0]); return 1; }
        var args = m.GetParameters().Select(q =>
        {
            if (q.ParameterType == typeof(MainWindow)) return (object)w;
            if (q.ParameterType == typeof(System.Text.StringBuilder)) return log;
            if (q.ParameterType == typeof(Action<bool, string>)) return ok;
            if (q.ParameterType == typeof(string[])) { var left = rest.ToArray(); rest.Clear(); return left; }
            return (object)(rest.Count > 0 ? rest.Dequeue() : null);
        }).ToArray();
        try
        {
            var r = m.Invoke(null, args);
            if (r is System.Threading.Tasks.Task task) await task; else bad += (int)r;
        }
        catch (Exception ex) { ok(false, (ex.InnerException ?? ex).ToString()); }
        log.AppendLine(a[0] + ": " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>Gate Studio: --studio (bỏ khỏi Args) hoặc LORLEFEN_STUDIO=1.</summary>
    private static void ParseStudio()
    {
        var list = new System.Collections.Generic.List<string>(Args);
        // The index advances only when nothing was removed. After RemoveAt or RemoveRange the next
        // argument slides into slot i and is checked there.
        for (int i = 0; i < list.Count;)
        {
            if (list[i] == "--studio")
            {
                Studio = true;
                list.RemoveAt(i);
            }
            else if (list[i] == "--studio-run" && i + 1 < list.Count)
            {
                Studio = true;
                StudioScript = list[i + 1]; // chạy script headless
                list.RemoveRange(i, 2);
            }
            else
            {
                i++;
            }
        }
        // The environment variable can only turn Studio on. It never turns off a flag given on the
        // command line.
        if (Environment.GetEnvironmentVariable("LORLEFEN_STUDIO") == "1")
            Studio = true;
        Args = list.ToArray();
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
