/*
 * Provides the interactive MLINE command, which builds multiline entities, and the MLEDIT command,
 * which edits the element lines of existing multilines. Both commands are iterators that yield Ask
 * prompts and read each answer from c.R after the yield, so every read of c.R must follow its
 * prompt. MLEDIT works through c.Ed.EditProps callbacks and measures positions as parameters along
 * each element's line, projecting onto (Dx,Dy) from the origin (Ox,Oy). MLINE shares its offset
 * and miter math with its rubber-band preview through MiterAt.
 */
#pragma warning disable CS8602,CS8603,CS8605,CS8625
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace Dalmerix.Studio {
public static partial class ScriptCmds {

static IEnumerable<Ask> MleditCmd(ScriptCtx c) {
    yield return c.Key("công cụ [CC chéo kín / OC chéo hở / MC chéo gộp / CT chữ T kín / OT chữ T hở / MT chữ T gộp / CJ góc / CS cắt một / CA cắt hết / WA hàn]",
        "CC OC MC CT OT MT CJ CS CA WA", "CC");
    var tool = c.R.Key;
    if (tool == null) yield break;
    // Returns null to accept the pick, or the message to show; it accepts only an MLine with at
    // least two vertices whose normal Z is within 1e-9 of 1.
    Func<Entity,string?> isMl = e => e is MLine m && m.Vertices.Count >= 2 && Math.Abs(m.Normal.Z - 1) < 1e-9 ? null : "chọn MLINE";
    if (tool == "CS" || tool == "CA" || tool == "WA") {
        yield return c.Pick("chọn MLINE (điểm thứ nhất)", isMl);
        if (c.R.Ent is not MLine ml) yield break;
        double x1 = c.R.X, y1 = c.R.Y;
        yield return c.Point("điểm thứ hai", new XY(x1, y1));
        if (c.R.None) yield break;
        double x2 = c.R.X, y2 = c.R.Y;
        // The segment nearest the first pick decides which element lines are edited; both points
        // are projected onto those lines.
        int s = MlNearSeg(ml, x1, y1);
        var els = MlEls(ml, s);
        if (els.Count == 0) yield break;
        // Projects a point onto the element's direction from its origin; with origin (0,0),
        // direction (1,0) and point (5,3), the result is 5.
        Func<MlEl,double,double,double> par = (e, x, y) => (x - e.Ox) * e.Dx + (y - e.Oy) * e.Dy;
        // The cross term is the signed offset of the first pick from each element line, so the
        // nearest element is chosen; this is only used by CS.
        var pick = els.OrderBy(e => Math.Abs((x1 - e.Ox) * -e.Dy + (y1 - e.Oy) * e.Dx)).First();
        c.Ed.EditProps(new[] { (Entity)ml }, en => {
            var targets = tool == "CS" ? new List<MlEl>{pick} : els;
            foreach (var e in targets) {
                double pa = par(e, x1, y1), pb = par(e, x2, y2);
                if (tool == "WA") MlWeld(ml, e, pa, pb); else MlCut(ml, e, pa, pb);
            }
        }, "MLEDIT " + tool);
        c.Note("MLEDIT " + (tool == "CS" ? "cắt một phần tử" : tool == "CA" ? "cắt mọi phần tử" : "hàn mọi phần tử") + " giữa hai điểm.");
        yield break;
    }
    yield return c.Pick("chọn MLINE thứ nhất", isMl);
    if (c.R.Ent is not MLine m1) yield break;
    double px1 = c.R.X, py1 = c.R.Y;
    // The isMl check runs first through ??, and picking m1 again is rejected.
    yield return c.Pick("chọn MLINE thứ hai", e => isMl(e) ?? (e == m1 ? "chọn MLINE khác" : null));
    if (c.R.Ent is not MLine m2) yield break;
    double px2 = c.R.X, py2 = c.R.Y;
    int s1 = MlNearSeg(m1, px1, py1), s2 = MlNearSeg(m2, px2, py2);
    var e1 = MlEls(m1, s1); var e2 = MlEls(m2, s2);
    if (e1.Count == 0 || e2.Count == 0) yield break;
    // A null band for any element means it never crosses m2, so the command stops before it edits
    // anything.
    if (e1.Any(e => MlBand(e, e2) == null)) { c.Note("Hai MLINE song song — không có chỗ giao."); yield break; }
    string? err = null;
    // Both entities are passed so both can be changed, but the guard lets the body run only for
    // m1, and that body edits m1 and m2 together.
    c.Ed.EditProps(new[] { (Entity)m1, m2 }, en => {
        if (en != m1) return;
        // The result is indexed at [0] and [1] below, so it must hold at least two elements.
        var o1 = MlOuter(e1); var o2 = MlOuter(e2);
        if (tool == "CC" || tool == "OC" || tool == "MC") {
            // CC cuts every element of m1 over the band where m2 crosses it; MC cuts only m1's
            // outer pair; OC and MC also cut m2's outer pair over m1's band.
            foreach (var e in tool == "MC" ? o1.ToList() : e1) { var b = MlBand(e, e2)!; MlCut(m1, e, b[0], b[1]); }
            if (tool != "CC") foreach (var f in o2) { var b = MlBand(f, e1)!; MlCut(m2, f, b[0], b[1]); }
        } else if (tool == "CT" || tool == "OT" || tool == "MT") {
            // The outer edge of m2 nearest the first pick is the edge that m1 is trimmed to.
            var mid = o2.OrderBy(f => Math.Abs((px1 - f.Ox) * -f.Dy + (py1 - f.Oy) * f.Dx)).First();
            double kx1 = (px1 - e1[0].Ox) * e1[0].Dx + (py1 - e1[0].Oy) * e1[0].Dy;
            // hoOuter is the middle of m2's crossing on m1's first element, so keepLow is true
            // when the pick lies before that middle.
            double hoOuter = (MlHit(e1[0], o2[0]) + MlHit(e1[0], o2[1])) / 2;
            bool keepLow = kx1 < hoOuter;            // which side of m1 the clicked edge lies on
            foreach (var e in e1) {
                double h = MlHit(e, mid);
                // For MT the inner elements run to the middle of m2 and not to its near edge.
                if (tool == "MT" && e != o1[0] && e != o1[1]) h = (MlHit(e, o2[0]) + MlHit(e, o2[1])) / 2;
                var segs = MlPieces(m1, e);
                var kept = new List<double[]>();
                if (keepLow) {
                    // Pieces that start before h are kept and their ends clamped to h; Math.Max
                    // stops a clamped end from falling before its start.
                    foreach (var r in segs) if (r[0] < h) kept.Add(new[] { r[0], Math.Max(Math.Min(r[1], h), r[0]) });
                    // If every piece ends short of h, the last one is stretched to reach the edge.
                    // For example, pieces [0,3] and [4,6] with h=8 become [0,3] and [4,8].
                    if (segs.Count > 0 && segs.Max(r => r[1]) < h) kept[kept.Count - 1][1] = h;
                } else {
                    foreach (var r in segs) if (r[1] > h) kept.Add(new[] { Math.Min(Math.Max(r[0], h), r[1]), r[1] });
                    if (segs.Count > 0 && segs.Min(r => r[0]) > h) kept[0][0] = h;
                }
                MlSetPieces(m1, e, kept);
            }
            // The end of m1 past the T is cut away, so its cap is dropped.
            MlEndCaps(m1, s1, keepLow);
            // OT and MT open m2's near edge where m1 meets it, and MT also opens m2's inner
            // elements.
            if (tool != "CT") {
                double[] b = MlBand(mid, e1)!;
                MlCut(m2, mid, b[0], b[1]);
                if (tool == "MT") foreach (var f in e2.Where(f => f != o2[0] && f != o2[1])) { var bb = MlBand(f, e1)!; MlCut(m2, f, bb[0], bb[1]); }
            }
        } else if (tool == "CJ") {
            if (!MlCross(e1[0], e2[0], out double cx, out double cy)) { err = "hai MLINE song song"; return; }
            // These vectors point from the corner to each pick and show which arm of each mline is
            // kept.
            double u1x = px1 - cx, u1y = py1 - cy, u2x = px2 - cx, u2y = py2 - cy;
            // Each mline's elements are ordered along the other mline's arm, so the i-th elements
            // of both lists meet at their own corner.
            var l1 = e1.OrderBy(e => (e.Ox - cx) * u2x + (e.Oy - cy) * u2y).ToList();
            var l2 = e2.OrderBy(e => (e.Ox - cx) * u1x + (e.Oy - cy) * u1y).ToList();
            // Elements that have no partner, because the styles have different counts, are left
            // untouched.
            int n = Math.Min(l1.Count, l2.Count);
            for (int i = 0; i < n; i++) { MlTrimTo(m1, l1[i], MlHit(l1[i], l2[i]), px1, py1); MlTrimTo(m2, l2[i], MlHit(l2[i], l1[i]), px2, py2); }
            double kxg = (px1 - e1[0].Ox) * e1[0].Dx + (py1 - e1[0].Oy) * e1[0].Dy;
            double ky2 = (px2 - e2[0].Ox) * e2[0].Dx + (py2 - e2[0].Oy) * e2[0].Dy;
            MlEndCaps(m1, s1, kxg < MlHit(e1[0], e2[0]));
            MlEndCaps(m2, s2, ky2 < MlHit(e2[0], e1[0]));
        }
    }, "MLEDIT " + tool);
    // err can only be set inside the callback, so it is checked after EditProps returns.
    if (err != null) { c.Note("MLEDIT: " + err); yield break; }
    c.Note("MLEDIT " + tool + ": " + (tool == "CC" ? "giao chéo kín" : tool == "OC" ? "giao chéo hở" : tool == "MC" ? "giao chéo gộp" : tool == "CT" ? "giao chữ T kín" : tool == "OT" ? "giao chữ T hở" : tool == "MT" ? "giao chữ T gộp" : "nối góc") + ".");
}

// intersection of the lines of two elements
static bool MlCross(MlEl a, MlEl b, out double x, out double y) {
    // A NaN parameter means the lines do not meet, and x and y then stay 0.
    double h = MlHit(a, b);
    x = y = 0;
    if (double.IsNaN(h)) return false;
    x = a.Ox + a.Dx * h; y = a.Oy + a.Dy * h;
    return true;
}

// keep one edge running to a given parameter, on the side the clicked point is on
static void MlTrimTo(MLine ml, MlEl e, double h, double px, double py) {
    if (double.IsNaN(h)) return;
    double kx = (px - e.Ox) * e.Dx + (py - e.Oy) * e.Dy;
    var segs = MlPieces(ml, e);
    var kept = new List<double[]>();
    // The pick decides which side of h is kept, just like keepLow in the T tools.
    if (kx < h) {
        foreach (var r in segs) if (r[0] < h) kept.Add(new[] { r[0], Math.Min(r[1], h) });
        // Setting the last end to h extends a piece that stopped short of the crossing.
        if (kept.Count > 0) kept[kept.Count - 1][1] = h;
    } else {
        foreach (var r in segs) if (r[1] > h) kept.Add(new[] { Math.Max(r[0], h), r[1] });
        if (kept.Count > 0) kept[0][0] = h;
    }
    MlSetPieces(ml, e, kept);
}

// drop the cap at the end of the mline that the trim cut away
static void MlEndCaps(MLine ml, int s, bool keepLow) {
    if ((ml.Flags & MLineFlags.Closed) != 0) return;        // a closed mline has no caps
    // Segment s runs from vertex s to s+1, so a cut past h only removes the end cap when s is the
    // last segment.
    if (keepLow && s == ml.Vertices.Count - 2) ml.Flags |= MLineFlags.NoEndCaps;
    if (!keepLow && s == 0) ml.Flags |= MLineFlags.NoStartCaps;
}

static void RegMline() {
    Func<ScriptCtx,IEnumerable<Ask>> ml = MLineCmd;
    Reg("MLINE", "MLINE", "MLINE ML", ml);
    RegMledit();
}

/// <summary>
/// The codes are 0 Top, 1 Zero and 2 Bottom; any other value is named Top.
/// </summary>
static string JustName(int j) => j == 2 ? "Bottom" : j == 1 ? "Zero" : "Top";

// MLINE: points plus Justification (Top/Zero/Bottom), Scale, Style.
static IEnumerable<Ask> MLineCmd(ScriptCtx c) {
    var doc = c.Doc;
    // Justification and scale are remembered between runs through c.Mem.
    int just = (int)c.Mem("just", 0);
    double scale = c.Mem("scale", 20);
    // The class-level mlStyle also takes a style chosen here, so the next MLINE starts with it.
    string stName = mlStyle;
    // If the named style is missing, the drawing's first style is used instead.
    Func<MLineStyle?> styleOf = () => doc.MLineStyles != null && doc.MLineStyles.TryGet(stName, out var s) ? s : doc.MLineStyles?.FirstOrDefault();
    Action settings = () => c.Note("Current settings: Justification = " + JustName(just) + ", Scale = " + scale.ToString("0.00", CultureInfo.InvariantCulture) + ", Style = " + (styleOf()?.Name.ToUpperInvariant() ?? "STANDARD"));
    settings();
    var pts = new List<XY>();
    // The loop handles options until an answer that is not an option, which is taken as the start
    // point.
    while (true) {
        yield return c.Point(L("điểm đầu hoặc [J căn lề / S tỉ lệ / ST kiểu]", "Specify start point or [Justification/Scale/STyle]"), null, "J S ST JUSTIFICATION SCALE STYLE");
        if (c.R.None) yield break;
        if (c.R.Is("JUSTIFICATION") || c.R.Is("J")) {
            yield return c.Key(L("căn lề [Top trên / Zero giữa / Bottom dưới]", "Enter justification type [Top/Zero/Bottom]"), "TOP ZERO BOTTOM", JustName(just).ToLowerInvariant());
            // Any key other than ZERO or BOTTOM sets Top.
            if (!c.R.None && c.R.Key != null) { just = c.R.Is("ZERO") ? 1 : c.R.Is("BOTTOM") ? 2 : 0; c.SetMem("just", just); }
            settings();
        } else if (c.R.Is("SCALE") || c.R.Is("S")) {
            var a = c.Number(L("tỉ lệ MLINE", "Enter mline scale"), null, null);
            a.Default = scale.ToString("0.00", CultureInfo.InvariantCulture);
            yield return a;
            if (!c.R.None) { scale = c.R.Num; c.SetMem("scale", scale); }
            settings();
        } else if (c.R.Is("STYLE") || c.R.Is("ST")) {
            yield return c.Text(L("tên kiểu MLINE hoặc [?]", "Enter mline style name or [?]"), stName.ToUpperInvariant(), false);
            if (!c.R.None) {
                string n = c.R.Text.Trim();
                // "?" lists the styles, and an unknown name leaves the style unchanged.
                if (n == "?") c.Report("MLINE styles", string.Join("\n", (doc.MLineStyles ?? Enumerable.Empty<MLineStyle>()).Select(s => s.Name + "  " + s.Description)));
                else if (doc.MLineStyles != null && doc.MLineStyles.TryGet(n, out var _)) { stName = n; mlStyle = n; }
                else c.Note(L("Không có kiểu MLINE " + n, "Cannot find mline style \"" + n + "\"."));
            }
            settings();
        } else break;
    }
    pts.Add(c.R.P);
    var st0 = styleOf();
    if (st0 == null) { c.Note(L("Bản vẽ chưa có kiểu MLINE", "No mline style in this drawing.")); yield break; }
    double[] offs = st0.Elements.Select(el => el.Offset * scale).ToArray();
    // The preview falls back to ±0.5·scale when the style has no elements, while MakeMLine returns
    // null in that case.
    if (offs.Length == 0) offs = new[] { 0.5 * scale, -0.5 * scale };
    // With offsets 0.5 and −0.5 and scale 20 (10 and −10), Top shifts by −10 so the lines lie at 0
    // and −20, and Bottom shifts by +10 so they lie at 20 and 0.
    double shift = just == 0 ? -offs.Max() : just == 2 ? -offs.Min() : 0;
    bool closed = false;
    while (true) {
        string prompt = pts.Count == 1 ? "Specify next point" : pts.Count == 2 ? "Specify next point or [Undo]" : "Specify next point or [Close/Undo]";
        string promptVn = pts.Count == 1 ? "điểm tiếp theo" : pts.Count == 2 ? "điểm tiếp theo hoặc [U bỏ điểm]" : "điểm tiếp theo hoặc [C khép kín / U bỏ điểm]";
        var a = c.Point(L(promptVn, prompt), pts[pts.Count - 1], pts.Count == 1 ? null : pts.Count == 2 ? (Lang.En ? "UNDO" : "U UNDO") : (Lang.En ? "CLOSE UNDO" : "C U CLOSE UNDO"));
        // The rubber callback uses this snapshot, not pts, which still changes.
        var cur = pts.ToList();
        a.Rubber = (x, y) => { var p = cur.ToList(); p.Add(new XY(x, y)); return MLinePreview(p, false, offs, shift); };
        yield return a;
        // Undo never removes the start point.
        if (c.R.Is("U") || c.R.Is("UNDO")) { if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); continue; }
        if (c.R.Is("C") || c.R.Is("CLOSE")) { closed = true; break; }
        if (c.R.None) break;
        var p2 = c.R.P;
        // A repeated point is ignored, so no segment has zero length.
        if (Math.Abs(p2.X - pts[pts.Count - 1].X) < 1e-9 && Math.Abs(p2.Y - pts[pts.Count - 1].Y) < 1e-9) continue;
        pts.Add(p2);
    }
    if (pts.Count < 2) yield break;
    var ml = MakeMLine(pts, closed, st0, scale, just);
    if (ml == null) { c.Note(L("Không dựng được MLINE", "Cannot create the mline.")); yield break; }
    c.Ed.AddEntities(new List<Entity> { OnLayer(c, ml) }, "MLINE");
}

// unit normal of segment a→b, pointing left.
static XY LeftN(XY a, XY b) {
    // A zero-length segment returns (0,1) so that callers never divide by zero.
    double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
    return len < 1e-12 ? new XY(0, 1) : new XY(-dy / len, dx / len);
}

// miter direction + stretch at vertex i.
static void MiterAt(System.Collections.Generic.IList<XY> p, bool closed, int i, out XY m, out double k, out XY dir) {
    int n = p.Count;
    XY nprev = default, nnext = default;
    // An open end has only one neighbour, so its miter uses that single segment's normal.
    bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
    if (hasPrev) nprev = LeftN(p[(i - 1 + n) % n], p[i]);
    if (hasNext) nnext = LeftN(p[i], p[(i + 1) % n]);
    if (!hasPrev) nprev = nnext;
    if (!hasNext) nnext = nprev;
    double sx = nprev.X + nnext.X, sy = nprev.Y + nnext.Y;
    double ln = Math.Sqrt(sx * sx + sy * sy);
    // When a path turns back 180°, the two normals cancel out, and the next normal is used.
    m = ln < 1e-9 ? nnext : new XY(sx / ln, sy / ln);
    double dot = m.X * nnext.X + m.Y * nnext.Y;
    // k is 1/cos of half the turn: for a 90° left turn, normals (0,1) and (−1,0) give
    // m≈(−0.707,0.707), dot≈0.707 and k≈1.414.
    k = Math.Abs(dot) < 1e-6 ? 1 : 1 / dot; // miter join scale
    // The normal rotated clockwise gives the direction of the next segment.
    dir = new XY(nnext.Y, -nnext.X);
}

// Build an MLINE from pts. closed → Close flag. Justification zero('Zero')/bottom('Bottom') shift offsets.
internal static MLine? MakeMLine(IList<XY> pts, bool closed, MLineStyle st, double scale, int just) {
    var offs = st.Elements.Select(e => e.Offset * scale).ToArray();
    if (offs.Length == 0) return null;
    double shift = just switch { 2 => -offs.Min(), 0 => -offs.Max(), _ => 0.0 };
    var ml = new MLine { Style = st, ScaleFactor = scale, Justification = (MLineJustification)just,
        StartPoint = new XYZ(pts[0].X, pts[0].Y, 0), Flags = closed ? MLineFlags.Closed : MLineFlags.Has };
    for (int i = 0; i < pts.Count; i++) {
        MiterAt(pts, closed, i, out XY m, out double k, out XY dir);
        var v = new MLine.Vertex { Position = new XYZ(pts[i].X, pts[i].Y, 0), Direction = new XYZ(dir.X, dir.Y, 0), Miter = new XYZ(m.X, m.Y, 0) };
        // The first parameter is the distance along the miter from the vertex to each element,
        // with justification and miter stretch applied.
        foreach (var f in offs) v.Segments.Add(new MLine.Vertex.Segment { Parameters = { (f + shift) * k, 0.0 } });
        ml.Vertices.Add(v);
    }
    return ml;
}

// live preview: one line strip per style element over the current mline.
static List<Seg> MLinePreview(IList<XY> pts, bool closed, double[] offs, double shift) {
    var segs = new List<Seg>();
    int n = pts.Count;
    if (n < 2) return segs;
    var lines = new List<XY[]>(); // per vertex: shifted point per element
    for (int i = 0; i < n; i++) {
        MiterAt(pts, closed, i, out XY m, out double k, out _);
        // Each element point is the vertex moved along the miter by (f+shift)·k.
        lines.Add(offs.Select(f => new XY(pts[i].X + m.X * (f + shift) * k, pts[i].Y + m.Y * (f + shift) * k)).ToArray());
    }
    // One line is drawn per segment and per element, joining the element points of neighbouring
    // vertices.
    for (int i = 0; i + 1 < n; i++) for (int j = 0; j < offs.Length; j++) segs.Add(Seg.Line(lines[i][j].X, lines[i][j].Y, lines[i + 1][j].X, lines[i + 1][j].Y));
    return segs;
}
}
}
