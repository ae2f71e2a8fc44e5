using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

// Khối chóp, đùn khối, mô hình 3D từ mặt bằng; kích thước tọa độ và chiều dài cung.
public static partial class ScriptCmds
{
    /// <summary>Các vòng kín của tập chọn, mỗi vòng với đối tượng sinh ra nó (null khi ghép từ nhiều đoạn hở);
    /// skipped = số đối tượng không vào vòng nào.</summary>
    static List<(List<Seg> Boundary, Entity Owner)> ClosedLoops(List<Entity> sel, out int skipped)
    {
        var o = new List<(List<Seg>, Entity)>();
        var open = new List<Entity>();
        foreach (var e in sel)
        {
            // REGION: các vòng của đường bao ACIS (vòng đầu là viền ngoài, sau là lỗ).
            var ls = e is Region r && r.AcisData != null
                ? RegionOps.Of(r, out _)?.SelectMany(f => f).ToList() ?? new List<List<Seg>>()
                : RegionOps.Loops(new[] { e }, out _, out _, out _);
            if (ls.Count == 0) open.Add(e);
            foreach (var l in ls) o.Add((l, e));
        }
        var stitched = RegionOps.Loops(open, out var used, out _, out _);
        foreach (var l in stitched) o.Add((l, null));
        skipped = open.Count - used.Count;
        return o;
    }

    /// <summary>Các điểm 3D của đường quét: đường thẳng, đa tuyến (cung chia nhỏ, theo cao độ), đa tuyến 3D, cung.</summary>
    static List<double[]> PathPoints(Entity e)
    {
        var o = new List<double[]>();
        if (e is Polyline3D p3)
        {
            foreach (var v in p3.Vertices) o.Add(new[] { v.Location.X, v.Location.Y, v.Location.Z });
            if (p3.IsClosed && o.Count > 2) o.Add(o[0]);
            return o;
        }
        double z = e is Line ln ? ln.StartPoint.Z : e is LwPolyline lw ? lw.Elevation : e is Arc a ? a.Center.Z : 0;
        var segs = Curves.Of(e, out _) ?? new List<Seg>();
        foreach (var s in segs)
        {
            int n = s.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 24))) : 1;
            for (int i = o.Count == 0 ? 0 : 1; i <= n; i++) { var q = s.At((double)i / n); o.Add(new[] { q.X, q.Y, z }); }
        }
        if (e is Line l2) o[o.Count - 1][2] = l2.EndPoint.Z;
        return o;
    }

    /// <summary>PYRAMID: khối chóp đáy đa giác đều (S = số cạnh, mặc định 4), bán kính ngoại tiếp (C, mặc định:
    /// trung điểm cạnh cách tâm R) hoặc nội tiếp (I: đỉnh cách tâm R); đỉnh nhọn hoặc cụt (T = bán kính đỉnh).</summary>
    static IEnumerable<Ask> PyramidCmd(ScriptCtx c)
    {
        int n = (int)c.Mem("pyr_n", 4);
        if (n < 3 || n > 32) n = 4;
        while (true)
        {
            yield return c.Point("tâm đáy hoặc [S số cạnh (" + n + ")]", null, "S");
            if (c.R.None) yield break;
            if (!c.R.Is("S")) break;
            yield return c.Number("số cạnh (3 … 32)", n);
            if (c.R.None) yield break;
            int k = (int)Math.Round(c.R.Num);
            if (k < 3 || k > 32) { c.Note("Số cạnh 3 … 32"); continue; }
            n = k; c.SetMem("pyr_n", n);
        }
        var ce = c.R.P;
        bool inscribed = c.Mem("pyr_i", 0) > 0;
        while (true)
        {
            yield return c.Number("bán kính đáy hoặc [I nội tiếp / C ngoại tiếp] (" + (inscribed ? "nội tiếp" : "ngoại tiếp") + ")", c.Mem("pyr_r", 500), ce, true, false, "I C");
            if (c.R.None) yield break;
            if (c.R.Is("I") || c.R.Is("C")) { inscribed = c.R.Is("I"); c.SetMem("pyr_i", inscribed ? 1 : 0); continue; }
            break;
        }
        double r0 = Math.Abs(c.R.Num), r1 = 0;
        if (r0 < 1e-9) { c.Note("Bán kính bằng 0"); yield break; }
        c.SetMem("pyr_r", r0);
        yield return c.Number("chiều cao (âm = xuống) hoặc [T = bán kính đỉnh]", c.Mem("pyr_h", 1000), ce, true, false, "T");
        if (c.R.None) yield break;
        if (c.R.Is("T"))
        {
            yield return c.Number("bán kính đỉnh", c.Mem("pyr_t", 0), ce, true);
            if (c.R.None) yield break;
            r1 = Math.Abs(c.R.Num); c.SetMem("pyr_t", r1);
            yield return c.Number("chiều cao (âm = xuống)", c.Mem("pyr_h", 1000), ce, true);
            if (c.R.None) yield break;
        }
        double h = c.R.Num;
        if (Math.Abs(h) < 1e-9) { c.Note("Chiều cao bằng 0"); yield break; }
        c.SetMem("pyr_h", Math.Abs(h));
        // Nội tiếp: đỉnh đầu ở góc 0; ngoại tiếp: trung điểm cạnh đầu ở góc 0, đỉnh cách tâm R / cos(π/n).
        double a0 = inscribed ? 0 : Math.PI / n, kr = inscribed ? 1 : 1 / Math.Cos(Math.PI / n);
        var pts = new List<double[]>();
        void Ring(double r, double z) { for (int i = 0; i < n; i++) { double t = a0 + 2 * Math.PI * i / n; pts.Add(new[] { ce.X + r * kr * Math.Cos(t), ce.Y + r * kr * Math.Sin(t), z }); } }
        Ring(r0, 0);
        var faces = new List<int[]> { Enumerable.Range(0, n).Reverse().ToArray() };
        if (r1 > 1e-9)
        {
            Ring(r1, h);
            faces.Add(Enumerable.Range(n, n).ToArray());
            for (int i = 0; i < n; i++) { int j = (i + 1) % n; faces.Add(new[] { i, j, n + j, n + i }); }
        }
        else
        {
            pts.Add(new[] { ce.X, ce.Y, h });
            for (int i = 0; i < n; i++) faces.Add(new[] { i, (i + 1) % n, n });
        }
        // Diện tích đa giác đều n·R²·sin(2π/n)/2 (R tới đỉnh); thể tích chóp cụt |h|(A0 + √(A0·A1) + A1)/3.
        double A(double r) => n * r * r * kr * kr * Math.Sin(2 * Math.PI / n) / 2;
        double vol = Math.Abs(h) * (A(r0) + Math.Sqrt(A(r0) * A(r1)) + A(r1)) / 3;
        AddSolid(c, AcisWriter.Polyhedron(pts, faces, true), r1 > 0 ? "khối chóp cụt" : "khối chóp",
            n + " cạnh " + (inscribed ? "nội tiếp" : "ngoại tiếp") + " R" + F(r0) + (r1 > 0 ? " / R" + F(r1) : "") + " cao " + F(h) + ", thể tích " + F(vol / 1e9) + " m³");
    }

    /// <summary>EXTRUDE: đùn các vòng kín đã chọn lên chiều cao; tiết diện gốc bị thay bằng khối.</summary>
    static IEnumerable<Ask> ExtrudeCmd(ScriptCtx c)
    {
        yield return c.Select("chọn tiết diện kín cần đùn rồi Enter");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var loops = ClosedLoops(c.R.Sel, out int skipped);
        if (loops.Count == 0) { c.Note("EXTRUDE: không có tiết diện kín"); yield break; }
        yield return c.Number("chiều cao đùn (âm = xuống)", c.Mem("ext_h", 1000), null, true);
        if (c.R.None) yield break;
        double h = c.R.Num;
        if (Math.Abs(h) < 1e-9) { c.Note("Chiều cao bằng 0"); yield break; }
        c.SetMem("ext_h", Math.Abs(h));
        var solids = new List<Entity>(); var used = new List<Entity>(); double vol = 0;
        // Các vòng của một REGION thành một khối (vòng lớn nhất là viền ngoài, còn lại là lỗ); vòng khác mỗi vòng một khối.
        var groups = loops.Where(x => x.Owner is Region).GroupBy(x => x.Owner)
            .Select(g => (Loops: g.Select(x => x.Boundary).OrderByDescending(l => Math.Abs(RegionOps.SignedArea(l))).ToList(), Owner: g.Key))
            .Concat(loops.Where(x => x.Owner is not Region).Select(x => (Loops: new List<List<Seg>> { x.Boundary }, x.Owner)));
        foreach (var (ls, owner) in groups)
        {
            double z = owner is LwPolyline lw ? lw.Elevation : owner is Circle ci ? ci.Center.Z : 0;
            var sd = NewSolid(c, AcisWriter.Extrusion(ls, z, h));
            if (sd == null) continue;
            if (owner != null) { CopyLook(owner, sd); used.Add(owner); }
            solids.Add(sd);
            vol += Math.Abs(h) * (Math.Abs(RegionOps.SignedArea(ls[0])) - ls.Skip(1).Sum(l => Math.Abs(RegionOps.SignedArea(l))));
        }
        if (solids.Count == 0) { c.Note("EXTRUDE: không dựng được khối"); yield break; }
        c.Ed.Begin("EXTRUDE");
        try { c.Ed.AddEntities(solids, "EXTRUDE"); c.Ed.Delete(used.Distinct().ToList()); }
        finally { c.Ed.End(); }
        c.Note($"EXTRUDE: {solids.Count} khối cao {F(h)}, thể tích {F(vol / 1e9)} m³" + (skipped > 0 ? $"; bỏ qua {skipped} đối tượng hở" : ""));
    }

    /// <summary>MH3D: dựng mô hình 3D từ mặt bằng các tầng (khối trên lớp KT-3D-…, lớp mới lấy màu theo Mh3dColor);
    /// chạy lại thay mô hình cũ. Enter = đặt trùng gốc tầng đầu.</summary>
    static IEnumerable<Ask> Mh3dCmd(ScriptCtx c)
    {
        yield return c.Point("điểm đặt mô hình 3D (Enter = trùng mặt bằng tầng đầu)", null, null, "");
        var o = new Kt3D.Opts();
        if (c.R.None || c.R.Key != null) o.AtFirst = true;
        else { o.Px = c.R.X; o.Py = c.R.Y; }
        var doc = c.Doc;
        var res = Kt3D.Build(doc, o);
        if (res.Levels.Count == 0)
        {
            // Chưa khai báo tầng: một tầng theo khung mặt bằng chọn bằng hai góc.
            yield return c.Point("chưa khai báo tầng (TANG) — góc thứ nhất của khung mặt bằng");
            if (c.R.None) yield break;
            var p1 = c.R.P;
            yield return c.Point("góc đối diện", p1);
            if (c.R.None) yield break;
            o.Win = new[] { Math.Min(p1.X, c.R.X), Math.Min(p1.Y, c.R.Y), Math.Max(p1.X, c.R.X), Math.Max(p1.Y, c.R.Y) };
            res = Kt3D.Build(doc, o);
        }
        var made = new List<Entity>();
        foreach (var p in res.Parts)
        {
            if (p.B == null) continue;
            var sd = NewSolid(c, p.B);
            if (sd == null) continue;
            bool had = doc.Layers.Contains(p.Layer);
            sd.Layer = KtWalls.EnsureLayer(doc, p.Layer);
            if (!had && Mh3dColor.TryGetValue(p.Layer, out short aci)) sd.Layer.Color = new Color(aci);
            Kx.Set(sd, "DALMERIX_MH3D", new XYZ(res.Px, res.Py, 0), p.Storey ?? "", p.What ?? "");
            made.Add(sd);
        }
        if (made.Count == 0) { c.Note("MH3D: không dựng được khối nào" + (res.Warn.Count > 0 ? " — " + res.Warn[0] : "")); yield break; }
        var old = doc.Entities.Where(e => Kx.Has(e, "DALMERIX_MH3D")).ToList();
        c.Ed.Begin("MH3D");
        try { if (old.Count > 0) c.Ed.Delete(old); c.Ed.AddEntities(made, "MH3D"); }
        finally { c.Ed.End(); }
        c.Note("MH3D: " + made.Count + " khối, " + res.Storeys + " tầng" + (old.Count > 0 ? " (thay mô hình cũ)" : "") + (res.Warn.Count > 0 ? "; " + res.Warn.Count + " cảnh báo" : ""));
    }

    /// <summary>DIMORDINATE: điểm cần ghi, điểm cuối đường dẫn; đường dẫn ngang = tọa độ Y, đứng = tọa độ X (gõ X / Y để chọn).</summary>
    static IEnumerable<Ask> DimOrdinateCmd(ScriptCtx c)
    {
        yield return c.Point("điểm cần ghi tọa độ");
        if (c.R.None) yield break;
        var f = Z3(c.R.P);
        string kind = null;
        while (true)
        {
            var a = c.Point("điểm cuối đường dẫn hoặc [X tọa độ X / Y tọa độ Y]", c.R.P, "X Y");
            a.Live = (x, y, s) => DimGhost(NewOrdinate(f, new XYZ(x, y, 0), kind), c.Doc);
            yield return a;
            if (c.R.None) yield break;
            if (c.R.Is("X") || c.R.Is("Y")) { kind = c.R.Key.ToUpperInvariant(); continue; }
            break;
        }
        var d = NewOrdinate(f, Z3(c.R.P), kind);
        string err = KtDims.Add(c.Ed, new List<Dimension> { d }, "DIMORDINATE");
        c.Note(err ?? "DIMORDINATE: " + ((d.Flags & DimensionType.OrdinateTypeX) != 0 ? "X = " : "Y = ") + F(d.Measurement));
    }

    /// <summary>Kích thước tọa độ gốc (0, 0) của điểm f, đường dẫn tới lead; kind null = theo hướng đường dẫn.</summary>
    static DimensionOrdinate NewOrdinate(XYZ f, XYZ lead, string kind)
    {
        bool x = kind == "X" || kind == null && Math.Abs(lead.Y - f.Y) > Math.Abs(lead.X - f.X);
        var d = new DimensionOrdinate { FeatureLocation = f, LeaderEndpoint = lead, DefinitionPoint = XYZ.Zero, Normal = XYZ.AxisZ };
        if (x) d.Flags |= DimensionType.OrdinateTypeX;
        return d;
    }

    /// <summary>DIMARC: chiều dài cung (cung, hoặc đoạn cung của đa tuyến) — kích thước góc ba điểm ghi chiều dài cung.</summary>
    static IEnumerable<Ask> DimArcCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn cung (hoặc đoạn cung của đa tuyến)", e => e is Arc || e is LwPolyline ? null : "không phải cung");
        if (c.R.None || c.R.Ent is null) yield break;
        if (!ArcOf(c.R.Ent, c.R.X, c.R.Y, out XYZ C, out double R, out double a0, out double sw)) { c.Note("Chỗ bấm không phải đoạn cung"); yield break; }
        XYZ P(double a, double r) => new(C.X + r * Math.Cos(a), C.Y + r * Math.Sin(a), 0);
        string txt = "\u2312" + F(R * sw);
        var a = c.Point("vị trí đường kích thước");
        a.Live = (x, y, s) => { var g = KtDims.Angular3(C, P(a0, R), P(a0 + sw, R), new XYZ(x, y, 0)); g.Text = txt; return DimGhost(g, c.Doc); };
        yield return a;
        if (c.R.None) yield break;
        var d = KtDims.Angular3(C, P(a0, R), P(a0 + sw, R), Z3(c.R.P));
        d.Text = txt;
        string err = KtDims.Add(c.Ed, new List<Dimension> { d }, "DIMARC");
        c.Note(err ?? "DIMARC: chiều dài cung " + F(R * sw));
    }
}
