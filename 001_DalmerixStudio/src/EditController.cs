/*
 * Handles part of the editor's keyboard replies and its on-canvas overlays. It parses option
 * keywords for text justification, text style and dimension placement, and it computes the live
 * measurement text for a dimension being placed. It also draws constraint glyphs, alignment locks,
 * equal-constraint marks and pins over the drawing. Overlay data is cached against Stamp() and the
 * selection, so AlignLocksNow and PinnedNow rebuild only after an edit, an undo or redo, or a
 * selection change. DrawAlignLocks refills the paired box and hit lists each frame. AlignLockClick
 * tests clicks against those lists, so a click acts on what was last drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio
{
    public sealed partial class EditController
    {
        public event Action PlotDialogRequested;
        public event Action HatchDialogRequested;
        public DoorSample FurnSample { get; private set; }
        public event Action FurnDialogRequested;
        /// <summary>
        /// A mode not named in this list counts as not picking, unless the script pick flag is set.
        /// </summary>
        private bool PickMode => ScriptPickMode || mode == Mode.OffPick || mode == Mode.TrimPick || mode == Mode.ExtPick
            || mode == Mode.FilFirst || mode == Mode.FilSecond || mode == Mode.DimPick || mode == Mode.DimSelBase
            || mode == Mode.MaSrc || mode == Mode.MaDest || mode == Mode.DimArcPick || mode == Mode.DimAngPick1 || mode == Mode.DimAngPick2;
        public DoorSample DoorSample { get; private set; }
        public DoorOpts DoorOpts { get; private set; }
        public event Action<int> DoorDialogRequested;
        public CadEditor Ed { get; private set; }
        public event Action StateChanged;
        public event Action SelectionChanged;
        public event Action OverlayChanged;
        public event Action ZoomExtentsRequested;
        public event Action<List<string>, string, Action<string>> GripMenuRequested;
        public event Action<Entity> EditTextRequested;
        public event Action<Entity> SiteNoteRequested;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the three Script conditions form one group: script
        /// mode with a pending raw text question.
        /// </summary>
        public bool WantsRawText => mode == Mode.TxtContent || mode == Mode.Script && ask != null && ask.Kind == AskKind.Text && ask.Raw;

        public string LiveText
        {
            get { return liveText; }
            set
            {
                // Null is stored as an empty string, so the getter never returns null. The overlay
                // is refreshed only in text content and script modes.
                liveText = value ?? "";
                if (mode == Mode.TxtContent || mode == Mode.Script) OverlayChanged?.Invoke();
            }
        }

        public static bool Rollover
        {
            // Any nonzero SelPreview reads as true, even a value other than the 3 this setter
            // stores.
            get { return SelPreview != 0; }
            set { SelPreview = value ? 3 : 0; }
        }

        private static string TxtJustName()
        {
            // Single-letter codes map to words. Two-letter codes such as "TL" fall through and are
            // returned as stored.
            switch (txtJust) { case "L": return "Left"; case "C": return "Center"; case "R": return "Right"; case "A": return "Align"; case "M": return "Middle"; case "F": return "Fit"; default: return txtJust; }
        }
        /// <summary>
        /// Returns true when the reply was consumed as a justify or style option, and false when
        /// the caller should handle it some other way.
        /// </summary>
        private bool TextJustSubmit(string text)
        {
            // Leading underscores are stripped and the text is upper-cased, so "_center" becomes
            // "CENTER".
            string u = text.Trim().TrimStart('_').ToUpperInvariant();
            if (txtAsk == "J")
            {
                // Full words map to their letter codes. Anything else, including two-letter codes,
                // is checked exactly as typed.
                string m = u == "LEFT" ? "L" : u == "CENTER" ? "C" : u == "RIGHT" ? "R" : u == "ALIGN" ? "A" : u == "MIDDLE" ? "M" : u == "FIT" ? "F" : u;
                // An invalid reply leaves txtAsk at "J", so the question stays open. It still
                // returns true, so the reply is not used as anything else.
                if (Array.IndexOf(JustKeys, m) < 0) { Note(Lang.En ? "Invalid option keyword." : "Căn lề không hợp lệ"); return true; }
                txtJust = m; txtAsk = null; UpdatePrompt(); return true;
            }
            if (txtAsk == "S")
            {
                // "?" lists every style name in the document and keeps the question open.
                if (u == "?") { Note(string.Join(", ", Ed.Doc.TextStyles.Select(t => t.Name))); return true; }
                // The lookup uses the trimmed original text rather than the upper-cased copy. On
                // failure txtAsk stays "S", so the user can try again.
                if (Ed.Doc.TextStyles.TryGetValue(text.Trim(), out var sty)) { Ed.ChosenTextStyle = sty; txtAsk = null; UpdatePrompt(); }
                else Note((Lang.En ? "Cannot find text style " : "Không có kiểu chữ ") + text.Trim());
                return true;
            }
            // Another question is pending, so this reply is not treated as an option here.
            if (txtAsk != null) return false;
            if (u == "J" || u == "JUSTIFY") { txtAsk = "J"; UpdatePrompt(); return true; }
            if (u == "S" || u == "STYLE") { txtAsk = "S"; UpdatePrompt(); return true; }
            // Only two-letter codes are accepted without the J question. For example, "MC" sets
            // the justification at once, while a bare "C" does not.
            if (Array.IndexOf(JustKeys, u) >= 0 && u.Length == 2) { txtJust = u; UpdatePrompt(); return true; }
            return false;
        }
        /// Sau khi có cỡ chữ: nếu đã có điểm thứ hai thì lấy góc theo hai điểm, không thì hỏi góc.
        private void TxtAfterHeight() { if (txtHasP2) StartContent(Math.Atan2(txtY2 - txtY, txtX2 - txtX)); else { mode = Mode.TxtRot; UpdatePrompt(); } }

        internal static SkiaSharp.SKColor AreaFill(bool crossing)
        {
            // When area highlighting is off, a transparent colour is returned. Otherwise the
            // crossing or window colour is used, with the shared opacity.
            if (!SelArea) return SKColors.Transparent;
            return AreaFillOf(crossing ? CrossingAreaColor : WindowAreaColor, SelAreaOpacity);
        }

        /// Đặt căn lề cho chữ theo txtJust; điểm căn là điểm thứ hai nếu có.
        private void TxtJustify(TextEntity te)
        {
            if (txtJust == "L") return;                                 // L là mặc nhiên
            TextHorizontalAlignment h = TextHorizontalAlignment.Left;
            TextVerticalAlignmentType v = TextVerticalAlignmentType.Baseline;
            switch (txtJust)
            {
                case "C": h = TextHorizontalAlignment.Center; break;
                case "R": h = TextHorizontalAlignment.Right; break;
                case "M": h = TextHorizontalAlignment.Middle; break;
                case "A": h = TextHorizontalAlignment.Aligned; break;
                case "F": h = TextHorizontalAlignment.Fit; break;
                default:
                    // Two-letter codes are split: the second letter picks the horizontal alignment
                    // (L, C, else Right) and the first picks the vertical (T, M, else Bottom). For
                    // example, "BR" gives Right and Bottom, and "ML" gives Left and Middle.
                    h = txtJust[1] == 'L' ? TextHorizontalAlignment.Left
                      : txtJust[1] == 'C' ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Right;
                    v = txtJust[0] == 'T' ? TextVerticalAlignmentType.Top
                      : txtJust[0] == 'M' ? TextVerticalAlignmentType.Middle : TextVerticalAlignmentType.Bottom;
                    break;
            }
            te.HorizontalAlignment = h; te.VerticalAlignment = v;
            // The alignment point is the second picked point when there is one, otherwise the
            // insertion point.
            te.AlignmentPoint = txtHasP2 ? new XYZ(txtX2, txtY2, 0) : new XYZ(txtX, txtY, 0);
        }

        /// Số đo hiện tại của kích thước đang đặt (thay cho <>), hoặc "<>" nếu chưa đo được.
        private string DimMeasureText()
        {
            try
            {
                double len;
                // A radius is doubled for the "DIA" kind, so radR 2.5 shows as 5.
                if (mode == Mode.DimRadLoc) len = dimKind == "DIA" ? 2 * radR : radR;
                else if (mode == Mode.DimLoc)
                {
                    double dx = dimB.X - dimA.X, dy = dimB.Y - dimA.Y;
                    if (dimKind == "LIN")
                    {
                        // With no rotation chosen, a linear dimension is horizontal when |dx| >=
                        // |dy| and vertical otherwise. Its length is the projection of AB onto
                        // that direction. For A(0,0) and B(3,4), rr is π/2 and the length is 4,
                        // while other kinds use the straight distance, 5.
                        double rr = dimRot ?? (Math.Abs(dx) >= Math.Abs(dy) ? 0 : Math.PI / 2);
                        len = Math.Abs(dx * Math.Cos(rr) + dy * Math.Sin(rr));
                    }
                    else len = Math.Sqrt(dx * dx + dy * dy);
                }
                else return "<>";
                // Up to two decimals in invariant culture: 4.126 becomes "4.13" and 4 becomes "4".
                // Any other mode, including angular placement, returns "<>".
                return len.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return "<>"; }
        }

    /// <summary>
    /// Returns true when the reply was used as a dimension option. Outside the live placement
    /// modes, only "S" in DimNext is handled.
    /// </summary>
    bool DimAcadSubmit(string text)
        {
            bool live = mode == Mode.DimLoc || mode == Mode.DimRadLoc || mode == Mode.DimAngLoc;
            if (mode == Mode.DimNext && string.Equals(text, "S", StringComparison.OrdinalIgnoreCase)) { mode = Mode.DimSelBase; UpdatePrompt(); return true; }
            if (!live) return false;
            if (dimAsk == "T")
            {
                // While the T question is pending, the whole reply becomes the dimension text,
                // without upper-casing or trimming.
                dimText = text; dimAsk = null; UpdatePrompt(); OverlayChanged?.Invoke();
                return true;
            }
            if (dimAsk == "R")
            {
                // The angle is read in degrees and offset by the UCS angle. For example, 90 with
                // Ucs.Ang 0 gives π/2. A non-number keeps the R question open.
                if (Num(text, out double a)) { dimRot = a * Math.PI / 180 + Ucs.Ang; dimAsk = null; UpdatePrompt(); OverlayChanged?.Invoke(); }
                else Note("Requires valid numeric angle or second point.");
                return true;
            }
            string u = text.ToUpperInvariant();
            // T and M both open the text question.
            if (u == "T" || u == "M") { dimAsk = "T"; UpdatePrompt(); return true; }
            // Rotation is offered only for linear dimensions in DimLoc, the only case where
            // DimMeasureText uses dimRot.
            if (u == "R" && mode == Mode.DimLoc && dimKind == "LIN") { dimAsk = "R"; UpdatePrompt(); return true; }
            // A and Q are consumed with a note, so they are not passed on as other input.
            if (u == "A" || u == "Q") { Note(Lang.En ? "This option is not available yet in Lorlefen." : "Tùy chọn này Lorlefen chưa có."); return true; }
            return false;
        }

        private bool DimAcadEnter()
        {
            if (dimAsk != null)
            {
                // Enter on the text question clears dimText, so the measured value is used again.
                // Enter on the rotation question keeps any earlier dimRot.
                if (dimAsk == "T") dimText = null;
                dimAsk = null; UpdatePrompt();
                return true;
            }
            // Enter in DimNext has the same effect as typing "S".
            if (mode == Mode.DimNext) { mode = Mode.DimSelBase; UpdatePrompt(); return true; }
            return false;
        }

        /// <summary>
        /// Mixes the scene version, undo and redo counts, and the undo name's hash into one int. An
        /// edit, undo or redo normally changes it, which invalidates the overlay caches keyed on
        /// it.
        /// </summary>
        int Stamp() => Ed.Cs.Scene.Version * 31 + Ed.UndoCount * 1000003 + Ed.RedoCount * 7919 + (Ed.UndoName ?? "").GetHashCode();

        /// <summary>
        /// Box lists and hit lists are cleared together so their indices stay paired.
        /// </summary>
        void ClearAlignOverlay() { lockBoxes.Clear(); lockHits.Clear(); eqBoxes.Clear(); eqHits.Clear(); pinBoxes.Clear(); pinHits.Clear(); }

        /// Tập thực thể đang ghim, nhớ đệm theo Stamp và tài liệu.
        internal HashSet<Entity> PinnedNow()
        {
            if (Ed == null) return null;
            int st = Stamp();
            // The cache is reused only when both the stamp and the document object match.
            if (st == pinnedVer && ReferenceEquals(pinnedDoc, Ed.Doc)) return pinnedAll;
            // The cache is reset before loading, so a failure leaves null rather than a stale set.
            pinnedVer = st; pinnedDoc = Ed.Doc; pinnedAll = null;
            try
            {
                var set = KtPin.PinnedSet(Ed.Doc);
                // An empty set is stored as null, so callers only need to check for null.
                if (set.Count > 0) pinnedAll = set;
            }
            catch (Exception ex) { ErrorHook?.Invoke("pin", ex); }
            return pinnedAll;
        }

        /// Các khóa ràng buộc ăn vào vùng đang chọn: (khóa, mặt mục tiêu).
        internal List<Tuple<AlignLock, AlignFace>> AlignLocksNow()
        {
            // Overlays appear only when idle, with 1 to 20 entities selected, outside block
            // editing and in model space. Otherwise all three caches are dropped.
            if (Ed == null || mode != Mode.Idle || Ed.Selection.Count == 0 || Ed.Selection.Count > 20
                || Ed.BlockEdit != null || !ReferenceEquals(Ed.Space, Ed.Doc.ModelSpace))
            { eqCache = null; pinCache = null; lockSelKey = null; return null; }
            int st = Stamp();
            // The key lists hex handles in selection order. The same entities selected in a
            // different order give a different key and force a rebuild.
            string key = string.Join(",", Ed.Selection.Select(e => e.Handle.ToString("X")));
            if (st == lockVer && key == lockSelKey) return lockCache;
            // All three caches are reset before rebuilding. eqCache and pinCache are filled here
            // as side effects and read later by DrawAlignLocks.
            lockVer = st; lockSelKey = key; lockCache = null; eqCache = null; pinCache = null;
            try
            {
                var doc = Ed.Doc;
                var locks = KtAlign.Load(doc);
                // Selected entities are mapped to their owners and compared by reference, so
                // selecting a part counts as selecting its owner.
                var selOwn = new HashSet<Entity>(Ed.Selection.Select(e => KtAlign.Owner(doc, e)),
                    ReferenceEqualityComparer.Instance);
                // The model is built lazily, only when a lock or EQ actually needs face geometry.
                KtModel model = null;
                var hits = new List<Tuple<AlignLock, AlignFace>>();
                for (int i = 0; i < locks.Count; i++)
                {
                    var l = locks[i];
                    if (KtAlignZ.IsZ(l)) continue;
                    Entity source = KtAlign.RefEntity(doc, l);
                    Entity target = KtAlign.TgtEntity(doc, l);
                    // A lock is kept when its target, or its source, is owned by the selection. A
                    // lock whose target entity cannot be found is skipped.
                    if (target == null || (!selOwn.Contains(target) && (source == null || !selOwn.Contains(source)))) continue;
                    if (model == null) model = KtModel.Build(doc);
                    var tf = KtAlign.FaceOf(doc, model, target, l.TgtDesc);
                    if (tf != null) hits.Add(Tuple.Create(l, tf));
                }
                lockCache = hits;
                var eqs = new List<Tuple<AlignEq, List<AlignFace>>>();
                foreach (var own in selOwn)
                    foreach (var eq in KtAlign.EqOf(doc, own))
                    {
                        if (eqs.Any(t => KtAlign.SameEq(t.Item1, eq))) continue;   // chọn cả hai thì hiện một
                        if (model == null) model = KtModel.Build(doc);
                        var faces = KtAlign.EqFaces(doc, model, eq);
                        if (faces != null) eqs.Add(Tuple.Create(eq, faces));
                    }
                eqCache = eqs;
                var pset = PinnedNow();
                // Only selected owners that are also pinned get a pin icon.
                if (pset != null) pinCache = selOwn.Where(pset.Contains).ToList();
            }
            catch (Exception ex) { ErrorHook?.Invoke("alignlock", ex); }  // khung hình không được phép rơi
            return lockCache;
        }

        /// Vẽ ký hiệu ràng buộc và nhãn kích thước ràng buộc.
        void DrawConstraints(SKCanvas c, ViewXf v)
        {
            if (Ed == null || !Constraints.Any(Ed.Doc)) return;
            // Both toggles are on unless the stored value is exactly "0".
            bool showVis = TorvoLia.UiMem.Get("rb_show") != "0";
            bool showDim = TorvoLia.UiMem.Get("rb_dim") != "0";
            if (!showVis && !showDim) return;
            List<Constraints.Cons> all;
            // If the constraints fail to load, the layer is skipped silently so drawing continues.
            try { all = Constraints.Load(Ed.Doc); } catch { return; }
            if (all.Count == 0 || all.Count > 3000) return;
            var doc = Ed.Doc;
            // Counts glyphs per 4-pixel screen cell, so glyphs whose anchors fall in the same cell
            // are laid side by side rather than on top of each other.
            var pileAnchor = new Dictionary<long, int>();
            using (var st = SceneRenderer.StrokePaint())
            using (var fl = SceneRenderer.FillPaint())
            using (var f = SceneRenderer.NewFont())
            {
                f.Size = 11; st.StrokeWidth = 1f;
                foreach (var cn in all)
                {
                    if (cn.IsDim)
                    {
                        if (!showDim) continue;
                        // The label is name=value rounded to 3 decimals, with a degree sign for
                        // "DAN". When an expression exists, it replaces the value.
                        string txt = cn.Name + "=" + (cn.Type == "DAN" ? Math.Round(cn.V, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + "°" : Math.Round(cn.V, 3).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        if (cn.Expr.Length > 0) txt = cn.Name + "=" + cn.Expr;
                        float mx, my;
                        // These kinds draw a line between two referenced points. "DH" flattens it
                        // to the first point's height, and "DV" makes it vertical through the
                        // first point's x.
                        if (cn.Type == "DA" || cn.Type == "DH" || cn.Type == "DV")
                        {
                            var p1 = Constraints.PointOf(doc, cn.Refs[0]);
                            var p2 = Constraints.PointOf(doc, cn.Refs[1]);
                            if (p1 == null || p2 == null) continue;
                            float x1 = v.Sx(p1.Value.X), y1 = v.Sy(p1.Value.Y), x2 = v.Sx(p2.Value.X), y2 = v.Sy(p2.Value.Y);
                            if (cn.Type == "DH") y2 = y1; else if (cn.Type == "DV") x2 = x1;
                            st.Color = new SKColor(120, 170, 220, 200);
                            c.DrawLine(x1, y1, x2, y2, st);
                            mx = (x1 + x2) / 2; my = (y1 + y2) / 2 - 4;
                        }
                        else
                        {
                            // Other dimension kinds place their label at the anchor of their last
                            // reference.
                            var a = Constraints.Anchor(doc, cn.Refs[cn.Refs.Count - 1]);
                            if (a == null) continue;
                            mx = v.Sx(a.Value.X); my = v.Sy(a.Value.Y) - 4;
                        }
                        float w = f.MeasureText(txt, null);
                        fl.Color = new SKColor(30, 40, 52, 210);
                        // The dark background is the text width plus 3 px of padding on each side.
                        c.DrawRect(new SKRect(mx - w / 2 - 3, my - 12, mx + w / 2 + 3, my + 3), fl);
                        fl.Color = new SKColor(150, 200, 255);
                        c.DrawText(txt, mx, my, SKTextAlign.Center, f, fl);
                        continue;
                    }
                    // Types without an entry in ConsGlyph draw no glyph.
                    if (!showVis || !ConsGlyph.TryGetValue(cn.Type, out var glyph)) continue;
                    foreach (var r in cn.Refs)
                    {
                        var a = Constraints.Anchor(doc, r);
                        if (a == null) continue;
                        float x = v.Sx(a.Value.X), y = v.Sy(a.Value.Y);
                        // Type "C" also gets a filled square at its point. Because of the break
                        // below, only its first resolvable reference is drawn.
                        if (cn.Type == "C")
                        {
                            fl.Color = new SKColor(80, 150, 255);
                            c.DrawRect(new SKRect(x - 3, y - 3, x + 3, y + 3), fl);
                        }
                        // x and y are rounded to 4-pixel cells and packed into one key. For
                        // example, anchors at (100,48) and (101,49) share the cell (25,12), so the
                        // second glyph is shifted.
                        long pk = ((long)Math.Round(x / 4)) << 32 ^ (long)Math.Round(y / 4);
                        pileAnchor.TryGetValue(pk, out int k);
                        pileAnchor[pk] = k + 1;
                        // Each further glyph in the same cell moves 16 px to the right.
                        float bx = x + 6 + 16 * k, by = y + 6;
                        fl.Color = new SKColor(70, 80, 96, 220);
                        c.DrawRect(new SKRect(bx, by, bx + 15, by + 14), fl);
                        fl.Color = SKColors.White;
                        c.DrawText(glyph, bx + 7.5f, by + 11, SKTextAlign.Center, f, fl);
                        if (cn.Type == "C") break;
                    }
                }
            }
        }
        /// Vẽ nhãn khóa căn, ràng buộc hình học (EQ) và ghim cho vùng đang chọn.
        void DrawAlignLocks(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl)
        {
            // The boxes are rebuilt on every call, so the click lists always match the latest
            // frame.
            ClearAlignOverlay();
            // This call also refreshes eqCache and pinCache, so it must come before they are read
            // below.
            var hits = AlignLocksNow();
            using (var eff = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0))
            {
                if (hits != null) foreach (var hit in hits)
                {
                    var face = hit.Item2;
                    float mx = v.Sx(face.X0), my = v.Sy(face.Y0), nx = v.Sx(face.X1), ny = v.Sy(face.Y1);
                    st.Color = LockCol; st.StrokeWidth = 1.5f; st.PathEffect = eff;
                    c.DrawLine(mx, my, nx, ny, st); st.PathEffect = null;
                    // The lock icon sits 30% along the face, 12 px out along the normal (-dy,
                    // dx)/length. For a face from (0,0) to (100,0) that is (30,12). A zero-length
                    // face uses (0,-1).
                    float px = mx + (nx - mx) * 0.30f, py = my + (ny - my) * 0.30f;
                    float dx = nx - mx, dy = ny - my, dl = (float)Math.Sqrt(dx * dx + dy * dy);
                    float ox = dl > 1e-3f ? -dy / dl : 0, oy = dl > 1e-3f ? dx / dl : -1;
                    float cx = px + ox * 12, cy = py + oy * 12;
                    var padLock = new SKRect(cx - 8, cy - 10, cx + 8, cy + 9);
                    fl.Color = new SKColor(18, 32, 48, 235);
                    c.DrawRoundRect(padLock, 3, 3, fl);
                    st.Color = LockCol; st.StrokeWidth = 1.6f;
                    var body = new SKRect(cx - 5, cy - 2, cx + 5, cy + 6);
                    fl.Color = LockCol; c.DrawRect(body, fl);
                    st.Color = LockCol;
                    // Draws the shackle as a half-circle arc above the filled body.
                    using (var sh = new SKPath()) { sh.MoveTo(cx - 3, cy - 2); sh.LineTo(cx - 3, cy - 5); sh.ArcTo(new SKRect(cx - 3, cy - 8, cx + 3, cy - 2), 180, 180, false); sh.LineTo(cx + 3, cy - 2); c.DrawPath(sh, st); }
                    // The box and its lock are added together, keeping the lists index-aligned for
                    // AlignLockClick.
                    lockBoxes.Add(padLock); lockHits.Add(hit.Item1);
                }
                if (eqCache != null) foreach (var t in eqCache)
                {
                    var faces = t.Item2;
                    // Vẽ từng mặt rời: mặt luôn THẲNG (đoạn thẳng), KHÔNG phụ thuộc hướng đường.
                    st.Color = EqCol; st.StrokeWidth = 1.5f; st.PathEffect = eff;
                    foreach (var fc in faces) c.DrawLine(v.Sx(fc.X0), v.Sy(fc.Y0), v.Sx(fc.X1), v.Sy(fc.Y1), st);
                    st.PathEffect = null;
                    // A thin connector joins the midpoints of the first and last faces, and the EQ
                    // tag sits 14 px above its middle.
                    var f0 = faces[0]; var f1 = faces[faces.Count - 1];
                    float x1 = v.Sx((f0.X0 + f0.X1) / 2), y1 = v.Sy((f0.Y0 + f0.Y1) / 2);
                    float x2 = v.Sx((f1.X0 + f1.X1) / 2), y2 = v.Sy((f1.Y0 + f1.Y1) / 2);
                    st.StrokeWidth = 1f; c.DrawLine(x1, y1, x2, y2, st);
                    float ex = (x1 + x2) / 2, ey = (y1 + y2) / 2 - 14;
                    var padEq = new SKRect(ex - 14, ey - 9, ex + 14, ey + 9);
                    fl.Color = new SKColor(18, 40, 28, 235);
                    c.DrawRoundRect(padEq, 3, 3, fl);
                    using (var f = new SKPaint { IsAntialias = true, Color = EqCol })
                    using (var fe = new SKFont(SKTypeface.Default, 12, 1, 0) { Embolden = true })
                        c.DrawText("EQ", ex, ey + 4.5f, SKTextAlign.Center, fe, f);
                    eqBoxes.Add(padEq); eqHits.Add(t.Item1);
                }
            }
            if (pinCache != null) foreach (var e in pinCache)
            {
                // Builds the screen-independent bounding box of the entity's primitives. A
                // primitive with Bx0 > Bx1 has no bounds and is skipped.
                double ex0 = double.MaxValue, ey0 = double.MaxValue, ex1 = double.MinValue, ey1 = double.MinValue;
                foreach (var pr in Index.PrimsOf(e))
                {
                    if (pr.Bx0 > pr.Bx1) continue;
                    if (pr.Bx0 < ex0) ex0 = pr.Bx0; if (pr.By0 < ey0) ey0 = pr.By0;
                    if (pr.Bx1 > ex1) ex1 = pr.Bx1; if (pr.By1 > ey1) ey1 = pr.By1;
                }
                // An entity with no bounded primitive gets no pin icon.
                if (ex0 > ex1) continue;
                // The pin is drawn 10 px off the screen point of the box's maximum corner.
                float px = v.Sx(ex1) + 10, py = v.Sy(ey1) - 10;
                var pad = new SKRect(px - 9, py - 9, px + 9, py + 9);
                fl.Color = new SKColor(48, 22, 22, 235);
                c.DrawRoundRect(pad, 3, 3, fl);
                st.Color = PinCol; st.StrokeWidth = 1.8f;
                c.DrawLine(px - 5, py + 5, px, py, st);
                fl.Color = PinCol;
                c.DrawCircle(px + 2, py - 2, 4, fl);
                pinBoxes.Add(pad); pinHits.Add(e);
            }
        }

    private bool AlignLockClick(double x, double y)
        {
            if (lockBoxes.Count == 0 && eqBoxes.Count == 0 && pinBoxes.Count == 0) return false;
            // Boxes are stored unscaled, so the click is divided by drawS, with 1 used when drawS
            // is not positive. For example, drawS 2 maps a click at (200,100) to (100,50).
            double s = drawS > 0 ? drawS : 1;
            double px = x / s, py = y / s;
            // A 2-pixel margin around each box makes small icons easier to hit.
            Func<SKRect, bool> hit = b => px >= b.Left - 2 && px <= b.Right + 2 && py >= b.Top - 2 && py <= b.Bottom + 2;
            for (int i = 0; i < pinBoxes.Count && i < pinHits.Count; i++) if (hit(pinBoxes[i]))   // ghim trước: nhỏ hơn, dễ lấn
            {
                var pe = pinHits[i];
                string name = KtPin.WhatOf(Ed.Doc, pe);
                KtPin.Unpin(Ed, new Entity[] { pe });
                // Setting the versions to -1 forces both caches to rebuild on the next frame.
                lockVer = -1; pinnedVer = -1; gripsDirty = true;
                ScriptNote("Đã bỏ ghim: " + name);
                OverlayChanged?.Invoke(); StateChanged?.Invoke();
                return true;
            }
            for (int i = 0; i < eqBoxes.Count && i < eqHits.Count; i++) if (hit(eqBoxes[i]))
            {
                var eg = eqHits[i];
                string d0 = KtAlign.DescribeEq(Ed.Doc, eg);
                KtAlign.RemoveEq(Ed, eg);
                // Only the lock cache is invalidated, but it rebuilds eqCache and pinCache at the
                // same time.
                lockVer = -1;
                ScriptNote("Đã bỏ " + d0);
                OverlayChanged?.Invoke(); StateChanged?.Invoke();
                return true;
            }
            for (int i = 0; i < lockBoxes.Count && i < lockHits.Count; i++)
            {
                var box = lockBoxes[i]; if (!hit(box)) continue; var target = lockHits[i];
                var doc = Ed.Doc;
                string d = KtAlign.Describe(doc, target);
                var locks = KtAlign.Load(doc);
                // Every stored lock with the same target handle, target face and reference face is
                // removed, so duplicates go together.
                locks.RemoveAll(l => l.TgtH == target.TgtH && l.TgtDesc == target.TgtDesc && l.RefDesc == target.RefDesc);
                // Begin and End wrap the save as one named undo step, and End runs even if Save
                // throws.
                Ed.Begin("Bỏ khóa căn");
                try { KtAlign.Save(Ed, locks); } finally { Ed.End(); }
                lockVer = -1;
                ScriptNote("Đã bỏ khóa căn: " + d);
                OverlayChanged?.Invoke(); StateChanged?.Invoke();
                return true;
            }

            // No icon was hit, so the click falls through to normal handling.
            return false;
        }

        /// Hình hộp vẽ của từng khóa (hệ đo của ảnh đã gửi) — để test bắn trúng vào đúng hình đang vẽ.
        internal List<Tuple<AlignLock, SKRect>> AlignLockBoxesForTest()
        {
            // Multiplying by drawS undoes the division in AlignLockClick, giving the boxes in the
            // same units as the clicks.
            double s = drawS > 0 ? drawS : 1;
            var list = new List<Tuple<AlignLock, SKRect>>();
            for (int i = 0; i < lockBoxes.Count && i < lockHits.Count; i++)
            {
                var b = lockBoxes[i];
                list.Add(Tuple.Create(lockHits[i], new SKRect((float)(b.Left * s), (float)(b.Top * s), (float)(b.Right * s), (float)(b.Bottom * s))));
            }
            return list;
        }
        internal List<SKRect> EqBoxesForTest()
        {
            double s = drawS > 0 ? drawS : 1;
            return eqBoxes.Select(b => new SKRect((float)(b.Left * s), (float)(b.Top * s), (float)(b.Right * s), (float)(b.Bottom * s))).ToList();
        }
        internal List<SKRect> PinBoxesForTest()
        {
            double s = drawS > 0 ? drawS : 1;
            return pinBoxes.Select(b => new SKRect((float)(b.Left * s), (float)(b.Top * s), (float)(b.Right * s), (float)(b.Bottom * s))).ToList();
        }
    }
}
