using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

// TKKC: thiết kế kết cấu theo PTKC — thép một bộ cho mỗi loại cột / dầm, tăng tiết diện khi cần.
public static partial class ScriptCmds
{
    /// <summary>Giới hạn θ (P-Δ, TCVN 9386 4.4.2.2): vượt 0,2 thì tăng độ cứng ngang.</summary>
    const double ThetaMax = 0.2;
    static readonly int[] ColDias = { 16, 18, 20, 22, 25, 28 }, BeamDias = { 14, 16, 18, 20, 22, 25 };

    /// <summary>TKKC — Enter: tự thiết kế (thép theo bảng thiết kế PTKC, tăng tiết diện khi thép không đặt vừa,
    /// tăng cột khi θ vượt giới hạn, phân tích lại đến khi đạt); G: giữ tiết diện, chỉ đổi thép; R: giảm tiết
    /// diện từng bước 50 mm khi thép vẫn đặt vừa (cột ≥ 200, dầm cao ≥ 250 và ≥ bề rộng), loại nào phải tăng
    /// lại thì thôi giảm; N: như R, thêm tách mỗi loại cột theo nhóm tầng liền nhau cùng tiết diện (nhóm dưới cùng
    /// giữ loại cũ, nhóm trên thành loại mới); X / XR: xem trước, không ghi. Mọi thay đổi ghi vào loại cấu kiện
    /// trong một bước hoàn tác.</summary>
    static IEnumerable<Ask> KcDesignCmd(ScriptCtx c)
    {
        yield return c.Key("THIẾT KẾ KẾT CẤU [Enter = tự thiết kế / G giữ tiết diện, chỉ đổi thép / R giảm tiết diện / N giảm + tách loại cột theo nhóm tầng / X xem trước / XR xem trước giảm]", "G R N X XR", "");
        bool hold = c.R.Is("G"), preview = c.R.Is("X") || c.R.Is("XR"), split = c.R.Is("N"), reduce = split || c.R.Is("R") || c.R.Is("XR");
        var groups = new Dictionary<string, (string Root, int Lv, string Levels)>();
        var locked = new HashSet<string>();
        var prj0 = KcCad.Load(c.Doc, null);
        var lat = KcSolver.Lateral.Load(prj0.S.TryGetValue(LatKey, out var ls) ? ls : null);
        var plan = new KcAutoDesign.Plan();
        LastKcPlan = plan;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var cur = prj0.Items.Where(i => i.Type == "cot" || i.Type == "dam").ToDictionary(i => i.Id,
            i => (i.Type == "cot" ? KcAutoDesign.ColKeys : KcAutoDesign.BeamKeys).Where(i.P.ContainsKey).ToDictionary(k => k, k => i.P[k]));
        var orig = cur.ToDictionary(kv => kv.Key, kv => new Dictionary<string, double>(kv.Value));
        var why = cur.Keys.ToDictionary(k => k, k => new List<string>());
        // Phân tích, thép cột / dầm và thép sàn là một bước hoàn tác; xem trước bỏ cả bước.
        c.Ed.Begin("Thiết kế kết cấu");
        try
        {
            for (plan.Iter = 1; ; plan.Iter++)
            {
                var r = RunAnalysis(c, lat, null, null, "TKKC");
                plan.Analyses++;
                if (r == null) { plan.Error = "không phân tích được mô hình"; break; }
                plan.Last = r;
                var frames = r.Elems.Where(e => e.Kind == "B" || e.Kind == "C").ToList();
                if (plan.Iter == 1) { plan.Vol0 = frames.Sum(e => e.L * e.B * e.H); plan.G0X = r.ThetaX / ThetaMax; plan.G0Y = r.ThetaY / ThetaMax; }
                plan.GX = r.ThetaX / ThetaMax; plan.GY = r.ThetaY / ThetaMax;
                var prj = KcCad.Load(c.Doc, null);
                var size0 = cur.ToDictionary(kv => kv.Key, kv => kv.Value["b"] * kv.Value["h"]);
                bool grow = KcPlanTypes(c.Doc, prj, plan, cur, orig, why, LastDesign, hold, out var byLabel);
                // Độ cứng ngang: θ vượt giới hạn thì mọi loại cột tăng 50 mm mỗi cạnh.
                if (!hold && (plan.GX > 1 || plan.GY > 1))
                    foreach (var t in plan.Types.Where(t => t.Col && t.Skip == null))
                    {
                        t.New["b"] += 50; t.New["h"] += 50;
                        t.Why.Add("θ / giới hạn X " + (plan.GX * 100).ToString("0", CultureInfo.InvariantCulture) + " %, Y " + (plan.GY * 100).ToString("0", CultureInfo.InvariantCulture) + " %: tăng cột");
                        grow = true;
                    }
                // Loại cột tách theo nhóm tầng đổi tiết diện: phân tích lại trước khi đặt thép; không tách thì giữ kế hoạch.
                if (split && plan.Iter == 1 && KcSplitLevels(c.Ed, KcCad.Open(c.Ed), LastDesign, cur, orig, why, groups) > 0)
                {
                    grow = true;
                    foreach (var t in plan.Types.Where(t => t.Skip == null)) t.New = cur[t.Id];
                }
                // Loại đã phải tăng lại thì thôi giảm; còn lại giảm một bước khi thép (dự trữ 10 %) vẫn đặt vừa và θ dưới
                // 80 % giới hạn (dầm mỏng đi cũng làm khung mềm ngang) — trừ vòng cuối (8), vì tiết diện giảm ở đó không còn
                // được phân tích lại.
                locked.UnionWith(plan.Types.Where(t => t.Skip == null && t.New["b"] * t.New["h"] > size0[t.Id] + 1e-6).Select(t => t.Id));
                bool down = false;
                if (reduce && !grow && plan.Iter < 8)
                    foreach (var t in plan.Types.Where(t => t.Skip == null && !locked.Contains(t.Id)))
                    {
                        var q = new Dictionary<string, double>(t.New);
                        if (plan.GX > 0.8 || plan.GY > 0.8) continue;
                        if (!t.Col) q["h"] -= 50; else if (q["b"] >= q["h"]) q["b"] -= 50; else q["h"] -= 50;
                        if (t.Col ? Math.Min(q["b"], q["h"]) < 200 : q["h"] < 250 || q["h"] < q["b"]) continue;
                        // Thép dầm tính lại cho chiều cao giảm, từ mô men các đoạn dầm của loại.
                        double As(double M) => KcDesign.BeamAs(KcDesign.MatOf(r.M), M, q["b"] / 1000, q["h"] / 1000, 0.05, out _) * 1.1;
                        var rows = LastDesign.Where(x => x.Kind == "B" && byLabel.TryGetValue(x.Label, out var m) && m.Id == t.Id).ToList();
                        if (!(t.Col ? KcColBars(q, t.ReqTop * 1.1) : KcBeamBars(q, rows.Select(x => As(x.Mneg)).DefaultIfEmpty(t.ReqTop * 1.1).Max(), rows.Select(x => As(x.Mpos)).DefaultIfEmpty(t.ReqBot * 1.1).Max()))) continue;
                        if (t.Col) KcColTies(q); else KcBeamTies(q, t.V);
                        foreach (var kv in q) t.New[kv.Key] = kv.Value;
                        plan.LogDown.Add("vòng " + plan.Iter + ": " + t.Name + " giảm → " + q["b"] + "×" + q["h"]);
                        down = true;
                    }
                // Bê tông dầm / cột theo tiết diện mới của loại mỗi thanh (thanh không thuộc loại nào giữ nguyên).
                plan.Vol = frames.Sum(e => e.L * (byLabel.TryGetValue(e.Label, out var m) && plan.Types.FirstOrDefault(t => t.Id == m.Id && t.Skip == null) is { } tt
                    ? tt.New["b"] * tt.New["h"] / 1e6 : e.B * e.H));
                foreach (var t in plan.Types.Where(t => t.Skip == null))
                {
                    cur[t.Id] = new Dictionary<string, double>(t.New);
                    t.SecChanged = Math.Abs(t.New["b"] - t.Old["b"]) > 1e-9 || Math.Abs(t.New["h"] - t.Old["h"]) > 1e-9;
                }
                if (preview) break;
                // Ghi theo thông số loại đang có trong bản vẽ (không theo thông số trước TKKC): loại đã ghi ở vòng
                // trước mà vòng này trở lại thông số cũ cũng phải ghi lại.
                var ch = plan.Changes(t => prj.Items.First(i => i.Id == t.Id).P);
                var hsp = plan.Types.Where(t => t.Hsp != null).ToDictionary(t => t.Id, t => new Dictionary<string, string> { ["hsp"] = t.Hsp });
                if (ch.Count > 0 || hsp.Count > 0)
                {
                    KcMembers.ApplyTypes(c.Ed, ch, hsp);
                }
                if (!grow && !down || plan.Iter >= 8) { if (grow) plan.Fail.Add("sau " + plan.Iter + " vòng vẫn cần tăng tiết diện"); break; }
                if (grow) plan.Log.Add("vòng " + plan.Iter + ": tăng tiết diện " + string.Join(", ", plan.Types.Where(t => t.Skip == null && t.New["b"] * t.New["h"] > size0[t.Id] + 1e-6).Select(t => t.Name)) + ", phân tích lại");
            }
            // Thép sàn theo ô của lần phân tích cuối (hệ số ô bản): mỗi loại ô sàn một bộ thép.
            if (plan.Error == null && plan.Last != null)
            {
                var sch = KcSlabPlan(c.Doc, plan, hold);
                if (!preview && sch.Count > 0) KcMembers.ApplyTypes(c.Ed, sch);
            }
        }
        finally { if (preview) c.Ed.AbortOpen(); else c.Ed.End(); }
        // Thép đã ghi: kiểm lại theo bảng thiết kế của lần phân tích cuối (không phân tích thêm).
        if (!preview && plan.Error == null && LastDesign != null)
            LastCheck = RebarCheck(c.Doc, LastDesign.ToDictionary(x => x.Label, x => new[] { x.AsTop, x.AsBot }, StringComparer.OrdinalIgnoreCase), new List<string>());
        plan.Ms = sw.Elapsed.TotalMilliseconds;
        int nCh = plan.Changes().Count;
        if (groups.Count > 0)
        {
            // Báo theo loại gốc: nhóm tầng dưới trước; loại tách ra mang tên mới, mã loại gốc.
            var all = KcMembers.All(c.Doc, KcCad.Load(c.Doc, null));
            foreach (var t in plan.Types.Where(t => groups.ContainsKey(t.Id)).ToList())
            {
                var g = groups[t.Id];
                t.Levels = g.Levels;
                t.Inserts = all.Where(k => k.It.Id == t.Id && k.S != KcMembers.Shape.Ref).Select(k => k.E).ToList();
                if (g.Root != t.Id) { t.NewType = true; t.NewName = t.Name; t.Name = plan.Types.First(x => x.Id == g.Root).Name; t.Id = g.Root; }
            }
            plan.Types = plan.Types.OrderBy(t => plan.Types.FindIndex(x => x.Id == t.Id)).ThenBy(t => groups.Values.FirstOrDefault(g => g.Root == t.Id && g.Levels == t.Levels).Lv).ToList();
        }
        LastKcDesignReport = KcDesignReport(plan, preview, hold);
        c.Note("TKKC: " + (plan.Error ?? plan.Types.Count + " loại cột / dầm, " + nCh + (preview ? " sẽ sửa (xem trước)" : " đã sửa")
            + ", " + plan.Analyses + " lần phân tích, bê tông " + plan.Vol0.ToString("0.00", CultureInfo.InvariantCulture) + " → " + plan.Vol.ToString("0.00", CultureInfo.InvariantCulture) + " m³"
            + (plan.Fail.Count > 0 ? " — " + string.Join(" | ", plan.Fail) : "")));
        if (Dlg.HasUi) c.Report("Thiết kế kết cấu", LastKcDesignReport);
    }

    /// <summary>Kế hoạch từng loại cột / dầm theo bảng thiết kế: thép yêu cầu lớn nhất qua mọi cấu kiện của loại,
    /// bộ thép nhỏ nhất đặt vừa, đai theo lực cắt. Trả true khi có loại phải tăng tiết diện.</summary>
    static bool KcPlanTypes(CadDocument doc, Project prj, KcAutoDesign.Plan plan, Dictionary<string, Dictionary<string, double>> cur,
        Dictionary<string, Dictionary<string, double>> orig, Dictionary<string, List<string>> why, List<KcDesign.Row> des, bool hold,
        out Dictionary<string, Mong> byLabel)
    {
        // nhãn → loại, qua bảng nhãn PTKC lưu trong bản vẽ (nhãn|C/B|handle|…)
        byLabel = new Dictionary<string, Mong>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in KtTeam.XGet(doc, CsiMapKey) ?? new List<string>())
        {
            var p = line.Split('|');
            if (p.Length >= 3 && ulong.TryParse(p[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)
                && doc.TryGetCadObject<CadObject>(h, out var o) && o is Insert ins && KcMembers.Of(prj, ins) is { } k) byLabel[p[0]] = k.It;
        }
        plan.Types.Clear(); plan.Fail.Clear();
        bool grow = false;
        foreach (var it in prj.Items.Where(i => cur.ContainsKey(i.Id)))
        {
            bool col = it.Type == "cot";
            var map = byLabel;
            var rows = des.Where(x => x.Kind == (col ? "C" : "B") && map.TryGetValue(x.Label, out var m) && m.Id == it.Id).ToList();
            var P = new Dictionary<string, double>(cur[it.Id]);
            var t = new KcAutoDesign.TypeRes { Id = it.Id, Name = it.Name, Col = col, Old = orig[it.Id], New = P, Why = why[it.Id] };
            plan.Types.Add(t);
            if (rows.Count == 0) { t.Skip = "không có trong mô hình phân tích"; continue; }
            t.ReqTop = rows.Max(x => x.AsTop); t.ReqBot = col ? 0 : rows.Max(x => x.AsBot); t.V = rows.Max(x => x.Vmax);
            for (int step = 0; ; step++)
            {
                bool ok = col ? KcColBars(P, t.ReqTop) : KcBeamBars(P, t.ReqTop, t.ReqBot);
                if (ok) break;
                if (hold || step >= 10) { plan.Fail.Add(it.Name + ": thép yêu cầu không đặt vừa tiết diện " + P["b"] + "×" + P["h"]); break; }
                // Không đặt vừa: cột tăng cạnh nhỏ, dầm tăng bề rộng.
                if (col && ColShape.Kind(P) == ColShape.Round) { P["b"] += 50; P["h"] = P["b"]; }
                else if (col && P["b"] > P["h"]) P["h"] += 50; else P["b"] += 50;
                grow = true;
                t.Why.Add("thép " + Math.Round(Math.Max(t.ReqTop, t.ReqBot)) + " mm² không đặt vừa → " + P["b"] + "×" + P["h"]);
            }
            // Nhịp có chiều cao riêng (hsp, nhịp i + 1 của mô hình) tăng riêng nhịp đó, tới ít nhất max(250, b).
            var hs = col ? new string[0] : (it.TS("hsp") ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var spanOf = plan.Last.M.Frames.Where(f => !f.Col).GroupBy(f => f.Label).ToDictionary(g => g.Key, g => g.First().Span, StringComparer.OrdinalIgnoreCase);
            bool Own(KcDesign.Row x) => spanOf.TryGetValue(x.Label, out var s) && s >= 1 && s <= hs.Length && V(hs[s - 1]) > 0;
            static double V(string x) => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            if (!col && !hold && rows.Any(x => !Own(x) && x.Note.Contains("tăng tiết diện")))
            {
                P["h"] += 50; grow = true;
                t.Why.Add("αm > αR: tăng chiều cao → " + P["h"]);
            }
            for (int i = 0; i < hs.Length && !hold; i++)
            {
                double h0 = V(hs[i]), hh = h0;
                if (h0 <= 0) continue;
                if (rows.Any(x => Own(x) && spanOf[x.Label] == i + 1 && x.Note.Contains("tăng tiết diện"))) hh += 50;
                while (hh < Math.Max(250, P["b"])) hh += 50;
                if (hh == h0) continue;
                hs[i] = hh.ToString("0", CultureInfo.InvariantCulture); t.Hsp = string.Join(" ", hs); grow = true;
                t.Why.Add("nhịp " + (i + 1) + " cao riêng " + h0 + " → " + hh);
                plan.Log.Add(it.Name + " nhịp " + (i + 1) + ": cao riêng " + h0 + " → " + hh);
            }
            if (col) KcColTies(P); else KcBeamTies(P, t.V);
            t.ProvTop = col ? ColShape.BarCount(P) * Ab(P["dM"]) : P["nTop"] * Ab(P["dTop"]) + V0(P, "nG1") * Ab(V0(P, "dG1"));
            t.ProvBot = col ? 0 : P["nBot"] * Ab(P["dBot"]) + V0(P, "nN1") * Ab(V0(P, "dN1"));
            if (P["b"] != t.Old["b"] || P["h"] != t.Old["h"]) t.Note = "tiết diện " + t.Old["b"] + "×" + t.Old["h"] + " → " + P["b"] + "×" + P["h"];
        }
        return grow;
    }

    /// <summary>Tách loại cột theo nhóm tầng: mỗi tầng lấy tiết diện nhỏ nhất (bước 50 mm, cạnh ≥ 200, không lớn
    /// hơn tầng dưới) mà thép yêu cầu của tầng, tính lại cho tiết diện đó từ nội lực cột-tầng (dự trữ 10 %), còn đặt
    /// vừa; các tầng liền nhau cùng tiết diện là một nhóm; nhóm dưới cùng giữ loại cũ, mỗi nhóm trên thành loại mới
    /// chỉ vẽ các cột của nhóm đó.
    /// groups ghi loại gốc, thứ tự nhóm và tên các tầng. Trả số loại mới.</summary>
    static int KcSplitLevels(CadEditor ed, Project prj, List<KcDesign.Row> des, Dictionary<string, Dictionary<string, double>> cur,
        Dictionary<string, Dictionary<string, double>> orig, Dictionary<string, List<string>> why, Dictionary<string, (string Root, int Lv, string Levels)> groups)
    {
        // Mức của mô hình vừa phân tích (bảng nhãn ghi tên ASCII của mức), thứ tự theo cao độ.
        var lvs = LastAnalysis.M.Levels;
        var req = des.Where(x => x.Kind == "C").ToLookup(x => x.Label, StringComparer.OrdinalIgnoreCase);
        var mat = KcDesign.MatOf(LastAnalysis.M);
        // Nội lực của cột-tầng như bảng thiết kế: mỗi tổ hợp với N, M2, M3 của chính nó ở hai đầu mỗi đoạn; As cho tiết diện b × h.
        var forces = LastAnalysis.Elems.Where(e => e.Kind == "C").ToLookup(e => e.Frame, e => LastAnalysis.All.Skip(1)
            .SelectMany(cb => new[] { 0, e.L }.Select(s => (F: KcSolver.Forces(e, cb.F, s), e.L))).ToList());
        double Req(KcDesign.Row x, double b, double h) => forces[x.Frame].SelectMany(l => l)
            .Select(p => KcDesign.ColumnAs(mat, -p.F[0], Math.Abs(p.F[5]), Math.Abs(p.F[4]), b, h, p.L, 0.04, out _)).DefaultIfEmpty(0).Max();
        // loại cột → tầng → (các bản chèn, các dòng thiết kế cột-tầng)
        var per = new Dictionary<string, SortedDictionary<int, (HashSet<ulong> H, List<KcDesign.Row> Rows)>>();
        foreach (var line in KtTeam.XGet(ed.Doc, CsiMapKey) ?? new List<string>())
        {
            var p = line.Split('|');
            if (p.Length < 5 || p[1] != "C" || !ulong.TryParse(p[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)) continue;
            int lv = lvs.FindIndex(l => l.Ascii == p[4]);
            if (lv < 0 || !ed.Doc.TryGetCadObject<CadObject>(h, out var o) || o is not Insert ins || KcMembers.Of(prj, ins) is not { } k
                || !cur.ContainsKey(k.It.Id) || !ColShape.IsRect(cur[k.It.Id])) continue;
            if (!per.TryGetValue(k.It.Id, out var byLv)) per[k.It.Id] = byLv = new();
            if (per[k.It.Id].Values.Any(v => v.H.Contains(h))) continue;
            var (hs, rq) = byLv.TryGetValue(lv, out var x) ? x : (new HashSet<ulong>(), new List<KcDesign.Row>());
            hs.Add(h); rq.AddRange(req[p[0]]);
            byLv[lv] = (hs, rq);
        }
        int made = 0;
        foreach (var (id, byLv) in per.Where(kv => kv.Value.Count >= 2).Select(kv => (kv.Key, kv.Value)))
        {
            var secs = new List<(double B, double H)>();
            foreach (var (lv, v) in byLv)
            {
                var q = new Dictionary<string, double>(cur[id]);
                if (secs.Count > 0) { q["b"] = Math.Min(q["b"], secs[^1].B); q["h"] = Math.Min(q["h"], secs[^1].H); }
                while (true)
                {
                    var t = new Dictionary<string, double>(q);
                    if (t["b"] >= t["h"]) t["b"] -= 50; else t["h"] -= 50;
                    if (Math.Min(t["b"], t["h"]) < 200 || !KcColBars(t, v.Rows.Select(x => Req(x, t["b"] / 1000, t["h"] / 1000)).DefaultIfEmpty(0).Max() * 1.1)) break;
                    q = t;
                }
                secs.Add((q["b"], q["h"]));
            }
            var lvList = byLv.Keys.ToList();
            int g0 = 0, gi = 0;
            for (int i = 1; i <= secs.Count; i++)
            {
                if (i < secs.Count && secs[i] == secs[g0]) continue;
                string names = string.Join(", ", lvList.Skip(g0).Take(i - g0).Select(l => lvs[l].Name));
                string tid = id;
                if (g0 > 0)
                {
                    var nw = KcMembers.SplitType(ed, id, lvList.Skip(g0).Take(i - g0).SelectMany(l => byLv[l].H), new Dictionary<string, double> { ["b"] = secs[g0].B, ["h"] = secs[g0].H });
                    if (nw == null) break;
                    tid = nw.Id; made++;
                    cur[tid] = new Dictionary<string, double>(cur[id]) { ["b"] = secs[g0].B, ["h"] = secs[g0].H };
                    orig[tid] = orig[id]; why[tid] = new List<string> { "tách theo nhóm tầng " + names };
                }
                groups[tid] = (id, gi++, names);
                g0 = i;
            }
            if (gi > 1) { cur[id]["b"] = secs[0].B; cur[id]["h"] = secs[0].H; }
            else groups.Remove(id);
        }
        return made;
    }

    /// <summary>Thép các loại ô sàn: As yêu cầu (mm²/m) lớn nhất qua các ô của loại ở bốn vị trí — sàn thường
    /// dưới X (d1/s1), gối (dm/sm), dưới Y (d2/s2), gối; công xôn trên (dp/sp), dưới Y (d2/s2), trên, dưới X
    /// (d1/s1) — chọn Ø 8 … 12 và bước bội số 10 từ 100 đến bước lớn nhất (200 khi dày ≤ 150, không thì
    /// min(1,5t, 400)); không đủ thì (trừ khi giữ tiết diện) dày thêm 20 mm. Trả thông số mới của loại đổi.</summary>
    static Dictionary<string, Dictionary<string, double>> KcSlabPlan(CadDocument doc, KcAutoDesign.Plan plan, bool hold)
    {
        var prj = KcMembers.ProjectOf(doc);
        var srcs = new List<ulong>();
        var rows = KcDesign.SlabDesign(plan.Last, KcDesign.MatOf(plan.Last.M), h => { srcs.Add(h); return null; });
        var byType = new Dictionary<Mong, List<KcDesign.SlabRow>>();
        for (int i = 0; i < rows.Count && i < srcs.Count; i++)
            if (prj != null && doc.TryGetCadObject<CadObject>(srcs[i], out var o) && o is Insert ins && KcMembers.Of(prj, ins) is { It.Type: "san" } k)
                (byType.TryGetValue(k.It, out var l) ? l : byType[k.It] = new()).Add(rows[i]);
        plan.Slabs.Clear();
        var ch = new Dictionary<string, Dictionary<string, double>>();
        foreach (var (it, rs) in byType.Select(kv => (kv.Key, kv.Value)))
        {
            var P = new Dictionary<string, double>(it.P);
            bool cant = V0(P, "kieu") == 2;
            double ax = rs.Max(r => r.AsX), axs = rs.Max(r => r.AsXS), ay = rs.Max(r => r.AsY), ays = rs.Max(r => r.AsYS), sup = Math.Max(axs, ays);
            var w = new KcAutoDesign.SlabRes { Id = it.Id, Name = it.Name, Cant = cant, Cuts = rs.Count, Old = new Dictionary<string, double>(it.P), New = P,
                Req = cant ? new[] { sup, ay, sup, ax } : new[] { ax, sup, ay, sup } };
            plan.Slabs.Add(w);
            var keys = cant ? new[] { ("dp", "sp"), ("d2", "s2"), ("d1", "s1") } : new[] { ("d1", "s1"), ("dm", "sm"), ("d2", "s2") };
            var need = cant ? new[] { sup, ay, ax } : new[] { ax, sup, ay };
            for (int step = 0; ; step++)
            {
                w.T = P["t"];
                double smax = w.T <= 150 ? 200 : Math.Min(1.5 * w.T, 400);
                bool ok = true;
                for (int j = 0; j < 3; j++)
                {
                    var pick = new[] { 8.0, 10, 12 }.SelectMany(d => Enumerable.Range(0, (int)(smax - 100) / 10 + 1).Select(i => (D: d, S: smax - 10 * i)))
                        .Where(x => Ab(x.D) * 1000 / x.S >= need[j] - 1e-6).OrderBy(x => Ab(x.D) / x.S).FirstOrDefault();
                    if (pick.D == 0) { ok = false; break; }
                    P[keys[j].Item1] = pick.D; P[keys[j].Item2] = pick.S;
                }
                if (ok) break;
                if (hold || step >= 5) { w.Note = "thép yêu cầu vượt Ø12 a100 với sàn dày " + w.T; plan.Fail.Add(it.Name + ": " + w.Note); break; }
                P["t"] += 20; w.Note = "tăng dày " + P["t"];
            }
            w.Changed = P.Any(kv => !w.Old.TryGetValue(kv.Key, out var v) || Math.Abs(v - kv.Value) > 1e-9);
            if (w.Changed) ch[it.Id] = new Dictionary<string, double>(P);
        }
        return ch;
    }

    static double V0(Dictionary<string, double> p, string k) => p.TryGetValue(k, out var v) && !double.IsNaN(v) ? v : 0;

    /// <summary>Cột: dM và số thanh mỗi mặt (nB theo b, nH theo h, kể thanh góc) nhỏ nhất đủ As, khe hở giữa
    /// thanh trong khoảng max(dM, 50) … 400 mm. False khi không bộ nào đặt vừa.</summary>
    static bool KcColBars(Dictionary<string, double> P, double req)
    {
        double dd = Math.Max(6, V0(P, "dd")), best = double.MaxValue;
        int[] pick = null;
        foreach (var d in ColDias)
            for (int nb = 2; nb <= 12; nb++)
                for (int nh = 2; nh <= 12; nh++)
                {
                    var q = new Dictionary<string, double>(P) { ["dd"] = dd, ["dM"] = d, ["nB"] = nb, ["nH"] = nh };
                    bool rect = ColShape.IsRect(P);
                    if (!rect && ColShape.Kind(P) == ColShape.Round && nh > 2) continue;
                    double area = ColShape.BarCount(q) * Ab(d);
                    if (area < req || area >= best) continue;
                    // Tròn / chữ L: khoảng cách tim đến thanh gần nhất theo vị trí thanh của tiết diện.
                    var bars = rect ? null : ColShape.Bars(q);
                    var near = bars?.Select(a => bars.Where(c => c != a).Min(c => Math.Sqrt(Math.Pow(c[0] - a[0], 2) + Math.Pow(c[1] - a[1], 2)))).ToList();
                    bool fit = rect ? new[] { (P["b"], nb), (P["h"], nh) }.All(f =>
                    {
                        double s = (f.Item1 - 2 * (25 + dd) - d) / (f.Item2 - 1);
                        return s <= 400 && s - d >= Math.Max(d, 50);
                    }) : near.Max() <= 400 && near.Min() - d >= Math.Max(d, 50);
                    if (fit) { best = area; pick = new[] { d, nb, nh }; }
                }
        if (pick == null) return false;
        P["dM"] = pick[0]; P["nB"] = pick[1]; P["nH"] = pick[2];
        return true;
    }

    /// <summary>Dầm: lớp trên / dưới (kể thép lớp hai đã có) nhỏ nhất đủ As, đặt vừa bề rộng với khe hở
    /// max(Ø, 30) trên và max(Ø, 25) dưới.</summary>
    static bool KcBeamBars(Dictionary<string, double> P, double top, double bot)
    {
        double room = P["b"] - 2 * (25 + Math.Max(6, V0(P, "dd")));
        bool Layer(string n, string d, string n2, string d2, double req, double gap)
        {
            double n1 = V0(P, n2), d1 = V0(P, d2), extra = n1 * Ab(d1), best = double.MaxValue;
            int bn = 0, bd = 0;
            foreach (var dia in BeamDias)
                for (int k = 2; k <= 10; k++)
                {
                    double area = k * Ab(dia) + extra, nAll = k + (n1 > 0 ? n1 : 0), dm = Math.Max(dia, n1 > 0 ? d1 : 0);
                    if (area < req || area >= best) continue;
                    if (k * dia + n1 * d1 + (nAll - 1) * Math.Max(dm, gap) > room + 1e-6) continue;
                    best = area; bn = k; bd = dia;
                }
            if (bn == 0) return false;
            P[n] = bn; P[d] = bd;
            return true;
        }
        return Layer("nTop", "dTop", "nG1", "dG1", top, 30) & Layer("nBot", "dBot", "nN1", "dN1", bot, 25);
    }

    /// <summary>Đai cột: Ø ≥ dM/4, bước vùng nút ≤ 175, bước giữa ≤ 15 dM (bội số 25).</summary>
    static void KcColTies(Dictionary<string, double> P)
    {
        double dM = P["dM"];
        P["dd"] = new[] { 6.0, 8, 10, 12 }.First(d => d >= Math.Max(V0(P, "dd"), dM / 4) - 1e-9 || d == 12);
        P["s1"] = Math.Min(V0(P, "s1") > 0 ? P["s1"] : 100, 175);
        P["s2"] = Math.Max(P["s1"], Math.Min(V0(P, "s2") > 0 ? P["s2"] : 200, Math.Floor(15 * dM / 25) * 25));
    }

    /// <summary>Đai dầm hai nhánh theo lực cắt V (kN): q cần = 0 khi V ≤ 0,5·0,9·b·hd, còn lại
    /// max((V − 0,75·0,9·b·hd) / 1,5hd, 0,25·0,9·b) N/mm; q đai = 170·2·As / s1; s1 ≤ min(h/4, 225), s2 ≥ s1.</summary>
    static void KcBeamTies(Dictionary<string, double> P, double V)
    {
        double b = P["b"], h = P["h"], hd = h - 50, q = 0.9;
        double need = V * 1000 <= 0.5 * q * b * hd ? 0 : Math.Max((V * 1000 - 0.75 * q * b * hd) / (1.5 * hd), 0.25 * q * b);
        double smax = Math.Floor(Math.Min(h / 4, 225) / 25) * 25;
        foreach (var d in new[] { 6.0, 8, 10, 12 })
        {
            if (d < V0(P, "dd") - 1e-9 && d < 12) continue;
            double s = Math.Min(smax, Math.Floor(170.0 * 2 * Ab(d) / Math.Max(need, 1e-9) / 25) * 25);
            if (s >= 50 || d == 12) { P["dd"] = d; P["s1"] = Math.Max(50, s); break; }
        }
        P["s2"] = Math.Max(P["s1"], V0(P, "s2") > 0 ? P["s2"] : 200);
    }

    static string KcDesignReport(KcAutoDesign.Plan p, bool preview, bool hold)
    {
        var ic = CultureInfo.InvariantCulture;
        var o = new List<string> { "THIẾT KẾ KẾT CẤU (" + (preview ? "xem trước" : hold ? "giữ tiết diện" : "tự thiết kế") + ")" };
        o.AddRange(p.LogDown);
        if (p.Error != null) { o.Add(p.Error); return string.Join("\n", o); }
        o.Add(string.Format(ic, "{0} lần phân tích, θ / giới hạn X {1:0} → {2:0} %, Y {3:0} → {4:0} %, bê tông {5:0.00} → {6:0.00} m³",
            p.Analyses, p.G0X * 100, p.GX * 100, p.G0Y * 100, p.GY * 100, p.Vol0, p.Vol));
        o.Add("Loại\tTiết diện\tThép\tAs yêu cầu trên / dưới\tAs đặt trên / dưới\tGhi chú");
        foreach (var t in p.Types)
            o.Add(t.Skip != null ? t.Name + "\t" + t.Skip
                : string.Format(ic, "{0}\t{1}×{2}\t{3}\t{4:0} / {5:0}\t{6:0} / {7:0}\t{8}", t.Name, t.New["b"], t.New["h"],
                    KcAutoDesign.RebarText(t.Col, t.New), t.ReqTop, t.ReqBot, t.ProvTop, t.ProvBot, string.Join("; ", t.Why.Append(t.Note).Where(x => x.Length > 0))));
        if (p.Slabs.Count > 0)
        {
            o.Add("Loại ô sàn\tSố ô\tDày\tAs yêu cầu (mm²/m)\tGhi chú");
            foreach (var w in p.Slabs)
                o.Add(string.Format(ic, "{0}\t{1}\t{2}\t{3}\t{4}", w.Name, w.Cuts, w.T, string.Join(" / ", w.Req.Select(x => Math.Round(x))), (w.Changed ? "đổi thép" : "giữ") + (w.Note.Length > 0 ? "; " + w.Note : "")));
        }
        o.AddRange(p.Log); o.AddRange(p.Fail.Select(x => "KHÔNG ĐẠT: " + x));
        return string.Join("\n", o);
    }
}
