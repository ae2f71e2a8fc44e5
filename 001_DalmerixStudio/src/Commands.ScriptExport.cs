/*
 * Turns selected text into polylines traced from its rendered outline, parses SVG path data into
 * point runs, exports one paper layout to its own DWG file, and writes the current view to PNG,
 * JPG or a hand-built BMP. The commands use the same prompt pattern as the other script commands:
 * yield an Ask, then read c.R. Default output names come from the drawing's file name, or BanVe
 * when it has none, and are placed in OutDir. Image export renders the scene at twice the view
 * size through SceneRenderer, then encodes with SkiaSharp or passes the bitmap to WriteBmp24.
 */
using System.IO;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;
public static partial class ScriptCmds {
    /// <summary>Đa tuyến từ chữ: thay mỗi chữ được chọn bằng nét vẽ của chính nó.</summary>
    private static IEnumerable<Ask> TxtExpCmd(ScriptCtx c) {
        yield return c.Select("chọn chữ (TEXT / MTEXT) rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        // Only TEXT and MTEXT are kept; other selected entities are neither converted nor deleted.
        var txt = c.R.Sel.Where(e => e is TextEntity || e is MText).ToList();
        if (txt.Count == 0) { c.Note("TXTEXP: không có chữ trong tập chọn."); yield break; }
        var scn = c.Ed.Cs.Scene;
        var rep = new List<Entity>();
        int n = 0;
        foreach (var t in txt) {
            // Outlines come from the scene primitives owned by each text entity, so the result
            // follows what is displayed.
            var prims = scn.Items.Where(p => p.Owner == t).ToList();
            if (prims.Count == 0) continue;                 // chữ rỗng / dựng không ra
            foreach (var o in TextOutlines(scn, prims)) {
                var pl = new LwPolyline { IsClosed = o.Item2, Layer = t.Layer, Color = t.Color,
                    LineType = t.LineType, LineWeight = t.LineWeight };
                var v = o.Item1;
                // Vertices arrive as flat x,y pairs. A pair within 1e-9 of the previous one (sum
                // of |dx| and |dy|) is skipped, so repeated points add no zero-length segments.
                for (int j = 0; j + 1 < v.Length; j += 2) {
                    if (j > 0 && Math.Abs(v[j] - v[j - 2]) + Math.Abs(v[j + 1] - v[j - 1]) < 1e-9) continue;
                    pl.Vertices.Add(new LwPolyline.Vertex(new XY(v[j], v[j + 1])));
                }
                if (o.Item2 && pl.Vertices.Count > 2) {                  // khép mà vẫn giữ đỉnh cuối: bỏ đỉnh trùng đầu
                    var f = pl.Vertices[0].Location;
                    var L = pl.Vertices[pl.Vertices.Count - 1].Location;
                    if (Math.Abs(f.X - L.X) + Math.Abs(f.Y - L.Y) < 1e-9) pl.Vertices.RemoveAt(pl.Vertices.Count - 1);
                }
                // Outlines left with fewer than two vertices are dropped, yet the text still
                // counts toward n.
                if (pl.Vertices.Count >= 2) rep.Add(pl);
            }
            n++;
        }
        // When nothing was built, the original text stays. Otherwise the text is deleted only
        // after the polylines have been added.
        if (rep.Count == 0) { c.Note("TXTEXP: không dựng được nét chữ."); yield break; }
        c.Ed.AddEntities(rep, "TXTEXP");
        c.Ed.Delete(txt.Take(txt.Count).ToList());
        c.Note("TXTEXP: " + n + " chữ → " + rep.Count + " đa tuyến (" + rep.OfType<LwPolyline>().Count(p => p.IsClosed) + " kín).");
    }

    /// <summary>Đường SVG (M/L/H/V/Q/C/Z) → các nhánh điểm; Q/C chia 8 đoạn.</summary>
    private static List<Tuple<double[], bool>> SvgPath(string d) {
        // Each branch is a flat x,y array plus a closed flag. cx,cy is the current point and sx,sy
        // is the subpath start, which Z returns to.
        var o = new List<Tuple<double[], bool>>();
        var cur = new List<double>();
        double cx = 0, cy = 0, sx = 0, sy = 0;
        // Tokens are command letters or numbers with an optional sign, decimal part and exponent;
        // commas and spaces simply fall away between matches.
        var tok = System.Text.RegularExpressions.Regex.Matches(d,
                @"[MmLlHhVvQqCcZz]|-?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?")
            .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToList();
        int i = 0; char cmd = 'M';
        Func<double> num = () => double.Parse(tok[i++], System.Globalization.CultureInfo.InvariantCulture);
        // seal keeps the current run as an open branch only if it has at least two points (four
        // numbers); shorter runs are discarded.
        Action seal = () => { if (cur.Count >= 4) o.Add(Tuple.Create(cur.ToArray(), false)); cur = new List<double>(); };
        while (i < tok.Count) {
            string t = tok[i];
            // A letter sets the command for all numbers that follow until the next letter, so
            // repeated coordinate groups reuse it.
            if (char.IsLetter(t[0])) { cmd = t[0]; i++;
                if (cmd == 'Z' || cmd == 'z') { if (cur.Count >= 4) o.Add(Tuple.Create(cur.ToArray(), true)); cur = new List<double>(); cx = sx; cy = sy; }
                continue; }
            // Lowercase commands are relative to the current point; for example, l 3 4 from
            // (10,10) adds (13,14).
            bool rel = char.IsLower(cmd); char C = char.ToUpperInvariant(cmd);
            switch (C) {
                case 'M': { double x = num(), y = num(); if (rel) { x += cx; y += cy; }
                    // After a move, further coordinate pairs are read as line-to, relative or
                    // absolute to match the move.
                    seal(); cur.Add(x); cur.Add(y); cx = sx = x; cy = sy = y; cmd = rel ? 'l' : 'L'; break; }
                case 'L': { double x = num(), y = num(); if (rel) { x += cx; y += cy; }
                    cur.Add(x); cur.Add(y); cx = x; cy = y; break; }
                case 'H': { double x = num(); if (rel) x += cx; cur.Add(x); cur.Add(cy); cx = x; break; }
                case 'V': { double y = num(); if (rel) y += cy; cur.Add(cx); cur.Add(y); cy = y; break; }
                case 'Q': { double x1 = num(), y1 = num(), x = num(), y = num(); if (rel) { x1 += cx; y1 += cy; x += cx; y += cy; }
                    // Samples t = 1/8 through 8/8 and skips t = 0, which is the current point, so
                    // each curve adds eight points ending at its endpoint.
                    for (int j = 1; j <= 8; j++) { double s = j / 8.0, mt = 1 - s;
                        cur.Add(mt * mt * cx + 2 * s * mt * x1 + s * s * x); cur.Add(mt * mt * cy + 2 * s * mt * y1 + s * s * y); }
                    cx = x; cy = y; break; }
                case 'C': { double x1 = num(), y1 = num(), x2 = num(), y2 = num(), x = num(), y = num();
                    if (rel) { x1 += cx; y1 += cy; x2 += cx; y2 += cy; x += cx; y += cy; }
                    for (int j = 1; j <= 8; j++) { double s = j / 8.0, mt = 1 - s;
                        cur.Add(mt*mt*mt*cx + 3*s*mt*mt*x1 + 3*s*s*mt*x2 + s*s*s*x);
                        cur.Add(mt*mt*mt*cy + 3*s*mt*mt*y1 + 3*s*s*mt*y2 + s*s*s*y); }
                    cx = x; cy = y; break; }
                // Only Z reaches here as the current command, so any numbers after it are skipped
                // one at a time.
                default: i++; break;
            }
        }
        seal(); return o;
    }

    /// <summary>EXPORTLAYOUT: xuất riêng một Layout giấy thành .dwg. Đề xuất &lt;tên bản vẽ&gt;_&lt;Layout&gt;.dwg.</summary>
    private static IEnumerable<Ask> ExportLayoutCmd(ScriptCtx c) {
        // The active layout is used unless it is Model or unavailable. In that case the user names
        // one, defaulting to the first paper layout by tab order.
        var lay = c.C.LayoutNow != null ? c.C.LayoutNow() : null;
        if (lay == null || lay.Name == "Model") {
            var names = c.Doc.Layouts.Where(l => l.Name != "Model").OrderBy(l => l.TabOrder)
                         .Select(l => l.Name).ToList();
            if ( names.Count == 0) { c.Note("Bản vẽ không có Layout."); yield break; }
            yield return c.Text("tên Layout cần xuất <" + names[0] + ">", names[0], true);
            string nm = (c.R.Text ?? "").Trim();
            // Matching ignores case, and typing Model is refused like an unknown name.
            lay = c.Doc.Layouts.FirstOrDefault(l => string.Equals(l.Name, nm, StringComparison.OrdinalIgnoreCase) && l.Name != "Model");
            if (lay == null) { c.Note("Không có Layout \"" + nm + "\"."); yield break; }
        }
        string baseName = Path.GetFileNameWithoutExtension(DalmerixCad.PathOf(c.Doc) ?? ""); if (string.IsNullOrEmpty(baseName)) baseName = "BanVe";
        // Characters invalid in file names become underscores, so layout A/B yields
        // <drawing>_A_B.dwg.
        string def = Path.Combine(OutDir(c), baseName + "_" + new string(lay.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()) + ".dwg");
        yield return c.Text("tệp DWG xuất ra <" + def + ">", def, true);
        string outPath = string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim().Trim('"');
        // .dwg is appended only when the path has no extension at all; any other extension given
        // is kept.
        if (!Path.HasExtension(outPath)) outPath += ".dwg";
        // Export returns null on success and error text otherwise; rep carries the counts reported
        // below.
        string err = ExportLayoutOps.Export(c.Doc, lay.Name, outPath, out var rep);
        if (err != null) { c.Note("EXPORTLAYOUT: " + err); yield break; }
        c.Note("EXPORTLAYOUT \"" + lay.Name + "\" → " + outPath + ": " + rep.Paper + " đối tượng giấy, " + rep.Viewports + " khung nhìn — giữ " + rep.Kept + ", cắt " + rep.Clipped + " (" + rep.Pieces + " khúc), phá " + rep.Exploded + " block vắt khung, bỏ " + rep.Dropped + " ngoài khung.");
    }

    /// <summary>Xuất khung nhìn ra ảnh (PNG / JPG / BMP), phóng ×2: cùng khung, điểm ảnh vuông.</summary>
    private static IEnumerable<Ask> ImageOutCmd(ScriptCtx c, string fmt) {
        bool jpg = fmt == "jpg";
        bool bmpF = fmt == "bmp";
        var vv = c.C.View;
        // A view narrower or shorter than 10 is treated as no view.
        if (vv == null || vv.W < 10 || vv.H < 10) { c.Note("Chưa có khung nhìn."); yield break; }
        string baseName = Path.GetFileNameWithoutExtension(DalmerixCad.PathOf(c.Doc) ?? "");
        if (string.IsNullOrEmpty(baseName)) baseName = "BanVe";
        string def = Path.Combine(OutDir(c), baseName + "." + fmt);
        yield return c.Text("tệp ảnh <" + def + ">", def, true);
        string outPath = string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim().Trim('"');
        if (!Path.HasExtension(outPath)) outPath += "." + fmt;
        // Doubling W, H and the scale K while keeping the centre renders the same region at twice
        // the pixel density; for example, an 800×600 view gives 1600×1200.
        double sc = 2;                              // ×2
        var vp = new ViewXf { W = vv.W * sc, H = vv.H * sc, K = vv.K * sc, Cx = vv.Cx, Cy = vv.Cy };
        int pw = (int)Math.Round(vp.W), ph = (int)Math.Round(vp.H);
        // Rendering, folder creation and writing share one try, so any failure becomes a note with
        // the exception message.
        try {
            using (var bmp = new SKBitmap(pw, ph, false))
            using (var cv = new SKCanvas(bmp)) {
                SceneRenderer.Render(cv, c.Ed.Cs.Scene, vp, null, null, true);
                // Creating the folder first lets a typed path point into a directory that does not
                // exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
                // BMP skips SkiaSharp encoding; JPEG is written at quality 92 and PNG at 100.
                if (bmpF) WriteBmp24(bmp, outPath);
                else using (var img = SKImage.FromBitmap(bmp))
                using (var data = img.Encode(jpg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, jpg ? 92 : 100))
                using (var f = File.Create(outPath)) data.SaveTo(f);
            }
            c.Note(fmt.ToUpperInvariant() + "OUT: " + pw + " × " + ph + " điểm ảnh → " + outPath);
        } catch (Exception e) { c.Note("Không ghi được ảnh: " + e.Message); }
    }

    /// <summary>BMP 24 bit không nén: tiêu đề và điểm ảnh ghi tay.</summary>
    private static void WriteBmp24(SKBitmap b, string file) {
        // Each row is padded to a multiple of 4 bytes; for example, width 5 needs 15 bytes,
        // rounded up to 16.
        int w = b.Width, h = b.Height, rs = ((w * 3 + 3) / 4) * 4;
        // The 54 bytes are the 14-byte file header plus the 40-byte info header.
        int total = 54 + rs * h;
        var d = new byte[total];
        void I32(int at, int v) { d[at] = (byte)v; d[at + 1] = (byte)(v >> 8); d[at + 2] = (byte)(v >> 16); d[at + 3] = (byte)(v >> 24); }
        // Fields are little-endian: total size at 2, pixel offset 54 at 10, info size 40 at 14,
        // then width, height, one plane and 24 bits; fields left zero mean no compression.
        d[0] = (byte)'B'; d[1] = (byte)'M'; I32(2, total); I32(10, 54); I32(14, 40);
        // 2835 pixels per metre, about 72 dpi, is set for both axes.
        I32(18, w); I32(22, h); d[26] = 1; d[28] = 24; I32(34, rs * h); I32(38, 2835); I32(42, 2835);
        for (int y = 0; y < h; y++) {
            int q = 54 + (h - 1 - y) * rs;                          // dòng BMP đi dưới lên
            // Each pixel is written blue, green, red; alpha is dropped and row padding stays zero.
            for (int x = 0; x < w; x++) { var p = b.GetPixel(x, y); d[q++] = p.Blue; d[q++] = p.Green; d[q++] = p.Red; }
        }
        File.WriteAllBytes(file, d);
    }
}
