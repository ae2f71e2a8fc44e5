/*
 * Turns embedded OLE payloads into preview images. KeyOf hashes the bytes and calls Render at most
 * once per distinct hash, under a lock. It stores any image in ImageCache and remembers either the
 * key or a null miss. Render finds a compound-file signature and uses Cfb to split the file into
 * named streams, then tries CONTENTS, the presentation stream through OlePres, Ole10Native and
 * finally every stream through Picture; without the signature the bytes go straight to Picture.
 * Picture sniffs the leading bytes and dispatches to Emf, Wmf, Dib or SkiaSharp's decoder, and Wmf
 * and Emf replay metafile records onto an SKSurface with GDI-like object tables and drawing state.
 * WMF text can be repaired against strings from an embedded Office package, which Render exposes
 * through the thread-static pkgTexts only while OlePres runs.
 */
using System.Security.Cryptography;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Dựng ảnh xem trước cho dữ liệu OLE nhúng (compound file, WMF/EMF, DIB, PNG/JPEG…).
/// Ảnh dựng được đưa vào ImageCache, cache theo SHA1 của dữ liệu.</summary>
public static class OleRender
{
    /// <summary>
    /// Candidate strings for FixLossy, set by Render just before OlePres and cleared in its finally
    /// block; being per thread, a render on another thread sees its own value, and outside that
    /// window it is null so WmfText leaves decoded text unchanged.
    /// </summary>
    [ThreadStatic] static List<string>? pkgTexts;
    /// <summary>
    /// Maps the SHA1 hex of a payload to its cache key, or to null when rendering failed, so misses
    /// are remembered as well as hits; the dictionary also serves as the lock object in KeyOf.
    /// </summary>
    static readonly Dictionary<string, string?> keys = new();
    /// <summary>
    /// Windows-1252 encoding whose encoder throws on unmappable characters, so In1252 can test
    /// whether a character survives; null if registering or creating it throws.
    /// </summary>
    static readonly System.Text.Encoding? Ansi = GetAnsi();

    /// <summary>Nạp OLE vào ImageCache, trả key "mem:ole:" + SHA1 hex; null khi không dựng được ảnh.</summary>
    public static string? KeyOf(byte[]? data)
    {
        // Inputs under 200 bytes are rejected outright, without hashing or caching anything.
        if (data == null || data.Length < 200) return null;
        string h;
        // Uppercase hex of the 20-byte digest with the dashes removed, 40 characters, used both as
        // the dictionary key and as the key suffix.
        using (var sha = SHA1.Create()) h = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        // The whole lookup, render and store sequence runs under the lock, so two callers with the
        // same bytes never render twice, at the cost of serializing every render through KeyOf.
        lock (keys)
        {
            if (keys.TryGetValue(h, out var k)) return k;
            SKImage? img = null;
            // Any exception while parsing malformed data counts as a miss and is cached as null
            // exactly like a normal failure, so the same bad payload is never parsed again.
            try { img = Render(data); } catch { img = null; }
            k = img != null ? "mem:ole:" + h : null;
            // ImageCache only receives successful images; callers fetch them with the returned
            // "mem:ole:" plus hash string.
            if (img != null) ImageCache.Put(k!, img);
            keys[h] = k;
            return k;
        }
    }

    // Compound file: thử CONTENTS, \x02OlePres000, \x01Ole10Native rồi mọi stream; không phải CFB thì là ảnh thuần.
    static SKImage? Render(byte[] data)
    {
        // The compound-file signature is searched anywhere in the buffer, not just at offset 0,
        // and its position becomes the base for every header offset read in Cfb.
        int sig = IndexOf(data, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
        // Without the signature the whole buffer is treated as one picture.
        if (sig < 0) return Picture(data); // có thể là ảnh thuần (PNG/DIB/WMF…)
        // Cfb returns null when a FAT sector lies beyond the buffer or the directory has no
        // entries.
        var st = Cfb(data, sig);
        if (st == null) return null;
        // Streams are tried in a fixed priority and the first one that yields an image wins;
        // lookups ignore case because Cfb builds the map with a case-insensitive comparer.
        if (st.TryGetValue("CONTENTS", out var contents))
            if (Picture(contents) is { } cp) return cp;
        if (st.TryGetValue("\x02OlePres000", out var pres))
        {
            // The Package stream, when present, supplies text candidates for repairing WMF text
            // inside the presentation picture; they stay visible to WmfText only for this OlePres
            // call.
            pkgTexts = st.TryGetValue("Package", out var pkbox) ? PackageTexts(pkbox) : null;
            try { if (OlePres(pres) is { } op) return op; }
            finally { pkgTexts = null; }
        }
        // The stream must be longer than its 4-byte length prefix to carry any payload.
        if (st.TryGetValue("\x01Ole10Native", out var nat) && nat.Length > 4)
        {
            // Ole10Native: uint32 kích thước + dữ liệu. Thử phần sau, rồi quét magic PNG/JPEG/BMP.
            if (Picture(Slice(nat, 4, nat.Length - 4)) is { } n1) return n1;
            // If the payload after the prefix is not itself a picture, the first occurrence of
            // each PNG, JPEG and BMP signature is located and decoding is tried from there to the
            // end of the stream.
            foreach (var mg in new[] { new byte[] { 137, 80, 78, 71 },
                                       new byte[] { 0xFF, 0xD8, 0xFF },
                                       new byte[] { 0x42, 0x4D } })
            {
                int at = IndexOf(nat, mg);
                if (at >= 0 && Picture(Slice(nat, at, nat.Length - at)) is { } n2) return n2;
            }
        }
        // Last resort: the first stream, in the dictionary's enumeration order, that Picture
        // accepts.
        foreach (var e in st) if (Picture(e.Value) is { } any) return any;
        return null;
    }

    // Package là file Office (zip): gom text ô của sheet đang mở, sharedStrings và đoạn văn docx
    // làm ứng viên khôi phục ký tự bị mất ('?') khi text WMF lưu bằng ANSI.
    static List<string>? PackageTexts(byte[] pkg)
    {
        // Any failure opening the zip or parsing its XML yields null rather than a partial list.
        try
        {
            var shared = new List<string>();  // sharedStrings
            var uni = new List<string>();     // sharedStrings theo chỉ số
            var cells = new List<string>();   // text các ô của sheet đang mở
            var docPara = new List<string>(); // đoạn văn word/document.xml
            using (var ms = new MemoryStream(pkg))
            using (var z = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                // Returns null when the archive has no such entry, so every part is optional; xlsx
                // and docx parts are looked up in the same archive, so either kind of package
                // works.
                System.Xml.Linq.XDocument? Load(string n)
                {
                    var en = z.GetEntry(n);
                    if (en == null) return null;
                    using var s = en.Open();
                    return System.Xml.Linq.XDocument.Load(s);
                }
                // Joins every descendant element whose local name is t, which merges the text runs
                // of a rich string; the same helper reads inline-string cells and docx paragraphs.
                string SiText(System.Xml.Linq.XElement si) => string.Concat(si.Descendants()
                    .Where(q => q.Name.LocalName == "t").Select(q => q.Value));
                var shDoc = Load("xl/sharedStrings.xml");
                if (shDoc != null)
                    foreach (var si in shDoc.Root!.Elements().Where(q => q.Name.LocalName == "si"))
                    {
                        string v = SiText(si);
                        shared.Add(v); uni.Add(v);
                    }
                var wb = Load("xl/workbook.xml");
                var rels = Load("xl/_rels/workbook.xml.rels");
                if (wb != null && rels != null)
                {
                    // The active sheet index comes from activeTab on workbookView; a missing or
                    // unparsable attribute leaves 0, the first sheet.
                    var av = wb.Descendants().FirstOrDefault(q => q.Name.LocalName == "workbookView");
                    int active = 0;
                    var aa = av?.Attributes().FirstOrDefault(q => q.Name.LocalName == "activeTab");
                    if (aa != null) int.TryParse(aa.Value, out active);
                    var sheets = wb.Descendants().Where(q => q.Name.LocalName == "sheet").ToList();
                    if (active >= 0 && active < sheets.Count)
                    {
                        // The sheet's relationship id (the attribute with local name id) is
                        // resolved through workbook.xml.rels to the part's Target path.
                        var rid = sheets[active].Attributes().FirstOrDefault(q => q.Name.LocalName == "id");
                        string? tgt = rid == null ? null : rels.Root!.Elements()
                            .Where(q => (string?)q.Attribute("Id") == rid.Value)
                            .Select(q => (string?)q.Attribute("Target")).FirstOrDefault();
                        if (tgt != null)
                        {
                            // Absolute targets lose their leading slash; relative ones are taken
                            // from the xl folder, so Target worksheets/sheet2.xml loads
                            // xl/worksheets/sheet2.xml.
                            var wsd = Load(tgt.StartsWith("/") ? tgt.TrimStart('/') : "xl/" + tgt);
                            if (wsd != null) foreach (var c in wsd.Descendants().Where(q => q.Name.LocalName == "c"))
                            {
                                // Cells of type s hold an index into the shared strings, and
                                // out-of-range or unparsable indexes are skipped; inline and
                                // formula string cells contribute their own text, and other cells
                                // contribute nothing.
                                string? t = (string?)c.Attribute("t");
                                if (t == "s")
                                {
                                    var v = c.Elements().FirstOrDefault(q => q.Name.LocalName == "v");
                                    if (v != null && int.TryParse(v.Value, out int ix)
                                        && ix >= 0 && ix < uni.Count)
                                    {
                                        cells.Add(uni[ix]);
                                    }
                                }
                                else if (t == "inlineStr" || t == "str") cells.Add(SiText(c));
                            }
                        }
                    }
                }
                // Each paragraph element of the Word document becomes one candidate.
                var wd = Load("word/document.xml");
                if (wd != null) foreach (var p in wd.Descendants()
                    .Where(q => q.Name.LocalName == "p")) docPara.Add(SiText(p));
            }
            var raw = new List<string>();
            // Order is active-sheet cells, then all shared strings, then document paragraphs;
            // FixLossy returns the first match, so earlier sources win when two candidates fit.
            foreach (var ss in cells.Concat(shared).Concat(docPara))
            {
                if (string.IsNullOrEmpty(ss)) continue;
                raw.Add(ss);
                // Multi-line strings also add each non-empty line separately; for example a cell
                // holding A, CR LF, B adds the whole string, then A and B.
                foreach (var ln in ss.Split('\n'))
                {
                    string cl = ln.TrimEnd('\r');
                    if (cl.Length > 0 && cl != ss) raw.Add(cl);
                }
            }
            // Duplicates are removed, and an empty result becomes null so FixLossy returns early.
            return raw.Count > 0 ? raw.Distinct().ToList() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Registers the code-pages provider, which also makes the 1250, 1251 and 1258 lookups in
    /// WmfText available, then builds the strict 1252 encoding; the field initializer runs this
    /// before any member of the class is used.
    /// </summary>
    static System.Text.Encoding? GetAnsi()
    {
        try { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
              return System.Text.Encoding.GetEncoding(1252, System.Text.EncoderFallback.ExceptionFallback,
                                                         System.Text.DecoderFallback.ReplacementFallback); }
        catch { return null; }
    }

    /// <summary>
    /// Repairs text that lost characters in a single-byte code page. A candidate of the same length
    /// matches when each differing position is either a '?' in s where the candidate has a
    /// character outside 1252, or a character that Fold reduces to s's character. The first match
    /// replaces s. Example: s "Vi?t" against "Việt" matches because 'ệ' is not in 1252, and "Dang"
    /// against "Đang" matches because 'Đ' folds to 'D'.
    /// </summary>
    static string FixLossy(string s, List<string>? cands)
    {
        // With no candidates, empty text or no '?', s comes back unchanged, so text without a
        // question mark is never rewritten.
        if (cands == null || string.IsNullOrEmpty(s) || s.IndexOf('?') < 0) return s;
        foreach (var c in cands)
        {
            if (c.Length != s.Length) continue;
            bool ok = true;
            for (int i = 0; i < s.Length && ok; i++)
            {
                char a = s[i], b = c[i];
                if (a != b) ok = a == '?' ? !In1252(b) : Fold(b) == a;
            }
            if (ok) return c;
        }
        return s;
    }

    /// <summary>
    /// ASCII always passes; without the strict encoder anything up to U+00FF is accepted; otherwise
    /// the encoder's exception decides.
    /// </summary>
    static bool In1252(char u)
    {
        if (u < 0x80) return true;
        if (Ansi == null) return u <= 255;
        try { Ansi.GetBytes(new[] { u }); return true; } catch { return false; }
    }

    /// <summary>
    /// Reduces a character to its base letter: the D-stroke letters are mapped by hand because they
    /// have no canonical decomposition, and any other character takes the first char of its FormD
    /// form, so 'ế' gives 'e'.
    /// </summary>
    static char Fold(char u)
    {
        if (u == 0x0110) return 'D';
        if (u == 0x0111) return 'd';
        var d = u.ToString().Normalize(System.Text.NormalizationForm.FormD);
        return d.Length > 0 ? d[0] : u;
    }

    // Giải một ảnh đơn: EMF, WMF (có/không APM), BMP/PNG/JPEG/GIF, DIB thô.
    public static SKImage? RenderPicture(byte[]? b) => Picture(b);

    /// <summary>
    /// Sniffs the format from the leading bytes: an EMF header (record type 1 with the EMF
    /// signature at offset 40), a WMF with or without the placeable header, a BMP, PNG, JPEG or GIF
    /// signature decoded by SkiaSharp, or a bare DIB whose header size is 40, 108 or 124. Anything
    /// else, and any input under 16 bytes, yields null.
    /// </summary>
    static SKImage? Picture(byte[]? b)
    {
        if (b == null || b.Length < 16) return null;
        uint sig = BitConverter.ToUInt32(b, 0);
        if (sig == 1 && b.Length >= 88 && BitConverter.ToUInt32(b, 40) == 0x464D4520) return Emf(b);
        // Plain WMF header: a type of at most 2, a header of 9 words and version 0x300 or 0x100;
        // the placeable form puts the same header 22 bytes later, which Wmf receives as its
        // offset.
        if (sig == 0x9AC6CDD7 || (BitConverter.ToUInt16(b, 0) <= 2 && BitConverter.ToUInt16(b, 2) == 9
            && (BitConverter.ToUInt16(b, 4) == 0x300 || BitConverter.ToUInt16(b, 4) == 0x100)))
            return Wmf(b, sig == 0x9AC6CDD7 ? 22 : 0);
        if ((b[0] == 0x42 && b[1] == 0x4D) || (b[0] == 0x89 && b[1] == 0x50) || (b[0] == 0xFF && b[1] == 0xD8)
            || (b[0] == 0x47 && b[1] == 0x49))
        {
            using var cb = SKBitmap.Decode(b);
            return cb != null ? SKImage.FromBitmap(cb) : null;
        }
        // A DIB without a file header is wrapped into a BMP by Dib.
        if (sig is 40 or 108 or 124) return Dib(b, 0, b.Length); // DIB thô
        return null;
    }

    // Presentation stream: clipboard format (-1/-2 + cf) hoặc độ dài tên, target device,
    // aspect/lindex/advf, w/h/size, rồi DWORD len + data (WMF/DIB/EMF).
    static SKImage? OlePres(byte[] s)
    {
        // Anything shorter than 40 bytes cannot hold the fixed fields that precede the data.
        if (s.Length < 40) return null;
        int o = 0;
        // A value of -1 or -2 means a clipboard format number follows; a positive value is the
        // length of a format name that is skipped, leaving cf at 0 so the data falls through to
        // Picture.
        int t = BitConverter.ToInt32(s, o); o += 4;
        int cf = 0;
        if (t == -1 || t == -2) { cf = BitConverter.ToInt32(s, o); o += 4; }
        else if (t > 0) o += t;
        // The target-device length counts its own 4 bytes, so only the remainder is skipped; a
        // length of 4 or less skips nothing more.
        int cl = BitConverter.ToInt32(s, o); o += 4 + Math.Max(0, cl - 4); // target device
        o += 12;     // aspect + lindex + advf
        o += 12;     // w + h + size
        int dl = BitConverter.ToInt32(s, o); o += 4;
        // A zero, negative or overlong data length falls back to everything after the header.
        if (dl <= 0 || o + dl > s.Length) dl = s.Length - o;
        var dat = Slice(s, o, dl);
        // Format 3 is parsed as a WMF without a placeable header and format 14 as EMF, each with
        // Picture as a fallback; format 8 goes only to Dib.
        if (cf == 3) return Wmf(dat, 0) ?? Picture(dat);
        if (cf == 8) return Dib(dat, 0, dat.Length);
        if (cf == 14) return Picture(dat) ?? Emf(dat);
        return Picture(dat);
    }

    // CFB (OLE2 compound file) → map tên stream → dữ liệu: FAT + miniFAT + directory.
    static Dictionary<string, byte[]>? Cfb(byte[] a, int o)
    {
        // Sector sizes are powers of two from the header's shift fields; a shift of 9 gives
        // 512-byte sectors.
        int ssz = 1 << BitConverter.ToUInt16(a, o + 30);
        int msz = 1 << BitConverter.ToUInt16(a, o + 32);
        int nFat = BitConverter.ToInt32(a, o + 44);
        uint dirStart = BitConverter.ToUInt32(a, o + 48);
        uint miniCutoff = BitConverter.ToUInt32(a, o + 56);
        uint miniFatStart = BitConverter.ToUInt32(a, o + 60);
        uint difat = BitConverter.ToUInt32(a, o + 68);
        int nDifat = BitConverter.ToInt32(a, o + 72);
        // Sector i starts one sector past the base because the header fills the first sector-sized
        // slot; with 512-byte sectors, sector 0 is at o + 512.
        int SecOff(uint i) => o + (int)((long)(i + 1u) * ssz);
        var fatSecs = new List<uint>();
        // The first 109 FAT sector numbers sit in the header; further ones come from the DIFAT
        // chain, where each sector holds ssz/4 − 1 entries and its last DWORD links to the next
        // DIFAT sector.
        for (int i = 0; i < 109 && fatSecs.Count < nFat; i++)
            fatSecs.Add(BitConverter.ToUInt32(a, o + 76 + 4 * i));
        // Stops at an end-of-chain marker (0xFFFFFFF0 or above), at a DIFAT sector past the
        // buffer, or once nFat entries are collected.
        for (int t = 0; t < nDifat && difat < 0xFFFFFFF0 && fatSecs.Count < nFat; t++)
        {
            int at = SecOff(difat);
            if (at + ssz > a.Length) break;
            for (int k = 0; k < ssz / 4 - 1 && fatSecs.Count < nFat; k++)
                fatSecs.Add(BitConverter.ToUInt32(a, at + 4 * k));
            difat = BitConverter.ToUInt32(a, at + ssz - 4);
        }
        // The FAT is the concatenation of all FAT sectors; a single FAT sector past the buffer
        // aborts the whole parse with null.
        var fat = new List<uint>();
        foreach (uint fs in fatSecs)
        {
            int at = SecOff(fs);
            if (at + ssz > a.Length) return null;
            for (int k = 0; k < ssz / 4; k++) fat.Add(BitConverter.ToUInt32(a, at + 4 * k));
        }
        // Follows a FAT chain and appends whole sectors. It stops at an end marker, an index
        // outside the FAT, a sector past the buffer, or after a million steps, which keeps a
        // cyclic chain from looping forever. The result is a whole number of sectors, so callers
        // trim it.
        byte[] Chain(uint start)
        {
            var ms = new MemoryStream();
            int guard = 0;
            for (; start < 0xFFFFFFF0 && start < fat.Count && guard++ < 1000000; start = fat[(int)start])
            {
                int at = SecOff(start);
                if (at + ssz > a.Length) break;
                ms.Write(a, at, ssz);
            }
            return ms.ToArray();
        }
        var dir = Chain(dirStart);
        var ents = new List<(string Name, int Type, uint Start, long Size)>();
        // Each 128-byte directory entry holds a UTF-16 name whose length field counts the
        // terminating null, hence the minus 2; a length of 18 gives an 8-character name. The type
        // byte is at 66, the start sector at 116 and the size at 120.
        for (int p = 0; p + 128 <= dir.Length; p += 128)
        {
            int nl = BitConverter.ToUInt16(dir, p + 64);
            string name = nl >= 2 ? System.Text.Encoding.Unicode.GetString(dir, p, Math.Min(64, nl) - 2) : "";
            ents.Add((name, dir[p + 66], BitConverter.ToUInt32(dir, p + 116), BitConverter.ToInt64(dir, p + 120)));
        }
        if (ents.Count == 0) return null;
        // Entry 0 is the root, whose chain is the mini stream holding the small streams; the mini
        // FAT links their mini sectors.
        var mini = ents[0].Start < 0xFFFFFFF0 ? Chain(ents[0].Start) : Array.Empty<byte>();
        var mfBytes = miniFatStart < 0xFFFFFFF0 ? Chain(miniFatStart) : Array.Empty<byte>();
        var miniFat = new uint[mfBytes.Length / 4];
        for (int i = 0; i < miniFat.Length; i++) miniFat[i] = BitConverter.ToUInt32(mfBytes, 4 * i);
        var r = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var en in ents)
        {
            // Only stream entries (type 2) with a positive size no larger than four times the
            // buffer are read; every other entry type is skipped.
            if (en.Type != 2 || en.Size <= 0 || en.Size > a.Length * 4L) continue;
            byte[] data;
            // Streams under the cutoff live in the mini stream and follow the mini FAT; larger
            // ones follow the regular FAT through Chain.
            if (en.Size < miniCutoff)
            {
                var ms = new MemoryStream();
                uint sec = en.Start;
                int guard = 0;
                for (; sec < 0xFFFFFFF0 && sec < miniFat.Length && ms.Length < en.Size && guard++ < 1000000; sec = miniFat[(int)sec])
                {
                    long at = (long)sec * msz;
                    if (at + msz > mini.Length) break;
                    ms.Write(mini, (int)at, msz);
                }
                data = ms.ToArray();
            }
            else data = Chain(en.Start);
            // Chains are read in whole sectors, so the tail is cut to the declared size.
            if (data.Length > en.Size) data = Slice(data, 0, (int)en.Size);
            // Names from different storages can collide; the later entry overwrites the earlier
            // one.
            r[en.Name] = data;
        }
        return r;
    }

    /// <summary>
    /// One slot of the WMF object table: a pen, brush or font, or a Kind 0 placeholder that
    /// SELECTOBJECT ignores.
    /// </summary>
    sealed class GdiObj
    {
        public int Kind; // 1 pen 2 brush 3 font
        public SKColor Color;
        public int Style; // pen:0 solid 1 dash 2 dot 5 null · brush:0 đặc 1 rỗng
        public float Width;
        // font
        public string Face = "Arial"; public float Height; public int Weight; public int Charset;
        public bool Italic, Underline; public float Escapement;
    }

    // ---- WMF (o == 22: có header APM) ----
    static SKImage? Wmf(byte[] d, int o)
    {
        if (o + 18 > d.Length) return null;
        // The header size is in 16-bit words, and records start right after it; 9 words puts the
        // first record at o + 18.
        int hsz = BitConverter.ToUInt16(d, o + 2);
        int off = o + hsz * 2;
        double vX = 0, vY = 0, vW = 0, vH = 0;
        // The placeable header's bounding box gives the initial origin and extent; window records
        // found below override it.
        if (o == 22) // APM
        { vX = BitConverter.ToInt16(d, 6); vY = BitConverter.ToInt16(d, 8);
          vW = BitConverter.ToInt16(d, 10) - vX; vH = BitConverter.ToInt16(d, 12) - vY; }
        // khung vẽ: SETWINDOWORG / SETWINDOWEXT
        int q = off; int g1 = 0;
        // The first pass only looks for the window origin and extent records, to size the canvas,
        // and the last occurrence of each wins; record sizes are in words, hence the doubling.
        while (q + 6 <= d.Length && g1++ < 200000)
        {
            int rs = (int)BitConverter.ToUInt32(d, q) * 2, fn = BitConverter.ToUInt16(d, q + 4);
            if (fn == 0 || rs < 6) break;
            if (fn == 0x020B && q + 10 <= d.Length) { vY = BitConverter.ToInt16(d, q + 6); vX = BitConverter.ToInt16(d, q + 8); }
            if (fn == 0x020C && q + 10 <= d.Length) { vH = BitConverter.ToInt16(d, q + 6); vW = BitConverter.ToInt16(d, q + 8); }
            q += rs;
        }
        // An extent under one unit on either axis leaves no usable frame.
        if (Math.Abs(vW) < 1 || Math.Abs(vH) < 1) return null;
        // A window extent of 800 by 400 gives scale 2 and a 1600 by 800 image.
        double scale = 1600.0 / Math.Max(Math.Abs(vW), Math.Abs(vH)); // cạnh dài 1600px
        int W = Math.Max(1, (int)Math.Round(Math.Abs(vW) * scale));
        int H = Math.Max(1, (int)Math.Round(Math.Abs(vH) * scale));
        var info = new SKImageInfo(W, H, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var srf = SKSurface.Create(info);
        if (srf == null) return null;
        var cv = srf.Canvas;
        cv.Clear(SKColors.White);
        // Maps logical coordinates so the window rectangle fills the surface; a negative extent
        // flips that axis.
        cv.Scale((float)(W / vW), (float)(H / vH));
        cv.Translate((float)-vX, (float)-vY);
        // Object table indexed by handle number; Add reuses the lowest freed slot, so indexes
        // follow how handles are numbered in the record stream.
        var objs = new List<GdiObj?>();
        // Selections in effect before any SELECTOBJECT: black hairline pen, white solid brush,
        // 12-unit Arial.
        var pen = new GdiObj { Kind = 1, Color = SKColors.Black, Width = 0 };
        var brush = new GdiObj { Kind = 2, Color = SKColors.White, Style = 0 };
        var font = new GdiObj { Kind = 3, Face = "Arial", Height = 12, Weight = 400 };
        bool winding = false;
        float curX = 0, curY = 0; bool any = false;
        SKColor txt = SKColors.Black; int align = 0;
        using var sp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var fp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // Fills with the current brush unless it is hollow (style 1), using the current fill mode,
        // then strokes unless the pen is null (style 5); the stroke is at least one output pixel
        // wide after scaling.
        void DrawPath(SKPath pth)
        {
            if (brush.Style != 1)
            {
                fp.Color = brush.Color;
                pth.FillType = winding ? SKPathFillType.Winding : SKPathFillType.EvenOdd;
                cv.DrawPath(pth, fp);
            }
            if (pen.Style != 5) { sp.Color = pen.Color; sp.StrokeWidth = Math.Max(pen.Width, 1f / (float)scale); cv.DrawPath(pth, sp); }
            any = true;
        }
        // The second pass replays records in order; it stops at a zero function, a size under 6
        // bytes, a record running past the buffer, or after 500000 records.
        for (int e0 = off, n = 0; e0 + 6 <= d.Length && n++ < 500000;)
        {
            int sz = (int)BitConverter.ToUInt32(d, e0) * 2, fn2 = BitConverter.ToUInt16(d, e0 + 4);
            if (fn2 == 0 || sz < 6) break;
            if (e0 + sz > d.Length) break; int a = e0 + 6;
            // P(k) reads the k-th 16-bit parameter; coordinates are stored y before x, which is
            // why several cases read x from P(1) and y from P(0).
            short P(int k) => BitConverter.ToInt16(d, a + 2 * k);
            switch (fn2)
            {
                case 0x0106: winding = P(0) == 2; break;            // SETPOLYFILLMODE
                // Pen style keeps its low four bits, the width comes from the second parameter and
                // the color starts 6 bytes into the parameters.
                case 0x02FA: Add(objs, new GdiObj { Kind = 1, Style = P(0) & 15, Width = P(1), Color = Col(d, a + 6) }); break; // CREATEPENINDIRECT
                case 0x02FC: Add(objs, new GdiObj { Kind = 2, Style = P(0), Color = Col(d, a + 2) }); break; // CREATEBRUSHINDIRECT
                case 0x02FB:                                          // CREATEFONTINDIRECT
                {
                    // The face name is up to 32 ASCII bytes after the 18 bytes of font fields, cut
                    // at the first null and at the record end; a blank name becomes Arial.
                    string face = System.Text.Encoding.ASCII.GetString(d, a + 18, Math.Max(0, Math.Min(32, e0 + sz - (a + 18))));
                    int z = face.IndexOf('\0'); if (z >= 0) face = face.Substring(0, z);
                    Add(objs, new GdiObj { Kind = 3, Height = P(0), Escapement = P(2) / 10f, Weight = P(4),
                        Italic = d[a + 10] != 0, Underline = d[a + 11] != 0, Charset = d[a + 13], Face = face.Trim().Length > 0 ? face.Trim() : "Arial" });
                    break;
                }
                // Objects that cannot be drawn still take a slot so later handle numbers stay
                // aligned: 0x0142 becomes a solid gray brush, 0x0322 a hollow brush, and the rest
                // Kind 0 placeholders.
                case 0x00F7: case 0x0142: case 0x0322: case 0x06FF: // palette/pattern brush/region: giữ chỗ trong bảng object
                    Add(objs, new GdiObj { Kind = fn2 == 0x0142 || fn2 == 0x0322 ? 2 : 0,
                        Style = fn2 == 0x0142 ? 0 : 1, Color = SKColors.Gray }); break;
                case 0x012E: align = (ushort)P(0); break;   // SETTEXTALIGN
                case 0x0209: txt = Col(d, a); break;        // SETTEXTCOLOR
                case 0x0521:                                          // TEXTOUT
                {
                    // TEXTOUT holds the count, the string padded to an even length, then y and x;
                    // a count of 5 puts y 6 bytes after the string start.
                    int cnt = P(0), so = a + 2, at = so + ((cnt + 1) & ~1);
                    if (cnt > 0 && at + 4 <= e0 + sz)
                        any |= WmfText(cv, d, so, cnt, null, BitConverter.ToInt16(d, at + 2), BitConverter.ToInt16(d, at), font, txt, align);
                    break;
                }
                case 0x0A32:                                          // EXTTEXTOUT
                {
                    int ty = P(0), tx = P(1), cnt = P(2), opts = (ushort)P(3);
                    // A rectangle precedes the string only when option bits 2 or 4 are set,
                    // shifting it by 8 bytes; per-character advances follow the padded string and
                    // are used only if they fit in the record.
                    int so = a + 8 + ((opts & 6) != 0 ? 8 : 0);
                    if (cnt > 0 && so + cnt <= e0 + sz)
                    {
                        int at = so + ((cnt + 1) & ~1);
                        short[]? dx = null;
                        if (at + 2 * cnt <= e0 + sz)
                        {
                            dx = new short[cnt];
                            for (int k = 0; k < cnt; k++) dx[k] = BitConverter.ToInt16(d, at + 2 * k);
                        }
                        any |= WmfText(cv, d, so, cnt, dx, tx, ty, font, txt, align);
                    }
                    break;
                }
                case 0x012D:                                          // SELECTOBJECT
                {
                    int hi = P(0);
                    // Unknown, freed or placeholder handles leave the current selection unchanged.
                    if (hi >= 0 && hi < objs.Count && objs[hi] != null)
                    {
                        var ob = objs[hi]!;
                        if (ob.Kind == 1) pen = ob; else if (ob.Kind == 2) brush = ob; else if (ob.Kind == 3) font = ob;
                    }
                    break;
                }
                case 0x01F0:                                          // DELETEOBJECT
                {
                    int hi = P(0);
                    // Freeing leaves a null hole that Add fills next; a pen, brush or font still
                    // selected keeps being used.
                    if (hi >= 0 && hi < objs.Count) objs[hi] = null;
                    break;
                }
                case 0x0214: curY = P(0); curX = P(1); break;        // MOVETO
                case 0x0213:                                          // LINETO
                {
                    float ly = P(0), lx = P(1);
                    // Lines are stroked directly rather than through DrawPath, so the brush plays
                    // no part; the current position moves even when the pen is null.
                    if (pen.Style != 5) { sp.Color = pen.Color; sp.StrokeWidth = Math.Max(pen.Width, 1f / (float)scale); cv.DrawLine(curX, curY, lx, ly, sp); any = true; }
                    curX = lx; curY = ly; break;
                }
                case 0x0324: case 0x0325:                             // POLYGON / POLYLINE
                { int nPts = P(0); if (nPts >= 2 && a + 2 + 4 * nPts <= e0 + sz)
                {
                    // Points follow the count as x, y pairs; POLYGON closes and goes through
                    // DrawPath for fill and stroke, while POLYLINE is only stroked.
                    using var path = new SKPath();
                    path.MoveTo(P(1), P(2));
                    for (int k = 1; k < nPts; k++) path.LineTo(P(1 + 2 * k), P(2 + 2 * k));
                    if (fn2 == 0x0324) { path.Close(); DrawPath(path); }
                    else if (pen.Style != 5) { sp.Color = pen.Color; sp.StrokeWidth = Math.Max(pen.Width, 1f / (float)scale); cv.DrawPath(path, sp); any = true; }
                } break; }
                case 0x0538:                                          // POLYPOLYGON
                { int nPolys = P(0);
                  if (nPolys >= 1)
                  {
                      // Point data starts after the polygon count and one vertex count per
                      // polygon; all polygons share one path so the fill mode decides holes, and a
                      // polygon that does not fit ends the loop, keeping the earlier ones.
                      int idx = 1 + nPolys;
                      using var path = new SKPath();
                      for (int k = 0; k < nPolys; k++)
                      {
                          int cnt = P(1 + k);
                          if (cnt < 2 || a + 2 * (idx + 2 * cnt) > e0 + sz) break;
                          path.MoveTo(P(idx), P(idx + 1));
                          for (int k2 = 1; k2 < cnt; k2++) path.LineTo(P(idx + 2 * k2), P(idx + 2 * k2 + 1));
                          path.Close(); idx += 2 * cnt;
                      }
                      DrawPath(path);
                  }
                  break; }
                // Parameters come bottom, right, top, left; Min and Abs normalise reversed
                // corners.
                case 0x0418: case 0x041B: // ELLIPSE/RECTANGLE (bottom,right,top,left)
                { var rc = SKRect.Create(Math.Min(P(3), P(1)), Math.Min(P(2), P(0)), Math.Abs(P(1) - P(3)), Math.Abs(P(0) - P(2)));
                  using var path = new SKPath();
                  if (fn2 == 0x041B) path.AddRect(rc); else path.AddOval(rc);
                  DrawPath(path); break; }
                case 0x0B41: // DIBSTRETCHBLT
                    // The ROP comes first, then source and destination rectangles in reverse
                    // parameter order, then the DIB to the record end; the size thresholds skip
                    // records too small to carry a bitmap.
                    if (sz > 66) { Blit(cv, d, a + 20, e0 + sz - (a + 20), BitConverter.ToUInt32(d, a), P(5), P(4), P(3), P(2), P(9), P(8), P(7), P(6)); any = true; }
                    break;
                case 0x0F43: // STRETCHDIB
                    if (sz > 68) { Blit(cv, d, a + 22, e0 + sz - (a + 22), BitConverter.ToUInt32(d, a), P(6), P(5), P(4), P(3), P(10), P(9), P(8), P(7)); any = true; }
                    break;
                case 0x0940: // DIBBITBLT
                    // DIBBITBLT has no separate source size, so the destination width and height
                    // serve as both.
                    if (sz > 62) { short nx = P(4), ny = P(5); Blit(cv, d, a + 16, e0 + sz - (a + 16), BitConverter.ToUInt32(d, a), P(3), P(2), ny, nx, P(7), P(6), ny, nx); any = true; }
                    break;
            }
            e0 += sz;
        }
        // A metafile that drew nothing yields null so the caller can try other streams.
        if (!any) return null;
        return srf.Snapshot();
    }

    /// <summary>
    /// Puts the object in the first null slot, or appends it when there is none.
    /// </summary>
    static void Add(List<GdiObj?> objs, GdiObj o)
    {
        int hole = objs.IndexOf(null);
        if (hole >= 0) objs[hole] = o; else objs.Add(o);
    }

    /// <summary>
    /// Decodes the bytes with a code page picked from the font charset, falling back to Latin-1 if
    /// that throws, then repairs lost characters against pkgTexts. When font matching returns
    /// nothing or a different family, text is converted with VnLegacy using the encoding EncOf
    /// gives for the face, and DimGen supplies a typeface if none was found. Glyphs are then placed
    /// one by one in device space.
    /// </summary>
    static bool WmfText(SKCanvas cv, byte[] d, int so, int n, short[]? dx, float x, float y, GdiObj f, SKColor col, int align)
    {
        int cp = f.Charset == 163 ? 1258 : f.Charset == 238 ? 1250
                 : f.Charset == 204 ? 1251 : 1252;
        string s;
        try { s = System.Text.Encoding.GetEncoding(cp).GetString(d, so, n); }
        catch { s = System.Text.Encoding.Latin1.GetString(d, so, n); }
        s = FixLossy(s, pkgTexts);
        VnEnc enc = VnLegacy.EncOf(f.Face);
        SKTypeface? tf = null;
        try { tf = SKFontManager.Default.MatchFamily(f.Face, new SKFontStyle(f.Weight >= 600 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, f.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)); }
        catch { }
        if (tf == null || !string.Equals(tf.FamilyName, f.Face, StringComparison.OrdinalIgnoreCase))
        {
            if (enc != VnEnc.None) s = VnLegacy.ToUnicode(s, enc);
            tf ??= DimGen.FendafenFace(new[] { f.Face, "Arial" });
        }
        // Lengths of the current matrix's y and x columns, which turn logical heights and advances
        // into output pixels.
        var m = cv.TotalMatrix; float scl = (float)Math.Sqrt(m.SkewX * m.SkewX + m.ScaleY * m.ScaleY);
        float scx = (float)Math.Sqrt(m.ScaleX * m.ScaleX + m.SkewY * m.SkewY);
        using var font = new SKFont(tf, 12, 1, 0) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var paint = new SKPaint { IsAntialias = true, Color = col };
        // A negative height is the character height and is used as is; a positive one is a cell
        // height, divided by ascent plus descent per unit of size measured at 12. Height 24 with a
        // ratio of 1.2 gives 20.
        float size = Math.Abs(f.Height) > 0 ? Math.Abs(f.Height) : 12;
        var fm = font.Metrics;
        float em = (-fm.Ascent + fm.Descent) / 12f;
        font.Size = (f.Height < 0 ? size : size / Math.Max(0.5f, em)) * scl;
        fm = font.Metrics;
        var pt = m.MapPoint(x, y);
        // Cumulative x positions, from the record's advances when there is exactly one per
        // character, otherwise from measured glyph widths.
        var xs = new float[s.Length + 1];
        for (int i = 0; i < s.Length; i++)
            xs[i + 1] = xs[i] + (dx != null && dx.Length == s.Length ? dx[i] * scx : font.MeasureText(s.Substring(i, 1)));
        float w = xs[s.Length];
        // Alignment bits: both 2 and 4 centre, 2 alone right-aligns, otherwise left; 24 puts the
        // baseline at the point, 8 the bottom, otherwise the top.
        float dxo = (align & 6) == 6 ? -w / 2 : (align & 2) != 0 ? -w : 0;
        float dyo = (align & 24) == 24 ? 0 : (align & 8) != 0 ? -fm.Descent : -fm.Ascent;
        // Drawing with the matrix reset keeps glyphs free of anisotropic scaling; escapement is in
        // tenths of a degree, and its sign is flipped for the y-down canvas.
        cv.Save(); cv.ResetMatrix();
        cv.Translate(pt.X, pt.Y);
        if (Math.Abs(f.Escapement) > 0.001) cv.RotateDegrees(-f.Escapement);
        // Whitespace is not drawn but still advances through xs.
        for (int i = 0; i < s.Length; i++)
            if (!char.IsWhiteSpace(s[i])) cv.DrawText(s[i].ToString(), dxo + xs[i], dyo, font, paint);
        if (f.Underline)
        {
            // The underline thickness follows the font size with a minimum of one pixel.
            using var pu = new SKPaint { Color = col, StrokeWidth = Math.Max(1, font.Size / 14) };
            cv.DrawLine(dxo, dyo + font.Size * 0.12f, dxo + w, dyo + font.Size * 0.12f, pu);
        }
        cv.Restore();
        return true;
    }

    /// <summary>
    /// Reads red, green and blue bytes; the fourth byte is ignored and the color is opaque.
    /// </summary>
    static SKColor Col(byte[] d, int i) => new(d[i], d[i + 1], d[i + 2]);

    /// <summary>
    /// Decodes the DIB and maps the source rectangle to the destination, normalising negative
    /// sizes; a negative destination size mirrors the image about the destination centre. Three
    /// raster codes become Screen, Multiply and Difference blends, and all others draw the source
    /// over.
    /// </summary>
    static void Blit(SKCanvas cv, byte[] d, int o, int len, uint rop, int sx, int sy, int sw, int sh, int dx, int dy, int dw, int dh)
    {
        using var im = Dib(d, o, len); if (im == null || sw == 0 || sh == 0) return;
        var src = SKRect.Create(Math.Min(sx, sx + sw), Math.Min(sy, sy + sh), Math.Abs(sw), Math.Abs(sh));
        var dst = SKRect.Create(Math.Min(dx, dx + dw), Math.Min(dy, dy + dh), Math.Abs(dw), Math.Abs(dh));
        var blend = rop == 0xEE0086 ? SKBlendMode.Screen : rop == 0x8800C6 ? SKBlendMode.Multiply
            : rop == 0x660046 ? SKBlendMode.Difference : SKBlendMode.SrcOver;
        using var pt = new SKPaint { BlendMode = blend };
        cv.Save();
        if (dw < 0 || dh < 0) { cv.Translate(dst.MidX, dst.MidY); cv.Scale(dw < 0 ? -1 : 1, dh < 0 ? -1 : 1); cv.Translate(-dst.MidX, -dst.MidY); }
        cv.DrawImage(im, src, dst, new SKSamplingOptions(SKFilterMode.Linear), pt);
        cv.Restore();
    }

    /// <summary>
    /// Wraps a headerless DIB into a BMP file by prefixing a 14-byte file header whose pixel offset
    /// skips the info header, colour table and any bit-field masks, then decodes it.
    /// </summary>
    static SKImage? Dib(byte[] d, int o, int len)
    {
        if (len < 40 || o + 40 > d.Length) return null;
        int hdr = BitConverter.ToInt32(d, o);
        if (hdr < 12 || hdr > 124) return null;
        // Core headers (12 bytes) keep the bit count at offset 10; larger ones keep it at 14 and
        // also carry compression and used-colour counts.
        int bpp = hdr == 12 ? BitConverter.ToUInt16(d, o + 10) : BitConverter.ToUInt16(d, o + 14);
        int comp = hdr >= 40 ? BitConverter.ToInt32(d, o + 16) : 0;
        int used = hdr >= 40 ? BitConverter.ToInt32(d, o + 32) : 0;
        // Palette size is the used count, or 2 to the bpp for 8 bits or less, at 3 bytes per entry
        // for core headers and 4 otherwise; 8 bpp with used 0 and a 40-byte header gives 1024
        // bytes and a pixel offset of 14 + 40 + 1024 = 1078.
        int colors = (bpp <= 8 ? (used > 0 ? used : 1 << bpp) : used) * (hdr == 12 ? 3 : 4);
        // Masks follow a 40-byte header only for bit-field compression: three for compression 3,
        // four for compression 6.
        int masks = (hdr == 40 && (comp == 3 || comp == 6)) ? (comp == 6 ? 16 : 12) : 0;
        int bmp = 14 + hdr + colors + masks;
        // Copies no more than the buffer holds from o onward.
        len = Math.Min(len, d.Length - o);
        var bmp2 = new byte[14 + len];
        bmp2[0] = 0x42; bmp2[1] = 0x4D;
        BitConverter.GetBytes(bmp2.Length).CopyTo(bmp2, 2);
        BitConverter.GetBytes(bmp).CopyTo(bmp2, 10);
        Array.Copy(d, o, bmp2, 14, len);
        using var cb = SKBitmap.Decode(bmp2);
        return cb != null ? SKImage.FromBitmap(cb) : null;
    }

    /// <summary>
    /// Plain first-occurrence search; -1 when the pattern is absent or longer than the data.
    /// </summary>
    static int IndexOf(byte[] a, byte[] sig)
    {
        for (int i = 0; i + sig.Length <= a.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < sig.Length && ok; j++) ok = a[i + j] == sig[j];
            if (ok) return i;
        }
        return -1;
    }

    /// <summary>
    /// Clamps the count to what is available, so reading past the end gives a shorter array instead
    /// of an exception when o is within the buffer.
    /// </summary>
    static byte[] Slice(byte[] a, int o, int n)
    {
        n = Math.Max(0, Math.Min(n, a.Length - o));
        var r = new byte[n]; Array.Copy(a, o, r, 0, n); return r;
    }

    // ---- EMF nhúng (MapMode + định vị SetWindowOrgEx + ExtTextOutW + BitBlt) ----
    sealed class EmfObj
    {
        public int Kind; // 1 pen 2 brush 3 font
        public SKColor Color;
        public int Style; // pen:0 solid 1 dash 2 dot 3 dashdot 4 dashdotdot 5 null · brush:0 đặc 1 rỗng
        public float Width;
        /// <summary>
        /// Geometric pens keep their width even at 1 or less, whereas other pens of width up to 1
        /// become hairlines in PenSetup.
        /// </summary>
        public bool Geometric;
        // font
        public string Face = "Arial"; public float Height; public int Weight;
        public bool Italic, Underline, Strike; public float Escapement;
    }

    /// <summary>
    /// Drawing state pushed by SAVEDC and popped by RESTOREDC; a shallow clone suffices because
    /// pens, brushes and fonts are replaced rather than changed after creation.
    /// </summary>
    sealed class EmfState
    {
        public SKMatrix World = SKMatrix.Identity;
        /// <summary>
        /// Starts in map mode 1, where PageToDevice leaves page units equal to device units.
        /// </summary>
        public int MapMode = 1;
        public float WOx, WOy, WEx = 1, WEy = 1, VOx, VOy, VEx = 1, VEy = 1;
        public EmfObj? Pen, Brush, Font;
        public SKColor TextColor = SKColors.Black, BkColor = SKColors.White;
        public int BkMode = 2; // OPAQUE
        public int TextAlign;
        public bool Winding;
        /// <summary>
        /// Current position used by LINETO and the TO variants.
        /// </summary>
        public float Cx, Cy;
        public EmfState Clone() => (EmfState)MemberwiseClone();
    }

    static SKImage? Emf(byte[] d)
    {
        if (d == null || d.Length < 88 || BitConverter.ToUInt32(d, 0) != 1) return null;
        // rclFrame (0.01 mm), szlDevice (px), szlMillimeters
        int frL = BitConverter.ToInt32(d, 24), frT = BitConverter.ToInt32(d, 28);
        int frR = BitConverter.ToInt32(d, 32), frB = BitConverter.ToInt32(d, 36);
        // Reference device size in pixels and in millimetres.
        int devW = BitConverter.ToInt32(d, 72), devH = BitConverter.ToInt32(d, 76);
        int mmW = BitConverter.ToInt32(d, 80), mmH = BitConverter.ToInt32(d, 84);
        if (devW <= 0 || devH <= 0 || mmW <= 0 || mmH <= 0) return null;
        // Device pixels per millimetre convert the 0.01 mm frame; 1920 px over 508 mm is about
        // 3.78 px/mm, so a frame 10000 units wide is about 378 px.
        double pxPerMmX = (double)devW / mmW, pxPerMmY = (double)devH / mmH;
        double x0 = frL / 100.0 * pxPerMmX, y0 = frT / 100.0 * pxPerMmY;
        double x1 = frR / 100.0 * pxPerMmX, y1 = frB / 100.0 * pxPerMmY;
        // A degenerate frame falls back to the device-unit bounds, which are inclusive, hence the
        // +1.
        if (x1 - x0 < 1 || y1 - y0 < 1)
        {
            // rclBounds (device)
            x0 = BitConverter.ToInt32(d, 8); y0 = BitConverter.ToInt32(d, 12);
            x1 = BitConverter.ToInt32(d, 16) + 1; y1 = BitConverter.ToInt32(d, 20) + 1;
            if (x1 - x0 < 1 || y1 - y0 < 1) return null;
        }
        // The long side aims for 2000 px but magnification is capped at 4, so small pictures stay
        // small; bounds of 300 by 200 give scale 4 and a 1200 by 800 image.
        double scale = Math.Min(4, 2000.0 / Math.Max(x1 - x0, y1 - y0));
        int W = Math.Max(1, (int)Math.Round((x1 - x0) * scale));
        int H = Math.Max(1, (int)Math.Round((y1 - y0) * scale));
        // Moves the frame's top-left corner to the origin and applies the scale.
        var dev2img = SKMatrix.CreateScaleTranslation((float)scale, (float)scale, (float)(-x0 * scale), (float)(-y0 * scale));
        using var srf = SKSurface.Create(new SKImageInfo(W, H, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (srf == null) return null;
        var cv = srf.Canvas;
        cv.Clear(SKColors.White);
        // EMF handles are explicit indexes in each record, so a dictionary keyed by handle
        // replaces the WMF slot list.
        var objs = new Dictionary<int, EmfObj>();
        var stack = new Stack<EmfState>();
        var s = new EmfState
        {
            Pen = new EmfObj { Kind = 1, Color = SKColors.Black },
            Brush = new EmfObj { Kind = 2, Color = SKColors.White },
            Font = new EmfObj { Kind = 3, Face = "Arial", Height = 12, Weight = 400 }
        };
        // While inPath, drawing records add geometry to path instead of painting, and a fill or
        // stroke path record paints it later.
        SKPath? path = null;
        bool inPath = false, any = false;
        using (var sp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round })
        using (var fp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
        {
            // Full transform for a record: world, then page to device from the map mode, then
            // device to image; it is rebuilt on each use because any record may change the state.
            SKMatrix M() => SKMatrix.Concat(dev2img, SKMatrix.Concat(PageToDevice(s, pxPerMmX, pxPerMmY), s.World));
            void Draw(SKPath pth, bool fill, bool stroke)
            {
                // Inside a path bracket the figure is collected, not painted, and nothing counts
                // as drawn yet.
                if (inPath) { path!.AddPath(pth, SKPathAddMode.Append); return; }
                var m = M();
                cv.Save();
                cv.SetMatrix(m);
                if (fill && s.Brush!.Style != 1)
                {
                    fp.Color = s.Brush.Color;
                    pth.FillType = s.Winding ? SKPathFillType.Winding : SKPathFillType.EvenOdd;
                    cv.DrawPath(pth, fp);
                }
                if (stroke && s.Pen!.Style != 5) { PenSetup(sp, s.Pen, m); cv.DrawPath(pth, sp); }
                cv.Restore();
                any = true;
            }
            int p = 0, guard = 0;
            // Each record starts with a type and a size; a size under 8 or one running past the
            // buffer ends the loop, as does a cap of 2 million records.
            while (p + 8 <= d.Length && guard++ < 2000000)
            {
                int type = BitConverter.ToInt32(d, p), size = BitConverter.ToInt32(d, p + 4);
                if (size < 8 || p + size > d.Length) break;
                int a = p + 8;
                int I(int k) => BitConverter.ToInt32(d, a + 4 * k);
                float F(int k) => BitConverter.ToSingle(d, a + 4 * k);
                // Each record is parsed inside its own try, so a truncated or malformed record is
                // skipped and replay continues with the next one.
                try
                {
                    switch (type)
                    {
                        // EOF moves p past the end, and continue skips the size advance, so the
                        // loop ends.
                        case 14: p = d.Length; continue;                        // EOF
                        case 9: s.WEx = I(0); s.WEy = I(1); break;              // SETWINDOWEXTEX
                        case 10: s.WOx = I(0); s.WOy = I(1); break;             // SETWINDOWORGEX
                        case 11: s.VEx = I(0); s.VEy = I(1); break;             // SETVIEWPORTEXTEX
                        case 12: s.VOx = I(0); s.VOy = I(1); break;             // SETVIEWPORTORGEX
                        case 17: s.MapMode = I(0); break;                       // SETMAPMODE
                        case 18: s.BkMode = I(0); break;                        // SETBKMODE
                        case 19: s.Winding = I(0) == 2; break;                  // SETPOLYFILLMODE
                        case 22: s.TextAlign = I(0); break;                     // SETTEXTALIGN
                        case 24: s.TextColor = new SKColor(d[a], d[a + 1], d[a + 2]); break; // SETTEXTCOLOR
                        case 25: s.BkColor = new SKColor(d[a], d[a + 1], d[a + 2]); break;   // SETBKCOLOR
                        case 27:                                                // MOVETOEX
                            s.Cx = I(0); s.Cy = I(1);
                            if (inPath) path!.MoveTo(s.Cx, s.Cy);
                            break;
                        case 54:                                                // LINETO
                        {
                            float lx = I(0), ly = I(1);
                            if (inPath) path!.LineTo(lx, ly);
                            else
                            {
                                using var lp = new SKPath();
                                lp.MoveTo(s.Cx, s.Cy);
                                lp.LineTo(lx, ly);
                                Draw(lp, false, true);
                            }
                            s.Cx = lx; s.Cy = ly;
                            break;
                        }
                        // Canvas saves mirror the state stack, so clips from INTERSECTCLIPRECT
                        // unwind with RESTOREDC.
                        case 33: stack.Push(s.Clone()); cv.Save(); break;       // SAVEDC
                        case 34:                                                // RESTOREDC
                            // A negative argument restores that many levels, -2 popping two; zero
                            // or a positive value is treated as one level, and popping stops when
                            // the stack is empty.
                            for (int cnt = Math.Max(1, -I(0)), j = 0; j < cnt && stack.Count > 0; j++) { s = stack.Pop(); cv.Restore(); }
                            break;
                        case 35: s.World = Xform(F(0), F(1), F(2), F(3), F(4), F(5)); break; // SETWORLDTRANSFORM
                        case 36:                                                // MODIFYWORLDTRANSFORM
                        {
                            var xf = Xform(F(0), F(1), F(2), F(3), F(4), F(5));
                            int mode = I(6);
                            // Mode 1 resets to identity, mode 2 applies the new transform before
                            // the existing one, mode 3 after it, and mode 4 replaces it.
                            if (mode == 1) s.World = SKMatrix.Identity;
                            else if (mode == 2) s.World = SKMatrix.Concat(s.World, xf);
                            else if (mode == 3) s.World = SKMatrix.Concat(xf, s.World);
                            else if (mode == 4) s.World = xf;
                            break;
                        }
                        case 30:                                                // INTERSECTCLIPRECT
                        {
                            // The clip rectangle is mapped to image space with the current
                            // transform and intersected without antialiasing.
                            var rc = M().MapRect(new SKRect(I(0), I(1), I(2), I(3))).Standardized;
                            cv.ClipRect(rc, SKClipOperation.Intersect, false);
                            break;
                        }
                        case 37:                                                // SELECTOBJECT
                        {
                            uint h = (uint)I(0);
                            // The high bit marks a stock object index; other handles look up the
                            // created objects, and unknown ones leave the selection unchanged.
                            if ((h & 0x80000000) != 0) StockObject(s, (int)h & int.MaxValue);
                            else if (objs.TryGetValue((int)h, out var ob))
                            {
                                if (ob.Kind == 1) s.Pen = ob; else if (ob.Kind == 2) s.Brush = ob; else if (ob.Kind == 3) s.Font = ob;
                            }
                            break;
                        }
                        case 40: objs.Remove(I(0)); break;                      // DELETEOBJECT
                        case 38:                                                // CREATEPEN
                            // The style keeps its low four bits plus a separate geometric flag;
                            // the color sits after the handle, style and width fields.
                            objs[I(0)] = new EmfObj { Kind = 1, Style = I(1) & 15, Width = I(2), Geometric = (I(1) & 0x10000) != 0,
                                Color = new SKColor(d[a + 16], d[a + 17], d[a + 18]) };
                            break;
                        case 95:                                                // EXTCREATEPEN
                            objs[I(0)] = new EmfObj { Kind = 1, Style = I(5) & 15, Width = I(6), Geometric = (I(5) & 0x10000) != 0,
                                Color = new SKColor(d[a + 32], d[a + 33], d[a + 34]) };
                            break;
                        case 39:                                                // CREATEBRUSHINDIRECT
                            // Style 1 is kept as hollow, and every other brush style is drawn
                            // solid.
                            objs[I(0)] = new EmfObj { Kind = 2, Style = I(1) == 1 ? 1 : 0, Color = new SKColor(d[a + 8], d[a + 9], d[a + 10]) };
                            break;
                        case 93: case 94:                                       // mono / DIB pattern brush
                            // Pattern brushes are approximated by a solid light gray.
                            objs[I(0)] = new EmfObj { Kind = 2, Color = SKColors.LightGray };
                            break;
                        case 82:                                                // EXTCREATEFONTINDIRECTW
                        {
                            // The logical font starts after the handle, and its 32-character
                            // UTF-16 face name sits 28 bytes in.
                            int lf = a + 4;
                            string face = System.Text.Encoding.Unicode.GetString(d, lf + 28, 64);
                            int z = face.IndexOf('\0'); if (z >= 0) face = face.Substring(0, z);
                            objs[I(0)] = new EmfObj { Kind = 3, Height = BitConverter.ToInt32(d, lf), Escapement = BitConverter.ToInt32(d, lf + 8) / 10f,
                                Weight = BitConverter.ToInt32(d, lf + 16), Italic = d[lf + 20] != 0, Underline = d[lf + 21] != 0,
                                Strike = d[lf + 22] != 0, Face = face.Length > 0 ? face : "Arial" };
                            break;
                        }
                        case 59: path = new SKPath(); inPath = true; break;     // BEGINPATH
                        case 60: inPath = false; break;                         // ENDPATH
                        case 61: path?.Close(); break;                          // CLOSEFIGURE
                        case 68: path?.Dispose(); path = null; break;           // ABORTPATH
                        case 62: case 63: case 64:                              // FILLPATH / STROKEANDFILLPATH / STROKEPATH
                            if (path != null)
                            {
                                // The path is detached before drawing so Draw paints rather than
                                // appends, then disposed; FILLPATH only fills, STROKEPATH only
                                // strokes, and STROKEANDFILLPATH does both.
                                var pp = path;
                                path = null; inPath = false;
                                Draw(pp, type != 64, type != 62);
                                pp.Dispose();
                            }
                            break;
                        case 2: case 3: case 4: case 5: case 6:
                        case 85: case 86: case 87: case 88: case 89:            // POLYBEZIER/POLYGON/POLYLINE/…TO (+16)
                        {
                            // Types 85 to 89 are the 16-bit point forms of 2 to 6; the points
                            // follow the bounds and the count.
                            bool p16 = type >= 85;
                            var pts = Pts(d, a + 20, I(4), p16);
                            if (pts.Length == 0) break;
                            // TO forms start at the current position; Bezier points are consumed
                            // three per curve, and a trailing incomplete group is ignored.
                            bool to = type == 89 || type == 6 || type == 88 || type == 5;
                            bool bez = type == 85 || type == 2 || type == 88 || type == 5;
                            bool closed = type == 86 || type == 3;
                            using (var pp = new SKPath())
                            {
                                int k0 = 0;
                                if (to) pp.MoveTo(s.Cx, s.Cy); else { pp.MoveTo(pts[0]); k0 = 1; }
                                if (bez) for (int k = k0; k + 2 < pts.Length; k += 3) pp.CubicTo(pts[k], pts[k + 1], pts[k + 2]);
                                else for (int k = k0; k < pts.Length; k++) pp.LineTo(pts[k]);
                                if (closed) pp.Close();
                                // Inside a path, TO forms extend the current figure with the raw
                                // points, while other forms append the figure built above.
                                if (inPath)
                                {
                                    if (to) for (int k = k0; k < pts.Length; k++) path!.LineTo(pts[k]);
                                    else path!.AddPath(pp, SKPathAddMode.Append);
                                }
                                else Draw(pp, closed, true);
                            }
                            // The current position moves to the last point for TO forms and for
                            // polylines.
                            if (to || type == 87 || type == 4) { s.Cx = pts[^1].X; s.Cy = pts[^1].Y; }
                            break;
                        }
                        case 7: case 8: case 90: case 91:                       // POLYPOLYLINE / POLYPOLYGON (+16)
                        {
                            // Layout: bounds, polygon count, total points, one count per polygon,
                            // then the points.
                            bool p16 = type >= 90;
                            int nPolys = I(4), total = I(5);
                            var pts = Pts(d, a + 24 + 4 * nPolys, total, p16);
                            int idx = 0;
                            bool closed = type == 91 || type == 8;
                            using (var pp = new SKPath())
                            {
                                for (int k = 0; k < nPolys; k++)
                                {
                                    int cnt = I(6 + k);
                                    // A count under 1 or one running past the points ends the
                                    // loop, keeping earlier polygons.
                                    if (cnt < 1 || idx + cnt > pts.Length) break;
                                    pp.MoveTo(pts[idx]);
                                    for (int k2 = 1; k2 < cnt; k2++) pp.LineTo(pts[idx + k2]);
                                    if (closed) pp.Close();
                                    idx += cnt;
                                }
                                Draw(pp, closed, true);
                            }
                            break;
                        }
                        case 42: case 43: case 44:                              // ELLIPSE / RECTANGLE / ROUNDRECT
                        {
                            // Corners are normalised; for ROUNDRECT the corner ellipse size is
                            // halved into radii.
                            var rc = new SKRect(I(0), I(1), I(2), I(3)).Standardized;
                            using var pp = new SKPath();
                            if (type == 43) pp.AddRect(rc);
                            else if (type == 42) pp.AddOval(rc);
                            else pp.AddRoundRect(rc, I(4) / 2f, I(5) / 2f);
                            Draw(pp, true, true);
                            break;
                        }
                        case 45: case 46: case 47: case 55:                     // ARC / CHORD / PIE / ARCTO
                        {
                            var rc = new SKRect(I(0), I(1), I(2), I(3)).Standardized;
                            float cx = rc.MidX, cy = rc.MidY;
                            // Start and end angles come from the two radial points relative to the
                            // box centre; the sweep is forced negative, so a start of 0° and an
                            // end of 90° give a sweep of -270°.
                            float a0 = (float)(Math.Atan2(I(5) - cy, I(4) - cx) * 180.0 / Math.PI);
                            float sweep = (float)(Math.Atan2(I(7) - cy, I(6) - cx) * 180.0 / Math.PI) - a0;
                            if (sweep >= 0) sweep -= 360;
                            using var pp = new SKPath();
                            // PIE starts at the centre and joins the arc with a line, while ARC
                            // and CHORD begin a new figure at the arc; CHORD and PIE are closed
                            // and filled.
                            if (type == 47) pp.MoveTo(cx, cy);
                            pp.ArcTo(rc, a0, sweep, type != 47);
                            if (type == 46 || type == 47) pp.Close();
                            Draw(pp, type == 46 || type == 47, true);
                            break;
                        }
                        case 83: case 84:                                       // EXTTEXTOUTA / EXTTEXTOUTW
                            // Text is drawn with the full current transform and counts as drawn
                            // only when EmfText reports success.
                            any |= EmfText(cv, d, p, type == 84, s, M(), pxPerMmY * scale);
                            break;
                        case 76: case 77:                                       // BITBLT / STRETCHBLT
                        {
                            // After the bounds come the destination rectangle, the ROP, the source
                            // origin, and the offsets and sizes of the bitmap header and bits
                            // relative to the record start; STRETCHBLT adds a source size, while
                            // BITBLT reuses the destination size.
                            int xD = I(4), yD = I(5), cxD = I(6), cyD = I(7);
                            uint rop = (uint)I(8);
                            int xS = I(9), yS = I(10);
                            int offBmi = I(19), cbBmi = I(20), offBits = I(21), cbBits = I(22);
                            int cxS = type == 77 ? I(23) : cxD, cyS = type == 77 ? I(24) : cyD;
                            // Without a bitmap only three fill codes paint anything; the brush is
                            // swapped for the duration of Draw so the rectangle gets the code's
                            // color.
                            if (cbBmi == 0)
                            {
                                // không có ảnh: chỉ tô nền với PATCOPY / WHITENESS / BLACKNESS
                                if (rop == 0xF00021 || rop == 0xFF0062 || rop == 0x42)
                                {
                                    var col = rop == 0xFF0062 ? SKColors.White : rop == 0x42 ? SKColors.Black : s.Brush!.Color;
                                    using var rp = new SKPath();
                                    rp.AddRect(SKRect.Create(xD, yD, cxD, cyD));
                                    var old = s.Brush;
                                    s.Brush = new EmfObj { Kind = 2, Color = col };
                                    Draw(rp, true, false);
                                    s.Brush = old;
                                }
                                break;
                            }
                            BlitEmf(cv, d, p + offBmi, cbBmi, p + offBits, cbBits, rop, xS, yS, cxS, cyS, xD, yD, cxD, cyD, M());
                            any = true;
                            break;
                        }
                        case 81:                                                // STRETCHDIBITS
                        {
                            int xD = I(4), yD = I(5), xS = I(6), yS = I(7), cxS = I(8), cyS = I(9);
                            int offBmi = I(10), cbBmi = I(11), offBits = I(12), cbBits = I(13);
                            uint rop = (uint)I(15);
                            int cxD = I(16), cyD = I(17);
                            if (cbBmi > 0)
                            {
                                BlitEmf(cv, d, p + offBmi, cbBmi, p + offBits, cbBits, rop, xS, yS, cxS, cyS, xD, yD, cxD, cyD, M());
                                any = true;
                            }
                            break;
                        }
                        case 80:                                                // SETDIBITSTODEVICE
                        {
                            int xD = I(4), yD = I(5), xS = I(6), yS = I(7), cx = I(8), cy = I(9);
                            int offBmi = I(10), cbBmi = I(11), offBits = I(12), cbBits = I(13);
                            if (cbBmi > 0)
                            {
                                // A straight copy, so the source-copy code and equal source and
                                // destination sizes are passed.
                                BlitEmf(cv, d, p + offBmi, cbBmi, p + offBits, cbBits, 0xCC0020, xS, yS, cx, cy, xD, yD, cx, cy, M());
                                any = true;
                            }
                            break;
                        }
                    }
                }
                catch { }
                p += size;
            }
        }
        // A path still open when replay ends is released.
        path?.Dispose();
        if (!any) return null;
        return srf.Snapshot();
    }

    /// <summary>
    /// XFORM fields give x' = m11·x + m21·y + dx and y' = m12·x + m22·y + dy.
    /// </summary>
    static SKMatrix Xform(float m11, float m12, float m21, float m22, float dx, float dy) =>
        new SKMatrix(m11, m21, dx, m12, m22, dy, 0, 0, 1);

    // Page → device (MM_ISOTROPIC/ANISOTROPIC theo ViewportExt/WindowExt; LOMETRIC… quy đổi theo mm).
    static SKMatrix PageToDevice(EmfState s, double pxPerMmX, double pxPerMmY)
    {
        // Modes not listed, including 1, keep one page unit per device unit.
        double ux = 1, uy = 1;
        switch (s.MapMode)
        {
            case 7: case 8: // ISOTROPIC/ANISOTROPIC: ViewportExt/WindowExt
                ux = s.WEx != 0 ? s.VEx / s.WEx : 1; uy = s.WEy != 0 ? s.VEy / s.WEy : 1;
                // Isotropic mode uses the smaller magnitude on both axes while keeping each sign,
                // so ratios 2 and -3 become 2 and -2.
                if (s.MapMode == 7) { double m = Math.Min(Math.Abs(ux), Math.Abs(uy)); ux = Math.Sign(ux) * m; uy = Math.Sign(uy) * m; }
                break;
            // Metric and English modes turn their unit into millimetres and then pixels, with y
            // growing upward, hence the negative y factor.
            case 2: ux = 0.1 * pxPerMmX; uy = -0.1 * pxPerMmY; break;     // LOMETRIC (trục Y đảo)
            case 3: ux = 0.01 * pxPerMmX; uy = -0.01 * pxPerMmY; break;   // HIMETRIC
            case 4: ux = 0.254 * pxPerMmX; uy = -0.254 * pxPerMmY; break; // LOENGLISH
            case 5: ux = 0.0254 * pxPerMmX; uy = -0.0254 * pxPerMmY; break; // HIENGLISH
            case 6: ux = 0.017638888888888888 * pxPerMmX; uy = -0.017638888888888888 * pxPerMmY; break; // TWIPS
        }
        // Maps the window origin onto the viewport origin: device = VO + (page − WO) × unit.
        return new SKMatrix((float)ux, 0, (float)(s.VOx - s.WOx * ux), 0, (float)uy, (float)(s.VOy - s.WOy * uy), 0, 0, 1);
    }

    /// <summary>
    /// Builds stock objects fresh on selection: indexes 0 to 4 are solid brushes from white to
    /// black, 5 a hollow brush, 6 to 8 white, black and null pens, 10 to 17 a default Arial font;
    /// other indexes are ignored.
    /// </summary>
    static void StockObject(EmfState s, int i)
    {
        switch (i)
        {
            case 0: s.Brush = new EmfObj { Kind = 2, Color = SKColors.White }; break;
            case 1: s.Brush = new EmfObj { Kind = 2, Color = new SKColor(0xC0, 0xC0, 0xC0) }; break;
            case 2: s.Brush = new EmfObj { Kind = 2, Color = new SKColor(0x80, 0x80, 0x80) }; break;
            case 3: s.Brush = new EmfObj { Kind = 2, Color = new SKColor(0x40, 0x40, 0x40) }; break;
            case 4: s.Brush = new EmfObj { Kind = 2, Color = SKColors.Black }; break;
            case 5: s.Brush = new EmfObj { Kind = 2, Style = 1 }; break; // NULL_BRUSH
            case 6: s.Pen = new EmfObj { Kind = 1, Color = SKColors.White }; break;
            case 7: s.Pen = new EmfObj { Kind = 1, Color = SKColors.Black }; break;
            case 8: s.Pen = new EmfObj { Kind = 1, Style = 5 }; break;    // NULL_PEN
            default:
                if (i >= 10 && i <= 17) s.Font = new EmfObj { Kind = 3, Face = "Arial", Height = 12, Weight = 400 };
                break;
        }
    }

    /// <summary>
    /// Widths are in logical units, so minimum widths are given in output pixels divided by the
    /// transform's scale l; non-geometric pens of width up to 1 become one-pixel hairlines. Dash
    /// patterns scale with the resulting width.
    /// </summary>
    static void PenSetup(SKPaint sp, EmfObj pen, SKMatrix m)
    {
        sp.Color = pen.Color;
        // Square root of the determinant as an average scale; a uniform scale of 4 gives l = 4, so
        // a hairline is 0.25 logical units wide.
        float l = (float)Math.Sqrt(Math.Abs(m.ScaleX * m.ScaleY - m.SkewX * m.SkewY));
        if (l <= 0) l = 1;
        float w = pen.Geometric || pen.Width > 1 ? pen.Width : 0;
        sp.StrokeWidth = w > 0 ? Math.Max(w, 0.8f / l) : 1f / l;
        float thin = Math.Max(sp.StrokeWidth, 1f / l);
        sp.PathEffect = pen.Style == 1 ? SKPathEffect.CreateDash(new[] { 6 * thin, 2 * thin }, 0)
            : pen.Style == 2 ? SKPathEffect.CreateDash(new[] { thin, 2 * thin }, 0)
            : pen.Style == 3 ? SKPathEffect.CreateDash(new[] { 6 * thin, 2 * thin, thin, 2 * thin }, 0)
            : pen.Style == 4 ? SKPathEffect.CreateDash(new[] { 6 * thin, 2 * thin, thin, 2 * thin, thin, 2 * thin }, 0) : null;
    }

    /// <summary>
    /// Reads n points as 16-bit or 32-bit pairs; empty when n is not positive or the points run
    /// past the buffer.
    /// </summary>
    static SKPoint[] Pts(byte[] d, int q, int n, bool p16)
    {
        int step = p16 ? 4 : 8;
        if (n <= 0 || q + n * step > d.Length) return Array.Empty<SKPoint>();
        var r = new SKPoint[n];
        for (int i = 0; i < n; i++) r[i] = p16 ? new SKPoint(BitConverter.ToInt16(d, q + 4 * i), BitConverter.ToInt16(d, q + 4 * i + 2))
            : new SKPoint(BitConverter.ToInt32(d, q + 8 * i), BitConverter.ToInt32(d, q + 8 * i + 4));
        return r;
    }

    /// <summary>
    /// Reads the reference point, count, string offset, options, rectangle and advance offset
    /// relative to the record start p. It decodes UTF-16 or 1252 text and sizes the font as WmfText
    /// does, then draws each glyph in output space at the mapped reference point.
    /// </summary>
    static bool EmfText(SKCanvas cv, byte[] d, int p, bool wide, EmfState s, SKMatrix m, double pxPerDevMm)
    {
        // EMREXTTEXTOUT: rclBounds(16 @8) iGraphicsMode(24) eXScale(28) eYScale(32)
        // emrtext@36: ptlReference, nChars, offString, fOptions, rcl, offDx
        int q = p + 8 + 28;
        float rx = BitConverter.ToInt32(d, q), ry = BitConverter.ToInt32(d, q + 4);
        int nch = BitConverter.ToInt32(d, q + 8), offs = BitConverter.ToInt32(d, q + 12);
        int opt = BitConverter.ToInt32(d, q + 16);
        var rcl = new SKRect(BitConverter.ToInt32(d, q + 20), BitConverter.ToInt32(d, q + 24), BitConverter.ToInt32(d, q + 28), BitConverter.ToInt32(d, q + 32));
        int offDx = BitConverter.ToInt32(d, q + 36);
        // An empty string or one running past the buffer draws nothing and returns false.
        if (nch <= 0 || p + offs + nch * (wide ? 2 : 1) > d.Length) return false;
        string text;
        if (wide) text = System.Text.Encoding.Unicode.GetString(d, p + offs, nch * 2);
        else { try { text = System.Text.Encoding.GetEncoding(1252).GetString(d, p + offs, nch); } catch { text = System.Text.Encoding.Latin1.GetString(d, p + offs, nch); } }
        var font = s.Font ?? new EmfObj { Kind = 3, Face = "Arial", Height = 12, Weight = 400 };
        float scl = (float)Math.Sqrt(m.SkewX * m.SkewX + m.ScaleY * m.ScaleY);
        float scx = (float)Math.Sqrt(m.ScaleX * m.ScaleX + m.SkewY * m.SkewY);
        SKTypeface? tf = null;
        try { tf = SKFontManager.Default.MatchFamily(font.Face, new SKFontStyle(font.Weight >= 600 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, font.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)); }
        catch { }
        // A substitute face is used only when matching returns nothing; unlike the WMF path, no
        // legacy text conversion is applied.
        tf = tf ?? DimGen.FendafenFace(new[] { font.Face, "Arial" });
        using var skf = new SKFont(tf, 12, 1, 0) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var paint = new SKPaint { IsAntialias = true, Color = s.TextColor };
        float size = Math.Abs(font.Height) > 0 ? Math.Abs(font.Height) : 12;
        var fm = skf.Metrics; float em = (-fm.Ascent + fm.Descent) / 12f;
        float px = font.Height < 0 ? size : size / Math.Max(0.5f, em);
        skf.Size = px * scl;
        fm = skf.Metrics;
        var pt = m.MapPoint(rx, ry);
        var xs = new float[text.Length + 1];
        // Advances are used only when they fit; with the per-character dy option each entry is an
        // 8-byte pair, and only its x part is read.
        bool withDx = offDx > 0 && p + offDx + 4 * nch <= d.Length;
        bool dx16 = (opt & 0x2000) != 0; // ETO_PDY: mỗi ký tự một cặp (dx,dy)
        for (int i = 0; i < text.Length; i++)
            xs[i + 1] = xs[i] + (withDx ? BitConverter.ToInt32(d, p + offDx + (dx16 ? 8 : 4) * i) * scx
                : skf.MeasureText(text.Substring(i, 1)));
        float w = xs[text.Length];
        int align = s.TextAlign;
        float dxo = (align & 6) == 6 ? -w / 2 : (align & 2) != 0 ? -w : 0;
        float dyo = (align & 24) == 24 ? 0 : (align & 8) != 0 ? -fm.Descent : -fm.Ascent;
        float esc = font.Escapement;
        cv.Save(); cv.ResetMatrix();
        // The opaque option paints the rectangle in the background color before the text, and the
        // clip option clips to it; both are mapped through m because the canvas matrix has just
        // been reset.
        if ((opt & 2) != 0 && rcl.Width > 0) // ETO_OPAQUE: nền rclText theo BkColor
        { using var pb = new SKPaint { Color = s.BkColor }; cv.DrawRect(m.MapRect(rcl).Standardized, pb); }
        if ((opt & 4) != 0 && rcl.Width > 0) cv.ClipRect(m.MapRect(rcl).Standardized);
        cv.Translate(pt.X, pt.Y);
        if (Math.Abs(esc) > 0.001) cv.RotateDegrees(-esc);
        for (int i = 0; i < text.Length; i++)
            if (!char.IsWhiteSpace(text[i])) cv.DrawText(text[i].ToString(), dxo + xs[i], dyo, skf, paint);
        if (font.Underline)
        {
            // Underline thickness follows the font size, with a minimum of one pixel.
            float d0 = skf.Size / 14f;
            using var pu = new SKPaint { Color = s.TextColor, StrokeWidth = Math.Max(1, d0) };
            cv.DrawLine(dxo, dyo + skf.Size * 0.12f, dxo + w, dyo + skf.Size * 0.12f, pu);
        }
        cv.Restore();
        return true;
    }

    /// <summary>
    /// Joins the header and the bits, which the record stores at separate offsets, into one DIB,
    /// decodes it through Dib and draws it under the record's transform.
    /// </summary>
    static void BlitEmf(SKCanvas cv, byte[] d, int offBmi, int cbBmi, int offBits, int cbBits, uint rop,
        int xs, int ys, int cxs, int cys, int xd, int yd, int cxd, int cyd, SKMatrix m)
    {
        if (offBmi + cbBmi > d.Length || offBits + cbBits > d.Length || cbBmi < 12) return;
        // ghép BITMAPINFO + bits thành một DIB liền
        var dib = new byte[cbBmi + cbBits];
        Array.Copy(d, offBmi, dib, 0, cbBmi);
        Array.Copy(d, offBits, dib, cbBmi, cbBits);
        using var im = Dib(dib, 0, dib.Length); if (im == null) return;
        int H = im.Height;
        // Source y counts from the bottom of a bottom-up bitmap, so it is flipped against the
        // image height, and zero sizes mean the whole image; height 100, ys 10 and cys 30 give a
        // top of 60.
        var src = SKRect.Create(xs, Math.Max(0, H - ys - Math.Abs(cys)), Math.Abs(cxs) > 0 ? Math.Abs(cxs) : im.Width, Math.Abs(cys) > 0 ? Math.Abs(cys) : H);
        var dst = new SKRect(xd, yd, xd + cxd, yd + cyd).Standardized;
        var blend = rop == 0xEE0086 ? SKBlendMode.Screen : rop == 0x8800C6 ? SKBlendMode.Multiply : rop == 0x660046 ? SKBlendMode.Difference : SKBlendMode.SrcOver;
        using var pt = new SKPaint { BlendMode = blend };
        cv.Save();
        cv.SetMatrix(m);
        cv.DrawImage(im, src, dst, new SKSamplingOptions(SKFilterMode.Linear), pt);
        cv.Restore();
    }
}
