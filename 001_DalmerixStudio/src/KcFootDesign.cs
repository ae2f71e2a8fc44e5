namespace Dalmerix.Studio;

/// <summary>Thiết kế móng (TKMONG): áp lực đáy móng nông và lực cọc của đài theo phản lực chân cột.
/// Lực kN, mômen kNm, kích thước mm, độ sâu chôn móng m, áp lực kPa.</summary>
public static partial class KcFootDesign
{
    /// <summary>Thông số loại móng đơn, đài cọc, móng băng mà TKMONG ghi lại.</summary>
    public static readonly string[] Keys = { "A", "B", "h", "d1", "s1", "d2", "s2" };
    public static readonly string[] CapKeys = { "A", "B", "H", "nx", "ny", "pat", "sx", "sy" };
    public static readonly string[] StripKeys = { "B", "h2", "bs", "H", "d1", "s1", "n3", "d3" };

    /// <summary>Một tổ hợp phản lực chân cột: N nén (kN); Mx, Qx làm đáy lệch theo phương A (X), My, Qy theo phương B (Y).</summary>
    public sealed class Load { public string Name; public double N, Mx, My, Qx, Qy; }

    /// <summary>Áp lực đáy móng A×B chôn sâu <paramref name="df"/> (đất lấp <paramref name="gamma"/> kN/m³):
    /// {trung bình, lớn nhất, nhỏ nhất}; lực cắt thêm mômen Q·df tại đáy.</summary>
    public static double[] Pressure(Load l, double A, double B, double df, double gamma)
    {
        double a = A / 1000, b = B / 1000, tb = l.N / (a * b) + gamma * df;
        double dm = 6 * Math.Abs(l.Mx + l.Qx * df) / (b * a * a) + 6 * Math.Abs(l.My + l.Qy * df) / (a * b * b);
        return new[] { tb, tb + dm, tb - dm };
    }

    /// <summary>Lực cọc {lớn nhất, nhỏ nhất} (kN): cọc ở <paramref name="pts"/> (mm, gốc tâm đài), cột lệch tâm
    /// (<paramref name="ex"/>, <paramref name="ey"/>), <paramref name="wUnit"/> trọng lượng đài + đất trên đài chia đều.</summary>
    public static double[] PileForces(Load l, List<double[]> pts, double ex, double ey, double wUnit)
    {
        int n = pts.Count;
        double cx = pts.Average(p => p[0]), cy = pts.Average(p => p[1]);
        double sx = pts.Sum(p => (p[0] - cx) * (p[0] - cx)), sy = pts.Sum(p => (p[1] - cy) * (p[1] - cy));
        // Moments about the pile group's centre, in kN·mm: the column's own plus N times its offset.
        double ma = l.Mx * 1000 + l.N * (ex - cx), mb = l.My * 1000 + l.N * (ey - cy);
        var f = pts.Select(p => (l.N + wUnit) / n + (sx > 0 ? ma * (p[0] - cx) / sx : 0) + (sy > 0 ? mb * (p[1] - cy) / sy : 0)).ToList();
        return new[] { f.Max(), f.Min() };
    }
}
