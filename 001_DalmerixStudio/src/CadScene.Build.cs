/*
 * Renders one CAD entity at a time into a Chunk of primitives and snap points, and holds the
 * helpers that rendering uses. Build optionally times Build0. Build0 uses the shared Scene.Items
 * and Scene.Snaps lists as scratch buffers: it records their counts, renders through Ent, removes
 * non-finite output, adds annotative-scale copies through AnnoVariants, then copies the appended
 * range into the chunk and truncates both lists back. AnnoVariants hands the target scale to Ent
 * through annoDimK, annoMl and annoHatchLines, and clears all three after every attempt.
 * LayerIndex and Chain intern shared tables under tableLock when it is set.
 */
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Objects;
using ACadSharp.Tables.Collections;
using CSMath;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace Dalmerix.Studio;

public sealed partial class CadScene
{
    /// <summary>
    /// Loops are flat x,y lists and tbox[i] flags loop i. Unflagged loops are always kept; a
    /// flagged loop is kept only when an odd number of other loops contain its first vertex and its
    /// bounding box. Example: a flagged loop inside one outer loop has depth 1 and is kept, while a
    /// flagged loop inside no loop has depth 0 and is dropped.
    /// </summary>
    static List<List<double>> TextIslands(List<List<double>> loops, List<bool> tbox)
    {
        int n = loops.Count;
        // Each box is {minX, minY, maxX, maxY}. A loop with no complete point keeps the inverted
        // MaxValue/MinValue box, which contains no point.
        List<double[]> bb = loops.Select(l =>
        {
            double a = double.MaxValue;
            double b = double.MaxValue;
            double c = double.MinValue;
            double d = double.MinValue;
            for (int i = 0; i + 1 < l.Count; i += 2)
            {
                { a = Math.Min(a, l[i]); }
                { c = Math.Max(c, l[i]); }
                { b = Math.Min(b, l[i + 1]); }
                { d = Math.Max(d, l[i + 1]); }
                
            }
    
            return new double[] { a, b, c, d };
        }).ToList();
        int[] depth = new int[n];
        for (int i = 0; i < n; i++)
        {
            if (!tbox[i])
            {
                continue;
            }
            // The first vertex stands for the whole loop, so each flagged loop needs at least one
            // x,y pair.
            double x = loops[i][0];
            double y = loops[i][1];
            for (int k = 0; k < n; k++)
            {
                // The two cheap box tests reject most candidates before InPoly runs. The 1e-9
                // slack lets a box that touches or equals the outer box still count as inside it.
                if (k != i
                    && !(x < bb[k][0] || x > bb[k][2] || y < bb[k][1] || y > bb[k][3])
                    && bb[i][0] >= bb[k][0] - 1e-9 && bb[i][2] <= bb[k][2] + 1e-9
                    && bb[i][1] >= bb[k][1] - 1e-9 && bb[i][3] <= bb[k][3] + 1e-9
                    && InPoly(loops[k], x, y))
                {
                    depth[i]++;
                }
            }
        }
        List<List<double>> r = new List<List<double>>();
        for (int i = 0; i < n; i++)
        {
            // Depth is only counted for flagged loops, so unflagged loops pass on the first test.
            if (!tbox[i] || (depth[i] % 2) != 0)
            {
                r.Add(loops[i]);
            }
        }
        return r;
    }
    /// <summary>
    /// Estimates how many pattern-line pieces the hatch would produce and returns true when the
    /// estimate is above 200000. A hatch with no pattern lines returns false at once. Boundary
    /// points are read from pts when given, and are built otherwise.
    /// </summary>
    bool OpenHatchDropped(Hatch ha, List<List<double>> pts = null)
    {
        if (ha.Pattern == null || ha.Pattern.Lines.Count == 0)
        {
            return false;
        }
        // The boundary is flattened with the identity transform, and paths with fewer than two
        // points are skipped.
        if (pts == null)
        {
            pts = new List<List<double>>();
            foreach (Hatch.BoundaryPath p in ha.Paths)
            {
            
                List<double> c = new List<double>();
                foreach (ACadSharp.Entities.Hatch.BoundaryPath.Edge e in p.Edges)
                {
                    HatchEdge(e, Xf.I, c);
                }
    
                if (c.Count >= 4)
                {
                    pts.Add(c);
                }
            }
    
        }
        double dash;
        dash = 0;
        foreach (ACadSharp.Entities.HatchPattern.Line l in ha.Pattern.Lines)
        {
            double nx = -Math.Sin(l.Angle);
            double ny = Math.Cos(l.Angle);
            // den is the perpendicular spacing between neighbouring lines of this pattern family.
            // Near zero it would blow up the division, so that family is skipped.
            double den = Math.Abs(l.Offset.X * nx + l.Offset.Y * ny);
            if (den < 1e-9)
            {
                continue;
            }
            double jump = 0;
            double lo = double.MaxValue;
            double hi = double.MinValue;
            foreach (List<double> pl in pts)
            {
                for (int i = 0; i + 1 < pl.Count; i += 2)
                {
                    // q is the point's position measured across the pattern lines.
                    double q = pl[i] * nx + pl[i + 1] * ny;
                
                    lo = Math.Min(lo, q);
                    hi = Math.Max(hi, q);
                    if (i >= 2)
                    {
                        // jump adds up how far the boundary travels across the lines, counted only
                        // inside one polyline. Example: the square [0,0, 10,0, 10,10, 0,10] with
                        // angle 0 and offset (0,1) gives den 1, jump 10 and span 10, so dash grows
                        // by 10 - 5 = 5.
                        jump += Math.Abs(q - (pl[i - 2] * nx + pl[i - 1] * ny));
                    }
                }
            }
            // When there are no points, or every point lies on one line, the span is empty and the
            // family adds nothing.
            if (hi <= lo)
            {
                continue;
            }
            dash += jump / den - (hi - lo) / den / 2;
        }
        return dash > 200000;
    }
    /// <summary>
    /// Even-odd ray cast toward +x. j starts at the last vertex, so the closing edge is tested too.
    /// For a horizontal edge the y test is false, so the division never runs with yj equal to yi. A
    /// trailing odd coordinate is ignored.
    /// </summary>
    static bool InPoly(List<double> l, double x, double y)
    {
        bool inside = false;
        int n = l.Count / 2;
        int i = 0;
        for (int j = n - 1; i < n; j = i++)
        {
            double xi = l[2 * i];
            double yi = l[2 * i + 1];
            double xj = l[2 * j];
            double yj = l[2 * j + 1];
            if ((yi > y != yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }
        return inside;
    }
    /// <summary>
    /// Returns 0 when the image-variables DisplayFrame is 0, 2 when its bit 2 is set, and 1
    /// otherwise. Example: 3 gives 2 and 1 gives 1. A missing dictionary, a missing entry or any
    /// exception also gives 1.
    /// </summary>
    internal static int ImageFrame(ACadSharp.CadDocument doc)
    {
        try
        {
            RasterVariables rv;
            if (doc.RootDictionary != null && doc.RootDictionary.TryGetEntry("ACAD_IMAGE_VARS", out rv))
            {
                return rv.DisplayFrame == 0 ? 0 : (rv.DisplayFrame & 2) != 0 ? 2 : 1;
            }
        }
    
        catch
        {
        }
        return 1;
    }
    Chunk Build(Entity e)
    {
        if (Prof == null)
        {
            return Build0(e);
        }
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        Chunk ch = Build0(e);
        // Stopwatch ticks are turned into milliseconds as ticks times 1000 divided by Frequency.
        double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        double[] a;
        // Each Prof entry holds the call count in [0] and the total milliseconds in [1], keyed by
        // ObjectName.
        if (!Prof.TryGetValue(e.ObjectName, out a))
        {
            Prof[e.ObjectName] = a = new double[2];
        }
        a[0]++;
        a[1] += ms;
        ProfTop.Add(Tuple.Create(ms, e.Handle.ToString("X") + " " + e.ObjectName + (e is ACadSharp.Entities.Insert ii ? " " + ii.Block?.Name : "") + " " + (ch.P?.Length ?? 0) + " nét"));
        // Once ProfTop holds more than 200 entries, it is sorted slowest first and cut to 20, so
        // only the slowest builds stay listed.
        if (ProfTop.Count > 200)
        {
            ProfTop.Sort((x, y) => y.Item1.CompareTo(x.Item1));
            ProfTop.RemoveRange(20, ProfTop.Count - 20);
        }
        return ch;
    }
    /// <summary>
    /// The precondition is that nothing else appends to Scene.Items or Scene.Snaps while this runs,
    /// because everything from n0 and s0 onward is treated as this entity's output.
    /// </summary>
    Chunk Build0(Entity e)
    {
        Scene s = this.Scene;
        int n0 = s.Items.Count;
        int s0 = s.Snaps.Count;
        // Cleared so that Partial reflects only this entity, not a flag left from an earlier one.
        cullHit = false;
        Layer l0;
        // Layer "0" supplies the inherited colour and linetype. When that layer is absent, white
        // and null are used instead.
        Doc.Layers.TryGetValue("0", out l0);
    
        try
        {
            Ent(
                e, Xf.I, SKColors.White, 0, NoChain,
                l0 != null ? Rgb(l0.Color) : SKColors.White,
                null,
                l0 != null ? l0.LineType : null);
        }
    
        catch (Exception ex)
        {
            BuildErrors++;
            if (BuildError == null)
            {
                // Only the first error's text is kept, but every error is counted. The stack trace
                // is added only when LORLEFEN_SCENE_TRACE is "1".
                BuildError = e.Handle.ToString("X") + " " + e.ObjectName + ": " + ex.GetType().Name + " " + ex.Message + (System.Environment.GetEnvironmentVariable("LORLEFEN_SCENE_TRACE") == "1" ? " @ " + ex.StackTrace : "");
            }
            // On failure the partial output is discarded and the chunk ends up empty, while the
            // build goes on to later entities.
            s.Items.RemoveRange(n0, s.Items.Count - n0);
            s.Snaps.RemoveRange(s0, s.Snaps.Count - s0);
        }
        int bad = 0;
        for (int i = n0; i < s.Items.Count; i++)
        {
            if (!FinitePrim(s.Items[i]))
            {
                bad++;
            }
        }
        if (bad > 0)
        {
            // FindAll keeps the surviving primitives in their original order.
            List<Prim> keep = s.Items.GetRange(n0, s.Items.Count - n0).FindAll(FinitePrim);
            s.Items.RemoveRange(n0, s.Items.Count - n0);
            s.Items.AddRange(keep);
            NonFinite += bad;
        }
        bool bs = false;
        for (int i = s0; i < s.Snaps.Count; i++)
        {
            SnapPt v = s.Snaps[i];
    
            if (!Fin(v.X) || !Fin(v.Y))
            {
                bs = true;
                break;
            }
        }
        if (bs)
        {
            // Bad snap points are dropped in the same way, but they are not counted in NonFinite.
            List<SnapPt> keep = s.Snaps.GetRange(s0, s.Snaps.Count - s0).FindAll(q => Fin(q.X) && Fin(q.Y));
            s.Snaps.RemoveRange(s0, s.Snaps.Count - s0);
            s.Snaps.AddRange(keep);
        }
        // Variants are appended after the finite filter, and the filter inside AnnoVariants covers
        // them. They still fall inside the dimming and copying ranges below.
        AnnoVariants(e, n0, s0, l0);
        if (ShowHidden && e.IsInvisible)
        {
            for (int i = n0; i < s.Items.Count; i++)
            {
                // Dims every primitive of an invisible entity, variants included, to alpha 70 of
                // 255.
                s.Items[i].Color = s.Items[i].Color.WithAlpha(70);
            }
        }
    
        // The appended ranges are copied out so that the shared lists can be truncated before
        // returning.
        Prim[] p = new Prim[s.Items.Count - n0];
        s.Items.CopyTo(n0, p, 0, p.Length);
        SnapPt[] sn2 = new SnapPt[s.Snaps.Count - s0];
        s.Snaps.CopyTo(s0, sn2, 0, sn2.Length);
        Chunk ch = new Chunk { E = e, P = p, S = sn2, Partial = cullHit };
        ACadSharp.Entities.Insert ins = e as ACadSharp.Entities.Insert;
        if (ins != null && ch.P.Length > 0)
        {
            try
            {
                // Sig is only computed for an insert that produced primitives. If it throws, Sig
                // stays unset.
                ch.Sig = InsSig.Of(ins);
            }
            catch
            {
            }
        }
        foreach (Prim q in ch.P)
        {
            q.Owner = e;
        }
    
        // Truncating restores both lists to their counts on entry, so the next Build0 starts from
        // the same state.
        s.Items.RemoveRange(n0, s.Items.Count - n0);
        s.Snaps.RemoveRange(s0, s.Snaps.Count - s0);
        return ch;
    }
    /// <summary>
    /// Transforms the block by moving its base point to the origin, applying the content scale,
    /// rotation and location, and then m. Plain entities and constant attribute definitions are
    /// drawn directly. Hidden definitions are skipped. Other definitions become a TextEntity whose
    /// value comes from the matching block attribute, or from the definition when none matches.
    /// </summary>
    void MLeaderBlock(MultiLeader ml, MultiLeaderObjectContextData cd, Xf m, SKColor col, int depth, int[] chain, LineType elt)
    {
    
        BlockRecord br = cd.BlockContent;
        XYZ bp = br.BlockEntity != null ? br.BlockEntity.BasePoint : XYZ.Zero;
        XYZ sc = cd.BlockContentScale;
        // A zero scale component is read as 1. Example: a content scale of (0, 2) gives sx = 1 and
        // sy = 2.
        double sx = sc.X != 0 ? sc.X : 1;
        double sy = sc.Y != 0 ? sc.Y : 1;
        Xf o2w = Xf.Move(-bp.X, -bp.Y).Then(Xf.Scale(sx, sy))
            .Then(Xf.Rot(cd.BlockContentRotation))
            .Then(Xf.Move(cd.BlockContentLocation.X, cd.BlockContentLocation.Y)).Then(m);
        foreach (Entity be in DrawOrder(br))
        {
            AttributeDefinition ad = be as AttributeDefinition;
            if (ad == null || (ad.Flags & AttributeFlags.Constant) != 0)
            {
                Ent(be, o2w, col, depth + 1, chain, col, elt, null);
                continue;
            }
            if ((ad.Flags & AttributeFlags.Hidden) != 0)
            {
                continue;
            }
            // Matching is by reference to the definition. A match whose Text is null yields an
            // empty value, and that value is then not drawn.
            MultiLeader.BlockAttribute ba = ml.BlockAttributes.FirstOrDefault(a => a.AttributeDefinition == ad);
            TextEntity t = new TextEntity
            {
                Value = ba == null ? ad.Value : (ba.Text ?? ""),
    
                InsertPoint = ad.InsertPoint,
                AlignmentPoint = ad.AlignmentPoint,
                Height = ad.Height,
                Rotation = ad.Rotation,
                WidthFactor = ad.WidthFactor,
                ObliqueAngle = ad.ObliqueAngle,
                HorizontalAlignment = ad.HorizontalAlignment,
                VerticalAlignment = ad.VerticalAlignment,
                Normal = ad.Normal,
                Layer = ad.Layer,
                Color = ad.Color
            };
            // The style is copied only when the definition has one, so otherwise the new entity's
            // own default remains.
            if (ad.Style != null)
            {
                t.Style = ad.Style;
            }
            if (t.Value.Length > 0)
            {
                Ent(t, o2w, col, depth + 1, chain, col, elt, null);
            }
        }
    }
    /// <summary>
    /// For text, mtext, insert, dimension, hatch and multileader entities, tags the current-scale
    /// primitives with an AnnoTag. It then renders one more copy for each other scale in
    /// tag.Scales, marked with AnnoK. It returns without changes when nothing was drawn, the tag
    /// lookup throws or yields null, or the normal is not +Z.
    /// </summary>
    void AnnoVariants(Entity e, int n0, int s0, Layer l0)
    {
        Scene s = this.Scene;
        if (s.Items.Count == n0
            || !(e is TextEntity || e is MText || e is ACadSharp.Entities.Insert || e is ACadSharp.Entities.Dimension || e is ACadSharp.Entities.Hatch || e is ACadSharp.Entities.MultiLeader))
        {
            return;
        }
        AnnoTag tag;
        try
        {
            tag = Annot.TagOf(e, DimGen.CannoScale(Doc));
        }
        catch
        {
            tag = null;
        }
        if (tag == null)
        {
            return;
        }
        Dimension dd = e as Dimension;
        // A dimension that DimGen cannot rebuild proceeds only when each non-current scale has a
        // stored block from AnnoDimBlock.
        if (dd != null && !DimGen.CanRebuild(dd)
            && !tag.Scales.All(k => AnnoTag.Same(k, tag.Cur) || AnnoDimBlock(dd, k) != null))
        {
            return;
        }
        TextEntity te = e as TextEntity;
        // A multileader uses its text normal only when it has text contents and a nonzero Z. In
        // every other case it falls back to +Z.
        XYZ normal = te != null ? te.Normal : ((e as MText)?.Normal
            ?? (e as ACadSharp.Entities.Insert)?.Normal
            ?? (e as ACadSharp.Entities.Hatch)?.Normal
            ?? ((e as ACadSharp.Entities.MultiLeader)?.ContextData is { HasTextContents: true } ctn
                && ctn.TextNormal.Z != 0 ? ctn.TextNormal : XYZ.AxisZ));
        // Only entities lying flat and facing +Z, within 1e-9, get tags and variants.
        if (Math.Abs(normal.X) > 1e-9 || Math.Abs(normal.Y) > 1e-9 || normal.Z <= 0)
        {
            return;
        }
        AnnoObjects++;
        for (int i = n0; i < s.Items.Count; i++)
        {
            s.Items[i].Anno = tag;
        }
        foreach (double k in tag.Scales)
        {
            // The current scale is already drawn, so it is not rendered again.
            if (AnnoTag.Same(k, tag.Cur))
            {
                continue;
            }
            int n1 = s.Items.Count;
            int s1 = s.Snaps.Count;
            try
            {
                if (e is Dimension)
                {
                    // annoDimK tells Ent which scale to build the dimension at. The finally block
                    // resets it, so later Ent calls go back to normal behaviour.
                    annoDimK = k;
                    Ent(
                        e, Xf.I, SKColors.White, 0, NoChain,
                        l0 != null ? Rgb(l0.Color) : SKColors.White,
                        null,
                        l0 != null ? l0.LineType : null);
                }
                else if (e is ACadSharp.Entities.MultiLeader ml && ml.ContextData != null)
                {
                    // A stored context at scale k that has leader roots is preferred. Otherwise
                    // the current context is scaled by k / tag.Cur.
                    MultiLeaderObjectContextData o = AnnoScale.Contexts(ml).OfType<MultiLeaderObjectContextData>()
                        .FirstOrDefault(c => AnnoTag.Same(Annot.K(c.Scale), k) && c.LeaderRoots.Count > 0);
                    if (o == null)
                    {
                        o = new MultiLeaderObjectContextData();
                        MLeaderOps.FillScaled(o, ml.ContextData, k / tag.Cur, k);
                    }
                    annoMl = o;
                    Ent(
                        e, Xf.I, SKColors.White, 0, NoChain,
                        l0 != null ? Rgb(l0.Color) : SKColors.White,
                        null,
                        l0 != null ? l0.LineType : null);
                }
                else if (e is ACadSharp.Entities.Hatch h)
                {
                    HatchObjectContextData o = AnnoScale.Contexts(h).OfType<HatchObjectContextData>()
                        .FirstOrDefault(c => AnnoTag.Same(Annot.K(c.Scale), k) && c.Lines.Count > 0);
                    // Stored pattern lines for scale k are preferred. Otherwise they are computed
                    // at the ratio k / tag.Cur.
                    annoHatchLines = o != null ? o.Lines : AnnoScale.HatchLinesAt(h, k / tag.Cur);
                    Ent(
                        e, Xf.I, SKColors.White, 0, NoChain,
                        l0 != null ? Rgb(l0.Color) : SKColors.White,
                        null,
                        l0 != null ? l0.LineType : null);
                }
                else
                {
                    // The anchor is the MText anchor, the insert point of a block reference, or
                    // the alignment point of text that is not left/baseline and not Fit or
                    // Aligned. In every other case it is the text insert point.
                    XYZ a = e is MText mt ? AnnoScale.MAnchor(mt) : e is ACadSharp.Entities.Insert ai ? ai.InsertPoint
                        : e is TextEntity tt && (tt.HorizontalAlignment != TextHorizontalAlignment.Left
                           || tt.VerticalAlignment != ACadSharp.Entities.TextVerticalAlignmentType.Baseline)
                           && tt.HorizontalAlignment != TextHorizontalAlignment.Fit
                           && tt.HorizontalAlignment != TextHorizontalAlignment.Aligned
                            ? tt.AlignmentPoint : ((TextEntity)e).InsertPoint;
                    double r = k / tag.Cur;
                    // Scales about the anchor. Example: with Cur 1, k 2 and anchor (10,0), the
                    // point (12,0) maps to (14,0).
                    Xf o2w = Xf.Move(-a.X, -a.Y).Then(Xf.Scale(r, r)).Then(Xf.Move(a.X, a.Y));
                    // The shift moves the scaled insertion point onto the position stored for
                    // scale k, when one exists.
                    CSMath.XY sh = AnnoShift(e, k, a, r);
                    if (sh.X != 0 || sh.Y != 0)
                    {
                        o2w = o2w.Then(Xf.Move(sh.X, sh.Y));
                    }
    
                    Ent(
                        e, o2w, SKColors.White, 0, NoChain,
                        l0 != null ? Rgb(l0.Color) : SKColors.White,
                        null,
                        l0 != null ? l0.LineType : null);
                }
            }
            catch
            {
                // A variant that throws loses its partial primitives. Its snap points are dropped
                // further down anyway.
                s.Items.RemoveRange(n1, s.Items.Count - n1);
            }
            finally
            {
                annoDimK = 0;
                annoHatchLines = null;
                annoMl = null;
            }
            for (int i = n1; i < s.Items.Count; i++)
            {
    
                if (!FinitePrim(s.Items[i]))
                {
                    // i is stepped back after RemoveAt so that the element shifted into slot i is
                    // checked as well.
                    s.Items.RemoveAt(i);
                    i--;
                }
                else
                {
                    s.Items[i].Anno = tag;
                    s.Items[i].AnnoK = k;
                }
            }
            if (s.Items.Count > n1)
            {
                // Only variants that left at least one primitive are counted.
                AnnoVariantCount++;
            }
            // Snap points from variants are always discarded, so only current-scale snap points
            // stay in the scene.
            s.Snaps.RemoveRange(s1, s.Snaps.Count - s1);
        }
    }
    /// <summary>
    /// Returns the dimension block stored for scale k. A block is accepted only if it belongs to
    /// the same document and differs from the dimension's own block, and null is returned
    /// otherwise.
    /// </summary>
    static BlockRecord AnnoDimBlock(Dimension d, double k)
    {
        foreach (AnnotScaleObjectContextData x in AnnoScale.Contexts(d))
        {
            DimensionObjectContextData dc = x as DimensionObjectContextData;
            if (dc != null && AnnoTag.Same(Annot.K(x.Scale), k)
                && dc.Block != null && dc.Block.Document == d.Document && dc.Block != d.Block)
            {
                return dc.Block;
            }
        }
        return null;
    }
    /// <summary>
    /// Returns the offset from where uniform scaling about a by r puts the entity's insertion point
    /// to the insertion point stored for scale k. Example: with a (0,0), p0 (5,5) and r 2, the
    /// scaled point is (10,10); a stored (11,10) gives (1,0). Offsets within 1e-9 times max(1,
    /// |x|+|y|), NaN offsets, unsupported kinds and exceptions all give (0,0).
    /// </summary>
    static CSMath.XY AnnoShift(Entity e, double k, XYZ a, double r)
    {
    
        try
        {
            AnnotScaleObjectContextData c = AnnoScale.Contexts(e).FirstOrDefault(x => AnnoTag.Same(Annot.K(x.Scale), k));
            XYZ p0;
            CSMath.XY p1;
            if (c is TextObjectContextData tw && e is TextEntity t0)
            {
                p0 = t0.InsertPoint;
                p1 = tw.InsertionPoint;
            }
            else if (c is MTextObjectContextData mw && e is MText m0)
            {
                p0 = m0.InsertPoint;
                p1 = new CSMath.XY(mw.InsertionPoint.X, mw.InsertionPoint.Y);
            }
            else if (c is BlockReferenceObjectContextData bw && e is ACadSharp.Entities.Insert i0)
            {
                p0 = i0.InsertPoint;
                p1 = new CSMath.XY(bw.InsertionPoint.X, bw.InsertionPoint.Y);
            }
            else
            {
                return new CSMath.XY(0, 0);
            }
            double x = a.X + (p0.X - a.X) * r;
            double y = a.Y + (p0.Y - a.Y) * r;
            double dx = p1.X - x;
            double dy = p1.Y - y;
            double t = 1e-9 * Math.Max(1, Math.Abs(x) + Math.Abs(y));
            return (Math.Abs(dx) <= t && Math.Abs(dy) <= t) || double.IsNaN(dx) || double.IsNaN(dy)
                ? new CSMath.XY(0, 0) : new CSMath.XY(dx, dy);
        }
        catch
        {
            return new CSMath.XY(0, 0);
        }
    }
    static bool Fin(double v)
    {
        return !double.IsNaN(v) && !double.IsInfinity(v);
    }
    /// <summary>
    /// Text is judged only by its position, height and rotation. Other primitives are judged by
    /// every value in Pts, and null Pts counts as finite.
    /// </summary>
    static bool FinitePrim(Prim p)
    {
        if (p.Kind == PrimKind.Text)
        {
            return Fin(p.X) && Fin(p.Y) && Fin(p.Height) && Fin(p.RotDeg);
        }
        if (p.Pts != null)
        {
            foreach (double z in p.Pts)
            {
                if (!Fin(z))
                {
                    return false;
                }
            }
        }
    
        return true;
    }
    /// <summary>
    /// Interns a layer name to an index in first-seen order, so the first name gets 0. It locks
    /// tableLock only when that lock exists.
    /// </summary>
    int LayerIndex(string name)
    {
        if (tableLock != null)
        {
            lock (tableLock)
            {
                return LayerIndex0(name);
            }
        }
        return LayerIndex0(name);
    }
    int LayerIndex0(string name)
    {
        int i;
        if (layerIx.TryGetValue(name, out i))
        {
            return i;
        }
    
        i = LayerNames.Count;
        LayerNames.Add(name);
        layerIx[name] = i;
        return i;
    }
    int[] Chain(int[] parent, int li)
    {
        if (tableLock != null)
        {
            lock (tableLock)
            {
                return Chain0(parent, li);
            }
        }
        return Chain0(parent, li);
    }
    /// <summary>
    /// Memoises the chain made by appending li to parent, so repeated calls return the same array.
    /// Example: [3] with 5 gives [3,5]. The int[] keys compare by reference, so an equal but
    /// separate parent array gets its own entry.
    /// </summary>
    int[] Chain0(int[] parent, int li)
    {
        Dictionary<int, int[]> ch;
        if (!chainCache.TryGetValue(parent, out ch))
        {
            chainCache[parent] = ch = new Dictionary<int, int[]>();
        }
        int[] c;
        if (ch.TryGetValue(li, out c))
        {
            return c;
        }
        c = new int[parent.Length + 1];
        Array.Copy(parent, c, parent.Length);
        c[parent.Length] = li;
        return ch[li] = c;
    }
    /// <summary>
    /// A missing key reads as 0, so its first call stores 1.
    /// </summary>
    static void Count(SortedDictionary<string, int> d, string k)
    {
        int v;
        d.TryGetValue(k, out v);
        d[k] = v + 1;
    }
    /// <summary>
    /// True colours map directly to RGB. Index 7, together with any index outside 1–255 (ByBlock is
    /// 0, ByLayer is 256), maps to white. Other indexes use the colour's RGB value.
    /// </summary>
    static SKColor Rgb(ACadSharp.Color c)
    {
        if (c.IsTrueColor)
        {
            return new SKColor(c.R, c.G, c.B);
        }
        short i = c.Index;
        if (i <= 0 || i >= 256 || i == 7)
        {
            return SKColors.White;
        }
        return new SKColor(c.R, c.G, c.B);
    }
    static bool IsLayer0(Entity e)
    {
        // An entity with no layer is treated as being on layer "0".
        return e.Layer == null || e.Layer.Name == "0";
    }
    internal static string MTextPlain(MText mt)
    {
        // A null value is read as empty. TextCodes runs before the MText codes are stripped.
        return MTextStrip(TextCodes(mt.Value ?? ""));
    }
    /// <summary>
    /// Drops braces and turns paragraph codes into newlines and \~ into a no-break space. Parameter
    /// codes are skipped through their ';', and toggle codes are removed. Any other escaped
    /// character is kept literally, so \{ becomes {, and a trailing lone backslash stays.
    /// </summary>
    internal static string MTextStrip(string v)
    {
        if (string.IsNullOrEmpty(v))
        {
            return v ?? "";
        }
        System.Text.StringBuilder sb = new System.Text.StringBuilder(v.Length);
        for (int i = 0; i < v.Length; i++)
        {
            char ch = v[i];
            if (ch == '{' || ch == '}')
            {
                continue;
            }
            if (ch != '\\' || i + 1 >= v.Length)
            {
                sb.Append(ch);
                continue;
            }
    
            char c = v[++i];
    
            switch (c)
            {
                case 'P':
                case 'N':
                case 'n':
                case 'X':
                    sb.Append(Environment.NewLine);
                    break;
                case '~':
                    sb.Append('\u00A0');
                    break;
                case 'S':
                    {
                        // Stacked fractions keep the parts on both sides of ^, / or # and join
                        // them with "/". Examples: \S1#4; gives 1/4, and \S^2; gives 2.
                        int e = v.IndexOf(';', i + 1);
                        string frac = e < 0 ? v.Substring(i + 1) : v.Substring(i + 1, e - i - 1);
                        int k = frac.IndexOfAny(new char[] { '^', '/', '#' });
                        if (k < 0)
                        {
                            sb.Append(frac);
                        }
                        else
                        {
                            string a = frac.Substring(0, k).Trim();
                            string b = frac.Substring(k + 1).Trim();
                            sb.Append(a.Length == 0 || b.Length == 0 ? a + b : a + "/" + b);
                        }
                        // Without a ';' the rest of the string is consumed.
                        i = e < 0 ? v.Length : e;
                    }
                    break;
                case 'A':
                case 'C':
                case 'F':
                case 'H':
                case 'Q':
                case 'T':
                case 'W':
                case 'c':
                case 'f':
                case 'h':
                case 'p':
                    {
                        // Example: \H2.5;abc leaves abc. An unterminated code swallows the rest of
                        // the string.
                        int e = v.IndexOf(';', i + 1);
                        i = e < 0 ? v.Length : e;
                    }
                    break;
                case 'K':
                case 'L':
                case 'O':
                case 'k':
                case 'l':
                case 'o':
                    // Strike-through, underline and overline toggles carry no text and are
                    // dropped.
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
