using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>Khung bao mặt bằng {x0, y0, x1, y1} của một đối tượng (chọn vùng trích chi tiết).</summary>
    static double[] KtLinkAutoBox(Entity e)
    {
        var b = e.GetBoundingBox();
        return new[] { b.Min.X, b.Min.Y, b.Max.X, b.Max.Y };
    }
}
