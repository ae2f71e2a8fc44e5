/*
 * Keeps a tab-separated file of shared parameter definitions under local application data and
 * reads it into a static cache. The cache is reused while the path and the file's last write time
 * are unchanged. Version rises each time All builds a new list, so callers can tell when
 * definitions were reloaded. Ensure looks a name up through All, appends a new line with a fresh
 * GUID when absent, and clears the cache so the next read picks it up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dalmerix.Studio
{
    public static class KtSharedParams
    {
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                     "DalmerixStudio", "thamsochung.txt");

        public sealed class Def { public string Guid, Name; public string Kind = "L", Group = "", Note = ""; }

        static List<Def> cache;
        static DateTime cacheTime;
        static string cachePath;

        public static int Version { get; private set; }

        public static List<Def> All()
        {
            try
            {
                // A missing file keeps an existing empty cache for the same path without raising
                // Version; otherwise an empty list replaces the cache.
                if (!File.Exists(FilePath)) { if (cache != null && cachePath == FilePath && cache.Count == 0) return cache; cache = new List<Def>(); cachePath = FilePath; Version++; return cache; }
                var t = File.GetLastWriteTimeUtc(FilePath);
                if (cache != null && cachePath == FilePath && t == cacheTime) return cache;
                var L = new List<Def>();
                foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    var s = raw; if (s.Length == 0 || s.StartsWith("#")) continue;
                    var p = s.Split('\t');
                    // Lines with fewer than two fields or a blank name are skipped; Kind falls
                    // back to "L", and Group and Note are kept untrimmed.
                    if (p.Length < 2 || p[1].Trim() == "") continue;
                    L.Add(new Def { Guid = p[0].Trim(), Name = p[1].Trim(),
                                    Kind = p.Length > 2 && p[2].Trim() != "" ? p[2].Trim() : "L",
                                    Group = p.Length > 3 ? p[3] : "", Note = p.Length > 4 ? p[4] : "" });
                }
                cache = L; cacheTime = t; cachePath = FilePath; Version++; return cache;
            }
            catch { return cache ?? new List<Def>(); }
        }

        public static Def Find(string name)
        {
            // Name match ignores case, and the first entry wins when a name appears twice.
            foreach (var d in All()) if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        public static string Ensure(string name, string kind, string note = "", string group = "Lorlefen")
        {
            var d = Find(name);
            if (d != null) return d.Guid;
            var guid = Guid.NewGuid().ToString("D");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                bool fresh = !File.Exists(FilePath);
                // Opens in append mode with UTF-8 without a byte order mark; the header line is
                // written only when the file did not exist.
                using (var sw = new StreamWriter(FilePath, true, new UTF8Encoding(false)))
                {
                    if (fresh) sw.WriteLine("# Tham số dùng chung Lorlefen (như Shared Parameters của Revit): GUID<TAB>tên<TAB>loại L/N/B<TAB>nhóm<TAB>ghi chú");
                    // Tabs in the text fields become spaces, and newlines in the note become
                    // spaces, so each definition stays one line with five columns.
                    sw.WriteLine(guid + "\t" + name.Replace('\t', ' ') + "\t" + (kind ?? "L") + "\t" + (group ?? "").Replace('\t', ' ') + "\t" + (note ?? "").Replace('\t', ' ').Replace('\n', ' '));
                }
            }
            catch { }
            // Dropping the cache forces All to reread even when the write time reads the same; if
            // writing failed, the returned GUID is not in the file.
            cache = null;
            return guid;
        }

        public static string FieldKey(Def d) { return "SP:" + d.Name; }
    }
}
