/*
 * Builds a sample drawing for a dimension style and turns it into a bitmap. The sample is a
 * rectangle of four lines plus one horizontal, one vertical and one aligned dimension, each
 * produced by DimGen.Build with the given style. RenderSk collects the generated entities and
 * records a summary in LastInfo. It then measures their bounding box, fits a ViewXf to it and
 * paints the sample and the dimensions onto a Skia bitmap through EditController.DrawGhost. Render
 * calls it at double resolution and converts the result for Avalonia; both methods return null
 * instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ACadSharp;
using ACadSharp.Tables;
using CSMath;
using ACadSharp.Entities;
using Color = Avalonia.Media.Color;

namespace Dalmerix.Studio;

public static class DimPreview
{
    /// <summary>
    /// Used by the manager dialog to frame the preview; BackBrush has the same RGB that RenderSk
    /// clears the bitmap with, so the border background and the image blend.
    /// </summary>
    internal static readonly IBrush FrameBrush = new SolidColorBrush(Color.FromRgb(74, 85, 96), 1);
    internal static readonly IBrush BackBrush = new SolidColorBrush(Color.FromRgb(33, 40, 48), 1);
    /// <summary>
    /// Written by each RenderSk call that gets past dimension generation: entity counts per type
    /// name such as "Line n, MText m", plus any generator errors after " | lỗi: ". A call that
    /// fails earlier leaves the previous value in place.
    /// </summary>
    internal static string? LastInfo;

    /// <summary>Vẽ thử: một khối nhỏ + 3 kiểu kích thước (thẳng/xoay/nghiêng) dùng
    /// đúng <paramref name="st"/>, rồi rasterize thành bitmap (Fit + DrawGhost). Lỗi → null.</summary>
    public static Bitmap? Render(CadDocument doc, DimensionStyle st, int w, int h)
    {
        try
        {
            // Renders at scale 2, so a 360×260 request yields a 720×520 Skia bitmap; the using
            // disposes it after AvaUi.ToBitmap has run.
            using var sk = RenderSk(doc, st, w, h, 2);
            return sk != null ? AvaUi.ToBitmap(sk) : null;
        }
        catch { return null; }
    }

    /// <summary>Vẽ DIM thử — skia-native để bản render PNG siêu độ phân giải
    /// (scale) vẽ tia <i>nguyên bản</i> thay vì phóng ảnh nhỏ (text mờ).</summary>
    public static SkiaSharp.SKBitmap? RenderSk(CadDocument doc, DimensionStyle st, int w, int h, int scale = 1)
    {
        try
        {
            var ents = new List<Entity>();
            var extra = new List<Entity>(); // khối mẫu
            var errs = new List<string>();
            // Assigns the previewed style to the dimension object, then collects whatever
            // DimGen.Build returns; a null result or an error message does not stop the other
            // samples.
            void Dim(Dimension d)
            {
                d.Style = st;
                var r = DimGen.Build(d, doc, out var err);
                if (r != null) ents.AddRange(r.Ents);
                if (err != null) errs.Add(err);
            }
            // Sample body: a 60×40 rectangle in unscaled units, kept apart from the generated
            // entities so it can be drawn in its own colour.
            extra.Add(new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(60, 0, 0) });
            extra.Add(new Line { StartPoint = new XYZ(60, 0, 0), EndPoint = new XYZ(60, 40, 0) });
            extra.Add(new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 40, 0) });
            extra.Add(new Line { StartPoint = new XYZ(0, 40, 0), EndPoint = new XYZ(60, 40, 0) });
            // Sample geometry follows the style's scale factor so text and arrows keep their
            // proportion to it: a zero or negative ScaleFactor gives 1, 2.5 gives 2.5, and 0.001
            // is raised to the 0.01 floor.
            double sf = System.Math.Max(0.01, st.ScaleFactor > 0 ? st.ScaleFactor : 1);
            foreach (var l in extra)
            {
                var ln = (Line)l;
                ln.StartPoint = new XYZ(ln.StartPoint.X * sf, ln.StartPoint.Y * sf, 0);
                ln.EndPoint = new XYZ(ln.EndPoint.X * sf, ln.EndPoint.Y * sf, 0);
            }
            Dim(new DimensionLinear
                { FirstPoint = new XYZ(0, 40 * sf, 0), SecondPoint = new XYZ(60 * sf, 40 * sf, 0),
                  DefinitionPoint = new XYZ(60 * sf, 52 * sf, 0), Rotation = 0 });
            // Vertical dimension (Rotation π/2) of the right edge, placed 12 units to its right at
            // x = 72.
            Dim(new DimensionLinear
                { FirstPoint = new XYZ(60 * sf, 0, 0), SecondPoint = new XYZ(60 * sf, 40 * sf, 0),
                  DefinitionPoint = new XYZ(72 * sf, 40 * sf, 0), Rotation = System.Math.PI / 2 });
            // Aligned dimension of the diagonal from (0,0) to (60,40): its direction is (0.832,
            // 0.555), and the left normal (−0.555, 0.832) times 12 gives (−6.66, 9.98), the same
            // 12-unit offset as the other two.
            Dim(new DimensionAligned
                { FirstPoint = new XYZ(0, 0, 0), SecondPoint = new XYZ(60 * sf, 40 * sf, 0),
                  DefinitionPoint = new XYZ(-6.66 * sf, 9.98 * sf, 0) });
            LastInfo = string.Join(", ", ents.GroupBy(e => e.GetType().Name)
                .Select(g => g.Key + " " + g.Count()))
                + (errs.Count > 0 ? " | lỗi: " + string.Join("; ", errs) : "");

            // Bounding box over the generated and sample entities; it starts inverted so that the
            // first point sets all four values.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            void M(double x, double y) { x0 = System.Math.Min(x0, x); y0 = System.Math.Min(y0, y); x1 = System.Math.Max(x1, x); y1 = System.Math.Max(y1, y); }
            foreach (var e in System.Linq.Enumerable.Concat(ents, extra))
            {
                // Only lines, MText and Solid count. MText is approximated as ±2 heights wide and
                // ±1 height tall around its insert point, and a Solid by its first and third
                // corners; other entity types do not widen the box.
                if (e is Line ln) { M(ln.StartPoint.X, ln.StartPoint.Y); M(ln.EndPoint.X, ln.EndPoint.Y); }
                else if (e is MText t) { M(t.InsertPoint.X - t.Height * 2, t.InsertPoint.Y - t.Height); M(t.InsertPoint.X + t.Height * 2, t.InsertPoint.Y + t.Height); }
                else if (e is Solid so) { M(so.FirstCorner.X, so.FirstCorner.Y); M(so.ThirdCorner.X, so.ThirdCorner.Y); }
            }
            // If nothing was measured the box is still inverted, so a fixed window around the
            // unscaled sample is used.
            if (x0 > x1) { x0 = -10; y0 = -10; x1 = 80; y1 = 60; }
            var vx = new ViewXf { W = w, H = h };
            vx.Fit(x0, y0, x1, y1);
            // Fit works in w×h view units, while the bitmap is scale times larger and the canvas
            // is scaled to match. Geometry and text are therefore drawn at full resolution rather
            // than stretched afterwards. A scale below 1 becomes 1.
            if (scale < 1) scale = 1;
            var sk = new SkiaSharp.SKBitmap(w * scale, h * scale);
            // If drawing fails the bitmap is disposed before rethrowing, and the outer catch turns
            // the failure into null.
            try
            {
                using var c = new SkiaSharp.SKCanvas(sk);
                using var pStroke = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke };
                using var pFill = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };
                using var font = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 12, 1, 0);
                c.Clear(new SkiaSharp.SKColor(33, 40, 48));
                if (scale > 1) c.Scale(scale, scale);
                // mẫu và dimension: cùng nét ghost, riêng màu
                EditController.DrawGhost(c, vx, pStroke, pFill, font, extra, new SkiaSharp.SKColor(170, 176, 182));
                // Dimensions are drawn after the sample, so they paint over it in light blue
                // against the grey.
                EditController.DrawGhost(c, vx, pStroke, pFill, font, ents, new SkiaSharp.SKColor(120, 200, 255));
                return sk;
            }
            catch { sk.Dispose(); throw; }
        }
        catch { return null; }
    }
}
