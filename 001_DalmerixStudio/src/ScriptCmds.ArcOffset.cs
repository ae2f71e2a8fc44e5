/*
 * Drawing commands for arcs, rectangles and offsets, written as iterator coroutines: each `yield
 * return` hands an Ask prompt out, and after resuming the code reads the answer from `c.R` (None,
 * a keyword via Is, a point P/X/Y, a number Num or a picked Ent). ArcCmd branches on the first
 * answers into continue-from-last-end, center-first, start-center, start-end and three-point
 * forms, and hands the center forms to ArcFromCenter. RubArc turns any candidate arc into preview
 * segments for the Rubber callbacks. RectPts and MakeRect compute and build a rectangle polyline,
 * OffsetCmd drives repeated offsets with its own undo stack, and RegAcad3 registers the offset,
 * trim, extend, fillet and chamfer commands.
 */
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // vẽ tiếp từ đầu mút đường/cung gần nhất
    static bool LastEnd(ScriptCtx c, out CSMath.XY p, out double dir)
    {
        // Outputs are set first so that the false return still leaves them assigned; only the Line
        // or Arc with the highest Handle is considered.
        p = new CSMath.XY(0, 0); dir = 0;
        var ent = c.Ed.Space.Entities
            .Where(x => x is Line || x is Arc).OrderBy(x => x.Handle).LastOrDefault();
        // For an arc the end point sits at EndAngle on the circle, and the continuing direction is
        // the radius angle plus 90°, the tangent of a counterclockwise arc; e.g. EndAngle 0 gives
        // direction π/2.
        if (ent is Arc ar) { double e = ar.EndAngle;
            p = new CSMath.XY(ar.Center.X + ar.Radius * Math.Cos(e), ar.Center.Y + ar.Radius * Math.Sin(e));
            dir = e + Math.PI / 2; return true; }
        // For a line the continuing direction is the angle of start→end, so a line from (0,0) to
        // (1,1) gives π/4.
        if (ent is Line ln) { p = new CSMath.XY(ln.EndPoint.X, ln.EndPoint.Y);
            dir = Math.Atan2(ln.EndPoint.Y - ln.StartPoint.Y, ln.EndPoint.X - ln.StartPoint.X); return true; }
        return false;
    }
    
    // Cả nhóm cung: AutoCAD hiện đại (ArcCmd) + cổ điển (Arc3 / CenterEnd / CenterStartLength)
    static IEnumerable<Ask> ArcCmd(ScriptCtx c)
    {
        // dòng 1: hướng mặc định — vẽ tiếp từ đầu mút
        yield return c.Point(L("điểm đầu cung hoặc [Center tâm]", "Specify start point of arc or [Center]:"),
                             null, "CENTER");
        // An empty answer to the first prompt selects the continue mode, which reuses the end
        // point and tangent of the last line or arc.
        if (c.R.None)
        {
            if (!LastEnd(c, out var st0, out var d0))
            {
                c.Note(L("Chưa có đường / cung để vẽ tiếp", "No line or arc to continue."));
                yield break;
            }

            // The start point is passed as the prompt's second argument, and the preview rebuilds
            // the arc on every cursor move from the fixed start, fixed direction and the cursor as
            // end point.
            var a = c.Point(L("điểm cuối cung", "Specify end point of arc (hold Ctrl to switch direction):"), st0);
            a.Rubber = (x, y) => RubArc(ArcSED(st0, d0, new CSMath.XY(x, y)));
            yield return a;

            if (c.R.None)
                yield break;

            // The final arc is built with the same ArcSED call as the preview, so the result
            // matches what was shown.
            AddArcE(c, ArcSED(st0, d0, c.R.P), 0);
            yield break;
        }
        else if (c.R.Is("CENTER"))
        {
            yield return c.Point(L("tâm cung", "Specify center point of arc:"));
            if (c.R.None)
                yield break;

            // The center is copied before the next prompt because `c.R` is overwritten by every
            // answer.
            var ctr0 = c.R.P;
            yield return c.Point(L("điểm đầu cung", "Specify start point of arc:"), ctr0);
            if (c.R.None)
                yield break;

            // Center từ menu tương đương lối Center-Start-…
            foreach (var x in ArcFromCenter(c, ctr0, c.R.P))
                yield return x;
        }
        else
        {
            // Any answer that is neither None nor CENTER is treated as the start point.
            var st = c.R.P; // điểm đầu
            // dòng 2: tiếp theo /Center=CE/End=CEN (AutoCAD hiện đại)
            yield return c.Point(L("điểm thứ hai trên cung hoặc [Center tâm / End điểm cuối]", "Specify second point of arc or [Center/End]:"),
                                 st, "CENTER END");
            if (c.R.None)
                yield break;

            if (c.R.Is("CENTER"))
            {
                yield return c.Point(L("tâm cung", "Specify center point of arc:"), st);
                if (c.R.None)
                    yield break;

                foreach (var x in ArcFromCenter(c, c.R.P, st))
                    yield return x;

                yield break;
            }

            // End: tuỳ chọn [Angle/Direction/Radius]
            if (c.R.Is("END"))
            {
                yield return c.Point(L("điểm cuối cung", "Specify end point of arc:"), st);
                if (c.R.None)
                    yield break;

                // The end point is kept because the following prompts overwrite `c.R`.
                var en = c.R.P;
                var a = c.Point(L("tâm cung hoặc [Angle góc / Direction hướng / Radius bán kính]", "Specify center point of arc (hold Ctrl to switch direction) or [Angle/Direction/Radius]:"), st, "ANGLE DIRECTION RADIUS");
                // The preview takes the cursor as center, the radius from center to start, and
                // sweeps from the start's angle to the end's angle.
                a.Rubber = (x, y) => RubArc(MakeArc(new CSMath.XY(x, y), Dist(new CSMath.XY(x, y), st), Ang(new CSMath.XY(x, y), st), Ang(new CSMath.XY(x, y), en)));
                yield return a;

                if (c.R.None)
                    yield break;

                // tuỳ chọn
                if (c.R.Is("ANGLE"))
                {
                    yield return c.Number(L("góc chắn", "Specify included angle (hold Ctrl to switch direction):"), null, st, false, true);
                    if (c.R.None)
                        yield break;

                    // The included angle is entered in degrees and converted to radians, so 90
                    // becomes π/2 before it goes to ArcSEA.
                    var inc = c.R.Num * Math.PI / 180.0;
                    AddArcE(c, ArcSEA(st, en, inc), 0);
                    yield break;
                }

                if (c.R.Is("DIRECTION"))
                {
                    var a2 = c.Number(L("hướng tiếp tuyến tại điểm đầu", "Specify tangent direction for the start point of arc (hold Ctrl to switch direction):"), null, st, false, true);
                    a2.Rubber = (x, y) => RubArc(ArcSED(st, Ang(st, new CSMath.XY(x, y)), en));
                    yield return a2;

                    if (c.R.None)
                        yield break;

                    // The typed tangent direction is also in degrees; the preview instead measures
                    // it as the angle from start to the cursor.
                    AddArcE(c, ArcSED(st, c.R.Num * Math.PI / 180.0, en), 0);
                    yield break;
                }

                if (c.R.Is("RADIUS"))
                {
                    yield return c.Number(L("bán kính cung", "Specify radius of arc (hold Ctrl to switch direction):"), null, en, true, false);
                    if (c.R.None)
                        yield break;

                    // ArcSER returns null when no arc of that radius joins the two points, and
                    // that case ends the command with a note.
                    var ar = ArcSER(st, en, c.R.Num);
                    if (ar == null)
                    {
                        c.Note(L("Bán kính nhỏ hơn nửa dây cung", "Invalid arc."));
                        yield break;
                    }

                    AddArcE(c, ar, 0);
                    yield break;
                }

                // With a plain point the answer is the center; only the end point's angle is used,
                // so with center (0,0), start (2,0) and end (0,5) the arc has radius 2 and runs
                // from 0 to π/2, ending at (0,2) rather than at the picked end.
                var p = c.R.P;
                var r = Dist(p, st);
                AddArcE(c, MakeArc(p, r, Ang(p, st), Ang(p, en)), 0);
                yield break;
            }

            // 3 điểm (Arc3cp)
            var p2 = c.R.P;
            // The second point p2 lies on the arc, and the arc is fitted through start, p2 and the
            // end point.
            var b = c.Point(L("điểm cuối cung", "Specify end point of arc:"), p2);
            b.Rubber = (x, y) => RubArc(DraftOps.Arc3(st.X, st.Y, p2.X, p2.Y, x, y));
            yield return b;

            if (c.R.None)
                yield break;

            var ar3 = DraftOps.Arc3(st.X, st.Y, p2.X, p2.Y, c.R.X, c.R.Y);
            // A null from Arc3 is reported as collinear points and nothing is added.
            if (ar3 == null)
            {
                c.Note(L("Ba điểm thẳng hàng", "Points are collinear."));
                yield break;
            }

            AddArcE(c, ar3, 0);
        }
    }

    static List<Seg> RubArc(Arc a)
    {
        // The negated comparison also rejects a NaN radius; zero, tiny or huge radii give an empty
        // preview instead of a segment.
        if (a == null || !(a.Radius > 1e-12) || a.Radius > 1e9)
            return new();
        // The sweep is wrapped into (0, 2π]: start 3π/2 and end π/2 give −π, which becomes π;
        // equal angles give a full 2π circle.
        double s = a.EndAngle - a.StartAngle;
        if (s <= 0) s += 2 * Math.PI;
        return new() { Seg.Arc(a.Center.X, a.Center.Y, a.Radius, a.StartAngle, s) };
    }

    static IEnumerable<Ask> ArcFromCenter(ScriptCtx c, CSMath.XY ctr, CSMath.XY s)
    {
        // The radius comes from the center-to-start distance, and the start angle a0 stays fixed
        // for every branch below.
        var r = Dist(ctr, s);
        if (r < 1e-12) { c.Note(L("Điểm đầu trùng tâm", "Invalid arc.")); yield break; }
        var a0 = Ang(ctr, s);
        var a = c.Point(L("điểm cuối cung hoặc [Angle góc / chord Length dây cung]", "Specify end point of arc (hold Ctrl to switch direction) or [Angle/chord Length]:"), ctr, "ANGLE LENGTH");
        a.Rubber = (x, y) => RubArc(MakeArc(ctr, r, a0, Ang(ctr, new CSMath.XY(x, y))));
        yield return a;

        if (c.R.None)
            yield break;

        // tuỳ chọn
        if (c.R.Is("ANGLE"))
        {
            yield return c.Number(L("góc chắn", "Specify included angle (hold Ctrl to switch direction):"), null, ctr, false, true);
            if (c.R.None)
                yield break;
            var inc = c.R.Num * Math.PI / 180.0;
            // A negative angle swaps the ends so the stored sweep is still counterclockwise: a0 =
            // 0 with −90° gives an arc from −π/2 to 0.
            AddArcE(c, inc >= 0 ? MakeArc(ctr, r, a0, a0 + inc) : MakeArc(ctr, r, a0 + inc, a0), 0);
            yield break;
        }

        if (c.R.Is("LENGTH"))
        {
            yield return c.Number(L("chiều dài dây cung", "Specify length of chord (hold Ctrl to switch direction):"), null, s, true, false);
            if (c.R.None)
                yield break;

            var chord = c.R.Num;
            // A chord longer than the diameter is rejected, with a 1e-9 tolerance for values typed
            // at exactly 2r.
            if (Math.Abs(chord) > 2 * r + 1e-9)
            {
                c.Note(L("Dây cung dài hơn đường kính", "Invalid chord length."));
                yield break;
            }

            // The included angle is 2·asin(chord/2r), with Min keeping the argument at 1 inside
            // the tolerance; r = 5 and chord 5 give 2·asin(0.5) = π/3. A negative chord takes the
            // major arc, 2π − π/3 = 5π/3.
            double inc = 2 * Math.Asin(Math.Min(1, Math.Abs(chord) / (2 * r)));
            if (chord < 0) inc = 2 * Math.PI - inc;
            AddArcE(c, MakeArc(ctr, r, a0, a0 + inc), 0);
            yield break;
        }

        // A plain point gives only the end angle; its distance from the center is ignored.
        AddArcE(c, MakeArc(ctr, r, a0, Ang(ctr, c.R.P)), 0);
    }

    // angle quay tại p1, D theo hướng 1→2
    static CSMath.XY[] RectPts(CSMath.XY p1, CSMath.XY p2, double rot, double? fixL, double? fixW)
    {
        // The vector p1→p2 is projected onto the rotated axes: D along the rotation, W
        // perpendicular to it.
        var cs = Math.Cos(rot); var sn = Math.Sin(rot);
        double gx = p2.X - p1.X, gy = p2.Y - p1.Y;
        double D = gx * cs + gy * sn, W = -gx * sn + gy * cs;
        // A fixed length or width replaces the magnitude but keeps the side the cursor is on, and
        // zero counts as positive.
        if (fixL.HasValue) D = (D < 0 ? -1 : 1) * fixL.Value;
        if (fixW.HasValue) W = (W < 0 ? -1 : 1) * fixW.Value;
        // The local function warp maps local (along, across) coordinates back to world by rotating
        // by `rot` about p1.
        CSMath.XY warp (double a, double b) => new(p1.X + a * cs - b * sn, p1.Y + a * sn + b * cs);
        // Corners come out in order p1, along, opposite, across; rot 0, p1 (0,0), p2 (3,−2), fixL
        // 5 give (0,0), (5,0), (5,−2), (0,−2).
        return new CSMath.XY[] { warp (0, 0), warp (D, 0), warp (D, W), warp (0, W) };
    }

    static void MakeRect(ScriptCtx c, CSMath.XY[] q)
    {
        // Length is measured on the first edge and width on the second, matching the RectPts
        // corner order.
        double len = Dist(q[0], q[1]), wid = Dist(q[1], q[2]);
        if (len < 1e-12 || wid < 1e-12) 
        { 
            c.Note(L("Chữ nhật bằng 0", "Rectangle is degenerate.")); return; 
        }

        // Chamfer distances, fillet radius and polyline width are read from stored settings,
        // defaulting to 0.
        double ch1 = c.Mem("ch1", 0), ch2 = c.Mem("ch2", 0), fil = c.Mem("fil", 0), thick = c.Mem("wid", 0);
        // The sign of the cross product of the first two edges is +1 for a counterclockwise corner
        // order and −1 otherwise, and later sets the bulge direction.
        double s = (q[1].X - q[0].X) * (q[2].Y - q[1].Y) - (q[1].Y - q[0].Y) * (q[2].X - q[1].X) > 0 ? 1 : -1;
        var pl = new LwPolyline { IsClosed = true, Elevation = c.Mem("elev", 0), Thickness = c.Mem("thk", 0) };

        // A fillet applies only if two radii fit along the shorter side: len 10, wid 4, fil 2
        // passes (4 ≤ 4), fil 3 does not.
        bool bo = fil > 1e-12 && 2 * fil <= Math.Min(len, wid) + 1e-9;
        // Chamfering is considered only when no fillet applies, and the two distances together
        // must fit along the shorter side.
        bool vat = !bo && (ch1 > 1e-12 || ch2 > 1e-12) && ch1 + ch2 <= Math.Min(len, wid) + 1e-9;
        // A fillet or chamfer that was asked for but did not fit only produces this note, and the
        // corners are drawn square.
        if (((fil > 1e-12 && !bo) || ((ch1 > 1e-12 || ch2 > 1e-12) && !vat && fil <= 1e-12)))
            c.Note(L("Chữ nhật quá nhỏ để bo / vát — vẽ góc vuông", "Rectangle too small for fillet / chamfer."));
        for (int i = 0; i < 4; i++)
        {
            var prev = q[(i + 3) % 4]; var cur = q[i]; var nxt = q[(i + 1) % 4];
            double dp = Dist(prev, cur), dn = Dist(cur, nxt);
            if (bo | vat)
            {
                // Every corner cuts ch2 back along its incoming edge and ch1 along its outgoing
                // edge, so each corner is a ch1 × ch2 chamfer and consecutive corners cut the same
                // edge by ch1 on one side and ch2 on the other.
                double a = bo ? fil : ch2;
                double b = bo ? fil : ch1;
                // A is moved back from the corner toward the previous vertex and B forward toward
                // the next, each by a unit vector times its distance.
                var A = new CSMath.XY(cur.X + (prev.X - cur.X) / dp * a, cur.Y + (prev.Y - cur.Y) / dp * a);
                var B = new CSMath.XY(cur.X + (nxt.X - cur.X) / dn * b, cur.Y + (nxt.Y - cur.Y) / dn * b);
                // The bulge sits on A, so it curves the A→B segment; tan(π/8) gives a
                // quarter-circle arc, and s makes it turn the same way as the polygon's winding.
                pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(A.X, A.Y)) { Bulge = bo ? s * Math.Tan(Math.PI / 8) : 0, StartWidth = thick, EndWidth = thick });
                pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(B.X, B.Y)) { StartWidth = thick, EndWidth = thick });
            }
            
            else pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(cur.X, cur.Y)) { StartWidth = thick, EndWidth = thick });
        }

        // Every vertex already carries the width, and ConstantWidth is set as well when it is
        // positive.
        if (thick > 0)
            pl.ConstantWidth = thick;

        // The polyline goes through OnLayer before it is added, and the note reports the measured
        // length and width.
        c.Ed.AddEntities(new() { OnLayer(c, pl) }, L("Vẽ chữ nhật", "RECTANG"));
        c.Note(L("Đã vẽ chữ nhật " + F(len) + " × " + F(wid), "Rectangle " + F(len) + " x " + F(wid)));
    }

    static void RegAcad3()
    {
        // Each call passes the command name, a localized name, a space-separated alias list and
        // the handler.
        Reg("OFFSET", "OFFSET", "OFFSET O", OffsetCmd);
        Reg("TRIM", "CẮT", "TRIM TR", TrimCmd);
        Reg("EXTEND", "KÉO DÀI", "EXTEND EX", ExtendCmd);
        Reg("FILLET", "BO GÓC", "FILLET F", FilletCmd);
        Reg("CHAMFER", "VÁT GÓC", "CHAMFER CHA VATGOC", ChamferCmd);
    }

    static string YN(bool v) => v ? "Yes" : "No";

    /// <summary>
    /// Returns null for any entity that Curves.Of can turn into a curve, and otherwise a rejection
    /// message; OffsetCmd passes it to Pick as the selection check.
    /// </summary>
    static string Offsettable(ACadSharp.Entities.Entity e)
        => Curves.Of(e, out _) == null
           ? L("OFFSET chưa hỗ trợ " + e.GetType().Name + " (được: đường thẳng, cung, tròn, đa tuyến)", "Cannot offset that object.") : null;

    static IEnumerable<Ask> OffsetCmd(ScriptCtx c)
    {
        // Both options are stored settings where 1 means on, so they carry over between runs.
        bool erase = c.Mem("erase", 0) == 1, cur = c.Mem("lay", 0) == 1; // Source/NO — DST_SRCLAYER
        c.Note("Current settings: Erase source=" + YN(erase) + "  Layer=" + (cur ? "Current" : "Source") + "  OFFSETGAPTYPE=0");
        double dist; bool through;
        while (true)
        {
            // A stored distance of −1 marks the Through mode and makes Through the default answer.
            var mem = c.Mem("dist", -1);
            var askD = c.Number(L("khoảng offset hoặc [Through qua điểm / Erase xóa gốc / Layer lớp]", "Specify offset distance or [Through/Erase/Layer]"), null, null, true, false, "THROUGH ERASE LAYER");
            if (mem >= 0) { askD.DefNum = mem; askD.Default = F(mem); }
            else askD.Default = "Through";
            yield return askD;
            if (c.R.None)
                yield break;

            // The Erase and Layer options only change settings and loop back to the distance
            // prompt; an empty answer to either leaves the setting as it was.
            if (c.R.Is("ERASE"))
            {
                yield return c.Key(L("xóa đối tượng gốc sau khi offset? [Yes / No]", "Erase source object after offsetting? [Yes/No]") + " <" + YN(erase) + ">" + L("", ":"), "YES NO", erase ? "YES" : "NO");
                if (!c.R.None)
                {
                    erase = c.R.Is("YES");
                    c.SetMem("erase", erase ? 1 : 0);
                }
            }

            else if (c.R.Is("LAYER"))
            {
                yield return c.Key(L("lớp của đối tượng offset [Current hiện hành / Source theo gốc]", "Enter layer option for offset objects [Current/Source]") + " <" + (cur ? "Current" : "Source") + ">",
                             "CURRENT SOURCE", cur ? "CURRENT" : "SOURCE");
                if (!c.R.None)
                {
                    cur = c.R.Is("CURRENT");
                    c.SetMem("lay", cur ? 1 : 0);
                }
            }
            
            else if (c.R.Is("THROUGH")) { through = true; dist = 0; c.SetMem("dist", -1); break; }
            else
            {
                // The sign of the typed distance is dropped (−3 becomes 3), and zero re-prompts
                // instead of leaving the loop.
                dist = Math.Abs(c.R.Num);
                if (!(dist < 1e-12)) { through = false; c.SetMem("dist", dist); break; }
                c.Note(L("Khoảng phải > 0", "Value must be positive and nonzero."));
            }
        }
        // Holds, for each offset made, the editor's OpenActs value taken just before it was added,
        // so Undo can roll back one offset at a time with UndoOpenTo.
        var made = new List<int>();
        while (true)
        {
            // vòng chọn
            yield return c.Pick(L("chọn đối tượng cần offset hoặc [Exit thoát / Undo hoàn tác] <Exit>", "Select object to offset or [Exit/Undo] <Exit>:"), Offsettable, "EXIT UNDO",
                                "EXIT");
            if (c.R.None || c.R.Is("EXIT"))
                yield break;
            else if (c.R.Is("UNDO"))
                {
                    if (made.Count > 0)
                    {
                        c.Ed.UndoOpenTo(made[^1]);
                        made.RemoveAt(made.Count - 1);
                    }

                    else
                        c.Note(L("Không còn gì để hoàn tác", "Nothing to undo."));
                }

            else
            {
                var src = c.R.Ent;
                bool multi = false;
                var prevSrc = new List<Entity>();
                // The inner loop offsets the picked source; in Multiple mode it repeats on the
                // same source chain until an empty answer returns to object selection.
                while (true)
                {
                    string pr = through ? multi ? L("điểm đi qua hoặc [Exit / Undo] <đối tượng kế>", "Specify through point or [Exit/Undo] <next object>:")
                                      : L("điểm đi qua hoặc [Exit / Multiple nhiều lần / Undo] <Exit>", "Specify through point or [Exit/Multiple/Undo] <Exit>:")
                                : multi ? L("bấm về phía offset hoặc [Exit / Undo] <đối tượng kế>", "Specify point on side to offset or [Exit/Undo] <next object>:")
                                      : L("bấm về phía offset hoặc [Exit / Multiple nhiều lần / Undo] <Exit>", "Specify point on side to offset or [Exit/Multiple/Undo] <Exit>:");
                    var ask = c.Point(pr, null, multi ? "EXIT UNDO" : "EXIT MULTIPLE UNDO", multi ? null : "EXIT");
                    if (EditController.CommandPreview)
                    {
                        // Copies are captured so the preview keeps using this prompt's source and
                        // distance even after `src` is reassigned in Multiple mode.
                        var s0 = src; double dd = dist; bool th = through;
                        ask.Rubber = (x, y) =>
                        {
                            // In Through mode the preview distance follows the cursor, and a zero
                            // distance gives no preview.
                            double d = th ? ThroughDist(s0, x, y) : dd;
                            if (!(d > 1e-12))
                                return new List<Seg>();

                            var outs = DraftOps.Offset(s0, d, x, y, out _);
                            return outs == null ? new List<Seg>() :
                            outs.SelectMany(e => Curves.Of(e, out _) ?? new()).ToList();
                        };
                    }

                    yield return ask;
                    if (c.R.None)
                    {
                        // An empty answer in Multiple mode goes back to picking a new object;
                        // otherwise it ends the command.
                        if (multi) break;
                        yield break;
                    }

                    if (c.R.Is("EXIT"))
                        yield break;
                    else if (c.R.Is("MULTIPLE"))
                        multi = true;
                    else if (c.R.Is("UNDO"))
                        {
                            if (made.Count > 0)
                            {
                                c.Ed.UndoOpenTo(made[^1]);
                                made.RemoveAt(made.Count - 1);
                                // In Multiple mode the source goes back to the object that was
                                // offset before the undone result, popped from prevSrc.
                                if (prevSrc.Count > 0)
                                {
                                    src = prevSrc[^1];
                                    prevSrc.RemoveAt(prevSrc.Count - 1);
                                }
                            }

                            if (multi)
                                continue;
                            break;
                        }
                        
                    else
                    {
                        // A distance of zero means the point lies on the object, which has no
                        // side, so the prompt repeats.
                        double dst = through ? ThroughDist(src, c.R.X, c.R.Y) : dist;
                        if (!(dst > 1e-12))
                        {
                            c.Note(L("Điểm nằm trên đối tượng", "Point is on the object."));
                            continue;
                        }

                        var outs = DraftOps.Offset(src, dst, c.R.X, c.R.Y, out string why);
                        if (outs == null || outs.Count == 0)
                        {
                            c.Note(L("Chưa offset được: ", "Cannot offset: ") + why);
                            continue;
                        }

                        // The undo mark is recorded before AddEntities so that rolling back to it
                        // removes this offset.
                        made.Add(c.Ed.OpenActs);
                        if (cur)
                            foreach (var o in outs)
                                c.Ed.ApplyCurrent(o);
                        c.Ed.AddEntities(outs, "Offset " + F(dst));
                        // The source is erased only when its Document is the same object as the
                        // command's document.
                        if (erase && ReferenceEquals(src.Document, c.Doc))
                            c.Ed.Delete(new List<Entity> { src });
                        c.Note(L("Đã offset " + F(dst), "Offset " + F(dst)));
                        if (!multi)
                            break;

                        // In Multiple mode the last new curve becomes the next source, so each
                        // click offsets from the newest result and the previous source is kept for
                        // Undo.
                        prevSrc.Add(src);
                        src = outs[^1];
                    }
                }
            }
        }
    }
    
    static double ThroughDist(Entity e, double x, double y)
    {
        // An entity that Curves.Of cannot convert gives 0, which the callers treat as a point on
        // the object.
        var pl = Curves.Of(e, out _);
        if (pl == null)
            return 0;

        Curves.NearestParam(pl, x, y, out double d);
        // For a line the nearest-point distance is replaced by the perpendicular distance to the
        // infinite line through it: the line (0,0)–(10,0) with point (15,3) gives |15·0 − 3·10| /
        // 10 = 3.
        if (e is Line l)
        {
            double a = l.EndPoint.X - l.StartPoint.X, b = l.EndPoint.Y - l.StartPoint.Y, L = Math.Sqrt(a * a + b * b);
            if (L > 1e-12)
                d = Math.Abs((x - l.StartPoint.X) * b - (y - l.StartPoint.Y) * a) / L;
        }
        return d;
    }

    /// <summary>
    /// Trim and Extend share TrimExtend, and the flag is true for trimming.
    /// </summary>
    static IEnumerable<Ask> TrimCmd(ScriptCtx c) => TrimExtend(c, true);

    static IEnumerable<Ask> ExtendCmd(ScriptCtx c) => TrimExtend(c, false);

}
