/*
 * Draws one building section into the shared context `c`. A first pass walks the storeys from the
 * bottom up and draws panel outlines, openings, stairs, ceilings, floor slabs, cut walls, columns,
 * beams and rails. A second pass adds each storey's top slab and parapets. After that come the
 * terrace rails, roof, entry steps, earth fill, pits, ground line, level marks, axes, dimensions
 * and title. A model point maps to paper as pzx plus the along-cut position and pzy plus the
 * height. Counters, flags and the `c.Out` entity list build up in `c` along the way. The method
 * returns null on success, or a message when no storey and no structural range give a left/right
 * extent.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Clipper2Lib;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>
    /// slab is the slab thickness, ground the ground level and parapet the rail height on exposed
    /// slab edges; rx, ry, vx, vy, len and depth go unchanged to the roof and opening helpers.
    /// </summary>
    private static string Draw(Ctx c, List<Storey> ts, List<Axis> axes, double pzx, double pzy, string name,
        double slab, double ground, double parapet, double rx, double ry, double vx, double vy, double len, double depth)
    {
        // h is the text height for the side level marks; mfin is the floor finish thickness, so
        // structural slabs are drawn from z - slab up to z - mfin and the finish fills the rest up
        // to z.
        double d = c.S, h = 2.5 * d, mfin = c.Fin;
        Func<double, double> fx = u => pzx + u;                     // model → paper (mặt cắt)
        Func<double, double> fy = z => pzy + z;
        // Pits exist only when c.Pit > 0 and there is at least one storey, and they come from the
        // first storey's data.
        var pits = c.Pit > 0 && ts.Count > 0 ? Pits(c, ts[0].D) : new List<double[]>();
        var rsts = ts.Select(st => new RSt { Name = st.Name, O = new TorvoLia.RP(st.Ox, st.Oy), Z0 = st.Z0, Z1 = st.Z1 }).ToList();
        // The roof ranges are computed once. RoofDraw runs as pass 1 here, before the storeys, and
        // as pass 2 after the slabs, where it also adds to c.NRoof.
        var rsecR = RoofRange(c, rsts, rx, ry, vx, vy, len, depth, false);
        if (rsecR.Count > 0) RoofDraw(c, rsts, rx, ry, vx, vy, len, depth, pzx, pzy, 1);
        // gu0/gu1 collect the smallest UA and largest UB over all storeys; they later bound the
        // ground line, the view extents and the title position.
        double? gu0 = null, gu1 = null;
        // sspan carries the stair cutouts of the storey just drawn into the next iteration, so
        // that storey's floor slab leaves the opening. wgap/wgap1 collect opening edge levels on
        // walls at UA and UB for the left and right level marks.
        double top = 0; var sspan = new List<double[]>(); var wgap = new List<double>(); var wgap1 = new List<double>();
        var skipCeil = new List<double>();
        var recFin = new List<FinRec>();
        // hasBelow is false only for the first storey, whose slab spans UA..UB minus pits; later
        // storeys use Ext and Voids. upW turns true after the first storey that has a cut range
        // and is stored in FinRec.Up.
        bool upW = false, hasBelow = false;
        for (int si = 0; si < ts.Count; si++)
        {
            var dt = ts[si].D; double z0 = ts[si].Z0, z1 = ts[si].Z1;
            // UB is read with .Value whenever UA has a value, so the two are expected to be set
            // together.
            if (dt.UA.HasValue) { gu0 = gu0 == null ? dt.UA : Math.Min(gu0.Value, dt.UA.Value); gu1 = gu1 == null ? dt.UB : Math.Max(gu1.Value, dt.UB.Value); }
            if (!dt.UA.HasValue && dt.Panels != null && dt.Panels.Count > 0)
            {
                double[]? prev = null;
                foreach (var q in dt.Panels)
                {
                    // A vertical edge starts a panel when it is the first panel, when it lies more
                    // than 1 past the previous end, or when q[2] differs by more than 30. For
                    // example, [0,1000] followed by [1000.5,2000] with equal q[2] draws no line at
                    // 1000.5.
                    if (prev == null || q[0] - prev[1] > 1 || Math.Abs(q[2] - prev[2]) > 30) AddL(c, fx(q[0]), fy(z0), fx(q[0]), fy(z1), "KT-NHIN");
                    // A gap also closes the previous panel at its end; the last panel is closed
                    // after the loop.
                    if (prev != null && q[0] - prev[1] > 1) AddL(c, fx(prev[1]), fy(z0), fx(prev[1]), fy(z1), "KT-NHIN");
                    prev = q;
                }
                if (prev != null) AddL(c, fx(prev[1]), fy(z0), fx(prev[1]), fy(z1), "KT-NHIN");
                // Span merges the panels into runs, and each run gets two horizontal lines, at the
                // slab underside and at the storey top.
                foreach (var pr in Span(dt.Panels)) { AddL(c, fx(pr[0]), fy(z1 - slab), fx(pr[1]), fy(z1 - slab), "KT-NHIN"); AddL(c, fx(pr[0]), fy(z1), fx(pr[1]), fy(z1), "KT-NHIN"); }
            }
            foreach (var f in dt.Fars)
            {
                double b = z0 + f.Sill;
                // OpElev returns true when it has drawn the opening itself; otherwise a frame plus
                // a glass rectangle inset by 50 is drawn. The bottom inset applies only when f.Win
                // is set, so doors keep their glass down to the sill.
                if (!OpElev(c, f, b, fx, fy, dt.Ox, dt.Oy, rx, ry))
                {
                    Rect(c, fx(f.U0), fy(b), fx(f.U1), fy(b + f.H), "KT-CHITIET");
                    // Kính cửa sổ.
                    Rect(c, fx(f.U0 + 50), fy(b + (f.Win ? 50 : 0)), fx(f.U1 - 50), fy(b + f.H - 50), "KT-CHITIET");
                }
            }
            KcFarDraw(c, ts[si], fx, fy);
            var cutoutS = new List<double[]>(); var wextR = new List<double[]>();
            // Only stairs whose steps start at this storey's floor (base 0) give slab cutouts and
            // extension ranges.
            foreach (var s in dt.Stairs.Where(q => Kt3D.StepsBase(q.Z ?? 0, z0, z1) == 0))
            {
                foreach (var p in s.O.Spans) cutoutS.Add(new[] { p[0], p[1] });
                if (s.Ext != null) wextR.Add(s.Ext);
            }
            var bms = c.Hb > 0 && dt.UA.HasValue ? Beams(c, dt.Walls, dt.Cols, dt.UA.Value, dt.UB.Value) : new List<double[]>();
            // A beam is kept if a wall or column covers it within 1, or if its midpoint lies
            // outside every stair cutout shrunk by 50 per side. Example: with cutout [1000,3000],
            // beam [1800,2200] has midpoint 2000 inside 1050..2950 and is dropped unless a wall
            // spans it.
            bms = bms.Where(bm => dt.Walls.Concat(dt.Cols).Any(w => w[0] <= bm[0] + 1 && w[1] >= bm[1] - 1)  // chỉ dầm nối 2 vai (=14059-2)
                || !cutoutS.Any(rr => rr[0] + 50 < (bm[0] + bm[1]) / 2 && (bm[0] + bm[1]) / 2 < rr[1] - 50)).ToList();
            if (bms.Count > 0 && KcBeamsAt(c, z1)) bms.Clear();             // KC đã có dầm ở cao độ này → bỏ dầm kiến trúc
            var gaps = new List<Gap>();
            // A ceiling counts only inside UA..UB ±1 and only when no opening overlaps it by more
            // than 100 at both ends. It is then split around stair extensions widened by 50, and
            // pieces of 600 or less are dropped. Zc is capped at the clear height minus slab minus
            // 50, and when beams exist and the gap is not Assigned, also under the beam minus 50.
            // Example: storey 3300, slab 150, Hb 400 gives caps of 3100 and 2700.
            foreach (var g in dt.Ceil)
                if (dt.UA.HasValue && g.G0 >= dt.UA - 1 && g.G1 <= dt.UB + 1
                    && !dt.Open.Any(r => r.G0 < g.G1 - 100 && r.G1 > g.G0 + 100))
                    foreach (var q in Minus(g.G0, g.G1, wextR.Select(r => new[] { r[0] - 50, r[1] + 50 })))
                        if (q[1] - q[0] > 600) gaps.Add(new Gap { G0 = q[0], G1 = q[1], Assigned = g.Assigned, Cove = g.Cove,
                            Zc = g.Zc == null ? (double?)null : Math.Min(Math.Min(g.Zc.Value, z1 - z0 - slab - 50), bms.Count > 0 && !g.Assigned ? z1 - z0 - slab - c.Hb - 50 : 1e9) });
            // After reversing, the FirstOrDefault lookup below returns the gap added last when two
            // gaps contain the same point.
            gaps.Reverse();
            foreach (var ed in dt.Edges)
                if (dt.UA.HasValue && ed[0] > dt.UA && ed[0] < dt.UB)
                { var cc = gaps.FirstOrDefault(g => g.G0 <= ed[0] && ed[0] <= g.G1)?.Zc;
                  // An edge rises from the floor to the ceiling of the gap that contains it when
                  // that height is positive, and otherwise to the slab underside.
                  AddL(c, fx(ed[0]), fy(z0), fx(ed[0]), fy(cc is > 0 ? z0 + cc.Value : z1 - slab), "KT-CHITIET"); c.NEdge++; }
            foreach (var s in dt.Stairs)
            {
                double b = Kt3D.StepsBase(s.Z ?? 0, z0, z1);
                StairDraw(c, s, z0 + b, fx, fy);
                c.NStair++;
                // This check applies only to stairs starting at the floor and tolerates 10 units;
                // each later mismatch overwrites c.Warn.
                if (b == 0 && s.Z.HasValue && Math.Abs(s.Z.Value - (z1 - z0)) > 10) c.Warn = $"cầu thang cao {s.Z.Value.ToString("0", IC)} khác cao tầng {(z1 - z0).ToString("0", IC)} (sửa thang bằng SCT cho khớp)";
            }
            foreach (var fi in dt.Furn) FurnElev(c, fi, dt.Vx, dt.Vy, dt.Ox, dt.Oy, pzx, fy(z0));
            foreach (var g in gaps)
            {
                var zc = g.Zc;
                // The beam underside line is drawn where the ceiling is missing or sits above it,
                // broken at openings whose top reaches within 1 of the beam underside.
                if (bms.Count > 0 && (zc == null || zc.Value > z1 - z0 - slab - c.Hb))
                    foreach (var r in Minus(g.G0, g.G1, dt.Fars.Where(f => z0 + f.Sill + f.H > z1 - slab - c.Hb - 1).Select(f => new[] { f.U0, f.U1 })))
                        AddL(c, fx(r[0]), fy(z1 - slab - c.Hb), fx(r[1]), fy(z1 - slab - c.Hb), "KT-CHITIET");
                if (zc is > 0)
                {
                    // Openings taller than the ceiling height go to Ceiling as ranges to keep
                    // clear.
                    Ceiling(c, g.G0, g.G1, z0 + zc.Value, z1 - slab, fx, fy, dt.Fars.Where(f => f.Sill + f.H > zc.Value).Select(f => new[] { f.U0, f.U1 }).ToList(), g.Cove); c.HasCeil = true;
                }
            }
            // Sàn đáy tầng: (UA..UB) trừ khe thang tầng dưới và lỗ sàn (tầng đầu trừ hố).
            if (dt.UA.HasValue)
            {
                // The floor slab piece is the core range minus the stair cutouts of the storey
                // below, plus Voids for upper storeys or pit widths for the first one.
                var ex = hasBelow ? Ext(dt) : new[] { dt.UA.Value, dt.UB.Value };
                var up2 = new List<double[]>(sspan);
                up2.AddRange(hasBelow ? Voids(dt) : pits.Select(q2 => new[] { q2[0], q2[1] }));
                foreach (var s2 in Minus(ex[0], ex[1], up2))
                {
                    // Slab boxes skip the structural slab spans at this level so they are not
                    // drawn twice; the finish still covers the whole piece.
                    foreach (var s3 in Minus(s2[0], s2[1], KcSlabSpans(c, z0))) CutBox(c, fx(s3[0]), fy(z0 - slab), fx(s3[1]), fy(z0 - mfin), 3);
                    if (mfin > 0) { FinDraw(c, s2[0], s2[1], z0, dt.Fin, null, fx, fy); recFin.Add(new FinRec { U0 = s2[0], U1 = s2[1], Z = z0, Fk = dt.Fin, Up = upW, UA = dt.UA, UB = dt.UB }); }
                }
                upW = true;
            }
            hasBelow = true;
            // Đoạn tường đặc theo cao độ (trừ ô cửa), kèm mã vật liệu.
            Func<double[], int, List<double[]>> wopen = (w, wm) =>
            {
                // The wall top drops to the beam underside when a beam covers the wall, and is the
                // slab underside otherwise.
                double ftp = bms.Any(b => b[0] <= w[0] + 1 && b[1] >= w[1] - 1) ? z1 - slab - c.Hb : z1 - slab;
                // An opening belongs to the wall when its U lies within 60 of the wall ends.
                var fc = dt.Cuts.FirstOrDefault(q => w[0] - 60 <= q.U && q.U <= w[1] + 60);
                var r = new List<double[]>();
                if (fc != null)
                {
                    // Each entry is [bottom, top, material code]. Wall below the opening appears
                    // only for windows or KT_LOMO openings with a sill above 1, so a plain door
                    // leaves none. Over splits the wall above the head into bands, and code 1
                    // takes the wall's material.
                    double e = z0 + fc.Sill + fc.H;
                    if (fc.Win || (fc.Sill > 1 && fc.E != null && Kx.Has(fc.E, "KT_LOMO"))) r.Add(new[] { z0 - mfin, z0 + fc.Sill, (double)wm });
                    // Phần tường phía trên ô cửa.
                    if (e < ftp - 1) foreach (var g in Over(e, ftp, c.Hl)) r.Add(new[] { g[0], g[1], g[2] == 1 ? wm : g[2] });
                }
                else r.Add(new[] { z0 - mfin, ftp, (double)wm });
                return r;
            };
            for (int wi = 0; wi < dt.Walls.Count; wi++)
            {
                var w = dt.Walls[wi];
                // Walls without a material entry default to code 1.
                int wm = wi < dt.WallM.Count ? dt.WallM[wi] : 1;
                foreach (var op in wopen(w, wm)) if (op[1] - op[0] > 1) CutBox(c, fx(w[0]), fy(op[0]), fx(w[1]), fy(op[1]), (int)op[2]);
                var fr = dt.Cuts.FirstOrDefault(q => w[0] - 60 <= q.U && q.U <= w[1] + 60);
                if (fr != null) OpCut(c, fr, w, z0, fx, fy, dt.Ox, dt.Oy, rx, ry);
                if (fr != null && dt.UA.HasValue)
                {
                    // Cao độ mép ô cửa trên tường biên → ghi cao độ hai bên.
                    var lms = new List<double>();
                    // The sill level is marked only for windows or KT_LOMO openings with a sill
                    // above 1, and the head is always marked. The levels go left or right when the
                    // wall starts at UA or ends at UB within 1.
                    if (fr.Win || (fr.E != null && Kx.Has(fr.E, "KT_LOMO")))
                    { if (fr.Sill > 1) lms.Add(z0 + fr.Sill); }
                    lms.Add(z0 + fr.Sill + fr.H);
                    if (Math.Abs(w[0] - dt.UA.Value) < 1) wgap.AddRange(lms);
                    if (Math.Abs(w[1] - dt.UB.Value) < 1) wgap1.AddRange(lms); }
            }
            foreach (var fc in dt.FinCuts)
            {
                // A fin is matched to the first wall that overlaps it within 2. With no match it
                // runs full height with code 1; with a match it reuses wopen, so it breaks at the
                // same openings as the wall. Item3 > 0 adds a hatch.
                var w = dt.Walls.FirstOrDefault(q => fc.Item2 >= q[0] - 2 && fc.Item1 <= q[1] + 2);
                var zz = w == null ? new List<double[]> { new[] { z0 - mfin, z1 - slab, 1.0 } } : wopen(w, 1);
                foreach (var z in zz)
                    if (z[1] - z[0] <= 1) continue;
                    else
                    {
                        Rect(c, fx(fc.Item1), fy(z[0]), fx(fc.Item2), fy(z[1]), "KT-CHITIET");
                        if (fc.Item3 > 0) HatchPts(c, new[] { new[] { fx(fc.Item1), fy(z[0]) }, new[] { fx(fc.Item2), fy(z[0]) }, new[] { fx(fc.Item2), fy(z[1]) }, new[] { fx(fc.Item1), fy(z[1]) } }, fc.Item3);
                    }
            }
            // Columns run from the finish bottom to the slab underside, with material defaulting
            // to 3.
            for (int ci = 0; ci < dt.Cols.Count; ci++) { var c0 = dt.Cols[ci]; CutBox(c, fx(c0[0]), fy(z0 - mfin), fx(c0[1]), fy(z1 - slab), ci < dt.ColM.Count ? dt.ColM[ci] : 3); }
            foreach (var bm in bms) CutBox(c, fx(bm[0]), fy(z1 - slab - c.Hb), fx(bm[1]), fy(z1 - slab), 3);
            foreach (var r in dt.Rails)
            {
                // lan can tầng đầu nằm ngoài lõi: đặt từ mặt đất
                double b = (si == 0 && dt.UA.HasValue && (r[1] <= dt.UA + 1 || r[0] >= dt.UB - 1)) ? ground : z0 - mfin;
                CutBox(c, fx(r[0]), fy(b), fx(r[1]), fy(b + (b < z0 - mfin - 1 ? 1100 : 1100 + mfin)), 1);
            }
            // A last storey of several with no cut range, panels or columns counts as reaching
            // only its bottom level.
            top = (si == ts.Count - 1 && ts.Count > 1 && !dt.UA.HasValue && (dt.Panels == null || dt.Panels.Count == 0) && dt.Cols.Count == 0) ? z0 : z1;
            skipCeil.Add(z0); sspan = cutoutS;
        }
        // The structural cut range widens the extents and can supply them when no storey has a cut
        // range.
        if (c.KcU != null) { gu0 = gu0 == null ? c.KcU[0] : Math.Min(gu0.Value, c.KcU[0]); gu1 = gu1 == null ? c.KcU[1] : Math.Max(gu1.Value, c.KcU[1]); }
        if (gu0 == null) return "Đường cắt không cắt qua tường / cột nào.";
        // Sàn đỉnh tầng: (UA..UB) trừ lỗ mở, phần nhà tầng trên và đầu thang tầng trên cùng.
        for (int si = 0; si < ts.Count; si++)
        {
            var dt = ts[si].D; double zT = ts[si].Z1;
            var nxt = si + 1 < ts.Count ? ts[si + 1] : null;
            if (dt.UA.HasValue)
            {
                var run = Minus(dt.UA.Value, dt.UB.Value, dt.Open.Select(g => new[] { g.G0, g.G1 }));
                var up = new List<double[]>();                                                              // phần nhà tầng trên
                // Parts covered by the next storey are removed because the first pass already drew
                // them as that storey's floor slab, over Ext minus Voids.
                if (nxt != null && nxt.D.UA.HasValue) { var ex = Ext(nxt.D); up = Minus(ex[0], ex[1], Voids(nxt.D)); }
                var stair = new List<double[]>();                                                            // đầu bậc thang tầng này
                // Only the topmost storey leaves its own stair spans out of the top slab.
                if (nxt == null) foreach (var s1 in dt.Stairs) foreach (var p in s1.O.Spans) stair.Add(new[] { p[0], p[1] });
                var ov = new List<double[]>(up); ov.AddRange(stair);
                foreach (var s1 in run)
                    foreach (var s2 in Minus(s1[0], s1[1], ov))
                    {
                        foreach (var s3 in Minus(s2[0], s2[1], KcSlabSpans(c, zT))) CutBox(c, fx(s3[0]), fy(zT - slab), fx(s3[1]), fy(zT - mfin), 3);
                        // The finish is recorded with Kind "R" and Up set to true for the fin
                        // tags.
                        if (mfin > 0) { FinDraw(c, s2[0], s2[1], zT, null, "R", fx, fy); recFin.Add(new FinRec { U0 = s2[0], U1 = s2[1], Z = zT, Kind = "R", Up = true }); }
                        // e[1] gives the side: +1 at the left end builds inward to the right, and
                        // -1 at the right end builds inward to the left. An end is skipped when an
                        // upper-storey part or a next-storey rail lies within 60, or when the roof
                        // covers it; otherwise the wall there, or a 110-wide stub, rises to zT +
                        // parapet.
                        if (parapet > 0)     // lan can mép sàn hở: dùng tường tầng nếu có, không thì tường 110
                            foreach (var e in new[] { new[] { s2[0], 1.0 }, new[] { s2[1], -1.0 } })
                                if (!up.Concat(nxt?.D.Rails ?? new List<double[]>()).Any(q => q[0] - 60 <= e[0] && e[0] <= q[1] + 60)
                                    && !Roofed(rsecR, ts[si].Name, e[0]))
                                { var wv = dt.Walls.FirstOrDefault(q => q[0] - 60 <= e[0] && e[0] <= q[1] + 60)
                                       ?? (e[1] > 0 ? new[] { e[0], e[0] + 110 } : new[] { e[0] - 110, e[0] });
                                  CutBox(c, fx(wv[0]), fy(zT - mfin), fx(wv[1]), fy(zT + parapet), 1); }
                    }
            }
        }
        // Lan can mép sân thượng (TERRACE) của các tầng trên.
        if (parapet > 0)
            foreach (var u in ts.Skip(1))
            {
                var dt = u.D; double zT = u.Z0;
                // Terrace ends within 300 of UA or UB that have no wall within 60 and no rail
                // within 400 get a 110-wide stub at least 1100 high from the storey floor.
                foreach (var tg in dt.Open.Where(q => q.Kind == "TERRACE"))
                    foreach (var e in new[] { new[] { tg.G0, 1.0 }, new[] { tg.G1, -1.0 } })
                        if (dt.UA.HasValue && (Math.Abs(e[0] - dt.UA.Value) < 300 || Math.Abs(e[0] - dt.UB.Value) < 300)
                            && !dt.Walls.Any(q => q[0] - 60 <= e[0] && e[0] <= q[1] + 60)
                            && !dt.Rails.Any(q => q[0] - 400 <= e[0] && e[0] <= q[1] + 400))
                            CutBox(c, fx(e[1] > 0 ? e[0] : e[0] - 110), fy(zT), fx(e[1] > 0 ? e[0] + 110 : e[0]), fy(zT + Math.Max(parapet, 1100)), 1);
            }
        if (rsecR.Count > 0) c.NRoof += RoofDraw(c, rsts, rx, ry, vx, vy, len, depth, pzx, pzy, 2);
        // The overall top is added last to the list of levels.
        skipCeil.Add(top);
        // Bậc lên cốt nền tầng đầu.
        var d0 = ts[0].D; double gstop = ts[0].Z0;
        // sideX starts at PileShow and grows to the step width plus 600; it limits how far the
        // ground line reaches past the core.
        double sideX = PileShow; double? side = null; double sw = 0;
        // Steps are drawn only when the first floor is more than 30 above the ground.
        if (c.Steps && c.FSteps != null && d0.UA.HasValue && gstop - ground > 30)
        {
            // Bậc theo điểm chỉ định: xét nằm bên trái hay bên phải lõi.
            double qrx = d0.Vy, qry = -d0.Vx;
            var uu = c.FSteps.Select(q => Dot2(q[0] - d0.Ox, q[1] - d0.Oy, qrx, qry)).ToList();
            var uv = c.FSteps.Select(q => Dot2(q[0] - d0.Ox, q[1] - d0.Oy, d0.Vx, d0.Vy)).ToList();
            if (uu.Max() < d0.UA + 200) side = -1; // bên trái
            else if (uu.Min() > d0.UB - 200) side = 1; // bên phải
            // The side counts only if all points lie within 200 of one core edge or beyond it, and
            // at least one point has uv ≥ 0. The flag passed on is whether any point has uv ≤ 0.
            if (side != null && uv.Max() >= 0) { sw = Steps(c, side < 0 ? d0.UA.Value : d0.UB.Value, side.Value, gstop, ground, uv.Min() <= 0, fx, fy); sideX = Math.Max(sideX, sw + 600); c.HasSteps = true; } else side = null;
        }
        if (c.Steps && c.FSteps == null && d0.UA.HasValue && gstop - ground > 30)
        {
            Main? mm = null; // cửa chính rộng nhất sát biên lõi
            // This picks the widest main door within 400 of either core edge; on equal widths the
            // first one is kept, and the UA test decides the side first.
            foreach (var q in d0.Mains) if ((Math.Abs(q.U - d0.UA.Value) <= 400 || Math.Abs(q.U - d0.UB.Value) <= 400) && (mm == null || q.W > mm.W)) mm = q;
            if (mm != null) { side = Math.Abs(mm.U - d0.UA.Value) <= 400 ? -1 : 1; sw = Steps(c, side < 0 ? d0.UA.Value : d0.UB.Value, side.Value, gstop, ground, mm.IsCut, fx, fy); sideX = Math.Max(sideX, sw + 600); c.HasSteps = true; }
        }
        double? earthB = null;
        if (c.Earth && d0.UA.HasValue)
        {
            // The earth bottom lies 600 below the lower of the ground and the first slab
            // underside, and at least 300 below KcLow when KcLow is set.
            earthB = Math.Min(ground, gstop - slab) - 600;
            if (c.KcLow < double.MaxValue) earthB = Math.Min(earthB.Value, c.KcLow - 300);
            // The earth reaches 300 past each core edge, plus the step width on the steps' side.
            double eL = side < 0 ? sw + 300 : 300, eR = side > 0 ? sw + 300 : 300;
            double lU = d0.UA.Value, lX = d0.UB.Value, lT = gstop - slab;
            Earth(c, new[] { new[] { lU - eL, ground }, new[] { lU, ground }, new[] { lU, lT }, new[] { lX, lT }, new[] { lX, ground }, new[] { lX + eR, ground }, new[] { lX + eR, earthB.Value }, new[] { lU - eL, earthB.Value } }.Select(q => new[] { fx(q[0]), fy(q[1]) }).ToList());
        }
        // The earth bottom is pushed to 200 below the lowest level returned by PitDraw.
        if (pits.Count > 0) { double pTop = earthB ?? ground; foreach (var pp in pits) pTop = Math.Min(pTop, PitDraw(c, pp, gstop, earthB, fx, fy)); earthB = Math.Min(earthB ?? ground, pTop - 200); }
        KcCutDraw(c, fx, fy);
        // Entities added from here on are annotation; geometry ends at this index.
        c.AnnoAt = c.Out.Count;
        var lvl = new List<double> { ground }; lvl.AddRange(skipCeil); lvl.AddRange(TopLv(ts[ts.Count - 1].Name, top, parapet, rsecR));
        // The structural footing level is added only when it lies below the ground and below every
        // storey bottom.
        if (c.KcFoot < ground - 1 && (skipCeil.Count == 0 || c.KcFoot < skipCeil.Min() - 1)) lvl.Add(c.KcFoot);
        lvl.Sort();
        // Walking backwards removes levels within 1 of their lower neighbour; for example, 0 and
        // 0.4 leave only 0.
        for (int i = lvl.Count - 1; i > 0; i--) if (Math.Abs(lvl[i] - lvl[i - 1]) < 1) lvl.RemoveAt(i);
        // The earth hatch is ignored when measuring how far the drawn geometry reaches.
        var geo = c.Out.Where(e => !(e is Hatch ht && ht.Pattern?.Name == "KT-DAT")).ToList();
        double xl = Math.Min(fx(gu0.Value - (side < 0 ? sw : 0)), LeftReach(geo, fx(gu0.Value), 3 * d) + 2 * d);
        double xr = Math.Max(fx(gu1.Value + (side > 0 ? sw : 0)), RightReach(geo, fx(gu1.Value), 3 * d) - 2 * d);
        var vs = VSidePlan(c, lvl, wgap, wgap1, xl, xr);
        // Đường mặt đất, chừa hố.
        double rPL = Math.Max(gu0.Value - sideX, vs.XlFirst + 2 * d - pzx), rPR = Math.Min(gu1.Value + sideX, vs.XrFirst - 2 * d - pzx);
        foreach (var sq in Minus(rPL, rPR, pits.Select(q => new[] { q[0] - q[2], q[1] + q[3] })))
            AddL(c, fx(sq[0]), fy(ground), fx(sq[1]), fy(ground), "KT-TUONG");
        // Room is reserved for the dimension chain: at least 8d, or the largest bubble distance.
        double chain = Math.Max(8 * d, axes.Count > 0 ? axes.Max(a => a.B?.Dist ?? 0) : 0);
        if (c.KcLow < ground - 1) earthB = Math.Min(earthB ?? ground, c.KcLow - 300);
        var tow = Spans(c.Out, true);
        // The lowest top of the detected spans moves the earth bottom to 300 below it, but only if
        // that top lies below the current bottom and within 4000 under the ground.
        if (tow.Count > 0) { double khZ = tow.Min(q => q[0]) - pzy; if (khZ < (earthB ?? ground) - 1 && khZ > ground - 4000) earthB = khZ - 300; }
        // The axis baseline sits 18d plus the chain space below the lower of the earth bottom and
        // the ground.
        double axisY0 = (earthB ?? ground) + pzy - 18 * d - chain;
        double topAx = TopAx(top, parapet, rsecR);
        var axst = AxStagger(axes.Select(a => fx(a.U)).ToList(), axes.Select(a => a.Name).ToList(), d);
        for (int i = 0; i < axes.Count; i++)
        {
            var ax = axes[i]; double rDist = ax.B?.Dist ?? 8 * d; double y0a = axisY0 - axst[i];
            // Each axis line runs from the top of its bubble up to 800 above the top level, with
            // y0a lowered by the axis's stagger offset.
            AddL(c, fx(ax.U), y0a + rDist, fx(ax.U), fy(topAx + 800), "KT-TRUC");
            if (ax.B != null) CopyBubble(c, ax.B, fx(ax.U), y0a);
            else if (!string.IsNullOrWhiteSpace(ax.Name)) c.Out.AddRange(ScriptCmds.AxisHead(c.Doc, fx(ax.U), y0a, ax.Name, 5 * d, 3.5 * d, 0.6 * d, 3 * d));
        }
        axisY0 -= axst.DefaultIfEmpty().Max();   // chuỗi kích thước dưới chừa chỗ số trục so le
        // Dimensions are added only with at least two axes, since a chain needs two positions.
        if (axes.Count > 1) { var oD = new KtPlanDim.Opts { Scale = d, Offset = 6, Spacing = 7, Chain = true, Total = true }; AddDims(c, KtPlanDim.AxisRows(c.Doc, axes.Select(a => fx(a.U)).ToList(), fy(earthB ?? ground), 0, -1, oD)); }
        VSideDraw(c, vs, fy, h);
        // A failure in FinTags is logged to c.Dbg so the rest of the section still finishes.
        if (mfin > 0 && recFin.Count > 0) { try { FinTags(c, recFin, vs.XL, h, slab, fx, fy); } catch (Exception ex) { c.Dbg.Add("fin-tags: " + ex.Message); } }
        double xView = fx(gu0.Value), annoY = axisY0 - chain - 10 * d;
        Text(c, xView, annoY, $"%%uMẶT CẮT {name}", 5 * d, "KT-CHITIET", false);
        Text(c, xView, annoY - 7 * d, "TỈ LỆ 1:" + d.ToString("0", IC), 3 * d, "KT-CHITIET", false);
        return null;
    }
}
