/*
 * Generates up to four typical row-house plan options from a PgOpt brief. TyInit checks the brief
 * first and derives shared geometry into a TyG. That geometry covers clear width, the stair or
 * lift core (via TyLiftCore and TyLiftStair), WC widths, and whether a WC fits under the stair
 * (via TyUnder). The first failed check sets g.Why, which Typo copies to TypoWhy. Typo then scans
 * core positions for each tried light-well width, fits upper floors and the ground floor with
 * TyFloor, and keeps the cheapest distinct candidates. It builds each one normal and mirrored,
 * checks it with PlanRules and ranks the results; the static fields TypoWhy, TypoHard,
 * TypoHardText and Debug are written as side effects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // Tạo phương án cho nhà ngang theo mẫu: lõi thang quay ngang (hoặc thang máy), WC/kho dưới thang (UNDER).
    public static partial class PlanGen
    {
        // Typo: tạo tối đa 4 phương án theo mẫu; TypoWhy ghi lý do khi không tạo được.
        public static List<PgPlan> Typo(PgOpt o0)
        {
            var list = new List<PgPlan>();
            // Cleared at the start so a reason from an earlier call is not reported; it is set
            // again only on the empty-result paths below.
            TypoWhy = null;
            var o = o0.Clone();
            var g = TyInit(o);
            if (g.Why != null) { TypoWhy = g.Why; return list; }
            // Các bề rộng giếng trời (gt) được thử
            var lws = new List<double>();
            lws.Add(0);
            // Nonzero well widths are tried only when Well is not 2 and the buildable depth YR−YF
            // is at least 15500 mm. For example, YF 3000 and YR 18000 give 15000, so only 0 is
            // tried.
            if (o.Well != 2 && g.YR - g.YF >= 15500)
            {
                lws.Add(LiftShaft);
                lws.Add(VWcrD);
            }
            // With Well 1 the zero width is dropped; if the depth test also failed, the list is
            // empty and the next line falls back to LiftShaft alone.
            if (o.Well == 1) lws.Remove(0);
            if (lws.Count == 0) lws.Add(LiftShaft);
            var cands = new List<TyCand>();
            // The core position cs starts at YF+2600 rounded up to 100 mm (YF 3050 gives 5650,
            // then 5700). It steps by 100 while core depth Sd, well width and a 2600 mm rear zone
            // still fit before YR.
            foreach (var lwv in lws)
                for (double cs = Math.Ceiling((g.YF + 2600) / 100) * 100; cs + g.Sd + lwv + 2600 <= g.YR; cs += 100)
                {
                    // Xếp các tầng trên trước; bỏ vị trí lõi nếu có tầng không xếp được
                    var upf = new List<List<TyB>>();
                    // A well adds a cost of 4 plus its width in metres, so a 2000 mm well starts
                    // at 6; no well starts at 0.
                    double cst = lwv > 0 ? 4 + lwv / 1000 : 0;
                    bool upOk = true;
                    // Upper floors are fitted first because they do not depend on the UNDER
                    // choice; one failure rejects this cs and well width.
                    for (int f = 1; f < o.Levels.Count && upOk; f++)
                    {
                        double fc;
                        var pf = TyFloor(g, f, cs, lwv, false, false, out fc);
                        if (pf == null)
                        {
                            upOk = false;
                            if (Debug != null && DebugOk)
                                Debug.Add("typo cs " + cs + " gt " + lwv + ": tang " + (f + 1) + " khong dung duoc");
                            break;
                        }
                        upf.Add(pf);
                        cst += fc;
                    }
                    if (!upOk) continue;
                    // When TyInit found that an under-stair WC fits, the ground floor is tried
                    // both with and without UNDER. Each success becomes its own candidate sharing
                    // the same upper-floor layouts.
                    foreach (bool un in g.Und ? new[] { true, false } : new[] { false })
                    {
                        double c0;
                        var p0 = TyFloor(g, 0, cs, lwv, false, un, out c0);
                        // Candidates whose summed floor cost reaches 5000 are dropped.
                        if (p0 == null || cst + c0 >= 5000) continue;
                        var cand = new TyCand { Cs = cs, Gt = lwv, Und = un, Cost = cst + c0 };
                        cand.Floors = new List<List<TyB>> { p0 };
                        cand.Floors.AddRange(upf);
                        cands.Add(cand);
                    }
                }
            if (cands.Count == 0) { TypoWhy = "không có vị trí lõi thang cho mọi tầng"; return list; }
            // Chọn tối đa 3 ứng viên rẻ nhất: bỏ trùng (cùng gt, cùng UNDER, lõi lệch < 600) và ứng viên đắt hơn rẻ nhất quá 60
            var sel = new List<TyCand>();
            foreach (var c in cands.OrderBy(c => c.Cost))
            {
                if (sel.Count >= 3) break;
                // Near-duplicates are skipped: same well, same UNDER and a core within 600 mm.
                // With cs 6000 chosen, 6500 is skipped but 6600 is kept.
                if (sel.Any(p => p.Gt == c.Gt && p.Und == c.Und && Math.Abs(p.Cs - c.Cs) < 600)) continue;
                // The order is ascending by cost, so once one candidate is more than 60 above the
                // cheapest, every later one is too.
                if (sel.Count > 0 && c.Cost > sel[0].Cost + 60) break;
                sel.Add(c);
            }
            // Dựng mỗi ứng viên theo 2 chiều (thường / gương); phương án còn lỗi cứng được ghi vào TypoHard
            var pass = new List<KeyValuePair<double, PgPlan>>();
            foreach (var c in sel)
                foreach (bool m in new[] { false, true })
                {
                    // Each selected candidate is built plain and mirrored; a null build is
                    // skipped.
                    var pc = TyBuild(g, c, m);
                    if (pc != null)
                    {
                        var im = PlanRules.Check(pc, o);
                        if (im.Count(h => h.Hard) > 0)
                        {
                            // Overwritten by every failing build, so these hold the hard issues of
                            // the last failing build.
                            TypoHard = im.Where(h => h.Hard).Select(h => h.Code).ToList();
                            TypoHardText = string.Join("; ", im.Where(h => h.Hard).Select(h => h.ToString()).ToArray());
                            if (Debug != null) Debug.Add("typo cs " + c.Cs + " gt " + c.Gt + (m ? " mir" : "") + ": " + TypoHardText);
                        }
                        else
                        {
                            // Score is candidate cost plus rule penalty, plus 0.5 when mirrored,
                            // so at equal cost the plain orientation ranks first.
                            double pe = c.Cost + PlanRules.Penalty(im, o) + (m ? 0.5 : 0);
                            pc.Score = pe; pass.Add(new KeyValuePair<double, PgPlan>(pe, pc));
                        }
                    }
                }
            list = pass.OrderBy(kv => kv.Key).Select(kv => kv.Value).Take(4).ToList();
            // Khi mọi phương án đều là thang UNDER thì thêm một phương án không UNDER để so sánh
            if (list.Count > 0 && list.All(p => p.Key.Contains("U")))
            {
                // Takes the best passing plan whose key lacks "U". If there is none, it builds the
                // cheapest non-UNDER candidate unmirrored and accepts it only without hard issues,
                // scored by its cost alone.
                var on = pass.OrderBy(kv => kv.Key).Select(kv => kv.Value).FirstOrDefault(p => !p.Key.Contains("U"));
                if (on == null)
                {
                    var ccn = cands.Where(c => !c.Und).OrderBy(c => c.Cost).FirstOrDefault();
                    var pcn = ccn != null ? TyBuild(g, ccn, false) : null;
                    if (pcn != null && PlanRules.Check(pcn, o).All(h => !h.Hard)) { pcn.Score = ccn.Cost; on = pcn; }
                }
                // The comparison plan replaces the fourth slot or is appended.
                if (on != null) { if (list.Count >= 4) list[3] = on; else list.Add(on); }
            }
            if (list.Count == 0) TypoWhy = "phương án theo mẫu còn lỗi quy tắc";
            return list;
        }
        private static TyG TyInit(PgOpt o)
        {
            // Checks run in order and return at the first failure, with g.Why set; callers test
            // Why before using any other field.
            var g = new TyG();
            g.O = o;
            g.W = o.W; g.D = o.D; g.To = o.To; g.Ti = o.Ti; g.Hw = o.Ti / 2;
            // Clear inner width: for W 5000 and To 200, N is 4600.
            g.N = o.W - 2 * o.To;
            if (o.House != 0) { g.Why = "biệt thự"; return g; }
            if (!o.Stair || o.Levels.Count < 2) { g.Why = "không có thang"; return g; }
            if (o.StairKind == 1 || o.StairKind == 2) { g.Why = "kiểu thang người dùng chọn"; return g; }
            // Lọt lòng cho phép 3,5–7,6 m
            if (g.N < 3500 || g.N > 7600) { g.Why = "lọt lòng " + g.N + " ngoài 3,5–7,6 m"; return g; }
            for (int li = 0; li < o.Levels.Count; li++)
            {
                var loi = o.Levels[li];
                // Three or more bedrooms are allowed on a level only when TyPairOk accepts it.
                if (loi.Beds >= 3 && !TyPairOk(g, loi)) { g.Why = "tầng " + (li + 1) + " có 3 phòng ngủ"; return g; }
                // Tầng 1: khách + bếp (+ 1 phòng ngủ)
                if (li == 0)
                {
                    // The ground floor must have a living room, no worship room and at most one
                    // bedroom.
                    if (loi.Beds > 1 || loi.Worship || !loi.Living) { g.Why = "tầng 1 không phải khách + bếp (+ 1 phòng ngủ)"; return g; }
                }
                // Tầng trên: không có khách / bếp
                if (li > 0) { if (loi.Living || loi.Kitchen) { g.Why = "tầng " + (li + 1) + " có khách / bếp"; return g; } }
                // Room count is bedrooms plus one each for worship and family.
                double sc = loi.Beds + (loi.Worship != false ? 1 : 0) + (loi.Family != false ? 1 : 0);
                // On upper non-Tum levels that TyPairOk does not accept, more than 3 rooms is
                // rejected, and exactly 3 needs Family. So 2 bedrooms plus worship fails, while 2
                // bedrooms plus family passes.
                if (li > 0 && !loi.Tum && !TyPairOk(g, loi)) if (sc > 3 || (sc == 3 && !loi.Family)) { g.Why = "tầng " + (li + 1) + " quá 2 phòng (3 phòng chỉ khi có sinh hoạt chung giữa nhà)"; return g; }
            }
            g.YF = o.Front;
            g.YR = o.D - o.Rear;
            if (g.YR - g.YF < VillaMinD) { g.Why = "nhà ngắn hơn 9 m"; return g; }
            var s1 = FreeNew(o);
            g.H = FreeMaxH(s1);
            g.Hs = FreeStairHs(s1);
            // With a lift, TyLiftCore fills the core fields and the stair-only steps below are
            // skipped.
            if (o.Lift) { TyLiftCore(g); return g; }
            // The side strip beside the stair is 900, 1000 or 1100 mm by clear width; Cx is where
            // the stair core starts. For N 4600, Lw is 1000.
            g.Lw = g.N < 4000 ? 900 : g.N < 5200 ? 1000 : 1100;
            g.Cx = o.To + g.Lw + g.Hw;
            var sw = g.N < 4300 ? 900.0 : g.N < 5500 ? 1000.0 : 1100.0;
            PgBox s = null;
            // The stair run width is tried first, then 100 mm narrower; for N 4600 that is 1000
            // and then 900.
            foreach (var sw2 in new[] { sw, sw - 100 }) { s = TyStair(g, sw2); if (s != null) break; }
            if (s == null) { g.Why = "thang quay ngang không vừa bề ngang lô"; return g; }
            g.Sd = s.Y1 - s.Y0; g.SW = s.SW; g.SB = s.SB; g.SLand = s.SLand; g.Turn = s.STurn;
            // The WC width is 45% of N rounded to 100 and clamped to 2200–2600; N 4600 gives 2070,
            // which becomes 2100 and then 2200. The next line then caps it so the neighbouring
            // room keeps at least 1200 mm.
            var vwc = Math.Max(2200, Math.Min(2600, Math.Round(g.N * 0.45 / 100) * 100));
            // WC 2,2–2,6 m, chừa tối thiểu 1,2 m cho phòng bên cạnh
            vwc = Math.Min(vwc, g.N - g.Ti - 1200);
            if (vwc < VWcrD) { g.Why = "không đủ bề ngang cho WC 2 m + phòng 1,2 m"; return g; }
            g.Wx = g.W - g.To - vwc - g.Hw;
            g.Bd = (g.N < 4500 ? 1600 : 1800) + g.Ti;
            // A probe stair box is placed at an arbitrary Y of 5000 only to test geometry. It is
            // mirrored when the computed start y is not below the end y, and Und records whether
            // TyUnder fits under it at ground-floor height.
            var b2 = new PgBox { Kind = "THANG", SKind = 3, STurn = g.Turn, SRot = 0, X0 = g.Cx, X1 = g.W, Y0 = 5000, Y1 = 5000 + g.Sd, SW = g.SW, SB = g.SB, SLand = g.SLand, SGap = 100 };
            FreeSetK180(b2, g.K180);
            var g2 = FreeStairGeo(b2, o, g.H, 1);
            if (!(g2.SY < g2.EY)) b2.SMir = true;
            g.Und = TyUnder(o, b2, FreeFloorH(s1, 0)) != null;
            return g;
        }
        // ----- THANG MAY (typo): duyệt tổ hợp ô thang máy × vế thang × sảnh, chọn độ lệch nhỏ nhất so với kích thước ưu tiên -----
        private static void TyLiftCore(TyG g)
        {
            // Pass 0 gives the lobby everything left after lift and run, with no side strip (xa
            // 0). Pass 1 runs only if pass 0 found nothing; it tries fixed lobby widths and leaves
            // a side strip of at least 1200. Scores get 4 points per 100 mm of lift deviation from
            // Ln and 1 per 50 mm of run deviation from 1000, plus lobby terms. For example, lw
            // 1600, Ln 1500 and n 950 score 5. A combination that does not beat the best score
            // skips the costly TyLiftStair call.
            var o = g.O;
            PgBox s = null;
            double sb = double.MaxValue, ox = 0, xaSel = 0;
            var Ln = g.N < 5600 ? 1500 : g.N < 6300 ? 1600 : 1700;
            for (int pa = 0; pa < 2; pa++) if (s == null)
                    foreach (double lw in new double[] { LiftShaft, 1600, VWcr, 1800 })
                        for (double n = 800; n <= 1200; n += 50)
                            foreach (double sx in (pa == 0 ? new[] { g.N - g.Ti - lw - n } : new double[] { 1200, 1300, 1400, LiftShaft, 1600 }))
                            {
                                double xa = (pa == 0 ? 0 : g.N - 2 * g.Ti - lw - n - sx);
                                if (sx < 1200 || sx > 1900) continue;
                                if (g.N >= 4000 && n < 850) continue; // nhà ≥4 m: vế thang không dưới 850
                                if (pa == 1 && xa < 1200) continue; // phần còn lại bên cạnh ≥1,2 m
                                double sc = Math.Abs(lw - Ln) / 100 * 4 + Math.Abs(n - 1000) / 50 + (pa == 0 ? (sx < LiftShaft ? (LiftShaft - sx) / 100 : 0) : Math.Abs(sx - 1400) / 100 + (xa > 2400 ? (xa - 2400) / 100 : 0));
                                if (sc >= sb) continue;
                                double cx = o.To + (xa > 0 ? xa + g.Ti : 0) + sx + g.Hw;
                                var cand = TyLiftStair(g, lw, n, cx);
                                // ox is the lobby width actually obtained, measured from the
                                // returned X0, which TyLiftStair may have moved left by up to 30
                                // mm.
                                if (cand != null) { s = cand; sb = sc; xaSel = xa; ox = s.X0 - g.Hw - o.To - (xa > 0 ? xa + g.Ti : 0); }
                            }
            if (s == null) { g.Why = "lõi thang máy + sảnh 1,2–2 m không vừa bề ngang lô (lọt lòng " + g.N + ")"; return; }
            g.Lift = true;
            g.LW = s.SLiftW; g.Lw = ox; g.Cx = s.X0;
            // Sx is the side-strip wall position, 0 when there is no strip.
            g.Sx = xaSel > 0 ? o.To + xaSel + g.Hw : 0;
            g.Sd = s.Y1 - s.Y0; g.SW = s.SW; g.SB = s.SB; g.SLand = s.SLand; g.Turn = s.STurn; g.K180 = 0;
            var wc = s.SLiftW + s.SW;
            // With a side strip the WC width equals lift plus run. Otherwise it is N−Ti−1200
            // capped at 3300, at least lift plus run, rounded to 10.
            var wSel = xaSel > 0 ? wc : Math.Round(Math.Max(Math.Min(g.N - g.Ti - 1200, 3300), wc) / 10.0) * 10.0;
            var rng = (xaSel > 0 ? 4200000.0 : 5000000.0) / wSel;
            // Depth comes from an area target divided by width, clamped to 1600–1800, plus Ti. For
            // wSel 2800 without a strip, 5000000/2800 is about 1786, so 1790 plus Ti.
            g.Bd = Math.Round(Math.Max(1600, Math.Min(1800, rng)) / 10.0) * 10 + g.Ti;
            g.Bd1 = Math.Round(Math.Max(1400, Math.Min(1800, 3600000.0 / wc)) / 10.0) * 10 + g.Ti;
            g.Wx = o.W - o.To - wSel - g.Hw;
            if (Debug != null) Debug.Add("typo thang may: ho " + g.LW + " ve " + g.SW + " turn " + g.Turn + " sanh " + g.Lw + " dai S " + xaSel + " loi " + g.Sd + " WC " + wSel);
        }
        // Lõi thang máy (typo): thang quay quanh ô thang máy, tối đa 3 cạnh ô
        private static PgBox TyLiftStair(TyG g, double L, double sw, double cx)
        {
            var o = g.O;
            // The stair is placed around a square lift shaft. Turn 0 is tried first, then turn 1;
            // a turn is rejected when, for any storey height, the runs cover more than three sides
            // or dn is 3.
            var s = new PgBox { Kind = "THANG", SKind = 5, STurn = 0, SRot = 0, X0 = cx, X1 = o.W, Y0 = 5000, Y1 = 9000, SW = sw, SB = 250, SLiftW = L, SLiftD = L, SGap = 100, SLand = 1000 };
            bool lok = false;
            foreach (int ttr in new[] { 0, 1 })
            {
                s.STurn = ttr; lok = true;
                foreach (double h in g.Hs)
                {
                    int dn;
                    if (FreeLiftRuns(s, h, out dn).Count > 3 || dn == 3) lok = false;
                }
                if (lok) break;
            }
            if (!lok) { if (Debug != null) Debug.Add("typo thang may ho " + L + " ve " + sw + ": qua 3 canh ho"); return null; }
            double ya, yb;
            FreeStairSize(s, o, g.H, out ya, out yb);
            // The box depth comes from the stair size, rounded up to 10 mm.
            s.Y1 = s.Y0 + Math.Ceiling(yb / 10) * 10;
            FreeStairBox(s, o, g.H, false);
            // If sizing pushed the box more than 30 mm left of cx, the combination fails; a
            // smaller shift is absorbed by clamping X0 to cx.
            if (s.X0 < cx - 30) return null;
            s.X0 = Math.Min(cx, s.X0); s.X1 = o.W;
            return s;
        }
        // Khoảng dưới thang (UNDER): đặt WC và kho dưới vế thang; null nếu không đủ chiều cao hoặc bề rộng.
        private static TyU TyUnder(PgOpt o, PgBox s, double h)
        {
            PgStairPlace pl;
            List<StairTread> tr;
            // Any exception during placement or tread generation is treated as no under-stair
            // space.
            try { pl = FreeStairPlace(s, o, h, 0); tr = StairGen.Treads(pl.P); } catch { return null; }
            if (tr == null || tr.Count < 6 || pl.P.N < 2) return null;
            double rise = h / pl.P.N;
            // Tread polygons are mapped to plan coordinates through pl.W; turning treads (Type not
            // 0) split the straight treads into the flights before and after the turn.
            var polys = tr.Where(t => t.Poly != null && t.Poly.Count >= 3).Select(t => new { t.Idx, t.Type, P = t.Poly.Select(q => pl.W(q[0], q[1])).ToList() }).ToList();
            var turn = polys.Where(t => t.Type != 0).ToList(); // bậc quay (giữa vế)
            if (turn.Count == 0) return null;
            int ti0 = turn.Min(t => t.Idx), ti1 = turn.Max(t => t.Idx);
            var flat1 = polys.Where(t => t.Type == 0 && t.Idx < ti0).ToList();
            var flat2 = polys.Where(t => t.Type == 0 && t.Idx > ti1).ToList();
            if (flat1.Count < 2 || flat2.Count < 2) return null;
            double y1a = flat1.Min(t => t.P.Min(q => q[1])), y1b = flat1.Max(t => t.P.Max(q => q[1]));
            double y2a = flat2.Min(t => t.P.Min(q => q[1])), y2b = flat2.Max(t => t.P.Max(q => q[1]));
            // Front is true when the second flight's centre lies at smaller y than the first. The
            // space then runs from the box front to midway between the flights; otherwise it runs
            // from that midpoint to the box rear.
            var u = new TyU { Front = (y2a + y2b) / 2 < (y1a + y1b) / 2 };
            double ya = u.Front ? s.Y0 : (y1b + y2a) / 2, yb = u.Front ? (y2b + y1a) / 2 : s.Y1;
            ya = Math.Round(ya / 5) * 5; yb = Math.Round(yb / 5) * 5;
            // After rounding to 5 mm, the depth minus one inner wall must reach 780 mm.
            if (yb - ya - o.Ti < 780) return null;
            // Hướng: WC nằm về phía cạnh gần bậc cuối cùng
            double cxv = polys.OrderByDescending(t => t.Idx).First().P.Average(q => q[0]);
            u.AtX0 = Math.Abs(cxv - s.X0) < Math.Abs(cxv - s.X1);
            Func<double, double> vv = d =>
            {
                // Headroom at offset d is checked in a 50 mm strip inset 30 mm from the space
                // edges. It is the lowest Idx×rise−TreadI among treads over that strip, starting
                // from h−TreadI.
                double xa = u.AtX0 ? s.X0 + d : s.X1 - d - 50, xb = xa + 50, hv = h - TreadI;
                foreach (var t in polys) if (TyPolyHits(t.P, xa, ya + 30, xb, yb - 30)) hv = Math.Min(hv, t.Idx * rise - TreadI);
                return hv;
            };
            // Đủ WC trước, kho lấy phần còn lại (bước 50 mm)
            double ln = s.X1 - s.X0, wc = 0;
            // The WC grows in 50 mm steps while headroom stays at least 1750; if it drops at d
            // 1650, the WC is 1650 wide.
            for (double d = 0; d < ln - 1; d += 50) { if (vv(d) < 1750) break; wc = Math.Min(ln, d + 50); }
            if (ln > 3800) wc = Math.Min(wc, 2800);
            wc = Math.Round(wc / 10) * 10;
            // A store is possible when the rest, minus half a wall and the outer wall (To at a lot
            // edge, otherwise half a wall), is at least 850.
            var khoOk = ln - wc - o.Ti / 2 - (((u.AtX0 ? s.X1 > o.W - 1 : s.X0 < 1) ? o.To : o.Ti / 2)) >= 850;
            // With no room for a store, the WC takes the whole span if headroom over the remainder
            // never falls below 1600.
            if (!khoOk && wc < ln - 1) { double vm = double.MaxValue; for (double d = wc; d < ln - 1; d += 50) vm = Math.Min(vm, vv(d)); if (vm >= 1600) wc = ln; }
            if (wc < 1600) return null;
            double aa = u.AtX0 ? s.X0 : s.X1 - wc, ab = u.AtX0 ? s.X0 + wc : s.X1;
            u.Wc = new[] { aa, ya, ab, yb };
            if (wc < ln - 1 && khoOk) u.Kho = u.AtX0 ? new[] { ab, ya, s.X1, yb } : new[] { s.X0, ya, aa, yb };
            // Spec gives coordinates relative to the box origin, as whole millimetres in invariant
            // culture.
            var f = (Func<double[], string>)(r => (r[0] - s.X0).ToString("0", CultureInfo.InvariantCulture) + "," + (r[1] - s.Y0).ToString("0", CultureInfo.InvariantCulture) + "," + (r[2] - s.X0).ToString("0", CultureInfo.InvariantCulture) + "," + (r[3] - s.Y0).ToString("0", CultureInfo.InvariantCulture));
            u.Spec = "WC:" + f(u.Wc) + (u.Kho != null ? ";KHO:" + f(u.Kho) : "");
            return u;
        }
    }
}
