namespace Dalmerix.Studio;

using ACadSharp.Tables;
using SkiaSharp;

/// <summary>
/// Một mục kiểu in CTB/STB: "Màu trong CAD" → (màu in, độ dày, kiểu tô).
/// </summary>
public sealed class PlotStyleEntry {
    public string Name = "", LocalName = "", Description = "";
    public int Color = -1;                 // -1: dùng màu gốc
    public int ColorPolicy = 1;
    public int Screen = 100, Lineweight,
          Linetype = 31, FillStyle = 73;
    public int EndStyle = 4, JoinStyle = 5;
    public bool AdaptiveLinetype = true;
    public double PatternSize = 0.5;
    /// <summary>
    /// Both -1 and that packed value mean no colour of its own, so the original colour is kept.
    /// </summary>
    public bool OwnColor => Color is not -1 and not unchecked((int)0xC3FFFFFF);
    // Mục không đổi gì: không màu riêng, không cờ ColorPolicy&2, Screen đủ 100,
    // độ dày 0 và kiểu đầu/nối mặc định.
    public bool Identity => !OwnColor && (ColorPolicy & 2) == 0 && Screen >= 100
        && Lineweight == 0 && EndStyle == 4 && JoinStyle == 5;
    public override string ToString() => Name;
}
