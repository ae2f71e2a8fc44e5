/*
 * Resolves a hatch pattern by name to a base-grid form with scale 1 and angle 0, then rescales and
 * rotates that base copy onto a Hatch. Unit searches in a fixed order: a matching hatch already in
 * the drawing, the program's own material and floor patterns, .pat files on disk, and a built-in
 * table, with ANSI31 as the last resort. Files are found by Candidates and AutoCadPats and read by
 * ReadPat and Parse; FromFiles and Names keep their results in lock-guarded static dictionaries.
 * Apply and SetScaleAngle both go through Transform, so every stored pattern is the base grid
 * times the current scale and angle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    /// <summary>Thư viện mẫu hatch: tìm mẫu theo tên, quy về lưới gốc, áp tỉ lệ + góc.</summary>
    public static class PatternLib
    {
        /// <summary>Thư mục người dùng chứa file .pat (LocalApplicationData\DalmerixStudio\Hatch).</summary>
        public static string UserDir = DefaultUserDir();
        /// <summary>
        /// Any exception from the special-folder lookup leaves UserDir null; every user of UserDir
        /// tests for null or empty before touching the disk.
        /// </summary>
        private static string DefaultUserDir()
        {
            try
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalmerixStudio", "Hatch");
            }
            catch { return null; }
        }

        /// <summary>Lấy mẫu hatch theo tên, quy về lưới gốc (tỉ lệ 1, góc 0). Thứ tự: (1) hatch cùng tên
        /// trong bản vẽ; (2) 5 mẫu vật liệu Dalmerix; (3) mẫu sàn Dalmerix; (4) file .pat trên máy;
        /// (5) mẫu dựng sẵn; cuối cùng ANSI31. Trả null với SOLID hoặc tên rỗng.
        /// <paramref name="source"/> ghi nguồn dùng cho nhãn.</summary>
        public static HatchPattern Unit(CadDocument doc, string name, string hostDir, out string source)
        {
            // source is set before the early return, so a blank or SOLID name reports "SOLID"
            // together with a null pattern.
            source = "SOLID";
            name = (name ?? "").Trim();
            if (name.Length == 0 || name.Equals("SOLID", StringComparison.OrdinalIgnoreCase)) return null;
            if (doc != null)
            {
                // The first non-solid hatch whose pattern name matches case-insensitively wins,
                // and only if its pattern has at least one line.
                foreach (Hatch h in doc.Entities.OfType<Hatch>())
                {
                    if (!h.IsSolid && h.Pattern != null && h.Pattern.Lines.Count > 0
                        && string.Equals(h.Pattern.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        // The negated comparison also turns NaN into 1. If the hatch is annotative
                        // and AnnoScale.CurK is positive, that factor is folded in, matching the
                        // extra factor Apply multiplies in.
                        double s = h.PatternScale; if (!(s > 1e-12)) s = 1;
                        try { if (AnnoScale.IsAnnotative(h)) { double km = AnnoScale.CurK(h); if (km > 0) s *= km; } } catch { }
                        source = "bản vẽ";
                        // Undoes the hatch's scale and angle to recover the base grid. For
                        // example, with PatternScale 2, a current factor of 0.5 and angle 0.3, s
                        // becomes 1, so only the rotation is undone, by -0.3.
                        return Transform(h.Pattern, 1.0 / s, -h.PatternAngle, h.Pattern.Name);
                    }
                }
            }
            // Only indices 1 to 5 of MatNames are taken here; a match at any other index falls
            // through to the next source.
            int m = Array.FindIndex(KtPatterns.MatNames, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (m >= 1 && m <= 5)
            {   // 5 mẫu vật liệu Dalmerix
                Hatch tmp = new Hatch();
                // A throwaway Hatch is built at scale 1 and angle 0 so its pattern is already in
                // base form.
                KtWalls.SetPattern(tmp, m, 1.0, 0.0);
                source = "Dalmerix"; return tmp.Pattern;
            }
            for (int i = 0; i < KtPatterns.Floor.Length; i++)
                if (KtPatterns.Floor[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {   // mẫu sàn Dalmerix, không phụ thuộc file .pat
                    Hatch h2 = new Hatch(); KtPatterns.Apply(h2, 7 + i, 1.0, 0.0, new CSMath.XY(0, 0));
                    source = "Dalmerix"; return h2.Pattern;
                }
            Tuple<HatchPattern, string> f = FromFiles(name, hostDir);
            // A copy is returned because the cached pattern is shared by every caller; Transform
            // allocates new pattern and line objects.
            if (f != null) { source = f.Item2; return Copy(f.Item1, f.Item1.Name); }
            string[] rows;
            // Built-ins are parsed again on every call, so each caller gets its own instance.
            if (BuiltIn.TryGetValue(name, out rows)) { source = "dựng sẵn"; return Parse(name.ToUpperInvariant(), rows); }
            // Any name not found anywhere gets the ANSI31 lines under the requested upper-cased
            // name.
            source = "thay thế ANSI31"; return Parse(name.ToUpperInvariant(), BuiltIn["ANSI31"]);
        }

        /// <summary>Bộ đệm danh sách tên mẫu theo thư mục.</summary>
        static readonly Dictionary<string, List<KeyValuePair<string, string>>> namesCache = new Dictionary<string, List<KeyValuePair<string, string>>>();

        /// <summary>Đếm số file .pat trong thư mục — dùng làm phần khóa của bộ đệm.</summary>
        static int FileCount(string d)
        {
            // A missing, empty or unreadable directory counts as 0, so it still yields a stable
            // cache key.
            try { return !string.IsNullOrEmpty(d) && Directory.Exists(d) ? Directory.GetFiles(d, "*.pat").Length : 0; }
            catch { return 0; }
        }

        /// <summary>Danh sách tên mẫu + mô tả (từ các dòng *tên). Trộn thư mục hostDir, thư mục
        /// người dùng rồi file .pat của AutoCAD, có khử trùng (tên thấy trước được giữ).
        /// Luôn có SOLID và các mẫu dựng sẵn. Kết quả được đệm.</summary>
        public static List<KeyValuePair<string, string>> Names(string hostDir)
        {
            // Adding or removing a .pat file in hostDir or UserDir changes a count and so misses
            // the cache. Editing a file without changing the count reuses the old list.
            string key = hostDir + "|" + FileCount(hostDir) + "|" + FileCount(UserDir);
            // The cached list instance itself is returned, so every caller with the same key
            // shares one list.
            lock (namesCache) { List<KeyValuePair<string, string>> k; if (namesCache.TryGetValue(key, out k)) return k; }
            List<KeyValuePair<string, string>> res = NamesScan(hostDir);
            lock (namesCache) namesCache[key] = res;
            return res;
        }
        /// <summary>Quét thật, không đệm — để <see cref="Names"/> chỉ còn là phần phủ bộ đệm.</summary>
        static List<KeyValuePair<string, string>> NamesScan(string hostDir)
        {
            // SOLID always comes first, and the HashSet blocks any file from adding it again.
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("SOLID", "Tô đặc") };
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SOLID" };
            List<string> pool = new List<string>();
            foreach (string d in new[] { hostDir, UserDir })
                try { if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) pool.AddRange(Directory.GetFiles(d, "*.pat")); }
                catch { }
            pool.AddRange(AutoCadPats());
            // Files are read in pool order (hostDir, UserDir, then the discovered install files),
            // and duplicate paths are read once. The first file declaring a name decides its
            // description.
            foreach (string f in pool.Distinct(StringComparer.OrdinalIgnoreCase))
                try
                {
                    foreach (string raw in File.ReadLines(f))
                    {
                        string ln = raw.Trim(); if (!ln.StartsWith("*")) continue;
                        // A header "*NAME, text" gives name NAME and description "text". A header
                        // without a comma makes the rest of the line the name with an empty
                        // description, and a bare "*" is skipped.
                        int cm = ln.IndexOf(','); string nm = (cm > 0 ? ln.Substring(1, cm - 1) : ln.Substring(1)).Trim();
                        if (nm.Length > 0 && have.Add(nm)) list.Add(new KeyValuePair<string, string>(nm.ToUpperInvariant(), cm > 0 ? ln.Substring(cm + 1).Trim() : ""));
                    }
                }
                catch { }
            // Built-ins come last and only fill names that no file supplied.
            foreach (string b in BuiltIn.Keys)
                if (have.Add(b)) list.Add(new KeyValuePair<string, string>(b.ToUpperInvariant(), "dựng sẵn"));
            return list;
        }

        /// <summary>Gán mẫu đã quy về lưới gốc (lấy từ <see cref="Unit"/>) cho hatch với tỉ lệ + góc.
        /// <paramref name="unit"/> null → tô đặc. Hatch annotative nhân thêm hệ số tỉ lệ hiện hành.</summary>
        public static void Apply(Hatch h, HatchPattern unit, double scale, double angle, bool custom)
        {
            // A null unit means solid fill, and the stored scale and angle are reset to 1 and 0.
            if (unit == null) { h.IsSolid = true; h.Pattern = HatchPattern.Solid; h.PatternType = HatchPatternType.PreDefined; KtWalls.SetScaleAngle(h, 1, 0); return; }
            // A non-positive or NaN scale falls back to 1, and a failing or non-positive
            // annotative factor falls back to 1.
            if (!(scale > 1e-12)) scale = 1;
            double kv = 1.0;
            try { if (AnnoScale.IsAnnotative(h)) { kv = AnnoScale.CurK(h); if (!(kv > 0)) kv = 1; } } catch { kv = 1; }
            h.IsSolid = false;
            // The line geometry carries scale times kv, while KtWalls.SetScaleAngle below receives
            // scale without kv.
            h.Pattern = Transform(unit, scale * kv, angle, unit.Name);
            h.PatternType = custom ? HatchPatternType.Custom : HatchPatternType.UserDefined;
            // lưu tỉ lệ/góc của hatch
            KtWalls.SetScaleAngle(h, scale, angle);
        }
        /// <summary>Đặt tỉ lệ + góc hatch: quy lưới về gốc rồi áp tỉ lệ/góc mới, để tỉ lệ không cộng dồn.</summary>
        public static void SetScaleAngle(Hatch h, double scale, double angle)
        {
            // Solid or line-less hatches have no geometry to rescale, so only the stored values
            // are updated.
            if (h.IsSolid || h.Pattern == null || h.Pattern.Lines.Count == 0) { KtWalls.SetScaleAngle(h, scale, angle); return; }
            double cur = h.PatternScale; if (!(cur > 1e-12)) cur = 1;
            // An invalid new scale keeps the current one, so the call then only changes the angle.
            if (!(scale > 1e-12)) scale = cur;
            // Rescaling from the base avoids compounding. With current scale 2 and new scale 3,
            // the lines end at 1.5 times their present size, not 6 times.
            HatchPattern baseP = Transform(h.Pattern, 1.0 / cur, -h.PatternAngle, h.Pattern.Name); // quy về GỐC
            h.Pattern = Transform(baseP, scale, angle, h.Pattern.Name);                             // áp mới
            KtWalls.SetScaleAngle(h, scale, angle);
        }
        /// <summary>Nhân tỉ lệ (k) và quay (a) TẤT CẢ đường của mẫu — quay điểm gốc,
        /// vector lặp và nhân tỉ lệ từng độ dài nét.</summary>
        static HatchPattern Transform(HatchPattern p, double k, double a, string name)
        {
            // Each base point and offset is rotated by a, then multiplied by k. For example, k=2,
            // a=π/2 and base point (1,0) give (0,2). Dash lengths are only scaled, and line angles
            // get a added.
            double c = Math.Cos(a), s = Math.Sin(a);   // chiều quay như AutoCAD: x cos - y sin, x sin + y cos
            HatchPattern o = new HatchPattern(name) { Description = p.Description };
            foreach (HatchPattern.Line l in p.Lines)
                o.Lines.Add(new HatchPattern.Line
                {
                    Angle = l.Angle + a,
                    BasePoint = new CSMath.XY((l.BasePoint.X * c - l.BasePoint.Y * s) * k, (l.BasePoint.X * s + l.BasePoint.Y * c) * k),
                    Offset = new CSMath.XY((l.Offset.X * c - l.Offset.Y * s) * k, (l.Offset.X * s + l.Offset.Y * c) * k),
                    DashLengths = l.DashLengths.Select(d => d * k).ToList()
                });
            return o;
        }
        /// <summary>
        /// With k=1 and a=0, Transform yields a deep copy of the line list under a new name.
        /// </summary>
        static HatchPattern Copy(HatchPattern p, string name) { return Transform(p, 1, 0, name); }
        static HatchPattern Parse(string name, IEnumerable<string> rows)
        {
            HatchPattern hp = new HatchPattern(name);
            foreach (string r0 in rows)
            {
                // Text after ';' is dropped, then empty comma fields are discarded before
                // counting.
                string r = r0; int cm = r.IndexOf(';'); if (cm >= 0) r = r.Substring(0, cm);
                string[] t = r.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                // A row needs at least five numbers, in the order angle in degrees, base x, base
                // y, offset along, offset across. A short row or any unparsable token drops just
                // that row.
                if (t.Length < 5) continue;
                double[] v = new double[t.Length]; bool ok = true;
                for (int i = 0; i < t.Length; i++)
                    if (!double.TryParse(t[i], NumberStyles.Float, CI, out v[i])) { ok = false; break; }
                if (!ok) continue;
                // The offset is given in the line's own frame and rotated into drawing axes. For
                // the row "45,0,0,0,3.175", the offset becomes about (-2.245, 2.245), and there
                // are no dashes, so the lines are continuous.
                double a = v[0] * Math.PI / 180.0, ca = Math.Cos(a), sa = Math.Sin(a);
                hp.Lines.Add(new HatchPattern.Line
                {
                    Angle = a,
                    BasePoint = new CSMath.XY(v[1], v[2]),
                    Offset = new CSMath.XY(v[3] * ca - v[4] * sa, v[3] * sa + v[4] * ca),
                    DashLengths = v.Skip(5).ToList()
                });
            }
            return hp;
        }
        static readonly Dictionary<string, Tuple<HatchPattern, string>> fileCache = new Dictionary<string, Tuple<HatchPattern, string>>(StringComparer.OrdinalIgnoreCase);
        static Tuple<HatchPattern, string> FromFiles(string name, string hostDir)
        {
            // thứ tự thư mục phụ thuộc hostDir nên khóa đệm gồm cả hostDir
            lock (fileCache)
            {
                // The key includes hostDir because it heads the search order.
                string key = hostDir + "|" + name;
                Tuple<HatchPattern, string> hit; if (fileCache.TryGetValue(key, out hit)) return hit;
                Tuple<HatchPattern, string> res = null;
                foreach (string f in Candidates(name, hostDir))
                {
                    HatchPattern hp = ReadPat(f, name);
                    if (hp != null && hp.Lines.Count > 0) { res = Tuple.Create(hp, Path.GetFileName(f)); break; }
                }
                // A miss is stored as null as well, so later calls with the same key return null
                // without scanning the disk again.
                fileCache[key] = res;
                return res;
            }
        }
        static IEnumerable<string> Candidates(string name, string hostDir)
        {
            List<string> dirs = new List<string>();
            if (!string.IsNullOrEmpty(hostDir)) dirs.Add(hostDir);
            if (!string.IsNullOrEmpty(UserDir)) dirs.Add(UserDir);
            // The exe folder's Hatch subfolder is tried before the exe folder itself.
            try { string b = AppContext.BaseDirectory; dirs.Add(Path.Combine(b, "Hatch")); dirs.Add(b); } catch { }
            try
            {   // lùi vài cấp tới AutoCAD\KienTruc\Hatch Pattern
                DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory);
                // Walks from the exe folder through at most 8 ancestors and adds only the first
                // matching folder.
                for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
                {
                    string hp = Path.Combine(d.FullName, "AutoCAD", "KienTruc", "Hatch Pattern");
                    if (Directory.Exists(hp)) { dirs.Add(hp); break; }
                }
            }
            catch { }
            // Because this is a lazy iterator, FromFiles stops at the first file that yields
            // lines. A file named after the pattern in any folder is tried before any combined
            // file.
            foreach (string d in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string p = Path.Combine(d, name + ".pat");
                if (File.Exists(p)) yield return p;
            }
            foreach (string d in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (string s in new[] { "acadiso.pat", "acad.pat" })
                {
                    string p = Path.Combine(d, s);
                    if (File.Exists(p)) yield return p;
                }
            // After all folder-based candidates, the discovered install files come last, with
            // acadiso.pat first.
            foreach (string p in AutoCadPats()) yield return p;
        }
        static List<string> patFiles;
        static List<string> AutoCadPats()
        {
            // The scan runs once per process, and its result is reused even if it found nothing.
            if (patFiles != null) return patFiles;
            List<string> found = new List<string>();
            // Searches under the roaming application data and Program Files roots. A root without
            // an Autodesk folder, or one that throws, is skipped.
            foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
                try
                {
                    string ad = Path.Combine(root, "Autodesk");
                    if (!Directory.Exists(ad)) continue;
                    Walk(new DirectoryInfo(ad), 0, found);
                }
                catch { }
            // acadiso.pat xếp trước acad.pat
            patFiles = found.OrderBy(f => Path.GetFileName(f).Equals("acadiso.pat", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
            return patFiles;
        }
        static void Walk(DirectoryInfo d, int depth, List<string> o)
        {
            // Recursion stops below depth 5, so at most six folder levels are visited, starting at
            // the vendor folder. Names starting with "." are skipped.
            if (depth > 5 || d.Name.StartsWith(".")) return;
            try
            {
                // Files are collected only from folders named Support, acadiso.pat before
                // acad.pat.
                if (d.Name.Equals("Support", StringComparison.OrdinalIgnoreCase))
                    foreach (string s in new[] { "acadiso.pat", "acad.pat" })
                    {
                        string p = Path.Combine(d.FullName, s);
                        if (File.Exists(p)) o.Add(p);
                    }
                foreach (DirectoryInfo sub in d.EnumerateDirectories())
                {
                    // Hidden folders, WebView folders and any folder whose name contains "Cache"
                    // are pruned, except UserDataCache, which is still searched.
                    if ((sub.Attributes & FileAttributes.Hidden) != 0) continue;
                    if (sub.Name.IndexOf("WebView", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (sub.Name.IndexOf("Cache", StringComparison.OrdinalIgnoreCase) >= 0
                        && !sub.Name.Equals("UserDataCache", StringComparison.OrdinalIgnoreCase)) continue;
                    Walk(sub, depth + 1, o);
                }
            }
            catch { }
        }
        static HatchPattern ReadPat(string file, string name)
        {
            try
            {
                List<string> rows = null; string keep = null;
                // Rows are collected from the matching header up to the next header, and the loop
                // exits there. Blank lines and ';' comment lines are not kept.
                foreach (string raw in File.ReadLines(file))
                {
                    string ln = raw.Trim();
                    if (ln.StartsWith("*"))
                    {
                        if (rows != null) break;    // xong mẫu đích
                        int cm = ln.IndexOf(',');
                        string nm = (cm > 0 ? ln.Substring(1, cm - 1) : ln.Substring(1)).Trim();
                        if (nm.Equals(name, StringComparison.OrdinalIgnoreCase)) { rows = new List<string>(); keep = nm.ToUpperInvariant(); }
                    }
                    else if (rows != null && ln.Length > 0 && !ln.StartsWith(";")) rows.Add(ln);
                }
                // An absent name or a read error gives null. A header without rows gives a pattern
                // with zero lines, which FromFiles rejects so the search moves on.
                return rows != null ? Parse(keep, rows) : null;
            }
            catch { return null; }
        }

        /// <summary>Mẫu dựng sẵn — dùng khi không có file .pat nào.</summary>
        static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["ANSI31"]   = new[] { "45,0,0,0,3.175" },
            ["ANSI32"]   = new[] { "45,0,0,0,9.525", "45,4.49013,0,0,9.525" },
            ["ANSI33"]   = new[] { "45,0,0,0,6.35", "45,4.49013,0,0,6.35,3.175,-1.5875" },
            ["ANSI37"]   = new[] { "45,0,0,0,3.175", "135,0,0,0,3.175" },
            ["ANSI38"]   = new[] { "45,0,0,0,3.175", "135,0,0,6.35,3.175,7.9375,-4.7625" },
            ["LINE"]     = new[] { "0,0,0,0,3.175" },
            ["NET"]      = new[] { "0,0,0,0,3.175", "90,0,0,0,3.175" },
            ["NET3"]     = new[] { "0,0,0,0,3.175", "60,0,0,0,3.175", "120,0,0,0,3.175" },
            ["DASH"]     = new[] { "0,0,0,3.175,3.175,3.175,-3.175" },
            ["CROSS"]    = new[] { "0,0,0,6.35,6.35,3.175,-9.525", "90,1.5875,-1.5875,6.35,6.35,3.175,-9.525" },
            ["DOTS"]     = new[] { "0,0,0,0.79375,1.5875,0,-1.5875" },
            ["SQUARE"]   = new[] { "0,0,0,0,3.175,3.175,-3.175", "90,0,0,0,3.175,3.175,-3.175" },
        };
        /// <summary>
        /// Invariant culture means '.' is always read as the decimal point, whatever the system
        /// locale.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    }
}
