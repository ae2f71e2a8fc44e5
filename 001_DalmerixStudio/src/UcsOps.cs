using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Tables;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// UcsFrame: khung toạ độ UCS — gốc + góc xoay (góc giữa trục X UCS và trục X WCS).
/// Mặc định = WCS (thế giới).
public struct UcsFrame
{
    public double X, Y, Ang;
    public static readonly UcsFrame World = default;
    /// <summary>
    /// All three components must be near zero; a pure rotation about the world origin is not World.
    /// </summary>
    public bool IsWorld => Math.Abs(X) < 1e-12 && Math.Abs(Y) < 1e-12 && Math.Abs(Ang) < 1e-12;
    public bool Rotated => Math.Abs(Ang) > 1e-12;
    /// Điểm toạ độ UCS → WCS.
    public XY ToW(double a, double b)
    {
        double c = Math.Cos(Ang), s = Math.Sin(Ang);
        return new XY(X + a * c - b * s, Y + a * s + b * c);
    }
    /// Điểm WCS → toạ độ UCS (nghịch ToW).
    public XY ToU(double x, double y)
    {
        double c = Math.Cos(Ang), s = Math.Sin(Ang), dx = x - X, dy = y - Y;
        // Applies the transpose of ToW's rotation after removing the origin, so ToU(ToW(a, b))
        // returns (a, b).
        return new XY(dx * c + dy * s, -dx * s + dy * c);
    }
    /// Hướng UCS → WCS (chỉ quay, không dời gốc).
    public XY Dir(double a, double b)
    {
        double c = Math.Cos(Ang), s = Math.Sin(Ang);
        return new XY(a * c - b * s, a * s + b * c);
    }
    public override string ToString()
        => IsWorld ? "WCS"
        : $"gốc ({ScriptCtx.F(X)}, {ScriptCtx.F(Y)}) góc {ScriptCtx.F(Math.Round((Ang * 180 / Math.PI), 6))}°";
}

public static class UcsOps
{
    public static Func<CadDocument, Viewport> MsViewport;

    /// Viewport mô hình đang giữ UCS riêng (UcsPerViewport); không có thì null.
    private static Viewport VpUcs(CadDocument doc, bool paper)
    {
        // Per-viewport UCS applies only in model space and needs the host to provide the current
        // viewport.
        if (paper || MsViewport == null || doc == null) return null;
        Viewport v;
        try { v = MsViewport(doc); } catch { return null; }
        return (v != null && v.UcsPerViewport) ? v : null;
    }

    public static UcsFrame Read(CadDocument doc, bool paper)
    {
        if (doc == null) return UcsFrame.World;
        var v = VpUcs(doc, paper);
        // A viewport with its own UCS overrides the header values entirely.
        if (v != null) try { return From(v.UcsOrigin, v.UcsXAxis, v.UcsYAxis); } catch { return UcsFrame.World; }
        try
        {
            CadHeader h = doc.Header;
            XYZ o = paper ? h.PaperSpaceUcsOrigin : h.ModelSpaceOrigin;
            XYZ ax = paper ? h.PaperSpaceUcsXAxis : h.ModelSpaceXAxis;
            XYZ ay = paper ? h.PaperSpaceUcsYAxis : h.ModelSpaceYAxis;
            return From(o, ax, ay);
        }
        catch { return UcsFrame.World; }
    }

    // Chỉ nhận UCS phẳng, thuận chiều; trục lệch khỏi mặt XY hoặc đảo chiều → WCS.
    static UcsFrame From(XYZ o, XYZ ax, XYZ ay)
    {
        double len = Math.Sqrt(ax.X * ax.X + ax.Y * ax.Y);
        // The X axis must lie in the XY plane, the Y axis must have no Z, and the cross product
        // must be positive; a mirrored or tilted UCS reads as World.
        bool ok = len >= 1e-12 && Math.Abs(ax.Z) <= 1e-9 * Math.Max(1, len)
               && Math.Abs(ay.Z) <= 1e-9 && ax.X * ay.Y - ax.Y * ay.X > 0;
        return ok
            ? new UcsFrame { X = o.X, Y = o.Y, Ang = Norm(Math.Atan2(ax.Y, ax.X)) }
            : UcsFrame.World;
    }
    /// <summary>
    /// Result lies in [0, 2π); a value within 1e-12 of 2π becomes 0 so a full turn does not show as
    /// 360°.
    /// </summary>
    static double Norm(double a) { a %= 2 * Math.PI; if (a < 0) a += 2 * Math.PI; return Math.Abs(a - 2 * Math.PI) < 1e-12 ? 0 : a; }

    /// Ghi UCS hiện thời vào header, viewport có UCS riêng, hoặc dòng "*Active".
    public static void Write(CadDocument doc, bool paper, UcsFrame f)
    {
        CadHeader h = doc.Header;
        double c = Math.Cos(f.Ang), s = Math.Sin(f.Ang);
        var o = new XYZ(f.X, f.Y, 0);
        // Axes are rebuilt as unit vectors from the angle; values under 1e-15 are written as exact
        // zero so 90° stores (0, 1, 0).
        var x = new XYZ(Clean(c), Clean(s), 0);
        var y = new XYZ(Clean(-s), Clean(c), 0);
        // Paper space writes only the header and never touches viewports.
        if (paper) { h.PaperSpaceUcsOrigin = o; h.PaperSpaceUcsXAxis = x; h.PaperSpaceUcsYAxis = y; return; }
        var v = VpUcs(doc, paper);
        if (v != null) { v.UcsOrigin = o; v.UcsXAxis = x; v.UcsYAxis = y; return; }
        h.ModelSpaceOrigin = o; h.ModelSpaceXAxis = x; h.ModelSpaceYAxis = y;
        var vp = Active(doc);
        // The "*Active" viewport entry is kept in step with the model-space header UCS.
        if (vp != null) { vp.Origin = o; vp.XAxis = x; vp.YAxis = y; }
    }
    static double Clean(double v) => Math.Abs(v) < 1e-15 ? 0 : v;

    /// Dòng "*Active" trong bảng VPort.
    public static VPort Active(CadDocument doc)
    {
        try { return doc.VPorts.FirstOrDefault(v => string.Equals(v.Name, "*Active", StringComparison.OrdinalIgnoreCase)); }
        catch { return null; }
    }

    /// Góc xoay màn hình: twist + góc của hướng nhìn.
    public static double ViewTwist(CadDocument doc)
    {
        var vp = Active(doc); if (vp == null) return 0;
        return Norm(vp.TwistAngle + DirTwist(vp));
    }

    /// Góc xoay do hướng nhìn gần như từ trên xuống nhưng nghiêng; các trường hợp khác = 0.
    public static double DirTwist(VPort vp)
    {
        var d = vp.Direction;
        double xy = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        double n = Math.Sqrt(xy * xy + d.Z * d.Z);
        // Only views looking mostly down +Z with some tilt contribute; below 0.9 of the length in
        // Z, or a pure top view, give 0.
        if (n < 1e-12 || xy < 1e-9 * n || d.Z < 0.9 * n) return 0;
        return -Math.Atan2(d.X, -d.Y);
    }

    public static void SetViewTwist(CadDocument doc, double a)
    {
        var vp = Active(doc);
        // Resetting Direction to straight down moves all rotation into TwistAngle so DirTwist then
        // returns 0.
        if (vp != null) { vp.TwistAngle = Norm(a); vp.Direction = XYZ.AxisZ; }
    }

    public static UcsFrame? Named(CadDocument doc, string name)
    {
        try
        {
            // A stored UCS that is not planar and right-handed comes back as World, not null.
            if (doc.UCSs.TryGetValue(name, out var u)) return From(u.Origin, u.XAxis, u.YAxis);
        }
        catch { }
        return null;
    }

    /// Lưu UCS dưới tên đã cho; tạo mới nếu chưa có.
    public static void SaveNamed(CadDocument doc, string name, UcsFrame f)
    {
        double c = Math.Cos(f.Ang), s = Math.Sin(f.Ang);
        if (!doc.UCSs.TryGetValue(name, out var u)) { u = new UCS(name); doc.UCSs.Add(u); }
        u.Origin = new XYZ(f.X, f.Y, 0);
        u.XAxis = new XYZ(Clean(c), Clean(s), 0);
        u.YAxis = new XYZ(Clean(-s), Clean(c), 0);
    }

    /// Tên UCS hiện thời (rỗng nếu không đặt tên).
    public static string Name(CadDocument doc, bool paper)
    {
        try
        {
            string n = paper ? doc.Header.PaperSpaceUcs.Name : doc.Header.UcsName;
            return n ?? "";
        }
        catch { return ""; }
    }

    /// Đặt tên UCS hiện thời; ở không gian mô hình gắn luôn UCS có tên vào dòng "*Active".
    public static void SetName(CadDocument doc, bool paper, string name)
    {
        name = name ?? "";
        try { if (paper) doc.Header.PaperSpaceUcs.Name = name; else doc.Header.UcsName = name; } catch { }
        if (paper) return;
        var vp = Active(doc); if (vp == null) return;
        UCS u = null;
        // An empty or unknown name clears the named UCS on "*Active".
        if (name.Length > 0) { try { doc.UCSs.TryGetValue(name, out u); } catch { } }
        try { vp.NamedUcs = u; } catch { }
    }

    public static string Describe(UcsFrame f, string name = null)
    {
        if (f.IsWorld) return "WCS (thế giới)";
        string s = $"gốc ({ScriptCtx.F(Math.Round(f.X, 4))}, {ScriptCtx.F(Math.Round(f.Y, 4))}), trục X {ScriptCtx.F(Math.Round(f.Ang * 180 / Math.PI, 4))}°";
        return string.IsNullOrEmpty(name) ? s : $"\"{name}\" — {s}";
    }

    // Lịch sử UCS theo từng bản vẽ (tối đa 10 mục).
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadDocument, List<KeyValuePair<bool, UcsFrame>>> hist = new();
    public static void Remember(CadDocument doc, bool paper, UcsFrame f)
    {
        var h = hist.GetValue(doc, _ => new List<KeyValuePair<bool, UcsFrame>>());
        h.Add(new KeyValuePair<bool, UcsFrame>(paper, f));
        // Beyond 10 entries the oldest is dropped, whichever space it belongs to.
        if (h.Count > 10) h.RemoveAt(0);
    }
    /// Lấy ra khung đã nhớ gần nhất của cùng không gian.
    public static UcsFrame? Previous(CadDocument doc, bool paper)
    {
        if (!hist.TryGetValue(doc, out var h)) return null;
        for (int i = h.Count - 1; i >= 0; i--)
            if (h[i].Key == paper) { var r = h[i].Value; h.RemoveAt(i); return r; }
        return null;
    }

    public static double NormAngle(double a) => Norm(a);
}
