using System.Globalization;
using ACadSharp;
using ACadSharp.Objects;
using ACadSharp.Entities;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Wall-type catalogue of the architecture module: the layer material codes (core and
/// finish), the offsets of a wall's layers from its axis, and the axes a wall keeps in
/// KT_WALLAX (world points, so they follow the wall when it is moved or stretched).</summary>
public static partial class KtWallTypes
{
    /// <summary>Core (structural) codes; Hatch order of WallOpts.Material is KHONG, GACH, BT, BTCT, DA, CHUNG, DAC.</summary>
    public static readonly string[] CoreCodes = { "GACH", "BT", "BTCT", "DA", "CHUNG", "DAC", "KHONG" };
    public static readonly string[] CoreNames = { "Gạch", "Bê tông", "BTCT", "Đá", "Chung", "Tô đặc", "Không" };
    public static readonly string[] FinCodes = { "VUA", "OPGACH", "OPDA", "THACHCAO", "CACHNHIET", "SON" };
    public static readonly string[] FinNames = { "Vữa trát", "Gạch ốp", "Đá ốp", "Thạch cao", "Cách nhiệt", "Sơn" };
    static readonly string[] HatchCodes = { "KHONG", "GACH", "BT", "BTCT", "DA", "CHUNG", "DAC" };
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Name of the wall type the next wall is drawn with; "" = free options.</summary>
    public static string Current = "";
    /// <summary>Auto-join of a new wall with the walls it touches, kept in the setting wall_autojoin (on unless "0").</summary>
    public static bool AutoJoinOn
    {
        get => TorvoLia.UiMem.Get("wall_autojoin") != "0";
        set => TorvoLia.UiMem.Set("wall_autojoin", value ? "1" : "0");
    }
    /// <summary>The entity and point of the last wall click (priority hint for the click read).</summary>
    public static Entity? PickEnt;
    public static double PickX, PickY;

    public static string Fm(double v) => v.ToString("0.##", CI);
    public static bool IsCoreMat(string mat) => Array.IndexOf(CoreCodes, mat) >= 0;
    public static bool IsFinMat(string mat) => Array.IndexOf(FinCodes, mat) >= 0;
    public static string MatName(string mat)
    {
        int i = Array.IndexOf(CoreCodes, mat);
        if (i >= 0) return CoreNames[i];
        i = Array.IndexOf(FinCodes, mat);
        return i >= 0 ? FinNames[i] : mat;
    }
    /// <summary>Hatch key (WallOpts.Material) of a core code; an unknown code hatches as brick.</summary>
    public static int HatchOf(string mat) { int i = Array.IndexOf(HatchCodes, mat); return i < 0 ? 1 : i; }
    public static string CoreOfHatch(int hatch) => hatch >= 0 && hatch < HatchCodes.Length ? HatchCodes[hatch] : "GACH";

    // ------------------------------------------------ catalogue: XRecords (name, spec) in the drawing
    public const string Dict = "KT_WALLTYPES";
    static CadDictionary? Root(CadDocument doc, bool make)
    {
        if (doc.RootDictionary.TryGetEntry(Dict, out CadDictionary d)) return d;
        if (!make) return null;
        d = new CadDictionary(Dict);
        doc.RootDictionary.Add(d);
        return d;
    }
    static string KeyOf(string name) => "T_" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name.ToUpperInvariant())).Replace('/', '_').Replace('+', '-').TrimEnd('=');
    /// <summary>Writes (spec) or deletes (null) the record of one type.</summary>
    static void WriteRec(CadDocument doc, string name, string? spec)
    {
        var d = Root(doc, true)!;
        var k = KeyOf(name);
        if (d.TryGetEntry(k, out XRecord _)) d.Remove(k);
        if (spec == null) return;
        var x = new XRecord(k);
        x.CreateEntry(300, name);
        x.CreateEntry(300, spec);
        d.Add(x);
    }

    /// <summary>The drawing's wall types, in stored order; a record whose spec no longer parses is left out.</summary>
    public static List<WallType> All(CadDocument doc)
    {
        var r = new List<WallType>();
        var root = doc == null ? null : Root(doc, false);
        if (root == null) return r;
        foreach (var it in root)
            if (it is XRecord xr)
            {
                var f = xr.Entries.Where(e => e.Code == 300).Select(e => Convert.ToString(e.Value, CI) ?? "").ToList();
                if (f.Count >= 2 && WallType.Parse(f[0], f[1], out _) is { } t) r.Add(t);
            }
        return r;
    }
    public static WallType? Get(CadDocument doc, string? name)
        => string.IsNullOrWhiteSpace(name) ? null : All(doc).FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>By name, else by its number (1-based) in the list.</summary>
    public static WallType? Find(CadDocument doc, string text)
    {
        var t = Get(doc, text);
        if (t != null || !int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CI, out int i)) return t;
        var all = All(doc);
        return i >= 1 && i <= all.Count ? all[i - 1] : null;
    }
    /// <summary>How many walls keep an axis of the named type.</summary>
    public static int CountUsing(CadDocument doc, string name)
        => doc.Entities.Count(e => ReadAxes(e).Any(c => string.Equals(c.Type, name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>One finish band: lateral offsets A &lt; B, Cum = its outer edge's distance from the core face.</summary>
    public sealed class Fin
    {
        public double A, B, Cum;
        public string Mat = "", Material = "";
    }
    public sealed class Offs
    {
        public double Lo, Hi, TotLo, TotHi;
        public readonly List<Fin> Fins = new();
    }

    /// <summary>Lateral offsets (+ = left of the drawing direction) of the core and of each finish
    /// layer; layers run left → right, the whole assembly placed by Just (0 centred, 1 left, 2 right).</summary>
    public static Offs Off(WallComp c)
    {
        var t = c.Layers;
        double top = c.Just == 1 ? t.Total : c.Just == 2 ? 0 : t.Total / 2;
        var r = new Offs { TotHi = top, TotLo = top - t.Total };
        double y = top;
        foreach (var l in t.Layers) { if (l.Core) { r.Hi = y; r.Lo = y - l.T; } y -= l.T; }
        y = top;
        foreach (var l in t.Layers)
        {
            if (!l.Core)
                r.Fins.Add(new Fin { A = y - l.T, B = y, Cum = y > r.Hi ? y - r.Hi : r.Lo - (y - l.T), Mat = l.Mat, Material = l.Material });
            y -= l.T;
        }
        return r;
    }

    /// <summary>Stores the axes in KT_WALLAX: per axis type name, spec, Just, Closed, point count, then the points.</summary>
    public static void WriteAxes(Entity e, IEnumerable<WallComp> axes)
    {
        var recs = new List<ExtendedDataRecord>();
        foreach (var c in axes)
        {
            recs.Add(new ExtendedDataString(c.Type)); recs.Add(new ExtendedDataString(c.Spec));
            recs.Add(new ExtendedDataInteger16((short)c.Just)); recs.Add(new ExtendedDataInteger16((short)(c.Closed ? 1 : 0)));
            recs.Add(new ExtendedDataInteger16((short)c.Pts.Count));
            foreach (var p in c.Pts) recs.Add(new ExtendedDataWorldCoordinate(new XYZ(p.X, p.Y, 0)));
        }
        var ex = Kx.Get(e, "KT_WALLAX");
        if (ex != null) { ex.Records.Clear(); ex.Records.AddRange(recs); }
        else e.ExtendedData.Add("KT_WALLAX", new ExtendedData(recs));
    }

    public static List<WallComp> ReadAxes(Entity e)
    {
        var v = Kx.Values(e, "KT_WALLAX");
        var r = new List<WallComp>();
        for (int i = 0; i + 5 <= v.Count;)
        {
            var c = new WallComp { Type = (string)v[i], Spec = (string)v[i + 1], Just = Convert.ToInt32(v[i + 2], CI), Closed = Convert.ToInt32(v[i + 3], CI) != 0 };
            int n = Convert.ToInt32(v[i + 4], CI); i += 5;
            for (int k = 0; k < n && i < v.Count; k++, i++) { var p = (XYZ)v[i]; c.Pts.Add(new XY(p.X, p.Y)); }
            r.Add(c);
        }
        return r;
    }

    /// <summary>The axis nearest (x, y), or null when none lies within tol.</summary>
    public static WallComp? CompAt(List<WallComp> comps, double x, double y, double tol = double.MaxValue)
    {
        WallComp? best = null; double bd = tol;
        foreach (var c in comps)
        {
            int n = c.Pts.Count, segs = c.Closed ? n : n - 1;
            for (int k = 0; k < segs; k++)
            {
                XY a = c.Pts[k], b = c.Pts[(k + 1) % n];
                double vx = b.X - a.X, vy = b.Y - a.Y, L2 = vx * vx + vy * vy;
                double t = L2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * vx + (y - a.Y) * vy) / L2));
                double d = Math.Sqrt(Math.Pow(a.X + vx * t - x, 2) + Math.Pow(a.Y + vy * t - y, 2));
                if (d <= bd) { bd = d; best = c; }
            }
        }
        return best;
    }
}
