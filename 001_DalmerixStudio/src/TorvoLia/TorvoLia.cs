/*
 * Collects small helpers: furniture catalog rows passed to PlanFurn, a bar sketch rendered to a
 * transparent PNG, a 2D point, a lock-guarded text memory kept in uimem.txt, and a document/editor
 * holder. The PNG path goes over the same sketch entities twice: first to measure a bounding box,
 * then to draw them scaled into it. UiMem loads lazily on the first Get or Set and rewrites the
 * whole file on each Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;

namespace TorvoLia
{
    /// <summary>Danh mục thiết bị cho PlanFurn.</summary>
    public static class FurnCatalog
    {
        public static List<PgFurnItem> Items(string cell)
        {
            // Stays null if reading the cache throws, and PlanFurn.Items then gets null.
            List<string[]> rows = null;
            try
            {
                // Each row becomes five strings in the fixed order Type, File, Block, State,
                // Props, with a null State or Props turned into an empty string.
                rows = FurnCat.Cached().Select(r => new[] { r.Type, r.File, r.Block, r.State ?? "", r.Props ?? "" }).ToList();
            }
            catch { }
            return PlanFurn.Items(cell, rows);
        }
    }

    /// <summary>Vẽ hình dạng thanh (Views.Sketch) → PNG nền trong suốt.</summary>
    public static class ShapeImg
    {
        /// <summary>
        /// Display-pixel limits that the scaled drawing must fit inside, minus the margins used
        /// below.
        /// </summary>
        public const int CellW = 299, CellH = 60;
        /// <summary>
        /// Supersampling factor: the bitmap is SS times the reported w and h.
        /// </summary>
        const int SS = 3;
        /// <summary>
        /// A null Dims counts as empty, and the Txt part is added only when present; for example
        /// Type A, Dims 10 and 20, Nl 2 gives A|10,20|2.
        /// </summary>
        public static string Key(Bar b) => b.Type + "|" + string.Join(",", b.Dims ?? new int[0]) + "|" + b.Nl + (b.Txt != null ? "|" + string.Join(",", b.Txt) : "");

        /// <summary>PNG theo khung nội dung; w/h là kích thước hiển thị (ảnh thực gấp SS lần).</summary>
        public static byte[] Png(Bar b, out int w, out int h)
        {
            var d = new Dwg(1);
            Views.Sketch(d, b, 0, 0, 36, 2.6);
            var bb = new Bnd();
            foreach (var e in d.Es)
            {
                if (e.T == 'L') { bb.Add(e.X1, e.Y1); bb.Add(e.X2, e.Y2); }
                else if (e.T == 'P') { foreach (var p in e.Pts) bb.Add(p[0], p[1]); }
                else if (e.T == 'T')
                {
                    // No font exists yet, so text extent is estimated at 0.7 of the height per
                    // character; H 2.6 with 5 characters gives a width of 9.1.
                    double tw = 0.7 * e.H * (e.S ?? "").Length, th = e.H;
                    double lx = e.Ha == 'c' ? e.X1 - tw / 2 : e.Ha == 'r' ? e.X1 - tw : e.X1;
                    double ty = e.Va == 'm' ? e.Y1 - th / 2 : e.Va == 't' ? e.Y1 - th : e.Y1;
                    bb.Add(lx, ty); bb.Add(lx + tw, ty + th);
                }
            }
            // An empty sketch gets a unit box so that W and Ht are not zero in the divisions
            // below.
            if (bb.Empty) { bb.Add(0, 0); bb.Add(1, 1); }
            // Scale is capped at 5.5 and fits 285 by 52; a 100 by 10 box gives min(2.85, 5.2) =
            // 2.85, so w = 285 + 8 = 293 and h = 29 + 6 = 35.
            double k = Math.Min(5.5, Math.Min((CellW - 14) / bb.W, (CellH - 8) / bb.Ht));
            w = (int)Math.Ceiling(bb.W * k) + 8;
            h = (int)Math.Ceiling(bb.Ht * k) + 6;
            // Shifts the origin so the box's left edge lands 4 display pixels in and bb.Y1 sits 3
            // pixels below the top; P flips Y because image rows grow downward.
            double kk = k * SS, mx = bb.X0 - 4 / k, my = bb.Y1 + 3 / k;
            Func<double, double, SkiaSharp.SKPoint> P = (x, y) => new SkiaSharp.SKPoint((float)((x - mx) * kk), (float)((my - y) * kk));
            // Nét đỏ, đậm
            using var bmp = new SkiaSharp.SKBitmap(w * SS, h * SS);
            using var cv = new SkiaSharp.SKCanvas(bmp);
            // Stroke width is multiplied by 3 to match SS, so it looks about 2.2 pixels after
            // downscaling.
            using var pen = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(200, 0, 0), StrokeWidth = 2.2f * 3, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeCap = SkiaSharp.SKStrokeCap.Round, StrokeJoin = SkiaSharp.SKStrokeJoin.Round };
            using var txt = new SkiaSharp.SKPaint { IsAntialias = true };
            cv.Clear(SkiaSharp.SKColors.Transparent);
            foreach (var e in d.Es)
            {
                if (e.T == 'L') cv.DrawLine(P(e.X1, e.Y1), P(e.X2, e.Y2), pen);
                else if (e.T == 'P')
                {
                    using var path = new SkiaSharp.SKPath();
                    var pts = e.Pts.Select(q => P(q[0], q[1])).ToArray();
                    // A polyline with no points is skipped.
                    if (pts.Length == 0) continue;
                    path.MoveTo(pts[0]); for (int i = 1; i < pts.Length; i++) path.LineTo(pts[i]);
                    if (e.Cl) path.Close();
                    cv.DrawPath(path, pen);
                }
            }
            // Texts are drawn in a separate pass after all lines, so they sit on top.
            foreach (var e in d.Es.Where(x => x.T == 'T'))
            {
                // Font size is the text height in bitmap pixels, enlarged by 1.15.
                using var f = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, (float)(e.H * kk * 1.15), 1, 0);
                // Lớp KT xám, còn lại đen
                txt.Color = e.Ly == "KT" ? new SkiaSharp.SKColor(90, 90, 90) : SkiaSharp.SKColors.Black;
                var s = e.S ?? ""; var wd = f.MeasureText(s);
                var p = P(e.X1, e.Y1);
                // A positive dy moves the baseline down, so middle and top alignment hang the text
                // below the anchor.
                float dx = e.Ha == 'c' ? -wd / 2 : e.Ha == 'r' ? -wd : 0, dy = e.Va == 'm' ? (float)(e.H * kk / 2) : e.Va == 't' ? (float)(e.H * kk) : 0;
                cv.Save(); cv.Translate(p.X, p.Y);
                // The angle is negated because the Y axis is flipped; near-zero angles skip the
                // rotation.
                if (Math.Abs(e.Rot) > 1e-9) cv.RotateDegrees((float)-e.Rot);
                cv.DrawText(s, dx, dy, f, txt);
                cv.Restore();
            }
            using var im = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = im.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
    }

    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, for example 1.5,2.
        /// </summary>
        public override string ToString() => X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>"Memory" UI: giá trị textbox…, RAM + đĩa (uimem.txt), khuyết = để trống.</summary>
    public static class UiMem
    {
        /// <summary>
        /// Guards the lazy load, reads and rewrites of map.
        /// </summary>
        static readonly object gate = new object();
        static Dictionary<string, string> map;
        /// <summary>Thư mục lưu uimem.txt; null = không lưu đĩa.</summary>
        public static string Dir;
        static string FilePath => Dir != null ? System.IO.Path.Combine(Dir, "uimem.txt") : null;
        static void Ensure()
        {
            // Loads once, until Reload clears map.
            if (map != null) return;
            map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var p = FilePath;
                if (p != null && System.IO.File.Exists(p))
                    foreach (var ln in System.IO.File.ReadAllLines(p, System.Text.Encoding.UTF8))
                    {
                        var i = ln.IndexOf('\t');
                        // Splits on the first tab, which is safe because Esc turns tabs into \t;
                        // lines with no tab or an empty key are skipped, and a later duplicate key
                        // wins.
                        if (i > 0) map[Unesc(ln.Substring(0, i))] = Unesc(ln.Substring(i + 1));
                    }
            }
            catch { }
        }
        /// <summary>
        /// The next Get or Set rereads the file, so a changed Dir takes effect.
        /// </summary>
        public static void Reload() { lock (gate) map = null; }
        public static string Get(string k) { lock (gate) { Ensure(); return k != null && map.TryGetValue(k, out var v) ? v : null; } }
        public static void Set(string k, string v)
        {
            if (k == null) return;
            lock (gate)
            {
                // A null value is stored as empty. If writing fails, the error is swallowed and
                // the new value stays in memory only.
                Ensure(); map[k] = v ?? "";
                try
                {
                    var p = FilePath; if (p == null) return;
                    var sb = new System.Text.StringBuilder();
                    foreach (var kv in map) sb.Append(Esc(kv.Key)).Append('\t').Append(Esc(kv.Value)).Append('\n');
                    System.IO.File.WriteAllText(p, sb.ToString(), System.Text.Encoding.UTF8);
                }
                catch { }
            }
        }
        /// <summary>
        /// Backslashes are escaped first so the backslashes added for tab and newline are not
        /// doubled; CR is dropped.
        /// </summary>
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");
        static string Unesc(string s)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
                if (s[i] == '\\' && i + 1 < s.Length) { var c = s[++i]; sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c); }
                else sb.Append(s[i]);
            return sb.ToString();
        }
    }

    /// <summary>Shim CadDatabase: giữ Doc và CadEditor.</summary>
    public sealed class Database
    {
        public readonly CadDocument Doc;
        public readonly global::Dalmerix.Studio.CadEditor Ed;
        /// <summary>
        /// Doc is read from the editor once here, so if ed.Doc is later replaced, this field still
        /// holds the old document.
        /// </summary>
        public Database(global::Dalmerix.Studio.CadEditor ed) { Ed = ed; Doc = ed.Doc; }
    }
}
