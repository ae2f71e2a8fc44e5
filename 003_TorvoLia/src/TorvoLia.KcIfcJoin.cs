/*
 * Trims building element bodies where they meet one another. Members that rise into shop slabs are
 * cut down to the slab underside, and beam ends buried in supports are cut back. Resolve first
 * places every body in world coordinates using its element's plan rotation, offset and storey
 * elevation. It stores a world bounding box and, for faceted bodies, outward face planes, then
 * registers the body in a plan grid. Point queries through At go through the grid, then the box,
 * then an exact containment test in the owner's local frame. The slab pass runs before the
 * beam-end pass, both edit bodies in place, and Resolve returns how many bodies were trimmed or
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static class KcIfcJoin
    {
        /// <summary>
        /// One registered body: El indexes els, Box is its world box ordered min x, y, z then max
        /// x, y, z, and Pl holds outward planes, or null for an extruded outline.
        /// </summary>
        class S { public int El; public KcSolid B; public double[] Box; public List<double[]> Pl; }

        public static int Resolve(List<KcSt> sts, List<KcElem> els)
        {
            // Rotates local x,y about the element origin by Rot, then shifts by X,Y; for example
            // Rot = π/2 maps local (100,0,z) to (X, Y+100), with world z = storey Elev + element Z
            // + local z.
            Func<KcElem, double[], double[]> toW = (e, p) =>
            {
                var c = Math.Cos(e.Rot); var s = Math.Sin(e.Rot);
                return new[] { e.X + c * p[0] - s * p[1],
                               e.Y + s * p[0] + c * p[1], sts[e.St].Elev + e.Z + p[2] };
            };
            var ss = new List<S>();
            // Uniform grid in plan: a point query scans only the bodies
            // registered in its own cell.
            const double CELL = 2000;
            var grid = new Dictionary<long, List<int>>();
            // Exact inverse of toW, since containment is tested in the body's own local frame.
            Func<KcElem, double[], double[]> toL = (e, w) =>
            {
                var c = Math.Cos(e.Rot); var s = Math.Sin(e.Rot);
                var dx = w[0] - e.X; var dy = w[1] - e.Y;
                return new[] { c * dx + s * dy, -s * dx + c * dy, w[2] - sts[e.St].Elev - e.Z };
            };
            bool isShopSlab(KcElem e) =>
                e.Ifc == "IfcSlab" && e.Key != null && e.Key.StartsWith("shop:");
            // Registers one body of element i; a body with neither faces nor an outline of at
            // least three points gives no points and is not registered.
            void rink(int i, KcSolid b)
            {
                var e = els[i];
                var pts = new List<double[]>();
                List<double[]> faces = null;
                if (b.Faces != null)
                {
                    foreach (var f in b.Faces) pts.AddRange(f);
                    // Plane half-spaces from the boundary faces, so a point
                    // is tested against the solid itself.
                    faces = Planes(b.Faces);
                }
                else if (b.Poly != null && b.Poly.Count >= 3)
                    foreach (var q in b.Poly) { pts.Add(new[] { q[0], q[1], b.Z0 }); pts.Add(new[] { q[0], q[1], b.Z0 + b.Depth }); }
                if (pts.Count == 0) return;
                // Sentinels so the first point sets every min and max.
                var n = new[] { 1e18, 1e18, 1e18, -1e18, -1e18, -1e18 };
                foreach (var p in pts)
                {
                    var w = toW(e, p);
                    for (int k = 0; k < 3; k++) { n[k] = Math.Min(n[k], w[k]); n[k + 3] = Math.Max(n[k + 3], w[k]); }
                }
                int idx = ss.Count;
                ss.Add(new S { El = i, B = b, Box = n, Pl = faces });
                // Adds the body to every cell its box overlaps in plan; with CELL 2000, x from
                // 1500 to 4100 covers cells 0, 1 and 2.
                for (long X = (long)Math.Floor(n[0] / CELL); X <= (long)Math.Floor(n[3] / CELL); X++)
                    for (long Y = (long)Math.Floor(n[1] / CELL); Y <= (long)Math.Floor(n[4] / CELL); Y++)
                    {
                        // Packs both cell indices into one key by offsetting each by 100000; cell
                        // (2,−3) gives 100002·1000000 + 99997.
                        var k = (X + 100000) * 1000000 + Y + 100000;
                        if (!grid.TryGetValue(k, out var L)) grid[k] = L = new List<int>();
                        L.Add(idx);
                    }
            }
            for (int i = 0; i < els.Count; i++)
                foreach (var b in els[i].Body) rink(i, b);
            // Returns every registered body that passes ok and truly contains world point w.
            List<S> At(double[] w, Func<S, bool> ok)
            {
                var a = new List<S>();
                // One cell is enough because each body is listed in every cell its box touches; a
                // point whose cell holds nothing returns an empty list.
                if (!grid.TryGetValue((((long)Math.Floor(w[0] / CELL)) + 100000) * 1000000L
                    + (long)Math.Floor(w[1] / CELL) + 100000, out var L)) return a;
                foreach (var q in L)
                {
                    var s = ss[q]; var bx = s.Box;
                    // The 0.5 margin matches the tolerance used inside In, so the box never
                    // rejects a point In would accept.
                    if (w[0] < bx[0] - 0.5 || w[0] > bx[3] + 0.5 || w[1] < bx[1] - 0.5
                     || w[1] > bx[4] + 0.5 || w[2] < bx[2] - 0.5 || w[2] > bx[5] + 0.5) continue;
                    if (!ok(s)) continue;
                    if (In(s, toL(els[s.El], w))) a.Add(s);
                }
                return a;
            }
            Func<KcElem, bool> isBeam = e =>
                (e.Ifc == "IfcBeam" && e.Type != null && e.Type.StartsWith("Dầm"))
                || e.Predef == "FOOTING_BEAM";
            // Footings other than footing beams count as hard supports, alongside columns and
            // walls.
            Func<KcElem, bool> isHard = e =>
                e.Ifc == "IfcColumn" || e.Ifc == "IfcWall"
                || (e.Ifc == "IfcFooting" && e.Predef != "FOOTING_BEAM");
            int changed = 0;
            // ---- Slab support -------------------------------------------------
            // A beam, column or footing that runs up into a shop slab is cut
            // to the lowest slab soffit found over its whole plan, provided
            // every sample point of the plan lies under a shop slab.
            foreach (var s in ss)
            {
                var e = els[s.El];
                // Only extruded outlines are trimmed, because only their Depth can be cut.
                if (s.B.Poly == null || s.B.Faces != null) continue;
                if (!isBeam(e) && e.Ifc != "IfcColumn" && e.Ifc != "IfcFooting") continue;
                double cx = s.B.Poly.Average(q => q[0]), cy = s.B.Poly.Average(q => q[1]);
                double top = s.B.Z0 + s.B.Depth;
                // Insetting by 10 keeps samples off the outline edges, where a slab edge could
                // miss them.
                double ox0 = s.B.Poly.Min(q => q[0]) + 10, ox1 = s.B.Poly.Max(q => q[0]) - 10;
                double oy0 = s.B.Poly.Min(q => q[1]) + 10, oy1 = s.B.Poly.Max(q => q[1]) - 10;
                var sample = new List<double[]>();
                {
                    // Sample spacing is at most 250; a 600 wide outline gives 580/250 → N = 3, so
                    // 4 rows at about 193 apart.
                    int N = Math.Max(1, (int)Math.Ceiling((ox1 - ox0) / 250.0));
                    int M = Math.Max(1, (int)Math.Ceiling((oy1 - oy0) / 250.0));
                    for (int a = 0; a <= N; a++) for (int b = 0; b <= M; b++)
                    {
                        var q = new[] { ox0 + a * (ox1 - ox0) / N, oy0 + b * (oy1 - oy0) / M };
                        if (InPoly(s.B.Poly, q)) sample.Add(q);
                    }
                    // A shape with no grid point inside falls back to its vertex average.
                    if (sample.Count == 0) sample.Add(new[] { cx, cy });
                }
                double need = double.MinValue; bool complete = true;
                foreach (var q in sample)
                {
                    // Probes 1 below the top, so a slab whose soffit sits at the top is still
                    // found.
                    var h = At(toW(e, new[] { q[0], q[1], top - 1 }), o => isShopSlab(els[o.El]));
                    if (h.Count == 0) { complete = false; break; }
                    // Per sample the lowest shop slab bottom counts, and the highest of those
                    // across samples wins; samples under bottoms 3000 and 3200 give need = 3200.
                    need = Math.Max(need, h.Min(o => sts[els[o.El].St].Elev + els[o.El].Z + o.B.Z0));
                }
                if (!complete) continue;
                // Converts the world soffit back into this element's local height.
                double z = need - sts[e.St].Elev - e.Z;
                // Only shortens, and only when at least 1 remains below and at least 1 is cut off.
                if (z <= s.B.Z0 + 1 || z >= top - 1) continue;
                s.B.Depth = z - s.B.Z0; changed++;
            }
            // ---- Beam ends ----------------------------------------------------
            // Each end of a rectangular beam is walked inward in 5 mm steps
            // while it is held by a column, wall, footing or deeper beam; the
            // beam is cut to what is not held, or removed if nothing remains.
            for (int i = 0; i < els.Count; i++)
            {
                var e = els[i];
                if (!isBeam(e)) continue;
                // Iterates a copy so a body can be removed from e.Body inside the loop.
                foreach (var b in e.Body.ToList())
                {
                    if (b.Poly == null || b.Poly.Count != 4 || b.Holes.Count > 0) continue;
                    // Rounding to 3 decimals lets an axis-aligned rectangle show exactly two x and
                    // two y values.
                    var xs = b.Poly.Select(q => Math.Round(q[0], 3)).Distinct().ToList();
                    var ys = b.Poly.Select(q => Math.Round(q[1], 3)).Distinct().ToList();
                    if (xs.Count != 2 || ys.Count != 2) continue;
                    double xmin = xs.Min(), xmax = xs.Max();
                    double py0 = ys.Min(), py1 = ys.Max();
                    // wd is the beam width, used below as the end margin of a crossing beam.
                    double zm = b.Z0 + b.Depth / 2, wd = py1 - py0;
                    if (xmax - xmin < 10) continue;
                    // A world point is held when another element's body contains it and is a hard
                    // support, a beam deeper by more than 1, or an equal beam under the rules
                    // below.
                    Func<double[], bool> held1 = w => At(w, q => q.El != i).Any(
                        q => { var p = els[q.El]; if (isHard(p)) return true;
                               if (!isBeam(p) || q.B.Poly == null) return false;
                               if (q.B.Depth > b.Depth + 1) return true;       // deeper beam
                               if (q.B.Depth < b.Depth - 1) return false;      // shallower beam
                               var l = toL(p, w); var hx0 = q.B.Poly.Min(v => v[0]); var hx1 = q.B.Poly.Max(v => v[0]);
                               // The point lies more than one width plus 1 inside the other beam's
                               // length, so it is not at that beam's end.
                               if (l[0] >= hx0 + wd + 1 && l[0] <= hx1 - wd - 1) return true; // clear of its ends
                               // Between two equal beams meeting end to end, only the later one in
                               // the list is cut back.
                               return q.El < i; });        // an equal one earlier in the list
                    // Probe the centre and the four corners of the section.
                    Func<double, bool> clear = x => new[] { new[] { (py0 + py1) / 2, zm },
                        new[] { py0 + 10, b.Z0 + 10 }, new[] { py1 - 10, b.Z0 + 10 },
                        new[] { py0 + 10, b.Z0 + b.Depth - 10 }, new[] { py1 - 10, b.Z0 + b.Depth - 10 } }
                        .All(yz => held1(toW(e, new[] { x, yz[0], yz[1] })));
                    double lo = xmin, hi = xmax;
                    // Steps inward testing each 5 strip at its middle; with a column from 0 to
                    // 300, strips up to 297.5 are held, so lo becomes 300. Each walk stops at half
                    // length.
                    for (double x = xmin; x < xmin + (xmax - xmin) / 2; x += 5)
                        if (!clear(x + 2.5)) break; else lo = x + 5;
                    for (double x = xmax; x > xmax - (xmax - xmin) / 2; x -= 5)
                        if (!clear(x - 2.5)) break; else hi = x - 5;
                    // Neither end moved, so the body is left untouched.
                    if (lo <= xmin + 1 && hi >= xmax - 1) continue;     // both ends kept
                    // Less than one step remains, so the whole body is dropped.
                    if (hi - lo < 5) { e.Body.Remove(b); changed++; continue; }
                    // Moves vertices at the old xmin to lo and all others to hi, keeping the
                    // rectangle.
                    foreach (var q in b.Poly) q[0] = Math.Abs(q[0] - xmin) < 0.001 ? lo : hi;
                    changed++;
                }
            }
            // Count of bodies trimmed by either pass plus bodies removed.
            return changed;
        }
        // A body with planes holds a point lying behind every plane; otherwise
        // the point must lie within the extrusion height, inside the outline
        // and outside every hole.
        static bool In(S s, double[] p)
        {
            // The plane test matches the solid exactly only where the body is convex; 0.5
            // tolerance on each plane.
            if (s.Pl != null)
                return s.Pl.All(f => f[0] * p[0] + f[1] * p[1] + f[2] * p[2] - f[3] <= 0.5);
            var b = s.B;
            // Same 0.5 tolerance on the extrusion height as on the box and the planes.
            if (p[2] < b.Z0 - 0.5 || p[2] > b.Z0 + b.Depth + 0.5) return false;
            if (!InPoly(b.Poly, p)) return false;
            return !b.Holes.Any(h => InPoly(h, p));
        }
        /// <summary>
        /// Even-odd ray cast along +x using only x and y; each edge the ray crosses toggles inside.
        /// </summary>
        static bool InPoly(List<double[]> poly, double[] p)
        {
            bool inside = false;
            for (int k = 0, j = poly.Count - 1; k < poly.Count; j = k++)
                if (((poly[k][1] > p[1]) != (poly[j][1] > p[1]))
                    && p[0] < (poly[j][0] - poly[k][0]) * (p[1] - poly[k][1]) / (poly[j][1] - poly[k][1]) + poly[k][0])
                    inside = !inside;
            return inside;
        }

        // ---- Half-space hull --------------------------------------------------
        // Per-face plane coefficients [nx,ny,nz,d], oriented OUTWARD — the
        // interior reads n·p − d ≤ 0.
        static List<double[]> Planes(List<List<double[]>> faces)
        {
            var o = new List<double[]>();
            // The centre is the average of all face vertices, so shared vertices weigh more than
            // once.
            var pts = faces.SelectMany(f => f).ToList();
            double cx = pts.Average(q => q[0]), cy = pts.Average(q => q[1]),
                   cz = pts.Average(q => q[2]);
            foreach (var f in faces)
            {
                double nx = 0, ny = 0, nz = 0;
                // Newell's method sums edge terms into a normal, which stays valid for slightly
                // non-planar faces.
                for (int k = 0; k < f.Count; k++)
                {
                    var a = f[k]; var b = f[(k + 1) % f.Count];
                    nx += (a[1] - b[1]) * (a[2] + b[2]);
                    ny += (a[2] - b[2]) * (a[0] + b[0]);
                    nz += (a[0] - b[0]) * (a[1] + b[1]);
                }
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Degenerate faces with no area give no plane and are skipped.
                if (len < 1e-9) continue;
                nx /= len; ny /= len; nz /= len;
                // d places the plane through the face's first vertex.
                double d = nx * f[0][0] + ny * f[0][1] + nz * f[0][2];
                // A centre on the positive side means the normal points inward, so the whole plane
                // is flipped to keep interior ≤ 0.
                if (nx * cx + ny * cy + nz * cz - d > 0) { nx = -nx; ny = -ny; nz = -nz; d = -d; }
                o.Add(new[] { nx, ny, nz, d });
            }
            return o;
        }
    }
}
