namespace Dalmerix.Studio;

/// <summary>
/// Phép Boole trên lưới tam giác đặc định-hướng [x0,y0,z0, x1,y1,z1, x2,y2,z2, …] (khối họ, va chạm):
/// lưới thành đa giác, ghép bằng cây BSP của SolidCsg, kết quả chia quạt lại thành tam giác.
/// </summary>
public static class Csg3D
{
    /// <summary>Các tam giác không suy biến của lưới, mỗi tam giác một đa giác 3 đỉnh.</summary>
    public static List<List<double[]>> FromTriangles(IList<double> t)
    {
        var o = new List<List<double[]>>();
        for (int i = 0; i + 8 < t.Count; i += 9)
        {
            double[] a = { t[i], t[i + 1], t[i + 2] }, b = { t[i + 3], t[i + 4], t[i + 5] }, c = { t[i + 6], t[i + 7], t[i + 8] };
            double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2], vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            if (nx * nx + ny * ny + nz * nz >= 1e-24) o.Add(new List<double[]> { a, b, c });
        }
        return o;
    }

    public static List<List<double[]>> Subtract(List<List<double[]>> a, List<List<double[]>> b) => SolidCsg.Mesh(SolidCsg.Op.Subtract, a, b);
    public static List<List<double[]>> Intersect(List<List<double[]>> a, List<List<double[]>> b) => SolidCsg.Mesh(SolidCsg.Op.Intersect, a, b);

    /// <summary>Đa giác chia quạt từ đỉnh đầu thành tam giác.</summary>
    public static List<double> ToTriangles(List<List<double[]>> polys)
    {
        var t = new List<double>();
        foreach (var p in polys)
            for (int k = 1; k + 1 < p.Count; k++)
                foreach (var v in new[] { p[0], p[k], p[k + 1] }) t.AddRange(v);
        return t;
    }

    /// <summary>Thể tích có dấu của lưới kín: tổng tứ diện gốc–tam giác (dương khi pháp tuyến hướng ra ngoài).</summary>
    public static double Volume(IList<double> t)
    {
        double s = 0;
        for (int i = 0; i + 8 < t.Count; i += 9)
            s += t[i] * (t[i + 4] * t[i + 8] - t[i + 5] * t[i + 7])
               - t[i + 1] * (t[i + 3] * t[i + 8] - t[i + 5] * t[i + 6])
               + t[i + 2] * (t[i + 3] * t[i + 7] - t[i + 4] * t[i + 6]);
        return s / 6;
    }

    /// <summary>Đảo hướng mọi tam giác (đổi chỗ đỉnh 2 và 3).</summary>
    public static void FlipAll(IList<double> t)
    {
        for (int i = 0; i + 8 < t.Count; i += 9)
            for (int k = 0; k < 3; k++) (t[i + 3 + k], t[i + 6 + k]) = (t[i + 6 + k], t[i + 3 + k]);
    }

    /// <summary>Khung bao [xmin,ymin,zmin,xmax,ymax,zmax].</summary>
    public static double[] Box(IList<double> t)
    {
        var b = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
        for (int i = 0; i + 2 < t.Count; i += 3)
            for (int k = 0; k < 3; k++) { b[k] = Math.Min(b[k], t[i + k]); b[k + 3] = Math.Max(b[k + 3], t[i + k]); }
        return b;
    }
}
