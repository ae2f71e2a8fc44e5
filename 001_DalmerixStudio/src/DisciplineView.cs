using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Khung xem theo bộ môn (như View Template): mỗi khung quyết định từng lớp Hiện (0) / Ẩn (1) / Mờ
/// nửa tông (2) theo bộ môn của lớp. Bộ môn của lớp: gán tay, bộ quy tắc dự án, quy tắc lớp Dalmerix
/// (KT-, KC-, DN-, DH-), tên lớp, chữ trên lớp, XREF chứa lớp, rồi bộ môn của tệp. Phần gán tay và
/// phần sửa từng khung lưu trong bản vẽ (XRecord LORLEFEN_BOMON), có hoàn tác; khung nhìn Layout
/// mang bộ môn (XData) thì đóng băng các lớp ẩn ở khung đó.
/// </summary>
public static class DisciplineView
{
    public const string App = "LORLEFEN_BOMON";
    public const int Visible = 0, Hidden = 1, Half = 2;

    public sealed class View
    {
        public readonly string Key, Group, Name;
        public View(string key, string group, string name) { Key = key; Group = group; Name = name; }
    }

    /// <summary>Bộ môn của một lớp và vì sao; Code null = lớp Dalmerix (theo quy tắc riêng).</summary>
    public sealed class Info
    {
        public string Code, Reason;
        public bool Unknown;
    }

    /// <summary>Bộ quy tắc tên lớp: mẫu (* ? đại diện) → bộ môn, mẫu đầu tiên khớp thắng.</summary>
    public sealed class RuleSet
    {
        public string Name;
        public bool BuiltIn;
        public List<KeyValuePair<string, string>> Rules = new();
    }

    /// <summary>Phần tính sẵn cho một bản vẽ: lớp Dalmerix, số đối tượng Mô hình theo lớp, phạm vi vẽ.</summary>
    public sealed class Prepared
    {
        public HashSet<string> Dalmerix;
        public Dictionary<string, int> Counts;
        public int Total;
        /// <summary>Phạm vi x0 y0 x1 y1 của cả bản vẽ (người dùng điền lần đầu; rỗng = không có).</summary>
        public double[] Ext;
        internal long Stamp;

        /// <summary>Bản dùng cho một phiên hộp thoại: chung số đếm, phạm vi riêng.</summary>
        public Prepared ForSession() => new() { Dalmerix = Dalmerix, Counts = Counts, Total = Total, Ext = Ext, Stamp = Stamp };
    }

    public static readonly View[] Views =
    {
        new("T", "T", "Tất cả"),
        new("KT", "KT", "Kiến trúc"), new("CUA", "KT", "Cửa"), new("XAY", "KT", "Xây"), new("TRAN", "KT", "Trần"), new("SAN", "KT", "Sàn"),
        new("KC", "KC", "Kết cấu"), new("NOILUC", "KC", "Nội lực"), new("KIEMTHEP", "KC", "Kiểm thép"),
        new("DN", "DN", "Điện nước"), new("DIEN", "DN", "Điện"), new("CAP", "DN", "Cấp nước"), new("THOAT", "DN", "Thoát nước"), new("DH", "DN", "Điều hòa"),
    };

    /// <summary>Bộ môn gán được cho lớp ("" = tự động).</summary>
    public static readonly string[] ClassCodes = { "", "AN", "KT", "KT.TAG", "KT.FURN", "KT.CEIL", "KT.FLOOR", "KT.LVL", "KC", "D", "C", "T", "W", "H", "N" };
    /// <summary>Bộ môn gán được cho cả tệp ("" = tự động theo tên tệp).</summary>
    public static readonly string[] FileCodes = { "", "KT", "KC", "D", "C", "T", "W", "H", "N" };

    /// <summary>Gọi (lớp, bộ môn, chữ) mỗi khi chữ trên một lớp quyết định bộ môn của lớp đó.</summary>
    public static Action<string, string, string> SigDump;

    public static int IndexOf(string key)
    {
        for (int i = 0; i < Views.Length; i++)
            if (string.Equals(Views[i].Key, key, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Khung chính của nhóm (T, KT, KC, DN); -1 khi không có.</summary>
    public static int MainView(string group)
    {
        int i = IndexOf(group);
        return i >= 0 && Views[i].Group == Views[i].Key ? i : -1;
    }

    public static string GroupName(string g) => g switch
    {
        "KT" => "Kiến trúc", "KC" => "Kết cấu", "DN" => "Điện nước", "T" => "Tất cả", _ => g ?? ""
    };

    /// <summary>Tên khung: khung con kèm tên nhóm ("Kiến trúc ▸ Trần").</summary>
    public static string Title(int i)
    {
        if (i < 0 || i >= Views.Length) i = 0;
        var v = Views[i];
        return v.Key == v.Group ? v.Name : GroupName(v.Group) + " ▸ " + v.Name;
    }

    public static string ClassName(string code) => code switch
    {
        "" => "Tự động",
        "AN" => "Chung (trục, cao độ chung)",
        "KT" => "Kiến trúc",
        "KT.TAG" => "Kiến trúc — ghi chú, ký hiệu",
        "KT.FURN" => "Kiến trúc — đồ đạc",
        "KT.CEIL" => "Kiến trúc — trần",
        "KT.FLOOR" => "Kiến trúc — sàn",
        "KT.LVL" => "Kiến trúc — cao độ",
        "KC" => "Kết cấu",
        "D" => "Điện",
        "C" => "Cấp nước",
        "T" => "Thoát nước",
        "W" => "Cấp thoát nước",
        "H" => "Điều hòa, thông gió",
        "N" => "Điện nước",
        _ => code ?? ""
    };

    // ─────────────────────────── nhận bộ môn theo tên ───────────────────────────

    /// <summary>Chữ hoa, bỏ dấu tiếng Việt (đ → D).</summary>
    private static string Fold(string s)
    {
        var d = (s ?? "").Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    private static string[] Tokens(string s) => Regex.Split(Fold(s), "[^A-Z0-9]+").Where(t => t.Length > 0).ToArray();

    // File-name words, most specific first: "CTN" (cấp thoát nước) before the single systems.
    private static readonly (string Code, string[] Words)[] FileWords =
    {
        ("W", new[] { "CTN", "CAPTHOATNUOC", "PLUMBING", "NUOC" }),
        ("C", new[] { "CAPNUOC", "CN" }),
        ("T", new[] { "THOATNUOC", "TN" }),
        ("H", new[] { "HVAC", "DH", "DIEUHOA", "ACMV", "THONGGIO" }),
        ("D", new[] { "DIEN", "ELEC", "ELECTRICAL", "DIENNHE", "CHIEUSANG" }),
        ("N", new[] { "DN", "MEP", "DIENNUOC" }),
        ("KC", new[] { "KC", "KETCAU", "STRUCTURE", "STRUCTURAL" }),
        ("KT", new[] { "KT", "HSKT", "KIENTRUC", "ARCHITECTURE", "ARCH" }),
    };

    /// <summary>Bộ môn theo tên tệp bản vẽ (một từ trong tên), null khi không nhận ra.</summary>
    public static string FromFileName(string name)
    {
        var toks = Tokens(Path.GetFileNameWithoutExtension(name ?? ""));
        foreach (var (code, words) in FileWords)
            if (toks.Any(t => words.Contains(t))) return code;
        return null;
    }

    // Discipline letters of layer names in the AIA / NCS style ("A-WALL", "E-LITE").
    private static readonly Dictionary<string, string> Prefixes = new()
    {
        ["A"] = "KT", ["I"] = "KT", ["S"] = "KC", ["E"] = "D", ["P"] = "W", ["M"] = "H", ["AC"] = "H", ["G"] = "AN",
    };

    // Layer-name words: a token equal to, or starting with, the word gives the code.
    private static readonly (string Code, string[] Words)[] LayerWords =
    {
        ("AN", new[] { "TRUC", "TIM", "AXIS", "GRID" }),
        ("KT.FURN", new[] { "NOITHAT", "FURN", "FURNITURE", "THIETBIVS" }),
        ("KT.CEIL", new[] { "TRAN", "CEIL", "CEILING" }),
        ("KT.FLOOR", new[] { "LATSAN", "FLOOR", "GACHSAN" }),
        ("KT.LVL", new[] { "CAODO", "LEVEL" }),
        ("KT.TAG", new[] { "GHICHU", "KYHIEU", "NOTE", "TAG" }),
        ("C", new[] { "CAP", "CAPNUOC", "SUPPLY" }),
        ("T", new[] { "THOAT", "NUOCTHAI", "NUOCMUA", "DRAIN", "SEWER" }),
        ("W", new[] { "NUOC", "PLUMB", "WATER" }),
        ("H", new[] { "HVAC", "DIEUHOA", "ONGGIO", "MIENGGIO", "DUCT" }),
        ("D", new[] { "DIEN", "ELEC", "CHIEUSANG", "OCAM", "CONGTAC", "LIGHTING" }),
        ("KC", new[] { "KETCAU", "BTCT", "MONG", "DAM", "STRUCT", "BEAM", "FOOTING" }),
        ("KT", new[] { "TUONG", "CUA", "WALL", "DOOR", "WINDOW", "KIENTRUC", "LANCAN" }),
    };

    // Words that point to a discipline only inside a file of that discipline: "THEP" is rebar in a
    // structural file but pipe or frame steel elsewhere.
    private static readonly (string Code, string[] Words)[] WeakWords = { ("KC", new[] { "THEP", "STEEL", "COT" }) };

    private static string Match((string Code, string[] Words)[] table, string[] toks)
    {
        foreach (var (code, words) in table)
            foreach (var t in toks)
                foreach (var w in words)
                    if (t == w || (w.Length >= 3 && t.StartsWith(w, StringComparison.Ordinal))) return code;
        return null;
    }

    /// <summary>
    /// Bộ môn theo tên lớp; fileClass là bộ môn của tệp chứa lớp (cho các từ chỉ rõ trong tệp cùng
    /// bộ môn). Null khi tên không nói lên bộ môn.
    /// </summary>
    public static string FromLayerName(string name, string fileClass)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var f = Fold(name);
        int dash = f.IndexOf('-');
        if (dash > 0 && Prefixes.TryGetValue(f[..dash].Trim(), out var pc)) return pc;
        var toks = Tokens(name);
        var code = Match(LayerWords, toks);
        if (code != null) return code;
        var weak = Match(WeakWords, toks);
        return weak != null && weak == fileClass ? weak : null;
    }

    // ─────────────────────────── lớp Dalmerix ───────────────────────────

    private static readonly string[] DalmerixPrefixes = { "KT-", "KC-", "DN-", "DH-" };

    public static bool IsDalmerixLayer(string name)
        => name != null && DalmerixPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lớp do Dalmerix đặt tên (KT-, KC-, DN-, DH-) trong bản vẽ.</summary>
    public static HashSet<string> DalmerixLayers(CadDocument doc)
        => new(doc.Layers.Select(l => l.Name).Where(IsDalmerixLayer), StringComparer.OrdinalIgnoreCase);

    /// <summary>Bản vẽ do Dalmerix dựng: có đối tượng trên lớp Dalmerix.</summary>
    public static bool IsDalmerixDrawing(CadDocument doc)
        => LayerCounts(doc).Any(kv => IsDalmerixLayer(kv.Key) && kv.Value > 0);

    /// <summary>Bộ môn của một lớp Dalmerix theo tên, kèm các lớp kết quả phân tích (KC-NOILUC, KC-KIEMTHEP).</summary>
    private static string DalmerixClass(string name)
    {
        var n = name.ToUpperInvariant();
        if (n.StartsWith("KC-NOILUC")) return "KC.NL";
        if (n.StartsWith("KC-KIEMTHEP")) return "KC.KT";
        if (n.StartsWith("KC-TRUC") || n is "KT-TRUC" or "KT-TENTRUC" or "DN-N-TRUC") return "AN";
        if (n.StartsWith("KC-")) return "KC";
        if (n.StartsWith("DH-") || n.StartsWith("DN-DH")) return "H";
        if (n.StartsWith("DN-D-") || n == "DN-DAUNOI-DIEN") return "D";
        if (n is "DN-N-XI" or "DN-N-MUA" or "DN-N-RUA" or "DN-DAUNOI-NUOCTHAI" or "DN-DAUNOI-NUOCMUA") return "T";
        if (n.StartsWith("DN-N-") || n == "DN-DAUNOI-CAPNUOC") return "C";
        if (n.StartsWith("DN-")) return "N";
        if (n == "KT-SAN") return "KT.FLOOR";
        return Match(LayerWords, Tokens(n[3..])) is string c && c.StartsWith("KT") ? c : "KT";
    }

    // ─────────────────────────── lưu trong bản vẽ ───────────────────────────

    private static List<string> Raw(CadDocument doc)
    {
        var r = new List<string>();
        if (doc?.RootDictionary != null && doc.RootDictionary.TryGetEntry(App, out XRecord xr))
            foreach (var en in xr.Entries) r.Add(Convert.ToString(en.Value, CultureInfo.InvariantCulture) ?? "");
        return r;
    }

    private static void Write(CadDocument doc, List<string> lines)
    {
        if (!doc.RootDictionary.TryGetEntry(App, out XRecord xr))
        {
            xr = new XRecord(App);
            doc.RootDictionary.Add(xr);
        }
        xr.Clear();
        foreach (var ln in lines) xr.CreateEntry(1, ln);
    }

    /// <summary>Bộ môn gán tay: lớp → mã; khóa "*" là bộ môn của tệp. Bản sao, sửa thoải mái.</summary>
    public static Dictionary<string, string> Assigned(CadDocument doc)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Raw(doc).Select(l => l.Split('|')).Where(p => p.Length == 3 && p[0] == "C")) d[p[1]] = p[2];
        return d;
    }

    /// <summary>Phần sửa từng khung: khóa khung → (lớp → 'H' hiện / 'M' mờ / 'A' ẩn). Bản sao.</summary>
    public static Dictionary<string, Dictionary<string, char>> Overrides(CadDocument doc)
    {
        var d = new Dictionary<string, Dictionary<string, char>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Raw(doc).Select(l => l.Split('|')).Where(p => p.Length == 4 && p[0] == "O" && p[3].Length == 1))
        {
            if (!d.TryGetValue(p[1], out var m)) d[p[1]] = m = new(StringComparer.OrdinalIgnoreCase);
            m[p[2]] = p[3][0];
        }
        return d;
    }

    private static List<string> Lines(Dictionary<string, string> cls, Dictionary<string, Dictionary<string, char>> ovs)
        => cls.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => "C|" + kv.Key + "|" + kv.Value)
              .Concat(ovs.SelectMany(v => v.Value.Select(l => "O|" + v.Key + "|" + l.Key + "|" + l.Value))).ToList();

    /// <summary>
    /// Ghi bộ môn gán tay và (khi ovs khác null) phần sửa các khung vào bản vẽ, một bước hoàn tác;
    /// cập nhật lớp đóng băng của khung nhìn Layout mang bộ môn và khung Mô hình. Trả số khung nhìn
    /// Layout đã đổi lớp đóng băng.
    /// </summary>
    public static int SetTemplates(CadEditor ed, Dictionary<string, string> cls, Dictionary<string, Dictionary<string, char>> ovs, string undoName)
    {
        var doc = ed.Doc;
        var old = Raw(doc);
        var now = Lines(cls ?? new(), ovs ?? Overrides(doc));
        var vps = AllViewports(doc).Where(v => KeyOf(v) != null).ToList();
        var frozen0 = vps.Select(v => new List<Layer>(v.FrozenLayers)).ToList();
        int changed = 0;
        ed.RunFn(undoName, () =>
        {
            Write(doc, now);
            changed = Freeze(doc, vps);
            Apply(ed, ed.Discipline);
        }, () =>
        {
            Write(doc, old);
            for (int i = 0; i < vps.Count; i++) vps[i].FrozenLayers = new List<Layer>(frozen0[i]);
            Apply(ed, ed.Discipline);
        }, vps.Cast<Entity>().ToList());
        return changed;
    }

    /// <summary>Thay phần sửa của một khung (map rỗng = về mặc định).</summary>
    public static int SetOverrides(CadEditor ed, string key, Dictionary<string, char> map)
    {
        var ovs = Overrides(ed.Doc);
        if (map == null || map.Count == 0) ovs.Remove(key); else ovs[key] = map;
        return SetTemplates(ed, Assigned(ed.Doc), ovs, "Mẫu bộ môn " + key);
    }

    // ─────────────────────────── bộ môn của tệp, quy tắc ───────────────────────────

    private static string HostFile(CadDocument doc)
    {
        try { return XrefCache.HostPath(doc); } catch { return null; }
    }

    /// <summary>Bộ môn của tệp theo tên tệp.</summary>
    public static string AutoFileClass(CadDocument doc) => FromFileName(HostFile(doc));

    /// <summary>Bộ môn của tệp và căn cứ: gán tay (khóa "*"), hoặc theo tên tệp; null khi không rõ.</summary>
    public static string FileClassWhy(CadDocument doc, Dictionary<string, string> asn, out string hint)
    {
        if (asn != null && asn.TryGetValue("*", out var f) && !string.IsNullOrEmpty(f)) { hint = "gán tay"; return f; }
        var a = AutoFileClass(doc);
        hint = a != null ? "theo tên tệp " + Path.GetFileName(HostFile(doc)) : null;
        return a;
    }

    public static string FileClass(CadDocument doc) => FileClassWhy(doc, Assigned(doc), out _);

    /// <summary>Tệp quy tắc của dự án (bomon.txt cạnh bản vẽ: "mẫu lớp &lt;TAB&gt; bộ môn" mỗi dòng); null khi không có.</summary>
    public static string ProjectRulesPath(CadDocument doc)
    {
        var host = HostFile(doc);
        var dir = string.IsNullOrEmpty(host) ? null : Path.GetDirectoryName(host);
        var p = dir == null ? null : Path.Combine(dir, "bomon.txt");
        return p != null && File.Exists(p) ? p : null;
    }

    private static RuleSet ProjectRules(CadDocument doc)
    {
        var p = ProjectRulesPath(doc);
        if (p == null) return null;
        var rs = new RuleSet { Name = "dự án" };
        foreach (var l in File.ReadAllLines(p).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).Where(c => c.Length >= 2))
            if (ClassCodes.Contains(l[1].Trim())) rs.Rules.Add(new(l[0].Trim(), l[1].Trim()));
        return rs;
    }

    /// <summary>Các bộ quy tắc dựng sẵn.</summary>
    public static List<RuleSet> Library()
    {
        var aia = new RuleSet { Name = "Quốc tế AIA / NCS", BuiltIn = true };
        foreach (var (p, c) in new[] { ("A-*", "KT"), ("I-*", "KT"), ("S-*", "KC"), ("E-*", "D"), ("P-*", "W"), ("M-*", "H"), ("G-*", "AN"), ("C-*", "AN") })
            aia.Rules.Add(new(p, c));
        return new List<RuleSet> { aia };
    }

    private static bool Like(string name, string pattern)
        => Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

    private static string RuleFor(RuleSet set, string name)
        => set?.Rules.FirstOrDefault(r => Like(name, r.Key)).Value;

    /// <summary>Gán theo bộ quy tắc cho các lớp chưa gán tay; trả số lớp được gán.</summary>
    public static int ApplyRules(RuleSet set, IEnumerable<string> names, Dictionary<string, string> asn)
    {
        int n = 0;
        foreach (var name in names)
            if (!asn.ContainsKey(name) && RuleFor(set, name) is string c) { asn[name] = c; n++; }
        return n;
    }

    // ─────────────────────────── phân loại ───────────────────────────

    /// <summary>Số đối tượng Mô hình theo lớp.</summary>
    public static Dictionary<string, int> LayerCounts(CadDocument doc)
    {
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in doc.ModelSpace.Entities)
        {
            var n = e.Layer?.Name ?? "";
            d[n] = d.TryGetValue(n, out int c) ? c + 1 : 1;
        }
        return d;
    }

    /// <summary>Bộ môn theo chữ (TEXT, MTEXT) trên lớp: từ khóa của tên lớp gặp trong chữ.</summary>
    private static Dictionary<string, string> ByContent(CadDocument doc)
    {
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in doc.ModelSpace.Entities.Where(e => e is TextEntity or MText).GroupBy(e => e.Layer?.Name ?? "", StringComparer.OrdinalIgnoreCase))
            foreach (var e in g.Take(50))
            {
                string t = e is TextEntity te ? te.Value : ((MText)e).Value;
                var code = Match(LayerWords, Tokens(t));
                if (code == null || code == "AN") continue;
                r[g.Key] = code;
                SigDump?.Invoke(g.Key, code, t);
                break;
            }
        return r;
    }

    /// <summary>
    /// Giải thích từng lớp: bộ môn và căn cứ. cls: gán tay (null = của bản vẽ); rules: bộ quy tắc
    /// (null = của dự án); pre dùng lại phần tính sẵn.
    /// </summary>
    public static Func<string, Info> Explainer(CadDocument doc, HashSet<string> dalmerix, Dictionary<string, string> cls = null, RuleSet rules = null, Prepared pre = null)
    {
        cls ??= Assigned(doc);
        rules ??= ProjectRules(doc);
        dalmerix ??= pre?.Dalmerix ?? DalmerixLayers(doc);
        string file = FileClassWhy(doc, cls, out var fileHint);
        Dictionary<string, string> content = null;
        return name =>
        {
            name ??= "";
            if (cls.TryGetValue(name, out var g) && !string.IsNullOrEmpty(g)) return new Info { Code = g, Reason = "gán tay" };
            if (RuleFor(rules, name) is string rc) return new Info { Code = rc, Reason = "bộ quy tắc " + rules.Name };
            if (dalmerix.Contains(name)) return new Info { Reason = "lớp Dalmerix" };
            int bar = name.LastIndexOf('|');
            var m = Regex.Match(name, @"^(.*?)\$\d+\$(.*)$");
            if (bar > 0 || m.Success)
            {
                string xf = bar > 0 ? name[..bar] : m.Groups[1].Value, ln = bar > 0 ? name[(bar + 1)..] : m.Groups[2].Value;
                string xc = FromFileName(xf);
                string c = FromLayerName(ln, xc) ?? xc ?? "KT";
                return new Info { Code = c, Reason = (bar > 0 ? "theo XREF " : "lớp mang XREF đã gắn ") + xf + (xc == null ? " (không rõ = nền kiến trúc)" : "") };
            }
            if (FromLayerName(name, file) is string lc) return new Info { Code = lc, Reason = "tên lớp" };
            content ??= ByContent(doc);
            if (content.TryGetValue(name, out var cc)) return new Info { Code = cc, Reason = "nội dung chữ trên lớp" };
            if (file != null) return new Info { Code = file, Reason = "theo tệp (" + fileHint + ")" };
            return new Info { Unknown = true, Reason = "chưa rõ: tên lớp, chữ và tên tệp không nói lên bộ môn" };
        };
    }

    /// <summary>Bộ môn tự nhận của lớp; null = lớp Dalmerix hoặc chưa rõ.</summary>
    public static Func<string, string> Classifier(CadDocument doc, HashSet<string> dalmerix, Dictionary<string, string> cls = null, Prepared pre = null)
    {
        var ex = Explainer(doc, dalmerix, cls, null, pre);
        return name => ex(name).Code;
    }

    /// <summary>Lớp có đối tượng mà chưa rõ bộ môn.</summary>
    public static List<string> UnknownLayers(CadDocument doc)
    {
        var ex = Explainer(doc, DalmerixLayers(doc));
        return LayerCounts(doc).Keys.Where(n => ex(n).Unknown).ToList();
    }

    // ─────────────────────────── trạng thái lớp theo khung ───────────────────────────

    /// <summary>Trạng thái mặc định của một bộ môn trong khung v (không tính phần sửa).</summary>
    private static int StateOf(string view, string code)
    {
        if (code == null) return Visible;
        bool nl = code == "KC.NL", kt = code == "KC.KT";
        // Analysis results show only in their own view.
        if (nl || kt) return view == (nl ? "NOILUC" : "KIEMTHEP") ? Visible : Hidden;
        if (view == "T" || code == "AN") return Visible;
        bool arch = code.StartsWith("KT"), mep = code is "D" or "C" or "T" or "W" or "H" or "N";
        switch (view)
        {
            case "KT": return arch && code is not ("KT.CEIL" or "KT.FLOOR") ? Visible : Hidden;
            case "CUA": case "XAY": return code == "KT" ? Visible : code is "KT.TAG" or "KT.LVL" or "KC" ? Half : Hidden;
            case "TRAN": return code == "KT.CEIL" ? Visible : code is "KT" or "KC" ? Half : Hidden;
            case "SAN": return code is "KT.FLOOR" or "KT.LVL" ? Visible : code is "KT" or "KC" ? Half : Hidden;
            case "KC": case "NOILUC": case "KIEMTHEP": return code == "KC" ? Visible : code is "KT" or "KT.LVL" ? Half : Hidden;
            case "DN": return mep ? Visible : code is "KT" or "KC" ? Half : Hidden;
            case "DIEN": return code is "D" or "N" ? Visible : code is "KT" or "KT.CEIL" ? Half : Hidden;
            case "CAP": return code is "C" or "W" or "N" ? Visible : code == "KT" ? Half : Hidden;
            case "THOAT": return code is "T" or "W" or "N" ? Visible : code == "KT" ? Half : Hidden;
            case "DH": return code is "H" or "N" ? Visible : code is "KT" or "KT.CEIL" ? Half : Hidden;
        }
        return Visible;
    }

    /// <summary>Trạng thái mặc định của từng lớp trong khung i (cls: bộ môn gán, null = của bản vẽ).</summary>
    public static Func<string, int> DefaultState(CadDocument doc, int i, Dictionary<string, string> cls, Prepared pre = null)
    {
        string view = Views[Math.Clamp(i, 0, Views.Length - 1)].Key;
        var ex = Explainer(doc, null, cls, null, pre);
        var memo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        return name =>
        {
            name ??= "";
            if (memo.TryGetValue(name, out int s)) return s;
            var inf = ex(name);
            string code = inf.Code ?? (inf.Unknown ? null : DalmerixClass(name));
            return memo[name] = StateOf(view, code);
        };
    }

    /// <summary>Trạng thái từng lớp trong khung i: phần sửa của khung, rồi mặc định (asg: bộ môn gán thay cho của bản vẽ).</summary>
    public static Func<string, int> State(CadDocument doc, int i, Dictionary<string, string> asg = null, Prepared pre = null)
    {
        var def = DefaultState(doc, i, asg, pre);
        Overrides(doc).TryGetValue(Views[Math.Clamp(i, 0, Views.Length - 1)].Key, out var ov);
        return name => ov != null && ov.TryGetValue(name ?? "", out char c) ? (c == 'H' ? Visible : c == 'A' ? Hidden : Half) : def(name);
    }

    // ─────────────────────────── tính sẵn ───────────────────────────

    private static readonly ConditionalWeakTable<CadDocument, Prepared> atOpen = new();
    private static readonly ConditionalWeakTable<CadEditor, Prepared> byEditor = new();

    public static Prepared Prepare(CadDocument doc)
    {
        var counts = LayerCounts(doc);
        return new Prepared { Dalmerix = DalmerixLayers(doc), Counts = counts, Total = counts.Values.Sum() };
    }

    /// <summary>Tính sẵn lúc mở bản vẽ (chạy song song với dựng cảnh).</summary>
    public static void Precompute(CadDocument doc) => atOpen.AddOrUpdate(doc, Prepare(doc));

    /// <summary>Phần tính sẵn của bản vẽ đang sửa; tính lại khi bản vẽ đổi (EditStamp).</summary>
    public static Prepared PreparedFor(CadEditor ed)
    {
        if (byEditor.TryGetValue(ed, out var p) && p.Stamp == ed.EditStamp) return p;
        if (ed.EditStamp == 0 && atOpen.TryGetValue(ed.Doc, out var o)) p = o;
        else p = Prepare(ed.Doc);
        p.Stamp = ed.EditStamp;
        byEditor.AddOrUpdate(ed, p);
        return p;
    }

    // ─────────────────────────── khung Mô hình ───────────────────────────

    /// <summary>Đổi khung xem của Mô hình sang khung i (chỉ cách xem, không sửa bản vẽ).</summary>
    public static void Apply(CadEditor ed, int i)
    {
        i = Math.Clamp(i, 0, Views.Length - 1);
        ed.Discipline = i;
        if (ed.ModelCs == null) return;
        ed.ModelCs.ViewLayer = State(ed.Doc, i, null, PreparedFor(ed));
        ed.ModelCs.SyncLayers();
        ed.Redraw();   // the window redraws and its discipline button follows, also for the typed BOMON
    }

    /// <summary>
    /// Lớp làm việc khi đổi từ khung prev sang khung i: lớp hiện hành còn hiện thì giữ (null); không
    /// thì lớp hiện có nhiều đối tượng nhất của khung i trở thành lớp hiện hành.
    /// </summary>
    public static Layer WorkLayer(CadEditor ed, int prev, int i)
    {
        if (prev == i) return null;
        var st = State(ed.Doc, i, null, PreparedFor(ed));
        var cur = ed.CurrentLayer;
        if (cur != null && st(cur.Name) == Visible) return null;
        var best = PreparedFor(ed).Counts.Where(kv => st(kv.Key) == Visible).OrderByDescending(kv => kv.Value)
            .Select(kv => ed.Doc.Layers.TryGetValue(kv.Key, out Layer l) ? l : null).FirstOrDefault(l => l != null);
        if (best != null) ed.CurrentLayer = best;
        return best;
    }

    // ─────────────────────────── khung nhìn Layout ───────────────────────────

    public static IEnumerable<Viewport> AllViewports(CadDocument doc)
        => doc.Layouts.Where(l => l.AssociatedBlock != null && l.AssociatedBlock != doc.ModelSpace)
                      .SelectMany(l => l.AssociatedBlock.Entities.OfType<Viewport>());

    /// <summary>Khóa bộ môn gắn trên khung nhìn; null khi chưa gắn.</summary>
    public static string KeyOf(Viewport vp)
        => Kx.Values(vp, App).OfType<string>().FirstOrDefault(k => IndexOf(k) >= 0);

    /// <summary>Trạng thái lớp của khung nhìn mang bộ môn; null khi chưa gắn.</summary>
    public static Func<string, int> ForViewport(Viewport vp)
        => KeyOf(vp) is string k && vp.Document != null ? State(vp.Document, IndexOf(k)) : null;

    /// <summary>Đóng băng ở mỗi khung nhìn các lớp ẩn theo bộ môn của nó; trả số khung nhìn đã đổi.</summary>
    private static int Freeze(CadDocument doc, List<Viewport> vps)
    {
        int n = 0;
        foreach (var vp in vps)
        {
            var st = ForViewport(vp);
            if (st == null) continue;
            var want = doc.Layers.Where(l => st(l.Name) == Hidden).ToList();
            if (want.Select(l => l.Name).OrderBy(x => x).SequenceEqual(vp.FrozenLayers.Select(l => l.Name).OrderBy(x => x))) continue;
            vp.FrozenLayers = want;
            n++;
        }
        return n;
    }

    /// <summary>Gắn bộ môn key cho các khung nhìn Layout và đóng băng lớp theo nó (một bước hoàn tác).</summary>
    public static void TagViewports(CadEditor ed, List<Viewport> vps, string key)
    {
        var old = vps.Select(v => (Key: KeyOf(v), Frozen: new List<Layer>(v.FrozenLayers))).ToList();
        ed.RunFn("Gắn bộ môn " + key, () =>
        {
            foreach (var v in vps) Kx.Set(v, App, key);
            Freeze(ed.Doc, vps);
        }, () =>
        {
            for (int i = 0; i < vps.Count; i++)
            {
                if (old[i].Key == null) Kx.Remove(vps[i], App); else Kx.Set(vps[i], App, old[i].Key);
                vps[i].FrozenLayers = old[i].Frozen;
            }
        }, vps.Cast<Entity>().ToList());
    }

    /// <summary>
    /// Nhóm bộ môn của một tờ (KT, KC, DN; "T" = chung / không rõ): theo khung nhìn mang bộ môn của
    /// Layout, rồi theo tên tệp, tên tờ, tiêu đề tờ.
    /// </summary>
    public static string SheetGroup(CadDocument doc, Layout layout, string name, string title, string fileName)
    {
        if (doc != null && layout?.AssociatedBlock != null)
        {
            var g = layout.AssociatedBlock.Entities.OfType<Viewport>().Select(KeyOf).Where(k => k != null)
                .GroupBy(k => Views[IndexOf(k)].Group).OrderByDescending(x => x.Count()).FirstOrDefault();
            if (g != null && g.Key != "T") return g.Key;
        }
        foreach (var s in new[] { fileName, name, title })
            if (FromFileName(s) is string c) return c is "KT" or "KC" ? c : "DN";
        return "T";
    }
}
