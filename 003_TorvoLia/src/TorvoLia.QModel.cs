/*
 * Builds a quantity takeoff from a project's items, the per-name counts found on the drawing and
 * the strip or panel instances measured there. Build0 turns each item into one or more QGroups by
 * grouping identical laid-out members, or by using the item's manual quantity. In beam mode it
 * then adds a synthetic group of negative or adjusting parts for beam intersections; in foundation
 * mode it does the same for strip-footing overlaps. Pile counts are derived from the pile-cap
 * groups already built. Finally every group's parts are summed into coded sections, and its bars
 * into weights by diameter and by steel class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorvoLia
{
    // { Tên, chuỗi nhịp, L, X, Y, góc xoay, rộng } — 1 dòng = 1 thân dài liên tục.

    public class StripInst
    {
        /// <summary>
        /// One measured instance on the drawing. Spans is null for plain linear members, which is
        /// how they are told apart from beam runs; X and Y are matched against slab-plan coverage
        /// within 1 unit.
        /// </summary>
        public string Name; public string Spans; public double L, X, Y, Rot, W;
        public bool Panel;        // tấm (đúc trước / sàn)
        public double RbL, RbR;   // độ lệch tại 2 đầu: chiều dài sườn = L - RbL - RbR
        /// <summary>
        /// In selective mode, a beam body is only counted when its strip's Sel is true.
        /// </summary>
        public bool Sel = true;
    }

    // Một nhóm tổng hợp: 1 dòng bảng tiên lượng ứng với 1 loại cấu kiện.
    public class QGroup
    {
        /// <summary>
        /// P is the parameter set given to Calc.Run. Laid-out groups get a copy, while
        /// manual-quantity groups reuse the item's own dictionary.
        /// </summary>
        public Mong It; public Dictionary<string, double> P;
        public int N;                    // số lượng (cả nhịp liên tục / mọi ô giống hệt nhau)
        public string Label;             // hiển thị tên ở dòng bảng tiên lượng
        public string Where;             // ghi chú vị trí / nguồn số lượng (ví dụ "3 dầm trên bản vẽ")
        /// <summary>
        /// Every part and bar in R describes a single member, and is multiplied by N when totals
        /// are built.
        /// </summary>
        public Res R; public bool Lay;   // Lay=true: số lượng & vị trí đọc từ bản vẽ
    }
    /// <summary>
    /// N is the group count times the part multiplier K, and T is N times the part value V.
    /// </summary>
    public class QLine { public QGroup Gr; public Part Pt; public int N; public double T; }
    public class QSec
    {
        public string Code, Title, Unit;
        /// <summary>
        /// Sum is the running total of T over Lines.
        /// </summary>
        public List<QLine> Lines = new List<QLine>(); public double Sum;
    }
    public class QModel
    {
        public List<QGroup> Gs = new List<QGroup>();
        public List<QSec> Secs = new List<QSec>();
        public double StA, StB, StC, Kg, PA, PB, PC;          // thép: nhóm A/B/C cho cấu kiện (St) và cho cọc (P)
        public int Piles;                                      // tổng số cọc
        public bool StripFromLayout;                           // có dầm đi thanh được đếm/đo trực tiếp trên bản vẽ (→ kiểm tra khoảng cách thanh)
        public bool Beams, FromSel;                            // dầm (hệ dầm-sàn) / tổng hợp từ bản vẽ
        public bool Body;
        public string Label;                                   // ghi chú phân loại
        public int SelCount;                                   // số dầm/tấm được chọn trên hình (tổng hợp chọn lọc)
        public JoinResult Join;
        public BeamJoinResult BJoin;
        /// <summary>
        /// Returns 0 when no section has the code, including sections dropped for having no lines.
        /// </summary>
        public double SumOf(string code) => (Secs.FirstOrDefault(x => x.Code == code)?.Sum) ?? 0;
        /// <summary>
        /// Keyed by bar diameter in ascending order; the value is total kg over all groups.
        /// </summary>
        public SortedDictionary<int, double> ByDia = new SortedDictionary<int, double>();

        /// <summary>
        /// Counts piles under caps of type "coc" with shape 0 whose Dc lies within 1 of this pile's
        /// D. For example, caps of 4 piles × 3 groups and 2 piles × 5 groups give 22.
        /// </summary>
        public static int PilesFor(Mong pile, IEnumerable<QGroup> capGroups)
        {
            return capGroups.Where(g => g.It.Type == "coc" && g.P["shape"] == 0
                && Math.Abs(g.P["Dc"] - pile.P["D"]) < 1)
                .Sum(g => g.R.Piles.Count * g.N);
        }

        /// <summary>
        /// Foundation-mode overload: no beams, no columns, and no selective filtering.
        /// </summary>
        public static QModel Build(Project prj, Dictionary<string, int> counts, List<StripInst> strips) => Build(prj, counts, strips, false);
        public static QModel Build(Project prj, Dictionary<string, int> counts, List<StripInst> strips, bool beams,
            List<List<double[]>> cols = null, bool sel = false, HashSet<string> full = null)
        {
            // Build0 runs inside the disposable scope from Ctx.Mode(beams), so the Ctx.Body, Ctx.G
            // and Ctx.GS reads inside it see that mode. The scope is released once Build0 returns
            // or throws.
            using (Ctx.Mode(beams)) { return Build0(prj, counts, strips, beams, cols, sel, full); }
        }
        static QModel Build0(Project prj, Dictionary<string, int> counts, List<StripInst> strips, bool beams,
            List<List<double[]>> cols, bool sel0, HashSet<string> full)
        {
            var m = new QModel { Beams = beams, FromSel = sel0 };
            // Runs only for foundations, and before any strip below is grouped.
            if (!beams) StripRib.Assign(prj, strips);
            // True only in selective mode for items not listed in full; a null full makes every
            // item selective. Selective items ignore manual quantities and count only what was
            // picked on the drawing.
            Func<Mong, bool> Sel = it => sel0 && (full == null || !full.Contains(it.Id));
            // Items of type "cocbt" are skipped here and handled after the loop, because their
            // count depends on the cap groups built in it.
            var types = Defs.PartTypes(beams);
            m.Body = Ctx.Body;
            var bodies = beams ? BeamJoin.Bodies(prj, strips) : new List<BeamBody>();
            // Records which group each beam body landed in, so the intersection step can look up
            // per-member volumes.
            var bodyGroup = new Dictionary<BeamBody, QGroup>();
            // Loaded on the first panel that needs it, then reused for every later panel.
            List<Tuple<double, double, string>> cover = null;
            foreach (var it in prj.Items.Where(i => i.Type != "cocbt" && types.Contains(i.Type)))
            {
                // --- dầm: nhóm theo chuỗi nhịp & dầm biên ---
                if (Defs.IsBeam(it.Type))
                {
                    // A selective item keeps only bodies whose strip is selected; otherwise every
                    // body of the item is kept.
                    var bl = bodies.Where(b => ReferenceEquals(b.It, it) && (b.S.Sel || !Sel(it))).ToList();
                    if (bl.Count > 0)
                    {
                        if (it.QtyAuto || Sel(it))
                        {
                            // Beams with the same span string and edge flag form one group, for
                            // example key "5000 6000|1" for an edge beam.
                            foreach (var g in bl.GroupBy(b => b.S.Spans + "|" + (b.Edge ? 1 : 0)))
                            {
                                var b0 = g.First();
                                // The first body's parameters stand for the whole group.
                                var P = new Dictionary<string, double>(b0.P);
                                var qg = new QGroup { It = it, P = P, N = g.Count(), Label = it.Name + " (" + b0.S.Spans.Replace(" ", "+") + ")" + (b0.Edge ? " - dầm biên" : "") };
                                qg.Where = g.Count() + " dầm trên bản vẽ";
                                qg.R = Calc.Run(it.Type, P);
                                qg.Lay = true;                        // mục chọn: số lượng & vị trí đọc từ bản vẽ
                                m.Gs.Add(qg);
                                foreach (var bb in g) bodyGroup[bb] = qg;
                            }
                            // Skips the manual-quantity fallback below.
                            continue;
                        }
                    }
                    // Reached when there are no laid-out bodies, or when the item is neither auto
                    // nor selective; in selective mode nothing is added.
                    if (it.Qty > 0 && !Sel(it))
                        m.Gs.Add(new QGroup { It = it, P = it.P, N = it.Qty, Label = it.Name + " (" + BeamCalc.SpansKey(Calc.SpansOf(it.P)).Replace(" ", "+") + ")", Where = "", R = Calc.Run(it.Type, it.P) });
                }
                else if (Defs.IsPanel(it.Type))
                {
                    var mt = strips.Where(s => s.Panel && string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (mt.Count > 0)
                    {
                        if (it.QtyAuto || Sel(it))
                        {
                            if (cover == null) cover = SlabShop.Covered(prj);
                            // Returns the name of the coverage entry whose point lies within 1
                            // unit of the strip's X and Y, or null if none does.
                            Func<StripInst, string> mbOf = s => { var q = cover.FirstOrDefault(z => Math.Abs(z.Item1 - s.X) < 1 && Math.Abs(z.Item2 - s.Y) < 1); return q != null ? q.Item3 : null; };
                            // The key is the short side × long side plus the plan name, so
                            // 3000×4500 and 4500×3000 panels share a group; Lx and Ly still come
                            // from the first panel's L and W.
                            foreach (var g in mt.GroupBy(s => Math.Round(Math.Min(s.L, s.W)) + "x" + Math.Round(Math.Max(s.L, s.W)) + "|" + mbOf(s)))
                            {
                                var mt0 = g.First();
                                var P = new Dictionary<string, double>(it.P);
                                P["Lx"] = Math.Round(mt0.L); P["Ly"] = Math.Round(mt0.W);
                                string mb = mbOf(mt0);
                                var rr = Calc.Run(it.Type, P);
                                if (mb != null) { rr.Bars.Clear(); rr.Kg = 0; }   // thép theo mặt bằng → tính trong khối / bảng thép
                                var qg = new QGroup { It = it, P = P, N = g.Count(), Label = it.Name + " (" + Calc.I(P["Lx"]) + "x" + Calc.I(P["Ly"]) + ")" + (mb != null ? " - thép theo mặt bằng " + mb : "") };
                                qg.Where = g.Count() + " ô trên bản vẽ";
                                qg.R = rr;
                                qg.Lay = true;
                                m.Gs.Add(qg);
                            }
                            continue;
                        }
                    }
                    if (it.Qty > 0 && !Sel(it))
                        m.Gs.Add(new QGroup { It = it, P = it.P, N = it.Qty, Label = it.Name, Where = "", R = Calc.Run(it.Type, it.P) });
                }
                else if (Defs.IsLinear(it.Type))
                {
                    // Plain linear segments: no span string, not a panel, and a name that matches
                    // case-insensitively.
                    var lin = strips.Where(s => s.Spans == null && !s.Panel && string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (it.Type == "giang" && lin.Count > 0)
                    {   // Giằng móng (giằng đất): tính theo tuyến
                        if (it.QtyAuto || Sel(it))
                        {
                            var P = new Dictionary<string, double>(it.P);
                            // Tie beams collapse into one group with N = 1. The label shows P["L"]
                            // divided by 1000 to two decimals, along with the segment and run
                            // counts.
                            var gr = Calc.GiangRuns(lin, it.P["tru"]);
                            Calc.SetGiangRuns(P, gr);
                            string lab = it.Name + " (tổng L = " + (P["L"] / 1000).ToString("0.00", Calc.IC) + " m, " + lin.Count + " đoạn, " + gr.Count + " tuyến)";
                            m.Gs.Add(new QGroup { It = it, P = P, N = 1, Label = lab, Where = lin.Count + " đoạn trên bản vẽ", R = Calc.Run(it.Type, P), Lay = true });
                            continue;
                        }
                    }
                    // Cấu kiện thẳng khác: nhóm theo chiều dài & độ lệch hai đầu.
                    if (lin.Count > 0)
                    {
                        if (it.QtyAuto || Sel(it))
                        {
                            // Using min and max of the end offsets lets reversed segments merge.
                            // For example, L 5999.6 with offsets 200/0 and L 6000.2 with 0/200
                            // both give key "6000|0|200".
                            foreach (var g in lin.GroupBy(s => Math.Round(s.L) + "|" + Math.Min(s.RbL, s.RbR) + "|" + Math.Max(s.RbL, s.RbR)))
                            {
                                var s1 = g.First();
                                double l1 = Math.Round(s1.L);
                                double ra = Math.Min(s1.RbL, s1.RbR), rb = Math.Max(s1.RbL, s1.RbR);
                                var P = new Dictionary<string, double>(it.P); P["L"] = l1; P["rbL"] = ra; P["rbR"] = rb;
                                string lab = it.Name + " (L=" + (l1 / 1000).ToString("0.00", Calc.IC) + " m"
                                    + (ra + rb > 1 ? "; sườn " + ((l1 - ra - rb) / 1000).ToString("0.00", Calc.IC) + " m" : "") + ")";
                                m.Gs.Add(new QGroup { It = it, P = P, N = g.Count(), Label = lab, Where = g.Count() + " đoạn trên bản vẽ", R = Calc.Run(it.Type, P), Lay = true });
                            }
                            if (it.Type == "bang") m.StripFromLayout = true;      // móng băng: kiểm tra khoảng cách theo mặt bằng
                            continue;
                        }
                    }
                    if (it.Qty > 0 && !Sel(it))
                        m.Gs.Add(new QGroup { It = it, P = it.P, N = it.Qty, Label = it.Name, Where = "", R = Calc.Run(it.Type, it.P) });
                }
                else
                {
                    // Counts are keyed by the upper-case name, and a missing name leaves found at
                    // 0.
                    int found; counts.TryGetValue(it.Name.ToUpperInvariant(), out found);
                    int n = Sel(it) ? found : it.CountFor(found);
                    // Lay holds only when the drawing actually found positions and the item reads
                    // from it.
                    bool lay = (it.QtyAuto || Sel(it)) && found > 0;
                    if (n > 0) m.Gs.Add(new QGroup { It = it, P = it.P, N = n, Label = it.Name,
                                                     Where = lay ? found + " vị trí trên bản vẽ" : "", R = Calc.Run(it.Type, it.P), Lay = lay });
                }
            }

            // Trừ phần chồng bê tông/ván khuôn nơi các dầm giao nhau
            if (beams && Ctx.G("truGiaoD") > 0 && bodyGroup.Count > 0)
            {
                // Per-member total of V×K over the parts with the given code.
                var sum = new Func<QGroup, string, double>((qg, code) => qg.R.Parts.Where(pt => pt.Code == code).Sum(pt => pt.V * pt.K));
                var bb = bodyGroup.Keys.ToList();
                // Volumes and areas are scaled by 1e9 and 1e6 going in, and the results are
                // divided by the same factors when parts are created.
                var jr = BeamJoin.Compute(bb, cols, bb.Select(b => sum(bodyGroup[b], "BTD") * 1e9).ToArray(), bb.Select(b => sum(bodyGroup[b], "VKD") * 1e6).ToArray());
                m.BJoin = jr;
                var res = new Res();
                string note = " chỗ dầm giao nhau (" + jr.Count + " chỗ)";
                // A deduction needs at least one joint plus a threshold: 1e5 for concrete and 1e3
                // for formwork, in the scaled units. Adjustments are signed and apply even when
                // there are no joints.
                if (jr.Count > 0 && jr.Concrete > 1e5) res.Parts.Add(new Part { Code = "BTD", Name = "Trừ bê tông" + note, V = -jr.Concrete / 1e9 });
                if (jr.Count > 0 && jr.Form > 1e3) res.Parts.Add(new Part { Code = "VKD", Name = "Trừ ván khuôn" + note, V = -jr.Form / 1e6 });
                if (Math.Abs(jr.AdjConcrete) > 1e5) res.Parts.Add(new Part { Code = "BTD", Name = "Điều chỉnh bê tông theo cột, gối thực tế trên mặt bằng", V = jr.AdjConcrete / 1e9 });
                if (Math.Abs(jr.AdjForm) > 1e3) res.Parts.Add(new Part { Code = "VKD", Name = "Điều chỉnh ván khuôn theo cột, gối thực tế trên mặt bằng", V = jr.AdjForm / 1e6 });
                // A synthetic item with N = 1 carries these parts into the same sections as the
                // beams.
                if (res.Parts.Count > 0)
                    m.Gs.Add(new QGroup { It = new Mong { Id = "_giaodam", Type = "dam", Name = "giao nhau", Qty = 1 }, P = new Dictionary<string, double>(), N = 1, Label = "giao nhau", Where = jr.Count + " chỗ", R = res, Lay = true });
            }

            if (!beams && Ctx.G("truGiao") > 0)      // móng: trừ phần chồng ở chỗ giao nhau giữa các móng băng
            {
                var sg = new List<StripGeo>();
                foreach (var s in strips)
                {
                    // Only strips named after a "bang" item that is auto or selective take part.
                    var it = prj.Items.FirstOrDefault(i => i.Type == "bang" && (i.QtyAuto || Sel(i))
                        && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                    if (it != null) sg.Add(new StripGeo(it, s));
                }
                // An overlap needs at least two strips.
                if (sg.Count > 1)
                {
                    var jr = StripJoin.Compute(sg);
                    if (jr.Count > 0)
                    {
                        m.Join = jr;
                        var it = new Mong { Id = "_giao", Type = "bang", Name = "giao nhau", Qty = 1 };
                        var res = new Res();
                        string note = " chỗ giao nhau (" + jr.Count + " chỗ)";
                        // These values are already in section units, so they are negated without
                        // any scaling.
                        if (jr.Lining > 0) res.Parts.Add(new Part { Code = "BTL", Name = "Trừ bê tông lót" + note, V = -jr.Lining });
                        if (jr.Concrete > 0) res.Parts.Add(new Part { Code = "BTM", Name = "Trừ bê tông móng" + note, V = -jr.Concrete });
                        if (jr.Form > 0) res.Parts.Add(new Part { Code = "VK", Name = "Trừ ván khuôn" + note, V = -jr.Form });
                        m.Gs.Add(new QGroup { It = it, P = new Dictionary<string, double>(), N = 1, Label = "giao nhau", Where = jr.Count + " chỗ", R = res, Lay = true });
                    }
                }
            }

            // --- cọc: số cọc theo các đài ---
            var capsOnly = m.Gs.ToList();            // số cọc lấy từ các nhóm ĐÀI đã lập
            // Runs only in foundation mode. Because capsOnly is a snapshot, pile groups added here
            // are never counted as caps.
            foreach (var it in prj.Items.Where(i => i.Type == "cocbt" && !beams))
            {
                int pn = PilesFor(it, capsOnly);
                int n = Sel(it) ? pn : it.CountFor(pn);
                bool lay = (it.QtyAuto || Sel(it)) && pn > 0;
                if (n > 0) m.Gs.Add(new QGroup { It = it, P = it.P, N = n, Label = it.Name, Where = lay ? "theo số cọc trong các đài" : "", R = Calc.Run(it.Type, it.P), Lay = lay });
            }

            // --- Tổng hợp theo nhóm khối lượng ---
            var secs = new[] {
                new QSec { Code="BTL", Title="BÊ TÔNG LÓT MÓNG "+Ctx.GS("btLot"), Unit="m³" },
                new QSec { Code="BTM", Title="BÊ TÔNG MÓNG, GIẰNG MÓNG "+Ctx.GS("btMong"), Unit="m³" },
                new QSec { Code="VK", Title="VÁN KHUÔN MÓNG, GIẰNG MÓNG", Unit="m²" },
                new QSec { Code="VKL", Title="VÁN KHUÔN BÊ TÔNG LÓT", Unit="m²" },
                new QSec { Code="COC", Title="CỌC (CHIỀU DÀI THI CÔNG ÉP / ĐÓNG)", Unit="m" },
                new QSec { Code="BTC", Title="BÊ TÔNG CỌC BTCT ĐÚC SẴN "+Ctx.GS("btCoc"), Unit="m³" },
                new QSec { Code="VKC", Title="VÁN KHUÔN CỌC", Unit="m²" },
                new QSec { Code="BM", Title="THÉP BẢN MÃ NỐI CỌC", Unit="kg" },
                new QSec { Code="BTD", Title="BÊ TÔNG DẦM "+Ctx.GS("btDam"), Unit="m³" },
                new QSec { Code="VKD", Title="VÁN KHUÔN DẦM", Unit="m²" } }
                .Concat(BodyCalc.Sections()).ToArray();

            // Each part adds a line to the section with its code. For example, N = 3, K = 2 and V
            // = 0.5 give n = 6 and T = 3.0.
            foreach (var qg in m.Gs)
                foreach (var p in qg.R.Parts)
                {
                    var sec = secs.First(x => x.Code == p.Code);
                    int n = qg.N * p.K;
                    sec.Lines.Add(new QLine { Gr = qg, Pt = p, N = n, T = n * p.V });
                    sec.Sum += n * p.V;
                }
            // Sections with no lines are dropped, and the rest keep the order of the array above.
            m.Secs = secs.Where(s => s.Lines.Count > 0).ToList();

            // --- Tổng thép theo đường kính ---
            foreach (var qg in m.Gs)
            {
                bool isPile = qg.It.Type == "cocbt";
                foreach (var b in qg.R.Bars)
                {
                    // Bar weight per member times the group count.
                    double kg = b.KgPer * qg.N;
                    double old; m.ByDia.TryGetValue(b.D, out old);
                    m.ByDia[b.D] = old + kg;
                    // Class A is D ≤ 10, B is 11–18 and C is above 18, so D = 12 goes to B; pile
                    // bars go into the P totals and all other bars into the St totals.
                    if (isPile)
                        { if (b.D <= 10) m.PA += kg; else if (b.D <= 18) m.PB += kg; else m.PC += kg; }
                    else { if (b.D <= 10) m.StA += kg; else if (b.D <= 18) m.StB += kg; else m.StC += kg; }
                }
                // Only groups whose result lists piles add to the total, each weighted by its N.
                if (qg.R.Piles != null) m.Piles += qg.R.Piles.Count * qg.N;
            }
            // Grand steel total across all six class totals.
            m.Kg = m.StA + m.StB + m.StC + m.PA + m.PB + m.PC;
            return m;
        }
    }
}
