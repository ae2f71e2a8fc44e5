using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Dalmerix.Studio.Lisp;

namespace Dalmerix.Studio.Plugins;

/// <summary>Nạp plugin .NET của Lorlefen (DLL, .NET 10). API công khai: <see cref="LorlefenCommandAttribute"/>,
/// <see cref="LorlefenLispFunctionAttribute"/>, <see cref="ILorlefenPlugin"/>, <see cref="LorlefenHost"/>,
/// <see cref="LorlefenApi"/>.
/// Chỉ dùng plugin do bạn tự viết/tin cậy.
/// NETLOAD nạp ngay trong phiên đang chạy — không cần khởi động lại Lorlefen.
/// Plugin tham chiếu được cả code trong Lorlefen.exe (lớp công khai/public) — coi như API riêng.</summary>
public static class PluginLoader
{
    public const string ApiVersion = "1.0";

    private static bool inited;

    public sealed class Info
    {
        public string Path;
        public string Name;
        public Assembly Asm;
        public readonly List<string> Commands = new();
        public readonly List<string> Lisp = new();
        public readonly List<string> Notes = new();
    }

    private static readonly List<Info> loaded = new();
    public static IReadOnlyList<Info> Loaded => loaded;

    public static void Init()
    {
        // Guards against registering NETLOAD and PLUGINS twice.
        if (inited) return;
        inited = true;
        ScriptCmds.RegInternal("NETLOAD", "Nạp plugin .NET", "NAPPLUGIN", NetLoad);
        ScriptCmds.RegInternal("PLUGINS", "Plugin đã nạp", "DSPLUGIN", ListPlugins);
    }
    /// <summary>Danh sách đường dẫn plugin <b>tự nạp mỗi lần mở Lorlefen</b> (ghi ở UiMem
    /// "plugin_startup", phân cách '|'). Gọi NETLOAD rồi chọn C khi hỏi là thêm; PLUGINS để xem hoặc bỏ.</summary>
    public static List<string> Startup
    {
        get
        {
            string s = null;
            try { s = TorvoLia.UiMem.Get("plugin_startup"); } catch { }
            // Empty segments are dropped, so an empty or missing setting gives an empty list;
            // storage errors are swallowed and read as empty.
            return (s ?? "").Split('|', StringSplitOptions.None).Where(x => x.Length > 0).ToList();
        }
        // Duplicates are removed case-insensitively on write, keeping the first spelling.
        set { try { TorvoLia.UiMem.Set("plugin_startup", string.Join("|", value.Distinct(StringComparer.OrdinalIgnoreCase))); } catch { } }
    }
    /// <summary>Nạp những plugin đã cho vào danh sách tự nạp — Lorlefen gọi lúc khởi động; trả dòng
    /// ghi nhận ("Plugin tự nạp: ..."), null nếu không có gì.</summary>
    public static string LoadStartup()
    {
        var items = new List<string>();
        foreach (var p in Startup)
        {
            // A missing file is reported but stays on the startup list; removal happens only
            // through PLUGINS.
            if (!File.Exists(p)) { items.Add("không thấy " + p); continue; }
            string e;
            var info = Load(p, out e);
            items.Add(info == null ? Path.GetFileName(p) + ": " + e : Path.GetFileName(p) + " (" + info.Commands.Count + " lệnh)");
        }
        return items.Count > 0 ? "Plugin tự nạp: " + string.Join("; ", items) : null;
    }

    public static Info Load(string path, out string err)
    {
        err = null;
        path = Path.GetFullPath(path);
        // Paths are compared case-insensitively after GetFullPath, so a relative and an absolute
        // spelling of one DLL count as the same plugin; a second load is refused because contexts
        // are not collectible.
        if (loaded.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)) != null)
        { err = "đã nạp trong phiên này (Lorlefen không gỡ / nạp lại plugin khi đang chạy — đóng mở lại Lorlefen)"; return null; }
        Assembly asm;
        try { asm = new Ctx(path) { dir = Path.GetDirectoryName(path) }.LoadFromAssemblyPath(path); }
        catch (BadImageFormatException) { err = "không phải thư viện .NET (cần .dll .NET 10 — DLL ObjectARX / .NET Framework của AutoCAD không chạy được)"; return null; }
        catch (Exception e) { err = e.Message; return null; }
        var info = new Info { Path = path, Name = asm.GetName().Name, Asm = asm };
        Type[] all;
        try { all = asm.GetTypes(); }
        catch (ReflectionTypeLoadException e)
        {
            // On a partial type load the surviving types are still scanned; only the first three
            // distinct loader messages go into the notes, to keep the report short.
            all = e.Types.Where(t => t != null).ToArray();
            info.Notes.Add("một số lớp không nạp được: " + string.Join("; ", e.LoaderExceptions.Where(x => x != null).Select(x => x.Message).Distinct().Take(3)));
        }
        foreach (var t in all)
            foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = m.GetCustomAttribute<LorlefenCommandAttribute>();
                if (a != null)
                {
                    string why;
                    var run = Wrap(m, out why);
                    // A method with a bad signature is skipped with a note; continue also skips
                    // any LISP attribute on the same method.
                    if (run == null) { info.Notes.Add(t.Name + "." + m.Name + ": " + why); continue; }
                    var warn = AddCommand(info, a.Name, a.Label, a.Aliases, run);
                    if (warn != null) info.Notes.Add(warn);
                }
                var f = m.GetCustomAttribute<LorlefenLispFunctionAttribute>();
                if (f != null)
                {
                    var ps = m.GetParameters();
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(List<object>))
                    { info.Notes.Add(t.Name + "." + m.Name + ": hàm LISP cần chữ ký static object F(List<object> args)"); continue; }
                    // mm is copied so the lambda captures this iteration's method.
                    var mm = m; AddLisp(info, f.Name, args => Invoke(mm, args));
                }
            }
        // The plugin is recorded before ILorlefenPlugin.Initialize runs, so a plugin that throws
        // during initialisation still counts as loaded and cannot be loaded again this session.
        loaded.Add(info);
        // khởi tạo thêm đăng ký, mở rộng (ILorlefenPlugin) — lớp không abstract, không tham số
        foreach (var t in all.Where(t => typeof(ILorlefenPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
        {
            try { ((ILorlefenPlugin)Activator.CreateInstance(t)).Initialize(new LorlefenHost(info)); }
            catch (Exception e) { info.Notes.Add(t.Name + ".Initialize: " + (e.InnerException ?? e).Message); }
        }
        return info;
    }

    private static object Invoke(MethodInfo m, List<object> a)
    {
        try { return m.Invoke(null, new object[] { a }); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        { if (e.InnerException is LispError or LispCancel) throw e.InnerException; throw new LispError(m.Name + ": " + e.InnerException.Message); }
    }

    /// <summary>Gói lệnh plugin thành run(ctx) — yield-return hoặc void, exception quy thành thông báo.</summary>
    private static Func<ScriptCtx, IEnumerable<Ask>> Wrap(MethodInfo m, out string why)
    {
        why = null;
        var ps = m.GetParameters();
        if (ps.Length != 1 || ps[0].ParameterType != typeof(ScriptCtx)) { why = "lệnh cần một đối số ScriptCtx"; return null; }
        if (typeof(IEnumerable<Ask>).IsAssignableFrom(m.ReturnType))
            return c => (IEnumerable<Ask>)m.Invoke(null, new object[] { c }) ?? Array.Empty<Ask>();
        if (m.ReturnType == typeof(void))
            return c => Once(m, c);
        why = "lệnh phải trả IEnumerable<Ask> hoặc void";
        return null;
    }
    private static IEnumerable<Ask> Once(MethodInfo m, ScriptCtx c)
    {
        // Runs only when the returned sequence is first enumerated, not when Wrap's lambda is
        // called.
        try { m.Invoke(null, new object[] { c }); }
        catch (TargetInvocationException e) when (e.InnerException != null) { c.Note("Lỗi plugin " + m.Name + ": " + e.InnerException.Message); }
        yield break;
    }
    /// <summary>Đăng ký một lệnh từ plugin (name/aliases chuẩn hoá upper-case). Lỗi: chuỗi mô tả; OK: null.</summary>
    internal static string AddCommand(Info p, string name, string label, string aliases,
        Func<ScriptCtx, IEnumerable<Ask>> run)
    {
        var skipped = new List<string>();
        // run nằm trong try: exception sinh lúc tạo enumerator cũng quy về thông báo
        Func<ScriptCtx, IEnumerable<Ask>> safe = c => Guard(run, c, name);
        var err = ScriptCmds.Register(name, label, aliases, safe, skipped);
        if (err != null) return err;
        // Only the primary name is recorded; rejected aliases are reported through skipped
        // instead.
        p.Commands.Add(name.ToUpperInvariant());
        if (skipped.Count > 0)
            p.Notes.Add("lệnh gõ tắt trùng lệnh có sẵn, bỏ: " + string.Join(" ", skipped));
        return null;
    }
    /// <summary>Wrap exception khi chạy một chu trình lệnh plugin.</summary>
    private static IEnumerable<Ask> Guard(Func<ScriptCtx, IEnumerable<Ask>> run, ScriptCtx c, string name)
    {
        IEnumerator<Ask> it;
        // Creating the enumerator is inside try because a void command runs nothing until
        // MoveNext, while an iterator command can throw from Invoke itself, wrapped in
        // TargetInvocationException.
        try { it = run(c).GetEnumerator(); }
        catch (Exception e) { c.Note("Lỗi plugin " + name + ": " + ((e as TargetInvocationException)?.InnerException ?? e).Message); yield break; }
        using (it)
            while (true)
            {
                bool ok;
                // MoveNext is guarded separately because yield return cannot sit inside a try with
                // a catch; each step's exception becomes a note and ends the command instead of
                // reaching the host.
                try { ok = it.MoveNext(); }
                catch (Exception e) { c.Note("Lỗi plugin " + name + ": " + ((e as TargetInvocationException)?.InnerException ?? e).Message); break; }
                if (!ok) break;
                yield return it.Current;
            }
    }
    /// <summary>Đăng ký một hàm LISP từ plugin (tên chuẩn hoá upper-case).</summary>
    internal static void AddLisp(Info p, string name, Func<List<object>, object> fn)
    {
        LispRun.DefineExternal(name, fn);
        p.Lisp.Add(name.ToUpperInvariant());
    }

    // ---- lệnh nạp/xem --------------------------------------------------------
    private static IEnumerable<Ask> NetLoad(ScriptCtx c)
    {
        var picked = LispUi.PickFile("Nạp plugin .NET của Lorlefen", "", "dll", 0) as string;
        // PickFile returns an empty string for Esc and null when no dialog is available, which
        // falls back to typing a path.
        if (picked == "") yield break;            // Esc
        if (picked == null)
        {
            yield return c.Text("đường dẫn tệp plugin .dll", null, true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            // Quotes are trimmed so a path pasted with surrounding quotes still resolves.
            picked = c.R.Text.Trim().Trim('"');
        }
        if (!File.Exists(picked)) { c.Note("Không thấy tệp " + picked); yield break; }
        string e;
        var info = Load(picked, out e);
        if (info == null) { c.Note("Không nạp được plugin: " + e); yield break; }
        c.Note("Đã nạp plugin " + info.Name + ": "
             + (info.Commands.Count > 0 ? "lệnh " + string.Join(" ", info.Commands) : "không có lệnh")
             + (info.Lisp.Count > 0 ? "; hàm LISP " + string.Join(" ", info.Lisp) : "")
             + (info.Notes.Count > 0 ? " — lưu ý: " + string.Join("; ", info.Notes) : ""));
        // tự nạp lần sau
        var cur = Startup;
        // Already listed for startup: no question asked.
        if (cur.Contains(info.Path, StringComparer.OrdinalIgnoreCase)) yield break;
        // Y and N are accepted beside C and K; the default K leaves the list unchanged.
        yield return c.Key("tự nạp plugin này mỗi lần mở Lorlefen? [C có / K không]", "C K Y N", "K");
        if (c.R.Is("C") || c.R.Is("Y"))
        {
            cur.Add(info.Path); Startup = cur;
            c.Note("Đã thêm vào danh sách tự nạp (" + cur.Count + " plugin) — bỏ: PLUGINS");
        }
    }
    private static IEnumerable<Ask> ListPlugins(ScriptCtx c)
    {
        var sb = new StringBuilder();
        sb.AppendLine("API plugin Lorlefen " + PluginLoader.ApiVersion + " — plugin đã nạp (" + loaded.Count + "):");
        foreach (var p in loaded)
        {
            sb.AppendLine("  " + p.Name + "  (" + p.Path + ")");
            if (p.Commands.Count > 0) sb.AppendLine("    lệnh: " + string.Join(" ", p.Commands));
            if (p.Lisp.Count > 0) sb.AppendLine("    hàm LISP: " + string.Join(" ", p.Lisp));
            foreach (var note in p.Notes) sb.AppendLine("    lưu ý: " + note);
        }
        var cur = Startup;
        sb.AppendLine();
        sb.AppendLine("Tự nạp khi mở Lorlefen (" + cur.Count + "):");
        for (int i = 0; i < cur.Count; i++) sb.AppendLine("  " + (i + 1) + ". " + cur[i] + (File.Exists(cur[i]) ? "" : "  (KHÔNG THẤY TỆP)"));
        c.Report("Plugin", sb.ToString());
        if (cur.Count == 0) yield break;
        yield return c.Text("bỏ plugin tự nạp số (Enter = thôi, * = bỏ hết)", "", false);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        var t = c.R.Text.Trim();
        if (t == "*") { Startup = new List<string>(); c.Note("Đã bỏ hết danh sách tự nạp plugin"); yield break; }
        // The number is one-based as printed in the report; out-of-range or non-numeric input is
        // ignored silently.
        if (int.TryParse(t, out var n) && n >= 1 && n <= cur.Count)
        { var rm = cur[n - 1]; cur.RemoveAt(n - 1); Startup = cur; c.Note("Đã bỏ tự nạp " + Path.GetFileName(rm)); }
    }

    /// <summary>Mỗi plugin một ALC — thư viện riêng không thành DLL mặc định dùng chung.</summary>
    private sealed class Ctx : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver res;
        public string dir;
        public Ctx(string path) : base("Lorlefen plugin " + Path.GetFileName(path), isCollectible: false)
            => res = new AssemblyDependencyResolver(path);
        protected override Assembly Load(AssemblyName name)
        {
            // Lorlefen, Dalmerix.Core đã nạp sẵn — plugin tham chiếu (ScriptCtx, LorlefenApi, TorvoLia...) dùng chung
            if (AssemblyLoadContext.Default.Assemblies.Any(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase)))
                return null;
            var p = res.ResolveAssemblyToPath(name);
            // Fallback when the plugin has no deps.json entry for a dependency: a DLL with the
            // same simple name beside the plugin is loaded into this context.
            if (p == null) { var g = Path.Combine(dir, name.Name + ".dll"); if (File.Exists(g)) p = g; }
            return p == null ? null : LoadFromAssemblyPath(p);
        }
        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var p = res.ResolveUnmanagedDllToPath(unmanagedDllName);
            return p == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(p);
        }
    }
}
