using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia;

[System.AttributeUsage(System.AttributeTargets.Field)]
public sealed class MbSkipAttribute : System.Attribute
{
}

[System.AttributeUsage(System.AttributeTargets.Field)]
public sealed class MbOmitEmptyAttribute : System.Attribute
{
}

public class MbLot : MbMore, IMbOmitNull
{
    /// <summary>Độ lệch trục Bắc (mặc định 0).</summary>
    public double North;

    /// <summary>Sao chép sâu.</summary>
    public MbLot Clone()
    {
        // MemberwiseClone shares reference fields, so Poly is replaced next; More is still shared
        // with the original.
        MbLot n = (MbLot)MemberwiseClone();
        // Each vertex array is copied, so editing a point in the copy leaves the original
        // untouched; a null Poly becomes an empty list.
        n.Poly = (Poly ?? new()).Select(p => (double[])p.Clone()).ToList();
        return n;
    }

    /// <summary>Đa giác ô đất ← extra "poly" = "x,y x,y x,y …". Hỏng/thiếu hoặc ít hơn 3 đỉnh → null.</summary>
    public static List<double[]>? FromExtra(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var P = new List<double[]>();
        foreach (string tok in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] w = tok.Split(',');
            // Any token that is not exactly "x,y" discards the whole outline rather than skipping
            // one point, e.g. "0,0 10,0 10" returns null.
            if (w.Length != 2 || !double.TryParse(w[0], NumberStyles.Float, CI, out double x)
                || !double.TryParse(w[1], NumberStyles.Float, CI, out double y))
                return null;
            P.Add(new[] { x, y });
        }
        // Fewer than three points cannot enclose an area, so the outline counts as missing.
        if (P.Count < 3) return null;
        return P;
    }
    /// <summary>Ngược lại với <see cref="FromExtra"/>: "x,y x,y …" đã làm tròn; ít hơn 3 đỉnh → null.</summary>
    public static string? ToExtra(List<double[]>? poly) => poly is not { Count: >= 3 } ? null
        : string.Join(" ", poly.Select(p => Math.Round(p[0]).ToString(CI) + "," + Math.Round(p[1]).ToString(CI)).ToArray());
    /// <summary>
    /// Invariant culture keeps "." as the decimal mark and no digit grouping, so text written here
    /// parses the same on any machine.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public List<double[]> Poly = new();
}

/// <summary>
/// <b>Phong cách</b> giao diện — 5 mã chuỗi: fstyle, facade, fcolor, rail, srail.
/// </summary>
public class MbLook : MbMore, IMbOmitNull
{
    /// <summary>
    /// Order must match ExtraKeys; ToExtra pairs the two arrays by index.
    /// </summary>
    string[] Vals() => new[] { FStyle, Facade, FColor, Rail, SRail };
    /// <summary>Phong cách dùng khi vẽ: tuỳ chọn Style 1 → <c>tancodien</c>; trống hoặc <c>tancodien</c>
    /// → <c>toigian</c>; còn lại giữ nguyên.</summary>
    public static string StyleOf(MbLook? l, PgOpt? o) => o is { Style: 1 } ? "tancodien" : string.IsNullOrEmpty(l?.FStyle) || l.FStyle == "tancodien" ? "toigian" : l.FStyle!;
    /// <summary>
    /// Materials alone is enough to make the look non-empty, although ToExtra never writes it.
    /// </summary>
    public bool IsEmpty => Vals().All(string.IsNullOrEmpty) && (Materials == null || Materials.Count == 0);
    /// <summary>Sao chép, kèm bản sao của <see cref="Materials"/>.</summary>
    public MbLook Clone()
    {
        MbLook c = (MbLook)MemberwiseClone();
        // A new dictionary is built so adding or removing materials on the copy does not touch the
        // original; the string values are shared.
        if (Materials != null) c.Materials = new(Materials);
        return c;
    }

    /// <summary>5 khoá theo thứ tự của các mã phong cách.</summary>
    public static readonly string[] ExtraKeys = { "fstyle", "facade", "fcolor", "rail", "srail" };

    /// <summary>5 khoá phong cách trong <c>x</c>: không khoá nào có giá trị → null.</summary>
    public static MbLook? FromExtra(IDictionary<string, string>? x)
    {
        if (x == null) return null;
        var l = new MbLook();
        bool any = false;
        for (int i = 0; i < ExtraKeys.Length; i++)
            if (x.TryGetValue(ExtraKeys[i], out string? v) && !string.IsNullOrEmpty(v))
            {
                any = true;
                // Index order follows ExtraKeys: 0 fstyle, 1 facade, 2 fcolor, 3 rail, 4 srail.
                if (i == 0) l.FStyle = v; else if (i == 1) l.Facade = v; else if (i == 2) l.FColor = v; else if (i == 3) l.Rail = v; else l.SRail = v;
            }
        // Returning null when no key has a value lets callers tell "no style stored" apart from a
        // look whose codes are all empty.
        return any ? l : null;
    }

    /// <summary>Ghi 5 khoá vào <c>x</c>: rỗng = xoá khoá.</summary>
    public static void ToExtra(MbLook? l, IDictionary<string, string> x)
    {
        if (x == null) return;
        // A null look becomes five nulls, so every style key is removed from x.
        string[] v = l != null ? l.Vals() : new string[5];
        for (int i = 0; i < ExtraKeys.Length; i++)
            if (!string.IsNullOrEmpty(v[i])) x[ExtraKeys[i]] = v[i]; else x.Remove(ExtraKeys[i]);
    }

    public string? FStyle, Facade, FColor, Rail, SRail;
    public Dictionary<string, string>? Materials;
}
