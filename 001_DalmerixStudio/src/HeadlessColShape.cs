/*
 * Runs a headless self-check of round and L-shaped column sections and returns how many checks
 * failed, appending one pass or fail line per check to the supplied log. It first compares section
 * properties, bar placement, quantities, storey layouts and detail views against hand-worked
 * values, then checks rebar design results. After that it copies a sample townhouse drawing and
 * switches the two column types with the most analytic frames to round and L sections. It then
 * follows them through plan blocks, 3D solids, analysis, design, automatic design, .e2k export,
 * save and reopen, and undo. Every check feeds the shared bad counter through eq, and any
 * exception is counted as one failure.
 */
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
namespace Dalmerix.Studio;
/// <summary>colshapetest — tiết diện cột chọn được: tròn / chữ L.
/// Hạng `hinh` trong dict cột (1 = tròn D=b; 2 = chữ L b×h nhánh tb×th)
/// kéo theo đặc trưng hình học, ván khuôn, thép, chi tiết mặt đứng-mặt cắt,
/// block mặt bằng, khối 3D, PTKC, tính thép và xuất ETABS .e2k.</summary>
static class HeadlessColShape
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in log text on any machine locale; F keeps
    /// at most three decimals and drops trailing zeros, e.g. 125663.70614 → "125663.706" and 80 →
    /// "80".
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    static string F(double v) => v.ToString("0.###", IC);

    // khoảng cách từ điểm đến đoạn thẳng
    static double SegDist(double x, double y, double x0, double y0, double x1, double y1)
    {
        // The point is projected onto the segment and t is clamped to [0,1], so outside
        // projections fall back to an endpoint; a zero-length segment (c = 0) gives t = 0, the
        // distance to (x0,y0). Example: (5,3) to (0,0)–(10,0) gives t = 0.5 and distance 3; (−4,3)
        // clamps to t = 0 and gives 5.
        double dx = x1 - x0, dy = y1 - y0, c = dx * dx + dy * dy;
        double t = c > 0 ? Math.Max(0, Math.Min(1, ((x - x0) * dx + (y - y0) * dy) / c)) : 0;
        double ex = x0 + t * dx - x, ey = y0 + t * dy - y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// dir receives every output file and dwg is the sample drawing; the return value is the
    /// failed-check count, also written to the last log line.
    /// </summary>
    public static int Run(string dir, string dwg, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        // Each check goes through eq, which prefixes "ĐẠT" or "SAI" and bumps bad on failure.
        Action<bool, string> eq = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        // The tolerance is relative to b but floored at 1, so for |b| < 1 it acts as an absolute
        // tolerance; e.g. b = 200000 with tol 1e-12 allows 2e-7.
        Func<double, double, double, bool> near = (a, b, tol) => Math.Abs(a - b) <= tol * Math.Max(1, Math.Abs(b));
        try
        {
            // hạng 1: tròn
            var d = new Dictionary<string, double> { { "hinh", 1 }, { "b", 400 }, { "h", 300 }, { "a", 25 }, { "dd", 8 }, { "dM", 18 }, { "nB", 8 }, { "nH", 2 } };
            double Ac, cx, cy, Ix, Iy;
            // Expected values use only b = 400: A = π·400²/4 ≈ 125663.7 and Ix = π·400⁴/64. The
            // check therefore expects h = 300 to have no effect on a round section.
            ColShape.Props(d, out Ac, out cx, out cy, out Ix, out Iy, out _);
            // The outline polygon may fall short of the circle by at most 0.4 %; a 48-gon with its
            // vertices on the circle has area ratio 48·sin(2π/48)/(2π) ≈ 0.9972, a 0.28 %
            // shortfall.
            ColShape.PolyProps(ColShape.Outline(d), out double pA, out _, out _, out _, out _);
            eq(near(Ac, Math.PI * 400 * 400 / 4, 1e-12) && near(Ix, Math.PI * Math.Pow(400, 4) / 64, 1e-12)
               && near(pA, Ac, 4e-3) && ColShape.SizeText(d) == "D400",
                $"tròn D400: A {F(Ac)} (πD²/4), I {F(Ix)}, đa giác 48 cạnh lệch {F(100 * (Ac - pA) / Ac)} %, {ColShape.SizeText(d)}");

            // hạng 2: chữ L — A = B×H − B_n×H_n, trọng tâm = tổng mô men/diện tích
            var lD = new Dictionary<string, double> { { "hinh", 2 }, { "b", 600 }, { "h", 600 }, { "tb", 200 }, { "th", 200 }, { "a", 25 }, { "dd", 8 }, { "dM", 18 }, { "nB", 4 }, { "nH", 4 } };
            ColShape.Props(lD, out Ac, out cx, out cy, out Ix, out Iy, out _);
            double Ix0 = 600.0 * Math.Pow(200, 3) / 12 + 120000.0 * Math.Pow(-200 - cy, 2)
                       + 200.0 * Math.Pow(400, 3) / 12 + 80000.0 * Math.Pow(100 - cy, 2);
            eq(near(Ac, 200000, 1e-12) && near(cx, -80, 1e-9) && near(cy, -80, 1e-9)
               && near(Ix, Ix0, 1e-9) && near(Iy, Ix, 1e-9),
                $"chữ L 600×600×200: A {F(Ac)}, trọng tâm ({F(cx)}, {F(cy)}) = (−80, −80), Ix {F(Ix)} = tay {F(Ix0)}, Iy = Ix (nhánh đều)");

            // thanh dọc nằm trong tiết diện, cách mép ≥ a+đai+Ø/2, không trùng tim
            foreach (var pd in new[] { d, lD })
            {
                var poly = ColShape.Outline(pd);
                var bars = ColShape.Bars(pd);
                // Required centre-to-edge distance: for the round case 25 + 8 + 18/2 = 42 mm.
                double c = pd["a"] + pd["dd"] + pd["dM"] / 2;
                // Polygon edges sit inside the true circle by the chord sag R(1 − cos(π/48)),
                // about 200 × 0.00214 ≈ 0.43 mm for D400, so that much is allowed off the cover;
                // the L outline has straight edges and needs none.
                double sag = ColShape.Kind(pd) == 1 ? pd["b"] / 2 * (1 - Math.Cos(Math.PI / 48)) : 0;
                bool cover = bars.All(q => InPoly(poly, q[0], q[1])
                                           && EdgeDist(poly, q[0], q[1]) >= c - sag - 0.01);
                // Every bar finds at least itself within 1 mm, so a count of exactly 1 means no
                // other bar coincides with it.
                bool nodup = bars.All(q => bars.Count(r => Math.Abs(r[0] - q[0]) < 1 && Math.Abs(r[1] - q[1]) < 1) == 1);
                eq(cover && nodup && bars.Count == ColShape.BarCount(pd)
                   && bars.Count >= (ColShape.Kind(pd) == 1 ? 8 : 8),
                    $"{ColShape.SizeText(pd)}: {bars.Count} thanh trong tiết diện, cách mép ≥ {F(c)} (a + đai + Ø/2), không trùng");
            }

            // khối lượng + chi tiết; block mặt bằng: tròn = đa tuyến 48, L = 6 đỉnh
            foreach (int hinh in new[] { 1, 2 })
            {
                // Starts from the default column definition, so H, hd and a come from the defaults
                // and only the listed keys are overridden.
                var pd = BodyDefs.Def("cot");
                pd["hinh"] = hinh; pd["b"] = hinh == 1 ? 400 : 600; pd["h"] = 600;
                pd["tb"] = 220; pd["th"] = 200; pd["nB"] = hinh == 1 ? 8 : 4; pd["nH"] = 4; pd["moc"] = 1;
                var res = BodyCalc.Run("cot", pd);
                // thép dọc = m + ms
                int nd = res.Bars.Where(x => x.Key == "m" || x.Key == "ms").Sum(x => x.N);
                var ds = res.Bars.Where(x => x.Key.StartsWith("st")).ToList();
                var bt = res.Parts.First(x => x.Code == "BTCO");
                var vk = res.Parts.First(x => x.Code == "VKCO");
                // Area is converted from mm² to m², and H − hd stays in mm until divided by 1000.
                // For example, with H − hd = 3000, D400 gives 0.1257 × 3 = 0.377 m³ of concrete,
                // and the formwork is the perimeter in m times the height in m.
                double A = ColShape.Area(pd) / 1e6, H = pd["H"] - pd["hd"];
                double wantV = A * H / 1000, wantW = ColShape.Perimeter(pd) / 1000 * H / 1000;
                bool detOK = hinh == 1 ? ds.Count == 1 && ds[0].Type == "P"
                                        : ds.Count == 2 && ds.All(x => x.Type == "O");
                eq(nd == ColShape.BarCount(pd) && detOK
                   && !res.Bars.Any(x => x.Key.StartsWith("lh") || x.Key.StartsWith("lb"))
                   && near(bt.V, wantV, 1e-9) && near(vk.V, wantW, 1e-9),
                    $"{ColShape.SizeText(pd)}: thép dọc {nd} thanh, đai {string.Join(" + ", ds.Select(x => x.Type + " " + x.Name))}, bê tông {F(bt.V)} m³ ({F(wantV)}), ván khuôn {F(vk.V)} m²");

                var m = Project.NewItem("cot", hinh == 1 ? "CT1" : "CL1");
                foreach (var kv in pd) m.P[kv.Key] = kv.Value;
                var views = BodyViews.Detail(m, 1, res);
                // DefaultIfEmpty(0) keeps Max from throwing when no entry has T = 'P'; the largest
                // Pts count must be 48 for round and 6 for L.
                int poly48 = BodyViews.FootprintCot(m).Es.Where(e => e.T == 'P').Select(e => e.Pts?.Count ?? 0).DefaultIfEmpty(0).Max();
                eq(views.Count >= 3 && views.All(v => v.D != null && v.D.Es.Count > 0)
                   && poly48 == (hinh == 1 ? 48 : 6),
                    $"{ColShape.SizeText(pd)}: chi tiết {views.Count} hình ({string.Join(", ", views.Select(v => v.Title))}), block mặt bằng đa tuyến {poly48} đỉnh");
            }

            // khai báo 3 tầng (tang): thanh dọc mỗi tầng, nhóm nối so le, đai, khối lượng
            {
                foreach (int hinh in new[] { 1, 2 })
                {
                    // This second pass uses a project item declared over three storeys, so the
                    // quantities, splice groups and details are checked storey by storey.
                    var pm = Project.NewItem("cot", hinh == 1 ? "CTT1" : "CLT1");
                    var pd = pm.P;
                    foreach (var kv in BodyDefs.Def("cot")) pd[kv.Key] = kv.Value;
                    pd["hinh"] = hinh; pd["b"] = hinh == 1 ? 500 : 600; pd["h"] = 600;
                    pd["tb"] = 220; pd["th"] = 200; pd["nB"] = hinh == 1 ? 10 : 4; pd["nH"] = 4; pd["top"] = 1; pd["dd"] = 8;
                    // Three storey entries are declared here, and SyncSpans is called after every
                    // change to T and before the calculation; the same order is repeated after
                    // nhom is set and after it is removed.
                    pm.T["tang"] = "1:3600:22:900 2:3300:20:900 M:3300:18:900";
                    pm.T["cho"] = hinh == 1 ? "1 6" : "1 2";
                    Calc.SyncSpans(pm);
                    var res = BodyCalc.Run("cot", pd);
                    var stos = ColShop.Storeys(pd);
                    int nb = ColShape.BarCount(pd);
                    // số thanh dọc theo từng tầng (khóa "c{tầng}g…")
                    var perSt = new List<int>();
                    // Storey k's longitudinal count sums N over At keys starting with "c{k}g", and
                    // each storey must reach BarCount.
                    for (int k = 0; k < stos.Count; k++)
                        perSt.Add(res.At.Where(kv => kv.Key.StartsWith("c" + k + "g")).Sum(kv => kv.Value.N));
                    var ds = res.Bars.Where(x => x.Key.StartsWith("st")).ToList();
                    bool detOK = hinh == 1 ? ds.Count == 1 && ds[0].Type == "P"
                                            : ds.Count == 2 && ds.All(x => x.Type == "O");
                    // Concrete and formwork are checked over the summed clear height of all
                    // storeys, each storey losing hd.
                    double want = stos.Sum(s => s.H - pd["hd"]) / 1000;
                    double wantV = ColShape.Area(pd) / 1e6 * want;
                    double vBT = res.Parts.Where(x => x.Code == "BTCO").Sum(x => x.V);
                    double vVK = res.Parts.Where(x => x.Code == "VKCO").Sum(x => x.V);
                    double wantW = ColShape.Perimeter(pd) / 1000 * want;
                    // nhóm nối so le: hai nhóm lệch nhau tối đa 1 thanh
                    var low = ColShop.Layout(pd, stos[0].D);
                    int q1 = low.Count(q => q.G == 1), q2 = low.Count(q => q.G == 2);
                    eq(ColShop.On(pd) && perSt.All(x => x == nb) && detOK
                       && near(vBT, wantV, 1e-9) && near(vVK, wantW, 1e-9) && Math.Abs(q1 - q2) <= 1
                       && !res.Bars.Any(x => x.Key.StartsWith("ct")),
                        $"{ColShape.SizeText(pd)} khai báo 3 tầng: thanh dọc mỗi tầng {string.Join("/", perSt)} (= {nb}), nhóm nối so le {q1} + {q2}, đai {string.Join(" + ", ds.Select(x => x.Mark + " " + x.Type))}, bê tông {F(vBT)} m³ ({F(wantV)}), ván khuôn {F(vVK)} m²; bảng thép {res.Bars.Count} dòng");
                    // tâm thanh cách mép bê tông ≥ a + đai + d/2
                    double aCov = pd["a"], minD = double.MaxValue;
                    var po = ColShape.Outline(pd);
                    foreach (var q in low)
                        for (int k = 0; k < po.Count; k++)
                        {
                            var p0 = po[k]; var p1 = po[(k + 1) % po.Count];
                            minD = Math.Min(minD, SegDist(q.X, q.Y, p0[0], p0[1], p1[0], p1[1]));
                        }
                    eq(minD >= aCov + pd["dd"] + stos[0].D / 2 - 1.5,
                        $"{ColShape.SizeText(pd)}: tâm thanh cách mép bê tông nhỏ nhất {F(minD)} ≥ a + đai + d/2 = {F(aCov + pd["dd"] + stos[0].D / 2)}");
                    // nhom: nửa đầu theo thứ tự chu vi = nhóm 1, nửa sau = nhóm 2
                    pm.T["nhom"] = new string(Enumerable.Range(0, nb)
                        .Select(i => i < nb / 2 ? '1' : '2').ToArray());
                    Calc.SyncSpans(pm);
                    var nh = ColShop.Layout(pd, stos[0].D);
                    eq(nh.Take(nb / 2).All(q => q.G == 1) && nh.Skip(nb / 2).All(q => q.G == 2), $"{ColShape.SizeText(pd)}: nhom \"{pm.T["nhom"]}\" → nhóm theo thứ tự chu vi đúng");
                    // nhom is removed and the spans are resynced before res is recomputed, so the
                    // detail drawing below uses the default grouping again.
                    pm.T.Remove("nhom"); Calc.SyncSpans(pm);
                    res = BodyCalc.Run("cot", pd);
                    var det = BodyViews.Detail(pm, 2, res);
                    var plan = det.Count > 0 ? det[0].D : null;
                    // cuts counts T = 'C' entries in the first view only; at least 6 are required
                    // for the round column, and the L column is not checked for them.
                    int cuts = plan?.Es.Count(e => e.T == 'C') ?? 0;
                    eq(det.Count >= 2 && det.All(v => v.D != null && v.D.Es.Count > 0)
                       && det[0].Title.StartsWith("Mặt đứng")
                       && (hinh != 1 || cuts >= 6),
                        $"{ColShape.SizeText(pd)}: chi tiết {det.Count} hình ({string.Join(", ", det.Select(v => v.Title))}), {plan?.Es.Count ?? 0} nét mặt đứng + mặt cắt, {cuts} vòng tròn");
                    // lưu ảnh PNG + dwg chi tiết
                    try
                    {
                        // Only the first view is exported, placed at offset (0, 0).
                        var tr = det.Take(1).Select(v => Tuple.Create(v.D, 0.0, 0.0)).ToList();
                        var sc = DalmerixScene.Build(tr, pm.Name);
                        SceneRenderer.SavePng(sc, Path.Combine(dir, "colshop_" + (hinh == 1 ? "tron" : "chuL") + ".png"), 3200, 2200);
                        DalmerixCad.Save(DalmerixCad.ToDocument(tr), Path.Combine(dir, "colshop_" + (hinh == 1 ? "tron" : "chuL") + ".dwg"));
                    }
                    catch (Exception ex) { eq(false, "vẽ ảnh / lưu chi tiết " + ex.Message); }
                }
            }

            // ── tính thép cột tròn / chữ L (ColumnAsShape)
            {
                // Es is not set here and keeps the Mat default. If it is 200000, XiR = 0.8/(1 +
                // 350/700) ≈ 0.533.
                var mat = new KcDesign.Mat { Rb = 11.5, Rs = 350, Rsc = 350, Eb = 27500 };
                mat.XiR = 0.8 / (1 + mat.Rs / (mat.Es * 0.0035));
                double D = 0.4;
                // Area in mm²: π·0.4²/4·1e6 ≈ 125664.
                double Acir = Math.PI * D * D / 4 * 1e6;
                // tròn nén N = 1,3·Rb·A
                double N = 1.3 * mat.Rb * Acir / 1000;
                double As = KcDesign.ColumnAsShape(mat, N, 0, 0, 1, D, D, 0, 0, 3.0, 0.05, out _);
                // The steel needed for pure compression is (1878672 − 1445133)/350 ≈ 1239 mm²; the
                // result may exceed it by up to a factor of 2.
                double asMin = (N * 1000 - mat.Rb * Acir) / mat.Rsc;
                eq(As >= asMin * 0.999 && As <= asMin * 2.0,
                    $"tròn D400 nén N {F(N)} kN (1,3·Rb·A): As {F(As)} ≥ (N − Rb·A)/Rsc {F(asMin)} (≤ 2× — có lệch tâm ngẫu nhiên)");
                // tròn: As tăng theo M; mô men xiên 45° cho As như cùng độ lớn
                var as4 = new[] { 0, 40, 80, 120 }.Select(M =>
                    KcDesign.ColumnAsShape(mat, 800, M, 0, 1, D, D, 0, 0, 3.0, 0.05, out _)).ToList();
                // As must never drop by more than 1e-6 from one moment to the next, and must rise
                // overall from M = 0 to M = 120.
                bool mono = as4.Zip(as4.Skip(1), (x, y) => y >= x - 1e-6).All(x => x) && as4[3] > as4[0];
                // Two components of 80/√2 make a resultant of 80, so a round section must give As
                // within 3 % of the M = 80 case.
                double asDiag = KcDesign.ColumnAsShape(mat, 800, 80 / Math.Sqrt(2), 80 / Math.Sqrt(2), 1, D, D, 0, 0, 3.0, 0.05, out _);
                eq(mono && near(asDiag, as4[2], 0.03),
                    $"tròn D400 N 800 kN: As theo M 0/40/80/120 = {string.Join(" / ", as4.Select(F))} (tăng dần); mô men xiên 45° cùng độ lớn {F(asDiag)} ≈ {F(as4[2])}");

                // L 600×600×220: M quanh X và quanh Y cho As gần bằng nhau
                // (đối xứng nhánh đều), dấu âm không đổi As
                double at = KcDesign.ColumnAsShape(mat, 1200, 90, 0, 2, 0.6, 0.6, 0.22, 0.22, 3.3, 0.05, out _);
                double ay = KcDesign.ColumnAsShape(mat, 1200, 0, 90, 2, 0.6, 0.6, 0.22, 0.22, 3.3, 0.05, out _);
                // The L case with the moment sign flipped must match to 1e-9, while the X and Y
                // moments may differ by up to 3 %.
                double an = KcDesign.ColumnAsShape(mat, 1200, -90, 0, 2, 0.6, 0.6, 0.22, 0.22, 3.3, 0.05, out _);
                eq(near(at, ay, 0.03) && near(at, an, 1e-9) && at > 0,
                    $"chữ L 600×600×220 N 1200 kN M 90 kN·m: As quanh X {F(at)} ≈ quanh Y {F(ay)} (đối xứng nhánh đều), dấu âm = dương {F(an)}");

                // chữ nhật: ColumnAsShape so với ColumnAs (giáo trình)
                double[][] casesR = {
                    new[] { 1500, 60, 0.4, 0.4, 0 },
                    new[] { 2500, 40, 0.5, 0.5, 0 },
                    new[] { 800, 150, 0.3, 0.5, 1 },
                };
                for (int c = 0; c < casesR.Length; c++)
                {
                    var cs = casesR[c];
                    double asShape = KcDesign.ColumnAsShape(mat, cs[0], cs[1], 0, 0, cs[2], cs[3], 0, 0, 3.3, 0.05, out _);
                    double asRect = KcDesign.ColumnAs(mat, cs[0], cs[1], 0, cs[2], cs[3], 3.3, 0.05, out _);
                    bool le = cs[4] > 0;       // lệch tâm lớn
                    // For small eccentricity the case passes when the textbook As is at most
                    // 0.0021·b·h (for 400×400, 336 mm²) or when the two results are within 35 %.
                    eq(le ? asShape >= asRect * 0.98 && asShape <= 2.2 * asRect
                          : (asRect <= 0.0021 * cs[2] * cs[3] * 1e6 || near(asShape, asRect, 0.35)),
                        $"cùng phương pháp cho cột chữ nhật {F(cs[2] * 1000)}×{F(cs[3] * 1000)} N {F(cs[0])} M {F(cs[1])}: As {F(asShape)} so giáo trình {F(asRect)}" + (le ? " (lệch tâm lớn: ≥ giáo trình, ≤ 2,2×)" : " (±35 %)"));
                }
            }

            // ── bản vẽ nhà phố mẫu: đổi hai loại cột sang tròn / chữ L, dựng mô hình,
            // PTKC, tính thép, TKKC, xuất .e2k, lưu và mở lại
            if (string.IsNullOrEmpty(dwg) || !File.Exists(dwg))
            {
                // Without the drawing the run returns here, before the final summary line is
                // written.
                eq(false, "thiếu bản vẽ nhà phố mẫu: " + dwg);
                return bad;
            }
            // Work is done on a copy, so the sample drawing itself is never edited or saved over.
            string work = Path.Combine(dir, "colshape_nguon.dwg");
            File.Copy(dwg, work, true);
            File.SetLastWriteTime(work, DateTime.Now);
            var doc = DalmerixCad.Open(work);
            var ed = new CadEditor(doc, CadScene.From(doc, "colshape"));
            var ctl = new EditController();
            var xf = new ViewXf { W = 1600, H = 1000 };
            xf.Fit(-10000, -10000, 400000, 100000);
            // The controller is attached to the editor and a fitted 1600×1000 view; the TKKC
            // commands below go through it.
            ctl.Attach(ed, xf);
            // Sets a process-wide environment variable that stays set after Run returns.
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);

            // hai loại cột có nhiều thanh nhất trong mô hình phân tích
            var prj = KcMembers.ProjectOf(doc);
            var mdl = KcAnalytic.Build(doc, null);
            // Maps a frame's source handle to its member item; returns null when the handle is
            // missing or the object is not an Insert.
            Func<ulong, Mong> typeOf = h =>
            {
                CadObject o;
                return doc.TryGetCadObject(h, out o) && o is Insert ins
                    ? KcMembers.Of(prj, ins)?.It : null;
            };
            // Column frames are grouped by type and sorted by frame count, with ties broken by
            // ordinal name order, so the same two types are chosen on every run.
            var twoTypes = mdl.Frames.Where(f => f.Col && f.Src != 0).GroupBy(f => typeOf(f.Src))
                .Where(g => g.Key != null && g.Key.Type == "cot")
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Name, StringComparer.Ordinal)
                .Select(g => new { g.Key, N = g.Count() }).ToList();
            if (twoTypes.Count < 2)
            {
                eq(false, "nhà phố mẫu có < 2 loại cột trong mô hình phân tích");
                return bad;
            }
            string idR = twoTypes[0].Key.Id, idL = twoTypes[1].Key.Id;
            int nR = twoTypes[0].N, nL = twoTypes[1].N;
            // tổng số thanh cột của mô hình gốc
            int totF = mdl.Frames.Count(f => f.Col);
            // The type change runs between Begin and End so that the single Undo at the end
            // reverts it; End sits in finally so the group is closed even when ApplyTypes throws.
            ed.Begin("Cột tròn / chữ L");
            try
            {
                KcMembers.ApplyTypes(ed, new Dictionary<string, Dictionary<string, double>>
                { { idR, new Dictionary<string, double> { { "hinh", 1 }, { "b", 500 }, { "h", 500 }, { "nB", 10 } } },
                  { idL, new Dictionary<string, double> { { "hinh", 2 }, { "b", 600 }, { "h", 600 },
                    { "tb", 220 }, { "th", 220 }, { "nB", 4 }, { "nH", 4 } } } });
            }
            finally { ed.End(); }
            // Looks the item up from the document's project on every call rather than keeping a
            // reference from before the edit.
            Func<string, Mong> cur = id => KcMembers.ProjectOf(doc).Items.First(i => i.Id == id);
            eq(ColShape.Kind(cur(idR).P) == 1 && ColShape.Kind(cur(idL).P) == 2,
                $"đổi loại {cur(idR).Name} ({nR} thanh) → {ColShape.SizeText(cur(idR).P)}, {cur(idL).Name} ({nL} thanh) → {ColShape.SizeText(cur(idL).P)}");
            // block mặt bằng: tròn = đa tuyến 48 đỉnh, L = 6 đỉnh; đọc từ block
            // định nghĩa trong doc sau khi đổi loại
            Func<string, int> bsiz = id =>
            {
                var br = doc.BlockRecords.FirstOrDefault(b => string.Equals(
                    b.Name, TorvoLia.Acad.BlockName(cur(id)), StringComparison.OrdinalIgnoreCase));
                // Returns −1 when no block matches the name (case-insensitive), 0 when the block
                // has no LwPolyline, and otherwise the largest vertex count.
                return br == null ? -1 : br.Entities.OfType<LwPolyline>().Select(q => q.Vertices.Count).DefaultIfEmpty(0).Max();
            };
            int bR = bsiz(idR), bL = bsiz(idL);
            eq(bR == 48 && bL == 6, $"block mặt bằng: cột tròn đa tuyến {bR} đỉnh, chữ L {bL} đỉnh");

            // khối 3D: tròn 48 đỉnh, chữ L 6 đỉnh
            var sols = Kt3D.KcSolids(doc).Where(s => s.Type == "cot" && s.Src != null).ToList();
            var sR = sols.Where(s => typeOf(s.Src.Handle)?.Id == idR).ToList();
            var sL = sols.Where(s => typeOf(s.Src.Handle)?.Id == idL).ToList();
            eq(sR.Count > 0 && sR.All(s => s.Q.Count == 48)
               && sL.Count > 0 && sL.All(s => s.Q.Count == 6),
                $"khối 3D: {sR.Count} cột tròn (48 đỉnh), {sL.Count} cột chữ L (6 đỉnh)");

            // dựng lại mô hình phân tích sau khi đổi loại: 2 tiết diện cột
            var mdl2 = KcAnalytic.Build(doc, null);
            // Round frames must all use section "CD500"; L frames must use Shape 2 with T1 above
            // 0.2.
            var FR = mdl2.Frames.Where(f => f.Col && typeOf(f.Src)?.Id == idR).ToList();
            var FL = mdl2.Frames.Where(f => f.Col && typeOf(f.Src)?.Id == idL).ToList();
            eq(mdl2.Frames.Count(f => f.Col) == totF && FR.Count == nR && FL.Count == nL
               && FR.All(f => f.Sec == "CD500")
               && FL.All(f => mdl2.FSecs[f.Sec].Shape == 2 && mdl2.FSecs[f.Sec].T1 > 0.2),
                $"mô hình phân tích: {mdl2.Frames.Count(f => f.Col)} / {totF} thanh cột, tròn {string.Join(",", FR.Select(f => f.Sec).Distinct())}, chữ L {string.Join(",", FL.Select(f => f.Sec).Distinct())}");

            var sol = KcSolver.Analyze(mdl2, null, null);
            eq(sol.Error == null, "PTKC: " + (sol.Error ?? $"chạy được, {sol.Elems.Count} phần tử"));
            if (sol.Error == null)
            {
                var e = sol.Elems.FirstOrDefault(x => x.Frame >= 0 && mdl2.Frames[x.Frame].Sec == "CD500");
                // Element values are in metres: A = π·0.5²/4 ≈ 0.19635 m² and I = π·0.5⁴/64 ≈
                // 0.003068 m⁴.
                eq(e != null && near(e.A, Math.PI * 0.5 * 0.5 / 4, 1e-9) && near(e.Iy, Math.PI * Math.Pow(0.5, 4) / 64, 1e-9),
                    $"phần tử cột tròn: A {(e != null ? F(e.A) : "-")} m², I {(e != null ? e.Iy.ToString("0.000000", IC) : "-")} m⁴");
                KcDesign.Mat matR;
                var rows = KcDesign.Run(sol, out matR);
                // Rows are matched to frames by Label. The message is built before eq runs, so an
                // empty rsR or rsL makes Min or rsL[0] throw, and the outer catch then logs an
                // exception.
                var rsR = rows.Where(x => FR.Any(f => f.Label == x.Label)).ToList();
                var rsL = rows.Where(x => FL.Any(f => f.Label == x.Label)).ToList();
                eq(rsR.Count == nR && rsL.Count == nL
                   && rsR.All(x => x.AsTop > 0 && !double.IsNaN(x.AsTop))
                   && rsL.All(x => x.AsTop > 0 && !double.IsNaN(x.AsTop)),
                    $"tính thép: cột tròn As {F(rsR.Min(x => x.AsTop))}…{F(rsR.Max(x => x.AsTop))} mm², chữ L {F(rsL.Min(x => x.AsTop))}…{F(rsL.Max(x => x.AsTop))} mm² ({rsL[0].Note})");
            }

            // TKKC: thiết kế tự động, As bố trí ≥ As yêu cầu cho cả hai loại
            ctl.Submit("TKKC");
            ctl.Submit("X");
            var kcPlan = ScriptCmds.LastKcPlan;
            var tR = kcPlan?.Types.FirstOrDefault(t => t.Id == idR);
            var tL = kcPlan?.Types.FirstOrDefault(t => t.Id == idL);
            File.WriteAllText(Path.Combine(dir, "tkkc_cothinh_baocao.txt"), ScriptCmds.LastKcDesignReport ?? "", new UTF8Encoding(true));
            // Provided steel must cover required steel within 1e-6. The round type must come back
            // with b equal to h, and the L type must keep b = 600.
            eq(kcPlan != null && kcPlan.Error == null && tR != null && tR.Skip == null
               && tL != null && tL.Skip == null
               && tR.ProvTop >= tR.ReqTop - 1e-6 && tL.ProvTop >= tL.ReqTop - 1e-6
               && Math.Abs(tR.New["b"] - tR.New["h"]) < 1e-9 && Math.Abs(tL.New["b"] - 600) < 1e-9,
                $"TKKC X: cột tròn {(tR != null ? tR.Skip ?? KcAutoDesign.RebarText(true, tR.New) + ", D " + F(tR.New["b"]) + ", As " + F(tR.ProvTop) + " ≥ " + F(tR.ReqTop) : "-")}; chữ L {(tL != null ? tL.Skip ?? KcAutoDesign.RebarText(true, tL.New) + ", As " + F(tL.ProvTop) + " ≥ " + F(tL.ReqTop) : "-")}" + (kcPlan != null && kcPlan.Error != null ? " — " + kcPlan.Error : ""));

            // xuất ETABS .e2k: tròn SHAPE "Concrete Circle" D 0.5, chữ L SHAPE "General"
            string pe = Path.Combine(dir, "colshape.e2k");
            File.WriteAllText(pe, KcCsi.E2k(mdl2, pe));
            // The export is read back and searched for exact substrings, double spaces included.
            string txt = File.ReadAllText(pe);
            eq(txt.Contains("\"CD500\"  MATERIAL") && txt.Contains("SHAPE \"Concrete Circle\"  D 0.5")
               && txt.Contains("SHAPE \"General\"") && txt.Contains("PATTERN \"Circular\""),
                "ETABS .e2k: cột tròn Concrete Circle D 0.5 + thép Circular, chữ L General");

            // round-trip: lưu → mở lại → hai hạng tiết diện + số cột tròn vẫn đủ
            string p2 = Path.Combine(dir, "colshape.dwg");
            DalmerixCad.Save(doc, p2);
            // Reopened from disk; the checks run on doc2, while the undo that follows acts on the
            // original doc.
            var doc2 = DalmerixCad.Open(p2);
            var prj2 = KcMembers.ProjectOf(doc2);
            var a = prj2.Items.FirstOrDefault(i => i.Id == idR);
            var b = prj2.Items.FirstOrDefault(i => i.Id == idL);
            eq(a != null && b != null && ColShape.Kind(a.P) == 1 && ColShape.Kind(b.P) == 2
               && Math.Abs(b.V("tb") - 220) < 1e-9
               && KcAnalytic.Build(doc2).Frames.Count(f => f.Col && f.Sec == "CD500") == nR,
                $"lưu → mở lại: {(a != null ? ColShape.SizeText(a.P) : "-")}, {(b != null ? ColShape.SizeText(b.P) : "-")}, mô hình phân tích dựng lại giống");

            // hoàn tác để hai loại về chữ nhật
            ed.Undo();
            eq(ColShape.IsRect(cur(idR).P) && ColShape.IsRect(cur(idL).P), "hoàn tác: hai loại về chữ nhật");
        }
        catch (Exception e) { eq(false, "ngoại lệ: " + e); }

        log.AppendLine(bad == 0 ? "colshapetest: ĐẠT" : $"colshapetest: {bad} SAI");
        return bad;
    }

    // điểm trong đa giác đóng, ray-cast
    static bool InPoly(List<double[]> P, double x, double y)
    {
        // Even-odd ray cast to the right. The half-open y test counts a vertex shared by two edges
        // only once, and it never divides by zero because a straddling edge has different end y
        // values. A point exactly on an edge may fall either way.
        bool inn = false;
        int n = P.Count;
        // Example: for the square (0,0),(10,0),(10,10),(0,10) and the point (5,5), only the
        // vertical edges straddle y = 5, and just the one at x = 10 lies right of x = 5, so the
        // point is inside.
        for (int i = 0, j = n - 1; i < n; j = i++)
            if (P[i][1] > y != P[j][1] > y
                && x < (P[j][0] - P[i][0]) * (y - P[i][1]) / (P[j][1] - P[i][1]) + P[i][0]) inn = !inn;
        return inn;
    }

    // khoảng cách đến biên đa tuyến
    static double EdgeDist(List<double[]> P, double x, double y)
    {
        // Works like SegDist over every edge, including the closing one from the last vertex back
        // to the first; an empty list returns double.MaxValue.
        double best = double.MaxValue;
        int n = P.Count;
        for (int i = 0; i < n; i++)
        {
            var a = P[i]; var b = P[(i + 1) % n];
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double t = dx * dx + dy * dy > 0
                ? Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / (dx * dx + dy * dy))) : 0;
            best = Math.Min(best, Math.Sqrt(Math.Pow(x - a[0] - t * dx, 2) + Math.Pow(y - a[1] - t * dy, 2)));
        }
        return best;
    }
}
