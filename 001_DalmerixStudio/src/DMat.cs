using System.Globalization;

namespace Dalmerix.Studio;

/// <summary>Vật liệu của mô hình 3D: màu nền, họa tiết lặp (ô W×H, mạch Joint màu JointRgb), độ trong suốt,
/// độ chói tự phát (đèn) và mã mặt cắt. Ghi / đọc thành chuỗi "rgb=…|pat=…|w=…" (KtMaterials cất chuỗi này).
/// Bề mặt lấy mẫu theo toạ độ thế giới (mm), chiếu theo trục pháp tuyến trội.</summary>
public sealed class DMat : ISurface
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public static readonly string[] PatNames = {
        "trơn", "xếp mạch so le", "lưới ô", "ván gỗ", "đá xếp", "ngói", "vân bê tông", "ảnh",
        "xương cá", "lục giác", "hạt (terrazzo)", "vân đá marble", "lam / sóng", "nhám", "đá chẻ", "gạch bông", "xước kim loại" };

    public string Name = "", Cat = "", Img = "";
    public int Rgb = 0xCCCCCC, Pat, JointRgb = -1;
    public double W = 600, H = 600, Joint = 3, Alpha = 1, Lum;
    /// <summary>Mã vật liệu mặt cắt (1..6 như tường, 7 vữa, 8 cách nhiệt, 9 gỗ); -1 = theo loại.</summary>
    public int Cut = -1;
    /// <summary>Gốc (mm) và góc xoay (độ) của họa tiết.</summary>
    public double Ox, Oy, Ang;

    public bool Plain => Pat == 0 || Pat == 7 && string.IsNullOrEmpty(Img);
    public int BaseRgb => Rgb;
    int mean = -1;
    public int MeanRgb
    {
        get
        {
            if (Plain) return Rgb;
            if (mean >= 0) return mean;
            double p = Math.Max(1, Math.Max(W, H) * 2); long r = 0, g = 0, b = 0; int n = 0;
            for (int i = 0; i < 24; i++) for (int j = 0; j < 24; j++) { int c = SampleUV((i + 0.5) * p / 24, (j + 0.5) * p / 24); r += c >> 16 & 255; g += c >> 8 & 255; b += c & 255; n++; }
            return mean = (int)(r / n) << 16 | (int)(g / n) << 8 | (int)(b / n);
        }
    }
    public double MinPeriod => Pat switch
    {
        0 => 1e9, 3 => H, 6 => 50, 16 => 2,
        9 or 10 or 12 or 13 or 14 or 15 => Math.Max(0.5, W),
        _ => Math.Max(0.5, Math.Min(W, H)),
    };

    /// <summary>Mã mặt cắt cho lớp hoàn thiện: Cut nếu đặt; không thì theo loại / tên (đá 4, cách nhiệt 8, gỗ 9, còn lại 0).</summary>
    public int FinishCut
    {
        get
        {
            if (Cut >= 0) return Cut;
            string n = KtDoors.Norm((Name ?? "") + " " + (Cat ?? ""));
            if (n.Contains("CACH NHIET") || n.Contains("XPS") || n.Contains("EPS") || n.Contains("BONG KHOANG")) return 8;
            if (n.StartsWith("DA ") || n.Contains(" DA ") || n.EndsWith(" DA") || n.Contains("GRANITE") || n.Contains("MARBLE")) return 4;
            if (n.Contains("GO ") || n.EndsWith(" GO")) return 9;
            return 0;
        }
    }

    public DMat Clone(string name = null)
    {
        var m = (DMat)MemberwiseClone(); m.mean = -1;
        if (name != null) m.Name = name;
        return m;
    }

    // ---------- chuỗi thuộc tính ----------
    public string Encode()
    {
        var s = "rgb=" + Rgb.ToString("X6") + "|pat=" + Pat + "|w=" + N(W) + "|h=" + N(H) + "|j=" + N(Joint)
              + "|jrgb=" + (JointRgb < 0 ? "" : JointRgb.ToString("X6")) + "|a=" + N(Alpha) + "|img=" + (Img ?? "") + "|cat=" + (Cat ?? "");
        if (Lum > 0) s += "|lum=" + N(Lum);
        if (Cut >= 0) s += "|cut=" + Cut;
        if (Ox != 0 || Oy != 0) s += "|ox=" + N(Ox) + "|oy=" + N(Oy);
        if (Ang != 0) s += "|ang=" + N(Ang);
        return s;
    }
    static string N(double v) => v.ToString("0.######", IC);

    /// <summary>Đọc chuỗi thuộc tính; null khi chuỗi rỗng hoặc có giá trị không đọc được.</summary>
    public static DMat Decode(string name, string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        var m = new DMat { Name = name ?? "" };
        foreach (var part in spec.Split('|'))
        {
            if (part.Trim().Length == 0) continue;
            int i = part.IndexOf('=');
            if (i <= 0) return null;
            string k = part[..i].Trim().ToLowerInvariant(), v = part[(i + 1)..].Trim();
            bool ok = true;
            switch (k)
            {
                case "rgb": ok = Hex(v, out m.Rgb); break;
                case "jrgb": if (v.Length == 0) m.JointRgb = -1; else ok = Hex(v, out m.JointRgb); break;
                case "pat": ok = int.TryParse(v, NumberStyles.Integer, IC, out m.Pat) && m.Pat >= 0 && m.Pat < PatNames.Length; break;
                case "cut": ok = int.TryParse(v, NumberStyles.Integer, IC, out m.Cut); break;
                case "w": ok = D(v, out m.W) && m.W > 0; break;
                case "h": ok = D(v, out m.H) && m.H > 0; break;
                case "j": ok = D(v, out m.Joint) && m.Joint >= 0; break;
                case "a": ok = D(v, out m.Alpha) && m.Alpha >= 0 && m.Alpha <= 1; break;
                case "lum": ok = D(v, out m.Lum); break;
                case "ox": ok = D(v, out m.Ox); break;
                case "oy": ok = D(v, out m.Oy); break;
                case "ang": ok = D(v, out m.Ang); break;
                case "img": m.Img = v; break;
                case "cat": m.Cat = v; break;
            }
            if (!ok) return null;
        }
        return m;
    }
    static bool D(string s, out double v) => double.TryParse(s, NumberStyles.Float, IC, out v);
    static bool Hex(string s, out int v) => int.TryParse(s.TrimStart('#'), NumberStyles.HexNumber, IC, out v) && v >= 0 && v <= 0xFFFFFF;

    public string Describe()
    {
        var s = "#" + Rgb.ToString("X6");
        if (Pat > 0) s += ", " + PatNames[Pat] + " " + N(W) + "×" + N(H) + (Joint > 0 ? ", mạch " + N(Joint) + (JointRgb >= 0 ? " #" + JointRgb.ToString("X6") : "") : "");
        if (Pat == 7 && !string.IsNullOrEmpty(Img)) s += " (" + System.IO.Path.GetFileName(Img) + ")";
        if (Alpha < 1) s += ", trong suốt " + Math.Round((1 - Alpha) * 100).ToString(IC) + "%";
        if (Lum > 0) s += ", phát sáng " + N(Lum);
        return s;
    }

    // ---------- lấy mẫu bề mặt ----------
    [ThreadStatic] static double wrapU, wrapV;
    /// <summary>Bật lặp khít cho các vân nhiễu: ô tu×tv (mm); 0,0 = tắt.</summary>
    public static void SetWrap(double tu, double tv) { wrapU = tu; wrapV = tv; }

    /// <summary>Toạ độ mặt (mm) của điểm thế giới, chiếu theo trục trội dom (0 x, 1 y, 2 z), trừ gốc và xoay góc Ang.</summary>
    public void UV(double x, double y, double z, int dom, out double u, out double v)
    {
        double a = dom == 0 ? y : x, b = dom == 2 ? y : z;
        a -= Ox; b -= Oy;
        if (Ang != 0) { double r = Ang * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r); (a, b) = (a * c + b * s, -a * s + b * c); }
        u = a; v = b;
    }

    public int Sample(double x, double y, double z, int axis) { UV(x, y, z, axis, out var u, out var v); return SampleUV(u, v); }

    /// <summary>Mẫu khi một điểm ảnh phủ pxMm (mm): họa tiết nhỏ hơn hai điểm ảnh lấy màu trung bình, khỏi răng cưa.</summary>
    public int SampleLod(double x, double y, double z, int axis, double pxMm)
        => pxMm * 2 > MinPeriod ? MeanRgb : Sample(x, y, z, axis);

    int JointC => JointRgb >= 0 ? JointRgb : Shade(Rgb, 0.7);

    /// <summary>Màu 0xRRGGBB của họa tiết tại toạ độ mặt (u, v), mm.</summary>
    public int SampleUV(double u, double v)
    {
        double w = Math.Max(0.5, W), h = Math.Max(0.5, H), j = Joint;
        switch (Pat)
        {
            case 1: case 4: case 5:
            {   // xếp so le: hàng lẻ dời nửa viên
                double row = Math.Floor(v / h), uu = u + (((long)row & 1) != 0 ? w / 2 : 0);
                double fu = Mod(uu, w), fv = v - row * h;
                if (fu < j || fv < j) return JointC;
                int c = Rgb;
                if (Pat == 4) c = Shade(c, 0.88 + 0.24 * Hash(Math.Floor(uu / w), row));
                if (Pat == 5) c = Shade(c, 0.7 + 0.45 * Math.Sin(Math.PI * fu / w) * (0.6 + 0.4 * fv / h));
                return c;
            }
            case 2: case 11:
            {
                if (Mod(u, w) < j || Mod(v, h) < j) return JointC;
                if (Pat == 2) return Rgb;
                double t = Math.Sin(u / w * 9 + v / h * 3 + 4 * Noise(u / (w / 3), v / (h / 3), w / 3, h / 3));
                return Math.Abs(t) < 0.08 ? Mix(Rgb, JointC, 0.7) : Rgb;
            }
            case 3:
            {   // ván: hàng cao H, mỗi hàng dời ngẫu nhiên, vân gỗ theo chiều dài
                double row = Math.Floor(v / h), uu = u + Hash(row, 7) * 1000;
                if (v - row * h < j || w > 0 && j > 0 && Mod(uu, Math.Max(w, 1)) < j) return JointC;
                double g = Noise(uu / 300, v / 6, 0, 0);
                return Shade(Rgb, 0.85 + 0.25 * g);
            }
            case 6: return Shade(Rgb, 0.93 + 0.14 * Noise(u / 40, v / 40, Wr(wrapU, 40), Wr(wrapV, 40)));
            case 7: return Image(u, v, w, h);
            case 8:
            {   // xương cá: khối vuông 2W, nửa ván ngang nửa ván dọc, so le theo đường chéo
                double k = Math.Floor((u + v) / w), f = (u + v) - k * w;
                bool horiz = ((long)k & 1) == 0;
                double along = horiz ? u : v;
                if (f < j || Mod(along - (horiz ? k : -k) * w / 2, w) < j) return JointC;
                return Shade(Rgb, horiz ? 1.0 : 0.92);
            }
            case 9:
            {   // lục giác: lưới tam giác bước W (hai lưới chữ nhật lệch nhau), mạch ở biên Voronoi giữa hai tâm gần nhất
                double hw = w, hh = Math.Sqrt(3) * w;
                double ax = Mod(u, hw) - hw / 2, ay = Mod(v, hh) - hh / 2;
                double bx = Mod(u - hw / 2, hw) - hw / 2, by = Mod(v - hh / 2, hh) - hh / 2;
                double da = Math.Sqrt(ax * ax + ay * ay), db = Math.Sqrt(bx * bx + by * by);
                bool edge = Math.Abs(da - db) < j || (da <= db ? hw / 2 - Math.Abs(ax) : hw / 2 - Math.Abs(bx)) < j / 2;
                return edge ? JointC : Rgb;
            }
            case 10:
            {   // hạt: mỗi ô W có một hạt màu mạch, bán kính ngẫu nhiên
                double cu = Math.Floor(u / w), cv = Math.Floor(v / w);
                for (int a = -1; a <= 1; a++) for (int b = -1; b <= 1; b++)
                {
                    double gu = Cell(cu + a, wrapU, w), gv = Cell(cv + b, wrapV, w);
                    double px = (cu + a + Hash(gu, gv)) * w, py = (cv + b + Hash(gv, gu + 3)) * w, r = w * (0.2 + 0.25 * Hash(gu + 5, gv));
                    if ((u - px) * (u - px) + (v - py) * (v - py) < r * r) return JointC;
                }
                return Rgb;
            }
            case 12:
            {   // lam / sóng: dải rộng W, khe Joint, bóng theo mặt cong
                double f = Mod(u, w);
                if (f < j) return JointC;
                return Shade(Rgb, 0.8 + 0.3 * Math.Sin(Math.PI * (f - j) / Math.Max(0.5, w - j)));
            }
            case 13: return Shade(Rgb, 0.85 + 0.3 * Noise(u / w, v / w, Wr(wrapU, w), Wr(wrapV, w)));
            case 14:
            {   // đá chẻ: ô Voronoi cỡ W, mạch ở chỗ hai tâm gần nhất cách đều
                double cu = Math.Floor(u / w), cv = Math.Floor(v / w), d1 = 1e30, d2 = 1e30, id = 0;
                for (int a = -1; a <= 1; a++) for (int b = -1; b <= 1; b++)
                {
                    double gu = Cell(cu + a, wrapU, w), gv = Cell(cv + b, wrapV, w);
                    double px = (cu + a + Hash(gu, gv)) * w, py = (cv + b + Hash(gv, gu + 3)) * w;
                    double d = Math.Sqrt((u - px) * (u - px) + (v - py) * (v - py));
                    if (d < d1) { d2 = d1; d1 = d; id = Hash(gu + 9, gv + 1); } else if (d < d2) d2 = d;
                }
                return d2 - d1 < j ? JointC : Shade(Rgb, 0.85 + 0.3 * id);
            }
            case 15:
            {   // gạch bông: hoa văn đối xứng 4 phía trong ô W
                double fu = Mod(u, w) / w - 0.5, fv = Mod(v, w) / w - 0.5;
                if (Mod(u, w) < j || Mod(v, w) < j) return JointC;
                double r = Math.Sqrt(fu * fu + fv * fv), d = Math.Abs(fu) + Math.Abs(fv);
                bool motif = Math.Abs(r - 0.3) < 0.04 || d < 0.12 || Math.Abs(d - 0.75) < 0.05;
                return motif ? JointC : Rgb;
            }
            case 16: return Shade(Rgb, 0.9 + 0.2 * Noise(u / 200, v / 0.8, Wr(wrapU, 200), Wr(wrapV, 0.8)));
            default: return Rgb;
        }
    }

    static double Mod(double a, double m) => a - m * Math.Floor(a / m);
    static double Wr(double wrap, double cell) => wrap > 0 ? Math.Max(1, Math.Round(wrap / cell)) : 0;
    static double Cell(double c, double wrap, double w) { double n = Wr(wrap, w); return n > 0 ? Mod(c, n) : c; }

    static double Hash(double a, double b)
    {
        unchecked
        {
            uint h = (uint)(long)a * 374761393u + (uint)(long)b * 668265263u;
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 0xFFFFFF) / (double)0x1000000;
        }
    }
    /// <summary>Nhiễu giá trị 0..1, nội suy trơn; nu/nv &gt; 0 thì lặp sau nu×nv ô.</summary>
    static double Noise(double x, double y, double nu, double nv)
    {
        double x0 = Math.Floor(x), y0 = Math.Floor(y), fx = x - x0, fy = y - y0;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        double H(double a, double b) => Hash(nu > 0 ? Mod(a, nu) : a, nv > 0 ? Mod(b, nv) : b);
        double a0 = H(x0, y0), a1 = H(x0 + 1, y0), b0 = H(x0, y0 + 1), b1 = H(x0 + 1, y0 + 1);
        return (a0 + (a1 - a0) * fx) * (1 - fy) + (b0 + (b1 - b0) * fx) * fy;
    }
    static int Shade(int c, double k)
    {
        int r = (int)Math.Clamp((c >> 16 & 255) * k, 0, 255), g = (int)Math.Clamp((c >> 8 & 255) * k, 0, 255), b = (int)Math.Clamp((c & 255) * k, 0, 255);
        return r << 16 | g << 8 | b;
    }
    static int Mix(int a, int b, double t)
        => (int)((a >> 16 & 255) * (1 - t) + (b >> 16 & 255) * t) << 16 | (int)((a >> 8 & 255) * (1 - t) + (b >> 8 & 255) * t) << 8 | (int)((a & 255) * (1 - t) + (b & 255) * t);

    static readonly Dictionary<string, SkiaSharp.SKBitmap> Images = new();
    int Image(double u, double v, double w, double h)
    {
        SkiaSharp.SKBitmap bmp;
        lock (Images)
            if (!Images.TryGetValue(Img ?? "", out bmp))
            {
                try { bmp = System.IO.File.Exists(Img) ? SkiaSharp.SKBitmap.Decode(Img) : null; } catch { bmp = null; }
                Images[Img ?? ""] = bmp;
            }
        if (bmp == null) return Rgb;
        int x = (int)(Mod(u, w) / w * bmp.Width), y = (int)((1 - Mod(v, h) / h) * bmp.Height);
        var c = bmp.GetPixel(Math.Clamp(x, 0, bmp.Width - 1), Math.Clamp(y, 0, bmp.Height - 1));
        return c.Red << 16 | c.Green << 8 | c.Blue;
    }
}
