/*
 * Loads SHX stroke fonts in three layouts (plain shapes, unifont, bigfont) and keeps each file's
 * raw shape definitions keyed by character code. Find locates a file and caches one instance per
 * full path. The constructor only splits the binary into per-code byte arrays and reads
 * Above/Below from the code-0 info entry. Glyph decodes a definition into polylines in font units
 * on first request and caches it. Advance and Ink walk a string glyph by glyph to measure its
 * width and ink box.
 */
using System.Collections.Concurrent;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// Phông nét SHX (shapes, unifont, bigfont): đọc tệp, dịch mã hình thành nét (đơn vị phông),
/// đo advance và mực của một chuỗi. Above / Below: chiều cao trên và dưới đường chân chữ.
/// </summary>
public sealed class ShxFont
{
    /// <summary>Thư mục phông .shx người dùng chọn (tìm sau thư mục bản vẽ).</summary>
    public static string UserDir;

    /// <summary>
    /// Shared by all callers and keyed by full path ignoring case, so every lookup that resolves to
    /// the same file returns the same instance.
    /// </summary>
    static readonly ConcurrentDictionary<string, ShxFont> Loaded = new(StringComparer.OrdinalIgnoreCase);

    readonly Dictionary<int, byte[]> defs = new();
    readonly ConcurrentDictionary<int, ShxGlyph> glyphs = new();
    /// <summary>
    /// Set from the header; they change how code 7 and Skip read subshape operands.
    /// </summary>
    readonly bool unicode, big;

    public double Above { get; private set; } = 1;
    public double Below { get; private set; }

    /// <summary>
    /// Tìm và đọc phông: đường dẫn như đã cho, rồi tên tệp trong thư mục bản vẽ home, thư mục
    /// UserDir, thư mục chương trình (và Fonts bên trong). null = không thấy hoặc không đọc được.
    /// </summary>
    public static ShxFont Find(string name, string home = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string file = name.Replace('\\', '/');
        // Only the part after the last slash or backslash is reused in the search folders; the
        // name itself is tried first exactly as given.
        file = file[(file.LastIndexOf('/') + 1)..];
        var where = new List<string> { name };
        foreach (var dir in new[] { home, UserDir, AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "Fonts") })
            if (!string.IsNullOrEmpty(dir)) where.Add(Path.Combine(dir, file));
        // The first candidate that exists decides the result: a cached instance, a new one, or
        // null if reading it throws, with no later folder tried.
        foreach (var p in where)
        {
            if (!File.Exists(p)) continue;
            string full = Path.GetFullPath(p);
            if (Loaded.TryGetValue(full, out var f)) return f;
            try { return Loaded[full] = new ShxFont(File.ReadAllBytes(full)); }
            catch { return null; }
        }
        return null;
    }

    ShxFont(byte[] b)
    {
        // The ASCII header runs up to the 0x1A byte; its text picks the layout, and the binary
        // data starts right after it.
        int z = Array.IndexOf(b, (byte)0x1A);
        if (z < 0) throw new InvalidDataException("không phải tệp SHX");
        string head = Encoding.ASCII.GetString(b, 0, z);
        int i = z + 1;
        // Little-endian: bytes 0x34, 0x12 give 0x1234.
        ushort U16(int at) => (ushort)(b[at] | b[at + 1] << 8);
        if (head.Contains("unifont"))
        {
            unicode = true;
            // Unifont: a 32-bit entry count, then the info entry with its 16-bit length, then n-1
            // entries, each a code, a length and the bytes, cut at the file end.
            int n = (int)(U16(i) | (uint)U16(i + 2) << 16); i += 4;
            int len = U16(i); i += 2;
            Info(b, i, len);
            i += len;
            for (int k = 0; k < n - 1 && i + 4 <= b.Length; k++)
            {
                int code = U16(i), l = U16(i + 2); i += 4;
                defs[code] = b[i..Math.Min(b.Length, i + l)];
                i += l;
            }
        }
        else if (head.Contains("bigfont"))
        {
            big = true;
            i += 2;                                    // độ dài bảng chỉ mục
            // Bigfont: skips the count fields and four bytes per range to reach 8-byte index
            // entries of code, length and 32-bit offset.
            int n = U16(i), ranges = U16(i + 2); i += 4 + 4 * ranges;
            for (int k = 0; k < n && i + 8 <= b.Length; k++, i += 8)
            {
                int code = U16(i), l = U16(i + 2);
                int at = (int)(U16(i + 4) | (uint)U16(i + 6) << 16);
                if (l == 0 || at + l > b.Length) continue;
                if (code == 0) Info(b, at, l); else defs[code] = b[at..(at + l)];
            }
        }
        else
        {
            // Plain shapes: the count sits four bytes in, then code/length pairs, then the
            // definitions in index order.
            int n = U16(i + 4); i += 6;
            var index = new List<(int Code, int Len)>();
            for (int k = 0; k < n; k++, i += 4) index.Add((U16(i), U16(i + 2)));
            foreach (var (code, l) in index)
            {
                if (i + l > b.Length) break;
                if (code == 0) Info(b, i, l); else defs[code] = b[i..(i + l)];
                i += l;
            }
        }
    }

    /// <summary>Mục thông tin phông: tên, rồi above, below.</summary>
    void Info(byte[] b, int at, int len)
    {
        // The info entry is a NUL-terminated name followed by the Above and Below bytes; without
        // the NUL or the bytes after it, the defaults stay.
        int e = Array.IndexOf(b, (byte)0, at, len);
        if (e < 0 || e + 2 >= b.Length) return;
        Above = b[e + 1] > 0 ? b[e + 1] : 1;
        Below = b[e + 2];
    }

    public bool Has(char c) => defs.ContainsKey(c);

    /// <summary>Phông vẽ được mọi ký tự của s (xuống dòng bỏ qua).</summary>
    public bool CanDraw(string s) => s == null || s.All(c => c is '\r' or '\n' || Has(c));

    /// <summary>Hình của một mã (null = phông không có).</summary>
    public ShxGlyph Glyph(int code) => defs.ContainsKey(code) ? glyphs.GetOrAdd(code, c => Decode(c, 0)) : null;

    /// <summary>Advance của ký tự thiếu khi cho trộn phông: bằng ký tự 'n', không có thì 0,7 Above.</summary>
    double MissingAdvance => Glyph('n')?.AdvX ?? 0.7 * Above;

    /// <summary>Tổng advance của s theo đơn vị phông (mix: ký tự thiếu vẫn chiếm chỗ).</summary>
    public double Advance(string s, bool mix)
    {
        double x = 0;
        foreach (char c in s ?? "")
        {
            var g = Glyph(c);
            // A missing character adds width only with mix, e.g. with no 'n' and Above 6 it adds
            // 4.2.
            if (g != null) x += g.AdvX; else if (mix) x += MissingAdvance;
        }
        return x;
    }

    /// <summary>Hộp mực của s đặt từ gốc: trái xa, phải xb, dưới yl, trên yh (đơn vị phông).</summary>
    public void Ink(string s, bool mix, out double xa, out double xb, out double yl, out double yh)
    {
        xa = yl = double.MaxValue; xb = yh = double.MinValue;
        double x = 0;
        foreach (char c in s ?? "")
        {
            var g = Glyph(c);
            if (g == null) { if (mix) x += MissingAdvance; continue; }
            foreach (var st in g.Strokes)
                for (int k = 0; k + 1 < st.Length; k += 2)
                {
                    // Stroke x values are glyph-local, so the running pen x shifts them; y stays
                    // unshifted on the shared baseline.
                    xa = Math.Min(xa, x + st[k]); xb = Math.Max(xb, x + st[k]);
                    yl = Math.Min(yl, st[k + 1]); yh = Math.Max(yh, st[k + 1]);
                }
            x += g.AdvX;
        }
        // With no stroke points at all, the box collapses to zero height at the end position.
        if (xa > xb) { xa = xb = x; yl = yh = 0; }
    }

    /// <summary>
    /// Sixteen directions counterclockwise from east (0 east, 4 north, 8 west, 12 south) with
    /// half-steps between; the larger component is 1, so length counts along the major axis.
    /// </summary>
    static readonly double[] DirX = { 1, 1, 1, .5, 0, -.5, -1, -1, -1, -1, -1, -.5, 0, .5, 1, 1 };
    static readonly double[] DirY = { 0, .5, 1, 1, 1, 1, 1, .5, 0, -.5, -1, -1, -1, -1, -1, -.5 };

    /// <summary>Dịch mã hình: bút, vectơ, hệ số, ngăn xếp vị trí, hình con, dời, cung.</summary>
    ShxGlyph Decode(int code, int depth)
    {
        var g = new ShxGlyph();
        if (!defs.TryGetValue(code, out var d)) return g;
        // A definition starts with its NUL-terminated name; with no NUL the glyph is empty.
        int i = Array.IndexOf(d, (byte)0);               // bỏ tên hình
        i = i < 0 ? d.Length : i + 1;
        double x = 0, y = 0, sc = 1;
        bool pen = true;
        var stack = new Stack<(double, double)>();
        List<double> cur = null;
        void Pen(bool down) { pen = down; if (!down) cur = null; }
        void To(double nx, double ny)
        {
            if (pen)
            {
                // A stroke starts at the current point; its reserved slot is overwritten with a
                // copy of cur after each point, so the list holds the whole stroke.
                if (cur == null) { cur = new List<double> { x, y }; g.Strokes.Add(null); }
                cur.Add(nx); cur.Add(ny);
                g.Strokes[^1] = cur.ToArray();
            }
            x = nx; y = ny;
        }
        void Arc(double cx, double cy, double r, double a0, double sweep)
        {
            // One segment per 11.25 degrees of sweep, at least two, so a full circle gets 32.
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 16)));
            for (int k = 1; k <= n; k++) { double a = a0 + sweep * k / n; To(cx + r * Math.Cos(a), cy + r * Math.Sin(a)); }
        }
        void Bulge(double dx, double dy, double bulge)
        {
            if (bulge == 0) { To(x + dx, y + dy); return; }
            // Bulge is the tangent of a quarter of the sweep, scaled by 127 so 127 is a half
            // circle. Example: dx 10, dy 0, bulge 127 gives sweep pi, radius 5, centre (x+5, y),
            // start angle pi, ending at (x+10, y) below the chord.
            double sweep = 4 * Math.Atan(bulge), c = Math.Sqrt(dx * dx + dy * dy);
            double r = c / (2 * Math.Sin(Math.Abs(sweep) / 2));
            double mx = x + dx / 2, my = y + dy / 2, h = r * Math.Cos(sweep / 2) * Math.Sign(bulge);
            double cx = mx - dy / c * h, cy = my + dx / c * h;
            Arc(cx, cy, r, Math.Atan2(y - cy, x - cx), sweep);
        }
        sbyte S(int at) => at < d.Length ? (sbyte)d[at] : (sbyte)0;
        bool vertical = false;
        while (i < d.Length)
        {
            byte op = d[i++];
            // High nibble is length, low nibble direction: 0x34 at scale 1 moves 3 units north,
            // 0x38 3 units west.
            if (op >> 4 != 0)
            {
                double len = (op >> 4) * sc;
                To(x + DirX[op & 15] * len, y + DirY[op & 15] * len);
                continue;
            }
            switch (op)
            {
                case 0: i = d.Length; break;
                case 1: Pen(true); break;
                case 2: Pen(false); break;
                // The scale set by codes 3 and 4 applies to every later length and offset; a zero
                // divisor is ignored but still consumed.
                case 3: if (i < d.Length && d[i] != 0) sc /= d[i]; i++; break;
                case 4: if (i < d.Length) sc *= d[i]; i++; break;
                case 5: stack.Push((x, y)); break;
                case 6: if (stack.Count > 0) { (x, y) = stack.Pop(); cur = null; } break;
                case 7:
                {
                    int sub;
                    // The subshape code takes two bytes in unifont; a bigfont reference starting
                    // with 0 reads two code bytes and skips seven; otherwise one byte.
                    if (unicode) { sub = i + 1 < d.Length ? d[i] << 8 | d[i + 1] : 0; i += 2; }
                    else if (big && i < d.Length && d[i] == 0) { sub = i + 2 < d.Length ? d[i + 1] << 8 | d[i + 2] : 0; i += 7; }
                    else { sub = i < d.Length ? d[i] : 0; i++; }
                    // Depth is capped at 8 and a shape may not call itself, bounding recursion;
                    // subshape points are scaled and placed at the current position.
                    if (depth < 8 && sub != code)
                    {
                        var sg = Decode(sub, depth + 1);
                        foreach (var st in sg.Strokes)
                        {
                            var m = new double[st.Length];
                            for (int k = 0; k + 1 < st.Length; k += 2) { m[k] = x + st[k] * sc; m[k + 1] = y + st[k + 1] * sc; }
                            g.Strokes.Add(m);
                        }
                        x += sg.AdvX * sc; y += sg.AdvY * sc; cur = null;
                    }
                    break;
                }
                case 8: To(x + S(i) * sc, y + S(i + 1) * sc); i += 2; break;
                case 9:
                    while (i + 1 < d.Length && (d[i] != 0 || d[i + 1] != 0)) { To(x + S(i) * sc, y + S(i + 1) * sc); i += 2; }
                    i += 2;
                    break;
                case 10:
                {
                    // Bits 4-6 give the start octant, the low three bits the octant count (0 means
                    // a full circle), bit 7 clockwise.
                    double r = (i < d.Length ? d[i] : 0) * sc; int o = (byte)S(i + 1); i += 2;
                    int start = (o >> 4) & 7, span = o & 7;
                    double sweep = (span == 0 ? 8 : span) * Math.PI / 4 * ((o & 0x80) != 0 ? -1 : 1);
                    double a0 = start * Math.PI / 4;
                    // The current point lies on the circle at the start angle, so the centre is
                    // one radius back along it: r 2, start octant 0 gives (x-2, y).
                    Arc(x - r * Math.Cos(a0), y - r * Math.Sin(a0), r, a0, sweep);
                    break;
                }
                case 11:
                {
                    if (i + 4 >= d.Length) { i = d.Length; break; }
                    int so = d[i], eo = d[i + 1];
                    // Start and end offsets in 1/256 of an octant, then a big-endian 16-bit radius
                    // and the octant byte.
                    double r = (d[i + 2] << 8 | d[i + 3]) * sc; int o = d[i + 4]; i += 5;
                    int start = (o >> 4) & 7, span = o & 7;
                    int dir = (o & 0x80) != 0 ? -1 : 1;
                    double sa = start * 45 + so * 45.0 / 256;
                    // Example: start 0, span 2, counterclockwise, zero offsets give 0 to 45
                    // degrees.
                    double ea = (start + dir * ((span == 0 ? 8 : span) - 1)) * 45 + eo * 45.0 / 256;
                    double sweep = ea - sa;
                    // The sweep is forced to the arc's direction, so equal start and end angles
                    // become a full turn.
                    if (dir > 0 && sweep <= 0) sweep += 360;
                    if (dir < 0 && sweep >= 0) sweep -= 360;
                    double a0 = sa * Math.PI / 180;
                    Arc(x - r * Math.Cos(a0), y - r * Math.Sin(a0), r, a0, sweep * Math.PI / 180);
                    break;
                }
                case 12: Bulge(S(i) * sc, S(i + 1) * sc, S(i + 2) / 127.0); i += 3; break;
                case 13:
                    while (i + 1 < d.Length && (d[i] != 0 || d[i + 1] != 0)) { Bulge(S(i) * sc, S(i + 1) * sc, S(i + 2) / 127.0); i += 3; }
                    i += 2;
                    break;
                // Code 14 marks the next command as vertical-text only; with vertical false it is
                // stepped over.
                case 14: if (!vertical) i = Skip(d, i); break;
            }
        }
        // Drops unfilled slots and single-point strokes, which have fewer than four coordinates.
        g.Strokes.RemoveAll(s => s == null || s.Length < 4);
        g.AdvX = x; g.AdvY = y;
        return g;
    }

    /// <summary>Vị trí sau một lệnh hình bắt đầu ở i (mã 14: lệnh chỉ dùng cho chữ dọc).</summary>
    int Skip(byte[] d, int i)
    {
        if (i >= d.Length) return i;
        byte op = d[i++];
        // Returns the index after each command's operands, using the widths Decode reads; vector
        // bytes have none.
        if (op >> 4 != 0) return i;
        switch (op)
        {
            case 3: case 4: return i + 1;
            case 7: return unicode ? i + 2 : big && i < d.Length && d[i] == 0 ? i + 7 : i + 1;
            case 8: return i + 2;
            case 9: while (i + 1 < d.Length && (d[i] != 0 || d[i + 1] != 0)) i += 2; return i + 2;
            case 10: return i + 2;
            case 11: return i + 5;
            case 12: return i + 3;
            case 13: while (i + 1 < d.Length && (d[i] != 0 || d[i + 1] != 0)) i += 3; return i + 2;
            default: return i;
        }
    }
}
