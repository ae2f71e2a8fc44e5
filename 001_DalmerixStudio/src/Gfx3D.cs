using System.Globalization;

namespace Dalmerix.Studio;

/// <summary>Thiết lập đồ họa khung 3D: nắng (phương vị / độ cao, độ), mức chi tiết mô hình, bóng đổ, bóng môi trường,
/// độ sáng nền (%), nền, nét viền, cạnh ở kiểu Thực tế. Save / Load: chuỗi "khóa=giá trị;…" cất trong bộ nhớ giao diện.</summary>
public static class Gfx3D
{
    public static double SunAz = 135, SunAlt = 45;
    /// <summary>0 Thô / 1 Trung bình / 2 Chi tiết.</summary>
    public static int Detail = 2;
    public static bool Shadows = true, Ambient, Silhouettes, RealEdges;
    public static int Light = 30, Bg, SilW = 2;
    public static readonly string[] DetailNames = { "Thô", "Trung bình", "Chi tiết" };
    public static readonly string[] BgNames = { "Bầu trời", "Trắng", "Xám", "Đen" };

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public static string Save() => string.Join(";", "az=" + SunAz.ToString("R", IC), "alt=" + SunAlt.ToString("R", IC), "det=" + Detail, "sh=" + (Shadows ? 1 : 0),
        "ao=" + (Ambient ? 1 : 0), "li=" + Light, "bg=" + Bg, "sil=" + (Silhouettes ? 1 : 0), "silw=" + SilW, "edg=" + (RealEdges ? 1 : 0));

    /// <summary>Đọc chuỗi của Save; mục hỏng bỏ qua, số ngoài khoảng kẹp lại.</summary>
    public static void Load(string s)
    {
        foreach (var kv in (s ?? "").Split(';'))
        {
            int e = kv.IndexOf('=');
            if (e <= 0 || !double.TryParse(kv[(e + 1)..], NumberStyles.Float, IC, out double v)) continue;
            int i = (int)Math.Round(v);
            switch (kv[..e].Trim())
            {
                case "az": SunAz = (v % 360 + 360) % 360; break;
                case "alt": SunAlt = Math.Max(2, Math.Min(89.5, v)); break;
                case "det": Detail = Math.Max(0, Math.Min(2, i)); break;
                case "sh": Shadows = i > 0; break;
                case "ao": Ambient = i > 0; break;
                case "li": Light = Math.Max(0, Math.Min(90, i)); break;
                case "bg": Bg = Math.Max(0, Math.Min(BgNames.Length - 1, i)); break;
                case "sil": Silhouettes = i > 0; break;
                case "silw": SilW = Math.Max(1, Math.Min(6, i)); break;
                case "edg": RealEdges = i > 0; break;
            }
        }
    }
}
