using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using Clipper2Lib;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>2-D booleans and area properties of region faces. For a boolean, arcs are flattened
/// into Clipper paths and the result is refitted onto the source edges, so clipped arcs keep their
/// source circle. A face is a counter-clockwise outer loop followed by clockwise holes.</summary>
public static class RegionOps
{
    const double Sag = 1e-4;
    const int ClipPrec = 6;
    static readonly double[] GX = [-0.9602898564975363,-0.7966664774136267,-0.525532409916329,
        -0.1834346424956498,0.1834346424956498,0.525532409916329,0.7966664774136267,0.9602898564975363];
    static readonly double[] GW = [0.1012285362903763,0.2223810344533745,0.3137066458778873,
        0.362683783378362,0.362683783378362,0.3137066458778873,0.2223810344533745,0.1012285362903763];

    /// <summary>Net swept cross product; >0 = counter-clockwise. An arc chord alone understates a
    /// large arc; its circular segment (R²(Δθ − sin Δθ)/2) is the part that differs.</summary>
    public static double SignedArea(List<Seg> l)
    {
        double a = 0;
        foreach (var c in l)
        {
            a += 0.5 * (c.X0 * c.Y1 - c.X1 * c.Y0);
            // Chord plus circular segment gives the exact area swept by an arc; for a half circle
            // of R = 1 the segment term is π/2.
            if (c.IsArc) a += 0.5 * c.R * c.R * (c.Sw - Math.Sin(c.Sw));
        }
        return a;
    }

    /// <summary>The segment traced the other way, a line or an arc.</summary>
    public static Seg Rev(Seg s) => s.IsArc ? Seg.Arc(s.Cx, s.Cy, s.R, s.A0 + s.Sw, -s.Sw)
                                           : Seg.Line(s.X1, s.Y1, s.X0, s.Y0);

    public static List<Seg> Reverse(List<Seg> l)
    {
        var o = new List<Seg>(l.Count);
        for (int i = l.Count - 1; i >= 0; i--) o.Add(Rev(l[i]));
        return o;
    }

    /// <summary>True when both lie on the same circle (centre and radius within tol).</summary>
    static bool SameCircle(Seg a, Seg b, double tol = 1e-6) =>
        Math.Abs(a.Cx - b.Cx) <= tol && Math.Abs(a.Cy - b.Cy) <= tol && Math.Abs(a.R - b.R) <= tol;

    /// <summary>Drop zero-length steps and fuse neighbours that continue each other: two collinear
    /// lines -> one line, or two arcs on the same circle in the same direction -> one arc.</summary>
    public static List<Seg> Clean(List<Seg> l, double tol = 1e-6)
    {
        var o = l.Where(s => s.Length > tol).ToList();
        bool changed = true;
        while (changed && o.Count > 1)
        {
            changed = false;
            for (int i = 0; i < o.Count && o.Count > 1; i++)
            {
                int j = (i + 1) % o.Count;
                var a = o[i]; var b = o[j]; Seg n;
                bool merge;
                if (!a.IsArc && !b.IsArc)
                {
                    double cross = (a.X1 - a.X0) * (b.Y1 - a.Y0) - (a.Y1 - a.Y0) * (b.X1 - a.X0);
                    double len = Math.Sqrt((b.X1 - a.X0) * (b.X1 - a.X0) + (b.Y1 - a.Y0) * (b.Y1 - a.Y0));
                    double dot = (a.X1 - a.X0) * (b.X1 - b.X0) + (a.Y1 - a.Y0) * (b.Y1 - b.Y0);
                    // The cross product over the combined length measures how far b's end lies off
                    // a's line; the dot>0 test keeps a line that doubles back from being fused
                    // into a shorter one.
                    merge = len > tol && Math.Abs(cross) / len <= tol && dot > 0;   // dot>0 skips spikes
                    n = Seg.Line(a.X0, a.Y0, b.X1, b.Y1);
                }
                else if (a.IsArc && b.IsArc && SameCircle(a, b) && Math.Sign(a.Sw) == Math.Sign(b.Sw)
                         && Math.Abs(a.Sw + b.Sw) <= 2 * Math.PI + 1e-9)
                {
                    merge = true;   // total sweep, still one arc of the circle
                    n = Seg.Arc(a.Cx, a.Cy, a.R, a.A0, a.Sw + b.Sw);
                    // Two arcs fusing into a whole circle leave one segment, so its end is forced
                    // onto its start to keep the loop closed.
                    if (o.Count == 2) { n.X1 = n.X0; n.Y1 = n.Y0; }   // full circle: wrap endpoint
                }
                else continue;
                if (!merge) continue;
                // When j wrapped to 0, removing it shifts i down by one.
                o[i] = n; o.RemoveAt(j); if (j < i) i--; changed = true;
            }
        }
        return o;
    }

    public static double[] Bounds(List<Seg> l)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        Action<double, double> add = (x, y) => { x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y); };
        foreach (var s in l)
        {
            add(s.X0, s.Y0); add(s.X1, s.Y1);
            if (s.IsArc) for (int k = 0; k < 4; k++)
            {
                double th = k * Math.PI / 2;   // only extremes actually on the swept arc
                // An axis extreme counts only if its angle lies inside the sweep; full circles
                // take all four.
                if (Math.Abs(s.Sw) >= 2 * Math.PI - 1e-12 || s.ArcParam(th) <= 1 + 1e-12)
                    add(s.Cx + s.R * Math.Cos(th), s.Cy + s.R * Math.Sin(th));
            }
        }
        return [x0, y0, x1, y1];
    }

    public static double Perimeter(IEnumerable<List<Seg>> loops) => loops.Sum(l => l.Sum(s => s.Length));

    /// <summary>One face's loops, cleaned: the largest-|area| loop first and counter-clockwise,
    /// the others after it and clockwise.</summary>
    public static List<List<Seg>> OrientFace(List<List<Seg>> f)
    {
        var loops = new List<List<Seg>>();
        foreach (var raw in f) { var clean = Clean(raw); if (clean.Count > 0) loops.Add(clean); }
        int outer = 0;
        for (int i = 1; i < loops.Count; i++)
            if (Math.Abs(SignedArea(loops[i])) > Math.Abs(SignedArea(loops[outer]))) outer = i;
        var ordered = new List<List<Seg>>();
        for (int i = 0; i < loops.Count; i++)
        {
            // The outer loop goes first and the others follow in their original order, skipping
            // the outer's slot.
            int src = i == 0 ? outer : (i <= outer ? i - 1 : i);
            var loop = loops[src];
            double a = SignedArea(loop);
            ordered.Add(i == 0 ? (a < 0 ? Reverse(loop) : loop) : (a > 0 ? Reverse(loop) : loop));
        }
        return ordered;
    }

    /// <summary>A REGION's faces read from its ACIS data, each face oriented; null when the region
    /// has no readable body. inexact reports an approximated outline.</summary>
    public static List<List<List<Seg>>> Of(Region r, out bool inexact)
    {
        inexact = false;
        if (r == null || r.AcisData == null) return null;
        var outline = AcisOutline.From(r.AcisData, r.IsBinaryAcisData);
        if (outline.Error != null) return null;
        inexact = outline.Inexact;
        var faces = new List<List<List<Seg>>>();
        foreach (var face in outline.Faces)
        {
            var loops = new List<List<Seg>>();
            foreach (var pts in face)
            {
                // Each vertex stores x, y and the bulge of the edge leaving it; the last vertex
                // wraps to the first.
                int n = pts.Length / 3;   // x, y, bulge per vertex
                var loop = new List<Seg>(n);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    loop.Add(Seg.Bulge(pts[3 * i], pts[3 * i + 1], pts[3 * j], pts[3 * j + 1], pts[3 * i + 2]));
                }
                loop = Clean(loop);
                if (loop.Count > 0) loops.Add(loop);
            }
            if (loops.Count > 0) faces.Add(OrientFace(loops));
        }
        return faces;
    }

    /// <summary>Closed loops from curve entities: closed curves are taken as they are, open pieces
    /// are stitched end to end. Self-crossing loops are counted in selfCross; open or degenerate
    /// ones in skipped. used lists the entities that went into a loop.</summary>
    public static List<List<Seg>> Loops(IEnumerable<Entity> es, out List<Entity> used, out int skipped,
                                        out int selfCross)
    {
        used = new(); skipped = 0; selfCross = 0;
        var loops = new List<List<Seg>>();
        var strays = new List<(Entity E, List<Seg> C)>();
        foreach (var e in es)
        {
            List<Seg>? segs; bool closed;
            if (e is Ellipse ell) segs = EllipseLoop(ell, out closed);
            else if (e is Polyline2D p) segs = Poly2D(p, out closed);
            else segs = Curves.Of(e, out closed);
            if (segs == null || segs.Count == 0) { skipped++; continue; }
            if (!closed && e is LwPolyline pl && pl.Vertices.Count > 2)
            {
                var f0 = segs[0]; var fN = segs[^1];   // an open polyline whose ends meet
                if (Math.Abs(f0.X0 - fN.X1) <= Sag && Math.Abs(f0.Y0 - fN.Y1) <= Sag) closed = true;
            }
            if (closed)
            {
                var c = Clean(segs);
                // A self-crossing loop is rejected before the area test, so it is counted as
                // selfCross, not skipped.
                if (c.Count > 0 && SelfCrosses(c)) { selfCross++; continue; }   // a figure-8: no closed outline to fill
                if (c.Count == 0 || Math.Abs(SignedArea(c)) < 1e-6) { skipped++; continue; }
                loops.Add(c);
                used.Add(e);
            }
            else strays.Add((e, segs));
        }
        // Open pieces arrive in any order: grow each chain by whichever piece meets either end,
        // reversing the piece where needed.
        var pool = strays.Select(s => Tuple.Create(s.E, s.C)).ToList();
        while (pool.Count > 0)
        {
            var cur = new List<Seg>(pool[0].Item2);
            var sources = new List<Entity> { pool[0].Item1 };
            pool.RemoveAt(0);
            bool grown = true;
            while (grown)
            {
                grown = false;
                var a = cur[0]; var b = cur[^1];
                // Already closed: stop growing.
                if (Near(b.X1, b.Y1, a.X0, a.Y0) && cur.Count > 0 && sources.Count > 0
                    && Closed(cur)) break;
                for (int i = 0; i < pool.Count; i++)
                {
                    var A = pool[i].Item2;
                    var a2 = A[0]; var b2 = A[^1];
                    // Four cases cover the piece's start or end meeting the chain's start or end;
                    // a reversed piece keeps the chain's direction continuous.
                    if (Near(b.X1, b.Y1, a2.X0, a2.Y0)) cur.AddRange(A);
                    else if (Near(b.X1, b.Y1, b2.X1, b2.Y1)) cur.AddRange(Reverse(A));
                    else if (Near(a.X0, a.Y0, b2.X1, b2.Y1)) cur.InsertRange(0, A);
                    else if (Near(a.X0, a.Y0, a2.X0, a2.Y0)) cur.InsertRange(0, Reverse(A));
                    else continue;
                    sources.Add(pool[i].Item1); pool.RemoveAt(i); grown = true; break;
                }
            }
            if (!Closed(cur)) { skipped += sources.Count; continue; }   // stays open
            // Each line starts exactly where its predecessor ends; arcs keep their own endpoints.
            for (int i = 0; i < cur.Count; i++)
            {
                var pv = cur[i]; var nx = cur[(i + 1) % cur.Count];
                if (nx.IsArc) continue;
                // Joints can be up to Sag apart after stitching; lines are pulled onto the exact
                // previous end so the loop closes without gaps, while arcs keep their fixed
                // circle.
                nx.X0 = pv.X1; nx.Y0 = pv.Y1;
                cur[(i + 1) % cur.Count] = nx;
            }
            var cl = Clean(cur);
            if (cl.Count > 0 && SelfCrosses(cl)) { selfCross++; continue; }
            if (cl.Count == 0 || Math.Abs(SignedArea(cl)) < 1e-6) { skipped += sources.Count; continue; }
            loops.Add(cl);
            used.AddRange(sources);
        }
        return loops;
    }

    /// <summary>Endpoints match within Sag on both axes.</summary>
    static bool Near(double x0, double y0, double x1, double y1) =>
        Math.Abs(x0 - x1) <= Sag && Math.Abs(y0 - y1) <= Sag;

    /// <summary>A chain closes when its end meets its start; a single segment only if it is an
    /// arc.</summary>
    static bool Closed(List<Seg> c)
    {
        var first = c[0]; var last = c[^1];
        // A lone line cannot close on its own, but a single arc whose ends meet is a full circle.
        return c.Count >= 1 && Near(last.X1, last.Y1, first.X0, first.Y0)
               && (c.Count > 1 || first.IsArc);
    }

    /// <summary>A 2-D polyline as bulged segments, mirrored in X when its normal points down; null
    /// when it has fewer than two vertices or does not lie in the XY plane.</summary>
    static List<Seg> Poly2D(Polyline2D p, out bool closed)
    {
        closed = p.IsClosed;
        var verts = p.Vertices.ToList();
        if (verts.Count < 2) return null;
        var nz = p.Normal;
        if (Math.Abs(nz.X) > 1e-9 || Math.Abs(nz.Y) > 1e-9) return null;   // 3-D path: not buildable on the XY grid
        // A downward normal views the plane from below: mirroring X and negating bulges gives the
        // world XY shape.
        double mirror = nz.Z < 0 ? -1 : 1;   // (0,0,−1): X→−X, bulge→−bulge
        var o = new List<Seg>();
        for (int i = 0; i < (closed ? verts.Count : verts.Count - 1); i++)
        {
            var a = verts[i].Location; var b = verts[((i + 1) % verts.Count)].Location;
            o.Add(Seg.Bulge(mirror * a.X, a.Y, mirror * b.X, b.Y, mirror * verts[i].Bulge));
        }
        return o;
    }

    /// <summary>An ELLIPSE flattened into 256 chords, its minor axis flipped when its normal points down;
    /// closed when it spans a full turn.</summary>
    static List<Seg> EllipseLoop(Ellipse e, out bool closed)
    {
        closed = false;
        // Only ellipses lying in the XY plane.
        if (Math.Abs(e.Normal.X) > 1e-9 || Math.Abs(e.Normal.Y) > 1e-9) return null;
        double t0 = e.StartParameter, span = e.EndParameter - t0;
        while (span <= 0) span += 2 * Math.PI;
        // Equal start and end parameters count as a full ellipse, as does a span of 2π.
        closed = Math.Abs(span - 2 * Math.PI) < 1e-9 || span < 1e-12;
        if (closed) span = 2 * Math.PI;
        double a = Math.Sqrt(e.MajorAxisEndPoint.X * e.MajorAxisEndPoint.X + e.MajorAxisEndPoint.Y * e.MajorAxisEndPoint.Y);
        double b = a * e.RadiusRatio, rot = Math.Atan2(e.MajorAxisEndPoint.Y, e.MajorAxisEndPoint.X);
        double sg = e.Normal.Z < 0 ? -1 : 1;
        int n = 256;
        var o = new List<Seg>();
        Func<double, XY> pt = th => {
            double u = a * Math.Cos(th), v = sg * b * Math.Sin(th);
            return new XY(e.Center.X + u * Math.Cos(rot) - v * Math.Sin(rot),
                          e.Center.Y + u * Math.Sin(rot) + v * Math.Cos(rot));
        };
        for (int i = 0; i < n; i++)
        {
            // The chords run over parameter t, not arc length, so they are denser near the ends of
            // the major axis.
            var p = pt(t0 + span * i / n); var q = pt(t0 + span * (i + 1) / n);
            o.Add(Seg.Line(p.X, p.Y, q.X, q.Y));
        }
        return o;
    }

    /// <summary>True when two segments of the loop meet anywhere other than at the joint they
    /// share as neighbours (including the seam between the last and the first).</summary>
    public static bool SelfCrosses(List<Seg> l)
    {
        int n = l.Count;
        if (n < 3) return false;
        for (int i = 0; i < n; i++)
        for (int j = i + 1; j < n; j++)
        {
            // Neighbours are allowed to meet only at their shared joint, with parameters near 1 on
            // one side and near 0 on the other; any other hit counts as a crossing.
            bool adjacent = j == i + 1 || (i == 0 && j == n - 1);
            foreach (var hit in Curves.Intersect(l[i], l[j], false))
            {
                double ti = hit[2], tj = hit[3];
                if (adjacent)
                {
                    if (j == i + 1 && ti > 1 - 1e-7 && tj < 1e-7) continue;   // shared joint: at l[i]'s end, l[j]'s start
                    if (i == 0 && j == n - 1 && ti < 1e-7 && tj > 1 - 1e-7) continue;   // the loop's seam
                }
                return true;
            }
        }
        return false;
    }


    public enum Op { Union, Subtract, Intersect }
    sealed class Src { public Seg S; public double Step; }   // source edge; step = an arc's chord length
    /// <summary>Chord count for an arc so that each chord stays within Sag of the arc, capped at
    /// 40000 per full turn (and never below 8 for that cap); returns the chord length.</summary>
    static double Steps(Seg s, out int n)
    {
        double r = s.R, t = Math.Abs(s.Sw);
        // A chord whose sag is Sag subtends 2·acos(1 − Sag/R); for R = 1 that is about 0.028 rad,
        // so a half turn needs 112 chords.
        double maxChord = 2 * Math.Acos(Math.Max(-1, 1 - Sag / Math.Max(r, 1e-9)));
        n = Math.Max(2, (int)Math.Ceiling(t / Math.Max(maxChord, 1e-9)));
        // The chord count is capped at 40000 per full turn, with a floor of 8, so a tiny Sag on a
        // huge radius cannot explode the polygon.
        n = Math.Min(n, Math.Max(8, (int)(40000 * t / (2 * Math.PI))));
        return 2 * r * Math.Sin(t / n / 2);   // the chord's length
    }

    static PathD Polygonize(List<Seg> l, List<Src> srcs)
    {
        var p = new PathD();
        foreach (var s in l)
        {
            if (!s.IsArc) { p.Add(new PointD(s.X0, s.Y0)); srcs.Add(new Src { S = s }); }
            else
            {
                double step = Steps(s, out int n);
                srcs.Add(new Src { S = s, Step = step });
                // k runs only to n−1; the arc's end is the next segment's start, which that
                // segment adds, so the closing point is not duplicated.
                for (int k = 0; k < n; k++) { var q = s.At((double)k / n); p.Add(new PointD(q.X, q.Y)); }
            }
        }
        return p;
    }

    static PathsD Paths(IEnumerable<List<List<Seg>>> faces, List<Src> srcs)
    {
        var paths = new PathsD();
        foreach (var f in faces) foreach (var l in OrientFace(f)) paths.Add(Polygonize(l, srcs));
        return paths;
    }

    /// <summary>Boolean of region face sets: the union of all of a, a minus b, or the intersection
    /// of the regions in a taken one at a time. Faces with no area are dropped.</summary>
    public static List<List<List<Seg>>> Boolean(Op op, List<List<List<List<Seg>>>> a,
                                                List<List<List<List<Seg>>>> b = null)
    {
        // Every source edge is recorded so that the result can be refitted onto it.
        var srcs = new List<Src>();
        var tree = new PolyTreeD();
        if (op == Op.Union)
        {
            var c = new ClipperD(ClipPrec);
            c.AddSubject(Paths(a.SelectMany(r => r), srcs));
            c.Execute(ClipType.Union, FillRule.NonZero, tree);
        }
        else if (op == Op.Subtract)
        {
            var c = new ClipperD(ClipPrec);
            c.AddSubject(Paths(a.SelectMany(r => r), srcs));
            c.AddClip(Paths(b.SelectMany(r => r), srcs));
            c.Execute(ClipType.Difference, FillRule.NonZero, tree);
        }
        else
        {
            // Regions are intersected one at a time; the first is unioned with itself so its own
            // faces resolve before clipping.
            PathsD acc = null;
            foreach (var r in a)
            {
                var rp = Paths(r, srcs);
                if (acc == null) { var c = new ClipperD(ClipPrec); c.AddSubject(rp); acc = new(); c.Execute(ClipType.Union, FillRule.NonZero, acc); }
                else
                {
                    var c = new ClipperD(ClipPrec); c.AddSubject(acc); c.AddClip(rp); var o = new PathsD();
                    c.Execute(ClipType.Intersection, FillRule.NonZero, o); acc = o;
                }
            }
            // A final union puts the result into a tree so holes nest under their outers; no
            // regions give an empty result.
            var c2 = new ClipperD(ClipPrec); c2.AddSubject(acc ?? new());
            c2.Execute(ClipType.Union, FillRule.NonZero, tree);
        }
        // Rebuild faces from the tree: each outer loop with its holes, then the islands inside
        // those holes as faces of their own.
        var faces = new List<List<List<Seg>>>();
        Action<PolyPathD> walk = null;
        walk = node => {
            for (int i = 0; i < node.Count; i++)
            {
                var ch = node[i];
                var outer = new List<List<Seg>>();
                var io = Refit(ch.Polygon, srcs);
                if (io != null)
                {
                    outer.Add(io);
                    for (int k = 0; k < ch.Count; k++)
                    {
                        var hole = ch[k];
                        var ih = Refit(hole.Polygon, srcs);
                        if (ih != null) outer.Add(ih);
                        // Islands inside a hole are children of the hole node and become faces of
                        // their own.
                        walk(hole);
                    }
                    faces.Add(OrientFace(outer));
                }
            }
        };
        walk(tree);
        // Faces whose outer loop failed to refit, or that are too thin to keep, are dropped.
        return faces.Where(f => f.Count > 0 && Math.Abs(SignedArea(f[0])) > 1e-6).ToList();
    }

    /// <summary>Recover segments and arcs from a Clipper polygon. An arc keeps its exact source
    /// radius and centre; corners between runs are moved onto the crossing of their supporting
    /// line or circle.</summary>
    static List<Seg> Refit(PathD poly, List<Src> srcs)
    {
        int m = poly.Count;
        if (m < 3) return null;
        var v = new XY[m];
        // Snap vertices back onto a nearby source start point.
        const double SnapTol = 1e-3;   // unit mm: absorbs Clipper rounding into the source anchor
        // Snapping runs before arc matching, so vertices that land back on source starts carry
        // their exact values into the fit and into the corners.
        for (int i = 0; i < m; i++)
        {
            double vx = poly[i].x, vy = poly[i].y;
            foreach (var s in srcs)
            {
                if (Math.Abs(s.S.X0 - vx) <= SnapTol && Math.Abs(s.S.Y0 - vy) <= SnapTol) { vx = s.S.X0; vy = s.S.Y0; break; }
            }
            v[i] = new XY(vx, vy);
        }
        var arcOf = new int[m];   // v[i]->v[i+1]'s source arc index, or -1 for a line
        var arcs = srcs.Where(s => s.S.IsArc).ToList();
        double tol = 0.00041000000000000005;   // coordinate error + flattening gap
        for (int i = 0; i < m; i++)
        {
            arcOf[i] = -1;
            var c = v[i]; var nx = v[(i + 1) % m];
            double len = Math.Sqrt((nx.X - c.X) * (nx.X - c.X) + (nx.Y - c.Y) * (nx.Y - c.Y));
            for (int k = 0; k < arcs.Count; k++)
            {
                var a = arcs[k].S;
                // A chord longer than 1.5 steps of this arc's flattening cannot come from it; this
                // keeps long straight edges that happen to end on the circle off the arc.
                if (len > arcs[k].Step * 1.5 + 1e-6) continue;
                double d0 = Math.Sqrt((c.X - a.Cx) * (c.X - a.Cx) + (c.Y - a.Cy) * (c.Y - a.Cy));
                double d1 = Math.Sqrt((nx.X - a.Cx) * (nx.X - a.Cx) + (nx.Y - a.Cy) * (nx.Y - a.Cy));
                // Both ends must lie on the circle within tol; a fixed 4.1e-4 covers Clipper's
                // 1e-6 rounding plus the Sag gap between chord and arc.
                if (Math.Abs(d0 - a.R) > tol || Math.Abs(d1 - a.R) > tol) continue;
                double mx = (c.X + nx.X) / 2, my = (c.Y + nx.Y) / 2;   // chord midpoint must lie within the sweep
                // A partial arc's circle also passes through points outside its sweep; the chord
                // midpoint's angle must fall inside the sweep, and full circles skip this test.
                if (Math.Abs(Math.Abs(a.Sw) - 2 * Math.PI) > 1e-9
                    && a.ArcParam(Math.Atan2(my - a.Cy, mx - a.Cx)) > 1 + 1e-6) continue;
                arcOf[i] = k; break;
            }
        }
        Func<int, int, bool> cont = (i, j) => arcOf[i] >= 0 && arcOf[j] >= 0 && SameCircle(arcs[arcOf[i]].S, arcs[arcOf[j]].S);
        // The walk starts at a break between a line and an arc run or between two circles, so no
        // arc run wraps across index 0 and gets split in two.
        int start = 0; bool none = true;
        for (int i = 0; i < m; i++)
            if (!cont(i, (i + m - 1) % m))
            {
                if (arcOf[i] >= 0 || arcOf[(i + m - 1) % m] >= 0) { start = i; none = false; break; }
            }
        // With no break at all and the first edge on an arc, every edge lies on one circle; the
        // polygon's own winding sets the sweep sign.
        if (none && arcOf[0] >= 0)   // entirely one circle: a full circle in the polygon's direction
        {
            var a = arcs[arcOf[0]].S;
            double dir = SignedAreaPoly(v) > 0 ? 1 : -1;
            return [Seg.Arc(a.Cx, a.Cy, a.R, Math.Atan2(v[0].Y - a.Cy, v[0].X - a.Cx), dir * 2 * Math.PI)];
        }
        var runs = new List<int[]>();   // {first,last,arc or -1}
        for (int k = 0; k < m;)
        {
            int i = (start + k) % m, n = 1;
            // An arc run extends only while the next edge lies on the same circle; a line run is
            // always one edge long.
            if (arcOf[i] >= 0) while (k + n < m && cont(i, (start + k + n) % m)) n++;
            runs.Add([i, (start + k + n) % m, arcOf[i]]);
            k += n;
        }
        for (int ri = 0; ri < runs.Count; ri++)   // close the angle between adjacent runs
        {
            var r1 = runs[ri]; var r2 = runs[(ri + 1) % runs.Count];
            int joint = r1[1];
            if (r1[2] < 0 && r2[2] < 0) continue;
            var p1 = Support(r1, v, arcs, srcs); var p2 = Support(r2, v, arcs, srcs);
            if (p1 == null || p2 == null) continue;
            // Only a crossing within 0.02 of the Clipper vertex replaces it; beyond that the
            // corner counts as tangent or the two supports do not meet nearby.
            var best = v[joint]; double bestD = 0.02;
            foreach (var q in Curves.IntersectInf(p1.Value, p2.Value))
            {
                double d = Math.Sqrt((q.X - v[joint].X) * (q.X - v[joint].X) + (q.Y - v[joint].Y) * (q.Y - v[joint].Y));
                if (d < bestD) { bestD = d; best = q; }
            }
            if (bestD >= 0.02 && r1[2] >= 0 && r2[2] >= 0 && SameCircle(arcs[r1[2]].S, arcs[r2[2]].S))
                continue;   // two arcs of the same circle: the joint stays at v[joint]
            // A tangent corner yields no usable crossing; the vertex is projected radially onto
            // the arc's circle, so the arc endpoint keeps its exact radius.
            if (bestD >= 0.02)   // no crossing nearby: a tangent corner, kept on its own circle
            {
                var s1 = r1[2] >= 0 ? arcs[r1[2]].S : arcs[r2[2]].S;
                double dx = v[joint].X - s1.Cx, dy = v[joint].Y - s1.Cy, dd = Math.Sqrt(dx * dx + dy * dy);
                if (dd > 1e-9 && Math.Abs(dd - s1.R) < 0.02) best = new XY(s1.Cx + dx / dd * s1.R, s1.Cy + dy / dd * s1.R);
            }
            v[joint] = best;
        }
        var o = new List<Seg>();
        foreach (var r in runs)
        {
            var p = v[r[0]]; var q = v[r[1]];
            if (r[2] < 0)
                for (int i = r[0]; i != r[1]; i = (i + 1) % m)
                {
                    var p1 = v[i]; var p2 = v[(i + 1) % m];
                    o.Add(Seg.Line(p1.X, p1.Y, p2.X, p2.Y));
                }
            else
            {
                var a = arcs[r[2]].S; double sw = 0;
                for (int i = r[0]; i != r[1]; i = (i + 1) % m)
                {
                    var p1 = v[i]; var p2 = v[(i + 1) % m];
                    // Each step's angle is wrapped into (−π, π]; the steps are shorter than a half
                    // turn, so summing them gives a sweep that can exceed 2π in size without
                    // losing the direction.
                    double t = Math.Atan2(p2.Y - a.Cy, p2.X - a.Cx) - Math.Atan2(p1.Y - a.Cy, p1.X - a.Cx);
                    while (t > Math.PI) t -= 2 * Math.PI; while (t <= -Math.PI) t += 2 * Math.PI;
                    sw += t;
                }
                var arc = Seg.Arc(a.Cx, a.Cy, a.R, Math.Atan2(p.Y - a.Cy, p.X - a.Cx), sw);
                // Endpoints are set to the fitted corners rather than recomputed from the angles,
                // so neighbouring segments meet exactly.
                arc.X0 = p.X; arc.Y0 = p.Y; arc.X1 = q.X; arc.Y1 = q.Y;
                o.Add(arc);
            }
        }
        // Line runs come out one edge per Clipper step; Clean fuses the collinear ones back into
        // single lines.
        return Clean(o);
    }

    static double SignedAreaPoly(XY[] v)
    {
        double s = 0;
        for (int i = 0; i < v.Length; i++)
        {
            var p = v[i]; var q = v[(i + 1) % v.Length];
            s += p.X * q.Y - q.X * p.Y;
        }
        return s / 2;
    }

    /// <summary>A run's supporting primitive: its source arc, else the source line that the run's
    /// last or first edge lies on, else the run's last edge itself (null when that is empty).</summary>
    static Seg? Support(int[] run, XY[] v, List<Src> arcs, List<Src> srcs)
    {
        if (run[2] >= 0) return arcs[run[2]].S;
        int m = v.Length; int first = run[0], last = (run[1] + m - 1) % m;
        foreach (var i in new[] { last, first })
        {
            var p = v[i]; var q = v[(i + 1) % m];
            foreach (var src in srcs)
            {
                if (src.S.IsArc) continue;
                var ls = src.S;
                double sx = ls.X1 - ls.X0, sy = ls.Y1 - ls.Y0, sl = Math.Sqrt(sx * sx + sy * sy);
                if (sl < 1e-9) continue;
                double d0 = Math.Abs((p.X - ls.X0) * sy - (p.Y - ls.Y0) * sx) / sl;
                double d1 = Math.Abs((q.X - ls.X0) * sy - (q.Y - ls.Y0) * sx) / sl;
                if (d0 < Sag && d1 < Sag) return ls;
            }
        }
        var e0 = v[last]; var e1 = v[(last + 1) % m];
        if (Math.Abs(e0.X - e1.X) + Math.Abs(e0.Y - e1.Y) < 1e-9) return null;
        return Seg.Line(e0.X, e0.Y, e1.X, e1.Y);
    }

    /// <summary>Per-segment Green's-theorem integrals by 8-point Gauss–Legendre quadrature (arcs in
    /// pieces of at most π/8): area, first moments and second moments.</summary>
    static double[] Green(Seg s)
    {
        var sums = new double[6];   // A, Cx·A, Cy·A, Ix, Iy, Ixy
        // Arcs are integrated in pieces of at most π/8 so the fixed 8-point rule stays accurate; a
        // 3π/2 arc gives 12 pieces, a line always 1.
        int n = s.IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 8))) : 1;
        for (int k = 0; k < n; k++)
            for (int i = 0; i < GX.Length; i++)
            {
                // t maps each Gauss node from [−1,1] into piece k of n along the whole segment; w
                // halves the weight for that interval change and divides by n for the piece's
                // share.
                double t = (k + (GX[i] + 1) / 2) / n;
                double w = GW[i] / 2 / n, x, y, dx, dy;
                if (s.IsArc)
                {
                    double a = s.A0 + t * s.Sw;
                    x = s.Cx + s.R * Math.Cos(a); y = s.Cy + s.R * Math.Sin(a);
                    // The derivative is taken against t over [0,1], so it carries the factor Sw; a
                    // clockwise arc (negative Sw) therefore integrates with the sign of its
                    // direction.
                    dx = -s.R * Math.Sin(a) * s.Sw; dy = s.R * Math.Cos(a) * s.Sw;
                }
                else { x = s.X0 + t * (s.X1 - s.X0); y = s.Y0 + t * (s.Y1 - s.Y0); dx = s.X1 - s.X0; dy = s.Y1 - s.Y0; }
                sums[0] += w * 0.5 * (x * dy - y * dx);
                sums[1] += w * 0.5 * x * x * dy;
                sums[2] += -w * 0.5 * y * y * dx;
                sums[3] += -w * y * y * y / 3 * dx;
                sums[4] += w * x * x * x / 3 * dy;
                sums[5] += w * 0.5 * x * x * y * dy;
            }
        return sums;
    }

    /// <summary>Area properties of a set of faces in the XY plane. The principal axes are the
    /// eigenvectors of the second-moment tensor at the centroid (mm^4).</summary>
    public sealed class Props
    {
        public double Area, Perimeter, X0, Y0, X1, Y1;
        public double Cx, Cy, Ix, Iy, Ixy, I1, I2;   // centre of area; second moments at it (mm^4)
        public XY D1, D2;                            // I1's and I2's eigenvectors (unit)
    }

    /// <summary>Closed-form area, perimeter, bounds, centroid and second moments over all faces,
    /// arcs included exactly.</summary>
    public static Props Compute(IEnumerable<List<List<Seg>>> faces)
    {
        var r = new Props { X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue };
        var sums = new double[6];
        foreach (var f in faces)
        {
            // OrientFace makes the outer counter-clockwise and the holes clockwise, so Green's
            // sums subtract the holes.
            var loops = OrientFace(f);   // holes counter-rotate to the outer so they subtract
            foreach (var l in loops)
                foreach (var s in l)
                {
                    var g = Green(s);
                    for (int i = 0; i < 6; i++) sums[i] += g[i];
                }
            r.Perimeter += Perimeter(loops);
            // Only the outer loop sets bounds, because holes lie inside it.
            var b = Bounds(loops[0]);
            r.X0 = Math.Min(r.X0, b[0]); r.Y0 = Math.Min(r.Y0, b[1]);
            r.X1 = Math.Max(r.X1, b[2]); r.Y1 = Math.Max(r.Y1, b[3]);
        }
        r.Area = sums[0];
        // With zero or negative net area, the centroid and moments stay zero rather than dividing
        // by the area.
        if (r.Area <= 0) return r;
        r.Cx = sums[1] / r.Area; r.Cy = sums[2] / r.Area;
        r.Ix = sums[3]; r.Iy = sums[4]; r.Ixy = sums[5];
        // The sums are about the origin; the parallel-axis shift A·c² moves them to the centroid.
        // Ixy enters negated, the off-diagonal of the inertia tensor.
        double A = r.Ix - r.Area * r.Cy * r.Cy, B = r.Iy - r.Area * r.Cx * r.Cx,
               C = -(r.Ixy - r.Area * r.Cx * r.Cy);
        // Eigenvalues of the 2×2 tensor [[A, C], [C, B]]: with A = 4, B = 2, C = 0 this gives mean
        // 3, diff 1, so I1 = 2 and I2 = 4.
        double mean = (A + B) / 2, diff = Math.Sqrt((A - B) * (A - B) / 4 + C * C);
        r.I1 = mean - diff; r.I2 = mean + diff;
        // With no off-diagonal term the axes are already principal; I1 is the smaller moment, so
        // D1 follows the smaller of A and B.
        if (Math.Abs(C) < 1e-12 * Math.Max(1, Math.Abs(A) + Math.Abs(B)))   // already principal
        {
            r.D1 = A <= B ? new XY(1, 0) : new XY(0, 1);
            r.D2 = A <= B ? new XY(0, 1) : new XY(1, 0);
        }
        else
        {
            // (C, I1 − A) solves the first row of (T − I1)·d = 0; it cannot vanish here because C
            // is non-zero on this branch.
            var (p, q) = (C, r.I1 - A);   // stationarity: a component ∝ (c, I1 − a)
            double len = Math.Sqrt(p * p + q * q);
            r.D1 = new XY(p / len, q / len);
            r.D2 = new XY(-q / len, p / len);   // perpendicular, right-handed
        }
        return r;
    }

    /// <summary>A REGION entity carrying the faces as ACIS data; null when they cannot be
    /// written.</summary>
    public static ACadSharp.Entities.Region Make(List<List<List<Seg>>> faces)
    {
        var sat = AcisWriter.RegionSegs(faces);
        return sat == null ? null : new ACadSharp.Entities.Region { AcisData = sat };
    }
}
