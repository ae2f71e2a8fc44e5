/*
 * Turns closed curves into regions, runs union, subtract and intersect on regions or 3D solids,
 * reports region mass properties, and registers a batch of further commands including the 2D SOLID
 * and REVERSE commands below. Each command is an iterator that yields an Ask prompt through the
 * ScriptCtx and reads the reply from c.R when it resumes, so code after a yield sees the user's
 * answer. Drawing edits go through c.Ed between Begin and End inside try/finally, so the edit
 * group is closed even when the iterator stops early. Boolean results are computed on copies of
 * the geometry first and only then written into the first selected entity, with the other inputs
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    #region REGION

    /// <summary>Đường khép kín → REGION. Vòng tự cắt bị bỏ qua; đối tượng không thành vòng được báo lại.</summary>
    private static IEnumerable<Ask> RegionCmd(ScriptCtx c)
    {
        yield return c.Select("chọn các đường kín / chuỗi đường nối kín để tạo REGION");
        // Stops on a cancelled prompt or an empty selection, before any loop detection runs.
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // Loops returns the closed boundaries. The orphans list supplies the entities whose look
        // is copied and which may be deleted afterwards, while unhatch and skipped are counts used
        // only in the notes.
        var loops = RegionOps.Loops(c.R.Sel, out var orphans, out var unhatch, out var skipped);
        if (loops.Count == 0)
        {
            c.Note("Không có vòng kín" + (skipped > 0 ? $" ({skipped} vòng tự cắt — bỏ)" : ""));
            yield break;
        }
        var made = new List<Entity>();
        var failed = new List<List<Seg>>();
        foreach (var lp in loops)
        {
            // The nesting is faces, then loops, then segments, so each detected loop becomes a
            // region with a single face and a single boundary.
            var rg = RegionOps.Make(new() { new() { lp } });
            if (rg == null) { failed.Add(lp); continue; }
            var src = orphans.FirstOrDefault(e => true);
            // Prefers the source entity whose start point lies on this loop and falls back to the
            // first one. With orphans [A, B] and a loop traced along B, B's look is copied.
            var hit = orphans.FirstOrDefault(e => Overlaps(e, lp)) ?? src;
            if (hit != null) CopyLook(hit, rg);
            made.Add(rg);
        }
        c.Ed.Begin("REGION");
        // A source curve is kept if it touches any loop that Make could not turn into a region, so
        // a failed loop leaves its geometry in the drawing.
        try { c.Ed.AddEntities(made, "REGION"); c.Ed.Delete(orphans.Where(e => !failed.Any(f => Overlaps(e, f))).ToList()); }
        finally { c.Ed.End(); }
        // With 3 loops and one Make failure, the note reads "3 vòng → 2 REGION".
        c.Note(loops.Count + " vòng → " + made.Count + " REGION"
            + (unhatch > 0 ? "; " + unhatch + " đối tượng không thành vòng" : "")
            + (skipped > 0 ? "; " + skipped + " vòng tự cắt bỏ qua" : ""));
    }

    /// <summary>Điểm đầu của đường đã chọn có nằm trên vòng không.</summary>
    private static bool Overlaps(Entity e, List<Seg> l)
    {
        // A Polyline2D is never converted to segments here. A Polyline2D, or an Ellipse that
        // yields no segments, is treated as lying on every loop.
        var segs = e is Polyline2D ? null : Curves.Of(e, out _);
        if (segs == null || segs.Count == 0) return e is Polyline2D || e is Ellipse;
        double x = segs[0].X0, y = segs[0].Y0;
        // Only the start point of the entity's first segment is tested, against each loop segment,
        // within JoinTol.
        return l.Any(q => q.Dist(x, y) < JoinTol);
    }
    #endregion

    #region BOOLEAN

    /// <summary>SolidCsg trong luồng riêng (stack 256 MB).</summary>
    private static AcisWriter.Brep CsgThread(SolidCsg.Op op, byte[] a, List<byte[]> bs,
        out string err, out int faces)
    {
        AcisWriter.Brep r = null; string e = null; int f = 0;
        Exception ex = null;
        // 1 << 28 is 268,435,456 bytes, the 256 MB stack. Exceptions are caught inside the thread
        // because an unhandled exception on a worker thread would end the process.
        var th = new System.Threading.Thread(() =>
        { try { r = SolidCsg.Run(op, a, bs, out e, out f); } catch (Exception x) { ex = x; } }, 1 << 28);
        // Join blocks the caller until the CSG finishes, so the captured r, e, f and ex are
        // complete when read.
        th.Start(); th.Join();
        err = ex != null ? "lỗi " + ex.Message : e; faces = f;
        return r;
    }

    /// <summary>
    /// Boole — union / subtract / intersect cho REGION hoặc khối 3D.
    /// Subtract: chọn đối tượng giữ lại trước, đối tượng bị trừ đi sau.
    /// </summary>
    private static IEnumerable<Ask> BoolCmd(ScriptCtx c, RegionOps.Op op)
    {
        string verb = op == RegionOps.Op.Union ? "hợp" : op == RegionOps.Op.Subtract ? "bị trừ" : "giao";
        yield return c.Select(op == RegionOps.Op.Subtract
            ? "chọn các REGION bị trừ (giữ lại)" : "chọn các REGION để " + verb);
        if (c.R.None || c.R.Sel == null) yield break;
        var solids = c.R.Sel.OfType<Solid3D>().Distinct().ToList();
        // The solid path runs only when the selection holds no Region. A mixed selection goes to
        // the region path, which ignores the solids.
        if (solids.Count > 0 && !c.R.Sel.OfType<Region>().Any())
        {
            List<Solid3D> sub = null;
            if (op == RegionOps.Op.Subtract)
            {
                yield return c.Select("chọn các khối 3D để trừ đi");
                if (c.R.None || c.R.Sel == null) yield break;
                // Solids already chosen to keep are excluded from the set to subtract.
                sub = c.R.Sel.OfType<Solid3D>().Where(x => !solids.Contains(x)).Distinct().ToList();
                if (sub.Count == 0) { c.Note("Không có khối 3D để trừ"); yield break; }
            }
            else if (solids.Count < 2) { c.Note("Cần ít nhất 2 khối 3D"); yield break; }
            var csgOp = op == RegionOps.Op.Union ? SolidCsg.Op.Union
                      : op == RegionOps.Op.Subtract ? SolidCsg.Op.Subtract : SolidCsg.Op.Intersect;
            var keep = solids[0];
            var rest = (sub ?? solids.Skip(1).ToList()).ToList();
            AcisWriter.Brep sol = null;
            string err = null; int faces = 0;
            // Several kept solids are first unioned, then the subtracted ones are removed from
            // that union. Keeping A and B and subtracting C computes (A ∪ B) − C.
            if (op == RegionOps.Op.Subtract && solids.Count > 1)
            {
                var un = CsgThread(SolidCsg.Op.Union, solids[0].AcisData,
                    solids.Skip(1).Select(x => x.AcisData).ToList(), out err, out faces);
                if (un == null) { c.Note("SUBTRACT: " + (err ?? "hợp các khối bị trừ ra rỗng")); yield break; }
                sol = CsgThread(csgOp, AcisWriter.Solid(un), rest.Select(x => x.AcisData).ToList(), out err, out faces);
            }
            else sol = CsgThread(csgOp, keep.AcisData, rest.Select(x => x.AcisData).ToList(), out err, out faces);
            // A null result with an error message aborts before any edit. A null result with no
            // error means an empty solid, which is handled inside the edit group below.
            if (sol == null && err != null)
            {
                c.Note(op.ToString().ToUpperInvariant() + ": " + err + " — bản vẽ giữ nguyên");
                yield break;
            }
            // Covers every input other than the one that receives the result: kept solids after
            // the first, plus the subtracted solids.
            var others = solids.Skip(1).Cast<Entity>().Concat(sub != null ? sub.Cast<Entity>() : Enumerable.Empty<Entity>()).ToList();
            c.Ed.Begin(op.ToString().ToUpperInvariant());
            try
            {
                if (sol == null)
                {
                    // An empty result deletes all inputs, including the solid that would have held
                    // the result.
                    c.Ed.Delete(new List<Entity> { keep }.Concat(others));
                    c.Note("Khối rỗng — đã xóa (như AutoCAD \"Null solid created - deleted\")");
                    yield break;
                }
                var sdata = AcisWriter.Solid(sol);
                var old = keep.AcisData;
                // RunFn receives do and undo actions that swap the ACIS data of the first solid,
                // so the result can be undone back to its previous data.
                c.Ed.RunFn(op.ToString(),
                    () => keep.AcisData = sdata, () => keep.AcisData = old, new List<Entity> { keep });
                if (others.Count > 0) c.Ed.Delete(others);
            }
            finally { c.Ed.End(); }
            // The volume is divided by 1e9 for the m³ figure in the note. A volume of 2e9 drawing
            // units cubed reads as 2 m³.
            c.Note(op.ToString().ToUpperInvariant() + ": khối đa diện " + faces + " mặt, thể tích "
                + F(Math.Abs(AcisWriter.PolyVolume(sol)) / 1e9) + " m³ (mặt cong thành mặt gãy ~10°)");
            yield break;
        }
        var regs = c.R.Sel.OfType<Region>().Distinct().ToList();
        List<Region> regSub = null;
        if (op == RegionOps.Op.Subtract)
        {
            if (regs.Count == 0) { c.Note("Không có REGION trong tập chọn"); yield break; }
            yield return c.Select("chọn các REGION để trừ đi");
            if (c.R.None || c.R.Sel == null) yield break;
            // Regions chosen in the first selection are removed from the set to subtract, so a
            // region cannot subtract itself.
            regSub = c.R.Sel.OfType<Region>().Where(r => !regs.Contains(r)).Distinct().ToList();
            if (regSub.Count == 0) { c.Note("Không có REGION để trừ"); yield break; }
        }
        else if (regs.Count < 2)
        {
            c.Note(regs.Count == 0 ? "Không có REGION trong tập chọn" : "Cần ít nhất 2 REGION");
            yield break;
        }
        // bản sao — không bao giờ đụng region gốc trước khi biết kết quả hợp lệ
        List<List<List<Seg>>> Of(Region r) => RegionOps.Of(r, out _);
        var polys = regs.Select(Of).ToList();
        var bolts = regSub == null ? null : regSub.Select(Of).ToList();
        // If any region cannot be read, the command stops before the edit group opens, so nothing
        // is changed.
        if (polys.Any(f => f == null) || (bolts != null && bolts.Any(f => f == null)))
        {
            c.Note("Có REGION không đọc được dữ liệu ACIS");
            yield break;
        }
        var result = RegionOps.Boolean(op, polys, bolts);
        var first = regs[0];
        var regOthers = regs.Skip(1).Cast<Entity>().Concat(regSub ?? new List<Region>()).ToList();
        // An empty Boolean result yields null data, which takes the delete-everything branch
        // below.
        var data = result.Count > 0 ? AcisWriter.RegionSegs(result) : null;
        c.Ed.Begin(op.ToString().ToUpperInvariant());
        try
        {
            if (data == null)
            {
                c.Ed.Delete(new List<Entity> { first }.Concat(regOthers));
                c.Note("REGION rỗng — đã xóa (như AutoCAD \"Null region created - deleted\")");
                yield break;
            }
            var old = first.AcisData;
            c.Ed.RunFn(op.ToString(), () => first.AcisData = data, () => first.AcisData = old, new() { first });
            if (regOthers.Count > 0) c.Ed.Delete(regOthers);
        }
        finally { c.Ed.End(); }
        // Area and perimeter in the note come from the computed result, not from the rewritten
        // entity.
        var pr = RegionOps.Compute(result);
        c.Note(op.ToString().ToUpperInvariant() + ": " + result.Count + " mặt, diện tích " + F(pr.Area) + ", chu vi " + F(pr.Perimeter));
    }
    #endregion

    #region MASSPROP

    /// <summary>Số trong báo cáo MASSPROP — dạng khoa học khi quá to/nhỏ.</summary>
    private static string Num(double v)
    {
        var a = Math.Abs(v);
        // Magnitudes of 1e10 or more, or below 1e-4, use exponent form, while zero stays fixed.
        // 12345678901 gives "1.2346E+10", 0.00005 gives "5.0000E-05" and 0 gives "0.0000".
        return (a != 0 && (a >= 1e10 || a < 1e-4)
            ? v.ToString("0.0000E+00", CultureInfo.InvariantCulture)
            : v.ToString("0.0000", CultureInfo.InvariantCulture));
    }

    /// <summary>Báo cáo theo kiểu MASSPROP của AutoCAD.</summary>
    public static string MassPropText(RegionOps.Props p)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("----------------   REGIONS   ----------------");
        sb.AppendLine($"Diện tích (Area):                 {Num(p.Area)}");
        sb.AppendLine($"Chu vi (Perimeter):               {Num(p.Perimeter)}");
        sb.AppendLine($"Khung (Bounding box):          X: {Num(p.X0)}  --  {Num(p.X1)}");
        sb.AppendLine($"                               Y: {Num(p.Y0)}  --  {Num(p.Y1)}");
        sb.AppendLine($"Trọng tâm (Centroid):          X: {Num(p.Cx)}");
        sb.AppendLine($"                               Y: {Num(p.Cy)}");
        sb.AppendLine($"Mô men quán tính:              X: {Num(p.Ix)}");
        sb.AppendLine($"                               Y: {Num(p.Iy)}");
        // The product of inertia is printed with its sign flipped relative to the value in Props.
        sb.AppendLine($"Tích quán tính:               XY: {Num(-p.Ixy)}");
        // Radius of gyration is sqrt(I / Area), so Ix = 200 with Area = 50 gives 2. A zero area
        // reports 0 rather than dividing by zero.
        double rx = p.Area > 0 ? Math.Sqrt(p.Ix / p.Area) : 0, ry = p.Area > 0 ? Math.Sqrt(p.Iy / p.Area) : 0;
        sb.AppendLine($"Bán kính quán tính:            X: {Num(rx)}");
        sb.AppendLine($"                               Y: {Num(ry)}");
        sb.AppendLine("Mô men chính và hướng X-Y quanh trọng tâm:");
        sb.AppendLine($"                   I: {Num(p.I1)} theo [{p.D1.X.ToString("0.0000", CultureInfo.InvariantCulture)} {p.D1.Y.ToString("0.0000", CultureInfo.InvariantCulture)}]");
        sb.AppendLine($"                   J: {Num(p.I2)} theo [{p.D2.X.ToString("0.0000", CultureInfo.InvariantCulture)} {p.D2.Y.ToString("0.0000", CultureInfo.InvariantCulture)}]");
        return sb.ToString();
    }

    /// <summary>MASSPROP — báo cáo diện tích, trọng tâm và mô men quán tính của các REGION chọn.</summary>
    private static IEnumerable<Ask> MassPropCmd(ScriptCtx c)
    {
        yield return c.Select("chọn REGION");
        if (c.R.None || c.R.Sel == null) yield break;
        // Any object that is not a Region is dropped from the selection here.
        var regs = c.R.Sel.OfType<Region>().ToList();
        if (regs.Count == 0) { c.Note("Không có REGION trong tập chọn (MASSPROP của Lorlefen chỉ tính REGION)"); yield break; }
        var polys = new List<List<List<Seg>>>();
        bool approx = false;
        foreach (var r in regs)
        {
            // A region that cannot be read is skipped silently. The faces of all readable regions
            // are merged into one Compute call, so the report covers the combined shape.
            var f = RegionOps.Of(r, out var ap);
            if (f != null) polys.AddRange(f);
            // Any region with an approximated edge sets the flag, which adds the
            // chord-approximation line to the report.
            approx |= ap;
        }
        var p = RegionOps.Compute(polys);
        var txt = MassPropText(p) + (approx ? "(có cạnh elip / spline — tính gần đúng theo dây cung)\n" : "");
        c.Report("MASSPROP", txt);
        c.Note("MASSPROP: diện tích " + Num(p.Area) + ", trọng tâm (" + Num(p.Cx) + ", " + Num(p.Cy) + ")");
    }

    #endregion

    /// <summary>
    /// Each Reg call passes the command name, its Vietnamese caption, space-separated aliases and
    /// the handler iterator.
    /// </summary>
    private static void RegUtil7()
    {
        Reg("SOLID", "TÔ ĐẶC 2D", "SO SOLID", SolidCmd);
        Reg("REVERSE", "ĐẢO CHIỀU ĐƯỜNG", "REVERSE DAOCHIEU", ReverseCmd);
        Reg("CONVERTPOLY", "ĐỔI LOẠI ĐA TUYẾN", "CONVERTPOLY", ConvertPolyCmd);
        Reg("SETVAR", "BIẾN HỆ THỐNG", "SET SETVAR", SetVarCmd);
        Reg("LIMITS", "GIỚI HẠN BẢN VẼ", "LIMITS", LimitsCmd);
        Reg("TCASE", "ĐỔI HOA / THƯỜNG", "TCASE", TCaseCmd);
        Reg("TCOUNT", "ĐÁNH SỐ CHỮ", "TCOUNT DANHSO", TCountCmd);
        Reg("TEXTMASK", "CHE NỀN CHỮ", "TEXTMASK", TextMaskCmd);
        Reg("TEXTUNMASK", "BỎ CHE NỀN CHỮ", "TEXTUNMASK", TextUnmaskCmd);
        Reg("NCOPY", "CHÉP ĐỐI TƯỢNG TRONG BLOCK", "NCOPY", NCopyCmd);
        Reg("ARRAYPATH", "MẢNG THEO ĐƯỜNG", "ARRAYPATH", ArrayPathCmd);
        Reg("VIEW", "KHUNG NHÌN ĐẶT TÊN", "V VIEW -VIEW", ViewCmd);
        Reg("DWGPROPS", "THUỘC TÍNH BẢN VẼ", "DWGPROPS", DwgPropsCmd);
        Reg("STATUS", "TÌNH TRẠNG BẢN VẼ", "STATUS", StatusCmd);
        Reg("TIME", "THỜI GIAN BẢN VẼ", "TIME", TimeCmd);
        Reg("MEASUREGEOM", "ĐO", "MEA MEASUREGEOM", MeasureGeomCmd);
        Reg("DIMOVERRIDE", "GHI ĐÈ BIẾN DIM", "DOV DIMOVERRIDE", DimOverrideCmd);
        Reg("DIMREGEN", "DỰNG LẠI DIM", "DIMREGEN", DimRegenCmd);
        Reg("ATTEXT", "XUẤT THUỘC TÍNH BLOCK", "ATTEXT -ATTEXT EATTEXT DATAEXTRACTION DX", AttExtCmd);
        Reg("FLATTEN", "ĐƯA VỀ Z = 0", "FLATTEN", FlattenCmd);
        Reg("GROUPEDIT", "SỬA NHÓM", "GROUPEDIT", GroupEditCmd);
        Reg("IMAGECLIP", "CẮT ẢNH", "ICL IMAGECLIP", ImageClipCmd);
        Reg("BREAKLINE", "ĐƯỜNG CẮT GÃY", "BREAKLINE", BreakLineCmd);
        Reg("CAL", "MÁY TÍNH", "CAL QUICKCALC QC", CalCmd);
        Reg("EXTRIM", "CẮT THEO BIÊN", "EXTRIM", ExTrimCmd);
    }

    /// <summary>SOLID — tô đặc 2D: hai điểm đầu, rồi từng cặp điểm tiếp theo. Enter ở điểm thứ ba thì xong,
    /// Enter ở điểm thứ tư vẽ tam giác.</summary>
    private static IEnumerable<Ask> SolidCmd(ScriptCtx c)
    {
        yield return c.Point("điểm thứ nhất");
        if (c.R.None) yield break;
        var p1 = c.R.P;
        yield return c.Point("điểm thứ hai", p1);
        if (c.R.None) yield break;
        var p2 = c.R.P;
        // Counts the pieces created, and a note is shown only when at least one was made.
        int n = 0;
        while (true)
        {
            yield return c.Point("điểm thứ ba (Enter = xong)", p2);
            // Enter or a keyword at the third point ends the command, and any pieces already drawn
            // stay in the drawing.
            if (c.R.None || c.R.Key != null) break;
            var p3 = c.R.P;
            yield return c.Point("điểm thứ tư (Enter = tam giác)", p3);
            // Enter or a keyword at the fourth point repeats the third point, giving a triangle.
            var p4 = c.R.None || c.R.Key != null ? p3 : c.R.P;
            // The picked points are flattened to Z = 0.
            var d = new Solid(new XYZ(p1.X, p1.Y, 0), new XYZ(p2.X, p2.Y, 0),
                new XYZ(p3.X, p3.Y, 0), new XYZ(p4.X, p4.Y, 0));
            c.Ed.ApplyCurrent(d);
            c.Ed.AddEntities(new() { d }, "SOLID");
            // The last two points become the first two of the next piece, so pieces form a
            // connected strip.
            n++; p1 = p3; p2 = p4;
        }
        if (n > 0) c.Note("SOLID: " + n + " mảnh");
    }

    /// <summary>Đảo chiều đường — LINE, LWPOLYLINE, POLYLINE 2D, SPLINE.</summary>
    private static IEnumerable<Ask> ReverseCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đường cần đảo chiều (LINE, đa tuyến, SPLINE)");
        if (c.R.None || c.R.Sel == null) yield break;
        // Only lines, light polylines, 2D polylines and splines are kept, and anything else in the
        // selection is ignored.
        var ents = c.R.Sel.Where(e => e is Line or LwPolyline or Polyline2D or Spline).ToList();
        if (ents.Count == 0) { c.Note("Không có đường đảo chiều được (LINE, LWPOLYLINE, POLYLINE 2D, SPLINE)"); yield break; }
        // EditProps applies ReverseOne to each kept entity, and the count it returns is shown in
        // the note.
        var n = c.Ed.EditProps(ents, e => ReverseOne(e), "Đảo chiều");
        c.Note("Đã đảo chiều " + n + " đường");
    }
}
