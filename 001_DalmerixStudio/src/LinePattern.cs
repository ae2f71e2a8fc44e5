/*
 * Turns a LineType's dash table into visible pen strokes along a polyline's arc length, plus
 * anchor records for text and shape elements. Of and MarksOf derive per-LineType data once and
 * cache it, and Scaled multiplies a pattern by a factor. Generate builds cumulative vertex
 * distances and splits them into visible ranges with Visible. It hands each range to Open, once
 * per break interval, or to Closed, once for the whole loop. Both lay out periods in arc-length
 * space and feed the pieces to a Walker, which merges touching pieces, maps arc length back to x,y
 * and enforces one budget shared by strokes and marks. Marks are matched to pattern elements by
 * index, so mark slot k describes pattern element k.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// LTYPE 线型模式:把线型元素长度 × 倍率沿顶点链展开成一组可见笔迹,
/// 渲染器只管画线段。文字 / 形元素作为记号另行输出。
/// </summary>
public static class LinePattern
{
    /// <summary>
    /// Keyed weakly on the LineType, so a cached pattern lives only as long as its LineType object;
    /// solid or degenerate types are stored as the empty None array and turned into null on the way
    /// out.
    /// </summary>
    private static readonly ConditionalWeakTable<LineType, double[]> cache = new();
    private static readonly double[] None = Array.Empty<double>();

    /// <summary>元素符号(Mark)的视觉查表,按 LineType 缓存:ACadSharp 每次 Segment.Style
    /// 都要查表,主循环里不能反复调。值为空表示这条线型没有任何文字 / 形元素。</summary>
    private static readonly ConditionalWeakTable<LineType, Mark[]> marks = new();
    /// <summary>
    /// Cached for line types without any text or shape element; MarksOf turns it into null.
    /// </summary>
    private static readonly Mark[] NoMarks = Array.Empty<Mark>();

    /// <summary>一个 LTYPE 文字 / 形元素的视觉:展开时笔尖路过该元素位置,把它写进记号输出。
    /// Scale 是元素倍率。</summary>
    public sealed class Mark
    {
        public Prim Tpl;        // Text 模板
        public ShxGlyph Shape;  // SHX 形状
        public double Rot, Ox, Oy;  // 旋转、锚偏移
        public bool Abs;        // 旋转按图纸系,不随切线
        public bool Upright;    // 文字保持摆正
        /// <summary>
        /// Computed in MakeMark as |Ox|+|Oy| plus a size term; summing absolute coordinates is
        /// never less than the straight-line distance.
        /// </summary>
        public double Reach;    // 相对锚的最大半径
        /// <summary>
        /// Text marks reset this to 1 because their template height already carries the element
        /// scale; shape marks keep the element scale.
        /// </summary>
        public double Scale = 1;
    }

    /// <summary>线型的元素记号表;没有任何文字 / 形元素返回 null。</summary>
    public static Mark[] MarksOf(LineType lt)
    {
        if (lt is null) return null;
        // The array has one slot per segment, null where the segment is a plain dash or gap, so
        // slot k lines up with pattern element k from Of.
        Mark[] r = marks.GetValue(lt, l =>
        {
            var segs = new List<LineType.Segment>(l.Segments);
            Mark[] arr = new Mark[segs.Count];
            bool any = false;
            int i = 0;
            foreach (LineType.Segment seg in segs)
            {
                Mark m = MakeMark(seg);
                arr[i++] = m;
                if (m != null) any = true;
            }
            // If no segment yields a mark, the shared empty array is cached and the caller sees
            // null.
            return any ? arr : NoMarks;
        });
        return r.Length == 0 ? null : r;
    }

    /// <summary>把元素解析成可绘制的 Mark。既不是文字也不是形 → null;字体或形找不到也返回 null。</summary>
    private static Mark MakeMark(LineType.Segment s)
    {
        // Flag bits as used here: 2 text, 4 shape, 1 absolute rotation, 8 upright; text is tested
        // first, so a segment with both bits set is treated as text.
        int flags = (int)s.Flags;
        bool isTxt = (flags & 2) != 0, isShp = (flags & 4) != 0;
        if (!isTxt && !isShp) return null;
        TextStyle st = s.Style;
        // A zero element scale is read as 1, so a mark never collapses to nothing.
        double scale = s.Scale != 0 ? s.Scale : 1;
        var m = new Mark
        {
            Scale = scale, Rot = s.Rotation,
            Ox = s.Offset.X, Oy = s.Offset.Y,
            Abs = (flags & 1) != 0, Upright = (flags & 8) != 0,
        };
        try
        {
            if (isTxt)
            {
                if (string.IsNullOrEmpty(s.Text)) return null;
                // Height is the style height times scale, or just the scale when there is no style
                // or its height is 0; height 2.5 with scale 0.4 gives 1.0.
                double th = st != null && st.Height > 0 ? st.Height * scale : scale;
                var tp = new Prim
                {
                    Kind = PrimKind.Text, Text = DimGen.DisplayText(st, s.Text), Height = th,
                    WidthFactor = st != null && st.Width > 0 ? st.Width : 1,
                };
                if (st != null)
                {
                    tp.Face = DimGen.TextFace(st, out float capK);
                    tp.CapK = capK;
                    tp.Oblique = st.ObliqueAngle;
                    CadScene.ApplyShx(tp, st);
                }
                m.Tpl = tp;
                m.Scale = 1;               // 模板已含 scale
                // Rough text extent: offset plus th times (1.5 + character count); a 3-character
                // label at th = 1 with offset (0.5, -0.2) gives 0.7 + 4.5 = 5.2.
                m.Reach = Math.Abs(m.Ox) + Math.Abs(m.Oy) + th * (1.5 + 1.0 * tp.Text.Length);
            }
            else
            {
                // A shape needs the style's SHX file; no style, no font, no glyph or a glyph
                // without strokes means no mark.
                ShxFont f = st != null ? ShxFont.Find(st.Filename, null) : null;
                if (f == null) return null;
                ShxGlyph g = f.Glyph(s.ShapeNumber);
                if (g == null || g.Strokes.Count == 0) return null;
                m.Shape = g;
                // 形体各点到 (0,0) 的最大距离
                double r = 0;
                // Strokes hold x,y pairs, and |x|+|y| of each point bounds its distance from the
                // origin from above.
                foreach (double[] st2 in g.Strokes)
                    for (int i = 0; i + 1 < st2.Length; i += 2)
                        r = Math.Max(r, Math.Abs(st2[i]) + Math.Abs(st2[i + 1]));
                m.Reach = Math.Abs(m.Ox) + Math.Abs(m.Oy) + r * scale;
            }
        }
        catch { return null; }   // SHX 字体是第三方文件:出错就不画
        return m;
    }

    /// <summary>从线型取模式;实线 / 按层 / 按块 / 无名返回 null。
    /// 模式元素为划长,负数 = 空档,0 = 点。</summary>
    public static double[] Of(LineType lt)
    {
        if (lt is null) return null;
        double[] r = cache.GetValue(lt, l =>
        {
            // An unnamed, continuous, by-layer or by-block type has no dash table of its own and
            // is cached as solid.
            string n = l.Name ?? "";
            if (n.Length == 0 || n.Equals("Continuous", StringComparison.OrdinalIgnoreCase)
                              || n.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                              || n.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                return None;
            var v = new List<double>();
            double sum = 0;
            foreach (LineType.Segment seg in l.Segments)
            {
                v.Add(seg.Length);
                sum += Math.Abs(seg.Length);
            }
            // 全空档 / 全零的退化模式按实线算。
            if (v.Count > 0 && sum > 1e-9 && v.Exists(x => x >= 0))
                return v.ToArray();
            return None;
        });
        return r.Length == 0 ? null : r;   // 按 null 哨兵返回,调用方不用再判长度
    }

    /// <summary>模式乘倍率 k;k 不为正返回 null。</summary>
    public static double[] Scaled(double[] pat, double k)
    {
        // NaN and non-positive factors both fail the !(k > 0) test.
        if (pat is null || !(k > 0)) return null;
        // A factor of exactly 1 returns the input array itself, not a copy.
        if (k == 1) return pat;
        double[] o = new double[pat.Length];
        for (int i = 0; i < o.Length; i++) o[i] = pat[i] * k;
        return o;
    }

    /// <summary>
    /// Period length of a pattern: gaps count by magnitude, so {0.5, -0.25, 0} has length 0.75;
    /// null gives 0.
    /// </summary>
    public static double Length(double[] pat)
    {
        double sum = 0;
        if (pat is not null) foreach (double x in pat) sum += Math.Abs(x);
        return sum;
    }

    /// <summary>把模式沿顶点链展开写进 o(可见段,以 NaN 对分隔),返回笔迹数。
    /// clip 非空时只产出该区间内的笔迹。budget 是笔迹上限,mk 是记号输出。
    /// 超出上限返回 -1(调用方退回实线)。</summary>
    public static int Generate(Prim p, double g, double[] clip,
                               List<double> o, int budget, List<double> mk = null)
    {
        double[] pat = p.Lt;
        double[] pts = p.Pts;
        // At least two points (four coordinates) and a positive global scale g are required;
        // anything else produces no strokes and returns 0.
        if (pat is null || pts is null || pts.Length < 4 || !(g > 0)) return 0;
        int np = pts.Length / 2;
        // A closed chain gets one extra arc-length entry for the edge from the last vertex back to
        // vertex 0, which j % np supplies.
        int sn = np + (p.Closed ? 1 : 0);
        double[] cum = new double[sn];
        for (int j = 1; j < sn; j++)
        {
            int k = j % np;
            cum[j] = cum[j - 1] + Math.Sqrt(
                Sq(pts[2 * k] - pts[2 * (j - 1)]) +
                Sq(pts[2 * k + 1] - pts[2 * (j - 1) + 1]));
        }
        // Marks are written only when a mark list is supplied; otherwise Marks stays null, which
        // switches off every mark pass.
        var w = new Walker { A = pts, Np = np, Cum = cum, O = o, Budget = budget,
                             MK = mk, Marks = mk != null ? p.LtMarks : null };
        double[] unit = new double[pat.Length];
        // The unit pattern is the element lengths times g, and its absolute sum is the period P
        // used by Open and Closed.
        for (int i = 0; i < unit.Length; i++) unit[i] = pat[i] * g;
        double period = Length(unit);
        // Mode 1 treats the whole chain as one loop and takes its phase from vertex index
        // LtAnchor, clamped into range.
        if (p.LtMode == 1)
        {
            double L = cum[sn - 1];
            Closed(w, unit, period, L, cum[Math.Max(0, Math.Min(sn - 1, p.LtAnchor))],
                   Visible(p, cum, 0, sn - 1, clip));
        }
        else
        {
            // 分段铺模式:折点之间每段独立相位
            int[] brk = p.LtBreaks;
            // Without LtBreaks the chain is one interval from 0 to sn-1; otherwise consecutive
            // break indices bound each interval, and pairs that do not increase or that run past
            // the end are skipped.
            int nb = brk != null ? brk.Length : 2;
            for (int b = 0; b + 1 < nb; b++)
            {
                int i0 = brk != null ? brk[b] : 0;
                int i1 = brk != null ? brk[b + 1] : sn - 1;
                if (i1 > i0 && i1 < sn)
                {
                    Open(w, unit, period, cum[i0], cum[i1], Visible(p, cum, i0, i1, clip));
                    // Once the budget is exceeded the walker count is -1, so generation stops and
                    // reports -1.
                    if (w.Count < 0) return -1;
                }
            }
            // Open leaves the last merged stroke pending, so it is flushed here; Closed flushes on
            // its own, and its -1 count on overflow is returned as is.
            w.Flush();
        }
        return w.Count;
    }

    private static double Sq(double v) { return v * v; }

    /// <summary>
    /// Returns visible arc-length ranges as start,end pairs. clip is read as minX, minY, maxX,
    /// maxY, and an edge is kept when its bounding box overlaps it; an edge starting where the last
    /// range ends extends that range.
    /// </summary>
    private static List<double> Visible(Prim p, double[] cum, int i0, int i1, double[] clip)
    {
        var r = new List<double>();
        if (clip == null) { r.Add(cum[i0]); r.Add(cum[i1]); return r; }
        double[] pts = p.Pts;
        int np = pts.Length / 2;
        for (int i = i0; i < i1; i++)
        {
            int a = i % np, b = (i + 1) % np;
            double x0 = pts[2 * a], y0 = pts[2 * a + 1], x1 = pts[2 * b], y1 = pts[2 * b + 1];
            if (Math.Max(x0, x1) < clip[0] || Math.Min(x0, x1) > clip[2]
                || Math.Max(y0, y1) < clip[1] || Math.Min(y0, y1) > clip[3]) continue;
            if (r.Count > 0 && Math.Abs(r[r.Count - 1] - cum[i]) < 1e-12)
                r[r.Count - 1] = cum[i + 1];
            else { r.Add(cum[i]); r.Add(cum[i + 1]); }
        }
        return r;
    }

    /// <summary>模式元素相对原点的累计 X(尺度 sc),供记号的周期平移用。</summary>
    private static double[] Ends(double[] e, double sc)
    {
        double[] o = new double[e.Length];
        double s = 0;
        // Cumulative end offsets: e = {0.5, -0.25, 0} with sc = 1 gives {0.5, 0.75, 0.75}, and the
        // mark for element k sits at its end offset within the period.
        for (int i = 0; i < e.Length; i++) { s += Math.Abs(e[i]) * sc; o[i] = s; }
        return o;
    }

    /// <summary>可见区间内按模式周期铺元素记号(开放链)。</summary>
    private static void MarksOpen(Walker w, double[] e, double P, double S0, long n,
                                  double org, List<double> vis)
    {
        Mark[] m = w.Marks;
        // Marks are laid only on whole periods 0..n-1, so n of 0 gives none.
        if (m is null || n <= 0) return;
        double[] eo = Ends(e, 1);
        for (int q = 0; q + 1 < vis.Count && w.Count >= 0; q += 2)
        {
            double a = vis[q] - S0, b = vis[q + 1] - S0;
            // Period range for this piece relative to org, widened by one period below and clamped
            // to 0..n-1, so a mark whose element end lands inside the piece is not missed.
            long lo = Math.Max(0, (long)Math.Floor((a - org) / P) - 1);
            long hi = Math.Min(n - 1, (long)Math.Ceiling((b - org) / P));
            for (long j = lo; j <= hi && w.Count >= 0; j++)
                for (int k = 0; k < e.Length && k < m.Length; k++)
                {
                    if (m[k] is null) continue;      // 划 / 空档:不钉记号
                    double s = org + j * P + eo[k];
                    if (s < a - 1e-9 || s > b + 1e-9) continue;
                    w.AddMark(S0 + s, k);
                }
        }
    }

    /// <summary>
    /// Lays the pattern on one open interval S0..S1 with n = floor(L/P) whole periods, capped at 50
    /// million, and splits the leftover g = (L - n*P)/2 between the two ends. Visible pieces are
    /// handled in local coordinates a..v, and every emitted position is shifted back by S0.
    /// </summary>
    private static void Open(Walker w, double[] e, double P,
                             double S0, double S1, List<double> vis)
    {
        double L = S1 - S0;
        if (L <= 1e-12 || vis.Count == 0) return;
        double b = e[0];
        long n = (long)Math.Floor(L / P + 1e-9);
        if (n > 50_000_000) n = 50_000_000;
        for (int q = 0; q + 1 < vis.Count; q += 2)
        {
            double a = Math.Max(vis[q], S0) - S0;
            double v = Math.Min(vis[q + 1], S1) - S0;
            if (v < a) continue;
            if (n == 0)
            {
                // 比一个周期还短:首元是划则画实,是点则只画两端点
                if (b > 0)
                { w.On(S0 + a, S0 + v); continue; }
                if (b == 0) { if (a <= 0) w.On(S0, S0); if (v >= L) w.On(S1, S1); continue; }
                // A gap-first pattern on a too-short interval is drawn solid as well.
                w.On(S0 + a, S0 + v);
                continue;
            }
            double g = (L - n * P) / 2.0;
            if (b < 0)
            {
                // 首元是空档的模式:余量两边均分后按周期铺
                double c = g + 1.5 * b;
                // Example {-1, 2}, P = 3, L = 10: n = 3, g = 0.5, c = -1, so the first dash starts
                // at 0 and the dashes cover 0-2, 3-5 and 6-8; nothing is drawn past z = 8.
                double z = c + n * P, lf = Math.Max(a, Math.Max(0, c + System.Math.Abs(b))), hz = Math.Min(v, z);
                long k = (long)Math.Floor((lf - c) / P);
                while (hz > lf && w.Count >= 0)
                {
                    double h = c + k * P;
                    if (h > hz + 1e-12) break;
                    for (int j = 0; j < e.Length; j++)
                    {
                        double te = h + System.Math.Abs(e[j]);
                        if (e[j] > 0) { double alo = Math.Max(h, lf), ahi = Math.Min(te, hz); if (ahi > alo) w.On(S0 + alo, S0 + ahi); }
                        else if (e[j] == 0 && h >= lf && h <= hz) w.On(S0 + h, S0 + h);
                        h = te;
                        if (h > hz + 1e-12) break;
                    }
                    k++;
                }
                continue;
            }
            // Dash-first: the leftover plus half the first dash forms a solid run at each end.
            // With {2, -1}, P = 3, L = 10: n = 3, left = 1.5, right = 8.5, and the periods start
            // at -0.5, 2.5, 5.5, 8.5, giving 0-1.5, 2.5-4.5, 5.5-7.5 and 8.5-10.
            double left = b == 0 ? g : b / 2.0 + g;
            double right = L - left;
            if (b > 0) { if (a < left) w.On(S0 + a, S0 + Math.Min(left, v)); }
            else if (b == 0 && a <= 0) w.On(S0, S0);
            double j0 = left - (b > 0 ? b : 0);
            double lo = Math.Max(a, left), hi = Math.Min(v, right);
            if (hi > lo - 1e-12)
            {
                long k = (long)Math.Floor((lo - j0) / P);
                while (w.Count >= 0)
                {
                    double start = j0 + k * P;
                    if (start > hi + 1e-12) break;
                    double pos = start;
                    for (int j = 0; j < e.Length; j++)
                    {
                        double t = pos + Math.Abs(e[j]);
                        if (e[j] > 0)
                        {
                            double alo = Math.Max(pos, lo), ahi = Math.Min(t, hi);
                            if (ahi > alo) w.On(S0 + alo, S0 + ahi);
                        }
                        else if (e[j] == 0 && pos >= lo - 1e-12 && pos <= hi + 1e-12 && pos > left + 1e-9 && pos < right - 1e-9)
                            w.On(S0 + pos, S0 + pos);
                        pos = t;
                        if (pos > hi + 1e-12) break;
                    }
                    k++;
                }
            }
            if (b > 0) { if (v > right) w.On(Math.Max(right, a) + S0, S0 + v); }
            else if (b == 0 && v >= L) w.On(S1, S1);
        }
        // Marks are laid only for dash-first or dot-first patterns with at least one whole period;
        // C - b equals left - b, the same period origin j0 that the strokes use.
        if (w.Marks != null && n > 0 && b >= 0)
        {
            var vs = new List<double>();
            // Visible bounds are clamped to S0..S1 before MarksOpen subtracts S0.
            foreach (double x in vis)
            { double c0 = Math.Max(S0, Math.Min(S1, x)); vs.Add(c0); }
            double C = (b > 0 ? b / 2 : 0) + (L - n * P) / 2;
            MarksOpen(w, e, P, S0, n, C - b, vs);
        }
    }

    /// <summary>闭合链:周期数取整后把模式等比缩放到正好铺满一圈,相位锚在 anchor。</summary>
    private static void Closed(Walker w, double[] e, double P, double L, double anchor, List<double> vis)
    {
        if (L <= 1e-12 || vis.Count == 0) return;
        double ratio = L / P;
        // A loop shorter than one period is drawn solid.
        if (ratio < 1 - 1e-9)
        {
            for (int q = 0; q + 1 < vis.Count; q += 2) w.On(vis[q], vis[q + 1]);
            w.Flush();
            return;
        }
        // The period count is L/P rounded to the nearest whole number, but at least 2: a ratio of
        // 2.4 gives 2 and 2.6 gives 3. Ps then stretches the pattern so that n periods of C = L/n
        // close exactly.
        long n = Math.Max(2, (long)Math.Ceiling(ratio - 0.5 - 1e-9));
        if (n > 50_000_000) n = 50_000_000;
        double Ps = L / (n * P);   // 模式缩放
        double C = L / n;
        // Start of the period at or before 0 that lines up with the anchor: anchor 5 with C = 2
        // gives gap0 = 5 - 3*2 = -1, so periods start at -1, 1, 3, 5.
        double gap0 = anchor - Math.Ceiling(anchor / C - 1e-12) * C;
        for (int q = 0; q + 1 < vis.Count && w.Count >= 0; q += 2)
        {
            double v0 = vis[q], v1 = vis[q + 1];
            long i = (long)Math.Floor((v0 - gap0) / C);
            while (w.Count >= 0)
            {
                double o = gap0 + i * C;
                if (o > v1 + 1e-12) break;
                for (int j = 0; j < e.Length; j++)
                {
                    double end = o + System.Math.Abs(e[j]) * Ps;
                    if (e[j] > 0)
                    { double a = Math.Max(o, v0), b = Math.Min(end, v1); if (b > a) w.On(a, b); }
                    else if (e[j] == 0 && o >= v0 - 1e-12 && o <= v1 + 1e-12 && o < L - 1e-9)
                        w.On(o, o);
                    o = end;
                    if (o > v1 + 1e-12) break;
                }
                i++;
            }
        }
        w.Flush();
        // 记号:在可见区间内按缩放后的周期铺元素记号
        Mark[] m = w.Marks;
        if (m == null) return;
        // Mark offsets use the stretched pattern so they match the strokes.
        double[] eo = Ends(e, Ps);
        for (int q = 0; q + 1 < vis.Count && w.Count >= 0; q += 2)
            for (int t = 0; t < 2; t++)     // 第二遍处理绕过起点后的那一圈
            {
                double a = vis[q] - t * L, b = vis[q + 1] - t * L;
                long lo = Math.Max(0, (long)Math.Floor((a - gap0) / C) - 1);
                long hi = Math.Min(n - 1, (long)Math.Ceiling((b - gap0) / C));
                for (long j = lo; j <= hi && w.Count >= 0; j++)
                    for (int k = 0; k < e.Length && k < m.Length; k++)
                    {
                        if (m[k] is null) continue;
                        double s = gap0 + j * C + eo[k];
                        if (s < a - 1e-9 || s > b + 1e-9) continue;
                        // The first pass keeps marks at positive arc length. The second shifts the
                        // window back by L and keeps only positions at or below 0, which wrap to
                        // the end, so no position is taken twice.
                        if (t == 0 ? s <= 0 : s > 0) continue;
                        w.AddMark(s + t * L, k);
                    }
            }
    }

    /// <summary>沿弧长写出笔迹:相邻相接的段合并,超出预算时 Count 置 -1。</summary>
    private sealed class Walker
    {
        /// <summary>
        /// A holds vertex x,y pairs and Cum their arc lengths; Np wraps vertex indices on closed
        /// chains.
        /// </summary>
        public double[] A;
        public double[] Cum;
        public int Np;
        public List<double> O;
        /// <summary>
        /// Counts strokes and marks together and becomes -1 once Budget is passed, after which On,
        /// Flush and AddMark do nothing.
        /// </summary>
        public int Count;
        public int Budget;
        public List<double> MK;
        public Mark[] Marks;
        /// <summary>
        /// One stroke is held back so that the next touching piece can extend it.
        /// </summary>
        private bool pend;
        private double pa;
        private double pb;

        public void On(double s0, double s1)
        {
            if (Count < 0) return;
            // A piece starting within 1e-9 of the pending end extends it. A zero-length dot cannot
            // extend a pending stroke, though a piece starting at a pending dot extends the dot.
            if (pend && s0 <= pb + 1e-9 && s1 > s0)
            {
                if (s1 > pb) pb = s1;
                return;
            }
            Flush();
            pend = true;
            pa = s0;
            pb = s1;
        }

        public void Flush()
        {
            if (!pend || Count < 0) return;
            pend = false;
            // Count is raised before emitting, so the stroke that would exceed Budget is dropped.
            if (++Count > Budget) { Count = -1; return; }
            Emit(pa, pb);
        }

        private void Emit(double s0, double s1)
        {
            double[] cum = Cum;
            int n = cum.Length;
            // Writes the start point, each vertex strictly inside the range, the end point and
            // then a NaN pair; a stroke spanning three edges gives four points.
            int i = Seg(s0);
            Pt(i, s0);
            while (i + 1 < n && cum[i + 1] < s1 - 1e-12)
            {
                i++;
                int k = i % Np;
                O.Add(A[2 * k]);
                O.Add(A[2 * k + 1]);
            }
            Pt(Seg(s1), s1);
            O.Add(double.NaN);
            O.Add(double.NaN);
        }

        /// <summary>弧长 s 所在的链段序号(二分)。</summary>
        private int Seg(double s)
        {
            double[] cum = Cum;
            // Finds the largest edge index whose start is at or below s, limited to 0..n-2 so the
            // edge always has an end; s below 0 gives edge 0 and s past the end gives the last
            // edge.
            int lo = 0, hi = cum.Length - 2;
            if (hi < 0) return 0;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (cum[mid] <= s) lo = mid;
                else hi = mid - 1;
            }
            return lo;
        }

        private void Pt(int j, double s)
        {
            double[] cum = Cum;
            int a = j % Np, b = (j + 1) % Np;
            double len = cum[j + 1] - cum[j];
            // A zero-length edge yields its start point, and t is clamped so positions slightly
            // off the edge stay on it.
            double t = len > 1e-15 ? (s - cum[j]) / len : 0;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            O.Add(A[2 * a] + (A[2 * b] - A[2 * a]) * t);
            O.Add(A[2 * a + 1] + (A[2 * b + 1] - A[2 * a + 1]) * t);
        }

        /// <summary>在弧长 s 处写一个记号:位置、切线角、元素序号。</summary>
        public void AddMark(double s, int idx)
        {
            if (Count < 0) return;
            // Each mark uses one unit of the same budget as the strokes.
            if (++Count > Budget) { Count = -1; return; }
            double[] cum = Cum;
            int n = cum.Length;
            int i = Seg(s);
            int d = i;
            // 切线取非零长的链段:先向后找,找不到再向前找
            while (d + 1 < n - 1 && cum[d + 1] - cum[d] <= 1e-12) d++;
            if (cum[d + 1] - cum[d] <= 1e-12)
            {
                d = i;
                while (d > 0 && cum[d + 1] - cum[d] <= 1e-12) d--;
            }
            // The position comes from edge i and the direction from edge d, so a mark on a
            // zero-length edge still gets a usable angle.
            int e = i % Np, f = (i + 1) % Np, g0 = d % Np, g1 = (d + 1) % Np;
            double len = cum[i + 1] - cum[i];
            double t = len > 1e-15 ? (s - cum[i]) / len : 0;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            MK.Add(A[2 * e] + (A[2 * f] - A[2 * e]) * t);
            MK.Add(A[2 * e + 1] + (A[2 * f + 1] - A[2 * e + 1]) * t);
            MK.Add(Math.Atan2(A[2 * g1 + 1] - A[2 * g0 + 1], A[2 * g1] - A[2 * g0]));
            // Each mark adds four values: x, y, the tangent angle in radians and the element index
            // that selects its Mark.
            MK.Add(idx);
        }
    }
}
