/*
 * Runs a scripted self-test of a batch of editor commands, first against a fresh in-memory drawing
 * and then against a sample drawing file. Each check appends a pass or fail line to a log and
 * counts failures; the log goes to report.txt in the given directory and to the console. One
 * CadEditor and EditController pair carries state through the steps in order, so entities made
 * early (the layer A line, the text, the second line) are reused by later steps and reordering
 * breaks those checks. DALMERIX_OUTDIR points at dir for the run and is restored afterwards.
 */
namespace Dalmerix.Studio;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

/// <summary>
/// acad8test:
///  1. tên lệnh mới được nhận;
///  2. GRIDDISPLAY [khoảng] bật lưới kèm khoảng lưới; LUOIVE OFF tắt lưới;
///     ORTHO ON / OFF;
///  3. BMPOUT ghi khung vẽ thành BMP 24 bit;
///  4. DWGCOMPARE so bản vẽ hiện tại với bản đã lưu, đánh khung phần thêm / bớt / đổi,
///     chọn phần thêm + đổi; hoàn tác bỏ khung;
///  5. MOCORO dời rồi chép thực thể chọn;
///  6. CREATESIMILAR làm đường giữ lớp và màu, bản chèn giữ góc và tỉ lệ;
///  7. THINLINES / TL đảo hiện bề dày nét;
///  8. TAGALL dán nhãn mọi cửa.
/// </summary>
internal static class Acad8Test
{
    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise. Failures are recorded rather than thrown,
    /// so one failing step does not stop the checks after it, except for an exception, which ends
    /// the run.
    /// </summary>
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        // Every check goes through this: it prefixes ĐẠT or SAI and increments bad on failure.
        Action<bool, string> check = (ok, msg) =>
        {
            log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg);
            if (!ok) bad++;
        };

        // Keeps the previous value so the finally block can put it back; if it was unset, passing
        // null there removes the variable again.
        string? prev = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
        try
        {
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);

            // ---------- môi trường: bàn vẽ, máy ra lệnh ----------
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "acad8")) { AfterStep = KtLinkAuto.Run };
            var ctl = new EditController();
            // The BMPOUT check below expects a 3200 × 2000 image, twice this view's W and H.
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.1, Cx = 2500, Cy = 1500 });
            // Captures the message before escaping, then escapes up to twice so the controller is
            // idle before the next step starts.
            Func<string[], string> run = toks =>
            {
                foreach (var t in toks) ctl.Submit(t);
                var msg = ctl.Message ?? "";
                if (!ctl.IsIdle)
                {
                    ctl.Escape();
                    if (!ctl.IsIdle) ctl.Escape();
                }
                return msg;
            };
            // Unlike run, this leaves the controller inside a command, for commands fed over
            // several calls.
            Func<string[], string> raw = toks =>
            {
                foreach (var t in toks) ctl.Submit(t);
                return ctl.Message ?? "";
            };

            // ------------------------------------------------------------------ 1. tên lệnh
            string[] mới = { "GRIDDISPLAY", "LUOIVE", "ORTHO", "ATTACH", "BMPOUT",
                "MOCORO", "DWGCOMPARE", "COMPARE", "CREATESIMILAR", "ADDSELECTED",
                "TAGALL", "THINLINES", "TL" };
            // Each new name must resolve through either alias table; two names must also map to
            // exact UI targets.
            check(mới.All(n => EditController.Alias(n) != null || ScriptCmds.Alias(n) != null)
                    && EditController.Alias("QUICKPROPERTIES") == "UI:PANELPROPS"
                    && EditController.Alias("RECOVERALL") == "UI:RECOVER_UI",
                "tên lệnh mới nhận: " + string.Join(" ", mới) + " + QUICKPROPERTIES / RECOVERALL");

            // ------------------------------------------------------------------ 2. lưới có khoảng
            run(new[] { "GRIDDISPLAY", "500" });
            bool g1 = ctl.GridOn && Math.Abs(ctl.GridUnit - 500) < 1e-9;
            run(new[] { "LUOIVE", "OFF" });
            bool g2 = !ctl.GridOn;
            run(new[] { "ORTHO", "ON" });
            bool o1 = ctl.OrthoOn;
            run(new[] { "ORTHO", "OFF" });
            bool o2 = !ctl.OrthoOn;
            // Also requires that GRID and LUOI do not resolve to GRIDDISPLAY.
            check(g1 && g2 && o1 && o2 && ScriptCmds.Alias("GRID") != "GRIDDISPLAY"
                    && ScriptCmds.Alias("LUOI") != "GRIDDISPLAY",
                "GRIDDISPLAY 500 → lưới bật khoảng 500; LUOIVE OFF; ORTHO ON / OFF; "
                + $"GRID / LUOI không bị lệnh mới chiếm ({(ScriptCmds.Alias("GRID") != "GRIDDISPLAY" && ScriptCmds.Alias("LUOI") != "GRIDDISPLAY" ? "đúng — LUOI → " + ScriptCmds.Alias("LUOI") : "SAI")})");

            // ------------------------------------------------------------------ 3. BMPOUT
            var lay = new Layer("A") { Color = new Color(1) };
            doc.Layers.Add(lay);
            // Layer A and colour 3 are what the CREATESIMILAR check expects to see copied; its
            // pick point 500,0 is this line's midpoint.
            var cu1 = new Line(new XYZ(0, 0, 0), new XYZ(1000, 0, 0)) { Layer = lay, Color = new Color(3) };
            var txt = new TextEntity { Value = "XOA", Height = 200, InsertPoint = new XYZ(0, 3000, 0) };
            var cu2 = new Line(new XYZ(0, 1000, 0), new XYZ(1000, 1000, 0));
            ed.AddEntities(new List<Entity> { cu1, txt, cu2 }, "dựng");
            string rb = run(new[] { "BMPOUT", Path.Combine(dir, "khung.bmp") });
            var bmp = new FileInfo(Path.Combine(dir, "khung.bmp"));
            // Width and height are the 32-bit fields at offsets 18 and 22 of the BMP header; a
            // missing or short file gives 0 for both.
            byte[] head = bmp.Exists ? File.ReadAllBytes(bmp.FullName).Take(30).ToArray() : new byte[0];
            int bw = head.Length >= 26 ? BitConverter.ToInt32(head, 18) : 0;
            int bh = head.Length >= 26 ? BitConverter.ToInt32(head, 22) : 0;
            // Rows are padded to 4 bytes after the 54-byte header: 3200 × 3 = 9600 is already a
            // multiple of 4, so the file must be 54 + 9600 × 2000 = 19,200,054 bytes.
            check(bmp.Exists && head[0] == (byte)'B' && head[1] == (byte)'M'
                    && bw == 3200 && bh == 2000
                    && bmp.Length == 54 + (((bw * 3 + 3) & ~3) * bh),
                $"BMPOUT: tệp BMP 24 bit {bw} × {bh}, {bmp.Length} byte — {rb}");

            // -------------------------------------------- 4. DWGCOMPARE: lưu bản gốc rồi dời / thêm / xóa
            string orig = Path.Combine(dir, "goc.dwg");
            // The saved file is the baseline DWGCOMPARE diffs against, so it must be written
            // before the edits below.
            DalmerixCad.Save(doc, orig);
            // Begin and End bracket the move as one undoable step; finally keeps End paired with
            // Begin even if Move throws.
            ed.Begin("sửa");
            try
            {
                ed.Move(new List<Entity> { cu2 }, 0, 500);
            }
            finally
            {
                ed.End();
            }
            // Against the baseline there is now one changed entity (cu2 moved), one added (cu3)
            // and one removed (txt), matching the expected counts of 1 each.
            var cu3 = new Circle { Center = new XYZ(3000, 3000, 0), Radius = 300 };
            ed.AddEntities(new List<Entity> { cu3 }, "thêm tròn");
            ed.Begin("xóa chữ");
            try
            {
                ed.Delete(new List<Entity> { txt });
            }
            finally
            {
                ed.End();
            }
            // Counted before the compare so the undo check can prove every marker frame was
            // removed.
            int đếmKhungGốc = doc.Entities.Count();
            string sosanh = run(new[] { "DWGCOMPARE", orig, "KHUNG" });
            // Marker frames are found by layer name; three are expected, with colour indices 1, 2
            // and 3, one per kind of difference.
            var khung = doc.Entities.Where(e => e.Layer?.Name == "LORLEFEN-SOSANH").ToList();
            check(sosanh.Contains("thêm 1") && sosanh.Contains("bớt 1") && sosanh.Contains("đổi 1")
                    && khung.Count == 3
                    && khung.Select(m => m.Color.Index).OrderBy(x => x).SequenceEqual(new short[] { 1, 2, 3 }),
                $"DWGCOMPARE: dời một đường / thêm tròn / xóa chữ → {sosanh}; {khung.Count} khung (đỏ / vàng / xanh)");
            check(ed.Selection.Contains(cu3) && ed.Selection.Contains(cu2),
                "DWGCOMPARE chọn phần thêm + đổi");
            // A single Undo is expected to remove all three frames.
            ed.Undo();
            check(doc.Entities.Count() == đếmKhungGốc && !doc.Entities.Any(e => e.Layer?.Name == "LORLEFEN-SOSANH"),
                "hoàn tác: bỏ khung đánh dấu");

            // ------------------------------------------------------------------ 5. MOCORO
            ed.Selection.Clear();
            var packed = new Line(new XYZ(0, 6000, 0), new XYZ(500, 6000, 0));
            ed.AddEntities(new List<Entity> { packed }, "mocoro");
            ed.Selection.Clear();
            ed.Selection.Add(packed);
            int trước = doc.Entities.OfType<Line>().Count();
            // After these tokens, the original line is expected to start at x = 1000 and exactly
            // one new line to exist at x = 3000; the empty token ends the command.
            string moc = run(new[] { "MOCORO", "0,6000", "1000,6000", "C", "3000,6000", "" });
            // Lines on y = 6000 sorted by x; only the search for the copy at x = 3000 uses this
            // list.
            var néo = doc.Entities.OfType<Line>().Where(l => Math.Abs(l.StartPoint.Y - 6000) < 1e-9).OrderBy(l => l.StartPoint.X).ToList();
            check(Math.Abs(packed.StartPoint.X - 1000) < 1e-9
                    && doc.Entities.OfType<Line>().Count() == trước + 1
                    && néo.Any(l => Math.Abs(l.StartPoint.X - 3000) < 1e-9),
                $"MOCORO: dời tới x = 1000, chép thêm bản ở x = 3000 — {moc}");
            ed.Selection.Clear();

            // ------------------------------------------- 6. CREATESIMILAR giữ lớp, màu
            string cs = raw(new[] { "CREATESIMILAR", "500,0" });
            raw(new[] { "0,9000", "800,9000", "" });
            if (!ctl.IsIdle) ctl.Escape();
            var tươi = doc.Entities.OfType<Line>().FirstOrDefault(l => Math.Abs(l.StartPoint.Y - 9000) < 1e-9);
            // The new line must carry the source's layer and colour, and the current layer must
            // have switched to A.
            check(tươi != null && tươi.Layer?.Name == "A" && tươi.Color.Index == 3
                    && doc.Header.CurrentLayerName == "A",
                "CREATESIMILAR đường lớp A màu 3 → LINE mới lớp "
                + $"{tươi?.Layer?.Name} màu {tươi?.Color.Index} — {cs}");

            // ------------------------------------ 6b. CREATESIMILAR: bản chèn giữ góc xoay + tỉ lệ
            var blk = new BlockRecord("BT");
            blk.Entities.Add(new Circle { Center = new XYZ(0, 0, 0), Radius = 100 });
            doc.BlockRecords.Add(blk);
            var ins = new Insert(doc.BlockRecords["BT"])
            {
                InsertPoint = new XYZ(5000, 0, 0), Rotation = 0.5, XScale = 2, YScale = 2
            };
            ed.AddEntities(new List<Entity> { ins }, "chèn");
            // The block circle of radius 100, scaled by 2 about 5000,0, passes through 5200,0, so
            // that pick hits the insert; 7000,1000 is the new insertion point.
            string chèn = run(new[] { "CREATESIMILAR", "5200,0", "7000,1000", "" });
            // Matched on x alone, since no other insert sits at x = 7000.
            var bảnMới = doc.Entities.OfType<Insert>().FirstOrDefault(i => Math.Abs(i.InsertPoint.X - 7000) < 1e-6);
            check(bảnMới != null && bảnMới.Block?.Name == "BT"
                    && Math.Abs(bảnMới.Rotation - 0.5) < 1e-9 && Math.Abs(bảnMới.XScale - 2) < 1e-9,
                $"CREATESIMILAR bản chèn → bản giống (BT, góc 0,5, tỉ lệ 2) tại 7000,1000 — {chèn}");

            // -------------------------------------------- 7. THINLINES / TL đảo hiện bề dày
            bool nét0 = SceneRenderer.ShowLineWeights;
            run(new[] { "TL" });
            bool nét1 = SceneRenderer.ShowLineWeights;
            run(new[] { "THINLINES" });
            bool nét2 = SceneRenderer.ShowLineWeights;
            check(nét1 != nét0 && nét2 == nét0,
                $"THINLINES / TL đảo hiện bề dày nét {nét0} → {nét1} → {nét2}");

            // -------------------------------------------- 8. TAGALL dán nhãn mọi cửa ở một lượt
            // dùng tệp kiểm tests/keotuong_user.dwg: đếm nhãn cửa đang hiện, TAGALL trên toàn
            // trang, đếm lại, rồi hoàn tác.
            string kt = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "tests", "keotuong_user.dwg");
            if (!File.Exists(kt)) kt = Path.Combine(Directory.GetCurrentDirectory(), "tests", "keotuong_user.dwg");
            if (!File.Exists(kt)) kt = Path.Combine(Directory.GetCurrentDirectory(), "Dalmerix", "tests", "keotuong_user.dwg");
            if (File.Exists(kt))
            {
                var d2 = DalmerixCad.Open(kt);
                var ed2 = new CadEditor(d2, CadScene.From(d2, "kt")) { AfterStep = KtLinkAuto.Run };
                var ctl2 = new EditController();
                ctl2.Attach(ed2, new ViewXf { W = 1600, H = 1000, K = 0.01, Cx = 0, Cy = 0 });
                // These tokens run before the baseline label count, and the controller is escaped
                // if still busy.
                foreach (var tok in new[] { "NCUA", "A", "T" }) ctl2.Submit(tok);
                if (!ctl2.IsIdle) ctl2.Escape();
                // A visible door label is a text entity with the KT_DOOR_LABEL key that is not
                // invisible.
                Func<int> visLabel = () => d2.Entities.OfType<TextEntity>()
                    .Count(t => Kx.Has(t, "KT_DOOR_LABEL") && !t.IsInvisible);
                int dele = visLabel();
                // Doors are inserts tagged KT_OPENING or KT_DOOR; the check needs at least one.
                int soCữa = d2.Entities.Count(e => e is Insert && (Kx.Has(e, "KT_OPENING") || Kx.Has(e, "KT_DOOR")));
                foreach (var tok in new[] { "TAGALL", "TATCA" }) ctl2.Submit(tok);
                string tgMsg = ctl2.Message ?? "";
                if (!ctl2.IsIdle) ctl2.Escape();
                int lúcCó = visLabel();
                // Passes only if visible labels rise above the baseline and number at least one
                // per door.
                check(soCữa > 0 && lúcCó >= soCữa && lúcCó > dele,
                    $"TAGALL (keotuong_user, {soCữa} cửa): nhãn hiện {dele} → {lúcCó} — {tgMsg}");
                // One undo must bring the visible label count back to its baseline.
                ed2.Undo();
                check(visLabel() == dele, "hoàn tác TAGALL");
            }
            else check(false, "không thấy tests/keotuong_user.dwg cho TAGALL");
        }
        catch (Exception ex)
        {
            // The full exception text is logged as a failure; no checks after the throwing step
            // run.
            check(false, "ngoại lệ: " + ex);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", prev);
        }
        log.AppendLine("acad8test: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // UTF8Encoding(true) writes a byte order mark ahead of the Vietnamese text.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        // Exit code: 0 when no check failed, 1 otherwise.
        return bad == 0 ? 0 : 1;
    }
}
