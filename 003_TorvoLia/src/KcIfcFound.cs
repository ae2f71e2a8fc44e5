/*
 * Builds solid bodies and reinforcement centerlines for foundation elements: pads or pile caps,
 * piles, tie beams and strip footings. Each public builder reads dimensions from a string-keyed
 * parameter dictionary and looks up bar definitions by key in the Res object. It appends solids to
 * the element's Body list and groups of bar polylines to its Bars list. Levels read from the
 * dictionary are multiplied by 1000 to match the other lengths, and pad and pile geometry is
 * shifted by the negated eccentricity. Private helpers supply centred lanes, an X/Y swap, polygon
 * containment and distance tests, chord-based meshes for chamfered caps, and perimeter rings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

/// <summary>Dựng khối đặc và cốt thép IFC cho móng: móng đơn/đài cọc, cọc, dầm giằng, móng băng.</summary>
public static class KcIfcFound
{
    /// <summary>
    /// Every vertex in this file is built through P, with index 2 always holding the height.
    /// </summary>
    static double[] P(double x, double y, double z) => new[] { x, y, z };

    /// <summary>Danh sách n tọa độ cách đều, đối xứng qua tâm.</summary>
    static IEnumerable<double> Lane(int n, double s)
    {
        // Positions are centred on zero, starting at -(n-1)s/2 and stepping by s: n=3, s=200 gives
        // -200, 0, 200. n=1 gives 0, and n=0 yields nothing.
        for (int k = 0; k < n; k++) yield return -(n - 1) * s / 2 + k * s;
    }

    /// <summary>Khối cụt 6 mặt dạng mesh (đáy và đỉnh chữ nhật).</summary>
    public static KcSolid Frustum(double x0, double y0, double x1, double y1, double z0,
        double u0, double v0, double u1, double v1, double z1)
    {
        // A is the bottom rectangle at z0 and B the top rectangle at z1, both listed corner by
        // corner in the same order so that side i joins matching corners.
        var A = new[] { P(x0, y0, z0), P(x1, y0, z0), P(x1, y1, z0), P(x0, y1, z0) };
        var B = new[] { P(u0, v0, z1), P(u1, v0, z1), P(u1, v1, z1), P(u0, v1, z1) };
        // The bottom cap is listed in reverse (0,3,2,1) while the top keeps 0,1,2,3. With x0<x1,
        // y0<y1 and z0<z1 this gives both caps and the side quads A[i],A[j],B[j],B[i]
        // outward-facing normals.
        var faces = new List<List<double[]>> { new(){A[0], A[3], A[2], A[1]}, new(){B[0], B[1], B[2], B[3]} };
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            faces.Add(new() { A[i], A[j], B[j], B[i] });
        }
        // Depth is z1 - z0, so a top below the base gives a negative depth.
        return new KcSolid { Faces = faces, Z0 = z0, Depth = z1 - z0 };
    }

    /// <summary>Móng đơn hoặc đài cọc (cap): khối bệ + cổ cột + lưới thép, thép cấu tạo mặt bên, thép chờ và đai cổ.</summary>
    public static void Pad(KcElem e, Dictionary<string, double> p, Res r, bool cap)
    {
        // ex and ey are negated at the origin offset below, so the body moves away from the column
        // axis, which stays at 0,0.
        double A = p["A"], B = p["B"], ex = p["ex"], ey = p["ey"];
        double z0 = p["cotDay"] * 1000, zc = p["cotCo"] * 1000;
        // A cap has a single block of height H (h1 = H). A pad clamps h1 to h, and any height
        // above h1 becomes a tapered frustum.
        double H = cap ? p["H"] : p["h"];
        double h1 = cap ? H : Math.Min(p["h1"], H);
        // The bottom cover differs by type: a cap uses its own aDay, while a pad uses the global
        // value from Ctx.
        double a = cap ? p["aDay"] : Ctx.G("a");
        Ctx.G("c");
        double ox = -ex, oy = -ey;
        // Only a cap can take the chamfered polygon outline; a pad is always a box.
        bool cut = cap && PadShape.Cut(p);

        // ---- khối bệ: đa giác (vát) hoặc hộp chữ nhật ----
        if (cut)
            e.Body.Add(new KcSolid
            {
                Poly = PadShape.Outline(p, 0).Select(q => new[] { q[0] + ox, q[1] + oy }).ToList(),
                Z0 = z0, Depth = H
            });
        else
            e.Body.Add(KcSolid.Box(ox - A / 2, oy - B / 2, ox + A / 2, oy + B / 2, z0, z0 + h1));
        // The 1 mm tolerance avoids adding a zero-height frustum. The taper runs from the full A×B
        // footprint at z0+h1 to the r.Xt0..Yt1 rectangle at z0+H.
        if (!cap && H > h1 + 1)
            e.Body.Add(Frustum(ox - A / 2, oy - B / 2, ox + A / 2, oy + B / 2, z0 + h1,
                ox + r.Xt0, oy + r.Yt0, ox + r.Xt1, oy + r.Yt1, z0 + H));
        // The neck is added only when the neck level zc exceeds the top by more than 1. The first
        // neck is centred at the origin without the offset, while the second neck polygon is
        // shifted by it.
        double zTop = z0 + H;
        // ---- cổ cột ----
        if (zc > zTop + 1)
            e.Body.Add(KcSolid.Box(-p["bc"] / 2, -p["hc"] / 2, p["bc"] / 2, p["hc"] / 2, zTop, zc));
        if (zc > zTop + 1 && r.Nb2 != null)  // ---- cổ cột 2 ----
            e.Body.Add(new KcSolid
            {
                Poly = PadShape.Col2Rect(p, 0).Select(q => new[] { q[0] + ox, q[1] + oy }).ToList(),
                Z0 = zTop, Depth = zc - zTop
            });

        // ---- cốt thép ----
        Func<string, Bar?> B1 = (key) => r.Bars.FirstOrDefault(x => x.Key == key);
        // Null bars are skipped, and a group with no lines is not added, so no empty bar records
        // reach the element.
        void Mesh(Bar? b, string role, string where, IEnumerable<double[][]> lines)
        {
            if (b == null) return;
            var rec = new KcBars { Bar = b, Role = role, Where = where};
            rec.Lines.AddRange(lines);
            if (rec.Lines.Count > 0) e.Bars.Add(rec);
        }
        if (!cut)
        {
        var b1 = B1("b1"); var b2 = B1("b2"); var t1 = B1("t1"); var t2 = B1("t2");
        // Bottom layers stack from the cover. For z0=0, a=50, b1.D=16 and b2.D=14: z1 = 50+8 = 58
        // and z2 = 50+16+7 = 73.
        double z1 = z0 + a + (b1?.D ?? 0) / 2.0;
        double z2 = z0 + a + (b1?.D ?? 0) + (b2?.D ?? 0) / 2.0;
        if (b1 != null) Mesh(b1, "MAIN", "lưới đáy phương X",
            Lane(b1.N, p["s1"]).Select(q => KcIfc.Straight(b1, ox - b1.Dims[1] / 2.0, oy + q, z1, +1, false)));
        // Y bars are built as if running along X, with the roles of ox and oy exchanged, and Swap
        // then turns them into Y-direction lines.
        if (b2 != null) Mesh(b2, "MAIN", "lưới đáy phương Y",
            Lane(b2.N, p["s2"]).Select(q => Swap(KcIfc.Straight(b2, oy - b2.Dims[1] / 2.0, ox + q, z2, +1, false))));
        // The top cover plane zt is measured down from z0+h1. The top X layer hangs half a
        // diameter below it, and the Y layer a full t1 diameter below that.
        double zt = z0 + h1 - (cap ? PadShape.TopA(p) : Ctx.G("a"));
        if (t1 != null) Mesh(t1, "MAIN", "lưới trên phương X",
            Lane(t1.N, p["s3"]).Select(q => KcIfc.Straight(t1, ox - t1.Dims[1] / 2.0, oy + q, zt - t1.D / 2.0, -1, false)));
        if (t2 != null) Mesh(t2, "MAIN", "lưới trên phương Y",
            Lane(t2.N, p["s3"]).Select(q => Swap(KcIfc.Straight(t2, oy - t2.Dims[1] / 2.0, ox + q, zt - (t1?.D ?? 0) - t2.D / 2.0, -1, false))));
        }
        else
        {   // lưới theo mép bê tông: thanh đủ dài dùng thanh chính, đoạn ngắn ở vùng vát dùng thanh riêng
            // In the chamfered branch, layer heights come from the d1, d2 and d3 parameters rather
            // than from the bar objects, and the outline is inset by the cover before chords are
            // cut.
            double cc = Ctx.G("a");
            var inner = PadShape.Outline(p, -cc);
            double zb1 = z0 + a + p["d1"] / 2, zb2 = z0 + a + p["d1"] + p["d2"] / 2;
            double zt = z0 + h1 - PadShape.TopA(p);
            CutMesh(e, p, r, inner, "b1", true, p["s1"], p["d1"], zb1, +1, ox, oy, "lưới đáy phương X");
            CutMesh(e, p, r, inner, "b2", false, p["s2"], p["d2"], zb2, +1, ox, oy, "lưới đáy phương Y");
            // Top meshes are drawn only when the top parameter is positive.
            if (p["top"] > 0)
            {
                CutMesh(e, p, r, inner, "t1", true, p["s3"], p["d3"], zt - p["d3"] / 2, -1, ox, oy, "lưới trên phương X");
                // Both top layers use d3. X centres sit at zt - 0.5·d3 and Y centres at zt -
                // 1.5·d3, one bar diameter lower.
                CutMesh(e, p, r, inner, "t2", false, p["s3"], p["d3"], zt - 1.5 * p["d3"], -1, ox, oy, "lưới trên phương Y");
            }
        }
        // Side perimeter bars are generated only for caps.
        var sd = B1("sd");
        if (cap && sd != null)
        {
            double cc = Ctx.G("a");
            double zf = z0 + a + p["d1"] + p["d2"] / 2;
            // The upper limit drops below the top mesh when one exists. The 120 margins at both
            // ends then narrow the range passed to Calc.Range.
            double zt = p["top"] > 0 ? z0 + h1 - cc - 1.5 * p["d3"] : z0 + h1 - cc;
            // The rectangle corners are inset by the cover around the local origin and shifted by
            // the offset on the next line, exactly like the chamfered outline.
            var outer = !cut ? new List<double[]> { new[] { -A / 2 + cc, -B / 2 + cc }, new[] { A / 2 - cc, -B / 2 + cc },
                new[] { A / 2 - cc, B / 2 - cc }, new[] { -A / 2 + cc, B / 2 - cc } } : PadShape.Outline(p, -cc);
            var opg = outer.Select(q => new[] { q[0] + ox, q[1] + oy }).ToList();
            // Each of the nS levels produces one Ring around the inset perimeter, using the bar
            // diameter and the bar's Len.
            Mesh(sd, "MAIN", "thép cấu tạo mặt bên",
                Calc.Range(zf + 120, zt - 120, (int)p["nS"]).Select(z => Ring(opg, z, sd.D, sd.Len)));
        }

        // ---- hướng uốn chân thép chờ: chọn hướng mà đầu uốn lọt ra ngoài lề bê tông ít nhất ----
        double gc = Ctx.G("a");
        // For a chamfered cap, overshoot is measured against the inset polygon; otherwise the
        // inset rectangle is tested directly.
        var inPoly = cut ? PadShape.Outline(p, -gc).Select(q => new[] { q[0] + ox, q[1] + oy }).ToList() : null;
        // Returns 0 inside, otherwise how far outside the point lies. For the rectangle with
        // A=2000, gc=50 and ox=0, a point at x=1000 overshoots by 1000-950 = 50.
        Func<double, double, double> over = (x, y) => inPoly != null
            ? (InPoly(inPoly, x, y) ? 0 : DistPoly(inPoly, x, y))
            : Math.Max(0, Math.Max(Math.Abs(x - ox) - (A / 2 - gc), Math.Abs(y - oy) - (B / 2 - gc)));
        // Candidates are tried in this order: the radial direction, its dominant axis, the other
        // axis, then the opposites of those three. The first one with the least overshoot wins.
        double[] Turn(double x, double y, double dx, double dy, double L)
        {
            var cand = new List<double[]> { new[] { dx, dy } };
            // When a component is zero, the secondary axis falls back to +1 so that it is still a
            // unit vector.
            if (Math.Abs(dx) >= Math.Abs(dy)) { cand.Add(new[] { Math.Sign(dx), 0.0 }); cand.Add(new[] { 0.0, dy >= 0 ? 1.0 : -1.0 }); }
            else { cand.Add(new[] { 0.0, Math.Sign(dy) }); cand.Add(new[] { dx >= 0 ? 1.0 : -1.0, 0.0 }); }
            cand.Add(new[] { -dx, -dy }); cand.Add(new[] { -cand[1][0], -cand[1][1] }); cand.Add(new[] { -cand[2][0], -cand[2][1] });
            var best = cand[0]; double bestClr = double.MaxValue;
            foreach (var dir in cand)
            {
                if (Math.Abs(dir[0]) + Math.Abs(dir[1]) < 1e-9) continue;
                double clr = over(x + dir[0] * L, y + dir[1] * L);
                // A candidate must beat the best so far by more than 0.5, so earlier candidates
                // win near-ties. The search stops at the first one that stays inside.
                if (clr < bestClr - 0.5) { bestClr = clr; best = dir; }
                if (bestClr <= 0) break;
            }
            return best;
        }

        Bar? st = B1("st"), st2 = B1("st2");
        if (r.Nb != null)
        {
            Bar? nk = B1("nk");
            Bar? nk2 = B1("nk2");
            // Starter feet rest on top of both bottom layers, using d1 and d2 from the parameters.
            double san = z0 + (cap ? p["aDay"] : Ctx.G("a")) + p["d1"] + p["d2"];
            // thép chờ cổ móng: chân uốn theo hướng ra xa tâm cột, đổi hướng nếu lọt ra ngoài bê tông
            var cols = r.Nb.Pts.Select(q => new[] { q[0] - ex, q[1] - ey }).ToList();  // tâm gốc về trục nắp
            var L8 = new List<double[][]>(); var L8b = new List<double[][]>();
            for (int i = 0; i < cols.Count; i++)
            {
                // Odd-indexed positions use nk2 when it exists. Bars without at least two Dims are
                // skipped because the foot and height both need them.
                var bsk = (nk2 != null && i % 2 == 1) ? nk2 : nk;      // hai nhóm xen kẽ
                if (bsk == null || bsk.Dims == null || bsk.Dims.Length < 2) continue;
                // The direction is the unit vector from the column axis to the bar. A bar within 1
                // of the centre defaults to +X.
                double mx = cols[i][0], my = cols[i][1], rr = Math.Sqrt(mx * mx + my * my);
                double dx = rr < 1 ? 1 : mx / rr, dy = rr < 1 ? 0 : my / rr;
                var off = Turn(mx, my, dx, dy, bsk.Dims[1]);
                // This is an L-shaped polyline: foot end, corner at the starter level, then
                // straight up Dims[0]; the foot length is Dims[1].
                var L0 = new[] { P(mx + off[0] * bsk.Dims[1], my + off[1] * bsk.Dims[1], san), P(mx, my, san), P(mx, my, san + bsk.Dims[0]) };
                (bsk == nk2 ? L8b : L8).Add(L0);
            }
            Mesh(nk, "MAIN", "thép chờ cổ móng", L8);
            Mesh(nk2, "MAIN", "thép chờ cổ móng (nhóm cao)", L8b);
            // cột 2 (móng 2 cột): hướng uốn tính từ tâm cột 2
            if (r.Nb2 != null)
            {
                Bar? n2 = B1("nk3"), n2b = B1("nk4");
                double c2x = PadShape.Pv(p, "ex2", 0) + ox, c2y = PadShape.Pv(p, "ey2", 0) + oy;
                // The second column's points and centre get the same -ex,-ey offset as the first
                // column's bars, so the radial directions come from the second column's centre.
                var cs2 = r.Nb2.Pts.Select(q => new[] { q[0] + ox, q[1] + oy }).ToList();
                var L9 = new List<double[][]>(); var L9b = new List<double[][]>();
                for (int i = 0; i < cs2.Count; i++)
                {
                    var bsk = (n2b != null && i % 2 == 1) ? n2b : n2;
                    if (bsk == null || bsk.Dims == null || bsk.Dims.Length < 2) continue;
                    double mx = cs2[i][0], my = cs2[i][1];
                    double rx = mx - c2x, ry = my - c2y; double rr = Math.Sqrt(rx * rx + ry * ry);
                    double dx = rr < 1 ? 1 : rx / rr, dy = rr < 1 ? 0 : ry / rr;
                    var off = Turn(mx, my, dx, dy, bsk.Dims[1]);
                    (bsk == n2b ? L9b : L9).Add(new[] { P(mx + off[0] * bsk.Dims[1], my + off[1] * bsk.Dims[1], san), P(mx, my, san), P(mx, my, san + bsk.Dims[0]) });
                }
                Mesh(n2, "MAIN", "thép chờ cột 2", L9); Mesh(n2b, "MAIN", "thép chờ cột 2 (nhóm cao)", L9b);
            }
            // đai cổ móng
            if (st != null && st.Dims != null && st.Dims.Length >= 2)
            {
                // Two hoops sit below the footing top, then more start at zTop+50 every sd until N
                // is reached or the next one would pass zc-30. N=5, sd=200, zTop=1000 and zc=1500
                // give 900, 700, 1050, 1250, 1450.
                var zs = new List<double> { zTop - 100, zTop - 100 - p["sd"] };
                double z = zTop + 50; while (zs.Count < st.N && z <= zc - 30) { zs.Add(z); z += p["sd"]; }
                // First-column hoops are centred on the origin, which is the column axis.
                Mesh(st, "LIGATURE", "đai cổ móng", zs.Take(st.N).Select(zz => KcIfc.HoopH(0, 0, zz, st.Dims[0], st.Dims[1], st.D, p["dc"])));
                if (r.Nb2 != null && st2 != null && st2.Dims != null && st2.Dims.Length >= 2)
                {
                    // đai cột 2: xoay rot2 quanh tâm cột 2
                    double th = PadShape.Pv(p, "rot2", 0) * Math.PI / 180, cs = Math.Cos(th), sn = Math.Sin(th);
                    double c2x = PadShape.Pv(p, "ex2", 0) + ox, c2y = PadShape.Pv(p, "ey2", 0) + oy;
                    Mesh(st2, "LIGATURE", "đai định vị thép chờ cột 2",
                        zs.Take(st2.N).Select(zz => KcIfc.HoopH(0, 0, zz, st2.Dims[0], st2.Dims[1], st2.D, p["dc"])
                            .Select(v => P(c2x + v[0] * cs - v[1] * sn, c2y + v[0] * sn + v[1] * cs, v[2])).ToArray()));
                }
            }
        }
    }

    /// <summary>
    /// Exchanges x and y in every point, mirroring across the x=y line, so X-direction builders can
    /// be reused for Y bars.
    /// </summary>
    static double[][] Swap(double[][] l) => l.Select(q => P(q[1], q[0], q[2])).ToArray();

    /// <summary>
    /// Even-odd ray test. Each edge that straddles y and lies to the right of x toggles the result.
    /// </summary>
    static bool InPoly(List<double[]> pg, double x, double y)
    {
        bool s = false;
        // The straddle check runs first, so the division by the edge's y span never divides by
        // zero.
        for (int i = 0, j = pg.Count - 1; i < pg.Count; j = i++)
            if (pg[i][1] > y != pg[j][1] > y && x < (pg[j][0] - pg[i][0]) * (y - pg[i][1]) / (pg[j][1] - pg[i][1]) + pg[i][0]) s = !s;
        return s;
    }

    /// <summary>
    /// Returns the smallest distance to any edge, projecting the point onto each segment with t
    /// clamped to [0,1]. An edge shorter than about 3e-5 is treated as a point (t=0).
    /// </summary>
    static double DistPoly(List<double[]> pg, double x, double y)
    {
        double best = double.MaxValue;
        for (int i = 0, j = pg.Count - 1; i < pg.Count; j = i++)
        {
            double cx = pg[j][0], cy = pg[j][1], vx = pg[i][0] - cx, vy = pg[i][1] - cy, l2 = vx * vx + vy * vy;
            double t = l2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((x - cx) * vx + (y - cy) * vy) / l2));
            double dx = x - (cx + t * vx), dy = y - (cy + t * vy);
            best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy));
        }
        return best;
    }

    // ---- lưới theo mép bê tông cho móng hình vát ----
    static void CutMesh(KcElem e, Dictionary<string, double> p, Res r, List<double[]> inner, string key, bool tx, double s, double d, double z, int up, double ox, double oy, string where)
    {
        // The main bar is key and the short-chord variant is key+"v". Either one alone is enough
        // to proceed.
        var b = r.Bars.FirstOrDefault(x => x.Key == key);
        var bv = r.Bars.FirstOrDefault(x => x.Key == key + "v");
        if (b == null && bv == null) return;
        // A chord within 1 of the full clear span uses the main bar at its own run length. A chord
        // longer than 4d uses the variant cut to the rounded chord, and shorter chords are
        // dropped. With span 1900 and d=16, a 1200 chord gives a 1200 variant bar, and a 50 chord
        // is skipped.
        double span = (tx ? p["A"] : p["B"]) - 2 * Ctx.G("a");
        var main = b != null ? new KcBars { Bar = b, Where = where } : null;
        foreach (double q in PadShape.Pos(p, tx, s))
        {
            var ch = PadShape.Chord(inner, q, tx);
            if (ch == null) continue;
            double len = ch[1] - ch[0];
            double L; Bar? bb;
            if (len >= span - 1) { bb = b; L = b != null && b.Dims != null && b.Dims.Length > 1 ? b.Dims[1] : span; }
            else if (len > 4 * d) { bb = bv; L = Math.Round(len); } else continue;
            // Three dims are required: first leg, run and second leg.
            if (bb == null || bb.Dims == null || bb.Dims.Length < 3) continue;
            double u = bb.Dims[0], v2 = bb.Dims[2];
            double t = ch[0], tt = t + L;
            // This is a four-point U: a leg of Dims[0], the run of L from the chord start, then a
            // leg of Dims[2]. up turns the legs upward for bottom meshes and downward for top
            // meshes.
            var L0 = new[] { P(t, q, z + up * u), P(t, q, z), P(tt, q, z), P(tt, q, z + up * v2) };
            // Lines are built in chord coordinates, swapped for Y bars, and then shifted by the
            // origin offset.
            if (!tx) L0 = Swap(L0);
            L0 = L0.Select(w => P(w[0] + ox, w[1] + oy, w[2])).ToArray();
            // All main-bar lines share one record. Each variant line gets its own record, with its
            // cut length in the description and Geo = L + u + v2.
            if (bb == b) main!.Lines.Add(L0);
            else e.Bars.Add(new KcBars { Bar = bv!, Where = where + " (vùng vát, dài " + Calc.I(L) + ")", Geo = L + u + v2, Lines = { L0 } });
        }
        if (main != null && main.Lines.Count > 0) e.Bars.Add(main);
    }

    // ---- vòng thép theo chu vi: nâng dần 2d sau một vòng, phần dài dư chạy chồng tiếp ----
    public static double[][] Ring(List<double[]> pg, double z, double d, double len)
    {
        // Over one loop the height rises by 2d in proportion to the distance travelled. Bar length
        // beyond the perimeter then continues around the outline at the raised level.
        int n = pg.Count; double per = 0;
        for (int i = 0; i < n; i++) per += Dist2(pg[i], pg[(i + 1) % n]);
        // A square with 1000 sides gives per=4000. With len=4500 and d=12, the loop climbs 24 and
        // the extra 500 remains.
        double extra = Math.Max(0, len - per), bias = 2 * d, acc = 0;
        var pts = new List<double[]> { P(pg[0][0], pg[0][1], z) };
        for (int i = 1; i <= n; i++) { acc += Dist2(pg[i - 1], pg[i % n]); pts.Add(P(pg[i % n][0], pg[i % n][1], z + bias * acc / per)); }
        // At most 4n extra segments are added, even if extra is still left.
        for (int i = 0; extra > 1e-6 && i < 4 * n; i++)
        {
            var s = pg[i % n]; var t = pg[(i + 1) % n]; double full = Dist2(s, t);
            // A partial final segment stops part-way: in the example, seg=0.5 ends halfway along
            // the first edge at z+24.
            double seg = Math.Min(1, extra / full);
            pts.Add(P(s[0] + (t[0] - s[0]) * seg, s[1] + (t[1] - s[1]) * seg, z + bias));
            extra -= full * seg;
        }
        return pts.ToArray();
    }

    static double Dist2(double[] a, double[] b) => Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));

    public static List<KcElem> Piles(KcElem cap, Dictionary<string, double> p, Res r, Func<KcElem> mk)
    {
        var outv = new List<KcElem>();
        // With no pile positions the list is empty; otherwise the mk factory creates one element
        // per pile.
        if (r.Piles == null) return outv;
        double D = p["Dc"], Lc = p["Lc"] * 1000;
        double zT = p["cotDay"] * 1000 + p["ngam"];  // ngọn cọc = đáy đài + ngàm
        double pex = p["ex"], pey = p["ey"];
        foreach (var q in r.Piles)
        {
            var pile = mk();
            // Pile centres get the same eccentricity shift as the cap body.
            double cx = q[0] - pex, cy = q[1] - pey;
            // A positive shape gives a 16-sided polygon of diameter D; otherwise the pile is a D×D
            // square. Both extend Lc down from the pile top.
            if (p["shape"] > 0)
                pile.Body.Add(new KcSolid { Poly = Enumerable.Range(0, 16).Select(i => new[] { cx + D / 2 * Math.Cos(i * Math.PI / 8), cy + D / 2 * Math.Sin(i * Math.PI / 8) }).ToList(), Z0 = zT - Lc, Depth = Lc });
            else
                pile.Body.Add(KcSolid.Box(cx - D / 2, cy - D / 2, cx + D / 2, cy + D / 2, zT - Lc, zT));
            outv.Add(pile);
        }
        return outv;
    }

    public static void Tie(KcElem e, Dictionary<string, double> p, Res r)
    {
        double L = p["L"], b = p["b"], h = p["h"];
        // The beam box hangs h below this level and is centred on the origin with length L along
        // X.
        double z0 = p["cotPelroro"] * 1000;  // đỉnh dầm
        double a = Ctx.G("c"), ct = p["dd"];
        e.Body.Add(KcSolid.Box(-L / 2, -b / 2, L / 2, b / 2, z0 - h, z0));
        Func<string, Bar?> B2 = (key) => r.Bars.FirstOrDefault(x => x.Key == key);
        var g1 = B2("g1"); var g2 = B2("g2"); var gg = B2("gg"); var st = B2("st");
        // w is the clear width inside cover and stirrups. Bars are spread across w minus one
        // diameter so that their outer faces stay inside.
        double w = b - 2 * a - 2 * ct;
        Action<Bar?, double, string> lanes = (bar, z, where) =>
        {
            if (bar == null) return;
            var rec = new KcBars { Bar = bar, Where = where};
            foreach (var y in Calc.Spread(Math.Max(0, w - bar.D), bar.N))
                rec.Lines.Add(KcIfc.Straight(bar, -bar.Dims.Sum() / 2.0, y, z, +1, false));
            e.Bars.Add(rec);
        };
        // The top layer sits cover plus stirrup plus half d1 below the top, and the bottom layer
        // mirrors this from the underside.
        lanes(g1, z0 - a - ct - p["d1"] / 2, "thép dọc trên");
        lanes(g2, z0 - h + a + ct + p["d2"] / 2, "thép dọc dưới");
        if (gg != null)
        {
            var rec = new KcBars { Bar = gg, Where = "thép giá"};
            // Side bars alternate between the two faces at mid-height; an odd count puts the extra
            // bar on the negative side.
            double yy = b / 2 - a - ct - gg.D / 2.0;
            for (int k = 0; k < gg.N; k++)
                rec.Lines.Add(KcIfc.Straight(gg, -gg.Dims.Sum() / 2.0, (k % 2 == 0 ? -yy : yy), z0 - h / 2, +1, false));
            e.Bars.Add(rec);
        }
        if (st != null)
        {
            // The end zone kd is the parameter clamped to L/2, or L/4 when it is not positive.
            // L=6000 with kd unset gives 1500; s1=100 gives 15 hoops per end starting 50 in;
            // s2=200 gives 14 evenly spaced interior hoops.
            double kd = p["kd"] > 0 ? Math.Min(p["kd"], L / 2) : L / 4;
            int s1 = (int)Math.Floor((kd - 50) / p["s1"]) + 1, s2 = Math.Max(0, (int)Math.Floor((L - 2 * kd) / p["s2"]) - 1);
            var xs = new List<double>();
            // End-zone positions alternate between the two ends and come before the interior ones,
            // so Take(st.N) drops interior hoops first.
            for (int k = 0; k < s1; k++) { xs.Add(-L / 2 + 50 + k * p["s1"]); xs.Add(L / 2 - 50 - k * p["s1"]); }
            for (int k = 1; k <= s2; k++) xs.Add(-L / 2 + kd + k * (L - 2 * kd) / (s2 + 1));
            var rec = new KcBars { Bar = st, Role = "SHEAR", Where = "đai giằng"};
            foreach (var x in xs.Take(st.N)) rec.Lines.Add(KcIfc.Hoop(x, 0, z0 - h / 2, st.Dims[0], st.Dims[1], st.D, p["d1"]));
            e.Bars.Add(rec);
        }
    }

    /// <summary>Móng băng: bản móng, phần vát, sườn; thép bản, thép sườn, thép giá và đai sườn.</summary>
    public static void Strip(KcElem e, Dictionary<string, double> p, Res r)
    {
        double L = p["L"], b = p["B"], hb = p["h1"], be = p["bs"], z0 = p["cotDay"] * 1000;
        // es shifts the slab sideways, making one half-width b/2+es and the other b/2-es.
        double es = p.ContainsKey("es") ? p["es"] : 0;  // độ lệch của bản so với tâm sườn
        bool has = be > 0;                // có sườn
        double hTot = Math.Max(hb, p["h2"]);                 // cao đến đỉnh phần vát
        double H = has ? Math.Max(p["H"], hTot) : hTot;      // đỉnh sườn
        double a = Ctx.G("a"), ac = Ctx.G("c");
        double rbL = PadShape.Pv(p, "rbL", 0), rbR = PadShape.Pv(p, "rbR", 0);  // sườn thụt vào ở hai đầu
        double Bb = b / 2 + es, Fb = b / 2 - es;             // hai nửa bề rộng bản
        // With a rib, o and s are the rib faces; without one, they fall back to the slab edges.
        double yl = -Bb, yr = Fb, o = has ? -be / 2 : yl, s = has ? be / 2 : yr;
        // The rib is shortened at its ends by rbL and rbR, while the slab always spans the full L.
        double x0 = has ? -L / 2 + rbL : -L / 2, x1 = has ? L / 2 - rbR : L / 2;
        e.Body.Add(KcSolid.Box(-L / 2, yl, L / 2, yr, z0, z0 + hb));
        if (hTot > hb + 1)
        {   // phần vát hai bên sườn: lăng trụ tam giác dọc suốt L
            // Without a rib, the two sloped prisms meet at the slab midline.
            double yc = has ? 0 : (yl + yr) / 2;
            foreach (var seg in new[] { new[] { yl, has ? o : yc }, new[] { has ? s : yc, yr } })
            {
                // The side is detected by exact equality with yl. ya and yb are chosen so each
                // triangle rises toward the rib or midline.
                bool left = seg[0] == yl;
                double ya = left ? seg[0] : seg[1], yb = left ? seg[1] : seg[0];  // ya: phía thấp, yb: phía cao
                // Slopes narrower than 1 are skipped.
                if (Math.Abs(yb - ya) < 1) continue;
                var a4 = new List<double[]> { new[] { ya, z0 + hb }, new[] { yb, z0 + hb }, new[] { yb, z0 + hTot } };
                var faces2 = new List<List<double[]>> { a4.Select(q => P(-L / 2, q[0], q[1])).ToList(), a4.Select(q => P(L / 2, q[0], q[1])).ToList() };
                for (int i = 0; i < 3; i++) { var u0 = a4[i]; var u1 = a4[(i + 1) % 3]; faces2.Add(new() { P(-L / 2, u0[0], u0[1]), P(L / 2, u0[0], u0[1]), P(L / 2, u1[0], u1[1]), P(-L / 2, u1[0], u1[1]) }); }
                e.Body.Add(KcIfcOv.Convex(faces2));
            }
            // When the rib is shortened, the strip between the rib faces up to hTot is filled for
            // the full length so the slope tops stay closed.
            if (has && x1 - x0 < L - 1) e.Body.Add(KcSolid.Box(-L / 2, o, L / 2, s, z0 + hb, z0 + hTot));  // sườn thụt đầu: bù phần giữa dọc suốt L
        }
        if (has && H > hb + 1)
            e.Body.Add(KcSolid.Box(x0, -be / 2, x1, be / 2, z0 + hb, z0 + H));
        Func<string, Bar?> B2 = (key) => r.Bars.FirstOrDefault(x => x.Key == key);
        Action<Bar?, string, IEnumerable<double[][]>> add = (bar, where, lines) =>
        {
            if (bar == null) return;
            var rec = new KcBars { Bar = bar, Where = where}; rec.Lines.AddRange(lines);
            if (rec.Lines.Count > 0) e.Bars.Add(rec);
        };
        var b1 = B2("b1"); var bb2 = B2("b2");
        var r3 = B2("r3"); var r4 = B2("r4"); var rg = B2("rg"); var st = B2("st"); var st2 = B2("st2");
        // Each b1 bar is a U across the slab, starting at yl+a with a run of Dims[1], and the bars
        // are spread along the length inside the cover.
        double d1 = p["d1"], d2 = p["d2"];
        // b1: thép ngang bản; b2: thép dọc phân bố
        if (b1 != null && b1.Dims != null && b1.Dims.Length >= 3)
            add(b1, "thép ngang bản móng", Calc.Spread(L - 2 * a, b1.N).Select(x =>
                new[] { P(x, yl + a, z0 + a + d1 / 2 + b1.Dims[0]), P(x, yl + a, z0 + a + d1 / 2), P(x, yl + a + b1.Dims[1], z0 + a + d1 / 2),
                        P(x, yl + a + b1.Dims[1], z0 + a + d1 / 2 + b1.Dims[2]) }));
        if (bb2 != null && bb2.Dims != null)
        {
            double z = z0 + a + d1 + d2 / 2, len = bb2.Dims[0];
            var ys = new List<double>();
            // N2L and N2R bars are placed on each side of the rib, keeping 50 clear of its faces.
            if (has) { int n2l = r.N2L, n2r = r.N2R;                         // có sườn: rải ở hai bên sườn
                if (n2l > 0) ys.AddRange(Calc.Range(yl + a + d2, o - 50, n2l));
                if (n2r > 0) ys.AddRange(Calc.Range(s + 50, yr - a - d2, n2r)); }
            else ys.AddRange(Calc.Spread(b - 2 * a, bb2.N).Select(v => v + (yl + yr) / 2));  // không sườn: rải đều trên bản
            // Take limits the positions to the bar count in both branches.
            add(bb2, "thép dọc phân bố bản", ys.Take(bb2.N).Select(y => new[] { P(-len / 2, y, z), P(len / 2, y, z) }));
        }
        // Everything below applies only when there is a rib.
        if (!has) return;
        double xm = (x0 + x1) / 2;                           // tâm sườn theo phương dọc
        double dd = p["dd"];
        double w = be - 2 * ac - 2 * dd;                     // bề rộng trong đai sườn
        if (r3 != null && r3.Dims != null && r3.Dims.Length >= 3)
        {   // thép dưới sườn
            // Bottom rib bars sit above both slab layers, with legs rising Dims[0] and Dims[2].
            double z = z0 + a + d1 + d2 + r3.D / 2.0;
            add(r3, "thép dưới sườn móng", Calc.Spread(w - r3.D, r3.N).Select(y =>
                new[] { P(xm - r3.Dims[1] / 2.0, y, z + r3.Dims[0]), P(xm - r3.Dims[1] / 2.0, y, z), P(xm + r3.Dims[1] / 2.0, y, z), P(xm + r3.Dims[1] / 2.0, y, z + r3.Dims[2]) }));
        }
        if (r4 != null && r4.Dims != null && r4.Dims.Length >= 3)
        {   // thép trên sườn
            // Top rib bars hang below the rib top by cover, stirrup and half a diameter, with legs
            // turned down.
            double z = z0 + H - ac - dd - r4.D / 2.0;
            add(r4, "thép trên sườn móng", Calc.Spread(w - r4.D, r4.N).Select(y =>
                new[] { P(xm - r4.Dims[1] / 2.0, y, z - r4.Dims[0]), P(xm - r4.Dims[1] / 2.0, y, z), P(xm + r4.Dims[1] / 2.0, y, z), P(xm + r4.Dims[1] / 2.0, y, z - r4.Dims[2]) }));
        }
        if (rg != null && rg.Dims != null)
        {   // thép giá: sát hai mặt bên sườn, xen kẽ trái/phải, mỗi cao độ một cặp
            double ycg = be / 2 - ac - dd - rg.D / 2.0;
            double gt = rg.Dims[0];
            // Levels number ceil(N/2). For N=5 there are 3 levels: bars 0 and 1 share the first, 2
            // and 3 the second, and bar 4 sits alone on the left side at the third.
            var zs = Calc.Range(z0 + a + d1 + 150, z0 + H - ac - 150, Math.Max(1, (rg.N + 1) / 2));
            var lin = new List<double[][]>();
            for (int i = 0; i < rg.N; i++)
            {
                double z = zs[Math.Min(zs.Length - 1, i / 2)];
                lin.Add(new[] { P(xm - gt / 2, i % 2 == 0 ? -ycg : ycg, z), P(xm + gt / 2, i % 2 == 0 ? -ycg : ycg, z) });
            }
            add(rg, "thép giá sườn móng", lin);
        }
        // st and st2 use identical positions spread along the rib length less 100 and centred at
        // xm. Their height centres each hoop Dims[1]/2 above the slab layers.
        foreach (var sk in new[] { st, st2 })
        {   // đai sườn và đai trong: cùng vị trí dọc sườn
            if (sk == null || sk.Dims == null || sk.Dims.Length < 2) continue;
            double z = z0 + a + d1 + sk.Dims[1] / 2.0;
            add(sk, ReferenceEquals(sk, st) ? "thép đai sườn móng" : "thép đai trong sườn", Calc.Spread(x1 - x0 - 100, sk.N).Select(x =>
                KcIfc.Hoop(xm + x, 0, z, sk.Dims[0], sk.Dims[1], sk.D, r4?.D ?? 0)));
        }
    }

}
