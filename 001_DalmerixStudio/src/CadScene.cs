/*
 * Builds the drawable scene for a CAD document's model space. From orders the entities, first
 * tries a parallel build, and otherwise builds each entity in turn with a per-BlockRecord cache
 * before flattening. The parallel path splits the entities into partitions. Worker "lane" scenes
 * claim those partitions while sharing layer tables, the chain cache and one common lock, and
 * their chunks and statistics are merged back through snapshots. Copy and transform hints record
 * that an entity is a moved or rotated version of another; ShiftChunk and RotChunk produce
 * transformed copies of a chunk, and CopyDiff reports the first difference between two chunks.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using AcEnt = ACadSharp.Entities.Entity;
using SharpColor = ACadSharp.Color;

namespace Dalmerix.Studio;

public sealed partial class CadScene {
    internal static int ShiftedChunks;
    internal static bool ShiftMoves;
    internal static int XformedChunks;
    internal static bool UpdateBlockCache;
    internal static int UpdCacheChecked;
    /// <summary>
    /// Read once at type initialisation; only the exact string "1" sets it, and then HintCopyRot
    /// and HintXform record nothing.
    /// </summary>
    internal static bool NoRotHint = Environment.GetEnvironmentVariable("DSTUDIO_CD_NORONH") == "1";   // DSTUDIO_CD_NORONH=1: tắt gợi ý có phép quay
    internal static int CopiedChunks, CopyCheckBad; internal static string? CopyCheckFirst;
    internal static bool CopyCheck = Environment.GetEnvironmentVariable("DSTUDIO_COPYCHECK") == "1";   // DSTUDIO_COPYCHECK=1 bật đối chiếu
    public Func<string, int>? ViewLayer;
    public int Hidden, DynamicRefs, Clipped, DimRebuilt;
    public int RegionCount, RegionApprox, RegionFail;
    public double RegionArea;
    const int MaxDepth = 24;
    static readonly int[] NoChain;

    private object? tableLock = new();

    /// <summary>
    /// Unset (null) counts as enabled; only the exact, case-sensitive strings "0", "off" or "false"
    /// switch the parallel build off.
    /// </summary>
    public static bool Parallel = Environment.GetEnvironmentVariable("LORLEFEN_SCENE_PARALLEL") is not ("0" or "off" or "false");
    /// <summary>
    /// Falls back to 50,000 when the variable is unset or not an integer; BigWork uses it as the
    /// plain entity-count threshold and four times it as the weighted threshold.
    /// </summary>
    public static int ParallelMin =
        int.TryParse(Environment.GetEnvironmentVariable("LORLEFEN_SCENE_PARALLEL_MIN"), out var _pm) ? _pm : 50_000;
    public int ParallelUsed;                          // >0: đi đường song song. 0 = đường tuần tự.
    static readonly object DimGate = new();

    // ─── Bộ đệm dựng theo BlockRecord ───────
    Dictionary<BlockRecord, List<BlkHit>>? blkCache;
    public static bool UseBlockCache = true;
    public int BlockCacheHits;

    private bool readableTxt, fullRegen;
    internal static double FlattenMs;
    private string? xrefPre;
    public int Xrefs, XrefMissing, Images, ImagesMissing, Underlays, UnderlaysPending;
    internal static Dictionary<string, double[]>? Prof;        // loại → [số lần, tổng ms]
    internal static List<Tuple<double, string>>? ProfTop;
    public bool ShowHidden;
    public int AnnoObjects;                             // annotative objects dựng được
    public int AnnoVariantCount;
    double annoDimK = 1; List<HatchPattern.Line>? annoHatchLines; MultiLeaderObjectContextData? annoMl;
    public int BuildErrors;
    public int NonFinite;
    public string? BuildError;

    /// <summary><c>{\U+xxxx}</c> hoặc <c>\U+xxxx</c> trong chữ dim.</summary>
    static readonly Regex UniEsc = new(@"(\{)?\\U\+([0-9A-Fa-f]{4})(?(1)\})", RegexOptions.Compiled);

    [ThreadStatic] static SkiaSharp.SKFont? drawFont;
    short psByBlock;
    short psInhLayer;
    Dictionary<CadObject, short>? psIndex;
    bool? namedPs;
    static readonly PropertyInfo? ShapeIndexProp;

    public static bool PdfOsnap = true;
    public static int PdfSnapMax = 600_000;
    const double InfLen = 1e8;
    public const float LwDefault = 0.25f;
    internal int MtHit, MtMiss, MtRich;
    internal static Dictionary<string, double[]>? ProfEx;
    double profChild;
    public int ClipCulled;
    static readonly Regex RichCode;
    [ThreadStatic] static Dictionary<string, MFace>? faceCache;
    static readonly Regex LeadCodes;
    public int ProxyDrawn, OleDrawn;
    static TextStyle? gdtStyle;
    static bool? gdtMissing;
    internal double[]? cullWin;
    bool cullHit;
    ConcurrentDictionary<AcEnt, double[]>? cullBoxE;
    ConcurrentDictionary<BlockRecord, double[]>? cullBoxB;
    [ThreadStatic] static Dictionary<BlockRecord, double[]>? cullMemo;
    static readonly double[] Unknown;
    public static int TwoPhaseMin;
    public double LastGateWaitMs;

    public CadDocument Doc { get; private set; }
    public BlockRecord Space { get; private set; }
    string SpaceName => Space?.Layout?.Name ?? "Model";

    /// <summary>
    /// Builds chunks for every model-space entity in draw order, records each one in byEnt, then
    /// calls Flatten once on both the parallel and the sequential path.
    /// </summary>
    public static CadScene From(CadDocument doc, string? title) {
        var s = new CadScene { Doc = doc, Space = doc.ModelSpace };
        s.Scene.Title = title ?? "";
        s.Scene.LtScale = LtScaleOf(doc);
        s.Scene.ModelDoc = doc;
        var all = DrawOrder(doc.ModelSpace);
        // Reuses the ordered sequence when it is already a list, so indexing by the parallel path
        // and the count need no second enumeration.
        if (all is not IList<AcEnt> ents) ents = all.ToList();
        var ps = Progress.Current;
        // total stays 0 without a progress scope, because it is only passed to Report.
        int built = 0, total = ps != null ? ents.Count : 0;
        if (s.BuildParallel(ents, ps)) { s.Flatten(null); return s; }
        // The block cache exists only for this sequential loop; chunks built from the same
        // BlockRecord can be reused while it is set.
        s.blkCache = UseBlockCache ? new(ReferenceEqualityComparer.Instance) : null;
        try {
        foreach (var e in ents) {
            // Reports once every 256 entities: the low eight bits of built are zero at 256, 512
            // and so on.
            if (ps != null && ((++built) & 0xFF) == 0) ps.Report(built, total, null);
            var c = s.Build(e);
            s.chunks.Add(c); s.byEnt[e] = c;
        }
        } finally { s.blkCache = null; }
        s.Flatten(null);
        return s;
    }

    bool BuildParallel(IList<AcEnt> ents, Progress.Scope? ps) {
        var all = new List<Chunk>();
        if (!BuildParallelTo(ents, ps, all)) return false;
        foreach (var c in all) { chunks.Add(c); byEnt[c.E] = c; }
        return true;
    }

    /// <summary>
    /// Builds all entities on several worker scenes and appends their chunks to outList in the same
    /// order as ents; returns false without building anything when the sequential path should be
    /// used instead.
    /// </summary>
    bool BuildParallelTo(IList<AcEnt> ents, Progress.Scope? ps, List<Chunk> outList, bool force = false) {
        // The lane count is LORLEFEN_SCENE_THREADS when that is a positive integer, otherwise 4,
        // capped at one less than the processor count. On 8 processors this gives min(4,7)=4; on 2
        // processors it gives 1, which rejects the parallel path.
        int n = Math.Min(Environment.GetEnvironmentVariable("LORLEFEN_SCENE_THREADS") is { } v && int.TryParse(v, out var t) && t > 0 ? t : 4,
                         Environment.ProcessorCount - 1);
        // Stays sequential when switched off, with fewer than two lanes, while profiling data is
        // being collected, or when BigWork finds too little work, unless force is set.
        if (!CadScene.Parallel || n < 2 || Prof != null || (!force && !BigWork(ents))) return false;
        // This scene and every lane lock on the same gate object; it is reset to null on every
        // exit path below.
        var gate = new object(); tableLock = gate;   // gate chung cho mọi lane
        // The plot-style index and the named-style flag are settled here once, before the lanes
        // copy these references; namedPs becomes true when the header's PlotStyleMode is 0.
        EnsurePs(); namedPs ??= Doc is { Header.PlotStyleMode: 0 };
        // For example, 10,000 entities with 4 lanes gives min(157, 64) = 64 parts of 157 entities;
        // the last part then holds 10,000 − 63×157 = 109.
        int nPart = Math.Min(ents.Count / 64 + 1, n * 16);
        int per = (ents.Count + nPart - 1) / nPart;
        var parts = new List<Chunk>[nPart];
        var lanes = new CadScene[n];
        int next = -1, done = 0; var stop = false; Exception? err = null;
        var tasks = new Task[n];
        for (int l = 0; l < n; l++) {
            // Lanes share references to the layer lookup, the chain cache and the plot-style
            // index, but each has its own Scene, statistics and block cache.
            var lane = new CadScene {
                Doc = Doc, Space = Space, LayerNames = LayerNames,
                layerIx = layerIx, chainCache = chainCache, tableLock = gate, psIndex = psIndex, namedPs = namedPs,
            };
            lane.Scene.LtScale = Scene.LtScale; lane.Scene.ModelDoc = Scene.ModelDoc;
            lane.Scene.AnnoView = Scene.AnnoView; lane.Scene.AnnoAll = Scene.AnnoAll;
            lane.cullWin = cullWin; lane.cullBoxE = cullBoxE; lane.cullBoxB = cullBoxB;
            // A lane gets no block cache while a cull window is set.
            lane.blkCache = UseBlockCache && cullWin == null ? new(ReferenceEqualityComparer.Instance) : null;
            lanes[l] = lane;
            tasks[l] = Task.Factory.StartNew(() => {
                try {
                    int i;
                    // next starts at -1, so the first Interlocked.Increment claims part 0; each
                    // part is claimed by exactly one lane, and stop ends all lanes early after an
                    // error.
                    while (!stop && (i = Interlocked.Increment(ref next)) < nPart) {
                        int s = i * per, e = Math.Min(ents.Count, s + per);
                        var outcs = new List<Chunk>(Math.Max(0, e - s));
                        for (int k = s; k < e && !stop; k++) { outcs.Add(lane.Build(ents[k])); Interlocked.Increment(ref done); }
                        // Storing by part index keeps the original entity order regardless of
                        // which lane finishes first.
                        parts[i] = outcs;
                    }
                } catch (Exception ex) { err = ex; stop = true; }
            }, TaskCreationOptions.LongRunning);
        }
        // Polls every 100 ms so progress can be reported while the lanes run; if waiting throws,
        // the lanes are stopped and awaited and the lock is cleared before rethrowing.
        try {
            while (!Task.WaitAll(tasks, 100)) if (ps != null) ps.Report(Volatile.Read(in done), ents.Count, null);
        } catch { stop = true; try { Task.WaitAll(tasks); } catch { } tableLock = null; throw; }
        tableLock = null;
        // A failure inside any lane surfaces here, wrapped, after all lanes have ended.
        if (err != null) throw new InvalidOperationException("Dựng cảnh song song lỗi: " + err.Message, err);
        // Null parts can occur only when stop cut the run short.
        foreach (var p in parts) if (p != null) outList.AddRange(p);
        // Folds each lane's counters into this scene; BuildError keeps the first non-null message
        // in lane order.
        foreach (var lane in lanes) {
            lane.blkCache = null;
            StatAdd(lane.StatSnap()); BlockCacheHits += lane.BlockCacheHits;
            BuildError ??= lane.BuildError; lane.tableLock = null;
        }
        ParallelUsed = n;
        return true;
    }

    /// <summary>Khối lượng vẽ (ước lượng số mục), gom theo block record.</summary>
    static bool BigWork(IList<AcEnt> ents) {
        // Weighs inserts by the size of their blocks. For example, with ParallelMin at 50,000 the
        // weighted cap is 200,000, and an insert of a 100-entity block arrayed 2×3 weighs 1 +
        // 6×100 = 601.
        if (ents.Count >= ParallelMin) return true;
        var memo = new Dictionary<BlockRecord, double>(ReferenceEqualityComparer.Instance);
        double cap = (double)ParallelMin * 4, total = 0;
        foreach (var e in ents) { total += EntWeight(e, memo, 0); if (total >= cap) return true; }
        return false;
    }
    static double EntWeight(AcEnt e, Dictionary<BlockRecord, double> memo, int depth) {
        // Non-inserts, inserts without a block, and anything nested deeper than 16 levels weigh 1.
        if (e is not Insert ins || ins.Block is not { } b || depth > 16) return 1;
        // A plain insert has a 0 or 1 row/column product, so the minimum of 1 counts it once.
        double rows = Math.Max(1d, (double)ins.RowCount * ins.ColumnCount);
        return 1 + rows * BlockWeight(b, memo, depth);
    }
    static double BlockWeight(BlockRecord b, Dictionary<BlockRecord, double> memo, int depth) {
        if (memo.TryGetValue(b, out var c)) return c;
        // The provisional weight of 1 lets a block that contains itself end the recursion instead
        // of looping forever.
        memo[b] = 1; double w = 0;                         // khóa tạm trước khi đệ quy block lồng (chống chu trình)
        // Summing stops once the weight passes 1e9, which is already far above any threshold.
        foreach (var x in b.Entities) { w += EntWeight(x, memo, depth + 1); if (w > 1e9) break; }
        memo[b] = w;
        return w;
    }

    /// <summary>
    /// The order here must match the order in which StatAdd reads the array, or counters land in
    /// the wrong fields.
    /// </summary>
    int[] StatInts() => new[] { Hidden, DynamicRefs, Clipped, DimRebuilt,
        RegionCount, RegionApprox, RegionFail,
        Xrefs, XrefMissing, Images, ImagesMissing, Underlays, UnderlaysPending,
        AnnoObjects, AnnoVariantCount,
        BuildErrors, NonFinite,
        MtHit, MtMiss, MtRich, ClipCulled, ProxyDrawn, OleDrawn };

    /// <summary>
    /// Captures the current read/skipped tallies and counters so StatDelta can later subtract them.
    /// </summary>
    StatSnapshot StatSnap() => new() { Read = Read.ToArray(), Skipped = Skipped.ToArray(),
        N = StatInts(), Area = RegionArea };
    /// <summary>
    /// Returns what changed since snapshot a. For example, Read going from {Line:3} to {Line:5,
    /// Arc:1} yields {Line:2, Arc:1}; keys that did not change are dropped.
    /// </summary>
    StatSnapshot StatDelta(StatSnapshot a) {
        var b = StatInts();
        for (int i = 0; i < b.Length; i++) b[i] -= a.N[i];
        KeyValuePair<string, int>[] Diff(KeyValuePair<string, int>[] old, SortedDictionary<string, int> now) {
            var od = old.ToDictionary(kv => kv.Key, kv => kv.Value);
            return now.Select(kv => new KeyValuePair<string, int>(kv.Key,
                kv.Value - (od.TryGetValue(kv.Key, out var p) ? p : 0))).Where(kv => kv.Value != 0).ToArray();
        }
        return new() { Read = Diff(a.Read, Read), Skipped = Diff(a.Skipped, Skipped),
            N = b, Area = RegionArea - a.Area };
    }
    /// <summary>
    /// Adds a snapshot or delta into this scene's tallies; keys not yet present start from the
    /// incoming value.
    /// </summary>
    void StatAdd(StatSnapshot d) {
        foreach (var kv in d.Read) Read[kv.Key] = Read.TryGetValue(kv.Key, out var p) ? p + kv.Value : kv.Value;
        foreach (var kv in d.Skipped) Skipped[kv.Key] = Skipped.TryGetValue(kv.Key, out var p) ? p + kv.Value : kv.Value;
        var b = d.N; int i = 0;
        Hidden += b[i++]; DynamicRefs += b[i++]; Clipped += b[i++]; DimRebuilt += b[i++];
        RegionCount += b[i++]; RegionApprox += b[i++]; RegionFail += b[i++];
        Xrefs += b[i++]; XrefMissing += b[i++]; Images += b[i++]; ImagesMissing += b[i++];
        Underlays += b[i++]; UnderlaysPending += b[i++];
        AnnoObjects += b[i++]; AnnoVariantCount += b[i++];
        BuildErrors += b[i++]; NonFinite += b[i++];
        MtHit += b[i++]; MtMiss += b[i++]; MtRich += b[i++]; ClipCulled += b[i++];
        ProxyDrawn += b[i++]; OleDrawn += b[i++];
        RegionArea += d.Area;
    }

    // ─── copy hint + update cache + ShiftChunk/RotChunk ───

    /// <summary>Ghi gợi ý entity copy: copy là src dời (dx,dy).</summary>
    public void HintCopy(AcEnt copy, AcEnt src, double dx, double dy) {
        // Recorded only when ShiftMoves is on; the rotation is stored as cos 1 and sin 0, meaning
        // a pure shift, and a later hint for the same copy replaces the earlier one.
        if (ShiftMoves && copy != null && src != null) copyHints[copy] = (src, dx, dy, 1, 0);
    }
    /// <summary>Ghi gợi ý entity copy: ent src xoay cos/sin quanh gốc rồi dịch (dx,dy).</summary>
    public void HintCopyRot(AcEnt copy, AcEnt src, double cos, double sin, double dx, double dy) {
        if (ShiftMoves && !NoRotHint && copy != null && src != null) copyHints[copy] = (src, dx, dy, cos, sin);
    }
    /// <summary>Ghi gợi ý biến đổi cho e: xoay (cos,sin) rồi dời (dx,dy).</summary>
    public void HintXform(AcEnt e, double cos, double sin, double dx, double dy) {
        if (ShiftMoves && !NoRotHint && e != null) xfHints[e] = (dx, dy, cos, sin);
    }
    /// <summary>Bỏ gợi ý của các entity.</summary>
    public void DropHints(IEnumerable<AcEnt> es) {
        // Returns before enumerating es when there are no hints at all.
        if (copyHints.Count == 0 && xfHints.Count == 0) return;
        foreach (var e in es) { copyHints.Remove(e); xfHints.Remove(e); }
    }

    /// <summary>Dựng lại entity không qua bộ đệm và đối chiếu với chunk lấy từ bộ đệm; lệch thì đếm,
    /// ghi dòng lệch đầu tiên và trả bản dựng lại.</summary>
    Chunk CacheCheck(AcEnt e, Chunk n) {
        // Turns the block cache off for the reference build and restores it in finally, even when
        // Build throws.
        var saved = blkCache; blkCache = null;
        Chunk b;
        try { b = Build(e); } finally { blkCache = saved; }
        UpdCacheChecked++;
        var d = CopyDiff(n, b);
        // Returns the cached chunk when the two chunks match, otherwise counts the mismatch and
        // returns the fresh build.
        if (d == null) return n;
        CopyCheckBad++;
        CopyCheckFirst ??= $"INSERT {e.Handle:X} [{(e as Insert)?.Block?.Name}] (bộ đệm Update): {d}";
        return b;
    }

    /// <summary>
    /// Circles are accepted only when they are arcs, since Arc derives from Circle in ACadSharp;
    /// attribute text is excluded from the text types.
    /// </summary>
    static bool RotShiftable(AcEnt e) => e is not Circle || e is Arc
        ? e switch { Line or LwPolyline or Arc or TextEntity and not AttributeBase or MText or Hatch
            or ModelerGeometry or Solid or Polyline2D or Spline or Leader => true, _ => false }
        : false;

    /// <summary>
    /// Requires the same runtime type, and excludes inserts, dimensions, tables, viewports and OLE
    /// frames.
    /// </summary>
    static bool CopyShiftable(AcEnt e, AcEnt src) => e.GetType() == src.GetType()
        && e is not (Insert or Dimension or TableEntity or Viewport or Ole2Frame);

    /// <summary>layEq: so chuỗi lớp — null = so nguyên mảng.</summary>
    static string? CopyDiff(Chunk a, Chunk b, Func<int[], int[], bool>? layEq = null) {
        if (a.P.Length != b.P.Length) return $"số nét {a.P.Length} / {b.P.Length}";
        if (a.S.Length != b.S.Length) return $"số điểm bắt {a.S.Length} / {b.S.Length}";
        Func<double, double, bool> eq = (x, y) => Math.Abs(x - y) <= 1e-6 * (Math.Abs(x) + Math.Abs(y) + 1);
        // Angles compare modulo 360, so 10 and 370 count as equal.
        Func<double, double, bool> eqA = (x, y) => Math.Abs(Math.IEEERemainder(x - y, 360)) <= 1e-6 * (Math.Abs(x) + Math.Abs(y) + 1);
        for (int i = 0; i < a.P.Length; i++) {
            var pa = a.P[i]; var pb = b.P[i];
            if (pa.Kind != pb.Kind || pa.Color != pb.Color || pa.Closed != pb.Closed
                || pa.Weight != pb.Weight)
                return $"nét {i}: loại / màu / kín / nét {pa.Kind}/{pb.Kind} {pa.Color}/{pb.Color} {pa.Closed}/{pb.Closed} {pa.Weight}/{pb.Weight} " +
                       $"lớp {string.Join(".", pa.Lay ?? Array.Empty<int>())}/{string.Join(".", pb.Lay ?? Array.Empty<int>())} ({a.P.Length} nét)";
            if ((pa.Pts == null) != (pb.Pts == null) || (pa.Pts != null && pa.Pts.Length != pb.Pts.Length))
                return $"nét {i} {pa.Kind}: số đỉnh";
            if (pa.Pts != null) for (int k = 0; k < pa.Pts.Length; k++)
                if (!eq(pa.Pts[k], pb.Pts![k])) return $"nét {i} {pa.Kind}: đỉnh {k} {pa.Pts[k]} / {pb.Pts[k]}";
            if (pa.Kind == PrimKind.Text && (!eq(pa.X, pb.X) || !eq(pa.Y, pb.Y) || pa.Text != pb.Text
                || !eq(pa.Height, pb.Height) || !eqA(pa.RotDeg, pb.RotDeg)))
                return $"nét {i} chữ: {pa.X},{pa.Y} / {pb.X},{pb.Y} góc {pa.RotDeg} / {pb.RotDeg} cao {pa.Height} / {pb.Height} " +
                       $"[{pa.Text}|{pb.Text}] căn {pa.Ha}{pa.Va}/{pb.Ha}{pb.Va}";
            if (!eq(pa.Bx0, pb.Bx0) || !eq(pa.By0, pb.By0) || !eq(pa.Bx1, pb.Bx1) || !eq(pa.By1, pb.By1))
                return $"nét {i} {pa.Kind}: khung";
            var ha = pa.PatLines; var hb = pb.PatLines;
            if ((ha == null) != (hb == null) || (ha != null && ha.Count != hb!.Count)) return $"nét {i}: số dòng mẫu hatch";
            if (ha != null) for (int k = 0; k < ha.Count; k++)
                if (!eq(ha[k].Bx, hb![k].Bx) || !eq(ha[k].By, hb[k].By) || !eq(ha[k].Dx, hb[k].Dx)) return $"nét {i}: dòng mẫu {k}";
            // By default the layer chains must match element for element, with null treated as
            // empty.
            if (!(layEq ?? ((x, y) => (x ?? Array.Empty<int>()).SequenceEqual(y ?? Array.Empty<int>()))).Invoke(pa.Lay ?? Array.Empty<int>(), pb.Lay ?? Array.Empty<int>()))
                return $"nét {i}: chuỗi lớp";
            // For images only the presence of corners is compared, not their coordinates.
            if ((pa.ImgCorners == null) != (pb.ImgCorners == null)) return $"nét {i}: ảnh";
        }
        return null;
    }

    /// <summary>
    /// Rotates the chunk about the origin by (co, si), then translates it by (dx, dy). It returns
    /// false when any primitive has a gradient, linetype marks, relative points, infinite extent,
    /// an underlay, or no points while not being text.
    /// </summary>
    static bool RotChunk(Chunk c, double co, double si, double dx, double dy, out Prim[] np, out SnapPt[] ns) {
        np = null!; ns = null!;
        foreach (var pp in c.P)
            if (pp.Grad != null || pp.LtMarks != null || pp.PtRel != 0
                || pp.Infinite || pp.Underlay || (pp.Pts == null && pp.Kind != PrimKind.Text)) return false;
        // For example, co=0 and si=1 give 90 degrees, which is added to text rotation.
        double rot = Math.Atan2(si, co) * 180 / Math.PI;
        var np2 = new Prim[c.P.Length];
        var map = new Dictionary<Prim, Prim>(c.P.Length, ReferenceEqualityComparer.Instance);
        for (int i = 0; i < c.P.Length; i++) {
            var s = c.P[i]; var p = s.CloneShallow();
            // Bounds are rebuilt from the transformed points, because rotating the old box would
            // not give the new extents.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            if (s.Pts != null) {
                var q = new double[s.Pts.Length];
                for (int k = 0; k + 1 < q.Length; k += 2) {
                    double x = s.Pts[k], y = s.Pts[k + 1];
                    double tx = co * x - si * y + dx, ty = si * x + co * y + dy;
                    q[k] = tx; q[k + 1] = ty;
                    if (tx < x0) x0 = tx; if (tx > x1) x1 = tx; if (ty < y0) y0 = ty; if (ty > y1) y1 = ty;
                }
                p.Pts = q;
            }
            if (s.ImgCorners != null) {
                var q = new double[s.ImgCorners.Length];
                for (int k = 0; k + 1 < q.Length; k += 2) {
                    double x = s.ImgCorners[k], y = s.ImgCorners[k + 1];
                    q[k] = co * x - si * y + dx; q[k + 1] = si * x + co * y + dy;
                }
                p.ImgCorners = q;
            }
            // Pattern base points are rotated and translated, while direction and offset vectors
            // are only rotated.
            if (s.PatLines != null) {
                p.PatLines = new(s.PatLines.Count);
                foreach (var l in s.PatLines) p.PatLines.Add(new() {
                    Bx = co * l.Bx - si * l.By + dx, By = si * l.Bx + co * l.By + dy,
                    Dx = co * l.Dx - si * l.Dy, Dy = si * l.Dx + co * l.Dy,
                    Ox = co * l.Ox - si * l.Oy, Oy = si * l.Ox + co * l.Oy, Dash = l.Dash });
            }
            if (s.Kind == PrimKind.Text) {
                // Text bounds come from the four rotated corners returned by TextBox, stored as 8
                // values.
                p.X = co * s.X - si * s.Y + dx; p.Y = si * s.X + co * s.Y + dy; p.RotDeg = s.RotDeg + rot;
                var bx = p.TextBox();
                x0 = double.MaxValue; y0 = double.MaxValue; x1 = double.MinValue; y1 = double.MinValue;
                for (int k = 0; k < 8; k += 2) {
                    if (bx[k] < x0) x0 = bx[k]; if (bx[k] > x1) x1 = bx[k];
                    if (bx[k + 1] < y0) y0 = bx[k + 1]; if (bx[k + 1] > y1) y1 = bx[k + 1];
                }
            }
            // Stamp is reset to 0 on every new primitive.
            p.Bx0 = x0; p.By0 = y0; p.Bx1 = x1; p.By1 = y1; p.Stamp = 0;
            // map lets snap points that referenced the old primitives point to their new copies.
            np2[i] = p; map[s] = p;
        }
        np = np2; ns = new SnapPt[c.S.Length];
        for (int i = 0; i < ns.Length; i++) {
            var s = c.S[i];
            ns[i] = new SnapPt(co * s.X - si * s.Y + dx, si * s.X + co * s.Y + dy, s.K,
                s.P != null && map.TryGetValue(s.P, out var p) ? p : s.P);
        }
        return true;
    }

    /// <summary>
    /// Pure translation: points, image corners, text anchors and bounds move by (dx, dy), and the
    /// snap points are rebound through map as in RotChunk.
    /// </summary>
    static void ShiftChunk(Chunk c, double dx, double dy, out Prim[] np, out SnapPt[] ns) {
        np = new Prim[c.P.Length];
        var map = new Dictionary<Prim, Prim>(c.P.Length, ReferenceEqualityComparer.Instance);
        for (int i = 0; i < c.P.Length; i++) {
            var s = c.P[i]; var p = s.CloneShallow();
            if (s.Pts != null) {
                var q = new double[s.Pts.Length];
                for (int k = 0; k + 1 < q.Length; k += 2) { q[k] = s.Pts[k] + dx; q[k + 1] = s.Pts[k + 1] + dy; }
                p.Pts = q;
            }
            if (s.ImgCorners != null) {
                var q = new double[s.ImgCorners.Length];
                for (int k = 0; k + 1 < q.Length; k += 2) { q[k] = s.ImgCorners[k] + dx; q[k + 1] = s.ImgCorners[k + 1] + dy; }
                p.ImgCorners = q;
            }
            if (s.PatLines != null) {
                p.PatLines = new(s.PatLines.Count);
                // Only the base point moves; direction, offset and dash values are unchanged by
                // translation.
                foreach (var l in s.PatLines) p.PatLines.Add(new() { Bx = l.Bx + dx, By = l.By + dy,
                    Dx = l.Dx, Dy = l.Dy, Ox = l.Ox, Oy = l.Oy, Dash = l.Dash });
            }
            if (s.Kind == PrimKind.Text) { p.X = s.X + dx; p.Y = s.Y + dy; }
            p.Bx0 = s.Bx0 + dx; p.Bx1 = s.Bx1 + dx; p.By0 = s.By0 + dy; p.By1 = s.By1 + dy;
            p.Stamp = 0;
            np[i] = p; map[s] = p;
        }
        ns = new SnapPt[c.S.Length];
        for (int i = 0; i < ns.Length; i++) {
            var s = c.S[i];
            ns[i] = new SnapPt(s.X + dx, s.Y + dy, s.K, s.P != null && map.TryGetValue(s.P, out var p) ? p : s.P);
        }
    }
}
