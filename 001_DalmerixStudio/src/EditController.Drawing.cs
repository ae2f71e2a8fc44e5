/*
 * Part of the editor controller that moves the cursor point (px, py) to drawing aids and paints
 * those aids. TrackAids tries object snap tracking (polar or cardinal), then polar tracking from
 * the reference base, then grid snap, and stops at the first aid that sets the point. DwellUpdate
 * and Tick add or remove tracking points once the snap point has rested for 450 ms. DrawAids reads
 * the state TrackAids leaves behind (trackH, trackV, trackLines, polarHit, polarAng) to draw
 * guides, a tooltip, the dynamic input box and the UCS icon. The remaining members send
 * double-clicks to commands, give fixed prompt text for each mode and cycle through overlapping
 * entities under the cursor.
 */
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed partial class EditController
{
    // ===== smart aids: object snap tracking + dynamic input =====
    private void TrackAids(double wx, double wy)
    {
        // The UCS frame supplies the base angle for tracking directions and the ToU/ToW
        // conversions the cardinal branch uses.
        var u = Ucs;
        // OTRACK vectors override the ordinary snap point
        if (OTrackOn && trackPts.Count > 0 && OTrackPolar && PolarInc > 0)
        {
            // polar AutoTrack: vectors through the acquired points at the increment angles;
            // two crossing vectors give their intersection
            double trkPx = 8f * Ui / View.K;
            // The increment is converted from degrees to radians.
            double off = PolarInc * System.Math.PI / 180.0;
            // Only half a turn of directions is needed, because a line at angle a is the same line
            // as one at a+π. A 30° increment gives 6 directions (0°, 30° … 150°) and 45° gives 4.
            // Max(1, …) keeps at least one direction when the increment exceeds 360°.
            int step = System.Math.Max(1, (int)System.Math.Round(System.Math.PI / off));
            // Each hit records the acquired point, the line angle and the cursor's distance to
            // that line.
            var hits = new List<System.Tuple<CSMath.XY, double, double>>();
            foreach (var p in trackPts)
                for (int i = 0; i < step; i++)
                {
                    double ang = u.Ang + i * off;
                    // This is the perpendicular distance from the cursor to the line through p
                    // with direction (cos ang, sin ang), taken as the 2D cross product of the
                    // offset with that unit direction.
                    double perp = System.Math.Abs(-(wx - p.X) * System.Math.Sin(ang) + (wy - p.Y) * System.Math.Cos(ang));
                    if (perp < trkPx) hits.Add(System.Tuple.Create(p, ang, perp));
                }
            // The nearest line is the first guide.
            var c1t = hits.OrderBy(q => q.Item3).FirstOrDefault();
            // The second guide is the nearest remaining line that is not parallel to the first. It
            // can come from the same point at another angle, and then the intersection is that
            // point.
            var c2t = c1t == null ? null
                : hits.Where(q => System.Math.Abs(System.Math.Sin(q.Item2 - c1t.Item2)) > 1e-6).OrderBy(q => q.Item3).FirstOrDefault();
            var l1 = c1t == null ? null : System.Tuple.Create(c1t.Item1, c1t.Item2);
            var l2 = c2t == null ? null : System.Tuple.Create(c2t.Item1, c2t.Item2);
            if (l1 is { } a1)
            {
                double c1 = System.Math.Cos(a1.Item2), s1 = System.Math.Sin(a1.Item2);
                if (l2 is { } a2)
                {
                    double c2 = System.Math.Cos(a2.Item2), s2 = System.Math.Sin(a2.Item2);
                    // den equals sin(a2 − a1). The non-parallel filter above keeps it above 1e-6
                    // in magnitude, so the division cannot be by zero.
                    double den = c1 * s2 - s1 * c2;
                    // This solves p1 + t·d1 = p2 + s·d2 for t by crossing both sides with d2.
                    double t = ((a2.Item1.X - a1.Item1.X) * s2 - (a2.Item1.Y - a1.Item1.Y) * c2) / den;
                    px = a1.Item1.X + t * c1; py = a1.Item1.Y + t * s1;
                    trackLines.Add(a1); trackLines.Add(a2);
                }
                else
                {
                    // With one guide, the cursor is projected onto it: t is the dot product of
                    // (cursor − p) with the unit direction.
                    double t = (wx - a1.Item1.X) * c1 + (wy - a1.Item1.Y) * s1;
                    px = a1.Item1.X + t * c1; py = a1.Item1.Y + t * s1;
                    trackLines.Add(a1);
                }
                // Returning here skips polar tracking and grid snap, so a tracking hit wins over
                // both.
                return;
            }
        }
        else if (OTrackOn && trackPts.Count > 0)   // cardinal AutoTrack
        {
            // Both best distances start at the tolerance, so only points within it can set trackH
            // or trackV.
            double bestH = 8f * Ui / View.K, bestV = 8f * Ui / View.K;
            var cs = u.ToU(wx, wy);
            CSMath.XY hFix = default, vFix = default;
            foreach (var p in trackPts)
            {
                var q = u.ToU(p.X, p.Y);
                // In UCS coordinates, dy is the cursor's distance to the horizontal line through
                // the point and dx its distance to the vertical line.
                double dy = System.Math.Abs(cs.Y - q.Y), dx = System.Math.Abs(cs.X - q.X);
                if (dy < bestH) { bestH = dy; trackH = p; hFix = q; }
                if (dx < bestV) { bestV = dx; trackV = p; vFix = q; }
            }
            if (trackH != null || trackV != null)
            {
                // Each coordinate that has a match comes from the tracked point and the other
                // stays at the cursor's. For example, a cursor at UCS (10.2, 5.1) with only a
                // vertical match at X = 10 becomes (10, 5.1). When both match, the result is the
                // crossing of the two guides.
                var cur = u.ToW(trackV != null ? vFix.X : cs.X, trackH != null ? hFix.Y : cs.Y);
                px = cur.X; py = cur.Y;
                return;
            }
        }
        // polar tracking from the reference base (FROM)
        if (PolarOn && HasRef && PolarInc > 0)
        {
            // Vector from the reference base (rbX, rbY) to the cursor.
            double dx = wx - rbX, dy = wy - rbY, len = System.Math.Sqrt(dx * dx + dy * dy);
            // Polar tracking is skipped while the cursor is within 4·Ui screen units of the base,
            // where the angle would jump around.
            if (len * View.K > 4 * Ui)
            {
                double ang = System.Math.Atan2(dy, dx);
                double inc = PolarInc * System.Math.PI / 180.0;
                // The angle snaps to the nearest increment counted from the UCS angle. With UCS
                // angle 0, a 15° increment and the cursor at 47°, round(47/15) = 3 gives 45°.
                double snapAng = u.Ang + System.Math.Round((ang - u.Ang) / inc) * inc;
                double diff = ang - snapAng;
                // The snap holds only if the cursor lies within 10·Ui screen units of the snapped
                // ray, and cos(diff) > 0 keeps it ahead of the base along that ray.
                if (System.Math.Abs(len * System.Math.Sin(diff)) * View.K < 10 * Ui && System.Math.Cos(diff) > 0)
                {
                    // d is the cursor's projection onto the snapped ray. polarHit and polarAng
                    // drive the ray and tooltip in DrawAids.
                    double d = len * System.Math.Cos(diff);
                    px = rbX + d * System.Math.Cos(snapAng);
                    py = rbY + d * System.Math.Sin(snapAng);
                    polarHit = true; polarAng = snapAng;
                    return;
                }
            }
        }
        // grid: in isometric mode snap to the iso two-axis lattice (30°/150°), else plain
        if (SnapGridOn && SnapUnit > 0)
        {
            var df = DraftFrame;   // snap/grid follow the isoplane, not the UCS
            if (IsoMode)
            {
                // The lattice axes point 30° and 150° from the draft frame angle, and each is
                // SnapUnit long.
                double aL = df.Ang + System.Math.PI / 6, aR = df.Ang + 5 * System.Math.PI / 6;
                double sp = SnapUnit;
                double ax1 = sp * System.Math.Cos(aL), ay1 = sp * System.Math.Sin(aL);
                double ax2 = sp * System.Math.Cos(aR), ay2 = sp * System.Math.Sin(aR);
                // Cramer's rule expresses the cursor offset as real lattice coordinates (cu, cv)
                // in that skewed basis.
                double det = ax1 * ay2 - ay1 * ax2;
                double lx = wx - df.X, ly = wy - df.Y;
                double cu = (lx * ay2 - ly * ax2) / det, cv = (ax1 * ly - ay1 * lx) / det;
                double best = double.MaxValue;
                // Of the four corners of the cell that holds (cu, cv), the corner nearest in world
                // distance becomes the snap point.
                for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++)
                {
                    double ci = System.Math.Floor(cu) + i, cj = System.Math.Floor(cv) + j;
                    double qx = df.X + ci * ax1 + cj * ax2, qy = df.Y + ci * ay1 + cj * ay2;
                    double dd = (qx - wx) * (qx - wx) + (qy - wy) * (qy - wy);
                    if (dd < best) { best = dd; px = qx; py = qy; }
                }
            }
            else if (df.IsWorld)
            {
                // Each coordinate rounds to the nearest multiple of SnapUnit. With a unit of 0.5,
                // 1.3 becomes 1.5.
                px = System.Math.Round(wx / SnapUnit) * SnapUnit;
                py = System.Math.Round(wy / SnapUnit) * SnapUnit;
            }
            else
            {
                // A rotated or moved frame is rounded in its own coordinates and mapped back, so
                // the grid follows that frame's origin and angle.
                var cs = df.ToU(wx, wy);
                var p1 = df.ToW(System.Math.Round(cs.X / SnapUnit) * SnapUnit, System.Math.Round(cs.Y / SnapUnit) * SnapUnit);
                px = p1.X; py = p1.Y;
            }
        }
    }

    /// <summary>
    /// Restarts the dwell timer whenever the snap point moves by more than 1e-9. It clears the
    /// candidate when tracking is off or nothing is snapped, so Tick never acquires a stale point.
    /// </summary>
    private void DwellUpdate()
    {
        // acquire tracking point after a short rest on object snap
        if (!OTrackOn || !snapped) { dwellPt = null; dwellDone = false; return; }
        var cur = new CSMath.XY(snap.X, snap.Y);
        if (dwellPt == null || System.Math.Abs(dwellPt.Value.X - cur.X) > 1e-9 || System.Math.Abs(dwellPt.Value.Y - cur.Y) > 1e-9)
        { dwellPt = cur; dwellT = System.DateTime.Now; dwellDone = false; }
    }

    /// <summary>
    /// Polled by the caller. Returns true, once per rest, when 450 ms have passed on the same snap
    /// point and trackPts has changed. dwellDone stops a still cursor from toggling the same point
    /// over and over.
    /// </summary>
    public bool Tick()
    {
        if (dwellPt == null || dwellDone
            || (System.DateTime.Now - dwellT).TotalMilliseconds < 450) return false;
        var pt = dwellPt.Value; dwellDone = true;
        // dwell toggles the point off if already in the list
        int idx = trackPts.FindIndex(q => System.Math.Abs(q.X - pt.X) < 1e-9 && System.Math.Abs(q.Y - pt.Y) < 1e-9);
        if (idx >= 0) trackPts.RemoveAt(idx);
        else { trackPts.Add(pt); if (trackPts.Count > 7) trackPts.RemoveAt(0); }
        return true;
    }

    // adds a tracking point on behalf of other layers
    internal void AcquireTrackPoint(double x, double y) => trackPts.Add(new CSMath.XY(x, y));

    /// <summary>
    /// Paints in screen space through v.Sx/v.Sy, with st as the stroke paint and fl as the fill
    /// paint. It changes their color, width and path effect, and later drawing in this method
    /// inherits those settings.
    /// </summary>
    private void DrawAids(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl, SKFont font, SKPathEffect dash)
    {
        var grn = new SKColor(120, 220, 120);
        // tracking / polar guides
        if (PointMode && cursorIn)   // point acquisition guides
        {
            foreach (var p in trackPts)
            {
                // Each acquired point gets a 10-pixel green cross.
                float px2 = v.Sx(p.X), py2 = v.Sy(p.Y);
                st.Color = grn; st.StrokeWidth = 1.5f; st.PathEffect = null;
                c.DrawLine(px2 - 5, py2, px2 + 5, py2, st);
                c.DrawLine(px2, py2 - 5, px2, py2 + 5, st);
            }
            st.Color = grn; st.StrokeWidth = 1f; st.PathEffect = dash;
            double ucsAng = Ucs.Ang;
            // Guide half-length is twice the view's width plus height, so a guide crosses the
            // whole view from any anchor on screen.
            float L = (float)(v.W + v.H) * 2;
            float cs = (float)System.Math.Cos(ucsAng), ss = (float)System.Math.Sin(ucsAng);
            if (trackH != null)
            {
                float ax = v.Sx(trackH.Value.X), ay = v.Sy(trackH.Value.Y);
                // Screen Y grows downward, so the UCS X direction (cos, sin) is drawn as (cos,
                // −sin).
                c.DrawLine(ax - L * cs, ay + L * ss, ax + L * cs, ay - L * ss, st);
            }
            if (trackV != null)
            {
                float bx = v.Sx(trackV.Value.X), by = v.Sy(trackV.Value.Y);
                // The vertical guide runs along the UCS Y axis, world (−sin, cos), which on screen
                // is (−sin, −cos).
                c.DrawLine(bx + L * ss, by + L * cs, bx - L * ss, by - L * cs, st);
            }
            foreach (var (p, a) in trackLines)
            {
                float ax = v.Sx(p.X), ay = v.Sy(p.Y);
                float dxx = (float)System.Math.Cos(a), dyy = (float)System.Math.Sin(a);
                c.DrawLine(ax - L * dxx, ay + L * dyy, ax + L * dxx, ay - L * dyy, st);
            }
            if (polarHit)
            {
                float bx = v.Sx(rbX), by = v.Sy(rbY);
                float Lp = (float)(v.W + v.H) * 2;
                // The polar guide is a ray that starts at the base, not a line through it.
                c.DrawLine(bx, by, bx + Lp * (float)System.Math.Cos(polarAng), by - Lp * (float)System.Math.Sin(polarAng), st);
            }
            // The dash is cleared before tooltips and the input box are drawn.
            st.PathEffect = null;
            if (polarHit)
            {
                double dPol = System.Math.Sqrt((px - rbX) * (px - rbX) + (py - rbY) * (py - rbY));
                // The angle is taken relative to the UCS and normalized to [0, 360), so −30° reads
                // 330°.
                double aPol = (polarAng - ucsAng) * 180.0 / System.Math.PI; aPol = ((aPol % 360) + 360) % 360;
                // Tooltips sit 18 units right of and 16 units above the cursor's screen position
                // (sx, sy).
                Tip(c, font, fl, st, (float)sx + 18, (float)sy - 16, $"Cực: {F(System.Math.Round(dPol, 2))} < {F(System.Math.Round(aPol, 1))}°", grn);
            }
            else if (trackLines.Count > 0)
            {
                // Distance and angle are measured from the first guide's acquired point.
                var p0 = trackLines[0].Item1;
                double dTrk = System.Math.Sqrt((px - p0.X) * (px - p0.X) + (py - p0.Y) * (py - p0.Y));
                double aTrk = (System.Math.Atan2(py - p0.Y, px - p0.X) - ucsAng) * 180.0 / System.Math.PI; aTrk = ((aTrk % 360) + 360) % 360;
                Tip(c, font, fl, st, (float)sx + 18, (float)sy - 16, trackLines.Count > 1 ? "Giao hai đường dò" : $"Dò theo: {F(System.Math.Round(dTrk, 2))} < {F(System.Math.Round(aTrk, 1))}°", grn);
            }
            else if (trackH != null || trackV != null)
            {
                // When both cardinal guides exist, the horizontal one's point is the base.
                var base0 = trackH ?? trackV!.Value;
                double dTrk = System.Math.Sqrt((px - base0.X) * (px - base0.X) + (py - base0.Y) * (py - base0.Y));
                double aTrk = (System.Math.Atan2(py - base0.Y, px - base0.X) - ucsAng) * 180.0 / System.Math.PI; aTrk = ((aTrk % 360) + 360) % 360;
                Tip(c, font, fl, st, (float)sx + 18, (float)sy - 16, trackH != null && trackV != null ? "Giao hai đường dò" : $"Dò theo: {F(System.Math.Round(dTrk, 2))} < {F(System.Math.Round(aTrk, 1))}°", grn);
            }
        }
        // Cleared each frame and set only when the box is drawn, so DynTipX/DynTipY are meaningful
        // only while it is true.
        DynTipShown = false;
        // dynamic input tooltip next to cursor
        if (DynOn && cursorIn && (mode != Mode.None || dynText.Length > 0)
            && mode != Mode.TxtContent && !WantsRawText)
        {
            string cmdPrompt = (mode != Mode.None ? Prompt : "Lệnh:") ?? "";
            // A leading "NAME: " within the first 30 characters is removed. For example, "LINE:
            // Specify first point:" becomes "Specify first point:". The test colon > 0 leaves a
            // prompt that starts with ": " unchanged.
            int colon = cmdPrompt.IndexOf(": ");
            if (colon > 0 && colon < 30) cmdPrompt = cmdPrompt.Substring(colon + 2);   // strip command name
            // Long prompts are cut to 69 characters plus an ellipsis.
            if (cmdPrompt.Length > 70) cmdPrompt = cmdPrompt[..69] + "…";
            bool hasOpts = mode != Mode.None && PromptOptions().Count > 0;
            font.Size = 12;
            float x0 = (float)sx + 22, y0 = (float)sy + 58;
            // 16 extra units leave room for the drop-down arrow, and the input box is never
            // narrower than 60.
            float promptW = font.MeasureText(cmdPrompt) + (hasOpts ? 16 : 0);
            float inputW = System.Math.Max(60f, font.MeasureText(dynText + "|"));
            fl.Color = new SKColor(40, 46, 54, 235);
            c.DrawRect(new SKRect(x0 - 4, y0 - 13, x0 + promptW + 4, y0 + 4), fl);
            fl.Color = new SKColor(220, 226, 232);
            c.DrawText(cmdPrompt, x0, y0, SKTextAlign.Left, font, fl);
            if (hasOpts)   // combo-box affordance: this prompt has a menu of options
            {
                float tx = x0 + promptW - 9, ty = y0 - 5;
                using var arrow = new SKPath();
                arrow.MoveTo(tx - 4, ty - 2); arrow.LineTo(tx + 4, ty - 2); arrow.LineTo(tx, ty + 3); arrow.Close();
                fl.Color = new SKColor(110, 180, 255);
                c.DrawPath(arrow, fl);
            }
            // DynTipY is the bottom edge of the input box drawn below (y0 + 23).
            DynTipX = x0 - 4; DynTipY = y0 + 23f; DynTipShown = true;   // opposite corner for the options list
            fl.Color = new SKColor(250, 250, 250);
            c.DrawRect(new SKRect(x0 - 4, y0 + 6, x0 + inputW + 6, y0 + 23), fl);
            fl.Color = new SKColor(20, 20, 20);
            // A trailing "|" acts as the caret.
            c.DrawText(dynText + "|", x0, y0 + 19, SKTextAlign.Left, font, fl);
        }
        // The UCS icon is drawn last, on top of the other aids.
        DrawUcsIcon(c, v, st, fl, font);
    }

    /// <summary>UCSICON variable bits: 1 = icon on, 2 = pinned to the UCS origin.</summary>
    public int UcsIconMode
    {
        get
        {
            // Falls back to 1 (icon on, not pinned) when there is no editor or active viewport.
            // The mask keeps only the two documented bits.
            if (Ed == null) return 1;
            var vp = Dalmerix.Studio.UcsOps.Active(Ed.Doc);
            return vp == null ? 1 : (int)vp.UcsIconDisplay & 3;
        }
    }

    private void DrawUcsIcon(SKCanvas c, ViewXf v, SKPaint st, SKPaint fl, SKFont font)
    {
        // This local shadows the controller's mode field within this method.
        int mode = UcsIconMode;
        if ((mode & 1) == 0) return;   // icon off (UCSICON)
        var u = Ucs;
        // rotate icon with the screen twist about the render pivot
        double tw = ScreenTwist;
        // ScreenPivotX/Y are divided by drawS. The value 1 replaces drawS when it is not positive,
        // which avoids division by zero.
        float drawSPx = drawS > 0 ? drawS : 1f;
        float pvx = (float)(ScreenPivotX / drawSPx), pvy = (float)(ScreenPivotY / drawSPx);
        float ctw = (float)System.Math.Cos(tw), stw = (float)System.Math.Sin(tw);
        // rot rotates a point about the pivot by −tw. Under the canvas rotation of +tw applied
        // below, a point passed through rot is drawn back at its input position, so a pinned icon
        // lands where v.Sx/v.Sy place the UCS origin.
        System.Func<float, float, SKPoint> rot = (x, y) =>
        {
            if (System.Math.Abs(tw) < 1e-12) return new SKPoint(x, y);
            float dxl = x - pvx, dyl = y - pvy;
            return new SKPoint(pvx + ctw * dxl + stw * dyl, pvy - stw * dxl + ctw * dyl);
        };
        // Restore in finally undoes the twist even on the paper-mode early return.
        c.Save();
        try
        {
            if (System.Math.Abs(tw) > 1e-12) { c.Translate(pvx, pvy); c.RotateRadians((float)tw); c.Translate(-pvx, -pvy); }
            float L = PaperMode ? 38 : 42;
            // icon sits in the lower-left corner unless pinned to a visible UCS origin
            float ox = PaperMode ? 30 : 32, oy = (float)v.H - (PaperMode ? 30 : 32);
            if ((mode & 2) != 0)
            {
                var tp = rot(v.Sx(u.X), v.Sy(u.Y));    // UCSORG: pinned at the UCS origin
                float margin = L + 16;
                // The icon is pinned only when the origin lies inside the view margins, which are
                // narrower on the left and bottom. Otherwise it stays in the corner.
                if (tp.X >= margin * 0.4f && tp.X <= v.W - margin && tp.Y >= margin && tp.Y <= v.H - margin * 0.4f)
                { ox = tp.X; oy = tp.Y; }
            }
            // Axis directions include the twist and are flipped for screen Y: X is (cos, −sin) and
            // Y is (−sin, −cos).
            double rel = u.Ang + tw;
            float xx = (float)System.Math.Cos(rel), xy = -(float)System.Math.Sin(rel);   // X screen dir
            float yx = -(float)System.Math.Sin(rel), yy = -(float)System.Math.Cos(rel);  // Y screen dir
            // Paper space draws a plain triangle icon with X/Y labels and skips the colored arms.
            if (PaperMode)
            {
                using (var tri = new SKPath())
                {
                    tri.MoveTo(ox, oy); tri.LineTo(ox + L * xx, oy + L * xy); tri.LineTo(ox + L * yx, oy + L * yy); tri.Close();
                    st.PathEffect = null; st.StrokeWidth = 1.5f; st.Color = new SKColor(60, 60, 60);
                    c.DrawPath(tri, st);
                }
                font.Size = 11; fl.Color = new SKColor(60, 60, 60);
                c.DrawText("X", ox + (L + 8) * xx - 3, oy + (L + 8) * xy + 4, SKTextAlign.Left, font, fl);
                c.DrawText("Y", ox + (L + 10) * yx - 3, oy + (L + 10) * yy + 4, SKTextAlign.Left, font, fl);
                return;
            }
            st.PathEffect = null; st.StrokeWidth = 2f; st.IsAntialias = true;
            var redc = new SKColor(220, 70, 70);
            var grn = new SKColor(90, 200, 90);
            // Each arm is a line of length L, an arrowhead from L−2 to L+7 with a half-width of 4
            // along the perpendicular (px, py), and a label at L+15.
            System.Action<float, float, SKColor, string> arm = (dx, dy, col, name) =>
            {
                st.Color = col;
                c.DrawLine(ox, oy, ox + L * dx, oy + L * dy, st);   // arm toward positive axis
                float ax = ox + (L + 7) * dx, ay = oy + (L + 7) * dy;
                float bx = ox + (L - 2) * dx, by = oy + (L - 2) * dy;
                float px = -dy * 4f, py = dx * 4f;
                using (var tri = new SKPath())
                {
                    tri.MoveTo(ax, ay); tri.LineTo(bx + px, by + py); tri.LineTo(bx - px, by - py); tri.Close();
                    fl.Color = col; c.DrawPath(tri, fl);
                }
                font.Size = 11; fl.Color = col;
                c.DrawText(name, ox + (L + 15) * dx - 3, oy + (L + 15) * dy + 4, SKTextAlign.Left, font, fl);
            };
            arm(xx, xy, redc, "X");
            arm(yx, yy, grn, "Y");
            // A small square at the corner marks the world frame.
            if (u.IsWorld)   // world frame: square W
            {
                st.StrokeWidth = 1f; st.Color = new SKColor(200, 200, 200);
                c.DrawRect(new SKRect(ox - 3, oy - 3, ox + 3, oy + 3), st);
            }
        }
        finally { c.Restore(); }
    }

    /// <summary>
    /// The first matching case wins. A site note goes to its handler only when one is attached, and
    /// otherwise falls through to the later checks. An insert that is both an associative array and
    /// has attributes opens ARRAYEDIT.
    /// </summary>
    private void DoubleClickEntity(ACadSharp.Entities.Entity e, double wx, double wy)
    {
        if (SiteNotes.IsNote(e) && SiteNoteRequested != null)
        {   // mutation request must settle on the UI thread
            // Box selection ends before the request is handed off.
            boxOn = false;
            SiteNoteRequested(e);
            return;
        }
        if (e is TextEntity || e is MText)
        {
            boxOn = false;
            EditTextRequested?.Invoke(e);
            return;
        }
        boxOn = false; lassoOn = false;
        if (e is ACadSharp.Entities.TableEntity)
        {
            // The selection is cleared and SelChanged raised before the command starts. In
            // script-pick mode, the clicked entity and point are then passed to the command via
            // ScriptPick.
            Ed!.Selection.Clear(); SelChanged();
            Start("TABLEDIT");
            if (ScriptPickMode) ScriptPick(e, wx, wy);
            return;
        }
        if (e is Insert ains && AssocArray.Of(ains) != null)
        {
            Ed!.Selection.Clear(); SelChanged();
            Start("ARRAYEDIT");
            if (ScriptPickMode) ScriptPick(e, wx, wy);
            return;
        }
        if (e is Insert bi && bi.Attributes.Count > 0)
        {
            Ed!.Selection.Clear(); SelChanged();
            Start("ATTEDIT");
            if (ScriptPickMode) ScriptPick(e, wx, wy);
            return;
        }
        if (e is LwPolyline)
        {
            Ed!.Selection.Clear(); SelChanged();
            Start("PEDIT");
            if (ScriptPickMode) ScriptPick(e, wx, wy);
            return;
        }
        // double-click on ordinary entity selects just it and opens the Properties palette
        if (!Ed!.Selection.Contains(e)) { Ed.Selection.Clear(); Ed.Selection.Add(e); SelChanged(); }
        PropertiesRequested?.Invoke(e);
    }

    /// <summary>
    /// Returns fixed prompt text for the current mode and sub-state. It returns null for modes not
    /// listed.
    /// </summary>
    private string? AcadNativePrompt()
    {
        // format a length the way AutoCAD prompts show it (LUPREC decimals)
        string Lu(double v) => v.ToString("F" + Luprec(), System.Globalization.CultureInfo.InvariantCulture);
        switch (mode)
        {
            case Mode.Select:
                switch (selOp)
                {
                    case SelOp.W1: case SelOp.C1: return "Specify first corner:";
                    case SelOp.W2: case SelOp.C2: return "Specify opposite corner:";
                    // Multi-point selection prompts offer Undo only after the first point.
                    case SelOp.Fence: return selPts.Count == 0 ? "Specify first fence point:" : "Specify next fence point or [Undo]:";
                    case SelOp.WP: case SelOp.CP: return selPts.Count == 0 ? "First polygon point:" : "Specify endpoint of line or [Undo]:";
                    default: return selRemove ? "Remove objects:" : "Select objects:";
                }
            case Mode.TxtPoint:
                if (txtAsk == "J") return "Enter an option [Left/Center/Right/Align/Middle/Fit/TL/TC/TR/ML/MC/MR/BL/BC/BR]:";
                if (txtAsk == "S") return "Enter style name or [?] <" + (Ed!.NewTextStyle()?.Name ?? "Standard") + ">:";
                if (txtAsk == "P2") return "Specify second endpoint of text baseline:";
                switch (txtJust)
                {
                    case "C": return "Specify center point of text:";
                    case "R": return "Specify right endpoint of text baseline:";
                    case "MC": case "M": return "Specify middle point of text:";
                    case "A": case "F": return "Specify first endpoint of text baseline:";
                    case "TL": return "Specify top-left point of text:";
                    case "TC": return "Specify top-center point of text:";
                    case "TR": return "Specify top-right point of text:";
                    case "ML": return "Specify middle-left point of text:";
                    case "MR": return "Specify middle-right point of text:";
                    case "BL": return "Specify bottom-left point of text:";
                    case "BC": return "Specify bottom-center point of text:";
                    case "BR": return "Specify bottom-right point of text:";
                    default: return "Specify start point of text or [Justify/Style]:";
                }
            case Mode.TxtHeight: return "Specify height <" + Lu(lastTxtH) + ">:";
            case Mode.TxtRot: return "Specify rotation angle of text <0>:";
            case Mode.TxtContent: return "Enter text:";
            case Mode.LineFirst: return "Specify first point:";
            case Mode.LineNext:
                if (segs < 2) return "Specify next point or [Undo]:";
                return "Specify next point or [Close/Undo]:";
            case Mode.LtsVal: return "Enter new linetype scale factor <" + Lu(Ed!.Doc.Header.LineTypeScale) + ">:";
            case Mode.MirP1: return "Specify first point of mirror line:";
            case Mode.MirP2: return "Specify second point of mirror line:";
            case Mode.MirAsk: return "Erase source objects? [Yes/No] <No>:";
            case Mode.Grip:
                if (gripSpecial != null) return GripPrompt();
                string[] gn = { "STRETCH", "MOVE", "ROTATE", "SCALE", "MIRROR" };
                string[] gp = {
                    "Specify stretch point or [Base point/Copy/Undo/eXit]:",
                    "Specify move point or [Base point/Copy/Undo/eXit]:",
                    "Specify rotation angle or [Base point/Copy/Undo/Reference/eXit]:",
                    "Specify scale factor or [Base point/Copy/Undo/Reference/eXit]:",
                    "Specify second point or [Base point/Copy/Undo/eXit]:"
                };
                // gripMode is clamped to 0..4 to index both arrays, so 7 shows MIRROR and −1 shows
                // STRETCH.
                int gk = System.Math.Max(0, System.Math.Min(4, gripMode));
                // Two-line prompt: a header naming the grip operation, then either the base-point
                // request or that operation's own prompt.
                return "** " + gn[gk] + (gripCopy ? " (multiple)" : "") + " **\n" + (gripBasePick ? "Specify base point:" : gp[gk]);
            case Mode.DimP1: return "Specify first extension line origin or <select object>:";
            case Mode.DimP2: return "Specify second extension line origin:";
            case Mode.DimPick: return "Select object to dimension:";
            case Mode.DimLoc:
                if (dimAsk == "T") return "Enter dimension text <" + (dimText ?? DimMeasureText()) + ">:";
                if (dimAsk == "R") return "Specify angle of dimension line <0>:";
                // Only linear dimensions list the Horizontal/Vertical/Rotated options.
                return dimKind == "LIN" ? "Specify dimension line location or\n[Mtext/Text/Angle/Horizontal/Vertical/Rotated]:" : "Specify dimension line location or\n[Mtext/Text/Angle]:";
            case Mode.DimArcPick: return "Select arc or circle:";
            case Mode.DimRadLoc:
                if (dimAsk == "T") return "Enter dimension text <" + (dimText ?? DimMeasureText()) + ">:";
                return "Specify dimension line location or [Mtext/Text/Angle]:";
            case Mode.DimAngPick1: return "Select arc, circle, line, or <specify vertex>:";
            case Mode.DimAngPick2: return "Select second line:";
            case Mode.DimAngV: return "Specify angle vertex:";
            case Mode.DimAngP1: return "Specify first angle endpoint:";
            case Mode.DimAngP2: return "Specify second angle endpoint:";
            case Mode.DimAngLoc:
                if (dimAsk == "T") return "Enter dimension text <" + (dimText ?? DimMeasureText()) + ">:";
                return "Specify dimension arc line location or [Mtext/Text/Angle/Quadrant]:";
            case Mode.DimSelBase: return cmd == "DIMBASE" ? "Select base dimension:" : "Select continued dimension:";
            case Mode.DimNext: return "Specify second extension line origin or [Select/Undo] <Select>:";
            default: return null;   // generic per-command prompts already match AutoCAD
        }
    }

    /// <summary>Re-post the active prompt / ghost after the toolbar layout changed (fit-to-window).</summary>
    public void RefreshPrompt() => UpdatePrompt();

    /// <summary>
    /// Converts an AutoCAD color index to a Skia color through ACadSharp's ACI table.
    /// </summary>
    private static SKColor Aci(int i)
    {
        var c = new ACadSharp.Color((short)i).GetRgb();
        return new SKColor(c[0], c[1], c[2]);
    }

    /// <summary>
    /// Returns the number of entities under the cursor and gives a note in English or Vietnamese.
    /// Cycling needs at least two hits, and fewer clears cycleHover.
    /// </summary>
    public int CycleSelection()
    {
        // AutoCAD selection cycling: at a point with overlapping objects, step the target
        // to the next entity under the cursor, highlight it, and keep it picked until the
        // cursor moves (CycleState equivalent)
        if (Ed == null || !cursorIn) return 0;
        // The pick radius, PickPx·Tol divided by View.K, is taken around the cursor's world
        // position.
        var hits = Index.PickAll(px0w, py0w, PickPx * Tol / View.K);
        if (hits.Count < 2)
        {
            cycleHover = null;
            Note(Lang.En ? (hits.Count == 0 ? "No objects under the cursor." : "No overlapping objects.")
                         : (hits.Count == 0 ? "Không có đối tượng dưới con trỏ" : "Không có đối tượng chồng nhau"));
            return hits.Count;
        }
        // The index is −1 when neither the cycle target nor the hover entity is among the hits, so
        // (−1 + 1 + n) % n selects the first hit. With n = 3 and i0 = 2 it wraps to 0.
        int i0 = cycleHover != null ? hits.FindIndex(o => o == (object)cycleHover) : hits.FindIndex(o => o == hover);
        cycleHover = hits[(i0 + 1 + hits.Count) % hits.Count];
        hover = cycleHover;
        // Stores the cursor screen position at the moment of cycling.
        cycleSx = sx; cycleSy = sy;
        // 1-based position for the "k of n" message.
        int k = hits.FindIndex(o => o == cycleHover) + 1;
        Note(Lang.En
            ? "Selection cycling: " + k + " of " + hits.Count + " (" + ((Entity)cycleHover).ObjectName + ") — click to select, Shift+Space for next"
            : "Chọn xoay vòng: " + k + " / " + hits.Count + " (" + ((Entity)cycleHover).ObjectName + ") — bấm để chọn, Shift+Space cái kế");
        // Asks listeners to redraw the overlay so the new highlight shows.
        OverlayChanged?.Invoke();
        return hits.Count;
    }

    // cursor position in world coordinates
    private double px0w => View.Wx(sx);
    private double py0w => View.Wy(sy);
}
