using ACadSharp;
using ACadSharp.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>Temporary editable distance dimensions around the selected element (door, wall,
/// column, furniture, grid axis). Editing one moves that element so the measured distance
/// becomes the typed value.</summary>
public static class KtTempDims
{
    /// <summary>The entity a hosted door's opening points at (KT_HOST), or null when that entity
    /// is gone.</summary>
    public static Entity? HostSource(CadDocument doc, Entity d)
    {
        // A handle of 0 means the door carries no host; a host that was erased has a null Document
        // and is treated as missing too.
        var h = Kx.Handle(d, "KT_HOST");
        return h != 0 && doc.TryGetCadObject<CadObject>(h, out var o) && o is Entity e && e.Document != null
            ? e : null;
    }

    /// <summary>Distance of (x, y) along `s` = [ax,ay,bx,by] from its start, projected onto it.</summary>
    private static double Param(double[] s, double x, double y)
    {
        double ax = s[2] - s[0], ay = s[3] - s[1], l = Math.Sqrt(ax * ax + ay * ay);
        // Divides by the segment length, so the result is in drawing units along the segment, not
        // a 0..1 fraction. A zero-length segment yields 0.
        return l < 1e-12 ? 0 : ((x - s[0]) * ax + (y - s[1]) * ay) / l;
    }
    private static double Off(double[] s, double x, double y)  // perpendicular distance from seg line
    {
        double ax = s[2] - s[0], ay = s[3] - s[1], l = Math.Sqrt(ax * ax + ay * ay);
        // A degenerate segment falls back to the plain point distance from its start, so the depth
        // test below still works.
        return l < 1e-12 ? Math.Sqrt((x-s[0])*(x-s[0])+(y-s[1])*(y-s[1])) : Math.Abs((x-s[0])*ay-(y-s[1])*ax)/l;
    }
    private static List<double[]> Edges(Entity src, double[] foot, out double mx, out double my, out double depth)
    {
        // Reads foot as four corners [x0,y0,x1,y1,x2,y2,x3,y3]: corner 0→1 runs along the opening
        // and 0→3 across it, so depth is the opening's thickness.
        double ang = Math.Atan2(foot[3] - foot[1], foot[2] - foot[0]);
        depth = Math.Sqrt((foot[6]-foot[0])*(foot[6]-foot[0]) + (foot[7]-foot[1])*(foot[7]-foot[1]));
        // Midpoint of the diagonal 0→2, which is the footprint centre for a rectangle.
        mx = (foot[0] + foot[4]) / 2; my = (foot[1] + foot[5]) / 2;
        var edges = new List<double[]>();
        foreach (var F in KtEdit.Loops(src))
        {
            int n = F.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var s = new double[] { F[2*i], F[2*i+1], F[2*j], F[2*j+1] };
                double l = Math.Sqrt((s[2]-s[0])*(s[2]-s[0]) + (s[3]-s[1])*(s[3]-s[1]));
                // Keeps only host edges parallel to the opening (sin of the angle difference is
                // about 0, either direction), not too short, and lying within one depth of the
                // door centre.
                if (l <= 1e-6 || Math.Abs(Math.Sin(Math.Atan2(s[3]-s[1], s[2]-s[0])-ang)) >= 1e-6 || Off(s, mx, my) > depth + 1e-6) continue;
                double t = Param(s, mx, my);
                // The centre must project strictly inside the edge, so parallel edges beside the
                // door are dropped.
                if (t <= 0 || t >= l) continue;
                edges.Add(s);
            }
        }
        return edges;
    }
    #region door temp dims

    /// <summary>
    /// Two dims for a hosted door: the gap from the previous stop to the opening's near side, and
    /// the gap from its far side to the next stop, both measured along one host face.
    /// </summary>
    public static List<TempDim>? Of(CadDocument doc, Insert d)
    {
        var src = HostSource(doc, d);
        if (src == null) return null;
        var foot = KtEdit.Footprint(d, 0, out _);
        if (foot == null) return null;
        var edges = Edges(src, foot, out var mx, out var my, out var depth);
        if (edges.Count == 0) return null;
        // With several candidate faces, the shortest one is used as the reference face.
        var seg = edges.OrderBy(s => (s[2]-s[0])*(s[2]-s[0]) + (s[3]-s[1])*(s[3]-s[1])).First();
        // Orients the face so it runs toward +X, or toward +Y when vertical, so "left" and "right"
        // are fixed regardless of how the loop was drawn.
        if (seg[2] - seg[0] < -1e-9 || (Math.Abs(seg[2]-seg[0]) <= 1e-9 && seg[3] < seg[1]))
            seg = new double[] { seg[2], seg[3], seg[0], seg[1] };
        double len = Math.Sqrt((seg[2]-seg[0])*(seg[2]-seg[0]) + (seg[3]-seg[1])*(seg[3]-seg[1]));
        double a = Math.Atan2(seg[3] - seg[1], seg[2] - seg[0]);
        // lo..hi is the opening's span along the face, from its two edge corners; U0 and W below
        // come from it.
        double lo = Math.Min(Param(seg, foot[0], foot[1]), Param(seg, foot[2], foot[3]));
        double hi = Math.Max(Param(seg, foot[0], foot[1]), Param(seg, foot[2], foot[3]));
        // a neighbouring door on the same face tightens both reference walls
        double fromMin = 0, toMax = len; string leftRef = "góc tường", rightRef = "góc tường";
        foreach (var o in doc.Entities.OfType<Insert>())
        {
            if (o == d || Kx.Handle(o, "KT_HOST") != src.Handle) continue;
            var f = KtEdit.Footprint(o, 0, out _);
            if (f == null) continue;
            double cx = (f[0]+f[4])/2, cy = (f[1]+f[5])/2;
            if (Off(seg, cx, cy) > depth + 1e-6) continue;
            double a0 = Math.Min(Param(seg, f[0], f[1]), Param(seg, f[2], f[3]));
            double a1 = Math.Max(Param(seg, f[0], f[1]), Param(seg, f[2], f[3]));
            string code = Code(o);
            // Only doors wholly on the near side count (end within 1e-6 of lo); the closest such
            // end becomes the left stop.
            if (a1 <= lo + 1e-6 && a1 > fromMin) { fromMin = a1; leftRef = "cửa " + code; }
            if (a0 >= hi - 1e-6 && a0 < toMax) { toMax = a0; rightRef = "cửa " + code; }
        }
        double nx = -Math.Sin(a), ny = Math.Cos(a);
        double cxm = seg[0] + Math.Cos(a) * (lo + hi) / 2, cym = seg[1] + Math.Sin(a) * (lo + hi) / 2;
        // Flips the normal so it points from the host centre toward the door's own centre along
        // the face, which sets the side the dims are drawn on.
        if (nx * (cxm - mx) + ny * (cym - my) < 0) { nx = -nx; ny = -ny; }
        return new List<TempDim>
        {
            new() { Door = d, Host = src, Seg = seg, SegLen = len, A = a, From = fromMin, To = lo,
                    Left = true, U0 = lo, W = hi - lo, Nx = nx, Ny = ny, RefWhat = leftRef },
            new() { Door = d, Host = src, Seg = seg, SegLen = len, A = a, From = hi, To = toMax,
                    Left = false, U0 = lo, W = hi - lo, Nx = nx, Ny = ny, RefWhat = rightRef },
        };
    }

    private static string Code(Insert o)
    {
        var v = Kx.Values(o, "KT_DOOR");
        // Uses the door's code when the first KT_DOOR value is a non-empty string, otherwise the
        // entity handle in hex.
        return v.Count > 0 && v[0] is string s && s.Length > 0 ? s : o.Handle.ToString("X");
    }

    #endregion

    #region finish-zone dimensions

    private const double Reach = 8000;   // longest ray cast; also how far the obstacle search box grows

    /// <summary>Opaque obstacle rings near the dim area: wall members as their outer
    /// boundary (with their finishes), each column as one piece — so a finish dim stops at
    /// whatever the eye would stop at (wall face, column face).</summary>
    private static List<List<double[]>> Obstacles(CadDocument doc, double[] box, Entity? skip)
    {
        var obs = new List<List<double[]>>();
        var model = KtModel.Build(doc);
        // Reference comparison: each entity becomes one obstacle at most, even when reached as a
        // wall and again as a finish.
        var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        void Add(Entity? e)
        {
            if (e == null || e.Document == null || e == skip || !seen.Add(e)) return;
            var b = KtModel.Box(e);
            // Drops anything whose box misses the search box, which keeps the ray casts cheap.
            if (b == null || b[2] < box[0] || b[0] > box[2] || b[3] < box[1] || b[1] > box[3])
                return;
            List<double[]>? rings;
            // Columns supply their own loops so a column counts as one piece; other entities
            // supply their boundary loops.
            if (string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase))
                rings = KtColumns.ColLoops(e, out _);
            else
                rings = KtEdit.Loops(e);
            if (rings != null && rings.Count > 0) obs.Add(rings);
        }
        foreach (var e in doc.Entities)
        {
            // Hidden entities are skipped unless they are model sources, because a hidden source
            // still stands for real geometry.
            if (e.IsInvisible && !KtModel.IsSource(e)) continue;
            if (Kx.Has(e, "VNM_VIEW")) continue;
            if (KtModel.IsWall(e))
            {
                // When a split source exists it replaces this wall piece, so the ray stops at the
                // wall's full outer face and not at an opening gap.
                var host = KtDoors.SourceOf(doc, e);   // raw openingless split source if any
                if (host != null) { Add(host);
                    foreach (var fin in model.RefsTo(host, "KT_FINISH_BASE")) Add(fin); continue; }
                Add(e);
                foreach (var fin in model.RefsTo(e, "KT_FINISH_OWNER")) Add(fin);
            }
            else if (KtModel.IsColumn(e)
                || (e is Region && string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase)))
                Add(e);
        }
        return obs;
    }

    private static bool InsideAny(List<List<double[]>> obs, double x, double y)
    {
        foreach (var rings in obs)
        {
            bool inside = false;
            // Even-odd over the rings, so a point in a hole of a ring is outside.
            foreach (var F in rings) if (KtWalls.Inside(F, x, y)) inside = !inside;
            if (inside) return true;
        }
        return false;
    }

    /// <summary>Distance from a point travelling along a unit direction to the first
    /// obstacle edge it crosses (any ring edge blocks; hits within 0.5 or past
    /// <see cref="Reach"/> are ignored); -1 when the direction meets nothing.</summary>
    private static double Cast(List<List<double[]>> obs, double px, double py, double ux, double uy)
    {
        double best = -1;
        foreach (var rings in obs)
        foreach (var F in rings)
        {
            int n = F.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double ax = F[2*i], ay = F[2*i+1], ex = F[2*j] - ax, ey = F[2*j+1] - ay;
                // Parallel edges cannot be crossed and are skipped, which also avoids dividing by
                // zero.
                double den = ux * ey - uy * ex;
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((ax - px) * ey - (ay - py) * ex) / den;
                double s = ((ax - px) * uy - (ay - py) * ux) / den;
                // s in 0..1 keeps the hit on the edge itself; t above 0.5 ignores the face the ray
                // starts on.
                if (s < -1e-9 || s > 1 + 1e-9 || t <= 0.5 || t > Reach) continue;
                if (best < 0 || t < best) best = t;
            }
        }
        return best;
    }

    /// <summary>Which kind of face a found dimension ends on: a structural column (near one of
    /// its footprint vertices) or a wall.</summary>
    private static string WhatAt(CadDocument doc, double x, double y)
    {
        foreach (var e in doc.Entities)
        {
            if (!KtModel.IsColumn(e) && !(e is Region && string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase))) continue;
            var rings = KtColumns.ColLoops(e, out _);
            if (rings != null) foreach (var f in rings)
                for (int i = 0; i + 3 < f.Length; i += 2)   // near a vertex = on the piece's edge
                { double dx = f[i] - x, dy = f[i+1] - y; if (dx*dx + dy*dy < 1e6) return "cột"; }
        }
        return "tường";   // anything else is a wall face
    }

    /// <summary>One dimension measured FROM a face (a → b) outward along (ux, uy) to the
    /// nearest obstacle (wall, opening reveal, column).</summary>
    private static TempDim? FaceDim(CadDocument doc, List<List<double[]>> obs, Entity elem,
        double ax, double ay, double bx, double by, double ux, double uy, double[]? box)
    {
        // a few sample points along the face; a point whose first step lands inside an
        // obstacle is skipped, and the sample with the shortest hit wins
        double best = -1, px = 0, py = 0;
        // The midpoint is tried first, so when samples tie the centred one is kept (later ones
        // must be shorter by more than 1e-6).
        foreach (double f in new double[] { 0.5, 0.3, 0.7, 0.1, 0.9 })
        {
            double qx = ax + (bx - ax) * f, qy = ay + (by - ay) * f;
            // One unit out from the face must be clear; otherwise the ray would start inside the
            // element or a neighbour and measure its inner side.
            if (InsideAny(obs, qx + ux, qy + uy)) continue;   // never inward through its own ring
            double t2 = Cast(obs, qx, qy, ux, uy);
            if (t2 < 0) continue;
            // The shortest hit over all samples wins, so the dim reports the tightest gap in front
            // of the face.
            if (best < 0 || t2 < best - 1e-6) { best = t2; px = qx; py = qy; }
        }
        if (best < 0) return null;
        double a = Math.Atan2(uy, ux);
        return new TempDim
        {
            Kind = 1, Elem = elem,
            Seg = new double[] { px, py, px + ux * best, py + uy * best }, SegLen = best, A = a,
            From = 0, To = best, Nx = -uy, Ny = ux, OffPx = 0, StretchBox = box,
            RefWhat = WhatAt(doc, px + ux * best, py + uy * best)
        };
    }

    /// <summary>The edges of a four-corner ring, each as [ax,ay,bx,by,nx,ny] with its outward
    /// unit normal.</summary>
    private static List<double[]> RectFaces(double[][] c)
    {
        // The centroid decides which way each edge normal points, so the ring's winding direction
        // does not matter.
        double cxm = c.Average(p => p[0]), cym = c.Average(p => p[1]);
        var outs = new List<double[]>();
        for (int i = 0; i < 4; i++)
        {
            var A = c[i];
            var B = c[(i + 1) % 4];
            double l = Math.Sqrt((B[0]-A[0])*(B[0]-A[0]) + (B[1]-A[1])*(B[1]-A[1]));
            if (l < 1e-6) continue;
            // Right-hand perpendicular of A→B; it is flipped below whenever it points back toward
            // the centre.
            double nx = (B[1]-A[1]) / l, ny = -(B[0]-A[0]) / l;
            double mx = (A[0]+B[0]) / 2, my = (A[1]+B[1]) / 2;
            if (nx * (mx - cxm) + ny * (my - cym) < 0) { nx = -nx; ny = -ny; }
            outs.Add(new double[] { A[0], A[1], B[0], B[1], nx, ny });
        }
        return outs;
    }

    private static double[] Grow(double[] b, double d) => new double[] { b[0] - d, b[1] - d, b[2] + d, b[3] + d };

    /// <summary>The rectangle dim set shared by rectangular columns and furniture: one dim per
    /// face, cast against the document's obstacles.</summary>
    private static List<TempDim>? BoxDims(CadDocument doc, Entity elem, double[][] corners, double cx, double cy, double r)
    {
        var bb = new double[] { corners.Min(p => p[0]), corners.Min(p => p[1]),
                                corners.Max(p => p[0]), corners.Max(p => p[1]) };
        // The box is grown by Reach so every obstacle a ray could hit is collected; the element
        // itself is excluded so it does not block its own rays.
        var obs = Obstacles(doc, Grow(bb, Reach), elem);
        var dims = new List<TempDim>();
        foreach (var o in RectFaces(corners))
        {
            var dim = FaceDim(doc, obs, elem, o[0], o[1], o[2], o[3], o[4], o[5], null);
            if (dim != null) dims.Add(dim);
        }
        return dims;
    }

    /// <summary>Temp dims for whatever is selected: a hosted door, a grid axis, a wall (a picked
    /// finish hatch resolves to its owner first), a column (circle or rectangle) or a piece of
    /// furniture; null for anything else.</summary>
    public static List<TempDim>? OfAny(CadDocument doc, Entity sel, double? pickX = null, double? pickY = null)
    {
        // A hosted door is handled before the furniture check further down, which would also
        // accept it as an Insert.
        if (sel is Insert dOpening && Kx.Has(dOpening, "KT_HOST")) return Of(doc, dOpening);   // door → its own dims first
        if (sel is Line gl && Kx.Has(gl, "DALMERIX_GRID")) return GridDims(doc, sel, pickX, pickY);
        // a pick on a finish hatch resolves to its owner so that element gets its dims
        if (sel is Hatch && Kx.Has(sel, "KT_OWNER")
            && doc.TryGetCadObject<CadObject>(Kx.Handle(sel, "KT_OWNER"), out var fo) && fo is Entity osel)
            sel = osel;
        if (KtModel.IsWall(sel) && !Kx.Has(sel, "VNM_VIEW")) return WallDims(doc, sel, pickX, pickY);
        if (KtModel.IsColumn(sel) || sel is Region r && string.Equals(r.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase))
        {
            var circ = sel as Circle;
            List<List<double[]>>? obs;
            if (circ != null)
                obs = Obstacles(doc, Grow(new double[] { circ.Center.X, circ.Center.Y, circ.Center.X, circ.Center.Y }, Reach + circ.Radius), sel);
            else
            {
                var rings = KtColumns.ColLoops(sel, out _);
                // Only a single four-corner ring (8 numbers) counts as rectangular; other shapes
                // get no dims.
                if (rings == null || rings.Count != 1 || rings[0].Length != 8) return null;
                var ring = new double[4][]; for (int i = 0; i < 4; i++) ring[i] = new double[] { rings[0][2*i], rings[0][2*i+1] };
                return BoxDims(doc, sel, ring, ring.Average(p => p[0]), ring.Average(p => p[1]), 0);
            }
            var dims = new List<TempDim>();
            foreach (var dir in new double[][] { new double[]{1,0}, new double[]{-1,0}, new double[]{0,1}, new double[]{0,-1} })
            {
                double sx = circ!.Center.X + dir[0] * circ.Radius, sy = circ.Center.Y + dir[1] * circ.Radius;
                // A zero-length face: the ray starts at one rim point in each axis direction.
                var dim = FaceDim(doc, obs!, sel, sx, sy, sx, sy, dir[0], dir[1], null);
                if (dim != null) dims.Add(dim);
            }
            return dims;
        }
        // generic furniture: the dim box is the plan footprint (rotated, this instance's scale)
        if (sel is Insert ins && sel is not TableEntity && !Kx.Has(sel, "VNM_VIEW")
            && (KtSchedules.IsFurniture(ins) || Kx.Has(ins, "LORLEFEN_FAM")))
        {
            var box = KtFurn3D.PlanBox(ins);
            if (box == null) return null;
            double cs = Math.Cos(ins.Rotation), sn = Math.Sin(ins.Rotation);
            // Maps block-local plan-box corners to world space: scale first, then rotate, then
            // translate by the insert point.
            Func<double, double, double[]> tf = (x, y) =>
            {
                double sx = x * ins.XScale, sy = y * ins.YScale;
                return new[] { ins.InsertPoint.X + sx * cs - sy * sn, ins.InsertPoint.Y + sx * sn + sy * cs };
            };
            var c = new double[][] { tf(box[0], box[1]), tf(box[2], box[1]), tf(box[2], box[3]), tf(box[0], box[3]) };
            return BoxDims(doc, sel, c, c.Average(p => p[0]), c.Average(p => p[1]), 0);
        }
        return null;
    }

    /// <summary>Wall: two face dims off the wire segment nearest the pick (or the longest one
    /// without a pick) — the left face at lateral +TotHi and the right face at lateral −TotLo —
    /// each cast outward to the nearest obstacle. A skewed segment of a multi-segment wall is
    /// view-only.</summary>
    private static List<TempDim>? WallDims(CadDocument doc, Entity wall, double? pickX, double? pickY)
    {
        var model = KtModel.Build(doc);
        bool curved;
        var comps = KtWallTypes.CompsOf(doc, model, wall, out curved);
        if (comps.Count == 0) return null;
        double qx = pickX ?? 0, qy = pickY ?? 0;
        bool havePt = pickX != null;
        // nearest segment to the pick point seeds the frame
        WallComp? comp = null;
        int ci = -1; double bestD = double.MaxValue, segLen = 0;
        foreach (var c in comps)
        {
            int vn = c.Pts.Count, segs = c.Closed ? vn : vn - 1;
            for (int k = 0; k < segs; k++)
            {
                var p0 = c.Pts[k]; var p1 = c.Pts[(k + 1) % vn];
                double L = Math.Sqrt(Math.Pow(p1.X - p0.X, 2) + Math.Pow(p1.Y - p0.Y, 2));
                if (L < 1e-6) continue;
                double whx = (p1.X - p0.X) / L, why = (p1.Y - p0.Y) / L;
                // Projection of the pick onto the segment, clamped to its ends, so the distance is
                // to the nearest point on the segment.
                double tt = Math.Max(0, Math.Min(L, (qx - p0.X) * whx + (qy - p0.Y) * why));
                double dd = havePt ? Math.Sqrt(Math.Pow(p0.X + whx * tt - qx, 2) + Math.Pow(p0.Y + why * tt - qy, 2))
                    : -L;   // no point: the longest segment wins
                if (dd < bestD) { bestD = dd; comp = c; ci = k; segLen = L; }
            }
        }
        if (comp == null) return null;
        var pts = comp.Pts;
        var P0 = pts[ci]; var P1 = pts[(ci + 1) % pts.Count];
        double vx = (P1.X - P0.X) / segLen, vy = (P1.Y - P0.Y) / segLen;
        double nx = -vy, ny = vx;
        // Any segment not parallel to an axis is skewed.
        bool skewed = Math.Abs(vx) > 1e-6 && Math.Abs(vy) > 1e-6;
        // a skewed segment of a multi-segment wall — show but can't edit
        string? noEdit = skewed && !(pts.Count == 2 && !comp.Closed && comps.Count == 1)
            ? "Đoạn tường xiên của tường nhiều đoạn: kích thước tạm chỉ để xem (sửa: KEOTUONG / nắm đỉnh trục)" : null;
        var offs = KtWallTypes.Off(comp);
        // Pads by the widest component's offset plus 2, so the band covers every component's
        // faces.
        double dist = comps.Max(c => { var o = KtWallTypes.Off(c); return Math.Max(Math.Abs(o.TotLo), Math.Abs(o.TotHi)); }) + 2;
        Func<double, double, double[]> P = (al, of) => new[] { P0.X + vx * al + nx * of, P0.Y + vy * al + ny * of };
        // the segment's band, padded by the widest component, bounds the obstacle search
        var s = new[] { P(-dist, offs.TotLo - 1), P(segLen + dist, offs.TotLo - 1),
                        P(segLen + dist, offs.TotHi + 1), P(-dist, offs.TotHi + 1) };
        var fb = new double[] { s.Min(p => p[0]), s.Min(p => p[1]), s.Max(p => p[0]), s.Max(p => p[1]) };
        var obs = Obstacles(doc, Grow(fb, Reach), null);
        var dims = new List<TempDim>();
        // Skewed segments get no stretch box, so ApplyGap moves the wall rather than stretching
        // it.
        var wb = skewed ? null : fb;   // stretch box only for axis-aligned segments
        // face offsets PER SIDE: lateral +TotHi is the left face, lateral −TotLo the right one
        var a1 = P(0, offs.TotHi); var b1 = P(segLen, offs.TotHi);
        var left = FaceDim(doc, obs, wall, a1[0], a1[1], b1[0], b1[1], nx, ny, wb);
        if (left != null) dims.Add(left);
        var a2 = P(0, offs.TotLo); var b2 = P(segLen, offs.TotLo);
        var right = FaceDim(doc, obs, wall, a2[0], a2[1], b2[0], b2[1], -nx, -ny, wb);
        if (right != null) dims.Add(right);
        foreach (var d in dims) d.NoEdit = noEdit;
        return dims;
    }

    /// <summary>Grid axis: the spans to the neighbouring axes on either side, laid along a line
    /// through the pick point (clamped to the axis). Skew axes go to <see cref="SkewGridDims"/>.</summary>
    private static List<TempDim>? GridDims(CadDocument doc, Entity sel, double? pickX, double? pickY)
    {
        var ax = KtDatum.AxisOf(doc, sel);
        if (ax == null) return SkewGridDims(doc, sel, pickX, pickY);
        bool isX = ax.Dir == "X";
        var P = isX ? ax.G.X : ax.G.Y;
        var names = isX ? ax.G.NX : ax.G.NY;
        if (P.Count < 2) return null;
        var line = ax.L;
        double lo = isX ? Math.Min(line.StartPoint.Y, line.EndPoint.Y) : Math.Min(line.StartPoint.X, line.EndPoint.X);
        double hi = isX ? Math.Max(line.StartPoint.Y, line.EndPoint.Y) : Math.Max(line.StartPoint.X, line.EndPoint.X);
        // The dims run perpendicular to the axis, through the pick clamped to the axis line; an X
        // axis therefore clamps along Y.
        double at = isX ? pickY ?? (lo + hi) / 2 : pickX ?? (lo + hi) / 2;
        at = Math.Max(lo, Math.Min(hi, at));
        double org = isX ? ax.St.Ox : ax.St.Oy;
        double u0 = org + P[0], u1 = org + P[P.Count - 1];
        var seg = isX ? new double[] { u0, at, u1, at } : new double[] { at, u0, at, u1 };
        double a = isX ? 0 : Math.PI / 2;
        // A constant normal: +Y for X axes and −X for Y axes, which fixes the side the dims are
        // drawn on.
        double nx = isX ? 0 : -1, ny = isX ? 1 : 0;
        var dims = new List<TempDim>();
        int k = ax.I;
        // Positions are measured from the first axis, so From/To stay in 0..span across the whole
        // grid.
        Func<int, double> U = j => P[j] - P[0];
        if (k > 0)
            dims.Add(new TempDim { Kind = 2, Elem = sel, Seg = seg, SegLen = U(P.Count - 1), A = a,
                From = U(k - 1), To = U(k), Left = true, Nx = nx, Ny = ny, OffPx = 0,
                RefWhat = "trục " + names[k - 1], GStorey = ax.St.Name, GDir = ax.Dir, GName = ax.Name,
                GLim = k + 1 < P.Count ? U(k + 1) : double.NaN });
        if (k + 1 < P.Count)
            dims.Add(new TempDim { Kind = 2, Elem = sel, Seg = seg, SegLen = U(P.Count - 1), A = a,
                From = U(k), To = U(k + 1), Left = false, Nx = nx, Ny = ny, OffPx = 0,
                RefWhat = "trục " + names[k + 1], GStorey = ax.St.Name, GDir = ax.Dir, GName = ax.Name,
                GLim = k > 0 ? U(k - 1) : double.NaN });
        return dims;
    }

    /// <summary>Skew grid axis: the spans to its parallel neighbours, measured along the axis
    /// normal through the pick point (clamped to the axis).</summary>
    private static List<TempDim>? SkewGridDims(CadDocument doc, Entity sel, double? pickX, double? pickY)
    {
        var sr = KtDatum.SkewOf(doc, sel);
        if (sr == null || sr.Par.Count < 2) return null;
        var line = sr.L;
        double len = Math.Sqrt(Math.Pow(line.EndPoint.X - line.StartPoint.X, 2) + Math.Pow(line.EndPoint.Y - line.StartPoint.Y, 2));
        // The pick is projected onto the axis direction; pickY.Value assumes a Y pick is given
        // whenever an X pick is.
        double at = pickX.HasValue
            ? (pickX.Value - line.StartPoint.X) * sr.Ux + (pickY.Value - line.StartPoint.Y) * sr.Uy
            : len / 2;
        at = Math.Max(0, Math.Min(len, at));
        double px = line.StartPoint.X + sr.Ux * at, py = line.StartPoint.Y + sr.Uy * at;
        double s0 = sr.Par[0].Item1, s1 = sr.Par[sr.Par.Count - 1].Item1;
        // If the name is not found, k is -1 and only the second dim can appear.
        int k = sr.Par.FindIndex(q => q.Item2 == sr.Name);
        var seg = new double[] { px + sr.Nx * s0, py + sr.Ny * s0, px + sr.Nx * s1, py + sr.Ny * s1 };
        double a = Math.Atan2(sr.Ny, sr.Nx);
        Func<int, double> U = j => sr.Par[j].Item1 - s0;
        var dims = new List<TempDim>();
        if (k > 0)
            dims.Add(new TempDim { Kind = 2, Elem = sel, Seg = seg, SegLen = s1 - s0, A = a,
                From = U(k - 1), To = U(k), Left = true, Nx = -Math.Sin(a), Ny = Math.Cos(a), OffPx = 0,
                RefWhat = "trục " + sr.Par[k - 1].Item2, GStorey = sr.St.Name, GDir = "E", GName = sr.Name,
                GLim = k + 1 < sr.Par.Count ? U(k + 1) : double.NaN });
        if (k + 1 < sr.Par.Count)
            dims.Add(new TempDim { Kind = 2, Elem = sel, Seg = seg, SegLen = s1 - s0, A = a,
                From = U(k), To = U(k + 1), Left = false, Nx = -Math.Sin(a), Ny = Math.Cos(a), OffPx = 0,
                RefWhat = "trục " + sr.Par[k + 1].Item2, GStorey = sr.St.Name, GDir = "E", GName = sr.Name,
                GLim = k > 0 ? U(k - 1) : double.NaN });
        return dims;
    }

    /// <summary>Grid dim: the selected axis moves so THIS span becomes the value; the other
    /// axes stay. The axis is re-resolved from the current doc by name when the captured line
    /// went stale (undo/redo). Refused below 1 mm or when the axis would reach or pass the
    /// neighbouring axis on the other side.</summary>
    private static string? ApplyGrid(CadEditor ed, TempDim t, double value)
    {
        // Written as !(value >= 1) so that NaN is refused as well.
        if (!(value >= 1)) return "Khoảng cách giữa hai trục phải ≥ 1 mm";
        var line = t.Elem as Line;
        // After undo or redo the captured line may no longer be in the document, so the axis is
        // looked up again by storey, direction and name.
        if (line == null || line.Document == null)
            line = KtDatum.FindAxis(ed.Doc, t.GStorey, t.GDir, t.GName);
        if (line == null) return "Trục không còn trong bản vẽ";
        double anchor = t.Left ? t.To : t.From;         // the selected axis's current position
        // The left dim keeps its far stop fixed, so the selected axis sits at From + value; the
        // right dim keeps To, so it sits at To − value.
        double want = t.Left ? t.From + value : t.To - value;
        double d = want - anchor;
        if (Math.Abs(d) < 1e-9) return null;
        // Leaves at least 1 unit between the moved axis and the axis beyond it.
        if (!double.IsNaN(t.GLim) && (t.Left ? want >= t.GLim - 1 : want <= t.GLim + 1))
            return "Trục " + t.GName + " sẽ vượt / trùng trục kề phía bên kia (khoảng tối đa "
                + PropModel.F(Math.Round(t.Left ? t.GLim - 1 - t.From : t.To - t.GLim - 1, 1)) + ")";
        ed.Begin("Dời trục " + t.GName + " theo kích thước tạm");
        // X and Y axes move along one axis only; a skew axis moves along the dim direction A.
        try { ed.Move(new List<Entity> { line }, t.GDir == "X" ? d : t.GDir == "Y" ? 0 : d * Math.Cos(t.A),
                                                 t.GDir == "Y" ? d : t.GDir == "X" ? 0 : d * Math.Sin(t.A)); }
        finally { ed.End(); }
        return null;
    }

    /// <summary>Face dim: moves the element (with everything tied to it) along the dim so the
    /// distance becomes the value; a wall also drags its joins along. With a stretch box the
    /// box is stretched instead.</summary>
    private static string? ApplyGap(CadEditor ed, TempDim t, double value)
    {
        // Also refuses NaN.
        if (!(value >= 0)) return "Khoảng cách phải ≥ 0";
        // A larger value means a smaller move toward the obstacle; df is positive when the gap
        // shrinks, so the element moves along A, which points toward the obstacle.
        double df = t.Value - value;
        if (Math.Abs(df) < 1e-9) return null;
        double dx = Math.Cos(t.A) * df, dy = Math.Sin(t.A) * df;
        if (t.Elem == null || t.Elem.Document == null) return "Cấu kiện không còn trong bản vẽ";
        if (t.StretchBox != null)
        {
            var stretched = KtEdit.Stretch(ed, t.StretchBox, dx, dy);
            // Stretch messages starting with "Không" are errors and are passed on; any other
            // result counts as success.
            return stretched == null || stretched.StartsWith("Không") ? stretched : null;
        }
        // base wall moves with tied joints
        bool wall = KtModel.IsWall(t.Elem) || KtModel.IsSource(t.Elem);
        var host = wall ? KtDoors.SourceOf(ed.Doc, t.Elem) ?? t.Elem : null;
        // The host loops are captured before the move, so the joins are found at the wall's old
        // position.
        var seed = wall ? KtEdit.Loops(host!) : null;
        // everything tied to the element moves with it
        var tied = KtModel.Build(ed.Doc).Expand(new[] { t.Elem }, false);
        int j = 0; string? jErr = null;
        ed.Begin(wall ? "Dời tường theo kích thước tạm" : "Dời theo kích thước tạm");
        try
        {
            ed.Move(tied, dx, dy);
            if (wall) j = KtEdit.FollowJoins(ed, seed!, dx, dy, new HashSet<Entity>(tied, ReferenceEqualityComparer.Instance));
        }
        catch (Exception ex) { jErr = "Không dời được: " + ex.Message; }
        finally { ed.End(); }
        // The whole move is rolled back when the joins cannot follow, so no half-moved wall is
        // left.
        if (jErr != null) { ed.Undo(); return jErr; }
        LastJoins = j;
        return null;
    }

    /// <summary>Applies an edited temp dim. Face and grid dims go to their own handlers; a door
    /// dim slides the door along its host face, refused past the face ends or onto another
    /// door on the same wall.</summary>
    public static string? Apply(CadEditor ed, TempDim t, double value)
    {
        if (t.NoEdit != null) return t.NoEdit;
        if (t.Kind == 1) return ApplyGap(ed, t, value);
        if (t.Kind == 2) return ApplyGrid(ed, t, value);
        if (!(value >= 0)) return "Khoảng cách phải ≥ 0";
        // Converts the typed gap into the opening's new start along the face; a right dim counts
        // back from To and subtracts the width.
        double u0 = t.Left ? t.From + value : t.To - value - t.W;
        // Allows a 1e-3 tolerance at the ends of the face.
        if (u0 < -1e-3 || u0 + t.W > t.SegLen + 1e-3)
            return "Vị trí mới làm ô cửa vượt đầu đoạn / góc tường (khoảng tối đa "
                + PropModel.F(Math.Round(t.Left ? t.SegLen - t.W - t.From : t.To - t.W, 1)) + ")";
        var doc = ed.Doc;
        var foot = KtEdit.Footprint(t.Door, 0, out var err);
        if (foot == null) return err;
        double depth = Math.Sqrt((foot[6]-foot[0])*(foot[6]-foot[0]) + (foot[7]-foot[1])*(foot[7]-foot[1]));
        foreach (var o in doc.Entities.OfType<Insert>())
        {
            // Doors are re-scanned at apply time, so doors added after the dims were built are
            // also checked for overlap.
            if (o == t.Door || Kx.Handle(o, "KT_HOST") != t.Host!.Handle) continue;
            var f = KtEdit.Footprint(o, 0, out _);
            if (f == null) continue;
            if (Off(t.Seg, (f[0]+f[4])/2, (f[1]+f[5])/2) > depth + 1e-6) continue;
            double a0 = Math.Min(Param(t.Seg, f[0], f[1]), Param(t.Seg, f[2], f[3]));
            double a1 = Math.Max(Param(t.Seg, f[0], f[1]), Param(t.Seg, f[2], f[3]));
            // Intervals that only touch, within 1e-3, count as no overlap.
            if (Math.Max(u0, a0) + 1e-3 < Math.Min(u0 + t.W, a1))
                return "Vị trí mới chồng lên ô cửa " + Code(o) + " trên cùng tường";
        }
        double lat = u0 - t.U0;   // shift along the face
        if (Math.Abs(lat) < 1e-9) return null;   // flush — nothing to move
        double dx = Math.Cos(t.A) * lat, dy = Math.Sin(t.A) * lat;
        ed.Begin("Dời cửa theo kích thước tạm");
        try
        {
            ed.Move(new List<Entity> { t.Door }, dx, dy);
            // The host is rebuilt after the move, so its cut follows the opening's new position.
            KtEdit.RebuildHosts(ed, new[] { t.Host!.Handle });
            KtDoors.LabelSync(ed, t.Door, true);
        }
        finally { ed.End(); }
        return null;
    }

    /// <summary>Number of joins the last wall move followed.</summary>
    public static int LastJoins;

    #endregion
}
