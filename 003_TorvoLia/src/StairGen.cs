/*
 * Builds stair geometry in millimetres: the plan drawing, the vertical section, the tread list and
 * a flight-and-turn model. Rect (or Spiral for Kind 6) lays out the tread surfaces in walking
 * order and fills in the flights, landing beams, core outlines, extra plan entities, exit point
 * and exit direction. Build then runs Draw for the plan and Section for the cut, and finally
 * Mirror when Dir is 1. KcLayout, Treads and CutAt repeat the same preparation on a scratch
 * StairOut. That preparation is an odd riser count N, riser height h = H / N and N - 1 surfaces,
 * because the last riser lands on the upper floor. Preview converts the collected entities to
 * drawing layers, placing the section to the right of the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia;

/// <summary>Dựng mặt bằng và mặt cắt cầu thang (mm, trục y hướng lên).</summary>
public static class StairGen
{
    /// <summary>Hình học thang cho mô hình: sàn bậc, vế, chiếu nghỉ / bậc quạt, dầm chiếu nghỉ và lõi.</summary>
    public static KcGeo KcLayout(StairP p0)
    {
        // The message list passed to Checked is thrown away here; only Build turns those messages
        // into a warning.
        StairP P = p0.Checked(new List<string>());
        // An even riser count is raised by one (20 becomes 21), the same as in Build, so every
        // entry point agrees on N and h.
        int N = P.N; if (N % 2 == 0) N++;
        // Riser height is total rise over riser count, e.g. H 3150 with N 21 gives h = 150.
        double h = P.H / N;
        // Scratch output: S = N - 1 tread surfaces to place. Rect and Spiral read S and Hr from it
        // and write Beff, Info and Warn into it.
        var O = new StairOut { N = N, S = N - 1, Hr = h, Beff = P.B };
        // Kind 6 selects the spiral stair everywhere in this class.
        var geom = new KcGeo { P = P, N = N, H = P.H, h = h, W = P.W, Spiral = P.Kind == 6 };

        // fls and si are filled only by Rect; they stay empty for a spiral.
        List<Fl> fls = new(); List<E> extra = new(); SecIn si = new();
        double[] exitPt, exitDir;
        List<Surf> sf;
        if (geom.Spiral)
        {
            sf = Spiral(P, O, extra, out exitPt, out exitDir);
            // The radii and sweep are clamped the same way Spiral clamps them (R0 at least 50, R
            // at least R0 + 500, sweep at least 90°), so the model matches the surfaces.
            geom.R0 = Math.Max(50, P.R0); geom.R = Math.Max(geom.R0 + 500, P.R);
            // Th is the angle per tread in radians, e.g. a 270° sweep over S = 20 treads gives
            // 3π/2 / 20 ≈ 0.236.
            geom.Sweep = Math.Max(90, P.Sweep); geom.Th = geom.Sweep * Math.PI / 180 / Math.Max(1, O.S);
        }
        else sf = Rect(P, 100, O, fls, extra, si, out exitPt, out exitDir);
        geom.Sf = sf;
        // Copies the layout warnings Rect or Spiral produced, such as too few treads or lack of
        // room.
        geom.Warn.AddRange(O.Warn);

        foreach (Surf s in sf)
            geom.Steps.Add(new KcStep { Idx = s.Idx, Type = s.Type, Poly = s.Poly, Lab = s.Lab, LvPos = s.LvPos });
        geom.Cores.AddRange(si.Cores);

        // The spiral has no flights or turns to group, so the model ends at its steps.
        if (geom.Spiral) return geom;       // thang tròn: một vế, không có chiếu nghỉ

        // vế + chỗ chuyển hướng, duyệt sàn bậc theo thứ tự
        int fi = 0; KcTurn last = null;
        // Walks the surfaces in order, grouping consecutive straight treads (Type 0) into flights
        // and consecutive non-straight surfaces (winders Type 1, flat landings Type 2) into turns,
        // so flights and turns alternate.
        for (int i = 0; i < sf.Count;)
        {
            if (sf[i].Type == 0)
            {
                // A flight extends while the next surface is straight and points the same way; the
                // dot product above 0.999 allows about 2.6° of deviation.
                int j = i; while (j + 1 < sf.Count && sf[j + 1].Type == 0 && Dot(sf[j + 1].D, sf[i].D) > 0.999) j++;
                // Rect appends one Fl per placed straight run in the same order, so the fi-th run
                // here matches fls[fi]. Without one, the origin falls back to the tread's inner
                // point moved W against the normal, which is the same outer edge Rect uses.
                Fl o = fi < fls.Count ? fls[fi] : null; fi++;
                var fl = new KcFlight { No = geom.Fls.Count + 1, I0 = sf[i].Idx, Cnt = j - i + 1, B = sf[i].Bd, D = sf[i].D, Nm = sf[i].Nm,
                    O0 = o != null ? o.O0 : Sub(sf[i].P0, Mul(sf[i].Nm, P.W)), Z0 = (sf[i].Idx - 1) * h };
                // Links a preceding turn forward to this flight, and the flight back to that turn;
                // these are 0-based list indexes.
                if (last != null) { last.Next = geom.Fls.Count; fl.Lo = geom.Turns.Count - 1; }
                geom.Fls.Add(fl); last = null; i = j + 1; continue;
            }
            // Takes the whole run of non-straight surfaces, so a landing next to winders would
            // join them in one turn.
            int e = i; while (e + 1 < sf.Count && sf[e + 1].Type != 0) e++;
            var tn = new KcTurn { No = geom.Turns.Count + 1, I0 = sf[i].Idx, I1 = sf[e].Idx,
                Kind = sf[i].Type == 2 && i == e ? 2 : 1, Prev = geom.Fls.Count - 1 };
            var pts = new List<double[]>(); for (int q = i; q <= e; q++) pts.AddRange(sf[q].Poly);
            // The turn outline is the convex hull of all its surface polygons.
            tn.Poly = Hull(pts);
            // A flat landing lies at its own top level. A winder run spans from below its first
            // surface to the top of its last, e.g. surfaces 9..11 with h 150 give 1200..1650.
            if (tn.Kind == 2) tn.Z0 = tn.Z1 = sf[i].Idx * h; else { tn.Z0 = (sf[i].Idx - 1) * h; tn.Z1 = sf[e].Idx * h; }
            // The previous flight points up to the index this turn is about to take.
            if (tn.Prev >= 0) geom.Fls[tn.Prev].Hi = geom.Turns.Count;
            geom.Turns.Add(tn); last = tn; i = e + 1;
        }
        // For each turn, the angle is found from the flights on either side: cos above 0.5 is
        // straight on (0), below -0.5 is a reversal (180), otherwise 90. Without both neighbours
        // it falls back on the stair kind: 0 for Kind 1, 180 for Kind 3.
        foreach (var tn in geom.Turns)
        {
            double[] dIn = tn.Prev >= 0 ? geom.Fls[tn.Prev].D : V(1, 0), nIn = tn.Prev >= 0 ? geom.Fls[tn.Prev].Nm : V(0, 1);
            if (tn.Prev >= 0 && tn.Next >= 0)
            { double cs = Dot(geom.Fls[tn.Prev].D, geom.Fls[tn.Next].D); tn.Ang = cs > .5 ? 0 : cs < -.5 ? 180 : 90; }
            else tn.Ang = P.Kind == 1 ? 0 : P.Kind == 3 ? 180 : 90;
            // Lx and Ly are the outline's extents along the incoming direction and its normal; a
            // turn with no incoming flight uses the x and y axes.
            tn.Lx = tn.Poly.Max(q => Dot(q, dIn)) - tn.Poly.Min(q => Dot(q, dIn));
            tn.Ly = tn.Poly.Max(q => Dot(q, nIn)) - tn.Poly.Min(q => Dot(q, nIn));
        }
        // dầm chiếu nghỉ → gán cho chiếu nghỉ phẳng cùng cao độ
        foreach (var bm in si.Beams)
        {
            double[] c = V(bm.Poly.Average(q => q[0]), bm.Poly.Average(q => q[1]));
            for (int t = 0; t < geom.Turns.Count; t++)
                if (geom.Turns[t].Kind == 2 && Math.Abs(geom.Turns[t].Z0 - bm.Top) < 1 && InHull(c, geom.Turns[t].Poly))
                { geom.Beams.Add(new KcBeam { Turn = t, Poly = bm.Poly, Top = bm.Top }); break; }
        }
        return geom;
    }
    /// <summary>
    /// Convex hull by the monotone chain method. Points are sorted by x and then y, and a lower and
    /// an upper chain are built. A point is popped whenever the turn is not clearly left (cross ≤
    /// 1e-6), so collinear points are dropped and the result runs counter-clockwise.
    /// </summary>
    static List<double[]> Hull(List<double[]> pts)     // bao lồi
    {
        var p = pts.OrderBy(a => a[0]).ThenBy(a => a[1]).ToList();
        // With fewer than three points the sorted list is returned as it is.
        if (p.Count < 3) return p;
        Func<double[], double[], double[], double> cr = (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
        var l = new List<double[]>();
        foreach (var v in p) { while (l.Count >= 2 && cr(l[l.Count - 2], l[l.Count - 1], v) <= 1e-6) l.RemoveAt(l.Count - 1); l.Add(v); }
        var u = new List<double[]>();
        for (int i = p.Count - 1; i >= 0; i--) { var v = p[i]; while (u.Count >= 2 && cr(u[u.Count - 2], u[u.Count - 1], v) <= 1e-6) u.RemoveAt(u.Count - 1); u.Add(v); }
        // Each chain ends on the other's first point, so one duplicate is removed from each before
        // joining.
        l.RemoveAt(l.Count - 1); u.RemoveAt(u.Count - 1); l.AddRange(u); return l;
    }
    /// <summary>
    /// Expects a counter-clockwise outline such as Hull returns. A point fails when it lies to the
    /// right of any edge; the tolerance applies to the cross product, so in distance it is 1
    /// divided by the edge length.
    /// </summary>
    static bool InHull(double[] p, List<double[]> h)   // nằm trong bao lồi (dung sai 1mm)
    {
        for (int i = 0; i < h.Count; i++)
        {
            var a = h[i]; var b = h[(i + 1) % h.Count];
            if ((b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]) < -1) return false;
        }
        return true;
    }
    /// <summary>Cao độ mặt dưới (gốc) của sàn bậc tại điểm q.</summary>
    static double KcRootOf(KcGeo g, Surf s, double[] q)
    {
        // The root is the underside line of a tread's step block, the line on which the step
        // triangle sits.
        double ha = g.h, zt = s.Idx * ha;
        // Spiral treads are flat slabs, so their root is their top.
        if (g.Spiral) return zt;
        // For a straight tread the root rises linearly from zt - h at its front edge P0 to zt at
        // its back edge, e.g. h 150, Bd 270, point 135 along D gives zt - 75.
        if (s.Type == 0) return zt - ha + ha * Cl01(Dot(Sub(q, s.P0), s.D) / s.Bd);
        if (s.Type == 1)
        {
            // For a winder the root follows the angle around the turn centre, measured from Fd
            // toward Fn in degrees and mapped from A0..A1 onto Z0..Z1. A point within 1 mm of the
            // centre has no angle, so the label point's direction is used instead.
            double[] v = Sub(q, s.Ctr); if (Len(v) < 1) v = Sub(s.Lab, s.Ctr);
            double a = Math.Atan2(Dot(v, s.Fn), Dot(v, s.Fd)) * 180 / Math.PI;
            // E.g. a quarter turn with A0 -90 and A1 0: a point at -45° lies halfway between Z0
            // and Z1.
            return s.Z0 + (s.Z1 - s.Z0) * Cl01((a - s.A0) / (s.A1 - s.A0));
        }
        // Flat landings sit at their own top.
        return zt;
    }

    /// <summary>Cắt các sàn bậc theo tia (P0,d): khoảng [Ua..Ub] và các điểm mặt trên / gốc, sắp theo u.</summary>
    public static List<KcCol> KcCut(KcGeo g, double[] P0, double[] d)
    {
        // n is d turned 90° counter-clockwise. An edge whose ends lie on opposite sides of the
        // line (or touch it) gives a crossing at its position along d. An edge lying on the line
        // adds both of its ends.
        double[] n = Rot90(d);
        var cs = new List<KcCol>();
        foreach (Surf s in (List<Surf>)g.Sf)
        {
            var poly = s.Poly; var us = new List<double>();
            for (int i = 0; i < poly.Count; i++)
            {
                double[] A = poly[i], B = poly[(i + 1) % poly.Count];
                double a = Dot(Sub(A, P0), n), bq = Dot(Sub(B, P0), n);
                if (a <= 0 && bq >= 0 || a >= 0 && bq <= 0)
                {
                    if (Math.Abs(a - bq) < 1e-9) { us.Add(Dot(Sub(A, P0), d)); us.Add(Dot(Sub(B, P0), d)); }
                    else { double t = a / (a - bq); us.Add(Dot(Sub(Add(A, Mul(Sub(B, A), t)), P0), d)); }
                }
            }
            // Surfaces the line misses, or only grazes over less than 1, are skipped.
            if (us.Count < 2 || us.Max() - us.Min() < 1) continue;
            var c = new KcCol { Idx = s.Idx, Type = s.Type, Ua = us.Min(), Ub = us.Max() };
            // Winders are sampled at 9 points because their root follows the angle around the
            // centre; straight treads and landings use only the two ends.
            int segs = s.Type == 1 ? 8 : 1;
            for (int j = 0; j <= segs; j++)
            {
                double u = c.Ua + (c.Ub - c.Ua) * j / segs;
                double[] q = Add(P0, Mul(d, u));
                // T holds the constant top level Idx * h; R holds the root from KcRootOf at the
                // same u.
                c.T.Add(V(u, s.Idx * g.h)); c.R.Add(V(u, KcRootOf(g, s, q)));
            }
            cs.Add(c);
        }
        // Columns come back ordered by where they start along the line, not by step number.
        return cs.OrderBy(c => c.Ua).ToList();
    }

    /// <summary>Khoảng u mà tia (P0,d) đi qua đa giác, hoặc null.</summary>
    public static double[] KcSpan(List<double[]> poly, double[] P0, double[] d)
    {
        // The same crossing test as KcCut, applied to one polygon; null when there are fewer than
        // two crossings or they span less than 1.
        double[] n = Rot90(d); var us = new List<double>();
        for (int i = 0; i < poly.Count; i++)
        {
            double[] A = poly[i], B = poly[(i + 1) % poly.Count];
            double a = Dot(Sub(A, P0), n), bq = Dot(Sub(B, P0), n);
            if (a <= 0 && bq >= 0 || a >= 0 && bq <= 0)
            {
                if (Math.Abs(a - bq) < 1e-9) { us.Add(Dot(Sub(A, P0), d)); us.Add(Dot(Sub(B, P0), d)); }
                else { double t = a / (a - bq); us.Add(Dot(Sub(Add(A, Mul(Sub(B, A), t)), P0), d)); }
            }
        }
        return us.Count >= 2 && us.Max() - us.Min() >= 1 ? new[] { us.Min(), us.Max() } : null;
    }

    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1];
    /// <summary>
    /// Clamps to the range 0..1.
    /// </summary>
    static double Cl01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>Mặt cắt đứng: khối bậc, chiếu nghỉ, dầm, lõi, lan can; khi không phải lát cắt tự do thì thêm cao độ, kích thước, tiêu đề và ký hiệu cắt.</summary>
    static void Section(StairP p, double S, StairOut o, List<Surf> sf, List<Fl> fls, SecIn si,
        double[] startPt, double[] startDir, double[] exitPt, double[] exitDir,
        double[] fP0 = null, double[] fd = null, double[] fn = null, double maxDep = 1e9)
    {
        // Panel mode serves CutAt. The caller gives the plane origin, direction, viewing normal
        // and depth limit, and the result is stored without mirroring, levels, dimensions or
        // titles.
        bool panel = fP0 != null;           // lát cắt tự do do người gọi chỉ định
        // H is the total rise N * h.
        double h = o.Hr, H = o.N * h, W = p.W;
        // Floors on slab thickness (60), beam width (100) and beam depth (slab + 50); Lf is how
        // far a floor slab is drawn beyond the start and exit.
        double Ts = Math.Max(60, p.Ts), Bd = Math.Max(100, p.Bd), Hd = Math.Max(Ts + 50, p.Hd), Lf = 1200;
        double txt = p.TxtH * S;
        // StepMat 0 means brick steps on a concrete slab, otherwise steps cast with the slab, as
        // the Info text below states.
        bool spiral = p.Kind == 6, brick = p.StepMat == 0;
        double r0 = Math.Max(50, p.R0), r1 = Math.Max(r0 + 500, p.R);
        // half is half the stair width, used for floor slab width in the spiral and Kind 5 cases.
        double half = spiral ? (r1 - r0) / 2 : W / 2;
        int cutFl = 0;
        double[] P0; double[] d; double[] n;
        // Plane choice: panel mode uses the given vectors normalised. A spiral, or a layout
        // without flights, cuts along x through the origin. Otherwise the cut runs along the
        // chosen flight (CutFl is 1-based and clamped), parallel to its outer edge and W/2 inward
        // on its centre line.
        if (panel) { P0 = fP0; d = Nrm(fd); n = Nrm(fn); }
        else if (spiral || fls.Count == 0) { P0 = V(0, 0); d = V(1, 0); n = V(0, 1); }
        else { cutFl = Math.Max(0, Math.Min(fls.Count - 1, p.CutFl - 1)); Fl f1 = fls[cutFl]; d = Nrm(Sub(f1.O1, f1.O0)); n = f1.Nm; P0 = Add(f1.O0, Mul(n, W / 2)); }

        // u is the position along the cut and M the depth in the viewing direction; positive M is
        // beyond the plane and visible.
        Func<double[], double> Uf = q => Dot(Sub(q, P0), d), M = q => Dot(Sub(q, P0), n);   // u dọc mặt cắt, M = chiều sâu nhìn
        Func<double, double[]> At = u => Add(P0, Mul(d, u));

        // Each Sol is a vertical prism on a plan polygon whose top, root and bottom levels are
        // functions of the plan point.
        var sols = new List<Sol>();
        // A downward view in panel mode builds no tread, beam, pole or railing solids; only the
        // core walls are kept.
        bool lower = panel && p.View == 3;      // nhìn xuống: không dựng khối bậc
        foreach (var s in lower ? new List<Surf>() : sf)
        {
            Surf s0 = s; double zt = s.Idx * h;
            // Mat is the hatch code carried into SecHatch; 0 means no hatch.
            var so = new Sol { Poly = s.Poly, Kind = s.Type, Order = s.Idx, Mat = brick ? 1 : 3,
                Top = q => zt };
            // Spiral treads are 50 thick slabs with no hatch.
            if (spiral) { so.Root = q => zt; so.Bot = q => zt - 50; so.Mat = 0; }
            else if (s.Type == 0)
            {
                // The waist slab thickness Ts is measured square to the slope and converted to
                // vertical, e.g. Ts 100, Bd 270, h 150: 100 * 308.9 / 270 ≈ 114.4.
                double tv = Ts * Math.Sqrt(s0.Bd * s0.Bd + h * h) / s0.Bd;   // bản dày đo vuông góc mặt nghiêng
                // Same root line as KcRootOf for straight treads; the bottom lies a constant waist
                // below it.
                so.Root = q => zt - h + h * Cl01(Dot(Sub(q, s0.P0), s0.D) / s0.Bd);
                so.Bot = q => zt - h + h * Cl01(Dot(Sub(q, s0.P0), s0.D) / s0.Bd) - tv;
            }
            else if (s.Type == 1)
            {
                // Winders use the nominal going B for the slope of their waist.
                double tv = Ts * Math.Sqrt(p.B * p.B + h * h) / p.B;          // bậc quạt
                Func<double[], double> rt = q =>
                {
                    double[] v = Sub(q, s0.Ctr); if (Len(v) < 1) v = Sub(s0.Lab, s0.Ctr);
                    double a = Math.Atan2(Dot(v, s0.Fn), Dot(v, s0.Fd)) * 180 / Math.PI;
                    return s0.Z0 + (s0.Z1 - s0.Z0) * Cl01((a - s0.A0) / (s0.A1 - s0.A0));
                };
                so.Root = rt; so.Bot = q => rt(q) - tv;
            }
            else { so.Root = q => zt; so.Bot = q => zt - Ts; so.Mat = 3; }    // chiếu nghỉ phẳng
            sols.Add(so);
        }
        if (!lower) foreach (var bm in si.Beams)                                 // dầm chiếu nghỉ
        {
            double zt = bm.Top;
            // A landing beam hangs under the landing slab, from zt - Ts down to zt - Hd.
            sols.Add(new Sol { Poly = bm.Poly, Kind = 4, Mat = 3, Top = q => zt - Ts, Root = q => zt - Ts, Bot = q => zt - Hd });
        }
        foreach (var cp in si.Cores)                                            // tường lõi thang máy
        {
            // Core walls are four bands around the core's bounding box: full-width bottom and top
            // bands and two side bands between them.
            double x0 = cp.Min(q => q[0]), x1 = cp.Max(q => q[0]), y0 = cp.Min(q => q[1]), y1 = cp.Max(q => q[1]);
            // Wall thickness is LiftT (110 when not positive), capped at a third of the shorter
            // side and at least 50, e.g. a 2000 x 1800 core with LiftT 0 gives 110.
            double th = Math.Max(50, Math.Min(p.LiftT > 0 ? p.LiftT : 110, Math.Min(x1 - x0, y1 - y0) / 3));
            foreach (var R in new[] { Dwg.Rect(x0, y0, x1, y0 + th), Dwg.Rect(x0, y1 - th, x1, y1), Dwg.Rect(x0, y0 + th, x0 + th, y1 - th), Dwg.Rect(x1 - th, y0 + th, x1, y1 - th) })
                sols.Add(new Sol { Poly = R, Kind = 5, Mat = 3, Top = q => H, Root = q => H, Bot = q => -Ts });
        }
        if (spiral && !lower)
        {
            var pole = new List<double[]>();       // trụ giữa thang tròn
            // The spiral's centre pole is a 20-sided polygon of radius r0 rising to railing height
            // above the upper floor.
            for (int k = 0; k < 20; k++) { double an = 2 * Math.PI * k / 20; pole.Add(V(r0 * Math.Cos(an), r0 * Math.Sin(an))); }
            double zt = H + p.RailH;
            sols.Add(new Sol { Poly = pole, Kind = 6, Mat = 0, Top = q => zt, Root = q => zt, Bot = q => -Ts });
        }
        // foot gathers every tread and core point to size the floor slabs and the plan cut marks;
        // a lone origin keeps Min and Max valid when nothing was placed.
        var foot = new List<double[]>(); foreach (Surf s in sf) foot.AddRange(s.Poly);
        foreach (var cp in si.Cores) foot.AddRange(cp);
        if (foot.Count == 0) foot.Add(V(0, 0));
        // Adds a floor slab strip Lf long beyond c0 along outDir, flagged Break for the zig-zag
        // end, plus a beam Bd wide under its edge. The width spans the footprint measured across
        // outDir, except for the spiral and Kind 5, which use ±half.
        Action<double[], double[], double, bool> SurfLanding = (c0, outDir, zTop, low) =>   // sàn tầng dưới / trên + dầm
        {
            double[] v = Rot90(outDir);
            double mn = -half, mx = half;
            if (!spiral && p.Kind != 5) { mn = foot.Min(q => Dot(Sub(q, c0), v)); mx = foot.Max(q => Dot(Sub(q, c0), v)); }
            double[] wa = Add(c0, Mul(v, mn)), wd = Add(c0, Mul(v, mx));
            sols.Add(new Sol { Poly = new List<double[]> { wa, wd, Add(wd, Mul(outDir, Lf)), Add(wa, Mul(outDir, Lf)) },
                Kind = 3, Mat = 3, Break = true, Top = q => zTop, Root = q => zTop, Bot = q => zTop - Ts });
            sols.Add(new Sol { Poly = new List<double[]> { wa, wd, Add(wd, Mul(outDir, Bd)), Add(wa, Mul(outDir, Bd)) },
                Kind = 4, Mat = 3, Top = q => zTop - Ts, Root = q => zTop - Ts, Bot = q => zTop - Hd });
        };
        if (!panel)
        {
            // The lower floor extends backwards from the first tread at level 0, and the upper
            // floor forwards from the exit at H.
            SurfLanding(startPt, Mul(startDir, -1), 0, true);
            SurfLanding(exitPt, exitDir, H, false);
        }
        if (panel && !lower && sf.Count > 0)
        {
            // In panel mode only the end beams are added, sized by the first and last tread
            // polygons instead of the whole footprint.
            Action<double[], double[], double, List<double[]>> LandAt = (c0, outDir, zTop, ext) =>   // dầm đầu / cuối thang theo bề rộng bậc
            {
                double[] v = Rot90(outDir);
                double mn = -half, mx = half;
                if (!spiral && p.Kind != 5) { mn = ext.Min(q => Dot(Sub(q, c0), v)); mx = ext.Max(q => Dot(Sub(q, c0), v)); }
                double[] wa = Add(c0, Mul(v, mn)), wd = Add(c0, Mul(v, mx));
                sols.Add(new Sol { Poly = new List<double[]> { wa, wd, Add(wd, Mul(outDir, Bd)), Add(wa, Mul(outDir, Bd)) }, Kind = 4, Mat = 3,
                    Top = q => zTop - Ts, Root = q => zTop - Ts, Bot = q => zTop - Hd });
            };
            LandAt(startPt, Mul(startDir, -1), 0, sf[0].Poly);
            LandAt(exitPt, exitDir, H, sf[sf.Count - 1].Poly);
        }

        // Records where the plane passes through treads and cores. Ranges are sorted and merged
        // into o.Spans when the gap between them is at most max(5, Gap + 50), e.g. Gap 100 merges
        // ranges up to 150 apart.
        if (panel)  // các khoảng u bị mặt phẳng cắt đi qua + lõi thang máy
        {
            var tu = new List<double[]>();
            foreach (var ch in lower ? new List<List<double[]>>() : sf.Select(s => s.Poly).Concat(si.Cores))
            {
                var cr = new List<double>();
                for (int i = 0; i < ch.Count; i++)
                {
                    double[] a = ch[i], b = ch[(i + 1) % ch.Count];
                    double ma = M(a), mb = M(b);
                    if (ma < 0 != mb < 0) { double t = ma / (ma - mb); cr.Add(Uf(a) + t * (Uf(b) - Uf(a))); }
                }
                if (cr.Count >= 2 && cr.Max() - cr.Min() > 1) tu.Add(new[] { cr.Min(), cr.Max() });
            }
            double merge = Math.Max(5, p.Gap + 50);
            foreach (double[] rg in tu.OrderBy(q => q[0]))
                if (o.Spans.Count > 0 && rg[0] <= o.Spans[o.Spans.Count - 1][1] + merge)
                    o.Spans[o.Spans.Count - 1][1] = Math.Max(o.Spans[o.Spans.Count - 1][1], rg[1]);
                else o.Spans.Add(new[] { rg[0], rg[1] });

            // A core is listed in o.Lifts only when the plane crosses it for more than two walls
            // plus 200, e.g. 420 with 110 walls, keeping the crossing range and the wall
            // thickness.
            foreach (var cp in si.Cores)
            {
                double x0 = cp.Min(q => q[0]), x1 = cp.Max(q => q[0]), y0 = cp.Min(q => q[1]), y1 = cp.Max(q => q[1]);
                double th = Math.Max(50, Math.Min(p.LiftT > 0 ? p.LiftT : 110, Math.Min(x1 - x0, y1 - y0) / 3));
                var tr = new List<double>();
                for (int i = 0; i < cp.Count; i++)
                {
                    double[] a = cp[i], b = cp[(i + 1) % cp.Count];
                    double ma = M(a), mb = M(b);
                    if (ma < 0 != mb < 0) { double t = ma / (ma - mb); tr.Add(Uf(a) + t * (Uf(b) - Uf(a))); }
                }
                if (tr.Count >= 2 && tr.Max() - tr.Min() > 2 * th + 200)
                    o.Lifts.Add(new[] { tr.Min(), tr.Max(), th });
            }
        }

        // khối bị cắt (Col) và khối nhìn thấy phía sau (Pc)
        var cols = new List<Col>(); var firsts = new List<Pc>();
        // Solids lying wholly in front of the plane (every depth below 0.5), or starting beyond
        // maxDep, are skipped. Those reaching below -0.5 straddle the plane and are cut; the rest
        // are seen beyond it.
        foreach (Sol so in sols)
        {
            var vals = so.Poly.Select(M).ToList();
            double ml = vals.Min();
            if (vals.Max() < 0.5 || ml > maxDep) continue;
            if (ml < -0.5)   // mặt phẳng cắt đi qua khối
            {
                // Crossing positions of the plane with the solid's outline give its cut range [u0,
                // u1].
                var uts = new List<double>();
                for (int i = 0; i < so.Poly.Count; i++)
                {
                    double[] a = so.Poly[i], b = so.Poly[(i + 1) % so.Poly.Count];
                    double va = vals[i], vb_ = vals[(i + 1) % so.Poly.Count];
                    if (va <= 0 && vb_ >= 0 || va >= 0 && vb_ <= 0)
                    {
                        if (Math.Abs(va - vb_) < 1e-9) { uts.Add(Uf(a)); uts.Add(Uf(b)); }
                        else { double t = va / (va - vb_); uts.Add(Uf(a) + t * (Uf(b) - Uf(a))); }
                    }
                }
                if (uts.Count >= 2 && uts.Max() - uts.Min() >= 1)
                {
                    double u0 = uts.Min(), u1 = uts.Max();
                    var col = new Col { So = so, Ua = u0, Ub = u1 };
                    // The cut face is sampled at 9 points for winders and at its two ends
                    // otherwise, recording top, root and bottom levels at each u.
                    int segs = so.Kind == 1 ? 8 : 1;
                    for (int i = 0; i <= segs; i++)
                    {
                        double u = u0 + (u1 - u0) * i / segs; double[] q = At(u);
                        col.T.Add(V(u, so.Top(q))); col.R.Add(V(u, so.Root(q))); col.B.Add(V(u, so.Bot(q)));
                    }
                    cols.Add(col);
                }
                continue;
            }
            // A visible solid keeps its nearest depth (not below 0), its u range and its highest
            // top.
            var pc = new Pc { So = so, Dep = Math.Max(0, ml), U0 = so.Poly.Min(Uf), U1 = so.Poly.Max(Uf) };
            pc.Top = so.Poly.Max(q => so.Top(q));
            // Bottom level at a visible solid's end: the lowest bottom among vertices within 1 of
            // that u, or at the nearest vertex if none is that close.
            Func<double, double> zat = uE =>   // đáy tại mép gần nhất
            {
                var e = so.Poly.Where(q => Math.Abs(Uf(q) - uE) < 1).ToList();
                if (e.Count == 0) e = so.Poly.OrderBy(q => Math.Abs(Uf(q) - uE)).Take(1).ToList();
                return e.Min(q => so.Bot(q));
            };
            pc.ZbL = zat(pc.U0); pc.ZbR = zat(pc.U1);
            if (pc.U1 - pc.U0 > 1) firsts.Add(pc);
        }

        var occs = new List<Occ>(); var sec = new List<E>(); var hatch = new List<Tuple<int, List<List<double[]>>>>();
        // Cut treads and landings (Kind ≤ 2) are taken in step order and chained into runs while
        // each starts within 2 of the previous column's end.
        var fch = cols.Where(c => c.So.Kind <= 2).OrderBy(c => c.So.Order).ToList();
        var segs_ = new List<List<Col>>();
        foreach (Col c in fch)
        {
            if (segs_.Count > 0 && Math.Abs(c.Ua - segs_[segs_.Count - 1].Last().Ub) < 2)
                segs_[segs_.Count - 1].Add(c); else segs_.Add(new List<Col> { c });
        }
        // la, the longest run, drives the horizontal dimensions and the side on which floor slabs
        // get their break line.
        List<Col> la = segs_.Count == 0 ? null : segs_.OrderByDescending(r => r.Count).First();
        double lcx = la != null ? (la.First().Ua + la.Last().Ub) / 2 : 0;

        foreach (List<Col> run in segs_)
        {
            var nose = new List<double[]>();
            // Run outline: the first and last top point of each column, then every bottom point in
            // reverse, giving one closed stepped shape.
            foreach (var c in run) { nose.Add(c.T[0]); nose.Add(c.T[c.T.Count - 1]); }
            var shaft = new List<double[]>();
            for (int i = run.Count - 1; i >= 0; i--) for (int j = run[i].B.Count - 1; j >= 0; j--) shaft.Add(run[i].B[j]);
            List<double[]> poly = Clean(nose.Concat(shaft).ToList(), true);
            sec.Add(new E { T = 'P', Pts = poly, Cl = true, Ly = "CUT" });
            // Cut shapes are occluders at depth -1, so every visible line behind the plane is
            // clipped against them.
            occs.Add(new Occ { Poly = poly, Dep = -1 });
            // hasFront is true when the run contains straight treads or winders, not landings
            // only; the spiral never has it.
            bool hasFront = run.Any(c => c.So.Kind <= 1) && !spiral;
            if (!spiral)
            {
                // Brick steps: the slab between the root lines and the bottom gets hatch 3, each
                // tread's step block above its root gets hatch 1, and root lines are drawn as cut
                // lines broken where a landing interrupts them.
                if (brick && hasFront)
                {
                    var comb = new List<double[]>();
                    foreach (Col c in run) comb.AddRange(c.R);
                    hatch.Add(Tuple.Create(3, new List<List<double[]>> { Clean(comb.Concat(shaft).ToList(), true) }));
                    var strips = new List<List<double[]>>();
                    var gap = new List<double[]>();
                    foreach (Col c in run)
                    {
                        if (c.So.Kind <= 1)
                        {
                            // Step block: root start, the tread top at both ends, then the root
                            // points back.
                            var sq = new List<double[]> { c.R[0], V(c.Ua, c.T[0][1]), V(c.Ub, c.T[0][1]) };
                            for (int j = c.R.Count - 1; j >= 1; j--) sq.Add(c.R[j]);
                            sq = Clean(sq, true);
                            // Blocks under 100 mm² of area are dropped.
                            if (sq.Count >= 3 && Math.Abs(Area(sq)) > 100) strips.Add(sq);
                            gap.AddRange(c.R);
                        }
                        else
                        {
                            if (gap.Count >= 2) sec.Add(new E { T = 'P', Pts = Clean(gap, false), Ly = "CUT" });
                            gap = new List<double[]>();
                        }
                    }
                    if (gap.Count >= 2) sec.Add(new E { T = 'P', Pts = Clean(gap, false), Ly = "CUT" });
                    if (strips.Count > 0) hatch.Add(Tuple.Create(1, strips));
                }
                else hatch.Add(Tuple.Create(3, new List<List<double[]>> { poly }));
            }
        }
        // Other cut solids (floor slabs, beams, core walls) are drawn as rectangles from their
        // sampled top and bottom.
        foreach (Col c in cols.Where(c => c.So.Kind > 2))   // sàn, dầm, lõi bị cắt
        {
            double zt = c.T[0][1], zb = c.B[0][1];
            List<double[]> gp;
            if (c.So.Break)      // sàn tầng: nét ngắt ở đầu xa
            {
                // The zig-zag half height is 30% of the thickness and at least 25, e.g. a 100 slab
                // gives 30.
                double gb = Math.Max(25, 0.3 * (zt - zb));
                double zm = (zt + zb) / 2;
                // The zig-zag goes at the slab end farther from lcx, the centre of the longest cut
                // run.
                bool front = Math.Abs(c.Ub - lcx) > Math.Abs(c.Ua - lcx);
                double near = front ? c.Ub : c.Ua, far = front ? c.Ua : c.Ub, sg = front ? 1 : -1;
                gp = new List<double[]> { V(far, zb), V(near, zb), V(near, zm - gb), V(near + sg * 1.1 * gb, zm - 0.25 * gb),
                    V(near - sg * 1.1 * gb, zm + 0.25 * gb), V(near, zm + gb), V(near, zt), V(far, zt) };
            }
            else gp = new List<double[]> { V(c.Ua, zb), V(c.Ub, zb), V(c.Ub, zt), V(c.Ua, zt) };
            sec.Add(new E { T = 'P', Pts = gp, Cl = true, Ly = "CUT" });
            occs.Add(new Occ { Poly = gp, Dep = -1 });
            // Only solids with a non-zero hatch code are hatched.
            if (c.So.Mat > 0) hatch.Add(Tuple.Create(c.So.Mat, new List<List<double[]>> { gp }));
        }

        // Each visible entry holds depth, outline in section coordinates, solid, and either its
        // own line list (treads) or null (draw the outline edges).
        var Lpq = new List<Tuple<double, List<double[]>, Sol, List<double[][]>>>();
        var byOrder = new Dictionary<int, Sol>();
        // byOrder keeps the first tread solid for each step number so a tread's neighbours below
        // and above can be found.
        foreach (Sol sa in sols) if (sa.Kind <= 2 && !byOrder.ContainsKey(sa.Order)) byOrder[sa.Order] = sa;
        // shared returns sa's vertices lying within 2 of any sb vertex, i.e. the edge two
        // neighbouring treads have in common.
        Func<Sol, Sol, List<double[]>> shared = (sa, sb) => sb == null ? new List<double[]>() : sa.Poly.Where(q => sb.Poly.Any(r => Len(Sub(q, r)) < 2)).ToList();
        foreach (Pc pc in firsts.Where(b => b.So.Kind <= 2))
        {
            Sol so = pc.So; double top = pc.Top;
            double su = pc.U1 - pc.U0;
            var raw = new List<double[]>();
            for (int k = 0; k < so.Poly.Count; k++)
            {
                double[] A = so.Poly[k], B = so.Poly[(k + 1) % so.Poly.Count];
                // Samples each outline edge at 8 points from its start, as (u, bottom level)
                // pairs.
                for (int j = 0; j < 8; j++) { double[] xy = Add(A, Mul(Sub(B, A), j / 8.0)); raw.Add(V(Uf(xy), so.Bot(xy))); }
            }
            // Winders and spiral treads get a 12-part bottom envelope, since their underside is
            // not a straight line in the section.
            int parts = so.Kind == 1 | spiral ? 12 : 1;
            var env = new List<double[]>();
            for (int i = 0; i <= parts; i++)
            {
                // Each envelope point takes the lowest sample within tol of its u, or the straight
                // line between the end levels when none is near, e.g. width 1200 in 12 parts:
                // points every 100 with tol 50.
                double uE = pc.U0 + su * i / parts; double tol = Math.Max(1, su / (2.0 * parts));
                if (i == 0) env.Add(V(uE, pc.ZbL));
                else if (i == parts) env.Add(V(uE, pc.ZbR));
                else { var ze = raw.Where(q => Math.Abs(q[0] - uE) <= tol).ToList(); env.Add(V(uE, ze.Count > 0 ? ze.Min(q => q[1]) : pc.ZbL + (pc.ZbR - pc.ZbL) * i / parts)); }
            }
            // Piecewise-linear bottom level along the envelope; past its last point it returns the
            // last level.
            Func<double, double> zfun = uQ =>
            {
                for (int i = 0; i + 1 < env.Count; i++) if (uQ <= env[i + 1][0] + 0.5)
                    {
                        double t = env[i + 1][0] - env[i][0] < 1e-9 ? 0 : Cl01((uQ - env[i][0]) / (env[i + 1][0] - env[i][0]));
                        return env[i][1] + (env[i + 1][1] - env[i][1]) * t;
                    }
                return env[env.Count - 1][1];
            };
            byOrder.TryGetValue(so.Order - 1, out Sol lo); byOrder.TryGetValue(so.Order + 1, out Sol hi);
            List<double[]> shLo = shared(so, lo), shHi = shared(so, hi);
            // Lines start with the tread's top edge. Riser lines from top - h up to top go at the
            // vertices shared with the step below, or, when there are none, at vertices not shared
            // with the step above, skipping positions within 0.5 of one already drawn.
            var sp = new List<double[][]> { new[] { V(pc.U0, top), V(pc.U1, top) } };
            var stepV = new List<double>();
            foreach (double[] s in shLo.Count > 0 ? shLo : so.Poly.Where(qq => !shHi.Any(r => Len(Sub(qq, r)) < 0.5)))
            {
                double uSplit = Uf(s);
                if (!stepV.Any(x => Math.Abs(x - uSplit) < 0.5))
                {
                    stepV.Add(uSplit);
                    sp.Add(new[] { V(uSplit, top - h), V(uSplit, top) });
                }
            }
            // The topmost tread also gets a vertical line at each vertex not shared with the step
            // below, from its top down to the bottom envelope.
            if (hi == null)
            {
                var camV = new List<double>();
                foreach (double[] s in so.Poly.Where(qq => !shLo.Any(r => Len(Sub(qq, r)) < 0.5)))
                {
                    double uCam = Uf(s);
                    if (!camV.Any(x => Math.Abs(x - uCam) < 0.5))
                    {
                        camV.Add(uCam);
                        sp.Add(new[] { V(uCam, top), V(uCam, zfun(uCam)) });
                    }
                }
            }
            // A non-spiral winder's underside is drawn as one flat line at its lowest bottom.
            if (so.Kind == 1 && !spiral)   // bậc quạt: đáy là một đường phẳng
            {
                double z1 = Math.Min(Math.Min(pc.ZbL, pc.ZbR), raw.Min(q => q[1]));
                env = new List<double[]> { V(pc.U0, z1), V(pc.U1, z1) };
                sp.Add(new[] { env[0], env[1] });
            }
            else for (int i = 0; i + 1 < env.Count; i++) sp.Add(new[] { env[i], env[i + 1] });
            // The tread region (top edge plus envelope) becomes an occluder at the solid's average
            // depth once its lines are drawn.
            var poly2 = new List<double[]> { V(pc.U0, top), V(pc.U1, top) };
            for (int i = env.Count - 1; i >= 0; i--) poly2.Add(env[i]);
            poly2 = Clean(poly2, true);
            double dep2 = Math.Max(0, so.Poly.Average(M));
            Lpq.Add(Tuple.Create(dep2, poly2, so, sp));
        }
        foreach (Pc pc in firsts.Where(b => b.So.Kind > 2))
        {
            // Other visible solids are drawn as a rectangle over their u range, from their lowest
            // bottom to their highest top.
            double bot = pc.So.Poly.Min(q => pc.So.Bot(q));
            Lpq.Add(Tuple.Create(pc.Dep, new List<double[]> { V(pc.U0, bot), V(pc.U1, bot), V(pc.U1, pc.Top), V(pc.U0, pc.Top) }, pc.So, (List<double[][]>)null));
        }
        bool lifted = false;   // chỉ một nhãn thang máy
        // Nearest first: each entry is clipped against the occluders already collected (cut shapes
        // and nearer solids), then becomes an occluder itself.
        foreach (var it in Lpq.OrderBy(t => t.Item1))
        {
            var cp = it.Item2;
            if (it.Item4 != null)
            {
                foreach (double[][] s in it.Item4) foreach (double[][] x in ClipOut(s[0], s[1], occs, it.Item1))
                    sec.Add(new E { T = 'L', X1 = x[0][0], Y1 = x[0][1], X2 = x[1][0], Y2 = x[1][1], Ly = "VIS" });
            }
            else for (int i = 0; i < cp.Count; i++)
                {
                    // In panel mode, core walls show only their vertical edges; horizontal edges
                    // are skipped.
                    if (panel && it.Item3.Kind == 5 && Math.Abs(cp[i][1] - cp[(i + 1) % cp.Count][1]) < 1) continue;
                    foreach (double[][] s in ClipOut(cp[i], cp[(i + 1) % cp.Count], occs, it.Item1))
                        sec.Add(new E { T = 'L', X1 = s[0][0], Y1 = s[0][1], X2 = s[1][0], Y2 = s[1][1], Ly = "VIS" });
                }
            // The lift label is placed once, at the middle of the first visible core face, at most
            // 0.55H high, and only when no nearer occluder covers it.
            if (it.Item3.Kind == 5 && !lifted)
            {
                lifted = true;
                double lx = (cp.Min(q => q[0]) + cp.Max(q => q[0])) / 2, ly = Math.Min(H * 0.55, (cp.Min(q => q[1]) + cp.Max(q => q[1])) / 2);
                double[] lp = V(lx, ly);
                if (!occs.Any(oc => oc.Dep < it.Item1 && Inside(lp, oc.Poly)))
                    sec.Add(new E { T = 'T', X1 = lx, Y1 = ly, S = "THANG MÁY", H = txt, Ha = 'c', Va = 'm', Ly = "TXT" });
            }
            occs.Add(new Occ { Poly = cp, Dep = it.Item1 });
            // Panel mode also returns every visible region in o.Masks.
            if (panel && cp.Count >= 3) o.Masks.Add(cp);
        }
        // lan can: tay vịn kép + song chắn mỗi 120mm
        if (p.Rail && p.Kind != 5 && !lower)
        {
            // Each rail point holds plan x and y, the level the handrail is measured from, and the
            // baluster foot level.
            var railPts = new List<double[]>();     // x, y, cao độ tay vịn, cao độ chân song
            if (spiral)
            {
                // cutI is the per-tread angle stored in P0[1]. The rail runs 60 inside the outer
                // radius with four points per tread, rising a quarter riser each, e.g. a 0.2 rad
                // step gives points every 0.05 rad.
                double cutI = sf.Count > 0 ? sf[0].P0[1] : 0.3, rsw = r1 - 60;
                foreach (var s in sf) for (int v = 0; v < 4; v++)
                { double a = s.P0[0] + cutI * v / 4.0; railPts.Add(new[] { rsw * Math.Cos(a), rsw * Math.Sin(a), (s.Idx + v / 4.0) * h, s.Idx * h }); }
                if (sf.Count > 0) { var s2 = sf[sf.Count - 1]; double a = s2.P0[0] + cutI; railPts.Add(new[] { rsw * Math.Cos(a), rsw * Math.Sin(a), (s2.Idx + 1) * h, (s2.Idx + 1) * h }); }
            }
            else
            {
                // Uses the inner-edge points at each surface's top level: a straight tread gives
                // its start point, other surfaces all their inner points, and the last surface
                // adds its end one riser higher.
                var head = new List<double[]>();
                for (int k = 0; k < sf.Count; k++)
                {
                    Surf s = sf[k]; double zs = s.Idx * h;
                    if (s.Type == 0) head.Add(new[] { s.Inner[0][0], s.Inner[0][1], zs, zs });
                    else foreach (var ex in s.Inner) head.Add(new[] { ex[0], ex[1], zs, zs });
                    if (k == sf.Count - 1) { double[] end = s.Inner[s.Inner.Count - 1]; head.Add(new[] { end[0], end[1], zs + h, zs + h }); }
                }
                var flat = new List<double[]>(); var idx = new List<int>();
                foreach (var hp in head)
                {
                    // Consecutive points within 0.5 in plan are merged for Offset, and idx maps
                    // every rail point to its merged plan point so levels stay per point.
                    if (flat.Count == 0 || Len(Sub(V(hp[0], hp[1]), flat[flat.Count - 1])) > 0.5) flat.Add(V(hp[0], hp[1]));
                    idx.Add(flat.Count - 1);
                }
                // Offset moves the rail 60 to the right of the walking direction; for the first
                // flight (walking +x, treads on the -y side of the inner edge) that is onto the
                // treads.
                List<double[]> off = flat.Count >= 2 ? Offset(flat, 60) : null;
                // The offset is used only if Offset kept as many points as it was given.
                if (off != null && off.Count == flat.Count)
                    for (int k = 0; k < head.Count; k++) railPts.Add(new[] { off[idx[k]][0], off[idx[k]][1], head[k][2], head[k][3] });
            }
            // Balusters fall every 120 of plan length along the rail, the first at 60.
            double walked = 0, next = 60;
            for (int k = 0; k + 1 < railPts.Count; k++)
            {
                double[] ra = railPts[k], rb = railPts[k + 1];
                double ma = M(V(ra[0], ra[1])), mb = M(V(rb[0], rb[1]));
                // Rail segments lying wholly in front of the plane are skipped; others take the
                // average depth, not below 0.
                if (ma < 0 && mb < 0) continue;
                double dep = Math.Max(0, (ma + mb) / 2);
                double[] ta = V(Uf(V(ra[0], ra[1])), ra[2] + p.RailH), tb = V(Uf(V(rb[0], rb[1])), rb[2] + p.RailH);
                // Two rail lines: the handrail top and a second one 50 lower.
                foreach (double dz in new[] { 0.0, -50.0 })
                    foreach (double[][] x in ClipOut(V(ta[0], ta[1] + dz), V(tb[0], tb[1] + dz), occs, dep))
                        sec.Add(new E { T = 'L', X1 = x[0][0], Y1 = x[0][1], X2 = x[1][0], Y2 = x[1][1], Ly = "RAIL" });
                double sl = Len(Sub(V(rb[0], rb[1]), V(ra[0], ra[1])));
                // E.g. walked 0 and a 300 segment give balusters at 60, 180 and 300, and next
                // becomes 420 for the following segment.
                for (; sl > 1 && next <= walked + sl; next += 120)
                {
                    double t = (next - walked) / sl;
                    double bx = ta[0] + (tb[0] - ta[0]) * t, bTop = ta[1] + (tb[1] - ta[1]) * t - 50, bBot = ra[3];
                    // A baluster is skipped when less than 100 remains between its foot and 50
                    // under the rail.
                    if (bTop - bBot < 100) continue;
                    foreach (double[][] x in ClipOut(V(bx, bBot), V(bx, bTop), occs, dep))
                        sec.Add(new E { T = 'L', X1 = x[0][0], Y1 = x[0][1], X2 = x[1][0], Y2 = x[1][1], Ly = "RAIL" });
                }
                walked += sl;
            }
        }

        // Panel output stops here, unmirrored and without levels, dimensions or titles.
        if (panel) { o.Sec.AddRange(sec); o.SecHatch.AddRange(hatch); return; }

        // Dir 1 negates u in the section, including the longest run's ranges so the horizontal
        // dimensions follow; the plan is flipped later by Mirror instead.
        if (p.Dir == 1)
        {
            foreach (E e in sec)
            {
                e.X1 = -e.X1; e.X2 = -e.X2;
                if (e.Pts != null) e.Pts = e.Pts.Select(q => V(-q[0], q[1])).ToList();
            }
            hatch = hatch.Select(t => Tuple.Create(t.Item1, t.Item2.Select(lp => lp.Select(q => V(-q[0], q[1])).ToList()).ToList())).ToList();
            if (la != null) foreach (Col c in la) { double ua = c.Ua; c.Ua = -c.Ub; c.Ub = -ua; }
        }
        o.Sec.AddRange(sec); o.SecHatch.AddRange(hatch);

        // Section extents come from the outline points and line ends drawn so far.
        var pts = new List<double[]>();
        foreach (E e in sec)
        {
            if (e.Pts != null) pts.AddRange(e.Pts);
            else if (e.T == 'L') { pts.Add(V(e.X1, e.Y1)); pts.Add(V(e.X2, e.Y2)); }
        }
        if (pts.Count == 0) return;
        double minX = pts.Min(q => q[0]), maxX = pts.Max(q => q[0]), minY = pts.Min(q => q[1]), maxY = pts.Max(q => q[1]);

        // cao độ sàn / chiếu nghỉ
        double lvH = 2.5 * S;
        // Level marks go at 0, each landing top and the upper floor, duplicates removed.
        var levels = new List<double> { 0 };
        foreach (Surf s in sf) if (s.Type == 2) levels.Add(s.Idx * h);
        levels.Add(H);
        levels = levels.Distinct().OrderBy(z => z).ToList();
        double lvX = minX - 3 * S;
        for (int k = 0; k < levels.Count; k++)
        {
            // flip is set when the next level is closer than 2.4 marker heights, e.g. S 50: lvH
            // 125, so levels under 300 apart.
            bool flip = k + 1 < levels.Count && levels[k + 1] - levels[k] < 2.4 * lvH;
            // Zero within 0.5 is written as ±0.000, other levels by Lv.
            o.SecLv.Add(Tuple.Create(lvX, levels[k], Math.Abs(levels[k]) < 0.5 ? "±0.000" : Lv(levels[k]), flip));
        }

        // kích thước đứng
        var dims = new List<double> { 0, H };
        if (sf.Any(s => s.Type == 2)) dims.AddRange(sf.Where(s => s.Type == 2).Select(s => s.Idx * h));
        else
            for (int k = 0; k < sf.Count; k++)
                if (sf[k].Type == 1 && (k == 0 || sf[k - 1].Type != 1))
                {
                    dims.Add((sf[k].Idx - 1) * h);
                    int j = k; while (j + 1 < sf.Count && sf[j + 1].Type == 1) j++;
                    dims.Add(sf[j].Idx * h);
                }
        dims = dims.Distinct().OrderBy(z => z).ToList();
        double dimX = maxX + 8 * S;
        for (int k = 0; k + 1 < dims.Count; k++)
            AddSecDim(o, V(maxX, dims[k]), V(maxX, dims[k + 1]), V(dimX, (dims[k] + dims[k + 1]) / 2), F0(Math.Round(dims[k + 1] - dims[k])), S);
        if (dims.Count > 2) AddSecDim(o, V(maxX, 0), V(maxX, H), V(dimX + 7 * S, H / 2), F0(H), S);

        // kích thước ngang theo vế bị cắt
        if (la != null && !spiral)
        {
            // Horizontal dimensions go under the longest cut run. Touching columns (within 2) of
            // the same kind are grouped, and a group of several straight treads is written as
            // count x going = total, e.g. 12x270=3240.
            double dimY = minY - 6 * S;
            var cs = la.OrderBy(c => c.Ua).ToList();
            for (int k = 0; k < cs.Count;)
            {
                int kind = cs[k].So.Kind, j = k;
                while (j + 1 < cs.Count && cs[j + 1].So.Kind == kind && Math.Abs(cs[j + 1].Ua - cs[j].Ub) < 2) j++;
                double ua = cs[k].Ua, ub = cs[j].Ub; int cnt = j - k + 1;
                string t = kind == 0 && cnt > 1 ? cnt + "x" + F0((ub - ua) / cnt) + "=" + F0(ub - ua) : F0(ub - ua);
                AddSecDim(o, V(ua, minY), V(ub, minY), V((ua + ub) / 2, dimY), t, S);
                k = j + 1;
            }
            // minY moves below the dimensions so the title clears them.
            minY = dimY - 2 * S;
        }

        // The title and the scale line go under everything. SecBox holds xmin, ymin, xmax, ymax of
        // the section sheet, padded for level marks and dimensions.
        double ttlY = minY - 10 * S;
        o.Sec.Add(new E { T = 'T', X1 = minX, Y1 = ttlY, S = "MẶT CẮT " + p.SecName + "-" + p.SecName, H = 5 * S, Ha = 'l', Va = 'b', Ly = "TTL" });
        o.Sec.Add(new E { T = 'T', X1 = minX, Y1 = ttlY - 7 * S, S = "TL 1:" + F0(S), H = 3 * S, Ha = 'l', Va = 'b', Ly = "TTL" });
        o.SecBox = new[] { lvX - 7 * lvH, ttlY - 8 * S, dimX + 10 * S, maxY + 2 * lvH };
        // The Info line describes the cut, the step construction, slab and beam sizes, and the
        // railing height when one is drawn.
        o.Info.Add("Mặt cắt " + p.SecName + "-" + p.SecName + (spiral ? " qua tâm thang" : " qua vế " + (cutFl + 1)) + ": "
            + (spiral ? "bậc thép / gỗ dày 50 trên trụ Ø" + F0(2 * r0)
                : (brick ? "bậc xây gạch trên bản BTCT dày " : "bậc BTCT liền bản dày ") + F0(Ts) + ", dầm chiếu nghỉ / chiếu tới " + F0(Bd) + "x" + F0(Hd))
            + (p.Rail && p.Kind != 5 ? ", lan can cao " + F0(p.RailH) : ""));

        // Draw 2 adds cut marks to the plan at both ends, 16S beyond the footprint along the cut:
        // a tick along the cut, an arrow toward the viewing side n, and the section name.
        if (p.Draw == 2)    // ký hiệu vết cắt trên mặt bằng
        {
            var fu = foot.Select(Uf).ToList();
            double ua = fu.Min() - 16 * S, ub = fu.Max() + 16 * S, tick = 5 * S, th = 3 * S;
            foreach (var mk in new[] { Tuple.Create(ua, 1.0), Tuple.Create(ub, -1.0) })
            {
                double[] pa = At(mk.Item1), pd = Mul(d, mk.Item2);
                o.Es.Add(new E { T = 'L', X1 = pa[0], Y1 = pa[1], X2 = pa[0] + pd[0] * tick, Y2 = pa[1] + pd[1] * tick, Ly = "MARK" });
                double[] tip = Add(pa, Mul(n, 1.2 * tick)), bs = Add(pa, Mul(n, 1.2 * tick - 1.5 * S));
                o.Es.Add(new E { T = 'L', X1 = pa[0], Y1 = pa[1], X2 = bs[0], Y2 = bs[1], Ly = "SYM" });
                o.Es.Add(new E { T = 'S', Pts = new List<double[]> { tip, Add(bs, Mul(d, 0.5 * S)), Sub(bs, Mul(d, 0.5 * S)) }, Ly = "SYM" });
                double[] tp = Add(Add(pa, Mul(n, 1.2 * tick + 0.9 * th)), Mul(pd, -0.2 * tick));
                o.Es.Add(new E { T = 'T', X1 = tp[0], Y1 = tp[1], S = p.SecName, H = th, Ha = 'c', Va = 'm', Ly = "SYM" });
            }
        }
    }

    /// <summary>Kích thước trên mặt cắt; chữ dời ra ngoài khi không đủ chỗ.</summary>
    static void AddSecDim(StairOut o, double[] a, double[] b, double[] l, string txt, double S)
    {
        var di = new StairDim { A = a, B = b, L = l, Txt = txt };
        // Text width is estimated at 1.5S per character. When it would not fit along the dimension
        // (less 0.3S), the text is moved off to the side of l, 5.5S beyond the dimension line.
        if (1.5 * S * txt.Length > Len(Sub(b, a)) - 0.3 * S)
        {
            double[] nr = Rot90(Nrm(Sub(b, a)));
            double[] m = Mul(Add(a, b), 0.5);
            if (Dot(Sub(l, m), nr) < 0) nr = Mul(nr, -1);
            // e.g. S 50 and text "3150": 300 needed, so a 250 dimension gets its text moved out.
            di.T = Add(Add(m, Mul(nr, Dot(Sub(l, m), nr))), Mul(nr, 5.5 * S));
        }
        o.SecDims.Add(di);
    }

    /// <summary>Bỏ điểm trùng và điểm thẳng hàng.</summary>
    static List<double[]> Clean(List<double[]> pts, bool closed)
    {
        // Drops points within 0.3 of the previous one, and for a closed outline a last point
        // repeating the first.
        var a = new List<double[]>();
        foreach (double[] q in pts) if (a.Count == 0 || Len(Sub(q, a[a.Count - 1])) > 0.3) a.Add(q);
        if (closed && a.Count > 1 && Len(Sub(a[0], a[a.Count - 1])) <= 0.3) a.RemoveAt(a.Count - 1);
        bool changed = true;
        // Repeatedly removes a vertex where the path goes straight on (cross product small
        // relative to the edge lengths and no reversal); reversing spikes stay, as do the end
        // points of an open path.
        while (changed && a.Count > 2)
        {
            changed = false;
            for (int i = closed ? 0 : 1; i < (closed ? a.Count : a.Count - 1); i++)
            {
                double[] prev = a[(i - 1 + a.Count) % a.Count], cur = a[i], nxt = a[(i + 1) % a.Count];
                double[] u = Sub(cur, prev), w = Sub(nxt, cur);
                if (Math.Abs(u[0] * w[1] - u[1] * w[0]) < 1e-6 * Math.Max(1, Len(u) * Len(w)) && Dot(u, w) >= 0)
                { a.RemoveAt(i); changed = true; break; }
            }
        }
        return a;
    }

    /// <summary>
    /// Signed shoelace area, positive for counter-clockwise outlines.
    /// </summary>
    static double Area(List<double[]> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++) { double[] c = p[i], d = p[(i + 1) % p.Count]; a += c[0] * d[1] - d[0] * c[1]; }
        return a / 2;
    }

    /// <summary>Điểm nằm hẳn trong đa giác (cách cạnh hơn 0.5mm).</summary>
    static bool Inside(double[] pt, List<double[]> poly)
    {
        // Even-odd ray test together with the closest distance to any edge; a point within 0.5 of
        // the boundary counts as outside, so shapes that share an edge do not hide each other's
        // outline.
        bool inside = false; double near = 1e18;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            double[] a = poly[i], b = poly[j];
            if (a[1] > pt[1] != b[1] > pt[1] && pt[0] < (b[0] - a[0]) * (pt[1] - a[1]) / (b[1] - a[1]) + a[0]) inside = !inside;
            double[] e = Sub(b, a);
            double ee = Dot(e, e);
            double t = ee < 1e-12 ? 0 : Cl01(Dot(Sub(pt, a), e) / ee);
            near = Math.Min(near, Len(Sub(pt, Add(a, Mul(e, t)))));
        }
        return inside && near > 0.5;
    }

    /// <summary>Phần đoạn a-b không bị che bởi các khối nằm trước (Dep nhỏ hơn).</summary>
    static List<double[][]> ClipOut(double[] a, double[] b, List<Occ> occs, double dep)
    {
        // Returns the visible pieces of segment a-b as start and end point pairs.
        var res = new List<double[][]>();
        double[] e = Sub(b, a);
        if (Len(e) < 0.5) return res;
        // Only occluders nearer than dep (by more than 0.01) can hide the segment; cut shapes at
        // -1 hide everything behind the plane.
        var front = occs.Where(oc => oc.Dep < dep - 0.01).ToList();
        var ts = new List<double> { 0, 1 };
        foreach (Occ oc in front)
            for (int k = 0; k < oc.Poly.Count; k++)
            {
                double[] l = oc.Poly[k], c = Sub(oc.Poly[(k + 1) % oc.Poly.Count], l);
                double den = e[0] * c[1] - e[1] * c[0];
                if (Math.Abs(den) < 1e-12) continue;
                double[] pa = Sub(l, a);
                double t = (pa[0] * c[1] - pa[1] * c[0]) / den, s = (pa[0] * e[1] - pa[1] * e[0]) / den;
                // Parameters where the segment crosses an occluder edge split it; each piece
                // between splits is judged by its midpoint.
                if (t > 1e-9 && t < 0.999999999 && s >= -1e-9 && s <= 1.000000001) ts.Add(t);
            }
        ts = ts.OrderBy(t => t).ToList();
        double st = -1;
        for (int k = 0; k + 1 < ts.Count; k++)
        {
            if (ts[k + 1] - ts[k] < 1e-9) continue;
            double[] m = Add(a, Mul(e, (ts[k] + ts[k + 1]) / 2));
            // st marks the start of the current visible stretch; it is closed when a hidden piece
            // follows, or at b.
            if (!front.Any(oc => Inside(m, oc.Poly))) { if (st < 0) st = ts[k]; }
            else if (st >= 0) { res.Add(new[] { Add(a, Mul(e, st)), Add(a, Mul(e, ts[k])) }); st = -1; }
        }
        if (st >= 0) res.Add(new[] { Add(a, Mul(e, st)), b });
        return res;
    }

    static double[] V(double x, double y) => new[] { x, y };
    static double[] Add(double[] a, double[] b) => V(a[0] + b[0], a[1] + b[1]);
    static double[] Sub(double[] a, double[] b) => V(a[0] - b[0], a[1] - b[1]);
    static double[] Mul(double[] a, double k) => V(a[0] * k, a[1] * k);
    /// <summary>
    /// Point p moved a along d and b along n.
    /// </summary>
    static double[] Lin(double[] p, double[] d, double a, double[] n, double b) => V(p[0] + d[0] * a + n[0] * b, p[1] + d[1] * a + n[1] * b);
    /// <summary>
    /// Turns a vector 90° counter-clockwise.
    /// </summary>
    static double[] Rot90(double[] v) => V(-v[1], v[0]);
    static double Len(double[] v) => Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
    /// <summary>
    /// A near-zero vector normalises to +x.
    /// </summary>
    static double[] Nrm(double[] v) { double l = Len(v); return l < 1e-12 ? V(1, 0) : V(v[0] / l, v[1] / l); }
    /// <summary>
    /// Direction angle in degrees, -180..180.
    /// </summary>
    static double Deg(double[] v) => Math.Atan2(v[1], v[0]) * 180 / Math.PI;

    /// <summary>Góc chữ đọc được (-90..90].</summary>
    public static double Readable(double a)
    {
        // The angle is reduced to 0..360, then turned by 180 when it would read upside down, e.g.
        // 200 → 20, 300 → -60, 90 stays 90.
        a %= 360; if (a < 0) a += 360;
        if (a > 90.001 && a <= 270.001) a -= 180; else if (a > 270.001) a -= 360;
        return a;
    }

    /// <summary>
    /// Area centroid of a polygon; a degenerate outline falls back to the average of its vertices.
    /// </summary>
    static double[] Centroid(List<double[]> p)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++)
        {
            double[] e = p[i], f = p[(i + 1) % p.Count];
            double g = e[0] * f[1] - f[0] * e[1];
            a += g; cx += (e[0] + f[0]) * g; cy += (e[1] + f[1]) * g;
        }
        if (Math.Abs(a) < 1e-9) return V(p.Average(q => q[0]), p.Average(q => q[1]));
        return V(cx / (3 * a), cy / (3 * a));
    }

    /// <summary>Kích thước mặt bằng, đặt lệch off ra ngoài theo outDir.</summary>
    static void AddDim(StairOut o, double[] a, double[] b, double[] outDir, double off, double S, string txt)
    {
        // The dimension line sits off along outDir from the measured edge. Its text moves a
        // further 5.5S out when its estimated width exceeds the length less S.
        double[] m = Mul(Add(a, b), .5);
        var di = new StairDim { A = a, B = b, L = Add(m, Mul(outDir, off)), Txt = txt };
        if (1.5 * S * txt.Length > Len(Sub(b, a)) - 1 * S) di.T = Add(m, Mul(outDir, off + 5.5 * S));
        o.Dims.Add(di);
    }

    /// <summary>
    /// Near-whole values print without decimals, others with one, e.g. 149.98 → "150", 142.857 →
    /// "142.9".
    /// </summary>
    static string F0(double v) =>
        Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Cao độ theo mét, có dấu: 3150 → "+3.150".</summary>
    static string Lv(double mm)
    {
        // e.g. -450 gives "-0.450"; zero or positive values get a "+".
        double mv = mm / 1000;
        return (mv >= 0 ? "+" : "") + mv.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>Mặt bằng (và mặt cắt nếu chọn) của cầu thang.</summary>
    public static StairOut Build(StairP p, double S)
    {
        var O = new StairOut();
        // Adjustments reported by Checked are collected into a single warning.
        var w = new List<string>(); StairP P = p.Checked(w); if (w.Count > 0) O.Warn.Add("Đã chỉnh thông số ngoài khoảng: " + string.Join("; ", w) + ".");

        // Unlike the other entry points, an even count here is also reported.
        int N = P.N; if (N % 2 == 0) { O.Warn.Add("Số bậc phải lẻ (19, 21, 23, 25…): " + N + " → dùng " + (N + 1) + "."); N++; }
        double h = P.H / N;
        O.N = N; O.S = N - 1; O.Hr = h; O.Beff = P.B;

        List<Surf> sf; List<Fl> fls = new(); List<E> extra = new(); double[] exitPt, exitDir;
        SecIn si = new();
        if (P.Kind == 6) sf = Spiral(P, O, extra, out exitPt, out exitDir);
        else sf = Rect(P, S, O, fls, extra, si, out exitPt, out exitDir);

        // Comfort rule 2h + b, e.g. h 150 and b 300 give 600; for Kind 5 the going is Beff as set
        // by Rect, not B.
        double beff = O.Beff, run = 2 * h + beff;
        O.Info.Insert(0, $"{N} bậc: cao bậc h = {F0(h)} mm, mặt bậc b = {F0(beff)} mm{(P.Kind == 6 ? " (ở giữa vế)" : "")}, 2h + b = {F0(run)} mm");
        if (h > 180) O.Warn.Add($"Bậc cao {F0(h)} mm (> 180): tăng số bậc.");
        if (h < 140) O.Warn.Add($"Bậc thấp {F0(h)} mm (< 140): giảm số bậc.");
        if (P.Kind != 6)
        {
            // The warning fires outside 580..660 and is skipped for the spiral, whose going varies
            // across the width.
            if (run < 580 || run > 660) O.Warn.Add($"2h + b = {F0(run)} mm ngoài khoảng dễ đi 600–650 mm: chỉnh mặt bậc.");
        }
        if (P.Kind != 6 && P.W < 750) O.Warn.Add($"Vế rộng {F0(P.W)} mm hẹp (nhà ở nên ≥ 900).");

        // Draw runs before Section, and Mirror runs last, so the cut marks Section adds to the
        // plan are flipped with it.
        Draw(P, S, O, sf, fls, extra, exitPt, exitDir);

        // Draw 1 hides the plan; any non-zero Draw builds a section.
        O.PlanOn = P.Draw != 1;
        if (P.Draw != 0 && sf.Count > 0)
        {
            double[] c0; double[] dir;
            // The section starts at the first walk point of a spiral, tangent to its first tread,
            // or at mid-width of the first tread's front edge along +x.
            if (P.Kind == 6) { c0 = sf[0].Walk[0]; double ang = sf[0].P0[0]; dir = V(-Math.Sin(ang), Math.Cos(ang)); }
            else { c0 = V(0, P.W / 2); dir = V(1, 0); }
            Section(P, S, O, sf, fls, si, c0, dir, exitPt, exitDir);
            // The section is shown only if it produced entities and a sheet box.
            O.SecOn = O.Sec.Count > 0 && O.SecBox != null;
        }

        // Only plan entities and plan dimensions are flipped here; the section was already
        // mirrored inside Section.
        if (P.Dir == 1) Mirror(O);
        return O;
    }

    /// <summary>Mặt bậc (đã lật nếu thang ngược chiều) và, nếu yêu cầu, các tường kín của mặt bằng.</summary>
    public static List<StairTread> Treads(StairP p, double S, out double riser, List<List<double[]>> walls)
    {
        StairP P = p.Checked(new List<string>());
        int N = P.N; if (N % 2 == 0) N++;
        double h = P.H / N; riser = h;
        var o = new StairOut { N = N, S = N - 1, Hr = h, Beff = P.B };
        var extra = new List<E>();
        double[] exitPt, exitDir;
        List<Surf> sf = P.Kind == 6 ? Spiral(P, o, extra, out exitPt, out exitDir)
            : Rect(P, S, o, new List<Fl>(), extra, new SecIn(), out exitPt, out exitDir);
        // Dir 1 negates y, matching Mirror.
        double sg = P.Dir == 1 ? -1 : 1;
        var ts = new List<StairTread>();
        foreach (Surf f in sf)
            if (f.Poly != null && f.Poly.Count >= 3)
                ts.Add(new StairTread { Idx = f.Idx, Type = f.Type, Poly = f.Poly.Select(q => V(q[0], sg * q[1])).ToList() });
        // Wall outlines come from a full Build, such as the core outlines Rect adds for Kind 5;
        // these have already passed through Mirror.
        if (walls != null)
            foreach (E e in Build(p, S).Es)
                if (e.Ly == "WALL" && e.T == 'P' && e.Cl && e.Pts != null && e.Pts.Count >= 3) walls.Add(e.Pts);
        return ts;
    }

    /// <summary>Lát cắt tự do tại (P0, d, n) với chiều sâu nhìn tối đa maxDep.</summary>
    public static StairOut CutAt(StairP p, double S, double[] P0, double[] d, double[] n, double maxDep)
    {
        // Same preparation as Build, without warnings or plan drawing.
        var O = new StairOut();
        StairP P = p.Checked(new List<string>());
        int N = P.N; if (N % 2 == 0) N++;
        double h = P.H / N;
        O.N = N; O.S = N - 1; O.Hr = h; O.Beff = P.B;
        List<Surf> sf; List<Fl> fls = new(); List<E> extra = new(); double[] exitPt, exitDir;
        SecIn si = new();
        if (P.Kind == 6) sf = Spiral(P, O, extra, out exitPt, out exitDir);
        else sf = Rect(P, S, O, fls, extra, si, out exitPt, out exitDir);
        // With no surfaces placed, the output stays empty.
        if (sf.Count == 0) return O;
        double[] c0; double[] dir;
        if (P.Kind == 6) { c0 = sf[0].Walk[0]; double ang = sf[0].P0[0]; dir = V(-Math.Sin(ang), Math.Cos(ang)); }
        else { c0 = V(0, P.W / 2); dir = V(1, 0); }
        // Output is the raw panel section: Sec, SecHatch, Spans, Lifts and Masks.
        Section(P, S, O, sf, fls, si, c0, dir, exitPt, exitDir, P0, d, n, maxDep);
        return O;
    }

    /// <summary>Xếp bậc cho thang thẳng, chữ L, chữ U, hai lần quay và thang quanh lõi thang máy.</summary>
    static List<Surf> Rect(StairP p, double S, StairOut o, List<Fl> fls, List<E> extra, SecIn si, out double[] exitPt, out double[] exitDir)
    {
        // cnt is the number of tread surfaces to place. Each landing takes one surface and each
        // quarter or half turn either one landing or its winders.
        int cnt = o.S;
        double W = p.W, b = p.B, off = 7 * S;
        // Turn 1 means winders: at least 2 per quarter turn and 3 per half turn; otherwise each
        // turn is one landing.
        int k90 = p.Turn == 1 ? Math.Max(2, p.K90) : 1, k180 = p.Turn == 1 ? Math.Max(3, p.K180) : 1;
        var els = new List<El>();
        int rest, n1, n2, n3;
        switch (p.Kind)
        {
            case 0:
                els.Add(new El { T = 'F', Cnt = cnt, B = b });
                break;
            case 1:
                // The remaining treads are split with the extra one in the first flight, e.g. cnt
                // 20: rest 19, n1 10, n2 9.
                rest = cnt - 1; n1 = (rest + 1) / 2; n2 = rest - n1;
                els.Add(new El { T = 'F', Cnt = n1, B = b });
                els.Add(new El { T = 'L', Len = Math.Max(W, p.Land) });
                els.Add(new El { T = 'F', Cnt = n2, B = b });
                break;
            case 2:
                // Corner turn: winders or a corner landing between two flights.
                rest = cnt - k90; n1 = (rest + 1) / 2; n2 = rest - n1;
                els.Add(new El { T = 'F', Cnt = n1, B = b });
                els.Add(new El { T = 'Q' });
                els.Add(new El { T = 'F', Cnt = n2, B = b });
                break;
            case 3:
                // Half turn: winders or a wide landing between two parallel flights.
                rest = cnt - k180; n1 = (rest + 1) / 2; n2 = rest - n1;
                els.Add(new El { T = 'F', Cnt = n1, B = b });
                els.Add(new El { T = 'U' });
                els.Add(new El { T = 'F', Cnt = n2, B = b });
                break;
            case 4:
                rest = cnt - 2 * k90;
                // Two quarter turns: the middle flight takes N2 (clamped to 1..rest-2) or about
                // 20% of the rest, e.g. cnt 20 with one landing each: rest 18, n2 4, n1 7, n3 7.
                n2 = p.N2 > 0 ? Math.Max(1, Math.Min(p.N2, rest - 2)) : Math.Max(1, (int)Math.Round(rest * 0.2));
                n1 = (rest - n2 + 1) / 2; n3 = rest - n2 - n1;
                els.Add(new El { T = 'F', Cnt = n1, B = b });
                els.Add(new El { T = 'Q' });
                els.Add(new El { T = 'F', Cnt = n2, B = b });
                els.Add(new El { T = 'Q' });
                els.Add(new El { T = 'F', Cnt = n3, B = b });
                break;
            default:
            {
                // Kind 5 runs four flights around a lift core: treads per side = round(core side /
                // B), with the going stretched to fit exactly, e.g. LiftW 1600, LiftT 200, B 270:
                // coreW 2000, 7 treads of 285.7.
                double coreW = p.LiftW + 2 * p.LiftT, coreD = p.LiftD + 2 * p.LiftT;
                int nx = Math.Max(1, (int)Math.Round(coreW / b)), ny = Math.Max(1, (int)Math.Round(coreD / b));
                for (int side = 0; side < 4; side++)
                {
                    if (side > 0) els.Add(new El { T = 'Q' });
                    els.Add(new El { T = 'F', Cnt = side % 2 == 0 ? nx : ny, B = side % 2 == 0 ? coreW / nx : coreD / ny });
                }
                // Beff becomes the smaller of the two goings, so the comfort check in Build uses
                // it.
                o.Beff = Math.Min(coreW / nx, coreD / ny);
                double wt = p.LiftT;
                // Core walls are drawn as outer and inner outlines on WALL, with an inset
                // rectangle and its two diagonals on VIS, just beyond the inner edge line y = W.
                extra.Add(new E { T = 'P', Pts = Dwg.Rect(0, W, coreW, W + coreD), Cl = true, Ly = "WALL" });
                si.Cores.Add(Dwg.Rect(0, W, coreW, W + coreD));
                extra.Add(new E { T = 'P', Pts = Dwg.Rect(wt, W + wt, coreW - wt, W + coreD - wt), Cl = true, Ly = "WALL" });
                double inset = Math.Min(p.LiftW, p.LiftD) * 0.1;
                extra.Add(new E { T = 'P', Pts = Dwg.Rect(wt + inset, W + wt + inset, coreW - wt - inset, W + coreD - wt - inset), Cl = true, Ly = "VIS" });
                extra.Add(new E { T = 'L', X1 = wt + inset, Y1 = W + wt + inset, X2 = coreW - wt - inset, Y2 = W + coreD - wt - inset, Ly = "VIS" });
                extra.Add(new E { T = 'L', X1 = wt + inset, Y1 = W + coreD - wt - inset, X2 = coreW - wt - inset, Y2 = W + wt + inset, Ly = "VIS" });
                double iw = coreW - 2 * wt - 2 * inset, id = coreD - 2 * wt - 2 * inset;
                bool tall = id > 1.15 * iw;
                // The negative height asks Draw for at most that size, capped at the plan text
                // height; the label turns 90° in a tall core.
                extra.Add(new E { T = 'T', X1 = coreW / 2, Y1 = W + coreD / 2, S = "THANG MÁY", H = -0.8 * (tall ? id : iw) / 6.84, Rot = tall ? 90 : 0, Ha = 'c', Va = 'm', Ly = "TXT" });
                o.Info.Add("Lõi thang máy " + F0(coreW) + " x " + F0(coreD) + " (lòng " + F0(p.LiftW) + " x " + F0(p.LiftD) + ", tường " + F0(wt) + "): vế " + nx + " / " + ny + " bậc, mặt bậc " + F0(coreW / nx) + " / " + F0(coreD / ny) + " mm");
                break;
            }
        }
        // A flight left with no treads means the risers cannot fill this shape; Kind 5 is exempt.
        foreach (El el in els)
            if (el.T == 'F' && el.Cnt < 1 && p.Kind < 5) { o.Warn.Add("Số bậc quá ít cho dạng thang này: tăng số bậc hoặc bớt bậc quạt."); break; }
        Action<double[], double[], double[], string> dim = (pa, pb, outDir, txt) => AddDim(o, pa, pb, outDir, off, S, txt);

        var sf = new List<Surf>();
        int q = 0;
        // The walking state: r is on the inner edge line, s the walking direction, and t the
        // normal toward the inner side; each surface spans W from that line along -t.
        double[] r = V(0, W), s = V(1, 0), t = V(0, 1);     // điểm mép trong, hướng đi, pháp tuyến vào trong
        var parts = new List<string>();
        foreach (El el in els)
        {
            // Placement stops once cnt surfaces exist, so later elements may be shortened or
            // dropped.
            if (q >= cnt) break;
            if (el.T == 'F')
            {
                int m = Math.Min(el.Cnt, cnt - q);
                if (m > 0)
                {
                    // Each straight tread is a W x B rectangle behind r. Its label sits 0.76W from
                    // the inner edge, its walk point on the centre line, and both ends on the
                    // inner edge.
                    var fl = new Fl { O0 = Sub(r, Mul(t, W)), Nm = t, Cnt = m, B = el.B };
                    for (int i = 0; i < m; i++)
                    {
                        double[] a0 = Add(r, Mul(s, i * el.B)), a1 = Add(r, Mul(s, (i + 1) * el.B));
                        var st = new Surf { Idx = ++q, Type = 0, P0 = a0, D = s, Nm = t, Bd = el.B };
                        st.Poly.Add(Sub(a0, Mul(t, W))); st.Poly.Add(Sub(a1, Mul(t, W))); st.Poly.Add(a1); st.Poly.Add(a0);
                        double[] mid = Mul(Add(a0, a1), 0.5);
                        st.Lab = Sub(mid, Mul(t, 0.76 * W));
                        st.Walk.Add(Sub(mid, Mul(t, W / 2)));
                        st.Inner.Add(a0); st.Inner.Add(a1);
                        sf.Add(st);
                    }
                    r = Add(r, Mul(s, m * el.B));
                    fl.O1 = Sub(r, Mul(t, W));
                    fls.Add(fl);
                    parts.Add("vế " + m + " bậc");
                }
            }
            else if (el.T == 'L')
            {
                // Straight landing, max(W, Land) long, using one surface index (one riser).
                var st = new Surf { Idx = ++q, Type = 2 };
                st.Poly.Add(Sub(r, Mul(t, W))); st.Poly.Add(Lin(r, s, el.Len, t, -W)); st.Poly.Add(Add(r, Mul(s, el.Len))); st.Poly.Add(r);
                st.Walk.Add(Lin(r, s, el.Len / 2, t, -W / 2));
                st.Inner.Add(r); st.Inner.Add(Add(r, Mul(s, el.Len)));
                st.Lab = Lin(r, s, el.Len / 2, t, -0.28 * W);
                st.LvPos = Lin(r, s, el.Len / 2, t, -0.76 * W);
                st.LvRot = Deg(s);
                sf.Add(st);
                dim(Sub(r, Mul(t, W)), Lin(r, s, el.Len, t, -W), Mul(t, -1), F0(el.Len));
                double[] end = Add(r, Mul(s, el.Len));
                double top = st.Idx * o.Hr;
                // Beams of width Bd lie across both ends of the landing, at the landing's top
                // level.
                si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(r, Mul(t, W)), r, Add(r, Mul(s, p.Bd)), Lin(r, s, p.Bd, t, -W) }, Top = top });
                si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(end, Mul(t, W)), end, Sub(end, Mul(s, p.Bd)), Lin(end, s, -p.Bd, t, -W) }, Top = top });
                r = end;
                parts.Add("chiếu nghỉ " + F0(el.Len));
            }
            else if (el.T == 'Q')
            {
                double[] c = r;
                // A flat corner landing is used when winders are off or fewer than 2 surfaces
                // remain.
                if (p.Turn == 0 || cnt - q < 2)
                {
                    var st = new Surf { Idx = ++q, Type = 2 };
                    st.Poly.Add(Sub(c, Mul(t, W))); st.Poly.Add(Lin(c, s, W, t, -W)); st.Poly.Add(Add(c, Mul(s, W))); st.Poly.Add(c);
                    st.Walk.Add(Lin(c, s, W / 2, t, -W / 2));
                    st.Inner.Add(c);
                    st.Lab = Lin(c, s, 0.27 * W, t, -0.27 * W);
                    st.LvPos = Lin(c, s, 0.68 * W, t, -0.68 * W);
                    st.LvRot = Deg(Sub(s, t));
                    sf.Add(st);
                    parts.Add("chiếu nghỉ góc");
                    double top = st.Idx * o.Hr;
                    // Two beams sit at the corner c, one across each flight joining the landing.
                    si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(c, Mul(t, W)), c, Add(c, Mul(s, p.Bd)), Lin(c, s, p.Bd, t, -W) }, Top = top });
                    si.Beams.Add(new Beam { Poly = new List<double[]> { c, Add(c, Mul(s, W)), Lin(c, s, W, t, -p.Bd), Sub(c, Mul(t, p.Bd)) }, Top = top });
                }
                else
                {
                    // Winders fan from the inner corner c at equal angles from -90° to 0°. Each
                    // ray stops at the W x W square's near side or far side, and hitSide records
                    // which.
                    int nw = Math.Min(k90, cnt - q), first = q + 1;
                    var rays = new List<double[]>(); var hitSide = new List<int>();
                    for (int i = 0; i <= nw; i++)
                    {
                        double an = (-90 + 90.0 * i / nw) * Math.PI / 180;
                        double cs = Math.Cos(an), sn = Math.Sin(an);
                        double lb = sn < -1e-9 ? W / -sn : 1e18, ls = cs > 1e-9 ? W / cs : 1e18;
                        double len = Math.Min(lb, ls);
                        rays.Add(Lin(c, s, cs * len, t, sn * len));
                        hitSide.Add(lb <= ls ? 0 : 1);
                    }
                    double[] corner = Lin(c, s, W, t, -W);
                    for (int i = 0; i < nw; i++)
                    {
                        // Every winder in the run shares Z0..Z1 over the whole run, so the root
                        // rises with the angle across all of them.
                        var st = new Surf { Idx = ++q, Type = 1, Ctr = c, Fd = s, Fn = t, A0 = -90, A1 = 0, Z0 = (first - 1) * o.Hr, Z1 = (first + nw - 1) * o.Hr };
                        st.Poly.Add(c); st.Poly.Add(rays[i]);
                        // When one ray ends on the near side and the next on the far side, the
                        // outer corner is added to close the winder, e.g. nw 2: the -45° ray
                        // reaches that corner and the second winder gets it.
                        if (hitSide[i] == 0 && hitSide[i + 1] == 1) st.Poly.Add(corner);
                        st.Poly.Add(rays[i + 1]);
                        st.Lab = Centroid(st.Poly);
                        st.Inner.Add(c);
                        double a0 = -90 + 90.0 * i / nw, a1 = -90 + 90.0 * (i + 1) / nw;
                        // Walk points lie at radius W/2, at each winder's middle angle, plus the
                        // start angle for the first winder and the end point for the last.
                        foreach (double f in i == 0 ? new[] { 0, 0.5 } : new[] { 0.5 })
                        {
                            double an = (a0 + (a1 - a0) * f) * Math.PI / 180;
                            st.Walk.Add(Lin(c, s, W / 2 * Math.Cos(an), t, W / 2 * Math.Sin(an)));
                        }
                        if (i == nw - 1) st.Walk.Add(Lin(c, s, W / 2, t, 0));
                        sf.Add(st);
                    }
                    parts.Add(nw + " bậc quạt");
                }
                // Dimensions go along the outer sides of the turn square, W each.
                dim(Sub(c, Mul(t, W)), Lin(c, s, W, t, -W), Mul(t, -1), F0(W));
                dim(Lin(c, s, W, t, -W), Add(c, Mul(s, W)), s, F0(W));
                // The new walking direction is the old normal, so the stair turns toward its inner
                // edge, and the next flight starts at the corner.
                s = t; t = Rot90(s); r = c;
            }
            else
            {
                // Half turn: gap separates the two flights; c0 is the inner edge point of the
                // incoming flight and c1 that of the outgoing one.
                double gap = Math.Max(0, p.Gap);
                double[] c0 = r, c1 = Add(r, Mul(t, gap));
                double len;
                // A flat landing spanning both flights and the gap is used when winders are off or
                // fewer than 3 surfaces remain; one beam lies along its start edge.
                if (p.Turn == 0 || cnt - q < 3)
                {
                    len = Math.Max(W, p.Land);
                    var st = new Surf { Idx = ++q, Type = 2 };
                    st.Poly.Add(Sub(c0, Mul(t, W))); st.Poly.Add(Lin(c0, s, len, t, -W)); st.Poly.Add(Lin(c1, s, len, t, W)); st.Poly.Add(Add(c1, Mul(t, W)));
                    st.Walk.Add(Lin(c0, s, len / 2, t, -W / 2)); st.Walk.Add(Lin(c1, s, len / 2, t, W / 2));
                    st.Inner.Add(c0); st.Inner.Add(c1);
                    st.Lab = Lin(c0, s, 0.24 * len, t, gap / 2);
                    st.LvPos = Lin(c0, s, 0.78 * len, t, gap / 2);
                    st.LvRot = Deg(t);
                    sf.Add(st);
                    parts.Add("chiếu nghỉ " + F0(len) + " x " + F0(2 * W + gap));
                    si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(c0, Mul(t, W)), Add(c1, Mul(t, W)), Lin(c1, s, p.Bd, t, W), Lin(c0, s, p.Bd, t, -W) }, Top = st.Idx * o.Hr });
                }
                else
                {
                    len = W;
                    // Half-turn winders fan from the gap's centre from -90° to 90°. Each ray stops
                    // at the lower side, the far side W ahead or the upper side (hit 0, 1, 2), and
                    // the corners cLo and cHi are added where a winder's rays change sides.
                    int nw = Math.Min(k180, cnt - q), first = q + 1;
                    double[] ctr = Add(c0, Mul(t, gap / 2));
                    double hw = W + gap / 2;
                    var rays = new List<double[]>(); var hit = new List<int>();
                    for (int i = 0; i <= nw; i++)
                    {
                        double an = (-90 + 180.0 * i / nw) * Math.PI / 180;
                        double cs = Math.Cos(an), sn = Math.Sin(an);
                        double lLo = sn < -1e-9 ? hw / -sn : 1e18, lHi = sn > 1e-9 ? hw / sn : 1e18, lFar = cs > 1e-9 ? W / cs : 1e18;
                        double l = Math.Min(lFar, Math.Min(lLo, lHi));
                        rays.Add(Lin(ctr, s, cs * l, t, sn * l));
                        hit.Add(l == lLo ? 0 : l == lFar ? 1 : 2);
                    }
                    double[] cLo = Lin(ctr, s, W, t, -hw), cHi = Lin(ctr, s, W, t, hw);
                    // Walk points follow radius gap/2 + W/2, the centre lines of both flights.
                    double wr = gap / 2 + W / 2;
                    for (int i = 0; i < nw; i++)
                    {
                        var st = new Surf { Idx = ++q, Type = 1, Ctr = ctr, Fd = s, Fn = t, A0 = -90, A1 = 90, Z0 = (first - 1) * o.Hr, Z1 = (first + nw - 1) * o.Hr };
                        st.Poly.Add(ctr); st.Poly.Add(rays[i]);
                        if (hit[i] == 0 && hit[i + 1] >= 1) st.Poly.Add(cLo);
                        if (hit[i] <= 1 && hit[i + 1] == 2) st.Poly.Add(cHi);
                        st.Poly.Add(rays[i + 1]);
                        st.Lab = Centroid(st.Poly);
                        if (i == 0) st.Inner.Add(c0);
                        if (i == nw - 1) st.Inner.Add(c1);
                        double a0 = -90 + 180.0 * i / nw, a1 = -90 + 180.0 * (i + 1) / nw;
                        foreach (double f in i == 0 ? new[] { 0, 0.33, 0.67 } : new[] { 0.33, 0.67 })
                        {
                            double an = (a0 + (a1 - a0) * f) * Math.PI / 180;
                            st.Walk.Add(Lin(ctr, s, wr * Math.Cos(an), t, wr * Math.Sin(an)));
                        }
                        if (i == nw - 1) st.Walk.Add(Lin(ctr, s, 0, t, wr));
                        sf.Add(st);
                    }
                    parts.Add(nw + " bậc quạt quay 180°");
                }
                dim(Sub(c0, Mul(t, W)), Lin(c0, s, len, t, -W), Mul(t, -1), F0(len));
                dim(Lin(c1, s, len, t, W), Add(c1, Mul(t, W)), t, F0(len));
                double[] e0 = Lin(c0, s, len, t, -W), e1 = Add(c0, Mul(s, len)), e2 = Add(c1, Mul(s, len)), e3 = Lin(c1, s, len, t, W);
                dim(e0, e1, s, F0(W));
                // The gap gets its own dimension only when it is at least 1.
                if (gap >= 1) dim(e1, e2, s, F0(gap));
                dim(e2, e3, s, F0(W));
                // The walk reverses direction and continues from c1 on the far side of the gap.
                r = c1; s = Mul(s, -1); t = Rot90(s);
            }
        }
        // Reports how many surfaces fitted when the elements ran out before cnt.
        if (q < cnt) o.Warn.Add("Không đủ chỗ cho " + cnt + " mặt bậc (mới xếp " + q + "): tăng kích thước lõi / giảm số bậc.");
        o.Info.Add("Xếp bậc: " + string.Join(" → ", parts) + " (mặt bậc 1.." + q + ", sàn trên = " + o.N + ")");
        // Exit is the mid-width point of the last edge, facing the walking direction.
        exitPt = Sub(r, Mul(t, W / 2));
        exitDir = s;
        return sf;
    }

    /// <summary>Thang tròn quanh trụ giữa.</summary>
    static List<Surf> Spiral(StairP p, StairOut o, List<E> extra, out double[] exitPt, out double[] exitDir)
    {
        int cnt = o.S;
        // Radii are clamped (r0 at least 50, r1 at least r0 + 500); rm is the walking line radius.
        double r0 = Math.Max(50, p.R0), r1 = Math.Max(r0 + 500, p.R), rm = (r0 + r1) / 2;
        // The sweep, at least 90°, is split equally over cnt treads starting at -90°, e.g. r0 100,
        // r1 1000, 270° and 17 treads: step ≈ 0.277 rad, going at rm ≈ 152.
        double sweep = Math.Max(90, p.Sweep) * Math.PI / 180, step = sweep / cnt, start = -Math.PI / 2;
        o.Beff = rm * step;
        var sf = new List<Surf>();
        for (int i = 0; i < cnt; i++)
        {
            double a0 = start + i * step, a1 = a0 + step;
            var st = new Surf { Idx = i + 1, Type = 0 };
            // Each tread outline is 5 points along the inner arc, then 5 along the outer arc in
            // reverse.
            for (int k = 0; k <= 4; k++) { double an = a0 + step * k / 4; st.Poly.Add(V(r0 * Math.Cos(an), r0 * Math.Sin(an))); }
            for (int k = 4; k >= 0; k--) { double an = a0 + step * k / 4; st.Poly.Add(V(r1 * Math.Cos(an), r1 * Math.Sin(an))); }
            double am = a0 + step / 2, rl = r0 + 0.76 * (r1 - r0);
            st.Lab = V(rl * Math.Cos(am), rl * Math.Sin(am));
            if (i == 0) st.Walk.Add(V(rm * Math.Cos(a0), rm * Math.Sin(a0)));
            st.Walk.Add(V(rm * Math.Cos(am), rm * Math.Sin(am)));
            // Inner points lie on the outer radius r1, where the railing runs.
            st.Inner.Add(V(r1 * Math.Cos(a0), r1 * Math.Sin(a0)));
            st.Inner.Add(V(r1 * Math.Cos(am), r1 * Math.Sin(am)));
            st.Inner.Add(V(r1 * Math.Cos(a1), r1 * Math.Sin(a1)));
            st.P0 = V(a0, step);     // góc đầu bậc, góc mỗi bậc
            sf.Add(st);
        }
        // head is the rise per full turn, used as the headroom when treads overlap, e.g. H 3000
        // over 450° gives 2400.
        double deg = sweep * 180 / Math.PI, end = start + sweep, head = o.Hr * o.N * 360 / deg;
        extra.Add(new E { T = 'C', X1 = 0, Y1 = 0, R = r0, Ly = "VIS" });
        o.Info.Add("Thang tròn Ø" + F0(2 * r1) + ", trụ Ø" + F0(2 * r0) + ", quay " + F0(deg) + "°: mỗi bậc " + F0(step * 180 / Math.PI) + "°, mặt bậc ở mép trong / giữa / mép ngoài " + F0(r0 * step) + " / " + F0(rm * step) + " / " + F0(r1 * step) + " mm");
        if (deg > 360.5) o.Warn.Add("Quay " + F0(deg) + "° > 360°: bậc trên chồng bậc dưới trên mặt bằng, khoảng trống đầu người còn " + F0(head) + " mm" + (head < 2100 ? " (< 2100: không đủ)." : "."));
        if (r1 - r0 < 700) o.Warn.Add("Bề rộng vế thang tròn " + F0(r1 - r0) + " mm hẹp (nên ≥ 700).");
        if (rm * step < 190) o.Warn.Add("Mặt bậc ở giữa vế " + F0(rm * step) + " mm hẹp (nên ≥ 190): tăng đường kính hoặc góc quay.");
        // Exit lies on the walking line at the end angle, facing along its tangent.
        exitPt = V(rm * Math.Cos(end), rm * Math.Sin(end));
        exitDir = V(-Math.Sin(end), Math.Cos(end));
        return sf;
    }

    /// <summary>Mặt bằng: bậc, số bậc, cao độ, đường đi, nét ngắt, lan can, kích thước.</summary>
    static void Draw(StairP p, double S, StairOut o, List<Surf> sf, List<Fl> fls, List<E> extra, double[] exitPt, double[] exitDir)
    {
        double tx = p.TxtH * S, W = p.W;
        // Tread number height is 0.55 of the going, clamped between 0.45 and 0.8 of the plan text
        // height.
        double num = Math.Max(0.45 * tx, Math.Min(0.8 * tx, 0.55 * o.Beff));
        // View 1 shows the part below the plan cut, View 2 both parts, View 3 a downward walk.
        bool lower = p.View == 1, both = p.View == 2;
        int bi = -1;
        if ((lower || both) && sf.Count > 1)
        {
            // bi is the straight tread at or just below the cut height (Cut / h), searched
            // downward first, then upward; none found, or the last surface, means no cut line,
            // e.g. Cut 1200 with h 150 starts at surface 8.
            int m = Math.Min(sf.Count - 1, Math.Max(0, (int)Math.Floor(p.Cut / o.Hr)));
            for (int k = m; k >= 0 && bi < 0; k--) if (sf[k].Type == 0) bi = k;
            for (int k = m + 1; k < sf.Count && bi < 0; k++) if (sf[k].Type == 0) bi = k;
            if (bi >= sf.Count - 1) bi = -1;
        }
        bool hasCut = bi >= 0;
        // In the lower view with a cut, only surfaces up to bi are shown; later ones are drawn
        // dashed on HID without numbers.
        Func<Surf, bool> shown = s => !(lower && hasCut) || s.Idx <= bi + 1;
        foreach (Surf a in sf)
        {
            string ly = shown(a) ? "VIS" : "HID";
            o.Es.Add(new E { T = 'P', Pts = a.Poly, Cl = true, Ly = ly, Lt = ly == "HID" ? "DASHED" : null });
            if (p.Num && shown(a))
                o.Es.Add(new E { T = 'T', X1 = a.Lab[0], Y1 = a.Lab[1], S = a.Idx.ToString(CultureInfo.InvariantCulture), H = num, Ha = 'c', Va = 'm', Ly = "TXT" });
            if (p.Lvl && a.Type == 2 && a.LvPos != null && shown(a))
                o.Es.Add(new E { T = 'T', X1 = a.LvPos[0], Y1 = a.LvPos[1], S = Lv(a.Idx * o.Hr), H = 0.6 * tx, Rot = Readable(a.LvRot), Ha = 'c', Va = 'm', Ly = "TXT" });
        }
        foreach (E v in extra)
            if (v.T == 'T' && v.H <= 0) v.H = v.H < 0 ? Math.Min(tx, -v.H) : tx;
        o.Es.AddRange(extra);
        // The upper floor is numbered N just beyond the exit.
        if (p.Num && !lower)
            o.Es.Add(new E { T = 'T', X1 = exitPt[0] + exitDir[0] * (0.45 * tx + 0.8 * num), Y1 = exitPt[1] + exitDir[1] * (0.45 * tx + 0.8 * num),
                S = o.N.ToString(CultureInfo.InvariantCulture), H = num, Ha = 'c', Va = 'm', Ly = "TXT" });

        var walk = new List<double[]>();
        if (sf.Count > 0)
        {
            // The walk line starts at the first walk point (spiral) or at mid-width of the start
            // edge; WalkIdx records where each surface's points begin, so arrows can be split at
            // the cut.
            walk.Add(p.Kind == 6 ? sf[0].Walk[0] : V(0, W / 2));
            foreach (Surf x in sf)
            {
                x.WalkIdx = walk.Count;
                // The first spiral surface's start point is already in the list, so it is skipped.
                walk.AddRange(p.Kind != 6 || x.Idx != 1 ? x.Walk : x.Walk.Skip(1));
            }
            walk.Add(exitPt);
        }
        double span = p.Kind == 6 ? Math.Max(50, p.R) - Math.Max(50, p.R0) : W;
        double side = Math.Max(0.3 * span / 2, (span / 2 - 90) / 2 + 0.05 * span);
        double[] upAt = null, downAt = null;
        if (p.Kind == 6 && walk.Count >= 2)
        {
            // For the spiral, LÊN and XUỐNG sit radially 1.1 text heights outside the stair at its
            // start and end.
            double rt = Math.Max(50, p.R) + 1.1 * tx;
            upAt = Mul(Nrm(walk[0]), rt);
            downAt = Mul(Nrm(walk[walk.Count - 1]), rt);
        }
        double skip = p.Num && !lower ? 0.45 * tx + 2 * num : 0;
        if (walk.Count >= 2)
        {
            // View 3 draws one downward arrow over the whole reversed walk.
            if (p.View == 3) Arrow(o, Enumerable.Reverse(walk).ToList(), tx, "XUỐNG", -1, side, downAt, skip);
            else if (hasCut)
            {
                // With a cut, the up arrow ends at the cut tread; in View 2 a down arrow also runs
                // from the next surface back toward the top.
                Arrow(o, walk.Take(sf[bi].WalkIdx + 1).ToList(), tx, "LÊN", 1, side, upAt, 0);
                if (both) Arrow(o, walk.Skip(sf[bi + 1].WalkIdx).Reverse().ToList(), tx, "XUỐNG", -1, side, downAt, skip);
            }
            else Arrow(o, walk, tx, "LÊN", 1, side, upAt, 0);
        }
        if (hasCut) Break(o, p, sf[bi], W);
        if (p.Rail && p.Kind != 5)
        {
            var inner = new List<double[]>();
            // The railing follows inner edges only up to the first hidden surface.
            foreach (Surf s in sf) { if (!shown(s)) break; inner.AddRange(s.Inner); }
            // Spiral inner points lie on the outer radius with walking counter-clockwise, so the
            // offset is negated to move onto the treads.
            double sgn = p.Kind == 6 ? -1 : 1;
            foreach (double dl in new[] { 30.0, 90.0 })
            {
                List<double[]> rl = Offset(inner, sgn * dl);
                if (rl != null && rl.Count >= 2) o.Es.Add(new E { T = 'P', Pts = rl, Cl = false, Ly = "RAIL" });
            }
        }
        if (p.Dim && p.Kind != 6)
        {
            double off = 7 * S;
            // Each flight is dimensioned along its outer edge as count x going = length, away from
            // the inner side; the start edge of a first straight tread gets the width.
            foreach (Fl f in fls) AddDim(o, f.O0, f.O1, Mul(f.Nm, -1), off, S, f.Cnt + "x" + F0(f.B) + "=" + F0(f.Cnt * f.B));
            if (sf.Count > 0 && sf[0].Type == 0) { Surf s0 = sf[0]; AddDim(o, s0.Poly[0], s0.Poly[3], Mul(s0.D, -1), off, S, F0(W)); }
        }
        else o.Dims.Clear();
    }

    /// <summary>Đường đi có mũi tên, chấm đầu và chữ LÊN / XUỐNG.</summary>
    static void Arrow(StairOut o, List<double[]> pts, double tx, string word, double sideSign, double sideOff, double[] textAt, double skip = 0)
    {
        var a = new List<double[]>();
        // Points within 1 of the previous one are dropped; fewer than two left means no arrow.
        foreach (double[] q in pts) if (a.Count == 0 || Len(Sub(q, a[a.Count - 1])) > 1) a.Add(q);
        if (a.Count < 2) return;
        double hl = 1.3 * tx, hw = 0.4 * tx;
        // The arrow head is 1.3 text heights long and 0.8 wide; the line stops at its base.
        double[] tip = a[a.Count - 1], dir = Nrm(Sub(tip, a[a.Count - 2])), bs = Sub(tip, Mul(dir, hl));
        var line = a.Take(a.Count - 1).ToList(); line.Add(bs);
        o.Es.Add(new E { T = 'P', Pts = line, Cl = false, Ly = "WALK" });
        double[] nr = Rot90(dir);
        o.Es.Add(new E { T = 'S', Pts = new List<double[]> { tip, Add(bs, Mul(nr, hw)), Sub(bs, Mul(nr, hw)) }, Ly = "WALK" });
        o.Es.Add(new E { T = 'D', X1 = a[0][0], Y1 = a[0][1], R = 0.35 * tx, Ly = "WALK" });
        double[] d0 = Nrm(Sub(a[1], a[0]));
        double tw = 0.38 * tx * word.Length;
        // The word goes before the start point, against the first direction, clearing skip plus a
        // text-width margin, unless a fixed position is given.
        double[] at = textAt ?? Sub(a[0], Mul(d0, skip + 0.6 * tx + Math.Max(tw, 0.55 * tx * word.Length)));
        // At a fixed position the word runs tangent to the circle through that point; otherwise
        // along the walk's first direction.
        double rot = textAt != null ? Deg(Rot90(textAt)) : Deg(d0);
        o.Es.Add(new E { T = 'T', X1 = at[0], Y1 = at[1], S = word, H = tx, Rot = Readable(rot), Ha = 'c', Va = 'm', Ly = "TXT", Bold = true });
    }

    /// <summary>Nét ngắt qua bậc tại cao độ cắt mặt bằng.</summary>
    static void Break(StairOut o, StairP p, Surf s, double W)
    {
        double[] a, b;
        if (p.Kind == 6)
        {
            // Spiral break line: it crosses the tread at its middle angle from beyond the outer
            // radius to inside the inner one, skewed by da radians each way.
            double a0 = s.P0[0], step = s.P0[1];
            double r0 = Math.Max(50, p.R0), r1 = Math.Max(r0 + 500, p.R);
            double am = a0 + step / 2, da = 0.35 * (r1 - r0) / ((r0 + r1) / 2);
            a = V((r1 + 100) * Math.Cos(am + da), (r1 + 100) * Math.Sin(am + da));
            b = V((r0 - 30) * Math.Cos(am - da), (r0 - 30) * Math.Sin(am - da));
        }
        else
        {
            double m = s.Bd / 2;
            // Straight break line: it crosses the tread centre from 0.12W outside one edge to
            // 0.12W outside the other, slanted 0.56W along the walking direction.
            a = Lin(s.P0, s.D, m + 0.28 * W, s.Nm, -W - 0.12 * W);
            b = Lin(s.P0, s.D, m - 0.28 * W, s.Nm, 0.12 * W);
        }
        double[] ab = Sub(b, a);
        double len = Len(ab), z = 0.06 * len;
        double[] u = Nrm(ab), v = Rot90(u);
        // The zig-zag sits between 44% and 56% of the line, 6% of its length to each side.
        var g = new List<double[]> { a, Add(a, Mul(u, 0.44 * len)), Add(Add(a, Mul(u, 0.48 * len)), Mul(v, z)), Sub(Add(a, Mul(u, 0.52 * len)), Mul(v, z)), Add(a, Mul(u, 0.56 * len)), b };
        o.Es.Add(new E { T = 'P', Pts = g, Cl = false, Ly = "BRK" });
    }

    /// <summary>Đường song song lệch dl sang phải hướng đi; null nếu ít hơn 2 điểm.</summary>
    static List<double[]> Offset(List<double[]> pts, double dl)
    {
        // Points within 0.5 of the previous one are merged first, so the result can be shorter
        // than the input.
        var a = new List<double[]>();
        foreach (double[] q in pts) if (a.Count == 0 || Len(Sub(q, a[a.Count - 1])) > 0.5) a.Add(q);
        if (a.Count < 2) return null;
        var res = new List<double[]>();
        for (int i = 0; i < a.Count; i++)
        {
            if (i == 0 || i == a.Count - 1)
            {
                double[] m = Nrm(i == 0 ? Sub(a[1], a[0]) : Sub(a[i], a[i - 1]));
                // End points move square to their own segment; V(m[1], -m[0]) is the right-hand
                // normal.
                res.Add(Add(a[i], Mul(V(m[1], -m[0]), dl)));
                continue;
            }
            double[] u = Nrm(Sub(a[i], a[i - 1])), w = Nrm(Sub(a[i + 1], a[i]));
            double[] pu = Add(a[i], Mul(V(u[1], -u[0]), dl)), pw = Add(a[i], Mul(V(w[1], -w[0]), dl));
            double cr = u[0] * w[1] - u[1] * w[0];
            // Inner points use the mitre where the two offset lines meet; a straight run keeps the
            // offset point.
            if (Math.Abs(cr) < 1e-6) res.Add(pu);
            else { double[] k = Sub(pw, pu); double l = (k[0] * w[1] - k[1] * w[0]) / cr; res.Add(Add(pu, Mul(u, l))); }
        }
        return res;
    }

    /// <summary>Lật mặt bằng qua trục x.</summary>
    static void Mirror(StairOut o)
    {
        foreach (E e in o.Es)
        {
            // Every point is flipped across the x axis, and text rotation is negated and made
            // readable again.
            e.Y1 = -e.Y1; e.Y2 = -e.Y2;
            if (e.T == 'T') e.Rot = Readable(-e.Rot);
            if (e.Pts != null) e.Pts = e.Pts.Select(q => V(q[0], -q[1])).ToList();
        }
        foreach (StairDim dm in o.Dims)
        {
            dm.A = V(dm.A[0], -dm.A[1]);
            dm.B = V(dm.B[0], -dm.B[1]);
            dm.L = V(dm.L[0], -dm.L[1]);
            if (dm.T != null) dm.T = V(dm.T[0], -dm.T[1]);
        }
    }

    /// <summary>Khung bao mặt bằng {xmin, ymin, xmax, ymax}.</summary>
    public static double[] PlanBox(StairOut o)
    {
        // Text and circles add only their anchor points; dimensions add their end and line points.
        // With nothing to measure, a zero box is returned.
        var a = new List<double[]>();
        foreach (E e in o.Es)
        {
            if (e.Pts != null) a.AddRange(e.Pts);
            else { a.Add(V(e.X1, e.Y1)); if (e.T == 'L') a.Add(V(e.X2, e.Y2)); }
        }
        foreach (StairDim dm in o.Dims) { a.Add(dm.L); a.Add(dm.A); a.Add(dm.B); }
        if (a.Count == 0) return new double[4];
        return new[] { a.Min(q => q[0]), a.Min(q => q[1]), a.Max(q => q[0]), a.Max(q => q[1]) };
    }

    /// <summary>Độ dời mặt cắt sang phải mặt bằng.</summary>
    public static double[] SecOffset(StairOut o)
    {
        if (!o.PlanOn || o.SecBox == null) return V(0, 0);
        double[] pb = PlanBox(o);
        // The section is shifted so its left edge sits 2500 right of the plan and its bottom lines
        // up with the plan's bottom.
        return V(pb[2] + 2500 - o.SecBox[0], pb[1] - o.SecBox[1]);
    }

    /// <summary>Bản vẽ xem trước: mặt bằng và mặt cắt đổi sang lớp của bản vẽ.</summary>
    public static Dwg Preview(StairOut o, double S)
    {
        var d = new Dwg(S);
        var map = new Dictionary<string, string>
        {
            { "VIS", "BT" }, { "HID", "LOT" }, { "BRK", "BT" }, { "WALK", "COC" }, { "TXT", "TEXT" }, { "RAIL", "BANG" },
            { "WALL", "THEP" }, { "HAT", "HATCH" }, { "MARK", "CAT" }, { "SYM", "TRUC" }, { "CUT", "CAT" }, { "TTL", "TEXT" }
        };
        Action<E, double, double> put = (e, ox, oy) =>
        {
            // Unknown layer names fall back to BT; filled 'S' shapes become closed polylines.
            if (!map.TryGetValue(e.Ly, out string ly)) ly = "BT";
            d.Es.Add(new E { T = e.T == 'S' ? 'P' : e.T, X1 = e.X1 + ox, Y1 = e.Y1 + oy, X2 = e.X2 + ox, Y2 = e.Y2 + oy, R = e.R, H = e.H, Rot = e.Rot,
                S = e.S, Ha = e.Ha, Va = e.Va, Ly = ly, Lt = e.Lt, Pts = e.Pts?.Select(q => V(q[0] + ox, q[1] + oy)).ToList(), Cl = e.T == 'S' || e.Cl, Bold = e.Bold });
        };
        Action<StairDim, double, double> dim = (dm, ox, oy) =>
        {
            // Only horizontal or vertical dimensions (within 1) are sent to the drawing; others
            // are left out.
            if (Math.Abs(dm.A[1] - dm.B[1]) < 1) { d.DimH(Math.Min(dm.A[0], dm.B[0]) + ox, Math.Max(dm.A[0], dm.B[0]) + ox, dm.A[1] + oy, dm.L[1] + oy); return; }
            if (Math.Abs(dm.A[0] - dm.B[0]) < 1) d.DimV(Math.Min(dm.A[1], dm.B[1]) + oy, Math.Max(dm.A[1], dm.B[1]) + oy, dm.A[0] + ox, dm.L[0] + ox);
        };
        if (o.PlanOn)
        {
            foreach (E e in o.Es) put(e, 0, 0);
            foreach (StairDim dm in o.Dims) dim(dm, 0, 0);
        }
        if (o.SecOn)
        {
            double[] off = SecOffset(o);
            // j is the level-mark unit, 2.5S.
            double ox = off[0], oy = off[1], j = 2.5 * S;
            foreach (E e in o.Sec) put(e, ox, oy);
            foreach (var ht in o.SecHatch)
                foreach (List<double[]> pl in ht.Item2)
                    d.Es.Add(new E { T = 'P', Pts = pl.Select(q => V(q[0] + ox, q[1] + oy)).ToList(), Cl = true, Ly = "HATCH" });
            foreach (StairDim dm in o.SecDims) dim(dm, ox, oy);
            foreach (var lv in o.SecLv)
            {
                // Level mark: a 7j line, a small triangle pointing up or (when flipped) down, and
                // text above or below.
                double x = lv.Item1 + ox, y = lv.Item2 + oy, sg = lv.Item4 ? -1 : 1;
                d.Es.Add(new E { T = 'L', X1 = x - 7 * j, Y1 = y, X2 = x, Y2 = y, Ly = "TRUC" });
                d.Es.Add(new E { T = 'P', Pts = new List<double[]> { V(x - 5.5 * j, y), V(x - 6.1 * j, y + sg * 0.9 * j), V(x - 4.9 * j, y + sg * 0.9 * j) }, Cl = true, Ly = "TRUC" });
                d.Es.Add(new E { T = 'T', X1 = x - 7 * j, Y1 = y + (lv.Item4 ? -2.2 : 1.2) * j, S = lv.Item3, H = j, Ha = 'l', Va = 'b', Ly = "TEXT" });
            }
        }
        return d;
    }

    /// <summary>Mặt bậc kèm mép trong (đã lật nếu thang ngược chiều).</summary>
    public static List<StairTread> Treads(StairP p)
    {
        StairP P = p.Checked(new List<string>());
        // Same preparation as the other entry points, with a fixed scale of 50 that only affects
        // dimensions.
        int N = P.N % 2 == 0 ? P.N + 1 : P.N;
        var o = new StairOut { N = N, S = N - 1, Hr = P.H / N, Beff = P.B };
        var extra = new List<E>();
        double[] exitPt, exitDir;
        List<Surf> sf = P.Kind == 6 ? Spiral(P, o, extra, out exitPt, out exitDir)
            : Rect(P, 50, o, new List<Fl>(), extra, new SecIn(), out exitPt, out exitDir);
        bool mir = P.Dir == 1;
        // Dir 1 negates y; a missing list becomes empty.
        Func<List<double[]>, List<double[]>> FL = l => l == null ? new List<double[]>() : l.Select(q => new[] { q[0], mir ? -q[1] : q[1] }).ToList();
        return sf.Select(f => new StairTread { Idx = f.Idx, Type = f.Type, Poly = FL(f.Poly), Inner = FL(f.Inner) }).ToList();
    }

    /// <summary>
    /// One surface as exposed to the model, unmirrored.
    /// </summary>
    public class KcStep { public int Idx; public int Type; public List<double[]> Poly; public double[] Lab; public double[] LvPos; }
    /// <summary>
    /// A flight: I0 is its first tread number, B the going, Z0 its start level; Lo and Hi are
    /// 0-based indexes of the turns below and above, -1 when none.
    /// </summary>
    public class KcFlight { public int No; public int I0, Cnt; public double B; public double Z0; public double[] O0, D, Nm; public double Lf => Cnt * B; public int Lo = -1, Hi = -1; }
    /// <summary>
    /// A turn: Kind 1 winders or mixed, Kind 2 a single flat landing; Ang is 0, 90 or 180; Prev and
    /// Next are 0-based flight indexes.
    /// </summary>
    public class KcTurn { public int No, Kind, Ang; public int I0, I1; public List<double[]> Poly; public double Z0, Z1; public double Lx, Ly; public int Prev = -1, Next = -1; }
    public class KcBeam { public int Turn; public List<double[]> Poly; public double Top; }
    public class KcGeo
    {
        public StairP P; public int N; public double H; public double h; public double W;
        public bool Spiral; public double R0, R, Sweep, Th;
        /// <summary>
        /// Holds the private surface list typed as object so KcCut can cast it back.
        /// </summary>
        internal object Sf;               // danh sách sàn bậc nội bộ, dùng cho KcCut
        public List<KcStep> Steps = new(); public List<KcFlight> Fls = new(); public List<KcTurn> Turns = new(); public List<KcBeam> Beams = new();
        public List<List<double[]>> Cores = new(); public List<string> Warn = new();
    }
    /// <summary>Một sàn bậc bị cắt: khoảng [Ua..Ub], điểm mặt trên (T) và gốc (R).</summary>
    public class KcCol { public int Idx, Type; public double Ua, Ub; public List<double[]> T = new(), R = new(); }

    /// <summary>
    /// A landing beam's plan outline and the level of the landing top it supports.
    /// </summary>
    private class Beam { public List<double[]> Poly; public double Top; }
    /// <summary>
    /// Beams and core outlines Rect collects for Section and KcLayout.
    /// </summary>
    private class SecIn { public List<Beam> Beams = new(); public List<List<double[]>> Cores = new(); }
    /// <summary>
    /// Section prism. Kind 0 is a straight or spiral tread, 1 a winder, 2 a landing, 3 a floor
    /// slab, 4 a beam, 5 a core wall, 6 the pole. Order is the step number, and Break marks slabs
    /// that end in a zig-zag.
    /// </summary>
    private class Sol
    {
        public List<double[]> Poly; public int Kind, Mat, Order;
        public Func<double[], double> Top, Root, Bot;
        public bool Break;
    }
    /// <summary>
    /// A solid cut by the plane: its u range and sampled top, root and bottom points.
    /// </summary>
    private class Col { public Sol So; public double Ua, Ub; public List<double[]> T = new(), R = new(), B = new(); }
    /// <summary>
    /// Occluding region in section coordinates; Dep -1 marks cut shapes.
    /// </summary>
    private class Occ { public List<double[]> Poly; public double Dep; }
    /// <summary>
    /// A solid seen beyond the plane: u range, highest top, bottom levels at both ends, nearest
    /// depth.
    /// </summary>
    private class Pc { public double U0, U1, Top, ZbL, ZbR, Dep; public Sol So; }
    /// <summary>
    /// Surface Type 0 is a straight or spiral tread, 1 a winder, 2 a landing. P0 is the inner start
    /// point (spiral: start angle and step angle), and D, Nm and Bd give direction, inner normal
    /// and going. Ctr, Fd, Fn, A0, A1, Z0 and Z1 describe a winder's fan, Walk holds walking-line
    /// points, and Inner the inner-edge points for the railing.
    /// </summary>
    private class Surf
    {
        public int Idx; public int Type;
        public double[] Lab, LvPos, P0, D, Nm;
        public double Bd, LvRot;
        public int WalkIdx;
        public double[] Ctr, Fd, Fn;
        public double A0, A1, Z0, Z1;
        public List<double[]> Poly = new(), Walk = new(), Inner = new();
    }
    /// <summary>
    /// A flight's outer edge from O0 to O1, its inner normal, tread count and going.
    /// </summary>
    private class Fl { public double[] O0, O1, Nm; public int Cnt; public double B; }
    /// <summary>
    /// Layout element: 'F' a flight, 'L' a straight landing, 'Q' a quarter turn, 'U' a half turn.
    /// </summary>
    private class El { public char T; public int Cnt; public double B, Len; }
}
