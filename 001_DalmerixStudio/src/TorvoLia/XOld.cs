/*
 * Reads an .xlsx package and keeps, for each worksheet, its row XML with shared-string cells
 * rewritten as inline strings, its merged ranges and its drawing anchors, plus the styles text.
 * Read walks workbook.xml, resolves each sheet through the workbook relationships, then follows
 * that sheet's own relationships to its drawing and the drawing's relationships to the images,
 * with Rels and Norm turning relative targets into zip entry paths. Images go into one Media list
 * shared by all sheets: each image path is loaded once, and every anchor that embeds it is
 * rewritten to the same rIdImg number. BaseFor and Names then query the loaded sheets.
 */
using System.Text.RegularExpressions;

namespace TorvoLia;

public class XOld
{
    public class Sheet
    {
        public string RowsXml = ""; // full <row> blocks
        public int Last; // used bottom row (0 = empty)
        public List<string> Merges = new();
        public List<string> Anchors = new(); // raw drawing anchors, r:embed remapped
    }
    public Dictionary<string, Sheet> Sheets = new();
    public List<byte[]> Media = new(); // xl/media payloads, 1-based rIdImg<n>
    public string Styles; // xl/styles.xml text

    /// <summary>
    /// Gives the row after one blank row below the last used row, e.g. Last 10 gives 12; an unknown
    /// or empty sheet gives 0.
    /// </summary>
    public int BaseFor(string name) =>
        Sheets.TryGetValue(name, out var s) && s.Last > 0 ? s.Last + 2 : 0;

    // Inline-string names in column A of the "Thống kê thép" sheet.
    public HashSet<string> Names()
    {
        // The set ignores case, so names differing only in case count once.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Sheets.TryGetValue("Thống kê thép", out var s)) return set;
        // Only inline-string cells in column A match, which after Read includes former
        // shared-string cells; &amp; is decoded last so "&amp;lt;" becomes "&lt;" rather than "<".
        foreach (Match m in Regex.Matches(s.RowsXml, @"<c r=""A\d+""[^>]*t=""inlineStr""[^>]*>\s*<is>\s*<t[^>]*>([^<]*)</t>"))
            set.Add(m.Groups[1].Value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&").Trim());
        return set;
    }

    /// <summary>
    /// A leading slash marks a package-absolute target; otherwise segments resolve against baseDir,
    /// e.g. "xl/worksheets" with "../drawings/drawing1.xml" gives "xl/drawings/drawing1.xml", and
    /// extra ".." segments past the root are dropped.
    /// </summary>
    static string Norm(string baseDir, string target)
    {
        if (target.StartsWith("/")) return target.TrimStart('/');
        var parts = new List<string>(baseDir.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var p in target.Split('/'))
            if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (p != ".") parts.Add(p);
        return string.Join("/", parts);
    }

    static Dictionary<string, string> Rels(System.IO.Compression.ZipArchive z, string relPath, string baseDir)
    {
        // A missing .rels part yields an empty map, and a repeated Id keeps its last target.
        var d = new Dictionary<string, string>();
        var e = z.GetEntry(relPath);
        if (e == null) return d;
        string x;
        using (var sr = new StreamReader(e.Open())) x = sr.ReadToEnd();
        // Attribute order varies (some writers put Type last), so match the
        // whole element, then pull Id/Target in any order.
        foreach (Match m in Regex.Matches(x, @"<Relationship\b[^>]*>"))
        {
            var id = Regex.Match(m.Value, @"\bId=""([^""]+)""");
            var tg = Regex.Match(m.Value, @"\bTarget=""([^""]+)""");
            if (id.Success && tg.Success)
                d[id.Groups[1].Value] = Norm(baseDir, tg.Groups[1].Value);
        }
        return d;
    }

    static string Text(System.IO.Compression.ZipArchive z, string path)
    {
        var e = z.GetEntry(path);
        // Null signals an absent part, and callers skip or fail on it.
        if (e == null) return null;
        using var sr = new StreamReader(e.Open());
        return sr.ReadToEnd();
    }

    public static XOld Read(string path)
    {
        // Every failure, including a bad zip or malformed number, ends in null, so callers cannot
        // tell a corrupt file from a missing one.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
        try
        {
            // FileShare.ReadWrite: Excel keeps an exclusive write handle on an open .xls, which would
            // otherwise throw IOException("locked by another process").
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var z = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read);
            // Keep the source's own styles.
            var x = new XOld { Styles = Text(z, "xl/styles.xml") };
            var wbx = Text(z, "xl/workbook.xml");
            // Without workbook.xml there is no sheet list to follow.
            if (wbx == null) return null;
            var rels = Rels(z, "xl/_rels/workbook.xml.rels", "xl");
            var sst = new List<string>();
            var sstx = Text(z, "xl/sharedStrings.xml");
            if (sstx != null)
                foreach (Match m in Regex.Matches(sstx, @"<si>([\s\S]*?)</si>"))
                    sst.Add(string.Concat(Regex.Matches(m.Groups[1].Value, @"<t(?:\s[^>]*)?>([\s\S]*?)</t>").Cast<Match>().Select(t => t.Groups[1].Value)));
            var mediaIx = new Dictionary<string, int>();
            foreach (Match sm in Regex.Matches(wbx, @"<sheet\b[^>]*>"))
            {
                var nm = Regex.Match(sm.Value, @"\bname=""([^""]*)""");
                var rid = Regex.Match(sm.Value, @"\br:id=""([^""]+)""");
                if (!nm.Success || !rid.Success || !rels.TryGetValue(rid.Groups[1].Value, out var sheetPath)) continue;
                var xml = Text(z, sheetPath);
                if (xml == null) continue;
                var s = new Sheet();
                var sd = Regex.Match(xml, @"<sheetData>([\s\S]*?)</sheetData>");
                if (sd.Success)
                {
                    var rows = sd.Groups[1].Value;
                    // Inline shared strings: t="s" -> inline.
                    rows = Regex.Replace(rows, @"<c ([^>]*?)\bt=""s""([^>]*)>\s*<v>(\d+)</v>\s*</c>",
                        m => { int i = int.Parse(m.Groups[3].Value); return $"<c {m.Groups[1].Value}t=\"inlineStr\"{m.Groups[2].Value}><is><t xml:space=\"preserve\">{(i < sst.Count ? sst[i] : "")}</t></is></c>"; });
                    // Prefixed attributes are removed from row and cell start tags, leaving the
                    // rows free of prefixes declared on the source sheet's root.
                    rows = Regex.Replace(rows, @"<(row|c)\b[^>]*>", m => 
                        Regex.Replace(m.Value, @"\s[A-Za-z0-9]+:[A-Za-z0-9]+=""[^""]*""", "") // strip namespaced attributes (x14ac:dyDescent="...")
                    );
                    s.RowsXml = rows;
                    // Last is the largest r attribute among rows; rows without r are skipped, and
                    // Last stays 0 when none match.
                    foreach (Match r in Regex.Matches(rows, @"<row [^>]*\br=""(\d+)"""))
                        s.Last = Math.Max(s.Last, int.Parse(r.Groups[1].Value));
                }
                foreach (Match mg in Regex.Matches(xml, @"<mergeCell ref=""([^""]+)"""))
                    s.Merges.Add(mg.Groups[1].Value);
                // For "xl/worksheets/sheet1.xml" the relationships part is
                // "xl/worksheets/_rels/sheet1.xml.rels", with "xl/worksheets" as the base for
                // relative targets.
                var sdir = sheetPath.Substring(0, sheetPath.LastIndexOf('/'));
                var sheetRels = Rels(z, sdir + "/_rels/" + sheetPath.Substring(sheetPath.LastIndexOf('/') + 1) + ".rels", sdir);
                var drawing = Regex.Match(xml, @"<drawing r:id=""([^""]+)""");
                if (drawing.Success && sheetRels.TryGetValue(drawing.Groups[1].Value, out var dpath))
                {
                    var dx = Text(z, dpath);
                    if (dx != null)
                    {
                        var ddir = dpath.Substring(0, dpath.LastIndexOf('/'));
                        var drel = Rels(z, ddir + "/_rels/" + dpath.Substring(dpath.LastIndexOf('/') + 1) + ".rels", ddir);
                        // The backreference makes each match end at the closing tag of the same
                        // anchor kind, so the whole anchor is kept.
                        foreach (Match an in Regex.Matches(dx, @"<xdr:(oneCellAnchor|twoCellAnchor|absoluteAnchor)\b[\s\S]*?</xdr:\1>"))
                        {
                            var v = Regex.Replace(an.Value, @"r:embed=""([^""]+)""", em =>
                            {
                                // An Id with no drawing relationship, or one whose entry is
                                // missing, leaves the original r:embed text in place.
                                if (!drel.TryGetValue(em.Groups[1].Value, out var ipath)) return em.Value;
                                if (!mediaIx.TryGetValue(ipath, out var mid))
                                {
                                    var e = z.GetEntry(ipath);
                                    if (e == null) return em.Value;
                                    byte[] b;
                                    using (var ms = new System.IO.MemoryStream()) { using (var str = e.Open()) str.CopyTo(ms); b = ms.ToArray(); }
                                    // The id is the list count just after adding, so ids are
                                    // 1-based and match Media positions plus one.
                                    x.Media.Add(b); mid = x.Media.Count; mediaIx[ipath] = mid;
                                }
                                return "r:embed=\"rIdImg" + mid + "\"";
                            });
                            s.Anchors.Add(v);
                        }
                    }
                }
                // Only &amp; is decoded in sheet names, so "A &amp; B" is stored as "A & B". A
                // later sheet with the same name replaces the earlier one.
                x.Sheets[nm.Groups[1].Value.Replace("&amp;", "&")] = s;
            }
            // A workbook from which no sheet could be read gives null.
            return x.Sheets.Count > 0 ? x : null;
        }
        catch { return null; }
    }
}
