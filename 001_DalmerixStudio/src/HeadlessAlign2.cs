/*
 * Runs a scripted self-check of pinning (GHIM / BOGHIM), equal-spacing chains (CACHDEU) and
 * elevation alignment (CANCAO), logging one "ĐẠT" or "SAI" line per assertion and returning 0 only
 * when no assertion failed. Part A builds three throwaway documents, each with its own CadEditor,
 * EditController and ViewXf. It drives them with typed command tokens, simulated clicks and direct
 * editor steps, then compares coordinates, pin counts, undo counts and rejection counts. Part B
 * runs only when the drawing path exists: it exercises shared grid lines across levels, the timing
 * of the pin set, and window and wall elevations, then saves a copy. The UiMem wall settings are
 * captured first and written back in finally, whatever happens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CSMath;
using SkiaSharp;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>Kiểm ghim (GHIM / BOGHIM), chuỗi cách đều (CACHDEU) và cao độ (CANCAO) trên bản vẽ dựng thử
    /// và, nếu có, trên bản vẽ thật (lưới chung + mọi tầng).</summary>
    internal static class HeadlessAlign2
    {
        /// <summary>
        /// Formats with at most two decimals in the invariant culture, so 1500 gives "1500" and
        /// 1234.567 gives "1234.57", and typed coordinates always use '.' whatever the machine
        /// locale.
        /// </summary>
        private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds a closed square of side s centred on (cx, cy) on layer KT-COT; with s = 400 and
        /// centre (1000, 1200) the corners run (800,1000), (1200,1000), (1200,1400), (800,1400).
        /// Only the layer is ensured in doc; the caller adds the polyline through an editor step.
        /// </summary>
        private static LwPolyline Col(CadDocument doc, double cx, double cy, double s = 400)
        {
            var c = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-COT") };
            foreach (var (vx, vy) in new[] { (cx - s / 2, cy - s / 2), (cx + s / 2, cy - s / 2), (cx + s / 2, cy + s / 2), (cx - s / 2, cy + s / 2) })
                c.Vertices.Add(new LwPolyline.Vertex(new XY(vx, vy)));
            return c;
        }

        /// <summary>
        /// The mean of the four corner X values equals the square's centre X, which the spacing
        /// checks use as the column position.
        /// </summary>
        private static double Cx(LwPolyline c) => c.Vertices.Average(v => v.Location.X);

        /// <summary>
        /// dir receives eq_nhan.png, eq.dwg and align2_that.dwg; dwg may be null, empty or missing,
        /// and then Part B is skipped. The early return when no wall is built still runs finally,
        /// but it skips the summary line.
        /// </summary>
        public static int Run(string dir, string dwg, StringBuilder log)
        {
            Directory.CreateDirectory(dir);
            int bad = 0;
            // A local function, so every failed assertion increments the captured counter bad,
            // including the one raised from the catch block.
            void Check(bool ok, string s)
            {
                log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + s);
                if (!ok) bad++;
            }
            var autoKeep = UiMem.Get("wall_autojoin");
            var typeKeep = UiMem.Get("wall_type");
            try
            {
                var doc = DalmerixCad.NewDocument();
                // AfterStep is KtLinkAuto.Run, so linked updates run after each editor step; the
                // spacing and pin checks below depend on those updates happening within the same
                // step.
                var ed = new CadEditor(doc, CadScene.From(doc, "pin")) { AfterStep = KtLinkAuto.Run };
                var ctl = new EditController();
                var view = new ViewXf { W = 1600, H = 1000 };
                view.Fit(-3000, -2000, 9000, 9000);
                ctl.Attach(ed, view);

                // Submits the tokens in order and takes the message before cleanup. It then
                // escapes up to twice, so a command left waiting at a prompt cannot absorb the
                // tokens of the next call.
                Func<string[], string> cmd = toks =>
                {
                    foreach (var t in toks) ctl.Submit(t);
                    var m = ctl.Message ?? "";
                    if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                    return m;
                };
                // Renders into an off-screen bitmap of the view's own size, 1600×1000, and reads
                // the pin boxes only after that fresh draw, so they match the current selection.
                Func<List<SKRect>> pins = () =>
                {
                    using var bmp = new SKBitmap(1600, 1000, false);
                    using (var cv = new SKCanvas(bmp)) { cv.Clear(); ctl.Draw(cv, view); }
                    return ctl.PinBoxesForTest();
                };

                KtWallTypes.AutoJoinOn = false;
                // A vertical line from (0,0) to (0,3000) is added in its own step; it is the first
                // pinned object.
                var line = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 3000, 0) };
                ed.Begin("dựng thử"); try { ed.AddEntities(new List<Entity> { line }, "đường"); } finally { ed.End(); }
                // Wall command TU with option K4, picked from (3000,0) to (3000,4000); the empty
                // token ends the command.
                ctl.Submit("TU");
                ctl.Submit("K4");
                ctl.PointForTest(3000, 0);
                ctl.PointForTest(3000, 4000);
                ctl.Submit("");
                var wall = doc.Entities.FirstOrDefault(KtModel.IsWall);
                if (wall == null) { Check(false, "không dựng được tường TU"); return 1; }
                // The first pick (0,1500) lies on the line. The second (2875,2000) is 125 left of
                // the wall axis at x = 3000. Two pins are expected.
                string r = cmd(new[] { "GHIM", "0,1500", "2875,2000", "" });
                Check(KtPin.Load(doc).Count == 2, "GHIM đường + tường: " + KtPin.Load(doc).Count + " ghim ("
                    + string.Join(", ", KtPin.Load(doc).Select(rr => KtPin.Describe(doc, rr))) + ") — " + r);
                // Snapshots taken so the rejected move can be shown to raise Rejected by one,
                // leave UndoCount unchanged and keep the line's start at x = 0.
                int rej = ed.Rejected, un = ed.UndoCount;
                ed.Begin("Dời đường"); try { ed.Move(new List<Entity> { line }, 500, 0); } finally { ed.End(); }
                Check(ed.Rejected == rej + 1 && Math.Abs(line.StartPoint.X) < 1e-9 && ed.UndoCount == un
                      && (ed.AutoNote ?? "").Contains("GHIM"), "dời đường đã ghim → trả lại cả bước (x = "
                      + F(line.StartPoint.X) + ", không thêm bước hoàn tác) — " + ed.AutoNote);
                // Cleared so the delete check below sees only the note produced by the delete.
                ed.AutoNote = null;
                ed.Begin("Xóa đường"); try { ed.Delete(new List<Entity> { line }); } finally { ed.End(); }
                // A rejected delete leaves the line attached to its document; Rejected is now two
                // above the snapshot.
                Check(line.Document != null && ed.Rejected == rej + 2 && (ed.AutoNote ?? "").Contains("xóa"),
                      "xóa đường đã ghim → trả lại (đường còn trong bản vẽ) — " + ed.AutoNote);
                var newLayer = KtWalls.EnsureLayer(doc, "THU-GHIM");
                // A layer change does not move geometry, so it is accepted and Rejected stays at
                // rej + 2; the following Undo reverts it.
                ed.EditProps(new[] { line }, e => e.Layer = newLayer, "Đổi lớp");
                Check(line.Layer == newLayer && ed.Rejected == rej + 2, "đổi lớp đường đã ghim → được (không đổi vị trí)");
                ed.Undo();
                // The wall's pin signature is compared before and after a command-line move of
                // 700, so any change to the wall fails the check.
                var wallSig = KtPin.Sig(doc, wall);
                ed.Selection.Clear();
                ed.Selection.Add(wall);
                cmd(new[] { "M", "0,0", "700,0" });
                var wallSig2 = KtPin.Sig(doc, wall);
                Check(wallSig.Length > 0 && wallSig.SequenceEqual(wallSig2) && (ctl.Message ?? "").Contains("GHIM"),
                      "MOVE tường đã ghim qua lệnh → tường đứng yên, dòng lệnh báo: " + ctl.Message);

                ed.Selection.Clear();
                ed.Selection.Add(line);
                // A pinned selection is expected to show no grips and exactly one pin marker.
                int grips = ctl.GripListForTest.Count;
                var pins0 = pins();
                Check(grips == 0 && pins0.Count == 1, "chọn đường đã ghim: " + grips + " nắm (0), " + pins0.Count + " dấu ghim");
                // Clicks the centre of the single pin box, which should unpin the line (one pin
                // left) and bring its grips back; Undo then restores both pins.
                if (pins0.Count == 1) ctl.OnLeftDown((pins0[0].Left + pins0[0].Right) / 2, (pins0[0].Top + pins0[0].Bottom) / 2, false);
                bool unpinned = KtPin.Load(doc).Count == 1;
                int gripsAfterOff = ctl.GripListForTest.Count;
                ed.Undo();
                bool repinned = KtPin.Load(doc).Count == 2;
                Check(unpinned && gripsAfterOff > 0 && repinned,
                      "bấm dấu ghim → bỏ ghim (nắm hiện lại: " + gripsAfterOff + "); hoàn tác → ghim lại (" + ctl.Message + ")");

                // BẢNG THUỘC TÍNH: ô "Ghim" sửa được qua đúng cùng cổng (một bước, hoàn tác được, nhiều vật).
                Func<IList<Entity>, PropRow> gimOf = s => PropModel.Build(ed, s).FirstOrDefault(r => r.Group == "Chung" && r.Name == "Ghim");
                // Returns the "Ghim" row of group "Chung" for the given selection, or null when
                // the row is missing.
                var gSel = gimOf(new[] { line });
                int u0 = ed.UndoCount;
                // Set returns null on success; the text "không có dòng" stands in when the row is
                // missing, so the log shows why.
                string errOff = gSel != null ? gSel.Set("Không") : "không có dòng";
                bool offOk = KtPin.Load(doc).Count == 1 && ed.UndoCount == u0 + 1;
                // With the line now unpinned and the wall pinned, the mixed row reads "*khác
                // nhau*". Setting "Có" pins both, and gMulti2 is rebuilt afterwards to read the
                // new value.
                var gMulti = gimOf(new Entity[] { line, wall });
                string errOn = gMulti != null ? gMulti.Set("Có") : "không có dòng";
                bool onOk = KtPin.Load(doc).Count == 2;
                var gMulti2 = gimOf(new Entity[] { line, wall });
                // The two undos revert "Có" and then "Không", which should leave exactly the
                // original two pins.
                ed.Undo(); ed.Undo();
                bool restored = KtPin.Load(doc).Count == 2;
                Check(gSel != null && gSel.Value == "Có" && errOff == null && offOk
                      && gMulti != null && gMulti.Value == "*khác nhau*" && errOn == null && onOk
                      && gMulti2 != null && gMulti2.Value == "Có" && restored,
                      "bảng Thuộc tính ô Ghim: " + (gSel == null ? "—" : gSel.Value) + " → Không (bỏ ghim, một bước), đường + tường: "
                      + (gMulti == null ? "—" : gMulti.Value) + " → Có (" + (gMulti2 == null ? "—" : gMulti2.Value)
                      + "), hoàn tác hai bước → ghim như cũ " + errOff + errOn);

                // BOGHIM: liệt kê các ghim, bỏ ghim đường → dời đường được, tường vẫn ghim.
                cmd(new[] { "BOGHIM", "?" });
                // LastReport holds the listing printed by "BOGHIM ?", which should mention the
                // wall.
                var glist = ctl.LastReport ?? "";
                // "BOGHIM C" with the pick at (0,1500) unpins only the line, so the later move of
                // 500 should put its start at x = 500 and leave one pin.
                var grOk = cmd(new[] { "BOGHIM", "C", "0,1500", "" });
                ed.Begin("Dời đường"); try { ed.Move(new List<Entity> { line }, 500, 0); } finally { ed.End(); }
                Check(glist.Contains("tường") && KtPin.Load(doc).Count == 1 && Math.Abs(line.StartPoint.X - 500) < 1e-9,
                      "BOGHIM ? (" + glist.Replace("\n", " | ") + "); BOGHIM C → dời được (x = " + F(line.StartPoint.X) + ") — " + grOk);

                // ===== CACHDEU / EQ: chuỗi cách đều =====
                var doq = DalmerixCad.NewDocument();
                // A second, independent document is used, so the pins from the first one cannot
                // affect the spacing checks.
                var eq = new CadEditor(doq, CadScene.From(doq, "eq")) { AfterStep = KtLinkAuto.Run };
                var ctq = new EditController();
                var viewq = new ViewXf { W = 1600, H = 1000 };
                viewq.Fit(-1000, -1000, 9000, 4000);
                ctq.Attach(eq, viewq);
                Func<string[], string> cq = toks =>
                {
                    foreach (var t in toks) ctq.Submit(t);
                    var m = ctq.Message ?? "";
                    if (!ctq.IsIdle) { ctq.Escape(); if (!ctq.IsIdle) ctq.Escape(); }
                    return m;
                };
                // Anchor lines at x = 0 and x = 6000, and columns centred at x = 1000, 2600 and
                // 5000 (y = 1200), are all added in one step.
                var mq1 = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 3000, 0) };
                var mqz = new Line { StartPoint = new XYZ(6000, 0, 0), EndPoint = new XYZ(6000, 3000, 0) };
                var cols = new[] { Col(doq, 1000, 1200), Col(doq, 2600, 1200), Col(doq, 5000, 1200) };
                eq.Begin("dựng"); try { eq.AddEntities(new List<Entity> { mq1, mqz, cols[0], cols[1], cols[2] }, "thử"); } finally { eq.End(); }

                // Chia đều: mép trái = đường mốc đầu, mép phải = đường mốc cuối; tâm 3 cột định vào 1/4-1/2-3/4.
                string rep = cq(new[] { "CACHDEU", "M", "0,500", "1000,1005", "2600,1005", "5000,1005", "6000,500", "" });
                Func<string> cxList = () => string.Join(" / ", cols.Select(c => F(Cx(c))));
                // Pairs each column with its wanted centre and passes when the largest deviation
                // is under 0.05.
                Func<double[], bool> cxIs = want => cols.Zip(want, (c, w) => Math.Abs(Cx(c) - w)).Max() < 0.05;
                Check(KtAlign.LoadEq(doq).Count == 1 && cxIs(new[] { 1500.0, 3000, 4500 }),
                      "CACHDEU M (đường – tâm 3 cột – đường): tâm cột " + cxList() + " (1500 / 3000 / 4500) — " + rep);

                // Dời MỐC CUỐI: mọi khoảng giãn cùng lúc, một bước.
                int uB = eq.UndoCount;
                eq.Begin("Dời mốc"); try { eq.Move(new List<Entity> { mqz }, 2000, 0); } finally { eq.End(); }
                Check(cxIs(new[] { 2000.0, 4000, 6000 }) && eq.UndoCount == uB + 1,
                      "dời mốc cuối +2000 → chia lại cùng bước: " + cxList() + " — " + eq.AutoNote);

                // Dời RIÊNG một cột trong chuỗi → về chỗ cách đều.
                eq.Begin("Dời cột"); try { eq.Move(new List<Entity> { cols[1] }, 300, 0); } finally { eq.End(); }
                Check(cxIs(new[] { 2000.0, 4000, 6000 }), "dời riêng cột giữa → về chỗ cách đều: " + cxList());

                // The two undos revert the column move and the anchor move; the anchor returns to
                // 6000 and the centres to 1500 / 3000 / 4500.
                eq.Undo(); eq.Undo();
                Check(cxIs(new[] { 1500.0, 3000, 4500 }) && Math.Abs(mqz.StartPoint.X - 6000) < 1e-9,
                      "hoàn tác hai bước → mốc + cột về: " + cxList());

                // Ảnh: chọn cột 2 → nhãn cách đều hiện; bấm nhãn → bỏ khóa; hoàn tác → trở lại.
                eq.Selection.Clear();
                eq.Selection.Add(cols[1]);
                // Draws the controller with column 2 selected and saves the frame as a PNG, so the
                // equal-spacing label can be inspected.
                using (var bmp = new SKBitmap(1600, 1000, false))
                {
                    using (var cv = new SKCanvas(bmp)) { cv.Clear(); ctq.Draw(cv, viewq); }
                    using (var img = SKImage.FromBitmap(bmp))
                    using (var png = img.Encode(SKEncodedImageFormat.Png, 90))
                    using (var fs = File.Create(Path.Combine(dir, "eq_nhan.png")))
                        png.SaveTo(fs);
                }
                // Exactly one EQ label is expected. Clicking its centre should remove the chain,
                // and Undo should restore it.
                var boxes = ctq.EqBoxesForTest();
                if (boxes.Count == 1) ctq.OnLeftDown((boxes[0].Left + boxes[0].Right) / 2, (boxes[0].Top + boxes[0].Bottom) / 2, false);
                bool offEq = KtAlign.LoadEq(doq).Count == 0;
                eq.Undo();
                bool backEq = KtAlign.LoadEq(doq).Count == 1;
                eq.Selection.Clear();
                Check(boxes.Count == 1 && offEq && backEq, "chọn cột → nhãn EQ (ảnh eq_nhan.png); bấm nhãn → bỏ chuỗi; hoàn tác → trở lại (" + ctq.Message + ")");

                // Ghi / đọc lại DWG; liệt kê + bỏ cả chuỗi bằng lệnh
                cq(new[] { "MOKHOA", "?" });
                string rep2 = ctq.LastReport ?? "";
                string p2 = Path.Combine(dir, "eq.dwg");
                DalmerixCad.Save(doq, p2);
                var doq2 = DalmerixCad.Open(p2);
                var reread = KtAlign.LoadEq(doq2);
                Check(rep2.Contains("CÁCH ĐỀU") && reread.Count == 1 && KtAlign.EqFaces(doq2, KtModel.Build(doq2), reread[0]) != null,
                      "MOKHOA ? liệt kê (" + rep2.Replace("\n", " | ") + "); ghi / đọc DWG giữ chuỗi");

                // GHIM + chuỗi: cột đầu chuỗi đang ghim → dời mốc bị chặn cả bước
                KtPin.Pin(eq, new[] { cols[0] }, null);
                int rej2 = eq.Rejected;
                eq.Begin("Dời mốc"); try { eq.Move(new List<Entity> { mqz }, 1000, 0); } finally { eq.End(); }
                Check(eq.Rejected == rej2 + 1 && Math.Abs(mqz.StartPoint.X - 6000) < 1e-9 && cxIs(new[] { 1500.0, 3000, 4500 }),
                      "cột đầu chuỗi đang ghim → dời mốc bị trả lại cả bước — " + eq.AutoNote);
                KtPin.Unpin(eq, null);

                // "MOKHOA T" should remove the chain, leaving zero chains.
                string rep3 = cq(new[] { "MOKHOA", "T" });
                Check(KtAlign.LoadEq(doq).Count == 0, "MOKHOA T bỏ cả chuỗi cách đều — " + rep3);

                // ===== CACHDEU K: theo chuỗi kích thước nối tiếp (3 cột, 5 mốc) =====
                var doc2 = DalmerixCad.NewDocument();
                var ed2 = new CadEditor(doc2, CadScene.From(doc2, "eq2")) { AfterStep = KtLinkAuto.Run };
                var ctq2 = new EditController();
                var view2 = new ViewXf { W = 1600, H = 1000 };
                view2.Fit(-1000, -1000, 9000, 4000);
                ctq2.Attach(ed2, view2);
                Func<string[], string> cq2 = toks =>
                {
                    foreach (var t in toks) ctq2.Submit(t);
                    var m = ctq2.Message ?? "";
                    if (!ctq2.IsIdle) { ctq2.Escape(); if (!ctq2.IsIdle) ctq2.Escape(); }
                    return m;
                };
                var bA = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 3000, 0) };
                var bB = new Line { StartPoint = new XYZ(6000, 0, 0), EndPoint = new XYZ(6000, 3000, 0) };
                var sc = new[] { Col(doc2, 1000, 1200), Col(doc2, 2600, 1200), Col(doc2, 5000, 1200) };
                ed2.Begin("dựng"); try { ed2.AddEntities(new List<Entity> { bA, bB, sc[0], sc[1], sc[2] }, "thử"); } finally { ed2.End(); }
                var marks = new[] { 0.0, 1000, 2600, 5000, 6000 };
                // Adds four linear dimensions between consecutive marks at y = 1200, with text at
                // the midpoint y = 2500; the first uses "0,1200", "1000,1200" and "500,2500".
                for (int mk = 0; mk + 1 < marks.Length; mk++)
                    cq2(new[] { "DLI", F(marks[mk]) + ",1200", F(marks[mk + 1]) + ",1200", F((marks[mk] + marks[mk + 1]) / 2) + ",2500" });
                var dims = doc2.Entities.OfType<DimensionLinear>().ToList();
                // The measured length is the X distance between the two definition points.
                Func<DimensionLinear, double> meas = d => Math.Abs(d.SecondPoint.X - d.FirstPoint.X);
                // "CACHDEU K ALL" should build one chain of 5 members (two anchors and three
                // columns) linked to 4 dimensions, with each dimension measuring 1500.
                string rep4 = cq2(new[] { "CACHDEU", "K", "ALL", "" });
                var eqs = KtAlign.LoadEq(doc2);
                Check(dims.Count == 4 && eqs.Count == 1 && eqs[0].Count == 5 && eqs[0].Dims.Count == 4
                      && cxIs2(sc) && dims.All(d => Math.Abs(meas(d) - 1500) < 0.05),
                      "CACHDEU K (4 kích thước nối tiếp): tâm " + string.Join(" / ", sc.Select(c => F(Cx(c))))
                      + ", kích thước đo " + string.Join(" / ", dims.Select(d => F(meas(d)))) + " — " + rep4);
                // Dời mốc cuối: chuỗi chia lại, mọi kích thước bám mặt
                ed2.Begin("Dời mốc"); try { ed2.Move(new List<Entity> { bB }, 600, 0); } finally { ed2.End(); }
                Check(dims.All(d => Math.Abs(meas(d) - 1650) < 0.05) && Math.Abs(Cx(sc[1]) - 3300) < 0.05,
                      "dời mốc +600 → kích thước bám mặt, mỗi khoảng " + string.Join(" / ", dims.Select(d => F(meas(d)))) + " (1650)");
                // A local function, which C# allows to be called above its declaration; it checks
                // the sc columns against 1500 / 3000 / 4500.
                bool cxIs2(LwPolyline[] cs) => cs.Zip(new[] { 1500.0, 3000, 4500 }, (c, w) => Math.Abs(Cx(c) - w)).Max() < 0.05;

                // ===== PHẦN B — lưới chung + cao độ (CANCAO) trên BẢN VẼ THẬT =====
                if (string.IsNullOrEmpty(dwg) || !File.Exists(dwg))
                {
                    log.AppendLine("  (bỏ phần B: không có bản vẽ)");
                }
                else
                {
                    var dbg = DalmerixCad.Open(dwg);
                    var edg = new CadEditor(dbg, CadScene.From(dbg, "align2b")) { AfterStep = KtLinkAuto.Run };
                    // Hai trục trên hai tầng: CÙNG chiều và CÙNG toạ độ pháp tuyến (lưới chung)
                    var grids = dbg.Entities.OfType<Line>().Select(ln => Tuple.Create(ln, KtAlign.Faces(dbg, null, ln)))
                        .Where(t => t.Item2.Count == 1 && t.Item2[0].Desc.StartsWith("G,", StringComparison.Ordinal)).ToList();
                    Tuple<Line, Line> pair = null;
                    foreach (var a in grids)
                    {
                        var df = a.Item2[0].Desc.Split(',');
                        // A partner differs from the first line in field 1 and matches it in
                        // fields 2 and 3; the first such pair found ends the search.
                        var b = grids.FirstOrDefault(t => { var q = t.Item2[0].Desc.Split(','); return q[1] != df[1] && q[2] == df[2] && q[3] == df[3]; });
                        if (b != null) { pair = Tuple.Create(a.Item1, b.Item1); break; }
                    }
                    Check(pair != null, "bản vẽ thật: " + grids.Count + " đường trục lưới chung; cặp cùng trục hai tầng: "
                          + (pair != null ? KtAlign.Faces(dbg, null, pair.Item1)[0].Desc + " | " + KtAlign.Faces(dbg, null, pair.Item2)[0].Desc : "-"));
                    if (pair != null)
                    {
                        // GHIM một tầng → dời trục ở TẦNG KHÁC phải bị chặn; rồi "ghim cả lưới" (hiệu năng)
                        string g = KtAlign.Faces(dbg, null, pair.Item1)[0].Desc;
                        // The pinned line's original endpoints are kept, so the check can confirm
                        // that the line resolved by the grid descriptor did not move.
                        double[] was = { pair.Item1.StartPoint.X, pair.Item1.StartPoint.Y, pair.Item1.EndPoint.X, pair.Item1.EndPoint.Y };
                        int g0 = KtPin.Pin(edg, new[] { pair.Item1 }, null);
                        int rj = edg.Rejected;
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var kg = KtAlign.Faces(dbg, null, pair.Item2)[0];
                        double nxG = -kg.Uy, nyG = kg.Ux;
                        edg.Begin("Dời trục"); try { edg.Move(new List<Entity> { pair.Item2 }, nxG * 500, nyG * 500); } finally { edg.End(); }
                        var gm = KtAlign.FindGrid(dbg, g) as Line;
                        Check(g0 == 1 && edg.Rejected == rj + 1 && gm != null && Math.Abs(gm.StartPoint.X - was[0]) + Math.Abs(gm.StartPoint.Y - was[1]) < 1e-6
                              && (edg.AutoNote ?? "").Contains("trục"),
                              "GHIM trục ở một tầng → dời cùng trục ở tầng khác (lưới chung sẽ vẽ lại mọi tầng) bị trả lại ("
                              + sw.ElapsedMilliseconds + " ms) — " + edg.AutoNote);
                        KtPin.Unpin(edg, null);
                        // Ghim cả lưới: đo thời gian lập tập ghim và kiểm một bước (ngưỡng 1500 ms)
                        int nP = KtPin.Pin(edg, grids.Select(t => t.Item1), null);
                        var swA = System.Diagnostics.Stopwatch.StartNew();
                        // PinnedSet and Violation are each timed separately against a 1500 ms
                        // limit. The entity set uses reference equality, so lookups match by
                        // identity.
                        var hs = KtPin.PinnedSet(dbg);
                        long msSet = swA.ElapsedMilliseconds;
                        swA.Restart();
                        string vDrag = KtPin.Violation(dbg, new HashSet<Entity>(new[] { pair.Item2 }, ReferenceEqualityComparer.Instance));
                        long msVio = swA.ElapsedMilliseconds;
                        int nExp = grids.Select(t => t.Item2[0].Desc).Distinct().Count();
                        Check(nP == nExp && hs.Count == nExp && vDrag == null && msSet < 1500 && msVio < 1500,
                      "ghim cả lưới " + nP + " trục (" + grids.Count + " đoạn): tập ghim " + msSet + " ms, kiểm một bước đụng trục " + msVio + " ms (không vi phạm)");
                        KtPin.Unpin(edg, null);
                    }
                    // Candidate windows are inserts tagged KT_OPENING on layer KT-CUA-SO
                    // (case-insensitive), with at least six KT_QTY values, that resolve to a
                    // level.
                    var lvs = KtAlignZ.Levels(dbg);
                    var wins = dbg.Entities.OfType<Insert>().Where(i => Kx.Has(i, "KT_OPENING")
                        && string.Equals(i.Layer?.Name, "KT-CUA-SO", StringComparison.OrdinalIgnoreCase)
                        && Kx.Values(i, "KT_QTY").Count >= 6 && KtAlignZ.LevelOf(lvs, i) != null).ToList();
                    Check(lvs.Count > 1 && wins.Count >= 2, "bản vẽ thật: " + lvs.Count + " tầng (" + string.Join(", ", lvs.Select(l => l.Name + " " + F(l.Z0))) + "), " + wins.Count + " cửa sổ có cao bậu");
                    if (wins.Count >= 2)
                    {
                        // CANCAO đỉnh cửa sổ tầng khác theo đỉnh (so với sàn) của cửa sổ đầu; chiều cao cửa giữ nguyên.
                        var w1 = wins[0];
                        // Prefers a second window on a different level from w1, and falls back to
                        // wins[1] when none exists.
                        var w2 = wins.Skip(1).FirstOrDefault(w => KtAlignZ.LevelOf(lvs, w) != KtAlignZ.LevelOf(lvs, w1)) ?? wins[1];
                        double Top(Insert w) => KtAlignZ.Z(dbg, lvs, w, 1);
                        double Btm(Insert w) => KtAlignZ.Z(dbg, lvs, w, 0);
                        // The original height of w2 is kept before its sill is raised by 250 above
                        // its floor-relative sill, with the result held at 0 or more.
                        double g1 = Top(w2) - Btm(w2);
                        KtTypes.SetDoorSill(edg, w2, Math.Max(0, Btm(w2) - KtAlignZ.LevelOf(lvs, w2).Z0 + 250));
                        // The target is w1's top above its floor, placed on w2's floor: a top 2400
                        // above floor 0 with w2's floor at 3300 gives 5700. The height must still
                        // equal g1.
                        string rz = KtAlignZ.SetZ(edg, lvs, w2, 1, Top(w1) - KtAlignZ.LevelOf(lvs, w1).Z0 + KtAlignZ.LevelOf(lvs, w2).Z0);
                        double hop = Top(w1) - KtAlignZ.LevelOf(lvs, w1).Z0, h2 = Top(w2) - KtAlignZ.LevelOf(lvs, w2).Z0;
                        Check(rz == null && Math.Abs(hop - h2) < 0.5 && Math.Abs(Top(w2) - Btm(w2) - g1) < 0.5,
                              "CANCAO đỉnh cửa sổ " + w2.Handle.ToString("X") + " (" + KtAlignZ.LevelOf(lvs, w2).Name + ") theo đỉnh cửa sổ "
                              + w1.Handle.ToString("X") + " (" + KtAlignZ.LevelOf(lvs, w1).Name + "): đỉnh trên sàn " + F(h2) + " = " + F(hop)
                              + ", cao cửa giữ " + F(Top(w2) - Btm(w2)) + (rz != null ? " — " + rz : ""));
                        // KHÓA CAO ĐỘ: đỉnh cửa sổ cùng tầng khóa theo đỉnh cửa sổ tham chiếu; chiều cao cửa khóa giữ nguyên.
                        var w3 = wins.FirstOrDefault(w => w != w1 && KtAlignZ.LevelOf(lvs, w) == KtAlignZ.LevelOf(lvs, w1));
                        if (w3 != null)
                        {
                            // w3 is first set to w1's absolute top and then locked to it, index 1
                            // to index 1, so later height changes on w1 carry over to w3.
                            KtAlignZ.SetZ(edg, lvs, w3, 1, Top(w1));
                            KtAlignZ.Lock(edg, w1, 1, null, w3, 1);
                            double h1 = Top(w1) - Btm(w1), hw3 = Top(w3) - Btm(w3);
                            int u0z = edg.UndoCount;
                            // Raising the reference window by 200 must move w3's top with it, keep
                            // w3's height, and add exactly one undo step.
                            KtTypes.SetDoorHeight(edg, w1, h1 + 200);      // cửa tham chiếu cao thêm 200
                            Check(Math.Abs(Top(w3) - Top(w1)) < 0.5 && Math.Abs(Top(w3) - Btm(w3) - hw3) < 0.5
                                  && edg.UndoCount == u0z + 1,
                                  "khóa cao độ: cao cửa sổ tham chiếu +200 → đỉnh cửa sổ " + w3.Handle.ToString("X") + " theo ("
                                  + F(Top(w3)) + " = " + F(Top(w1)) + "), cùng bước — " + edg.AutoNote);
                            // Hoàn tác đúng một bước: cả hai cao độ trở lại
                            edg.Undo();
                            Check(Math.Abs(Top(w1) - Btm(w1) - h1) < 0.5 && Math.Abs(Top(w3) - Top(w1)) < 0.5,
                                  "hoàn tác → cả hai về (" + F(Top(w1)) + ")");
                            // Finds the first elevation lock among the stored locks; its
                            // description should name it "CAO ĐỘ".
                            var lkz = KtAlign.Load(dbg).FirstOrDefault(KtAlignZ.IsZ);
                            Check(lkz != null && KtAlign.Describe(dbg, lkz).Contains("CAO ĐỘ"),
                                  "mô tả khóa cao độ: " + (lkz != null ? KtAlign.Describe(dbg, lkz) : "-"));
                        }
                        else log.AppendLine("  (không có hai cửa sổ cùng tầng — bỏ phần khóa)");

                        // CANCAO qua LỆNH: S (tuyệt đối) + bấm cửa sổ + B đáy
                        var qV = new ViewXf { W = 1600, H = 1000 };
                        // Pts is read as flat x,y pairs; the midpoint of the first two points
                        // centres a 3000 × 2000 view, so the click lands on w2.
                        var mpW = SceneIndex.Of(edg.Cs.Scene).PrimsOf(w2).FirstOrDefault(q => q.Pts != null && q.Pts.Length >= 4);
                        if (mpW != null)
                        {
                            double hx = (mpW.Pts[0] + mpW.Pts[2]) / 2, hy = (mpW.Pts[1] + mpW.Pts[3]) / 2;
                            qV.Fit(hx - 1500, hy - 1000, hx + 1500, hy + 1000);
                            var ctz = new EditController();
                            ctz.Attach(edg, qV);
                            // "S" gives an absolute elevation of floor + 700, the click picks w2,
                            // and "B" applies the value to the bottom; the sill must end at that
                            // value.
                            double targetAbs = KtAlignZ.LevelOf(lvs, w2).Z0 + 700;
                            foreach (string t in new[] { "CANCAO", "S", F(targetAbs), F(hx) + "," + F(hy), "B", "" }) ctz.Submit(t);
                            string m = ctz.Message;
                            if (!ctz.IsIdle) ctz.Escape();
                            Check(Math.Abs(Btm(w2) - targetAbs) < 0.5,
                                  "CANCAO qua lệnh (S " + F(targetAbs) + ", bấm cửa sổ, B đáy): bậu tuyệt đối "
                                  + F(Btm(w2)) + " — " + m);
                        }
                    }
                    // CAO ĐỘ TƯỜNG: đỉnh tường tầng đầu lên sàn tầng kế
                    if (lvs.Count >= 2)
                    {
                        // Picks a wall on the first listed level that lacks VNM_VIEW and sets its
                        // top to the floor of the next level; the log also shows the resulting top
                        // offset.
                        var topWall = dbg.Entities.FirstOrDefault(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW") && KtAlignZ.LevelOf(lvs, e) == lvs[0]);
                        if (topWall != null)
                        {
                            double z2 = lvs[1].Z0;
                            string m = KtAlignZ.SetZ(edg, lvs, topWall, 1, z2);
                            Check(m == null && Math.Abs(KtAlignZ.Z(dbg, lvs, topWall, 1) - z2) < 0.5,
                                  "CANCAO đỉnh tường " + lvs[0].Name + " lên sàn " + lvs[1].Name + " (" + F(z2) + "): đỉnh " + F(KtAlignZ.Z(dbg, lvs, topWall, 1))
                                  + ", lệch đỉnh " + F(Kt3D.WallOffsets(topWall)[1]) + " mm" + (m != null ? " — " + m : ""));
                        }
                    }
                    // The edited drawing is saved under dir, so the input file is left unchanged.
                    DalmerixCad.Save(dbg, Path.Combine(dir, "align2_that.dwg"));
                }
            }
            catch (Exception ex) { Check(false, "ngoại lệ: " + ex); }
            finally
            {
                UiMem.Set("wall_autojoin", autoKeep ?? "");
                UiMem.Set("wall_type", typeKeep ?? "");
            }
            // The summary shows the failure count, and the return value is 1 when any check
            // failed.
            log.AppendLine("align2test: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
            return bad == 0 ? 0 : 1;
        }
    }
}
