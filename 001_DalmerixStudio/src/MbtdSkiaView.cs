/*
 * Draws a subclass's Skia painting into a cached writable bitmap sized in device pixels, then
 * shows that bitmap scaled back to the control's logical bounds. Render locks the bitmap, wraps
 * its memory in an SKSurface and calls the abstract Paint with the pixel size and scale. SavePng
 * calls the same Paint on an off-screen bitmap to write a PNG file.
 */
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

public abstract class MbtdSkiaView : Avalonia.Controls.Control
{
    private Avalonia.Media.Imaging.WriteableBitmap frame;

    protected abstract void Paint(SKCanvas g, int w, int h, float k);

    protected MbtdSkiaView() => ClipToBounds = true;

    /// <summary>
    /// Falls back to a scale of 1 when the control has no top-level window, for example before it
    /// is attached.
    /// </summary>
    protected float RenderK => (float)(Avalonia.Controls.TopLevel.GetTopLevel(this) is { } t ? t.RenderScaling : 1);
    protected int PxW => (int)Math.Round(Bounds.Width * RenderK);
    protected int PxH => (int)Math.Round(Bounds.Height * RenderK);

    public override void Render(Avalonia.Media.DrawingContext context)
    {
        var k = RenderK;
        var w = (int)Math.Round(Bounds.Width * k);
        var h = (int)Math.Round(Bounds.Height * k);
        // A transparent fill still covers the whole bounds, so the control receives pointer input
        // even where Paint draws nothing.
        context.FillRectangle(Avalonia.Media.Brushes.Transparent, new Avalonia.Rect(Bounds.Size));
        if (w < 1 || h < 1) return;
        // The bitmap is rebuilt only when the pixel size changes. For example, 300×200 logical at
        // scaling 1.5 needs a 450×300 bitmap.
        if (frame == null || frame.PixelSize.Width != w || frame.PixelSize.Height != h)
        {
            frame?.Dispose();
            frame = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(w, h),
                new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        }
        using (var l = frame.Lock())
        using (var surf = SKSurface.Create(new SKImageInfo(l.Size.Width, l.Size.Height, SKColorType.Bgra8888, SKAlphaType.Premul), l.Address, l.RowBytes))
        {
            try { Paint(surf.Canvas, w, h, k); }
            catch (Exception e) { TorvoLia.RibbonUi.Log("MBTD ve: " + e.Message); }
            surf.Canvas.Flush();
        }
        // The source rectangle is in bitmap pixels and the destination is in logical units, which
        // undoes the scaling.
        context.DrawImage(frame, new Avalonia.Rect(0, 0, w, h), new Avalonia.Rect(Bounds.Size));
    }

    /// <summary>File PNG: vẽ bản chất lượng cao đúng chế độ đang xem, không qua vùng xem.</summary>
    public bool SavePng(string path)
    {
        var w = PxW;
        var h = PxH;
        // A control smaller than 2 pixels in either direction is exported at a fixed 1200×800
        // instead.
        if (w < 2 || h < 2) { w = 1200; h = 800; }
        using (var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul)))
        {
            using (var c = new SKCanvas(bmp)) Paint(c, w, h, RenderK);
            using (var img = SKImage.FromBitmap(bmp))
            using (var dat = img.Encode(SKEncodedImageFormat.Png, 90))
            using (var str = File.Create(path)) dat.SaveTo(str);
        }
        // Repaints the view after the off-screen Paint, so anything Paint rebuilds is refreshed
        // for the screen size.
        InvalidateVisual();
        return true;
    }
}
