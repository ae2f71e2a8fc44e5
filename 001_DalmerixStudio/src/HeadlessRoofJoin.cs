/*
 * Runs a headless roof-join scenario on scripted editor commands and logs one pass or fail line
 * per check. In the first document, a porch roof drawn over the main roof is checked for shared
 * valleys, hidden areas, plan-view lines, quantities, slope edits, delete and undo, save and
 * reload, trimmed 3D and section geometry, elevation, and gable removal. In a second document, a
 * porch that stops at the house wall is joined with NOIMAI, undone, redone and joined again.
 * Global link and option state is saved first and restored in finally, and the return value is 1
 * if any check failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    // Khớp mái: mái phụ giao đè — cắt phần khuất, viền 2D, nối 3D.
    internal static class HeadlessRoofJoin
    {
        /// <summary>
        /// Formats with the invariant culture and at most three decimals, so a value such as
        /// 1039.64 becomes "1039.64" and the decimal separator is always a dot in command tokens
        /// and log text.
        /// </summary>
        static string F(double v) => v.ToString("0.###", CI);
        /// <summary>
        /// Builds an "x,y" point token the way the command line accepts a typed point.
        /// </summary>
        static string P(double x, double y) => F(x) + "," + F(y);

        /// <summary>
        /// Counts failures in bad and writes a closing DAT or LOI summary to log; exceptions are
        /// caught, counted and logged instead of thrown.
        /// </summary>
        public static int Run(string dir, StringBuilder log)
        {
            int bad = 0;
            Directory.CreateDirectory(dir);
            // Every check goes through t, which logs ĐẠT or SAI and counts each false condition as
            // one failure.
            Action<bool, string> t = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
            // KtLinkAuto.On and the remembered "mai_opt" value are process-wide, so they are
            // captured here and put back in finally even when the run returns early or throws.
            bool oldLink = KtLinkAuto.On; KtLinkAuto.On = true;
            string mem = TorvoLia.UiMem.Get("mai_opt");
            try
            {
                CadDocument doc = DalmerixCad.NewDocument();
                var ed = new CadEditor(doc, CadScene.From(doc, "roofjoin"));
                // Hooking KtLinkAuto.Run after every editor step is what makes dependent roof plan
                // views redraw when a roof is edited, deleted, undone or redone.
                ed.AfterStep = KtLinkAuto.Run;
                var ctl = new EditController();
                ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
                // Feeds the tokens as if typed; if the command is still waiting for input it
                // counts a failure and escapes up to twice so the next command starts from idle.
                Action<string, string[]> run = (title, toks) =>
                {
                    foreach (string k in toks) ctl.Submit(k);
                    string msg = (ctl.Message ?? "").Replace("\n", " ");
                    if (!ctl.IsIdle) { bad++; log.AppendLine("  LỖI  " + title + ": lệnh chưa xong — " + msg); ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                    else log.AppendLine("  ok   " + title + " — " + msg);
                };
                // Selects entities whose roof tag has key k as its first element; an empty or
                // missing tag never matches.
                Func<string, List<Entity>> group = k => doc.Entities.Where(e => { var g = KtRoof.Tag(e); return g != null && g.Length != 0 && g[0] == k; }).ToList();
                // The plan-view entities of a roof are tagged "VE" plus the source polyline handle
                // in upper-case hex, so matching that pair finds only that roof's drawing.
                Func<LwPolyline, List<Entity>> viewOf = s =>
                {
                    string h = s.Handle.ToString("X");
                    return doc.Entities.Where(e => { var g = KtRoof.Tag(e); return g != null && g.Length > 1 && g[0] == "VE" && g[1] == h; }).ToList();
                };
                // Matches a Line in either direction when both endpoints lie within a Manhattan
                // distance of 3 of the expected points.
                Func<IEnumerable<Entity>, double, double, double, double, bool> hasLine = (es, x1, y1, x2, y2) =>
                    es.OfType<Line>().Any(l => (Math.Abs(l.StartPoint.X - x1) + Math.Abs(l.StartPoint.Y - y1) < 3 && Math.Abs(l.EndPoint.X - x2) + Math.Abs(l.EndPoint.Y - y2) < 3)
                        || (Math.Abs(l.StartPoint.X - x2) + Math.Abs(l.StartPoint.Y - y2) < 3 && Math.Abs(l.EndPoint.X - x1) + Math.Abs(l.EndPoint.Y - y1) < 3));
                // True when some horizontal Line at y ≈ yc (within 1) crosses xc strictly, which
                // shows whether an eave or gable line still covers that spot.
                Func<IEnumerable<Entity>, double, double, bool> spans = (es, xc, yc) => es.OfType<Line>().Any(l => Math.Abs(l.StartPoint.Y - yc) < 1 && Math.Abs(l.EndPoint.Y - yc) < 1
                    && Math.Min(l.StartPoint.X, l.EndPoint.X) < xc && Math.Max(l.StartPoint.X, l.EndPoint.X) > xc);
                // Mái sảnh giao đè lên mái chính.
                run("Mái chính: PL tường 12 × 8 m", new[] { "PL", P(0, 0), P(12000, 0), P(12000, 8000), P(0, 8000), "C" });
                run("Mái chính: MAI 4 mái hông 35°, đua 600, chân +3.000", new[] { "MAI", P(9000, 0), "K", "T", "D", "H", "O", "35", "U", "600", "C", "3000", "T", "K", "", "" });
                // The porch walls run from y = −4000 to 2000, which puts their north end 2 m
                // inside the main roof outline.
                run("Mái sảnh: PL tường 4 × 6 m ăn vào nhà 2 m", new[] { "PL", P(4000, -4000), P(8000, -4000), P(8000, 2000), P(4000, 2000), "C" });
                run("Mái sảnh: MAI 2 mái đầu hồi 35°, đua 300, chân +3.000", new[] { "MAI", P(4000, -2000), "K", "T", "D", "I", "O", "35", "U", "300", "C", "3000", "T", "K", "", "" });
                // Sorting by handle yields main then porch, and the early return below prevents
                // indexing when the count is not two.
                var mains = group("SRC").OfType<LwPolyline>().OrderBy(e => e.Handle).ToList();
                t(mains.Count == 2, "hai mái nguồn: " + mains.Count);
                if (mains.Count != 2) return bad;
                var main = mains[0]; var porch = mains[1];
                var A = KtRoofJoin.Load(main); var B = KtRoofJoin.Load(porch);
                var na = KtRoofJoin.Neighbors(doc, main, A.R, A.O);   // mái chính thấy mái sảnh chồng lên
                var nb = KtRoofJoin.Neighbors(doc, porch, B.R, B.O);
                t(na.Count == 1 && nb.Count == 1, "mỗi mái thấy mái kia chồng lên: " + na.Count + " / " + nb.Count);
                // Join yields the valley segments (Mine marks those this roof draws) and the
                // visible area per face.
                var ra = KtRoofJoin.Join(A.R, main.Handle, na); var rb = KtRoofJoin.Join(B.R, porch.Handle, nb);
                // Khe vẽ một lần trên mặt bằng: hai mái cùng dốc 35° — khe dài 2300·√2, mái handle nhỏ (mái chính) vẽ.
                double exact = 2300 * Math.Sqrt(2);
                var mine = ra.Joins.Where(s => s.Mine).ToList();
                t(mine.Count == 2 && mine.All(s => Math.Abs(s.A.Dist(s.B) - exact) < 3) && rb.Joins.All(s => !s.Mine) && rb.Joins.Count == 2,
                    "hai khe giao do mái chính (handle nhỏ) vẽ, dài mặt bằng " + string.Join(" / ", mine.Select(s => F(Math.Round(s.A.Dist(s.B))))) + " (lời giải " + F(Math.Round(exact)) + ")");
                double fullA = A.R.Faces.Sum(f => f.Area), visA = ra.VisArea.Sum();
                double fullB = B.R.Faces.Sum(f => f.Area), visB = rb.VisArea.Sum();
                // Hidden area is full face area minus visible area, in mm²; the expected 6670000
                // mm² is 6.67 m², with a tolerance of 20000 mm².
                t(Math.Abs((fullA - visA) - 6670000) < 20000 && Math.Abs((fullB - visB) - 6670000) < 20000,
                    "phần bị che: mái chính " + F(Math.Round((fullA - visA) / 10000) / 100) + " m², mái sảnh " + F(Math.Round((fullB - visB) / 10000) / 100) + " m² (lời giải 6,67)");
                var va = viewOf(main); var vb = viewOf(porch);
                t(hasLine(va, 6000, 2000, 8300, -300) && hasLine(va, 6000, 2000, 3700, -300) && !hasLine(vb, 6000, 2000, 8300, -300),
                    "mặt bằng mái: khe (6000,2000)→(8300,−300) và →(3700,−300) vẽ một lần");
                t(hasLine(vb, 6000, -4300, 6000, 2000), "nóc sảnh vẽ tới chỗ gặp mái chính (y = 2000), phần 2000…2300 nằm dưới mái chính bỏ");
                // The main south eave lies at y = −600, so under the porch around x = 6000 it must
                // be gone while the pieces at x = 1000 and 11000 remain; a closed outline on
                // KT-NHIN would mean the eave was drawn uncut.
                t(!spans(va, 6000, -600) && spans(va, 1000, -600) && spans(va, 11000, -600)
                    && !va.OfType<LwPolyline>().Any(p => p.IsClosed && p.Layer != null && p.Layer.Name == "KT-NHIN"),
                    "diềm nam mái chính: mất đoạn dưới sảnh (x 3700…8300), hai đoạn ngoài còn");
                t(!spans(vb, 6000, 2300), "đầu hồi bắc của sảnh (y = 2300, dưới mái chính) không vẽ");
                // --- Khối lượng: mặt bằng mái = mái vẽ + mái bị khuất (cùng kích thước); khe mái cộng lên mặt bằng ---
                var qty = KtRoof.Qty(doc, null);
                // Sums column 1 of the quantity rows in the section whose first tuple item is 14,
                // converted to double with the invariant culture, and compares it in m² with the
                // visible area divided by 1e6.
                double ngoi = qty.Where(s => s.Item1 == 14).SelectMany(s => s.Item4).Sum(l => Convert.ToDouble(l[1] ?? 0.0, CI));
                double khe = qty.Where(s => s.Item1 == 19).SelectMany(s => s.Item4).Sum(l => Convert.ToDouble(l[1] ?? 0.0, CI));
                t(Math.Abs(ngoi - (visA + visB) / 1e6) < 0.05, "khối lượng ngói (mặt bằng) " + F(Math.Round(ngoi, 2)) + " m² = phần thấy " + F(Math.Round((visA + visB) / 1e6, 2)));
                // The total must exceed the two shared valleys, 2·3253 mm ≈ 6.5 m.
                t(khe > 2 * exact / 1000, "khe mái có hai khe giao: " + F(Math.Round(khe, 2)) + " m");
                DalmerixCad.Save(doc, Path.Combine(dir, "roofjoin.dwg"));
                // Đổi dốc mái sảnh → làm lại hai mái; xóa mái sảnh → mái chính vẽ lại không khe.
                run("MAI sửa mái sảnh: dốc 20°", new[] { "MAI", P(6000, -4300), "O", "20", "" });
                // With a 20° porch slope the porch ridge height above the base is 2000·tan20°, and
                // the main 35° roof reaches that height at y = 2000·tan20°/tan35° ≈ 1040.
                double y20 = 2000 * Math.Tan(20 * Math.PI / 180) / Math.Tan(35 * Math.PI / 180);
                var va2 = viewOf(main);
                t(va2.OfType<Line>().Any(l => Math.Abs(l.StartPoint.X - 6000) + Math.Abs(l.StartPoint.Y - y20) < 3 || Math.Abs(l.EndPoint.X - 6000) + Math.Abs(l.EndPoint.Y - y20) < 3)
                    && !hasLine(va2, 6000, 2000, 8300, -300), "đổi dốc sảnh: mái chính vẽ lại, khe mới gặp nóc sảnh ở y = " + F(Math.Round(y20)));
                // Undo must bring back the 35° valley, which shows the linked redraw also runs on
                // undo.
                ed.Undo();
                t(hasLine(viewOf(main), 6000, 2000, 8300, -300), "hoàn tác sửa dốc: khe cũ trở lại");
                // The porch is deleted together with its plan-view entities so no orphan view
                // remains.
                var tmp2 = new List<Entity> { porch }; tmp2.AddRange(viewOf(porch));
                ed.Delete(tmp2);
                var vm = viewOf(main);
                // Without a neighbour, the main eave is drawn again as a closed KT-NHIN outline
                // and the valley disappears.
                t(vm.OfType<LwPolyline>().Any(p => p.IsClosed && p.Layer != null && p.Layer.Name == "KT-NHIN") && !hasLine(vm, 6000, 2000, 8300, -300),
                    "xóa mái sảnh: mái chính vẽ lại đủ (diềm khép kín, hết khe) — " + ed.AutoNote);
                ed.Undo();
                t(group("SRC").Count == 2 && hasLine(viewOf(main), 6000, 2000, 8300, -300)
                    && !viewOf(main).OfType<LwPolyline>().Any(p => p.IsClosed && p.Layer != null && p.Layer.Name == "KT-NHIN"),
                    "hoàn tác xóa: hai mái + khe giao trở lại");
                // --- Lưu → đọc lại file: đối tượng mặt bằng mái không mất ---
                string p1 = Path.Combine(dir, "roofjoin_rt.dwg");
                DalmerixCad.Save(doc, p1);
                CadDocument rd = DalmerixCad.Open(p1);
                // Counts plan-view entities before and after a DWG round trip; they must survive
                // and be non-zero.
                int n1 = doc.Entities.Count(e => { var g = KtRoof.Tag(e); return g != null && g[0] == "VE"; });
                int n2 = rd.Entities.Count(e => { var g = KtRoof.Tag(e); return g != null && g[0] == "VE"; });
                t(n1 == n2 && n1 > 0, "lưu → đọc lại: " + n2 + " / " + n1 + " đối tượng mặt bằng mái");
                // Nạp lại hai mái rồi cắt phần khuất.
                var mains2 = group("SRC").OfType<LwPolyline>().OrderBy(e => e.Handle).ToList();
                main = mains2[0]; porch = mains2[1];
                A = KtRoofJoin.Load(main); B = KtRoofJoin.Load(porch);
                na = KtRoofJoin.Neighbors(doc, main, A.R, A.O);
                nb = KtRoofJoin.Neighbors(doc, porch, B.R, B.O);
                ra = KtRoofJoin.Join(A.R, main.Handle, na); rb = KtRoofJoin.Join(B.R, porch.Handle, nb);
                // Trimmed returns the cut roof: faces split into Parts, classified Lines and the
                // Gables that remain.
                var ta = KtRoofJoin.Trimmed(A.R, main.Handle, na); var tb = KtRoofJoin.Trimmed(B.R, porch.Handle, nb);
                // Diện tích mảnh đã cắt = phần thấy trên mặt bằng; chỉ số mặt giữ nguyên.
                Func<TorvoLia.RoofOut, double> projA = t => t.Faces.Sum(f => f.Parts.Sum(p => Math.Abs(TorvoLia.RoofGeo.Area(p))));
                // Lồi: mọi tích có hướng khác 0 cùng dấu.
                Func<List<TorvoLia.RP>, bool> kiemLoi = p => {
                    // g holds the first non-zero turn sign; a cross product below 1e-3 is treated
                    // as collinear and skipped, so an empty or degenerate list counts as convex.
                    int g = 0;   // 0: chưa có dấu; bỏ qua tích gần 0
                    for (int i = 0; i < p.Count; i++) { double c = (p[(i+1)%p.Count]-p[i]).Cross(p[(i+2)%p.Count]-p[(i+1)%p.Count]);
                        if (!(Math.Abs(c) < 1e-3)) { int s = Math.Sign(c); if (g == 0) g = s; else if (s != g) return false; } }
                    return true; };
                t(Math.Abs(projA(ta) - ra.VisArea.Sum()) < 1000 && Math.Abs(projA(tb) - rb.VisArea.Sum()) < 1000 && ta.Faces.Count == A.R.Faces.Count && tb.Faces.Count == B.R.Faces.Count,
                    "mái đã cắt (3D / mặt cắt): diện tích mảnh = phần thấy mặt bằng — chính " + F(Math.Round(projA(ta) / 10000) / 100) + " / " + F(Math.Round(ra.VisArea.Sum() / 10000) / 100)
                    + " m², sảnh " + F(Math.Round(projA(tb) / 10000) / 100) + " / " + F(Math.Round(rb.VisArea.Sum() / 10000) / 100) + " m²; giữ chỉ số mặt");
                t(ta.Faces.SelectMany(f => f.Parts).Concat(tb.Faces.SelectMany(f => f.Parts)).All(kiemLoi),
                    "mọi mảnh mái đã cắt là đa giác lồi (" + (ta.Faces.Sum(f => f.Parts.Count) + tb.Faces.Sum(f => f.Parts.Count)) + " mảnh)");
                // Mặt cắt x = 5000: tấm MÁI SẢNH dừng ở chỗ gặp mái chính (y≈1000), tấm mái chính bắt đầu ở y≈1000 — không xuyên nhau.
                var cutA = new TorvoLia.RP(5000, -6000); var cutN = new TorvoLia.RP(0, 1);
                // Cuts along the line x = 5000, from (5000, −6000) in the +y direction; indices 0
                // and 2 of each result row are used as offsets from cutA.Y.
                var secB = TorvoLia.RoofGeo.Section(tb, cutA, cutN); var secA = TorvoLia.RoofGeo.Section(ta, cutA, cutN);
                double topB = secB.Count > 0 ? cutA.Y + secB.Max(s => s[2]) : double.NaN;
                double botA = secA.Count > 0 ? cutA.Y + secA.Min(s => s[0]) : double.NaN;
                // At x = 5000 the porch is 1000 in from its eave wall, so its height is
                // 1000·tan35°, and the main roof reaches that height at y = 1000; the untrimmed
                // porch runs on to 2300, its wall plus the 300 overhang.
                t(Math.Abs(topB - 1000) < 2 && Math.Abs(botA - 1000) < 2 && Math.Abs(cutA.Y + TorvoLia.RoofGeo.Section(B.R, cutA, cutN).Max(s => s[2]) - 2300) < 2,
                    "mặt cắt x = 5000: tấm sảnh dừng ở y = " + F(Math.Round(topB)) + " (trước tới 2300 — dưới mái chính), mái chính bắt đầu ở y = " + F(Math.Round(botA)) + " (lời giải 1000)");
                var jA = ta.Lines.Where(l => l.Kind == "VALLEY").ToList();
                var jB = tb.Lines.Where(l => l.Kind == "VALLEY").ToList();
                // Each trimmed roof needs exactly two valleys of the 2300·√2 length, each attached
                // to a face (F1 not negative).
                Func<List<TorvoLia.RoofLine>, bool> giao = ls => ls.Count == 2 && ls.All(l => Math.Abs(l.A.Dist(l.B) - exact) < 3 && !(l.F1 < 0));
                t(giao(jA) && giao(jB)
                    && !ta.Lines.Any(l => l.Kind == "EAVE" && Math.Abs(l.A.Y + 600) < 1 && Math.Min(l.A.X, l.B.X) < 6000 && Math.Max(l.A.X, l.B.X) > 6000)
                    && !tb.Lines.Any(l => l.Kind == "GABLE" && Math.Abs(l.A.Y - 2300) < 1),
                    "đường mái đã cắt: hai khe giao mỗi mái (gắn mặt), diềm nam mái chính mất đoạn dưới sảnh, đầu hồi bắc sảnh bỏ");
                // The elevation looks from x = 20000 toward −x with an unbounded range; q[1] is
                // the height, and the valley top is 3000 + 2000·tan35° ≈ 4400.4.
                var elev = TorvoLia.RoofGeo.Elevation(tb, new TorvoLia.RP(20000, 0), new TorvoLia.RP(-1, 0), -1e18, 1e18);
                t(elev.Where(v => v.Face != null).All(v => v.Polys.All(pp => pp.All(q => q[1] <= 4401))), "mặt đứng: mái sảnh không cao quá chỗ gặp mái chính (+4.400)");
                // 3D: tấm sảnh dừng ở khe giao, hai mái chung đỉnh khe; mái chính có đỉnh ở hai chân khe.
                var m3 = Kt3D.Build(doc, new Kt3D.Opts { Win = new[] { -1e9, -1e9, 1e9, 1e9 }, AtFirst = true, DefH = 3000 });
                var secsB = m3.Parts.Where(x => x.What == "mặt mái" && x.Src == porch).ToList();
                var secsA = m3.Parts.Where(x => x.What == "mặt mái" && x.Src == main).ToList();
                Func<List<Kt3D.Part>, bool> hasTop = ps => ps.Any(x => x.B.V.Any(v => Math.Abs(v[0] - 6000) + Math.Abs(v[1] - 2000) < 2 && Math.Abs(v[2] - 4400.4) < 3));
                double maxYB = secsB.Count > 0 ? secsB.Max(x => x.B.V.Max(v => v[1])) : double.NaN;
                // The valley feet at (3700 or 8300, −300) sit 300 outside the wall, so their
                // height is 3000 − 300·tan35° ≈ 2789.9.
                Func<double, bool> gnA = xc => secsA.Any(x => x.B.V.Any(v => Math.Abs(v[0] - xc) + Math.Abs(v[1] + 300) < 2 && Math.Abs(v[2] - (3000 - 300 * Math.Tan(35 * Math.PI / 180))) < 3));
                bool ngamHet = gnA(3700) && gnA(8300);
                t(m3.RoofJoins == 2 && secsB.Count == 2 && secsA.Count == A.R.Faces.Count && maxYB <= 2001 && hasTop(secsB) && hasTop(secsA) && ngamHet,
                    "3D: " + m3.RoofJoins + " mái giao, " + secsB.Count + " tấm sảnh (mỗi mặt một tấm) đến y ≤ " + F(Math.Round(maxYB)) + ", " + secsA.Count + " tấm mái chính; hai mái chung đỉnh khe (6000, 2000, +4.400)");
                // Any warning about a roof join left in the 3D build counts as a failure.
                foreach (var w in m3.Warn.Where(x => x.Contains("mái giao"))) t(false, "3D: " + w);   // không còn cảnh báo nào
                // Only the north porch gable under the main roof is removed, and 3D must build one
                // gable wall per remaining gable.
                t(tb.Gables.Count == B.R.Gables.Count - 1 && m3.Parts.Count(x => x.What == "tường thu hồi" && x.Src == porch) == tb.Gables.Count,
                    "tường thu hồi bắc của sảnh (dưới mái chính) bỏ: " + B.R.Gables.Count + " → " + tb.Gables.Count + " (3D cũng vậy)");
                // --- Nối hai mái: NOIMAI ---
                doc = DalmerixCad.NewDocument();
                ed = new CadEditor(doc, CadScene.From(doc, "noimai"));
                ed.AfterStep = KtLinkAuto.Run;
                ctl = new EditController();
                ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
                run("NOIMAI: PL tường nhà 12 × 8 m", new[] { "PL", P(0, 0), P(12000, 0), P(12000, 8000), P(0, 8000), "C" });
                run("NOIMAI: MAI mái chính", new[] { "MAI", P(9000, 8000), "K", "T", "D", "H", "O", "35", "U", "600", "C", "3000", "T", "K", "", "" });
                run("NOIMAI: PL tường sảnh 4 × 6 m dừng ở mặt tường nhà", new[] { "PL", P(4000, -6000), P(8000, -6000), P(8000, 0), P(4000, 0), "C" });
                run("NOIMAI: MAI sảnh 2 mái đầu hồi", new[] { "MAI", P(4000, -3000), "K", "T", "D", "I", "O", "35", "U", "300", "C", "3000", "T", "K", "", "" });
                mains = group("SRC").OfType<LwPolyline>().OrderBy(e => e.Handle).ToList();
                main = mains[0]; porch = mains[1];
                // Reads the current porch outline each time it is called, so it shows the changes
                // made by NOIMAI, undo and redo.
                Func<double> yMaxP = () => KtRoof.Pts(porch).Max(q => q.Y);
                var pre = KtRoofJoin.Load(porch);
                var preT = KtRoofJoin.Trimmed(pre.R, porch.Handle, KtRoofJoin.Neighbors(doc, porch, pre.R, pre.O));
                // Before the join the porch is still open at y = 0 and keeps both gables.
                t(Math.Abs(yMaxP() - 0) < 1 && preT.Gables.Count == 2, "trước NOIMAI: đầu hồi bắc sảnh ở y = 0, còn " + preT.Gables.Count + " tường thu hồi (đầu hồi hở trên mái chính)");
                // Nối hai mái: chọn nóc sảnh gần đầu bắc rồi mái chính (đường PL tường nhà)
                run("NOIMAI: chọn nóc sảnh gần đầu bắc, rồi mái chính (đường PL tường nhà — trùng nguồn mái)", new[] { "NOIMAI", P(6000, 200), P(0, 4000) });
                string noiMsg = ctl.Message ?? "";
                var postB = KtRoofJoin.Load(porch);
                var postN = KtRoofJoin.Neighbors(doc, porch, postB.R, postB.O);
                var noiT = KtRoofJoin.Trimmed(postB.R, porch.Handle, postN);
                var noiJ = noiT.Lines.Where(l => l.Kind == "VALLEY").ToList();
                // NOIMAI must move only the north edge, to the expected 1710, and leave the south
                // edge at −6000.
                t(Math.Abs(yMaxP() - 1710) < 1
                    && KtRoof.Pts(porch).Min(q => q.Y) > -6001, "NOIMAI kéo cạnh bắc sảnh tới y = " + F(yMaxP()) + " (lời giải 1710), cạnh nam giữ — " + noiMsg.Replace("\n", " "));
                t(noiT.Gables.Count == 1 && noiJ.Count == 2 && noiJ.All(l => Math.Abs(l.A.Dist(l.B) - exact) < 3)
                    && hasLine(viewOf(main), 6000, 2000, 8300, -300),
                    "sau NOIMAI: hai khe giao (6000, 2000) → (8300 / 3700, −300) như mái vẽ sẵn chồng; bỏ tường thu hồi bắc; mặt bằng mái chính vẽ khe");
                // Undo brings the outline back to y = 0 and the valley goes away; Redo reapplies
                // the join so the second NOIMAI runs on roofs that are already joined.
                ed.Undo();
                t(Math.Abs(yMaxP() - 0) < 1 && !hasLine(viewOf(main), 6000, 2000, 8300, -300), "hoàn tác NOIMAI: đường bao sảnh về y = 0, hết khe");
                ed.Redo();
                // This time the main roof is picked on its plan view; the message must say "đã
                // nối" and the porch edge must stay at 1710.
                run("NOIMAI lần hai trên mái đã nối (chọn mái chính trên mặt bằng mái)", new[] { "NOIMAI", P(6000, 200), P(1000, 4000) });
                t(Math.Abs(yMaxP() - 1710) < 1
                    && (ctl.Message ?? "").Contains("đã nối"), "NOIMAI lần hai: báo đã nối, không kéo thêm — " + (ctl.Message ?? "").Replace("\n", " "));
            }
            catch (Exception ex) { bad++; log.AppendLine("  LỖI ngoại lệ: " + ex); }
            finally { KtLinkAuto.On = oldLink; TorvoLia.UiMem.Set("mai_opt", mem); }
            log.AppendLine(bad == 0 ? "DAT" : "LOI " + bad);
            // Returns 1 if any check or exception was counted, otherwise 0.
            return bad != 0 ? 1 : 0;
        }

        /// <summary>
        /// Initialised with the other static fields before F can run, so formatting never depends
        /// on the machine culture.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    }
}
