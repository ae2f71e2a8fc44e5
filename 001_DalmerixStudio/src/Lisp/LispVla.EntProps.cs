/*
 * Reads and writes type-specific properties of drawing entities for a Lisp host, selected by
 * upper-case property name strings. GetEnt2 computes a property value into its out parameter and
 * returns false when it does not handle the entity type and property pair. PutEnt2 converts and
 * checks the incoming value at once, then returns a deferred setter that casts its argument back
 * to the matched entity type, or null when unhandled. FindDyn, DynValue and DynAllowed resolve a
 * DynRef to a dynamic block parameter and report its current value or its allowed values.
 */
using System.Data;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
namespace Dalmerix.Studio.Lisp;
public static partial class LispVla {
    /// <summary>
    /// The else-if chain tests the runtime type in order, and only the first matching branch runs.
    /// A Region or table with an unlisted property falls out to return false without trying later
    /// branches.
    /// </summary>
    static bool GetEnt2(ILispHost h, Entity e, string p, out object? r) {
        r = null;
        if (e is Region rg) {
            if (p is "AREA" or "PERIMETER" or "CENTROID" or "NORMAL"
                or "MOMENTOFINERTIA" or "PRODUCTOFINERTIA" or "RADIIOFGYRATION") {
                // NORMAL is always the Z axis and is answered before any loop data is read.
                if (p == "NORMAL") { r = PointToVariant(XYZ.AxisZ); return true; }
                // Regions held in emptyRegions are measured as an empty loop list instead of being
                // parsed. A null result from RegionOps.Of means the region's data could not be
                // read, so the property request fails with an error.
                var loops = emptyRegions.Contains(rg)
                    ? new List<List<List<Seg>>>() : RegionOps.Of(rg, out _);
                if (loops == null) throw new LispError("Automation Error. REGION không đọc được dữ liệu ACIS");
                var prop = RegionOps.Compute(loops);
                switch (p) {
                    case "AREA": r = prop.Area; return true;
                    case "PERIMETER": r = prop.Perimeter; return true;
                    case "CENTROID": r = DoublesToVariant(new[] { prop.Cx, prop.Cy }); return true;
                    // The Z component is Ix + Iy, the polar moment about the Z axis by the
                    // perpendicular axis theorem.
                    case "MOMENTOFINERTIA": r = PointToVariant(new XYZ(prop.Ix, prop.Iy, prop.Ix + prop.Iy)); return true;
                    // The product of inertia is reported negated in X, with Y and Z set to zero.
                    case "PRODUCTOFINERTIA": r = PointToVariant(new XYZ(-prop.Ixy, 0, 0)); return true;
                    case "RADIIOFGYRATION":
                        // Radius of gyration is sqrt(I / Area), so Ix = 8 with Area = 2 gives 2. A
                        // zero or negative area gives 0 instead of dividing by it.
                        r = PointToVariant(new XYZ(prop.Area > 0 ? Math.Sqrt(prop.Ix / prop.Area) : 0,
                                       prop.Area > 0 ? Math.Sqrt(prop.Iy / prop.Area) : 0, 0));
                        return true;
                }
            }
        } else if (e is TableEntity te) {
            switch (p) {
                case "ROWS": r = te.Rows.Count; return true;
                case "COLUMNS": r = te.Columns.Count; return true;
                case "INSERTIONPOINT": r = PointToVariant(te.InsertPoint); return true;
                // A table with no style reports "Standard".
                case "STYLENAME": r = te.Style?.Name ?? "Standard"; return true;
                case "HEIGHT":
                    // Row heights are summed only after FlushTableCtx has run on the host context
                    // for this table. WIDTH sums column widths without that step.
                    FlushTableCtx(h.Ctx, te);
                    r = te.Rows.Sum(q => q.Height); return true;
                case "WIDTH": r = te.Columns.Sum(q => q.Width); return true;
            }
        } else if (e is Viewport v) {
            switch (p) {
                case "CENTER": r = PointToVariant(v.Center); return true;
                case "WIDTH": r = v.Width; return true;
                case "HEIGHT": r = v.Height; return true;
                // The scale is Height / ViewHeight, so Height 100 with ViewHeight 400 gives 0.25.
                // A non-positive ViewHeight reports 1. PutEnt2 inverts this by setting ViewHeight
                // = Height / scale.
                case "CUSTOMSCALE": r = v.ViewHeight > 0 ? v.Height / v.ViewHeight : 1; return true;
                case "DISPLAYLOCKED": r = BoolToVariant(LayoutOps.Locked(v)); return true;
                case "VIEWPORTON": r = BoolToVariant(!LayoutOps.Off(v)); return true;
                case "TARGET": r = PointToVariant(v.ViewTarget); return true;
                case "DIRECTION": r = PointToVariant(v.ViewDirection); return true;
                case "TWISTANGLE": r = v.TwistAngle; return true;
                case "CLIPPED": r = BoolToVariant((v.Status & ViewportStatusFlags.NonRectangularClipping) != 0); return true;
                // STANDARDSCALE and LENSLENGTH are fixed values and are not read from the
                // viewport.
                case "STANDARDSCALE": r = 1; return true;
                case "LENSLENGTH": r = 50.0; return true;
            }
        } else if (e is AttributeBase ab) {
            switch (p) {
                // MODE returns the raw attribute flag bits as an integer. The boolean properties
                // below each test a single bit.
                case "MODE": r = (int)ab.Flags; return true;
                case "INVISIBLE": r = BoolToVariant((ab.Flags & AttributeFlags.Hidden) != 0); return true;
                case "CONSTANT": r = BoolToVariant((ab.Flags & AttributeFlags.Constant) != 0); return true;
                case "VERIFY": r = BoolToVariant((ab.Flags & AttributeFlags.Verify) != 0); return true;
                case "PRESET": r = BoolToVariant((ab.Flags & AttributeFlags.Preset) != 0); return true;
                // Any attribute type other than SingleLine counts as multiline text.
                case "MTEXTATTRIBUTE": r = BoolToVariant(ab.AttributeType != AttributeType.SingleLine); return true;
                case "LOCKPOSITION": r = BoolToVariant(false); return true;
                case "FIELDLENGTH": r = 0; return true;
            }
        } else if (e is MText mt) {
            switch (p) {
                case "BACKGROUNDFILL": r = BoolToVariant(mt.BackgroundFillFlags != 0); return true;
                case "DRAWINGDIRECTION": r = 1; return true;
                case "LINESPACINGSTYLE": r = (int)mt.LineSpacingStyle; return true;
            }
        } else if (e is Dimension dm && DimCodes.TryGetValue(p, out int dc)) {
            var ov = DimGen.Overrides(dm);
            // Per-dimension overrides take precedence over the style. An object override becomes a
            // table entry name or a hex handle (handle 255 gives "FF"). Codes listed in DimBool
            // become a boolean variant through an int != 0 test.
            if (ov.TryGetValue(dc, out var o)) {
                r = o is CadObject co
                    ? (co is TableEntry te2 ? te2.Name : co.Handle.ToString("X"))
                    : (DimBool.Contains(dc) ? (object)BoolToVariant(Convert.ToInt32(o, Culture) != 0) : o);
                return true;
            }
            // Without an override the value comes from the dimension style, and a null style
            // yields the literal defaults. Codes not listed here fall through to return false.
            var s = dm.Style;
            switch (dc) {
                case 40: r = s?.ScaleFactor ?? 1.0; return true;
                case 41: r = s?.ArrowSize ?? 2.5; return true;
                case 140: r = s?.TextHeight ?? 2.5; return true;
                case 144: r = s?.LinearScaleFactor ?? 1.0; return true;
                case 147: r = s?.DimensionLineGap ?? 0.625; return true;
                case 271: r = s?.DecimalPlaces ?? 2; return true;
                case 340: r = s?.Style?.Name ?? "Standard"; return true;
                case 42: r = s?.ExtensionLineOffset ?? 0.625; return true;
                case 44: r = s?.ExtensionLineExtension ?? 1.25; return true;
            }
        } else if (e is Dimension dm2 && p == "TEXTROTATION") {
            r = dm2.TextRotation; return true;
        } else if (e is Hatch ht) {
            switch (p) {
                case "PATTERNTYPE":
                    // Custom maps to 2, Predefined to 1 and every other pattern type to 0.
                    r = ht.PatternType == HatchPatternType.Custom ? 2
                      : ht.PatternType == HatchPatternType.Predefined ? 1 : 0; return true;
                case "HATCHSTYLE": r = (int)ht.Style; return true;
                case "PATTERNSPACE": r = 0.0; return true;
                case "PATTERNDOUBLE": r = 0; return true;
                case "ISOPENWIDTH": r = 0; return true;
                // HATCHOBJECTTYPE is 1 only when a gradient color exists and is enabled.
                case "HATCHOBJECTTYPE": r = ht.GradientColor?.Enabled == true ? 1 : 0; return true;
            }
        } else if (e is Point pt && p == "COORDINATES") {
            r = PointToVariant(new XYZ(pt.Location.X, pt.Location.Y, pt.Location.Z)); return true;
        } else if (e is Arc a && p == "STARTANGLE") {
            // Arc angles are stored in radians and reported in degrees, so PI/2 reads as 90.
            // PutEnt2 converts back the other way.
            r = a.StartAngle * 180 / Math.PI; return true;
        } else if (e is Arc a2 && p == "ENDANGLE") {
            r = a2.EndAngle * 180 / Math.PI; return true;
        } else if (e is Insert ins && p == "NAME") {
            // An insert with no block reports an empty name.
            r = ins.Block?.Name ?? ""; return true;
        } else if (e is Point pt2 && p == "THICKNESS") {
            r = pt2.Thickness; return true;
        }
        return false;
    }
    /// <summary>
    /// Values are parsed and validated here, so bad input throws before any entity is changed. The
    /// returned action casts its argument to the type tested here and must be applied to an entity
    /// of that type. Null means the pair is not handled. An empty action means the property is
    /// accepted but ignored.
    /// </summary>
    static Action<Entity>? PutEnt2(ILispHost h, Entity e, string p, object? val) {
        var doc = h.Ctx.Doc;
        if (e is MText mt) {
            switch (p) {
                // Only attachment points 1 through 9 are accepted.
                case "ATTACHMENTPOINT": { int a = LispLib.I(val); if (a < 1 || a > 9) throw new LispError("Automation Error. Invalid input"); return en => ((MText)en).AttachmentPoint = (AttachmentPointType)a; }
                case "BACKGROUNDFILL": { bool b = Truthy(val); return en => ((MText)en).BackgroundFillFlags = b ? BackgroundFillFlags.UseBackgroundFillColor : BackgroundFillFlags.None; }
                case "WIDTH": { double w = LispLib.D(val); return en => ((MText)en).RectangleWidth = w; }
                case "LINESPACINGFACTOR": { double k = LispLib.D(val); return en => ((MText)en).LineSpacingFactor = k; }
                case "LINESPACINGSTYLE": { int k = LispLib.I(val); return en => ((MText)en).LineSpacingStyle = (LineSpacingStyleType)k; }
            }
        } else if (e is TextEntity te) {
            switch (p) {
                case "ALIGNMENT": {
                    int a = LispLib.I(val);
                    if (a < 0 || a > 14) throw new LispError("Automation Error. Invalid input");
                    // Codes 0–5 keep vertical 0 and use the code itself as the horizontal value.
                    // Codes 6–14 form a 3×3 grid with horizontal (a-6)%3 and vertical 3-(a-6)/3,
                    // so 7 gives horizontal 1, vertical 3 and 14 gives horizontal 2, vertical 1.
                    // Any non-default alignment copies the insert point into the alignment point.
                    int hz = a <= 5 ? a : (a - 6) % 3, vt = a <= 5 ? 0 : 3 - (a - 6) / 3;
                    return en => { var t = (TextEntity)en; t.HorizontalAlignment = (TextHorizontalAlignment)hz; t.VerticalAlignment = (TextVerticalAlignmentType)vt; if (hz != 0 || vt != 0) t.AlignmentPoint = t.InsertPoint; };
                }
                case "TEXTALIGNMENTPOINT": { var q = ToXYZ(val); return en => ((TextEntity)en).AlignmentPoint = q; }
                case "OBLIQUEANGLE": { double v = LispLib.D(val); return en => ((TextEntity)en).ObliqueAngle = v; }
                // TAGSTRING, PROMPTSTRING and the flag properties cast to AttributeBase, so their
                // actions are only valid on attribute entities.
                case "TAGSTRING": { string s = LispLib.S(val); return en => ((AttributeBase)en).Tag = s; }
                case "PROMPTSTRING": { string s = LispLib.S(val); return en => ((AttributeBase)en).Prompt = s; }
                case "INVISIBLE": case "CONSTANT": case "VERIFY": case "PRESET": {
                    var fl = p == "INVISIBLE" ? AttributeFlags.Hidden : p == "CONSTANT" ? AttributeFlags.Constant
                           : p == "VERIFY" ? AttributeFlags.Verify : AttributeFlags.Preset;
                    bool b = Truthy(val);
                    // A truthy value sets the chosen flag bit and any other value clears it,
                    // leaving the other bits unchanged.
                    return en => { var a = (AttributeBase)en; if (b) a.Flags |= fl; else a.Flags &= ~fl; };
                }
            }
        } else if (e is Viewport) {
            switch (p) {
                case "CENTER": { var q = ToXYZ(val); return en => ((Viewport)en).Center = q; }
                case "WIDTH": { double w = LispLib.D(val); return en => ((Viewport)en).Width = w; }
                case "HEIGHT": { double w = LispLib.D(val); return en => ((Viewport)en).Height = w; }
                // !(s > 0) rejects zero, negative values and NaN alike.
                case "CUSTOMSCALE": { double s = LispLib.D(val); if (!(s > 0)) throw new LispError("Automation Error. Invalid input"); return en => { var vp = (Viewport)en; vp.ViewHeight = vp.Height / s; }; }
                case "TARGET": { var q = ToXYZ(val); return en => ((Viewport)en).ViewTarget = q; }
                case "DIRECTION": { var q = ToXYZ(val); return en => ((Viewport)en).ViewDirection = q; }
                case "TWISTANGLE": { double t = LispLib.D(val); return en => ((Viewport)en).TwistAngle = t; }
                case "DISPLAYLOCKED": { bool b = Truthy(val); return en => { var vp = (Viewport)en; if (b) vp.Status |= ViewportStatusFlags.ViewportZoomLocking; else vp.Status &= ~ViewportStatusFlags.ViewportZoomLocking; }; }
                // VIEWPORTON is inverted relative to the stored ViewportOff flag: true clears the
                // flag.
                case "VIEWPORTON": { bool b = Truthy(val); return en => { var vp = (Viewport)en; if (b) vp.Status &= ~ViewportStatusFlags.ViewportOff; else vp.Status |= ViewportStatusFlags.ViewportOff; }; }
                // These viewport properties are accepted and ignored.
                case "LENSLENGTH": case "STANDARDSCALE": case "CLIPPED": case "UCSPERVIEWPORT": return _ => { };
            }
        } else if (e is Dimension dm) {
            // When the name maps to a group code, one of these returns always runs, so the switch
            // below handles only the remaining names.
            if (DimCodes.TryGetValue(p, out int code)) {
                // Code 340 takes a text style name that is resolved against the document now, and
                // an unknown name throws.
                if (code == 340) { string n = LispLib.S(val); if (!doc.TextStyles.TryGetValue(n, out var g)) throw new LispError("Automation Error. Không có kiểu chữ " + n); return en => DimGen.SetStyle(((Dimension)en).Style, 340, g); }
                // Boolean codes are stored as short 1 or 0 and real codes as double. Every other
                // code is stored as a short.
                if (DimBool.Contains(code)) { bool b = Truthy(val); return en => DimGen.SetStyle(((Dimension)en).Style, code, (short)(b ? 1 : 0)); }
                if (DimReal.Contains(code)) { double d = LispLib.D(val); return en => DimGen.SetStyle(((Dimension)en).Style, code, d); }
                { short sv = (short)LispLib.I(val); return en => DimGen.SetStyle(((Dimension)en).Style, code, sv); }
            }
            switch (p) {
                // The dimension style is looked up by name when PutEnt2 is called, not when the
                // action runs.
                case "STYLENAME": { string n = LispLib.S(val); var dss = doc.DimensionStyles; if (!dss.TryGetValue(n, out var ds)) throw new LispError("Automation Error. Không có kiểu kích thước " + n); return en => ((Dimension)en).Style = ds; }
                case "TEXTPOSITION": { var q = ToXYZ(val); return en => ((Dimension)en).TextMiddlePoint = q; }
                case "TEXTROTATION": { double rr = LispLib.D(val); return en => ((Dimension)en).TextRotation = rr; }
                case "ARROWHEAD1TYPE": case "ARROWHEAD2TYPE": case "ARROWHEADBLOCK": case "ARROWHEADTYPE":
                case "ARROWHEAD1BLOCK": case "ARROWHEAD2BLOCK": case "TEXTPREFIX": case "TEXTSUFFIX":
                // These dimension properties are accepted with no effect.
                case "SUPPRESSLEADINGZEROS": case "SUPPRESSTRAILINGZEROS": case "UNITSFORMAT": return _ => { };
            }
        } else if (e is Hatch ht) {
            switch (p) {
                case "HATCHSTYLE": { int s = LispLib.I(val); return en => ((Hatch)en).Style = (HatchStyleType)s; }
                case "PATTERNSPACE": case "PATTERNDOUBLE": case "ISOPENWIDTH": return _ => { };
            }
        } else if (e is Point pt && p == "COORDINATES") {
            var q = ToXYZ(val); return en => ((Point)en).Location = q;
        } else if (e is Arc a) {
            if (p == "STARTANGLE") { double v = LispLib.D(val); return en => ((Arc)en).StartAngle = v * Math.PI / 180; }
            if (p == "ENDANGLE") { double v = LispLib.D(val); return en => ((Arc)en).EndAngle = v * Math.PI / 180; }
        } else if (e is Insert ins && p == "NAME") {
            string n = LispLib.S(val);
            var brs = doc.BlockRecords;
            // An unknown block name throws before any action is returned.
            if (!brs.TryGetValue(n, out var br)) throw new LispError("Automation Error. Không có block " + n);
            return en => ((Insert)en).Block = br;
        }
        return null;
    }
    /// <summary>
    /// Only parameters with the matching Id are considered. The one whose Name also matches is
    /// preferred, otherwise the first with that Id is used. Null means none has the Id.
    /// </summary>
    static DynBlock.Prop? FindDyn(DynRef dr) {
        var all = DynBlock.Props(dr.Ins).Where(q => q.Id == dr.Id).ToList();
        return all.FirstOrDefault(q => q.Name == dr.Name) ?? all.FirstOrDefault();
    }
    static object DynValue(DynRef dr) {
        var p = FindDyn(dr);
        if (p == null) throw new LispError("Automation Error. Tham số động không còn");
        // For point parameters, Sub == 1 selects X and any other Sub selects Y. Unlisted kinds
        // yield null.
        return p.Kind switch {
            DynBlock.PropKind.Linear or DynBlock.PropKind.Angle or DynBlock.PropKind.XY => new Variant(p.Value, 5),
            DynBlock.PropKind.Flip => new Variant(p.Flipped ? 1 : 0, 2),
            DynBlock.PropKind.Visibility or DynBlock.PropKind.Lookup => new Variant(p.State, 8),
            DynBlock.PropKind.Point => new Variant(dr.Sub == 1 ? p.Pt.X : p.Pt.Y, 5),
            _ => null,
        };
    }
    static object DynAllowed(DynRef dr) {
        var p = FindDyn(dr);
        // Unlike DynValue, a missing parameter yields an empty array instead of an error.
        if (p == null) return VArr(Array.Empty<object>(), 5);
        // A null Allowed list becomes an empty array. Flip always offers 0 and 1.
        return p.Kind switch {
            DynBlock.PropKind.Linear or DynBlock.PropKind.Angle or DynBlock.PropKind.XY => VArr((p.Allowed ?? new()).Cast<object>(), 5),
            DynBlock.PropKind.Flip => VArr(new object[] { 0, 1 }, 2),
            DynBlock.PropKind.Visibility or DynBlock.PropKind.Lookup => VArr(p.States.Cast<object>(), 8),
            _ => VArr(Array.Empty<object>(), 5),
        };
    }
}
