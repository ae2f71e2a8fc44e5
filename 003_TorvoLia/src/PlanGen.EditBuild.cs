/*
 * Turns a hand-edited floor layout (per-floor front and rear module lists, core bands and
 * core-cell overrides) into a generated plan. For each level, EditBuild builds a FloorSpec in a
 * fixed order: core bands are copied and EdXCell may convert the first core cell. EdOwnWc and
 * EdZone then turn each zone's modules into bands and record which module owns each band, and
 * EdCoreExt followed by EdCoreSet reconcile core cells with the neighbouring bands. A floor that
 * fails to build is retried, first without hand-set depths and then with extra lot depth, before
 * being marked Broken. The recorded band ownership lets EdFurnCells place each module's furniture
 * into a built cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia {
    public static partial class PlanGen {
        private static List<PlanGen.Band> EdZone(List<PgMod> mods, bool front, PgOpt o, PgLevel L, PlanGen.Variant v, double netW, double cor, out List<int> own) {
            int n = mods.Count;
            List<int> ord = front ? Enumerable.Range(0, n).Reverse().ToList() : Enumerable.Range(0, n).ToList();
            bool hasBal = mods.Any(m => m.U == "BAL");
            List<PlanGen.Band> bands = new List<PlanGen.Band>();
            List<int> owner = new List<int>();
            // Every band goes through add, so bands and owner stay index-aligned, and the later
            // Insert and Reverse calls keep them aligned.
            Action<PlanGen.Band, int> add = (b, o) => { bands.Add(b); owner.Add(o); };
            // Returns null when a module yields no band, for example SAN with o.Front of 0. Those
            // modules are skipped and own no band.
            Func<string, PlanGen.Band> make = u => {
                switch (u) {
                    case "SAN": return o.Front > 0 ? PlanGen.Out(new PlanGen.Band("san", o.Front, o.Front, o.Front).C("SAN")) : null;
                    case "THONGT": // thông tầng: trừ bề dày ban công
                        // Example: Front 3000 with a BAL module gives 1800. Front 1200 gives 0,
                        // which is below 100, so no band is made.
                        var ww = hasBal ? Math.Max(0.0, o.Front - 1200) : o.Front;
                        return ww >= 100 ? PlanGen.Out(new PlanGen.Band("thongt", ww, ww, ww).C("THONG")) : null;
                    case "STHUONG": return PlanGen.Air(new PlanGen.Band("sthuong", 1200, 3000, 30000).C("STHUONG"), 4);
                    case "BAL": var b = PlanGen.Out(new PlanGen.Band("bancong", 900, 1200, 1400).C("BAL")); b.Wt = .2; return b;
                    case "SANH": return new PlanGen.Band("sanh", Math.Max(800, o.Flight), 1000, 1300).C("HALL");
                    case "SANHTM": return new PlanGen.Band("sanhtm", 1200, 1400, 1800).C("HALL");
                    // A set rear setback gives a fixed band. Otherwise SANSAU stretches between
                    // 1200 and 3000.
                    case "SANSAU": return o.Rear > 0 ? PlanGen.Out(new PlanGen.Band("sansau", o.Rear, o.Rear, o.Rear).C("SANSAU")) : PlanGen.OutAir(new PlanGen.Band("sansau", 1200, 1800, 3000).C("SANSAU"), 1);
                    case "PHOI": return PlanGen.Air(new PlanGen.Band("phoi", 1200, 3000, 30000).C("PHOI"), 4);
                    case "THONG": return o.Rear > 0 ? PlanGen.Out(new PlanGen.Band("thong", o.Rear, o.Rear, o.Rear).C("THONG")) : null;
                    case "LOGIA": return PlanGen.OutAir(new PlanGen.Band("logia", 1000, 1200, LiftShaft).C("BAL"), 1);
                    default: return null;
                }
            };
            foreach (int i in ord) if (PlanGen.EdGroup(mods[i].U) == 'I') { var x = make(mods[i].U); if (x != null) add(x, i); }
            List<int> phong = ord.Where(i => PlanGen.EdGroup(mods[i].U) == 'P').ToList();
            List<int> addP = new List<int>();
            // addP receives, for each band returned, the index into phong of the module that
            // produced it. The next line maps that index back to the module's index in mods.
            var ph = PlanGen.ZoneBands(phong.Select(i => mods[i].U).ToList(), front && L.Living, o, L, v.Tpl, v.Sw, netW, cor, true, true, addP);
            for (int k = 0; k < ph.Count; k++) add(ph[k], phong[addP[k]]);
            foreach (int i in ord) { char g = PlanGen.EdGroup(mods[i].U); if (g == 'O' || g == 'R') { var x = make(mods[i].U); if (x != null) add(x, i); } }
            foreach (int i in ord) if (PlanGen.EdGroup(mods[i].U) == 'L') { var x = make(mods[i].U); if (x != null) add(x, i); }
            // A hand depth pins only the deepest non-Out band the module owns, and never below
            // that band's Min. Example: Min 2400 and Depth 2000 pin the band at 2400.
            for (int i = 0; i < n; i++) {
                if (mods[i].Depth <= 0) continue;
                int bh = -1;
                for (int k = 0; k < bands.Count; k++) if (owner[k] == i && !bands[k].Out)
                        if (bh < 0 || bands[k].Tgt > bands[bh].Tgt) bh = k;
                if (bh < 0) continue;
                var tgt = bands[bh];
                double dep = Math.Max(tgt.Min, mods[i].Depth);
                tgt.Min = dep; tgt.Tgt = dep; tgt.Max = dep; // chiều sâu cứng của người sửa
            }
            // With no rooms and no STHUONG/PHOI, a heavily weighted TRONG band is added to take up
            // the spare depth. It is left out only in the rear zone of template A when there are
            // no modules. It goes after the I-group bands and has owner -1.
            if (phong.Count == 0 && !mods.Any(m => m.U == "STHUONG" || m.U == "PHOI") && (front || v.Tpl != "A" || n != 0)) {
                var f = new PlanGen.Band("trong", 0, LiftShaft, 60000).C("TRONG"); f.Wt = 5;
                int idx = mods.Count(m => PlanGen.EdGroup(m.U) == 'I');
                bands.Insert(idx, f); owner.Insert(idx, -1);
            }
            // Before any reversal, the last rear band is the outermost one. It gets weight 3
            // unless it is Out or already weighted 2 or more.
            if (!front && bands.Count > 0 && !bands.Last().Out && bands.Last().Wt < 2) bands.Last().Wt = 3;
            if (front) { bands.Reverse(); owner.Reverse(); }
            own = owner;
            return bands;
        }

        /// <summary>
        /// Needs BandMod and BandZone filled by EditBuild first. Furniture whose cell kind has no
        /// match in the module's own bands is dropped.
        /// </summary>
        private static void EdFurnCells(PgFloor fl, PgEditFloor ef)
        {
            if (fl.BandMod == null) return;
            foreach (char z in new char[] { 'F', 'R' }) {
                List<PgMod> mods = z == 'F' ? ef.Front : ef.Rear;
                for (int i = 0; i < mods.Count; i++) {
                    if (mods[i].Furn.Count == 0) continue;
                    foreach (var g in mods[i].Furn.GroupBy(f => f.Cell)) {
                        // Picks the largest non-Ext cell of the furniture's kind among the cells
                        // whose band belongs to this module in the same zone. The bounds test
                        // keeps BandZone and BandMod lookups inside the arrays.
                        var best = fl.Cells.Where(q => !q.Ext && q.Kind == g.Key && q.Band >= 0 && q.Band < fl.BandMod.Length && fl.BandZone[q.Band] == z && fl.BandMod[q.Band] == i)
                            .OrderByDescending(q => (q.NX1 - q.NX0) * (q.NY1 - q.NY0)).FirstOrDefault();
                        if (best != null) {
                            if (best.Furn == null) best.Furn = new List<PgFurn>();
                            best.Furn.AddRange(g);
                        }
                    }
                }
            }
        }

        private static List<PgMod> EdOwnWc(List<PgMod> mods, PlanGen.Band core, bool front)
        {
            if (core == null || !core.Cells.Any(c => c.K == "WCR" && !c.E)) return mods;
            List<PgMod> ms = mods.Select(m => m.Clone()).ToList();
            foreach (int i in front ? Enumerable.Range(0, ms.Count).Reverse() : Enumerable.Range(0, ms.Count)) {
                char g = PlanGen.EdGroup(ms[i].U);
                if (g == 'I') continue;
                if (g != 'P' || (ms[i].U != "PNE" && ms[i].U != "PNW")) break;
                ms[i].U = "PN";
                break;
            }
            return ms;
        }

        private static void EdXCell(PlanGen.FloorSpec fs, PgEditFloor ef)
        {
            if (fs.Core.Count == 0) return;
            PlanGen.Band core0 = fs.Core[0];
            if (core0.Cells.Count < 2 || !core0.Cells.Any(c => c.K == "TM")) return;
            PlanGen.Cs left = core0.Cells[0];
            if (left.K == "TM" || left.K == "HALL" || left.K == "COR" || left.K == "THANG" || ef.CoreSet.ContainsKey("0:0")) return;
            if (ef.Front.Any(m => PlanGen.EdGroup(m.U) == 'I')) return;
            PgMod pn = ef.Front.LastOrDefault(m => PlanGen.EdGroup(m.U) == 'P');
            if (pn == null || ef.Front.IndexOf(pn) != ef.Front.Count - 1) return;
            if (pn.U != "PNE" && pn.U != "PNW") return;
            PlanGen.Band b = PlanGen.CloneBand(core0);
            b.Cells[0].K = "WCR";
            b.Cells[0].E = false;
            fs.Core[0] = b;
        }

        /// <summary>
        /// Applies user overrides keyed "row:col". Malformed or out-of-range keys are skipped. Each
        /// accepted key edits a cloned band that replaces fs.Core[r], so later keys see earlier
        /// edits.
        /// </summary>
        private static void EdCoreSet(PlanGen.FloorSpec fs, Dictionary<string, string> set)
        {
            if (set == null || set.Count == 0) return;
            string[] notRoom = new string[] { "HALL", "COR", "BAL", "STHUONG", "PHOI", "SAN", "SANSAU", "THONG", "GT", "WC", "WCR", "THANG", "TM", "GIAT", "KHO", "TRONG" };
            foreach (var kv in set) {
                string[] ix = kv.Key.Split(':');
                int r, c;
                if (ix.Length != 2 || !int.TryParse(ix[0], out r) || !int.TryParse(ix[1], out c) || r < 0 || r >= fs.Core.Count || c < 0 || c >= fs.Core[r].Cells.Count) continue;
                PlanGen.Band b = PlanGen.CloneBand(fs.Core[r]);
                PlanGen.Cs cs = b.Cells[c];
                // thang và TM giữ nguyên
                if (cs.K == "THANG" || cs.K == "TM") continue;
                if (kv.Value == "+") {
                    // Row 0 borrows from the last front band and the last row from the first rear
                    // band, so a one-row core prefers the front. Middle rows get no source and
                    // become TRONG.
                    PlanGen.Band src = r == 0 && fs.Front.Count > 0 ? fs.Front[fs.Front.Count - 1] : r == fs.Core.Count - 1 && fs.Rear.Count > 0 ? fs.Rear[0] : null;
                    string file = src == null ? null : src.Cells.Where(q => !q.E && !notRoom.Contains(q.K)).Select(q => q.K).FirstOrDefault();
                    if (file == null) { cs.K = "TRONG"; cs.E = false; }
                    else { cs.K = file; cs.E = true; }
                }
                else { cs.K = kv.Value; cs.E = false; }
                fs.Core[r] = b;
            }
        }

        /// <summary>
        /// Repairs core cells against the adjacent zone band. First, an E first cell that differs
        /// from the neighbour's first cell takes the neighbour's kind, or TRONG if that kind is not
        /// a room. Then cells that are "missing" are rewritten on a freshly built row.
        /// </summary>
        private static void EdCoreExt(PlanGen.FloorSpec fs)
        {
            // Built once from the bands as they are on entry and not refreshed when rows change
            // below.
            HashSet<string> has = new(fs.Front.Concat(fs.Core).Concat(fs.Rear).SelectMany(b => b.Cells).Where(c => !c.E).Select(c => c.K));
            string[] notRoom = new string[] { "HALL", "COR", "BAL", "STHUONG", "PHOI", "SAN", "SANSAU", "THONG", "GT", "WC", "WCR", "THANG", "TM", "GIAT", "KHO" };
            for (int r = 0; r < fs.Core.Count; r++) {
                PlanGen.Band b = fs.Core[r];
                PlanGen.Band nb = r == 0 && fs.Front.Count > 0 ? fs.Front[fs.Front.Count - 1] : r == fs.Core.Count - 1 && fs.Rear.Count > 0 ? fs.Rear[0] : null;
                if (nb == null) continue;
                bool empty = nb.Cells.Any(c => c.K == "TRONG"), nbPn = nb.Cells.Any(c => c.K == "PN");
                if (b.Cells.Count > 1 && b.Cells[0].E && nb.Cells.Count > 0 && nb.Cells[0].K != b.Cells[0].K && !empty)
                {
                    string nk = nb.Cells[0].K;
                    bool eligible = (!nb.Out && !notRoom.Contains(nk)) || nk == "WC" || nk == "WCR";
                    PlanGen.Band row = PlanGen.CloneBand(b);
                    row.Cells[0].K = eligible ? nk : "TRONG";
                    row.Cells[0].E = eligible;
                    fs.Core[r] = b = row;
                }
                // A cell is missing when it is E but its kind is absent as a non-E cell anywhere
                // on the floor, or when it is a non-E WCR whose neighbour band has no PN cell.
                bool mis(PlanGen.Cs c) => c.E && !has.Contains(c.K) || c.K == "WCR" && !c.E && !nbPn;
                if (!b.Cells.Any(mis)) continue;
                string file = empty ? "TRONG" : nb.Cells.Where(c => !c.E && !notRoom.Contains(c.K)).Select(c => c.K).FirstOrDefault();
                PlanGen.Band row2 = new(b.Id, b.Min, b.Tgt, b.Max) { Wt = b.Wt, Out = b.Out };
                foreach (PlanGen.Cs c in b.Cells) {
                    PlanGen.Cs q = new(c.K, c.W, c.Min) { U = c.U, E = c.E };
                    if (mis(c)) {
                        // WCR becomes WC, or TRONG next to an empty band. Other missing cells take
                        // the neighbour's first room kind. If there is none, the cell is kept as
                        // it was.
                        if (c.K == "WCR" && !c.E) q.K = empty ? "TRONG" : "WC";
                        else if (file != null) { q.K = file; q.E = file != "TRONG"; }
                    }
                    row2.Cells.Add(q);
                }
                fs.Core[r] = row2;
            }
        }

        /// <summary>
        /// Builds levels up to the smaller of the option levels and the edited floors. Example: W
        /// 5000 and To 200 give netW 4600, so the corridor width is 1000.
        /// </summary>
        public static PgPlan EditBuild(PgEdit e) {
            PgOpt o = e.O;
            PlanGen.Variant v = (PlanGen.Variant)e.V;
            double netW = o.W - 2 * o.To;
            double cor = netW < 3000 ? 900 : 1000;
            PgPlan plan = new();
            plan.W = o.W;
            plan.D = o.D;
            plan.Key = "EDIT" + v.Key;
            int nLv = o.Levels.Count;
            double coreLen = e.CoreLen;
            for (int i = 0; i < nLv && i < e.Floors.Count; i++) {
                PgLevel L = o.Levels[i];
                PgEditFloor ef = e.Floors[i];
                PlanGen.FloorSpec fs = new();
                fs.Level = i + 1;
                fs.Bottom = i == 0;
                fs.Top = i == nLv - 1;
                fs.Tpl = v.Tpl;
                fs.Prog = new() { Tum = L.Tum, Living = L.Living };
                fs.Title = L.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (i + 1);
                fs.Height = i == 0 ? o.H1 : o.Hn;
                fs.Core.AddRange(ef.Core);
                EdXCell(fs, ef);
                List<int> fOwn, rOwn;
                // The front zone is checked against the first core band and the rear zone against
                // the last core band.
                fs.Front = EdZone(EdOwnWc(ef.Front, fs.Core.Count > 0 ? fs.Core[0] : null, true), true, o, L, v, netW, cor, out fOwn);
                fs.Rear = EdZone(EdOwnWc(ef.Rear, fs.Core.Count > 0 ? fs.Core[^1] : null, false), false, o, L, v, netW, cor, out rOwn);
                EdCoreExt(fs);
                // Runs after EdCoreExt so user overrides win over automatic repairs.
                EdCoreSet(fs, ef.CoreSet);
                // Only templates A and G use the variant's entry setting. All others use 2.
                int entry = v.Tpl != "A" && v.Tpl != "G" ? 2 : v.Entry;
                double did;
                List<string> names = new();
                PgFloor f = PlanGen.Build(fs, o, e.Yc, PlanGen.CoreGross(fs, o), v.Mirror, entry, out did, names);
                // First fallback, used only when some module has a hand depth: rebuild with every
                // depth cleared on a cloned edit floor. The already-adjusted core is reused. On
                // success the spec and both ownership lists are swapped together.
                if (f == null && (ef.Front.Any(m => m.Depth > 0) || ef.Rear.Any(m => m.Depth > 0))) {
                    PlanGen.FloorSpec fs2 = new(){Level=fs.Level,Bottom=fs.Bottom,Top=fs.Top,Tpl=fs.Tpl,Prog=fs.Prog,Title=fs.Title,Height=fs.Height};
                    fs2.Core.AddRange(fs.Core);
                    PgEditFloor ef2 = ef.Clone();
                    foreach (PgMod m in ef2.Front.Concat(ef2.Rear)) m.Depth = 0;
                    List<int> fo2, ro2;
                    fs2.Front = EdZone(EdOwnWc(ef2.Front, fs2.Core.Count > 0 ? fs2.Core[0] : null, true), true, o, L, v, netW, cor, out fo2);
                    fs2.Rear = EdZone(EdOwnWc(ef2.Rear, fs2.Core.Count > 0 ? fs2.Core[^1] : null, false), false, o, L, v, netW, cor, out ro2);
                    EdCoreExt(fs2);
                    List<string> names2 = new();
                    PgFloor g = PlanGen.Build(fs2, o, e.Yc, PlanGen.CoreGross(fs2, o), v.Mirror, entry, out did, names2);
                    if (g != null) { f = g; fs = fs2; fOwn = fo2; rOwn = ro2;
                        f.Notes.Add("Chiều sâu đặt tay không vừa lô — đang để tự co giãn"); }
                }
                // Second fallback: up to 40 tries that deepen a cloned lot by MissTho each time.
                // The core position also moves when the failure names the front-of-stair check.
                // Even a success stays Broken, and the note quotes the first attempt's failure
                // names.
                if (f == null) {
                    PgOpt o2 = o.Clone();
                    double y2 = e.Yc;
                    for (int tr = 0; tr < 40 && f == null; tr++) {
                        List<string> names2 = new();
                        f = PlanGen.Build(fs, o2, y2, PlanGen.CoreGross(fs, o2), v.Mirror, entry, out did, names2);
                        if (f != null) break;
                        if (string.Join(" ", names2.ToArray()).Contains("trước thang cần")) y2 += MissTho;
                        o2.D += MissTho;
                    }
                    if (f == null) { f = new PgFloor(); f.Level = fs.Level; f.Title = fs.Title; f.Height = fs.Height; }
                    f.Broken = true;
                    f.Notes.Insert(0, "LỖI: không đủ chiều sâu lô" + (names.Count > 0 ? " (" + Need(names[0]) + ")" : "") + " — bớt / thu nhỏ mô-đun hoặc dời lõi");
                }
                if (f.Cells.Any(c => c.Kind == "TRONG")) f.Notes.Insert(0, "Còn chỗ trống — kéo mô-đun (phòng) thả vào");
                if (f.Cells.Count > 0) {
                    PlanGen.Openings(f, o, fs, v);
                    PlanGen.StairOf(f, o, v, fs);
                    f.Score = PlanGen.ScoreFloor(f, o, fs, v);
                    string why = PlanGen.Invalid(f, o);
                    if (why != null && why.StartsWith("phần nối ") && why.EndsWith(" không liền phòng chính")) {
                        // 9 and 23 are the lengths of the prefix and suffix tested on the line
                        // above, so kind is the text between them.
                        string kind = why.Substring(9, why.Length - 9 - 23);
                        why = "ô cạnh thang thuộc " + kind + " — thả mô-đun " + kind + " vào tầng này (hoặc đổi lõi)";
                    }
                    if (why != null) f.Notes.Insert(0, "LỖI: " + why);
                    if (i == 0 && !f.Opens.Any(q => q.Kind == "CUACHINH" || q.Kind == "CUON")) f.Notes.Insert(0, "LỖI: tầng 1 chưa có cửa chính — đặt phòng khách / để xe / gara ở mặt tiền");
                }
                int nF = fs.Front.Count;
                int nC = fs.Core.Count;
                int nR = fs.Rear.Count;
                // Ownership arrays run front, core, rear in band order. Core bands get -1, and
                // fOwn/rOwn must match the fs finally used.
                f.BandMod = new int[nF + nC + nR];
                f.BandZone = new char[nF + nC + nR];
                for (int k = 0; k < nF; k++) {
                    f.BandMod[k] = fOwn[k];
                    f.BandZone[k] = 'F';
                }
                for (int k = 0; k < nC; k++) {
                    f.BandMod[nF + k] = -1;
                    f.BandZone[nF + k] = 'C';
                }
                for (int k = 0; k < nR; k++) {
                    f.BandMod[nF + nC + k] = rOwn[k];
                    f.BandZone[nF + nC + k] = 'R';
                }
                EdFurnCells(f, ef);
                f.Spec = fs;
                plan.Floors.Add(f);
            }
            PlanGen.Number(plan, o);
            // Column placement at Yc and Yc + coreLen, and the stacking check, run only when no
            // floor is Broken.
            if (plan.Floors.All(f => !f.Broken)) {
                PlanGen.Columns(plan, o, new double[] { e.Yc, e.Yc + coreLen }, false);
                plan.Notes.AddRange(PlanGen.CheckStack(plan));
            }
            plan.Summary = "Tự bố trí — " + PlanGen.TplName(v.Tpl) + (v.Tpl == "C" && e.O.Lift ? (v.LiftX ? " + thang máy, có ô phòng cạnh" : " + thang máy sát tường") : "") + (v.Mirror ? " (thang bên phải)" : " (thang bên trái)");
            plan.Src = new PlanGen.PlanSrc { V = v, Yc = e.Yc, O = o };
            return plan;
        }

        /// <summary>
        /// Turns each "trước|sau thang cần N có M" fragment into metres with vi-VN formatting,
        /// clamping a negative M to 0. Example: "trước thang cần 2500 có -300" gives "phía trước
        /// thang cần 2,50 m, có 0,00 m".
        /// </summary>
        static string Need(string n) {
            CultureInfo vn = CultureInfo.GetCultureInfo("vi-VN");
            var parts = new List<string>();
            foreach (Match m in Regex.Matches(n, @"(trước|sau) thang cần (\d+) có (-?\d+)")) parts.Add("phía " + m.Groups[1].Value + " thang cần " + (double.Parse(m.Groups[2].Value) / 1000).ToString("0.00", vn) + " m, có " + (Math.Max(0, double.Parse(m.Groups[3].Value)) / 1000).ToString("0.00", vn) + " m");
            return parts.Count > 0 ? string.Join("; ", parts.ToArray()) : "mô-đun dài hơn lô";
        }

        /// <summary>
        /// Tries core positions on a 100 mm grid between the setback limits, rebuilding the whole
        /// plan each time and skipping any result with a Broken floor. Example: Front 1000, D
        /// 20000, Rear 2000 and CoreLen 4000 give 1600..13400, which is 119 builds. e.Yc is left at
        /// the best position, or restored to its original value if none fits.
        /// </summary>
        public static bool EditFitCore(PgEdit e) {
            if (e == null || e.Tpl == "A") return false;
            PgOpt o = e.O;
            double orig = e.Yc, lo = o.Front + 600, hi = o.D - o.Rear - e.CoreLen - 600;
            double best = double.MaxValue, bestY = orig;
            for (double y = Math.Ceiling(lo / 100) * 100; y <= hi; y += 100) {
                e.Yc = y;
                PgPlan p = EditBuild(e);
                if (p.Floors.Any(f => f.Broken)) continue;
                // The summed floor scores are penalised by 1 per 200 mm moved. Example: moving
                // 1000 mm adds 5.
                double s = p.Floors.Sum(f => f.Score) + Math.Abs(y - orig) / 200.0;
                if (s < best) { best = s; bestY = y; }
            }
            e.Yc = bestY;
            // True only when some position fitted and it differs from the original by more than 1
            // mm.
            return best < double.MaxValue && Math.Abs(bestY - orig) > 1;
        }

        public static void EditMirror(PgEdit e) {
            PlanGen.Variant v = (PlanGen.Variant)((PlanGen.Variant)e.V).MemberwiseCloneV();
            v.Mirror = e.Mirror;
            // Rebuilds the key from the variant fields, so the mirrored variant gets a key
            // distinct from the unmirrored one.
            v.Key = v.Tpl + v.Sk + (v.Mirror ? "P" : "T") + (v.Entry > 0 ? "t" : "s") + (v.Well ? "G" : "-") + (v.LiftX ? "x"  :"");
            e.V = v;
        }

        /// <summary>
        /// The destination keeps its own L-group modules, front ones first and rear ones last.
        /// Every other module is replaced by clones of the source's non-L modules, and the source's
        /// L modules are not copied.
        /// </summary>
        public static void EditCopyFloor(PgEdit e, int from, int to) {
            PgEditFloor s = e.Floors[from];
            PgEditFloor d = e.Floors[to];
            var hallF = d.Front.Where(m => PlanGen.EdGroup(m.U) == 'L').ToList();
            var hallR = d.Rear.Where(m => PlanGen.EdGroup(m.U) == 'L').ToList();
            d.Front = hallF.Concat(s.Front.Where(m => !(PlanGen.EdGroup(m.U) == 'L')).Select(m => m.Clone())).ToList();
            d.Rear = s.Rear.Where(m => !(PlanGen.EdGroup(m.U) == 'L')).Select(m => m.Clone()).Concat(hallR).ToList();
        }
    }
}
