using TorvoLia;
using SkiaSharp;

namespace Dalmerix.Studio;

public static partial class DalmerixScene
{
    /// <summary>
    /// Kích thước ngang ('H': đo X1…X2, gốc gióng Y1, đường đo Y2) hay dọc ('V': đo Y1…Y2, gốc X1,
    /// đường đo X2): hai đường gióng, đường đo, hai gạch xiên và số đo, chữ đặt theo DimFit.
    /// </summary>
    private static void Dim(Scene sc, E e, double S, Dictionary<string, double> ds, DimFit.Result fit,
        double ox, double oy, SKColor col, string ly)
    {
        bool h = e.T == 'H';
        double a = h ? Math.Min(e.X1, e.X2) : Math.Min(e.Y1, e.Y2), b = h ? Math.Max(e.X1, e.X2) : Math.Max(e.Y1, e.Y2);
        if (b - a < 1e-6) return;
        double line = h ? e.Y2 : e.X2, r1 = h ? e.Y1 : e.X1, r2 = r1;
        // DimFit rút gốc gióng về đường đo của kích thước khác khi gióng cắt qua chữ của nó.
        if (fit.Ext.TryGetValue(e, out var ext)) { r1 = ext[0]; r2 = ext[1]; }
        double txt = ds["txt"] * S, gap = ds["gap"] * S, exe = ds["exe"] * S, t = ds["asz"] * S / 2;
        double dle = ds["mark"] > 0 ? 0 : ds["dle"] * S;
        // u dọc theo chiều đo, v vuông góc; kích thước dọc đổi chỗ hai trục.
        void L(double u0, double v0, double u1, double v1)
        {
            if (h) sc.Line(u0 + ox, v0 + oy, u1 + ox, v1 + oy, col, 0, false, ly);
            else sc.Line(v0 + ox, u0 + oy, v1 + ox, u1 + oy, col, 0, false, ly);
        }
        double s1 = Math.Sign(line - r1), s2 = Math.Sign(line - r2);
        L(a, r1, a, line + (s1 == 0 ? -1 : s1) * exe);
        L(b, r2, b, line + (s2 == 0 ? -1 : s2) * exe);
        L(a - dle, line, b + dle, line);
        L(a - t, line - t, a + t, line + t);
        L(b - t, line - t, b + t, line + t);
        string val = Math.Round((b - a) * (e.Lf > 0 ? e.Lf : 1)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        double[] p = fit.Text.TryGetValue(e, out var q) ? q
            : h ? new[] { (a + b) / 2, line + gap + txt / 2 } : new[] { line - gap - txt / 2, (a + b) / 2 };
        // Số đo mang kích thước của nó: khung xem trước tìm thông số sửa được theo đó.
        var th = sc.Text(val, p[0] + ox, p[1] + oy, txt, h ? 0 : 90, 'c', 'm', col, 0.8, ly);
        if (th != null) th.Owner = e;
    }
}
