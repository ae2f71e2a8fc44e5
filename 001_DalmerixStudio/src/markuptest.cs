/*
 * Builds a small one-page PDF with five review annotations, then runs the markup commands end to
 * end and logs each check as a pass or fail line. The PDF is first read back directly, then
 * imported through an EditController fed typed tokens. The resulting markups are checked for
 * count, geometry, layer, colour and review state. The same document then goes through listing,
 * navigation, a state change with undo, a new markup, CSV export, save and reopen, and deletion,
 * so each step depends on the state left by the ones before it. A second document checks two-point
 * alignment and re-import, and the method returns 0 only when no check failed.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>markuptest — nhập PDF bản vẽ có ghi chú/đám mây, đánh dấu về đúng chỗ, theo dõi tiến độ, xuất CSV.</summary>
internal static class MarkupTest
{
    /// <summary>
    /// Encodes text as a PDF hex string in UTF-16BE with a FEFF byte-order mark, so Vietnamese text
    /// stays pure ASCII in the file; "A" becomes &lt;FEFF0041&gt;.
    /// </summary>
    static string Hex16(string s)
    {
        var b = System.Text.Encoding.BigEndianUnicode.GetBytes(s);
        return "<FEFF" + BitConverter.ToString(b).Replace("-", "") + ">";
    }

    /// <summary>
    /// Writes a minimal PDF by hand: objects numbered from 1 in list order, a cross-reference table
    /// of byte offsets, and a trailer pointing at the catalog.
    /// </summary>
    static void MakePdf(string path)
    {
        // Object numbers follow list position: 5 is the cloudy Square, 6 a Text note, 7 Ink, 8 a
        // reply to object 5 (via /IRT) marking it Completed, and 9 a Highlight.
        var objs = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Contents 4 0 R " +
              "/Annots [5 0 R 6 0 R 7 0 R 8 0 R 9 0 R] >>",
            "<< /Length 0 >>\nstream\n\nendstream",
            "<< /Type /Annot /Subtype /Square /Rect [100 100 200 150] /NM (sq1) " +
              "/Contents " + Hex16("Sửa cửa D1") + " /T (Reviewer A) /C [1 0 0] " +
              "/BE << /S /C /I 1 >> /M (D:20261121) >>",
            "<< /Type /Annot /Subtype /Text /Rect [300 400 320 420] /NM (tx1) " +
              "/Contents (Kiem tra cao do?) /T (B) >>",
            "<< /Type /Annot /Subtype /Ink /Rect [400 100 500 150] /NM (ink1) " +
              "/InkList [[400 100 450 150 500 100]] /C [0 0 1] >>",
            "<< /Type /Annot /Subtype /Text /Rect [100 150 120 170] " +
              "/IRT 5 0 R /StateModel /Review /State /Completed " +
              "/Contents " + Hex16("Đã sửa") + " /T (A) >>",
            "<< /Type /Annot /Subtype /Highlight /Rect [100 290 200 300] " +
              "/NM (hl1) /QuadPoints [100 300 200 300 100 290 200 290] " +
              "/Contents (Ghi chu to) >>",
        };
        var sb = new System.Text.StringBuilder("%PDF-1.6\n");
        var offs = new List<int>();
        for (int i = 0; i < objs.Count; i++)
        {
            // Offsets are counted as ASCII bytes of everything written so far; this equals the
            // real byte position only because Hex16 keeps every object ASCII.
            offs.Add(System.Text.Encoding.ASCII.GetByteCount(sb.ToString()));
            sb.Append(i + 1)
              .Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
        }
        int xref = System.Text.Encoding.ASCII.GetByteCount(sb.ToString());
        // The table covers objs.Count + 1 entries because entry 0 is the mandatory free head, so
        // /Size below is 10 for nine objects.
        sb.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
        foreach (var o in offs) sb.Append(o.ToString("D10") + " 00000 n \n");
        sb.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\n" +
                  "startxref\n" + xref + "\n%%EOF\n");
        System.IO.File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
    }

    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int bad = 0;
        // Records one result line and counts failures; the method's return value and the summary
        // both rest on bad.
        Action<bool, string> ck = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        // The previous value is saved so the finally block can restore it. MARKUP E writes its CSV
        // into DALMERIX_OUTDIR, which is redirected to dir for the duration of the run.
        string outDir = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
        try
        {
            // MARKUP E writes its CSV into this directory, so the CSV search further down looks in
            // dir.
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
            var pdf = Path.Combine(dir, "review.pdf");
            MakePdf(pdf);
            var pg = PdfVector.ReadAnnots(pdf, 0);
            var sq = pg.Items.FirstOrDefault(a => a.Type == "Square");
            // Four items are expected from five annotations: the reply is folded into the Square,
            // whose text then holds both messages and whose state becomes Completed.
            ck(pg.Error == null && pg.Items.Count == 4 && sq != null && sq.Cloudy
               && sq.State == "Completed" && sq.Text.Contains("Sửa cửa D1") && sq.Text.Contains("Đã sửa"),
               "ReadAnnots: " + pg.Items.Count + " ghi chú (" +
               string.Join(", ", pg.Items.Select(a => a.Type)) +
               "), khung: \"" + (sq == null ? "" : sq.Text.Replace("\n", " / ")) +
               "\" trạng thái " + (sq == null ? "" : sq.State) + pg.Error);

            // PDF thật do người dùng cung cấp (tùy chọn)
            var realPdf = Environment.GetEnvironmentVariable("MARKUPTEST_PDF");
            // Runs only when MARKUPTEST_PDF names an existing file; the log shows each
            // annotation's type, text, author, stroke count, first six path values and rectangle,
            // rounded.
            if (!string.IsNullOrEmpty(realPdf) && File.Exists(realPdf))
            {
                var rp = PdfVector.ReadAnnots(realPdf, 0);
                log.AppendLine("  (PDF thật " + Path.GetFileName(realPdf) + ": " + rp.Items.Count +
                    " ghi chú — " + string.Join("; ", rp.Items.Select(a => a.Type + " \"" + a.Text +
                    "\" " + a.Author + " " + a.Paths.Count + " nét" + (a.Paths.Count > 0 ?
                    " {" + string.Join(" ", a.Paths[0].Take(6).Select(v => Math.Round(v))) + "}" : "") +
                    (a.Rect == null ? "" : " [" + string.Join(" ", a.Rect.Select(v => Math.Round(v))) + "]"))) +
                    rp.Error + ")");
                ck(rp.Error == null && rp.Items.Count >= 5, "PDF thật: đọc " + rp.Items.Count + " ghi chú");
            }

            // ---- kịch bản nhập PDF + đánh dấu ----
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "mk"));
            var ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 3, Cx = 150, Cy = 100 });
            // Submits every token, captures the message before any Escape, and escapes at most
            // twice so the next script starts with the controller idle.
            Func<string[], string> run = toks =>
            {
                foreach (var t in toks) ctl.Submit(t);
                string m = ctl.Message ?? "";
                if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return m;
            };
            // MSM may be registered in either command table, so both are tried.
            ck(ScriptCmds.Alias("MARKUP") != null && ScriptCmds.Alias("MARKUPIMPORT") != null &&
               (EditController.Alias("MSM") ?? ScriptCmds.Alias("MSM")) != null, "tên lệnh MARKUP / MARKUPIMPORT / MSM");

            var msg = run(new[] { "MARKUPIMPORT", pdf, "0,0", "1", "N", "N" });
            var ms = ScriptCmds.Markups(doc);
            // Points to millimetres: 25.4 / 72 ≈ 0.35278, so the Square's x range 100…200 pt
            // should land near 35.28…70.56 mm with insertion at 0,0 and scale 1.
            double S = 72.0 / 72 * 25.4 / 72; // pt→mm
            var r = ms.FirstOrDefault(m => m.Type == "Square");
            var cloud = r == null ? null : r.Ents.OfType<LwPolyline>().FirstOrDefault();
            bool cloudOk = cloud != null && Math.Abs(cloud.Vertices.Min(v => v.Location.X) - 100 * S) < 0.5
                && Math.Abs(cloud.Vertices.Max(v => v.Location.X) - 200 * S) < 0.5;
            // Beyond position, the Square must be done (state 3), drawn as a cloud (some vertex
            // bulge above 0.1), on layer LORLEFEN-DANHDAU and excluded from plotting.
            ck(ms.Count == 4 && r != null && r.State == ST_DONE
               && cloud != null && cloud.Vertices.Any(v => Math.Abs(v.Bulge) > 0.1) && cloudOk
               && cloud.Layer.Name == "LORLEFEN-DANHDAU" && !cloud.Layer.PlotFlag,
               "MARKUPIMPORT: " + ms.Count + " đánh dấu, khung #" + (r == null ? 0 : r.Num) +
               " đám mây đúng chỗ (" + (cloud == null ? "-" : Math.Round(cloud.Vertices.Min(v => v.Location.X), 2) + "…" +
               Math.Round(cloud.Vertices.Max(v => v.Location.X), 2)) + " ≈ 35,28…70,56 mm), đã xong — " + msg);
            // nét tay (3 điểm, màu PDF) + ghi chú dán (hình tròn + chữ)
            var ink = ms.FirstOrDefault(m => m.Type == "Ink");
            var txt = ms.FirstOrDefault(m => m.Type == "Text");
            // The Ink annotation's three points become a three-vertex polyline in true colour from
            // its /C entry; the Text note becomes a circle plus MText.
            ck(ink != null && ink.Ents.OfType<LwPolyline>().Any(p => p.Vertices.Count == 3)
               && ink.Ents[0].Color.IsTrueColor && txt != null
               && txt.Ents.OfType<Circle>().Any() && txt.Ents.OfType<MText>().Any(t => t.Value.Contains("Kiem tra cao do?")),
               "nét vẽ tay 3 điểm màu PDF, ghi chú dán có dấu tròn + chữ");
            // nhập lại → không nhân đôi
            var msg2 = run(new[] { "MARKUPIMPORT", pdf, "Y", "N" });
            // Importing the same file again must leave the count at four rather than adding
            // copies.
            ck(ScriptCmds.Markups(doc).Count == 4, "nhập lại không nhân đôi — " + msg2);

            // ---- MARKUP L: trang đánh dấu 1/4 xong ----
            var msgL = run(new[] { "MARKUP", "L" });
            // Of the four imported markups, only the Square is done, so the list reports three
            // unseen and one done.
            ck(msgL.Contains("3 Chưa xem") && msgL.Contains("1 Đã xong"), "MARKUP L: " + msgL);
            // chọn thẳng tới đánh dấu chưa xong tiếp theo
            var msgN = run(new[] { "MARKUP", "N" });
            ck(ed.Selection.Count > 0 && msgN.StartsWith("#"), "MARKUP N tới đánh dấu chưa xong + chọn — " + msgN);

            // ---- trạng thái S: đổi trạng thái đánh dấu ----
            ms = ScriptCmds.Markups(doc);
            var hl = ms.First(m => m.Type == "Highlight"); // nền vàng
            var hlLine = hl.Ents.OfType<LwPolyline>().First();
            // The pick point is the highlight's first vertex, written with the invariant culture
            // so the decimal separator cannot clash with the comma between x and y.
            var msgSel = run(new[] { "MARKUP", "S", hlLine.Vertices[0].Location.X.ToString(CultureInfo.InvariantCulture) + "," + hlLine.Vertices[0].Location.Y.ToString(CultureInfo.InvariantCulture), "Q" });
            ms = ScriptCmds.Markups(doc);
            hl = ms.First(m => m.Type == "Highlight");
            // After S with Q the highlight must be in state 1 and every entity recoloured to ACI
            // index 2, which is yellow.
            ck(hl.State == ST_RAI && hl.Ents.All(e => e.Color.Index == 2),
               "MARKUP S → câu hỏi (vàng) — " + msgSel);
            // One undo must return the highlight to state 0, showing the state change is recorded
            // as a single undoable step.
            ed.Undo();
            ck(ScriptCmds.Markups(doc).First(m => m.Type == "Highlight").State == ST_TODO, "hoàn tác đổi trạng thái");

            // ---- MARKUP A: tạo đánh dấu mới trên bản vẽ ----
            run(new[] { "MARKUP", "A", "500,300", "600,350", "Thêm lan can" });
            var newm = ScriptCmds.Markups(doc).FirstOrDefault(m => m.Text == "Thêm lan can");
            // Four markups already exist, so the new one must be numbered 5.
            ck(newm != null && newm.Num == 5 && newm.Ents.OfType<LwPolyline>()
               .Any(p => p.Vertices.Any(v => Math.Abs(v.Bulge) > 0.1)), "MARKUP A: đánh dấu #5 đám mây + chữ");

            // ---- MARKUP E: CSV tiến độ ----
            var msgE = run(new[] { "MARKUP", "E" });
            var csv = Directory.GetFiles(dir, "*_DanhDau.csv").FirstOrDefault();
            // Counts data rows only: lines that start with a digit and hold a quoted field; a
            // continuation line of multi-line text such as "Đã sửa" starts with a letter and is
            // not counted.
            int nrow = csv == null ? 0 : File.ReadAllLines(csv).Count(l => l.Length > 1 && char.IsDigit(l[0]) && l.Contains(",\""));
            ck(nrow == 5, "MARKUP E: CSV " + nrow + " đánh dấu (nội dung nhiều dòng trong ngoặc kép) — " + msgE);

            // ---- căn PDF theo đánh dấu: hai điểm ----
            var doc2 = DalmerixCad.NewDocument();
            var ed2 = new CadEditor(doc2, CadScene.From(doc2, "mk2"));
            var ctl2 = new EditController();
            // Page width in millimetres: 842 pt × 25.4 / 72 = 297.03888…
            double H = 297.0388888888889;
            ctl2.Attach(ed2, new ViewXf { W = 1600, H = 1000, K = 1, Cx = 1000, Cy = 1000 });
            // Point pairs map source (0,0) to (1000,1000) and source (H,0) to (1000,1000+2H): a
            // vector of length H becomes a vertical one of length 2H, so scale doubles and
            // rotation is 90°.
            foreach (var t in new[] { "MARKUPIMPORT", pdf, "0,0", "1", "Y", "Y", "0,0", "1000,1000", FI(H) + ",0", "1000," + FI(1000 + 2 * H) })
                ctl2.Submit(t);
            string m2 = ctl2.Message ?? "";
            if (!ctl2.IsIdle) { ctl2.Escape(); ctl2.Escape(); }
            var rb = doc2.Entities.OfType<PdfUnderlay>().FirstOrDefault();
            var sq2 = ScriptCmds.Markups(doc2).FirstOrDefault(mm => mm.Type == "Square");
            var poly2 = sq2 == null ? null : sq2.Ents.OfType<LwPolyline>().First();
            double x0b = poly2 == null ? 0 : poly2.Vertices.Min(v => v.Location.X);
            double x1b = poly2 == null ? 0 : poly2.Vertices.Max(v => v.Location.X);
            // 50.8 is 2 × 25.4, the doubled scale. A point (x,y) in mm goes to (1000 − 2y, 1000 +
            // 2x), so the Square's y of 150 pt = 52.917 mm gives x = 894.17 and 100 pt = 35.278 mm
            // gives 929.44.
            ck(rb != null && Math.Abs(rb.XScale - 50.8) < 1e-6
               && Math.Abs(rb.Rotation - Math.PI / 2) < 1e-9
               && Math.Abs(rb.InsertPoint.X - 1000) < 1e-6 && poly2 != null
               && Math.Abs(x0b - 894.1666666666666) < 1 && Math.Abs(x1b - 929.4444444444445) < 1,
               "căn hai điểm: nền PDF tỉ lệ " + (rb == null ? "-" : FI(rb.XScale)) + ", xoay " +
               (rb == null ? "-" : FI(rb.Rotation * 180 / Math.PI)) + "°, khung đánh dấu x " +
               FI(x0b) + "…" + FI(x1b) + " (≈ 894,2…929,4) — " + m2);

            // ---- lần nhập thứ hai tạo lại đánh dấu nhưng không thêm nền ----
            var ink2 = ScriptCmds.Markups(doc2).First(m => m.Type == "Ink");
            // The ink's first vertex is kept so the recreated ink can be compared against it after
            // re-import.
            var oldV = ink2.Ents.OfType<LwPolyline>().First().Vertices[0].Location;
            ed2.Delete(ink2.Ents); // xóa nét tay — phép biến đổi phải giữ vị trí của nó
            foreach (var t in new[] { "MARKUPIMPORT", pdf, "Y", "N", "N" }) ctl2.Submit(t);
            if (!ctl2.IsIdle) { ctl2.Escape(); ctl2.Escape(); }
            var ms3 = ScriptCmds.Markups(doc2).FirstOrDefault(mm => mm.Type == "Ink");
            var newP = ms3 == null ? new CSMath.XY(0, 0) : ms3.Ents.OfType<LwPolyline>().First().Vertices[0].Location;
            // Identical coordinates show the re-import reused the stored alignment, and a single
            // underlay shows it did not insert the page again.
            ck(ms3 != null && Math.Abs(newP.X - oldV.X) < 1e-6 && Math.Abs(newP.Y - oldV.Y) < 1e-6
               && doc2.Entities.OfType<PdfUnderlay>().Count() == 1,
               "nhập lại dùng vị trí đã căn: nét vẽ tay về đúng chỗ, không thêm nền thứ hai");

            // ---- lưu → mở lại, trạng thái giữ nguyên ----
            var path = Path.Combine(dir, "markuptest.dwg");
            // The first document is saved, holding four imports plus the markup added with A;
            // after the undo only the Square remains done.
            DalmerixCad.Save(doc, path);
            var doc3 = DalmerixCad.Open(path);
            ck(ScriptCmds.Markups(doc3).Count == 5 && ScriptCmds.Markups(doc3).Count(m => m.State == ST_DONE) == 1,
               "lưu → mở lại: 5 đánh dấu, 1 đã xong");

            // ---- MARKUP X: xóa đánh dấu đã xong (hoàn tác được) ----
            var msgX = run(new[] { "MARKUP", "X" });
            // X runs on the first document, not the reopened one, so removing the single done
            // markup leaves four.
            ck(ScriptCmds.Markups(doc).Count == 4, "MARKUP X xóa đánh dấu đã xong — " + msgX);
        }
        catch (Exception ex) { ck(false, "ngoại lệ: " + ex); }
        finally { Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", outDir); }

        // Formats numbers for typed tokens and the log with a dot decimal and at most six
        // decimals, matching how coordinates are submitted.
        string FI(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

        log.AppendLine("markuptest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // The report is written as UTF-8 with a byte-order mark, so the Vietnamese pass and fail
        // labels keep their accents in editors that need it.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// Review states compared against markup State in the checks: 0 unfinished, 1 question, 3 done.
    /// </summary>
    const int ST_TODO = 0, ST_DONE = 3, ST_RAI = 1;
}
