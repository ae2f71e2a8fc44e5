using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Kích thước và chữ chú thích: phông của kiểu chữ (TTF, SHX, bảng mã cũ), đo mực chữ, các ghi đè
/// kiểu kích thước của đối tượng và tỉ lệ chú thích hiện hành.
/// </summary>
public static partial class DimGen
{
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SKTypeface> faces = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Mặt chữ của họ đầu tiên tìm thấy trên máy; không có thì mặt mặc định.</summary>
    public static SKTypeface FendafenFace(params string[] families) =>
        faces.GetOrAdd(string.Join("|", families), _ =>
        {
            foreach (var f in families)
            {
                var tf = SKFontManager.Default.MatchFamily(f);
                if (tf != null) return tf;
            }
            return SKTypeface.Default;
        });

    /// <summary>Chiều cao chữ hoa trên một em của mặt chữ (0.716 khi không đo được).</summary>
    public static double CapK(SKTypeface tf)
    {
        if (tf == null) return 0.716;
        using var f = new SKFont(tf, 1000);
        double c = f.Metrics.CapHeight / 1000.0;
        return c > 0.05 && c < 2 ? c : 0.716;
    }

    /// <summary>Tệp phông của kiểu chữ là SHX (có đuôi .shx hoặc không có đuôi TTF/OTF).</summary>
    public static bool IsShx(TextStyle st)
    {
        var f = st?.Filename;
        if (string.IsNullOrWhiteSpace(f)) return false;
        return !(f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)
            || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Phông SHX của kiểu chữ; null khi kiểu dùng TTF hay không tìm thấy tệp.</summary>
    public static ShxFont ShxOf(TextStyle st)
    {
        if (!IsShx(st)) return null;
        var f = st.Filename.Trim();
        return ShxFont.Find(f.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ? f : f + ".shx");
    }

    /// <summary>Kiểu chữ SHX mà tệp phông không có trên máy.</summary>
    public static bool FontMissing(TextStyle st) => IsShx(st) && ShxOf(st) == null;

    /// <summary>Bảng mã cũ theo tên tệp phông của kiểu chữ.</summary>
    public static VnEnc LegacyOfName(TextStyle st) => string.IsNullOrEmpty(st?.Filename) ? VnEnc.None : VnLegacy.EncOf(st.Filename);

    /// <summary>Chữ như hiện: chữ của phông TTF bảng mã cũ đổi sang Unicode.</summary>
    public static string DisplayText(TextStyle st, string s)
    {
        if (string.IsNullOrEmpty(s) || st == null || IsShx(st)) return s;
        var e = LegacyOfName(st);
        return e == VnEnc.None ? s : VnLegacy.ToUnicode(s, e);
    }

    /// <summary>Mặt chữ TTF của kiểu chữ (theo tên tệp, không có thì Arial) và tỉ lệ chữ hoa của nó.</summary>
    public static SKTypeface TextFace(TextStyle st, out float capK)
    {
        var f = st?.Filename;
        string fam = string.IsNullOrWhiteSpace(f) || IsShx(st) ? "Arial" : Path.GetFileNameWithoutExtension(f);
        var tf = FendafenFace(fam, "Arial");
        capK = (float)CapK(tf);
        return tf;
    }

    /// <summary>Mực ngang của chữ trên mặt TTF cao h: lề trái và bề rộng mực.</summary>
    public static void FaceInk(SKTypeface face, float capK, string s, double h, out double llx, out double inkW)
    {
        Ink(face, capK, s, h, out llx, out double r, out _, out _, out _);
        inkW = r - llx;
    }

    /// <summary>Mực dọc của chữ trên mặt TTF cao h: đỉnh và đáy so với đường chân chữ.</summary>
    public static void FaceInkV(SKTypeface face, float capK, string s, double h, out double top, out double bot) =>
        Ink(face, capK, s, h, out _, out _, out bot, out top, out _);

    /// <summary>Mực dọc của chữ SHX cao h.</summary>
    public static void ShxInkV(ShxFont f, string s, double h, out double top, out double bot)
    {
        f.Ink(s, true, out _, out _, out double yl, out double yh);
        top = yh * h / f.Above; bot = yl * h / f.Above;
    }

    /// <summary>Mực của chữ theo kiểu chữ, cao h: trái, phải, đáy, đỉnh và bước tiến (đã nhân hệ số rộng của kiểu).</summary>
    public static void TextInk(string s, TextStyle st, double h, out double l, out double r, out double b, out double t, out double adv)
    {
        double wf = st != null && st.Width > 0 ? st.Width : 1;
        var shx = ShxOf(st);
        if (shx != null && shx.CanDraw(s))
        {
            shx.Ink(s, false, out double xa, out double xb, out double yl, out double yh);
            double k = h / shx.Above;
            l = xa * k * wf; r = xb * k * wf; b = yl * k; t = yh * k; adv = shx.Advance(s, false) * k * wf;
            return;
        }
        var face = TextFace(st, out float capK);
        Ink(face, capK, s, h, out l, out r, out b, out t, out adv);
        l *= wf; r *= wf; adv *= wf;
    }

    /// <summary>Khung chữ theo kiểu chữ: bề rộng (bước tiến), đỉnh và đáy mực.</summary>
    public static void TextBox(string s, TextStyle st, double h, out double w, out double top, out double bot) =>
        TextInk(s, st, h, out _, out _, out bot, out top, out w);

    static void Ink(SKTypeface face, float capK, string s, double h, out double l, out double r, out double b, out double t, out double adv)
    {
        l = r = b = t = adv = 0;
        if (string.IsNullOrEmpty(s)) return;
        using var f = new SKFont(face ?? FendafenFace("Arial"), 1000);
        double k = h / (1000.0 * (capK > 0 ? capK : 0.716));
        adv = f.MeasureText(s, out SKRect bx) * k;
        if (bx.IsEmpty) return;
        l = bx.Left * k; r = bx.Right * k; t = -bx.Top * k; b = -bx.Bottom * k;
    }

    /// <summary>Các ghi đè kiểu kích thước trong XData "ACAD" (DSTYLE { mã, giá trị … }) của đối tượng.</summary>
    public static Dictionary<int, object> Overrides(Entity e)
    {
        var o = new Dictionary<int, object>();
        foreach (var kv in e.ExtendedData)
        {
            if (kv.Key.Name != "ACAD") continue;
            var rs = kv.Value.Records;
            int i = rs.FindIndex(x => x is ExtendedDataString s && s.Value == "DSTYLE");
            if (i < 0) continue;
            for (i += 2; i + 1 < rs.Count && !(rs[i] is ExtendedDataControlString c && c.IsClosing); i += 2)
            {
                if (rs[i] is not ExtendedDataInteger16 code) break;
                object v = rs[i + 1].RawValue;
                // A handle value names a table record, such as the text style of code 340.
                if (rs[i + 1] is ExtendedDataHandle hd && e.Document != null && e.Document.TryGetCadObject(hd.Value, out CadObject co)) v = co;
                o[code.Value] = v;
            }
        }
        return o;
    }

    /// <summary>K của tỉ lệ chú thích hiện hành (CANNOSCALE theo tên); không có thì DIMSCALE, cuối cùng 1.</summary>
    public static double CannoScale(CadDocument doc)
    {
        if (doc == null) return 1;
        string cn = null;
        try { cn = doc.DictionaryVariables?.GetValue("CANNOSCALE"); } catch { }
        var s = string.IsNullOrEmpty(cn) ? null : doc.Scales?.FirstOrDefault(x => x.Name.Equals(cn, StringComparison.OrdinalIgnoreCase));
        double k = Annot.K(s);
        if (k > 0) return k;
        double ds = doc.Header?.DimensionScaleFactor ?? 1;
        return ds > 0 ? ds : 1;
    }

    /// <summary>Kích thước có thể dựng lại từ các điểm định nghĩa của nó.</summary>
    public static bool CanRebuild(Dimension d) => Unsupported(d) == null;
}
