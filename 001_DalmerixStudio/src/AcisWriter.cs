/*
 * Builds boundary-representation solids and planar regions, then writes them as binary record
 * streams or, for regions, as a text entity stream. The factory methods (Polyhedron, Prism,
 * Extrusion, Cone, Sphere, Torus, Revolve, Sweep, Loft) fill a Brep with vertices, edges and faces
 * whose loops hold signed 1-based edge references. Solid then gives every entity a record index,
 * links the records by those indices and hands the array to Pack, which adds the header and end
 * marker. Region, RegionSegs and RegionSat bypass Brep and write each planar face straight from 2D
 * loops. Check, PolyVolume, ExtrusionVolume and the MeshVolume methods test topology and volume,
 * the last by decoding written bytes through Acis3D.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

public static class AcisWriter
{
    /// <summary>
    /// Written into the header record of every record array and into the version string of both the
    /// binary header (Pack) and the text header (RegionSat).
    /// </summary>
    const string Asm = "228.0.0.65535";

    /// <summary>
    /// Each record is numbered before any is written, so every pointer, including forward ones, is
    /// known when its record is built. One body, one lump and one shell hold every face, so the
    /// whole Brep becomes a single shell.
    /// </summary>
    public static byte[] Solid(Brep b)
    {
        // ---- id topo -------------------------------------------- asmheader=0
        const int Body = 1, Lump = 2, Shell = 3;
        // Indices 0 to 3 are taken by the header, body, lump and shell, so the first face record
        // is index 4.
        int n = 4;
        // fId and fLoop are per-face record indices; lId holds each loop's record index and cId
        // each loop's coedge record indices, in the same nesting as Face.Loops.
        var fId = new int[b.F.Count]; var fLoop = new int[b.F.Count]; var lId = new List<int[]>(); var cId = new List<int[][]>();
        for (int f = 0; f < b.F.Count; f++)
        {
            // fLoop[f] is the index where the face's surface record is stored, directly after the
            // face record.
            fId[f] = n++; fLoop[f] = n++;
            var lp = b.F[f].Loops; int[] li = new int[lp.Count]; var ci = new int[lp.Count][];
            // Example: if face 0 has one loop of 4 edges, it gets face 4, surface 5, loop 6 and
            // coedges 7 to 10, and the next face starts at 11.
            for (int q = 0; q < lp.Count; q++) { li[q] = n++; ci[q] = new int[lp[q].Count]; for (int w = 0; w < lp[q].Count; w++) ci[q][w] = n++; }
            lId.Add(li); cId.Add(ci);
        }
        var eId = new int[b.E.Count]; var cuv = new int[b.E.Count];
        // An apex edge (Kind 2) gets no curve record; the -1 is later written as a null curve
        // pointer in its edge record.
        for (int i = 0; i < b.E.Count; i++) { eId[i] = n++; cuv[i] = b.E[i].Kind == 2 ? -1 : n++; }  // đỉnh cực: không curve
        var vId = new int[b.V.Count]; var pId = new int[b.V.Count];
        // Each vertex takes two consecutive records: the vertex and its point.
        for (int i = 0; i < b.V.Count; i++) { vId[i] = n++; pId[i] = n++; }

        // coedge kế tiếp/trước/đối nhau theo cạnh
        var rings = new List<int>[b.E.Count];
        for (int i = 0; i < b.E.Count; i++) rings[i] = new List<int>();
        // Loop entries are signed 1-based edge numbers, so Math.Abs(x) - 1 is the edge index. Each
        // ring collects, in face and loop order, the coedge records that use that edge; the rings
        // give the partner coedges and each edge's first coedge.
        for (int f = 0; f < b.F.Count; f++)
            for (int q = 0; q < b.F[f].Loops.Count; q++)
                for (int w = 0; w < b.F[f].Loops[q].Count; w++)
                    rings[Math.Abs(b.F[f].Loops[q][w]) - 1].Add(cId[f][q][w]);

        // Every slot from 0 to n - 1 gets a record in the passes below, and Pack writes them in
        // index order, so a record's position is its pointer value.
        var all = new Rec[n];
        // Built with Name rather than Head, so the header has no leading pointer and integer
        // fields.
        all[0] = new Rec().Name("asmheader").Ptr(-1).Int(-1).Str(Asm);
        all[Body] = new Rec().Head("body").Ptr(Lump).Ptr(-1).Ptr(-1);
        all[Lump] = new Rec().Head("lump").Ptr(-1).Ptr(Shell).Ptr(Body);
        // The shell points only at the first face; the other faces are reached through each face's
        // next-face pointer.
        all[Shell] = new Rec().Head("shell").Ptr(-1).Ptr(-1).Ptr(b.F.Count > 0 ? fId[0] : -1).Ptr(-1).Ptr(Lump);

        for (int f = 0; f < b.F.Count; f++)
        {
            var f0 = b.F[f];
            // Face fields: next face (-1 after the last), first loop (-1 when the face has no
            // loops, as with Sphere and Torus), owning shell, a null pointer, then its surface
            // record.
            all[fId[f]] = new Rec().Head("face").Ptr(f + 1 < b.F.Count ? fId[f + 1] : -1)
                .Ptr(f0.Loops.Count > 0 ? lId[f][0] : -1).Ptr(Shell).Ptr(-1).Ptr(fLoop[f])
                .Bool(f0.Rev)                       // sense
                .Bool(false);
            var s = new Rec();
            // Kind 0 writes a plane, 1 a cone, 2 a sphere, and any other kind a torus.
            switch (f0.Kind)
            {
                case 0: s.Head("plane-surface").Pos(f0.P[0], f0.P[1], f0.P[2]).Dir(f0.N[0], f0.N[1], f0.N[2]).Dir(f0.U[0], f0.U[1], f0.U[2]); break;
                // The three trailing values come from Brep.Cone: K[0] and K[1] are slope/q and 1/q
                // with q = sqrt(1 + slope²), and K[2] is the base radius; a cylinder (slope 0)
                // writes 0, 1, r.
                case 1: s.Head("cone-surface").Pos(f0.P[0], f0.P[1], f0.P[2]).Dir(f0.N[0], f0.N[1], f0.N[2]).Dir(f0.U[0], f0.U[1], f0.U[2])
                         .Dbl(1).Bool(false).Bool(false).Dbl(f0.K[0]).Dbl(f0.K[1]).Dbl(f0.K[2]); break;
                // A sphere writes its radius K[0] between the centre and the two directions, and U
                // comes before N here, unlike the plane and cone.
                case 2: s.Head("sphere-surface").Pos(f0.P[0], f0.P[1], f0.P[2]).Dbl(f0.K[0]).Dir(f0.U[0], f0.U[1], f0.U[2]).Dir(f0.N[0], f0.N[1], f0.N[2]); break;
                // A torus writes the two radii K[0] and K[1] between the axis N and the reference
                // direction U.
                default: s.Head("torus-surface").Pos(f0.P[0], f0.P[1], f0.P[2]).Dir(f0.N[0], f0.N[1], f0.N[2])
                              .Dbl(f0.K[0]).Dbl(f0.K[1]).Dir(f0.U[0], f0.U[1], f0.U[2]); break;
            }
            // The same five false flags close every surface kind.
            all[fLoop[f]] = s.Bool(false).Bool(false).Bool(false).Bool(false).Bool(false);
            for (int q = 0; q < f0.Loops.Count; q++)
            {
                var lp = f0.Loops[q]; int m = lp.Count;
                // Loops of one face are chained through their next pointers; the first coedge is
                // -1 for an empty loop.
                all[lId[f][q]] = new Rec().Head("loop")
                    .Ptr(q + 1 < f0.Loops.Count ? lId[f][q + 1] : -1)
                    .Ptr(m > 0 ? cId[f][q][0] : -1).Ptr(fId[f]);
                for (int w = 0; w < m; w++)
                {
                    int e = Math.Abs(lp[w]) - 1; int cl = cId[f][q][w];
                    // The partner is the next entry after this coedge in the edge's ring, wrapping
                    // round. With ring [12, 30], coedge 12 gets 30 and 30 gets 12; an edge used
                    // only once, such as an apex, gets -1.
                    var ring = rings[e]; int other = ring.Count > 1 ? ring[(ring.IndexOf(cl) + 1) % ring.Count] : -1;
                    // Next and previous wrap inside the loop: with m = 4, coedge w = 0 has
                    // previous index 3 and w = 3 has next index 0. The sense flag is set when the
                    // loop entry is negative, that is when the edge is traversed from V1 to V0.
                    all[cl] = new Rec().Head("coedge")
                        .Ptr(cId[f][q][(w + 1) % m]).Ptr(cId[f][q][(w + m - 1) % m])
                        .Ptr(other).Ptr(eId[e])
                        .Bool(lp[w] < 0)               // sense
                        .Ptr(lId[f][q]).Int(0).Ptr(-1);
                }
            }
        }
        for (int e = 0; e < b.E.Count; e++)
        {
            var e0 = b.E[e];
            // Edge fields: start vertex and parameter, end vertex and parameter, the first coedge
            // found in its ring, and its curve (-1 for an apex).
            all[eId[e]] = new Rec().Head("edge").Ptr(vId[e0.V0]).Dbl(e0.T0).Ptr(vId[e0.V1]).Dbl(e0.T1)
                .Ptr(rings[e].Count > 0 ? rings[e][0] : -1).Ptr(cuv[e]).Bool(false).Str("unknown");
            // A line writes its start point and unit direction. An arc writes its centre, its
            // normal and M (start point minus centre), with ratio 1, which makes the ellipse a
            // circle whose parameter 0 lies at the start vertex.
            if (e0.Kind == 0)
                all[cuv[e]] = new Rec().Head("straight-curve").Pos(e0.P[0], e0.P[1], e0.P[2]).Dir(e0.D[0], e0.D[1], e0.D[2]).Bool(false).Bool(false);
            else if (e0.Kind == 1)
                all[cuv[e]] = new Rec().Head("ellipse-curve").Pos(e0.P[0], e0.P[1], e0.P[2]).Dir(e0.N[0], e0.N[1], e0.N[2])
                    .Dir(e0.M[0], e0.M[1], e0.M[2]).Dbl(1).Bool(false).Bool(false);
        }
        for (int v = 0; v < b.V.Count; v++)
        {
            // The vertex points at the first edge that uses it; the integer is 0 when the vertex
            // is that edge's V0 and 1 otherwise. A vertex no edge touches gets a null edge
            // pointer. The search scans all edges for each vertex.
            int e0 = b.E.FindIndex(ce => ce.V0 == v || ce.V1 == v);
            all[vId[v]] = new Rec().Head("vertex").Ptr(e0 >= 0 ? eId[e0] : -1)
                .Int(e0 < 0 || b.E[e0].V0 == v ? 0 : 1).Ptr(pId[v]);
            all[pId[v]] = new Rec().Head("point").Pos(b.V[v][0], b.V[v][1], b.V[v][2]);
        }
        return Pack(all);
    }

    /// <summary>
    /// Đa diện tổng quát: đỉnh + mặt đa giác phẳng. Normal theo Newell, tâm thể = trung
    /// bình đỉnh. Cạnh chung giữa hai mặt được nhận diện theo chỉ số đỉnh.
    /// orient: đảo mặt có pháp trỏ vào trong.
    /// </summary>

    public static Brep Polyhedron(IList<double[]> pts, IList<int[]> faces, bool orient = false)
    {
        // Each face becomes a plane through the average of its vertices, with the Newell normal
        // and U along its first side. Its loop is made with Shared, so a side shared by two faces
        // becomes one edge: the first face to reach it gets +k and the other, walking it in the
        // opposite direction, gets -k.
        var b = new Brep();
        foreach (var p in pts) b.Pt(p[0], p[1], p[2]);
        var map = new Dictionary<long, int>();
        double[] c = new double[3];
        // c is the plain average of all vertices, used only by the orient test.
        foreach (var p in pts) c = Add(c, Mul(p, 1.0 / pts.Count));
        foreach (var raw in faces)
        {
            var q = raw;
            var pl = q.Select(i => b.V[i]).ToList();
            double[] nrm = Newell(pl);
            if (orient)
            {
                var fc = new double[3]; foreach (var p in pl) fc = Add(fc, Mul(p, 1.0 / pl.Count));
                var d = Sub(fc, c);
                // If the normal points back toward the body's vertex average (negative dot with
                // face centre minus c), the vertex order, the point list and the normal are all
                // reversed together, so the loop stays consistent with its normal.
                if (nrm[0] * d[0] + nrm[1] * d[1] + nrm[2] * d[2] < 0) { q = q.Reverse().ToArray(); pl.Reverse(); nrm = Mul(nrm, -1); }
            }
            var cen = new double[3]; foreach (var p in pl) cen = Add(cen, Mul(p, 1.0 / pl.Count));
            // Needs at least two vertices per face for the U direction; the surface origin is the
            // face's vertex average.
            var f = b.Plane(cen, nrm, Sub(pl[1], pl[0]));
            var loop = new List<int>();
            // Consecutive index pairs, wrapping from the last vertex back to the first, become the
            // loop's edge references.
            for (int i = 0; i < q.Length; i++) loop.Add(b.Shared(q[i], q[(i + 1) % q.Length], map));
            f.Loops.Add(loop);
        }
        return b;
    }

    /// <summary>
    /// Lăng trụ đáy đa giác phẳng [x0,y0, x1,y1, …] từ z0, cao h.
    /// </summary>

    public static Brep Prism(double[] xy, double z0, double h)
    {
        // a and t are the lower and upper heights, so a negative h builds the same solid: z0 = 5,
        // h = -2 gives a = 3 and t = 5.
        int n = xy.Length / 2;
        double a = Math.Min(z0, z0 + h), t = Math.Max(z0, z0 + h);
        var pts = new List<double[]>();
        for (int i = 0; i < n; i++) pts.Add(new[] { xy[2 * i], xy[2 * i + 1], a });
        for (int i = 0; i < n; i++) pts.Add(new[] { xy[2 * i], xy[2 * i + 1], t });
        // The bottom ring is listed backwards so that for a counter-clockwise xy its Newell normal
        // points down, and the top ring in order so its normal points up; Polyhedron is called
        // without orient, so the input's winding decides all face directions.
        var faces = new List<int[]> { Enumerable.Range(0, n).Reverse().ToArray(), Enumerable.Range(n, n).ToArray() };
        // Side quad i runs bottom i, bottom j, top j, top i; with j wrapping, the last quad closes
        // the ring.
        for (int i = 0; i < n; i++) { int j = (i + 1) % n; faces.Add(new[] { i, j, n + j, n + i }); }
        return Polyhedron(pts, faces);
    }

    /// <summary>
    /// Đùn đĩa: loops[0] là viền ngoài, các loop sau là lỗ.
    /// </summary>

    public static Brep Extrusion(List<List<Seg>> loops, double z0, double h)
    {
        // Bottom and top are shared planes that receive one loop per input loop, so holes become
        // inner loops of the same two faces. The plane origin is the centre of the outer loop's
        // bounding box.
        var b = new Brep();
        double a = Math.Min(z0, z0 + h), t = Math.Max(z0, z0 + h);
        var l0 = loops[0]; var bb = RegionOps.Bounds(l0);
        double ox = (bb[0] + bb[2]) / 2, oy = (bb[1] + bb[3]) / 2;
        var bot = b.Plane(new[] { ox, oy, a }, new[] { 0, 0, -1.0 }, new[] { -1.0, 0, 0 });
        var top = b.Plane(new[] { ox, oy, t }, new[] { 0, 0, 1.0 }, new[] { 1.0, 0, 0 });
        var zv = new[] { 0, 0, 1.0 };
        // Each loop is either a single full-circle arc, handled as a closed circle without a seam,
        // or a chain of lines and arcs in which each segment ends where the next begins.
        foreach (var lp in loops)
        {
            int m = lp.Count;
            if (m == 1 && lp[0].IsArc)
            {
                // The sign of the sweep sets the arc normal to +z or -z, so the circle turns the
                // same way as the input segment.
                var s = lp[0]; double sg = Math.Sign(s.Sw);
                int bp = b.Pt(s.X0, s.Y0, a), tp = b.Pt(s.X0, s.Y0, t);
                int ce0 = b.Arc(bp, bp, new[] { s.Cx, s.Cy, a }, new[] { 0, 0, sg }, 2 * Math.PI);
                int ce1 = b.Arc(tp, tp, new[] { s.Cx, s.Cy, t }, new[] { 0, 0, sg }, 2 * Math.PI);
                // Each closed circle is used once forward and once reversed: the bottom circle is
                // reversed in the bottom face and forward on the wall, and the top circle the
                // other way round, which keeps every edge's use count at 2 and its sign sum at 0,
                // as Check requires.
                bot.Loops.Add(new List<int> { -(ce0 + 1) });
                top.Loops.Add(new List<int> { ce1 + 1 });
                // A zero-slope Cone face is a cylinder of radius |start - centre|, and its Rev
                // flag is set when the arc is clockwise (Sw < 0).
                var cyl = b.Cone(new[] { s.Cx, s.Cy, a }, zv, new[] { s.X0 - s.Cx, s.Y0 - s.Cy, 0 }, 0, s.Sw < 0);
                cyl.Loops.Add(new List<int> { ce0 + 1 }); cyl.Loops.Add(new List<int> { -(ce1 + 1) });
                continue;
            }
            var bv = new int[m]; var tv = new int[m];
            // Only segment start points become vertices; a segment's end is taken as vertex j, the
            // next segment's start.
            for (int i = 0; i < m; i++) { bv[i] = b.Pt(lp[i].X0, lp[i].Y0, a); tv[i] = b.Pt(lp[i].X0, lp[i].Y0, t); }
            var be = new int[m]; var te = new int[m]; var ve = new int[m];
            for (int i = 0; i < m; i++)
            {
                int j = (i + 1) % m; var s = lp[i];
                if (s.IsArc)
                {
                    double sg = Math.Sign(s.Sw);
                    be[i] = b.Arc(bv[i], bv[j], new[] { s.Cx, s.Cy, a }, new[] { 0, 0, sg }, s.Sw);
                    te[i] = b.Arc(tv[i], tv[j], new[] { s.Cx, s.Cy, t }, new[] { 0, 0, sg }, s.Sw);
                }
                else { be[i] = b.Line(bv[i], bv[j]); te[i] = b.Line(tv[i], tv[j]); }
                // ve[i] is the vertical edge from bottom vertex i up to top vertex i.
                ve[i] = b.Line(bv[i], tv[i]);
            }
            var bloop = new List<int>();
            // The bottom loop takes the edges backwards and reversed, so it runs opposite to the
            // top loop, consistent with its -z normal.
            for (int i = m - 1; i >= 0; i--) bloop.Add(-(be[i] + 1));
            bot.Loops.Add(bloop);
            var tloop = new List<int>();
            for (int i = 0; i < m; i++) tloop.Add(te[i] + 1);
            top.Loops.Add(tloop);
            for (int i = 0; i < m; i++)
            {
                int j = (i + 1) % m; var s = lp[i];
                Brep.Face wall;
                if (s.IsArc)
                {
                    int sg = Math.Sign(s.Sw);
                    wall = b.Cone(new[] { s.Cx, s.Cy, a }, zv, new[] { s.X0 - s.Cx, s.Y0 - s.Cy, 0 }, 0, sg < 0);
                }
                else
                {
                    double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
                    // The wall normal (dy, -dx) lies to the right of the segment direction; for a
                    // counter-clockwise outer loop this points out of the solid.
                    wall = b.Plane(new[] { s.X0, s.Y0, a }, new[] { dy, -dx, 0 }, new[] { dx, dy, 0 });
                }
                // Wall loop: bottom edge i to j, up vertical j, top edge back from j to i, down
                // vertical i. Each vertical is then used +1 by one wall and -1 by its neighbour,
                // and each bottom and top edge once by its wall and once, with the opposite sign,
                // by a cap.
                wall.Loops.Add(new List<int> { be[i] + 1, ve[j] + 1, -(te[i] + 1), -(ve[i] + 1) });
            }
        }
        return b;
    }

    /// <summary>
    /// Khối nón tổng quát: r0 tại z0, r1 tại z0+h (r1 ≈ 0 ⇒ đỉnh nhọn).
    /// </summary>

    public static Brep Cone(double x, double y, double z0, double r0, double r1, double h)
    {
        // sg is the direction of h (a zero h counts as up) and H its size, so the slope (r1 - r0)
        // / H is measured along the axis zq, which points from the base toward the top.
        var b = new Brep();
        double sg = Math.Sign(h); if (sg == 0) sg = 1; double H = Math.Abs(h);
        var zq = new[] { 0, 0, sg }; var zm = new[] { 0, 0, -sg }; var xq = new[] { 1.0, 0, 0 };
        double zt = z0 + h;
        int p0 = b.Pt(x + r0, y, z0);
        // The base circle's normal zm points away from the top, matching the base plane's outward
        // normal.
        int ci = b.Arc(p0, p0, new[] { x, y, z0 }, zm, 2 * Math.PI);
        var bot = b.Plane(new[] { x, y, z0 }, zm, new[] { -1.0, 0, 0 });
        bot.Loops.Add(new List<int> { ci + 1 });
        // Example: r0 = 2, r1 = 1, h = 4 gives slope -0.25, so Brep.Cone stores K = [-0.2425,
        // 0.9701, 2].
        var side = b.Cone(new[] { x, y, z0 }, zq, new[] { r0, 0, 0 }, (r1 - r0) / H, false);
        side.Loops.Add(new List<int> { -(ci + 1) });
        // Any top radius at or below 1e-9 is treated as zero and closes the side at a single
        // point.
        if (r1 > 1e-9)
        {
            int p1 = b.Pt(x + r1, y, zt);
            int ct = b.Arc(p1, p1, new[] { x, y, zt }, zq, 2 * Math.PI);
            var top = b.Plane(new[] { x, y, zt }, zq, xq);
            top.Loops.Add(new List<int> { ct + 1 });
            side.Loops.Add(new List<int> { -(ct + 1) });
        }
        else
        {
            // đỉnh nhọn: đỉnh thoái hóa với cạnh đơn
            int apex = b.Pt(x, y, zt); int ea = b.Apex(apex);
            // The apex edge sits alone in its own loop on the side face, used once, which is the
            // single use Check expects for Kind 2 edges.
            side.Loops.Add(new List<int> { -(ea + 1) });
        }
        return b;
    }

    public static Brep Sphere(double x, double y, double z, double r)
    {
        // A lone face with no loops, edges or vertices; Check still accepts it, since V - E + 2F -
        // L = 0 - 0 + 2 - 0 = 2.
        var b = new Brep();
        // K[0] is the radius; U and N are the fixed x and z directions.
        b.F.Add(new Brep.Face { Kind = 2, P = new[] { x, y, z }, K = new[] { r },
                                U = new[] { 1.0, 0, 0 }, N = new[] { 0, 0, 1.0 } });
        return b;
    }

    public static Brep Torus(double x, double y, double z, double R, double r)
    {
        var b = new Brep();
        // K holds the two radii in the order given; N is the z axis and U the x axis.
        b.F.Add(new Brep.Face { Kind = 3, P = new[] { x, y, z }, N = new[] { 0, 0, 1.0 },
                                K = new[] { R, r }, U = new[] { 1.0, 0, 0 } });
        return b;
    }

    /// <summary>
    /// Returns null when the Brep is consistent, otherwise a message for the first problem found;
    /// genus stays -1 unless every check passes.
    /// </summary>
    public static string Check(Brep b, out int genus)
    {
        genus = -1; int L = 0;
        var dirs = new int[b.E.Count]; var cnt = new int[b.E.Count];
        for (int f = 0; f < b.F.Count; f++)
            foreach (var lp in b.F[f].Loops)
            {
                L++;
                for (int i = 0; i < lp.Count; i++)
                {
                    // The end vertex of each edge use (V1 when forward, V0 when reversed) must be
                    // the start vertex of the next use in the loop, wrapping at the end.
                    int e0 = lp[i], e1 = lp[(i + 1) % lp.Count];
                    var a0 = b.E[Math.Abs(e0) - 1]; var a1 = b.E[Math.Abs(e1) - 1];
                    int end = e0 > 0 ? a0.V1 : a0.V0,  start = e1 > 0 ? a1.V0 : a1.V1;
                    if (end != start) return $"mặt {f}: vòng đứt sau cạnh {Math.Abs(e0) - 1}";
                    // cnt counts uses of each edge and dirs adds their signs.
                    cnt[Math.Abs(e0) - 1]++; dirs[Math.Abs(e0) - 1] += Math.Sign(e0);
                }
            }
        // A regular edge must be used exactly twice with opposite signs (dirs 0); an apex edge
        // exactly once.
        for (int e = 0; e < b.E.Count; e++)
            if (b.E[e].Kind == 2) { if (cnt[e] != 1) return $"cạnh suy biến {e} dùng {cnt[e]} lần"; }
            else if (cnt[e] != 2 || dirs[e] != 0) return $"cạnh {e} dùng {cnt[e]} lần, chiều {dirs[e]}";
        // Example: a cube from Prism has V 8, E 12, F 6, L 6, giving 8 - 12 + 12 - 6 = 2 and genus
        // 0; a solid cylinder from Extrusion has 2 - 2 + 6 - 4 = 2.
        int V2 = b.V.Count - b.E.Count(ce => ce.Kind != 2) + 2 * b.F.Count - L;   // V−E′+2F−L = 2(S−G)
        // Odd values or values above 2 cannot come from a single shell, so they are rejected
        // before the genus is computed.
        if (V2 % 2 != 0 || V2 > 2) return $"Euler V − E + 2F − L = {V2}";
        genus = (2 - V2) / 2; return null;
    }

    // ---- thể tích (kiểm tra) ---------------------------------------------
    /// <summary>Polyhedron chuẩn (N = pháp ngoài): 6V = ΣΣ (V0×V1)·V2.</summary>

    public static double PolyVolume(Brep b)
    {
        // Returns NaN unless every edge is a line and every face a plane, because only straight
        // polygon loops can be fanned below.
        if (b.E.Any(e => e.Kind != 0) || b.F.Any(f => f.Kind != 0)) return double.NaN;
        double s = 0;
        foreach (var f in b.F)
            foreach (var lp in f.Loops)
            {
                // Each loop entry is turned into its start vertex: V0 for a positive reference and
                // V1 for a negative one.
                var p = lp.Select(c => b.V[c > 0 ? b.E[Math.Abs(c) - 1].V0 : b.E[Math.Abs(c) - 1].V1]).ToList();
                // Each loop is split into a fan of triangles from its first vertex, and each
                // triangle adds the signed volume of the tetrahedron it forms with the origin;
                // with outward loops a unit cube sums to 1.
                for (int i = 1; i + 1 < p.Count; i++)
                {
                    var a = p[0]; var c = p[i]; var d = p[i + 1];
                    s += (a[0] * (c[1] * d[2] - c[2] * d[1]) - a[1] * (c[0] * d[2] - c[2] * d[0]) + a[2] * (c[0] * d[1] - c[1] * d[0])) / 6.0;
                }
            }
        return s;
    }

    /// <summary>
    /// Depends on the loops' own winding: a hole reduces the area only when it winds opposite the
    /// outer loop, as RegionSegs arranges; Math.Abs makes the sign of h irrelevant.
    /// </summary>
    public static double ExtrusionVolume(List<List<Seg>> loops, double h)
        => Math.Abs(loops.Sum(RegionOps.SignedArea) * h);

    static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
    static double[] Mul(double[] a, double k) => new[] { a[0] * k, a[1] * k, a[2] * k };
    static double Len(double[] a) => Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
    /// <summary>
    /// Vectors shorter than 1e-300 return +z instead of dividing by about zero.
    /// </summary>
    static double[] Unit(double[] a) { double l = Len(a); return l < 1e-300 ? new double[] { 0, 0, 1 } : Mul(a, 1 / l); }

    /// <summary>
    /// Sums the Newell terms over every edge, wrapping; the result follows the right-hand rule of
    /// the vertex order. Example: (0,0,0), (1,0,0), (1,1,0), (0,1,0) gives z = 2 and the unit
    /// normal (0, 0, 1).
    /// </summary>
    static double[] Newell(List<double[]> l)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < l.Count; i++)
        {
            var p = l[i]; var q = l[(i + 1) % l.Count];
            x += (p[1] - q[1]) * (p[2] + q[2]);
            y += (p[2] - q[2]) * (p[0] + q[0]);
            z += (p[0] - q[0]) * (p[1] + q[1]);
        }
        return Unit(new[] { x, y, z });
    }
    static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    /// <summary>
    /// Lines add only their start point. An arc adds n points from At(k/n) for k = 0 to n - 1, so
    /// its end is left to the next segment; a 90° arc with the default 7.5° step gives n = 12.
    /// </summary>
    public static List<CSMath.XY> LoopPoints(List<Seg> loop, double maxAng = 7.5 * Math.PI / 180)
    {
        var pts = new List<CSMath.XY>();
        foreach (var s in loop)
        {
            if (!s.IsArc) { pts.Add(new CSMath.XY(s.X0, s.Y0)); continue; }
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(s.Sw) / maxAng));
            for (int k = 0; k < n; k++) pts.Add(s.At((double)k / n));
        }
        var cl = new List<CSMath.XY>();
        // Drops a point within 1e-7 (sum of axis differences) of the one before it, then a last
        // point matching the first, so the ring is open with no repeats.
        foreach (var p in pts)
        { if (cl.Count == 0 || Math.Abs(p.X - cl[cl.Count - 1].X) + Math.Abs(p.Y - cl[cl.Count - 1].Y) > 1e-7) cl.Add(p); }
        if (cl.Count > 1 && Math.Abs(cl[0].X - cl[cl.Count - 1].X) + Math.Abs(cl[0].Y - cl[cl.Count - 1].Y) < 1e-7)
            cl.RemoveAt(cl.Count - 1);
        return cl;
    }

    /// <summary>
    /// Full-turn overload.
    /// </summary>
    public static Brep Revolve(List<CSMath.XY> pts, CSMath.XY o, CSMath.XY ax, out double vol, out string err)
        => Revolve(pts, o, ax, 2 * Math.PI, out vol, out err);

    /// <summary>
    /// On success err is null and vol is the enclosed volume; on failure the method returns null
    /// with err set. Points are projected into (axial position, distance from the axis) pairs, and
    /// only full turns are built here; smaller angles go to RevolvePart.
    /// </summary>
    public static Brep Revolve(List<CSMath.XY> pts, CSMath.XY o, CSMath.XY ax, double ang, out double vol, out string err)
    {
        vol = 0; err = null;
        // A negative angle is turned into a positive one about the reversed axis.
        if (ang < 0) { ax = new CSMath.XY(-ax.X, -ax.Y); ang = -ang; }
        if (ang < 1e-6) { err = "góc quay bằng 0"; return null; }
        // Any angle within 1e-9 of a full turn is built as closed circles.
        bool full = ang >= 2 * Math.PI - 1e-9;
        double an = Math.Sqrt(ax.X * ax.X + ax.Y * ax.Y);
        if (an < 1e-9) { err = "trục suy biến"; return null; }
        var A = new CSMath.XY(ax.X / an, ax.Y / an);
        var N = new CSMath.XY(-A.Y, A.X);
        var q = new List<double[]>(); int side = 0; double maxd = 1;
        // The tolerance scales with the profile's extent, but never goes below 1e-9.
        foreach (var p in pts) maxd = Math.Max(maxd, Math.Abs(p.X - o.X) + Math.Abs(p.Y - o.Y));
        double eps = 1e-9 * maxd;
        foreach (var p in pts)
        {
            double dx = p.X - o.X, dy = p.Y - o.Y;
            double a = dx * A.X + dy * A.Y;
            double d = dx * N.X + dy * N.Y;
            // Every point must lie on the same side of the axis, or on it; side records that side
            // as +1 or -1.
            if (d > eps) { if (side < 0) { err = "tiết diện nằm cả hai phía trục"; return null; } side = 1; }
            else if (d < -eps) { if (side > 0) { err = "tiết diện nằm cả hai phía trục"; return null; } side = -1; }
            // Each q entry is (axial position, distance), with distances under eps snapped to
            // exactly 0 so on-axis tests below can use equality.
            q.Add(new[] { a, Math.Abs(d) < eps ? 0 : Math.Abs(d) });
        }
        if (side == 0) { err = "tiết diện nằm trên trục"; return null; }
        // dọn trùng, shoelace có dấu nhân cánh tay đòn (q=0 thì đóng góp 0)
        var qc = new List<double[]>();
        foreach (var p in q) if (qc.Count == 0 || Math.Abs(p[0] - qc[qc.Count - 1][0]) + Math.Abs(p[1] - qc[qc.Count - 1][1]) > eps) qc.Add(p);
        if (qc.Count > 1 && Math.Abs(qc[0][0] - qc[qc.Count - 1][0]) + Math.Abs(qc[0][1] - qc[qc.Count - 1][1]) < eps) qc.RemoveAt(qc.Count - 1);
        if (qc.Count < 3) { err = "tiết diện chưa đủ 3 đỉnh"; return null; }
        double A2 = 0, cen = 0;
        for (int i = 0; i < qc.Count; i++)
        { var p = qc[i]; var r = qc[(i + 1) % qc.Count]; double cr = p[0] * r[1] - r[0] * p[1]; A2 += cr / 2; cen += cr * (p[1] + r[1]) / 6; }
        if (Math.Abs(A2) < eps * eps) { err = "tiết diện diện tích 0"; return null; }
        // After this the profile runs counter-clockwise in (axial, distance), which the face
        // normal and loop-sense tests below assume.
        if (A2 < 0) { qc.Reverse(); cen = -cen; A2 = -A2; }
        // Pappus' rule: volume is the swept angle times the first moment about the axis.
        vol = (full ? 2 * Math.PI : ang) * cen;
        var Ax = new[] { A.X, A.Y, 0.0 };
        if (!full) return RevolvePart(qc, o, A, N, side, ang);
        // pt maps an axial position to the point on the axis; every point built here lies in the z
        // = 0 plane.
        Func<double, double[]> pt = z => new[] { o.X + A.X * z, o.Y + A.Y * z, 0.0 };
        // Nh is the in-plane unit vector from the axis toward the side the profile lies on.
        var Nh = new[] { N.X * side, N.Y * side, 0.0 };

        var b = new Brep(); int n = qc.Count;
        // mỗi đỉnh ngoài trục quét thành một vòng tròn kín
        var R = new int[n]; var C = new int[n];
        for (int i = 0; i < n; i++)
        {
            var p = pt(qc[i][0]);
            R[i] = -1; C[i] = -1;
            // A vertex at distance 0 lies on the axis and gets no circle; R and C stay -1 for it.
            if (qc[i][1] > 0)
            {
                R[i] = b.Pt(p[0] + Nh[0] * qc[i][1], p[1] + Nh[1] * qc[i][1], 0);
                C[i] = b.Arc(R[i], R[i], p, Ax, 2 * Math.PI);
            }
        }
        // tq is the direction in which the circles turn.
        var tq = Cross(Ax, Nh);
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n; double ai = qc[i][0], qi = qc[i][1], aj = qc[j][0], qj = qc[j][1];
            // A segment lying on the axis sweeps nothing and makes no face.
            if (qi == 0 && qj == 0) continue;
            double da = aj - ai, dq = qj - qi;
            double eL = Math.Sqrt(da * da + dq * dq);
            if (eL < eps) continue;
            // (nu, nv) is the segment direction turned clockwise, which is the outward normal in
            // the (axial, distance) plane for the counter-clockwise profile; nSrf lifts it into
            // 3D.
            double nu = dq / eL, nv = -da / eL;
            var nSrf = new[] { Ax[0] * nu + Nh[0] * nv, Ax[1] * nu + Nh[1] * nv, Ax[2] * nu + Nh[2] * nv };
            Brep.Face face;
            // A segment at right angles to the axis becomes a flat ring or disk; any other becomes
            // a cone, which is a cylinder when both distances match.
            if (Math.Abs(da) <= 1e-9 * Math.Max(1, eL))
            {
                var np = pt(ai);
                face = b.Plane(np, new[] { Ax[0] * Math.Sign(nu), Ax[1] * Math.Sign(nu), 0.0 }, Nh);
            }
            else
            {
                bool outU = qi > 0;
                // The cone's base is taken at an off-axis end (the start when it is off axis), so
                // its radius q0 is never 0 and the slope is measured from there.
                double f0 = outU ? ai : aj, q0 = outU ? qi : qj, a1 = outU ? aj : ai, q1 = outU ? qj : qi;
                var cen2 = pt(f0);
                face = b.Cone(cen2, Ax, new[] { Nh[0] * q0, Nh[1] * q0, 0 }, (q1 - q0) / (a1 - f0), nv < 0);
            }
            for (int k = 0; k < 2; k++)
            {
                int v = k == 0 ? i : j;
                // dir points along the segment away from vertex v, into the face; the sign of
                // (nSrf × tq) · dir then sets whether that face uses the vertex's circle forward
                // or reversed, so a circle shared by two neighbouring faces gets opposite senses.
                double su = k == 0 ? da : -da, sv = k == 0 ? dq : -dq;
                if (qc[v][1] > 0)
                {
                    var dir = new[] { Ax[0] * su + Nh[0] * sv, Ax[1] * su + Nh[1] * sv, Ax[2] * su + Nh[2] * sv };
                    double sg = Dot(Cross(nSrf, tq), dir);
                    face.Loops.Add(new List<int> { sg > 0 ? C[v] + 1 : -(C[v] + 1) });
                }
                else if (face.Kind == 1)
                {
                    var ap = pt(qc[v][0]);
                    int apex = b.Apex(b.Pt(ap[0], ap[1], 0));
                    face.Loops.Add(new List<int> { -(apex + 1) });
                }
            }
        }
        return b;
    }

    /// <summary>
    /// Builds a partial revolution: each profile vertex is copied at the start angle (qs) and the
    /// end angle (qe), joined by an arc. Start and end caps are planar faces with the profile as
    /// their loop, and each profile segment becomes a side face bounded by its two cap edges and
    /// the arcs at its ends.
    /// </summary>
    static Brep RevolvePart(List<double[]> q, CSMath.XY o, CSMath.XY A, CSMath.XY N, int side, double ang)
    {
        double[] Ax = { A.X, A.Y, 0 }, Nh = { N.X * side, N.Y * side, 0 };
        // axial is the rotation tangent at the start, so the start cap's outward normal is -axial.
        double[] axial = Cross(Ax, Nh);
        double cs = Math.Cos(ang), sn = Math.Sin(ang);
        // Bh is Nh turned by ang about the axis, giving the radial direction at the end angle, and
        // Th is the rotation tangent there, used as the end cap's outward normal.
        double[] Bh = Add(Mul(Nh, cs), Mul(axial, sn));
        double[] Th = Add(Mul(axial, cs), Mul(Nh, -sn));
        Func<double, double[]> pt = z => new[] { o.X + A.X * z, o.Y + A.Y * z, 0.0 };
        var b = new Brep(); int n = q.Count;
        var srf = new int[n]; var qs = new int[n]; var qe = new int[n];
        for (int i = 0; i < n; i++)
        {
            var p = pt(q[i][0]); double d = q[i][1];
            if (d > 0)
            {
                qs[i] = b.Pt(p[0] + Nh[0] * d, p[1] + Nh[1] * d, p[2] + Nh[2] * d);
                qe[i] = b.Pt(p[0] + Bh[0] * d, p[1] + Bh[1] * d, p[2] + Bh[2] * d);
                srf[i] = b.Arc(qs[i], qe[i], p, Ax, ang);
            }
            else { qs[i] = qe[i] = b.Pt(p[0], p[1], p[2]); srf[i] = -1; }      // trên trục
        }
        var ve = new int[n]; var et = new int[n];
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            ve[i] = b.Line(qs[i], qs[j]);
            // When both ends lie on the axis, the start and end cap edges coincide, so the start
            // edge is reused and the two caps share it.
            et[i] = q[i][1] == 0 && q[j][1] == 0 ? ve[i] : b.Line(qe[i], qe[j]);
        }
        var bot = b.Plane(pt(q[0][0]), Mul(axial, -1), Ax);
        // The start cap runs its edges backwards and reversed, opposite to the end cap, consistent
        // with their opposite normals.
        var bl = new List<int>(); for (int i = n - 1; i >= 0; i--) bl.Add(-(ve[i] + 1));
        bot.Loops.Add(bl);
        var e0 = b.Plane(pt(q[0][0]), Th, Ax);
        var l0 = new List<int>(); for (int i = 0; i < n; i++) l0.Add(et[i] + 1);
        e0.Loops.Add(l0);
        // Face geometry follows the same plane-or-cone choice as the full revolution in Revolve.
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n; double ai = q[i][0], qi = q[i][1], aj = q[j][0], qj = q[j][1];
            if (qi == 0 && qj == 0) continue;
            double da = aj - ai, dq = qj - qi;
            double eL = Math.Sqrt(da * da + dq * dq); if (eL < 1e-12) continue;
            Brep.Face face;
            if (Math.Abs(da) <= 1e-9 * Math.Max(1, eL))
            {
                var np = pt(ai);
                face = b.Plane(np, new[] { Ax[0] * Math.Sign(dq / eL), Ax[1] * Math.Sign(dq / eL), 0.0 }, Nh);
            }
            else
            {
                bool outU = qi > 0;
                double f0 = outU ? ai : aj, q0 = outU ? qi : qj, a1 = outU ? aj : ai, q1 = outU ? qj : qi;
                double nv = -da / eL; face = b.Cone(pt(f0), Ax, new[] { Nh[0] * q0, Nh[1] * q0, 0 }, (q1 - q0) / (a1 - f0), nv < 0);
            }
            var fl = new List<int>();
            // Side face loop: start-cap edge i to j, the arc at j (if off axis), the end-cap edge
            // back from j to i, then the arc at i reversed.
            fl.Add(ve[i] + 1);
            if (srf[j] >= 0) fl.Add(srf[j] + 1);
            fl.Add(-(et[i] + 1));
            if (srf[i] >= 0) fl.Add(-(srf[i] + 1));
            face.Loops.Add(fl);
        }
        return b;
    }

    /// <summary>
    /// On success err is null and vol is the profile area times the path length; on failure null is
    /// returned with err set. Each path segment gets a frame carried from the previous one by
    /// rotation, and the profile is copied at every path point onto the plane halfway between the
    /// two adjacent segment directions.
    /// </summary>
    public static Brep Sweep(List<CSMath.XY> prof, List<double[]> path, out double vol, out string err)
    {
        vol = 0; err = null;
        var P = new List<double[]>();
        // Path points within 1e-6 of the previous kept point are dropped.
        foreach (var p in path)
            if (P.Count == 0 || Len(Sub(p, P[P.Count - 1])) > 1e-6) P.Add(p);
        if (P.Count < 2) { err = "đường quét chưa đủ 2 đỉnh"; return null; }
        if (prof.Count < 3) { err = "tiết diện chưa đủ 3 đỉnh"; return null; }
        double sa = 0;
        for (int i = 0; i < prof.Count; i++) { var p = prof[i]; var q = prof[(i + 1) % prof.Count]; sa += (p.X * q.Y - q.X * p.Y) / 2; }
        // The profile is made counter-clockwise so its outward direction is known for the cap and
        // side faces.
        var pr = sa < 0 ? prof.AsEnumerable().Reverse().ToList() : prof.ToList();
        sa = Math.Abs(sa);
        int ns = P.Count - 1;
        // tangent + khung Bishop (parallel transport)
        var tg = new List<double[]>(); double L = 0;
        for (int i = 0; i < ns; i++) { var d = Sub(P[i + 1], P[i]); L += Len(d); tg.Add(Unit(d)); }
        // A turn where consecutive directions nearly reverse (cosine below -0.999) is rejected.
        for (int i = 1; i < ns; i++) if (Dot(tg[i - 1], tg[i]) < -0.999)
            { err = $"đường quét gập ngược tại đỉnh {i}"; return null; }
        vol = sa * L;
        // The first frame is built from the world z axis, or from x when the path starts nearly
        // vertical, so the cross product cannot vanish.
        var e1 = Unit(Cross(Math.Abs(tg[0][2]) > 0.99 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 0, 1 }, tg[0]));
        var e2 = Cross(tg[0], e1);
        // khung cho từng đoạn
        var axes = new List<double[][]> { new[] { e1, e2 } };
        for (int i = 1; i < ns; i++)
        {
            // rot rotates about the axis tg[i-1] × tg[i] by the angle between them (Rodrigues'
            // formula), carrying the previous frame onto the new segment; parallel segments keep
            // the frame unchanged.
            var ax = Cross(tg[i - 1], tg[i]); double al = Len(ax); double ct = Dot(tg[i - 1], tg[i]);
            Func<double[], double[]> rot = c =>
            {
                if (al < 1e-12) return c;
                var u = Mul(ax, 1 / al); double an = Math.Atan2(al, ct);
                return Add(Add(Mul(c, Math.Cos(an)), Mul(Cross(u, c), Math.Sin(an))), Mul(u, Dot(u, c) * (1 - Math.Cos(an))));
            };
            var pv = axes[i - 1];
            axes.Add(new[] { Unit(rot(pv[0])), Unit(rot(pv[1])) });
        }
        int K = pr.Count;
        var verts = new List<double[]>();
        for (int k = 0; k <= ns; k++)
        {
            // Point k uses the frame and direction of the segment that starts there; the last
            // point uses the final segment.
            int s = Math.Min(k, ns - 1);
            var ax = axes[s]; var t0 = tg[s];
            var bisN = k == 0 || k == ns ? t0 : Unit(Add(tg[k - 1], tg[k]));
            foreach (var p in pr)
            {
                var r = Add(Mul(ax[0], p.X), Mul(ax[1], p.Y));
                // Inner points are shifted along t0 onto the mitre plane with normal bisN.
                // Example: a turn from x to y with r = (1,0,0) gives bisN = (0.707, 0.707, 0), den
                // = 0.707 and dF = -1, so the copy lands at P + (1,-1,0). The two ends stay flat.
                double den = Dot(t0, bisN); double dF = k == 0 || k == ns ? 0 : -Dot(r, bisN) / den;
                verts.Add(Add(Add(P[k], r), Mul(t0, dF)));
            }
        }
        var faces = new List<int[]>();
        // The start cap is reversed and the end cap kept in order, as in Prism, and each segment
        // adds one quad per profile edge.
        faces.Add(Enumerable.Range(0, K).Reverse().ToArray());
        faces.Add(Enumerable.Range(ns * K, K).ToArray());
        for (int s = 0; s < ns; s++)
            for (int k = 0; k < K; k++)
            {
                int k1 = (k + 1) % K;
                faces.Add(new[] { s * K + k, s * K + k1, (s + 1) * K + k1, (s + 1) * K + k });
            }
        return Polyhedron(verts, faces);
    }

    /// <summary>
    /// Returns n points spaced at equal arc length along the closed ring, starting from the point
    /// with the smallest polar angle (taken in 0 to 2π) about the vertex average. This gives rings
    /// with different vertex counts a matching start and count, which Loft relies on.
    /// </summary>
    public static List<CSMath.XY> Resample(List<CSMath.XY> pts, int n)
    {
        double mx = pts.Average(p => p.X), my = pts.Average(p => p.Y);
        int st = 0; double best = double.MaxValue;
        for (int i = 0; i < pts.Count; i++)
        {
            double a = Math.Atan2(pts[i].Y - my, pts[i].X - mx); if (a < 0) a += 2 * Math.PI;
            if (a < best) { best = a; st = i; }
        }
        // The first point is appended again so the closing side is measured and interpolated like
        // the others.
        var cl = pts.Skip(st).Concat(pts.Take(st)).ToList(); cl.Add(cl[0]);
        var from = new List<double> { 0 };
        for (int i = 1; i < cl.Count; i++) from.Add(from[i - 1] + Math.Sqrt(Math.Pow(cl[i].X - cl[i - 1].X, 2) + Math.Pow(cl[i].Y - cl[i - 1].Y, 2)));
        double tot = from[from.Count - 1];
        var outp = new List<CSMath.XY>(); int j = 0;
        for (int i = 0; i < n; i++)
        {
            // Point i sits at length tot · i / n; the segment index j only moves forward, so the
            // whole walk is linear in size.
            double t = tot * i / n;
            while (j + 1 < from.Count - 1 && from[j + 1] < t) j++;
            // A zero-length segment (repeated point) gives f = 0 instead of dividing by zero.
            double f = (from[j + 1] - from[j]) < 1e-12 ? 0 : (t - from[j]) / (from[j + 1] - from[j]);
            outp.Add(new CSMath.XY(cl[j].X + (cl[j + 1].X - cl[j].X) * f, cl[j].Y + (cl[j + 1].Y - cl[j].Y) * f));
        }
        return outp;
    }

    /// <summary>
    /// On failure null is returned with err set. Each section is a ring at its own height (Item2);
    /// heights must rise strictly. keepVerts keeps the input vertices, which must then be equal in
    /// number; otherwise every ring is resampled to n points.
    /// </summary>
    public static Brep Loft(List<Tuple<List<CSMath.XY>, double>> secs, bool keepVerts, int n, out string err)
    {
        err = null;
        if (secs.Count < 2) { err = "cần ít nhất 2 tiết diện"; return null; }
        for (int i = 1; i < secs.Count; i++)
            if (secs[i].Item2 <= secs[i - 1].Item2 + 1e-6) { err = "các tiết diện phải ở cao độ khác nhau tăng dần"; return null; }
        var rings = new List<List<CSMath.XY>>();
        foreach (var s in secs)
        {
            var ring = s.Item1; double sa = 0;
            for (int i = 0; i < ring.Count; i++) { var p = ring[i]; var q = ring[(i + 1) % ring.Count]; sa += (p.X * q.Y - q.X * p.Y) / 2; }
            // Every ring is made counter-clockwise before matching, so corresponding vertices run
            // the same way round.
            if (sa < 0) ring = ring.AsEnumerable().Reverse().ToList();
            rings.Add(keepVerts ? ring : Resample(ring, n));
        }
        int np = rings[0].Count;
        if (rings.Any(r => r.Count != np)) { err = "các tiết diện khác số đỉnh"; return null; }
        if (keepVerts)
            for (int i = 1; i < rings.Count; i++)
            {
                var prev = rings[i - 1]; var cur = rings[i];
                int bi = 0; double bd = double.MaxValue;
                // Tries every cyclic shift of the current ring and keeps the one with the least
                // summed squared distance to the previous ring, so side faces do not twist; this
                // costs np² per pair of rings.
                for (int s = 0; s < np; s++)
                {
                    double d = 0;
                    for (int k = 0; k < np; k++) { var p2 = cur[(k + s) % np]; d += Math.Pow(p2.X - prev[k].X, 2) + Math.Pow(p2.Y - prev[k].Y, 2); }
                    if (d < bd) { bd = d; bi = s; }
                }
                rings[i] = cur.Skip(bi).Concat(cur.Take(bi)).ToList();
            }
        var vs = new List<double[]>();
        for (int i = 0; i < rings.Count; i++)
            foreach (var p in rings[i]) vs.Add(new[] { p.X, p.Y, secs[i].Item2 });
        var faces = new List<int[]> { Enumerable.Range(0, np).Reverse().ToArray(), Enumerable.Range((rings.Count - 1) * np, np).ToArray() };
        for (int i = 0; i + 1 < rings.Count; i++)
            for (int j = 0; j < np; j++)
            {
                int j1 = (j + 1) % np; int a = i * np + j, b = i * np + j1, c = (i + 1) * np + j1, d = (i + 1) * np + j;
                var P0 = vs[a]; var P1 = vs[b]; var P2 = vs[c]; var P3 = vs[d];
                // The quad is kept whole when P2 lies within 1e-6 · (1 + |P2 - P0|) of the plane
                // through P0, P1 and P3; otherwise it is split into two triangles so every face is
                // planar.
                bool cpl = Math.Abs(Dot(Unit(Cross(Sub(P1, P0), Sub(P3, P0))), Sub(P2, P0))) < 1e-6 * (1 + Len(Sub(P2, P0)));
                if (cpl) faces.Add(new[] { a, b, c, d });
                else { faces.Add(new[] { a, b, c }); faces.Add(new[] { a, c, d }); }
            }
        return Polyhedron(vs, faces);
    }

    /// <summary>
    /// Decodes the bytes with Acis3D.From and reads each face's Tri as 9 doubles per triangle
    /// (three 3D points). Each triangle adds the signed volume of its tetrahedron with the origin,
    /// one total per face. Returns an empty list when decoding gives null.
    /// </summary>
    public static List<double> MeshFaceVolumes(byte[] sab)
    {
        var acis = Acis3D.From(sab, true); var outp = new List<double>();
        if (acis == null) return outp;
        foreach (var f in acis.Faces)
        {
            double v = 0;
            for (int i = 0; i + 8 < f.Tri.Length; i += 9)
            {
                double ax = f.Tri[i], ay = f.Tri[i + 1], az = f.Tri[i + 2];
                double bx = f.Tri[i + 3], by = f.Tri[i + 4], bz = f.Tri[i + 5];
                double cx = f.Tri[i + 6], cy = f.Tri[i + 7], cz = f.Tri[i + 8];
                v += (ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx)) / 6.0;
            }
            outp.Add(v);
        }
        return outp;
    }

    /// <summary>
    /// Writes the Brep with Solid, pairs the i-th decoded face total with b.F[i], and negates the
    /// totals of faces whose Rev flag is set before summing.
    /// </summary>
    public static double MeshVolume(Brep b) => MeshFaceVolumes(Solid(b)).Take(b.F.Count).Select((v, i) => b.F[i].Rev ? -v : v).Sum();

    /// <summary>
    /// Returns NaN when decoding gives null; otherwise sums every decoded triangle, negated for
    /// faces whose Rev flag is set.
    /// </summary>
    public static double MeshVolume(byte[] sab)
    {
        var acis = Acis3D.From(sab, true); if (acis == null) return double.NaN;
        double s = 0;
        foreach (var f in acis.Faces)
            for (int i = 0; i + 8 < f.Tri.Length; i += 9)
            {
                double ax = f.Tri[i], ay = f.Tri[i + 1], az = f.Tri[i + 2];
                double bx = f.Tri[i + 3], by = f.Tri[i + 4], bz = f.Tri[i + 5];
                double cx = f.Tri[i + 6], cy = f.Tri[i + 7], cz = f.Tri[i + 8];
                s += (f.Rev ? -1 : 1) * (ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx)) / 6.0;
            }
        return s;
    }

    /// <summary>
    /// Shoelace area of a flat [x0, y0, x1, y1, …] loop, wrapping at the end; positive for
    /// counter-clockwise order.
    /// </summary>
    static double SignedArea(double[] l)
    {
        double a = 0; int n = l.Length / 2;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            a += l[2 * i] * l[2 * j + 1] - l[2 * j] * l[2 * i + 1];
        }
        return a / 2;
    }
    /// <summary>
    /// Reverses the order of the points while keeping each x, y pair together.
    /// </summary>
    static double[] Reverse(double[] l)
    {
        int n = l.Length / 2; var o = new double[l.Length];
        for (int i = 0; i < n; i++) { o[2 * i] = l[2 * (n - 1 - i)]; o[2 * i + 1] = l[2 * (n - 1 - i) + 1]; }
        return o;
    }

    /// <summary>Dọn loop phẳng: bỏ đỉnh lặp và đỉnh gần như thẳng hàng.</summary>

    public static double[] Clean(double[] l, double tol = 1e-6)
    {
        // First drops points within tol of the previous kept point on both axes.
        var p = new List<double[]>();
        for (int i = 0; i + 1 < l.Length; i += 2)
        {
            var q = new double[] { l[i], l[i + 1] };
            if (p.Count == 0 || Math.Abs(p[p.Count - 1][0] - q[0]) > tol || Math.Abs(p[p.Count - 1][1] - q[1]) > tol)
                p.Add(q);
        }
        // Then drops trailing points that repeat the first, so the loop is open.
        while (p.Count > 1 && Math.Abs(p[0][0] - p[p.Count - 1][0]) <= tol && Math.Abs(p[0][1] - p[p.Count - 1][1]) <= tol)
            p.RemoveAt(p.Count - 1);
        bool ch = true;
        // Then removes any point whose distance from the line through its two neighbours is within
        // tol, repeating until a full pass changes nothing or fewer than three points remain.
        // Example: (0,0), (1,0), (2,0), (2,1) loses (1,0). A point whose neighbours coincide (len
        // 0) is kept.
        while (ch && p.Count >= 3)
        {
            ch = false;
            for (int i = 0; i < p.Count && p.Count >= 3; i++)
            {
                var a = p[(i + p.Count - 1) % p.Count]; var b2 = p[i]; var c = p[(i + 1) % p.Count];
                double cross = (b2[0] - a[0]) * (c[1] - a[1]) - (b2[1] - a[1]) * (c[0] - a[0]);
                double len = Math.Sqrt((c[0] - a[0]) * (c[0] - a[0]) + (c[1] - a[1]) * (c[1] - a[1]));
                if (len > 0 && Math.Abs(cross) / len <= tol) { p.RemoveAt(i); ch = true; i--; }
            }
        }
        var o = new double[p.Count * 2];
        for (int i = 0; i < p.Count; i++) { o[2 * i] = p[i][0]; o[2 * i + 1] = p[i][1]; }
        return o;
    }

    /// <summary>
    /// Each input face becomes its own lump, shell and single planar face in one body. Loop 0 is
    /// the outer boundary and the others are holes.
    /// </summary>
    public static byte[] Region(IList<Face> faces)
    {
        var keep = new List<List<double[]>>();
        foreach (var f in faces)
        {
            var loops = new List<double[]>();
            for (int i = 0; i < f.Loops.Count; i++)
            {
                var l = Clean(f.Loops[i]);
                // Fewer than three points or an area under 1e-6 drops the whole face when it is
                // the outer loop, but only that loop when it is a hole.
                if (l.Length < 6 || Math.Abs(SignedArea(l)) < 1e-6)
                {
                    if (i == 0) { loops.Clear(); break; }
                    continue;
                }
                bool ccw = SignedArea(l) > 0;
                // The outer loop is made counter-clockwise and the holes clockwise.
                if (i == 0 ? !ccw : ccw) l = Reverse(l);
                loops.Add(l);
            }
            if (loops.Count > 0) keep.Add(loops);
        }
        // Returns null when no face survives.
        if (keep.Count == 0) return null;
        int next = 2;
        var al = new List<int[]>();
        foreach (var loops in keep)
        {
            // Index 0 is the header and 1 the body. Each face takes four records, then each loop
            // takes 1 + 5m: the loop, then m each of coedges, edges, vertices, curves and points.
            // Example: one face with a square outer loop gets ids [2, 3, 4, 5, 6] and next ends at
            // 27.
            var ids = new List<int> { next++, next++, next++, next++ };   // lump, shell, face, surface
            foreach (var lp in loops) { ids.Add(next); next += 1 + 5 * (lp.Length / 2); }
            al.Add(ids.ToArray());
        }
        var all = new Rec[next];
        all[0] = new Rec().Name("asmheader").Ptr(-1).Int(-1).Str(Asm);
        all[1] = new Rec().Head("body").Ptr(al[0][0]).Ptr(-1).Ptr(-1);
        for (int f = 0; f < keep.Count; f++)
        {
            var id = al[f]; var loops = keep[f];
            int lump = id[0], shell = id[1], face = id[2], sf = id[3];
            // Lumps are chained through their next pointers and each points back to the body at
            // index 1.
            all[lump] = new Rec().Head("lump").Ptr(f + 1 < keep.Count ? al[f + 1][0] : -1).Ptr(shell).Ptr(1);
            all[shell] = new Rec().Head("shell").Ptr(-1).Ptr(-1).Ptr(face).Ptr(-1).Ptr(lump);
            all[face] = new Rec().Head("face").Ptr(-1).Ptr(id[4]).Ptr(shell).Ptr(-1).Ptr(sf)
                      .Bool(false).Bool(true).Bool(false);
            double[] L0 = loops[0];
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            for (int i = 0; i + 1 < L0.Length; i += 2) { minx = Math.Min(minx, L0[i]); maxx = Math.Max(maxx, L0[i]); miny = Math.Min(miny, L0[i + 1]); maxy = Math.Max(maxy, L0[i + 1]); }
            // The plane's origin is the centre of the outer loop's bounding box, with normal +z
            // and reference direction +x.
            all[sf] = new Rec().Head("plane-surface").Pos((minx + maxx) / 2, (miny + maxy) / 2, 0)
                      .Dir(0, 0, 1).Dir(1, 0, 0).Bool(false).Bool(false).Bool(false).Bool(false).Bool(false);
            for (int L = 0; L < loops.Count; L++)
            {
                double[] l = loops[L]; int m = l.Length / 2;
                // The five per-loop blocks follow one another, so coedge, edge, vertex, curve and
                // point i sit at co + i, ed + i, vx + i, cu + i and px + i.
                int lid = id[4 + L], co = lid + 1, ed = co + m, vx = ed + m, cu = vx + m, px = cu + m;
                all[lid] = new Rec().Head("loop").Ptr(L + 1 < loops.Count ? id[4 + L + 1] : -1).Ptr(co).Ptr(face);
                for (int i = 0; i < m; i++)
                {
                    int j = (i + 1) % m;
                    double x0 = l[2 * i], y0 = l[2 * i + 1], x1 = l[2 * j], y1 = l[2 * j + 1];
                    double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                    // Partner is -1 because each edge is used by this face only; next and previous
                    // wrap around the loop.
                    all[co + i] = new Rec().Head("coedge").Ptr(co + j).Ptr(co + (i + m - 1) % m).Ptr(-1).Ptr(ed + i).Bool(false).Ptr(lid).Int(0).Ptr(-1);
                    // Edge i runs from vertex i to vertex i + 1 (wrapping) over parameters 0 to
                    // its length.
                    all[ed + i] = new Rec().Head("edge").Ptr(vx + i).Dbl(0).Ptr(vx + j).Dbl(len).Ptr(co + i).Ptr(cu + i).Bool(false).Str("unknown");
                    all[vx + i] = new Rec().Head("vertex").Ptr(ed + i).Int(0).Ptr(px + i);
                    // The curve starts at the segment start with the unit direction, written
                    // together with the parameter values 0 and len.
                    all[cu + i] = new Rec().Head("straight-curve").Pos(x0, y0, 0).Dir((x1 - x0) / len, (y1 - y0) / len, 0).Bool(true).Dbl(0).Bool(true).Dbl(len);
                    all[px + i] = new Rec().Head("point").Pos(x0, y0, 0);
                }
            }
        }
        return Pack(all);
    }

    /// <summary>
    /// Writes the signature text, four integers and a header record holding the application and
    /// version strings, the current local time and three doubles, then every record followed by the
    /// byte 17, then the end marker. Because of the timestamp, identical input gives different
    /// bytes each time it is written.
    /// </summary>
    static byte[] Pack(Rec[] all)
    {
        var b = new List<byte>();
        b.AddRange(Encoding.ASCII.GetBytes("ASM BinaryFile4"));
        b.AddRange(BitConverter.GetBytes(22300)); b.AddRange(BitConverter.GetBytes(0));
        b.AddRange(BitConverter.GetBytes(2)); b.AddRange(BitConverter.GetBytes(4));
        // The time is formatted with the invariant culture, so the day and month names do not
        // depend on the machine's locale.
        var hdr = new Rec().Str("Autodesk AutoCAD").Str("ASM " + Asm + " NT")
                  .Str(DateTime.Now.ToString("ddd MMM d HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture))
                  .Dbl(25.4).Dbl(1e-6).Dbl(1e-10);
        b.AddRange(hdr.B);
        foreach (var r in all) { b.AddRange(r.B); b.Add(17); }
        b.AddRange(new Rec().Name("End-of-ASM-data").B);
        return b.ToArray();
    }

    /// <summary>
    /// Same layout and loop rules as Region, but the loops are Seg lists cleaned, measured and
    /// reversed through RegionOps, so arcs are written as circle curves instead of being broken
    /// into points.
    /// </summary>
    public static byte[] RegionSegs(IList<List<List<Seg>>> faces)
    {
        var keep = new List<List<List<Seg>>>();
        foreach (var f in faces)
        {
            var loops = new List<List<Seg>>();
            for (int i = 0; i < f.Count; i++)
            {
                var l = RegionOps.Clean(f[i]);
                double a = l.Count > 0 ? RegionOps.SignedArea(l) : 0;
                if (l.Count == 0 || Math.Abs(a) < 1e-6)
                { if (i == 0) { loops.Clear(); break; } continue; }
                if (i == 0 ? a < 0 : a > 0) l = RegionOps.Reverse(l);
                loops.Add(l);
            }
            if (loops.Count > 0) keep.Add(loops);
        }
        if (keep.Count == 0) return null;

        int next = 2;
        var al = new List<int[]>();
        foreach (var face in keep)
        {
            var ids = new List<int> { next++, next++, next++, next++ };   // lump, shell, face, surface
            // Each loop again takes 1 + 5m records, with one edge, vertex, curve and point per
            // segment.
            foreach (var l in face) { ids.Add(next); next += 1 + 5 * l.Count; }
            al.Add(ids.ToArray());
        }
        var all = new Rec[next];
        all[0] = new Rec().Name("asmheader").Ptr(-1).Int(-1).Str(Asm);
        all[1] = new Rec().Head("body").Ptr(al[0][0]).Ptr(-1).Ptr(-1);
        for (int f = 0; f < keep.Count; f++)
        {
            var ids = al[f]; var loops = keep[f];
            int lump = ids[0], shell = ids[1], face = ids[2], sf = ids[3];
            all[lump] = new Rec().Head("lump").Ptr(f + 1 < keep.Count ? al[f + 1][0] : -1).Ptr(shell).Ptr(1);
            all[shell] = new Rec().Head("shell").Ptr(-1).Ptr(-1).Ptr(face).Ptr(-1).Ptr(lump);
            all[face] = new Rec().Head("face").Ptr(-1).Ptr(ids[4]).Ptr(shell).Ptr(-1).Ptr(sf)
                      .Bool(false).Bool(true).Bool(false);
            var bb = RegionOps.Bounds(loops[0]);
            all[sf] = new Rec().Head("plane-surface").Pos((bb[0] + bb[2]) / 2, (bb[1] + bb[3]) / 2, 0)
                      .Dir(0, 0, 1).Dir(1, 0, 0).Bool(false).Bool(false).Bool(false).Bool(false).Bool(false);
            for (int L = 0; L < loops.Count; L++)
            {
                var l = loops[L]; int m = l.Count;
                int lid = ids[4 + L], co = lid + 1, ed = co + m, vx = ed + m, cu = vx + m, px = cu + m;
                all[lid] = new Rec().Head("loop").Ptr(L + 1 < loops.Count ? ids[4 + L + 1] : -1).Ptr(co).Ptr(face);
                for (int i = 0; i < m; i++)
                {
                    int j = (i + 1) % m;
                    var s = l[i];
                    all[co + i] = new Rec().Head("coedge").Ptr(co + j).Ptr(co + (i + m - 1) % m).Ptr(-1).Ptr(ed + i).Bool(false).Ptr(lid).Int(0).Ptr(-1);
                    // Every segment writes a point at its start, so the next segment's start
                    // serves as this segment's end vertex.
                    all[px + i] = new Rec().Head("point").Pos(s.X0, s.Y0, 0);
                    if (!s.IsArc)
                    {
                        double L0 = s.Length;
                        all[ed + i] = new Rec().Head("edge").Ptr(vx + i).Dbl(0).Ptr(vx + j).Dbl(L0).Ptr(co + i).Ptr(cu + i).Bool(false).Str("unknown");
                        all[vx + i] = new Rec().Head("vertex").Ptr(ed + i).Int(0).Ptr(px + i);
                        all[cu + i] = new Rec().Head("straight-curve").Pos(s.X0, s.Y0, 0).Dir((s.X1 - s.X0) / L0, (s.Y1 - s.Y0) / L0, 0).Bool(true).Dbl(0).Bool(true).Dbl(L0);
                    }
                    else if (m == 1)
                    {
                        // A loop that is a single arc is a full circle: its edge starts and ends
                        // at the same vertex, over parameters -π to π.
                        all[ed + i] = new Rec().Head("edge").Ptr(vx + i).Dbl(-Math.PI).Ptr(vx + i).Dbl(Math.PI).Ptr(co + i).Ptr(cu + i).Bool(false).Str("unknown");
                        all[vx + i] = new Rec().Head("vertex").Ptr(ed + i).Int(2).Ptr(px + i);
                        // The normal sign follows the sweep direction, and the reference direction
                        // is built from the segment start and centre.
                        all[cu + i] = new Rec().Head("ellipse-curve").Pos(s.Cx, s.Cy, 0).Dir(0, 0, s.Sw > 0 ? 1 : -1).Dir(s.Cx - s.X0, s.Cy - s.Y0, 0).Dbl(1).Bool(false).Bool(false);
                    }
                    else
                    {
                        // A partial arc spans parameters 0 to |Sw| from vertex i to vertex j, with
                        // its reference direction pointing from the centre to the start point.
                        double aL = Math.Abs(s.Sw);
                        all[ed + i] = new Rec().Head("edge").Ptr(vx + i).Dbl(0).Ptr(vx + j).Dbl(aL).Ptr(co + i).Ptr(cu + i).Bool(false).Str("unknown");
                        all[vx + i] = new Rec().Head("vertex").Ptr(ed + i).Int(0).Ptr(px + i);
                        all[cu + i] = new Rec().Head("ellipse-curve").Pos(s.Cx, s.Cy, 0).Dir(0, 0, s.Sw > 0 ? 1 : -1).Dir(s.X0 - s.Cx, s.Y0 - s.Cy, 0).Dbl(1).Bool(true).Dbl(0).Bool(true).Dbl(aL);
                    }
                }
            }
        }
        return Pack(all);
    }

    /// <summary>
    /// Writes the same regions as RegionSegs as a text entity stream: a count line, a header line,
    /// a tolerance line, then one entity per line, each ending in "#".
    /// </summary>
    public static byte[] RegionSat(IList<List<List<Seg>>> faces)
    {
        var keep = new List<List<List<Seg>>>();
        foreach (var f in faces)
        {
            var loops = new List<List<Seg>>();
            for (int i = 0; i < f.Count; i++)
            {
                var l = RegionOps.Clean(f[i]);
                double a = l.Count > 0 ? RegionOps.SignedArea(l) : 0;
                if (l.Count == 0 || Math.Abs(a) < 1e-6)
                { if (i == 0) { loops.Clear(); break; } continue; }
                if (i == 0 ? a < 0 : a > 0) l = RegionOps.Reverse(l);
                loops.Add(l);
            }
            if (loops.Count > 0) keep.Add(loops);
        }
        if (keep.Count == 0) return null;

        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // D prints doubles with round-trip precision in the invariant culture and writes any value
        // under 1e-300 in size as "0"; R writes a reference as "$" plus the index.
        Func<double, string> D = v => Math.Abs(v) < 1e-300 ? "0" : v.ToString("R", ci);
        Func<int, string> R = i => "$" + i.ToString(ci);
        // The body is entity 0 and there is no header entity, so numbering starts at 1, one lower
        // than in the binary writers.
        int next = 1;
        var B = new System.Text.StringBuilder();
        var al = new List<int[]>();
        foreach (var face in keep)
        {
            int lump = next++, shell = next++, sub = next++, sf = next++;
            var ids = new List<int> { lump, shell, sub, sf };
            // Each loop takes 1 + 5m entities, laid out as in RegionSegs.
            foreach (var l in face) { ids.Add(next); next += 1 + 5 * l.Count; }
            al.Add(ids.ToArray());
        }
        var entities = new string[next];
        entities[0] = $"body $-1 {R(al[0][0])} $-1 $-1 #";
        for (int f = 0; f < keep.Count; f++)
        {
            var loops = keep[f]; var ids = al[f];
            int lump = ids[0], shell = ids[1], sub = ids[2], sf = ids[3];
            // Lumps chain through their second field and each ends with a reference to the body,
            // $0.
            entities[lump] = $"lump $-1 {(f + 1 < keep.Count ? R(al[f + 1][0]) : "$-1")} {R(shell)} $0 #";
            entities[shell] = $"shell $-1 $-1 $-1 {R(sub)} $-1 {R(lump)} #";
            entities[sub] = $"face $-1 $-1 {R(ids[4])} {R(shell)} $-1 {R(sf)} forward double out #";
            var bb = RegionOps.Bounds(loops[0]);
            entities[sf] = $"plane-surface $-1 {D((bb[0] + bb[2]) / 2)} {D((bb[1] + bb[3]) / 2)} 0 0 0 1 1 0 0 forward_v I I I I #";
            for (int L = 0; L < loops.Count; L++)
            {
                var l = loops[L]; int m = l.Count;
                int lid = ids[4 + L], co = lid + 1, e = co + m, vx = e + m, cu = vx + m, px = cu + m;
                entities[lid] = $"loop $-1 {(L + 1 < loops.Count ? R(ids[4 + L + 1]) : "$-1")} {R(co)} {R(sub)} #";
                for (int i = 0; i < m; i++)
                {
                    int j = (i + 1) % m;
                    int coid = co + i, cprev = co + (i + m - 1) % m, enext = co + j;
                    int ei = e + i, va = vx + i, vb = vx + j, pt = px + i, ci2 = cu + i;
                    var s = l[i];
                    entities[coid] = $"coedge $-1 {R(enext)} {R(cprev)} $-1 {R(ei)} forward {R(lid)} $-1 #";
                    entities[pt] = $"point $-1 {D(s.X0)} {D(s.Y0)} 0 #";
                    entities[va] = $"vertex $-1 {R(ei)} {R(pt)} #";
                    if (!s.IsArc)
                    {
                        double aL = s.Length;
                        entities[ei] = $"edge $-1 {R(va)} {R(vb)} {R(coid)} {R(ci2)} forward #";
                        entities[ci2] = $"straight-curve $-1 {D(s.X0)} {D(s.Y0)} 0 {D((s.X1 - s.X0) / aL)} {D((s.Y1 - s.Y0) / aL)} 0 F 0 F {D(aL)} #";
                    }
                    else if (m == 1)
                    {
                        // A single full-circle arc starts and ends at the same vertex.
                        entities[ei] = $"edge $-1 {R(va)} {R(va)} {R(coid)} {R(ci2)} forward #";
                        entities[ci2] = $"ellipse-curve $-1 {D(s.Cx)} {D(s.Cy)} 0 0 0 {(s.Sw > 0 ? "1" : "-1")} {D(s.Cx - s.X0)} {D(s.Cy - s.Y0)} 0 1 I I #";
                    }
                    else
                    {
                        double aL = Math.Abs(s.Sw);
                        entities[ei] = $"edge $-1 {R(va)} {R(vb)} {R(coid)} {R(ci2)} forward #";
                        // A partial arc writes its parameter range 0 to |Sw| after the flags, like
                        // the straight curve's 0 to its length.
                        entities[ci2] = $"ellipse-curve $-1 {D(s.Cx)} {D(s.Cy)} 0 0 0 {(s.Sw > 0 ? "1" : "-1")} {D(s.X0 - s.Cx)} {D(s.Y0 - s.Cy)} 0 1 F 0 F {D(aL)} #";
                    }
                }
            }
        }
        string app = "Autodesk AutoCAD", ver = "ASM " + Asm + " NT";
        string date = DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", ci);
        // The first line carries the entity count; every later line ends with a space and CRLF.
        B.Append("400 " + entities.Length.ToString(ci) + " 1 0          \r\n");
        // Each header string is preceded by its length.
        B.Append(app.Length.ToString(ci) + " " + app + " " + ver.Length.ToString(ci) + " " + ver + " " + date.Length.ToString(ci) + " " + date + " \r\n");
        B.Append("25.39999999999999858 9.999999999999999547e-07 1.000000000000000036e-10 \r\n");
        foreach (var e in entities) B.Append(e + " \r\n");
        return Encoding.ASCII.GetBytes(B.ToString());
    }

    /// <summary>
    /// Face loops hold signed 1-based edge numbers: +k walks edge k - 1 from V0 to V1, and -k walks
    /// it backwards. Vertices, edges and faces are only ever appended, so indices returned by the
    /// builders stay valid.
    /// </summary>
    public sealed class Brep
    {
        public readonly List<double[]> V = new List<double[]>();
        public readonly List<Edge> E = new List<Edge>();
        public readonly List<Face> F = new List<Face>();
        /// <summary>
        /// Returns the new vertex's index; equal points are never merged.
        /// </summary>
        public int Pt(double x, double y, double z) { V.Add(new[] { x, y, z }); return V.Count - 1; }
        public int Line(int a, int b)
        {
            // P is the start point, D the unit direction and T1 the length, so the edge's
            // parameter is its distance from the start.
            var p = V[a]; var d = Sub(V[b], p); double l = Len(d);
            E.Add(new Edge { Kind = 0, V0 = a, V1 = b, T0 = 0, T1 = l, P = p, D = Mul(d, 1 / l) });
            return E.Count - 1;
        }
        /// <summary>Cung tròn: tâm c, pháp n, quét sw rad; T1 = |sw|, đi từ a về b.</summary>
        public int Arc(int a, int b, double[] c, double[] n, double sw)
        {
            // Stores the centre in P, the normal in N and the start offset (start - centre) in M;
            // T1 is |sw|. Passing the same vertex twice with sw = 2π gives a closed circle.
            E.Add(new Edge { Kind = 1, V0 = a, V1 = b, T0 = 0, T1 = Math.Abs(sw), P = c, N = n, M = Sub(V[a], c) });
            return E.Count - 1;
        }

        /// <summary>
        /// A degenerate edge at a single point, with no geometry; Solid gives it no curve record
        /// and Check requires it to be used exactly once.
        /// </summary>
        public int Apex(int a) { E.Add(new Edge { Kind = 2, V0 = a, V1 = a, T0 = 1, T1 = 0 }); return E.Count - 1; }
        public Face Plane(double[] p, double[] n, double[] u)
        {
            // Both the normal and the reference direction are made unit length; a zero vector
            // becomes +z through Unit.
            var f = new Face { Kind = 0, P = p, N = Unit(n), U = Unit(u) };
            F.Add(f); return f;
        }
        /// <summary>r(z) = r0 + z·slope; slope = (r1−r0)/h.</summary>
        public Face Cone(double[] c, double[] a, double[] m, double slope, bool rev)
        {
            // K stores slope/q and 1/q with q = sqrt(1 + slope²), the sine and cosine of the angle
            // whose tangent is the slope, then the base radius |m|. A slope of 0 gives K = [0, 1,
            // r], a cylinder.
            var q = Math.Sqrt(1 + slope * slope);
            var f = new Face { Kind = 1, P = c, N = Unit(a), U = m, K = new[] { slope / q, 1 / q, Len(m) }, Rev = rev };
            F.Add(f); return f;
        }
        /// <summary>
        /// Returns a signed edge reference for the vertex pair a, b, creating a line on first use.
        /// Example: Shared(3, 7) makes edge e from 3 to 7 and returns e + 1; a later Shared(7, 3)
        /// finds it and, since V0 is not 7, returns -(e + 1).
        /// </summary>
        public int Shared(int a, int b, Dictionary<long, int> map)
        {
            // The key ignores order, so both directions map to the same edge; it is unique only
            // while vertex indices stay below 1000003.
            long key = (long)Math.Min(a, b) * 1000003 + Math.Max(a, b);
            if (map.TryGetValue(key, out var i))
                return E[i].V0 == a ? i + 1 : -(i + 1);
            i = Line(a, b); map[key] = i; return i + 1;
        }

        /// <summary>
        /// For lines P is the start and D the unit direction; for arcs P is the centre, N the
        /// normal and M the start offset. T0 and T1 are the parameter range written into the edge
        /// record.
        /// </summary>
        public sealed class Edge { public int Kind, V0, V1; public double T0, T1; public double[] P, D, N, M; }   // 0 thẳng, 1 tròn, 2 đỉnh suy biến
        /// <summary>
        /// P is the origin or centre, N the normal or axis, U the reference direction and K the
        /// size values whose meaning depends on Kind; Rev is written as the face's sense flag.
        /// </summary>
        public sealed class Face
        {
            public int Kind; public bool Rev;                  // 0 phẳng, 1 trụ/nón, 2 cầu, 3 donut
            public double[] P, N, U, K;
            public readonly List<List<int>> Loops = new List<List<int>>();
        }
    }

    /// <summary>
    /// Input for Region: each loop is a flat [x0, y0, x1, y1, …] array, with the first loop as the
    /// outer boundary.
    /// </summary>
    public sealed class Face
    {
        public readonly List<double[]> Loops = new List<double[]>();
    }

    /// <summary>
    /// Collects the bytes of one record. Every value is a one-byte tag followed by its data,
    /// numbers being written with BitConverter, and each method returns the same Rec so calls can
    /// be chained.
    /// </summary>
    sealed class Rec
    {
        public readonly List<byte> B = new List<byte>();
        public Rec Name(string n)
        {
            // The name is split at each '-' and every part is written with its length; the last
            // part gets a different tag. Example: "plane-surface" becomes 0x0E, 5, "plane", 0x0D,
            // 7, "surface".
            var p = n.Split('-');
            for (int i = 0; i < p.Length; i++) { B.Add(i < p.Length - 1 ? (byte)0x0E : (byte)0x0D); B.Add((byte)p[i].Length); B.AddRange(Encoding.ASCII.GetBytes(p[i])); }
            return this;
        }
        public Rec Ptr(int i) { B.Add(0x0C); B.AddRange(BitConverter.GetBytes(i)); return this; }
        public Rec Int(int i) { B.Add(0x04); B.AddRange(BitConverter.GetBytes(i)); return this; }
        public Rec Dbl(double d) { B.Add(0x06); B.AddRange(BitConverter.GetBytes(d)); return this; }
        /// <summary>
        /// The length is stored in a single byte.
        /// </summary>
        public Rec Str(string s) { var b = Encoding.ASCII.GetBytes(s); B.Add(0x07); B.Add((byte)b.Length); B.AddRange(b); return this; }
        public Rec Bool(bool v) { B.Add(v ? (byte)0x0A : (byte)0x0B); return this; }
        public Rec Pos(double x, double y, double z) { B.Add(0x13); B.AddRange(BitConverter.GetBytes(x)); B.AddRange(BitConverter.GetBytes(y)); B.AddRange(BitConverter.GetBytes(z)); return this; }
        public Rec Dir(double x, double y, double z) { B.Add(0x14); B.AddRange(BitConverter.GetBytes(x)); B.AddRange(BitConverter.GetBytes(y)); B.AddRange(BitConverter.GetBytes(z)); return this; }
        /// <summary>
        /// Every entity record begins with its name, then a null pointer, the integer -1 and
        /// another null pointer, before its own fields.
        /// </summary>
        public Rec Head(string n) => Name(n).Ptr(-1).Int(-1).Ptr(-1);
    }
}
