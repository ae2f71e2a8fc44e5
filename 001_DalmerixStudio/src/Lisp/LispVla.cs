/*
 * Converts COM-style VARIANT and SafeArray values into LISP lists and points, maps CAD objects to
 * AutoCAD class names, and builds parameterized Curve objects from entities. Ellipses and 2-D
 * polylines are flattened into segments here. Lines, arcs, circles and lightweight polylines take
 * their segments from Curves.Of. Each Curve carries FromParam and ToParam lambdas that translate
 * the entity's own parameter to a (segment index, local t) pair and back. DistAt, AtDist, Nearest
 * and Area then work only on those segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSMath;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Objects;

namespace Dalmerix.Studio.Lisp;

/// <summary>
/// VLA-* — AutoCAD COM-object emulation on top of the native ACadSharp document model.
/// A VLA-OBJECT is the ACadSharp CadObject itself. Variant dim>2 arrays are not supported.
/// </summary>
public static partial class LispVla
{
    static Layout runLayout;
    static List<string> plotLayouts;

    /// <summary>
    /// A VARIANT_BOOL true is -1 (all bits set) and false is 0; 11 is the VT_BOOL type code.
    /// </summary>
    static object BoolToVariant(bool b) => new Variant(b ? -1 : 0, 11);                 // VARIANT_BOOL

    // ---- value unwrap / conversion ----------------------------------
    static object Unwrap(object o)
    {
        while (o is Variant v) o = v.Value;
        // SafeArray → nested native lists (rows of N2 items)
        if (o is SafeArray sa)
        {
            // With no row width the array is treated as flat, and every item is unwrapped
            // recursively into one list.
            if (sa.N2 <= 0)                                                  // 1-D (incl. flat)
                return LispLib.List(sa.Items.Select(Unwrap).ToList());
            var rows = new List<object>();
            // Items are cut into rows of N2; the loop needs a full row, so with 7 items and N2 = 3
            // it yields two rows and drops the seventh item.
            for (int i = 0; i + sa.N2 <= sa.Items.Count; i += sa.N2)
                rows.Add(LispLib.List(sa.Items.Skip(i).Take(sa.N2).Select(Unwrap).ToList()));
            return LispLib.List(rows);
        }
        return o;
    }

    /// <summary>For COM prop-put marshalling (VlaHost.Prop): full VARIANT/SafeArray unwrap.</summary>
    internal static object UnwrapPublic(object o) { return Unwrap(o); }

    /// <summary>
    /// Strips only Variant layers and leaves a SafeArray as it is, unlike Unwrap.
    /// </summary>
    static object Unwrap1(object o) { while (o is Variant v) o = v.Value; return o; }

    static CadObject ObjOf(object o)
    {
        // A VlaObject whose Obj is null falls through to the error.
        if (o is VlaObject vo && vo.Obj != null) return vo.Obj;
        if (o is Ename en) return en.Obj;
        throw new LispError("bad argument type: VLA-OBJECT " + LispLib.P(o));
    }

    /// <summary>
    /// Non-entity objects, such as table records, raise a LispError here.
    /// </summary>
    static Entity EntOf(object o) =>
        ObjOf(o) is Entity en ? en : throw new LispError("đối tượng không phải thực thể: " + LispLib.P(o));

    /// <summary>
    /// Wraps the point as a 3-element double array typed VT_ARRAY | VT_R8.
    /// </summary>
    static object PointToVariant(XYZ p) => new Variant(new SafeArray
        { Items = { p.X, p.Y, p.Z }, Type = VarType.VT_R8 }, VarType.VT_ARRAY | VarType.VT_R8);

    static object DoublesToVariant(IEnumerable<double> xs)
    {
        var sa = new SafeArray { Type = VarType.VT_R8 };
        sa.Items.AddRange(xs.Select(x => (object)x));
        return new Variant(sa, VarType.VT_ARRAY | VarType.VT_R8);
    }

    /// <summary>LISP point (or VARIANT/SafeArray of coordinates) → XYZ.</summary>
    /// <param name="v">a LISP point, possibly wrapped in a VARIANT</param>
    /// <returns>the point as XYZ</returns>
    static XYZ ToXYZ(object v)
    {
        v = Unwrap(v);
        if (LispLib.Pt(v, out double x, out double y, out double z)) return new XYZ(x, y, z);
        throw new LispError("bad argument type: point " + LispLib.P(v));
    }

    /// <summary>
    /// Switch patterns match in order, so DimensionLinear and DimensionAligned must stay before
    /// Dimension; unlisted types fall back to "AcDb" plus the ACadSharp type name.
    /// </summary>
    static string AcName(CadObject o) => o switch
    {
        Line => "AcDbLine", Arc => "AcDbArc", Circle => "AcDbCircle",
        LwPolyline => "AcDbPolyline", Polyline2D => "AcDb2dPolyline", Polyline3D => "AcDb3dPolyline",
        AttributeEntity => "AcDbAttribute", AttributeDefinition => "AcDbAttributeDefinition",
        TextEntity => "AcDbText", MText => "AcDbMText", Insert => "AcDbBlockReference",
        Hatch => "AcDbHatch", Ellipse => "AcDbEllipse", Spline => "AcDbSpline", Point => "AcDbPoint",
        Solid => "AcDbTrace", DimensionLinear => "AcDbRotatedDimension",
        DimensionAligned => "AcDbAlignedDimension", Dimension => "AcDbDimension",
        Leader => "AcDbLeader", Layer => "AcDbLayerTableRecord", BlockRecord => "AcDbBlockTableRecord",
        TextStyle => "AcDbTextStyleTableRecord", _ => "AcDb" + o.GetType().Name,
    };

    // ---- curves ------------------------------------------------------
    static Curve CurveOf(Entity e)
    {
        switch (e)
        {
            case Ellipse el:
            {
                double p0 = el.StartParameter, p1 = el.EndParameter;
                // An end parameter not above the start means the sweep wraps past 2π; for example,
                // start 5.5 and end 0.5 become 5.5 to about 6.78.
                if (p1 <= p0) p1 += 2 * Math.PI;
                XYZ mj = el.MajorAxisEndPoint;
                // MajorAxisEndPoint is used as a vector from the center: its length is the major
                // radius and its direction is the rotation angle.
                double ra = Math.Sqrt(mj.X * mj.X + mj.Y * mj.Y), ang = Math.Atan2(mj.Y, mj.X);
                double rb = ra * el.RadiusRatio;
                // Standard parametric point of an ellipse rotated by ang around its center.
                XY pt(double pr) => new(el.Center.X + ra * Math.Cos(pr) * Math.Cos(ang) - rb * Math.Sin(pr) * Math.Sin(ang),
                                        el.Center.Y + ra * Math.Cos(pr) * Math.Sin(ang) + rb * Math.Sin(pr) * Math.Cos(ang));
                // The ellipse is approximated by 512 equal-parameter chords, so the parameter maps
                // linearly onto chord index.
                int n = 512; var s3 = new List<Seg>();
                for (int i = 0; i < n; i++) { var a = pt(p0 + (p1 - p0) * i / n); var b = pt(p0 + (p1 - p0) * (i + 1) / n); s3.Add(Seg.Line(a.X, a.Y, b.X, b.Y)); }
                var cv3 = new Curve { Segs = s3, Closed = el.IsFullEllipse, Source = e, StartParam = p0, EndParam = p1, Z = el.Center.Z };
                // For example, p0 = 0, p1 = π and p = π/4 give f = 128, so k = 128 and t = 0;
                // clamping k to n-1 makes p = p1 give (511, 1).
                cv3.FromParam = p => { double f = (p - p0) / (p1 - p0) * n; int k = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(f))); return Tuple.Create(k, f - k); };
                cv3.ToParam = (k, t) => p0 + (p1 - p0) * (k + t) / n;
                return cv3;
            }
            case Polyline2D pl2:
            {
                // Spline frame control points are skipped so that only real curve vertices form
                // segments.
                var verts = pl2.Vertices.Cast<Vertex>().Where(v => !v.Flags.HasFlag(VertexFlags.SplineFrameControlPoint)).ToList();
                if (verts.Count < 2) return null;
                bool closed = pl2.IsClosed;
                var s = new List<Seg>();
                // A closed polyline gets one extra segment from the last vertex back to the first
                // through the modulo.
                for (int i = 0; i < (closed ? verts.Count : verts.Count - 1); i++)
                {
                    var p = verts[i].Location; var q = verts[(i + 1) % verts.Count].Location;
                    s.Add(Seg.Bulge(p.X, p.Y, q.X, q.Y, verts[i].Bulge));
                }
                return Poly(e, s, closed, pl2.Elevation);
            }
        }
        var segs = Curves.Of(e, out bool closedC);
        if (segs == null || segs.Count == 0) return null;
        switch (e)
        {
            // A line's parameter is the distance from its start point; a zero-length line maps
            // every parameter to t = 0.
            case Line: { double len = segs[0].Length;
                var cv = new Curve { Segs = segs, Source = e, StartParam = 0, EndParam = len, Z = ((Line)e).StartPoint.Z };
                cv.FromParam = p => Tuple.Create(0, len > 0 ? p / len : 0);
                cv.ToParam = (k, t) => t * len; return cv; }
            // An arc's parameter is its angle from StartAngle; the absolute sweep is used, so
            // sweep direction does not affect the mapping.
            case Arc ar: { double swA = segs[0].Sw; double a0 = ar.StartAngle;
                var cva = new Curve { Segs = segs, Source = e, StartParam = a0, EndParam = a0 + Math.Abs(swA), Z = ar.Center.Z };
                cva.FromParam = p => Tuple.Create(0, (p - a0) / Math.Abs(swA));
                cva.ToParam = (k, t) => a0 + t * Math.Abs(swA); return cva; }
            case Circle ci: { var cvc = new Curve { Segs = segs, Source = e, Closed = true, StartParam = 0, EndParam = 2 * Math.PI, Z = ci.Center.Z };
                cvc.FromParam = p => Tuple.Create(0, p / (2 * Math.PI));
                cvc.ToParam = (k, t) => t * 2 * Math.PI; return cvc; }
            case LwPolyline lwc: return Poly(e, segs, closedC, lwc.Elevation);
        }
        return null;
    }

    /// <summary>
    /// The polyline parameter is the vertex index plus a fraction; p = 2.25 gives segment 2, t =
    /// 0.25, and p = n is clamped to (n-1, 1).
    /// </summary>
    static Curve Poly(Entity e, List<Seg> s, bool closed, double z)
    {
        int n = s.Count;
        return new Curve { Segs = s, Source = e, Closed = closed, StartParam = 0, EndParam = n, Z = z,
            FromParam = p => { int k = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(p))); return Tuple.Create(k, p - k); },
            ToParam = (k, t) => k + t };
    }

    /// <summary>
    /// CurveOf runs through the host's Ui call; unsupported entities return null and become a
    /// LispError.
    /// </summary>
    static Curve CurveArg(ILispHost h, object o)
        => (Curve)h.Ui(() => CurveOf(EntOf(o))) ?? throw new LispError("vlax-curve: đối tượng không phải đường cong hỗ trợ");

    /// <summary>Arc length from the curve start to (segment k, local t).</summary>
    static double DistAt(Curve c, int k, double t)
    {
        // Adds the full lengths of the segments before k; a k beyond the segment count adds
        // nothing for the partial segment.
        double d = 0; for (int i = 0; i < k && i < c.Segs.Count; i++) d += c.Segs[i].Length;
        return d + (k < c.Segs.Count ? t * c.Segs[k].Length : 0);
    }

    /// <summary>Arc length → (segment k, local t).</summary>
    static Tuple<int, double> AtDist(Curve c, double d)
    {
        double acc = 0;
        for (int i = 0; i < c.Segs.Count; i++)
        {
            double len = c.Segs[i].Length;
            // A distance past the total falls on the last segment with t clamped to 1, and a
            // negative distance gives t = 0 on the first segment.
            if (d <= acc + len + 1e-12 || i == c.Segs.Count - 1)
                return Tuple.Create(i, len > 0 ? Math.Max(0, Math.Min(1, (d - acc) / len)) : 0.0);
            acc += len;
        }
        // Reached only when the curve has no segments.
        return Tuple.Create(0, 0.0);
    }

    static double Total(Curve c) => c.Segs.Sum(s => s.Length);

    /// <summary>Closest point on the curve; returns segment index + local t + distance. Arc segments: local t may be > 1 outside the sweep, resolved to the nearer of the 2 endpoints.</summary>
    static Tuple<int, double, double> Nearest(Curve c, double x, double y)
    {
        int bi = 0; double bt = 0, bd = double.MaxValue;
        for (int i = 0; i < c.Segs.Count; i++)
        {
            var s = c.Segs[i]; double t = s.Param(x, y);
            // An arc parameter beyond the sweep is snapped to whichever endpoint is closer to the
            // query point.
            if (s.IsArc && t > 1) t = Hyp(s.X0 - x, s.Y0 - y) <= Hyp(s.X1 - x, s.Y1 - y) ? 0 : 1;
            t = Math.Max(0, Math.Min(1, t));
            var p = s.At(t); double d = Hyp(p.X - x, p.Y - y);
            if (d < bd) { bd = d; bi = i; bt = t; }
        }
        return Tuple.Create(bi, bt, bd);
    }

    static double Hyp(double a, double b) => Math.Sqrt(a * a + b * b);

    static double Area(Curve c)
    {
        double a = 0;
        foreach (var s in c.Segs)
        {
            // The shoelace chord term plus the signed circular-segment area R²(Sw - sin Sw)/2; the
            // absolute value at the end removes the effect of winding direction.
            a += (s.X0 * s.Y1 - s.X1 * s.Y0) / 2;                         // chord
            if (s.IsArc) a += s.R * s.R * (s.Sw - Math.Sin(s.Sw)) / 2;    // bulge contribution
        }
        return Math.Abs(a);
    }

    /// <summary>
    /// Returns the 2-D point as a LISP list (x y z) with the curve's elevation as z.
    /// </summary>
    static object PointWithElevation(XY p, double z) => LispLib.List(p.X, p.Y, z);
}
