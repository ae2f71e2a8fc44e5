using System.Globalization;
using System.Text;
using ACadSharp;

namespace Dalmerix.Studio.Lisp;

/// <summary>Ký hiệu LISP: một đối tượng cho mỗi tên trong một LispVm; giá trị toàn cục, ràng buộc động.</summary>
public sealed class Sym
{
    public readonly string Name;
    public object? Value;
    public bool Bound;
    public Sym(string name) { Name = name; }
    public override string ToString() => Name;
}

/// <summary>Ô cons: danh sách là chuỗi Cons kết thúc bằng null (nil).</summary>
public sealed class Cons
{
    public object? Car, Cdr;
    public Cons(object? car, object? cdr) { Car = car; Cdr = cdr; }
    public override string ToString() => LispFmt.Str(this, true);
}

/// <summary>Hàm do chương trình LISP định nghĩa (defun / lambda).</summary>
public sealed class Lambda
{
    public string? Name;
    public Sym[] Params = [], Locals = [];
    public object? Body;
    public override string ToString() => "#<USUBR " + (Name ?? "-lambda-") + ">";
}

/// <summary>Hàm có sẵn viết bằng C#.</summary>
public sealed class Builtin
{
    public readonly string Name;
    public readonly LispNative Fn;
    public Builtin(string name, LispNative fn) { Name = name; Fn = fn; }
    public override string ToString() => "#<SUBR " + Name + ">";
}

/// <summary>Lỗi LISP: chuyển tới *error* và vl-catch-all-apply.</summary>
public class LispError : Exception { public LispError(string message) : base(message) { } }

/// <summary>Huỷ chạy LISP (Esc, exit, quit).</summary>
public class LispCancel : Exception { public LispCancel(string message) : base(message) { } }

/// <summary>Tên thực thể (ENAME) trỏ tới một đối tượng bản vẽ.</summary>
public sealed class Ename
{
    public readonly CadObject Obj;
    public Ename(CadObject obj) { Obj = obj; }
    public override string ToString() => "<Entity name: " + Obj.Handle.ToString("x") + ">";
}

/// <summary>Tập chọn (PICKSET).</summary>
public sealed class PickSet
{
    public readonly List<CadObject> Items = new();
    public override string ToString() => "<Selection set: " + Items.Count + ">";
}

/// <summary>Tệp mở bằng open: đọc qua R hoặc ghi qua W.</summary>
public sealed class LispFile
{
    public StreamReader? R;
    public StreamWriter? W;
    public string Path = "";
    public override string ToString() => "#<file \"" + Path + "\">";
}

/// <summary>In giá trị LISP như princ (quote=false) hoặc prin1 (quote=true).</summary>
public static class LispFmt
{
    public static string Str(object? o, bool quote)
    {
        var sb = new StringBuilder();
        Write(sb, o, quote);
        return sb.ToString();
    }

    static void Write(StringBuilder sb, object? o, bool quote)
    {
        switch (o)
        {
            case null: sb.Append("nil"); break;
            case string s: if (quote) Quoted(sb, s); else sb.Append(s); break;
            case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
            case double d: sb.Append(Real(d)); break;
            case Cons c:
                sb.Append('(');
                object? n = c;
                for (bool first = true; n is Cons x; n = x.Cdr, first = false)
                {
                    if (!first) sb.Append(' ');
                    Write(sb, x.Car, quote);
                }
                if (n != null) { sb.Append(" . "); Write(sb, n, quote); }
                sb.Append(')');
                break;
            default: sb.Append(o.ToString()); break;
        }
    }

    /// <summary>Số thực: 6 chữ số có nghĩa, luôn có phần thập phân (5.0, 3.14159, 1.0e+20).</summary>
    static string Real(double d)
    {
        if (double.IsNaN(d)) return "1.#QNAN";
        if (double.IsInfinity(d)) return d > 0 ? "1.#INF" : "-1.#INF";
        var s = d.ToString("G6", CultureInfo.InvariantCulture);
        int e = s.IndexOf('E');
        string man = e < 0 ? s : s[..e], exp = e < 0 ? "" : "e" + s[(e + 1)..];
        if (!man.Contains('.')) man += ".0";
        return man + exp;
    }

    static void Quoted(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char ch in s)
            sb.Append(ch switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", '\x1b' => "\\e", _ => ch.ToString() });
        sb.Append('"');
    }
}

/// <summary>Đọc mã nguồn LISP thành cây cons: ký hiệu viết hoa, 'x → (QUOTE x), chú thích ; và ;| |;.</summary>
public sealed class LispReader
{
    readonly LispVm vm;
    readonly string src;
    int pos;

    public LispReader(LispVm vm, string src) { this.vm = vm; this.src = src ?? ""; }

    public static IEnumerable<object?> ReadAll(LispVm vm, string code)
    {
        var r = new LispReader(vm, code);
        while (r.More()) yield return r.Read();
    }

    /// <summary>True while another expression follows (after blanks and comments).</summary>
    public bool More() { Skip(); return pos < src.Length; }

    public object? Read()
    {
        Skip();
        if (pos >= src.Length) throw new LispError("malformed list on input");
        char ch = src[pos];
        if (ch == '(') { pos++; return ReadList(); }
        if (ch == ')') { pos++; return Read(); }   // a stray ')' is skipped
        if (ch == '\'') { pos++; return new Cons(vm.Quote, new Cons(Read(), null)); }
        if (ch == '"') { pos++; return ReadString(); }
        int start = pos;
        while (pos < src.Length && !char.IsWhiteSpace(src[pos]) && src[pos] is not ('(' or ')' or '\'' or '"' or ';')) pos++;
        return Atom(vm, src[start..pos]);
    }

    object? ReadList()
    {
        var items = new List<object?>();
        object? tail = null;
        while (true)
        {
            Skip();
            if (pos >= src.Length) throw new LispError("malformed list on input");
            if (src[pos] == ')') { pos++; break; }
            if (src[pos] == '.' && pos + 1 < src.Length && (char.IsWhiteSpace(src[pos + 1]) || src[pos + 1] is '(' or ')' or '"'))
            {
                pos++;
                tail = Read();
                Skip();
                if (pos < src.Length && src[pos] == ')') pos++;
                break;
            }
            items.Add(Read());
        }
        object? r = tail;
        for (int i = items.Count - 1; i >= 0; i--) r = new Cons(items[i], r);
        return r;
    }

    string ReadString()
    {
        var sb = new StringBuilder();
        while (pos < src.Length && src[pos] != '"')
        {
            char ch = src[pos++];
            if (ch != '\\' || pos >= src.Length) { sb.Append(ch); continue; }
            char e = src[pos++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'e': sb.Append('\x1b'); break;
                case >= '0' and <= '7':
                    int v = e - '0';
                    for (int k = 0; k < 2 && pos < src.Length && src[pos] is >= '0' and <= '7'; k++) v = v * 8 + src[pos++] - '0';
                    sb.Append((char)v); break;
                default: sb.Append(e); break;
            }
        }
        pos++;  // closing quote
        return sb.ToString();
    }

    void Skip()
    {
        while (pos < src.Length)
        {
            if (char.IsWhiteSpace(src[pos])) { pos++; continue; }
            if (src[pos] != ';') return;
            if (pos + 1 < src.Length && src[pos + 1] == '|')
            {
                int end = src.IndexOf("|;", pos + 2, StringComparison.Ordinal);
                pos = end < 0 ? src.Length : end + 2;
            }
            else while (pos < src.Length && src[pos] != '\n') pos++;
        }
    }

    /// <summary>Một nguyên tử: số nguyên (32 bit; tràn thành số thực), số thực, nil, hoặc ký hiệu viết hoa.</summary>
    public static object? Atom(LispVm vm, string t)
    {
        if (int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i)) return i;
        if (t.Any(char.IsDigit) && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        var u = t.ToUpperInvariant();
        return u == "NIL" ? null : vm.Intern(u);
    }
}
