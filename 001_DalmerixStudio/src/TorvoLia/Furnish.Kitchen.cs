/*
 * Plans kitchen layouts for a room, counts unreachable targets on a grid, and provides small
 * sofa-spec helpers. Kitchen builds I-shaped runs along each wall's free bands and L-shaped runs
 * over two adjacent walls. For each run it tries appliance size tiers from largest down, fridge
 * end positions, and every pairing of sink and hob candidate positions, scores each layout and
 * hands the list to Top. Unreached flood-fills a grid from start rectangles and reuses static
 * buffers across calls. PropNum reads a numeric key=value from a spec's property text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    public static partial class Furnish
    {
        // Trả "số tập tiêu không đi tới được": flood-fill BFS trên mạng 50mm; ubase chỉ dựng lại khi inm
        // đổi tham chiếu.
        static int Unreached(Room r, bool[,] inm, List<R2> solid, List<R2> starts, List<R2> targets, double walk)
        {
            int nu = inm.GetLength(0), nv = inm.GetLength(1);
            if (nu == 0 || nv == 0 || starts.Count == 0) return 0;
            int n = nu * nv, z = nv + 1;
            // The static buffers grow only when too small, and are reused by every call. After a
            // reallocation, ubaseOf is cleared so that the fresh ubase is rebuilt from inm.
            if (ubad == null || ubad.Length < n) { ubase = new bool[n]; ubad = new bool[n]; useen = new bool[n]; uq = new int[n]; ubaseOf = null; }
            if (usum == null || usum.Length < (nu + 1) * z) usum = new int[(nu + 1) * z];
            bool[] bad = ubad, seen = useen;
            int[] sum = usum, q = uq;
            if (ubaseOf != inm) { for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) ubase[i * nv + j] = !inm[i, j]; ubaseOf = inm; }
            Array.Copy(ubase, bad, n);
            // Maps a box to inclusive index ranges of the cells i whose r.U0 + (i + 0.5)·RG lies
            // strictly inside the box, clamped to the grid. For example, U0 offset 2.3·RG gives 2,
            // but 2.5·RG gives 3. A box too small to contain a cell centre yields an empty range
            // (low > high), so the loops that use it do nothing.
            Func<R2, int[]> rg = b => new[] {
                Math.Max(0, (int)Math.Floor((b.U0 - r.U0) / RG - .5) + 1), Math.Min(nu - 1, (int)Math.Ceiling((b.U1 - r.U0) / RG - .5) - 1),
                Math.Max(0, (int)Math.Floor((b.V0 - r.V0) / RG - .5) + 1), Math.Min(nv - 1, (int)Math.Ceiling((b.V1 - r.V0) / RG - .5) - 1) };
            foreach (var b in solid)
            { var g = rg(b); for (int i = g[0]; i <= g[1]; i++) for (int j = g[2]; j <= g[3]; j++) bad[i * nv + j] = true; }
            // Builds a 2D prefix count of bad cells with stride z = nv + 1 and a zero first row
            // and column, so sum[(i+1)·z + j+1] is the number of bad cells in rows 0..i and
            // columns 0..j.
            for (int j = 0; j < z; j++) sum[j] = 0;
            for (int i = 0; i < nu; i++)
            {
                int acc = 0, pe = i * z, re = (i + 1) * z, row = i * nv;
                sum[re] = 0;
                for (int j = 0; j < nv; j++) { if (bad[row + j]) acc++; sum[re + j + 1] = sum[pe + j + 1] + acc; }
            }
            // Example: walk 900 with RG 50 gives round(9) = 9, so halo is 8. Any walk under 1.5·RG
            // gives halo 0.
            int halo = Math.Max(1, (int)Math.Round(walk / 2 / RG)) - 1;
            Array.Clear(seen, 0, n);
            int head = 0, tail = 0;
            // Only targets that cover at least one cell are tracked for early exit. Targets with
            // empty ranges are still counted as unreached in the final scan.
            var tg = targets.Select(rg).Where(g => g[0] <= g[1] && g[2] <= g[3]).ToList();
            var thit = new bool[tg.Count]; int tleft = tg.Count;
            // A cell is marked seen before it is queued, so each cell enters the queue at most
            // once and q of size n cannot overflow.
            Action<int, int> addq = (i, j) =>
            {
                seen[i * nv + j] = true;
                q[tail++] = i * nv + j;
                for (int t = 0; t < tg.Count; t++)
                    if (!thit[t] && i >= tg[t][0] && i <= tg[t][1] && j >= tg[t][2] && j <= tg[t][3])
                    { thit[t] = true; tleft--; }
            };
            foreach (var b in starts)
            {
                var g = rg(b);
                for (int i = g[0]; i <= g[1]; i++) for (int j = g[2]; j <= g[3]; j++)
                        if (!seen[i * nv + j] && UOk(sum, z, nu, nv, halo, i, j)) addq.Invoke(i, j);
            }
            // The search stops as soon as every tracked target has been touched, without draining
            // the queue.
            while (head < tail && tleft > 0)
            {
                int c = q[head++]; int i = c / nv, j = c % nv;
                if (i + 1 < nu && !seen[c + nv] && UOk(sum, z, nu, nv, halo, i + 1, j)) addq.Invoke(i + 1, j);
                if (i > 0 && !seen[c - nv] && UOk(sum, z, nu, nv, halo, i - 1, j)) addq.Invoke(i - 1, j);
                if (j + 1 < nv && !seen[c + 1] && UOk(sum, z, nu, nv, halo, i, j + 1)) addq.Invoke(i, j + 1);
                if (j > 0 && !seen[c - 1] && UOk(sum, z, nu, nv, halo, i, j - 1)) addq.Invoke(i, j - 1);
            }
            // Recounts over all targets using seen. A target is reached if any of its cells was
            // visited.
            int left = 0;
            foreach (var b in targets)
            {
                var g = rg(b);
                bool hit = false;
                for (int i = g[0]; i <= g[1] && !hit; i++) for (int j = g[2]; j <= g[3] && !hit; j++) hit = seen[i * nv + j];
                if (!hit) left++;
            }
            return left;
        }

        public static List<Layout> Kitchen(Database db, Room r, Opts o)
        {
            var outs = new List<Layout>();
            var doors = DoorZones(r);
            // Each spec list is sorted by ascending width, so tier indexes below pick wider
            // appliances for higher tiers.
            var sinks = LibSpecs(db, "CHAU_RUA").OrderBy(x => x.W).ToList();
            var hobs = LibSpecs(db, "BEP").OrderBy(x => x.W).ToList();
            var fridges = LibSpecs(db, "TU_LANH").OrderBy(x => x.W).ToList();
            if (sinks.Count == 0 || hobs.Count == 0) return outs;
            var mains = new List<List<double[]>>();
            for (int s = 0; s < 4; s++)
            {
                if (r.Across(s) < 1500) continue;
                // I-shape along one wall
                if (o.Shape != 2)
                    foreach (var b in FreeBand(r, s, DoorClear, false, RG))
                    {
                        // Runs are capped at 4200. A longer band yields one run at each end. For
                        // example, band 0..5000 gives runs 0..4200 and 800..5000.
                        double len = Math.Min(b[1] - b[0], 4200);
                        if (len >= 1800)
                        {
                            mains.Add(new List<double[]> { new[] { (double)s, b[0], b[0] + len } });
                            if (b[1] - len > b[0] + 1)
                                mains.Add(new List<double[]> { new[] { (double)s, b[1] - len, b[1] } });
                        }
                    }
                if (o.Shape == 1) continue;
                int n2 = (s + 1) % 4;
                if (r.Across(n2) < 1500) continue;
                // The L needs a band on wall s that reaches its far end and a band on the next
                // wall that starts at 0.
                var la = FreeBand(r, s, DoorClear, false, RG).FirstOrDefault(g => g[1] > r.Len(s) - 1);
                var lb = FreeBand(r, n2, DoorClear, false, RG).FirstOrDefault(g => g[0] < 1);
                if (la != null && lb != null)
                {
                    double la2 = Math.Min(la[1] - la[0], 3600), lb2 = Math.Min(lb[1] - lb[0], 3000);
                    if (la2 >= 1500 && lb2 >= 1500)
                        mains.Add(new List<double[]> { new[] { (double)s, r.Len(s) - la2, r.Len(s) }, new[] { (double)n2, DoorClear, lb2 } });
                }
            }
            foreach (var main in mains)
            {
                bool isL = main.Count == 2;
                double total = main.Sum(x => x[2] - x[1]);
                // Tier follows total run length: under 2400 gives 0, under 3600 gives 1, otherwise
                // 2. Rooms under 6 m² are capped at tier 1.
                int tier = total < 2400 ? 0 : total < 3600 ? 1 : 2;
                if (AreaM2(r) < 6) tier = Math.Min(tier, 1);
                for (int t = tier; t >= 0; t--)
                {
                    int p0 = outs.Count;
                    Spec tf = fridges.Count == 0 ? null : fridges[Math.Min(t, fridges.Count - 1)];
                    Spec cook = hobs[Math.Min(t, hobs.Count - 1)];
                    // The widest sink is used only for runs of 3200 or more at tier 1 or higher.
                    // Otherwise the narrowest sink is used.
                    Spec sink = (total >= 3200 && t >= 1) ? sinks[sinks.Count - 1] : sinks[0];
                    // [end, wallSide(0=low,1=high)]
                    var order = new List<int[]>();
                    // Each entry names a run index and an end: 0 is the low end, 1 is the high
                    // end. Without a fridge there is a single fridge-free option. For an L, the
                    // options are the low end of leg 0 and the high end of leg 1, the ends
                    // opposite where the two legs meet.
                    if (tf == null) order.Add(new int[] { -1, 0 });
                    else if (!isL) { order.Add(new int[] { 0, 0 }); order.Add(new int[] { 0, 1 }); }
                    else { order.Add(new int[] { 0, 0 }); order.Add(new int[] { 1, 1 }); }
                    foreach (var ordInfo in order)
                    {
                        // Copies the runs so that trimming for the fridge does not alter main for
                        // the next option.
                        var bm = main.Select(x => new[] { x[0], x[1], x[2] }).ToList();
                        Pl sp = null;
                        if (ordInfo[0] >= 0)
                        {
                            // Reserves fridge width plus 30 at the chosen end. For example, a 700
                            // fridge at the low end of 0..3000 is centred at 365, and the run
                            // becomes 730..3000.
                            var b = bm[ordInfo[0]]; double w = tf.W + 30; int bs = (int)b[0];
                            double c = ordInfo[1] == 0 ? b[1] + w / 2 : b[2] - w / 2;
                            sp = Place(r, tf, bs, c, 0);
                            if (ordInfo[1] == 0) b[1] += w; else b[2] -= w;
                            if (b[2] - b[1] < 900) continue;
                        }
                        var lays = bm.Select(g => Place(r, Param(db, "TUBEP", g[2] - g[1], DoorClear), (int)g[0], (g[1] + g[2]) / 2, 0)).ToList();
                        if (sp != null) lays.Add(sp);
                        // Rejects the option if any base cabinet or the fridge leaves the room or
                        // hits a door zone. The wall rectangle at 800 must also fit; 1065 and 900
                        // only affect the score.
                        if (lays.Any(p => !Inside(r, p.Box) || doors.Any(z => z.Hit(p.Box, 1)))) continue;
                        if (lays.Any(p => !Inside(r, WallRect(r, p.Side, p.T, p.S.W, p.S.D, 800)))) continue;
                        bool wallExact = lays.All(p => Inside(r, WallRect(r, p.Side, p.T, p.S.W, p.S.D, 1065)));
                        bool wallLoose = lays.All(p => Inside(r, WallRect(r, p.Side, p.T, p.S.W, p.S.D, 900)));
                        var cand = new List<double[]>();
                        for (int i = 0; i < bm.Count; i++)
                        {
                            var g = bm[i];
                            double a = g[1], b2 = g[2];
                            // On an L, the usable span of leg 0 stops DoorClear + RG before its
                            // end, and leg 1 starts no earlier than RG + 600.
                            if (isL && i == 0) b2 = Math.Min(b2, r.Len((int)g[0]) - DoorClear - RG);
                            if (isL && i == 1) a = Math.Max(a, RG + 600);
                            // Each run offers sink and hob positions at its quarter, half and
                            // three-quarter points, plus the centre of every window on that wall
                            // that overlaps the span.
                            foreach (var f in new[] { .25, .5, .75 }) cand.Add(new[] { (double)i, a + (b2 - a) * f, a, b2 });
                            foreach (var w in r.Ops.Where(x => x.Win && x.Side == (int)g[0] && x.T1 > a && x.T0 < b2))
                                cand.Add(new[] { (double)i, (w.T0 + w.T1) / 2, a, b2 });
                        }
                        foreach (var sc in cand)
                        {
                            foreach (var cc in cand)
                            {
                                // End clearance for the sink is 300 when the span allows sink
                                // width plus DoorClear, and RG otherwise. The narrower clearance
                                // costs 5 points.
                                double infs = sc[3] - sc[2] >= sink.W + DoorClear ? 300 : RG;
                                // Clamps the candidate so the sink keeps infs from both span ends.
                                // If the span is too short, the clamp returns the low bound and
                                // the pair is skipped just below.
                                double sink0 = Math.Max(sc[2] + sink.W / 2 + infs, Math.Min(sc[3] - sink.W / 2 - infs, sc[1]));
                                double ck0 = Math.Max(cc[2] + cook.W / 2 + 300, Math.Min(cc[3] - cook.W / 2 - 300, cc[1]));
                                if (sc[3] - sc[2] < sink.W + 2 * infs || cc[3] - cc[2] < cook.W + DoorClear)
                                    continue;
                                int si = (int)sc[0], ci2 = (int)cc[0];
                                // On the same run, sink and hob centres must be at least half
                                // their widths plus 400 apart. For example, an 800 sink and a 600
                                // hob need 1100.
                                if (si == ci2 && Math.Abs(sink0 - ck0) < (cook.W + sink.W) / 2 + 400) continue;
                                int su = (int)bm[si][0], cu = (int)bm[ci2][0];
                                var spl = Place(r, sink, su, sink0, RG);
                                var ckp = Place(r, cook, cu, ck0, 35);
                                double sc_ = 100 + (isL ? 6 : 0) + (wallExact ? 4 : wallLoose ? 0 : -6)
                                          + (infs < 300 ? -5 : 0)
                                          + ((sink0 - sc[2] - sink.W / 2 >= 457 && sc[3] - sink0 - sink.W / 2 >= 457) ? 3 : 0);
                                // ckWin is true when a window lies over the sink's span (+10).
                                // spWin is true when a window lies within 150 of the hob (−15).
                                bool ckWin = WinOn(r, su, sink0 - sink.W / 2, sink0 + sink.W / 2);
                                bool spWin = WinOn(r, cu, ck0 - cook.W / 2 - 150, ck0 + cook.W / 2 + 150);
                                if (ckWin) sc_ += 10;
                                if (spWin) sc_ -= 15;
                                if (DoorFacing(r, ckp.Box, cu)) sc_ -= 8;
                                if (Dist(spl.Box, ckp.Box) < DoorClear) sc_ -= 10;
                                List<Pl> pls;
                                if (sp != null)
                                {
                                    double tri = Dist(spl.Box, ckp.Box) + Dist(ckp.Box, sp.Box) + Dist(sp.Box, spl.Box);
                                    bool intri = new[] { Dist(spl.Box, ckp.Box), Dist(ckp.Box, sp.Box), Dist(sp.Box, spl.Box) }.All(v => v >= 1220 && v <= 2745);
                                    // With a fridge, a sink–hob–fridge perimeter within 7925
                                    // scores +8 if every side is 1220..2745, and +3 otherwise. A
                                    // longer perimeter scores −4.
                                    if (tri <= 7925 && intri) sc_ += 8; else if (tri <= 7925) sc_ += 3; else sc_ -= 4;
                                    var ew = DoorOnly(r).FirstOrDefault();
                                    // Closeness of the fridge to the first door from DoorOnly adds
                                    // up to 3, minus 1 per metre.
                                    if (ew != null) sc_ += 3 - Dist(sp.Box, ew) / 1000;
                                }
                                // Penalises sink–hob distance away from 1500. For example, 2500
                                // costs 2 points.
                                sc_ -= Math.Abs(Dist(spl.Box, ckp.Box) - 1500) / 500;
                                pls = new List<Pl>(lays); pls.Add(spl); pls.Add(ckp);
                                if (o.Upper)
                                {
                                    foreach (var bb in bm)
                                    {
                                        int s2 = (int)bb[0];
                                        // Splits each run into upper-cabinet pieces around windows
                                        // on that wall, widened by RG. Pieces under 300 are
                                        // dropped. For example, run 0..3000 with window 1000..1800
                                        // and RG 50 gives 0..950 and 1850..3000.
                                        var segs = new List<double[]> { new[] { bb[1], bb[2] } };
                                        foreach (var w in r.Ops.Where(x => x.Win && x.Side == s2))
                                        {
                                            var next = new List<double[]>();
                                            foreach (var g in segs)
                                            {
                                                if (w.T1 + RG <= g[0] || w.T0 - RG >= g[1]) { next.Add(g); continue; }
                                                if (w.T0 - RG > g[0]) next.Add(new[] { g[0], w.T0 - RG });
                                                if (w.T1 + RG < g[1]) next.Add(new[] { w.T1 + RG, g[1] });
                                            }
                                            segs = next;
                                        }
                                        foreach (var sg in segs.Where(g => g[1] - g[0] >= 300))
                                            pls.Add(Place(r, Param(db, "TUBEPTREN", sg[1] - sg[0], 350), s2, (sg[0] + sg[1]) / 2, 0));
                                    }
                                }
                                string desc = (isL ? "bếp chữ L (tường " + SideName((int)bm[0][0]) + " + " + SideName((int)bm[1][0]) + ")" : "bếp chữ I tường " + SideName((int)bm[0][0])) +
                                    ", dài " + Mm(bm.Sum(x => x[2] - x[1]) + (sp != null ? sp.S.W + 30 : 0)) +
                                    (ckWin ? ", chậu rửa dưới cửa sổ" : ", chậu rửa tường " + SideName(su)) +
                                    ", bếp nấu tường " + SideName(cu) +
                                    (sp != null ? ", tủ lạnh tường " + SideName(sp.Side) : "") +
                                    " (chậu " + Mm(sink.W) + ", bếp " + Mm(cook.W) + (sp != null ? ", tủ lạnh " + Mm(sp.S.W) : "") + ")";
                                outs.Add(new Layout { Items = pls, Score = sc_, Desc = desc });
                            }
                        }
                    }
                    // Stops at the highest tier that produced any layout, so smaller appliances
                    // are tried only when larger ones fit nowhere on this run.
                    if (outs.Count > p0) break;
                }
            }
            return Top(outs, o.Max);
        }

        /// <summary>
        /// Only keys SOFA_U and SOFA_L map to 'U' and 'L'. Every other key, including SOFA, gives
        /// 'I'.
        /// </summary>
        static char SofaKind(Spec s) => s.Key == "SOFA_U" ? 'U' : s.Key == "SOFA_L" ? 'L' : 'I';
        static double PropNum(Spec s, string key, double def)
        {
            // The property text is upper-cased before matching, so key must be upper case to
            // match. The key is inserted into the pattern unescaped. Only the first unsigned
            // number after key= is read; for example "W = 1200" gives 1200.
            var m = s.Props == null ? null : Regex.Match(Ids.Plain(s.Props).ToUpperInvariant(), key + @"\s*=\s*(\d+(?:\.\d+)?)");
            // Returns def when Props is null, the key is absent or the number fails to parse.
            return m != null && m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
        }
        public static List<Spec> SofaList(Database db)
        {
            // The result lists plain, L and U sofas, in that order of categories.
            var r = LibSpecs(db, "SOFA");
            r.AddRange(LibSpecs(db, "SOFA_L"));
            r.AddRange(LibSpecs(db, "SOFA_U"));
            return r;
        }
    }
}
