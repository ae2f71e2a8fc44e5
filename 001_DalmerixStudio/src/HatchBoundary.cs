using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Boundary detection for picking a hatch region by a point (AutoCAD "Hatch > Pick Points" style).
    /// Every entity curve is chopped at all mutual intersections and endpoint touches into elementary
    /// edges; the edges form a planar subdivision that is traced by angular order at each vertex.
    /// The region is the smallest positive-area face containing the seed; negative-area faces nested
    /// inside it that don't share its vertices become holes. Every segment comes from a real curve.
    /// </summary>
    public static class HatchBoundary
    {
        /// <summary>When set, <see cref="Find"/> appends per-stage timings here.</summary>
        public static System.Text.StringBuilder Prof;
        /// <summary>When set together with <see cref="Prof"/>, each stage is also logged with a clock time to this file.</summary>
        public static string ProfFile;

        struct M2
        {
            public double A, B, C, D, E, F;
            public XY P(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);

            /// <summary>Composition: the result applies <c>this</c> first and then <c>o</c>.</summary>
            public M2 Then(M2 o) => new()
            {
                A = o.A * A + o.C * B, B = o.B * A + o.D * B,
                C = o.A * C + o.C * D, D = o.B * C + o.D * D,
                E = o.A * E + o.C * F + o.E,
                F = o.B * E + o.D * F + o.F
            };

            public static readonly M2 I = new() { A = 1, D = 1 };
            public double Det => A * D - B * C;

            /// <summary>True when the 2×2 part preserves angles (rotation/translation, possibly mirrored or
            /// uniform-scaled): an arc stays an arc. False for a non-uniform scale, where the image of an
            /// arc is an ellipse and the arc has to be flattened like an ellipse is.</summary>
            public bool Similar => Math.Abs(A * A + B * B - (C * C + D * D)) < 1e-9 * (A * A + B * B + C * C + D * D)
                && Math.Abs(A * C + B * D) < 1e-9 * (A * A + B * B + C * C + D * D);
        }

        static Seg Map(Seg s, M2 m, List<Seg> o)
        {
            if (!s.IsArc) { var p = m.P(s.X0, s.Y0); var q = m.P(s.X1, s.Y1); return Seg.Line(p.X, p.Y, q.X, q.Y); }
            if (m.Similar)
            {
                var c = m.P(s.Cx, s.Cy);
                double sc = Math.Sqrt(Math.Abs(m.Det));
                // For a similarity, (A, B) is the image of the x unit vector, so its angle is the
                // rotation added to every arc angle.
                double ang = Math.Atan2(m.B, m.A);
                // A negative determinant mirrors the plane. Angles are measured from the mirrored
                // axis and the sweep direction flips, so the arc still runs from the mapped start
                // to the mapped end.
                return m.Det >= 0 ? Seg.Arc(c.X, c.Y, s.R * sc, s.A0 + ang, s.Sw)
                                  : Seg.Arc(c.X, c.Y, s.R * sc, ang - s.A0, -s.Sw);
            }
            // Map is only called by AddSegs, which first flattens arcs under non-similar
            // transforms.
            return default; // unreachable: callers flatten non-similar pieces before mapping
        }

        static void AddSegs(List<Seg> src, M2 m, List<Seg> o)
        {
            foreach (var s in src)
                if (s.IsArc && !m.Similar)
                {
                    // A non-uniform scale maps an arc onto an ellipse: flatten it at π/32 steps
                    // (at least 8 chords), then map each chord.
                    int n = Math.Max(8, (int)(Math.Abs(s.Sw) / (Math.PI / 32)));
                    for (int k = 0; k < n; k++)
                    {
                        var p = m.P(s.At(1.0 * k / n).X, s.At(1.0 * k / n).Y);
                        var q = m.P(s.At(1.0 * (k + 1) / n).X, s.At(1.0 * (k + 1) / n).Y);
                        o.Add(Seg.Line(p.X, p.Y, q.X, q.Y));
                    }
                }
                else
                    o.Add(Map(s, m, o));
        }

        static bool LayerOn(Layer l) => l == null || (l.IsOn && ((int)l.Flags & 1) == 0);

        /// <summary>Gathers visible edge segments; INSERTs are expanded (nested blocks, instance scale,
        /// rotation, arrays). An entity inside a block that has no layer or is on layer "0" takes the
        /// INSERT's layer.</summary>
        public static void Collect(Entity e, List<Seg> o) => Collect(e, M2.I, o, 0, null);

        static void Collect(Entity e, M2 m, List<Seg> o, int depth, Layer inh)
        {
            if (e == null || e.IsInvisible || depth > 16) return;
            // Inside a block, entities on layer "0" or on no layer take the INSERT's layer. This
            // also means their visibility follows that layer.
            var layer = depth > 0 && (e.Layer == null || e.Layer.Name == "0") ? inh : e.Layer;
            if (!LayerOn(layer)) return;

            // Curves the shared extractor knows.
            if (Curves.Of(e, out _) is { } flat) { AddSegs(flat, m, o); return; }

            switch (e)
            {
                case Polyline2D pl:
                {
                    // Only polylines whose normal is +Z are used. Their OCS equals the WCS, so
                    // vertex X/Y can be read directly.
                    if (!(pl.Normal.Z > 0 && Math.Abs(pl.Normal.X) < 1e-12 && Math.Abs(pl.Normal.Y) < 1e-12)) return;
                    var vs = pl.Vertices.ToList();
                    int n = vs.Count;
                    var segs = new List<Seg>();
                    for (int q = 0; q < (pl.IsClosed ? n : n - 1); q++)
                    {
                        var va = vs[q]; var vb = vs[(q + 1) % n];
                        segs.Add(Seg.Bulge(va.Location.X, va.Location.Y, vb.Location.X, vb.Location.Y, va.Bulge));
                    }
                    AddSegs(segs, m, o);
                    return;
                }
                case Ellipse el:
                {
                    var pts = el.PolygonalVertexes(96).ToList();
                    var segs = new List<Seg>();
                    for (int k = 0; k + 1 < pts.Count; k++)
                        segs.Add(Seg.Line(pts[k].X, pts[k].Y, pts[k + 1].X, pts[k + 1].Y));
                    if (el.IsFullEllipse && pts.Count > 2)
                        segs.Add(Seg.Line(pts[pts.Count - 1].X, pts[pts.Count - 1].Y, pts[0].X, pts[0].Y));
                    AddSegs(segs, m, o);
                    return;
                }
                case Spline sp:
                {
                    var pts = (sp.FitPoints != null && sp.FitPoints.Count > 1 ? sp.FitPoints : sp.ControlPoints).ToList();
                    var segs = new List<Seg>();
                    for (int k = 0; k + 1 < pts.Count; k++)
                        segs.Add(Seg.Line(pts[k].X, pts[k].Y, pts[k + 1].X, pts[k + 1].Y));
                    if (sp.IsClosed && pts.Count > 2)
                        segs.Add(Seg.Line(pts[pts.Count - 1].X, pts[pts.Count - 1].Y, pts[0].X, pts[0].Y));
                    AddSegs(segs, m, o);
                    return;
                }
                case Region:
                {
                    // Regions carry their own boundary edges.
                    var segs = DraftOps.EdgeSegs(e);
                    if (segs != null) AddSegs(segs, m, o);
                    return;
                }
                case Solid so:
                {
                    if (!(so.Normal.Z > 0)) return;
                    // Corners 3 and 4 of a SOLID are stored swapped compared with the drawing
                    // order, so the outline runs 1-2-4-3.
                    var cs = new[] { so.FirstCorner, so.SecondCorner, so.FourthCorner, so.ThirdCorner };
                    var segs = new List<Seg>();
                    for (int k = 0; k < 4; k++)
                    {
                        XYZ p = cs[k], q = cs[(k + 1) % 4];
                        if (Math.Abs(p.X - q.X) + Math.Abs(p.Y - q.Y) > 1e-12) segs.Add(Seg.Line(p.X, p.Y, q.X, q.Y));
                    }
                    AddSegs(segs, m, o);
                    return;
                }
                case Insert ins when ins.Block != null && ins.Normal.Z > 0 && Math.Abs(ins.Normal.X) < 1e-12 && Math.Abs(ins.Normal.Y) < 1e-12:
                {
                    var basePt = ins.Block.BlockEntity?.BasePoint ?? XYZ.Zero;
                    double cr = Math.Cos(ins.Rotation), sr = Math.Sin(ins.Rotation);
                    int nr = Math.Max(1, (int)ins.RowCount), nc = Math.Max(1, (int)ins.ColumnCount);
                    for (int r0 = 0; r0 < nr; r0++)
                        for (int c0 = 0; c0 < nc; c0++)
                        {
                            // The block's base point is moved to the origin and scaled. Each array
                            // copy is then offset in block-local units before the rotation and the
                            // insertion point are applied.
                            var toOrigin = new M2 { A = ins.XScale, D = ins.YScale, E = -basePt.X * ins.XScale + c0 * ins.ColumnSpacing, F = -basePt.Y * ins.YScale + r0 * ins.RowSpacing };
                            var here = new M2 { A = cr, B = sr, C = -sr, D = cr, E = ins.InsertPoint.X, F = ins.InsertPoint.Y };
                            // Applies the block-local transform, then the insertion, then the
                            // parent's transform, so nested inserts compose outward.
                            var mm = toOrigin.Then(here).Then(m);
                            foreach (var inner in ins.Block.Entities) Collect(inner, mm, o, depth + 1, layer);
                        }
                    return;
                }
            }
        }

        /// <summary>Bounding box of a segment — arcs take their endpoints plus each of the four axis
        /// extremes the arc spans; a full circle takes its whole square.</summary>
        static double BoxPad(Seg s, out double x0, out double y0, out double x1, out double y1)
        {
            if (!s.IsArc)
            {
                x0 = Math.Min(s.X0, s.X1); x1 = Math.Max(s.X0, s.X1);
                y0 = Math.Min(s.Y0, s.Y1); y1 = Math.Max(s.Y0, s.Y1);
            }
            else
            {
                double mx = Math.Min(s.X0, s.X1), Mx = Math.Max(s.X0, s.X1);
                double my = Math.Min(s.Y0, s.Y1), My = Math.Max(s.Y0, s.Y1);
                // A full circle spans all four extremes, so its box is the square around the
                // centre.
                if (Math.Abs(s.Sw) >= 2 * Math.PI - 1e-12) { x0 = s.Cx - s.R; x1 = s.Cx + s.R; y0 = s.Cy - s.R; y1 = s.Cy + s.R; return 0; }
                for (int k = 0; k < 4; k++)
                    if (s.ArcParam(k * Math.PI / 2) <= 1)
                    {
                        double ex = s.Cx + s.R * (k == 0 ? 1 : k == 2 ? -1 : 0), ey = s.Cy + s.R * (k == 1 ? 1 : k == 3 ? -1 : 0);
                        mx = Math.Min(mx, ex); Mx = Math.Max(Mx, ex); my = Math.Min(my, ey); My = Math.Max(My, ey);
                    }
                x0 = mx; x1 = Mx; y0 = my; y1 = My;
            }
            return 0;
        }

        /// <summary>Drops segments whose bounding box is disjoint from the query box (padded by tol), so
        /// the partition only has to work on the curves near the seed.</summary>
        public static void Clip(List<Seg> segs, double x0, double y0, double x1, double y1, double tol)
            => segs.RemoveAll(sg =>
            {
                BoxPad(sg, out var a, out var b, out var c, out var d);
                return c < x0 - tol || a > x1 + tol || d < y0 - tol || b > y1 + tol;
            });

        /// <summary>Directed half-edge of the planar subdivision. <see cref="Ang"/> is the tangent's
        /// polar angle at the From vertex, <see cref="Curv"/> the signed arc curvature; together they
        /// order the edges leaving a vertex.</summary>
        sealed class HE { public int From, To; public Seg S; public double Ang, Curv; public HE Twin; public HE Next; public bool Seen, Dead; }

        /// <summary>Carves a traced cycle into simple loops. Only bounding edges (those whose twin is not
        /// part of the same cycle) are kept; they are followed in walk order and each closed run is split
        /// further at repeated start points.</summary>
        static List<List<Seg>> SimpleLoops(List<HE> cyc)
        {
            var inCyc = new HashSet<HE>(cyc);
            var bEdges = cyc.Where(e => !inCyc.Contains(e.Twin)).ToList();     // bounding edges, walk order
            var bIdx = new Dictionary<HE, int>();
            // Walk order index, used below to pick the next bounding edge at a vertex where
            // several leave.
            for (int i = 0; i < bEdges.Count; i++) bIdx[bEdges[i]] = i;
            var bFrom = bEdges.GroupBy(e => e.From).ToDictionary(g => g.Key, g => g.ToList());

            // Follow bounding edges; at a vertex take the unused one that comes soonest after the current edge in walk order.
            var used = new HashSet<HE>(); var loops = new List<List<Seg>>();
            foreach (var start in bEdges)
            {
                if (used.Contains(start)) continue;
                var es = new List<HE>();
                var e = start;
                while (e != null && used.Add(e))
                {
                    es.Add(e);
                    if (e.To == start.From) break;
                    HE best = null; int bestOff = int.MaxValue;
                    if (bFrom.TryGetValue(e.To, out var cand))
                        foreach (var c in cand) if (!used.Contains(c))
                        {
                            // Offset is measured forward from the current edge modulo the count.
                            // The candidate with the smallest offset is the one the original walk
                            // used next, so the loop follows the traced face.
                            int off = (bIdx[c] - bIdx[e] + bEdges.Count) % bEdges.Count;   // > 0
                            if (off < bestOff) { bestOff = off; best = c; }
                        }
                    e = best;
                }
                // A run that does not return to its own start (a dead end after twin-interior
                // edges were dropped) is discarded.
                if (es.Count < 2 || es[es.Count - 1].To != es[0].From) continue;
                foreach (var p in SplitPinched(es.Select(x => x.S).ToList()))
                    if (p.Count >= 2 && Math.Abs(Area(p)) > 1e-12) loops.Add(p);
            }
            return loops;
        }

        /// <summary>Splits a closed walk wherever a segment starts at the same point as an earlier one, so
        /// each piece is a simple loop.</summary>
        static List<List<Seg>> SplitPinched(List<Seg> loop)
        {
            var pieces = new List<List<Seg>>();
            var cur = new List<Seg>();
            foreach (var s in loop)
            {
                // Exact coordinate equality is enough here because pieces sharing a vertex were
                // cut from that same snapped geometry. Each earlier start point repeated means the
                // walk passed a pinch point, so the part since then is a closed loop on its own.
                int j = cur.FindIndex(q => q.X0 == s.X0 && q.Y0 == s.Y0);
                if (j >= 0) { pieces.Add(cur.GetRange(j, cur.Count - j)); cur.RemoveRange(j, cur.Count - j); }
                cur.Add(s);
            }
            if (cur.Count > 0) pieces.Add(cur);
            return pieces;
        }

        public sealed class Result
        {
            public List<Seg> Outer;
            public List<List<Seg>> Holes = new();
            /// <summary>Every closed simple loop of the region, traced from real entity geometry, bounding
            /// cycle first, holes after.</summary>
            public List<List<Seg>> Paths = new();
            public double Area;
        }

        /// <summary>tol in model units. The chosen region is the smallest positive-area face containing the
        /// seed; negative-area faces inside it that don't share its vertices and aren't enclosed by a
        /// smaller face become holes. Fails with a message when there is no curve or no closed face around
        /// the seed.</summary>
        public static Result Find(List<Seg> segs, double px, double py, double tol, out string err)
        {
            err = null;
            var swp = Prof != null ? System.Diagnostics.Stopwatch.StartNew() : null;
            void Mark(string k) { if (swp != null) { Prof.Append(k + " " + swp.ElapsedMilliseconds + " ms; "); swp.Restart(); if (ProfFile != null) System.IO.File.AppendAllText(ProfFile, k + " " + System.DateTime.Now.ToString("HH:mm:ss.fff") + "\n"); } }
            Mark("vào(" + segs.Count + ")");
            // A full circle starts and ends at the same point, so as one edge it would become a
            // self-loop and be dropped. Splitting it at half its sweep gives two edges between two
            // distinct vertices.
            var S = new List<Seg>();
            foreach (var s in segs)
            {
                if (s.Length < tol) continue;
                if (s.IsArc && Math.Abs(Math.Abs(s.Sw) - 2 * Math.PI) < 1e-9) { S.Add(s.Sub(0, .5)); S.Add(s.Sub(.5, 1)); }
                else S.Add(s);
            }
            if (S.Count == 0) { err = "Không có đường nào quanh điểm bấm"; return null; }
            Mark("hợp lệ(" + S.Count + ")");

            int n = S.Count;
            var bx = new double[n, 4];                     // boxes padded by tol
            // Boxes padded by tol, so curves that only come within tol of each other are still
            // paired and tested for touches.
            for (int i = 0; i < n; i++) { BoxPad(S[i], out var a, out var b, out var c, out var d); bx[i, 0] = a - tol; bx[i, 1] = b - tol; bx[i, 2] = c + tol; bx[i, 3] = d + tol; }

            // ---- Pass 1: pairwise intersection cuts (bbox-tested, tol-padded).
            var cuts = new List<double>[n];
            for (int i = 0; i < n; i++) cuts[i] = new List<double>();
            long nPairs = 0;
            Pairs(bx, n, (i, j) =>
            {
                nPairs++;
                foreach (var x in Curves.Intersect(S[i], S[j], false)) { cuts[i].Add(x[2]); cuts[j].Add(x[3]); }
                // An endpoint lying on the other curve is a touch Intersect doesn't report: cut there too.
                TouchCuts(S[i], S[j], tol, cuts[j]);
                TouchCuts(S[j], S[i], tol, cuts[i]);
            });
            Mark("giao(" + n + ", cặp " + nPairs + ", cắt " + cuts.Sum(c => (long)c.Count) + ", nhiều nhất " + cuts.Max(c => c.Count) + ")");

            // ---- Pass 2: pieces and half-edges over a hashed point map with cells of 4×tol.
            var verts = new List<XY>();
            var grid = new Dictionary<long, List<int>>();   // cell(4×tol) -> vertex ids
            double cell = Math.Max(tol * 4, 1e-9);
            long nScan = 0;                                 // vertex probes, for the profile line
            int vertexOf(double x, double y)
            {
                // Vertices closer than tol on both axes are merged. The 3×3 cell scan is enough
                // because a cell is 4×tol wide, so any match lies in a neighbouring cell.
                long cx = (long)Math.Floor(x / cell), cy = (long)Math.Floor(y / cell);
                for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue((cx + dx) * 73856093L ^ ((cy + dy) * 19349663L), out var bucket))
                        foreach (var i in bucket) { nScan++; if (Math.Abs(verts[i].X - x) <= tol && Math.Abs(verts[i].Y - y) <= tol) return i; }
                verts.Add(new XY(x, y));
                long key = cx * 73856093L ^ (cy * 19349663L);
                if (!grid.TryGetValue(key, out var b)) grid[key] = b = new List<int>();
                b.Add(verts.Count - 1);
                return verts.Count - 1;
            }
            long nMid = 0;                                  // midpoint probes, for the profile line
            var allH = new List<HE>();
            var edgeMid = new Dictionary<(int, int), List<XY>>();
            for (int i = 0; i < n; i++)
            {
                // Cuts within 1e-9 of either end are discarded and 0 and 1 are added, so every
                // curve keeps its own endpoints. Near-duplicate cuts survive here and are skipped
                // by the 1e-12 gap check below.
                var ts = cuts[i].Where(t => t > 1e-9 && t < 1 - 1e-9).Concat(new double[] { 0, 1 }).OrderBy(t => t).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    if (ts[k + 1] - ts[k] < 1e-12) continue;
                    var h = S[i].Sub(ts[k], ts[k + 1]);
                    if (h.Length < tol) continue;
                    int u = vertexOf(h.X0, h.Y0), v = vertexOf(h.X1, h.Y1);
                    // Both ends snapped to the same vertex: the piece is shorter than the snapping
                    // tolerance allows and would be a self-loop, which the angular tracing cannot
                    // order.
                    if (u == v) continue;
                    var key = (Math.Min(u, v), Math.Max(u, v));
                    if (!edgeMid.TryGetValue(key, out var mids)) edgeMid[key] = mids = new List<XY>();
                    var pm = h.At(.5);
                    nMid += mids.Count;
                    // Two curves lying on top of each other produce pieces with the same end
                    // vertices and nearly the same midpoint. Only the first is kept, so one
                    // overlap never becomes a zero-area face. Two different arcs between the same
                    // pair of vertices have midpoints far apart, so both stay.
                    if (mids.Any(q => Math.Abs(q.X - pm.X) <= 4 * tol && Math.Abs(q.Y - pm.Y) <= 4 * tol)) continue; // collinear overlap dup
                    mids.Add(pm);
                    var fwd = new HE { From = u, To = v, S = h };
                    var rev = new HE { From = v, To = u, S = Rev(h) };
                    fwd.Twin = rev; rev.Twin = fwd;
                    Dir(fwd); Dir(rev);
                    allH.Add(fwd); allH.Add(rev);
                }
            }
            Mark("tách(" + allH.Count + ", đỉnh " + verts.Count + ", dò đỉnh " + nScan + ", dò giữa " + nMid + ")");
            var outH = new List<HE>[verts.Count];
            for (int v = 0; v < verts.Count; v++) outH[v] = new List<HE>();
            foreach (var h in allH) outH[h.From].Add(h);
            var deg = outH.Select(l => l.Count).ToArray();

            // ---- Dangling spikes: repeatedly peel edges hanging off degree-1 vertices.
            var work = new System.Collections.Generic.Stack<int>(Enumerable.Range(0, verts.Count).Where(i => deg[i] == 1));
            while (work.Count > 0)
            {
                int v = work.Pop();
                // A vertex may be pushed more than once or lose its last edge in the meantime, so
                // its degree is checked again on pop.
                if (deg[v] != 1) continue;
                var keep = outH[v].FirstOrDefault(x => !x.Dead);
                if (keep == null) continue;
                keep.Dead = keep.Twin.Dead = true;
                deg[v]--; deg[keep.To]--;
                if (deg[keep.To] == 1) work.Push(keep.To);
            }

            // ---- Nexts: an edge arriving at a vertex continues along the outgoing edge just before its twin in angular order.
            for (int v = 0; v < verts.Count; v++)
            {
                // Ties in tangent angle, such as a line and an arc leaving a vertex in the same
                // direction, are broken by signed curvature. This keeps the rotational order
                // correct for tangent curves.
                var kept = outH[v].Where(x => !x.Dead).OrderBy(x => x.Ang).ThenBy(x => x.Curv).ToList();
                for (int k = 0; k < kept.Count; k++)
                {
                    var prev = kept[(k - 1 + kept.Count) % kept.Count];
                    // Arriving along kept[k].Twin, the walk turns to the edge just before kept[k]
                    // in angular order. Every face is then traced with its interior on the same
                    // side, so bounded faces come out with positive area and the unbounded face of
                    // each component with negative area.
                    kept[k].Twin.Next = prev;
                }
            }

            // ---- Cycles along Next, then loop signed areas and bounding boxes.
            var cycles = new List<List<HE>>();
            foreach (var start in allH)
            {
                if (start.Dead || start.Seen) continue;
                var cyc = new List<HE>();
                var e = start;
                int guard = 0;
                // The guard bounds the walk if the Next links do not close into a ring. Only a
                // walk that returns to its start is accepted as a cycle.
                while (e != null && !e.Seen && guard++ < allH.Count + 2) { e.Seen = true; cyc.Add(e); e = e.Next; }
                if (e == start) cycles.Add(cyc);
            }
            Mark("vòng(" + cycles.Count + ")");
            if (cycles.Count == 0) { err = "Không có vùng kín nào"; return null; }
            var areas = cycles.Select(cy => Area(cy.Select(e => e.S))).ToList();
            var polys = cycles.Select(l => l.Select(e => e.S).ToList()).ToList();
            var cb = polys.Select(poly =>
            {
                double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
                foreach (var s in poly) { BoxPad(s, out var a, out var b, out var c, out var d); mnx = Math.Min(mnx, a); mny = Math.Min(mny, b); mxx = Math.Max(mxx, c); mxy = Math.Max(mxy, d); }
                return new[] { mnx - tol, mny - tol, mxx + tol, mxy + tol };
            }).ToList();

            bool inB(int i, double x, double y) => x >= cb[i][0] && x <= cb[i][2] && y >= cb[i][1] && y <= cb[i][3];

            // ---- Chosen region: the smallest positive-area loop whose box and interior contain the seed.
            int best = -1;
            for (int i = 0; i < cycles.Count; i++)
                if (areas[i] > tol * tol && (best < 0 || areas[i] < areas[best]) && inB(i, px, py) && Inside(polys[i], px, py)) best = i;
            if (best < 0) { err = "Điểm bấm không nằm trong vùng kín (đường bao hở?)"; return null; }
            Mark("chứa");
            // Bounding cycle first, then every hole's loops separately.
            var r = new Result { Outer = polys[best], Area = areas[best] };
            r.Paths.AddRange(SimpleLoops(cycles[best]));
            var bestFrom = new HashSet<int>(cycles[best].Select(e => e.From));
            // Candidate containers for the parity test below: positive faces smaller than the
            // region whose box lies within the region's box.
            var holeIdx = Enumerable.Range(0, cycles.Count).Where(j =>
                j != best && areas[j] > tol * tol && areas[j] < areas[best] && cb[j][0] >= cb[best][0] && cb[j][2] <= cb[best][2] && cb[j][1] >= cb[best][1] && cb[j][3] <= cb[best][3]).ToList();
            for (int i = 0; i < cycles.Count; i++)
            {
                // Only negative faces can be holes. Each is the outer boundary of a separate
                // component lying inside the region.
                if (areas[i] >= -(tol * tol)) continue;
                if (cb[i][0] < cb[best][0] || cb[i][2] > cb[best][2] || cb[i][1] < cb[best][1] || cb[i][3] > cb[best][3]) continue;
                var poly = polys[i];
                // A face sharing a vertex with the bounding cycle is bounding geometry, not a hole.
                if (cycles[i].Any(e => bestFrom.Contains(e.From))) continue;
                // A hole lies inside the outer loop and does not contain the seed itself.
                var mid = poly[0].At(0.5);
                if (!Inside(r.Outer, mid.X, mid.Y)) continue;
                if (inB(i, px, py) && Inside(poly, px, py)) continue;
                // A face enclosed by a smaller positive face of the region belongs to that face.
                int containers = 0;
                foreach (var j in holeIdx)
                    if (-areas[i] < areas[j] && inB(j, mid.X, mid.Y) && Inside(polys[j], mid.X, mid.Y)) { containers++; break; }
                if (containers % 2 == 0)
                {
                    r.Holes.Add(poly);
                    // areas[i] is negative here, so adding it subtracts the hole area. Example: a
                    // region of 100 with a hole of -16 gives 84.
                    r.Area += areas[i];  // signed: reduces the area
                    r.Paths.AddRange(SimpleLoops(cycles[i]));
                }
            }
            Mark("đảo(" + r.Holes.Count + ")");
            return r;
        }

        /// <summary>Calls f(i, j), i &lt; j, once for every pair of overlapping boxes. Boxes are bucketed
        /// in a uniform grid; boxes spanning too many cells are checked against all others directly.</summary>
        static void Pairs(double[,] bx, int n, Action<int, int> f)
        {
            if (n < 2) return;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (bx[i, 0] < minX) minX = bx[i, 0];
                if (bx[i, 1] < minY) minY = bx[i, 1];
                if (bx[i, 2] > maxX) maxX = bx[i, 2];
                if (bx[i, 3] > maxY) maxY = bx[i, 3];
            }
            double W = Math.Max(maxX - minX, 1e-9), H = Math.Max(maxY - minY, 1e-9);
            // Cell ≈ 2 × the median box extent, taken from an evenly spaced sample of at most 4001 boxes.
            var lens = new double[Math.Min(n, 4001)];
            for (int k = 0; k < lens.Length; k++) { int i = (int)((long)k * n / lens.Length); var h = Math.Max(bx[i, 2] - bx[i, 0], bx[i, 3] - bx[i, 1]); lens[k] = h; }
            Array.Sort(lens);
            // The cell size is at least 1/4096 of the extent, so the grid never exceeds 4096 cells
            // per axis even when most boxes are tiny.
            double cell = Math.Max(lens[lens.Length / 2] * 2, Math.Max(W, H) / 4096);
            // At most 4096 cells per axis, so the cx*8192+cy key stays unique.
            int cols = Math.Max(1, Math.Min(4096, (int)Math.Ceiling(W / cell)));
            int rows = Math.Max(1, Math.Min(4096, (int)Math.Ceiling(H / cell)));
            double cw = W / cols, chH = H / rows;

            var c0 = new int[n]; var r0 = new int[n]; var c1 = new int[n]; var r1 = new int[n];
            var cell2 = new Dictionary<long, List<int>>();
            var large = new List<int>();
            var big = new bool[n];
            for (int i = 0; i < n; i++)
            {
                c0[i] = Math.Min(cols - 1, Math.Max(0, (int)((bx[i, 0] - minX) / cw)));
                c1[i] = Math.Min(cols - 1, Math.Max(0, (int)((bx[i, 2] - minX) / cw)));
                r0[i] = Math.Min(rows - 1, Math.Max(0, (int)((bx[i, 1] - minY) / chH)));
                r1[i] = Math.Min(rows - 1, Math.Max(0, (int)((bx[i, 3] - minY) / chH)));
                // A box covering more than 4096 cells would flood the grid. It is handled in the
                // all-against-all pass below instead.
                if ((long)(c1[i] - c0[i] + 1) * (r1[i] - r0[i] + 1) > 4096) { large.Add(i); big[i] = true; }
                else
                    for (int a = c0[i]; a <= c1[i]; a++)
                        for (int b = r0[i]; b <= r1[i]; b++)
                        { var key = a * 8192L + b; if (!cell2.TryGetValue(key, out var l)) cell2[key] = l = new List<int>(); l.Add(i); }
            }
            foreach (var kv in cell2)
            {
                var members = kv.Value;
                if (members.Count < 2) continue;
                // Inverts key = a*8192 + b. This relies on b < 8192, which the 4096 cap
                // guarantees.
                int cx = (int)(kv.Key / 8192), cy = (int)(kv.Key % 8192);
                for (int a = 0; a < members.Count; a++)
                {
                    int i = members[a];
                    for (int b = a + 1; b < members.Count; b++)
                    {
                        int j = members[b];
                        if (bx[j, 0] > bx[i, 2] || bx[j, 2] < bx[i, 0] || bx[j, 1] > bx[i, 3] || bx[j, 3] < bx[i, 1]) continue;
                        // Emit each overlapping pair once: in the cell at the larger of both boxes' lower cell indices.
                        if (Math.Max(c0[i], c0[j]) != cx || Math.Max(r0[i], r0[j]) != cy) continue;
                        if (i < j) f(i, j); else f(j, i);
                    }
                }
            }
            // Oversized boxes: checked against every box, each pair of two oversized boxes once.
            foreach (var i in large)
                for (int j = 0; j < n; j++)
                {
                    // A large box against a normal box is emitted only from the large one. Two
                    // large boxes are emitted once, from the one with the larger index.
                    if (j == i || (big[j] && j < i)) continue;
                    if (bx[j, 0] > bx[i, 2] || bx[j, 2] < bx[i, 0] || bx[j, 1] > bx[i, 3] || bx[j, 3] < bx[i, 1]) continue;
                    if (i < j) f(i, j); else f(j, i);
                }
        }

        /// <summary>Touch detection for <see cref="Find"/>'s pass 1: each endpoint of <paramref name="a"/>
        /// lying within tol of <paramref name="b"/> becomes an interior cut of b.</summary>
        static void TouchCuts(Seg a, Seg b, double tol, List<double> cutsB)
        {
            foreach (var e in new[] { new XY(a.X0, a.Y0), new XY(a.X1, a.Y1) })
            {
                if (b.Dist(e.X, e.Y) > tol) continue;
                double t = b.Param(e.X, e.Y);
                // A touch at b's own end needs no cut, since its endpoints are already vertices.
                if (t > 1e-9 && t < 1 - 1e-9) cutsB.Add(t);
            }
        }

        static Seg Rev(Seg s)
            => s.IsArc ? Seg.Arc(s.Cx, s.Cy, s.R, s.A0 + s.Sw, -s.Sw) : Seg.Line(s.X1, s.Y1, s.X0, s.Y0);

        static void Dir(HE h)
        {
            var d = h.S.Dir(0);
            double a = Math.Atan2(d.Y, d.X);
            if (a < 0) a += 2 * Math.PI;
            // Rounding can put an angle just under 2π. It is folded to 0 so that it sorts together
            // with edges leaving at angle 0.
            if (a >= 2 * Math.PI - 1e-12) a = 0;
            h.Ang = a;
            h.Curv = h.S.IsArc ? Math.Sign(h.S.Sw) / h.S.R : 0;
        }

        public static double Area(IEnumerable<Seg> loop)
        {
            double a = 0;
            foreach (var s in loop)
            {
                // Shoelace term for the chord. Summed over a closed loop it gives the signed
                // polygon area, counter-clockwise positive.
                a += (s.X0 * s.Y1 - s.X1 * s.Y0) / 2;                       // chord triangle
                // The circular segment between chord and arc adds R²(θ − sin θ)/2. Its sign
                // follows the sweep, so a clockwise bulge reduces the area. Example: a
                // counter-clockwise semicircle with R=1 adds π/2.
                if (s.IsArc) a += s.R * s.R * (s.Sw - Math.Sin(s.Sw)) / 2;  // circular segment (signed)
            }
            return a;
        }

        /// <summary>Horizontal ray from (x,y) growing +x against the loop's chordal approximation (arcs at
        /// π/64 steps, at least 4 chords).</summary>
        public static bool Inside(List<Seg> loop, double x, double y)
        {
            bool inside = false;
            foreach (var s in loop)
            {
                int steps = s.IsArc ? Math.Max(4, (int)(Math.Abs(s.Sw) / (Math.PI / 64))) : 1;
                for (int k = 0; k < steps; k++)
                {
                    var p = s.At(1.0 * k / steps);
                    var q = s.At(1.0 * (k + 1) / steps);
                    // Counts crossings of the ray to the right of the point. The half-open test on
                    // y counts a vertex shared by two chords once.
                    if ((p.Y > y) != (q.Y > y) && x < (q.X - p.X) * (y - p.Y) / (q.Y - p.Y) + p.X)
                        inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Closed polyline BoundaryPath of a loop: each segment becomes a bulge vertex; an arc
        /// wider than 270° is split at its midpoint into two bulge vertices.</summary>
        public static Hatch.BoundaryPath ToPath(List<Seg> loop, bool outer)
        {
            var bp = new Hatch.BoundaryPath { Flags = outer ? BoundaryPathFlags.External | BoundaryPathFlags.Polyline | BoundaryPathFlags.Derived
                                                            : BoundaryPathFlags.Polyline | BoundaryPathFlags.Derived };
            var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (var s in loop)
            {
                // A bulge of tan(sweep/4) becomes steep near a full circle and infinite at 360°.
                // Above 270° the arc is split into two halves, each with bulge tan(sweep/8).
                if (s.IsArc && Math.Abs(s.Sw) > 1.5 * Math.PI)
                {
                    var m = s.At(0.5);
                    double bu = Math.Tan(s.Sw / 8);
                    pl.Vertices.Add(new XYZ(s.X0, s.Y0, bu));
                    pl.Vertices.Add(new XYZ(m.X, m.Y, bu));
                }
                else
                    pl.Vertices.Add(new XYZ(s.X0, s.Y0, s.BulgeValue));
            }
            bp.Edges.Add(pl);
            return bp;
        }
    }
}
