using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>Thống kê lệnh CHỈ TRÊN MÁY NÀY (bật/tắt bằng On), lưu vào tệp trong thư mục Dir.</summary>
public static class CmdStats
{
    public static bool On;   // mặc định TẮT
    public static string Dir;  // thư mục chứa tệp thống kê

    /// <summary>Đường dẫn tệp thống kê; null nếu chưa có thư mục.</summary>
    static string FilePath
    {
        get { if (Dir != null) return Path.Combine(Dir, "thongke_lenh.txt"); return null; }
    }

    static readonly Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);
    static readonly object gate = new();
    static DateTime since = DateTime.Now;   // mốc bắt đầu đếm
    static bool installed, dirty;

    /// <summary>Nạp dữ liệu và gắn vào sự kiện bắt đầu lệnh (chỉ một lần).</summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        Load();
        // Registers once; the On check is inside the handler so toggling On later takes effect
        // without re-subscribing.
        EditController.CommandStarted += (ed, name) => { if (On) Hit(name); };
    }

    /// <summary>Đếm một lần chạy lệnh; cứ 20 lần thì lưu.</summary>
    public static void Hit(string cmd)
    {
        if (string.IsNullOrWhiteSpace(cmd)) return;
        // Names are stored upper-case and trimmed; names longer than 40 characters after trimming
        // are not counted.
        cmd = cmd.Trim().ToUpperInvariant();
        if (cmd.Length > 40) return;
        lock (gate) { counts.TryGetValue(cmd, out var c); counts[cmd] = c + 1; dirty = true; }
        // sinceSave is incremented outside the lock and reset in Save, so the 20-hit period is
        // approximate under concurrent calls.
        if (++sinceSave >= 20) Save();
    }

    /// <summary>n lệnh dùng nhiều nhất.</summary>
    public static IList<KeyValuePair<string, int>> Top(int n)
    {
        lock (gate) return counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(n).ToList();
    }

    public static int Total { get { lock (gate) return counts.Values.Sum(); } }

    /// <summary>Số lần chạy của một lệnh (không có → 0).</summary>
    public static int Count(string cmd)
    {
        if (string.IsNullOrEmpty(cmd)) return 0;
        // Lookup ignores case through the dictionary comparer, so trimming is all that is needed
        // here.
        lock (gate) return counts.TryGetValue(cmd.Trim(), out var c) ? c : 0;
    }

    public static void Clear()
    { lock (gate) { counts.Clear(); dirty = true; since = DateTime.Now; } Save(); }

    public static void Load()
    {
        var f = FilePath;
        if (f == null || !File.Exists(f)) return;
        try
        {
            lock (gate)
            {
                // Counts already in memory are replaced by the file's content, not merged.
                counts.Clear();
                foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (line.StartsWith("#since\t"))
                    { if (DateTime.TryParse(line.AsSpan(7), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ss)) since = ss; }
                    else
                    {
                        var p = line.Split('\t');
                        // Lines that are not exactly name<TAB>positive integer are skipped.
                        if (p.Length == 2 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) && c > 0)
                            counts[p[0]] = c;
                    }
                }
            }
        }
        catch { }
    }
    static int sinceSave;

    public static void Save()
    {
        sinceSave = 0;
        var f = FilePath;
        if (f == null) return;
        string text;
        lock (gate)
        {
            // With nothing changed since the last write, the file is not rewritten.
            if (!dirty) return;
            dirty = false;
            // Text is built under the lock and written outside it so file I/O does not block
            // counting.
            var sb = new StringBuilder("#since\t" + since.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "\n");
            foreach (var kv in counts.OrderByDescending(kv => kv.Value))
                sb.Append(kv.Key).Append('\t').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text = sb.ToString();
        }
        // Write failures are ignored; dirty is already cleared, so those counts are written only
        // after a later change.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(f, text, new UTF8Encoding(false)); } catch { }
    }

    /// <summary>Nội dung hiển thị (tiếng Việt hoặc tiếng Anh theo Lang.En).</summary>
    public static string Report(int n)
    {
        var tot = Total;
        var s = new StringBuilder();
        // A local named since shadows the field, so the field is reached through the class name.
        var since = CmdStats.since.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        s.AppendLine(Lang.En
                  ? "Command statistics (this computer only) — " + (On ? "RECORDING" : "OFF") + ", since " + since + ": "
                  + tot.ToString() + " command runs"
                  : "Thống kê lệnh (chỉ trên máy này) — " + (On ? "ĐANG ghi" : "đang TẮT") + ", từ " + since + ": "
                  + tot.ToString() + " lần chạy lệnh");
        if (FilePath != null) s.AppendLine((Lang.En ? "File: " : "Tệp: ") + FilePath);
        int i = 0;
        foreach (var kv in Top(n))
            s.AppendLine((++i).ToString(CultureInfo.InvariantCulture).PadLeft(3) + ". " + kv.Key.PadRight(18) + kv.Value.ToString(CultureInfo.InvariantCulture).PadLeft(7)
                + "   " + (tot > 0 ? (100.0 * kv.Value / tot).ToString("0.0", CultureInfo.InvariantCulture) : "0") + " %");
        return s.ToString();
    }
}
