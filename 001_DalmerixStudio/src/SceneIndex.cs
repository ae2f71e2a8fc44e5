using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>Chỉ số không gian phẳng cho Scene. Scene bất biến, nên xây một lần là đủ suốt phiên;
/// các thay đổi sau đó được tua từ nhật ký.</summary>
public sealed class SceneIndex
{
    public readonly Scene Scene;
    private readonly double gx0, gy0, cell;
    private readonly int nx, ny;
    private readonly List<Prim>[] cells;
    /// <summary>Nét bao quá 64 ô, không vào lưới mà vẫn cần tìm.</summary>
    private readonly List<Prim> big = new();
    /// <summary>Dấu lượt truy vấn, để mỗi nét chỉ được báo một lần.</summary>
    private int stamp;
    // Điểm bắt xếp SẴN theo X, dựng khi xây.
    private readonly SnapPt[] snaps;
    /// <summary>Tách X khỏi SnapPt để tìm nhị phân vùng X.</summary>
    private readonly double[] snapX;
    private readonly Dictionary<Prim, int> snapGroup;
    private readonly int[] grouped, gStart, gCount;
    // Điểm bắt của nét thêm sau khi xây, theo nét.
    private readonly Dictionary<Prim, List<SnapPt>> snapsAdded = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<object, List<Prim>> byOwner = new();    // theo chủ
    private readonly HashSet<Prim> dead = new(ReferenceEqualityComparer.Instance);
    private readonly List<SnapPt[]> extraS = new();
    private readonly List<double[]> extraX = new();     // X của extraS, đã sắp
    /// <summary>Nét mới nằm ngoài vùng lưới: truy vấn lưới sẽ bỏ sót, nên tách riêng để luôn tra tới.</summary>
    private readonly List<Prim> outside = new();
    private readonly HashSet<Prim> outsideSet = new(ReferenceEqualityComparer.Instance);
    /// <summary>Phiên bản cảnh mà chỉ số đang phản ánh; theo kịp bằng cách tua nhật ký đổi.</summary>
    public int Version { get; private set; }
    private readonly object gate = new();
    private int changed;
    internal static bool Legacy;
    internal static string LastProf;

    // Theo kịp nhật ký dài ở luồng nền.
    private System.Threading.Tasks.Task bg;
    // Lần theo kịp nền lỗi thì Of dựng lại chỉ số.
    private bool bgFailed;
    /// <summary>Ghi các lần chờ/theo kịp chậm vào Slow.</summary>
    public static bool Trace;
    private static long cuRemove, cuInsert, cuSnaps;

    public static void CatchUpAsync(Scene s)
    {
        var ix = s.IndexCache;
        if (ix == null) return;
        // Returns at once if a query or catch-up holds the lock, so the UI thread never blocks
        // here. A later call or Of will catch up instead.
        if (!System.Threading.Monitor.TryEnter(ix.gate)) return;
        try
        {
            if (ix.bgFailed || ix.Version == s.Version) return;
            var i = s.Deltas.FindIndex(d => d.From == ix.Version);
            if (i < 0) return;   // không có trong nhật ký: để Of dựng lại

            // Nhật ký ngắn thì để Of theo kịp ngay.
            var want = s.Deltas.GetRange(i, s.Deltas.Count - i);
            long n = 0;
            foreach (var d in want) n += d.Removed.Length + d.Added.Length;
            // Logs under 20,000 removed plus added prims are cheap enough for Of to replay
            // synchronously, so no task is started.
            if (n < 20000) return;

            // The item count is read here on the calling thread, and the delta range is copied, so
            // the background task does not read the scene's live lists.
            int items = s.Items.Count;
            ix.bg = System.Threading.Tasks.Task.Run(() =>
            {
                // The whole replay holds gate, so Of and CatchUpAsync wait for it or skip. Any
                // failure sets bgFailed, and Of discards the index on that flag.
                lock (ix.gate)
                    try { if (!ix.CatchUpFrom(want, items)) ix.bgFailed = true; }
                    catch { ix.bgFailed = true; }
            });
        }
        finally { System.Threading.Monitor.Exit(ix.gate); }
    }

    public static void Prebuild(Scene s)
    {
        if (s == null || s.IndexCache != null || s.IndexTask != null) return;
        // Bao lỗi hẳn: một Task lỗi không xem thì không được để lọt ra ngoài.
        s.IndexTask = System.Threading.Tasks.Task.Run(() =>
        {
            try { s.IndexCache = new SceneIndex(s); } catch { }
        });
    }

    public static void WaitBuild(Scene s)
    {
        var t = s?.IndexTask;
        if (t == null) return;
        try { t.Wait(); } catch { }
        s.IndexTask = null;
    }

    /// <summary>Chỉ số cho cảnh hiện tại: lấy cái cache, theo kịp nhật ký bản cũ, hay dựng mới.</summary>
    public static SceneIndex Of(Scene s)
    {
        WaitBuild(s);
        var ix = s.IndexCache;
        if (ix != null)
        {
            var tw = System.Diagnostics.Stopwatch.StartNew();
            // This takes gate, so it waits for a running background catch-up. If that catch-up
            // failed, the cached index is dropped and rebuilt below.
            lock (ix.gate) if (ix.bgFailed) { ix.bgFailed = false; ix = s.IndexCache = null; }
            if (Trace && tw.ElapsedMilliseconds > 40)
                Slow.Add($"chờ theo kịp nền {tw.ElapsedMilliseconds} ms");
        }
        if (ix == null || ix.Version != s.Version)
        {
            var ti = System.Diagnostics.Stopwatch.StartNew();
            string why = ix == null ? "chưa có" : null;
            bool rebuild = ix == null;
            // If the synchronous replay cannot reach the scene version, the log has a gap or too
            // much has changed, and the index is rebuilt.
            if (ix != null) lock (ix.gate) { if (!ix.CatchUp()) rebuild = true; }
            if (rebuild && ix != null)
                why = $"theo kịp không được (bản {ix.Version} → {s.Version}, nhật ký {s.Deltas.Count}" +
                      (s.Deltas.Count > 0 ? $" từ {s.Deltas[0].From}" : "") + $", đã đổi {ix.changed})";
            double d = ti.Elapsed.TotalMilliseconds;
            double per = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (why == null && d > 40)
                why = $"theo kịp (gỡ {cuRemove * per:0}, thêm {cuInsert * per:0}, điểm bắt {cuSnaps * per:0} ms)";
            // The timing counters are static and summed over one catch-up, so they are reset after
            // every Of, whether or not the catch-up was reported.
            cuSnaps = cuInsert = cuRemove = 0;
            if (rebuild) s.IndexCache = ix = new SceneIndex(s);
            double D = ti.Elapsed.TotalMilliseconds;
            if (Trace && D > 40) Slow.Add($"{why ?? "theo kịp"}: {d:0} / tổng {D:0} ms");
        }
        return ix;
    }

    public const int BigScene = 400_000;

    internal static bool Prof = Environment.GetEnvironmentVariable("LORLEFEN_INDEX_PROF") == "1";
    public static readonly List<string> Slow = new();

    public SceneIndex(Scene s)
    {
        Scene = s; Version = s.Version;
        // Width and height are at least 1, so a degenerate or single-point scene still yields a
        // grid with a positive cell size.
        double w = Math.Max(s.X1 - s.X0, 1), h = Math.Max(s.Y1 - s.Y0, 1);
        // Cỡ ô theo SỐ NÉT, không theo diện tích: khoảng hai nét một ô.
        int items = Math.Max(1, s.Items.Count);
        // Aims for about two prims per cell, capped at 4 million cells. For example, 1,000,000
        // prims in a 1000 × 1000 extent gives 500,000 cells, so cell = sqrt(1e6 / 5e5) ≈ 1.414.
        double targetCells = Math.Min(4_000_000, Math.Max(1, items / 2.0));
        cell = Math.Sqrt(w * h / targetCells);
        if (cell <= 0 || double.IsNaN(cell)) cell = 1;
        // An empty scene anchors the grid at the origin, whatever X0 and Y0 hold.
        gx0 = s.Empty ? 0 : s.X0; gy0 = s.Empty ? 0 : s.Y0;
        nx = Math.Max(1, (int)Math.Ceiling(w / cell)); ny = Math.Max(1, (int)Math.Ceiling(h / cell));
        // Giới hạn bộ nhớ cứng: tối đa 8 triệu ô.
        if ((long)nx * ny > 8_000_000)
        {
            // Grows the cell by the square root of the overshoot so that nx·ny drops back to about
            // 8 million. For example, 16 million cells scales cell by about 1.414.
            cell *= Math.Sqrt((double)nx * ny / 8_000_000);
            nx = Math.Max(1, (int)Math.Ceiling(w / cell)); ny = Math.Max(1, (int)Math.Ceiling(h / cell));
        }
        var sw = Prof ? System.Diagnostics.Stopwatch.StartNew() : null;
        long grid = 0, bigT = 0, bloc = 0;
        cells = new List<Prim>[nx * ny];
        foreach (var p in s.Items) Insert(p);
        if (sw != null) grid = sw.ElapsedMilliseconds;
        SortByX(s.AllSnaps(), out snaps, out snapX, out var perm);
        if (sw != null) bigT = sw.ElapsedMilliseconds;
        // Nhóm điểm bắt theo nét: chỉ số trong snaps của từng nét nằm liền nhau trong grouped.
        { var snL = s.AllSnaps(); int m = snL.Count; var key = new int[m];  // i → nhóm của nét
          var order = new List<int>(); snapGroup = new Dictionary<Prim, int>(Math.Max(16, m / 3), ReferenceEqualityComparer.Instance);
          Prim lp = null; int lk = -1;
          for (int i = 0; i < m; i++) { var p = snL[i].P; if (p == null) key[i] = -1; else {
              // Consecutive points of the same prim reuse the last group without a dictionary
              // lookup. A prim that appears again later, after other prims, still finds its
              // existing group.
              if (!ReferenceEquals(p, lp)) { if (!snapGroup.TryGetValue(p, out lk)) { lk = order.Count; snapGroup[p] = lk; order.Add(0);} lp = p; }
              key[i] = lk; order[lk]++;
          }}
          int groups = order.Count; gStart = new int[groups]; gCount = new int[groups];
          int t = 0; for (int g = 0; g < groups; g++) { gStart[g] = t; gCount[g] = order[g]; t += order[g]; }
          grouped = new int[t]; var fill = new int[groups];
          // Walks the points in sorted order and looks up each one's group through perm. As a
          // result, each prim's slice of grouped lists positions in snaps in ascending X order.
          for (int i = 0; i < m; i++) { int g = key[perm[i]]; if (g >= 0) grouped[gStart[g] + fill[g]++] = i; }
          if (Legacy) { snaps = s.AllSnaps().ToArray(); Array.Sort(snaps, (a, b) => a.X.CompareTo(b.X)); for (int i = 0; i < snaps.Length; i++) snapX[i] = snaps[i].X;
              Array.Clear(fill); for (int i = 0; i < snaps.Length; i++) { var p = snaps[i]; if (p.P != null) grouped[gStart[snapGroup[p.P]] + fill[snapGroup[p.P]]++] = i; }
          }
        }
        // Chỉ số đã giữ điểm bắt, nên cảnh nhả danh sách của mình.
        if (s.RefillSnaps != null) { s.Snaps.Clear(); s.Snaps.TrimExcess(); s.SnapsStale = true; }
        if (sw != null) { bloc = sw.ElapsedMilliseconds; LastProf = $"nét → ô {grid} ms ({s.Items.Count} nét, {nx} × {ny} ô, lớn {big.Count}, chủ {byOwner.Count}), xếp điểm bắt {bigT - grid} ms ({snaps.Length}), điểm bắt theo nét {bloc - bigT} ms"; }
    }


    private static void SortByX(List<SnapPt> src, out SnapPt[] sorted, out double[] xs, out int[] perm)
    {
        // Sắp cơ số theo bit của X; perm cho chỉ số gốc trong src.
        int n = src.Count; sorted = new SnapPt[n]; xs = new double[n]; perm = new int[n]; if (n == 0) return;
        var la = new ulong[n]; var idx = new int[n];
        // Maps each double's bits to an unsigned key that sorts in numeric order: negatives have
        // every bit flipped, so larger magnitudes come first, and non-negatives get the sign bit
        // set so they rank above all negatives. For example, -1.0 sorts before -0.5, which sorts
        // before 0.0.
        for (int i = 0; i < n; i++) { ulong u = (ulong)BitConverter.DoubleToInt64Bits(src[i].X); la[i] = (u & 0x8000000000000000UL) != 0 ? ~u : u | 0x8000000000000000UL; idx[i] = i; }
        var mem2 = new ulong[n]; var mid = new int[n]; var cnt = new int[65537];
        for (int shift = 0; shift < 64; shift += 16)
        { Array.Clear(cnt);
          // Counts are stored one slot higher, at digit + 1, so the prefix sum below turns cnt[d]
          // into the first output position for digit d.
          for (int i = 0; i < n; i++) cnt[(int)((la[i] >> shift) & 0xFFFF) + 1]++;
          // If every key shares this 16-bit digit, the pass would not change the order, so it is
          // skipped. The buffers are then not swapped, and la and idx stay consistent.
          bool skip = false; for (int i = 1; i <= 65536; i++) if (cnt[i] == n) { skip = true; break; }
          if (skip) continue;
          for (int i = 1; i <= 65536; i++) cnt[i] += cnt[i - 1];
          // This is a stable scatter, so ties keep their order from earlier passes. Across four
          // 16-bit passes this gives a full LSD radix sort on 64-bit keys.
          for (int i = 0; i < n; i++) { var d = (int)((la[i] >> shift) & 0xFFFF); int pos = cnt[d]++; mem2[pos] = la[i]; mid[pos] = idx[i]; }
          (la, mem2) = (mem2, la); (idx, mid) = (mid, idx);
        }
        for (int i = 0; i < n; i++) { sorted[i] = src[idx[i]]; xs[i] = sorted[i].X; }
        // perm[i] is the index in src of the i-th sorted point. The constructor uses it to map
        // sorted positions back to each point's group.
        perm = idx;
    }

    /// <summary>Điểm bắt của nét theo chỉ số; phần thêm sau xây thì dồn bảng.</summary>
    private List<SnapPt> SnapsOfPrim(Prim pr)
    {
        List<SnapPt> r = null;
        if (snapGroup.TryGetValue(pr, out int k))
        {
            r = new List<SnapPt>(gCount[k]);
            for (int j = gStart[k], e = j + gCount[k]; j < e; j++) r.Add(snaps[grouped[j]]);
        }
        if (snapsAdded.TryGetValue(pr, out var extra))
        {
            if (r == null) return extra;
            r.AddRange(extra);
        }
        return r;
    }

    private void Insert(Prim p)
    {
        // Clears the query mark so a prim that is reinserted is not mistaken for one already
        // visited in the current query.
        p.Stamp = 0;
        if (p.Owner != null)
        {
            if (!byOwner.TryGetValue(p.Owner, out var lst)) byOwner[p.Owner] = lst = new List<Prim>();
            lst.Add(p);
        }
        // A prim whose box has Bx0 > Bx1 is empty. It is still recorded under its owner but never
        // enters the grid, so queries never return it.
        if (p.Bx0 > p.Bx1) return;
        int cx0 = Cx(p.Bx0), cx1 = Cx(p.Bx1), cy0 = Cy(p.By0), cy1 = Cy(p.By1);
        // Nét bao quá 64 ô vào bảng riêng thay vì ghi vào từng ô.
        if ((long)(cx1 - cx0 + 1) * (cy1 - cy0 + 1) > 64) { big.Add(p); return; }
        for (int y = cy0; y <= cy1; y++)
        for (int x = cx0; x <= cx1; x++)
        {
            var lst = cells[y * nx + x];
            if (lst == null) cells[y * nx + x] = lst = new List<Prim>(4);
            lst.Add(p);
        }
    }

    /// <summary>Gỡ hàng loạt; nhiều nét thì dọn mỗi ô chạm tới một lần.</summary>
    private void RemoveMany(Prim[] ps)
    {
        if (ps.Length == 0) return;
        var set = new HashSet<Prim>(ps, ReferenceEqualityComparer.Instance);
        var owners = new HashSet<object>();
        bool touchOut = false, touchBig = false;
        // Above 256 prims, the code collects touched cells and clears each one once with a set
        // test. Below that, a per-cell List.Remove is cheaper than building the cell set.
        bool bulk = ps.Length > 256;
        var holes = bulk ? new HashSet<int>() : null;
        foreach (var p in ps)
        {
            if (p.Owner != null) owners.Add(p.Owner);
            snapGroup.Remove(p);
            snapsAdded.Remove(p);
            // The prim is marked dead so that snap points still held in the sorted arrays are
            // filtered out by FindSnap. Those arrays are never rewritten in place.
            dead.Add(p);
            if (p.Bx0 > p.Bx1) continue;
            // Prims outside the grid are kept only in outside and outsideSet, so they skip the
            // cell removal.
            if (outsideSet.Remove(p)) { touchOut = true; continue; }
            int cx0 = Cx(p.Bx0), cx1 = Cx(p.Bx1), cy0 = Cy(p.By0), cy1 = Cy(p.By1);
            // This uses the same 64-cell test as Insert, so a prim is looked up in the same
            // structure it was stored in. That holds only while the grid is unchanged, which is
            // the case for the whole life of the index.
            if ((long)(cx1 - cx0 + 1) * (cy1 - cy0 + 1) > 64) { if (bulk) touchBig = true; else big.Remove(p); continue; }
            for (int y = cy0; y <= cy1; y++)
            for (int x = cx0; x <= cx1; x++)
                if (bulk) holes.Add(y * nx + x);
                else cells[y * nx + x]?.Remove(p);
        }
        if (bulk)
        {
            foreach (int h in holes)
            {
                var lst = cells[h];
                lst?.RemoveAll(set.Contains);
            }
            if (touchBig) big.RemoveAll(set.Contains);
        }
        foreach (var o in owners)
            if (byOwner.TryGetValue(o, out var lst))
            {
                lst.RemoveAll(set.Contains);
                if (lst.Count == 0) byOwner.Remove(o);
            }
        if (touchOut) outside.RemoveAll(set.Contains);
    }

    /// <summary>Theo kịp cảnh bằng cách tua nhật ký từ Version; false thì phải dựng lại.</summary>
    public bool CatchUp()
    {
        var s = Scene;
        if (Version == s.Version) return true;
        int i = s.Deltas.FindIndex(d => d.From == Version);
        if (i < 0) return false;
        return CatchUpFrom(s.Deltas.GetRange(i, s.Deltas.Count - i), s.Items.Count) && Version == s.Version;
    }

    /// <summary>Tua nhật ký đổi từ Version; đứt quãng hoặc đổi quá nhiều thì trả false để dựng lại.</summary>
    private bool CatchUpFrom(List<Scene.Delta> ds, int items)
    {
        double maxX = gx0 + nx * cell, maxY = gy0 + ny * cell;
        foreach (var d in ds)
        {
            // Deltas older than Version are already applied. This happens when the range was
            // copied before a background run advanced the index.
            if (d.From < Version) continue;
            if (d.From != Version) return false;   // nhật ký đứt quãng

            changed += d.Removed.Length + d.Added.Length;
            // Past max(50,000, 2 × prim count) cumulative changes, a rebuild is preferred. For
            // example, with 100,000 prims the limit is 200,000 changed prims.
            if (changed > Math.Max(50_000, 2L * items)) return false;

            long m0 = System.Diagnostics.Stopwatch.GetTimestamp();
            RemoveMany(d.Removed);
            long m1 = System.Diagnostics.Stopwatch.GetTimestamp();
            cuRemove += m1 - m0;
            foreach (var p in d.Added)
            {
                dead.Remove(p);   // nét thêm lại không còn bị coi là đã gỡ
                // A new prim whose box leaves the original grid extent would be clamped into edge
                // cells by Cx/Cy. It is kept in outside instead. Infinite prims go through Insert.
                if (p.Bx0 <= p.Bx1 && !p.Infinite && (p.Bx0 < gx0 || p.By0 < gy0 || p.Bx1 > maxX || p.By1 > maxY))
                {
                    // Every query scans outside linearly, so more than 200,000 such prims forces a
                    // rebuild.
                    if (outside.Count >= 200_000) return false;
                    p.Stamp = 0; outside.Add(p); outsideSet.Add(p);
                    if (p.Owner != null) { if (!byOwner.TryGetValue(p.Owner, out var l)) byOwner[p.Owner] = l = new(); l.Add(p); }
                    continue;
                }
                Insert(p);
            }
            long m2 = System.Diagnostics.Stopwatch.GetTimestamp();
            cuInsert += m2 - m1;
            var added = new List<SnapPt>(d.AddedSnaps.Length);
            foreach (var sp in d.AddedSnaps)
                if (sp.P != null)
                {
                    added.Add(sp);
                    if (!snapsAdded.TryGetValue(sp.P, out var l)) snapsAdded[sp.P] = l = new List<SnapPt>(4);
                    l.Add(sp);
                }
            if (added.Count > 0)
            {
                // Điểm bắt thêm theo từng bước, xếp theo X để FindSnap tra nhị phân.
                SnapPt[] a; double[] xa;
                if (added.Count >= 4096) SortByX(added, out a, out xa, out _);
                else
                {
                    // Small batches use LINQ ordering; large ones reuse the radix sort. Either
                    // way, each batch becomes its own X-sorted array searched in FindSnap.
                    a = added.OrderBy(q => q.X).ToArray();
                    xa = new double[a.Length]; for (int i = 0; i < a.Length; i++) xa[i] = a[i].X;
                }
                extraS.Add(a); extraX.Add(xa);
            }
            cuSnaps += System.Diagnostics.Stopwatch.GetTimestamp() - m2;
            // Version advances per delta, so a false return part way through leaves the index
            // consistent up to the last delta fully applied.
            Version = d.From + 1;
        }
        return true;
    }

    /// <summary>Đang theo kịp ở nền, hoặc lần theo kịp nền đã lỗi.</summary>
    public bool Busy
    {
        get
        {
            var t = bg;
            // A finished task that failed still counts as busy until Of discards this index.
            return t != null && (!t.IsCompleted || bgFailed);
        }
    }

    private int Cx(double x)
    {
        int c = (int)Math.Floor((x - gx0) / cell);
        // Coordinates off the grid clamp to the edge cells, so a box partly outside still maps to
        // valid cells.
        return c < 0 ? 0 : c < nx ? c : nx - 1;
    }

    private int Cy(double y)
    {
        int c = (int)Math.Floor((y - gy0) / cell);
        return c < 0 ? 0 : c < ny ? c : ny - 1;
    }

    /// <summary>Gọi f một lần cho mỗi nét thấy được có hộp bao chạm vùng.</summary>
    public void Query(double x0, double y0, double x1, double y1, Action<Prim> f)
    {
        // Each query uses a new stamp to report every prim once, even when the prim lies in
        // several cells. Before the counter overflows, all stamps are reset and counting starts
        // again at 1.
        if (++stamp == int.MaxValue)
        {
            stamp = 1;
            foreach (var q in Scene.Items) q.Stamp = 0;
        }
        void Visit(Prim p)
        {
            if (p.Stamp == stamp) return;
            p.Stamp = stamp;
            if (p.Bx1 < x0 || p.Bx0 > x1 || p.By1 < y0 || p.By0 > y1 || !Scene.Visible(p)) return;
            f(p);
        }
        // The big and outside lists are scanned before the extent test, because they can hold
        // prims beyond the grid or spanning it.
        foreach (var p in big) Visit(p);
        foreach (var p in outside) Visit(p);
        // A box entirely off the grid can only hit big or outside prims, so the cell loop is
        // skipped.
        if (x1 < gx0 || y1 < gy0 || x0 > gx0 + nx * cell || y0 > gy0 + ny * cell) return;
        int cx0 = Cx(x0), cx1 = Cx(x1), cy0 = Cy(y0), cy1 = Cy(y1);
        for (int y = cy0; y <= cy1; y++)
        for (int x = cx0; x <= cx1; x++)
        {
            var lst = cells[y * nx + x];
            if (lst != null) foreach (var p in lst) Visit(p);
        }
    }

    public List<Prim> PrimsOf(object owner)
        => byOwner.TryGetValue(owner, out var lst) ? lst : new List<Prim>();

    /// <summary>Mọi chủ có nét trong tol quanh con trỏ, gần nhất trước.</summary>
    public List<object> PickAll(double x, double y, double tol)
    {
        var best = new Dictionary<object, double>(ReferenceEqualityComparer.Instance);
        Query(x - tol, y - tol, x + tol, y + tol, p =>
        {
            if (p.Owner == null) return;
            double d = Dist(p, x, y, tol);
            if (d <= tol && (!best.TryGetValue(p.Owner, out var cur) || d < cur)) best[p.Owner] = d;
        });
        return best.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
    }

    public Prim Pick(double x, double y, double tol)
    {
        Prim best = null; double bd = double.MaxValue;
        Query(x - tol, y - tol, x + tol, y + tol, p =>
        {
            double d = Dist(p, x, y, tol); if (d <= tol && d < bd) { bd = d; best = p; }
        });
        return best;
    }

    private static double SegDist(double px, double py, double ax, double ay, double bx, double by)
    {
        double vx = bx - ax, vy = by - ay, l2 = vx * vx + vy * vy;
        double t = l2 > 0 ? ((px - ax) * vx + (py - ay) * vy) / l2 : 0;
        t = Math.Max(0, Math.Min(1, t));
        double ex = ax + t * vx - px, ey = ay + t * vy - py;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>Điểm trong đa giác (ray-casting); vòng có n đỉnh bắt đầu tại start.</summary>
    private static bool InsidePoly(double[] a, int start, int n, double x, double y)
    {
        bool ins = false;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = a[2 * (start + i)], yi = a[2 * (start + i) + 1];
            double xj = a[2 * (start + j)], yj = a[2 * (start + j) + 1];
            // This is an even-odd ray cast. The test (yi > y) != (yj > y) excludes horizontal
            // edges, so the division by yi - yj never divides by zero.
            if (((yi > y) != (yj > y)) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                ins = !ins;
        }
        return ins;
    }

    private static double Dist(Prim p, double x, double y, double tol)
    {
        switch (p.Kind)
        {
            case PrimKind.Poly:
                {
                    var g = p.Pts; double m = double.MaxValue;
                    int n0 = g.Length / 2;
                    for (int i = 0; i + 1 < n0; i++) m = Math.Min(m, SegDist(x, y, g[2 * i], g[2 * i + 1], g[2 * i + 2], g[2 * i + 3]));
                    if (p.Closed && n0 > 2) m = Math.Min(m, SegDist(x, y, g[2 * n0 - 2], g[2 * n0 - 1], g[0], g[1]));
                    // A single-vertex polyline has no segments, so its distance is the distance to
                    // that point.
                    if (n0 == 1) m = Math.Sqrt((x - g[0]) * (x - g[0]) + (y - g[1]) * (y - g[1]));
                    return m;
                }
            case PrimKind.Fill:
                {
                    var g = p.Pts; double m = double.MaxValue;
                    int pos = 0; bool ins = false;
                    foreach (var n in p.Loops)
                    {
                        for (int i = 0; i < n; i++)
                        { int k = (i + 1) % n; m = Math.Min(m, SegDist(x, y, g[2 * (pos + i)], g[2 * (pos + i) + 1], g[2 * (pos + k)], g[2 * (pos + k) + 1])); }
                        if (InsidePoly(g, pos, n, x, y)) ins = !ins;   // chẵn-lẻ qua các vòng
                        pos += n;
                    }
                    // A click inside a filled area counts as 0.75·tol away unless an edge is
                    // closer. Nearby lines and edges, which score under that, win the pick over
                    // the fill.
                    return ins ? Math.Min(m, 0.75 * tol) : m;
                }
            default:
                {
                    var b = p.TextBox();
                    // Text under the cursor scores 0.5·tol, so it beats fills and edges farther
                    // than that.
                    if (InsidePoly(b, 0, 4, x, y)) return 0.5 * tol;
                    double m = double.MaxValue;
                    for (int i = 0; i < 4; i++) { int k = (i + 1) % 4; m = Math.Min(m, SegDist(x, y, b[2 * i], b[2 * i + 1], b[2 * k], b[2 * k + 1])); }
                    return m;
                }
        }
    }

    /// <summary>Hộp chọn: lọt trọn (sang phải) / cắt ngang (sang trái). Trả chủ.</summary>
    public List<object> Box(double x0, double y0, double x1, double y1, bool crossing)
    {
        if (x0 > x1) (x0, x1) = (x1, x0);
        if (y0 > y1) (y0, y1) = (y1, y0);
        // Với "lọt trọn", kiểm mọi nét thấy được của chủ chứ không chỉ nét tìm thấy trong hộp.
        var cand = new List<object>();
        var seen = new HashSet<object>();
        Query(x0, y0, x1, y1, p =>
        {
            if (p.Owner == null || seen.Contains(p.Owner)) return;
            // Crossing mode accepts any prim that touches the box. Window mode needs the prim's
            // box fully inside. Each owner is added once.
            if (crossing ? Touches(p, x0, y0, x1, y1)
                         : p.Bx0 >= x0 && p.Bx1 <= x1 && p.By0 >= y0 && p.By1 <= y1)
            { seen.Add(p.Owner); cand.Add(p.Owner); }
        });
        if (crossing) return cand;
        var r = new List<object>();
        foreach (var o in cand)
        {
            bool all = true;
            // In window mode, every visible, non-empty prim of the owner must lie inside the box,
            // not only the prim the query found.
            foreach (var p in PrimsOf(o))
                if (Scene.Visible(p) && p.Bx0 <= p.Bx1 && !(p.Bx0 >= x0 && p.Bx1 <= x1 && p.By0 >= y0 && p.By1 <= y1))
                { all = false; break; }
            if (all) r.Add(o);
        }
        return r;
    }

    private static bool SegRect(double ax, double ay, double bx, double by,
                                double x0, double y0, double x1, double y1)
    {
        double t0 = 0, t1 = 1, dx = bx - ax, dy = by - ay;
        // This clips the segment parametrically against the four box edges. The segment touches
        // the box only if the entry t0 stays at or below the exit t1 within [0, 1].
        double[] p = [-dx, dx, -dy, dy], q = [ax - x0, x1 - ax, ay - y0, y1 - ay];
        for (int i = 0; i < 4; i++)
        {
            // A zero p means the segment is parallel to that edge. It misses the box if it lies on
            // the outer side.
            if (p[i] == 0) { if (q[i] < 0) return false; continue; }
            double r = q[i] / p[i];
            if (p[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
        }
        return true;
    }

    private static bool Touches(Prim p, double x0, double y0, double x1, double y1)
    {
        if (p.Bx0 >= x0 && p.Bx1 <= x1 && p.By0 >= y0 && p.By1 <= y1) return true;
        double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
        switch (p.Kind)
        {
            case PrimKind.Poly:
                {
                    var c = p.Pts; int n = c.Length / 2;
                    for (int i = 0; i + 1 < n; i++)
                        if (SegRect(c[2 * i], c[2 * i + 1], c[2 * i + 2], c[2 * i + 3], x0, y0, x1, y1)) return true;
                    return p.Closed && n > 2 && SegRect(c[2 * n - 2], c[2 * n - 1], c[0], c[1], x0, y0, x1, y1);
                }
            case PrimKind.Fill:
                {
                    var c = p.Pts; int pos = 0; bool ins = false;
                    foreach (var n in p.Loops)
                    {
                        for (int i = 0; i < n; i++)
                        { int k = (i + 1) % n; if (SegRect(c[2 * (pos + i)], c[2 * (pos + i) + 1], c[2 * (pos + k)], c[2 * (pos + k) + 1], x0, y0, x1, y1)) return true; }
                        // Tests the box centre for even-odd containment, so a box that sits wholly
                        // inside a fill, without crossing an edge, still counts as touching.
                        if (InsidePoly(c, pos, n, mx, my)) ins = !ins;   // chẵn-lẻ qua các vòng
                        pos += n;
                    }
                    return ins;
                }
            default:
                {
                    var b = p.TextBox();
                    for (int i = 0; i < 4; i++)
                    { int k = (i + 1) % 4; if (SegRect(b[2 * i], b[2 * i + 1], b[2 * k], b[2 * k + 1], x0, y0, x1, y1)) return true; }
                    return InsidePoly(b, 0, 4, mx, my);
                }
        }
    }

    public bool FindSnap(double x, double y, double tol, out SnapPt best)
        => FindSnap(x, y, tol, 127, false, 0, 0, out best);

    public bool FindSnap(double x, double y, double tol, int modes, bool hasBase, double bx0, double by0, out SnapPt best)
    {
        best = default;
        double bd = double.MaxValue; bool found = false;
        int i0 = LowerBound(x - tol);
        // The sorted X array confines the scan to points with X in [x - tol, x + tol]. The Y and
        // distance checks follow.
        for (int i = i0; i < snaps.Length && snapX[i] <= x + tol; i++)
        {
            var s = snaps[i]; if (Math.Abs(s.Y - y) > tol) continue;
            if ((Osnap.BitOf(s.K) & modes) == 0) continue;   // lọc theo chế độ bắt trước
            double dx = s.X - x, dy = s.Y - y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d > tol || d >= bd || !Scene.Visible(s.P)) continue;
            if (dead.Count > 0 && dead.Contains(s.P)) continue;   // điểm bắt của nét đã gỡ
            bd = d; best = s; found = true;
        }
        // Điểm bắt thêm sau khi dựng.
        for (int j = 0; j < extraS.Count; j++)
        {
            var arr = extraS[j]; var xs = extraX[j];
            for (int k = LowerBound(xs, x - tol); k < xs.Length && xs[k] <= x + tol; k++)
            {
                var s = arr[k];
                if (Math.Abs(s.X - x) > tol || Math.Abs(s.Y - y) > tol) continue;
                if ((Osnap.BitOf(s.K) & modes) == 0) continue;
                double dx = s.X - x, dy = s.Y - y, d = Math.Sqrt(dx * dx + dy * dy);
                if (d > tol || d >= bd || !Scene.Visible(s.P) || dead.Contains(s.P)) continue;
                bd = d; best = s; found = true;
            }
        }
        // Các đoạn nét trong tol quanh con trỏ.
        var segs = new List<double[]>();  // tọa độ thế giới
        var owners = new List<Prim>();
        var texts = new List<Prim>();
        Query(x - tol, y - tol, x + tol, y + tol, p =>
        {
            // Chữ chỉ lấy khi con trỏ nằm trong hộp chữ.
            if (p.Kind == PrimKind.Text)
            {
                if (x >= p.Bx0 && x <= p.Bx1 && y >= p.By0 && y <= p.By1) texts.Add(p);
                return;
            }
            // Segment collection stops at 400. The intersection pass below is quadratic, so it
            // costs at most about 80,000 pairs.
            if (segs.Count >= 400) return;  // trần chi phí khi con trỏ giữa bụi nét
            var c = p.Pts;
            int pos = 0;
            IEnumerable<int> ns = p.Kind == PrimKind.Fill ? p.Loops : [c.Length / 2];
            foreach (var n in ns)
            {
                // Fill loops and closed polylines include the closing edge back to vertex 0. Open
                // polylines do not.
                int segs_n = p.Kind == PrimKind.Fill || p.Closed ? n : n - 1;
                for (int i = 0; i < segs_n && segs.Count < 400; i++)
                {
                    int k = (i + 1) % n;
                    double ax = c[2 * (pos + i)], ay = c[2 * (pos + i) + 1], bx = c[2 * (pos + k)], by = c[2 * (pos + k) + 1];
                    if (SegDist(x, y, ax, ay, bx, by) <= tol)
                    {
                        segs.Add(new[] { ax, ay, bx, by });
                        owners.Add(p);
                    }
                }
                pos += n;
            }
        });
        // Giao điểm của các đoạn thuộc hai nét khác nhau.
        if ((modes & 32) != 0)
            for (int i = 0; i < segs.Count; i++)
                for (int j = i + 1; j < segs.Count; j++)
                {
                    if (ReferenceEquals(owners[i], owners[j])) continue;
                    if (!SegX(segs[i], segs[j], out double gx, out double gy)) continue;
                    double d = Math.Sqrt((gx - x) * (gx - x) + (gy - y) * (gy - y));
                    // An intersection must beat the current best by more than 1e-9, so a stored
                    // snap point at the same spot keeps its kind.
                    if (d > tol || d >= bd - 1e-9) continue;
                    bd = d; best = new SnapPt(gx, gy, SnapKind.Inter, owners[i]); found = true;
                }
        // A fixed snap point or intersection found so far ends the search. The per-prim,
        // perpendicular and tangent snaps are tried only when none was found.
        if (found) return true;

        // Điểm bắt của các nét gần con trỏ; Tâm và chữ được tính như ở 0.9·tol.
        double texBest = double.MaxValue;
        foreach (var p in owners.Distinct().Concat(texts.Distinct()))
        {
            var sps = SnapsOfPrim(p); if (sps == null) continue;
            foreach (var s in sps)
            {
                if ((Osnap.BitOf(s.K) & modes) == 0 || !Scene.Visible(s.P)) continue;   // lọc bắt trước
                if (p.Kind == PrimKind.Text && s.K != SnapKind.Node) continue;   // chữ chỉ bắt Nút
                double d = Math.Sqrt((s.X - x) * (s.X - x) + (s.Y - y) * (s.Y - y));
                // Center and text Node snaps are scored as if they were 0.9·tol away, so they win
                // only when nothing is closer. Among equal scores, the one truly nearest the
                // cursor wins. Any other point counts only within tol of the cursor.
                double eff = s.K == SnapKind.Center || p.Kind == PrimKind.Text ? 0.9 * tol : d;
                if (eff > tol) continue;
                if (eff < bd || (eff == bd && d < texBest)) { bd = eff; texBest = d; best = s; found = true; }
            }
        }
        // Vuông góc từ điểm gốc xuống các đoạn.
        if (hasBase && (modes & 128) != 0)
            foreach (var o in segs)
            {
                double gx = o[2] - o[0], gy = o[3] - o[1];
                double l2 = gx * gx + gy * gy;
                if (l2 < 1e-18) continue;
                double t = ((bx0 - o[0]) * gx + (by0 - o[1]) * gy) / l2;
                // The foot of the perpendicular must lie on the segment, with 1e-9 slack at each
                // end.
                if (t < -1e-9 || t > 1 + 1e-9) continue;            // chân vuông góc phải nằm trên đoạn
                double px = o[0] + t * gx, py = o[1] + t * gy;
                if ((px - bx0) * (px - bx0) + (py - by0) * (py - by0) < 1e-12) continue; // không bắt tại chính điểm gốc
                double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                if (!(d < bd)) continue;
                // Finds the segment's position by reference to get its prim, because segs and
                // owners run in parallel.
                bd = d; best = new SnapPt(px, py, SnapKind.Per, owners[Array.IndexOf(segs.ToArray(), o)]); found = true;
            }
        // Tiếp tuyến từ điểm gốc tới đường tròn và cung.
        if (hasBase && (modes & 256) != 0)
            foreach (var o in owners.Distinct())
            {
                // Skips circles whose normal points down, where the XY angles would be mirrored.
                if (o.Owner is not ACadSharp.Entities.Circle ci || ci.Normal.Z < 0) continue;
                double cx = ci.Center.X, cy = ci.Center.Y, r = ci.Radius;
                double dx = bx0 - cx, dy = by0 - cy;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // A base point on or inside the circle has no tangent, and Acos would need r/dist
                // ≤ 1.
                if (dist <= r + 1e-9) continue;
                double a0 = Math.Atan2(dy, dx), ra = Math.Acos(r / dist);
                foreach (double ang in new[] { a0 + ra, a0 - ra })  // hai tiếp điểm
                {
                    if (ci is ACadSharp.Entities.Arc arc)
                    {
                        double s = arc.StartAngle, sweep = ((arc.EndAngle - s) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                        // For an arc, a tangent point is kept only if its angle, measured
                        // counter-clockwise from StartAngle modulo 2π, is within the sweep. For
                        // example, a start of 350° and an end of 10° give a 20° sweep.
                        if (((ang - s) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) > sweep + 1e-9) continue;
                    }
                    double tx = cx + r * Math.Cos(ang), ty = cy + r * Math.Sin(ang);
                    double d = Math.Sqrt((tx - x) * (tx - x) + (ty - y) * (ty - y));
                    if (d < bd) { bd = d; best = new SnapPt(tx, ty, SnapKind.Tan, o); found = true; }
                }
            }
        if (found) return true;

        // Điểm gần nhất trên đoạn, chỉ khi không bắt được gì khác.
        if ((modes & 512) != 0)
            for (int i = 0; i < segs.Count; i++)
            {
                var o = segs[i];
                double gx = o[2] - o[0], gy = o[3] - o[1], l2 = gx * gx + gy * gy;
                double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - o[0]) * gx + (y - o[1]) * gy) / l2)) : 0;
                double px = o[0] + t * gx, py = o[1] + t * gy;
                double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                if (d < bd) { bd = d; best = new SnapPt(px, py, SnapKind.Near, owners[i]); found = true; }
            }
        return found;
    }

    private int LowerBound(double v)
    {
        int lo = 0, hi = snapX.Length;
        // Returns the first index whose X is ≥ v. If every X is smaller, it returns the array
        // length, and the scan loop then does nothing.
        while (lo < hi) { int mid = (lo + hi) >> 1; if (snapX[mid] < v) lo = mid + 1; else hi = mid; }
        return lo;
    }

    private static int LowerBound(double[] xs, double v)
    {
        int lo = 0, hi = xs.Length;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (xs[mid] < v) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>Giao điểm của hai đoạn a, b; x,y là giao điểm.</summary>
    private static bool SegX(double[] a, double[] b, out double x, out double y)
    {
        x = y = 0;
        double r1 = a[2] - a[0], s1 = a[3] - a[1];
        double r2 = b[2] - b[0], s2 = b[3] - b[1];
        double den = r1 * s2 - s1 * r2;
        // The parallel test is relative to the size of the cross-product terms, so both long and
        // short segments are treated on the same scale.
        if (Math.Abs(den) < 1e-12 * Math.Max(1, Math.Abs(r1 * s2) + Math.Abs(s1 * r2))) return false;
        double dx = b[0] - a[0], dy = b[1] - a[1];
        double t = (dx * s2 - dy * r2) / den, u = (dx * s1 - dy * r1) / den;
        // t and u are the positions along a and b. Both must lie in [0, 1] within 1e-9, so
        // endpoint touches still count.
        if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return false;  // giao phải nằm trên cả hai đoạn
        x = a[0] + t * r1; y = a[1] + t * s1;
        return true;
    }
}
