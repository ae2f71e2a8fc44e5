using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;

namespace Dalmerix.Studio;

/// <summary>Dấu vết tạm: phân loại cuộn macOS. CGEvent tổng hợp + sự kiện NSEvent qua MacScroll.TestEvent
/// → kiểm tra cả lớp phân loại cuộn mịn (bàn di) ⇄ cuộn dòng (con lăn) ⇄ nấc (con lăn Windows), rồi ngắm
/// khung nhìn có đúng di đủ 30 px ngang, 40 px dọc ÷ tỉ lệ, giữ tỉ lệ.</summary>
internal static class MacWheelProbe
{
    const string ObjC = "/usr/lib/libobjc.A.dylib", CG = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    [DllImport(ObjC)] static extern nint objc_getClass(string name);
    [DllImport(ObjC)] static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint MsgPP(nint r, nint s, nint a);
    [DllImport(CG)] static extern nint CGEventCreateScrollWheelEvent2(nint source, uint units, uint wheelCount, int w1, int w2, int w3);
    [DllImport(CG)] static extern void CGEventSetIntegerValueField(nint ev, uint field, long v);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern void CFRelease(nint p);
    /// <summary>Nấc Avalonia của một CGEvent cuộn tổng hợp.</summary>
    static double Notch(bool precise, double deltaY) => Notch(precise, deltaY, out _);
    /// <summary>Nấc + cờ đảo chiều của sự kiện; không đọc được thì lấy cờ cuộn tự nhiên của hệ.</summary>
    static double Notch(bool precise, double deltaY, out bool inv)
    {
        // Units argument 0 requests pixel units for a precise (trackpad-like) event and 1 requests
        // line units for a wheel event; wheel count 2 with vertical 3, horizontal 0.
        nint ev = CGEventCreateScrollWheelEvent2(IntPtr.Zero, precise ? 0u : 1u, 2, 3, 0, 0);
        CGEventSetIntegerValueField(ev, 88, precise ? 1 : 0); // isContinuous
        CGEventSetIntegerValueField(ev, 11, 3);               // trục dọc: 3 dòng
        if (precise) CGEventSetIntegerValueField(ev, 96, 3);  // [cuộn mượt] độ dời điểm dọc 3
        // The NSEvent is handed to MacScroll through TestEvent so its classification reads this
        // synthetic event; the finally block always clears it before releasing the CGEvent, so no
        // later read sees a freed event.
        MacScroll.TestEvent = MsgPP(objc_getClass("NSEvent"), sel_registerName("eventWithCGEvent:"), ev);
        try
        {
            // When the event's own inversion flag cannot be read, the system natural-scrolling
            // setting decides direction instead.
            inv = MacScroll.EventInverted(out inv) ? inv : MacScroll.Natural;  // không đọc được cờ của sự kiện → theo hệ
            return MacScroll.WheelNotch(deltaY);
        }
        finally { MacScroll.TestEvent = IntPtr.Zero; CFRelease(ev); }
    }
    static bool Classify(bool precise, int dy, int dx, out double gx, out double gy)
    {
        nint ev = CGEventCreateScrollWheelEvent2(IntPtr.Zero, precise ? 0u : 1u, 2, dy, dx, 0);
        CGEventSetIntegerValueField(ev, 88, precise ? 1 : 0);
        CGEventSetIntegerValueField(ev, 11, dy); CGEventSetIntegerValueField(ev, 12, dx);
        // Fields 93 and 94 take 16.16 fixed-point values, so the integer deltas are shifted left
        // by 16; dy = -40 becomes -2621440.
        CGEventSetIntegerValueField(ev, 93, (long)dy << 16); CGEventSetIntegerValueField(ev, 94, (long)dx << 16);
        if (precise) { CGEventSetIntegerValueField(ev, 96, dy); CGEventSetIntegerValueField(ev, 97, dx); }
        MacScroll.TestEvent = MsgPP(objc_getClass("NSEvent"), sel_registerName("eventWithCGEvent:"), ev);
        try { return MacScroll.PreciseScroll(out gx, out gy); }
        finally { MacScroll.TestEvent = IntPtr.Zero; CFRelease(ev); }
    }
    public static Task<Tuple<bool, string>> Run(MainWindow w)
    {
        // 1) phân loại cuộn mịn ⇄ con lăn ⇄ nấc
        bool sm = Classify(true, -40, 30, out double gx, out double gy);   // bàn di (cuộn mịn): đủ lượng
        // A line-unit wheel event must not be reported as precise; a true result here fails the
        // whole probe.
        bool res = Classify(false, 2, 0, out double gx2, out double gy2);  // con lăn (cuộn dòng): không phải bàn di
        // 2) lăn mượt: khung nhìn trượt tâm đúng lượng, không đổi tỉ lệ
        var xf = w.View.View; double cx = xf.Cx, cy = xf.Cy, k = xf.K;
        // Bounds are in logical units, so the centre is scaled by render scaling to land in device
        // pixels, matching the scale used for the expected shift.
        var mid = new Point(w.View.Bounds.Width / 2 * w.View.RenderScalingPublic, w.View.Bounds.Height / 2 * w.View.RenderScalingPublic);
        w.View.TrackpadPan(mid, gx, gy);
        double sc = w.View.RenderScalingPublic; // trượt = px × tỉ lệ màn / k
        // With sc = 2 and k = 4, the expected shift is 30·2/4 = 15 horizontally and 40·2/4 = 20
        // vertically.
        double expX = 30 * sc / k, expY = 40 * sc / k;                     // 30 px ngang, 40 px dọc
        // Tolerance is relative to the expected shift but never below an absolute 1e-6, so a small
        // expected value is not held to a vanishing margin.
        bool pan = Math.Abs(cx - xf.Cx - expX) < 1e-6 * Math.Max(1, expX) && Math.Abs(cy - xf.Cy - expY) < 1e-6 * Math.Max(1, expY);
        bool zoomOK = Math.Abs(xf.K - k) < 1e-12 * Math.Max(1, k);
        // 3) con lăn: nấc theo chiều cờ đảo của sự kiện, lăn nhanh thì phóng quanh tâm
        bool inv1;
        // The wheel step sign follows the event's inversion flag: down is -1 when inverted,
        // otherwise 1.
        double up = Notch(false, 3.7, out inv1), down = (inv1 ? -1 : 1);   // lăn XUỐNG
        double fine = Notch(false, -0.1), smooth = Notch(true, 2.5);       // lăn rất nhẹ vẫn ra nấc; cuộn mịn giữ nguyên lượng
        bool scrollFeel = up == down && fine == -down && smooth == 2.5;
        double k2 = xf.K; w.View.Wheel(mid.X, mid.Y, Math.Sign(Notch(false, down * 4.2)));
        // A fast wheel turn must zoom by 1.25, allowing ±0.001 of the previous scale.
        bool pivot = xf.K > k2 * 1.249 && xf.K < k2 * 1.251;
        return Task.FromResult(Tuple.Create(
            sm && gx == 30 && gy == -40 && !res && pan && zoomOK && scrollFeel && pivot,
            $"cuộn mịn (bàn di) nhận ra {sm} lượng ({gx}, {gy}); cuộn dòng (con lăn) coi là bàn di {res}; " +
            $"trượt tâm −{cx - xf.Cx:0.###}, −{cy - xf.Cy:0.###} (đúng lượng + chiều {pan}), giữ tỉ lệ {zoomOK}; " +
            $"con lăn kiểu Windows (cuộn tự nhiên máy {MacScroll.Natural}, cờ đảo của sự kiện {inv1}): " +
            $"nấc nhanh {up} / chậm {fine} / cuộn mịn {smooth} {scrollFeel}, lăn lên nhanh = phóng × {xf.K / k2:0.###} {pivot}"));
    }
}
