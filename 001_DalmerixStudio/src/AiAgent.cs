using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Dalmerix.Studio;

/// <summary>Trợ lý AI của Studio: chạy Gallebex Code (CLI) trên máy ở chế độ stream-json qua stdin/stdout;
///   công cụ chỉ qua máy chủ MCP lorlefen của app (không tool tích hợp). Cuộc chat trước mở lại bằng --resume;
///   nếu resume lỗi thì bắt đầu phiên mới, kèm tóm tắt cuộc chat trước.</summary>
internal sealed class AiAgent : IDisposable
{
    private readonly object lk = new();
    private readonly Func<string> mcpConfig;
    private readonly Func<string> systemFile;
    private Process proc;
    private readonly ManualResetEvent turnDone = new(true);
    private readonly StringBuilder errTail = new();
    private Action<Ev> emit;
    private bool sawText, authFail, gotOut, gotReply, resumed, resumeFailed;
    private readonly System.Collections.Generic.HashSet<string> toolsShown = new();
    public string SessionId;   // session id của lần chạy trước — gallebex --resume (sống qua khởi động lại)
    public string Model = "";   public string Effort = "medium";
    /// <summary>Tóm tắt cuộc chat trước — chỉ kẹp vào lượt gửi khi --resume phiên cũ lỗi (bắt đầu phiên mới).</summary>
    public string Recap;
    public AiAgent(Func<string> mcpConfig, Func<string> systemFile)
    { this.mcpConfig = mcpConfig; this.systemFile = systemFile; }

    /// <summary>Nạp lại phiên cũ (đọc từ file sau khi khởi động). Lượt gửi kế tiếp sẽ mở lại phiên bằng --resume.</summary>
    public void Restore(string session, string recap) { if (!string.IsNullOrEmpty(session)) { SessionId = session; resumed = true; Recap = recap; } }

    #region quản lý tiến trình
    private void Start()
    {
        string exe = AssistantGallebex.CliExe();
        if (exe == null) throw new InvalidOperationException(
            "Không thấy Gallebex Code (gallebex.exe) — ⚙ ▸ Cài Gallebex Code rồi đăng nhập tài khoản Gallebex.");
        string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalmerixStudio", "ai", "work");
        Directory.CreateDirectory(work);   // thư mục làm việc của Gallebex — không lẫn mã nguồn app
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true, WorkingDirectory = work,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        // MCP lorlefen CỦA STUDIO: mọi công cụ qua máy chủ MCP riêng của app.
        // --tools "" = không tool tích hợp; allowedTools chỉ MCP lorlefen.
        foreach (var a in new[] { "-p", "--input-format", "stream-json", "--output-format", "stream-json",
                                  "--verbose", "--include-partial-messages",
                                  "--mcp-config", mcpConfig(), "--strict-mcp-config",
                                  "--tools", "", "--allowedTools", "mcp__lorlefen",
                                  "--permission-mode", "dontAsk",
                                  "--setting-sources", "", "--system-prompt-file", systemFile() })
            psi.ArgumentList.Add(a);
        if (Model != "") { psi.ArgumentList.Add("--model"); psi.ArgumentList.Add(Model); }
        if (Effort != "") { psi.ArgumentList.Add("--effort"); psi.ArgumentList.Add(Effort); }
        // Mở lại cuộc chat trước: --resume SID giữ transcript ⇒ cuộc chat mở lại CÓ TRÍ NHỚ.
        // Resume LỖI (SID hết hạn) ⇒ Send() bắt đầu phiên mới, kèm tóm tắt cuộc chat trước.
        if (SessionId != null) { psi.ArgumentList.Add("--resume"); psi.ArgumentList.Add(SessionId); }
        // Làm sạch môi trường: biến CLAUDECODE/GALLEBEX_CODE_ENTRYPOINT/GALLEBEX_CODE_SSE_PORT có thể rò
        // từ phiên shell cha.
        foreach (string k in new System.Collections.Generic.List<string>(psi.Environment.Keys))
            if (k == "CLAUDECODE" || k == "GALLEBEX_CODE_ENTRYPOINT" || k == "GALLEBEX_CODE_SSE_PORT") psi.Environment.Remove(k);
        // Ưu tiên Anthropic API key của app nếu có. Trống ⇒ dùng tài khoản Gallebex Code CLI.
        string apiKey = AssistantGallebex.Key();
        // Only set when the app has a key. Otherwise the CLI uses its own logged-in account.
        if (apiKey != null) psi.Environment["ANTHROPIC_API_KEY"] = apiKey;
        lock (errTail) errTail.Clear();
        proc = Process.Start(psi);
        // Copied into a local so each reader thread keeps its own process after proc is replaced
        // or nulled.
        var p = proc;
        new Thread(() => ReadOut(p)) { IsBackground = true, Name = "ai-out" }.Start();
        new Thread(() => ReadErr(p)) { IsBackground = true, Name = "ai-err" }.Start();
    }

    public void Send(JsonArray content, Action<Ev> emitter)
    {
        // Tối đa 2 lần: lần 2 chỉ khi --resume vào phiên cũ thất bại — khi đó bắt đầu phiên mới, kèm tóm tắt.
        for (int attempt = 0; attempt < 2; attempt++)
        {
        // Captured before any restart: only a fresh start that resumes an earlier session can fail
        // that way. Once a process is running, a failed turn is a real error, not a dead session.
        bool wasResume = resumed && proc == null;   // trước khi khởi động mới — resume mà không ra reply = phiên cũ chết
        lock (lk)
        {
            emit = emitter; sawText = false; authFail = false; toolsShown.Clear();
            turnDone.Reset(); resumeFailed = false; gotReply = false;
            if (proc == null || proc.HasExited)
            {
                Emit(new Ev { T = "info", Text = wasResume ? "Đang mở lại cuộc chat trước…" : "Đang khởi động Gallebex…" });
                gotOut = false;
                // A start failure ends the turn with done and sets the event, so Busy is cleared.
                try { Start(); } catch (Exception e) { Emit(new Ev { T = "error", Text = e.Message }); Emit(new Ev { T = "done", Err = true }); turnDone.Set(); return; }
            }
            // Cloned so that inserting the recap never changes the caller's array, which is reused
            // on the retry.
            var c = (JsonArray)content.DeepClone();
            // Lần thử 2 (phiên cũ không mở lại được) ⇒ kẹp tóm tắt cuộc chat trước vào đầu lượt này.
            if (attempt > 0 && Recap != null)
                c.Insert(0, new JsonObject { ["type"] = "text", ["text"] = Recap });
            var msg = new JsonObject { ["type"] = "user",
                ["message"] = new JsonObject { ["role"] = "user", ["content"] = c } };
            try { proc.StandardInput.WriteLine(msg.ToJsonString()); proc.StandardInput.Flush(); }
            catch (Exception e) { Emit(new Ev { T = "error", Text = "Không gửi được cho Gallebex: " + e.Message }); Emit(new Ev { T = "done", Err = true }); turnDone.Set(); return; }
        }
        while (!turnDone.WaitOne(500))
        {
            var p = proc;
            if (p == null || p.HasExited)
            {
                // Gives the reader thread time to handle the last lines, such as a result event,
                // before the exit is judged abnormal.
                Thread.Sleep(300);   // chờ cờ qua reader
                if (turnDone.WaitOne(0)) break;
                // Exited during a resume with no stdout line at all means --resume itself failed.
                // Mark it and fall through to a second attempt instead of reporting a crash.
                if (wasResume && !gotOut) { resumeFailed = true; turnDone.Set(); break; }   // --resume lỗi → thử lại bằng phiên mới
                string te; lock (errTail) te = errTail.ToString().Trim();
                Emit(new Ev { T = "error", Text = "Gallebex Code dừng bất thường" + (te != "" ? ": " + Brief(te) : "") });
                Emit(new Ev { T = "done", Err = true });
                proc = null; turnDone.Set(); break;
            }
        }
        // Loop again only when the first attempt's resume failed. A failure on the second attempt,
        // which is a fresh session, is never retried.
        if (!(resumeFailed && attempt == 0)) break;
        var dead = proc; proc = null;
        // Clearing SessionId drops --resume from the next Start, and Recap is then put in front of
        // the user content. Example: content [img, text] becomes [recap, img, text].
        SessionId = null; resumed = false;   // lần thử 2 = phiên MỚI (kèm recap)
        try { if (dead != null && !dead.HasExited) dead.Kill(true); } catch { }
        Emit(new Ev { T = "info", Text = "Phiên Gallebex cũ không còn — bắt đầu phiên mới (kèm tóm tắt cuộc chat trước)." });
        } // hết attempt
        resumed = false;   // các lượt sau không còn coi là mở lại phiên cũ
        emit = null;
    }

    /// <summary>
    /// Callback exceptions are swallowed so UI errors cannot break the reader thread or Send.
    /// </summary>
    private void Emit(Ev e) { try { emit?.Invoke(e); } catch { } }
    #endregion

    #region đọc luồng JSONL
    private void ReadErr(Process p)   // đuôi stderr cho chẩn đoán khi proc chết
    {
        try { string l; while ((l = p.StandardError.ReadLine()) != null)
            { lock (errTail) { errTail.AppendLine(l); if (errTail.Length > 4000) errTail.Remove(0, errTail.Length - 4000); } }
        } catch { }
    }
    private void ReadOut(Process p)
    {
        try
        {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                if (line.Trim() == "") continue;
                // Any non-blank stdout line counts as output, even unparsable JSON. Send uses this
                // to tell a dead resume from a crash.
                gotOut = true;
                JsonObject msg;
                try { msg = JsonNode.Parse(line) as JsonObject; } catch { continue; }
                if (msg == null) continue;
                // Any exception inside one event is swallowed, so one malformed event cannot stop
                // the reader loop.
                try { OnEvent(msg); } catch { }   // 1 lỗi không giết luồng đọc
            }
        }
        catch { }
    }

    private static string S(JsonNode n, string k)
    { try { return n?[k]?.GetValue<string>(); } catch { return null; } }

    private void OnEvent(JsonObject d)
    {
        string type = S(d, "type") ?? "";
        if (type == "system" && S(d, "subtype") == "init")
        {
            // Keeps the old id if init has none, so --resume still works.
            SessionId = S(d, "session_id") ?? SessionId;   // lưu file ⇒ khởi động lại vẫn --resume phiên này
            if (d["mcp_servers"] is JsonArray srvs)
                foreach (var s in srvs)
                    if (S(s, "name") == "lorlefen" && S(s, "status") != "connected")
                        Emit(new Ev { T = "info", Text = "Máy chủ công cụ Lorlefen: " + S(s, "status") });
            return;
        }
        if (type == "stream_event" || type == "assistant") gotReply = true;   // --resume cũ trả reply ⇒ phiên còn sống
        if (type == "stream_event")   // chữ stream từng mẩu
        {
            var e = d["event"];
            string et = S(e, "type") ?? "";
            if (et == "content_block_delta")
            {
                var delta = e["delta"];
                if (S(delta, "type") == "text_delta")
                { sawText = true; Emit(new Ev { T = "delta", Text = S(delta, "text") ?? "" }); return; }
            }
            else if (et == "content_block_start")
            {
                var cb = e["content_block"];
                if (S(cb, "type") == "tool_use")   // ra lệnh NGAY khi model bắt đầu chọn tool — UI thấy công việc
                {
                    string uid = S(cb, "id") ?? "";
                    // The streaming start and the full assistant message both carry the tool. The
                    // set shows the early card once, while the full message still sends it again
                    // with its input.
                    if (toolsShown.Add(uid)) Emit(new Ev { T = "tool", Id = uid, Name = Short(S(cb, "name")) });
                    return;
                }
                // A new text block after earlier streamed text gets a blank line, so separate
                // blocks do not run together.
                if (S(cb, "type") == "text" && sawText) Emit(new Ev { T = "delta", Text = "\n\n" });
            }
            return;
        }
        if (type == "assistant")   // bản hoàn chỉnh mỗi lượt model
        {
            if (S(d, "error") == "authentication_failed") authFail = true;
            if (d["message"]?["content"] is JsonArray arr)
            {
                foreach (var b in arr)
                {
                    string bt = S(b, "type");
                    if (bt == "tool_use")   // kèm input của công cụ
                    {
                        string uid = S(b, "id") ?? "";
                        toolsShown.Add(uid);
                        Emit(new Ev { T = "tool", Id = uid, Name = Short(S(b, "name")), Input = b["input"]?.DeepClone() });
                    }
                    else if (bt == "text" && !sawText)
                        Emit(new Ev { T = "delta", Text = S(b, "text") ?? "" });   // model không stream ⇒ ra phát cả khối
                }
            }
            // Reset for each model message, so the next message's non-streamed text is not
            // suppressed.
            sawText = false;
            return;
        }
        if (type == "user")   // tool_result (kết quả công cụ)
        {
            if (d["message"]?["content"] is JsonArray arr)
                foreach (var b in arr)
                {
                    if (S(b, "type") != "tool_result") continue;
                    string txt = ""; bool img = false;
                    var c = b["content"];
                    if (c is JsonValue) txt = S(b, "content") ?? "";
                    else if (c is JsonArray parts)
                        foreach (var p in parts)
                        {
                            if (S(p, "type") == "text") txt += S(p, "text");
                            else if (S(p, "type") == "image") img = true;
                        }
                    bool isErr = false;
                    try { isErr = b["is_error"]?.GetValue<bool>() ?? false; } catch { }
                    Emit(new Ev { T = "tooldone", Id = S(b, "tool_use_id") ?? "", Err = isErr, Text = txt, Img = img });
                }
            return;
        }
        if (type == "result")   // kết lượt (stream-json: xong lượt vẫn sống)
        {
            bool isErr = false;
            try { isErr = d["is_error"]?.GetValue<bool>() ?? false; } catch { }
            string resultText = S(d, "result") ?? "";
            // --resume vào phiên CŨ chết: lỗi NGAY, chưa có reply
            // ⇒ trả cho Send() để khởi động lại phiên mới kèm tóm tắt cuộc chat trước.
            if (isErr && resumed && !gotReply
                && (resultText.IndexOf("conversation", StringComparison.OrdinalIgnoreCase) >= 0
                    || resultText.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0))
            { resumeFailed = true; turnDone.Set(); return; }
            if (isErr)
            {
                if (resultText.IndexOf("authenticat", StringComparison.OrdinalIgnoreCase) >= 0
                    || resultText.IndexOf("OAuth", StringComparison.OrdinalIgnoreCase) >= 0
                    || resultText.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0) authFail = true;
                if (authFail) Emit(new Ev { T = "error", Code = "auth",
                    Text = "Gallebex Code chưa đăng nhập (hoặc phiên đã hết hạn): ⚙ ▸ Đăng nhập tài khoản Gallebex." });
                else Emit(new Ev { T = "error", Text = resultText == "" ? "Gallebex báo lỗi" : resultText });
            }
            Emit(new Ev { T = "done", Err = isErr });
            turnDone.Set();
            // On an auth failure the process is dropped so the next turn starts again, for example
            // after login. The kill waits 500 ms so the emitted events are delivered first.
            if (isErr && authFail)
            {
                var old = proc; proc = null;
                new Thread(() => { Thread.Sleep(500); try { if (old != null && !old.HasExited) old.Kill(true); } catch { } })
                { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>Dừng turn đang chạy — interrupt qua stdin; không dừng trong 5 giây thì giết tiến trình.</summary>
    public void Stop()
    {
        var p = proc;
        if (p == null || p.HasExited) return;
        try
        {
            var msg = new JsonObject { ["type"] = "control_request",
                ["request_id"] = "stop" + DateTime.Now.Ticks,
                ["request"] = new JsonObject { ["subtype"] = "interrupt" } };
            // Holds the same lock as Send, so an interrupt line is never interleaved with a user
            // message on stdin.
            lock (lk) { p.StandardInput.WriteLine(msg.ToJsonString()); p.StandardInput.Flush(); }
        }
        catch { }
        // No result within 5 s: the process is killed. If a session id is known, the next Send
        // resumes it instead of losing the chat.
        if (!turnDone.WaitOne(5000)) { try { p.Kill(true); } catch { } proc = null; resumed = SessionId != null; turnDone.Set(); }
    }
    private static string Short(string n)   // tên hiển thị: bỏ tiền tố mcp__lorlefen__
    {
        n = n ?? "";
        // Example: "mcp__lorlefen__line" becomes "line".
        return n.StartsWith("mcp__lorlefen__") ? n.Substring("mcp__lorlefen__".Length) : n;
    }
    #endregion

    /// <summary>
    /// Keeps a single line of at most 400 characters. Longer text gets a trailing ellipsis.
    /// </summary>
    public static string Brief(string s) { s = (s ?? "").Replace("\r", " ").Replace("\n", " "); return s.Length <= 400 ? s : s.Substring(0, 400) + "…"; }
    public bool Busy => !turnDone.WaitOne(0);   // ManualResetEvent: Set = rảnh; WaitOne(0)==true ⇔ đang rảnh
    public void Dispose() { var old = proc; proc = null; try { if (old != null && !old.HasExited) old.Kill(true); } catch { } }

    public sealed class Ev
    {
        public string T, Id, Name, Text, Code;
        public bool Err, Img;
        public JsonNode Input;
    }
}
