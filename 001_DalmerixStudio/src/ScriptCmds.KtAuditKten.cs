/*
 * Audits a drawing for duplicate, open or too-short geometry, non-ByLayer properties, layer
 * settings, unlocked viewports and paper text sizes, then writes a plain-text report; exports
 * chosen layouts to PDF files; and supplies helpers for building a title block. KtAudit and
 * KtPdfLayouts are iterator scripts driven through ScriptCtx, and the audit only reads entities,
 * never edits them. The title-block helpers work as a chain: KtenTextW measures text, KtenWrap
 * uses it to count wrapped lines, and KtenCell and KtenRow check fit before building text, sharing
 * a ref error string so that the first overflow stops every later cell.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types;
using ACadSharp.Types.Units;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Yields only in selection mode, pausing for the user's pick; the selection is read back after
    /// the yield. Every finding becomes a "handle | layer | message" line in msg.
    /// </summary>
    static IEnumerable<Ask> KtAudit(ScriptCtx c)
    {
        var def = KtDims.Scale(c.Doc);
        var form = SimpleForm.Ask("Kiểm tra bản vẽ KT (KTRA)", "ktra",
        [
            SimpleForm.Field.Num("scale", "Tỉ lệ Model 1 : …", def, null),
            SimpleForm.Field.Pick("all", "Phạm vi", 0, "Cả Model + Layout", "Đối tượng chọn"),
            SimpleForm.Field.Num("tol", "Dung sai nhận nét trùng (mm)", 0.01, null),
            SimpleForm.Field.Text("folder", "Thư mục ghi báo cáo", DefaultOutDir(), null)
        ], "Chỉ rà, không sửa đối tượng nào. Đây là kiểm tra thông số, không phải chứng nhận TCVN.", "Kiểm tra");
        if (form is null) yield break;
        // Clamps keep the scale at 1 or more and the tolerance above zero, so q never divides by
        // zero; an entered scale of 0 becomes 1.
        double n = Math.Max(1, form.N("scale", def));
        double tol = Math.Max(1e-6, form.N("tol", 0.01));
        bool all = form.I("all") == 0;
        List<Entity> list;
        if (all) list = c.Doc.Entities.ToList();
        else
        {
            yield return c.Select("chọn đối tượng cần kiểm tra rồi Enter");
            // A null selection becomes an empty list, so the report then shows zero objects.
            list = c.R.Sel ?? [];
        }
        var msg = new List<string>();
        var geo = new Dictionary<string, string>();
        // Snaps a coordinate to an integer count of tol steps so that nearby points share a key;
        // with tol 0.01, 2.004 gives 200 and 2.006 gives 201.
        Func<double, long> q = x => (long)Math.Round(x / tol, MidpointRounding.AwayFromZero);
        Func<Entity, string> lay = e => e.Layer is not null ? e.Layer.Name : "0";
        Func<Entity, string> h = e => e.Handle.ToString("X");
        foreach (var e in list)
        {
            var warn = new List<string>();
            string? key = null;
            if (e is Line ln)
            {
                long[] a = [q(ln.StartPoint.X), q(ln.StartPoint.Y), q(ln.StartPoint.Z)];
                long[] b = [q(ln.EndPoint.X), q(ln.EndPoint.Y), q(ln.EndPoint.Z)];
                string ka = string.Join(",", a), kb = string.Join(",", b);
                // Sorting the two endpoint strings ordinally makes a line drawn A→B and one drawn
                // B→A produce the same key.
                if (string.CompareOrdinal(kb, ka) < 0) (ka, kb) = (kb, ka);
                key = "LINE|" + lay(e) + "|" + ka + "|" + kb;
                // A line whose 3D length is at or below the tolerance is flagged as too short.
                if (Math.Sqrt((ln.EndPoint.X - ln.StartPoint.X) * (ln.EndPoint.X - ln.StartPoint.X) +
                              (ln.EndPoint.Y - ln.StartPoint.Y) * (ln.EndPoint.Y - ln.StartPoint.Y) +
                              (ln.EndPoint.Z - ln.StartPoint.Z) * (ln.EndPoint.Z - ln.StartPoint.Z)) <= tol)
                    warn.Add("LINE QUA NGAN");
            }
            else if (e is Circle ci && e is not Arc)
                key = "CIRCLE|" + lay(e) + "|" + q(ci.Center.X) + "," + q(ci.Center.Y) + "," + q(ci.Center.Z) + "|" + q(ci.Radius);
            // The first entity with a key keeps its handle, and later matches cite that handle.
            // Keys include the layer, so identical geometry on different layers is not flagged.
            // Arcs are excluded because Arc derives from Circle.
            if (key != null && geo.TryGetValue(key, out var dup)) warn.Add("NGHI TRUNG VOI " + dup);
            if (key != null && !geo.ContainsKey(key)) geo[key] = h(e);
            if (e is LwPolyline pl && !pl.IsClosed && lay(e) == "KT-TUONG")
                warn.Add("DUONG BAO TUONG HO");
            // A null linetype counts as ByLayer here; color, linetype and lineweight must all be
            // ByLayer to avoid the warning.
            bool nonByLayer = e.LineType is not null && !string.Equals(e.LineType.Name, "ByLayer", StringComparison.OrdinalIgnoreCase);
            if (!e.Color.IsByLayer || nonByLayer || e.LineWeight != LineWeightType.ByLayer)
                warn.Add("THUOC TINH KHAC BYLAYER");
            // Any non-empty Dimension.Text is treated as a text override.
            if (e is Dimension dimx && !string.IsNullOrEmpty(dimx.Text))
                warn.Add("DIM CO TEXT OVERRIDE - CAN XEM LAI");
            if (Kx.Has(e, "KT_OPENING") && !Kx.Has(e, "KT_DOOR")) warn.Add("CUA CHUA GAN MA");
            if (Kx.Has(e, "KT_ROOM"))
            {
                // A handle of 0, or one that no longer resolves to an object in the document,
                // raises the lost-boundary warning.
                ulong ah = Kx.Handle(e, "KT_ROOM");
                if (ah == 0 || !c.Doc.TryGetCadObject<CadObject>(ah, out _)) warn.Add("NHAN PHONG MAT BIEN");
            }
            foreach (var item in warn) msg.Add(h(e) + " | " + lay(e) + " | " + item);
        }
        // Layouts are checked only in whole-drawing mode. A layout with no entities is skipped
        // entirely, including the title-frame check.
        if (all)
            foreach (var lo in c.Doc.Layouts)
                if (lo.AssociatedBlock is not null && !lo.Name.Equals("Model", StringComparison.OrdinalIgnoreCase))
                {
                    var le = lo.AssociatedBlock.Entities.ToList();
                    if (le.Count == 0) continue;
                    bool border = le.Any(e => Kx.Has(e, "KT_SHEET"));
                    // Viewports without the zoom-locking flag are reported by the viewport's
                    // handle and the layout name.
                    foreach (var vp in le.OfType<Viewport>())
                        if (vp.Id != 1 && (vp.Status & ViewportStatusFlags.ViewportZoomLocking) == 0)
                            msg.Add(vp.Handle.ToString("X") + " | " + lo.Name + " | VIEWPORT CHUA KHOA");
                    if (!border) msg.Add("LAYOUT | " + lo.Name + " | KHONG CO KHUNG TEN KT; KIEM TRA KHUNG NGOAI");
                }
        foreach (var nm in KtWalls.KtLayerNames)
            if (c.Doc.Layers.TryGetValue(nm, out var L))
            {
                // Expected lineweights: KT-COT and KT-TUONG expect 25, KT-MATCAT and KT-KHUNG
                // expect 50, and the rest expect 13. KT-TRUC and KT-KHUAT expect their own
                // linetypes, and the rest expect Continuous. Layers missing from the document are
                // skipped.
                int wt = nm == "KT-COT" || nm == "KT-TUONG" ? 25 : nm == "KT-MATCAT" || nm == "KT-KHUNG" ? 50 : 13;
                string lt = nm == "KT-TRUC" ? "KT-04-13" : nm == "KT-KHUAT" ? "KT-02-13" : "Continuous";
                if ((short)L.LineWeight != wt || L.LineType is null || !string.Equals(L.LineType.Name, lt, StringComparison.OrdinalIgnoreCase))
                    msg.Add("LAYER | " + nm + " | KIEU/DO DAY NET LECH CAU HINH KT");
            }
        var heights = new Dictionary<string, List<double>>();
        // In whole mode this walks Model plus every non-Model layout. In selection mode only the
        // selected entities are walked, all tagged "Model". Model heights are divided by the
        // entered scale to get paper size, and layout heights are used as they are: with n = 100,
        // a model height of 250 gives 2.5 and 150 gives 1.5, which warns.
        foreach (var (e, sp) in all
            ? c.Doc.Entities.Select(e => (e, "Model"))
                .Concat(c.Doc.Layouts.Where(lo => lo.AssociatedBlock is not null && !lo.Name.Equals("Model", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(lo => lo.AssociatedBlock!.Entities.Select(e => (e, lo.Name))))
            : list.Select(e => (e, "Model")))
        {
            double? eff = null;
            if (e is TextEntity te) eff = te.Height / (sp == "Model" ? n : 1);
            else if (e is MText tm) eff = tm.Height / (sp == "Model" ? n : 1);
            else if (e is Dimension td) { var v = DimGen.VarsOf(td); eff = v.Txt * v.Scale / (sp == "Model" ? n : 1); }
            if (eff is not null)
            {
                if (eff < 1.999) msg.Add(e.Handle.ToString("X") + " | CHU NHO HON 2 mm GIAY");
                if (!heights.TryGetValue(sp, out var lh)) heights[sp] = lh = [];
                // Sizes within 0.02 of an already listed size count as the same (2.5 and 2.51
                // merge); more than four distinct sizes in one space raises a warning.
                if (!lh.Any(x => Math.Abs(x - eff!.Value) <= 0.02)) lh.Add(eff!.Value);
            }
        }
        foreach (var (sp, lh) in heights)
            if (lh.Count > 4) msg.Add(sp + " | HON 4 CO CHU (MODEL TINH THEO N DA NHAP)");
        // If reading InsUnits throws, the unit check is silently skipped.
        try { if (c.Doc.Header.InsUnits != UnitsType.Millimeters) msg.Add("DON VI INSUNITS KHAC mm; KIEM TRA DON VI HINH HOC"); }
        catch { }
        var rep = new System.Text.StringBuilder();
        rep.AppendLine("KT AUDIT - KIEM TRA THONG SO, KHONG PHAI CHUNG NHAN TCVN");
        // The object count is list.Count, so layout entities add warnings but not objects.
        rep.AppendLine("So doi tuong: " + list.Count + "; So canh bao: " + msg.Count);
        foreach (var line in msg) rep.AppendLine(line);
        string? saved = null;
        var folder = form.S("folder").Trim();
        // The report is written only when the folder exists, as UTF-8 with a byte-order mark. A
        // write failure resets saved, and the note then says the report could not be written.
        if (folder != "" && Directory.Exists(folder))
            try { saved = UniqueFile(folder, "KT_KIEMTRA", ".txt"); File.WriteAllText(saved, rep.ToString(), new System.Text.UTF8Encoding(true)); }
            catch { saved = null; }
        c.Note("Kiểm tra " + list.Count + " đối tượng: " + msg.Count + " cảnh báo" + (saved != null ? ". Báo cáo: " + saved : (folder != "" ? " (không ghi được báo cáo vào " + folder + ")" : "")) + ".");
        if (Dlg.HasUi) c.Report("Kiểm tra bản vẽ KT", rep.ToString());
    }

    /// <summary>
    /// Never pauses for input: it yields only to stop. The numbers in the form are 1-based
    /// positions in the pages list.
    /// </summary>
    static IEnumerable<Ask> KtPdfLayouts(ScriptCtx c)
    {
        var pages = Plot.LayoutPages(c.Doc);
        if (pages.Count == 0) { c.Note("Không có Layout có nội dung để xuất."); yield break; }
        var names = pages.Select(p => p.Name).ToList();
        var form = SimpleForm.Ask("Xuất PDF các Layout (XPDF)", "xpdf",
        [
            SimpleForm.Field.Text("layouts", "Layout (số thứ tự, cách nhau dấu phẩy; trống = tất cả)", "", null),
            SimpleForm.Field.Text("folder", "Thư mục PDF", DefaultOutDir(), null),
            SimpleForm.Field.Text("prefix", "Tiền tố tên tệp", "KT", null),
            SimpleForm.Field.Pick("mono", "Màu in", 0, "Đen trắng", "Màu")
        ], "Các Layout: " + string.Join(", ", names.Select((nm, i) => (i + 1) + " " + nm)) + ". Mỗi Layout một tệp PDF theo khổ giấy của Layout.", "Xuất");
        if (form is null) yield break;
        var folder = form.S("folder").Trim();
        var prefix = form.S("prefix").Trim();
        if (folder == "" || !Directory.Exists(folder)) { c.Note("Thư mục PDF không tồn tại."); yield break; }
        var sel = new List<PlotPage>(); var t = form.S("layouts").Trim();
        if (t == "") sel.AddRange(pages);
        else foreach (var p in t.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p, out var idx) && idx >= 1 && idx <= pages.Count && !sel.Contains(pages[idx - 1])) sel.Add(pages[idx - 1]);
        if (sel.Count == 0) { c.Note("Chọn ít nhất một Layout hợp lệ."); yield break; }
        var opt = new PlotOpts { Mono = form.I("mono") == 0 };
        // Replaces every character that is invalid in a file name with an underscore; null becomes
        // an empty name.
        Func<string, string> safe = s => new string((s ?? "").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        var log = new System.Text.StringBuilder(); int ok = 0, bad = 0;
        foreach (var p in sel)
        {
            string file = UniqueFile(folder, safe((prefix != "" ? prefix + "_" : "") + p.Name), ".pdf");
            // A null result counts as success; any returned text is logged as the failure reason,
            // and the loop continues with the next layout.
            string? err = Plot.Pdf(c.Ed.Cs, [p], opt, file);
            if (err == null) { ok++; log.AppendLine("PASS | " + file); }
            else { bad++; log.AppendLine("FAIL | " + p.Name + " | " + err); }
        }
        // The log is written after all pages; if writing it fails, only the log path is dropped
        // from the note.
        string? logf = UniqueFile(folder, "KT_PDF_LOG", ".txt");
        try { File.WriteAllText(logf, log.ToString(), new System.Text.UTF8Encoding(true)); } catch { logf = null; }
        c.Note("PDF: " + ok + " thành công; " + bad + " lỗi." + (logf != null ? " Log: " + logf : ""));
    }

    // ----------- KTEN viết tay ----------------------------------------------
    static bool LayoutExists(CadDocument doc, string name)
        => doc.Layouts.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Strips the trailing digits, then counts upward while keeping their zero padding until the
    /// name is free: "KT-05" tries "KT-06", and "KT-99" gives "KT-100". A name with no digits, or
    /// with more than 9, keeps the whole name as prefix and tries "-2", "-3" and so on.
    /// </summary>
    static string NextLayoutName(CadDocument doc, string name)
    {
        int i = name.Length;
        while (i > 0 && char.IsDigit(name[i - 1])) i--;
        string pre = name[..i], suf = name[i..];
        if (suf.Length > 9 || !long.TryParse(suf == "" ? "1" : suf, NumberStyles.Integer, KCI, out long num)) { pre = name; suf = ""; num = 1; }
        for (long k = num + 1; ; k++)
        {
            string cand = suf == "" ? pre + "-" + k.ToString(KCI) : pre + k.ToString(new string('0', suf.Length), KCI);
            if (!LayoutExists(doc, cand)) return cand;
        }
    }
    /// <summary>
    /// Width and height swap for 90° or 270° rotation, so 420×297 rotated 90° reads "297 × 420 mm".
    /// Non-mm sizes are divided by 25.4, and one decimal is kept.
    /// </summary>
    static string PageDesc(Layout l)
    {
        bool mm = l.PaperUnits == PlotPaperUnits.Millimeters;
        double w = l.PaperWidth, h = l.PaperHeight;
        if (l.PaperRotation == PlotRotation.Degrees90 || l.PaperRotation == PlotRotation.Degrees270) (w, h) = (h, w);
        if (!mm) { w /= 25.4; h /= 25.4; }
        return l.Name + "  (" + w.ToString("0.#", KCI) + " × " + h.ToString("0.#", KCI) + (mm ? " mm" : " in")
            + (string.IsNullOrEmpty(l.SystemPrinterName) ? "" : ", " + l.SystemPrinterName) + ")";
    }
    /// <summary>
    /// Six fixed fields come first, then seven role/person pairs keyed role1…role7 and
    /// person1…person7; roles 6 and 7 default to blank.
    /// </summary>
    static SimpleForm.Field[] KtenTitleFields()
    {
        var f = new List<SimpleForm.Field>
        {
            SimpleForm.Field.Text("unit", "Đơn vị thiết kế", "DON VI THIET KE", null),
            SimpleForm.Field.Text("client", "Chủ đầu tư (nhãn ô tên công trình)", "CHU DAU TU", null),
            SimpleForm.Field.Text("stage", "Loại hồ sơ", "BAN VE THI CONG", null),
            SimpleForm.Field.Text("discipline", "Bộ môn (nhãn ô số hiệu)", "KT", null),
            SimpleForm.Field.Text("date", "Ngày duyệt", "NGAY DUYET", null),
            SimpleForm.Field.Text("revision", "Phiên bản / ký hiệu", "00", null)
        };
        string[] role = { "CHU NHIEM", "CHU TRI", "THIET KE", "VE", "KIEM TRA", "", "" };
        for (int i = 1; i <= 7; i++)
        {
            f.Add(SimpleForm.Field.Text("role" + i, "Chức danh " + i, role[i - 1], null));
            f.Add(SimpleForm.Field.Text("person" + i, "Họ tên " + i, "", null));
        }
        return [.. f];
    }
    /// <summary>
    /// If the measurement from DimGen.TextBox throws, the width falls back to the estimate from
    /// KtPlanDim.TextW.
    /// </summary>
    static double KtenTextW(string s, TextStyle st, double h)
    {
        try { DimGen.TextBox(s ?? "", st, h, out double w, out _, out _); return w; }
        catch { return KtPlanDim.TextW(s ?? "", h, false); }
    }
    // Số dòng đã ngắt theo độ rộng đo hộp chữ chính xác, không cắt một từ dài.
    static int KtenWrap(string s, TextStyle st, double h, double w, out double maxW)
    {
        // Greedy wrap: a word joins the current line unless the combined width would exceed w. A
        // single word wider than w still forms its own line, so maxW can exceed w, which callers
        // test. An empty string counts as one line.
        maxW = 0; int lines = 0; string cur = "";
        foreach (var wd in s.Split(' '))
        {
            string t = cur == "" ? wd : cur + " " + wd;
            if (cur != "" && KtenTextW(t, st, h) > w) { maxW = Math.Max(maxW, KtenTextW(cur, st, h)); lines++; cur = wd; } else cur = t;
        }
        maxW = Math.Max(maxW, KtenTextW(cur, st, h));
        return lines + 1;
    }
    /// <summary>
    /// Backslashes and braces get a leading backslash so that they print literally in an MText
    /// value: "a{b}" becomes "a\{b\}".
    /// </summary>
    static string MtEsc(string s)
    {
        var b = new System.Text.StringBuilder();
        string t = s ?? "";
        for (int i = 0; i < t.Length; i++)
        {
            char ch = t[i];
            if (ch == '\\' || ch == '{' || ch == '}') b.Append('\\');
            b.Append(ch);
        }
        return b.ToString();
    }
    /// <summary>
    /// Label and value are wrapped to w-2, leaving a margin of 1 on each side. The block is as tall
    /// as the first line at size plus 5/3 size for each further line, and it must fit within h-1.2,
    /// with its widest line within w-1.5. With size 2.5 and h 10, two lines (6.67) fit, but three
    /// (10.83) exceed 8.8 and set err. Text anchors top-left, 1 in from the left and 0.8 below the
    /// top, with \P between label and value.
    /// </summary>
    static MText? KtenCell(CadDocument doc, TextStyle st, double bx, double by, double x, double y, double w, double h, string label, string value, double size, ref string? err)
    {
        if (err is not null) return null;
        int nl = 0;
        double maxW = 0;
        foreach (var part in (value == "" ? new[] { label } : [label, value]))
        {
            nl += KtenWrap(part, st, size, w - 2, out double pn);
            maxW = Math.Max(maxW, pn);
        }
        if (size + (nl - 1) * size * 5.0 / 3.0 > h - 1.2 || maxW > w - 1.5)
        {
            err = "Chữ tràn ô khung tên: " + label + ". Rút gọn nội dung; không tự thu nhỏ chữ.";
            return null;
        }
        return new MText
        {
            InsertPoint = new XYZ(bx + x + 1, by + y + h - 0.8, 0),
            Height = size,
            RectangleWidth = w - 2,
            Style = st,
            Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU"),
            AttachmentPoint = AttachmentPointType.TopLeft,
            LineSpacingStyle = LineSpacingStyleType.AtLeast,
            LineSpacing = 1,
            Value = MtEsc(label) + (value == "" ? "" : "\\P" + MtEsc(value))
        };
    }
    /// <summary>
    /// An empty value returns null without setting an error. The text is checked at height 2.5 and
    /// centred horizontally, 3.5 above the row's base.
    /// </summary>
    static TextEntity? KtenRow(CadDocument doc, TextStyle st, double bx, double by, double x, double y, double w, string value, ref string? err)
    {
        if (err is not null || string.IsNullOrEmpty(value)) return null;
        if (KtenTextW(value, st, 2.5) > w - 1.5) { err = "Chữ quá dài cho ô khung tên: " + value + ". Hãy rút gọn."; return null; }
        return KtText(doc, bx + x + w / 2, by + y + 3.5, value, 2.5, true, "KT-GHICHU");
    }
    /// <summary>
    /// Trailing zeros are trimmed only if the header's zero-handling bits include trailing-zero
    /// suppression and the string has a point: "12.500" becomes "12.5" and "3.000" becomes "3". If
    /// reading the header fails, z stays 0 and nothing is trimmed.
    /// </summary>
    static string KtRtos(CadDocument doc, double v, int prec)
    {
        string s = KtRooms.Rtos(v, prec);
        int z = 0;
        try { z = (int)doc.Header.DimensionZeroHandling; } catch { }
        if ((z & (int)ZeroHandling.SuppressDecimalTrailingZeroes) != 0 && s.Contains(".")) s = s.TrimEnd('0').TrimEnd('.');
        return s;
    }
    /// <summary>
    /// Builds a closed four-vertex rectangle in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1), on a
    /// layer that KtWalls.EnsureLayer supplies.
    /// </summary>
    static LwPolyline KtenBox(CadDocument doc, double x0, double y0, double x1, double y1, string layer)
    {
        var pl = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, layer) };
        foreach (var q in new XY[] { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) }) pl.Vertices.Add(new LwPolyline.Vertex(q));
        return pl;
    }
}
