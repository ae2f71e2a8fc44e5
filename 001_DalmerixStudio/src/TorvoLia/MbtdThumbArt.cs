/*
 * Renders small PNG thumbnails with SkiaSharp. Png allocates a scaled, transparent bitmap, passes
 * its canvas and pixel size to a caller-supplied drawing callback, then encodes the result. Furn
 * is one such callback body: it fits a furniture item into the canvas and draws either PlanSym
 * vector paths through DrawSym or a plain rectangle. FurnKey is built from the same item fields
 * plus PlanSym's loaded flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SkiaSharp;

namespace TorvoLia
{
    public static partial class MbtdThumbArt
    {
        static readonly SKColor Fg = new SKColor(230, 235, 240), Bg = new SKColor(30, 36, 43), Acc = new SKColor(227, 164, 67);
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Pixel size is w and h times s, truncated and at least 1; for example, 64x48 at s=1.5
        /// gives 96x72. Any exception returns null, so callers must check for it.
        /// </summary>
        public static byte[] Png(int w, int h, float s, Action<SKCanvas, float, float> draw)
        {
            try
            {
                int pw = Math.Max(1, (int)(w * s)), ph = Math.Max(1, (int)(h * s));
                using var bmp = new SKBitmap(pw, ph, SKColorType.Rgba8888, SKAlphaType.Premul);
                using var g = new SKCanvas(bmp);
                // Clearing to transparent keeps areas the callback leaves untouched see-through in
                // the PNG.
                g.Clear(SKColors.Transparent);
                draw(g, pw, ph);
                g.Flush();
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                return data.ToArray();
            }
            catch { return null; }
        }
        /// <summary>
        /// Including the loaded flag gives a rectangle-fallback thumbnail a different key from a
        /// symbol thumbnail. The invariant culture keeps the W and D digits the same in every
        /// locale.
        /// </summary>
        public static string FurnKey(PgFurnItem it)
            => "furn:" + it.Type + "|" + it.Name + "|" + it.Label + "|" + it.W.ToString(CI) + "x" + it.D.ToString(CI) + "|" + (PlanSym.Loaded ? "1" : "0");
        /// <summary>
        /// Both helpers return new paints that the caller must dispose, as Furn does with using.
        /// </summary>
        static SKPaint Stroke(SKColor c, float w) => new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = w, Color = c };
        static SKPaint Fill(SKColor c) => new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = c };
        /// <summary>
        /// Any unlisted code, including null, gets the default tan fill.
        /// </summary>
        static SKColor RoomColor(string code) => code switch
        {
            "WC" or "GIAT" => new SKColor(80, 150, 230, 110),
            "GT" or "PHOI" or "BAL" or "SAN" or "STHUONG" or "SANSAU" => new SKColor(70, 160, 100, 100),
            "HALL" => new SKColor(200, 200, 150, 70),
            "TM" => new SKColor(150, 150, 200, 110),
            "XE" or "GARA" or "KHO" => new SKColor(150, 150, 150, 80),
            _ => new SKColor(230, 190, 140, 80),
        };
        /// <summary>
        /// Draws only an arrowhead: two strokes of 2.6*S from (x,y), angled 0.5 radians either side
        /// of the reverse of deg. With deg 0 they point back toward about 151 and 209 degrees.
        /// </summary>
        static void Arrow(SKCanvas g, float x, float y, float deg, SKPaint p, float S)
        {
            double a = deg * Math.PI / 180.0, L = 2.6 * S;
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                double b = a + Math.PI + sgn * 0.5;
                g.DrawLine(x, y, x + (float)(L * Math.Cos(b)), y + (float)(L * Math.Sin(b)), p);
            }
        }
        // Nội thất vẽ MẶT BẰNG (nhìn từ trên): ký hiệu DXF kiến trúc thật (Gửi Xe/Bàn-Ghế/Bếp/Tủ/WC/Bồn rửa-Giặt) qua PlanSym đa nhánh; rơi về khối tỉ lệ kích thước thật khi không có ký hiệu
        public static void Furn(SKCanvas g, float pw, float ph, float S, PgFurnItem it, string cell)
        {
            // Zero or negative sizes fall back to 1000 by 600, so k stays finite.
            double W = it.W > 0 ? it.W : 1000, D = it.D > 0 ? it.D : 600;
            float m = 2f * S;
            // k keeps the aspect ratio inside a 2*S margin. For example, a 100x100 canvas with S=1
            // and a 1000x600 item gives min(0.096, 0.16)=0.096, so the item draws at 96x57.6
            // centred at y0=21.2.
            float k = (float)Math.Min((pw - 2 * m) / W, (ph - 2 * m) / D);
            float x0 = (float)((pw - W * k) / 2), y0 = (float)((ph - D * k) / 2);
            List<PlanSymPath> sym = null;
            try
            {
                if (PlanSym.Loaded)
                {
                    PgFurn f = new PgFurn();
                    f.Type = it.Type; f.Name = it.Name; f.Label = it.Label; f.Cell = cell; f.File = it.File; f.Block = it.Block; f.State = it.State; f.Props = it.Props; f.W = it.W; f.D = it.D; f.Tpl = it.Tpl;
                    sym = PlanSym.Paths(f, W / 2, D / 2, 0);
                }
            }
            catch { sym = null; }
            if (sym != null && sym.Count > 0)
            {
                Func<double, float> X = x => x0 + (float)(x * k);
                // Flips the vertical axis so plan y=0 lands on the bottom edge.
                Func<double, float> Y = y => y0 + (float)((D - y) * k);
                DrawSym(g, sym, X, Y, 0.55f * S);
                return;
            }
            SKRect r = new SKRect(x0, y0, x0 + (float)(W * k), y0 + (float)(D * k));
            using (var fl = Fill(new SKColor(150, 120, 90, 150))) g.DrawRect(r, fl);
            using (var st = Stroke(Fg, 0.8f * S)) { g.DrawRect(r, st); st.StrokeWidth = 2f * S; g.DrawLine(r.Left, r.Top, r.Right, r.Top, st); }
        }
        public static void DrawSym(SKCanvas g, List<PlanSymPath> sym, Func<double, float> X, Func<double, float> Y, float lw)
        {
            using var pStroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
            using var pFill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            foreach (PlanSymPath path in sym)
            {
                // XY holds interleaved x,y pairs; a trailing odd value is ignored and single-point
                // paths are skipped.
                int n = path.XY.Length / 2;
                if (n < 2) continue;
                using var ph = new SKPath();
                ph.MoveTo(X(path.XY[0]), Y(path.XY[1]));
                for (int i = 1; i < n; i++) ph.LineTo(X(path.XY[2 * i]), Y(path.XY[2 * i + 1]));
                if (path.IsFill)
                {
                    // Fill paths with fewer than three points draw nothing and are not stroked
                    // either.
                    if (n >= 3)
                    {
                        ph.Close();
                        // A seven-character style is read as hex after its first character at
                        // alpha 110; for example, a style ending in FF8000 gives red 255, green
                        // 128 and blue 0. Unparseable styles fall back to grey.
                        pFill.Color = path.Style == "m" ? Bg : path.Style == "k" ? Fg : path.Style == "g" ? new SKColor(120, 175, 210, 90)
                            : path.Style.Length == 7 && int.TryParse(path.Style.Substring(1), NumberStyles.HexNumber, CI, out int rgb)
                                ? new SKColor((byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255), 110)
                                : new SKColor(128, 128, 128, 90);
                        g.DrawPath(ph, pFill);
                    }
                    continue;
                }
                if (path.Closed && n > 2) ph.Close();
                // An empty style counts as 'f'. 'o' is opaque at 1.6x width, 's' uses alpha 225 at
                // 1.3x, 'd' uses alpha 205, and any other character uses alpha 180 at lw.
                char st = path.Style.Length > 0 ? path.Style[0] : 'f';
                pStroke.Color = st == 'o' ? Fg : Fg.WithAlpha(st == 's' ? (byte)225 : (st == 'd' ? (byte)205 : (byte)180));
                pStroke.StrokeWidth = lw * (st == 'o' ? 1.6f : st == 's' ? 1.3f : 1f);
                g.DrawPath(ph, pStroke);
            }
        }
    }
}
