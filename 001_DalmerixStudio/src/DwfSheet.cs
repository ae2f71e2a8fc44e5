/*
 * Reads one sheet of a DWF package, which is a zip archive, and rebuilds it as model-space
 * polylines and text with a bounding box. Get caches results by path plus sheet name and reuses
 * them while the file's last-write time is unchanged. Load chooses the XPS page reader when any
 * entry ends in .fpage and the binary W2D decoder otherwise, then calls Finish to grow the
 * bounding box. Both readers fill the Polys and Texts lists of one DwfSheet and map points through
 * the inverse of a Units matrix when one is found, otherwise through the identity. Failures show
 * up as Error, or for W2D as Partial and Stop, and anything read before the failure is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Đọc một trang của bộ vẽ DWF và dựng lại thành nét và chữ trong model-space.
///
/// Hai định dạng đọc được:
///   • DWF V6: manifest.xml liệt kê trang, nét vẽ nằm trong luồng W2D nhị phân.
///   • DWF X (XPS): mỗi trang là một .fpage FixedPage, nét là Path/Glyphs XAML,
///     tên trang lấy từ descriptor.xml cùng thư mục.
/// </summary>
public sealed class DwfSheet
{
    /// <summary>
    /// One output figure: P holds interleaved x,y model-space coordinates, Closed and Fill are
    /// flags set by the readers, and C is the colour, null when none was given.
    /// </summary>
    public sealed class Poly
    {
        public double[] P;
        public bool Closed, Fill;
        public SKColor? C;
    }
    /// <summary>
    /// One text run: X,Y is the insertion point, H is the height after unit and CapK scaling, and
    /// Rot is the baseline angle in radians.
    /// </summary>
    public sealed class Txt
    {
        public string S;
        public double X, Y, H, Rot;
        /// <summary>Hệ số kéo ngang của chữ, mặc định 1.</summary>
        public double W = 1;
        public SKColor? C;
    }

    public readonly List<Poly> Polys = new();
    public readonly List<Txt> Texts = new();
    /// <summary>Bbox model-space của mọi nét và chữ.</summary>
    public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;
    /// <summary>
    /// Holds the exception message when Get's load throws, or a short message when no drawable part
    /// exists; such a sheet has no geometry.
    /// </summary>
    public string Error;
    /// <summary>Mô tả bản ghi W2D nơi việc đọc đã dừng, kèm vị trí và các byte xung quanh.</summary>
    public string Stop;
    /// <summary>W2D có bản ghi không đọc được — đã dừng lại trước nó, phần trước đó vẫn giữ.</summary>
    public bool Partial;
    /// <summary>Trang đang được đọc.</summary>
    public string Sheet;
    /// <summary>Mọi trang có trong bộ vẽ.</summary>
    public List<string> Sheets = new();
    /// <summary>
    /// True until Grow has taken at least one point that is not NaN, because X0 starts above X1.
    /// </summary>
    public bool Empty => X0 > X1;

    /// <summary>
    /// Factor that both readers apply to every text height after unit scaling.
    /// </summary>
    const double CapK = 0.716;
    /// <summary>
    /// Process-wide cache keyed by path and sheet name joined with '|', compared ignoring case;
    /// entries are only replaced, never removed.
    /// </summary>
    static readonly Dictionary<string, Entry> cache = new(StringComparer.OrdinalIgnoreCase);
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Pairs a loaded sheet with the file's UTC last-write time at the moment of loading.
    /// </summary>
    sealed class Entry { public DateTime Stamp; public DwfSheet Sheet; }

    /// <summary>Đọc theo tên trang, nhớ đệm theo lần sửa + trang — đổi trang là đọc lại đúng
    /// phần được yêu cầu.</summary>
    public static DwfSheet Get(string file, string sheet)
    {
        // A null, empty or missing path yields null rather than an error sheet.
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
        string key = file + "|" + sheet;
        var stamp = File.GetLastWriteTimeUtc(file);
        // The cached sheet is used only when its stamp equals the current write time. The lock
        // covers the lookup and the store but not Load, so loads of different files do not block
        // each other.
        lock (cache) if (cache.TryGetValue(key, out var e) && e.Stamp == stamp) return e.Sheet;
        DwfSheet s;
        // Any exception is turned into an error sheet, and that sheet is cached as well, so a
        // broken file is not read again until its write time changes.
        try { s = Load(file, sheet); }
        catch (Exception ex) { s = new DwfSheet { Error = ex.Message }; }
        lock (cache) cache[key] = new Entry { Stamp = stamp, Sheet = s };
        return s;
    }

    public static DwfSheet Load(string file, string sheet)
    {
        // The archive is disposed when Load returns, so the readers copy everything they need into
        // lists first.
        using var z = ZipFile.OpenRead(file);
        // A single .fpage entry anywhere in the archive is enough to select the XPS reader.
        var x = z.Entries.Any(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase));
        var s = x ? LoadX(z, sheet) : Load6(z, sheet);
        // The readers only fill Polys and Texts, so the bounding box has to be computed
        // afterwards.
        s.Finish();
        return s;
    }

    /// <summary>
    /// Grows the bounding box over every polyline vertex and over each text's insertion point plus
    /// an estimated end point. The estimate treats each character as 0.6 times the height wide
    /// along the rotation. For example, 'ABC' with H=2 and Rot=0 at (10,5) also adds (13.6,5).
    /// </summary>
    internal void Finish()
    {
        foreach (var p in Polys) for (int i = 0; i + 1 < p.P.Length; i += 2) Grow(p.P[i], p.P[i + 1]);
        // chỗ đặt chữ và điểm cuối ước lượng theo chiều dài chuỗi
        foreach (var t in Texts) { Grow(t.X, t.Y); Grow(t.X + t.H * 0.6 * (t.S ?? "").Length
            * Math.Cos(t.Rot), t.Y + t.H * 0.6 * (t.S ?? "").Length * Math.Sin(t.Rot)); }
    }
    void Grow(double x, double y)
    {
        // A NaN coordinate is ignored so it cannot corrupt the min/max comparisons; infinities are
        // not filtered.
        if (double.IsNaN(x) || double.IsNaN(y)) return;
        if (x < X0) X0 = x; if (x > X1) X1 = x;
        if (y < Y0) Y0 = y; if (y > Y1) Y1 = y;
    }

    // ------------------------------------------------------------------ tầng zip
    static string At(XElement e, string local)
     => e.Attributes().FirstOrDefault(a => a.Name.LocalName == local)?.Value;

    static string ReadText(ZipArchiveEntry e)
    { using var s = new StreamReader(e.Open(), Encoding.UTF8); return s.ReadToEnd(); }

    static byte[] ReadBytes(ZipArchiveEntry e)
    { using var s = e.Open(); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }

    /// <summary>
    /// Matches an href against entry names ignoring case and slash direction; returns null when
    /// nothing matches.
    /// </summary>
    static ZipArchiveEntry Find(ZipArchive z, string href)
    {
        // chuẩn hoá dấu gạch và bỏ '/' đầu để so với tên mục trong zip.
        var h = (href ?? "").Replace('\\', '/').TrimStart('/');
        return z.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'),
                                                           h, StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------- DWF V6 / W2D
    static List<double> Nums(string s)
    {
        // Extracts every decimal number, with an optional sign, fraction and exponent, from free
        // text and ignores all other characters. For example, '(Units 2,0 -1.5e2)' gives 2, 0,
        // -150. A null string gives an empty list.
        var r = new List<double>();
        foreach (Match m in Regex.Matches(s ?? "", @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?"))
            r.Add(double.Parse(m.Value, IC));
        return r;
    }

    /// <summary>
    /// Picks the W2D stream for the requested sheet from manifest.xml and decodes it. Titles come
    /// from Section elements whose type ends in ePlot; the request is matched ignoring case,
    /// otherwise the first section is used. The stream is tried in this order: a w2d resource with
    /// role '2d streaming graphics', any w2d resource whose role lacks 'markup', the streaming
    /// resource named in the section's descriptor, and finally the first .w2d entry in the archive.
    /// </summary>
    static DwfSheet Load6(ZipArchive z, string sheet)
    {
        var s = new DwfSheet();
        // Looks for manifest.xml at the archive root first, then in any folder.
        var man = z.GetEntry("manifest.xml")
                  ?? z.Entries.FirstOrDefault(e => e.Name.Equals("manifest.xml", StringComparison.OrdinalIgnoreCase));
        ZipArchiveEntry pick = null;
        if (man != null)
        {
            var x = XDocument.Parse(ReadText(man));
            var secs = x.Descendants().Where(e => e.Name.LocalName == "Section"
                        && (At(e, "type") ?? "").EndsWith("ePlot", StringComparison.OrdinalIgnoreCase)).ToList();
            // A section without a title still adds an empty string, so Sheets keeps one name per
            // section.
            foreach (var sec in secs) s.Sheets.Add(At(sec, "title") ?? "");
            var want = secs.FirstOrDefault(e => string.Equals(At(e, "title"), sheet,
                                               StringComparison.OrdinalIgnoreCase))
                       ?? secs.FirstOrDefault();
            if (want != null)
            {
                s.Sheet = At(want, "title");
                var res = want.Descendants().Where(e => e.Name.LocalName == "Resource").ToList();
                // The mime test is a case-sensitive Contains on 'w2d'.
                var w2d = res.Where(e => (At(e, "mime") ?? "").Contains("w2d")).ToList();
                var stream = w2d.FirstOrDefault(e => At(e, "role") == "2d streaming graphics")
                          ?? w2d.FirstOrDefault(e => (At(e, "role") ?? "").IndexOf("markup",
                                                    StringComparison.OrdinalIgnoreCase) < 0);
                // An href that names no entry leaves pick null, so the descriptor route is tried
                // next.
                if (stream != null) pick = Find(z, At(stream, "href"));
                if (pick == null)
                {
                    // sheet cũ: descriptor chứa thông số, vẽ nằm trong w2d con
                    var d = want.Descendants().FirstOrDefault(e => e.Name.LocalName == "Resource"
                            && At(e, "role") == "descriptor");
                    var dz = d != null ? Find(z, At(d, "href")) : null;
                    if (dz != null)
                    {
                        var dx = XDocument.Parse(ReadText(dz));
                        var cj = dx.Descendants().FirstOrDefault(e => e.Name.LocalName.EndsWith("Resource",
                                StringComparison.Ordinal) && At(e, "role") == "2d streaming graphics");
                        if (cj != null) pick = Find(z, At(cj, "href"));
                    }
                }
            }
        }
        // Không có manifest hay không tìm được luồng — lấy .w2d đầu tiên
        if (pick == null)
            pick = z.Entries.FirstOrDefault(e => e.FullName.EndsWith(".w2d", StringComparison.OrdinalIgnoreCase));
        // Without any W2D stream the sheet carries only Error and its Sheets list.
        if (pick == null) { s.Error = "không có luồng W2D"; return s; }

        // Decoding starts at byte 0 of the whole entry.
        new W2d(s).Run(ReadBytes(pick));
        return s;
    }

    // ------------------------------------------------------------- DWF X / XPS
    static DwfSheet LoadX(ZipArchive z, string sheet)
    {
        // Picks one FixedPage, finds the Units transform in a W2X xml file beside it, then walks
        // the page XAML and maps every point into model space.
        var s = new DwfSheet();
        var parts = z.Entries.Where(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase)).ToList();
        ZipArchiveEntry page = null;
        // Each .fpage takes its name from the root name attribute of a descriptor.xml in exactly
        // the same folder; a missing or unparsable descriptor gives an empty name. The first page
        // whose name matches the request, ignoring case, is used.
        foreach (var p in parts)
        {
            // Folder prefix including the trailing slash, or empty for a root-level entry because
            // LastIndexOf returns -1.
            var dir = p.FullName.Substring(0, Math.Max(0, p.FullName.LastIndexOf('/') + 1));
            var desc = z.Entries.FirstOrDefault(e => e.FullName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                                    && e.FullName.Substring(dir.Length) == "descriptor.xml");
            string name = "";
            if (desc != null)
            {
                try { name = (string)XDocument.Parse(ReadText(desc)).Root.Attribute("name") ?? ""; }
                catch { }
            }
            s.Sheets.Add(name);
            if (page == null && string.Equals(name, sheet, StringComparison.OrdinalIgnoreCase))
            { page = p; s.Sheet = name; }
        }
        // With no match, the first .fpage in archive order is used, and it is named by the first
        // entry of Sheets.
        if (page == null && parts.Count > 0) { page = parts[0]; s.Sheet = s.Sheets.FirstOrDefault(); }
        if (page == null) { s.Error = "không có trang FixedPage"; return s; }
        string pdir = page.FullName.Substring(0, Math.Max(0, page.FullName.LastIndexOf('/') + 1));

        // Ma trận Units trong tệp W2X cạnh trang đưa toạ độ trang về model-space.
        Aff units = null;
        // Scans .xml entries whose paths start with the page folder, subfolders included. The
        // first Units element with a Transform attribute in a file containing '<W2X' is taken;
        // files that fail to read are skipped.
        foreach (var fp in z.Entries.Where(q => q.FullName.StartsWith(pdir, StringComparison.OrdinalIgnoreCase)
                                             && q.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            string x;
            try { x = ReadText(fp); } catch { continue; }
            if (x.IndexOf("<W2X", StringComparison.Ordinal) < 0) continue;
            var glyph0 = XDocument.Parse(x).Descendants().FirstOrDefault(q => q.Name.LocalName == "Units"
                                       && q.Attribute("Transform") != null);
            if (glyph0 != null)
            {
                // From16 keeps elements 0,1,4,5 of the 16 numbers as the linear part and 12,13 as
                // the translation. With fewer than 16 numbers it returns null, which leaves units
                // unset, and the loop still stops.
                units = Aff.From16(Nums((string)glyph0.Attribute("Transform")));
                break;
            }
        }

        var px = XDocument.Parse(ReadText(page));
        // The page Height is needed to flip the y axis; a missing attribute counts as 0.
        double pageH = double.Parse((string)px.Root.Attribute("Height") ?? "0", IC);
        var inv = units != null ? units.Inv() : new Aff();
        // Dividing text heights by the Units scale keeps them in the same units as positions
        // mapped through the inverse matrix.
        double kU = units != null ? 1.0 / units.Scale : 1.0;

        // Converts a page point to model space: y is flipped against the page height, both
        // coordinates are divided by 0.080, and then the inverse Units matrix is applied. For
        // example, with no Units and pageH=100, (8,92) becomes (100,100).
        void toModel(double px2, double py2, List<double> o)
        { var m = inv.Map(px2 / 0.080, (pageH - py2) / 0.080); o.Add(m[0]); o.Add(m[1]); }

        // Walk passes every Path and Glyphs element to these callbacks together with the
        // accumulated render transform.
        Walk(px.Root, new Aff(), (geom, m, el) =>
        {
            // Hình kín có Fill thì thêm mặt tô; nét viền khi có Stroke hoặc khi không có Fill.
            var stroke = Brush((string)el.Attribute("Stroke"));
            var fillC = Brush((string)el.Attribute("Fill"));
            // Each figure's points go through the element transform first and then into model
            // space.
            foreach (var fig in PathFigures(geom))
            {
                var pts = new List<double>();
                for (int i = 0; i + 1 < fig.Item1.Count; i += 2)
                {
                    var q = m.Map(fig.Item1[i], fig.Item1[i + 1]);
                    toModel(q[0], q[1], pts);
                }
                // Figures with fewer than two mapped points are dropped.
                if (pts.Count < 4) continue;
                // A closed figure with a Fill becomes a filled polygon. An outline is added as
                // well when Stroke is set or when there is no usable Fill, so a path with neither
                // is still drawn with a null colour. An open figure with a Fill but no Stroke adds
                // nothing.
                if (fillC != null && fig.Item2)
                    s.Polys.Add(new Poly { P = pts.ToArray(), Closed = true, Fill = true, C = fillC });
                if (stroke != null || fillC == null)
                    s.Polys.Add(new Poly { P = pts.ToArray(), Closed = fig.Item2, Fill = false, C = stroke });
            }
        }, (el, m) =>
        {
            // Glyphs without a UnicodeString are skipped, because glyph indices alone are not
            // read.
            string us = (string)el.Attribute("UnicodeString");
            if (string.IsNullOrEmpty(us)) return;
            double ox = D(el, "OriginX"), oy = D(el, "OriginY");
            double sz = D(el, "FontRenderingEmSize");
            var p = m.Map(ox, oy);
            var o1 = new List<double>(); toModel(p[0], p[1], o1);
            // Rotation comes from mapping a second point one unit along the glyph x axis into
            // model space and taking the angle between the two points. This means the page y-flip
            // and any Units rotation are both included.
            var p2 = m.Map(ox + 1, oy);
            var o2 = new List<double>(); toModel(p2[0], p2[1], o2);
            double rot = Math.Atan2(o2[1] - o1[1], o2[0] - o1[0]);
            // Height is the em size times the element transform scale, divided by 0.080, times the
            // inverse Units scale and CapK. For example, an em size of 10 with an identity
            // transform and no Units gives 10/0.080*0.716 = 89.5.
            double h = sz * m.Scale / 0.080 * kU * CapK;
            s.Texts.Add(new Txt { S = us, X = o1[0], Y = o1[1], H = h, Rot = rot,
                                  C = Brush((string)el.Attribute("Fill")) });
        });
        return s;
    }

    /// <summary>
    /// Reads a float attribute using the invariant culture; a missing or unparsable value gives 0.
    /// </summary>
    static double D(XElement e, string a)
    { double v; return double.TryParse((string)e.Attribute(a), NumberStyles.Float, IC, out v) ? v : 0; }

    /// <summary>
    /// Parses '#RRGGBB' or '#AARRGGBB' into an opaque colour. Any other form, including a zero
    /// alpha, gives null. A partial alpha is dropped, so '#80FF0000' becomes opaque red.
    /// </summary>
    static SKColor? Brush(string s)
    {
        if (string.IsNullOrEmpty(s) || s[0] != '#') return null;
        string h = s.Substring(1);
        uint v;
        if (!uint.TryParse(h, NumberStyles.HexNumber, IC, out v)) return null;
        // AARRGGBB, và A=00 thì nghĩa là "không vẽ", không phải "trong suốt".
        if (h.Length == 8) return (v >> 24) == 0 ? null : new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        if (h.Length == 6) return new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return null;
    }

    /// <summary>
    /// 2D affine map x' = A*x + C*y + E, y' = B*x + D*y + F; a new instance is the identity.
    /// </summary>
    sealed class Aff
    {
        public double A = 1, B, C, D = 1, E, F;
        public static Aff From16(IList<double> m)
        {
            if (m.Count < 16) return null;
            return new Aff { A = m[0], B = m[1], C = m[4], D = m[5], E = m[12], F = m[13] };
        }
        /// <summary>
        /// A near-zero determinant returns the identity instead of dividing by zero. Otherwise the
        /// linear part is the 2x2 inverse, and the translation is the original translation negated
        /// and passed through that inverse.
        /// </summary>
        public Aff Inv()
        {
            double det = A * D - B * C;
            if (Math.Abs(det) < 1e-18) return new Aff();
            var r = new Aff { A = D / det, B = -B / det, C = -C / det, D = A / det };
            r.E = -(r.A * E + r.C * F);
            r.F = -(r.B * E + r.D * F);
            return r;
        }
        public double[] Map(double x, double y) => new[] { A * x + C * y + E, B * x + D * y + F };
        /// <summary>
        /// Square root of the absolute determinant, which is the geometric mean of the axis scales;
        /// a uniform scale of 3 gives 3.
        /// </summary>
        public double Scale => Math.Sqrt(Math.Abs(A * D - B * C));
    }
    /// <summary>
    /// Reads 'm11,m12,m21,m22,offsetX,offsetY' into an Aff. Fewer than six numbers, including null
    /// input, gives null; any extra numbers are ignored.
    /// </summary>
    static Aff Matrix(string s)
    {
        var n = Nums(s);
        if (n.Count < 6) return null;
        return new Aff { A = n[0], B = n[1], C = n[2], D = n[3], E = n[4], F = n[5] };
    }
    // ghép hai phép biến đổi: áp inner trước, rồi outer.
    static Aff Mul(Aff inner, Aff outer) => new()
    {
        A = inner.A * outer.A + inner.B * outer.C,
        B = inner.A * outer.B + inner.B * outer.D,
        C = inner.C * outer.A + inner.D * outer.C,
        D = inner.C * outer.B + inner.D * outer.D,
        E = inner.E * outer.A + inner.F * outer.C + outer.E,
        F = inner.E * outer.B + inner.F * outer.D + outer.F,
    };

    /// <summary>Đi cây XAML: Canvas lồng nhau, RenderTransform dạng thuộc tính hoặc
    /// MatrixTransform con, Path.Data là chuỗi hình học XAML, và Glyphs.</summary>
    static void Walk(XElement el, Aff ctm, Action<string, Aff, XElement> path, Action<XElement, Aff> glyphs)
    {
        // Depth-first over child elements in document order. Property elements ending in
        // .Resources or .RenderTransform are not descended into.
        foreach (var e in el.Elements())
        {
            var tag = e.Name.LocalName;
            if (tag.EndsWith(".Resources", StringComparison.Ordinal)
                || tag.EndsWith(".RenderTransform", StringComparison.Ordinal)) continue;
            // A RenderTransform attribute takes priority; otherwise a MatrixTransform inside a
            // child .RenderTransform element is used. Without either, the parent transform passes
            // through unchanged.
            var rt = Matrix((string)e.Attribute("RenderTransform"));
            if (rt == null)
            {
                var mt = e.Elements().FirstOrDefault(q => q.Name.LocalName.EndsWith(".RenderTransform", StringComparison.Ordinal))
                           ?.Elements().FirstOrDefault(q => q.Name.LocalName == "MatrixTransform");
                rt = Matrix((string)mt?.Attribute("Matrix"));
            }
            // The element's own transform is applied before its parent's, so nested Canvas
            // transforms compose from the inside out.
            var m = rt != null ? Mul(rt, ctm) : ctm;
            // Only Canvas, Path and Glyphs are handled; any other element and its children are
            // ignored.
            if (tag == "Canvas") Walk(e, m, path, glyphs);
            else if (tag == "Path")
            {
                string d = (string)e.Attribute("Data");
                // Data dạng {…} là tham chiếu tài nguyên, không phải chuỗi hình học — bỏ qua.
                if (!string.IsNullOrEmpty(d) && !d.StartsWith("{", StringComparison.Ordinal)) path(d, m, e);
            }
            else if (tag == "Glyphs") glyphs(e, m);
        }
    }

    /// <summary>Đọc data hình học XAML: F, M, L, H, V, C, S, Q, A, Z (hoa hoặc thường).
    /// Cũng cho biết mỗi hình đóng hay hở, để chỉ tô hình đóng.</summary>
    static List<Tuple<List<double>, bool>> PathFigures(string d)
    {
        // Splits the string into single letters and numbers, then runs a command state machine.
        // cx,cy is the current point, sx,sy is the figure start used by Z, and lcx,lcy is the last
        // second control point used to reflect S curves. Curves are flattened into 8 segments
        // each, and arcs are flattened by ArcTo.
        var o = new List<Tuple<List<double>, bool>>();
        List<double> cur = null;
        var tok = System.Text.RegularExpressions.Regex.Matches(d, @"[A-Za-z]|[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
        int i = 0;
        char cmd = 'M';
        double cx = 0, cy = 0, sx = 0, sy = 0, lcx = 0, lcy = 0;
        // True while the next token is a number, so a command followed by repeated coordinate
        // groups keeps consuming them.
        Func<bool> more = () => i < tok.Count && !char.IsLetter(tok[i].Value[0]);
        Func<double> num = () => double.Parse(tok[i++].Value, IC);
        // Ends an open figure; a figure with fewer than two points is discarded.
        Action push = () => { if (cur != null && cur.Count >= 4) o.Add(Tuple.Create(cur, false)); cur = null; };
        while (i < tok.Count)
        {
            // A number that is not preceded by a letter reuses the last command.
            if (char.IsLetter(tok[i].Value[0])) cmd = tok[i++].Value[0];
            bool rel = char.IsLower(cmd);
            char C = char.ToUpperInvariant(cmd);
            switch (C)
            {
                // Fill-rule token: its number is read and ignored.
                case 'F': if (more()) num(); break;
                case 'M':
                    // A command with no number after it does nothing, and the loop moves on to the
                    // next letter.
                    if (!more()) break;
                    push();
                    cx = (rel ? cx : 0) + num(); cy = (rel ? cy : 0) + num(); sx = cx; sy = cy;
                    cur = new List<double> { cx, cy };
                    // Coordinate pairs after an M are treated as lines, relative ones when the M
                    // was lowercase.
                    cmd = rel ? 'l' : 'L'; break;
                case 'L':
                    if (!more()) break;
                    cx = (rel ? cx : 0) + num(); cy = (rel ? cy : 0) + num();
                    (cur ?? (cur = new List<double> { cx, cy })).AddRange(new[] { cx, cy });
                    break;
                // H and V extend a figure only while one is open; otherwise they just move the
                // current point.
                case 'H': if (!more()) break; cx = (rel ? cx : 0) + num(); cur?.AddRange(new[] { cx, cy }); break;
                case 'V': if (!more()) break; cy = (rel ? cy : 0) + num(); cur?.AddRange(new[] { cx, cy }); break;
                case 'C': case 'Q': case 'S':
                    if (!more()) break;
                    double x1, y1, x2, y2, xe, ye;
                    // Relative coordinates are based on the current point at the start of this
                    // segment, not on earlier control points.
                    double bx = rel ? cx : 0, by = rel ? cy : 0;
                    if (C == 'C') { x1 = bx + num(); y1 = by + num(); x2 = bx + num(); y2 = by + num();
                                    xe = bx + num(); ye = by + num(); }
                    else if (C == 'S') { x1 = 2 * cx - lcx; y1 = 2 * cy - lcy; x2 = bx + num(); y2 = by + num();
                                         xe = bx + num(); ye = by + num(); }
                    else { double qx = bx + num(), qy = by + num(); x1 = cx + 2.0 / 3 * (qx - cx); y1 = cy + 2.0 / 3 * (qy - cy);
                           xe = bx + num(); ye = by + num(); x2 = xe + 2.0/3 * (qx - xe); y2 = ye + 2.0/3 * (qy - ye); }
                    if (cur == null) cur = new List<double> { cx, cy };
                    // Samples the cubic at t = 1/8 through 8/8 in Bernstein form, so each segment
                    // adds 8 points and ends exactly on its end point.
                    for (int t = 1; t <= 8; t++)
                    {
                        double u = t / 8.0, v = 1 - u;
                        cur.Add(v * v * v * cx + 3 * v * v * u * x1 + 3 * v * u * u * x2 + u * u * u * xe);
                        cur.Add(v * v * v * cy + 3 * v * v * u * y1 + 3 * v * u * u * y2 + u * u * u * ye);
                    }
                    lcx = x2; lcy = y2; cx = xe; cy = ye; break;
                case 'A':
                    if (!more()) break;
                    // Arc parameters: the radii are made positive, the rotation is converted from
                    // degrees to radians, then come the large-arc and sweep flags and finally the
                    // end point.
                    double rx = Math.Abs(num()), ry = Math.Abs(num()), rot = num() * Math.PI / 180;
                    bool large = num() != 0, sweep = num() != 0;
                    double ex = (rel ? cx : 0) + num(), ey = (rel ? cy : 0) + num();
                    if (cur == null) cur = new List<double> { cx, cy };
                    ArcTo(cur, cx, cy, rx, ry, rot, large, sweep, ex, ey);
                    cx = ex; cy = ey; break;
                // Z emits the figure as closed and moves the current point back to the figure
                // start.
                case 'Z': if (cur != null && cur.Count >= 4) o.Add(Tuple.Create(cur, true)); cur = null; cx = sx; cy = sy; break;
                default: i++; break;
            }
        }
        // Emits a trailing open figure.
        push();
        return o;
    }

    /// <summary>
    /// Converts an endpoint-form arc to centre form and appends points after the start point. Zero
    /// radii give a straight line to the end point. Radii too small to reach the end point are
    /// scaled up uniformly by sqrt(lam). The sweep is normalised to the sweep flag's direction and
    /// split into steps of at most pi/32, with at least 4; for example, a half turn gives 32
    /// points.
    /// </summary>
    static void ArcTo(List<double> o, double x0, double y0, double rx, double ry, double phi,
                      bool large, bool sweep, double x1, double y1)
    {
        if (rx < 1e-9 || ry < 1e-9) { o.Add(x1); o.Add(y1); return; }
        double cosp = Math.Cos(phi), sinp = Math.Sin(phi);
        double dx = (x0 - x1) / 2, dy = (y0 - y1) / 2;
        double x1p = cosp * dx + sinp * dy, y1p = -sinp * dx + cosp * dy;
        double lam = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
        if (lam > 1) { double k = Math.Sqrt(lam); rx *= k; ry *= k; }
        double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
        double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
        double coef = den > 0 ? Math.Sqrt(Math.Max(0, num / den)) : 0;
        // The centre lies on the side picked by the flags: when large-arc and sweep agree, the
        // sign of the root is flipped.
        if (large == sweep) coef = -coef;
        double cxp = coef * rx * y1p / ry, cyp = -coef * ry * x1p / rx;
        double ccx = cosp * cxp - sinp * cyp + (x0 + x1) / 2, ccy = sinp * cxp + cosp * cyp + (y0 + y1) / 2;
        // Angles are measured after dividing out the radii, so elliptical arcs use the parametric
        // angle.
        double a0 = Math.Atan2((y1p - cyp) / ry, (x1p - cxp) / rx);
        double da = Math.Atan2((-y1p - cyp) / ry, (-x1p - cxp) / rx) - a0;
        if (sweep && da < 0) da += 2 * Math.PI; else if (!sweep && da > 0) da -= 2 * Math.PI;
        int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 32)));
        for (int t = 1; t <= n; t++)
        {
            double a = a0 + da * t / n;
            double px = rx * Math.Cos(a), py = ry * Math.Sin(a);
            o.Add(ccx + cosp * px - sinp * py);
            o.Add(ccy + sinp * px + cosp * py);
        }
    }

    // ------------------------------------------ W2D — hệ vẽ nhị phân AutoCAD
    sealed class W2d
    {
        readonly DwfSheet s;
        /// <summary>
        /// Raw geometry is kept in W2D integer coordinates and converted only after the whole
        /// stream is read, so a Units record anywhere in the stream applies to every figure.
        /// </summary>
        readonly List<Tuple<double[], bool, bool, SKColor?>> polys = new(); // pts, closed, fill, color
        readonly List<Tuple<string, double, double, double, double, SKColor?>> texts = new(); // s,x,y,h,rot,color
        /// <summary>
        /// b is the stream and i is the read cursor. Every reader below advances i and throws
        /// IndexOutOfRangeException or ArgumentException when it runs past the end.
        /// </summary>
        byte[] b; int i;
        /// <summary>
        /// Current point: most coordinate records add deltas to it, and drawing records leave it at
        /// their last point.
        /// </summary>
        long cx, cy;
        SKColor? col;
        /// <summary>
        /// Drawing state set by records: fill mode, visibility (hidden geometry is read but not
        /// kept), the current colour, and the font height and rotation used by later text.
        /// </summary>
        bool fill, vis = true;
        double fontH, fontRot;
        Aff units;
        public W2d(DwfSheet s) { this.s = s; }

        byte B() => b[i++];
        /// <summary>
        /// Values are read in the platform's byte order through BitConverter.
        /// </summary>
        short S() { short v = BitConverter.ToInt16(b, i); i += 2; return v; }
        ushort US() { ushort v = BitConverter.ToUInt16(b, i); i += 2; return v; }
        int L() { int v = BitConverter.ToInt32(b, i); i += 4; return v; }
        uint UL() { uint v = BitConverter.ToUInt32(b, i); i += 4; return v; }
        /// <summary>
        /// A byte from 1 to 255 is the count itself. A zero byte is followed by a 16-bit value plus
        /// 256; on a little-endian machine, 00 2C 01 gives 300+256 = 556.
        /// </summary>
        int Count() { int c = B(); return c != 0 ? c : US() + 256; }

        void AddPoly(List<long> pts, bool closed, bool isFill)
        {
            // Needs at least two points, and nothing is kept while visibility is off.
            if (!vis || pts.Count < 4) return;
            polys.Add(Tuple.Create(pts.Select(v => (double)v).ToArray(), closed, isFill, col));
        }
        /// <summary>
        /// Samples an elliptical arc around (x,y), tilted by tilt radians, from a0 to a1. Steps are
        /// at most pi/32 with at least 8, and both end points are kept. A closed arc is filled only
        /// while fill mode is on.
        /// </summary>
        void AddArc(long x, long y, double rx, double ry, double a0, double a1, double tilt, bool closed)
        {
            if (!vis) return;
            double da = a1 - a0;
            int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 32)));
            var pts = new double[(n + 1) * 2];
            double ct = Math.Cos(tilt), st = Math.Sin(tilt);
            for (int k = 0; k <= n; k++)
            {
                double a = a0 + da * k / n, px = rx * Math.Cos(a), py = ry * Math.Sin(a);
                pts[2 * k] = x + px * ct - py * st;
                pts[2 * k + 1] = y + px * st + py * ct;
            }
            polys.Add(Tuple.Create(pts, closed, fill && closed, col));
        }
        /// <summary>
        /// Converts a 16-bit angle, where 65536 is a full turn, to radians; 16384 gives pi/2.
        /// </summary>
        static double Ang(int u) => u * 2 * Math.PI / 65536.0;

        /// <summary>
        /// Decodes the stream, then maps every collected point into the sheet through the inverse
        /// Units matrix, or the identity when none was found. Reading past the end marks the sheet
        /// Partial but keeps everything gathered so far.
        /// </summary>
        public void Run(byte[] data)
        {
            b = data; i = 0;
            try { Loop(); }
            catch (IndexOutOfRangeException) { s.Partial = true; }
            catch (ArgumentException) { s.Partial = true; }
            var inv = units != null ? units.Inv() : new Aff();
            foreach (var pl in polys)
            {
                var pts = pl.Item1; var o = new double[pts.Length];
                for (int k = 0; k + 1 < pts.Length; k += 2)
                    inv.Map(pts[k], pts[k + 1]).CopyTo(o, k);
                s.Polys.Add(new Poly { P = o, Closed = pl.Item2, Fill = pl.Item3, C = pl.Item4 });
            }
            // Text heights are divided by the Units scale and then multiplied by CapK. Positions
            // go through the inverse matrix, while rotation is kept as read.
            double kU = units != null ? 1.0 / units.Scale : 1.0;
            foreach (var t in texts)
            {
                var p = inv.Map(t.Item2, t.Item3);
                s.Texts.Add(new Txt { S = t.Item1, X = p[0], Y = p[1], H = t.Item4 * kU * CapK, Rot = t.Item5, C = t.Item6 });
            }
        }

        /// <summary>
        /// Reads one opcode byte per record and dispatches on it. An unknown opcode stops decoding
        /// because the record's length cannot be known.
        /// </summary>
        void Loop()
        {
            while (i < b.Length)
            {
                byte op = B();
                switch (op)
                {
                    case 0x28:
                    {
                        // st points back at the opening parenthesis so the token text includes it;
                        // Skip consumes bytes up to the matching close.
                        int st = i - 1; Skip();
                        string tok = Encoding.ASCII.GetString(b, st, i - st);
                        // The end marker stops the loop, and any remaining bytes are left unread.
                        if (tok.StartsWith("(EndOfDWF", StringComparison.Ordinal)) return;
                        Ext(tok);
                        break;
                    }
                    // A length-prefixed block is skipped whole. A length of zero or less marks the
                    // sheet Partial and stops, because the cursor would not advance.
                    case 0x7B: { int n = L(); if (n <= 0) { s.Partial = true; return; } i += n; break; }
                    // Colour bytes arrive as blue, green, red, followed by one byte that is read
                    // and ignored.
                    case 0x03: { byte bl = B(), g = B(), r = B(); B();
                        col = new SKColor(r, g, bl); break; }
                    case 0x06: Font(); break;
                    case 0x07:
                    {
                        int n = Count();
                        var pts = new List<long>();
                        // Each vertex is a 16-bit delta pair followed by a 32-bit value that is
                        // read and discarded.
                        for (int v = 0; v < n; v++) { cx += S(); cy += S(); UL(); pts.Add(cx); pts.Add(cy); }
                        Tri(pts); break;
                    }
                    // The segment's start is relative to the current point and its end is relative
                    // to the start; the current point then moves to the end. For example, at
                    // (100,50) with deltas 10,0,5,-5 the segment runs from (110,50) to (115,45).
                    case 0x0C: { long a = cx + S(), c = cy + S(), e = a + S(), d = c + S();
                        AddPoly(new List<long> { a, c, e, d }, false, false); cx = e; cy = d; break; }
                    case 0x8C:
                    {
                        // The count here is a single byte, not the extended Count form, so there
                        // are at most 255 lines.
                        int n = B();
                        for (int v = 0; v < n; v++)
                        {
                            long a = cx + S(), c = cy + S(), e = a + S(), d = c + S();
                            AddPoly(new List<long> { a, c, e, d }, false, false); cx = e; cy = d;
                        }
                        break;
                    }
                    case 0x10: case 0x14:
                    {
                        int n = Count(); var pts = new List<long>();
                        for (int v = 0; v < n; v++) { cx += S(); cy += S(); pts.Add(cx); pts.Add(cy); }
                        // 0x14 is always closed and filled; 0x10 is closed and filled only while
                        // fill mode is on.
                        bool f = op == 0x14 || fill; AddPoly(pts, f, f); break;
                    }
                    case 0x11: Contour(false); break;
                    case 0x12:
                    {
                        // 16-bit centre delta and 16-bit radius. The circle is always closed and
                        // is filled only in fill mode.
                        cx += S(); cy += S(); int r = US();
                        AddArc(cx, cy, r, r, 0, 2 * Math.PI, 0, true); break;
                    }
                    // These records carry data that is read past and not used.
                    case 0x17: L(); break;
                    case 0x87: US(); break;
                    case 0xAC: Count(); break;
                    // Moves the current point by every delta without drawing anything.
                    case 0x8D: { int n = Count(); for (int v = 0; v < n; v++) { cx += S(); cy += S(); } break; }
                    case 0x92:
                    {
                        // Centre delta, radius, and 16-bit start and end angles. An end that is
                        // not after the start wraps by a full turn, and equal angles give a full
                        // closed circle. For example, start 0 and end 16384 give a quarter arc.
                        cx += L(); cy += L();
                        uint r = UL(); int st = US(), en = US();
                        double a0 = Ang(st), a1 = Ang(en);
                        if (en <= st) a1 += 2 * Math.PI;
                        bool circle = st == en || Math.Abs(a1 - a0 - 2 * Math.PI) < 1e-9;
                        AddArc(cx, cy, r, r, circle ? 0 : a0, circle ? 2 * Math.PI : a1, 0, circle);
                        break;
                    }
                    case 0x63:
                    {
                        // Indexed colour: index 0 is replaced by 7 before the lookup.
                        int idx = B();
                        col = DalmerixScene.Aci((short)(idx == 0 ? 7 : idx)); break;
                    }
                    case 0x65:
                    {
                        // Centre delta, two radii, start and end angles, and a tilt. The wrap rule
                        // matches the arc record, but only equal angles make the shape closed.
                        cx += L(); cy += L();
                        uint r = UL(), y = UL(); int st = US(), en = US(), tilt = US();
                        double a0 = Ang(st), a1 = Ang(en);
                        if (en <= st) a1 += 2 * Math.PI;
                        bool circle = st == en;
                        AddArc(cx, cy, r, y, circle ? 0 : a0, circle ? 2 * Math.PI : a1, Ang(tilt), circle);
                        break;
                    }
                    // Fill and visibility switches stay in effect until the opposite record is
                    // read.
                    case 0x46: fill = true; break;
                    case 0x66: fill = false; break;
                    case 0x56: vis = true; break;
                    case 0x76: vis = false; break;
                    case 0x67:
                    {
                        int n = Count(); var pts = new List<long>();
                        for (int v = 0; v < n; v++) { cx += L(); cy += L(); UL(); pts.Add(cx); pts.Add(cy); }
                        Tri(pts); break;
                    }
                    case 0x6B: Contour(true); break;
                    case 0x6C: { long a = cx + L(), c = cy + L(), e = a + L(), d = c + L();
                        AddPoly(new List<long> { a, c, e, d }, false, false); cx = e; cy = d; break; }
                    case 0x6D: { int n = Count(); for (int v = 0; v < n; v++) { cx += L(); cy += L(); } break; }
                    // Absolute move of the current point.
                    case 0x4F: cx = L(); cy = L(); break;
                    case 0x70:
                    {
                        int n = Count(); var pts = new List<long>();
                        for (int v = 0; v < n; v++) { cx += L(); cy += L(); pts.Add(cx); pts.Add(cy); }
                        // Closed and filled only while fill mode is on.
                        AddPoly(pts, fill, fill); break;
                    }
                    case 0x72: cx += L(); cy += L(); uint rr = UL(); AddArc(cx, cy, rr, rr, 0, 2 * Math.PI, 0, true); break;
                    case 0x73: UL(); break;
                    case 0x74: case 0x77:
                    {
                        int n = Count(); var pts = new List<long>();
                        for (int v = 0; v < n; v++) { cx += L(); cy += L(); pts.Add(cx); pts.Add(cy); }
                        // 0x74 points become triangles; 0x77 points only advance the cursor and
                        // the current point and are then dropped.
                        if (op == 0x74) Tri(pts); break;
                    }
                    case 0x62:   // PolyBezier32 — mỗi đoạn bezier bậc ba chia 8 bước
                    {
                        int n = Count();
                        // The first delta sets the start point. Each segment then reads three
                        // points, each one relative to the point before it.
                        cx += L(); cy += L();
                        var pts = new List<long> { cx, cy };
                        for (int v = 0; v < n; v++)
                        {
                            long x0 = cx, y0 = cy, x1 = x0 + L(), y1 = y0 + L(),
                                 x2 = x1 + L(), y2 = y1 + L(), x3 = x2 + L(), y3 = y2 + L();
                            for (int t = 1; t <= 8; t++)
                            {
                                double u = t / 8.0, w = 1 - u;
                                // Bezier samples are truncated to long.
                                pts.Add((long)(w * w * w * x0 + 3*w*w*u*x1 + 3*w*u*u*x2 + u*u*u*x3));
                                pts.Add((long)(w * w * w * y0 + 3*w*w*u*y1 + 3*w*u*u*y2 + u*u*u*y3));
                            }
                            cx = x3; cy = y3;
                        }
                        AddPoly(pts, false, false); break;
                    }
                    case 0x18:
                    {
                        cx += L(); cy += L();
                        string t = Str();
                        // Extra fields are read and discarded: two score lists, eight 32-bit
                        // values and a third score list.
                        Score(); Score(); for (int v = 0; v < 8; v++) L(); Score();
                        // Text is kept only when visible, non-empty, and after a font record has
                        // set a positive height. It uses the font rotation and colour current at
                        // this point.
                        if (vis && !string.IsNullOrEmpty(t) && fontH > 0) texts.Add(Tuple.Create(t, (double)cx, (double)cy, fontH, fontRot, col));
                        break;
                    }
                    case 0x78:
                    {
                        cx += L(); cy += L();
                        string t = Str();
                        if (vis && !string.IsNullOrEmpty(t) && fontH > 0) texts.Add(Tuple.Create(t, (double)cx, (double)cy, fontH, fontRot, col));
                        break;
                    }
                    default:
                        // Mã lạ: không biết độ dài bản ghi nên dừng hẳn, ghi lại vị trí
                        // và các byte xung quanh để báo.
                        s.Partial = true;
                        // Stop shows the opcode, its printable character if it has one, its
                        // offset, the stream length, and up to 48 bytes starting 24 before the
                        // cursor.
                        s.Stop = "0x" + op.ToString("X2") + " ('" + (op is >= 32 and < 127 ? ((char)op).ToString() : "?")
                               + "') tại " + (i - 1) + " / " + b.Length + " sau: "
                               + BitConverter.ToString(b, Math.Max(0, i - 24), Math.Min(48, b.Length - Math.Max(0, i - 24)));
                        return;
                    // Whitespace and no-op bytes between records.
                    case 0x09: break;                 // HardSpace — khoảng nghỉ
                    case 0x0A: break;                 // EOL
                    case 0x0D: break;                 // EOC
                    case 0x20: break;                 // NOP
                }
            }
        }
        /// <summary>
        /// Reads a Count n and then n-1 bytes; each zero byte is followed by a 16-bit value that is
        /// also skipped.
        /// </summary>
        void Score() { int n = Count(); for (int v = 1; v < n; v++) if (B() == 0) US(); }
        /// <summary>
        /// Every window of three consecutive points becomes a filled triangle, stepping one point
        /// at a time, so n points give n-2 triangles.
        /// </summary>
        void Tri(List<long> p)
        {
            if (!vis) return;
            for (int k = 0; k + 5 < p.Count; k += 2)
                polys.Add(Tuple.Create(new[] { (double)p[k], p[k + 1], p[k + 2], p[k + 3], p[k + 4], p[k + 5] },
                                       true, true, col));
        }
        /// <summary>
        /// Reads the number of contours, then all their point counts, and only then the
        /// coordinates. Each contour becomes a closed, filled polygon whatever the fill mode, with
        /// 16-bit or 32-bit deltas.
        /// </summary>
        void Contour(bool l32)
        {
            int n = Count();
            var lens = new int[n];
            for (int v = 0; v < n; v++) lens[v] = Count();
            for (int v = 0; v < n; v++)
            {
                var pts = new List<long>();
                for (int k = 0; k < lens[v]; k++)
                { cx += l32 ? L() : S(); cy += l32 ? L() : S(); pts.Add(cx); pts.Add(cy); }
                AddPoly(pts, true, true);
            }
        }
        /// <summary>
        /// After skipping spaces and tabs, reads one of three forms. A quoted string uses backslash
        /// escapes and takes each byte as one character. A '{' form has a 32-bit character count,
        /// UTF-16 text and an optional '}'. A bare form is a run of bytes above space that stops at
        /// a parenthesis.
        /// </summary>
        string Str()
        {
            while (i < b.Length && (b[i] == ' ' || b[i] == '\t')) i++;
            if (i >= b.Length) return "";
            if (b[i] == '\'')
            {
                i++; var sb = new StringBuilder();
                while (i < b.Length && b[i] != '\'') { if (b[i] == '\\' && i + 1 < b.Length) i++; sb.Append((char)b[i]); i++; }
                i++; return sb.ToString();
            }
            if (b[i] == '{')
            {
                i++; int len = L();
                // A bad length throws, so Run marks the sheet Partial instead of reading beyond
                // the stream.
                if (len < 0 || i + 2 * len > b.Length) throw new IndexOutOfRangeException();
                string r = Encoding.Unicode.GetString(b, i, 2 * len); i += 2 * len;
                if (i < b.Length && b[i] == '}') i++; return r;
            }
            int st = i;
            while (i < b.Length && b[i] is >= 0x21 and not (byte)'(' and not (byte)')') i++;
            return Encoding.ASCII.GetString(b, st, i - st);
        }
        void Font()
        {
            // Bitmask of the fields present. Only the height (bit 32) and the rotation (bit 64)
            // are kept; all other fields are read just to advance the cursor, and they must be
            // read in this bit order.
            ushort m = US();
            if ((m & 1) != 0) Str();
            if ((m & 2) != 0) B();
            if ((m & 4) != 0) B();
            if ((m & 8) != 0) B();
            if ((m & 16) != 0) B();
            if ((m & 32) != 0) fontH = L();
            if ((m & 64) != 0) fontRot = Ang(US());
            if ((m & 128) != 0) US();
            if ((m & 256) != 0) US();
            if ((m & 512) != 0) US();
            if ((m & 1024) != 0) L();
        }
        /// <summary>Tự nhảy qua khối ngoặc, bỏ luôn chuỗi '…' để ký tự trong chuỗi không
        /// bị đếm thành dấu ngoặc mồ côi.</summary>
        void Skip()
        {
            // Depth starts at 1 because the opening parenthesis was already read. Nested
            // parentheses raise the depth, and the loop ends after the matching close or at the
            // end of the stream.
            int depth = 1;
            while (i < b.Length && depth > 0)
            {
                byte c = b[i++];
                // Inside a quoted string a backslash skips the next byte, so an escaped quote does
                // not end the string.
                if (c == '\'') { while (i < b.Length && b[i] != '\'') { if (b[i] == '\\') i++; i++; } i++; }
                else if (c == '(') depth++;
                else if (c == ')') depth--;
            }
        }
        /// <summary>
        /// Takes the keyword after '(' up to whitespace or a parenthesis and handles Units,
        /// Viewport and Color; other keywords are ignored.
        /// </summary>
        void Ext(string tok)
        {
            int sp = 1; while (sp < tok.Length && tok[sp] > ' ' && tok[sp] != '(' && tok[sp] != ')') sp++;
            string kind = tok.Substring(1, sp - 1);
            if (kind == "Units")
            {
                var n = Nums(tok.Substring(sp));
                // Uses the last 16 numbers of the token. For example, '(Units 1 0 0 0 0 1 0 0 0 0
                // 1 0 5 7 0 1)' gives the identity with a translation of (5,7). Only the first
                // valid Units is kept.
                var a = Aff.From16(n.Skip(n.Count - 16).ToList());
                if (a != null && units == null) { units = a; return; }
            }
            else if (kind == "Viewport")
            {
                // A Viewport token may nest its own (Units …) part. It is used only when no Units
                // has been set yet, taking the last 16 numbers after that keyword.
                int j = tok.IndexOf("(Units", StringComparison.Ordinal);
                if (j >= 0 && units == null)
                {
                    var n = Nums(tok.Substring(j + 6));
                    var a = Aff.From16(n.Skip(Math.Max(0, n.Count - 16)).ToList());
                    if (a != null) { units = a; return; }
                }
            }
            else if (kind == "Color")
            {
                var n = Nums(tok.Substring(sp));
                // Three or more numbers are read as red, green and blue; a single number is
                // treated as a colour index.
                if (n.Count >= 3) { col = new SKColor((byte)n[0], (byte)n[1], (byte)n[2]); return; }
                if (n.Count == 1) { col = DalmerixScene.Aci((short)n[0]); }
            }
        }
    }
}
