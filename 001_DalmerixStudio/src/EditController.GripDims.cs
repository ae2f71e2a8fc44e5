using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using SkiaSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

// The interactive editor: selection picks, grips, temporary dimensions and previews of the running command.
public sealed partial class EditController
{
    // test-harness hooks
    internal double[] ScriptExtents()
    {
        if (Ed == null || !Ed.Cs.Scene.VisibleExtents(out var x0, out var y0, out var x1, out var y1)) return null;
        return new[] { x0, y0, x1, y1 };
    }

    public static int SelEffectColor { get => selEffect;
        // The value is clamped to 0..255 before use; 0 restores the renderer's default highlight,
        // and any other value is read as a colour index.
        set { selEffect = System.Math.Max(0, System.Math.Min(255, value));
            SceneRenderer.Highlight = selEffect == 0 ? SceneRenderer.HighlightDefault : Aci(selEffect); } }
    private static SKColor GripCol => Aci(GripColor);
    private static SKColor GripHoverCol => Aci(GripHoverColor);
    private static SKColor GripHotCol => Aci(GripHotColor);
    private static SKColor GripEdgeCol { get { var gc = Aci(GripContour); return new SKColor(gc.Red, gc.Green, gc.Blue, 220); } }
    /// <summary>
    /// HoverCol lightens the selection colour by moving each channel 35% of the way towards 255; a
    /// red of 100 becomes 100 + 155 × 0.35 ≈ 154. With the effect at 0 it falls back to the fixed
    /// pale blue.
    /// </summary>
    private static SKColor HoverCol => selEffect == 0 ? new SKColor(170, 215, 255)
                                                      : Aci(selEffect) is var t ? new SKColor((byte)(t.Red + (255 - t.Red) * 0.35), (byte)(t.Green + (255 - t.Green) * 0.35), (byte)(t.Blue + (255 - t.Blue) * 0.35)) : new SKColor(170, 215, 255);
    /// <summary>
    /// Reading this marks the grips dirty first, so a test always gets a freshly built list rather
    /// than a cached one.
    /// </summary>
    internal List<Grip> GripListForTest { get { gripsDirty = true; return CurrentGrips(); } }
    internal string GripSpecialForTest => gripSpecial;

    /// Applies a user pick to the selection — with GroupPick on, the picked objects are widened to
    /// their whole groups before the add/remove test.
    private int UserSelect(IEnumerable<Entity> es0, bool shift)
    {
        // The list is materialised once because the picks are enumerated several times below, and
        // a lazy sequence could yield different objects on each pass.
        var es = es0 as IList<Entity> ?? es0.ToList();
        if (mode == Mode.Select || ScriptSelectMode) selUndo.Add(Ed.Selection.ToList());   // U at the prompt takes this pick back
        if (PickAdd != 0 || selRemove)
            return SelApply(es, shift ^ selRemove);   // additive picking or remove mode: shift flips add/remove
        var set = GroupPick ? GroupOps.Expand(Ed.Doc, es).ToList() : es.ToList();
        if (shift)
        {
            // SHIFT re-pick, per object: grab what's NOT selected, drop what IS —
            // NOT a blanket toggle
            var rem = set.Where(e => Ed.Selection.Contains(e)).ToList();
            var add = set.Where(e => !Ed.Selection.Contains(e)).ToList();
            int n = 0;
            if (rem.Count > 0) n += SelApply(rem, true);
            if (add.Count > 0) n += SelApply(add, false);
            return n;
        }
        // plain pick: everything selected outside the picked set comes out, the picks go in
        var keep = new HashSet<Entity>(set, ReferenceEqualityComparer.Instance);
        var rem2 = Ed.Selection.Where(e => !keep.Contains(e)).ToList();
        // The removal runs before the addition, so picks already in the selection are never
        // dropped and then re-added. The group-widened set decides what is kept, but only the raw
        // picks are added.
        return (rem2.Count > 0 ? SelApply(rem2, true) : 0) + (es.Count > 0 ? SelApply(es, false) : 0);
    }

    /// Associative hatches bring their boundary entities along, so a stretch/grip edit moves the
    /// boundary AND the hatch in step.
    private IEnumerable<Entity> WithHatchBoundaries(IEnumerable<Entity> es)
    {
        var list = es as IList<Entity> ?? es.ToList();
        // With no hatch present the input list itself is returned, with no copy.
        if (!list.OfType<Hatch>().Any()) return list;
        var outl = new List<Entity>(list);
        var seen = new HashSet<Entity>(list, ReferenceEqualityComparer.Instance);
        foreach (var h in list.OfType<Hatch>())
            if (h.IsAssociative)
                foreach (var p in h.Paths)
                    foreach (var be in p.Entities)
                        if (be != null && be.Document == Ed.Doc && seen.Add(be))
                            outl.Add(be);
        return outl;
    }

    private void BuildGrips(List<Grip> o)
    {
        groupBoxes.Clear();
        // Grips are skipped entirely above the object limit. The limit is floored at 1, so a zero
        // or negative setting still allows grips on a single object.
        if (GripsMode == 0 || Ed.Selection.Count == 0 || Ed.Selection.Count > Math.Max(1, GripObjLimit))
            return;
        var skip = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        // a fully-selected group collapses to ONE move grip at its combined-bbox centre
        if (GroupPick && GroupDisplay != 0 && Ed.Doc.Groups is { } gs)
            foreach (var g in gs.Where(g => g.Selectable))
            {
                var mem = g.Entities.Where(m => ReferenceEquals(m.Document, Ed.Doc) && ReferenceEquals(m.Owner, Ed.Space)).ToList();
                // A group qualifies only when it has two or more members in this space, every
                // member is selected, and none was already taken by an earlier group, so a shared
                // member never gets two group grips.
                if (mem.Count < 2 || !mem.All(m => Ed.Selection.Contains(m))
                    || mem.Any(m => skip.Contains(m)))
                    continue;
                double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
                foreach (var m in mem)
                    foreach (var p in Index.PrimsOf(m))
                        if (p.Bx0 > p.Bx1) continue;
                        else { x0 = Math.Min(x0, p.Bx0); y0 = Math.Min(y0, p.By0); x1 = Math.Max(x1, p.Bx1); y1 = Math.Max(y1, p.By1); }
                // The box stays inverted when no member has extents; that group gets no grip and
                // its members keep their own grips.
                if (x0 > x1) continue;
                foreach (var m in mem)
                    skip.Add(m);
                // The group grip is tied to the first member. groupBoxes is filled in step with
                // the GroupMove grips it adds.
                o.Add(new Grip(mem[0], GripKind.GroupMove, (x0 + x1) / 2, (y0 + y1) / 2));
                groupBoxes.Add(new[] { x0, y0, x1, y1 });
            }
        var pinned = PinnedNow();
        foreach (var e in Ed.Selection)
        {
            // Pinned objects get no grips, and neither do objects whose owner is pinned.
            if (skip.Contains(e) || pinned != null && (pinned.Contains(e) || pinned.Contains(KtAlign.Owner(Ed.Doc, e))))
                continue;
            // centre from the object's real extents
            double mx = double.MaxValue, my = mx, Mx = double.MinValue, My = Mx;
            foreach (var p in Index.PrimsOf(e))
                if (p.Bx0 > p.Bx1) continue;
                else { mx = Math.Min(mx, p.Bx0); my = Math.Min(my, p.By0); Mx = Math.Max(Mx, p.Bx1); My = Math.Max(My, p.By1); }
            var n0 = o.Count;
            // When no primitive has extents, a null centre is passed instead of the inverted
            // MaxValue/MinValue pair.
            Grips.For(e, mx <= Mx ? new[] { (mx + Mx) / 2, (my + My) / 2 } : null, o);
            // in show mode (1) this object's segment and arc grips are left out
            if (GripsMode == 1)
                o.RemoveAll(g => o.IndexOf(g) >= n0 && (g.K == GripKind.PolySegment || g.K == GripKind.PolyArc));
            // block grips on: the block members' grips as well
            if (GripBlock && e is Insert ins && ins.Block != null)
                NestedGrips(ins, o);   // the INSERT's own grips come from Grips.For; this adds the block members'
        }
    }

    /// Nested block grips: each member's grips are carried to WORLD coords through the insert's
    /// transform and added as move grips of the insert. Dynamic-parameter grips of members are skipped.
    private static void NestedGrips(Insert ins, List<Grip> o)
    {
        var tmp = new List<Grip>();
        int nest = 0;
        foreach (var m in ins.Block.Entities)
        {
            if (m is AttributeDefinition || m.IsInvisible) continue;
            // Counting starts after the attribute and invisible skips, so only members that
            // actually contribute count towards the 400 cap.
            if (++nest > 400) break;   // stop collecting nested grips past 400 members
            tmp.Clear();
            // A member that fails to produce grips is skipped, and the other members still get
            // theirs.
            try { Grips.For(m, null, tmp); } catch { continue; }
            foreach (var g in tmp)
            {
                if (g.K == GripKind.DynLinear || g.K == GripKind.DynFlip || g.K == GripKind.DynVis || g.K == GripKind.DynPoint || g.K == GripKind.DynRotate) continue;
                var w = Grips.InsToWorld(ins, new XYZ(g.X, g.Y, 0));
                // Every nested grip becomes a Move grip of the insert itself, so dragging it moves
                // the whole block, not the member.
                o.Add(new Grip(ins, GripKind.Move, w.X, w.Y));
            }
        }
    }

    private string GripTipText(Grip g)
    {
        if (!GripTips || g == null || g.E is not Insert) return null;
        if (g.K != GripKind.DynLinear && g.K != GripKind.DynFlip && g.K != GripKind.DynVis && g.K != GripKind.DynPoint && g.K != GripKind.DynRotate) return null;   // only dynamic-block parameter grips get a tip: parameter name = value
        try
        {
            // Grips are matched to parameters by id. Several parameters sharing one id are joined
            // into a single tip.
            var p = DynBlock.Props((Insert)g.E).Where(q => q.Id == g.I).ToList();
            if (p.Count == 0) return null;
            return string.Join("  ·  ", p.Select(q => q.Name + " = " + DynValueText(q)));
        }
        catch { return null; }   // a grip tip never breaks the draw
    }

    // the parameter's CURRENT value, prettily typed — angle in degrees, flip as a word
    private static string DynValueText(DynBlock.Prop p)
    {
        switch (p.Kind)
        {
            // The angle is stored in radians; π/2 shows as "90°".
            case DynBlock.PropKind.Angle: return (p.Value * 180.0 / Math.PI).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "°";
            case DynBlock.PropKind.Flip: return p.Flipped ? (Lang.En ? "Flipped" : "Đã lật") : (Lang.En ? "Not flipped" : "Chưa lật");
            case DynBlock.PropKind.Point: return F(p.Pt.X * p.Kx) + ", " + F(p.Pt.Y * p.Ky);
            // A named state wins over the number. Otherwise the value is scaled by the parameter's
            // own factor K.
            default: return p.State ?? F(p.Value * p.K);
        }
    }

    /// Ctrl+click cycles the special grip type of a hot polyline grip (grip editing).
    public bool GripCtrlCycle()
    {
        // per grip kind: a vertex cycles straight → add-vertex → remove; a segment cycles
        // straight → add-vertex → arc; an arc segment cycles straight → add-vertex → line.
        // The special type applies on the next grip drag.
        if ((GripMulti & 1) == 0) return false;
        if (mode != Mode.Grip || hotGrip == null || hotGrip.E is not LwPolyline || gripMode != 0) return false;
        var cycle = hotGrip.K == GripKind.PolyVertex ? new[] { null, "ADDV", "REMOVE" }
            : hotGrip.K == GripKind.PolySegment ? new[] { null, "ADDV", "ARC" }
            : hotGrip.K == GripKind.PolyArc ? new[] { null, "ADDV", "LINE" } : null;
        if (cycle == null) return false;
        // An unknown or null current type gives index −1, so the next step lands on the first
        // entry, null, which is plain.
        var i = Array.IndexOf(cycle, gripSpecial);
        // With three entries the cycle wraps null → ADDV → third → null.
        gripSpecial = cycle[(i + 1) % cycle.Length];
        UpdatePrompt();
        OverlayChanged?.Invoke();
        return true;
    }

    /// Remembers the object under the last pick and its world position — the anchor for the
    /// temporary dimensions, also handed to the wall-type reader.
    internal void NotePick(Entity e, double wx, double wy)
    {
        // Clearing tdimFor forces the temporary dimensions to rebuild on the next query, even when
        // the same object is still selected.
        tdimPickEnt = e; tdimPickX = wx; tdimPickY = wy; tdimFor = null;
        KtWallTypes.PickEnt = e; KtWallTypes.PickX = wx; KtWallTypes.PickY = wy;   // priority hint for the click read
    }

    /// Temporary dimensions on/off. The setting is kept in the UI preferences, so it stays the same
    /// across sessions and windows.
    public static bool TempDimsOn
    {
        // Any stored value other than "0", including no stored value at all, counts as on.
        get => TorvoLia.UiMem.Get("tempdims") != "0";
        set => TorvoLia.UiMem.Set("tempdims", value ? "1" : "0");
    }

    /// The temporary dimensions of the single selected model-space object while idle — rebuilt when
    /// the selection or the scene version changes.
    internal List<TempDim> TempDimsNow()
    {
        if (Ed == null || mode != Mode.Idle || Ed.Selection.Count != 1 || Ed.BlockEdit != null
            || Ed.Space != Ed.Doc.ModelSpace || !TempDimsOn) return null;
        var e = Ed.Selection.First();
        if (e == null || e.Document == null) return null;
        int v = Ed.Cs.Scene.Version;
        // The result is cached per object and scene version. A failing build stays null until one
        // of the two changes.
        if (!ReferenceEquals(e, tdimFor) || v != tdimVer)
        {
            tdimFor = e; tdimVer = v;
            // the pick point only counts for the object it was made on, or an object owned by it
            bool pickOwned = tdimPickEnt != null && (ReferenceEquals(tdimPickEnt, e)
                || Kx.Handle(tdimPickEnt, "KT_OWNER") == e.Handle
                || Kx.Handle(tdimPickEnt, "KT_FINISH_OWNER") == e.Handle);
            try { tdims = KtTempDims.OfAny(Ed.Doc, e, pickOwned ? tdimPickX : null, pickOwned ? tdimPickY : null); }
            catch (Exception ex) { tdims = null; ErrorHook?.Invoke("tempdim", ex); }
        }
        return tdims;
    }

    /// <summary>Draws the temporary dimensions: extension lines, dimension line, slash arrowheads and
    /// a framed box with the CURRENT length. The boxes are kept as click targets — clicking one opens
    /// the inline editor.</summary>
    private void DrawTempDims(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl, SKFont font)
    {
        tdimBoxes.Clear();
        tdimHits.Clear();
        var list = TempDimsNow();
        if (list == null) return;
        foreach (var d in list)
        {
            double wax = d.X(d.From), way = d.Y(d.From), wbx = d.X(d.To), wby = d.Y(d.To);
            float ax = v.Sx(wax), ay = v.Sy(way), bx = v.Sx(wbx), by = v.Sy(wby);
            // normal of the edge
            float glen = (float)Math.Sqrt(d.Nx * d.Nx + d.Ny * d.Ny);
            // A zero-length normal cannot be normalised, so that dimension is skipped.
            if (glen < 1e-6f) continue;
            // Screen Y grows downward, so the Y part of the normal is negated.
            float nx = (float)d.Nx / glen, ny = (float)(-d.Ny) / glen;   // world→screen flips Y
            float off = d.OffPx;   // >0 stands the dimension off in the normal direction
            float ax2 = ax + nx * off, ay2 = ay + ny * off, bx2 = bx + nx * off, by2 = by + ny * off;
            st.Color = TdCol;
            st.StrokeWidth = 1f; st.PathEffect = null;
            if (off > 0)   // extension lines from the measured line OUT to the dimension line
            {
                // The extension lines start 3 px off the object and run 4 px past the dimension
                // line.
                c.DrawLine(ax + nx * 3f, ay + ny * 3f, ax2 + nx * 4f, ay2 + ny * 4f, st);
                c.DrawLine(bx + nx * 3f, by + ny * 3f, bx2 + nx * 4f, by2 + ny * 4f, st);
            }
            c.DrawLine(ax2, ay2, bx2, by2, st);
            // arrowheads: slashes
            float tdx = bx2 - ax2, tdy = by2 - ay2, tlen = (float)Math.Sqrt(tdx * tdx + tdy * tdy);
            if (tlen > 1e-3f)
            {
                float ux = tdx / tlen, uy = tdy / tlen;
                // Each slash runs along the sum of the direction and the normal, which puts it at
                // 45°, with a half-length of 3.5 × √2 ≈ 5 px.
                float px2 = (ux + nx) * 3.5f, py2 = (uy + ny) * 3.5f;
                c.DrawLine(ax2 - px2, ay2 - py2, ax2 + px2, ay2 + py2, st);
                c.DrawLine(bx2 - px2, by2 - py2, bx2 + px2, by2 + py2, st);
            }
            // the value box — framed, text = current value
            string t = d.Value.ToString(Math.Abs(d.Value - Math.Round(d.Value)) < 0.05 ? "0" : "0.#",
                                        System.Globalization.CultureInfo.InvariantCulture);
            font.Size = 12; font.ScaleX = 1f;
            float tw = font.MeasureText(t, null);
            // When the dimension is offset, the box is moved a further 11 px outward so it clears
            // the line.
            float cx = (ax2 + bx2) / 2 + nx * (off > 0 ? 11 : 0), cy = (ay2 + by2) / 2 + ny * (off > 0 ? 11 : 0);
            var box = new SKRect(cx - tw / 2 - 5, cy - 10, cx + tw / 2 + 5, cy + 7);
            fl.Color = new SKColor(18, 32, 48, 235);
            c.DrawRoundRect(box, 3, 3, fl);
            st.Color = TdCol;
            c.DrawRoundRect(box, 3, 3, st);
            fl.Color = new SKColor(150, 205, 255);
            c.DrawText(t, cx, cy + 2, SKTextAlign.Center, font, fl);
            // tdimBoxes and tdimHits are appended together, so the same index refers to the same
            // dimension in both.
            tdimBoxes.Add(box);
            tdimHits.Add(d);
        }
    }
    /// A click on a temporary dimension's value box starts its inline edit.
    private bool TempDimClick(double x, double y)
    {
        if (tdimBoxes.Count == 0) return false;
        var dz = drawS > 0 ? drawS : 1f;
        // The boxes are stored in drawing units; a control-space click is divided by the draw
        // scale before the test. At scale 2, a click at (200,100) tests (100,50).
        double wx = x / dz, wy = y / dz, h = 3;   // hit margin around the box
        // The loop is bounded by both lists, so a length mismatch cannot index past either one.
        for (int i = 0; i < tdimBoxes.Count && i < tdimHits.Count; i++)
        {
            var b = tdimBoxes[i];
            if (wx >= b.Left - h && wx <= b.Right + h && wy >= b.Top - h && wy <= b.Bottom + h)
            { ScriptCmds.PendingTempDim = tdimHits[i]; Start("TEMPDIMEDIT"); return true; }
        }
        return false;
    }
    // test hook: the value boxes with the dimension each belongs to, in control coords
    internal List<System.Tuple<TempDim, SKRect>> TempDimBoxesForTest()
    {
        var dz = drawS > 0 ? drawS : 1f;
        var o = new List<System.Tuple<TempDim, SKRect>>();
        for (int i = 0; i < tdimBoxes.Count && i < tdimHits.Count; i++)
        {
            var b = tdimBoxes[i];
            o.Add(System.Tuple.Create(tdimHits[i], new SKRect(b.Left * dz, b.Top * dz, b.Right * dz, b.Bottom * dz)));
        }
        return o;
    }

    /// <summary>Zoom helpers for script commands.</summary>
    internal void ScriptZoomExt()
    {
        View?.Push();
        ZoomExtentsRequested?.Invoke();
    }
    internal void ScriptZoomScale(double k)
    {
        if (View == null || !(k > 0)) return;
        View.Push();
        // The zoom factor is clamped to 1e-9..1e6. The !(k > 0) test above also rejects NaN.
        View.K = Math.Max(1e-9, Math.Min(1e6, View.K * k));
        ViewChanged?.Invoke();
    }
    public void PickForTest(Entity e, double x, double y) { if (ScriptPickMode) ScriptPick(e, x, y); }
    public void PointForTest(double x, double y) { if (ScriptPointMode) ScriptAccept(x, y); else if (PointMode) Accept(x, y); }

    internal System.Collections.Generic.List<Seg> RubberForTest(double x, double y)
        => Asking?.Rubber?.Invoke(x, y);

    /// <summary>Nhãn của lệnh tương tác đang chạy (hỏi/chọn hình) — null khi rảnh; dùng trong
    /// kịch bản để chờ một câu hỏi mở/đóng thay vì neo vào lệnh cũ.</summary>
    public string AskingForTest => Asking is { } a ? a.Kind + ": " + a.Prompt : null;

    /// <summary>Preview of the running interactive command: the ghost of the objects being
    /// transformed, live primitives, the rubber band and the cursor tip. A failing preview draws
    /// nothing rather than breaking the paint.</summary>
    private void DrawScript(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl, SKFont font)
    {
        // The running command is read once here, so the whole frame draws against the same one
        // even if the field changes mid-paint.
        var askNow = ask;   // local snapshot
        if (askNow == null || !cursorIn) return;
        try
        {
            if (askNow.Ghost != null && askNow.Ghost.Count > 0)
            {
                var x = askNow.GhostXf == null ? null : askNow.GhostXf(px, py);
                if (x != null && Ed.Cs.Scene is SceneIndex)
                {
                    var xf = x.Value;
                    // pure moves shift the primitives; any other transform goes through the canvas matrix
                    c.Save();
                    double ddx = 0, ddy = 0;
                    // For a pure move, the primitives are drawn with an offset, and the canvas
                    // matrix is left untouched.
                    if (xf.PureMove) { ddx = xf.Dx; ddy = xf.Dy; }
                    else
                    {
                        float ox = v.Sx(xf.Bx), oy = v.Sy(xf.By);
                        // World Y points up, so the Y translation is negated when converted to
                        // screen units.
                        double wsx = xf.Dx * v.K, wsy = -xf.Dy * v.K;
                        double k = xf.K, co = xf.Cos, si = xf.Sin;
                        var m = new SKMatrix
                        {
                            ScaleX = (float)(k * co), SkewX = (float)(k * si), SkewY = (float)(-k * si), ScaleY = (float)(k * co),
                            TransX = (float)(ox + wsx - k * (co * ox + si * oy)), TransY = (float)(oy + wsy - k * (-si * ox + co * oy)),
                            Persp2 = 1
                        };
                        c.Concat(ref m);
                    }
                    int n = 0;
                    foreach (var p in askNow.Ghost)
                    {
                        SceneRenderer.DrawPrim(c, p, v, st, fl, null, font, GhostCol, ddx, ddy);
                        // Ghost drawing stops after roughly 40000 primitives.
                        if (++n > 40000) break;
                    }
                    c.Restore();
                }
            }
            if (askNow.Live != null)
            { var prims = askNow.Live(px, py, liveText); if (prims != null) foreach (var p in prims) SceneRenderer.DrawPrim(c, p, v, st, fl, null, font, p.Color.Alpha == 0 ? GhostCol : (SKColor?)null); }
            if (askNow.Rubber != null)
            {
                var segs = askNow.Rubber(px, py);
                if (segs != null && segs.Count > 0)
                {
                    // DIMMED = a NEW object rides the cursor, FULL BRIGHT = an EXISTING object
                    st.Color = askNow.RubberDim ? new SKColor(150, 150, 150) : new SKColor(235, 235, 235);
                    st.StrokeWidth = askNow.RubberDim ? 2f * Ui : 1.2f;
                    // dashed stroke on the new-object ghost
                    st.PathEffect = askNow.RubberDim ? (rubDash ??= SKPathEffect.CreateDash(new[] { 6f, 4f }, 0)) : null;
                    DrawSegs(c, v, st, segs);
                    // The dash is cleared again because the stroke paint is shared with later
                    // drawing.
                    st.PathEffect = null;
                }
            }
            if (askNow.Tip != null)
            {
                var txt = askNow.Tip(px, py);   // dynamic input: coords + dist/angle live
                if (!string.IsNullOrEmpty(txt)) Tip(c, font, fl, st, (float)sx + 18, (float)sy + 52, txt, new SKColor(220, 220, 220));
            }
        }
        catch { /* a bad preview must never take down the drawer */ }
    }
}
