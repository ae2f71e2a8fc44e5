/*
 * Adds script commands that edit selected text in place and build architectural objects from axis
 * grid lines. The text command asks for a selection, then a form, and applies only the fields the
 * user filled in, all in one editor call so the pass undoes together. The axis commands share one
 * pipeline. AxisLines reduces selected LINEs on the axis layers to direction-normalized [x0, y0,
 * x1, y1] arrays, and AxHit and AxHits find their crossings within a 1 mm tolerance. The callers
 * then place columns at crossings or span walls between each axis's outermost crossings. EntBox
 * supplies XY bounding boxes, which are used to skip crossings that already hold a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // STXT: sửa TEXT/MTEXT đang chọn tại chỗ (kiểu chữ, cao, góc, nội dung).
    static IEnumerable<Ask> KtTextEdit(ScriptCtx c)
    {
        // The filtering below runs only after the host resumes the iterator with the user's picks
        // in c.R.Sel; a null selection is treated as empty.
        yield return c.Select("chọn TEXT / MTEXT cần sửa nhanh rồi Enter");
        // Attributes are kept out of the TextEntity match, while MTEXT is accepted through its own
        // test.
        var sel = (c.R.Sel ?? new()).Where(e => (e is TextEntity && e is not AttributeBase) || e is MText).ToList();
        if (sel.Count == 0)
        {
            c.Note("Không có TEXT / MTEXT nào trong các đối tượng chọn.");
            yield break;
        }
        // Styles with an empty name are dropped and the rest are sorted case-insensitively. The
        // form puts "(giữ nguyên)" at index 0, so form index i maps to styles[i-1] below.
        var styles = c.Doc.TextStyles.Select(s => s.Name).Where(x => x != "").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        // S converts paper millimetres into drawing units for heights and MTEXT widths, e.g. a
        // height of 2.5 with S = 100 gives 250.
        double S = KtDims.Scale(c.Doc);
        var v = SimpleForm.Ask("Sửa nhanh chữ (STXT)", "stxt", new[]
        {
            SimpleForm.Field.Pick("textstyle", "Kiểu chữ", 0, new[] { "(giữ nguyên)" }.Concat(styles).ToArray()),
            SimpleForm.Field.Text("height", "Cao chữ (mm giấy × tỉ lệ 1:" + S.ToString("0.##", KCI) + "; trống = không đổi)", "2.5", null),
            SimpleForm.Field.Text("angle", "Góc (độ; trống = không đổi)", "", null),
            SimpleForm.Field.Text("width", "Hệ số rộng TEXT (trống = không đổi)", "", null),
            SimpleForm.Field.Text("wrap", "Bề rộng khung MTEXT (mm giấy; trống = không đổi)", "", null),
            SimpleForm.Field.Text("content", "Nội dung mới (trống = không đổi)", "", null),
            SimpleForm.Field.Pick("bylayer", "Màu / kiểu đường / nét", 1, new[] { "Về ByLayer", "Giữ" }),
        }, sel.Count + " chữ đã chọn.", "Sửa");
        if (v == null) yield break;
        // The lock check covers the whole selection before anything changes, so one locked entity
        // cancels the edit instead of leaving it half applied.
        if (sel.Any(KtLocked)) { c.Note("Có đối tượng trên lớp khóa. Chưa sửa đối tượng nào."); yield break; }
        TextStyle? ts = null;
        int ti = v.I("textstyle");
        // Index 0, an out-of-range index or a failed lookup leaves ts null, and the style is then
        // left unchanged.
        if (ti > 0 && ti <= styles.Count) c.Doc.TextStyles.TryGetValue(styles[ti - 1], out ts);
        // A null result for any of these leaves the matching property untouched below.
        double? hh = OptNum(v.S("height")), ang = OptNum(v.S("angle")), wf = OptNum(v.S("width")), wrap = OptNum(v.S("wrap"));
        string content = v.S("content");
        bool setC = content != "", byl = v.I("bylayer") == 0;
        // The 250-character limit applies only when at least one single-line TEXT is selected; a
        // selection of only MTEXT accepts longer content.
        if (setC && content.Length > 250 && sel.Any(e => e is TextEntity)) { c.Note("TEXT đơn dòng chỉ nhận tối đa 250 ký tự trong lệnh này. Dùng MTEXT cho nội dung dài."); yield break; }
        // When "Giữ" is chosen for ByLayer and every other field is empty or unparsed, there is
        // nothing to apply.
        if (ts == null && hh == null && ang == null && wf == null && wrap == null && !setC && !byl) { c.Note("Không có thuộc tính phù hợp để sửa."); yield break; }
        // If the document has no ByLayer line type, bylt stays null, and only the color and line
        // weight are reset.
        c.Doc.LineTypes.TryGetValue("ByLayer", out var bylt);
        // Flags labels tagged KT_ROOM, KT_DOOR_LABEL or KT_SHEET only when the content is being
        // replaced, so the final note can warn that a label command may rewrite the hand-typed
        // text.
        bool hasSlotRef = setC && sel.Any(e => Kx.Has(e, "KT_ROOM") || Kx.Has(e, "KT_DOOR_LABEL") || Kx.Has(e, "KT_SHEET"));
        // The lambda runs per selected entity inside one named editor operation; the returned
        // count is what the note reports as edited.
        int done = c.Ed.EditProps(sel, e =>
        {
            if (e is MText m)
            {
                if (ts != null) m.Style = ts;
                // Heights of zero or below are ignored rather than applied; the wrap width and the
                // TEXT width factor follow the same rule.
                if (hh != null && hh > 0) m.Height = hh.Value * S;
                // MTEXT rotation is stored as a unit X-axis direction vector rather than an angle:
                // 0° gives (1, 0, 0) and 90° gives (0, 1, 0).
                if (ang != null) m.AlignmentPoint = new XYZ(System.Math.Cos(ang.Value * System.Math.PI / 180), System.Math.Sin(ang.Value * System.Math.PI / 180), 0);
                if (wrap != null && wrap > 0) m.RectangleWidth = wrap.Value * S;
                // Backslashes are escaped first and braces second, so the typed text shows
                // literally instead of being read as MTEXT format codes. In the other order, the
                // backslashes just added to the braces would be doubled again. Example: a{b}
                // becomes a\{b\}.
                if (setC) m.Value = content.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
            }
            else
            {
                var tx = (TextEntity)e;
                if (ts != null) tx.Style = ts;
                if (hh != null && hh > 0) tx.Height = hh.Value * S;
                // TEXT rotation is written in radians, so 90° becomes about 1.5708.
                if (ang != null) tx.Rotation = ang.Value * System.Math.PI / 180;
                if (wf != null && wf > 0) tx.WidthFactor = wf.Value;
                // Single-line TEXT receives the content verbatim, with no escaping.
                if (setC) tx.Value = content;
            }
            // The ByLayer reset applies to TEXT and MTEXT alike.
            if (byl)
            {
                e.Color = ACadSharp.Color.ByLayer;
                if (bylt != null) e.LineType = bylt;
                e.LineWeight = LineWeightType.ByLayer;
            }
        }, "Sửa nhanh chữ");
        c.Note("Đã sửa " + done + " chữ. U để hoàn tác cả lượt." + (hasSlotRef ? " Lưu ý: nội dung nhãn KT đã sửa tay; lệnh cập nhật nhãn có thể ghi lại nội dung từ dữ liệu gốc." : ""));
    }

    // COTT + TUONGT + DIMT: Kiến trúc tạo từ đường trục lưới.
    static void RegKtAxis()
    {
        Reg("COTT", "CỘT TẠI GIAO TRỤC", "COTT", KtColsAtAxes);
        Reg("TUONGT", "TƯỜNG THEO TRỤC", "TUONGT", KtWallsOnAxes);
        Reg("DIMT", "DIM TRỤC TỰ ĐỘNG", "DIMT", KtDimAxes);
    }

    /// <summary>
    /// Keeps only flat LINEs on accepted layers and returns each one as [x0, y0, x1, y1] with a
    /// canonical direction. skipped counts every rejected entity so callers can report it.
    /// </summary>
    static List<double[]> AxisLines(IEnumerable<Entity> sel, Func<string, bool> layerOk, out int skipped)
    {
        var lines = new List<double[]>();
        skipped = 0;
        foreach (var e in sel)
        {
            // Rejects anything that is not a LINE, has no layer, fails layerOk, or has an endpoint
            // more than 1e-5 off Z = 0.
            if (e is not Line l || l.Layer == null || !layerOk(l.Layer.Name)
                || Math.Abs(l.StartPoint.Z) > 1e-5 || Math.Abs(l.EndPoint.Z) > 1e-5)
            { skipped++; continue; }
            double x0 = l.StartPoint.X, y0 = l.StartPoint.Y, x1 = l.EndPoint.X, y1 = l.EndPoint.Y;
            // Zero-length lines would make AxLen zero and break AxParam's division, so they are
            // skipped.
            if (Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) <= 1e-6) { skipped++; continue; }
            // Orients each axis toward +X, or toward +Y when it is vertical. For example,
            // (10,5)→(0,5) becomes (0,5)→(10,5), so parameters and angles are comparable between
            // axes.
            if (x1 - x0 < -1e-6 || (Math.Abs(x1 - x0) < 1e-6 && y1 < y0)) { (x0, x1) = (x1, x0); (y0, y1) = (y1, y0); }
            lines.Add(new[] { x0, y0, x1, y1 });
        }
        return lines;
    }

    /// <summary>
    /// Matches either axis layer name regardless of case.
    /// </summary>
    static bool KtAxisLayer(string n) => string.Equals(n, "KT-TRUC", StringComparison.OrdinalIgnoreCase)
        || string.Equals(n, "KC-TRUC", StringComparison.OrdinalIgnoreCase);

    static double AxLen(double[] a) => Math.Sqrt((a[2] - a[0]) * (a[2] - a[0]) + (a[3] - a[1]) * (a[3] - a[1]));
    static double AxAng(double[] a) => Math.Atan2(a[3] - a[1], a[2] - a[0]);

    // Tham số (mm dọc theo trục): (x - p0)·u.
    static double AxParam(double[] a, double x, double y) => ((x - a[0]) * (a[2] - a[0]) + (y - a[1]) * (a[3] - a[1])) / AxLen(a);

    // Giao hai trục (song song/đồng tuyến → null); chỉ tính giao nằm trên cả hai đoạn.
    static double[]? AxHit(double[] a, double[] b)
    {
        // Treats axes as parallel when the sine of their angle difference is at most 1e-6, so
        // collinear and parallel axes never produce a crossing.
        if (Math.Abs(Math.Sin(AxAng(a) - AxAng(b))) <= 1e-6) return null;
        double d1x = a[2] - a[0], d1y = a[3] - a[1], d2x = b[2] - b[0], d2y = b[3] - b[1];
        double den = d1x * d2y - d1y * d2x;
        if (Math.Abs(den) < 1e-15) return null;
        // t is a fraction along a, with 0 at its start and 1 at its end; it is converted to
        // millimetres through AxParam below.
        double t = ((b[0] - a[0]) * d2y - (b[1] - a[1]) * d2x) / den;
        double x = a[0] + t * d1x, y = a[1] + t * d1y;
        double ta = AxParam(a, x, y), tb = AxParam(b, x, y);
        // Accepts crossings up to, but not including, 1 mm beyond either end of either segment. On
        // a 100 mm axis, a parameter of 100.5 is kept and 101 is rejected.
        if (ta <= -1 || ta >= AxLen(a) + 1 || tb <= -1 || tb >= AxLen(b) + 1) return null;
        return new[] { x, y };
    }

    /// <summary>
    /// Checks every unordered pair of axes once. A crossing closer than 1.0 to one already kept is
    /// dropped, so several axes meeting at one point yield a single point.
    /// </summary>
    static List<double[]> AxHits(List<double[]> lines)
    {
        var pts = new List<double[]>();
        for (int i = 0; i < lines.Count; i++)
            for (int j = i + 1; j < lines.Count; j++)
            {
                var h = AxHit(lines[i], lines[j]);
                if (h != null && !pts.Any(p => Math.Sqrt((p[0] - h[0]) * (p[0] - h[0]) + (p[1] - h[1]) * (p[1] - h[1])) < 1.0))
                    pts.Add(h);
            }
        return pts;
    }

    // COTT — cột vuông/tròn/chữ nhật tại mỗi giao điểm trục đã chọn.
    internal static double[]? EntBoxOf(Entity e) => EntBox(e);

    // Hộp giới hạn (mm, XY) của entity: tròn/POLYLINE/REGION/INSERT(khối cửa)/đối tượng thường (path boundary).
    static double[]? EntBox(Entity e)
    {
        // Starts from inverted extremes; if no point is ever added, x0 stays above x1 and the
        // method returns null.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        void P(double x, double y) { x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y); }
        switch (e)
        {
            // A circle's box is its center plus or minus the radius on both axes.
            case Circle ci: P(ci.Center.X - ci.Radius, ci.Center.Y - ci.Radius); P(ci.Center.X + ci.Radius, ci.Center.Y + ci.Radius); break;
            // Polyline extents come from vertex locations only.
            case LwPolyline lw: foreach (var v in lw.Vertices) P(v.Location.X, v.Location.Y); break;
            case Region reg when reg.AcisData != null:
                {
                    // A Region is measured through its ACIS outline, and a parse error makes the
                    // whole box null.
                    var ao = AcisOutline.From(reg.AcisData, reg.IsBinaryAcisData);
                    if (ao.Error != null) return null;
                    // Each loop is a flat array of alternating x, y values.
                    foreach (var lp in ao.Loops) for (int i = 0; i + 1 < lp.Length; i += 2) P(lp[i], lp[i + 1]);
                    break;
                }
            // Block references are measured by KtDoors.InsBox, and a null result from it yields no
            // box.
            case Insert ins when ins.Block != null:
                {
                    var bx = KtDoors.InsBox(ins);
                    if (bx == null) return null;
                    P(bx[0], bx[1]); P(bx[2], bx[3]);
                    break;
                }
            // Also reached by Regions without ACIS data and Inserts without a block; their extents
            // come from the boundary segments that HatchBoundary.Collect finds.
            default:
                var segs = new List<Seg>();
                HatchBoundary.Collect(e, segs);
                foreach (var s in segs) { P(s.X0, s.Y0); P(s.X1, s.Y1); }
                break;
        }
        return x0 <= x1 ? new[] { x0, y0, x1, y1 } : null;
    }

    static IEnumerable<Ask> KtColsAtAxes(ScriptCtx c)
    {
        var v = SimpleForm.Ask("Cột tại giao trục (COTT)", "cott", new[]
        {
            SimpleForm.Field.Pick("kind", "Loại cột", 0, new[] { "Vuông", "Tròn", "Chữ nhật" }),
            SimpleForm.Field.Num("size", "Cạnh / đường kính (mm)", 300, null),
            SimpleForm.Field.Num("length", "Dài (cột chữ nhật, mm)", 500, null),
            SimpleForm.Field.Num("angle", "Góc xoay (độ)", 0, null),
            SimpleForm.Field.Num("offx", "Lệch tâm theo X của cột (mm)", 0, null),
            SimpleForm.Field.Num("offy", "Lệch tâm theo Y của cột (mm)", 0, null),
            SimpleForm.Field.Pick("skip", "Giao điểm đã có cột (KT-COT)", 0, new[] { "Bỏ qua", "Vẫn đặt" }),
            SimpleForm.Field.Pick("mat", "Tô cột", 6, WallOpts.MatNames.Select((n, i) => i == 0 ? "Không tô" : char.ToUpper(n[0]) + n[1..]).ToArray()),
        }, "Chọn các đường trục (lớp KT-TRUC / KC-TRUC): cột đặt tại mọi giao điểm.", "Chọn trục");
        if (v == null) yield break;
        // The material index is clamped to 0..6. 0 disables the hatch while Mat falls back to 6,
        // so the option object always holds a valid material.
        int kind = v.I("kind"), mat = Math.Max(0, Math.Min(6, v.I("mat")));
        var opt = new ColumnOpts
        {
            Round = kind == 1, Rect = kind == 2,
            Size = v.N("size", 300), Length = v.N("length", 500),
            Angle = v.N("angle", 0) * Math.PI / 180,
            Hatch = mat > 0, Mat = mat > 0 ? mat : 6,
        };
        // Sizes are validated before the selection prompt, so invalid input never asks the user to
        // pick axes.
        if (opt.Size <= 0 || (opt.Rect && opt.Length <= 0)) { c.Note("Kích thước cột phải > 0."); yield break; }
        yield return c.Select("chọn các đường trục (KT-TRUC / KC-TRUC) — cột đặt tại mọi giao điểm, rồi Enter");
        var lines = AxisLines(c.R.Sel ?? new List<Entity>(), KtAxisLayer, out var skipped);
        var hits = AxHits(lines);
        if (hits.Count == 0) { c.Note("Các trục đã chọn không giao nhau. Chọn cả trục ngang và trục đứng (LINE lớp KT-TRUC / KC-TRUC)."); yield break; }
        // More than 500 crossings aborts the command rather than placing a partial set.
        if (hits.Count > 500) { c.Note("Quá 500 giao điểm. Chọn từng khu vực lưới trục."); yield break; }
        // Cột đã có (lớp KT-COT): tâm cột mới nằm trong hộp giới hạn của nó → coi là trùng, không đặt chồng.
        var existing = v.I("skip") == 0
            ? c.Doc.Entities.Where(e => e.Layer != null && e.Layer.Name == "KT-COT").Select(EntBox).Where(b => b != null).ToList()
            : new List<double[]>();
        // Lệch tâm cột so với giao điểm trục (mm, theo hệ trục xoay cùng góc cột).
        double offx = v.N("offx", 0), offy = v.N("offy", 0);
        // The offset is rotated with the column angle. At 90°, offx = 100 and offy = 0 move the
        // center by (0, 100).
        double cosA = Math.Cos(opt.Angle), sinA = Math.Sin(opt.Angle);
        int made = 0, dup = 0;
        foreach (var h in hits)
        {
            double cx = h[0] + offx * cosA - offy * sinA, cy = h[1] + offx * sinA + offy * cosA;
            // A center inside any existing KT-COT box, with a 1e-6 margin, counts as a duplicate.
            // Only boxes from before this run are checked, so new columns never block each other.
            if (existing.Any(b => cx >= b[0] - 1e-6 && cx <= b[2] + 1e-6 && cy >= b[1] - 1e-6 && cy <= b[3] + 1e-6))
            { dup++; continue; }
            KtColumns.Make(c.Ed, opt, cx, cy, out _);
            made++;
        }
        c.Note("Đã đặt " + made + " cột (" + opt.Describe() + "); bỏ qua " + dup + " giao điểm đã có cột"
            + (skipped > 0 ? "; " + skipped + " đối tượng không phải trục" : "") + ".");
    }

    // TUONGT — tường mỗi trục đã chọn, khớp đầu tường vào trục giao biên.
    // Độ kéo dài đầu tường (mm) qua các trục giao tại tham số t0, tính từ hai mép tường lo/hi.
    static double AxEndExtend(double[] line, double lo, double hi, double outA, List<double[]> others, double t0)
    {
        // Returns how far the wall end at parameter t0 must extend past the crossing axes there.
        // It never goes below 0.
        double e = 0;
        foreach (var b in others)
        {
            var x = AxHit(line, b);
            // Only axes crossing within 1 mm of t0 affect this end.
            if (x == null || Math.Abs(AxParam(line, x[0], x[1]) - t0) >= 1) continue;
            double bang = AxAng(b) + Math.PI / 2;
            // c is the cosine between the crossing axis's normal and the outward direction outA.
            double c = Math.Cos(bang) * Math.Cos(outA) + Math.Sin(bang) * Math.Sin(outA);
            // For a perpendicular crossing, |c| = 1. A centered 200 mm wall (lo = -100, hi = 100)
            // then extends 100 mm; with lo = 0 and hi = 200 it extends 200 or 0 depending on the
            // sign of c.
            e = Math.Max(e, Math.Max(lo * c, hi * c));
        }
        return e;
    }

    static IEnumerable<Ask> KtWallsOnAxes(ScriptCtx c)
    {
        var v = SimpleForm.Ask("Tường theo trục (TUONGT)", "tuongt", new[]
        {
            SimpleForm.Field.Num("width", "Bề dày tường (mm)", 200, null),
            SimpleForm.Field.Pick("just", "Vị trí so với trục", 0, new[] { "Giữa trục", "Lệch trái chiều trục (trục ngang: phía trên)", "Lệch phải chiều trục (trục ngang: phía dưới)" }),
            SimpleForm.Field.Pick("mat", "Hatch vật liệu", 1, WallOpts.MatNames.Select((n, i) => i == 0 ? "Không" : char.ToUpper(n[0]) + n[1..]).ToArray()),
            SimpleForm.Field.Text("floor", "Tầng (khối lượng)", "T1", null),
            SimpleForm.Field.Num("height", "Chiều cao tường (mm, khối lượng)", 3000, null),
        }, "Chọn các đường trục (KT-TRUC / KC-TRUC): mỗi trục cần giao ít nhất hai trục khác đã chọn để xác định hai đầu tường; các đoạn hợp thành một REGION.", "Chọn trục");
        if (v == null) yield break;
        double w = v.N("width", 200);
        // Justification is clamped to 0..2 before it sets the edge offsets.
        int just = Math.Max(0, Math.Min(2, v.I("just")));
        if (w <= 0) { c.Note("Bề dày tường phải > 0."); yield break; }
        // For w = 200, center gives -100..100, left gives 0..200, and right gives -200..0,
        // measured along the axis's left normal.
        double lo = just == 1 ? 0 : just == 2 ? -w : -w / 2, hi = lo + w;
        yield return c.Select("chọn các đường trục (KT-TRUC / KC-TRUC) cần dựng tường, rồi Enter");
        var lines = AxisLines(c.R.Sel ?? new List<Entity>(), KtAxisLayer, out var skipped);
        var cores = new List<double[]>();
        int singles = 0;
        foreach (var a in lines)
        {
            // Excludes the axis itself by reference, so a second array with the same coordinates
            // still counts as another axis.
            var others = lines.Where(b => b != a).ToList();
            var ts = others.Select(b => AxHit(a, b)).Where(x => x != null).Select(x => AxParam(a, x![0], x[1])).ToList();
            // An axis needs at least two crossings more than 1 mm apart; otherwise it cannot bound
            // a wall and counts toward singles.
            if (ts.Count < 2 || ts.Max() - ts.Min() <= 1) { singles++; continue; }
            double p0 = ts.Min(), pN = ts.Max();
            double ang = AxAng(a);
            // The start end pushes outward against the axis direction, which is why it uses ang +
            // π and subtracts the extension.
            double e0 = p0 - AxEndExtend(a, lo, hi, ang + Math.PI, others, p0);
            double e1 = pN + AxEndExtend(a, lo, hi, ang, others, pN);
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            var q = new double[8];
            int qi = 0;
            // Corners are built as start + t·dir + cw·(-sin, cos); the normal points left of the
            // axis, so on a horizontal axis positive offsets lie above.
            foreach (var (t, cw) in new[] { (e0, lo), (e1, lo), (e1, hi), (e0, hi) })
            { q[qi++] = a[0] + t * cs - cw * sn; q[qi++] = a[1] + t * sn + cw * cs; }
            cores.Add(q);
        }
        if (cores.Count == 0) { c.Note("Mỗi trục cần giao ít nhất hai trục khác đã chọn để xác định hai đầu tường."); yield break; }
        // The union merges quads that overlap at crossings into the final wall outline.
        var polys = PolyOps.Union(cores.Select(r => (IEnumerable<double[]>)new[] { r }));
        // An empty union leaves wallData null, which the next check reports.
        var wallData = polys.Count > 0 ? AcisWriter.Region(polys) : null;
        if (wallData == null) { c.Note("Không tạo được REGION của tường."); yield break; }
        var doc = c.Doc;
        var wall = new Region { AcisData = wallData, Layer = KtWalls.EnsureLayer(doc, "KT-TUONG") };
        var opt = new WallOpts
        {
            Width = w, Just = just,
            Material = Math.Max(0, Math.Min(6, v.I("mat"))),
            Floor = string.IsNullOrWhiteSpace(v.S("floor")) ? "T1" : v.S("floor").Trim(),
            Height = v.N("height", 3000),
        };
        // Stores the quantity record on the wall: a type marker, the thickness label, the floor,
        // the material, the height and the width.
        Kx.Set(wall, "KT_QTY", new object[] { "W", "T" + w.ToString("0.##", KCI), opt.Floor, opt.QtyMaterial, opt.Height, w });
        c.Ed.AddEntities(new List<Entity> { wall }, "Tường theo trục");
        // A hatch is made only when KtAutoHatch is on, using every loop of the union.
        var hatch = KtAutoHatch
            ? KtWalls.MakeHatch(doc, PolyOps.AllLoops(polys).ToList(), opt.Material, KtWalls.DefaultGap(doc), opt.Angle)
            : null;
        if (hatch != null)
        {
            // Tags the hatch with the wall's handle, which is read after the wall has been added.
            Kx.Set(hatch, "KT_OWNER", new object[] { wall.Handle });
            c.Ed.AddEntities(new List<Entity> { hatch }, "Hatch tường");
        }
        // The area is divided by 1e6 to turn square millimetres into square metres.
        c.Note("Đã dựng " + cores.Count + " đoạn tường theo trục (hợp thành một REGION "
            + (PolyOps.Area(polys) / 1e6).ToString("0.###", KCI) + " m²); bỏ qua " + singles
            + " trục không đủ hai giao điểm" + (skipped > 0 ? "; " + skipped + " đối tượng không phải trục" : "") + ".");
    }

    // DIMT — các giá trị cách nhau không quá tol chỉ nhận 1 mốc.
    static List<double> DimUnique(IEnumerable<double> vals, double tol)
    {
        var u = new List<double>();
        // Values are sorted and kept only when they are more than tol above the last kept value.
        // With tol = 0.5, the inputs 0, 0.4 and 0.8 give 0 and 0.8, because 0.8 is compared with
        // the kept 0, not with 0.4.
        foreach (double v in vals.OrderBy(x => x)) if (u.Count == 0 || v - u[^1] > tol) u.Add(v);
        return u;
    }
}
