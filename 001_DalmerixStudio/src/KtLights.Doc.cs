using System.Globalization;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Đèn trong bản vẽ: loại theo khối, thông số cất trong XData, dòng bảng thuộc tính.</summary>
public static partial class KtLights
{
    public const string App = "KT_LIGHT";

    /// <summary>Loại đèn của khối: A âm trần, R rọi, Y ray, O ống LED, T đèn thả; null = không phải đèn.</summary>
    public static char? KindOf(Entity e)
    {
        switch ((e as Insert)?.Block?.Name?.ToUpperInvariant())
        {
            case KtCeiling.LightBlock: return 'A';
            case "KT_DEN_ROI": return 'R';
            case "KT_DEN_RAY": return 'Y';
            case "KT_DEN_ONG": return 'O';
            case "KT_DEN_THA": return 'T';
            default: return null;
        }
    }

    /// <summary>Thông số đèn: bản cất trong XData, không có thì mặc định theo loại. Vị trí tương đối điểm chèn.</summary>
    public static Lamp SpecOf(Entity e)
    {
        var s = Kx.Values(e, App).OfType<string>().FirstOrDefault();
        var l = s == null ? null : Lamp.Decode(s);
        if (l != null) return l;
        switch (KindOf(e))
        {
            case 'R': return new Lamp { Mode = 2, Lm = 450, HalfIn = 12.6, HalfOut = 18, R = 25 };
            case 'Y': return new Lamp { Mode = 2, Lm = 350, HalfIn = 15, HalfOut = 22, R = 25 };
            case 'O': return new Lamp { Mode = 1, Lm = 1800, Len = 1200, R = 15 };
            case 'T': return new Lamp { Mode = 0, Lm = 800, R = 130, Z = -700 };
            default: return new Lamp { Mode = 1, Lm = 800, R = 50 };
        }
    }

    /// <summary>Dòng bảng thuộc tính của đèn: quang thông, nhiệt độ màu, góc chùm, góc nghiêng, độ thả. Sửa một dòng = một bước hoàn tác.</summary>
    public static void Rows(CadEditor ed, Entity e, List<PropRow> o)
    {
        if (ed == null || KindOf(e) == null) return;
        var l = SpecOf(e);
        string F(double v) => v.ToString("0.##", IC);
        void Row(string name, double val, Func<double, Lamp, string> apply)
            => o.Add(new PropRow { Group = "Đèn", Name = name, Value = F(val), Edit = PropEdit.Number, Set = s =>
            {
                if (!double.TryParse(s, NumberStyles.Float, IC, out var v)) return "Không đọc được số";
                var n = SpecOf(e); var err = apply(v, n);
                if (err != null) return err;
                ed.EditProps(new[] { e }, x => Kx.Set(x, App, n.Encode()), "Thông số đèn");
                return null;
            } });
        Row("Quang thông (lm)", l.Lm, (v, n) => { if (v <= 0) return "Quang thông phải dương"; n.Lm = v; return null; });
        Row("Nhiệt độ màu (K)", l.K, (v, n) => { if (v < 1000 || v > 20000) return "Nhiệt độ màu 1000..20000 K"; n.K = v; return null; });
        Row("Góc chùm (độ)", 2 * l.HalfOut, (v, n) => { if (v <= 0 || v >= 180) return "Góc chùm 0..180°"; n.HalfIn = n.HalfIn * v / 2 / n.HalfOut; n.HalfOut = v / 2; return null; });
        double tilt = Math.Acos(Math.Clamp(-l.Dz / Math.Max(1e-9, Math.Sqrt(l.Dx * l.Dx + l.Dy * l.Dy + l.Dz * l.Dz)), -1, 1)) * 180 / Math.PI;
        Row("Góc nghiêng (độ)", tilt, (v, n) =>
        {
            if (v < 0 || v > 80) return "Góc nghiêng 0..80°";
            double a = (e as Insert)?.Rotation ?? 0, t = v * Math.PI / 180;
            n.Dx = Math.Sin(t) * Math.Cos(a); n.Dy = Math.Sin(t) * Math.Sin(a); n.Dz = -Math.Cos(t); return null;
        });
        Row("Độ thả (mm)", -l.Z, (v, n) => { if (v < 0) return "Độ thả không âm"; n.Z = -v; return null; });
    }
}
