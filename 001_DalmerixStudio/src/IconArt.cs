/*
 * Renders the path lists in Icons.Defs into Avalonia bitmaps. Each path is drawn with SkiaSharp on
 * a 24-unit grid scaled to the requested size. The result is encoded to PNG and loaded as a
 * Bitmap, and the first result for each key, size and colour pair is kept for reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Biểu tượng = vẽ các đường SVG 24×24 của Icons.Defs bằng SkiaSharp thành Bitmap Avalonia, nhớ đệm theo
/// khoá, cỡ và màu.</summary>
public static class IconArt
{
    /// <summary>
    /// The cache has no size limit, and each combination keeps its bitmap for the life of the
    /// process. Callers share the same instance.
    /// </summary>
    static readonly Dictionary<string, Bitmap> cache = new();

    /// <summary>Có biểu tượng cho khoá này trong Icons.Defs. Tiền tố đường: F: = đổ nền, A: = màu nhấn,
    /// AF: = cả hai, D: = nét đứt.</summary>
    public static bool Has(string? key) => key != null && Icons.Defs.ContainsKey(key);

    public static Bitmap? Get(string? key, int px, SKColor fg, SKColor acc)
    {
        if (key is null || !Icons.Defs.TryGetValue(key, out var paths)) return null;
        // Colours are formatted as packed uint values, giving keys such as
        // "save|16|4281545523|4294901760".
        var ckey = key + "|" + px + "|" + (uint)fg + "|" + (uint)acc;
        if (cache.TryGetValue(ckey, out var hit)) return hit;
        using var surf = new SKBitmap(px, px, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var cv = new SKCanvas(surf))
        {
            cv.Clear(SKColors.Transparent);
            // Scaling maps the 24-unit path space onto px, so px 48 gives scale 2.
            cv.Scale(px / 24f);
            // Stroke width is in the 24-unit space. Icons under 40 px get the thicker 1.9.
            float w = px < 40 ? 1.9f : 1.7f;
            foreach (var raw in paths.Split('|'))
            {
                var s = raw; bool fill = false, acc2 = false, dash = false;
                if (s.StartsWith("AF:")) { fill = acc2 = true; s = s[3..]; }
                else if (s.StartsWith("F:")) { fill = true; s = s[2..]; }
                else if (s.StartsWith("A:")) { acc2 = true; s = s[2..]; }
                else if (s.StartsWith("D:")) { dash = true; s = s[2..]; }
                using var path = SKPath.ParseSvgPathData(s);
                using var pt = new SKPaint { IsAntialias = true,
                    Color = acc2 ? acc : fg, StrokeWidth = w, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
                    Style = fill ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Stroke };
                // ParseSvgPathData returns null for unparsable data, and such a path is skipped.
                if (path == null) continue;
                if (dash)
                    pt.PathEffect = SKPathEffect.CreateDash(new[] { w, w + 0.2f }, 0);
                cv.DrawPath(path, pt);
            }
        }
        using var im = SKImage.FromBitmap(surf);
        // The PNG round trip is how the Skia pixels reach an Avalonia Bitmap.
        using var data = im.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream(data.ToArray());
        var bmp = new Bitmap(ms);
        cache[ckey] = bmp;
        return bmp;
    }
}
