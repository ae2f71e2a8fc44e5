/*
 * Converts values between drawing data and Lisp values, and declares the shared static state and
 * small holder types that the rest of the partial class uses. XVal turns a raw value read from the
 * drawing into a Lisp-friendly form. XrecValue goes the other way: it coerces a Lisp value to the
 * CLR type that its group code range expects. DimCodes maps dimension property names to group
 * codes, and DimBool and DimReal mark which of those codes hold booleans or reals.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio.Lisp;

public static partial class LispVla
{
    private static object XVal(object raw)
    {
        // Handles and ulongs become uppercase hex strings, so handle 0x2A gives "2A". Small and
        // large integers become int, bools become 1 or 0, and byte arrays become hex with the
        // dashes removed, so {0x0A, 0xFF} gives "0AFF".
        return raw switch
        {
            null => "",
            XYZ p => PointToVariant(p),
            XY p => DoublesToVariant(new[] { p.X, p.Y }),
            ulong u => u.ToString("X"),
            CadObject co => co.Handle.ToString("X"),
            short s => (int)s,
            byte b => (int)b,
            bool b => b ? 1 : 0,
            long l => (int)l,
            float f => (double)f,
            byte[] bb => BitConverter.ToString(bb).Replace("-", ""),
            _ => raw,
        };
    }

    private static object XrecValue(int code, object v)
    {
        v = Unwrap(v);
        // The checks run in order and the first match wins. Code 42 yields a double, code 70 and
        // code 1070 yield a short, code 1071 yields an int, and code 290 yields the result of
        // Truthy. An unmatched code such as 8 falls through to a string.
        if (code is >= 10 and <= 18 or >= 1010 and <= 1013) return ToXYZ(v);
        if (code is >= 40 and <= 59 or >= 140 and <= 149 or >= 1040 and <= 1042) return LispLib.D(v);
        if (code is >= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 289 or >= 400 and <= 409 or 1070) return (short)LispLib.I(v);
        if (code is >= 90 and <= 99 or >= 420 and <= 429 or 1071) return LispLib.I(v);
        if (code is >= 290 and <= 299) return Truthy(v);
        return LispLib.S(v);
    }

    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly Dictionary<string, object?> ldata = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference equality keys these collections by object identity, so two distinct entities that
    /// compare equal still get separate entries.
    /// </summary>
    private static readonly Dictionary<TableEntity, LTable> tables = new(ReferenceEqualityComparer.Instance);
    private static readonly HashSet<Entity> pendingHatch = new(ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<Entity, BlockRecord> pendingOwner = new(ReferenceEqualityComparer.Instance);
    private static readonly HashSet<Region> emptyRegions = new(ReferenceEqualityComparer.Instance);
    private static readonly List<string> postQueue = new();

    private static readonly Dictionary<string, int> DimCodes = new()
    {
        { "TEXTHEIGHT", 140 }, { "ARROWHEADSIZE", 41 }, { "SCALEFACTOR", 40 }, { "TEXTGAP", 147 },
        { "EXTENSIONLINEEXTEND", 44 }, { "EXTENSIONLINEOFFSET", 42 }, { "DIMENSIONLINEEXTEND", 46 },
        { "PRIMARYUNITSPRECISION", 271 }, { "LINEARSCALEFACTOR", 144 }, { "TEXTINSIDEALIGN", 73 },
        { "TEXTOUTSIDEALIGN", 74 }, { "VERTICALTEXTPOSITION", 77 }, { "HORIZONTALTEXTPOSITION", 280 },
        { "TEXTMOVEMENT", 279 }, { "TEXTSTYLE", 340 }, { "TEXTINSIDE", 174 }, { "FORCELINEINSIDE", 172 },
        { "FIT", 289 }, { "EXTLINE1SUPPRESS", 75 }, { "EXTLINE2SUPPRESS", 76 }, { "DIMLINE1SUPPRESS", 281 },
        { "DIMLINE2SUPPRESS", 282 }, { "TEXTCOLOR", 178 }, { "DIMENSIONLINECOLOR", 176 },
        { "EXTENSIONLINECOLOR", 177 }, { "DIMENSIONLINEWEIGHT", 371 }, { "EXTENSIONLINEWEIGHT", 372 },
        { "CENTERMARKSIZE", 141 }, { "ROUNDDISTANCE", 45 },
    };
    /// <summary>
    /// Codes that appear in DimCodes but in neither set, such as 340 or 178, are flagged neither
    /// boolean nor real.
    /// </summary>
    private static readonly HashSet<int> DimBool = new() { 73, 74, 174, 172, 75, 76, 281, 282 };
    private static readonly HashSet<int> DimReal = new() { 140, 41, 40, 147, 44, 42, 46, 144, 141, 45 };

    private sealed class Curve
    {
        public List<Seg>? Segs;
        public bool Closed;
        public Entity? Source;
        /// <summary>
        /// FromParam and ToParam are optional delegates that convert between a single double and an
        /// (int, double) pair.
        /// </summary>
        public Func<double, Tuple<int, double>>? FromParam;
        public Func<int, double, double>? ToParam;
        public double StartParam, EndParam, Z;
    }

    private sealed class DbxDoc
    {
        public CadDocument? Doc;
        public string? Path;
    }

    private sealed class ColorBox
    {
        public Color Color = Color.ByLayer;
    }

    private sealed class DynRef
    {
        public Insert? Ins;
        public int Id;
        public string? Name;
        public int Sub;
    }

    /// <summary>
    /// The fields ending in Before sit beside the current heights, text style and the Dirty flag.
    /// </summary>
    private sealed class LTable
    {
        public TableGen.State Before;
        public TableStyle? StyleBefore;
        public double HdBefore;
        public TextStyle? TsBefore;
        public double DimensionHeight, HatchHeight, TextHeight;
        public TextStyle? CurrentTextStyle;
        public bool Dirty;
    }
}
