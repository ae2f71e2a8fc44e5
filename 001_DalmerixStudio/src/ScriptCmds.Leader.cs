/*
 * Implements interactive drafting commands as iterator coroutines. Each command yields Ask prompts
 * built from ScriptCtx, then reads the answer from c.R after the yield: None for Enter, Key for a
 * keyword, P or X/Y for a point, Num, Text or Ent. XLineCmd and RayCmd add one construction line
 * or ray per picked point until Enter. LeaderCmd and MLeaderCmd forward the prompts of the shared
 * sub-iterators LeaderPoints and TextLines with foreach, then size their geometry from the current
 * dimension or multileader style. Many prompts set Rubber, a callback that maps the cursor
 * position to preview segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio {
/// <summary>Các lệnh ScriptCtx. Chạy qua Run.cs.</summary>
public static partial class ScriptCmds {

    // ====================================================================
    // XLINE / RAY / Đường dẫn ghi chú
    // ====================================================================
    static IEnumerable<Ask> XLineCmd(ScriptCtx c) {
        // Draws infinite construction lines in one of five modes chosen by the first answer. A
        // point starts the default through-point mode; the keywords pick horizontal, vertical,
        // angled, bisector or offset. Every XLine created is collected in made, which is used only
        // for the count reported at the end.
        yield return c.Point(L("điểm [H ngang / V đứng / A góc / B phân giác / O song song]", "Specify a point or [Hor/Ver/Ang/Bisect/Offset]"),
            null, "H V A B O HOR VER ANG BISECT OFFSET");
        // Enter with no keyword ends the command before anything is drawn.
        if (c.R.None && c.R.Key == null) yield break;
        var made = new List<Entity>();
        // Only the first letter is kept, so HOR and H or BISECT and B reach the same branch; a
        // null key means a point was given.
        string key = c.R.Key?.Substring(0, 1);
        if (key == null) {
            // Chế độ mặc định: dựng đường dựng đi qua từng điểm (điểm tiếp theo xoay quanh điểm vừa chọn)
            var p0 = c.R.P;
            // Each pass asks for another through point relative to the fixed first point p0, so
            // all lines share p0.
            while (true) {
                var a0 = c.Point(L("điểm đi qua (Enter = xong)", "Specify through point"), p0);
                // LongSeg takes a base point and a direction, not an end point, so the preview is
                // a long segment through p0 toward the cursor.
                a0.Rubber = (x, y) => LongSeg(p0, x - p0.X, y - p0.Y);
                yield return a0;
                if (c.R.None) break;
                // The direction is the raw, unnormalized offset from p0. MakeXLine can return
                // null, as the ?? fallback in the bisect branch shows, and then nothing is added.
                var xl = MakeXLine(p0, c.R.X - p0.X, c.R.Y - p0.Y);
                if (xl != null) { c.Ed.AddEntities(new List<Entity> { OnLayer<XLine>(c, xl) }, "Đường dựng"); made.Add(xl); }
            }
        } else if (key == "H" || key == "V" || key == "A") {
            double lang = c.C.Ucs.Ang;                              // trục Hor/Ver/Ang bám UCS hiện hành
            // H keeps the UCS angle, while V and A start at the UCS angle plus 90 degrees; for A
            // that value is replaced below. For example, a UCS angle of 0 with V gives a = π/2 and
            // direction (0, 1).
            double a = lang + (key == "H" ? 0 : Math.PI / 2);
            if (key == "A") {
                yield return c.Number(L("góc đường dựng (độ)", "Enter angle of xline"), 0);
                if (c.R.None) yield break;
                // The typed degrees are converted to radians and added to the UCS angle, so 30 in
                // a UCS rotated 90 degrees gives a world angle of 120 degrees.
                a = c.R.Num * Math.PI / 180 + lang;
            }
            // The unit direction stays fixed for the whole loop; each picked point only moves the
            // line.
            double dx = Math.Cos(a), dy = Math.Sin(a);
            while (true) {
                var a1 = c.Point(L("điểm đi qua (Enter = xong)", "Specify through point"), null);
                a1.Rubber = (x, y) => LongSeg(new XY(x, y), dx, dy);
                yield return a1; if (c.R.None) break;
                var xl = MakeXLine(c.R.P, dx, dy);
                c.Ed.AddEntities(new List<Entity> { OnLayer<XLine>(c, xl) }, "Đường dựng"); made.Add(xl);
            }
        } else if (key == "B") {                                       // Bisect: đỉnh → điểm đầu → điểm cuối
            yield return c.Point(L("đỉnh góc", "Specify angle vertex point"), null);
            if (c.R.None) yield break;
            var v = c.R.P;
            yield return c.Point(L("điểm đầu góc", "Specify angle start point"), v);
            if (c.R.None) yield break;
            var p1 = c.R.P;
            // (sx, sy) is the vector from the vertex to the start point, and sl is its length,
            // used to normalize it.
            var (sx, sy) = (p1.X - v.X, p1.Y - v.Y);
            double sl = Math.Sqrt(sx * sx + sy * sy);
            // A start point on the vertex gives no direction, so the command ends.
            if (sl < 1e-9) { c.Note("Điểm trùng đỉnh."); yield break; }
            // Several end points can be given for the same vertex and start point, and each one
            // produces its own bisector.
            while (true) {
                var a1 = c.Point(L("điểm cuối góc (Enter = xong)", "Specify angle end point"), v);
                a1.Rubber = (x, y) => { double ax = x - v.X, ay = y - v.Y, al = Math.Sqrt(ax * ax + ay * ay);
                                        // The bisector direction is the sum of the two unit
                                        // vectors. A start along (1, 0) and an end along (0, 1)
                                        // give (1, 1), which is 45 degrees.
                                        return al < 1e-9 ? new List<Seg>() : LongSeg(v, sx / sl + ax / al, sy / sl + ay / al); };
                yield return a1; if (c.R.None) break;
                double ax = c.R.X - v.X, ay = c.R.Y - v.Y, al = Math.Sqrt(ax * ax + ay * ay);
                // An end point on the vertex has no direction and is skipped without ending the
                // loop.
                if (al < 1e-9) continue;
                // Opposite unit vectors sum to zero. In that case the fallback uses the
                // perpendicular (-sy, sx) of the start vector.
                var xl = MakeXLine(v, sx / sl + ax / al, sy / sl + ay / al)
                      ?? MakeXLine(v, -sy, sx);                        // góc phẳng (180°) → phương thẳng hàng
                c.Ed.AddEntities(new List<Entity> { OnLayer<XLine>(c, xl) }, "Đường dựng"); made.Add(xl);
            }
        } else {                                                       // O — Offset: khoảng cách (T = đi qua điểm)
            // The distance is remembered under the key "off". Before any value is stored, English
            // mode gets -1, which means Through is the default, and Vietnamese mode gets 1000.
            double dist = c.Mem("off", Lang.En ? -1 : 1000);
            if (Lang.En) {
                var askO = c.Number("Specify offset distance or [Through]", null, null, false, false, "T THROUGH");
                // A stored distance that is not negative becomes the numeric default; otherwise
                // Through is offered as the default.
                if (dist >= 0) { askO.DefNum = dist; askO.Default = F(dist); } else askO.Default = "Through";
                yield return askO;
            } else yield return c.Number("khoảng cách (T = đi qua điểm)", dist, null, false, false, "T THROUGH");
            // Any keyword answer (T or THROUGH) selects through mode, where the side point also
            // sets the distance.
            bool through = c.R.Key != null;
            // Enter ends the command. A negative typed distance is taken as its absolute value and
            // stored for the next run.
            if (!through) { if (c.R.None) yield break; dist = Math.Abs(c.R.Num); c.SetMem("off", dist); }
            while (true) {
                // The filter returns null to accept an entity and a message to reject any type
                // other than LINE, XLINE or RAY.
                yield return c.Pick(L("chọn đường thẳng / đường dựng (Enter = xong)", "Select a line object"), e =>
                    e is Line || e is XLine || e is Ray ? null : "chọn LINE / XLINE / RAY");
                if (c.R.Ent == null) break;
                XY b; double vx, vy;
                // Each accepted type is reduced to a base point b and a direction (vx, vy); for a
                // Line the direction is end minus start.
                if (c.R.Ent is Line ln) { b = new XY(ln.StartPoint.X, ln.StartPoint.Y); vx = ln.EndPoint.X - ln.StartPoint.X; vy = ln.EndPoint.Y - ln.StartPoint.Y; }
                else if (c.R.Ent is XLine xl2) { b = new XY(xl2.FirstPoint.X, xl2.FirstPoint.Y); vx = xl2.Direction.X; vy = xl2.Direction.Y; }
                else { var rr = (Ray)c.R.Ent; b = new XY(rr.StartPoint.X, rr.StartPoint.Y); vx = rr.Direction.X; vy = rr.Direction.Y; }
                double m = Math.Sqrt(vx * vx + vy * vy);
                // A zero-length line has no direction, so the pick is ignored and asked for again.
                if (m < 1e-12) continue;
                double ux = vx / m, uy = vy / m;
                var a1 = c.Point(through ? L("điểm đi qua", "Specify through point") : L("phía song song", "Specify side to offset"), null);
                double d0 = dist; bool th0 = through; XY b0 = b;
                a1.Rubber = (x, y) => {
                    double nx = -uy, ny = ux;
                    // (-uy, ux) is the left normal of the unit direction, so t is the signed
                    // distance of the cursor from the line and is positive on the left.
                    double t = (x - b0.X) * nx + (y - b0.Y) * ny;
                    // In through mode the offset is t itself; otherwise it is the fixed distance
                    // with the sign of the cursor's side, and a cursor exactly on the line counts
                    // as left. With distance 5, a line along +X through the origin and the cursor
                    // at (3, -2): t = -2, the offset is -5, and the preview passes through (0,
                    // -5).
                    double off = th0 ? t : Math.Sign(t == 0 ? 1 : t) * d0;
                    return LongSeg(new XY(b0.X - uy * off, b0.Y + ux * off), ux, uy);
                };
                yield return a1; if (c.R.None) break;
                // The same side calculation as the preview, applied to the picked point.
                double t2 = (c.R.X - b.X) * (-uy) + (c.R.Y - b.Y) * ux;
                double off2 = through ? t2 : Math.Sign(t2 == 0 ? 1 : t2) * dist;
                var x2 = MakeXLine(new XY(b.X - uy * off2, b.Y + ux * off2), ux, uy);
                c.Ed.AddEntities(new List<Entity> { OnLayer<XLine>(c, x2) }, "Đường dựng"); made.Add(x2);
            }
        }
        // The count is reported only in Vietnamese mode.
        if (!Lang.En) c.Note("Đã vẽ " + made.Count + " đường dựng (XLINE).");
    }

    /// <summary>
    /// Fixes a start point, then adds one ray from it toward each further point until Enter.
    /// </summary>
    static IEnumerable<Ask> RayCmd(ScriptCtx c) {
        yield return c.Point("điểm đầu tia", null);
        if (c.R.None) yield break;
        var p0 = c.R.P; int n = 0;
        while (true) {
            var a1 = c.Point("điểm đi qua (Enter = xong)", p0);
            // infiniteBack: false makes the preview extend only forward from p0, matching a ray.
            a1.Rubber = (x, y) => LongSeg(p0, x - p0.X, y - p0.Y, infiniteBack: false);
            yield return a1; if (c.R.None) break;
            // The direction is normalized before it is stored in the Ray; a point equal to the
            // start is skipped.
            double dx = c.R.X - p0.X, dy = c.R.Y - p0.Y;
            double m = Math.Sqrt(dx * dx + dy * dy);
            if (m < 1e-12) continue;
            c.Ed.AddEntities(new List<Entity> { OnLayer<Ray>(c, new Ray {
                StartPoint = new XYZ(p0.X, p0.Y, 0), Direction = new XYZ(dx / m, dy / m, 0) }) }, "Tia");
            n++;
        }
        c.Note("Đã vẽ " + n + " tia (RAY).");
    }

    /// <summary>
    /// Collects leader vertices into the caller-owned pts and returns only after Enter with at
    /// least two points. An Enter at the very first prompt leaves pts empty, so callers must check
    /// the count.
    /// </summary>
    static IEnumerable<Ask> LeaderPoints(ScriptCtx c, List<XY> pts, string first) {
        yield return c.Point(first, null);
        if (c.R.None) yield break;
        pts.Add(c.R.P);
        while (true) {
            // cur is a snapshot, so the preview closure sees the points as they were when this
            // prompt was built.
            var cur = new List<XY>(pts);
            // The last point is the base of the prompt, so the rubber band runs from it; the Enter
            // hint is shown only once two points exist.
            var a1 = c.Point("điểm tiếp theo" + (cur.Count >= 2 ? " (Enter = ghi chữ)" : "") + " [U bỏ điểm]", cur[cur.Count - 1], "U");
            a1.Rubber = (x, y) => PolySegs(new List<XY>(cur) { new XY(x, y) }, false);
            yield return a1;
            if (c.R.Key != null) {                              // U
                // U removes the last point but never the first, so the prompt base above always
                // exists.
                if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); // luôn còn ≥ 1 điểm
            } else if (c.R.None) {
                // Enter with a single point does not end input; the prompt is asked again.
                if (pts.Count >= 2) yield break; else continue;
            } else pts.Add(c.R.P);
        }
    }

    /// <summary>Hỏi từng dòng chữ tới khi Enter trống.</summary>
    static IEnumerable<Ask> TextLines(ScriptCtx c, List<string> lines, string first) {
        // Appends lines to the caller's list. The first prompt text is used only while the list is
        // empty. Enter or an empty answer ends input, so a blank line cannot be entered.
        while (true) {
            yield return c.Text(lines.Count == 0 ? first : L("dòng tiếp theo (Enter = xong)", "Enter text"));
            if (c.R.None || string.IsNullOrEmpty(c.R.Text)) yield break;
            lines.Add(c.R.Text);
        }
    }

    /// <summary>Tỉ lệ kiểu kích thước (không dương → 1).</summary>
    static double StyleScale(DimensionStyle st) => (st != null && st.ScaleFactor > 0) ? st.ScaleFactor : 1;

    /// <summary>Đường dẫn ghi chú KIỂU LEADER theo kiểu kích thước hiện hành.</summary>
    static IEnumerable<Ask> LeaderCmd(ScriptCtx c) {
        // Builds a classic Leader through the picked points, with an optional MText, sized from
        // the current dimension style.
        var pts = new List<XY>();
        foreach (var a in LeaderPoints(c, pts, "điểm đầu đường dẫn (mũi tên)")) yield return a;
        // Fewer than two points means input ended early, so nothing is drawn.
        if (pts.Count < 2) yield break;
        var lines = new List<string>();
        foreach (var a in TextLines(c, lines, "dòng chữ thứ nhất (Enter = không ghi chữ)")) yield return a;

        var st = KtDims.Current(c.Doc);
        // Each size is the style value times the style scale. Without a style, the defaults are
        // arrow 2.5, gap 0.625 and text 2.5 at scale 1.
        double S = StyleScale(st), arrow = (st?.ArrowSize ?? 2.5) * S, gap = (st?.DimensionLineGap ?? 0.625) * S;
        double txt = (st?.TextHeight ?? 2.5) * S;
        var tip = pts[pts.Count - 1]; var prev = pts[pts.Count - 2];
        // The text sits at the last picked point and faces the way the final segment runs
        // horizontally; a vertical final segment counts as rightward.
        double sgn = tip.X - prev.X >= 0 ? 1 : -1;
        var verts = new List<XY>(pts);
        if (lines.Count > 0 && Math.Abs(tip.Y - prev.Y) > 1e-9) {        // cuối dẫn nghiêng → vạch ngang ngắn ra trước khi ghi chữ
            // With arrow 2.5, a last point of (10, 5) and the path running right, the extra vertex
            // is (12.5, 5).
            tip = new XY(tip.X + sgn * arrow, tip.Y);
            verts.Add(tip);
        }
        var ld = OnLayer<Leader>(c, new Leader { ArrowHeadEnabled = true, PathType = LeaderPathType.StraightLineSegments,
            HorizontalDirection = XYZ.AxisX });
        if (st != null) ld.Style = st;                           // gắn kiểu dim hiện hành
        foreach (var v in verts) ld.Vertices.Add(new XYZ(v.X, v.Y, 0));
        var ents = new List<Entity> { ld };
        MText mt = null;
        if (lines.Count > 0) {
            bool under = st == null || st.TextVerticalAlignment != 0;   // căn dọc dim khác giữa → chữ đặt trên đường dẫn
            // The insert point is shifted by gap away from the tip and raised by gap when under is
            // true, which includes the no-style case. The attachment side follows sgn so the text
            // runs away from the leader, and lines are joined with the MText paragraph code \P.
            mt = OnLayer<MText>(c, new MText {
                Value = string.Join("\\P", lines), Height = txt,
                LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1,
                InsertPoint = new XYZ(tip.X + sgn * gap, tip.Y + (under ? gap : 0), 0),
                AttachmentPoint = sgn > 0 ? (under ? AttachmentPointType.BottomLeft : AttachmentPointType.MiddleLeft)
                                          : (under ? AttachmentPointType.BottomRight : AttachmentPointType.MiddleRight) });
            var mst = st?.Style ?? c.Ed.NewTextStyle();     // đúng kiểu CHỮ của dim
            // A text style is applied only when one was found.
            if (mst != null) mt.Style = mst;
            ld.CreationType = LeaderCreationType.CreatedWithTextAnnotation;
            // The leader's text box is estimated: height is lines plus 0.6667 per line gap, so 2
            // lines at 2.5 give 2.5 × 2.6667 ≈ 6.67, and width is the longest line's character
            // count × 0.7 × height.
            ld.TextHeight = txt * (lines.Count + (lines.Count - 1) * 0.6667);
            ld.TextWidth = lines.Max(s => s.Length) * txt * 0.7;
            ents.Add(mt);
        } else ld.CreationType = LeaderCreationType.CreatedWithoutAnnotation;       // dẫn không chữ
        // Begin and End bracket the add and the association as one edit, and finally makes sure
        // End runs even if a step throws.
        c.Ed.Begin("Đường dẫn ghi chú");
        try {
            c.Ed.AddEntities(ents, "Đường dẫn ghi chú");
            if (mt != null) {                                     // gắn ghi chú với dẫn theo hai chiều
                // GetSetMethod(true) returns the non-public setter of AssociatedAnnotation, so the
                // MText is assigned through reflection.
                typeof(Leader).GetProperty("AssociatedAnnotation").GetSetMethod(true).Invoke(ld, new object[] { mt });
                // The reactor on the MText points back to the leader, completing the link from
                // both sides.
                mt.AddReactor(ld);
            }
        } finally { c.Ed.End(); }
        c.Note("Đã vẽ đường dẫn " + verts.Count + " đỉnh" + (mt != null ? " + ghi chú " + lines.Count + " dòng (cao " + txt.ToString("0.##", D2C) + ")." : "."));
    }

    /// <summary>Đường dẫn MULTILEADER: điểm mũi tên → điểm landing → dòng chữ (Enter dừng).
    /// Kiểu chọn bằng MLSTYLE hoặc Standard; tỉ lệ theo kiểu, chú thích hoặc tỉ lệ bản vẽ.</summary>
    static IEnumerable<Ask> MLeaderCmd(ScriptCtx c) {
        // Builds a MULTILEADER from an arrow point, a landing point and text lines, scaled by the
        // chosen style, the annotation scale or the drawing scale.
        var doc = c.Doc;
        while (true) {                                          // các tuỳ chọn chưa có — quay vòng về hỏi vị trí mũi tên
            if (Lang.En)
                yield return c.Point("Specify leader arrowhead location or [pre enter Text/leader Landing first/Content first/Options]", null,
                    "TEXT LANDING CONTENT OPTIONS", "Options");
            else yield return c.Point("vị trí mũi tên", null);
            // A point or Enter leaves the loop; any keyword only shows a note and asks again.
            if (c.R.Key == null) break;
            c.Note("This MLEADER option is not available in Lorlefen yet — pick the arrowhead location.");
        }
        // Enter at the arrow prompt ends the command.
        if (c.R.None) yield break;
        var tip = c.R.P;
        var ask2 = c.Point(L("vị trí đặt chữ (gốc nối đường dẫn)", "Specify leader landing location"), tip);
        ask2.Rubber = (x, y) => new List<Seg> { Seg.Line(tip.X, tip.Y, x, y) };   // đoạn landing xoay theo con trỏ
        yield return ask2;
        if (c.R.None) yield break;
        var land = c.R.P;
        var lines = new List<string>();
        foreach (var a in TextLines(c, lines, L("nội dung ghi chú", "Enter text"))) yield return a;
        // Without text no MULTILEADER is created.
        if (lines.Count == 0) { c.Note("Không có nội dung — không tạo MLEADER."); yield break; }
        var std = KtDims.Std(doc);
        double scale = KtDims.Scale(doc);
        MultiLeaderStyle useStyle = null;                       // kiểu MLEADER đã chọn bằng lệnh MLSTYLE
        var pick = CurrentMLeaderStyle;
        // The name Standard skips the lookup, so useStyle stays null and MakeMLeader falls back to
        // its default sizes.
        if (pick != "Standard" && doc.MLeaderStyles != null) doc.MLeaderStyles.TryGet(pick, out useStyle);
        // ms is set only for an annotative picked style, and it then marks the annotative path
        // through the rest of the command.
        var ms = (useStyle != null && useStyle.IsAnnotative) ? AnnoScale.ScaleOf(doc, DimGen.CannoScale(doc)) : null;
        // The scale comes from the annotation scale when annotative, otherwise from the picked
        // style's ScaleFactor, otherwise from the drawing scale.
        double S = ms != null ? Annot.K(ms) : (useStyle != null ? useStyle.ScaleFactor : scale);  // chú thích: theo tỉ lệ chú thích hiện hành
        if (!MakeMLeader(doc, tip, land, string.Join("\\P", lines), S,
            useStyle != null ? useStyle.TextHeight : std["txt"], out var ml, out string mlErr, useStyle))
            { c.Note("Không tạo được MLEADER: " + mlErr); yield break; }
        c.Ed.AddEntities(new List<Entity> { OnLayer<MultiLeader>(c, ml) }, "Ghi chú MLEADER");
        // After the entity is added, an annotative one gets the current annotation scale attached;
        // the output string o0 is not used.
        if (ms != null) { string o0; c.Ed.AnnoEdit(new Entity[] { ml }, e => AnnoScale.Annotate(e, ms), "Ghi chú MLEADER", out o0); }
        if (!Lang.En) c.Note("Đã tạo MLEADER \"" + lines[0] + (lines.Count > 1 ? "…" : "") + "\" (kiểu " + ml.Style.Name
            + (ms != null ? ", chú thích " + ms.Name : ", tỉ lệ " + S.ToString("0.##", D2C)) + ").");
    }

    /// <summary>Dựng MULTILEADER nội dung MTEXT: đường dẫn từ mũi tên tới landing, dogleg và chữ.
    /// false nếu bản vẽ không có kiểu MLEADER nào.</summary>
    internal static bool MakeMLeader(CadDocument doc, XY tip, XY land, string text, double S, double txt,
        out MultiLeader ml, out string err, MultiLeaderStyle useStyle = null) {
        // The style is useStyle, else Standard, else the first style found. The sizes come from
        // useStyle only, so a fallback style still gets the defaults 2.5, 4 and 1, and every size
        // is multiplied by S.
        ml = null; err = null;
        var styles = doc.MLeaderStyles;
        var st = useStyle;
        if (st == null && styles != null) {
            styles.TryGet("Standard", out st);
            if (st == null) st = styles.FirstOrDefault();
        }
        if (st == null) { err = "bản vẽ chưa có kiểu MLEADER (Standard)"; return false; }
        double dir = land.X >= tip.X ? 1 : -1;                  // landing bên phải → chữ sang phải, ngược lại sang trái
        double arrow = (useStyle != null ? useStyle.ArrowheadSize : 2.5) * S, dogleg = (useStyle != null ? useStyle.LandingDistance : 4) * S, gap = (useStyle != null ? useStyle.LandingGap : 1) * S;   // không có kiểu chọn → kích thước mặc định
        double th = txt * S;
        // The text style is Standard or the first text style, and it may be null.
        TextStyle arial = doc.TextStyles.TryGetValue("Standard", out var ar) ? ar
            : doc.TextStyles.FirstOrDefault();
        // The entity ScaleFactor stays 1 because every size is already multiplied by S.
        ml = new MultiLeader {
            ContentType = LeaderContentType.MText, PathType = MultiLeaderPathType.StraightLineSegments,
            EnableDogleg = true, EnableLanding = true, LandingDistance = dogleg, ArrowheadSize = arrow,
            ScaleFactor = 1,
            TextAttachmentPoint = dir > 0 ? TextAttachmentPointType.Left : TextAttachmentPointType.Right,
            TextLeftAttachment = TextAttachmentType.MiddleOfTopLine, TextRightAttachment = TextAttachmentType.MiddleOfTopLine,
            TextAttachmentDirection = TextAttachmentDirectionType.Horizontal,
            PropertyOverrideFlags = (MultiLeaderPropertyOverrideFlags)345760,
            LineColor = Color.ByBlock, TextColor = Color.ByBlock,
            LeaderLineWeight = LineWeightType.ByBlock };
        if (st != null) ml.Style = st;
        if (arial != null) ml.TextStyle = arial;
        var cd = ml.ContextData;
        // With land (10, 0), dir 1, dogleg 4 and gap 1, the dogleg ends at ex = 14 and the text
        // starts at ex2 = 15.
        double ex = land.X + dir * dogleg, ex2 = ex + dir * gap;        // đỉnh gập dogleg, chữ bắt đầu
        // The text location is raised above the landing by a fixed fraction of the scaled text
        // height.
        double cy = land.Y + th * 0.508525;
        cd.ScaleFactor = 1;
        cd.ArrowheadSize = arrow; cd.LandingGap = gap; cd.TextHeight = th;
        cd.TextLabel = text; cd.HasTextContents = true; cd.TextStyle = arial;
        cd.TextLocation = new XYZ(ex2, cy, 0);
        cd.TextAttachmentPoint = dir > 0 ? TextAttachmentPointType.Left : TextAttachmentPointType.Right;
        cd.ContentBasePoint = new XYZ(ex, land.Y, 0);            // độ cao landing; X chữ riêng = ex2
        cd.Direction = XYZ.AxisX; cd.TextNormal = XYZ.AxisZ;
        cd.BasePoint = new XYZ(tip.X, tip.Y, 0); cd.BaseDirection = XYZ.AxisX; cd.BaseVertical = XYZ.AxisY;
        cd.TextColor = Color.ByBlock;
        cd.LineSpacingFactor = 1; cd.TextLeftAttachment = TextAttachmentType.MiddleOfTopLine; cd.TextRightAttachment = TextAttachmentType.MiddleOfTopLine;
        // A single root connects at the landing point and points along dir, with its dogleg length
        // equal to dogleg.
        var root = new MultiLeaderObjectContextData.LeaderRoot {
            ConnectionPoint = new XYZ(land.X, land.Y, 0), Direction = new XYZ(dir, 0, 0),
            LandingDistance = dogleg, ContentValid = true,
            TextAttachmentDirection = TextAttachmentDirectionType.Horizontal, LeaderIndex = 0 };
        // The leader line holds only the arrowhead point; its landing end is the root's
        // ConnectionPoint.
        var line = new MultiLeaderObjectContextData.LeaderLine { Index = 0, PathType = MultiLeaderPathType.StraightLineSegments,
            LineColor = Color.ByBlock, LineWeight = LineWeightType.ByBlock };
        line.Points.Add(new XYZ(tip.X, tip.Y, 0));
        root.Lines.Add(line);
        cd.LeaderRoots.Add(root);
        return true;
    }

    // ====================================================================
    // MIENGGIO / TINHGIO
    // ====================================================================
    static void RegDuct() {
        // Registers AirTermCmd and DuctSizeCmd under the names shown.
        Reg("MIENGGIO", "MIỆNG GIÓ", "MIENGGIO AIRTERMINAL DIFFUSER", AirTermCmd);
        Reg("TINHGIO", "TÍNH ỐNG GIÓ", "TINHGIO DUCTSIZE DUCTCALC", DuctSizeCmd);
    }

}
}
