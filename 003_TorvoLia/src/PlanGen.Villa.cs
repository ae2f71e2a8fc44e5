/*
 * Generates villa floor-plan variants. VillaDefaults fills in setbacks and, when asked, a room
 * program for each floor. GenerateVilla derives the buildable rectangle and enumerates footprints
 * and VGrid bands. It builds every grid's floors through GenerateVillaVariant and VFloor, then
 * keeps the best grid per key in plain and mirrored form. VFloor turns a level's VRooms list into
 * VArrange arrangements, scores each one and drops rooms one at a time when none fits. Scores are
 * penalties, so lower is better; LastWhy holds the failure reason, and a non-null Debug forces
 * sequential runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorvoLia;

// PlanGen.cs — SINH MẶT BẰNG, mỗi lần là MỘT MẪU.
//
// Người dùng đặt số phòng của từng tầng. Việc còn lại là việc của máy.
// Mẫu nào dựng hỏng thì không đưa vào.
public static partial class PlanGen
{
    // ---------- VILLA (nhà một lớp ở) ----------

    /// Chia đoạn [X0, X1] cho các phòng `us` (tối thiểu / tối đa lấy từ VSize, phòng cố định lấy đúng tối đa).
    /// Trả mép các ô (n + 1 giá trị, mép trong làm tròn 10 mm) hoặc null khi không đủ chỗ.
    private static double[] VSplit(List<string> us, double X0, double X1, double eL, double eR, double ti)
    {
        int n = us.Count;
        if (n == 0) return null;
        // cap is the length left for room bodies after both end insets and n-1 inner walls of
        // thickness ti. fx sums the fixed rooms at their maximum; F0 and fl sum the maximum and
        // minimum of the flexible rooms.
        double cap = X1 - X0 - eL - eR - (n - 1) * ti, fl = 0, fx = 0, F0 = 0;
        var mn = new double[n]; var mx = new double[n]; var fo = new double[n]; var z = new bool[n];
        for (int c = 0; c < n; c++)
        {
            VSize(us[c], out mn[c], out mx[c], out z[c]);
            if (z[c]) { fo[c] = mx[c]; fx += mx[c]; } else { F0 += mx[c]; fl += mn[c]; }
        }
        // With no flexible room, the fixed rooms are scaled together to fill cap exactly; a scale
        // that takes them below their minimums is rejected by the final check.
        if (F0 <= 0) { double s = cap / fx; for (int c = 0; c < n; c++) fo[c] = mx[c] * s; }
        else
        {
            double rsv = cap - fx;
            // Flexible rooms cannot reach their minimums (1 mm tolerance), so fixed rooms give
            // back part of their max-min slack, each in proportion to its own slack. The shortage
            // wnd must fit within the total slack.
            if (rsv < fl - 1)
            {   // co phòng cố định về phía tối thiểu trước
                double slg = 0; for (int c = 0; c < n; c++) if (z[c]) slg += mx[c] - mn[c];
                double wnd = fl - rsv; if (wnd > slg + 1) return null;
                for (int c = 0; c < n; c++)
                    if (z[c]) fo[c] = mx[c] - (mx[c] - mn[c]) * wnd / Math.Max(1, slg);
                // rsv is recomputed from the shrunk fixed widths so the flexible rooms share
                // exactly what is left.
                rsv = cap - fo.Where((v, i) => z[i]).Sum();
            }
            // Flexible rooms share rsv in proportion to their maximum: PN and KHACH with rsv 9600
            // get 9600*4500/10500 ≈ 4114 and ≈ 5486.
            for (int c = 0; c < n; c++) if (!z[c]) fo[c] = rsv * mx[c] / F0;
            // Up to four passes lift any flexible room that is below its minimum, taking the
            // deficit from the other flexible rooms' surplus in proportion to that surplus. A
            // later pass catches a room pushed under by an earlier one.
            for (int pg = 0; pg < 4; pg++)
                for (int c = 0; c < n; c++)
                    if (!z[c] && fo[c] < mn[c])
                    {   // bù phần thiếu từ phần dư của các phòng linh hoạt khác
                        double def = mn[c] - fo[c], slg = 0;
                        for (int j = 0; j < n; j++) if (j != c && !z[j]) slg += Math.Max(0, fo[j] - mn[j]);
                        if (slg < def - 1) return null;
                        if (slg > 0)
                            for (int j = 0; j < n; j++)
                                if (j != c && !z[j]) fo[j] -= Math.Max(0, fo[j] - mn[j]) * def / slg;
                        fo[c] = mn[c];
                    }
        }
        // Any room still more than 1 mm under its minimum means the strip is too short.
        for (int c = 0; c < n; c++) if (fo[c] < mn[c] - 1) return null;
        // Outer edges stay exactly at X0 and X1, and each inner edge is the centre of the wall
        // after room c, rounded to 10 mm. With X0 0, X1 10000, eL and eR 100, ti 200 and the
        // PN/KHACH split above, round((100+4114.3+100)/10)*10 = 4310, giving {0, 4310, 10000}.
        var Ex = new double[n + 1]; Ex[0] = X0; Ex[n] = X1;
        double px = X0 + eL;
        for (int c = 0; c + 1 < n; c++)
        {
            px += fo[c];
            Ex[c + 1] = Math.Round((px + ti / 2) / 10) * 10; px += ti;
        }
        return Ex;
    }

    /// Đặt lùi mặc định cho biệt thự; `program` = true thì dựng luôn chương trình phòng từng tầng.
    public static void VillaDefaults(PgOpt o, bool program)
    {
        o.House = 1;
        // Hông bên lùi THEO BỀ RỘNG LÔ: W ≥ 14 m → 2 m, ≥ 11 m → 1.5 m, ≥ 9.5 m → 1 m, còn lại 0.
        if (o.Side <= 0)
            o.Side = o.W >= 14000 ? 2000 : o.W >= 11000 ? 1500 : o.W >= 9500 ? 1000 : 0;
        o.Party = o.Side <= 0;                              // Lô không lùi hông bên: sáng qua phía trước/sau.
        // A front setback under 3 m is replaced by half the depth beyond 12 m, rounded to a
        // MissTho multiple and clamped to 3–5 m; D 20000 gives about 4000.
        if (o.Front < 3000) o.Front = Math.Min(5000, Math.Max(3000, Math.Round((o.D - 12000) / 2 / MissTho) * MissTho));
        // The rear setback is replaced only when it is smaller than LiftShaft and at least 14 m of
        // depth remains behind the front setback.
        if (o.Rear < LiftShaft && o.D - o.Front >= 14000) o.Rear = VWcrD;
        if (o.Roof == 0) o.Roof = 2;
        if (o.Style == 0) o.Style = 1;

        // Setbacks are applied even without program, and in that case the existing Levels are left
        // as they are.
        if (!program) return;

        // Only whether the last level is a Tum and how many non-Tum levels exist are read from the
        // old Levels. The list is then rebuilt, discarding other per-level settings, and at least
        // one ordinary floor is produced.
        bool tum = o.Levels.Count > 0 && o.Levels.Last().Tum;
        int nf = Math.Max(1, o.Levels.Count(l => !l.Tum));
        var levels = new List<PgLevel>();
        for (int fl = 0; fl < nf; fl++)
        {
            var l = new PgLevel();
            // The ground floor always holds living and kitchen. A single-storey villa also puts
            // three beds, three WCs and worship here; otherwise it gets one bed, two WCs and a
            // store.
            if (fl == 0)
            {
                l.Living = l.Kitchen = true;
                l.Beds = nf == 1 ? 3 : 1;
                l.Wcs = nf == 1 ? 3 : 2;
                l.Ensuite = true; l.Store = nf > 1;
                l.Park = 2;
                if (nf == 1) l.Worship = true;
            }
            else if (fl == nf - 1 && nf >= 3)
            {
                l.Beds = 1; l.Wcs = 1; l.Ensuite = true;
                l.Worship = !tum; l.Laundry = !tum;
                l.Terrace = true; l.Balcony = true;
            }
            else
            {
                // Middle floors, and the upper floor of a two-storey villa, hold the family room
                // and bedrooms (three when nf is 2, else two), with as many WCs as beds.
                l.Beds = nf == 2 ? 3 : 2; l.Wcs = l.Beds; l.Ensuite = true;
                l.Family = true; l.Balcony = true;
                if (nf == 2 && !tum) { l.Worship = true; l.Laundry = true; }
            }
            levels.Add(l);
        }
        // When present, the Tum is appended last with worship, laundry and terrace.
        if (tum)
            levels.Add(new PgLevel { Tum = true, Worship = true, Laundry = true, Terrace = true });
        o.Levels = levels;
    }

    private static List<PgPlan> GenerateVilla(PgOpt o0)
    {
        // Working on a clone means writing Flight below does not change the caller's options.
        var o = o0.Clone();
        var outp = new List<PgPlan>();
        int nf = o.Levels.Count;
        // Lô rộng thì lùi thêm đều hai bên để phần xây không vượt VillaMaxW.
        double xL = Math.Max(0, o.Side), xR = o.W - xL;
        // Each side takes half the excess rounded down to 50 mm: an excess of 1730 gives u = 17*50
        // = 850 per side, leaving 30 mm over VillaMaxW.
        if (xR - xL > VillaMaxW) { double u = Math.Floor((xR - xL - VillaMaxW) / 100) * 50; xL += u; xR -= u; }
        double yF = o.Front, yR = o.D - o.Rear;
        if (yR - yF > VillaMaxD) yR = yF + VillaMaxD;   // Lô sâu: phần xây dừng ở VillaMaxD.
        // The 6999 and 8999 thresholds give a 1 mm tolerance on the 7 m by 9 m minimum.
        if (nf == 0 || xR - xL < 6999 || yR - yF < 8999)
        {
            LastWhy = $"Biệt thự cần phần xây rộng ≥ {7:0.#} m (mặt tiền trừ lùi hai bên = {(xR - xL) / 1000:0.0#} m) và sâu ≥ {9:0.#} m (sâu lô trừ lùi trước / sau = {(yR - yF) / 1000:0.0#} m).";
            return outp;
        }
        // A single-level villa has no stair, and a lift is allowed only alongside a stair.
        bool stair = o.Stair && nf > 1;
        bool lift = o.Lift && stair;
        double Flight = o.Flight > 0 ? o.Flight : (xR - xL) >= 11000 ? 1200 : 1100; o.Flight = Flight;   // Lô hẹp: vế thang 1.1 m.
        // The stair length covers the taller of the ground and upper storey heights, rounded up to
        // 50 mm. Sw is the stair band depth: two flights plus 100, or 1400 without a stair.
        double Ls = stair ? Math.Ceiling(Math.Max(StairLen(o.H1, Flight, false), StairLen(o.Hn, Flight, false)) / 50) * 50 : 0;
        double Sw = stair ? 2 * Flight + 100 : 1400;
        var FP = new List<double[]>();
        // need is the largest floor's area in m² plus the stair band with its walls, plus 3 m² for
        // a lift. From it, Df is about sqrt(1.25*need) m and Rw is need divided by (Df - 600);
        // each is rounded to MissTho and clamped between the villa minimum and the buildable size.
        double need = o.Levels.Select((l, k) => VNeed(l, k == 0)).Max() + (stair ? (Ls + o.To) * (Sw + o.Ti) / 1e6 : 0) + (lift ? 3 : 0);
        double Df = Math.Max(VillaMinD, Math.Min(yR - yF, Math.Round(Math.Sqrt(need * 1.25) * 1000 / MissTho) * MissTho));
        double Rw = Math.Max(VillaMinW, Math.Min(xR - xL, Math.Round(need * 1e6 / (Df - 600) / MissTho) * MissTho));
        double pc = Math.Round((xL + xR) / 2 / 50) * 50;
        // Footprints cross three widths with four depths. The full width keeps the exact xL/xR
        // while the others are centred on pc, and candidates within 1 mm of one already kept are
        // dropped. Each b is {left, right, back y}.
        foreach (double rw in new[] { xR - xL, Rw, Rw + LiftShaft }.Distinct())
            foreach (double dfh in new[] { yR - yF, Df, Df + LiftShaft, Df + 3000 }.Distinct())
            {
                var b = Math.Abs(rw - (xR - xL)) < 1 ? new[] { xL, xR, yF + dfh }
                    : new[] { pc - rw / 2, pc + rw / 2, yF + dfh };
                if (!FP.Any(kh => Math.Abs(kh[0] - b[0]) < 1 && Math.Abs(kh[1] - b[1]) < 1 && kh[2] == b[2]))
                    FP.Add(b);
            }
        var cfgs = new List<VGrid>();
        foreach (var b in FP)
        {
            double dp = b[2], wd = b[1] - b[0];
            // The front projection is 1500 deep on footprints at least 13 m deep, else 1200; yfFe
            // is where the front room band starts.
            double de = dp - yF >= 13000 ? 1500 : 1200, yfFe = yF + de;
            var widths = new List<double>();
            // The front room width is tried at 42% and 50% of wd, rounded to 50 and clamped to
            // 3800..min(6200, wd-3300); wd 9000 gives 3800 and 4500.
            foreach (double q in new[] { 0.42, 0.5 })
            {
                double Pq = Math.Max(3800, Math.Min(Math.Min(6200, wd - 3300), Math.Round(wd * q / 50) * 50));
                if (Pq >= 3799 && wd - Pq >= 3299 && !widths.Any(u => Math.Abs(u - Pq) < 1))
                    widths.Add(Pq);
            }

            // Nr is the net depth left for the front room after the projection, outer walls, the
            // stair band with its walls and a 3300 rear room.
            double Nr = dp - o.To - o.Ti / 2 - 3300 - Sw - o.Ti - o.Ti / 2 - yfFe - o.To;
            var dfnL = new List<double>();
            // Front room depths run from 3600 in 300 steps up to Nr or 6900. When no step fits but
            // Nr is at least 3000, a single depth floored to 50 is used instead.
            for (double q = 3600; q <= Math.Min(Nr, 6900) + 1; q += 300)
                dfnL.Add(q);
            if (dfnL.Count == 0 && Nr >= 3000) dfnL.Add(Math.Floor(Nr / 50) * 50);

            foreach (double dwx in widths)
                foreach (var Lb in new[] { true, false })
                    foreach (double dfn in dfnL)
                    {
                        // y1 is the centre of the wall behind the front room, rounded to 10 mm; y2
                        // lies Sw + Ti further back, behind the stair band.
                        var g = new VGrid
                        {
                            xL = b[0], xR = b[1], xa = b[0] + dwx, yF = yF, yM = yfFe, yR = dp, P = de, F = Flight, Ls = Ls, Sw = Sw,
                            StairLeft = Lb, Stair = stair, Lift = lift,
                            DfNet = dfn, y1 = Math.Round((yfFe + o.To + dfn + o.Ti / 2) / 10) * 10, y2 = (Math.Round((yfFe + o.To + dfn + o.Ti / 2) / 10) * 10) + Sw + o.Ti,
                        };
                        // Grids whose rear band nets under 3 m are dropped.
                        if (dp - g.y2 - o.Ti / 2 - o.To < 2999) continue;
                        // Keys round sizes to 100 mm, so different grids can share a key; only the
                        // best-scoring grid per key survives below.
                        g.Key = "V" + Math.Round(wd / 100) + "x" + Math.Round((dp - yF) / 100) + "-" + Math.Round(dwx / 100) + (Lb ? "L" : "R") + Math.Round(dfn / 100);
                        cfgs.Add(g);
                    }
        }
        if (cfgs.Count == 0)
        {
            LastWhy = $"Phần xây {(xR - xL) / 1000:0.0#} x {(yR - yF) / 1000:0.0#} m chưa đủ cho biệt thự (khối nhô + phòng trước + thang + phòng sau): tăng chiều sâu hoặc giảm lùi trước / sau.";
            return outp;
        }

        // The ground floor is HIEN. An upper non-Tum floor with a balcony becomes BAL only while
        // the floor below is HIEN or BAL, so the chain breaks at the first floor without one and
        // every floor above it is THONG.
        var porch = new string[nf];
        for (int fl = 0; fl < nf; fl++)
            porch[fl] = fl == 0 ? "HIEN" : (o.Levels[fl].Balcony && !o.Levels[fl].Tum && (porch[fl - 1] == "HIEN" || porch[fl - 1] == "BAL") ? "BAL" : "THONG");

        // Each index writes only its own got slot, so parallel runs never share an output slot.
        var got = new PgPlan[cfgs.Count];
        void gen(int i) => got[i] = GenerateVillaVariant(o, cfgs[i], porch);
        // Debug là List<string> không an toàn luồng — khi ghi Debug thì chạy tuần tự.
        if ((Debug == null) && cfgs.Count > 1) { Parallel.For(0, cfgs.Count, gen); }
        else for (int i = 0; i < cfgs.Count; i++) gen(i);
        // Grids whose floors all fitted are grouped by key, and the lowest score is kept.
        // Survivors are ordered by how close DfNet is to yR - Df. Each adds a plain T and a
        // mirrored P plan, with the mirror built before VFinish runs on the plain one.
        foreach (int i in Enumerable.Range(0, cfgs.Count).Where(j => got[j] != null)
                .GroupBy(j => cfgs[j].Key).Select(g => g.OrderBy(j => Flat(got[j])).First())
                .OrderBy(j => Math.Abs(cfgs[j].DfNet - yR + Df)).ToList())
        {
            var cf = cfgs[i];
            var mr = VMirror(got[i], o);
            foreach (bool flip in new[] { false, true })
            {
                var p = flip ? mr : got[i];
                p.Key = cf.Key + (flip ? "P" : "T");
                VFinish(p, o, cf, flip);
                outp.Add(p);
            }
        }
        // LastWhy is cleared whenever at least one plan was produced.
        LastWhy = outp.Count > 0 ? null
            : $"Không xếp được chương trình trên phần xây {(xR - xL) / 1000:0.0#} x {(yR - yF) / 1000:0.0#} m — bớt phòng / tăng diện tích.";
        // Plans are re-sorted by score and cut to o.Max, but at least two are kept when available.
        return outp.OrderBy(Flat).Take(Math.Max(2, o.Max)).ToList();
    }

    /// Loại ô của một mã phòng biệt thự: phòng khách phần hai là phòng khách, còn lại như mô-đun (PNE → PN).
    private static string VKind(string k) => k == "KHACH2" ? "KHACH" : UMain(k);

    /// Bề ngang một phòng dọc dải biệt thự: tối thiểu / tối đa (mm) và có cố định không (WC, giặt,
    /// kho lấy đúng tối đa). Tối thiểu như chiều sâu tối thiểu của phòng cùng loại ở nhà phố
    /// (SideBand), WC rộng VWcr.
    private static void VSize(string k, out double mn, out double mx, out bool fix)
    {
        // Unknown codes fall back to 1200..4000 and are flexible.
        fix = k is "WC" or "GIAT" or "KHO";
        (mn, mx) = k switch
        {
            "WC" => (1500, VWcr), "GIAT" => (1500, 1800), "KHO" => (1200, 1800),
            "PN" => (3000, 4500), "PNE" => (3000, 5000), "THO" => (2400, 4000), "SHC" => (3000, 5000),
            "KHACH" => (3600, 6000), "KHACH2" => (3000, 5000), "ANBEP" => (3000, 5000), "AN" => (2700, 4000), "BEP" => (2000, 3300),
            "HALL" => (1200, 3000), _ => (1200, 4000)
        };
    }

    /// Một biến thể biệt thự trên lưới g: mọi tầng xếp được thì điểm là tổng điểm các tầng, một tầng
    /// không xếp được thì bỏ cả lưới (null).
    private static PgPlan GenerateVillaVariant(PgOpt o, VGrid g, string[] porch)
    {
        var p = new PgPlan { W = o.W, D = o.D };
        for (int i = 0; i < o.Levels.Count; i++)
        {
            var f = VFloor(o, g, i, porch);
            // One level that cannot be laid out discards the whole grid.
            if (f == null) return null;
            p.Floors.Add(f); p.Score += f.Score;
        }
        return p;
    }

    /// Điểm phạt của cả phương án (thấp hơn là tốt hơn).
    private static double Flat(PgPlan p) => p.Score;

    /// Diện tích (m²) một tầng cần cho chương trình phòng của nó.
    private static double VNeed(PgLevel L, bool bottom)
    {
        // Each room adds a nominal area, and unlisted codes such as KHACH2 or HALL add nothing.
        double s = 0;
        foreach (string k in VRooms(L, bottom))
            switch (k)
            {
                case "KHACH": s += 30; break;
                case "ANBEP": s += 24; break;
                case "AN": s += 13; break;
                case "BEP": s += 10; break;
                case "PN": s += 16; break;
                case "PNE": s += 21; break;
                case "THO": s += 13; break;
                case "SHC": s += 16; break;
                case "WC": s += 4.5; break;
                case "GIAT": s += 4; break;
                case "KHO": s += 3.5; break;
            }
        // The sum gets 12% added, plus 8 m² on the bottom floor or 6 m² elsewhere, plus a further
        // 6 m²: KHACH, ANBEP and PN give 70*1.12+8+6 = 92.4 m².
        return s * 1.12 + (bottom ? 8 : 6) + 6;
    }

    private static List<string> VRooms(PgLevel L, bool bottom)
    {
        var s = new List<string>();
        if (L.Living) s.Add("KHACH");
        if (L.Kitchen) { if (L.KitchenSep) { s.Add("AN"); s.Add("BEP"); } else s.Add("ANBEP"); }
        // The first en bedrooms become PNE, and only WCs beyond en become separate WC rooms.
        int en = EnsOf(L);
        for (int t = 0; t < L.Beds; t++) s.Add(t < en ? "PNE" : "PN");
        if (L.Worship) s.Add("THO");
        // SHC is listed only on levels without living.
        if (L.Family && !L.Living) s.Add("SHC");
        for (int t = 0; t < Math.Max(0, L.Wcs - en); t++) s.Add("WC");
        if (L.Laundry) s.Add("GIAT");
        if (L.Store) s.Add("KHO");
        return s;
    }

    // ======================== BỐ CỤC MỘT TẦNG ========================

    private static PgFloor VFloor(PgOpt o, VGrid g, int i, string[] porch)
    {
        var L = o.Levels[i]; int nf = o.Levels.Count; bool bottom = i == 0, top = i == nf - 1;
        // ThoOther marks that another level also has worship, which lets THO be dropped below.
        var cf = new FloorSpec
        {
            Title = L.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (i + 1), Level = i + 1, Bottom = bottom, Top = top, Tpl = "V",
            Prog = L, Height = bottom ? o.H1 : o.Hn,
            ThoOther = L.Worship && o.Levels.Where((x, k) => k != i).Any(x => x.Worship),
        };
        var rooms = VRooms(L, bottom);
        var arrs = VArrange(o, g, L, rooms, bottom);
        PgFloor best = null;
        double bestS = double.MaxValue;
        // naThu collects the names of dropped rooms for the note on the chosen floor.
        var naThu = new List<string>();
        // Không cách xếp nào hợp lệ thì bớt dần một phòng phụ rồi thử lại (tối đa 8 lần).
        for (int bump = 0; bump++ < 8;)
        {
            // Every arrangement is built and checked with Invalid; the valid one with the lowest
            // score wins.
            foreach (var ar in arrs)
            {
                var p = VBuild(o, g, i, porch, ar, cf);
                string why = p == null ? "dựng hỏng" : Invalid(p, o);
                // Per-arrangement trace lines stop being added once Debug holds 200000 entries.
                if (Debug != null && Debug.Count < 200000) Debug.Add($"{g.Key} T{i + 1} A={ar.A} B={string.Join("|", ar.B)} M={ar.Mid} R={string.Join("|", ar.R)} → {(why ?? p.Score.ToString("0.0") + " " + string.Join("; ", p.Notes))}");
                if (p != null && why == null && p.Score < bestS) { bestS = p.Score; best = p; }
            }
            if (Debug != null) Debug.Add($"{g.Key} T{i + 1}: {arrs.Count} cách, bớt [{string.Join(",", naThu)}]");
            if (best != null) break;
            // Rooms are dropped in this priority order. The ground-floor list omits WC, and THO is
            // dropped only when another level has worship or more than two rooms remain.
            string bo = (bottom ? new[] { "KHO", "GIAT", "SHC", "THO", "PN", "PNE", "BEP" } : new[] { "KHO", "GIAT", "WC", "SHC", "THO", "PN", "PNE", "BEP" })
                .FirstOrDefault(k => rooms.Contains(k) && (k != "THO" || cf.ThoOther || rooms.Count > 2));
            // As a last resort the ground floor drops one WC, but never its only one.
            if (bo == null && bottom && rooms.Count(x => x == "WC") > 1) bo = "WC";
            if (bo == null) break;
            // Remove takes out a single instance, so one PN among several goes.
            rooms.Remove(bo); naThu.Add(VnName(VKind(bo)));
            arrs = VArrange(o, g, L, rooms, bottom);
        }
        if (best != null && naThu.Count > 0) best.Notes.Insert(0, "Phần xây không đủ cho chương trình tầng — đã bớt " + string.Join(", ", naThu));
        return best;
    }

    /// Mọi cách xếp phòng trên tầng: phòng trước (A), dải B, phòng giữa cạnh thang (Mid), dải sau (R).
    private static List<VArr> VArrange(PgOpt o, VGrid g, PgLevel L, List<string> rooms, bool bottom)
    {
        var L_ = new List<VArr>();
        var fronts = new List<string>();
        // A living room always takes the front. Otherwise up to three of PNE, PN, THO and SHC are
        // tried, falling back to the first non-service room or STHUONG.
        if (rooms.Contains("KHACH")) fronts.Add("KHACH");
        else
        {
            foreach (string k in new[] { "PNE", "PN", "THO", "SHC" }) if (rooms.Contains(k)) fronts.Add(k);
            if (fronts.Count == 0) fronts.Add(rooms.FirstOrDefault(k => k != "WC" && k != "GIAT" && k != "KHO") ?? "STHUONG");
            if (fronts.Count > 3) fronts = fronts.Take(3).ToList();
        }
        // hallFree is the width left beside the stair and lift; at 4900 or more the SHC can serve
        // as the hall.
        double hallFree = g.xR - g.xL - 2 * o.To - (g.Stair ? g.Ls : 0) - (g.Lift ? LiftShaft + 2 * o.Ti : 0);
        foreach (string a in fronts)
        {
            foreach (string hall in rooms.Contains("SHC") && a != "SHC" && hallFree >= 4900 ? new[] { "SHC", "HALL" } : new[] { "HALL" })
            {
            var rest = new List<string>(rooms);
            if (a != "STHUONG") rest.Remove(a);
            if (hall == "SHC") rest.Remove("SHC");
            // Band B candidates exclude service rooms, BEP and, on the ground floor, the kitchen
            // rooms, leaving those for Mid or the rear band.
            var cand = rest.Where(k => k != "WC" && k != "GIAT" && k != "KHO" && k != "BEP" && (!bottom || k != "ANBEP" && k != "AN")).Distinct().ToList();
            var Bcands = new List<List<string>>();
            // On the ground floor with living in front, B is HALL, KHACH2, or HALL beside one
            // other room on either side.
            if (bottom && a == "KHACH")
            {
                Bcands.Add(new List<string> { "HALL" });
                Bcands.Add(new List<string> { "KHACH2" });
                foreach (string x in cand)
                {
                    Bcands.Add(new List<string> { "HALL", x });
                    Bcands.Add(new List<string> { x, "HALL" });
                }
            }
            else
            {
                // Otherwise B is empty, a single room or an ordered pair, and a pair repeats a
                // room only if rest holds two of it.
                Bcands.Add(new List<string>());
                foreach (string x in cand)
                {
                    Bcands.Add(new List<string> { x });
                    foreach (string y in cand)
                        if (y != x || rest.Count(k => k == x) >= 2) Bcands.Add(new List<string> { x, y });
                }
            }
            foreach (var B0 in Bcands)
            {
                var B = B0; var at = new List<string>(rest); bool fits = true;
                // B rooms must come out of at, but HALL and KHACH2 are not taken from the program.
                foreach (var k in B) if (k != "HALL" && k != "KHACH2" && !at.Remove(k)) fits = false;
                if (!fits) continue;
                // An empty B upstairs is filled with STHUONG.
                if (B.Count == 0 && !bottom) B = new List<string> { "STHUONG" };
                var midCandidates = new List<string> { null };
                // The middle slot beside the stair takes a service room only when there is no
                // lift.
                if (!g.Lift)
                    foreach (string mk in new[] { "WC", "GIAT", "KHO" })
                        if (at.Contains(mk)) midCandidates.Add(mk);
                foreach (string mid in midCandidates)
                {
                    var at2s = new List<string>(at); if (mid != null) at2s.Remove(mid);
                    // Rear sets of more than five rooms are skipped to bound the permutations.
                    if (at2s.Count > 5) continue;
                    var Rsets = new List<List<string>>();
                    // The ground floor needs at least one rear room. Upstairs, an empty rear gets
                    // STHUONG, and rear lists of two or fewer rooms also try an added STHUONG.
                    if (at2s.Count == 0)
                    {
                        if (bottom) continue;
                        Rsets.Add(new List<string> { "STHUONG" });
                    }
                    else
                    {
                        Rsets.Add(at2s);
                        if (!bottom && at2s.Count <= 2) Rsets.Add(at2s.Concat(new[] { "STHUONG" }).ToList());
                    }
                    foreach (var R0 in Rsets)
                        foreach (var R in Perms(R0).Take(150))
                            foreach (var R2 in WithCor(R))
                                foreach (var B2 in WithCor(B))
                                {
                                    var ar = new VArr { A = a, B = B2, Mid = mid, R = R2, Hall = hall };
                                    if (VReach(o, g, ar)) L_.Add(ar);
                                }
                }
            }
            }
        }
        return L_;
    }

    /// Dải phòng như cũ, rồi thêm các bản có chèn một hành lang "COR" ở mỗi vị trí.
    private static IEnumerable<List<string>> WithCor(List<string> us)
    {
        yield return us;
        // Bands with fewer than two rooms, or already holding COR, HALL or KHACH2, get no
        // corridor. [PN, WC] yields [PN,WC], [COR,PN,WC], [PN,COR,WC] and [PN,WC,COR].
        if (us.Count < 2 || us.Contains("COR") || us.Contains("HALL") || us.Contains("KHACH2")) yield break;
        for (int k = 0; k <= us.Count; k++)
        {
            var w = new List<string>(us); w.Insert(k, "COR");
            yield return w;
        }
    }

    /// Các hoán vị khác nhau của danh sách (phần tử trùng không sinh lặp).
    private static IEnumerable<List<string>> Perms(List<string> xs)
    {
        if (xs.Count <= 1) { yield return new List<string>(xs); yield break; }
        var seen = new HashSet<string>();
        for (int i = 0; i < xs.Count; i++)
        {
            // seen skips a value already placed first at this level, so [WC, WC, PN] yields three
            // orderings instead of six; every yielded list is a fresh instance.
            if (!seen.Add(xs[i])) continue;
            var rest = new List<string>(xs); rest.RemoveAt(i);
            foreach (var q in Perms(rest)) { q.Insert(0, xs[i]); yield return q; }
        }
    }
}
