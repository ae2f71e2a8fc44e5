using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Thiết kế tự động kết cấu (TKKC): tiết diện và thép một bộ cho mỗi loại cột / dầm.</summary>
public static partial class KcAutoDesign
{
    /// <summary>Thông số loại cột và loại dầm mà TKKC ghi lại.</summary>
    public static readonly string[] ColKeys = { "b", "h", "nB", "nH", "dM", "dd", "s1", "s2", "hinh", "tb", "th" };
    public static readonly string[] BeamKeys = { "b", "h", "nTop", "dTop", "nBot", "dBot", "nG1", "dG1", "nN1", "dN1", "dd", "s1", "s2" };

    /// <summary>Thép chủ dạng chữ: cột "8Ø16" (số thanh theo hình tiết diện), dầm "trên 2Ø16, dưới 2Ø18".</summary>
    public static string RebarText(bool col, Dictionary<string, double> p)
    {
        static string I(double v) => Math.Round(v).ToString("0", Calc.IC);
        return col ? ColShape.BarCount(p) + "Ø" + I(p["dM"])
            : "trên " + I(p["nTop"]) + "Ø" + I(p["dTop"]) + ", dưới " + I(p["nBot"]) + "Ø" + I(p["dBot"]);
    }

    /// <summary>Lựa chọn một lần chạy TKKC.</summary>
    public sealed class Opts { }

    /// <summary>Kết quả một loại cột / dầm: thông số cũ / mới, thép yêu cầu và đặt, loại mới khi tách theo tầng.</summary>
    public sealed partial class TypeRes
    {
        public string Id, Name, Skip, NewName, Levels = "";
        public bool Col, SecChanged;
        public Dictionary<string, double> Old, New;
        public double ReqTop, ProvTop;
    }

    /// <summary>Kết quả một loại ô sàn: thép yêu cầu bốn vị trí, thông số cũ / mới.</summary>
    public sealed class SlabRes
    {
        public string Id, Name, Skip, Note = "";
        public bool Cant, Changed;
        public int Cuts;
        public double T;
        public double[] Req = new double[4];
        public Dictionary<string, double> Old, New;
    }

    public sealed class Plan
    {
        public string Error;
        public List<TypeRes> Types = new();
        public List<SlabRes> Slabs = new();
        public List<string> Fail = new(), Log = new(), LogDown = new();
        public double Vol0, Vol, G0X, G0Y, GX, GY, Ms;
        public int Analyses, Iter;
        public bool SlabExtra;
        /// <summary>Kết quả phân tích của vòng lặp cuối.</summary>
        public KcSolver.Result Last;
        /// <summary>Thông số mới của các loại có khác thông số cũ (hay khác thông số <paramref name="now"/> cho).</summary>
        public Dictionary<string, Dictionary<string, double>> Changes(Func<TypeRes, Dictionary<string, double>> now = null) => Types
            .Where(t => t.Skip == null && (now?.Invoke(t) ?? t.Old) is var old && t.New.Any(kv => !old.TryGetValue(kv.Key, out var o) || Math.Abs(o - kv.Value) > 1e-9))
            .ToDictionary(t => t.Id, t => new Dictionary<string, double>(t.New));
        /// <summary>Các loại tách ra theo nhóm tầng.</summary>
        public List<TypeRes> Splits() => Types.Where(t => t.Skip == null && t.NewName != null).ToList();
    }
}
