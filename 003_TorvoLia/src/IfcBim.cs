// Dữ liệu mô hình hình học cho xuất IFC: tầng, khối đặc, thanh thép, vị trí đặt và cấu kiện.
using System;
using System.Collections.Generic;

namespace TorvoLia;

public class KcSt { public string Name = null!; public double Elev, Height, Ox, Oy; }
public class KcSolid
{
    /// <summary>
    /// Polygon is open: the first point is not repeated at the end.
    /// </summary>
    public List<double[]> Poly = null!;       // chu tuyến XY không khép
    public List<List<double[]>> Holes = new();// lỗ
    public double Z0, Depth;
    /// <summary>
    /// When set, explicit XYZ faces describe the body instead of an extrusion of Poly.
    /// </summary>
    public List<List<double[]>>? Faces;       // các mặt đa giác XYZ, nếu có
    /// <summary>
    /// Corners may be given in either order for Z: Z0 is the lower face and Depth is never
    /// negative.
    /// </summary>
    public static KcSolid Box(double x0, double y0, double x1, double y1, double z0, double z1) =>
        new() { Poly = new() { new double[] { x0, y0 }, new double[] { x1, y0 }, new double[] { x1, y1 }, new double[] { x0, y1 } },
                Z0 = Math.Min(z0, z1), Depth = Math.Abs(z1 - z0) };
}
public class KcBars
{
    public Bar Bar = null!;
    public double Geo;
    public string Role = "MAIN";
    public string Where = "";
    public List<double[][]> Lines = new();
}
public class KcInst
{
    public Mong It = null!;
    public Dictionary<string, double> P = null!;
    public double X, Y, Rot;
    public string? Key;
    public double L, W;
    public string? Spans;
    public bool MirX;              // ghi nhận bản mirror
}
public class KcElem
{
    public string Predef = null!, Name = null!, Tag = null!, Type = null!, Key = null!, Ifc = "IfcBuildingElementProxy", Desc = "";
    public int St;
    public double X, Y, Z, Rot, KgSched, KgBuilt;
    public List<KcSolid> Body = new();
    public List<KcBars> Bars = new();
    public string Concrete = "", Steel1 = "", Steel2 = "";
    public List<string> Notes = new();             // cảnh báo
}
public class KcModel
{
    public List<KcSt> Sts = null!;
    public List<KcElem> Els = null!;
    public List<string> Notes = null!;
    public List<string> Unplaced = null!;
    public int Outside;
}

/// <summary>Hình học thanh thép cho IFC: các đường tim (mm) theo dạng thanh.</summary>
public static partial class KcIfc
{
    const double C45 = 0.70710678118654757;
    public static double[] P(double x, double y, double z) => new[] { x, y, z };

    /// <summary>Thanh chạy theo X từ x0 tại (y, z): đoạn thẳng là Dims[1] khi thanh có ba đoạn (hai
    /// chân), Dims[0] khi có một chân (Dims[1], ở đầu trái nếu legLeft) hoặc thanh thẳng; chân dựng
    /// về phía up (+1 lên, −1 xuống).</summary>
    public static double[][] Straight(Bar b, double x0, double y, double z, int up, bool legLeft)
    {
        var d = b.Dims ?? new[] { b.Len };
        double len = d.Length >= 3 ? d[1] : d.Length > 0 ? d[0] : 0;
        double lL = d.Length >= 3 ? d[0] : d.Length == 2 && legLeft ? d[1] : 0;
        double lR = d.Length >= 3 ? d[2] : d.Length == 2 && !legLeft ? d[1] : 0;
        var o = new List<double[]>();
        if (lL > 0) o.Add(P(x0, y, z + up * lL));
        o.Add(P(x0, y, z)); o.Add(P(x0 + len, y, z));
        if (lR > 0) o.Add(P(x0 + len, y, z + up * lR));
        return o.ToArray();
    }

    // Đai kín w × h quanh tâm, hai móc 45° ở góc trên trái ôm thanh góc Ø barD (như Dwg.Hoop), trong
    // hệ phẳng (u, v); map đưa về toạ độ thật.
    static double[][] Closed(double w, double h, double d, double barD, Func<double, double, double[]> map)
    {
        if (barD <= 0) barD = 2 * d;
        double u0 = -w / 2, u1 = w / 2, v0 = -h / 2, v1 = h / 2, r = barD / 2 + d / 2;
        double cu = u0 + r, cv = v1 - r, hk = Math.Min(Math.Max(75, 10 * d), 0.5 * Math.Min(w, h));
        double[] h1 = { cu + r * C45, cv + r * C45 }, h2 = { cu - r * C45, cv - r * C45 };
        return new[] { map(h1[0] + hk * C45, h1[1] - hk * C45), map(h1[0], h1[1]), map(u1, v1), map(u1, v0), map(u0, v0), map(u0, v1),
            map(h2[0], h2[1]), map(h2[0] + hk * C45, h2[1] - hk * C45) };
    }
    /// <summary>Đai đứng trong mặt x = const, tâm (y, z), rộng w theo Y, cao h theo Z.</summary>
    public static double[][] Hoop(double x, double y, double z, double w, double h, double d, double barD) =>
        Closed(w, h, d, barD, (u, v) => P(x, y + u, z + v));
    /// <summary>Đai nằm ở cao độ z, tâm (x, y), rộng w theo X, h theo Y.</summary>
    public static double[][] HoopH(double x, double y, double z, double w, double h, double d, double barD) =>
        Closed(w, h, d, barD, (u, v) => P(x + u, y + v, z));

    /// <summary>Đai móc từ thanh a tới thanh b: chạy phía ngược dir, ôm hai thanh, hai móc dài hk
    /// chéo 45° vào trong về phía dir.</summary>
    public static double[][] Hooked(double[] a, double[] b, double[] dir, double hk, double d, double barD)
    {
        double[] Add(double[] p, double[] q, double k) => P(p[0] + q[0] * k, p[1] + q[1] * k, p[2] + q[2] * k);
        double[] Unit(double[] v) { double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]); return l > 1e-9 ? P(v[0] / l, v[1] / l, v[2] / l) : P(0, 0, 0); }
        var u = Unit(P(b[0] - a[0], b[1] - a[1], b[2] - a[2])); var n = Unit(dir);
        double r = (barD > 0 ? barD : 2 * d) / 2 + d / 2;
        var ta = Unit(Add(u, n, 1)); var tb = Unit(Add(n, u, -1));
        return new[] { Add(Add(a, n, r), ta, hk), Add(a, n, r), Add(a, u, -r), Add(a, n, -r), Add(b, n, -r), Add(b, u, r), Add(b, n, r), Add(Add(b, n, r), tb, hk) };
    }
    /// <summary>Đai đơn (móc S) từ a tới b, móc dài max(75, 10Ø) như khi tính chiều dài thanh.</summary>
    public static double[][] Tie(double[] a, double[] b, double[] dir, double d, double barD) => Hooked(a, b, dir, Math.Max(75, 10 * d), d, barD);
}
