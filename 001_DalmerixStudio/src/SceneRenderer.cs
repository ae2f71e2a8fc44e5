using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Dalmerix.Studio;

/// <summary>Vẽ các nét (Prim) của một Scene lên SKCanvas theo khung nhìn ViewXf: đường, vùng tô,
/// chữ; nét đang chọn tô màu Highlight. Dùng cho khung vẽ, ảnh xem trước và xuất PNG.</summary>
public static class SceneRenderer
{
    public static readonly SKColor BackgroundDefault = new(0x21, 0x28, 0x30);
    public static readonly SKColor HighlightDefault = new(0x4A, 0x9E, 0xFF);
    /// <summary>Kiểu vẽ màn hình: nền, độ rộng các cấp nét, mẫu nét đứt.</summary>
    public static readonly RenderStyle Screen = new() { Background = BackgroundDefault };
    public static SKColor Background => Screen.Background;
    public static SKColor Highlight = HighlightDefault;
    public static SKColor GridMajorColor = new(0x3A, 0x44, 0x50), GridMinorColor = new(0x2A, 0x32, 0x3C);
    public static bool ShowLineWeights;
    public static bool LineSmoothing = true;
    /// <summary>Trả true thì bỏ dở lượt vẽ (khung mới đã tới).</summary>
    public static Func<bool> Abort;

    public static void SetBackground(SKColor c) => Screen.Background = c;

    public static SKPaint StrokePaint() => new() { Style = SKPaintStyle.Stroke, IsAntialias = LineSmoothing, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
    public static SKPaint FillPaint() => new() { Style = SKPaintStyle.Fill, IsAntialias = LineSmoothing };
    public static SKFont NewFont() => new(SKTypeface.Default, 12);

    /// <summary>Vẽ cả cảnh: bỏ nét ẩn (lớp tắt, chú thích sai tỉ lệ), nét ngoài khung; sel(owner) đúng ⇒ tô
    /// màu chọn. hideTitle = false thì ghi Title góc trên trái; markSize nhân độ rộng nét.</summary>
    public static void Render(SKCanvas c, Scene s, ViewXf v, Func<object, bool> sel = null, RenderStyle style = null,
        bool hideTitle = true, double markSize = 1)
    {
        if (s == null || v == null) return;
        style ??= Screen;
        // A print style lays its paper (Background) under what the canvas already holds.
        if (style.Print) c.DrawColor(style.Background, SKBlendMode.DstOver);
        using var st = StrokePaint();
        using var fl = FillPaint();
        using var font = NewFont();
        double vx0 = v.Wx(0), vx1 = v.Wx(v.W), vy0 = v.Wy(v.H), vy1 = v.Wy(0);
        var items = s.Items;
        for (int i = 0; i < items.Count; i++)
        {
            if ((i & 1023) == 1023 && Abort != null && Abort()) return;
            var p = items[i];
            if (p == null || p.SnapOnly || !s.Visible(p) || style.Print && !s.Plottable(p)) continue;
            // Prims with filled bounds that lie wholly outside the view are skipped.
            if (!p.Infinite && p.Bx0 <= p.Bx1 && (p.Bx1 < vx0 || p.Bx0 > vx1 || p.By1 < vy0 || p.By0 > vy1)) continue;
            // A V/G colour override of the owner (a colour index) stands for the prim's own colour.
            SKColor? col = sel != null && p.Owner != null && sel(p.Owner) ? Highlight
                : s.ObjColor != null && p.Owner != null && s.ObjColor.TryGetValue(p.Owner, out var oc) ? style.Map(DalmerixScene.Aci(oc)) : null;
            float k = (float)markSize * (s.Half(p) ? 0.5f : 1f);
            // A V/G weight override of the owner (hundredths of a mm) stands for the prim's own weight.
            float lw = s.ObjLw != null && p.Owner != null && s.ObjLw.TryGetValue(p.Owner, out var ow) ? ow / 100f : -1;
            // A plot style table gives the printed colour and weight: a CTB by the prim's colour number (a true
            // colour has none), an STB by its named style; its colour starts from the colour number's print colour.
            var pe = style.Table == null ? null : style.Table.IsCtb ? style.Table.Aci[p.Aci]
                : style.Table.ByName(p.Ps > 0 && p.Ps <= s.PlotStyleNames.Count ? s.PlotStyleNames[p.Ps - 1] : "Normal");
            if (pe != null)
            {
                byte a = style.Transparency ? (byte)(p.Color.Alpha * p.TrA / 255) : p.Color.Alpha;
                col ??= PlotStyleTable.Apply(pe, p.Aci > 0 ? PlotStyleTable.PlotColor(p.Aci, a) : style.Map(p.Color).WithAlpha(a));
                lw = style.Table.Lw(pe, lw < 0 ? p.Lw : lw);
            }
            DrawPrim(c, p, v, st, fl, style, font, col, 0, 0, k, s.LtScale, lw);
        }
        if (!hideTitle && !string.IsNullOrEmpty(s.Title))
        {
            fl.Color = style.Map(SKColors.White);
            font.Size = 13;
            c.DrawText(s.Title, 8, 18, font, fl);
        }
    }

    /// <summary>Vẽ một nét, dời (dx, dy) đơn vị bản vẽ; color khác null thì thay màu nét.</summary>
    public static void DrawPrim(SKCanvas c, Prim p, ViewXf v, SKPaint stroke, SKPaint fill, RenderStyle style, SKFont font,
        SKColor? color = null, double dx = 0, double dy = 0, float widthK = 1, double ltScale = 1, float lw = -1)
    {
        style ??= Screen;
        var col = color ?? style.Map(p.Color);
        if (style.Transparency && p.TrA < 255 && color == null) col = col.WithAlpha((byte)(col.Alpha * p.TrA / 255));
        switch (p.Kind)
        {
            case PrimKind.Text:
                DrawText(c, p, v, fill, font, col, dx, dy, style.Xps);
                return;
            case PrimKind.Fill:
                if (p.Pts == null || p.Pts.Length < 6) return;
                if (p.IsImage)
                {
                    // The picture's pixel box is mapped onto its upper left, upper right and lower left corners.
                    if (ImageCache.Get(p.Image) is not { } img || p.ImgCorners is not { } q) return;
                    float X(int i) => (float)v.Sx(q[i] + dx);
                    float Y(int i) => (float)v.Sy(q[i + 1] + dy);
                    c.Save();
                    c.Concat(new SKMatrix((X(4) - X(6)) / img.Width, (X(0) - X(6)) / img.Height, X(6), (Y(4) - Y(6)) / img.Width, (Y(0) - Y(6)) / img.Height, Y(6), 0, 0, 1));
                    c.DrawImage(img, 0, 0);
                    c.Restore();
                    return;
                }
                fill.Color = p.Mask ? style.Background : col;
                using (var path = PathOf(p.Pts, p.Loops, v, dx, dy, true))
                {
                    path.FillType = SKPathFillType.EvenOdd;
                    // A clear fill that carries pattern lines shows only its lines.
                    if (p.PatLines == null || p.Color.Alpha > 0) c.DrawPath(path, fill);
                    if (p.PatLines == null) return;
                    stroke.Color = col.WithAlpha(color == null && style.Transparency ? p.TrA : (byte)255);
                    stroke.StrokeWidth = Width(p, v, style, lw) * widthK;
                    stroke.PathEffect = null;
                    c.Save();
                    c.ClipPath(path, SKClipOperation.Intersect, true);
                    using (var lines = PatPath(p, v, dx, dy, style.LtBudget)) c.DrawPath(lines, stroke);
                    c.Restore();
                }
                return;
            default:
                if (p.Pts == null || p.Pts.Length < 4) return;
                stroke.Color = col;
                stroke.StrokeWidth = Width(p, v, style, lw) * widthK;
                stroke.PathEffect = null;
                double[] pts = p.Pts;
                if (p.Infinite) pts = Extend(pts, v);
                else if (p.Lt != null && p.Lt.Length > 0 && !style.Draft)
                {
                    // Linetype pattern: visible pieces come back as point runs split by NaN pairs.
                    var o = new List<double>();
                    if (LinePattern.Generate(p, p.LtK * ltScale, null, o, style.LtBudget) > 0)
                    {
                        using var dpath = new SKPath();
                        bool start = true;
                        for (int i = 0; i + 1 < o.Count; i += 2)
                        {
                            if (double.IsNaN(o[i])) { start = true; continue; }
                            float x = (float)v.Sx(o[i] + dx), y = (float)v.Sy(o[i + 1] + dy);
                            if (start) { dpath.MoveTo(x, y); start = false; } else dpath.LineTo(x, y);
                        }
                        c.DrawPath(dpath, stroke);
                        return;
                    }
                }
                if (p.Dashed) stroke.PathEffect = SKPathEffect.CreateDash(style.Dash, 0);
                using (var path = PathOf(pts, p.Closed ? null : Array.Empty<int>(), v, dx, dy, p.Closed))
                    c.DrawPath(path, stroke);
                stroke.PathEffect?.Dispose();
                stroke.PathEffect = null;
                return;
        }
    }

    // Stroke width in pixels: world-unit widths scale with the view; lineweights show only when
    // turned on (0.25 mm ≈ one pixel); otherwise the prim's weight picks one of the style's widths.
    static float Width(Prim p, ViewXf v, RenderStyle style, float lw = -1)
    {
        if (p.WorldW > 0) return (float)Math.Max(1, p.WorldW * v.K);
        float w;
        if (lw < 0) lw = p.Lw;
        if ((ShowLineWeights || style.ExactLw) && lw > 0) w = lw * (style.LwScale > 0 ? style.LwScale : 4f);
        else w = p.Weight <= 0 ? style.Widths[0] : style.Widths[Math.Min(p.Weight, style.Widths.Length - 1)];
        return Math.Max(w, style.LwMin);
    }

    // Hatch pattern lines over the prim's box: each family runs through (Bx, By) + k·(Ox, Oy) along
    // (Dx, Dy); Dash lengths are measured in steps of (Dx, Dy), negative for a gap, 0 for a dot.
    // Only the part of the box in view is walked; the caller clips them to the fill; budget caps
    // the dashes walked.
    static SKPath PatPath(Prim p, ViewXf v, double dx, double dy, int budget)
    {
        var o = new SKPath();
        double x0 = Math.Max(p.Bx0, v.Wx(0) - dx), x1 = Math.Min(p.Bx1, v.Wx(v.W) - dx);
        double y0 = Math.Max(p.By0, v.Wy(v.H) - dy), y1 = Math.Min(p.By1, v.Wy(0) - dy);
        if (x0 > x1 || y0 > y1) return o;
        double[] bx = { x0, y0, x1, y0, x1, y1, x0, y1 };
        foreach (var l in p.PatLines)
        {
            double dd = l.Dx * l.Dx + l.Dy * l.Dy, step = l.Oy * l.Dx - l.Ox * l.Dy, k0 = double.MaxValue, k1 = double.MinValue;
            if (!(Math.Abs(step) > 1e-9 * dd)) continue;
            for (int i = 0; i < 8; i += 2)
            {
                double q = ((bx[i + 1] - l.By) * l.Dx - (bx[i] - l.Bx) * l.Dy) / step;
                k0 = Math.Min(k0, q); k1 = Math.Max(k1, q);
            }
            double per = 0;
            if (l.Dash != null) foreach (var d in l.Dash) per += Math.Abs(d);
            for (double k = Math.Ceiling(k0); k <= k1 && budget > 0; k++)
            {
                double ox = l.Bx + k * l.Ox, oy = l.By + k * l.Oy, t0 = double.MaxValue, t1 = double.MinValue;
                for (int i = 0; i < 8; i += 2)
                {
                    double t = ((bx[i] - ox) * l.Dx + (bx[i + 1] - oy) * l.Dy) / dd;
                    t0 = Math.Min(t0, t); t1 = Math.Max(t1, t);
                }
                void Seg(double a, double b)
                {
                    o.MoveTo((float)v.Sx(ox + a * l.Dx + dx), (float)v.Sy(oy + a * l.Dy + dy));
                    o.LineTo((float)v.Sx(ox + b * l.Dx + dx), (float)v.Sy(oy + b * l.Dy + dy));
                }
                if (!(per > 0)) { Seg(t0, t1); budget--; continue; }
                for (double t = Math.Floor(t0 / per) * per; t < t1 && budget > 0;)
                    foreach (var d in l.Dash)
                    {
                        if (d >= 0) Seg(t, t + d);
                        t += Math.Abs(d); budget--;
                    }
            }
        }
        return o;
    }

    // Loops: null = one loop of all points; empty = one open run.
    static SKPath PathOf(double[] pts, int[] loops, ViewXf v, double dx, double dy, bool close)
    {
        var path = new SKPath();
        int n = pts.Length / 2, at = 0;
        var counts = loops == null || loops.Length == 0 ? new[] { n } : loops;
        foreach (int cnt in counts)
        {
            for (int j = 0; j < cnt && at + j < n; j++)
            {
                float x = (float)v.Sx(pts[2 * (at + j)] + dx), y = (float)v.Sy(pts[2 * (at + j) + 1] + dy);
                if (j == 0) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            if (close) path.Close();
            at += cnt;
        }
        return path;
    }

    // An infinite line (xline / ray) runs from its first point along its direction past the view.
    static double[] Extend(double[] pts, ViewXf v)
    {
        double x = pts[0], y = pts[1], ux = pts[2] - x, uy = pts[3] - y, l = Math.Sqrt(ux * ux + uy * uy);
        if (l <= 0) return pts;
        double far = (Math.Abs(v.Cx - x) + Math.Abs(v.Cy - y)) + (v.W + v.H) / Math.Max(1e-12, v.K);
        ux /= l; uy /= l;
        return new[] { x - ux * far, y - uy * far, x + ux * far, y + uy * far };
    }

    static void DrawText(SKCanvas c, Prim p, ViewXf v, SKPaint fill, SKFont font, SKColor col, double dx, double dy, bool asPaths = false)
    {
        if (string.IsNullOrEmpty(p.Text) || !(p.Height > 0)) return;
        float px = (float)(p.Height / 0.716 * v.K);
        if (px < 0.5f) return;
        var q = p.TextBox();   // bottom-left corner first
        font.Typeface = p.Face ?? SKTypeface.Default;
        font.Size = px;
        font.ScaleX = (float)p.WidthFactor;
        font.SkewX = (float)-Math.Tan(p.Oblique * Math.PI / 180);
        fill.Color = col;
        c.Save();
        c.Translate((float)v.Sx(q[0] + dx), (float)v.Sy(q[1] + dy));
        c.RotateDegrees((float)-p.RotDeg);
        if (p.Mirror) c.Scale(1, -1);
        // XPS/SVG output takes the glyphs as outlines, already in device coordinates.
        if (asPaths) { using var path = font.GetTextPath(p.Text, new SKPoint(0, 0)); path.Transform(c.TotalMatrix); c.ResetMatrix(); c.DrawPath(path, fill); }
        else c.DrawText(p.Text, 0, 0, font, fill);
        c.Restore();
        font.ScaleX = 1; font.SkewX = 0;
    }

    /// <summary>Vẽ vào ảnh theo từng dải ngang song song khi cảnh lớn; mỗi dải một canvas cắt riêng.</summary>
    public static void RenderBands(SKBitmap bmp, int count, Action<SKCanvas> draw)
    {
        int bands = count < 20000 ? 1 : Math.Max(1, Math.Min(Environment.ProcessorCount, 8));
        int h = (bmp.Height + bands - 1) / bands;
        Parallel.For(0, bands, b =>
        {
            using var c = new SKCanvas(bmp);
            c.ClipRect(new SKRect(0, b * h, bmp.Width, Math.Min(bmp.Height, (b + 1) * h)));
            draw(c);
        });
    }

    /// <summary>Ảnh PNG w × h của cả cảnh (vừa khít phạm vi đang hiện).</summary>
    public static void SavePng(Scene s, string file, int w, int h, RenderStyle style = null)
    {
        double x0 = s.X0, y0 = s.Y0, x1 = s.X1, y1 = s.Y1;
        if (s.VisibleExtents(out var a, out var b, out var cc, out var d)) { x0 = a; y0 = b; x1 = cc; y1 = d; }
        SavePngWorld(s, file, w, h, x0, y0, x1, y1, style);
    }

    /// <summary>Ảnh PNG w × h của vùng bản vẽ (x0, y0)–(x1, y1).</summary>
    public static void SavePngWorld(Scene s, string file, int w, int h, double x0, double y0, double x1, double y1,
        RenderStyle style = null)
    {
        var v = new ViewXf { W = w, H = h };
        v.Fit(x0, y0, x1, y1);
        v.K *= 0.95;
        style ??= Screen;
        using var bmp = new SKBitmap(w, h);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(style.Background);
            Render(c, s, v, null, style, true, 1);
        }
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        File.WriteAllBytes(file, data.ToArray());
    }
}
