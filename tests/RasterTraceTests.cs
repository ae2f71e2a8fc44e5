/*
 * A 400 × 300 bitmap is painted with known shapes and passed to RasterTrace.Trace, and the tests
 * check the walls, arcs, lines and dashes found against the drawn sizes. The second test erases
 * one wall by a box, then filters OCR words with KeepWords and derives a millimetre-per-pixel
 * scale from them with AutoScale.
 */
using SkiaSharp;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class RasterTraceTests
{
    /// <summary>A scanned plan: a 12 px thick wall with a 100 px gap, a door arc at the gap, an axis-head circle, a thin 2 px line and a dashed line.</summary>
    static SKBitmap Plan()
    {
        var bmp = new SKBitmap(400, 300);
        using var cv = new SKCanvas(bmp);
        cv.Clear(SKColors.White);
        using var fill = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
        // Both wall rectangles are 12 px tall, from y 40 to 52, and the gap between them runs from
        // x 150 to 250, which is 100 px.
        cv.DrawRect(new SKRect(20, 40, 150, 52), fill);
        cv.DrawRect(new SKRect(250, 40, 380, 52), fill);
        using var pen = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
        // The arc's box is centred on (150, 52) with radius 100, and its sweep is 90°, which is
        // why the check expects a span between 0.4π and 0.6π.
        cv.DrawArc(new SKRect(150 - 100, 52 - 100, 150 + 100, 52 + 100), 0, 90, false, pen);
        cv.DrawCircle(330, 130, 25, pen);
        cv.DrawLine(30, 250, 370, 250, pen);
        // Dashes are 20 px long every 30 px, from x 30 up to x 360.
        for (int x = 30; x < 370; x += 30) cv.DrawLine(x, 200, x + 20, 200, pen);
        return bmp;
    }

    [Fact]
    public void Trace_finds_walls_arcs_circle_line_and_dashes()
    {
        using var bmp = Plan();
        var r = RasterTrace.Trace(bmp, new RasterTrace.Opts());
        Assert.Equal(2, r.Walls.Count);
        // The thickness w[3] − w[1] must be within 1 px of the drawn 12 px.
        Assert.All(r.Walls, w => Assert.True(w[4] > 0.5 && w[3] - w[1] >= 11 && w[3] - w[1] <= 13));
        Assert.Equal(2, r.Arcs.Count);
        var arc = Assert.Single(r.Arcs, a => a[2] > 50);
        Assert.InRange(arc[2], 95, 105);
        // The 25 px circle must come back as a closed arc covering a full 2π.
        Assert.Contains(r.Arcs, a => Math.Abs(a[2] - 25) < 2 && a[4] - a[3] >= 2 * Math.PI - 1e-9);
        Assert.InRange(arc[4] - arc[3], 0.4 * Math.PI, 0.6 * Math.PI);
        Assert.Contains(r.Lines, l => Math.Abs(l[1] - 250) < 2 && Math.Abs(l[2] - l[0]) > 300);
        var d = Assert.Single(r.Dashed);
        Assert.True(Math.Abs(d[2] - d[0]) > 300 && d[4] == 0);
        Assert.Equal(0, r.Diagonal);
    }

    [Fact]
    public void Erase_boxes_and_auto_scale_from_dimension_numbers()
    {
        using var bmp = Plan();
        var ocr = new RasterTrace.OcrOut { Words = { new RasterTrace.OcrWord { Text = "6800", X = 150, Y = 230, W = 40, H = 12 },
                                                    new RasterTrace.OcrWord { Text = "6.800", X = 200, Y = 256, W = 40, H = 12 } } };
        // The erase box matches the left wall's rectangle, so only the right wall is left.
        var r = RasterTrace.Trace(bmp, new RasterTrace.Opts { Erase = new List<double[]> { new double[] { 20, 40, 150, 52 } } });
        Assert.Single(r.Walls);
        var words = RasterTrace.KeepWords(ocr, r, out int skip);
        Assert.Equal(0, skip);
        double mmpp = RasterTrace.AutoScale(r, words, out int sup, out int tot);
        Assert.Equal(2, tot);
        // The range 19 to 21 is consistent with 6800 mm spread over the 340 px line at y 250,
        // which runs from x 30 to 370 and gives 20 mm per pixel.
        Assert.InRange(mmpp, 19, 21);
    }
}
