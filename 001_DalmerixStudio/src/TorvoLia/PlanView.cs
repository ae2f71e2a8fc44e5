using System;
using System.IO;
using SkiaSharp;

namespace TorvoLia
{
    public partial class PgOpt
    {
        /// <summary>Ảnh xem trước: các tầng xếp thành hàng ngang (false = chồng từ trên xuống).</summary>
        public bool Xep;
        /// <summary>Cạnh ngang ảnh xem trước (điểm ảnh).</summary>
        public int Size = 1200;
    }

    /// <summary>Ảnh xem trước phương án MBTD cho trợ lý AI: phương án đang xem vẽ bằng MbtdPreview (nền sáng), các tầng thành hàng
    /// ngang (Flat) hoặc chồng theo chiều dọc.</summary>
    public static class PlanView
    {
        public static bool Flat;
        static PgPlan shown;

        public static void Show(PgPlan p) { shown = p; }

        /// <summary>Ảnh đã vẽ; Save ghi PNG.</summary>
        public sealed class Shot
        {
            internal SKBitmap B;
            public void Save(string file)
            {
                using var img = SKImage.FromBitmap(B);
                using var data = img.Encode(SKEncodedImageFormat.Png, 90);
                using var fs = File.Create(file);
                data.SaveTo(fs);
            }
        }

        /// <summary>Ảnh rộng size điểm ảnh (ít nhất 200) của phương án đang xem.</summary>
        public static Shot Snapshot(int size)
        {
            int w = Math.Max(200, size), n = shown == null || Flat ? 1 : Math.Max(1, shown.Floors.Count), h = Flat || n == 1 ? w * 3 / 4 : w * 3 / 4 * n / 2;
            var b = new SKBitmap(w, h);
            using (var g = new SKCanvas(b))
            {
                g.Clear(SKColors.White);
                if (n == 1) Dalmerix.Studio.MbtdPreview.Draw(g, w, h, shown, shown == null ? "Chưa có phương án." : "", false);
                else
                    // Each floor is drawn on its own bitmap, since the preview clears the whole canvas it draws on.
                    for (int i = 0; i < n; i++)
                    {
                        using var fb = new SKBitmap(w, h / n);
                        using (var fg = new SKCanvas(fb)) Dalmerix.Studio.MbtdPreview.Draw(fg, w, h / n, shown, "", false, 1f, 0f, i);
                        g.DrawBitmap(fb, 0, h / n * i);
                    }
            }
            return new Shot { B = b };
        }

        /// <summary>Ảnh thay cho chụp cửa sổ xem trước: vẽ lại phương án đang xem ở cỡ mặc định.</summary>
        public static class Cam
        {
            public static void CaptureWindows(string file) => Snapshot(1200).Save(file);
        }
    }
}
