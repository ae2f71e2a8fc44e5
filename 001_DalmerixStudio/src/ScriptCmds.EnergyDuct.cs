/*
 * Adds interactive commands to the script-command class. The commands cover an energy check of the
 * building envelope, importing an IFC file as native storeys and elements, drawing and editing
 * ducts, setting pipe and duct elevations or slopes, and managing linked IFC models. Each command
 * is an iterator that yields one Ask prompt at a time and reads the answer from c.R after the
 * yield; c.R.None means the user gave no value. Results are stored in project settings through
 * KcCad or in entity data through KtDn3D.WriteDuct and Kx.Set, and the other commands then read
 * them back.
 */
namespace Dalmerix.Studio;

using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

public static partial class ScriptCmds
{
    /// <summary>
    /// Asks for north angle, glass SHGC, roof build-up and roof type, then runs KtEnergy.Check. It
    /// prints a one-line verdict and a tab-separated report. North and roof are saved to the
    /// project only after a check that returns no error.
    /// </summary>
    static IEnumerable<Ask> EnergyCmd(ScriptCtx c)
    {
        // Tọa độ bản vẽ tính THEO TIÊU CHUẨN: bắt buộc tuyên hướng Bắc (góc AutoCAD; lưu hồ sơ).
        var prj = KcCad.Load(c.Doc);
        double north = 90;
        if (prj.S.TryGetValue("nlHuongBac", out var ns)) double.TryParse(ns, System.Globalization.NumberStyles.Float, IC, out north);
        yield return c.Number("hướng BẮC trên bản vẽ (độ, như góc AutoCAD: 90 = lên trên)", north);
        // An empty answer keeps the stored or default angle, where 90 means north points up.
        if (!c.R.None) north = c.R.Num;
        double shgc = c.Mem("shgc", 0.82);
        yield return c.Number("SHGC của kính (kính trong 6 mm ≈ 0,82; Low-E ≈ 0,40)", shgc);
        // SHGC is clamped to 0.05–1 before it is remembered for the next run, so 1.2 becomes 1 and
        // 0 becomes 0.05.
        if (!c.R.None) shgc = Math.Max(0.05, Math.Min(1, c.R.Num));
        c.SetMem("shgc", shgc);
        // A missing or blank "nlMai" project setting falls back to RoofDefault.
        var roof = prj.S.TryGetValue("nlMai", out var rf) && !string.IsNullOrWhiteSpace(rf) ? rf : RoofDefault;
        yield return c.Text("cấu tạo mái từ ngoài vào (mã:dày mm, '|' ngăn — VUA GACH GACHRONG GACHLANEM BT BTCT CACHNHIET TON THACHCAO) <" + roof + ">", roof, true);
        if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) roof = c.R.Text.Trim();
        // Stops before any check or save when Parse finds no layers in the text.
        if (KtEnergy.Parse(roof).Count == 0) { c.Note("NANGLUONG: cấu tạo mái không đọc được (ví dụ GACHLANEM:40|VUA:30|BTCT:120*|VUA:15)."); yield break; }

        // The suggested roof type is D when any entity sits on a layer whose name starts with
        // KT-MAI, ignoring case, and B otherwise.
        bool roofSloped = c.Doc.Entities.Any(e => e.Layer != null && e.Layer.Name.StartsWith("KT-MAI", StringComparison.OrdinalIgnoreCase));
        yield return c.Key("mái [B bằng (< 15°) / D dốc ≥ 15° (× 0,85) / P vật liệu phản xạ (× 0,80)] <" + (roofSloped ? "D" : "B") + ">",
            "B D P", roofSloped ? "D" : "B");
        // One key answer sets these flags, so sloped and bright are never both true.
        bool sloped = c.R.Is("D"), bright = c.R.Is("P");

        // The result goes into LastEnergy even when it carries an error.
        var res = KtEnergy.Check(c.Doc, north, shgc, roof, sloped, bright, true);
        LastEnergy = res;
        if (res.Error != null) { c.Note("NANGLUONG: " + res.Error); yield break; }
        // North is written with the "R" format so that reading it back with TryParse gives the
        // same double.
        var nprj = KcCad.Open(c.Ed);
        nprj.S["nlHuongBac"] = north.ToString("R", IC);
        nprj.S["nlMai"] = roof;
        KcCad.Save(c.Ed, nprj);

        // Failing walls and facade groups are counted so the note can show passed over total.
        int badWalls = res.Walls.Count(w => !w.Ok), badGroups = res.Groups.Count(g => !g.Ok);
        // The overall verdict uses res.ShgcOk, not the group count, for the glazing part.
        bool allOk = res.WallsOk && res.ShgcOk && res.RoofOk;
        c.Note("NANGLUONG (QCVN 09:2017/BXD): " + (allOk ? "ĐẠT" : "KHÔNG ĐẠT")
            + " — tường ngoài " + (res.Walls.Count - badWalls) + " / " + res.Walls.Count
            + " đạt R0 ≥ 0,56; SHGC " + (res.Groups.Count - badGroups) + " / " + res.Groups.Count + " hướng đạt (WWR chung "
            + res.WwrAll.ToString("0.0", IC) + " %" + (res.Shaded > 0 ? ", " + res.Shaded + " / " + res.Wins.Count + " cửa kính có che nắng" : "") + "); mái R0 "
            + res.RoofR0.ToString("0.00", IC) + " / " + res.RoofReq.ToString("0.00", IC) + (res.RoofOk ? " đạt" : " KHÔNG đạt") + ".");

        // Report rows are joined with newlines, and tabs separate the columns.
        var rep = new List<string>
        {
            "Kiểm tra theo chỉ tiêu 2.1.2 (1) R0 phần không xuyên sáng và 2.1.2 (2) SHGC phần xuyên sáng — QCVN 09:2017/BXD. Hướng Bắc bản vẽ " + north.ToString("0.#", IC) + "°, SHGC kính " + shgc.ToString("0.00", IC) + ".",
        };
        rep.AddRange(res.Notes);
        rep.Add("");
        rep.Add("MẶT ĐỨNG THEO HƯỚNG\tLoại (Bảng 2.1)\tDiện tích (m²)\tKính (m²)\tWWR (%)\tSHGC tối đa\tA che nắng\tSHGC / A\tKết quả");
        // Class 'B' prints as north, 'N' as south, anything else as the remaining class. Groups
        // with no glass show dashes and "no glass" whatever their Ok value.
        foreach (var g in res.Groups)
            rep.Add(g.Dir + "\t" + (g.Cls == 'B' ? "Bắc" : g.Cls == 'N' ? "Nam" : "còn lại") + "\t" + g.Area.ToString("0.0", IC)
                + "\t" + g.Glass.ToString("0.00", IC) + "\t" + g.Wwr.ToString("0.0", IC) + "\t" + g.ShgcMax.ToString("0.00", IC)
                + "\t" + (g.Glass <= 0 ? "—" : g.AEff.ToString("0.00", IC)) + "\t" + (g.Glass <= 0 ? "—" : g.ShgcEff.ToString("0.00", IC))
                + "\t" + (g.Glass <= 0 ? "không kính" : g.Ok ? "ĐẠT" : "KHÔNG ĐẠT (SHGC / A " + g.ShgcEff.ToString("0.00", IC) + ")"));
        // Only windows whose shading factor A is above 1 get a row; the tiny tolerance keeps A
        // equal to 1 out. At most 80 rows are printed, followed by a count of the rest.
        var shaded = res.Wins.Where(x => x.A > 1.000000001).ToList();
        if (shaded.Count > 0)
        {
            rep.Add("");
            rep.Add("CỬA KÍNH CÓ CHE NẮNG\tTầng\tHướng\tCửa rộng × cao, bậu (mm)\tChe nắng\tb vươn từ mặt kính (mm)\tH / B (mm)\td/H · e/B\tPF\tA");
            foreach (var w in shaded.Take(80))
            {
                // Shade "ngang" uses the horizontal-shade columns and any other value the vertical
                // ones. For vertical shades, the width column is W / (1 − EB), with NaN EB read as
                // 0; for example W 1200 and EB 0.2 give 1500.
                bool ha = w.Shade == "ngang";
                // The window entity's handle is printed in hex, or left blank when the window has
                // no entity.
                rep.Add("  " + (w.E != null ? w.E.Handle.ToString("X") : "") + "\t" + w.Storey + "\t" + w.Dir + "\t" + w.W.ToString("0", IC) + " × " + w.H.ToString("0", IC)
                    + ", " + w.Sill.ToString("0", IC) + "\t" + (ha ? "ngang (Bảng 2.2a)" : "đứng (Bảng 2.2b)")
                    + "\t" + (ha ? w.BH : w.BV).ToString("0", IC) + "\t" + (ha ? w.HH : w.W / (1 - (double.IsNaN(w.EB) ? 0 : w.EB))).ToString("0", IC)
                    + "\t" + (ha ? w.DH : w.EB).ToString("0.00", IC) + (ha && w.DH > 0.100000001 ? " > 0,1" : "") + "\t" + (ha ? w.PfH : w.PfV).ToString("0.00", IC) + "\t" + w.A.ToString("0.00", IC));
            }
            // Tells how many shaded windows past the first 80 were left out.
            if (shaded.Count > 80) rep.Add("  … " + (shaded.Count - 80) + " cửa nữa");
        }
        rep.Add("");
        rep.Add("TƯỜNG NGOÀI\tTầng\tCấu tạo\tR0 công thức (m²K/W)\tPhụ lục 6 (tham khảo)\tKết quả (≥ 0,56)");
        // Walls are grouped by spec plus storey, and each row prints the count with the first
        // wall's R0, reference value and result. A null Ref6 compares false, so the table note is
        // added only for a real value of at least 0.56.
        foreach (var grp in res.Walls.GroupBy(w => w.Spec + "|" + w.Storey))
        {
            var exm = grp.First();
            rep.Add(grp.Count() + " tường\t" + exm.Storey + "\t" + exm.Spec + "\t" + exm.R0.ToString("0.000", IC)
                + "\t" + (exm.Ref6 == null ? "—" : exm.Ref6.Value.ToString("0.00", IC))
                + "\t" + (exm.Ok ? "ĐẠT" : "KHÔNG ĐẠT" + (exm.Ref6 >= 0.56 ? " (theo Phụ lục 6: đạt)" : "")));
        }
        rep.Add("");
        // The roof line names the sloped or reflective multiplier that applied to the requirement.
        rep.Add("MÁI: " + roof + " → R0 = " + res.RoofR0.ToString("0.000", IC) + " m²K/W (hT = 5,882 — dòng nhiệt đi xuống), yêu cầu ≥ " + res.RoofReq.ToString("0.00", IC)
            + (sloped ? " (mái dốc × 0,85)" : "") + (bright ? " (phản xạ × 0,80)" : "") + " — " + (res.RoofOk ? "ĐẠT" : "KHÔNG ĐẠT"));
        rep.Add("");
        rep.Add("R0 = 1/hN + Σ b/λ + Ra + 1/hT (Phụ lục 1); hN = 25, hT = 7,692 (tường) / 5,882 (mái); λ: vữa 0,93, gạch đặc xây vữa nặng 0,81, gạch nhiều lỗ 0,52, bê tông 1,20, BTCT 1,55, AAC 0,153, thạch cao 0,23, xốp 0,04 (Phụ lục 2, 6).");
        rep.Add("Phụ lục 6 (tham khảo) ghi R0 tường xây cao hơn công thức Phụ lục 1 khoảng 0,13–0,15 m²K/W (vd. gạch đặc 220 trát 2 mặt: 0,62 / công thức 0,47) — Lorlefen kết luận theo công thức, in kèm giá trị bảng để đối chiếu.");
        rep.Add("Mặt đứng = đường bao ngoài của tường mỗi tầng; kính = cửa sổ + cửa đi kính của thư viện Lorlefen trên mặt đứng đó.");
        // The shading method text, and the count of high-mounted horizontal shades, appear only
        // when the check ran shade detection.
        if (res.ShadeOn)
        {
            rep.Add("Che nắng (2.1.2 (2), Bảng 2.2a / 2.2b): dò trên mô hình 3D — mặt đáy sàn / ô văng / mái đua bám mặt tường, phủ HẾT bề rộng cửa, ở trên đỉnh cửa (PF = b / H, b vươn nhỏ nhất tính từ mặt kính, H từ bậu tới đáy che nắng); tường / cột vươn ra hai bên cửa cách mép ≤ B / 10 (PF = b / B). Mỗi cửa lấy A lớn hơn của hai bảng (không nhân); PF < 0,1 → A = 1; nội suy tuyến tính. SHGC / A bình quân theo diện tích so với Bảng 2.1.");
            if (res.HighShade > 0) rep.Add(res.HighShade + " cửa có che nắng ngang đặt cao hơn giả thiết của Bảng 2.2a (d/H ≤ 0,1, d = khoảng từ đỉnh cửa tới đáy che nắng) — PF đã tính theo H tới đáy che nắng; kết quả các cửa này để tham khảo.");
        }
        rep.Add("Chưa tính: cửa trời trên mái (SHGC ≤ 0,3), chỉ tiêu OTTV — QCVN 09:2017 chỉ cho giới hạn (tường 60, mái 25 W/m²), cách tính theo tiêu chuẩn / hướng dẫn riêng (Bộ Xây dựng hướng dẫn dùng phần mềm OTTV-VACEE-2017).");
        c.Report("Kiểm tra năng lượng — QCVN 09:2017/BXD", string.Join("\n", rep));
    }

    /// <summary>
    /// Registers the IFC import, duct and pipe-elevation commands with their display titles and
    /// names.
    /// </summary>
    static void RegExch6()
    {
        Reg("IFCDCAD", "IFC THÀNH CẤU KIỆN LORLEFEN", "IFCDCAD IFCIMPORT IFCTODCAD", IfcToLorlefenCmd);
        Reg("ONGGIO", "ỐNG GIÓ", "ONGGIO DUCT", DuctCmd);
        Reg("CAOONG", "CAO ĐỘ / ĐỘ DỐC ỐNG", "CAOONG PIPESLOPE", PipeZCmd);
    }

    // ================== IFC → cấu kiện Lorlefen ==================
    static IEnumerable<Ask> IfcToLorlefenCmd(ScriptCtx c)
    {
        // Without a hook, or when the picker returns null, the path is typed instead and
        // surrounding quotes are trimmed.
        string? path = FilePickHook?.Invoke("", "IFC (*.ifc)|*.ifc", false);
        if (path == null) { yield return c.Text("tệp IFC", null, true); if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break; path = c.R.Text.Trim().Trim('"'); }
        if (!File.Exists(path)) { c.Note("Không có tệp " + path); yield break; }
        // Refuses to run when the drawing already defines storeys.
        if (Storeys.Get(KcCad.Load(c.Doc)).Count > 0) { c.Note("Bản vẽ đã có tầng (TANG) — NEW bản vẽ mới rồi IFCDCAD (hoặc LKIFC để liên kết xem 3D)."); yield break; }
        var imp = IfcImport.Read(path);
        if (imp.Error != null) { c.Note("Đọc IFC lỗi: " + imp.Error); yield break; }
        yield return c.Point("điểm đặt vùng tầng đầu (góc trái dưới) <0,0>", null, null, "0,0");
        // Pressing Enter places the first storey zone at 0,0.
        double ox = c.R.None ? 0 : c.R.X, oy = c.R.None ? 0 : c.R.Y;
        var res = KtIfcToLorlefen.Convert(c.Ed, imp, ox, oy, 10000);
        if (res.Error != null) { c.Note("IFCDCAD: " + res.Error); yield break; }
        c.Note("IFC → Lorlefen (" + imp.Schema + ", " + imp.Products.Count + " cấu kiện IFC): " + res.Summary()
            + " — tường / cột / sàn sửa được như vẽ bằng Lorlefen; khung 3D dựng theo.");
    }

    // ================== Ống gió — vẽ/sửa 2D, khung 3D ==================
    static IEnumerable<Ask> DuctCmd(ScriptCtx c)
    {
        // Either starts a new duct from a picked point or switches to editing an existing one with
        // S.
        yield return c.Point("điểm đầu ống gió hoặc [S sửa ống gió có sẵn]", null, "S", null);
        if (c.R.None) yield break;
        bool isNew = true;
        LwPolyline pl;
        if (c.R.Is("S"))
        {
            // The filter accepts an entity by returning null and rejects it by returning the
            // message.
            yield return c.Pick("chọn ống gió", e => KtDn3D.DuctOf(e) == null ? "không phải ống gió" : null);
            if (c.R.None || c.R.Ent == null) yield break;
            pl = (LwPolyline)c.R.Ent;
            isNew = false;
        }
        else
        {
            var pts = new List<XY> { c.R.P };
            // Collects points until Enter. U drops the last point but never the first. The rubber
            // band runs from the current last point, which each pass captures afresh.
            for (; ; )
            {
                var last = pts[^1];
                var a = c.Point("điểm tiếp theo (Enter = xong) hoặc [U bỏ điểm]", last, "U", null);
                a.Rubber = (x, y) => new List<Seg> { Seg.Line(last.X, last.Y, x, y) };
                yield return a;
                if (c.R.None) break;
                if (c.R.Is("U")) { if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); continue; }
                pts.Add(c.R.P);
            }
            // With fewer than two points nothing is created.
            if (pts.Count < 2) yield break;
            pl = new LwPolyline();
            foreach (var p in pts) pl.Vertices.Add(new LwPolyline.Vertex(p));
        }
        // An edited duct keeps its stored data as defaults, and a new polyline starts from a fresh
        // Duct.
        var d = KtDn3D.DuctOf(pl) ?? new KtDn3D.Duct();
        yield return c.Key("dạng [C chữ nhật / T tròn] <" + (d.Shape == "T" ? "T" : "C") + ">", "C T", d.Shape == "T" ? "T" : "C");
        // Key C maps to stored shape "R" and key T to "T". The default key shows T only when the
        // stored shape is "T".
        d.Shape = c.R.Is("T") ? "T" : "R";
        yield return c.Number(d.Shape == "T" ? "đường kính (mm)" : "rộng (mm)", d.W);
        // Sizes below 50 mm are raised to 50. A round duct takes its height from its diameter.
        if (!c.R.None) d.W = Math.Max(50, c.R.Num);
        if (d.Shape == "R") { yield return c.Number("cao (mm)", d.H); if (!c.R.None) d.H = Math.Max(50, c.R.Num); }
        else d.H = d.W;
        yield return c.Number("cao độ TÂM ống trên sàn tầng (mm)", d.Z);
        if (!c.R.None) d.Z = c.R.Num;
        yield return c.Key("loại gió [C cấp / H hồi / T thải] <" + (d.Kind == "HOI" ? "H" : d.Kind == "THAI" ? "T" : "C") + ">", "C H T",
            d.Kind == "HOI" ? "H" : d.Kind == "THAI" ? "T" : "C");
        // H maps to "HOI", T maps to "THAI" and any other answer maps to "CAP".
        d.Kind = c.R.Is("H") ? "HOI" : c.R.Is("T") ? "THAI" : "CAP";
        var lay = KtWalls.EnsureLayer(c.Doc, "DH-ONGGIO");
        // A new duct gets the layer, a constant width equal to the duct width, and its data before
        // it is added. An edit rewrites only the width and data and leaves the layer as it is.
        if (isNew)
        {
            pl.Layer = lay; pl.ConstantWidth = d.W;
            KtDn3D.WriteDuct(pl, d);
            c.Ed.AddEntities(new List<Entity> { pl }, "Ống gió");
        }
        else
            c.Ed.EditProps(new List<Entity> { pl }, e => { var h = (LwPolyline)e; h.ConstantWidth = d.W; KtDn3D.WriteDuct(h, d); }, "Sửa ống gió");
        c.Note(KtDn3D.DuctName(d) + " cao độ tâm +" + d.Z.ToString("0", IC) + " — khung 3D / IFC (IfcDuctSegment) / VACHAM theo; CAOONG để dốc / cao độ từng đỉnh.");
    }

    // ================== Cao độ / độ dốc ống ==================
    static IEnumerable<Ask> PipeZCmd(ScriptCtx c)
    {
        // Accepts an LwPolyline that is a duct, or one whose VNM_DN data has "ONG" as its first
        // field.
        bool IsPipe(Entity e) => e is LwPolyline l && (KtDn3D.DuctOf(l) != null || (Kx.Has(e, "VNM_DN") && DnCad.Get(e) is string[] dn && dn.Length > 0 && dn[0] == "ONG"));
        yield return c.Pick("chọn ống nước / ống gió", e => IsPipe(e) ? null : "không phải ống nước (ONG) / ống gió");
        if (c.R.None || c.R.Ent == null) yield break;
        var pl = (LwPolyline)c.R.Ent;
        yield return c.Key("cao độ ống [D cao độ đầu + độ dốc / T từng đỉnh / X về mặc định] <D>", "D T X", "D");
        // X removes LORLEFEN_PIPEZ completely, so the default height applies again.
        if (c.R.Is("X")) { c.Ed.EditProps(new List<Entity> { pl }, e => Kx.Remove(e, "LORLEFEN_PIPEZ"), "Cao độ ống mặc định"); c.Note("Ống về cao độ mặc định."); yield break; }
        // Asks once per vertex. Each default is the previous value, or 2700 for the first vertex.
        // Enter stops early, so fewer heights than vertices can be stored, as "V" followed by the
        // values.
        if (c.R.Is("T"))
        {
            var vals = new List<double>();
            for (int i = 0; i < pl.Vertices.Count; i++)
            {
                yield return c.Number("cao độ đỉnh " + (i + 1) + " / " + pl.Vertices.Count + " (mm trên sàn tầng)", vals.Count > 0 ? vals[^1] : 2700);
                if (c.R.None) break;
                vals.Add(c.R.Num);
            }
            if (vals.Count == 0) yield break;
            c.Ed.EditProps(new List<Entity> { pl }, e => Kx.Set(e, "LORLEFEN_PIPEZ", (new object[] { "V" }).Concat(vals.Cast<object>()).ToArray()), "Cao độ từng đỉnh ống");
            c.Note("Cao độ " + vals.Count + " đỉnh: " + string.Join(" → ", vals.Select(v => v.ToString("0", IC))) + " mm.");
            yield break;
        }
        // In slope mode, Enter on the start height aborts, while Enter on the slope uses 2. The
        // data is stored as "S", start height, slope.
        yield return c.Number("cao độ ĐẦU ống (mm trên sàn tầng; đầu = điểm đầu đa tuyến)", 0);
        if (c.R.None) yield break;
        double z0 = c.R.Num;
        yield return c.Number("độ dốc (%, dương = đi xuống theo chiều vẽ)", 2);
        double sl = c.R.None ? 2 : c.R.Num;
        c.Ed.EditProps(new List<Entity> { pl }, e => Kx.Set(e, "LORLEFEN_PIPEZ", "S", z0, sl), "Độ dốc ống");
        c.Note("Ống: đầu " + z0.ToString("0", IC) + " mm, dốc " + sl.ToString("0.##", IC) + "% — khung 3D / kiểm va chạm theo.");
    }

    static void RegExport3D()
    {
        Reg("XUAT3D", "XUẤT 3D CÓ VẬT LIỆU", "XUAT3D EXPORT3D XUATOBJ XUATDAE", Xuat3dCmd);
    }

    static void RegIfcLink()
    {
        Reg("LKIFC", "LIÊN KẾT MÔ HÌNH IFC", "LKIFC IFCLINK", IfcLinkCmd);
        RegClash(); RegRevit2(); RegDiscipline();
    }

    // ================== LKIFC: gắn / gỡ / bật / tắt mô hình IFC liên kết ==================
    static IEnumerable<Ask> IfcLinkCmd(ScriptCtx c)
    {
        // Links are loaded once and changed in memory, and they are saved only for actions other
        // than the list action.
        var links = KtIfcLink.Load(c.Doc);
        yield return c.Key("liên kết mô hình IFC (" + links.Count + ") [Them/Go/Bat/Tat/Danhsach]", "THEM GO BAT TAT DANHSACH", "DANHSACH");
        if (c.R.None) yield break;
        // A null key falls back to listing.
        string k = c.R.Key ?? "DANHSACH";
        if (k == "THEM")
        {
            yield return c.Text("tệp IFC hoặc tệp lưới", null, true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            string f = c.R.Text.Trim().Trim('"');
            if (!File.Exists(f)) { c.Note("Không có tệp " + f); yield break; }
            yield return c.Point("điểm đặt gốc mô hình (Enter = 0,0)");
            // The stored path comes from XrefCache.StorePath, and an empty point gives a zero
            // offset.
            links.Add(new IfcLink { Path = XrefCache.StorePath(c.Doc, f), Dx = c.R.None ? 0 : c.R.X, Dy = c.R.None ? 0 : c.R.Y });
        }
        else if (k != "DANHSACH")
        {
            if (links.Count == 0) { c.Note("Chưa có liên kết IFC."); yield break; }
            yield return c.Number("thứ tự liên kết (1–" + links.Count + ")", 1);
            // The 1-based answer becomes an index, with Enter giving the first link. An
            // out-of-range number stops the command without saving.
            int i = c.R.None ? 0 : (int)Math.Round(c.R.Num) - 1;
            if (i < 0 || i >= links.Count) { c.Note("Không có liên kết thứ " + (i + 1) + "."); yield break; }
            // GO drops the cached model for the link's full path before removing it. BAT turns the
            // link on and TAT turns it off.
            if (k == "GO") { KtIfcLink.Forget(KtIfcLink.FullPath(c.Doc, links[i])); links.RemoveAt(i); }
            else links[i].On = k == "BAT";
        }
        if (k != "DANHSACH") KtIfcLink.Save(c.Ed, links);
        // Lists the links 1-based, marks links that are off, and shows each offset through F.
        c.Note(links.Count == 0 ? "Chưa có liên kết IFC." : string.Join("; ", links.Select((l, i) => (i + 1) + ". " + l.Path + (l.On ? "" : " (tắt)") + " dời " + F(l.Dx) + ", " + F(l.Dy))));
    }
}
