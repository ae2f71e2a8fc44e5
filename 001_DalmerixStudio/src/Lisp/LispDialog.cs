/*
 * Holds the runtime state of one dialog built from a resolved DCL tree. Build walks Root once,
 * registers each keyed tile in ByKey and Tiles, and seeds Values, Lists, Disabled and Actions from
 * its attributes. It also ties radio buttons to their host. Root must be set before Build runs,
 * and Node then reads these maps. WidthPx and HeightPx turn width, height and aspect_ratio
 * attributes into pixels using CharW and CharH.
 */
using System.Globalization;

namespace Dalmerix.Studio.Lisp;

/// <summary>
/// Cau truc hop thoai: duyet cay DCL, lap ban do key → gia tri
/// (set_tile/get_tile/mode_tile/action_tile/start_list/add_list/set_image/…).
/// </summary>
public sealed class LispDialog
{
    public string Name = "";
    public string Title = "";
    public DclNode Root = null!;
    public readonly List<DclNode> Tiles = new();                          // widget
    /// <summary>
    /// Keys are case-sensitive here, unlike attribute names in DclNode.
    /// </summary>
    public readonly Dictionary<string, DclNode> ByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each radio_button key to its host's key, or to a generated #radioN name when the host
    /// has no key.
    /// </summary>
    public readonly Dictionary<string, string> RadioGroup = new(StringComparer.Ordinal);
    /// <summary>
    /// Tile values kept as strings; Build sets toggles and radio buttons to 0 or 1, and sets a
    /// popup_list that has items to 0.
    /// </summary>
    public readonly Dictionary<string, string> Values = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<string>> Lists = new(StringComparer.Ordinal);
    public readonly HashSet<string> Disabled = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<int[]>> Images = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Actions = new(StringComparer.Ordinal);  // action_tile: key → LISP
    public readonly Dictionary<string, object?> Data = new(StringComparer.Ordinal);
    public readonly List<DlgOp> Pending = new();
    public string? DefaultAction;
    public int Status = -1;
    public int X = -1, Y = -1;
    public string? Focus;
    public bool Done;
    public bool Showing;
    internal string? CurKey;                 // widget gan kich ban action_tile hien tai
    internal Exception? Error;               // loi LISP vua xay

    /// <summary>key (tile) -> ket qua gui ve</summary>
    public Func<string, string, int, int, int, IDictionary<string, string>, List<DlgOp>>? Fire;

    // ---------------- tra cuu ----------------

    /// <summary>Khung chua radio_button</summary>
    public static bool IsRadioHost(string t) => t.EndsWith("radio_row", StringComparison.Ordinal)
                                                || t.EndsWith("radio_column", StringComparison.Ordinal);

    /// <summary>
    /// Radio hosts count as inputs because Build stores the selected button's key under the host
    /// key.
    /// </summary>
    public static bool IsInput(string t) => t == "edit_box" || t == "popup_list" || t == "list_box"
                                            || t == "toggle" || t == "radio_button" || t == "slider" || IsRadioHost(t);
    /// <summary>
    /// Returns null for a null or unknown key instead of throwing.
    /// </summary>
    public DclNode? Node(string key) => key != null && ByKey.TryGetValue(key, out var n) ? n : null;
    public const double CharW = 7, CharH = 15;      // mot o chu trong he toa do hop thoai

    /// <summary>
    /// seq numbers keyless radio groups in walk order, so the first one is #radio1.
    /// </summary>
    internal void Build()
    {
        int seq = 0;

        void Walk(DclNode n, string? grp)
        {
            if (IsRadioHost(n.Type))
            {
                grp = n.Key != "" ? n.Key : "#radio" + (++seq);
                if (n.Key != "") Add(n);
                var cur = n.Get("value");
                // With no value on the host, the first radio_button whose value is 1 is selected;
                // e.g. kids a (value 0) and b (value 1) give cur = b.
                if (cur == "") cur = n.Kids.Where(k => k.Type == "radio_button" && k.Get("value") == "1").Select(k => k.Key).FirstOrDefault() ?? "";
                if (n.Key != "") Values[n.Key] = cur;
                foreach (var k in n.Kids)
                {
                    if (k.Type == "radio_button" && k.Key != "")
                    {
                        RadioGroup[k.Key] = grp!;
                        // Setting the chosen button to 1 before Walk reaches it means Add keeps
                        // that 1, since Add only fills keys not yet in Values.
                        if (cur != "" && k.Key == cur) Values[k.Key] = "1";
                    }
                    Walk(k, grp);
                }
                return;
            }

            // The dialog node itself is never registered, even when it has a key.
            if (n.Key != "" && n.Type != "dialog") Add(n);
            foreach (var k in n.Kids) Walk(k, grp);
        }
        Walk(Root, null);
    }

    void Add(DclNode n)
    {
        // The first tile with a key wins; later duplicates are not registered.
        if (ByKey.ContainsKey(n.Key)) return;
        ByKey[n.Key] = n;
        Tiles.Add(n);
        if (!Values.ContainsKey(n.Key))
        {
            string? v = n.Get("value", null!);
            v ??= n.Type switch
            {
                "toggle" or "radio_button" => "0",
                "text" or "text_part" => n.Label,
                "slider" => ((int)n.Num("min_value", 0)).ToString(CultureInfo.InvariantCulture),
                _ => "",
            };
            Values[n.Key] = v;
        }
        // Items are split on newlines, which Tokenize produces from \n escapes in the list string.
        if (n.Has("list")) Lists[n.Key] = n.Get("list", "").Split('\n').ToList();
        // A popup_list with items but no value starts on the first item, index 0.
        if (n.Type == "popup_list" && Values[n.Key] == "" && Lists.TryGetValue(n.Key, out var l0) && l0.Count > 0)
            Values[n.Key] = "0";
        if (string.Equals(n.Get("is_enabled"), "false", StringComparison.OrdinalIgnoreCase)) Disabled.Add(n.Key);
        if (n.Has("action")) Actions[n.Key] = n.Get("action");
    }

    // ---------------- kich thuoc ----------------

    /// <summary>kich thuoc pixel tu width/height/aspect_ratio.</summary>
    public int WidthPx(DclNode n)
    {
        double w = n.Num("width", 0), h = n.Num("height", 0), r = n.Num("aspect_ratio", 0);
        // With only height and aspect_ratio, width is height*15*ratio, e.g. 4*15*2 = 120 px.
        if (w <= 0 && h > 0 && r > 0) return (int)Math.Round(h * CharH * r);
        // With no usable width, 10 characters are assumed: 10*7 = 70 px; width 20 gives 140 px.
        return (int)Math.Round((w > 0 ? w : 10) * CharW);
    }
    public int HeightPx(DclNode n)
    {
        double w = n.Num("width", 0), h = n.Num("height", 0), r = n.Num("aspect_ratio", 0);
        // With only width and aspect_ratio, height is width*7/ratio, e.g. 10*7/0.5 = 140 px.
        if (h <= 0 && w > 0 && r > 0) return (int)Math.Round(w * CharW / r);
        // A missing height defaults to 4 rows: 4*15 = 60 px.
        return (int)Math.Round((h > 0 ? h : 4) * CharH);
    }
}
