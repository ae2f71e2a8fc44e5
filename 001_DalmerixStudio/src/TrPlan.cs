namespace Dalmerix.Studio;

/// <summary>Một ô mở trên tường ảnh quét: A = dọc tường, B = ngang tường (điểm ảnh).
/// Kind: 0 = mở không cửa, 1 = cửa đi có cung, 2 = cửa sổ vạch thẳng.</summary>
public sealed class TrOpen
{
    /// <summary>Ô mở không cửa (ô trống).</summary>
    public const int Exit = 0;
    public bool Horiz;
    public double A0, A1, B0, B1;
    public int Kind;
    public bool Double;
    public int Side;
}

/// <summary>Kế hoạch dựng tường KT từ ảnh quét: ô mở, phần lấp, đầu trục và nét / cung / chữ đã dùng.</summary>
public sealed class TrPlan
{
    public readonly List<TrOpen> Opens = new();
    public readonly List<double[]> Fills = new();
    public readonly List<KeyValuePair<double[], RasterTrace.OcrWord>> Heads = new();
    public readonly HashSet<double[]> UsedLines = new();
    public readonly HashSet<double[]> UsedArcs = new();
    public readonly HashSet<RasterTrace.OcrWord> UsedWords = new();
}
