// Converts ACadSharp entities into the unified prim list the Studio renderer draws:
// coordinates in drawing units, rotation in degrees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Entities.ProxyGraphics;
using ACadSharp.Objects;
using ACadSharp.Tables.Collections;
using ACadSharp.Tables;
using ACadSharp.Blocks;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed partial class CadScene
{
    // ---- multiline ATTRIBUTE text ------------------------------------------------------------
    // An attribute with its own AcDbMText slot is adopted as is. Otherwise the ACAD_MLATT
    // XRecord in its extension dictionary carries the text box after the "Embedded Object"
    // marker: 10/11/40/41/46/71/72/7/73/44/50 = insertion point, direction, height, column
    // width, box height, attachment, drawing direction, style, line spacing style, line
    // spacing factor, rotation; 1/3 = the value, chunked past 249 characters.
    private static MText MultilineAttr(AttributeEntity a)
    {
        // Any exception while reading the box, such as Convert meeting a non-numeric group value,
        // ends in the catch below and yields null, the same result as an attribute with no
        // multiline data.
        try
        {
            var mt = new MText();
            var att = a.MText;
            // The attribute's own MText is used only when the attribute is not single-line and
            // that MText has a non-empty value; in every other case the ACAD_MLATT XRecord is read
            // instead.
            if (a.AttributeType != AttributeType.SingleLine && att != null
                && !string.IsNullOrEmpty(att.Value))
            {
                mt.InsertPoint = att.InsertPoint;
                // A zero or negative box height falls back to the attribute's height, and a
                // non-positive line spacing falls back to 1.0 two lines below.
                mt.Height = att.Height > 0 ? att.Height : a.Height;
                mt.RectangleWidth = att.RectangleWidth;
                mt.RectangleHeight = att.RectangleHeight;
                mt.AttachmentPoint = att.AttachmentPoint;
                mt.DrawingDirection = att.DrawingDirection;
                // The box text is passed through AttrText so an edited attribute value wins over
                // stale box text.
                mt.Value = AttrText(att.Value, a.Value);
                mt.Style = att.Style ?? a.Style;
                mt.LineSpacingStyle = att.LineSpacingStyle;
                mt.LineSpacing = att.LineSpacing > 0 ? att.LineSpacing : 1.0;
                mt.Normal = att.Normal;
                mt.AlignmentPoint = att.AlignmentPoint;
            }
            else
            {
                // text box in ACAD_MLATT; values are invariant-formatted.
                var xd = a.XDictionary;
                // Null here means no multiline box can be built for this attribute.
                if (xd == null) return null;
                if (!xd.TryGetEntry<XRecord>("ACAD_MLATT", out var mlatt) || mlatt == null) return null;
                bool embedded = false;
                var sb = new StringBuilder();
                bool any = false;
                // NaN marks that no group 50 has been seen yet, so the direction choice after the
                // loop can tell a zero rotation apart from a missing one.
                double rotRad = double.NaN;
                XYZ alignPt = XYZ.Zero;
                // Height, style and normal start from the attribute and are overwritten only when
                // the matching group appears after the marker.
                mt.Height = a.Height;
                mt.Style = a.Style;
                mt.Normal = a.Normal;
                foreach (var e in mlatt.Entries)
                {
                    // Every entry up to and including the "Embedded Object" marker is skipped, so
                    // code-1 entries before it are never taken as text.
                    if (!embedded)
                    {
                        if (e.Code == 1 && Convert.ToString(e.Value, CultureInfo.InvariantCulture) == "Embedded Object")
                            embedded = true;
                        continue;
                    }
                    switch (e.Code)
                    {
                        case 10: if (e.Value is XYZ p) mt.InsertPoint = p; break;
                        case 11: if (e.Value is XYZ p11) alignPt = p11; break;
                        case 40: mt.Height = Convert.ToDouble(e.Value, CultureInfo.InvariantCulture); break;
                        case 41: mt.RectangleWidth = Convert.ToDouble(e.Value, CultureInfo.InvariantCulture); break;
                        case 46: mt.RectangleHeight = Convert.ToDouble(e.Value, CultureInfo.InvariantCulture); break;
                        // The integer goes through short before the enum cast, and the same
                        // pattern applies to groups 72 and 73.
                        case 71: mt.AttachmentPoint = (AttachmentPointType)(short)Convert.ToInt32(e.Value, CultureInfo.InvariantCulture); break;
                        case 72: mt.DrawingDirection = (DrawingDirectionType)(short)Convert.ToInt32(e.Value, CultureInfo.InvariantCulture); break;
                        case 1: case 3: // value, chunked past 249 chars
                            sb.Append(Convert.ToString(e.Value, CultureInfo.InvariantCulture));
                            any = true;
                            break;
                        case 7:
                        {
                            var sn = Convert.ToString(e.Value, CultureInfo.InvariantCulture);
                            // The style name is looked up in the owning document's text styles; an
                            // unknown name or a detached attribute keeps the style already set.
                            if (a.Document is { } sdoc && !string.IsNullOrEmpty(sn)
                                && sdoc.TextStyles.TryGetValue(sn, out var sty))
                                mt.Style = sty;
                            break;
                        }
                        case 73: mt.LineSpacingStyle = (LineSpacingStyleType)(short)Convert.ToInt32(e.Value, CultureInfo.InvariantCulture); break;
                        case 44: { double lf = Convert.ToDouble(e.Value, CultureInfo.InvariantCulture); if (lf > 0) mt.LineSpacing = lf; break; }
                        case 50: rotRad = Convert.ToDouble(e.Value, CultureInfo.InvariantCulture); break; // radians
                    }
                }
                // Without any 1 or 3 group after the marker there is no text, so nothing is
                // returned.
                if (!any) return null;
                mt.Value = AttrText(sb.ToString(), a.Value);
                // Direction: group 11 when given, else the rotation of group 50, else the
                // attribute's own rotation.
                if (alignPt.X != 0 || alignPt.Y != 0) mt.AlignmentPoint = alignPt;
                else if (!double.IsNaN(rotRad)) mt.AlignmentPoint = new XYZ(Math.Cos(rotRad), Math.Sin(rotRad), 0);
                else mt.AlignmentPoint = new XYZ(Math.Cos(a.Rotation), Math.Sin(a.Rotation), 0);
            }
            // The negated comparison also catches NaN; when the attribute height is not positive
            // either, the height becomes 2.5.
            if (!(mt.Height > 0)) mt.Height = a.Height > 0 ? a.Height : 2.5;
            // The box takes its layer, color, lineweight, linetype and transparency from the
            // attribute, whichever branch built it.
            mt.Layer = a.Layer;
            mt.Color = a.Color;
            mt.LineWeight = a.LineWeight;
            mt.LineType = a.LineType;
            mt.Transparency = a.Transparency;
            return mt;
        }
        catch { return null; }
    }

    // What the text box says, given the one-line value: the box text when it still matches
    // the value (ignoring formatting and whitespace), else the value behind the box's
    // leading format codes.
    private static string AttrText(string mt, string value)
    {
        // With a null argument, whichever is non-null is returned, else "". For example, mt null
        // and value "X" gives "X".
        if (value == null || mt == null) return mt ?? value ?? "";
        // Both sides are compared after removing all whitespace, so line breaks or spacing that
        // the box adds do not count as a change.
        if (Squash(MTextStrip(mt)) == Squash(value)) return mt;
        var lc = LeadCodes.Match(mt);
        // Only the leading match of LeadCodes is kept in front of the new value. Each backslash in
        // the value is doubled, because a single backslash in MText starts a format code; for
        // example, C:\x becomes C:\\x.
        return (lc.Success ? lc.Value : "") + value.Replace("\\", "\\\\");
    }

    /// <summary>
    /// Drops every whitespace character. For example, "A B\tC" becomes "ABC".
    /// </summary>
    private static string Squash(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));

    // Re-points the multiline text of every attribute at its current value wherever they
    // disagree; returns the number of attributes changed.
    public static int SyncMultilineAttrs(CadDocument doc)
    {
        int n = 0;
        // Inserts are searched in every block record, so attributes on nested block references are
        // covered as well as those in model and paper space.
        foreach (var br in doc.BlockRecords)
            foreach (var ins in br.Entities.OfType<Insert>())
            {
                if (!ins.HasAttributes) continue;
                foreach (var a in ins.Attributes)
                {
                    // A failure on one attribute skips only that attribute; the count keeps the
                    // changes already made.
                    try
                    {
                        // This branch matches MultilineAttr's first branch: an attribute that owns
                        // an MText has that value rewritten directly.
                        if (a.AttributeType != AttributeType.SingleLine && a.MText != null)
                        {
                            var seg = AttrText(a.MText.Value, a.Value);
                            if (seg != a.MText.Value) { a.MText.Value = seg; n++; }
                            continue;
                        }
                        var xd = a.XDictionary;
                        if (xd == null || !xd.TryGetEntry<XRecord>("ACAD_MLATT", out var rec) || rec == null) continue;
                        // the box value rides in ACAD_MLATT's 1/3 entries after the marker;
                        // the new value goes into the last one, the others are emptied.
                        bool emb = false;
                        // The list keeps the record's own entry objects; the assignment further
                        // down compiles only for a reference type, so writes through it land in
                        // the XRecord.
                        var bufs = new List<XRecord.Entry>();
                        var vb = new StringBuilder();
                        foreach (var e in rec.Entries)
                        {
                            if (!emb) { if (e.Code == 1 && Convert.ToString(e.Value, CultureInfo.InvariantCulture) == "Embedded Object") emb = true; continue; }
                            if (e.Code == 3 || e.Code == 1) { bufs.Add(e); vb.Append(Convert.ToString(e.Value, CultureInfo.InvariantCulture)); }
                        }
                        // A record with no text chunk after the marker is left alone.
                        if (bufs.Count == 0) continue;
                        string cur = vb.ToString(), seg2 = AttrText(cur, a.Value);
                        // Unchanged text is not rewritten and not counted.
                        if (seg2 == cur) continue;
                        // For example, chunks "abc", "def", "gh" with a new value "XYZ" become "",
                        // "", "XYZ", and the reader that joins them gets "XYZ".
                        for (int i = 0; i < bufs.Count; i++) bufs[i].Value = i == bufs.Count - 1 ? seg2 : (object)"";
                        n++;
                    }
                    catch { /* best effort */ }
                }
            }
        return n;
    }

    // ---- proxy graphics ----------------------------------------------------------------------
    // Replays the recorded proxy graphics stream: push/pop model transforms, sub-entity
    // colors, fill and lineweight, then geometry mapped through the current transform.
    private void ProxyDraw(Entity e, Xf m, SKColor col0, string ly)
    {
        var sc = Scene;
        var stack = new Stack<Xf>();
        // t is the transform in effect for geometry; the stack holds earlier values of t for the
        // pops to restore.
        Xf t = m;
        var col = col0;
        bool fill = false;
        // -1 is the lineweight until a positive sub-entity lineweight is seen.
        float lw = -1f;
        // Both lambdas capture the variable t and not its value, so each call maps through
        // whatever transform is current at that point in the stream.
        Func<XYZ, double[]> pt = q => { t.Map(q.X, q.Y, out var px, out var py); return new[] { px, py }; };
        Func<IList<XYZ>, double[]> pl = qs =>
        {
            var arr = new double[qs.Count * 2];
            for (int i = 0; i < qs.Count; i++) t.Map(qs[i].X, qs[i].Y, out arr[2 * i], out arr[2 * i + 1]);
            return arr;
        };
        Action<double[], bool> poly = (o, closed) =>
        {
            // Fewer than four numbers is under two points, so nothing is drawn. A fill also needs
            // a closed outline of at least three points; anything else is stroked.
            if (o.Length < 4) return;
            if (fill && closed && o.Length >= 6)
            {
                var pf = sc.Fill(new() { o.ToList() }, col, false, ly);
                if (pf != null) pf.Lw = lw;
            }
            else
            {
                var pp = sc.Poly(o, closed, col, 0, false, ly);
                if (pp != null) pp.Lw = lw;
            }
        };
        // Records are processed in stream order, so a color, fill or lineweight change affects
        // only the geometry that follows it.
        foreach (var g in e.ProxyGeometries)
            switch (g)
            {
                case ProxyPushModelTransform pt1:
                    // The current t is pushed before being replaced so a matching pop restores it;
                    // both push record types are handled alike.
                    stack.Push(t); t = XfOf(pt1.TransformationMatrix).Then(t); break;
                case ProxyPushModelTransform2 pt2:
                    stack.Push(t); t = XfOf(pt2.TransformationMatrix).Then(t); break;
                case ProxyPopModelTransform:
                    // A pop on an empty stack is ignored, so an unbalanced stream keeps the
                    // current transform.
                    if (stack.Count > 0) t = stack.Pop(); break;
                case ProxySubentColor scol:
                    // Index 0 (ByBlock), 256 (ByLayer) and anything outside 1 to 255 fall back to
                    // the entity color col0.
                    col = scol.ColorIndex == 0 || scol.ColorIndex == 256 || scol.ColorIndex < 0 || scol.ColorIndex > 256
                        ? col0 : Rgb(new ACadSharp.Color((short)scol.ColorIndex)); break;
                case ProxySubentTrueColor stc:
                    col = !stc.Color.IsByBlock && !stc.Color.IsByLayer ? Rgb(stc.Color) : col0; break;
                case ProxySubentFillon so:
                    fill = so.IsOn; break;
                case ProxySubentLineWeight slw:
                    // Lineweights are hundredths of a millimetre, so 35 becomes 0.35; the ByLayer,
                    // ByBlock and default values are not positive and reset lw to -1.
                    lw = (short)slw.LineWeight > 0 ? (short)slw.LineWeight / 100f : -1f; break;
                case ProxyPolygon poly1:
                    if (poly1.Points != null) poly(pl(poly1.Points), true); break;
                case ProxyPolyline line:
                    if (line.Points != null && line.Points.Count > 1)
                    {
                        var ln = pl(line.Points);
                        poly(ln, false);
                        // Snap points go on the first and the last mapped vertex.
                        S(ln[0], ln[1], SnapKind.End);
                        S(ln[^2], ln[^1], SnapKind.End);
                    }
                    break;
                case ProxyCircle circ:
                    poly(pl(Circle3(circ.Center, circ.Normal, circ.Radius, null, 2 * Math.PI)), true);
                    var pc = pt(circ.Center); S(pc[0], pc[1], SnapKind.Center);
                    break;
                case ProxyCirclePt3 c3:
                    // Three collinear points have no circumcircle and draw nothing, unlike the
                    // 3-point arc below, which falls back to a polyline.
                    if (Circle3Pt(c3.Point1, c3.Point2, c3.Point3, out var cc, out var cr))
                        poly(pl(Circle3(cc, Normal3(c3.Point1, c3.Point2, c3.Point3), cr, null, 2 * Math.PI)), true);
                    break;
                case ProxyCircularArc arc:
                    ArcOut(Circle3(arc.Center, arc.Normal, arc.Radius, arc.StartVectorDirection, arc.SweepAngle),
                        arc.Center, arc.ArcType, poly, pl);
                    break;
                case ProxyCircularArc3Pt a3:
                    if (Circle3Pt(a3.Point1, a3.Point2, a3.Point3, out var ac, out var ar3))
                    {
                        var nrm = Normal3(a3.Point1, a3.Point2, a3.Point3);
                        var u0 = a3.Point1 - ac; var w1 = a3.Point3 - ac;
                        // The sweep runs from Point1 to Point3 about the normal built from the
                        // points in order, so the arc passes through Point2. AngleAbout returns a
                        // value in (-pi, pi], and a non-positive value is moved into (0, 2pi]; for
                        // example, -pi/2 becomes 3pi/2.
                        double sw = AngleAbout(u0, w1, nrm);
                        if (sw <= 0) sw += 2 * Math.PI;
                        ArcOut(Circle3(ac, nrm, ar3, u0, sw), ac, a3.ArcType, poly, pl);
                    }
                    else poly(pl(new[] { a3.Point1, a3.Point2, a3.Point3 }), false); // colinear
                    break;
                case ProxyShell sh:
                    foreach (var f in sh.Faces)
                    {
                        var ring = new List<XYZ>();
                        foreach (int v in f)
                        {
                            // Math.Abs also turns the index back into a vertex position, and
                            // indexes past the vertex list are dropped.
                            int idx = Math.Abs(v); // negate = invisible edge
                            if (idx < sh.Vertices.Count) ring.Add(sh.Vertices[idx]);
                        }
                        // A face with two usable vertices is stroked open, and one with three or
                        // more is closed.
                        if (ring.Count >= 2) poly(pl(ring), ring.Count >= 3);
                    }
                    break;
                case ProxyMesh mesh:
                {
                    int ri = mesh.RowCount, ci = mesh.ColumnCount;
                    // The vertices must fill a rows-by-columns grid; each row is then drawn as a
                    // polyline, followed by each column.
                    if (ri * ci > mesh.Vertices.Count || ri < 1 || ci < 1) break;
                    for (int r = 0; r < ri; r++)
                        poly(pl(mesh.Vertices.Skip(r * ci).Take(ci).ToList()), false);
                    for (int cj = 0; cj < ci; cj++)
                        poly(pl(Enumerable.Range(0, ri).Select(r => mesh.Vertices[r * ci + cj]).ToList()), false);
                    break;
                }
                case ProxyLwPolyine lwp:
                {
                    var vs = lwp.Entity?.Vertices;
                    if (vs == null || vs.Count < 2) break;
                    var pl2 = new List<double>();
                    var pr = Ocs(lwp.Entity.Normal);
                    var xf = pr.Then(t);
                    // A negative determinant means the mapping mirrors, so bulges change sign to
                    // keep arcs bowing the same way on screen; a zero determinant counts as
                    // positive.
                    double det = Math.Sign(xf.Det == 0 ? 1 : xf.Det); // mirror flips bulge sense
                    // A closed polyline gets one more segment, from the last vertex back to the
                    // first.
                    int n = lwp.Entity.IsClosed ? vs.Count : vs.Count - 1;
                    xf.Map(vs[0].Location.X, vs[0].Location.Y, out var x0, out var y0);
                    pl2.Add(x0); pl2.Add(y0);
                    for (int i = 0; i < n; i++)
                    {
                        var p = vs[i]; var q = vs[(i + 1) % vs.Count];
                        xf.Map(p.Location.X, p.Location.Y, out x0, out y0);
                        xf.Map(q.Location.X, q.Location.Y, out var x1, out var y1);
                        // The segment from p to q is added with its bulge, the first point having
                        // been added before the loop.
                        Scene.AddBulge(pl2, x0, y0, x1, y1, p.Bulge * det);
                    }
                    poly(pl2.ToArray(), lwp.Entity.IsClosed);
                    break;
                }
                case ProxyText pt0:
                    ProxyTextOut(pt0.Text, pt0.StartPoint, pt0.TextDirection, pt0.Height, pt0.WidthFactor, pt0.ObliqueAngle, null, t, col, ly);
                    break;
                case ProxyText2 pt2:
                    ProxyTextOut(pt2.Text, pt2.StartPoint, pt2.TextDirection, pt2.Height, pt2.WidthFactor, pt2.ObliqueAngle, pt2.FontFilename, t, col, ly);
                    break;
                case ProxyUnicodeText pu:
                    ProxyTextOut(pu.Text, pu.StartPoint, pu.TextDirection, pu.Height, pu.WidthFactor, pu.ObliqueAngle, null, t, col, ly);
                    break;
                case ProxyUnicodeText2 pu2:
                    ProxyTextOut(pu2.Text, pu2.StartPoint, pu2.TextDirection, pu2.Height, pu2.WidthFactor, pu2.ObliqueAngle, null, t, col, ly);
                    break;
            }
    }

    static Xf XfOf(Matrix4 m)
    {
        // translation from the last column, else from the last row.
        double tx = m.M03, ty = m.M13;
        // A matrix whose last column holds no X/Y translation but whose last row does is read with
        // its translation from the row. For example, M30 = 5, M31 = 7 and a zero M03/M13 give E =
        // 5, F = 7.
        if (tx == 0 && ty == 0 && (m.M30 != 0 || m.M31 != 0)) { tx = m.M30; ty = m.M31; }
        // Only the upper-left 2x2 block and the X/Y translation are used; Z rows and columns are
        // dropped.
        return new Xf { A = m.M00, B = m.M10, C = m.M01, D = m.M11, E = tx, F = ty };
    }
    /// <summary>
    /// A vector of near-zero length gives the Z axis instead of dividing by zero.
    /// </summary>
    static XYZ Unit3(XYZ v) { double L = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z); return L < 1e-300 ? XYZ.AxisZ : new XYZ(v.X / L, v.Y / L, v.Z / L); }
    static XYZ Cross3(XYZ a, XYZ b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    static double Dot3(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    static XYZ Normal3(XYZ p1, XYZ p2, XYZ p3)
    {
        var n = Cross3(p2 - p1, p3 - p1);
        // Collinear or coincident points give the Z axis as normal.
        return Math.Sqrt(Dot3(n, n)) < 1e-12 ? XYZ.AxisZ : Unit3(n);
    }
    /// <summary>
    /// Gives the signed angle from u to w, counterclockwise about n, in (-pi, pi].
    /// </summary>
    static double AngleAbout(XYZ u, XYZ w, XYZ n) => Math.Atan2(Dot3(n, Cross3(u, w)), Dot3(u, w));

    // Sweep `sweep` radians starting along `start` (any in-plane direction when null),
    // at most pi/32 per chord, at least 4 chords.
    static List<XYZ> Circle3(XYZ c, XYZ n, double r, XYZ? start, double sweep)
    {
        n = Unit3(n);
        // Without a usable start vector, a basis comes from the arbitrary axis rule: Y×n when n
        // lies within 1/64 of the Z axis in X and Y, else Z×n, so the cross product is never near
        // zero.
        XYZ basis = start is XYZ s && Math.Sqrt(Dot3(s, s)) > 1e-300 ? s
            : Math.Abs(n.X) < 0.015625 && Math.Abs(n.Y) < 0.015625 ? Cross3(XYZ.AxisY, n) : Cross3(XYZ.AxisZ, n);
        // The basis is projected into the plane and normalised, and w = n×u completes the frame,
        // so a positive sweep turns counterclockwise about n.
        XYZ u = Unit3(basis - n * Dot3(basis, n)), w = Cross3(n, u);
        // For example, a full circle gives 2pi/(pi/32) = 64 chords, while pi/16 gives 2 and is
        // raised to 4. The small epsilon keeps an exact multiple from gaining an extra chord
        // through rounding.
        int segs = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 32) - 1e-9));
        var pts = new List<XYZ>(segs + 1);
        for (int i = 0; i <= segs; i++)
        {
            double an = sweep * i / segs;
            pts.Add(c + u * (r * Math.Cos(an)) + w * (r * Math.Sin(an)));
        }
        return pts;
    }

    // Circumcircle of three 3D points (center, radius).
    static bool Circle3Pt(XYZ a, XYZ b, XYZ c, out XYZ center, out double r)
    {
        var ab = b - a; var ac = c - a;
        var n = Cross3(ab, ac);
        double d2 = Dot3(n, n);
        center = a; r = 0;
        // The test is on the squared length of the cross product, so nearly collinear points also
        // count as collinear.
        if (d2 < 1e-24) return false;
        // Gives the circumcenter offset from a. For a=(0,0,0), b=(2,0,0), c=(0,2,0): n=(0,0,4),
        // d2=16, and the sum is (32,32,0)/32, so the center is (1,1,0) and r=√2.
        var off = (Cross3(n, ab) * Dot3(ac, ac) + Cross3(ac, n) * Dot3(ab, ab)) / (2 * d2);
        center = a + off; r = Math.Sqrt(Dot3(off, off));
        return true;
    }

    // Chord / pie spokes over the arc outline (ArcType: 0 none, 1 pie, 2 chord).
    static void ArcOut(List<XYZ> pts, XYZ center, int type, Action<double[], bool> poly, Func<IList<XYZ>, double[]> map)
    {
        if (type == 1)
        {
            // With the center appended, the ring is drawn closed, so its last edge from the center
            // back to the first arc point forms the second spoke.
            var ring = new List<XYZ>(pts) { center }; // pie: radii to center close it
            poly(map(ring), true);
        }
        else poly(map(pts), type == 2); // chord closes; open arc stays open
    }

    // Proxy text through the current transform; direction vectors give the rotation.
    // SHX fonts are stroked, anything else goes through a TrueType face.
    void ProxyTextOut(string s, XYZ p, XYZ dir, double h, double wf, double obl, string font, Xf t, SKColor col, string ly)
    {
        // Blank text and non-positive heights draw nothing.
        if (string.IsNullOrWhiteSpace(s) || h <= 0) return;
        t.Map(p.X, p.Y, out var x, out var y);
        // The direction is mapped as an offset from the start point, so the angle reflects the
        // transform's rotation and mirroring. For example, dir (1,0) under a mapping that leaves
        // points unchanged gives 0 degrees.
        t.Map(p.X + dir.X, p.Y + dir.Y, out var x1, out var y1);
        double rot = Math.Atan2(y1 - y, x1 - x) * 180 / Math.PI;
        // The height is scaled by the absolute value of t.ScaleY.
        double scl = h * Math.Abs(t.ScaleY);
        var pr = Scene.Text(TextCodes(s), x, y, scl, rot, 'l', 'b', col, wf > 0 ? wf : 1.0, ly);
        if (pr == null) return;
        pr.Oblique = obl;
        ShxFont f = null;
        // Names ending in .ttf or .otf skip the SHX lookup; a name with no extension gets ".shx"
        // added, so "romans" is looked up as "romans.shx".
        if (!string.IsNullOrEmpty(font) && !font.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
            && !font.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
            f = ShxFont.Find(font.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ? font : font + ".shx");
        if (f != null) pr.UseShx(f);
        else { pr.Face = DimGen.TextFace(new TextStyle("PROXY") { Filename = string.IsNullOrEmpty(font) ? "arial.ttf" : font }, out var ck); pr.CapK = ck; }
        S(x, y, SnapKind.Node);
    }

    // Shared text style for GD&T symbols, created on first use.
    private static TextStyle GdtStyle => gdtStyle ??= new TextStyle("LORLEFEN_GDT") { Filename = "gdt.shx" };
}
