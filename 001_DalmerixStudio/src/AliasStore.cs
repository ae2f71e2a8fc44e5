using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>Tên tắt người dùng tự đặt — lưu ở tentat.txt trong thư mục Dir, nạp vào bộ hiểu lệnh
/// (Dalmerix.EditController.UserAliases) ngay lúc khởi động → gõ tên mình lệnh thật tự chạy.
/// Mỗi dòng: ALIAS&lt;TAB&gt;LỆNH_THẬT.</summary>
public static class AliasStore
{
    public static string Dir;

    static string AliasFile => Dir == null ? null : Path.Combine(Dir, "tentat.txt");
    static string KeyFile => Dir == null ? null : Path.Combine(Dir, "phimtat.txt");

    public static void Load()
    {
        // Both stores are cleared before reading, so entries missing from the files do not survive
        // a reload, and an absent or unreadable file leaves them empty.
        Dalmerix.Studio.EditController.UserAliases.Clear();
        Keys.Clear();
        // Lines failing Valid are dropped; keys and values are upper-cased to match what Set
        // stores.
        Read(AliasFile, (a, b) => { if (Valid(a)) Dalmerix.Studio.EditController.UserAliases[a.ToUpperInvariant()] = b.Trim().ToUpperInvariant(); });
        Read(KeyFile, (a, b) =>
        {
            string phim = NormKey(a);
            // Combinations are normalized on load, so "alt+ctrl+p" and "Ctrl+Alt+P" end in the
            // same entry and the last line wins.
            if (phim != null) Keys[phim] = b.Trim();
        });
    }

    public static void Save()
    {
        // Sorted by key so the written files are stable between saves.
        Write(AliasFile, Dalmerix.Studio.EditController.UserAliases.OrderBy(k => k.Key).Select(k => k.Key + "\t" + k.Value));
        Write(KeyFile, Keys.OrderBy(k => k.Key).Select(k => k.Key + "\t" + k.Value));
    }

    static void Read(string f, Action<string, string> add)
    {
        try
        {
            if (f == null || !File.Exists(f)) return;
            foreach (var raw in File.ReadAllLines(f, Encoding.UTF8))
            {
                // Only the first tab splits, so the value may itself contain tabs.
                int t = raw.IndexOf('\t');                                   // dùng \t: không va với mã phím Ctrl+C
                // Needs a non-empty key before the tab and at least one character after it; other
                // lines are skipped silently.
                if (t > 0 && t < raw.Length - 1) add(raw.Substring(0, t).Trim(), raw.Substring(t + 1));
            }
        }
        catch { }
    }

    static void Write(string f, IEnumerable<string> lines)
    {
        try
        {
            if (f == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // UTF-8 without a BOM; errors are swallowed, so a failed save is not reported.
            File.WriteAllLines(f, lines, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// ASCII letters and digits plus "-" and "_", 1 to 31 characters.
    /// </summary>
    public static bool Valid(string a) =>
        !string.IsNullOrEmpty(a) && a.Length <= 31 &&
        a.All(ch => (char.IsLetterOrDigit(ch) && ch < 128) || ch == '-' || ch == '_');

    /// <summary>Lệnh mà tên tắt này hiện hiểu thành (đủ tầng gồm người dùng); null nếu Lorlefen chưa hiểu.</summary>
    public static string Meaning(string t) => string.IsNullOrWhiteSpace(t) ? null : Dalmerix.Studio.EditController.Alias(t.Trim());

    /// <summary>Lệnh nghĩa MẶC ĐỊNH của Lorlefen (bỏ qua tên tắt người dùng).</summary>
    public static string BuiltIn(string t)
    {
        // User aliases are cleared so Meaning sees only built-in layers, then restored in finally
        // even if the lookup throws; the snapshot is a copy because the dictionary itself is
        // emptied.
        var sav = new List<KeyValuePair<string, string>>(Dalmerix.Studio.EditController.UserAliases);
        Dalmerix.Studio.EditController.UserAliases.Clear();
        try { return Meaning(t); }
        finally { foreach (var kv in sav) Dalmerix.Studio.EditController.UserAliases[kv.Key] = kv.Value; }
    }

    /// <summary>Đặt (cmd) hoặc gỡ (cmd rỗng) một tên tắt; kiểm tra hợp lệ và lệnh tồn tại.
    /// Trả null nếu OK, ngược lại là thông báo lỗi (tiếng Việt) — để báo cho người dùng biết lý do.</summary>
    public static string Set(string alias, string cmd)
    {
        // Alias and command are upper-cased before any check, so later lookups and the saved file
        // always hold upper case; a null argument counts as empty, and an empty command removes
        // the alias instead of setting it.
        alias = (alias ?? "").Trim().ToUpperInvariant(); cmd = (cmd ?? "").Trim().ToUpperInvariant();
        if (!Valid(alias)) return "Tên tắt \"" + alias + "\" không hợp lệ (chữ / số, không dấu cách, ≤ 31 ký tự)";
        if (cmd.Length == 0) { Dalmerix.Studio.EditController.UserAliases.Remove(alias); return null; }
        if (string.Equals(alias, cmd, StringComparison.OrdinalIgnoreCase)) return "Tên tắt trùng tên lệnh";
        // Gỡ tạm tên tắt cũ rồi kiểm lệnh đích; lệnh không có thì khôi phục như trước.
        var sav = new List<KeyValuePair<string, string>>(Dalmerix.Studio.EditController.UserAliases);
        Dalmerix.Studio.EditController.UserAliases.Remove(alias);
        if (Meaning(cmd) == null)
        {
            foreach (var kv in sav) Dalmerix.Studio.EditController.UserAliases[kv.Key] = kv.Value;
            return "Lorlefen không có lệnh \"" + cmd + "\"";
        }
        Dalmerix.Studio.EditController.UserAliases[alias] = cmd;
        return null;
    }

    /// <summary>Một dòng trong so sánh tệp phím tắt PGP với cách Lorlefen đang hiểu.</summary>
    public sealed class PgpItem
    {
        public string Alias, Command;                // dòng trong tệp
        public string Now;                           // Lorlefen đang nghĩa gì (null nếu chưa)
        public string Target;                        // Lorlefen nên nghĩa thành gì (null = Lorlefen không có lệnh này)
        public string Note;                          // giải thích ngắn tiếng Việt
        public bool CanImport;                       // có thể thêm/đổi
        public bool Suggest;                         // gợi ý mặc định "nên dùng"
    }

    /// <summary>Tách tệp PGP AutoCAD: dòng dạng ALIAS, *LỆNH (bỏ dòng ,* đồng nghĩa).</summary>
    public static List<KeyValuePair<string, string>> ParsePgp(string text)
    {
        var outp = new List<KeyValuePair<string, string>>();
        foreach (string ln in (text ?? "").Replace("\r", "").Split('\n'))
        {
            // Text after ";" is a comment in the PGP format and is cut before splitting on the
            // comma.
            string s = ln; int c = s.IndexOf(';'); if (c >= 0) s = s.Substring(0, c);
            int k = s.IndexOf(',');
            // k <= 0 skips lines with no comma and lines whose alias part is empty.
            if (k <= 0) continue;
            string a = s.Substring(0, k).Trim(), v = s.Substring(k + 1).Trim();
            // Only values that start with "*" and contain no further comma are kept.
            if (!v.StartsWith("*") || v.IndexOf(',') >= 0) continue;       // dòng ,* đồng nghĩa: bỏ qua
            // Removes a leading "_" and "." in any order of one each, so "*_.LINE" and "*._LINE"
            // both give "LINE".
            string cmd = v.Substring(1).Trim().TrimStart('_', '.').TrimStart('_');   // bỏ mọi tiền tố global của AutoCAD (*_, *.…)
            if (!Valid(a) || cmd.Length == 0) continue;
            outp.Add(new KeyValuePair<string, string>(a.ToUpperInvariant(), cmd.ToUpperInvariant()));
        }
        return outp;
    }

    /// <summary>So sánh phím tắt trong tệp với cách Lorlefen đang hiểu; defaultText = tệp PGP mặc định (dùng để xếp dòng "nên đổi").</summary>
    public static List<PgpItem> Compare(string pgpText, string defaultText)
    {
        var defParse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (defaultText != null) foreach (var kv in ParsePgp(defaultText)) defParse[kv.Key] = kv.Value;
        var list = new List<PgpItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in ParsePgp(pgpText))
        {
            // Only the first line for an alias counts, compared case-insensitively; later
            // duplicates produce no row.
            if (!seen.Add(kv.Key)) continue;                    // AutoCAD tra theo thứ tự: chỉ tính dòng đầu
            string cmd = kv.Value;
            var it = new PgpItem { Alias = kv.Key, Command = cmd, Target = Meaning(cmd), Now = Meaning(kv.Key) };
            if (it.Target == null) it.Note = "Lorlefen chưa có lệnh này";
            else if (it.Now == it.Target) it.Note = "Lorlefen đã hiểu như vậy";
            else
            {
                it.CanImport = true;
                // std is false when no default file was given, so every taken alias is then
                // labelled as user-defined.
                bool std = defParse.TryGetValue(kv.Key, out string dv) && string.Equals(dv, cmd, StringComparison.OrdinalIgnoreCase);
                // A free alias is always suggested. A taken one is suggested only when a default
                // file was parsed and this line differs from it, e.g. default "C, *CIRCLE" but the
                // user file says "C, *COPY".
                it.Suggest = it.Now == null || (defParse.Count > 0 && !std);   // còn trống, hoặc dòng người dùng tự đặt (khác PGP mặc định)
                it.Note = it.Now == null ? "tên tắt mới"
                        : (std ? "mặc định AutoCAD — Lorlefen đang dùng cho " : "bạn tự đặt — Lorlefen đang dùng cho ") + Label(it.Now);
            }
            list.Add(it);
        }
        return list;
    }

    // Tên lệnh → nhãn từ LabelHook, không có thì Label của ScriptCmds; tên lạ thì để nguyên
    public static Func<string, string> LabelHook;
    static string Label(string code)
    {
        // A "UI:" prefix is removed before the label lookup and is not shown.
        string name = code.StartsWith("UI:", StringComparison.Ordinal) ? code.Substring(3) : code;
        string l = null;
        // Exceptions from the hook are ignored and the ScriptCmds label is tried next.
        try { l = LabelHook?.Invoke(name); } catch { }
        if (string.IsNullOrEmpty(l) && Dalmerix.Studio.ScriptCmds.All.TryGetValue(name, out var d)) l = d.Label;
        if (string.IsNullOrEmpty(l)) return name;
        // Example: label "Open…" for OPEN gives "open (OPEN)".
        return l.TrimEnd('…', '.').ToLowerInvariant() + " (" + name + ")";   // bỏ đuôi …/. của nhãn
    }

    // ================== TÌM TỆP PGP ==================

    /// <summary>Tệp acad.pgp của người dùng ở mọi phiên AutoCAD: %AppData%\Autodesk\AutoCAD*\… (sâu tới 4 cấp).</summary>
    public static List<string> FindUserPgp()
    {
        var outp = new List<string>();
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
            if (!Directory.Exists(root)) return outp;
            // Descending name order puts folders with higher version suffixes first.
            foreach (string base_ in Directory.GetDirectories(root, "AutoCAD*").OrderByDescending(x => x))
                foreach (string f in SafeFiles(base_, "acad.pgp", 4)) outp.Add(f);
        }
        catch { }
        return outp;
    }

    /// <summary>Tệp acad.pgp mặc định trong thư mục cài AutoCAD: Program Files\Autodesk\AutoCAD*\… (sâu tới 4 cấp).</summary>
    public static string FindDefaultPgp()
    {
        try
        {
            foreach (string pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                string root = Path.Combine(pf ?? "", "Autodesk");
                if (!Directory.Exists(root)) continue;
                foreach (string view in Directory.GetDirectories(root, "AutoCAD*").OrderByDescending(x => x))
                    foreach (string f in SafeFiles(view, "acad.pgp", 4)) return f;
            }
        }
        catch { }
        return null;
    }

    static IEnumerable<string> SafeFiles(string dir, string name, int depth)
    {
        var outp = new List<string>();
        try
        {
            string f = Path.Combine(dir, name);
            if (File.Exists(f)) outp.Add(f);
            // Depth 4 means the start folder plus four nested levels; an unreadable folder only
            // loses its own branch.
            if (depth > 0) foreach (string sub in Directory.GetDirectories(dir)) outp.AddRange(SafeFiles(sub, name, depth - 1));
        }
        catch { }
        return outp;
    }

    // ================== PHÍM TẮT & LỆNH NHANH ==================
    /// <summary>Tổ hợp phím → tên lệnh (vd "Ctrl+Alt+P" → PDF). Dùng \t khi lưu (không va với mã ^P).</summary>
    public static readonly Dictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Quy về dạng chuẩn (Ctrl+Alt+P) để so sánh với phím bấm thật; null nếu không hợp lệ.</summary>
    public static string NormKey(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (parts.Count == 0) return null;
        bool ctrl = false, alt = false, shift = false; string key = null;
        foreach (var p0 in parts)
        {
            string p = p0.ToUpperInvariant();
            if (p == "CTRL" || p == "CONTROL") ctrl = true;
            else if (p == "ALT") alt = true;
            else if (p == "SHIFT") shift = true;
            else if (key == null) key = p.Length == 1 ? p : char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant();
            else return null;   // hai phím chính → không hợp lệ
        }
        if (key == null) return null;
        // Only F1 to F12 may stand alone; "F13" or "Fx" still needs Ctrl or Alt.
        bool fKey = key.Length >= 2 && key[0] == 'F' && int.TryParse(key.Substring(1), out int fn) && fn >= 1 && fn <= 12;
        if (!ctrl && !alt && !fKey) return null;     // phải có Ctrl/Alt hoặc là F1–F12
        // Modifiers are always written in the order Ctrl, Alt, Shift, so this string can be
        // compared directly with a pressed key.
        return (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + key;
    }
}
