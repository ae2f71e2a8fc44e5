/*
 * Runs interactive command-line scripts for a drawing: auto-dimensioning one enlarged detail view,
 * registering the door and furniture commands, and placing library blocks. Each command is an
 * iterator that yields an Ask prompt and reads the answer from the context when resumed, so a
 * caller must fill the reply before advancing the enumeration. PickSample is shared by both
 * placement commands to resolve one sample by number, label or name. KtDoorCli looks for a host
 * wall near each picked point, takes the floor from it and places the door, while KtFurnCli only
 * inserts and rotates blocks.
 */
using System.Globalization;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh kịch bản khai trong cửa sổ Dòng lệnh vì cần câu hỏi hỏi-và-chờ.</summary>
public static partial class ScriptCmds
{
    /// <summary>Lõi DIMAUTO cho MỘT chi tiết.
    /// Mọi DIM đo trên kích thước THẬT (hệ số 1/k); phía đặt DIM tự chọn hoặc lấy theo điểm người dùng bấm.
    /// Chỉ emit Entity vào outDims.</summary>
    internal static IEnumerable<Ask> DetailAutoDim(ScriptCtx c, DetailData d, List<Dimension> outDims, List<string> notes)
    {
        // A missing source box or a K that is zero, negative or NaN (the negated comparison
        // catches NaN) ends the iterator after only a note, so outDims stays unchanged.
        if (d.Src is null || !(d.K > 0)) { notes.Add("Hình chi tiết " + d.Name + " không có vùng nguồn — bỏ qua."); yield break; }
        // Src[0] and Src[1] act as the source lower-left corner, which maps onto the detail's
        // insert point.
        double S = KtDims.Scale(c.Doc), k = d.K, llx = d.Src[0], lly = d.Src[1], ix = d.Ins.InsertPoint.X, iy = d.Ins.InsertPoint.Y;
        var ents = c.InBox(d.Src[0], d.Src[1], d.Src[2], d.Src[3], true).Where(PlanDimType).ToList();
        var geo = KtPlanDim.Collect(c.Doc, ents, false, 0d, 0.1, d.Src);
        // Geometry is collected in source coordinates and then moved into the enlarged view: take
        // the offset from the source corner, multiply by k and add the insert point. With k = 5,
        // llx = 100 and ix = 2000, a source x of 110 lands at 2000 + 5 × 10 = 2050.
        geo.Map(p => new XY(ix + k * (p.X - llx), iy + k * (p.Y - lly)));
        if (geo.Empty) { notes.Add("Chi tiết " + d.Name + ": vùng nguồn không còn tường / cột KT để DIM."); yield break; }
        c.Note("Chi tiết " + d.Name + " (phóng " + k.ToString("0.##", KCI) + " lần, số đo = kích thước thật):");
        bool skipX = false, skipY = false; XY? px = null, py = null;
        // Axis 0 is asked first and axis 1 second. Each callback records whether that axis is
        // skipped and an optional picked point. A None reply aborts before any dimension is
        // emitted.
        foreach (var a in AskRow(c, 0, (sk, p) => { skipX = sk; px = p; })) yield return a; if (c.R.None) yield break;
        foreach (var a in AskRow(c, 1, (sk, p) => { skipY = sk; py = p; })) yield return a; if (c.R.None) yield break;
        // Lf = 1/k makes the dimension values read true size: a 50-unit segment in a 5× detail
        // reports 10.
        var O = new KtPlanDim.Opts { Scale = S, Offset = c.Mem("dimct_off", 10), Spacing = 7, Tol = 0.1, Chain = true, Total = true, Axes = false, Lf = 1.0 / k };
        // bt holds every wall-polygon and column point. When the user picks a side, its midline
        // decides which side is meant.
        var bt = geo.Polys.Concat(geo.Cols).SelectMany(l => l).ToList();
        // Captions are texts on layer KT-CHITIET whose X is within 1 unit of the insert X and that
        // lie below the insert point, at most 5 × S × KtPaper("notehead") lower.
        var cap = c.Doc.Entities.OfType<TextEntity>().Where(t => t.Layer is not null && t.Layer.Name == "KT-CHITIET" && Math.Abs(t.InsertPoint.X - ix) <= 1 && t.InsertPoint.Y < iy && t.InsertPoint.Y > iy - 5 * S * KtPaper("notehead")).ToList();
        if (!skipX)
        {
            // With no picked point, DetailSides chooses the sides. Otherwise only one side is
            // used: +1 when the picked Y is above the midline of bt, else −1. For bt spanning Y 0
            // to 400, a pick at Y 250 gives +1.
            var sides = px is null ? DetailSides(geo.Blocks, bt, 0) : new List<double> { px.Value.Y > (bt.Min(p => p.Y) + bt.Max(p => p.Y)) / 2 ? 1 : -1 };
            foreach (double sy in sides)
            {
                var dm = KtPlanDim.Side(c.Doc, geo, null, 0, sy, O, px is null ? null : px.Value.Y, out int rows, out var note);
                outDims.AddRange(dm); if (note is not null) notes.Add(note);
                // Dimension rows placed below the detail would overlap the captions, so the
                // captions move down by S × (Offset + rows × Spacing + 3). With S = 1, Offset 10
                // and 2 rows this is 10 + 14 + 3 = 27. The insert point and the alignment point
                // both shift so the text keeps its alignment.
                if (sy < 0 && rows > 0 && cap.Count > 0) { double dz = S * (O.Offset + rows * O.Spacing + 3); c.Ed.EditProps(cap, t => { var la = (TextEntity)t; la.InsertPoint = new XYZ(la.InsertPoint.X, la.InsertPoint.Y - dz, 0); la.AlignmentPoint = new XYZ(la.AlignmentPoint.X, la.AlignmentPoint.Y - dz, 0); }, "Dời tên chi tiết"); }
            }
        }
        if (!skipY)
        {
            // This is the same side rule for the vertical axis, comparing the picked X with the
            // horizontal midline. Captions are not moved on this axis.
            var sides = py is null ? DetailSides(geo.Blocks, bt, 1) : new List<double> { py.Value.X > (bt.Min(p => p.X) + bt.Max(p => p.X)) / 2 ? 1 : -1 };
            foreach (double sx in sides)
            {
                outDims.AddRange(KtPlanDim.Side(c.Doc, geo, null, 1, sx, O, py is null ? null : py.Value.X, out _, out var noteY));
                if (noteY is not null) notes.Add(noteY);
            }
        }
        // Unhosted openings are only reported. They are counted after both axes are dimensioned.
        if (geo.Unhosted.Count > 0) notes.Add(geo.Unhosted.Count + " cửa chưa gắn vào tường — dùng GCUA.");
    }

    // ----- Thư viện khối: đồ đạc + cửa bám tường
    static void RegKtDoor()
    {
        // Each Reg call binds a command name, a title, a space-separated alias list and the
        // handler.
        Reg("-CUA", "ĐẶT CỬA THƯ VIỆN (DÒNG LỆNH)", "-CUA -DOOR", KtDoorCli);
        Reg("-NOITHAT", "ĐẶT ĐỒ ĐẠC THƯ VIỆN (DÒNG LỆNH)", "-NOITHAT -CNTV -FURN", KtFurnCli);
        Reg("GCUA", "GÁN CỬA VÀO TƯỜNG", "GCUA", KtDoorBind);
        Reg("CNCUA", "CẬP NHẬT TƯỜNG CÓ CỬA", "CNCUA", KtDoorRefresh);
        Reg("DCUA", "DỜI / CHÉP CỬA THEO TƯỜNG", "DCUA", KtDoorShift);
        Reg("TEMPDIMEDIT", "SỬA KÍCH THƯỚC TẠM", "TEMPDIMEDIT", TempDimEditCmd);
        Reg("TEMPDIMS", "KÍCH THƯỚC TẠM", "TEMPDIMS KTTAM", TempDimsCmd);
        Reg("NCUA", "ẨN / HIỆN NHÃN CỬA", "NCUA ANCUA HCUA", KtDoorLabels);
        Reg("MCUA", "GÁN MÃ CỬA", "MCUA", KtDoorCode);
        Reg("TKCUA", "THỐNG KÊ CỬA (MÃ)", "TKCUA", KtDoorSchedule);
        Reg("BCUA", "BẢNG THỐNG KÊ CỬA THEO TẦNG", "BCUA", KtDoorTable);
    }

    /// <summary>
    /// A door must be an Insert and must return true from Kx.Has for either tag name.
    /// </summary>
    static bool IsKtDoor(Entity e) => e is Insert && (Kx.Has(e, "KT_OPENING") || Kx.Has(e, "KT_DOOR"));
    static Entity? HostSource(ACadSharp.CadDocument doc, Entity d)
    {
        ulong h = Kx.Handle(d, "KT_HOST");
        // A handle of 0 means no host. Otherwise the object is returned only when it resolves, is
        // an Entity and passes KtModel.IsSource, and null in every other case.
        return h != 0 && doc.TryGetCadObject<ACadSharp.CadObject>(h, out var o) && o is Entity e && KtModel.IsSource(e) ? e : null;
    }

    static IEnumerable<Ask> PickSample(ScriptCtx c, string file, List<DoorSample> all, SamplePick p)
    {
        // The result goes back through the SamplePick object because iterators cannot have out
        // parameters. The loop repeats until a sample is set or the reply is None.
        while (p.S is null)
        {
            // The default is all[0], so the list must be non-empty. Both callers check Count
            // before calling.
            yield return c.Text("mẫu " + file + " (tên / số thứ tự / ? danh sách) <" + all[0] + ">", all[0].ToString());
            if (c.R.None) yield break;
            string tk = (c.R.Text ?? "").Trim();
            if (tk == "?") { c.Report("Mẫu " + file, string.Join("\n", all.Select((x, i) => (i + 1) + ". " + x))); continue; }
            // A number in range picks by 1-based position, so "3" selects all[2].
            if (int.TryParse(tk, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= all.Count) { p.S = all[n - 1]; break; }
            static string N(string s) => TorvoLia.Ids.Plain(s ?? "").ToUpperInvariant();
            // Matching runs in this order: exact label, then exact Name, then label containing the
            // token. All comparisons use Ids.Plain and upper case, and the first match in list
            // order wins.
            p.S = all.FirstOrDefault(x => N(x.ToString()) == N(tk)) ?? all.FirstOrDefault(x => N(x.Name) == N(tk)) ?? all.FirstOrDefault(x => N(x.ToString()).Contains(N(tk)));
            if (p.S is null) c.Note("Không có mẫu \"" + tk + "\" — gõ ? để xem danh sách.");
        }
    }

    /// <summary>Đặt đồ đạc theo nhóm thư viện: chèn / xoay tại chỗ.</summary>
    static IEnumerable<Ask> KtFurnCli(ScriptCtx c)
    {
        string? lib = KtDoors.FindLibrary();
        if (lib is null) { c.Note("Không thấy thư viện (By Category) — đặt DALMERIX_LIB hoặc chọn thư mục thư viện."); yield break; }
        var groups = Directory.GetFiles(lib, "*.dwg").Select(Path.GetFileNameWithoutExtension)
            .Where(n => !new[] { "door", "window", "glass" }.Contains(n!, StringComparer.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        if (groups.Count == 0) { c.Note("Thư viện " + lib + " không có nhóm đồ đạc."); yield break; }
        string? grp = null;
        while (grp is null)
        {
            yield return c.Text("nhóm đồ đạc (" + string.Join(" / ", groups) + "; ? danh sách)", "");
            if (c.R.None) yield break;
            // Unlike PickSample, a blank reply ends the command instead of taking a default.
            if (string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            string tk = c.R.Text.Trim();
            if (tk == "?") { c.Report("Nhóm đồ đạc", string.Join("\n", groups)); continue; }
            // An exact match is tried before a prefix match. With a prefix, the first sorted group
            // that starts with the token is taken.
            grp = groups.FirstOrDefault(g => string.Equals(g, tk, StringComparison.OrdinalIgnoreCase)) ?? groups.FirstOrDefault(g => g!.StartsWith(tk, StringComparison.OrdinalIgnoreCase));
            if (grp is null) c.Note("Không có nhóm \"" + tk + "\" — gõ ? để xem danh sách.");
        }
        string file = grp + ".dwg";
        List<DoorSample> all;
        try { all = KtDoors.Samples(Path.Combine(lib, file)).ToList(); }
        catch (Exception ex) { c.Note("Không đọc được thư viện " + file + ": " + ex.Message); yield break; }
        // Samples with an empty View, or a View starting with MAT BANG after Ids.Plain, are kept.
        // If none qualify, the whole list is used.
        var sec = all.Where(x => string.IsNullOrEmpty(x.View) || TorvoLia.Ids.Plain(x.View).ToUpperInvariant().StartsWith("MAT BANG")).ToList();
        if (sec.Count > 0) all = sec;                                    // ưu tiên mẫu mặt bằng
        if (all.Count == 0) { c.Note("Thư viện " + file + " không có mẫu."); yield break; }
        var pk = new SamplePick(); foreach (var a in PickSample(c, file, all, pk)) yield return a; if (pk.S is null) yield break;
        double ang = 0; int n = 0;
        while (true)
        {
            yield return c.Point("điểm chèn " + pk.S + (n > 0 ? " (đã đặt " + n + ")" : "") + " [A góc " + F(ang) + "°] <Enter xong>", null, "A");
            if (c.R.None) break;
            // The angle is entered in degrees and converted to radians only when passed to
            // PlaceBlock.
            if (c.R.Is("A")) { yield return c.Number("góc xoay (độ)", ang); if (!c.R.None) ang = c.R.Num; continue; }
            string? er = KtDoors.PlaceBlock(c.Ed, pk.S, c.R.X, c.R.Y, ang * Math.PI / 180, out _);
            // A failed placement keeps the loop open so the user can pick another point.
            if (er is not null) { c.Note("Chưa đặt được: " + er); continue; }
            n++; c.Note("Đã chèn " + pk.S + (ang != 0 ? ", góc " + F(ang) + "°" : ""));
        }
        if (n > 0) c.Note("Đã đặt " + n + " × " + pk.S + ".");
    }

    /// <summary>Đặt cửa bám tường (door.dwg / window.dwg / glass.dwg).</summary>
    static IEnumerable<Ask> KtDoorCli(ScriptCtx c)
    {
        yield return c.Key("ĐẶT CỬA nhóm [D cửa đi / S cửa sổ / K vách kính] <D>", "D S K", "D");
        if (c.R.None) yield break;
        // Any answer other than S or K, including the default D, selects door.dwg.
        string file = c.R.Is("S") ? "window.dwg" : c.R.Is("K") ? "glass.dwg" : "door.dwg";
        string? lib = KtDoors.FindLibrary();
        if (lib is null) { c.Note("Không thấy thư viện cửa (By Category) — đặt DALMERIX_LIB hoặc chọn thư mục thư viện."); yield break; }
        List<DoorSample> all;
        try { all = KtDoors.Samples(Path.Combine(lib, file)).ToList(); }
        catch (Exception ex) { c.Note("Không đọc được thư viện " + file + ": " + ex.Message); yield break; }
        var sec = all.Where(x => string.IsNullOrEmpty(x.View) || TorvoLia.Ids.Plain(x.View).ToUpperInvariant().StartsWith("MAT BANG")).ToList();
        if (sec.Count > 0) all = sec;                                    // ưu tiên mẫu mặt bằng
        if (all.Count == 0) { c.Note("Thư viện " + file + " không có mẫu."); yield break; }
        var p = new SamplePick();
        foreach (var a in PickSample(c, file, all, p)) yield return a; if (p.S is null) yield break;
        var s = p.S;
        // The family defaults are edited by the options below and carry over to every door placed
        // in this loop.
        var o = DoorOpts.For(s.Family);
        bool floorSet = false; Insert? last = null; int n = 0;
        while (true)
        {
            string cur = "R rộng " + (o.Width > 0 ? F(o.Width) : "theo mẫu") + " / C cao " + F(o.Height) + " / B bậu " + F(o.Sill)
                + " / V vật liệu " + o.Material + " / M mã " + o.Code + " / T tầng " + (floorSet ? o.Floor : "theo tường")
                + (last is not null ? " / L lật bản lề / H lật hướng mở" : "");
            // L and H are offered only after a door has been placed, because they act on the last
            // one.
            yield return c.Point("điểm trên MÉP TƯỜNG phía cánh mở — " + s + (n > 0 ? " (đã đặt " + n + ")" : "") + " [" + cur + "] <Enter xong>", null, last is not null ? "R C B V M T L H" : "R C B V M T");
            if (c.R.None) break;
            // A width of 0 means the sample's own width. Height must be positive and sill
            // non-negative, and blank text replies leave the value unchanged.
            if (c.R.Is("R")) { yield return c.Number("rộng ô cửa (0 = theo mẫu)", o.Width); if (!c.R.None && c.R.Num >= 0) o.Width = c.R.Num; continue; }
            if (c.R.Is("C")) { yield return c.Number("cao cửa", o.Height); if (!c.R.None && c.R.Num > 0) o.Height = c.R.Num; continue; }
            if (c.R.Is("B")) { yield return c.Number("cao bậu", o.Sill); if (!c.R.None && c.R.Num >= 0) o.Sill = c.R.Num; continue; }
            if (c.R.Is("V")) { yield return c.Text("vật liệu (GO, NHOM KINH, NHUA LOI THEP, THEP…)", o.Material); if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) o.Material = c.R.Text.Trim(); continue; }
            if (c.R.Is("M")) { yield return c.Text("mã cửa (AUTO = tự đánh)", o.Code); if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) o.Code = c.R.Text.Trim(); continue; }
            if (c.R.Is("T")) { yield return c.Text("mã tầng (T1, T2…)", o.Floor); if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) { o.Floor = c.R.Text.Trim(); floorSet = true; } continue; }
            if (c.R.Is("L") || c.R.Is("H"))
            {
                // A flip applies only to the last placed insert, and only while it still belongs
                // to the current document.
                if (last is not null && last.Document == c.Doc) { string? er = KtDoors.Flip(c.Ed, last, c.R.Is("L")); c.Note(er ?? (c.R.Is("L") ? "Đã lật bản lề." : "Đã lật hướng mở.")); }
                continue;
            }
            double px = c.R.X, py = c.R.Y;
            var pool = new System.Collections.Generic.HashSet<Entity>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
            // Candidates are entities whose box, enlarged by 300 on each side, contains the point,
            // matching the tolerance given to WallAt. An entity is skipped when Box throws,
            // returns null or returns fewer than four values.
            foreach (var w in c.Doc.ModelSpace.Entities) { double[]? b; try { b = KtModel.Box(w); } catch { continue; } if (b is not null && b.Length >= 4 && px >= b[0] - 300 && px <= b[2] + 300 && py >= b[1] - 300 && py <= b[3] + 300) pool.Add(w); }
            var host = KtDoors.WallAt(c.Doc, pool, px, py, 300);
            if (host is null) { c.Note("Không thấy tường KT tại " + F(px) + "," + F(py) + " — bấm trên mép tường."); continue; }
            // Unless the user set T, the floor is the third KT_QTY value of the host. When the
            // host has fewer than three values, the value comes from its source entity instead.
            // Blank values are ignored.
            if (!floorSet) { var qh = Kx.Values(host, "KT_QTY"); var srcH = KtDoors.SourceOf(c.Doc, host); if (qh.Count < 3 && srcH is not null) qh = Kx.Values(srcH, "KT_QTY"); if (qh.Count >= 3 && !string.IsNullOrWhiteSpace(Convert.ToString(qh[2], CultureInfo.InvariantCulture))) o.Floor = Convert.ToString(qh[2], CultureInfo.InvariantCulture)!; }
            string? er2 = KtDoors.Place(c.Ed, s, o, host, px, py, out var ins);
            if (er2 is not null) { c.Note("Chưa đặt được cửa tại " + F(px) + "," + F(py) + ": " + er2); continue; }
            // last changes only after a successful placement. Code and width are shown only when
            // KT_DOOR yields at least two values.
            last = ins; n++; var info = Kx.Values(ins, "KT_DOOR");
            c.Note("Đã đặt " + s + (info.Count > 1 ? " — mã " + info[0] + ", rộng " + F(Convert.ToDouble(info[1], CultureInfo.InvariantCulture)) : "") + ", tầng " + o.Floor);
        }
        if (n > 0) c.Note("Đã đặt " + n + " cửa " + s + ".");
    }
}
