/*
 * Turns one user-attached file into a list of chat content blocks for an API request. Blocks first
 * checks that the file exists, then sends images through Image (shrunk to at most 1568 px on the
 * longest edge) as a base64 image block and PDFs up to 30 MiB as a base64 document block. Excel,
 * Word, CAD and text-like files are reduced to plain text by Xlsx, Docx, Cad or a direct read,
 * then cut to MaxText characters. Every path, including failures, adds a text block that carries
 * the attachment header, so the model always gets the file's number, name and path.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using ACadSharp.IO;

namespace Dalmerix.Studio;

/// Tệp đính kèm của người dùng → content block chat. Excel/Word/CAD/text → trích NỘI DUNG (AI hiểu);
/// ảnh/PDF → base64 vision. Lorlefen Studio tự đọc nội dung rồi mới truyền cho AI.
internal static class AiAttach
{
    /// <summary>
    /// Matched against the lowercased extension, so ".PNG" and ".png" are treated the same.
    /// </summary>
    private static readonly string[] ImgExt = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"];
    /// <summary>
    /// Files with these extensions are read as text without sniffing and with no size check.
    /// </summary>
    private static readonly string[] TextExt = [".csv", ".txt", ".json", ".xml", ".lsp", ".scr", ".md", ".mbtd", ".tsv", ".ini", ".log", ".dcl", ".lin", ".pat", ".html", ".htm"];
    /// <summary>
    /// Character cap on extracted text: Blocks truncates to it, and Xlsx stops reading rows once
    /// its output passes it.
    /// </summary>
    private const int MaxText = 60000;
    private const int MaxEdge = 1568;
    /// <summary>
    /// MaxImage is the PNG byte limit before Image switches to JPEG. MaxPdf is 31,457,280 bytes; a
    /// larger PDF is not sniffed as text, because it fails the 2,000,000-byte check, so it only
    /// gets the size message.
    /// </summary>
    private const long MaxImage = 3_700_000, MaxPdf = 30 * 1024 * 1024;

    public static bool IsImage(string p) => ImgExt.Contains(Path.GetExtension(p).ToLowerInvariant());

    // ---------- nội dung block cho gọi API ----------

    public static List<JsonObject> Blocks(string path, int n)
    {
        var blocks = new List<JsonObject>();
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var name = Path.GetFileName(path);
        void Text(string t) => blocks.Add(new JsonObject { ["type"] = "text", ["text"] = t });
        var head = $"[Tệp đính kèm {n}: {name}] đường dẫn {path}";
        try
        {
            var fi = new FileInfo(path);
            // A missing file yields one text block instead of an exception.
            if (!fi.Exists) { Text(head + " — KHÔNG THẤY TỆP"); return blocks; }
            if (ImgExt.Contains(ext))
            {
                // Image throws when decoding fails; the catch below turns that into a text block,
                // and no image block is added.
                var (data, mime) = Image(path);
                blocks.Add(new JsonObject { ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = mime, ["data"] = Convert.ToBase64String(data) } });
                Text(head + " (ảnh)");
                return blocks;
            }
            if (ext == ".pdf" && fi.Length <= MaxPdf)
            {
                blocks.Add(new JsonObject { ["type"] = "document", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = "application/pdf", ["data"] = Convert.ToBase64String(File.ReadAllBytes(path)) } });
                Text(head + " (PDF)");
                return blocks;
            }
            // trích nội dung: AI phải NHÌN bản vẽ/dữ liệu chứ không chỉ biết tên (vd bản vẽ kiến trúc trong thư mục dự án)
            string? body = null;
            if (ext is ".xlsx" or ".xlsm") body = Xlsx(path);
            else if (ext is ".docx") body = Docx(path);
            else if (ext is ".dwg" or ".dxf") body = Cad(path);
            else if (TextExt.Contains(ext) || (fi.Length < 2_000_000 && LooksText(path))) body = File.ReadAllText(path);
            if (body != null)
            {
                // Example: a 75,000-character body keeps its first 60,000 characters plus the
                // truncation marker.
                if (body.Length > MaxText) body = body[..MaxText] + "\n… (cắt bớt — tệp còn dài)";
                Text(head + "\n" + body);
            }
            else Text($"{head} ({fi.Length / 1024} KB — Lorlefen không đọc nội dung loại tệp này; dùng đường dẫn)");
        }
        catch (Exception e) { Text(head + " — không đọc được: " + e.Message); }
        return blocks;
    }

    /// <summary>
    /// Treats a file as text when its first 4096 bytes (or fewer, for a short file) contain no zero
    /// byte; an empty file passes.
    /// </summary>
    private static bool LooksText(string p)
    {
        var b = new byte[Math.Min(4096, (int)new FileInfo(p).Length)];
        using (var fs = File.OpenRead(p)) fs.Read(b, 0, b.Length);
        return !b.Any(x => x == 0);
    }

    // ---------- ảnh: ép ≤1568px, nén ≤ ~3.7MB ----------

    public static (byte[] data, string mime) Image(string path)
    {
        using var src = SkiaSharp.SKBitmap.Decode(path) ?? throw new InvalidDataException("không giải mã được ảnh");
        // Example: 3136×2000 gives s = 0.5, so the output is 1568×1000. Images already within the
        // limit keep s = 1.0 and are not resized.
        double s = Math.Min(1.0, MaxEdge / (double)Math.Max(src.Width, src.Height));
        var bmp = src; SkiaSharp.SKBitmap? resized = null;
        if (s < 1.0)
        {
            // Math.Max(1, …) keeps a very thin image at least one pixel wide or tall after
            // scaling.
            resized = src.Resize(new SkiaSharp.SKImageInfo(Math.Max(1, (int)(src.Width * s)), Math.Max(1, (int)(src.Height * s))), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear));
            bmp = resized;
        }
        try
        {
            using var img = SkiaSharp.SKImage.FromBitmap(bmp);
            var png = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
            // PNG is tried first; when it exceeds 3,700,000 bytes, the image is re-encoded as JPEG
            // at quality 85.
            if (png.Length <= MaxImage) return (png, "image/png");
            return (img.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 85).ToArray(), "image/jpeg");
        }
        finally { resized?.Dispose(); }
    }

    // ---------- Excel ----------

    private static string Xlsx(string path)
    {
        // Reads the workbook as a zip archive in this order: shared-string table, sheet list, then
        // the relationships that map each sheet's r:id to its part path.
        using var z = ZipFile.OpenRead(path);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace rns = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var shared = new List<string>();
        var e = z.GetEntry("xl/sharedStrings.xml");
        if (e != null) using (var s = e.Open())
            foreach (var si in XDocument.Load(s).Root!.Elements(ns + "si"))
                shared.Add(string.Concat(si.Descendants(ns + "t").Select(t => t.Value)));
        var wb = XDocument.Load(z.GetEntry("xl/workbook.xml")!.Open());
        // A duplicate relationship Id makes ToDictionary throw, and Blocks reports that as
        // unreadable.
        var rels = XDocument.Load(z.GetEntry("xl/_rels/workbook.xml.rels")!.Open()).Root!.Elements()
            .ToDictionary(r => (string?)r.Attribute("Id"), r => (string?)r.Attribute("Target"));
        var sb = new StringBuilder();
        foreach (var sheet in wb.Root!.Descendants(ns + "sheet"))
        {
            var rid = (string?)sheet.Attribute(rns + "id");
            if (rid == null || !rels.TryGetValue(rid, out var target)) continue;
            // Example: a target of "worksheets/sheet1.xml" or "/xl/worksheets/sheet1.xml" both
            // resolve to "xl/worksheets/sheet1.xml".
            var part = z.GetEntry("xl/" + target!.TrimStart('/').Replace("xl/", ""));
            if (part == null) continue;
            sb.AppendLine("== Sheet: " + (string?)sheet.Attribute("name"));
            using var s = part.Open();
            foreach (var row in XDocument.Load(s).Root!.Descendants(ns + "row"))
            {
                var cells = new List<string>();
                foreach (var c in row.Elements(ns + "c"))
                {
                    // Uses the v value when present, otherwise the inline-string text.
                    var v = (string?)c.Element(ns + "v") ?? string.Concat(c.Descendants(ns + "t").Select(t => t.Value));
                    var val = v;
                    // For t="s", v is an index into the shared strings; an index outside the table
                    // keeps the raw number.
                    if ((string?)c.Attribute("t") == "s" && int.TryParse(v, out var i) && i < shared.Count) val = shared[i];
                    // Empty cells are skipped; each cell prints as reference=value, for example
                    // "B3=Total".
                    if (!string.IsNullOrEmpty(val)) cells.Add((string?)c.Attribute("r") + "=" + val);
                }
                if (cells.Count > 0) sb.AppendLine(string.Join(" | ", cells));
                // Returns partial output once past MaxText; Blocks then trims it to the exact
                // limit.
                if (sb.Length > MaxText) return sb.ToString();
            }
        }
        return sb.ToString();
    }

    // ---------- Word ----------

    private static string Docx(string path)
    {
        using var z = ZipFile.OpenRead(path);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var doc = XDocument.Load(z.GetEntry("word/document.xml")!.Open());
        var sb = new StringBuilder();
        // Paragraphs inside tables are excluded so cell text is emitted once, through its row,
        // instead of twice.
        foreach (var p in doc.Root!.Descendants().Where(e => (e.Name == w + "p" && e.Ancestors(w + "tbl").FirstOrDefault() == null) || e.Name == w + "tr"))
        {
            // Each table row becomes its cells' text joined by " | ".
            if (p.Name == w + "tr") sb.AppendLine(string.Join(" | ", p.Elements(w + "tc").Select(tc => string.Concat(tc.Descendants(w + "t").Select(t => t.Value)))));
            else { var t = string.Concat(p.Descendants(w + "t").Select(x => x.Value)); if (t.Length > 0) sb.AppendLine(t); }
        }
        return sb.ToString();
    }

    // ---------- CAD ----------

    private static string Cad(string path)
    {
        var doc = DalmerixCad.Open(path);
        var sb = new StringBuilder($"Bản vẽ CAD — đối tượng Model theo loại: ");
        sb.AppendLine(string.Join(", ", doc.Entities.GroupBy(e => e.ObjectName).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count())));
        // Only the first 80 layer names are listed.
        sb.AppendLine("Lớp: " + string.Join(", ", doc.Layers.Select(l => l.Name).Take(80)));
        sb.AppendLine("Chèn vào bản vẽ đang mở: lorlefen_command [\"INSERT\", \"" + path + "\", …] (chèn cả Model làm block) hoặc mở: OPEN.");
        return sb.ToString();
    }
}
