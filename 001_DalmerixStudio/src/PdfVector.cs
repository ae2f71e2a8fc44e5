namespace Dalmerix.Studio;

/// <summary>Hình vector của một trang PDF: đọc đường nét, chữ và ảnh của trang; chia nhỏ đoạn cong.</summary>
public static partial class PdfVector
{
    /// <summary>Chia đoạn cong bậc ba (A, B, C, D) thành các điểm sau điểm đầu, sai lệch dây cung không quá tol.</summary>
    public static void Flatten(PdfSeg s, double tol, List<double> o)
    {
        // The control polygon bounds the curve, so its length over tol sets the step count.
        double len = Dist(s.Ax, s.Ay, s.Bx, s.By) + Dist(s.Bx, s.By, s.Cx, s.Cy) + Dist(s.Cx, s.Cy, s.Dx, s.Dy);
        int n = Math.Clamp((int)Math.Ceiling(Math.Sqrt(len / Math.Max(tol, 1e-9))), 1, 64);
        for (int i = 1; i <= n; i++)
        {
            double t = (double)i / n, u = 1 - t;
            double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
            o.Add(a * s.Ax + b * s.Bx + c * s.Cx + d * s.Dx);
            o.Add(a * s.Ay + b * s.By + c * s.Cy + d * s.Dy);
        }
    }

    static double Dist(double x0, double y0, double x1, double y1) => Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
}
