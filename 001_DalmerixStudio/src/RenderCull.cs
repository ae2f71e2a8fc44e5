using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;

namespace Dalmerix.Studio;

/// <summary>
/// Lọc nét theo khung nhìn trước khi vẽ: lưới đều của MỌI nét, dựng một lần khi nội dung
/// đổi (Scene.Version); mỗi lần vẽ chỉ lấy nét ở các ô quanh khung nhìn. Nét lớn hơn một ô,
/// vô hạn hoặc nằm ngoài lưới luôn được vẽ. Chỉ bật khi bản vẽ có từ MinItems nét và khung
/// nhìn phủ không quá MaxFrac diện tích bản vẽ; ngoài ra vẽ toàn bộ như cũ.
/// Lưới thưa (khoảng 32 nét / ô).
/// </summary>
public sealed class RenderCull
{
    readonly int version;
    readonly int count;
    readonly List<Prim> items;
    readonly double gx0, gy0, cell;
    readonly int nx, ny;
    readonly int[] start;   // ô → vị trí đầu trong idx
    readonly int[] idx;
    readonly int[] big;     // nét lớn / vô hạn / ngoài lưới: luôn vẽ

    /// <summary>
    /// The scratch bitmap is per thread, so parallel Find calls do not share it.
    /// </summary>
    [ThreadStatic] static ulong[] bits;

    public static int MinItems = 200000;
    public static double MaxFrac = double.TryParse(Environment.GetEnvironmentVariable("LORLEFEN_RENDERCULL_FRAC"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var frac) ? frac : 0.02;
    public static bool On = Environment.GetEnvironmentVariable("LORLEFEN_RENDERCULL") != "0";
    static readonly object gate = new object();

    RenderCull(Scene s)
    {
        items = s.Items;
        count = items.Count;
        version = s.Version;
        double w = Math.Max(s.X1 - s.X0, 1e-9), h = Math.Max(s.Y1 - s.Y0, 1e-9);
        // About 32 items per cell: 320,000 items give 10,000 cells, at most a 1024×1024 grid.
        int cells = Math.Max(1, count / 32);
        cell = Math.Sqrt(w * h / cells);
        if (!(cell > 0) || double.IsInfinity(cell)) cell = Math.Max(w, h);
        nx = Math.Max(1, Math.Min(1024, (int)Math.Ceiling(w / cell)));
        ny = Math.Max(1, Math.Min(1024, (int)Math.Ceiling(h / cell)));
        // Recomputed after clamping nx and ny so the grid still covers the whole scene extent.
        cell = Math.Max(w / nx, h / ny);
        gx0 = s.X0;
        gy0 = s.Y0;
        int n = nx * ny;
        var home = new int[count];
        var cnt = new int[n + 1];
        var large = new List<int>();
        for (int i = 0; i < count; i++)
        {
            Prim p = items[i];
            // The negated comparisons also catch NaN bounds; such items go to big and are always
            // drawn.
            if (!(p.Bx0 <= p.Bx1) || !(p.By0 <= p.By1) || p.Bx1 - p.Bx0 > cell || p.By1 - p.By0 > cell || p.Infinite)
            {
                home[i] = -1;
                large.Add(i);
                continue;
            }
            // An item is filed only by its lower-left corner; since it is at most one cell wide,
            // it reaches at most the next cell right and up.
            int cx = (int)Math.Floor((p.Bx0 - gx0) / cell), cy = (int)Math.Floor((p.By0 - gy0) / cell);
            if (cx < 0 || cy < 0 || cx >= nx || cy >= ny)
            {
                home[i] = -1;
                large.Add(i);
                continue;
            }
            home[i] = cy * nx + cx;
            // Counts are offset by one so the prefix sum below builds start as CSR offsets.
            cnt[home[i] + 1]++;
        }
        start = new int[n + 1];
        for (int c = 0; c < n; c++) start[c + 1] = start[c] + cnt[c + 1];
        idx = new int[start[n]];
        var fill = new int[n];
        for (int i = 0; i < count; i++)
        {
            int c = home[i];
            if (c >= 0) idx[start[c] + fill[c]++] = i;
        }
        big = large.ToArray();
        if (Environment.GetEnvironmentVariable("LORLEFEN_RENDERCULL_INFO") == "1")
            Console.WriteLine("RenderCull: " + count + " nét, lưới " + nx + " × " + ny + " ô " + cell.ToString("0.#") + ", lớn " + big.Length);
    }

    /// <summary>Chỉ số các nét cần vẽ trong khung [x0,x1]×[y0,y1], tăng dần; null = vẽ tất cả.</summary>
    public static int[] Query(Scene s, double x0, double y0, double x1, double y1, bool mayBuild)
    {
        if (!On || s == null || s.Items.Count < MinItems || s.Empty) return null;
        double all = (s.X1 - s.X0) * (s.Y1 - s.Y0);
        // Visible area is clipped to the scene; a view outside the scene gives a negative value,
        // which still passes the MaxFrac test.
        double seen = (Math.Min(x1, s.X1) - Math.Max(x0, s.X0)) * (Math.Min(y1, s.Y1) - Math.Max(y0, s.Y0));
        if (!(all > 0) || seen > all * MaxFrac) return null;
        var c = s.CullCache as RenderCull;
        // The list reference and count are also compared, since Version alone might not change
        // when Items is replaced.
        if (c == null || c.version != s.Version || c.items != s.Items || c.count != s.Items.Count)
        {
            // Callers that may not build get null, which means draw everything, never a partial
            // result.
            if (!mayBuild) return null;
            lock (gate)
            {
                c = s.CullCache as RenderCull;
                // Re-checked under the lock so two threads do not both build the grid.
                if (c == null || c.version != s.Version || c.items != s.Items || c.count != s.Items.Count)
                {
                    c = new RenderCull(s);
                    s.CullCache = c;
                }
            }
        }
        return c.Find(x0, y0, x1, y1);
    }

    int[] Find(double x0, double y0, double x1, double y1)
    {
        // One bit per item: 200,000 items need 3,125 ulongs.
        int words = (count + 63) >> 6;
        ulong[] b = bits;
        if (b == null || b.Length < words) bits = b = new ulong[words];
        else Array.Clear(b, 0, words);
        int n = 0;
        foreach (int i in big)
        {
            // big items were never put in a cell and the cells do not overlap, so each item is set
            // once and n counts exactly.
            b[i >> 6] |= 1UL << (i & 63);
            n++;
        }
        // nét neo theo góc dưới-trái và không lớn hơn một ô ⇒ lùi thêm một ô
        int ix0 = Math.Max(0, (int)Math.Floor((x0 - cell - gx0) / cell));
        int ix1 = Math.Min(nx - 1, (int)Math.Floor((x1 - gx0) / cell));
        int iy0 = Math.Max(0, (int)Math.Floor((y0 - cell - gy0) / cell));
        int iy1 = Math.Min(ny - 1, (int)Math.Floor((y1 - gy0) / cell));
        for (int y = iy0; y <= iy1; y++)
            for (int x = ix0; x <= ix1; x++)
            {
                int c = y * nx + x;
                for (int k = start[c]; k < start[c + 1]; k++)
                {
                    int i = idx[k];
                    b[i >> 6] |= 1UL << (i & 63);
                    n++;
                }
            }
        var r = new int[n];
        int m = 0;
        for (int w = 0; w < words; w++)
            for (ulong v = b[w]; v != 0; v &= v - 1)
                r[m++] = (w << 6) + System.Numerics.BitOperations.TrailingZeroCount(v);
        // m and n differ only if a bit was set twice; the array is then trimmed.
        return m != n ? r.AsSpan(0, m).ToArray() : r;
    }
}

/// <summary>Bit các kiểu bắt điểm (osnap), cộng dồn được.</summary>
public static class Osnap
{
    public const int End = 1 << 0, Mid = 1 << 1, Cen = 1 << 2, Nod = 1 << 3, Qua = 1 << 4,
                     Int = 1 << 5, Ins = 1 << 6, Per = 1 << 7, Tan = 1 << 8, Nea = 1 << 9,
                     Default = End | Mid | Cen | Nod | Qua | Int | Ins | Per;

    public static int BitOf(SnapKind k)
    {
        switch (k)
        {
            case SnapKind.End: return End;
            case SnapKind.Mid: return Mid;
            case SnapKind.Center: return Cen;
            case SnapKind.Quad: return Qua;
            // Node snaps to both point entities and insertion points.
            case SnapKind.Node: return Nod | Ins; // điểm ≡ Điểm + chèn
            case SnapKind.Inter: return Int;
            case SnapKind.Per: return Per;
            case SnapKind.Tan: return Tan;
            // Any unlisted kind maps to the nearest-point bit.
            default: return Nea;
        }
    }

    /// <summary>Từ khóa trên dòng lệnh (3 chữ cái đầu, không phân biệt hoa thường) → bit, null nếu không phải.</summary>
    public static int? Parse(string t)
    {
        // Only the first three letters count, so "ENDpoint" and "endp" both parse; "NON" clears
        // all snaps by returning 0.
        if (string.IsNullOrEmpty(t) || t.Length < 3) return null;
        switch (t.Substring(0, 3).ToUpperInvariant())
        {
            case "END": return End;
            case "MID": return Mid;
            case "CEN": return Cen;
            case "NOD": return Nod;
            case "QUA": return Qua;
            case "INT": return Int;
            case "INS": return Ins;
            case "PER": return Per;
            case "TAN": return Tan;
            case "NEA": return Nea;
            case "NON": return 0;
            default: return null;
        }
    }
}

/// <summary>Một điểm bắt: tọa độ, loại, và nét mang nó.</summary>
public struct SnapPt
{
    public double X, Y;
    public SnapKind K;
    public Prim P;
    public SnapPt(double x, double y, SnapKind k, Prim p) { X = x; Y = y; K = k; P = p; }
}

/// <summary>
/// Một đường nét của họa tiết gạch: P(t) = (Bx, By) + t·(Dx, Dy), Dash là dãy chiều dài nét-gạch.
/// </summary>
public sealed class PatLine
{
    public double Bx, By, Dx, Dy, Ox, Oy;
    public double[] Dash;
}
