/*
 * Reads DCL dialog text into a tree of nodes and expands references to named templates into plain
 * widgets. Tokenize splits the text into punctuation, bare words and quoted strings that carry a
 * leading Q mark. Parse and Body then walk those tokens through the shared tok/pos cursor with
 * Next, Peek and Skip. Top-level "name : type" definitions go into Defs, together with definitions
 * from included files. Resolve later turns a node whose type names a definition or a built-in
 * button group into a tree of base widget types. DlgOp records one dialog operation, with optional
 * list items or image data.
 */
using System.Text;

namespace Dalmerix.Studio.Lisp;

/// <summary>mot phan tu DCL trong cay (gan nhu toan cuc)</summary>
public sealed class DclNode
{
    public string Type = "";                     // dialog, text, button, edit_box, ok_cancel, …
    public string Name = "";                     // toan cuc (widget toan cuc chi co ten)
    /// <summary>
    /// Keys compare ignoring case, so label= and LABEL= reach the same entry; a later assignment of
    /// the same attribute replaces the earlier one.
    /// </summary>
    public Dictionary<string, string> Attr = new(StringComparer.OrdinalIgnoreCase);
    public List<DclNode> Kids = new();
    /// <summary>
    /// Returns fb only when the attribute is absent; a present but empty value comes back empty,
    /// not as fb.
    /// </summary>
    public string Get(string k, string fb = "") => Attr.TryGetValue(k, out var v) ? v : fb;
    public string Key => Get("key");
    public string Label => Get("label");
    /// <summary>
    /// Only the text true, in any case, counts; a missing attribute, yes or 1 all give false.
    /// </summary>
    public bool Flag(string k) => string.Equals(Get(k), "true", StringComparison.OrdinalIgnoreCase);
    public bool Has(string k) => Attr.ContainsKey(k);
    /// <summary>
    /// Parses with invariant culture, so 1.5 reads the same on any locale; a missing or unparsable
    /// value gives fb, e.g. width=abc with fb 0 yields 0.
    /// </summary>
    public double Num(string k, double fb) => double.TryParse(Get(k), System.Globalization.NumberStyles.Float,
                                                              System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fb;
    /// <summary>
    /// Deep copy of attributes and every child, so Resolve can overlay attributes on a copy without
    /// changing the definition stored in Defs.
    /// </summary>
    public DclNode Clone()
    {
        var c = new DclNode { Type = Type, Name = Name, Attr = new Dictionary<string, string>(Attr, StringComparer.OrdinalIgnoreCase) };
        foreach (var k in Kids) c.Kids.Add(k.Clone());
        return c;
    }
    /// <summary>
    /// Pre-order depth-first walk that yields the node itself first, then each subtree in child
    /// order.
    /// </summary>
    public IEnumerable<DclNode> All()
    {
        yield return this;
        foreach (var k in Kids)
            foreach (var x in k.All()) yield return x;
    }
    public override string ToString() => Type + (Key != "" ? " key=" + Key : "") + (Label != "" ? " \"" + Label + "\"" : "");
}

/// <summary>
/// Cay widget DCL.
/// <see cref="Parse"/> giu CO CAU truc de VE: moi thuoc tinh cua <c>row/column</c>
/// (fixed_width, alignment, …) va ca widget vo ten deu song trong cay.
/// </summary>
public sealed class DclFile
{
    /// <summary>
    /// Within one file, a later definition with the same name replaces the earlier one, while
    /// definitions from an include are only added when the name is still free.
    /// </summary>
    public readonly Dictionary<string, DclNode> Defs = new(StringComparer.OrdinalIgnoreCase);
    public string Path = "";

    /// <summary>widget co ban cua AutoCAD (khong resolve tiep)</summary>
    public static readonly HashSet<string> BaseTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dialog","row","column","boxed_row","boxed_column","radio_row","radio_column","boxed_radio_row","boxed_radio_column",
        "edit_box","text","button","toggle","popup_list","list_box","image","image_button","radio_button","spacer",
        "slider","paragraph","text_part","concatenation"
    };

    public static DclFile Load(string path) => Load(path, 0);
    /// <summary>
    /// Parses a file using its own folder as the base for relative includes, and records its path;
    /// depth counts include nesting.
    /// </summary>
    private static DclFile Load(string path, int depth)
    {
        var f = Parse(LispLib.ReadText(path), System.IO.Path.GetDirectoryName(path), depth);
        f.Path = path;
        return f;
    }

    /// <summary>
    /// Tokenize puts this in front of quoted text so that a string such as ":" is not taken for
    /// punctuation; Val strips it again.
    /// </summary>
    const char Q = '\x01';

    /// <summary>Nap DCL nhung con SONG CAU TRUC LONG (dung cho giao dien).</summary>
    public static DclFile Parse(string text, string? dir = null, int depth = 0)
    {
        var f = new DclFile { tok = Tokenize(text) };
        while (f.pos < f.tok.Count)
        {
            var t = f.Next();
            // The included name is a string token; depth 8 ends include chains, including a file
            // that includes itself, and names ending in base.dcl or acad.dcl are skipped without
            // loading.
            if (t == "@include")
            {
                var inc = Val(f.Next()); f.Skip(";");
                if (depth >= 8 || inc.EndsWith("base.dcl", StringComparison.OrdinalIgnoreCase)
                               || inc.EndsWith("acad.dcl", StringComparison.OrdinalIgnoreCase)) continue;
                string? p = null;
                // Looks beside the current file first, then falls back to LispLib.FindFile; a
                // lookup that throws just leaves p null.
                try { p = dir != null && System.IO.File.Exists(System.IO.Path.Combine(dir, inc)) ? System.IO.Path.Combine(dir, inc) : LispLib.FindFile(inc); }
                catch { }
                if (p != null && System.IO.File.Exists(p))
                {
                    try
                    {
                        var sub = Load(p, depth + 1);
                        // Definitions already present win over same-named ones from the include; a
                        // file that fails to load is ignored.
                        foreach (var kv in sub.Defs) if (!f.Defs.ContainsKey(kv.Key)) f.Defs[kv.Key] = kv.Value;
                    }
                    catch { }
                }
                continue;
            }
            // Stray punctuation at top level is skipped; any other token not followed by ':' is
            // dropped as the loop moves on.
            if (t == ";" || t == "}" || t == "{") continue;
            if (f.Peek(0) == ":")
            {
                f.Next();                  // ':'
                var def = new DclNode { Name = Val(t), Type = Val(f.Next()) };
                // A definition without a body, as in name : type;, keeps no attributes or
                // children.
                if (f.Peek(0) == "{") { f.Next(); f.Body(def); } else f.Skip(";");
                f.Defs[def.Name] = def;
            }
        }
        // The token list is released after parsing, so Next, Peek and Body must not be called on a
        // finished DclFile.
        f.tok = null;
        return f;
    }

    List<string>? tok;                       // chi de nap xong; token bat dau bang \x01 la CHUOI
    int pos;

    /// <summary>
    /// Past the end, Next and Peek return an empty string instead of throwing, so truncated input
    /// simply ends the loops.
    /// </summary>
    string Next() => pos < tok!.Count ? tok[pos++] : "";
    string Peek(int a) => pos + a < tok!.Count ? tok[pos + a] : "";
    /// <summary>
    /// Consumes s only if it is next, so a missing semicolon is tolerated.
    /// </summary>
    void Skip(string s) { if (Peek(0) == s) pos++; }
    static bool IsStr(string t) => t.Length > 0 && t[0] == Q;
    static string Val(string t) => IsStr(t) ? t.Substring(1) : t;

    /// <summary>
    /// Reads tokens into n until the matching '}' or the end of input, recursing for nested
    /// widgets; the token after the current one decides which branch applies.
    /// </summary>
    void Body(DclNode n)
    {
        while (pos < tok!.Count)
        {
            var t = Next();
            if (t == "}") return;
            if (t == ";") continue;
            if (t == ":")                              // widget long vao
            {
                var c = new DclNode { Type = Val(Next()) };
                if (Peek(0) == "{") { Next(); Body(c); } else Skip(";");
                n.Kids.Add(c);
                continue;
            }
            if (Peek(0) == "=")                        // thuoc tinh
            {
                Next();
                var v = Next();
                // The string mark is stripped from the value, so width = 10 and width = "10" store
                // the same text; a repeated key overwrites the earlier one.
                n.Attr[Val(t)] = Val(v);
                Skip(";");
                continue;
            }
            if (Peek(0) == ":")                        // widget dat ten
            {
                Next();
                var c = new DclNode { Name = Val(t), Type = Val(Next()) };
                if (Peek(0) == "{") { Next(); Body(c); } else Skip(";");
                n.Kids.Add(c);
                continue;
            }
            // A lone string or an extra '{' is skipped; any other bare word, such as ok_cancel in
            // ok_cancel;, becomes an unnamed child typed by that word for Resolve to expand.
            if (IsStr(t) || t == "{") continue;
            n.Kids.Add(new DclNode { Type = t });
            Skip(";");
        }
    }

    /// <summary>
    /// Comments and whitespace vanish, each of { } : ; = becomes its own token, and quoted text
    /// becomes one token prefixed with Q.
    /// </summary>
    static List<string> Tokenize(string s)
    {
        var tok = new List<string>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }

            if (c == '/' && i + 1 < n && s[i + 1] == '/') { while (i < n && s[i] != '\n') i++; continue; }
            // An unclosed block comment swallows the rest of the text.
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }

            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < n && s[i] != '"')
                {
                    // Backslash escapes: n, t and r become control characters, and any other
                    // escaped character, such as a quote or a backslash, is kept literally.
                    if (s[i] == '\\' && i + 1 < n)
                    {
                        char e = s[i + 1];
                        sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
                        i += 2;
                    }
                    else sb.Append(s[i++]);
                }
                // Steps past the closing quote; an unterminated string runs to the end of the
                // input and is still added.
                i++;
                tok.Add(Q + sb.ToString());
                continue;
            }
            if ("{}:;=".IndexOf(c) >= 0) { tok.Add(c.ToString()); i++; continue; }

            int st = i;
            // A bare word ends at whitespace, punctuation, a quote or a comment start, so
            // key=value splits into key, = and value.
            while (i < n && !char.IsWhiteSpace(s[i]) && "{}:;=\"".IndexOf(s[i]) < 0
                         && !(s[i] == '/' && i + 1 < n && (s[i + 1] == '/' || s[i + 1] == '*'))) i++;
            tok.Add(s.Substring(st, i - st));
        }
        return tok;
    }

    // ---------- resolve: dua mot nut/khach co ban ra tu kho pelroro nghia ----------
    public DclNode? Resolve(DclNode n, int depth = 0)
    {
        // Deep or cyclic references stop after 40 levels and return the node unresolved.
        if (depth > 40) return n;
        DclNode? de = null;
        if (!BaseTypes.Contains(n.Type))
        {
            // A definition is resolved and then cloned, so the stored template never changes; d !=
            // n keeps a definition from expanding itself, and types with no definition try
            // Standard.
            if (Defs.TryGetValue(n.Type, out var d) && d != n) de = Resolve(d, depth + 1)!.Clone();
            else de = Standard(n.Type);
        }
        if (de != null)
        {
            foreach (var kv in n.Attr) de.Attr[kv.Key] = kv.Value;   // attr cua widget ghi de attr cua khuon
            // Children of the using node are appended after the template's own children.
            foreach (var k in n.Kids) de.Kids.Add(Resolve(k, depth + 1)!);
            if (n.Name != "") de.Name = n.Name;
            return de;
        }
        // Nodes of base type, and unknown types with no template, are copied with a lower-case
        // type.
        var node = new DclNode { Type = n.Type.ToLowerInvariant(), Name = n.Name, Attr = new Dictionary<string, string>(n.Attr, StringComparer.OrdinalIgnoreCase) };
        foreach (var k in n.Kids)
        {
            var r = Resolve(k, depth + 1);
            // A child that resolves to an unknown type with no children is dropped, e.g. a
            // reference to an undefined tile or to default_dcl_settings.
            if (r != null && (BaseTypes.Contains(r.Type) || r.Kids.Count > 0)) node.Kids.Add(r);
        }
        return node;
    }

    /// <summary>
    /// Builds a node from alternating key and value arguments; an odd trailing key is ignored.
    /// </summary>
    static DclNode N(string type, params string[] kv)
    {
        var n = new DclNode { Type = type };
        for (int i = 0; i + 1 < kv.Length; i += 2) n.Attr[kv[i]] = kv[i + 1];
        return n;
    }
    /// <summary>
    /// cancelToo lets ok_only make its single button act as cancel as well.
    /// </summary>
    static DclNode Ok(bool cancelToo) => N("button", "key", "accept", "label", "  Đồng ý  ", "is_default", "true", "fixed_width", "true", "width", "10", "is_cancel", cancelToo ? "true" : "false");
    static DclNode Cancel() => N("button", "key", "cancel", "label", "  Hủy  ", "is_cancel", "true", "fixed_width", "true", "width", "10");
    static DclNode Help() => N("button", "key", "help", "label", "Trợ giúp…", "fixed_width", "true", "width", "10");
    static DclNode Info() => N("button", "key", "info", "label", "Thông tin…", "fixed_width", "true", "width", "10");
    static DclNode Row(params DclNode[] kids)
    {
        var r = N("row", "fixed_width", "true", "alignment", "centered");
        r.Kids.AddRange(kids);
        return r;
    }
    static DclNode Err() => N("text", "key", "error", "label", "", "is_error_tile", "true");

    /// <summary>
    /// Built-in widget groups, used when a type is neither a base type nor defined in Defs; null
    /// means no expansion.
    /// </summary>
    static DclNode? Standard(string t)
    {
        switch (t.ToLowerInvariant())
        {
            case "ok_only": return Row(Ok(true));
            case "ok_cancel": return Row(Ok(false), Cancel());
            case "ok_cancel_help": return Row(Ok(false), Cancel(), Help());
            case "ok_cancel_help_info": return Row(Ok(false), Cancel(), Help(), Info());
            case "ok_cancel_err": { var c = N("column"); c.Kids.Add(Row(Ok(false), Cancel())); c.Kids.Add(Err()); return c; }
            case "ok_cancel_help_errtile": { var c = N("column"); c.Kids.Add(Row(Ok(false), Cancel(), Help())); c.Kids.Add(Err()); return c; }
            case "errtile": return Err();
            case "ok_button": return Ok(false);
            case "cancel_button": return Cancel();
            case "help_button": return Help();
            case "info_button": return Info();
            case "default_button": return N("button", "is_default", "true");
            case "retirement_button": return N("button", "fixed_width", "true", "width", "10", "alignment", "centered");
            case "spacer_0": return N("spacer", "width", "0", "height", "0");
            case "spacer_1": return N("spacer", "width", "1", "height", "1");
            case "image_block": return N("image", "is_tab_stop", "false");
            case "edit_box12":
            case "edit12_box": return N("edit_box", "edit_width", "12", "edit_limit", "12");
            case "default_dcl_settings": return null;
        }
        return null;
    }
}

/// <summary>mot op tao hop thoai (duoc tra ve tu Visual LISP)</summary>
public sealed class DlgOp
{
    public char Kind;
    public string Key = "", Value = "";
    public List<string>? Items;
    public List<int[]>? Image;
    /// <summary>
    /// Shows only the counts of Items and Image, not their contents.
    /// </summary>
    public override string ToString() => Kind + " " + Key + " " + Value + (Items != null ? " [" + Items.Count + "]" : "") + (Image != null ? " {" + Image.Count + "}" : "");
}
