using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Spatial transforms for MULTILEADER, applied to its context data.
/// </summary>
public static class MLeaderOps
{
    /// <summary>Rigid / uniform transform: move, rotate, uniform scale, mirror.</summary>
    public static void Xform(MultiLeader ml, Xf2 t)
    {
        MultiLeaderObjectContextData cd = ml.ContextData;
        if (cd is null) return;
        bool annotative = ml.EnableAnnotationScale;
        Xform(cd, t);
        // Annotative entities keep their scale factor, because their sizes come from the
        // annotation scale. Only non-annotative ones scale the entity-level sizes here. Context
        // sizes are always scaled inside Xform(cd, t).
        if (t.K != 1 && !annotative)
        {
            cd.ScaleFactor *= t.K;
            ml.ArrowheadSize *= t.K;
            ml.LandingDistance *= t.K;
        }
    }

    static void Xform(MultiLeaderObjectContextData cd, Xf2 t)
    {
        double k = t.K;
        cd.ContentBasePoint = t.P(cd.ContentBasePoint);
        cd.TextLocation = t.P(cd.TextLocation);
        // Directions are renormalized, so a scaling K does not leave them with length K.
        cd.Direction = Unit(t.V(cd.Direction));
        cd.TextRotation += t.Ang;
        cd.BasePoint = t.P(cd.BasePoint);
        cd.BaseDirection = Unit(t.V(cd.BaseDirection));
        cd.BaseVertical = Unit(t.V(cd.BaseVertical));
        cd.BlockContentLocation = t.P(cd.BlockContentLocation);
        cd.BlockContentRotation += t.Ang;
        // The world transform is applied after the existing block matrix, so block geometry
        // follows the points above.
        if (cd.HasContentsBlock) cd.TransformationMatrix = Compose(t, cd.TransformationMatrix);
        foreach (var root in cd.LeaderRoots)
        {
            root.ConnectionPoint = t.P(root.ConnectionPoint);
            root.Direction = Unit(t.V(root.Direction));
            MapPairs(root.BreakStartEndPointsPairs, t.P);
            foreach (var line in root.Lines)
            {
                for (int i = 0; i < line.Points.Count; i++) line.Points[i] = t.P(line.Points[i]);
                MapPairs(line.StartEndPoints, t.P);
            }
        }
        // Lengths scale by K only when it differs from 1. A negative K would also negate the
        // sizes.
        if (k != 1) Sizes(cd, k);                   // arrowheads etc. are spatial lengths
    }

    // ---------- sizes — one place, used by Xform (uniform) and FillScaled (anchor-scaled) ----------

    static void Sizes(MultiLeaderObjectContextData cd, double r)
    {
        cd.TextHeight *= r;
        cd.ArrowheadSize *= r;
        cd.LandingGap *= r;
        cd.BoundaryWidth *= r;
        cd.BoundaryHeight *= r;
        cd.ColumnWidth *= r;
        cd.ColumnGutter *= r;
        for (int i = 0; i < cd.ColumnSizes.Count; i++) cd.ColumnSizes[i] *= r;
        cd.BlockContentScale = new XYZ(cd.BlockContentScale.X * r, cd.BlockContentScale.Y * r, cd.BlockContentScale.Z * r);
        foreach (var root in cd.LeaderRoots)
        {
            root.LandingDistance *= r;
            foreach (var line in root.Lines) line.ArrowheadSize *= r;
        }
    }

    static void MapPairs(IList<MultiLeaderObjectContextData.StartEndPointPair> ps, Func<XYZ, XYZ> f)
    {
        for (int i = 0; i < ps.Count; i++) ps[i] = new MultiLeaderObjectContextData.StartEndPointPair(f(ps[i].StartPoint), f(ps[i].EndPoint));
    }

    // Compose a world transform after the block transform: the world coordinates of the block
    // geometry follow. Only the linear/translate part.
    static Matrix4 Compose(Xf2 t, Matrix4 m)
    {
        // Row-major world matrix: rotation times K in the upper 2x2, K on Z. The translation is
        // taken from where the origin maps, so the same matrix fits any rotation or mirror that
        // Xf2 encodes.
        var w = new double[16] { t.Cos * t.K, -t.Sin * t.K, 0, 0, t.Sin * t.K, t.Cos * t.K, 0, 0, 0, 0, t.K, 0, 0, 0, 0, 1 };
        var tp = t.P(new XYZ(0, 0, 0)); w[3] = tp.X; w[7] = tp.Y;
        return new Matrix4(Mul(w, Rows(m)));
    }

    /// <summary>
    /// Flattens the matrix into the row-major order that Mul and the Matrix4 constructor use here.
    /// The M-index reads column first.
    /// </summary>
    static double[] Rows(Matrix4 m) => new[] { m.M00, m.M10, m.M20, m.M30, m.M01, m.M11, m.M21, m.M31, m.M02, m.M12, m.M22, m.M32, m.M03, m.M13, m.M23, m.M33 };

    static double[] Mul(double[] a, double[] b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double s = 0;
                for (int kk = 0; kk < 4; kk++) s += a[i * 4 + kk] * b[kk * 4 + j];
                r[i * 4 + j] = s;
            }
        return r;
    }

    /// <summary>
    /// A zero vector is returned as is, not divided by zero.
    /// </summary>
    static XYZ Unit(XYZ v) { double l = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z); return l > 0 ? new XYZ(v.X / l, v.Y / l, v.Z / l) : v; }

    // ---------- move the content only — a translation of the content points ----------
    // The content locations, the block matrix, the connection points and the break pairs move;
    // the leader lines themselves are untouched.
    public static void MoveContent(MultiLeaderObjectContextData cd, double dx, double dy)
    {
        var t = Xf2.Move(dx, dy);
        cd.ContentBasePoint = t.P(cd.ContentBasePoint);
        cd.TextLocation = t.P(cd.TextLocation);
        cd.BlockContentLocation = t.P(cd.BlockContentLocation);
        if (cd.HasContentsBlock) cd.TransformationMatrix = Compose(t, cd.TransformationMatrix);
        foreach (var root in cd.LeaderRoots)
        {
            root.ConnectionPoint = t.P(root.ConnectionPoint);   // attachment: moves with the content
            MapPairs(root.BreakStartEndPointsPairs, t.P);       // break pairs move with the content
        }
    }

    // ---------- mirror: composed at the ContextData level ----------
    // The axis passes through (cx, cy) with unit direction (ux, uy). Leader geometry is reflected
    // point by point. The content is not reflected: it is placed about the mirrored base point with
    // the reflected rotation, so text stays right-reading. When the leg changes side relative to
    // the content, left/right attachment and alignment are swapped.
    public static void Mirror(MultiLeader ml, double cx, double cy, double ux, double uy)
    {
        MultiLeaderObjectContextData cd = ml.ContextData;
        if (cd is null) return;
        // Reflects a point across the line through (cx, cy) with unit direction (ux, uy). The
        // formula assumes (ux, uy) already has length 1. Z is kept.
        Func<XYZ, XYZ> M = p =>
        {
            double vx = p.X - cx, vy = p.Y - cy, d = vx * ux + vy * uy;
            return new XYZ(cx + 2 * d * ux - vx, cy + 2 * d * uy - vy, p.Z);
        };
        // Same reflection for a direction vector, without the translation.
        Func<XYZ, XYZ> MV = v => { double d = v.X * ux + v.Y * uy; return new XYZ(2 * d * ux - v.X, 2 * d * uy - v.Y, v.Z); };
        // mirrored content rotation: reflection of the old content direction across the axis line
        double a0 = cd.TextRotation, aa = Math.Atan2(uy, ux);
        double rA = Norm(2 * aa - a0), rB = Norm(rA + Math.PI);
        // Pick whichever of the reflected angle and its opposite lies closer to the old rotation,
        // so text stays right-reading. The 1e-9 margin keeps rA on a tie.
        double g = Dist(rB, a0) < Dist(rA, a0) - 1e-9 ? rB : rA;
        var o0 = new XYZ(Math.Cos(a0), Math.Sin(a0), 0);                // old content direction
        var o1 = new XYZ(Math.Cos(g), Math.Sin(g), 0);                  // new content direction
        // With no leader roots, the leg is taken as the content direction itself.
        var d0 = cd.LeaderRoots.Count > 0 ? cd.LeaderRoots[0].Direction : o0;
        var d1 = MV(d0);                                                // mirrored leg direction
        // R over the content plane: u along o0, v across it. v is kept, u flips when the leg
        // changes side relative to the content direction.
        bool flip = Math.Sign(Dot(d0, o0)) != Math.Sign(Dot(d1, o1)) && Math.Abs(Dot(d0, o0)) > 1e-9;
        var ob0 = cd.ContentBasePoint;
        var ob1 = M(ob0);
        Func<XYZ, XYZ> R = p =>
        {
            // u and v are the point's coordinates in the old content frame about the old base
            // point. R rebuilds the point in the new frame about the mirrored base point, so
            // content keeps its shape instead of being reflected.
            double u = Dot(new XYZ(p.X - ob0.X, p.Y - ob0.Y, 0), o0);
            double v = Dot(new XYZ(p.X - ob0.X, p.Y - ob0.Y, 0), new XYZ(-o0.Y, o0.X, 0));
            if (flip) u = -u;
            return new XYZ(ob1.X + u * o1.X - v * o1.Y, ob1.Y + u * o1.Y + v * o1.X, p.Z);
        };
        // content-local points (the same frame)
        cd.TextLocation = R(cd.TextLocation);
        cd.BlockContentLocation = R(cd.BlockContentLocation);
        cd.ContentBasePoint = ob1;
        // leader side: base point + the whole content frame
        cd.BasePoint = M(cd.BasePoint);
        cd.TextRotation = g;
        cd.Direction = o1;
        cd.BaseDirection = o1;
        cd.BaseVertical = new XYZ(-o1.Y, o1.X, 0);
        cd.BlockContentRotation += g - a0;
        if (cd.HasContentsBlock)
        {
            double cosA = Math.Cos(cd.BlockContentRotation), sinA = Math.Sin(cd.BlockContentRotation);
            var s = cd.BlockContentScale; var lo = cd.BlockContentLocation;
            // The block matrix is rebuilt from rotation, scale and location rather than composed
            // with the mirror. This keeps it free of a reflection, in line with the unreflected
            // content.
            cd.TransformationMatrix = new Matrix4(new double[]
            {
                s.X * cosA, -s.Y * sinA, 0, lo.X,
                s.X * sinA,  s.Y * cosA, 0, lo.Y,
                0, 0, s.Z, lo.Z,
                0, 0, 0, 1
            });
        }
        foreach (var root in cd.LeaderRoots)
        {
            root.ConnectionPoint = M(root.ConnectionPoint);
            root.Direction = MV(root.Direction);
            MapPairs(root.BreakStartEndPointsPairs, M);
            foreach (var line in root.Lines)
            {
                for (int i = 0; i < line.Points.Count; i++) line.Points[i] = M(line.Points[i]);
                MapPairs(line.StartEndPoints, M);
            }
        }
        // a flip reverses the reading side: swap left/right on the context data and the entity.
        if (flip)
        {
            // Both the context data and the entity copies are swapped so that the two stay in
            // agreement. Center and other values pass through unchanged.
            cd.TextAttachmentPoint = Swap(cd.TextAttachmentPoint);
            cd.TextAlignment = Swap(cd.TextAlignment);
            ml.TextAttachmentPoint = Swap(ml.TextAttachmentPoint);
            ml.TextAlignment = Swap(ml.TextAlignment);
        }

    }

    static TextAttachmentPointType Swap(TextAttachmentPointType a) => a == TextAttachmentPointType.Right ? TextAttachmentPointType.Left : a == TextAttachmentPointType.Left ? TextAttachmentPointType.Right : a;
    static TextAlignmentType Swap(TextAlignmentType a) => a == TextAlignmentType.Right ? TextAlignmentType.Left : a == TextAlignmentType.Left ? TextAlignmentType.Right : a;
    static double Dot(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y;
    /// <summary>
    /// Maps any angle into [0, Tau). For example, -0.5 becomes Tau - 0.5.
    /// </summary>
    static double Norm(double a) { a %= Math.Tau; return a < 0 ? a + Math.Tau : a; }
    /// <summary>
    /// Shortest angular distance, at most Pi. For example, 0.1 and Tau - 0.1 are 0.2 apart.
    /// </summary>
    static double Dist(double a, double b) { double d = Math.Abs(Norm(a) - Norm(b)); return Math.Min(d, Math.Tau - d); }

    // ---------- annotative apply: scale about the anchor, uniform ----------
    // The anchor (first root connection point) stays put.

    public static XYZ Anchor(MultiLeaderObjectContextData cd) => cd.LeaderRoots.Count > 0 ? cd.LeaderRoots[0].ConnectionPoint : cd.ContentBasePoint;

    /// <summary>Fill a context with the source geometry scaled by r about the anchor (first leader
    /// root's connection point) and set its scale factor to k. Leader roots are copied whole.</summary>
    public static void FillScaled(MultiLeaderObjectContextData dst, MultiLeaderObjectContextData src, double r, double k)
    {
        CopyGeom(src, dst);
        dst.ScaleFactor = k;
        // At r equal to 1 the plain copy already is the result, so no scaling is applied.
        if (AnnoTag.Same(r, 1)) return;                            // base: the copy is the base
        XYZ ax = Anchor(dst);
        // Scaling is about the anchor in XY only. For example, with the anchor at (10, 0) and r =
        // 2, the point (12, 0) moves to (14, 0).
        Func<XYZ, XYZ> sc = p => new XYZ(ax.X + (p.X - ax.X) * r, ax.Y + (p.Y - ax.Y) * r, p.Z);
        dst.ContentBasePoint = sc(dst.ContentBasePoint);
        dst.TextLocation = sc(dst.TextLocation);
        dst.BlockContentLocation = sc(dst.BlockContentLocation);
        Sizes(dst, r);                                             // text/arrow/landing/gap/boundary/column
        if (dst.HasContentsBlock)                                  // scale the linear part of the block matrix
        {
            var rows = Rows(dst.TransformationMatrix);
            // The 3x3 linear entries are scaled. The translation is scaled about the anchor in XY,
            // like the points above.
            foreach (int i in new[] { 0, 1, 2, 4, 5, 6, 8, 9, 10 }) rows[i] *= r;
            rows[3] = ax.X + (rows[3] - ax.X) * r;
            rows[7] = ax.Y + (rows[7] - ax.Y) * r;
            dst.TransformationMatrix = new Matrix4(rows);
        }
    }

    /// <summary>Copy geometry between contexts by enumerating the context data's own settable
    /// properties. Leader roots are deep-copied, a null TextStyle is not copied over, and the
    /// column sizes are copied item by item.</summary>
    readonly static PropertyInfo[] GeomProps = typeof(MultiLeaderObjectContextData).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.DeclaringType == typeof(MultiLeaderObjectContextData) && p.CanRead && p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0).ToArray();

    public static void CopyGeom(MultiLeaderObjectContextData src, MultiLeaderObjectContextData dst)
    {
        // Copying onto itself would clone the roots and clear ColumnSizes before reading it, so it
        // returns early.
        if (ReferenceEquals(src, dst)) return;
        foreach (var prop in GeomProps)
        {
            object v = prop.GetValue(src);
            // A null text style on the source never overwrites the destination's style.
            if (v is null && prop.Name == "TextStyle") continue;
            // Roots are cloned so that later edits to one context do not reach the other.
            if (v is IList<MultiLeaderObjectContextData.LeaderRoot> roots) v = CopyRoots(roots);
            prop.GetSetMethod(true).Invoke(dst, new[] { v });
        }
        // ColumnSizes is refilled item by item, so the destination keeps its own list instance.
        dst.ColumnSizes.Clear(); foreach (double c in src.ColumnSizes) dst.ColumnSizes.Add(c);
    }

    public static List<MultiLeaderObjectContextData.LeaderRoot> CopyRoots(IEnumerable<MultiLeaderObjectContextData.LeaderRoot> roots)
    {
        var list = new List<MultiLeaderObjectContextData.LeaderRoot>();
        foreach (var root in roots)
        {
            var r = (MultiLeaderObjectContextData.LeaderRoot)root.Clone();
            for (int i = 0; i < r.Lines.Count && i < root.Lines.Count; i++)
            {
                // Arrowhead and line type are assigned again from the source after the clone, so
                // each cloned line refers to the same table records as the source.
                r.Lines[i].Arrowhead = root.Lines[i].Arrowhead;
                r.Lines[i].LineType = root.Lines[i].LineType;
            }
            list.Add(r);
        }
        return list;
    }

    /// <summary>Full-state snapshot of a host (properties + geometry + attribute texts) for
    /// memoized write-back.</summary>
    public static Action Snapshot(MultiLeader ml)
    {
        var cd = ml.ContextData;
        MultiLeaderObjectContextData keep = null;
        // Geometry is copied into a detached context now, so later edits to the live context do
        // not change the snapshot.
        if (cd is not null) { keep = new MultiLeaderObjectContextData(); CopyGeom(cd, keep); }
        var vals = typeof(MultiLeader).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)) && p.GetIndexParameters().Length == 0)
            .Select(p => new KeyValuePair<PropertyInfo, object>(p, p.GetValue(ml))).ToList();
        var atts = ml.BlockAttributes.Select(a => a.Text).ToList();
        return () =>
        {
            // A property that rejects its old value is skipped, so the rest still restore.
            foreach (var kv in vals) { try { kv.Key.SetValue(ml, kv.Value); } catch { } }
            if (keep is not null && ml.ContextData is not null) CopyGeom(keep, ml.ContextData);
            // Attribute texts are restored by position, up to the shorter of the two lists.
            for (int i = 0; i < atts.Count && i < ml.BlockAttributes.Count; i++) ml.BlockAttributes[i].Text = atts[i];
        };
    }
}
