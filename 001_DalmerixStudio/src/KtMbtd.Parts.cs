using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Small steps of the automatic plan: layers, texts, point-in-room and box overlap.</summary>
public static partial class KtMbtd
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Whether the automatic plan also draws the door schedule (a full package turns it off while it runs).</summary>
    public static bool DoorTableOn = true;

    static Layer Lay(Ctx c, string name) => KtWalls.EnsureLayer(c.Doc, name);

    /// <summary>Width of a text of height h in the drawing's text style.</summary>
    static double TW(Ctx c, string s, double h) => KtCallout.TW(c.Doc, s, h);

    static TextEntity TextAt(Ctx c, double x, double y, string s, double h, string layer, bool center)
    {
        var t = new TextEntity { Value = s ?? "", Height = h, InsertPoint = new XYZ(x, y, 0), Layer = Lay(c, layer) };
        var st = KtCallout.Style(c.Doc);
        if (st != null) t.Style = st;
        if (center) { t.HorizontalAlignment = TextHorizontalAlignment.Center; t.AlignmentPoint = t.InsertPoint; }
        return t;
    }

    /// <summary>A text block width w wide, its top centre at (x, y).</summary>
    static MText MTextAt(Ctx c, double x, double y, double w, string s, double h)
    {
        var t = new MText { Value = s ?? "", Height = h, RectangleWidth = w, InsertPoint = new XYZ(x, y, 0),
            AttachmentPoint = AttachmentPointType.TopCenter, Layer = Lay(c, "KT-GHICHU") };
        var st = KtCallout.Style(c.Doc);
        if (st != null) t.Style = st;
        return t;
    }

    /// <summary>Even-odd test of (x, y) against the polygon.</summary>
    static bool InPoly(double x, double y, List<double[]> pts)
    {
        bool inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            if ((pts[i][1] > y) != (pts[j][1] > y) && x < (pts[j][0] - pts[i][0]) * (y - pts[i][1]) / (pts[j][1] - pts[i][1]) + pts[i][0])
                inside = !inside;
        return inside;
    }

    /// <summary>The area of box [x0, y0, x1, y1] that the boxes cover, added up.</summary>
    static double Ovl(double[] b, List<double[]> boxes)
        => boxes.Sum(q => Math.Max(0, Math.Min(b[2], q[2]) - Math.Max(b[0], q[0])) * Math.Max(0, Math.Min(b[3], q[3]) - Math.Max(b[1], q[1])));

    /// <summary>An empty value of the plan data: nothing, or an empty list.</summary>
    static bool Nil(object o) => o == null || o is List<object> l && l.Count == 0;
}
