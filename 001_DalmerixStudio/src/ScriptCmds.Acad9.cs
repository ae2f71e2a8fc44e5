/*
 * Interactive drawing commands, each written as an iterator. A handler yields an Ask prompt, reads
 * the reply from c.R when it resumes, and stops with yield break when the reply is None. The
 * commands split walls or curves at clicked points, toggle line-weight display, set text
 * characters along an arc, build wide traces from miter-joined quadrilaterals, sample 3D helixes,
 * and clip blocks and images to a polygon approximated from a closed curve. Answers such as
 * height, width, radius or tolerance are remembered between runs through c.Mem/c.SetMem or UiMem.
 * RegAcad9 registers ten of these handlers. TraceQuads, HelixPoints and ClipPolygon are geometry
 * helpers that the commands call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Lệnh: tách tường / đường, bật tắt nét mảnh, chữ theo cung, dải nét rộng, đường xoắn 3D,
/// cắt block / ảnh theo biên, đổi block thành xref, ghi / chạy thao tác, chèn block vào ô bảng,
/// lát block trong vùng.</summary>
public static partial class ScriptCmds
{
    // ------------------------------------------ TÁCH: tách tường KT / đường tại điểm bấm.
    private static IEnumerable<Ask> SplitElementCmd(ScriptCtx c)
    {
        Func<Entity, bool> isWall = e => KtModel.IsWall(e);
        int done = 0;
        while (true)
        {
            yield return c.Point("TÁCH: bấm vào tường / đường tại chỗ cần tách (Enter = xong)");
            if (c.R.None) break;
            // A keyword reply carries no point, so the loop prompts again instead of treating it
            // as a click.
            if (c.R.Key != null) continue;
            double x = c.R.X, y = c.R.Y;
            // The wall list is rebuilt on every click, so a wall created by an earlier split in
            // this same loop can be found and split again.
            Entity wall = KtDoors.WallAt(c.Doc, c.Doc.Entities.Where(isWall).ToList(), x, y, 300);
            // When no wall is near the click but the click lands on an insert, its KT_HOST handle
            // is resolved. The first entity that refers to that host through KT_HOSTW and still
            // belongs to a document becomes the wall to split.
            if (wall == null && c.EntityAt(x, y) is Insert ins)
            {
                ulong host = Kx.Handle(ins, "KT_HOST");
                if (host != 0 && c.Doc.TryGetCadObject(host, out CadObject hostObj) && hostObj is Entity hostEnt)
                    wall = KtModel.Build(c.Doc).RefsTo(hostEnt, "KT_HOSTW").FirstOrDefault(q => q.Document != null);
            }
            if (wall != null)
            {
                // Split returns null on success and a reason string on failure; on success, added
                // receives the newly created wall.
                string why = KtWallTypes.Split(c.Ed, wall, x, y, out Entity added);
                if (why != null) c.Note("Chưa tách: " + why);
                else
                {
                    done++;
                    c.Note("Đã tách tường thành hai (tường mới " + (added != null ? added.Handle.ToString("X") : "?") + ") — bấm tiếp, Enter = xong.");
                }
            }
            else
            {
                // For anything other than a wall, only entities that Curves.Of can turn into
                // segments can be broken; other types get a message naming the type.
                Entity ent = c.EntityAt(x, y);
                if (ent == null) c.Note("Không có đối tượng tại điểm bấm.");
                else if (Curves.Of(ent, out _) == null)
                    c.Note("Chưa tách được " + PropModel.TypeName(ent) + " (chỉ tường KT, đường, đa tuyến, cung, tròn, elip, spline).");
                else
                {
                    // The click point is passed as both break points; a non-null return is an
                    // error message.
                    string err = DoBreak(c.Ed, ent, new XY(x, y), new XY(x, y));
                    if (err != null) c.Note("Chưa tách: " + err);
                    else
                    {
                        done++;
                        c.Note("Đã tách " + PropModel.TypeName(ent) + " tại điểm — bấm tiếp, Enter = xong.");
                    }
                }
            }
        }
        // The summary is reported only when at least one split succeeded.
        if (done > 0) c.Note("TÁCH: " + done + " lần");
    }

    // ------------------------------------------ Bật / tắt hiển thị bề dày nét.
    private static IEnumerable<Ask> ThinLinesCmd(ScriptCtx c)
    {
        // The renderer flag is the source of truth and is flipped first. The header copy is
        // written after it, and any exception from that write is swallowed so the toggle still
        // takes effect.
        bool show = !SceneRenderer.ShowLineWeights;
        SceneRenderer.ShowLineWeights = show;
        try { c.Doc.Header.DisplayLineWeight = show; } catch { }
        c.C.RaiseAidsChanged();
        c.Note(show ? "Hiện bề dày nét (tắt nét mảnh)" : "Nét mảnh: mọi nét vẽ 1 điểm ảnh");
        // The handler asks nothing, but yield break keeps it an iterator so it fits the same
        // command signature.
        yield break;
    }

    /// <summary>
    /// Each Reg call passes a command name, a display title, a space-separated word list and the
    /// handler.
    /// </summary>
    private static void RegAcad9()
    {
        Reg("ARCTEXT", "CHỮ THEO CUNG", "ARCTEXT CHUCUNG", ArcTextCmd);
        Reg("TRACE", "DẢI NÉT RỘNG", "TRACE", TraceWideCmd);
        Reg("HELIX", "ĐƯỜNG XOẮN", "HELIX XOANOC", HelixCmd);
        Reg("CLIPIT", "CẮT BLOCK / ẢNH THEO ĐƯỜNG CONG", "CLIPIT", ClipItCmd);
        Reg("BLOCKTOXREF", "ĐỔI BLOCK THÀNH XREF", "BLOCKTOXREF", BlockToXrefCmd);
        Reg("ACTRECORD", "GHI THAO TÁC", "ACTRECORD ARR GHITHAOTAC", ActRecordCmd);
        Reg("ACTSTOP", "DỪNG GHI THAO TÁC", "ACTSTOP ARS", ActStopCmd);
        Reg("ACTPLAY", "CHẠY THAO TÁC ĐÃ GHI", "ACTPLAY ACTRUN", ActPlayCmd);
        Reg("TINSERT", "CHÈN BLOCK VÀO Ô BẢNG", "TINSERT", TInsertCmd);
        Reg("SUPERHATCH", "LÁT BLOCK TRONG VÙNG", "SUPERHATCH LATBLOCK", SuperHatchCmd);
    }

    /// <summary>Số theo văn hóa bất biến, tối đa 6 chữ số thập phân.</summary>
    private static string Fi(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    // ------------------------------------------ ARCTEXT: chữ theo cung.
    private static IEnumerable<Ask> ArcTextCmd(ScriptCtx c)
    {
        // The validator returns null to accept and a message to reject; Arc derives from Circle,
        // so arcs and full circles both pass.
        yield return c.Pick("ARCTEXT: chọn cung / đường tròn", e => e is Circle ? null : "chỉ cung hoặc đường tròn");
        if (c.R.None || c.R.Ent == null) yield break;
        var cc = (Circle)c.R.Ent;
        var arc = cc as Arc;
        XYZ n = cc.Normal;
        // Only normals with non-negative Z are placed, since the angles below are used directly in
        // the XY plane.
        if (n.Z < 0)
        {
            c.Note("Cung có pháp tuyến −Z — chưa hỗ trợ");
            yield break;
        }
        double cx = cc.Center.X, cy = cc.Center.Y, R = cc.Radius;
        double a0 = arc != null ? arc.StartAngle : 0, a1 = arc != null ? arc.EndAngle : 2 * Math.PI;
        // End angles are unwrapped so that a1 > a0. Example: start 5.5, end 0.5 becomes end 0.5 +
        // 2π ≈ 6.78, giving mid ≈ 6.14.
        if (a1 <= a0) a1 += 2 * Math.PI;
        // A full circle has no arc midpoint, so the top of the circle (π/2) is used as the centre.
        double mid = arc != null ? (a0 + a1) / 2 : Math.PI / 2;
        yield return c.Text("nội dung chữ", UiMem.Get("arctext_s") ?? "", raw: true);
        if (c.R.None) yield break;
        string s = c.R.Text ?? "";
        if (s.Trim().Length == 0) { c.Note("Chữ trống"); yield break; }
        UiMem.Set("arctext_s", s);
        double h = c.Mem("arctext_h", 2.5 * KtDoors.KtScale(c.Doc));
        yield return c.Number("cao chữ", h);
        if (c.R.None) yield break;
        // Zero or negative answers keep the remembered height.
        if (c.R.Num > 0) { h = c.R.Num; c.SetMem("arctext_h", h); }
        string side = "O";
        string just = "C";
        // The default distance from the arc is half the text height.
        double off = c.Mem("arctext_off", h * 0.5);
        while (true)
        {
            yield return c.Key("phía [O ngoài (lồi) / I trong (lõm)] — căn [C giữa / L đầu / R cuối] — [D khoảng cách tới cung " + F(off) + "] <xong>", "O I C L R D");
            if (c.R.None || string.IsNullOrEmpty(c.R.Key)) break;
            if (c.R.Key == "O" || c.R.Key == "I") side = c.R.Key;
            else if (c.R.Key == "D")
            {
                yield return c.Number("khoảng cách tới cung", off);
                if (!c.R.None && c.R.Num >= 0) { off = c.R.Num; c.SetMem("arctext_off", off); }
            }
            else just = c.R.Key;
        }
        // Bề rộng từng ký tự + tổng độ dài chữ.
        TextStyle sty = c.Ed.NewTextStyle();
        List<double> adv = new List<double>();
        double total = 0;
        foreach (char ch in s)
        {
            // The advance of each character comes from TextInk; a non-positive advance falls back
            // to 0.7 × height.
            DimGen.TextInk(ch.ToString(), sty, h, out double il, out _, out _, out _, out double ax);
            if (ax <= 0) ax = h * 0.7;
            adv.Add(ax);
            total += ax;
        }
        // When side is O the flag named inside is true and the baseline radius is R + off;
        // otherwise it is R − off − h.
        bool inside = side == "O";
        double arcR = inside ? R + off : R - off - h;
        // The baseline radius must exceed 0.2 × height, or the characters would collapse toward
        // the centre.
        if (arcR <= h * 0.2) { c.Note("Cung quá nhỏ cho chữ phía trong"); yield break; }
        // The angular span is the total advance over the radius. Example: total 50 on radius 100
        // spans 0.5 rad; anything over a full turn is rejected.
        double span = total / arcR;
        if (span > 2 * Math.PI) { c.Note("Chữ dài hơn cả vòng (" + F(total) + " > " + F(2 * Math.PI * arcR) + ")"); yield break; }
        // dir −1 lays the characters clockwise, dir +1 counter-clockwise.
        int dir = inside ? -1 : 1;
        double a_first;
        // Centred text starts half a span before mid. Full circles are always centred, since they
        // have no start or end angle.
        if (just == "C" || arc == null) a_first = mid - dir * span / 2;
        else
        {
            // L starts at the left-hand end of the arc. R is placed so that the last character
            // finishes at the right-hand end; which end counts as left depends on the flag named
            // inside.
            double leftA = inside ? a1 : a0, rightA = inside ? a0 : a1;
            a_first = just == "L" ? leftA : rightA - dir * span;
        }
        var list = new List<Entity>();
        double consumed = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // Each character sits at the middle of its own advance. Example: advances 2 and 2 on
            // radius 100 with dir 1 place them at a_first + 0.01 and a_first + 0.03 rad.
            double ang = a_first + dir * (consumed + adv[i] / 2) / arcR;
            consumed += adv[i];
            // A space still consumes its advance, keeping the gap, but produces no entity.
            if (char.IsWhiteSpace(s[i])) continue;
            var p = new XYZ(cx + arcR * Math.Cos(ang), cy + arcR * Math.Sin(ang), 0);
            // The rotation is the tangent at the character's angle; the ±π/2 sign follows the
            // reading direction.
            var t = new TextEntity { Value = s[i].ToString(), Height = h, Rotation = ang + (inside ? -Math.PI / 2 : Math.PI / 2), HorizontalAlignment = TextHorizontalAlignment.Center };
            if (sty != null) t.Style = sty;
            t.InsertPoint = p;
            // With centred horizontal alignment the alignment point positions the text, so both
            // points are set to p.
            t.AlignmentPoint = p;
            list.Add(OnLayer(c, t));
        }
        // Text made only of whitespace yields no entities and adds nothing.
        if (list.Count == 0) yield break;
        c.Ed.AddEntities(list, "ARCTEXT");
        string nm = GroupOps.NextName(c.Doc);
        // The characters are grouped under the next free group name; if grouping returns an error,
        // the note omits the group name.
        string err = GroupOps.Make(c.Ed, nm, list, "ARCTEXT: " + s);
        c.Note("ARCTEXT: " + list.Count + " ký tự theo cung R" + F(R) + (err == null ? " (nhóm " + nm + ")" : ""));
    }

    // ------------------------------------------ TRACE: dải nét rộng — mỗi đoạn một tứ giác (Solid),
    // nối ở các đỉnh trong để đường gấp khúc không bị hở góc.
    /// <summary>Các tứ giác (Solid) cho một đường gấp khúc nét rộng <paramref name="w"/>: mỗi đoạn một tứ
    /// giác, đầu cuối đoạn nối bằng giao đường chéo (miter) để liên tục tại các đỉnh trong.</summary>
    public static List<XY[]> TraceQuads(IList<XY> pts, double w)
    {
        var quads = new List<XY[]>();
        int n = pts.Count;
        if (n < 2) return quads;
        double hw = w / 2;
        var nl = new List<XY>();
        for (int i = 0; i + 1 < n; i++)
        {
            double dx = pts[i + 1].X - pts[i].X, dy = pts[i + 1].Y - pts[i].Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Each segment gets its unit left normal; a zero-length segment gets a zero normal, so
            // its quad collapses onto the point.
            nl.Add(len < 1e-12 ? new XY(0, 0) : new XY(-dy / len, dx / len));
        }
        // Đỉnh [i] của tứ giác đoạn [seg] (sgn=±1 trái/phải): miter = hw*(n1+n2)/(1+n1·n2) cho đỉnh trong,
        // đầu mút và chỗ gập ngược = hw*(pháp tuyến đoạn).
        System.Func<int, int, double, XY> vert = (i, seg, sgn) =>
        {
            // The first and last points are offset by the normal of the segment being built,
            // giving square ends.
            if (i == 0 || i == n - 1) { var nn = nl[seg]; return new XY(pts[i].X + sgn * hw * nn.X, pts[i].Y + sgn * hw * nn.Y); }
            var a = nl[i - 1]; var b = nl[i];
            double mx = a.X + b.X, my = a.Y + b.Y;
            double dot = a.X * b.X + a.Y * b.Y;
            // When the two normals are nearly opposite (a fold back of about 180°), 1 + dot
            // approaches zero and the miter would be huge, so the plain segment normal is used
            // instead.
            if (1 + dot < 1e-6) { var nn = nl[seg]; return new XY(pts[i].X + sgn * hw * nn.X, pts[i].Y + sgn * hw * nn.Y); }
            // The offset is hw·(a + b)/(1 + a·b). Example: a turn with a = (0, 1) and b = (−1, 0)
            // has dot 0, giving an offset of hw·(−1, 1), which lies at distance hw from both
            // edges.
            double f = hw / (1 + dot);
            return new XY(pts[i].X + sgn * f * mx, pts[i].Y + sgn * f * my);
        };
        for (int i = 0; i + 1 < n; i++)
            quads.Add(new[] { vert(i, i, 1), vert(i, i, -1), vert(i + 1, i, 1), vert(i + 1, i, -1) });
        return quads;
    }

    private static IEnumerable<Ask> TraceWideCmd(ScriptCtx c)
    {
        // The default width is half the KtScale value.
        double w = c.Mem("trace_w", 0.05 * KtDoors.KtScale(c.Doc) * 10);
        yield return c.Number("bề rộng dải", w, null, true);
        if (c.R.None) yield break;
        if (c.R.Num > 0) { w = c.R.Num; c.SetMem("trace_w", w); }
        var pts = new List<XY>();
        while (true)
        {
            // After the first point, the previous point is passed along with the prompt.
            yield return c.Point(pts.Count == 0 ? "TRACE: điểm đầu" : "điểm kế (Enter = xong)", pts.Count > 0 ? pts[pts.Count - 1] : default(XY?));
            if (c.R.None) break;
            pts.Add(c.R.P);
        }
        // Fewer than two points give no segment, so nothing is added.
        if (pts.Count < 2) yield break;
        var list = TraceQuads(pts, w).Select<XY[], Entity>(q => OnLayer(c, new Solid
        {
            FirstCorner = new XYZ(q[0].X, q[0].Y, 0),
            SecondCorner = new XYZ(q[1].X, q[1].Y, 0),
            ThirdCorner = new XYZ(q[2].X, q[2].Y, 0),
            FourthCorner = new XYZ(q[3].X, q[3].Y, 0)
        })).ToList();
        c.Ed.AddEntities(list, "TRACE");
        c.Note("TRACE: " + list.Count + " đoạn rộng " + F(w));
    }

    // ------------------------------------------ HELIX: đường xoắn 3D.
    /// <summary>Điểm đường xoắn (<paramref name="turns"/> vòng, bán kính chạy r0 → r1, chiều cao tăng đều
    /// tới <paramref name="height"/>), 36 điểm mỗi vòng, ít nhất 8 đoạn. <paramref name="cw"/> thuận kim đồng hồ.</summary>
    public static List<XYZ> HelixPoints(double cx, double cy, double r0, double r1, double turns, double height, bool cw, double a0 = 0)
    {
        // There are 36 segments per turn, with at least 8. Example: 3 turns give 108 segments (109
        // points); 0.1 turns gives ceil(3.6) = 4, which is raised to 8.
        int n = Math.Max(8, (int)Math.Ceiling(36 * turns));
        var list = new List<XYZ>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double t = (double)i / n;
            // Clockwise negates the angle step; the radius and the height both change linearly
            // with t.
            double ang = a0 + (cw ? -1 : 1) * 2 * Math.PI * turns * t;
            double rr = r0 + (r1 - r0) * t;
            list.Add(new XYZ(cx + rr * Math.Cos(ang), cy + rr * Math.Sin(ang), height * t));
        }
        return list;
    }

    private static IEnumerable<Ask> HelixCmd(ScriptCtx c)
    {
        yield return c.Point("HELIX: tâm đáy");
        if (c.R.None) yield break;
        var ctr = c.R.P;
        yield return c.Number("bán kính đáy", c.Mem("helix_r0", 1000), ctr, true);
        if (c.R.None) yield break;
        double r0 = c.R.Num;
        // A non-positive base radius ends the command without drawing.
        if (r0 <= 0) yield break;
        c.SetMem("helix_r0", r0);
        yield return c.Number("bán kính đỉnh", r0, ctr, true);
        if (c.R.None) yield break;
        // A negative top radius means the same as the base (a cylinder); zero is accepted and
        // narrows the helix to a point.
        double r1 = c.R.Num < 0 ? r0 : c.R.Num;
        double turns = c.Mem("helix_t", 3);
        // The direction is stored in memory as the number 0 or 1.
        bool cw = c.Mem("helix_cw", 0) == 1;
        double hgt = c.Mem("helix_h", 0);
        while (true)
        {
            yield return c.Key("số vòng " + F(turns) + ", cao " + F(hgt) + ", " + (cw ? "thuận" : "ngược") + " kim đồng hồ — [T số vòng / H cao / W chiều xoắn] <xong>", "T H W");
            if (c.R.None || string.IsNullOrEmpty(c.R.Key)) break;
            // Turns are kept in (0, 500]; at 500 turns the helix has 18000 segments.
            if (c.R.Key == "T") { yield return c.Number("số vòng (≤ 500)", turns); if (!c.R.None && c.R.Num > 0 && c.R.Num <= 500) { turns = c.R.Num; c.SetMem("helix_t", turns); } }
            else if (c.R.Key == "H") { yield return c.Number("chiều cao", hgt); if (!c.R.None) { hgt = c.R.Num; c.SetMem("helix_h", hgt); } }
            else { cw = !cw; c.SetMem("helix_cw", cw ? 1 : 0); }
        }
        var pl = new Polyline3D();
        foreach (var p in HelixPoints(ctr.X, ctr.Y, r0, r1, turns, hgt, cw))
            pl.Vertices.Add(new Vertex3D { Location = p });
        c.Ed.AddEntities(new List<Entity> { OnLayer(c, pl) }, "HELIX");
        c.Note("HELIX: " + F(turns) + " vòng, R " + F(r0) + " → " + F(r1) + ", cao " + F(hgt) + " (đa tuyến 3D " + pl.Vertices.Count + " điểm)");
    }

    // ------------------------------------------ CLIPIT: cắt block / ảnh theo biên tùy ý — đa tuyến kín,
    // tròn, elip, spline kín.
    /// <summary>Đa giác xấp xỉ của một đường kín (đa tuyến, tròn, elip, spline): chia cung sao cho độ võng
    /// của dây cung ≤ <paramref name="err"/>. null nếu hở, không đọc được hoặc ít hơn 3 đỉnh.</summary>
    public static List<XY> ClipPolygon(Entity e, double err)
    {
        var segs = Curves.Of(e, out bool closedByNature);
        if (segs == null || segs.Count == 0) return null;
        // An open LwPolyline is still accepted: its end point is appended below and the polygon
        // closes implicitly back to the start.
        if (!closedByNature && e is not LwPolyline) return null;
        var raw = new List<XY>();
        foreach (var s in segs)
        {
            int n = 1;
            if (s.IsArc && s.R > 1e-12)
            {
                // The tolerance is clamped below the radius so the acos argument stays positive.
                double ae = Math.Min(err, s.R * 0.999);
                // The step angle is θ = 2·acos(1 − e/R), since the sagitta of a chord is R(1 − cos
                // θ/2). Example: R 100 and e 1 give θ ≈ 0.283, so a quarter arc needs ceil(5.55) =
                // 6 pieces, kept within [2, 720].
                double stepA = 2 * Math.Acos(1 - ae / s.R);
                n = Math.Max(2, Math.Min(720, (int)Math.Ceiling(Math.Abs(s.Sw) / Math.Max(stepA, 1e-6))));
            }
            // Sampling stops short of t = 1 because the next segment starts at that point.
            for (int i = 0; i < n; i++) raw.Add(s.At((double)i / n));
        }
        // An open polyline's last end point starts no further segment, so it is added here.
        if (!closedByNature) raw.Add(segs[segs.Count - 1].At(1));
        var pts = new List<XY>();
        foreach (var q in raw)
            if (pts.Count == 0 || Math.Abs(q.X - pts[pts.Count - 1].X) + Math.Abs(q.Y - pts[pts.Count - 1].Y) > 1e-9) pts.Add(q);
        // A last point that repeats the first is removed, so the polygon is stored without its
        // closing vertex.
        if (pts.Count > 1 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) + Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-9)
            pts.RemoveAt(pts.Count - 1);
        return pts.Count < 3 ? null : pts;
    }

    private static IEnumerable<Ask> ClipItCmd(ScriptCtx c)
    {
        // Full circles are accepted but arcs are not; whether a polyline or spline is actually
        // closed is checked later by ClipPolygon.
        yield return c.Pick("CLIPIT: chọn biên cắt (đa tuyến kín, tròn, elip, spline kín)", e => e is LwPolyline || (e is Circle && e is not Arc) || e is Ellipse || e is Spline ? null : "biên phải là đa tuyến kín / tròn / elip / spline kín");
        if (c.R.None || c.R.Ent == null) yield break;
        Entity bnd = c.R.Ent;
        var box = KtModel.Box(bnd);
        // The larger side of the bounding box sets the default tolerance; 1000 is used when no box
        // is available.
        double diag = box == null ? 1000 : Math.Max(box[2] - box[0], box[3] - box[1]);
        double err = c.Mem("clipit_err", 0);
        // With no remembered tolerance, it defaults to a 500th of that size. Example: 5000 gives
        // 10.
        if (err <= 0) err = diag / 500;
        yield return c.Number("sai số dây cung lớn nhất khi chia cung", err);
        if (c.R.None) yield break;
        if (c.R.Num > 0) { err = c.R.Num; c.SetMem("clipit_err", err); }
        var poly = ClipPolygon(bnd, err);
        if (poly == null) { c.Note("Biên không kín / không đọc được"); yield break; }
        yield return c.Select("chọn block / ảnh cần cắt rồi Enter");
        // The boundary itself is removed from the selection so it is never clipped.
        var all = (c.R.Sel ?? new List<Entity>()).Where(e => e != bnd).ToList();
        // Tables derive from Insert, so they are filtered out here.
        var inserts = all.OfType<Insert>().Where(i => i is not TableEntity).ToList();
        var images = all.OfType<RasterImage>().ToList();
        if (inserts.Count + images.Count == 0) { c.Note("Không có block / ảnh nào"); yield break; }
        if (inserts.Count > 0)
            XClipStep(c, inserts, i => XClip.SetPolygon(i, poly), "CLIPIT block");
        if (images.Count > 0)
        {
            // Biên đổi sang toạ độ pixel riêng của từng ảnh.
            c.Ed.EditProps(images.Cast<Entity>().ToList(), e =>
            {
                var r = (RasterImage)e;
                // The polygon is converted into each image's own pixel coordinates and closed by
                // repeating its first vertex.
                var vtx = poly.Select(p => ImagePix(r, p.X, p.Y)).ToList();
                vtx.Add(vtx[0]);
                r.ClipBoundaryVertices = vtx;
                r.ClippingState = true;
                // Setting the clip state and the UseClippingBoundary flag, as well as the
                // vertices, turns the clip on.
                r.Flags |= ImageDisplayFlags.UseClippingBoundary;
            }, "CLIPIT ảnh");
        }
        // Regen runs after both edits so the clipped blocks and images redraw together.
        c.Ed.Regen();
        c.Note("CLIPIT: cắt " + inserts.Count + " block, " + images.Count + " ảnh theo biên " + poly.Count + " đỉnh");
    }
}
