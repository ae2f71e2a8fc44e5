/*
 * Implements the interpreter's built-in function library. Register binds each name to a lambda on
 * the given LispVm through Def, and every lambda receives the VM and the argument list and returns
 * the Lisp result. The static helpers above Register do the shared work: they coerce and check
 * argument types, build cons lists, and compare values by identity or by structure. They also
 * format and parse numbers, angles, wildcard patterns and file names. Lists are Cons chains ending
 * in null, which also stands for nil and false, while true is the VM's T symbol. State is shared
 * process-wide through UnitVar, SearchDirs, Env and the wildcard regex cache, so values placed
 * there affect file lookup and default number formatting for every VM.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace Dalmerix.Studio.Lisp;

/// <summary>Built-in AutoLISP functions — the bulk of the standard library. Function names are
/// stored upper-cased (the reader upper-cases symbols). Point lists are flat: x or x y or x y z.</summary>
public static class LispLib
{
    /// <summary>
    /// Invariant culture makes every number formatted or parsed here use '.' as the decimal
    /// separator whatever the machine locale, so RTOS output and ATOF input don't vary between
    /// systems.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>
    /// Supplies defaults for RTOS, ANGTOS and ANGTOF when their mode or precision argument is
    /// omitted or nil. It is a public mutable delegate, so other code can replace it; as written it
    /// gives 2 for LUNITS (the decimal mode of Rtos), 4 for LUPREC, and 0 for every other name.
    /// </summary>
    public static Func<string, int> UnitVar = n => n == "LUNITS" ? 2 : n == "LUPREC" ? 4 : n == "AUNITS" ? 0 : n == "AUPREC" ? 0 : 0;
    /// <summary>
    /// Ordered list of directories that FindFile searches before the current directory; OPEN also
    /// places relative write or append paths under the first entry. Shared by every VM in the
    /// process.
    /// </summary>
    public static readonly System.Collections.Generic.List<string> SearchDirs = new();
    /// <summary>
    /// Values stored by SETENV, looked up by GETENV before the process environment; keys compare
    /// case-insensitively, so "Path" and "PATH" are one entry.
    /// </summary>
    public static readonly Dictionary<string, string> Env = new(StringComparer.OrdinalIgnoreCase);

    #region helpers

    /// <summary>
    /// Arity check used by nearly every builtin: throws a LispError when the argument count falls
    /// outside [min, max], with max unbounded by default.
    /// </summary>
    public static void Need(List<object?> a, int min, int max = int.MaxValue)
    {
        if (a.Count < min) throw new LispError("too few arguments");
        if (a.Count > max) throw new LispError("too many arguments");
    }
    /// <summary>
    /// Printable form of a value for error messages, using the same readable representation that
    /// PRIN1 writes.
    /// </summary>
    public static string P(object? o) => LispFmt.Str(o, true);

    public static bool IsNum(object? o) => o is int || o is double;
    /// <summary>
    /// Coerces any number to double, so integer arguments are accepted wherever a real is expected;
    /// anything else raises the numberp error.
    /// </summary>
    public static double D(object? o) => o switch { int i => i, double d => d, _ => throw new LispError("bad argument type: numberp: " + P(o)) };
    /// <summary>
    /// Accepts only int: a real such as 2.0 is rejected rather than truncated, which is why ITOA,
    /// CHR and LOGAND fail on reals.
    /// </summary>
    public static int I(object? o) => o is int i ? i : throw new LispError("bad argument type: fixnump: " + P(o));
    public static string S(object? o) => o is string s ? s : throw new LispError("bad argument type: stringp " + P(o));
    public static Sym Y(object? o) => o is Sym s ? s : throw new LispError("bad argument type: symbolp " + P(o));

    /// <summary>
    /// Lazily walks a proper or dotted list, yielding each car. Null is the empty list and yields
    /// nothing; a non-list atom throws before anything is yielded. A dotted tail is dropped: (1 2 .
    /// 3) yields 1 and 2 only.
    /// </summary>
    public static IEnumerable<object?> Iter(object? l)
    {
        if (l is not null and not Cons) throw new LispError("bad argument type: listp " + P(l));
        object? cur = l;
        while (cur is Cons c) { yield return c.Car; cur = c.Cdr; }
    }

    public static List<object?> ToList(object? l) => Iter(l).ToList();
    /// <summary>
    /// Builds a proper list by consing from the last element backwards, so no reversal is needed;
    /// an empty sequence gives null, i.e. nil. A sequence that is already an IList is indexed
    /// directly instead of being copied first.
    /// </summary>
    public static object? List(IEnumerable<object?> items)
    {
        var arr = items as IList<object?> ?? items.ToList();
        object? r = null;
        for (int i = arr.Count - 1; i >= 0; i--) r = new Cons(arr[i], r);
        return r;
    }
    /// <summary>
    /// The params overload lets callers write List(x, y, z) for points; the cast routes to the
    /// sequence overload instead of recursing into itself.
    /// </summary>
    public static object? List(params object?[] items) => List((IEnumerable<object?>)items);

    /// <summary>
    /// Maps a C# bool to the Lisp convention: the VM's T symbol for true, null (nil) for false.
    /// </summary>
    public static object? Bool(LispVm vm, bool b) => b ? vm.T : null;

    /// <summary>Reads a 2-element point (x y); z defaults to 0 when only x y is given.</summary>
    public static bool Pt(object? o, out double x, out double y, out double z)
    {
        // Outputs are zeroed first, so a false return leaves them at 0. Two leading numbers are
        // required; a third number sets z and anything beyond is ignored, so (1 2 "a") reads as
        // x=1, y=2, z=0.
        x = y = z = 0;
        if (o is not Cons c || !IsNum(c.Car)) return false;
        if (c.Cdr is not Cons c2 || !IsNum(c2.Car)) return false;
        x = D(c.Car); y = D(c2.Car);
        if (c2.Cdr is Cons c3 && IsNum(c3.Car)) z = D(c3.Car);
        return true;
    }
    /// <summary>
    /// Throwing variant for builtins whose argument must be a point; z is discarded.
    /// </summary>
    public static void Pt(object? o, out double x, out double y)
    { if (!Pt(o, out x, out y, out _)) throw new LispError("bad argument type: 2D/3D point: " + P(o)); }

    /// <summary>
    /// Checks only the list shape, at least three cells, not that the third is numeric; POLAR,
    /// DISTANCE and INTERS use it to decide whether to keep a z coordinate.
    /// </summary>
    static bool Is3(object? o) => o is Cons c && c.Cdr is Cons c2 && c2.Cdr is Cons;

    public static object? Point(double x, double y, double z) => List(x, y, z);

    /// <summary>
    /// Returns the double as is when any input was real; otherwise casts back to int, which
    /// truncates, though MIN and MAX only take this path when every value came from an int.
    /// </summary>
    static object? NumResult(double v, bool real) => real ? v : (object?)(int)v;

    /// <summary>
    /// Identity test for EQ: same reference, then equal numeric value, so (eq 1 1.0) is true
    /// because both become 1.0 through D. Entity names compare by their underlying Obj and VLA
    /// objects by Equals; strings and lists are equal only as the same reference.
    /// </summary>
    public static bool Eq(object? a, object? b)
    {
        if (a == b) return true;
        // Two ints are compared directly rather than through the double conversion on the next
        // line.
        if (a is int x && b is int y) return x == y;
        if (IsNum(a) && IsNum(b)) return D(a) == D(b);
        if (a is Ename ea && b is Ename eb) return ea.Obj == eb.Obj;
        if (a is VlaObject va && b is VlaObject vb) return va.Equals(vb);
        return false;
    }
    /// <summary>
    /// Structural comparison for EQUAL, MEMBER, ASSOC and the like. Numbers match when their
    /// difference is within fuzz, inclusive, e.g. 1.0 and 1.05 with fuzz 0.1. Strings compare by
    /// ordinal content, and lists element by element with the same fuzz applied recursively.
    /// </summary>
    public static bool Equal(object? a, object? b, double fuzz = 0)
    {
        if (IsNum(a) && IsNum(b)) return Math.Abs(D(a) - D(b)) <= fuzz;
        if (a is string s1 && b is string s2) return s1 == s2;
        if (a is Cons ca && b is Cons cb)
        {
            object? x = ca, y = cb;
            // Walks both lists in step; when either runs out, both tails must be non-cons and
            // equal, so lists of different length fail and dotted tails are compared as well.
            while (x is Cons xa && y is Cons yb) { if (!Equal(xa.Car, yb.Car, fuzz)) return false; x = xa.Cdr; y = yb.Cdr; }
            return x is not Cons && y is not Cons && Equal(x, y, fuzz);
        }
        return Eq(a, b);
    }

    /// <summary>
    /// Value equality for = and /=: numbers of either type by value, strings by content, anything
    /// else by identity via Eq.
    /// </summary>
    static bool Same(object? a, object? b) => (IsNum(a) && IsNum(b)) ? D(a) == D(b) : (a is string s1 && b is string s2) ? s1 == s2 : Eq(a, b);
    /// <summary>
    /// Ordering for the &lt;, &gt;, &lt;= and &gt;= chains: numbers numerically across int and
    /// real, strings by ordinal code, so "B" sorts before "a".
    /// </summary>
    static int Cmp(object? a, object? b)
    {
        if (IsNum(a) && IsNum(b)) return D(a).CompareTo(D(b));
        if (a is string s1 && b is string s2) return string.CompareOrdinal(s1, s2);
        // Mixed or unsupported operands throw and name the offending one: if a is a number or
        // string, b is reported, otherwise a.
        throw new LispError("bad argument type: numberp: " + P(IsNum(a) || a is string ? b : a));
    }

    #endregion

    #region format helpers

    /// <summary>
    /// Number-to-string for RTOS with precision clamped to 0..15. Mode 1 gives scientific notation,
    /// modes 3 and 4 feet and inches, 5 a bare fraction, and any other mode fixed decimals.
    /// </summary>
    public static string Rtos(double v, int mode, int prec)    // 1 sci, 2 decimal, 3 engineering, 4 architectural, 5 fractional
    {
        if (prec < 0) prec = 0; if (prec > 15) prec = 15;
        switch (mode)
        {
            case 1:
                {
                    // The exponent is always signed and at least two digits; with precision 0 any
                    // decimal point is removed from the mantissa.
                    var s = v.ToString("0." + new string('0', prec) + "E+00", CI);
                    return prec == 0 ? s.Replace(".", "") : s;
                }
            case 3: case 4:     // architectural feet' inches"
                {
                    // Splits the absolute value, taken as inches, into whole feet and leftover
                    // inches, and puts the sign back once in front. Example mode 4, 30.5 at
                    // precision 4: 2 feet and 6.5 inches, Frac gives 6 1/2, result 2'-6 1/2".
                    double ftN = Math.Floor(Math.Abs(v) / 12);
                    double inN = Math.Abs(v) - ftN * 12;
                    string neg = v < 0 ? "-" : "";
                    // Mode 3 prints decimal inches, mode 4 fractional inches through Frac.
                    string inS = mode == 3
                        ? inN.ToString("0." + new string('0', Math.Max(prec, 0)), CI)
                        : Frac(inN, prec);
                    // At precision 0, mode 3 rounds the inches to a whole number and formats it
                    // without a decimal point.
                    if (mode == 3 && prec == 0) { double r = Math.Round(inN); inS = r.ToString(CI); }
                    return neg + ftN.ToString(CI) + "'-" + inS + "\"";
                }
            // Mode 5 formats the whole value as a fraction, with no split into feet.
            case 5: return Frac(v, prec);
            // Fixed-point with prec decimals. A negative value that rounds to zero would print as
            // "-0.00"; comparing against the formatted negative zero strips the sign, so -0.001 at
            // precision 2 gives "0.00".
            default: { var s = v.ToString("F" + prec.ToString(), CI); if (s == "-" + 0d.ToString("F" + prec.ToString(), CI)) s = s[1..]; return s; }
        }
    }
    /// <summary>
    /// Formats as a whole number plus a binary fraction: the denominator is 2 to the power prec,
    /// with prec clamped to 0..8, so the finest step is 1/256.
    /// </summary>
    static string Frac(double v, int prec)
    {
        int denom = 1 << Math.Max(0, Math.Min(prec, 8));
        double a = Math.Abs(v);
        long whole = (long)Math.Floor(a);
        // Rounds the remainder to the nearest step. Rounding can reach a full unit, which the next
        // line carries into the whole part: 2.999 at precision 2 gives num 4 of 4, so the result
        // is "3".
        long num = (long)Math.Round((a - whole) * denom);
        if (num == denom) { whole++; num = 0; }
        // Reduces the fraction by halving while the numerator is even: 8/16 becomes 1/2.
        while (num > 0 && num % 2 == 0 && denom > 1) { num /= 2; denom /= 2; }
        string neg = v < 0 ? "-" : "";
        if (num == 0) return neg + whole.ToString(CI);
        // The whole part is omitted when it is zero, so 0.75 at precision 2 prints "3/4"; a
        // negative sign precedes either form.
        return neg + (whole > 0 ? whole.ToString(CI) + " " : "") + num.ToString(CI) + "/" + denom.ToString(CI);
    }
    /// <summary>Angle to string: mode 0 degrees, 1 deg-min-sec, 2 gradians, 3 radians.</summary>
    public static string Angtos(double rad, int mode, int prec)
    {
        // Converts to degrees and wraps into [0, 360), so -90 degrees given in radians prints as
        // 270. Modes 2 and 3 wrap the radian input again on their own scale.
        double d = rad * 180.0 / Math.PI;
        d %= 360; if (d < 0) d += 360;
        switch (mode)
        {
            case 1:
                {
                    // Splits degrees into whole degrees, minutes and seconds. Precision 0 rounds
                    // to whole degrees, 1 or 2 gives degrees and rounded minutes, and 3 or more
                    // adds seconds with prec-4 decimals, never fewer than none. Example 45.5125
                    // degrees at precision 4: 45d30'45".
                    double dd = Math.Floor(d); double m = (d - dd) * 60; double mm = Math.Floor(m); double s = (m - mm) * 60;
                    if (prec <= 0) return Math.Round(d).ToString(CI) + "d";
                    if (prec <= 2) return dd.ToString(CI) + "d" + Math.Round(m).ToString(CI) + "'";
                    return dd.ToString(CI) + "d" + mm.ToString(CI) + "'" + s.ToString("F" + Math.Max(0, prec - 4), CI) + "\"";
                }
            // Gradians: 400 per turn, wrapped into [0, 400) and suffixed with g.
            case 2: { double g = rad * 200.0 / Math.PI; g %= 400; if (g < 0) g += 400; return g.ToString("F" + prec.ToString(), CI) + "g"; }
            // Radians wrapped into [0, 2π) with an r suffix.
            case 3: { double r = rad % (2 * Math.PI); if (r < 0) r += 2 * Math.PI; return r.ToString("F" + prec.ToString(), CI) + "r"; }
            // Mode 0 and any unlisted mode print decimal degrees with no suffix.
            default: return d.ToString("F" + prec.ToString(), CI);
        }
    }
    /// <summary>
    /// Parses a distance string to a double in inches, or returns null when no form matches. The
    /// forms are tried in order: a plain number, feet and inches, then a whole-plus-fraction form.
    /// </summary>
    public static object? Distof(string s)
    {
        s = (s ?? "").Trim();
        if (double.TryParse(s, NumberStyles.Float, CI, out var d)) return d;
        // Feet followed by an apostrophe, then optionally a dash, inches, a fraction and a closing
        // double quote; the inch part needs that quote. Example 2'-6 1/2" gives 2*12 + 6 + 1/2 =
        // 30.5, and 2' alone gives 24.
        var m = Regex.Match(s, @"^(-?)(\d+(?:\.\d+)?)'(?:-?(\d+(?:\.\d+)?)?(?:\s*(\d+)/(\d+))?"")?$");
        if (m.Success)
        {
            double ft = double.Parse(m.Groups[2].Value, CI) * 12;
            if (m.Groups[3].Success) ft += double.Parse(m.Groups[3].Value, CI);
            if (m.Groups[4].Success) ft += double.Parse(m.Groups[4].Value, CI) / double.Parse(m.Groups[5].Value, CI);
            return m.Groups[1].Value == "-" ? -ft : ft;
        }
        // Mixed or simple fraction: 1 1/2 gives 1.5 and -3/4 gives -0.75, with the leading minus
        // applying to the whole value.
        m = Regex.Match(s, @"^(-?)(?:(\d+)\s+)?(\d+)/(\d+)$");
        if (m.Success)
        {
            double f = (m.Groups[2].Success ? double.Parse(m.Groups[2].Value, CI) : 0) + double.Parse(m.Groups[3].Value, CI) / double.Parse(m.Groups[4].Value, CI);
            return m.Groups[1].Value == "-" ? -f : f;
        }
        return null;
    }
    /// <summary>
    /// Parses an angle string to radians, or returns null. The input is trimmed and lower-cased, so
    /// unit letters are accepted in either case. Mode 3 reads radians, mode 2 gradians, and any
    /// other mode tries degrees-minutes-seconds before plain decimal degrees.
    /// </summary>
    public static object? Angtof(string s, int mode)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        // TrimEnd removes the unit suffix only at the end, so 1.5r parses as 1.5 radians.
        if (mode == 3) return double.TryParse(s.TrimEnd('r'), NumberStyles.Float, CI, out var r) ? (object)r : null;
        if (mode == 2) return double.TryParse(s.TrimEnd('g'), NumberStyles.Float, CI, out var g) ? (object)(g * Math.PI / 200.0) : null;
        // Degrees with a d marker and optional minutes and seconds, each minute adding 1/60 degree
        // and each second 1/3600: 45d30' gives 45.5 degrees.
        var m = Regex.Match(s, @"^(-?\d+(?:\.\d+)?)d(?:(\d+(?:\.\d+)?)')?(?:(\d+(?:\.\d+)?)"")?$");
        if (m.Success)
        {
            double d = double.Parse(m.Groups[1].Value, CI);
            if (m.Groups[2].Success) d += double.Parse(m.Groups[2].Value, CI) / 60.0;
            if (m.Groups[3].Success) d += double.Parse(m.Groups[3].Value, CI) / 3600.0;
            return d * Math.PI / 180.0;
        }
        return double.TryParse(s, NumberStyles.Float, CI, out var deg) ? (object)(deg * Math.PI / 180.0) : null;
    }

    /// <summary>
    /// Wildcard match for WCMATCH. The pattern is split on top-level commas into alternatives, and
    /// the string matches if any alternative does; an alternative starting with ~ matches when its
    /// remainder does not. Example "ABX" against "AB*,~*X": the first alternative matches, so the
    /// result is true. A lone ~ is taken literally.
    /// </summary>
    public static bool WcMatch(string s, string pattern)
    {
        foreach (var part in SplitPatterns(pattern))
        {
            bool neg = part.StartsWith("~") && part.Length > 1;
            var rx = WcRegex(neg ? part[1..] : part);
            if (rx.IsMatch(s) != neg) return true;
        }
        return false;
    }
    /// <summary>
    /// Splits on commas that are neither inside a [...] class nor escaped. An escape keeps its
    /// backquote in the output so WcRegex still treats the escaped character as literal; for
    /// example `,A yields the single alternative `,A.
    /// </summary>
    static IEnumerable<string> SplitPatterns(string p)
    {
        var sb = new System.Text.StringBuilder();
        bool esc = false, inClass = false;
        foreach (char c in p)
        {
            if (esc) { sb.Append('`').Append(c); esc = false; continue; }
            if (c == '`') { esc = true; continue; }
            if (c == '[') inClass = true; if (c == ']') inClass = false;
            if (c == ',' && !inClass) { yield return sb.ToString(); sb.Clear(); continue; }
            sb.Append(c);
        }
        yield return sb.ToString();
    }
    /// <summary>
    /// Compiled patterns keyed by exact pattern text, kept for the life of the process and shared
    /// across threads under a lock.
    /// </summary>
    static readonly Dictionary<string, Regex> wcCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Translates one wildcard alternative into an anchored regex: # a digit, @ a letter, . any
    /// character that is neither letter nor digit, * any run, ? one character, [..] a class with ~
    /// for negation and - kept as a range dash, and a backquote making the next character literal.
    /// Everything else is literal and case-sensitive.
    /// </summary>
    static Regex WcRegex(string pat)
    {
        // The lock covers lookup, build and store together, so two threads never write into the
        // dictionary at the same time.
        lock (wcCache)
        {
            if (wcCache.TryGetValue(pat, out var cached)) return cached;
            var rx = new System.Text.StringBuilder("^");
            for (int i = 0; i < pat.Length; i++)
            {
                char c = pat[i];
                switch (c)
                {
                    case '`': if (i + 1 < pat.Length) rx.Append(Regex.Escape((pat[++i]).ToString())); break;
                    case '#': rx.Append("[0-9]"); break;
                    case '@': rx.Append(@"\p{L}"); break;
                    case '.': rx.Append(@"[^\p{L}\p{N}]"); break;
                    case '*': rx.Append(".*"); break;
                    case '?': rx.Append('.'); break;
                    case '[':
                        {
                            int end = pat.IndexOf(']', i + 1);
                            // An unclosed [ matches a literal bracket, and the rest of the pattern
                            // is translated normally.
                            if (end < 0) { rx.Append(@"\["); break; }
                            string inner = pat[(i + 1)..end]; bool neg = inner.StartsWith("~");
                            if (neg) inner = inner[1..];
                            rx.Append(neg ? "[^" : "[");
                            foreach (char cc in inner) rx.Append(cc == '-' ? "-" : Regex.Escape(cc.ToString()));
                            // Moving i to the closing bracket skips the class contents, which have
                            // already been emitted.
                            rx.Append(']'); i = end; break;
                        }
                    default: rx.Append(Regex.Escape(c.ToString())); break;
                }
            }
            rx.Append('$');
            // Singleline lets * and ? match across newlines in the string being tested.
            var done = new Regex(rx.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
            wcCache[pat] = done;
            return done;
        }
    }

    /// <summary>
    /// Resolves a name to an existing file or directory and returns its full path, or null. Rooted
    /// paths are only checked for existence; relative ones are tried under each SearchDirs entry in
    /// order and then the current directory, and the first hit wins. Errors from malformed paths or
    /// denied access are swallowed and also give null.
    /// </summary>
    public static string? FindFile(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        name = XrefCache.NativePath(name);
        try
        {
            if (Path.IsPathRooted(name)) return File.Exists(name) || Directory.Exists(name) ? Path.GetFullPath(name) : null;
            foreach (var dir in SearchDirs.Concat(new[] { Environment.CurrentDirectory }))
                if (!string.IsNullOrEmpty(dir))
                {
                    var full = Path.Combine(dir!, name);
                    if (File.Exists(full) || Directory.Exists(full)) return Path.GetFullPath(full);
                }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Builds a CxR name from n operation bits, writing bit n-1 first, so the letter next to R is
    /// bit 0, the one applied first in Register. Example n=2, bits=1: bit 1 is 0, giving A, and bit
    /// 0 is 1, giving D, so the name is "CADR", which takes the cdr and then the car.
    /// </summary>
    static string CxrName(int n, int bits)
    {
        var sb = new System.Text.StringBuilder("C");
        for (int i = n - 1; i >= 0; i--) sb.Append(((bits >> i) & 1) == 0 ? 'A' : 'D');
        return sb.Append('R').ToString();
    }

    #endregion

    /// <summary>
    /// Defines every builtin on vm. Arithmetic stays in ints unless some argument is a real: + with
    /// any double sums doubles, otherwise ints, so (+ 1 2) is 3 and (+ 1 2.0) is 3.0; with no
    /// arguments + returns 0.
    /// </summary>
    public static void Register(LispVm vm)
    {
        // ----- arithmetic -----
        vm.Def("+", (v, a) => { if (a.Any(x => x is double)) return (object?)a.Sum(x => D(x)); int n = 0; foreach (var x in a) n += I(x); return n; });
        // Subtraction: no arguments give 0, one argument is negated, and more arguments are
        // subtracted from the first, as reals if any of them is a real.
        vm.Def("-", (v, a) =>
        {
            if (a.Count == 0) return 0;
            bool real = a.Any(x => x is double);
            if (a.Count == 1) return real ? (object?)(-D(a[0])) : (object?)(-I(a[0]));
            if (real) { double r = D(a[0]); for (int i = 1; i < a.Count; i++) r -= D(a[i]); return r; }
            int n = I(a[0]); for (int i = 1; i < a.Count; i++) n -= I(a[i]); return n;
        });
        // The product starts at 1, so (*) returns 1; any real argument makes the whole product
        // real.
        vm.Def("*", (v, a) => { if (a.Any(x => x is double)) return (object?)a.Aggregate(1.0, (acc, x) => acc * D(x)); int n = 1; foreach (var x in a) n *= I(x); return n; });
        // Division: a single argument is returned unchanged rather than inverted. With ints only,
        // each step truncates toward zero, so (/ 7 2) is 3 while (/ 7 2.0) is 3.5. A zero divisor
        // at any step throws, for reals as well as ints.
        vm.Def("/", (v, a) =>
        {
            if (a.Count == 0) return 0;
            bool real = a.Any(x => x is double);
            if (a.Count == 1) return a[0] is int ? a[0] : (object?)D(a[0]);
            if (real) { double r = D(a[0]); for (int i = 1; i < a.Count; i++) { double d = D(a[i]); if (d == 0) throw new LispError("divide by zero"); r /= d; } return r; }
            int n = I(a[0]); for (int i = 1; i < a.Count; i++) { int d = I(a[i]); if (d == 0) throw new LispError("divide by zero"); n /= d; }
            return n;
        });
        // Remainder folded left over all arguments, taking the sign of the dividend as C# % does:
        // (rem -7 2) is -1. A single argument is returned as its own remainder.
        vm.Def("REM", (v, a) =>
        {
            Need(a, 1);
            if (a.Any(x => x is double))
            {
                double r = D(a[0]);
                for (int i = 1; i < a.Count; i++) { double d = D(a[i]); if (d == 0) throw new LispError("divide by zero"); r %= d; }
                return r;
            }
            int n = I(a[0]);
            for (int i = 1; i < a.Count; i++) { int d = I(a[i]); if (d == 0) throw new LispError("divide by zero"); n %= d; }
            return n;
        });
        vm.Def("1+", (v, a) => { Need(a, 1, 1); return a[0] is int i ? i + 1 : (object?)(D(a[0]) + 1); });
        vm.Def("1-", (v, a) => { Need(a, 1, 1); return a[0] is int i ? i - 1 : (object?)(D(a[0]) - 1); });
        vm.Def("ABS", (v, a) => { Need(a, 1, 1); return a[0] is int i ? (object?)Math.Abs(i) : Math.Abs(D(a[0])); });
        // Truncates toward zero, so (fix -2.7) is -2. A truncated value outside the int range
        // stays a double rather than wrapping.
        vm.Def("FIX", (v, a) => { Need(a, 1, 1); if (a[0] is int) return a[0]; double d = Math.Truncate(D(a[0])); return d is >= int.MinValue and <= int.MaxValue ? (object?)(int)d : d; });
        vm.Def("FLOAT", (v, a) => { Need(a, 1, 1); return D(a[0]); });
        // MIN and MAX compare every argument as a double and convert back to int only when all
        // were ints: (max 1 3) is 3, (max 1 2.5) is 2.5.
        vm.Def("MIN", (v, a) => { Need(a, 1); bool real = a.Any(x => x is double); return NumResult(a.Min(x => D(x)), real); });
        vm.Def("MAX", (v, a) => { Need(a, 1); bool real = a.Any(x => x is double); return NumResult(a.Max(x => D(x)), real); });
        // A negative input throws instead of returning NaN; LOG likewise rejects zero and negative
        // values.
        vm.Def("SQRT", (v, a) => { Need(a, 1, 1); double d = D(a[0]); if (d < 0) throw new LispError("function undefined for argument: " + P(a[0])); return Math.Sqrt(d); });
        vm.Def("EXP", (v, a) => { Need(a, 1, 1); return Math.Exp(D(a[0])); });
        vm.Def("LOG", (v, a) => { Need(a, 1, 1); double d = D(a[0]); if (d <= 0) throw new LispError("function undefined for argument: " + P(a[0])); return Math.Log(d); });
        vm.Def("EXPT", (v, a) =>
        {
            Need(a, 2, 2);
            // A non-negative integer exponent uses repeated multiplication in a long and returns
            // an int: (expt 2 10) is 1024. Any real operand or a negative exponent goes to
            // Math.Pow, so (expt 2 -1) is 0.5.
            if (a[0] is int b && a[1] is int ex && ex >= 0)
            { long r = 1; for (int i = 0; i < ex; i++) r *= b; return (int)r; }
            return Math.Pow(D(a[0]), D(a[1]));
        });
        vm.Def("SIN", (v, a) => { Need(a, 1, 1); return Math.Sin(D(a[0])); });
        vm.Def("COS", (v, a) => { Need(a, 1, 1); return Math.Cos(D(a[0])); });
        // With two arguments ATAN is atan2(y, x), covering the full -π..π range of the direction
        // of (x, y).
        vm.Def("ATAN", (v, a) => { Need(a, 1, 2); return a.Count == 1 ? Math.Atan(D(a[0])) : Math.Atan2(D(a[0]), D(a[1])); });
        // Euclid's algorithm on absolute values, so (gcd 12 -18) is 6.
        vm.Def("GCD", (v, a) => { Need(a, 2, 2); int x = Math.Abs(I(a[0])), y = Math.Abs(I(a[1])); while (y != 0) (x, y) = (y, x % y); return x; });
        // LCM from the gcd: dividing x by g before multiplying by y keeps the intermediate
        // smaller. For (lcm 4 6), g is 2, giving 4/2*6 = 12. Two zeros make g 0, and 0 is returned
        // instead of dividing.
        vm.Def("LCM", (v, a) => { Need(a, 2, 2); int x = Math.Abs(I(a[0])), y = Math.Abs(I(a[1])); int g = x; int r = y; while (r != 0) { int t = g % r; g = r; r = t; } return g == 0 ? 0 : x / g * y; });
        // Starting from all bits set lets the first argument pass through unchanged; with no
        // arguments the result is 0, not -1.
        vm.Def("LOGAND", (v, a) => { int r = -1; foreach (var x in a) r &= I(x); return a.Count == 0 ? 0 : r; });
        vm.Def("LOGIOR", (v, a) => { int r = 0; foreach (var x in a) r |= I(x); return r; });
        vm.Def("~", (v, a) => { Need(a, 1, 1); return ~I(a[0]); });
        // Shifts left for a positive count; a negative count shifts right logically, filling with
        // zeros, so (lsh 16 -2) is 4 and a negative number becomes positive.
        vm.Def("LSH", (v, a) => { Need(a, 1, 2); int n = I(a[0]); int k = a.Count > 1 ? I(a[1]) : 0; return k >= 0 ? n << k : n >>> -k; });
        // Bitwise fold driven by op: bit 1 keeps bits set in both r and x, bit 2 those set only in
        // r, bit 4 those set only in x, and bit 8 those set in neither. So op 1 is AND, 6 is XOR
        // and 7 is OR. Example (boole 6 12 10): 1100 and 1010 give 0100 plus 0010, which is 6.
        // With only op and one value, that value is returned.
        vm.Def("BOOLE", (v, a) =>
        {
            Need(a, 2);
            int op = I(a[0]), r = I(a[1]);
            for (int i = 2; i < a.Count; i++)
            {
                int x = I(a[i]); int rr = 0;
                if ((op & 1) != 0) rr |= (r & x); if ((op & 2) != 0) rr |= (r & ~x); if ((op & 4) != 0) rr |= (~r & x); if ((op & 8) != 0) rr |= (~r & ~x);
                r = rr;
            }
            return r;
        });

        // ----- numeric predicates & comparison -----
        vm.Def("ZEROP", (v, a) => { Need(a, 1, 1); return Bool(v, D(a[0]) == 0); });
        vm.Def("MINUSP", (v, a) => { Need(a, 1, 1); return Bool(v, D(a[0]) < 0); });
        vm.Def("NUMBERP", (v, a) => { Need(a, 1, 1); return Bool(v, IsNum(a[0])); });
        // The comparison builtins check only adjacent pairs and return T for a single argument.
        // For /= this means (/= 1 2 1) is T, since no neighbours are equal.
        vm.Def("=", (v, a) => { Need(a, 1); for (int i = 1; i < a.Count; i++) if (!Same(a[i - 1], a[i])) return null; return v.T; });
        vm.Def("/=", (v, a) => { Need(a, 1); for (int i = 1; i < a.Count; i++) if (Same(a[i - 1], a[i])) return null; return v.T; });
        // Cmp throws when a number is mixed with a string, so (< 1 "a") raises an error rather
        // than returning nil.
        vm.Def("<", (v, a) => { Need(a, 1); for (int i = 1; i < a.Count; i++) if (Cmp(a[i - 1], a[i]) >= 0) return null; return v.T; });
        vm.Def(">", (v, a) => { Need(a, 1); for (int i = 1; i < a.Count; i++) if (Cmp(a[i - 1], a[i]) <= 0) return null; return v.T; });
        vm.Def("<=", (v, a) => { Need(a, 1); for (int i = 1; i < a.Count; i++) if (Cmp(a[i - 1], a[i]) > 0) return null; return v.T; });
        vm.Def(">=", (v, a) => { Need(a, 1); for (int i = 1; i < a.Count; i++) if (Cmp(a[i - 1], a[i]) < 0) return null; return v.T; });

        // ----- equality & logic -----
        vm.Def("EQ", (v, a) => { Need(a, 2, 2); return Bool(v, Eq(a[0], a[1])); });
        // The optional third argument is the numeric tolerance, passed down through nested lists.
        vm.Def("EQUAL", (v, a) => { Need(a, 2, 3); return Bool(v, Equal(a[0], a[1], a.Count > 2 ? D(a[2]) : 0)); });
        // NOT and NULL behave identically: only null, the empty list, counts as false.
        vm.Def("NOT", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is null); });
        vm.Def("NULL", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is null); });

        // ----- list core -----
        vm.Def("CAR", (v, a) => { Need(a, 1, 1); if (a[0] is null) return null; if (a[0] is Cons c) return c.Car; throw new LispError("bad argument type: consp " + P(a[0])); });
        // CAR and CDR of nil return nil; any other non-cons argument throws.
        vm.Def("CDR", (v, a) => { Need(a, 1, 1); if (a[0] is null) return null; if (a[0] is Cons c) return c.Cdr; throw new LispError("bad argument type: consp " + P(a[0])); });
        // Registers every CxR combination of 2 to 4 operations, 28 names in all.
        for (int n = 2; n <= 4; n++)
            for (int bits = 0; bits < (1 << n); bits++)
            {
                // "A" = CAR, "D" = CDR; the innermost operation is applied first and, per
                // AutoCAD, it is the LAST letter to the LEFT of R — the reverse of left-to-right.
                string name = CxrName(n, bits);
                // Copies of the loop variables are captured so each lambda keeps its own depth and
                // bit pattern instead of sharing the loop's final values.
                int count = n, b = bits;
                vm.Def(name, (v, a) =>
                {
                    Need(a, 1, 1);
                    object? cur = a[0];
                    for (int i = 0; i < count; i++)
                    {
                        // Reaching nil partway returns nil, matching CAR and CDR on nil, so (caddr
                        // '(1)) is nil.
                        if (cur is null) return null;
                        if (cur is not Cons c) throw new LispError("bad argument type: consp " + P(cur));
                        cur = ((b >> i) & 1) == 0 ? c.Car : c.Cdr;
                    }
                    return cur;
                });
            }
        vm.Def("CONS", (v, a) => { Need(a, 2, 2); return new Cons(a[0], a[1]); });
        vm.Def("LIST", (v, a) => List(a));
        // Copies the elements of every argument, the last one included, into fresh cells, so the
        // result shares no cells with its inputs. A non-list argument throws through Iter, and
        // dotted tails are dropped.
        vm.Def("APPEND", (v, a) =>
        {
            var all = new List<object?>(); for (int i = 0; i < a.Count; i++) all.AddRange(Iter(a[i]));
            return List(all);
        });
        vm.Def("REVERSE", (v, a) => { Need(a, 1, 1); var l = ToList(a[0]); l.Reverse(); return List(l); });
        // Counts cars through Iter, so the dotted list (1 2 . 3) has length 2.
        vm.Def("LENGTH", (v, a) => { Need(a, 1, 1); return Iter(a[0]).Count(); });
        // Returns the cell count for a proper list and nil for a dotted one: (1 2 . 3) ends in 3,
        // not null, so the result is nil.
        vm.Def("VL-LIST-LENGTH", (v, a) =>
        {
            Need(a, 1, 1);
            int n = 0; object? cur = a[0];
            while (cur is Cons c) { n++; cur = c.Cdr; }
            return cur is null ? n : (object?)null;
        });
        // Zero-based; a negative index or one past the end gives nil rather than an error.
        vm.Def("NTH", (v, a) => { Need(a, 2, 2); int idx = I(a[0]); if (idx < 0) return null; int i = 0; foreach (var x in Iter(a[1])) { if (i++ == idx) return x; } return null; });
        vm.Def("LAST", (v, a) => { Need(a, 1, 1); object? last = null; foreach (var x in Iter(a[0])) last = x; return last; });
        // Returns the tail of the list starting at the first element EQUAL to the item, so the
        // caller gets the original cell, not a copy.
        vm.Def("MEMBER", (v, a) =>
        {
            Need(a, 2, 2);
            object? cur = a[1];
            while (cur is Cons c) { if (Equal(a[0], c.Car)) return c; cur = c.Cdr; }
            return null;
        });
        // Elements that are not cons cells are skipped; the first pair whose car is EQUAL to the
        // key is returned whole.
        vm.Def("ASSOC", (v, a) => { Need(a, 2, 2); foreach (var x in Iter(a[1])) if (x is Cons c && Equal(a[0], c.Car)) return c; return null; });
        // Replaces only top-level elements EQUAL to the old value, building a new list; nested
        // occurrences are left in place.
        vm.Def("SUBST", (v, a) => { Need(a, 3, 3); return List(Iter(a[2]).Select(x => Equal(a[1], x) ? a[0] : x).ToList()); });
        vm.Def("LISTP", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is null or Cons); });
        vm.Def("VL-CONSP", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is Cons); });
        vm.Def("ATOM", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is not Cons); });
        // The last argument becomes the tail: (vl-list* 1 2 '(3)) is (1 2 3), (vl-list* 1 2) is
        // the dotted pair (1 . 2), and a single argument is returned as is.
        vm.Def("VL-LIST*", (v, a) => { Need(a, 1); object? r = a[^1]; for (int i = a.Count - 2; i >= 0; i--) r = new Cons(a[i], r); return r; });

        // ----- higher-order -----
        vm.Def("MAPCAR", (v, a) =>
        {
            // MAPCAR calls the function with the k-th element of each list and stops at the
            // shortest list, so (mapcar '+ '(1 2 3) '(10 20)) is (11 22).
            Need(a, 2);
            var lists = a.Skip(1).Select(ToList).ToList();
            int n = lists.Min(l => l.Count);
            var res = new List<object?>(n);
            for (int k = 0; k < n; k++) res.Add(v.Apply(a[0], lists.Select(l => l[k]).ToList()));
            return List(res);
        });
        // The last argument must be a list; its elements become the argument list of the call.
        vm.Def("APPLY", (v, a) => { Need(a, 2, 2); return v.Apply(a[0], ToList(a[1])); });
        vm.Def("VL-REMOVE", (v, a) => { Need(a, 2, 2); return List(Iter(a[1]).Where(x => !Equal(a[0], x)).ToList()); });
        // The predicate runs once per element in order; VL-REMOVE-IF keeps the elements for which
        // it returns nil, and VL-REMOVE-IF-NOT keeps those for which it returns non-nil.
        vm.Def("VL-REMOVE-IF", (v, a) => { Need(a, 2, 2); return List(Iter(a[1]).Where(x => v.Apply(a[0], new List<object?> { x }) is null).ToList()); });
        vm.Def("VL-REMOVE-IF-NOT", (v, a) => { Need(a, 2, 2); return List(Iter(a[1]).Where(x => v.Apply(a[0], new List<object?> { x }) is not null).ToList()); });
        // Returns the tail starting at the first element the predicate accepts, or nil if none
        // does.
        vm.Def("VL-MEMBER-IF", (v, a) => { Need(a, 2, 2); object? cur = a[1]; while (cur is Cons c) { if (v.Apply(a[0], new List<object?> { c.Car }) is not null) return c; cur = c.Cdr; } return null; });
        vm.Def("VL-MEMBER-IF-NOT", (v, a) => { Need(a, 2, 2); object? cur = a[1]; while (cur is Cons c) { if (v.Apply(a[0], new List<object?> { c.Car }) is null) return c; cur = c.Cdr; } return null; });
        // Returns the first non-nil predicate result itself, not T, and stops at the shortest
        // list.
        vm.Def("VL-SOME", (v, a) =>
        {
            Need(a, 2);
            var lists = a.Skip(1).Select(ToList).ToList();
            int n = lists.Min(l => l.Count);
            for (int k = 0; k < n; k++) { var r = v.Apply(a[0], lists.Select(l => l[k]).ToList()); if (r is not null) return r; }
            return null;
        });
        // Returns T when every call is non-nil, which includes the case where the shortest list is
        // empty and no call is made.
        vm.Def("VL-EVERY", (v, a) =>
        {
            Need(a, 2);
            var lists = a.Skip(1).Select(ToList).ToList();
            int n = lists.Min(l => l.Count);
            for (int k = 0; k < n; k++) if (v.Apply(a[0], lists.Select(l => l[k]).ToList()) is null) return null;
            return v.T;
        });
        // Zero-based index of the first EQUAL element, or nil.
        vm.Def("VL-POSITION", (v, a) => { Need(a, 2, 2); int i = 0; foreach (var x in Iter(a[1])) { if (Equal(a[0], x)) return i; i++; } return null; });

        // Turns a Lisp less-than predicate into a .NET comparison: if (f x y) is true x goes
        // first, otherwise if (f y x) is true y goes first, otherwise the two are equal. Each
        // comparison therefore calls the predicate once or twice.
        Comparison<object?> CmpOf(LispVm v, object? f) => (x, y) =>
        {
            if (v.Apply(f, new List<object?> { x, y }) is not null) return -1;
            if (v.Apply(f, new List<object?> { y, x }) is not null) return 1;
            return 0;
        };
        // Sorts indices rather than values and breaks ties by original index, which keeps equal
        // elements in input order and keeps duplicates: sorting (3 1 3) with < gives (1 3 3).
        vm.Def("VL-SORT", (v, a) =>
        {
            Need(a, 2, 2);
            var l = ToList(a[0]);
            var cmp = CmpOf(v, a[1]);
            var idx = Enumerable.Range(0, l.Count).ToList();
            idx.Sort((i, j) => { int d = cmp(l[i], l[j]); return d != 0 ? d : i.CompareTo(j); });
            return List(idx.Select(i => l[i]).ToList());
        });
        // Same sort as VL-SORT, but returns the zero-based original positions: (vl-sort-i '(30 10
        // 20) '<) is (1 2 0).
        vm.Def("VL-SORT-I", (v, a) =>
        {
            Need(a, 2, 2);
            var l = ToList(a[0]);
            var cmp = CmpOf(v, a[1]);
            var idx = Enumerable.Range(0, l.Count).ToList();
            idx.Sort((i, j) => { int d = cmp(l[i], l[j]); return d != 0 ? d : i.CompareTo(j); });
            return List(idx.Select(i => (object?)i).ToList());
        });
        // Every element must be a string; ordinal order puts uppercase letters before lowercase
        // ones.
        vm.Def("ACAD_STRLSORT", (v, a) =>
        {
            Need(a, 1, 1);
            var l = ToList(a[0]).Select(S).ToList();
            l.Sort(StringComparer.Ordinal);
            return List(l.Cast<object?>().ToList());
        });

        // ----- strings -----
        vm.Def("STRCAT", (v, a) => string.Concat(a.Select(S)));
        // Sums the lengths of all arguments, so (strlen) is 0 and (strlen "ab" "c") is 3.
        vm.Def("STRLEN", (v, a) => a.Sum(x => S(x).Length));
        // The start is one-based; a start past the end gives an empty string, and the length is
        // clipped to what remains. (substr "HELLO" 2 3) is "ELL" and (substr "HELLO" 4 10) is
        // "LO". A nil length means to the end.
        vm.Def("SUBSTR", (v, a) =>
        {
            Need(a, 2, 3);
            string s0 = S(a[0]);
            int start = I(a[1]);
            if (start < 1) throw new LispError("bad argument value: positive " + start);
            if (start > s0.Length) return "";
            int len = a.Count > 2 && a[2] is not null ? I(a[2]) : s0.Length;
            if (len < 0) throw new LispError("bad argument value: non-negative " + len);
            return s0.Substring(start - 1, Math.Min(len, s0.Length - start + 1));
        });
        // Any non-nil second argument selects lower case, otherwise upper case, both
        // culture-invariant.
        vm.Def("STRCASE", (v, a) => { Need(a, 1, 2); string s = S(a[0]); bool toLower = a.Count > 1 && a[1] is not null; return toLower ? s.ToLowerInvariant() : s.ToUpperInvariant(); });
        vm.Def("ITOA", (v, a) => { Need(a, 1, 1); return I(a[0]).ToString(CI); });
        // Reads the leading optional sign and digits after any leading whitespace and ignores the
        // rest: "12abc" gives 12 and "abc" gives 0. The digits are parsed as a long and then cast
        // to int.
        vm.Def("ATOI", (v, a) => { Need(a, 1, 1); var m = Regex.Match(S(a[0]).TrimStart(), @"^[-+]?\d+"); return m.Success && long.TryParse(m.Value, NumberStyles.AllowLeadingSign, CI, out var n) ? (int)n : 0; });
        // Same leading-prefix approach for reals, with an optional exponent: "3.5e2x" gives 350.0,
        // ".5" gives 0.5, and no number gives 0.0.
        vm.Def("ATOF", (v, a) => { Need(a, 1, 1); var m = Regex.Match(S(a[0]).TrimStart(), @"^[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?"); return m.Success && double.TryParse(m.Value, NumberStyles.Float, CI, out var d) ? d : 0.0; });
        // An omitted or nil mode or precision falls back to UnitVar, so by default RTOS prints
        // decimals with 4 places.
        vm.Def("RTOS", (v, a) => { Need(a, 1, 3); int mode = a.Count > 1 && a[1] is not null ? I(a[1]) : UnitVar("LUNITS"); int prec = a.Count > 2 && a[2] is not null ? I(a[2]) : UnitVar("LUPREC"); return Rtos(D(a[0]), mode, prec); });
        vm.Def("DISTOF", (v, a) => { Need(a, 1, 2); return Distof(S(a[0])); });
        // ANGTOS and ANGTOF use the same fallback, which is mode 0, decimal degrees, unless
        // UnitVar has been replaced.
        vm.Def("ANGTOS", (v, a) => { Need(a, 1, 3); int mode = a.Count > 1 && a[1] is not null ? I(a[1]) : UnitVar("AUNITS"); int prec = a.Count > 2 && a[2] is not null ? I(a[2]) : UnitVar("AUPREC"); return Angtos(D(a[0]), mode, prec); });
        vm.Def("ANGTOF", (v, a) => { Need(a, 1, 2); return Angtof(S(a[0]), a.Count > 1 && a[1] is not null ? I(a[1]) : UnitVar("AUNITS")); });
        // Casts the integer straight to a single UTF-16 code unit.
        vm.Def("CHR", (v, a) => { Need(a, 1, 1); return ((char)I(a[0])).ToString(); });
        // The conditional is typed int, so the code of the first character comes back as a number,
        // and an empty string gives 0.
        vm.Def("ASCII", (v, a) => { Need(a, 1, 1); string s = S(a[0]); return s.Length == 0 ? 0 : s[0]; });
        vm.Def("WCMATCH", (v, a) => { Need(a, 2, 2); return Bool(v, WcMatch(S(a[0]), S(a[1]))); });
        // Zero-based ordinal search from an optional start; a negative start counts as 0, and both
        // a start beyond the length and no match give nil.
        vm.Def("VL-STRING-SEARCH", (v, a) =>
        {
            Need(a, 2, 3);
            string needle = S(a[0]), s0 = S(a[1]);
            int from = a.Count > 2 && a[2] is not null ? I(a[2]) : 0;
            if (from > s0.Length) return null;
            int at = s0.IndexOf(needle, Math.Max(0, from), StringComparison.Ordinal);
            return at >= 0 ? at : (object?)null;
        });
        // Replaces only the first occurrence of the old text at or after the start position;
        // without a match the original string is returned.
        vm.Def("VL-STRING-SUBST", (v, a) =>
        {
            Need(a, 3, 4);
            string newS = S(a[0]), oldS = S(a[1]), s0 = S(a[2]);
            int from = a.Count > 3 && a[3] is not null ? I(a[3]) : 0;
            if (from > s0.Length) return s0;
            int at = s0.IndexOf(oldS, Math.Max(0, from), StringComparison.Ordinal);
            return at < 0 ? s0 : s0[..at] + newS + s0[(at + oldS.Length)..];
        });
        // The first argument is a set of characters, not a substring: (vl-string-trim " x" "xx ab
        // x") gives "ab".
        vm.Def("VL-STRING-TRIM", (v, a) => { Need(a, 2, 2); return S(a[1]).Trim(S(a[0]).ToCharArray()); });
        vm.Def("VL-STRING-LEFT-TRIM", (v, a) => { Need(a, 2, 2); return S(a[1]).TrimStart(S(a[0]).ToCharArray()); });
        vm.Def("VL-STRING-RIGHT-TRIM", (v, a) => { Need(a, 2, 2); return S(a[1]).TrimEnd(S(a[0]).ToCharArray()); });
        // Searches for a character code; when the fourth argument is non-nil, the last occurrence
        // in the whole string is returned and the start position is ignored.
        vm.Def("VL-STRING-POSITION", (v, a) =>
        {
            Need(a, 2, 4);
            char ch = (char)I(a[0]); string s0 = S(a[1]);
            int from = a.Count > 2 && a[2] is not null ? I(a[2]) : 0;
            bool fromEnd = a.Count > 3 && a[3] is not null;
            int at = fromEnd ? s0.LastIndexOf(ch) : (from <= s0.Length ? s0.IndexOf(ch, Math.Max(0, from)) : -1);
            return at >= 0 ? at : (object?)null;
        });
        // Maps each character found in from to the character at the same index in to. When to is
        // shorter, characters past its end map to its last character, and an empty to leaves the
        // string unchanged. Example: from "abc" and to "xy" turn "cab" into "yxy".
        vm.Def("VL-STRING-TRANSLATE", (v, a) =>
        {
            Need(a, 3, 3);
            string from = S(a[0]), to = S(a[1]), s0 = S(a[2]);
            var sb = new System.Text.StringBuilder(s0.Length);
            foreach (char c in s0)
            {
                int i = from.IndexOf(c);
                sb.Append(i >= 0 && i < to.Length ? to[i] : i >= 0 && to.Length > 0 ? to[^1] : c);
            }
            return sb.ToString();
        });
        // Zero-based character code; an index outside the string throws.
        vm.Def("VL-STRING-ELT", (v, a) => { Need(a, 2, 2); string s = S(a[0]); int i = I(a[1]); if (i < 0 || i >= s.Length) throw new LispError("bad argument value: " + i); return (int)s[i]; });
        vm.Def("VL-STRING->LIST", (v, a) => { Need(a, 1, 1); return List(S(a[0]).Select(c => (object?)(int)c).ToList()); });
        vm.Def("VL-LIST->STRING", (v, a) => { Need(a, 1, 1); return new string(Iter(a[0]).Select(x => (char)I(x)).ToArray()); });
        vm.Def("VL-PRINC-TO-STRING", (v, a) => { Need(a, 1, 1); return LispFmt.Str(a[0], false); });
        vm.Def("VL-PRIN1-TO-STRING", (v, a) => { Need(a, 1, 1); return LispFmt.Str(a[0], true); });
        // Parses only the first expression in the string and ignores any trailing text; when the
        // reader reports nothing to read, the result is nil.
        vm.Def("READ", (v, a) =>
        {
            Need(a, 0, 1);
            if (a.Count == 0 || a[0] is null) return null;
            var rd = new LispReader(v, S(a[0]));
            return rd.More() ? rd.Read() : null;
        });
        vm.Def("XSTRCASE", (v, a) => { Need(a, 1, 2); string s = S(a[0]); bool toLower = a.Count > 1 && a[1] is not null; return toLower ? s.ToLowerInvariant() : s.ToUpperInvariant(); });

        // ----- symbols & types -----
        vm.Def("TYPE", (v, a) =>
        {
            // Type names are returned as symbols through Intern, and nil has no type, so it
            // returns nil.
            Need(a, 1, 1);
            string t;
            switch (a[0])
            {
                case null: return null;
                case int: t = "INT"; break;
                case double: t = "REAL"; break;
                case string: t = "STR"; break;
                case Sym: t = "SYM"; break;
                case Cons: t = "LIST"; break;
                case Builtin: t = "SUBR"; break;
                case Lambda: t = "USUBR"; break;
                case Ename: t = "ENAME"; break;
                case PickSet: t = "PICKSET"; break;
                case LispFile: t = "FILE"; break;
                case VlaObject or ComObj: t = "VLA-OBJECT"; break;
                case Variant: t = "VARIANT"; break;
                case SafeArray: t = "SAFEARRAY"; break;
                case CatchAllError: t = "VL-CATCH-ALL-APPLY-ERROR"; break;
                default: t = "UNKNOWN"; break;
            }
            return v.Intern(t);
        });
        // A symbol counts as bound when its value is non-null, so a symbol set to nil is reported
        // as unbound.
        vm.Def("BOUNDP", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is Sym s && s.Value is not null); });
        vm.Def("VL-SYMBOLP", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is Sym); });
        vm.Def("VL-SYMBOL-NAME", (v, a) => { Need(a, 1, 1); return Y(a[0]).Name; });
        vm.Def("VL-SYMBOL-VALUE", (v, a) => { Need(a, 1, 1); return Y(a[0]).Value; });
        // Sets both Value and the Bound flag and returns the value; the first argument must
        // already be a Sym.
        vm.Def("SET", (v, a) => { Need(a, 2, 2); var s = Y(a[0]); s.Value = a[1]; s.Bound = true; return a[1]; });
        vm.Def("EVAL", (v, a) => { Need(a, 1, 1); return v.Eval(a[0]); });
        // Runs the function and turns a LispError or LispCancel into a CatchAllError value
        // carrying the message, so an EXIT inside is caught too; exceptions of any other type
        // propagate.
        vm.Def("VL-CATCH-ALL-APPLY", (v, a) =>
        {
            Need(a, 2, 2);
            try { return v.Apply(a[0], ToList(a[1])); }
            catch (LispError e) { return new CatchAllError(e.Message); }
            catch (LispCancel e) { return new CatchAllError(e.Message); }
        });
        vm.Def("VL-CATCH-ALL-ERROR-P", (v, a) => { Need(a, 1, 1); return Bool(v, a[0] is CatchAllError); });
        // Returns the message stored in an error object made by VL-CATCH-ALL-APPLY.
        vm.Def("VL-CATCH-ALL-ERROR-MESSAGE", (v, a) => { Need(a, 1, 1); return a[0] is CatchAllError e ? e.Message : throw new LispError("bad argument type: catch-all-apply-error " + P(a[0])); });
        // EXIT and QUIT abort evaluation by throwing LispCancel.
        vm.Def("EXIT", (v, a) => { throw new LispCancel("quit / exit abort"); });
        vm.Def("QUIT", (v, a) => { throw new LispCancel("quit / exit abort"); });
        // With format 1, names are returned as strings, otherwise as symbols. Given a list of
        // names, each is upper-cased and looked up among bound symbols by a linear scan, with nil
        // in its place when absent; without such a list, every symbol with a non-null value is
        // listed.
        vm.Def("ATOMS-FAMILY", (v, a) =>
        {
            Need(a, 1, 2); bool str = I(a[0]) == 1;
            if (a.Count > 1 && a[1] is not null)
            {
                return List(Iter(a[1]).Select(x => { var sym = v.Symbols.FirstOrDefault(s => s.Name == S(x).ToUpperInvariant() && s.Value is not null); return sym is null ? null : (str ? sym.Name : (object?)sym); }).ToList());
            }
            return List(v.Symbols.Where(s => s.Value is not null).Select(s => str ? s.Name : (object?)s).ToList());
        });
        // Returns nil after a full collection and a pass over pending finalizers.
        vm.Def("GC", (v, a) => { GC.Collect(); GC.WaitForPendingFinalizers(); return null; });
        // These names accept any arguments and return nil without doing anything.
        foreach (var n in new[] { "MEM", "TRACE", "UNTRACE", "VL-BT", "TEXTSCR", "GRAPHSCR", "TEXTPAGE", "REDRAW", "GRCLEAR", "VL-LOAD-ALL", "ACAD-PUSH-DBMOD", "ACAD-POP-DBMOD", "VL-ACAD-DEFUN", "VL-ACAD-UNDEFUN", "VL-DOC-EXPORT", "VL-DOC-IMPORT", "VL-ARX-IMPORT", "VLR-REMOVE-ALL", "SETFUNHELP", "VL-REGISTRY-WRITE", "VL-REGISTRY-DELETE" })
            vm.Def(n, (v, a) => null);
        vm.Def("VL-REGISTRY-READ", (v, a) => null);
        // VL-LOAD-COM and VL-LOAD-REACTORS only report success with T.
        vm.Def("VL-LOAD-COM", (v, a) => v.T);
        vm.Def("VL-LOAD-REACTORS", (v, a) => v.T);
        vm.Def("VER", (v, a) => "Visual LISP 2023 (vi) — Lorlefen");

        // ----- i/o -----
        vm.Def("PRINC", (v, a) => { Need(a, 0, 2); if (a.Count == 0) return v.Intern(""); var s = LispFmt.Str(a[0], false); WriteOut(v, a, s); return a[0]; });
        // PRINC, PRIN1 and PRINT with no arguments return a symbol interned from the empty string
        // instead of nil. PRINC writes the display form, PRIN1 the readable form, and PRINT adds a
        // leading newline and a trailing space. Each returns its argument and writes to a file
        // only when the second argument is a file open for writing.
        vm.Def("PRIN1", (v, a) => { Need(a, 0, 2); if (a.Count == 0) return v.Intern(""); var s = LispFmt.Str(a[0], true); WriteOut(v, a, s); return a[0]; });
        vm.Def("PRINT", (v, a) => { Need(a, 0, 2); if (a.Count == 0) return v.Intern(""); var s = "\n" + LispFmt.Str(a[0], true) + " "; WriteOut(v, a, s); return a[0]; });
        // PROMPT always writes to the VM output and returns nil.
        vm.Def("PROMPT", (v, a) => { Need(a, 1, 1); v.Out(S(a[0])); return null; });
        vm.Def("TERPRI", (v, a) => { v.Out("\n"); return null; });
        // Opens a file in mode "r", "w" or "a", compared case-insensitively; any I/O failure
        // returns nil, while an unknown mode falls out of the try and throws.
        vm.Def("OPEN", (v, a) =>
        {
            Need(a, 2, 3);
            string path = XrefCache.NativePath(S(a[0]));
            string mode = S(a[1]).ToLowerInvariant();
            try
            {
                // Relative paths for writing or appending are rooted at the first search
                // directory; reads instead search every directory through FindFile.
                if (!Path.IsPathRooted(path) && SearchDirs.Count > 0 && mode != "r") path = Path.Combine(SearchDirs[0], path);
                if (mode == "r")
                {
                    var found = FindFile(path); if (found is null) return null;
                    // The reader's encoding is chosen by DetectEncoding, which reads the file once
                    // beforehand.
                    return new LispFile { R = new StreamReader(found, DetectEncoding(found)), Path = found };
                }
                if (mode == "w" || mode == "a")
                {
                    // Writers use UTF-8 without a byte-order mark; "a" appends and "w" truncates.
                    var enc = a.Count > 2 && a[2] is string enc2 && enc2.ToLowerInvariant().Contains("utf8") ? (System.Text.Encoding)new System.Text.UTF8Encoding(false) : new System.Text.UTF8Encoding(false);
                    return new LispFile { W = new StreamWriter(path, mode == "a", enc), Path = path };
                }
            }
            catch { return null; }
            throw new LispError("bad argument value: " + P(a[1]));
        });
        // Disposes whichever stream is open and clears both, so later reads on this handle return
        // nil and later writes go to the VM output.
        vm.Def("CLOSE", (v, a) => { Need(a, 1, 1); if (a[0] is LispFile f) { f.R?.Dispose(); f.W?.Dispose(); f.R = null; f.W = null; return null; } throw new LispError("bad argument type: streamp " + P(a[0])); });
        // Returns nil at end of file, or when no readable file is given.
        vm.Def("READ-LINE", (v, a) => { Need(a, 0, 1); return a.Count > 0 && a[0] is LispFile f && f.R is not null ? f.R.ReadLine() : null; });
        // A carriage return directly followed by a line feed is consumed as one character and
        // returns 10, so a CR LF pair reads as a single newline; end of file returns nil.
        vm.Def("READ-CHAR", (v, a) => { Need(a, 0, 1); if (!(a.Count > 0 && a[0] is LispFile f && f.R is not null)) return null; int c = f.R.Read(); if (c < 0) return null; return c == 13 && f.R.Peek() == 10 ? f.R.Read() : c; });
        // WRITE-LINE and WRITE-CHAR write to the file when it is open for writing, otherwise to
        // the VM output, where WRITE-LINE adds a newline; both return their first argument.
        vm.Def("WRITE-LINE", (v, a) =>
        {
            Need(a, 1, 2); string line = S(a[0]);
            if (a.Count > 1 && a[1] is LispFile f && f.W is not null) f.W.WriteLine(line); else v.Out(line + "\n");
            return line;
        });
        vm.Def("WRITE-CHAR", (v, a) =>
        {
            Need(a, 1, 2); int c = I(a[0]);
            if (a.Count > 1 && a[1] is LispFile f && f.W is not null) f.W.Write((char)c); else v.Out(((char)c).ToString());
            return c;
        });
        vm.Def("FINDFILE", (v, a) => { Need(a, 1, 1); return FindFile(S(a[0])); });
        // FINDTRUSTEDFILE resolves exactly like FINDFILE.
        vm.Def("FINDTRUSTEDFILE", (v, a) => { Need(a, 1, 1); return FindFile(S(a[0])); });
        // Returns T when the file was found and deleted, nil when it was not found or on any
        // failure.
        vm.Def("VL-FILE-DELETE", (v, a) => { Need(a, 1, 1); try { var f = FindFile(S(a[0])); if (f is null) return null; File.Delete(f); return v.T; } catch { return null; } });
        // The source is found through the search path, but the destination is used as given. A
        // non-nil third argument appends the source bytes to the destination; otherwise the copy
        // refuses to overwrite an existing file and returns nil. On success the destination's size
        // is returned.
        vm.Def("VL-FILE-COPY", (v, a) =>
        {
            Need(a, 2, 3); try
            {
                var f = FindFile(S(a[0])); if (f is null) return null;
                string dst = XrefCache.NativePath(S(a[1]));
                if (a.Count > 2 && a[2] is not null) { var bytes = File.ReadAllBytes(f); using (var o = new FileStream(dst, FileMode.Append, FileAccess.Write)) o.Write(bytes, 0, bytes.Length); } else File.Copy(f, dst, false);
                return (int)new FileInfo(dst).Length;
            }
            catch { return null; }
        });
        // Both paths are used as given, with no search; any failure, such as an existing target,
        // gives nil.
        vm.Def("VL-FILE-RENAME", (v, a) => { Need(a, 2, 2); try { File.Move(XrefCache.NativePath(S(a[0])), XrefCache.NativePath(S(a[1]))); return v.T; } catch { return null; } });
        // Gives nil when the name can't be found, 0 when it resolves to a directory, and otherwise
        // the size in bytes as an int.
        vm.Def("VL-FILE-SIZE", (v, a) => { Need(a, 1, 1); var f = FindFile(S(a[0])); return f is null || !File.Exists(f) ? (f is null ? null : (object?)0) : (int)new FileInfo(f).Length; });
        vm.Def("VL-FILE-DIRECTORY-P", (v, a) => { Need(a, 1, 1); return Bool(v, Directory.Exists(XrefCache.NativePath(S(a[0])))); });
        vm.Def("VL-MKDIR", (v, a) => { Need(a, 1, 1); try { Directory.CreateDirectory(XrefCache.NativePath(S(a[0]))); return v.T; } catch { return null; } });
        // Directory part of the path, or an empty string when there is none, as for a root.
        vm.Def("VL-FILENAME-DIRECTORY", (v, a) => { Need(a, 1, 1); return Path.GetDirectoryName(XrefCache.NativePath(S(a[0]))) ?? ""; });
        vm.Def("VL-FILENAME-BASE", (v, a) => { Need(a, 1, 1); return Path.GetFileNameWithoutExtension(XrefCache.NativePath(S(a[0]))); });
        // The extension includes its leading dot; a name without one gives nil instead of an empty
        // string.
        vm.Def("VL-FILENAME-EXTENSION", (v, a) => { Need(a, 1, 1); var e = Path.GetExtension(XrefCache.NativePath(S(a[0]))); return string.IsNullOrEmpty(e) ? (object?)null : e; });
        // Only builds a name in the system temp folder from a fixed prefix and eight hex digits of
        // a new GUID; no file is created. The extension comes from a third argument when it is a
        // string, and is .tmp otherwise.
        vm.Def("VL-FILENAME-MKTEMP", (v, a) =>
        {
            string dir = Path.GetTempPath();
            string pre = "lorlefen", rnd = Guid.NewGuid().ToString("N").Substring(0, 8), ext = a.Count > 2 ? a[2] as string ?? ".tmp" : ".tmp";
            return Path.Combine(dir, pre + rnd + ext);
        });
        // Lists names in a directory, the current one by default, matching a pattern that defaults
        // to *.*. Mode 0 gives ., .., subdirectories and then files; any negative mode gives ., ..
        // and subdirectories only; 1 gives files only; any other positive mode gives nil. Errors
        // such as a missing directory also return nil.
        vm.Def("VL-DIRECTORY-FILES", (v, a) =>
        {
            Need(a, 0, 3);
            string dir = a.Count > 0 && a[0] is not null ? XrefCache.NativePath(S(a[0])) : Environment.CurrentDirectory;
            string pattern = a.Count > 1 && a[1] is not null ? S(a[1]) : "*.*";
            int mode = a.Count > 2 && a[2] is not null ? I(a[2]) : 0;
            try
            {
                var entries = new List<object?>();
                if (mode <= 0) { entries.Add("."); entries.Add(".."); foreach (var d in Directory.GetDirectories(dir, pattern)) entries.Add(Path.GetFileName(d)); if (mode == 0) foreach (var f in Directory.GetFiles(dir, pattern)) entries.Add(Path.GetFileName(f)); }
                if (mode == -1) return List(entries);
                if (mode == 1) { foreach (var f in Directory.GetFiles(dir, pattern)) entries.Add(Path.GetFileName(f)); }
                return List(entries);
            }
            catch { return null; }
        });

        // ----- environment -----
        vm.Def("GETENV", (v, a) => { Need(a, 1, 1); string k = S(a[0]); return Env.TryGetValue(k, out var val) ? val : Environment.GetEnvironmentVariable(k); });
        // SETENV stores the value only in Env, leaving the process environment untouched, and
        // returns it; GETENV checks Env first and falls back to the process variable, which may be
        // null.
        vm.Def("SETENV", (v, a) => { Need(a, 2, 2); Env[S(a[0])] = S(a[1]); return a[1]; });

        // ----- geometry (v1) -----
        vm.Def("POLAR", (v, a) =>
        {
            // POLAR moves the point by dist along ang radians in the XY plane, keeping z and
            // returning a 3D point only when the input had three elements.
            Need(a, 3, 3);
            Pt(a[0], out double ax, out double ay, out double az);
            double ang = D(a[1]), dist = D(a[2]);
            return Is3(a[0]) ? List(ax + dist * Math.Cos(ang), ay + dist * Math.Sin(ang), az) : List(ax + dist * Math.Cos(ang), ay + dist * Math.Sin(ang));
        });
        // If either point is 2D, both z values are dropped, so (distance '(0 0) '(3 4 12)) is 5,
        // not 13.
        vm.Def("DISTANCE", (v, a) =>
        {
            Need(a, 2, 2);
            Pt(a[0], out double ax, out double ay, out double az);
            Pt(a[1], out double bx, out double by, out double bz);
            if (!Is3(a[0]) || !Is3(a[1])) { az = bz = 0; }
            return Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay) + (bz - az) * (bz - az));
        });
        // Angle from the first point to the second in the XY plane, ignoring z, shifted into [0,
        // 2π): straight down, from (0 0) to (0 -1), gives 3π/2 instead of -π/2.
        vm.Def("ANGLE", (v, a) =>
        {
            Need(a, 2, 2);
            Pt(a[0], out double ax, out double ay);
            Pt(a[1], out double bx, out double by);
            double ang = Math.Atan2(by - ay, bx - ax);
            if (ang < 0) ang += 2 * Math.PI;
            return ang;
        });
        // Intersects the line through points 1 and 2 with the line through points 3 and 4 in XY,
        // using parameters t and u along each line. A near-zero determinant, meaning parallel or
        // coincident lines, gives nil. Example (0 0)-(2 2) with (0 2)-(2 0): den is -8, t and u
        // are both 0.5, and the point is (1 1).
        vm.Def("INTERS", (v, a) =>
        {
            Need(a, 4, 5);
            Pt(a[0], out double x1, out double y1, out double z1);
            Pt(a[1], out double x2, out double y2, out double z2);
            Pt(a[2], out double x3, out double y3, out _);
            Pt(a[3], out double x4, out double y4, out _);
            // The lines are bounded segments when the fifth argument is omitted or non-nil; only
            // an explicit nil treats them as infinite.
            bool segs = a.Count < 5 || a[4] is not null;
            double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(den) < 1e-14) return null;
            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
            double u = -((x1 - x2) * (y1 - y3) - (y1 - y2) * (x1 - x3)) / den;
            // INTERS checks segment bounds via the point (non-segs mode treats lines as infinite
            // and ignores z). Allow a tiny tolerance at the segment ends.
            if (segs && (t < -1e-12 || t > 1 + 1e-12 || u < -1e-12 || u > 1 + 1e-12)) return null;
            // The point is rebuilt from t on the first line, and the result takes z from the first
            // point when that point is 3D.
            double ix = x1 + t * (x2 - x1), iy = y1 + t * (y2 - y1);
            return Is3(a[0]) ? List(ix, iy, z1) : List(ix, iy);
        });
        vm.Def("TRANS", (v, a) => { Need(a, 3, 4); return a[0]; });
        // Converts by the ratio of two factors, lengths measured in millimetres and angles in
        // degrees: (cvunit 1 "ft" "in") is 304.8/25.4 = 12. An unknown unit name yields NaN and so
        // nil. A list argument is scaled element by element.
        vm.Def("CVUNIT", (v, a) =>
        {
            Need(a, 3, 3);
            Func<string, double> fac = u => S(u).Trim().ToLowerInvariant() switch
            {
                "mm" or "millimeter" or "millimeters" => 1,
                "cm" or "centimeter" or "centimeters" => 10,
                "m" or "meter" or "meters" => 1000,
                "km" or "kilometer" => 1000000,
                "in" or "inches" or "inch" => 25.4,
                "ft" or "foot" or "feet" => 304.8,
                "yards" or "yard" => 914.4,
                "miles" or "mile" => 1609344,
                "radian" or "radians" => 180.0 / Math.PI,
                "degree" or "degrees" => 1.0,
                _ => double.NaN
            };
            double f = fac(S(a[1])) / fac(S(a[2]));
            if (double.IsNaN(f)) return null;
            return a[0] is Cons ? List(Iter(a[0]).Select(x => (object?)(D(x) * f)).ToList()) : (object?)(D(a[0]) * f);
        });
    }

    /// <summary>
    /// Shared by PRINC, PRIN1 and PRINT: sends the text to the second argument when it is a file
    /// open for writing, otherwise to the VM output.
    /// </summary>
    static void WriteOut(LispVm v, List<object?> a, string s)
    {
        if (a.Count > 1 && a[1] is LispFile f && f.W is not null) f.W.Write(s);
        else v.Out(s);
    }

    /// <summary>
    /// Chooses a text encoding by reading the whole file. A UTF-8 BOM gives UTF-8, a UTF-16
    /// little-endian BOM gives Unicode, and bytes that decode as strict UTF-8 give UTF-8. Anything
    /// else gets the system ANSI code page, or Latin-1 if that can't be loaded. If the file can't
    /// be read, the result is UTF-8.
    /// </summary>
    public static System.Text.Encoding DetectEncoding(string path)
    {
        try
        {
            var b = File.ReadAllBytes(path);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new System.Text.UTF8Encoding(false);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return System.Text.Encoding.Unicode;
            // The throwing UTF-8 decoder rejects invalid sequences, so success here means the
            // bytes are valid UTF-8, plain ASCII included.
            try { new System.Text.UTF8Encoding(false, true).GetString(b); return new System.Text.UTF8Encoding(false); } catch { }
            try { return CodePagesEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage); } catch { return System.Text.Encoding.Latin1; }
        }
        catch { return new System.Text.UTF8Encoding(false); }
    }
    /// <summary>
    /// Registers the code-pages provider before the lookup, since .NET Core resolves legacy code
    /// pages only through that provider.
    /// </summary>
    static System.Text.Encoding CodePagesEncoding(int cp)
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(cp);
    }
    /// <summary>
    /// Reads a whole file using the same encoding detection as OPEN in read mode.
    /// </summary>
    public static string ReadText(string path) => File.ReadAllText(path, DetectEncoding(path));
}
