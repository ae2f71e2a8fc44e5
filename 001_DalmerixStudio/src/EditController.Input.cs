/*
 * Turns pointer events and typed command-line text into editing actions. OnLeftDown checks the
 * current mode and hover state in a fixed priority order, and the first match takes the click. A
 * click either acts at once (door, hatch, pick, point, grip) or opens a rubber-band box by setting
 * boxOn and boxPress and storing the anchor both in world (bx, by) and screen (bsx, bsy) units.
 * OnLeftUp then decides between click and drag, and either finishes the box or selects the
 * deferred pendingPick. Submit records top-level text and hands it to SubmitCore, which tries mode
 * keywords first, then point entry, then idle-command parsing, while selection changes all funnel
 * through SelChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.IO;
using CSMath;
using Dalmerix;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// The editing brain: command prompt, pick mode, rubber-band, snap state
/// and every modification command.
/// </summary>
public sealed partial class EditController
{
    /// <summary>
    /// Takes screen coordinates and converts them to world units with View.Wx/Wy where needed. The
    /// order of the checks below matters, because each branch returns and so hides the branches
    /// after it.
    /// </summary>
    public void OnLeftDown(double x, double y, bool shift)
    {
        // While text content is being typed, clicks are ignored entirely.
        if (Ed == null || mode == Mode.TxtContent) return;
        // OnMove runs first so hover state (hoverGrip, cycleHover) and the point fields reflect
        // this click before any branch reads them.
        OnMove(x, y);
        if (mode == Mode.DoorPick) { PlaceDoor(View.Wx(x), View.Wy(y)); return; }
        if (mode == Mode.HatchPick) { HatchAt(View.Wx(x), View.Wy(y)); return; }
        // The pick radius PickPx * Tol / View.K shrinks as View.K grows; for example PickPx 5, Tol
        // 1 and View.K 2 give 2.5 world units.
        if (mode == Mode.MaDest && !boxOn)
        {
            // a click on an object matches it, a click on empty space opens a window
            if (Index.Pick(View.Wx(x), View.Wy(y), PickPx * Tol / View.K)?.Owner is ACadSharp.Entities.Entity hit)
            { ApplyMatch(new[] { hit }); return; }
            // boxPress marks the button as still down. OnLeftUp measures the drag distance from
            // bsx, bsy only while it is set.
            boxOn = true; boxPress = true;
            bx = View.Wx(x); by = View.Wy(y); bsx = x; bsy = y;
            OverlayChanged?.Invoke();
            return;
        }
        // At a select prompt with a selection operation pending, the click feeds that operation
        // instead of ordinary picking.
        if (InSelectPrompt && selOp != SelOp.None) { SelOpPoint(View.Wx(x), View.Wy(y)); return; }
        // Picking is skipped while a box is open, so the next click reaches FinishBox below and
        // closes the two-click window.
        if (PickMode && !boxOn) { PickAt(View.Wx(x), View.Wy(y)); return; }
        // Accepts px, py as last updated by the OnMove call above, not the raw click position.
        if (PointMode) { Accept(px, py); return; }
        if (boxOn) { FinishBox(x, y, shift); return; }
        // The hovered candidate is cleared before selecting, so a later click cannot reuse a stale
        // candidate.
        if ((mode == Mode.Idle || mode == Mode.Select) && cycleHover is ACadSharp.Entities.Entity cyc)
        {
            cycleHover = null;
            UserSelect(new[] { cyc }, shift);
            return;
        }
        // Flip and visibility grips of dynamic blocks act on a single click instead of starting a
        // grip drag.
        if (mode == Mode.Idle && hoverGrip != null && (hoverGrip.K == GripKind.DynFlip || hoverGrip.K == GripKind.DynVis))
        {
            var g = hoverGrip;
            if (g.K == GripKind.DynFlip) Note(Grips.DynFlipClick(Ed, g));
            else
            {
                // DynStates returns the available states and reports the current one through cur.
                var states = Grips.DynStates(g, out string cur);
                // With a menu handler, the chosen state is applied later in the callback, so the
                // callback dirties grips and redraws again on its own. Without a handler,
                // DynVisPick receives null.
                if (GripMenuRequested != null)
                    GripMenuRequested.Invoke(states, cur, s =>
                    {
                        Note(Grips.DynVisPick(Ed, g, s));
                        gripsDirty = true;
                        OverlayChanged?.Invoke();
                    });
                else Note(Grips.DynVisPick(Ed, g, null));
            }
            gripsDirty = true;
            OverlayChanged?.Invoke();
            return;
        }
        // Because of the short-circuit, AlignLockClick runs only when TempDimClick did not take
        // the click.
        if (mode == Mode.Idle && (TempDimClick(x, y) || AlignLockClick(x, y))) return;
        // Starts a grip drag, then refreshes the prompt and the preview at once instead of waiting
        // for the next move.
        if (mode == Mode.Idle && hoverGrip != null) { GripBegin(hoverGrip); UpdatePrompt(); OnMove(x, y); return; }

        double wx = View.Wx(x), wy = View.Wy(y);
        if (Index.Pick(wx, wy, PickPx * Tol / View.K)?.Owner is ACadSharp.Entities.Entity ent)
        {
            // NotePick receives the world point of the click together with the hit object.
            NotePick(ent, wx, wy);
            // When both low bits of PickAuto are set, selection is deferred. A release without
            // movement selects the object, and a drag turns the press into a window.
            if ((PickAuto & 3) == 3)
            {                                   // click or drag: decided on release
                pendingPick = ent;
                boxOn = true; boxPress = true;
                bx = wx; by = wy; bsx = x; bsy = y;
                return;
            }
            UserSelect(new[] { ent }, shift);
            return;
        }
        // With bit 0 of PickAuto clear, a click on empty space opens no implicit window. Only a
        // select prompt reports the miss.
        if ((PickAuto & 1) == 0)
        {
            if (InSelectPrompt)
                Note(Lang.En ? "*Invalid selection*" : "Không có đối tượng tại điểm bấm (cửa sổ ngầm đang tắt — gõ W / C)");
            return;
        }
        // Opens an implicit window at the empty point. The overlay event lets the rubber band be
        // drawn.
        boxOn = true; boxPress = true;
        bx = wx; by = wy; bsx = x; bsy = y;
        OverlayChanged?.Invoke();
    }

    /// <summary>
    /// LassoFinish takes precedence. Otherwise the release settles the deferred pick and the box
    /// started by OnLeftDown.
    /// </summary>
    public void OnLeftUp(double x, double y, bool shift)
    {
        if (LassoFinish(shift)) return;
        // A press counts as a drag when either axis moves more than 5 * Ui screen units. With Ui
        // 2, 11 units counts and exactly 10 does not.
        bool dragged = boxOn && boxPress && (Math.Abs(x - bsx) > 5f * Ui || Math.Abs(y - bsy) > 5f * Ui);
        // pendingPick is cleared before branching so no later release reuses it. When the press
        // was dragged, the code falls through and the box is finished as a window.
        if (pendingPick != null)
        {
            var hit = pendingPick; pendingPick = null;
            if (!dragged)
            {
                boxOn = false; boxPress = false;
                UserSelect(new[] { hit }, shift);
                OverlayChanged?.Invoke();
                return;
            }
        }
        // A nonzero PickDrag finishes a dragged box on release. A PickDrag of 1 cancels a box
        // released without moving. Other combinations leave the box open for a second click.
        if (boxOn && boxPress)
        {
            if (dragged && PickDrag != 0) FinishBox(x, y, shift);
            else if (!dragged && PickDrag == 1) { boxOn = false; OverlayChanged?.Invoke(); }
        }
        // Always cleared, so any box still open now waits for a second click rather than a drag.
        boxPress = false;
    }

    /// <summary>
    /// Right click behaves as Enter, because an empty submission reaches Enter() in SubmitCore.
    /// </summary>
    public void OnRight() => Submit("");

    /// <summary>
    /// Stamped on every double click, including ones ignored below.
    /// </summary>
    public DateTime LastDoubleClick { get; private set; }

    public void InvalidateGrips()
    {
        gripsDirty = true;
        OverlayChanged?.Invoke();
    }

    /// <summary>
    /// Double clicks act only in Idle mode and only on an object under the pick radius.
    /// </summary>
    public void OnDoubleClick(double x, double y)
    {
        LastDoubleClick = DateTime.Now;
        if (Ed == null || mode != Mode.Idle) return;
        if (Index.Pick(View.Wx(x), View.Wy(y), PickPx * Tol / View.K)?.Owner is ACadSharp.Entities.Entity ent)
            DoubleClickEntity(ent, View.Wx(x), View.Wy(y));
    }

    /// <summary>
    /// Narrower than OnDoubleClick: it only handles notes, TextEntity and MText. The returned flag
    /// lets the caller use the tap for something else when it is false.
    /// </summary>
    public bool OnDoubleTap(double x, double y)
    {
        if (Ed == null || mode != Mode.Idle) return false;
        if (Index.Pick(View.Wx(x), View.Wy(y), PickPx * Tol / View.K)?.Owner is not ACadSharp.Entities.Entity ent
            || !(SiteNotes.IsNote(ent) || ent is TextEntity || ent is MText)) return false;
        DoubleClickEntity(ent, View.Wx(x), View.Wy(y));
        return true;
    }

    /// <summary>
    /// The drag direction picks the box type. For example, bx 10 and a release at world x 4 give wx
    /// &lt; bx, a crossing selection, while a rightward drag gives a window.
    /// </summary>
    void FinishBox(double x, double y, bool shift)
    {
        boxOn = false; boxPress = false;
        double wx = View.Wx(x), wy = View.Wy(y);
        bool cross = wx < bx;
        var hits = Index.Box(bx, by, wx, wy, cross).OfType<ACadSharp.Entities.Entity>().ToList();
        // In match-properties destination mode the hits receive the match. An empty window only
        // redraws to remove the rubber band.
        if (mode == Mode.MaDest)
        {
            if (hits.Count > 0) { ApplyMatch(hits); return; }
            OverlayChanged?.Invoke();
            return;
        }
        // When UserSelect reports 0 objects, the overlay is redrawn here so the finished rubber
        // band disappears.
        if (UserSelect(hits, shift) == 0) OverlayChanged?.Invoke();
    }

    /// <summary>
    /// Gives test code the same notification path that user edits use.
    /// </summary>
    internal void TestSelectionChanged() => SelChanged();

    public void SelectionEdited() => SelChanged();

    /// <summary>
    /// Grips are recomputed lazily through gripsDirty. In Select mode or script selection the
    /// prompt is refreshed instead of raising StateChanged.
    /// </summary>
    void SelChanged()
    {
        gripsDirty = true;
        SelectionChanged?.Invoke();
        if (mode == Mode.Select || ScriptSelectMode) { UpdatePrompt(); return; }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Adds every visible entity of the current space to the selection. Cropping applies only when
    /// the current space is model space. An entity is kept when its bounding-box centre lies inside
    /// Crop, given as [x0, y0, x1, y1]; a box spanning x 90..120 against a crop of [0,0,100,50] has
    /// centre 105 and is skipped.
    /// </summary>
    public void SelectAll()
    {
        var scene = Ed.Cs.Scene;
        int added = 0, skipped = 0;
        // Underlay locking only applies when the editor has a nonzero Discipline.
        bool lockUnderlay = UnderlayLock && Ed.Discipline != 0;
        double[]? crop = Crop != null && ReferenceEquals(Ed.Cs, Ed.ModelCs) ? Crop : null;
        foreach (Prim p in scene.Items)
        {
            if (p.Owner is not ACadSharp.Entities.Entity ent || !scene.Visible(p)) continue;
            if (crop != null)
            {
                double cx = (p.Bx0 + p.Bx1) / 2, cy = (p.By0 + p.By1) / 2;
                if (!(cx >= crop[0] && cx <= crop[2] && cy >= crop[1] && cy <= crop[3])) continue;
            }
            // Selection.Add reports whether the entity was new, so objects already selected do not
            // raise a change.
            if (lockUnderlay && IsUnderlay(ent, false)) skipped++;
            else if (Ed.Selection.Add(ent)) added++;
        }
        if (added > 0) SelChanged();
        if (skipped > 0) Note("Phần nền (bộ môn khác, hiện mờ) không chọn — mở khóa: Bộ môn ▸ Khóa phần nền");
    }

    /// <summary>
    /// Raises the change only when there was something to clear.
    /// </summary>
    public void ClearSelection()
    {
        if (Ed != null && Ed.Selection.Count > 0) { Ed.Selection.Clear(); SelChanged(); }
    }

    /// <summary>
    /// Returns -1 when the current mode accepts no selection, and 0 for an empty hit list. An empty
    /// hit list without shift in Idle clears the selection.
    /// </summary>
    public int SelectFrom3D(List<ACadSharp.Entities.Entity> es, bool shift)
    {
        if (Ed == null || (mode != Mode.Idle && mode != Mode.Select && !ScriptSelectMode)) return -1;
        if (es.Count == 0)
        {
            if (!shift && mode == Mode.Idle) ClearSelection();
            return 0;
        }
        // Inside selection prompts the hits go through SelApply. In Idle they go through the
        // normal UserSelect path.
        if (mode != Mode.Idle) return SelApply(es, shift);
        return UserSelect(es, shift);
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float accepts "1.5", "-2" and "1e3" on any locale, and
    /// rejects "1,5".
    /// </summary>
    static bool Num(string t, out double v) =>
        double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// Expands the given entities with their linked objects. The extra count is measured against
    /// the size of Ed.Selection, not of sel.
    /// </summary>
    List<ACadSharp.Entities.Entity> Group(IEnumerable<ACadSharp.Entities.Entity> sel, bool forDelete)
    {
        var all = KtModel.ExpandIfKt(Ed.Doc, sel, forDelete);
        int extra = all.Count - Ed.Selection.Count;
        if (extra > 0) Message = "(kèm " + extra + " đối tượng liên kết của tường KT: nguồn, hatch, vữa, cửa…)";
        return all;
    }

    /// <summary>
    /// Appends "#x,y" with up to six decimals, so 12.5 and -3 become "#12.5,-3". This happens only
    /// at depth 0, so points produced while a submission is running are not recorded.
    /// </summary>
    void RecordPoint(double x, double y)
    {
        if (Recording != null && recDepth == 0)
            Recording.Add("#" + x.ToString("0.######",System.Globalization.CultureInfo.InvariantCulture) + "," +
                          y.ToString("0.######",System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Records the trimmed text (null becomes empty) before running it. recDepth rises around
    /// SubmitCore, and finally restores it even when the command throws.
    /// </summary>
    public void Submit(string text)
    {
        if (Recording != null && recDepth == 0) Recording.Add((text ?? "").Trim());
        recDepth++; try { SubmitCore(text); } finally { recDepth--; }
    }
    void SubmitCore(string text)
    {
        if (Ed == null) return;
        // Script mode gets the untrimmed text, and text-content mode gets it trimmed; both skip
        // all keyword handling.
        if (mode == Mode.Script) { ScriptSubmit(text); return; }
        if (mode == Mode.TxtContent) { PutText((text ?? "").Trim()); return; }
        text = (text ?? "").Trim();
        // Empty input finishes or repeats through Enter(), the same path right click takes.
        if (text.Length == 0) { Enter(); return; }
        if (mode == Mode.TxtPoint && TextJustSubmit(text)) return;   // J keyword at TEXT's start prompt
        text = NativeKeyword(this.Prompt, text);                     // VN/"-" trigger words → AutoCAD keywords
        if (AcadPgp.On && DimAcadSubmit(text)) return;   // dim subcommand keywords take priority
        if (mode == Mode.Grip) { GripSubmit(text); return; }
        if (mode == Mode.Select && SelectKeyword(text)) return;

        // Each case either handles the text and returns, or breaks so the text falls through to
        // point and command handling below.
        switch (mode)
        {
            case Mode.RotAngle:
                // Degrees are converted to radians: 90 becomes π/2.
                if (Num(text, out double a)) { DoRotate(a * Math.PI / 180); return; }
                break;
            case Mode.ScFactor:
                if (text.Equals("R", StringComparison.OrdinalIgnoreCase))
                { mode = Mode.ScRef1; UpdatePrompt(); return; }
                if (Num(text, out a)) { DoScale(a); return; }
                break;
            case Mode.ScRef1:
                // The reference length must be positive because ScNew divides by it. The rubber
                // band restarts at the base point.
                if (Num(text, out a) && a > 0) { refLen = a; mode = Mode.ScNew; rbX = baseX; rbY = baseY; UpdatePrompt(); return; }
                break;
            case Mode.ScNew:
                // The factor is new length over reference length: reference 2 and new 5 give 2.5.
                if (Num(text, out a)) { DoScale(a / refLen); return; }
                break;
            case Mode.TxtHeight:
                if (Num(text, out a) && a > 0) { txtH = a; TxtAfterHeight(); return; }
                break;
            case Mode.TxtRot:
                // The typed angle is measured from the current UCS. 30° with Ucs.Ang of π/2 gives
                // about 2.094 radians.
                if (Num(text, out a)) { StartContent(a * Math.PI / 180 + Ucs.Ang); return; }
                break;
            case Mode.LineNext:
                if (text.Equals("C", StringComparison.OrdinalIgnoreCase))   // close back to start
                {
                    // Closing needs at least two segments and draws from the current rubber-band
                    // start back to the first point.
                    if (segs >= 2) { Ed.AddLine(rbX, rbY, firstX, firstY); Finish(); }
                    else Note("Cần ít nhất 2 đoạn để khép kín");
                    return;
                }
                if (text.Equals("U", StringComparison.OrdinalIgnoreCase))   // undo the last segment
                {
                    // Removes the last line from the drawing and moves the rubber band back to
                    // that line's start point.
                    if (lineSegs.Count == 0) { Note("Chưa có đoạn nào để hoàn tác"); return; }
                    var last = lineSegs[^1]; lineSegs.RemoveAt(lineSegs.Count - 1);
                    rbX = last.StartPoint.X; rbY = last.StartPoint.Y;
                    Ed.Delete(new[] { last }); segs--;
                    Note("Đã bỏ đoạn cuối (" + segs + " đoạn)"); UpdatePrompt();
                    // Redraws the preview at the last screen position when the cursor is inside
                    // the view.
                    if (cursorIn) OnMove(sx, sy);
                    return;
                }
                break;
            case Mode.WallFirst: case Mode.WallNext:
                // Close and undo apply only after the first wall point. Undo always keeps at least
                // one point.
                if (mode == Mode.WallNext && text.Equals("C", StringComparison.OrdinalIgnoreCase)) { MakeWall(true); return; }
                if (mode == Mode.WallNext && text.Equals("U", StringComparison.OrdinalIgnoreCase))
                { if (wallPts.Count > 1) { wallPts.RemoveAt(wallPts.Count - 1); rbX = wallPts[^1].X; rbY = wallPts[^1].Y; UpdatePrompt(); Refresh(); } return; }
                if (WallOption(text)) { UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                break;
            case Mode.DoorPick:
                if (text.Equals("H", StringComparison.OrdinalIgnoreCase) || text.Equals("B", StringComparison.OrdinalIgnoreCase))
                {
                    // Flipping only targets the door placed last, and only if it belongs to the
                    // current document. "B" passes true to KtDoors.Flip and "H" passes false.
                    if (lastDoor == null || lastDoor.Document != Ed.Doc) { Note("Chưa có cửa vừa đặt để lật"); return; }
                    bool t = text.Equals("B", StringComparison.OrdinalIgnoreCase);
                    string? e = KtDoors.Flip(Ed, lastDoor, t);
                    Note(e ?? (t ? "Đã lật bản lề cửa" : "Đã lật hướng mở cửa"));
                    gripsDirty = true; return;
                }
                break;
            case Mode.ColPoint:
                if (Column.Option(text, out string? m)) { Note(m!); UpdatePrompt(); return; }
                break;
            case Mode.CirRadius:
                // "D" alone switches later numbers to diameter entry. "D12" gives radius 6 at
                // once, and a plain 12 gives 6 only while cirDiam is set.
                if (text.Equals("D", StringComparison.OrdinalIgnoreCase)) { cirDiam = true; UpdatePrompt(); return; }
                if (text.StartsWith("D", StringComparison.OrdinalIgnoreCase) && Num(text.Substring(1), out a) && a > 0)
                { AddCircle(a / 2); return; }
                if (Num(text, out a) && a > 0) { AddCircle(cirDiam ? a / 2 : a); return; }
                break;
            case Mode.MirAsk:
            {
                // Yes answers pass true to DoMirror and no answers pass false. Any other text just
                // notes the choices and stays in the prompt.
                string ask = text.ToUpperInvariant();
                if (ask == "C" || ask == "CO" || ask == "Y" || ask == "YES") { DoMirror(true); return; }
                if (ask == "K" || ask == "KHONG" || ask == "N" || ask == "NO") { DoMirror(false); return; }
                Note("Gõ C (xóa bản gốc) hoặc K (giữ bản gốc)"); return;
            }
            case Mode.OffDist:
                // A positive distance moves on to picking the object to offset. Any other input
                // stays here with a note.
                if (Num(text, out a) && a > 0) { OffsetDist = a; mode = Mode.OffPick; UpdatePrompt(); return; }
                Note("Khoảng cách phải là số > 0"); return;
            case Mode.LtsVal:
                if (Num(text, out a) && a > 0) { SetLtScale(a); Finish(); return; }
                Note("Tỉ lệ kiểu đường phải là số > 0"); return;
            case Mode.ArType:
            {
                // A rectangular choice starts the rectangular array at once. A polar choice first
                // asks for a centre.
                string a1 = text.ToUpperInvariant();
                if (a1 == "C" || a1 == "R" || a1 == "CHUNHAT") { StartArRect(); return; }
                if (a1 == "T" || a1 == "P" || a1 == "TRON") { mode = Mode.ArCenter; UpdatePrompt(); Refresh(); return; }
                Note("Gõ C (chữ nhật) hoặc T (tròn)"); return;
            }
            case Mode.ArRect:
            {
                string ar = text.ToUpperInvariant();
                // "AS" alone, or "AS" followed by exactly one of C, K, Y or N, goes to SetArAssoc.
                if (ar == "AS" || (ar.StartsWith("AS") && (ar.Substring(2) == "C" || ar.Substring(2) == "K"
                                                          || ar.Substring(2) == "Y" || ar.Substring(2) == "N")))
                { SetArAssoc(ar); return; }
                // Spacings may be negative; only zero is refused. The KH and KC forms are tested
                // before the single-letter H and C forms.
                if (ar.StartsWith("KH") && Num(text.Substring(2), out a) && a != 0) { ArDH = a; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (ar.StartsWith("KC") && Num(text.Substring(2), out a) && a != 0) { ArDC = a; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                // Rows and columns must be whole numbers from 1 to 1000. "H3" sets 3 rows, while
                // "H2.5" is rejected and falls through.
                if (ar.StartsWith("H") && Num(text.Substring(1), out a) && a >= 1 && a <= 1000 && a == Math.Floor(a))
                { ArRows = (int)a; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (ar.StartsWith("C") && Num(text.Substring(1), out a) && a >= 1 && a <= 1000 && a == Math.Floor(a))
                { ArCols = (int)a; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                break;
            }
            case Mode.ArPolar:
            {
                string ap = text.ToUpperInvariant();
                if (ap == "AS" || (ap.StartsWith("AS") && (ap.Substring(2) == "C" || ap.Substring(2) == "K"
                                                          || ap.Substring(2) == "Y" || ap.Substring(2) == "N")))
                { SetArAssoc(ap); return; }
                // The count must be a whole number from 2 to 1000, and a bare integer is read the
                // same way as N<count>. The fill angle may be negative but must be nonzero and at
                // most 360 in size.
                if (ap.StartsWith("N") && Num(text.Substring(1), out a) && a >= 2 && a <= 1000 && a == Math.Floor(a))
                { ArN = (int)a; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (ap.StartsWith("A") && Num(text.Substring(1), out a) && Math.Abs(a) > 1e-9 && Math.Abs(a) <= 360)
                { ArFill = a; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (ap == "X") { ArRot = !ArRot; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (Num(text, out a) && a >= 2 && a <= 1000 && a == Math.Floor(a))
                { ArN = (int)a; UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                Note("Gõ N<số đối tượng>, A<góc điền>, X — Enter để tạo"); return;
            }
            case Mode.FilFirst:
                // "R" switches to radius entry. A valid radius returns to the first-object prompt.
                if (text.Equals("R", StringComparison.OrdinalIgnoreCase)) { mode = Mode.FilRadius; UpdatePrompt(); return; }
                break;
            case Mode.FilRadius:
                // Zero is accepted as a radius.
                if (Num(text, out a) && a >= 0) { FilletR = a; mode = Mode.FilFirst; UpdatePrompt(); return; }
                Note("Bán kính phải là số ≥ 0"); return;
            case Mode.FurnRot:
                if (Num(text, out a)) { PlaceFurn(a * Math.PI / 180); return; }
                break;
            case Mode.HatchPick:
            {
                string hc = text.ToUpperInvariant();
                // "U" drops the last region and its seed together, keeping the two lists the same
                // length.
                if (hc == "L") { HatchDialogRequested?.Invoke(); return; }
                if (hc == "U") { if (hatchRegions.Count > 0) { hatchRegions.RemoveAt(hatchRegions.Count - 1); hatchSeeds.RemoveAt(hatchSeeds.Count - 1); HatchPreview(); Note("Đã bỏ vùng cuối"); } UpdatePrompt(); return; }
                // "M<n>" takes a pattern index from 1 up to KtPatterns.Count - 1. The angle is
                // recomputed from the previous choice: pattern 1 at π/4 when a standard pattern
                // was active. Choosing one clears HatchStd.
                if (hc.StartsWith("M") && Num(text.Substring(1), out a) && a == Math.Floor(a) && a >= 1 && a < KtPatterns.Count)
                {
                    int pat = (int)a;
                    HatchAngle = KtPatterns.DefaultAngle(HatchStd != null ? 1 : HatchMat, pat, HatchStd != null ? Math.PI / 4 : HatchAngle);
                    HatchMat = pat; HatchStd = null; HatchPreview(); Note("Mẫu " + KtPatterns.Label(HatchMat)); UpdatePrompt(); return;
                }
                if (hc == "AN") { HatchAnno = !HatchAnno; HatchPreview(); Note(HatchAnno ? "Hatch chú thích (annotative) ở " + Annot.Label(DimGen.CannoScale(Ed.Doc)) : "Hatch thường (không chú thích)"); UpdatePrompt(); return; }
                // S<scale> applies only while a standard pattern is active, and it is tested
                // before the name lookup.
                if (HatchStd != null && hc.StartsWith("S") && Num(text.Substring(1), out a) && a > 0) { HatchScale = a; HatchPreview(); Note("Tỉ lệ mẫu " + F(a)); UpdatePrompt(); return; }
                var pm = HatchPatName(hc);
                // Moving from an own pattern to a standard one resets the angle to 0 and the scale
                // to 1. Switching between standard patterns keeps both.
                if (pm != null) { if (HatchStd == null) { HatchAngle = 0; HatchScale = 1; } HatchStd = pm; HatchPreview(); Note("Mẫu " + pm); UpdatePrompt(); return; }
                if (hc.StartsWith("K") && Num(text.Substring(1), out a) && a > 0) { HatchGap = a; HatchPreview(); Note("Khoảng " + F(a)); UpdatePrompt(); return; }
                // G accepts any angle in degrees, including negative ones.
                if (hc.StartsWith("G") && Num(text.Substring(1), out a)) { HatchAngle = a * Math.PI / 180; HatchPreview(); Note("Góc " + F(a) + "°"); UpdatePrompt(); return; }
                // A typed x,y hatches as if the point had been clicked.
                if (ParsePoint(text, out double hx, out double hy, out _)) { HatchAt(hx, hy); return; }
                Note("Gõ M<số> (mẫu Dalmerix), tên mẫu (ANSI31, SOLID…), K<khoảng> / S<tỉ lệ>, G<góc>, AN (chú thích), L (danh sách), U, tọa độ x,y — hoặc bấm điểm trong vùng"); return;
            }
            case Mode.DimAngLoc:
                // "T<text>" sets the dimension text override, trimmed after the T.
                if (text.StartsWith("T", StringComparison.OrdinalIgnoreCase) && text.Length > 1)
                { dimText = text.Substring(1).Trim(); Note("Chữ ghi đè: " + dimText + " (<> = số đo)"); UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                break;
            case Mode.DimRadLoc:
                if (text.StartsWith("T", StringComparison.OrdinalIgnoreCase) && text.Length > 1)
                { dimText = text.Substring(1).Trim(); Note("Chữ ghi đè: " + dimText + " (<> = số đo)"); UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                break;
            case Mode.DimLoc:
            {
                string k = text.ToUpperInvariant();
                // The horizontal, vertical and rotated forms apply only to linear dimensions and
                // are measured from the UCS angle. The text override works for every kind.
                if (dimKind == "LIN" && (k == "N" || k == "H")) { dimRot = Ucs.Ang; Note("Kích thước ngang"); UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (dimKind == "LIN" && (k == "D" || k == "V")) { dimRot = Ucs.Ang + Math.PI / 2; Note("Kích thước đứng"); UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (dimKind == "LIN" && (k.StartsWith("X") || k.StartsWith("R")) && Num(text.Substring(1), out a))
                { dimRot = a * Math.PI / 180 + Ucs.Ang; Note("Kích thước xoay " + F(a) + "°"); UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                if (k.StartsWith("T") && text.Length > 1)
                { dimText = text.Substring(1).Trim(); Note("Chữ ghi đè: " + dimText + " (<> = số đo)"); UpdatePrompt(); OverlayChanged?.Invoke(); return; }
                break;
            }
            case Mode.DimNext:                               // dim series continue prompt
                // Undo removes the newest dimension and pops it from the series. dimLast falls
                // back to the previous one in the series, or else to the earlier dimLast if it is
                // still in this document. If that is unusable, the prompt returns to base
                // selection.
                if (text.Equals("U", StringComparison.OrdinalIgnoreCase))
                {
                    if (dimSeries.Count == 0) { Note("Chưa có DIM nào trong lượt này"); return; }
                    Ed.Undo();
                    dimSeries.RemoveAt(dimSeries.Count - 1);
                    dimLast = dimSeries.Count > 0 ? dimSeries[^1]
                           : (dimLast?.Document == Ed.Doc ? dimLast : null);
                    if (!DimUsable(dimLast)) mode = Mode.DimSelBase;
                    Note("Đã bỏ DIM vừa vẽ");
                    gripsDirty = true; UpdatePrompt(); OverlayChanged?.Invoke();
                    return;
                }
                break;
            case Mode.PlNext:
                if (text.Equals("C", StringComparison.OrdinalIgnoreCase))   // close the run
                {
                    // Closing needs three vertices, and the point list is emptied once the
                    // polyline exists.
                    if (plPts.Count >= 3)
                    {
                        var plc = Ed.AddPolyline(plPts, closed: true); plPts.Clear();
                        Note("Đã vẽ đa tuyến khép kín " + plc.Vertices.Count + " đỉnh");
                        Finish();
                    }
                    else Note("Cần ít nhất 3 đỉnh để khép kín");
                    return;
                }
                if (text.Equals("U", StringComparison.OrdinalIgnoreCase))   // undo last vertex
                {
                    // Undo always keeps the first vertex.
                    if (plPts.Count > 1) { plPts.RemoveAt(plPts.Count - 1); rbX = plPts[^1].X; rbY = plPts[^1].Y; UpdatePrompt(); Refresh(); }
                    return;
                }
                break;
        }

        // A point typed at an object prompt picks there as a click does.
        if (PickMode && ParsePoint(text, out double kx, out double ky, out _)) { PickAt(kx, ky); return; }
        // Osnap and angle overrides are tried before coordinates. A parse failure shows the
        // message returned by ParsePoint and keeps the prompt.
        if (PointMode)
        {
            // A command is waiting for a point.
            if (OsnapOverride(text)) return;
            if (AngleOverride(text)) return;
            if (ParsePoint(text, out double px2, out double py2, out string em))
            {
                Accept(px2, py2); return;
            }
            Note(em!);  return;
        }

        // Command window: leading "_", "." and "-" prefixes are AutoCAD
        // command syntax; unknown headwords end in an error line instead
        // of a silent pass.
        if (mode == Mode.Idle)
        {
            // Prefixes are stripped only in Idle, so prompts inside commands see the text
            // unchanged.
            text = StripCmdPrefix(text);
        }
        // AutoLISP in the command prompt: "(expr)" or "!expr" evaluates via
        // the LISP engine.
        if (mode == Mode.Idle && (text.StartsWith("(") || (text.StartsWith("!") && text.Length > 1)))
        {
            // "(+ 1 2)" is passed whole, while "!x" passes "x". The expression is captured for the
            // script run.
            string expr = text.StartsWith("!") ? text.Substring(1) : text;
            StartScript(new ScriptCmds.Def { Id = "LISPEXPR", Label = "LISP",
                Run = c => Lisp.LispRun.RunExpr(c, expr) });
            return;
        }
        // Assistant: a leading "?" or a typed sentence that is no command
        // runs the AI agent, unless the drawing has the assistant switched off.
        if (mode == Mode.Idle && (text.StartsWith("?") && text.Length > 1
                                    || (!NoAssistant && Alias(text) == null && Assistant.LooksLikeSentence(text))))
        {
            // A "?" prefix always goes to the assistant. Without it, the text must not be a known
            // alias, and the assistant must not be turned off.
            string sen = text.StartsWith("?") ? text.Substring(1).Trim() : text;
            StartScript(new ScriptCmds.Def { Id = "TROLY", Label = "TRỢ LÝ",
                Run = c => ScriptCmds.AssistRun(c, sen, true) });
            return;
        }
        // Unknown text ends in a note. It names the command when the text is recognised as a
        // command of the other program, otherwise it reports an unknown command.
        string? cmd = Alias(text);
        if (cmd == null)
        {
            string? acad = AcadPgp.On ? AcadPgp.Command(text) : null;
            // Falls back to the text itself, upper-cased, as the command name.
            if (acad == null && AcadPgp.IsAcadCommand(text)) acad = text.Trim().ToUpperInvariant();
            Note(acad != null
                ? "Lệnh AutoCAD \"" + acad + "\" chưa có trong Lorlefen — F1: danh sách lệnh"
                : "Không biết lệnh \"" + text + "\" — F1: danh sách lệnh");
            return;
        }
        // startDash lets the command see the dash form while it starts. finally clears it even
        // when Start throws.
        startDash = text.Trim().StartsWith("-");
        try { Start(cmd); }
        finally { startDash = false; }
    }

    /// <summary>Leading run of capitals and digits of a mixed-case word,
    /// or null when the word has no lower-case letter or no such run.</summary>
    public static string? AcadKey(string word)
    {
        // Lower-case letters before the run are skipped. Collection stops at the first other
        // character after the run, so "ZoomIn" gives "Z", "3DOrbit" gives "3DO", and
        // all-lower-case "line" gives null.
        if (string.IsNullOrEmpty(word) || !word.Any(char.IsLower)) return null;
        var k = new System.Text.StringBuilder();
        bool done = false;
        foreach (char c in word)
        {
            if (char.IsUpper(c) || char.IsDigit(c)) { k.Append(c); done = true; }
            else if (done) break;
        }
        return k.Length > 0 ? k.ToString() : null;
    }

    /// <summary>Strips leading "_", "." and "-" command prefixes when a letter
    /// follows, keeping a single "-" if there was one (".line"→"line", "-_txt"→"-txt").</summary>
    public static string StripCmdPrefix(string t)
    {
        // Returns at once when the first character is not a prefix character.
        if (string.IsNullOrEmpty(t) || (t[0] != '_' && t[0] != '.' && t[0] != '-')) return t;
        int i = 0; bool dash = false;
        // Consumes every prefix character and remembers whether any was a dash. So "_.line"
        // becomes "line" and "--x" becomes "-x", while "-5" and "---" come back unchanged.
        while (i < t.Length && (t[i] == '_' || t[i] == '.' || t[i] == '-')) { if (t[i] == '-') dash = true; i++; }
        if (i >= t.Length || !char.IsLetter(t[i])) return t;
        return (dash ? "-" : "") + t.Substring(i);
    }
}
