using System.Globalization;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Phép kiểm dùng chung của các lượt chạy không giao diện cho block động.</summary>
public static partial class HeadlessDyn
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    const double Tol = 1e-6;

    static string F(double v) => v.ToString("0.###", CI);
    static string P(XY p) => F(p.X) + "," + F(p.Y);

    /// <summary>
    /// Hình block của insert phải trùng hình tính lại từ định nghĩa theo giá trị hiện tại: cùng
    /// số entity, cùng loại, cùng cờ ẩn và cùng hình bao theo thứ tự. Null khi trùng, không thì lý do.
    /// </summary>
    static string GeomCheck(Insert ins)
    {
        var dd = DynDef.Of(DynBlock.Definition(ins));
        if (dd == null) return "không phải block động";
        if (dd.Unsupported != null) return "chưa hỗ trợ: " + dd.Unsupported;
        var want = DynBlock.Evaluate(dd, DynBlock.Values(ins)).Ents;
        var got = ins.Block.Entities.ToList();
        if (want.Count != got.Count) return "số entity " + got.Count + " ≠ " + want.Count;
        for (int i = 0; i < got.Count; i++)
        {
            var (g, w) = (got[i], want[i]);
            if (g.GetType() != w.GetType()) return "entity " + i + ": " + g.GetType().Name + " ≠ " + w.GetType().Name;
            if (g.IsInvisible != w.IsInvisible) return "entity " + i + " (" + g.GetType().Name + "): ẩn " + g.IsInvisible + " ≠ " + w.IsInvisible;
            BoundingBox a = g.GetBoundingBox(), b = w.GetBoundingBox();
            if (new[] { a.Min.X - b.Min.X, a.Min.Y - b.Min.Y, a.Max.X - b.Max.X, a.Max.Y - b.Max.Y }.Any(d => Math.Abs(d) > Tol))
                return "entity " + i + " (" + g.GetType().Name + "): bao " + P(new XY(a.Min.X, a.Min.Y)) + "–" + P(new XY(a.Max.X, a.Max.Y))
                    + " ≠ " + P(new XY(b.Min.X, b.Min.Y)) + "–" + P(new XY(b.Max.X, b.Max.Y));
        }
        return null;
    }

    /// <summary>Độ lệch của từng thuộc tính (theo thẻ) so với điểm chèn của insert.</summary>
    static Dictionary<string, XY> AttOffsets(Insert ins)
    {
        var d = new Dictionary<string, XY>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in ins.Attributes)
            d.TryAdd(a.Tag, new XY(a.InsertPoint.X - ins.InsertPoint.X, a.InsertPoint.Y - ins.InsertPoint.Y));
        return d;
    }
}
