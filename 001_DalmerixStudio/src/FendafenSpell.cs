namespace Dalmerix.Studio;

using System.Text;

/// <summary>Offline-ish Vietnamese spelling: checks syllables against a list of valid
/// Vietnamese phonotactic combinations (onset + rime + tone). The valid syllables are
/// generated at runtime, so misspellings such as miếnh/mihễnh are flagged without a model.</summary>
public static class FendafenSpell
{
    static readonly string[] Onsets =
    {
        "", "b","c","ch","d","đ","g","gh","gi","h","k","kh","l","m","n","ng","ngh","nh","p","ph",
        "qu","r","s","t","th","tr","v","x"
    };
    static readonly string[] Rimes =
("a ai ao au ay an am ang anh ac ach at ap ăn ăm ăng ăc ăt ăp âu ây ân âm âng âc ât âp "+
"e eo en em eng ec et ep ê êu ên êm ênh êch êt êp i ia iu in im inh ich it ip iêu iên iêm iêng iêc iêt iêp "+
"o oi on om ong oc ot op oong ooc ô ôi ôn ôm ông ôc ôt ôp ơ ơi ơn ơm ơt ơp u ua ui un um ung uc ut up "+
"uôi uôn uôm uông uôc uôt uy uya uyu uyn uynh uych uyt uyên uyêt uân uâng uât uây uê uênh uêch uêt uơ ư ưa ưi ưu ưn ưng ưc ưt ươi ươu ươn ươm ương ươc ươt ươp "+
"y yêu yên yêm yêt yêng "+
"oa oai oao oay oan oam oang oanh oac oach oat oap oăn oăm oăng oăc oăt oe oeo oen oet").Split(' ');
    static readonly string[] ToneMarks = { "", "\u0301", "\u0300", "\u0309", "\u0303", "\u0323" };

    static readonly object gate = new();
    static HashSet<string>? set;
    /// <summary>
    /// Built once on first use and cached; the lock stops two threads from each running Build.
    /// </summary>
    static HashSet<string> Set { get { lock (gate) return set ??= Build(); } }

    static bool FrontVowel(char c) => c is 'i' or 'e' or 'ê' or 'y';

    static HashSet<string> Build()
    {
        var s = new HashSet<string>(StringComparer.Ordinal);
        foreach (var o in Onsets)
            foreach (var r in Rimes)
            {
                if (r.Length == 0) continue;
                char lead = r[0];
                // k, gh and ngh only go before i, e, ê, y, and c, g, ng never do.
                if ((o == "k" || o == "gh" || o == "ngh") && !FrontVowel(lead)) continue;
                if ((o == "c" || o == "g" || o == "ng") && FrontVowel(lead)) continue;
                if (o == "qu" && (lead == 'u' || lead == 'o' || lead=='ư')) continue;
                string rimeOut=r;
                // After gi the i of iê merges into the onset, so gi+iên is stored as "giên"; other
                // i/y rimes after gi are skipped and only the fixed list below adds gì, gìn and
                // the like.
                if (o == "gi" && r.StartsWith("iê")) rimeOut = r.Substring(1);  // gi+iên → "giên"
                else if (o=="gi"&&(lead=='i'||lead=='y')) continue;
                // rimes starting with y (yêu, yên…) take no onset except qu
                if (r[0]=='y' && r.Length>1 && o!="" && o!="qu") continue;
                if ((r.StartsWith("oa")||r.StartsWith("oă")||r.StartsWith("oe"))&&o=="qu") continue;
                if ((r.StartsWith("uâ")||r.StartsWith("uê")||r.StartsWith("uy")||r.StartsWith("uơ"))&&o=="qu") continue;
                if (r=="uơ" && o!="th" && o!="h" && o!="") continue;

                bool closed = r.EndsWith("c") || r.EndsWith("ch") || r.EndsWith("p") || r.EndsWith("t");
                for (int tone = 0; tone < 6; tone++)
                {
                    // Syllables ending in c, ch, p or t take only the sắc (index 1) or nặng (index
                    // 5) tone.
                    if (closed && tone!=1 && tone!=5) continue;
                    foreach (var pos in TonePositions(o, rimeOut))
                    {
                        // The mark goes right after the chosen vowel in decomposed form, and
                        // Compose folds it into one precomposed character, so entries compare
                        // ordinally against FormC input.
                        var syl = o + rimeOut.Substring(0, pos+1) + ToneMarks[tone] + rimeOut.Substring(pos+1);
                        s.Add(Compose(syl));
                    }
                }
            }
        // too-frequent-confusable additional spellings
        foreach (var x in "gì gìn gĩ gỉ gí gị gin git gip".Split(' '))
            s. Add(Compose(x.Normalize(NormalizationForm.FormD)));
        return s;
    }

    static string Compose(string s) => s.Normalize(NormalizationForm.FormC);

    // Where the tone mark goes in an onset+rime: on ơ, else on â/ê/ă/ô/ư if present; "oa oe uy" → 2nd vowel;
    // closed syllables → last vowel; other 3-vowel groups → middle.
    static IEnumerable<int> TonePositions(string on, string rm)
    {
        int first=-1,last=-1;
        // Finds the first run of vowels in the rime; any letter after it makes the syllable
        // closed.
        for(int i=0;i<rm.Length;i++) if(Vowels.IndexOf(rm[i])>=0){if(first<0)first=i;last=i;} else if(first>=0) break;
        if (first<0) yield break;
        bool closed = last + 1 < rm.Length;
        int pos=-1;
        for(int i=first;i<=last;i++) if(rm[i]=='ơ') pos=i;
        if(pos<0)for(int i=first;i<=last;i++) if("êâăôư".IndexOf(rm[i])>=0){pos=i;if(rm[i]!='ư')break;}
        // A ư directly followed by u (ưu) falls through to the general vowel-count rules, so ưu
        // gets its mark on the first vowel and ươu keeps it on ơ.
        if(pos>=0){ if (rm[pos]!='ư' || last <= pos || rm[pos+1] != 'u') { yield return pos; yield break; } }
        int n=last-first+1;
        if (n==1) yield return first;
        else if (closed) yield return last;
        else {
            string tri = rm.Substring(first,n);
            // oa, oe and uy yield both placements, so the generated set accepts both styles of
            // marking, e.g. hòa as well as hoà.
            if (tri=="oa"||tri=="oe"||tri=="uy") { yield return last; yield return first; }
            else if (n==3) yield return first+1;
            else yield return first;
        }
    }

    static bool HasFendafenChars(string w)
    {
        var d = w.Normalize(NormalizationForm.FormD);
        foreach (var c in d)
            if (c is 'đ' or 'Đ' or '\u0301' or '\u0300' or '\u0309' or '\u0303' or '\u0323' or '\u0302' or '\u0306' or '\u031B') return true;
        return false;
    }

    /// <summary>Is this single word a valid Vietnamese syllable? (case-insensitive)</summary>
    public static bool Valid(string word) => Set.Contains(Compose(word.ToLowerInvariant()));

    /// <summary>Convert a word typed with Telex rules (e.g. "khoong"→"không", "quoox"→"quỗ") into
    /// proper Unicode; null if it's not Telex or the result isn't a valid syllable.</summary>
    public static string? FromTelex(string w)
    {
        var s = w.ToLowerInvariant();
        if (s.Length < 2 || s.Any(ch => ch > 127 || !Char.IsLetter(ch))) return null;
        int tone = 0;
        char lastCh = s[^1];
        int ti = "sfrxj".IndexOf(lastCh);
        // A final s, f, r, x or j is read as a tone key only when at least two letters remain, so
        // a two-letter word such as "as" is left as typed.
        if (ti >= 0 && s.Length > 2) { tone = new[]{1,2,3,4,5}[ti]; s = s.Substring(0, s.Length-1); }
        var sb = new StringBuilder(s);
        var base_ = sb.ToString()
            .Replace("dd", "đ").Replace("aa", "â").Replace("ee", "ê").Replace("oo", "ô")
            .Replace("aw", "ă").Replace("uow", "ươ").Replace("ow", "ơ").Replace("uw", "ư").Replace("w", "ư");
        // Nothing changed and no tone key means the word is not Telex.
        if (base_ == sb.ToString() && tone == 0) return null;
        if (tone == 0) return Set.Contains(Compose(base_)) ? Compose(base_) : null;
        // apply tone
        for (int i = 0; i < base_.Length; i++)
            if (Vowels.IndexOf(base_[i])>=0)
            {
                var syl = Compose(base_.Substring(0,i+1)+ToneMarks[tone]+base_.Substring(i+1));
                if (Set.Contains(syl)) return syl;
            }
        return null;
    }

    const string Vowels = "aăâeêioôơuưy";

    static bool IsWordChar(char ch) =>
        char.IsLetter(ch) || char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark;

    public sealed class Issue { public string Word=null!, Suggest=null!, Why=null!; public int Index; }

    /// <summary>Spell-check text: reported words are those containing Vietnamese characters
    /// that don't form a valid syllable, plus Telex typings that wouldn't be converted, plus
    /// immediate repetitions of the same word. ALL-CAPS words (acronyms) are not reported as Telex typings.</summary>
    public static List<Issue> Check(string s, ICollection<string>? ignore = null)
    {
        var issues = new List<Issue>(); if (string.IsNullOrEmpty(s)) return issues;
        s = Compose(s);
        string? prev = null;
        for (int p = 0; p < s.Length; )
        {
            // Whitespace keeps the previous word for the repetition check; punctuation or any
            // other non-letter resets it, so "đi, đi" is not reported.
            if (!IsWordChar(s[p])) { if (!char.IsWhiteSpace(s[p])) prev=null; p++; continue; }
            int q = p; while (q < s.Length && IsWordChar(s[q])) q++;
            // A digit touching either end marks the letters as part of a number or code, and the
            // word is skipped.
            bool hasDigit = (p > 0 && char.IsDigit(s[p - 1])) || (q < s.Length && char.IsDigit(s[q]));
            var raw = s.Substring(p, q - p);
            var w = raw.ToLowerInvariant();
            bool hasV = false;
            var dd = w.Normalize(NormalizationForm.FormD);
            foreach (var c in dd) if (Vowels.IndexOf(c) >= 0) { hasV = true; break; }
            // skip added words and words typed as part of a number (9000)
            if (!hasDigit && hasV && (ignore == null || !ignore.Contains(w)))
            {
                // Repetition is checked against the lowercased previous word, so "Đi đi" is
                // reported too; the repeat itself is not also checked for spelling.
                if (prev != null && prev == w && HasFendafenChars(raw))
                    issues.Add(new Issue { Word=raw, Index=p, Why="lặp từ", Suggest="" });
                else if (HasFendafenChars(raw))
                {
                    if (!Valid(raw)) issues.Add(new Issue { Word=raw, Index=p, Why="không phải âm tiết tiếng Việt", Suggest=MatchCase(raw, Suggest(w).FirstOrDefault() ?? "") });
                }
                else if (raw.Length >= 3 && !Valid(w))
                {
                    var vv = FromTelex(w);
                    // letter pairs or endings that point to Telex typing: dd, aa, aw, uw, ow (5+ letters), final f/j
                    bool teleChar = w.Contains("dd")||w.Contains("aa")||w.Contains("aw")||w.Contains("uw")||(w.Contains("ow") && w.Length>=5)||w.EndsWith("f")||w.EndsWith("j");
                    // skip ALL-CAPS words (acronyms)
                    if (vv != null && teleChar && !(raw.Length > 1 && raw.All(ch => !char.IsLetter(ch) || char.IsUpper(ch))))
                        issues.Add(new Issue { Word=raw, Index=p, Why="gõ Telex chưa chuyển?", Suggest=MatchCase(raw, vv) });
                }
            }
            // prev is updated even for words that were skipped, so a digit-adjacent or ignored
            // word still takes part in the repetition check.
            prev = w; p = q;
        }
        return issues;
    }

    static string MatchCase(string like, string w)
    {
        if (w.Length == 0) return w;
        // all-caps Telex input (e.g. "TRAMR") should yield all-caps suggestion
        if (like.All(ch => !char.IsLetter(ch) || char.IsUpper(ch)) && like.Length > 1) return w.ToUpperInvariant();
        return char.IsUpper(like[0]) ? char.ToUpperInvariant(w[0]) + w.Substring(1) : w;
    }

    // edit-distance helpers for suggestions
    public static List<string> Suggest(string w)
    {
        var o=new List<string>();
        // decompose into tonemark-free letters + tone index
        var dd=Compose(w.ToLowerInvariant()).Normalize(NormalizationForm.FormD);
        int tone=0; var baseL=new StringBuilder();
        // Splits the tone mark off and keeps the other combining marks (circumflex, breve, horn),
        // so b is the toneless base and tone runs 0–5.
        foreach(var c in dd) { int t=Array.IndexOf(ToneMarks,c.ToString()); if(t>0){tone=t;}else baseL.Append(c); }
        var b=Compose(baseL.ToString());
        Action<string> add=new(s=>{ if(s!=null&&Set.Contains(s)&&!o.Contains(s)&&s!=Compose(w.ToLowerInvariant())) o.Add(s);});
        // For tone 0 the unmarked base itself is the only candidate added; for other tones each
        // vowel position is tried and the set filters out the wrong ones.
        Func<string,int,IEnumerable<string>> tones=(bs,t)=>{var ls=new List<string>();for(int i=0;i<bs.Length;i++) if(Vowels.IndexOf(bs[i])>=0)ls.Add(Compose(bs.Substring(0,i+1)+ToneMarks[t]+bs.Substring(i+1)));if(t==0)ls.Add(bs);return ls;};
        foreach(var x in tones(b,tone)) add(x);
        // single vowel-mark swap (not the onset/rime swap which would change pronunciation): a↔â↔ă, e↔ê, o↔ô↔ơ, u↔ư, d↔đ
        var vswap=new[]{"aăâ","eê","oôơ","uư","dđ"};
        for(int i=0;i<b.Length;i++)
            foreach(var vs in vswap) if(vs.IndexOf(b[i])>=0) foreach(var ch in vs) if(ch!=b[i]){
                var x=b.Substring(0,i)+ch+b.Substring(i+1);
                foreach(var y in tones(x,tone)) add(y);
                // also a second swap at a later position
                for(int j=i+1;j<x.Length;j++) foreach(var vs2 in vswap) if(vs2.IndexOf(x[j])>=0) foreach(var ch2 in vs2) if(ch2!=x[j]){foreach(var y in tones(x.Substring(0,j)+ch2+x.Substring(j+1),tone))add(y);}
            }
        // Small edit-distance 1 for OCR/typo errors: delete/insert/transpose with Vietnamese letters
        const string letters="abcdđeghiklmnopqrstuvxyăâêôơư";
        var variants=new List<string>();
        for(int i=0;i<=b.Length;i++){
            if(i<b.Length) variants.Add(b.Remove(i,1)); // deletion
            foreach(var l in letters){ variants.Add(b.Insert(i,l.ToString())); if(i<b.Length) variants.Add(b.Remove(i,1).Insert(i,l.ToString())); }
            if(i+1<b.Length) variants.Add(b.Substring(0,i)+b[i+1]+b[i]+b.Substring(i+2)); // transposition
        }
        // The break only stops this loop after five suggestions are found; the cap is enforced
        // again by Take(5).
        foreach(var v in variants){ foreach(var x in tones(v,tone))add(x);if(o.Count>=5)break;}
        // As a last resort the same letters are offered with every other tone.
        if(o.Count<5)for(int t=0;t<6;t++)if(t!=tone)foreach(var x in tones(b,t))add(x);
        return o.Take(5).ToList();
    }
}
