using System.Text;

namespace Dalmerix.Studio.Lisp;

/// <summary>
/// Ghi LISP-đang-chạy. Kịch bản LISP chạy trên một thread nền; thao tác cần người dùng
/// hoặc CAD (command/getpoint/…) được chuyển về vòng lặp bước qua Ask/Ui/Command.
/// Đồng bộ qua 2 semaphore (toUi/toLisp).
/// </summary>
public sealed class LispHost : ILispHost
{
    /// <summary>
    /// The VM is shared by Run and RunSync, and its Out is swapped per run, so each run must
    /// restore its previous value.
    /// </summary>
    public readonly LispVm Vm;
    /// <summary>
    /// toUi wakes the main thread when req is set, and toLisp wakes the LISP thread when the reply
    /// is ready. Each Release must pair with exactly one Wait on the other side.
    /// </summary>
    private readonly SemaphoreSlim toUi = new(0), toLisp = new(0);

    private abstract class Req { }

    private sealed class AskReq : Req { public Ask A = null!; }
    private sealed class UiReq : Req { public Func<object?> F = null!; public object? Result; public Exception? Error; }
    private sealed class CmdReq : Req { public List<object?> Args = null!; public Exception? Error; }
    private sealed class DoneReq : Req { public object? Result; public Exception? Error; }
    private sealed class CbDoneReq : Req { }

    /// <summary>Callback hộp thoại chạy trên UI thread trong lúc LISP vẫn đang nằm giữa lời gọi start_dialog.</summary>
    private sealed class CbReq { public Func<object?> F = null!; public object? Result; public Exception? Error; }
    /// <summary>
    /// This is set only by CallLisp on the main thread and taken with Interlocked.Exchange in
    /// UiModal. If toLisp is released while it is null, UiModal reads that as the dialog having
    /// closed.
    /// </summary>
    private CbReq? cbPending;
    private int inCallback;
    private volatile Req? req;        // LISP → UI
    private volatile Reply? reply;    // UI → LISP
    private volatile bool cancelled;
    private Thread? thread;
    private volatile ScriptCtx? ctx;

    // Trạng thái lệnh đang chạy bên thread LISP (để dịch một Reply → List tiếp theo của CallLisp).
    private IEnumerator<Ask>? pendCmd;
    private ScriptCtx? pendCtx;
    private string? pendName;

    public object? Result;
    public string? Error;

    public LispHost(LispVm vm) { Vm = vm; }

    public ScriptCtx? Ctx => ctx;
    public bool CommandActive => pendCmd != null;

    /// <summary>
    /// This blocks the LISP thread until the main thread handles req and releases toLisp. It only
    /// makes sense when called on the LISP thread.
    /// </summary>
    private void Post(Req r)
    {
        req = r;
        toUi.Release();
        toLisp.Wait();
    }

    public Reply Ask(Ask a)
    {
        if (inReactor > 0)
            throw new LispError("không hỏi người dùng được trong hàm reactor (như AutoCAD)");
        if (inCallback > 0)
            throw new LispError("không hỏi người dùng được khi hộp thoại đang mở — gọi done_dialog trước (như AutoCAD)");
        FlushOut(false);                 // in các note trước khi mở hộp thoại nhập
        Post(new AskReq { A = a });
        // A cancelled Run still releases toLisp so the script can unwind. The reply is then stale,
        // so the script is stopped here instead of being given that reply.
        if (cancelled) throw new LispCancel("Function cancelled");
        Vm.ResetClock();                 // thời gian đợi người dùng không tính vào giới hạn vòng lặp
        return reply!;
    }

    public object? Ui(Func<object?> f)
    {
        // Calls from the main thread, such as a reactor pump or a dialog callback, would deadlock
        // if they waited on themselves.
        if (Thread.CurrentThread != thread) return f();  // đang ở UI tick (thread chính) — chạy thẳng
        var r = new UiReq { F = f };
        Post(r);
        if (r.Error is LispError or LispCancel) throw r.Error!;
        if (r.Error != null) throw new LispError(r.Error.Message);
        return r.Result;
    }

    /// <summary>Giao hộp thoại modal cho thread chính qua vòng lặp bước. Trong lúc hộp thoại mở,
    /// thread LISP chạy các callback (action_tile) do <see cref="CallLisp"/> gửi sang, cho tới khi
    /// hộp thoại đóng; cờ <see cref="inCallback"/> bật trong lúc chạy callback.</summary>
    public object? UiModal(Func<object?> f)
    {
        if (Thread.CurrentThread != thread)
            return f();                                  // không ở thread LISP — chạy thẳng
        FlushOut(false);
        var ui = new UiReq { F = f };
        // Post is not used here because the LISP thread has to keep waking for callbacks until the
        // dialog returns.
        req = ui;
        toUi.Release();                                  // giao hộp thoại cho thread chính
        while (true)
        {
            toLisp.Wait();
            var cb = Interlocked.Exchange(ref cbPending, null);
            if (cb == null) break;                       // không còn callback nào — xong start_dialog
            inCallback++;
            // Callback time is excluded from the loop limit, just as user wait time is in Ask. Any
            // exception is stored and rethrown on the main thread by CallLisp.
            try { Vm.ResetClock(); cb.Result = cb.F(); } catch (Exception e) { cb.Error = e; } finally { inCallback--; }
            FlushOut(false);
            // CbDoneReq tells CallLisp that this callback has finished, and the LISP thread then
            // goes back to waiting on toLisp.
            req = new CbDoneReq();
            toUi.Release();
        }
        Vm.ResetClock();
        if (ui.Error is LispError or LispCancel) throw ui.Error;
        if (ui.Error != null) throw new LispError(ui.Error.Message);
        return ui.Result;
    }

    /// <summary>Gọi một hàm LISP (action_tile/client_data_tile) trong lúc hộp thoại mở: giao callback
    /// cho thread LISP (đang đợi trong <see cref="UiModal"/>), phục vụ các Ui(...) nó phát, rồi trả kết
    /// quả — hoàn toàn tuần tự, không concurrent.</summary>
    public object? CallLisp(Func<object?> f)
    {
        // With no live LISP thread, or when already on it, no one is waiting in UiModal, so the
        // callback runs inline.
        if (thread is not { IsAlive: true } || Thread.CurrentThread == thread)
            return f();                                  // không có thread LISP — gọi thẳng
        var cb = new CbReq { F = f };
        cbPending = cb;
        toLisp.Release();                                // báo thread LISP (đang đợi trong UiModal)
        while (true)
        {
            toUi.Wait();
            var r = req;
            if (r is CbDoneReq) break;
            // Ui calls made by the callback are served here because the main thread is the one
            // blocked in CallLisp. Any other request is only acknowledged.
            if (r is UiReq ur) { try { ur.Result = ur.F(); } catch (Exception e) { ur.Error = e; } toLisp.Release(); }
            else toLisp.Release();
        }
        if (cb.Error is LispError or LispCancel) throw cb.Error;
        if (cb.Error != null) throw new LispError(cb.Error.Message);
        return cb.Result;
    }

    public void Command(List<object?> args)
    {
        if (inReactor > 0)
            throw new LispError("command không dùng được trong hàm reactor (như AutoCAD) — dùng vla-PostCommand");
        if (inCallback > 0)
            throw new LispError("command không chạy được khi hộp thoại đang mở — gọi done_dialog trước (như AutoCAD)");
        FlushOut(false);
        var r = new CmdReq { Args = args };
        Post(r);
        if (cancelled) throw new LispCancel("Function cancelled");
        Vm.ResetClock();
        // Errors that are not LISP errors are wrapped so the script sees a LispError carrying only
        // the message.
        if (r.Error != null) throw r.Error is LispError or LispCancel ? r.Error : new LispError(r.Error.Message);
    }

    private readonly StringBuilder outBuf = new();
    private void Out(string s)
    {
        lock (outBuf) outBuf.Append(s);
        FlushOut(false);
    }
    /// <summary>Đẩy output đã gom lên Notes. all=false chỉ đẩy tới dòng trọn vẹn cuối cùng (giữ phần dang dở).</summary>
    private void FlushOut(bool all)
    {
        string s;
        lock (outBuf)
        {
            var all2 = outBuf.ToString();
            // With all=false the cut falls just after the last '\n'. For example, "a\nb" flushes
            // "a\n" and keeps "b". With no newline, LastIndexOf returns -1, so the cut is 0 and
            // nothing is flushed.
            var cut = all ? all2.Length : all2.LastIndexOf('\n') + 1;
            if (cut <= 0) return;
            s = all2[..cut];
            outBuf.Remove(0, cut);
        }
        // Blank and whitespace-only lines are dropped, and CR is stripped so CRLF output does not
        // leave a trailing '\r'.
        var lines = s.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) return;
        // Note has to run on the main thread, so a flush from the LISP thread is routed through
        // Ui.
        if (Thread.CurrentThread == thread)
            Ui(() => { foreach (var l in lines) ctx!.Note(l); return null; });
        else
            foreach (var l in lines) ctx!.Note(l);
    }

    /// <summary>Một LISP (Run) hoặc reactor đồng bộ đang chạy — LispHost chỉ có một thread LISP.</summary>
    public bool Busy => running || inReactor > 0;

    private int inReactor;
    /// <summary>Chạy một việc KHÔNG qua vòng lặp bước (reactor) và chặn cho tới xong: việc chạy trên
    /// một thread LISP phụ; mỗi Ui(...) nó phát được bơm ngay trên thread gọi. <see cref="inReactor"/>
    /// bật suốt lần chạy → command/getXX bên trong báo lỗi như trong một reactor AutoCAD.
    /// Trả về thông báo lỗi, hoặc null.</summary>
    public string? RunSync(ScriptCtx c, Func<object?> body)
    {
        // There is only one thread slot and one req/reply pair, so a reactor cannot start while a
        // Run or another reactor is active.
        if (Busy) return "LISP đang chạy";
        // The saved ctx, thread and Out are restored in finally, so a reactor nested inside a
        // paused Run leaves the Run's state intact.
        var prevCtx = ctx;
        var prevThread = thread;
        var prevOut = Vm.Out;
        ctx = c;
        inReactor++;
        Vm.Out = Out;
        cancelled = false;
        string? err = null;
        var t = new Thread(() =>
        {
            Req done;
            try { Vm.ResetClock(); body(); done = new DoneReq(); }
            catch (Exception e) { done = new DoneReq { Error = e }; }
            req = done; toUi.Release();
        }, 64 * 1024 * 1024) { IsBackground = true, Name = "Lorlefen LISP reactor" };
        thread = t;
        try
        {
            t.Start();
            while (!toUi.Wait(60)) Progress.Pulse();            // giữ UI sống trong lúc đợi thread LISP
            while (true)
            {
                var r = req;
                if (r is DoneReq d) { if (d.Error != null) err = d.Error is LispError or LispCancel ? d.Error.Message : d.Error.GetType().Name + ": " + d.Error.Message; break; }
                if (r is UiReq ur)
                {
                    try { ur.Result = ur.F(); } catch (Exception e) { ur.Error = e; }
                }
                // Every request except DoneReq is acknowledged, so the reactor thread never stays
                // blocked in Post.
                toLisp.Release();
                while (!toUi.Wait(60)) Progress.Pulse();
            }
            FlushOut(true);
            try { RunEnding?.Invoke(this, c); }
            catch (Exception e) { c.Note("LISP: lỗi khi hoàn tất — " + e.Message); }
        }
        finally { thread = prevThread; ctx = prevCtx; inReactor--; Vm.Out = prevOut; }
        return err;
    }

    /// <summary>Móc chạy sau khi lệnh LISP xong hẳn.</summary>
    public static Action<LispHost, ScriptCtx>? RunEnding;
    private bool running;

    /// <summary>Chạy một kịch bản LISP trên thread nền; trả về chuỗi Ask cho vòng lặp bước.
    /// Kết quả/lỗi nằm ở <see cref="Result"/>/<see cref="Error"/>.</summary>
    public IEnumerable<Ask> Run(ScriptCtx c, Func<object?> body)
    {
        // running is set before the thread starts so that Busy rejects RunSync straight away.
        running = true;
        ctx = c;
        cancelled = false;
        Result = null; Error = null;
        var prevOut = Vm.Out;
        Vm.Out = Out;
        thread = new Thread(() =>
        {
            Req done;
            try { Vm.ResetClock(); var r = body(); done = new DoneReq { Result = r }; }
            catch (Exception e) { done = new DoneReq { Error = e }; }
            req = done;
            toUi.Release();
        }, 64 * 1024 * 1024) { IsBackground = true, Name = "Lorlefen LISP" };

        var finished = false;
        try
        {
            thread.Start();
            while (true)
            {
                while (!toUi.Wait(60)) Progress.Tick();   // nghỉ lúc chờ LISP — UI vẫn tươi
                // The non-null assertion holds because toUi is released only after req has been
                // assigned.
                var r = req!;
                if (r is DoneReq d)
                {
                    finished = true;
                    FlushOut(true);                       // print/princ cuối không xuống dòng cũng phải hiện
                    if (d.Error != null) Error = d.Error is LispError or LispCancel ? d.Error.Message : d.Error.GetType().Name + ": " + d.Error.Message;
                    else Result = d.Result;
                    break;
                }
                if (r is UiReq ur)
                {
                    try { ur.Result = ur.F(); } catch (Exception e) { ur.Error = e; }
                    toLisp.Release();
                }
                else if (r is AskReq ar)
                {
                    yield return ar.A;
                    // The step loop fills c.R while this iterator is suspended at yield, so the
                    // reply is read only after resuming.
                    reply = c.R;
                    toLisp.Release();
                }
                else if (r is CmdReq cr)
                {
                    // The inner command's prompts are yielded through this Run's sequence, and
                    // LISP resumes only after the whole argument list has been consumed.
                    foreach (var a in RunCommand(c, cr)) yield return a;   // phát ask của lệnh inner
                    toLisp.Release();
                }
            }
            // A script may finish with (command "LINE" ...) still open, and the remaining prompts
            // are then given to the user.
            while (pendCmd != null)                       // lệnh inner còn dang dở khi LISP xong — người dùng nhập nốt
            {
                yield return pendCmd.Current;
                pendCtx!.R = c.R;
                if (!pendCmd.MoveNext()) EndPending();
            }
        }
        finally
        {
            // Bị huỷ giữa chừng: báo LISP dừng và đợi nó kết thúc.
            if (!finished)
            {
                // The finally block also runs when the step loop disposes the sequence early, so
                // the LISP thread is woken and told to stop.
                cancelled = true;
                Vm.CancelRequested = true;
                toLisp.Release();
                while (true)
                {
                    int w = 0; bool got = false;
                    // The main thread waits at most about 30 s (500 × 60 ms) for the thread to
                    // exit. After that it gives up and leaves the background thread running.
                    while (w < 30000 && !(got = toUi.Wait(60))) { w += 60; Progress.Pulse(); }
                    if (!got) break;
                    var r = req;
                    if (r is DoneReq) break;
                    // Ui requests keep being served during shutdown so the LISP thread can reach
                    // DoneReq instead of blocking in Post.
                    if (r is UiReq ur) { try { ur.Result = ur.F(); } catch (Exception e) { ur.Error = e; } }
                    toLisp.Release();
                }
                FlushOut(true);
            }
            try { RunEnding?.Invoke(this, c); } catch (Exception e) { c.Note("LISP: lỗi khi hoàn tất — " + e.Message); }
            // Any command still open when the script stops is disposed here.
            EndPending();
            Vm.Out = prevOut;
            Vm.CancelRequested = false;
            running = false;
        }
    }

    private void EndPending()
    {
        if (pendCmd != null)
        {
            try { pendCmd.Dispose(); } catch { }
        }
        pendCmd = null; pendCtx = null; pendName = null;
    }

    private static string Clean(string name)
    {
        name = (name ?? "").Trim();
        while (name.StartsWith("_") || name.StartsWith(".") || name.StartsWith("'")) name = name[1..];
        return name;
    }

    private IEnumerable<Ask> RunCommand(ScriptCtx c, CmdReq cr)
    {
        var args = cr.Args;
        var i = 0;
        // A bare (command) with no arguments cancels any pending command instead of starting one.
        if (args.Count == 0) { EndPending(); yield break; }      // (command) trơn: huỷ lệnh đang dở
        while (i < args.Count)
        {
            // tạo enumerator cho một lệnh mới
            if (pendCmd == null)
            {
                var item = args[i++];
                if (item == null) continue;                       // bỏ qua nil
                if (item is not string name) { cr.Error = new LispError("Tên lệnh không hợp lệ: " + LispLib.P(item)); yield break; }
                var clean = Clean(name);
                if (clean.Length == 0) continue;
                var fac = LispCommands.Find(clean, c, out var why);
                if (fac == null) { cr.Error = new LispError(why!); yield break; }
                // The inner command gets its own context, and pendCtx.R carries each reply into
                // it.
                pendCtx = new ScriptCtx(c.C, clean.ToUpperInvariant(), clean.ToUpperInvariant());
                pendName = clean.ToUpperInvariant();
                pendCmd = fac(pendCtx).GetEnumerator();
                bool m0;
                try { m0 = pendCmd.MoveNext(); }
                catch (Exception e) { EndPending(); cr.Error = new LispError(clean + ": " + e.Message); yield break; }
                // A command that finishes without asking anything is closed, and the next argument
                // can then start a new command.
                if (!m0) { EndPending(); continue; }
            }
            var ask = pendCmd.Current;
            // If arguments run out mid-command, pendCmd stays open across calls and the next
            // (command ...) call continues it.
            if (i >= args.Count) yield break;                      // lệnh inner cần thêm đối số — đợi lời gọi command tiếp theo

            Reply? rp;
            // A single backslash argument pauses the command for user input at this prompt.
            if (args[i] is string ss && ss == "\\") { i++; yield return ask; rp = c.R; }
            else
            {
                // Convert may consume several arguments and advances i past them. A null result
                // means they did not fit the prompt.
                var val = LispCommands.Convert(ask, args, ref i, pendCtx!, out var why);
                if (val == null) { var n = pendName; EndPending(); cr.Error = new LispError(n + ": " + why); yield break; }
                rp = val;
            }
            pendCtx!.R = rp;
            bool more;
            try { more = pendCmd.MoveNext(); }
            catch (Exception e) { var n = pendName; EndPending(); cr.Error = new LispError(n + ": " + e.Message); yield break; }
            if (!more) EndPending();
        }
    }
}
