using System.Globalization;

namespace Dalmerix.Studio;

/// <summary>Nguồn sáng của mô hình: đèn đặt bằng DEN (khối KT_DEN_*), thông số trong XData KT_LIGHT
/// (mặc định theo loại), nhiệt độ màu Kelvin → RGB, dòng bảng thuộc tính.</summary>
public static partial class KtLights
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Một nguồn sáng. Mode 0 tỏa đều (đèn thả), 1 Lambert chiếu theo D (âm trần, ống), 2 rọi côn HalfIn/HalfOut (độ).
    /// Vị trí mm; Ux/Uy/Uz + Len: trục đèn ống; Lm quang thông; K nhiệt độ màu; R bán kính mặt phát (mm); Lum độ chói mặt phát.</summary>
    public sealed class Lamp
    {
        public int Mode = 1;
        public double X, Y, Z, Dx, Dy, Dz = -1, Ux = 1, Uy, Uz, Len, Lm = 800, K = 3000, HalfIn = 20, HalfOut = 30, R = 50, Lum;

        public string Encode() => string.Join(";", new[] { Mode, X, Y, Z, Dx, Dy, Dz, Ux, Uy, Uz, Len, Lm, K, HalfIn, HalfOut, R, Lum }
            .Select(v => v.ToString("R", IC)));

        public static Lamp Decode(string s)
        {
            var f = (s ?? "").Split(';');
            if (f.Length < 17) return null;
            var v = new double[17];
            for (int i = 0; i < 17; i++) if (!double.TryParse(f[i], NumberStyles.Float, IC, out v[i])) return null;
            return new Lamp { Mode = (int)v[0], X = v[1], Y = v[2], Z = v[3], Dx = v[4], Dy = v[5], Dz = v[6], Ux = v[7], Uy = v[8], Uz = v[9],
                              Len = v[10], Lm = v[11], K = v[12], HalfIn = v[13], HalfOut = v[14], R = v[15], Lum = v[16] };
        }
    }

    /// <summary>Nhiệt độ màu (K) → 0xRRGGBB, theo đường cong vật đen xấp xỉ.</summary>
    public static int Kelvin(double k)
    {
        double t = Math.Clamp(k, 1000, 40000) / 100, r, g, b;
        if (t <= 66) { r = 255; g = 99.4708025861 * Math.Log(t) - 161.1195681661; }
        else { r = 329.698727446 * Math.Pow(t - 60, -0.1332047592); g = 288.1221695283 * Math.Pow(t - 60, -0.0755148492); }
        b = t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
        int C(double x) => (int)Math.Clamp(Math.Round(x), 0, 255);
        return C(r) << 16 | C(g) << 8 | C(b);
    }
}
