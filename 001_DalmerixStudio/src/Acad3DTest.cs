/*
 * Runs an end-to-end check of the 3D-to-drawing commands by scripting a live editor session. It
 * draws a closed 6000 × 4000 wall ring, then issues flat-shot, section-plane, base-view, detail
 * and view-update commands, measures the blocks and inserts they produce, steps through undo/redo,
 * exports and re-reads IFC files, and saves and reopens a DWG. Every check goes through one shared
 * recorder that writes a pass/fail line and counts failures, and that count decides the exit code.
 * Wall auto-join is forced on for the run and restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Bài test cận-bản-vẽ cho mô hình 3D → CAD: <c>FLATSHOT</c> dựng hình phẳng (trước / trên /
/// trục đo có nét khuất); <c>SECTIONPLANE</c> dựng nét cắt + khối vùng cắt; <c>VIEWBASE</c> + hình
/// phụ + <c>VIEWDETAIL</c> dựng hình chiếu và chi tiết có vòng; tự cập nhật khi đổi tường
/// (Undo/Redo); xuất IFC có định lượng; lưu DWG rồi mở lại. Kết quả ghi vào thư mục đã cho
/// (report.txt + ảnh PNG của hình trục đo).
/// </summary>
internal static class Acad3DTest
{
    /// <summary>
    /// Returns 0 only when no check failed, otherwise 1. An exception inside the try block is
    /// logged as a single failure instead of escaping, so report.txt is still written.
    /// </summary>
    public static int Run(string dir)
    {
        StringBuilder log = new StringBuilder();
        int bad = 0;
        // Shared recorder: appends one pass/fail line per check and increments the captured bad
        // counter on failure.
        Action<bool, string> ok = delegate(bool c, string m)
        {
            log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + m);
            if (!c) bad++;
        };
        // Rounds to one decimal with the invariant culture so report numbers always use a dot,
        // e.g. 6219.96 becomes "6220".
        Func<double, string> F = delegate(double v) { return Math.Round(v, 1).ToString(System.Globalization.CultureInfo.InvariantCulture); };
        System.IO.Directory.CreateDirectory(dir);
        // The previous setting is captured before it is overwritten, and the finally block
        // restores it, with null turned into an empty string.
        string oldIf = TorvoLia.UiMem.Get("wall_autojoin");
        try
        {
            TorvoLia.UiMem.Set("wall_autojoin", "1");
            CadDocument doc = DalmerixCad.NewDocument();
            CadEditor ed = new CadEditor(doc, CadScene.From(doc, "a3d"))
            {
                AfterStep = KtLinkAuto.Run
            };
            EditController ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.02, Cx = 20000, Cy = 0 });
            // Submits the tokens in order, reads the controller message before cancelling so
            // Escape cannot overwrite it, then presses Escape up to twice if a command is still
            // waiting for input, so each script starts from idle.
            Func<string[], string> TU = delegate(string[] toks)
            {
                foreach (string t in toks) ctl.Submit(t);
                string m = ctl.Message ?? "";
                if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return m;
            };
            string[] cmdNames = new string[] { "FLATSHOT", "FSHOT", "SECTIONPLANE", "SPLANE", "SECTIONPLANETOBLOCK", "VIEWBASE", "VIEWPROJ", "VIEWUPDATE" };
            // Passes only if each name resolves as an alias in either the script command table or
            // the controller's own table.
            ok(cmdNames.All(delegate(string n) { return ScriptCmds.Alias(n) != null || EditController.Alias(n) != null; }),
                "tên lệnh: " + string.Join(" ", cmdNames));
            // Bộ thử: một bể 6000 × 4000 khép kín.
            TU(new string[] { "TU", "D220", "V0", "M1", "0,0", "6000,0", "6000,4000", "0,4000", "C" });
            string why;
            // Gets the 3D model or null, with the reason returned in why.
            Model3D live = KtFlatShot.Live(doc, out why);
            ok(live != null, "mô hình 3D sống: " + (live != null ? live.Items.Count + " mục, cao " + F(live.Z1 - live.Z0) : why));
            // H is the model height. Without a model it is 0, so the height checks below fail
            // instead of throwing.
            double H = live != null ? live.Z1 - live.Z0 : 0;
            // Returns the bounds of a named block, or null if the block is absent. FX reads them
            // as [minX, minY, maxX, maxY].
            Func<string, double[]> BB = delegate(string n)
            {
                BlockRecord b = doc.BlockRecords.Contains(n) ? doc.BlockRecords[n] : null;
                return b != null ? TableGen.BlockBounds(b) : null;
            };
            Func<double[], string> FX = delegate(double[] b) { return b == null ? "-" : F(b[2] - b[0]) + " × " + F(b[3] - b[1]); };
            // --- FLATSHOT: khung = vết cắt + trọn quãng cao, gốc tại góc trái dưới ---
            string r = TU(new string[] { "FLATSHOT", "F", "N", "20000,0" });
            double[] f1 = BB("FLATSHOT1");
            // The expected width is 6220, which is the 6000 span plus the 220 given by D220. The
            // frame must also start exactly at (0,0) inside the block.
            ok(f1 != null && Math.Abs(f1[2] - f1[0] - 6220) < 2 && Math.Abs(f1[3] - f1[1] - H) < 2
                && Math.Abs(f1[0]) < 1e-6 && Math.Abs(f1[1]) < 1e-6, "FLATSHOT trước: khung " + FX(f1) + " (≈ 6220 × " + F(H) + ", gốc góc trái dưới) — " + r);
            r = TU(new string[] { "FLATSHOT", "T", "N", "30000,0" });
            double[] f2 = BB("FLATSHOT2");
            // In top view both extents grow by 220, so the expected frame is 6220 × 4220.
            ok(f2 != null && Math.Abs(f2[2] - f2[0] - 6220) < 2 && Math.Abs(f2[3] - f2[1] - 4220) < 2,
                "FLATSHOT trên: khung " + FX(f2) + " (≈ 6220 × 4220) — " + r);
            // --- trục đo: nét khuất tách lớp ---
            r = TU(new string[] { "FLATSHOT", "SW", "Y", "40000,0" });
            // The isometric shot with hidden lines on passes only if the block holds at least one
            // Line on the hidden-line layer.
            ok(doc.BlockRecords.Contains("FLATSHOT3") && doc.BlockRecords["FLATSHOT3"].Entities.OfType<Line>().Any(delegate(Line l) { return l.Layer != null && l.Layer.Name == "LORLEFEN-NETKHUAT"; }),
                "FLATSHOT trục đo SW + nét khuất (lớp LORLEFEN-NETKHUAT) — " + r);
            // A PNG is written only for blocks that actually exist.
            foreach (string nm in new string[] { "FLATSHOT3" })
                if (doc.BlockRecords.Contains(nm))
                    LinesPng(doc.BlockRecords[nm], System.IO.Path.Combine(dir, nm + ".png"));
            // --- SECTIONPLANE: nét cắt (buộc nhìn, không in) + khối vùng cắt (block ẩn) ---
            r = TU(new string[] { "SECTIONPLANE", "3000,-1000", "3000,5000", "2000,2000", "Y", "N", "20000,-10000" });
            // The cutter is found by its tag. The check below also requires its layer to be
            // non-plotting.
            LwPolyline cutter = doc.Entities.OfType<LwPolyline>().FirstOrDefault(delegate(LwPolyline p) { return Kx.Has(p, "LORLEFEN_SECTIONPLANE"); });
            BlockRecord sb = doc.BlockRecords.Contains("SECTION1") ? doc.BlockRecords["SECTION1"] : null;
            // The cut at x = 3000 runs from y = -1000 to 5000, so it crosses the walls at y = 0
            // and y = 4000. That is why at least two closed regions are expected.
            int sbLines = sb == null ? 0 : sb.Entities.OfType<LwPolyline>().Count(delegate(LwPolyline p) { return p.IsClosed; });
            ok(cutter != null && !cutter.Layer.PlotFlag && sb != null && sbLines >= 2 && sb.Entities.OfType<Hatch>().Any(),
                "SECTIONPLANE + khối mặt cắt: " + sbLines + " vùng cắt, hatch " + (sb != null ? sb.Entities.OfType<Hatch>().Count() : 0) + " — " + r);
            // --- hình chiếu: VIEWBASE 2D + 2 hình phụ liên kết (hạ Y / nâng X), tỉ lệ 1:100 ---
            string rb = TU(new string[] { "VIEWBASE", "F", "100", "N", "60000,0", "61000,0", "60000,-1000", "" });
            List<Insert> vs = doc.Entities.OfType<Insert>().Where(delegate(Insert i) { return Kx.Has(i, "LORLEFEN_VIEWBASE"); }).ToList();
            // Views are told apart by insertion point: the base at (60000, 0), the side view at X
            // = 61000 and the lower view at Y = -1000.
            Insert vBase = vs.FirstOrDefault(delegate(Insert i) { return Math.Abs(i.InsertPoint.X - 60000) < 1e-6 && Math.Abs(i.InsertPoint.Y) < 1e-6; });
            Insert vProj = vs.FirstOrDefault(delegate(Insert i) { return Math.Abs(i.InsertPoint.X - 61000) < 1e-6; });
            Insert vPerp = vs.FirstOrDefault(delegate(Insert i) { return Math.Abs(i.InsertPoint.Y + 1000) < 1e-6; });
            Func<Insert, double[]> BI = delegate(Insert i) { return i == null ? null : TableGen.BlockBounds(i.Block); };
            ok(vs.Count == 3 && vBase != null && vProj != null && vPerp != null, "VIEWBASE + 2 hình phụ: " + vs.Count + " hình — " + rb);
            double[] bb0 = BI(vBase), bp0 = BI(vProj), bq0 = BI(vPerp);
            // At 1:100 the 6220 front width becomes 62.2 and the 4220 depth becomes 42.2. The side
            // view must keep the base's Y, and the lower view its X.
            ok(bb0 != null && Math.Abs(bb0[2] - bb0[0] - 62.2) < 0.1
                && Math.Abs(vProj.InsertPoint.Y) < 1e-6 && bp0 != null && Math.Abs(bp0[2] - bp0[0] - 42.2) < 0.1
                && bq0 != null && Math.Abs(bq0[3] - bq0[1] - 42.2) < 0.1 && Math.Abs(vPerp.InsertPoint.X - 60000) < 1e-6,
                "1:100 — cơ sở rộng " + FX(bb0) + ", bên phải = nhìn từ trái (rộng 42,2, gióng ngang) " + FX(bp0) + ", dưới = nhìn từ trên (cao 42,2, gióng đứng) " + FX(bq0));
            // --- chi tiết A (1:50): vòng tròn bán kính 20 khoanh cửa, có nhãn ---
            string r4 = TU(new string[] { "VIEWDETAIL", "60000,0", "59969,-17", "10", "2", "A", "60000,3000" });
            Insert dIns = doc.Entities.OfType<Insert>().FirstOrDefault(delegate(Insert i) { return Kx.Has(i, "LORLEFEN_VIEWDETAIL"); });
            Circle ring = dIns == null ? null : dIns.Block.Entities.OfType<Circle>().FirstOrDefault();
            List<Line> dl = dIns == null ? new List<Line>() : dIns.Block.Entities.OfType<Line>().ToList();
            // Every line endpoint must lie within radius 20 of the block origin, with a 1e-6
            // tolerance, so the detail geometry is clipped to the ring.
            ok(dIns != null && ring != null && Math.Abs(ring.Radius - 20) < 1e-6 && dl.Count > 0
                && dl.All(delegate(Line l) { return Math.Sqrt(l.StartPoint.X * l.StartPoint.X + l.StartPoint.Y * l.StartPoint.Y) <= 20.000001 && Math.Sqrt(l.EndPoint.X * l.EndPoint.X + l.EndPoint.Y * l.EndPoint.Y) <= 20.000001; })
                && doc.Entities.OfType<TextEntity>().Any(delegate(TextEntity t) { return t.Value == "CHI TIẾT A (1:50)"; }),
                "VIEWDETAIL A 1:50: vòng R20, " + dl.Count + " nét cắt trong vòng, nhãn — " + r4);
            // --- tự cập nhật: đổi tường → hình chiếu + chi tiết dựng lại ---
            Func<int> blocks = delegate()
            {
                // Counts blocks whose names start with VIEW or DETAIL. Comparing this count before
                // and after regeneration shows that old blocks are replaced rather than piling up.
                return doc.BlockRecords.Count(delegate(BlockRecord b) { return b.Name.StartsWith("VIEW") || b.Name.StartsWith("DETAIL"); });
            };
            int nblocks = blocks();
            // The global auto-update flag is saved here and restored after the manual VIEWUPDATE
            // check.
            bool oldFlag = ScriptCmds.ViewAuto;
            ScriptCmds.ViewAuto = true;
            BlockRecord dBlock = dIns == null ? null : dIns.Block;
            string r6 = TU(new string[] { "TU", "D220", "V0", "M1", "6000,2000", "9000,2000", "" });
            double[] wb1 = BI(vBase);
            // The new wall reaches x = 9000, adding 3000, which is 30 drawing units at 1:100. The
            // threshold of 25 leaves margin. The detail insert must also point to a new block
            // object.
            ok(wb1 != null && wb1[2] - wb1[0] > bb0[2] - bb0[0] + 25 && dIns != null && !ReferenceEquals(dIns.Block, dBlock),
                "TỰ CẬP NHẬT: thêm tường ra +3000 → cơ sở rộng " + FX(bb0) + " → " + FX(wb1) + ", chi tiết " + (dIns != null ? dIns.Block.Name : "-") + " — " + (ed.AutoNote ?? r6));
            ok(blocks() == nblocks, "block hình cũ không dồn lại (" + nblocks + " → " + blocks() + ")");
            // Undo một bước = bỏ tường + hình chiếu tự tính cùng lần.
            ed.Undo();
            double[] ub = BI(vBase);
            ok(ub != null && Math.Abs(ub[2] - ub[0] - (bb0[2] - bb0[0])) < 0.01 && doc.BlockRecords.Contains(vBase.Block.Name),
                "hoàn tác một bước → tường + hình chiếu cũ cùng về");
            // Redo brings the wall back, so the later width comparisons still see the 9000 extent.
            ed.Redo();
            // VIEWUPDATEAUTO 0 → giữ nguyên; VIEWUPDATE bằng tay luôn dựng lại.
            TU(new string[] { "VIEWUPDATEAUTO", "0" });
            // The block name is captured so a rebuild can be detected as a name change.
            string name = vBase.Block.Name;
            TU(new string[] { "TU", "D220", "V0", "M1", "0,-2000", "6000,-2000", "" });
            ok(vBase.Block.Name == name && !ScriptCmds.ViewAuto, "VIEWUPDATEAUTO 0: thêm tường → hình chiếu giữ nguyên");
            string rr = TU(new string[] { "VIEWUPDATE" });
            double[] wb2 = BI(vBase);
            // The wall at y = -2000 lies inside the existing 0 to 9000 x-range. The rebuilt base
            // width should therefore match wb1 within 0.5.
            ok(vBase.Block.Name != name && wb2 != null && Math.Abs(wb2[2] - wb2[0] - (wb1[2] - wb1[0])) < 0.5
                && dIns.Block.Entities.OfType<Line>().Any(),
                "VIEWUPDATE bằng tay dựng lại hình chiếu + chi tiết — " + rr);
            ScriptCmds.ViewAuto = oldFlag;
            // --- IFC có định lượng cho tường vòng: IFC4 và IFC2X3 ---
            CadDocument qdoc = DalmerixCad.NewDocument();
            CadEditor qed = new CadEditor(qdoc, CadScene.From(qdoc, "qto")) { AfterStep = KtLinkAuto.Run };
            EditController qctl = new EditController();
            qctl.Attach(qed, new ViewXf { W = 1600, H = 1000, K = 0.02, Cx = 3000, Cy = 2000 });
            foreach (string t in new string[] { "TU", "D220", "V0", "M1", "0,0", "6000,0", "6000,4000", "0,4000", "C" })
                qctl.Submit(t);
            if (!qctl.IsIdle) { qctl.Escape(); qctl.Escape(); }
            foreach (bool four in new bool[] { true, false })
            {
                string ifcPath = System.IO.Path.Combine(dir, four ? "qto4.ifc" : "qto2x3.ifc");
                KtIfc.Report qr = KtIfc.Export(qdoc, ifcPath, null, four);
                string ifcText = System.IO.File.ReadAllText(ifcPath);
                // Counts wall base-quantity sets in the STEP text. \x27 is an apostrophe.
                int qsets = System.Text.RegularExpressions.Regex.Matches(ifcText, @"IFCELEMENTQUANTITY\(\x27[^\x27]*\x27,#\d+,\x27Qto_WallBaseQuantities\x27").Count;
                List<double> lens = System.Text.RegularExpressions.Regex.Matches(ifcText, @"IFCQUANTITYLENGTH\(\x27Length\x27,\$,\$,([0-9.E+-]+)").Cast<System.Text.RegularExpressions.Match>()
                    .Select(delegate(System.Text.RegularExpressions.Match mm) { return double.Parse(mm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); }).ToList();
                List<double> vols = System.Text.RegularExpressions.Regex.Matches(ifcText, @"IFCQUANTITYVOLUME\(\x27NetVolume\x27,\$,\$,([0-9.E+-]+)").Cast<System.Text.RegularExpressions.Match>()
                    .Select(delegate(System.Text.RegularExpressions.Match mm) { return double.Parse(mm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); }).ToList();
                Entity wallRing = qdoc.Entities.First(delegate(Entity e) { return KtModel.IsWall(e); });
                // The wall height is the largest z among the wall's vertex coordinates. P is read
                // as flat x,y,z triples, and the height is 0 when the wall has none.
                double wH = KtLive3D.Build(qdoc).Model.Items
                    .Where(delegate(Model3D.Item it) { return it.Owner == (object)wallRing && it.P != null; })
                    .SelectMany(delegate(Model3D.Item it) { return Enumerable.Range(0, it.P.Length / 3).Select(delegate(int k) { return it.P[3 * k + 2]; }); })
                    .DefaultIfEmpty(0).Max();
                // 4.4 is the ring's plan area in m²: a 20000 mm centreline length times 220 mm
                // thickness gives 4,400,000 mm². With wH in mm, the net volume is 4.4 × wH / 1000
                // m³, accepted within 2%.
                double ringA = 4.4;
                // 20000 is the ring perimeter, 2 × (6000 + 4000).
                bool lenOk = lens.Any(delegate(double v) { return Math.Abs(v - 20000) < 1; });
                bool volOk = vols.Any(delegate(double v) { return Math.Abs(v - ringA * wH / 1000.0) < 0.02 * ringA * wH / 1000.0; });
                IfcImport back = IfcImport.Read(ifcPath);
                // The exported file must also read back without error and yield at least one
                // product.
                ok(qsets >= 1 && lenOk && volOk && qr.Quantities > 0 && ifcText.Contains("IFCQUANTITYLENGTH('Width',$,$,220." + (four ? "" : "")) && back != null && back.Error == null && back.Products.Count > 0,
                    (four ? "IFC4" : "IFC2X3") + ": " + qsets + " bảng Qto_WallBaseQuantities, " + qr.Quantities + " số đo; tường vòng dài 20 000 " + (lenOk ? "có" : "THIẾU") + ", NetVolume ≈ "
                    + Math.Round(ringA * wH / 1000.0, 3) + " m³ " + (volOk ? "có" : "THIẾU (" + string.Join(" ", vols.Take(6)) + ")") + "; đọc lại: "
                    + (back == null ? "lỗi" : back.Products.Count + " cấu kiện" + (back.Error != null ? " — " + back.Error : "")));
            }
            // --- lưu rồi mở lại ---
            string dwg = System.IO.Path.Combine(dir, "acad3dtest.dwg");
            // The main document is saved and reopened. The three view inserts and SECTION1 must
            // both survive the round trip.
            DalmerixCad.Save(doc, dwg);
            CadDocument back2 = DalmerixCad.Open(dwg);
            ok(back2.Entities.OfType<Insert>().Count(delegate(Insert i) { return Kx.Has(i, "LORLEFEN_VIEWBASE"); }) == 3 && back2.BlockRecords.Contains("SECTION1"),
                "lưu → mở lại: 3 hình chiếu + khối mặt cắt");
        }
        catch (Exception ex) { ok(false, "ngoại lệ: " + ex); }
        finally { TorvoLia.UiMem.Set("wall_autojoin", oldIf ?? ""); }
        // The summary line is written even after an exception, because the recorder already
        // counted it.
        log.AppendLine("acad3dtest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // Written as UTF-8 with a byte-order mark so the Vietnamese report text displays
        // correctly.
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log.ToString());
        return bad == 0 ? 0 : 1;
    }

    // Ảnh PNG các đường thẳng của một khối; nét khuất tô màu khác.
    private static void LinesPng(BlockRecord blk, string path)
    {
        // Draws every Line of the block into an 800 × 800 image with a 20 px margin. A block with
        // no lines produces no file.
        List<Line> ls = blk.Entities.OfType<Line>().ToList();
        if (ls.Count == 0) return;
        double x0 = ls.Min(delegate(Line l) { return Math.Min(l.StartPoint.X, l.EndPoint.X); });
        double x1 = ls.Max(delegate(Line l) { return Math.Max(l.StartPoint.X, l.EndPoint.X); });
        double y0 = ls.Min(delegate(Line l) { return Math.Min(l.StartPoint.Y, l.EndPoint.Y); });
        double y1 = ls.Max(delegate(Line l) { return Math.Max(l.StartPoint.Y, l.EndPoint.Y); });
        // A single scale for both axes keeps the aspect ratio. The larger extent fills 760 px; for
        // example, a 6220 extent gives about 0.122 px per unit.
        double K = 760.0 / Math.Max(x1 - x0, y1 - y0);
        using (SKBitmap bmp = new SKBitmap(800, 800))
        using (SKCanvas cv = new SKCanvas(bmp))
        using (SKPaint pt = new SKPaint { IsAntialias = true, StrokeWidth = 1.5f })
        {
            cv.Clear(SKColors.White);
            foreach (Line l in ls)
            {
                pt.Color = l.Layer != null && l.Layer.Name == "LORLEFEN-NETKHUAT" ? new SKColor(200, 120, 120) : SKColors.Black;
                // Y is mirrored with 780 minus the offset because image rows grow downward while
                // drawing Y grows upward.
                cv.DrawLine((float)(20 + (l.StartPoint.X - x0) * K), (float)(780 - (l.StartPoint.Y - y0) * K),
                    (float)(20 + (l.EndPoint.X - x0) * K), (float)(780 - (l.EndPoint.Y - y0) * K), pt);
            }
            // The image is encoded once, after all lines are drawn.
            using (System.IO.FileStream f = System.IO.File.Create(path)) bmp.Encode(f, SKEncodedImageFormat.Png, 90);
        }
    }
}
