using System;
using System.Globalization;
using System.IO;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>So vùng mực của từng cặp ảnh chụp giao diện (cùng cỡ): tham số [1] = tệp kết quả, sau đó từng cặp A B.
/// Ảnh khác biệt: ĐỎ = mực A không gần mực B, XANH = mực B không gần mực A, XÁM = mực trùng, TRẮNG = không mực.</summary>
internal static class InkCmp
{
    /// <summary>
    /// args[0] is ignored, args[1] is the output file, and pairs start at index 2. A trailing
    /// unpaired file is ignored.
    /// </summary>
    public static int Run(string[] args)
    {
        var sb = new System.Text.StringBuilder();
        // INKCMP_R đặt bán kính nới vùng mực; mặc định 2 px.
        int r = 2;
        // TryParse sets r to 0 when the variable is missing or invalid, and the check below turns
        // that back into 2.
        int.TryParse(Environment.GetEnvironmentVariable("INKCMP_R"), out r);
        if (r <= 0) r = 2;
        for (int k = 2; k + 1 < args.Length; k += 2)
        {
            var a = args[k]; var b = args[k + 1];
            try { sb.AppendLine(Path.GetFileName(a) + " ~ " + Path.GetFileName(b) + ": " + One(a, b, r)); }
            catch (Exception ex) { sb.AppendLine(Path.GetFileName(a) + " ~ " + Path.GetFileName(b) + ": LỖI " + ex.Message); }
        }
        File.WriteAllText(args[1], sb.ToString());
        Console.Write(sb.ToString());
        return 0;
    }

    /// <summary>Mực = điểm không trong suốt có độ sáng dưới 200.</summary>
    static bool[] Ink(SKBitmap bm)
    {
        var px = bm.Pixels;
        var m = new bool[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            var c = px[i];
            // Luma uses weights 0.299/0.587/0.114 in integer thousandths; for pure red it is
            // 299*255/1000 = 76, which counts as ink.
            m[i] = c.Alpha > 0 && (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000 < 200;
        }
        return m;
    }

    /// <summary>Nới vùng mực r điểm theo chiều ngang rồi chiều dọc.</summary>
    static bool[] Dilate(bool[] m, int w, int h, int r)
    {
        var h1 = new bool[m.Length];
        for (int y = 0; y < h; y++)
        {
            // The sentinels lie far outside any image, so with no ink seen yet the distance test
            // never passes.
            int o = y * w, last = -100000;
            for (int x = 0; x < w; x++) { if (m[o + x]) last = x; else if (x - last <= r) h1[o + x] = true; }
            last = 100000000;
            for (int x = w - 1; x >= 0; x--) { if (m[o + x]) { last = x; h1[o + x] = true; } else if (last - x <= r) h1[o + x] = true; }
        }
        var o2 = new bool[m.Length];
        for (int x = 0; x < w; x++)
        {
            int last = -100000;
            for (int y = 0; y < h; y++) { if (h1[y * w + x]) { last = y; o2[y * w + x] = true; } else if (y - last <= r) o2[y * w + x] = true; }
            last = 100000000;
            for (int y = h - 1; y >= 0; y--) { if (h1[y * w + x]) last = y; else if (last - y <= r) o2[y * w + x] = true; }
        }
        return o2;
    }

    static string One(string pa, string pb, int r)
    {
        using var A = SKBitmap.Decode(pa);
        using var B = SKBitmap.Decode(pb);
        if (A == null || B == null) return "không đọc được ảnh";
        if (A.Width != B.Width || A.Height != B.Height) return "khác cỡ " + A.Width + "×" + A.Height + " / " + B.Width + "×" + B.Height;
        int w = A.Width, h = A.Height;
        bool[] ma = Ink(A), mb = Ink(B);
        bool[] da = Dilate(ma, w, h, r), db = Dilate(mb, w, h, r);
        long na = 0, nb = 0, ca = 0, cb = 0;
        for (int i = 0; i < ma.Length; i++)
        {
            // ca counts A ink lying near some B ink, and cb counts B ink lying near some A ink.
            if (ma[i]) { na++; if (db[i]) ca++; }
            if (mb[i]) { nb++; if (da[i]) cb++; }
        }
        // Ảnh khác biệt: mỗi khối 4×4 thành một điểm màu.
        int gw = Math.Max(1, w / 4), gh = Math.Max(1, h / 4);
        using var diff = new SKBitmap(gw, gh, false);
        for (int by = 0; by < gh; by++)
        for (int bx = 0; bx < gw; bx++)
        {
            bool onlyA = false, onlyB = false, both = false;
            for (int y = by * 4; y < by * 4 + 4 && y < h; y++)
            for (int x = bx * 4; x < bx * 4 + 4 && x < w; x++)
            {
                int i = y * w + x;
                if (ma[i] && !db[i]) onlyA = true;
                else if (mb[i] && !da[i]) onlyB = true;
                else if (ma[i] || mb[i]) both = true;
            }
            diff.SetPixel(bx, by, onlyA ? new SKColor(220, 0, 0) : onlyB ? new SKColor(0, 90, 230)
                                : both ? new SKColor(150, 150, 150) : SKColors.White);
        }
        using (var im = SKImage.FromBitmap(diff)) using (var dat = im.Encode(SKEncodedImageFormat.Png, 90))
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(pa) ?? ".", Path.GetFileNameWithoutExtension(pa) + ".diff.png"), dat.ToArray());
        return string.Format(CultureInfo.InvariantCulture, "A có {0:0.0} % mực B | B có {1:0.0} % mực A (mực A {2}, B {3} điểm)",
            nb == 0 ? 100 : 100.0 * cb / nb, na == 0 ? 100 : 100.0 * ca / na, na, nb);
    }
}
