using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Thiết kế tự động kết cấu (TKKC): tiết diện và thép một bộ cho mỗi loại cột / dầm.</summary>
public static class KcAutoDesign
{
    /// <summary>Thông số loại cột và loại dầm mà TKKC ghi lại.</summary>
    public static readonly string[] ColKeys = { "b", "h", "nB", "nH", "dM" };
    public static readonly string[] BeamKeys = { "b", "h", "nTop", "dTop", "nBot", "dBot" };

    /// <summary>Thép chủ dạng chữ: cột "8Ø16" (số thanh theo hình tiết diện), dầm "trên 2Ø16, dưới 2Ø18".</summary>
    public static string RebarText(bool col, Dictionary<string, double> p)
    {
        static string I(double v) => Math.Round(v).ToString("0", Calc.IC);
        return col ? ColShape.BarCount(p) + "Ø" + I(p["dM"])
            : "trên " + I(p["nTop"]) + "Ø" + I(p["dTop"]) + ", dưới " + I(p["nBot"]) + "Ø" + I(p["dBot"]);
    }
}
