/*
 * Builds .xlsx workbooks by hand as a zip of SpreadsheetML parts. Callers fill XSheet objects row
 * by row with XC cells (made with V, Fm, Fill and Row), then Save pairs each new sheet with the
 * same-named sheet of an XOld, adds sheets found only in the old file, and writes every worksheet,
 * drawing, relationship, content-type, workbook and styles part. Old row XML is copied before the
 * new rows, and new rows are numbered from Base + 1. Style numbers in XC.S index the cellXfs
 * table: the built-in Styles, or the old file's styles when one is given. Write is one producer,
 * turning a QModel into a quantity sheet and a steel sheet.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace TorvoLia;

/// <summary>Một ô: giá trị (chuỗi / số / null), công thức F (giá trị V là kết quả đã tính) và kiểu S.</summary>
public class XC
{
    /// <summary>
    /// A string becomes an inline string and a numeric type becomes a number; a null, NaN or
    /// infinite double becomes an empty cell that keeps its style.
    /// </summary>
    public object V;
    /// <summary>
    /// Written as the cell's formula element, with a numeric V stored as its cached value.
    /// </summary>
    public string F;
    /// <summary>
    /// Index into cellXfs; 0 writes no s attribute, so the cell takes the default format.
    /// </summary>
    public int S;
}

/// <summary>Một sheet đang ghi: các hàng đánh số từ Base + 1, bề rộng cột, số hàng cố định trên cùng,
/// vùng gộp ô ("A1:K1").</summary>
public class XSheet
{
    public string Name;
    public double[] Cols;
    /// <summary>
    /// Count of top rows kept frozen; 0 or less writes no pane.
    /// </summary>
    public int Freeze;
    /// <summary>Số hàng đã có sẵn trong file cũ (ghi nối phía dưới).</summary>
    public int Base;
    /// <summary>
    /// Ranges in A1 form; SheetXml joins them with the old sheet's merges and drops duplicates.
    /// </summary>
    public List<string> Merges = new();
    /// <summary>
    /// One array per row, cells from column A onward; a null entry leaves that column empty.
    /// </summary>
    internal readonly List<XC[]> Rows = new();
    /// <summary>Số hàng mà lần Add kế tiếp sẽ ghi.</summary>
    public int Next => Base + Rows.Count + 1;
    /// <summary>
    /// With Base 10 and three rows added, First is 11, Last 13 and Next 14; with no rows Last
    /// equals Base and is less than First.
    /// </summary>
    public int First => Base + 1;
    public int Last => Base + Rows.Count;
    /// <summary>Thêm một hàng, trả số hàng Excel của nó.</summary>
    public int Add(params XC[] cells) { Rows.Add(cells ?? Array.Empty<XC>()); return Base + Rows.Count; }
}

/// <summary>Ghi file .xlsx (SpreadsheetML, chữ ghi thẳng trong ô). Khi có file cũ (XOld) thì giữ kiểu,
/// hàng, vùng gộp và hình của nó, các hàng mới nối phía dưới.</summary>
public static class Xlsx
{
    /// <summary>Kiểu ô dùng chung (chỉ số trong styles.xml).</summary>
    public static class S
    {
        /// <summary>
        /// These match the cellXfs order listed above Xf: 2 column header, 6 table title, 16
        /// explanation, 17–22 text or 0.000 numbers on yellow, green or red fill.
        /// </summary>
        public const int HEAD = 2, TITLE = 6, DIR = 16, NUM_DIFF = 17, NUM_NEW = 18, NUM_GONE = 19,
            NUM2_DIFF = 20, NUM2_NEW = 21, NUM2_GONE = 22;
    }

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Plain value cell with style s; pass null for an empty styled cell.
    /// </summary>
    public static XC V(object v, int s) => new XC { V = v, S = s };
    public static XC Fm(string f, double v, int s) => new XC { F = f, V = v, S = s };
    /// <summary>
    /// n empty cells of style s, used to pad a row across merged columns; a negative n gives none.
    /// </summary>
    public static XC[] Fill(int n, int s) => Enumerable.Range(0, Math.Max(0, n)).Select(_ => new XC { S = s }).ToArray();
    /// <summary>Ghép các ô và mảng ô thành một hàng.</summary>
    public static XC[] Row(params object[] parts) =>
        parts.SelectMany(p => p is XC c ? new[] { c } : p is IEnumerable<XC> cs ? cs : Enumerable.Empty<XC>()).ToArray();

    /// <summary>Bảng khối lượng của mô hình: bê tông, ván khuôn… theo mục (tổng bằng công thức), thống
    /// kê thép từng nhóm cấu kiện và tổng thép theo đường kính.</summary>
    public static void Write(string path, QModel m)
    {
        // Seven columns A–G: number, description, count, three dimensions and quantity.
        var sh = new XSheet { Name = "Khối lượng", Cols = new double[] { 6, 60, 8, 9, 9, 9, 12 }, Freeze = 4 };
        // Title row, merged across all seven columns below.
        int r = sh.Add(V("BẢNG TỔNG HỢP KHỐI LƯỢNG" + (string.IsNullOrEmpty(m.Label) ? "" : " — " + m.Label.ToUpperInvariant()), 6));
        sh.Merges.Add("A" + r + ":G" + r);
        r = sh.Add(V("Công trình: " + Ctx.GS("name"), 13));
        sh.Merges.Add("A" + r + ":G" + r);
        sh.Add(new[] { "STT", "Cấu kiện / diễn giải", "Số CK", "Dài (m)", "Rộng (m)", "Cao (m)", "Khối lượng" }.Select(v => V(v, 2)).ToArray());
        int stt = 0;
        foreach (var sc in m.Secs)
        {
            // The section row is head, and its lines take the next Count rows, so f..to spans
            // exactly them. With head 4 and 3 lines, the total is ROUND(SUM(G5:G7),3).
            int head = sh.Next, f = head + 1, to = head + sc.Lines.Count;
            // An empty section gets a plain 0 instead of a formula, since its range would run
            // backwards (G5:G4 for head 4).
            sh.Add(V(++stt, 5), V(sc.Title + " (" + sc.Unit + ")", 7), V(null, 7), V(null, 7), V(null, 7), V(null, 7),
                sc.Lines.Count > 0 ? Fm("ROUND(SUM(G" + f + ":G" + to + "),3)", Math.Round(sc.Sum, 3), 8) : V(0, 8));
            foreach (var l in sc.Lines)
            {
                var d = l.Pt.Dims;
                // A missing or null dimension yields null, which Cell writes as an empty bordered
                // cell.
                object Dim(int i) => d != null && d.Length > i && d[i] != null ? d[i].Value : null;
                // Label is indented with spaces so lines read as children of the section row.
                sh.Add(V(null, 1), V("   " + l.Gr.Label + ": " + l.Pt.Name, 1), V(l.N, 5), V(Dim(0), 3), V(Dim(1), 3), V(Dim(2), 3), V(l.T, 3));
            }
        }
        // Second sheet: steel bars grouped by member group, then totals by diameter.
        var st = new XSheet { Name = "Thép", Cols = new double[] { 8, 46, 8, 12, 10, 10, 12 }, Freeze = 2 };
        st.Add(new[] { "Số hiệu", "Thanh", "Ø (mm)", "Dài (mm)", "Số thanh/CK", "Số CK", "Khối lượng (kg)" }.Select(v => V(v, 2)).ToArray());
        foreach (var g in m.Gs)
        {
            // Group heading row; its text is merged across B:G.
            int gr = st.Add(V("", 7), V(g.Label + (string.IsNullOrEmpty(g.Where) ? "" : " — " + g.Where), 7), V(null, 7), V(null, 7), V(null, 7), V(null, 7), V(null, 7));
            st.Merges.Add("B" + gr + ":G" + gr);
            // Each bar's mass is its kg per member times the group's member count.
            foreach (var b in g.R.Bars)
                st.Add(V(b.Mk, 10), V(b.Name, 1), V(b.D, 5), V(b.Len, 5), V(b.N, 5), V(g.N, 5), V(Math.Round(b.KgPer * g.N, 2), 4));
        }
        // A row with no cells gives an empty row element, a visual gap before the totals.
        st.Add(Array.Empty<XC>());
        // One total row per diameter, in the order ByDia enumerates.
        foreach (var kv in m.ByDia) st.Add(V("", 1), V("Tổng thép Ø" + kv.Key, 1), V(kv.Key, 5), V(null, 1), V(null, 1), V(null, 1), V(Math.Round(kv.Value, 2), 4));
        st.Add(V("", 11), V("TỔNG CỘNG THÉP", 7), V(null, 7), V(null, 7), V(null, 7), V(null, 7), V(Math.Round(m.Kg, 2), 11));
        // No old file, so built-in styles apply and no drawings are written.
        Save(path, new[] { sh, st });
    }

    public static void Save(string path, XSheet sheet) => Save(path, null, sheet);
    public static void Save(string path, XSheet[] sheets) => Save(path, null, sheets);

    public static void Save(string path, XOld old, params XSheet[] sheets)
    {
        // New sheets keep the caller's order; each is paired by name with an old sheet, if any.
        var all = sheets.Select(s => (s.Name, New: s, Old: old != null && old.Sheets.TryGetValue(s.Name, out var o) ? o : null)).ToList();
        // Sheets only in the old file follow, with New null, so their rows, merges and drawings
        // are carried over unchanged.
        if (old != null)
            foreach (var kv in old.Sheets.Where(kv => sheets.All(s => s.Name != kv.Key))) all.Add((kv.Key, null, kv.Value));
        // FileMode.Create replaces any existing file at path.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var z = new ZipArchive(fs, ZipArchiveMode.Create);
        // Images are shared by all sheets and written once under xl/media.
        var media = old?.Media ?? new List<byte[]>();
        // Content types start with extension defaults (rels, xml, png, jpeg, gif); per-sheet and
        // per-drawing overrides are appended in the loop.
        var ct = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Default Extension=\"gif\" ContentType=\"image/gif\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        var wb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
        var wbr = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        for (int i = 0; i < all.Count; i++)
        {
            // n is 1-based and serves as part number, sheetId and relationship id alike.
            int n = i + 1;
            var (name, nw, od) = all[i];
            var anchors = od?.Anchors ?? new List<string>();
            // The drawing element is written only when the old sheet has anchors, matching the
            // rels part added below.
            Put(z, "xl/worksheets/sheet" + n + ".xml", SheetXml(nw, od, anchors.Count > 0));
            ct.Append("<Override PartName=\"/xl/worksheets/sheet" + n + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            wb.Append("<sheet name=\"" + Esc(name) + "\" sheetId=\"" + n + "\" r:id=\"rId" + n + "\"/>");
            wbr.Append("<Relationship Id=\"rId" + n + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + n + ".xml\"/>");
            // Sheets without anchors get no rels or drawing part.
            if (anchors.Count == 0) continue;
            // Hình của file cũ: r:embed đã đổi thành rIdImg<n> (thứ tự trong Media).
            Put(z, "xl/worksheets/_rels/sheet" + n + ".xml.rels", Rels("<Relationship Id=\"rIdDr\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing" + n + ".xml\"/>"));
            Put(z, "xl/drawings/drawing" + n + ".xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" + string.Concat(anchors) + "</xdr:wsDr>");
            // Each drawing's rels lists every image, so any anchor can refer to any image by its
            // position in Media.
            Put(z, "xl/drawings/_rels/drawing" + n + ".xml.rels", Rels(string.Concat(media.Select((b, k) =>
                "<Relationship Id=\"rIdImg" + (k + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image" + (k + 1) + "." + Ext(b) + "\"/>"))));
            ct.Append("<Override PartName=\"/xl/drawings/drawing" + n + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>");
        }
        // Image k is stored as image(k+1) with the extension picked from its leading bytes,
        // matching the targets above.
        for (int k = 0; k < media.Count; k++)
        {
            using var st = z.CreateEntry("xl/media/image" + (k + 1) + "." + Ext(media[k])).Open();
            st.Write(media[k], 0, media[k].Length);
        }
        // Written after the loop, once every override has been appended.
        Put(z, "[Content_Types].xml", ct + "</Types>");
        Put(z, "_rels/.rels", Rels("<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"));
        Put(z, "xl/workbook.xml", wb + "</sheets></workbook>");
        Put(z, "xl/_rels/workbook.xml.rels", wbr + "<Relationship Id=\"rIdSt\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
        // Old styles replace the built-in table so the old cells' style numbers stay valid; new
        // cells' S must then exist in that table.
        Put(z, "xl/styles.xml", old?.Styles ?? Styles);
    }

    /// <summary>
    /// s is null for an old-only sheet and od is null for a brand-new one; every use below allows
    /// either.
    /// </summary>
    static string SheetXml(XSheet s, XOld.Sheet od, bool drawing)
    {
        var x = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
        // With Freeze 4, rows 1–4 stay fixed and scrolling starts at A5.
        if (s != null && s.Freeze > 0)
            x.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"" + s.Freeze + "\" topLeftCell=\"A" + (s.Freeze + 1) + "\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
        // Widths are set per column, 1-based, so Cols[0] is column A.
        if (s?.Cols != null && s.Cols.Length > 0)
            x.Append("<cols>" + string.Concat(s.Cols.Select((w, i) => "<col min=\"" + (i + 1) + "\" max=\"" + (i + 1) + "\" width=\"" + w.ToString(IC) + "\" customWidth=\"1\"/>")) + "</cols>");
        // Old rows are copied as raw XML ahead of the new ones, which keeps row order ascending
        // when Base covers them.
        x.Append("<sheetData>").Append(od?.RowsXml ?? "");
        if (s != null)
            for (int i = 0; i < s.Rows.Count; i++)
            {
                // Row number shifts by Base, so new rows land below the old ones.
                int r = s.Base + i + 1;
                x.Append("<row r=\"" + r + "\">");
                for (int c = 0; c < s.Rows[i].Length; c++) Cell(x, Col(c) + r, s.Rows[i][c]);
                x.Append("</row>");
            }
        x.Append("</sheetData>");
        // Old merges first, then new ones; Distinct stops a range appearing twice.
        var merges = (od?.Merges ?? new List<string>()).Concat(s?.Merges ?? new List<string>()).Distinct().ToList();
        if (merges.Count > 0) x.Append("<mergeCells count=\"" + merges.Count + "\">" + string.Concat(merges.Select(m => "<mergeCell ref=\"" + m + "\"/>")) + "</mergeCells>");
        // rIdDr matches the id written in this sheet's rels part by Save.
        if (drawing) x.Append("<drawing r:id=\"rIdDr\"/>");
        return x.Append("</worksheet>").ToString();
    }

    static void Cell(StringBuilder x, string rf, XC c)
    {
        // A null cell writes nothing, leaving the column blank.
        if (c == null) return;
        string st = c.S > 0 ? " s=\"" + c.S + "\"" : "";
        // Finite doubles and the other numeric types become round-trip text; anything else,
        // including NaN, is not a number here.
        string num = c.V switch
        {
            double d when !double.IsNaN(d) && !double.IsInfinity(d) => d.ToString("R", IC),
            float or int or long or short or decimal => Convert.ToDouble(c.V, IC).ToString("R", IC),
            _ => null
        };
        // A formula keeps its cached value only when V is numeric. Otherwise a non-empty string or
        // any other non-double value becomes an inline string, and an empty string, null or
        // non-finite double gives an empty styled cell.
        if (c.F != null)
            x.Append("<c r=\"" + rf + "\"" + st + "><f>" + Esc(c.F) + "</f>" + (num != null ? "<v>" + num + "</v>" : "") + "</c>");
        else if (num != null) x.Append("<c r=\"" + rf + "\"" + st + "><v>" + num + "</v></c>");
        else if (c.V is string t && t.Length > 0 || c.V != null && !(c.V is double))
            x.Append("<c r=\"" + rf + "\"" + st + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Esc(Convert.ToString(c.V, IC)) + "</t></is></c>");
        else x.Append("<c r=\"" + rf + "\"" + st + "/>");
    }

    /// <summary>Chữ cái cột từ chỉ số 0 (0 = A, 26 = AA).</summary>
    static string Col(int i) { string s = ""; for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s; return s; }

    /// <summary>
    /// &amp; is replaced first, so the entities added after it are not escaped twice.
    /// </summary>
    static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Leading bytes FF D8 mean JPEG and "GIF" means GIF; anything else, including data of four
    /// bytes or fewer, is named png.
    /// </summary>
    static string Ext(byte[] b) => b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 ? "jpeg" : b.Length > 3 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' ? "gif" : "png";

    /// <summary>
    /// Wraps relationship elements in a package relationships part.
    /// </summary>
    static string Rels(string body) => "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + body + "</Relationships>";

    static void Put(ZipArchive z, string name, string text)
    {
        // UTF-8 without a byte-order mark, matching the encoding declared in each part.
        using var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write(text);
    }

    // Kiểu ô theo chỉ số: 0 thường · 1 chữ có viền · 2 tiêu đề cột · 3 số 0.000 · 4 số 0.00 · 5 số nguyên
    // · 6 tên bảng · 7 dòng nhóm · 8 số nhóm 0.000 · 9 ghi chú · 10 chữ giữa · 11 số tổng 0.00 · 12 mã
    // · 13 dòng phụ đề · 14 chữ nhóm giữa · 15 chữ đậm giữa · 16 diễn giải · 17–19 chữ nền vàng / xanh / đỏ
    // · 20–22 số 0.000 nền vàng / xanh / đỏ.
    static string Xf(int font, int fill, int border, int fmt, string h, bool wrap = false) =>
        "<xf numFmtId=\"" + fmt + "\" fontId=\"" + font + "\" fillId=\"" + fill + "\" borderId=\"" + border + "\" xfId=\"0\""
        + (fmt > 0 ? " applyNumberFormat=\"1\"" : "") + " applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment"
        + (h != null ? " horizontal=\"" + h + "\"" : "") + " vertical=\"center\"" + (wrap ? " wrapText=\"1\"" : "") + "/></xf>";

    /// <summary>
    /// cellXfs count 23 must equal the default xf plus the 22 Xf calls. Fill ids 2–5 are the four
    /// solid colours after the two required fills, and format ids 164–166 are 0.000, 0.00 and
    /// integer with thousands separators.
    /// </summary>
    static readonly string Styles = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
        + "<numFmts count=\"3\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.000\"/><numFmt numFmtId=\"165\" formatCode=\"#,##0.00\"/><numFmt numFmtId=\"166\" formatCode=\"#,##0\"/></numFmts>"
        + "<fonts count=\"5\"><font><sz val=\"11\"/><name val=\"Times New Roman\"/></font><font><b/><sz val=\"11\"/><name val=\"Times New Roman\"/></font>"
        + "<font><b/><sz val=\"14\"/><name val=\"Times New Roman\"/></font><font><i/><sz val=\"10\"/><name val=\"Times New Roman\"/></font><font><sz val=\"9\"/><name val=\"Times New Roman\"/></font></fonts>"
        + "<fills count=\"6\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
        + string.Concat(new[] { "FFD9E1F2", "FFFFF2CC", "FFE2EFDA", "FFFCE4D6" }.Select(c => "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"" + c + "\"/><bgColor indexed=\"64\"/></patternFill></fill>")) + "</fills>"
        + "<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border><border><left style=\"thin\"/><right style=\"thin\"/><top style=\"thin\"/><bottom style=\"thin\"/><diagonal/></border></borders>"
        + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"23\">"
        + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
        + Xf(0, 0, 1, 0, "left", true) + Xf(1, 2, 1, 0, "center", true) + Xf(0, 0, 1, 164, "right") + Xf(0, 0, 1, 165, "right") + Xf(0, 0, 1, 166, "center")
        + Xf(2, 0, 0, 0, "center") + Xf(1, 2, 1, 0, "left", true) + Xf(1, 2, 1, 164, "right") + Xf(3, 0, 0, 0, "left") + Xf(0, 0, 1, 0, "center")
        + Xf(1, 0, 1, 165, "right") + Xf(4, 0, 1, 0, "center") + Xf(3, 0, 0, 0, "center") + Xf(1, 2, 1, 0, "center") + Xf(1, 0, 1, 0, "center")
        + Xf(3, 0, 0, 0, "left") + Xf(0, 3, 1, 0, "left", true) + Xf(0, 4, 1, 0, "left", true) + Xf(0, 5, 1, 0, "left", true)
        + Xf(0, 3, 1, 164, "right") + Xf(0, 4, 1, 164, "right") + Xf(0, 5, 1, 164, "right")
        + "</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";
}
