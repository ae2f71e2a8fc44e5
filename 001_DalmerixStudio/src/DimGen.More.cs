using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Dựng hình kích thước (block hình) từ các điểm định nghĩa và biến kiểu kích thước.</summary>
public static partial class DimGen
{
    /// <summary>Biến kiểu kích thước của một đối tượng: kiểu của nó, đã áp ghi đè DSTYLE.</summary>
    public sealed class Vars
    {
        public double Scale = 1, Txt = 2.5, Asz = 2.5, Exo, Exe, Gap, Dli, Lfac = 1, Rnd, Tsz;
        public int Dec = 2, ADec;
        public string Post = "";
    }

    /// <summary>Các đối tượng hình dựng được của kích thước.</summary>
    public sealed class Result
    {
        public List<Entity> Ents = new();
    }

    public static Vars VarsOf(Dimension d)
    {
        var s = d.Style;
        var v = new Vars();
        if (s != null)
        {
            v.Scale = s.ScaleFactor; v.Txt = s.TextHeight; v.Asz = s.ArrowSize; v.Exo = s.ExtensionLineOffset;
            v.Exe = s.ExtensionLineExtension; v.Gap = s.DimensionLineGap; v.Dli = s.DimensionLineIncrement;
            v.Lfac = s.LinearScaleFactor; v.Rnd = s.Rounding; v.Tsz = s.TickSize; v.Dec = s.DecimalPlaces;
            v.ADec = s.AngularDecimalPlaces; v.Post = s.PostFix ?? "";
        }
        foreach (var kv in Overrides(d))
        {
            double x = kv.Value is IConvertible c && kv.Value is not string ? c.ToDouble(CultureInfo.InvariantCulture) : double.NaN;
            switch (kv.Key)
            {
                case 40: v.Scale = x; break;
                case 140: v.Txt = x; break;
                case 41: v.Asz = x; break;
                case 42: v.Exo = x; break;
                case 44: v.Exe = x; break;
                case 147: v.Gap = x; break;
                case 43: v.Dli = x; break;
                case 144: v.Lfac = x; break;
                case 45: v.Rnd = x; break;
                case 142: v.Tsz = x; break;
                case 271: v.Dec = (int)x; break;
                case 179: v.ADec = (int)x; break;
                case 3: v.Post = kv.Value as string ?? ""; break;
            }
        }
        if (!(v.Scale > 0)) v.Scale = 1;
        return v;
    }

    /// <summary>Chữ của kích thước cho số đo m: chữ ghi đè (với "&lt;&gt;" là số đo) hoặc số đo theo DIMLFAC, DIMRND, DIMDEC, DIMPOST.</summary>
    public static string TextOf(Dimension d, double m, Vars v)
    {
        double x = Math.Abs(m) * Math.Abs(v.Lfac == 0 ? 1 : v.Lfac);
        if (v.Rnd > 0) x = Math.Round(x / v.Rnd, MidpointRounding.AwayFromZero) * v.Rnd;
        string num = x.ToString("0." + new string('#', Math.Max(0, Math.Min(8, v.Dec))), CultureInfo.InvariantCulture);
        if (num == "") num = "0";
        if (!string.IsNullOrEmpty(v.Post)) num = v.Post.Contains("<>") ? v.Post.Replace("<>", num) : num + v.Post;
        if (string.IsNullOrEmpty(d.Text)) return num;
        return d.Text.Replace("<>", num);
    }

    /// <summary>Chữ kích thước bán kính "R…" hay đường kính "Ø…".</summary>
    public static string RadialText(Dimension d, Vars v)
    {
        string t = TextOf(d, d.Measurement, v);
        return string.IsNullOrEmpty(d.Text) ? (d is DimensionDiameter ? "Ø" : "R") + t : t;
    }

    /// <summary>Chữ kích thước góc: góc a (radian) ra độ theo DIMADEC.</summary>
    public static string AngleText(Dimension d, double a, Vars v)
    {
        string num = (Math.Abs(a) * 180 / Math.PI).ToString("0." + new string('#', Math.Max(0, Math.Min(8, v.ADec))), CultureInfo.InvariantCulture) + "°";
        return string.IsNullOrEmpty(d.Text) ? num : d.Text.Replace("<>", num);
    }

    /// <summary>Hình của kích thước góc: tâm, bán kính cung, góc đo, góc bắt đầu và hai đường gióng (điểm gốc, điểm trên cung).</summary>
    public static void AngularGeom(Dimension d, out XYZ c, out double r, out double sweep, out double a0, out XYZ[] ext1, out XYZ[] ext2)
    {
        XYZ p1, p2, arc;
        if (d is DimensionAngular3Pt t) { c = t.AngleVertex; p1 = t.FirstPoint; p2 = t.SecondPoint; arc = t.DefinitionPoint; }
        else
        {
            var g = (DimensionAngular2Line)d;
            // The vertex is where the two lines cross; each side runs to the line's far end.
            XYZ u = g.SecondPoint - g.FirstPoint, w = g.DefinitionPoint - g.AngleVertex;
            double den = u.X * w.Y - u.Y * w.X;
            double k = Math.Abs(den) < 1e-12 ? 0 : ((g.AngleVertex.X - g.FirstPoint.X) * w.Y - (g.AngleVertex.Y - g.FirstPoint.Y) * w.X) / den;
            c = new XYZ(g.FirstPoint.X + u.X * k, g.FirstPoint.Y + u.Y * k, 0);
            p1 = (g.FirstPoint - c).GetLength() > (g.SecondPoint - c).GetLength() ? g.FirstPoint : g.SecondPoint;
            p2 = (g.AngleVertex - c).GetLength() > (g.DefinitionPoint - c).GetLength() ? g.AngleVertex : g.DefinitionPoint;
            arc = g.DimensionArc;
        }
        r = (arc - c).GetLength();
        XYZ cc = c; double rr = r;
        double Ang(XYZ p) => Math.Atan2(p.Y - cc.Y, p.X - cc.X);
        double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        double aa = Ang(arc);
        a0 = Ang(p1);
        sweep = Norm(Ang(p2) - a0);
        // The angle measured is the one the arc point lies in: for two lines, one of the four
        // wedges between them (a side past the vertex starts there); for three points, the angle
        // or the rest of the turn.
        if (d is DimensionAngular2Line)
        {
            // Each side: a point giving its direction from the vertex and where its extension line starts.
            var sides = new[] { (p1, p1), (cc + (cc - p1), cc), (p2, p2), (cc + (cc - p2), cc) };
            foreach (var (s, e) in new[] { (0, 2), (0, 3), (1, 2), (1, 3), (2, 0), (3, 0), (2, 1), (3, 1) })
            {
                double sw = Norm(Ang(sides[e].Item1) - Ang(sides[s].Item1));
                if (sw > Math.PI || Norm(aa - Ang(sides[s].Item1)) > sw) continue;
                a0 = Ang(sides[s].Item1); sweep = sw; p1 = sides[s].Item2; p2 = sides[e].Item2;
                break;
            }
        }
        else if (Norm(aa - a0) > sweep) { a0 = Ang(p2); sweep = 2 * Math.PI - sweep; (p1, p2) = (p2, p1); }
        XYZ On(double a) => new(cc.X + rr * Math.Cos(a), cc.Y + rr * Math.Sin(a), 0);
        ext1 = new[] { p1, On(a0) };
        ext2 = new[] { p2, On(a0 + sweep) };
    }

    /// <summary>Lý do loại kích thước này chưa dựng lại hình được; null khi dựng được.</summary>
    public static string Unsupported(Dimension d, CadDocument doc = null) => d switch
    {
        DimensionAligned or DimensionRadius or DimensionDiameter or DimensionAngular2Line or DimensionAngular3Pt or DimensionOrdinate => null,
        _ => d?.GetType().Name ?? "không có",
    };

    public static Result Build(Dimension d, out string err) => Build(d, d.Document, out err);

    /// <summary>Dựng các đường, nét đánh dấu và chữ của kích thước theo biến kiểu của nó; null và lý do khi không dựng được.</summary>
    public static Result Build(Dimension d, CadDocument doc, out string err)
    {
        err = Unsupported(d);
        if (err != null) { err = "chưa dựng được kích thước " + err; return null; }
        var v = VarsOf(d);
        double k = v.Scale, txt = v.Txt * k, asz = (v.Tsz > 0 ? v.Tsz : v.Asz) * k;
        var r = new Result();
        void L(XYZ a, XYZ b) => r.Ents.Add(new Line { StartPoint = a, EndPoint = b });
        void Tick(XYZ p, double ang) { double c = Math.Cos(ang + Math.PI / 4) * asz / 2, s = Math.Sin(ang + Math.PI / 4) * asz / 2; L(new XYZ(p.X - c, p.Y - s, 0), new XYZ(p.X + c, p.Y + s, 0)); }
        string text; XYZ tp; double rot;
        switch (d)
        {
            case DimensionAligned a:
            {
                XYZ p1 = a.FirstPoint, p2 = a.SecondPoint, dp = a.DefinitionPoint;
                double ang = a is DimensionLinear ln ? ln.Rotation : Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                XYZ u = new(Math.Cos(ang), Math.Sin(ang), 0), n = new(-u.Y, u.X, 0);
                double off = XYZ.Dot(dp - p2, n);
                XYZ q1 = p1 + n * (XYZ.Dot(p2 - p1, n) + off), q2 = p2 + n * off;
                double sg = Math.Sign(off == 0 ? 1 : off);
                foreach (var (p, q) in new[] { (p1, q1), (p2, q2) })
                    if ((q - p).GetLength() > v.Exo * k) L(p + n * (sg * v.Exo * k), q + n * (sg * v.Exe * k));
                L(q1, q2); Tick(q1, ang); Tick(q2, ang);
                text = TextOf(d, a is DimensionLinear ? Math.Abs(XYZ.Dot(p2 - p1, u)) : a.Measurement, v);
                // The text sits above the line as it reads (DIMTAD 1): on n's side, or the other when turned half round.
                double up = Turned(ang) ? -1 : 1;
                tp = a.IsTextUserDefinedLocation ? a.TextMiddlePoint : (q1 + q2) * 0.5 + n * (up * (v.Gap * k + txt / 2));
                rot = ang;
                break;
            }
            case DimensionRadius or DimensionDiameter:
            {
                XYZ c = d.DefinitionPoint, p = d is DimensionRadius rr ? rr.AngleVertex : ((DimensionDiameter)d).AngleVertex;
                if (d is DimensionDiameter) c = (c + p) * 0.5;
                double ang = Math.Atan2(p.Y - c.Y, p.X - c.X);
                XYZ u = new(Math.Cos(ang), Math.Sin(ang), 0);
                text = RadialText(d, v);
                tp = d.IsTextUserDefinedLocation ? d.TextMiddlePoint : p + u * (txt * text.Length * 0.4);
                // Text set outside the circle: the dimension line runs on past the mark to the text.
                double far = XYZ.Dot(tp - c, u) - txt * text.Length * 0.4;
                L(d is DimensionDiameter ? c * 2 - p : c, far > (p - c).GetLength() ? c + u * far : p); Tick(p, ang + Math.PI / 2);
                rot = 0;
                break;
            }
            case DimensionOrdinate od:
            {
                // Đường dẫn từ điểm ghi (lùi Exo) theo phương của tọa độ tới 2/3 quãng, gập tới điểm cuối; chữ tiếp sau điểm cuối.
                XYZ f = od.FeatureLocation, e = od.LeaderEndpoint;
                bool isX = (od.Flags & DimensionType.OrdinateTypeX) != 0;
                double sg = Math.Sign(isX ? e.Y - f.Y : e.X - f.X);
                if (sg == 0) sg = 1;
                XYZ ax = isX ? new XYZ(0, sg, 0) : new XYZ(sg, 0, 0);
                XYZ knee = isX ? new XYZ(f.X, f.Y + (e.Y - f.Y) * 2 / 3, 0) : new XYZ(f.X + (e.X - f.X) * 2 / 3, f.Y, 0);
                L(f + ax * (v.Exo * k), knee); L(knee, e);
                text = TextOf(d, od.Measurement, v);
                tp = d.IsTextUserDefinedLocation ? d.TextMiddlePoint : e + ax * (v.Gap * k + txt * text.Length * 0.35);
                rot = isX ? Math.PI / 2 : 0;
                break;
            }
            default:
            {
                AngularGeom(d, out XYZ c, out double rad, out double sw, out double a0, out XYZ[] e1, out XYZ[] e2);
                if (rad <= 0) { err = "cung kích thước góc không có bán kính"; return null; }
                L(e1[0], e1[1]); L(e2[0], e2[1]);
                r.Ents.Add(new Arc { Center = c, Radius = rad, StartAngle = a0, EndAngle = a0 + sw });
                Tick(e1[1], a0 + Math.PI / 2); Tick(e2[1], a0 + sw + Math.PI / 2);
                text = AngleText(d, sw, v);
                double am = a0 + sw / 2;
                tp = d.IsTextUserDefinedLocation ? d.TextMiddlePoint : new XYZ(c.X + (rad + v.Gap * k + txt / 2) * Math.Cos(am), c.Y + (rad + v.Gap * k + txt / 2) * Math.Sin(am), 0);
                rot = 0;
                break;
            }
        }
        if (Turned(rot)) rot += Math.PI;
        r.Ents.Add(new MText { Value = text, InsertPoint = tp, Height = txt, AttachmentPoint = AttachmentPointType.MiddleCenter, Rotation = rot, Style = d.Style?.Style });
        if (!d.IsTextUserDefinedLocation) d.TextMiddlePoint = tp;
        Marks(d, doc, r, txt, text, tp, rot);
        return r;
    }

    /// <summary>Text at angle a would read leftwards or downwards, so it is turned half round.</summary>
    static bool Turned(double a) => Math.Cos(a) < -1e-9 || Math.Cos(a) < 1e-9 && Math.Sin(a) < 0;

    /// <summary>Dựng lại block hình của kích thước đã có; trả lý do khi không dựng được.</summary>
    public static string Rebuild(Dimension d)
    {
        var r = Build(d, d.Document, out string err);
        if (r == null) return err;
        if (d.Block == null) return "không có block hình";
        d.Block.Entities.Clear();
        d.Block.Entities.AddRange(r.Ents);
        return null;
    }

    /// <summary>Kích thước mới trước khi thêm vào bản vẽ: dựng hình vào một block ẩn danh mới; trả lý do khi không dựng được.</summary>
    public static string Prepare(Dimension d, CadDocument doc)
    {
        var r = Build(d, doc, out string err);
        if (r == null) return err;
        int i = 0;
        while (doc.BlockRecords.Contains("*D" + i)) i++;
        var b = new BlockRecord("*D" + i);
        doc.BlockRecords.Add(b);
        b.Entities.AddRange(r.Ents);
        d.Block = b;
        return null;
    }
}
