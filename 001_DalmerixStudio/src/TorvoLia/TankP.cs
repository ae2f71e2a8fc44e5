using System.Globalization;

namespace TorvoLia;

/// <summary>Thông số chi tiết bể: Kind 0 bể phốt, 1 bể nước ngầm. Dung tích V = max(Vmin,
/// số người · tiêu chuẩn (l/ng.ngđ) · số ngày / 1000) m³; chiều dài lòng L = V / (B · Hn), làm
/// tròn lên 50 mm khi Auto. Kích thước mm.</summary>
public sealed class TankP
{
    public static readonly string[] Layouts = { "ngăn đầu lớn (1/2 – 1/4 – 1/4)", "ngăn đều" };
    public static readonly string[] Walls = { "gạch", "BTCT" };
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public int Kind, People, Cham = 3, Layout, WallMat;
    public double Q, Days, Vmin, B, Hn, Tw, Zc, Scale = 50, L;
    public bool Auto = true;

    public static TankP Defaults(int kind) => kind == 0
        ? new TankP { Kind = 0, People = 5, Q = 100, Days = 2, Vmin = 3, Cham = 3, B = 1200, Hn = 1200, Tw = 220, Zc = -200 }.Checked(new List<string>())
        : new TankP { Kind = 1, People = 5, Q = 150, Days = 2, Vmin = 3, Cham = 1, B = 1500, Hn = 1200, Tw = 220, WallMat = 1, Zc = -200 }.Checked(new List<string>());

    /// <summary>Dung tích yêu cầu (m³).</summary>
    public double Volume => Math.Max(Vmin, People * Q * Days / 1000);

    /// <summary>Chiều dài lòng từng ngăn (mm), theo số ngăn và bố trí.</summary>
    public double[] Chambers()
    {
        if (Kind != 0 || Cham < 2) return new[] { L };
        if (Layout == 1) return Enumerable.Repeat(L / Cham, Cham).ToArray();
        return Cham == 2 ? new[] { L * 2 / 3, L / 3 } : new[] { L / 2, L / 4, L / 4 };
    }

    /// <summary>Bản sao đã chỉnh về giới hạn dùng được (ghi lý do vào warn), L tính lại khi Auto.</summary>
    public TankP Checked(List<string> warn)
    {
        var q = (TankP)MemberwiseClone();
        void Min(ref double v, double lo, string what) { if (!(v >= lo)) { warn.Add(what + " nhỏ nhất " + lo.ToString(IC)); v = lo; } }
        if (q.People < 1) { warn.Add("số người ít nhất 1"); q.People = 1; }
        Min(ref q.Q, 1, "tiêu chuẩn"); Min(ref q.Days, 0.1, "số ngày"); Min(ref q.Vmin, 0, "dung tích tối thiểu");
        Min(ref q.B, 600, "rộng lòng"); Min(ref q.Hn, 600, "chiều sâu nước"); Min(ref q.Tw, 100, "tường dày");
        if (!(q.Scale > 0)) q.Scale = 50;
        if (q.Kind == 0 && q.Cham != 2 && q.Cham != 3) q.Cham = 3;
        if (q.Kind != 0) q.Cham = 1;
        q.Layout = Math.Clamp(q.Layout, 0, Layouts.Length - 1); q.WallMat = Math.Clamp(q.WallMat, 0, Walls.Length - 1);
        if (q.Auto || !(q.L > 0)) q.L = Math.Max(600, Math.Ceiling(q.Volume * 1e9 / (q.B * q.Hn) / 50) * 50);
        return q;
    }

    /// <summary>Chuỗi thông số "khóa=giá trị;…" (đọc lại bằng KtTank.Parse).</summary>
    public string Spec() => string.Join(";", new[]
    {
        "Kind=" + Kind, "People=" + People, "Q=" + Q.ToString("R", IC), "Days=" + Days.ToString("R", IC), "Vmin=" + Vmin.ToString("R", IC),
        "Cham=" + Cham, "Layout=" + Layout, "WallMat=" + WallMat, "B=" + B.ToString("R", IC), "Hn=" + Hn.ToString("R", IC),
        "Tw=" + Tw.ToString("R", IC), "Zc=" + Zc.ToString("R", IC), "Scale=" + Scale.ToString("R", IC), "L=" + L.ToString("R", IC), "Auto=" + (Auto ? 1 : 0),
    });
}
