/*
 * Converts text written for legacy Vietnamese fonts into Unicode. EncOf picks the encoding from a
 * font file or face name. ToUnicode then uses one of two methods: a one-to-one character table for
 * TCVN3, or composition of a vowel with the mark cell after it for VNI. The upper TCVN3 variant is
 * upper-cased at the end.
 */
using System.Text;

namespace Dalmerix.Studio;

// Convert legacy Vietnamese font text (TCVN3 / VNI) → Unicode, for display.
public static class VnLegacy
{
    const char Acute = '\u0301';
    const char Grave = '\u0300';
    const char Hook = '\u0309';
    const char Tilde = '\u0303';
    const char Dot = '\u0323';
    const char Circ = '\u0302';
    const char Breve = '\u0306';

    /// <summary>
    /// Built once, when the type is initialized, and only read after that.
    /// </summary>
    static readonly Dictionary<char, char> Tcvn3 = BuildTcvn3();

    // TCVN3 code → precomposed Unicode letter.
    static Dictionary<char, char> BuildTcvn3()
    {
        string[] pairs =
        {
            "¡Ă", "¢Â", "£Ê", "¤Ô", "¥Ơ", "¦Ư", "§Đ", "¨ă", "©â", "ªê", "«ô", "¬ơ", "\u00ADư", "®đ",
            "µà", "¶ả", "·ã", "¸á", "¹ạ", "»ằ", "¼ẳ", "½ẵ", "¾ắ", "Æặ", "Çầ", "Èẩ", "Éẫ", "Êấ", "Ëậ",
            "Ìè", "Îẻ", "Ïẽ", "Ðé", "Ñẹ", "Òề", "Óể", "Ôễ", "Õế", "Öệ", "×ì", "Øỉ", "Üĩ", "Ýí", "Þị",
            "ßò", "áỏ", "âõ", "ãó", "äọ", "åồ", "æổ", "çỗ", "èố", "éộ", "êờ", "ëở", "ìỡ", "íớ", "îợ",
            "ïù", "ñủ", "òũ", "óú", "ôụ", "õừ", "öử", "÷ữ", "øứ", "ùự", "úỳ", "ûỷ", "üỹ", "ýý", "þỵ",
        };
        var d = new Dictionary<char, char>();
        // In each pair the first character is the legacy code and the second is its Unicode
        // letter; a repeated code would keep its last pair.
        foreach (var p in pairs) d[p[0]] = p[1];
        return d;
    }

    public static VnEnc EncOf(string fontFileOrFace)
    {
        if (string.IsNullOrWhiteSpace(fontFileOrFace)) return VnEnc.None;
        // The name is lower-cased and loses leading dots or underscores, then one known font
        // extension; for example "vntimeh.ttf" becomes "vntimeh".
        string s = XrefCache.FileNameOf(fontFileOrFace.Trim()).ToLowerInvariant().TrimStart('.', '_');
        foreach (var ext in new[] { ".ttf", ".ttc", ".otf", ".shx" }) if (s.EndsWith(ext)) { s = s[..^ext.Length]; break; }
        // Leading digits are ignored here. This test runs before the "vn" prefix test, so a "vni"
        // name never reaches the TCVN3 branch.
        if (s.TrimStart('0','1','2','3','4','5','6','7','8','9').StartsWith("vni")) return VnEnc.Vni;
        if (s.StartsWith("vn") && s.Length > 2 && char.IsLetter(s[2]))
        {
            // A bold or italic suffix (bi, b, i) is dropped before the final "h" test, so
            // "vntimehb" becomes "vntimeh" and yields Tcvn3Upper, while "vntimebi" yields Tcvn3.
            string body = s.EndsWith("bi") ? s[..^2] : s.EndsWith("b") || s.EndsWith("i") ? s[..^1] : s;
            return body.EndsWith("h") ? VnEnc.Tcvn3Upper : VnEnc.Tcvn3;
        }
        return VnEnc.None;
    }

    public static string ToUnicode(string s, VnEnc enc)
    {
        if (string.IsNullOrEmpty(s) || enc == VnEnc.None) return s;
        // Any character above 255 means the text is already Unicode, so it comes back unconverted.
        // Plain ASCII is treated the same way by the next line.
        bool high = false; foreach (char c in s) { if (c > 255) return enc == VnEnc.Tcvn3Upper ? s.ToUpperInvariant() : s; if (c > 127) high = true; }
        if (!high) return enc == VnEnc.Tcvn3Upper ? s.ToUpperInvariant() : s;
        string r = enc == VnEnc.Vni ? FromVni(s) : FromTcvn3(s);
        return enc == VnEnc.Tcvn3Upper ? r.ToUpperInvariant() : r;
    }

    static string FromTcvn3(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Characters without a table entry pass through unchanged.
        foreach (char c in s) sb.Append(Tcvn3.TryGetValue(c, out var u) ? u : c);
        return sb.ToString();
    }

    static readonly Dictionary<char, string> VniMark = BuildVniMark();
    static Dictionary<char, string> BuildVniMark()
    {
        // The combining mark(s) a VNI mark cell adds to the vowel before it, lower and upper case.
        var d = new Dictionary<char, string>();
        // The upper-case cell sits 32 below the lower-case one, matching the Latin-1 layout.
        void Map(char lower, string marks) { d[lower] = marks; d[(char)(lower - 32)] = marks; }
        Map('ù', "́"); Map('ø', "̀"); Map('û', "̉"); Map('õ', "̃"); Map('ï', "̣");   // sắc huyền hỏi ngã nặng
        Map('â', "̂"); Map('ê', "̆");                                                  // mũ / trăng
        Map('á', "̂́"); Map('à', "̂̀"); Map('å', "̂̉"); Map('ã', "̂̃"); Map('ä', "̣̂"); // mũ sắc/huyền/hỏi/ngã/nặng
        Map('é', "̆́"); Map('è', "̆̀"); Map('ú', "̆̉"); Map('ü', "̆̃"); Map('ë', "̣̆"); // trăng sắc/huyền/hỏi/ngã/nặng
        return d;
    }

    static readonly Dictionary<char, string> VniLetter = new()
    {   // letters VNI draws in a single cell
        {'ô',"ơ"},{'Ô',"Ơ"},{'ö',"ư"},{'Ö',"Ư"},{'ñ',"đ"},{'Ñ',"Đ"},
        {'í',"í"},{'Í',"Í"},{'ì',"ì"},{'Ì',"Ì"},{'æ',"ỉ"},{'Æ',"Ỉ"},{'ó',"ĩ"},{'Ó',"Ĩ"},{'ò',"ị"},{'Ò',"Ị"},{'î',"ỵ"},{'Î',"Ỵ"},
    };
    /// <summary>
    /// The horn letters count as vowels so that converted ơ and ư can still take a mark.
    /// </summary>
    static bool IsVowel(char c) => "aeiouyAEIOUYơƠưƯ".IndexOf(c) >= 0;

    // A vowel followed by a VNI mark cell composes into one precomposed Unicode letter.
    static string FromVni(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            string? baseCell = VniLetter.TryGetValue(c, out var y) ? y : null;
            char b = baseCell != null ? baseCell[0] : c;   // ô→ơ ö→ư still take a following mark
            // Other single-cell letters already carry their tone, so only ordinary characters and
            // the horn letters try to compose. NFC merges the base letter and its combining marks
            // into one precomposed letter, and i++ consumes the mark cell.
            if (baseCell == null || b == 'ơ' || b == 'Ơ' || b == 'ư' || b == 'Ư')
                if (IsVowel(b) && i + 1 < s.Length && VniMark.TryGetValue(s[i + 1], out var m))
                { sb.Append((b + m).Normalize(NormalizationForm.FormC)); i++; continue; }
            sb.Append(baseCell ?? c.ToString());
        }
        return sb.ToString();
    }
}
