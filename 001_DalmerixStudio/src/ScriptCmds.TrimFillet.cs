/*
 * Runs interactive trim, extend and fillet commands as generators: each one yields a prompt (Ask)
 * and reads the reply from c.R after the caller resumes it. TrimExtend may first collect cutting
 * or boundary edges. It then loops over picks and keywords, and the Crossing and Fence options
 * apply the operation to every curve that CrossHits finds. FilletCmd fillets two lines, or hands a
 * whole LwPolyline to FilletPolyline. The radius, trim mode and trim/extend mode are kept across
 * runs through c.Mem and c.SetMem. Both commands keep a stack of OpenActs counts, each taken
 * before an edit that added actions, so that Undo can roll back one step at a time through
 * UndoOpenTo.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Dalmerix;

namespace Dalmerix.Studio;

// EXTEND (EX)/TRIM (TR).
public static partial class ScriptCmds
{
    /// <summary>
    /// The trim flag chooses between trimming and extending. Every step reads c.R straight after
    /// its yield, so the caller must fill in the reply to each Ask before resuming the enumerator.
    /// </summary>
    static IEnumerable<Ask> TrimExtend(ScriptCtx c, bool trim)
    {
        // Memory key "std" holds 0 for Quick mode and 1 for Standard mode, and Quick is the
        // default when nothing is stored.
        bool quick = c.Mem("std", 0) == 0;
        c.Note("Current settings: Projection=UCS, Edge=None, Mode=" + (quick ? "Quick" : "Standard"));
        List<Entity> edges = null;
        // If the user switches to Quick here, edges stays null. If the user gives an empty
        // selection or just presses Enter, edges also stays null, which later means the default
        // candidate curves.
        if (!quick)         // STANDARD: pick cutting/boundary edges first
        {
            c.Note(trim ? "Select cutting edges ..." : "Select boundary edges ...");
            Ask a; do
            {
                a = c.Select(L("chọn cạnh " + (trim ? "cắt" : "biên") + " hoặc [mOde chế độ] <tất cả>",
                    "Select objects or [mOde] <select all>:"));
                a.Keys = ["MODE"];
                yield return a;
                // Choosing Standard at this mode prompt leaves the do-loop running, so the edge
                // selection is asked again.
                if (c.R.Is("MODE"))
                {
                    yield return c.Key(L("chế độ [Quick nhanh / Standard chuẩn]",
                        "Enter a " + (trim ? "trim" : "extend") + " mode option [Quick/Standard]") + " <Standard>", "QUICK STANDARD", "STANDARD");
                    if (c.R.Is("QUICK")) { quick = true; c.SetMem("std", 0); break; }
                }
                else { if (!c.R.None && c.R.Sel != null && c.R.Sel.Count > 0) edges = c.R.Sel.ToList(); break; }
            } while (true);
        }
        // Each entry is the OpenActs count taken before an edit, and Undo rolls back to the newest
        // entry and pops it. A mark is pushed only when an edit actually added actions.
        var marks = new List<int>();    // undo marks for the Undo option
        while (true)                    // pick loop
        {
            string more = trim
                ? (quick ? "cuTting edges/Crossing/mOde/Project/eRase" : "cuTting edges/Fence/Crossing/mOde/Project/Edge/eRase")
                : (quick ? "Boundary edges/Crossing/mOde/Project" : "Boundary edges/Fence/Crossing/mOde/Project/Edge");
            // Undo is offered only while there is at least one mark to return to.
            if (marks.Count > 0) more += "/Undo";
            var msg = trim
                ? "Select object to trim or shift-select to extend or\n[" + more + "]:"
                : "Select object to extend or shift-select to trim or\n[" + more + "]:";
            // The accepted keywords do not depend on the mode, so Fence and Edge are still
            // recognised in Quick mode even though the prompt does not list them. Erase exists
            // only for trim.
            string kw = (trim ? "CUTTING" : "BOUNDARY") + " FENCE CROSSING MODE PROJECT EDGE" + (trim ? " ERASE" : "") + " UNDO";
            // The validator returns null to accept an entity and a message to reject it, so only
            // entities that pass Curve can be picked.
            var pk = c.Pick(L(trim ? "chọn phần cần cắt bỏ hoặc [" + more + "]" : "chọn đầu cần kéo dài hoặc [" + more + "]", msg),
                e => Curve(e) ? null : L("Chọn đường, cung, tròn hoặc đa tuyến", "Cannot " + (trim ? "trim" : "extend") + " that object."),
                kw);
            if (trim && EditController.CommandPreview)
            {                                                           // TrimPiece: the piece to be cut off
                // The lambda captures the edge list as it stands at this prompt. When that list is
                // null, the preview uses the curves returned by c.Near for the entity under the
                // cursor, and any exception just gives an empty preview.
                var ed0 = edges;
                pk.RubberDim = true;
                pk.Rubber = (x, y) =>
                {
                    var h = c.EntityAt(x, y);
                    if (h == null || !Curve(h)) return new List<Seg>();
                    try { return DraftOps.TrimPiece(h, x, y, ed0 ?? c.Near(h)) ?? new List<Seg>(); }
                    catch { return new List<Seg>(); }
                };
            }
            else if (EditController.CommandPreview)
            {
                var ed0 = edges;
                List<Entity> vis = null; string vkey = null;
                pk.Rubber = (x, y) =>
                {
                    var h = c.EntityAt(x, y);
                    if (h == null || !Curve(h)) return new List<Seg>();
                    var cand = ed0;
                    // With no chosen boundary, the extend preview tests against the curves visible
                    // in the view. That list is rebuilt only when the world coordinates of the
                    // view corners change, giving a new key. Above 20000 curves the list is set to
                    // null, and the preview stays empty until the view moves.
                    if (cand == null)       // visible portion cached per view (cap 20k)
                    {
                        var v = c.View;
                        if (v == null) return new List<Seg>();
                        double a0 = v.Wx(0), a1 = v.Wx(v.W), b0 = v.Wy(v.H), b1 = v.Wy(0);
                        string vk = a0 + "," + b0 + "," + a1 + "," + b1;
                        if (vk != vkey)
                        {
                            vkey = vk;
                            // Min and Max put the corners back in order whatever the direction of
                            // the view's Y axis.
                            vis = c.InBox(Math.Min(a0, a1), Math.Min(b0, b1), Math.Max(a0, a1), Math.Max(b0, b1), true);
                            if (vis.Count > 20000) vis = null;
                        }
                        cand = vis;
                        if (cand == null) return new List<Seg>();
                    }
                    return DraftOps.ExtendPiece(h, x, y, cand) ?? new List<Seg>();
                };
            }
            yield return pk;
            // An empty reply ends the whole command.
            if (c.R.None) yield break;
            if (c.R.Is("UNDO"))
            { if (marks.Count > 0) { c.Ed.UndoOpenTo(marks[^1]); marks.RemoveAt(marks.Count - 1); } }
            else if (c.R.Is("MODE"))
            {
                yield return c.Key(L("chế độ [Quick nhanh / Standard chuẩn]",
                    "Enter a " + (trim ? "trim" : "extend") + " mode option [Quick/Standard]") + " <" + (quick ? "Quick" : "Standard") + ">", "QUICK STANDARD", quick ? "QUICK" : "STANDARD");
                // Switching to Quick drops any chosen edges. Switching to Standard keeps edges as
                // they are, so the defaults apply until Cutting or Boundary is used.
                if (!c.R.None) { quick = c.R.Is("QUICK"); c.SetMem("std", quick ? 0 : 1); if (quick) edges = null; }
            }
            else if (c.R.Is("CUTTING") || c.R.Is("BOUNDARY"))
            {
                c.Note(trim ? "Select cutting edges ..." : "Select boundary edges ...");
                yield return c.Select(L("chọn cạnh hoặc <tất cả>", "Select objects or <select all>:"));
                // An empty selection resets edges to null, which brings back the default
                // candidates.
                edges = c.R.None || c.R.Sel == null || c.R.Sel.Count == 0 ? null : c.R.Sel.ToList();
            }
            else if (c.R.Is("PROJECT")) yield return c.Key("Enter a projection option [None/Ucs/View] <Ucs>", "NONE UCS VIEW", "UCS");
            else if (c.R.Is("EDGE"))
            {
                yield return c.Key("Enter an implied edge extension mode [Extend/No extend] <No extend>", "EXTEND NOEXTEND", "NOEXTEND");
                if (!c.R.None && c.R.Is("EXTEND")) c.Note(L("Kéo dài cạnh ngầm: Lorlefen chưa hỗ trợ", "Implied edge extension is not available yet in Lorlefen."));
            }
            else if (c.R.Is("ERASE"))           // erase objects, then pick again
            {
                yield return c.Select(L("chọn đối tượng cần xóa hoặc <thoát>", "Select objects to erase or <exit>:"));
                if (!c.R.None && c.R.Sel != null && c.R.Sel.Count > 0)
                {
                    // The mark is taken before the delete, so Undo brings back the erased objects.
                    marks.Add(c.Ed.OpenActs);
                    c.Ed.Delete(c.R.Sel.ToList());
                }
            }
            else if (c.R.Is("CROSSING") || c.R.Is("FENCE"))
            {
                bool fence = c.R.Is("FENCE");
                yield return c.Point(fence ? "Specify first fence point:" : L("góc thứ nhất", "Specify first corner:"));
                // Cancelling either corner prompt returns to the pick prompt instead of ending the
                // command.
                if (c.R.None) continue;
                var a = c.R.P;
                var pt = c.Point(fence ? "Specify next fence point or [Undo]:" : L("góc đối diện", "Specify opposite corner:"), a);
                // The preview is a single segment for a fence and the outline of the rectangle for
                // a crossing window.
                pt.Rubber = (x, y) => fence
                        ? new List<Seg> { Seg.Line(a.X, a.Y, x, y) }
                        : new List<Seg> { Seg.Line(a.X, a.Y, x, a.Y), Seg.Line(x, a.Y, x, y), Seg.Line(x, y, a.X, y), Seg.Line(a.X, y, a.X, a.Y) };
                yield return pt;
                if (c.R.None) continue;
                var b = c.R.P;
                // n counts the operations that succeeded, because Trim and Extend return null on
                // success and an error string otherwise.
                int m = c.Ed.OpenActs, n = 0;
                // The hits are copied into a list first because trimming and extending change the
                // space's entities. Hits whose entity no longer belongs to c.Doc are skipped. With
                // no chosen edges, trim tests against nearby curves other than the hit itself, and
                // extend tests against every curve.
                foreach (var hit in CrossHits(c, a, b, fence).ToList())
                    if (ReferenceEquals(hit.Key.Document, c.Doc))
                        if ((trim
                                ? DraftOps.Trim(c.Ed, hit.Key, hit.Value.X, hit.Value.Y, edges ?? c.Near(hit.Key).Where(x => !ReferenceEquals(x, hit.Key)).ToList())
                                : DraftOps.Extend(c.Ed, hit.Key, hit.Value.X, hit.Value.Y, edges ?? AllCurves(c))) == null)
                            n++;
                // A single mark covers the whole batch, so one Undo reverts every curve changed by
                // this window or fence.
                if (c.Ed.OpenActs > m) marks.Add(m);
                c.Note((trim ? L("Đã cắt ", "Trimmed ") : L("Đã kéo dài ", "Extended ")) + n);
            }
            else
            {
                var e = c.R.Ent;
                // The pick point tells Trim which piece to remove and tells Extend which end to
                // lengthen.
                double px = c.R.X, py = c.R.Y;
                int m = c.Ed.OpenActs;
                string err = trim
                    ? DraftOps.Trim(c.Ed, e, px, py, edges ?? c.Near(e).Where(x => !ReferenceEquals(x, e)).ToList())
                    : DraftOps.Extend(c.Ed, e, px, py, edges ?? AllCurves(c));
                // On failure only the message is shown. On success a mark is pushed only if
                // actions were recorded.
                if (err != null) c.Note(err);
                else if (c.Ed.OpenActs > m) { marks.Add(m); }
            }
        }
    }

    /// <summary>
    /// Returns every entity in the current space that passes Curve, in the order the space
    /// enumerates them.
    /// </summary>
    static List<Entity> AllCurves(ScriptCtx c) => c.Ed.Space.Entities.Where(Curve).ToList();

    // First intersection of each curve with the fence line or the
    // crossing window (CROSSING).
    static List<KeyValuePair<Entity, XY>> CrossHits(ScriptCtx c, XY q0, XY q1, bool fence)
    {
        var res = new List<KeyValuePair<Entity, XY>>();
        // Normalised window bounds: x0 ≤ x1 and y0 ≤ y1 whichever way the user dragged.
        double x0 = Math.Min(q0.X, q1.X), x1 = Math.Max(q0.X, q1.X), y0 = Math.Min(q0.Y, q1.Y), y1 = Math.Max(q0.Y, q1.Y);
        // A fence is the single segment q0–q1, and a crossing window is its four edges taken in
        // order around the rectangle.
        var bound = fence
            ? new List<Seg> { Seg.Line(q0.X, q0.Y, q1.X, q1.Y) }
            : new List<Seg> { Seg.Line(x0, y0, x1, y0), Seg.Line(x1, y0, x1, y1), Seg.Line(x1, y1, x0, y1), Seg.Line(x0, y1, x0, y0) };
        // For each curve, the hit is the first intersection found, taking the curve's segments in
        // order and, for each segment, the boundary edges in order.
        foreach (var o in c.Ed.Space.Entities.Where(Curve).ToList())
        {
            var segs = Curves.Of(o, out _);
            // Entities for which Curves.Of gives no segments are skipped.
            if (segs == null) continue;
            XY? best = null;
            foreach (var s in segs)
            {
                foreach (var b in bound)
                {
                    var xs = Curves.Intersect(s, b);
                    if (xs.Count > 0) { best = new XY(xs[0][0], xs[0][1]); break; }
                }
                if (best != null) break;
            }
            // This catches curves that do not cross the window edges. For example, if the window
            // is 0..10 by 0..10 and the first segment runs from (2,2) to (4,2), its midpoint (3,2)
            // is inside, so the curve counts as hit.
            if (best == null && !fence)     // curves with their midpoint inside the window
            {
                var mid = segs[0].At(0.5);
                if (mid.X >= x0 && mid.X <= x1 && mid.Y >= y0 && mid.Y <= y1) best = mid;
            }
            if (best != null)
            {
                // A hit found on the window edge would sit on the boundary. The code therefore
                // tries offsets of ±JoinTol and then ±0.02 along the curve until it finds a point
                // strictly inside the window. If none is inside, the original point is kept.
                if (!fence)                 // nudge the hit to a point strictly
                {                           // inside the window
                    double p0 = Curves.NearestParam(segs, best.Value.X, best.Value.Y, out _);
                    foreach (double off in new[] { JoinTol, -JoinTol, 0.02, -0.02 })
                    {
                        // The integer part of the parameter is the segment index and the fraction
                        // is the position within that segment, and both are clamped. For example,
                        // with 3 segments and p0 = 2.99 plus 0.02 = 3.01, k becomes 2 and the
                        // local t of 1.01 is clamped to 1.
                        int k = Math.Max(0, Math.Min(segs.Count - 1, (int)Math.Floor(p0 + off)));
                        var q = segs[k].At(Math.Max(0, Math.Min(1, p0 + off - k)));
                        if (q.X > x0 && q.X < x1 && q.Y > y0 && q.Y < y1) { best = q; break; }
                    }
                }
                res.Add(new(o, best.Value));
            }
        }
        return res;
    }

    /// <summary>
    /// Accepts only Line entities and returns null for them. Any other entity gets the message
    /// pointing to the Polyline option.
    /// </summary>
    static string? FilletOk(Entity e) => e is Line ? null : L("BO GÓC: chọn đường thẳng (LINE)", "Requires a line (polyline: use the Polyline option).");

    /// <summary>
    /// Without Multiple, the command ends after one successful fillet. With Multiple, it loops back
    /// to the first-object prompt. The radius and trim mode are read again from memory on every
    /// pass, so a change made through an option takes effect at once.
    /// </summary>
    static IEnumerable<Ask> FilletCmd(ScriptCtx c)
    {
        bool multi = false;
        var marks = new List<int>();
        while (true)
        {
            double r = c.Mem("r", 0);
            bool trim = c.Mem("notrim", 0) == 0;
            // The current settings are shown only before the first fillet, and not at all once
            // Multiple is on.
            if (marks.Count == 0 && !multi) c.Note("Current settings: Mode = " + (trim ? "TRIM" : "NOTRIM") + ", Radius = "
                + FL(c, r));
            yield return c.Pick(L("chọn đối tượng thứ nhất hoặc [Undo / Polyline đa tuyến / Radius bán kính / Trim cắt / Multiple nhiều lần]",
                "Select first object or [Undo/Polyline/Radius/Trim/Multiple]:"), FilletOk, "UNDO POLYLINE RADIUS TRIM MULTIPLE");
            if (c.R.None) yield break;
            if (c.R.Is("UNDO"))
            {
                if (marks.Count > 0) { c.Ed.UndoOpenTo(marks[^1]); marks.RemoveAt(marks.Count - 1); }
                else c.Note(L("Không còn gì để hoàn tác", "Command has been completely undone."));
                continue;
            }
            if (c.R.Is("RADIUS"))
            {
                yield return c.Number(L("bán kính bo", "Specify fillet radius"), r);
                // The radius is stored as an absolute value, so entering -2 saves 2.
                if (!c.R.None) c.SetMem("r", Math.Abs(c.R.Num));
                continue;
            }
            if (c.R.Is("TRIM"))
            {
                yield return c.Key(L("chế độ [Trim cắt / No trim không cắt]", "Enter Trim mode option [Trim/No trim]")
                    + " <" + (trim ? "Trim" : "No trim") + ">", "TRIM NOTRIM", trim ? "TRIM" : "NOTRIM");
                if (!c.R.None) c.SetMem("notrim", c.R.Is("NOTRIM") ? 1 : 0);
                continue;
            }
            if (c.R.Is("MULTIPLE")) { multi = true; continue; }
            if (c.R.Is("POLYLINE"))
            {
                yield return c.Pick(L("chọn đa tuyến hoặc [Radius bán kính]", "Select 2D polyline or [Radius]:"),
                    e => e is LwPolyline ? null : L("Chọn đa tuyến", "Object selected is not a 2D polyline."), "RADIUS");
                if (c.R.None) continue;
                // A radius entered here returns to the first-object prompt and does not go back to
                // the polyline prompt.
                if (c.R.Is("RADIUS")) { yield return c.Number(L("bán kính bo", "Specify fillet radius"), c.Mem("r", 0));
                    if (!c.R.None) c.SetMem("r", Math.Abs(c.R.Num)); continue; }
                int pm = c.Ed.OpenActs;
                // The validator above accepts only LwPolyline entities, so the cast holds for any
                // picked entity.
                int n = FilletPolyline(c, (LwPolyline)c.R.Ent, c.Mem("r", 0));
                if (c.Ed.OpenActs > pm) marks.Add(pm);
                c.Note(n + (n == 1 ? " line was filleted" : " lines were filleted"));
                if (multi) continue; else yield break;
            }
            var l1 = (Line)c.R.Ent;
            var q1 = c.R.P;
            // Each Radius answer saves the new radius and asks for the second object again. Any
            // other reply, including an empty one, leaves the loop.
            while (true)                // a Radius prompt keeps you in the command
            {
                var fb = c.Pick(L("chọn đối tượng thứ hai hoặc [Radius bán kính]", "Select second object or shift-select to apply corner or [Radius]:"),
                    e => ReferenceEquals(e, l1) ? L("Chọn đường khác", "Cannot fillet an object to itself.") : FilletOk(e), "RADIUS");
                // The preview captures the radius and trim mode in force when this prompt is
                // built.
                if (EditController.CommandPreview)
                { double fr = c.Mem("r", 0); bool ft = c.Mem("notrim", 0) == 0;
                    fb.Rubber = (x, y) => (c.EntityAt(x, y) is not Line hov || ReferenceEquals(hov, l1))
                        ? new() : DraftOps.FilletPreview(l1, q1.X, q1.Y, hov, x, y, fr, ft) ?? new(); }
                yield return fb;
                if (!c.R.Is("RADIUS")) break;
                yield return c.Number(L("bán kính bo", "Specify fillet radius"), c.Mem("r", 0));
                if (!c.R.None) c.SetMem("r", Math.Abs(c.R.Num));
            }
            // An empty reply at the second-object prompt ends the command even in Multiple mode.
            if (c.R.None) yield break;
            var l2 = (Line)c.R.Ent;
            int m0 = c.Ed.OpenActs;
            double rr = c.Mem("r", 0);
            // NOTRIM: the original endpoints are restored after the fillet
            XYZ[] keep = trim ? null : [l1.StartPoint, l1.EndPoint, l2.StartPoint, l2.EndPoint];
            var err = DraftOps.Fillet(c.Ed, l1, q1.X, q1.Y, l2, c.R.X, c.R.Y, rr);
            // A failed fillet shows its message. In Multiple mode the command carries on, and
            // otherwise it ends.
            if (err != null) { c.Note(err); if (multi) continue; else yield break; }
            // The endpoints are restored as a separate edit after Fillet. Because this happens
            // after m0 was read, one Undo reverts both the fillet and the restore.
            if (keep != null) c.Ed.EditProps([l1, l2], x => { l1.StartPoint = keep[0]; l1.EndPoint = keep[1]; l2.StartPoint = keep[2]; l2.EndPoint = keep[3]; }, "Fillet");
            if (c.Ed.OpenActs > m0) marks.Add(m0);
            if (!multi) break;
        }
    }

    // Round off every interior corner of a 2D polyline by radius r.
    // Over-large radii, arc segments or degenerate corners are left alone.
    static int FilletPolyline(ScriptCtx c, LwPolyline pl, double r)
    {
        // Returns the number of corners rounded. The polyline is changed only when that number is
        // above zero.
        var vs = pl.Vertices.ToList();
        int n = vs.Count;
        bool closed = pl.IsClosed;
        // A polyline with fewer than 3 vertices, or a radius that is effectively zero, is left
        // unchanged.
        if (n < 3 || r < 1e-12) return 0;
        var outV = new List<LwPolyline.Vertex>();
        int done = 0;
        for (int i = 0; i < n; i++)
        {
            // An open polyline treats only its interior vertices as corners. A closed one treats
            // every vertex as a corner and finds the neighbours by wrapping the index.
            bool corner = closed || (i > 0 && i < n - 1);
            var v = vs[i];
            if (!corner) { outV.Add(v); continue; }
            var va = vs[(i - 1 + n) % n];          // previous
            var vb = vs[(i + 1) % n];              // next
            // The neighbours come from the original vertex list, so a corner is skipped when
            // either the incoming segment (va.Bulge) or the outgoing segment (v.Bulge) is an arc.
            if (Math.Abs(va.Bulge) > 1e-12 || Math.Abs(v.Bulge) > 1e-12) { outV.Add(v); continue; }
            double ax = va.Location.X - v.Location.X, ay = va.Location.Y - v.Location.Y;
            double bx = vb.Location.X - v.Location.X, by = vb.Location.Y - v.Location.Y;
            double la = System.Math.Sqrt(ax * ax + ay * ay), lb = System.Math.Sqrt(bx * bx + by * by);
            if (la < 1e-12 || lb < 1e-12) { outV.Add(v); continue; }
            ax /= la;
            ay /= la;
            bx /= lb;
            by /= lb;
            // ang is the angle between the unit vectors pointing to the two neighbours, with the
            // dot product clamped to [-1,1] so that rounding cannot make Acos return NaN.
            double ang = System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, ax * bx + ay * by)));
            // A corner that is nearly straight (ang close to π) or folded back on itself (ang
            // close to 0) has no usable fillet and is skipped.
            if (ang < 1e-6 || System.Math.PI - ang < 1e-6) { outV.Add(v); continue; }
            // t is the distance from the corner to each tangent point. For a right angle, tan(π/4)
            // = 1, so r = 2 puts the tangent points 2 units along each leg.
            double t = r / System.Math.Tan(ang / 2);
            // Each tangent length is limited to half of its leg, so the fillets of two
            // neighbouring corners cannot overlap on the segment they share.
            if (t > la / 2 + 1e-9 || t > lb / 2 + 1e-9) { outV.Add(v); continue; }
            var pa = new XY(v.Location.X + ax * t, v.Location.Y + ay * t);
            var pb = new XY(v.Location.X + bx * t, v.Location.Y + by * t);
            double cross = ay * bx - ax * by;
            // The bulge is the tangent of a quarter of the swept angle π − ang. A right angle
            // sweeps π/2 and gives tan(π/8) ≈ 0.414. The sign, taken from the cross product,
            // follows the direction in which the polyline turns.
            double bulge = System.Math.Tan((System.Math.PI - ang) / 4) * (cross > 0 ? 1 : -1);
            // The corner vertex is replaced by two vertices: the arc runs from pa to pb through
            // pa's bulge, and pb has zero bulge so the straight segment carries on to the next
            // vertex. Both new vertices copy the corner's widths.
            outV.Add(new LwPolyline.Vertex(pa) { Bulge = bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth });
            outV.Add(new LwPolyline.Vertex(pb) { StartWidth = v.StartWidth, EndWidth = v.EndWidth });
            done++;
        }
        if (done == 0) return 0;
        // All vertices are replaced in one EditProps step labelled Fillet.
        c.Ed.EditProps([pl], x => { pl.Vertices.Clear(); foreach (var w in outV) pl.Vertices.Add(w); }, "Fillet");
        return done;
    }
}
