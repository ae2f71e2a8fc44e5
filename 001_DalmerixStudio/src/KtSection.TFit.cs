namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>Chỗ đặt số của một đoạn chuỗi kích thước [a, b] (dọc chuỗi) nằm tại x (ngang chuỗi): null khi số vừa giữa hai
    /// đường gióng; không vừa thì [dọc, ngang] của số — đoạn đầu đẩy ra ngoài đầu a, đoạn cuối ra ngoài đầu b, đoạn giữa
    /// ra phía bên kia chuỗi (x − obj·(2g + chữ số + gap/2)). i: thứ tự đoạn, last: số đoạn; axis không đổi kết quả.</summary>
    static double[]? TFit(Ctx c, double a, double b, double x, double obj, int axis, double len, int i, int last)
    {
        double g = c.S, gap = 2.5 * g, unit = 0.8 * g;
        bool bx = KtDims.Std(c.Doc).TryGetValue("font", out double fz) && fz > 0;
        double tw = KtPlanDim.TextW(Math.Round(len).ToString("0", IC), gap, bx);
        double lo = Math.Min(a, b), hi = Math.Max(a, b);
        if (tw + 2 * unit <= hi - lo) return null;
        if (last > 1 && i == 0) return new[] { lo - unit - tw / 2, x };
        if (last > 1 && i == last - 1) return new[] { hi + unit + tw / 2, x };
        return new[] { (lo + hi) / 2, x - obj * (2 * g + unit + gap / 2) };
    }
}
