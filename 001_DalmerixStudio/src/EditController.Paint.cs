/*
 * Paints the editor's transient overlay on a Skia canvas in a fixed back-to-front order: the hover
 * highlight, command ghosts, live shape previews, rubber band and its tip, temporary dims,
 * selection grips, the selection box, viewport aids, the snap marker and finally the crosshair. A
 * single stroke, fill, font and dash effect are made per call and shared by every step. Each step
 * therefore sets its own color, width and path effect, and resets PathEffect after dashed drawing.
 * World points reach the screen through ViewXf's Sx/Sy and scale K. Ghost transforms are built in
 * screen space and scoped with Save/Concat/Restore.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

public sealed partial class EditController
{
    /// <summary>
    /// Draws one overlay frame for view v, reading controller state (mode, cursor px/py and sx/sy,
    /// selections, grips). It mutates only the hovLast fields, tdimBoxes and the align overlay,
    /// plus whatever the called helpers change.
    /// </summary>
    public void Draw(SKCanvas c, ViewXf v)
    {
        // Every later step dereferences Ed, so without it nothing is drawn.
        if (Ed == null) return;
        using SKPaint stroke = SceneRenderer.StrokePaint();
        using SKPaint fill = SceneRenderer.FillPaint();
        using SKFont font = SceneRenderer.NewFont();
        using SKPathEffect dash = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0);
        // ───── previews & hover ─────
        Scene sc = Ed.Cs.Scene;
        // SelPreview is used as a bit mask: value 2 enables the hover preview in Normal mode and
        // value 1 in every other mode. For example, SelPreview = 1 in Normal gives 1 & 2 = 0, so
        // no hover preview; a moving view suppresses it in any case.
        bool showTip = (SelPreview & (mode == Mode.Normal ? 2 : 1)) != 0 && !ViewMoving;
        // A hovered entity that is already selected gets no hover preview.
        if (showTip && hover != null && !(hover is Entity hEnt0 && Ed.Selection.Contains(hEnt0)))
        {
            if (!PreviewExcluded(hover))
            {
                // Hovers with at least HoverCacheMin prims go through DrawHoverCached; smaller
                // ones are drawn prim by prim in HoverCol, skipping prims the scene reports
                // invisible.
                if (Index.PrimsOf(hover).Count >= HoverCacheMin)
                    DrawHoverCached(c, v, sc, Index.PrimsOf(hover), stroke, fill, font);
                else
                    foreach (Prim pr in Index.PrimsOf(hover))
                        if (sc.Visible(pr))
                            SceneRenderer.DrawPrim(c, pr, v, stroke, fill, null, font, HoverCol);
            }
        }
        // Recorded on every frame, whether or not anything is hovered.
        hovLastCx = v.Cx; hovLastCy = v.Cy; hovLastK = v.K;   // 供光标离开时画透明版
        // 移动/旋转/比例/夹点拖动：幽灵预览
        if (cursorIn)
        {
            // At most one branch of the chain below fills these: gEnts are the entities to ghost,
            // gM an optional screen-space matrix, and gX/gY a world offset passed to DrawPrim. The
            // first matching branch wins.
            IEnumerable<Entity>? gEnts = null;
            SKMatrix? gM = null;
            double gX = 0, gY = 0;
            // The base point in screen pixels serves as the pivot for the rotate and scale ghosts.
            float bsx = v.Sx(baseX), bsy = v.Sy(baseY);
            if (mode == Mode.Target)
            {   // 移动/复制：预选组随光标偏移
                gEnts = cmdSel;
                // The ghost is shifted by the cursor's world offset from the base; base (10,5)
                // with cursor (13,9) moves it by (3,4).
                gX = px - baseX; gY = py - baseY;
            }
            else if (mode == Mode.RotAngle &&
                     (Math.Abs(px - baseX) > 1e-12 || Math.Abs(py - baseY) > 1e-12))
            {   // 旋转：以基点为中心按实时角度旋转
                gEnts = cmdSel;
                // The angle is the base-to-cursor direction minus Ucs.Ang, converted to degrees
                // and negated before building the screen matrix. Base (0,0), cursor (0,1) and
                // Ucs.Ang 0 give atan2 = π/2, so the matrix rotates by -90°. The guard above skips
                // this when the cursor sits on the base point.
                gM = SKMatrix.CreateRotationDegrees(
                    (float)(-(Math.Atan2(py - baseY, px - baseX) - Ucs.Ang) * 180 / Math.PI),
                    bsx, bsy);
            }
            else if (mode == Mode.ScFactor || mode == Mode.ScNew)
            {   // 比例：以基点为中心实时缩放
                // ScNew divides the base-to-cursor distance by refLen, so the factor is the new
                // length over the reference length. With refLen 4 and the cursor 6 units away the
                // factor is 1.5; ScFactor uses the raw distance.
                double fs = Math.Sqrt((px - baseX) * (px - baseX) +
                                      (py - baseY) * (py - baseY)) / (mode == Mode.ScNew ? refLen : 1);
                // Factors outside (1e-6, 1e4) leave gEnts null, so no ghost is drawn. This also
                // covers a refLen of 0, whose infinite or NaN factor fails both comparisons.
                if (fs > 1e-6 && fs < 1e4)
                {
                    gEnts = cmdSel;
                    gM = SKMatrix.CreateScale((float)fs, (float)fs, bsx, bsy);
                }
            }
            else if (GripGhost(v, out IEnumerable<Entity> ggEnts, out SKMatrix? ggM,
                               out double ggX, out double ggY))
            {   // 夹点拉伸 / 平移预览
                gEnts = ggEnts; gM = ggM; gX = ggX; gY = ggY;
            }
            else if (mode == Mode.Grip && hotGrip != null && hotGrip.K == default && !gripBasePick)
            {
                // A plain grip (kind default) that isn't picking a base moves just its own entity
                // by the cursor's offset from the grip.
                gEnts = new Entity[] { hotGrip.E };
                gX = px - hotGrip.X; gY = py - hotGrip.Y;
            }
            else if (mode == Mode.Grip && hotGrip != null && hotGrip.K == GripKind.GroupMove && !gripBasePick)
            {
                // A group-move grip moves all of GripSel by the cursor's offset from gbx/gby.
                gEnts = GripSel();
                gX = px - gbx; gY = py - gby;
            }
            else if (mode == Mode.Grip && hotGrip != null && hotGrip.K == GripKind.KcPt
                     && hotGrip.E is Insert kcIns)
            {
                // This branch and the dynamic-block branches below draw their segments directly,
                // leaving gEnts null. The tip is placed 18 px right of and 14 px above the cursor.
                List<Seg> kcSegs = KcMembers.GripGhost(Ed.Doc, kcIns, hotGrip.I, px, py, out string? kcTip);
                if (kcSegs.Count > 0)
                {
                    stroke.Color = GhostCol; stroke.StrokeWidth = 1.2f;
                    stroke.PathEffect = null;
                    DrawSegs(c, v, stroke, kcSegs);
                }
                if (kcTip != null)
                    Tip(c, font, fill, stroke, (float)sx + 18, (float)sy - 14, kcTip,
                        new SKColor(255, 220, 120));
            }
            else if (mode == Mode.Grip && hotGrip != null && hotGrip.K == GripKind.DynLinear
                     && hotGrip.E is Insert dlIns)
            {   // 动态块线性参数：幽灵 + 当前值
                // A NaN value means no usable parameter value, and then neither ghost nor tip is
                // drawn.
                double dv = Grips.DynValueAt(dlIns, hotGrip.I, px, py, out DynBlock.Prop? dlProp);
                if (!double.IsNaN(dv))
                {
                    Insert? dlGhost = Grips.DynGhost(dlIns, hotGrip.I, dv);
                    if (dlGhost != null)
                    {
                        List<Seg> dlSegs = new();
                        HatchBoundary.Collect(dlGhost, dlSegs);
                        stroke.Color = GhostCol; stroke.StrokeWidth = 1.2f;
                        stroke.PathEffect = null;
                        DrawSegs(c, v, stroke, dlSegs);
                    }
                    // The tip shows dv scaled by the property's K (1 without a property), with an
                    // empty name when there is no property. For example, dv 2.5 with K 1000 prints
                    // " = " followed by F(2500).
                    Tip(c, font, fill, stroke, (float)sx + 18, (float)sy - 14,
                        (dlProp != null ? dlProp.Name : "") + " = " + F(dv * (dlProp != null ? dlProp.K : 1)),
                        new SKColor(255, 220, 120));
                }
            }
            else if (mode == Mode.Grip && hotGrip != null && hotGrip.K == GripKind.DynRotate
                     && hotGrip.E is Insert drIns)
            {   // 动态块旋转参数：幽灵 + 当前角度
                // The rotation ghost is drawn independently of the angle; the tip appears only
                // when DynAngleAt returns a non-NaN angle, converted from radians to degrees.
                Insert? drGhost = Grips.DynRotGhost(drIns, hotGrip.I, px, py);
                if (drGhost != null)
                {
                    List<Seg> drSegs = new();
                    HatchBoundary.Collect(drGhost, drSegs);
                    stroke.Color = GhostCol; stroke.StrokeWidth = 1.2f;
                    stroke.PathEffect = null;
                    DrawSegs(c, v, stroke, drSegs);
                }
                double da = Grips.DynAngleAt(drIns, hotGrip.I, px, py, out DynBlock.Prop? drProp);
                if (!double.IsNaN(da))
                    Tip(c, font, fill, stroke, (float)sx + 18, (float)sy - 14,
                        (drProp != null ? drProp.Name : "") + " = " + F(da * 180 / Math.PI) + "°",
                        new SKColor(255, 220, 120));
            }
            else if (mode == Mode.Grip && hotGrip != null && hotGrip.K == GripKind.DynPoint
                     && hotGrip.E is Insert dpIns)
            {   // 动态块点参数：幽灵
                // Point parameters get only an outline ghost, with no value tip.
                Insert? dpGhost = Grips.DynPointGhost(dpIns, hotGrip.I, px, py);
                if (dpGhost != null)
                {
                    List<Seg> dpSegs = new();
                    HatchBoundary.Collect(dpGhost, dpSegs);
                    stroke.Color = GhostCol; stroke.StrokeWidth = 1.2f;
                    stroke.PathEffect = null;
                    DrawSegs(c, v, stroke, dpSegs);
                }
            }
            if (gEnts != null)
            {
                // Save/Restore keeps the ghost matrix from leaking into the steps drawn after it.
                c.Save();
                if (gM.HasValue) { SKMatrix gm = gM.Value; c.Concat(ref gm); }
                // gn counts drawn prims across all ghost entities. The 40000 cap is checked only
                // after each whole entity, so the entity that crosses it is still drawn
                // completely.
                int gn = 0;
                foreach (Entity e in gEnts)
                {
                    foreach (Prim p in Index.PrimsOf(e))
                        if (sc.Visible(p))
                        { SceneRenderer.DrawPrim(c, p, v, stroke, fill, null, font, GhostCol, gX, gY); gn++; }
                    if (gn > 40000) break;
                }
                c.Restore();
            }
        }
        // 阵列：预选组按各变换的幽灵预览
        if ((mode == Mode.ArRect || mode == Mode.ArPolar) && cmdSel.Count > 0)
        {
            // n accumulates over all array copies and is checked after each full copy. A transform
            // with a nonzero Ang is drawn as a screen rotation about (Bx, By) and its Dx/Dy are
            // not applied; otherwise it is drawn as a pure offset.
            int n = 0;
            foreach (Xf2 t in ArXfs())
            {
                c.Save();
                double dx = 0, dy = 0;
                if (t.Ang != 0)
                {
                    SKMatrix rm = SKMatrix.CreateRotationDegrees(
                        (float)(-t.Ang * 180 / Math.PI), v.Sx(t.Bx), v.Sy(t.By));
                    c.Concat(ref rm);
                }
                else { dx = t.Dx; dy = t.Dy; }
                foreach (Entity e in cmdSel)
                    foreach (Prim p in Index.PrimsOf(e))
                        if (sc.Visible(p))
                        { SceneRenderer.DrawPrim(c, p, v, stroke, fill, null, font, GhostCol, dx, dy); n++; }
                c.Restore();
                if (n > 40000) break;
            }
        }
        if (cursorIn)
        {
            // Defaults for the live shape previews below; individual branches may override the
            // color.
            stroke.Color = Ink(255); stroke.StrokeWidth = 1.2f;
            stroke.PathEffect = null;
            if (mode == Mode.CirRadius)
            {   // 圆半径实时预览
                // The radius is a world distance, and multiplying by v.K turns it into pixels.
                double crR = Math.Sqrt((px - cirX) * (px - cirX) + (py - cirY) * (py - cirY));
                c.DrawCircle(v.Sx(cirX), v.Sy(cirY), (float)(crR * v.K), stroke);
            }
            else if ((mode == Mode.FurnPoint || mode == Mode.FurnRot) && furnSegs != null)
            {   // 家具轮廓实时预览：放置点跟随光标，旋转时绕放置点转
                // In FurnPoint the placement point follows the cursor with angle 0. In FurnRot the
                // placement stays at furnX/furnY and the angle points to the cursor, falling back
                // to 0 when the cursor is on that point. crR holds the x of the placement.
                double crR = mode == Mode.FurnPoint ? px : furnX,
                       crY = mode == Mode.FurnPoint ? py : furnY, crA = mode == Mode.FurnRot &&
                       (Math.Abs(px - furnX) > 1e-9 || Math.Abs(py - furnY) > 1e-9)
                       ? Math.Atan2(py - furnY, px - furnX) : 0,
                       crC = Math.Cos(crA), crS = Math.Sin(crA);
                stroke.Color = GhostCol;
                using SKPath fp = new();
                foreach (Seg fs in furnSegs)
                {
                    // Arcs are split into one chord per π/16 of sweep with at least 4, so a sweep
                    // of π gives 16 chords; straight segments use a single chord.
                    int fn = fs.IsArc ? Math.Max(4, (int)(Math.Abs(fs.Sw) / (Math.PI / 16))) : 1;
                    for (int i = 0; i <= fn; i++)
                    {
                        CSMath.XY f = fs.At(i / (double)fn);
                        // Each outline point from At(t), t in 0..1, is rotated by crA and then
                        // translated to the placement point.
                        double fx = crR + f.X * crC - f.Y * crS, fy = crY + f.X * crS + f.Y * crC;
                        // Every segment starts its own subpath, so gaps between segments are not
                        // bridged.
                        if (i == 0) fp.MoveTo(v.Sx(fx), v.Sy(fy));
                        else fp.LineTo(v.Sx(fx), v.Sy(fy));
                    }
                }
                c.DrawPath(fp, stroke);
            }
            else if (mode == Mode.RectP2)
            {   // 矩形实时预览：第一角 → 光标
                // RectCorners yields the four corners from the first corner to the cursor, and
                // they are drawn as a closed path.
                var rcRect = RectCorners(rbX, rbY, px, py, out _, out _);
                using SKPath rp = new();
                rp.MoveTo(v.Sx(rcRect[0].X), v.Sy(rcRect[0].Y));
                for (int i = 1; i < 4; i++)
                    rp.LineTo(v.Sx(rcRect[i].X), v.Sy(rcRect[i].Y));
                rp.Close();
                c.DrawPath(rp, stroke);
            }
            else if (mode == Mode.ArcP3)
            {   // 三点圆弧实时预览：光标作终点
                // When Arc3 returns null for the three points, no arc preview appears.
                Arc? ga = DraftOps.Arc3(arcX1, arcY1, arcX2, arcY2, px, py);
                if (ga != null)
                {
                    bool gc;
                    DrawSegs(c, v, stroke, Curves.Of(ga, out gc));
                }
            }
            else if (mode == Mode.OffSide && offEnt != null
                     && ReferenceEquals(offEnt.Document, Ed.Doc))
            {
                // Runs only while offEnt still belongs to the current document. The offset is
                // recomputed every frame, with the cursor choosing the side.
                var gOff = DraftOps.Offset(offEnt, OffsetDist, px, py, out _);
                if (gOff != null)
                {
                    stroke.Color = GhostCol;
                    foreach (Entity e in gOff)
                    {
                        bool oc;
                        DrawSegs(c, v, stroke, Curves.Of(e, out oc));
                    }
                }
            }
            else if (mode == Mode.MirP2)
            {   // 镜像轴线实时预览：预选组按轴线翻转的幽灵
                // The mirror axis runs from the first point to the cursor; when the two coincide
                // there is no axis and nothing is drawn.
                if (Math.Abs(px - mirX1) > 1e-9 || Math.Abs(py - mirY1) > 1e-9)
                {
                    double mx1 = v.Sx(mirX1), my1 = v.Sy(mirY1),
                           mdx = v.Sx(px) - mx1, mdy = v.Sy(py) - my1;
                    // A reflection across a line through (mx1,my1) at screen angle mal is [cos2a
                    // sin2a; sin2a -cos2a], with a translation that keeps (mx1,my1) fixed. For a
                    // horizontal axis (mal 0) this gives ScaleX 1, ScaleY -1 and TransY 2·my1, a
                    // flip about y = my1.
                    double mal = Math.Atan2(mdy, mdx), mc = Math.Cos(2 * mal),
                           ms = Math.Sin(2 * mal);
                    var mAt = new SKMatrix
                    {
                        ScaleX = (float)mc, SkewY = (float)ms, SkewX = (float)ms,
                        ScaleY = (float)-mc,
                        TransX = (float)(mx1 - mc * mx1 - ms * my1),
                        TransY = (float)(my1 - ms * mx1 + mc * my1),
                        Persp2 = 1,
                    };
                    c.Save(); c.Concat(ref mAt);
                    // This uses the same 40000-prim cap, checked after each entity.
                    int mn = 0;
                    foreach (Entity e in cmdSel)
                    {
                        foreach (Prim p in Index.PrimsOf(e))
                            if (sc.Visible(p))
                            { SceneRenderer.DrawPrim(c, p, v, stroke, fill, null, font, GhostCol); mn++; }
                        if (mn > 40000) break;
                    }
                    c.Restore();
                }
            }
        }
        // The dimension and script previews are drawn whether or not the cursor is inside the
        // view.
        DrawDimPreview(c, v, stroke, fill, font);
        if (mode == Mode.Script) DrawScript(c, v, stroke, fill, font);
        if (mode == Mode.HatchPick && hatchPreview != null)
        {   // 填充预览 + 边界环蓝色虚线
            SceneRenderer.DrawPrim(c, hatchPreview, v, stroke, fill, null, font);
            stroke.Color = new SKColor(120, 200, 255); stroke.StrokeWidth = 2f;
            stroke.PathEffect = dash;
            // Pts holds flat x,y pairs and Loops holds vertex counts consumed in order, with hOff
            // as the running vertex index. Loops {4,3} draws vertices 0–3 and then 4–6, each as a
            // closed dashed path.
            double[] hp = hatchPreview.Pts;
            int hOff = 0;
            foreach (int hn in hatchPreview.Loops)
            {
                using SKPath rp = new();
                for (int k = 0; k < hn; k++)
                {
                    float hx = v.Sx(hp[2 * (hOff + k)]), hy = v.Sy(hp[2 * (hOff + k) + 1]);
                    if (k == 0) rp.MoveTo(hx, hy); else rp.LineTo(hx, hy);
                }
                rp.Close(); c.DrawPath(rp, stroke);
                hOff += hn;
            }
            stroke.PathEffect = null;
        }
        if (mode == Mode.WinP2 && cursorIn)
        {   // 第二角实时窗口预览：淡色填充 + 虚线框
            // Min/max normalization lets the window be dragged from its first corner in any
            // direction.
            SKRect wr = new(Math.Min(v.Sx(winX0), v.Sx(px)),
                            Math.Min(v.Sy(winY0), v.Sy(py)),
                            Math.Max(v.Sx(winX0), v.Sx(px)),
                            Math.Max(v.Sy(winY0), v.Sy(py)));
            fill.Color = LightBg ? new SKColor(0, 0, 0, 20)
                                 : new SKColor(255, 255, 255, 25);
            c.DrawRect(wr, fill);
            stroke.Color = new SKColor(255, 210, 80);
            stroke.StrokeWidth = 1.5f; stroke.PathEffect = dash;
            c.DrawRect(wr, stroke);
            stroke.PathEffect = null;
        }
        if (mode == Mode.KwBox2 || mode == Mode.KwBase || mode == Mode.KwTarget)
        {   // 围选矩形淡绿实时预览
            // In KwBox2 the second corner follows the cursor; in KwBase and KwTarget it stays
            // fixed at kwX1/kwY1.
            double kx = mode == Mode.KwBox2 ? px : kwX1, ky = mode == Mode.KwBox2 ? py : kwY1;
            SKRect kr = new(Math.Min(v.Sx(kwX0), v.Sx(kx)), Math.Min(v.Sy(kwY0), v.Sy(ky)),
                            Math.Max(v.Sx(kwX0), v.Sx(kx)), Math.Max(v.Sy(kwY0), v.Sy(ky)));
            fill.Color = new SKColor(80, 200, 120, 40); c.DrawRect(kr, fill);
            stroke.Color = new SKColor(110, 230, 140); stroke.StrokeWidth = 1f;
            stroke.PathEffect = dash; c.DrawRect(kr, stroke); stroke.PathEffect = null;
        }
        if (mode == Mode.WallNext && wallPts.Count > 0)
        {   // 墙体：已落基线折线 + 橡皮筋（虚线），再叠墙体轮廓预览
            // Working on a copy keeps the cursor point out of wallPts. That point is appended only
            // when it is more than 1e-6 away from rbX/rbY.
            List<CSMath.XY> gp = new(wallPts);
            if (cursorIn && (Math.Abs(px - rbX) > 1e-6 || Math.Abs(py - rbY) > 1e-6))
                gp.Add(new CSMath.XY(px, py));
            stroke.StrokeWidth = 1f; stroke.PathEffect = dash; stroke.Color = Ink(160);
            using (SKPath brp = new()) { brp.MoveTo(v.Sx(gp[0].X), v.Sy(gp[0].Y));
                for (int i = 1; i < gp.Count; i++) brp.LineTo(v.Sx(gp[i].X), v.Sy(gp[i].Y));
                c.DrawPath(brp, stroke); }
            stroke.PathEffect = null;
            if (gp.Count >= 2)
            {   // 每帧重算整条轮廓预览（不建实体）
                // jo is the offset of the band's first edge from the baseline. Just 1 gives 0..pw,
                // Just 2 gives -pw..0, and any other value centers the band, so width 200 spans
                // -100..100.
                double pw = Wall.Width, jo = Wall.Just == 1 ? 0 : Wall.Just == 2 ? -pw : -pw / 2;
                List<double[]>? bpv = KtWalls.Band(gp, false, jo, jo + pw, pw, out _);
                stroke.Color = bpv != null ? new SKColor(255, 110, 110) : new SKColor(255, 60, 60, 120);
                stroke.StrokeWidth = 1.6f;
                if (bpv != null) foreach (var q in bpv)
                {
                    using SKPath rp = new();
                    rp.MoveTo(v.Sx(q[0]), v.Sy(q[1]));
                    // Each returned polygon is a flat x,y array drawn as a closed path.
                    for (int i = 2; i + 1 < q.Length; i += 2) rp.LineTo(v.Sx(q[i]), v.Sy(q[i + 1]));
                    rp.Close(); c.DrawPath(rp, stroke);
                }
            }
        }
        // Only the points already placed are joined here; the cursor point is not appended.
        if (mode == Mode.PlNext && plPts.Count > 0)
        {   // 多段线：已落点折线预览
            stroke.Color = Ink(255); stroke.StrokeWidth = 1.5f;
            stroke.PathEffect = null;
            using SKPath pp = new();
            pp.MoveTo(v.Sx(plPts[0].X), v.Sy(plPts[0].Y));
            for (int i = 1; i < plPts.Count; i++)
                pp.LineTo(v.Sx(plPts[i].X), v.Sy(plPts[i].Y));
            c.DrawPath(pp, stroke);
        }
        if (mode == Mode.TxtContent)
        {   // 文字输入实时预览
            // An empty liveText shows "|" so the insertion spot stays visible; txtRot is converted
            // from radians to degrees.
            Prim preT = new()
            {
                Kind = PrimKind.Text,
                Text = liveText.Length > 0 ? liveText : "|",
                X = txtX, Y = txtY, Height = txtH,
                RotDeg = txtRot * 180 / Math.PI,
                Ha = 'l', Va = 'b', Color = GhostCol
            };
            SceneRenderer.DrawPrim(c, preT, v, stroke, fill, null, font);
        }
        if (HasRef && cursorIn)
        {   // 橡皮筋线 + 实时距离 < 角度；比例命令显示比例因子
            stroke.Color = Ink(200); stroke.StrokeWidth = 1;
            // The band is dashed in Target and Grip modes and solid otherwise.
            stroke.PathEffect = mode == Mode.Target || mode == Mode.Grip ? dash : null;
            c.DrawLine(v.Sx(rbX), v.Sy(rbY), v.Sx(px), v.Sy(py), stroke);
            stroke.PathEffect = null;
            double rDist = Math.Sqrt((px - rbX) * (px - rbX) + (py - rbY) * (py - rbY));
            // The angle is taken relative to the UCS and brought into [0, 360): -90 stays -90
            // after % 360 and becomes 270.
            double rAng = (Math.Atan2(py - rbY, px - rbX) - Ucs.Ang) * 180 / Math.PI; rAng %= 360;
            if (rAng < 0) rAng += 360;
            // Scale modes show the factor, using the same formulas as the scale ghost. Other modes
            // show distance and angle formatted with the invariant culture, so the decimal
            // separator does not follow the locale.
            string tip = mode == Mode.ScFactor ? "× " + F(rDist)
                       : mode == Mode.ScNew ? "× " + F(rDist / refLen)
                       : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                             "{0:0.##} < {1:0.#}°", rDist, rAng);
            Tip(c, font, fill, stroke, (float)sx + 18, (float)sy + 34, tip,
                new SKColor(220, 220, 220));
        }
        // 临时标注
        if (mode == Mode.Normal) DrawTempDims(c, v, stroke, fill, font);
        else tdimBoxes.Clear();
        if (mode == Mode.Normal) DrawAlignLocks(c, v, stroke, fill);
        else ClearAlignOverlay();
        // 选集夹点
        if (mode == Mode.Normal || mode == Mode.Grip)
        {
            List<Grip> grs = CurrentGrips();
            // Each box is drawn with b[0] and b[2] as x and b[1] and b[3] as y, mapping b[3] to
            // the rectangle's top edge.
            if (GroupDisplay == 2 && groupBoxes.Count > 0)   // 各成组界限虚线框
            {
                stroke.Color = GripCol; stroke.StrokeWidth = 1;
                stroke.PathEffect = dash;
                foreach (double[] b in groupBoxes)
                    c.DrawRect(new SKRect(v.Sx(b[0]), v.Sy(b[3]), v.Sx(b[2]), v.Sy(b[1])), stroke);
                stroke.PathEffect = null;
            }
            foreach (Grip gr in grs)
            {
                // 视口裁剪：屏外夹点跳过
                float gx = v.Sx(gr.X), gy = v.Sy(gr.Y);
                // A 10 px margin keeps grips that straddle the view edge visible.
                if (gx < -10 || gy < -10 || gx > v.W + 10 || gy > v.H + 10) continue;
                bool hot = ReferenceEquals(gr, hotGrip),
                     hov = ReferenceEquals(gr, hoverGrip);
                // 动态夹点按形状区分
                bool dynGr = gr.K == GripKind.DynLinear || gr.K == GripKind.DynFlip
                          || gr.K == GripKind.DynVis || gr.K == GripKind.DynPoint
                          || gr.K == GripKind.DynRotate;
                // Color priority is hot, then hovered, then dynamic, then normal.
                fill.Color = hot ? GripHotCol
                    : hov ? GripHoverCol
                    : dynGr ? new SKColor(0, 190, 220) : GripCol;
                stroke.Color = GripEdgeCol; stroke.StrokeWidth = 1f;
                stroke.PathEffect = null;
                // Point grips take the dynamic color but keep the 8 px square shape.
                if (!dynGr || gr.K == GripKind.DynPoint)
                {   // 静态/点夹点：方块
                    SKRect r2 = new(gx - 4, gy - 4, gx + 4, gy + 4);
                    c.DrawRect(r2, fill); c.DrawRect(r2, stroke);
                }
                else using (SKPath ap = new())
                {
                    if (gr.K == GripKind.DynVis)    // ▼形
                    { ap.MoveTo(gx - 6, gy - 4); ap.LineTo(gx + 6, gy - 4);
                      ap.LineTo(gx, gy + 6); ap.Close(); }
                    else if (gr.K == GripKind.DynRotate)  // 圆
                    { ap.AddCircle(gx, gy, 5f); }
                    else if (gr.K == GripKind.DynFlip)    // 对向双箭头
                    { ap.MoveTo(gx - 7, gy); ap.LineTo(gx - 2, gy - 5); ap.LineTo(gx - 2, gy + 5); ap.Close();
                      ap.MoveTo(gx + 7, gy); ap.LineTo(gx + 2, gy - 5); ap.LineTo(gx + 2, gy + 5); ap.Close(); }
                    else   // 线性：箭头
                    { ap.MoveTo(gx + 7, gy); ap.LineTo(gx - 3, gy - 6);
                      ap.LineTo(gx - 3, gy + 6); ap.Close(); }
                    c.DrawPath(ap, fill); c.DrawPath(ap, stroke);
                }
            }
        }
        // 框选窗口（左→右实线框；右→左虚线框）
        DrawSelOps(c, v, stroke, fill, dash);
        // A box drag is drawn only while a lasso isn't active; dragging left of the anchor marks a
        // crossing box, which is dashed.
        if (boxOn && cursorIn && !lassoOn)
        {
            float bax = v.Sx(bx), bay = v.Sy(by);
            SKRect ar = new(Math.Min(bax, (float)sx), Math.Min(bay, (float)sy),
                            Math.Max(bax, (float)sx), Math.Max(bay, (float)sy));
            bool cross = sx < bax;
            fill.Color = AreaFill(cross);
            // A fully transparent area fill is skipped.
            if (fill.Color.Alpha > 0) c.DrawRect(ar, fill);
            stroke.Color = AreaEdge(cross);
            stroke.StrokeWidth = 1f; stroke.PathEffect = cross ? dash : null;
            c.DrawRect(ar, stroke); stroke.PathEffect = null;
        }
        // ───── 视口辅助 ─────
        DrawAids(c, v, stroke, fill, font, dash);
        if (mode == Mode.Normal && hoverGrip != null && cursorIn)
        {   // 悬停夹点旁显示提示
            string tip = GripTipText(hoverGrip);
            if (tip != null)
                Tip(c, font, fill, stroke, (float)sx + 18, (float)sy + 18, tip, new SKColor(255, 220, 120));
        }
        // The snap marker appears only while a point is being requested and a snap was found.
        if (snapped && PointMode && cursorIn)
            Marker(c, stroke, font, fill, v.Sx(snap.X), v.Sy(snap.Y), snap.K, (float)sx, (float)sy);
        if (cursorIn && sx >= 0)
        {   // 十字准星 + 拾取框
            stroke.Color = (PaperMode ? CrossLayout : CrossModel) ?? CrossCol; stroke.StrokeWidth = 1; stroke.PathEffect = null;
            // Rounding and adding 0.5 centers the 1 px lines on a pixel row and column.
            float cx = (float)Math.Round(sx) + 0.5f, cy = (float)Math.Round(sy) + 0.5f;
            // The pick box half-size is PickPx clamped to 1..50, and 0 while a point is requested.
            float pg = PointMode ? 0f : (float)Math.Max(1d, Math.Min(50, PickPx));
            // During a bare select prompt or in PickMode the crosshair arms are left out, and only
            // the pick box is drawn.
            if (!(InSelectPrompt && selOp == default) && !PickMode)
            {   // 臂长按 CursorSize 百分比；≥100 时贯穿全屏
                // Below 100, each arm is CursorSize/200 of the longer view side, so 5 on a 1600 px
                // side gives 40 px. At 100 or more the arms reach twice that side and cross the
                // whole view.
                float lg = CursorSize >= 100 ? (float)Math.Max(v.W, v.H) * 2
                                             : (float)(Math.Max(v.W, v.H) * CursorSize / 200);
                double dAng = DraftFrame.Ang;
                double[]? iso = IsoMode ? IsoAxes : null;
                if (iso == null && Math.Abs(dAng) < 1e-9)
                {   // 轴平行：水平/竖直线，裁剪进视口
                    // Each arm stops pg pixels from the center, leaving the pick box area clear,
                    // and is clipped to the view bounds.
                    c.DrawLine(Math.Max(0, cx - lg), cy, cx - pg, cy, stroke);
                    c.DrawLine(cx + pg, cy, Math.Min((float)v.W, cx + lg), cy, stroke);
                    c.DrawLine(cx, Math.Max(0, cy - lg), cx, cy - pg, stroke);
                    c.DrawLine(cx, cy + pg, cx, Math.Min((float)v.H, cy + lg), stroke);
                }
                else
                {   // 框架转角 / 等轴测：十字线沿轴向斜画
                    stroke.IsAntialias = true;
                    // (cs, sn) is the first arm's screen direction and (ds, dc) the second's, with
                    // y negated. In isometric mode both come from the two IsoAxes angles instead
                    // of DraftFrame.Ang.
                    float cs = (float)Math.Cos(dAng), sn = -(float)Math.Sin(dAng),
                          ds = -(float)Math.Sin(dAng), dc = -(float)Math.Cos(dAng);
                    if (iso != null)
                    {
                        cs = (float)Math.Cos(iso[0]); sn = -(float)Math.Sin(iso[0]);
                        ds = (float)Math.Cos(iso[1]); dc = -(float)Math.Sin(iso[1]);
                    }
                    c.DrawLine(cx - lg * cs, cy - lg * sn, cx - pg * cs, cy - pg * sn, stroke);
                    c.DrawLine(cx + pg * cs, cy + pg * sn, cx + lg * cs, cy + lg * sn, stroke);
                    c.DrawLine(cx - lg * ds, cy - lg * dc, cx - pg * ds, cy - pg * dc, stroke);
                    c.DrawLine(cx + pg * ds, cy + pg * dc, cx + lg * ds, cy + lg * dc, stroke);
                }
            }
            // The pick box is a square of side 2·pg centered on the cursor.
            if (!PointMode)   // 点式无拾取框
                c.DrawRect(new SKRect(cx - pg, cy - pg, cx + pg, cy + pg), stroke);
        }
    }
}
