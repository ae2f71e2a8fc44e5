/*
 * Runs the draw-and-edit commands against a drawing with no UI, typing command strings and
 * simulating clicks through the same controller a user drives, then checks the resulting geometry
 * after each step. Every check goes through the ok callback, which writes an "ok" or "LOI" line to
 * the log and counts failures. Areas of the closed shapes it builds are gathered as
 * handle-and-area lines for an .expect file. At the end every step is undone and redone, the
 * drawing is saved and reread as DWG, and the entity counts are compared.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Autotest lệnh vẽ + sửa núm đổi kích thước (VẼ/KIEMTRA/DYNAMICS.md): dựng một số hình qua
/// EditController (đúng đường người dùng gõ), KIỂM TRA diện tích đa tuyến vừa dựng, ghi tệp .expect
/// (handle diện tích) để Ada đối chiếu lại bằng AdaLib.GT.Area.</summary>
public static partial class HeadlessDyn
{
    /// <summary>
    /// Creates dir if it is missing and writes "&lt;stem&gt;_ve.dwg" and "&lt;stem&gt;_ve.expect"
    /// there; returns 0 only when no check failed, otherwise 1.
    /// </summary>
    public static int DraftRun(string input, string dir, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        string stem = Path.GetFileNameWithoutExtension(input);
        CadDocument doc = DalmerixCad.Open(input);
        CadScene scene = CadScene.From(doc, stem);
        CadEditor ed = new(doc, scene);
        ViewXf view = new() { W = 1600, H = 900 };
        EditController ctl = new();
        ctl.Attach(ed, view);
        // With snapping off, each click lands on exactly the world point passed to Click; a snap
        // could pull it onto nearby geometry and break the 1e-9 comparisons.
        ctl.SnapOn = false;
        int bad = 0;
        var sb = new System.Text.StringBuilder();
        Action<string, bool> ok = (what, pass) => { log.AppendLine((pass ? "ok   " : "LOI  ") + what); if (!pass) bad++; };
        // The undo check near the end compares against this count, taken before anything is added.
        int baseCount = doc.Entities.Count();
        // Every test coordinate is shifted right by ox: 50000 past the largest third value of any
        // existing entity's KtModel.Box, or just 50000 when no entity yields a box.
        double ox = doc.Entities.Select(e => KtModel.Box(e)).Where(b => b != null).Select(b => b![2]).DefaultIfEmpty(0).Max() + 50000;
        // Fitting the view to the test area keeps the Sx/Sy screen coordinates of every click
        // inside the 1600 × 900 view.
        view.Fit(ox - 1000, -2000, ox + 20000, 2000);
        // Moving before pressing keeps the controller's hover position equal to the pick point.
        Action<double, double> Click = (x, y) => { ctl.OnMove(view.Sx(x), view.Sy(y)); ctl.OnLeftDown(view.Sx(x), view.Sy(y), false); };
        // Takes the entity with the highest handle as the one just created, which holds only while
        // new entities get larger handles.
        Func<Entity> newest = () => doc.Entities.OrderByDescending(e => e.Handle).First();
        Func<double, double, double, double, Line> addLine = (x0, y0, x1, y1) => ed.AddLine(ox + x0, y0, ox + x1, y1);

        // ── lệnh vẽ ──
        ctl.Submit("REC");                       // REC → góc thứ nhất @ → góc đối
        // First corner (ox, 0) and relative corner @1000,500 give a 1000 × 500 rectangle, area
        // 500000.
        Click(ox, 0); ctl.Submit("@1000,500");
        LwPolyline rec = newest() as LwPolyline;
        ok($"REC + @1000,500 → đa tuyến kín diện tích " + (rec != null ? PropModel.F(PolyArea(rec)) : "?"),
            rec != null && rec.IsClosed && Math.Abs(PolyArea(rec) - 500000) < Tol);
        // Each .expect line is the hex handle, a space, and the area divided by 1e6 in round-trip
        // form, so 500000 becomes 0.5.
        sb.AppendLine(rec!.Handle.ToString("X") + " " + (500000.0 / 1e6).ToString("R", CI));

        // The first click picks the bottom edge (y = 0) and the second click at y = −300 chooses
        // the outside, giving 1200 × 700. The next pair picks the top edge (y = 500) and a point
        // inside, giving 800 × 300.
        ctl.Submit("O"); ctl.Submit("100");      // dựng tạm: OFFSET ngoài, OFFSET trong
        Click(ox + 500, 0); Click(ox + 500, -300);
        LwPolyline outB = newest() as LwPolyline;
        Click(ox + 500, 500); Click(ox + 500, 250);
        LwPolyline inB = newest() as LwPolyline;
        ctl.Submit("");                          // thả núm offset
        ok(string.Format(CI, "OFFSET 100 ra ngoài → {0:0.###} (cần 1200 × 700 = 840000), " +
           "vào trong → {1:0.###} (800 × 300 = 240000)", outB != null ? PolyArea(outB) : -1, inB != null ? PolyArea(inB) : -1),
            outB != null && inB != null && outB != inB && Math.Abs(PolyArea(outB) - 840000) < Tol && Math.Abs(PolyArea(inB) - 240000) < Tol);
        sb.AppendLine(outB!.Handle.ToString("X") + " " + (840000.0 / 1e6).ToString("R", CI));
        sb.AppendLine(inB!.Handle.ToString("X") + " " + (240000.0 / 1e6).ToString("R", CI));

        ctl.Submit("C");                         // OFFSET trên hình tròn: Enter giữ nguyên khoảng cách
        Click(ox + 3000, 250); ctl.Submit("200");
        Circle circ = newest() as Circle;
        // An empty answer to the distance prompt keeps the previous distance of 100. The pick at x
        // = 3200 hits the R200 circle centred at 3000, and the click at 3400 chooses the outside,
        // so the expected radius is 300.
        ctl.Submit("O"); ctl.Submit(""); Click(ox + 3200, 250);   // OFFSET giữ khoảng cách trước (100) ra ngoài
        Click(ox + 3400, 250); ctl.Submit("");
        Circle circ2 = newest() as Circle;
        ok($"CIRCLE R200 → {(circ != null ? PropModel.F(circ.Radius) : "?")}; OFFSET (Enter giữ 100) ra ngoài → R {(circ2 != null ? PropModel.F(circ2.Radius) : "?")}",
            circ != null && Math.Abs(circ.Radius - 200) < 1e-9 && circ2 != null && circ2 is not Arc && circ != circ2 && Math.Abs(circ2.Radius - 300) < 1e-9);
        // Area of the R300 circle: π × 90000 / 1e6.
        sb.AppendLine(circ2!.Handle.ToString("X") + " " + (Math.PI * 300 * 300 / 1e6).ToString("R", CI));

        // Đa tuyến có tai nhô / hành lang hẹp.
        Func<double[], LwPolyline> addWide = q => ed.AddPolyline(
            Enumerable.Range(0, q.Length / 2).Select(i => new XY(ox + q[2 * i], q[2 * i + 1] + 4000)).ToList(), true);
        // 1) tai nhô rộng 100: OFFSET 100 vào trong mất tai, còn một chữ nhật 1800 × 800.
        addWide(new[] { 9000.0, 0, 11000, 0, 11000, 1000, 10050, 1000, 10050, 1500, 9950, 1500, 9950, 1000, 9000, 1000 });
        // Only entities added after this count are collected below, taken as the newest by handle.
        int baseC = doc.Entities.Count();
        // The shape is a 2000 × 1000 body with a 100-wide tab rising to 1500, lifted 4000 in y. An
        // inward offset of 100 closes the tab, leaving a 4-vertex 1800 × 800 loop.
        ctl.Submit("O"); ctl.Submit("100"); Click(ox + 9500, 4000); Click(ox + 9500, 4300); ctl.Submit("");
        var wb = doc.Entities.OrderByDescending(e => e.Handle).Take(doc.Entities.Count() - baseC).OfType<LwPolyline>().ToList();
        ok($"OFFSET 100 vào đa tuyến có tai nhô rộng 100 → {wb.Count} đường, diện tích " + string.Join(", ", wb.Select(t => PropModel.F(PolyArea(t)))) +
           " (cần 1 đường 1800 × 800 = 1440000, " + (wb.Count == 1 ? wb[0].Vertices.Count : 0) + " đỉnh)",
            wb.Count == 1 && wb[0].IsClosed && Math.Abs(PolyArea(wb[0]) - 1440000) < Tol && wb[0].Vertices.Count == 4);
        if (wb.Count == 1) sb.AppendLine(wb[0].Handle.ToString("X") + " " + 1.44.ToString("R", CI));
        // 2) hình quả tạ: hành lang rộng 200, OFFSET 150 tách thành hai vòng 700 × 700.
        addWide(new[] { 12000.0, 0, 13000, 0, 13000, 400, 13500, 400, 13500, 0, 14500, 0, 14500, 1000, 13500, 1000, 13500, 600, 13000, 600, 13000, 1000, 12000, 1000 });
        baseC = doc.Entities.Count();
        // Two 1000 × 1000 squares are joined by a corridor 200 wide (y 400 to 600). An inward
        // offset of 150 is more than half that width, so the corridor vanishes and each square
        // shrinks to 700 × 700.
        ctl.Submit("O"); ctl.Submit("150"); Click(ox + 12500, 4000); Click(ox + 12500, 4300); ctl.Submit("");
        var wa = doc.Entities.OrderByDescending(e => e.Handle).Take(doc.Entities.Count() - baseC).OfType<LwPolyline>().ToList();
        ok($"OFFSET 150 vào hình quả tạ (hành lang rộng 200) → {wa.Count} đường, diện tích " + string.Join(", ", wa.Select(t => PropModel.F(PolyArea(t)))) + " (cần 2 vòng 700 × 700 = 490000)",
            wa.Count == 2 && wa.All(t => t.IsClosed && Math.Abs(PolyArea(t) - 490000) < Tol));
        foreach (var w in wa) sb.AppendLine(w.Handle.ToString("X") + " " + 0.49.ToString("R", CI));

        // ── TRIM ──
        addLine(5000, 0, 7000, 0);
        var clip = addLine(6000, -1000, 6000, 1000);
        // The horizontal line at y = 0 is the cutting edge; clicking at y = 500 removes the upper
        // half of the vertical line, leaving it from −1000 to 0.
        ctl.Submit("TR"); Click(ox + 6000, 500);   // bấm phần trên đường đứng: cắt bỏ đoạn trên trục hoành
        bool trimTip = Math.Abs(clip.EndPoint.Y - 0) < 1e-9 && Math.Abs(clip.StartPoint.Y + 1000) < 1e-9;
        addLine(6500, -1000, 6500, 0);             // TR vẫn đang mở
        var cb = addLine(5000, -800, 7000, -800);
        int nBefore = doc.Entities.Count();
        // TRIM is still active. The line at y = −800 crosses x = 6000 and x = 6500, and clicking
        // between them at 6250 must shorten it to end at 6000 and add one new line from 6500 to
        // 7000.
        Click(ox + 6250, -800);
        var after = doc.Entities.OfType<Line>().OrderByDescending(e => e.Handle).First();
        bool trimSplit = doc.Entities.Count() == nBefore + 1 && Math.Abs(cb.EndPoint.X - (ox + 6000)) < 1e-9
            && Math.Abs(after.StartPoint.X - (ox + 6500)) < 1e-9 && Math.Abs(after.EndPoint.X - (ox + 7000)) < 1e-9;
        // cắt tròn: bấm nửa trên, còn nửa cung dưới (π → 2π; góc dương ngược chiều như CAD)
        var cir = new Circle() { Center = new XYZ(ox + 9000, 0, 0), Radius = 300 };
        ed.AddEntities(new List<Entity> { cir }, "Thêm đối tượng");
        addLine(8500, 0, 9500, 0);
        // Clicking the top of the R300 circle, with the line through its centre as the edge,
        // replaces the circle with an arc. A null Document means the circle was detached.
        Click(ox + 9000, 300);
        Arc half = doc.Entities.OfType<Arc>().OrderByDescending(e => e.Handle).FirstOrDefault();
        // Taking the remainder modulo 2π accepts an end angle stored as either 2π or 0.
        bool trimArc = cir.Document == null && half != null && Math.Abs(half.Radius - 300) < 1e-9
            && Math.Abs(half.StartAngle - Math.PI) < 1e-9 && Math.Abs(half.EndAngle - 2 * Math.PI) % (2 * Math.PI) < 1e-9;
        ctl.Submit("");   // kết thúc lệnh TRIM
        ok($"TRIM: cắt đầu đường {trimTip}; tách đường giữa hai cạnh cắt thành hai {trimSplit}; " +
           $"tròn → nửa cung dưới (π → 2π) {trimArc}" + (half != null ? $" [{PropModel.F(half.StartAngle)} → {PropModel.F(half.EndAngle)}]" : ""),
            trimTip && trimSplit && trimArc);

        // ── EXTEND + FILLET ──
        var e1 = addLine(11000, 0, 11500, 0);
        addLine(12000, -500, 12000, 500);
        // Clicking near the right end (11450) stretches that end to the vertical line at 12000.
        ctl.Submit("EX"); Click(ox + 11450, 0); ctl.Submit("");
        ok("EXTEND: đầu đường kéo tới đường đứng x = +12000 → " + PropModel.F(e1.EndPoint.X - ox), Math.Abs(e1.EndPoint.X - (ox + 12000)) < 1e-9);
        var f1 = addLine(13000, 0, 13800, 0); var f2 = addLine(14000, 200, 14000, 1000);
        // With radius 0, the horizontal line ending at 13800 and the vertical line starting at y =
        // 200 are both trimmed or extended to meet at the corner (14000, 0).
        ctl.Submit("F"); ctl.Submit("R"); ctl.Submit("0");   // bán kính 0: hai đường gặp ở góc
        Click(ox + 13400, 0); Click(ox + 14000, 600);
        bool fil0 = Math.Abs(f1.EndPoint.X - (ox + 14000)) < 1e-9 && Math.Abs(f2.StartPoint.Y) < 1e-9;
        var d1 = addLine(15000, 0, 16000, 0); var d2 = addLine(16000, 0, 16000, 1000);
        // For the corner at (16000, 0) with R100, the tangent points are (15900, 0) and (16000,
        // 100) and the centre is (15900, 100). The arc runs from 1.5π (pointing down) to 0 or 2π
        // (pointing right).
        ctl.Submit("F"); ctl.Submit("R"); ctl.Submit("100");
        Click(ox + 15400, 0); Click(ox + 16000, 600);
        Arc arc2 = doc.Entities.OfType<Arc>().OrderByDescending(e => e.Handle).First();
        bool filArc = Math.Abs(d1.EndPoint.X - (ox + 15900)) < 1e-9 && Math.Abs(d2.StartPoint.Y - 100) < 1e-9
            && Math.Abs(arc2.Radius - 100) < 1e-9 && Math.Abs(arc2.Center.X - (ox + 15900)) < 1e-9 && Math.Abs(arc2.Center.Y - 100) < 1e-9
            && Math.Abs(arc2.StartAngle - 1.5 * Math.PI) < 1e-9 && Math.Abs(arc2.EndAngle) % (2 * Math.PI) < 1e-9;
        ok($"FILLET R0: hai đường gặp ở góc {fil0}; R100: hai đường lùi 100, cung tâm (15900, 100) R100 từ 270° tới 360° {filArc}" +
           $" [{PropModel.F(arc2.StartAngle)} → {PropModel.F(arc2.EndAngle)}]", fil0 && filArc);

        // ── ARC 3 điểm (gõ tọa độ) ──
        Func<double, double, string> xz = (x, y) => (ox + x).ToString("R", CI) + "," + y.ToString("R", CI);
        // Points (18000, 0), (18100, 100) and (18200, 0) give centre (18100, 0), R100, running
        // counterclockwise from angle 0 through the top to π.
        ctl.Submit("A"); ctl.Submit(xz(18000, 0)); ctl.Submit(xz(18100, 100)); ctl.Submit(xz(18200, 0));
        Arc arcNew = newest() as Arc;
        ok("ARC 3 điểm (trái → đỉnh → phải) → tâm (" + (arcNew != null ? PropModel.F(arcNew.Center.X - ox) + ", " + PropModel.F(arcNew.Center.Y) + ") R " + PropModel.F(arcNew.Radius) + ", " + PropModel.F(arcNew.StartAngle) + " → " + PropModel.F(arcNew.EndAngle) : "?"),
            arcNew != null && Math.Abs(arcNew.Center.X - (ox + 18100)) < Tol && Math.Abs(arcNew.Center.Y) < Tol && Math.Abs(arcNew.Radius - 100) < Tol
            && Math.Abs(arcNew.StartAngle) % (2 * Math.PI) < Tol && Math.Abs(arcNew.EndAngle - Math.PI) < Tol);

        // ── MIRROR: chữ sau khi lật vẫn đọc xuôi ──
        var txt = ed.AddText("ABC", ox, -1000, 100, 0);
        // MIRROR acts on this preselection: the rectangle, the text and the first circle.
        ed.Selection.Clear(); ed.Selection.Add(rec); ed.Selection.Add(txt); ed.Selection.Add(circ);
        int nBeforeMirror = doc.Entities.Count();
        // Reflecting across x = ox + 2000 maps x to 2(ox + 2000) − x. The rectangle at 0..1000
        // goes to 3000..4000, the circle centre at 3000 goes to 1000, and text anchored at 0 ends
        // up right-aligned at 4000 with rotation 0.
        ctl.Submit("MI"); ctl.Submit(xz(2000, -2000)); ctl.Submit(xz(2000, 2000)); ctl.Submit("K");   // mirror qua trục dọc, giữ gốc
        // The three copies are assumed to be the three newest handles.
        var m3 = doc.Entities.OrderByDescending(e => e.Handle).Take(3).ToList();
        var ml = m3.OfType<LwPolyline>().FirstOrDefault();
        var mtxt = m3.OfType<TextEntity>().FirstOrDefault();
        var mcirc = m3.OfType<Circle>().FirstOrDefault();
        bool mOk = doc.Entities.Count() == nBeforeMirror + 3 && ml != null
            && Math.Abs(ml.Vertices.Min(q => q.Location.X) - (2 * (ox + 2000) - rec.Vertices.Max(q => q.Location.X))) < Tol
            && Math.Abs(ml.Vertices.Max(q => q.Location.X) - (2 * (ox + 2000) - rec.Vertices.Min(q => q.Location.X))) < Tol
            && Math.Abs(PolyArea(ml) - 500000) < Tol;
        bool mTxtOk = mtxt != null && Math.Abs(mtxt.Rotation) < 1e-9 && mtxt.HorizontalAlignment == TextHorizontalAlignment.Right
            && Math.Abs(mtxt.AlignmentPoint.X - (ox + 4000)) < 1e-9 && Math.Abs(mtxt.AlignmentPoint.Y + 1000) < 1e-9;
        bool mCircOk = mcirc != null && Math.Abs(mcirc.Center.X - (2 * (ox + 2000) - circ.Center.X)) < Tol;
        ok("MIRROR qua x = +2000 (giữ gốc): chữ nhật sang [3000, 4000] " + mOk + "; chữ \"ABC\" đọc xuôi (góc 0, căn phải tại 4000) " + mTxtOk + "; tròn tâm 3000 → 1000 " + mCircOk + " — " + ctl.Message,
            mOk && mTxtOk && mCircOk);
        sb.AppendLine(ml!.Handle.ToString("X") + " " + 0.5.ToString("R", CI));   // bản mirror: chữ nhật vẫn 0.5

        // ── hoàn tác/làm lại nhiều bước ──
        int undone = 0;
        // Undoing every step must return the entity count to baseCount; the redo loop then
        // restores everything before saving.
        while (ed.CanUndo) { ed.Undo(); undone++; }
        ok("hoàn tác " + undone + " bước: số đối tượng " + doc.Entities.Count() + " (gốc " + baseCount + ")", doc.Entities.Count() == baseCount);
        while (ed.CanRedo) ed.Redo();

        string outDwg = Path.Combine(dir, stem + "_ve.dwg");
        DalmerixCad.Save(doc, outDwg);
        // Reading the saved file back with ACadSharp's DwgReader checks that the written DWG holds
        // the same number of entities as memory.
        var reread = ACadSharp.IO.DwgReader.Read(outDwg, new ACadSharp.IO.DwgReaderConfiguration());
        ok($"ghi DWG + đọc lại: {reread.Entities.Count()} đối tượng (trong bộ nhớ {doc.Entities.Count()})", reread.Entities.Count() == doc.Entities.Count());
        // The .expect file holds one line per checked closed shape: the rectangle, both rectangle
        // offsets, the R300 circle, the shapes offset from the tab and dumbbell outlines, and the
        // mirrored rectangle.
        File.WriteAllText(Path.Combine(dir, stem + "_ve.expect"), sb.ToString());
        log.AppendLine(bad == 0 ? "ĐẠT" : $"LỖI {bad}");
        return bad == 0 ? 0 : 1;
    }
}
