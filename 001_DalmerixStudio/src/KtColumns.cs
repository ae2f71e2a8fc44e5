/*
 * Places column outlines on layer KT-COT and subtracts column footprints from selected walls. Make
 * draws either a circle or a rotated rectangle, and can add a hatch linked back to the column
 * through KT_OWNER. CutWalls runs in two phases. First it turns columns into loops with ColLoops,
 * computes each wall minus all columns, and records a Cut for every wall that shrinks. Any failure
 * in that phase returns early, before any edit transaction is opened. Then one transaction either
 * rewrites a wall's source Region in place, or replaces the wall with a new Region that carries
 * over its XData, hatch pattern and finish links, and deletes the old wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Lệnh cột:
///  • VE cot ROUND RECT ANGLE HATCH MAT GAP
///  • TTCOT (trừ cột khỏi tường)
/// </summary>
public static class KtColumns
{
    /// <summary>Đặt một cột có tâm tại (x,y): ROUND là tròn, còn lại là chữ nhật xoay theo ANGLE. Trả null.</summary>
    public static string? Make(CadEditor ed, ColumnOpts o, double x, double y, out Entity col)
    {
        CadDocument doc = ed.Doc;
        // The out parameter must be set on every path; both branches below overwrite it.
        col = null!;
        Layer lay = KtWalls.EnsureLayer(doc, "KT-COT");

        if (o.Round)
            col = new Circle { Center = new XYZ(x, y, 0), Radius = o.Size / 2, Layer = lay };
        else
        {
            // w is always Size; h is Length only for RECT, otherwise the column is a Size×Size
            // square.
            double w = o.Size, h = o.Rect ? o.Length : o.Size;
            // Angle goes straight into Math.Cos/Sin, so it is in radians.
            double c = Math.Cos(o.Angle), s = Math.Sin(o.Angle);
            LwPolyline pl = new() { IsClosed = true, Layer = lay };
            // Corners of a box centred on the origin are rotated, then moved to (x,y). With w=400,
            // h=200 and Angle=π/2, corner (200,-100) becomes (x+100, y+200).
            foreach (double[] p in new[] { new[] { -w / 2, -h / 2 }, new[] { w / 2, -h / 2 }, new[] { w / 2, h / 2 }, new[] { -w / 2, h / 2 } })
                pl.Vertices.Add(new LwPolyline.Vertex(new XY(x + p[0] * c - p[1] * s, y + p[0] * s + p[1] * c)));
            col = pl;
        }

        ed.Begin("Đặt cột");
        // finally guarantees End pairs with Begin even if adding an entity throws.
        try
        {
            ed.AddEntities(new List<Entity> { col }, "Cột");
            // A hatch is made only when both the HATCH option and the global KtAutoHatch switch
            // are on. It uses the document's default gap and a fixed 45° angle.
            if (o.Hatch && ScriptCmds.KtAutoHatch)
            {
                Hatch? h = ColumnHatch(doc, col, o.Mat, KtWalls.DefaultGap(doc), Math.PI / 4);
                if (h != null) ed.AddEntities(new List<Entity> { h }, "Tô cột");
            }
        }
        finally { ed.End(); }
        return null;
    }

    /// <summary>Hatch gắn cột, theo hình của chính cột: tròn → cung kín, đa tuyến kín → theo các đỉnh.
    /// Hình khác hoặc vật liệu không hợp lệ → null.</summary>
    public static Hatch? ColumnHatch(CadDocument doc, Entity e, int mat, double gap, double ang)
    {
        // A material number of zero or below means no hatch.
        if (mat <= 0) return null;
        Hatch h = new()
        {
            IsAssociative = false,
            Layer = KtWalls.EnsureLayer(doc, "KT-HATCH"),
            LineWeight = LineWeightType.ByLayer,
        };
        KtWalls.SetPattern(h, mat, gap, ang);
        Hatch.BoundaryPath path = new();
        // A circle becomes a single closed counter-clockwise arc from 0 to 2π.
        if (e is Circle c)
        {
            path.Flags = BoundaryPathFlags.External;
            path.Edges.Add(new Hatch.BoundaryPath.Arc
            {
                Center = new XY(c.Center.X, c.Center.Y), Radius = c.Radius,
                StartAngle = 0, EndAngle = 2 * Math.PI, CounterClockWise = true,
            });
        }
        else if (e is LwPolyline pl && pl.IsClosed && pl.Normal.Z > 0)
        {
            path.Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline;
            var poly = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (LwPolyline.Vertex v in pl.Vertices)
                poly.Vertices.Add(new XYZ(v.Location.X, v.Location.Y, v.Bulge));
            path.Edges.Add(poly);
        }
        else return null;
        h.Paths.Add(path);
        // CutWalls finds a wall's hatches by looking up this KT_OWNER handle.
        Kx.Set(h, "KT_OWNER", e.Handle);
        return h;
    }

    // ---------- TTCOT ----------

    /// <summary>Viền ngoài của cột thành danh sách loop [x,y,...]. Cạnh cong → lỗi.</summary>
    internal static List<double[]>? ColLoops(Entity e, out string? err)
    {
        err = null;
        switch (e)
        {
            case Circle c:
                // Arc is a kind of Circle, so it is caught here and returned as null with no
                // error; CutWalls then skips it silently.
                if (e is Arc) { err = null; return null; }
                // Samples the circle every π/32 (5.625°). With radius 200, the first point is
                // (cx+200, cy).
                double[] cir = new double[128]; // 64 điểm = 128 giá trị xen kẽ
                for (int i = 0; i < 64; i++)
                {
                    cir[2 * i] = c.Center.X + c.Radius * Math.Cos(i * Math.PI / 32);
                    cir[2 * i + 1] = c.Center.Y + c.Radius * Math.Sin(i * Math.PI / 32);
                }
                return new List<double[]> { cir };
            case LwPolyline pl:
                // Any bulge sets an error, and CutWalls turns that into an abort of the whole
                // command.
                if (pl.Vertices.Any(v => v.Bulge != 0))
                {
                    err = "Cột có cạnh cong: chưa hỗ trợ. Dùng cột tròn (CIRCLE) hoặc cột cạnh thẳng.";
                    return null;
                }
                // An open polyline gives null and is ignored.
                return pl.IsClosed ? KtEdit.Loops(pl) : null;
            case Region rg:
                return KtEdit.Loops(rg);
        }
        return null;
    }

    private static double Area(IEnumerable<double[]> loops)
        => PolyOps.Area(PolyOps.Union(new[] { loops })); // hợp: phần chồng không tính đúp

    /// <summary>TTCOT: trừ mặt cắt cột khỏi mặt tường được chọn (KT-TUONG hoặc nét 2D).</summary>
    public static string CutWalls(CadEditor ed, IEnumerable<Entity> sel)
    {
        CadDocument doc = ed.Doc;
        // Keeps only entities of this document and drops duplicates.
        List<Entity> all = sel.Where(e => e.Document == doc).Distinct().ToList();
        // The layer name is compared without case; a null layer counts as an empty name.
        List<Entity> cols = all.Where(e => (e.Layer?.Name ?? "").ToUpperInvariant() == "KT-COT"
                                        && (e is LwPolyline || e is Circle || e is Region)).ToList();
        // An entity taken as a column is never also treated as a wall.
        List<Entity> walls = all.Where(e => !cols.Contains(e)
                                         && (e is LwPolyline || e is Region) && KtModel.IsWall(e)).ToList();
        if (cols.Count == 0) return "TTCOT: chưa chọn cột trên KT-COT.";

        List<IEnumerable<double[]>> colLoops = new();
        foreach (Entity c in cols)
        {
            List<double[]>? l = ColLoops(c, out string? cerr);
            // One unsupported column stops the command before anything is changed.
            if (cerr != null) return "TTCOT: " + cerr;
            if (l != null && l.Count > 0) colLoops.Add(l);
        }

        // phần tường còn lại = tường trừ cột; mỗi nguồn chỉ xử lý 1 lần.
        KtModel model = KtModel.Build(doc);
        List<Cut> cut = new();
        // Several wall pieces can share one source; done.Add returns false for the repeats, so
        // each source is cut only once.
        HashSet<Entity> done = new(ReferenceEqualityComparer.Instance);
        foreach (Entity wall in walls)
        {
            Entity? src = KtDoors.SourceOf(doc, wall);
            if (src != null && !done.Add(src)) continue;
            List<double[]> wl = KtEdit.Loops(src ?? wall);
            if (wl.Count == 0) continue;
            // before is the union area, so it is comparable with the area of the difference faces.
            double before = Area(wl);
            List<AcisWriter.Face> faces = PolyOps.Difference(wl, colLoops);
            double after = PolyOps.Area(faces);
            // A wall fully covered by columns aborts the whole command rather than being deleted.
            if (after < 1e-6) return "TTCOT: Cột phủ hết một tường. Bỏ tường đó khỏi lựa chọn.";
            // An area change of no more than 1e-3 means the wall does not touch any column, so it
            // is skipped.
            if (Math.Abs(after - before) <= 1e-3) continue;
            Cut t = new() { Wall = wall, Src = src, Faces = faces };
            if (src == null)
            {
                // tường không có nguồn: lấy mẫu từ hatch cũ
                t.OldHatch = model.RefsTo(wall, "KT_OWNER").OfType<Hatch>().FirstOrDefault();
                if (t.OldHatch != null)
                {
                    // If the old hatch's material, gap and angle cannot be read back, the command
                    // stops before any edit.
                    if (!KtDoors.Recover(doc, t.OldHatch, out t.Mat, out t.Gap, out t.Ang))
                        return "TTCOT: Hatch cũ chưa theo mẫu chuẩn: chuẩn hóa hatch (CHUAN) trước khi trừ cột.";
                    t.HasSet = true;
                }
            }
            cut.Add(t);
        }
        // No transaction is opened when there is nothing to change.
        if (cut.Count == 0) return $"TTCOT: không tường nào giao cột ({walls.Count} tường, {cols.Count} cột).";

        ed.Begin("Trừ cột khỏi tường (TTCOT)");
        try
        {
            foreach (Cut p in cut)
            {
                // A null ACIS result skips the wall, but it is still counted in the final message.
                byte[]? data = AcisWriter.Region(p.Faces);
                if (data == null) continue;
                if (p.Src != null)
                {
                    // A wall with a source keeps its entity: only the source Region's ACIS data is
                    // replaced, then dependants of its handle are rebuilt.
                    ed.EditEntity(p.Src, () => ((Region)p.Src).AcisData = data, "Trừ cột khỏi nguồn");
                    KtEdit.RebuildHosts(ed, new[] { p.Src.Handle });
                }
                else
                {
                    Region reg = new() { AcisData = data };
                    // Region walls copy all of their XData; polyline walls copy only KT_WALL_CORE
                    // here.
                    if (p.Wall is Region) DynBlock.CopyXData(p.Wall, reg);
                    else if (Kx.Get(p.Wall, "KT_WALL_CORE") is { } cd)
                        reg.ExtendedData.Add("KT_WALL_CORE", new ACadSharp.XData.ExtendedData(cd.Records));
                    // Quantity, plaster and axis data are added only when the earlier copy did not
                    // already bring them.
                    foreach (string ak in new[] { "KT_QTY", "KT_QPLASTER", "KT_WALLAX" })
                        if (Kx.Get(p.Wall, ak) is { } kd && !Kx.Has(reg, ak))
                            reg.ExtendedData.Add(ak, new ACadSharp.XData.ExtendedData(kd.Records));
                    // A core wall goes to KT-HATCH with a fixed lineweight taken from the KT-TUONG
                    // layer; other walls go to KT-TUONG with ByLayer.
                    bool core = Kx.Has(reg, "KT_WALL_CORE");
                    reg.Layer = KtWalls.EnsureLayer(doc, core ? "KT-HATCH" : "KT-TUONG");
                    reg.Color = Color.ByLayer;
                    if (doc.LineTypes.TryGetValue("ByLayer", out LineType? blt)) reg.LineType = blt;
                    reg.LineWeight = core ? (LineWeightType)(short)KtWalls.EnsureLayer(doc, "KT-TUONG").LineWeight
                                      : LineWeightType.ByLayer;
                    ed.AddEntities(new List<Entity> { reg }, "Tường trừ cột");
                    // HasSet is true only when an old hatch was recovered; the new hatch covers
                    // every loop of the cut faces.
                    if (p.HasSet)
                    {
                        Hatch? h = KtWalls.MakeHatch(doc, PolyOps.AllLoops(p.Faces).ToList(), p.Mat, p.Gap, p.Ang);
                        if (h != null)
                        {
                            Kx.Set(h, "KT_OWNER", reg.Handle);
                            ed.AddEntities(new List<Entity> { h }, "Hatch tường");
                        }
                    }
                    // Finish entities are pointed at the new region before the old wall is
                    // deleted, so their links stay valid.
                    List<Entity> fin = model.RefsTo(p.Wall, "KT_FINISH_OWNER")
                        .Where(x => x is Region || x is LwPolyline).ToList();
                    if (fin.Count > 0)
                        ed.EditProps(fin, f => Kx.Set(f, "KT_FINISH_OWNER", reg.Handle), "Vữa theo tường mới");
                    // The old wall and the hatches it owns are removed last.
                    List<Entity> kids = model.RefsTo(p.Wall, "KT_OWNER").OfType<Hatch>().Cast<Entity>().ToList();
                    ed.Delete(new[] { p.Wall }.Concat(kids).ToList());
                }
            }
        }
        finally { ed.End(); }
        return $"TTCOT: đã trừ cột khỏi {cut.Count} tường; {walls.Count - cut.Count} tường không giao cột.";
    }

    /// <summary>
    /// Carries one wall's result from the checking phase to the writing phase.
    /// </summary>
    private sealed class Cut
    {
        public Entity Wall = null!;
        public Entity? Src;
        public List<AcisWriter.Face> Faces = null!;
        public Hatch? OldHatch;
        /// <summary>
        /// Mat, Gap and Ang hold meaningful values only when HasSet is true.
        /// </summary>
        public int Mat; public double Gap; public double Ang;
        public bool HasSet;
    }
}
