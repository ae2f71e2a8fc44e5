/*
 * Builds section-view geometry for a drawing by placing visible furniture as substitute blocks or
 * generic rectangles, and by slicing 3D solids with the section plane. Points are projected onto
 * u, the distance along the section line given by r, which is the view direction v turned a
 * quarter turn, and onto depth along v; z is kept as height. Furniture placement works per Insert
 * and writes straight to the shared Ctx output. KcPrepare fills KcFar, KcCuts, KcU, KcBreaks,
 * KcLow and KcFoot on that same Ctx, so KcFarDraw and KcSlabSpans give results only after it has
 * run.
 */
using ACadSharp;


using ACadSharp.Entities;


using ACadSharp.Tables;


using ACadSharp.Tables.Collections;


using System.Collections.Generic;


using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Tạo MẶT CẮT A-A hình học thật từ 3D — cắt các đối tượng theo phương cắt.
/// </summary>
public static partial class KtSection
{
    /// <summary>
    /// Keeps up to max outer outlines, visiting loops from the largest area down, so a loop is
    /// tested only against the larger loops already kept.
    /// </summary>
    static List<List<double[]>> Outermost(List<List<double[]>> all, int max)
    {
        var res = new List<List<double[]>>();
        // Loops with fewer than 3 points or an AreaL below 100 are never kept.
        foreach (var l in all.Where(l => l.Count >= 3).Select(l => new { L = l, A = AreaL(l) })
            .Where(x => x.A >= 100).OrderByDescending(x => x.A).Select(x => x.L))
        {
            double x0 = l.Min(q => q[0]), x1 = l.Max(q => q[0]), y0 = l.Min(q => q[1]), y1 = l.Max(q => q[1]);
            // A loop is dropped as nested when a kept loop's bounding box covers its own within 1
            // unit and at least 90% of its points lie inside that loop with tolerance 1.
            if (!res.Any(k => k.Min(q => q[0]) <= x0 + 1 && k.Max(q => q[0]) >= x1 - 1
                          && k.Min(q => q[1]) <= y0 + 1 && k.Max(q => q[1]) >= y1 - 1
                          && l.Count(q => InsideTol(k, q, 1)) >= 0.9 * l.Count)) res.Add(l);
            if (res.Count >= max) break;
        }
        return res;
    }

    /// <summary>
    /// Convex hull by monotone chain: points are sorted by x then y, then a lower chain and an
    /// upper chain are built.
    /// </summary>
    static List<double[]> Hull(List<double[]> p)
    {
        var pts = p.OrderBy(q => q[0]).ThenBy(q => q[1]).ToList();
        // Fewer than 3 points are returned sorted but without any hull test.
        if (pts.Count < 3) return pts;
        System.Func<double[],double[],double[],double> cr = (o,a,b) => (a[0]-o[0])*(b[1]-o[1])-(a[1]-o[1])*(b[0]-o[0]);
        var lo = new List<double[]>();
        // A cross product of 0 or less pops the last point, so collinear points are left out of
        // the hull.
        foreach (var q in pts) { while (lo.Count>=2 && cr(lo[^2],lo[^1],q)<=0) lo.RemoveAt(lo.Count-1); lo.Add(q); }
        var up = new List<double[]>();
        for (int i=pts.Count-1;i>=0;i--) { var q=pts[i]; while (up.Count>=2 && cr(up[^2],up[^1],q)<=0) up.RemoveAt(up.Count-1); up.Add(q); }
        // The last point of each chain is the first point of the other, so both are removed before
        // joining to avoid duplicates.
        lo.RemoveAt(lo.Count-1); up.RemoveAt(up.Count-1); lo.AddRange(up);
        return lo;
    }

    /// <summary>Khối cao về phía nào (trái=false, phải=true)? Bỏ qua chữ và đối tượng ẩn.</summary>
    static bool TallSide(BlockRecord b, double cx)
    {
        // With no usable entity, side stays equal to cx and the result is false.
        double h=double.MinValue; double side=cx;
        foreach (var e in b.Entities)
        {
            if (e.IsInvisible || e is TextEntity || e is MText) continue;
            var t = LBox(e); if (t==null) continue;
            // The entity with the highest box top sets the side: its box centre x, made relative
            // to BaseX of the block.
            if (t[3] > h) { h = t[3]; side = (t[0]+t[2])/2 - BaseX(b); }
        }
        return side > cx;
    }

    /// <summary>
    /// Draws at scale 1 with generic fallback enabled and reports only whether anything was placed.
    /// </summary>
    static bool FurnElev(KtSection.Ctx c, Insert e, double vx, double vy, double ox, double oy, double px, double py)
        => FurnElevK(c, e, vx, vy, ox, oy, px, py, 1, true) != null;

    /// <summary>Vẽ đồ đạc nhìn thấy (mặt đứng/mặt bên) bằng khối thay thế; trả về khung [u0,u1,z0,z1].</summary>
    static double[] FurnElevK(KtSection.Ctx c, Insert e, double vx, double vy, double ox, double oy,
        double px, double py, double k, bool generic)
    {
        if (Kx.Has(e, "LORLEFEN_FAM")) return FamElev(c, e, vx, vy, ox, oy, px, py, k);
        // r is v turned a quarter turn, for example v=(0,1) gives r=(1,0), so a dot product with r
        // gives the horizontal position u in the section.
        double rx = vy, ry = -vx;
        VisOf(e, out var dd, out var vals, out var vis, out var state, out var states);
        string name = dd != null ? dd.Block.Name : e.Block.Name;
        var map = MapOf(name, state, states);
        string props = map == null ? null : map.Props ?? (map.FrontBlock == name ? PlanProps(e) : null);
        // Both the generic and the substitute paths need the block's visible extents, so without
        // them nothing is drawn.
        var ext = VisExtents(e.Block); if (ext == null) return null;
        string kind = "";
        if (generic)
        {
            var box = KtDoors.InsBox(e);
            double size = box != null ? System.Math.Max(box[2] - box[0], box[3] - box[1]) : 0;
            kind = KindOf(name, e.Layer != null ? e.Layer.Name : "", size);
            // KindOf returning "-" rejects the item, while an empty kind only turns off the
            // generic fallback.
            if (kind == "-") return null;
        }
        if (map == null && (!generic || kind == "")) return null;
        var ctr = InsPt(e, (ext[0] + ext[2]) / 2, (ext[1] + ext[3]) / 2);
        // The four corners of the visible extents are moved to world space and projected onto r; a
        // and b are the furniture's u span in the section.
        var us = new[] { new[] { ext[0], ext[1] }, new[] { ext[2], ext[1] }, new[] { ext[2], ext[3] }, new[] { ext[0], ext[3] } }
            .Select(q => { var w = InsPt(e, q[0], q[1]); return Dot2(w[0] - ox, w[1] - oy, rx, ry); }).ToList();
        double a = us.Min(), b = us.Max();
        double bx = map != null ? map.Bx : 0, by = map != null ? map.By : 1;
        // The facing vector from the map (default (0,1)) is mirrored by the signs of the insert
        // scales, then rotated by the insert rotation and normalised.
        double sx = bx * System.Math.Sign(e.XScale == 0 ? 1 : e.XScale), sy = by * System.Math.Sign(e.YScale == 0 ? 1 : e.YScale);
        double fx = sx * System.Math.Cos(e.Rotation) - sy * System.Math.Sin(e.Rotation);
        double fy = sx * System.Math.Sin(e.Rotation) + sy * System.Math.Cos(e.Rotation);
        double fl = System.Math.Sqrt(fx * fx + fy * fy); if (fl > 1e-9) { fx /= fl; fy /= fl; }
        // Items whose centre lies more than 50 units in front of the section origin, against the
        // view, are skipped.
        if (Dot2(ctr[0] - ox, ctr[1] - oy, vx, vy) < -50) return null;
        double x = Dot2(ctr[0] - ox, ctr[1] - oy, rx, ry);
        // A facing within about 45 degrees of the view axis (|cos| of at least 0.7) counts as a
        // front view, otherwise as a side view.
        bool front = System.Math.Abs(Dot2(fx, fy, vx, vy)) >= 0.7;
        bool backAtB = Dot2(fx, fy, rx, ry) > 0;
        string blk = map == null ? null : front ? map.FrontBlock : map.SideBlock;
        string st = map == null ? null : front ? map.FrontState : map.SideState;
        // When the map names no block, or would only give back the same block with no state, the
        // generic rectangle drawing is used.
        if (blk == null || (map.FrontBlock == map.SideBlock && st == null && blk == name))
        {
            if (!generic || kind == "") return null;
            return DrawGeneric(c, kind, name, front, a, b, backAtB, px, py, k);
        }
        // Source order: the item's own dynamic block when names match, then a block of the current
        // document, then the "bathroom" library file.
        var src = blk == name && dd != null ? dd.Block : c.Doc.BlockRecords.TryGetValue(blk, out var found) ? found : null;
        if (src == null) src = LibBlock(c, "bathroom", blk);
        if (src == null) return null;
        var def = DynDef.Of(src);
        Insert ins;
        if (def != null && def.Unsupported == null)
        {
            var vp = def.Vis.FirstOrDefault();
            // Reusing the item's own block keeps its parameter values; a different block starts
            // from its defaults.
            var dv = blk == name && vals != null ? vals.Clone() : def.Defaults();
            if (st != null)
            {
                // A requested visibility state that the block does not define cancels the drawing
                // instead of showing the wrong state.
                if ((object)vp == null || !vp.States.Values.Any(s => s.Name == st)) return null;
                dv.Vis[vp.Id] = st;
            }
            SetProps(def, dv, props);
            try { ins = DynBlock.NewInsert(c.Doc, def, dv); } catch { return null; }
        }
        else
        {
            // A plain block cannot take a visibility state, so a mapping that asks for one is
            // dropped.
            if (st != null) return null;
            ins = CadEditor.InsertOf(src);
        }
        var ie = VisExtents(ins.Block); if (ie == null) return null;
        double l0 = ie[0], z0 = ie[1], l1 = ie[2], z1 = ie[3], mid = (l0 + l1) / 2;
        bool flip = false;
        // In side view the block is mirrored when its tall part does not face the same way as the
        // item's back.
        if (!front) flip = TallSide(ins.Block, mid) != backAtB;
        double sc = flip ? -k : k;
        // A block that reaches below z=-1 is raised so its bottom sits at 0, unless the map gives
        // its own lift.
        double lift = map.Lift > 0 ? map.Lift : z0 < -1 ? -z0 : 0;
        double ix = px + k * x - sc * mid;
        if (!front)
            ix = backAtB ? px + k * b - (sc > 0 ? k * l1 : -k * l0) : px + k * a - (sc > 0 ? k * l0 : -k * l1);
        // With generic fallback on, a block whose width differs from the plan span by more than
        // the 0.85 to 1.18 band is stretched in x; for example a span of 600 over a block width of
        // 400 gives f=1.5.
        if (generic && l1 - l0 > 1 && b - a > 1)
        {
            double f = (b - a) / (l1 - l0);
            if (f < 0.85 || f > 1.18)
            {
                sc *= f;
                double ak = System.Math.Abs(sc);
                ix = px + k * x - sc * mid;
                if (!front)
                    ix = backAtB ? px + k * b - (sc > 0 ? ak * l1 : -ak * l0) : px + k * a - (sc > 0 ? ak * l0 : -ak * l1);
            }
        }
        ins.XScale = sc; ins.YScale = k; ins.ZScale = k; ins.Rotation = 0;
        ins.InsertPoint = new CSMath.XYZ(ix, py + k * lift, 0);
        ins.Layer = c.L("KT-CHITIET");
        // Silhouettes are wiped before the insert is added so that lines behind the furniture are
        // hidden; the filled option is off for block names containing "kính".
        foreach (var sil in Silhouette(ins, generic && blk.IndexOf("kính", System.StringComparison.OrdinalIgnoreCase) < 0)) Wipe(c, sil);
        c.Out.Add(ins);
        c.NFurn++;
        // The returned frame is in unscaled section units: u from the insert's x extents, z from
        // the lifted block extents.
        double u0 = (ix + sc * l0 - px) / k, u1 = (ix + sc * l1 - px) / k;
        return new[] { System.Math.Min(u0, u1), System.Math.Max(u0, u1), lift + z0, lift + z1 };
    }

    /// <summary>
    /// Loads a block from the file key.dwg in the library folder and imports its definition into
    /// the current document; any missing folder, file or block, or any exception, gives null.
    /// </summary>
    static ACadSharp.Tables.BlockRecord LibBlock(KtSection.Ctx c, string key, string name)
    {
        try
        {
            var root = KtDoors.FindLibrary(); if (root == null) return null;
            var p = System.IO.Path.Combine(root, key + ".dwg"); if (!System.IO.File.Exists(p)) return null;
            var bd = KtDoors.LibDoc(p);
            if (!bd.BlockRecords.TryGetValue(name, out var br)) return null;
            return DynImport.Def(c.Doc, br, out _);
        }
        catch { return null; }
    }

    /// <summary>Vẽ đồ đạc dạng khối chữ nhật đơn giản hoá.</summary>
    static double[] DrawGeneric(KtSection.Ctx c, string kind, string name, bool front,
        double a, double b, bool backAtB, double px, double py, double k)
    {
        // Rectangles under 1 unit in either direction are thrown out, and with none left the item
        // is not counted.
        var rects = Generic(kind, name, front, a, b, backAtB)
            .Where(r => r[1] - r[0] >= 1 && r[3] - r[2] >= 1).ToList();
        if (rects.Count == 0) return null;
        // All masks are drawn before any outline, so one rectangle's mask never covers another's
        // edge.
        foreach (var r in rects) Mask(c, px + k * r[0], py + k * r[2], px + k * r[1], py + k * r[3]);
        foreach (var r in rects) Rect(c, px + k * r[0], py + k * r[2], px + k * r[1], py + k * r[3], "KT-CHITIET");
        c.NFurn++;
        return new double[] { rects.Min(r => r[0]), rects.Max(r => r[1]), rects.Min(r => r[2]), rects.Max(r => r[3]) };
    }

    // ===================== KhoiCat: CẮT qua solid 3D   =====================

    /// <summary>Solid thuộc tầng (khi không chia theo tầng: gán cho tầng đầu).</summary>
    static IEnumerable<Kt3D.KcSolidPub> KcOf(KtSection.Ctx c, KtSection.Storey st, bool first)
    {
        // With storey splitting on, solids go to the storey whose name equals their Level; with it
        // off, every solid goes to the first storey only.
        if (c.Kc == null) yield break;
        foreach (var s in c.Kc)
            if (c.KcTang ? s.Level == st.Name : first) yield return s;
    }

    /// <summary>
    /// Projects a solid's vertices to (u, depth along v, z) relative to the given origin.
    /// </summary>
    static List<double[]> KcVerts(Kt3D.KcSolidPub s, double ox, double oy, double rx, double ry, double vx, double vy)
    {
        var v = new List<double[]>();
        System.Func<double,double,double,double[]> P = (x,y,z) => new double[] {
            Dot2(x-ox,y-oy,rx,ry), Dot2(x-ox,y-oy,vx,vy), z };
        if (s.Q != null)
        {
            // Prism solids give their footprint twice, bottom ring first and then top ring, so
            // indices 0..n-1 are the bottom ring that KcSlice reads.
            foreach (double z in new[] { s.Zb, s.Zt })
                foreach (var p in s.Q) v.Add(P(p[0], p[1], z));
        }
        else if (s.Pts != null)
            foreach (var p in s.Pts) v.Add(P(p[0], p[1], p[2]));
        return v;
    }

    static System.Collections.Generic.List<double[]> Hull2(List<double[]> pts)
    {
        // Like Hull, but in one list; collinear points within 1e-9 are dropped.
        var p = pts.OrderBy(q => q[0]).ThenBy(q => q[1]).ToList(); if (p.Count < 3) return p;
        System.Func<double[], double[], double[], double> cr = (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
        var lo = new List<double[]>();
        foreach (var q in p) { while (lo.Count >= 2 && cr(lo[^2], lo[^1], q) <= 1e-9) lo.RemoveAt(lo.Count - 1); lo.Add(q); }
        // lt keeps the upper pass from popping points that belong to the lower chain.
        int lt = lo.Count + 1;
        for (int i = p.Count - 2; i >= 0; i--){ var q = p[i]; while (lo.Count >= lt && cr(lo[^2], lo[^1], q) <= 1e-9) lo.RemoveAt(lo.Count - 1); lo.Add(q); }
        // The upper pass ends on the first point again, so that repeated point is removed.
        lo.RemoveAt(lo.Count - 1);
        return lo;
    }

    /// <summary>Cắt đa giác lồi (u,z) theo dải u = u0..u1.</summary>
    static List<double[]> ClipU(List<double[]> poly, double u0, double u1)
    {
        // One Sutherland-Hodgman pass keeps the side where sg*(u-b) is 0 or more and adds the
        // crossing point on each edge that changes side.
        System.Func<List<double[]>, double, double, List<double[]>> side = (pl, b, sg) =>
        {
            var o = new List<double[]>();
            int n = pl.Count;
            for (int i = 0; i < n; i++)
            {
                var A = pl[i]; var B = pl[(i + 1) % n];
                double da = sg * (A[0] - b), db = sg * (B[0] - b);
                if (da >= 0) o.Add(A);
                if ((da >= 0) != (db >= 0)) { double t = da / (da - db); o.Add(new[] { A[0] + t * (B[0] - A[0]), A[1] + t * (B[1] - A[1]) }); }
            }
            return o;
        };
        // It first keeps u of at least u0, then u of at most u1; fewer than 3 remaining points
        // give null.
        var r = side(poly, u0, 1); if (r.Count >= 3) r = side(r, u1, -1);
        return r.Count >= 3 ? r : null;
    }

    /// <summary>
    /// Shoelace formula; the absolute value makes the vertex order irrelevant.
    /// </summary>
    static double Area2(List<double[]> p)
    {
        double s = 0; for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a[0] * b[1] - b[0] * a[1]; }
        return System.Math.Abs(s) / 2;
    }

    /// <summary>Solid 3D bị cắt bởi mặt phẳng cắt (v=0) → đa giác (u,z) cho 2D.</summary>
    static List<double[]> KcSlice(Kt3D.KcSolidPub s, List<double[]> v)
    {
        var pts = new List<double[]>();
        if (s.Q != null)
        {
            // A prism cuts to a rectangle: the u range where the bottom ring meets the plane,
            // spanning Zb to Zt.
            int n = s.Q.Count; var us = new List<double>();
            for (int i = 0; i < n; i++)
            {
                var A = v[i]; var B = v[(i + 1) % n];
                if (System.Math.Abs(A[1]) < 1e-6) us.Add(A[0]);
                // Only edges that strictly cross the plane are interpolated; vertices on it were
                // already taken above.
                if ((A[1] < -1e-6 && B[1] > 1e-6) || (A[1] > 1e-6 && B[1] < -1e-6))
                { double t = A[1] / (A[1] - B[1]); us.Add(A[0] + t * (B[0] - A[0])); }
            }
            if (us.Count < 2) return null;
            // A cut narrower than 0.5 units counts as touching only.
            double u0 = us.Min(), u1 = us.Max(); if (u1 - u0 < 0.5) return null;
            return new List<double[]> { new[]{u0,s.Zb}, new[]{u1,s.Zb}, new[]{u1,s.Zt}, new[]{u0,s.Zt} };
        }
        else if (s.Faces != null)
        {
            // Face meshes collect vertices lying on the plane plus edge crossings, then use their
            // convex hull as the cut face.
            foreach (var q in v) if (System.Math.Abs(q[1]) < 1e-6) pts.Add(new[] { q[0], q[2] });
            foreach (var f in s.Faces) for (int k = 0; k < f.Length; k++)
            { var A = v[f[k]]; var B = v[f[(k + 1) % f.Length]];
              if ((A[1] < -1e-6 && B[1] > 1e-6) || (A[1] > 1e-6 && B[1] < -1e-6))
              { double t = A[1] / (A[1] - B[1]); pts.Add(new[] { A[0] + t * (B[0] - A[0]), A[2] + t * (B[2] - A[2]) }); } }
        }
        if (pts.Count < 3) return null;
        // Hulls with an area of 1 or less are treated as no cut; solids with neither Q nor Faces
        // end here too, with no points.
        var hull = Hull2(pts); if (hull.Count < 3 || Area2(hull) <= 1) return null;
        return hull;
    }

    /// <summary>Cọc: chỉ giữ đoạn PileShow dưới đỉnh cọc và ghi lại chỗ ngắt.</summary>
    static List<double[]> PileCut(KtSection.Ctx c, Kt3D.KcSolidPub s, List<double[]> poly)
    {
        // Only solids whose What starts with "cọc" are shortened; all others, and a null poly,
        // pass through as they are.
        if (poly == null || !(s.What ?? "").StartsWith("cọc", System.StringComparison.Ordinal)) return poly;
        double zh = poly.Max(p => p[1]), zlo = poly.Min(p => p[1]);
        double zc = zh - PileShow;
        // A pile no more than 300 units longer than PileShow is kept whole.
        if (zlo > zc - 300) return poly;
        // The coordinates are swapped so that ClipU, which clips on the first value, can clip by
        // height from zc up to just above the top.
        var uv = poly.Select(p => new[] { p[1], p[0] }).ToList();
        var cut = ClipU(uv, zc, zh + 1);
        if (cut == null) return poly;
        var outp = cut.Select(p => new[] { p[1], p[0] }).ToList(); // về (u,z)
        double a = outp.Min(p => p[0]), b = outp.Max(p => p[0]);
        c.KcBreaks.Add(new[] { a, b, zc }); // (u min, u max, cao độ chỗ ngắt)
        return outp;
    }

    /// <summary>Chuẩn bị solid theo từng tầng: phần bị cắt (KcCuts) và phần nhìn xa (KcFar).</summary>
    static void KcPrepare(KtSection.Ctx c, List<KtSection.Storey> ts, double rx, double ry,
                          double vx, double vy, double len, double depth)
    {
        // With no solids, KcFar is not filled, so KcFarDraw draws nothing.
        if (c.Kc == null || c.Kc.Count == 0) return;
        for (int i = 0; i < ts.Count; i++)
        {
            var st = ts[i];
            var rec = new List<List<double[]>>();
            // Each storey gets a new far-view list, which replaces any earlier one.
            c.KcFar[st] = rec;
            foreach (var s in KcOf(c, st, i == 0))
            {
                var v = KcVerts(s, st.Ox, st.Oy, rx, ry, vx, vy);
                if (v.Count < 3) continue;
                double zlo = v.Min(p => p[1]);
                // Solids lying entirely in front of the plane are dropped, and so are solids
                // starting beyond the depth limit; zlo holds the smallest depth, not a height.
                if (v.Max(p => p[1]) < -1e-6) continue;
                if (zlo > depth) continue;
                if (zlo > 1e-6) // nằm sau mặt cắt: nhìn xa
                {
                    // Solids wholly behind the plane are drawn as the convex hull of their (u,z)
                    // projection, clipped to the section length.
                    var outer = Hull2(v.Select(p => new[] { p[0], p[2] }).ToList());
                    var cut = PileCut(c, s, ClipU(outer, 0, len)); if (cut != null) rec.Add(cut);
                }
                else
                {
                    var cut = KcSlice(s, v); if (cut == null) continue;
                    cut = PileCut(c, s, ClipU(cut, 0, len)); if (cut == null) continue;
                    // Lean concrete gets material 2; every other cut takes its material from Conc.
                    bool locon = (s.What ?? "").StartsWith("bê tông lót", System.StringComparison.Ordinal);
                    var r = new KtSection.KcCutRec { P = cut,
                        Mat = locon ? 2 : Conc(c, 3),
                        Type = s.Type, Cat = s.Cat, What = s.What,
                        Top = cut.Max(p => p[1]), Zb = cut.Min(p => p[1]),
                        U0 = cut.Min(p => p[0]), U1 = cut.Max(p => p[0]) };
                    c.KcCuts.Add(r);
                    // KcU grows into the union of the u ranges of all cuts.
                    c.KcU = c.KcU == null ? new[] { r.U0, r.U1 }
                          : new[] { System.Math.Min(c.KcU[0], r.U0), System.Math.Max(c.KcU[1], r.U1) };
                    bool pile = (s.What ?? "").StartsWith("cọc", System.StringComparison.Ordinal); // cọc KHÔNG hạ KcFoot
                    // Foundation cuts lower KcLow, and lower KcFoot unless they are lean concrete;
                    // piles change neither.
                    if (s.Cat == "MONG" && !pile) { c.KcLow = System.Math.Min(c.KcLow, r.Zb);
                        if (!locon) c.KcFoot = System.Math.Min(c.KcFoot, r.Zb); }
                }
            }
        }
    }

    static void KcFarDraw(KtSection.Ctx c, KtSection.Storey st, System.Func<double,double> fx, System.Func<double,double> fy)
    {
        if (!c.KcFar.TryGetValue(st, out var rec)) return;
        // Far outlines are mapped into sheet space by fx and fy and drawn on the KT-NHIN layer.
        foreach (var pr in rec) AddP(c, pr.Select(p => new[] { fx(p[0]), fy(p[1]) }).ToList(), "KT-NHIN");
    }

    /// <summary>Các đoạn sàn bị cắt có mặt trên gần cao độ z (trong 300 mm).</summary>
    static List<double[]> KcSlabSpans(KtSection.Ctx c, double z)
        => c.KcCuts.Where(r => r.Type == "san" && System.Math.Abs(r.Top - z) <= 300)
                   .Select(r => new[] { r.U0, r.U1 }).ToList();
}
