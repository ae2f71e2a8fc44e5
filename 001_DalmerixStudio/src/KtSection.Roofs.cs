/*
 * Draws roofs into the section and elevation views, plus cut polygons and break marks. RoofsOf
 * builds roof geometry once per Ctx from polylines tagged "SRC" and caches it. When there are
 * several roofs it trims them against each other. RoofStorey ties each roof to one storey, and
 * RoofRange turns those matches into per-storey extents and top heights for the level and axis
 * helpers. RoofDraw collects elevation views and emits them from far to near. DrawRoofView and
 * Pediment then add wipeouts, hatches, outlines and circles to c.Out.
 */
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>
    /// False when Kc is null; otherwise true if any item of Type "dam" has Zt within 300 of z.
    /// </summary>
    private static bool KcBeamsAt(Ctx c, double z) =>
        c.Kc != null && c.Kc.Any(s => s.Type == "dam" && System.Math.Abs(s.Zt - z) <= 300);

    private static void KcCutDraw(Ctx c, System.Func<double, double> fx,
                                  System.Func<double, double> fy)
    {
        // Polygons with Mat 2 are emitted first, then the rest; each one is mapped, wiped,
        // outlined and hatched in that order, and NKc counts them.
        foreach (var g in c.KcCuts.OrderBy(q => q.Mat == 2 ? 0 : 1))
        {
            var P = g.P.Select(p => new[] { fx(p[0]), fy(p[1]) }).ToList();
            Wipe(c, P);
            AddP(c, P, "KT-TUONG");
            HatchPts(c, P, g.Mat);
            c.NKc += 1;
        }
        foreach (var bk in c.KcBreaks)
        {
            // bk[0] and bk[1] bound the break, widened by 100 on each side, and bk[2] is its
            // baseline; for bk = {1000, 1400, 0}: zL 900, zR 1500, w 600, amp = min(120, 210) =
            // 120, and the zigzag peaks at 1200 ± 24.
            double zL = bk[0] - 100, zR = bk[1] + 100, mid = (zL + zR) / 2, w = zR - zL;
            double zb = bk[2], amp = System.Math.Min(120, 0.35 * w);
            var pl = new LwPolyline { Layer = c.L("KT-NHIN") };
            foreach (var q in new[] { new[] { zL, zb }, new[] { mid - 0.12 * w, zb },
                new[] { mid - 0.04 * w, zb + amp }, new[] { mid + 0.04 * w, zb - amp },
                new[] { mid + 0.12 * w, zb }, new[] { zR, zb } })
                pl.Vertices.Add(new LwPolyline.Vertex(new XY(fx(q[0]), fy(q[1]))));
            c.Out.Add(pl);
        }
    }

    private static System.Collections.Generic.List<System.Tuple<TorvoLia.RoofOut,
        TorvoLia.RoofOpt>> RoofsOf(Ctx c)
    {
        // Cached after the first call, so Roofs and Srcs are filled only once per Ctx.
        if (c.Roofs != null) return c.Roofs;
        c.Roofs = new System.Collections.Generic.List<System.Tuple<TorvoLia.RoofOut, TorvoLia.RoofOpt>>();
        var L = new System.Collections.Generic.List<KtRoofJoin.Nb>();
        foreach (var lw in c.Doc.Entities.OfType<LwPolyline>())
        {
            var g = KtRoof.Tag(lw);
            // Only polylines whose tag starts with "SRC" are used; the second tag element, if
            // present, holds the roof options.
            if (g == null || g.Length == 0 || g[0] != "SRC") continue;
            var o = TorvoLia.RoofOpt.Parse(g.Length > 1 ? g[1] : "");
            TorvoLia.RoofOut r;
            // Any exception from building skips this polyline, and so does a roof with no faces.
            try { r = TorvoLia.RoofGeo.Build(o.In(KtRoof.Pts(lw))); }
            catch { continue; }
            if (r.Faces.Count == 0) continue;
            c.Roofs.Add(System.Tuple.Create(r, o));
            c.Srcs.Add(lw);
            L.Add(new KtRoofJoin.Nb { Src = lw, R = r, O = o, H = lw.Handle });
        }
        // Trimming needs at least two roofs; TrimAll's result is indexed like L, which runs
        // parallel to c.Roofs, so only the changed entries are replaced and their options are
        // kept.
        if (L.Count > 1)
        {
            var tr = KtRoofJoin.TrimAll(L);
            for (int i = 0; i < c.Roofs.Count; i++)
                if (!object.ReferenceEquals(tr[i], c.Roofs[i].Item1))
                    c.Roofs[i] = System.Tuple.Create(tr[i], c.Roofs[i].Item2);
        }
        return c.Roofs;
    }

    /// <summary>
    /// Eave points are projected onto rr (along the view) and vv (depth) from each storey origin; a
    /// storey is rejected when the eaves lie wholly outside [0, len] or [dmin, dmax]. Of the rest,
    /// the one whose Z1 is nearest ZWall wins, the first one on ties, and null if none passes.
    /// </summary>
    private static RSt RoofStorey(TorvoLia.RoofOut r, System.Collections.Generic.List<RSt> sts,
        TorvoLia.RP rr, TorvoLia.RP vv, double len, double dmin, double dmax)
    {
        RSt best = null; double bd = double.MaxValue;
        foreach (var s in sts)
        {
            var cu = r.Eave.Select(p => (p - s.O).Dot(rr)).ToList();
            var cv = r.Eave.Select(p => (p - s.O).Dot(vv)).ToList();
            if (cu.Max() < 0 || cu.Min() > len || cv.Max() < dmin || cv.Min() > dmax) continue;
            double d = System.Math.Abs(s.Z1 - r.ZWall);
            if (d < bd) { bd = d; best = s; }
        }
        return best;
    }

    private static System.Collections.Generic.List<RRange> RoofRange(Ctx c,
        System.Collections.Generic.List<RSt> sts, double rx, double ry, double vx, double vy,
        double len, double depth, bool elev)
    {
        var R = new System.Collections.Generic.List<RRange>();
        var rr = new TorvoLia.RP(rx, ry).Unit;
        var vv = new TorvoLia.RP(vx, vy).Unit;
        foreach (var tt in RoofsOf(c))
        {
            TorvoLia.RoofOut r = tt.Item1;
            // Elevations accept roofs whose eaves reach as far as 3000 in front of the origin,
            // while sections start at -1.
            var st = RoofStorey(r, sts, rr, vv, len, elev ? -3000 : -1, System.Math.Abs(depth));
            if (st == null) continue;
            double u0, u1;
            // An elevation spans the whole eave extent; a section spans the cut intervals from
            // q[0] to q[2], and a roof the cut misses is skipped.
            if (elev)
            {
                var us = r.Eave.Select(p => (p - st.O).Dot(rr)).ToList();
                u0 = us.Min(); u1 = us.Max();
            }
            else { var sc = TorvoLia.RoofGeo.Section(r, st.O, rr); if (sc.Count == 0) continue;
                   u0 = sc.Min(q => q[0]); u1 = sc.Max(q => q[2]); }
            R.Add(new RRange { Name = st.Name, U0 = u0, U1 = u1, ZTop = r.ZTop });
        }
        return R;
    }

    /// <summary>
    /// Each range is widened by 300 on each side: U0 1000 and U1 5000 give [700, 5300], so Roofed
    /// at u = 5200 is true.
    /// </summary>
    private static System.Collections.Generic.List<double[]> RoofU(
        System.Collections.Generic.List<RRange> rg, string nm) =>
        rg.Where(q => q.Name == nm).Select(q => new[] { q.U0 - 300, q.U1 + 300 }).ToList();
    private static bool Roofed(System.Collections.Generic.List<RRange> rg, string nm, double u) =>
        RoofU(rg, nm).Any(q => q[0] <= u && u <= q[1]);
    /// <summary>
    /// Null when there are no ranges.
    /// </summary>
    private static double? RoofTop(System.Collections.Generic.List<RRange> rg) =>
        rg.Count > 0 ? (double?)rg.Max(q => q.ZTop) : null;

    /// <summary>
    /// The parapet level is added only when the storey named lastName has no roof range, and the
    /// highest roof top is added if one exists; the list is sorted ascending and can be empty.
    /// </summary>
    private static System.Collections.Generic.List<double> TopLv(string lastName, double top,
                                                                 double parapet,
        System.Collections.Generic.List<RRange> rg)
    {
        var o = new System.Collections.Generic.List<double>();
        if (parapet > 0 && !rg.Any(q => q.Name == lastName)) o.Add(top + parapet);
        var rt = RoofTop(rg);
        if (rt.HasValue) o.Add(rt.Value);
        o.Sort(); return o;
    }
    /// <summary>
    /// With no roofs the roof term is 0: top 9000 with parapet 0 gives 9000.
    /// </summary>
    private static double TopAx(double top, double parapet,
        System.Collections.Generic.List<RRange> rg) =>
        System.Math.Max(top + parapet, RoofTop(rg) ?? 0);

    /// <summary>
    /// Relabels only the entity Wipe appended last, and only if c.Out actually grew.
    /// </summary>
    private static void WipeL(Ctx c, System.Collections.Generic.IList<double[]> pts, string lay)
    {
        int m = c.Out.Count; Wipe(c, pts);
        if (c.Out.Count > m) c.Out[c.Out.Count - 1].Layer = c.L(lay);
    }

    /// <summary>
    /// One user-defined line family at angle ang, offset perpendicular to it by space; loops under
    /// 3 points are dropped, and nothing is added if none remain.
    /// </summary>
    private static void HatchUser(Ctx c, System.Collections.Generic.List<System.Collections.Generic.List<double[]>> loops,
        double ang, double space, string lay)
    {
        var hp = new ACadSharp.Entities.Hatch
        { IsAssociative = false, Layer = c.L(lay), IsSolid = false,
          PatternType = ACadSharp.Entities.HatchPatternType.UserDefined };
        var pat = new ACadSharp.Entities.HatchPattern("_USER");
        pat.Lines.Add(new ACadSharp.Entities.HatchPattern.Line
        { Angle = ang, BasePoint = XY.Zero, Offset = new XY(-space * System.Math.Sin(ang), space * System.Math.Cos(ang)) });
        hp.Pattern = pat;
        KtWalls.SetScaleAngle(hp, space, ang);
        foreach (var lo in loops)
        {
            if (lo.Count < 3) continue;
            var pb = new ACadSharp.Entities.Hatch.BoundaryPath
            { Flags = ACadSharp.Entities.BoundaryPathFlags.External | ACadSharp.Entities.BoundaryPathFlags.Polyline };
            var pl = new ACadSharp.Entities.Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (var p in lo) pl.Vertices.Add(new XYZ(p[0], p[1], 0));
            pb.Edges.Add(pl); hp.Paths.Add(pb);
        }
        if (hp.Paths.Count > 0) c.Out.Add(hp);
    }

    /// <summary>
    /// part 0 is a full-depth elevation, part 1 keeps gable or front views within [0, depth], and
    /// part 2 draws the roof cut directly; returns how many roofs matched a storey.
    /// </summary>
    private static int RoofDraw(Ctx c, System.Collections.Generic.List<RSt> sts, double rx, double ry,
                                double vx, double vy, double len, double depth, double px, double py,
                                int part)
    {
        int nd = 0;
        var rr = new TorvoLia.RP(rx, ry).Unit;
        var vv = new TorvoLia.RP(vx, vy).Unit;
        bool cutS = part > 0;
        double dmax = cutS ? depth : 1e18;
        var qu = new System.Collections.Generic.List<System.Tuple<TorvoLia.RoofView, TorvoLia.RoofOut, TorvoLia.RoofOpt, TorvoLia.RP>>();
        foreach (var tt in RoofsOf(c))
        {
            TorvoLia.RoofOut r = tt.Item1;
            var st = RoofStorey(r, sts, rr, vv, len, part == 0 ? -3000 : -1, System.Math.Abs(depth));
            if (st == null) continue;
            nd++;
            if (part == 2) { DrawRoofCut(c, r, tt.Item2, st.O, rr, len, px, py); continue; }
            var vs = TorvoLia.RoofGeo.Elevation(r, st.O, vv, cutS ? 0 : -1e18, cutS ? dmax : 1e18);
            if (part == 1) vs = vs.Where(v => v.Gable != null || v.Front).ToList();
            foreach (var v in vs) qu.Add(System.Tuple.Create(v, r, tt.Item2, st.O));
        }
        // Views are emitted by descending Depth, so nearer views are drawn after farther ones.
        foreach (var z in qu.OrderByDescending(x => x.Item1.Depth))
            DrawRoofView(c, z.Item1, z.Item2, z.Item3, z.Item4, rr, vv, dmax, px, py, cutS);
        return nd;
    }

    private static void DrawRoofView(Ctx c, TorvoLia.RoofView v, TorvoLia.RoofOut r,
                                     TorvoLia.RoofOpt o, TorvoLia.RP O, TorvoLia.RP rr,
                                     TorvoLia.RP vv, double dmax, double px, double py, bool cut)
    {
        System.Func<double[], double[]> M = q => new[] { px + q[0], py + q[1] };
        // Fascia band thickness by Kind: 1 gives 350, 3 gives 150, anything else 200.
        double th = o.Kind == 1 ? 350 : (o.Kind == 3 ? 150 : 200);
        foreach (var poly in v.Polys)
            WipeL(c, poly.Select(M).ToList(), "KT-NHIN");
        if (v.Face != null)
        {
            var grad = v.Face.Pl.Grade;
            // cg is grad/sqrt(1+grad²), the sine of the slope angle; for grad 1 and Kind 2 the
            // hatch spacing is 330 × 0.707 ≈ 233, never below 60.
            double cg = grad / System.Math.Sqrt(1 + grad * grad);
            double cs = o.Kind == 3 && grad > 1.5 ? 160 : (o.Kind == 1 ? 280 : 330);
            HatchUser(c, v.Polys.Select(pp => pp.Select(M).ToList()).ToList(), 0, System.Math.Max(60, cs * cg), "KT-HATCH");
        }
        foreach (var e in v.Edges)
            AddL(c, px + e[0][0], py + e[0][1], px + e[1][0], py + e[1][1], "KT-NHIN");
        if (v.Gable != null && o.Ped && !cut && v.Polys.Count > 0)
            Pediment(c, v.Polys[0], px, py, r.ZWall);
        if (v.Face == null) return;
        // Each eave or gable line on this face gets a band of depth th hanging below it.
        foreach (var ln in r.Lines.Where(x => (x.Kind == "EAVE" || x.Kind == "GABLE") && x.F1 == v.Face.Id))
        {
            double ua = ((ln.A - O).Dot(vv)), ub = ((ln.B - O).Dot(vv));
            // In cut mode, lines lying wholly in front of the cut plane or beyond dmax are
            // skipped.
            if (cut && (System.Math.Max(ua, ub) < 0 || System.Math.Min(ua, ub) > dmax)) continue;
            var a = ln.A; var b = ln.B;
            // The endpoint with negative depth moves to where depth is 0: with ua = -100 and ub =
            // 300, tk = 0.25.
            if (cut && (ua < 0 || ub < 0))
            { double tk = ua / (ua - ub); var ip = a + (b - a) * tk; if (ua < 0) a = ip; else b = ip; }
            double u0 = (a - O).Dot(rr), u1 = (b - O).Dot(rr);
            // Lines shorter than 5 along the view direction are seen end-on and are skipped.
            if (System.Math.Abs(u1 - u0) < 5) continue;
            double w0 = v.Face.Pl.Z(a), w1 = v.Face.Pl.Z(b);
            var L0 = new System.Collections.Generic.List<double[]> { new[] { u0, w0 }, new[] { u1, w1 }, new[] { u1, w1 - th }, new[] { u0, w0 - th } };
            var QL = L0.Select(M).ToList();
            WipeL(c, QL, "KT-NHIN"); AddP(c, QL, "KT-NHIN");
        }
    }

    private static void Pediment(Ctx c, System.Collections.Generic.List<double[]> poly, double px, double py, double zw)
    {
        // Base points are those within 1 of zw, and the apex is the highest point; the pediment is
        // skipped if the base is narrower than PileShow or the rise is under 500.
        var bs = poly.Where(q => System.Math.Abs(q[1] - zw) < 1).ToList();
        if (bs.Count < 2) return;
        double u0 = bs.Min(q => q[0]), u1 = bs.Max(q => q[0]);
        var apex = poly.OrderByDescending(q => q[1]).First();
        double uc = apex[0], zt = apex[1];
        if (u1 - u0 < PileShow || zt - zw < 500) return;
        System.Func<double, double, double[]> P = (pu, pz) => new[] { px + pu, py + pz };
        System.Action<System.Collections.Generic.List<double[]>> Blk = pts =>
        {
            WipeL(c, pts, "KT-NHIN");
            AddP(c, pts, "KT-CHITIET");
        };
        // A point on the axis a third of the way up, used to turn each rake's normal inward.
        double cu = uc, cz = zw + (zt - zw) / 3;
        foreach (var ue in new[] { u0, u1 })
        {
            double du = uc - ue, dz = zt - zw;
            double s = System.Math.Sqrt(du * du + dz * dz);
            du /= s; dz /= s;
            double nu = dz, nz = -du;
            if (nu * (cu - ue) + nz * (cz - zw) < 0) { nu = -nu; nz = -nz; }
            // Offsets the rake inward by k and intersects it with the base line z = zw; onAxis
            // intersects the same offset line with the vertical u = uc, so the 200 offset bounds
            // the molding band and the 90 offset gives its inner line.
            System.Func<double, double[]> onBase = k =>
            {
                double bu = ue + nu * k, bz = zw + nz * k;
                double t = (zw - bz) / dz;
                return new[] { bu + du * t, zw };
            };
            System.Func<double, double[]> onAxis = k =>
            {
                double bu = ue + nu * k, bz = zw + nz * k;
                double t = (uc - bu) / du;
                return new[] { uc, bz + dz * t };
            };
            var b200 = onBase(200); var a200 = onAxis(200);
            var b90 = onBase(90); var a90 = onAxis(90);
            Blk(new System.Collections.Generic.List<double[]> { P(ue, zw), P(uc, zt), P(a200[0], a200[1]), P(b200[0], b200[1]) });
            AddL(c, px + b90[0], py + b90[1], px + a90[0], py + a90[1], "KT-CHITIET");
        }
        // Two stacked cornice bands below zw: 220 deep reaching 150 past the base, then 100 deep
        // reaching 60 past it.
        Blk(new System.Collections.Generic.List<double[]> { P(u0 - 150, zw - 220), P(u1 + 150, zw - 220), P(u1 + 150, zw), P(u0 - 150, zw) });
        Blk(new System.Collections.Generic.List<double[]> { P(u0 - 60, zw - 320), P(u1 + 60, zw - 320), P(u1 + 60, zw - 220), P(u0 - 60, zw - 220) });
        AddL(c, px + u0 - 150, py + zw - 80, px + u1 + 150, py + zw - 80, "KT-CHITIET");
        // The inner triangle sits 380 inside the outline: its base rises 380, and its apex drops
        // 380·sqrt(1+slope²) so its sides stay parallel. A 6000 base with a 2000 rise gives slope
        // 0.667 and an apex drop of about 457.
        double slope = (zt - zw) / ((u1 - u0) / 2);
        double off = 380;
        double zb = zw + off;
        double za = zt - off * System.Math.Sqrt(1 + slope * slope);
        if (za - zb > 300)
        {
            double half = (za - zb) / slope;
            AddP(c, new System.Collections.Generic.List<double[]> { P(uc - half, zb), P(uc + half, zb), P(uc, za) }, "KT-CHITIET");
            // The circle sits at 36% of the inner height with a radius of 32%, capped at 380; it
            // is drawn only when the radius is at least 120, with a second ring 60 inside.
            double rad = System.Math.Min(380, (za - zb) * 0.32);
            if (rad >= 120)
            {
                double cy = zb + (za - zb) * 0.36;
                c.Out.Add(new Circle { Center = new XYZ(px + uc, py + cy, 0), Radius = rad, Layer = c.L("KT-CHITIET") });
                c.Out.Add(new Circle { Center = new XYZ(px + uc, py + cy, 0), Radius = rad - 60, Layer = c.L("KT-CHITIET") });
            }
        }
    }
}
