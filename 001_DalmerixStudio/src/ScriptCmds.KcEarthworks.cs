/*
 * Estimates foundation excavation and backfill and adds them as estimate lines. KcEarthworks works
 * from 3D foundation solids. It groups pit bottoms by level, unions and widens their footprints,
 * and charges each level only for area that deeper levels have not already dug. It then subtracts
 * the buried volume of tanks, footings, columns and beams to get backfill. When there are no
 * foundation solids it hands over to KcEarthworksByQty, which sizes one rectangular pit per
 * lean-concrete quantity line. Both methods pick DAO or DAO_1 by a 1 m depth threshold and add a
 * DAP backfill row only when excavation exceeds the deducted volume by more than JoinTol.
 */
namespace Dalmerix.Studio;

using System.Linq;
using Clipper2Lib;

public static partial class ScriptCmds
{
    private static void KcEarthworks(ScriptCtx c, TorvoLia.Project prj, System.Collections.Generic.List<TorvoLia.Storey> sts, bool byStorey, TorvoLia.PelroroMuc.Table tab, System.Collections.Generic.List<TorvoLia.DtLine> lines, System.Collections.Generic.HashSet<string> miss)
    {
        var tb = Kt3D.KcSolids(c.Doc, false);
        // Retries KcSolids with the flag set to true only when the first call yields no MONG
        // solid; if neither call does, the quantity-based path does all the work.
        if (!tb.Any(s => s.Cat == "MONG")) tb = Kt3D.KcSolids(c.Doc, true);
        if (!tb.Any(s => s.Cat == "MONG")) { KcEarthworksByQty(c, prj, sts, byStorey, tab, lines, miss); return; }
        string wh(Kt3D.KcSolidPub s) => s.What ?? "";
        // Tank parts (bottom, wall, partition and cover solids) are kept out of the pit-level
        // grouping and are deducted below as one volume per tank.
        bool tankPart(Kt3D.KcSolidPub s) => s.Cat == "MONG" && (wh(s).StartsWith("đáy ", System.StringComparison.Ordinal) || wh(s).StartsWith("thành ", System.StringComparison.Ordinal) || wh(s).StartsWith("vách ngăn ", System.StringComparison.Ordinal) || wh(s).StartsWith("nắp ", System.StringComparison.Ordinal));
        var ms = tb.Where(s => s.Cat == "MONG" && !wh(s).StartsWith("cọc", System.StringComparison.Ordinal)).ToList();
        if (ms.Count == 0) return;
        // Pits are set from lean-concrete and bottom-slab solids; when neither is drawn, every
        // non-pile foundation solid stands in.
        var drawn = ms.Where(s => wh(s).StartsWith("bê tông lót", System.StringComparison.Ordinal) || wh(s).StartsWith("đáy ", System.StringComparison.Ordinal)).ToList();
        if (drawn.Count == 0) drawn = ms;
        double g = KtDgExtra.GroundZ(c.Doc);
        System.Func<Kt3D.KcSolidPub, System.Collections.Generic.List<double[]>> foot = s =>
        {
            // A drawn footprint polygon wins; otherwise the XY bounding rectangle of the points is
            // used, and a solid with no points is dropped.
            if (s.Q != null && s.Q.Count >= 3) return s.Q;
            if (s.Pts == null || s.Pts.Count == 0) return null;
            double l = s.Pts.Min(p => p[0]), m = s.Pts.Min(p => p[1]), n = s.Pts.Max(p => p[0]), o = s.Pts.Max(p => p[1]);
            return new System.Collections.Generic.List<double[]> { new[] { l, m }, new[] { n, m }, new[] { n, o }, new[] { l, o } };
        };
        // Shoelace formula. For example, the square (0,0),(1000,0),(1000,1000),(0,1000) gives
        // 1,000,000 mm², which is 1 m² after the /1e6 used below.
        System.Func<System.Collections.Generic.List<double[]>, double> area = q => { double a = 0; for (int i = 0; i < q.Count; i++) { var p = q[i]; var r = q[(i + 1) % q.Count]; a += p[0] * r[1] - r[0] * p[1]; } return System.Math.Abs(a) / 2; };
        // Uses the mesh's lowest Z only when there is no footprint polygon and every point has a
        // Z; otherwise Zb is used.
        System.Func<Kt3D.KcSolidPub, double> zbOf = s => (s.Q != null && s.Q.Count >= 3) || !(s.Pts != null && s.Pts.Count > 0 && s.Pts.All(p => p.Length >= 3)) ? s.Zb : s.Pts.Min(p => p[2]);
        // Only bottoms more than 50 mm below ground count. Bottoms are snapped to 50 mm buckets,
        // so -1980 and -2010 share level -2000, and ordering puts the deepest level first.
        var levs = drawn.Where(s => zbOf(s) < g - 50 && foot(s) != null).GroupBy(s => System.Math.Round(zbOf(s) / 50) * 50).OrderBy(q => q.Key).ToList();
        if (levs.Count == 0) return;
        PathsD taken = new(); var hAll = new System.Collections.Generic.List<TorvoLia.DtDet>();
        // prev stays at the deepest pit bottom and is the lower bound for every volume deducted
        // below.
        double vol = 0; double prev = levs[0].Key;
        foreach (var grp in levs)
        {
            var paths = new PathsD(); foreach (var s in grp) { var path = new PathD(foot(s).Select(p => new PointD(p[0], p[1]))); paths.Add(path); }
            // Widens the merged footprint by 300 mm on every side with mitred corners.
            var foot2 = Clipper.InflatePaths(Clipper.Union(paths, FillRule.NonZero), 300, JoinType.Miter, EndType.Polygon, 2.0);
            // Subtracts the area already dug by deeper levels. With ground at 0, a 4 m² pit at
            // -2000 gives 8 m³; a 6 m² pit at -1000 that covers it is charged only 2 m² × 1 m, for
            // 10 m³ in total.
            double a1 = System.Math.Abs(Clipper.Area(taken.Count > 0 ? Clipper.Difference(foot2, taken, FillRule.NonZero) : foot2)) / 1e6;
            double dep = (g - grp.Key) / 1000.0;
            // taken grows even when the level is skipped, so shallower levels never count that
            // area again.
            taken = Clipper.Union(taken, foot2, FillRule.NonZero);
            if (a1 < 1e-4 || dep <= 0) continue;
            vol += a1 * dep;
            hAll.Add(new TorvoLia.DtDet { Name = "hố móng đáy " + TorvoLia.Dwg.FmtElev(grp.Key / 1000.0) + " (" + grp.Count() + " khối, mở rộng 0,3 m mỗi bên, trừ phần hố sâu hơn đã đào): diện tích x sâu tới cốt sân " + TorvoLia.Dwg.FmtElev(g / 1000.0), D = System.Math.Round(a1, 3), C = System.Math.Round(dep, 3), Q = a1 * dep });
        }
        if (vol <= 0) return;
        var stMong = sts.Where(t => KtIds.StoreyCode(t.Name) == "MONG").OrderBy(t => t.Elev).FirstOrDefault()
            ?? sts.Where(t => t.Elev < -0.3).OrderBy(t => t.Elev).FirstOrDefault();
        string earthPart = !byStorey ? "PHẦN KẾT CẤU" : stMong != null ? EstPart(stMong) : "KẾT CẤU — ĐẤT MÓNG";
        // Rows deeper than 1 m (with a small tolerance) get DAO, and the rest get DAO_1.
        foreach (var row in hAll) TorvoLia.DuToanCmds.Add(lines, tab, earthPart, row.C > 1.0001 ? "DAO" : "DAO_1", 1, miss, row);
        double fSlab = 0;
        // Solids with a null Src are grouped by themselves, so each one is its own tank.
        foreach (var grp in tb.Where(tankPart).GroupBy(s => (object)s.Src ?? s))
        {
            var slabD = grp.FirstOrDefault(s => wh(s).StartsWith("đáy ", System.StringComparison.Ordinal));
            if (slabD == null || slabD.Q == null || slabD.Q.Count < 3) continue;
            // The tank's slab footprint is deducted as a full prism from its slab bottom (no lower
            // than prev) up to its tallest part or ground level, whichever is lower.
            double a0 = System.Math.Max(slabD.Zb, prev);
            double a1 = System.Math.Min(grp.Max(s => s.Zt), g);
            if (a1 > a0) fSlab += area(slabD.Q) * (a1 - a0) / 1e9;
        }
        // Every MONG, COT or DAM solid that is not a tank part is deducted for the slice of it
        // between prev and ground.
        foreach (var s in tb.Where(s => (s.Cat == "MONG" || s.Cat == "COT" || s.Cat == "DAM") && !tankPart(s)))
        {
            // Meshes are recognised only when there is no footprint polygon, more than three
            // points, at least one face and Z on every point.
            bool solid = (s.Q == null || s.Q.Count < 3) && s.Pts != null && s.Pts.Count > 3 && s.Faces != null && s.Faces.Count > 0 && s.Pts.All(p => p.Length >= 3);
            double sBot = solid ? s.Pts.Min(p => p[2]) : s.Zb, sTop = solid ? s.Pts.Max(p => p[2]) : s.Zt;
            double z0 = System.Math.Max(sBot, prev), z1 = System.Math.Min(sTop, g); if (z1 <= z0 || sTop <= sBot) continue;
            double vbot;
            // A prism uses area × clipped height. A mesh uses the divergence-theorem volume, a sum
            // of fan-triangle triple products over 6, scaled by the fraction of its height inside
            // the window.
            if (!solid && s.Q != null && s.Q.Count >= 3) vbot = area(s.Q) * (z1 - z0);
            else if (solid) { double vv = 0; foreach (var face in s.Faces) for (int i = 1; i + 1 < face.Length; i++) { var u0 = s.Pts[face[0]]; var u1 = s.Pts[face[i]]; var u2 = s.Pts[face[i + 1]]; vv += u0[0] * (u1[1] * u2[2] - u1[2] * u2[1]) - u0[1] * (u1[0] * u2[2] - u1[2] * u2[0]) + u0[2] * (u1[0] * u2[1] - u1[1] * u2[0]); } vbot = System.Math.Abs(vv) / 6 * (z1 - z0) / (sTop - sBot); }
            else continue;
            fSlab += vbot / 1e9;
        }
        // Backfill is the excavated volume minus the buried structure, in m³.
        var excav = vol - fSlab;
        if (excav > JoinTol) TorvoLia.DuToanCmds.Add(lines, tab, earthPart, "DAP", 1, miss, new TorvoLia.DtDet { Name = "đắp hoàn trả = đào " + vol.ToString("0.000", KIC) + " m3 - kết cấu móng, giằng, cổ cột trong hố " + fSlab.ToString("0.000", KIC) + " m3", Q = excav });
    }
    private static void KcEarthworksByQty(ScriptCtx c, TorvoLia.Project prj, System.Collections.Generic.List<TorvoLia.Storey> sts, bool byStorey, TorvoLia.PelroroMuc.Table tab, System.Collections.Generic.List<TorvoLia.DtLine> lines, System.Collections.Generic.HashSet<string> miss)
    {
        double g = KtDgExtra.GroundZ(c.Doc);
        double vol = 0, fSlab = 0;
        var hAll = new System.Collections.Generic.List<TorvoLia.DtDet>();
        foreach (var m in KcModels(c, prj, "Mong", null))
            foreach (var s in m.Secs.Where(s => s.Code == "BTL" || s.Code == "BTM"))
                foreach (var l in s.Lines)
                {
                    if (l.Gr.It.Type == "cocbt") continue;
                    if (!l.Gr.It.P.TryGetValue("cotDay", out var cd)) continue;
                    var par = l.Pt.Dims;
                    // cotDay is in metres. For BTL lines the third dimension is subtracted, so
                    // -1.5 with 0.1 gives an underside of -1600 mm.
                    double zL = cd * 1000 - (s.Code == "BTL" && par != null && par.Length > 2 && par[2] != null ? par[2].Value * 1000 : 0);
                    if (zL >= g - 50) continue;
                    // Both BTL and BTM totals are deducted from backfill, but only BTL lines open
                    // a pit.
                    fSlab += l.T;
                    if (s.Code != "BTL") continue;
                    var dims = l.Pt.Dims;
                    if (dims == null || dims.Length < 2 || dims[0] == null || dims[1] == null) continue;
                    // Adds 0.6 to each plan dimension. A 2.0 × 1.5 pad with its underside at -1600
                    // and ground at 0 gives 2.6 × 2.1 × 1.6 = 8.736 m³ per unit, times N.
                    double hx = dims[0].Value + 0.6, hy = dims[1].Value + 0.6, dh = (g - zL) / 1000, nn = l.N;
                    vol += hx * hy * dh * nn;
                    hAll.Add(new TorvoLia.DtDet { Name = TorvoLia.Defs.Label[l.Gr.It.Type] + " " + l.Gr.Label + ": hố (dài + 0,6) x (rộng + 0,6) x sâu từ đáy lót " + TorvoLia.Dwg.FmtElev(zL / 1000) + " tới cốt sân " + TorvoLia.Dwg.FmtElev(g / 1000), N = nn, D = System.Math.Round(dims[0].Value + 0.6, 3), R = System.Math.Round(dims[1].Value + 0.6, 3), C = System.Math.Round(dh, 3), Q = hx * hy * dh * nn });
                }
        if (vol <= 0) return;
        var stMong = sts.Where(t => KtIds.StoreyCode(t.Name) == "MONG").OrderBy(t => t.Elev).FirstOrDefault()
            ?? sts.Where(t => t.Elev < -0.3).OrderBy(t => t.Elev).FirstOrDefault();
        string earthPart = !byStorey ? "PHẦN KẾT CẤU" : stMong != null ? EstPart(stMong) : "KẾT CẤU — ĐẤT MÓNG";
        foreach (var row in hAll) TorvoLia.DuToanCmds.Add(lines, tab, earthPart, row.C > 1.0001 ? "DAO" : "DAO_1", 1, miss, row);
        if (vol - fSlab > JoinTol) TorvoLia.DuToanCmds.Add(lines, tab, earthPart, "DAP", 1, miss, new TorvoLia.DtDet { Name = "đắp hoàn trả = đào " + vol.ToString("0.000", KIC) + " m3 - bê tông lót + móng " + fSlab.ToString("0.000", KIC) + " m3", Q = vol - fSlab });
    }
}
