using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Nhóm thao tác chỉnh sửa (ribbon Modify): phá khối, khớp thuộc tính, nhân mảng.
/// </summary>
public static class ModifyOps
{
    private static readonly string[] RepTags = { "AcDbBlockRepETag", "AcDbBlockRepBTag" };
    private static readonly System.Reflection.FieldInfo? HatchAngleF =
        typeof(Hatch).GetField("_patternAngle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.FieldInfo? HatchScaleF =
        typeof(Hatch).GetField("_patternScale", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// Maps any angle into [0, 2π); for example -π/2 becomes 3π/2.
    /// </summary>
    static double Norm(double a) { a %= Math.Tau; return a < 0 ? a + Math.Tau : a; }
    static void Props(Entity src, Entity dst)
    {
        dst.Layer = src.Layer;
        dst.Color = src.Color;
        dst.LineType = src.LineType;
        dst.LineTypeScale = src.LineTypeScale;
        dst.LineWeight = src.LineWeight;
        dst.Transparency = src.Transparency;
    }
    static Entity SegEnt(Seg s, Entity proto, double z)
    {
        Entity e;
        if (!s.IsArc) e = new Line { StartPoint = new XYZ(s.X0, s.Y0, z), EndPoint = new XYZ(s.X1, s.Y1, z) };
        else
        {
            // A negative sweep is turned into the equivalent counter-clockwise arc starting at
            // A0+Sw, because Arc always runs counter-clockwise from StartAngle to EndAngle.
            double a0 = s.Sw >= 0 ? s.A0 : s.A0 + s.Sw;
            e = new Arc { Center = new XYZ(s.Cx, s.Cy, z), Radius = s.R,
                          StartAngle = Norm(a0), EndAngle = Norm(a0 + Math.Abs(s.Sw)) };
        }
        Props(proto, e); return e;
    }

    // ── Phá khối (EXPLODE) ────────────────────────────────────────────────

    static bool IsKt(Entity e)
    {
        foreach (var kv in e.ExtendedData)
        {
            string n = kv.Key.Name ?? "";
            if (n == "KT_HOST" || n == "KT_DOOR" || n == "KT_OPENING" || n == "KT_SOURCE"
                || n == "KT_HOSTW" || n == "KT_OWNER" || n == "KT_WALL_CORE") return true;
        }
        return false;
    }

    /// <summary>
    /// Biến bản sao của con block hình thành đối tượng thường: bỏ thẻ phần trình bày;
    /// hatch thì bỏ liên kết với đường biên.
    /// </summary>
    static void Detach(Entity c)
    {
        foreach (string tag in RepTags)
            if (c.ExtendedData.ContainsKeyName(tag)) Kx.Remove(c, tag);
        if (c is Hatch h)
        {
            h.IsAssociative = false;
            foreach (Hatch.BoundaryPath bp in h.Paths) bp.Entities.Clear();
        }
    }

    /// <summary>Thuộc tính / chữ → TextEntity (giữ nguyên chữ, vị trí, kiểu chữ, màu, lớp).</summary>
    static TextEntity ToText(TextEntity a)
    {
        TextEntity t = new() { Value = a.Value, InsertPoint = a.InsertPoint, AlignmentPoint = a.AlignmentPoint,
                               Height = a.Height, Rotation = a.Rotation, WidthFactor = a.WidthFactor,
                               ObliqueAngle = a.ObliqueAngle, HorizontalAlignment = a.HorizontalAlignment,
                               VerticalAlignment = a.VerticalAlignment, Normal = a.Normal,
                               Thickness = a.Thickness, Mirror = a.Mirror };
        if (a.Style != null) t.Style = a.Style;
        Props(a, t);
        return t;
    }

    /// <summary>
    /// Gương một đối tượng đã tách qua trục (ux,uy) đi qua gốc. Kích thước thì gương cả block hình
    /// của nó rồi ghi vào danh sách cần dựng lại.
    /// </summary>
    static string? MirrorDetached(Entity c, double ux, double uy, List<Dimension> rebuild)
    {
        if (c is Dimension d)
        {
            if (DimGen.Unsupported(d) != null) return "kích thước (" + DimGen.Unsupported(d) + ") trong block gương chưa phá được";
            if (d.Block != null)
                foreach (Entity x in d.Block.Entities)
                {
                    string fd = EntityOps.Mirror(x, 0, 0, ux, uy);
                    if (fd != null) return fd;
                }
            string? fe = EntityOps.Mirror(d, 0, 0, ux, uy);
            if (fe == null && !rebuild.Contains(d)) rebuild.Add(d);
            return fe;
        }
        return EntityOps.Mirror(c, 0, 0, ux, uy);
    }

    /// <summary>INSERT → bản sao các con block đã biến đổi theo vị trí/quay/phóng của block — hàng/cột
    /// lặp (MINSERT) thì nhân cả lưới — cùng giá trị thuộc tính dạng chữ. Kích thước cần dựng lại
    /// hình được trả qua <paramref name="rebuild"/>.</summary>
    public static List<Entity>? WorldCopies(CadEditor ed, Insert ins, out string? why, out List<Dimension> rebuild)
    {
        rebuild = new List<Dimension>();
        return FromInsert(ed, ins, rebuild, out why);
    }

    static List<Entity>? FromInsert(CadEditor ed, Insert ins, List<Dimension> rebuild, out string? why)
    {
        why = null;
        if (ins.Block == null) { why = "block rỗng"; return null; }
        if (Dalmerix.Studio.XrefCache.IsXref(ins.Block)) { why = "tham chiếu ngoài (XREF) — gắn vào bản vẽ (XREF → Gắn) rồi mới phá"; return null; }
        if (Math.Abs(ins.Normal.X) > 1e-12 || Math.Abs(ins.Normal.Y) > 1e-12) { why = "block không nằm trên mặt XY"; return null; }
        double sx = ins.XScale, sy = ins.YScale;
        if (Math.Abs(sx) < 1e-12 || Math.Abs(sy) < 1e-12) { why = "tỉ lệ 0"; return null; }
        // Only uniform scale (up to sign) is accepted because the copy transform carries a single
        // factor K; the tolerance is relative to |sx|, with a floor of 1 for small scales.
        if (Math.Abs(Math.Abs(sx) - Math.Abs(sy)) > 1e-9 * Math.Max(1, Math.Abs(sx)))
        { why = "tỉ lệ X ≠ Y chưa phá được"; return null; }
        // (sx<0,sy<0) ≡ quay 180°; một trục âm = gương
        double rot = ins.Rotation; int mirror = 0; // 0 không, 1 gương qua trục X, 2 gương qua trục Y
        // Both scales negative equals a half turn, so it is folded into the rotation and no mirror
        // is applied; one negative scale is handled as a mirror in block coordinates.
        if (sx < 0 && sy < 0) rot += Math.PI;
        else if (sy < 0) mirror = 1;
        else if (sx < 0) mirror = 2;
        double k = Math.Abs(sx);
        XYZ bp0 = ins.Block.BlockEntity != null ? ins.Block.BlockEntity.BasePoint : XYZ.Zero;
        bool neg = ins.Normal.Z < 0;
        int rows = Math.Max(1, (int)ins.RowCount), cols = Math.Max(1, (int)ins.ColumnCount);
        var shapes = new List<Entity>();
        foreach (Entity e in ins.Block.Entities)
        {
            if (e.IsInvisible) continue;
            // Attribute definitions are drawn only when they are constant and not hidden; the
            // others take their text from the INSERT's attributes, which are added below.
            if (e is AttributeDefinition adf
                && !(((AttributeBase)adf).Flags.HasFlag(AttributeFlags.Constant)
                     && !((AttributeBase)adf).Flags.HasFlag(AttributeFlags.Hidden)))
                continue;
            shapes.Add(e);
        }

        var list = new List<Entity>();
        var extraDims = new List<Dimension>();

        double cs=Math.Cos(rot), sn=Math.Sin(rot);
        for (int ir = 0; ir < rows; ir++)
        for (int ic = 0; ic < cols; ic++)
        {
            double gx = ic * ins.ColumnSpacing, gy = ir * ins.RowSpacing; // vị trí ô, trong toạ độ block
            // The grid offset (gx,gy) is rotated by the insert rotation so that MINSERT rows and
            // columns follow the block's orientation, then the insert point is added.
            var X=new Xf2{Cos=cs,Sin=sn,Ang=rot,K=k,Dx=(gx*cs-gy*sn)+ins.InsertPoint.X,Dy=(gx*sn+gy*cs)+ins.InsertPoint.Y};
            foreach (Entity e in shapes)
            {
                var c = e is AttributeDefinition ad ? (Entity)ToText(ad) : ed.CloneEntity(e);
                Detach(c);
                // Đưa về gốc block trước, rồi gương, rồi biến đổi theo INSERT.
                string? fl = CadEditor.XformDetached(c, Xf2.Move(-bp0.X, -bp0.Y));
                if (fl == null && mirror == 1) fl = MirrorDetached(c, 1, 0, extraDims);
                if (fl == null && mirror == 2) fl = MirrorDetached(c, 0, 1, extraDims);
                if (fl == null) fl = CadEditor.XformDetached(c, X);
                // A negative-Z normal is treated as a mirror across the Y axis, applied last
                // because it acts in world XY after placement.
                if (fl == null && neg) fl = MirrorDetached(c, 0, 1, extraDims); // mặt phẳng Z âm ⇒ gương
                // One failing child aborts the whole INSERT, so the block is either fully exploded
                // or left untouched.
                if (fl != null) { why = e.GetType().Name + ": " + fl; return null; }
                if (c is Dimension d)
                {
                    // Kích thước bị quay/phóng hoặc có hình đã cũ thì dựng lại hình sau.
                    if (!X.PureMove || CadScene.DimStale(d))
                        if (DimGen.Unsupported(d) == null && !extraDims.Contains(d))
                            extraDims.Add(d);
                }
                list.Add(c);
            }
        }
        // Tags already drawn from constant definitions are compared without case, so an INSERT
        // attribute with the same tag is not emitted twice.
        var rc = new HashSet<string>(shapes.OfType<AttributeDefinition>().Select(d => d.Tag ?? ""),
                                     StringComparer.OrdinalIgnoreCase);
        foreach (AttributeEntity at in ins.Attributes)
        {
            if (at.Flags.HasFlag(AttributeFlags.Hidden) || at.IsInvisible) continue;
            if (string.IsNullOrEmpty(at.Value)) continue;
            if (at.Flags.HasFlag(AttributeFlags.Constant)) continue;
            if (rc.Contains(at.Tag ?? "")) continue; // đã dựng ở block
            if (at.AttributeType != AttributeType.SingleLine && at.MText != null)
            {
                var m = (MText)at.MText.Clone();
                Props(at, m);
                list.Add(m);
            }
            else
            {
                list.Add(ToText(at));
            }
        }
        rebuild.AddRange(extraDims);
        return list;
    }

    /// <summary>Pline 2D (trên mặt XY) → đường thẳng + cung (bỏ đỉnh khung spline; bulge giữ nguyên chiều).</summary>
    static List<Entity>? FromPolyline2D(Polyline2D p, out string? why)
    {
        why = null;
        if (Math.Abs(p.Normal.X) > 1e-12 || Math.Abs(p.Normal.Y) > 1e-12) { why = "không nằm trên mặt XY"; return null; }
        // A negative-Z normal flips X and the bulge sign together, so arcs keep their apparent
        // direction when drawn in world XY; the elevation is negated to match.
        double mir = p.Normal.Z < 0 ? -1 : 1;
        var verts = p.Vertices.Where(v => !v.Flags.HasFlag(VertexFlags.SplineFrameControlPoint)).ToList();
        if (verts.Count < 2) { why = "ít hơn 2 đỉnh"; return null; }
        var outs = new List<Entity>();
        int m = verts.Count;
        // A closed polyline adds the segment from the last vertex back to the first; zero-length
        // segments are skipped.
        int segs = p.IsClosed ? m : m - 1;
        for (int i = 0; i < segs; i++)
        {
            var a = verts[i].Location;
            var b = verts[(i + 1) % m].Location;
            if (Math.Abs(a.X - b.X) < 1e-12 && Math.Abs(a.Y - b.Y) < 1e-12) continue;
            outs.Add(SegEnt(Seg.Bulge(mir * a.X, a.Y, mir * b.X, b.Y, mir * verts[i].Bulge),
                            p, mir * p.Elevation));
        }
        return outs;
    }

    /// <summary>Phá khối: tách mỗi đối tượng thành các đối tượng nguyên thủy (AutoCAD EXPLODE).</summary>
    public static string Explode(CadEditor ed, IEnumerable<Entity> items)
        => Explode(ed, items, null);

    /// <summary>
    /// Phá khối (EXPLODE). <paramref name="parts"/> nhận bản đồ đối tượng → các phần được tạo ra.
    /// </summary>
    public static string Explode(CadEditor ed, IEnumerable<Entity> items,
        Dictionary<Entity, List<Entity>>? parts)
    {
        // Entities from another document are dropped and duplicates are removed, so each entity is
        // deleted at most once.
        var list = items.Where(e => e != null && e.Document == ed.Doc).Distinct().ToList();
        if (list.Count == 0) return "Chưa chọn đối tượng";
        var done = new List<Entity>();
        var adds = new List<Entity>();
        var extraDims = new List<Dimension>();
        var skip = new SortedDictionary<string, int>(); // loại → số lần bỏ qua
        void Skip(Entity e, string why)
        {
            string k = (e.GetType().Name) + ": " + why;
            skip[k] = skip.TryGetValue(k, out int n) ? n + 1 : 1;
        }
        foreach (Entity e in list)
        {
            // Entities carrying KT_* extended data are never exploded, because their links to
            // related objects would be left dangling.
            if (IsKt(e)) { Skip(e, "phần tử tường / cửa KT (phá sẽ làm treo liên kết Dalmerix)"); continue; }
            List<Entity>? pieces = null;
            string? why = null;
            switch (e)
            {
                case Insert ins: pieces = FromInsert(ed, ins, extraDims, out why); break;
                case LwPolyline lp:
                { var segs = Curves.Of(lp, out bool ar);
                  if (segs == null) { why = "không nằm trên mặt XY"; break; }
                  // Holds the signed elevation (mirror sign times Elevation), not only the sign.
                  double mir = (lp.Normal.Z < 0 ? -1 : 1) * lp.Elevation;
                  pieces = segs.Where(s => s.Length > 1e-12)
                               .Select(s => SegEnt(s, lp, mir)).ToList(); break; }
                case Polyline2D p2: pieces = FromPolyline2D(p2, out why); break;
                case Dimension d:
                    if (d.Block == null) { why = "không có block hình"; break; }
                    pieces = new List<Entity>();
                    // Hình đã cũ → dựng hình mới từ giá trị; còn lại tách các con của block hình.
                    if (CadScene.DimStale(d) && DimGen.Build(d, ed.Doc, out string? ewhy) is DimGen.Result nr)
                    { pieces.AddRange(nr.Ents); break; }
                    foreach (Entity x in d.Block.Entities)
                    {
                        if (x.IsInvisible) continue;
                        Entity c = ed.CloneEntity(x);
                        Detach(c); // phần trình bày → đối tượng thường
                        if (d.Normal.Z < 0) EntityOps.Mirror(c, 0, 0, 0, 1); // mặt phẳng Z âm ⇒ gương
                        pieces.Add(c);
                    }
                    break;
                case Region rg:
                    if (rg.AcisData == null) { why = "không có dữ liệu"; break; }
                    var flat = RegionOps.Of(rg, out bool bad);
                    if (flat == null) { why = "không đọc được ACIS"; break; }
                    if (bad) { why = "có cạnh elip / spline — chưa phá được"; break; }
                    pieces = new List<Entity>();
                    foreach (var loop in flat.SelectMany(f => f))
                        foreach (var seg in loop)
                            if (seg.IsArc && Math.Abs(Math.Abs(seg.Sw) - Math.Tau) < 1e-9)
                                // vòng tròn nguyên ra Circle
                                pieces.Add(new Circle { Center = new XYZ(seg.Cx, seg.Cy, 0), Radius = seg.R,
                                                        Layer = rg.Layer, Color = rg.Color, LineType = rg.LineType,
                                                        LineTypeScale = rg.LineTypeScale, LineWeight = rg.LineWeight,
                                                        Transparency = rg.Transparency });
                            else pieces.Add(SegEnt(seg, rg, 0));
                    break;
                case Hatch:
                    why = "hatch chưa phá được (giữ nguyên)"; break;
                case MText:
                    why = "MTEXT chưa phá được"; break;
                default:
                    why = "không phá được"; break;
            }
            if (pieces == null) { Skip(e, why ?? "không phá được"); continue; }
            done.Add(e); adds.AddRange(pieces);
            if (parts != null) parts[e] = pieces;
        }
        string msg;
        if (done.Count == 0)
            msg = "Không phá được đối tượng nào";
        else
        {
            // Deleting, adding and rebuilding share one undo step; End runs in finally so the step
            // is closed even if something throws.
            ed.Begin("Phá khối (EXPLODE) " + done.Count + " đối tượng");
            try
            {
                ed.Delete(done);
                if (adds.Count > 0) ed.AddEntities(adds, "Phá khối");
                // Kích thước con lấy ra từ block cần dựng lại hình theo giá trị.
                var cold = extraDims.Distinct().Where(d => d.Document == ed.Doc).Cast<Entity>().ToList();
                if (cold.Count > 0)
                    ed.EditProps(cold, d => DimGen.Rebuild((Dimension)d), "Phá khối — dựng lại DIM");
            }
            finally { ed.End(); }
            msg = "Đã phá " + done.Count + " đối tượng → " + adds.Count + " đối tượng";
        }
        if (skip.Count > 0)
            msg += " — bỏ qua: " + string.Join("; ", skip.Select(kv => kv.Key + " ×" + kv.Value));
        return msg;
    }

    // ── Khớp thuộc tính (MATCHPROP) ───────────────────────────────────────

    static void Match(Entity src, Entity dst)
    {
        Props(src, dst);
        // chữ: kiểu chữ + chiều cao
        if (src is TextEntity tsrc && dst is TextEntity tdst && dst is not AttributeBase)
        {
            if (tsrc.Style != null) tdst.Style = tsrc.Style;
            tdst.Height = tsrc.Height; tdst.WidthFactor = tsrc.WidthFactor;
            tdst.ObliqueAngle = tsrc.ObliqueAngle;
        }
        else if ((src is TextEntity || src is MText) && (dst is TextEntity || dst is MText)
            && dst is not AttributeBase)
        {
            var st = src is TextEntity t0 ? t0.Style : ((MText)src).Style;
            double ht = src is TextEntity t2 ? t2.Height : ((MText)src).Height;
            if (dst is MText md) { if (st != null) md.Style = st; md.Height = ht; }
            else { var t1 = (TextEntity)dst; if (st != null) t1.Style = st; t1.Height = ht; }
        }
        // kích thước: kiểu + dữ liệu mở rộng ACAD (ghi đè biến kích thước)
        if (src is Dimension ds && dst is Dimension dd)
        {
            if (ds.Style != null) dd.Style = ds.Style;
            // The destination's ACAD overrides are removed first, so it does not keep overrides
            // that the source lacks.
            if (dd.ExtendedData.ContainsKeyName("ACAD")) Kx.Remove(dd, "ACAD");
            if (ds.ExtendedData.TryGet("ACAD", out var sx))
                dd.ExtendedData.Add("ACAD", new ExtendedData([.. sx.Records]));
            // Only dimension kinds that DimGen supports get a rebuilt picture; the others keep
            // their old block.
            if (DimGen.Unsupported(dd) == null) DimGen.Rebuild(dd); // chỉ dựng lại loại được hỗ trợ
        }
        // mẫu tô
        if (src is Hatch hs && dst is Hatch hd)
        {
            hd.Pattern = hs.Pattern != null ? hs.Pattern.Clone() : null;
            hd.PatternType = hs.PatternType; hd.IsSolid = hs.IsSolid; hd.IsDouble = hs.IsDouble;
            // góc/tỉ lệ mẫu chép thẳng vào trường nội bộ để không biến đổi lại mẫu vừa chép
            HatchAngleF?.SetValue(hd, hs.PatternAngle);
            HatchScaleF?.SetValue(hd, hs.PatternScale);
        }
        // polyline: độ rộng chung
        if (src is LwPolyline ls && dst is LwPolyline ld) ld.ConstantWidth = ls.ConstantWidth;
    }

    /// <summary>Khớp thuộc tính đối tượng nguồn lên các đối tượng đích.</summary>
    public static string MatchProps(CadEditor ed, Entity src, IEnumerable<Entity> dsts)
    {
        // The source itself is excluded from the targets, as are entities from other documents.
        var list = dsts.Where(d => d != null && d.Document == ed.Doc && !ReferenceEquals(d, src)).Distinct().ToList();
        if (list.Count == 0) return "Chưa có đối tượng đích";
        int n = ed.EditProps(list, d => Match(src, d), "Khớp thuộc tính " + list.Count + " đối tượng");
        return "Đã khớp thuộc tính (lớp " + (src.Layer != null ? src.Layer.Name : "0") + ") cho " + n + " đối tượng";
    }

    // ── Nhân phức: chữ nhật / quay vòng ───────────────────────────────────

    /// <summary>Hộp bao bản vẽ của tập entity.</summary>
    public static double[]? Extents(SceneIndex idx, IEnumerable<Entity> es)
    {
        double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
        foreach (Entity e in es)
            foreach (Prim p in idx.PrimsOf(e))
            {
                // A primitive whose box has Bx0 > Bx1 is treated as having no extent.
                if (p.Bx0 > p.Bx1) continue;
                minx = Math.Min(minx, p.Bx0); miny = Math.Min(miny, p.By0);
                maxx = Math.Max(maxx, p.Bx1); maxy = Math.Max(maxy, p.By1);
            }
        // Returns null when nothing had a box; otherwise returns [minX, minY, maxX, maxY].
        return minx <= maxx ? new[] { minx, miny, maxx, maxy } : null;
    }

    /// <summary>Dãy phép dịch khối chữ nhật (hàng × cột), gốc ở ô [0,0].</summary>
    public static List<Xf2> RectXfs(int rows, int cols, double dh, double dc)
    {
        var xfs = new List<Xf2>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                if (r > 0 || c > 0) xfs.Add(Xf2.Move(c * dc, r * dh));
        return xfs;
    }

    /// <summary>Dãy phép quay quanh (cx,cy): tổng <paramref name="fill"/> độ chia đều n bản (fill 360 → n cách nhau 360/n).</summary>
    public static List<Xf2> PolarXfs(double cx, double cy, int n, double fill, bool rot, double refX, double refY)
    {
        var xfs = new List<Xf2>();
        if (n < 2) return xfs;
        // fill of ±360 closes the circle, so copies split it into n gaps and the last copy does
        // not land on the original; any other fill puts the first and last copies at its two ends,
        // giving n-1 gaps. Example: n=4, fill=360 gives 90° steps; n=4, fill=180 gives 60° steps.
        double step = (Math.Abs(Math.Abs(fill) - 360) < 1e-9 ? fill / n : fill / (n - 1)) * Math.PI / 180;
        for (int i = 1; i < n; i++)
        {
            double th = i * step;
            if (rot) xfs.Add(Xf2.Rotate(cx, cy, th));
            else
            {
                // Without rotation, each copy is only moved by the displacement of the reference
                // point when rotated about (cx,cy), so it keeps its own orientation.
                double dx = refX - cx, dy = refY - cy;
                xfs.Add(Xf2.Move(dx * Math.Cos(th) - dy * Math.Sin(th) + cx - refX,
                                 dx * Math.Sin(th) + dy * Math.Cos(th) + cy - refY));
            }
        }
        return xfs;
    }
}
