using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Tùy chọn của hộp kiểm chính tả.</summary>
public sealed class SpellOptions
{
    public bool IgnoreCaps, IgnoreMixed, IgnoreNumbers, IgnorePunct;
    /// <summary>Bỏ qua chữ tiếng Việt có dấu khi từ điển không phải tiếng Việt.</summary>
    public bool IgnoreVietnamese;
}

/// <summary>
/// Bộ kiểm chính tả của hộp SPELL: từ điển vi-Lorlefen (âm tiết tiếng Việt của FendafenSpell)
/// cộng từ điển riêng của hộp (khóa spell_box_dict trong UiMem; lệnh -SPELL giữ từ điển spell_dict của nó).
/// </summary>
public sealed class SpellCheck : IDisposable
{
    public const string Vi = "vi-Lorlefen";
    public string Language { get; }
    public SpellOptions Options = new();
    private readonly HashSet<string> custom;

    private SpellCheck(string lang)
    {
        Language = lang;
        custom = new HashSet<string>((TorvoLia.UiMem.Get("spell_box_dict") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
    }

    /// <summary>Các từ điển có trên máy.</summary>
    public static List<string> Languages() => new() { Vi };

    /// <summary>Nơi lưu từ điển riêng (tệp bộ nhớ giao diện, khóa spell_box_dict).</summary>
    public static string CustomPath => Path.Combine(TorvoLia.UiMem.Dir ?? "", "uimem.txt") + " (spell_box_dict)";

    /// <summary>Mở từ điển lang (null = vi-Lorlefen); null và err khi không có.</summary>
    public static SpellCheck Open(string lang, out string err)
    {
        err = null;
        lang ??= Vi;
        if (Languages().Contains(lang)) return new SpellCheck(lang);
        err = "không có từ điển " + lang;
        return null;
    }

    /// <summary>Các từ sai trong chữ phẳng của text (mã định dạng MText đã bỏ), theo Options.</summary>
    public List<FendafenSpell.Issue> Check(string text)
    {
        var s = ScriptCmds.SpellPlain(text);
        return FendafenSpell.Check(s, custom).Where(i => !Skip(s, i)).ToList();
    }

    private bool Skip(string s, FendafenSpell.Issue i)
    {
        string w = i.Word;
        bool letters = w.Any(char.IsLetter);
        if (Options.IgnoreCaps && letters && w.All(c => !char.IsLetter(c) || char.IsUpper(c))) return true;
        if (Options.IgnoreMixed && w.Skip(1).Any(char.IsUpper) && w.Any(char.IsLower)) return true;
        // Words are split at non-letters, so a digit or a punctuation mark shows up as the
        // character right before or after the word.
        char before = i.Index > 0 ? s[i.Index - 1] : ' ', after = i.Index + w.Length < s.Length ? s[i.Index + w.Length] : ' ';
        if (Options.IgnoreNumbers && (char.IsDigit(before) || char.IsDigit(after))) return true;
        if (Options.IgnorePunct && (Joins(before) || Joins(after))) return true;
        return false;
    }

    /// <summary>Dấu nối liền từ với chữ bên cạnh (gạch nối, nháy, gạch chéo).</summary>
    private static bool Joins(char c) => c is '-' or '\'' or '/' or '_';

    /// <summary>Gợi ý sửa, cùng kiểu hoa / thường với từ gõ.</summary>
    public List<string> Suggest(string w)
    {
        bool up = w.Length > 0 && char.IsUpper(w[0]);
        return FendafenSpell.Suggest(w).Select(x => up && x.Length > 0 ? char.ToUpperInvariant(x[0]) + x.Substring(1) : x).ToList();
    }

    /// <summary>Thêm từ vào từ điển riêng.</summary>
    public void Add(string w)
    {
        if (custom.Add(w.ToLowerInvariant())) TorvoLia.UiMem.Set("spell_box_dict", string.Join(" ", custom.OrderBy(x => x)));
    }

    public void Dispose() { }
}

/// <summary>
/// Một lượt kiểm chính tả trên các chữ của bản vẽ (TEXT, MTEXT, thuộc tính, chữ ghi đè kích thước,
/// ô bảng): đi từ từ sai này sang từ sai kế, đổi / bỏ qua / thêm vào từ điển, có hoàn tác.
/// </summary>
public sealed class SpellRun
{
    private readonly CadEditor ed;
    private readonly SpellCheck sp;
    private readonly List<ScriptCmds.TextHit> hits;
    private readonly HashSet<string> ignoreAll = new(StringComparer.Ordinal);
    private int hi, pos;

    /// <summary>pop null = không gian đang sửa.</summary>
    public SpellRun(CadEditor ed, IEnumerable<Entity> pop, SpellCheck sp)
    {
        this.ed = ed; this.sp = sp;
        hits = ScriptCmds.TextHits(ed, pop);
    }

    /// <summary>Số chỗ có chữ trong lượt.</summary>
    public int Count => hits.Count;
    /// <summary>Số chỗ đã đổi.</summary>
    public int Changed { get; private set; }
    public bool Done { get; private set; }
    /// <summary>Từ sai đang xét.</summary>
    public FendafenSpell.Issue Cur { get; private set; }
    /// <summary>Chỗ chứa từ sai đang xét.</summary>
    public ScriptCmds.TextHit Hit => Done ? null : hits[hi];

    /// <summary>Tới từ sai kế tiếp (từ vị trí đang đứng); hết thì Done.</summary>
    public void Next()
    {
        for (; hi < hits.Count; hi++, pos = 0)
        {
            Cur = sp.Check(hits[hi].Get()).FirstOrDefault(i => i.Index >= pos && !ignoreAll.Contains(i.Word.ToLowerInvariant()));
            if (Cur != null) return;
        }
        Cur = null; Done = true;
    }

    /// <summary>Chữ phẳng của chỗ đang xét, vị trí và độ dài của từ sai trong đó.</summary>
    public string Context(out int start, out int len)
    {
        start = Cur.Index; len = Cur.Word.Length;
        return ScriptCmds.SpellPlain(Hit.Get());
    }

    public void Ignore() { pos = Cur.Index + Cur.Word.Length; Next(); }

    public void IgnoreAll() { ignoreAll.Add(Cur.Word.ToLowerInvariant()); Next(); }

    public void AddToDictionary() { sp.Add(Cur.Word); Next(); }

    /// <summary>Đổi từ sai ở chỗ đang xét.</summary>
    public void Change(string to)
    {
        int n = ScriptCmds.ReplaceAll(ed, new[] { Hit }, ScriptCmds.FindRx(Cur.Word, true, true), to);
        Changed += n;
        pos = n > 0 ? Cur.Index + to.Length : Cur.Index + Cur.Word.Length;
        Next();
    }

    /// <summary>Đổi từ sai ở mọi chỗ của lượt; trả số chỗ đã đổi.</summary>
    public int ChangeAll(string to)
    {
        int n = ScriptCmds.ReplaceAll(ed, hits, ScriptCmds.FindRx(Cur.Word, true, true), to);
        Changed += n;
        pos = Cur.Index + (n > 0 ? to.Length : Cur.Word.Length);
        Next();
        return n;
    }
}
