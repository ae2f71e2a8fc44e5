using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Quick Dimension — KT labels drawn under a dimension STYLE.
/// • Std — the standard numbers, read out of the drawing's $VNM_DIMCHUAN, with defaults for missing ones.
/// • Scale — the PRINT scale (1:N) of the current block.
/// • EnsureStyle — one DimensionStyle per scale (named DALMERIX_1-N).
/// • TextStyle / Tick — shared by all dalmerix styles.
/// • AutoRotation/Linear/Aligned/Radial/Angular — pick the dim rotation and build the geometry.
/// • Add — puts the dims on KT-DIM under the current style.
/// </summary>
public static class KtDims
{
    public const string Layer = "KT-DIM";
    public const string Key = "VNM_DIMCHUAN";
    public const string TickName = "_ArchTick";

    public static readonly Dictionary<string, double> Defaults = new()
    {
        ["txt"] = 2, ["mark"] = 0, ["asz"] = 1, ["tw"] = 0.5, ["exo"] = 0, ["exe"] = 1,
        ["gap"] = 0.5, ["dle"] = 1, ["dec"] = 0, ["font"] = 0, ["fxl"] = 8,
    };

    /// <summary>Per-row gap between stacked dims, before the print scale.</summary>
    public const double RowGap = 7;

    /// <summary>Spacing between stacked dims: the dim's DIMDLI (at least RowGap on a DALMERIX_1-N style),
    /// times the dim's scale.</summary>
    public static double RowSpacing(global::ACadSharp.Entities.Dimension d)
    {
        var v = DimGen.VarsOf(d);
        double di = v.Dli;
        // Only dalmerix styles are raised to at least RowGap; other styles keep their own DIMDLI.
        if (d.Style is { } sty && StyleScale(sty.Name) > 0) di = Math.Max(di, RowGap);
        return di * v.Scale;
    }

    /// <summary>Viết chuẩn từ $VNM_DIMCHUAN (dict gốc → XRECORD) nếu có; thiếu mục nào dùng mặc định.</summary>
    public static Dictionary<string, double> Std(CadDocument doc)
    {
        // Copies Defaults, so values read from the drawing never change the shared table.
        var s = new Dictionary<string, double>(Defaults);
        try
        {
            if (doc.RootDictionary != null && doc.RootDictionary.TryGetEntry<ACadSharp.Objects.XRecord>(Key, out var xr))
                foreach (var e in xr.Entries)
                    if (e.Value is string str)
                        foreach (var part in str.Split(';'))
                        {
                            int eq = part.IndexOf('=');
                            // A part with no '=' or with '=' first is skipped, as is an unparsable
                            // number; that key keeps its default. A later duplicate key overwrites
                            // an earlier one.
                            if (eq > 0 && double.TryParse(part[(eq + 1)..], NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double v)) s[part[..eq].Trim()] = v;
                        }
        }
        catch { }
        return s;
    }

    /// <summary>Style name carries the print scale: DALMERIX_1-N. Other styles = unknown.</summary>
    static int StyleScale(string? name)
    {
        if (name == null || !name.StartsWith("DALMERIX_1-", StringComparison.OrdinalIgnoreCase)) return 0;
        return int.TryParse(name[11..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 0;
    }

    /// <summary>Print scale of the current block: the style name if ours (…-N), else the dominant
    /// scale already on this block's dims, else the block's door scale.</summary>
    public static double Scale(CadDocument doc)
    {
        string? csn = null;
        try { csn = doc.Header.CurrentDimensionStyleName; } catch { }
        int s = StyleScale(csn);
        if (s > 0) return s;
        var h = new Dictionary<double, int>();
        foreach (var d in doc.Entities.OfType<global::ACadSharp.Entities.Dimension>())
        {
            double k = DimGen.VarsOf(d).Scale;
            // Scales of 1 or less are skipped, so unscaled dims do not vote. Rounding to 3 places
            // lets values like 49.9999 and 50 count as one scale.
            if (k > 1) { k = Math.Round(k, 3); h[k] = h.TryGetValue(k, out int c) ? c + 1 : 1; }
        }
        // Ties go to whichever scale the ordering meets first.
        if (h.Count > 0) return h.OrderByDescending(kv => kv.Value).First().Key;
        // Used only when the current style is not a dalmerix style and no dim here has a scale
        // above 1.
        return KtDoors.KtScale(doc);   // first dim of the block: take the block's door scale
    }

    /// <summary>Current KT dim style — the drawing's own DIMSTYLE if it is already a dalmerix style (…-N),
    /// else the DALMERIX_1-N style at the block's print scale.</summary>
    public static DimensionStyle Current(CadDocument doc)
    {
        try
        {
            string? name = doc.Header.CurrentDimensionStyleName;
            // The current style is used only if it is a dalmerix style that still exists in the
            // table; otherwise one is built for the block's scale.
            if (StyleScale(name) > 0 && doc.DimensionStyles.TryGetValue(name, out var st)) return st;
        }
        catch { }
        // Any failure reading the header falls through to the style for the block's print scale.
        return EnsureStyle(doc, Scale(doc));
    }

    /// <summary>One DIMSTYLE per print scale: ScaleFactor = the scale, sizes from the standard table,
    /// DIMLFAC = 1, colors and weights ByLayer; a tick block unless the table asks for a mark.</summary>
    public static DimensionStyle EnsureStyle(CadDocument doc, double n)
    {
        // The name uses the rounded scale, so 49.6 and 50.4 both map to DALMERIX_1-50.
        string name = "DALMERIX_1-" + Math.Round(n).ToString(CultureInfo.InvariantCulture);
        // An existing style is returned as it is; later changes to the standard table do not reach
        // it.
        if (doc.DimensionStyles.TryGetValue(name, out var st)) return st;
        var std = Std(doc);
        st = new DimensionStyle(name)
        {
            ScaleFactor = Math.Round(n), TextHeight = std["txt"], ExtensionLineOffset = std["exo"],
            ExtensionLineExtension = std["exe"], DimensionLineGap = std["gap"], DecimalPlaces = (short)std["dec"],
            AngularDecimalPlaces = (short)std["dec"], TickSize = 0, ArrowSize = std["asz"],
            SeparateArrowBlocks = false,
            TextVerticalAlignment = DimensionTextVerticalAlignment.Above,
            LinearUnitFormat = ACadSharp.Types.Units.LinearUnitFormat.Decimal, ZeroHandling = ZeroHandling.SuppressDecimalTrailingZeroes,
            TextMovement = TextMovement.FreeTextPosition, DimensionTextArrowFit = TextArrowFitType.BestFit,
            TextInsideHorizontal = false, TextOutsideHorizontal = false,
            LinearScaleFactor = 1, DimensionLineColor = ACadSharp.Color.ByLayer,
            ExtensionLineColor = ACadSharp.Color.ByLayer, TextColor = ACadSharp.Color.ByLayer,
            DimensionLineWeight = LineWeightType.ByLayer, ExtensionLineWeight = LineWeightType.ByLayer,
            DimensionLineIncrement = KtDims.RowGap,
            IsExtensionLineLengthFixed = std["fxl"] > 0, FixedExtensionLineLength = std["fxl"] > 0 ? std["fxl"] : 1,
            PostFix = "", AlternateDimensioningSuffix = ""
        };
        doc.DimensionStyles.Add(st);
        st.Style = TextStyle(doc, std);
        // In mark mode there is no arrow block and no dim-line extension past the ticks.
        if (std["mark"] > 0) { st.ArrowBlock = null; st.DimensionLineExtension = 0; }   // dot/blank mark mode
        else { st.ArrowBlock = Tick(doc, std); st.DimensionLineExtension = std["dle"]; }
        return st;
    }

    /// <summary>Text style for the dims: romans.shx when the table's font is set, else Arial.</summary>
    public static TextStyle TextStyle(CadDocument doc, Dictionary<string, double> s)
    {
        bool bk = s["font"] > 0;
        string n = bk ? "KT-DIM-SHX" : "KT-TEXT";
        // The text style is reused by name, so the Filename and Width of an existing one are left
        // as they are.
        if (doc.TextStyles.TryGetValue(n, out var ts)) return ts;
        ts = new TextStyle(n) { Filename = bk ? "romans.shx" : "arial.ttf", Width = 1 };
        doc.TextStyles.Add(ts);
        return ts;
    }

    /// <summary>The tick block: a unit diagonal polyline on layer 0, ByBlock color/weight/type,
    /// its width = tw / asz so the stroke keeps its width once the style's arrow size scales it.</summary>
    public static BlockRecord Tick(CadDocument doc, Dictionary<string, double> s)
    {
        // The tick block is shared by all dalmerix styles; an existing one keeps its first width
        // even if tw or asz change.
        if (doc.BlockRecords.TryGetValue(TickName, out var br)) return br;
        // Tick width is tw divided by asz, so the style's arrow size scales it back to tw.
        // Example: tw 0.5, asz 2 gives 0.25, drawn 0.5 wide at that arrow size. asz is floored at
        // 0.1 to avoid dividing by zero, and a negative tw counts as 0.
        double altf = Math.Max(0, s["tw"]) / Math.Max(0.1, s["asz"]);
        var tick = new BlockRecord(TickName);
        // The block is registered before its polyline is added.
        doc.BlockRecords.Add(tick);
        ACadSharp.Entities.LwPolyline bar = new() { Color = ACadSharp.Color.ByBlock, LineWeight = LineWeightType.ByBlock, LineType = LineType.ByBlock };
        bar.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new XY(-0.5, -0.5)) { StartWidth = altf, EndWidth = altf });
        bar.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new XY(0.5, 0.5)) { StartWidth = altf, EndWidth = altf });
        tick.Entities.Add(bar);
        // When layer 0 exists the polyline goes on it, so the ByBlock properties follow the
        // dimension.
        if (doc.Layers.TryGetValue("0", out var l0)) bar.Layer = l0;
        return tick;
    }

    /// <summary>Rotation of the dim line: LOCATION first — 0 when the line point lies further off
    /// vertically than horizontally, else +90; when the point is inside the box, the longer side wins.
    /// A rotated UCS decides in UCS and answers in WCS.</summary>
    public static double AutoRotation(XYZ p1, XYZ p2, double lx, double ly, double ucs = 0)
    {
        // Below this tolerance the UCS is treated as unrotated, which also ends the recursion.
        if (Math.Abs(ucs) > 1e-12)   // rotated UCS: decide in UCS, answer in WCS.
        {
            double c = Math.Cos(ucs), s = Math.Sin(ucs);
            // Rotates a WCS point by −ucs into UCS; the recursive call returns a UCS angle, and
            // ucs is added back to get WCS.
            XYZ Too(double x, double y) => new XYZ(x * c + y * s, -x * s + y * c, 0);
            var loc = Too(lx, ly);
            return ucs + AutoRotation(Too(p1.X, p1.Y), Too(p2.X, p2.Y), loc.X, loc.Y);
        }
        double x0 = Math.Min(p1.X, p2.X), x1 = Math.Max(p1.X, p2.X);
        double y0 = Math.Min(p1.Y, p2.Y), y1 = Math.Max(p1.Y, p2.Y);
        double dx = lx < x0 ? x0 - lx : lx > x1 ? lx - x1 : 0;
        double dy = ly < y0 ? y0 - ly : ly > y1 ? ly - y1 : 0;
        // A line point inside the bounding box gives no vertical or horizontal lead, so the longer
        // side of p1–p2 decides. Ties go to 0.
        if (dx == 0 && dy == 0) return Math.Abs(p2.X - p1.X) >= Math.Abs(p2.Y - p1.Y) ? 0 : Math.PI / 2;
        // Further off vertically means the point sits above or below, so the dim line is
        // horizontal. Equal distances give 0.
        return dy >= dx ? 0 : Math.PI / 2;
    }

    /// <summary>Rotated linear dim: def-pt = the line point moved along the dim direction level with p2.</summary>
    public static DimensionLinear Linear(XYZ p1, XYZ p2, double lx, double ly, double rot)
    {
        var u = new XYZ(Math.Cos(rot), Math.Sin(rot), 0);
        // Projects the vector from the line point to p2 onto the dim direction. Example: rot 0, p2
        // (10,5), line point (3,20) gives t 7 and def-pt (10,20).
        double t = (p2.X - lx) * u.X + (p2.Y - ly) * u.Y;   // def-pt = def-line + (d·DIRECTION)DIRECTION
        return new DimensionLinear
        {
            FirstPoint = p1, SecondPoint = p2, Rotation = rot, DefinitionPoint = new XYZ(lx + u.X * t, ly + u.Y * t, 0), Normal = XYZ.AxisZ,
        };
    }

    /// <summary>Aligned dim through the line point.
    /// null for coincident points; caller falls back.</summary>
    public static DimensionAligned? Aligned(XYZ p1, XYZ p2, double lx, double ly)
    {
        double dx = p2.X - p1.X, dy = p2.Y - p1.Y, len = Math.Sqrt(dx * dx + dy * dy);
        // Coincident points have no direction to take a normal from.
        if (len < 1e-9) return null;
        double nx = -dy / len, ny = dx / len;
        // The unit normal is the direction rotated +90°. A positive t means the line point lies to
        // the left of p1→p2.
        double t = (lx - p1.X) * nx + (ly - p1.Y) * ny;   // signed normal distance of the line point from the definition line
        return new DimensionAligned(p1, p2)
        {
            DefinitionPoint = new XYZ(p2.X + nx * t, p2.Y + ny * t, 0),   // p2 moved out along the normal to the line point
            Normal = XYZ.AxisZ,
        };
    }

    /// <summary>Radius or diameter dim: the angle vertex on the circle toward the pick, the text at the pick,
    /// plus the ACAD DSTYLE and radial-extension xdata.</summary>
    public static Dimension Radial(XYZ c, double r, double px, double py, bool dia)
    {
        double dx = px - c.X, dy = py - c.Y, dist = Math.Sqrt(dx * dx + dy * dy);
        // A pick on the centre has no direction, so +X is used instead of dividing by zero.
        if (dist < 1e-9) { dx = 1; dy = 0; dist = 1; }
        var av = new XYZ(c.X + dx / dist * r, c.Y + dy / dist * r, 0);   // angle vertex = on the circle, toward the pick
        Dimension d;
        // The diameter definition point is the opposite end of the diameter from the angle vertex.
        if (dia) d = new DimensionDiameter { DefinitionPoint = new XYZ(c.X - dx / dist * r, c.Y - dy / dist * r, 0), AngleVertex = av, Normal = XYZ.AxisZ };
        else d = new DimensionRadius { DefinitionPoint = new XYZ(c.X, c.Y, 0), AngleVertex = av, Normal = XYZ.AxisZ };
        // The text sits at the pick point and is marked user-placed, so it stays where it was
        // picked.
        d.TextMiddlePoint = new XYZ(px, py, 0);
        d.IsTextUserDefinedLocation = true;
        d.ExtendedData.Add("ACAD", new ExtendedData([
            new ExtendedDataString("DSTYLE"), new ExtendedDataControlString(false),
            new ExtendedDataInteger16(288), new ExtendedDataInteger16(1),
            new ExtendedDataControlString(true)]));
        d.ExtendedData.Add("ACAD_DSTYLE_DIMRADIAL_EXTENSION", new ExtendedData([
            new ExtendedDataInteger16(387), new ExtendedDataInteger16(1), new ExtendedDataInteger16(388),
            new ExtendedDataReal(0), new ExtendedDataInteger16(390), new ExtendedDataReal(0)]));
        return d;
    }

    /// <summary>Angular dims: the 2-line form (two lines, the arc through a point near the location)
    /// and the 3-point form (angle vertex + two end points, def-pt at the location).</summary>
    public static Dimension Angular2(XYZ a1, XYZ a2, XYZ b1, XYZ b2, XYZ loc) => new DimensionAngular2Line
    {
        FirstPoint = b1, SecondPoint = b2,
        AngleVertex = a1, DefinitionPoint = a2,
        DimensionArc = DimLinks.AngArcPoint(b1, b2, a1, a2, loc),
        Normal = XYZ.AxisZ,
    };

    public static Dimension Angular3(XYZ v, XYZ p1, XYZ p2, XYZ loc) => new DimensionAngular3Pt
    {
        AngleVertex = v, FirstPoint = p1, SecondPoint = p2, DefinitionPoint = loc, Normal = XYZ.AxisZ,
    };

    /// <summary>Creates the dims as native model dim entities on KT-DIM. Returns a reason on failure.</summary>
    public static string? Add(CadEditor ed, IList<Dimension> dims, string name)
    {
        var doc = ed.Doc;
        var style = Current(doc);
        var lay = KtWalls.EnsureLayer(doc, Layer);
        var ents = new List<Entity>();
        foreach (var d in dims)
        {
            // Style and layer are set before Prepare, so it sees the final settings.
            d.Style = style;
            d.Layer = lay;
            d.AttachmentPoint = AttachmentPointType.MiddleCenter;
            d.LineSpacingFactor = 1;
            d.LineSpacingStyle = LineSpacingStyleType.AtLeast;
            string? reason = DimGen.Prepare(d, doc);
            // The first failure stops the loop and nothing is added, including dims that were
            // already prepared.
            if (reason != null) return reason;
            ents.Add(d);
        }
        // All dims go in through one call under the given name.
        ed.AddEntities(ents, name);
        return null;
    }
}
