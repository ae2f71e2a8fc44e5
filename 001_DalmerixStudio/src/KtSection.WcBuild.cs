/*
 * Builds an enlarged bathroom/WC detail from a plan room. It finds the room outline, copies the
 * nearby plan geometry into a new block, and inserts that block at the target point, scaled and
 * clipped to a frame. Around the frame it adds a callout on the plan, fixture setout dimensions
 * that show real lengths, a slope arrow and floor level, a fixture count table, and sections 1-1
 * and 2-2. Every new entity collects in ctx.Out and every source entity in ctx.Srcs; both go back
 * in Result. It also writes the resolved room handle, section insert points and HasCuts back into
 * inp so later runs reuse them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    // =================================================================== khai triển buồng tắm/WC

    /// Chi tiết buồng tắm/WC: phóng to vùng phòng, DIM định vị thiết bị (số đo gốc), mũi tên dốc về ống thoát,
    /// bảng thiết bị, ghi chú hoàn thiện và mặt cắt 1-1 + 2-2.
    public static Result WcBuild(CadEditor ed, WcIn inp)
    {
        var res = new Result();
        var doc = ed.Doc;
        // S is the drawing's scale denominator. The detail factor is S divided by the requested
        // detail scale: with S = 100 and the default 25 the plan is enlarged 4 times. Max(1, …)
        // stops a zero or negative scale from dividing by zero.
        double S = KtDims.Scale(doc);
        var ctx = new Ctx { Doc = doc, S = S };
        Index(ctx);
        ctx.Conc = inp.S("conc") == "1" ? 3 : 6;
        double detailScale = S / Math.Max(1, inp.N("scale", 25));
        string name = inp.S("name") ?? "WC1";
        // A factor below 1 would shrink rather than enlarge; the two checks keep the factor within
        // 1 to 50.
        if (detailScale < 1) { res.Err = $"Tỉ lệ chi tiết phải lớn hơn tỉ lệ bản vẽ hiện tại (1:{S.ToString("0.##", IC)})."; return res; }
        if (detailScale > 50) { res.Err = "Hệ số phóng to từ 1 đến 50."; return res; }
        // The room is taken from the picked point first, then from the hex handle in inp.H, but
        // only when that handle resolves to an LwPolyline or Region.
        var room = RoomNear(ctx, inp.P[0], inp.P[1]);
        if (room == null && inp.H != null && ulong.TryParse(inp.H, NumberStyles.HexNumber, IC, out var hb)
            && doc.TryGetCadObject<CadObject>(hb, out var bo) && bo is Entity cre && (cre is LwPolyline || cre is Region))
            room = cre;
        List<double[]> loops;
        // An existing room entity is recorded as a source. A boundary traced from the pick point
        // is a new entity, so it joins the output instead.
        if (room != null) { loops = KtEdit.Loops(room); ctx.Srcs.Add(room); }
        else
        {
            var bd = KtRooms.Boundary(doc, inp.P[0], inp.P[1], out var bErr);
            if (bd == null) { res.Err = "Không dò được biên phòng: " + bErr; return res; }
            room = KtRooms.BoundEntity(doc, bd);
            if (room == null) { res.Err = "Không dò được biên phòng."; return res; }
            loops = KtEdit.Loops(room); ctx.Out.Add(room);
        }
        // An entity that yields no closed loops cannot give a box, so the run stops here.
        if (loops.Count == 0) { res.Err = "Biên phòng không hợp lệ."; return res; }
        // The handle is kept as hex so a later call can find the same room through the handle
        // branch above, even when the pick point no longer hits it.
        inp.H = room.Handle == 0 ? inp.H : room.Handle.ToString("X");
        var box = LoopsBox(loops);
        // marg widens the extraction window around the room box. The reported box adds a further
        // 1200 so it also covers the annotation placed outside the room.
        double marg = inp.N("margin", 400), pad = marg + 1200;
        res.Boxes.Add(new[] { box[0] - pad, box[1] - pad, box[2] + pad, box[3] + pad });

        // thiết bị trong phòng
        var fixt = RoomFixtures(ctx, loops);
        // Fixtures are recorded as sources before the 40-item limit is checked, so they are added
        // even when the run is rejected.
        foreach (var fb in fixt) ctx.Srcs.Add(fb.Item1);
        if (fixt.Count > 40) { res.Err = "Quá 40 thiết bị trong phòng: DIM định vị bằng tay."; return res; }

        // vùng trích = mọi đối tượng (ngoài DIM/bảng/viewport) trên lớp đang bật, không đóng băng, chạm vùng phòng + lề.
        var ll = new[] { box[0] - marg, box[1] - marg }; var ur = new[] { box[2] + marg, box[3] + marg };
        // Entities are kept only if their bounding box overlaps the window ll–ur, with touching
        // edges counted as overlap. Dimensions, tables, viewports, skipped layers, layers that are
        // off or frozen, and anything tagged VNM_VIEW are excluded.
        var clip = doc.Entities.Where(e => e is not Dimension && e is not TableEntity && e is not Viewport
            && e.Layer != null && !ScriptCmds.DetailSkip(e.Layer.Name) && e.Layer.IsOn
            && (e.Layer.Flags & LayerFlags.Frozen) == 0 && !Kx.Has(e, "VNM_VIEW"))
            .Where(e => { var x = KtLinkAutoBox(e); return x != null && x[0] <= ur[0] && ll[0] <= x[2] && x[1] <= ur[1] && ll[1] <= x[3]; })
            .ToList();
        clip = ScriptCmds.DetailArchOnly(doc, clip);
        if (clip.Count == 0) { res.Err = "Không có đối tượng nào trong vùng trích."; return res; }
        double tx = inp.Target[0], ty = inp.Target[1];
        // dw and dh are the frame size in the drawing. A 2000-wide room with marg 400 and factor 4
        // gives (2000 + 800) × 4 = 11200.
        double dw = detailScale * (ur[0] - ll[0]), dh = detailScale * (ur[1] - ll[1]);
        var dlayer = ctx.L("KT-CHITIET");
        // Takes the first free name in the series KT_CT_1, KT_CT_2 and so on, so earlier details
        // are never overwritten.
        int nb = 1; while (doc.BlockRecords.Contains("KT_CT_" + nb)) nb++;
        var blk = new BlockRecord("KT_CT_" + nb); blk.BlockEntity.BasePoint = new XYZ(ll[0], ll[1], 0);
        foreach (var f in ScriptCmds.DetailClonesOf(ed, clip, detailScale))
            blk.Entities.Add(f);
        // The block is added through RunFn, and the Contains check stops a repeated run from
        // adding it twice. The undo action is empty.
        ed.RunFn($"Block hình trích {blk.Name}",
            () => { if (!doc.BlockRecords.Contains(blk.Name)) doc.BlockRecords.Add(blk); },
            () => { });
        var ins = CadEditor.InsertOf(blk);
        ins.InsertPoint = new XYZ(tx, ty, 0);
        // The block base point is ll, so inserting at (tx, ty) with a uniform detailScale maps the
        // window's lower-left corner onto the target point.
        ins.XScale = ins.YScale = ins.ZScale = detailScale;
        ins.Layer = dlayer;
        // The extended data stores the name, the factor and the plan window, so the detail can be
        // traced back to its source area.
        Kx.Set(ins, "KT_DETAIL", name, detailScale, ll[0], ll[1], ur[0], ur[1]);
        // The clip rectangle equals the frame, which hides any cloned geometry that spills past
        // the window.
        XClip.SetRect(ins, tx, ty, tx + dw, ty + dh);
        ctx.Out.Add(ins);
        AddP(ctx, new[] { new[] { tx, ty }, new[] { tx + dw, ty }, new[] { tx + dw, ty + dh }, new[] { tx, ty + dh } }, "KT-CHITIET"); // khung vẽ

        double txt = S * ScriptCmds.KtPaper("notehead"), big = S * ScriptCmds.KtPaper("section");
        double scNum = S / detailScale;
        // The printed scale is S divided by the factor. 100 / 4 = 25 prints as "25", while 100 / 3
        // prints as "33.3". Whole values get no decimal.
        var scS = scNum.ToString(Math.Abs(scNum - Math.Round(scNum)) < .000001 ? "0" : "0.0", IC);
        // Remembers where the title texts start in ctx.Out, so that only those two texts can be
        // moved later.
        int firstTxt = ctx.Out.Count;
        Text(ctx, tx, ty - 2 * txt, $"%%uCHI TIẾT {name}", txt, "KT-CHITIET");
        Text(ctx, tx, ty - 3.6 * txt, $"TỈ LỆ 1:{scS}", .7 * txt, "KT-CHITIET");
        var placeTexts = ctx.Out.Skip(firstTxt).ToList();

        // ---- ký hiệu gọi chi tiết: chọn vị trí vòng tròn ít chồng lấn nhất quanh khung trích
        if (inp.S("nocallout") != "1")
        {
            double arx = ur[0] + 8 * S, ary = ur[1] + 8 * S;
            // The circle radius grows with the length of the name, with a floor of 5 paper units.
            double rad = Math.Max(5 * S, .55 * name.Length * big);
            var midX = (ll[0] + ur[0]) / 2; var midY = (ll[1] + ur[1]) / 2;
            // Eight candidate centres lie 8 units outside the window: the corners first, then the
            // side midpoints. A candidate's penalty is the clutter around it plus a bias that
            // grows with its index. The top-right corner therefore wins ties, and a later
            // candidate must be strictly less cluttered to replace it.
            var goff = 8 * S; double best = double.MaxValue;
            var cands = new[] { new[] { ur[0] + goff, ur[1] + goff }, new[] { ll[0] - goff, ur[1] + goff }, new[] { ur[0] + goff, ll[1] - goff },
                new[] { ll[0] - goff, ll[1] - goff }, new[] { ur[0] + goff, midY }, new[] { ll[0] - goff, midY }, new[] { midX, ur[1] + goff }, new[] { midX, ll[1] - goff } };
            for (int ci = 0; ci < cands.Length; ci++)
            {
                double cx = cands[ci][0], cy = cands[ci][1], cl = .3 * rad;
                double pen = KtDoors.ClutterAt(doc, cx - rad - cl, cy - rad - cl, cx + rad + cl, cy + rad + cl) + (ci == 0 ? 0 : .05 * rad * rad * (1 + .1 * ci));
                if (pen < best - 1e-6) { best = pen; arx = cx; ary = cy; }
            }
            // A dashed rectangle on the plan marks the extraction window itself. Its linetype
            // scale follows the drawing scale.
            var callLine = new LwPolyline { IsClosed = true, Layer = dlayer, LineType = KtWalls.EnsureLinetype(doc, "KT-02-13"), LineTypeScale = S };
            foreach (var p in new[] { new[] { ll[0], ll[1] }, new[] { ur[0], ll[1] }, new[] { ur[0], ur[1] }, new[] { ll[0], ur[1] } })
                callLine.Vertices.Add(new LwPolyline.Vertex(new XY(p[0], p[1])));
            ctx.Out.Add(callLine); // khung trích
            // bx, by is the point on the window nearest the circle centre, found by clamping. The
            // leader runs from there to the circle's edge and is drawn only when that point lies
            // outside the circle.
            double bx = Math.Max(ll[0], Math.Min(ur[0], arx)), by = Math.Max(ll[1], Math.Min(ur[1], ary));
            var dist = Math.Sqrt((bx - arx) * (bx - arx) + (by - ary) * (by - ary));
            if (dist > rad) AddL(ctx, bx, by, arx + (bx - arx) / dist * rad, ary + (by - ary) / dist * rad, "KT-CHITIET");
            ctx.Out.Add(new Circle { Center = new XYZ(arx, ary, 0), Radius = rad, Layer = dlayer }); Text(ctx, arx, ary, name, big, "KT-CHITIET", true);
        }
        // Maps plan coordinates into the detail: the offset from ll, times the factor, plus the
        // target point. Every annotation point inside the frame passes through it.
        double[] Local(double[] p) => new[] { tx + detailScale * (p[0] - ll[0]), ty + detailScale * (p[1] - ll[1]) };
        // ---- dim ĐỊNH VỊ thiết bị: từ cạnh phòng gần nhất tới điểm chèn, số đo tính từ INSERT thật
        var (rlo, rhi) = (new double[] { box[0], box[1] }, new double[] { box[2], box[3] });
        var lvs = new List<System.Tuple<int, double[]>>();
        foreach (var fb in fixt)
        {
            var o = fb.Item2;
            // Distances from the fixture insert to the bottom, right, top and left box edges, in
            // that order, give sides 0 to 3. IndexOf of the minimum picks the nearest side, and on
            // a tie the lower index wins.
            var d = new[] { o[1] - rlo[1], rhi[0] - o[0], rhi[1] - o[1], o[0] - rlo[0] };
            int side = Array.IndexOf(d, d.Min());
            lvs.Add(System.Tuple.Create(side, o));
            var tl = Local(o);
            // Draws a centre cross 1.5 paper units each way at the fixture's mapped insert point.
            const double mk = 1.5; AddL(ctx, tl[0] - mk * S, tl[1], tl[0] + mk * S, tl[1], "KT-CHITIET"); AddL(ctx, tl[0], tl[1] - mk * S, tl[0], tl[1] + mk * S, "KT-CHITIET"); // dấu tim
        }
        // tp is one paper unit measured in plan units. For example, S / factor = 100 / 4 = 25,
        // which becomes S after enlargement, so offsets in tp stay the same on paper whatever the
        // factor. With marg 400, gap is max(240, 300) = 300.
        double gap = Math.Max(.6 * marg, marg - 100), tp = S / detailScale;
        var wall = WcWallSegs(ctx, box);
        var dimCnt = new Dictionary<int, double>(); int dims = 0;
        foreach (int side in new[] { 0, 1, 2, 3 })
        {
            var pts = lvs.Where(x => x.Item1 == side).Select(x => x.Item2).ToList(); if (pts.Count == 0) continue;
            // The dimension line sits beyond the wall thickness on that side, with a larger
            // clearance on sides 0 and 1. dimCnt keeps a further offset per side, which WcMark
            // receives when placing section marks.
            double y0 = Math.Max(gap, WcWallT(wall, box, side) + tp * (side <= 1 ? 4.3 : 2));
            dimCnt[side] = y0 + tp * (5 + (side <= 1 ? 3 : 5));
            if (side == 0 || side == 2)
            {
                pts = pts.OrderBy(q => q[0]).ToList();
                double wy = side == 0 ? rlo[1] : rhi[1];
                // The room corners are added at both ends, so the chain runs
                // corner–fixtures–corner. With a room spanning 0 to 2000 and one fixture at 600,
                // it gives 600 and 1400. Steps of 1 or less are dropped so that coincident points
                // leave no zero-length dimension.
                pts.Insert(0, new[] { rlo[0], wy }); pts.Add(new[] { rhi[0], wy });
                double cy = side == 0 ? rlo[1] - y0 : rhi[1] + y0;
                var segs = new List<double[][]>();
                for (int i = 0; i + 1 < pts.Count; i++)
                { var a = pts[i]; var b = pts[i + 1]; if (Math.Abs(b[0] - a[0]) > 1) segs.Add(new[] { a, b }); }
                for (int i = 0; i < segs.Count; i++)
                {
                    var a = segs[i][0]; var b = segs[i][1];
                    var la = Local(a); var lb = Local(b);
                    var mid = Local(new[] { (a[0] + b[0]) / 2, cy });
                    var o = TFit(ctx, la[0], lb[0], mid[1], side == 0 ? 1 : -1, 1, Math.Abs(b[0] - a[0]), i, segs.Count);
                    // The measurement factor 1 / detailScale makes each dimension show the real
                    // plan length, not the enlarged drawn length.
                    DimK(ctx, la, lb, mid, 0, 1 / detailScale, o); dims++;
                }
            }
            else
            {
                // Vertical sides mirror the horizontal case along y. The fit offset from TFit
                // comes back as (x, y) and is swapped to match the 90° dimension.
                pts = pts.OrderBy(q => q[1]).ToList();
                double wx = side == 3 ? rlo[0] : rhi[0];
                pts.Insert(0, new[] { wx, rlo[1] }); pts.Add(new[] { wx, rhi[1] });
                double cx = side == 3 ? rlo[0] - y0 : rhi[0] + y0;
                var segs = new List<double[][]>();
                for (int i = 0; i + 1 < pts.Count; i++)
                { var a = pts[i]; var b = pts[i + 1]; if (Math.Abs(b[1] - a[1]) > 1) segs.Add(new[] { a, b }); }
                for (int i = 0; i < segs.Count; i++)
                {
                    var a = segs[i][0]; var b = segs[i][1];
                    var la = Local(a); var lb = Local(b);
                    var mid = Local(new[] { cx, (a[1] + b[1]) / 2 });
                    var o = TFit(ctx, la[1], lb[1], mid[0], side == 3 ? 1 : -1, -1, Math.Abs(b[1] - a[1]), i, segs.Count);
                    DimK(ctx, la, lb, mid, System.Math.PI / 2, 1 / detailScale, o != null ? new[] { o[1], o[0] } : null); dims++;
                }
            }
        }

        // (C) ghi chú: cao độ sàn, mũi tên dốc + chữ "i=2%" về ống thoát.
        var mCen = Local(new[] { (box[0] + box[2]) / 2, (box[1] + box[3]) / 2 });
        // The slope arrow is drawn only when the drain is more than 8 paper units from the room
        // centre. It points from the centre toward the drain with length max(12 units, half the
        // distance), and the slope text sits 2 units to the left of the arrow.
        double[]? go = null;
        double bb = inp.N("level", -50);
        bool slopeDemo = false;
        if (inp.Drain != null)
        {
            go = Local(inp.Drain);
            var drl = Math.Sqrt((go[0] - mCen[0]) * (go[0] - mCen[0]) + (go[1] - mCen[1]) * (go[1] - mCen[1]));
            var dth = Math.Atan2(go[1] - mCen[1], go[0] - mCen[0]);
            if (drl > 8 * S)
            {
                double lr = Math.Max(12 * S, .5 * drl); slopeDemo = true;
                Arrow(ctx, mCen[0], mCen[1], mCen[0] + lr * Math.Cos(dth), mCen[1] + lr * Math.Sin(dth), 2 * S, "KT-CHITIET");
                Text(ctx, mCen[0] + 2 * S * Math.Cos(dth + Math.PI / 2), mCen[1] + 2 * S * Math.Sin(dth + Math.PI / 2), inp.S("slope") ?? "i=2%", 2.5 * S, "KT-CHITIET");
            }
            ctx.Out.Add(new Circle { Center = new XYZ(go[0], go[1], 0), Radius = 1.5 * S, Layer = dlayer }); // ống thoát
        }
        // Without a drain the level label sits at the room centre. With one it moves 9 units from
        // the centre, directly away from the drain, so it stays clear of the arrow.
        var brl = mCen;
        if (go != null)
        {
            double th = Math.Atan2(go[1] - mCen[1], go[0] - mCen[0]) + Math.PI;
            brl = new[] { mCen[0] + 9 * S * Math.Cos(th), mCen[1] + 9 * S * Math.Sin(th) };
        }
        Text(ctx, brl[0], brl[1], "CĐ " + Lv(bb), 2.5 * S, "KT-CHITIET", true);
        // bảng đếm thiết bị trong phòng (gom theo định nghĩa block)
        Entity? countTable = null;
        if (fixt.Count > 0)
        {
            // Fixtures are grouped by dynamic-block definition name when one exists, otherwise by
            // block name. Counts keep the order in which each key first appears.
            var bcnt = new List<System.Tuple<string, int>>();
            foreach (var fb in fixt)
            {
                var dbd = DynBlock.Definition(fb.Item1);
                var key = dbd != null ? dbd.Name : fb.Item1.Block.Name;
                int ix = bcnt.FindIndex(t => t.Item1 == key);
                if (ix >= 0) bcnt[ix] = System.Tuple.Create(key, bcnt[ix].Item2 + 1);
                else bcnt.Add(System.Tuple.Create(key, 1));
            }
            var rows = bcnt.Select((t, i) => new[] { (i + 1).ToString(IC), t.Item1, t.Item2.ToString(IC) }).ToList();
            // The table's top-left corner is placed 10 paper units to the right of the frame's top
            // edge.
            countTable = KtTables.Make(ed, $"THIẾT BỊ - CHI TIẾT {name}", new[] { "STT", "Thiết bị (block)", "SL" }, rows,
                tx + dw + 10 * S, ty + dh, 2.5 * S, new double?[] { 6, 40, 8 }, "KT_COUNTTABLE");
            ctx.Out.Add(countTable);
        }
        // (D) hoàn thiện: ốp / trần / sàn
        string tile = null; double tileH = 0;
        var wf = KtTables.WallFinOf(doc, room, "KT_WALLTILE");
        if (wf != null) { tile = wf.Item1; tileH = wf.Item2; }
        string ceilF = null, floorF = null; double? ceilH = null;
        // Ceiling and floor finishes come from entities whose KT_CEIL or KT_FLOOR data points at
        // this room. If several match, the last one in the drawing wins. For ceilings, the first
        // string is the finish and the first number is the height.
        foreach (var o in doc.Entities)
        {
            if (Kx.Handle(o, "KT_CEIL") == room.Handle && Kx.Has(o, "KT_CEIL"))
            {
                var vs = Kx.Values(o, "KT_CEIL"); ceilF = vs.OfType<string>().FirstOrDefault();
                var hs = vs.OfType<double>().ToList(); if (hs.Count > 0) ceilH = hs[0];
            }
            if (o is Hatch && Kx.Handle(o, "KT_FLOOR") == room.Handle && Kx.Has(o, "KT_FLOOR")) floorF = Kx.Values(o, "KT_FLOOR").OfType<string>().FirstOrDefault();
        }
        double L = bb, H = inp.N("storey", 3300), T = inp.N("slab", 120);
        // Tile height comes from the room's wall-finish data, then from the tileh option, and
        // otherwise runs up to the ceiling. Both heights are measured from floor level L.
        double Zc = ceilH ?? inp.N("ceilh", 2700), Zt = tile != null && tileH > 0 ? L + tileH : inp.N("tileh", 0) > 0 ? L + inp.N("tileh", 0) : Zc;
        // The ceiling is capped at 100 below the underside of the slab: 3300 − 120 − 100 = 3080
        // with the defaults. Tiling never rises above the ceiling.
        Zc = Math.Min(Zc, H - 50 - T - 50); Zt = Math.Min(Zt, Zc);
        tile = tile ?? inp.S("tile") ?? "GẠCH 300x600";
        var sz = TileSize(tile);
        var wdp = new WD { L = L, H = H, T = T, Zc = Zc, Zt = Zt, Tile = tile, Ceil = ceilF ?? inp.S("ceil") ?? "", Floor = floorF ?? inp.S("floor") ?? "", Tw = sz[0], Th = sz[1] };
        var notes = new List<string>();

        if (inp.S("sections") != "0")
        {
            var mW = wdp.H; var mL = wdp.L; var mZc = wdp.Zc; var mT = wdp.T;
            var ops = Openings(ctx, box, 2200, PileShow, 600);
            double cx0 = (box[0] + box[2]) / 2, cy0 = (box[1] + box[3]) / 2;
            // hướng nhìn mặc định khi chưa chốt mặt cắt
            if (!inp.HasCuts)
            { inp.V1 = inp.S("dir1") == "1" ? new[] { 0.0, -1.0 } : new[] { 0.0, 1.0 }; inp.V2 = inp.S("dir2") == "1" ? new[] { 1.0, 0.0 } : new[] { -1.0, 0.0 }; }
            // Without stored cut points, both sections pass through the centre of the room box.
            // Until HasCuts is set, the view directions come from the dir1 and dir2 options.
            var c1 = inp.C1 ?? new[] { cx0, cy0 }; var c2 = inp.C2 ?? new[] { cx0, cy0 };
            var s1 = WcCut("1-1", c1[0], c1[1], inp.V1[0], inp.V1[1], loops, wall, ops, fixt, out var w1);
            var s2 = WcCut("2-2", c2[0], c2[1], inp.V2[0], inp.V2[1], loops, wall, ops, fixt, out var w2);
            if (w1 != null) notes.Add(w1); if (w2 != null) notes.Add(w2);
            double[]? rs = null;
            // The vertical gap below the frame covers 40 paper units plus the enlarged height from
            // floor to the top of the slab. With H 3300, L −50, T 120 and factor 4, that is 3470 ×
            // 4 = 13880 plus 40 units.
            double pitch = 40 * S + detailScale * (mW - 50 - (mL - 50 - mT));
            if (s1 != null)
            {
                // Section insert points are written back into inp, so a repeated run places the
                // sections in the same spot.
                if (inp.Pt1 == null) inp.Pt1 = new[] { tx + 20 * S, ty - pitch };
                rs = WcSection(ctx, s1, wdp, inp.Pt1, detailScale);
                WcMark(ctx, s1, Local, "1", dimCnt);
                notes.Add($"1-1 ({(int)rs[4]} thiết bị)");
            }
            if (s2 != null)
            {
                // Section 2-2 goes 30 units to the right of section 1-1's result value at index 2,
                // on the same baseline. If there is no 1-1, it takes the default spot below the
                // frame.
                if (inp.Pt2 == null) inp.Pt2 = rs != null ? new[] { rs[2] + 30 * S, inp.Pt1[1] } : new[] { tx + 20 * S, ty - pitch };
                var t2 = WcSection(ctx, s2, wdp, inp.Pt2, detailScale);
                WcMark(ctx, s2, Local, "2", dimCnt);
                notes.Add($"2-2 ({(int)t2[4]} thiết bị)");
            }
            // Setting HasCuts stops later runs from resetting the view directions to the defaults.
            inp.HasCuts = true;
            notes.Add($"ốp {wdp.Tile}, trần {Lv(wdp.Zc)}, sàn WC {Lv(wdp.L)}");
        }

        // ---- tiêu đề khung: dời xuống dưới nét/chữ thấp nhất đè lên vùng tiêu đề
        double titleTop = placeTexts.OfType<TextEntity>().Max(t => t.InsertPoint.Y + t.Height);
        double? lowest = null;
        foreach (var o in ctx.Out)
        {
            if (placeTexts.Contains(o)) continue;
            var ex = new List<double[]>();
            if (o is Line ln) { ex.Add(new[] { ln.StartPoint.X, ln.StartPoint.Y }); ex.Add(new[] { ln.EndPoint.X, ln.EndPoint.Y }); }
            else if (o is DimensionLinear dl) { ex.Add(new[] { dl.DefinitionPoint.X, dl.DefinitionPoint.Y }); ex.Add(new[] { dl.FirstPoint.X, dl.FirstPoint.Y }); ex.Add(new[] { dl.SecondPoint.X, dl.SecondPoint.Y }); ex.Add(new[] { dl.TextMiddlePoint.X, dl.TextMiddlePoint.Y }); }
            else if (o is TextEntity te) ex.Add(new[] { te.InsertPoint.X, te.InsertPoint.Y - .3 * te.Height });
            else if (o is LwPolyline pl) ex.AddRange(pl.Vertices.Select(v => new[] { v.Location.X, v.Location.Y }));
            foreach (var e in ex)
                if (e[0] >= tx - 5 * S && e[0] <= tx + dw + 5 * S && e[1] > ty - 15 * S && e[1] < ty + dh)
                    lowest = lowest == null ? e[1] : Math.Min(lowest.Value, e[1]);
        }
        // If the title's top is within 2 units of the lowest such point, both title texts shift
        // down by the same amount so that their top ends up exactly 2 units below that point.
        if (lowest != null && titleTop + 2 * S > lowest)
        {
            double shift = lowest.Value - titleTop - 2 * S;
            foreach (var t in placeTexts.OfType<TextEntity>())
            {
                t.InsertPoint = new XYZ(t.InsertPoint.X, t.InsertPoint.Y + shift, 0);
                t.AlignmentPoint = new XYZ(t.AlignmentPoint.X, t.AlignmentPoint.Y + shift, 0);
            }
        }
        // A failure while writing the notes is logged, and the rest of the detail is still
        // returned.
        try { WcNotes(ctx, inp, wdp, bb, fixt.Count, slopeDemo, countTable, tx, ty, dw, dh); }
        catch (Exception ex) { TorvoLia.RibbonUi.Log("CTWC ghi chu: " + ex.Message); }
        // Sources are copied to a list here because ctx.Srcs is a collection separate from the
        // output list.
        res.Ents = ctx.Out; res.Srcs = ctx.Srcs.ToList(); res.Storeys = 1;
        res.Msg = $"Đã lập chi tiết WC {name}: {fixt.Count} thiết bị, {dims} DIM định vị (số đo thật)" + (notes.Count > 0 ? "; mặt cắt " + string.Join(", ", notes) : "") + ".";
        return res;
    }
}
