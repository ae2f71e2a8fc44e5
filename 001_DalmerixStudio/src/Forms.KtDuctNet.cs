/*
 * Builds an air-duct network from tagged duct polylines and air-terminal tags in a CAD document,
 * then sizes ducts and works out pressure losses. Build turns each straight or arc piece of a
 * tagged polyline into a Seg between merged nodes, snaps dangling ends and terminals onto the
 * network, then calls Systems and Fittings. Systems splits the network into connected systems,
 * picks each root, orients segments by BFS and sums terminal flows from the leaves back to the
 * root. Pressure needs the Q, Up, Loop and Root values that Build sets; it recomputes fittings,
 * per-segment losses, node pressures and the critical path. Fittings are inferred from how ducts
 * meet at nodes and are never drawn.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>
/// Mạng đường ống gió — KEEP-aware: KHÔNG đụng hình/lớp mẹ (đội thiết kế tự vẽ
/// ống, phụ kiện, đường tim trên mặt bằng). Mạng dựng từ nhãn đoạn ống
/// <c>LORLEFEN_DUCTTAG</c> và nhãn miệng gió <c>LORLEFEN_AIRTERM</c>.
/// Cút/côn/tê suy ra từ nối ống (không vẽ).
/// </summary>
public static class KtDuctNet
{
    public const string TermApp = "LORLEFEN_AIRTERM", TermLayer = "DH-MIENGGIO",
        TagApp = "LORLEFEN_DUCTTAG", TagLayer = "DH-ONGGIO-NHAN";
    public const double Rho = 1.2, Nu = 1.5e-5, Eps = 9e-5;  // lưu lượng m³/s, Altshul-Tsal
    /// <summary>
    /// Pressure adds this once to each terminal node's accumulated pressure when it picks the worst
    /// terminal; it is never part of a segment's Dp.
    /// </summary>
    public const double TermDp = 25;                  // tổn thất cửa gió, Pa
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public sealed class Term { public double X, Y; public string Shape = "R", Kind = "CAP";
        public double Q = 300, W = 300, H = 300, Z = 2700; }

    /// <summary>
    /// Reads the eight values stored under TermApp in the order Shape, Kind, Q, W, H, Z, X, Y,
    /// which is the order WriteTerm stores them in. It returns null when fewer than eight values
    /// are present.
    /// </summary>
    public static Term? TermOf(Entity e)
    {
        var d = Kx.Values(e, TermApp);
        if (d.Count < 8) return null;
        // Doubles pass through unchanged, other values are parsed with the invariant culture, and
        // anything unparseable becomes 0; for example "2.5e3" gives 2500 and "abc" gives 0.
        double N(object o) => o is double dd ? dd : (double.TryParse(Convert.ToString(o, IC),
            NumberStyles.Float, IC, out var v) ? v : 0);
        return new Term { Shape = Convert.ToString(d[0], IC)!, Kind = Convert.ToString(d[1], IC)!,
            Q = N(d[2]), W = N(d[3]), H = N(d[4]), Z = N(d[5]), X = N(d[6]), Y = N(d[7]) };
    }
    public static void WriteTerm(Entity e, Term t) =>
        Kx.Set(e, TermApp, t.Shape, t.Kind, t.Q, t.W, t.H, t.Z, t.X, t.Y);
    /// <summary>
    /// Example: Kind "HOI", Shape "R", W 600, H 300, Q 1200 gives "Miệng gió hồi 600×300 — 1200
    /// m³/h". Shape "T" prints only the diameter, such as "Ø250", and any Kind other than HOI or
    /// THAI is named as supply.
    /// </summary>
    public static string TermName(Term t) =>
        (t.Kind == "HOI" ? "Miệng gió hồi" : t.Kind == "THAI" ? "Miệng gió thải" : "Miệng gió cấp")
        + " " + (t.Shape == "T" ? "Ø" + t.W.ToString("0", IC) : t.W.ToString("0", IC) + "×" + t.H.ToString("0", IC))
        + " — " + t.Q.ToString("0", IC) + " m³/h";

    public static LwPolyline TermSymbol(Term t)
    {
        // The half-sizes come from W and H, or from W alone for a round terminal. For W 600 and H
        // 300 at (1000, 2000), the box runs from (700, 1850) to (1300, 2150).
        double a = t.W / 2, b = (t.Shape == "T" ? t.W : t.H) / 2, cx = t.X, cy = t.Y;
        var pl = new LwPolyline();
        // The eight vertices trace the box outline and then both diagonals, so the symbol is a box
        // with a cross.
        foreach (var p in new[] {
            new[] { -a, -b }, new[] { a, -b }, new[] { a, b }, new[] { -a, b }, new[] { -a, -b },
            new[] { a, b }, new[] { -a, b }, new[] { a, -b } })
            pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(cx + p[0], cy + p[1])));
        // Tagging the symbol means a later Build finds it as a terminal, because Build scans every
        // entity in the document with TermOf.
        WriteTerm(pl, t);
        return pl;
    }

    static double Dist(double ax, double ay, double bx, double by) =>
        Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    /// <summary>
    /// Segs holds indices into Net.Segs and is rebuilt by RebuildAdj. Z stays NaN until a touching
    /// segment sets it. Parent is the index of the segment through which the orienting BFS reached
    /// the node, and stays -1 for the root. P is the pressure loss accumulated from the root.
    /// </summary>
    public sealed class Node { public int Id; public double X, Y, P, Z = double.NaN;
        public readonly List<int> Segs = new(); public readonly List<Entity> Terms = new();
        public int Parent = -1; }
    /// <summary>
    /// A and B are node ids. L is the length in millimetres, as the /1000 conversions assume. Order
    /// is the vertex index within the polyline. Up is the node on the root side. Loop marks a
    /// segment that closes a cycle. New, when set, is used instead of D by Fittings and Pressure.
    /// </summary>
    public sealed class Seg { public LwPolyline Pl = null!; public KtDn3D.Duct D = null!;
        public int A, B; public double Za, Zb; public double L; public int Order;
        public bool Arc; public double Q, V, R, Dp, Zeta;
        public KtDn3D.Duct? New; public bool Loop; public int Up = -1; }
    public sealed class Fitting { public string Kind = null!, Name = null!; public int Node;
        public double X, Y, Z, Angle; public string DuctKind = "CAP";
        public override string ToString() => Name;
        /// <summary>
        /// Dirs and Ds are filled in the same order as the node's segments, while Pls holds each
        /// distinct polyline once.
        /// </summary>
        public readonly List<double[]> Dirs = new(); public readonly List<KtDn3D.Duct> Ds = new();
        public readonly List<LwPolyline> Pls = new(); }
    public sealed class Net
    {
        public readonly List<Node> Nodes = new(); public readonly List<Seg> Segs = new();
        public readonly List<Fitting> Fittings = new();
        public readonly List<Entity> Loose = new();
        public readonly List<Sys> Systems = new();
        public readonly List<string> Notes = new();
        /// <summary>
        /// Terminals that cannot be placed go to Loose instead of TermNode.
        /// </summary>
        public readonly Dictionary<Entity, int> TermNode = new(); // miệng gió → nút
    }
    public sealed class Sys
    {
        /// <summary>
        /// Rooted is false when neither rootAt nor a bare dangling end gave a root. Critical lists
        /// segment indices in order from the root to the worst terminal.
        /// </summary>
        public int Root; public string Kind = null!; public double Q, Esp, Len, Area;
        public int Terms, Ducts; public bool Rooted;
        public List<int> Critical = new(), Segs = new();
    }

    /// <summary>
    /// Must stay ascending, because SizeFor returns the first size that meets both limits.
    /// </summary>
    public static readonly int[] RoundSizes = { 100, 125, 150, 160, 200, 250, 300, 315, 350, 400, 450,
        500, 550, 600, 650, 700, 800, 900, 1000, 1100, 1200, 1400, 1600, 1800, 2000 };

    // --------------------------------------- dựng mạng từ NHÃN đoạn ống ống

    public static Net Build(CadDocument doc, double[]? rootAt = null)
    {
        var net = new Net();
        // Finds nodes by a linear search, with a quick box test before the exact distance. The
        // first node within 20 units in list order wins, not the nearest, and a new node's Id
        // equals its index.
        int Nd(double x, double y)
        {
            foreach (var n in net.Nodes)
                if (Math.Abs(n.X - x) <= 20 && Math.Abs(n.Y - y) <= 20 && Dist(n.X, n.Y, x, y) <= 20)
                    return n.Id;
            net.Nodes.Add(new Node { Id = net.Nodes.Count, X = x, Y = y });
            return net.Nodes.Count - 1;
        }
        foreach (var e in doc.Entities)
        {
            if (e is not LwPolyline pl || pl.Vertices.Count < 2) continue;
            var d = KtDn3D.DuctOf(pl);
            if (d is null) continue;          // đoạn ống chưa có nhãn → bỏ qua
            var v = pl.Vertices;
            int n = v.Count;
            // A closed polyline has one more piece than an open one, and that piece wraps back to
            // the first vertex, which is appended to pts below.
            int segCount = pl.IsClosed ? n : n - 1;
            var pts = v.Select(x => new[] { x.Location.X, x.Location.Y }).ToList();
            if (pl.IsClosed) pts.Add(pts[0]);
            // When ZProfile returns null, both ends of every piece take the duct's single Z.
            var zp = KtDn3D.ZProfile(pl, pts);       // dốc: z theo từng đỉnh
            for (int i = 0; i < segCount; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                double chord = Dist(a[0], a[1], b[0], b[1]);
                // Pieces shorter than 1 unit are dropped before node lookup.
                if (chord < 1) continue;
                double bulge = v[i].Bulge;           // phân đoạn cung tròn
                double len = chord;
                if (Math.Abs(bulge) > 1e-9)
                {
                    // A bulge is the tangent of a quarter of the included angle, so θ =
                    // 4·atan(bulge), radius = chord / (2·sin(θ/2)) and length = radius·θ. Example:
                    // bulge 1 and chord 1000 give θ = π, radius 500 and length ≈ 1570.8. The Abs
                    // covers clockwise arcs, whose bulge is negative.
                    double th = 4 * Math.Atan(bulge);
                    len = Math.Abs(chord / (2 * Math.Sin(th / 2)) * th);
                }
                var s = new Seg { Pl = pl, D = d, A = Nd(a[0], a[1]), B = Nd(b[0], b[1]), L = len, Order = i,
                    Arc = Math.Abs(bulge) > 1e-9, Za = zp != null ? zp[i] : d.Z, Zb = zp != null ? zp[i + 1] : d.Z };
                // A piece whose two ends merged into the same node is dropped.
                if (s.A != s.B) net.Segs.Add(s);
            }
        }
        // Adjacency must exist before the snapping loop, because that loop finds dangling ends by
        // their segment count.
        RebuildAdj(net);
        // ống nối giữa đoạn ống → nút phụ: đầu treo nối vào giữa
        // đoạn khác (KHÔNG chia lưu lượng — khác ống nước) để HỆ không bị đẻ sai.
        // Hai lượt quét.
        for (int pass = 0; pass < 2; pass++)
        {
            // The node list is copied because SplitSeg appends nodes during the loop; nodes
            // created in a pass are not visited in that same pass.
            foreach (var n in net.Nodes.ToList())
            {
                if (n.Segs.Count != 1) continue;
                var sg = net.Segs[n.Segs[0]];
                int bi = -1;
                double bd = double.MaxValue, bT = 0;
                for (int k = 0; k < net.Segs.Count; k++)
                {
                    var s2 = net.Segs[k];
                    // The end's own segment and any segment already touching the end are skipped.
                    if (s2.A == n.Id || s2.B == n.Id || ReferenceEquals(s2, sg)) continue;
                    var a = net.Nodes[s2.A]; var b = net.Nodes[s2.B];
                    double chord = Dist(a.X, a.Y, b.X, b.Y);
                    if (chord < 1) continue;
                    // t is the end's projection onto s2 as a fraction of the chord, and only
                    // projections that fall within the segment's span are kept. Example: a=(0,0),
                    // b=(1000,0) and an end at (400,120) give t=0.4 and a perpendicular distance
                    // of 120, which is within 200 for a duct of width 300.
                    double t = ((n.X - a.X) * (b.X - a.X) + (n.Y - a.Y) * (b.Y - a.Y)) / (chord * chord);
                    if (t < -1e-9 || t > 1 + 1e-9) continue;
                    double d = Math.Abs((n.X - a.X) * (b.Y - a.Y) - (n.Y - a.Y) * (b.X - a.X)) / chord;
                    double tol = (s2.D.Shape == "T" ? s2.D.W : s2.D.W) / 2 + 50;
                    if (d <= tol && d < bd) { bd = d; bi = k; bT = t; }
                }
                if (bi < 0) continue;
                var hs = net.Segs[bi];
                var ha = net.Nodes[hs.A]; var hb = net.Nodes[hs.B];
                double px = ha.X + bT * (hb.X - ha.X), py = ha.Y + bT * (hb.Y - ha.Y);
                int at;
                // A projection within 20 units of either end, or at t 0 or 1, reuses that end
                // node; only an interior point splits the segment.
                if (bT <= 1e-6 || Dist(px, py, ha.X, ha.Y) <= 20) at = hs.A;
                else if (bT >= 1 - 1e-6 || Dist(px, py, hb.X, hb.Y) <= 20) at = hs.B;
                else at = SplitSeg(net, bi, px, py);
                // đoạn thuộc n: đầu treo → nối (bỏ nếu thành ống cụt 1 điểm)
                if (sg.A == n.Id) sg.A = at; else sg.B = at;
                if (sg.A == sg.B) net.Segs.Remove(sg);
                // Rebuilt after every snap because SplitSeg inserts a segment and Remove deletes
                // one, which shifts the indices stored in each node's Segs.
                RebuildAdj(net);
            }
        }
        // Nhãn miệng gió: ghim vào đầu ống treo gần nhất
        foreach (var e in doc.Entities)
        {
            var t = TermOf(e);
            if (t is null) continue;
            // Example: a 600×300 terminal attaches within 1200 units.
            double thr = Math.Max(t.W, t.H) + 600;   // ngưỡng: cỡ miệng + ~60 cm cổ nối
            int at = -1; double bd = double.MaxValue;
            // Only ends with exactly one segment qualify, and an end that already holds a terminal
            // stays eligible.
            foreach (var n in net.Nodes)
                if (n.Segs.Count == 1 && Dist(n.X, n.Y, t.X, t.Y) is var dd && dd < bd && dd <= thr)
                { bd = dd; at = n.Id; }
            if (at < 0)
            {
                // miệng gió nối vào GIỮA ống → chẻ tại điểm chiếu
                int bsi = -1;
                double bd2 = double.MaxValue, bT = 0;
                for (int k = 0; k < net.Segs.Count; k++)
                {
                    var s2 = net.Segs[k];
                    var a = net.Nodes[s2.A]; var b = net.Nodes[s2.B];
                    double chord = Dist(a.X, a.Y, b.X, b.Y);
                    if (chord < 1) continue;
                    // Unlike the snapping pass, t is clamped to [0, 1], so the distance is
                    // measured to the nearest point on the segment, including its end points.
                    double tt = Math.Max(0, Math.Min(1, ((t.X - a.X) * (b.X - a.X) + (t.Y - a.Y) * (b.Y - a.Y)) / (chord * chord)));
                    double dd = Dist(a.X + tt * (b.X - a.X), a.Y + tt * (b.Y - a.Y), t.X, t.Y);
                    if (dd < bd2 && dd <= thr) { bd2 = dd; bsi = k; bT = tt; }
                }
                if (bsi >= 0)
                {
                    var ss = net.Segs[bsi];
                    var aa = net.Nodes[ss.A]; var bb = net.Nodes[ss.B];
                    double px = aa.X + bT * (bb.X - aa.X), py = aa.Y + bT * (bb.Y - aa.Y);
                    at = Dist(px, py, aa.X, aa.Y) <= 20 ? ss.A
                       : Dist(px, py, bb.X, bb.Y) <= 20 ? ss.B
                       : SplitSeg(net, bsi, px, py);
                    RebuildAdj(net);
                }
            }
            if (at < 0) { net.Loose.Add(e); continue; }
            net.Nodes[at].Terms.Add(e);
            net.TermNode[e] = at;
        }
        // z từng nút: z của đầu đoạn đầu tiên chạm nút
        foreach (var s in net.Segs)
        {
            var a = net.Nodes[s.A];
            var b = net.Nodes[s.B];
            if (double.IsNaN(a.Z)) a.Z = s.Za;
            if (double.IsNaN(b.Z)) b.Z = s.Zb;
        }
        // Order matters: Systems needs the terminals attached, and Fittings reads each node's Z.
        Systems(net, rootAt);              // hệ + gốc + lưu lượng dồn ngược + vòng kín
        Fittings(net);                     // phụ kiện suy ra
        return net;
    }

    /// <summary>
    /// Splits segment si at (px, py). The new segment is inserted right after it, so callers must
    /// rebuild adjacency. Length and Z are split in the same proportion, measured along the chord:
    /// a point 250 from A on a chord of 1000 gives f = 0.25, so s keeps 25% of L and s2 gets 75%.
    /// </summary>
    static int SplitSeg(Net net, int si, double px, double py)
    {
        var s = net.Segs[si];
        var a = net.Nodes[s.A]; var b = net.Nodes[s.B];
        double full = Dist(a.X, a.Y, b.X, b.Y);
        double f = full > 0 ? Dist(a.X, a.Y, px, py) / full : .5;
        net.Nodes.Add(new Node { Id = net.Nodes.Count, X = px, Y = py });
        int mid = net.Nodes.Count - 1;
        var s2 = new Seg { Pl = s.Pl, D = s.D, A = mid, B = s.B, L = s.L * (1 - f), Order = s.Order,
            Arc = s.Arc, Za = s.Za + f * (s.Zb - s.Za), Zb = s.Zb };
        s.B = mid; s.L *= f; s.Zb = s2.Za;
        net.Segs.Insert(si + 1, s2);
        return mid;
    }

    static void RebuildAdj(Net net)
    {
        // A node lists a segment once for each of its ends that lands on the node.
        foreach (var n in net.Nodes) n.Segs.Clear();
        for (int i = 0; i < net.Segs.Count; i++)
        {
            net.Nodes[net.Segs[i].A].Segs.Add(i);
            net.Nodes[net.Segs[i].B].Segs.Add(i);
        }
    }

    /// <summary>Tách hệ + chọn gốc + duyệt BFS → Parent/Up/Loop, Q dồn.</summary>
    static void Systems(Net net, double[]? rootAt)
    {
        // comp holds a system number for each node, or -1; nodes with no segments never join a
        // system.
        var comp = new int[net.Nodes.Count];
        Array.Fill(comp, -1);
        int nc = 0;
        for (int i = 0; i < net.Nodes.Count; i++)
        {
            if (comp[i] >= 0 || net.Nodes[i].Segs.Count == 0) continue;
            var q = new Queue<int>();
            q.Enqueue(i); comp[i] = nc;
            var nodes = new List<int>();
            while (q.Count > 0)
            {
                int n = q.Dequeue(); nodes.Add(n);
                foreach (var si in net.Nodes[n].Segs)
                {
                    var o = net.Segs[si].A == n ? net.Segs[si].B : net.Segs[si].A;
                    if (comp[o] < 0) { comp[o] = nc; q.Enqueue(o); }
                }
            }
            var sys = new Sys
            {
                Kind = net.Segs[net.Segs.Select((s, k) => k).First(k => comp[net.Segs[k].A] == nc)].D.Kind,
                Segs = net.Segs.Select((s, k) => k).Where(k => comp[net.Segs[k].A] == nc).ToList(),
            };
            int root = -1;
            if (rootAt != null)
            {
                double best = double.MaxValue;
                foreach (var n in nodes)
                {
                    var nn = net.Nodes[n];
                    double d = Dist(nn.X, nn.Y, rootAt[0], rootAt[1]);
                    // rootAt selects the nearest node only if it lies within 2000 units.
                    if (d < best && d < 2000) { best = d; root = n; }
                }
            }
            if (root < 0)
            {
                // đầu ống treo không có miệng gió, tiết diện lớn nhất → gốc
                double best = -1;
                foreach (var n in nodes)
                {
                    var nn = net.Nodes[n];
                    if (nn.Segs.Count != 1 || nn.Terms.Count > 0) continue;
                    var d = net.Segs[nn.Segs[0]].D;
                    // The root is the dangling end without a terminal that has the largest
                    // section: round πW²/4, rectangle W·H. Ø400 (≈125664) beats 400×300 (120000),
                    // and ties keep the earlier node.
                    double an = d.Shape == "T" ? Math.PI * d.W * d.W / 4 : d.W * d.H;
                    if (an > best + 1e-6) { best = an; root = n; }
                }
            }
            sys.Rooted = root >= 0;
            if (root < 0) root = nodes[0];
            sys.Root = root;
            var order = new List<int>();
            var seen = new HashSet<int>{ root };
            var bfs = new Queue<int>(); bfs.Enqueue(root);
            var done = new HashSet<int>();
            // Each segment is taken only once through done. Reaching an already seen node marks
            // the segment as Loop; otherwise the segment becomes the node's Parent and its Up is
            // set to the node nearer the root.
            while (bfs.Count > 0)
            {
                int n = bfs.Dequeue(); order.Add(n);
                foreach (var si in net.Nodes[n].Segs)
                {
                    if (done.Contains(si)) continue; done.Add(si);
                    var s = net.Segs[si];
                    int o = s.A == n ? s.B : s.A;
                    if (!seen.Add(o)) { s.Loop = true; continue; }
                    net.Nodes[o].Parent = si;
                    s.Up = n;
                    bfs.Enqueue(o);
                }
            }
            var sub = new Dictionary<int, double>();
            // Walking the BFS order backwards handles children before parents. Example: a node
            // with a 300 m³/h terminal and child subtotals of 500 and 200 gets 1000, which becomes
            // the Q of the segment leading into it. Loop segments keep Q 0.
            for (int qi = order.Count - 1; qi >= 0; qi--)   // dồn ngược: lá → gốc
            {
                int n = order[qi];
                var nn = net.Nodes[n];
                double flow = nn.Terms.Select(TermOf).Where(t => t != null).Sum(t => t!.Q);
                foreach (var si in nn.Segs)
                {
                    var s = net.Segs[si];
                    if (s.Up != n || s.Loop) continue;  // con = đoạn rời khỏi nút
                    int o = s.A == n ? s.B : s.A;
                    flow += sub.TryGetValue(o, out var cq) ? cq : 0;
                }
                sub[n] = flow;
                if (nn.Parent >= 0) net.Segs[nn.Parent].Q = flow;  // lưu lượng = con + cửa
            }
            sys.Q = sub[root];
            sys.Terms = nodes.Sum(v => net.Nodes[v].Terms.Count);
            // Counts distinct polylines, not pieces.
            sys.Ducts = sys.Segs.Select(k => net.Segs[k].Pl).Distinct().Count();
            sys.Len = sys.Segs.Sum(k => net.Segs[k].L);
            // Perimeter in mm / 1000 × L / 1000 gives m². Example: 600×300 has a 1.8 m perimeter,
            // and over L = 10000 that gives 18 m².
            sys.Area = sys.Segs.Sum(k => { var s = net.Segs[k]; var d = s.D;
                double per = d.Shape == "T" ? Math.PI * d.W : 2 * (d.W + d.H);
                return per / 1000 * s.L / 1000; });  // m²
            if (net.Segs.Any(s => s.Loop && comp[s.A] == nc))
                net.Notes.Add($"hệ {net.Systems.Count + 1} có vòng kín — đoạn khép vòng không tính lưu lượng");
            net.Systems.Add(sys);
            nc++;
        }
    }

    // ------------------------------- phụ kiện suy ra (read-only), tin cậy cao

    /// <summary>Hướng ống tính từ nút mọc ra.</summary>
    public static double[] DirFrom(Net net, Seg s, int n)
    {
        var a = net.Nodes[s.A]; var b = net.Nodes[s.B];
        double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy);
        return s.A == n ? new[] { dx / L, dy / L } : new[] { -dx / L, -dy / L };
    }

    static string Size(KtDn3D.Duct d) => d.Shape == "T" ? "Ø" + d.W.ToString("0", IC)
        : d.W.ToString("0", IC) + "×" + d.H.ToString("0", IC);

    /// <summary>
    /// Cút/côn/tê = suy ra từ nối ống giữa 2 đoạn (KHÔNG vẽ phụ kiện — ống
    /// thẳng + ống nối cả đường cong, cút khỏi bị đếm lại). Tin cậy cao: đổi
    /// cỡ hoặc đổi hướng. Lệch nhẹ (≤5°) cùng cỡ → bỏ qua.
    /// </summary>
    static void Fittings(Net net)
    {
        // Cleared because Pressure calls this again, so New sizes show up in Ds and in the names.
        net.Fittings.Clear();
        foreach (var n in net.Nodes)
        {
            if (n.Segs.Count < 2) continue;
            var segs = n.Segs.Select(i => net.Segs[i]).ToList();
            var dirs = segs.Select(s => DirFrom(net, s, n.Id)).ToList();
            var f = new Fitting { Node = n.Id, X = n.X, Y = n.Y, Z = n.Z, DuctKind = segs[0].D.Kind };
            f.Dirs.AddRange(dirs);
            f.Ds.AddRange(segs.Select(s => s.New ?? s.D));
            f.Pls.AddRange(segs.Select(s => s.Pl).Distinct());
            if (segs.Count == 2)
            {
                // Both directions point away from the node, so a straight run has dot = -1 and
                // gives ang 0, while a right angle has dot 0 and gives ang 90.
                double dot = dirs[0][0] * dirs[1][0] + dirs[0][1] * dirs[1][1];
                // nối 2 đầu đoạn tròn khớp nhau: = 1 ống cong, KHÔNG phải cút
                double ang = 180 - Math.Acos(Math.Max(-1, Math.Min(1, dot))) * 180 / Math.PI;
                // Pieces of the same arc-bearing polyline that deflect by less than 30° are
                // treated as one curved duct.
                if (segs.Any(s => s.Arc) && ReferenceEquals(segs[0].Pl, segs[1].Pl) && ang < 30) continue;
                if (ang > 5) { f.Kind = "BEND"; f.Angle = ang; f.Name = "Cút " + Math.Round(ang) + "° " + Size(f.Ds[0]); }
                else if (Size(f.Ds[0]) != Size(f.Ds[1])) { f.Kind = "TRANSITION"; f.Name = "Côn " + Size(f.Ds[0]) + " / " + Size(f.Ds[1]); }
                else continue;   // dốc ống (z) đi qua nút: không phải phụ kiện ngang
            }
            else { f.Kind = "JUNCTION"; f.Name = (segs.Count == 3 ? "Tê " : "Chữ thập ") + string.Join(" / ", f.Ds.Select(Size).Distinct()); }
            net.Fittings.Add(f);
        }
    }

    // --------------------------------- ma sát (Altshul-Tsal) & tra cỡ & tổn thất

    /// <summary>Ma sát trên đơn vị dài (Pa/m); Q m³/s, D m.</summary>
    public static double Friction(double Q, double D)
    {
        // Zero or negative flow or diameter gives 0.
        if (Q <= 0 || D <= 0) return 0;
        double A = Math.PI * D * D / 4, V = Q / A;
        double Re = V * D / Nu;
        // Example: Q 0.5 m³/s and D 0.4 m give V ≈ 3.98 m/s, Re ≈ 106100 and f ≈ 0.0189, so the
        // adjustment below does not apply and the result is ≈ 0.45 Pa/m.
        double f = 0.11 * Math.Pow(Eps / D + 68 / Re, 0.25);
        // Values below 0.018 are adjusted, so 0.016 becomes 0.0164.
        if (f < 0.018) f = 0.85 * f + 0.0028;
        return f / D * Rho * V * V / 2;
    }
    /// <summary>Đường kính tương đương (Huebscher), D = mm.</summary>
    public static double De(double a, double b) => 1.3 * Math.Pow(a * b, 0.625) / Math.Pow(a + b, 0.25);
    public static double Velocity(double Qm3h, KtDn3D.Duct d)
    {
        // Example: 1800 m³/h in 600×300 (0.18 m²) gives 2.78 m/s; a zero area gives 0.
        double a = d.Shape == "T" ? Math.PI * d.W * d.W / 4e6 : d.W * d.H / 1e6;   // m²
        return a > 0 ? Qm3h / 3600 / a : 0;
    }
    public static double FrictionOf(double Qm3h, KtDn3D.Duct d)
        => Friction(Qm3h / 3600, ((d.Shape == "T" ? d.W : De(d.W, d.H)) / 1000));
    /// <summary>Tra cỡ: ma sát ≤ R (Pa/m) & tốc độ ≤ Vmax (m/s); ống chữ nhật tăng dần W rồi H.</summary>
    public static KtDn3D.Duct SizeFor(double Qm3h, KtDn3D.Duct old, double R, double Vmax)
    {
        // Works on a copy so that old is never changed; zero or negative flow returns the copy at
        // old's size.
        var d = new KtDn3D.Duct { Shape = old.Shape, Kind = old.Kind, Z = old.Z, W = old.W, H = old.H };
        if (Qm3h <= 0) return d;
        if (d.Shape == "T")
        {
            foreach (int w in RoundSizes)
            {
                d.W = w; d.H = w;
                if (FrictionOf(Qm3h, d) <= R && Velocity(Qm3h, d) <= Vmax) return d;
            }
            // When no round size meets both limits, the last one tried, 2000, is kept.
            return d;   // quá cỡ: để lớn nhất
        }
        // H starts at old H rounded to 50 with a minimum of 100, so 320 gives 300. For each H, W
        // runs from 100 to 4H in steps of 50, then H grows by 50, for at most 60 heights; the last
        // size tried is returned if none fits.
        double h = Math.Max(100, Math.Round(old.H / 50) * 50);
        for (int iter = 0; iter < 60; iter++)
        {
            for (double w = 100; w <= 4 * h + 1e-9; w += 50)
            {
                d.W = w; d.H = h;
                if (FrictionOf(Qm3h, d) <= R && Velocity(Qm3h, d) <= Vmax) return d;
            }
            h += 50;
        }
        return d;
    }

    /// <summary>
    /// Tổn thất gió: đường thẳng (f/D·ρV²/2) + cút/côn/tê (ζ·ρV²/2)
    /// + miệng gió <see cref="TermDp"/>.
    /// </summary>
    public static void Pressure(Net net, Func<Seg, KtDn3D.Duct>? size = null)
    {
        // Rebuilt here so that each node's fitting reflects New sizes; each node has at most one
        // fitting, so it can serve as the key.
        Fittings(net);
        var ziIdx = net.Fittings.ToDictionary(f => f.Node);
        foreach (var sys in net.Systems)
        {
            foreach (var si in sys.Segs)
            {
                var s = net.Segs[si];
                var d = size != null ? size(s) : (s.New ?? s.D);
                s.V = Velocity(s.Q, d);
                s.R = FrictionOf(s.Q, d);
                double qd = Rho * s.V * s.V / 2;
                s.Zeta = 0;
                if (s.Up >= 0)   // cút/côn/tê ở nút đầu nguồn của đoạn
                {
                    var parent = net.Nodes[s.Up];
                    if (ziIdx.TryGetValue(s.Up, out var f))
                    {
                        // Example: a 45° bend gives ζ 0.15.
                        if (f.Kind == "BEND") s.Zeta = 0.3 * f.Angle / 90;
                        else if (f.Kind == "TRANSITION") s.Zeta = 0.1;
                        else if (f.Kind == "JUNCTION")
                        {
                            // pIn points from the junction back along its inflow segment and pOut
                            // along the outgoing one, so a straight run is almost exactly
                            // opposite: a dot below -0.98 is within about 11.5°.
                            var pIn = parent.Parent >= 0 ? DirFrom(net, net.Segs[parent.Parent], s.Up) : null;
                            var pOut = DirFrom(net, s, s.Up);
                            bool thru = pIn != null && pIn[0] * pOut[0] + pIn[1] * pOut[1] < -0.98;
                            s.Zeta = thru ? 0.1 : 0.6;   // đi thẳng / rẽ nhánh
                        }
                    }
                }
                // L / 1000 turns the length into metres. Example: V 5 m/s gives qd 15 Pa, and ζ
                // 0.6 adds 9 Pa.
                s.Dp = s.R * s.L / 1000 + s.Zeta * qd;
            }
            // Pressures are reset only for nodes on this system's segments.
            foreach (var n in net.Nodes)
                if (sys.Segs.Any(k => net.Segs[k].A == n.Id || net.Segs[k].B == n.Id)) n.P = 0;
            // Pressures build up from the root along the Up direction only, skipping loop
            // segments.
            var q = new Queue<int>();
            q.Enqueue(sys.Root);
            var seen = new HashSet<int>{ sys.Root };
            while (q.Count > 0)
            {
                int n = q.Dequeue();
                foreach (var si in net.Nodes[n].Segs)
                {
                    var s = net.Segs[si];
                    if (s.Up != n || s.Loop) continue;
                    int o = s.A == n ? s.B : s.A;
                    if (!seen.Add(o)) continue;
                    net.Nodes[o].P = net.Nodes[n].P + s.Dp;
                    q.Enqueue(o);
                }
            }
            // The worst terminal has the highest P + TermDp. With no terminals, top stays -1 and
            // Esp becomes 0.
            int worst = -1; double top = -1;
            foreach (var n in seen)
            {
                var nn = net.Nodes[n];
                if (nn.Terms.Count == 0) continue;
                double tot = nn.P + TermDp;
                if (tot > top) { top = tot; worst = n; }
            }
            sys.Esp = Math.Max(0, top);
            sys.Critical.Clear();
            // The walk goes back through each Parent segment's Up node, inserting at the front so
            // the list runs from the root outward. It does nothing when worst is -1.
            for (int n = worst; n >= 0 && net.Nodes[n].Parent >= 0; n = net.Segs[net.Nodes[n].Parent].Up)
            {
                sys.Critical.Insert(0, net.Nodes[n].Parent);
                if (n == sys.Root) break;
            }
        }
    }

    /// <summary>Nhãn cho ống gió = "W×H · Q · V" (mẫu KT_DN của nước).</summary>
    public static string SegText(Seg s, KtDn3D.Duct d) =>
        Size(d) + " · " + s.Q.ToString("#,0", IC).Replace(",", " ") + " m³/h · " + Velocity(s.Q, d).ToString("0.0", IC) + " m/s";
    public static string SizeText(KtDn3D.Duct d) => Size(d);
}
