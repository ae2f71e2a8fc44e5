/*
 * Works out a building's water supply and drainage layout from floors, rooms and placed items. It
 * estimates flow with q = min(0,43√N + kN, 0,2N) and sizes PPR pipe by velocity. Build first
 * collects fixtures and adds floor drains. It then joins WC rooms that stack over each other into
 * riser columns, adds roof drain risers, and assigns each fixture a drain stack and a cold supply
 * stack. Last it sizes each stack per floor and calls RouteFloor for each floor. RouteFloor runs
 * cold and hot branches along room walls and drains as right-angled runs into stacks or pits,
 * filling the shared DnPlumbResult.
 */
using System;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Cấp thoát nước: lưu lượng theo q = 0,43√N + kN, chọn ống PPR theo vận tốc,
    /// trục đứng theo cụm WC chồng tầng, ống nhánh chạy dọc tường trong phòng,
    /// ống thoát gấp khúc vuông góc về trục hoặc hố ga.
    /// </summary>
    public static class DnPlumb
    {
        const double A = 2.15;          // α TCVN
        /// <summary>
        /// Linear per-unit term of Q, multiplied by the fixture-unit count N.
        /// </summary>
        const double K = 0.002;         // 0,002 L/s theo DĐ
        public const double WaterNorm = 150, WaterKng = 1.3;   // DANH MỤC/QCVN01-2021

        /// <summary>q = min(0,43√N + 0,002N, 0,2N) — QCVN 01-2021/BXD.</summary>
        public static double Q(double n)
        {
            // Zero or negative N gives no flow, so Sqrt never sees a negative argument.
            if (n <= 0) return 0;
            // The 0,2N cap wins only for small N. For N=4: 0,43·2+0,008=0,868 against 0,8, so
            // q=0,8 L/s. For N=100: 4,3+0,2=4,5 against 20, so q=4,5 L/s.
            return System.Math.Min(0.43 * System.Math.Sqrt(n) + K * n, 0.2 * n);
        }

        /// <summary>
        /// Outside and inside diameters in mm, paired by index and both ascending; Ppr depends on
        /// that order to return the smallest size that fits.
        /// </summary>
        public static readonly double[] PprOd = { 20, 25, 32, 40, 50, 63, 75, 90 };
        public static readonly double[] PprId = { 16.2, 20.4, 26.0, 32.6, 40.8, 51.4, 61.4, 73.6 };

        /// <summary>Đường kính PPR nhỏ nhất đủ lưu lượng giờ-cao điểm và giới hạn vận tốc.</summary>
        public static double Ppr(double n, double vmax, double min)
        {
            // Q gives L/s, so dividing by 1000 makes the velocity below come out in m/s.
            double l = Q(n) / 1000;                     // L/s → m³/s
            for (int i = 0; i < PprOd.Length; i++)
            {
                // Sizes below the requested minimum are skipped. The 1e-6 margin keeps a size
                // equal to min.
                if (PprOd[i] < min - 1e-6) continue;
                double id = PprId[i] / 1000, a = System.Math.PI * id * id / 4;
                // Example with N=4, vmax 1,5, min 25: q=0,0008 m³/s gives 2,45 m/s at Ø25 (ID
                // 20,4), 1,507 m/s at Ø32 (ID 26,0) and 0,96 m/s at Ø40, so Ø40 is returned.
                if (l / a <= vmax) return PprOd[i];
            }
            // If even the largest size is too fast, Ø90 is returned anyway; the caller gets no
            // sign that vmax was exceeded.
            return PprOd[PprOd.Length - 1];
        }

        /// <summary>Độ dốc ống thoát theo đường kính: ≤60 → 3%, ≤90 → 2,5%, còn lại 2%.</summary>
        public static double Slope(double d) => d <= 60 ? 0.03 : d <= 90 ? 0.025 : 0.02;
        /// <summary>
        /// Whole-number, culture-independent text for pipe labels such as "Ø110".
        /// </summary>
        static string F(double v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Percent with one optional decimal and a comma separator: 0,025 → "2,5%", 0,03 → "3%".
        /// </summary>
        public static string Pct(double s) => (s * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "%";

        /// <summary>Vận tốc (m/s) qua ống PPR ở lưu lượng q (L/s); od để tra size trong.</summary>
        public static double Velocity(double q, double od)
        {
            // IndexOf needs an exact match with a table outside diameter.
            int i = System.Array.IndexOf(PprOd, od);
            // For a size not in the table, the inside diameter is taken as 80% of the outside
            // diameter.
            double idm = (i >= 0 ? PprId[i] : od * 0.8) / 1000;
            // Example: q=0,8 L/s at od 40 gives 0,0008/(π·0,0326²/4) ≈ 0,96 m/s.
            return (q / 1000) / (System.Math.PI * idm * idm / 4);
        }

        /// <summary>Áp lực bơm ước tính (m): chiều cao tầng cao + tổn thất, làm tròn lên.</summary>
        public static double PumpHead(System.Collections.Generic.List<DnFloor> floors)
        {
            // An empty floor list needs no pump.
            if (floors.Count == 0) return 0;
            // The last floor is treated as the highest, so floors must be ordered from bottom to
            // top.
            var top = floors[floors.Count - 1];
            // Elev and H are in mm. Example: Elev 6000 and H 3000 give 9 + 1,5 + 2 = 12,5 m.
            double h = (top.Elev + top.H) / 1000.0 + 1.5 + 2;       // ống + tổn thất + dự phòng
            // Continuing the example: 1,2·12,5 + 2 = 17, and Ceiling keeps 17.
            return System.Math.Ceiling(1.2 * h + 2);
        }

        /// <summary>Số người: 2 người/PN, tối thiểu 4.</summary>
        public static int People(System.Collections.Generic.List<DnFloor> floors)
        {
            int pn = 0;
            // Only rooms whose Kind is exactly "PN" are counted, on every floor.
            foreach (var f in floors) foreach (var r in f.Rooms) if (r.Kind == "PN") pn++;
            // Three PN rooms give 6 people; one PN room gives max(4, 2) = 4.
            return System.Math.Max(4, pn * 2);
        }

        // ============================================================
        static DnFix MakeFix(DnFloor f, int fi, DnItem it, DnFixSpec sp)
        {
            // The fixture keeps the item's centre, wall point and axes. The connection points
            // below are all placed from Wall using the Along and tou directions, in mm.
            var fix = new DnFix
            {
                Type = it.Type, Floor = fi, Room = it.Room,
                C = it.C, Wall = it.Wall, Back = it.Back, Along = it.Along, W = it.W, D = it.D, Spec = sp,
            };
            // tou points opposite to the item's Back vector, so drains offset along it move away
            // from the fixture's back side.
            DnPt tou = -it.Back;            // hướng ngược mặt sau thiết bị
            switch (it.Type)
            {
                case "BON_CAU":             // cấp bên cạnh, thoát phía sau
                    // Toilet: cold inlet 180 mm along the wall from Wall, drain 250 mm out along
                    // tou. No hot point is set.
                    fix.ColdAt = it.Wall + it.Along * 180;
                    fix.DrainAt = it.Wall + tou * 250;
                    break;
                case "SEN":                 // lạnh/nóng hai bên, thoát tại tâm
                    // Shower: cold and hot 90 mm to either side of the wall point, drain at the
                    // item centre.
                    fix.ColdAt = it.Wall + it.Along * 90;
                    fix.HotAt = it.Wall - it.Along * 90;
                    fix.DrainAt = it.C;
                    break;
                case "BON_TAM":             // vòi/xả lệch theo chiều dài bồn
                    // The taps and waste sit 250 mm in from the bath's half-length. For W=1700 the
                    // offset is 600 mm along the wall.
                    DnPt ctr = it.Along * (it.W / 2 - 250);
                    fix.ColdAt = it.Wall + ctr + it.Along * 90;
                    fix.HotAt = it.Wall + ctr - it.Along * 90;
                    fix.DrainAt = it.Wall + ctr + tou * 200;
                    break;
                case "MAY_GIAT":            // cấp và xả ở cạnh bên
                    // Washing machine: cold inlet 120 mm and waste 250 mm in from the half-width,
                    // waste pushed 60 mm off the wall. No hot point is set.
                    fix.ColdAt = it.Wall + it.Along * (it.W / 2 - 120);
                    fix.DrainAt = it.Wall + it.Along * (it.W / 2 - 250) + tou * 60;
                    break;
                default:                    // chậu rửa: lạnh/nóng hai bên, xả sau
                    // Every other type, including CHAU_RUA, gets cold and hot 80 mm to each side
                    // and a drain 80 mm out.
                    fix.ColdAt = it.Wall + it.Along * 80;
                    fix.HotAt = it.Wall - it.Along * 80;
                    fix.DrainAt = it.Wall + tou * 80;
                    break;
            }
            return fix;
        }

        /// <summary>Đường dọc tường: từ s0 ĐẾN s1 (theo hướng dir), lệch vào trong d.
        /// Các góc nằm trong khoảng (s0,s1) được thêm vào theo thứ tự, cũng lệch vào trong d.</summary>
        static System.Collections.Generic.List<DnPt> AlongWall(System.Collections.Generic.List<DnPt> poly,
                                                               double s0, double s1, int dir, double d)
        {
            // len[i] is the perimeter distance to vertex i. len[n] is the full perimeter P,
            // because EdgeLen on the last edge closes the loop.
            int n = poly.Count;
            double[] len = new double[n + 1];
            for (int i = 0; i < n; i++) len[i + 1] = len[i] + DnGeo.EdgeLen(poly, i);
            double P = len[n];

            // Maps a perimeter parameter to a point on its edge, offset d inward. The parameter is
            // first wrapped into [0,P), so values beyond P or below 0 are valid.
            System.Func<double, DnPt> at = s =>
            {
                // Double modulo keeps negative s positive, for example s=−100 with P=10000 gives
                // 9900.
                s = ((s % P) + P) % P;
                int i = 0;
                while (i < n - 1 && len[i + 1] < s) i++;
                // The last edge is the fallback, so s equal to P−ε lands on the closing edge.
                return poly[i] + DnGeo.EdgeDir(poly, i) * (s - len[i]) + DnGeo.Inward(poly, i) * d;
            };
            // Inward-offset corner point: the sum of the two edge normals scaled by d/(1+cos θ)
            // stays distance d from both walls. At a right angle dot=0, so the point is the vertex
            // + (a+b)·d.
            System.Func<int, DnPt> cor = i =>
            {
                DnPt a = DnGeo.Inward(poly, (i - 1 + n) % n), b = DnGeo.Inward(poly, i);
                DnPt sum = a + b;
                double c = 1 + DnPt.Dot(a, b);
                // The clamp stops a near-reversed pair of normals from pushing the point to a huge
                // distance.
                if (c < .2) c = .2;
                return poly[i] + sum * (d / c);
            };

            var pts = new System.Collections.Generic.List<DnPt> { at(s0) };
            // span is the distance walked from s0 to s1 in the chosen direction, always in [0,P).
            // A negative dir walks the perimeter backwards.
            double span = dir > 0 ? (((s1 - s0) % P) + P) % P
                                  : (((s0 - s1) % P) + P) % P;
            var hits = new System.Collections.Generic.List<System.Tuple<double, int>>();
            for (int i = 0; i < n; i++)
            {
                // t is vertex i's distance from s0 in the same walking direction, so corners
                // passed on the way have 0 < t < span.
                double t = dir > 0 ? (((len[i] - s0) % P) + P) % P
                                   : (((s0 - len[i]) % P) + P) % P;
                // The 1 mm margin on each end skips corners that coincide with the start or end
                // point, which would add a zero-length leg.
                if (t > 1 && t < span - 1) hits.Add(System.Tuple.Create(t, i));
            }
            // Corners are added in walking order, so the polyline follows the wall without
            // crossing.
            foreach (var h in hits.OrderBy(t => t.Item1)) pts.Add(cor(h.Item2));
            pts.Add(at(s1));
            return pts;
        }

        /// <summary>Vị trí trên đường bao (quy về [0,P)).</summary>
        static double PerimParam(System.Collections.Generic.List<DnPt> poly, DnPt p)
        {
            DnPt a; int e; double t;
            // Near supplies the edge index e and the offset t along it, and t is added as a
            // length.
            DnGeo.Near(poly, p, out a, out e, out t);
            double s = 0;
            // The result is the cumulative edge length before e plus t, so it matches the len[]
            // parameters that AlongWall uses.
            for (int i = 0; i < e; i++) s += DnGeo.EdgeLen(poly, i);
            return s + t;
        }

        /// <summary>Độ dài đường bao.</summary>
        static double Perim(System.Collections.Generic.List<DnPt> poly)
        {
            double t = 0;
            // Includes the closing edge, matching len[n] in AlongWall.
            for (int i = 0; i < poly.Count; i++) t += DnGeo.EdgeLen(poly, i);
            return t;
        }

        /// <summary>Đường gấp khúc 90° từ a đến b: thẳng nếu gần thẳng hàng, nếu không
        /// chọn một trong hai góc theo số điểm kiểm tra nằm trong phòng.</summary>
        static System.Collections.Generic.List<DnPt> Ell(DnFloor f, DnPt a, DnPt b)
        {
            // Within 30 mm on either axis the two points count as aligned and are joined with one
            // straight leg.
            if (System.Math.Abs(a.X - b.X) < 30 || System.Math.Abs(a.Y - b.Y) < 30)
                return new System.Collections.Generic.List<DnPt> { a, b };
            // c1 runs along X first and then along Y; c2 runs along Y first and then along X.
            DnPt c1 = new DnPt(b.X, a.Y), c2 = new DnPt(a.X, b.Y);
            System.Func<DnPt, DnPt, DnPt, int> score = (p, q, r) =>
            {
                int s = 0;
                foreach (double t in new[] { 0.25, 0.5, 0.75 })
                {
                    // Each leg is sampled at 25%, 50% and 75%. A sample counts when RoomAt finds a
                    // room there, so a leg kept inside the building scores higher.
                    if (f.RoomAt(p + (q - p) * t) >= 0) s++;
                    if (f.RoomAt(q + (r - q) * t) >= 0) s++;
                }
                // An elbow that lands inside a room weighs as much as two samples.
                if (f.RoomAt(q) >= 0) s += 2;
                return s;
            };
            // c2 is chosen only when it scores strictly higher. A tie keeps c1, the X-first route.
            return score(a, c1, b) < score(a, c2, b)
                ? new System.Collections.Generic.List<DnPt> { a, c2, b }
                : new System.Collections.Generic.List<DnPt> { a, c1, b };
        }

        /// <summary>Điểm gần nhất trên các đường ống đã có. Trả về đường và điểm.</summary>
        static bool NearOnPipes(System.Collections.Generic.List<DnPipe> pipes, DnPt p,
                                out DnPt at, out double dist, out DnPipe on)
        {
            // With no pipes, or only pipes of fewer than two points, on stays null and false is
            // returned.
            at = p; dist = double.MaxValue; on = null;
            foreach (var pipe in pipes)
            {
                for (int i = 1; i < pipe.Pts.Count; i++)
                {
                    double t;
                    DnPt q = DnGeo.SegNear(pipe.Pts[i - 1], pipe.Pts[i], p, out t);
                    double d = q.Dist(p);
                    // Keeps the single closest point over every segment of every pipe.
                    if (d < dist) { dist = d; at = q; on = pipe; }
                }
            }
            return on != null;
        }

        /// <summary>Đoạn rẽ vào đường ống có sẵn: L từ p đến điểm at trên thân ống.</summary>
        static System.Collections.Generic.List<DnPt> Branch(DnFloor f, DnPt p, DnPt at)
        {
            // The branch is an L-shaped run to the point on the pipe body, with the same in-room
            // scoring as any other Ell.
            return Ell(f, p, at);
        }

        // ============================================================
        public static DnPlumbResult Build(System.Collections.Generic.List<DnFloor> floors, DnOpt o,
                                          System.Collections.Generic.Dictionary<string, DnPt> keep)
        {
            // Every fixture, stack, mark and pipe from all steps collects in R; RouteFloor later
            // reads the fixtures and stacks it finds there.
            var R = new DnPlumbResult { Floors = floors };
            // keep maps stack codes to saved local positions; a null argument means no stacks are
            // pinned.
            keep = keep ?? new System.Collections.Generic.Dictionary<string, DnPt>();
            int top = floors.Count - 1;
            // 1) Nhận diện mọi thiết bị
            for (int fi = 0; fi < floors.Count; fi++)
            {
                var f = floors[fi];
                foreach (var it in f.Items)
                {
                    // Items of a type with no spec, or outside any room (Room < 0), get no
                    // fixture.
                    DnFixSpec sp = DnFixSpec.Of(it.Type);
                    if (sp != null && it.Room >= 0) R.Fix.Add(MakeFix(f, fi, it, sp));
                }
                for (int ri = 0; ri < f.Rooms.Count; ri++)
                {
                    var rm = f.Rooms[ri];
                    bool wcK = rm.Kind == "WC", gK = rm.Kind == "GIAT";
                    // WC and laundry rooms get one floor drain only when no shower or drain is
                    // already there. The check runs against fixtures collected so far, which
                    // include this floor's items.
                    if ((wcK || gK) && !R.Fix.Any(x => x.Floor == fi && x.Room == ri && (x.Type == "SEN" || x.Type == "PHEU")))
                    {
                        DnPt ctr = rm.Center, ph = ctr;
                        var dd = f.DoorsOf(ri).FirstOrDefault();
                        // With a door, ph becomes the room vertex farthest from the first door's
                        // midpoint. Without a door, ph stays at the centre, so the drain goes at
                        // the centre.
                        if (dd != null) { double bd = -1; foreach (var c in rm.Poly) { double d = c.Dist(dd.Mid); if (d > bd) { bd = d; ph = c; } } }
                        // The drain is placed 45% of the way from the centre to that vertex.
                        var pos = ctr + (ph - ctr) * 0.45;
                        // For L-shaped or concave rooms this point can fall outside, so it falls
                        // back to the centre.
                        if (!rm.Contains(pos)) pos = ctr;
                        R.Fix.Add(new DnFix { Type = "PHEU", Floor = fi, Room = ri, C = pos, Wall = pos, DrainAt = pos,
                                               Spec = DnFixSpec.Of("PHEU"), Back = new DnPt(0, 1), Along = new DnPt(1, 0) });
                    }
                }
            }

            // 2) Gom cụm WC chồng tầng. Cụm = các WC ở KHÁC tầng có hình chiếu
            //    trùng lên nhau đáng kể (>=30% diện tích nhỏ hơn HOẶC >=800k mm²).

            var wcRoom = new System.Collections.Generic.List<System.Tuple<int, int>>();
            // Each entry is (floor index, room index) for a WC room.
            for (int fi = 0; fi < floors.Count; fi++)
                for (int ri = 0; ri < floors[fi].Rooms.Count; ri++)
                    if (floors[fi].Rooms[ri].Kind == "WC")
                        wcRoom.Add(System.Tuple.Create(fi, ri));

            // Union-find parent array over wcRoom indices; each WC starts as its own set.
            int[] par = Enumerable.Range(0, wcRoom.Count).ToArray();
            System.Func<int, int> root = null;
            // Recursive find with path compression, writing the root back into par along the way.
            root = i => par[i] != i ? par[i] = root(par[i]) : i;
            System.Func<System.Tuple<int, int>, double[]> lbox = t =>
            {
                var f = floors[t.Item1]; var r = f.Rooms[t.Item2];
                // Boxes are moved into floor-local coordinates by subtracting the floor origin, so
                // rooms on different floors compare in one frame.
                return new[] { r.X0 - f.Ox, r.Y0 - f.Oy, r.X1 - f.Ox, r.Y1 - f.Oy }; // local
            };
            for (int i = 0; i < wcRoom.Count; i++)
                for (int j = i + 1; j < wcRoom.Count; j++)
                {
                    // Same-floor pairs are never joined directly, though they can end up in one
                    // set through a WC on another floor.
                    if (wcRoom[i].Item1 == wcRoom[j].Item1) continue;               // khác tầng
                    var a = lbox(wcRoom[i]); var b = lbox(wcRoom[j]);
                    double ov = DnGeo.BoxOverlap(a[0], a[1], a[2], a[3], b[0], b[1], b[2], b[3]);
                    double aa = (a[2] - a[0]) * (a[3] - a[1]), bb = (b[2] - b[0]) * (b[3] - b[1]);
                    // The threshold is the smaller of 800,000 mm² and 30% of the smaller room.
                    // Example: for a 1500×2000 room 30% is 900,000, so 800,000 applies. A WC that
                    // overlaps nothing stays a one-room group.
                    if (ov >= System.Math.Min(8e5, 0.3 * System.Math.Min(aa, bb))) par[root(i)] = root(j);
                }

            // Groups are sorted by their leftmost then lowest local box edge, so column numbers,
            // and so codes like TX1, run left to right, then bottom to top.
            var groups = wcRoom.Select((t, i) => new { t, g = root(i) })
                               .GroupBy(x => x.g).Select(g => g.Select(x => x.t).ToList())
                               .OrderBy(g => g.Min(t => lbox(t)[0])).ThenBy(g => g.Min(t => lbox(t)[1]))
                               .ToList();

            for (int c = 0; c < groups.Count; c++)
            {
                // n is the 1-based column number used in the four stack codes below.
                var col = groups[c]; int n = c + 1;
                // Starts from an unbounded box and shrinks it to the intersection of every WC box
                // in the column.
                double minX = double.MinValue, minY = double.MinValue, maxX = double.MaxValue, maxY = double.MaxValue;
                foreach (var t in col)
                {
                    var b = lbox(t);
                    minX = System.Math.Max(minX, b[0]); minY = System.Math.Max(minY, b[1]);
                    maxX = System.Math.Min(maxX, b[2]); maxY = System.Math.Min(maxY, b[3]);
                }
                // giao của các WC trong cụm; quá hẹp thì lấy WC ở tầng cao nhất
                var main = col.OrderByDescending(t => t.Item1).First();
                // An empty intersection gives a negative width, so it also falls back to the box
                // of the WC on the highest floor.
                if (maxX - minX < 500 || maxY - minY < 500)
                { var b = lbox(main); minX = b[0]; minY = b[1]; maxX = b[2]; maxY = b[3]; }

                // Góc trục đặt ở mép hộp gần tâm các bồn cầu nhất
                var wcs = R.Fix.Where(x => x.Type == "BON_CAU" && col.Any(t => t.Item1 == x.Floor && t.Item2 == x.Room))
                               .Select(x => floors[x.Floor].Local(x.Wall)).ToList();
                // The average local wall point of the column's toilets. Without toilets it is the
                // box centre.
                DnPt cen = wcs.Count > 0 ? new DnPt(wcs.Average(p => p.X), wcs.Average(p => p.Y))
                                        : new DnPt((minX + maxX) / 2, (minY + maxY) / 2);
                // ex and ey pick the box edges nearest to that average; dx and dy then point back
                // into the box from them.
                double ex = System.Math.Abs(cen.X - minX) < System.Math.Abs(cen.X - maxX) ? minX : maxX;
                double ey = System.Math.Abs(cen.Y - minY) < System.Math.Abs(cen.Y - maxY) ? minY : maxY;
                double dx = ex == minX ? 1 : -1, dy = ey == minY ? 1 : -1;
                // The stacks are laid out along the longer side of the box.
                bool xLong = (maxX - minX) >= (maxY - minY);
                var line = xLong ? new DnPt(dx, 0) : new DnPt(0, dy);
                var stk = xLong ? new DnPt(0, dy) : new DnPt(dx, 0);
                // The corner point sits 140 mm in from both chosen edges.
                DnPt corner = new DnPt(ex + dx * 140, ey + dy * 140);

                // Floor range of the WCs in the column: zMin is the lowest floor, zMax the
                // highest.
                int zMin = col.Min(t => t.Item1), zMax = col.Max(t => t.Item1);
                System.Func<string, string, DnPt, int, int, DnStack> stack = (code, sysk, origin, z0, z1) =>
                {
                    // A code found in keep overrides the computed position and sets Kept;
                    // otherwise origin is used.
                    DnPt keptPos; bool kept = keep.TryGetValue(code, out keptPos);
                    var s = new DnStack { Code = code, Sys = sysk, Col = n, L = kept ? keptPos : origin,
                                          Z0 = z0, Z1 = z1, Kept = kept };
                    R.Stacks.Add(s); return s;
                };
                // The X and R stacks run from the ground floor up to the highest WC. The C and H
                // stacks run from the lowest WC to the top floor. R is 190 mm and C 360 mm along
                // the line from the X stack; H is 190 mm across it.
                stack("TX" + n, "X", corner, 0, zMax);
                stack("TR" + n, "R", corner + line * 190, 0, zMax);
                stack("TC" + n, "C", corner + line * 360, zMin, top);
                stack("TH" + n, "H", corner + stk * 190, zMin, top);
            }

            // 3) Mái: mỗi ô ngoài trời ≥1,2m² một phễu thu, ở góc xa cửa nhất
            var roofs = new System.Collections.Generic.List<System.Tuple<int, DnPt, int>>();
            // Starts at floor 1, so ground-level outdoor rooms get no roof drain.
            for (int fi = 1; fi < floors.Count; fi++)
            {
                var f = floors[fi];
                for (int ri = 0; ri < f.Rooms.Count; ri++)
                {
                    var rm = f.Rooms[ri];
                    // Only outdoor rooms of at least 1,2 area units are drained.
                    if (!rm.Outdoor || rm.Area < 1.2) continue;
                    var dd = f.DoorsOf(ri).FirstOrDefault();
                    DnPt pos = rm.Poly[0];
                    // The drain corner is the vertex farthest from the first door, or Poly[0] when
                    // the room has no door.
                    if (dd != null) { double bd = -1; foreach (var c in rm.Poly) { double d = c.Dist(dd.Mid); if (d > bd) { bd = d; pos = c; } } }
                    var dir = (rm.Center - pos).Unit;
                    // Moves 250 mm toward the centre on each axis separately, using only the
                    // signs, so the offset stays axis-aligned.
                    DnPt ph = pos + new DnPt(System.Math.Sign(dir.X) * 250, System.Math.Sign(dir.Y) * 250);
                    if (!rm.Contains(ph)) ph = rm.Center;
                    roofs.Add(System.Tuple.Create(fi, ph, ri));
                    // Stack "M" is a marker for roof drains that are not yet placed on a riser.
                    // The pass below replaces it with a TM code, and the non-empty value keeps
                    // these fixtures out of the general drain matching.
                    R.Fix.Add(new DnFix { Type = "PHEU", Floor = fi, Room = ri, C = ph, Wall = ph, DrainAt = ph,
                                           Spec = DnFixSpec.Of("PHEU"), Back = new DnPt(0, 1), Along = new DnPt(1, 0), Stack = "M" });
                }
            }
            int m = 0;
            // Local position 180 mm outside the building next to the drain, where its riser would
            // run.
            System.Func<System.Tuple<int, DnPt, int>, DnPt> outsideL = t => floors[t.Item1].Local(OutsidePt(floors[t.Item1], t.Item2, 180));
            // Drains whose outside points fall in the same 900 mm grid cell share one riser.
            // Example: local X 1300 and 1700 both round to cell 2.
            foreach (var grp in roofs.GroupBy(t => { var p = outsideL(t); return System.Math.Round(p.X / 900) + ":" + System.Math.Round(p.Y / 900); }))
            {
                // The riser position comes from the group member on the highest floor index.
                var bottom = grp.OrderByDescending(t => t.Item1).First();
                DnPt origin = outsideL(bottom);
                var sp = new DnStack { Code = "TM" + (++m), Sys = "M", Col = 100 + m, L = origin, Z0 = 0,
                                       Z1 = grp.Max(t => t.Item1) };
                if (keep.TryGetValue(sp.Code, out var kp)) { sp.L = kp; sp.Kept = true; }
                // The ground-floor entry is set to Ø90 here. The sizing pass later sets Ø90 again
                // for every floor of an M stack.
                sp.D[0] = 90;
                R.Stacks.Add(sp);
                foreach (var t in grp)
                    foreach (var fix in R.Fix.Where(x => x.Type == "PHEU" && x.Floor == t.Item1 && x.Room == t.Item3 && x.Stack == "M"))
                        fix.Stack = sp.Code;
            }

            System.Func<int, string, System.Collections.Generic.IEnumerable<DnStack>> scede =
                (fi, sys) => R.Stacks.Where(s => s.Sys == sys && fi >= s.Z0 && fi <= s.Z1);
            // Stack positions are floor-local; World turns them into that floor's coordinates, in
            // which fixture points are given.
            System.Func<int, DnStack, DnPt> world = (fi, s) => floors[fi].World(s.L);

            foreach (var fx in R.Fix)
            {
                DnFloor f = floors[fx.Floor];
                // A blank Drain char means the fixture has no waste. Roof drains already hold a TM
                // code and are skipped.
                if (fx.Spec.Drain != ' ' && fx.Stack == "")
                {
                    char dk = fx.Spec.Drain;
                    var dc = scede(fx.Floor, dk.ToString()).OrderBy(s => world(fx.Floor, s).Dist(fx.DrainAt)).FirstOrDefault();
                    // The nearest stack is taken if it is within 6000 mm, or if it stands inside
                    // the fixture's own room. Otherwise the fixture stays unassigned for the
                    // fallback below.
                    if (dc != null && (world(fx.Floor, dc).Dist(fx.DrainAt) <= 6000 || f.RoomAt(world(fx.Floor, dc)) == fx.Room))
                        fx.Stack = dc.Code;
                }
                if (fx.Spec.Cold)
                {
                    // Uses the nearest C stack on this floor, else the nearest C stack at any
                    // height. The chosen stack's Z0 is then lowered to reach the fixture's floor.
                    var scC = scede(fx.Floor, "C").OrderBy(s => world(fx.Floor, s).Dist(fx.ColdAt)).FirstOrDefault()
                           ?? R.Stacks.Where(s => s.Sys == "C").OrderBy(s => world(fx.Floor, s).Dist(fx.ColdAt)).FirstOrDefault();
                    if (scC != null) scC.Z0 = System.Math.Min(scC.Z0, fx.Floor);
                    if (scC != null) fx.Supply = scC.Code;
                }
            }
            // không ống đứng nào phục vụ được → tự tạo cho phòng đó
            int idCount = groups.Count;
            // Remaining drainable fixtures are handled once per room, keyed "floor:room". ToList
            // fixes the grouping before Stack values change inside the loop.
            foreach (var grp in R.Fix.Where(x => x.Spec.Drain != ' ' && x.Stack == "")
                                     .GroupBy(x => x.Floor + ":" + x.Room).ToList())
            {
                var fxs = grp.First(); var f = floors[fxs.Floor]; var rm = f.Rooms[fxs.Room];
                // The mean drain point of the room's remaining fixtures.
                DnPt dpt = new DnPt(grp.Average(x => x.DrainAt.X), grp.Average(x => x.DrainAt.Y));
                // điểm đặt trục: ở góc phòng gần điểm thoát, lùi vào trong
                var out0 = rm.Poly[0]; double bd = double.MaxValue;
                foreach (var c in rm.Poly) { double d = c.Dist(dpt); if (d < bd) { bd = d; out0 = c; } }
                // Starts from the room vertex nearest that mean point and moves 140 mm toward the
                // centre on each axis.
                var dir = rm.Center - out0; var p = out0 + new DnPt(System.Math.Sign(dir.X) * 140, System.Math.Sign(dir.Y) * 140);
                if (fxs.Floor == 0)                     // tầng trệt → ra hố ga, không có ống đứng
                {
                    // Ground-floor fixtures drain to a pit 700 mm outside the building edge
                    // nearest their mean point.
                    var mark = new DnMark { Code = "HG", Floor = 0, P = OutsidePt(f, dpt), Sys = 'R', Note = "Ra hố ga" };
                    R.Marks.Add(mark);
                    // The pit's world coordinates are written into the stack code as "HG@x,y" with
                    // invariant formatting, and RouteFloor parses them back as the drain target.
                    foreach (var x in grp) x.Stack = "HG@" + mark.P.X.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "," + mark.P.Y.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }
                // An earlier auto stack (Col > 200) within 900 mm in local coordinates is reused,
                // so rooms stacked on several floors share one riser.
                var sc = R.Stacks.FirstOrDefault(x => x.Sys == "R" && x.Col > 200 && x.L.Dist(f.Local(p)) < 900);
                if (sc == null)
                {
                    // idCount starts at the column count and is increased before use, so auto
                    // codes continue after TR1..TRn with no clash.
                    idCount++;
                    // A new auto stack runs from the ground up to this floor. A reused one only
                    // has its top raised.
                    sc = new DnStack { Code = "TR" + idCount, Sys = "R", Col = 200 + idCount, L = f.Local(p), Z0 = 0, Z1 = fxs.Floor };
                    if (keep.TryGetValue(sc.Code, out var kp2)) { sc.L = kp2; sc.Kept = true; }
                    R.Stacks.Add(sc);
                }
                else sc.Z1 = System.Math.Max(sc.Z1, fxs.Floor);
                foreach (var x in grp) x.Stack = sc.Code;
            }

            // 4) Cấp nóng: mỗi phòng có sen/bồn tắm một BNL (có sẵn hoặc tự đặt)
            var heater = new System.Collections.Generic.Dictionary<string, DnPt>();
            if (o.HotWater)
            {
                for (int fi = 0; fi < floors.Count; fi++)
                {
                var f = floors[fi];
                for (int ri = 0; ri < f.Rooms.Count; ri++)
                {
                    // Hot fixtures in the room other than washbasins; these are the ones fed by
                    // the heater.
                    var fs = R.Fix.Where(x => x.Floor == fi && x.Room == ri && x.Spec.Hot && x.Type != "CHAU_RUA").ToList();
                    var dev = f.Items.FirstOrDefault(i => i.Room == ri && (i.Type == "SEN" || i.Type == "BON_TAM"));
                    // A room needs both a shower or bath item and a hot fixture to get a heater.
                    if (fs.Count == 0 || dev == null) continue;
                    var bnl = f.ItemsOf(ri, "BNL").FirstOrDefault();
                    // An existing BNL item is used; with none, a heater is placed only when
                    // AutoHeater is on.
                    if (bnl == null && !o.AutoHeater) continue;
                    // The auto position is the DnElec aim point moved to the nearest point on the
                    // room wall.
                    DnPt hw = bnl != null ? bnl.Wall : SnapWall(f.Rooms[ri].Poly, DnElec.HeaterAim(f, ri, dev));
                    // Heater points are keyed "floor:room", the same key RouteFloor looks up.
                    heater[fi + ":" + ri] = hw;
                    // Only fixtures with Hot set get a hot branch in RouteFloor.
                    foreach (var x in fs) x.Hot = true;
                }
                }
            }

            // Sizes each stack on every floor it passes through. X is Ø110 and M is Ø90. R is Ø110
            // when the Dfu of its fixtures on this floor and above exceeds 16, otherwise Ø90. H is
            // Ø90 above four floors, otherwise Ø76. C is sized by Ppr from the Fu of fixtures it
            // supplies on this floor and below.
            for (int fi = 0; fi < floors.Count; fi++)
                foreach (var s in R.Stacks)
                    if (fi >= s.Z0 && fi <= s.Z1)
                        s.D[fi] = s.Sys == "X" ? 110
                                : s.Sys == "R" ? (R.Fix.Where(x => x.Stack == s.Code && x.Floor >= fi).Sum(x => x.Spec.Dfu) > 16 ? 110 : 90)
                                : s.Sys == "H" ? (floors.Count > 4 ? 90 : 76)
                                : s.Sys == "M" ? 90
                                :                Ppr(R.Fix.Where(x => x.Supply == s.Code && x.Floor <= fi).Sum(x => x.Spec.Fu), 1.5, 25);
            // Runs after all stacks, stack assignments and heaters are final, because RouteFloor
            // reads all of them.
            for (int fi = 0; fi < floors.Count; fi++) RouteFloor(R, floors, fi, heater);
            // Each floor:room with a heater is recorded with a count of 1.
            foreach (var kv in heater) R.HeaterOf[kv.Key] = 1;
            return R;
        }

        /// <summary>Điểm trên tường gần nhất.</summary>
        static DnPt SnapWall(System.Collections.Generic.List<DnPt> poly, DnPt p)
        {
            DnPt at; int e; double d;
            // Near gives the closest point on the polygon boundary; the edge index and offset are
            // not needed here.
            DnGeo.Near(poly, p, out at, out e, out d);
            return at;
        }

        /// <summary>Điểm bên ngoài nhà, cách cạnh bao gần p nhất một khoảng gap
        /// (đáy ống đứng mái, hố ga).</summary>
        static DnPt OutsidePt(DnFloor f, DnPt p, double gap = 700)
        {
            // The bounding box of all rooms on the floor stands in for the building outline.
            double l = f.Rooms.Min(r => r.X0), b = f.Rooms.Min(r => r.Y0);
            double rr = f.Rooms.Max(r => r.X1), t = f.Rooms.Max(r => r.Y1);
            double dl = p.X - l, dr = rr - p.X, db = p.Y - b, dt = t - p.Y;
            // The nearest side wins; ties go to bottom, then top, then left, then right. Example:
            // p 300 mm from the left side and farther from the rest gives (l − gap, p.Y).
            double dm = System.Math.Min(System.Math.Min(dl, dr), System.Math.Min(db, dt));
            if (dm == db) return new DnPt(p.X, b - gap);
            if (dm == dt) return new DnPt(p.X, t + gap);
            if (dm == dl) return new DnPt(l - gap, p.Y);
            return new DnPt(rr + gap, p.Y);
        }

        // ============================================================
        static void RouteFloor(DnPlumbResult R, System.Collections.Generic.List<DnFloor> floors, int fi,
                               System.Collections.Generic.Dictionary<string, DnPt> heaters)
        {
            DnFloor f = floors[fi];
            // Stack positions are converted into this floor's coordinates, where fixture points
            // and room polygons are.
            Func<DnStack, DnPt> world = s => f.World(s.L);
            var mine = R.Fix.Where(x => x.Floor == fi).ToList();

            // 4a) Cấp lạnh: các điểm cùng trục đứng, cùng phòng gom một nhánh chạy dọc tường.
            foreach (var cluster in mine.Where(x => x.Spec.Cold && x.Supply != "")
                                        .GroupBy(x => x.Supply + "|" + x.Room))
            {
                var st = R.Stacks.First(s => s.Code == cluster.First().Supply);
                DnPt src = world(st);
                int room = cluster.First().Room; var rm = f.Rooms[room];

                var targets = cluster.Select(x => x.ColdAt).ToList();
                string hkey = fi + ":" + room;
                DnPt hw;
                bool hasHeater = heaters.TryGetValue(hkey, out hw);
                if (hasHeater)
                    targets.Add(hw + (SnapWall(rm.Poly, hw) - hw));

                // Đường kính theo tổng đương lượng của nhánh.
                double dcl = Ppr(cluster.Sum(x => x.Spec.Fu), 2.0, 25);
                // Runs 100 mm in from the walls from the stack position to every target.
                var run = WallRun(f, room, src, targets, 100, "C", fi, dcl, R.Marks, 'C');
                R.Pipes.AddRange(run);
                if (run.Count > 0)
                {
                    // Only the longest run gets the size label and the valve.
                    var bb = run.OrderByDescending(p => DnGeo.PolyLen(p.Pts)).First();   // main run
                    bb.Label = "PPR Ø" + F(dcl);
                    bb.LabelAt = Mid(bb.Pts, out bb.LabelRot);
                    // van khóa ở đầu đoạn ống chính
                    DnPt a = bb.Pts[0], b = bb.Pts.Count > 1 ? bb.Pts[1] : a;
                    // The valve sits 250 mm along the first segment, or at 40% of it when the
                    // segment is shorter than 625 mm.
                    DnPt u = (b - a).Unit; double off = System.Math.Min(250, (b - a).Len * .4);
                    R.Marks.Add(new DnMark { Code = "VAN", Floor = fi, P = a + u*off, Rot = u.Ang, Sys = 'C' });
                }
                foreach (var fix in cluster)
                    R.Marks.Add(new DnMark { Code = "DCL", Floor = fi, P = Inset(rm.Poly, fix.ColdAt, 100), Sys = 'C', Note = fix.Spec.Name });
                if (hasHeater)
                    R.Marks.Add(new DnMark { Code = "DCL", Floor = fi, P = Inset(rm.Poly, hw, 100), Sys = 'C', Note = "BNL" });
            }

            // 4b) Cấp nóng: các thiết bị dùng nước nóng trong phòng lấy từ BNL, ống Ø20 dọc tường.
            foreach (var cluster in mine.Where(x => x.Hot).GroupBy(x => x.Room))
            {
                DnPt hw;
                // Hot fixtures in a room with no heater entry get no pipe. Build sets Hot only
                // where a heater was recorded.
                if (!heaters.TryGetValue(fi + ":" + cluster.Key, out hw)) continue;
                var rm = f.Rooms[cluster.Key];
                // The hot source is the heater's wall point moved 180 mm into the room.
                var hsrc = Inset(rm.Poly, hw, 180);
                // Hot pipes run 180 mm from the walls, parallel to the cold pipes at 100 mm, and
                // are fixed at Ø20.
                var run = WallRun(f, cluster.Key, hsrc,
                                  cluster.Select(x => x.HotAt).ToList(), 180, "N", fi, 20, R.Marks, 'N');
                R.Pipes.AddRange(run);
                if (run.Count > 0)
                {
                    var bb = run.OrderByDescending(p => DnGeo.PolyLen(p.Pts)).First();
                    bb.Label = "PPR Ø20 nóng";
                    bb.LabelAt = Mid(bb.Pts, out bb.LabelRot);
                }
                foreach (var fix in cluster)
                    R.Marks.Add(new DnMark { Code = "DCN", Floor = fi, P = Inset(rm.Poly, fix.HotAt, 180), Sys = 'N', Note = fix.Spec.Name });
            }

            // 4c) Thoát: thiết bị gần trục đi trước; thiết bị sau rẽ vào ống đã có nếu
            //     gần hơn, nếu không đi gấp khúc vuông góc thẳng về trục/hố ga.
            foreach (var grp in mine.Where(x => x.Stack != "").GroupBy(x => x.Stack))
            {
                // Fixtures are grouped by stack code; a code starting with "HG@" carries the pit
                // coordinates instead of a stack.
                DnPt target; string code = grp.Key; bool isPit = code.StartsWith("HG@");
                DnStack sclog = null;
                if (isPit)
                {
                    var p = code.Substring(3).Split(',');
                    target = new DnPt(double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    sclog = R.Stacks.First(s => s.Code == code);
                    target = world(sclog);
                }
                // The first letter of the stack's system names the pipe system; pits count as 'R'.
                char sys = sclog != null ? sclog.Sys[0] : 'R';
                var routed = new System.Collections.Generic.List<DnPipe>();
                // Nearest fixtures are routed first, so the pipes they create can take branches
                // from the fixtures after them.
                foreach (var fix in grp.OrderBy(x => x.DrainAt.Dist(target)))
                {
                    DnPt at; double d; DnPipe on;
                    System.Collections.Generic.List<DnPt> pts;
                    // Joins an existing pipe only when the nearest point on it is less than 80% of
                    // the direct distance to the target.
                    if (NearOnPipes(routed, fix.DrainAt, out at, out d, out on) && d < fix.DrainAt.Dist(target) * .8)
                        pts = Branch(f, fix.DrainAt, at);
                    else
                        pts = Ell(f, fix.DrainAt, target);
                    // Roof drains on an M stack are drawn at Ø90 whatever their spec says.
                    double dd = fix.Spec.Dd; if (fix.Type == "PHEU" && sys == 'M') dd = 90;   // phễu mái
                    // The slope follows the diameter, for example Ø90 gets 2,5% and Ø110 gets 2%.
                    var pipe = new DnPipe { Sys = sys == 'X' ? "X" : sys == 'M' ? "M" : "R", Floor = fi, Pts = pts, D = dd, Slope = Slope(dd) };
                    pipe.Label = "Ø" + F(dd) + " i=" + Pct(pipe.Slope);
                    pipe.LabelAt = Mid(pts, out pipe.LabelRot);
                    // Runs of 200 mm or less are neither drawn nor offered as branch targets, but
                    // the fixture still gets its mark below.
                    if (DnGeo.PolyLen(pts) > 200) { routed.Add(pipe); R.Pipes.Add(pipe); }
                    if (fix.Type == "PHEU")
                        R.Marks.Add(new DnMark { Code = "PHEU", Floor = fi, P = fix.DrainAt, Sys = sys });
                    else
                        R.Marks.Add(new DnMark { Code = "DT", Floor = fi, P = fix.DrainAt, Sys = sys, Note = fix.Spec.Name });
                }
            }
        }

        /// <summary>Điểm trên tường gần p nhất, lùi vào trong phòng đúng d.</summary>
        static DnPt Inset(System.Collections.Generic.List<DnPt> poly, DnPt p, double d)
        {
            DnPt at; int e; double t;
            DnGeo.Near(poly, p, out at, out e, out t);
            // A negative edge index leaves p where it is.
            if (e < 0) return p;
            // Moves the nearest boundary point d along that edge's inward normal.
            return at + DnGeo.Inward(poly, e) * d;
        }

        /// <summary>Ghi chú đặt giữa ĐOẠN ỐNG DÀI NHẤT, chữ song song với đoạn đó
        /// (góc quy về khoảng ±90°).</summary>
        static DnPt Mid(System.Collections.Generic.List<DnPt> pts, out double rot)
        {
            rot = 0;
            // k starts at 1 so that a polyline of only zero-length segments still uses its first
            // segment.
            int k = 1; double bestLen = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                double l = pts[i].Dist(pts[i - 1]);
                if (l > bestLen) { bestLen = l; k = i; }
            }
            // Checked after the loop: a single point is returned as is, and an empty list gives a
            // default point with rot 0.
            if (pts.Count < 2) return pts.Count > 0 ? pts[0] : new DnPt();
            DnPt a = pts[k - 1], b = pts[k];
            DnPt u = (b - a).Unit; rot = u.Ang;
            // Folds the angle by π so text never reads upside down. A leftward segment at π
            // becomes 0.
            if (rot > System.Math.PI / 2 + 1e-6) rot -= System.Math.PI;
            else if (rot < -System.Math.PI / 2 + 1e-6) rot += System.Math.PI;
            // The label goes at the midpoint of the longest segment.
            return (a + b) * .5;
        }

        /// <summary>Đường ống ĐI THEO TƯỜNG trong phòng: từ nguồn src đi dọc chu vi, lệch vào
        /// trong inset, tới các điểm targets; chia hai hướng sao cho ngắn nhất và ít qua cửa đi.
        /// Nguồn xa tường thì nối vào tường bằng một đoạn gấp khúc.</summary>
        static System.Collections.Generic.List<DnPipe> WallRun(DnFloor f, int room, DnPt src,
                                                               System.Collections.Generic.List<DnPt> targets,
                                                               double inset, string sys, int fi, double d,
                                                               System.Collections.Generic.List<DnMark> marks, char ms)
        {
            var outPipes = new System.Collections.Generic.List<DnPipe>();
            // With no targets, no pipe is produced.
            if (targets.Count == 0) return outPipes;
            var rm = f.Rooms[room];
            var poly = rm.Poly; double P = Perim(poly);
            // A source inside the room or within 300 mm of its boundary counts as on the wall and
            // needs no connecting leg.
            bool onWall = rm.Contains(src) || DnGeo.DistB(poly, src) < 300;
            DnPt cur = src;
            if (!onWall)
            {
                // Otherwise an L-shaped leg runs from the source to the nearest wall point, inset
                // by the same offset.
                DnPt w = Inset(poly, src, inset);
                var pipe = new DnPipe { Sys = sys, Floor = fi, D = d, Pts = Ell(f, src, w) };
                outPipes.Add(pipe);
                cur = w;
            }

            double s0 = PerimParam(poly, cur);
            // U measures the forward perimeter distance from the start point, so the start is 0
            // and the values run to just under P.
            Func<double, double> U = s => ((s - s0) % P + P) % P;
            // Targets within 1 mm of the start in either direction are dropped as already reached.
            var tds = targets.Select(t => U(PerimParam(poly, t))).Where(u => u > 1 && u < P - 1).OrderBy(u => u).ToList();

            // Khoảng cửa đi (không tính cửa sổ) của phòng trên chu vi.
            var doors = new System.Collections.Generic.List<double[]>();
            foreach (var dd in f.Doors.Where(x => !x.Window && (x.RoomP == room || x.RoomN == room)))
            {
                double a = U(PerimParam(poly, dd.A)), b = U(PerimParam(poly, dd.B));
                double lo = System.Math.Min(a, b), hi = System.Math.Max(a, b);
                // An interval longer than half the perimeter is taken as a door crossing the start
                // point, and is split into its two ends around 0/P.
                if (hi - lo > P / 2) { doors.Add(new[] { hi, P }); doors.Add(new[] { 0.0, lo }); }
                else doors.Add(new[] { lo, hi });
            }
            // Chọn điểm tách hai hướng: tổng chiều dài + phạt 4000 cho mỗi cửa phải đi qua
            Func<double, double, int> blocked = (x0, x1) => doors.Count(dd => dd[1] > x0 + 1 && dd[0] < x1 - 1);
            double bs = 0, bv = 0, best = double.MaxValue;
            var brk = new System.Collections.Generic.List<double> { 0 };
            // Split i sends the forward run up to brk[i] and the backward run down to brk[i+1].
            // The ends 0 and P allow all-backward and all-forward runs.
            brk.AddRange(tds); brk.Add(P);
            for (int i = 0; i + 1 < brk.Count; i++)
            {
                double a = brk[i], b = P - brk[i + 1];
                // Example with P=10000 and targets at 2000 and 7000: the costs are 8000, 5000 and
                // 7000, so 2000 goes forward and 3000 backward, plus 4000 for each door crossed.
                double v = a + b + 4000 * (blocked(0, a) + blocked(P - b, P));
                // A strict comparison keeps the earliest split when two costs tie.
                if (v < best - 1e-6) { best = v; bs = a; bv = b; }
            }
            // mỗi hướng là một ống liên tục chạy dọc tường qua các góc.
            foreach (int dir in new[] { 1, -1 })
            {
                double span = dir > 0 ? bs : bv;
                // A direction with nothing to reach gets no pipe.
                if (span < 1) continue;
                // The end is given as s0 ± span, and AlongWall wraps it modulo P.
                var loop = AlongWall(poly, s0, s0 + dir * span, dir, inset);
                // With the source on the wall, the real source point starts the run before the
                // inset wall point.
                if (onWall) loop.Insert(0, cur);
                var pipe = new DnPipe { Sys = sys, Floor = fi, D = d, Pts = Clean(loop) };
                // Runs that collapse to a single point after cleaning are left out.
                if (pipe.Pts.Count >= 2) outPipes.Add(pipe);
            }
            return outPipes;
        }

        /// <summary>Bỏ điểm trùng (≤ 5mm) và điểm nằm giữa hai đoạn thẳng hàng cùng chiều.</summary>
        static System.Collections.Generic.List<DnPt> Clean(System.Collections.Generic.List<DnPt> pts)
        {
            var o = new System.Collections.Generic.List<DnPt>();
            foreach (var p in pts)
            {
                // Points within 5 mm of the last kept point are dropped.
                if (o.Count > 0 && o[o.Count - 1].Dist(p) <= 5) continue;
                o.Add(p);
            }
            // Walks backwards so that RemoveAt does not shift the points still to be checked.
            for (int i = o.Count - 2; i >= 1; i--)
            {
                // A near-zero cross product of the unit directions means the three points are
                // almost in line.
                var cross = DnPt.Cross((o[i] - o[i - 1]).Unit, (o[i + 1] - o[i]).Unit);
                // The positive dot product removes the middle point only when both segments head
                // the same way, so a U-turn point is kept.
                if (System.Math.Abs(cross) < .01 &&
                    DnPt.Dot(o[i] - o[i - 1], o[i + 1] - o[i]) > 0)
                    o.RemoveAt(i);
            }
            return o;
        }
    }
}
