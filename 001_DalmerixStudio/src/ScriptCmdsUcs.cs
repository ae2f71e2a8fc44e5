/*
 * Derives a planar UCS frame (an origin plus an X-axis angle) from a picked drawing entity and
 * registers a batch of utility commands. ObjectUcs chooses the rule by entity type. Lines and arcs
 * use the pick point to decide which end sets the direction, and a circle aims its X axis at the
 * pick point. Other types take their insertion point, text point or first edge. It returns null
 * and sets `why` when no frame can be built. Three local helpers are shared by every branch: a
 * mirror for negative-Z normals, its angle form, and a two-point frame builder.
 */
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// px and py are the pick point, used only to choose between ends or to aim a circle's axis;
    /// cur supplies the angle for types that have no direction of their own.
    /// </summary>
    static UcsFrame? ObjectUcs(Entity e, double px, double py, UcsFrame cur, out string? why)
    {
        why = null;
        // Only the sign of the normal's Z is checked: a negative Z mirrors X, so OCS point (3,4)
        // becomes (-3,4); any tilt of the normal is ignored.
        System.Func<CSMath.XYZ, double, double, CSMath.XY> ocs = (n, x, y) => n.Z < 0 ? new CSMath.XY(-x, y) : new CSMath.XY(x, y);
        // The mirrored angle is π − a, so π/6 becomes 5π/6, matching the flipped X from ocs.
        System.Func<CSMath.XYZ, double, double> ocsAng = (n, a) => n.Z < 0 ? System.Math.PI - a : a;
        System.Func<double, double, double, double, UcsFrame?> frame = (x0, y0, x1, y1) =>
        {
            double dx = x1 - x0, dy = y1 - y0;
            // A squared length below 1e-18 means a length under 1e-9; returning null avoids an
            // undefined Atan2(0,0) direction.
            if (dx * dx + dy * dy < 1e-18) return null;
            return new UcsFrame { X = x0, Y = y0, Ang = System.Math.Atan2(dy, dx) };
        };

        if (e is Line ln)
        {
            var s = ln.StartPoint; var en = ln.EndPoint;
            // Ties go to the start point because the comparison is <=.
            bool nearStart = (s.X - px) * (s.X - px) + (s.Y - py) * (s.Y - py) <= (en.X - px) * (en.X - px) + (en.Y - py) * (en.Y - py);
            // The origin goes to the end nearer the pick, and X points to the other end: for
            // (0,0)-(10,0) picked at (9,1), the origin is (10,0) and the angle is π.
            var v = nearStart ? frame(s.X, s.Y, en.X, en.Y) : frame(en.X, en.Y, s.X, s.Y);
            if (v == null) why = "Đoạn thẳng dài 0";
            return v;
        }
        if (e is LwPolyline pl)
        {
            if (pl.Vertices.Count < 2) { why = "Đa tuyến ít hơn 2 đỉnh"; return null; }
            // Only the first segment is used, and any bulge on it is ignored.
            var p0 = ocs(pl.Normal, pl.Vertices[0].Location.X, pl.Vertices[0].Location.Y);
            var p1 = ocs(pl.Normal, pl.Vertices[1].Location.X, pl.Vertices[1].Location.Y);
            var v = frame(p0.X, p0.Y, p1.X, p1.Y);
            if (v == null) why = "Hai đỉnh đầu trùng nhau";
            return v;
        }
        if (e is Arc arc)
        {
            var cc = ocs(arc.Normal, arc.Center.X, arc.Center.Y);
            double a0 = ocsAng(arc.Normal, arc.StartAngle), a1 = ocsAng(arc.Normal, arc.EndAngle), rad = arc.Radius;
            double sx = cc.X + rad * System.Math.Cos(a0), sy = cc.Y + rad * System.Math.Sin(a0);
            double ex = cc.X + rad * System.Math.Cos(a1), ey = cc.Y + rad * System.Math.Sin(a1);
            bool nearStart = (sx - px) * (sx - px) + (sy - py) * (sy - py) <= (ex - px) * (ex - px) + (ey - py) * (ey - py);
            // The origin is the centre and X points to the arc end nearer the pick; a zero radius
            // yields null with `why` left null.
            return frame(cc.X, cc.Y, nearStart ? sx : ex, nearStart ? sy : ey);
        }
        if (e is Circle ci)
        {
            var cc = ocs(ci.Normal, ci.Center.X, ci.Center.Y);
            // If the pick coincides with the centre, the frame keeps the current UCS angle instead
            // of failing.
            return frame(cc.X, cc.Y, px, py) ?? new UcsFrame { X = cc.X, Y = cc.Y, Ang = cur.Ang };
        }
        if (e is TextEntity tx)
        {
            var ip = ocs(tx.Normal, tx.InsertPoint.X, tx.InsertPoint.Y);
            return new UcsFrame { X = ip.X, Y = ip.Y, Ang = ocsAng(tx.Normal, tx.Rotation) };
        }
        if (e is MText mt)
        {
            var dir = mt.AlignmentPoint;
            // AlignmentPoint is read as a direction vector; when it is near zero, the Rotation
            // value is used instead. No OCS mirroring is applied here.
            double ang = System.Math.Abs(dir.X) + System.Math.Abs(dir.Y) > 1e-12 ? System.Math.Atan2(dir.Y, dir.X) : mt.Rotation;
            return new UcsFrame { X = mt.InsertPoint.X, Y = mt.InsertPoint.Y, Ang = ang };
        }
        if (e is Insert ins)
        {
            var ip = ocs(ins.Normal, ins.InsertPoint.X, ins.InsertPoint.Y);
            return new UcsFrame { X = ip.X, Y = ip.Y, Ang = ocsAng(ins.Normal, ins.Rotation) };
        }
        if (e is DimensionLinear dl)
            return new UcsFrame { X = dl.TextMiddlePoint.X, Y = dl.TextMiddlePoint.Y, Ang = dl.Rotation };
        if (e is DimensionAligned da)
        {
            var v = frame(da.FirstPoint.X, da.FirstPoint.Y, da.SecondPoint.X, da.SecondPoint.Y);
            if (v != null) return new UcsFrame { X = da.TextMiddlePoint.X, Y = da.TextMiddlePoint.Y, Ang = v.Value.Ang };
            return null;
        }
        // Dimensions not matched by the branches above take the text middle as origin and keep the
        // current angle.
        if (e is Dimension dm)
            return new UcsFrame { X = dm.TextMiddlePoint.X, Y = dm.TextMiddlePoint.Y, Ang = cur.Ang };
        if (e is Point pt)
            return new UcsFrame { X = pt.Location.X, Y = pt.Location.Y, Ang = cur.Ang };
        if (e is Solid so)
        {
            // The first edge sets the frame, using the stored X and Y directly with no normal
            // handling.
            var v = frame(so.FirstCorner.X, so.FirstCorner.Y, so.SecondCorner.X, so.SecondCorner.Y);
            if (v == null) why = "Hai đỉnh đầu trùng nhau";
            return v;
        }
        if (e is Face3D fc)
        {
            var v = frame(fc.FirstCorner.X, fc.FirstCorner.Y, fc.SecondCorner.X, fc.SecondCorner.Y);
            if (v == null) why = "Hai đỉnh đầu trùng nhau";
            return v;
        }
        if (e is Ellipse el)
            return frame(el.Center.X, el.Center.Y, el.Center.X + el.MajorAxisEndPoint.X, el.Center.Y + el.MajorAxisEndPoint.Y);
        why = "UCS OB chưa hỗ trợ loại " + PropModel.TypeName(e);
        return null;
    }

    /// <summary>
    /// Each call passes a command name, a display title, a space-separated name list and the
    /// handler; VPCLIP wraps its handler to supply null as the second argument.
    /// </summary>
    static void RegUtil10()
    {
        Reg("XCLIP", "CẮT BLOCK", "XCLIP XC CLIPBLOCK", XClipCmd);
        Reg("CLIP", "CẮT", "CLIP", ClipCmd);
        Reg("VPCLIP", "CẮT KHUNG NHÌN", "VPCLIP", c => VpClipCmd(c, null));
        Reg("XOPEN", "MỞ XREF", "XOPEN", XOpenCmd);
        Reg("HATCHGENERATEBOUNDARY", "BIÊN CỦA HATCH", "HATCHGENERATEBOUNDARY HGB", HatchBoundaryCmd);
        Reg("LAYERP", "LỚP TRƯỚC", "LAYERP LAYP", LayerPrevCmd);
        Reg("LAYERPMODE", "THEO DÕI LỚP TRƯỚC", "LAYERPMODE", LayerPModeCmd);
        Reg("COPYM", "CHÉP NHIỀU", "COPYM", CopyMCmd);
        Reg("MREDO", "LÀM LẠI NHIỀU BƯỚC", "MREDO", MRedoCmd);
        Reg("SCALELISTEDIT", "DANH SÁCH TỈ LỆ", "SCALELISTEDIT -SCALELISTEDIT", ScaleListCmd);
        Reg("SNAPANG", "GÓC LƯỚI BƯỚC", "SNAPANG", SnapAngCmd);
        Reg("SNAPBASE", "GỐC LƯỚI BƯỚC", "SNAPBASE", SnapBaseCmd);
    }
}
