using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ACadSharp.Entities;
using ACadSharp.Objects;

namespace Dalmerix.Studio;

/// <summary>
/// Bản ghi RTF mà ACadSharp không ghi của Lorlefen — giữ chuỗi điều khiển RTF nguyên văn để MText
/// vẫn trình bày đúng. Khoá ACAD_MTEXT_2008_RT trong XDictionary của MText (entry 40 double = tổng
/// kiểm: Σ (i+1)·s[i] trên mt.Value; entry 1/3 chuỗi). Tổng kiểm không khớp ⇒ bản ghi đã cũ, bỏ qua.
/// </summary>
public static class MTextRt
{
    public const string Key = "ACAD_MTEXT_2008_RT";

    /// <summary>
    /// Position-weighted sum, so reordered characters change it: "ab" gives 1·97 + 2·98 = 293, "ba"
    /// gives 1·98 + 2·97 = 292.
    /// </summary>
    public static double Checksum(string s)
    {
        double sum = 0;
        if (s == null) return 0;
        for (int i = 0; i < s.Length; i++)
            sum += (i + 1) * (double)s[i];
        return sum;
    }
    /// <summary>Giá trị RTF của MText nếu bản ghi còn khớp (tổng kiểm) — không thì null.</summary>
    public static string Of(MText mt)
    {
        if (mt == null) return null;
        CadDictionary x;
        // Reading XDictionary may throw on some entities; that is treated as no record.
        try { x = mt.XDictionary; } catch { return null; }
        if (x == null || !x.TryGetEntry<XRecord>(Key, out var rec) || rec?.Entries == null) return null;
        double sum = double.NaN;
        var sb = new StringBuilder();
        bool any = false;
        foreach (var e in rec.Entries)
        {
            // Only the first code-40 entry counts as the checksum; later 40s are ignored once sum
            // stops being NaN.
            if (e.Code == 40 && double.IsNaN(sum))
            {
                try { sum = Convert.ToDouble(e.Value, System.Globalization.CultureInfo.InvariantCulture); }
                catch { }
            }
            else if (e.Code == 1 || e.Code == 3)
            {
                // Codes 1 and 3 are concatenated in stored order, so long RTF split across several
                // strings is rebuilt whole.
                if (e.Value is string s) { sb.Append(s); any = true; }
            }
        }
        if (!any || double.IsNaN(sum)) return null;
        // Compares with a half-unit tolerance because the sum is a double; any real edit to
        // mt.Value shifts it by at least one character code, so the stored RTF is then treated as
        // stale.
        if (Math.Abs(sum - Checksum(mt.Value ?? "")) > 0.5) return null;
        return sb.ToString();
    }
    /// <summary>Dòng văn bản thực để sửa/xuất: RTF gốc nếu còn, không thì mt.Value.</summary>
    public static string Value(MText mt) => Of(mt) ?? mt?.Value;
}

/// <summary>
/// Khung nhìn Lorlefen lưu khi mở bản vẽ: dùng tâm + cao thấy thật của khung *Active ở khoang Mẫu.
/// Trả null khi khung đáng hoài nghi (không nhìn từ trên xuống, twist ≠ 0, khung bé hơn 1e-6 block
/// mà block > 0, khung không giao mép block, khung mặc định chưa từng mở) hoặc không lấy được
/// viewport: dùng mép bản vẽ luôn, như trước nay.
/// </summary>
public static class OpenView
{
    public static bool Enabled = System.Environment.GetEnvironmentVariable("LORLEFEN_OPENVIEW") != "0";

    /// <summary>Khung nhìn-từ-trên-xuống {minX,minY,maxX,maxY} hoặc null.</summary>
    public static double[] Saved(ACadSharp.CadDocument doc)
    {
        if (!Enabled || doc == null) return null;
        try
        {
            var vp = doc.VPorts.FirstOrDefault(v => string.Equals(v.Name, "*Active", StringComparison.OrdinalIgnoreCase));
            if (vp == null) return null;
            var d = vp.Direction;
            double dl = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            // Direction must point straight down the Z axis within 1e-9 of its length; the "!(dl >
            // 0)" form also rejects NaN.
            if (!(dl > 0) || Math.Abs(d.X) / dl > 1e-9 || Math.Abs(d.Y) / dl > 1e-9 || d.Z <= 0)
                return null;                                  // cần nhìn từ trên xuống (không thì chiếu khác)
            if (Math.Abs(vp.TwistAngle) > 1e-9) return null;  // xoay: vẽ trục-song-song có thể lệch ⇒ mép
            double H = vp.ViewHeight, A = vp.AspectRatio;
            if (!(H > 0) || double.IsInfinity(H) || !(A > 0) || double.IsInfinity(A)) return null;
            // The stored centre is relative to Target, so both are added to get the model-space
            // centre.
            double cx = vp.Target.X + vp.Center.X, cy = vp.Target.Y + vp.Center.Y;
            if (double.IsNaN(cx) || double.IsNaN(cy) || double.IsInfinity(cx) || double.IsInfinity(cy))
                return null;
            // Mặc định sạch (*Active chưa từng mở trên màn: tâm 0, cao 10, đích 0)
            // thuộc về tuyến mép bản vẽ.
            if (vp.Center.X == 0 && vp.Center.Y == 0 && H == 10 && vp.Target.X == 0 && vp.Target.Y == 0)
                return null;
            double hw = H * A / 2, hh = H / 2;
            double[] r = { cx - hw, cy - hh, cx + hw, cy + hh };
            var em = doc.Header.ModelSpaceExtMin;
            var ex = doc.Header.ModelSpaceExtMax;
            // The header extents are used only when min ≤ max and the span is finite and below
            // 1e19; an empty drawing's header fails this test, so the checks below are skipped.
            if (em.X <= ex.X && em.Y <= ex.Y && !double.IsInfinity(ex.X - em.X) && ex.X - em.X < 1e19)
            {
                if (r[2] < em.X || r[0] > ex.X || r[3] < em.Y || r[1] > ex.Y)
                    return null; // khung không giao block: tin mép
                double block = Math.Max(ex.X - em.X, ex.Y - em.Y);
                // Example: a block 1e6 wide rejects any view shorter than 1 unit.
                if (block > 0 && H < block * 1e-6) return null; // khung quá nhỏ so với block
            }
            return r;
        }
        catch { return null; }
    }

    /// <summary>
    /// Khung r mở rộng cho vừa tỷ lệ khung nhìn (aspect) quanh tâm r, rồi mỗi chiều nới thêm
    /// margin ở hai bên.
    /// </summary>
    public static double[] ForView(double[] r, double aspect, double margin)
    {
        double w = r[2] - r[0], h = r[3] - r[1];
        double cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
        // Widens whichever side is too short, so the box never shrinks; a zero-height r gives w/h
        // = ∞ and takes the height branch.
        if (aspect > 0 && !double.IsInfinity(aspect))
        {
            if (w / h < aspect) w = h * aspect;
            else h = w / aspect;
        }
        // margin applies to each side: margin 0.05 makes a width of 100 become 110.
        w *= 1 + 2 * margin;
        h *= 1 + 2 * margin;
        return new[] { cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2 };
    }

    /// <summary>Khung nới đều mỗi phía một phần frac của cạnh lớn.</summary>
    public static double[] Grow(double[] r, double frac)
    {
        double d = Math.Max(r[2] - r[0], r[3] - r[1]) * frac;
        return new[] { r[0] - d, r[1] - d, r[2] + d, r[3] + d };
    }
}
/// <summary>
/// Liên kết đường dẫn: mỗi máy lưu đường dẫn khác nhau (ổ mạng gắn chữ cái / \\server\share —
/// cùng thư mục mạng gắn đủ kiểu), vẽ chung thì ảnh/bản tra/DWG tham chiếu phải mở được dù lưu
/// trên máy nào. Quy tắc file, mỗi dòng "gốc<TAB>đích": đường dẫn lưu bắt đầu bằng *gốc*
/// (không phân biệt hoa thường) thì thay bằng *đích*. Tự dò thêm: ổ *X*: của Windows trên máy
/// Mac/Linux tới mọi mount (/Volumes, /mnt, /media/…), share \\server\X tới /Volumes/X,
/// /Volumes/X-1.., /mnt/X, mount tên X và gvfs.
/// </summary>
public static class PathMap
{
    /// <summary>Dùng cho test: file quy tắc thay vì thư mục mặc định của máy.</summary>
    public static string FileForTest = null;
    /// <summary>Dùng cho test: danh sách mount thay vì quét máy.</summary>
    public static System.Collections.Generic.List<string> MountsForTest = null;

    public sealed class Rule
    {
        public string From;
        public string To;
    }

    static System.Collections.Generic.List<Rule> rules;
    static string rulesFile;

    public static string RulesFile => FileForTest ?? System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "DalmerixStudio", "anhxa_duongdan.txt");

    public static System.Collections.Generic.List<Rule> Rules
    {
        get
        {
            string f = RulesFile;
            // Rules are cached per file path, so changing FileForTest reloads them from the new
            // file.
            if (rules != null && rulesFile == f) return rules;
            rules = new System.Collections.Generic.List<Rule>();
            rulesFile = f;
            try
            {
                if (System.IO.File.Exists(f))
                    foreach (string line in System.IO.File.ReadAllLines(f, System.Text.Encoding.UTF8))
                    {
                        // Lines starting with # are skipped, which drops the header that Save
                        // writes back.
                        if (line.TrimStart().StartsWith("#")) continue;
                        string[] p = line.Split('\t');
                        if (p.Length >= 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
                            rules.Add(new Rule { From = p[0].Trim(), To = p[1].Trim() });
                    }
            }
            catch { rulesFile = null; }
            return rules;
        }
    }

    public static void Save()
    {
        string f = RulesFile;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
        var sb = new System.Text.StringBuilder("# Lorlefen — ánh xạ đường dẫn (lệnh ANHXA): gốc<TAB>đích — đường dẫn máy khác lưu → đường dẫn trên máy này\n");
        var list = Rules;
        if (rulesFile != f) throw new System.IO.IOException("Không đọc được file quy tắc: " + f);
        foreach (Rule r in list) sb.Append(r.From).Append('\t').Append(r.To).Append('\n');
        System.IO.File.WriteAllText(f, sb.ToString(), new System.Text.UTF8Encoding(false));
    }

    public static void Add(string from, string to)
    {
        from = (from ?? "").Trim().Trim('"');
        to = (to ?? "").Trim().Trim('"');
        if (from.Length == 0 || to.Length == 0) return;
        // A rule with the same source (slashes and trailing slashes ignored, case-insensitive)
        // replaces the older one and moves to the end.
        Rules.RemoveAll(r => Same(Key(r.From), Key(from)));
        Rules.Add(new Rule { From = from, To = to });
        Save();
    }

    public static bool Remove(int i)
    {
        if (i < 0 || i >= Rules.Count) return false;
        Rules.RemoveAt(i);
        Save();
        return true;
    }

    // ---- bộ máy candidate -------------------------------------------------
    static readonly bool Win = System.IO.Path.DirectorySeparatorChar == '\\';

    static string Key(string p)
    {
        string k = (p ?? "").Replace('\\', '/');
        while (k.Length > 1 && k.EndsWith("/") && k != "//") k = k.Substring(0, k.Length - 1);
        return k;
    }

    static bool Same(string a, string b) =>
        string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

    internal static string Native(string p) => Win ? p.Replace('/', '\\') : p.Replace('\\', '/');

    static string Join(string root, string rest)
    {
        rest = rest.TrimStart('/', '\\');
        return rest.Length == 0 ? Native(root) : System.IO.Path.Combine(Native(root), Native(rest));
    }

    // Ứng viên của "prefix + rest" khi key bắt đầu bằng prefix (ranh giới thư mục)
    static string After(string key, string prefix)
    {
        if (prefix.Length == 0 || key.Length < prefix.Length
            || !key.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) return null;
        if (key.Length == prefix.Length) return "";
        // A match must end on a directory boundary: prefix "//srv/a" matches "//srv/a/x" but not
        // "//srv/ab". A prefix ending in ':' lets "C:" match "C:x".
        if (key[prefix.Length] != '/' && !prefix.EndsWith("/") && !prefix.EndsWith(":")) return null;
        return key.Substring(prefix.Length);
    }

    static System.Collections.Generic.IEnumerable<string> Mounts()
    {
        if (MountsForTest != null) { foreach (string m in MountsForTest) yield return m; yield break; }
        var set = new System.Collections.Generic.List<string>();
        try
        {
            if (Win)
                foreach (var d in System.IO.DriveInfo.GetDrives())
                    try { if (d.IsReady) set.Add(d.RootDirectory.FullName); } catch { }
            else
            {
                foreach (string d in new[] { "/Volumes", "/mnt" })
                    if (System.IO.Directory.Exists(d)) set.AddRange(System.IO.Directory.GetDirectories(d));
                if (System.IO.Directory.Exists("/media"))
                    foreach (string u in System.IO.Directory.GetDirectories("/media"))
                    {
                        set.Add(u);                                            // /media/<VOL>
                        set.AddRange(System.IO.Directory.GetDirectories(u));   // /media/<user>/<VOL> (udisks2)
                    }
            }
        }
        catch { }
        foreach (string m in set) yield return m;
    }

    /// <summary>Đường dẫn ứng viên (gốc, theo quy tắc ánh xạ, theo mount dò được), đầu tiên = gốc.</summary>
    public static System.Collections.Generic.List<string> Candidates(string stored)
    {
        var c = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(stored)) return c;
        string raw = stored.Trim().Trim('"');
        string key = Key(raw);
        // The stored path always comes first, so Resolve prefers it when it exists.
        c.Add(Native(raw));
        foreach (Rule r in Rules)
        {
            string rest = After(key, Key(r.From));
            if (rest != null) c.Add(Join(r.To, rest));
        }
        if (key.StartsWith("//"))                     // share (\\host\share\…)
        {
            string[] seg = key.Substring(2).Split(new[] { '/' }, 3);
            string host = seg[0], share = seg.Length > 1 ? seg[1] : "", rest = seg.Length > 2 ? seg[2] : "";
            if (share.Length > 0 && !Win)
            {
                // macOS mounts a second share with the same name as X-1, X-2…; up to three clashes
                // are tried.
                foreach (string n in new[] { "", "-1", "-2", "-3" })
                    c.Add(Join("/Volumes/" + share + n, rest));     // tên ổ, kể cả đụng tên
                c.Add(Join("/mnt/" + share, rest));
                c.Add(Join("/mnt/" + host + "/" + share, rest));    // host/share
                foreach (string m in Mounts())                      // mount nào có thư mục tên = share
                    if (string.Equals(System.IO.Path.GetFileName(m), share, System.StringComparison.OrdinalIgnoreCase))
                        c.Add(Join(m, rest));
                try                                                 // gvfs smb-share
                {
                    if (System.IO.Directory.Exists("/run/user"))
                        foreach (string u in System.IO.Directory.GetDirectories("/run/user"))
                            c.Add(Join(System.IO.Path.Combine(u, "gvfs",
                                "smb-share:server=" + host.ToLowerInvariant() + ",share=" + share.ToLowerInvariant()), rest));
                }
                catch { }
            }
        }
        else if (key.Length >= 3 && char.IsLetter(key[0]) && key[1] == ':' && key[2] == '/' && !Win)
        {
            string rest = key.Substring(3);                         // C:/… của Windows trên Mac/Linux
            foreach (string m in Mounts()) c.Add(Join(m, rest));
        }
        else if (Win && key.StartsWith("/"))                        // /Volumes/X, /mnt/…, /media/u/X
        {
            string[] seg = key.TrimStart('/').Split('/');
            if (seg.Length >= 3)
            {
                // /media/<user>/<VOL>/… drops two leading segments, and /Volumes/X or /mnt/X drops
                // one, so rest starts inside the volume.
                int cut = seg[0].Equals("media", System.StringComparison.OrdinalIgnoreCase) && seg.Length >= 4 ? 2 : 1;
                string label = seg[cut].ToLowerInvariant();
                string rest = string.Join("/", seg.Skip(cut + 1));
                foreach (string m in Mounts()) c.Add(Join(m, rest));
                foreach (Rule r in Rules)
                {
                    string fk = Key(r.From);
                    if (fk.StartsWith("//"))
                    {
                        string[] fs = fk.Substring(2).Split(new[] { '/' });
                        // A UNC rule whose share name equals the mount label offers \\host\share
                        // as the Windows equivalent.
                        if (fs.Length >= 2 && Same(fs[1], label)) c.Add(Join("\\\\" + fs[0] + "\\" + fs[1], rest));
                    }
                }
            }
        }
        // bỏ trùng, giữ thứ tự
        return c.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Đường dẫn đầu tiên tồn tại hoặc null.</summary>
    public static string Resolve(string stored)
    {
        foreach (string cand in Candidates(stored))
            try { if (System.IO.File.Exists(cand)) return System.IO.Path.GetFullPath(cand); }
            catch { }
        return null;
    }

    /// <summary>
    /// Đường dẫn trên máy này của một đường dẫn lưu: bản resolve nếu có file thật, không thì
    /// chính đường dẫn lưu theo dấu phân cách của máy; null nếu stored null.
    /// </summary>
    public static string Local(string stored)
    {
        string r = Resolve(stored);
        // When nothing exists, the stored path is still returned with this machine's separators so
        // callers get a usable string.
        return r ?? (stored == null ? null : Native(stored.Trim().Trim('"')));
    }
}
/// <summary>
/// Tắt theo từng lớp của khối PDF nhập (Lorlefen: underlay). Khoá XDATA AdeskUnderlayLayerOverrideData
/// trên khối: mỗi chuỗi = tên một lớp tắt.
/// </summary>
public static class PdfLayers
{
    public const string App = "AdeskUnderlayLayerOverrideData";

    public static System.Collections.Generic.HashSet<string> Off(ACadSharp.Entities.Entity u)
    {
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        if (u != null && u.ExtendedData.TryGet(App, out var xd))
            foreach (var r in xd.Records.OfType<ACadSharp.XData.ExtendedDataString>())
                if (!string.IsNullOrEmpty(r.Value))
                    set.Add(r.Value);
        return set;
    }

    public static void SetOff(ACadSharp.CadDocument doc, ACadSharp.Entities.Entity u,
        System.Collections.Generic.IEnumerable<string> off)
    {
        // Existing overrides are always cleared first, so an empty or null list leaves the entity
        // with no override data.
        Kx.Remove(u, App);
        var names = (off ?? System.Linq.Enumerable.Empty<string>())
            .Where(n => !string.IsNullOrEmpty(n)).Distinct(System.StringComparer.Ordinal).ToList();
        if (names.Count == 0)
            return;
        // The AppId is registered before the XDATA refers to it.
        if (doc != null && !doc.AppIds.Contains(App))
            doc.AppIds.Add(new ACadSharp.Tables.AppId(App));
        u.ExtendedData.Add(App, new ACadSharp.XData.ExtendedData(
            names.Select(n => (ACadSharp.XData.ExtendedDataRecord)new ACadSharp.XData.ExtendedDataString(n))));
    }

    public static string KeyOf(System.Collections.Generic.ICollection<string> off)
    {
        if (off == null || off.Count == 0)
            return "";
        return string.Join("\u0001", off.OrderBy(x => x, System.StringComparer.Ordinal));
    }
}
