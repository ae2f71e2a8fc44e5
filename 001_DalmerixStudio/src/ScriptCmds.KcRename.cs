/*
 * Handles several foundation commands that are driven by prompts. KcRename moves selected plan
 * blocks and drawn details onto another member, cloning the first selected member when the new
 * name is free, then redraws blocks, details, outlines and tables. KcFootCmd asks for soil
 * capacity R and pile capacity Pc, using stored project values or DefaultPc as defaults, and runs
 * the foundation design. It then either reports a preview or stores R/Pc and applies the changed
 * types. KcSample builds a fixed sample grid with footings, caps, strip, ties and details and
 * exports quantities to Excel, while KcGridLine asks for spacings, a layer set and an origin
 * before drawing the grid. Each iterator yields an Ask and reads the user's answer from c.R once
 * it resumes.
 */
using System.Text.Json;
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;
using static TorvoLia.Ctx;
using static TorvoLia.Views;
using static TorvoLia.Acad;
using static TorvoLia.Defs;

namespace Dalmerix.Studio;

/// <summary>Các lệnh script trực tiếp của Dalmerix, qua bộ nhận dạng chung.</summary>
public static partial class ScriptCmds
{
    /// <summary>Đổi tên cấu kiện cho một hay nhiều block móng đã chọn trên mặt bằng (hoặc chi tiết); tạo cấu kiện mới nếu tên chưa có.</summary>
    static IEnumerable<Ask> KcRename(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        foreach (var it in prj.Items) it.OrigName = it.Name;             // để Luu chỉ ghi stamp dòng đổi tên; định vị đối tượng giữ tên gốc
        yield return c.Select("chọn dầm / móng / cấu kiện trên mặt bằng hoặc bản chi tiết cần đổi tên rồi Enter");
        // A cancelled or empty selection ends the command before anything is changed.
        if (c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // nhận INSERT block của Dalmerix + các chi tiết đã vẽ
        var blocks = new List<Tuple<Insert, Mong, string>>();
        var details = new Dictionary<string, string>();                  // khuôn → loại cũ
        foreach (var e in c.R.Sel)
        {
            var dt = KcCad.DetailTag(e);
            // The key joins the member id with both coordinates in round-trip "R" format, so it
            // equals the key rebuilt when model space is scanned below and the numbers parse back
            // exactly when the detail is redrawn; repeated tags of one detail collapse into one
            // entry.
            if (dt != null) { details[dt.Item1 + "|" + dt.Item2.ToString("R", KIC) + "|" + dt.Item3.ToString("R", KIC)] = dt.Item1; continue; }   // khử trùng khuôn
            // Only inserts whose block name resolves to a Mong are kept; suf holds the part after
            // the member's own block name, for example "_L3000", and is empty on an exact match.
            if (e is Insert ins && ins.Block != null && TorvoLia.Cmds.ItemOfBlock(prj, ins.Block.Name, out var suf) is Mong itm)
                blocks.Add(Tuple.Create(ins, itm, suf));
        }
        // gom mọi cấu kiện liên quan (từ block chọn + các chi tiết chọn trong model space)
        var srcItems = blocks.Select(b => b.Item2.Id).Concat(details.Values)
                              .Distinct()
                              .Select(id => prj.Items.FirstOrDefault(i => i.Id == id))
                              .Where(i => i != null).ToList();
        // Ids from blocks and details are merged without duplicates, and ids no longer in the
        // project are dropped.
        if (srcItems.Count == 0) { c.Note("Không có cấu kiện hay chi tiết nào của Dalmerix trong các đối tượng đã chọn."); yield break; }
        // Mixed types are refused because every block and detail is redrawn from one member that
        // has a single type.
        if (srcItems.Select(i => i.Type).Distinct().Count() > 1)
        { c.Note("Các đối tượng chọn thuộc nhiều loại cấu kiện khác nhau — hãy chọn cùng một loại."); yield break; }
        yield return c.Text("tên mới (đã chọn " + blocks.Count + " trên mặt bằng, " + details.Count + " chi tiết: " + string.Join(", ", srcItems.Select(i => i.Name)) + ")", null);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        // SafeName may reduce the answer to an empty string, and in that case nothing is renamed.
        var nn = Acad.SafeName(c.R.Text.Trim());
        if (nn == "") yield break;
        var newMong = prj.Find(nn);
        // An existing member of the same type is reused as the target; no clone is made.
        if (newMong != null && newMong.Type != srcItems[0].Type)
        { c.Note("Tên " + nn + " đang dùng cho loại cấu kiện khác."); yield break; }
        bool created = false;
        if (newMong == null)
        {
            // The new member copies the first selected member's parameters and quantity under a
            // fresh 10-character hex id, and OrigName equals Name so it carries no pending rename.
            var src = srcItems[0];
            newMong = src.Clone();
            newMong.Id = Guid.NewGuid().ToString("N").Substring(0, 10);
            newMong.Name = nn;
            newMong.OrigName = nn;
            newMong.Qty = src.Qty;
            prj.Items.Add(newMong);
            created = true;
        }
        // The project, including any new member, is saved before blocks and details are drawn from
        // it.
        KcCad.Save(c.Ed, prj);
        // Body types give mode 2, types that use D give 1, and others give 0; the value scopes
        // KcMode and also sets RefreshDrawn's flags.
        int mode = IsBody(newMong.Type) ? 2 : (UsesD(newMong.Type) ? 1 : 0);
        int changedDet = 0, dimRec = 0;
        using (KcMode(mode))
        {
            foreach (var entry in blocks)
            {
                var suffix = entry.Item3;
                // The old suffix is kept, so span, panel or length data carries over to the new
                // block name.
                var blockName = "DALMERIX_" + Acad.SafeName(newMong.Name) + suffix;
                // block hình chiếu MB theo suffix của block cũ
                Dwg srcDwg;
                // Substring(2) drops the underscore and letter of the suffix, for example "_L3000"
                // gives 3000 as the linear length; a failed parse leaves the length at 0.
                if (IsBeam(newMong.Type)) srcDwg = Views.Footprint(Acad.WithSpans(newMong, Acad.ParseBeamSpans(suffix.Substring(2))), 0);
                else if (IsPanel(newMong.Type)) { Acad.ParsePanel(suffix.Substring(2), out var lx2, out var ly2); srcDwg = Views.Footprint(Acad.WithPanel(newMong, lx2, ly2), 0); }
                else if (IsLinear(newMong.Type)) { double.TryParse(suffix.Substring(2), System.Globalization.NumberStyles.Float, KIC, out var hh); srcDwg = Views.Footprint(newMong, hh); }
                else srcDwg = Views.Footprint(newMong, 0);
                var blk = KcCad.DefineBlock(c.Ed, blockName, srcDwg);
                var ins = entry.Item1;
                var oldBlock = ins.Block;
                // The swap is registered with a do and an undo action, so undo puts back each
                // insert's previous block.
                c.Ed.RunFn("Đổi block " + oldBlock.Name + " → " + blk.Name,
                    () => DynBlock.InsBlock.SetValue(ins, blk),
                    () => DynBlock.InsBlock.SetValue(ins, oldBlock),
                    new List<Entity> { ins });
            }
            // đổi LOẠI các chi tiết vẽ theo cấu kiện mới
            if (details.Count > 0)
            {
                // Every model-space entity whose detail key matches a selected detail is grouped
                // under that key, so all parts of one detail are deleted together.
                var del = new Dictionary<string, List<Entity>>();
                foreach (Entity de in c.Doc.Entities)
                {
                    var tag = KcCad.DetailTag(de);
                    if (tag == null) continue;
                    string k2 = tag.Item1 + "|" + tag.Item2.ToString("R", KIC) + "|" + tag.Item3.ToString("R", KIC);
                    if (!details.ContainsKey(k2)) continue;
                    if (!del.TryGetValue(k2, out var lst)) del[k2] = lst = new List<Entity>();
                    lst.Add(de);
                }
                foreach (var kv in del)
                {
                    // Key parts 1 and 2 are the detail's coordinates, so the new member's detail
                    // is drawn where the old one stood.
                    var parts = kv.Key.Split('|');
                    c.Ed.Delete(kv.Value);
                    KcCad.DrawDetail(c.Ed, prj, newMong, double.Parse(parts[1], KIC), double.Parse(parts[2], KIC));
                    // The count is per detail, not per deleted entity.
                    changedDet++;
                }
            }
            bool beam = IsBeam(newMong.Type);
            // Beams get BeamOutline and strip footings ("bang") get StripOutline; exceptions here
            // and in the table refresh are ignored, so the rename still reports its result.
            try { if (beam) KcCad.BeamOutline(c.Ed, prj); else if (newMong.Type == "bang") KcCad.StripOutline(c.Ed, prj); } catch { }
            try { dimRec = KcCad.RefreshDrawn(c.Ed, prj, new HashSet<string>(), beam || mode == 2, mode == 2); } catch { }
        }
        c.Note("Đã đổi " + blocks.Count + " đối tượng trên mặt bằng và " + changedDet + " chi tiết sang " + nn + (created ? " (tạo cấu kiện mới từ " + srcItems[0].Name + ")" : "") + "; cập nhật " + dimRec + " bảng thống kê.");
    }

    /// <summary>Pc mặc định theo đường kính cọc (Dc) — chỉ để gợi ý lần đầu.</summary>
    static double DefaultPc(CadDocument doc)
    {
        // The first "coc" member's positive Dc is used, with 300 as the fallback. Steps: up to 250
        // gives 300, up to 300 gives 450, up to 350 gives 600, up to 400 gives 800. Larger
        // diameters scale 800 by Dc²/400² and round to 50, for example Dc=450 gives 1012.5 and
        // then 1000.
        var c0 = KcMembers.ProjectOf(doc).Items.FirstOrDefault(i => i.Type == "coc");
        double dC = c0 != null && c0.P.TryGetValue("Dc", out var d) && d > 0 ? d : 300;
        return dC <= 250 ? 300 : dC <= 300 ? 450 : dC <= 350 ? 600 : dC <= 400 ? 800 : Math.Round(800.0 * dC * dC / 160000.0 / 50) * 50;
    }

    /// <summary>"TKMONG" — thiết kế móng đơn/băng theo sức chịu tải tính toán của nền R và đài cọc theo sức chịu tải tính toán của cọc Pc;
    /// R và Pc được nhớ trong hồ sơ dự án. T/XT = thiết kế lại toàn bộ, X/XT = chỉ xem trước.</summary>
    static IEnumerable<Ask> KcFootCmd(ScriptCtx c)
    {
        var prj0 = KcCad.Load(c.Doc);
        // Lateral settings come from the project string under LatKey, and Load receives null when
        // none is stored.
        KcSolver.Lateral lat0 = KcSolver.Lateral.Load(prj0.S.TryGetValue(LatKey, out var lj) ? lj : null);
        // Số R đã lưu theo DỰ ÁN (hồ sơ "mongR") — vào lệnh lần sau thấy ngay số đã dùng.
        double r0 = 200; if (prj0.S.TryGetValue(FootRKey, out var mrv) && double.TryParse(mrv, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var rm) && rm > 0) r0 = rm;
        var members = KcMembers.All(c.Doc, KcMembers.ProjectOf(c.Doc));
        var types0 = new HashSet<string>(members.Where(k => k.It != null).Select(k => k.It.Type));
        bool hasDon = types0.Contains("don") || types0.Contains("bang"), hasCap = types0.Contains("coc");
        double R = r0;
        // R is asked whenever footings exist or no pile caps exist, so a project with neither kind
        // still asks for it.
        if (hasDon || !hasCap)                         // móng (không phải đài cọc)
        {
            yield return c.Number("THIẾT KẾ MÓNG " + (types0.Contains("bang") ? (types0.Contains("don") ? "ĐƠN + BĂNG" : "BĂNG") : "ĐƠN") + " theo phản lực PTKC — sức chịu tải tính toán của nền R (kPa = kN/m²)", r0);
            R = c.R.None ? r0 : c.R.Num;
            // The negated range test also rejects NaN; Enter keeps the shown default.
            if (!(R >= 20 && R <= 3000)) { c.Note("TKMONG: R phải trong khoảng 20 … 3000 kPa."); yield break; }
        }
        double pc0 = 0, Pc = 0;
        if (prj0.S.TryGetValue(FootPcKey, out var pcv) && double.TryParse(pcv, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var pcm) && pcm > 0) pc0 = pcm;
        if (hasCap)   // có đài cọc → hỏi sức chịu tải tính toán của cọc
        {
            if (pc0 <= 0) pc0 = DefaultPc(c.Doc);      // chưa có trong hồ sơ → gợi ý theo đường kính cọc
            yield return c.Number("ĐÀI CỌC — sức chịu tải TÍNH TOÁN của một cọc Pc (kN; theo khảo sát địa chất / thí nghiệm nén tĩnh)", pc0);
            Pc = c.R.None ? pc0 : c.R.Num;
            if (!(Pc >= 10 && Pc <= 20000)) { c.Note("TKMONG: Pc phải trong khoảng 10 … 20000 kN."); yield break; }
        }
        // With the empty default, Enter matches neither T nor X, so Redo stays false and preview
        // stays off.
        yield return c.Key("thiết kế " + (hasDon && hasCap ? "móng + đài cọc" : hasCap ? "đài cọc" : "móng") + " [Enter = chỉ sửa móng thiếu / T thiết kế lại toàn bộ (cho phép giảm) / X xem trước, không sửa / XT xem trước T]", "T X XT", "");
        var opt = new KcFootDesign.Opts { R = R, Pc = Pc, Redo = c.R.Is("T") || c.R.Is("XT") };
        bool preview = c.R.Is("X") || c.R.Is("XT");
        // Lateral loads reach the design only when wind or seismic is enabled.
        var lat = (lat0.Wind || lat0.Seismic) ? lat0 : null;
        KcFootDesign.Plan plan; using (Progress.Begin("Thiết kế móng", false)) plan = KcFootDesign.Run(c.Doc, lat, opt);
        // The plan is stored even when it carries an error.
        LastFootPlan = plan;
        if (plan.Error != null) { c.Note("TKMONG: " + plan.Error); yield break; }
        var sb = KcFootDesign.Report(plan, opt, lat);
        // The note goes in after the report's first line.
        if (lat == null) sb.Insert(1, "Chưa có thiết lập tải ngang (PTKC T) — chỉ tải đứng.");
        LastFootReport = string.Join("\n", sb);
        var chg = plan.Changes();
        // Geometric keys differ by kind; a type counts as resized when any of its keys moved more
        // than 1e-9, and the remaining changes are reported as steel-only.
        System.Func<KcFootDesign.FootRes, string[]> secKeys = t => t.Kind == "coc" ? new[] { "A", "B", "H", "nx", "ny", "pat" } : t.Kind == "bang" ? new[] { "B", "h2", "bs", "H" } : new[] { "A", "B", "h" };
        int nGeo = plan.Types.Count(t => secKeys(t).Any(k => Math.Abs(t.Old[k] - t.New[k]) > 1e-9));
        int nDon = plan.Types.Count(t => t.Kind == "don"), nCoc = plan.Types.Count(t => t.Kind == "coc"), nBang = plan.Types.Count(t => t.Kind == "bang");
        var bits = new List<string>();
        if (nDon > 0) bits.Add(nDon + " loại móng đơn");
        if (nBang > 0) bits.Add(nBang + " loại móng băng");
        if (nCoc > 0) bits.Add(nCoc + " loại đài cọc");
        string msumm = (bits.Count > 0 ? string.Join(" + ", bits) : "0 loại móng")
            + ", " + nGeo + " đổi kích thước" + (nCoc > 0 ? " / số cọc" : "") + ", " + (chg.Count - nGeo) + " chỉ đổi thép"
            + (plan.Fail.Count > 0 ? ", " + plan.Fail.Count + " KHÔNG ĐẠT" : "");
        // R / Pc khác hồ sơ (hoặc chưa có) thì cần ghi lại
        bool rChanged = (hasDon || !hasCap) && (Math.Abs(R - r0) > 1e-9 || !prj0.S.ContainsKey(FootRKey));
        bool pcChanged = hasCap && (Math.Abs(Pc - pc0) > 1e-9 || !prj0.S.ContainsKey(FootPcKey));
        // A preview, or a run with nothing to write, only reports and leaves the drawing
        // untouched.
        if (preview || (chg.Count == 0 && !rChanged && !pcChanged))
        {
            c.Note("TKMONG" + (preview ? " (xem trước — chưa sửa)" : "") + ": " + msumm + (chg.Count == 0 ? " — không cần sửa." : "."));
            c.Report("Thiết kế móng đơn (TKMONG" + (preview ? " — xem trước" : "") + ")", LastFootReport);
            yield break;
        }
        // Storing R/Pc and applying the type changes form one editor operation, and the finally
        // block closes it even when a step throws.
        c.Ed.Begin("Thiết kế móng (TKMONG)");
        try
        {
            var prj = KcCad.Open(c.Ed);
            if (hasDon || !hasCap) prj.S[FootRKey] = R.ToString("0.###", CultureInfo.InvariantCulture);
            if (hasCap) prj.S[FootPcKey] = Pc.ToString("0.###", CultureInfo.InvariantCulture);
            KcCad.Save(c.Ed, prj);
            if (chg.Count > 0) KcMembers.ApplyTypes(c.Ed, chg);
        }
        finally { c.Ed.End(); }
        c.Note("TKMONG: " + msumm + (chg.Count == 0 ? " — không cần sửa (đã nhớ R)." : "."));
        c.Report("Thiết kế móng đơn (TKMONG)", LastFootReport);
    }

    static void RegKcLine()
    {
        // Each registration passes the command name, a title, the command text and the iterator
        // handler.
        Reg("-LUOI", "LƯỚI TRỤC (DÒNG LỆNH)", "-LUOI", KcGridLine);
        Reg("-MBM", "MẶT BẰNG MÓNG (DÒNG LỆNH)", "-MBM", KcQuickPlanLine);
        Reg("-MBD", "MẶT BẰNG DẦM (DÒNG LỆNH)", "-MBD", KcBeamPlanLine);
        Reg("-TANG", "QUẢN LÝ TẦNG (DÒNG LỆNH)", "-TANG", KcStoreysLine);
        Reg("-XKL", "DỮ LIỆU KHỐI LƯỢNG (DÒNG LỆNH)", "-XKL", KcEstimateData);
        Reg("TRUC", "TRỤC ĐƠN", "TRUC", KcAxis);
        Reg("MAU", "BẢN VẼ MẪU KẾT CẤU", "MAU", KcSample);
    }

    /// <summary>Bản vẽ mẫu kết cấu móng: lưới trục, móng đơn, đài cọc, móng băng, giằng móng và các chi tiết; xuất Excel khối lượng mẫu.</summary>
    static IEnumerable<Ask> KcSample(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        // The sample members are created only when M1, MC1 or MB1 is missing, and each of the five
        // is added only if its name is free.
        if (prj.Find("M1") == null || prj.Find("MC1") == null || prj.Find("MB1") == null)
        {
            foreach (var d in new[] { new[] { "don", "M1" }, new[] { "coc", "MC1" }, new[] { "bang", "MB1" }, new[] { "giang", "GM1" }, new[] { "cocbt", "C1" } })
                if (prj.Find(d[1]) == null) prj.Items.Add(Project.NewItem(d[0], d[1]));
            KcCad.Save(c.Ed, prj);
        }
        var mo = prj.Find("M1");
        var co = prj.Find("MC1");
        var bg = prj.Find("MB1");
        var gi = prj.Find("GM1");
        var cc = prj.Find("C1");
        // Existing names may belong to other types, so the three main members are checked before
        // drawing; GM1 and C1 are null-checked later.
        if (mo.Type != "don" || co.Type != "coc" || bg.Type != "bang") { c.Note("Tên M1/MC1/MB1 đang dùng cho loại móng khác, không tạo được mẫu."); yield break; }
        // Four X spacings give five axes at 0, 3600, 7800, 11400 and 15000, and the Y axes fall at
        // 0, 4500 and 9000.
        prj.GridX = "3600 4200 3600 3600";
        prj.GridY = "4500 4500";
        KcCad.Save(c.Ed, prj);
        var xs = TorvoLia.Views.ParseSp(prj.GridX);
        var ys = TorvoLia.Views.ParseSp(prj.GridY);
        var X = new List<double> { 0 };
        foreach (var v in xs) X.Add(X[X.Count - 1] + v);
        var Y = new List<double> { 0 };
        foreach (var v in ys) Y.Add(Y[Y.Count - 1] + v);
        var report = new List<string>();
        c.Ed.Begin("Bản vẽ mẫu kết cấu");
        try
        {
            KcCad.DrawGrid(c.Ed, prj, xs, ys, 0, 0);
            var ents = new List<Entity>();
            using (Ctx.Mode(false))
            {
                var bm = KcCad.DefineBlock(c.Ed, Acad.BlockName(mo), Views.Footprint(mo, 0));
                var bc = KcCad.DefineBlock(c.Ed, Acad.BlockName(co), Views.Footprint(co, 0));
                // Single footings sit on the first four X axes along the two outer Y axes, and the
                // caps sit on the middle Y axis.
                for (int i = 0; i < 4; i++) { ents.Add(KcCad.NewInsert(c.Doc, bm, X[i], Y[0], 0)); ents.Add(KcCad.NewInsert(c.Doc, bm, X[i], Y[2], 0)); }
                ents.Add(KcCad.NewInsert(c.Doc, bc, X[1], Y[1], 0));
                ents.Add(KcCad.NewInsert(c.Doc, bc, X[2], Y[1], 0));
                // The strip runs along the last X axis, turned 90°, over the full Y extent plus
                // ext at both ends, which is 9000 + 2·ext.
                double len = (Y[2] - Y[0]) + 2 * bg.P["ext"];
                var bb = KcCad.DefineBlock(c.Ed, Acad.StripBlockName(bg, len), Views.Footprint(bg, len));
                ents.Add(KcCad.NewInsert(c.Doc, bb, X[4], (Y[0] + Y[2]) / 2, Math.PI / 2));
                if (gi != null && gi.Type == "giang")
                    foreach (double yy in new[] { Y[0], Y[2] })
                        for (int i = 0; i < 3; i++)
                        {
                            // Ties span the first three bays on both outer Y axes, and their clear
                            // length is the bay minus tru at each end.
                            double spanV = (X[i + 1] - X[i]) - 2 * gi.P["tru"];
                            var bge = KcCad.DefineBlock(c.Ed, Acad.StripBlockName(gi, spanV), Views.Footprint(gi, spanV));
                            ents.Add(KcCad.NewInsert(c.Doc, bge, (X[i] + X[i + 1]) / 2, yy, 0));
                        }
            }
            c.Ed.AddEntities(ents, "Móng mẫu");
            // The origin is fixed at 0,0 so it matches the grid drawn at 0,0.
            prj.OriginX = 0; prj.OriginY = 0; prj.HasOrigin = true;
            KcCad.Save(c.Ed, prj);
            using (Ctx.Mode(false)) KcCad.StripOutline(c.Ed, prj);
            // Details stack downward below the plan, and each one starts 10·sDet below the Y value
            // returned by the previous DrawDetail.
            double curY = -G("sLay") * 60;
            foreach (var item in new Mong[] { mo, co, bg, gi, cc }.Where(x => x != null))
            {
                double h1 = KcCad.DrawDetail(c.Ed, prj, item, 0, curY);
                report.Add("Chi tiết " + item.Name + ": Y từ " + curY.ToString("0", CultureInfo.InvariantCulture) + " đến " + h1.ToString("0", CultureInfo.InvariantCulture));
                curY = h1 - 10 * G("sDet");
            }
        }
        finally { c.Ed.End(); }
        QModel m; using (Ctx.Mode(false)) m = KcCad.BuildModel(c.Doc, prj, false);
        string path = Path.Combine(DefaultOutDir(), "Dalmerix_Mau_KhoiLuongMong.xlsx");
        // A failed Excel write is added to the note and not rethrown.
        try { using (Ctx.Mode(false)) Xlsx.Write(path, m); report.Add("Đã xuất Excel mẫu: " + path); }
        catch (Exception ex) { report.Add("Không ghi được Excel: " + ex.Message); }
        c.ZoomExtents();
        c.Note(string.Join(" · ", report));
    }

    // ---- Trục: vẽ LƯỚI TRỤC (trục 1,2,3… × trục A,B,C…) rồi định vị móng vào giao điểm truc ----
    static Ask KcAsk(ScriptCtx c, string msg, string def) => c.Text(msg, def);
    /// <summary>
    /// A cancelled or blank answer returns the default, and any other answer is trimmed.
    /// </summary>
    static string KcAns(ScriptCtx c, string def) { var v = c.R.None ? (string)null : c.R.Text; return string.IsNullOrWhiteSpace(v) ? def : v.Trim(); }

    static IEnumerable<Ask> KcGridLine(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        yield return KcAsk(c, "khoảng cách trục 1, 2, 3... (mm, ví dụ 3600 4200 hoặc 3x3600)", prj.GridX);
        var sx = KcAns(c, prj.GridX);
        yield return KcAsk(c, "khoảng cách trục A, B, C...", prj.GridY);
        var sy = KcAns(c, prj.GridY);
        prj.GridX = sx; prj.GridY = sy;
        var xs = TorvoLia.Views.ParseSp(prj.GridX);
        var ys = TorvoLia.Views.ParseSp(prj.GridY);
        // The grid is refused only when both directions parse empty.
        if (xs.Length == 0 && ys.Length == 0) { c.Note("Khoảng cách trục không hợp lệ."); yield break; }
        // bộ layer: KẾT CẤU [KC] hay KIẾN TRÚC [KT] (nhớ theo dự án)
        var dflt = string.Equals(GS("gLay"), "KT", StringComparison.OrdinalIgnoreCase) ? "KT" : "KC";
        yield return c.Key("bộ layer [KC/KT]", "KC KT", dflt);
        if (c.R.Key != null) prj.S["gLay"] = c.R.Key;
        double ox = 0, oy = 0; bool ok = false;
        // KcOrigin's own prompts are passed through; if its callback never fires, the command
        // stops without saving or drawing.
        foreach (var a in KcOrigin(c, prj, prj.GridX, prj.GridY, (x, y) => { ox = x; oy = y; ok = true; }))
            yield return a;
        if (!ok) yield break;
        prj.OriginX = ox; prj.OriginY = oy; prj.HasOrigin = true;
        KcCad.Save(c.Ed, prj);
        KcCad.DrawGrid(c.Ed, prj, xs, ys, ox, oy);
        // The axis counts are the spacing counts plus one.
        c.Note("Đã vẽ lưới " + (xs.Length + 1) + " × " + (ys.Length + 1) + " trục. Dùng DM / MBA với truy bắt giao điểm để đặt móng.");
    }
}
