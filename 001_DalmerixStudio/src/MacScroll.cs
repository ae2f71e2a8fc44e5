/*
 * Turns a wheel delta into a view offset on macOS by asking AppKit about the event it is currently
 * dispatching, so answers only mean something while a wheel event is being handled. WheelNotch
 * tries PreciseScroll first, passing trackpad deltas through unchanged; for ordinary wheels it
 * takes direction from EventInverted, falling back to the cached Natural preference. The
 * Objective-C selectors are registered lazily and shared by both event readers, and one thrown
 * native call disables those readers for the rest of the process. Off macOS, WheelNotch returns
 * its input and the others return false.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalmerix.Studio;

/// <summary>
/// macOS 滚轮原生判定：朝向先看当前事件的 isDirectionInvertedFromDevice，
/// 读不到再看系统「自然滚动」设置；滚感看当前事件是不是精确触控板事件
/// （hasPreciseScrollingDeltas）。读全局 NSApplication.currentEvent。
/// P/Invoke CoreFoundation + libobjc。
/// </summary>
internal static class MacScroll
{
    const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(CF, EntryPoint = "CFStringCreateWithCString")]
    static extern nint CFStringCreateWithCString(nint alloc, string s, uint encoding);
    [DllImport(CF, EntryPoint = "CFPreferencesGetAppBooleanValue")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool CFPreferencesGetAppBooleanValue(nint key, nint app, [MarshalAs(UnmanagedType.U1)] out bool valid);
    [DllImport(CF, EntryPoint = "CFPreferencesAppSynchronize")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool CFPreferencesAppSynchronize(nint app);

    [DllImport(ObjC, EntryPoint = "objc_getClass")] static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint MsgP(nint r, nint s);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern ulong MsgU(nint r, nint s);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.U1)] static extern bool MsgB(nint r, nint s);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern double MsgD(nint r, nint s);

    /// <summary>
    /// clsApp staying 0 means the selectors are not registered yet; EventInverted relies on
    /// PreciseScroll to fill them.
    /// </summary>
    static nint clsApp, selShared, selCur, selType, selPrecise, selDx, selDy;
    static bool objcBroken;

    /// <summary>单测专用：外部可以把这个指针手动设置为一个 NSEvent，
    /// 从而在单元测试中模拟有精确滚动的和普通的滚动事件。</summary>
    internal static nint TestEvent;
    /// <summary>
    /// The two CFStrings are created once on the first uncached read and kept for the life of the
    /// process.
    /// </summary>
    static nint selInv, key, app;
    /// <summary>
    /// value starts true and holds the last read, returned unchanged inside the three-second
    /// window.
    /// </summary>
    static bool broken, value = true;
    /// <summary>
    /// MinValue makes the first Natural read always go to the preferences.
    /// </summary>
    static DateTime readAt = DateTime.MinValue;

    /// <summary>当前事件是不是精确触控板滚动事件（hasPreciseScrollingDeltas）；
    /// 是则读出两轴步进，否则或失败返 false。</summary>
    public static bool PreciseScroll(out double dx, out double dy)
    {
        dx = dy = 0;
        if (!OperatingSystem.IsMacOS() || objcBroken) return false;
        try
        {
            if (clsApp == 0)            // 选择子只注册一次
            {
                clsApp = objc_getClass("NSApplication");
                selShared = sel_registerName("sharedApplication");
                selCur = sel_registerName("currentEvent");
                selType = sel_registerName("type");
                selPrecise = sel_registerName("hasPreciseScrollingDeltas");
                selDx = sel_registerName("scrollingDeltaX");
                selDy = sel_registerName("scrollingDeltaY");
            }
            // A non-zero TestEvent replaces the AppKit current event in both readers.
            nint e = TestEvent;
            if (e == 0)
            {
                nint app = MsgP(clsApp, selShared);
                if (app == 0) return false;
                e = MsgP(app, selCur);
            }
            if (e == 0) return false;
            if (MsgU(e, selType) != 22u /*NSEventTypeScrollWheel*/) return false;
            // A scroll-wheel event without precise deltas, such as a notched mouse wheel, is
            // rejected here so WheelNotch falls back to one-step handling.
            if (!MsgB(e, selPrecise)) return false;
            dx = MsgD(e, selDx);
            dy = MsgD(e, selDy);
            return true;
        }
        catch { objcBroken = true; return false; }
    }

    /// <summary>当前滚轮事件的 NSEvent.isDirectionInvertedFromDevice；
    /// 读不到返 false。</summary>
    public static bool EventInverted(out bool inverted)
    {
        inverted = false;
        if (!OperatingSystem.IsMacOS() || objcBroken) return false;
        try
        {
            if (clsApp == 0)
            {
                PreciseScroll(out _, out _);
                if (clsApp == 0) return false;
            }
            if (selInv == 0) selInv = sel_registerName("isDirectionInvertedFromDevice");
            nint e = TestEvent;
            if (e == 0)
            {
                nint app = MsgP(clsApp, selShared);
                if (app == 0) return false;
                e = MsgP(app, selCur);
            }
            if (e == 0 || MsgU(e, selType) != 22u) return false;
            inverted = MsgB(e, selInv);
            return true;
        }
        catch { objcBroken = true; return false; }
    }

    /// <summary>系统「自然滚动」设置（com.apple.swipescrolldirection），
    /// 缓存 3 秒；未设置时为 true。</summary>
    public static bool Natural
    {
        get
        {
            if (!OperatingSystem.IsMacOS() || broken) return false;
            // readAt is stamped before the read, so a new three-second window begins even when the
            // read throws.
            if ((DateTime.Now - readAt).TotalSeconds < 3) return value;
            readAt = DateTime.Now;
            try
            {
                if (key == 0)
                {
                    const uint kUTF8 = 0x08000100;
                    key = CFStringCreateWithCString(0, "com.apple.swipescrolldirection", kUTF8);
                    app = CFStringCreateWithCString(0, ".GlobalPreferences", kUTF8);
                }
                CFPreferencesAppSynchronize(app);
                bool result = CFPreferencesGetAppBooleanValue(key, app, out bool valid);
                // When the key is absent, valid is false and the setting counts as natural
                // scrolling.
                value = valid ? result : true;
            }
            catch { broken = true; value = false; }
            return value;
        }
    }

    /// <summary>滚轮刻度 → 想要的视图位移。精确触控板事件返回原始 deltaY；
    /// 普通滚轮按事件方向（读不到则按「自然滚动」设置）换算成一格。
    /// 非 macOS 或 deltaY 为 0 时原样返回。</summary>
    public static double WheelNotch(double deltaY)
    {
        if (!OperatingSystem.IsMacOS() || deltaY == 0) return deltaY;
        if (PreciseScroll(out _, out _)) return deltaY;
        bool inv = EventInverted(out bool i) ? i : Natural;
        // Only the sign survives: deltaY 2.5 gives 1, or -1 when inverted; deltaY -0.3 gives -1,
        // or 1 when inverted.
        return (inv ? -1 : 1) * Math.Sign(deltaY);
    }
}
