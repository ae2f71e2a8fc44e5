namespace Dalmerix.Studio.Lisp;

/// <summary>
/// Nhân LISP chung của chương trình: một LispVm và một LispHost, có đủ thư viện (LispLib, LispCad,
/// LispVla, LispDcl, LispReactors, LispCom). Lệnh C:xxx, tệp đã nạp, danh sách tự nạp.
/// </summary>
public static class LispRun
{
    static LispVm? vm;
    static LispHost? host;
    static readonly List<string> loaded = new();
    // The controller whose command started last: a "(…)" answer to its prompt reads that drawing.
    static EditController? asking;
    static LispRun() => EditController.CommandStarted += (c, _) => asking = c;

    public static LispVm Vm { get { Init(); return vm!; } }

    static void Init()
    {
        if (vm != null) return;
        var v = new LispVm();
        host = new LispHost(v);
        new LispCad(v, host).Register();
        LispVla.Register(v, host);
        LispDcl.Register(v, host);
        LispReactors.Register(v, host);
        LispCom.Register(v);
        v.Def("LOAD", (vv, a) =>
        {
            LispLib.Need(a, 1, 2);
            string name = LispLib.S(a[0]);
            string? path = LispLib.FindFile(name) ?? LispLib.FindFile(name + ".lsp");
            if (path == null)
            {
                // The second argument is returned when the file is missing.
                if (a.Count > 1) return a[1];
                throw new LispError("LOAD failed: \"" + name + "\"");
            }
            var r = vv.EvalString(LispLib.ReadText(path));
            lock (loaded) if (!loaded.Contains(path, StringComparer.OrdinalIgnoreCase)) loaded.Add(path);
            // A loaded file's folder is searched afterwards for bare names (load, load_dialog).
            string? dir = Path.GetDirectoryName(path);
            lock (LispLib.SearchDirs) if (dir != null && !LispLib.SearchDirs.Contains(dir)) LispLib.SearchDirs.Add(dir);
            return r;
        });
        vm = v;
    }

    /// <summary>Tên các lệnh C: đã định nghĩa (không kèm "C:").</summary>
    public static IEnumerable<string> Commands =>
        Vm.Symbols.Where(s => s.Name.StartsWith("C:", StringComparison.Ordinal) && s.Value is Lambda or Builtin)
            .Select(s => s.Name[2..]).OrderBy(n => n, StringComparer.Ordinal).ToList();

    public static IEnumerable<string> Loaded { get { lock (loaded) return loaded.ToList(); } }

    public static bool HasCommand(string name) => vm != null && vm.Get("C:" + name) is Lambda or Builtin;

    /// <summary>Tệp .lsp tự nạp khi mở chương trình (lưu trong UiMem).</summary>
    public static List<string> Startup
    {
        get => (TorvoLia.UiMem.Get("lorlefen_lispstartup") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
        set => TorvoLia.UiMem.Set("lorlefen_lispstartup", string.Join("|", value));
    }

    /// <summary>Hàm LISP do plugin .NET cung cấp.</summary>
    public static void DefineExternal(string name, Func<List<object?>, object?> fn) => Vm.Def(name, (v, a) => fn(a));

    /// <summary>Chạy biểu thức LISP gõ ở dòng lệnh; in giá trị trả về.</summary>
    public static IEnumerable<Ask> RunExpr(ScriptCtx c, string code) => Run(c, () => Vm.EvalString(code), true);

    /// <summary>Chạy lệnh C:name của LISP.</summary>
    public static IEnumerable<Ask> RunCommand(ScriptCtx c, string name) =>
        Run(c, () => Vm.Apply(Vm.Get("C:" + name) ?? throw new LispError("no function definition: C:" + name), new List<object?>()), false);

    /// <summary>Nạp các tệp .lsp lần lượt rồi chạy S::STARTUP; quiet: không báo từng tệp.</summary>
    public static IEnumerable<Ask> Load(ScriptCtx c, IEnumerable<string> files, bool quiet = false)
    {
        foreach (var f in files.ToList())
        {
            foreach (var a in Run(c, () => Vm.Apply(Vm.Get("LOAD"), new List<object?> { f.Replace('\\', '/') }), false)) yield return a;
            if (host!.Error == null && !quiet) c.Note("Đã nạp " + Path.GetFileName(f));
        }
        // S::STARTUP, when the files define it, runs once they are loaded.
        if (Vm.Get("S::STARTUP") is Lambda or Builtin)
            foreach (var a in Run(c, () => Vm.Apply(Vm.Get("S::STARTUP"), new List<object?>()), false)) yield return a;
    }

    static IEnumerable<Ask> Run(ScriptCtx c, Func<object?> body, bool echo)
    {
        Init();
        foreach (var a in host!.Run(c, () => vm!.RunGuarded(body))) yield return a;
        if (host.Error != null) c.Note("; lỗi: " + host.Error);
        else if (echo) c.Note(LispFmt.Str(host.Result, true));
    }

    /// <summary>
    /// "(biểu thức)" hoặc "!biến" gõ khi một lệnh đang hỏi: giá trị thành chữ trả lời (điểm thành
    /// "x,y,z"). Lỗi: trả null, thông báo ở miss.
    /// </summary>
    public static string? EvalForPrompt(string t, out string? miss)
    {
        miss = null;
        try
        {
            Init();
            object? r = null;
            Func<object?> body = () => r = Vm.RunGuarded(() => Vm.EvalString(t.StartsWith('!') ? t[1..] : t));
            if (asking == null || host!.Busy) body();
            else if (host.RunSync(new ScriptCtx(asking, "LISPEXPR", "LISP"), body) is string err) { miss = "; lỗi: " + err; return null; }
            if (r is Cons && LispLib.Iter(r).All(LispLib.IsNum))
                return string.Join(",", LispLib.Iter(r).Select(x => LispFmt.Str(x, false)));
            return r is null ? "" : LispFmt.Str(r, false);
        }
        catch (Exception e) when (e is LispError or LispCancel) { miss = "; lỗi: " + e.Message; return null; }
    }
}
