/*
 * Keeps per-entity and per-block state for a CAD scene and computes native-space axis-aligned
 * bounding boxes for entities without building drawable chunks. QuickBox switches on the entity
 * type and reads a few stored fields. Inserts and dimensions recurse into their blocks through
 * BlockBox. BlockBox memoises each block's box in a caller-private dictionary and, optionally, in
 * a concurrent dictionary shared between callers. InsSig snapshots an insert's defining fields so
 * that a later snapshot can be compared to detect a pure translation. BlkKey and BlkHit pair a
 * composed transform and inherited drawing state with cached primitives and snap points.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;
using ACadEntity = ACadSharp.Entities.Entity;
namespace Dalmerix.Studio;
public sealed partial class CadScene
{
    /// <summary>
    /// Keyed by reference, so two entities that compare equal still get separate entries.
    /// </summary>
    private readonly Dictionary<ACadEntity, (ACadEntity, double, double, double, double)> copyHints = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ACadEntity, (double, double, double, double)> xfHints = new(ReferenceEqualityComparer.Instance);
    public readonly Scene Scene = new();
    public List<string> LayerNames { get; private set; } = [];
    /// <summary>
    /// Both maps use ordinal string order, so enumeration order depends only on the key characters
    /// and not on culture.
    /// </summary>
    public readonly SortedDictionary<string, int> Read = new(StringComparer.Ordinal), Skipped = new(StringComparer.Ordinal);
    private readonly List<Chunk> chunks = [];
    /// <summary>
    /// Layer names that differ only in letter case map to the same index.
    /// </summary>
    private Dictionary<string, int> layerIx = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>2D affine transform: u = A·x + C·y + E, v = B·x + D·y + F.</summary>
    private struct Xf
    {
        public double A, B, C, D, E, F;
        /// <summary>
        /// Applies the affine map to one point. Example: Move(3,4) maps (1,1) to (4,5).
        /// </summary>
        public void Map(double x, double y, out double u, out double v) { u = A * x + C * y + E; v = B * x + D * y + F; }
        /// <summary>This transform followed by <paramref name="o"/>.</summary>
        public Xf Then(Xf o) => new() { A = o.A * A + o.C * B, B = o.B * A + o.D * B, C = o.A * C + o.C * D, D = o.B * C + o.D * D, E = o.A * E + o.C * F + o.E, F = o.B * E + o.D * F + o.F };
        public static Xf Move(double x, double y) => new() { A = 1, D = 1, E = x, F = y };
        public static Xf Scale(double sx, double sy) => new() { A = sx, D = sy };
        /// <summary>
        /// A positive angle turns counter-clockwise in a y-up frame: (1,0) maps to (cos a, sin a).
        /// </summary>
        public static Xf Rot(double a) { double c = Math.Cos(a), s = Math.Sin(a); return new() { A = c, B = s, C = -s, D = c }; }
        /// <summary>
        /// A negative determinant means the transform mirrors.
        /// </summary>
        public double Det => A * D - B * C;
        /// <summary>
        /// Direction in which the transform sends the unit x vector.
        /// </summary>
        public double Angle => Math.Atan2(B, A);
        /// <summary>
        /// Length of the image of the unit y vector.
        /// </summary>
        public double ScaleY => Math.Sqrt(C * C + D * D);
        private static bool Fin(double q) => !double.IsNaN(q) && !double.IsInfinity(q);
        public bool Finite => Fin(A) && Fin(B) && Fin(C) && Fin(D) && Fin(E) && Fin(F);
        /// <summary>Inverse transform; a singular one yields A = NaN.</summary>
        public Xf Inverse()
        {
            double det = Det;
            // A near-zero determinant returns A = NaN, so Finite on the result is false. Callers
            // must check Finite before using it.
            if (Math.Abs(det) < 1e-300) return new() { A = double.NaN };
            // Closed-form 2×2 inverse with the translation carried through. Example: for
            // Move(3,4), det = 1, E = (0·4 − 1·3) = −3 and F = −4.
            return new() { A = D / det, B = -B / det, C = -C / det, D = A / det, E = (C * F - D * E) / det, F = (B * E - A * F) / det };
        }
        /// <summary>
        /// Identity transform; every coefficient other than A and D is zero.
        /// </summary>
        public static readonly Xf I = new() { A = 1, D = 1 };
    }

    /// <summary>
    /// Size is an estimate only. Example: two snap points and one prim with 10 points and no loops
    /// give 64 + 48 + 128 + 80 = 320 bytes.
    /// </summary>
    private sealed class Chunk
    {
        public ACadEntity E; public Prim[] P; public SnapPt[] S; public bool Dead; public double[] Box; public InsSig Sig; public bool Partial;
        /// <summary>Bộ nhớ ước lượng (byte): các nét với mảng điểm, và các điểm bắt.</summary>
        public long Size() => 64 + 24L * S.Length + P.Sum(p => 128 + 8L * (p.Pts?.Length ?? 0) + 4L * (p.Loops?.Length ?? 0));
    }
    /// <summary>
    /// Snapshot of an insert's defining fields, taken so that a later snapshot can be compared with
    /// it.
    /// </summary>
    internal sealed class InsSig
    {
        /// <summary>
        /// Table objects are held by reference and compared by identity. Color and transparency are
        /// compared with Equals.
        /// </summary>
        private object block, layer, ltype, color, tr, xdict;
        private int count, rows, cols, lw; private bool inv;
        private double x, y, z, sx, sy, sz, rot, rsp, csp, lts;
        /// <summary>
        /// Flat per-attribute layout: four objects (value, layer, color, invisible flag) and seven
        /// doubles (height, rotation, width factor, insert X/Y, alignment X/Y).
        /// </summary>
        private object[] attO; private double[] attD;
        public static InsSig Of(Insert i)
        {
            // Only inserts whose normal is +Z within 1e-12 get a signature. MovedTo treats a null
            // current signature as not moved.
            if (Math.Abs(i.Normal.X) > 1e-12 || Math.Abs(i.Normal.Y) > 1e-12 || i.Normal.Z <= 0) return null;
            // The block's entity count is captured, so adding or removing entities in the block
            // breaks the match even when the block reference stays the same.
            var s = new InsSig { block = i.Block, count = i.Block != null ? i.Block.Entities.Count : -1, layer = i.Layer,
                ltype = i.LineType, color = i.Color, tr = i.Transparency, xdict = i.XDictionary, lw = (short)i.LineWeight, inv = i.IsInvisible,
                lts = i.LineTypeScale,
                x = i.InsertPoint.X, y = i.InsertPoint.Y, z = i.InsertPoint.Z, sx = i.XScale, sy = i.YScale, sz = i.ZScale,
                rot = i.Rotation, rows = i.RowCount, cols = i.ColumnCount, rsp = i.RowSpacing, csp = i.ColumnSpacing };
            // Attributes are copied into a list once, so indexing below sees a stable order.
            var atts = i.Attributes.ToList();
            s.attO = new object[atts.Count * 4]; s.attD = new double[atts.Count * 7];
            for (int k = 0; k < atts.Count; k++)
            {
                var a = atts[k];
                s.attO[4 * k] = a.Value; s.attO[4 * k + 1] = a.Layer; s.attO[4 * k + 2] = a.Color; s.attO[4 * k + 3] = a.IsInvisible;
                s.attD[7 * k] = a.Height; s.attD[7 * k + 1] = a.Rotation; s.attD[7 * k + 2] = a.WidthFactor;
                s.attD[7 * k + 3] = a.InsertPoint.X; s.attD[7 * k + 4] = a.InsertPoint.Y;
                s.attD[7 * k + 5] = a.AlignmentPoint.X; s.attD[7 * k + 6] = a.AlignmentPoint.Y;
            }
            return s;
        }
        /// <summary>True iff <paramref name="now"/> is exactly this sig displaced by (dx,dy):
        /// every defining double shifts in lock-step (up to rounding), nothing else changed.</summary>
        public bool MovedTo(InsSig now, out double dx, out double dy)
        {
            dx = dy = 0;
            // Every field except x and y must match exactly, including z, scales, rotation and
            // array layout. A different attribute count also fails here.
            if (now == null || !ReferenceEquals(block, now.block) || count != now.count
                || !ReferenceEquals(layer, now.layer) || !ReferenceEquals(ltype, now.ltype)
                || !Equals(color, now.color) || !Equals(tr, now.tr)
                || !ReferenceEquals(xdict, now.xdict) || lw != now.lw || inv != now.inv
                || lts != now.lts || z != now.z
                || sx != now.sx || sy != now.sy || sz != now.sz || rot != now.rot
                || rows != now.rows || cols != now.cols || rsp != now.rsp || csp != now.csp
                || attO.Length != now.attO.Length) return false;
            // The displacement is taken from the insert point alone. Attributes must then agree
            // with it.
            dx = now.x - x; dy = now.y - y;
            // A zero displacement is not reported as a move.
            if (dx == 0 && dy == 0) return false;
            // Equals compares the boxed invisible flags by value, which a reference comparison
            // would not.
            for (int k = 0; k < attO.Length; k++) if (!Equals(attO[k], now.attO[k])) return false;
            // The tolerance scales with coordinate size. Example: x=1000, y=2000, dx=5, dy=0 gives
            // tol ≈ 3.006e-6.
            double tol = 1e-9 * (Math.Abs(x) + Math.Abs(y) + Math.Abs(dx) + Math.Abs(dy) + 1);
            for (int k = 0; k < attD.Length; k += 7)
            {
                // Height, rotation and width factor must be unchanged exactly.
                if (attD[k] != now.attD[k] || attD[k + 1] != now.attD[k + 1] || attD[k + 2] != now.attD[k + 2]) return false;
                // j = 3 checks the insert point and j = 5 checks the alignment point. Each pair
                // must shift by (dx, dy) within tol.
                for (int j = 3; j < 7; j += 2)
                    if (Math.Abs(now.attD[k + j] - attD[k + j] - dx) > tol
                        || Math.Abs(now.attD[k + j + 1] - attD[k + j + 1] - dy) > tol) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Maps each entity, by reference, to its chunk.
    /// </summary>
    private readonly Dictionary<ACadEntity, Chunk> byEnt = new(ReferenceEqualityComparer.Instance);
    /// <summary>Block-cache key: the composed matrix plus the inherited drawing state.</summary>
    private sealed class BlkKey
    {
        /// <summary>
        /// The matrix coefficients are held; the rest is inherited state captured from the scene.
        /// </summary>
        public readonly double A, B, C, D, E, F; private readonly SKColor col, inh; private readonly LineType elt, inhLt; private readonly int[] chain; private readonly float lwB, lwI;
        private readonly string pre; private readonly byte aB, aI, tB, tI; private readonly short pB, pI; private readonly bool hidden;
        /// <summary>Everything here leaks into the decomposition's pixels — the key must change
        /// when any of them does.</summary>
        public BlkKey(CadScene s, Xf m, SKColor col, SKColor inh, LineType elt, LineType inhLt, int[] chain)
            { A = m.A; B = m.B; C = m.C; D = m.D; E = m.E; F = m.F; this.col = col; this.inh = inh; this.elt = elt; this.inhLt = inhLt;
              // Scene fields are copied at construction, so a key reflects the state at the time
              // it was built.
              this.chain = chain; lwB = s.lwByBlock; lwI = s.lwInhLayer; pre = s.xrefPre; aB = s.aciByBlock; aI = s.aciInhLayer; pB = s.psByBlock; pI = s.psInhLayer; hidden = s.ShowHidden; tB = s.trByBlock; tI = s.trInhLayer; }
        /// <summary>
        /// E and F are not compared, so keys that differ only in translation count as the same. The
        /// chain matches by reference or by equal elements, and a null chain matches only a null
        /// chain.
        /// </summary>
        public bool Same(BlkKey o) => A == o.A && B == o.B && C == o.C && D == o.D && col == o.col && inh == o.inh && ReferenceEquals(elt, o.elt) && ReferenceEquals(inhLt, o.inhLt) && lwB == o.lwB && lwI == o.lwI && pre == o.pre && aB == o.aB && aI == o.aI && pB == o.pB && pI == o.pI && hidden == o.hidden && tB == o.tB && tI == o.tI
                   && (ReferenceEquals(chain, o.chain) || (chain != null && o.chain != null && chain.AsSpan().SequenceEqual(o.chain)));
    }
    /// <summary>Cached hit: the span's P/S and the snap-to-prim index map.</summary>
    private sealed partial class BlkHit
    {
        public readonly BlkKey Key;
        private readonly Prim[] P; private readonly SnapPt[] S; private readonly int[] SIx; private readonly StatSnapshot St;
        public BlkHit(BlkKey k, Prim[] p, SnapPt[] s, StatSnapshot st)
        {   // snap back-references not found in P map to -1
            // SIx[w] is the index in P of the prim that snap w refers to.
            Key = k; P = p; S = s; St = st; SIx = new int[s.Length];
            // Identity lookup. If the same prim appears twice in p, the later index wins.
            var q = new Dictionary<Prim, int>(p.Length, ReferenceEqualityComparer.Instance);
            for (int w = 0; w < p.Length; w++) q[p[w]] = w;
            // Example: snaps referring to p[2], to nothing, and to a prim outside p give SIx = {2,
            // -1, -1}.
            for (int w = 0; w < s.Length; w++) SIx[w] = s[w].P != null && q.TryGetValue(s[w].P, out int si) ? si : -1;
        }
    }
    /// <summary>
    /// Keyed by array identity, so equal chains held in different arrays get separate entries.
    /// </summary>
    private Dictionary<int[], Dictionary<int, int[]>> chainCache = new(ReferenceEqualityComparer.Instance);

    /* ---- geometry --------------------------------------------------------- */

    private readonly List<(double X, double Y, SnapKind K)> pend = [];
    private byte trByBlock = 255, trInhLayer = 255, trCur = 255;
    private byte aciByBlock = 7, aciInhLayer = 7;
    private float lwByBlock = -1, lwInhLayer = -1;
    /// <summary>
    /// Entries are tied to the MText instance and do not keep it alive.
    /// </summary>
    private readonly ConditionalWeakTable<MText, MLay> mlayCache = new();
    private readonly Dictionary<ACadEntity, double[]> entBox = new(ReferenceEqualityComparer.Instance); // per-Build native AABB memo
    private readonly ConditionalWeakTable<MText, RLay> rlayCache = new();

    /// <summary>
    /// Native-space AABB without building chunks. Null on anything it cannot bound from the
    /// few stored fields.
    /// </summary>
    internal static double[] QuickBox(ACadEntity e, Dictionary<BlockRecord, double[]> memo, int depth, ConcurrentDictionary<BlockRecord, double[]> shared = null)
    {
        // Nesting deeper than 16 levels makes the box unknown (null) rather than partial.
        if (depth > 16) return null;               // nesting guard
        switch (e)
        {
            case Insert i:
            {
                if (i.Block == null) return null;
                var nrm = i.Normal;
                // Accepts a normal of +Z or −Z. A −Z normal is handled by the flip below.
                if (Math.Abs(nrm.X) > 1e-9 || Math.Abs(nrm.Y) > 1e-9 || Math.Abs(Math.Abs(nrm.Z) - 1) > 1e-9) return null;
                var bb = BlockBox(i.Block, memo, depth + 1, shared);
                if (bb is null) return null;
                double[] cb;
                // An empty block contributes only the insertion point.
                if (bb.Length == 0) { cb = Box4(i.InsertPoint.X, i.InsertPoint.Y, i.InsertPoint.X, i.InsertPoint.Y); }
                else
                {
                    var bp = i.Block.BlockEntity?.BasePoint ?? XYZ.Zero;
                    double sx = i.XScale, sy = i.YScale, ca = Math.Cos(i.Rotation), sa = Math.Sin(i.Rotation);
                    double flip = i.Normal.Z < 0 ? -1 : 1;      // driver's mirror-Z
                    double xmin = double.MaxValue, ymin = xmin, xmax = double.MinValue, ymax = xmax;
                    // Zero or negative row and column counts act as a single copy.
                    int cols = Math.Max(1, (int)i.ColumnCount), rows = Math.Max(1, (int)i.RowCount);
                    // The map is affine, so its extremes lie at the 2×2 box corners times the
                    // first and last row and column, 16 points in all. Example: block box
                    // [0,0,2,1], base point at the origin, unit scale, no rotation, 3 columns
                    // spaced 5 apart give X from 0 to 12.
                    foreach (double bx in new[] { bb[0], bb[2] })   // bb is [minX,minY,maxX,maxY]
                    foreach (double by in new[] { bb[1], bb[3] })
                    foreach (int c in new[] { 0, cols - 1 })
                    foreach (int r in new[] { 0, rows - 1 })
                    {
                        double x = (bx - bp.X) * sx + c * i.ColumnSpacing;
                        double y = (by - bp.Y) * sy + r * i.RowSpacing;
                        double X = i.InsertPoint.X + x * ca - y * sa, Y = i.InsertPoint.Y + x * sa + y * ca;
                        // The flip mirrors X after rotation. Example: X = 3 with a −Z normal
                        // becomes −3.
                        if ((X *= flip) < xmin) xmin = X; if (X > xmax) xmax = X;
                        if (Y < ymin) ymin = Y; if (Y > ymax) ymax = Y;
                    }
                    cb = Box4(xmin, ymin, xmax, ymax);
                }
                if (cb is null) return null;
                foreach (var a in i.Attributes)
                {
                    var ab = QuickBox(a, memo, depth + 1, shared);
                    // Attribute boxes are unioned into the insert's box.
                    if (ab is null) return null;        // any unboundable attribute omits the insert
                    cb = Union(cb, ab);
                }
                return Finite(cb) ? cb : null;
            }
            case TextEntity t:
            {
                // A generous square half-size: height × (characters + 2) × max(1, |width factor|).
                // Example: h = 2.5, "AB", width 0.8 give r = 2.5 × 4 × 1 = 10.
                double h = Math.Abs(t.Height), w = t.WidthFactor, run = (t.Value ?? "").Length + 2;
                double r = h * run * Math.Max(1, Math.Abs(w));
                var bb = Box4(t.InsertPoint.X - r, t.InsertPoint.Y - r, t.InsertPoint.X + r, t.InsertPoint.Y + r);
                // Squares are placed around both the insert point and the alignment point, so text
                // anchored at either point is covered.
                bb = Union(bb, Box4(t.AlignmentPoint.X - r, t.AlignmentPoint.Y - r, t.AlignmentPoint.X + r, t.AlignmentPoint.Y + r));
                return Finite(bb) ? bb : null;
            }
            case MText m:
            {
                double h = Math.Abs(m.Height), run = (m.Value ?? "").Length + 2;
                // Takes the larger of the text-length bound and the rectangle width plus four
                // heights. Example: h = 1, "Hello", width 20 give max(7, 24) = 24.
                double r = Math.Max(h * run, Math.Abs(m.RectangleWidth) + h * 4);
                var bb = Box4(m.InsertPoint.X - r, m.InsertPoint.Y - r, m.InsertPoint.X + r, m.InsertPoint.Y + r);
                return Finite(bb) ? bb : null;
            }
            case Dimension d2:
            {
                if (d2.Block == null) return null;
                var bb = BlockBox(d2.Block, memo, depth + 1, shared);
                // an empty or unbounded dimension block is omitted, not boxed at the origin
                if (bb is null || bb.Length == 0) return null;
                return bb;
            }
            case XLine:   // infinite — no box
            case Ray: return null;
            case Hatch h:
            {
                // Only hatches whose normal is +Z are bounded; other orientations return null.
                if (!PlusZ(h.Normal)) return null;
                double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
                // Grows the running box by a square of half-size rr around (x, y).
                void G(double x, double y, double rr) { if (x - rr < x0) x0 = x - rr; if (x + rr > x1) x1 = x + rr; if (y - rr < y0) y0 = y - rr; if (y + rr > y1) y1 = y + rr; }
                foreach (var p in h.Paths)
                foreach (var ed in p.Edges)
                    switch (ed)
                    {
                        case Hatch.BoundaryPath.Polyline bp:
                        {
                            var vs = bp.Vertices; var bl = bp.Bulges; bool arc = false;
                            // Any non-negligible bulge marks the path as containing arcs.
                            if (bl != null) foreach (double v in bl) if (Math.Abs(v) > 1e-12) { arc = true; break; }
                            double rr = 0;
                            if (arc && vs.Count > 1)   // chord bound on the sagitta
                                for (int k = 0; k < vs.Count; k++)
                                {
                                    var a = vs[k]; var b = vs[(k + 1) % vs.Count];
                                    // The longest chord, including the closing edge from the last
                                    // vertex to the first, pads every vertex by the same amount.
                                    double c = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                                    if (c > rr) rr = c;
                                }
                            foreach (var v in vs) G(v.X, v.Y, rr);
                            break;
                        }
                        case Hatch.BoundaryPath.Line ln: G(ln.Start.X, ln.Start.Y, 0); G(ln.End.X, ln.End.Y, 0); break;
                        // Pads by the full circle whatever the arc's start and end angles are.
                        case Hatch.BoundaryPath.Arc ar: G(ar.Center.X, ar.Center.Y, Math.Abs(ar.Radius)); break;
                        // The major-axis length pads the centre. The minor axis is not larger, so
                        // the whole ellipse falls inside.
                        case Hatch.BoundaryPath.Ellipse el: { var ma = el.MajorAxisEndPoint; double A = Math.Sqrt(ma.X * ma.X + ma.Y * ma.Y); G(el.Center.X, el.Center.Y, A); break; }
                        // A B-spline lies inside the convex hull of its control points, so the
                        // control points bound the curve.
                        case Hatch.BoundaryPath.Spline sp: foreach (var c in sp.ControlPoints) G(c.X, c.Y, 0); break;
                        default: return null;   // unknown edge type
                    }
                if (x0 > x1) return null;          // no edges at all
                // x0..y1 already include any padding.
                return Finite(Box4(x0, y0, x1, y1)) ? Box4(x0, y0, x1, y1) : null;
            }
            case ACadSharp.Entities.Line l:
            {
                if (!PlusZ(l.Normal)) return null;
                // The min and max of the endpoints per axis give the box.
                var bb = Box4(Math.Min(l.StartPoint.X, l.EndPoint.X), Math.Min(l.StartPoint.Y, l.EndPoint.Y),
                              Math.Max(l.StartPoint.X, l.EndPoint.X), Math.Max(l.StartPoint.Y, l.EndPoint.Y));
                return Finite(bb) ? bb : null;
            }
            case Circle c:
            {
                if (!PlusZ(c.Normal)) return null;
                var bb = Box4(c.Center.X - c.Radius, c.Center.Y - c.Radius, c.Center.X + c.Radius, c.Center.Y + c.Radius);
                return Finite(bb) ? bb : null;
            }
            case LwPolyline lp:
            {
                // A polyline with no vertices is unbounded.
                if (!PlusZ(lp.Normal) || lp.Vertices.Count == 0) return null;
                double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1, w = 0;
                for (int k = 0; k < lp.Vertices.Count; k++)
                {
                    var v = lp.Vertices[k];
                    if (v.Location.X < x0) x0 = v.Location.X; if (v.Location.X > x1) x1 = v.Location.X;
                    if (v.Location.Y < y0) y0 = v.Location.Y; if (v.Location.Y > y1) y1 = v.Location.Y;
                    double bu = Math.Abs(v.Bulge);
                    if (bu > 1e-12)
                    {
                        // The last vertex pairs with vertex 0 whether or not the polyline is
                        // closed.
                        var a = v.Location; var b = lp.Vertices[(k + 1) % lp.Vertices.Count].Location;
                        double c = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                        // Padding is chord × max(1, |bulge|). Example: chord 4 gives 4 at bulge
                        // 0.5 and 8 at bulge 2.
                        w = Math.Max(w, c * Math.Max(1, bu));
                    }
                    // Segment widths also feed the single padding w, which is applied to the whole
                    // vertex box.
                    double sw = Math.Max(Math.Abs(v.StartWidth), Math.Abs(v.EndWidth));
                    if (sw > w) w = sw;
                }
                var bb = Box4(x0 - w, y0 - w, x1 + w, y1 + w);
                return Finite(bb) ? bb : null;
            }
            // anything else: the entity's own bounding box
            default:
            {
                // Falls back to ACadSharp's own bounding box for the entity.
                var bb = e.GetBoundingBox();
                var out_ = Box4(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);
                return Finite(out_) ? out_ : null;
            }
        }
    }
    /// <summary>
    /// True only for a normal pointing +Z within 1e-9 on X and Y.
    /// </summary>
    private static bool PlusZ(XYZ n) => Math.Abs(n.X) < 1e-9 && Math.Abs(n.Y) < 1e-9 && n.Z > 0;
    /// <summary>
    /// Expects two 4-element boxes; BlockBox handles the empty-array case before calling this.
    /// </summary>
    private static double[] Union(double[] a, double[] b) => Box4(Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3]));

    /// <summary>Memoised BlockBox. <paramref name="memo"/> is private to the caller; <paramref name="shared"/>
    /// is consulted on a miss and written once the block has been walked.</summary>
    private static double[] BlockBox(BlockRecord b, Dictionary<BlockRecord, double[]> memo, int depth, ConcurrentDictionary<BlockRecord, double[]> shared = null)
    {
        // A memo hit may be null, meaning the block is unbounded or is still being walked.
        if (memo.TryGetValue(b, out var v)) return v;
        if (shared != null && shared.TryGetValue(b, out v)) { memo[b] = v; return v; }
        // A block that reaches itself through its own inserts sees null here, so the whole chain
        // comes out unbounded.
        memo[b] = null;   // cycle guard
        var agg = new double[0];   // empty array = "no entries yet", NOT a zero-size box
        // xref records are not bounded here
        if (XrefCache.IsXref(b)) { memo[b] = null; return null; }
        foreach (var x in b.Entities)
        {
            var xb = QuickBox(x, memo, depth, shared);
            // One entity that cannot be bounded makes the whole block unbounded; the remaining
            // entities are skipped.
            if (xb is null) { agg = null; break; }
            agg = agg.Length == 0 ? xb : Union(agg, xb);
        }
        // Replaces the cycle-guard null with the finished result: a box, an empty array, or null.
        memo[b] = agg;
        // Only finished walks reach the shared map, so other callers never see the temporary null.
        if (shared != null) shared[b] = agg;
        return agg;
    }
}
