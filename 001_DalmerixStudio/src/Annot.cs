using ACadSharp.Entities;
using ACadSharp.Objects;

namespace Dalmerix.Studio;

/// <summary>Tỉ lệ chú thích 1:K của đối tượng tự co.</summary>
public static class Annot
{
    /// <summary>K của tỉ lệ 1:K (đơn vị bản vẽ trên đơn vị giấy); 0 khi không có tỉ lệ dùng được.</summary>
    public static double K(Scale s) => s == null || !(s.PaperUnits > 0) || !(s.DrawingUnits > 0) ? 0 : s.DrawingUnits / s.PaperUnits;

    /// <summary>Nhãn tỉ lệ của K: 100 ⇒ "1:100", 0,5 ⇒ "2:1"; K không dương ⇒ "1:1".</summary>
    public static string Label(double k) => !(k > 0) ? "1:1" : k >= 1 ? "1:" + k.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
        : (1 / k).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ":1";

    /// <summary>ANNOALLVISIBLE của bản vẽ: true (mặc định) = hiện cả đối tượng chú thích không hỗ trợ tỉ lệ đang xem.</summary>
    public static bool AllVisible(ACadSharp.CadDocument doc)
    {
        string v = null;
        try { v = doc.DictionaryVariables.GetValue("ANNOALLVISIBLE"); } catch { }
        return v != "0";
    }

    /// <summary>Các tỉ lệ mà đối tượng tự co mang và tỉ lệ đang hiện; null khi đối tượng không tự co.</summary>
    public static AnnoTag TagOf(Entity e, double cur)
    {
        if (!AnnoScale.IsAnnotative(e)) return null;
        var tag = new AnnoTag { Cur = cur };
        foreach (var c in AnnoScale.Contexts(e))
        {
            double k = K(c.Scale);
            if (k > 0 && !tag.Supports(k)) tag.Scales.Add(k);
        }
        return tag.Scales.Count == 0 ? null : tag;
    }
}
