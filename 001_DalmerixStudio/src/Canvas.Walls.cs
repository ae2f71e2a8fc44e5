using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// One wall assembly of a WallComp type — a horizontal band of the drawn wall:
/// a material + thickness, optionally the load-bearing core. Finish layers are
/// drawn here; the core band stays as the element-hatch fill the canvas draws
/// between the two faces.
/// </summary>
public sealed class WallType
{
    public string Name = "";
    public readonly List<WallLayer> Layers = new();

    /// <summary>Index of the load-bearing core layer (first one wins), else -1.</summary>
    public int CoreIndex => Layers.FindIndex(l => l.Core);
    public WallLayer? Core
    {
        get
        {
            int i = CoreIndex;
            return i < 0 ? null : Layers[i];
        }
    }
    public double CoreT => Core?.T ?? 0;
    public double Total => Layers.Sum(l => l.T);
    /// <summary>Element-hatch fill key for the wall body: hatchGypsum /
    /// hatchBlock / hatchConcrete / hatchDefault (by the core material family).</summary>
    public int Hatch => Core is { } c ? KtWallTypes.HatchOf(c.Mat) : 1;

    /// <summary>Compact spec: "MAT:thickness|MAT:thickness*|...", * = core (khử
    /// CR/T/V). The WallComp round-trip & project JSON form.</summary>
    public string Spec => string.Join("|", Layers.Select(l => l.Mat + ":" + KtWallTypes.Fm(l.T) + (l.Core ? "*" : "")
        + (string.IsNullOrEmpty(l.Material) ? "" : "@" + l.Material)));

    public bool HasFinish => Layers.Any(l => !l.Core);

    public string Describe() => string.Join(" + ", Layers.Select(l =>
        KtWallTypes.MatName(l.Mat) + " " + KtWallTypes.Fm(l.T)
        + (string.IsNullOrEmpty(l.Material) ? "" : " [" + l.Material + "]"))) + " = " + KtWallTypes.Fm(Total);

    /// <summary>
    /// Layers are cloned one by one so edits to the copy do not reach this type's layers.
    /// </summary>
    public WallType Clone(string? name = null)
    {
        var t = new WallType { Name = name ?? Name };
        foreach (var l in Layers) t.Layers.Add(l.Clone());
        return t;
    }

    /// <summary>Parse a spec string; err set (null result) when malformed or
    /// when there isn't exactly one sane core layer.</summary>
    public static WallType? Parse(string name, string spec, out string? err)
    {
        err = null;
        var t = new WallType { Name = name ?? "" };
        if (string.IsNullOrWhiteSpace(spec)) { err = "Chuỗi lớp trống"; return null; }
        foreach (var part in spec.Split('|'))
        {
            var s = part.Trim();
            // Empty segments, as from "A:10||B:20*" or a trailing '|', are skipped rather than
            // rejected.
            if (s.Length == 0) continue;
            // @material ns (property table) tách ra trước — không nằm trong số đo
            string matNs = "";
            int at = s.IndexOf('@');
            // The @ suffix is split off before the * and colon checks, so a material name may hold
            // ':' or '*' without breaking the thickness.
            if (at >= 0) { matNs = s[(at + 1)..].Trim(); s = s[..at].Trim(); }
            bool core = s.EndsWith("*");
            if (core) s = s[..^1].Trim();
            int colon = s.IndexOf(':');
            if (colon <= 0) { err = $"Lớp \"{part}\": cần dạng VẬTLIỆU:dày"; return null; }
            string mat = s[..colon].Trim().ToUpperInvariant();
            // Comma becomes a dot so "12,5" parses as 12.5 under the invariant culture.
            if (!double.TryParse(s[(colon + 1)..].Trim().Replace(',', '.'),
                                 System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double T)
                || !(T > 0) || T > 3000) { err = $"Lớp \"{part}\": bề dày phải là số > 0"; return null; }
            if (core && !KtWallTypes.IsCoreMat(mat)) { err = "Lõi phải là vật liệu kết cấu (" + string.Join(", ", KtWallTypes.CoreCodes) + ")"; return null; }
            if (!core && !KtWallTypes.IsFinMat(mat)) { err = $"Lớp \"{part}\": vật liệu hoàn thiện phải là một trong " + string.Join(", ", KtWallTypes.FinCodes) + " (lõi đánh dấu *)"; return null; }
            t.Layers.Add(new WallLayer { Mat = mat, T = T, Core = core, Material = matNs });
        }
        // Exactly one core is required; CoreIndex alone would accept several and take the first.
        if (t.Layers.Count(l => l.Core) != 1)
        { err = "Kiểu tường cần đúng một lớp lõi (đánh dấu *)"; return null; }
        // Example: "VT:15|GACH:5*" fails here though each layer is valid, because the core is
        // under 10 mm.
        if (t.CoreT < 10) { err = "Lõi tường phải dày ít nhất 10 mm"; return null; }
        if (t.Total > 3000) { err = "Tổng bề dày quá 3000 mm"; return null; }
        return t;
    }
}

public sealed class WallComp
{
    public string Type = "";
    /// <summary>WallType spec stamped at draw time — authoritative; Type is a
    /// display name that draw-time-but-unnamed specs leave empty.</summary>
    public string Spec = "";
    public int Just; // 0 tim, 1 mép trong, 2 mép ngoài — theo đỉnh đầu
    public bool Closed;
    public List<XY> Pts = new();

    /// <summary>The wall's layer stack, re-parsed when Spec changes (live: the
    /// wall panel edits Spec while this instance stays referenced by the
    /// selection).</summary>
    private WallType? lt;
    private string? ltSpec;
    public WallType Layers
    {
        get
        {
            if (lt == null || ltSpec != Spec)
            {
                // Falls back to a one-layer core stack when Spec fails to parse, so the getter
                // never returns null; the parse error is discarded.
                lt = WallType.Parse(Type, Spec, out _)
                     ?? WallType.Parse(Type, "GACH:200*", out _)!;
                // Caches against the Spec string itself, so any edit to Spec forces a re-parse on
                // the next read; Type changes alone do not.
                ltSpec = Spec;
            }
            return lt;
        }
    }

    /// <summary>
    /// Points are copied into a new list; the cached layer stack is not carried over and is
    /// re-parsed on first use.
    /// </summary>
    public WallComp Clone() => new()
    {
        Type = Type, Spec = Spec, Just = Just, Closed = Closed,
        Pts = new List<XY>(Pts)
    };
}
