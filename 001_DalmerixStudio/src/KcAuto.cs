using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Kết cấu nhà phố tự động (NHAPHO trọn gói) theo cột kiến trúc (lớp KT-COT) của các vùng tầng:
/// cột tại mọi cột kiến trúc mỗi tầng, dầm liên tục theo từng hàng cột ở các tầng trên, đài cọc dưới cột
/// tầng thấp nhất nối bằng giằng móng, rồi thiết kế móng (TKMONG) theo sức chịu tải cọc Pc.</summary>
public static class KcAuto
{
    public sealed class Opts
    {
        /// <summary>Sức chịu tải tính toán một cọc (kN).</summary>
        public double Pc = 300;
        /// <summary>Hai bên sát nhà bên: đài cột biên lệch vào trong, không lấn ranh.</summary>
        public bool Party = true;
    }

    /// <summary>Bản vẽ đã có cấu kiện kết cấu đặt trên mặt bằng.</summary>
    public static bool HasStructure(CadDocument doc) => KcMembers.ProjectOf(doc) is { } p && KcMembers.All(doc, p).Count > 0;

    /// <summary>Cột kiến trúc trong vùng tầng: tâm và kích thước hộp bao {x, y, rộng, sâu}.</summary>
    static List<double[]> ArchCols(CadDocument doc, Storey t)
    {
        var r = new List<double[]>();
        foreach (var e in doc.Entities.Where(KtModel.IsColumn))
        {
            double x0, y0, x1, y1;
            if (e is Circle ci) { x0 = ci.Center.X - ci.Radius; x1 = ci.Center.X + ci.Radius; y0 = ci.Center.Y - ci.Radius; y1 = ci.Center.Y + ci.Radius; }
            else
            {
                var v = ((LwPolyline)e).Vertices;
                if (v.Count < 3) continue;
                x0 = v.Min(q => q.Location.X); x1 = v.Max(q => q.Location.X); y0 = v.Min(q => q.Location.Y); y1 = v.Max(q => q.Location.Y);
            }
            if (t.Contains((x0 + x1) / 2, (y0 + y1) / 2)) r.Add(new[] { (x0 + x1) / 2, (y0 + y1) / 2, x1 - x0, y1 - y0 });
        }
        return r;
    }

    /// <summary>Các hàng cột theo một phương (tâm lệch dưới 60 mm là cùng hàng), mỗi hàng ít nhất hai cột,
    /// sắp theo phương đó.</summary>
    static List<List<double[]>> Rows(List<double[]> cols, bool alongX) => cols.GroupBy(q => Math.Round((alongX ? q[1] : q[0]) / 60))
        .Select(g => g.OrderBy(q => alongX ? q[0] : q[1]).ToList()).Where(g => g.Count >= 2).ToList();

    static Mong Item(Project prj, string type, Action<Mong> init)
    {
        var it = prj.Items.FirstOrDefault(i => i.Type == type);
        if (it != null) return it;
        it = Project.NewItem(type, prj.NextName(type));
        init(it);
        prj.Items.Add(it);
        return it;
    }

    /// <summary>Dựng kết cấu rồi thiết kế móng; trả tóm tắt, null khi không dựng gì.</summary>
    public static string Build(ScriptCtx c, Opts o, Action<string> add)
    {
        var ed = c.Ed; var doc = c.Doc;
        var prj = KcCad.Open(ed);
        var sts = Storeys.Get(prj).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
        if (sts.Count == 0) { add("Kết cấu: chưa có vùng tầng."); return null; }
        var cols = sts.Select(t => ArchCols(doc, t)).ToList();
        if (cols[0].Count == 0) { add("Kết cấu: mặt bằng " + sts[0].Name + " không có cột (lớp KT-COT)."); return null; }
        // Loại cột theo kích thước cột kiến trúc gặp nhiều nhất; dầm cao ≥ nhịp lớn nhất / 12.
        var sz = cols[0].GroupBy(q => (Math.Round(q[2] / 10) * 10, Math.Round(q[3] / 10) * 10)).OrderByDescending(g => g.Count()).First().Key;
        double maxSpan = cols.Skip(1).SelectMany(cs => Rows(cs, true).Concat(Rows(cs, false)).SelectMany(row =>
            row.Zip(row.Skip(1), (a, b) => Math.Abs(a[0] - b[0]) + Math.Abs(a[1] - b[1])))).DefaultIfEmpty(0).Max();
        var cot = Item(prj, "cot", it => { it.P["b"] = Math.Max(200, sz.Item1); it.P["h"] = Math.Max(200, sz.Item2); });
        var dam = Item(prj, "dam", it => { it.P["h"] = Math.Max(300, Math.Ceiling(maxSpan / 12 / 50) * 50); it.P["bc"] = cot.P["b"]; it.P["hcot"] = cot.P["h"]; });
        var cap = Item(prj, "coc", it => { it.P["bc"] = cot.P["b"]; it.P["hc"] = cot.P["h"]; });
        var tie = Item(prj, "giang", it => { it.P["tru"] = cot.P["b"] / 2; });
        // Hai bên sát nhà bên: cột ở hai biên ngoài cùng nhận đài lệch tâm vào trong (ex = ∓(A − bc)/2).
        var caps = new Dictionary<int, Mong> { [0] = cap };
        if (o.Party)
            foreach (var side in new[] { -1, 1 })
            {
                var name = cap.Name + (side < 0 ? "T" : "P");
                var m = prj.Find(name);
                if (m == null) { m = Project.NewItem("coc", name); foreach (var kv in cap.P) m.P[kv.Key] = kv.Value; prj.Items.Add(m); }
                m.P["ex"] = side * (m.P["A"] - m.P["bc"]) / 2;
                caps[side] = m;
            }
        foreach (var it in new[] { cot, dam, cap, tie }.Concat(caps.Values)) using (KcMembers.ModeOf(it.Type)) Calc.SyncSpans(it);
        prj.S[ScriptCmds.FootPcKey] = o.Pc.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        int nCol = 0, nBeam = 0, nCap = 0, nTie = 0;
        ed.Begin("Kết cấu nhà phố");
        try
        {
            KcCad.Save(ed, prj);
            var ents = new List<Entity>();
            ACadSharp.Tables.BlockRecord blk;
            using (Ctx.BodyMode(true)) blk = KcCad.DefineBlock(ed, Acad.BlockName(cot), Views.Footprint(cot, 0));
            foreach (var cs in cols) foreach (var q in cs) { ents.Add(KcCad.NewInsert(doc, blk, q[0], q[1], 0)); nCol++; }
            using (Ctx.Mode(true))
                for (int k = 1; k < sts.Count; k++)
                    foreach (bool alongX in new[] { true, false })
                        foreach (var row in Rows(cols[k], alongX))
                        {
                            var spans = row.Zip(row.Skip(1), (a, b) => Math.Round(alongX ? b[0] - a[0] : b[1] - a[1])).ToArray();
                            if (spans.Any(s => s < 500)) continue;
                            var bb = KcCad.DefineBlock(ed, Acad.BeamBlockName(dam, spans), Views.Footprint(Acad.WithSpans(dam, spans), 0));
                            ents.Add(KcCad.NewInsert(doc, bb, row[0][0], row[0][1], alongX ? 0 : Math.PI / 2)); nBeam++;
                        }
            using (Ctx.Mode(false))
            {
                double xl = cols[0].Min(q => q[0]), xr = cols[0].Max(q => q[0]);
                foreach (var q in cols[0])
                {
                    var m = caps.TryGetValue(q[0] - xl < 50 ? -1 : xr - q[0] < 50 ? 1 : 0, out var e) ? e : cap;
                    ents.Add(KcCad.NewInsert(doc, KcCad.DefineBlock(ed, Acad.BlockName(m), Views.Footprint(m, 0)), q[0], q[1], 0)); nCap++;
                }
                foreach (bool alongX in new[] { true, false })
                    foreach (var row in Rows(cols[0], alongX))
                        for (int i = 0; i + 1 < row.Count; i++)
                        {
                            double dx = row[i + 1][0] - row[i][0], dy = row[i + 1][1] - row[i][1], L = Math.Round(Math.Sqrt(dx * dx + dy * dy) - 2 * tie.P["tru"]);
                            if (L < 100) continue;
                            var tb = KcCad.DefineBlock(ed, Acad.StripBlockName(tie, L), Views.Footprint(tie, L));
                            ents.Add(KcCad.NewInsert(doc, tb, (row[i][0] + row[i + 1][0]) / 2, (row[i][1] + row[i + 1][1]) / 2, Math.Atan2(dy, dx))); nTie++;
                        }
            }
            ed.AddEntities(ents, "Kết cấu nhà phố");
        }
        finally { ed.End(); }
        string r = nCol + " cột (" + sts.Count + " tầng), " + nBeam + " dầm, " + nCap + " đài cọc, " + nTie + " giằng móng";
        // Thiết kế móng theo Pc như TKMONG; tải ngang khi dự án đã bật gió / động đất.
        var lat0 = KcSolver.Lateral.Load(prj.S.TryGetValue(ScriptCmds.LatKey, out var ls) ? ls : null);
        var plan = KcFootDesign.Run(doc, lat0.Wind || lat0.Seismic ? lat0 : null, new KcFootDesign.Opts { Pc = o.Pc, Redo = true });
        if (plan.Error != null) return r + "; TKMONG: " + plan.Error;
        var chg = plan.Changes();
        if (chg.Count > 0) { ed.Begin("Thiết kế móng (TKMONG)"); try { KcMembers.ApplyTypes(ed, chg); } finally { ed.End(); } }
        return r + "; TKMONG Pc " + o.Pc + " kN: " + plan.Types.Count + " loại đài, " + chg.Count + " loại sửa" + (plan.Fail.Count > 0 ? ", KHÔNG ĐẠT: " + string.Join(" | ", plan.Fail) : "");
    }
}
