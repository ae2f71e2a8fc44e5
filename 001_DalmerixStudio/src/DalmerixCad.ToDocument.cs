using ACadSharp;

namespace Dalmerix.Studio;

public static partial class DalmerixCad
{
    /// <summary>Bản vẽ mới từ các hình của động cơ TorvoLia, mỗi hình dời theo (dx, dy).</summary>
    public static CadDocument ToDocument(IEnumerable<Tuple<TorvoLia.Dwg, double, double>> parts)
    {
        var doc = NewDocument();
        foreach (var p in parts)
            foreach (var e in KcCad.Emit(doc, p.Item1, p.Item2, p.Item3, null, null)) doc.Entities.Add(e);
        return doc;
    }
}
