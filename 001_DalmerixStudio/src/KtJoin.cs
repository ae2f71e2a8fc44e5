/*
 * Merges two or more selected wall outlines, closed polylines or regions, into one region and
 * rewires the drawing data attached to them. Run filters the selection, then picks JoinPlain or,
 * when any wall carries a KT_HOSTW link, JoinLinked. Both paths call JoinFaces, which treats any
 * four-corner right-angled outline as a strip with an axis and half-width, adds the square where
 * two strip axes cross near their ends, and unions everything. Each path then builds the region,
 * carries over extended data, quantity metadata and axes, adds the new region, hatch and plaster
 * inside one editor Begin/End group, and deletes the replaced entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace Dalmerix.Studio;

/// <summary>NTUONG: hợp nhiều tường thành một REGION — góc giao của hai dải tường chữ nhật được bù,
/// hatch gốc thay bằng hatch mới, cửa liên kết chuyển sang nguồn mới</summary>
public static class KtJoin
{
    /// <summary>
    /// Returns the outline's XY vertices, or null with a message when the polyline is open, has any
    /// arc segment, sits off Z=0, or has a normal that is not the +Z axis.
    /// </summary>
    static List<double[]>? PolyPts(LwPolyline pl, out string? err)
    {
        err = null;
        if (!pl.IsClosed || pl.Vertices.Any(v => v.Bulge != 0) || Math.Abs(pl.Elevation) > 1e-6
            || Math.Abs(pl.Normal.X) > 1e-6 || Math.Abs(pl.Normal.Y) > 1e-6 || pl.Normal.Z < 0)
        { err = "Cần polyline kín, cạnh thẳng trên WCS XY, Z=0."; return null; }
        return pl.Vertices.Select(v => new[] { v.Location.X, v.Location.Y }).ToList();
    }

    static double D(double[] a, double[] b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
    static double[] Mid(double[] a, double[] b) => new[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2 };
    static double Ang(double[] a, double[] b) => Math.Atan2(b[1] - a[1], b[0] - a[0]);

    /// <summary>Dải tường hình chữ nhật (polyline 4 cạnh vuông góc) → (trung điểm cạnh mút trước, cạnh mút sau)</summary>
    static double[][]? RectAxis(Entity e, out string? err)
    {
        err = null;
        if (e is not LwPolyline a) return null;
        var p = PolyPts(a, out err);
        return p == null ? null : RectAxisPts(p);
    }

    /// <summary>Dải tường hình chữ nhật (bốn đỉnh, các góc vuông) → trung điểm hai cạnh ngắn, nửa chiều rộng</summary>
    internal static double[][]? RectAxisPts(List<double[]> pts)
    {
        // Opposite sides must match within 1e-5 and the corner at b must be square, so a=(0,0),
        // b=(10,0), c=(10,2), d=(0,2) gives l1=10, l2=2 and passes.
        if (pts.Count != 4) return null;
        var (a, b, c, d) = (pts[0], pts[1], pts[2], pts[3]);
        double l1 = D(a, b), l2 = D(b, c);
        if (l1 <= 1e-6 || l2 <= 1e-6 || Math.Abs(l1 - D(c, d)) > 1e-5 || Math.Abs(l2 - D(d, a)) > 1e-5
            || Math.Abs(Math.Cos(Ang(a, b) - Ang(b, c))) >= 1e-7)
            return null;
        // The axis joins the midpoints of the two short sides; for the example above that is (0,1)
        // to (10,1) with half-width 1. A square takes the second branch.
        return l1 > l2
            ? new[] { Mid(a, d), Mid(b, c), new[] { l2 / 2 } }
            : new[] { Mid(a, b), Mid(d, c), new[] { l1 / 2 } };
    }

    /// <summary>
    /// Intersects the line through p at angle a1 with the line through q at angle a2 by solving p +
    /// t·u = q + s·v with cross products; returns null when they are parallel within 1e-15.
    /// </summary>
    static double[]? Inters(double[] p, double a1, double[] q, double a2)
    {
        double d = Math.Cos(a1), e = Math.Sin(a1), f = Math.Cos(a2), g = Math.Sin(a2);
        double den = d * g - e * f;
        if (Math.Abs(den) < 1e-15) return null;
        double t = ((q[0] - p[0]) * g - (q[1] - p[1]) * f) / den;
        return new[] { p[0] + t * d, p[1] + t * e };
    }

    /// <summary>Góc giao nhau của hai tường (cùng dữ liệu RectAxisPts) — bốn đỉnh vùng chồng dạng x0,y0,…,x3,y3;
    /// null nếu song song hoặc không giao</summary>
    internal static double[]? CornerPatch(double[][] t1, double[][] t2)
    {
        // Each argument is a RectAxisPts result: axis start, axis end, then a one-element array
        // holding the half-width.
        double[] p = t1[0], q = t1[1], x = t2[0], y = t2[1];
        double hw = t1[2][0], hx = t2[2][0];
        double a1 = Ang(p, q), a2 = Ang(x, y);
        // Parallel or nearly parallel axes (sine of the angle between them at most 1e-6) never
        // form a corner.
        if (Math.Abs(Math.Sin(a1 - a2)) <= 1e-6) return null;
        double[]? cen = Inters(p, a1, x, a2);
        // The axes' crossing point must lie within the other wall's half-width of an end of each
        // wall, so only walls meeting end to end get a patch, not strips crossing mid-length.
        if (cen == null || Math.Min(D(cen, p), D(cen, q)) > hx + 1e-5 || Math.Min(D(cen, x), D(cen, y)) > hw + 1e-5)
            return null;
        var outKt = new List<double>();
        // Offsetting each axis by ±its half-width along its normal and crossing the four pairs
        // gives the patch corners in loop order. Axes (0,1)→(9,1) with hw=1 and (9,0)→(9,8) with
        // hx=1 meet at (9,1) and yield the square from x 8 to 10 and y 0 to 2.
        foreach (var s in new[] { new[] { -1.0, -1.0 }, new[] { -1.0, 1.0 }, new[] { 1.0, 1.0 }, new[] { 1.0, -1.0 } })
        {
            var a = new[] { cen[0] + Math.Cos(a1 + Math.PI / 2) * s[0] * hw, cen[1] + Math.Sin(a1 + Math.PI / 2) * s[0] * hw };
            var b = new[] { cen[0] + Math.Cos(a2 + Math.PI / 2) * s[1] * hx, cen[1] + Math.Sin(a2 + Math.PI / 2) * s[1] * hx };
            var k = Inters(a, a1, b, a2);
            if (k == null) return null;
            outKt.Add(k[0]); outKt.Add(k[1]);
        }
        return outKt.ToArray();
    }

    /// <summary>Hợp các đa giác tường thô thành vùng rời rạc (hoặc liên thông)</summary>
    static List<AcisWriter.Face>? JoinFaces(List<Entity> walls, out string? err)
    {
        err = null;
        var rects = new List<double[][]>();
        foreach (var w in walls)
        {
            // A Region gives null without an error and is simply not treated as a strip; only a
            // polyline failing PolyPts aborts the whole join.
            var r = RectAxis(w, out err);
            if (err != null) return null;
            if (r != null) rects.Add(r);
        }
        var polys = new List<IEnumerable<double[]>>();
        foreach (var w in walls)
        {
            // The second pass validates polylines again because err from the first loop is
            // overwritten per wall; every wall, strip or not, contributes its own loops.
            if (w is LwPolyline pl && PolyPts(pl, out err) == null) return null;
            var pts = KtEdit.Loops(w);
            if (pts.Count == 0) { err = "Đường bao không tạo thành một REGION hợp lệ."; return null; }
            polys.Add(pts);
        }
        // Every pair of strips is tested, so n strips cost n(n-1)/2 CornerPatch calls; the patches
        // are united with the wall loops rather than replacing them.
        for (int i = 0; i < rects.Count; i++)
            for (int j2 = i + 1; j2 < rects.Count; j2++)
            {
                var p = CornerPatch(rects[i], rects[j2]);
                if (p != null) polys.Add(new[] { p });
            }
        var u = PolyOps.Union(polys);
        if (u.Count == 0) { err = "Vùng hợp rỗng"; return null; }
        return u;
    }

    /// <summary>Meta KT_QTY của tường W: ["W",cd,l,c,dày,cao] hoặc null</summary>
    static List<object>? WMeta(Entity e)
    {
        // Accepts only six values starting with "W" whose thickness (index 4) and height (index 5)
        // are positive doubles.
        var v = Kx.Values(e, "KT_QTY");
        return v.Count == 6 && Equals(v[0], "W")
            && v[4] is double d && d > 0 && v[5] is double h && h > 0 ? v : null;
    }

    /// <summary>Meta KT_QTY chung khi tất cả tường W cùng l/c và cùng dày (±0.5), cao lấy lớn nhất;
    /// null nếu khác nhau</summary>
    internal static object?[]? Common(System.Collections.Generic.IEnumerable<Entity> ents)
    {
        // Entities without valid W metadata are ignored; if none have it there is no common value.
        List<List<object>>? ms = ents.Select(WMeta).Where(m => m != null).ToList()!;
        if (ms.Count == 0) return null;
        var m0 = ms[0];
        // Indices 2 and 3 must be equal everywhere, while thickness may differ by up to 0.5 from
        // the first wall's, so 200 and 200.3 match and the first wall's 200 is kept.
        if (!ms.All(m => Equals(m[2], m0[2]) && Equals(m[3], m0[3])
                         && Math.Abs((double)m![4] - (double)m0[4]) <= 0.5)) return null;
        // Index 1 stays as is only if every wall agrees, otherwise it becomes "T"; height is the
        // maximum, so 3000 and 3300 give 3300.
        return new object?[] { "W", ms.All(m => Equals(m![1], m0[1])) ? m0[1] : "T",
            m0[2], m0[3], m0[4], ms.Max(m => (double)m![5]) };
    }

    static void SetQty(Entity e, object?[] q) => Kx.Set(e, "KT_QTY", q);

    /// <summary>Hatch gốc của các tường nguồn nằm gọn trong khung các tường (hoặc không có khung) — xóa cùng</summary>
    static List<Entity> OldHatches(KtModel m, List<Entity> walls)
    {
        // A hatch owned by a wall through KT_OWNER is deleted with it when it has no box, when no
        // wall has a box, or when its box fits inside one wall's box with 1 unit of slack on each
        // bound.
        var boxes = walls.Select(KtModel.Box).Where(b => b != null).ToList()!;
        var o = new List<Entity>();
        foreach (var w in walls)
            foreach (var h in m.RefsTo(w, "KT_OWNER").OfType<Hatch>())
            {
                var b = KtModel.Box(h);
                if (b == null || boxes.Count == 0 || boxes.Any(x => b[0] >= x[0] - 1 && b[1] >= x[1] - 1
                                                                && b[2] <= x[2] + 1 && b[3] <= x[3] + 1))
                    o.Add(h);
            }
        // Two walls may reference the same hatch, so duplicates are removed before the list is
        // used for deletion.
        return o.Distinct().ToList();
    }

    /// <summary>Polyline/Region trên KT-TUONG là tường thường (không phải tấm hoàn thiện/ngách/lỗ mở)?</summary>
    static bool IsWallEntity(Entity e) => KtModel.IsWall(e);

    /// <summary>Lớp KT-HATCH (lõi) hoặc KT-TUONG, màu và kiểu đường theo lớp; lõi lấy độ nét của lớp KT-TUONG</summary>
    static void WallStyle(CadDocument doc, Entity e, bool core)
    {
        // A region with a separate plaster layer goes on KT-HATCH but takes the KT-TUONG layer's
        // line weight, so its outline still prints like a wall.
        e.Layer = KtWalls.EnsureLayer(doc, core ? "KT-HATCH" : "KT-TUONG");
        e.Color = Color.ByLayer;
        if (doc.LineTypes.TryGetValue("ByLayer", out var bl)) e.LineType = bl;
        e.LineWeight = core ? KtWalls.EnsureLayer(doc, "KT-TUONG").LineWeight
            : LineWeightType.ByLayer;
    }

    /// <summary>Nối tường đã chọn thành một; <paramref name="mat"/> = chỉ số vật liệu hatch trong WallOpts</summary>
    public static string Run(CadEditor ed, IEnumerable<Entity> sel, int mat, double gap = 0, double ang = Math.PI / 4)
    {
        var doc = ed.Doc;
        // Only polylines or regions in the editor's document that pass the wall test are kept;
        // repeated picks collapse through Distinct.
        var walls = sel.Where(e => e.Document == doc && (e is LwPolyline || e is Region)
                                   && IsWallEntity(e)).Distinct().ToList();
        if (walls.Count == 1) return "NTUONG: các tường chọn đã là một tường (TU tự nối khi vẽ) — không cần nối thêm.";
        if (walls.Count < 2) return "NTUONG: cần ít nhất hai tường (LWPOLYLINE / REGION trên KT-TUONG, hoặc lõi tường có vữa trên KT-HATCH).";
        // A non-positive gap means the document's default hatch gap.
        if (gap <= 0) gap = KtWalls.DefaultGap(doc);
        var m = KtModel.Build(doc);
        // A KT_HOSTW handle on any selected wall sends the whole selection through the door-linked
        // path.
        if (!walls.Any(w => Kx.Handle(w, "KT_HOSTW") != 0)) return JoinPlain(ed, m, walls, mat, gap, ang);
        return JoinLinked(ed, m, walls, mat, gap, ang);
    }

    static Region? NewRegion(List<AcisWriter.Face> faces)
    {
        // The ACIS writer may fail, and then no region is produced and the callers report an
        // error.
        var acis = AcisWriter.Region(faces);
        return acis == null ? null : new Region { AcisData = acis };
    }

    static string JoinPlain(CadEditor ed, KtModel m, List<Entity> walls, int mat, double gap, double ang)
    {
        var doc = ed.Doc;
        var faces = JoinFaces(walls, out var err);
        if (faces == null) return "NTUONG: " + err;
        var reg = NewRegion(faces);
        if (reg == null) return "NTUONG: không ghi được REGION";
        // XDATA lấy từ tường đầu tiên (REGION: chép toàn bộ, polyline: chỉ KT_WALL_CORE)
        if (walls[0] is Region wr) DynBlock.CopyXData(wr, reg);
        else if (Kx.Get(walls[0], "KT_WALL_CORE") is { } wc) reg.ExtendedData.Add("KT_WALL_CORE", new ExtendedData(wc.Records));
        // Applies the shared quantity metadata only when Common finds all W walls compatible.
        var q0 = Common(walls);
        if (q0 != null) SetQty(reg, q0);
        // giữ trục tường (KT_WALLAX) từ các tường nguồn
        var axes = AxesOf(ed.Doc, m, walls);
        // An inherited KT_WALLAX entry is removed when the sources have no axis components, so no
        // stale axis remains.
        if (axes.Count > 0) KtWallTypes.WriteAxes(reg, axes); else Kx.Remove(reg, "KT_WALLAX");
        var hasCore = Kx.Has(reg, "KT_WALL_CORE");
        // Plaster pieces are regions or polylines linked to a source wall by KT_FINISH_OWNER.
        var oldP = walls.SelectMany(w => m.RefsTo(w, "KT_FINISH_OWNER"))
                        .Where(x => x is Region || x is LwPolyline).Distinct().ToList();
        Region? preg = null;
        // Each piece's thickness is the first double in its KT_PLASTER values, or 0 when it has
        // none.
        if (oldP.Count > 0)
        {
            // vữa của các tường nguồn hợp lại, trừ phần lõi; dày lấy lớn nhất
            double maxDay = oldP.Max(x => Kx.Values(x, "KT_PLASTER").OfType<double>().DefaultIfEmpty(0).First());
            preg = NewRegion(PolyOps.Difference(PolyOps.AllLoops(
                       PolyOps.Union(oldP.Select(KtEdit.Loops))), new[] { PolyOps.AllLoops(faces) }));
            // Once plaster is kept separately, the merged region is flagged as a core, which in
            // turn places it on KT-HATCH in WallStyle.
            Kx.Set(reg, "KT_WALL_CORE", new object?[] { (short)1 });
            hasCore = true;
            if (preg is { } vp)
            {
                vp.Layer = KtWalls.EnsureLayer(doc, "KT-VUA");
                vp.Color = Color.ByLayer;
                Kx.Set(vp, "KT_PLASTER", new object?[] { maxDay });
            }
        }
        WallStyle(doc, reg, hasCore);
        var old = OldHatches(m, walls);
        ed.Begin("Nối tường (NTUONG)");
        try
        {
            // The region is added before the hatch and plaster, which store reg.Handle as their
            // owner.
            ed.AddEntities(new List<Entity> { reg }, "Tường hợp");
            var h = KtWalls.MakeHatch(doc, PolyOps.AllLoops(faces).ToList(), mat, gap, ang);
            if (h != null)
            {
                Kx.Set(h, "KT_OWNER", new object?[] { reg.Handle });
                ed.AddEntities(new List<Entity> { h }, "Hatch tường hợp");
            }
            if (preg != null)
            {
                Kx.Set(preg, "KT_FINISH_OWNER", new object?[] { reg.Handle });
                ed.AddEntities(new List<Entity> { preg }, "Vữa hợp");
            }
            // Source walls, their old hatches and the old plaster go in one delete call inside the
            // same undo group as the additions.
            ed.Delete(walls.Concat(old).Concat(oldP).Distinct().ToList());
        }
        finally { ed.End(); }
        // The material index is clamped to 0–6 before looking up its name; mat 0 adds no hatch
        // text.
        return "NTUONG: đã hợp " + walls.Count + " tường thành REGION"
            + (mat > 0 ? ", hatch " + WallOpts.MatNames[Math.Max(0, Math.Min(6, mat))] : "")
            + (preg != null ? ", vữa hợp lại" : "")
            + (q0 != null ? ", KT_QTY chung " + q0[1] : "");
    }

    /// <summary>Trục tường (các thành phần) của các tường nguồn, gộp theo thứ tự chọn</summary>
    static List<WallComp> AxesOf(CadDocument doc, KtModel m, IEnumerable<Entity> walls)
    {
        // Components are appended wall by wall in selection order, without removing duplicates.
        var axes = new List<WallComp>();
        foreach (var w in walls)
            axes.AddRange(KtWallTypes.CompsOf(doc, m, w, out _));
        return axes;
    }

    static string JoinLinked(CadEditor ed, KtModel m, List<Entity> walls, int mat, double gap, double ang)
    {
        var doc = ed.Doc;
        // The linked path refuses walls that have a core flag or their own plaster pieces, before
        // anything is changed.
        if (walls.Any(w => Kx.Has(w, "KT_WALL_CORE")
              || m.RefsTo(w, "KT_FINISH_OWNER").Any(x => x is Region || x is LwPolyline)))
            return "NTUONG: Tường có lớp vữa trát vẽ sẵn: chưa hỗ trợ hợp khi đã liên kết cửa.";
        var srcs = new List<Entity>();
        var pieces = new List<Entity>();
        var qs = new List<List<object?>?>();
        var doors = new List<Insert>();
        var tmp = new List<Entity>();
        // Maps each selected wall to its stored source entity, or null, keyed by reference.
        var srcMap = walls.ToDictionary(w => w, w => KtDoors.SourceOf(doc, w), ReferenceEqualityComparer.Instance);
        // Common metadata is computed over selected walls and their sources together, so both must
        // agree.
        var com = Common(walls.Concat(srcMap.Values.Where(s => s != null).Select(s => s!)));
        foreach (var w in walls)
        {
            var src = srcMap[w];
            if (src != null)
            {
                // A wall with a source is replaced in the union by an unattached region copying
                // the source's ACIS body; these temporaries never enter the document.
                var t = new Region { AcisData = ((Region)src).AcisData, Layer = KtWalls.EnsureLayer(doc, "KT-TUONG") };
                pieces.Add(t); tmp.Add(t); srcs.Add(src);
                var v = Kx.Values(src, "KT_QTY");
                // When common metadata exists it replaces each W wall's own values, so the
                // equality check below then passes.
                if (com != null && WMeta(src) != null) v = com.ToList();
                qs.Add(v.Count > 0 ? v : null);
                doors.AddRange(m.RefsTo(src, "KT_HOST").OfType<Insert>());
            }
            else
            {
                pieces.Add(w);
                var v = Kx.Values(w, "KT_QTY");
                if (com != null && WMeta(w) != null) v = com.ToList();
                qs.Add(v.Count > 0 ? v : null);
            }
        }
        var faces = JoinFaces(pieces, out var err);
        if (faces == null) return "NTUONG: " + err;
        var reg = NewRegion(faces);
        if (reg == null) return "NTUONG: không ghi được REGION";
        var axes = AxesOf(doc, m, walls);        // gộp trục trước khi xóa bản lưu của nguồn được chọn
        var first = pieces[0];
        // Extended data comes from the first piece: a selected region directly, a temporary copy
        // through its source (srcs[0], since it was the first source found), or only KT_WALL_CORE
        // from a polyline.
        if (first is Region fr && !tmp.Contains(fr)) DynBlock.CopyXData(fr, reg);
        else if (tmp.Contains(first)) DynBlock.CopyXData(srcs[0], reg);
        else if (Kx.Get(first, "KT_WALL_CORE") is { } nc) reg.ExtendedData.Add("KT_WALL_CORE", new ExtendedData(nc.Records));
        // Link and quantity keys copied from the first piece are stripped so the new region points
        // at none of the replaced entities.
        foreach (var x in new[] { "KT_SOURCE", "KT_STATE", "KT_QORIGIN",
                                   "KT_HOSTW", "KT_QTY", "KT_QPLASTER", "KT_OWNER" })
            Kx.Remove(reg, x);
        var qs2 = qs.Where(q => q != null).ToList();
        string note = "";
        if (qs2.Count > 0)
        {
            // Quantities are kept only when every non-empty list has the same length and matching
            // values, doubles within 1e-9; otherwise the note tells the user to reassign them.
            if (qs2.All(q => q!.Count == qs2[0]!.Count
                  && q.Zip(qs2[0]!, (x, y) => x is double dx && y is double dy ? Math.Abs(dx - dy) <= 1e-9 : Equals(x, y)).All(b => b)))
                SetQty(reg, qs2[0]!.ToArray());
            else
                note = " (thông tin khối lượng các tường khác nhau: gán lại bằng GCAO / GTRAT)";
        }
        WallStyle(doc, reg, false);
        var old = OldHatches(m, walls);
        ed.Begin("Nối tường có cửa (NTUONG)");
        try
        {
            ed.AddEntities(new List<Entity> { reg }, "Tường hợp");
            // Builds the new source from the added region with the hatch settings. On failure the
            // method returns early, but the finally block still closes the undo group.
            if (KtDoors.Source(ed, reg, out err, new double[] { mat, gap, ang }) is not { } src)
                return "NTUONG: " + err;
            if (axes.Count > 0)
                ed.EditProps(new[] { src }, x => KtWallTypes.WriteAxes(x, axes), "Trục tường hợp");
            // Doors collected from the old sources are repointed to the new source's handle in one
            // property edit.
            if (doors.Count > 0)
            {
                ed.EditProps(doors, d => Kx.Set(d, "KT_HOST", new object?[] { src.Handle }),
                    "Cửa theo nguồn mới");
            }
            // Host geometry is rebuilt for the new source only after the doors point at it.
            KtEdit.RebuildHosts(ed, new[] { src.Handle });
            // Only selected walls still in the document, other than the new region, are deleted,
            // together with old sources and their hatches.
            ed.Delete(walls.Where(w => w.Document == doc && w != reg).Concat(srcs).Concat(old).Distinct().ToList());
        }
        finally { ed.End(); }
        return "NTUONG: đã hợp " + walls.Count + " tường, giữ " + doors.Count + " cửa liên kết" + note;
    }
}
