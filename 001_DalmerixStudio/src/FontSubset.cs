/*
 * Builds per-export TrueType subsets for the PDF writer. PdfFaces first gathers one shared set of
 * code points from the base ranges and all scene text. Map then runs FontSubset.Make once for each
 * typeface object and caches the result under a lock. Make reads the font bytes, calls Subset,
 * reloads the result through SkiaSharp and compares a few glyph ids. Subset parses the table
 * directory, seeds kept glyphs from cmap, follows composite components, empties every unkept glyph
 * slot, drops the listed tables and reassembles the file with new checksums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Prune glyph outlines from installed fonts before handing them to the PDF
/// writer. The subsetter keeps only the glyphs the drawing can use and
/// rewrites loca/glyf and drops layout tables; glyph ids and metrics are
/// untouched. Any failure returns null and the caller keeps the original.
/// </summary>
public static class FontSubset
{
    // ASCII + Latin-1 + Vietnamese + the punctuation/symbol repertoire the
    // app's renderer and mtext formatting can emit.
    private static readonly int[][] BaseRanges = new int[][]
    {
        new[] { 0x0020, 0x007E }, new[] { 0x00A0, 0x00FF },
        new[] { 0x0102, 0x0103 }, new[] { 0x0110, 0x0111 }, new[] { 0x0128, 0x0129 },
        new[] { 0x0168, 0x0169 }, new[] { 0x01A0, 0x01A1 }, new[] { 0x01AF, 0x01B0 },
        new[] { 0x1EA0, 0x1EF9 },
        new[] { 0x0300, 0x0303 }, new[] { 0x0309, 0x0309 }, new[] { 0x0323, 0x0323 },
        new[] { 0x2013, 0x2014 }, new[] { 0x2018, 0x201D }, new[] { 0x2022, 0x2022 }, new[] { 0x2026, 0x2026 },
        new[] { 0x20AB, 0x20AC }, new[] { 0x2205, 0x2205 },
        new[] { 0x2248, 0x2248 }, new[] { 0x2260, 0x2265 }, new[] { 0x221A, 0x221E },
        new[] { 0x03A6, 0x03A6 }, new[] { 0x03A9, 0x03A9 }, new[] { 0x03C6, 0x03C6 },
        new[] { 0xFFFD, 0xFFFD },
    };

    /// <summary>
    /// Adds every code point in each inclusive [start, end] pair, so each subset covers this
    /// repertoire even when no scene text uses it.
    /// </summary>
    public static void AddBase(HashSet<int> set)
    {
        foreach (var r in BaseRanges)
            for (int c = r[0]; c <= r[1]; c++) set.Add(c);
    }

    public static void AddText(HashSet<int> set, string? s)
    {
        if (string.IsNullOrEmpty(s)) return;
        for (int i = 0; i < s.Length; i++)
        {
            // A valid surrogate pair becomes one supplementary code point and its low half is
            // skipped; for example D83D DE00 adds 0x1F600. A lone surrogate is added as its own
            // UTF-16 value.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                set.Add(char.ConvertToUtf32(s[i], s[i + 1]));
                i++;
            }
            else set.Add(s[i]);
        }
    }

    /// <summary>
    /// Returns null when the typeface is null, the stream is unusable, subsetting or loading fails,
    /// or a probed glyph id differs. A non-null result is a new typeface the caller must dispose.
    /// </summary>
    public static SKTypeface? Make(SKTypeface? tf, ICollection<int> chars)
    {
        if (tf is null) return null;
        try
        {
            byte[] font;
            using (var stream = tf.OpenStream(out int ttc))
            {
                // A face at a nonzero collection index is refused; a whole collection at index 0
                // fails the header check in Subset.
                if (stream is null || ttc != 0) return null;
                font = new byte[stream.Length];
                // A single Read call must fill the buffer; a short read yields null rather than a
                // truncated font.
                if (stream.Read(font, font.Length) != font.Length) return null;
            }
            var sub = Subset(font, chars);
            if (sub is null) return null;
            // CreateCopy gives the SKData its own copy of the subset bytes.
            var tf2 = SKTypeface.FromData(SKData.CreateCopy(sub));
            if (tf2 is null) return null;
            // Verify before committing: glyph ids must survive unchanged.
            foreach (int cp in new[] { 'A', 'a', '0', 'ệ' })
                if (tf.GetGlyph(cp) != tf2.GetGlyph(cp)) { tf2.Dispose(); return null; }
            return tf2;
        }
        catch (Exception)
        {
            // Malformed tables can push reads past the array; any such exception becomes null, so
            // the original face is kept.
            return null;
        }
    }

    /// <summary>
    /// Font fields are big-endian. U32/U16 read unsigned values, S16 reads signed ones, and W32/W16
    /// write values back in the same order.
    /// </summary>
    private static uint U32(byte[] b, int o) =>
        ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

    private static int U16(byte[] b, int o) => (b[o] << 8) | b[o + 1];

    private static short S16(byte[] b, int o) => (short)((b[o] << 8) | b[o + 1]);

    private static void W32(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24);
        b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8);
        b[o + 3] = (byte)v;
    }

    private static void W16(byte[] b, int o, int v)
    {
        b[o] = (byte)(v >> 8);
        b[o + 1] = (byte)v;
    }

    // Layout tables reference glyph ids; they are dropped along with color
    // and bitmap tables.
    private static readonly HashSet<string> Drop = new()
    {
        "GPOS", "GSUB", "GDEF", "BASE", "JSTF", "MATH", "kern", "hdmx", "VDMX", "LTSH", "DSIG", "PCLT", "meta",
        "morx", "mort", "feat", "prop",
        "EBDT", "EBLC", "EBSC", "CBDT", "CBLC", "sbix", "COLR", "CPAL", "SVG ",
    };

    /// <summary>Glyph-id-preserving subset of a TrueType font. Variable and
    /// CFF fonts are skipped (outline offsets are not just a loca rewrite).</summary>
    public static byte[]? Subset(byte[] f, ICollection<int> chars)
    {
        if (f == null || f.Length < 12) return null;
        uint sc = U32(f, 0);
        if (sc != 0x00010000 && sc != 0x74727565) return null; // TrueType / 'true'
        int nt = U16(f, 4);
        // The offset table is 12 bytes and each directory record is 16, so 20 tables need at least
        // 332 bytes.
        if (12 + nt * 16 > f.Length) return null;
        var dir = new Dictionary<string, int[]>();
        for (int i = 0; i < nt; i++)
        {
            int e = 12 + i * 16;
            string tag = System.Text.Encoding.ASCII.GetString(f, e, 4);
            // Record layout is tag, checksum (ignored here), offset, length. Each table must lie
            // inside the file, and a duplicate tag keeps its last record.
            int off = (int)U32(f, e + 8), len = (int)U32(f, e + 12);
            if (off < 0 || len < 0 || off + len > f.Length) return null;
            dir[tag] = new[] { off, len };
        }
        foreach (var t in new[] { "head", "maxp", "loca", "glyf", "cmap", "hhea", "hmtx" })
            if (!dir.ContainsKey(t)) return null;
        // Subset only rewrites glyf/loca, so variable and CFF outlines are rejected.
        if (dir.ContainsKey("gvar") || dir.ContainsKey("fvar") || dir.ContainsKey("CFF ") || dir.ContainsKey("CFF2")) return null;
        int h = dir["head"][0];
        // indexToLocFormat at head+50: 0 means 16-bit loca entries that store offset/2, anything
        // else means 32-bit offsets.
        int locFmt = S16(f, h + 50);
        int numGlyphs = U16(f, dir["maxp"][0] + 4);
        if (numGlyphs <= 0) return null;
        int locOff = dir["loca"][0], glyfOff = dir["glyf"][0], glyfLen = dir["glyf"][1];
        // loca has numGlyphs+1 entries, and glyph i occupies bytes [loca[i], loca[i+1]) of glyf. A
        // short entry 0x0123 means byte offset 0x246.
        var loca = new int[numGlyphs + 1];
        for (int i = 0; i <= numGlyphs; i++)
        {
            loca[i] = (int)(locFmt == 0 ? (uint)U16(f, locOff + 2 * i) * 2 : U32(f, locOff + 4 * i));
            // Offsets must stay inside glyf and never decrease, so every length derived below is
            // non-negative.
            if (loca[i] < 0 || loca[i] > glyfLen || (i > 0 && loca[i] < loca[i - 1])) return null;
        }

        var keep = new bool[numGlyphs];
        keep[0] = true; // .notdef; also carries widths for unmapped code points
        var seeds = CmapGlyphs(f, dir["cmap"][0], dir["cmap"][1], chars, numGlyphs);
        if (seeds == null) return null;
        foreach (int gid in seeds)
            if (gid > 0 && gid < numGlyphs) keep[gid] = true;
        // Composite glyphs pull in their components. Loop in case a component
        // is itself composite.
        var stack = new Stack<int>();
        // Every seed goes on the stack so its components are scanned.
        for (int i = 0; i < numGlyphs; i++) if (keep[i]) stack.Push(i);
        while (stack.Count > 0)
        {
            int gid = stack.Pop();
            int p = glyfOff + loca[gid];
            int len = loca[gid + 1] - loca[gid];
            // A glyph header is 10 bytes, and a negative numberOfContours marks a composite.
            if (len < 10 || S16(f, p) >= 0) continue; // empty or simple
            int q = p + 10, end = p + len;
            while (q + 4 <= end)
            {
                int flags = U16(f, q), comp = U16(f, q + 2);
                q += 4;
                // Only newly kept glyphs are pushed, so each glyph is scanned at most once and
                // component cycles still terminate.
                if (comp < numGlyphs && !keep[comp]) { keep[comp] = true; stack.Push(comp); }
                // Flag bit 1 means the two arguments are 16-bit words (4 bytes); otherwise they
                // take 2 bytes.
                q += (flags & 1) != 0 ? 4 : 2;
                // A scale takes 2 bytes, separate x/y scales 4, and a 2x2 matrix 8. Instructions
                // after the last component are not scanned.
                q += (flags & 8) != 0 ? 2 : (flags & 64) != 0 ? 4 : (flags & 128) != 0 ? 8 : 0;
                if ((flags & 32) == 0) break; // MORE_COMPONENTS
            }
        }

        var glyf = new MemoryStream();
        var newLoca = new int[numGlyphs + 1];
        // Every glyph keeps its slot, so glyph ids and hmtx stay valid. A dropped glyph gets
        // newLoca[g] == newLoca[g+1], which is a zero-length outline.
        for (int g = 0; g < numGlyphs; g++)
        {
            newLoca[g] = (int)glyf.Length;
            if (!keep[g]) continue;
            int len = loca[g + 1] - loca[g];
            glyf.Write(f, glyfOff + loca[g], len);
            while (glyf.Length % 4 != 0) glyf.WriteByte(0);
        }
        newLoca[numGlyphs] = (int)glyf.Length;
        // Short loca can address at most 65535*2 = 131070 bytes. A larger result gives up instead
        // of switching formats, which would also require changing head.
        if (locFmt == 0 && newLoca[numGlyphs] / 2 > 65535) return null;
        // Written in the source format, so head's indexToLocFormat stays correct. Kept glyphs are
        // padded to 4 bytes, so halved offsets are exact.
        var newLocaB = new byte[(locFmt == 0 ? 2 : 4) * (numGlyphs + 1)];
        for (int i = 0; i <= numGlyphs; i++)
            if (locFmt == 0) W16(newLocaB, 2 * i, newLoca[i] / 2);
            else W32(newLocaB, 4 * i, (uint)newLoca[i]);

        // Ordinal sorting by tag keeps the output directory in the tag order sfnt readers search.
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var kv in dir)
        {
            if (Drop.Contains(kv.Key)) continue;
            byte[] data;
            if (kv.Key == "glyf") data = glyf.ToArray();
            else if (kv.Key == "loca") data = newLocaB;
            else if (kv.Key == "post" && kv.Value[1] >= 32)
            {
                // Glyph names (2.0/2.5) are dropped; the format-3 header
                // carries none.
                data = new byte[32];
                // Only the 32-byte header is kept and its version is set to 3.0, so no glyph-name
                // data follows.
                Array.Copy(f, kv.Value[0], data, 0, 32);
                W32(data, 0, 0x00030000);
            }
            else
            {
                data = new byte[kv.Value[1]];
                Array.Copy(f, kv.Value[0], data, 0, data.Length);
            }
            if (kv.Key == "head" && data.Length >= 12) W32(data, 8, 0); // checkSumAdjustment, recomputed below
            tables[kv.Key] = data;
        }

        // pow = floor(log2(nOut)); for 13 tables, pow is 3, searchRange 128, entrySelector 3 and
        // rangeShift 13*16-128 = 80.
        int nOut = tables.Count, pow = 0;
        while ((1 << (pow + 1)) <= nOut) pow++;
        int est = 12 + nOut * 16;
        // The estimate is exact: header, directory and each table rounded up to 4 bytes.
        foreach (var kv in tables) est += (kv.Value.Length + 3) & ~3;
        var o = new byte[est];
        W32(o, 0, sc); W16(o, 4, nOut); W16(o, 6, (1 << pow) * 16);
        W16(o, 8, pow); W16(o, 10, nOut * 16 - (1 << pow) * 16);
        int idx = 0, pos = 12 + nOut * 16, headP = -1;
        foreach (var kv in tables)
        {
            int e = 12 + 16 * idx++;
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(kv.Key), 0, o, e, 4);
            System.Array.Copy(kv.Value, 0, o, pos, kv.Value.Length);
            // The checksum covers the table plus its padding, and the padding is still zero from
            // the array allocation.
            W32(o, e + 4, Sum(o, pos, kv.Value.Length));
            W32(o, e + 8, (uint)pos);
            W32(o, e + 12, (uint)kv.Value.Length);
            if (kv.Key == "head") headP = pos;
            pos += (kv.Value.Length + 3) & ~3;
        }
        // head's checkSumAdjustment was zeroed earlier, so the whole-file sum excludes it. The
        // stored value is the sfnt checksum constant minus that sum.
        if (headP >= 0) W32(o, headP + 8, 0xB1B0AFBAu - Sum(o, 0, o.Length));
        return o;
    }

    /// <summary>
    /// Sums big-endian 32-bit words with wrapping, rounding the length up to 4 bytes; bytes past
    /// the array end count as zero. A length of 5 sums 8 bytes.
    /// </summary>
    private static uint Sum(byte[] b, int off, int len)
    {
        uint s = 0;
        int end = off + ((len + 3) & ~3);
        for (int i = off; i < end; i += 4)
            s += ((uint)(i < b.Length ? b[i] : 0) << 24) | ((uint)(i + 1 < b.Length ? b[i + 1] : 0) << 16) | ((uint)(i + 2 < b.Length ? b[i + 2] : 0) << 8) | (uint)(i + 3 < b.Length ? b[i + 3] : 0);
        return s;
    }

    // Formats 0, 4, 6 and 12 of Unicode and Windows encoding records; other
    // records are ignored. Symbol-encoded cmaps are also probed at U+F000 + code.
    private static List<int>? CmapGlyphs(byte[] f, int co, int cl, ICollection<int> chars, int ng)
    {
        var seeds = new List<int>();
        int n = U16(f, co + 2); bool any = false;
        for (int r = 0; r < n; r++)
        {
            // Encoding records are 8 bytes from cmap+4: platform, encoding, subtable offset
            // relative to cmap.
            int plat = U16(f, co + 4 + r * 8), enc = U16(f, co + 6 + r * 8);
            int so = co + (int)U32(f, co + 8 + r * 8);
            // The subtable needs at least its 4-byte header inside cmap.
            if (so < co || so + 4 > co + cl) continue;
            bool sym = plat == 3 && enc == 0;
            if (!(plat == 0 || (plat == 3 && (enc == 1 || enc == 10 || enc == 0)))) continue;
            int fmt = U16(f, so);
            // Placeholder only; each branch below either assigns a lookup or skips the record.
            Func<int, int> lookup = null!;
            if (fmt == 4)
            {
                int segX2 = U16(f, so + 6);
                // endCode starts at so+14, then a 2-byte pad, then startCode, idDelta and
                // idRangeOffset, each segX2 bytes long.
                int ends = so + 14, starts = ends + segX2 + 2, deltas = starts + segX2, ranges = deltas + segX2;
                lookup = c =>
                {
                    if (c > 0xFFFF) return 0;
                    // Takes the first segment whose endCode is at or above c; if c lies below that
                    // segment's start it is unmapped.
                    for (int i = 0; i < segX2; i += 2)
                    {
                        int end = U16(f, ends + i);
                        if (c > end) continue;
                        int start = U16(f, starts + i); if (c < start) return 0;
                        int delta = U16(f, deltas + i), ro = U16(f, ranges + i);
                        // The delta adds modulo 65536: c=0x41 with delta 0xFFE3 gives glyph 0x24.
                        if (ro == 0) return (c + delta) & 0xFFFF;
                        // idRangeOffset is measured from its own slot, so the glyph id sits ro
                        // bytes past that slot plus 2 bytes per code after start.
                        int p = ranges + i + ro + 2 * (c - start);
                        if (p + 2 > f.Length) return 0;
                        int g = U16(f, p);
                        return g == 0 ? 0 : (g + delta) & 0xFFFF;
                    }
                    return 0;
                };
            }
            else if (fmt == 12)
            {
                // Groups are 12 bytes from so+16: startChar, endChar, startGlyph. For example,
                // group 0x1F600–0x1F64F starting at glyph 900 maps 0x1F602 to 902.
                int ngr = (int)U32(f, so + 12);
                lookup = c =>
                {
                    for (int i = 0; i < ngr; i++)
                    {
                        int g = so + 16 + i * 12;
                        uint start = U32(f, g), end = U32(f, g + 4);
                        if (c >= start && c <= end) return (int)(U32(f, g + 8) + (c - start));
                    }
                    return 0;
                };
            }
            else if (fmt == 6)
            {
                int first = U16(f, so + 6), cnt = U16(f, so + 8);
                // Format 6 maps the entryCount codes from firstCode to consecutive 16-bit glyph
                // ids; other codes give 0.
                lookup = c => c >= first && c < first + cnt ? U16(f, so + 10 + 2 * (c - first)) : 0;
            }
            else if (fmt == 0) lookup = c => c < 256 ? f[so + 6 + c] : 0;
            else continue;
            // Seeds from all usable subtables are pooled, and duplicates are harmless.
            any = true;
            foreach (int c in chars)
            {
                int gid = lookup(c);
                if (gid > 0 && gid < ng) seeds.Add(gid);
                // For symbol-encoded records, each code below 256 is also looked up at 0xF000 +
                // code.
                if (sym && c < 256)
                {
                    gid = lookup(0xF000 + c);
                    if (gid > 0 && gid < ng) seeds.Add(gid);
                }
            }
        }
        // Null when no supported subtable exists, which makes Subset give up.
        return any ? seeds : null;
    }
}

/// <summary>Per-export font subsets, built from the text of the model and
/// paper scenes.</summary>
public sealed class PdfFaces : IDisposable
{
    /// <summary>
    /// One set is shared by every face and is complete once the constructor returns, so all subsets
    /// cover the same characters.
    /// </summary>
    private readonly HashSet<int> chars = new();
    /// <summary>
    /// Keyed by reference, so each distinct typeface object gets its own subset and cache entry.
    /// </summary>
    private readonly Dictionary<SKTypeface, SKTypeface> map = new(ReferenceEqualityComparer.Instance);

    public PdfFaces(CadScene cs, IList<PlotPage>? pages)
    {
        FontSubset.AddBase(chars);
        if (cs?.Scene != null) Collect(cs.Scene);
        if (pages != null) foreach (var pg in pages)
            if (pg.Layout != null)
            {
                // A missing paper scene is built once and stored on the page, so later drawing
                // reuses it; this requires cs to be non-null whenever a page has a layout.
                pg.Paper ??= CadScene.FromBlock(cs!.Doc, pg.Layout.AssociatedBlock, pg.Layout.Name, true).Scene;
                Collect(pg.Paper);
            }
    }

    private void Collect(Scene s)
    {
        foreach (var p in s.Items)
        {
            FontSubset.AddText(chars, p.Text);
            // Image names and linetype mark template text are collected as well as item text.
            FontSubset.AddText(chars, p.ImgName);
            if (p.LtMarks != null)
                foreach (var m in p.LtMarks)
                    if (m?.Tpl != null) FontSubset.AddText(chars, m.Tpl.Text);
        }
    }

    /// <summary>
    /// The first call for a typeface does the subsetting under the lock. Whatever it produces,
    /// including the original face on failure, is cached, so failures are not retried.
    /// </summary>
    public SKTypeface? Map(SKTypeface? tf)
    {
        if (tf is null) return null;
        lock (map)
        {
            if (!map.TryGetValue(tf, out var r))
            {
                r = FontSubset.Make(tf, chars);
                // A failed subset of a face that has the checked table falls back to a static
                // family member.
                if (r is null && IsVariable(tf))
                {
                    // Variable fonts are not subset; use a known static
                    // counterpart instead.
                    var st = StaticFor(tf);
                    if (st != null)
                    {
                        r = FontSubset.Make(st, chars);
                        // If the static face subsets, it is no longer needed and is disposed.
                        // Otherwise it is used as-is and the map owns it.
                        if (r != null) st.Dispose(); else r = st;
                    }
                }
                r ??= tf;
                map[tf] = r;
            }
            return r;
        }
    }

    private static bool IsVariable(SKTypeface tf)
    {
        // Looks for one table tag among the face's tags; any exception counts as not found.
        try { var t = tf.GetTableTags(); return t != null && Array.IndexOf(t, 0x66766172u) >= 0; }
        catch { return false; }
    }

    /// <summary>"Roboto"/"sans-serif" variable → /system/fonts/RobotoStatic.</summary>
    private static SKTypeface? StaticFor(SKTypeface tf)
    {
        // Only weights up to 500 and upright faces qualify, because the file opened below is a
        // regular upright face.
        if (tf.FontWeight > 500 || tf.FontSlant != SKFontStyleSlant.Upright) return null;
        string name = tf.FamilyName ?? "";
        if (!name.StartsWith("Roboto", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("sans-serif", StringComparison.OrdinalIgnoreCase)) return null;
        // Loads from that fixed path only when the file exists.
        try { return System.IO.File.Exists("/system/fonts/RobotoStatic-Regular.ttf") ? SKTypeface.FromFile("/system/fonts/RobotoStatic-Regular.ttf") : null; }
        catch { return null; }
    }

    /// <summary>
    /// Disposes only values that differ from their key, which are the faces this object created.
    /// The caller's typefaces are left alone, and the cache is emptied.
    /// </summary>
    public void Dispose()
    {
        lock (map)
        {
            foreach (var kv in map)
                if (kv.Key != kv.Value) kv.Value.Dispose();
            map.Clear();
        }
    }
}
