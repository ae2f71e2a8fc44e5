/*
 * Writes a single-stream MJPEG AVI file and reads one back. The constructor writes the RIFF header
 * and the hdrl list (avih, strh, strf), then opens the movi list, keeping the positions of zero
 * placeholders in fields. Add appends each JPEG as a 00dc chunk and records its offset and length.
 * Finish closes movi, writes idx1 from those records and patches sizes, frame counts and buffer
 * sizes into the placeholders. Calls go constructor, any number of Add, then Finish or Dispose.
 * ReadFrames parses by searching for the first occurrence of each tag rather than walking the
 * chunk tree.
 */
namespace Dalmerix.Studio;

// Ghi file AVI (RIFF) chứa video MJPG: mỗi khung là một JPEG độc lập (chunk 00dc),
// cuối file có chỉ mục idx1.
public sealed class AviMjpeg : IDisposable
{
    private readonly FileStream fs;
    private readonly BinaryWriter w;
    private readonly int W, H, Fps;
    /// <summary>
    /// File positions of 4-byte placeholders that Finish patches; moviFourcc is the position of the
    /// "movi" tag, which every idx1 offset counts from.
    /// </summary>
    private long riffSize, avihFrames, strhLength, moviSize, moviFourcc;
    private int maxChunk;
    private bool done;
    private readonly List<long[]> idx = new();   // [offset trong movi, độ dài JPEG]

    public int Frames => idx.Count;

    public AviMjpeg(string path, int width, int height, int fps)
    {
        W = width; H = height; Fps = fps;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
        w = new BinaryWriter(fs);
        Four("RIFF"); riffSize = fs.Position; w.Write(0);
        Four("AVI ");
        Four("LIST"); long hdrl = fs.Position; w.Write(0); Four("hdrl");
        // avih
        Four("avih"); w.Write(56);
        // Integer division, so 30 fps stores 33333; an fps of 0 throws DivideByZeroException here.
        w.Write(1000000 / fps);                     // dwMicroSecPerFrame
        w.Write(0);                                 // dwMaxBytesPerSec
        w.Write(0);                                 // dwPaddingGranularity
        w.Write(0x10);                              // dwFlags = AVIF_HASINDEX
        avihFrames = fs.Position; w.Write(0);       // dwTotalFrames
        w.Write(0);                                 // dwInitialFrames
        w.Write(1);                                 // dwStreams
        w.Write(0);                                 // dwSuggestedBufferSize
        w.Write(W); w.Write(H);
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        // strl
        Four("LIST"); long strl = fs.Position; w.Write(0); Four("strl");
        // strh
        Four("strh"); w.Write(56);
        Four("vids"); Four("MJPG"); w.Write(0);
        w.Write((short)0); w.Write((short)0);       // flags, wPriority
        w.Write(0);                                 // dwInitialFrames
        w.Write(1); w.Write(fps);                   // dwScale, dwRate
        w.Write(0);                                 // dwStart
        strhLength = fs.Position; w.Write(0);       // dwLength
        w.Write(0);                                 // dwSuggestedBufferSize
        w.Write(-1);                                // dwQuality
        w.Write(0);                                 // dwSampleSize
        w.Write((short)0); w.Write((short)0); w.Write((short)W); w.Write((short)H);
        // strf = BITMAPINFOHEADER
        Four("strf"); w.Write(40);
        w.Write(40); w.Write(W); w.Write(H);
        w.Write((short)1); w.Write((short)24);
        Four("MJPG"); w.Write(W * H * 3); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        // Each list size counts from just after its size field to the current end, so it includes
        // the list type tag.
        Patch(strl, fs.Position - strl - 4);
        Patch(hdrl, fs.Position - hdrl - 4);
        // movi
        Four("LIST"); moviSize = fs.Position; w.Write(0);
        moviFourcc = fs.Position;
        Four("movi");
    }

    private void Four(string s) => w.Write(System.Text.Encoding.ASCII.GetBytes(s));

    /// <summary>
    /// Writes v truncated to 32 bits at the given position, then restores the position so later
    /// writes keep appending.
    /// </summary>
    private void Patch(long at, long v)
    {
        long save = fs.Position;
        fs.Position = at;
        w.Write((int)v);
        fs.Position = save;
    }

    public void Add(byte[] jpeg)
    {
        // Measured from the "movi" tag, so the first frame gets offset 4.
        long offset = fs.Position - moviFourcc;
        Four("00dc");
        w.Write(jpeg.Length);
        w.Write(jpeg);
        // The pad byte counts in neither the chunk size nor the idx1 length, but it shifts the
        // offset of the next frame.
        if ((jpeg.Length & 1) == 1) w.Write((byte)0);   // word-align
        idx.Add(new long[] { offset, jpeg.Length });
        // The size check runs after the write, so the frame that crosses the limit is already in
        // the file and in idx before the exception.
        maxChunk = Math.Max(maxChunk, jpeg.Length);
        // Giới hạn 32-bit của AVI 1.0: 00dc + idx1.
        if (fs.Length > 1992294400L)   // ~1.9 GB, trước giới hạn 2^31-1 của chunk/RIFF
            throw new IOException("video quá 1,9 GB (giới hạn AVI 1.0) — giảm cỡ ảnh / tốc độ khung");
    }

    public void Finish()
    {
        if (done) return;
        done = true;
        // Closes the movi list before idx1 is appended, so idx1 sits outside movi.
        Patch(moviSize, fs.Position - moviSize - 4);
        // idx1 — AVIIF_KEYFRAME = 0x10 (mọi khung JPEG đều là keyframe)
        Four("idx1");
        w.Write(idx.Count * 16);
        // Each 16-byte entry holds the chunk id, flags 16 (0x10, keyframe), offset and length;
        // values above int range are truncated by the casts.
        foreach (var e in idx) { Four("00dc"); w.Write(16); w.Write((int)e[0]); w.Write((int)e[1]); }
        var end = fs.Position;
        // The RIFF size excludes the 8-byte "RIFF" tag and size field.
        Patch(riffSize, end - 8);
        Patch(avihFrames, idx.Count);
        Patch(strhLength, idx.Count);
        // Three ints past dwTotalFrames (dwInitialFrames, dwStreams) is dwSuggestedBufferSize; in
        // strh it sits directly after dwLength.
        Patch(avihFrames + 12, maxChunk);       // dwSuggestedBufferSize
        Patch(strhLength + 4, maxChunk);
        w.Flush();
    }

    /// <summary>
    /// Exceptions from Finish are swallowed so both streams are still closed.
    /// </summary>
    public void Dispose() { try { Finish(); } catch { } w.Dispose(); fs.Dispose(); }

    /// <summary>Đọc lại file AVI do lớp này ghi: các khung JPEG (chunk 00dc) theo thứ tự idx1,
    /// cùng kích thước, số khung khai báo và tốc độ khung.</summary>
    public static List<byte[]> ReadFrames(string path, out int width, out int height, out int declared, out int fps)
    {
        var all = File.ReadAllBytes(path);
        width = height = declared = fps = 0;
        var frames = new List<byte[]>();
        if (all.Length < 12 ||
            System.Text.Encoding.ASCII.GetString(all, 0, 4) != "RIFF" ||
            System.Text.Encoding.ASCII.GetString(all, 8, 4) != "AVI ")
            return frames;
        int avih = IndexOf(all, "avih");
        if (avih > 0 && avih + 8 + 40 <= all.Length)
        {
            // avih + 8 skips the tag and size; 33333 microseconds gives 30.0003, rounded to 30.
            // Totals, width and height are at +16, +32 and +36.
            fps = (int)Math.Round(1000000.0 / BitConverter.ToInt32(all, avih + 8));
            declared = BitConverter.ToInt32(all, avih + 8 + 16);     // dwTotalFrames
            width = BitConverter.ToInt32(all, avih + 8 + 32);
            height = BitConverter.ToInt32(all, avih + 8 + 36);
        }
        int movi = IndexOf(all, "movi");
        int idx1 = IndexOf(all, "idx1");
        if (movi < 0 || idx1 < 0 || idx1 + 8 > all.Length) return frames;
        int n = BitConverter.ToInt32(all, idx1 + 4) / 16;
        // Limits the count to entries that fit fully inside the file, so a corrupt idx1 size
        // cannot read past the end.
        n = Math.Clamp(n, 0, (all.Length - idx1 - 8) / 16);
        for (int i = 0; i < n; i++)
        {
            int e = idx1 + 8 + i * 16;
            int off = BitConverter.ToInt32(all, e + 8);
            int len = BitConverter.ToInt32(all, e + 12);
            // A first frame with offset 4 starts its data at movi + 12, after its own 8-byte chunk
            // header.
            long at = (long)movi + off + 8;        // đếm từ fccType của LIST movi; +8 qua tag+size
            // Entries pointing outside the file are skipped, so the returned list can be shorter
            // than declared.
            if (off < 0 || len < 0 || at + len > all.Length) continue;
            var fr = new byte[len];
            Array.Copy(all, (int)at, fr, 0, len);
            frames.Add(fr);
        }
        return frames;
    }

    private static int IndexOf(byte[] b, string s)
    {
        var t = System.Text.Encoding.ASCII.GetBytes(s);
        // Naive byte search returning the first match, or -1 when the tag is absent.
        for (int i = 0; i + t.Length <= b.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < t.Length && ok; j++) ok = b[i + j] == t[j];
            if (ok) return i;
        }
        return -1;
    }
}
