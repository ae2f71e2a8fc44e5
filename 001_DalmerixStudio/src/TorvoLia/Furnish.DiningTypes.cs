/*
 * Builds scored dining-table layouts for a room in its own rotated U/V frame, and holds the shared
 * helpers and data types used for placing furniture along walls. Dining sweeps a 100 mm grid of
 * table centres for each seat count and orientation, and sets chairs around each table. It drops
 * positions that leave the room, touch door zones or lack push-back room behind a chair, scores
 * the rest for balance and fit, and keeps a few spread-out winners. Candidates turns free wall
 * segments, cut by Minus, into wall positions, and Tiered runs it over several gap tiers. Top
 * sorts all results, removes near-duplicates and caps the count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static TorvoLia.FurnCat;

namespace TorvoLia
{
    /// <summary>
    /// Studio/Furnish.cs — đặt nội thất tự động.
    /// Ở mỗi tường, điểm đặt lấy từ các đoạn tường trống: mỗi vật cản, cửa
    /// hoặc vùng giữ lại (chiếu lên phương tường) cắt đoạn trống thành các
    /// (đoạn, biên); vật đặt sát hai biên hoặc giữa đoạn.
    /// </summary>
    public static partial class Furnish
    {
        /// <summary>
        /// <b>Bàn ăn</b>: một bàn + ghế hai mặt dài (từ 8 chỗ thêm hai ghế
        /// hai đầu). n cố định hoặc thử 8→6→4; bàn ra ngoài phòng, chạm cửa
        /// hoặc ghế thiếu chỗ lùi thì bỏ vị trí đó.
        /// </summary>
        public static List<Layout> Dining(Database db, Room r, Opts o)
        {
            var L = new List<Layout>();
            var doors = DoorZones(r);
            var chair = LibSpecs(db, "GHE_AN").FirstOrDefault()
                        ?? Param(db, "GHEAN", 450, 450);
            var tables = LibSpecs(db, "BAN_AN");
            // Usable area in m²: each obstacle subtracts only the part of its footprint beyond
            // 1200 mm in both directions, and only that sum is divided by 1e6. For example, a
            // 2000×1800 obstacle removes 800×600 mm, which is 0.48 m², while anything under 1200
            // on either side removes nothing.
            double area = AreaM2(r) - r.Obst.Sum(z =>
                Math.Max(0, z.U1 - z.U0 - 1200) *
                Math.Max(0, z.V1 - z.V0 - 1200)) / 1e6;
            // Preferred seat count, used only in scoring when no seat count is requested: under 8
            // m² gives 4, under 14 m² gives 6, otherwise 8.
            int hint = area < 8 ? 4 : area < 14 ? 6 : 8;
            // A requested count tries itself and two fewer, so 6 gives {6, 4} and 4 gives only
            // {4}; with no request, 8, 6 and 4 are all tried.
            foreach (int seats in (o.Seats > 0
                        ? new[] { o.Seats, o.Seats - 2 }
                        : new[] { 8, 6, 4 }).Where(n => n >= 4).Distinct())   // ≥4 chỗ mới là bàn ăn
            {
                // Takes the first library table whose State/Props text names this seat count;
                // otherwise it falls back to a parametric table of a stock size.
                var T = tables.FirstOrDefault(t =>
                    (t.State + " " + t.Props).Contains(seats + " ghế"));
                double tw = T != null ? T.W : seats >= 8 ? 2000 : seats >= 6 ? 1600 : 1200;
                double td = T != null ? T.D : seats >= 8 ? 1000 : seats >= 6 ? 900 : 800;
                var table = T ?? Param(db, "BANAN", tw, td);
                // For 8 seats or more there are always 3 chairs per long side plus 2 end chairs,
                // so even 10 requested seats place 8 chairs.
                int half = seats >= 8 ? 3 : seats / 2;          // ghế/mặt dài
                bool ends = seats >= 8;                         // ≥8 chỗ → thêm ghế hai đầu
                foreach (bool alongU in new[] { true, false })  // dài theo phòng trước
                {
                    var layouts = new List<Layout>();
                    // Table centres step 100 mm, starting 300 in from each wall; whether the whole
                    // table fits is left to the Inside test below.
                    for (double cu = r.U0 + 300; cu <= r.U1 - 300; cu += 100)
                        for (double cv = r.V0 + 300; cv <= r.V1 - 300; cv += 100)
                        {
                            // halfX is the half-extent along U and halfZ the half-extent along V,
                            // after swapping for the table's orientation.
                            double halfX = (alongU ? tw : td) / 2, halfZ = (alongU ? td : tw) / 2;
                            var tb = new Pl
                            {
                                S = table, Side = alongU ? 0 : 1,
                                Box = new R2(cu - halfX, cv - halfZ, cu + halfX, cv + halfZ)
                            };
                            var items = new List<Pl> { tb };
                            // Once ok is false, the chair loops are skipped and the position is
                            // dropped at the next check.
                            bool ok = Inside(r, tb.Box) && !doors.Any(z => z.Hit(tb.Box));
                            for (int i = 0; i < half && ok; i++)   // hai mặt dài, đối xứng
                            {
                                // Chairs sit at the centres of equal slots along the long edge:
                                // with half = 3 and tw = 2000, they are 333, 1000 and 1667 from
                                // the table's end.
                                double f = (i + 0.5) / half;
                                if (alongU)
                                {
                                    double u = cu - halfX + f * 2 * halfX;
                                    // Side codes: 0 is the low-V edge, 2 the high-V edge, 3 the
                                    // low-U edge and 1 the high-U edge; Chair and Grow read them
                                    // the same way.
                                    items.Add(Chair(chair, 0, u, cv - halfZ));
                                    items.Add(Chair(chair, 2, u, cv + halfZ));
                                }
                                else
                                {
                                    double v = cv - halfZ + f * 2 * halfZ;
                                    items.Add(Chair(chair, 3, cu - halfX, v));
                                    items.Add(Chair(chair, 1, cu + halfX, v));
                                }
                            }
                            if (ok && ends)                  // 2 chiếc chính giữa hai đầu
                            {
                                if (alongU) { items.Add(Chair(chair, 3, cu - halfX, cv)); items.Add(Chair(chair, 1, cu + halfX, cv)); }
                                else { items.Add(Chair(chair, 0, cu, cv - halfZ)); items.Add(Chair(chair, 2, cu, cv + halfZ)); }
                            }
                            if (!ok)
                                continue;
                            // chỗ lùi ghế tối thiểu và chỗ lùi thoải mái sau lưng ghế
                            double seatBack = Math.Max(300, 900 - (chair.D - 100));
                            double backRec = Math.Max(500, 1100 - (chair.D - 100));
                            // Skip(1) leaves out the table, which is always item 0.
                            foreach (var c in items.Skip(1))
                            {
                                var back = Grow(c.Box, c.Side, seatBack);
                                // The door test uses the chair box itself, while the room and
                                // obstacle tests use the box grown by the pull-out room behind the
                                // chair.
                                if (!Inside(r, back) || doors.Any(z => z.Hit(c.Box))
                                    || r.Obst.Any(z => z.Hit(back)))
                                {
                                    ok = false;
                                    break;
                                }
                            }
                            if (!ok)
                                continue;
                            // Bounding box of the table and all its chairs, used to measure free
                            // space on four sides.
                            var g = new R2(items.Min(x => x.Box.U0), items.Min(x => x.Box.V0),
                                           items.Max(x => x.Box.U1), items.Max(x => x.Box.V1));
                            // khoảng trống bốn phía tới vật cản gần nhất hoặc tường
                            double left = g.U0 - r.Obst
                                .Where(z => z.V0 < g.V1 && z.V1 > g.V0 && z.U1 <= g.U0 + 1)
                                .Select(z => z.U1).DefaultIfEmpty(r.U0).Max();
                            double right = r.Obst
                                .Where(z => z.V0 < g.V1 && z.V1 > g.V0 && z.U0 >= g.U1 - 1)
                                .Select(z => z.U0).DefaultIfEmpty(r.U1).Min() - g.U1;
                            double near = g.V0 - r.Obst
                                .Where(z => z.U0 < g.U1 && z.U1 > g.U0 && z.V1 <= g.V0 + 1)
                                .Select(z => z.V1).DefaultIfEmpty(r.V0).Max();
                            double far = r.Obst
                                .Where(z => z.U0 < g.U1 && z.U1 > g.U0 && z.V0 >= g.V1 - 1)
                                .Select(z => z.V0).DefaultIfEmpty(r.V1).Min() - g.V1;
                            bool roomy = items.Skip(1).All(ch =>
                                Inside(r, Grow(ch.Box, ch.Side, backRec))
                                && !r.Obst.Any(z => z.Hit(Grow(ch.Box, ch.Side, backRec))));
                            // True when the table's long axis runs along the room's longer side; a
                            // square room counts U as longer.
                            bool lengthwise = alongU == (r.U1 - r.U0 >= r.V1 - r.V0);
                            // Worked score: 6 seats with no request and hint 6, left equal to
                            // right, near 800 and far 400 gives 100 + 12 − 4 + 10 + 5 (roomy) + 4
                            // (lengthwise) = 127. Falling back below a requested count costs 15.
                            double score = 100 + seats * 2
                                - (Math.Abs(left - right) + Math.Abs(near - far)) / 100
                                - (o.Seats > 0 && seats < o.Seats ? 15 : 0)
                                + (o.Seats == 0 ? 10 - Math.Abs(seats - hint) * 4 : 0)
                                + (roomy ? 5 : 0)
                                + (lengthwise ? 4 : 0);
                            layouts.Add(new Layout
                            {
                                Items = items,
                                Score = score,
                                Desc = "bàn ăn " + seats + " chỗ " + Mm(tw) + "×" + Mm(td) +
                                       (lengthwise ? " theo chiều dài phòng" : " theo chiều ngang phòng")
                            });
                        }
                    // Per seat count and orientation, keeps the best layout, or up to 3 when seats
                    // were requested. A table centre within 400 mm (|Δu| + |Δv|) of one already
                    // kept is skipped, and later picks are labelled by their larger offset from
                    // the first pick.
                    var picked = new List<Layout>();
                    foreach (var y in layouts.OrderByDescending(u => u.Score))
                    {
                        if (picked.Count >= (o.Seats > 0 ? 3 : 1)) break;
                        var b0 = y.Items[0].Box;
                        if (picked.Any(p => Math.Abs(p.Items[0].Box.Cu - b0.Cu)
                                          + Math.Abs(p.Items[0].Box.Cv - b0.Cv) < 400))
                            continue;
                        if (picked.Count > 0)
                            y.Desc += ", lệch " + (Math.Abs(y.Items[0].Box.Cu - picked[0].Items[0].Box.Cu)
                                      >= Math.Abs(y.Items[0].Box.Cv - picked[0].Items[0].Box.Cv)
                                      ? "ngang" : "dọc");
                        picked.Add(y);
                    }
                    L.AddRange(picked);
                }
            }
            // Top sorts everything gathered across seat counts and orientations, drops
            // near-duplicates and limits the count to o.Max, or 6 when o.Max is 0 or less.
            return Top(L, o.Max);
        }

        /// <summary>
        /// The anchor (u, v) is the midpoint of the table edge. The chair runs dd outward and tucks
        /// 100 under the table: on side 0 with edge v = 1000 and dd = 450, it spans V from 650 to
        /// 1100.
        /// </summary>
        static Pl Chair(Spec c, int side, double u, double v)
        {
            // ghế lấn 100 vào dưới mặt bàn, lưng quay ra ngoài
            double w = c.W, dd = c.D, o = 100;
            var box = side switch
            {
                3 => new R2(u - dd + o, v - w / 2, u + o, v + w / 2),
                2 => new R2(u - w / 2, v - o, u + w / 2, v + dd - o),
                0 => new R2(u - w / 2, v - dd + o, u + w / 2, v + o),
                _ => new R2(u - o, v - w / 2, u + dd - o, v + w / 2)
            };
            return new Pl { S = c, Side = side, Box = box };
        }

        /// <summary>Nới hộp về phía mặt <paramref name="side"/> thêm <paramref name="g"/>.</summary>
        internal static R2 Grow(R2 b, int side, double g)
        {
            // Extends only the face on the given side, which for a chair is behind its back. Side
            // 1 and any other value grow U1.
            switch (side)
            {
                case 3: return new R2(b.U0 - g, b.V0, b.U1, b.V1);
                case 2: return new R2(b.U0, b.V0, b.U1, b.V1 + g);
                case 0: return new R2(b.U0, b.V0 - g, b.U1, b.V1);
            }
            return new R2(b.U0, b.V0, b.U1 + g, b.V1);
        }

        /// <summary>
        /// For each wall, positions come from the free segments and from those segments cut by
        /// others, doors and keep boxes within depth D + front. Each position then passes only if
        /// Ok accepts it, its sideGap-widened footprint and front strip are clear of others and
        /// inside the room, and it hits no keep box.
        /// </summary>
        static IEnumerable<Pl> Candidates(Room r, Spec s, List<Pl> others, List<R2> doors,
                                          double sideGap, double front, params R2[] keep)
        {
            var res = new List<Pl>();
            var block = others.Select(x => x.Box).Concat(doors)
                              .Concat(keep.Where(k => k != null)).ToList();
            for (int side = 0; side < 4; side++)
            {
                var free = Free(r, side, false, RG);
                var ts = new List<double>();
                foreach (var seg in free.Concat(Minus(r, side, free, block, s.D + front)))
                {
                    // Segment [0, 3000] with W = 800 and sideGap = 100 gives gapped ends 500 and
                    // 2500, a midpoint of 1500, and flush ends 400 and 2600.
                    double a = seg[0] + s.W / 2 + sideGap, b = seg[1] - s.W / 2 - sideGap;
                    if (b >= a) { ts.Add(a); ts.Add(b); ts.Add((a + b) / 2); }
                    if (seg[1] - seg[0] >= s.W) { ts.Add(seg[0] + s.W / 2); ts.Add(seg[1] - s.W / 2); }
                }
                // Rounding before Distinct merges positions less than a unit apart that come from
                // overlapping segments.
                foreach (double t in ts.Select(x => Math.Round(x)).Distinct())
                {
                    var p = Place(r, s, side, t, 0);
                    var need = WallRect(r, side, t, s.W + 2 * sideGap, 0, s.D);
                    var fr = WallRect(r, side, t, s.W, s.D, front);
                    if (Ok(r, p, others, doors)
                        && !others.Any(x => x.Box.Hit(need) || x.Box.Hit(fr))
                        && !keep.Any(k => k != null && k.Hit(p.Box))
                        && Inside(r, need) && Inside(r, fr))
                        res.Add(p);
                }
            }
            return res;
        }

        /// <summary>Trừ khỏi các đoạn tường trống phần bị vật cản (trong dải sâu
        /// <paramref name="depth"/>) che; bỏ đoạn còn ≤ 200.</summary>
        static List<double[]> Minus(Room r, int s, List<double[]> segs, IEnumerable<R2> zs, double depth)
        {
            // A strip along the whole wall s, depth deep; only boxes touching it cut segments.
            var band = WallRect(r, s, r.Len(s) / 2, r.Len(s), 0, depth);
            foreach (var z in zs)
            {
                if (z == null || !band.Hit(z))
                    continue;
                double a, b;
                // Projects the box onto wall coordinates. Walls 0 and 1 measure from U0 and V0,
                // while walls 2 and 3 measure back from U1 and V1, so the box ends swap.
                switch (s)
                {
                    case 0: a = z.U0 - r.U0; b = z.U1 - r.U0; break;
                    case 1: a = z.V0 - r.V0; b = z.V1 - r.V0; break;
                    case 2: a = r.U1 - z.U1; b = r.U1 - z.U0; break;
                    default: a = r.V1 - z.V1; b = r.V1 - z.V0; break;
                }
                var next = new List<double[]>();
                foreach (var seg in segs)
                {
                    // For example, segment [0, 3000] cut by [1000, 1400] becomes [0, 1000] and
                    // [1400, 3000], and segments it misses pass through unchanged.
                    if (b <= seg[0] || a >= seg[1])
                        next.Add(seg);
                    else
                    {
                        if (a > seg[0]) next.Add(new[] { seg[0], a });
                        if (b < seg[1]) next.Add(new[] { b, seg[1] });
                    }
                }
                segs = next;
            }
            return segs.Where(g => g[1] - g[0] > 200).ToList();
        }

        /// <summary>
        /// Each tier k has a side extent and a front clearance, with sideGap = max(0, gaps[k][0] −
        /// W/2); for example, 600 with W = 800 gives 200. Earlier tiers win: a later position on
        /// the same side within 1 of a kept T is skipped, and tier receives k for each result in
        /// the same order.
        /// </summary>
        static List<Pl> Tiered(Room r, Spec s, List<Pl> others, List<R2> doors,
                               double[][] gaps, List<int> tier, params R2[] keep)
        {
            var res = new List<Pl>();
            for (int k = 0; k < gaps.Length; k++)
                foreach (var x in Candidates(r, s, others, doors,
                             Math.Max(0, gaps[k][0] - s.W / 2), gaps[k][1], keep))
                {
                    if (res.Any(y => y.Side == x.Side && Math.Abs(y.T - x.T) < 1))
                        continue;
                    res.Add(x);
                    tier.Add(k);
                }
            return res;
        }

        /// <summary>
        /// Straight-line distance between the centres of two boxes.
        /// </summary>
        static double Dist(R2 a, R2 b) =>
            Math.Sqrt(Math.Pow(a.Cu - b.Cu, 2) + Math.Pow(a.Cv - b.Cv, 2));

        static List<Layout> Top(List<Layout> all, int max = 0)
        {
            if (max <= 0) max = 6;
            var res = new List<Layout>();
            var seen = new HashSet<string>();
            foreach (var l in all.OrderByDescending(l => l.Score))
            {
                // Layouts match when their items have the same names and sides and their centres
                // round to the same RG cell; only the higher-scoring one is kept.
                string key = string.Join(";", l.Items.Select(i =>
                    i.S.Name + "@" + i.Side + ":" + Math.Round(i.Box.Cu / RG) + "," + Math.Round(i.Box.Cv / RG)));
                if (seen.Add(key))
                    res.Add(l);
                if (res.Count >= max)
                    break;
            }
            return res;
        }

        /// <summary>
        /// Averages the polygon's vertices, not its area centroid, and rounds to 100-unit cells in
        /// invariant culture. An empty list makes Average throw InvalidOperationException.
        /// </summary>
        public static string RoomKey(List<Point2d> world)
        {
            double x = world.Average(p => p.X);
            double y = world.Average(p => p.Y);
            return Math.Round(x / 100).ToString(CultureInfo.InvariantCulture) + "," +
                   Math.Round(y / 100).ToString(CultureInfo.InvariantCulture);
        }

        static readonly CultureInfo FIC = CultureInfo.InvariantCulture;
        static readonly Dictionary<string, Spec> specCache = new Dictionary<string, Spec>();
        static readonly Dictionary<string, List<Row>> tplRows = new Dictionary<string, List<Row>>();

        public class Spec
        {
            public string Key;
            public string Name;
            public string Param;
            public string State;
            public string Props;
            public double X0;
            public double Y0;
            public double X1;
            public double Y1;
            public object Btr;
            public string Id;
            public object Geo;
            public Row Tpl;
            /// <summary>
            /// When Back is odd (the back faces side 1 or 3), width and depth swap the X and Y
            /// extents; Back defaults to 2.
            /// </summary>
            public double W => Back % 2 != 0 ? Y1 - Y0 : X1 - X0;
            public double D => Back % 2 != 0 ? X1 - X0 : Y1 - Y0;
            public int Back = 2;
        }

        public class Opening
        {
            public bool Door;
            public bool Open;
            public int Side;
            public double T0;
            public double T1;
            public double Depth;
            /// <summary>
            /// An opening counts as a window only when it is neither a door nor an open gap.
            /// </summary>
            public bool Win => !Door && !Open;
        }

        public class Room
        {
            public double Th;
            public double U0;
            public double V0;
            public double U1;
            public double V1;
            public List<Point2d> Poly;
            public double Rectness;
            /// <summary>
            /// Odd walls run along V and even walls along U, matching the side codes used by Minus,
            /// Chair and Grow.
            /// </summary>
            public double Len(int s) => s % 2 != 0 ? V1 - V0 : U1 - U0;
            public double Across(int s) => s % 2 != 0 ? U1 - U0 : V1 - V0;
            /// <summary>
            /// Rotates by −Th; W rotates by +Th, so each undoes the other.
            /// </summary>
            public Point2d L(double x, double y)
            {
                double c = Math.Cos(-Th), s = Math.Sin(-Th);
                return new Point2d(x * c - y * s, x * s + y * c);
            }
            public Point2d W(double u, double v)
            {
                double c = Math.Cos(Th), s = Math.Sin(Th);
                return new Point2d(u * c - v * s, u * s + v * c);
            }
            public List<Opening> Ops = new List<Opening>();
            public List<R2> Obst = new List<R2>();
        }

        public class R2
        {
            public double U0;
            public double V0;
            public double U1;
            public double V1;
            /// <summary>
            /// Orders the corners, so arguments can come in any order and U0 ≤ U1, V0 ≤ V1 always
            /// holds.
            /// </summary>
            public R2(double a, double b, double c, double d)
            {
                U0 = Math.Min(a, c);
                V0 = Math.Min(b, d);
                U1 = Math.Max(a, c);
                V1 = Math.Max(b, d);
            }
            /// <summary>
            /// Strict overlap with eps taken off each test, so boxes that touch or overlap by up to
            /// 1 do not hit. [0, 100] against [99, 200] gives no hit, because 99 &lt; 100 − 1 is
            /// false.
            /// </summary>
            public bool Hit(R2 o, double eps = 1) =>
                U0 < o.U1 - eps && o.U0 < U1 - eps && V0 < o.V1 - eps && o.V0 < V1 - eps;
            public double Cu => (U0 + U1) / 2;
            public double Cv => (V0 + V1) / 2;
        }

        public class Pl
        {
            public Spec S;
            public int Side;
            public double T;
            public double Off;
            public R2 Box;
            public bool Faces;
        }

        public class Layout
        {
            /// <summary>
            /// Top ranks layouts by this value and keeps the first of any duplicates.
            /// </summary>
            public double Score;
            public string Desc;
            public string Tag;
            public List<Pl> Items = new List<Pl>();
        }

        public class Opts
        {
            public int Shape;
            public int Sofa;
            /// <summary>
            /// 0 lets Dining try 8, 6 and 4 and score toward the room-size hint.
            /// </summary>
            public int Seats;
            public int Table;
            public int Arm;
            public int BathMode;
            /// <summary>
            /// 0 or less means Top keeps 6.
            /// </summary>
            public int Max;
            public int Bed = -1;
            public bool Wardrobe = true;
            public bool Desk = true;
            public bool Upper = true;
            public bool Tv = true;
        }

        class Wet
        {
            public string Kind;
            public string Desc;
            public int Side;
            public double T;
            public double Dw;
            public double Pref;
            public List<Pl> Items = new List<Pl>();
            public List<Pl> Solid = new List<Pl>();
            public List<R2> Keep = new List<R2>();
            public List<R2> Access = new List<R2>();
        }
    }
}
