using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace Dalmerix.Studio;

public static partial class AnnoScale
{
    /// <summary>Tỉ lệ trong danh sách tỉ lệ của bản vẽ có K bằng k; null khi không có.</summary>
    public static Scale ScaleOf(ACadSharp.CadDocument doc, double k) =>
        doc?.Scales?.FirstOrDefault(s => AnnoTag.Same(Annot.K(s), k));

    /// <summary>K của tỉ lệ chú thích hiện hành của bản vẽ chứa e.</summary>
    public static double CurK(Entity e) => DimGen.CannoScale(e.Document);

    /// <summary>Loại đối tượng có thể mang tỉ lệ chú thích.</summary>
    public static bool CanAnnotate(Entity e) => e is TextEntity and not AttributeBase || e is MText || e is Insert
        || e is Dimension || e is Hatch || e is MultiLeader;

    /// <summary>Mọi bản theo tỉ lệ của e đều là loại sửa được (vị trí chữ / block, mẫu hatch, kích thước dựng chung block).</summary>
    public static bool Editable(Entity e) => Contexts(e).All(c => c.Scale != null && (c is TextObjectContextData
        || c is MTextObjectContextData || c is BlockReferenceObjectContextData || c is HatchObjectContextData
        || c is MultiLeaderObjectContextData || c is DimensionObjectContextData { Block: null }));

    /// <summary>Bật tự co cho e với tỉ lệ s; trả lý do khi không bật được.</summary>
    public static string Annotate(Entity e, Scale s) =>
        !CanAnnotate(e) ? "loại đối tượng không tự co được" : IsAnnotative(e) ? "đã là đối tượng chú thích" : Add(e, s);

    /// <summary>Tắt tự co: bỏ mọi bản theo tỉ lệ của e.</summary>
    public static string Unannotate(Entity e)
    {
        if (!IsAnnotative(e)) return "không phải đối tượng chú thích";
        e.XDictionary.Remove(Manager);
        return null;
    }

    /// <summary>Thêm bản theo tỉ lệ s cho e; trả lý do khi không thêm được.</summary>
    public static string Add(Entity e, Scale s)
    {
        if (s == null || !(Annot.K(s) > 0)) return "tỉ lệ không dùng được";
        if (!CanAnnotate(e)) return "loại đối tượng không tự co được";
        if (Contexts(e).Any(c => AnnoTag.Same(Annot.K(c.Scale), Annot.K(s)))) return "đã có tỉ lệ " + s.Name;
        AnnotScaleObjectContextData c = e switch
        {
            TextEntity => new TextObjectContextData(),
            MText => new MTextObjectContextData(),
            Insert => new BlockReferenceObjectContextData(),
            Dimension => new DimensionObjectContextData(),
            Hatch => new HatchObjectContextData(),
            _ => new MultiLeaderObjectContextData(),
        };
        c.Scale = s;
        Place(e, c);
        var x = e.XDictionary ?? e.CreateExtendedDictionary();
        var m = x.GetEntry<CadDictionary>(Manager);
        if (m == null) x.Add(Manager, m = new CadDictionary());
        var d = m.GetEntry<CadDictionary>(Scales);
        if (d == null) m.Add(Scales, d = new CadDictionary());
        int i = 0;
        while (d.ContainsKey("*A" + i)) i++;
        d.Add("*A" + i, c);
        return null;
    }

    /// <summary>Bỏ bản theo tỉ lệ s của e; đối tượng phải còn ít nhất một tỉ lệ.</summary>
    public static string Remove(Entity e, Scale s)
    {
        var c = Contexts(e).FirstOrDefault(x => AnnoTag.Same(Annot.K(x.Scale), Annot.K(s)));
        if (c == null) return "không có tỉ lệ " + s?.Name;
        if (Contexts(e).Count() == 1) return "Đối tượng phải còn ít nhất một tỉ lệ chú thích";
        ((CadDictionary)c.Owner).Remove(c.Name);
        return null;
    }

    /// <summary>Đưa mọi bản theo tỉ lệ của e về vị trí co giãn từ hình hiện tại (ANNORESET).</summary>
    public static void Sync(Entity e)
    {
        foreach (var c in Contexts(e).ToList()) Place(e, c);
    }

    /// <summary>Vị trí của bản theo tỉ lệ c: hình hiện tại co quanh điểm neo theo K(c) / K hiện hành.</summary>
    static void Place(Entity e, AnnotScaleObjectContextData c)
    {
        double cur = CurK(e), r = cur > 0 ? Annot.K(c.Scale) / cur : 1;
        XYZ At(XYZ a, XYZ p) => new(a.X + (p.X - a.X) * r, a.Y + (p.Y - a.Y) * r, p.Z);
        switch (c)
        {
            case TextObjectContextData t when e is TextEntity te:
                var a = te.HorizontalAlignment != TextHorizontalAlignment.Left || te.VerticalAlignment != TextVerticalAlignmentType.Baseline
                    ? te.AlignmentPoint : te.InsertPoint;
                var q = At(a, te.InsertPoint); t.InsertionPoint = new XY(q.X, q.Y); break;
            case MTextObjectContextData m when e is MText mt: m.InsertionPoint = MAnchor(mt); break;
            case BlockReferenceObjectContextData b when e is Insert ins: b.InsertionPoint = ins.InsertPoint; break;
            case HatchObjectContextData h: h.Lines.Clear(); break;
        }
    }
}
