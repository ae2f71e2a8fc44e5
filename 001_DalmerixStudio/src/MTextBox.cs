/*
 * Estimates the space that MText and single-line text occupy from DimGen font metrics instead of
 * the entities' stored extents. Lines splits the MText plain text into paragraphs and wraps them
 * word by word when a rectangle width is set. ActualHeight stacks those lines at the fixed Pitch,
 * and ActualWidth takes the widest paragraph. Box and Frame place a W×H rectangle around
 * InsertPoint according to the attachment point and rotate it; Box returns axis-aligned world
 * extents and Frame returns the four rotated corners grown by a margin. The MText measurements
 * fall back to estimates when DimGen throws, while TextBox returns null instead.
 */
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>MText 自身文字盒(按文字排版估算,非 BoundingBox)。</summary>
public static class MTextBox
{
    /// <summary>MText 纯文本按换行拆段(空段保留)。有 <c>RectangleWidth</c> 时对每段逐词折行,
    /// 宽度按字符前进量预测。</summary>
    public static System.Collections.Generic.List<string> Lines(MText mt)
    {
        var o = new System.Collections.Generic.List<string>();
        double w = mt.RectangleWidth;
        // Removing carriage returns lets CRLF and LF text split the same way, and empty paragraphs
        // survive as empty strings.
        foreach (var seg in CadScene.MTextPlain(mt).Replace("\r", "").Split('\n'))
        {
            // The negated test also treats a NaN width as "no wrapping", not only zero or negative
            // widths.
            if (!(w > 0)) { o.Add(seg); continue; }
            string line = "";
            foreach (var tok in seg.Split(' '))
            {
                var cand = line == "" ? tok : line + " " + tok;
                // This is a greedy wrap that breaks only when the current line is non-empty, so a
                // single word wider than w stays whole on its own line. For example, with w=10 and
                // Adv("aa bb")=12, the line "aa" is emitted and "bb" starts the next line.
                if (line != "" && Adv(cand, mt) > w) { o.Add(line); line = tok; }
                else line = cand;
            }
            // The final line of each paragraph is always added, so an empty paragraph still yields
            // one empty line.
            o.Add(line);
        }
        return o;
    }

    /// <summary>折行用字符级宽度度量 · 失败退化字符数×0.6×字高。</summary>
    private static double Adv(string s, MText mt)
    {
        try { DimGen.TextInk(s, mt.Style, mt.Height, out _, out _, out _, out _, out double adv); return adv; }
        catch { return s.Length * 0.6 * mt.Height; }
    }

    /// <summary>多行排版行距(字高倍数)。</summary>
    public const double Pitch = 1.6837;

    /// <summary>高度 = 首行墨迹上界 − 末行墨迹下界 + (行数−1)×Pitch×行距系数×字高。</summary>
    public static double ActualHeight(MText mt)
    {
        var lines = Lines(mt);
        if (lines.Count == 0) return 0;
        double top, bot;
        // The top comes from the first line's ink and the bottom from the last line's ink; if
        // measuring fails, the height and 0 are used instead.
        try { DimGen.TextInk(lines[0], mt.Style, mt.Height, out _, out _, out double y0, out _, out _); top = y0; }
        catch { top = mt.Height; }
        try { DimGen.TextInk(lines[^1], mt.Style, mt.Height, out _, out _, out _, out double y1, out _); bot = y1; }
        catch { bot = 0; }
        double ls = mt.LineSpacing > 0 ? mt.LineSpacing : 1;
        // For example, 3 lines at height 2.5 with spacing 1, top 2.5 and bottom −0.5 give 3 +
        // 2×1.6837×2.5 = 11.4185.
        return top - bot + (lines.Count - 1) * Pitch * ls * mt.Height;
    }

    /// <summary>[minX,minY,maxX,maxY] 世界 = InsertPoint + 按附着点定位的文字盒,经 Rotation 旋转。</summary>
    public static double[] Box(MText mt)
    {
        double H = ActualHeight(mt);
        double W = mt.RectangleWidth > 0 ? mt.RectangleWidth : ActualWidth(mt);
        // Attachment points 1–9 run row by row from top-left to bottom-right, and out-of-range
        // values fall back to 1. For example, 5 gives col=1 and rowb=1, so lx=−W/2 and ty=H/2,
        // which centres the box on InsertPoint.
        int ap = (int)mt.AttachmentPoint; if (ap < 1 || ap > 9) ap = 1;
        int col = (ap - 1) % 3, rowb = (ap - 1) / 3;
        double lx = col == 0 ? 0 : col == 1 ? -W / 2 : -W;       // x · 左/中/右
        double ty = rowb == 0 ? 0 : rowb == 1 ? H / 2 : H;       // Y · top/mid/bottom
        double rot = mt.Rotation, cs = System.Math.Cos(rot), sn = System.Math.Sin(rot);
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
        // The corners are rotated about InsertPoint by Rotation in radians, and their min/max
        // forms an axis-aligned box that, for rotated text, encloses more than the text.
        foreach (var (x, y) in new[] { (lx, ty), (lx + W, ty), (lx + W, ty - H), (lx, ty - H) })
        {
            double X = mt.InsertPoint.X + x * cs - y * sn, Y = mt.InsertPoint.Y + x * sn + y * cs;
            mnx = System.Math.Min(mnx, X); mxx = System.Math.Max(mxx, X);
            mny = System.Math.Min(mny, Y); mxy = System.Math.Max(mxy, Y);
        }
        return new[] { mnx, mny, mxx, mxy };
    }

    /// <summary>避让用实心框四角(顺序 BL,BR,TR,TL,每角 x,y)· 同一布局外扩 margin。</summary>
    public static double[] Frame(MText mt, double margin)
    {
        double H = ActualHeight(mt);
        double W = mt.RectangleWidth > 0 ? mt.RectangleWidth : ActualWidth(mt);
        int ap = (int)mt.AttachmentPoint; if (ap < 1 || ap > 9) ap = 1;
        int col = (ap - 1) % 3, rowb = (ap - 1) / 3;
        // This uses the same layout as Box: ll is the left edge and lt the top edge, each pushed
        // out by margin, and the size grows by 2×margin.
        double ll = (col == 0 ? 0 : col == 1 ? -W / 2 : -W) - margin;
        double lt = (rowb == 0 ? 0 : rowb == 1 ? H / 2 : H) + margin;
        double fw = W + 2 * margin, fh = H + 2 * margin;
        double rot = mt.Rotation, cs = System.Math.Cos(rot), sn = System.Math.Sin(rot);
        var q = new double[8];
        int k = 0;
        foreach (var (x, y) in new[] { (ll, lt - fh), (ll + fw, lt - fh), (ll + fw, lt), (ll, lt) })
        {
            q[k++] = mt.InsertPoint.X + x * cs - y * sn;
            q[k++] = mt.InsertPoint.Y + x * sn + y * cs;
        }
        return q;
    }

    /// <summary>单行 TextEntity 世界包围盒 · 宽 = 字符前进量 × 宽度因子 / 样式宽度,高取墨迹上下界;
    /// 度量失败或空盒返回 null。</summary>
    public static double[] TextBox(TextEntity t)
    {
        double top, bot, adv;
        try { DimGen.TextInk(TextCodesOf(t), t.Style, t.Height, out _, out _, out top, out bot, out adv); }
        catch { return null; }
        double sw = t.Style is { Width: > 0 } st ? st.Width : 1;
        // For example, WidthFactor 0.8 with style width 1 gives f=0.8, and a WidthFactor of 0
        // gives f=1.
        double f = (t.WidthFactor > 0 ? t.WidthFactor : 1) / sw;   // TextEntity.WidthFactor 填 0=1
        double l = 0, r = adv * f;
        // Null is returned only when both the width and the ink height are degenerate.
        if (r <= l && top <= bot) return null;
        double rot = t.Rotation, cs = System.Math.Cos(rot), sn = System.Math.Sin(rot);
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
        // The box starts at x=0 at InsertPoint, and its vertical extent is the measured ink from
        // bot to top.
        foreach (var (x, y) in new[] { (l, bot), (r, bot), (r, top), (l, top) })
        {
            double X = t.InsertPoint.X + x * cs - y * sn, Y = t.InsertPoint.Y + x * sn + y * cs;
            mnx = System.Math.Min(mnx, X);
            mxx = System.Math.Max(mxx, X);
            mny = System.Math.Min(mny, Y);
            mxy = System.Math.Max(mxy, Y);
        }
        return new[] { mnx, mny, mxx, mxy };
    }

    private static string TextCodesOf(TextEntity t)
        => CadScene.TextCodes(t.Value ?? "");

    /// <summary>宽度 = 各行 DimGen.TextBox 宽度的最大值;度量失败退化字符数×0.6×字高。</summary>
    public static double ActualWidth(MText mt)
    {
        double W = 0;
        // Paragraphs are measured unwrapped, and the widest one is used.
        foreach (var seg in CadScene.MTextPlain(mt).Replace("\r", "").Split('\n'))
        {
            double w;
            try { DimGen.TextBox(seg, mt.Style, mt.Height, out w, out _, out _); }
            catch { w = seg.Length * 0.6 * mt.Height; }
            W = System.Math.Max(W, w);
        }
        return W;
    }
}
