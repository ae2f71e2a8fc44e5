using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Phép biến đổi phẳng: quanh gốc (Bx, By) xoay (Cos, Sin = góc Ang), co K, rồi dời (Dx, Dy).
/// P(p) = B + K·R·(p − B) + D.
/// </summary>
public struct Xf2
{
    public double Cos, Sin, Ang, K, Bx, By, Dx, Dy;

    public static Xf2 Move(double dx, double dy) => new() { Cos = 1, K = 1, Dx = dx, Dy = dy };

    public static Xf2 Rotate(double cx, double cy, double a) => new() { Cos = Math.Cos(a), Sin = Math.Sin(a), Ang = a, K = 1, Bx = cx, By = cy };

    public static Xf2 Scale(double bx, double by, double k) => new() { Cos = 1, K = k, Bx = bx, By = by };

    /// <summary>Chỉ dời, không xoay không co.</summary>
    public bool PureMove => Cos == 1 && Sin == 0 && K == 1;

    public void P(double x, double y, out double px, out double py)
    {
        double u = x - Bx, v = y - By;
        px = Bx + K * (Cos * u - Sin * v) + Dx;
        py = By + K * (Sin * u + Cos * v) + Dy;
    }

    public XY P(XY p) { P(p.X, p.Y, out double x, out double y); return new XY(x, y); }

    public XYZ P(XYZ p) { P(p.X, p.Y, out double x, out double y); return new XYZ(x, y, p.Z * K); }

    /// <summary>Biến đổi một véc-tơ (xoay, co; không dời).</summary>
    public XYZ V(XYZ v) => new(K * (Cos * v.X - Sin * v.Y), K * (Sin * v.X + Cos * v.Y), v.Z * K);
}
