/*
 * Reads one PDF page with PdfPig into a PdfVecPage: page size and rotation, every path as shapes
 * made of line and cubic segments, each visible letter as a positioned text item, and each image
 * as a corner quad with a deferred PNG loader. Exceptions end up in Error instead of propagating.
 * Pages is set before the page check, so the count is known even for a bad index. Flatten turns
 * one cubic segment into points for polyline drawing.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Colors;

namespace Dalmerix.Studio;

/// <summary>Hình vector của một trang PDF: đọc đường nét, chữ và ảnh của trang; chia nhỏ đoạn cong.</summary>
public static partial class PdfVector
{
    /// <summary>Trang thứ page (đếm từ 0) của tệp PDF: đường nét (đoạn thẳng và cong bậc ba, theo điểm PDF), chữ, khung ảnh.</summary>
    public static PdfVecPage Read(string path, int page)
    {
        var vp = new PdfVecPage();
        try
        {
            using var doc = PdfDocument.Open(path);
            vp.Pages = doc.NumberOfPages;
            if (page < 0 || page >= vp.Pages) { vp.Error = "Không có trang " + (page + 1); return vp; }
            // Callers count pages from 0, while PdfPig counts from 1.
            var pg = doc.GetPage(page + 1);
            vp.W = pg.Width; vp.H = pg.Height; vp.Rotate = pg.Rotation.Value;
            foreach (var path0 in pg.Paths)
            {
                var sh = new PdfShape { Stroke = path0.IsStroked, Fill = path0.IsFilled, EvenOdd = path0.FillingRule == FillingRule.EvenOdd,
                    StrokeRgb = Rgb(path0.StrokeColor), FillRgb = Rgb(path0.FillColor), Width = path0.LineWidth };
                foreach (var sub in path0)
                {
                    var segs = new List<PdfSeg>(); bool closed = false; PdfPoint cur = default, start = default;
                    foreach (var c in sub.Commands)
                        switch (c)
                        {
                            case PdfSubpath.Move mv: cur = start = mv.Location; break;
                            // A line is stored as a cubic whose control points sit on its ends,
                            // with K = 0, so every segment has the same four-point shape; K = 1
                            // marks a real curve.
                            case PdfSubpath.Line ln: segs.Add(Seg(0, ln.From, ln.From, ln.To, ln.To)); cur = ln.To; break;
                            case PdfSubpath.CubicBezierCurve cb: segs.Add(Seg(1, cb.StartPoint, cb.FirstControlPoint, cb.SecondControlPoint, cb.EndPoint)); cur = cb.EndPoint; break;
                            case PdfSubpath.Close:
                                // Close adds the closing edge only when the subpath does not
                                // already end at its start, which avoids a zero-length segment.
                                // cur returns to start for any later command.
                                if (cur.X != start.X || cur.Y != start.Y) segs.Add(Seg(0, cur, cur, start, start));
                                closed = true; cur = start; break;
                        }
                    // Subpaths holding only moves are dropped, and shapes left with no subpaths
                    // are not added.
                    if (segs.Count == 0) continue;
                    sh.Subs.Add(segs); sh.Closed.Add(closed);
                }
                if (sh.Subs.Count > 0) vp.Shapes.Add(sh);
            }
            foreach (var l in pg.Letters)
            {
                if (string.IsNullOrWhiteSpace(l.Value)) continue;
                // Angle and advance come from the baseline vector; for example, a baseline from
                // (10, 20) to (16, 20) gives angle 0 and advance 6.
                double dx = l.EndBaseLine.X - l.StartBaseLine.X, dy = l.EndBaseLine.Y - l.StartBaseLine.Y;
                vp.Texts.Add(new PdfText { Text = l.Value, X = l.StartBaseLine.X, Y = l.StartBaseLine.Y, Angle = Math.Atan2(dy, dx),
                    Size = l.PointSize, Advance = Math.Sqrt(dx * dx + dy * dy), Rgb = Rgb(l.Color), Font = l.FontName });
            }
            foreach (var im in pg.GetImages())
            {
                var b = im.Bounds;
                // Corners run from bottom-left anticlockwise as flat x, y pairs. The same array is
                // shared by Images and Pictures.
                var corners = new[] { b.BottomLeft.X, b.BottomLeft.Y, b.BottomRight.X, b.BottomRight.Y, b.TopRight.X, b.TopRight.Y, b.TopLeft.X, b.TopLeft.Y };
                vp.Images.Add(corners);
                // Data defers PNG conversion until it is called and yields null when PdfPig cannot
                // produce a PNG.
                vp.Pictures.Add(new PdfImage { Corners = corners, W = im.WidthInSamples, H = im.HeightInSamples,
                    Data = () => im.TryGetPng(out var png) ? png : null });
            }
        }
        catch (Exception ex) { vp.Error = ex.Message; }
        return vp;
    }

    static PdfSeg Seg(byte k, PdfPoint a, PdfPoint b, PdfPoint c, PdfPoint d) =>
        new() { K = k, Ax = a.X, Ay = a.Y, Bx = b.X, By = b.Y, Cx = c.X, Cy = c.Y, Dx = d.X, Dy = d.Y };

    static uint Rgb(IColor c)
    {
        // A missing colour is packed as 0, which is black.
        if (c == null) return 0;
        var (r, g, b) = c.ToRGBValues();
        // Packs the colour as 0xRRGGBB; for example, (1, 0.5, 0) gives 255 << 16 | 128 << 8 | 0 =
        // 0xFF8000, because 127.5 rounds to the even 128.
        return (uint)Math.Round(r * 255) << 16 | (uint)Math.Round(g * 255) << 8 | (uint)Math.Round(b * 255);
    }

    /// <summary>Chia đoạn cong bậc ba (A, B, C, D) thành các điểm sau điểm đầu, sai lệch dây cung không quá tol.</summary>
    public static void Flatten(PdfSeg s, double tol, List<double> o)
    {
        // The control polygon bounds the curve, so its length over tol sets the step count.
        double len = Dist(s.Ax, s.Ay, s.Bx, s.By) + Dist(s.Bx, s.By, s.Cx, s.Cy) + Dist(s.Cx, s.Cy, s.Dx, s.Dy);
        // The step count is sqrt(len / tol), clamped to 1–64; for example, len 300 and tol 0.75
        // give 20 steps. The 1e-9 floor keeps a zero tolerance from dividing by zero.
        int n = Math.Clamp((int)Math.Ceiling(Math.Sqrt(len / Math.Max(tol, 1e-9))), 1, 64);
        for (int i = 1; i <= n; i++)
        {
            // i starts at 1 because the start point is the previous segment's end, which is
            // already emitted; the four Bernstein weights then give each point on the curve.
            double t = (double)i / n, u = 1 - t;
            double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
            o.Add(a * s.Ax + b * s.Bx + c * s.Cx + d * s.Dx);
            o.Add(a * s.Ay + b * s.By + c * s.Cy + d * s.Dy);
        }
    }

    static double Dist(double x0, double y0, double x1, double y1) => Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
}
