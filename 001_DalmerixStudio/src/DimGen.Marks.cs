using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Dữ liệu cắt của kích thước (DIMBREAK), trong từ điển mở rộng của nó: các điểm cắt
/// theo đối tượng cắt qua hoặc theo hai điểm.</summary>
public sealed class BreakData : NonGraphicalObject
{
    /// <summary>Một điểm cắt: loại 0 theo các đối tượng của Path, loại 2 là khe Point1–Point2 trên
    /// thành phần ComponentIndex.</summary>
    public sealed class BreakPointRef
    {
        public int BreakType, ComponentIndex;
        public XYZ Point1, Point2;
        public List<Entity> Path = new();
    }

    public List<BreakPointRef> PointRefs { get; set; } = new();
}

public static partial class DimGen
{
    const string BreakDict = "ACAD_BREAKDATA", BreakApp = "LORLEFEN_DIMBREAK", JogApp = "LORLEFEN_DIMJOG",
        InspectApp = "LORLEFEN_DIMINSPECT", JoggedApp = "LORLEFEN_JOGGED";

    /// <summary>Ghi biến code của kiểu kích thước s (mã DXF như ghi đè DSTYLE).</summary>
    public static void SetStyle(DimensionStyle s, int code, object v)
    {
        if (s == null) return;
        double D() => Convert.ToDouble(v, CultureInfo.InvariantCulture);
        bool B() => Convert.ToInt32(v, CultureInfo.InvariantCulture) != 0;
        short S() => Convert.ToInt16(v, CultureInfo.InvariantCulture);
        switch (code)
        {
            case 140: s.TextHeight = D(); break;
            case 41: s.ArrowSize = D(); break;
            case 40: s.ScaleFactor = D(); break;
            case 147: s.DimensionLineGap = D(); break;
            case 44: s.ExtensionLineExtension = D(); break;
            case 42: s.ExtensionLineOffset = D(); break;
            case 46: s.DimensionLineExtension = D(); break;
            case 144: s.LinearScaleFactor = D(); break;
            case 141: s.CenterMarkSize = D(); break;
            case 45: s.Rounding = D(); break;
            case 271: s.DecimalPlaces = S(); break;
            case 73: s.TextInsideHorizontal = B(); break;
            case 74: s.TextOutsideHorizontal = B(); break;
            case 174: s.TextInsideExtensions = B(); break;
            case 172: s.TextOutsideExtensions = B(); break;
            case 75: s.SuppressFirstExtensionLine = B(); break;
            case 76: s.SuppressSecondExtensionLine = B(); break;
            case 281: s.SuppressFirstDimensionLine = B(); break;
            case 282: s.SuppressSecondDimensionLine = B(); break;
            case 77: s.TextVerticalAlignment = (DimensionTextVerticalAlignment)S(); break;
            case 280: s.TextHorizontalAlignment = (DimensionTextHorizontalAlignment)S(); break;
            case 279: s.TextMovement = (TextMovement)S(); break;
            case 289: s.DimensionTextArrowFit = (TextArrowFitType)S(); break;
            case 176: s.DimensionLineColor = new Color(S()); break;
            case 177: s.ExtensionLineColor = new Color(S()); break;
            case 178: s.TextColor = new Color(S()); break;
            case 371: s.DimensionLineWeight = (LineWeightType)S(); break;
            case 372: s.ExtensionLineWeight = (LineWeightType)S(); break;
            case 340: s.Style = (TextStyle)v; break;
        }
    }

    // ───── cắt kích thước (DIMBREAK) ─────

    /// <summary>Các khe cắt cố định của kích thước (mỗi khe hai điểm trên một đường của nó).</summary>
    public static List<XYZ[]> Breaks(Dimension d)
    {
        var v = Kx.Values(d, BreakApp).OfType<XYZ>().ToList();
        var o = new List<XYZ[]>();
        for (int i = 0; i + 1 < v.Count; i += 2) o.Add(new[] { v[i], v[i + 1] });
        return o;
    }

    /// <summary>Đặt các khe cắt cố định; null hay rỗng bỏ hết.</summary>
    public static void SetBreaks(Dimension d, List<XYZ[]> gaps)
    {
        if (gaps == null || gaps.Count == 0) { Kx.Remove(d, BreakApp); return; }
        Kx.Set(d, BreakApp, gaps.SelectMany(g => g).Cast<object>().ToArray());
    }

    /// <summary>Dữ liệu cắt của kích thước; create = tạo khi chưa có.</summary>
    public static BreakData BreakDataOf(Dimension d, bool create)
    {
        var b = d.XDictionary?.GetEntry<BreakData>(BreakDict);
        if (b != null || !create) return b;
        (d.XDictionary ?? d.CreateExtendedDictionary()).Add(BreakDict, b = new BreakData());
        return b;
    }

    /// <summary>Bề rộng khe cắt: 3,75 đơn vị giấy nhân tỉ lệ kích thước.</summary>
    public static double BreakSize(Dimension d) => 3.75 * VarsOf(d).Scale;

    /// <summary>Khe bề rộng sz trên các đường lines tại mỗi chỗ đối tượng e cắt qua chúng.</summary>
    public static List<XYZ[]> GapsOf(Entity e, List<Line> lines, double sz)
    {
        var o = new List<XYZ[]>();
        var segs = DraftOps.EdgeSegs(e);
        if (segs == null) return o;
        foreach (var l in lines)
        {
            var s = Seg.Line(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y);
            if (!(s.Length > 0)) continue;
            double h = sz / 2 / s.Length;
            foreach (var g in segs)
                foreach (var x in Curves.Intersect(s, g))
                {
                    var p = s.At(Math.Max(0, x[2] - h)); var q = s.At(Math.Min(1, x[2] + h));
                    o.Add(new[] { new XYZ(p.X, p.Y, 0), new XYZ(q.X, q.Y, 0) });
                }
        }
        return o;
    }

    /// <summary>Cắt khỏi các đường của r mọi khe nằm trên chúng.</summary>
    static void CutGaps(Result r, List<XYZ[]> gaps)
    {
        foreach (var g in gaps)
            foreach (var l in r.Ents.OfType<Line>().ToList())
            {
                var s = Seg.Line(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y);
                double tol = 1e-6 * Math.Max(1, s.Length);
                if (!(s.Length > 0) || s.Dist(g[0].X, g[0].Y) > tol || s.Dist(g[1].X, g[1].Y) > tol) continue;
                double t0 = s.Param(g[0].X, g[0].Y), t1 = s.Param(g[1].X, g[1].Y);
                if (t0 > t1) (t0, t1) = (t1, t0);
                int at = r.Ents.IndexOf(l);
                r.Ents.RemoveAt(at);
                foreach (var (a, b) in new[] { (0.0, t0), (t1, 1.0) })
                    if ((b - a) * s.Length > tol)
                    {
                        XY p = s.At(a), q = s.At(b);
                        r.Ents.Insert(at++, new Line { StartPoint = new XYZ(p.X, p.Y, l.StartPoint.Z), EndPoint = new XYZ(q.X, q.Y, l.EndPoint.Z) });
                    }
            }
    }

    // ───── ký hiệu gãy (DIMJOGLINE), kích thước bán kính gãy (DIMJOGGED) ─────

    /// <summary>Vị trí ký hiệu gãy trên đường kích thước; null khi không có.</summary>
    public static XYZ? JogPosition(Dimension d) => Kx.Values(d, JogApp).OfType<XYZ>().Select(p => (XYZ?)p).FirstOrDefault();

    public static void SetJogPosition(Dimension d, XYZ? p)
    {
        if (p == null) Kx.Remove(d, JogApp); else Kx.Set(d, JogApp, p.Value);
    }

    /// <summary>Kích thước bán kính gãy của cung tâm c bán kính r: đường từ cung theo hướng chữ p,
    /// gãy tại jog rồi về tâm thay thế o.</summary>
    public static Entity NewJogged(XYZ c, double r, XYZ o, XYZ p, XYZ jog)
    {
        double a = Math.Atan2(p.Y - c.Y, p.X - c.X);
        var d = new DimensionRadius
        {
            DefinitionPoint = c, AngleVertex = new XYZ(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a), 0),
            TextMiddlePoint = p, IsTextUserDefinedLocation = true,
        };
        Kx.Set(d, JoggedApp, o, jog);
        return d;
    }

    /// <summary>Tâm thay thế và điểm gãy của kích thước bán kính gãy.</summary>
    static bool JoggedOf(Dimension d, out XYZ o, out XYZ jog)
    {
        var v = Kx.Values(d, JoggedApp).OfType<XYZ>().ToList();
        o = v.Count == 2 ? v[0] : default; jog = v.Count == 2 ? v[1] : default;
        return v.Count == 2;
    }

    /// <summary>Bán kính (đường kính) đo từ hình: tâm tới điểm trên cung.</summary>
    public static double RadialMeasure(Dimension d) => d switch
    {
        DimensionRadius r => (r.AngleVertex - r.DefinitionPoint).GetLength(),
        DimensionDiameter m => (m.AngleVertex - m.DefinitionPoint).GetLength(),
        _ => d.Measurement,
    };

    // ───── kích thước kiểm tra (DIMINSPECT) ─────

    /// <summary>Đặt dạng kiểm tra: shape 0 không khung, 1 tròn, 2 góc nhọn; shape null bỏ kiểm tra.</summary>
    public static void SetInspect(Dimension d, int? shape, string label, string rate)
    {
        if (shape == null) Kx.Remove(d, InspectApp);
        else Kx.Set(d, InspectApp, (short)shape.Value, label ?? "", rate ?? "");
    }

    public static bool InspectOf(Dimension d, out int shape, out string label, out string rate)
    {
        var v = Kx.Values(d, InspectApp);
        bool ok = v.Count == 3 && v[0] is short;
        shape = ok ? (short)v[0] : 0; label = ok ? v[1] as string : null; rate = ok ? v[2] as string : null;
        return ok;
    }

    /// <summary>Phần thêm của hình kích thước: bán kính gãy, ký hiệu gãy, khe cắt và khung kiểm tra.</summary>
    static void Marks(Dimension d, CadDocument doc, Result r, double txt, string text, XYZ tp, double rot)
    {
        void L(XYZ a, XYZ b) => r.Ents.Add(new Line { StartPoint = a, EndPoint = b });
        if (d is DimensionRadius && JoggedOf(d, out XYZ o, out XYZ jog))
        {
            var p = ((DimensionRadius)d).AngleVertex;
            r.Ents.RemoveAll(e => e is Line l && l.StartPoint.Equals(d.DefinitionPoint) && l.EndPoint.Equals(p));
            L(p, jog); L(jog, o);
        }
        if (JogPosition(d) is XYZ j && d is DimensionAligned al)
        {
            // Đường kích thước: qua điểm gãy, song song phương đo.
            XYZ ud = al is DimensionLinear lr ? new XYZ(Math.Cos(lr.Rotation), Math.Sin(lr.Rotation), 0) : (al.SecondPoint - al.FirstPoint).Normalize();
            var dl = r.Ents.OfType<Line>().FirstOrDefault(l =>
            {
                var w = (l.EndPoint - l.StartPoint).Normalize();
                return Math.Abs(w.X * ud.Y - w.Y * ud.X) < 1e-6
                    && Seg.Line(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y).Dist(j.X, j.Y) < 1e-6 * Math.Max(1, txt);
            });
            if (dl != null)
            {
                var u = (dl.EndPoint - dl.StartPoint).Normalize(); var n = new XYZ(-u.Y, u.X, 0);
                XYZ a = j - u * (txt / 2), b = j + u * (txt / 2), p1 = j - u * (txt / 6) + n * (txt * 0.75), p2 = j + u * (txt / 6) - n * (txt * 0.75);
                CutGaps(r, new List<XYZ[]> { new[] { a, b } });
                L(a, p1); L(p1, p2); L(p2, b);
            }
        }
        var gaps = Breaks(d);
        if (BreakDataOf(d, false) is BreakData bd)
        {
            double sz = BreakSize(d);
            var lines = r.Ents.OfType<Line>().ToList();
            foreach (var pr in bd.PointRefs)
                if (pr.BreakType == 2) gaps.Add(new[] { pr.Point1, pr.Point2 });
                else if (pr.BreakType == 0) foreach (var e in pr.Path ?? new()) if (e?.Document != null) gaps.AddRange(GapsOf(e, lines, sz));
        }
        CutGaps(r, gaps);
        if (!InspectOf(d, out int shape, out string label, out string rate)) return;
        // Ô giữa là số đo (chữ đã dựng tại tp), nhãn bên trái, tỉ lệ kiểm tra bên phải.
        double pad = txt / 2, hh = txt / 2 + pad;
        double W(string s) { TextBox(s, d.Style?.Style, txt, out double w, out _, out _); return w + 2 * pad; }
        double wv = W(text), wl = string.IsNullOrEmpty(label) ? 0 : W(label), wr = string.IsNullOrEmpty(rate) ? 0 : W(rate);
        XYZ U = new(Math.Cos(rot), Math.Sin(rot), 0), N = new(-U.Y, U.X, 0);
        XYZ P(double x, double y) => tp + U * x + N * y;
        double x0 = -wv / 2 - wl, x1 = wv / 2 + wr;
        void Put(string s, double x) => r.Ents.Add(new MText { Value = s, InsertPoint = P(x, 0), Height = txt, AttachmentPoint = AttachmentPointType.MiddleCenter, Rotation = rot, Style = d.Style?.Style });
        if (wl > 0) Put(label, -wv / 2 - wl / 2);
        if (wr > 0) Put(rate, wv / 2 + wr / 2);
        if (shape == 0) return;
        L(P(x0, hh), P(x1, hh)); L(P(x0, -hh), P(x1, -hh));
        if (wl > 0) L(P(-wv / 2, hh), P(-wv / 2, -hh));
        if (wr > 0) L(P(wv / 2, hh), P(wv / 2, -hh));
        if (shape == 1)
        {
            r.Ents.Add(new Arc { Center = P(x0, 0), Radius = hh, StartAngle = rot + Math.PI / 2, EndAngle = rot + 3 * Math.PI / 2 });
            r.Ents.Add(new Arc { Center = P(x1, 0), Radius = hh, StartAngle = rot - Math.PI / 2, EndAngle = rot + Math.PI / 2 });
        }
        else
        {
            L(P(x0, hh), P(x0 - hh, 0)); L(P(x0 - hh, 0), P(x0, -hh));
            L(P(x1, hh), P(x1 + hh, 0)); L(P(x1 + hh, 0), P(x1, -hh));
        }
    }

    // ───── phông chữ ─────

    /// <summary>Họ phông mà kiểu chữ hỏi (tên họ ghi trong kiểu, không có thì theo tên tệp);
    /// big = có phông lớn (big font), fit = máy có họ phông đó.</summary>
    public static string FamilyOf(TextStyle ts, out bool big, out bool fit)
    {
        big = !string.IsNullOrWhiteSpace(ts?.BigFontFilename);
        string fam = null;
        if (ts != null && ts.ExtendedData.TryGet("ACAD", out var xd))
            fam = xd.Records.OfType<ACadSharp.XData.ExtendedDataString>().FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(fam)) fam = Path.GetFileNameWithoutExtension(ts?.Filename ?? "");
        using var tf = string.IsNullOrEmpty(fam) ? null : SKFontManager.Default.MatchFamily(fam);
        fit = tf != null && string.Equals(tf.FamilyName, fam, StringComparison.OrdinalIgnoreCase);
        return fam;
    }

    /// <summary>Đường dẫn tệp phông: như đã ghi, thư mục Fonts của máy, thư mục phông SHX, thư mục chương trình; null khi không thấy.</summary>
    public static string FontFilePath(string file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        string name = file.Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        if (!Path.HasExtension(name)) name += ".shx";
        foreach (var p in new[] { file, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), name),
            ShxFont.UserDir == null ? null : Path.Combine(ShxFont.UserDir, name), Path.Combine(AppContext.BaseDirectory, name),
            Path.Combine(AppContext.BaseDirectory, "Fonts", name) })
            if (p != null && File.Exists(p)) return Path.GetFullPath(p);
        return null;
    }

    static readonly string[] CoreFonts = { "arial", "arialbd", "ariali", "arialbi", "times", "timesbd", "timesi", "timesbi",
        "cour", "courbd", "verdana", "tahoma", "tahomabd", "calibri", "segoeui", "georgia", "trebuc", "consola" };

    /// <summary>Phông có sẵn trong mọi máy Windows (theo tên tệp, kể cả đường dẫn Windows đầy đủ, hoặc theo họ).</summary>
    public static bool CoreWinFont(string file, string family)
    {
        string f = (file ?? "").Replace('\\', '/');
        f = Path.GetFileNameWithoutExtension(f[(f.LastIndexOf('/') + 1)..]);
        return CoreFonts.Contains(f.ToLowerInvariant())
            || family != null && CoreFonts.Contains(family.Replace(" ", "").ToLowerInvariant());
    }

    /// <summary>Quên các mặt chữ đã tìm, để phông đổi (thư mục SHX mới …) được tìm lại.</summary>
    public static void ResetFonts() => faces.Clear();
}
