/*
 * Implements the door-coding, door-schedule and door-table commands, plus the registration and
 * type editing for railings. Door data lives in extended values on block inserts: MCUA writes
 * matching KT_DOOR and KT_QTY lists onto a group of doors. The schedule and table commands read
 * those lists back, group identical doors and pass rows to KtPlaceTable. Railing settings
 * round-trip through RailFields (values to form) and RailApply (form to values, clamped).
 * RailTypeMem and KtRailEditCmd both use that pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    private static IEnumerable<Ask> KtDoorCode(ScriptCtx c)
    {
        // A null result means the form was cancelled, and the command stops with no changes.
        var r = SimpleForm.Ask("Gán mã cửa (MCUA)", "mcua",
            new[] { SimpleForm.Field.Text("code", "Mã cửa", "D1"),
                    SimpleForm.Field.Num("height", "Chiều cao cửa (mm)", 2100),
                    SimpleForm.Field.Text("material", "Vật liệu", "NHOM KINH") },
            "Chọn các cửa CÙNG LOẠI và CÙNG RỘNG để gán một mã (nhãn cửa cập nhật theo).", "Chọn cửa");
        if (r == null) yield break;
        string code = r.S("code").Trim(), mat = r.S("material").Trim();
        double h = r.N("height", 2100);
        // `!(h > 0)` rejects a height of zero, a negative height and NaN.
        if (code == "" || !(h > 0)) { c.Note("Cần mã cửa và chiều cao > 0."); yield break; }
        yield return c.Select("chọn các cửa CÙNG LOẠI và CÙNG RỘNG để gán một mã rồi Enter");
        // Only entities passing IsKtDoor are kept, then cast to Insert. A selection with no doors
        // ends with a note rather than an empty edit.
        var doors = (c.R.Sel ?? new List<Entity>()).Where(IsKtDoor).Cast<Insert>().ToList();
        if (doors.Count == 0) { c.Note("Không có cửa KT nào trong các đối tượng chọn (cửa thư viện Dalmerix có KT_OPENING)."); yield break; }
        // One door on a locked layer aborts the whole group, so all selected doors are coded or
        // none are.
        if (doors.Any(e => e.Layer != null && e.Layer.Flags.HasFlag(LayerFlags.Locked)))
        { c.Note("Lớp cửa đang khóa."); yield break; }
        var first = DoorInfo(doors[0]);
        // Every door must match the first one's DoorInfo first value and its width within 1e-5.
        // One code then stands for one kind and one width.
        if (doors.Any(e => { var o = DoorInfo(e); return o.Item1 != first.Item1 || Math.Abs(o.Item2 - first.Item2) > 1e-5; }))
        { c.Note("Các cửa đã chọn khác loại / rộng. Hãy tách nhóm mã."); yield break; }
        var sel = new HashSet<Entity>(doors);
        // An existing code may be reused only when the unselected doors that already carry it
        // match exactly. Width, height, material and the DoorInfo first value are compared in
        // KT_DOOR slots 1 to 4. Any mismatch aborts, so a code never maps to two door sizes.
        foreach (var other in c.Doc.Entities.OfType<Insert>().Where(e => !sel.Contains(e) && Kx.Has(e, "KT_DOOR")))
        {
            var o = Kx.Values(other, "KT_DOOR");
            if (o.Count >= 5 && Convert.ToString(o[0], CultureInfo.InvariantCulture) == code)
            {
                bool same = o[1] is double ow && Math.Abs(ow - first.Item2) < 1e-5
                         && o[2] is double oh && Math.Abs(oh - h) < 1e-5
                         && Convert.ToString(o[3], CultureInfo.InvariantCulture) == mat
                         && Convert.ToString(o[4], CultureInfo.InvariantCulture) == first.Item1;
                if (!same) { c.Note($"Mã {code} đã có cửa khác kích thước / vật liệu. Đổi mã hoặc chọn lại."); yield break; }
            }
        }
        // Begin/End wrap the edit and the label updates as one named operation; the finally block
        // closes it even if an edit throws.
        c.Ed.Begin("Gán mã cửa " + code);
        try
        {
            c.Ed.EditProps(doors, e =>
            {
                var old = Kx.Values(e, "KT_QTY");
                // Level (slot 2) and price (slot 5) survive recoding only when the old KT_QTY has
                // at least 6 values. Otherwise they fall back to "T1" and 0.
                string lvl = old.Count >= 6 ? Convert.ToString(old[2], CultureInfo.InvariantCulture) : "T1";
                double price = old.Count >= 6 && old[5] is double p ? p : 0;
                // KT_DOOR order is code, width, height, material, DoorInfo first value. KT_QTY
                // order is "D", code, level, material, height, price. DoorTableCells reads these
                // same slots.
                Kx.Set(e, "KT_DOOR", code, first.Item2, h, mat, first.Item1);
                Kx.Set(e, "KT_QTY", "D", code, lvl, mat, h, price);
            }, "Mã cửa");
            // Labels are refreshed after the values are written so they show the new code.
            foreach (var e in doors) KtDoors.LabelSync(c.Ed, e, true);
        }
        finally { c.Ed.End(); }
        c.Note($"Đã gán {code} cho {doors.Count} cửa.");
    }

    private static IEnumerable<Ask> KtDoorSchedule(ScriptCtx c)
    {
        // The default answer "T" schedules every coded door in the drawing; "C" limits it to a
        // selection.
        yield return c.Key("cửa [T = tất cả / C = chọn]", "T C", "T");
        if (c.R.None) yield break;
        List<Insert> doors;
        if (c.R.Is("C"))
        {
            yield return c.Select("chọn các cửa rồi Enter");
            doors = (c.R.Sel ?? new List<Entity>()).OfType<Insert>().Where(e => Kx.Has(e, "KT_DOOR")).ToList();
        }
        else doors = c.Doc.Entities.OfType<Insert>().Where(e => Kx.Has(e, "KT_DOOR")).ToList();
        if (doors.Count == 0) { c.Note("Chưa có cửa nào có mã (KT_DOOR)."); yield break; }
        var groups = new Dictionary<string, Tuple<List<object>, int>>();
        foreach (var e in doors)
        {
            var d = Kx.Values(e, "KT_DOOR");
            if (d.Count < 5) continue;
            // For doors with KT_OPENING, the stored width is compared against the current DoorInfo
            // width. A door resized after coding stops the schedule and asks for MCUA again.
            if (Kx.Has(e, "KT_OPENING") && d[1] is double ow && Math.Abs(DoorInfo(e).Item2 - ow) > 1e-5)
            { c.Note($"Rộng cửa {d[0]} đã thay đổi. Gán lại mã (MCUA) trước khi thống kê."); yield break; }
            // The group key joins all KT_DOOR values with "|". Only doors identical in every slot
            // share a row; for example, two D1 doors at 900/2100/NHOM KINH give one row with count
            // 2.
            string key = string.Join("|", d.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            // The first door's value list is kept as the row data, and later matches only raise
            // the count.
            groups[key] = groups.TryGetValue(key, out var g) ? Tuple.Create(g.Item1, g.Item2 + 1) : Tuple.Create(d, 1);
        }
        // Rows are sorted by ordinal key order and show code, the slot-4 text, width and height
        // rounded to whole numbers, material text and count.
        var rows = groups.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => new[] {
            Convert.ToString(kv.Value.Item1[0], CultureInfo.InvariantCulture), KtSchedules.DoorText(Convert.ToString(kv.Value.Item1[4], CultureInfo.InvariantCulture)),
            Convert.ToDouble(kv.Value.Item1[1], CultureInfo.InvariantCulture).ToString("0", CultureInfo.InvariantCulture),
            Convert.ToDouble(kv.Value.Item1[2], CultureInfo.InvariantCulture).ToString("0", CultureInfo.InvariantCulture),
            KtSchedules.DoorText(Convert.ToString(kv.Value.Item1[3], CultureInfo.InvariantCulture)),
            kv.Value.Item2.ToString(CultureInfo.InvariantCulture) }).ToList();
        // This is true when the scheduled doors number the same as all inserts in the drawing with
        // at least 5 KT_DOOR values, which is always the case under "T".
        bool complete = doors.Count == c.Doc.Entities.OfType<Insert>().Count(e => Kx.Values(e, "KT_DOOR").Count >= 5);
        foreach (var s in KtPlaceTable(c, "THỐNG KÊ CỬA", KtSchedules.DoorHeaders, rows, KtSchedules.DoorWidths,
                                       "KT_DOORSCHEDULE", null, complete))
            yield return s;
    }


    /// <summary>Bảng chi tiết CỬA theo phạm vi: dữ liệu KT_QTY trước, thiếu thì lấy KT_DOOR. Tách nhóm khi
    /// loại, mã, rộng/cao, vật liệu, giá khác nhau → một mã có thể nhiều dòng.</summary>
    internal static List<string[]> DoorTableCells(CadDocument doc, double[] box, out bool missing)
    {
        // Only inserts with KT_OPENING are counted. A null footprint skips the insert.
        missing = false;
        var groups = new Dictionary<string, Tuple<object[], SortedDictionary<string, int>>>();
        foreach (var e in doc.Entities.OfType<Insert>().Where(e => Kx.Has(e, "KT_OPENING")))
        {
            string fecErr;
            double[] fpt = KtEdit.Footprint(e, 0, out fecErr);
            if (fpt == null) continue;
            // The midpoint of footprint points 0 and 2 places each opening. The box is min-x,
            // min-y, max-x, max-y, edges inclusive, and a null box keeps everything.
            double mx = (fpt[0] + fpt[4]) / 2, my = (fpt[1] + fpt[5]) / 2;
            if (box != null && (mx < box[0] || mx > box[2] || my < box[1] || my > box[3])) continue;
            var qty = Kx.Values(e, "KT_QTY");
            // A KT_QTY with exactly 6 values is used as is. Otherwise a 5-value KT_DOOR with a
            // numeric height is reshaped into KT_QTY order, with an empty level and price 0.
            var d = qty.Count == 6 ? qty
                    : Kx.Values(e, "KT_DOOR") is var o && o.Count == 5 && o[2] is double lv
                        ? new List<object> { "D", o[0], "", o[3], lv, 0d } : null;
            // A price is shown only for a 6-value KT_QTY of kind "D" with a positive height and a
            // numeric price. Otherwise the price is 0.
            bool hasPrice = qty.Count == 6 && qty[0] as string == "D" && qty[4] is double qh && qh > 0 && qty[5] is double;
            // KT_LOMO marks a wall opening and the KT-CUA-SO layer (any case) marks a window;
            // everything else counts as a door.
            string type = Kx.Has(e, "KT_LOMO") ? "Lỗ mở"
                          : e.Layer != null && e.Layer.Name.Equals("KT-CUA-SO", StringComparison.OrdinalIgnoreCase)
                            ? "Cửa sổ" : "Cửa đi";
            string code = d != null && Convert.ToString(d[1], CultureInfo.InvariantCulture) != ""
                          ? Convert.ToString(d[1], CultureInfo.InvariantCulture) : "?";
            // Width is the length of the footprint edge from point 0 to point 1, rounded half away
            // from zero. A numeric KT_NOMINAL value replaces it when present.
            double w = Math.Round(Math.Sqrt((fpt[2] - fpt[0]) * (fpt[2] - fpt[0]) + (fpt[3] - fpt[1]) * (fpt[3] - fpt[1])),
                                  MidpointRounding.AwayFromZero);
            var nom = Kx.Values(e, "KT_NOMINAL").OfType<double>().ToList();
            if (nom.Count > 0) w = Math.Round(nom[0]);
            double height = d != null && d[4] is double ch ? ch : 0;
            double price = hasPrice ? (double)d[5] : 0;
            string mat = d != null ? Convert.ToString(d[3], CultureInfo.InvariantCulture) : "";
            // The level comes from the data's slot 2 when it is non-empty. Otherwise it comes from
            // slot 2 of the host's KT_QTY, and "-" when neither has one.
            string host = d != null && d[2] is string hs && hs != "" ? hs : null;
            if (host == null)
            {
                var src = HostSource(doc, e);
                var hq = src != null ? Kx.Values(src, "KT_QTY") : null;
                host = hq != null && hq.Count >= 3 && hq[2] is string hs2 && hs2 != "" ? hs2 : "-";
            }
            // An unknown code or a missing height sets the out flag, but the door is still listed.
            if (code == "?" || height <= 0) missing = true;
            // Doors are grouped by type, code, width, height, price and material, so one code can
            // fill several rows. The "R" format keeps the number text exact for the key.
            string key = type + "|" + code + "|" + w.ToString("R", CultureInfo.InvariantCulture) + "|"
                         + height.ToString("R", CultureInfo.InvariantCulture) + "|" + price.ToString("R", CultureInfo.InvariantCulture)
                         + "|" + mat;
            if (!groups.TryGetValue(key, out var g))
                groups[key] = g = Tuple.Create(new object[] { code, type, w, height, price, mat }, new SortedDictionary<string, int>(StringComparer.Ordinal));
            // Within a group, doors are counted per level in ordinal order, giving a breakdown
            // such as "T1: 2; T2: 1".
            g.Item2.TryGetValue(host, out int hc);
            g.Item2[host] = hc + 1;
        }
        if (groups.Count == 0) return new List<string[]>();
        // Doors come first, then windows, then openings, each sorted by code ordinally.
        var ordered = groups.Values.OrderBy(r => (string)r.Item1[1] == "Cửa đi" ? 0 : (string)r.Item1[1] == "Cửa sổ" ? 1 : 2)
                            .ThenBy(r => (string)r.Item1[0], StringComparer.Ordinal).ToList();
        var rows = new List<string[]>();
        int stt = 0; int total = 0; double totalArea = 0; bool anyMissingHeight = false;
        Func<double, string> I = x => x.ToString("0", CultureInfo.InvariantCulture);
        Func<double, string> A = x => x.ToString("0.00", CultureInfo.InvariantCulture);
        foreach (var g in ordered)
        {
            var d = g.Item1;
            int count = g.Item2.Values.Sum();
            // Unit area is width times height in mm², divided by 1e6 to give m². For example, 900
            // × 2100 gives 1.89, and 3 such doors give 5.67.
            double unitArea = (double)d[2] * (double)d[3] / 1e6;
            total += count;
            totalArea += unitArea * count;
            // Rows with no height show "?" and "-" and add 0 to the total area. The total row's
            // label then warns that the area is incomplete.
            if ((double)d[3] <= 0) anyMissingHeight = true;
            rows.Add(new[] { (++stt).ToString(CultureInfo.InvariantCulture), (string)d[0], (string)d[1], I((double)d[2]),
                             (double)d[3] > 0 ? I((double)d[3]) : "?", I((double)d[4]), KtSchedules.DoorText((string)d[5]),
                             string.Join("; ", g.Item2.Select(kv => kv.Key + ": " + kv.Value)), count.ToString(CultureInfo.InvariantCulture),
                             unitArea > 0 ? A(unitArea) : "-", unitArea > 0 ? A(unitArea * count) : "-" });
        }
        // The total row puts the label in the level column, with the summed count and the summed
        // area in their own columns.
        rows.Add(new[] { "", "", "", "", "", "", "", anyMissingHeight ? "TỔNG CỘNG (CÒN CỬA THIẾU CHIỀU CAO)" : "TỔNG CỘNG",
                         total.ToString(CultureInfo.InvariantCulture), "", A(totalArea) });
        return rows;
    }

    /// <summary>Bảng thống kê CỬA đặt tại chỗ: T = tất cả bản vẽ, C = chọn một mặt bằng (khung).</summary>
    private static IEnumerable<Ask> KtDoorTable(ScriptCtx c)
    {
        // The default answer "C" asks for a plan window; "T" takes the whole drawing.
        yield return c.Key("phạm vi [T = tất cả bản vẽ / C = chọn một mặt bằng (khung)]", "T C", "C");
        if (c.R.None) yield break;
        double[] box = null;
        if (c.R.Is("C"))
        {
            yield return c.Point("quét khung bao MẶT BẰNG cần tính — góc thứ nhất");
            if (c.R.None) yield break;
            double x0 = c.R.X, y0 = c.R.Y;
            var q = c.Point("góc đối diện", new XY(x0, y0));
            // The rubber-band preview draws the rectangle from the first corner to the cursor.
            q.Rubber = (x, y) => new List<Seg> { Seg.Line(x0, y0, x, y0), Seg.Line(x, y0, x, y),
                                                 Seg.Line(x, y, x0, y), Seg.Line(x0, y, x0, y0) };
            yield return q;
            if (c.R.None) yield break;
            // The corners are normalised to min/max, so the window can be dragged in any
            // direction.
            box = new[] { Math.Min(x0, c.R.X), Math.Min(y0, c.R.Y), Math.Max(x0, c.R.X), Math.Max(y0, c.R.Y) };
        }
        bool missing;
        var rows = DoorTableCells(c.Doc, box, out missing);
        if (rows.Count == 0) { c.Note("Chưa có cửa KT nào (CUA / CUATV / GCUA) trong phạm vi."); yield break; }
        // Missing codes or heights only produce a warning; the table is still placed.
        if (missing) c.Note("Còn cửa chưa có mã / chiều cao: MCUA rồi lập lại bảng.");
        // The last argument is true only for a whole-drawing table, which is the same flag
        // KtDoorSchedule passes as complete.
        foreach (var s in KtPlaceTable(c, DoorTableTitle, DoorTableHeaders, rows, DoorTableWidths,
                                        DoorTableTag, "Thong_ke_cua.csv", box == null))
            yield return s;
    }

    // ======================================================================
    // 16) Nâng cao: lan can — kiểu từng phần tử + tay vịn thiết diện profile
    // ======================================================================

    private static void RegKtElems()
    {
        // Each registration gives a command name, a display title, a space-separated keyword
        // string and the handler.
        Reg("LANCAN", "LAN CAN THEO ĐƯỜNG", "LANCAN LC RAILING", KtRailCmd);
        Reg("VKMD", "VÁCH KÍNH MẶT DỰNG", "VKMD CURTAINWALL", KtCurtainCmd);
        Reg("RAMDOC", "ĐƯỜNG DỐC", "RAMDOC DOC RAMP", KtRampCmd);
        Reg("LOMO", "LỖ MỞ TƯỜNG", "LOMO WALLOPENING", KtOpeningCmd);
        Reg("LOMO3D", "LỖ MỞ TRÊN MẶT TƯỜNG", "LOMO3D", KtOpening3DCmd);
        Reg("SUALC", "SỬA KIỂU LAN CAN", "SUALANCAN EDITRAILING", KtRailEditCmd);
        Reg("TAYVIN", "TIẾT DIỆN TAY VỊN", "TAYVIN HANDRAIL", KtHandrailCmd);
        Reg("SUAVK", "SỬA VÁCH KÍNH MẶT DỰNG", "SUAVACHKINH EDITCURTAIN", KtCurtainEditCmd);
    }

    private static SimpleForm.Field[] RailFields(KtElems.Rail r)
    {
        // Each field is filled from the given rail. Yes/no picks use index 1 for true, which
        // RailApply reads back.
        return new[] {
            SimpleForm.Field.Num("kp", "Khoảng trụ tối đa (mm)", r.Kp),
            SimpleForm.Field.Num("pw", "Cạnh trụ (mm)", r.Pw),
            SimpleForm.Field.Num("hw", "Cỡ tay vịn (mm — rộng / đường kính)", r.Hw),
            SimpleForm.Field.Pick("hr", "Tay vịn tròn", r.HRound ? 1 : 0, YesNo),
            SimpleForm.Field.Num("bs", "Khoảng song (mm)", r.Bs),
            SimpleForm.Field.Num("bw", "Cỡ song (mm)", r.Bw),
            SimpleForm.Field.Pick("br", "Song tròn", r.BRound ? 1 : 0, YesNo),
            SimpleForm.Field.Num("gt", "Dày kính (mm, lan can kính)", r.Gt),
            SimpleForm.Field.Pick("bot", "Thanh dưới (song sắt)", r.Bottom ? 1 : 0, YesNo) };
    }

    private static void RailApply(KtElems.Rail r, SimpleForm.Values v)
    {
        // Form values are clamped to minimums of 300 post spacing, 10 post, 10 handrail, 40
        // baluster spacing, 6 baluster and 4 glass. For example, a post spacing of 200 is stored
        // as 300.
        r.Kp = Math.Max(300, v.N("kp", r.Kp));
        r.Pw = Math.Max(10, v.N("pw", r.Pw));
        r.Hw = Math.Max(10, v.N("hw", r.Hw));
        r.HRound = v.I("hr") == 1;
        r.Bs = Math.Max(40, v.N("bs", r.Bs));
        r.Bw = Math.Max(6, v.N("bw", r.Bw));
        r.BRound = v.I("br") == 1;
        r.Gt = Math.Max(4, v.N("gt", r.Gt));
        r.Bottom = v.I("bot") == 1;
    }

    /// <summary>Kiểu lan can đã nhớ — chưa nhớ: giá trị mặc định; đã nhớ: giá trị theo từng trường
    /// (Revit Type Properties).</summary>
    private static KtElems.Rail RailTypeMem()
    {
        // Remembered values are read under "lancan_kieu_" plus each field key, falling back to the
        // field's own default. They then go through RailApply, so remembered values are clamped
        // too.
        var d = new KtElems.Rail();
        var fs = RailFields(d);
        var defaults = new SimpleForm.Values();
        foreach (var f in fs)
        {
            string m = TorvoLia.UiMem.Get("lancan_kieu_" + f.Key);
            defaults.V[f.Key] = string.IsNullOrEmpty(m) ? f.Def : m;
        }
        RailApply(d, defaults);
        d.Prof = TorvoLia.UiMem.Get("lancan_kieu_prof") ?? "";
        // A saved profile that yields points resets the handrail size from the profile's first
        // dimension, rounded to 0.1 and at least 10. A profile that yields no points is cleared.
        var pm = d.ProfPts;
        if (pm != null) d.Hw = Math.Max(10, Math.Round(KtElems.ProfSize(pm)[0], 1));
        else d.Prof = "";
        return d;
    }

    private static IEnumerable<Ask> KtRailEditCmd(ScriptCtx c)
    {
        // The pick validator rejects any entity that RailOf does not recognise as a railing.
        yield return c.Pick("chọn lan can (LANCAN)", e => KtElems.RailOf(e) == null ? "Không phải lan can" : null);
        if (c.R.None) yield break;
        var host = c.R.Ent;
        var rail = KtElems.RailOf(host);
        SimpleForm.NoMemOnce = true; // chỉnh theo phần tử, không dùng giá trị đã nhớ
        // Kind is clamped to 0..2 only for the form title's lookup in RailKinds.
        var vals = SimpleForm.Ask("Kiểu lan can — " + KtElems.RailKinds[Math.Max(0, Math.Min(2, rail.Kind))],
                                  "sualc", RailFields(rail),
                                  "Như Railing Type của Revit: trụ, tay vịn, song, kính; áp dụng cho lan can đã chọn.", "Áp dụng");
        if (vals == null) yield break;
        RailApply(rail, vals);
        // For a polyline railing with a kind other than 0, the constant width and every vertex
        // width are set to the handrail size.
        c.Ed.EditProps(new[] { host }, e =>
        {
            KtElems.SetRail(e, rail);
            if (e is LwPolyline pl && rail.Kind != 0) { pl.ConstantWidth = rail.Hw; foreach (var v in pl.Vertices) { v.StartWidth = rail.Hw; v.EndWidth = rail.Hw; } }
        }, "Sửa kiểu lan can");
        // The summary adds balusters for kind 1 and glass thickness for kind 2.
        c.Note($"Đã sửa kiểu lan can: trụ {Fm(rail.Pw)} cách ≤ {Fm(rail.Kp)}, tay vịn {(rail.HRound ? "tròn Ø" : "vuông ")}{Fm(rail.Hw)}"
              + (rail.Kind == 1 ? $", song {(rail.BRound ? "tròn Ø" : "vuông ")}{Fm(rail.Bw)} cách {Fm(rail.Bs)}"
                 : rail.Kind == 2 ? $", kính {Fm(rail.Gt)}" : "") + " (khung 3D cập nhật).");
    }
}
