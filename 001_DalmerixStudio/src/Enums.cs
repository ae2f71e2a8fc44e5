/*
 * Declares enumerations that other code uses to name choices such as prompt kinds, dialog icons,
 * grip kinds, snap modes and 3D visual styles. Every member has an explicit number, so reordering
 * members leaves their values unchanged.
 */
namespace Dalmerix.Studio {
    public enum AskKind {
        Point = 0,
        Pick = 1,
        Select = 2,
        Number = 3,
        Text = 4,
        Key = 5,
    }

    /// <summary>
    /// None is 0, so a DlgIcon field that is never assigned reads as None.
    /// </summary>
    public enum DlgIcon {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Question = 4,
    }

    /// <summary>
    /// The numbers run from 0 to 30 with no gaps, so a new member placed after MlConnection would
    /// take 31.
    /// </summary>
    public enum GripKind {
        Move = 0,
        LineStart = 1,
        LineEnd = 2,
        PolyVertex = 3,
        PolySegment = 4,
        CircleRadius = 5,
        ArcStart = 6,
        ArcEnd = 7,
        ArcRadius = 8,
        DimP1 = 9,
        DimP2 = 10,
        DimLine = 11,
        DimText = 12,
        DynLinear = 13,
        DynFlip = 14,
        DynVis = 15,
        DynPoint = 16,
        DynRotate = 17,
        PolyArc = 18,
        GroupMove = 19,
        MlVertex = 20,
        MlContent = 21,
        SplinePt = 22,
        EllipseAxis = 23,
        MlinePt = 24,
        OldPolyVertex = 25,
        MTextWidth = 26,
        KcPt = 27,
        HatchVertex = 28,
        HatchEdge = 29,
        MlConnection = 30,
    }

    public enum PrimKind {
        Poly = 0,
        Text = 1,
        Fill = 2,
    }

    public enum PropEdit {
        None = 0,
        Text = 1,
        Number = 2,
        Choice = 3,
        EditableChoice = 4,
    }

    /// <summary>
    /// The byte backing keeps each value to one byte; the nine members use 0 to 8.
    /// </summary>
    public enum SnapKind : byte {
        End = 0,
        Mid = 1,
        Center = 2,
        Quad = 3,
        Node = 4,
        Inter = 5,
        Per = 6,
        Tan = 7,
        Near = 8,
    }

    public enum VisualStyle3D {
        Wire = 0,
        Hidden = 1,
        Shaded = 2,
        ShadedEdges = 3,
        Consistent = 4,
        Realistic = 5,
        RayTrace = 6,
    }

    public enum VnEnc {
        None = 0,
        Tcvn3 = 1,
        Tcvn3Upper = 2,
        Vni = 3,
    }
}
