using System;

namespace Dalmerix.Studio;

// Tiến trình / huỷ cho thao tác chạy lâu: mô hình dùng chung + cổng IProgressUi để hiển thị hộp thoại.
public static class Progress
{
    public const int DelayMs = 500;   // hộp thoại chỉ hiện sau mốc này (thao tác nhanh không bật khung)
    public const int PumpMs = 80;   // khoảng tối thiểu giữa hai lần cập nhật hộp thoại
    public static IProgressUi Ui;

    /// <summary>
    /// Each thread has its own current scope, so Begin and Dispose must run on the same thread.
    /// </summary>
    [ThreadStatic]
    static Scope cur;
    static int suspended;           // đếm lồng Suspend/Resume

    public static Scope Current => cur;
    public static bool Suspended => System.Threading.Volatile.Read(ref suspended) > 0;

    static double Clamp(double f) => f < 0 ? 0 : (f > 1 ? 1 : f);

    // Khung mới: lồng trong khung hiện hành, trải trên vùng bước hiện hành của khung mẹ.
    public static Scope Begin(string title, bool canCancel = true) => cur = new Scope(title, canCancel, cur);

    // Vùng bước: trải [from,to] trên khoảng của khung mẹ, kèm nội dung bước.
    public static void Phase(string text, double from, double to) { var s = cur; if (s != null) s.Phase(text, from, to); }

    // Đếm liên tục (mỗi object dựng xong) — không tính phần trăm.
    public static void Count() { var s = cur; if (s != null) s.root.Count++; }

    // total>0 → cập nhật %, 0 → chỉ kiểm tra hủy.
    public static void Report(double done, double total, string text = null) { var s = cur; if (s != null) s.Report(done, total, text); }

    // Kiểm tra hủy và cập nhật hộp thoại.
    public static void Tick()
    {
        var s = cur; if (s == null) return;
        var r = s.root;
        if (r.CanCancel && r.Cancelled) throw new OperationCanceledException("Đã hủy");
        Show(r);
        // Cancellation is checked again after Show, because the dialog update may be the moment
        // the user presses cancel.
        if (r.CanCancel && r.Cancelled) throw new OperationCanceledException("Đã hủy");
    }

    // Cập nhật hộp thoại khi không có bước cụ thể; không kiểm tra hủy.
    public static void Pulse()
    {
        var s = cur; if (s == null) return;
        Show(s.root);
    }

    static void Show(Scope r)
    {
        var now = Environment.TickCount64;
        // Nothing is shown during the first DelayMs after T0, or more often than every PumpMs, or
        // while suspended.
        if ((now - r.T0 < DelayMs) || (now - r.lastUi < PumpMs) || Suspended) return;
        r.lastUi = now;
        Ui?.Update(r);
    }

    // Tạm ẩn hộp thoại (vd. khi một cửa sổ khác cần độc quyền UI); Resume cho hiện lại sau độ trễ.
    public static void Suspend()
    {
        System.Threading.Interlocked.Increment(ref suspended);
        var s = cur;
        if (s != null && s.root.UiTag != null) { try { Ui?.Pause(s.root); } catch { } }
    }
    public static void Resume()
    {
        // An unbalanced Resume would drive the counter negative; it is clamped back to zero so a
        // later Suspend still takes effect.
        if (System.Threading.Interlocked.Decrement(ref suspended) < 0) System.Threading.Interlocked.Exchange(ref suspended, 0);
        // Resetting T0 restarts the show delay, so the dialog does not pop back instantly after a
        // resume.
        var s = cur; if (s != null) s.root.T0 = Environment.TickCount64;
    }

    // Gắn tiến trình đọc/dựng/ghi bản vẽ vào khung hiện hành; trả về hook cũ để khôi phục.
    public static Action<string, long, long> HookAcad(Func<string, double[]> range)
    {
        var prev = ACadSharp.IO.DalmerixProgress.Step;
        var s = cur; if (s == null) return prev;
        ACadSharp.IO.DalmerixProgress.Step = (stage, done, total) =>
        {
            var r = range(stage);
            // A null range for a stage means that stage only checks for cancellation and does not
            // move the percentage.
            if (r == null) { s.Report(0, 0); return; }
            s.Phase(StageText(stage), r[0], r[1]);
            s.Report(done, total);
        };
        // The caller must put the returned hook back on Step when done, because the installed
        // lambda holds this scope.
        return prev;
    }

    static string StageText(string stage) => stage switch
    {
        "read" => "Đọc đối tượng",
        "build" => "Dựng bản vẽ",
        "write" => "Ghi đối tượng",
        _ => null
    };

    public sealed class Scope : IDisposable
    {
        public readonly string Title;
        internal readonly Scope parent, root;
        readonly double a, b;          // vùng [0,1] cấp mẹ mà phase bước này được trải trên đó
        double pa, pb;                  // vùng bước hiện hành trên thanh tổng của root
        readonly string prevText; readonly bool prevCan; bool disposed;
        volatile bool cancel;
        bool canCancel; string text;
        public long Count;                //   đếm liên tục mỗi object dựng được — không xác định tổng
        public readonly int ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        public double Frac = -1;          // phần trăm tổng, chỉ tăng; -1 = chưa có
        internal long T0 = Environment.TickCount64, lastUi;
        public object UiTag;             //   dữ liệu của IProgressUi gắn với hộp thoại

        internal Scope(string title, bool canCancel, Scope parent)
        {
            Title = title; this.parent = parent;
            if (parent == null) { root = this; a = 0; b = 1; this.canCancel = canCancel; }
            else
            {
                // A child spans the parent's current phase, so the parent must call Phase before
                // Begin, or the child covers the parent's whole range.
                root = parent.root; a = parent.pa; b = parent.pb;
                prevText = root.text; prevCan = root.canCancel;
                if (!string.IsNullOrEmpty(title)) root.text = title;
                if (!canCancel) root.canCancel = false;
            }
            pa = a; pb = b;
        }

        public bool CanCancel { get => root.canCancel; set => root.canCancel = value; }
        public string Text { get => root.text; set => root.text = value; }
        public long ElapsedMs => Environment.TickCount64 - root.T0;
        public bool Cancelled => root.cancel;
        public void Cancel() { if (root.CanCancel) root.cancel = true; }

        // Mở vùng bước: mọi nỗ lực trong trải trên [from,to]·khoảng[mẹ]. Tiến trình dialog không bao giờ lùi.
        public void Phase(string text, double from, double to)
        {
            // A phase maps [from,to] onto this scope's own span [a,b]: with a=0.2, b=0.6,
            // Phase(.., 0.5, 1) gives pa=0.4, pb=0.6 on the root bar, so nested scopes compose
            // into one overall fraction.
            this.pa = a + (b - a) * Clamp(from); this.pb = a + (b - a) * Clamp(to);
            if (text != null) root.text = text;
            if (pa > root.Frac) root.Frac = pa;
            Progress.Tick();
        }
        // total>0: % thực; total==0: hủy + nội dung, không đo %.
        public void Report(double done, double total, string text = null)
        {
            if (text != null) root.text = text;
            // Frac only rises; a report below an earlier peak is ignored, so the dialog bar never
            // moves backwards even when phases overlap or restart.
            if (total > 0) { var f = pa + (pb - pa) * Clamp(done / total); if (f > root.Frac) root.Frac = f; }
            Progress.Tick();
        }

        public void Dispose()
        {
            if (disposed) return; disposed = true;
            if (Progress.cur == this) Progress.cur = parent;
            if (parent != null)
            {
                // The child borrowed the root's text and cancel flag; restoring them here means a
                // non-cancellable inner step only blocks cancellation while it is open.
                root.text = prevText; root.canCancel = prevCan;
                // Closing a child pushes Frac to the end of its span, so a child that reported
                // nothing still advances the bar before the parent opens its next phase.
                if (pb > root.Frac) root.Frac = pb;   // xong bước: ngưỡng thẳng cho bước kế mở vùng sau
            }
            else if (UiTag != null) { try { Progress.Ui?.Close(this); } catch { } }
        }
    }
}
