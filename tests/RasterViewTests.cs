/*
 * A two-colour PNG is attached through the console, which writes a preview PNG. The test samples
 * the preview's middle column to check that the image is not flipped vertically.
 */
using SkiaSharp;
using Xunit;

namespace Dalmerix.Studio.Tests;

// An attached picture is drawn in the drawing's scene, upright, as the window and the preview PNG show it.
public class RasterViewTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("raster").FullName;

    /// <summary>
    /// xUnit calls Dispose after the test, and it removes the temporary folder with everything
    /// written into it.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void An_attached_image_is_drawn_upright_in_the_preview()
    {
        string png = Path.Combine(dir, "r.png"), a = Path.Combine(dir, "a.dwg");
        using (var b = new SKBitmap(200, 100))
        {
            // The top 50 rows are blue and the bottom 50 are red.
            using (var cv = new SKCanvas(b)) { cv.Clear(SKColors.Red); cv.DrawRect(0, 0, 200, 50, new SKPaint { Color = SKColors.Blue }); }
            using var d = b.Encode(SKEncodedImageFormat.Png, 90);
            File.WriteAllBytes(png, d.ToArray());
        }
        // The preview is written next to the drawing with a .png extension, which is the path that
        // is decoded below.
        var o = CoreConsole.Parse(new[] { "/new", a, "/c", "IMAGEATTACH " + png + " 0,0 200", "/png" }, out _);
        Assert.Equal(0, CoreConsole.Run(o, new StringWriter(), out _));
        using var shot = SKBitmap.Decode(Path.ChangeExtension(a, ".png"));
        var rows = Enumerable.Range(0, shot.Height).Select(y => shot.GetPixel(shot.Width / 2, y)).ToList();
        int blue = rows.FindIndex(c => c == SKColors.Blue), red = rows.FindIndex(c => c == SKColors.Red);
        // Blue has to appear above red in the shot, as it does in the source image.
        Assert.True(blue >= 0 && red > blue, "blue row " + blue + ", red row " + red);
    }
}
