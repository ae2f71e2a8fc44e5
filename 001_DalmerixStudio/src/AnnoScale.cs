using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Dữ liệu theo tỉ lệ chú thích của đối tượng, cất trong từ điển mở rộng của nó.</summary>
public static partial class AnnoScale
{
    const string Manager = "AcDbContextDataManager", Scales = "ACDB_ANNOTATIONSCALES";

    /// <summary>Các bản theo tỉ lệ của đối tượng (rỗng khi không tự co).</summary>
    public static IEnumerable<AnnotScaleObjectContextData> Contexts(Entity e)
    {
        if (e?.XDictionary?.GetEntry<CadDictionary>(Manager)?.GetEntry<CadDictionary>(Scales) is { } d)
            foreach (var o in d) if (o is AnnotScaleObjectContextData c) yield return c;
    }

    /// <summary>Đối tượng có ít nhất một bản theo tỉ lệ.</summary>
    public static bool IsAnnotative(Entity e) => Contexts(e).Any();

    /// <summary>Điểm neo của MTEXT khi co giãn: điểm chèn.</summary>
    public static XYZ MAnchor(MText mt) => mt.InsertPoint;

    /// <summary>Các dòng mẫu hatch co giãn r lần quanh gốc toạ độ của mẫu.</summary>
    public static List<HatchPattern.Line> HatchLinesAt(Hatch h, double r)
    {
        var o = new List<HatchPattern.Line>();
        if (h.Pattern == null) return o;
        foreach (var l in h.Pattern.Lines)
            o.Add(new HatchPattern.Line
            {
                Angle = l.Angle, BasePoint = new XY(l.BasePoint.X * r, l.BasePoint.Y * r),
                Offset = new XY(l.Offset.X * r, l.Offset.Y * r), DashLengths = l.DashLengths.Select(x => x * r).ToList(),
            });
        return o;
    }
}
