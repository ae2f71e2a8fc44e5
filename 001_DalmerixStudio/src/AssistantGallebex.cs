/*
 * Turns a user's drawing request into one structured reply for a CAD command line by asking a
 * hosted language model, either directly through the SDK with an API key or through a locally
 * installed command-line agent program. Ask picks the route: a key from the host or the
 * environment wins, otherwise the agent executable found by CliExe is run as a hidden child
 * process. Both routes send the same cached system prompt, a context block built by Context from
 * the editor, and the same JSON schema. Both routes end in Parse, which validates the mode and its
 * required fields. The remaining members report, start or end the agent program's account login,
 * and format replies for display.
 */
using Anthropic;
using Anthropic.Exceptions;
using Anthropic.Models.Beta;
using Anthropic.Models.Beta.Messages;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

// Trợ lý bằng Gallebex API: hiểu ý người dùng (kể cả tiếng Việt không dấu, nói miệng qua nhận dạng
// giọng nói) rồi dịch ra đúng tác vụ trong kịch bản: một câu cho cơ chế luật, hoặc dãy phím lệnh.
// Khóa API: biến ANTHROPIC_API_KEY, hoặc nhập ở hộp giao diện.
static class AssistantGallebex
{
    public const string ModelId = "gallebex-opus-5-5";
    public const string InstallPs = "irm https://gallebex.ai/install.ps1 | iex";
    /// <summary>
    /// Invariant culture keeps coordinates and dates formatted with '.' and fixed patterns whatever
    /// the user's regional settings are.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    // khóa: người dùng tự nhập ở hộp giao diện ▸ biến môi trường ▸ null → dùng đăng nhập tài khoản
    // Gallebex qua Gallebex Code
    public static Func<string> LoadKey;
    public static Action<string> SaveKey;
    // đường dẫn tuyệt đối gallebex.exe; null = tự dò; chuỗi rỗng = tắt hẳn (chỉ dùng khóa API)
    // Set at start from GALLEBEX_CODE_EXE, the one way to the agent program off Windows.
    public static string CliOverride = Environment.GetEnvironmentVariable("GALLEBEX_CODE_EXE");
    /// <summary>
    /// Cache for CliExe: cliLooked records that a search ran, and cliFound holds its result, which
    /// may be null.
    /// </summary>
    static string cliFound; static bool cliLooked;
    public static string Key()
    {
        // A trimmed, non-blank stored key wins. If the delegate is null, returns blank or throws,
        // the ANTHROPIC_API_KEY environment variable is used instead.
        try { var k = LoadKey?.Invoke(); if (!string.IsNullOrWhiteSpace(k)) return k.Trim(); } catch { }
        var e = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        return string.IsNullOrWhiteSpace(e) ? null : e.Trim();
    }
    /// <summary>
    /// Both properties call Key() and possibly CliExe() on every read, so they reflect keys and
    /// installs made since the last call; Via prefers the API route exactly as Ask does.
    /// </summary>
    public static bool Ready => Key() != null || CliExe() != null;
    public static string Via => Key() != null ? "api" : CliExe() != null ? "cli" : null;

    // gallebex.exe là binary native, cài bằng irm https://gallebex.ai/install.ps1 → %USERPROFILE%\.local\bin.
    public static string CliExe()
    {
        // A set override bypasses the search and the cache. An empty string disables the agent
        // route, and a path that does not exist yields null instead of falling back to the search.
        if (CliOverride != null) return CliOverride.Length > 0 && File.Exists(CliOverride) ? CliOverride : null;
        if (!OperatingSystem.IsWindows()) return null;          // tính năng màn Windows; Mac: dùng khóa API
        // A cached null is returned until Rescan clears it; a cached path is searched again only
        // if that file has since disappeared.
        if (cliLooked && (cliFound == null || File.Exists(cliFound))) return cliFound;   // chỉ dò lại khi đã xóa
        // Candidate order matters because FirstOrDefault takes the first existing file: the
        // user-profile install folder comes before PATH entries, and PATH entries keep their own
        // order.
        var paths = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "gallebex.exe") };
        foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            if (d.Trim().Length > 0)
                try { paths.Add(Path.Combine(d.Trim(), "gallebex.exe")); } catch { }
        cliFound = paths.FirstOrDefault(File.Exists);
        cliLooked = true;
        return cliFound;
    }

    /// <summary>
    /// Matches a whole step token such as "{PICK:chọn tâm}" and captures the prompt text between
    /// the colon and the final brace.
    /// </summary>
    public static readonly Regex Pick = new("^\\{PICK:(.*)\\}$");

    /// <summary>
    /// Up to three decimals without trailing zeros: 1234.56789 gives "1234.568" and 2.0 gives "2".
    /// </summary>
    static string F(double v) => v.ToString("0.###", IC);

    // Tình trạng bản vẽ hiện tại — gửi kèm để Gallebex biết hoàn cảnh, tránh đoán bừa layer/lựa chọn.
    public static string Context(CadEditor ed)
    {
        // The text goes into the user message so the model sees units, extents, layers and
        // selection; it never throws to the caller.
        var s = new System.Text.StringBuilder();
        try
        {
            s.AppendLine($"Drawing units: {ed.Doc.Header.InsUnits} (1 unit = {F(Assistant.UnitMm(ed))} mm)");
            // The extents line is added only when the scene reports visible extents, for example
            // not for an empty drawing.
            if (ed.Cs.Scene.VisibleExtents(out double x0, out double y0, out double x1, out double y1))
                s.AppendLine($"Drawing extents (WCS): {F(x0)},{F(y0)} to {F(x1)},{F(y1)}");
            s.AppendLine($"Current space: {(ReferenceEquals(ed.Space, ed.Doc.ModelSpace) ? "Model" : "Layout")}");
            s.AppendLine($"Current layer: {ed.CurrentLayer?.Name ?? "0"}");
            var layers = ed.Doc.Layers.ToList();
            // At most 80 layer names are listed and ", …" marks the cut; the total count stays in
            // the heading. Off and frozen layers get tags.
            s.AppendLine($"Layers ({layers.Count}): " + string.Join(", ", layers.Take(80).Select(l =>
                l.Name + (l.IsOn ? "" : " [off]") + ((l.Flags & ACadSharp.Tables.LayerFlags.Frozen) != 0 ? " [frozen]" : "")))
                + (layers.Count > 80 ? ", …" : ""));
            var sel = ed.Selection.ToList();
            if (sel.Count == 0) s.AppendLine("Selection: none");
            else s.AppendLine($"Selection: {sel.Count} objects (" + string.Join(", ", sel.GroupBy(e => e.GetType().Name)
                .Select(g => g.Count() + " " + g.Key)) + ")");
        }
        catch (Exception e) { s.AppendLine($"(context error: {e.GetType().Name})"); }
        return s.ToString();
    }

    // catalog rút ra từ ScriptCmds
    static string system;
    static string System()
    {
        if (system != null) return system;
        var sb = new System.Text.StringBuilder();
        sb.Append(
"You are the command assistant inside Lorlefen, a Vietnamese 2D CAD program whose command line behaves like AutoCAD's.\n" +
"The user writes one request, usually in Vietnamese (often without diacritics, sometimes spoken via speech-to-text). Turn it into exactly one of:\n\n" +
"mode \"rule\": rewrite the request as ONE short Vietnamese sentence that Lorlefen's built-in rule engine understands (examples below). Prefer this whenever the request fits one of the patterns: the rule engine handles units, current selection, layer-name matching and undo grouping itself.\n" +
"mode \"keys\": a sequence of command-line tokens, exactly as a user would type them, one token per prompt. Use this for multi-step work or commands the rule engine cannot express.\n" +
"mode \"answer\": a short Vietnamese answer when the user asks a question (how to do something, which command to use) rather than asking Lorlefen to act.\n\n" +
"Rule-engine sentence patterns (Vietnamese; numbers in mm unless a unit is given; \"5m\" = 5000, \"22 phân\" = 220):\n" +
"- vẽ tròn bán kính 500 tại 100,100 · vẽ tròn đường kính 2m tại 0,0\n" +
"- vẽ đường từ 0,0 đến 5000,0 · vẽ đường dọc dài 3m tại 0,0 · vẽ đường góc 30 độ dài 2m tại 0,0\n" +
"- vẽ hình chữ nhật 4x6m tại 0,0 · vẽ hình vuông cạnh 2m tại 0,0 · vẽ đa giác 6 cạnh bán kính 500 tại 0,0\n" +
"- vẽ tường dày 220 từ 0,0 đến 6000,0 đến 6000,4000 · vẽ tường bao hình chữ nhật 5x12m dày 220 tại 0,0\n" +
"- viết chữ \"Phòng khách\" cao 300 tại 0,0\n" +
"- (on the current selection) dời sang phải 1m · chép lên 3000 thành 3 bản · xoay 90 độ · phóng to đối tượng gấp 2 · lật ngang · đưa sang lớp KT-TUONG · xóa đối tượng đã chọn · diện tích các đối tượng đã chọn\n" +
"- chọn tất cả đường tròn · chọn hết chữ trên lớp 0 · bỏ chọn · xóa hết chữ trên lớp 0 · đếm cửa · đếm đường thẳng trên lớp KT-TRUC · diện tích phòng khách\n" +
"- tắt lớp KT-TRUC · bật lớp … · đóng băng lớp … · khóa lớp … · mở khóa lớp … · bật hết lớp · đổi màu lớp … sang đỏ · lớp hiện hành …\n" +
"- xem hết · phóng to · thu nhỏ · hoàn tác 2 bước · làm lại\n" +
"- or a command name in Vietnamese, e.g. dàn trang kiến trúc, soát lỗi bản vẽ, nhà phố trọn gói, dự toán, ghi chú công trường\n" +
"Object types the rule engine knows: đường thẳng, đường tròn, cung, đa tuyến, chữ, kích thước, hatch, block, cửa, cửa sổ, tường, cột, nhãn phòng, ảnh, ghi chú công trường.\n\n" +
"Token rules for mode \"keys\":\n" +
"- A token is a command name, an option keyword, a number, a point, or \"\" (empty string = Enter, which ends the current command or accepts the default).\n" +
"- Points: \"#x,y\" absolute (always prefix absolute points with #), \"@dx,dy\" relative to the previous point, \"@d<angle\" polar relative. Coordinates use '.' as decimal separator.\n" +
"- \"{PICK:short Vietnamese prompt}\" asks the user to click a point (use it whenever the request does not give a location).\n" +
"- Commands that act on the selection (MOVE, COPY, ROTATE, SCALE, MIRROR, ERASE, ARRAY, CHPROP…) take the CURRENT selection: set needs_selection true and do NOT add object-selection tokens.\n" +
"- Core command prompts: LINE p1 p2 … \"\"; PLINE p1 p2 … \"\" (\"C\" closes); CIRCLE center radius (or center \"D\" diameter); ARC p1 p2 p3; REC corner corner (e.g. \"#0,0\" \"@4000,3000\"); POLYGON sides center \"I\" radius;\n" +
"  ELLIPSE axisEnd1 axisEnd2 otherHalfAxis; MOVE base target; COPY base target1 target2 … \"\"; ROTATE base angleDeg; SCALE base factor; MIRROR p1 p2 \"Y\" (erase source) or \"N\";\n" +
"  TU (architectural wall) optional \"D220\" thickness option then points … \"\" (\"C\" closes); -LAYER option(ON/OFF/F/T/LO/U/S/C/M) … then \"\"; ZOOM \"E\"; U (undo one step).\n" +
"- Many Lorlefen / Dalmerix commands open their own dialog; for those just give the command name as the only token.\n\n" +
"Rules:\n" +
"- Never invent coordinates the user did not give; use {PICK:…} instead. Never output selection-by-window tokens.\n" +
"- Keep explanation to one short Vietnamese sentence describing what will happen.\n" +
"- If the request is unclear, unsafe for the drawing (mass deletion not asked for), or not about CAD, use mode \"answer\" and say what you need.\n\n" +
"Lorlefen command catalog (ID — Vietnamese label):\n");
        // Sorting by Id with ordinal comparison gives the same prompt text on every run. That
        // keeps the prompt cache effective and lets AskCli skip rewriting an unchanged prompt
        // file.
        foreach (var c in ScriptCmds.All.Values.OrderBy(d => d.Id, StringComparer.Ordinal)) sb.Append(c.Id).Append(" — ").Append(c.Label).Append('\n');
        sb.Append("Built-in drawing commands: LINE, PLINE, CIRCLE, ARC, REC, POLYGON, ELLIPSE, SPLINE, MOVE, COPY, ROTATE, SCALE, MIRROR, OFFSET, TRIM, EXTEND, FILLET, CHAMFER, BREAK, JOIN, ARRAY, EXPLODE, ERASE, MATCHPROP, HATCH (H), DT (text), MTEXT (T), DLI / DAL / DCO / DBA / DRA / DDI / DAN (dimensions), TU (wall), COT (column), NTUONG, TTCOT, CUA (door), ZOOM, PAN, REGEN, U, REDO, QSAVE, PLOT.\n");
        return system = sb.ToString();
    }

    /// <summary>
    /// Status as read from the agent program's auth status output; Text() turns it into one
    /// Vietnamese line for the account dialog.
    /// </summary>
    public sealed class Account
    {
        public bool Installed, LoggedIn;
        public string Method = "", Email = "", Plan = "", Expires = "", Error;
        /// <summary>
        /// Checks run in a fixed order: not installed, read error, not logged in, then the details.
        /// A plan name is shown only for the subscription login method.
        /// </summary>
        public string Text() => !Installed ? "Máy chưa có Gallebex Code — cài rồi đăng nhập tài khoản Gallebex (gói Pro / Max) để dùng trợ lý không cần khóa API."
            : Error != null ? "Không đọc được trạng thái Gallebex Code: " + Error
            : !LoggedIn ? "Gallebex Code chưa đăng nhập tài khoản Gallebex."
            : "Đã đăng nhập: " + Email + (Method == "gallebex.ai" ? " — gói Gallebex" + (Plan.Length > 0 ? " " + Plan : "") : Method.Length > 0 ? " — tài khoản " + Method : "") + (Expires.Length > 0 ? $" (phiên tới {Expires})" : "");
    }

    /// <summary>
    /// Result of one request. Error non-null means failure and the other fields are unset.
    /// Otherwise Mode is "rule", "keys" or "answer", and Sentence, Steps and Explanation carry the
    /// matching payload.
    /// </summary>
    public sealed class Reply
    {
        public string Error;
        public string Mode = "";
        public string Sentence = "";
        public string Explanation = "";
        public bool NeedSel;
        /// <summary>
        /// Set when the failure can be fixed by logging in or entering a key, so the UI can offer
        /// the account dialog.
        /// </summary>
        public bool NeedLogin;
        public List<string> Steps = new();
    }

    // Dịch mọi lỗi thành câu trả lời Error.
    public static Reply Ask(string sentence, string context, CancellationToken ct = default)
    {
        // An API key takes priority; the agent program is used only when no key is available.
        var key = Key();
        if (key == null)
        {
            var exe = CliExe();
            if (exe != null) return AskCli(exe, sentence, context, ct);
            return new Reply { Error = "Chưa đăng nhập tài khoản Gallebex: Trợ lý ▸ Tài khoản Gallebex… (cài Gallebex Code rồi đăng nhập gói Gallebex, hoặc nhập khóa API).", NeedLogin = true };
        }
        // Task.Run moves the async call onto the thread pool, so blocking on GetResult does not
        // depend on the caller's synchronization context. Each SDK error type maps to its own
        // message, and the final catch covers anything else.
        try { return Task.Run(() => AskAsync(key, sentence, context, ct)).GetAwaiter().GetResult(); }
        catch (AnthropicUnauthorizedException) { return new Reply { Error = "Khóa API Gallebex không hợp lệ — nhập lại ở Trợ lý ▸ Tài khoản Gallebex…", NeedLogin = true }; }
        catch (AnthropicRateLimitException) { return new Reply { Error = "Gallebex đang quá tải / hết hạn mức — thử lại sau ít phút." }; }
        catch (Anthropic5xxException) { return new Reply { Error = "Máy chủ Gallebex đang lỗi — thử lại sau." }; }
        catch (AnthropicApiException e) { return new Reply { Error = "Gallebex báo lỗi: " + Short(e.Message, 200) }; }
        catch (OperationCanceledException) { return new Reply { Error = "Hỏi Gallebex quá lâu — đã thôi." }; }
        catch (AnthropicIOException) { return new Reply { Error = "Không kết nối được Gallebex (kiểm tra mạng)." }; }
        catch (System.Net.Http.HttpRequestException) { return new Reply { Error = "Không kết nối được Gallebex (kiểm tra mạng)." }; }
        catch (Exception e) { return new Reply { Error = "Không hỏi được Gallebex: " + e.GetType().Name + " " + Short(e.Message, 160) }; }
    }

    /// <summary>
    /// Flattens newlines to spaces and cuts to n characters plus an ellipsis: Short("ab\ncdefg", 5)
    /// gives "ab cd…". Null becomes "".
    /// </summary>
    static string Short(string s, int n) { s = (s ?? "").Replace("\n", " "); return s.Length <= n ? s : s[..n] + "…"; }

    // Một lần gọi: system prompt (cached), đầu ra JSON đúng schema, effort thấp.
    // Model chính quá tải/hết hạn mức thì máy chủ tự rơi xuống gallebex-opus-4-8.
    static async Task<Reply> AskAsync(string key, string sentence, string context, CancellationToken ct)
    {
        // A new client per request, with a 90-second timeout and two SDK retries.
        var client = new AnthropicClient
        {
            ApiKey = key,
            Timeout = TimeSpan.FromSeconds(90),
            MaxRetries = 2,
        };
        // The system prompt is marked for ephemeral prompt caching; System() returns the same
        // string each time, which lets repeated requests reuse the cache.
        var sys = new List<BetaTextBlockParam>
        {
            new() { Text = System(), CacheControl = new BetaCacheControlEphemeral() },
        };
        // Same layout as the stdin text in AskCli, so both routes see identical user input.
        var user = "Drawing context:\n" + context + "\nUser request: " + sentence;
        // Params(true) adds the beta flag and a fallback model; Params(false) builds the same
        // request without them.
        MessageCreateParams Params(bool fb)
        {
            if (!fb)
                return new MessageCreateParams
                {
                    Model = ModelId,
                    MaxTokens = 16000,
                    System = sys,
                    OutputConfig = new BetaOutputConfig
                    {
                        Effort = "low",
                        Format = new BetaJsonOutputFormat { Schema = Schema },
                    },
                    Messages = [new BetaUserMessageParam { Content = user }],
                };
            return new MessageCreateParams
            {
                Model = ModelId,
                MaxTokens = 16000,
                System = sys,
                OutputConfig = new BetaOutputConfig
                {
                    Effort = "low",
                    Format = new BetaJsonOutputFormat { Schema = Schema },
                },
                Messages = [new BetaUserMessageParam { Content = user }],
                Betas = ["server-side-fallback-2026-07-01"],
                Fallbacks = new List<BetaFallbackParam> { new() { Model = "gallebex-opus-4-8" } },
            };
        }
        BetaMessage resp;
        // The first attempt always asks for the fallback. Only an API error whose message mentions
        // "fallback" triggers one resend without it; other errors reach Ask's catch blocks.
        try { resp = await client.Beta.Messages.Create(Params(true), ct).ConfigureAwait(false); }
        // máy chủ không nhận fallback ⇒ gửi lại không kèm nó
        catch (AnthropicApiException e) when (e.Message?.IndexOf("fallback", StringComparison.OrdinalIgnoreCase) >= 0)
        { resp = await client.Beta.Messages.Create(Params(false), ct).ConfigureAwait(false); }
        // A refusal is reported as an error and the content is not parsed.
        if (resp.StopReason == "refusal") return new Reply { Error = "Gallebex từ chối yêu cầu này." };
        // Only text blocks are joined; other block kinds contribute nothing.
        var text = string.Concat(resp.Content.Select(b => b.TryPickText(out var t) ? t.Text : ""));
        // An empty reply reports the stop reason instead of passing an empty string to Parse.
        if (string.IsNullOrWhiteSpace(text)) return new Reply { Error = "Gallebex không trả lời (" + (string)resp.StopReason + ")." };
        return Parse(text);
    }

    // ---------- dùng tài khoản Gallebex qua Gallebex Code (phí theo gói đăng nhập, không phí API) -----

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "ai");

    /// <summary>
    /// Runs the agent program once in print mode. It writes the system prompt to a file, feeds the
    /// request through stdin, and parses the JSON printed on stdout. Every failure becomes a Reply
    /// with Error.
    /// </summary>
    static Reply AskCli(string exe, string sentence, string context, CancellationToken ct)
    {
        try
        {
            var work = Path.Combine(Dir, "work");
            Directory.CreateDirectory(work);
            var sysFile = Path.Combine(Dir, "troly_system.md");
            var prompt = System();
            // The prompt file is rewritten only when its text differs from System(). UTF-8 without
            // a byte-order mark keeps the file content exactly equal to the prompt string.
            if (!File.Exists(sysFile) || File.ReadAllText(sysFile, global::System.Text.Encoding.UTF8) != prompt)
                File.WriteAllText(sysFile, prompt, new System.Text.UTF8Encoding(false));
            var startinfo = new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true,
                WorkingDirectory = work,
                StandardOutputEncoding = global::System.Text.Encoding.UTF8,
                StandardErrorEncoding = global::System.Text.Encoding.UTF8,
                StandardInputEncoding = new System.Text.UTF8Encoding(false),
            };
            // The arguments reuse the schema that AskAsync sends, serialized as JSON, together
            // with the prompt file path and low effort. ArgumentList quotes each item, so the
            // empty-string values are passed as real empty arguments.
            foreach (var a in new[] { "-p", "--output-format", "json",
                "--json-schema", JsonSerializer.Serialize(Schema),
                "--tools", "", "--strict-mcp-config", "--setting-sources", "",
                "--no-session-persistence", "--permission-mode", "dontAsk",
                "--system-prompt-file", sysFile,
                "--effort", "low" })
                startinfo.ArgumentList.Add(a);
            // Gallebex Code marker variables inherited from a parent session are removed. Otherwise
            // the child process could take itself for a nested session.
            CleanEnv(startinfo);
            using var p = global::System.Diagnostics.Process.Start(startinfo)!;
            // Closing stdin right after writing signals end of input; the child would otherwise
            // wait for more.
            p.StandardInput.Write("Drawing context:\n" + context + "\nUser request: " + sentence);
            p.StandardInput.Close();
            // Both streams are read asynchronously before waiting, so a full output pipe cannot
            // stall the child while this thread waits for it to exit.
            var outT = p.StandardOutput.ReadToEndAsync(); var errT = p.StandardError.ReadToEndAsync();
            var sw = global::System.Diagnostics.Stopwatch.StartNew();
            // Polling every 250 ms lets cancellation or CliTimeout stop the wait. Kill(true) ends
            // the whole process tree.
            while (!p.WaitForExit(250))
            {
                if (ct.IsCancellationRequested || sw.Elapsed > CliTimeout)
                {
                    try { p.Kill(true); } catch { }
                    return new Reply { Error = ct.IsCancellationRequested ? "Đã thôi hỏi Gallebex." : "Hỏi Gallebex (Gallebex Code) quá lâu — đã thôi." };
                }
            }
            // The reads have finished once the process exits; ParseCli receives the exit code for
            // its fallback message.
            return ParseCli(outT.GetAwaiter().GetResult(), errT.GetAwaiter().GetResult(), p.ExitCode);
        }
        catch (Exception e) { return new Reply { Error = "Không chạy được Gallebex Code: " + Short(e.Message, 160) }; }
    }

    static void CleanEnv(System.Diagnostics.ProcessStartInfo psi)
    {
        // The keys are copied to a list first because removing entries from the dictionary while
        // enumerating it would throw.
        foreach (var k in psi.Environment.Keys.ToList())
            if (k is "CLAUDECODE" or "GALLEBEX_CODE_ENTRYPOINT" or "GALLEBEX_CODE_SSE_PORT") psi.Environment.Remove(k);
    }

    /// <summary>
    /// Builds start info for a short, windowless agent call with both outputs captured. The temp
    /// folder is used as working directory and the marker variables are stripped.
    /// </summary>
    static System.Diagnostics.ProcessStartInfo Hidden(string exe, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true,
            RedirectStandardError = true, CreateNoWindow = true,
            StandardOutputEncoding = global::System.Text.Encoding.UTF8, StandardErrorEncoding = global::System.Text.Encoding.UTF8,
            WorkingDirectory = Path.GetTempPath() };
        foreach (var a in args) psi.ArgumentList.Add(a);
        CleanEnv(psi);
        return psi;
    }

    /// <summary>
    /// Waits at most 30 seconds. On timeout the process tree is killed and (-1, "", "") is
    /// returned, which Status and Logout read as "too slow".
    /// </summary>
    static (int code, string stdout, string stderr) RunHidden(System.Diagnostics.ProcessStartInfo psi)
    {
        using var p = global::System.Diagnostics.Process.Start(psi)!;
        var outT = p.StandardOutput.ReadToEndAsync(); var errT = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(30000)) { try { p.Kill(true); } catch { } return (-1, "", ""); }
        return (p.ExitCode, outT.GetAwaiter().GetResult(), errT.GetAwaiter().GetResult());
    }

    // ---------- tài khoản Gallebex: xem tình trạng / đăng nhập / đăng xuất ---------------------

    public static Account Status()
    {
        // When no executable is found, the fresh Account has Installed false, which Text() reports
        // as not installed.
        var a = new Account();
        var exe = CliExe();
        if (exe == null) return a;
        a.Installed = true;
        try
        {
            var r = RunHidden(Hidden(exe, "auth", "status", "--json"));
            if (r.code == -1) { a.Error = "quá lâu"; return a; }
            return ParseStatus(r.stdout, r.stderr, a);
        }
        catch (Exception e) { a.Error = Short(e.Message, 160); return a; }
    }

    /// <summary>
    /// Also usable on captured output directly; without an Account argument it assumes the program
    /// is installed.
    /// </summary>
    public static Account ParseStatus(string stdout, string stderr, Account a = null)
    {
        a ??= new Account { Installed = true };
        var raw = (stdout ?? "").Trim();
        // bỏ dòng cảnh báo/keychain phía trước JSON nếu có
        var bi = raw.IndexOf('{'); if (bi > 0) raw = raw[bi..];
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            // Only a JSON true counts as logged in; a missing field or any other value means not
            // logged in.
            a.LoggedIn = r.TryGetProperty("loggedIn", out var li) && li.ValueKind == JsonValueKind.True;
            a.Method = Str(r, "authMethod"); a.Email = Str(r, "email"); a.Plan = Str(r, "subscriptionType");
            // The expiry is read as UTC and shown as a local date, e.g. "05/03/…" in dd/MM/yyyy.
            // An unparsable or missing value leaves Expires empty.
            if (DateTime.TryParse(Str(r, "loginExpiresAt"), IC, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exp))
                a.Expires = exp.ToLocalTime().ToString("dd/MM/yyyy", IC);
        }
        catch (JsonException) { a.Error = Short((stdout + " " + stderr).Trim(), 160); if (a.Error.Length == 0) a.Error = "không có kết quả"; }
        return a;
    }

    // đăng nhập: mở tiến trình RIÊNG có cửa sổ
    public static System.Diagnostics.Process StartLogin(bool console = false)
    {
        var exe = CliExe();
        if (exe == null) return null;
        // The login runs in its own visible window without redirection so the user can interact
        // with it. The returned process lets the caller wait for it, and null means no executable
        // was found.
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = false,
            WorkingDirectory = Path.GetTempPath(), ArgumentList = { "auth", "login" } };
        // The console flag selects which login option is passed to the program.
        psi.ArgumentList.Add(console ? "--console" : "--claudeai");
        CleanEnv(psi);
        return global::System.Diagnostics.Process.Start(psi);
    }

    public static string Logout()
    {
        var exe = CliExe();
        if (exe == null) return "Máy chưa có Gallebex Code.";
        try
        {
            var r = RunHidden(Hidden(exe, "auth", "logout"));
            // Returns null on exit code 0, the timeout text on -1, and the program's output
            // otherwise.
            return r.code == 0 ? null : r.code == -1 ? "Đăng xuất quá lâu." : Short((r.stdout + " " + r.stderr).Trim(), 160);
        }
        catch (Exception e) { return Short(e.Message, 160); }
    }

    // Cài Gallebex Code ngay trên máy (không cần Node/npm) bằng script cài đặt chính thức.
    public static System.Diagnostics.Process StartInstall()
    {
        // Opens a visible PowerShell window that ignores the execution policy for this run,
        // executes the install script, and waits for Enter so the user can read the result before
        // the window closes.
        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe") { UseShellExecute = false,
            CreateNoWindow = false, WorkingDirectory = Path.GetTempPath() };
        foreach (var a in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command",
            "Write-Host 'Dang cai Gallebex Code (Anthropic)...'; irm https://gallebex.ai/install.ps1 | iex; Write-Host ''; Read-Host 'Xong - Enter de dong, quay lai Lorlefen bam Dang nhap'" })
            psi.ArgumentList.Add(a);
        return global::System.Diagnostics.Process.Start(psi);
    }
    /// <summary>
    /// Clears the CliExe cache so the next lookup searches again, for example after an install.
    /// </summary>
    public static void Rescan() { cliLooked = false; cliFound = null; }

    public static Reply ParseCli(string stdout, string stderr, int exitCode)
    {
        var raw = (stdout ?? "").Trim();
        // dòng nhật ký lạ (warning) có thể nằm trước JSON — lấy đoạn từ đối tượng kết quả cuối cùng
        var brace = raw.LastIndexOf("{\"type\":\"result\"", StringComparison.Ordinal);
        if (brace > 0) raw = raw[brace..];
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            bool isError = root.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True;
            string result = root.TryGetProperty("result", out var res) && res.ValueKind == JsonValueKind.String ? res.GetString() ?? "" : "";
            // An error result goes to CliFail together with stderr, so login and rate-limit
            // wording in either can be recognized.
            if (isError) return CliFail(result + " " + stderr);
            // structured_output là object ⇒ Parse; không thì lấy chữ trong result;
            // chữ không phải JSON = Gallebex trả lời thẳng ⇒ hiện như answer.
            if (root.TryGetProperty("structured_output", out var so) && so.ValueKind == JsonValueKind.Object)
                return Parse(so.GetRawText());
            result = result.Trim();
            // Strips a Markdown code fence: "```json\n{…}\n```" keeps only the text between the
            // first newline and the last fence.
            if (result.StartsWith("```"))
            {
                int a = result.IndexOf('\n'), b = result.LastIndexOf("```", StringComparison.Ordinal);
                if (a > 0 && b > a) result = result[(a + 1)..b].Trim();
            }
            if (result.StartsWith("{")) return Parse(result);
            // Text that is not JSON is shown as a direct answer.
            return result.Length > 0 ? new Reply { Mode = "answer", Explanation = result } : new Reply { Error = "Gallebex Code không trả lời." };
        }
        catch (JsonException) { }
        // Reached only when the JSON could not be parsed. The raw output is classified, and a
        // non-zero exit code is appended as "(mã N)".
        return CliFail(stdout + " " + stderr + (exitCode != 0 ? $" (mã {exitCode})" : ""));
    }

    static Reply CliFail(string msg)
    {
        var e = CliError(msg);
        // NeedLogin depends on the prefix of CliError's login message, so the two strings must
        // stay the same.
        return new Reply { Error = e, NeedLogin = e.StartsWith("Gallebex Code chưa đăng nhập", StringComparison.Ordinal) };
    }

    static string CliError(string msg)
    {
        var m = msg ?? "";
        // Substring checks run in order, so a message mentioning both login and rate limit is
        // reported as a login problem.
        if (m.Contains("authenticat", StringComparison.OrdinalIgnoreCase) || m.Contains("login", StringComparison.OrdinalIgnoreCase)
            || m.Contains("log in", StringComparison.OrdinalIgnoreCase) || m.Contains("OAuth", StringComparison.OrdinalIgnoreCase))
            return "Gallebex Code chưa đăng nhập (hoặc phiên đã hết hạn): Trợ lý ▸ Tài khoản Gallebex… ▸ Đăng nhập; hoặc nhập khóa API ở cùng hộp.";
        if (m.Contains("rate", StringComparison.OrdinalIgnoreCase) && m.Contains("limit", StringComparison.OrdinalIgnoreCase))
            return "Gói Gallebex đang hết hạn mức — thử lại sau.";
        return "Gallebex Code báo lỗi: " + Short(m.Trim(), 200);
    }

    public static Reply Parse(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;
            // Missing or non-string fields become "", and needs_selection is true only for a JSON
            // true.
            var rep = new Reply
            {
                Mode = Str(r, "mode"),
                Sentence = Str(r, "sentence"),
                Explanation = Str(r, "explanation"),
                NeedSel = r.TryGetProperty("needs_selection", out var ns) && ns.ValueKind == JsonValueKind.True,
            };
            if (r.TryGetProperty("steps", out var st) && st.ValueKind == JsonValueKind.Array)
                foreach (var x in st.EnumerateArray())
                    rep.Steps.Add(x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString());
            // The mode is validated here even though the schema restricts it. "rule" needs a
            // non-blank sentence and "keys" needs at least one step.
            if (rep.Mode != "rule" && rep.Mode != "keys" && rep.Mode != "answer") return new Reply { Error = "Gallebex trả kết quả không đúng dạng." };
            if (rep.Mode == "rule" && string.IsNullOrWhiteSpace(rep.Sentence)) return new Reply { Error = "Gallebex trả câu rỗng." };
            if (rep.Mode == "keys" && rep.Steps.Count == 0) return new Reply { Error = "Gallebex không đưa ra bước nào." };
            return rep;
        }
        catch (Exception e) { return new Reply { Error = "Không đọc được trả lời của Gallebex: " + e.Message }; }
    }

    /// <summary>
    /// Returns "" when the key is missing or its value is not a string.
    /// </summary>
    static string Str(JsonElement r, string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Display form of the steps: an empty token shows as ⏎ and a pick as "[bấm: …]", e.g.
    /// ["CIRCLE", "{PICK:tâm}", "500"] becomes "CIRCLE  ›  [bấm: tâm]  ›  500".
    /// </summary>
    public static string StepsText(Reply r) => string.Join("  ›  ",
        r.Steps.Select(s => s.Length == 0 ? "⏎" : Pick.IsMatch(s) ? "[bấm: " + Pick.Match(s).Groups[1].Value + "]" : s));

    /// <summary>
    /// Upper limit for one call through the agent program; AskCli reads it on every poll.
    /// </summary>
    public static TimeSpan CliTimeout = TimeSpan.FromSeconds(150);
    /// <summary>
    /// One schema for both routes: all five fields are required and no others are allowed, so a
    /// reply always carries sentence and steps even when they are empty.
    /// </summary>
    static readonly Dictionary<string, JsonElement> Schema = new()
    {
        ["type"] = JsonSerializer.SerializeToElement("object"),
        ["properties"] = JsonSerializer.SerializeToElement(new
        {
            mode = new { type = "string", @enum = new[] { "rule", "keys", "answer" } },
            sentence = new { type = "string", description = "rule mode: one Vietnamese sentence for the rule engine; otherwise empty" },
            steps = new { type = "array", items = new { type = "string" }, description = "keys mode: command-line tokens; otherwise empty" },
            needs_selection = new { type = "boolean" },
            explanation = new { type = "string", description = "short Vietnamese explanation, or the answer text in answer mode" },
        }),
        ["required"] = JsonSerializer.SerializeToElement(new[] { "mode", "sentence", "steps", "needs_selection", "explanation" }),
        ["additionalProperties"] = JsonSerializer.SerializeToElement(false),
    };
}
