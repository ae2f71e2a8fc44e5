using System.Collections.Generic;

namespace TorvoLia;

/// <summary>Một kích thước trên hình xem trước MBTD: đo từ A đến B (mm) theo phương ngang (H) hoặc dọc,
/// đường kích thước ở Pos; Key là ô thông số sửa được (null = chỉ xem).</summary>
public class PgPvDim
{
    public bool H;
    public double A, B, Pos, Mm;
    public string Key, Label;
}

/// <summary>Kích thước và cao tầng trên hình xem trước MBTD, nối với các ô thông số lô (m) của bảng MBTD.</summary>
public static class PlanPvDims
{
    /// <summary>Rộng lô phía sau lô, sâu lô và lùi trước / sau bên trái; không có thông số thì không sửa được.</summary>
    public static List<PgPvDim> For(PgPlan p, PgOpt opt)
    {
        var o = new List<PgPvDim>();
        if (p == null) return o;
        string K(string k) => opt != null ? k : null;
        o.Add(new PgPvDim { H = true, A = 0, B = p.W, Pos = p.D + 700, Mm = p.W, Key = K("w"), Label = "Rộng mặt tiền lô" });
        o.Add(new PgPvDim { H = false, A = 0, B = p.D, Pos = -700, Mm = p.D, Key = K("d"), Label = "Chiều sâu lô" });
        if (opt != null && opt.Front > 0)
            o.Add(new PgPvDim { H = false, A = 0, B = opt.Front, Pos = -1400, Mm = opt.Front, Key = "front", Label = "Lùi trước" });
        if (opt != null && opt.Rear > 0)
            o.Add(new PgPvDim { H = false, A = p.D - opt.Rear, B = p.D, Pos = -1400, Mm = opt.Rear, Key = "rear", Label = "Lùi sau" });
        return o;
    }

    /// <summary>Ô cao tầng của tầng thứ <paramref name="i"/>: tầng 1 "h1", tầng lầu "hn"; tum hoặc không có thông số → null.</summary>
    public static string HeightKey(PgPlan p, int i, PgOpt opt)
    {
        if (opt == null || p == null || i < 0 || i >= p.Floors.Count) return null;
        // Levels count from the plan's lowest floor, whether the plan numbers it 0 or 1.
        int lv = p.Floors[i].Level - p.Floors.Min(f => f.Level);
        if (lv == 0) return "h1";
        return lv < opt.Levels.Count && opt.Levels[lv].Tum ? null : "hn";
    }

    public static string HeightLabel(string key) => key == "h1" ? "Cao tầng 1" : "Cao tầng lầu";

    /// <summary>Thông số sửa trên hình: các ô lô và cao tầng tính bằng mét.</summary>
    public static PvParam Param(string key, string label, double mm) => new PvParam(key, label, "m", mm / 1000);
}
