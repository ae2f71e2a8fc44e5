using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;

namespace Dalmerix.Studio;

/// <summary>
/// Re-evaluates AutoCAD <c>ACAD_FIELD</c> text objects in memory. A top-level Field's <c>FieldCode</c> holds
/// <c>%&lt;_FldIdx N&gt;%</c> macros that refer to its child Fields, and each child owns its own <c>FieldCode</c>
/// (with <c>%&lt;_ObjIdx N&gt;%</c> object references) plus an <c>EvaluatorId</c> (AcVar, AcSm, AcObjProp).
/// Text re-evaluates those children and splices their formatted values into the top Field's code.
/// </summary>
public static class FieldEval
{
    /// <summary>The stale-detection dictionary key AutoCAD writes on the top Field of every field text object.</summary>
    public const string ChecksumKey = "ACFD_FIELDTEXT_CHECKSUM";

    /// <summary>The <c>ACAD_FIELD</c> top-level Field an object's <c>XDictionary</c> holds (<c>TEXT</c>, else any), or null.</summary>
    public static Field TopOf(CadObject? o)
    {
        if (o?.XDictionary is not { } xd) { return null; }
        if (xd.FirstOrDefault(e => e.Name == "ACAD_FIELD") is not CadDictionary fd) { return null; }
        // "TEXT" is preferred. Otherwise the first Field in the dictionary is taken.
        return fd.OfType<Field>().FirstOrDefault(f => f.Name == "TEXT") ?? fd.OfType<Field>().FirstOrDefault();
    }

    /// <summary>AutoCAD 2026's stale-field checksum: Σ (i+1)·code(s[i]) over the text's UTF-16 units (exact in double).</summary>
    public static double Checksum(string? s)
    {
        double sum = 0;
        if (s is null) { return 0; }
        // Position-weighted, so swapping two characters changes the sum. For "AB": 1·65 + 2·66 =
        // 197.
        for (int i = 0; i < s.Length; i++) { sum += (i + 1) * (double)s[i]; }
        return sum;
    }

    /// <summary>The entity's text as it is currently stored (MText <see cref="MText.Value"/> / TEXT <see cref="TextEntity.Value"/>), or null.</summary>
    public static string? RawText(CadObject o) => o switch
    {
        MText m => m.Value,
        TextEntity t => t.Value,
        _ => null,
    };

    /// <summary>True when an "ACFD_FIELDTEXT_CHECKSUM" value exists but no longer matches the entity's current text.</summary>
    public static bool Stale(CadObject src, Field? top)
    {
        if (top is not null && top.Values.TryGetValue(ChecksumKey, out var cv) && cv.Value is double want)
        {
            // The 0.5 tolerance treats only a whole-unit difference as an edit, since the checksum
            // is a sum of integers. If an entity has no readable text, it counts as stale.
            return RawText(src) is { } raw && System.Math.Abs(want - Checksum(raw)) > 0.5;
        }
        return false;
    }

    /// <summary>
    /// Re-evaluates every tokenized child Field and splices the formatted values into the FieldCode; null when there is
    /// no field code, the text is stale, or no child could be evaluated.
    /// </summary>
    public static string? Text(CadObject src, string? space)
    {
        // Only codes that contain a "%<" macro are rebuilt. Plain field codes have nothing to
        // splice.
        if (TopOf(src) is not { } top || string.IsNullOrEmpty(top.FieldCode) || top.FieldCode.IndexOf("%<", StringComparison.Ordinal) < 0)
        {
            return null;
        }
        // A stale text means the user edited it after the last calculation, so it is left alone.
        if (Stale(src, top)) { return null; }
        var kids = top.Children.ToList();
        bool any = false;
        var built = FldIdx.Replace(top.FieldCode, m =>
        {
            // Children are matched by position in Children, so an index past the end gives null
            // rather than an exception.
            int i = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            Field? k = i < kids.Count ? kids[i] : null;
            string? v = k is null ? null : Eval(k, src.Document, space);
            // A child that cannot be evaluated keeps its last cached formatted value. When there
            // is none, or the index has no child, it becomes empty text.
            if (v is null) { return k?.Value?.FormattedValue ?? ""; }
            any = true;
            // An MText Value is MTEXT source, so a literal value backslash must be doubled (its \P escapes stay); TEXT is plain.
            return src is MText ? v.Replace("\\", "\\\\") : v;
        });
        // When no child evaluates, null is returned so the stored text stays untouched instead of
        // being rebuilt from cached values.
        return any ? built : null;
    }

    /// <summary>One child Field's formatted value, or null when it can't be evaluated right now. Read-only.</summary>
    public static string? Eval(Field f, CadDocument? doc, string? space)
    {
        if (f.FieldCode is null) { return null; }
        // A sheet-set field is recognised by its evaluator id or by a leading \AcSm in the code,
        // whichever turns up.
        if (string.Equals(f.EvaluatorId, "AcSm", StringComparison.OrdinalIgnoreCase)
            || f.FieldCode.TrimStart().StartsWith(@"\AcSm", StringComparison.OrdinalIgnoreCase))
        {
            return SheetSet.Field(f.FieldCode, DalmerixCad.PathOf(doc), space);
        }
        if (string.Equals(f.EvaluatorId, "AcObjProp", StringComparison.OrdinalIgnoreCase))
        {
            return ObjProp(f, doc);                                         // the area/length/radius/diameter/circumference properties
        }
        if (!string.Equals(f.EvaluatorId, "AcVar", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var m = AcVar.Match(f.FieldCode);
        if (!m.Success)
        {
            return null;
        }
        string v = m.Groups[1].Value.ToLowerInvariant();
        string? fmt = m.Groups[2].Success ? m.Groups[2].Value : null;
        var s = doc?.SummaryInfo;
        switch (v)
        {
            case "ctab":
                // With no space given, the value falls back to "Model".
                return TextFormat(space ?? "Model", fmt);                   // no TILEMODE flip: a saved drawing is an inactive tab
            case "login":
                return TextFormat(Environment.UserName, fmt);               // the OS's signed-in user
            case "date":
                return DateFormat(DateTime.Now, fmt);
            case "savedate":
                return doc is null ? null : DateFormat(doc.Header.UpdateDateTime, fmt);
            case "createdate":
                return doc is null ? null : DateFormat(doc.Header.CreateDateTime, fmt);
            case "filename":
                string? path = DalmerixCad.PathOf(doc);
                // The path part is picked first, then casing applies to the result.
                return path is null ? null : TextFormat(FileFormat(path, fmt), fmt);
            case "author":
                return s is null ? null : TextFormat(s.Author ?? "", fmt);
            case "title":
                return s is null ? null : TextFormat(s.Title ?? "", fmt);
            case "subject":
                return s is null ? null : TextFormat(s.Subject ?? "", fmt);
            case "keywords":
                return s is null ? null : TextFormat(s.Keywords ?? "", fmt);
            case "comments":
                return s is null ? null : TextFormat(s.Comments ?? "", fmt);
            case "lastsavedby":
                return s is null ? null : TextFormat(s.LastSavedBy ?? "", fmt);
        }
        const string customDp = "customdp.";
        if (v.StartsWith(customDp, StringComparison.Ordinal) && s is not null && s.Properties is not null)
        {
            // The key is cut from the original group, not the lowercased copy, so its case
            // survives. The lookup still ignores case.
            string key = m.Groups[1].Value[customDp.Length..];
            foreach (var kv in s.Properties)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return TextFormat(kv.Value ?? "", fmt);
                }
            }
            return null;
        }
        // Variables not handled above, other than currentsheet*, are not evaluated.
        return v.StartsWith("currentsheet", StringComparison.Ordinal)
            ? SheetSet.Var(f.FieldCode, v, fmt, DalmerixCad.PathOf(doc), space)
            : null;
    }

    /// <summary>The filename/path/extension of <paramref name="path"/> per an \f directive (%fn1 path .. %fn6 ext; %fn0/%fn7 = full path).</summary>
    public static string FileFormat(string path, string? fmt)
    {
        var m = fmt is null ? Match.Empty : Regex.Match(fmt, @"%fn(\d)");
        // Only a single digit follows %fn. A missing directive means 0, which gives the full path.
        int n = m.Success ? m.Groups[1].Value[0] - '0' : 0;
        if (n == 0 || n == 7) { return path; }
        string dir = Path.GetDirectoryName(path) ?? "", name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        // %fn4 drops the dot, but %fn5 and %fn6 keep it. Digits 8 and 9 fall through to the full
        // path.
        return n switch { 1 => dir, 2 => name, 3 => Path.Combine(dir, name), 4 => ext.TrimStart('.'), 5 => dir + ext, 6 => name + ext, _ => path };
    }

    /// <summary>An AcObjProp property of a referenced entity: area, radius, diameter, circumference, length/perimeter. "####" when the object has been erased (its handle is gone).</summary>
    private static string? ObjProp(Field f, CadDocument? doc)
    {
        var m = ObjIdx.Match(f.FieldCode!);
        if (!m.Success)
        {
            return null;
        }
        int i = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // The object index points into this child's own CadObjects. A non-entity, or an index out
        // of range, is handled as erased.
        var obj = i < f.CadObjects.Count ? f.CadObjects[i] as Entity : null;
        string fmt = m.Groups[3].Success ? m.Groups[3].Value : "";
        if (obj is null || obj.Document is null)
        {
            return "####";                                              // the object was erased, so its handle no longer resolves
        }
        // A property that does not apply to this entity type gives null, not "####".
        return PropValue(obj, m.Groups[2].Value) is double v ? NumberFormat(v, fmt, doc) : null;
    }

    /// <summary>The numeric property of an entity, or null when (prop, entity) has no such property (radius: any circle or arc; diameter/circumference: a full circle only).</summary>
    public static double? PropValue(Entity e, string prop) => (prop ?? "").ToLowerInvariant() switch
    {
        "area" => ScriptCmds.AreaOf(e, out _, out _) is var a && !double.IsNaN(a) ? a : null,
        "radius" => e is Circle { Radius: var r } ? r : null,
        "diameter" => e is Circle c and not Arc ? 2 * c.Radius : null,
        "circumference" => e is Circle c2 and not Arc ? 2 * System.Math.PI * c2.Radius : null,
        "length" or "perimeter" => e is Circle c3 and not Arc ? 2 * System.Math.PI * c3.Radius : PathLength(e),
        _ => null,
    };

    /// <summary>The summed length of an entity's segments, or null when it has none.</summary>
    private static double? PathLength(Entity e)
    {
        var segs = Curves.Of(e, out _);
        if (segs is null)
        {
            return null;
        }
        double sum = 0;
        foreach (var seg in segs)
        {
            sum += seg.Length;
        }
        return sum;
    }

    /// <summary>A measurement formatted per an AcObjProp/AcVar \f directive's precision (%pr/%lu), factor (%ct8), separator (%th/%ds), zero-suppression (%zs) and prefix/suffix (%ps).</summary>
    public static string NumberFormat(double v, string? fmt, CadDocument? doc)
    {
        fmt = fmt ?? "";
        // With no %pr or %lu, six decimal places are used.
        int decimals = 6;
        if (Regex.Match(fmt, @"%pr(\d+)") is { Success: true } pr)
        {
            decimals = int.Parse(pr.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        else if (fmt.Contains("%lu"))
        {
            // %lu takes the drawing's linear precision, clamped to 0..8. With no document it falls
            // back to 4 places.
            decimals = doc is null ? 4 : System.Math.Max(0, System.Math.Min(8, (int)doc.Header.LinearUnitPrecision));
        }

        if (Regex.Match(fmt, @"%ct8\[([^\]]*)\]") is { Success: true } ct && double.TryParse(ct.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var factor))
        {
            // When the factor does not parse as an invariant float, it is ignored and the value
            // stays as it is.
            v *= factor;                                            // a unit-conversion factor on the value before formatting
        }
        // Rounds first with MidpointRounding.AwayFromZero, because "F" formatting alone would not
        // promise away-from-zero at the midpoint. With decimals 2, 2.345 becomes 2.35, and -2.345
        // becomes -2.35.
        var num = System.Math.Round(v, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.InvariantCulture);

        int mode = Regex.Match(fmt, @"%zs(\d+)") is { Success: true } zs ? int.Parse(zs.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        if ((mode & 8) != 0 && num.Contains('.'))
        {
            // Trimming runs only when there is a '.', so integer zeros such as "100" are kept.
            // "2.000" trims to "2" because the dot goes as well.
            num = num.TrimEnd('0').TrimEnd('.');                    // trailing suppression: 1.5 not 1.500
        }
        if ((mode & 4) != 0 && (num.StartsWith("0.") || num.StartsWith("-0.")))
        {
            // Replace touches every "0.", but after a leading "0." the rest holds only digits, so
            // only the leading one matches. "-0.5" becomes "-.5".
            num = num.Replace("0.", ".");                           // leading suppression: .5 not 0.5
        }

        // The split comes after zero suppression, so a value like ".5" gives an empty intPart, and
        // grouping then adds nothing.
        string intPart = num, fracPart = "";
        int dot = num.IndexOf('.');
        if (dot >= 0)
        {
            intPart = num[..dot]; fracPart = num[(dot + 1)..];
        }
        if (Regex.Match(fmt, @"%th(\d+)") is { Success: true } th)
        {
            char sep = (char)int.Parse(th.Groups[1].Value, CultureInfo.InvariantCulture);
            bool neg = intPart.StartsWith("-");
            string digits = neg ? intPart[1..] : intPart;
            var outp = new StringBuilder();
            for (int i = 0; i < digits.Length; i++)
            {
                // Places a separator before each group of three digits counted from the right.
                // With sep ',' the digits "1234567" become "1,234,567". The sign is taken off
                // first so it is never grouped.
                if (i > 0 && (digits.Length - i) % 3 == 0) { outp.Append(sep); }
                outp.Append(digits[i]);
            }
            intPart = (neg ? "-" : "") + outp;
        }
        // %ds gives the decimal separator as a character code, in the same way as %th. The '.'
        // produced by invariant formatting is swapped out here.
        string dec = Regex.Match(fmt, @"%ds(\d+)") is { Success: true } ds ? ((char)int.Parse(ds.Groups[1].Value, CultureInfo.InvariantCulture)).ToString() : ".";
        // With no fraction (decimals 0, or everything trimmed away), no decimal separator is
        // written.
        num = dot >= 0 ? intPart + dec + fracPart : intPart;

        if (Regex.Match(fmt, @"%ps\[([^,\]]*),([^\]]*)\]") is { Success: true } ps)
        {
            num = ps.Groups[1].Value + num + ps.Groups[2].Value;       // prefix/suffix
        }
        return num;
    }

    /// <summary>A text string cased per an \f %tc directive (%tc1 upper / %tc2 lower / %tc3 first letter upper / %tc4 title case).</summary>
    public static string TextFormat(string s, string? fmt)
    {
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(fmt))
        {
            return s ?? "";
        }
        if (fmt.Contains("%tc1"))
        {
            return s.ToUpper(CultureInfo.CurrentCulture);
        }
        if (fmt.Contains("%tc2"))
        {
            return s.ToLower(CultureInfo.CurrentCulture);
        }
        if (fmt.Contains("%tc3"))
        {
            // s is non-empty here, so s[0] exists. Only the first character changes and the rest
            // keeps its case.
            return char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..];
        }
        if (fmt.Contains("%tc4"))
        {
            var sb = new StringBuilder(s);
            bool cap = true;
            for (int i = 0; i < sb.Length; i++)
            {
                if (cap && char.IsLetter(sb[i]))
                {
                    sb[i] = char.ToUpper(sb[i], CultureInfo.CurrentCulture);
                }
                // Capitalisation is re-armed only after a space. With %tc4, "ab-cd ef" becomes
                // "Ab-cd Ef".
                cap = sb[i] == ' ';
            }
            return sb.ToString();
        }
        return s;
    }

    /// <summary>A date for the \AcVar Date/SaveDate/CreateDate variables (null when the date or format is unusable).</summary>
    public static string? DateFormat(DateTime t, string? fmt)
    {
        // MinValue stands for a header date that was never set, so nothing is shown.
        if (t == DateTime.MinValue)
        {
            return null;
        }
        try
        {
            // A custom format uses invariant names. With no format, the current culture's short
            // date is used.
            return string.IsNullOrEmpty(fmt) ? t.ToString("d", CultureInfo.CurrentCulture) : t.ToString(fmt, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return null;                                                // a format .NET can't apply
        }
    }

    private static readonly Regex FldIdx = new(@"%<\\_FldIdx (\d+)>%", RegexOptions.Compiled);
    private static readonly Regex AcVar = new(@"^\s*\\AcVar\s+(\S+)(?:\s+\\f\s+""([^""]*)"")?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ObjIdx = new(@"^\s*\\AcObjProp(?:\.\d+)?\s+Object\(%<\\_ObjIdx\s+(\d+)>%\)\.(\w+)(?:\s+\\f\s+""([^""]*)"")?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
