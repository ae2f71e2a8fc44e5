using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using CSMath;
using Dalmerix.Studio;

namespace Dalmerix.Studio;

/// <summary>Vẽ khung mặt đứng (/SAN,/DOC,/SPEC) và mặt cắt WC (/WC) từ BIM — stateless, tự vẽ trên chính overlay.</summary>
public static partial class KtSection
{
    // Roof cut along the section line: gable walls crossed by it, then every roof face span with its
    // structure band and eave blocks.
    private static void DrawRoofCut(Ctx c, TorvoLia.RoofOut r, TorvoLia.RoofOpt o, TorvoLia.RP O, TorvoLia.RP rr, double len, double px, double py)
    {
        // Kind 1 gives 350 and kind 3 gives 150. Every other kind gives 200.
        double slope = o.Kind == 1 ? 350 : o.Kind == 3 ? 150 : 200;               // eave block depth by roof kind
        // The sign of the wall outline's area gives its winding. Multiplying the left normal by it
        // makes lv point the same way for either winding.
        double outN = TorvoLia.RoofGeo.Area(r.Wall) >= 0 ? 1 : -1;

        // 1) Gable walls crossed by the section line: hatched cut band up to 130 below the gable top.
        foreach (var bc in r.Gables)
        {
            if (bc.Pts.Count < 3) continue; var gd = bc.B - bc.A; double gl2 = gd.Len; if (gl2 < 100) continue;
            double dn = rr.Cross(gd); if (Math.Abs(dn) < 1e-9) continue;
            // Position of the crossing along the section line, in the same units as len and px.
            double uB = (bc.A - O).Cross(gd) / dn;                                                      // cut
            // Fraction along the gable from A to B where the section line crosses it.
            double uS = (O - bc.A).Cross(rr) / gd.Cross(rr);
            // Crossings within 2% of either gable end are skipped. So are those more than 1
            // outside the section length.
            if (uS < 0.02 || uS > 0.98 || uB < -1 || uB > len + 1) continue;
            var lv = gd.Unit.Left * outN; double lvZ = lv.Dot(rr);
            if (Math.Abs(lvZ) < 0.20) continue;  // mostly edge-on
            double xB = uS * gl2; double TB = double.MinValue;
            var ud = gd.Unit;
            // Height of the gable outline at xB. Every edge spanning xB is interpolated and the
            // highest value is kept.
            for (int i = 0; i < bc.Pts.Count; i++)
            {
                var P1 = bc.Pts[i]; var P2 = bc.Pts[(i + 1) % bc.Pts.Count];
                double s1 = (new TorvoLia.RP(P1[0], P1[1]) - bc.A).Dot(ud), s2 = (new TorvoLia.RP(P2[0], P2[1]) - bc.A).Dot(ud);
                if ((s1 - xB) * (s2 - xB) > 0 || Math.Abs(s2 - s1) < 1e-6) continue;
                TB = Math.Max(TB, P1[2] + (P2[2] - P1[2]) * (xB - s1) / (s2 - s1));
            }
            double zL = r.ZWall, zR = TB - 130;
            // TB keeps MinValue when no outline edge spans xB. Bands under 100 tall are dropped
            // too.
            if (TB == double.MinValue || zR - zL < 100) continue;
            // An oblique cut widens the 220 wall in the section by 1/|lvZ|. For example, lvZ=0.5
            // draws the band 440 wide. The 0.20 cutoff above caps this at 1100.
            double dx = 220 / Math.Abs(lvZ);
            double x3 = uB, x4 = uB + Math.Sign(lvZ) * dx;
            double X0 = px + Math.Min(x3, x4), X1 = px + Math.Max(x3, x4);
            List<double[]> gp = new List<double[]> { new[] { X0, py + zL }, new[] { X1, py + zL }, new[] { X1, py + zR }, new[] { X0, py + zR } };
            WipeL(c, gp, "KT-NHIN"); HatchUser(c, new List<List<double[]>> { gp }, Math.PI / 4, 80, "KT-HATCH");
            AddP(c, gp, "KT-TUONG");
        }
        // 2) Roof face spans along the section: surface line, band top 30 below it, then the structure.
        foreach (var sg in SecMerged(r, O, rr))
        {
            // Spans are clipped to 0..len. Pieces shorter than 5 after clipping are skipped.
            double a0 = Math.Max(0, sg[0]), a1 = Math.Min(len, sg[2]);
            if (a1 - a0 < 5) continue;
            var face = r.Faces[(int)sg[4]];
            // For a face plane whose A and B act as slopes, pn turns a depth measured square to
            // the face into a vertical depth. For example, A=1 and B=0 give pn≈1.414, so the 30
            // band drops about 42.4 vertically.
            double pn = Math.Sqrt(1 + face.Pl.A * face.Pl.A + face.Pl.B * face.Pl.B);
            // The surface height varies linearly between the span's end heights. The 1e-9 floor
            // keeps a zero-length span from dividing by zero.
            Func<double, double> z = u => sg[1] + (sg[3] - sg[1]) * (u - sg[0]) / Math.Max(1e-9, sg[2] - sg[0]);
            double bar = 30 * pn;
            AddL(c, px + a0, py + z(a0), px + a1, py + z(a1), "KT-NHIN");
            AddL(c, px + a0, py + z(a0) - bar, px + a1, py + z(a1) - bar, "KT-NHIN");
            if (o.Struct == 0)
            {
                // One solid 100-deep band.
                double db = bar, dla = bar + 100 * pn;
                var pl = new List<double[]> { new[] { px + a0, py + z(a0) - db }, new[] { px + a1, py + z(a1) - db }, new[] { px + a1, py + z(a1) - dla }, new[] { px + a0, py + z(a0) - dla } };
                HatchPts(c, pl, 6); AddP(c, pl, "KT-TUONG");
            }
            else
            {
                // Chords every 330, prisms every 900, and two lower lines.
                double seg = Math.Sqrt((a1 - a0) * (a1 - a0) + (z(a1) - z(a0)) * (z(a1) - z(a0)));
                // The floor of 1 avoids a division by zero on a degenerate span.
                double ux = (a1 - a0) / Math.Max(1, seg);   // unit along
                for (double s = 150; s < seg; s += 330)                                   // chord row
                {
                    double us = a0 + ux * s, ztop = z(us) - bar;
                    HatchRectRaw(c, px + us - 15, py + ztop - 30, px + us + 15, py + ztop);   // chord 30 tall
                }
                for (double s = 300; s < seg; s += 900)                                   // prisms 50 wide, 100 deep
                {
                    double us = a0 + ux * s, ztop = z(us) - bar - 30;
                    HatchRectRaw(c, px + us - 25, py + ztop - 100, px + us + 25, py + ztop);
                }
                double rlEave = bar + 30 + 100 * pn;
                AddL(c, px + a0, py + z(a0) - rlEave, px + a1, py + z(a1) - rlEave, "KT-NHIN");
                AddL(c, px + a0, py + z(a0) - rlEave - 80 * pn, px + a1, py + z(a1) - rlEave - 80 * pn, "KT-NHIN");
            }
            // 3) Eave blocks at span ends lying on the eave level.
            foreach (double eu in new[] { a0, a1 })
            {
                double eZ = z(eu);
                if (Math.Abs(eZ - r.ZEave) > 5) continue;
                // An end cut off by the section limits is not a real eave edge, so it gets no
                // block.
                if ((eu == a0 && sg[0] < 0) || (eu == a1 && sg[2] > len)) continue; // span clipped here: no edge
                // The block lies on the u<eu side when the span rises away from a0 or rises toward
                // a1. Otherwise it lies on the u>eu side.
                double bx = (eu == a0 && sg[1] <= sg[3]) || (eu == a1 && sg[3] > sg[1]) ? eu - 100 : eu;
                var ep = new List<double[]> { new[] { px + bx, py + eZ - slope }, new[] { px + bx + 100, py + eZ - slope },
                    new[] { px + bx + 100, py + eZ }, new[] { px + bx, py + eZ } };
                HatchPts(c, ep, 6); AddP(c, ep, "KT-TUONG");
            }
        }
    }

    // Joins consecutive section spans of the same face into one piecewise span.
    private static List<double[]> SecMerged(TorvoLia.RoofOut r, TorvoLia.RP O, TorvoLia.RP rr)
    {
        List<double[]> raw = TorvoLia.RoofGeo.Section(r, O, rr), m = new List<double[]>();
        foreach (var sgA in raw)
        {
            // Only spans of the same face (index 4) whose start is within 1 of the previous end
            // are joined. The joined span takes the new end point and height.
            var prev = m.LastOrDefault(q => q[4] == sgA[4] && Math.Abs(q[2] - sgA[0]) < 1);
            // The clone keeps the extension of merged spans from writing into the list returned by
            // Section.
            if (prev != null) { prev[2] = sgA[2]; prev[3] = sgA[3]; } else m.Add((double[])sgA.Clone());
        }
        return m;
    }
    private static void HatchRectRaw(Ctx c, double ax, double ay, double bx, double by) =>
        HatchPts(c, new[] { new[] { ax, ay }, new[] { bx, ay }, new[] { bx, by }, new[] { ax, by } }, 6);

    /// <summary>WC section defaults as ordered key/value pairs.</summary>
    public static List<KeyValuePair<string, string>> WcDefaults()
    {
        string[] kv = { "name", "WC1", "scale", "25", "margin", "400", "slope", "i=2%", "level", "-50",
            "sections", "1", "dir1", "0", "dir2", "0", "storey", "3300", "slab", "120", "conc", "0",
            "tile", "GẠCH 300x600", "tileh", "0", "ceil", "TRẦN THẠCH CAO CHỐNG ẨM", "ceilh", "2700", "floor", "LÁT GẠCH CHỐNG TRƠN 300x300" };
        var d = new List<KeyValuePair<string, string>>();
        // The k+1 bound drops a trailing key that has no value.
        for (int k = 0; k + 1 < kv.Length; k += 2) d.Add(new KeyValuePair<string, string>(kv[k], kv[k + 1]));
        return d;
    }

    // WC section input as s-expression text: key/value pairs, point, name, drain, target and the optional
    // cut data; nil stands for a missing value.
    public static string WcFormat(WcIn i)
    {
        StringBuilder sb = new StringBuilder("((");
        sb.Append(string.Join(" ", i.V.Select(kv => "(" + Q(kv.Key) + " . " + Q(kv.Value) + ")")));
        sb.Append(") ").Append(P3(i.P)).Append(" ").Append(i.H != null ? Q(i.H) : "nil").Append(" ").Append(P3n(i.Drain)).Append(" ").Append(P3(i.Target)).Append(" ");
        if (i.HasCuts) sb.Append("(").Append(P3n(i.C1)).Append(" ").Append(P3(i.V1)).Append(" ").Append(P3n(i.C2)).Append(" ").Append(P3(i.V2)).Append(" ").Append(P3n(i.Pt1)).Append(" ").Append(P3n(i.Pt2)).Append(")");
        else sb.Append("nil");
        return sb.Append(")").ToString();
    }
    private static string P3n(double[] p) => p != null ? P3(p) : "nil";

    public static WcIn WcParse(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        int p = 0; object o;
        try { o = Sexp(s, ref p); } catch { return null; }
        var L = o as List<object>;
        if (L == null || L.Count < 5) return null;
        var i = new WcIn();
        var vl = L[0] as List<object>; if (vl == null) return null;
        foreach (var z in vl)
        {
            var kv = z as List<object>;
            if (kv == null || kv.Count < 2 || !(kv[0] is string)) continue;
            object v = kv.Count >= 3 && kv[1] is Dot ? kv[2] : kv[1];   // dotted pair: kv[1] is the Dot marker, the value is kv[2]
            i.V.Add(new KeyValuePair<string, string>((string)kv[0], v is string ? (string)v : v is double ? R((double)v) : Convert.ToString(v, IC)));   // values stay text; (h . 500) -> "500"
        }
        Func<object, double[]> pt = x => { var q = x as List<object>; return q == null || q.Count < 2 || !(q[0] is double) || !(q[1] is double) ? null : new[] { (double)q[0], (double)q[1] }; };
        // The literal text "nil" counts as no name.
        i.P = pt(L[1]); i.H = L[2] as string is string h && h != "nil" ? h : null; i.Drain = pt(L[3]); i.Target = pt(L[4]);
        if (L.Count > 5 && L[5] is List<object> cu && cu.Count >= 6)
        {
            // When V1 or V2 is missing, the value WcIn already holds is kept.
            i.HasCuts = true; i.C1 = pt(cu[0]); i.V1 = pt(cu[1]) ?? i.V1; i.C2 = pt(cu[2]); i.V2 = pt(cu[3]) ?? i.V2; i.Pt1 = pt(cu[4]); i.Pt2 = pt(cu[5]);
        }
        // A parsed input without a point or target is rejected as a whole.
        return i.P != null && i.Target != null ? i : null;
    }

    // Room at the point, else at points 30 around it.
    private static Entity RoomNear(Ctx c, double x, double y) { var r = RoomAt(c, x, y); for (double al = 0; r == null && al < 6.2; al += Math.PI / 4) r = RoomAt(c, x + 30 * Math.Cos(al), y + 30 * Math.Sin(al)); return r; }

    private static List<Tuple<Insert, double[]>> RoomFixtures(Ctx c, List<double[]> loops)
    {
        var src = new List<Tuple<Insert, double[]>>();
        foreach (Insert x in c.Inserts)
        {
            string ln = Ly(x);
            if (ln is "KT-CUA-DI" or "KT-CUA-SO" or "KT-DEN" or "KT-CHITIET" or "KT-KYHIEU" or "KT-GHICHU" or "KT-DIM" or "KT-VPORT" ||
                ln.Contains("TRUC") || ln.Contains("KHUNG") || Kx.Has(x, "KT_OPENING") || Kx.Has(x, "KT_DETAIL")) continue;   // openings, details, notes, dims, grids and frames are not fixtures
            if (x.Block == null) continue;   // only block references qualify
            double[] e = VisExtents(x.Block); if (e == null) continue;
            double[] at = InsPt(x, (e[0] + e[2]) / 2, (e[1] + e[3]) / 2);
            if (InsideItem(loops, at[0], at[1])) src.Add(Tuple.Create(x, at));
        }
        // Fixtures are returned in reverse of insert order.
        src.Reverse();
        return src;
    }

    // Wall segments within 1200 of the room box; their source entities are recorded in c.Srcs.
    private static List<double[]> WcWallSegs(Ctx c, double[] box)
    {
        var wsegs = new List<double[]>();
        foreach (var wd in c.WallSrc) if (Near(wd.Item3, box, 1200)) { wsegs.AddRange(Segs(wd.Item2)); c.Srcs.Add(wd.Item1); }
        foreach (var wd in c.WallVis) if (Near(wd.Item3, box, 1200)) { wsegs.AddRange(Segs(wd.Item2)); c.Srcs.Add(wd.Item1); }
        foreach (Entity e in c.Doc.Entities)
        {
            if ((e is LwPolyline || e is Region) && KtModel.IsWall(e) && Kx.Has(e, "KT_HOSTW"))
            {
                var lp = KtEdit.Loops(e); var lb = LoopsBox(lp);
                if (lb != null && Near(lb, box, 1200)) { wsegs.AddRange(Segs(lp)); c.Srcs.Add(e); }
            }
        }
        return wsegs;
    }

    private static double WcWallT(List<double[]> wsegs, double[] box, int side)   // wall thickness on a side of the room
    {
        double cx = (box[0] + box[2]) / 2, cy = (box[1] + box[3]) / 2, t = 0;
        // Side indices are 0 bottom, 1 right, 2 top and 3 left. nrm is the outward direction for
        // that side.
        double[] nrm = new[] { new[] { 0.0, -1 }, new[] { 1.0, 0 }, new[] { 0.0, 1 }, new[] { -1.0, 0 } }[side];
        // Distance from the box centre to that side's edge.
        double fixedEdge = new[] { cy - box[1], box[2] - cx, box[3] - cy, cx - box[0] }[side];
        // Probes the centre and ±25% of the box along that side. The thickest hit wins.
        foreach (double f in new[] { 0.0, -0.25, 0.25 })
            foreach (double q in Cross(wsegs, side is 1 or 3 ? cx : cx + f * (box[2] - box[0]),
                side is 1 or 3 ? cy + f * (box[3] - box[1]) : cy, nrm[0], nrm[1]))
                if (q > fixedEdge + 1 && q <= fixedEdge + 700) t = Math.Max(t, q - fixedEdge);
        return t;
    }

    private static double[] TileSize(string s)
    {
        // first two numbers within 50..2000 in the text, larger first; otherwise 600x300
        var tn = System.Text.RegularExpressions.Regex.Matches(s ?? "", @"\d+").Cast<System.Text.RegularExpressions.Match>().Select(m => double.Parse(m.Value, IC)).Where(x => x >= 50 && x <= 2000).ToList();
        // For example, "GẠCH 300x600" gives {600, 300}. Numbers below 50 or above 2000 are
        // ignored.
        return tn.Count >= 2 ? new[] { Math.Max(tn[0], tn[1]), Math.Min(tn[0], tn[1]) } : new[] { 600.0, 300.0 };
    }

    // Linear dimension with optional text factor, text fill and user text position.
    private static void DimK(Ctx c, double[] a, double[] b, double[] loc, double rot, double lf, double[] tpos, bool fill = false)
    {
        DimensionLinear d = KtDims.Linear(new XYZ(a[0], a[1], 0), new XYZ(b[0], b[1], 0), loc[0], loc[1], rot);
        d.Style = KtDims.Current(c.Doc); d.Layer = c.L("KT-DIM"); d.AttachmentPoint = AttachmentPointType.MiddleCenter;
        d.LineSpacingFactor = 1; d.LineSpacingStyle = LineSpacingStyleType.AtLeast;
        var ov = new Dictionary<int, object>();
        // Text factor 1 needs no override.
        if (Math.Abs(lf - 1) > 1e-12) ov[144] = lf;
        if (fill) ov[69] = (short)1;                                            // text fill
        if (ov.Count > 0) ScriptCmds.DimSetOverrides(d, ov);
        if (tpos != null) { d.TextMiddlePoint = new XYZ(tpos[0], tpos[1], 0); d.IsTextUserDefinedLocation = true; }
        if (DimGen.Prepare(d, c.Doc) == null) c.Out.Add(d);
    }

    // Lays the dimension rows out and adds their dims in the current style; returns the last row's position.
    private static double LayMake(Ctx c, List<KtPlanDim.Row> rows, double bas, int dir, double s, double L0, double sp, double lf)
    {
        var o = new KtPlanDim.Opts { Scale = c.S, Lf = lf };
        var ls = KtPlanDim.Lay(rows, L0, sp, KtPlanDim.PrmOf(c.Doc, o, dir, s), new List<double[]>());
        foreach (var lr in ls)
            foreach (var d in KtPlanDim.Make(lr, bas, dir, s, 0, lf, 0))
            { d.Style = KtDims.Current(c.Doc); d.Layer = c.L("KT-DIM"); d.AttachmentPoint = AttachmentPointType.MiddleCenter; d.LineSpacingFactor = 1; d.LineSpacingStyle = LineSpacingStyleType.AtLeast; if (DimGen.Prepare(d, c.Doc) == null) c.Out.Add(d); }
        // Returns 0 when there are no rows.
        return ls.Count > 0 ? ls[ls.Count - 1].L : 0;
    }

    // Sorted split points from raw positions, filtered to (lo,hi) and min-gap separated.
    private static List<double> WcUniq(IEnumerable<double?> xs, double lo, double hi, double gap)
    {
        var u = new List<double>();
        // Raw positions up to 0.5 outside lo..hi still count. Nulls are dropped, and a point
        // closer than gap to the last kept one is skipped.
        foreach (double x in xs.Where(x => x != null && x >= lo - 0.5 && x <= hi + 0.5).Select(x => x.Value).OrderBy(x => x))
            if (u.Count == 0 || x - u[u.Count - 1] >= gap) u.Add(x);
        // A last point closer than gap to hi is dropped, so hi can be appended.
        if (u.Count > 0 && hi - u[u.Count - 1] < gap) u.RemoveAt(u.Count - 1);
        // The gap is not enforced between lo and the first kept point. For example, lo=0, hi=3000,
        // gap=300 and xs 100, 1200, 2900 give 0, 100, 1200, 3000.
        if (u.Count == 0 || Math.Abs(u[0] - lo) > 0.5) u.Insert(0, lo);   // always start at lo
        u.Add(hi); return u.OrderBy(x => x).ToList();
    }

    private static void WcNote(Ctx c, double[] p, double x, double y, List<string> lines, double h)
    {
        Arrow(c, x, y, p[0], p[1], 0.8 * h, "KT-CHITIET");
        AddL(c, x, y, x + 0.75 * h * lines.Max(l => l.Length), y, "KT-CHITIET");   // underline about as long as the longest line
        foreach (string l in lines) { Text(c, x, y + 0.4 * h, l, h, "KT-CHITIET", false); y -= 1.5 * h; }
    }

    // Slab cut outline with a break mark at both ends and short extension lines above and below.
    private static void SlabBreak(Ctx c, double u0, double u1, double z0, double z1, Func<double, double, double[]> M)
    {
        // For a 120 slab, amp = max(25, 36) = 36 and the extension lines are 72 long.
        double zm = (z0 + z1) / 2, amp = Math.Max(25, 0.3 * (z1 - z0)), half = 0.6 * (z1 - z0);
        var sp = new[] { new[] { u0, z0 }, new[] { u1, z0 }, new[] { u1, zm - amp }, new[] { u1 + 1.10 * amp, zm - 0.25 * amp },
                new[] { u1 - 1.10 * amp, zm + 0.25 * amp }, new[] { u1, zm + amp }, new[] { u1, z1 }, new[] { u0, z1 },
                new[] { u0, zm + amp }, new[] { u0 - 1.10 * amp, zm + 0.25 * amp }, new[] { u0 + 1.10 * amp, zm - 0.25 * amp }, new[] { u0, zm - amp } }.Select(q => M(q[0], q[1])).ToList();
        AddP(c, sp, "KT-TUONG"); HatchPts(c, sp, c.Conc);
        foreach (double u in new[] { u0, u1 })
        {
            double[] a = M(u, z0 - half), b = M(u, z0); AddL(c, a[0], a[1], b[0], b[1], "KT-CHITIET");
            double[] a2 = M(u, z1), b2 = M(u, z1 + half); AddL(c, a2[0], a2[1], b2[0], b2[1], "KT-CHITIET");
        }
    }

    // Tile grid hatch over a wall face (tw x th tiles scaled by k), with the far openings cut out as holes.
    private static void TileHatch(Ctx c, double a0, double a1, double lv, double zt, List<WFar> far, double tw, double th, Func<double, double, double[]> M, double k)
    {
        var rec = new List<double[]>();    // {u0,u1,z0,z1}
        foreach (WFar f in far)
        {
            // Openings are clipped 0.5 inside the face, and holes of 1 or less in width or height
            // are skipped.
            double u0 = Math.Max(a0 + .5, f.U0), u1 = Math.Min(a1 - .5, f.U1), z0 = Math.Max(lv + .5, f.Sill), z1 = Math.Min(zt - .5, f.Sill + f.H);
            if (u1 - u0 <= 1 || z1 - z0 <= 1) continue;
            // A merged rectangle can grow into others, so merging repeats until nothing overlaps.
            // Holes in the hatch never overlap.
            double[] o; while ((o = rec.FirstOrDefault(b => b[0] < u1 && b[1] > u0 && b[2] < z1 && b[3] > z0)) != null)   // merge overlaps
            { rec.Remove(o); u0 = Math.Min(u0, o[0]); u1 = Math.Max(u1, o[1]); z0 = Math.Min(z0, o[2]); z1 = Math.Max(z1, o[3]); }
            rec.Add(new[] { u0, u1, z0, z1 });
        }
        double[] w = M(a0, lv);
        // The pattern name comes from the tile size, e.g. 600 and 300 give "OP600X300".
        var hp = new ACadSharp.Entities.HatchPattern("OP" + tw.ToString("0", IC) + "X" + th.ToString("0", IC));
        // Both line families start at the face's lower-left corner so the tile joints line up with
        // the face start. Rows are k·th apart and columns k·tw apart.
        hp.Lines.Add(new ACadSharp.Entities.HatchPattern.Line { Angle = 0, BasePoint = new CSMath.XY(w[0], w[1]), Offset = new CSMath.XY(0, k * th), DashLengths = new List<double>() });
        hp.Lines.Add(new ACadSharp.Entities.HatchPattern.Line { Angle = Math.PI / 2, BasePoint = new CSMath.XY(w[0], w[1]), Offset = new CSMath.XY(-k * tw, 0), DashLengths = new List<double>() });
        var ht = new Hatch { IsAssociative = false, Layer = c.L("KT-HATCH"), Pattern = hp, PatternType = HatchPatternType.Custom };
        KtWalls.SetScaleAngle(ht, 1, 0);
        Action<double, double, double, double, bool> ring = (u0, z0, u1, z1, outer) =>
        {
            // Only the face outline is flagged External. The opening rectangles are inner holes.
            var b = new Hatch.BoundaryPath { Flags = outer ? BoundaryPathFlags.External | BoundaryPathFlags.Polyline : BoundaryPathFlags.Polyline };
            var e = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (double[] q in new[] { M(u0, z0), M(u1, z0), M(u1, z1), M(u0, z1) }) e.Vertices.Add(new XYZ(q[0], q[1], 0));
            b.Edges.Add(e); ht.Paths.Add(b);
        };
        ring(a0, lv, a1, zt, true);
        foreach (double[] q in rec) ring(q[0], q[2], q[1], q[3], false);
        c.Out.Add(ht);
    }
}
