/*
 * Turns a parametric stair description into CAD entities and stores a record from which the
 * drawing can be rebuilt. Build gets plan and section element lists from StairGen and places the
 * plan at (bx,by) rotated by ang. It places the section unrotated to the plan's right. It converts
 * the elements through Emit, then adds fitted linear dimensions, section hatches, level marks and
 * a notes block. Put writes an XRecord under the VNM_VIEWS root dictionary with kind, scale, the
 * Lisp-style string from Input, boxes, handles and an anchor, with undo and redo through the
 * editor, and Tag stamps the record id into each entity's XData. All, Get and Read decode those
 * records, ParseInput splits the input string back into values, and AnchorShift measures how far
 * the anchor entity has moved since drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using TorvoLia;
using static TorvoLia.Dwg;

namespace Dalmerix.Studio;

// ===== THANG BẬC — vẽ tham số (mặt bằng + mặt cắt + ghi chú) và ghi bản ghi liên kết trong bản vẽ =====
public static class KtStair
{
    /// <summary>
    /// XData application name; its first string record on an entity holds the view record id,
    /// written by Tag and read by Get.
    /// </summary>
    public const string ViewApp = "VNM_VIEW";
    /// <summary>
    /// Root-dictionary entry name under which each drawn block has one XRecord keyed by its id.
    /// </summary>
    public const string ViewsDict = "VNM_VIEWS";
    // Kieu chu: KT-TEXT, roi DALMERIX, roi Standard
    static TextStyle Style(CadDocument doc)
    {
        // Falls through the three names in order and returns null when none exists, in which case
        // callers leave text on its default style.
        if (doc.TextStyles.TryGetValue("KT-TEXT", out var s)) return s;
        if (doc.TextStyles.TryGetValue("DALMERIX", out var s2)) return s2;
        if (doc.TextStyles.TryGetValue("Standard", out var s3)) return s3;
        return null;
    }
    /// <summary>
    /// Element layer keys to drawing layer names; BRK, RAIL and VIS share one layer, and Emit
    /// treats null or unknown keys as VIS.
    /// </summary>
    static readonly Dictionary<string, string> Lay = new()
    {
        {"VIS","KT-NHIN"},{"HID","KT-KHUAT"},{"BRK","KT-NHIN"},{"WALK","KT-KYHIEU"},{"TXT","KT-GHICHU"},
        {"RAIL","KT-NHIN"},{"WALL","KT-TUONG"},{"HAT","KT-HATCH"},{"MARK","KT-MATCAT"},{"SYM","KT-KYHIEU"},{"CUT","KT-TUONG"},{"TTL","KT-CHITIET"}
    };
    /// <summary>E list -> thuc the DXF: quay ang, doi lop, net dut ti le</summary>
    public static List<Entity> Emit(CadDocument doc, List<E> es, double S, double bx, double by, double ang)
    {
        // W rotates a local point by ang about the origin and then shifts it by (bx,by); with ang
        // = π/2, local (1,0) maps to (bx, by+1).
        double ca = Math.Cos(ang), sa = Math.Sin(ang);
        XYZ W(double x, double y) => new(bx + x * ca - y * sa, by + x * sa + y * ca, 0);
        // Per-call cache so EnsureLayer runs once per layer name rather than once per entity.
        var layers = new Dictionary<string, Layer>();
        var ts = Style(doc);
        var outList = new List<Entity>();
        Layer L(string k)
        {
            string nm = Lay.ContainsKey(k) ? Lay[k] : "KT-NHIN";
            if (!layers.TryGetValue(nm, out var ly)) layers[nm] = ly = KtWalls.EnsureLayer(doc, nm);
            return ly;
        }
        foreach (var e in es)
        {
            string lk = e.Ly != null && Lay.ContainsKey(e.Ly) ? e.Ly : "VIS";
            Entity ent = null;
            switch (e.T)
            {
                case 'L': ent = new Line { StartPoint = W(e.X1, e.Y1), EndPoint = W(e.X2, e.Y2) }; break;
                case 'P':
                    var pl = new LwPolyline { IsClosed = e.Cl };
                    // Vertices are transformed like every other point, and only X and Y are kept
                    // for the lightweight polyline.
                    foreach (var q in e.Pts) { var v = W(q[0], q[1]); pl.Vertices.Add(new LwPolyline.Vertex(new XY(v.X, v.Y))); }
                    ent = pl; break;
                case 'C': ent = new Circle { Center = W(e.X1, e.Y1), Radius = e.R }; break;
                // Filled dot: two vertices d apart joined by bulge-1 half arcs form a circle of
                // radius d/2 around the centre, and a width of d widens that ring to a solid disc
                // of radius d.
                case 'D':
                    var o = W(e.X1, e.Y1); double d = e.R;
                    ent = new LwPolyline
                    {
                        IsClosed = true,
                        Vertices =
                        {
                            new LwPolyline.Vertex(new XY(o.X - d/2, o.Y)) { Bulge = 1, StartWidth = d, EndWidth = d },
                            new LwPolyline.Vertex(new XY(o.X + d/2, o.Y)) { Bulge = 1, StartWidth = d, EndWidth = d }
                        }
                    }; break;
                // Three-point solid; the fourth corner repeats the third so the solid is drawn as
                // a triangle.
                case 'S':
                    var a1 = W(e.Pts[0][0], e.Pts[0][1]); var a2 = W(e.Pts[1][0], e.Pts[1][1]); var a3 = W(e.Pts[2][0], e.Pts[2][1]);
                    ent = new Solid { FirstCorner = a1, SecondCorner = a2, ThirdCorner = a3, FourthCorner = a3 }; break;
                case 'T':
                    var p = W(e.X1, e.Y1);
                    // Rotation adds the placement angle in degrees to the element's own angle,
                    // passes the sum through StairGen.Readable, then converts back to radians;
                    // AnList uses the same formula for its text boxes.
                    var tx = new TextEntity
                    {
                        Value = e.S ?? "", Height = e.H, WidthFactor = 1,
                        Rotation = StairGen.Readable(e.Rot + ang * 180 / Math.PI) * Math.PI / 180,
                        InsertPoint = p, AlignmentPoint = p
                    };
                    if (ts != null) tx.Style = ts;
                    // Alignment codes: 'l' and 'r' choose left and right, 'b' and 't' choose
                    // baseline and top, and any other value gives centre and middle.
                    tx.HorizontalAlignment = e.Ha == 'l' ? TextHorizontalAlignment.Left : e.Ha == 'r' ? TextHorizontalAlignment.Right : TextHorizontalAlignment.Center;
                    tx.VerticalAlignment = e.Va == 'b' ? TextVerticalAlignmentType.Baseline : e.Va == 't' ? TextVerticalAlignmentType.Top : TextVerticalAlignmentType.Middle;
                    ent = tx; break;
            }
            // Element type codes other than L, P, C, D, S and T produce nothing and are skipped.
            if (ent == null) continue;
            ent.Layer = L(lk);
            // Only hidden-line entities get linetype scale S, so their dash pattern grows with the
            // drawing scale.
            if (lk == "HID") ent.LineTypeScale = S;
            outList.Add(ent);
        }
        return outList;
    }

    /// <summary>cote mat cat — tam, chu noi</summary>
    internal static List<Entity> Level(CadDocument doc, double x, double y, string txt, double h, bool below)
    {
        var lay = KtWalls.EnsureLayer(doc, "KT-KYHIEU");
        // s is -1 when below, which mirrors the triangle and moves the text under the line.
        double s = below ? -1 : 1;
        var ts = Style(doc);
        // Leader runs 7h to the left and ends at (x,y).
        var ln = new Line { StartPoint = new XYZ(x - 7 * h, y, 0), EndPoint = new XYZ(x, y, 0), Layer = lay };
        var tri = new LwPolyline { IsClosed = true, Layer = lay };
        foreach (var q in new[] { new[] { x - 5.5 * h, y }, new[] { x - 6.1 * h, y + s * 0.9 * h }, new[] { x - 4.9 * h, y + s * 0.9 * h } })
            tri.Vertices.Add(new LwPolyline.Vertex(new XY(q[0], q[1])));
        // Text starts at the leader's left end, 1.2h above the line, or 2.2h below it so its full
        // height clears the line.
        var p = new XYZ(x - 7 * h, below ? y - 2.2 * h : y + 1.2 * h, 0);
        var tx = new TextEntity { Value = txt ?? "", Height = h, InsertPoint = p, AlignmentPoint = p, Layer = lay };
        if (ts != null) tx.Style = ts;
        return new List<Entity> { ln, tri, tx };
    }

    public static List<Entity> Build(CadDocument doc, StairP p, double S,
        double bx, double by, double ang, ref double? spx, ref double? spy, out string msg)
    {
        // Shared static flag set at the start of each build, true only when the dimension standard
        // has a positive "font" entry.
        DimFit.Shx = KtDims.Std(doc).TryGetValue("font", out double fnt) && fnt > 0;
        var o = StairGen.Build(p, S);
        // pk is used here only to pick the stair kind name for the result message.
        var pk = p.Checked(new List<string>());
        double ca = Math.Cos(ang), sa = Math.Sin(ang);
        var outs = new List<Entity>();
        if (o.PlanOn) outs.AddRange(Emit(doc, o.Es, S, bx, by, ang));
        // mặt cắt: gốc tính từ MẶT BẰNG (bên phải, cách 2500)
        if (o.SecOn && !spx.HasValue)
        {
            // The section origin is computed only when the caller passes none, so a stored
            // position from an earlier draw is reused through the ref parameters.
            if (o.PlanOn)
            {
                // Transforms the four plan box corners to world space and keeps the rightmost X in
                // mx and the lowest Y in my.
                double[] pb = StairGen.PlanBox(o);
                double mx = -1e18, my = 1e18;
                foreach (var cp in new[] { new[] { pb[0], pb[1] }, new[] { pb[2], pb[1] }, new[] { pb[2], pb[3] }, new[] { pb[0], pb[3] } })
                {
                    double wx = bx + cp[0] * ca - cp[1] * sa, wy = by + cp[0] * sa + cp[1] * ca;
                    mx = Math.Max(mx, wx); my = Math.Min(my, wy);
                }
                // Puts the section box's minimum X 2500 right of the plan and aligns its minimum Y
                // with the plan's lowest point; plan right edge 5000 and SecBox[0] = 0 give spx =
                // 7500.
                spx = mx + 2500 - o.SecBox[0];
                spy = my - o.SecBox[1];
            }
            else { spx = bx; spy = by; } // không có bình đồ: đặt tại điểm chèn
        }
        double sx = spx ?? bx, sy = spy ?? by;
        // The section is emitted at angle 0, so it stays horizontal whatever the plan rotation.
        if (o.SecOn) outs.AddRange(Emit(doc, o.Sec, S, sx, sy, 0));
        // Wp maps plan points with the same rotation as Emit, and Ws only translates section
        // points; toW copies a dimension through one of them and keeps a missing text point T as
        // null.
        Func<double[], double[]> Wp = q => new[] { bx + q[0] * ca - q[1] * sa, by + q[0] * sa + q[1] * ca };
        Func<double[], double[]> Ws = q => new[] { sx + q[0], sy + q[1] };
        Func<StairDim, Func<double[], double[]>, StairDim> toW = (dm, Wf) => new StairDim { A = Wf(dm.A), B = Wf(dm.B), L = Wf(dm.L), T = dm.T == null ? null : Wf(dm.T), Txt = dm.Txt };
        var dPlan = o.PlanOn ? o.Dims.Select(d => toW(d, Wp)).ToList() : new List<StairDim>();
        var dSec = o.SecOn ? o.SecDims.Select(d => toW(d, Ws)).ToList() : new List<StairDim>();
        // Collects axis-aligned world boxes of texts and solids, which the dimension fitting
        // receives alongside the dimensions.
        List<double[]> AnList(List<E> es, Func<double[], double[]> Wf, double rot)
        {
            var ar = new List<double[]>();
            foreach (var e in es)
            {
                if (e.T == 'T' && !string.IsNullOrEmpty(e.S))
                {
                    // Text width is estimated as 0.62·H per character, and dx, dy shift the box to
                    // the alignment; 10 characters at H = 250 give width 1550 and dx = -775 when
                    // centred.
                    double wdt = 0.62 * e.H * e.S.Length, dx = e.Ha == 'l' ? 0 : e.Ha == 'r' ? -wdt : -wdt / 2,
                           dy = e.Va == 'b' ? 0 : e.Va == 't' ? -e.H : -e.H / 2;
                    double rr = StairGen.Readable(e.Rot + rot * 180 / Math.PI) * Math.PI / 180, c = Math.Cos(rr), cs = Math.Sin(rr);
                    var o2 = Wf(new[] { e.X1, e.Y1 });
                    var cx = new[] { dx, dx + wdt, dx + wdt, dx }; var cy = new[] { dy, dy, dy + e.H, dy + e.H };
                    // Rotates the four estimated corners and keeps their min and max, so a rotated
                    // label gets an enclosing upright box.
                    var px = cx.Select((v, k) => o2[0] + v * c - cy[k] * cs).ToList();
                    var py = cx.Select((v, k) => o2[1] + v * cs + cy[k] * c).ToList();
                    ar.Add(new[] { px.Min(), py.Min(), px.Max(), py.Max() });
                }
                else if (e.T == 'S' && e.Pts != null)
                {
                    var wp = e.Pts.Select(q => Wf(q)).ToArray();
                    ar.Add(new[] { wp.Min(q => q[0]), wp.Min(q => q[1]), wp.Max(q => q[0]), wp.Max(q => q[1]) });
                }
            }
            return ar;
        }
        // Plan and section dimensions are fitted separately, each with the boxes of its own view;
        // null is passed when a view is off.
        DimFitStair.Fit(dPlan, S, o.PlanOn ? AnList(o.Es, Wp, ang) : null);
        DimFitStair.Fit(dSec, S, o.SecOn ? AnList(o.Sec, Ws, 0) : null);
        var ti = KtDims.Current(doc); var tl = KtWalls.EnsureLayer(doc, "KT-DIM");
        foreach (var dm in dPlan.Concat(dSec))
        {
            var a = new XYZ(dm.A[0], dm.A[1], 0); var b0 = new XYZ(dm.B[0], dm.B[1], 0);
            // Measurement runs from A to B, the dimension line passes through L, and the angle
            // follows the direction from A to B.
            var d = KtDims.Linear(a, b0, dm.L[0], dm.L[1], Math.Atan2(b0.Y - a.Y, b0.X - a.X));
            d.Style = ti; d.Layer = tl; d.Text = dm.Txt ?? "";
            d.AttachmentPoint = AttachmentPointType.MiddleCenter; d.LineSpacingFactor = 1; d.LineSpacingStyle = LineSpacingStyleType.AtLeast;
            // A given text point T overrides the default text placement.
            if (dm.T != null) { d.TextMiddlePoint = new XYZ(dm.T[0], dm.T[1], 0); d.IsTextUserDefinedLocation = true; }
            // A dimension is added only when DimGen.Prepare returns null; any other result leaves
            // it out.
            if (DimGen.Prepare(d, doc) == null) outs.Add(d);
        }
        if (o.SecOn)
        {
            // mặt cắt là bố cục tham số cứng: dùng cỡ chữ chuẩn, không bóp theo mặt bằng
            double fs = S;
            foreach (var hp in o.SecHatch)
            {
                // Pattern code 3 is passed to MakeHatch as 6; other codes pass through unchanged.
                int pn = hp.Item1 == 3 ? 6 : hp.Item1;
                // Each loop's points are moved by the section offset and flattened into an x,y,x,y
                // array.
                var paths = hp.Item2.Select(lp => lp.SelectMany(q => Ws(q)).ToArray()).ToList();
                // An exception or null result for one hatch skips only that hatch, so the
                // remaining hatches and level marks are still drawn.
                try { var h = KtWalls.MakeHatch(doc, paths, pn, fs, Math.PI / 4); if (h != null) { h.Layer = KtWalls.EnsureLayer(doc, "KT-HATCH"); outs.Add(h); } } catch { }
            }
            foreach (var lv in o.SecLv)
            {
                var lp = Ws(new[] { lv.Item1, lv.Item2 });
                // Level marks use text height 2.5·S, and Item4 decides whether the mark sits below
                // the line.
                outs.AddRange(Level(doc, lp[0], lp[1], lv.Item3, 2.5 * S, lv.Item4));
            }
        }
        // An error while building notes is logged, and the stair and dimensions are still
        // returned.
        try { outs.AddRange(Notes(doc, p, o, S, bx, by, ang, sx, sy, dPlan)); }
        catch (Exception ex) { RibbonUi.Log("THANG ghi chu: " + ex.Message); }
        msg = "Đã vẽ cầu thang " + StairP.Kinds[pk.Kind] + ". " + string.Join("; ", o.Info)
            + (o.Warn.Count > 0 ? " — Lưu ý: " + string.Join(" ", o.Warn) : "");
        return outs;
    }

    /// <summary>Số nguyên nếu gần nguyên, không thì một chữ số thập phân</summary>
    static string Mm(double v) { return Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString("0", IC) : v.ToString("0.#", IC); }

    /// <summary>Các dòng ghi chú cầu thang: cao độ và số bậc, mặt bậc, lan can, vật liệu</summary>
    public static List<string> NoteItems(StairP pk, StairOut o, double z0)
    {
        // Riser height is rounded to whole millimetres away from zero, and the last step takes the
        // remainder; H = 3000 with n = 17 gives 176.47 → 176, so the last step is 3000 − 16·176 =
        // 184.
        int n = o.N > 0 ? o.N : pk.N; double H = pk.H, rr = Math.Round(H / n, MidpointRounding.AwayFromZero), last = H - (n - 1) * rr;
        // When the last riser is within 0.05 of the others, one uniform phrase is used; otherwise
        // steps 1 to n−1 and step n are given separately.
        string ctp = Math.Abs(last - rr) < 0.05 ? "GỒM " + n + " BẬC CAO " + Mm(rr) + " MM"
            : "GỒM " + n + " BẬC, TỪ BẬC 1 ĐẾN BẬC " + (n - 1) + " CAO " + Mm(rr) + " MM, BẬC " + n + " CAO " + Mm(last) + " MM";
        // z0 and H are in millimetres and are divided by 1000 before FmtElev.
        var items = new List<string> { "CẦU THANG TỪ CỐT " + Dwg.FmtElev(z0 / 1000) + " ĐẾN CỐT " + Dwg.FmtElev((z0 + H) / 1000) + " " + ctp };
        double breadth = o.Beff > 0 ? o.Beff : pk.B;
        // Kind 6 reports the tread breadth and outer radius, while other kinds report breadth and
        // flight width.
        items.Add(pk.Kind == 6 ? "MẶT BẬC RỘNG " + Mm(breadth) + " MM (Ở GIỮA VẾ), BÁN KÍNH NGOÀI " + Mm(pk.R) + " MM"
            : "MẶT BẬC RỘNG " + Mm(breadth) + " MM, BỀ RỘNG VẾ " + Mm(pk.W) + " MM");
        if (pk.Rail) items.Add("TAY VỊN, LAN CAN CAO " + Mm(pk.RailH) + " MM: XEM CHI TIẾT");
        items.Add((pk.Rail ? "VẬT LIỆU ỐP BẬC, TAY VỊN: " : "VẬT LIỆU ỐP BẬC: ") + "XEM BẢN VẼ NỘI THẤT");
        return items;
    }

    /// <summary>Ghi chú chi tiết: MẶT BẰNG THANG/TL 1:S + khung KtSheetNotes; bỏ qua khi điểm đặt nằm trong một tầng, không đè kích thước mặt bằng</summary>
    static List<Entity> Notes(CadDocument doc, StairP p, StairOut o, double S, double bx, double by, double ang, double sx, double sy, List<StairDim> dPlan)
    {
        var outs = new List<Entity>();
        var pk = p.Checked(new List<string>());
        // If loading storeys fails, sts stays null and onSlab returns false for every point.
        List<Storey> sts = null; try { sts = Storeys.Get(KcCad.Load(doc, null)); } catch { }
        Func<double, double, bool> onSlab = (x, y) => sts != null && sts.Any(t => t.Contains(x, y));
        double ca = Math.Cos(ang), sa = Math.Sin(ang);
        // Plan notes need the plan on, View 0, Dim set, and an insertion point outside every
        // storey outline; section notes are the fallback and need a section box whose centre is
        // also outside.
        bool planMain = o.PlanOn && pk.View == 0 && pk.Dim && !onSlab(bx, by);
        bool secMain = !planMain && o.SecOn && o.SecBox != null && !onSlab(sx + (o.SecBox[0] + o.SecBox[2]) / 2, sy + (o.SecBox[1] + o.SecBox[3]) / 2);
        if (!planMain && !secMain) return outs;
        double rebar = 0;
        if (sts != null)
        {
            var cand = new List<Storey>();
            // Looks for consecutive storeys whose gap (metres × 1000) matches the stair height
            // within 1 mm; only a single match sets the base level, and no match or several
            // matches leave it at 0.
            for (int k = 0; k + 1 < sts.Count; k++) if (Math.Abs((sts[k + 1].Elev - sts[k].Elev) * 1000 - pk.H) < 1) cand.Add(sts[k]);
            if (cand.Count == 1) rebar = cand[0].Elev * 1000;
        }
        var items = KtNoteText.Block(NoteItems(pk, o, rebar), false);
        items.Add("- KIỂM TRA KÍCH THƯỚC THỰC TẾ TRƯỚC KHI THI CÔNG");
        var ts = Style(doc);
        var ttl = KtWalls.EnsureLayer(doc, "KT-CHITIET");
        Func<double, double, string, double, TextEntity> Txt = (x, y, s, h) =>
        {
            var q = new XYZ(x, y, 0);
            var t = new TextEntity { Value = s, Height = h, InsertPoint = q, AlignmentPoint = q, Layer = ttl,
                HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = TextVerticalAlignmentType.Middle };
            // A positive style width is copied as the width factor, because these texts otherwise
            // keep the entity default.
            if (ts != null) { t.Style = ts; if (ts.Width > 0) t.WidthFactor = ts.Width; }
            return t;
        };
        if (planMain)
        {
            double[] pb = StairGen.PlanBox(o);
            // Starts from the rotated plan box extents: left x0, right xn, bottom y0.
            double x0 = 1e18, y0 = 1e18, xn = -1e18;
            foreach (var q in new[] { new[] { pb[0], pb[1] }, new[] { pb[2], pb[1] }, new[] { pb[2], pb[3] }, new[] { pb[0], pb[3] } })
            {
                double wx = bx + q[0] * ca - q[1] * sa, wy = by + q[0] * sa + q[1] * ca;
                x0 = Math.Min(x0, wx); xn = Math.Max(xn, wx); y0 = Math.Min(y0, wy);
            }
            // Grows the extents by each dimension line and text point plus a 2.5·S margin, so the
            // title sits clear of the dimensions.
            foreach (var dm in dPlan)
                foreach (var q in new[] { dm.L, dm.T })
                {
                    if (q == null) continue;
                    y0 = Math.Min(y0, q[1] - 2.5 * S);
                    x0 = Math.Min(x0, q[0] - 2.5 * S); xn = Math.Max(xn, q[0] + 2.5 * S);
                }
            double mx = (x0 + xn) / 2, titleY = y0 - 8 * S;
            outs.Add(Txt(mx, titleY, "MẶT BẰNG THANG", 5 * S));
            outs.Add(Txt(mx, titleY - 5.5 * S, "TL 1:" + Mm(S), 3 * S));
            var k1 = KtSheetNotes.Make(doc, S, items, x0, titleY - 10 * S, 0, null, 85, true);
            outs.AddRange(k1.Ents);
        }
        else
        {
            // mặt cắt: khung ghi chú đặt phía DƯỚI mặt cắt
            var k2 = KtSheetNotes.Make(doc, S, items, sx + o.SecBox[0], sy + o.SecBox[1] - 4 * S, 0, null, 85, true);
            outs.AddRange(k2.Ents);
        }
        return outs;
    }

    // ==================== tham số vẽ + liên kết ====================
    static string R(double v) { string s = v.ToString("R", IC); return s.Contains(".") || s.Contains("E") ? s : s + ".0"; }
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the quote escapes are not doubled
    /// again.
    /// </summary>
    static string Lisp(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    /// <summary>Chuỗi tham số dạng Lisp: (spec (bx by) ang (sx sy))</summary>
    public static string Input(StairP p, double bx, double by, double ang, double sx, double sy)
    {
        // Numbers use the invariant round-trip format, with ".0" added to whole values, for
        // example ("spec" (0.0 0.0) 1.5708 (7500.0 0.0)); ParseInput reads this back.
        return "(" + Lisp(p.Spec()) + " (" + R(bx) + " " + R(by) + ") " + R(ang) + " (" + R(sx) + " " + R(sy) + "))";
    }
    static CadDictionary ViewsRoot(CadDocument doc)
    {
        // Creates the root dictionary on first use, so Put never has to check for it.
        if (doc.RootDictionary.TryGetEntry<CadDictionary>(ViewsDict, out var d)) return d;
        d = new CadDictionary(ViewsDict);
        doc.RootDictionary.Add(d);
        return d;
    }
    public static string NewId(CadDocument doc)
    {
        // The new id is V plus one more than the largest numeric suffix; V3 and V10 give V11,
        // names without a numeric suffix are ignored, and no entries give V1.
        int max = 0;
        if (doc.RootDictionary.TryGetEntry<CadDictionary>(ViewsDict, out var d))
            foreach (var e in d)
                if (e.Name != null && e.Name.Length > 1 && e.Name[0] == 'V' && int.TryParse(e.Name.Substring(1), out int k)) max = Math.Max(max, k);
        return "V" + (max + 1);
    }
    static IEnumerable<string> Chunks(string s)
    {
        // Splits the string into 240-character pieces; an empty string still yields one empty
        // piece so its group code is present.
        for (int i = 0; i < s.Length; i += 240) yield return s.Substring(i, Math.Min(240, s.Length - i));
        if (s.Length == 0) yield return "";
    }
    /// <summary>Điểm điều khiển của một thực thể (để neo bám đúng thực thể khi nó bị di chuyển)</summary>
    static double[] P10(Entity e)
    {
        // Returns one characteristic point per supported type; other types, and polylines without
        // vertices, return null and cannot serve as anchors.
        if (e is Line ln) return new[] { ln.StartPoint.X, ln.StartPoint.Y };
        if (e is TextEntity tx) return new[] { tx.InsertPoint.X, tx.InsertPoint.Y };
        if (e is MText mt) return new[] { mt.InsertPoint.X, mt.InsertPoint.Y };
        if (e is Insert ins) return new[] { ins.InsertPoint.X, ins.InsertPoint.Y };
        if (e is Circle ci) return new[] { ci.Center.X, ci.Center.Y };
        if (e is LwPolyline pl && pl.Vertices.Count > 0) return new[] { pl.Vertices[0].Location.X, pl.Vertices[0].Location.Y };
        return null;
    }
    /// <summary>Gắn mã khối vẽ (XData ViewApp) cho mọi thực thể chưa có</summary>
    public static void Tag(IEnumerable<Entity> es, string id)
    {
        // An entity that already has ViewApp data keeps its existing id.
        foreach (var e in es)
            if (!e.ExtendedData.Any(kv => kv.Key.Name == ViewApp))
                e.ExtendedData.Add(ViewApp, new ExtendedData(new List<ExtendedDataRecord> { new ExtendedDataString(id) }));
    }
    /// <summary>Ghi bản ghi tham số (có undo/redo) + handle mọi thực thể khối vẽ + neo liên kết vào entity gần điểm dán nhất</summary>
    public static void Put(CadEditor ed, string id, string kind, string input, double scale,
        List<Entity> ents, double px, double py, List<double[]> boxes = null, IEnumerable<Entity> srcs = null)
    {
        var doc = ed.Doc;
        var root = ViewsRoot(doc);
        var xr = new XRecord(id);
        // Group codes: 1 kind, 40 scale, 300 input chunks, 10 and 11 box corner pairs, 302 block
        // handles, 304 source handles, 303 anchor handle, 12 anchor point; Read decodes the same
        // codes.
        xr.CreateEntry(1, kind);
        xr.CreateEntry(40, scale);
        foreach (var c in Chunks(input)) xr.CreateEntry(300, c);
        if (boxes == null || boxes.Count == 0)
        {
            // không có bbox: ghi cặp điểm mốc 1e15 thay cho khung trống
            xr.CreateEntry(10, new XYZ(1e15, 1e15, 0));
            xr.CreateEntry(11, new XYZ(1e15, 1e15, 0));
        }
        else foreach (var b in boxes) { xr.CreateEntry(10, new XYZ(b[0], b[1], 0)); xr.CreateEntry(11, new XYZ(b[2], b[3], 0)); }
        // Handles of 0 are left out; the rest are written as hex followed by a space and then
        // split into chunks.
        foreach (var c in Chunks(string.Join("", ents.Where(e => e.Handle != 0).Select(e => e.Handle.ToString("X") + " "))))
            xr.CreateEntry(302, c);
        // handle các entity NGUỒN
        if (srcs != null)
        {
            // Duplicate source handles are written once.
            var src = string.Join("", srcs.Where(e => e.Handle != 0).Select(e => e.Handle).Distinct().Select(h => h.ToString("X") + " "));
            if (src.Length > 0) foreach (var c in Chunks(src)) xr.CreateEntry(304, c);
        }
        Entity best = null; double bd = double.MaxValue; double[] bp = null;
        // neo vào thực thể gần điểm dán nhất, bỏ qua nhãn DALMERIX_LEVEL
        foreach (var e in ents)
        {
            // Entities marked DALMERIX_LEVEL are never chosen as the anchor.
            if (Kx.Has(e, "DALMERIX_LEVEL")) continue;
            var mp = P10(e);
            if (mp == null) continue;
            // The anchor is the entity whose control point is nearest (px,py); on a tie the
            // earlier entity wins because the comparison is strict.
            double dd = Math.Sqrt((mp[0] - px) * (mp[0] - px) + (mp[1] - py) * (mp[1] - py));
            if (dd < bd) { bd = dd; best = e; bp = mp; }
        }
        if (best != null && best.Handle != 0)
        {
            xr.CreateEntry(303, best.Handle.ToString("X"));
            xr.CreateEntry(12, new XYZ(bp[0], bp[1], 0));
        }
        // The previous record is captured before the change so undo can put it back.
        root.TryGetEntry<XRecord>(id, out var old);
        ed.RunFn("Liên kết " + kind + " " + id,
            () =>
            {
                // Redo replaces any record with the same id, so running it again does not add a
                // duplicate.
                if (root.TryGetEntry<XRecord>(id, out _)) root.Remove(id);
                root.Add(xr);
            },
            () =>
            {
                // Undo removes the new record and restores the old one if there was one.
                root.Remove(id);
                if (old != null) root.Add(old);
            }, null);
    }
    /// <summary>
    /// In-memory form of one stored record; Scale stays 100 when the record has no code 40, and
    /// Anchor 0 means no anchor handle was read.
    /// </summary>
    public sealed class ViewRec
    {
        public string Id, Kind, Input;
        public ulong Anchor;
        public double Ax, Ay;// tọa độ neo LÚC VẼ
        public bool HasAnchor;
        public double Scale = 100;
        public List<ulong> Handles = new List<ulong>();
        public List<ulong> Srcs = new List<ulong>();
        public List<double[]> Boxes = new List<double[]>();

        public ViewRec()
        {
        }
    }
    public static List<ViewRec> All(CadDocument doc)
    {
        var outList = new List<ViewRec>();
        if (!doc.RootDictionary.TryGetEntry<CadDictionary>(ViewsDict, out var d)) return outList;
        // Entries that are not XRecords, or have no name, are skipped.
        foreach (var e in d)
            if (e is XRecord xr && e.Name != null) outList.Add(Read(e.Name, xr));
        return outList;
    }
    public static ViewRec Get(CadDocument doc, Entity e)
    {
        string id = null;
        // Uses only the first ViewApp entry and the first string record inside it.
        foreach (var kv in e.ExtendedData)
        {
            if (kv.Key.Name != ViewApp) continue;
            foreach (var rec in kv.Value.Records)
                if (rec is ExtendedDataString s) { id = s.Value; break; }
            break;
        }
        if (id == null) return null;
        if (!doc.RootDictionary.TryGetEntry<CadDictionary>(ViewsDict, out var d) || !d.TryGetEntry<XRecord>(id, out var xr)) return null;
        return Read(id, xr);
    }
    static ViewRec Read(string vid, XRecord xr)
    {
        var v = new ViewRec { Id = vid };
        var sp = new System.Text.StringBuilder();
        var sh = new System.Text.StringBuilder();
        var sb = new System.Text.StringBuilder();
        // lo holds a pending code-10 point until the next code 11 completes the box; a box whose
        // low X is 1e14 or more is dropped, which removes the 1e15 pair Put writes when there are
        // no boxes.
        XYZ? lo = null;
        foreach (var en in xr.Entries)
        {
            if (en.Code == 1) v.Kind = Convert.ToString(en.Value, IC);
            else if (en.Code == 40) v.Scale = Convert.ToDouble(en.Value, IC);
            else if (en.Code == 300) sp.Append(Convert.ToString(en.Value, IC));
            else if (en.Code == 302) sh.Append(Convert.ToString(en.Value, IC));
            else if (en.Code == 304) sb.Append(Convert.ToString(en.Value, IC));
            else if (en.Code == 303)
            {
                // A handle that fails to parse as hex leaves Anchor at 0.
                if (ulong.TryParse(Convert.ToString(en.Value, IC), System.Globalization.NumberStyles.HexNumber, IC, out ulong h)) v.Anchor = h;
            }
            else if (en.Code == 12 && en.Value is XYZ q) { v.Ax = q.X; v.Ay = q.Y; v.HasAnchor = true; }
            else if (en.Code == 10 && en.Value is XYZ xy) lo = xy;
            else if (en.Code == 11 && en.Value is XYZ hi) { if (lo.HasValue) { if (lo.Value.X < 1e14) v.Boxes.Add(new[] { lo.Value.X, lo.Value.Y, hi.X, hi.Y }); lo = null; } }
        }
        v.Input = sp.ToString();
        // Handle chunks are joined first, because a hex token may be split across two
        // 240-character chunks.
        foreach (var t in sh.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (ulong.TryParse(t, System.Globalization.NumberStyles.HexNumber, IC, out ulong h)) v.Handles.Add(h);
        foreach (var t in sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (ulong.TryParse(t, System.Globalization.NumberStyles.HexNumber, IC, out ulong h)) v.Srcs.Add(h);
        return v;
    }
    /// <summary>Độ lệch mặt bằng của thực thể neo so với lúc vẽ; dưới 0.01 coi như không lệch</summary>
    public static CSMath.XY AnchorShift(CadDocument doc, ViewRec v)
    {
        // Returns zero when there is no anchor, the entity is gone from the document, or it has no
        // control point.
        if (!v.HasAnchor || v.Anchor == 0) return new CSMath.XY(0, 0);
        var e = doc.Entities.FirstOrDefault(x => x.Handle == v.Anchor);
        if (e == null) return new CSMath.XY(0, 0);
        var p = P10(e);
        if (p == null) return new CSMath.XY(0, 0);
        double dx = p[0] - v.Ax, dy = p[1] - v.Ay;
        // Movements of 0.01 or less are reported as zero.
        return Math.Sqrt(dx * dx + dy * dy) > 0.01 ? new CSMath.XY(dx, dy) : new CSMath.XY(0, 0);
    }
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Tách chuỗi tham số và các tọa độ từ chuỗi do Input() tạo ra</summary>
    public static bool ParseInput(string s, out string spec, out double bx, out double by, out double ang, out double sx, out double sy)
    {
        // FirstString reads the quoted spec, and a null result fails the parse.
        spec = TorvoLia.StairShopCmds.FirstString(s);
        bx = by = ang = sx = sy = 0;
        if (spec == null) return false;
        // Finds the closing quote of the spec, skipping any character after a backslash so that
        // escaped quotes do not end it.
        int q1 = s.IndexOf('"'); bool esc = false; int q2 = -1;
        for (int i = q1 + 1; i < s.Length; i++)
        {
            if (esc) { esc = false; continue; }
            if (s[i] == '\\') { esc = true; continue; }
            if (s[i] == '"') { q2 = i; break; }
        }
        if (q2 < 0) return false;
        // After the spec, parentheses become spaces and every token that parses as an invariant
        // float is kept in order.
        var nums = s.Substring(q2 + 1).Replace("(", " ").Replace(")", " ")
            .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => double.TryParse(t, System.Globalization.NumberStyles.Float, IC, out double k) ? (double?)k : null)
            .Where(v => v.HasValue).Select(v => v.Value).ToList();
        if (nums.Count < 3) return false;
        bx = nums[0]; by = nums[1]; ang = nums[2];
        // With fewer than five numbers the section origin defaults to the base point; at least
        // three are required.
        sx = nums.Count >= 5 ? nums[3] : bx; sy = nums.Count >= 5 ? nums[4] : by;
        return true;
    }
}
