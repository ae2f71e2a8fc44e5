namespace Dalmerix.Studio;

/// <summary>
/// Đối tượng chú thích tự co: các tỉ lệ 1:K nó mang và tỉ lệ Cur mà bản vẽ chính đang hiện.
/// </summary>
public sealed class AnnoTag
{
    public List<double> Scales = new();
    public double Cur;

    /// <summary>Đối tượng có mang tỉ lệ 1:k.</summary>
    public bool Supports(double k) => Scales.Any(s => Same(s, k));

    /// <summary>Hai hệ số tỉ lệ bằng nhau trong sai số tương đối 1e-6.</summary>
    public static bool Same(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
}
