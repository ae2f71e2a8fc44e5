/*
 * Converts MText format-code strings to and from paragraphs made of Spans, each holding text and a
 * Fmt snapshot. Parse walks the string once, keeping the current Fmt plus a stack of saved Fmts
 * for {…} groups, and flushes buffered text into a span before any format change or paragraph
 * break. Add merges neighbouring plain spans whose formats are equal. Build reverses the process,
 * using Codes for each span's format and Esc for literal text, then wrapping formatted spans in
 * braces. Normalize and Equivalent chain Parse and Build so that strings differing only in code
 * spelling compare equal, and Plain strips all formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>MText 格式码 · 结构化 ↔ 字符串(属性面板文字编辑专用)。
/// Parse 解析 \P\N\X\f\F\H\W\Q\T\A\C\c\L\O\K\p\S 与 {…} 作用域;Build 按各段格式重新生成格式码。</summary>
public static class MTextCodec
{
    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator for both parsing and printing,
    /// whatever the machine's locale is.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public sealed class Fmt
    {
        public string Font;
        public bool Shx;                   // \F(SHX)vs \f(TrueType)
        public bool Bold, Ital, U, O, K;
        public double H, Wf = 1, Obl, Track = 1;
        public short Aci = -1;             // ≥0 ⇒ \CACI;
        public int Rgb = -1;               // ≥0 ⇒ \c<rgb>;(Aci≥0 时让位)
        public int VA = -1;                // \A 垂直对齐;透传
        public Fmt Clone() => (Fmt)MemberwiseClone();
        /// <summary>
        /// Doubles are compared with a 1e-9 tolerance, so values printed by N and parsed back still
        /// match.
        /// </summary>
        public bool Same(Fmt o) => o != null && Font == o.Font && Shx == o.Shx
            && Bold == o.Bold && Ital == o.Ital && U == o.U && O == o.O && K == o.K
            && Math.Abs(H - o.H) < 1e-9 && Math.Abs(Wf - o.Wf) < 1e-9 && Math.Abs(Obl - o.Obl) < 1e-9
            && Math.Abs(Track - o.Track) < 1e-9 && Aci == o.Aci && Rgb == o.Rgb && VA == o.VA;
    }

    public sealed class Span
    {
        public string Text = "";
        public Fmt F;                      // 该段的格式
        /// <summary>
        /// Stack is 0 for plain text; otherwise Top and Bot hold the stacked parts and Text stays
        /// empty.
        /// </summary>
        public string Top, Bot; public char Stack; // Stack ∈ {0,'^','/','#'}
    }

    /// <summary>数值实参读到 ';' 或串尾 · 尾部 x/X(相对倍率)不参与数值解析,
    /// raw 保留原文供调用方判断。解析失败返回 NaN。</summary>
    private static double Arg(string v, ref int i, out string raw)
    {
        // On entry, i points at the code letter, and on exit it points at the ';' or at v.Length,
        // so the caller's i++ resumes after the argument. For example, "\H2.5x;A" with i on 'H'
        // gives raw "2.5x" and returns 2.5.
        int j = v.IndexOf(';', i + 1);
        raw = j < 0 ? v.Substring(i + 1) : v.Substring(i + 1, j - i - 1);
        i = j < 0 ? v.Length : j;
        string s = raw.Trim();
        while (s.Length > 0 && (s[^1] == 'x' || s[^1] == 'X')) s = s[..^1];
        return double.TryParse(s, NumberStyles.Float, CI, out double r) ? r : double.NaN;
    }

    public static List<List<Span>> Parse(string v, double baseH)
    {
        var paras = new List<List<Span>>();
        var cur = new List<Span>();
        var stk = new Stack<Fmt>();
        var f = new Fmt { H = baseH };
        var sb = new StringBuilder();
        // Flushing snapshots f at call time, which is why every format change flushes first:
        // buffered text keeps the format it was typed under.
        Action flush = () =>
        {
            if (sb.Length == 0) return;
            Add(cur, new Span { Text = sb.ToString(), F = f.Clone() });
            sb.Clear();
        };
        v ??= "";
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            if (c == '{') { flush(); stk.Push(f.Clone()); continue; }
            // An unmatched '}' keeps the current format, and an unclosed '{' simply leaves its
            // entry on the stack.
            if (c == '}') { flush(); if (stk.Count > 0) f = stk.Pop(); continue; }
            if (c == '\n') { flush(); paras.Add(cur); cur = new List<Span>(); continue; }
            if (c == '\r') continue;
            // A backslash as the last character skips this branch and is appended as literal text.
            if (c == '\\' && i + 1 < v.Length)
            {
                char x = v[++i];
                switch (x)
                {
                    case '\\': case '{': case '}': sb.Append(x); continue;
                    // \P, \N and \X all end the current paragraph in the same way a raw newline
                    // does.
                    case 'P': case 'N': case 'X': flush(); paras.Add(cur); cur = new List<Span>(); continue;
                    case '~': sb.Append('\u00A0'); continue;
                    case 'L': flush(); f.U = true; continue;
                    case 'l': flush(); f.U = false; continue;
                    case 'O': flush(); f.O = true; continue;
                    case 'o': flush(); f.O = false; continue;
                    case 'K': flush(); f.K = true; continue;
                    case 'k': flush(); f.K = false; continue;
                    case 'H':
                    {
                        flush(); double a = Arg(v, ref i, out var raw);   // 尾 x 为相对倍率;非正值忽略
                        // For example, with H=2.5, "\H2x;" gives 5 and "\H3;" gives 3, while zero,
                        // negative or unparsable values leave H unchanged.
                        if (a > 0) f.H = raw.Trim().EndsWith("x", StringComparison.OrdinalIgnoreCase) ? f.H * a : a;
                        continue;
                    }
                    case 'W':
                    {
                        flush(); double a = Arg(v, ref i, out var raw);
                        if (a > 0) f.Wf = raw.Trim().EndsWith("x", StringComparison.OrdinalIgnoreCase) ? f.Wf * a : a;
                        continue;
                    }
                    case 'Q': flush(); { double a = Arg(v, ref i, out _); if (!double.IsNaN(a)) f.Obl = a; } continue;
                    case 'T':
                    {
                        flush(); { double a = Arg(v, ref i, out _); if (a > 0) f.Track = a; }
                        continue;
                    }
                    case 'A': flush(); { double a = Arg(v, ref i, out _); if (!double.IsNaN(a)) f.VA = (int)a; } continue;
                    // ACI and RGB colours exclude each other: setting one resets the other to −1.
                    // RGB is masked to 24 bits.
                    case 'C': flush(); { double a = Arg(v, ref i, out _); if (!double.IsNaN(a)) { f.Aci = (short)a; f.Rgb = -1; } } continue;
                    case 'c': flush(); { double a = Arg(v, ref i, out _); if (!double.IsNaN(a)) { f.Rgb = (int)a & 0xFFFFFF; f.Aci = -1; } } continue;
                    case 'F':     // \F 或 .shx 后缀 ⇒ 标记 Shx
                    case 'f':
                    {
                        flush(); Arg(v, ref i, out var raw);
                        var parts = raw.Split('|');
                        string name = parts[0].Trim();
                        // An empty name keeps the previous font, but the bold and italic flags in
                        // the same code are still applied.
                        if (name.Length > 0)
                        {
                            f.Font = name;
                            f.Shx = x == 'F' || name.EndsWith(".shx", StringComparison.OrdinalIgnoreCase);
                        }
                        // Only the exact tokens b1, b0, i1 and i0 are recognised, and tokens such
                        // as c0 or p34 are ignored.
                        foreach (var m in parts)
                        {
                            if (m == "b1") f.Bold = true;
                            else if (m == "b0") f.Bold = false;
                            else if (m == "i1") f.Ital = true;
                            else if (m == "i0") f.Ital = false;
                        }
                        continue;
                    }
                    case 'p': flush(); Arg(v, ref i, out _); continue;   // 段落选项 ⇒ 丢弃
                    case 'S':     // 堆叠 a^b / a/b / a#b
                    {
                        flush(); Arg(v, ref i, out var raw);
                        // This loop finds the first unescaped separator. For example, raw "1\/2#3"
                        // gives Stack '#', Top "1/2" and Bot "3"; with no separator, all of raw
                        // becomes Top with '/' as the separator.
                        int st = -1;
                        for (int k = 0; k < raw.Length; k++)
                        {
                            if (raw[k] == '\\') { k++; continue; }      // 跳过转义字符
                            if (raw[k] == '^' || raw[k] == '/' || raw[k] == '#') { st = k; break; }
                        }
                        string un(string s) => s.Replace("\\^", "^").Replace("\\/", "/").Replace("\\#", "#");
                        var scur = new Span { F = f.Clone(),
                            Stack = st < 0 ? '/' : raw[st],
                            Top = un(st < 0 ? raw : raw.Substring(0, st)),
                            Bot = un(st < 0 ? "" : raw.Substring(st + 1)) };
                        // Because Arg stops at the first ';', a semicolon ends the stack text.
                        cur.Add(scur);
                        continue;
                    }
                }
                // For an unrecognised escape, the letter is kept as text and the backslash is
                // dropped.
                sb.Append(x);
                continue;
            }
            sb.Append(c);
        }
        // The last paragraph is always added, so an empty input yields one paragraph with no
        // spans.
        flush(); paras.Add(cur);
        return paras;
    }

    private static void Add(List<Span> l, Span s)
    {
        var p = l.Count > 0 ? l[^1] : null;
        // Only plain spans merge, and a null format equals only another null format.
        if (p != null && p.Stack == 0 && s.Stack == 0 && (p.F == null ? s.F == null : p.F.Same(s.F))) p.Text += s.Text;
        else l.Add(s);
    }

    /// <summary>
    /// This reverses Parse's literal handling: backslashes and braces are escaped, a no-break space
    /// becomes \~, a newline becomes \P, and CR is dropped.
    /// </summary>
    private static string Esc(string s)
    {
        var b = new StringBuilder();
        s ??= "";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' || c == '{' || c == '}') { b.Append('\\').Append(c); continue; }
            if (c == '\u00A0') { b.Append("\\~"); continue; }
            if (c == '\n') { b.Append("\\P"); continue; }
            if (c == '\r') continue;
            b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>
    /// For example, 2.5000001 is written as "2.5", with trailing zeros trimmed.
    /// </summary>
    private static string N(double v) => Math.Round(v, 6).ToString("0.######", CI);

    private static string Codes(Fmt f, double baseH)
    {
        var b = new StringBuilder();
        // A font code is written when a font is named or bold or italic is on; for SHX, the bold
        // and italic flags are not written.
        if (!string.IsNullOrEmpty(f.Font) || f.Bold || f.Ital)
        {
            // SHX 用 \F;TrueType 用 \f…|b|i|c0|p34。
            if (f.Shx && !string.IsNullOrEmpty(f.Font)) b.Append("\\F").Append(f.Font).Append(';');
            else
            {
                // A bold or italic setting without a font name falls back to an Arial TrueType
                // code.
                string ff = string.IsNullOrEmpty(f.Font) ? "Arial" : f.Font;
                b.Append("\\f").Append(ff).Append("|b").Append(f.Bold ? 1 : 0)
                 .Append("|i").Append(f.Ital ? 1 : 0).Append("|c0|p34;");
            }
        }
        // Heights are always written as absolute values and only when they differ from baseH, so
        // Parse's relative "x" form is never produced.
        if (f.H > 0 && Math.Abs(f.H - baseH) > 1e-9) b.Append("\\H").Append(N(f.H)).Append(';');
        if (f.Aci >= 0) b.Append("\\C").Append(f.Aci).Append(';');
        else if (f.Rgb >= 0) b.Append("\\c").Append(f.Rgb).Append(';');
        if (Math.Abs(f.Wf - 1) > 1e-9) b.Append("\\W").Append(N(f.Wf)).Append(';');
        if (Math.Abs(f.Obl) > 1e-9) b.Append("\\Q").Append(N(f.Obl)).Append(';');
        if (Math.Abs(f.Track - 1) > 1e-9) b.Append("\\T").Append(N(f.Track)).Append(';');
        if (f.VA >= 0) b.Append("\\A").Append(f.VA).Append(';');
        // These switches have no closing code; the surrounding braces limit their scope.
        if (f.U) b.Append("\\L");
        if (f.O) b.Append("\\O");
        if (f.K) b.Append("\\K");
        return b.ToString();
    }

    /// <summary>结构化段落 → MText 字符串(段落以 \P 连接,带格式的段以 {…} 包裹)。</summary>
    public static string Build(List<List<Span>> paras, double baseH)
    {
        var b = new StringBuilder();
        for (int p = 0; p < paras.Count; p++)
        {
            if (p > 0) b.Append("\\P");
            var segs = new List<Span>();
            // Copying each span keeps Add's Text concatenation from mutating the caller's spans.
            // Empty plain spans are dropped, and neighbours with equal formats are merged again.
            foreach (var s in paras[p])
                if (s.Stack != 0 || !string.IsNullOrEmpty(s.Text))
                    Add(segs, new Span { Text = s.Text, F = s.F, Top = s.Top, Bot = s.Bot, Stack = s.Stack });
            foreach (var s in segs)
            {
                // Separators inside the stack parts are escaped after Esc, so Parse's un restores
                // them.
                string body = s.Stack != 0
                    ? "\\S" + Esc(s.Top).Replace("^", "\\^").Replace("/", "\\/").Replace("#", "\\#") + s.Stack
                      + Esc(s.Bot).Replace("^", "\\^").Replace("/", "\\/").Replace("#", "\\#") + ";"
                    : Esc(s.Text);
                // A null format is treated as the base format, which emits no codes while the
                // other fields are at their defaults.
                var f = s.F ?? new Fmt { H = baseH };
                string codes = Codes(f, baseH);
                // Braces wrap only spans that have codes, which keeps a span's format from leaking
                // into the next one.
                if (codes.Length == 0) b.Append(body);
                else b.Append('{').Append(codes).Append(body).Append('}');
            }
        }
        return b.ToString();
    }

    /// <summary>经 Parse/Build 往返规范化。</summary>
    public static string Normalize(string v, double baseH) => Build(Parse(v, baseH), baseH);

    /// <summary>对齐判定用:原串相同或 Build 规范化后相同即等价。</summary>
    public static bool Equivalent(string a, string b, double baseH)
        => a == b || Normalize(a, baseH) == Normalize(b, baseH);

    /// <summary>纯文字:段落以换行连接,\~ 还原为空格,堆叠写作 上+分隔符+下(# 写作 /)。</summary>
    public static string Plain(List<List<Span>> paras)
    {
        // A no-break space becomes a plain space, and a '#' stack is written with '/'; for
        // example, Top "1", Bot "2" with '#' becomes "1/2".
        return string.Join("\n", paras.Select(p => string.Concat(p.Select(s =>
            s.Stack == 0 ? s.Text.Replace('\u00A0', ' ')
                         : s.Top + (s.Stack == '#' ? "/" : s.Stack.ToString()) + s.Bot))));
    }
}
