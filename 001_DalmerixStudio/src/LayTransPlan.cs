using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>
/// Kế hoạch CHUYỂN lớp (LAYTRANS) — ánh xạ lớp sang tiêu chuẩn khác.
/// </summary>
public sealed class LayTransPlan
{
    /// <summary>
    /// The document supplying the target standard's layers.
    /// </summary>
    public CadDocument Std;
    /// <summary>
    /// Ordered source-to-target layer name pairs; duplicate keys are possible.
    /// </summary>
    public readonly List<KeyValuePair<string, string>> Map = new();
    public bool ForceColor;
    public bool ForceLinetype;
}
