using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

// Lệnh kết cấu.
public static partial class ScriptCmds
{
    // Vẽ chi tiết từng cấu kiện trong danh sách — mỗi cái một bản vẽ, xếp thành cột từ điểm đã chọn.
    static IEnumerable<Ask> KcManyList(ScriptCtx c, Project prj, List<Mong> items)
    {
        if (items == null || items.Count == 0) { c.Note("Chưa chọn cấu kiện nào."); yield break; }
        yield return c.Point("góc trên bên trái để đặt " + items.Count + " bản vẽ chi tiết");
        if (c.R.None) yield break;
        double x = c.R.X, y = c.R.Y, rowTop = y, rowEnd = x;
        int n = 0, col = 0; var bad = new List<string>();
        foreach (var it in items)
        {
            try
            {
                // Selects the drawing mode by member kind: body members 2, members using D 1,
                // others 0, matching the part numbers used for quantities.
                var pt = Defs.IsBody(it.Type) ? 2 : Defs.UsesD(it.Type) ? 1 : 0;
                using (KcMode(pt))
                {
                    // A missing, zero or negative detail scale falls back to 25.
                    var sc = Ctx.G("sDet"); if (!(sc > 0)) sc = 25;
                    // Once a column of details is taller than 1500 drawing units times the detail
                    // scale, a new column starts right of the widest detail so far, back at the
                    // original top. col > 0 ensures at least one detail per column, so an
                    // oversized detail never loops.
                    if (col > 0 && rowTop - y > 1500 * sc) { x = rowEnd + 40 * sc; y = rowTop; col = 0; }
                    double ex;
                    var next = KcCad.DrawDetail(c.Ed, prj, it, x, y, out ex);
                    n++; col++; rowEnd = Math.Max(rowEnd, ex); y = next - 25 * sc;
                }
            }
            catch (Exception e) { bad.Add(it.Name + ": " + e.Message); }
        }
        c.Note("Đã vẽ chi tiết " + n + "/" + items.Count + " cấu kiện" + (bad.Count > 0 ? " — lỗi: " + string.Join("; ", bad.Take(3)) : ""));
    }
    // Chi tiết một cấu kiện (CTM, CTD, CTC …): chọn theo tên rồi vẽ như danh sách một cái.
    static IEnumerable<Ask> KcDetailOne(ScriptCtx c, string[] types, string what)
    {
        var prj = KcCad.Open(c.Ed); Mong it = null;
        foreach (var a in KcChoose(c, prj, i => types.Contains(i.Type), types[0], what, null, m => it = m)) yield return a;
        if (it == null) yield break;
        foreach (var a in KcManyList(c, prj, new List<Mong> { it })) yield return a;
    }
    // Chi tiết nhiều cấu kiện (CTMN, CTDN, CTNT): các tên cách nhau dấu cách, * = tất cả.
    static IEnumerable<Ask> KcDetailMany(ScriptCtx c, string[] types, string what)
    {
        var prj = KcCad.Open(c.Ed);
        var all = prj.Items.Where(i => types.Contains(i.Type)).ToList();
        yield return c.Text("tên các " + what + " cần vẽ chi tiết (* = tất cả: " + string.Join(", ", all.Select(i => i.Name)) + ")", "*", true);
        var t = c.R.None ? "*" : (c.R.Text ?? "").Trim();
        var items = t == "*" || t == "" ? all : t.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => all.FirstOrDefault(i => string.Equals(i.Name, n, StringComparison.OrdinalIgnoreCase))).Where(i => i != null).ToList();
        foreach (var a in KcManyList(c, prj, items)) yield return a;
    }
    // Hộp quản lý cấu kiện (QLM, QLD, QLTH, QLC …): bảng MainForm qua KcManageHook, rồi việc đã bấm trong bảng.
    static IEnumerable<Ask> KcManage(ScriptCtx c, int part, string type)
    {
        var prj = KcCad.Open(c.Ed);
        if (KcManageHook == null) { c.Note("Hộp quản lý cần cửa sổ — trên dòng lệnh dùng " + (part == 2 ? "-QLTH" : part == 1 ? "-QLD" : "-QLM") + "."); yield break; }
        KcCad.CountPlacements(c.Doc, prj, out var counts, out var strips);
        var snap = Cmds.Snapshot(prj); string snapSet = Cmds.SnapSettings(prj);
        Tuple<string, List<string>> r;
        using (KcMode(part)) r = KcManageHook(prj, counts, strips, type);
        // "Hủy thay đổi": the project is read back from the drawing.
        if (r == null) { Ctx.Prj = KcCad.Load(c.Doc); yield break; }
        int redrawn = 0;
        using (KcMode(part))
        {
            KcCad.Save(c.Ed, prj);
            try
            {
                KcCad.SyncBlocks(c.Ed, prj);
                var changed = Cmds.Changed(prj, snap, snapSet);
                if (changed.Count > 0) redrawn = KcCad.RefreshDrawn(c.Ed, prj, changed, part >= 1, part == 2);
            }
            catch (Exception e) { c.Note("Không vẽ lại được chi tiết: " + e.Message); }
        }
        if (redrawn > 0) c.Note("Đã lưu; tự vẽ lại " + redrawn + " chi tiết / bảng.");
        var cur = prj.Current;
        var next = r.Item1 switch
        {
            "ct" => KcManyList(c, prj, new List<Mong> { cur }),
            "ctn" => KcManyList(c, prj, prj.Items.Where(i => r.Item2.Contains(i.Id)).ToList()),
            "dat" => part == 2 ? KcBodyPlace(c, cur) : part == 1 ? KcBeam(c, cur)
                : Defs.IsLinear(cur.Type) ? KcLinear(c, cur.Type, Defs.Label[cur.Type].ToLower(), cur) : KcPlace(c, cur),
            "luoi" => KcGrid(c, null),
            "kl" => KcQty(c, part),
            "mbd" => KcBeamPlan(c),
            _ => null,
        };
        if (next != null) foreach (var a in next) yield return a;
    }
    // ===== Lưới trục: vẽ sẵn mặt bằng xác định, rồi đặt cấu kiện bắt theo giao trục =====
    // Phần dựng hình của lưới nằm trong TorvoLia. Ở đây chỉ còn thực thi: vẽ vào bản vẽ.
    static IEnumerable<Ask> KcGrid(ScriptCtx c, string preset)
    {
        var prj = KcCad.Open(c.Ed);
        if (preset != null) prj.S["gLay"] = preset;   // truyền thẳng bằng tham số dòng lệnh
        if (Dlg.HasUi)
        {
            var f = new GridForm(prj);                // nhập 1 lần: lưới + chữ số/chữ cái + ẩn/hiện trục
            Dlg.ShowModal(f);
            // Cancelling reloads the project from the document, discarding edits the form made to
            // prj.
            if (!f.Ok) { Ctx.Prj = KcCad.Load(c.Doc); yield break; }
        }
        // Saved before asking for a point, so grid settings persist even if the user then cancels
        // the pick.
        KcCad.Save(c.Ed, prj);
        var xs = Views.ParseSp(prj.GridX); var ys = Views.ParseSp(prj.GridY);
        // A grid with spacings in only one direction is still drawn; only when both are empty is
        // it rejected.
        if (xs.Length == 0 && ys.Length == 0) { c.Note("Khoảng cách trục không hợp lệ."); yield break; }
        var ask = c.Point("vị trí giao trục " + Views.AxisNum(0) + "-" + Views.AxisChu(0) + (prj.HasOrigin ? " (Enter = điểm đã dùng lần trước)" : ""));
        var d = Views.Grid(xs, ys, Views.GridExt(prj));
        // The grid is emitted once at the origin; the rubber band just offsets its lines by the
        // cursor, avoiding a rebuild per mouse move.
        var ghostEnts = KcCad.Emit(c.Doc, d, 0, 0);        // dựng sẵn để rubber band kéo theo con trỏ
        ask.Rubber = (X, Y) =>
        {
            var segs = new List<Seg>();
            foreach (var e in ghostEnts.OfType<Line>())
                segs.Add(Seg.Line(e.StartPoint.X + X, e.StartPoint.Y + Y, e.EndPoint.X + X, e.EndPoint.Y + Y));
            return segs;
        };
        yield return ask;
        double baseX, baseY;
        if (!c.R.None) { baseX = c.R.X; baseY = c.R.Y; }
        else if (prj.HasOrigin) { baseX = prj.OriginX; baseY = prj.OriginY; }   // Enter lần sau: dùng lại điểm cũ
        else yield break;
        // The chosen origin is stored so the next run can accept it with Enter.
        prj.OriginX = baseX; prj.OriginY = baseY; prj.HasOrigin = true; KcCad.Save(c.Ed, prj);
        KcCad.DrawGrid(c.Ed, prj, xs, ys, baseX, baseY);
        // n spacings give n + 1 axes in each direction.
        c.Note("Đã vẽ lưới " + (xs.Length + 1) + " × " + (ys.Length + 1) + " trục. Dùng DM / MBA / GM / DD với bắt giao điểm để đặt cấu kiện.");
    }
    static List<Prim> BlockGhost(ScriptCtx c, BlockRecord b)
    {   // hình mẫu của 1 reference Dalmerix, vẽ ở gốc block — rubber band tịnh tiến theo con trỏ
        // The ghost is capped at 20000 primitives to keep cursor tracking responsive on large
        // blocks.
        return CadScene.FromBlock(c.Doc, b, b.Name, false).Scene.Items.Take(20000).ToList();
    }

    static IEnumerable<Ask> KcPlace(ScriptCtx c, Mong pre)
    {
        var prj = KcCad.Open(c.Ed); Mong chosen = null;
        foreach (var a in KcChoose(c, prj, i => i.Type == "don" || i.Type == "coc", "don", "móng", pre, m => chosen = m)) yield return a;
        if (chosen == null) yield break;
        BlockRecord blk;
        using (Ctx.Mode(false))
            blk = KcCad.DefineBlock(c.Ed, Acad.BlockName(chosen), Views.Footprint(chosen, 0));
        var ghost = BlockGhost(c, blk);
        double rot = 0; int placed = 0;
        while (true)
        {
            var ask = c.Point("tâm cột (giao trục) đặt móng " + chosen.Name + " [X = xoay 90°, góc " + Math.Round(rot * 180 / Math.PI) + "°] (Enter = xong)", null, "X");
            // The rotation is copied so the ghost transform keeps the angle shown in this prompt,
            // even after rot changes on a later X.
            var r0 = rot;
            ask.Ghost = ghost;
            ask.GhostXf = (x, y) => new Xf2 { Cos = Math.Cos(r0), Sin = Math.Sin(r0), Ang = r0, K = 1, Dx = x, Dy = y };
            yield return ask;
            if (c.R.None) break;
            // Rotation stays in [0, 2π) so the prompt angle reads 0, 90, 180 or 270.
            if (c.R.Is("X")) { rot = (rot + Math.PI / 2) % (2 * Math.PI); continue; }
            c.Ed.AddEntities(new List<Entity> { KcCad.NewInsert(c.Doc, blk, c.R.X, c.R.Y, rot) }, "Đặt móng " + chosen.Name); placed++;
        }
        c.Note("Đã đặt " + placed + " móng " + chosen.Name);
    }

    // ===== Đoạn giằng móng / bó vỉa: vẽ nhanh theo chiều dài, không tốn bản vẽ chi tiết =====
    static IEnumerable<Ask> KcLinear(ScriptCtx c, string type, string label, Mong pre)
    {
        var prj = KcCad.Open(c.Ed); Mong chosen = null;
        foreach (var a in KcChoose(c, prj, i => i.Type == type, type, label, pre, m => chosen = m)) yield return a;
        if (chosen == null) yield break;
        var n = 0;
        while (true)
        {
            yield return c.Point((type == "giang" ? "tâm cột đầu" : "điểm đầu") + " đoạn " + label + " " + chosen.Name + " (Enter = xong)");
            if (c.R.None) break;
            var p1 = c.R.P;
            yield return c.Point(type == "giang" ? "tâm cột cuối" : "điểm cuối", p1);
            if (c.R.None) break;
            var p2 = c.R.P;
            var d = D(p1.X, p1.Y, p2.X, p2.Y);
            // A second pick within 1 mm of the first is treated as a mis-click and the segment is
            // restarted silently.
            if (d < 1) continue;
            // Tie beams are picked column centre to column centre, so half a column width (tru) is
            // removed at each end; strip segments are picked edge to edge and extended by ext at
            // each end. Example: d = 5000, tru = 150 gives L = 4700.
            var lang = Math.Round(type == "giang" ? d - 2 * chosen.P["tru"] : d + 2 * chosen.P["ext"]);
            if (lang < 100) { c.Note("Đoạn quá ngắn."); continue; }
            var rot = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
            using (Ctx.Mode(false))
            {
                var blk = KcCad.DefineBlock(c.Ed, Acad.StripBlockName(chosen, lang), Views.Footprint(chosen, lang));
                c.Ed.AddEntities(new List<Entity> { KcCad.NewInsert(c.Doc, blk, (p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, rot) }, "Đoạn " + label + " " + chosen.Name);
            }
            n++; c.Note("Đoạn " + n + ": L = " + F(lang) + " mm");
        }
        // Đoạn vẽ từng đoạn độc lập nên không tự nối mũi đầu/đuôi của đường bao với nhau hay
        // cắt chỗ giao sườn — làm MỘT lần sau khi đã xong.
        if (n > 0 && type == "bang")
        {
            // The outline joining runs once after all segments, since each segment is placed
            // independently; a failure here leaves the segments placed and only reports.
            try { using (Ctx.Mode(false)) KcCad.StripOutline(c.Ed, prj); }
            catch (Exception e) { c.Note("Không cắt được chỗ giao: " + e.Message); }
        }
        if (n > 0) c.Note("Đã vẽ " + n + " đoạn " + label + " " + chosen.Name + (type == "bang" ? " (đường bao bản / sườn đã cắt chỗ giao)" : ""));
    }
    // ===== Dầm theo gối giữa các cột =====
    // Chọn dầm mẫu rồi bấm lần lượt các gối, có thể nhiều nhịp liên tục. Nhịp lấy theo hình chiếu
    // lên trục dầm tính từ gối trước đó; gối cách gối trước không quá 100 mm thì bỏ qua.
    static IEnumerable<Ask> KcBeam(ScriptCtx c, Mong pre)
    {
        var prj = KcCad.Open(c.Ed); Mong chosen = null;
        foreach (var a in KcChoose(c, prj, i => Defs.IsBeam(i.Type), "dam", "dầm", pre, m => chosen = m)) yield return a;
        if (chosen == null) yield break;
        var placed = 0;
        while (true)
        {
            yield return c.Point("gối đầu (tâm cột) của dầm " + chosen.Name + " (Enter = xong)");
            if (c.R.None) break;
            var pts = new List<XY> { c.R.P };
            while (true)
            {
                yield return c.Point("gối tiếp theo (Enter = kết thúc dầm, " + (pts.Count - 1) + " nhịp)", pts[pts.Count - 1]);
                if (c.R.None) break;
                pts.Add(c.R.P);
            }
            if (pts.Count < 2) continue;
            // The beam axis is fixed by the first two supports; every later support is projected
            // onto it, so off-line picks shorten spans rather than bend the beam.
            var nx = pts[1].X - pts[0].X; var ny = pts[1].Y - pts[0].Y; var L = Math.Sqrt(nx * nx + ny * ny);
            // Two identical first supports give no direction; the beam is discarded rather than
            // dividing by zero.
            if (L < 1e-9) continue;
            nx /= L; ny /= L;
            var ang = Math.Atan2(ny, nx);
            // Nhịp lấy từ vị trí gối trước đó chiếu lên trục dầm
            var spans = new List<double>(); double prev = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                var p = (pts[i].X - pts[0].X) * nx + (pts[i].Y - pts[0].Y) * ny;
                // A support within 100 mm of the last accepted support along the beam axis is
                // skipped, and prev only advances on an accepted span, so spans are measured from
                // the last kept support. Example: projections 0, 4000, 4050, 7000 give spans 4000
                // and 3000. A support behind the first one projects negative and is dropped.
                if (p - prev > 100) { spans.Add(Math.Round(p - prev)); prev = p; }
            }
            if (spans.Count == 0) continue;
            using (Ctx.Mode(true))
            {
                var m = Acad.WithSpans(chosen, spans.ToArray());
                var blk = KcCad.DefineBlock(c.Ed, Acad.BeamBlockName(chosen, spans.ToArray()), Views.Footprint(m, 0));
                c.Ed.AddEntities(new List<Entity> { KcCad.NewInsert(c.Doc, blk, pts[0].X, pts[0].Y, ang) }, "Đặt dầm " + chosen.Name);
            }
            placed++;
            c.Note("Đã đặt dầm " + chosen.Name + ": " + spans.Count + " nhịp (" + BeamCalc.SpansKey(spans.ToArray()).Replace(" ", " + ") + ")");
        }
        // Đặt xong thì cắt chỗ giao đường bao các dầm.
        if (placed > 0) { try { KcCad.BeamOutline(c.Ed, prj); } catch (Exception e) { c.Note("Không cắt được chỗ giao dầm: " + e.Message); } }
        if (placed > 1) c.Note("Đã đặt " + placed + " dầm " + chosen.Name + " (đường bao đã cắt chỗ giao, chỗ cột)");
    }
    // ===== Khối lượng (thống kê từ bản vẽ Dalmerix, xuất Excel hoặc chèn bảng thép vào bản vẽ) =====

    static string PartName(int part)
        => part == 2 ? "cột, sàn, vách, lanh tô, ô văng, thang" : part == 1 ? "dầm" : "móng";

    // Phạm vi thống kê: lựa tất cả hoặc chỉ đếm trên đúng tập cấu kiện được chọn.
    static IEnumerable<Ask> KcScope(ScriptCtx c, Action<HashSet<Entity>> got)
    {
        // An existing selection is used directly as the scope without asking. Reference equality
        // counts the same entity once even if entity equality is overridden.
        if (c.Ed.Selection.Count > 0) { got(new HashSet<Entity>(c.Ed.Selection, ReferenceEqualityComparer.Instance)); yield break; }
        yield return c.Key("phạm vi thống kê [T = tất cả / C = chọn]", "T C", "T");
        // Enter with no choice means all members, the same as T.
        if (c.R.None) { got(null); yield break; }
        if (c.R.Is("C"))
        {
            yield return c.Select("chọn cấu kiện cần thống kê — trên mặt bằng hoặc bản vẽ chi tiết rồi Enter");
            // An empty selection returns an empty set, which callers treat as cancel, distinct
            // from null meaning all.
            if (c.R.Sel == null || c.R.Sel.Count == 0) { got(new HashSet<Entity>()); yield break; }
            got(new HashSet<Entity>(c.R.Sel, ReferenceEqualityComparer.Instance));
        }
        else got(null);
    }

    static IEnumerable<Ask> KcQty(ScriptCtx c, int part)
    {
        var prj = KcCad.Open(c.Ed);
        HashSet<Entity> only = null; bool picked = false;
        foreach (var a in KcScope(c, s => { only = s; picked = true; })) yield return a;
        // picked stays false if the scope prompt was abandoned before got was called, so nothing
        // is built.
        if (!picked) yield break;
        if (only != null && only.Count == 0) yield break;
        QModel M;
        using (KcMode(part)) M = KcCad.BuildModel(c.Doc, prj, part >= 1, only);
        if (M.Gs.Count == 0) { c.Note(only != null ? "Trong các đối tượng đã chọn không có " + PartName(part) + " nào của Dalmerix" : "Chưa có " + PartName(part) + " nào có số lượng lớn hơn 0"); yield break; }
        yield return c.Key("xuất ra [E = Excel / C = bảng thép vào bản vẽ / H = cả hai]", "E C H", "E");
        if (c.R.None) yield break;
        var to = c.R.Key ?? "E";
        if (to == "C" || to == "H")
        {
            yield return c.Point("góc trên bên trái để đặt bảng thống kê cốt thép");
            if (!c.R.None) using (KcMode(part)) KcCad.EmitSteelTable(c.Ed, M, part >= 1, c.R.X, c.R.Y);
        }
        // Table only: stop here without touching Excel settings.
        if (to == "C") { c.Note("Đã chèn bảng thống kê cốt thép (" + M.Kg.ToString("0.00") + " kg)"); yield break; }
        var kind = part == 2 ? "Than" : part == 1 ? "Dam" : "Mong";
        var path = KcExcelPath(c, prj, kind); if (path == null) { c.Note("Đã hủy xuất Excel"); yield break; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (KcMode(part)) Xlsx.Write(path, M);
        }
        catch (Exception e) { c.Note("Không ghi được file: " + e.Message + ". File có đang mở trong Excel không?"); yield break; }
        // Directory and per-kind file are saved only after a successful write, so a failed export
        // keeps the previous location.
        prj.S["xlDir"] = Path.GetDirectoryName(path);
        prj.S["xlFile" + kind] = path; KcCad.Save(c.Ed, prj);
        c.Note("Đã xuất: " + path + " — bê tông / ván khuôn / thép theo " + M.Gs.Count + " nhóm cấu kiện, thép " + (M.Kg / 1000).ToString("0.000") + " tấn");
        // Failure to open the written file is ignored; the export itself already succeeded.
        if (Dlg.HasUi) { try { Dlg.Open(path); } catch { } }
    }
    // Vị trí ghi: thư mục/file đã dùng lần trước trong bản vẽ, không có thì thư mục Documents, hộp thoại chọn/đổi tên
    // Tách theo loại để móng, dầm và phần thân không ghi đè lên nhau khi cùng xuất trong một bản vẽ
    static string KcExcelPath(ScriptCtx c, Project prj, string kind)
    {
        prj.S.TryGetValue("xlDir", out var dir);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        var path = Path.Combine(dir, Cmds.SafeFile(Ctx.GS("name")) + "_KhoiLuong" + kind + ".xlsx");
        // Lần trước chọn file riêng cho kiểu này thì dùng luôn file đó
        if (prj.S.TryGetValue("xlFile" + kind, out var f) && !string.IsNullOrWhiteSpace(f) && Directory.Exists(Path.GetDirectoryName(f) ?? "")) path = f;
        if (!Dlg.HasUi) return path;
        var d = new FilePick
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = Path.GetFileName(path),
            InitialDirectory = Path.GetDirectoryName(path),
            OverwritePrompt = false,   // file đã có để ghi tiếp xuống dưới nên không hỏi ghi đè
            Title = Brand.Title("Lưu file khối lượng — chọn file đã có để ghi tiếp xuống dưới")
        };
        return Dlg.PickSave(d) ? d.FileName : null;
    }

    // Chỉ chèn bảng thống kê cốt thép vào bản vẽ, không xuất Excel
    static IEnumerable<Ask> KcSteel(ScriptCtx c, int part)
    {
        var prj = KcCad.Open(c.Ed);
        HashSet<Entity> only = null; bool picked = false;
        foreach (var a in KcScope(c, s => { only = s; picked = true; })) yield return a;
        if (!picked) yield break;
        if (only != null && only.Count == 0) yield break;
        QModel M;
        using (KcMode(part)) M = KcCad.BuildModel(c.Doc, prj, part >= 1, only);
        // Groups without any bars are not enough; at least one group must have rebar to draw a
        // table.
        if (M.Gs.Count == 0 || !M.Gs.Any(g => g.R.Bars.Count > 0)) { c.Note("Không có " + PartName(part) + " / cốt thép nào để thống kê"); yield break; }
        yield return c.Point("góc trên bên trái để đặt bảng thống kê cốt thép");
        if (c.R.None) yield break;
        using (KcMode(part)) KcCad.EmitSteelTable(c.Ed, M, part >= 1, c.R.X, c.R.Y);
        c.Note("Đã chèn bảng thống kê cốt thép (" + M.Kg.ToString("0.00") + " kg)");
    }
    // ===== Cập nhật theo thông số hiện tại =====
    // Đổi thông số xong, gọi lệnh này để đồng bộ lại toàn bộ hình của cấu kiện đã đặt
    static IEnumerable<Ask> KcUpdate(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        int nB = 0, nD = 0;
        try
        {
            using (Ctx.Mode(false))
            {
                nB = KcCad.SyncBlocks(c.Ed, prj);         // sửa định nghĩa block theo thiết kế chi tiết
                KcCad.StripOutline(c.Ed, prj);            // cắt lại chỗ giao đường bao bản / sườn
            }
            KcCad.BeamOutline(c.Ed, prj);                 // cắt lại chỗ giao đường bao dầm
            // Plans are refreshed first, then detail views in mode true, then body-member details
            // in mode 2; block definitions and outlines above must be updated before these
            // redraws.
            using (Ctx.Mode(false)) nD += KcCad.RefreshDrawn(c.Ed, prj, null, false);
            using (Ctx.Mode(true)) nD += KcCad.RefreshDrawn(c.Ed, prj, new HashSet<string>(), true);
            using (KcMode(2)) nD += KcCad.RefreshDrawn(c.Ed, prj, new HashSet<string>(), true, true);
        }
        catch (Exception e) { c.Note("Không làm mới được chi tiết: " + e.Message); yield break; }
        c.Note("Đã cập nhật " + nB + " block cấu kiện; vẽ lại " + nD + " chi tiết / bảng thống kê theo thông số hiện tại");
        yield break;
    }

    // ==================== PHÂN TÍCH / THIẾT KẾ KẾT CẤU ====================
    static void RegKcAnalysis()
    {
        Reg("PTKC", "PHÂN TÍCH KẾT CẤU", "PHANTICHKC TINHKC KCANALYZE ANALYZE", KcAnalysisCmd);
        Reg("TKKC", "THIẾT KẾ KẾT CẤU THEO PTKC", "THIETKEKC KCDESIGN", KcDesignCmd);
        Reg("TKMONG", "THIẾT KẾ MÓNG THEO PHẢN LỰC", "TKMONG THIETKEMONG FOOTDESIGN", KcFootCmd);
        Reg("KCTD", "KẾT CẤU TỰ ĐỘNG", "KCTD", KcAutoCmd);
    }

    // Kết cấu tự động (KCTD): bước kết cấu của NHAPHO trọn gói — cột, dầm, đài cọc, giằng theo cột kiến trúc các tầng, rồi TKMONG.
    static IEnumerable<Ask> KcAutoCmd(ScriptCtx c)
    {
        if (KcAuto.HasStructure(c.Doc)) { c.Note("KCTD: bản vẽ đã có cấu kiện kết cấu — sửa bằng QLM / QLD / QLTH, thiết kế lại bằng TKMONG."); yield break; }
        var ko = new KcAuto.Opts();
        if (KcCad.Open(c.Ed).S.TryGetValue(FootPcKey, out var pcs) && double.TryParse(pcs, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pc0) && pc0 > 0) ko.Pc = pc0;
        yield return c.Number("kết cấu móng CỌC — sức chịu tải tính toán một cọc Pc (kN, theo khảo sát địa chất)", ko.Pc);
        if (!c.R.None) ko.Pc = Math.Max(50, c.R.Num);
        try { ko.Party = PlanState.Opt == null || PlanState.Opt.Party; } catch { }
        var r = KcAuto.Build(c, ko, c.Note);
        if (r != null) c.Note("Kết cấu: " + r);
    }

    static void RegKc()
    {
        RegKcBody(); RegKcLine(); RegKcPlan(); RegKcScript(); RegKcNhaPho(); RegKcShop(); RegKcSlabRun();
        RegKcTongHop(); RegKcView3d(); RegKcDuToan();
        foreach (var (cmd, part, type) in new[] { ("QLM", 0, (string)null), ("QLD", 1, "dam"), ("QLTH", 2, null), ("QLC", 2, "cot"),
            ("QLS", 2, "san"), ("QLV", 2, "vach"), ("QLLT", 2, "lanhto"), ("QLOV", 2, "ovang"), ("QLTB", 2, "thang"), ("QLBE", 2, "be") })
            Reg(cmd, "QUẢN LÝ " + (type == null ? PartName(part) : Defs.Label[type]).ToUpper(), cmd, c => KcManage(c, part, type));
        Reg("CTM", "CHI TIẾT MÓNG", "CTM", c => KcDetailOne(c, Defs.FoundationTypes, "móng"));
        Reg("CTD", "CHI TIẾT DẦM", "CTD", c => KcDetailOne(c, Defs.BeamTypes, "dầm"));
        Reg("CTTH", "CHI TIẾT PHẦN THÂN", "CTTH", c => KcDetailOne(c, Defs.BodyTypes, "cấu kiện thân"));
        foreach (var (cmd, type) in new[] { ("CTC", "cot"), ("CTS", "san"), ("CTV", "vach"), ("CTLT", "lanhto"), ("CTOV", "ovang"), ("CTTB", "thang"), ("CTBE", "be") })
            Reg(cmd, "CHI TIẾT " + Defs.Label[type].ToUpper(), cmd, c => KcDetailOne(c, new[] { type }, Defs.Label[type].ToLower()));
        Reg("CTMN", "CHI TIẾT NHIỀU MÓNG", "CTMN", c => KcDetailMany(c, Defs.FoundationTypes, "móng"));
        Reg("CTDN", "CHI TIẾT NHIỀU DẦM", "CTDN", c => KcDetailMany(c, Defs.BeamTypes, "dầm"));
        Reg("CTNT", "CHI TIẾT NHIỀU CẤU KIỆN THÂN", "CTNT", c => KcDetailMany(c, Defs.BodyTypes, "cấu kiện thân"));
        Reg("LUOI", "LƯỚI TRỤC", "LUOI", c => KcGrid(c, null));
        Reg("DM", "ĐẶT MÓNG", "DM", c => KcPlace(c, null));
        Reg("GM", "GIẰNG MÓNG", "GM", c => KcLinear(c, "giang", "giằng móng", null));
        Reg("DD", "ĐẶT DẦM", "DD", c => KcBeam(c, null));
        Reg("MBA", "MÓNG BĂNG", "MBA", c => KcLinear(c, "bang", "móng băng", null));
        Reg("LUOIKT", "LƯỚI TRỤC KIẾN TRÚC", "LUOIKT", c => KcGrid(c, "KT"));
        Reg("KLM", "KHỐI LƯỢNG MÓNG", "KLM", c => KcQty(c, 0));
        Reg("KLD", "KHỐI LƯỢNG DẦM", "KLD", c => KcQty(c, 1));
        Reg("KLTH", "KHỐI LƯỢNG PHẦN THÂN", "KLTH", c => KcQty(c, 2));
        Reg("TKM", "THỐNG KÊ THÉP MÓNG", "TKM", c => KcSteel(c, 0));
        Reg("TKD", "THỐNG KÊ THÉP DẦM", "TKD", c => KcSteel(c, 1));
        Reg("TKTH", "THỐNG KÊ THÉP PHẦN THÂN", "TKTH", c => KcSteel(c, 2));
        Reg("CN", "CẬP NHẬT THEO THÔNG SỐ", "CN", KcUpdate);
        Reg("TEN", "ĐỔI TÊN CẤU KIỆN", "TEN", KcRename);
        Reg("TTHS", "THÔNG TIN KHUNG TÊN HỒ SƠ", "TTHS", KcTitleInfo);
        Reg("DTR", "DÀN TRANG HỒ SƠ KẾT CẤU", "DTR", c => KcSheets(c, false, false));
        Reg("DTRKT", "DÀN TRANG HỒ SƠ KIẾN TRÚC", "DTRKT", c => KcSheets(c, true, false));
        Reg("DTRDN", "DÀN TRANG HỒ SƠ ĐIỆN NƯỚC", "DTRDN", c => KcSheets(c, false, true));
        Reg("RALOI", "RÀ LỖI HỒ SƠ", "RALOI", c => KcAuditCmd(c, false));
        Reg("-RALOI", "RÀ LỖI HỒ SƠ (DÒNG LỆNH)", "-RALOI", c => KcAuditCmd(c, true));
        Reg("CATTHEP", "BẢNG CẮT UỐN THÉP", "CATTHEP", KcCut);
        Reg("CATTHEPN", "BẢNG CẮT UỐN THÉP TỔNG HỢP", "CATTHEPN", KcCutMany);
        Reg("-XTHEP", "GHI DỮ LIỆU THÉP", "-XTHEP", KcSteelData);
        Reg("KCDINHMUC", "BẢNG MÃ ĐỊNH MỨC", "KCDINHMUC MADM", KcCodes);
        Reg("KCDUTOAN", "DỰ TOÁN KHỐI LƯỢNG THEO TẦNG", "KCDUTOAN KLDT", KcEstimate);
    }
}
