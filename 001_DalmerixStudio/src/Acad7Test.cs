/*
 * Exercises a set of drawing-editor commands on one fresh document and writes a pass/fail report.
 * Commands are typed into an EditController token by token. Each scenario builds entities, runs a
 * command, checks the resulting geometry or document state, and often undoes and checks that the
 * old state is back. All scenarios share one document, editor, controller, log and failure
 * counter. They depend on running in order, because later checks count entities left by earlier
 * ones and assume earlier undos have completed. The run ends by saving to DWG, reopening, writing
 * report.txt and returning 0 or 1.
 */
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>acad7test: MLEDIT cắt/nối mọi kiểu, hiệu chỉnh đường tâm trên đường biên, MLSTYLE,
/// lệnh chữa mô hình cũ (TORIENT / MPEDIT / VPSCALE / XDLIST / TFRAMES / DBLIST), SKETCH,
/// HATCHSETBOUNDARY, TXTEXP, PNGOUT/JPGOUT.</summary>
internal static class Acad7Test
{
    /// <summary>
    /// Rounds to three decimals and drops trailing zeros in invariant culture, so 1890.0 gives
    /// "1890", 12.5 gives "12.5" and 2.0004 gives "2". It builds coordinate tokens for commands and
    /// also formats the strings that MLINE checks compare textually, so both sides must go through
    /// it.
    /// </summary>
    private static string F(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns 0 only when every Ok check passed, otherwise 1. The report is still written when the
    /// body throws, because the catch records the exception as a single failure.
    /// </summary>
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        // Every check goes through here: the verdict line is appended to the log and each false
        // condition adds one to bad.
        void Ok(bool c, string m) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + m); if (!c) bad++; }

        // The previous DALMERIX_OUTDIR is kept here and restored in the finally block, even after an
        // exception. Setting it to the test folder is what sends JPGOUT with an empty file name
        // into the test folder.
        var prevOut = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
        try
        {
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "acad7")) { AfterStep = KtLinkAuto.Run };
            var ctl = new EditController();
            // The px helper further down maps world to pixels as (wx − Cx)·K + W/2 and H/2 − (wy −
            // Cy)·K, so with K 0.1 the point (2500,1500) lands at pixel (800,500), the middle of
            // the 1600×1000 view.
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.1, Cx = 2500, Cy = 1500 });
            // Submits the tokens in order and captures Message before any Escape. It then escapes
            // at most twice, so a command still waiting for input cannot consume the next
            // scenario's tokens.
            Func<string[], string> run = toks =>
            {
                foreach (string t in toks) ctl.Submit(t);
                string r = ctl.Message ?? "";
                if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return r;
            };

            // Cảnh: chữ ngược/xiên, hai đa tuyến hở, một đoạn thẳng.
            var chu1 = new Line(new XYZ(0, 0, 0), new XYZ(4000, 0, 0));
            // A rotation of π makes this text upside down and π/4 makes it slanted; TORIENT below
            // must flip the first and leave the second alone.
            var nguoc = new TextEntity { Value = "NGUOC", Height = 250, InsertPoint = new XYZ(1000, 1000, 0), Rotation = Math.PI };
            var xien = new TextEntity { Value = "XIEN", Height = 250, InsertPoint = new XYZ(3000, 1000, 0), Rotation = Math.PI / 4 };
            var haiA = new LwPolyline();
            foreach (XY v in new[] { new XY(0, 2000), new XY(1000, 2000), new XY(1000, 2800) }) haiA.Vertices.Add(new LwPolyline.Vertex(v));
            var haiB = new LwPolyline();
            foreach (XY v in new[] { new XY(2000, 2000), new XY(3000, 2000), new XY(3000, 2800) }) haiB.Vertices.Add(new LwPolyline.Vertex(v));
            // Model space now holds exactly these five entities, which is why DBLIST is expected
            // to report five model-space lines.
            ed.AddEntities(new List<Entity> { chu1, nguoc, xien, haiA, haiB }, "dựng");
            // End sits in finally so the step group is closed even if EditProps throws.
            ed.Begin("xdata");
            try { ed.EditProps(new Entity[] { chu1 }, e => Kx.Set(e, "DALMERIX_THU", "chuoi", 12.5), "xdata"); }
            finally { ed.End(); }

            // Bí danh và danh mục lệnh.
            Ok(EditController.Alias("BHATCH") == "HATCH" && ScriptCmds.Alias("MTEDIT") == "TEXTEDIT"
               && new[] { "DBLIST", "VPSCALE", "XDLIST", "TFRAMES", "TORIENT", "MPEDIT", "PNGOUT", "JPGOUT" }.All(n => ScriptCmds.Alias(n) != null),
                "bí danh BHATCH → HATCH, MTEDIT → TEXTEDIT; 8 lệnh mới nhận tên");

            // DBLIST + XDLIST.
            run(new[] { "DBLIST" });
            string db = ctl.LastReport ?? "";
            // The handle is matched in uppercase hex, and exactly five report lines must contain
            // the model-space label.
            Ok(db.Contains("NGUOC") && db.Contains("handle " + chu1.Handle.ToString("X")) && db.Split('\n').Count(l => l.Contains("Mô hình")) == 5,
                "DBLIST liệt kê 5 đối tượng Mô hình (kèm chữ, handle)");
            // (2000,0) is the midpoint of chu1, which carries the DALMERIX_THU xdata.
            run(new[] { "XDLIST", "2000,0" });
            string xd = ctl.LastReport ?? "";
            Ok(xd.Contains("DALMERIX_THU") && xd.Contains("chuoi") && xd.Contains("12.5"), "XDLIST: ứng dụng DALMERIX_THU, chuỗi + số");

            // TORIENT: chữ ngược phải thuận, chữ xiên giữ nguyên, luôn là một hoàn tác.
            double[] b0 = ed.Cs.BoxOf(nguoc);
            // The text box is read as [minX, minY, maxX, maxY]; its center before TORIENT must
            // stay within 0.5 units afterwards.
            double cxc = (b0[0] + b0[2]) / 2, cyc = (b0[1] + b0[3]) / 2;
            string to = run(new[] { "TORIENT", "ALL", "" });
            double[] b1 = ed.Cs.BoxOf(nguoc);
            // A sine near zero together with a positive cosine means the rotation is now 0 modulo
            // 2π rather than π.
            Ok(Math.Abs(Math.Sin(nguoc.Rotation)) < 1e-9 && Math.Cos(nguoc.Rotation) > 0
               && Math.Abs((b1[0] + b1[2]) / 2 - cxc) < 0.5 && Math.Abs((b1[1] + b1[3]) / 2 - cyc) < 0.5
               && Math.Abs(xien.Rotation - Math.PI / 4) < 1e-9,
                "TORIENT: chữ ngược xoay về 0°, tâm khung giữ; chữ 45° giữ — " + to);
            // A single Undo must bring back π, which shows TORIENT formed one undo step.
            ed.Undo();
            Ok(Math.Abs(nguoc.Rotation - Math.PI) < 1e-9, "hoàn tác TORIENT");

            // MPEDIT C cả hai đa tuyến.
            string mp = run(new[] { "MPEDIT", "ALL", "", "C" });
            Ok(haiA.IsClosed && haiB.IsClosed, "MPEDIT C: 2 đa tuyến khép kín — " + mp);

            // MPEDIT W : mọi đoạn, rồi hoàn tác hai bước.
            run(new[] { "MPEDIT", "ALL", "", "W", "30" });
            // haiA is checked per vertex and haiB through ConstantWidth, so either way of storing
            // the width passes.
            Ok(haiA.Vertices.All(v => v.StartWidth == 30) && haiB.ConstantWidth == 30, "MPEDIT W 30: bề rộng mọi đoạn");
            ed.Undo();
            ed.Undo();    // hoàn tác cả lệnh (đa tuyến khép kín lẫn bề rộng)
            Ok(!haiA.IsClosed && haiA.Vertices.All(v => v.StartWidth == 0), "hoàn tác MPEDIT hai bước");

            // TFRAMES: đảo khung vùng che.
            int f0 = WipeVars.Get(doc);
            string tf = run(new[] { "TFRAMES" });
            int f1 = WipeVars.Get(doc);
            run(new[] { "TFRAMES" });
            int f2 = WipeVars.Get(doc);
            Ok(f1 != f0 && f2 == f0 && (f1 == 0 || f1 == 1), $"TFRAMES đảo khung vùng che {f0} → {f1} → {f2} — " + tf);

            // PNGOUT + JPGOUT ra thư mục thử nghiệm.
            string pg = run(new[] { "PNGOUT", Path.Combine(dir, "khung.png") });
            string jp = run(new[] { "JPGOUT", "" });
            var png = new FileInfo(Path.Combine(dir, "khung.png"));
            string[] jpgs = Directory.GetFiles(dir, "*.jpg");
            Ok(png.Exists && png.Length > 2000 && jpgs.Length == 1,
                "PNGOUT / JPGOUT ra tệp (" + (png.Exists ? png.Length : 0) + " byte, " + jpgs.Length + " jpg) — " + pg + " / " + jp);

            // VPSCALE: tỉ lệ khung nhìn đang chọn.
            Layout vs = doc.Layouts.First(l => l.Name != "Model");
            // The paper height is 200 and the model height shown is 20000, so 20000 / 200 = 100
            // and the report must contain 1:100.
            var vp = new Viewport { Center = new XYZ(150, 100, 0), Width = 280, Height = 200, ViewCenter = new XY(2000, 1000), ViewHeight = 20000 };
            vs.AssociatedBlock.Entities.Add(vp);
            ed.Selection.Clear();
            ed.Selection.Add(vp);
            string vl = run(new[] { "VPSCALE" });
            Ok(vl.Contains("1:100"), "VPSCALE khung nhìn đang chọn: " + vl);

            // CENTERLINE: đường tâm giữa hai cạnh đa tuyến, rồi theo khi kéo cạnh trên.
            var khung = new LwPolyline { IsClosed = true };
            foreach (XY v in new[] { new XY(0, 5000), new XY(4000, 5000), new XY(4000, 6000), new XY(0, 6000) }) khung.Vertices.Add(new LwPolyline.Vertex(v));
            ed.AddEntities(new List<Entity> { khung }, "khung");
            ed.Selection.Clear();                                   // bỏ chọn khung nhìn cũ.
            // The picks fall on the bottom edge (y 5000) and the top edge (y 6000), so the center
            // line is expected at (5000 + 6000) / 2 = 5500.
            string ct = run(new[] { "CENTERLINE", "2000,5000", "2000,6000" });
            // chu1 is also a Line, so the filter on the LORLEFEN_CENTERLINE name is what keeps it
            // from being picked up.
            Line? ctLn = doc.Entities.OfType<Line>().FirstOrDefault(l => Kx.Has(l, "LORLEFEN_CENTERLINE"));
            Ok(ctLn != null && Math.Abs(ctLn.StartPoint.Y - 5500) < 1e-9 && Math.Abs(ctLn.EndPoint.Y - 5500) < 1e-9,
                "CENTERLINE trên hai đoạn đa tuyến: y = " + (ctLn == null ? "-" : F(ctLn.StartPoint.Y)) + " — " + ct);
            if (ctLn != null)
            {
                ed.Begin("kéo đỉnh");
                try
                {
                    ed.EditEntity(khung, () =>
                    {
                        // Vertices 2 and 3 form the top edge; raising it from 6000 to 6400 moves
                        // the expected center to (5000 + 6400) / 2 = 5700.
                        khung.Vertices[2].Location = new XY(4000, 6400);
                        khung.Vertices[3].Location = new XY(0, 6400);
                    }, "kéo");
                }
                finally { ed.End(); }
                Ok(Math.Abs(ctLn.StartPoint.Y - 5700) < 1e-9 && Math.Abs(ctLn.EndPoint.Y - 5700) < 1e-9,
                    $"kéo cạnh trên đa tuyến lên 6400 → đường tâm theo y = {F(ctLn.StartPoint.Y)}");
                // Undo drops the vertex drag, and the center line must follow back to 5500.
                ed.Undo();
                Ok(Math.Abs(ctLn.StartPoint.Y - 5500) < 1e-9, "hoàn tác: đường tâm về 5500");
            }

            // MLSTYLE tạo kiểu MLINE tùy pha.
            string ms = run(new[] { "MLSTYLE", "N", "TUONG220", "110;-110" });
            Ok(doc.MLineStyles.TryGet("TUONG220", out MLineStyle? ms220)
               && ms220.Elements.Select(e => e.Offset).OrderBy(x => x).SequenceEqual(new[] { -110.0, 110.0 }),
                "MLSTYLE N TUONG220 (±110) — " + ms);

            // Counts MLINEs first and returns the first one added after that count. If none is
            // found that way, it falls back to the last MLINE whose first vertex matches (x0, y0).
            // The options J Z and S 1 are passed before the two points.
            MLine? Tao(double x0, double y0, double x1, double y1)
            {
                int truoc = doc.Entities.OfType<MLine>().Count();
                run(new[] { "MLINE", "J", "Z", "S", "1", F(x0) + "," + F(y0), F(x1) + "," + F(y1), "" });
                return doc.Entities.OfType<MLine>().Skip(truoc).FirstOrDefault()
                       ?? doc.Entities.OfType<MLine>().LastOrDefault(m => Math.Abs(m.Vertices[0].Position.X - x0) < 1e-6 && Math.Abs(m.Vertices[0].Position.Y - y0) < 1e-6);
            }

            // Skips the first parameter of element k at vertex 0 and joins the rest. A whole
            // element has two parameters and yields one value, while a gapped one yields "0 1890
            // 2110 4000", distances from the MLINE's start.
            string Offs(MLine m, int k) => string.Join(" ", m.Vertices[0].Segments[k].Parameters.Skip(1).Select(F));

            // The view is refitted so the pick points used for the MLINE scenarios fall inside it.
            ctl.View.Fit(-1000, 7000, 10000, 21000);
            // MLEDIT cắt/nối.
            MLine? av1 = Tao(0, 10000, 4000, 10000), av2 = Tao(2000, 8000, 2000, 12000);
            Ok(av1 != null && av2 != null && av1.Style?.Name == "TUONG220" && av1.Vertices[0].Segments.Count == 2, "MLINE theo kiểu TUONG220 (2 phần tử, tỉ lệ 1)");
            if (av1 != null && av2 != null)
            {
                // The first pick lies on av1's upper element (10000 + 110) and the second on av2's
                // right element (2000 + 110). av1 is 4000 long from x 0, so the gap runs from 2000
                // − 110 = 1890 to 2110.
                string r = run(new[] { "MLEDIT", "CC", "500,10110", "2110,11500" });
                Ok(Offs(av1, 0) == "0 1890 2110 4000" && Offs(av1, 1) == "0 1890 2110 4000" && av2.Vertices[0].Segments.All(sg => sg.Parameters.Count == 2),
                    "MLEDIT CC: MLINE 1 mở khe 1890 – 2110 ở cả hai phần tử, MLINE 2 giữ liền — " + Offs(av1, 0) + " — " + r);
                ed.Undo();
                Ok(av1.Vertices[0].Segments.All(sg => sg.Parameters.Count == 2), "hoàn tác MLEDIT");
                // Unlike CC, OC must open the gap on both crossing MLINEs, on av2 measured from
                // its start at y 8000.
                run(new[] { "MLEDIT", "OC", "500,10110", "2110,11500" });
                Ok(Offs(av1, 0) == "0 1890 2110 4000" && Offs(av2, 0) == "0 1890 2110 4000" && Offs(av2, 1) == "0 1890 2110 4000",
                    "MLEDIT OC: cả hai MLINE mở khe (phần tử ngoài) — " + Offs(av2, 0));
                ed.Undo();
                // Both picks are on av1 at x 1000 and 1500, so every element is cut over that
                // span. WA then picks 900 to 1600, a span covering the cut, and must leave every
                // element whole again.
                run(new[] { "MLEDIT", "CA", "1000,10110", "1500,10110" });
                Ok(Offs(av1, 0) == "0 1000 1500 4000" && Offs(av1, 1) == "0 1000 1500 4000", "MLEDIT CA: cắt mọi phần tử 1000 – 1500 — " + Offs(av1, 0));
                run(new[] { "MLEDIT", "WA", "900,10110", "1600,10110" });
                Ok(av1.Vertices[0].Segments.All(sg => sg.Parameters.Count == 2), "MLEDIT WA: hàn lại liền — " + Offs(av1, 0));
            }
            // MLEDIT CT cắt một MLINE tại mép gần MLINE kia; CJ tạo góc.
            MLine? av3 = Tao(6000, 10000, 9000, 10000), av4 = Tao(8000, 8000, 8000, 12000);
            if (av3 != null && av4 != null)
            {
                // av3 starts at x 6000 and av4's near edge is at 8000 − 110 = 7890, so av3 must
                // end at 7890 − 6000 = 1890 with the NoEndCaps flag set.
                string r = run(new[] { "MLEDIT", "CT", "6500,10110", "8110,11500" });
                Ok(Offs(av3, 0) == "0 1890" && Offs(av3, 1) == "0 1890" && (av3.Flags & MLineFlags.NoEndCaps) != 0,
                    "MLEDIT CT: MLINE 1 dừng ở mép gần MLINE 2 (x = 7890), tắt nắp cuối — " + Offs(av3, 0) + " — " + r);
            }
            MLine? av5 = Tao(0, 20000, 3000, 20000), av6 = Tao(2800, 17000, 2800, 20500);
            if (av5 != null && av6 != null)
            {
                // The horizontal MLINE must stop at 2800 − 110 = 2690 and 2800 + 110 = 2910. The
                // vertical one starts at y 17000 and must stop at 20000 ∓ 110, that is 2890 and
                // 3110. Only the last value of each element is compared, sorted as strings of
                // equal length.
                string r = run(new[] { "MLEDIT", "CJ", "500,20110", "2910,17500" });
                string h1 = Offs(av5, 0), h2 = Offs(av5, 1), d1 = Offs(av6, 0), d2 = Offs(av6, 1);
                var ham = new[] { h1, h2 }.Select(q => q.Split(' ').Last()).OrderBy(q => q).ToList();
                var dung = new[] { d1, d2 }.Select(q => q.Split(' ').Last()).OrderBy(q => q).ToList();
                Ok(ham.SequenceEqual(new[] { "2690", "2910" }) && dung.SequenceEqual(new[] { "2890", "3110" }),
                    "MLEDIT CJ: góc — MLINE ngang dừng 2690 / 2910 (trong / ngoài), MLINE đứng 2890 / 3110 — " + h1 + " | " + h2 + " | " + d1 + " | " + d2 + " — " + r);
            }
            ctl.View.Fit(-2000, 25000, 12000, 36000);

            // XLIST hiện nét lồng trong block.
            var L = new Layer("L1");
            doc.Layers.Add(L);
            var blk = new BlockRecord("B1");
            blk.Entities.Add(new Circle { Center = new XYZ(0, 0, 0), Radius = 500, Layer = L, Color = new ACadSharp.Color(3) });
            doc.BlockRecords.Add(blk);
            var ins = new Insert(doc.BlockRecords["B1"]) { InsertPoint = new XYZ(1000, 30000, 0) };
            ed.AddEntities(new List<Entity> { ins }, "chèn B1");
            // The insert is at (1000,30000) and the circle radius is 500, so (1500,30000) is the
            // circle's rightmost point.
            string xl = run(new[] { "XLIST", "1500,30000" });
            Ok(xl.Contains("B1") && xl.Contains("L1") && xl.Contains("ACI 3"), "XLIST: nét lồng trong block B1, lớp L1, màu ACI 3 — " + xl);

            // SKETCH vẽ tay.
            int truocPl = doc.Entities.OfType<LwPolyline>().Count();
            // Tokens are submitted one by one here instead of through run, because cursor moves
            // must be fed between the start point and the end point.
            ctl.Submit("SKETCH");
            ctl.Submit("R");
            ctl.Submit("50");
            ctl.Submit("4000,30000");
            Func<double, double, double[]> px = (wx, wy) => new[] { (wx - ctl.View.Cx) * ctl.View.K + ctl.View.W / 2, ctl.View.H / 2 - (wy - ctl.View.Cy) * ctl.View.K };
            for (int i = 1; i <= 6; i++)
            {
                // Six moves run from x 4300 to 5800 and alternate y between 30300 and 30000.
                // Together with the two picked points, this is why at least seven vertices are
                // expected.
                double[] p = px(4000 + i * 300, 30000 + (i % 2) * 300);
                ctl.OnMove(p[0], p[1]);
            }
            ctl.Submit("6000,30000");
            // The empty token ends the command; Escape runs only if the controller is still not
            // idle.
            ctl.Submit("");
            if (!ctl.IsIdle) ctl.Escape();
            LwPolyline? sketch = doc.Entities.OfType<LwPolyline>().Skip(truocPl).LastOrDefault();
            Ok(doc.Entities.OfType<LwPolyline>().Count() == truocPl + 1 && sketch != null && sketch.Vertices.Count >= 7,
                "SKETCH: một đa tuyến vẽ tay " + (sketch?.Vertices.Count ?? 0) + " đỉnh từ đường đi của con trỏ");

            // HATCHSETBOUNDARY: đổi biên hatch sang đường tròn.
            var hatch = new Hatch { Pattern = HatchPattern.Solid, IsSolid = true };
            var path = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
            var bien = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (XYZ v in new[] { new XYZ(8000, 26000, 0), new XYZ(10000, 26000, 0), new XYZ(10000, 28000, 0), new XYZ(8000, 28000, 0) }) bien.Vertices.Add(v);
            path.Edges.Add(bien);
            hatch.Paths.Add(path);
            var tron = new Circle { Center = new XYZ(9000, 32000, 0), Radius = 800 };
            ed.AddEntities(new List<Entity> { hatch, tron }, "hatch + tròn");
            // The first pick lies on the rectangle's left edge. The second is the circle's
            // rightmost point (9000 + 800), and the empty token ends the selection.
            string hs = run(new[] { "HATCHSETBOUNDARY", "8000,27000", "9800,32000", "" });
            Hatch.BoundaryPath.Arc? cungMoi = hatch.Paths.Count == 1 ? hatch.Paths[0].Edges.FirstOrDefault() as Hatch.BoundaryPath.Arc : null;
            // Besides the arc radius, the hatch must be associative and listed in the circle's
            // Reactors.
            Ok(cungMoi != null && Math.Abs(cungMoi.Radius - 800) < 1e-9 && hatch.IsAssociative && tron.Reactors.Contains(hatch),
                "HATCHSETBOUNDARY: biên mới = đường tròn R800, liên kết — " + hs);
            // Dời đường tròn → HATCH theo kéo; hoàn tác sạch liên kết.
            ed.Begin("dời tròn");
            try { ed.Move(new List<Entity> { tron }, 500, 0); }
            finally { ed.End(); }
            Hatch.BoundaryPath.Arc? cungLech = hatch.Paths.Count == 1 ? hatch.Paths[0].Edges.FirstOrDefault() as Hatch.BoundaryPath.Arc : null;
            // Moving the circle by +500 must drag the boundary arc center from 9000 to 9500.
            Ok(cungLech != null && Math.Abs(cungLech.Center.X - 9500) < 1e-6, "dời đường tròn +500 → hatch theo (tâm " + (cungLech == null ? "-" : F(cungLech.Center.X)) + ")");
            ed.Undo();
            ed.Undo();    // hoàn tác việc dời rồi hoàn tác HATCHSETBOUNDARY
            Ok(hatch.Paths.Count == 1 && hatch.Paths[0].Edges[0] is Hatch.BoundaryPath.Polyline && !tron.Reactors.Contains(hatch),
                "hoàn tác: biên chữ nhật cũ, đường tròn bỏ liên kết");

            // TXTEXP: chữ → đường viền kín, xóa chữ gốc.
            var trang = new TextEntity { Value = "AB", Height = 500, InsertPoint = new XYZ(0, 34000, 0) };
            ed.AddEntities(new List<Entity> { trang }, "chữ");
            // The text box is taken before TXTEXP, because the text entity leaves the document
            // afterwards.
            double[] box = ed.Cs.BoxOf(trang);
            int truocX = doc.Entities.OfType<LwPolyline>().Count();
            // The crossing window from (−100,33900) to (1000,34600) encloses the "AB" text
            // inserted at (0,34000).
            string tx = run(new[] { "TXTEXP", "C", "-100,33900", "1000,34600", "" });
            var pls = doc.Entities.OfType<LwPolyline>().Skip(truocX).ToList();
            double xNho = pls.Count > 0 ? pls.Min(q => q.Vertices.Min(v => v.Location.X)) : 0;
            double xLon = pls.Count > 0 ? pls.Max(q => q.Vertices.Max(v => v.Location.X)) : 0;
            double yLon = pls.Count > 0 ? pls.Max(q => q.Vertices.Max(v => v.Location.Y)) : 0;
            // A null Document means the source text was removed. The outlines must match the text
            // box within 60 units, and their top must sit near 34000 + 500.
            Ok(trang.Document == null && pls.Count >= 3 && pls.All(q => q.IsClosed)
               && Math.Abs(xNho - box[0]) < 60 && Math.Abs(xLon - box[2]) < 60 && Math.Abs(yLon - 34500) < 60,
                $"TXTEXP: chữ \"AB\" (Arial) → {pls.Count} đường viền kín, khung {F(xNho)}…{F(xLon)} / đỉnh {F(yLon)} (chữ {F(box[0])}…{F(box[2])}) — " + tx);
            ed.Undo();
            Ok(trang.Document != null && doc.Entities.OfType<LwPolyline>().Count() == truocX, "hoàn tác TXTEXP: chữ trở lại");

            // Lưu rồi mở: MLINE và kiểu TUONG220 phải qua được DWG.
            string duong = Path.Combine(dir, "acad7.dwg");
            // Saving and reopening must keep the MLINE count and the TUONG220 style.
            DalmerixCad.Save(doc, duong);
            CadDocument doc2 = DalmerixCad.Open(duong);
            Ok(doc2.Entities.OfType<MLine>().Count() == doc.Entities.OfType<MLine>().Count() && doc2.MLineStyles.TryGet("TUONG220", out _),
                "lưu → mở lại giữ MLINE + kiểu TUONG220");
        }
        catch (Exception ex) { Ok(false, "ngoại lệ: " + ex); }
        finally { Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", prevOut); }
        log.AppendLine("acad7test: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // The UTF8Encoding(true) encoder writes a byte-order mark, and the report is also echoed
        // to the console.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
