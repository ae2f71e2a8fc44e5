/*
 * Builds 3D solids for walls, roofs and dormers and adds them to the Result's Parts list, each
 * tagged with layer, storey, level and source entity. WallToRoof clips a wall outline against
 * every roof face and raises each piece from the wall top up to just below the sloping roof.
 * ExtrudeCut extrudes a plan face and splits it around nearby cutters, keeping only the parts
 * below and above each opening. DormerParts builds a dormer's walls, glass, cheeks and roof in its
 * local u/v frame, using Slanted for the tilted plates. Diff and Clip run Clipper2 Boolean
 * operations and pass the tree to FacesOf; BoxOf and Overlap pre-filter cutters. Solids whose
 * construction throws are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using Clipper2Lib;

namespace Dalmerix.Studio
{
    public static partial class Kt3D
    {
        /// <summary>Phần tường nằm dưới mặt mái: đùn từ cao độ đỉnh tường lên sát mặt dưới mái, theo từng mặt mái.</summary>
        static void WallToRoof(Result r, Item it, TorvoLia.RoofOut rf, double zt, double dx, double dy, int k, string storey)
        {
            // Collects the wall outline from the item's face loops, dropping paths with fewer than
            // 3 points; with no usable path there is nothing to raise.
            PathsD wb = new PathsD();
            foreach (var fl in it.Face)
            {
                PathD p = PathOf(fl);
                if (p.Count >= 3) wb.Add(p);
            }
            if (wb.Count == 0) return;
            // điểm nằm gần (trong 300) tường đầu hồi mái
            bool Gable(double x, double y)
            {
                foreach (var w in rf.Gables)
                {
                    // Clamps the projection q to [0,1], so it measures distance to the nearest
                    // point of the gable segment rather than its infinite line. 90000 is 300
                    // squared: a point 200 off the segment gives 40000 and counts as near.
                    // Segments with squared length under 1 are skipped to avoid dividing by almost
                    // zero.
                    double ax = w.A.X, ay = w.A.Y, bx = w.B.X, by = w.B.Y, ex = bx - ax, ey = by - ay, l2 = ex * ex + ey * ey;
                    if (l2 < 1) continue;
                    double q = Math.Max(0, Math.Min(1, ((x - ax) * ex + (y - ay) * ey) / l2)), gx = ax + q * ex - x, gy = ay + q * ey - y;
                    if (gx * gx + gy * gy < 90000) return true;
                }
                return false;
            }
            foreach (var f in rf.Faces)
                foreach (var part in f.Parts)
                {
                    if (part.Count < 3) continue;
                    PathsD roof = new PathsD();
                    roof.Add(new PathD(part.Select(q => new PointD(q.X, q.Y))));
                    // Keeps only positively oriented pieces with area above 2000 square units, so
                    // hole contours and slivers from the intersection are not extruded.
                    foreach (var piece in Clipper.Intersect(wb, roof, FillRule.EvenOdd).Where(p => p.Count >= 3 && Clipper.IsPositive(p) && Math.Abs(Clipper.Area(p)) > 2000))
                    {
                        // The piece's plain vertex average stands in for its position in the gable
                        // test.
                        double cx = piece.Average(q => q.x), cy = piece.Average(q => q.y);
                        if (Gable(cx, cy)) continue;                     // bỏ phần tường nằm ở đầu hồi mái
                        // Roof height under each vertex, lowered by 120 so the wall stops below
                        // the roof plane.
                        var zs = piece.Select(q => f.Pl.Z(new TorvoLia.RP(q.x, q.y)) - 120).ToList();
                        // If even the highest vertex is not above the wall top, the whole piece
                        // lies under it and adds nothing.
                        if (zs.Max() <= zt + 1) continue;                // cap tuong khuat van o duoi mai
                        int n = piece.Count;
                        var pts = new List<double[]>();
                        for (int i = 0; i < n; i++) pts.Add(new[] { piece[i].x + dx, piece[i].y + dy, zt });
                        // Top ring follows the roof but never sinks below zt + 1, so every edge
                        // keeps positive height; with zt = 3000 and a roof value of 2950 the
                        // vertex goes to 3001.
                        for (int i = 0; i < n; i++) pts.Add(new[] { piece[i].x + dx, piece[i].y + dy, Math.Max(zt + 1, zs[i]) });
                        // Faces: bottom ring 0..n-1, top ring n..2n-1, then one quad per edge
                        // joining them.
                        var faces = new List<int[]> { System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, n)), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(n, n)) };
                        for (int i = 0; i < n; i++) { int j = (i + 1) % n; faces.Add(new[] { i, j, n + j, n + i }); }
                        try { r.Parts.Add(new Part { B = AcisWriter.Polyhedron(pts, faces, true), Layer = "KT-3D-TUONG", Storey = storey, What = "tường bám mái", Src = it.E, Level = k, Cat = "TUONG" }); }
                        catch { }
                    }
                }
        }

        /// <summary>Tấm nghiêng dày <paramref name="t"/> theo đa giác đỉnh trên.</summary>
        static AcisWriter.Brep Slanted(List<double[]> top, double t)
        {
            // quay chiều tứ giác về CCW trên mặt bằng
            double a = 0;
            // Shoelace sum in plan; a negative total means the loop runs clockwise. The caller's
            // list is reversed in place.
            for (int i = 0; i < top.Count; i++) { var p = top[i]; var q = top[(i + 1) % top.Count]; a += p[0] * q[1] - q[0] * p[1]; }
            if (a < 0) top.Reverse();
            int n = top.Count;
            var v = new List<double[]>(top);
            // The lower ring is shifted straight down by t, so thickness is measured vertically,
            // not along the plane normal.
            v.AddRange(top.Select(q => new[] { q[0], q[1], q[2] - t }));
            // The lower face lists its vertices in reverse so it winds opposite to the top; side
            // quads run bottom-to-top.
            var faces = new List<int[]> { System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, n)), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.Range(n, n))) };
            for (int i = 0; i < n; i++) { int j = (i + 1) % n; faces.Add(new[] { n + i, n + j, j, i }); }
            return AcisWriter.Polyhedron(v, faces, false);
        }

        /// <summary>Tấm mái nghiêng dày <paramref name="t"/> theo mặt phẳng mái, nhiều vòng (ngoài + lỗ): mặt trên/dưới nhận mọi vòng, mỗi đoạn một mặt cạnh.</summary>
        static AcisWriter.Brep SlantedLoops(List<List<Seg>> loops, TorvoLia.RoofPlane pl, double dx, double dy, double t)
        {
            var br = new AcisWriter.Brep();
            // The first vertex of the first loop anchors both the top plane and the bottom plane t
            // lower.
            var o0 = loops[0][0];
            double z0 = pl.Z(new TorvoLia.RP(o0.X0, o0.Y0));
            // Normal (-A,-B,1) with in-plane direction (1,0,A) fits a plane whose height rises by
            // A per unit x and B per unit y; the bottom plane uses the negated pair.
            var top = br.Plane(new[] { o0.X0 + dx, o0.Y0 + dy, z0 }, new[] { -pl.A, -pl.B, 1 }, new[] { 1, 0, pl.A });
            var bot = br.Plane(new[] { o0.X0 + dx, o0.Y0 + dy, z0 - t }, new[] { pl.A, pl.B, -1 }, new[] { -1, 0, -pl.A });
            foreach (var loop in loops)
            {
                int n = loop.Count;
                if (n < 3) continue;
                // T and B hold top and bottom vertex indices per loop corner, each taking its
                // height from the roof plane, so every loop lies in it.
                var T = new int[n]; var B = new int[n];
                for (int i = 0; i < n; i++)
                {
                    double z = pl.Z(new TorvoLia.RP(loop[i].X0, loop[i].Y0));
                    T[i] = br.Pt(loop[i].X0 + dx, loop[i].Y0 + dy, z);
                    B[i] = br.Pt(loop[i].X0 + dx, loop[i].Y0 + dy, z - t);
                }
                var up = new int[n]; var dn = new int[n]; var vu = new int[n];
                // Per segment: up joins the top corners, dn the bottom corners, and vu rises from
                // B[i] to T[i].
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; up[i] = br.Line(T[i], T[j]); dn[i] = br.Line(B[i], B[j]); vu[i] = br.Line(B[i], T[i]); }
                // Edge entries are shifted by one so a minus sign can mark reverse direction; the
                // bottom loop walks the edges backwards and negated, opposite to the top.
                var topLoop = new List<int>(); for (int i = 0; i < n; i++) topLoop.Add(up[i] + 1);
                top.Loops.Add(topLoop);
                var botLoop = new List<int>(); for (int i = n - 1; i >= 0; i--) botLoop.Add(-(dn[i] + 1));
                bot.Loops.Add(botLoop);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n; double ux = loop[i].X1 - loop[i].X0, uy = loop[i].Y1 - loop[i].Y0;
                    // Each side face is a vertical plane through B[i]; normal (uy,-ux,0) points to
                    // the right of the segment direction.
                    var sf = br.Plane(br.V[B[i]], new[] { uy, -ux, 0 }, new[] { ux, uy, 0 });
                    // Side loop: along the bottom edge, up at corner j, back along the top edge,
                    // down at corner i.
                    sf.Loops.Add(new List<int> { dn[i] + 1, vu[j] + 1, -(up[i] + 1), -(vu[i] + 1) });
                }
            }
            return br;
        }

        /// <summary>Hiệu <paramref name="a"/> trừ <paramref name="b"/>. Khi <paramref name="b"/> rỗng thì lấy nguyên <paramref name="a"/>.</summary>
        static List<List<List<Seg>>> Diff(PathsD a, PathsD b)
        {
            // ClipperD(3) works at three decimal places. With an empty clip set, a union of the
            // subject alone still merges overlaps before FacesOf converts the tree.
            var cd = new ClipperD(3);
            cd.AddSubject(a);
            if (b.Count > 0) cd.AddClip(b);
            var tr = new PolyTreeD();
            cd.Execute(b.Count > 0 ? ClipType.Difference : ClipType.Union, FillRule.NonZero, tr);
            return FacesOf(tr);
        }

        static PathsD DormerCuts(List<Tuple<ACadSharp.Entities.Entity, KtDormer.G>> dms)
        {
            var cutters = new PathsD();
            // Flattens each dormer foot into an x,y array, giving one cutter path per dormer in
            // input order.
            foreach (var d in dms) cutters.Add(Clipper.MakePath(d.Item2.Foot().SelectMany(p => new[] { p.X, p.Y }).ToArray()));
            return cutters;
        }

        static void DormerParts(Result r, ACadSharp.Entities.Entity src, KtDormer.G g, double dx, double dy, string storey, int level)
        {
            // P maps dormer-local (u, v) through g.At, adds the drawing offset and takes z as
            // given.
            double half = g.P.W / 2, t = DormerWall;
            Func<double, double, double, double[]> P = (u, v, z) => { var p = g.At(u, v); return new[] { p.X + dx, p.Y + dy, z }; };
            // wallSlab takes a (u, z) profile and extrudes it along v from v0 to v1.
            Action<double[][], double, double, string, string> wallSlab = (uz, v0, v1, layer, what) =>
            {
                int n = uz.Length;
                var pts = new List<double[]>();
                foreach (var q in uz) pts.Add(P(q[0], v0, q[1]));
                foreach (var q in uz) pts.Add(P(q[0], v1, q[1]));
                var faces = new List<int[]> { Enumerable.ToArray(Enumerable.Range(0, n)), Enumerable.ToArray(Enumerable.Range(n, n)) };
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; faces.Add(new[] { i, j, n + j, n + i }); }
                try { r.Parts.Add(new Part { B = AcisWriter.Polyhedron(pts, faces, true), Layer = layer, Storey = storey, What = what, Src = src, Level = level }); }
                catch { }
            };
            // face takes a (v, z) profile and extrudes it along u from u0 to u1.
            Action<double[][], double, double> face = (vz, u0, u1) =>
            {
                int n = vz.Length;
                var pts = new List<double[]>();
                foreach (var q in vz) pts.Add(P(u0, q[0], q[1]));
                foreach (var q in vz) pts.Add(P(u1, q[0], q[1]));
                var faces = new List<int[]> { Enumerable.ToArray(Enumerable.Range(0, n)), Enumerable.ToArray(Enumerable.Range(n, n)) };
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; faces.Add(new[] { i, j, n + j, n + i }); }
                try { r.Parts.Add(new Part { B = AcisWriter.Polyhedron(pts, faces, true), Layer = "KT-3D-TUONG", Storey = storey, What = "má cửa mái", Src = src, Level = level }); }
                catch { }
            };
            // zch is half of g.Ww and serves as the u coordinate of the opening sides; the other
            // values are heights, some lowered by 120.
            double zsill = g.Z0 - 120, zch = g.Ww / 2, zhr = g.ZS, zcolT = g.ZT, zch2 = g.ZE - 120, zbrow = g.ZR - 120;
            // Front wall below the opening, full width from sill to zhr; the two columns that
            // follow leave an opening 2·zch wide between zhr and zcolT.
            wallSlab(new[] { new[] { -half, zsill }, new[] { half, zsill }, new[] { half, zhr }, new[] { -half, zhr } }, 0, t, "KT-3D-TUONG", "tường cửa mái");
            wallSlab(new[] { new[] { -half, zhr }, new[] { -zch, zhr }, new[] { -zch, zcolT }, new[] { -half, zcolT } }, 0, t, "KT-3D-TUONG", "tường cửa mái");
            wallSlab(new[] { new[] { zch, zhr }, new[] { half, zhr }, new[] { half, zcolT }, new[] { zch, zcolT } }, 0, t, "KT-3D-TUONG", "tường cửa mái");
            // Pentagonal gable with its apex at u = 0, built only when zch2 clears zcolT by more
            // than 1.
            if (zch2 > zcolT + 1) wallSlab(new[] { new[] { -half, zcolT }, new[] { half, zcolT }, new[] { half, zch2 }, new[] { 0, zbrow }, new[] { -half, zch2 } }, 0, t, "KT-3D-TUONG", "tường cửa mái");
            // Glass 20 thick, centred in the wall thickness, filling the opening.
            wallSlab(new[] { new[] { -zch, zhr }, new[] { zch, zhr }, new[] { zch, zcolT }, new[] { -zch, zcolT } }, t / 2 - 10, t / 2 + 10, "KT-3D-KINH", "kính cửa mái");
            double cs = 0, zMid = g.ZMain(cs) - 120;
            // Cheek triangle in (v, z): from the main roof height at v = 0 up to the eave height
            // at VE.
            var gL = new[] { new[] { cs, zMid }, new[] { g.VE, g.ZE - 120 }, new[] { cs, g.ZE - 120 } };
            // One cheek at each side, t thick, kept inside ±half.
            face(gL, -half, -half + t);
            face(gL, half - t, half);
            // Two roof halves run from the eave at ±half up to the ridge at u = 0, each turned
            // into a 120-thick plate by Slanted.
            var roofL = new List<double[]> { P(-half, 0, g.ZE), P(0, 0, g.ZR), P(0, g.VR, g.ZR), P(-half, g.VE, g.ZE) };
            var roofR = new List<double[]> { P(0, 0, g.ZR), P(half, 0, g.ZE), P(half, g.VE, g.ZE), P(0, g.VR, g.ZR) };
            foreach (var roof in new[] { roofL, roofR })
                try { r.Parts.Add(new Part { B = Slanted(roof, 120), Layer = "KT-3D-MAI", Storey = storey, What = "mái cửa mái", Src = src, Level = level }); }
                catch { }
            // Counts the dormer even when some of its solids were dropped.
            r.Dormers++;
        }

        /// <summary>Độ lệch chân và đỉnh tường do người dùng gán (KT_WALL3D); mặc định 0.</summary>
        public static double[] WallOffsets(ACadSharp.Entities.Entity wall)
        {
            // Only double values stored under Wall3DApp count: the first is the bottom offset, the
            // second the top offset; missing ones become 0.
            var v = Kx.Values(wall, Wall3DApp).OfType<double>().ToList();
            return new[] { v.Count > 0 ? v[0] : 0.0, v.Count > 1 ? v[1] : 0.0 };
        }

        static bool WallZ(ACadSharp.Entities.Entity wall, double qh, Lvl L, double h, out double zb, out double zt)
        {
            var off = WallOffsets(wall);
            // A positive qh under 80% of the level height counts as a slat. With Z0 = 0 and Z1 =
            // 3300, qh = 1000 (< 2640) gives zt = zb + 1000 plus the top offset, which includes
            // the bottom offset through zb; qh = 3000 falls back to Z0 + h.
            bool slat = qh > 0 && qh < 0.8 * (L.Z1 - L.Z0);
            zb = L.Z0 + off[0];
            zt = (slat ? zb + qh : L.Z0 + h) + off[1];
            return slat;
        }

        /// <summary>Hộp bao của các đa giác: xmin, ymin, xmax, ymax.</summary>
        static double[] BoxOf(PathsD ps)
        {
            // Seeds of ±1e300 make an empty input return an inverted box, which Overlap never
            // matches.
            double[] bb = { 1e300, 1e300, -1e300, -1e300 };
            foreach (var p in ps)
                foreach (var q in p) { bb[0] = Math.Min(bb[0], q.x); bb[1] = Math.Min(bb[1], q.y); bb[2] = Math.Max(bb[2], q.x); bb[3] = Math.Max(bb[3], q.y); }
            return bb;
        }

        /// <summary>Hai hộp bao chạm hoặc chồng lên nhau.</summary>
        static bool Overlap(double[] a, double[] b) => a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3];

        /// <summary>Phép cắt <paramref name="ct"/> giữa <paramref name="a"/> và <paramref name="b"/>, trả về các mảnh.</summary>
        static List<List<List<Seg>>> Clip(PathsD a, PathsD b, ClipType ct)
        {
            // Uses EvenOdd, unlike Diff's NonZero, so overlapping subject paths cancel instead of
            // merging.
            var cd = new ClipperD(3);
            cd.AddSubject(a);
            cd.AddClip(b);
            var tr = new PolyTreeD();
            cd.Execute(ct, FillRule.EvenOdd, tr);
            return FacesOf(tr);
        }

        /// <summary>Đùn mặt bằng từ <paramref name="zb"/> đến <paramref name="zt"/>, khoét các lỗ chạm tới: phần ngoài lỗ giữ nguyên, trong lỗ chỉ giữ phần dưới và trên lỗ.</summary>
        static void ExtrudeCut(Result r, List<List<Seg>> face, Lvl L, int k, double zb, double zt, List<Cutter> cuts, string layer, string what, ACadSharp.Entities.Entity src, string cat, DMat mat = null)
        {
            var poly = new PathsD(face.Select(PathOf));
            double[] bb = BoxOf(poly);
            // Cutters count when their box touches the face box; a null list means none.
            var near = cuts == null ? new List<Cutter>() : cuts.Where(c => Overlap(c.Bb, bb)).ToList();   // đoạn thường: không cắt lỗ
            if (near.Count == 0)
            {
                r.Parts.Add(new Part { B = AcisWriter.Extrusion(face, zb, zt - zb), Layer = layer, Storey = L.Name, What = what, Src = src, Level = k, Cat = cat, M = mat }); return;
            }
            // All nearby cutters are merged first so the full-height body excludes every opening
            // at once.
            var holes = Clipper.Union(new PathsD(near.SelectMany(c => c.P)), FillRule.NonZero);
            foreach (var mn in Clip(poly, holes, ClipType.Difference))          // mảnh thân: giữ nguyên
                r.Parts.Add(new Part { B = AcisWriter.Extrusion(mn, zb, zt - zb), Layer = layer, Storey = L.Name, What = what, Src = src, Level = k, Cat = cat, M = mat });
            var seen = new PathsD();
            foreach (var c in near)                                             // từng lỗ: phần còn lại = lỗ − các cái trước đó
            {
                // Subtracting areas seen earlier keeps overlapping cutters from building the same
                // region twice.
                var rest = seen.Count > 0 ? Clipper.Difference(Clipper.Intersect(poly, c.P, FillRule.EvenOdd), Clipper.Union(seen, FillRule.NonZero), FillRule.NonZero) : Clipper.Intersect(poly, c.P, FillRule.EvenOdd);
                seen.AddRange(c.P);
                if (rest.Count == 0) continue;
                // Cutter heights are relative to L.Z0. With zb = 0, zt = 3000, L.Z0 = 0, Zb = 900
                // and Zt = 2100, solids fill 0–900 and 2100–3000.
                double top = Math.Min(zt, L.Z0 + c.Zb), bottom = Math.Max(zb, L.Z0 + c.Zt);
                foreach (var mn in Diff(rest, new PathsD()))
                {
                    // Parts 1 unit tall or less are skipped, so an opening reaching the face
                    // bottom or top leaves nothing there.
                    if (top - zb > 1) r.Parts.Add(new Part { B = AcisWriter.Extrusion(mn, zb, top - zb), Layer = layer, Storey = L.Name, What = what + " (dưới lỗ)", Src = src, Level = k, Cat = cat, M = mat });
                    if (zt - bottom > 1) r.Parts.Add(new Part { B = AcisWriter.Extrusion(mn, bottom, zt - bottom), Layer = layer, Storey = L.Name, What = what + " (trên lỗ)", Src = src, Level = k, Cat = cat, M = mat });
                }
            }
        }

        /// <summary>Tham số t (tăng dần) các giao điểm của đường thẳng p + t·u với cạnh các vòng.</summary>
        static List<double> LineHits(PathsD loops, double px, double py, double ux, double uy)
        {
            var ts = new List<double>();
            foreach (var p in loops)
                for (int i = 0; i < p.Count; i++)
                {
                    var ts0 = p[i]; var te = p[(i + 1) % p.Count];
                    // det is the cross product of the line direction and the edge; parallel edges
                    // give no single hit.
                    double ex = te.x - ts0.x, ey = te.y - ts0.y, det = ux * ey - uy * ex;
                    if (Math.Abs(det) < 1e-12) continue;
                    double rx = ts0.x - px, ry = ts0.y - py, t = (rx * ey - ry * ex) / det, u = (rx * uy - ry * ux) / det;
                    // u in [0,1) takes a shared corner only from the edge starting there; t is
                    // unbounded, so hits behind p count too.
                    if (u >= 0 && u < 1) ts.Add(t);
                }
            ts.Sort();
            return ts;
        }

        static bool InLoops(PathsD loops, double x, double y)
        {
            bool inside = false;
            // Even-odd ray cast towards +x across all loops, so a point inside a hole toggles back
            // to outside.
            foreach (var p in loops)
                for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                    if ((p[i].y > y) != (p[j].y > y) && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x) inside = !inside;
            return inside;
        }
    }
}
