/*
 * Builds quantity-takeoff rows from the open drawing's structural models and merges them into a
 * tab-separated data file, then later combines one or more such files into an estimate workbook.
 * KcCollect walks the models and turns section lines and rebar into KlRec records, each tagged
 * with a part name and floor elevation through a caller-supplied lookup. KcEstimateData prompts
 * for the target file, default part, elevation and a floor-to-part map. It replaces this drawing's
 * earlier rows in the file. KcEstimateMany reads the files back, orders the parts by elevation and
 * writes the workbook through DuToanCmds.
 */
using System.Globalization;
using System.Text;
using TorvoLia;
using static TorvoLia.DuToanCmds;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Records from each model go into one list. An item id already handled by an earlier model is
    /// skipped. Ids are added to the skip set only after their whole model is processed, so repeats
    /// inside one model are all counted. The where callback maps a floor name to (part, elevation),
    /// and every non-null floor met is added to tangs for the caller.
    /// </summary>
    static List<KlRec> KcCollect(ScriptCtx c, Project prj, string mode, Func<string, Tuple<string, double>> where,
        string src, HashSet<string> tangs)
    {
        var recs = new List<KlRec>();
        // Cùng công trình, phần sau không tính lại cấu kiện đã tính ở phần trước
        var tested = new HashSet<string>();
        ColShop.Split = true;                 // cột tách theo tầng — khối lượng theo tầng chính xác hơn
        // The finally block returns ColShop.Split to false even when model enumeration throws, so
        // the per-floor column split does not leak into other commands.
        try
        {
            foreach (var mo in KcModels(c, prj, mode, null))
            {
                var seen = new HashSet<string>();
                foreach (var sec in mo.Secs)
                    foreach (var ln in sec.Lines)
                    {
                        var key = ln.Gr.It.Id;
                        // Lines whose item has no id are never deduplicated and are always
                        // included.
                        if (key != null && tested.Contains(key)) continue;
                        if (key != null) seen.Add(key);
                        var d = ln.Pt.Dims;
                        var pf = where(ln.Pt.Tang);
                        if (ln.Pt.Tang != null) tangs.Add(ln.Pt.Tang);
                        // Pile lines ("COC") are labelled by their group label alone. Every other
                        // line is prefixed with the display label of its item type.
                        var what = (ln.Pt.Code == "COC" ? ln.Gr.Label : Defs.Label[ln.Gr.It.Type] + " " + ln.Gr.Label) + ": " + ln.Pt.Name;
                        // The first three dimensions become D, R and C in order. Any missing
                        // position is left null, so a line with two dims has C = null.
                        recs.Add(new KlRec { Src = src, Part = pf.Item1, Elev = pf.Item2, Key = sec.Code,
                            Det = new DtDet { Name = what, N = ln.N, D = d != null && d.Length > 0 ? d[0] : (double?)null,
                            R = d != null && d.Length > 1 ? d[1] : (double?)null, C = d != null && d.Length > 2 ? d[2] : (double?)null,
                            Q = ln.T } });
                    }
                foreach (var g in mo.Gs)
                {
                    if (g.It.Id != null && tested.Contains(g.It.Id)) continue;
                    if (g.It.Id != null) seen.Add(g.It.Id);
                    // Selects the steel group used for the norm key: piles, beams, body members
                    // through BodyCalc.SteelGroup, and everything else as foundations ("MONG").
                    string grp = g.It.Type == "cocbt" ? "COC" : Defs.IsBeam(g.It.Type) ? "DAM"
                        : Defs.IsBody(g.It.Type) ? BodyCalc.SteelGroup(g.It.Type) : "MONG";
                    // Bars with zero count or zero length are dropped. The rest form one record
                    // per floor and steel key, so diameters that share a key are merged into one
                    // row.
                    foreach (var per in g.R.Bars.Where(b => b.N > 0 && b.Len > 0)
                        .GroupBy(b => b.Tang + "|" + PelroroMuc.SteelKey(grp, b.D)))
                    {
                        var tg = per.First().Tang;
                        var pf = where(tg);
                        if (tg != null) tangs.Add(tg);
                        // Example: bars with KgPer 2.5 and 1.5 in a group with N = 4 give a name
                        // ending "4 CK × 4.00 kg" and Q = (2.5 + 1.5) × 4 = 16.
                        recs.Add(new KlRec { Src = src, Part = pf.Item1, Elev = pf.Item2, Key = PelroroMuc.SteelKey(grp, per.First().D),
                            Det = new DtDet { Name = Defs.Label[g.It.Type] + " " + g.Label + (tg != null ? " " + tg.ToLower(CultureInfo.CurrentCulture) : "")
                                + ": thép Ø" + string.Join(", Ø", per.Select(b => b.D).Distinct().OrderBy(v => v)) + " — " + g.N + " CK × "
                                + per.Sum(b => b.KgPer).ToString("0.00", KIC) + " kg",
                              Q = per.Sum(b => b.KgPer * g.N) } });
                    }
                }
                tested.UnionWith(seen);
            }
        }
        finally { ColShop.Split = false; }
        // Rows whose quantity is effectively zero (|Q| ≤ 1e-9) are discarded.
        return recs.Where(r => Math.Abs(r.Det.Q) > 1e-9).ToList();
    }

    /// <summary>
    /// Runs as a prompt sequence: each yield asks the user something, and c.R holds the answer when
    /// execution resumes. An empty file answer cancels the command. An empty part answer falls back
    /// to the drawing name, and a skipped elevation gives 0.
    /// </summary>
    static IEnumerable<Ask> KcEstimateData(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        yield return c.Text("tệp dữ liệu khối lượng (ghi thêm / thay dòng cũ của bản vẽ này)", null);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        var file = c.R.Text.Trim().Trim('"');
        yield return c.Text("tên phần (tầng)", Ctx.GS("name"));
        var part = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? Ctx.GS("name") : c.R.Text.Trim();
        yield return c.Number("cao độ sàn của phần (m)", 0);
        var elev = c.R.None ? 0 : c.R.Num;
        string mode = "TatCa";
        foreach (var a in KcPartAsk(c, p => mode = p)) yield return a;
        // phân tách cột theo tầng (Mode B): mỗi cột nổi riêng thuộc phần của tầng nó
        yield return c.Text("tầng cột → phần (vd H@-3.5=PHẦN NGẦM;1@0=TẦNG 1; Enter = không tách)", "");
        var map = new Dictionary<string, Tuple<string, double>>();
        // Example: "H@-3.5=PHẦN NGẦM;1@0=TẦNG 1" maps "TẦNG HẦM" to ("PHẦN NGẦM", -3.5) and "TẦNG
        // 1" to ("TẦNG 1", 0). Entries without '=' or starting with '=' are ignored, and a later
        // entry for the same floor overwrites an earlier one.
        foreach (var kv in (c.R.Text ?? "").Split(';'))
        {
            int eq = kv.IndexOf('=');
            if (eq <= 0) continue;
            var tg = kv[..eq].Trim();
            var pa = kv[(eq + 1)..].Trim();
            double el = elev;          // tầng có thể đứng ở cao độ khác phần (vd tầng cao hơn)
            int at = tg.IndexOf('@');
            // Without '@' the floor takes the part elevation. If the text after '@' does not
            // parse, TryParse leaves el at 0.
            if (at > 0) { double.TryParse(tg[(at + 1)..].Replace(',', '.'), NumberStyles.Float, KIC, out el); tg = tg[..at].Trim(); }
            var u = tg.ToUpperInvariant();
            // "H" and "M" expand to the basement and roof names. All-digit input is normalised
            // through int.Parse, so "01" becomes "TẦNG 1". Other text is kept uppercased.
            var tangKey = u == "H" ? "TẦNG HẦM" : u == "M" ? "TẦNG MÁI"
                : u.All(char.IsDigit) ? "TẦNG " + int.Parse(u, KIC) : u;
            map[tangKey] = Tuple.Create(pa, el);
        }
        // Floors not in the map, and rows with no floor, fall back to the prompted part and
        // elevation.
        Func<string, Tuple<string, double>> where = t => t != null && map.TryGetValue(t, out var hit)
            ? hit : Tuple.Create(part, elev);
        // khoá ghi đè = tên|chế độ|phần → tính lại ghi đè đúng hàng cũ (cột được tách theo tầng
        // qua cột @ riêng, không còn biến mỗi tầng thành phần riêng)
        var src = Ctx.GS("name") + "|" + mode + "|" + part;
        var tangs = new HashSet<string>();
        var recs = KcCollect(c, prj, mode, where, src, tangs);
        try
        {
            // Drops every existing line whose first column equals this run's source key. A rerun
            // therefore replaces its own rows and leaves rows from other drawings, modes or parts
            // in place.
            var keep = File.Exists(file)
                ? File.ReadAllLines(file, Encoding.UTF8).Where(l => l.Split('\t')[0] != DuToanCmds.F(src)).ToList()
                : new List<string>();
            // "R" formatting with the invariant culture round-trips the doubles exactly, and nulls
            // become empty columns. KcEstimateMany reads these back as null.
            Func<double?, string> nf = v => v.HasValue ? v.Value.ToString("R", KIC) : "";
            keep.AddRange(recs.Select(r => string.Join("\t", new[] { DuToanCmds.F(r.Src), DuToanCmds.F(r.Part), r.Elev.ToString("R", KIC), DuToanCmds.F(r.Key),
                DuToanCmds.F(r.Det.Name), nf(r.Det.N), nf(r.Det.D), nf(r.Det.R), nf(r.Det.C), r.Det.Q.ToString("R", KIC) })));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // Creates missing folders first, then writes UTF-8 without a byte-order mark.
            File.WriteAllLines(file, keep, new UTF8Encoding(false));
        }
        catch (Exception ex) { c.Note("Không ghi được tệp: " + ex.Message); yield break; }
        // Lists floors found in the drawing but absent from the map, since their rows went to the
        // default part. They are only reported when a map was given.
        var unknown = tangs.Where(t => !map.ContainsKey(t)).ToList();
        c.Note($"Đã ghi {recs.Count} dòng khối lượng ({part}{(tangs.Count > 0 ? "; cột tách theo " + string.Join(", ", tangs) : "")}) vào {file}"
            + (map.Count > 0 && unknown.Count > 0 ? " — tầng cột chưa khai báo phần (đưa vào \"" + part + "\"): " + string.Join(", ", unknown) : ""));
    }

    /// <summary>
    /// Aborts if no files are chosen or no valid rows are read. The output workbook is suggested in
    /// the first file's folder, and a custom norm table replaces the default MADM table only if
    /// that file exists.
    /// </summary>
    static IEnumerable<Ask> KcEstimateMany(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        List<string> files = null!;
        foreach (var a in KcDataFiles(c, "khối lượng (-XKL)", f => files = f)) yield return a;
        // files stays null when KcDataFiles ends without calling its callback, which means the
        // user cancelled.
        if (files == null) yield break;
        var recs = new List<KlRec>();
        foreach (var file in files)
            foreach (var ln in File.ReadAllLines(file, Encoding.UTF8))
            {
                var f = ln.Split('\t');
                // Lines with fewer than the ten columns written by KcEstimateData are skipped.
                if (f.Length < 10) continue;
                double? nf(string v) => v != "" && double.TryParse(v, NumberStyles.Float, KIC, out var n) ? n : (double?)null;
                // Empty or unparsable elevation and quantity become 0. The other numeric columns
                // become null.
                recs.Add(new KlRec { Src = f[0], Part = f[1], Elev = nf(f[2]) ?? 0, Key = f[3],
                    Det = new DtDet { Name = f[4], N = nf(f[5]), D = nf(f[6]), R = nf(f[7]), C = nf(f[8]), Q = nf(f[9]) ?? 0 } });
            }
        if (recs.Count == 0) { c.Note("Các tệp không có dòng khối lượng nào."); yield break; }
        yield return c.Text("tên công trình", Ctx.GS("name"));
        var prjName = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? Ctx.GS("name") : c.R.Text.Trim();
        yield return c.Text("bảng mã định mức riêng (tệp; Enter = bảng MADM)", "");
        var mf = (c.R.Text ?? "").Trim().Trim('"');
        if (mf != "" && !File.Exists(mf)) { c.Note("Không thấy tệp bảng mã: " + mf); yield break; }
        var dst = KcSaveXlsx(prj, "KhoiLuong_DuToan.xlsx", "Lưu khối lượng dự toán", Path.GetDirectoryName(Path.GetFullPath(files[0])));
        if (dst == null) yield break;
        var cat = mf != "" ? PelroroMuc.LoadFile(mf) : PelroroMuc.Load();
        var rows = new List<DtLine>();
        var unknown = new HashSet<string>();
        // Parts are ordered by their lowest elevation, and ties keep the order in which they first
        // appear. Example: part A (elevation 0, first row 0) and part B (elevation -3.5, first row
        // 5) come out as B, then A.
        var parts = recs.Select((r, i) => new { r, i }).GroupBy(x => x.r.Part)
            .Select(g => new { P = g.Key, E = g.Min(x => x.r.Elev), I = g.Min(x => x.i) })
            .OrderBy(x => x.E).ThenBy(x => x.I).Select(x => x.P).ToList();
        foreach (var p in parts)
            foreach (var u in recs.Where(x => x.Part == p))
                DuToanCmds.Add(rows, cat, p, u.Key, PelroroMuc.Tier(cat, u.Elev), unknown, u.Det);
        try { Directory.CreateDirectory(Path.GetDirectoryName(dst)!); Write(dst, rows, prjName); }
        catch (Exception ex) { c.Note("Không ghi được file: " + ex.Message + ". File có đang mở trong Excel không?"); yield break; }
        c.Note($"Đã xuất {rows.Count} công việc, {parts.Count} phần, {recs.Count} dòng diễn giải: {dst}"
            + (unknown.Count > 0 ? " — chưa có mã (MADM): " + string.Join(", ", unknown) : ""));
        KcOpenFile(dst);
    }
}
