using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Tokens;

namespace Dalmerix.Studio;

public static partial class PdfVector
{
    /// <summary>Một ghi chú review của trang PDF (toạ độ theo điểm PDF).</summary>
    public sealed class PdfAnnot
    {
        public string Id = "", Type = "", Text = "", Author = "", Date = "", State = "";
        public bool Cloudy, HasColor;
        public double R, G, B;
        /// <summary>Các nét (mảng xy phẳng): nét mực, đỉnh đa giác, đường thẳng, tứ giác tô sáng.</summary>
        public List<double[]> Paths = new();
        /// <summary>Khung x0, y0, x1, y1; null khi không có.</summary>
        public double[] Rect;
    }

    /// <summary>Các ghi chú của một trang; Pages = số trang của tệp, Error khi không đọc được.</summary>
    public sealed class PdfAnnotPage
    {
        public int Pages;
        public string Error;
        public List<PdfAnnot> Items = new();
    }

    /// <summary>Ghi chú review của trang page (đếm từ 0); trả lời (IRT) gộp vào ghi chú gốc: nối chữ, lấy trạng thái.</summary>
    public static PdfAnnotPage ReadAnnots(string path, int page)
    {
        var ap = new PdfAnnotPage();
        try
        {
            using var doc = PdfDocument.Open(path);
            ap.Pages = doc.NumberOfPages;
            if (page < 0 || page >= ap.Pages) { ap.Error = "Không có trang " + (page + 1); return ap; }
            var all = doc.GetPage(page + 1).GetAnnotations().Where(a => a.Type != AnnotationType.Popup && a.Type != AnnotationType.Link).ToList();
            var by = new Dictionary<Annotation, PdfAnnot>();
            foreach (var a in all.Where(a => a.InReplyTo == null)) ap.Items.Add(by[a] = Of(a));
            foreach (var a in all.Where(a => a.InReplyTo != null))
            {
                var root = a.InReplyTo;
                while (root.InReplyTo != null) root = root.InReplyTo;
                if (!by.TryGetValue(root, out var p)) { ap.Items.Add(Of(a)); continue; }
                if (!string.IsNullOrEmpty(a.Content)) p.Text += (p.Text.Length > 0 ? "\n" : "") + a.Content;
                if (Str(a.AnnotationDictionary, "State") is { Length: > 0 } st) p.State = st;
            }
        }
        catch (Exception ex) { ap.Error = ex.Message; }
        return ap;
    }

    static PdfAnnot Of(Annotation a)
    {
        var d = a.AnnotationDictionary;
        var r = a.Rectangle;
        var o = new PdfAnnot
        {
            Id = a.Name ?? "", Type = a.Type.ToString(), Text = a.Content ?? "", Author = Str(d, "T") ?? "",
            Date = a.ModifiedDate ?? "", State = Str(d, "State") ?? "",
            Rect = new[] { r.BottomLeft.X, r.BottomLeft.Y, r.TopRight.X, r.TopRight.Y },
        };
        if (d.TryGet(NameToken.Create("BE"), out DictionaryToken be) && be.TryGet(NameToken.Create("S"), out NameToken s))
            o.Cloudy = s.Data == "C";
        if (Nums(d, "C") is { Count: 3 } c) { o.HasColor = true; o.R = c[0]; o.G = c[1]; o.B = c[2]; }
        if (d.TryGet(NameToken.Create("InkList"), out ArrayToken ink))
            foreach (var t in ink.Data.OfType<ArrayToken>()) o.Paths.Add(t.Data.OfType<NumericToken>().Select(n => n.Double).ToArray());
        foreach (var k in new[] { "Vertices", "L" })
            if (Nums(d, k) is { Count: >= 4 } v) o.Paths.Add(v.ToArray());
        foreach (var q in a.QuadPoints)
        {
            var pts = new List<double>();
            foreach (var p in q.Points) { pts.Add(p.X); pts.Add(p.Y); }
            o.Paths.Add(pts.ToArray());
        }
        // A square note's shape is its box, closed back to the first corner.
        if (a.Type == AnnotationType.Square) o.Paths.Add(new[] { r.Left, r.Bottom, r.Right, r.Bottom, r.Right, r.Top, r.Left, r.Top, r.Left, r.Bottom });
        if (string.IsNullOrEmpty(o.Id)) o.Id = o.Type + ":" + string.Join(",", o.Rect.Select(x => Math.Round(x, 2)));
        return o;
    }

    static string Str(DictionaryToken d, string key) =>
        d.Data.TryGetValue(key, out var t) ? t switch { StringToken s => s.Data, HexToken h => h.Data, NameToken n => n.Data, _ => null } : null;

    static List<double> Nums(DictionaryToken d, string key) =>
        d.TryGet(NameToken.Create(key), out ArrayToken a) ? a.Data.OfType<NumericToken>().Select(n => n.Double).ToList() : null;
}
