/*
 * Loads plot style tables by finding a file by name across several search directories, stripping a
 * "pmzlibcodec" header, inflating the zlib text and parsing its brace-nested key/value lines into
 * entries. CTB tables index entries by ACI number and STB tables by style name; for a few
 * well-known names a hard-coded table is used when no file is read. At render time Lw and Apply
 * let an entry override an object's lineweight and colour, while PlotColor and Gray supply palette
 * and luma helpers. Get caches loaded tables by path plus last-write time, SearchDirs scans the
 * Autodesk AppData tree only once, and both of these shared structures are guarded by the same
 * lock.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace Dalmerix.Studio;

/// Bảng kiểu in (văn bản gói trong "pmzlibcodec" + nén zlib ở đầu tệp nhị phân).
/// CTB = 255 màu ACI; STB = kiểu đặt tên. Dò trong thư mục bản vẽ + thư mục cấu hình.
public sealed class PlotStyleTable
{
    public string Name = "", Description = "";
    public string? Path;
    public bool IsCtb = true;
    /// <summary>
    /// Has 256 slots so the array index equals the ACI number: Parse maps style key 0 to slot 1 and
    /// key 254 to slot 255, and slot 0 is never filled.
    /// </summary>
    public readonly PlotStyleEntry?[] Aci = new PlotStyleEntry[256];
    /// <summary>
    /// Named keeps STB entries in ascending style-key order, while byName maps each entry's local
    /// name, or its name if the local name is empty, case-insensitively; the first entry with a
    /// given name wins.
    /// </summary>
    public readonly List<PlotStyleEntry> Named = new();
    private readonly Dictionary<string, PlotStyleEntry> byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unless Parse builds a custom table, this is the DefaultLw array itself, shared by every such
    /// table, not a copy.
    /// </summary>
    public double[] LwTable = DefaultLw;                 // mặc định 27 mục, hoặc custom_lineweight_table

    /// Bảng bề rộng nét mặc định (mm: 0.00 .. 2.11).
    public static readonly double[] DefaultLw =
    [
        0.00, 0.05, 0.09, 0.10, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30, 0.35, 0.40, 0.45,
        0.50, 0.53, 0.60, 0.65, 0.70, 0.80, 0.90, 1.00, 1.06, 1.20, 1.40, 1.58, 2.00, 2.11
    ];

    /// Bảng màu in theo số màu ACI 0..255 (RGB).
    public static readonly int[] PlotPalette =
    [
        0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0x000000,
        0x808080, 0xDCDCDC, 0xFF0000, 0xFF7F7F, 0xDD0000, 0xDD6E6E, 0xB80000, 0xB85C5C,
        0x950000, 0x954A4A, 0x720000, 0x723939, 0xFF3F00, 0xFF9F7F, 0xDD3700, 0xDD8A6E,
        0xB82E00, 0xB8735C, 0x952500, 0x955D4A, 0x721C00, 0x724739, 0xFF7F00, 0xFFBF7F,
        0xDD6E00, 0xDDA56E, 0xB85C00, 0xB88A5C, 0x954A00, 0x95704A, 0x723900, 0x725639,
        0xFFBF00, 0xFFDF7F, 0xDDA500, 0xDDC16E, 0xB88A00, 0xB8A15C, 0x957000, 0x95834A,
        0x725600, 0x726439, 0xFFFF00, 0xFFFF7F, 0xDDDD00, 0xDDDD6E, 0xB8B800, 0xB8B85C,
        0x959500, 0x95954A, 0x727200, 0x727239, 0xBFFF00, 0xDFFF7F, 0xA5DD00, 0xC1DD6E,
        0x8AB800, 0xA1B85C, 0x709500, 0x83954A, 0x567200, 0x647239, 0x7FFF00, 0xBFFF7F,
        0x6EDD00, 0xA5DD6E, 0x5CB800, 0x8AB85C, 0x4A9500, 0x70954A, 0x397200, 0x567239,
        0x3FFF00, 0x9FFF7F, 0x37DD00, 0x8ADD6E, 0x2EB800, 0x73B85C, 0x259500, 0x5D954A,
        0x1C7200, 0x477239, 0x00FF00, 0x7FFF7F, 0x00DD00, 0x6EDD6E, 0x00B800, 0x5CB85C,
        0x009500, 0x4A954A, 0x007200, 0x397239, 0x00FF3F, 0x7FFF9F, 0x00DD37, 0x6EDD8A,
        0x00B82E, 0x5CB873, 0x009525, 0x4A955D, 0x00721C, 0x397247, 0x00FF7F, 0x7FFFBF,
        0x00DD6E, 0x6EDDA5, 0x00B85C, 0x5CB88A, 0x00954A, 0x4A9570, 0x007239, 0x397256,
        0x00FFBF, 0x7FFFDF, 0x00DDA5, 0x6EDDC1, 0x00B88A, 0x5CB8A1, 0x009570, 0x4A9583,
        0x007256, 0x397264, 0x00FFFF, 0x7FFFFF, 0x00DDDD, 0x6EDDDD, 0x00B8B8, 0x5CB8B8,
        0x009595, 0x4A9595, 0x007272, 0x397272, 0x00BFFF, 0x7FDFFF, 0x00A5DD, 0x6EC1DD,
        0x008AB8, 0x5CA1B8, 0x007095, 0x4A8395, 0x005672, 0x396472, 0x007FFF, 0x7FBFFF,
        0x006EDD, 0x6EA5DD, 0x005CB8, 0x5C8AB8, 0x004A95, 0x4A7095, 0x003972, 0x395672,
        0x003FFF, 0x7F9FFF, 0x0037DD, 0x6E8ADD, 0x002EB8, 0x5C73B8, 0x002595, 0x4A5D95,
        0x001C72, 0x394772, 0x0000FF, 0x7F7FFF, 0x0000DD, 0x6E6EDD, 0x0000B8, 0x5C5CB8,
        0x000095, 0x4A4A95, 0x000072, 0x393972, 0x3F00FF, 0x9F7FFF, 0x3700DD, 0x8A6EDD,
        0x2E00B8, 0x735CB8, 0x250095, 0x5D4A95, 0x1C0072, 0x473972, 0x7F00FF, 0xBF7FFF,
        0x6E00DD, 0xA56EDD, 0x5C00B8, 0x8A5CB8, 0x4A0095, 0x704A95, 0x390072, 0x563972,
        0xBF00FF, 0xDF7FFF, 0xA500DD, 0xC16EDD, 0x8A00B8, 0xA15CB8, 0x700095, 0x834A95,
        0x560072, 0x643972, 0xFF00FF, 0xFF7FFF, 0xDD00DD, 0xDD6EDD, 0xB800B8, 0xB85CB8,
        0x950095, 0x954A95, 0x720072, 0x723972, 0xFF00BF, 0xFF7FDF, 0xDD00A5, 0xDD6EC1,
        0xB8008A, 0xB85CA1, 0x950070, 0x954A83, 0x720056, 0x723964, 0xFF007F, 0xFF7FBF,
        0xDD006E, 0xDD6EA5, 0xB8005C, 0xB85C8A, 0x95004A, 0x954A70, 0x720039, 0x723956,
        0xFF003F, 0xFF7F9F, 0xDD0037, 0xDD6E8A, 0xB8002E, 0xB85C73, 0x950025, 0x954A5D,
        0x72001C, 0x723947, 0x545454, 0x767676, 0x989898, 0xBABABA, 0xDBDBDB, 0xFAFAFA
    ];

    /// <summary>
    /// Also quoted in Get's not-found message as a place to copy table files to.
    /// </summary>
    public static string? UserDir =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "DalmerixStudio", "PlotStyles");

    /// <summary>
    /// A null name or an unknown name gives null, so callers fall back to the object's own
    /// settings.
    /// </summary>
    public PlotStyleEntry? ByName(string? n) => n != null && byName.TryGetValue(n, out var e) ? e : null;

    /// Bề rộng nét thắng từ kiểu in (lw là enum = chỉ số bảng tùy biến + 1).
    public float Lw(PlotStyleEntry? e, float objLw)
    {
        // A Lineweight of 0 or less means the style does not override, so the object's value is
        // returned. Otherwise the value is one-based: a Lineweight of 9 reads LwTable[8], which is
        // 0.25 mm with the default table. An index beyond the table also falls back to objLw.
        if (e == null || e.Lineweight <= 0) return objLw;
        int i = e.Lineweight - 1;
        return i >= 0 && i < LwTable.Length ? (float)LwTable[i] : objLw;
    }

    /// Áp kiểu in lên màu đã xác định; Screen = độ đậm % (trộn về trắng).
    public static SKColor Apply(PlotStyleEntry? e, SKColor obj)
    {
        // Steps run in a fixed order: own colour first, then grayscale, then screening. Screening
        // must come last so that it fades the colour that is actually printed.
        if (e == null) return obj;
        var col = obj;
        if (e.OwnColor)
        {
            // Only the low 24 bits reach the RGB bytes, so an extra high byte is ignored:
            // 0xFF000000 gives black. The object's alpha is kept.
            uint c = (uint)e.Color;                          // AcCm24: byte cao = 0
            col = new SKColor((byte)(c >> 16), (byte)(c >> 8), (byte)c, obj.Alpha);
        }

        // Policy bit value 2 selects grayscale, which both built-in grayscale (3) and monochrome
        // (5) set.
        if ((e.ColorPolicy & 2) != 0)
        {
            byte y = Gray(col);                              // QuantizeRGBToLuma
            col = new SKColor(y, y, y, col.Alpha);
        }

        // Screen 100 or more leaves the colour unchanged, and a negative value clamps to 0, which
        // gives white. For example, Screen 50 on pure red gives t = 0.5, so green becomes
        // Round(255 - 255 * 0.5) = 128 and the result is (255, 128, 128).
        if (e.Screen < 100)
        {
            double t = Math.Max(0, e.Screen) / 100.0;        // độ đậm %, trộn về trắng
            Func<byte, byte> sc = v => (byte)Math.Round(255 - (255 - v) * t);
            col = new SKColor(sc(col.Red), sc(col.Green), sc(col.Blue), col.Alpha);
        }

        return col;
    }

    /// Màu in thường theo số màu ACI: tra bảng ACI chuẩn (AutoCAD).
    public static SKColor PlotColor(int aci, byte alpha)
    {
        // Any ACI outside 1..255, including 0, gives black. Only the low 24 bits of the palette
        // entry become RGB.
        int c = aci is >= 1 and <= 255 ? PlotPalette[aci] : 0;
        return new SKColor((byte)(c >> 16), (byte)(c >> 8), (byte)c, alpha);
    }

    /// <summary>
    /// Uses the Rec. 601 luma weights, clamped to a byte. For example, pure red gives Round(76.245)
    /// = 76.
    /// </summary>
    public static byte Gray(SKColor c)
        => (byte)Math.Max(0, Math.Min(255,
               Math.Round(0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue)));

    public static PlotStyleTable Load(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        // Parse receives the bare file name, and the full path is stored afterwards.
        var t = Parse(Text(raw), System.IO.Path.GetFileName(path));
        t.Path = path;
        // This correction can only turn IsCtb off. It applies when the parsed flag disagrees with
        // the ".ctb" extension and "STBVER" appears in the first 64 raw bytes.
        if (t.IsCtb != path.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase) &&
            Encoding.ASCII.GetString(raw, 0, Math.Min(64, raw.Length)).Contains("STBVER", StringComparison.Ordinal))
            t.IsCtb = false;
        return t;
    }

    /// Bóc "pmzlibcodec" + zlib ở đầu tệp → văn bản. Magic được dò trong
    /// 4096 byte đầu; sau magic là 12 byte kích thước rồi tới dữ liệu nén.
    public static string Text(byte[] b)
    {
        // The magic is searched for only at start offsets below 4096 by IndexOf. The 12 bytes
        // after it are skipped, and the zoff + 2 check requires at least a two-byte zlib header
        // before decompression is tried.
        byte[] magic = Encoding.ASCII.GetBytes("pmzlibcodec");
        int start = IndexOf(b, magic);
        if (start < 0) throw new InvalidDataException("không phải tệp bảng kiểu in (thiếu pmzlibcodec)");
        int zoff = start + magic.Length + 12;                // bỏ size nén + size gốc
        if (zoff + 2 > b.Length) throw new InvalidDataException("tệp bảng kiểu in cụt");
        using var ms = new MemoryStream(b, zoff, b.Length - zoff);
        using var z = new ZLibStream(ms, CompressionMode.Decompress);
        using var out_ = new MemoryStream();
        z.CopyTo(out_);
        // Latin-1 maps every byte to exactly one char, so no input byte makes decoding fail.
        return Encoding.Latin1.GetString(out_.ToArray());
    }

    private static int IndexOf(byte[] b, byte[] m)
    {
        // A plain byte-by-byte scan that stops at the first full match or after 4096 start
        // positions, whichever comes first.
        for (int i = 0; i + m.Length <= b.Length && i < 4096; i++)
        {
            int k = 0;
            while (k < m.Length && b[i + k] == m[k]) k++;
            if (k == m.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// A block node has Kids set and an empty Value, while a leaf has Kids null. Parse relies on
    /// that difference to skip non-block children of plot_style.
    /// </summary>
    private sealed class Node
    {
        public string Key = "", Value = "";
        public List<Node>? Kids;
    }

    /// Cây "key = value" / "key { ... }".
    private static List<Node> Tree(string text)
    {
        // The stack holds the parent lists of the open blocks. A "}" with nothing open is ignored,
        // and blocks that are never closed simply stay attached where they began.
        var root = new List<Node>();
        var stack = new Stack<List<Node>>();
        var cur = root;
        foreach (var raw in text.Split('\n'))
        {
            string ln = raw.TrimEnd('\r').Trim();
            if (ln.Length == 0) continue;
            if (ln == "}") { if (stack.Count > 0) cur = stack.Pop(); continue; }
            int eq = ln.IndexOf('=');
            // A line ending in "{" opens a block unless an "=" comes before the brace. For
            // example, "plot_style{" opens a block, but "text=a{" becomes a leaf whose value is
            // "a{".
            if (ln.EndsWith("{") && !(eq >= 0 && eq <= ln.Length - 2 && ln.IndexOf('{') >= eq))
            {
                var n = new Node { Key = ln[..^1].Trim(), Kids = new List<Node>() };
                cur.Add(n);
                stack.Push(cur);
                cur = n.Kids;
                continue;
            }
            // Any other line without "=" is dropped silently.
            if (eq >= 0)
            {
                // The key is trimmed, but the value keeps any space right after "=". Only one
                // leading quote and one trailing quote are removed, and each only if present.
                string val = ln[(eq + 1)..];
                if (val.StartsWith("\"")) val = val[1..];
                if (val.EndsWith("\"")) val = val[..^1];
                cur.Add(new Node { Key = ln[..eq].Trim(), Value = val });
            }
        }

        return root;
    }

    /// <summary>
    /// A missing node or an unparsable value yields def. The number is read as a long and then
    /// narrowed to int, which keeps the low 32 bits.
    /// </summary>
    private static int Int(Node? n, int def)
        => n != null && long.TryParse(n.Value, NumberStyles.Integer, CI, out long v) ? (int)v : def;

    /// <summary>
    /// Returns the first child whose key matches case-insensitively, or null for a null list.
    /// </summary>
    private static Node? Kid(List<Node>? l, string k)
        => l?.FirstOrDefault(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase));

    public static PlotStyleTable Parse(string text, string name)
    {
        var root = Tree(text);
        // IsCtb is true unless aci_table_available reads FALSE in any case, so a table without
        // that key is treated as CTB.
        var t = new PlotStyleTable { Name = name ?? "", Description = Kid(root, "description")?.Value ?? "", IsCtb = !string.Equals(Kid(root, "aci_table_available")?.Value, "FALSE", StringComparison.OrdinalIgnoreCase) };
        var lwt = Kid(root, "custom_lineweight_table");
        if (lwt?.Kids != null && lwt.Kids.Count > 0)
        {
            int max = -1;
            var pairs = new Dictionary<int, double>();
            foreach (var kv in lwt.Kids)
            {
                int idx;
                // Only the leading number of a value is taken, so trailing text after it is
                // ignored. Keys that are not integers or fall outside 0..999 are skipped, and a
                // repeated key keeps its last value.
                var mm = System.Text.RegularExpressions.Regex.Match(kv.Value ?? "", @"^\s*[-+]?\d*\.?\d+(?:[eE][-+]?\d+)?");
                if (!int.TryParse(kv.Key, NumberStyles.Integer, CI, out idx) || !mm.Success ||
                    !double.TryParse(mm.Value, NumberStyles.Float, CI, out double mmv) || idx < 0 || idx >= 1000) continue;
                pairs[idx] = mmv;
                max = Math.Max(max, idx);
            }

            if (max >= 0)
            {
                // Gaps are filled from DefaultLw and are 0 beyond it. For example, keys 0 and 30
                // give 31 slots, where slots 1..26 are defaults and 27..29 are 0.
                t.LwTable = new double[max + 1];
                for (int i = 0; i <= max; i++)
                    t.LwTable[i] = pairs.ContainsKey(i) ? pairs[i] : i < DefaultLw.Length ? DefaultLw[i] : 0;
            }
        }

        var ps = Kid(root, "plot_style");
        // A table without a plot_style block is rejected outright instead of yielding an empty
        // table.
        if (ps?.Kids == null) throw new InvalidDataException("bảng kiểu in không có plot_style");
        var tmp = new List<KeyValuePair<int, PlotStyleEntry>>();
        foreach (var n in ps.Kids)
        {
            // Only block children whose keys parse as integers become entries. Their integer keys
            // decide the order and the ACI slot.
            if (n.Kids == null || !int.TryParse(n.Key, NumberStyles.Integer, CI, out int i)) continue;
            var e = new PlotStyleEntry
            {
                Name = Kid(n.Kids, "name")?.Value ?? "",
                LocalName = Kid(n.Kids, "localized_name")?.Value ?? "",
                Description = Kid(n.Kids, "description")?.Value ?? "",
                Color = Int(Kid(n.Kids, "color"), -1),
                ColorPolicy = Int(Kid(n.Kids, "color_policy"), 1),
                Screen = Int(Kid(n.Kids, "screen"), 100),
                Linetype = Int(Kid(n.Kids, "linetype"), 31),
                Lineweight = Int(Kid(n.Kids, "lineweight"), 0),
                FillStyle = Int(Kid(n.Kids, "fill_style"), 73),
                EndStyle = Int(Kid(n.Kids, "end_style"), 4),
                JoinStyle = Int(Kid(n.Kids, "join_style"), 5),
                AdaptiveLinetype = !string.Equals(Kid(n.Kids, "adaptive_linetype")?.Value, "FALSE", StringComparison.OrdinalIgnoreCase)
            };
            // PatternSize is set only when the value parses, and otherwise keeps the entry's own
            // default.
            if (double.TryParse(Kid(n.Kids, "linepattern_size")?.Value, NumberStyles.Float, CI, out double ps2)) e.PatternSize = ps2;
            tmp.Add(new KeyValuePair<int, PlotStyleEntry>(i, e));
        }

        // OrderBy is stable, so entries with equal keys stay in file order. In a CTB the later one
        // overwrites the slot; in an STB both are listed, but byName keeps the first.
        foreach (var kv in tmp.OrderBy(x => x.Key))
        {
            if (t.IsCtb)
            {
                // Keys 255 and above, and negative keys, have no slot and are dropped.
                if (kv.Key >= 0 && kv.Key < 255) t.Aci[kv.Key + 1] = kv.Value;
            }
            else
            {
                t.Named.Add(kv.Value);
                string nm = kv.Value.LocalName.Length > 0 ? kv.Value.LocalName : kv.Value.Name;
                if (!t.byName.ContainsKey(nm)) t.byName[nm] = kv.Value;
            }
        }

        // An STB always ends up with a "Normal" style at index 0 of Named, adding a default one if
        // the file had none.
        if (!t.IsCtb && t.ByName("Normal") == null)
        {
            var nn = new PlotStyleEntry { Name = "Normal", LocalName = "Normal" };
            t.Named.Insert(0, nn);
            t.byName["Normal"] = nn;
        }

        return t;
    }

    // ---- kiểu in cài sẵn AutoCAD (khi không đọc được tệp) ----

    /// Bảng dựng cứng theo thiết lập cài sẵn AutoCAD.
    /// null nếu không biết (*.pc3 tùy máy in, *.stb trừ acad/monochrome).
    public static PlotStyleTable? BuiltIn(string name)
    {
        // Matching is case-insensitive through lowercasing, while the table keeps the caller's
        // original spelling as its Name.
        string n = (name ?? "").Trim().ToLowerInvariant();
        if (n.EndsWith(".ctb"))
        {
            var t = new PlotStyleTable { Name = name, IsCtb = true };
            int ct = 1, screen = 100;
            int aciColor = -1;                // -1 → giữ màu đối tượng
            if (n == "monochrome.ctb") { ct = 5; aciColor = unchecked((int)0xFF000000); }   // in đen
            else if (n == "grayscale.ctb") ct = 3;
            else if (n.StartsWith("screening ") && n.EndsWith("%.ctb"))
            {
                // "screening " is 10 characters and "%.ctb" is 5, so "screening 50%.ctb" yields
                // "50". A non-numeric middle part means the name is unknown and gives null.
                if (!int.TryParse(n[10..^5], NumberStyles.Integer, CI, out screen)) return null;
            }
            else if (n != "acad.ctb") return null;

            // Every ACI slot from 1 to 255 gets the same colour, policy and screen, and slot 0
            // stays null as in parsed tables.
            for (int i = 1; i <= 255; i++)
                t.Aci[i] = new PlotStyleEntry
                {
                    Name = "Color_" + i, LocalName = "Color_" + i,
                    Color = aciColor, ColorPolicy = ct, Screen = screen
                };
            return t;
        }
        if (n == "acad.stb" || n == "monochrome.stb")
        {
            var t = new PlotStyleTable { Name = name, IsCtb = false };
            t.Named.Add(new PlotStyleEntry { Name = "Normal", LocalName = "Normal" });
            t.Named.Add(n == "monochrome.stb"
                ? new PlotStyleEntry { Name = "Style_1", LocalName = "Style 1", Color = unchecked((int)0xFF000000), ColorPolicy = 5 }
                : new PlotStyleEntry { Name = "Style_1", LocalName = "Style 1" });
            // Keys are local names, so the second style is found as "Style 1", with a space.
            foreach (var e in t.Named) t.byName[e.LocalName] = e;
            return t;
        }
        return null;
    }

    // ---- dò tệp ----

    /// Thư mục dò: bản vẽ → --plotstyles → kiểu in người dùng → PlotStyles cạnh chương trình → Autodesk.
    public static string? ExtraDir = null;
    /// <summary>
    /// Filled once per process, lazily and under gate, and never refreshed. An exception part-way
    /// leaves whatever was collected so far.
    /// </summary>
    private static List<string>? autoDirs;
    private static readonly object gate = new();
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public static List<string> SearchDirs(string? dwgDir = null)
    {
        var dirs = new List<string>();
        void Add(string? d)
        {
            // A directory is added only if it exists at call time and is not already listed,
            // compared case-insensitively. The order of calls therefore sets the search priority.
            if (!string.IsNullOrEmpty(d) && Directory.Exists(d) && !dirs.Any(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase)))
                dirs.Add(d);
        }

        Add(dwgDir);                       // thư mục bản vẽ
        Add(ExtraDir);                     // --plotstyles
        Add(UserDir);
        try { Add(System.IO.Path.Combine(AppContext.BaseDirectory, "PlotStyles")); } catch { }

        lock (gate)
        {
            if (autoDirs == null)
            {
                autoDirs = new List<string>();
                try
                {
                    // A breadth-first walk from AppData\Autodesk that collects folders named "Plot
                    // Styles" without descending into them. Other folders are expanded only while
                    // the depth is below 6, folders whose names start with "." are skipped, and
                    // unreadable folders are passed over.
                    var q = new Queue<KeyValuePair<string, int>>();
                    string ad = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
                    if (Directory.Exists(ad)) q.Enqueue(new KeyValuePair<string, int>(ad, 0));
                    while (q.Count > 0)
                    {
                        var kv = q.Dequeue();
                        string d = kv.Key;
                        if (string.Equals(System.IO.Path.GetFileName(d), "Plot Styles", StringComparison.OrdinalIgnoreCase))
                            autoDirs.Add(d);
                        else if (kv.Value < 6)
                        {
                            string[] subs;
                            try { subs = Directory.GetDirectories(d); } catch { continue; }
                            foreach (var s in subs)
                                if (!System.IO.Path.GetFileName(s).StartsWith(".")) q.Enqueue(new KeyValuePair<string, int>(s, kv.Value + 1));
                        }
                    }

                    // Sorted in reverse case-insensitive order, so paths that are lexically larger
                    // are searched first.
                    autoDirs = autoDirs.OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                }
                catch { }
            }

            foreach (var d in autoDirs) Add(d);
        }

        return dirs;
    }

    /// Tìm tệp theo tên trong các thư mục dò.
    public static string? Find(string? name, string? dwgDir = null)
    {
        // XrefCache.FileNameOf supplies fn, the part joined to each search directory. A rooted
        // path that exists is returned before any search.
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = XrefCache.NativePath(name.Trim());
        string fn = XrefCache.FileNameOf(name);
        try { if (System.IO.Path.IsPathRooted(name) && File.Exists(name)) return name; } catch { }
        foreach (var d in SearchDirs(dwgDir))
        {
            string p = System.IO.Path.Combine(d, fn);
            if (File.Exists(p)) return p;
            try
            {
                // If the exact path is missing, a directory listing matched case-insensitively
                // still finds the file on case-sensitive file systems.
                var alt = Directory.GetFiles(d, "*" + System.IO.Path.GetExtension(fn))
                                  .FirstOrDefault(f => string.Equals(System.IO.Path.GetFileName(f), fn, StringComparison.OrdinalIgnoreCase));
                if (alt != null) return alt;
            }
            catch { }
        }

        return null;
    }

    /// Tải bảng: tìm tệp theo tên trong các thư mục dò; không đọc được thì
    /// dùng bảng cài sẵn. null + lý do nếu không dò ra.
    public static PlotStyleTable? Get(string? name, string? dwgDir, out string? why)
    {
        why = null;
        if (string.IsNullOrWhiteSpace(name)) { why = "bản vẽ không chọn bảng kiểu in"; return null; }
        var path = Find(name, dwgDir);
        if (path != null)
        {
            // The key includes the last-write ticks, so a file edited on disk is loaded again
            // under a new key. Older entries stay in the cache.
            string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            // The lock covers only the dictionary. Two callers may load the same file at once, and
            // the last one stored wins.
            lock (gate) { if (cache.TryGetValue(key, out var hit)) return hit; }
            try { var t = Load(path); lock (gate) cache[key] = t; return t; }
            catch (Exception e) { why = $"không đọc được {path}: {e.Message}"; }
        }

        // The built-in fallback is also used when the file was found but failed to load. In that
        // case the table is returned while why still holds the load error.
        var builtIn = BuiltIn(XrefCache.FileNameOf(name.Trim()));
        if (builtIn != null) return builtIn;
        // ??= keeps an earlier load error instead of replacing it with the not-found message.
        why ??= $"không tìm thấy tệp {XrefCache.FileNameOf(name.Trim())} (chép vào {UserDir} hoặc thư mục bản vẽ)";
        return null;
    }

    /// <summary>
    /// Keys compare case-insensitively, like the paths they contain.
    /// </summary>
    private static readonly Dictionary<string, PlotStyleTable> cache = new(StringComparer.OrdinalIgnoreCase);

    public static List<string> Available(string? dwgDir = null)
    {
        // The six built-in names are always offered. The set collapses names that differ only in
        // case, keeping whichever spelling was added first.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
        { "monochrome.ctb", "acad.ctb", "Grayscale.ctb", "Screening 50%.ctb", "acad.stb", "monochrome.stb" };
        foreach (var d in SearchDirs(dwgDir))
        {
            try
            {
                foreach (var f in Directory.GetFiles(d))
                {
                    string x = System.IO.Path.GetExtension(f);
                    // Only .ctb and .stb files are listed, by bare file name, so the same name
                    // found in two directories appears once.
                    if (x.Equals(".ctb", StringComparison.OrdinalIgnoreCase) || x.Equals(".stb", StringComparison.OrdinalIgnoreCase))
                        set.Add(System.IO.Path.GetFileName(f));
                }
            }
            catch { }
        }

        return set.ToList();
    }
}
