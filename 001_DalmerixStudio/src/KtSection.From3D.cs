/*
 * Builds a section drawing from the 3D model and rebuilds the drawing's output list around it.
 * Replace3D builds the model without MEP, removes items the view hides, optionally merges linked
 * drawings, and projects everything through the cut plane with KtProject3D.Run. It then refills
 * c.Out in a fixed order: cut areas hatched by material, then seen, far and hidden edges, then the
 * kept annotations and dimensions. The helpers below lay out dimensions: ZUniq and ZAdd build
 * level lists, VSidePlan fixes the column positions, and VSideDraw then draws the chains through
 * VDim. HRowsLay and HRowsMake do the same for horizontal dimension rows.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using static Dalmerix.Studio.KtWalls;
using Clipper2Lib;

// Xuất mặt cắt (3-300).
namespace Dalmerix.Studio;

public static partial class KtSection {
    // Section from the 3D model: project the model (without MEP) through the
    // cut plane, hatch the cut areas by material, draw seen, far and hidden
    // edges, then put the annotations and dimensions back.
    static string Replace3D(Ctx c, string? storeyName, double ox, double oy, double rx, double ry, double vx, double vy, double len, double depth, bool cut, double pzx, double pzy, double zLo, out string? info, double far = 0, int hid = 0) {
        // info stays null on every early return and is only filled in on success.
        info = null;
        // AnnoAt splits c.Out: entries before it are the old drawing, and entries from it on are
        // dimensions. A bad split aborts before anything is cleared.
        if (c.AnnoAt < 0 || c.AnnoAt > c.Out.Count) return "Chưa tách được phần ghi chú của hình.";
        KtLive3D? b3;
        try { b3 = KtLive3D.BuildNoMep(c.Doc); } catch (Exception e) { return "Lỗi dựng mô hình 3D: " + e.Message; }
        int nDwg = 0;
        if (b3 != null) {
            // View filter: drop model items whose owner this view hides.
            try {
                var vis = KtModelVis.Compute(c.Doc, null);
                // Only a visibility value of exactly 1 removes an item, and items with a null
                // owner are always kept; a failure here leaves the model unfiltered.
                if (vis != null) b3.Model.Items.RemoveAll(it => it.Owner != null && vis.TryGetValue(it.Owner, out var s) && s == 1);
            } catch { }
            // Linked drawings: merge them into the model unless turned off.
            try {
                // Links are merged unless the setting is exactly "0". A missing key or any other
                // value merges, skipping KtLive3D.Hidden, the KtDn3D categories and "IFC".
                if (!(KcCad.Load(c.Doc).S.TryGetValue("dcSecLinks", out var s) && s == "0")) {
                    var exclSec = new HashSet<string>(KtLive3D.Hidden);
                    foreach (var e3 in KtDn3D.Cats) exclSec.Add(e3);
                    exclSec.Add("IFC");
                    nDwg = KtDwgLink.AddTo(b3.Model, c.Doc, exclSec, null, null);
                }
            } catch { }
        }
        // Checked after filtering and linking, so a model emptied by the view filter also stops
        // here with c.Out untouched.
        if (b3 == null || b3.Model.Items.Count == 0) return "Chưa có mô hình 3D (tường / sàn / cấu kiện) để chiếu.";
        double lxp = 0, lyp = 0;
        // The storey's Dx/Dy shift the cut origin; a null or unknown storey name leaves no shift.
        if (storeyName != null) { var lv = b3.Levels.FirstOrDefault(q => q.Name == storeyName); if (lv != null) { lxp = lv.Dx; lyp = lv.Dy; } }

        KtProject3D.Result r;
        try {
            // hid picks the hidden-edge category list: 2 gives an empty array, 1 gives HidKc, and
            // any other value gives null.
            r = KtProject3D.Run(b3.Model, ox + lxp, oy + lyp, rx, ry, vx, vy, len, depth, cut, zLo, far, hid == 2 ? Array.Empty<string>() : hid == 1 ? HidKc : null);
        } catch (Exception e) { return "Lỗi chiếu mô hình 3D: " + e.Message; }
        var annoEnts = new List<Entity>();
        // Only texts, mtexts, dimensions and entities on KT-DAT survive from the old drawing; all
        // other old geometry is dropped by the Clear below.
        for (int i = 0; i < c.AnnoAt; i++) { var e = c.Out[i]; if (e is TextEntity || e is MText || e is Dimension || e.Layer?.Name == "KT-DAT") annoEnts.Add(e); }
        // ToList copies the tail now, because a deferred Skip over c.Out would see the list after
        // Clear and yield nothing.
        var dimEnts = c.Out.Skip(c.AnnoAt).ToList();
        c.Out.Clear();

        int nCut = 0, nFin = 0, nF = 0;
        // Shifts each loop by (pzx, pzy) and flattens it to x,y pairs; for example, point (100,
        // 200) with pzx = 1000 gives 1100, 200. Loops under 3 points are dropped. A hatch is made
        // only for mat > 0, and a hatch failure is swallowed so the outlines are still drawn.
        Action<PathsD, int, string> emitArea = (area, mat, lay) => {
            var loops = area.Where(q => q.Count >= 3).Select(q => q.SelectMany(p => new[] { pzx + p.x, pzy + p.y }).ToArray()).ToList();
            if (loops.Count == 0) return;
            if (mat > 0) { try { var h = SectionHatch(c, loops, mat); if (h != null) { h.Layer = c.L("KT-HATCH"); c.Out.Add(h); } } catch { } }
            foreach (var lp in loops) {
                var pts = new List<double[]>();
                for (int k = 0; k + 1 < lp.Length; k += 2) pts.Add(new[] { lp[k], lp[k + 1] });
                AddP(c, pts, lay);
                nCut++;
            }
        };
        // Non-wall parts whose material has its own cut pattern (Cut >= 0) override the category
        // hatch for their area.
        var cutParts = r.Parts.Where(q => q.Cat != "TUONG" && q.Mat is DMat { Cut: >= 0 }).ToList();
        foreach (var kv in r.Cut) {
            if (kv.Key == "TUONG") continue;
            var own = cutParts.Where(q => q.Cat == kv.Key).ToList();
            // With no such parts, the whole category area takes the category material from CutMat.
            if (own.Count == 0) { emitArea(kv.Value, CutMat(c, kv.Key), "KT-TUONG"); continue; }
            var rest = new PathsD(kv.Value);
            // Each pattern group is unioned, emitted, and then subtracted from rest, so the
            // category hatch never overlaps it.
            foreach (var mg in own.GroupBy(q => q.Mat.Cut)) {
                PathsD part = new PathsD();
                foreach (var q in mg) part.AddRange(q.Area);
                part = Clipper.Union(part, FillRule.NonZero);
                emitArea(part, mg.Key, "KT-TUONG");
                nF++;
                rest = Clipper.Difference(rest, part, FillRule.NonZero);
            }
            // Slivers of absolute area 1 or less left by the subtractions are dropped.
            rest = new PathsD(rest.Where(q => Math.Abs(Clipper.Area(q)) > 1));
            if (rest.Count > 0) emitArea(rest, CutMat(c, kv.Key), "KT-TUONG");
        }
        foreach (var g in r.Parts.Where(q => q.Cat == "TUONG").GroupBy(q => q.Owner)) {
            // Wall material comes from the owner entity, or a linked reference's entity, and
            // otherwise defaults to 1.
            int wm = g.Key is Entity oe ? WMatOf(c, oe) : g.Key is DwgLinkRef dr && dr.E != null ? WMatOf(c, dr.E) : 1;
            var fin = g.Where(q => q.Sub == "vữa trát").ToList();
            var subs = g.Where(q => q.Sub != "vữa trát").ToList();
            if (subs.Count > 0) {
                // Sub-parts with their own cut pattern keep it, and the rest fall back to the
                // wall's material; groups cut by a material's own pattern count as pattern hatches.
                foreach (var mg in subs.GroupBy(q => q.Mat is DMat m && m.Cut >= 0 ? m.Cut : wm)) {
                    PathsD part = new PathsD();
                    foreach (var q in mg) part.AddRange(q.Area);
                    // Union per group makes parts sharing one pattern hatch as one area; with wm =
                    // 3, a part of Cut 3 joins the plain wall parts.
                    emitArea(Clipper.Union(part, FillRule.NonZero), mg.Key, "KT-TUONG");
                    if (mg.Any(q => q.Mat is DMat { Cut: >= 0 })) nF++;
                }
            }
            foreach (var p in fin) {
                // Finish layers go on KT-CHITIET with their FinishCut; a non-DMat material gives
                // 0, so only the outline is drawn.
                int fk = p.Mat is DMat dm ? dm.FinishCut : 0;
                emitArea(p.Area, fk, "KT-CHITIET");
                nFin++;
                if (fk > 0) nF++;
            }
        }
        foreach (var sg in r.Seen) AddL(c, pzx + sg[0], pzy + sg[1], pzx + sg[2], pzy + sg[3], "KT-NHIN");
        foreach (var sg in r.Far) AddL(c, pzx + sg[0], pzy + sg[1], pzx + sg[2], pzy + sg[3], "KT-NHIN-XA");
        // Sets the scale on the last entity in c.Out, so this relies on AddL appending the line
        // last.
        foreach (var sg in r.Hidden) { AddL(c, pzx + sg[0], pzy + sg[1], pzx + sg[2], pzy + sg[3], "KT-KHUAT"); c.Out[^1].LineTypeScale = c.S; }
        // The salvaged annotations and dimensions are appended after all new geometry, each in its
        // original order.
        c.Out.AddRange(annoEnts);
        c.Out.AddRange(dimEnts);
        var walls = r.Parts.Where(q => q.Cat == "TUONG").ToList();
        info = "hình từ mô hình 3D: " + r.Tris + " tam giác, " + nCut + " vùng cắt [tường " + walls.Count + " mảnh / "
            + walls.Select(q => q.Owner).Distinct().Count() + " tường / " + walls.Select(q => q.Mat).Distinct().Count() + " vật liệu]"
            + (nFin > 0 ? " (" + nFin + " lớp hoàn thiện)" : "") + (nF > 0 ? ", " + nF + " vùng hatch theo mẫu cắt vật liệu" : "")
            + " (" + r.CutSegs + " đoạn, " + r.Open + " chuỗi hở), " + r.Seen.Count + " nét nhìn thấy" + (r.Far.Count > 0 ? " + " + r.Far.Count + " nét xa" : "") + (r.Hidden.Count > 0 ? " + " + r.Hidden.Count + " nét khuất" : "") + (r.Seams > 0 ? ", bỏ " + r.Seams + " đường nối mặt phẳng" : "")
            + " (" + Math.Round(r.Ms) + " ms, lưới " + r.Px + " mm)" + (nDwg > 0 ? ", mô hình liên kết " + nDwg + " mục" : "");
        return null;
    }

    // Hatch inside closed cut loops: materials up to 6 at 45°, mortar,
    // insulation and timber by their own line patterns.
    static Hatch? SectionHatch(Ctx c, List<double[]> loops, int mat) {
        // Patterns up to 6 use the standard hatch at 45°; the caller only passes mat > 0.
        if (mat <= 6) return MakeHatch(c.Doc, loops, mat, c.S, 45.0 * Math.PI / 180);
        // For 7 and above, a plain hatch is built first and its pattern is replaced below.
        var h = MakeHatch(c.Doc, loops, 5, c.S, 0);
        if (h == null) return null;
        double g = c.S;
        // 7 gives KT-VUA, 8 gives KT-CACHNHIET and any higher value gives KT-GO; this is the
        // pattern name, while the caller sets the layer to KT-HATCH.
        string layName = mat == 7 ? "KT-VUA" : mat == 8 ? "KT-CACHNHIET" : "KT-GO";
        var d = new HatchPattern(layName);
        // Offset is the perpendicular step (-sin, cos)·step plus a shift along the line by half
        // the dash total. For example, angle 0, step 0.6g and dashes [0, -0.9g] give (0.45g,
        // 0.6g).
        HatchPattern.Line G(double ang, double bx, double by, double step, double[]? dash) {
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            return new HatchPattern.Line { Angle = ang, BasePoint = new XY(bx, by),
                Offset = new XY(-sn * step + cs * (dash != null ? dash.Sum(Math.Abs) / 2 : 0), cs * step + sn * (dash != null ? dash.Sum(Math.Abs) / 2 : 0)),
                DashLengths = dash != null ? dash.ToList() : new List<double>() };
        }
        if (mat == 7) { d.Lines.Add(G(0, 0, 0, g * .6, new[] { 0.0, -g * .9 })); d.Lines.Add(G(Math.PI / 4, g * .3, 0, g * .85, new[] { 0.0, -g * 1.3 })); }
        else if (mat == 8) { d.Lines.Add(G(Math.PI / 4, 0, 0, g * 1.5, new[] { g * 1.2, -g * .5 })); d.Lines.Add(G(-Math.PI / 4, 0, 0, g * 1.5, new[] { g * 1.2, -g * .5 })); }
        else { d.Lines.Add(G(0, 0, 0, g * .8, null)); d.Lines.Add(G(Math.PI / 2, 0, 0, g * 3, new[] { g * .8, -g * 2.4 })); }
        h.Pattern = d;
        h.PatternType = HatchPatternType.Custom;
        // Scale 1 because the pattern lengths are already multiplied by c.S.
        SetScaleAngle(h, 1, 0);
        return h;
    }

    /// <summary>Cut material per category: walls 1, structural members the
    /// drawing's concrete, anything else no hatch.</summary>
    static int CutMat(Ctx c, string cat) {
        switch (cat) {
        case "TUONG": return 1;
        // Structural categories take the drawing's concrete setting c.Conc.
        case "THANG": case "SAN": case "DAM": case "COT": case "MAI": case "DOC": case "MONG": return c.Conc;
        default: return 0;
        }
    }

    // --- vertical-chain planning helpers ---
    static List<double> ZUniq(IEnumerable<double> zs) {
        var o = new List<double>();
        // Compares against the last kept value, so 0, 20, 40, 3000 gives 0, 40, 3000.
        foreach (double z in zs.OrderBy(v => v)) if (o.Count == 0 || z - o[^1] > 30) o.Add(z);
        return o;
    }
    static List<double> ZAdd(List<double> lv, IEnumerable<double> zs) {
        var o = new List<double>(lv);
        // With no levels there is no range, so nothing is added.
        if (lv.Count == 0) return o;
        foreach (double z in zs.OrderBy(v => v))
            if (z >= lv[0] && z <= lv[^1] && !o.Any(q => Math.Abs(q - z) < 150)) o.Add(z);
        o.Sort();
        return o;
    }
    static void AddDims(Ctx c, IEnumerable<Dimension> ds) {
        foreach (var d in ds) {
            d.Style = KtDims.Current(c.Doc); d.Layer = c.L("KT-DIM"); d.AttachmentPoint = AttachmentPointType.MiddleCenter;
            d.LineSpacingFactor = 1; d.LineSpacingStyle = LineSpacingStyleType.AtLeast;
            // A dimension is added only when Prepare returns null; otherwise it is skipped.
            if (DimGen.Prepare(d, c.Doc) != null)
                continue;
            c.Out.Add(d);
        }
    }
    // Vertical dimension chain of one side (fy: z → drawing y). Escaped text
    // posts are reported to farOut; a number that found no post and sits on
    // an avoid box is slid off it.
    static void VDim(Ctx c, List<double> zs, double xEdge, double x, double obj, Func<double, double> fy, List<double[]>? farOut = null, List<double[]>? avoid = null) {
        double g = c.S, gap = 2.5 * g, unit = 0.8 * g, txg = 0.9 * g;
        // bx is true only when the dimension standard has a positive "font" value.
        bool bx = KtDims.Std(c.Doc).TryGetValue("font", out double fz) && fz > 0;
        int last = zs.Count - 1;
        // The extension-line origin is clamped to within 6g of the chain on its outer side.
        double ext = obj > 0 ? Math.Min(xEdge, x + 6 * g) : Math.Max(xEdge, x - 6 * g);
        for (int i = 0; i + 1 < zs.Count; i++) {
            double z0 = zs[i], z1 = zs[i + 1];
            // Spans of 1 or less get no dimension.
            if (z1 - z0 <= 1) continue;
            double[]? post = TFit(c, fy(z0), fy(z1), x, obj, -1, z1 - z0, i, last);
            double tw = KtPlanDim.TextW(Math.Round(z1 - z0).ToString("0", IC), gap, bx);
            // A post that sits exactly at the far text position is reported with half the text
            // width, so later chains can avoid it.
            if (post != null && farOut != null && Math.Abs(post[1] - (x - obj * (2 * g + unit + gap / 2))) < 1e-6)
                farOut.Add(new[] { post[0], tw / 2 });
            // no escaped post but the number sits on an occupied span —
            // slide it off
            if (post == null && avoid != null && avoid.Count > 0) {
                double mid = (fy(z0) + fy(z1)) / 2;
                // A position collides when it lies within a box's half-size q[1] plus half the
                // text width plus unit of the box centre q[0].
                bool Col(double y) => avoid.Any(q => Math.Abs(q[0] - y) < q[1] + tw / 2 + unit);
                if (Col(mid)) {
                    // The candidate range keeps the text inside the span with a txg + unit margin
                    // at both ends.
                    double lo = fy(z0) + tw / 2 + txg + unit, hi = fy(z1) - tw / 2 - txg - unit;
                    double? cand = null;
                    foreach (var q in avoid)
                        foreach (double edge in new[] { q[0] - q[1] - tw / 2 - unit, q[0] + q[1] + tw / 2 + unit })
                            if (edge >= lo && edge <= hi && !Col(edge) && (cand == null || Math.Abs(edge - mid) < Math.Abs(cand.Value - mid))) cand = edge;
                    if (cand != null) post = new[] { cand.Value, x - (unit + gap / 2) };
                }
            }
            // post is stored as (y, x) and passed to Dim swapped to (x, y).
            Dim(c, ext, fy(z0), ext, fy(z1), x, fy((z0 + z1) / 2), Math.PI / 2, post != null ? new[] { post[1], post[0] } : null);
        }
    }

    static VPlan VSidePlan(Ctx c, List<double> lv, List<double> zl, List<double> zr, double xel, double xer) {
        double g = c.S;
        var p = new VPlan { Lv = ZUniq(lv), El = xel, Er = xer };
        p.Dl = ZAdd(p.Lv, zl);
        p.Dr = ZAdd(p.Lv, zr);
        double xl = xel - 8 * g; // det at -8g, chain at -15g
        // With g = 100 and xel = 0, a detail chain goes at -800 and the level chain at -1500;
        // without one, the level chain sits at -800.
        if (p.Dl.Count > p.Lv.Count) { p.XlDet = xl; xl -= 7 * g; }
        p.XlLv = xl;
        p.XL = xl - 3 * g; // red-level stem anchor
        double xr = xer + 8 * g;
        if (p.Dr.Count > p.Lv.Count) { p.XrDet = xr; xr += 7 * g; }
        p.XrLv = xr;
        // A total chain is only planned with more than two levels.
        if (p.Lv.Count > 2) { xr += 7 * g; p.XrTot = xr; }
        p.XR = xr + 3 * g;
        return p;
    }

    static void VSideDraw(Ctx c, VPlan p, Func<double, double> fy, double h) {
        // --- emit ---
        if (!double.IsNaN(p.XlDet)) VDim(c, p.Dl!, p.El, p.XlDet, +1, fy);
        VDim(c, p.Lv, p.El, p.XlLv, +1, fy);
        var farDims = new List<double[]>(); var placed = new List<double[]>();
        if (!double.IsNaN(p.XrDet)) VDim(c, p.Dr!, p.Er, p.XrDet, -1, fy, farDims);
        VDim(c, p.Lv, p.Er, p.XrLv, -1, fy, placed, farDims);
        if (!double.IsNaN(p.XrTot)) VDim(c, new List<double> { p.Lv[0], p.Lv[^1] }, p.Er, p.XrTot, -1, fy, null, placed);
        var lr = LevelSides(p.Lv, h);
        for (int i = 0; i < p.Lv.Count; i++) {
            // Level marks are drawn at the left anchor and 7h beyond the right anchor, on the side
            // that LevelSides chose for each level.
            foreach (double s in new[] { p.XL, p.XR + 7 * h }) Level(c, s, fy(p.Lv[i]), Lv(p.Lv[i]), h, lr[i], p.Lv[i]);
            // level line between the stems, skipped at the lowest level
            if (i > 0) LevelLine(c, p.XL, p.XR, fy(p.Lv[i]));
        }
    }

    /// <summary>A horizontal level line across both stems on the level-line
    /// layer: color 8, thin weight, the KT-02-13 linetype, scale 2.</summary>
    static void LevelLine(Ctx c, double x0, double x1, double y) {
        var l = new Line { StartPoint = new XYZ(x0, y, 0), EndPoint = new XYZ(x1, y, 0),
            Layer = c.L(LevelLineLayer), Color = new Color(8), LineWeight = LineWeightType.W9, LineTypeScale = 2 * c.S };
        var lt = KtWalls.EnsureLinetype(c.Doc, "KT-02-13");
        // If no linetype is returned, the line keeps its default linetype.
        if (lt != null) l.LineType = lt;
        c.Out.Add(l);
    }

    // x-chain dedupe: values closer than 20 are one column.
    static List<double> XUniq(IEnumerable<double> xs) {
        var o = new List<double>();
        // For example, 0, 15, 30 gives 0, 30.
        foreach (double x in xs.OrderBy(v => v)) if (o.Count == 0 || x - o[^1] > 20) o.Add(x);
        return o;
    }
    /// <summary>
    /// Lists are equal when they have the same count and each pair of values differs by at most
    /// fuzz.
    /// </summary>
    static bool ListEq(List<double> a, List<double> b, double fuzz) { if (a.Count != b.Count) return false; for (int i = 0; i < a.Count; i++) if (Math.Abs(a[i] - b[i]) > fuzz) return false; return true; }
    /// <summary>Lays out horizontal dimension rows (chain and total, offset 6,
    /// spacing at least the text height + 2).</summary>
    static List<KtPlanDim.LaidRow> HRowsLay(Ctx c, List<List<double>> rows) {
        if (rows.Count == 0) return new List<KtPlanDim.LaidRow>();
        double g = c.S;
        var O = new KtPlanDim.Opts { Scale = g, Offset = 6, Spacing = 7, Chain = true, Total = true };
        var prm = KtPlanDim.PrmOf(c.Doc, O, 0, -1);
        // For example, g = 100 and a text height of 800 give max(7, 10) × 100 = 1000.
        double spacing = g * Math.Max(O.Spacing, prm.H / g + 2);
        // Each value gets a zero offset, and no obstacles are passed.
        return KtPlanDim.Lay(rows.Select(r => new KtPlanDim.Row { Vals = r, Ods = r.Select(_ => (double?)0.0).ToList() }).ToList(), g * O.Offset, spacing, prm, new List<double[]>());
    }

    static void HRowsMake(Ctx c, List<KtPlanDim.LaidRow> laid, double baseline) {
        // Each laid row is turned into dimensions at the given baseline and added through AddDims.
        foreach (var lr in laid) AddDims(c, KtPlanDim.Make(lr, baseline, 0, -1, 0, 1, 0));
    }
}
