using System.Globalization;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Script commands: each command is a step generator yielding Asks.</summary>
public static partial class ScriptCmds {
    /// <summary>KcIfc: export the structural model to IFC —
    /// GUI native Save dialog, headless file prompt.</summary>
    static IEnumerable<Ask> KcIfcCmd(ScriptCtx c, bool cli) {
        string def = KcIfcDefault(c);
        string path;
        if (!cli && !CliOnly && Dlg.HasUi) {
            // GUI: native save dialog — cancel exports nothing.
            path = Dlg.PickSave("IFC (*.ifc)|*.ifc", Path.GetFileName(def),
                                Brand.Title("Lưu mô hình kết cấu IFC"), Path.GetDirectoryName(def));
            if (string.IsNullOrEmpty(path)) { yield break; }
        } else {
            yield return c.Text("tệp IFC <" + def + ">", "", true);
            path = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim().Trim('"');
        }
        // The .ifc extension is appended whenever it is missing, including on the default path.
        if (!path.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)) { path += ".ifc"; }
        string r = null; string fail = null;
        try {
            var prj = KcCad.Open(c.Ed);
            // The target folder is created first, so a typed path into a new folder still exports.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            r = KcIfc.Export(prj, KcView3dWeb.Scan(c.Doc, prj), path);
        }
        catch (Exception e) { fail = e.Message; }
        if (fail != null) { c.Note("Lỗi IFCKC: " + fail); yield break; }
        // The export result is split into lines: the first is the note, and the full text opens a
        // report only when there is more than one line.
        var ls = (r ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        if (ls.Count > 0) { c.Note(ls[0]); }
        if (ls.Count > 1) { c.Report("Xuất IFC kết cấu", string.Join("\n", ls)); }
    }

    /// <summary>Dụng cụ KIẾN TRÚC/ĐIỆN NƯỚC: DNTANG.</summary>
    static void RegKcStoreyArch() {
        Reg("DNTANG", "KHAI BÁO TẦNG (KIẾN TRÚC / ĐIỆN NƯỚC)", "DNTANG", KcStoreysArch);
    }
    /// <summary>Declare the storeys — GUI: a table to confirm/edit;
    /// headless: the command-line prompts.</summary>
    static IEnumerable<Ask> KcStoreysArch(ScriptCtx c) =>
        Dlg.HasUi ? KcStoreys(c, true) : KcStoreysLine(c, true);

    /// <summary>-THTHEP (bảng tổng hợp cốt thép) và -GHICHUCHUNG (ghi chú chung).</summary>
    static void RegKcTongHop() {
        Reg("-THTHEP", "BẢNG TỔNG HỢP CỐT THÉP", "-THTHEP", KcSteelSummary);
        Reg("-GHICHUCHUNG", "GHI CHÚ CHUNG", "-GHICHUCHUNG", KcGeneralNotes);
    }
    static IEnumerable<Ask> KcSteelSummary(ScriptCtx c) {
        var prj = KcCad.Open(c.Ed);
        yield return c.Point("góc trên bên trái bảng tổng hợp cốt thép");
        if (c.R.None) { yield break; }
        double x = c.R.X, y = c.R.Y;
        // Số dòng mỗi cột bảng — 0/Enter = tự động.
        var dl = c.Number("số dòng mỗi cột bảng (0 = tự động)", 0);
        dl.Int = true;
        yield return dl;
        // Enter gives 0, meaning automatic; negative values are rejected.
        int rows = c.R.None ? 0 : (int)Math.Round(c.R.Num);
        if (rows < 0) { c.Note("Số dòng mỗi cột bảng không được âm (0 = tự động)."); yield break; }
        double kg;
        try { kg = KcCad.EmitSummary(c.Ed, prj, x, y, rows); }
        catch (Exception e) { c.Note("Không lập được bảng tổng hợp cốt thép: " + e.Message); yield break; }
        c.Note(kg <= 0 ? "Không có cốt thép để tổng hợp."
                       : "Đã chèn bảng tổng hợp cốt thép (" + kg.ToString("0.0", CultureInfo.InvariantCulture) + " kg).");
    }

    /// <summary>Vẽ ghi chú chung — nội dung lấy từ các ghi chú đã bật trong
    /// bản vẽ (kcGhiChuChung), hoặc từ tệp UTF-8.</summary>
    static IEnumerable<Ask> KcGeneralNotes(ScriptCtx c) {
        KcCad.Open(c.Ed);
        yield return c.Text("tệp nội dung ghi chú chung (UTF-8; Enter = không)", null, true);
        string path = c.R.None || c.R.Text == null ? "" : c.R.Text.Trim().Trim('"');
        List<string> lines = null;
        if (path != "") {
            try { lines = File.ReadAllLines(path, Encoding.UTF8).ToList(); }
            catch (Exception e) { c.Note("Không đọc được tệp: " + e.Message); yield break; }
        }
        yield return c.Point("góc trên bên trái tờ ghi chú chung");
        if (c.R.None) { yield break; }
        // With no file and no enabled notes there is nothing to draw; the check comes after the
        // point is picked.
        if (lines == null && !GhiChuChung.Any) {
            c.Note("Chưa có ghi chú nào (bật kcGhiChuChung rồi vẽ chi tiết trước).");
            yield break;
        }
        int pages;
        try { pages = KcCad.EmitGeneralNotes(c.Ed, lines, c.R.X, c.R.Y); }
        catch (Exception e) { c.Note("Không vẽ được ghi chú chung: " + e.Message); yield break; }
        c.Note("Đã vẽ ghi chú chung: " + pages + " trang.");
    }

    /// <summary>XEM3D: xem cốt thép 3D trong trình duyệt.</summary>
    static void RegKcView3d() {
        Reg("XEM3D", "CỐT THÉP 3D", "XEM3D XEMTHEP3D", KcView3dCmd);
    }
    static IEnumerable<Ask> KcView3dCmd(ScriptCtx c) {
    string url = null, scene = null, fail = null;
    try { scene = KcView3dWeb.Open(c.C, out url); } catch (Exception e) { fail = e.Message; }
    if (fail != null) { c.Note("Lỗi XEM3D: " + fail); yield break; }
        // Có giao diện: mở bằng trình duyệt mặc định.
        bool opened = false;
        // Failure to launch a browser is ignored; the address is still printed so it can be opened
        // by hand.
        if (Dlg.HasUi) { try { opened = Dlg.Open(url); } catch { } }
        c.Note("Cốt thép 3D: " + scene + (opened
            ? " — đã mở trong trình duyệt: " : " — mở địa chỉ này bằng trình duyệt: ") + url);
    }

    // ── khối lượng (dòng lệnh) ──
    static void RegKhoiLuong() {
        Reg("-KHOILUONG", "KHỐI LƯỢNG → CSV (DÒNG LỆNH)",
            "-KHOILUONG -KLCSV", KhoiLuongCmd);
    }

    /// <summary>Xuất dòng khối lượng của bản vẽ đang mở vào tệp CSV. Mỗi lần
    /// chỉ thay các dòng của chính bản vẽ đó trong tệp (các bản vẽ khác giữ
    /// nguyên) — chạy hàng loạt xây dần cả dự án. Lỗi tính từng hạng mục báo
    /// cuối.</summary>
    static IEnumerable<Ask> KhoiLuongCmd(ScriptCtx c) {
        // 1) tệp và bộ môn
        yield return c.Text("tệp CSV khối lượng (thay các dòng cũ của bản vẽ này)",
                            null, true);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) {
            c.Note("Chưa có tên tệp."); yield break; }
        string file = c.R.Text.Trim().Trim('"');
        yield return c.Key("bộ môn [T = tất cả / KT = kiến trúc / KC = kết cấu]",
                           "T KT KC", "T");
        // Enter (no reply) selects both disciplines, the same as T.
        bool wantKt = c.R.None || c.R.Is("T") || c.R.Is("KT");
        bool wantKc = c.R.None || c.R.Is("T") || c.R.Is("KC");
        // 2) tính từng mục rồi ghi một lần
        string host = XrefCache.HostPath(c.Doc);
        // An unsaved drawing is written under a fixed placeholder name, so later runs on unsaved
        // drawings replace one another's rows.
        string dwg = host != null ? Path.GetFileName(host) : "(chưa lưu)";
        var rows = new List<string[]>();
        var notes = new List<string>();
        try { rows = KhoiLuongRows(c, dwg, wantKt, wantKc, notes); }
        catch (Exception e) { c.Note("Không tính được khối lượng: " + e.Message); yield break; }
        foreach (var n in notes) { c.Note(n); }
        // Rows are computed in full before writing, so a calculation error leaves the CSV
        // untouched.
        try { KhoiLuongWrite(file, dwg, rows); }
        catch (Exception e) { c.Note("Không ghi được " + file + " — " + e.Message); yield break; }
        c.Note("Đã ghi " + rows.Count + " dòng khối lượng ("
            + rows.Count(k => k[1] == "KT") + " kiến trúc, "
            + rows.Count(k => k[1] == "KC") + " kết cấu) của "
            + dwg + " vào " + file);
    }

    /// <summary>Số xuất: làm tròn 4 chữ số, bỏ đuôi 0.</summary>
    static string KlNum(double v)
        => Math.Round(v, 4).ToString("0.####", KlvCI);

    /// <summary>Chuẩn hóa đơn vị: m²/m³ quy về m2/m3, bỏ dấu cách,
    /// "bộ" → "bo".</summary>
    static string KlUnitKey(string u) {
        u = (u ?? "").Trim().ToLowerInvariant().Replace("³", "3").Replace("²", "2").Replace(" ", "");
        switch (u) {
            case "bộ": return "bo";
            default: return u;
        }
    }

    /// <summary>Đơn vị gốc của mục định mức: bỏ tiền tố "100",
    /// "tấn" → "kg", còn lại giữ.</summary>
    static string KlBaseUnit(DmRow r) {
        if (r == null) { return ""; }
        string u = (r.Unit ?? "").Trim();
        // A "100" prefix is stripped, so "100m2" compares as "m2"; m.K is then expected to carry
        // the scaling.
        if (u.StartsWith("100", StringComparison.Ordinal)) { return u.Substring(3); }
        if (u.Equals("tấn", StringComparison.OrdinalIgnoreCase)
            || u.Equals("tan", StringComparison.OrdinalIgnoreCase)) { return "kg"; }
        return u;
    }

    /// <summary>Dòng khối lượng của một bản vẽ: kiến trúc rồi kết cấu, mỗi
    /// dòng kèm mã và đơn vị định mức. Lỗi từng phần vào notes.</summary>
    static List<string[]> KhoiLuongRows(ScriptCtx c, string dwg, bool kt, bool kc,
                                        List<string> notes) {
        var rows = new List<string[]>();
        PelroroMuc.Table tbl = PelroroMuc.Load();

        if (kt) {
            AdoptCopiesRun(c.Ed);
            var kctx = new KtKl.Ctx(c.Doc);
            kctx.Dups = KtKl.DuplicatePlans(kctx);
            string dupNote = KtKl.DupsNote(kctx.Dups);
            if (dupNote != null) { notes.Add(dupNote); }
            Tuple<List<KtKl.Acc>, int> sum = null;
            try { sum = KtKl.SummaryData(kctx); }
            catch (KtQty.Fail fk) { notes.Add("Kiến trúc: " + fk.Message); }
            if (sum != null) {
                if (sum.Item2 > 0) { notes.Add("CẢNH BÁO kiến trúc: " + sum.Item2
                                               + " mục không tính được — chạy SKL / KLT để xem."); }
                // The ordinal sort by storey, then Order, makes the row order stable between runs.
                foreach (var a in sum.Item1.OrderBy(a => a.Storey ?? "", StringComparer.Ordinal)
                                           .ThenBy(a => a.Order)) {
                    DmRow m = PelroroMuc.FindKt(tbl, a.Item);
                    double? don = null;
                    if (m != null) {
                        string baseU = KlUnitKey(KlBaseUnit(m));
                        string gotU = KlUnitKey(a.Unit);
                        // The normative quantity is filled only when the units agree after
                        // normalising; for example 12.5 m2 against a "100m2" norm with K = 0.01
                        // gives 0.125. An item counted in "bo" uses its Aux area instead, when Aux
                        // is positive.
                        if (baseU == gotU) { don = a.Qty * m.K; }
                        else if (gotU == "bo" && baseU == "m2" && a.Aux > 0) { don = a.Aux * m.K; }
                    }
                    rows.Add(new[] {
                        dwg, "KT", a.Storey ?? "",
                        m == null ? "" : m.Code ?? "", a.Item ?? "", a.Spec ?? "",
                        a.Unit ?? "", KlNum(a.Qty), m == null || don == null ? "" : m.Unit ?? "",
                        don.HasValue ? KlNum(don.Value) : "",
                        a.AuxText == null ? "" : (a.AuxText.Contains("%s") ? a.AuxText.Replace("%s", KlNum(a.Aux)) : a.AuxText) });
                }
            }
        }

        if (kc) {
            var prj = KcCad.Open(c.Ed);
            if (prj.Items.Count > 0) {
                var seen = new HashSet<string>();
                foreach (var g in KcCollect(c, prj, "TatCa", t => Tuple.Create(t ?? "", 0.0),
                                            dwg, seen)
                                  .GroupBy(r => r.Part + "\u0001" + r.Key)
                                  .OrderBy(g => g.First().Part, StringComparer.Ordinal)
                                  .ThenBy(g => g.First().Key, StringComparer.Ordinal)) {
                    DuToanCmds.KlRec first = g.First();
                    DmRow m = PelroroMuc.Find(tbl, first.Key, 1);
                    double q = g.Sum(x => x.Det.Q);
                    rows.Add(new[] {
                        dwg, "KC", first.Part ?? "",
                        m == null ? "" : m.Code ?? "",
                        m != null && !string.IsNullOrEmpty(m.Name) ? m.Name : first.Key,
                        first.Key, KlBaseUnit(m), KlNum(q), m == null ? "" : m.Unit ?? "",
                        m == null ? "" : KlNum(q * m.K),
                        g.Count() + " dòng diễn giải" });
                }
            }
        }
        return rows;
    }

    /// <summary>CSV ";" (dòng khối lượng), ô có ; " xuống dòng thì bọc "".</summary>
    public static string KlCsvLine(IEnumerable<string> cells) =>
        string.Join(";", cells.Select(v => {
            v = v ?? "";
            // Cells containing ';', a quote, CR or LF are wrapped in quotes with inner quotes
            // doubled, the inverse of KlParseCsv.
            return v.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0
                ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }));

    /// <summary>Phân tích CSV theo dấu phân cách phổ biến của bảng tính
    /// ("," / ";" / tab).</summary>
    public static List<string[]> KlParseCsv(string t) {
        // A leading BOM is stripped so it does not end up inside the first header cell.
        t = (t ?? "").TrimStart('\uFEFF');
        // The delimiter is taken from the first (header) line, not the
        // counts over the whole file.
        char d1 = ",;\t".OrderByDescending(
            ch => t.Split('\n')[0].Count(x => x == ch)).First();
        var outx = new List<string[]>();
        var row = new List<string>();
        var cur = new StringBuilder();
        bool inq = false;
        for (int i = 0; i < t.Length; i++) {
            char ch = t[i];
            if (inq) {
                // Inside quotes a doubled quote is a literal quote; any other quote closes the
                // field. Delimiters and newlines inside quotes are kept as text.
                if (ch == '"') {
                    if (i + 1 < t.Length && t[i + 1] == '"') { cur.Append('"'); i++; }
                    else { inq = false; }
                } else { cur.Append(ch); }
                continue;
            }
            if (ch == '"') { inq = true; continue; }
            if (ch == d1) { row.Add(cur.ToString()); cur.Clear(); continue; }
            // A bare CR is always skipped outside quotes, so CRLF and LF files parse the same way.
            if (ch == '\r') { continue; }
            if (ch == '\n') { row.Add(cur.ToString()); cur.Clear();
                outx.Add(row.ToArray()); row = new List<string>(); continue; }
            cur.Append(ch);
        }
        // The last row is flushed only if it has content; a trailing newline does not add an empty
        // row.
        if (cur.Length > 0 || row.Count > 0) { row.Add(cur.ToString()); outx.Add(row.ToArray()); }
        return outx;
    }

    /// <summary>Ghi dòng khối lượng: bỏ các dòng cũ của bản vẽ `dwg` rồi ghép
    /// dòng mới; tệp đang bị khóa thì thử lại tới 30 s. UTF-8 có BOM.</summary>
    public static void KhoiLuongWrite(string file, string dwg, List<string[]> rows) {
        string full = Path.GetFullPath(file);
        string dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
        int tries = 0;
        while (true) {
            try {
                // FileShare.None holds the file exclusively across the whole read-modify-write, so
                // two batch runs cannot interleave and lose each other's rows.
                using (var fs = new FileStream(full, FileMode.OpenOrCreate,
                                               FileAccess.ReadWrite, FileShare.None)) {
                    var keep = new List<string[]>();
                    if (fs.Length > 0) {
                        string text;
                        // leaveOpen is true so disposing the reader does not close fs, which is
                        // still needed for the truncate and the write below.
                        using (var sr = new StreamReader(fs, new UTF8Encoding(false), true, 4096, true)) {
                            text = sr.ReadToEnd();
                        }
                        // The first parsed row is taken as the header and dropped, then every row
                        // whose first cell equals this drawing's name, case-insensitively, is
                        // removed, so a rerun replaces that drawing's rows and leaves other
                        // drawings untouched. A lone empty cell is what a blank line parses to, so
                        // such rows are dropped as well.
                        keep = KlParseCsv(text).Skip(1)
                            .Where(r => r.Length > 0 && !string.Equals(r[0], dwg, StringComparison.OrdinalIgnoreCase)
                                        && !(r.Length == 1 && r[0].Length == 0)).ToList();
                    }
                    keep.AddRange(rows);
                    var sb = new StringBuilder();
                    sb.Append(KlCsvLine(KlCsvHeaders)).Append("\r\n");
                    foreach (var r in keep) { sb.Append(KlCsvLine(r)).Append("\r\n"); }
                    // Truncation happens only after the new content is fully built, so a failure
                    // while parsing or building leaves the old file intact.
                    fs.SetLength(0);
                    fs.Position = 0;
                    // The BOM is written explicitly as the preamble followed by BOM-less bytes, so
                    // exactly one BOM appears however the text was read back.
                    var bytes = new UTF8Encoding(true).GetPreamble()
                        .Concat(new UTF8Encoding(false).GetBytes(sb.ToString())).ToArray();
                    fs.Write(bytes, 0, bytes.Length);
                }
                return;
            } catch (IOException) when (tries < 300) {
                System.Threading.Thread.Sleep(100);       // tệp đang mở ở nơi khác
                tries++;
            }
        }
    }

    /// <summary>
    /// Unparsable or empty text counts as 0, so a bad cell adds nothing to the sums.
    /// </summary>
    public static double KlD(string v) => double.TryParse((v ?? "").Trim(),
        NumberStyles.Float, KlvCI, out double d) ? d : 0;
    static string Cell(string[] r, int i) => r == null || i >= r.Length ? "" : r[i] ?? "";

    /// <summary>Bảng tổng hợp = nhóm dòng chi tiết theo (bộ môn, mã, tên,
    /// quy cách, đơn vị, đơn vị định mức): tổng khối lượng, tổng khối lượng
    /// định mức, số bản vẽ. Sắp theo bộ môn.</summary>
    public static List<string[]> KlSum(List<string[]> det)
        => det.GroupBy(r => Cell(r, 1) + "\x1" + Cell(r, 3) + "\x1" + Cell(r, 4)
                            + "\x1" + Cell(r, 5) + "\x1" + Cell(r, 6) + "\x1" + Cell(r, 8),
                       StringComparer.Ordinal)
              .Select(g => {
                  var f = g.First();
                  return new[] { Cell(f, 1), Cell(f, 3), Cell(f, 4), Cell(f, 5), Cell(f, 6),
                      KlNum(g.Sum(r => KlD(Cell(r, 7)))), Cell(f, 8),
                      g.All(r => Cell(r, 9).Trim().Length == 0) ? ""
                          : KlNum(g.Sum(r => KlD(Cell(r, 9)))),
                      g.Select(r => Cell(r, 0)).Distinct(StringComparer.OrdinalIgnoreCase)
                       .Count().ToString(KlvCI) };
              }).OrderBy(r => r[0], StringComparer.Ordinal).ToList();

    /// <summary>Đọc bảng khối lượng /kl — tiêu đề "BAN_VE …" (chi tiết) /
    /// "BO_MON … KHOI_LUONG …" (tổng), có thể nằm mọi nơi trong tệp nhiều
    /// trang. .xlsx thì đọc từng trang tính. Có chi tiết thì tổng dựng lại
    /// từ chi tiết.</summary>
    public static bool KlReadTable(string path, out List<string[]> det,
                                   out List<string[]> sum, out string err) {
        det = null; sum = null; err = null;
        try {
            if (!File.Exists(path)) { err = "không có tệp " + path; return false; }
            var pages = new List<List<string[]>>();
            if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) {
                pages.AddRange(XlsxSheets(path));
            } else {
                pages.Add(KlParseCsv(File.ReadAllText(path)));
            }
            foreach (var t in pages) {
                for (int i = 0; i < t.Count; i++) {
                    string tag = Cell(t[i], 0).Trim().ToUpperInvariant();
                    // Only the first BAN_VE header and the first BO_MON header with KHOI_LUONG in
                    // column 5 are taken, across all sheets in order; later matches are ignored.
                    if (tag == "BAN_VE" && det == null) { det = Body(t, i); }
                    else if (tag == "BO_MON" && Cell(t[i], 5).Trim().ToUpperInvariant() == "KHOI_LUONG"
                             && sum == null) { sum = Body(t, i); }
                }
            }
            // Any detail table found wins: the summary is always rebuilt from it, and a summary
            // table in the file is used only when there is no detail table.
            if (det != null) {
                // Có chi tiết thì tổng luôn dựng lại từ chi tiết; không có
                // thì dùng bảng tổng trong tệp.
                sum = KlSum(det);
            }
            if (sum == null) { err = path + " không phải bảng khối lượng /kl (thiếu dòng tiêu đề BAN_VE… hoặc BO_MON…)"; return false; }
            return true;
        } catch (Exception e) {
            err = "không đọc được " + path + " — " + e.Message; return false;
        }
    }
    /// <summary>
    /// The body is every row after the header that has at least one non-blank cell, up to the next
    /// BAN_VE or BO_MON header row or the end of the sheet.
    /// </summary>
    static List<string[]> Body(List<string[]> t, int head) =>
        t.Skip(head + 1).TakeWhile(r => { string g = Cell(r, 0).Trim().ToUpperInvariant(); return g != "BAN_VE" && g != "BO_MON"; })
         .Where(r => r.Any(v => !string.IsNullOrWhiteSpace(v))).Select(r => r.Select(v => v ?? "").ToArray()).ToList();
}
