/*
 * Runs a headless self-check of wall joining (KtJoin), column cutting (KtColumns) and door hosting
 * on a drawing opened from input, logging one OK or BAD line per check. Test walls are drawn by
 * the local helper s at offset (ox, oy), and oy moves up 6000 per scenario so the setups never
 * touch. Every change goes through the editor ed, so the run can finally undo everything, redo it,
 * save a DWG and read it back. The handle and area of each result region are collected into an
 * .expect file next to the DWG.
 */
using System.Text;
using ACadSharp.Entities;
using SkiaSharp;
using static Dalmerix.Studio.PolyOps;

namespace Dalmerix.Studio;

public static partial class HeadlessDyn
{
    /// <summary>
    /// Returns 0 when no ok check failed and 1 otherwise; writes stem_kt2.dwg and stem_kt2.expect
    /// into dir.
    /// </summary>
    public static int Kt2Run(string input, string dir, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        string stem = Path.GetFileNameWithoutExtension(input);
        var doc = DalmerixCad.Open(input);
        var ed = new CadEditor(doc, CadScene.From(doc, stem));
        int bad = 0; var expect = new StringBuilder();
        // Each call logs one line and counts failures in bad, which drives both the final verdict
        // line and the return code.
        void ok(string what, bool cond) { log.AppendLine((cond ? "  OK " : "  BAD ") + what); if (!cond) bad++; }
        // Baseline entity count, compared after all steps are undone.
        int n0 = doc.Entities.Count();
        // Boxes are read as [minX, minY, maxX, maxY] (see the overlap test below), so test
        // geometry starts 20000 right of the drawing's furthest edge; an empty drawing gives ox =
        // 20000.
        double ox = doc.Entities.Select(KtModel.Box).Where(b => b != null).Select(b => b[2]).DefaultIfEmpty(0).Max() + 20000;
        double oy = 0;
        // s reads oy at call time, so setting oy before a scenario shifts all its walls; it
        // returns the first entity KtWalls.Make created.
        Func<double, double, double, double, Entity> s = (a, b, c, d) => { KtWalls.Make(ed, new[] { new CSMath.XY(ox + a, oy + b), new CSMath.XY(ox + c, oy + d) }, false, new WallOpts(), out var m); return m[0]; };

        // ===== NTUONG chữ L =====
        var w1 = s(0, 0, 3000, 0); var w2 = s(0, 0, 0, 3000);
        // The expected areas below assume 200-wide walls centred on their lines: the L legs
        // overlap by 100 × 100 = 10000, so 1200000 means the join also filled the outer corner
        // square.
        string cc1 = KtJoin.Run(ed, new[] { w1, w2 }, 1);
        // The join result is taken as the wall Region with the largest handle, i.e. the newest
        // one.
        Entity firstC = doc.Entities.OfType<Region>().Where(KtModel.IsWall).OrderByDescending(r => r.Handle).First();
        double a0 = RegArea(firstC);
        // Exactly one hatch must name the new region as its KT_OWNER.
        int h0 = KtModel.Build(doc).RefsTo(firstC, "KT_OWNER").OfType<Hatch>().Count();
        ok(string.Format(CI, "NTUONG chữ L: {0} — diện tích {1:0.###} (cần 1200000 có vá góc), hatch {2}, tường cũ đã xóa {3}",
            cc1, a0, h0, w1.Document == null && w2.Document == null),
            Math.Abs(a0 - 1200000) < 1 && h0 == 1 && w1.Document == null);
        // Each expect line holds the hex handle and area / 1e6 in round-trip "R" format.
        expect.AppendLine(firstC.Handle.ToString("X") + " " + (a0 / 1e6).ToString("R", CI));
        // Undo must restore both walls and drop the region; Redo re-applies the join so the L
        // stays in the drawing.
        ed.Undo(); ok("hoàn tác NTUONG: hai tường cũ trở lại, vùng hợp mất",
            w1.Document == doc && w2.Document == doc && firstC.Document == null);
        ed.Redo();

        // ===== NTUONG chữ T =====
        oy = 6000;
        // hostB meets hostA's middle; the overlap is 200 × 100 = 20000, and a T gets no corner
        // patch, giving 1180000.
        var hostA = s(0, 0, 3000, 0); var hostB = s(1500, 0, 1500, 3000);
        string cc2 = KtJoin.Run(ed, new[] { hostA, hostB }, 1);
        Entity firstD = doc.Entities.OfType<Region>().Where(KtModel.IsWall).OrderByDescending(r => r.Handle).First();
        double a1 = RegArea(firstD);
        ok(string.Format(CI, "NTUONG chữ T: {0} — diện tích {1:0.###} (cần 600000 + 600000 − 20000 = 1180000, không vá)", cc2, a1),
            Math.Abs(a1 - 1180000) < 1);
        expect.AppendLine(firstD.Handle.ToString("X") + " " + (a1 / 1e6).ToString("R", CI));

        // ===== TTCOT tường thường + cột =====
        oy = 12000;
        var w3 = s(0, 0, 3000, 0);
        double a2 = RegArea(w3);
        // A 300 square centred 125 above the wall line spans y from -25 to 275, overlapping the
        // wall band (-100 to 100) by 125 × 300 = 37500.
        KtColumns.Make(ed, new ColumnOpts { Size = 300 }, ox + 1500, oy + 125, out var col1);
        var hatch1 = KtModel.Build(doc).RefsTo(col1, "KT_OWNER").OfType<Hatch>().FirstOrDefault();
        ok("CỘT: LWPOLYLINE 4 đỉnh trên KT-COT + hatch SOLID KT_OWNER",
            col1 is LwPolyline lp && lp.Vertices.Count == 4 && col1.Layer.Name == "KT-COT" && hatch1 != null && hatch1.IsSolid);
        // Wall and column are passed together; the cut must replace w3 with a new region carrying
        // one hatch.
        string cc3 = KtColumns.CutWalls(ed, new[] { w3, col1 });
        Entity firstE = doc.Entities.OfType<Region>().Where(KtModel.IsWall).OrderByDescending(r => r.Handle).First();
        double a3 = RegArea(firstE);
        int h3 = KtModel.Build(doc).RefsTo(firstE, "KT_OWNER").OfType<Hatch>().Count();
        ok(string.Format(CI, "TTCOT tường thường: {0} — diện tích {1:0.###} → {2:0.###} (giảm {3:0.###}, cần 300 × 125 = 37500), hatch mới {4}, tường cũ xóa {5}",
            cc3, a2, a3, a2 - a3, h3, w3.Document == null),
            Math.Abs((a2 - a3) - 37500) < 1 && h3 == 1 && w3.Document == null);
        expect.AppendLine(firstE.Handle.ToString("X") + " " + (a3 / 1e6).ToString("R", CI));

        // ===== TTCOT tường có cửa + cột: diện tích giảm đúng, cửa vẫn trỏ tường nguồn cũ,
        //      nguồn liên kết giữ handle =====
        oy = 18000;
        var hostH = s(0, 0, 4000, 0);
        var bundle = KtDoors.Samples(Path.Combine(KtDoors.FindLibrary(), "door.dwg"))
            .First(s => KtDoors.Norm(s.View ?? "").StartsWith("MAT BANG") && s.Name.Contains("1 cánh"));
        var o1 = DoorOpts.For(1); o1.Width = 800;
        string plc = KtDoors.Place(ed, bundle, o1, hostH, ox + 2000, oy + 100, out var door1);
        // The door's KT_HOST handle points at the source wall, not the shown one.
        var hSrc = door1 != null ? doc.GetCadObject(Kx.Handle(door1, "KT_HOST")) as Entity : null;
        double aSrc = hSrc != null ? RegArea(hSrc) : 0;
        KtColumns.Make(ed, new ColumnOpts { Round = true, Size = 300 }, ox + 300, oy + 120, out var colH);
        // The shown wall is the entity whose KT_HOSTW refers to the source; this is what the
        // column cut is applied to.
        var hContig = KtModel.Build(doc).RefsTo(hSrc, "KT_HOSTW").FirstOrDefault();
        double aContig0 = hContig != null ? RegArea(hContig) : 0;
        string ccH = KtColumns.CutWalls(ed, new[] { hContig, colH });
        // Areas are re-read after the cut: the source must keep its handle and lose the column
        // area too.
        double aSrc1 = RegArea(hSrc);
        var hContig1 = KtModel.Build(doc).RefsTo(hSrc, "KT_HOSTW").FirstOrDefault();
        double aContig1 = hContig1 != null ? RegArea(hContig1) : 0;
        // A 64-vertex polygon for the round column (radius 150 at ox+300, oy+120) gives the
        // expected reduction dSrc; both source and shown wall must shrink by it within 1.
        var ring = new double[128];
        for (int i = 0; i < 64; i++)
        {
            double t = i * Math.PI / 32;
            ring[2 * i] = ox + 300 + 150 * Math.Cos(t);
            ring[2 * i + 1] = oy + 120 + 150 * Math.Sin(t);
        }
        double dSrc = aSrc - Area(Difference(KtEdit.Loops(hSrc), new[] { new[] { ring } }));
        ok(string.Format(CI, "TTCOT tường có cửa ({0}): {1} — nguồn {2:0.###} → {3:0.###} (giảm {4:0.###} = phần cột chung {5:0.###}), tường hiện {6:0.###} → {7:0.###} (cùng giảm), handle nguồn giữ {8}, cửa vẫn trỏ nguồn {9}",
            plc ?? "đặt cửa ok", ccH, aSrc, aSrc1, aSrc - aSrc1, dSrc, aContig0, aContig1,
            hSrc != null && hSrc.Document == doc, door1 != null && Kx.Handle(door1, "KT_HOST") == hSrc?.Handle),
            plc == null && hSrc != null && Math.Abs((aSrc - aSrc1) - dSrc) < 1
            && Math.Abs((aContig0 - aContig1) - dSrc) < 1 && hSrc.Document == doc);
        if (hContig1 != null) expect.AppendLine(hContig1.Handle.ToString("X") + " " + (aContig1 / 1e6).ToString("R", CI));

        // ===== NTUONG tường liên kết: chữ L có cửa =====
        oy = 24000;
        var hA = s(0, 0, 3000, 0); var hB = s(0, 0, 0, 3000);
        // Both doors reuse o1 (width 800), so each leg becomes a linked source/shown pair.
        KtDoors.Place(ed, bundle, o1, hA, ox + 1500, oy + 100, out var dA);
        KtDoors.Place(ed, bundle, o1, hB, ox + 100, oy + 1500, out var dB);
        var wA = KtModel.Build(doc).RefsTo(doc.GetCadObject(Kx.Handle(dA, "KT_HOST")) as Entity, "KT_HOSTW").First();
        var wB = KtModel.Build(doc).RefsTo(doc.GetCadObject(Kx.Handle(dB, "KT_HOST")) as Entity, "KT_HOSTW").First();
        // The join is run on the shown walls; the check then expects one new source (1190000, no
        // corner patch) that both doors point at.
        string ccZ = KtJoin.Run(ed, new[] { wA, wB }, 1);
        var hostAe = dA.Document == doc ? doc.GetCadObject(Kx.Handle(dA, "KT_HOST")) as Entity : null;
        bool sharedSrc = hostAe != null && dB.Document == doc && Kx.Handle(dB, "KT_HOST") == hostAe.Handle;
        double aS = hostAe != null ? RegArea(hostAe) : 0;
        var shown = hostAe != null ? KtModel.Build(doc).RefsTo(hostAe, "KT_HOSTW").FirstOrDefault() : null;
        double a20 = shown != null ? RegArea(shown) : 0;
        // step is the door's CHIEU RONG value; the shown wall should be the source minus 2 × step
        // × 200, e.g. 870000 if step were 800.
        double step = DynBlock.Props(dA).First(x => KtDoors.Norm(x.Name) == "CHIEU RONG").Value;
        ok(string.Format(CI, "NTUONG tường đã liên kết (chữ L, 2 cửa): {0} — nguồn mới {1:0.###} (cần 1190000, không vá), hai cửa cùng trỏ nguồn mới {2}, tường hiện {3:0.###} (= nguồn − 2 × {4} × 200 = {5:0.###})",
            ccZ, aS, sharedSrc, a20, step, 1190000 - 2 * step * 200),
            sharedSrc && Math.Abs(aS - 1190000) < 1
            && Math.Abs(a20 - (1190000 - 2 * step * 200)) < 1);
        if (shown != null) expect.AppendLine(shown.Handle.ToString("X") + " " + (a20 / 1e6).ToString("R", CI));

        // ===== NTUONG tường thật liên kết / chưa liên kết (B.8) =====
        var walls = doc.Entities.Where(e => KtModel.IsWall(e) && (e is LwPolyline || e is Region)).ToList();
        // Boxes are cached by reference so each wall is measured once.
        var bb = walls.ToDictionary(e => (object)e, KtModel.Box, ReferenceEqualityComparer.Instance);
        foreach (bool linked in new[] { false, true })
        {
            Entity A = null, B = null;
            // The A == null conditions end both loops at the first matching pair.
            for (int i = 0; i < walls.Count && A == null; i++)
                for (int j = i + 1; j < walls.Count && A == null; j++)
                {
                    var x = walls[i]; var y = walls[j];
                    var bx = bb[x]; var by = bb[y];
                    // Skips walls at or right of ox - 10000, i.e. the test geometry built above.
                    if (bx == null || by == null || bx[0] > ox - 10000) continue; // bộ dựng phía trên
                    // Both walls must be linked (non-zero KT_HOSTW) or both unlinked, matching
                    // this pass.
                    if ((Kx.Handle(x, "KT_HOSTW") != 0, Kx.Handle(y, "KT_HOSTW") != 0) != (linked, linked)) continue;
                    // Boxes must overlap within 1 unit before the costlier polygon union.
                    if (bx[2] < by[0] - 1 || by[2] < bx[0] - 1 || bx[3] < by[1] - 1 || by[3] < bx[1] - 1) continue;
                    if (linked && KtModel.Build(doc).RefsTo(x, "KT_FINISH_OWNER").Any()) continue;
                    var lx = KtEdit.Loops(KtDoors.SourceOf(doc, x) ?? x);
                    var ly = KtEdit.Loops(KtDoors.SourceOf(doc, y) ?? y);
                    // Touching means the union of their source loops forms a single piece.
                    if (Union(new[] { lx, ly }).Count != 1) continue;
                    A = x; B = y;
                }
            // A missing pair is logged but not counted as a failure.
            if (A == null) { log.AppendLine("      (không có cặp tường thật " + (linked ? "đã" : "chưa") + " liên kết chạm nhau)"); continue; }
            var rowA = KtDoors.SourceOf(doc, A); var rowB = KtDoors.SourceOf(doc, B);
            var bnd = KtModel.Build(doc);
            // Doors are counted on the sources, not twice when both walls share one.
            int doors0 = (rowA != null ? bnd.RefsTo(rowA, "KT_HOST").Count() : 0)
                + (rowB != null && rowB != rowA ? bnd.RefsTo(rowB, "KT_HOST").Count() : 0);
            double areaIn = Area(Union(new[] { KtEdit.Loops(rowA ?? A), KtEdit.Loops(rowB ?? B) }));
            string nameA = A.Handle.ToString("X"); string nameB = B.Handle.ToString("X");
            string cc = KtJoin.Run(ed, new[] { A, B }, 1);
            Entity firstR = doc.Entities.OfType<Region>().Where(KtModel.IsWall).OrderByDescending(r => r.Handle).First();
            Entity after = KtDoors.SourceOf(doc, firstR);
            double aAfter = RegArea(after ?? firstR);
            int doors1 = after != null ? KtModel.Build(doc).RefsTo(after, "KT_HOST").Count() : 0;
            // Passes when both inputs are deleted, the area matches the input union within max(1,
            // 1e-9 × area), and no door is lost.
            ok(string.Format(CI, "NTUONG tường thật {0} + {1} ({2}): {3} — diện tích {4} {5:0.###} (hợp đầu vào {6:0.###}), cửa {7} → {8}",
                nameA, nameB, linked ? "đã liên kết" : "chưa liên kết", cc, after != null ? "nguồn mới" : "vùng",
                aAfter, areaIn, doors0, doors1),
                A.Document == null && B.Document == null && Math.Abs(aAfter - areaIn) <= Math.Max(1.0, areaIn * 1e-9) && doors1 == doors0);
            expect.AppendLine(firstR.Handle.ToString("X") + " " + (RegArea(firstR) / 1e6).ToString("R", CI));
        }

        // ===== hoàn tác sạch + lưu DWG =====
        int undos = 0;
        // Undoing every step must return to the original entity count; redo then restores all
        // results for saving.
        while (ed.CanUndo) { ed.Undo(); undos++; }
        ok("hoàn tác " + undos + " bước: số đối tượng " + doc.Entities.Count() + " (gốc " + n0 + ")",
            doc.Entities.Count() == n0);
        while (ed.CanRedo) ed.Redo();
        string outp = Path.Combine(dir, stem + "_kt2.dwg");
        DalmerixCad.Save(doc, outp);
        // The file is read back with ACadSharp directly, so the round trip is checked apart from
        // the DalmerixCad loader.
        var rt = ACadSharp.IO.DwgReader.Read(outp);
        // Passes when the reread file holds as many entities as the in-memory document.
        ok("ghi DWG + đọc lại: " + (rt.Entities.Count() == doc.Entities.Count()) + " ("
            + rt.Entities.Count() + " đối tượng)", rt.Entities.Count() == doc.Entities.Count());
        File.WriteAllText(Path.Combine(dir, stem + "_kt2.expect"), expect.ToString());
        log.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        return bad == 0 ? 0 : 1;
    }
}
