using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        // ========= Mặt bằng tự do — thêm phòng =========

        // Thêm phòng tại vị trí trỏ; nếu trùng thì xếp sát phòng bên. Không còn chỗ → trả
        // NULL + FreeAddWhy.
        public static PgBox FreeAdd(PgFree e, int floor, string code, double cx, double cy)
        {
            var o = e.O;
            var b = new PgBox();
            if (code.Length == 2 && code[0] == 'T' && char.IsDigit(code[1]))
            {
                // thang bộ: kích thước lấy theo chiều cao tầng
                b.Kind = "THANG"; b.SKind = code[1] - '0'; b.STurn = 0; b.SRot = 1;
                // The clear flight width depends on the inner house width. For example, W 4000 and
                // To 220 give 3560, so the flight is 900.
                b.SW = o.W - 2 * o.To < 3200 ? 800 : 900;            // rộng thông thuỷ vế — theo độ rộng nhà
                b.SB = 260; b.SGap = b.SKind == 3 ? 100 : 150; b.SLand = Math.Max(b.SW, 900);
                FreeStairSize(b, o, FreeMaxH(e), out var wp, out var hp);
                b.X0 = cx - wp / 2; b.X1 = cx + wp / 2;
                b.Y0 = cy - hp / 2; b.Y1 = cy + hp / 2;
                // Clamped before the exact stair outline is measured, so FreeStairBox starts from
                // a position inside the house. It is clamped again afterwards on the common path.
                FreeClamp(b, o);
                FreeStairBox(b, o, FreeMaxH(e), false);  // đo đúng chiều pL/giếng của thang
            }
            else
            {
                // An unknown module code returns null with FreeAddWhy cleared, so callers can tell
                // it apart from a "no room" failure.
                var md = FreeModules.FirstOrDefault(x => x[0] == code); if (md == null) { FreeAddWhy = null; return null; }
                b.Kind = code;
                double bw = double.Parse(md[2], CultureInfo.InvariantCulture), bh = double.Parse(md[3], CultureInfo.InvariantCulture);
                b.X0 = cx - bw / 2; b.X1 = cx + bw / 2;
                b.Y0 = cy - bh / 2; b.Y1 = cy + bh / 2;
            }
            // The Id is taken before copies are made, so the source part has the lowest Id in its
            // group and that Id becomes the Link value.
            FreeClamp(b, o); b.Id = e.Next++;
            var linkedNew = FreeLinked(b.Kind);
            if (linkedNew) { FreeFitLinked(e, floor, b); }
            else FreeFitAgainst(o, b, FreeFloorObs(e, floor, b), true);
            // cụm liên tầng: Link = Id của phần gốc, nhân bản lên mọi tầng
            if (linkedNew) b.Link = b.Id;
            // A single room is added only to its own floor. A linked group gets a clone with a
            // fresh Id on every floor, all already placed by FreeFitLinked.
            for (int ki = 0; ki < e.Floors.Count; ki++)
                if (ki == floor || b.Link != 0)
                {
                    var c = ki == floor ? b : b.Clone();
                    if (ki != floor) c.Id = e.Next++;
                    e.Floors[ki].Boxes.Add(c);
                }
            // Snapping runs after the box is inserted, so FreeSnapNew ignores b itself. The fit is
            // run again because snapping may slide b back into a neighbour.
            if (b.Link == 0) { FreeSnapNew(e, floor, b, 600); FreeFitAgainst(o, b, FreeFloorObs(e, floor, b), true); }
            // A linked group cuts the neighbouring single rooms on every floor. A single room
            // trims itself instead, in mode 0.
            if (b.Link != 0) FreeCarve(e, b); else FreeResolve(e, floor, b, 0);
            var ov = b.Link == 0 ? FreeOverlap(e, floor, b) : null;
            if (ov != null)
            {
                // The box is removed again, so a failed add leaves the floor unchanged apart from
                // the consumed Ids.
                e.Floors[floor].Boxes.Remove(b); FreeAddWhy = "Không còn chỗ trống cho " + FreeName(code) + " ở tầng này (chỗ thả đã có " + FreeName(ov.Kind) + ") — thu nhỏ / dời phòng bên cạnh cho có chỗ trống rồi thả lại."; return null;
            }
            return b;
        }

        // Bậc tiền sảnh: SỐ bậc (150/bậc, tối thiểu 1) + HỘP vệt bậc trước cửa chính.
        // Trả false nếu không vẽ.
        public static bool FreeFrontSteps(PgPlan p, double ground, out int n, out double x0,
            out double y0, out double x1, out double y1)
        {
            n = 0; x0 = y0 = x1 = y1 = 0;
            // Steps are drawn only when the ground is at least 30 below floor level.
            if (p == null || p.Floors.Count == 0 || ground > -30) { return false; }
            // One step per 150 of drop, with at least 1. For example, ground -450 gives 3 steps,
            // and the steps run 3×300 = 900 outward from the wall face.
            n = Math.Max(1, (int)Math.Round(-ground / 150));
            var f0 = p.Floors[0];
            // Only openings at floor level are used. Those above -50 are tried first, then wider
            // ones. The first candidate that yields a run of at least 600 is returned.
            var fso = f0.Opens.Where(fn => fn.Ground >= -30).OrderByDescending(fn => fn.Ground > -50)
                .ThenByDescending(fn => fn.Width);
            using (var e = fso.GetEnumerator())
                while (e.MoveNext())
                {
                    var fq = e.Current;
                    double wf = fq.WallT > 0 ? fq.WallT : f0.Walls.Select(w => w.T).DefaultIfEmpty(220).Max();
                    y0 = fq.Y - wf / 2; y1 = y0 - n * 300;
                    x0 = Math.Max(0, fq.X - fq.Width / 2 - 300); x1 = Math.Min(p.W, fq.X + fq.Width / 2 + 300);
                    // có ô sảnh trước cửa thì bậc lấy theo ô đó
                    var f1 = f0.Cells.FirstOrDefault(t => t.Type == 1 && t.Y0 < t.Y1
                        && (t.X1 - t.X0) * (t.Y1 - t.Y0) > 50 * 30000.0
                        && t.X0 <= fq.X && t.X1 >= fq.X);
                    // A type-1 cell larger than 1.5 m² that covers the door's X replaces the span
                    // and start line derived from the door.
                    if (f1 != null) { y0 = f1.Y0; y1 = y0 - n * 300; x0 = f1.X0; x1 = f1.X1; }
                    if (x1 - x0 >= 600)
                    {
                        return true;
                    }
                }
            return false;
        }

        // ========= Mặt bằng tự do — độ trùng =========

        // Phòng khác (ngoài cụm) chồng lên b quá MissTerr theo cả hai chiều.
        public static PgBox FreeOverlap(PgFree e, int k, PgBox b)
        {
            if (e == null || k < 0 || k >= e.Floors.Count) { return null; }
            return e.Floors[k].Boxes.FirstOrDefault(q => q != b && (b.Link == 0 || q.Link != b.Link)
                && OvX(q, b) > MissTerr && OvY(q, b) > MissTerr);
        }
        public static List<PgBox[]> FreeOverlaps(PgFree e, int k)
        {
            var ps = new List<PgBox[]>();
            if (e == null || k < 0 || k >= e.Floors.Count) { return ps; }
            var bs = e.Floors[k].Boxes;
            for (int i = 0; i < bs.Count; i++)
                for (int j = i + 1; j < bs.Count; j++)
                    if ((bs[i].Link == 0 || bs[i].Link != bs[j].Link)
                        && OvX(bs[i], bs[j]) > MissTerr && OvY(bs[i], bs[j]) > MissTerr)
                        ps.Add(new[] { bs[i], bs[j] });
            return ps;
        }
        // Phòng đơn đang trùng: dời về chỗ trống gần nhất (trim: cho phép thu nhỏ).
        // Trả true khi hết trùng.
        public static bool FreeSettle(PgFree e, int k, PgBox b, bool trim)
        {
            if (b.Link != 0 || FreeOverlap(e, k, b) == null) { return true; }
            FreeFitAgainst(e.O, b, FreeFloorObs(e, k, b), trim);
            return FreeOverlap(e, k, b) == null;
        }
        // Chỗ ở đậu gọn: bám đúng cạnh vật cản/biên, chọn vị trí gần chỗ trỏ nhất; không có
        // thì (trim) cắt bớt phần trùng. Trả false khi hết cách.
        public static bool FreeFitAgainst(PgOpt o, PgBox b, List<PgBox> obs, bool trim)
        {
            if (obs == null || !obs.Any(q => Ov(q, b))) { return true; }
            double bx0 = b.X0, by0 = b.Y0, bw = b.X1 - b.X0, bh = b.Y1 - b.Y0;
            Func<double, double, bool> ok = (x0, y0) =>
            {
                // A half-millimetre slack on the house bounds keeps rounding from rejecting a box
                // that sits exactly on the outer wall line.
                if (x0 < -0.5 || y0 < -0.5 || x0 + bw > o.W + 0.5 || y0 + bh > o.D + 0.5) { return false; }
                var t = new PgBox { X0 = x0, Y0 = y0, X1 = x0 + bw, Y1 = y0 + bh };
                return !obs.Any(q => Ov(q, t));
            };
            // Ứng viên = mọi vị trí cạnh phòng bám cạnh vật cản (4 chiều) — lọc khả thi,
            // chọn gần chỗ trỏ nhất.
            var cands = new List<double[]>();
            var frontier = new List<double[]> { new[] { bx0, by0 } };
            // Two passes only. Pass 0 slides the box flush against each obstacle it hits. Pass 1
            // slides again from those spots, which handles a box pushed out of one room straight
            // into another. Candidates are clamped into the house, so a clamped spot may still
            // overlap and is filtered by ok.
            for (int pass = 0; pass < 2; pass++)
            {
                // pass 1: bám tiếp các cạnh vừa phát hiện
                var next2 = new List<double[]>();
                foreach (var fp in frontier)
                {
                    var t = new PgBox { X0 = fp[0], Y0 = fp[1], X1 = fp[0] + bw, Y1 = fp[1] + bh };
                    foreach (var q in obs.Where(q => Ov(q, t)))
                        foreach (var v in new[] { new[] { q.X0 - bw, fp[1] }, new[] { q.X1, fp[1] }, new[] { fp[0], q.Y0 - bh }, new[] { fp[0], q.Y1 } })
                        {
                            var v0 = Math.Max(0, Math.Min(o.W - bw, v[0])); var v1 = Math.Max(0, Math.Min(o.D - bh, v[1]));
                            cands.Add(new[] { v0, v1 }); next2.Add(new[] { v0, v1 });
                        }
                }
                frontier = next2;
            }
            double bd = double.MaxValue; double rx = 0, ry = 0;
            foreach (var c in cands)
                if (ok(c[0], c[1]))
                {
                    // Manhattan distance from the original corner decides the winner. On a tie the
                    // earlier candidate stays, because the comparison is strict.
                    double dd = Math.Abs(c[0] - bx0) + Math.Abs(c[1] - by0);
                    if (dd < bd) { bd = dd; rx = c[0]; ry = c[1]; }
                }
            if (bd < double.MaxValue) { b.X0 = rx; b.X1 = rx + bw; b.Y0 = ry; b.Y1 = ry + bh; return true; }
            // không vị trí nào chứa nguyên khối → cắt phần trùng ở mỗi ứng viên,
            // giữ phần còn lại (≥300mm mỗi cạnh)
            if (!trim) { return false; }
            var subs = new List<PgBox>();
            foreach (var c in cands)
            {
                var t = new PgBox { X0 = c[0], Y0 = c[1], X1 = c[0] + bw, Y1 = c[1] + bh };
                // At most four cuts per candidate, one per side. The loop stops as soon as a cut
                // would leave a side under 300 mm.
                for (int r = 0; r < 4; r++) { var q = obs.FirstOrDefault(z => Ov(z, t)); if (q == null || !CutAway(t, q)) { break; } }
                if (!obs.Any(q => Ov(q, t)) && t.X1 - t.X0 >= 300 && t.Y1 - t.Y0 >= 300) { subs.Add(t); }
            }
            if (subs.Count > 0)
            {
                // vùng gần lớn nhất (≥85%), hoà thì gần chỗ trỏ nhất
                double amax = subs.Max(t => (t.X1 - t.X0) * (t.Y1 - t.Y0));
                double cx0 = bx0 + bw / 2, cy0 = by0 + bh / 2;
                // Area wins before distance. With amax 4,000,000, any piece of at least 3,400,000
                // qualifies, and the one whose centre is nearest the original centre is taken.
                var bt = subs.Where(t => (t.X1 - t.X0) * (t.Y1 - t.Y0) >= 0.85 * amax)
                    .OrderBy(t => Math.Abs((t.X0 + t.X1) / 2 - cx0) + Math.Abs((t.Y0 + t.Y1) / 2 - cy0)).First();
                b.X0 = bt.X0; b.X1 = bt.X1; b.Y0 = bt.Y0; b.Y1 = bt.Y1; return true;
            }
            // mọi ứng viên đều hỏng → cắt tại chỗ
            foreach (var q in obs.Where(q => Ov(q, b)).ToList()) { CutAway(b, q); }
            return !obs.Any(q => Ov(q, b));
        }
        // Vật cản đồ án: cụm cùng Link coi như 1 (cụm dời cả khối, không đẩy nhau)
        private static List<PgBox> FreeFloorObs(PgFree e, int k, PgBox b)
        {
            // Slivers under 50 mm are ignored as obstacles.
            return e.Floors[k].Boxes.Where(q => q != b && (b.Link == 0 || q.Link != b.Link)
                && q.X1 - q.X0 >= 50 && q.Y1 - q.Y0 >= 50).ToList();
        }
        // Cụm liên tầng đậu gọn: thử né mọi phòng ở mọi tầng, không được thì chỉ né phòng
        // tầng k + phòng khoá. Dời cả cụm theo b. Trả true khi có dời.
        public static bool FreeFitLinked(PgFree e, int k, PgBox b)
        {
            // The group collects every part with b's Link on all floors. It contains only b when b
            // is still unlinked.
            var grp = e.Floors.SelectMany(f => f.Boxes).Where(q => q == b || b.Link != 0 && q.Link == b.Link).ToList();
            if (!grp.Contains(b)) { grp.Add(b); }
            double ox = b.X0, oy = b.Y0;
            // The first try avoids every room on every floor. If no spot fits, the second try
            // avoids only rooms on floor k and locked rooms. Trimming is never allowed here, so
            // the group keeps its size.
            foreach (var all in new[] { true, false })
            {
                var obs = new List<PgBox>();
                for (int j = 0; j < e.Floors.Count; j++)
                    obs.AddRange(e.Floors[j].Boxes.Where(q => !grp.Contains(q) && (j == k || all || q.Lock)
                        && q.X1 - q.X0 >= 50 && q.Y1 - q.Y0 >= 50));
                if (!obs.Any(q => Ov(q, b)) || FreeFitAgainst(e.O, b, obs, false)) { break; }
            }
            double dx = b.X0 - ox, dy = b.Y0 - oy;
            if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5) { return false; }
            // Only b was moved by the fit. The other parts follow by the same offset, which keeps
            // them aligned across floors.
            foreach (var q in grp)
                if (q != b) { q.X0 += dx; q.X1 += dx; q.Y0 += dy; q.Y1 += dy; }
            return true;
        }
        // Giữ phòng trong mặt nhà (thu lại nếu lớn hơn nhà)
        public static void FreeClamp(PgBox b, PgOpt o)
        {
            // A box larger than the house shrinks to the house size and then slides inside. Its
            // width and height never go below zero only if it started with X1 ≥ X0.
            double w = Math.Min(b.X1 - b.X0, o.W), h = Math.Min(b.Y1 - b.Y0, o.D);
            double x = Math.Max(0, Math.Min(o.W - w, b.X0)), y = Math.Max(0, Math.Min(o.D - h, b.Y0));
            b.X0 = x; b.X1 = x + w; b.Y0 = y; b.Y1 = y + h;
        }
        private static double OvX(PgBox a, PgBox b) { return Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0); }
        private static double OvY(PgBox a, PgBox b) { return Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0); }
        /// <summary>
        /// Overlap test with a 1 mm tolerance on each axis, so boxes that only touch edge to edge
        /// never count as overlapping.
        /// </summary>
        private static bool Ov(PgBox a, PgBox b) { return OvX(a, b) > 1 && OvY(a, b) > 1; }
        // Cắt a khỏi b theo chiều trùng ít trước; phần còn lại phải ≥300mm mỗi cạnh
        private static bool CutAway(PgBox a, PgBox b)
        {
            double ox = OvX(a, b), oy = OvY(a, b);
            for (int pass = 0; pass < 2; pass++)
            {
                // The axis with the smaller overlap is cut first, so less area is lost. The other
                // axis is tried only if the first cut leaves a side under 300 mm.
                bool cutX = pass == 0 ? ox <= oy : ox > oy;
                double x0 = a.X0, x1 = a.X1, y0 = a.Y0, y1 = a.Y1;
                if (cutX)
                {
                    // The side of b that a keeps is chosen by comparing centres. For example, a
                    // spanning 0..2000 and b spanning 1500..3000 gives a new span of 0..1500.
                    if ((a.X0 + a.X1) / 2 < (b.X0 + b.X1) / 2) { x1 = b.X0; } else { x0 = b.X1; }
                }
                else if ((a.Y0 + a.Y1) / 2 < (b.Y0 + b.Y1) / 2) { y1 = b.Y0; }
                else { y0 = b.Y1; }
                if (x1 - x0 >= 300 && y1 - y0 >= 300) { a.X0 = x0; a.X1 = x1; a.Y0 = y0; a.Y1 = y1; return true; }
            }
            return false;
        }
        // Khử trùng quanh b. mode 0: b tự cắt; mode 1: b tự đẩy ra; mode 2: phòng bên bị
        // cắt (không cắt được thì bỏ).
        public static void FreeResolve(PgFree e, int k, PgBox b, int mode)
        {
            var o = e.O;
            var others = e.Floors[k].Boxes.Where(q => q != b && (b.Link == 0 || q.Link != b.Link)).ToList();
            if (mode == 2)
            {
                foreach (var h in others.Where(q => Ov(q, b)).ToList())
                    if (h.Link == 0 && !CutAway(h, b)) { e.Floors[k].Boxes.Remove(h); }
                return;
            }
            // Capped at eight rounds, so shifts that push b back and forth between two rooms
            // cannot loop forever. The largest overlap is handled first each round.
            for (int it = 0; it < 8; it++)
            {
                var j = others.Where(x => Ov(x, b)).OrderByDescending(x => OvX(x, b) * OvY(x, b)).FirstOrDefault();
                if (j == null) { return; }
                if (mode == 0)
                {
                    if (!CutAway(b, j)) { return; }
                }
                else
                {
                    double ox = OvX(b, j), oy = OvY(b, j);
                    if (ox <= oy)
                    {
                        // The box is pushed away from j by the full overlap on the cheaper axis.
                        // FreeClamp afterwards can pull it back into overlap at the house edge.
                        double dx = (b.X0 + b.X1) / 2 < (j.X0 + j.X1) / 2 ? -ox : ox;
                        b.X0 += dx; b.X1 += dx;
                    }
                    else
                    {
                        double dy = (b.Y0 + b.Y1) / 2 < (j.Y0 + j.Y1) / 2 ? -oy : oy;
                        b.Y0 += dy; b.Y1 += dy;
                    }
                    FreeClamp(b, o);
                }
            }
        }
        // Hút cạnh phòng mới về cạnh nhà / cạnh phòng khác gần nhất (trong khoảng tol)
        public static void FreeSnapNew(PgFree e, int k, PgBox b, double tol)
        {
            var svs = new List<double> { 0, e.O.W }; var shs = new List<double> { 0, e.O.D };
            foreach (var q in e.Floors[k].Boxes)
                if (q != b)
                {
                    svs.Add(q.X0); svs.Add(q.X1);
                    shs.Add(q.Y0); shs.Add(q.Y1);
                }
            // Starting the best distance at tol+1 means "no snap". An edge only moves if some line
            // lies within tol. X and Y snap independently, and each uses the single nearest line.
            double ax = 0, bx = tol + 1, ay = 0, by = tol + 1;
            foreach (var sv in svs) foreach (var v in new[] { b.X0, b.X1 })
                    if (Math.Abs(sv - v) < bx) { bx = Math.Abs(sv - v); ax = sv - v; }
            foreach (var sh in shs) foreach (var v in new[] { b.Y0, b.Y1 })
                    if (Math.Abs(sh - v) < by) { by = Math.Abs(sh - v); ay = sh - v; }
            if (bx <= tol) { b.X0 += ax; b.X1 += ax; }
            if (by <= tol) { b.Y0 += ay; b.Y1 += ay; }
            FreeClamp(b, e.O);
        }

        public static void FreeCarve(PgFree e, PgBox b)
        {
            for (int i = 0; i < e.Floors.Count; i++)
            {
                PgBox q = b.Link == 0 ? (e.Floors[i].Boxes.Contains(b) ? b : null)
                    : e.Floors[i].Boxes.FirstOrDefault(x => x.Link == b.Link);
                if (q != null) { FreeResolve(e, i, q, 2); }
            }
        }

        // Giới hạn khoảng kéo cạnh (edge: 1 trái, 2 phải, 4 dưới, 8 trên) tới phòng bên
        // cùng tầng.
        public static void FreeLimit(PgFree e, int k, PgBox b, int edge, ref double x0, ref double y0, ref double x1, ref double y1)
        {
            foreach (var q in e.Floors[k].Boxes)
                if (q != b && (b.Link == 0 || q.Link != b.Link))
                {
                    bool ovy = Math.Min(y1, q.Y1) - Math.Max(y0, q.Y0) > 1; // chia cột
                    bool ovx = Math.Min(x1, q.X1) - Math.Max(x0, q.X0) > 1; // chia dải
                    // Each dragged edge stops at the nearest neighbour that lies beyond the box's
                    // current edge and shares its column or band. The 1 mm slack lets an edge that
                    // already touches a neighbour keep that neighbour as the limit.
                    if ((edge & 2) != 0 && ovy && q.X0 >= b.X1 - 1 && x1 > q.X0) { x1 = q.X0; }
                    if ((edge & 1) != 0 && ovy && q.X1 <= b.X0 + 1 && x0 < q.X1) { x0 = q.X1; }
                    if ((edge & 8) != 0 && ovx && q.Y0 >= b.Y1 - 1 && y1 > q.Y0) { y1 = q.Y0; }
                    if ((edge & 4) != 0 && ovx && q.Y1 <= b.Y0 + 1 && y0 < q.Y1) { y0 = q.Y1; }
                }
        }

        // Mọi phần của cụm (Link khác 0) ở mọi tầng; phòng đơn thì chỉ chính nó
        public static IEnumerable<PgBox> FreeLinkedBoxes(PgFree e, PgBox b)
        {
            return b.Link == 0 ? new[] { b } : e.Floors.SelectMany(f => f.Boxes).Where(x => x.Link == b.Link);
        }

        // Lùi mép: tường ngoài (To) khi chạm biên nhà, nửa tường trong (Ti/2) khi không
        private static double Inset(double v, double lo, double hi, PgOpt o, bool low)
        {
            // An edge lying within 1 mm of the house boundary loses a full outer wall. Any other
            // edge loses half an inner wall, which it shares with the room beside it.
            return Math.Abs(v - (low ? lo : hi)) < 1 ? o.To : o.Ti / 2;
        }
        // Lòng thông thuỷ của phòng
        public static void FreeInner(PgBox b, PgOpt o, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = b.X0 + Inset(b.X0, 0, o.W, o, true);
            x1 = b.X1 - Inset(b.X1, 0, o.W, o, false);
            y0 = b.Y0 + Inset(b.Y0, 0, o.D, o, true);
            y1 = b.Y1 - Inset(b.Y1, 0, o.D, o, false);
        }
        private static StairP FreeStairP(PgBox b, double h, int view)
        {
            var sp = new StairP
            {
                Kind = b.SKind, Turn = b.STurn, Dir = b.SMir ? 1 : 0, H = h, N = FreeStairN(b, h),
                W = b.SW, B = b.SB, Land = b.SLand, Gap = b.SGap, View = view,
                Draw = 0, Dim = false, Num = false, Lvl = false
            };
            if (sp.Kind == 5)
            {
                // thang máy: lòng giếng = phủ bì trừ 2 lớp tường
                sp.LiftT = 110;
                // The shaft clear size is the outer size minus two 110 walls, but never below
                // MissTho.
                sp.LiftW = Math.Max(MissTho, b.SLiftW - 2 * sp.LiftT);
                sp.LiftD = Math.Max(MissTho, b.SLiftD - 2 * sp.LiftT);
                sp.Pit = Math.Max(0, b.SPit);
            }
            if (sp.Kind == 6)
            {
                sp.R = Math.Max(900, b.SW + 300);
                sp.R0 = 150;
            }
            if (sp.Turn == 1)
            {
                int k180 = FreeK180(b);
                if (k180 > 0) { sp.K180 = k180; }
            }
            return sp;
        }
        // Số bậc ở chiếu quay 180° (3..12), 0 = mặc định
        public static int FreeK180(PgBox b)
        {
            if (b == null || b.More == null || !b.More.TryGetValue("SK180", out object v) || v == null) { return 0; }
            // A stored value is rounded and kept in 3..12. Anything that cannot be converted gives
            // 0, which means the default.
            try { return Math.Max(3, Math.Min(12, (int)Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture)))); }
            catch { return 0; }
        }
        public static void FreeSetK180(PgBox b, int k)
        {
            var m = b.More != null ? new Dictionary<string, object>(b.More) : new Dictionary<string, object>();
            if (k > 0) { m["SK180"] = (double)k; } else { m.Remove("SK180"); }
            // More becomes null when it empties. A new dictionary is always assigned, so a shared
            // original map is left untouched.
            b.More = m.Count > 0 ? m : null;
        }
        // Phòng dưới gầm thang ("KIND:x0,y0,x1,y1;..."), null nếu không có
        public static string FreeUnder(PgBox b)
        {
            if (b == null || b.More == null || !b.More.TryGetValue("SUND", out object v) || v == null) { return null; }
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            return !string.IsNullOrEmpty(s) ? s : null;
        }
        public static void FreeSetUnder(PgBox b, string spec)
        {
            var m = b.More != null ? new Dictionary<string, object>(b.More) : new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(spec)) { m["SUND"] = spec; } else { m.Remove("SUND"); }
            b.More = m.Count > 0 ? m : null;
        }
        // Các ô WC/KHO dưới gầm thang quy về khung r (x0,y0,x1,y1); bỏ ô dưới 300mm
        private static List<KeyValuePair<string, double[]>> FreeUnderRects(PgBox b, double[] r)
        {
            var res = new List<KeyValuePair<string, double[]>>();
            string spec = FreeUnder(b);
            if (spec == null) { return res; }
            double bw = b.X1 - b.X0, bh = b.Y1 - b.Y0;
            Func<double, double, double, double, double> map = (u, full, lo, hi) =>
                u < 1 ? lo : Math.Abs(u - full) < 1 ? hi : Math.Max(lo, Math.Min(hi, lo + u));
            foreach (var part in spec.Split(';'))
            {
                int ci = part.IndexOf(':');
                // Parts with no kind before the colon, with a kind other than WC or KHO, or
                // without exactly four numbers are skipped silently.
                if (ci <= 0) { continue; }
                string kind = part.Substring(0, ci).Trim().ToUpperInvariant();
                if (kind != "WC" && kind != "KHO") { continue; }
                var ps = part.Substring(ci + 1).Split(',');
                var v = new double[4];
                bool ok = ps.Length == 4;
                for (int s = 0; ok && s < 4; s++)
                    ok = double.TryParse(ps[s], NumberStyles.Float, CultureInfo.InvariantCulture, out v[s]);
                if (!ok) { continue; }
                double x0 = map(Math.Min(v[0], v[2]), bw, r[0], r[2]);
                double x1 = map(Math.Max(v[0], v[2]), bw, r[0], r[2]);
                double y0 = map(Math.Min(v[1], v[3]), bh, r[1], r[3]);
                double y1 = map(Math.Max(v[1], v[3]), bh, r[1], r[3]);
                if (x1 - x0 >= 300 && y1 - y0 >= 300)
                    res.Add(new KeyValuePair<string, double[]>(kind, new[] { x0, y0, x1, y1 }));
            }
            return res;
        }
    }
}
