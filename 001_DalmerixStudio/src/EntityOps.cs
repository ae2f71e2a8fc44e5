/*
 * Changes one drawing entity's geometry in place. Apply passes a move, rotate or scale transform
 * straight to CadEditor.XformDetached. Mirror reflects the entity across a line given by a point
 * and a direction, choosing the update by entity type. Both return null on success and a reason
 * string otherwise, and a block insert mirrors each of its attributes by calling Mirror again.
 */
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Biến đổi hình học của một đối tượng tại chỗ: dời / xoay / phóng, và gương qua một trục.</summary>
public static class EntityOps
{
    /// <summary>Dời / xoay / phóng đối tượng theo t; null khi xong, không thì lý do.</summary>
    public static string Apply(Entity e, Xf2 t) => CadEditor.XformDetached(e, t);

    /// <summary>Gương đối tượng qua trục đi qua (x1, y1) theo hướng (ux, uy); null khi xong, không thì lý do.</summary>
    public static string Mirror(Entity e, double x1, double y1, double ux, double uy)
    {
        double len = Math.Sqrt(ux * ux + uy * uy);
        // The negated test also rejects a NaN length, so a zero or invalid direction never reaches
        // the division below.
        if (!(len > 0)) return "trục gương suy biến";
        // a is the axis angle, used to reflect stored angles: an angle θ becomes 2a − θ. For a
        // vertical axis a = π/2, so 30° becomes 150°.
        double dx = ux / len, dy = uy / len, a = Math.Atan2(dy, dx);
        // Reflects a point about (x1, y1) as 2(v·d)d − v, keeping Z. For an axis along +X through
        // the origin, point (3, 4) gives k = 6 and the result (3, −4).
        XYZ P(XYZ p)
        {
            double vx = p.X - x1, vy = p.Y - y1, k = 2 * (vx * dx + vy * dy);
            return new XYZ(x1 + k * dx - vx, y1 + k * dy - vy, p.Z);
        }
        // Applies the same reflection without the shift to (x1, y1), for values that are
        // directions or offsets rather than positions.
        XYZ V(XYZ v) { double k = 2 * (v.X * dx + v.Y * dy); return new XYZ(k * dx - v.X, k * dy - v.Y, v.Z); }
        switch (e)
        {
            case Line l: l.StartPoint = P(l.StartPoint); l.EndPoint = P(l.EndPoint); return null;
            case Arc c:
                {
                    // A reflection reverses the sweep, so the mirrored end becomes the new start.
                    double s0 = c.StartAngle, s1 = c.EndAngle;
                    c.Center = P(c.Center); c.StartAngle = 2 * a - s1; c.EndAngle = 2 * a - s0;
                    return null;
                }
            case Circle c: c.Center = P(c.Center); return null;
            case Ellipse el:
                {
                    double t0 = el.StartParameter, t1 = el.EndParameter;
                    el.Center = P(el.Center); el.MajorAxisEndPoint = V(el.MajorAxisEndPoint);
                    // After the reflection the ellipse is traced with its parameter negated, so
                    // the range [t0, t1] becomes [2π − t1, 2π − t0], which also keeps it
                    // ascending.
                    el.StartParameter = 2 * Math.PI - t1; el.EndParameter = 2 * Math.PI - t0;
                    return null;
                }
            case LwPolyline pl:
                foreach (var v in pl.Vertices)
                {
                    var q = P(new XYZ(v.Location.X, v.Location.Y, 0));
                    // Reflection reverses the turning direction of each arc segment, so the bulge
                    // sign flips while the vertex order stays.
                    v.Location = new XY(q.X, q.Y); v.Bulge = -v.Bulge;
                }
                return null;
            case ACadSharp.Entities.Point p: p.Location = P(p.Location); return null;
            case TextEntity te:
                {
                    // The text keeps reading forwards: turned half round with its ends swapped, or
                    // upright when a half turn would take it further from its old direction.
                    XYZ ins = P(te.InsertPoint), al = P(te.AlignmentPoint);
                    double r = 2 * a - te.Rotation;
                    te.InsertPoint = ins; te.AlignmentPoint = al;
                    // Example: rotation 0 mirrored across a vertical axis gives r = π. The test
                    // keeps the half turn, which is 0, the old direction, so Left alignment
                    // becomes Right below.
                    if (Math.Cos(r + Math.PI - te.Rotation) < Math.Cos(r - te.Rotation)) { te.Rotation = r; return null; }
                    te.Rotation = ((r + Math.PI) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                    if (te.HorizontalAlignment == TextHorizontalAlignment.Left)
                    {
                        te.HorizontalAlignment = TextHorizontalAlignment.Right;
                        if (te.VerticalAlignment == TextVerticalAlignmentType.Baseline) te.AlignmentPoint = ins;
                    }
                    else if (te.HorizontalAlignment == TextHorizontalAlignment.Right) { te.HorizontalAlignment = TextHorizontalAlignment.Left; te.InsertPoint = al; }
                    else if (te.HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit) { te.InsertPoint = al; te.AlignmentPoint = ins; }
                    return null;
                }
            // The MText alignment point is a direction, so it is reflected as a vector.
            case MText m: m.InsertPoint = P(m.InsertPoint); m.AlignmentPoint = V(m.AlignmentPoint); return null;
            case Insert i:
                // A reflection equals a rotation to 2a − θ plus a flip of the local Y axis, so the
                // Y scale is negated. The result returned for each attribute is ignored.
                i.InsertPoint = P(i.InsertPoint); i.Rotation = 2 * a - i.Rotation; i.YScale = -i.YScale;
                foreach (var at in i.Attributes) Mirror(at, x1, y1, ux, uy);
                return null;
            case Dimension dm:
                CadEditor.DimPoints(dm, P);
                if (dm is DimensionLinear dl) dl.Rotation = 2 * a - dl.Rotation;
                return null;
            case CadWipeoutBase w: w.InsertPoint = P(w.InsertPoint); w.UVector = V(w.UVector); w.VVector = V(w.VVector); return null;
            case Solid s:
                s.FirstCorner = P(s.FirstCorner); s.SecondCorner = P(s.SecondCorner);
                s.ThirdCorner = P(s.ThirdCorner); s.FourthCorner = P(s.FourthCorner);
                return null;
            case Spline sp:
                for (int k = 0; k < sp.ControlPoints.Count; k++) sp.ControlPoints[k] = P(sp.ControlPoints[k]);
                for (int k = 0; k < sp.FitPoints.Count; k++) sp.FitPoints[k] = P(sp.FitPoints[k]);
                return null;
            case Solid3D so:
                {
                    // AcisEdit.MirrorSab rebuilds the ACIS data. When it returns null, the entity
                    // is left unchanged and its reason, or a generic one, is returned.
                    var sab = AcisEdit.MirrorSab(so.AcisData, x1, y1, ux, uy, out var why);
                    if (sab == null) return why ?? "không gương được " + e.ObjectName;
                    so.AcisData = sab;
                    return null;
                }
            default: return "không gương được " + e.ObjectName;
        }
    }
}
