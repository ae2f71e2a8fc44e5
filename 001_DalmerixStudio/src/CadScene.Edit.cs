using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using AcEnt = ACadSharp.Entities.Entity;

namespace Dalmerix.Studio;

public sealed partial class CadScene
{
    /// <summary>Cảnh của một block bất kỳ (Layout, block xem trước).</summary>
    public static CadScene FromBlock(CadDocument doc, BlockRecord b, string title = null, bool fullRegen = true)
    {
        var s = new CadScene { Doc = doc, Space = b, fullRegen = fullRegen };
        s.Scene.Title = title ?? b.Name;
        s.Scene.LtScale = LtScaleOf(doc);
        s.Scene.ModelDoc = doc;
        s.RegenAll();
        return s;
    }

    /// <summary>Đối tượng của block theo thứ tự vẽ: bảng sắp xếp của block, không có thì thứ tự thêm.</summary>
    internal static IEnumerable<AcEnt> DrawOrder(BlockRecord b)
    {
        var st = b.SortEntitiesTable;
        if (st == null || !st.Any()) return b.Entities;
        var key = new Dictionary<AcEnt, ulong>(ReferenceEqualityComparer.Instance);
        foreach (var so in st) if (so.Entity != null) key[so.Entity] = so.SortHandle;
        return b.Entities.Select((e, i) => (e, k: key.TryGetValue(e, out var h) ? h : e.Handle, i))
            .OrderBy(x => x.k).ThenBy(x => x.i).Select(x => x.e).ToList();
    }

    /// <summary>Dựng lại mọi đối tượng của không gian (song song khi đáng).</summary>
    public void RegenAll()
    {
        var ents = DrawOrder(Space).ToList();
        chunks.Clear(); byEnt.Clear(); Read.Clear(); Skipped.Clear();
        if (!BuildParallel(ents, Progress.Current))
        {
            blkCache = UseBlockCache ? new(ReferenceEqualityComparer.Instance) : null;
            try { foreach (var e in ents) { var c = Build(e); chunks.Add(c); byEnt[e] = c; } }
            finally { blkCache = null; }
        }
        Flatten(null);
    }

    /// <summary>Ghép các khối đã dựng thành danh sách nét và điểm bắt của cảnh, theo thứ tự vẽ.</summary>
    void Flatten(Progress.Scope ps)
    {
        var t0 = System.Diagnostics.Stopwatch.StartNew();
        chunks.RemoveAll(c => c.Dead);
        var s = Scene;
        s.Items.Clear(); s.Snaps.Clear();
        for (int i = 0; i < chunks.Count; i++)
        {
            s.Items.AddRange(chunks[i].P); s.Snaps.AddRange(chunks[i].S);
            if (ps != null && (i & 0xFFF) == 0) ps.Report(i, chunks.Count, null);
        }
        s.RecomputeExtents();
        // The index cannot catch up across a full rebuild, so it is built anew on next use.
        s.Deltas.Clear();
        s.Version++;
        SyncLayers();
        FlattenMs += t0.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Dựng lại các đối tượng đã đổi: của không gian này, hay ở trong block mà một bản chèn của
    /// không gian này dùng. Đối tượng đã rời không gian thì bỏ khỏi cảnh. Ghi một Delta cho chỉ số.
    /// </summary>
    public void Update(IEnumerable<AcEnt> ents)
    {
        var redo = new List<AcEnt>();
        var blocks = new HashSet<BlockRecord>();
        foreach (var e in ents.Distinct())
        {
            if (byEnt.ContainsKey(e) || e.Owner == Space) redo.Add(e);
            else if (e.Owner is BlockRecord b) blocks.Add(b);
        }
        if (blocks.Count > 0)
            foreach (var c in chunks)
                if (!c.Dead && c.E is Insert i && Uses(i.Block, blocks, 0) && !redo.Contains(c.E)) redo.Add(c.E);
        if (redo.Count == 0) return;
        DropHints(redo);
        var removed = new List<Prim>(); var added = new List<Prim>(); var snaps = new List<SnapPt>();
        foreach (var e in redo)
        {
            int at = -1;
            if (byEnt.TryGetValue(e, out var old)) { removed.AddRange(old.P); old.Dead = true; byEnt.Remove(e); at = chunks.IndexOf(old); }
            if (e.Owner != Space || e.Document == null) continue;
            var c = Build(e);
            byEnt[e] = c;
            // A rebuilt entity keeps its place in draw order; a new one goes on top.
            if (at >= 0) chunks[at] = c; else chunks.Add(c);
            added.AddRange(c.P); snaps.AddRange(c.S);
        }
        using (RenderGate.Write())
        {
            chunks.RemoveAll(c => c.Dead);
            var s = Scene;
            s.Items.Clear(); s.Snaps.Clear();
            foreach (var c in chunks) { s.Items.AddRange(c.P); s.Snaps.AddRange(c.S); }
            s.RecomputeExtents();
            s.Deltas.Add(new Scene.Delta { From = s.Version, Removed = removed.ToArray(), Added = added.ToArray(), AddedSnaps = snaps.ToArray() });
            s.Version++;
            SyncLayers();
        }
    }

    /// <summary>Block b là một trong blocks, hay chứa (lồng) bản chèn của chúng.</summary>
    static bool Uses(BlockRecord b, HashSet<BlockRecord> blocks, int depth)
    {
        if (b == null || depth > MaxDepth) return false;
        if (blocks.Contains(b)) return true;
        foreach (var e in b.Entities) if (e is Insert i && Uses(i.Block, blocks, depth + 1)) return true;
        return false;
    }

    /// <summary>Hộp bao (x0, y0, x1, y1) của nét mà e dựng ra trong cảnh; null = e không ở cảnh này.</summary>
    public double[] BoxOf(AcEnt e) => e != null && byEnt.TryGetValue(e, out var c) ? c.Box ??= Scene.BoxOf(c.P) : null;

    /// <summary>Trạng thái lớp của cảnh theo bản vẽ và ViewLayer (0 như bản vẽ, 1 ẩn, 2 mờ làm nền).</summary>
    public void SyncLayers() => FillLayers(Scene, ViewLayer);

    /// <summary>Bản sao để vẽ với trạng thái lớp theo view (null = như bản vẽ); cảnh thật giữ nguyên.</summary>
    public Scene ViewCopy(Func<string, int> view = null)
    {
        var c = Scene.RenderCopy();
        FillLayers(c, view);
        return c;
    }

    void FillLayers(Scene s, Func<string, int> view)
    {
        int n = LayerNames.Count;
        bool[] hid = new bool[n], hidDoc = new bool[n], off = new bool[n], noPlot = new bool[n], locked = new bool[n], half = new bool[n];
        for (int i = 0; i < n; i++)
        {
            string name = LayerNames[i];
            Layer l = null;
            if (Doc != null) Doc.Layers.TryGetValue(name, out l);
            if (l != null)
            {
                hidDoc[i] = (l.Flags & LayerFlags.Frozen) != 0;
                off[i] = !l.IsOn;
                noPlot[i] = !l.PlotFlag;
                locked[i] = (l.Flags & LayerFlags.Locked) != 0;
            }
            int v = view?.Invoke(name) ?? 0;
            hid[i] = hidDoc[i] || v == 1;
            half[i] = v == 2;
        }
        s.LayerHidden = hid; s.LayerHiddenDoc = hidDoc; s.LayerOff = off; s.LayerNoPlot = noPlot;
        s.LayerLocked = locked; s.LayerHalf = half;
        s.AnyLocked = locked.Any(x => x); s.AnyHalf = half.Any(x => x);
    }

    /// <summary>
    /// Khép một đoạn hình bắt điểm của trang PDF: đoạn thành một đa tuyến chỉ để bắt điểm (không
    /// vẽ), mang các điểm bắt đang chờ; đoạn chưa đủ hai điểm thì bỏ cả điểm bắt.
    /// </summary>
    void FlushSnapRun(List<double> pts, bool closed, SkiaSharp.SKColor col, string ly)
    {
        var p = Scene.Poly(pts, closed, col, 0, false, ly);
        if (p != null)
        {
            p.SnapOnly = true;
            foreach (var (x, y, k) in pend) Scene.Snap(x, y, k, p);
        }
        pend.Clear();
        pts.Clear();
    }
}
