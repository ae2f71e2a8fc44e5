namespace Dalmerix.Studio;

using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

/// <summary>Lệnh bản vẽ kiến trúc: đầu trục, hatch hàng loạt, xóa/cắt tường KT.</summary>
public static partial class ScriptCmds
{
    /// <summary>ĐẦU TRỤC HAI VÒNG (lệnh DTRUC): đặt liên tiếp đầu trục tại các điểm bấm, tên tự tăng;
    /// kích thước nhập theo mm giấy, nhân tỉ lệ bản vẽ.</summary>
    static IEnumerable<Ask> KtAxisHead(ScriptCtx c)
    {
        var v = SimpleForm.Ask("Đầu trục hai vòng (DTRUC)", "dtruc", new[] {
            SimpleForm.Field.Text("label", "Tên trục (tự tăng sau mỗi lần đặt: A → B, 1 → 2)", "1"),
            SimpleForm.Field.Num("axisheight", "Cao chữ tên trục (mm giấy)", KtPaper("axisplan")),
            SimpleForm.Field.Num("diameter", "Đường kính vòng ngoài (mm giấy)", 10.0),
            SimpleForm.Field.Num("ringgap", "Khe hai vòng (mm giấy; 0 = một vòng)", 0.6),
            SimpleForm.Field.Num("tick", "Vạch ra ngoài vòng (mm giấy)", 3.0) }, null, "Đặt đầu trục");
        if (v == null) yield break;
        double f = KtDims.Scale(c.Doc);
        string lab = v.S("label"); int n = 0;
        double r = 0.5 * f * v.N("diameter", 10), h = f * v.N("axisheight", KtPaper("axisplan")),
            gap = f * v.N("ringgap", 0.6), tick = f * v.N("tick", 3);
        while (true)
        {
            var a = c.Point("tâm đầu trục " + lab + " [N = đổi tên] (Enter = xong)", null, "N");
            a.Tip = (x, y) => lab;
            yield return a;
            if (c.R.None) break;
            if (c.R.Is("N")) { yield return c.Text("tên trục", lab); if (!c.R.None)
                { if (!string.IsNullOrWhiteSpace(c.R.Text)) lab = c.R.Text.Trim(); } continue; }
            c.Ed.AddEntities(AxisHead(c.Doc, c.R.X, c.R.Y, lab, r, h, gap, tick), "Đầu trục " + lab);
            // The label only advances after a head is placed, so renaming or cancelling does not
            // use up a name.
            lab = NextStr(lab); n++;
        }
        if (n > 1) c.Note("Đã đặt " + n + " đầu trục.");
    }

    /// <summary>HATCH HÀNG LOẠT (lệnh HTG): gạch từng CIRCLE / LWPOLYLINE kín được chọn, tùy chọn xoay 90°
    /// xen kẽ giữa các vùng; đối tượng không hợp lệ bị bỏ qua.</summary>
    static IEnumerable<Ask> KtBatchHatch(ScriptCtx c)
    {
        // The spacing remembered from the last run is used first. The document default is only the
        // fallback when none has been set yet.
        if (htgGap <= 0) htgGap = KtWalls.DefaultGap(c.Doc);
        if (Dlg.HasUi)                                  // chọn mẫu, khoảng cách và góc gạch
        {
            var f = new HatchDialog(null, htgMat, htgGap, htgAng, null, 1, false, null) { Title = "Hatch hàng loạt (HTG) — chọn mẫu" };
            if (Dlg.ShowModal(f, null) != true) yield break;
            htgMat = f.Mat; if (f.Gap > 0) htgGap = f.Gap; htgAng = f.Angle;
        }
        yield return c.Key("xoay 90° xen kẽ giữa các vùng? [C = có / K = không]", "C K", c.Mem("alt") > 0 ? "C" : "K");
        if (c.R.None) yield break;
        bool alt = c.R.Is("C"); c.SetMem("alt", alt ? 1 : 0);
        yield return c.Select("chọn CIRCLE / LWPOLYLINE kín, không có lỗ rỗng, rồi Enter");
        var loops = (c.R.Sel ?? new()).Where(e => (e is Circle && e is not Arc) || e is LwPolyline).ToList();
        // Anything selected that is not a circle or lightweight polyline counts as skipped. Arcs
        // are excluded because they are also Circles.
        int done = 0, skip = (c.R.Sel ?? new()).Count - loops.Count; var made = new List<Entity>();
        foreach (var e in loops)
        {
            bool closed;
            var s = Curves.Of(e, out closed);
            // Open shapes and shapes with almost no area (|area| < 1e-8) are skipped instead of
            // producing an empty hatch.
            if (s == null || !closed || Math.Abs(SignedArea(s)) < 1e-8) { skip++; continue; }
            // A circle becomes two half-circle arcs, so the boundary path has two edges instead of
            // one full turn.
            if (e is Circle) { var b = s[0]; s = new List<Seg> { Seg.Arc(b.Cx, b.Cy, b.R, 0, Math.PI), Seg.Arc(b.Cx, b.Cy, b.R, Math.PI, Math.PI) }; }
            var h = new Hatch { IsAssociative = false, Layer = KtWalls.EnsureLayer(c.Doc, "KT-HATCH") };
            // With alternation on, every second hatch made (1st, 3rd… from zero) turns 90°.
            // Skipped shapes do not count toward this.
            KtPatterns.Apply(h, htgMat, htgGap, htgAng + (alt && done % 2 == 1 ? Math.PI / 2 : 0), new XY(0, 0));
            h.Paths.Add(HatchBoundary.ToPath(s, true));
            made.Add(h); done++;
        }
        if (made.Count > 0) c.Ed.AddEntities(made, "Hatch hàng loạt");
        c.Note("Đã xử lý: " + done + "; bỏ qua: " + skip + ".");
    }

    // =================================================================== XÓA / CẮT TƯỜNG (XTUONG)
    // Bấm vào giữa bức tường: cắt bỏ đoạn tường tại điểm bấm (cả nguồn tường lẫn nét tường), kèm cửa
    // nằm trong đoạn đó và nhãn mã cửa; vữa nền / vữa trát cắt theo; tường hết diện tích thì xóa hẳn.
    static void RegKtWall()
    {
        Reg("XTUONG", "XÓA BỨC TƯỜNG", "XTUONG XOATUONG", KtWallErase);
        Reg("CNHT", "CẬP NHẬT HATCH KT", "CNHT", KtHatchRefresh);
        Reg("SCHEP", "TÁCH NGUỒN MẶT BẰNG CHÉP", "SCHEP", KtAdoptCopies);
        Reg("CNNET", "CẬP NHẬT NÉT / LỚP KT", "CNNET", KtRefreshNets);
    }

    /// <summary>Đối tượng nằm trên lớp bị khóa?</summary>
    static bool KtLocked(Entity e)
        => e.Layer != null && (e.Layer.Flags & LayerFlags.Locked) != 0;

    /// <summary>Toạ độ điểm (x,y) trong hệ local gốc (ox,oy) xoay góc a.</summary>
    static double[] KtLocal(double x, double y, double ox, double oy, double a)
    {
        double dx = x - ox, dy = y - oy;
        return new[] { dx * Math.Cos(a) + dy * Math.Sin(a), dy * Math.Cos(a) - dx * Math.Sin(a) };
    }
    static double[] KtWorld(double ox, double oy, double lx, double ly, double a)
        => new[] { ox + lx * Math.Cos(a) - ly * Math.Sin(a), oy + lx * Math.Sin(a) + ly * Math.Cos(a) };

    /// <summary>Điểm nằm trong vùng theo quy tắc chẵn-lẻ (số vòng chứa điểm là lẻ)?</summary>
    static bool InsideLoops(List<double[]> loops, double x, double y)
    {
        int k = 0; foreach (var l in loops) if (KtWalls.Inside(l, x, y)) k++;
        return k % 2 == 1;
    }
    static bool NearBox5(Entity e, double x, double y, double pad)
    {
        var b = KtModel.Box(e);
        return b != null && x >= b[0] - pad && x <= b[2] + pad && y >= b[1] - pad && y <= b[3] + pad;
    }

    /// <summary>Đoạn liền mạch dọc trục local quanh vị trí up, ghép từ các cạnh song song nằm ở độ lệch v
    /// (sai số 0,5): trả [min, max].</summary>
    static double[] XtRun(List<double[]> segs, double ox, double oy, double a, double v, double up)
    {
        var spans = new List<double[]>();
        foreach (var s in segs)
        {
            // Keeps only edges parallel to the wall direction a: sin(angle difference) below 0.002
            // accepts edges within about 0.11° either way, including ones drawn in the opposite
            // direction.
            if (Math.Abs(Math.Sin(Math.Atan2(s[3] - s[1], s[2] - s[0]) - a)) >= 0.002) continue;
            var p = KtLocal(s[0], s[1], ox, oy, a); var q = KtLocal(s[2], s[3], ox, oy, a);
            // Only edges at local offset v (±0.5) belong to this face of the wall; edges on the
            // other face or on cross walls are ignored.
            if (Math.Abs(p[1] - v) >= 0.5) continue;
            spans.Add(new[] { Math.Min(p[0], q[0]), Math.Max(p[0], q[0]) });
        }
        // Starts as the single point up and grows by any span that touches or overlaps it within
        // 0.5. It repeats until nothing grows, so spans can join in any order. Example: spans
        // [0,400], [399.7,900] and up=100 give [0,900].
        var run = new[] { up, up }; bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var sp in spans)
                if (sp[0] <= run[1] + 0.5 && sp[1] >= run[0] - 0.5 && (sp[0] < run[0] - 1e-6 || sp[1] > run[1] + 1e-6))
                    { run[0] = Math.Min(run[0], sp[0]); run[1] = Math.Max(run[1], sp[1]); grew = true; }
        }
        return run;
    }

    static double SegDist(double[] s, double x, double y)
    {
        double ax = s[2] - s[0], ay = s[3] - s[1], den = ax * ax + ay * ay;
        // u is the projection parameter clamped to [0,1], so the distance is measured to the
        // nearest end when the foot falls outside the segment. A zero-length segment (den = 0)
        // uses its start point.
        double u = den > 0 ? Math.Max(0, Math.Min(1, ((x - s[0]) * ax + (y - s[1]) * ay) / den)) : 0;
        double dx = s[0] + u * ax - x, dy = s[1] + u * ay - y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Phân tích một bức tường tại điểm bấm: cạnh gần nhất, mặt đối diện, độ dày và đoạn tường
    /// liền mạch ở cả hai mặt — trả 4 đỉnh hình cắt (nới 1 mm ra ngoài mỗi mặt) theo toạ độ world cùng
    /// độ dày, chiều dài và góc. Điểm bấm ở chỗ giao tường thì báo lỗi, không đoán.</summary>
    static XtPiece XtFind(List<double[]> loops, double px, double py)
    {
        var segs = new List<double[]>();
        foreach (var lp in loops)
        {
            int m = lp.Length / 2;
            for (int i = 0; i < m; i++)
            {
                int j = (i + 1) % m;
                var s = new[] { lp[2 * i], lp[2 * i + 1], lp[2 * j], lp[2 * j + 1] };
                // Edges shorter than 1 are dropped so tiny slivers cannot become the seed edge or
                // break a run.
                if (Math.Sqrt((s[2] - s[0]) * (s[2] - s[0]) + (s[3] - s[1]) * (s[3] - s[1])) >= 1) segs.Add(s);
            }
        }
        if (segs.Count == 0) return new XtPiece { Err = "Tường không có đường bao." };
        // The edge nearest the click sets the local frame. Its start point is the origin and its
        // direction is the local x axis.
        var seed = segs.OrderBy(s => SegDist(s, px, py)).First();
        double a = Math.Atan2(seed[3] - seed[1], seed[2] - seed[0]);
        double px0 = seed[0], py0 = seed[1];
        var lpq = KtLocal(px, py, px0, py0, a);                          // (dọc cạnh, pháp tuyến)
        double pn = lpq[1];
        var probe = KtWorld(px0, py0, lpq[0], 5, a);                     // điểm thử lệch 5 mm theo pháp tuyến
        // The inward side of the seed edge: if the click is more than 2 off the edge, its side
        // decides. Otherwise a probe 5 along the +normal is tested against the loops, and if it
        // lies outside, inward is taken to be the -normal side.
        double inSign = pn > 2 ? 1 : pn < -2 ? -1 : (InsideLoops(loops, probe[0], probe[1]) ? 1 : -1);
        double? v = null;                                               // mặt đối diện: cạnh song song gần nhất phía trong
        foreach (var s in segs)
        {
            if (Math.Abs(Math.Sin(Math.Atan2(s[3] - s[1], s[2] - s[0]) - a)) >= 0.002) continue;
            var p = KtLocal(s[0], s[1], px0, py0, a); var q = KtLocal(s[2], s[3], px0, py0, a);
            double m = p[1];
            // The opposite face must lie on the inward side, beyond both the click and 0.5 from
            // the seed edge. This stops the seed edge itself, or a collinear edge, being taken as
            // the far face.
            if (inSign * m <= Math.Max(0.5, inSign * pn)) continue;      // phải xa hơn điểm bấm, cùng phía
            // The opposite edge must cover the click's position along the wall, within 0.5.
            if (Math.Min(p[0], q[0]) > lpq[0] + 0.5 || Math.Max(p[0], q[0]) < lpq[0] - 0.5) continue;
            if (v == null || Math.Abs(m) < Math.Abs(v.Value)) v = m;
        }
        if (v == null) return new XtPiece { Err = "Không tìm thấy mép đối diện của tường tại điểm bấm." };
        // A "thickness" over 1000 means the nearest parallel edge belongs to another wall, so the
        // command refuses and asks for another click.
        if (Math.Abs(v.Value) > 1000) return new XtPiece { Err = "Tường dày hơn 1000 mm tại điểm bấm — bấm lại vào giữa bức tường cần xóa." };
        var run0 = XtRun(segs, px0, py0, a, 0, lpq[0]);
        var run1 = XtRun(segs, px0, py0, a, v.Value, lpq[0]);
        // The removed length is the overlap of both faces' runs, so a cross wall that interrupts
        // either face limits the cut to the shorter side.
        double l0 = Math.Max(run0[0], run1[0]), l1 = Math.Min(run0[1], run1[1]);
        // The cutter reaches 1 past each face so the subtraction leaves no hairline slivers along
        // the faces.
        double n0 = Math.Min(0, v.Value) - 1, n1 = Math.Max(0, v.Value) + 1;
        // Under 10 of shared length means the click is at a wall junction. The command reports
        // this instead of guessing which wall was meant.
        if (l1 - l0 < 10) return new XtPiece { Err = "Điểm bấm nằm ở chỗ giao tường — bấm vào giữa đoạn tường cần xóa." };
        var pts = new double[8]; int k = 0;
        foreach (var pt in new[] { new[] { l0, n0 }, new[] { l1, n0 }, new[] { l1, n1 }, new[] { l0, n1 } })
        { var w = KtWorld(px0, py0, pt[0], pt[1], a); pts[k++] = w[0]; pts[k++] = w[1]; }
        return new XtPiece { Pts = pts, Thick = Math.Abs(v.Value), Len = l1 - l0, A = a };
    }

    /// <summary>Nới hình cắt ra hai phía pháp tuyến thêm m mỗi bên.</summary>
    static double[] XtGrow(double[] p, double m, double a)
    {
        // Offsets along local -normal: points 0-1 (the n0 side built in XtFind) move by -m·normal
        // and points 2-3 by +m·normal. When v>0 this moves both long sides outward by m, widening
        // the cutter by 2m in total.
        double ox = Math.Cos(a - Math.PI / 2) * m, oy = Math.Sin(a - Math.PI / 2) * m;
        return new[] { p[0] + ox, p[1] + oy, p[2] + ox, p[3] + oy, p[4] - ox, p[5] - oy, p[6] - ox, p[7] - oy };
    }

    /// <summary>Phần còn lại của đối tượng sau khi trừ đa giác cắt.</summary>
    static List<AcisWriter.Face> XtCut(Entity e, double[] cutter)
        => PolyOps.Difference(KtEdit.Loops(e), new IEnumerable<double[]>[] { new[] { cutter } });

    /// <summary>Cửa có tâm nằm trong hình cắt: trả cửa cùng nhãn mã cửa của nó để xóa theo.</summary>
    static List<Entity> XtDoors(CadDocument doc, IEnumerable<Insert> doors, double[] pts)
    {
        var del = new List<Entity>();
        foreach (var d in doors)
        {
            string sub;
            var f = KtEdit.Footprint(d, 0, out sub);
            // A door counts when the centre of its footprint (midpoint of corners 0 and 2) lies
            // inside the cutter. Its code labels are found by the KT_DOOR_LABEL handle.
            if (f == null || !KtWalls.Inside(pts, (f[0] + f[4]) / 2, (f[1] + f[5]) / 2)) continue;
            del.Add(d); del.AddRange(doc.Entities.OfType<TextEntity>().Where(t => Kx.Handle(t, "KT_DOOR_LABEL") == d.Handle));
        }
        return del;
    }

    /// <summary>Xóa/cắt mọi tường chứa điểm bấm — lệnh XTUONG (CadEditor).</summary>
    static string XtOne(CadEditor ed, double px, double py)
    {
        var doc = ed.Doc; var m = KtModel.Build(doc);
        // 1) Tường và nguồn tường có đường bao chứa điểm bấm.
        var walls = doc.Entities.Where(e => KtModel.IsWall(e) && !e.IsInvisible && NearBox5(e, px, py, 5)
            && InsideLoops(KtEdit.Loops(e), px, py)).ToList();
        var srcs = doc.Entities.Where(e => KtModel.IsSource(e) && NearBox5(e, px, py, 5)
            && InsideLoops(KtEdit.Loops(e), px, py)).ToList();
        var cors = new List<Entity>();
        foreach (var e in walls)
        {
            // A wall outline that has a source goes through its source, added once only. Only
            // outlines without a source are cut directly.
            var s = KtDoors.SourceOf(doc, e);
            if (s != null) { if (!srcs.Contains(s)) srcs.Add(s); }
            else cors.Add(e);
        }
        if (srcs.Count == 0 && cors.Count == 0)
            return "!Không có tường KT tại điểm bấm (tường vẽ bằng TUONG, lớp KT-TUONG). Đối tượng khác: xóa bằng ERASE như thường.";
        // 2) Kiểm tra mọi tường trước khi sửa; lỗi hay lớp khóa → báo, không sửa gì.
        XtPiece p0 = null; int nDoor = 0;
        var hits = new List<Tuple<Entity, XtPiece>>();
        // All walls are checked before any edit, so a single error or locked layer returns with
        // nothing changed in the document.
        foreach (var e in srcs.Concat(cors))
        {
            var p = XtFind(KtEdit.Loops(e), px, py);
            if (p.Err != null) return "!" + p.Err;
            if (KtLocked(e)) return "!Lớp của tường bị khóa.";
            // p0 keeps the last wall checked. Its thickness and length go into the final message.
            hits.Add(Tuple.Create(e, p)); p0 = p;
        }
        foreach (var hp in hits)
        {
            var e = hp.Item1; var p = hp.Item2;
            if (KtModel.IsSource(e))                                     // nguồn tường: cửa + vữa nền + tường con
            {
                var src = e;
                var del = XtDoors(doc, m.RefsTo(src, "KT_HOST").OfType<Insert>(), p.Pts);
                nDoor += del.OfType<Insert>().Count();
                if (del.Count > 0) ed.Delete(del);
                var np = XtCut(src, p.Pts);
                double area = PolyOps.Area(np);
                var beds = m.RefsTo(src, "KT_FINISH_BASE").OfType<Region>().ToList();
                // An area under 1 counts as fully removed, so the source goes together with its
                // base plaster, child walls and their hatches and finishes.
                if (area < 1)                               // không còn gì: xóa nguồn cùng vữa nền, tường con và hatch/vữa của chúng
                {
                    var hws = m.RefsTo(src, "KT_HOSTW").ToList();
                    var g = new List<Entity> { src };
                    g.AddRange(beds);
                    g.AddRange(hws);
                    foreach (var hw in hws) { g.AddRange(m.RefsTo(hw, "KT_OWNER")); g.AddRange(m.RefsTo(hw, "KT_FINISH_OWNER")); }
                    ed.Delete(g.Distinct().ToList());
                }
                else
                {
                    var data = AcisWriter.Region(np);
                    ed.EditEntity(src, () => ((Region)src).AcisData = data, "Cắt nguồn tường");
                    foreach (var t in beds)
                    {
                        // The base plaster width comes from the first double in KT_FINISH_BASE,
                        // falling back to 30. The cutter is widened by that plus 1 so the plaster
                        // next to the wall is cut as well.
                        double g = Kx.Values(t, "KT_FINISH_BASE").OfType<double>().ToList() is { Count: > 0 } gv ? gv[0] : 30;
                        var nb = XtCut(t, XtGrow(p.Pts, 1 + g, p.A));
                        var db = nb.Count > 0 ? AcisWriter.Region(nb) : null;
                        if (db == null) ed.Delete(new[] { t }); else ed.EditEntity(t, () => t.AcisData = db, "Cắt vữa nền");
                    }
                    // The child walls are rebuilt from the edited source instead of being cut
                    // here.
                    KtEdit.RebuildHosts(ed, new[] { src.Handle });
                }
            }
            else                                             // nét tường: cửa trong đoạn cắt, hatch và vữa trát
            {
                var cor = e;
                var hosts = m.RefsTo(cor, "KT_OWNER").OfType<Hatch>().ToList();
                var finHs = m.RefsTo(cor, "KT_FINISH_OWNER").ToList();
                double dt, da; int dk;
                if (hosts.Count == 0 || !KtDoors.Recover(doc, hosts[0], out dk, out dt, out da))
                { dk = hosts.Count > 0 ? 1 : 0; dt = 70; da = Math.PI / 4; }
                var del = XtDoors(doc, doc.Entities.OfType<Insert>().Where(d => Kx.Has(d, "KT_OPENING")), p.Pts);
                nDoor += del.OfType<Insert>().Count();
                var np = XtCut(cor, p.Pts);
                double area = PolyOps.Area(np);
                var det = new List<Entity>(del); det.AddRange(hosts);
                // Nothing left: the wall, its doors, its hatches and its plaster layers are all
                // deleted together.
                if (area < 1) { det.Add(cor); det.AddRange(finHs); ed.Delete(det.Distinct().ToList()); continue; }
                var data = AcisWriter.Region(np);
                Entity host = cor;
                if (cor is Region corReg) ed.EditEntity(corReg, () => corReg.AcisData = data, "Cắt tường");
                else
                {
                    var reg = new Region { AcisData = data, Layer = cor.Layer, LineWeight = cor.LineWeight, Color = cor.Color };
                    // Only these XData keys move to the new Region; any other XData on the old
                    // entity is lost with it.
                    foreach (var k2 in new[] { "KT_QTY", "KT_QPLASTER", "KT_WALL_CORE", "KT_WALLAX" })
                    { var xd = Kx.Get(cor, k2); if (xd != null) reg.ExtendedData.Add(k2, new ExtendedData(xd.Records.ToList())); }
                    ed.AddEntities(new List<Entity> { reg }, "Tường còn lại");
                    host = reg;
                    det.Add(cor);
                    // Plaster layers are pointed at the new Region before the old wall is deleted,
                    // so they keep an owner.
                    foreach (var f in finHs) ed.EditProps(new[] { f }, x => Kx.Set(x, "KT_FINISH_OWNER", reg.Handle), "Vữa trỏ tường mới");
                }
                foreach (var f in finHs.OfType<Region>())                // vữa trát: cắt theo hình cắt nới rộng
                {
                    double g = Kx.Values(f, "KT_PLASTER").OfType<double>().ToList() is { Count: > 0 } gv2 ? gv2[0] : 30;
                    var nf = XtCut(f, XtGrow(p.Pts, 1 + g, p.A));
                    var df = nf.Count > 0 ? AcisWriter.Region(nf) : null;
                    if (df == null) det.Add(f); else ed.EditEntity(f, () => f.AcisData = df, "Cắt lớp vữa");
                }
                // Old hatches go in every case, because the remaining area is hatched again below.
                if (det.Count > 0) ed.Delete(det.Distinct().ToList());
                // Hatch lại phần tường còn lại, gán chủ qua XData.
                var h = KtWalls.MakeHatch(doc, PolyOps.AllLoops(np).ToList(), dk, dt, da);
                if (h != null) { Kx.Set(h, "KT_OWNER", host.Handle); ed.AddEntities(new List<Entity> { h }, "Hatch tường"); }
            }
        }
        return "Đã xóa tường dày " + p0.Thick.ToString("0", KCI) + " dài " + p0.Len.ToString("0", KCI)
            + (nDoor > 0 ? ", kèm " + nDoor + " cửa nằm trong tường" : "") + ".";
    }

    static IEnumerable<Ask> KtWallErase(ScriptCtx c)
    {
        int n = 0;
        while (true)
        {
            yield return c.Point("XÓA TƯỜNG: bấm vào GIỮA bức tường cần xóa (Enter = thôi)");
            if (c.R.None) break;
            // Each click is one undo step. End runs even if XtOne throws.
            c.Ed.Begin("Xóa bức tường");
            string msg;
            try { msg = XtOne(c.Ed, c.R.X, c.R.Y); } finally { c.Ed.End(); }
            // Messages starting with "!" are errors. The wall stays in place and is left out of
            // the count.
            if (msg.StartsWith("!")) { c.Note("XTUONG: " + msg.Substring(1)); continue; }
            c.Note(msg); n++;
        }
        if (n > 1) c.Note("Đã xóa " + n + " bức tường.");
    }
}
