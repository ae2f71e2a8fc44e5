/*
 * Streams a STEP exchange file to a TextWriter: the constructor writes the HEADER section and
 * opens DATA at once, each Add writes one numbered entity line straight away, and Close ends the
 * DATA section and the file. Attribute values are turned into text by the recursive Val, which
 * relies on Real for numbers and Str for strings. Gid derives a 22-character id from a hashed key,
 * so the same key yields the same id on every run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorvoLia;

/// <summary>Writer STEP P21 (ISO-10303-21) — mặc định IFC2X3, CoordinationView_V2.0.
/// Entity được ghi theo thứ tự gọi Add; toàn bộ chuỗi đi qua Str.</summary>
public sealed class IfcStep : IDisposable
{
    /// <summary>
    /// Sentinel objects compared by reference in Val: Unset (like null) writes '$' and Derived
    /// writes '*'.
    /// </summary>
    public static readonly object Unset = new();
    public static readonly object Derived = new();
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    private readonly TextWriter w;
    /// <summary>
    /// Last id handed out; ids start at 1 and rise by one per Add, so Count equals the number of
    /// entities written.
    /// </summary>
    private int n;
    private bool closed;

    public IfcStep(TextWriter tw, string fileName, DateTime time, string author, string system,
                   string schema = "IFC2X3", string description = "ViewDefinition [CoordinationView_V2.0]")
    {
        w = tw;
        w.Write("ISO-10303-21;\nHEADER;\n");
        w.Write("FILE_DESCRIPTION((" + Str(description) + "),'2;1');\n");
        w.Write("FILE_NAME(" + Str(fileName) + ",'" + time.ToString("yyyy-MM-dd'T'HH:mm:ss", IC) + "',(" + Str(author) + "),(" + Str(author) + ")," +
                Str(system) + "," + Str(system) + ",'');\n");
        w.Write("FILE_SCHEMA(('" + schema + "'));\nENDSEC;\nDATA;\n");
    }

    public int Count => n;

    /// <summary>
    /// The line is written immediately and the Ref exists only after this returns, so an entity can
    /// only reference entities added before it.
    /// </summary>
    public Ref Add(string type, params object[] attrs)
    {
        int id = ++n;
        var sb = new StringBuilder(64).Append('#').Append(id).Append('=').Append(type.ToUpperInvariant()).Append('(');
        for (int i = 0; i < attrs.Length; i++) { if (i > 0) sb.Append(','); Val(sb, attrs[i]); }
        sb.Append(");\n");
        w.Write(sb.ToString());
        return new Ref(id);
    }

    /// <summary>
    /// The closed flag makes repeated Close or Dispose calls write the trailer only once.
    /// </summary>
    public void Close()
    {
        if (closed) return;
        closed = true;
        w.Write("ENDSEC;\nEND-ISO-10303-21;\n");
        w.Flush();
    }
    public void Dispose() => Close();

    public static string Val(object? a) { var sb = new StringBuilder(); Val(sb, a); return sb.ToString(); }

    private static void Val(StringBuilder sb, object? a)
    {
        if (a == null || a == Unset) { sb.Append('$'); return; }
        if (a == Derived) { sb.Append('*'); return; }
        if (a is bool b) { sb.Append(b ? ".T." : ".F."); return; }
        if (a is Ref r) { sb.Append('#').Append(r.Id); return; }
        if (a is En en) { sb.Append('.').Append(en.Name).Append('.'); return; }
        if (a is Typed tl) { sb.Append(tl.Type.ToUpperInvariant()).Append('('); Val(sb, tl.Value); sb.Append(')'); return; }
        // Strings must be matched before the IEnumerable branch, because a string is itself
        // enumerable and would otherwise come out as a list of chars.
        if (a is string s) { sb.Append(Str(s)); return; }
        if (a is int i) { sb.Append(i.ToString(IC)); return; }
        if (a is long l) { sb.Append(l.ToString(IC)); return; }
        if (a is double d) { sb.Append(Real(d)); return; }
        // Lists are written in parentheses with each item passed through Val again, so nested
        // lists and Refs inside lists work; any other type throws.
        if (a is System.Collections.IEnumerable list)
        {
            sb.Append('(');
            bool first = true;
            foreach (var x in list) { if (!first) sb.Append(','); first = false; Val(sb, x); }
            sb.Append(')'); return;
        }
        throw new ArgumentException("giá trị STEP không rõ: " + a);
    }

    /// <summary>6 chữ số thập phân, bỏ số 0 thừa; NaN/vô cùng ghi thành 0.</summary>
    public static string Real(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        // Trailing zeros are trimmed but the dot is kept: 1.5 gives "1.500000" and then "1.5",
        // while 2 gives "2.".
        string s = v.ToString("F6", IC).TrimEnd('0');
        // A small negative value such as -1e-7 rounds to "-0.000000", trims to "-0.", and is
        // written as "0.".
        return s == "-0." ? "0." : s;
    }

    /// <summary>String STEP: ASCII thuần, <c>\</c> và <c>'</c> được escape; ký tự ngoài phạm vi →
    /// \X2\ chạy UCS‑2 hex, cặp surrogate → \X4\ UTF‑32.</summary>
    public static string Str(string s)
    {
        var o = new StringBuilder("'");
        var buf = new List<int>();
        // Buffers consecutive non-printable chars so that one run shares a single \X2\…\X0\ block;
        // é then ñ gives \X2\00E900F1\X0\.
        Action flush = () =>
        {
            if (buf.Count == 0) return;
            o.Append("\\X2\\");
            foreach (int c in buf) o.Append(c.ToString("X4", IC));
            o.Append("\\X0\\");
            buf.Clear();
        };
        s ??= "";
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            // Printable ASCII ends any pending hex run first, which keeps the output in the same
            // order as the input.
            if (ch >= 32 && ch < 127) { flush(); o.Append(ch == '\\' ? "\\\\" : ch == '\'' ? "''" : ch.ToString()); continue; }
            // A high surrogate at the very end has no partner, so it skips this branch and falls
            // into the \X2\ buffer.
            if (char.IsHighSurrogate(ch) && i + 1 < s.Length)
            {
                flush();
                o.Append("\\X4\\").Append(char.ConvertToUtf32(ch, s[i + 1]).ToString("X8", IC)).Append("\\X0\\");
                i++;
                continue;
            }
            buf.Add(ch);
        }
        flush();
        o.Append('\'');
        return o.ToString();
    }

    /// <summary>GUID IFC 22 ký tự, xác định từ khóa, cùng bộ mã GlobalId.</summary>
    public static string Gid(string key)
    {
        byte[] h;
        // The "dalmerix:" prefix is hashed with the key, so equal keys always give equal ids across
        // runs.
        using (var md5 = MD5.Create()) h = md5.ComputeHash(Encoding.UTF8.GetBytes("dalmerix:" + key));
        var c = new char[22];
        for (int i = 0; i < 22; i++)
        {
            int val = 0;
            for (int k = 0; k < 6; k++)
            {
                // Reads the 128 hash bits from least significant upward, bit 0 being the low bit
                // of the last byte; 22 groups of six would need 132 bits.
                int bit = 6 * i + k;
                if (bit >= 128) break;
                int byteIdx = 15 - bit / 8, off = bit % 8;
                if (((h[byteIdx] >> off) & 1) != 0) val |= 1 << k;
            }
            // Filled from the right, so the first character only gets bits 126–127 and is always
            // one of '0' to '3'.
            c[21 - i] = Alphabet[val];
        }
        return new string(c);
    }

    /// <summary>Reference id trỏ entity.</summary>
    public sealed class Ref { public readonly int Id; public Ref(int id) { Id = id; } }
    /// <summary>Enum/logical giá trị.</summary>
    public sealed class En { public readonly string Name; public En(string n) { Name = n; } }
    /// <summary>Loại kép (nested typed value).</summary>
    public sealed class Typed { public readonly string Type; public readonly object? Value; public Typed(string t, object? v) { Type = t; Value = v; } }
}
