/*
 * Builds the wall-cutting prisms, structural column and wall footprints, side data and 3D parts
 * for one level of a CAD drawing. CollectExtra runs per entity, sets ex.Doc and files rails,
 * curtains, ramps, floors, finishes, ceilings and lights into the shared Extra. StructCols reads
 * ex.Doc, so it needs CollectExtra to have run first, and it caches its result in ex.KcCols.
 * Cutters reads ex.Curtains. AddG3 turns one G3 shape into Part solids shifted by dx, dy and
 * lifted to the level's Z0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using Clipper2Lib;
using TorvoLia;
using static Dalmerix.Studio.KtModel;
using XY = CSMath.XY;

namespace Dalmerix.Studio {
    public static partial class Kt3D {
        /// Hộc cắt tường: cửa không tự cắt (NoCut) + các vệt Curtain đi xuyên qua tường.
        static List<Cutter> Cutters(Extra ex, List<Op> ops, List<Item> walls, Lvl L, double dx, double dy) {
            // Each Cutter is a plan polygon, shifted by dx, dy, with a bottom and top height.
            var cs = new List<Cutter>();
            foreach (var c in ops) {
                // Only openings flagged NoCut are handled here, and only those whose centre lies
                // inside the level box.
                if (!c.NoCut || !Inside(L.Box, c.Cx, c.Cy)) continue;
                if (!(c.E is Insert ins)) continue;
                // The footprint is read as four corner pairs interleaved x,y in q; a null result
                // skips the opening.
                var q = KtEdit.Footprint(ins, 40, out _);
                if (q == null) continue;
                var P = new PathD();
                for (int i = 0; i < 4; i++) P.Add(new PointD(q[2 * i] + dx, q[2 * i + 1] + dy));
                // The height range runs from the sill to sill plus height, e.g. sill 900 and H
                // 1200 give 900..2100.
                cs.Add(new Cutter { P = new PathsD { P }, Zb = c.Sill, Zt = c.Sill + c.H });
            }
            if (ex.Curtains.Count > 0 && walls.Count > 0) {
                // Each wall's faces become one PathsD, and WB keeps their boxes so distant walls
                // are rejected cheaply.
                var WALLS = walls.Select(it => new PathsD(it.Face.Select(PathOf))).ToList();
                var WB = WALLS.Select(BoxOf).ToList();
                foreach (var cu in ex.Curtains) {
                    // A curtain is assigned to the level by the centre of its bounding box, not by
                    // every vertex.
                    if (!Inside(L.Box, Center(cu.Item2)[0], Center(cu.Item2)[1])) continue;
                    var pts = cu.Item2; var ce = cu.Item3;
                    for (int i = 0; i + 1 < pts.Count; i++) {
                        double x1 = pts[i][0], y1 = pts[i][1], x2 = pts[i + 1][0], y2 = pts[i + 1][1];
                        double dx2 = x2 - x1, dy2 = y2 - y1, len = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                        // Edges shorter than 10 are skipped, which also keeps len away from zero
                        // in the division below.
                        if (len < 10) continue;
                        // (u, v) is the unit edge direction and (nx, ny) is that direction turned
                        // 90° counter-clockwise.
                        double u = dx2 / len, v = dy2 / len, nx = -v, ny = u;
                        // The edge box is padded by 1 so an axis-aligned edge with a zero-width
                        // box can still overlap a wall box.
                        var eb = new[] { Math.Min(x1, x2) - 1, Math.Min(y1, y2) - 1, Math.Max(x1, x2) + 1, Math.Max(y1, y2) + 1 };
                        for (int wi = 0; wi < WALLS.Count; wi++) {
                            if (!Overlap(eb, WB[wi])) continue;
                            // chia cạnh tại các giao điểm với tường, giữ các đoạn nằm trong tường
                            var cuts = new List<double> { 0, len };
                            // Cut positions are distances along the edge. Example: len 5000 and
                            // wall hits at 1000 and 1200 give cuts 0, 1000, 1200, 5000.
                            cuts.AddRange(LineHits(WALLS[wi], x1, y1, u, v).Where(s => s > 0 && s < len));
                            cuts.Sort();
                            var segs = new List<double[]>();
                            for (int k = 0; k + 1 < cuts.Count; k++) {
                                double s0 = cuts[k], s1 = cuts[k + 1];
                                // Coincident cuts produce empty intervals and are dropped.
                                if (s1 - s0 < 1e-6) continue;
                                double mid = (s0 + s1) / 2;
                                // An interval counts as inside the wall when its midpoint is; in
                                // the example only 1000–1200 passes if the wall lies there.
                                if (!InLoops(WALLS[wi], x1 + u * mid, y1 + v * mid)) continue;
                                // An inside interval that starts where the previous one ended
                                // extends it, so split runs merge into one segment.
                                if (segs.Count > 0 && Math.Abs(segs[^1][1] - s0) < 1e-6) segs[^1][1] = s1;
                                else segs.Add(new[] { s0, s1 });
                            }
                            // mỗi đoạn đặc → 1 hộc, dày = bề dày tường + 40 mỗi bên, cao theo Curtain
                            foreach (var sg in segs) {
                                double smid = (sg[0] + sg[1]) / 2;
                                double xm = x1 + u * smid, ym = y1 + v * smid;
                                // A line through the segment midpoint along the normal measures
                                // the wall: ab is the nearest hit at or behind, at the nearest
                                // ahead.
                                var hs = LineHits(WALLS[wi], xm, ym, nx, ny);
                                double ab = hs.Where(s => s <= 0).DefaultIfEmpty(double.NaN).Max();
                                double at = hs.Where(s => s > 0).DefaultIfEmpty(double.NaN).Min();
                                // No cutter is made if either side has no hit, or if the segment
                                // is shorter than 1.5 times the wall thickness (thickness 200
                                // needs at least 300).
                                if (double.IsNaN(ab) || double.IsNaN(at) || sg[1] - sg[0] < 1.5 * (at - ab)) continue;
                                ab -= 40; at += 40;
                                // The rectangle spans s0..s1 along the edge and ab..at across it,
                                // shifted by dx, dy like the door footprints.
                                var P = new PathD {
                                    new PointD(x1 + u * sg[0] + nx * ab + dx, y1 + v * sg[0] + ny * ab + dy),
                                    new PointD(x1 + u * sg[1] + nx * ab + dx, y1 + v * sg[1] + ny * ab + dy),
                                    new PointD(x1 + u * sg[1] + nx * at + dx, y1 + v * sg[1] + ny * at + dy),
                                    new PointD(x1 + u * sg[0] + nx * at + dx, y1 + v * sg[0] + ny * at + dy)
                                };
                                // Height comes straight from the curtain's Z0 and H.
                                cs.Add(new Cutter { P = new PathsD { P }, Zb = ce.Z0, Zt = ce.Z0 + ce.H });
                            }
                        }
                    }
                }
            }
            // Boxes are filled in only after both door and curtain cutters are collected, so every
            // cutter gets one.
            foreach (var c in cs) c.Bb = BoxOf(c.P);
            return cs;
        }

        /// Cột/vách BTCT trong bản vẽ — tách 1 lần, lưu lại trong ex.KcCols.
        static List<KcCol> StructCols(Extra ex) {
            // The cache also holds an empty list, so a failed load is not retried.
            if (ex.KcCols != null) return ex.KcCols;
            // The list is stored before loading, so the early returns below still leave it cached.
            var outp = new List<KcCol>(); ex.KcCols = outp;
            Project pj;
            // Any exception from loading yields no columns rather than stopping the caller.
            try { pj = KcCad.Load(ex.Doc, null); } catch { return outp; }
            if (pj == null || !pj.Items.Any(i => i.Type == "cot" || i.Type == "vach")) return outp;
            // tra tên block → cột
            var cotOf = new Dictionary<string, Mong>(StringComparer.OrdinalIgnoreCase);
            foreach (var co in pj.Items.Where(i => i.Type == "cot")) {
                // Two block names map to the same column, so either naming form is recognised.
                cotOf[Acad.BlockName(co)] = co;
                cotOf["DTOOLREF_" + Acad.SafeName(co.Name)] = co;
            }
            // Wall prefixes are sorted longest first so a block name matching two prefixes picks
            // the more specific one.
            var vachs = pj.Items.Where(i => i.Type == "vach").Select(i => Tuple.Create("DALMERIX_" + Acad.SafeName(i.Name) + "_L", i))
                .OrderByDescending(x => x.Item1.Length).ToList();
            // dv returns a positive parameter value, else the default.
            Func<Mong, string, double, double> dv = (m, key, def) => m.P != null && m.P.TryGetValue(key, out var x) && x > 0 ? x : def;
            foreach (var ins in ex.Doc.Entities.OfType<Insert>()) {
                if (ins.Block == null || ins.IsInvisible) continue;
                string nm = ins.Block.Name;
                Mong co2 = null;
                // Columns of non-rectangular shape take their polygon from ColShape, placed at the
                // insert's point, rotation and scales.
                if (cotOf.TryGetValue(nm, out co2) && !ColShape.IsRect(co2.P)) {
                    // cột có hình dạng khác chữ nhật — lấy đa giác theo hình dạng
                    outp.Add(new KcCol { E = ins, Q = ColShape.Placed(co2.P, ins.InsertPoint.X, ins.InsertPoint.Y,
                        ins.Rotation, ins.XScale, ins.YScale), Cx = ins.InsertPoint.X, Cy = ins.InsertPoint.Y,
                        What = "cột BTCT " + co2.Name + " (" + ColShape.SizeText(co2.P) + ")" });
                    continue;
                }
                double hl, ht; string what;
                // Defaults give half-sizes 110 by 150 when b and h are missing or not positive.
                if (co2 != null) { hl = dv(co2, "b", 220) / 2; ht = dv(co2, "h", 300) / 2; what = "cột BTCT " + co2.Name; }
                else {
                    var vt = vachs.FirstOrDefault(x => nm.StartsWith(x.Item1, StringComparison.OrdinalIgnoreCase));
                    // The name's tail after the prefix is parsed invariantly as the wall length,
                    // e.g. a tail of "3000" gives hl 1500; unparsable or non-positive tails skip
                    // the insert.
                    if (vt == null || !double.TryParse(nm.Substring(vt.Item1.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double L) || L <= 0) continue;
                    hl = L / 2; ht = dv(vt.Item2, "t", 200) / 2; what = "vách BTCT " + vt.Item2.Name;
                }
                // Absolute scales keep half-sizes positive for mirrored inserts.
                hl *= Math.Abs(ins.XScale); ht *= Math.Abs(ins.YScale);
                double cos = Math.Cos(ins.Rotation), sin = Math.Sin(ins.Rotation), px = ins.InsertPoint.X, py = ins.InsertPoint.Y;
                // The four corners are rotated by the insert rotation around the origin and then
                // moved to the insertion point.
                var Q = new[] { new[] { -hl, -ht }, new[] { hl, -ht }, new[] { hl, ht }, new[] { -hl, ht } }
                    .Select(p => new double[] { px + p[0] * cos - p[1] * sin, py + p[0] * sin + p[1] * cos }).ToList();
                outp.Add(new KcCol { E = ins, Q = Q, Cx = px, Cy = py, What = what });
            }
            return outp;
        }

        /// <summary>
        /// Returns true when the entity is claimed as extra data, even if nothing is added, such as
        /// a rail with fewer than 2 points.
        /// </summary>
        static bool CollectExtra(CadDocument doc, Entity e, string ly, Extra ex) {
            // Doc is set on every call, before the visibility check, because StructCols reads it
            // later.
            ex.Doc = doc;
            if (e.IsInvisible) return false;
            // Polyline mang dữ liệu Rail / Curtain / Ramp.
            if (e is LwPolyline plx) {
                var rl = KtElems.RailOf(plx);
                if (rl != null) {
                    var pts = KtElems.PathOf(plx, out bool closed);
                    if (pts.Count >= 2) ex.Rails.Add(Tuple.Create<Entity, List<double[]>, bool, KtElems.Rail>(plx, pts, closed, rl));
                    return true;
                }
                var ce = KtElems.CurtainOf(plx);
                if (ce != null) {
                    var pts = KtElems.PathOf(plx, out bool closed);
                    // For a closed curtain the first point is repeated so Cutters also sees the
                    // closing edge.
                    if (closed && pts.Count > 2) pts.Add(pts[0]);
                    if (pts.Count >= 2) ex.Curtains.Add(Tuple.Create<Entity, List<double[]>, KtElems.Curtain>(plx, pts, ce));
                    return true;
                }
                var rp = KtElems.RampOf(plx);
                if (rp != null) {
                    // Only closed ramps with at least 3 vertices are stored, but any ramp-tagged
                    // polyline is still claimed.
                    if (plx.IsClosed && plx.Vertices.Count >= 3) ex.Ramps.Add(Tuple.Create<Entity, List<XY>, KtElems.Ramp>(plx, KtElems.Pts(plx), rp));
                    return true;
                }
            }
            if (e is Hatch hF && Kx.Has(hF, "KT_FLOOR")) { ex.Floors.Add(hF); return true; }
            // Lớp hoàn thiện gắn với tường chủ qua KT_FINISH_OWNER.
            if (Kx.Has(e, "KT_FINISH_OWNER") && (e is Region || e is LwPolyline)) {
                ulong h = Kx.Handle(e, "KT_FINISH_OWNER");
                // The finish is kept only when its owner handle resolves to a wall entity;
                // otherwise it is claimed and dropped.
                if (h != 0 && doc.TryGetCadObject(h, out CadObject co) && co is Entity owner && KtModel.IsWall(owner))
                    ex.Plasters.Add(Tuple.Create(e, owner));
                return true;
            }
            if (e is MText mt && Kx.Has(mt, "KT_CEIL")) { ex.Ceils.Add(mt); return true; }
            if (e is Insert insx && KtLights.KindOf(insx) != null) { ex.Lights.Add(insx); return true; }
            return false;
        }

        static double[] Center(List<double[]> pts) {
            // Sentinel extremes mean an empty list yields centre (0, 0).
            double x1 = 1e300, y1 = 1e300, x2 = -1e300, y2 = -1e300;
            foreach (var p in pts) { if (p[0] < x1) x1 = p[0]; if (p[0] > x2) x2 = p[0]; if (p[1] < y1) y1 = p[1]; if (p[1] > y2) y2 = p[1]; }
            return new[] { (x1 + x2) / 2, (y1 + y2) / 2 };
        }

        static DMat FinishMat(Opts o, Entity f) {
            // The entity's own material wins; otherwise the first string in KT_FINISH_MAT is
            // mapped by ForFinish, with "VUA" as the fallback key.
            string m = KtMaterials.Of(f), key = m ?? KtMaterials.ForFinish(Kx.Values(f, "KT_FINISH_MAT").OfType<string>().FirstOrDefault() ?? "VUA");
            return KtMaterials.Resolve(o.Lib, key);
        }

        /// <summary>
        /// The shape forms are tried in this order: triangle list, quad prism, sloped top slab,
        /// then loops with holes; the first that applies wins.
        /// </summary>
        static void AddG3(Result r, Opts o, G3 g, Lvl L, int k, double dx, double dy, Entity src, string cat) {
            if (g == null) return;
            double z0 = L.Z0;
            // Tris holds 9 doubles per triangle, so 36 or more means at least 4 triangles; each
            // triangle gets its own three vertices.
            if (g.Tris != null && g.Tris.Count >= 36) {
                var hp = new List<double[]>(); var hf = new List<int[]>();
                for (int t = 0; t + 8 < g.Tris.Count; t += 9) {
                    var f = new int[3];
                    for (int i = 0; i < 3; i++) { f[i] = hp.Count; hp.Add(new[] { g.Tris[t + 3 * i] + dx, g.Tris[t + 3 * i + 1] + dy, z0 + g.Tris[t + 3 * i + 2] }); }
                    hf.Add(f);
                }
                var pp = new Part { Layer = g.Layer, Storey = L.Name, What = g.What, Src = src, Level = k, Rgb = g.Rgb, HullPts = hp, HullFaces = hf, Cat = cat, M = g.M };
                // If the polyhedron fails, the part is still added without B.
                if (!o.QuadOnly) try { pp.B = AcisWriter.Polyhedron(hp, hf, false); } catch { }
                r.Parts.Add(pp); return;
            }
            if (g.Q != null) {
                // Prisms under 0.5 tall are dropped.
                if (g.Zt - g.Zb < 0.5) return;
                var q = g.Q.Select(p => new[] { p[0] + dx, p[1] + dy }).ToList();
                var pp = new Part { Layer = g.Layer, Storey = L.Name, What = g.What, Src = src, Level = k, Rgb = g.Rgb,
                    Quad = q, Zb = z0 + g.Zb, Zt = z0 + g.Zt, Cat = cat, M = g.M };
                if (!o.QuadOnly) {
                    var fc = RegionOps.OrientFace(new List<List<Seg>> { Poly(q) });
                    // When orientation yields no face, the part is not added at all; in QuadOnly
                    // mode this check is skipped.
                    if (fc.Count == 0) return;
                    pp.B = AcisWriter.Extrusion(fc, z0 + g.Zb, g.Zt - g.Zb);
                }
                r.Parts.Add(pp); return;
            }
            if (g.Top != null && g.Top.Count >= 3) {
                // mặt trên nghiêng — khối dày T đo theo phương đứng
                var t = g.Top.Select(p => new[] { p[0] + dx, p[1] + dy, z0 + p[2] }).ToList();
                double s2 = 0;
                // The shoelace sum is twice the signed plan area; a negative sum means clockwise
                // order, so the loop is reversed to counter-clockwise.
                for (int i = 0; i < t.Count; i++) { var a = t[i]; var b = t[(i + 1) % t.Count]; s2 += a[0] * b[1] - b[0] * a[1]; }
                if (Math.Abs(s2) < 1e-6) return;
                if (s2 < 0) t.Reverse();
                int n = t.Count;
                // The bottom ring copies the top moved straight down by T, at indices n..2n-1.
                var all = new List<double[]>(t); all.AddRange(t.Select(q => new[] { q[0], q[1], q[2] - g.T }));
                // The bottom face lists its indices in reverse so it faces the opposite way from
                // the top; each side quad joins bottom i, j to top j, i.
                var faces = new List<int[]> { Enumerable.Range(0, n).ToArray(), Enumerable.Reverse(Enumerable.Range(n, n)).ToArray() };
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; faces.Add(new[] { n + i, n + j, j, i }); }
                var pp = new Part { Layer = g.Layer, Storey = L.Name, What = g.What, Src = src, Level = k, Rgb = g.Rgb,
                    HullPts = all, HullFaces = faces, Cat = cat, M = g.M };
                if (!o.QuadOnly) pp.B = AcisWriter.Polyhedron(all, faces, false);
                r.Parts.Add(pp);
            } else if (g.Loops != null && g.Loops.Count > 0 && g.Zt - g.Zb > 0.5) {
                var outer = new PathsD { new PathD(g.Loops[0].Select(p => new PointD(p[0] + dx, p[1] + dy))) };
                // The first loop is the outline and the rest are holes subtracted from it; each
                // resulting region becomes its own Part with a B solid regardless of QuadOnly.
                foreach (var bd in Diff(outer, new PathsD(g.Loops.Skip(1).Select(l => new PathD(l.Select(p => new PointD(p[0] + dx, p[1] + dy))))))) {
                    r.Parts.Add(new Part { B = AcisWriter.Extrusion(bd, z0 + g.Zb, g.Zt - g.Zb), Layer = g.Layer, Storey = L.Name,
                        What = g.What, Src = src, Level = k, Rgb = g.Rgb, Cat = cat, Zb = z0 + g.Zb, Zt = z0 + g.Zt, M = g.M });
                }
            }
        }
    }
}
