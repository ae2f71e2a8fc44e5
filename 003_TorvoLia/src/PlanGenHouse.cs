/*
 * Generates candidate multi-floor house plans for a lot by first listing layout variants
 * (template-based, and stair-mode based with a wet-core position), then, for each variant,
 * scanning core positions along the depth and keeping the lowest-scoring full plan. For each
 * floor, the cheapest alternative that passes Invalid is picked, with rule penalties checked
 * against the floor below it. Variants are processed in parallel unless Debug is collecting
 * messages. Results are deduplicated by cell geometry, one head plan per leading key letter is
 * listed first, and plans matching the user's stair kind may be moved forward. The helpers at the
 * end compute core depth, tag bands, and cross front and rear band sets into floor alternatives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        private static System.Collections.Generic.List<PgPlan> GenerateCore(PgOpt o0)
        {
            // Default Flight values written below land on the clone, so the caller's options are
            // left unchanged.
            PgOpt o = o0.Clone();
            var r = new System.Collections.Generic.List<PgPlan>();
            // Lots narrower than 3000 or shallower than 6000, or with no levels, return an empty
            // list.
            if (o.W < 3000 || o.D < 6000 || o.Levels.Count == 0) return r;
            if (o.House == 1) return GenerateVilla(o);
            // Net width between the outer walls; for example, W 5000 with To 200 gives 4600.
            double netW = o.W - 2 * o.To;
            bool stair = o.Stair && o.Levels.Count > 1;
            // With a lift and a stair, the default flight is 700 below a net width of 4300 and 800
            // otherwise.
            if (o.Flight <= 0 && o.Lift && stair) o.Flight = netW < 4300 ? 700 : 800;
            // Below a net width of 3000, the flight is floor((netW-1000)/MissTerr)*10, capped at
            // 800 and raised to at least ArriveI; otherwise the tiers are 900, 1000 or 1100. For
            // example, netW 4600 with D 15000 gives 1000.
            if (o.Flight <= 0)
                o.Flight = netW < 3000 ? Math.Max(ArriveI, Math.Min(800, Math.Floor((netW - 1000) / MissTerr) * 10))
                     : (netW < 3600 || o.D < 12000 ? 900 : netW < 5300 ? 1000 : 1100);
            bool lift = o.Lift && stair;
            List<string> sks;
            if (stair) sks = new List<string> { o.StairKind == 2 ? "I" : "U" };
            else sks = new List<string> { "U" };
            // mods is the same list object as sks, so the Adds below extend both until mods is
            // reassigned.
            List<string> mods = sks;
            if (stair && o.StairKind != 2 && o.D < 14000) mods.Add("UQ");
            if (stair && o.StairKind == 0 && netW < 4800) mods.Add("I");
            var vars = new List<Variant>();
            var tpls = TplsFor(o, netW, stair, lift);
            if (stair && !lift) {
                if (o.StairKind == 2 && !tpls.Contains("F") && netW >= 2800) tpls.Add("F");
                if (o.StairKind == 3 && !tpls.Contains("C") && netW >= 3000) tpls.Add("C");
            }
            // With a stair, stair-mode variants are dropped once any template applies, a lift is
            // present, or the net width is at most 6100.
            if (stair && (tpls.Count > 0 || lift || netW <= 6100)) mods = new List<string>();
            foreach (var tp in tpls) {
                // Stair mode per template: A, B and H try U and UQ; C uses UT; F uses straight I;
                // G uses UL; every other template uses U.
                List<string> smodsT = tp == "A" || tp == "B" || tp == "H" ? new List<string> { "U", "UQ" }
                    : tp == "C" ? new List<string> { "UT" }
                    : tp == "F" ? new List<string> { "I" }
                    : tp == "G" ? new List<string> { "UL" }
                    : new List<string> { "U" };
                foreach (var sk in smodsT) {
                    // Each mirror, entry side (both sides only for D and F) and well-gap choice
                    // forms one variant. F always gets a gap when the net depth between Front and
                    // Rear is at least 16000; A and H never do; otherwise Well 1 forces a gap and
                    // Well 2 forbids it.
                    foreach (var mir in new[] { false, true })
                    foreach (int ent in tp == "D" || tp == "F" ? new[] { 1, -1 } : new[] { 1 })
                    foreach (bool gap in tp == "F"
                        ? (o.D - o.Front - o.Rear >= 16000 ? new[] { true } : new[] { true, false })
                        : tp == "A" || tp == "H" ? new[] { false }
                        : o.Well == 1 ? new[] { true } : o.Well == 2 ? new[] { false } : new[] { false, true })
                    {
                        var v = new Variant { Tpl = tp, Mirror = mir, Entry = ent, WcAt = "TPL", Well = gap,
                            LiftAt = "", Sk = sk };
                        double Sw, Ls;
                        if (sk == "UT") {
                            // UT variants are skipped when UtSize reports no fit.
                            if (!UtSize(o, netW, out Sw, out Ls)) continue;
                        } else if (sk == "I") {
                            Sw = o.Flight;
                            // The straight stair length is the longer run for H1 or Hn plus
                            // ArriveI, rounded up to 50; a total of 3720 becomes 3750.
                            Ls = Math.Ceiling((Math.Max(RunI(o.H1, o.Flight), RunI(o.Hn, o.Flight)) + ArriveI) / 50) * 50;
                        } else if (sk == "UL") {                // mẫu G
                            // The G stair holds two flights, the lift shaft and two inner walls,
                            // and at least 900 of net width must remain beside it.
                            Sw = 2 * o.Flight + LiftShaft + 2 * o.Ti;
                            Ls = Math.Max(StairLenL(o.H1, o.Flight), StairLenL(o.Hn, o.Flight));
                            if (netW - Sw < 900) continue;
                        } else {
                            bool qcut = sk == "UQ";
                            // A U stair is two flights with 100 between them; Flight 1000 gives Sw
                            // 2100.
                            Sw = 2 * o.Flight + 100;
                            Ls = Math.Ceiling(Math.Max(StairLen(o.H1, o.Flight, qcut), StairLen(o.Hn, o.Flight, qcut)) / 50) * 50;
                        }
                        v.Sw = Sw; v.Ls = Ls;
                        // Key letters are template, stair mode, P/T for mirror, t/s for entry, and
                        // G or - for gap; Key[0] is used later to group plans and to match the
                        // chosen stair kind.
                        v.Key = tp + sk + (mir ? "P" : "T") + (ent > 0 ? "t" : "s") + (gap ? "G" : "-");
                        vars.Add(v);
                        if (tp == "C" && lift) {
                            // With a lift, each C variant also gets a LiftX copy whose key ends in
                            // x.
                            var vf = (Variant)v.MemberwiseCloneV();
                            vf.LiftX = true; vf.Key = v.Key + "x"; vars.Add(vf);
                        }
                    }
                }
            }
            // Non-template variants cross stair mode, mirror, entry, wet-core position, gap and
            // lift position.
            foreach (var sk in mods)
                foreach (var mir in stair ? new[] { false, true } : new[] { false })
                foreach (int ent in stair ? new[] { 1, -1 } : new[] { 1 })
                {
                    var wcs = new[] { "CORE", "BACK", "REAR", "BAND", "UNDR" };
                    foreach (string wc in wcs)
                    {
                    bool[] gaps = o.Well == 1 ? new[] { true }
                        : o.Well == 2 ? new[] { false }
                        : stair && !(sk == "I" && o.D < 14000) ? new[] { true, false } : new[] { false };
                    foreach (bool gap in gaps)
                    foreach (string lat in lift ? sk == "I" ? new[] { "BACK" } : new[] { "SIDE", "BACK" } : new[] { "" })
                    {
                        // Without a stair, only the REAR and BAND positions are tried.
                        if (!stair && (wc == "CORE" || wc == "BACK" || wc == "UNDR")) continue;
                        if (sk == "I" && wc == "BACK") continue;
                        var v = new Variant { Mirror = mir, Entry = ent, WcAt = wc, Well = gap, LiftAt = lat, Sk = sk };
                        if (sk == "I") {
                            v.Sw = o.Flight;
                            v.Ls = Math.Ceiling((Math.Max(RunI(o.H1, o.Flight), RunI(o.Hn, o.Flight)) + ArriveI) / 50) * 50;
                        }
                        else {
                            bool qcut = sk == "UQ";
                            v.Sw = 2 * o.Flight + 100;
                            v.Ls = Math.Ceiling(Math.Max(StairLen(o.H1, o.Flight, qcut), StairLen(o.Hn, o.Flight, qcut)) / 50) * 50;
                        }
                        // Key starts with the stair mode, then mirror, entry, the position's
                        // initial (UNDR is written as G), gap, and the lift position's initial
                        // when there is one.
                        v.Key = sk + (mir ? "P" : "T") + (ent > 0 ? "t" : "s") + (wc == "UNDR" ? "G" : wc[0].ToString()) + (gap ? "G" : "-") + (lat != "" ? lat[0].ToString() : "");
                        vars.Add(v);
                    }
                    }
                }
            // Results are stored by variant index, so parallel runs write separate slots and keep
            // the variant order.
            var got = new PgPlan[vars.Count];
            Action<int> run = vi =>
            {
                var v = vars[vi];
                double Sw = v.Sw, Ls = v.Ls;
                List<List<FloorSpec>> alts = null;
                // A null alternatives list means the core could not be built; the variant then
                // yields no plan.
                if (v.Tpl != null) alts = TplAlts(o, v, Sw, Ls, netW);
                else alts = Alts(o, v, Sw, Ls, netW, stair);
                if (alts == null) { if (Debug != null) Debug.Add(v.Key + ": không dựng được lõi"); return; }
                // cbase is the core depth taken from the first alternative of the first floor.
                double cbase = CoreBase(alts[0][0], o), best = double.MaxValue, bestYc = 0;
                PgPlan bestPlan = null;
                // With a stair, core start positions run from 1000 to D-1000-cbase in steps of
                // 100; without one, the only position is D.
                double y0 = stair ? 1000 : o.D, y1 = stair ? o.D - 1000 - cbase : o.D;
                var ycs = new List<double>();
                for (double yc = y0; yc <= y1; yc += 100) ycs.Add(yc);
                if (stair) {
                    // Extra position that puts the core against the back wall, added only when it
                    // is off the 100 grid; D 15000, cbase 4000, To 200, Ti 100 gives 10850.
                    double yb = o.D - cbase - (o.To - o.Ti / 2);
                    if (yb >= y0 && !ycs.Any(y => Math.Abs(y - yb) < 1)) ycs.Add(yb);
                }
                var tried = new HashSet<double>();
                var found = new List<KeyValuePair<double, double>>();
                Action<double> attempt = db =>
                {
                // Rejects positions outside the scanned range (1 of tolerance) and positions
                // already tried, compared after rounding.
                if (db < y0 - 1 || db > Math.Max(y1, ycs[ycs.Count - 1]) + 1 || !tried.Add(Math.Round(db))) return;
                var plan = new PgPlan { W = o.W, D = o.D, Key = v.Key };
                double sum = 0; bool ok = true; int fl = 0;
                foreach (var flAlts in alts)
                {
                    // Outside debug, a position is abandoned once the partial sum, less 10 per
                    // remaining floor, already exceeds the best total.
                    if (Debug == null && sum - 10 * (alts.Count - fl) > best) { ok = false; break; }
                    fl++;
                    PgFloor bestF = null; double fb = double.MaxValue;
                    int maxDrop = flAlts.Max(x => x.Drop);
                    // Alternatives are tried in rising Drop groups, and the loop stops once the
                    // floor found beats this group's DropCost minus MissTerr.
                    for (int drop = 0; drop <= maxDrop; drop++)
                    {
                        var alt = flAlts.Where(x => x.Drop == drop).ToList();
                        if (alt.Count == 0) continue;
                        if (bestF != null && fb <= alt[0].DropCost - MissTerr) break;
                        var outs = new List<PgFloor>();
                        foreach (var fs in alt)
                        {
                            var ns = new List<string>();
                            // Templates other than A and G pass entry 2; all other variants pass
                            // their own entry sign.
                            var plot = Build(fs, o, db, CoreGross(fs, o), v.Mirror, v.Tpl != null && v.Tpl != "A" && v.Tpl != "G" ? 2 : v.Entry, out double bLobby, ns);
                            if (plot != null) plot.Spec = fs;
                            if (plot == null) { if (Debug != null && Debug.Count < 200000) Debug.Add(v.Key + " yc " + db + " " + fs.Title + ": " + string.Join("; ", ns)); continue; }
                            plot.Notes.AddRange(ns);
                            Openings(plot, o, fs, v);
                            StairOf(plot, o, v, fs);
                            plot.Score = bLobby + ScoreFloor(plot, o, fs, v) + fs.Bias;
                            var hits = new List<RuleHit>();
                            // Rules see the previous accepted floor of this plan, or null for the
                            // first floor.
                            PlanRules.CheckFloor(plot, fl - 1, plan.Floors.Count > 0 ? plan.Floors[plan.Floors.Count - 1] : null, fs.Prog, o, false, hits);
                            plot.Score += PlanRules.Penalty(hits, o);
                            if (Debug != null && DebugOk && Debug.Count < 200000)
                                Debug.Add("OK " + v.Key + " yc " + db + " " + fs.Title + " #" + flAlts.IndexOf(fs) + " d" + fs.Drop + " " + plot.Score.ToString("0.0") + " fp " + bLobby.ToString("0.0") + Invalid(plot, o) + " {" + string.Join(" ", fs.Front.Concat(fs.Core).Concat(fs.Rear).Select(b => b.Id + "[" + string.Join("|", b.Cells.Select(c => (c.E ? "+" : "") + c.K)) + "]").ToArray()) + "} | " + string.Join("; ", plot.Notes.ToArray()));
                            outs.Add(plot);
                        }
                        // Candidates go cheapest first; the first one that passes Invalid and
                        // beats fb is taken, and invalid ones are skipped.
                        foreach (var ot in outs.OrderBy(x => x.Score))
                        {
                            if (ot.Score >= fb) break;
                            string inv = Invalid(ot, o);
                            if (inv == null) { fb = ot.Score; bestF = ot; break; }
                            if (Debug != null && Debug.Count < 200000) Debug.Add("INVALID " + v.Key + " yc " + db + " " + ot.Title + ": " + inv);
                        }
                    }
                    // A floor with no valid candidate discards this whole core position.
                    if (bestF == null) { if (Debug != null && Debug.Count < 200000) Debug.Add("FAIL " + v.Key + " " + flAlts[0].Title + " yc " + db); ok = false; break; }
                    sum += fb; plan.Floors.Add(bestF);
                }
                if (!ok) return;
                sum += ScoreStack(plan, o, v);
                // Stack problems add a flat 1000 to the total instead of rejecting the plan.
                if (CheckStack(plan).Count > 0) sum += 1000;
                found.Add(new KeyValuePair<double, double>(db, sum));
                if (sum < best) { best = sum; bestPlan = plan; bestPlan.Score = sum; bestYc = db; }
                };
                foreach (var yc in ycs)
                    if (Debug != null || Math.Abs((yc - y0) % 300) < 1 || yc > y1 + 1) attempt(yc);
                // Refines around the three cheapest positions at ±100 and ±200 on the grid; ToList
                // takes a snapshot because attempt appends to found.
                foreach (var yc in found.OrderBy(x => x.Value).Take(3).Select(x => x.Key).ToList())
                    foreach (double d in new[] { -200.0, -100, 100, 200 })
                        if (ycs.Any(y => Math.Abs(y - (yc + d)) < 1)) attempt(yc + d);
                if (bestPlan != null)
                {
                    bestPlan.Src = new PlanSrc { V = v, Yc = bestYc, O = o };
                    Number(bestPlan, o);
                    bestPlan.Summary = Summary(bestPlan, v);
                    // With a stair, columns receive the core span from bestYc to bestYc + cbase.
                    Columns(bestPlan, o, stair ? new[] { bestYc, bestYc + cbase } : new double[0], false);
                    bestPlan.Notes.AddRange(CheckStack(bestPlan));
                    got[vi] = bestPlan;
                }
            };
            // Plan generation is independent per variant against the cloned `o`.
            // Debug mode stays sequential so Debug diagnostic ordering is unchanged.
            if (Debug == null && vars.Count > 1) System.Threading.Tasks.Parallel.For(0, vars.Count, run);
            else for (int vi = 0; vi < vars.Count; vi++) run(vi);
            // Null slots belong to variants that produced no plan.
            foreach (var pl in got) if (pl != null) r.Add(pl);
            // Single-level lots with a net width of at least 6100 also receive the plans from
            // GenerateWide.
            if (o.Levels.Count == 1 && netW >= 6100) r.AddRange(GenerateWide(o));
            // The reason is cleared when any plan exists; otherwise it reports a lift on a narrow
            // lot, an unplaceable chosen stair kind, or the general Why text.
            LastWhy = r.Count > 0 ? null
                : (stair && lift && netW < 3300 ? "Thang máy cần lô lọt lòng ≥ 3,3 m (mặt tiền ≥ 3,8 m): thang máy 1,5 x 1,5 m + sảnh trước thang bộ quay ngang."
                : stair && !lift && o.StairKind > 0 ? "Kiểu thang \"" + (o.StairKind == 1 ? "chữ U" : o.StairKind == 2 ? "thẳng dọc tường" : "chữ U quay ngang") + "\" không xếp được trên lô này — chọn \"Tự chọn\". " + Why(o)
                : Why(o));
            r = r.OrderBy(p => p.Score).ToList();
            var uniq = new List<PgPlan>();
            // r is sorted by score, so the first of several geometrically equal plans, which is
            // the cheapest, is the one kept.
            foreach (var p in r) if (!uniq.Any(q => Same(q, p))) uniq.Add(p);
            // heads holds the best plan for each leading key letter.
            var heads = uniq.GroupBy(p => p.Key.Substring(0, 1)).Select(g => g.First()).ToList();
            // Kiểu thang người dùng chọn → đưa lên đầu danh sách.
            if (stair && o.StairKind > 0)
            {
                // Template letters per stair kind: 3 maps to C, 1 to A, B, D, E, G and H, and any
                // other kind to F.
                string want = o.StairKind == 3 ? "C" : o.StairKind == 1 ? "ABDEGH" : "F";
                string on = o.StairKind == 3 ? "chữ U quay ngang" : o.StairKind == 1 ? "chữ U" : "thẳng dọc tường";
                var best = heads.FirstOrDefault(p => want.Contains(p.Key[0]));
                // Chỉ chuyển lên đầu khi không kém phương án đầu quá 80 điểm;
                // kém hơn thì ghi chú trên phương án đầu.
                if (best != null && heads.Count > 0 && best.Score > heads[0].Score + 80)
                {
                    if (heads[0].Floors.Count > 0) heads[0].Floors[0].Notes.Insert(0, "Kiểu thang đã chọn (" + on + ") cho phương án kém hơn trên lô này — xem các phương án tiếp theo");
                }
                else
                    heads = heads.Where(p => want.Contains(p.Key[0])).Concat(heads.Where(p => !want.Contains(p.Key[0]))).ToList();
                // When no plan matches the chosen kind, every plan's first floor gets a note
                // saying so.
                if (!uniq.Any(p => want.Contains(p.Key[0]))) foreach (var p in uniq) if (p.Floors.Count > 0) p.Floors[0].Notes.Insert(0, "Kiểu thang đã chọn (" + on + ") không xếp được trên lô này" + (lift ? " cùng thang máy" : "") + " — đang hiện cách bố trí khác");
            }
            // Head plans come first, then the rest in score order, truncated to o.Max.
            uniq = heads.Concat(uniq.Where(p => !heads.Contains(p))).ToList();
            if (uniq.Count > o.Max) uniq = uniq.Take(o.Max).ToList();
            return uniq;
        }
        private static bool Same(PgPlan a, PgPlan b)
        {
            // Plans are equal when they have the same floor count and the same cell count per
            // floor, and each cell, in order, matches in kind with corners within 1.
            if (a.Floors.Count != b.Floors.Count) return false;
            for (int i = 0; i < a.Floors.Count; i++)
            {
                var ca = a.Floors[i].Cells;
                var cb = b.Floors[i].Cells;
                if (ca.Count != cb.Count) return false;
                for (int k = 0; k < ca.Count; k++)
                    if (ca[k].Kind != cb[k].Kind || Math.Abs(ca[k].X0 - cb[k].X0) > 1 || Math.Abs(ca[k].Y0 - cb[k].Y0) > 1
                        || Math.Abs(ca[k].X1 - cb[k].X1) > 1 || Math.Abs(ca[k].Y1 - cb[k].Y1) > 1) return false;
            }
            return true;
        }
        private static double CoreBase(FloorSpec fs, PgOpt o)
        {
            // Core depth is each core band's target plus one inner wall; bands of 2400 and 1200
            // with Ti 100 give 3800.
            double s = 0;
            foreach (var b in fs.Core) s += b.Tgt + o.Ti;
            return s;
        }
        private static double CoreExt(FloorSpec fs, PgOpt o)
        {
            // The extension applies only when a core exists and the rear list is empty; the core
            // then reaches the back wall, less half an inner wall.
            if (fs.Rear.Count != 0 || fs.Core.Count <= 0) return 0;
            return o.To - o.Ti / 2;
        }
        private static double CoreGross(FloorSpec fs, PgOpt o)
        {
            return CoreBase(fs, o) + CoreExt(fs, o);
        }
        private static Band Out(Band b)
        {
            // Marks the band as out and clears its weight, returning the same band so calls can be
            // chained.
            b.Out = true; b.Wt = 0;
            return b;
        }
        private static Band Air(Band b, double wt)
        {
            // Sets only the weight; OutAir below sets both the flag and the weight.
            b.Wt = wt;
            return b;
        }
        private static Band OutAir(Band b, double wt)
        {
            b.Out = true; b.Wt = wt;
            return b;
        }
        private static PlanGen.FloorSpec Copy(FloorSpec s)
        {
            // Copies header fields and core bands only; Front, Rear and Bias start empty so Cross
            // can fill them.
            var t = new FloorSpec { Level = s.Level, Title = s.Title, Height = s.Height, Bottom = s.Bottom, Top = s.Top, Prog = s.Prog, Tpl = s.Tpl };
            t.Core.AddRange(s.Core);
            return t;
        }
        /* 2.5: ghép Chế độ độ sâu riêng — Front và Rear tách riêng theo tổ
         * (mỗi tổ nhiều Chế độ) rồi ghép từng cặp hai dải. */
        private static void Cross(List<FloorSpec> alts, FloorSpec b0,
            List<List<Band>> fronts, List<List<Band>> rears, List<double> fb, List<double> rb)
        {
            // Every front set is paired with every rear set, and Bias is their weights added; 2
            // fronts and 3 rears give 6 alternatives. fb and rb must line up with fronts and rears
            // by index.
            for (int i = 0; i < fronts.Count; i++)
                for (int j = 0; j < rears.Count; j++)
                {
                    var f = Copy(b0);
                    f.Front.AddRange(fronts[i]); f.Rear.AddRange(rears[j]);
                    f.Bias = fb[i] + rb[j]; alts.Add(f);
                }
        }
    }
}
