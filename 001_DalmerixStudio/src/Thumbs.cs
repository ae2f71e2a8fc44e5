using System.Text;
using SkiaSharp;
using ACadSharp;
using ACadSharp.IO;

namespace Dalmerix.Studio;

// Ảnh xem trước của một tài liệu (PNG ở %LocalAppData%\DalmerixStudio\anhnho), đặt tên theo
// SHA1(đường dẫn đầy đủ); cache cũ hơn tệp gốc thì bỏ. Xuất:
//  • Get()       — đường dẫn ảnh nếu đã có cache (ưu tiên), nếu không trích từ DWG Preview
//  • FromScene() — vẽ nền + bản vẽ, ghi đĩa, gọi done khi xong (luồng nền)
// Khung 640×400.
// Luồng vẽ: gate toàn cục — mỗi lúc chỉ một luồng vẽ.
internal static class Thumbs
{
    /// <summary>
    /// The cache frame is fixed at 640×400, and every saved thumbnail is drawn into this size
    /// whatever the source aspect.
    /// </summary>
    public const int W = 640, H = 400;
    public static string Dir = System.IO.Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "anhnho");
    private static readonly SKColor Bg = new(21, 25, 29);

    public static string CachePath(string path)
    {
        using var sha = System.Security.Cryptography.SHA1.Create();
        // The full path is lower-cased before hashing, so paths differing only in case share one
        // cache file.
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()));
        var sb = new StringBuilder();
        // Only the first 10 hash bytes are kept, which gives a 20-hex-character file name.
        for (int i = 0; i < 10; i++) sb.Append(h[i].ToString("x2"));
        return Path.Combine(Dir, sb + ".png");
    }

    public static string? Fresh(string path)
    {
        try
        {
            var t = CachePath(path);
            // A cache older than the source file is treated as missing. Any IO error also counts
            // as no cache.
            return File.Exists(t) && File.Exists(path)
                && File.GetLastWriteTimeUtc(t) >= File.GetLastWriteTimeUtc(path) ? t : null;
        }
        catch { return null; }
    }

    // Ưu tiên thẻ tự vẽ; nếu không có, trả ảnh xem trước gốc DWG.
    public static string? Get(string path) => Fresh(path) ?? FromPreview(path);

    public static string? FromPreview(string path)
    {
        try
        {
            if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            DwgPreview? pv;
            using (var rd = new DwgReader(path)) pv = rd.ReadPreview();
            // Raw data shorter than 40 bytes cannot hold a 40-byte BITMAPINFOHEADER, so it is
            // rejected before BmpFile reads offsets up to 32.
            if (pv is null || pv.RawImage is null || pv.RawImage.Length < 40) return null;
            byte[] img = pv.RawImage;
            if (pv.Code == DwgPreview.PreviewType.Bmp) img = BmpFile(img);
            else if (pv.Code != DwgPreview.PreviewType.Png) return null;
            using var src = SKBitmap.Decode(img);
            if (src is null || src.Width < 8 || src.Height < 8) return null;
            return SaveFit(path, (c, w, h) =>
            {
                float s = Math.Min((float)w / src.Width, (float)h / src.Height);
                float dw = src.Width * s, dh = src.Height * s;
                using var pt = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                c.DrawBitmap(src, new SKRect((w - dw) / 2, (h - dh) / 2, (w + dw) / 2, (h + dh) / 2), pt);
            });
        }
        catch { return null; }
    }
    private static byte[] BmpFile(byte[] dib)
    {
        int bi = BitConverter.ToInt32(dib, 0), bpp = BitConverter.ToInt16(dib, 14),
            used = BitConverter.ToInt32(dib, 32);
        // When biClrUsed is 0, a palette of 2^bpp entries is assumed for 8 bpp or less. For
        // example, 8 bpp gives 256 entries and a 1024-byte palette.
        int pal = used != 0 ? used : bpp <= 8 ? 1 << bpp : 0;
        var f = new byte[14 + dib.Length];
        f[0] = (byte)'B'; f[1] = (byte)'M';
        BitConverter.GetBytes(f.Length).CopyTo(f, 2);
        // Pixel data starts after the 14-byte file header, the info header and 4 bytes per palette
        // entry. For example, 14 + 40 + 256*4 = 1078.
        BitConverter.GetBytes(14 + bi + pal * 4).CopyTo(f, 10);
        Buffer.BlockCopy(dib, 0, f, 14, dib.Length);
        return f;
    }

    // Vẽ PNG xem trước trực tiếp từ Scene (chưa có đường dẫn đích).
    // smooth gán cho SceneRenderer.LineSmoothing trong lúc vẽ. Trả null nếu bản vẽ rỗng.
    // h tự tính theo tỷ lệ bản vẽ (giữ chiều rộng w, kẹp trong khoảng 3/8..3/4 của w).
    public static byte[]? PreviewPng(Scene s, bool smooth = true, int w = 256, int h = 160)
    {
        if (s is null || !(s.X0 < s.X1) || !(s.Y0 < s.Y1)) return null;
        double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
        // The height follows the drawing's aspect but is clamped. With w=256, h stays between 96
        // and 192.
        h = (int)Math.Max(w * 3 / 8, Math.Min(w * 3 / 4, Math.Round(w * dy / dx)));
        using var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SceneRenderer.Background);
            var v = new ViewXf { W = w, H = h };
            // A 4% margin is added on each side so edge geometry is not clipped.
            v.Fit(s.X0 - dx * 0.04, s.Y0 - dy * 0.04, s.X1 + dx * 0.04, s.Y1 + dy * 0.04);
            using var rg = RenderGate.Write();
            // Abort and LineSmoothing are shared static state. They are saved and restored under
            // the gate so other renders keep their own settings.
            var ab = SceneRenderer.Abort; var sm = SceneRenderer.LineSmoothing;
            (SceneRenderer.Abort, SceneRenderer.LineSmoothing) = (null, smooth);
            try { SceneRenderer.Render(c, s, v, null, null, hideTitle: false, markSize: 1); }
            finally { (SceneRenderer.Abort, SceneRenderer.LineSmoothing) = (ab, sm); }
        }
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray();
    }

    // Vẽ ở luồng nền. done(đường dẫn hoặc null) gọi khi xong.
    public static Task FromScene(CadScene cs, string path, Action<string?>? done = null)
    {
        if (cs is null || string.IsNullOrEmpty(path)) return Task.CompletedTask;
        return Task.Run(() =>
        {
            string? out_ = null;
            for (int attempt = 0; attempt < 4 && out_ is null; attempt++)
            {
                // Retries wait 1.5 s, with at most 4 attempts in all.
                if (attempt > 0) Thread.Sleep(1500);
                // Bắt ảnh Scene MỘT LẦN: đọc cs.Scene hai lần (kiểm rỗng rồi vẽ) có thể
                // thấy hai bản vẽ khác nhau khi nền đang đổi cs.
                var scene = cs.Scene;
                // An empty or inverted extent ends the loop with no retry and reports null.
                if (!(scene.X0 < scene.X1) || !(scene.Y0 < scene.Y1)) break; // thật sự rỗng
                try
                {
                    out_ = SaveFit(path, (canvas, w, h) =>
                    {
                        var v = new ViewXf { W = w, H = h };
                        double dx = scene.X1 - scene.X0, dy = scene.Y1 - scene.Y0;
                        v.Fit(scene.X0 - dx * 0.04, scene.Y0 - dy * 0.04,
                              scene.X1 + dx * 0.04, scene.Y1 + dy * 0.04);
                        lock (RenderGate.Lock) // một lúc một luồng vẽ
                        {
                            int my = RenderGate.Gen; var prev = SceneRenderer.Abort;
                            // Bumping RenderGate.Gen from elsewhere aborts this render, and the
                            // cancellation leads to a retry.
                            SceneRenderer.Abort = () => RenderGate.Gen != my; // Gen đổi → bỏ
                            try { SceneRenderer.Render(canvas, scene, v, null, null, hideTitle: false, markSize: 1); }
                            finally { SceneRenderer.Abort = prev; }
                        }
                    });
                }
                catch (OperationCanceledException) { out_ = null; } // bị hủy → thử lại
                catch { out_ = null; break; }                        // lỗi → bỏ hẳn
            }
            // Exceptions from the callback are swallowed so they cannot fault the background task.
            try { done?.Invoke(out_); } catch { }
        });
    }

    private static string SaveFit(string path, Action<SKCanvas, int, int> draw)
    {
        Directory.CreateDirectory(Dir);
        var target = CachePath(path);
        // Ghi tệp tạm rồi rename: hai luồng cùng tệp cache không đè lên nhau.
        var tmp = target + "." + Environment.CurrentManagedThreadId + ".tmp";
        using (var bmp = new SKBitmap(W, H, false))
        {
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(Bg);
                draw(canvas, W, H);
            }
            using var img = SKImage.FromBitmap(bmp);
            using var data = img.Encode(SKEncodedImageFormat.Png, 90);
            using var fs = File.Create(tmp);
            data.SaveTo(fs);
        }
        // Overwrite is used because a stale cache file may already exist at the target.
        File.Move(tmp, target, true);
        return target;
    }
}
