/*
 * Draws geometric tolerance frames into the scene, and builds large model spaces in two passes so
 * that entities inside a view window appear first. Tol gets its height, style and colours from
 * TolVars. It splits the text into rows and cells and measures each cell with TolParse. It then
 * lays out the frame, rules and text through Scene. If the gdt font can't be found, GdtShapes,
 * GdtGlyph and Circ supply stroked substitutes, which GdtDraw maps and draws. FromWindow boxes
 * entities in parallel, builds the hits with cullWin, cullBoxB and cullBoxE set (CullHits reads
 * them), and clears them afterwards; FinishRest later builds the rest and restores draw order.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dalmerix.Studio;

partial class CadScene {
    /// <summary>
    /// Looks up the gdt font once and caches the result in gdtMissing; ResetGdt clears the cache so
    /// the next read looks it up again.
    /// </summary>
    static bool GdtMissing => (gdtMissing ??= DimGen.ShxOf(GdtStyle) == null);
    internal static void ResetGdt() => gdtMissing = null;

    /// <summary>Chiều cao chữ, kiểu chữ và màu khung/chữ của dung sai: từ DimStyle (mặc định
    /// "Standard") rồi ghi đè theo mã DXF 40/140/340/176/178.</summary>
    static void TolVars(Tolerance t, CadDocument doc, out double h, out TextStyle tst,
                        out Color clrd, out Color clrt) {
        // With no style on the entity, the document's "Standard" dimension style is used; with
        // neither, fixed defaults apply (scale 1, text height 2.5, ByBlock colours).
        var ds = t.Style;
        if (ds == null && doc != null)
            doc.DimensionStyles.TryGetValue("Standard", out ds);
        double scale = ds != null ? ds.ScaleFactor : 1;
        double txh = ds != null ? ds.TextHeight : 2.5;
        tst = ds?.Style;
        clrd = ds != null ? ds.DimensionLineColor : Color.ByBlock;
        clrt = ds != null ? ds.TextColor : Color.ByBlock;
        // Override values arrive as boxed numbers; double, short and int are converted, and any
        // other type reads as 0.
        foreach (var kv in DimGen.Overrides(t)) {
            object o = kv.Value;
            double v = o switch { double d => d, short s => s, int i => i, _ => 0 };
            switch (kv.Key) {
            case 40: scale = v; break;
            case 140: txh = v; break;
            // A 340 override replaces the style only when its value really is a TextStyle.
            case 340: tst = o as TextStyle ?? tst; break;
            case 176: clrd = new Color((short)v); break;
            case 178: clrt = new Color((short)v); break;
            }
        }
        // The negated test also catches NaN, so a zero, negative or NaN scale becomes 1.
        if (!(scale > 0))
            scale = 1;
        if (tst == null && doc != null)
            doc.TextStyles.TryGetValue("Standard", out tst);
        // A text style with a fixed height wins over the dimension text height; otherwise, for
        // example, text height 2.5 with scale 4 gives h = 10.
        h = tst != null && tst.Height > 0 ? tst.Height : txh * scale;
    }

    /// <summary>Tách một ô thành các đoạn chữ thường / chữ font gdt (theo <c>\F…;</c> và ngoặc
    /// nhóm), bỏ mã định dạng, rồi đo ink và advance của từng đoạn.</summary>
    static TolField TolParse(string raw, TextStyle tst, double h) {
        var f = new TolField { Raw = raw };
        var sb = new StringBuilder();
        // Each '{' pushes the current gdt flag and each '}' pops it back, so a font switch ends
        // with its group; an unmatched '}' resets the flag to false.
        var stack = new Stack<bool>();
        bool gdt = false;
        // Called before every font or group change, so each run has one font throughout.
        void Flush() {
            if (sb.Length > 0) {
                f.Runs.Add(new TolRun { Gdt = gdt, S = sb.ToString() });
                sb.Clear();
            }
        }
        for (int i = 0; i < raw.Length; i++) {
            char ch = raw[i];
            if (ch == '{') {
                Flush();
                stack.Push(gdt);
            } else if (ch == '}') {
                Flush();
                gdt = stack.Count > 0 && stack.Pop();
            } else {
                // A backslash as the very last character has no code after it and is kept as
                // literal text.
                if (ch == '\\' && i + 1 < raw.Length) {
                    char nx = raw[i + 1];
                    if (nx is '\\' or '{' or '}') {
                        sb.Append(nx);
                        i++;
                        continue;
                    }
                    // These codes take an argument that runs to the next ';'; without one, the
                    // rest of the string is swallowed.
                    if ("FfACcHQTWpS".IndexOf(nx) >= 0) {
                        int semi = raw.IndexOf(';', i);
                        if (semi < 0)
                            semi = raw.Length - 1;
                        if (nx == 'F' || nx == 'f') {
                            Flush();
                            // The font name is cut at '|', and its directory and extension are
                            // dropped, so "\Fgdt.shx|c0;" switches to gdt.
                            string font = raw.Substring(i + 2, Math.Max(0, semi - i - 2));
                            int bar = font.IndexOf('|');
                            if (bar >= 0)
                                font = font.Substring(0, bar);
                            font = Path.GetFileNameWithoutExtension(font.Trim());
                            gdt = font.Equals("gdt", StringComparison.OrdinalIgnoreCase);
                        }
                        i = semi;
                        continue;
                    }
                    // These codes have no argument: the code letter is skipped, and the rest of
                    // the text stays in the same run.
                    if ("LlOoKkP".IndexOf(nx) >= 0) {
                        i++;
                        continue;
                    }
                }
                sb.Append(ch);
            }
        }
        Flush();
        // Runs are placed one after another by advance; InkL and InkR start inverted, so a field
        // with no ink keeps MaxValue and MinValue.
        double x = 0;
        f.InkL = double.MaxValue;
        f.InkR = double.MinValue;
        foreach (var run in f.Runs) {
            run.X = x;
            // Substitute shapes are measured in text-height units and scaled here by h.
            if (run.Gdt && GdtMissing) {
                var sh = GdtShapes(run.S);
                run.L = sh.L * h;
                run.R = sh.R * h;
                run.Adv = sh.Adv * h;
                run.Ink = sh.R > sh.L;
            } else {
                var rst = run.Gdt ? GdtStyle : tst;
                // The converted display string is stored back so that drawing uses exactly the
                // text that was measured.
                string s = run.Gdt ? run.S : DimGen.DisplayText(rst, run.S);
                run.S = s;
                DimGen.TextInk(s, rst, h, out double l, out double r, out _, out _, out double adv);
                run.L = l;
                run.R = r;
                run.Adv = adv;
                // Whitespace-only runs still advance x but don't widen the ink extent.
                run.Ink = s.Trim().Length > 0 && r > l;
            }
            if (run.Ink) {
                f.InkL = Math.Min(f.InkL, x + run.L);
                f.InkR = Math.Max(f.InkR, x + run.R);
            }
            x += run.Adv;
        }
        return f;
    }

    /// <summary>Dung sai hình học (khung ô) — ký hiệu GD&T vẽ bằng font gdt hoặc nét thay thế.
    /// Toạ độ đi qua phép biến đổi `m`.</summary>
    void Tol(Tolerance t, Xf m, SKColor col, string ly) {
        var sc = Scene;
        TolVars(t, Doc, out double h, out TextStyle tst, out Color clrd, out Color clrt);
        // The negated test also rejects a NaN height; empty text draws nothing.
        if (!(h > 0) || string.IsNullOrEmpty(t.Text))
            return;
        // ByBlock takes the caller's colour; ByLayer takes the entity's layer colour, or the
        // caller's colour when there is no layer.
        SKColor Loc(Color c) => c.IsByBlock ? col : c.IsByLayer ? (t.Layer is Layer lay ? Rgb(lay.Color) : col) : Rgb(c);
        SKColor colL = Loc(clrd), colT = Loc(clrt);

        // Gốc, trục theo hướng Direction, trục ⟂ (đối xứng phải Z);
        // `P(u, v)` → toạ độ bản vẽ.
        var dir = t.Direction;
        double dn = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        // A zero-length direction falls back to the X axis.
        double ux = dn > 1e-12 ? dir.X / dn : 1, uy = dn > 1e-12 ? dir.Y / dn : 0;
        double nz = t.Normal.Z < 0 ? -1 : 1;
        // v is u turned a quarter turn anticlockwise, or clockwise when the normal points down, so
        // a mirrored frame stacks its rows the other way.
        double vx = -nz * uy, vy = nz * ux;
        double ox = t.InsertionPoint.X, oy = t.InsertionPoint.Y;
        double[] P(double u, double v) {
            m.Map(ox + u * ux + v * vx, oy + u * uy + v * vy, out double x, out double y);
            return [x, y];
        }
        // góc xoay và tỉ lệ của chữ sau phép biến đổi
        m.Map(ox, oy, out double ax, out double ay);
        m.Map(ox + ux, oy + uy, out double bx, out double by);
        // The text angle is taken from where the mapped u axis points, and k from the square root
        // of the absolute determinant, as a uniform scale for text height.
        double rotDeg = Math.Atan2(by - ay, bx - ax) * 180 / Math.PI;
        double k = Math.Sqrt(Math.Abs(m.Det));
        double wf = tst is { Width: > 0 } ? tst.Width : 1;

        void Rect(List<double[]> pts, bool closed) {
            var fl = new List<double>();
            foreach (var pt in pts) { fl.Add(pt[0]); fl.Add(pt[1]); }
            sc.Poly(fl, closed, colL, 0, false, ly);
        }
        void HRule(double u0, double v0, double u1, double v1) {
            double[] pa = P(u0, v0), pb = P(u1, v1);
            sc.Line(pa[0], pa[1], pb[0], pb[1], colL, 0, false, ly);
        }

        var rows = new List<List<TolField>>();
        foreach (var line in t.Text.Replace("\r", "").Split('\n')) {
            var fields = new List<TolField>();
            // Cells are separated by "%%v" in any case; empty cells are dropped, but an empty row
            // is kept as an empty list.
            foreach (string r in Regex.Split(line, "%%v", RegexOptions.IgnoreCase)) {
                var f = TolParse(r, tst, h);
                if (!f.Empty)
                    fields.Add(f);
            }
            rows.Add(fields);
        }
        // Trailing empty rows are ignored; if no row has a cell, nothing is drawn.
        int last = rows.FindLastIndex(r => r.Count > 0);
        if (last < 0)
            return;

        // Mỗi ô rộng = bề rộng ink + h, nội dung căn giữa ô. Hai dòng đầu có ô đầu giống nhau
        // ⇒ ô đó chiếm cả 2 dòng.
        bool gap = rows.Count > 1 && rows[0].Count > 0 && rows[1].Count > 0
            && rows[0][0].Raw == rows[1][0].Raw;
        // pw is the width of the shared first cell, which the second row skips.
        double pw = gap ? rows[0][0].InkR - rows[0][0].InkL + h : 0;

        void Cell(TolField f, double u0, double baseV) {
            // Shifts the field so that its ink starts h/2 inside the cell's left edge; the
            // baseline sits h/2 below the row's centre line.
            double li = u0 + h / 2 - f.InkL;
            double v0 = baseV - h / 2;
            foreach (var run in f.Runs)
                if (run.Ink) {
                    // Without the gdt font, gdt runs are drawn as strokes, not text.
                    if (run.Gdt && GdtMissing) {
                        GdtDraw(run.S, li + run.X, v0, h, P, colT, ly);
                        continue;
                    }
                    var rst = run.Gdt ? GdtStyle : tst;
                    double[] rp = P(li + run.X, v0);
                    // Text is anchored at left and bottom with height h·k; gdt runs ignore the
                    // style's width factor.
                    var pr = sc.Text(run.S, rp[0], rp[1], h * k, rotDeg,
                        'l', 'b', colT, run.Gdt ? 1 : wf, ly);
                    if (pr != null) {
                        if (!run.Gdt) {
                            // Only non-gdt runs get the style's face and cap factor; ApplyShx runs
                            // for both kinds.
                            pr.Face = DimGen.TextFace(rst, out float kcap);
                            pr.CapK = kcap;
                        }
                        ApplyShx(pr, rst);
                    }
                }
        }
        for (int ri = 0; ri <= last; ri++) {
            // Rows are 2h apart. Row ri spans r2 to r1 around centre r0; for example, row 1 spans
            // -3h to -h, and its baseline is at -2.5h.
            double r0 = -2 * h * ri, r1 = r0 + h, r2 = r0 - h;
            var fields = rows[ri];
            // An empty row inside the used range is marked only by a rule h long along its top
            // edge.
            if (fields.Count == 0) {
                HRule(0, r1, h, r1);
                continue;
            }
            double vx2 = 0;
            int start = 0;
            // The second row starts at pw and skips its first cell, which the first row already
            // drew across both rows.
            if (gap && ri == 1) {                     // hàng "value/datum" ngắn hơn → nối thẳng
                vx2 = pw;
                start = 1;
            }
            var cols = new List<double>();
            for (int i = start; i < fields.Count; i++) {
                var f = fields[i];
                double w = f.InkR - f.InkL + h;
                // The shared cell's baseline is one row lower, which centres it over both rows:
                // the baseline is at -1.5h, and the combined band runs from -3h to h.
                if (gap && ri == 0 && i == 0)
                    Cell(f, 0, r0 - h);              // feature symbol chiếm 2 dòng, neo đáy
                else
                    Cell(f, vx2, r0);
                vx2 += w;
                cols.Add(vx2);
            }
            double fw = vx2;
            // The first row's outline is open. It runs down the shared cell's right side at pw
            // into the second row, and leaves the rest of the bottom edge to the second row's
            // outline.
            if (gap && ri == 0)                       // hàng feature symbol
                Rect([P(0, r2), P(0, r1), P(fw, r1), P(fw, r2), P(pw, r2),
                      P(pw, r2 - 2 * h)], false);
            else if (gap && ri == 1)
                Rect([P(pw, r1), P(fw, r1), P(fw, r2), P(0, r2), P(0, r1)], false);
            else
                Rect([P(0, r2), P(0, r1), P(fw, r1), P(fw, r2)], true);
            // A separator is drawn at each cell boundary except the last, which is the outer edge.
            for (int i = 0; i < cols.Count - 1; i++)
                HRule(cols[i], r2, cols[i], r1);
        }
        // Adds a node snap point at the mapped insertion point.
        S(ax, ay, SnapKind.Node);
    }

    /// <summary>Toạ độ nét của từng ký hiệu GD&T theo đơn vị cao chữ (cao = 1).</summary>
    public sealed class GdtSh {
        /// <summary>
        /// Each stroke is a flat x,y,x,y… array, drawn as one open polyline.
        /// </summary>
        public List<double[]> Strokes = new();
        /// <summary>Khối hình học: phạm vi ink của MỌI nét, advance.</summary>
        public double L, R, Adv;
    }

    /// <summary>Ghép nét thay thế của chuỗi ký hiệu GD&T theo thứ tự: cách nhau 0.15, ký tự
    /// không có nét chiếm 0.6.</summary>
    static GdtSh GdtShapes(string s) {
        var g = new GdtSh();
        double adv = 0;
        foreach (char ch in s) {
            // Glyphs are looked up in lower case, so upper and lower case draw the same symbol.
            var pts = GdtGlyph(char.ToLowerInvariant(ch));
            double gMin = double.MaxValue, gMax = double.MinValue;
            foreach (var st in pts)
                for (int i = 0; i < st.Length; i += 2) {
                    gMin = Math.Min(gMin, st[i]);
                    gMax = Math.Max(gMax, st[i]);
                }
            // A character with no strokes leaves gMin and gMax inverted and takes up a blank width
            // of 0.6.
            if (gMax < gMin)
                adv += 0.6;
            else {
                foreach (var st in pts) {
                    // Each stroke is shifted on a copy so that the glyph's leftmost point lands at
                    // the current advance.
                    var q = (double[])st.Clone();
                    for (int i = 0; i < q.Length; i += 2)
                        q[i] += adv - gMin;
                    g.Strokes.Add(q);
                }
                adv += gMax - gMin + 0.15;
            }
        }
        g.L = 0;
        // R drops the gap after the last glyph: widths 1.5 and 1 give Adv 2.8 and R 2.65. Only x
        // extents count, and L is always 0.
        g.R = Math.Max(0, adv - 0.15);
        g.Adv = adv;
        return g;
    }

    void GdtDraw(string s, double u0, double v0, double h, Func<double, double, double[]> P,
                 SKColor col, string ly) {
        // Strokes are scaled by h, offset to (u0, v0) in frame axes, and mapped to drawing
        // coordinates through P.
        foreach (double[] pts in GdtShapes(s).Strokes) {
            var fl = new List<double>();
            for (int i = 0; i < pts.Length; i += 2) {
                double[] q = P(u0 + pts[i] * h, v0 + pts[i + 1] * h);
                fl.Add(q[0]);
                fl.Add(q[1]);
            }
            Scene.Poly(fl, false, col, 0, false, ly);
        }
    }
    /// <summary>Cung/đường tròn thành polyline (ít nhất 8 đoạn, 48 đoạn mỗi vòng).</summary>
    static double[] Circ(double cx, double cy, double r, double a0 = 0,
                         double a1 = Math.PI * 2) {
        // The segment count follows the sweep at 48 per full turn, with at least 8: a half circle
        // gives 24 segments, or 25 points.
        int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(a1 - a0) / (Math.PI * 2) * 48));
        var p = new double[2 * (n + 1)];
        for (int i = 0; i <= n; i++) {
            double t = a0 + (a1 - a0) * i / n;
            p[2 * i] = cx + r * Math.Cos(t);
            p[2 * i + 1] = cy + r * Math.Sin(t);
        }
        return p;
    }
    /// <summary>Nét thay thế của ký hiệu GD&T khi thiếu font gdt — cao 1, neo (0,0).</summary>
    static List<double[]> GdtGlyph(char c) {
        // An unlisted character returns an empty list, which GdtShapes turns into a 0.6 blank.
        var pl = new List<double[]>();
        void L(double[] p) => pl.Add(p);
        switch (c) {
        case 'a':
            L(new double[] { 0, 0, 1.5, 0 });
            L(new double[] { 0, 0, 1.3, .75 });                           // bên nghiêng
            break;
        case 'b':
            L(new double[] { 0, 0, 1.5, 0 });
            L(new double[] { .75, 0, .75, 1 });
            break;
        case 'c':
            L(new double[] { 0, 0, 1.507, 0, 2.083, 1, 0.576, 1, 0, 0 });
            break;
        case 'd':
            L(Circ(1, 0, 1, 0, Math.PI));
            L(new double[] { 0, 0, 2, 0 });
            break;
        case 'e':
            L(Circ(.5, .5, .5));
            break;
        case 'f':
            L(new double[] { 0, 0, .75, 1 });
            L(new double[] { .75, 0, 1.5, 1 });
            break;
        case 'g':
            L(Circ(1, .5, .5));
            L(new double[] { 0, 0, .75, 1 });
            L(new double[] { 1.25, 0, 2, 1 });
            break;
        case 'h':
            L(new double[] { 0, 0, 1.52, 1 });
            L(new double[] { 1.05, .95, 1.52, 1, 1.3, .58 });
            break;
        case 'i':
            L(new double[] { .25, .2, 1.25, .2 });
            L(new double[] { 0, .5, 1.5, .5 });
            L(new double[] { .25, .8, 1.25, .8 });
            break;
        case 'j':
            L(Circ(.754, .5, .5));
            L(new double[] { 0, .5, 1.507, .5 });
            L(new double[] { .754, -.254, .754, 1.254 });
            break;
        case 'k':
            L(Circ(1, 0, 1, 0, Math.PI));
            break;
        case 'l':
            L(Circ(.754, .5, .754));
            L(new double[] { .55, .9, .55, .1, 1, .1 });
            break;
        case 'm':
            L(Circ(.754, .5, .754));
            L(new double[] { .44, .1, .44, .9, .744, .1, 1.05, .9, 1.05, .1 });
            break;
        case 'n':
            L(Circ(.5, .5, .5));
            L(new double[] { .068, -.267, .931, 1.24 });
            break;
        case 'p':
            L(Circ(.754, .5, .754));
            L(new double[] { .5, .1, .5, .9, .85, .9, .98, .8, .98, .6, .85, .5, .5, .5 });
            break;
        case 'r':
            L(Circ(.754, .5, .5));
            L(Circ(.754, .5, .754));
            break;
        case 's':
            L(Circ(.754, .5, .754));
            L(new double[] { 1, .8, .85, .9, .62, .9, .5, .78, .55, .6, .95, .42, 1, .22,
                             .88, .1, .62, .1, .5, .2 });
            break;
        case 't':
            L(new double[] { 0, 0, 1.52, 1 });
            L(new double[] { .88, 0, 2.4, 1 });
            L(new double[] { 1.05, .95, 1.52, 1, 1.3, .58 });
            L(new double[] { 1.93, .95, 2.4, 1, 2.18, .58 });
            L(new double[] { 0, 0, .88, 0 });                              // đáy
            break;
        case 'u':
            L(new double[] { 0, .5, 2, .5 });
            break;
        }
        return pl;
    }
    #region Culling khi nạp

    bool CullHits(Entity be, Xf bm) {
        // Without an entity box cache, no culling is active and every entity is built.
        if (cullBoxE == null)
            return true;
        // Each entity's box is computed once and cached. The block memo is cleared for each
        // computation; a null result or an exception records Unknown.
        if (!cullBoxE.TryGetValue(be, out double[] eb)) {
            var memo = cullMemo ??= new(ReferenceEqualityComparer.Instance);
            memo.Clear();
            try { eb = QuickBox(be, memo, 0, cullBoxB) ?? Unknown; }
            catch { eb = Unknown; }
            cullBoxE[be] = eb;
        }
        // A box that is not exactly four numbers counts as a hit, so doubtful entities are still
        // built.
        if (eb.Length != 4)
            return true;
        // Maps all four corners through the block transform and takes their bounds, so rotated
        // inserts are tested against the window correctly.
        double xl = double.MaxValue, yl = double.MaxValue, xr = double.MinValue, yr = double.MinValue;
        for (int i = 0; i < 4; i++) {
            bm.Map(i < 2 ? eb[0] : eb[2], (i & 1) == 0 ? eb[1] : eb[3], out double px, out double py);
            if (px < xl) xl = px;
            if (px > xr) xr = px;
            if (py < yl) yl = py;
            if (py > yr) yr = py;
        }
        // A NaN bound can't be tested and is treated as a hit.
        if (double.IsNaN(xl) || double.IsNaN(yl))
            return true;
        double[] w = cullWin;
        // Inclusive overlap test against the window, stored as minX, minY, maxX, maxY.
        return xr >= w[0] && xl <= w[2] && yr >= w[1] && yl <= w[3];
    }

    public static CadScene FromWindow(CadDocument doc, string title, double[] win,
                                      out Pending pending) {
        pending = null;
        var src = DrawOrder(doc.ModelSpace);
        var ents = src as IList<Entity>??src.ToList();
        // Builds in one pass when there is no window, when parallel building is off, or when the
        // entity count is below TwoPhaseMin.
        if (win == null || !Parallel || ents.Count < TwoPhaseMin)
            return From(doc, title);
        // cửa sổ phủ từ nửa extents trở lên — lọc chẳng giảm mấy ⇒ đường dựng 1-pha cũ
        double ax = doc.Header.ModelSpaceExtMin.X, ay = doc.Header.ModelSpaceExtMin.Y,
               bx = doc.Header.ModelSpaceExtMax.X, by = doc.Header.ModelSpaceExtMax.Y;
        // When the window covers at least half of valid extents, filtering saves little: a 100×100
        // extent with an 80×70 window (5600 ≥ 5000) builds in one pass.
        if (ax < bx && ay < by
            && (win[2]-win[0]) * (win[3]-win[1]) >= 0.5 * (bx-ax) * (by-ay))
            return From(doc, title);
        var sw = Stopwatch.StartNew();
        // Shared: nhiều thread memo cùng 1 block; GetOrAdd có thể chạy double-compute
        // (~µs/box) — không đáng lock.
        var shared = new ConcurrentDictionary<BlockRecord, double[]>(ReferenceEqualityComparer.Instance);
        bool[] hit = new bool[ents.Count];
        // Uses one to four workers, one fewer than the processor count.
        int nw = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1));
        // Splits the work into about eight batches per worker: 10,000 entities with 3 workers
        // gives batches of 417.
        int per = (ents.Count + nw*8-1) / (nw*8);
        int nextP = -1;
        var tasks = new Task[nw];
        for (int w = 0; w < nw; w++)
            tasks[w] = Task.Factory.StartNew(() => {
                var memo = new Dictionary<BlockRecord, double[]>(ReferenceEqualityComparer.Instance);
                int b;
                // Workers claim batches by incrementing nextP from -1, so the first batch is 0; a
                // worker stops once its batch would start past the end.
                while ((b = Interlocked.Increment(ref nextP)) * per < ents.Count)
                    for (int i = b * per, e = Math.Min(ents.Count, i + per); i < e; i++) {
                        double[] box = null;
                        try { box = QuickBox(ents[i], memo, 0, shared); } catch { }
                        // An entity whose box can't be computed counts as a hit, so it is built in
                        // the first pass.
                        hit[i] = box == null || (box[2] >= win[0] && box[0] <= win[2]
                                                 && box[3] >= win[1] && box[1] <= win[3]);
                    }
            }, TaskCreationOptions.LongRunning);
        Task.WaitAll(tasks);
        var part = new List<Entity>();
        var rest = new List<Entity>();
        // Both lists keep draw order, so each pass builds in order.
        for (int i = 0; i < ents.Count; i++)
            (hit[i] ? part : rest).Add(ents[i]);
        double boxMs = sw.Elapsed.TotalMilliseconds;
        var s = new CadScene { Doc = doc, Space = doc.ModelSpace };
        s.Scene.Title = title??"";
        s.Scene.LtScale = LtScaleOf(doc);
        s.Scene.ModelDoc = doc;
        // Cull state exists only during this build and is cleared in finally even if the build
        // throws.
        s.cullWin = win; s.cullBoxB = shared;
        s.cullBoxE = new(ReferenceEqualityComparer.Instance);
        var made = new List<Chunk>();
        // If the parallel build fails, the whole drawing is rebuilt in one pass, and pending stays
        // null.
        try { if (!s.BuildParallelTo(part, Progress.Current, made, true)) return From(doc, title); }
        finally { s.cullWin = null; s.cullBoxB = null; s.cullBoxE = null; }
        foreach (var c in made) {
            s.chunks.Add(c); s.byEnt[c.E] = c;
            // Chunks marked Partial stay on screen now, and their entities are queued to be built
            // again in the second pass.
            if (c.Partial)
                rest.Add(c.E);
        }
        s.Flatten(null);
        pending = new Pending { All = ents, Rest = rest, Shown = part.Count, Total = ents.Count,
                                BoxMs = boxMs, BuildMs = sw.Elapsed.TotalMilliseconds - boxMs };
        return s;
    }

    /// <summary>Dựng phần bị lọc (đường dựng song song) + ghép lại theo thứ tự vẽ. BẮT BUỘC Parallel.</summary>
    public void FinishRest(Pending p) {
        if (p == null)
            return;
        var made = new List<Chunk>();
        if (!BuildParallelTo(p.Rest, null, made, true))
            throw new InvalidOperationException("Dựng phần còn lại cần dựng song song (LORLEFEN_SCENE_PAR)");
        var w = Stopwatch.StartNew();
        // Merging writes to chunks and byEnt, so it holds the render gate for writing, and the
        // time spent waiting for it is recorded.
        using (RenderGate.Write()) {                  // ghép = viết Scene/byEnt; Flatten fan-out giữ gate
            LastGateWaitMs = w.Elapsed.TotalMilliseconds;
            // New chunks replace any partial chunk for the same entity.
            foreach (var c in made)
                byEnt[c.E] = c;
            // Rebuilds chunks in the original draw order from All; entities with no chunk are
            // skipped.
            chunks.Clear();
            foreach (var e in p.All)
                if (byEnt.TryGetValue(e, out var c))
                    chunks.Add(c);
            Flatten(null);
        }
        // At 100,000 items or more, the index cache is dropped rather than rebuilt.
        if (Scene.Items.Count >= 100_000)
            Scene.IndexCache = null;                  // lưới chữ thập của phần thấy sẽ sai, lưới mới lại nặng
    }
    #endregion

    internal IEnumerable<string> TopChunks(int n) {
        // For each kind, fam sums chunk sizes and tot counts chunks; only named, non-anonymous
        // inserts use k = 1, so only they show a count.
        var fam=new Dictionary<(string, int),int>();
        var tot=new Dictionary<(string,int),int>();
        foreach(var c in chunks) {
            int k=0;string t="";
            switch(c.E) {
            case Insert i when i.Block is {IsAnonymous:false} r: k=1;t="Insert ".PadRight(12)+r.Name; break;
            case Hatch h:t="Hatch".PadRight(12)+
                (h.Pattern?.Name ?? ""); break;
            case TextEntity:t="Text";break;
            case MText:t="MText";break;
            case Solid:t="Solid";break;case Face3D:t="3DFace";break;default:t=c.E.GetType().Name;break;
            }
            int sz=(int)c.Size();tot[(t,k)]=tot.GetValueOrDefault((t,k))+1;
            fam[(t,k)]=fam.GetValueOrDefault((t,k))+sz;
        }
        // Returns the n kinds using the most bytes, as megabytes (1,048,576 bytes each), with "x
        // count" added only for named inserts.
        return fam.OrderByDescending(p=>p.Value).Take(n)
            .Select(p=>$"{p.Value/1048576.0:0.0} MB  {p.Key.Item1}"
                +(p.Key.Item2>0?" x"+tot[p.Key]:""));
    }

    static double[] Box4(double x0, double y0, double x1, double y1) => [x0, y0, x1, y1];

    /// <summary>
    /// Fails on any NaN or infinite value and on a reversed box, such as the inverted start bounds
    /// used above.
    /// </summary>
    static bool Finite(double[] b) {
        foreach (double d in b)
            if (double.IsNaN(d) || double.IsInfinity(d))
                return false;
        return b[0] <= b[2] && b[1] <= b[3];
    }
}
