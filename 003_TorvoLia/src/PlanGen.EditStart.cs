/*
 * Renames and describes finished floor plans, and drives a stair-core editor over them. Number
 * works on a built plan in a fixed order: it tags parking and garden onto existing cells, folds
 * extension cells and touching same-kind rooms into one host through Extra, numbers bedrooms and
 * WCs, then copies the final names onto openings. Summary turns a Variant and plan into one
 * descriptive line. The editor path clones options, fills a default flight width (EdPrep), sizes
 * the stair for a template (EdVariant), asks TplAlts for per-floor specs, and stores the result in
 * a PgEdit. EdCores, EditNew, EditFrom and EditRecore all use this path and the same core codes: a
 * template letter, "T" when a lift is used, and "x" for the lift-with-side-room form of C.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    // Bộ sinh phương án mặt bằng
    public static partial class PlanGen
    {
        /// <summary>
        /// The steps must run in this order, because later steps read names that earlier steps set
        /// or clear. Absorbed cells end with Name "", and the door labels are copied last, so they
        /// show the merged and numbered names.
        /// </summary>
        static void Number(PgPlan p, PgOpt o)
        {
            // This bedroom counter is shared by all floors, so numbering continues upward instead
            // of restarting on each floor.
            int pn = 1;
            // Parking is only written into a name when level 0 asks for it and floor 0 has no XE
            // or GARA cell and no name that already carries the parking text.
            if (o.Levels.Count > 0 && o.Levels[0].Park == 1 && p.Floors.Count > 0 &&
                !p.Floors[0].Cells.Any(c => c.Kind == "XE" || c.Kind == "GARA" || (c.Name ?? "").ToLowerInvariant().Contains("để xe")))
        {
            // The front yard is preferred over the living room. If neither exists, nothing is
            // noted, unlike the garden case below.
            var t = p.Floors[0].Cells.FirstOrDefault(c => c.Kind == "SAN") ?? p.Floors[0].Cells.FirstOrDefault(c => c.Kind == "KHACH");
            if (t != null) t.Name += " + để xe";
        }
        for (int n = 0; n < p.Floors.Count && n < o.Levels.Count; n++)
        if (o.Levels[n].Garden)
        {
            // The garden goes to the light well first, then the front yard, then the rear yard. If
            // none exists, a note is added to that floor instead.
            var g2 = p.Floors[n].Cells.FirstOrDefault(c => c.Kind == "GT")
                     ?? p.Floors[n].Cells.FirstOrDefault(c => c.Kind == "SAN")
                     ?? p.Floors[n].Cells.FirstOrDefault(c => c.Kind == "SANSAU");
            if (g2 != null) g2.Name += " + tiểu cảnh"; else p.Floors[n].Notes.Add("Không có giếng trời / sân cho non bộ");
        }
        // Ô phụ nhập vào ô cùng loại kề bên: cộng diện tích, bỏ tên ô phụ
        foreach (var f in p.Floors)
        {
            // An extension cell joins the largest non-extension cell of the same kind that shares
            // an edge with it. An extension with no such neighbour keeps its name and area.
            foreach (var ex in f.Cells.Where(c => c.Ext))
            {
                var host = f.Cells.Where(c => !c.Ext && c.Kind == ex.Kind && Touch(c, ex)).OrderByDescending(c => c.Area).FirstOrDefault();
                if (host != null) { host.Extra += ex.Area; ex.Name = ""; }
            }
        }
        // Gộp phòng cùng loại liền nhau thành 1 phòng lớn
        string[] fuse = new string[] { "KHACH", "ANBEP", "SHC", "AN" };
        foreach (var f in p.Floors)
        {
            foreach (var kk in fuse)
            {
                // Cells are sorted by area, largest first, and only gr[0] absorbs. A cell joins
                // only if it touches the largest cell itself, not through a chain. Example: areas
                // 20, 15 and 10, where 15 touches 20 and 10 touches only 15. Then 15 merges and 10
                // stays separate.
                List<PgCell> gr = f.Cells.Where(c => c.Kind == kk && !c.Ext).OrderByDescending(c => c.Area).ToList();
                for (int a = 1; a < gr.Count; a++)
                {
                    // Cells whose name is already empty are treated as absorbed and are not added
                    // twice.
                    if (gr[a].Name == "") continue;
                    if (Touch(gr[0], gr[a])) { gr[0].Extra += gr[a].Area; gr[a].Name = ""; }
                }
            }
        }
        // Đánh số phòng ngủ và WC theo chiều sâu nhà
        foreach (var f in p.Floors)
        {
            // Bedrooms are numbered front to back by Y0.
            foreach (var c in f.Cells.Where(c => c.Kind == "PN" && !c.Ext).OrderBy(c => c.Y0)) c.Name = "Phòng ngủ " + (pn++);
            int wp = 1;
            var ws = f.Cells.Where(c => c.Kind == "WC" && !c.Ext).OrderBy(c => c.Y0).ToList();
            // WC numbering restarts on each floor and only happens when a floor has two or more
            // WCs. A single WC keeps its existing name.
            if (ws.Count > 1) foreach (var c in ws) c.Name = "WC " + (wp++);
        }
        // Cửa: tên phòng hai bên
        foreach (var f in p.Floors)
            foreach (var op in f.Opens) { op.RoomA = op.CA == null ? "ngoài" : op.CA.Name; op.RoomB = op.CB == null ? "ngoài" : op.CB.Name; }
    }

    /// <summary>
    /// True only when the cells share a vertical edge, meaning X1 of one is within 1 of X0 of the
    /// other, and they overlap along Y by more than 300. Touching only at a corner, or an overlap
    /// of exactly 300, gives false.
    /// </summary>
    static bool Beside(PgCell a, PgCell b)
    {
        double oy = Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0);
        return oy > 300 && (Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1);
    }

    /// <summary>
    /// Like Beside, but a shared horizontal edge with X overlap above 300 also counts. Example: a
    /// spans Y 0..4000 and b starts at Y 4000.4 with X overlap 500, so the result is true.
    /// </summary>
    static bool Touch(PgCell a, PgCell b)
    {
        double ox = Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0);
        double oy = Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0);
        return (ox > 300 && (Math.Abs(a.Y1 - b.Y0) < 1 || Math.Abs(b.Y1 - a.Y0) < 1))
            || (oy > 300 && (Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1));
    }

    // Mô tả ngắn gọn phương án
    static string Summary(PgPlan p, Variant v)
    {
        StringBuilder s = new StringBuilder();
        // This reads the built plan, not the variant, so a WC under the stair is reported whenever
        // one was actually placed.
        bool gam = p.Floors.Any(f => f.Cells.Any(c => c.Under && c.Kind == "WC"));
        // Template variants return early with the template name plus options. The lift suffix
        // appears only for template C when the plan contains a TM cell.
        if (v.Tpl != null)
        {
            return TplName(v.Tpl) + (v.Tpl == "C" && p.Floors.Any(f => f.Cells.Any(c => c.Kind == "TM")) ? " + thang máy cạnh thang" : "")
                + (v.Mirror ? " (thang bên phải)" : " (thang bên trái)") + (gam ? ", WC gầm thang" : "")
                + (v.Well ? ", giếng trời" : "") + (v.Sk == "UQ" ? ", bậc quạt" : "");
        }
        if (v.Sk == "I") s.Append("Thang thẳng dọc tường " + (v.Mirror ? "bên phải" : "bên trái"));
        else if (v.Sk == "UQ") s.Append("Thang chữ U bậc quạt " + (v.Mirror ? "bên phải" : "bên trái"));
        else s.Append("Thang chữ U " + (v.Mirror ? "bên phải" : "bên trái"));
        // A positive Entry means the stair is entered from the front.
        s.Append(v.Entry > 0 ? ", lên thang từ phía trước" : ", lên thang từ phía sau");
        // CORE reports an under-stair WC only if the plan really has one. Any WcAt value not
        // listed here falls to the last phrase.
        if (v.WcAt == "UNDR") s.Append(", WC gầm thang"); else if (v.WcAt == "CORE") s.Append(gam ? ", WC gầm thang" : ", WC cạnh thang");
        else if (v.WcAt == "BACK") s.Append(", WC sau thang"); else if (v.WcAt == "REAR") s.Append(", WC cạnh phòng cuối"); else s.Append(", WC + giặt cuối nhà");
        var f1 = p.Floors.Count > 0 ? p.Floors[0] : null;
        // Only the first floor is checked for kitchen or living room beside the stair.
        if (f1 != null && f1.Cells.Any(c => c.Kind == "ANBEP" && f1.Cells.Any(t => t.Kind == "THANG" && Beside(c, t)))) s.Append(", bếp cạnh thang");
        if (f1 != null && f1.Cells.Any(c => c.Kind == "KHACH" && f1.Cells.Any(t => t.Kind == "THANG" && Beside(c, t)))) s.Append(", khách cạnh thang");
        s.Append(v.Well ? ", có giếng trời" : "");
        // "Stair at rear" needs more than one floor, and every floor must reach depth D with a
        // THANG cell ending at D. A floor with no cells makes the whole test false.
        if (p.Floors.Count > 1 && p.Floors.All(f => f.Cells.Count > 0 && Math.Abs(f.Cells.Max(c => c.Y1) - p.D) < 1 && f.Cells.Where(c => c.Kind == "THANG").Any(c => Math.Abs(c.Y1 - p.D) < 1))) s.Append(", thang cuối nhà");
        return s.ToString();
    }

    /// <summary>
    /// Rows of the EdModules table are checked before the fixed names, so the table wins on a
    /// shared code. An unknown code is returned unchanged.
    /// </summary>
    public static string EdName(string u)
    {
        foreach (string[] m in EdModules) { if (m[0] == u) return m[1]; }
        if (u == "SAN")    return "Sân trước";
        if (u == "THONGT" || u == "THONG") return "Khoảng lùi";
        if (u == "SANHTM") return "Sảnh thang máy";
        if (u == "PNEo")   return "PN + WC riêng phía ngoài";
        return u;
    }

    /// <summary>
    /// Unlike EdName, the fixed codes are checked before the table here. The group is the first
    /// character of the table's third column, and the default is 'P'.
    /// </summary>
    public static char EdGroup(string u)
    {
        if (u == "SAN" || u == "THONGT" || u == "THONG") return 'L';
        if (u == "SANHTM") return 'I';
        foreach (string[] m in EdModules) { if (m[0] == u) return m[2][0]; }
        return 'P';
    }

    /// <summary>
    /// Maps a band id to its module code. "xe" becomes GARA when its first cell is a GARA, and
    /// "khach" with two or more cells becomes KB. An unknown id gives null.
    /// </summary>
    static string ModOfBand(Band b)
    {
        switch (b.Id)
        {
            case "san":     return "SAN";
            case "thongt":  return "THONGT";
            case "sthuong": return "STHUONG";
            case "bancong": return "BAL";
            case "gara":    return "GARA";
            case "xe":      return b.Cells.Count > 0 && b.Cells[0].K == "GARA" ? "GARA" : "XE";
            case "khachxe": return "KHACHXE";
            case "khach":   return b.Cells.Count >= 2 ? "KB" : "KHACH";
            case "sanh":    return "SANH";
            case "sanhtm":  return "SANHTM";
            case "sansau":  return "SANSAU";
            case "phoi":    return "PHOI";
            case "thong":   return "THONG";
            case "logia":   return "LOGIA";
        }
        return null;
    }

    static string EdCode(string u, bool laund, bool store)
    {
        // Both flags give GK and laundry alone gives GIAT. Every other case, including neither
        // flag, gives KHO.
        if (u == "GK") return laund && store ? "GK" : laund ? "GIAT" : "KHO";
        if (u == "SHCF") return "SHC";
        return u;
    }

    // Chọn độ rộng vế mặc định theo lòng nhà khi chưa nhập
    static PgOpt EdPrep(PgOpt o0)
    {
        // The options are cloned, so the caller's object is never changed.
        PgOpt o = o0.Clone();
        double avail = o.W - 2 * o.To;
        bool multi = o.Stair && o.Levels.Count > 1;
        // With a lift and a multi-level stair, the flight is 700 when avail is below 4300 and 800
        // otherwise.
        if (o.Flight <= 0 && o.Lift && multi) o.Flight = avail < 4300 ? 700 : 800;
        // This only runs when no flight was given. Narrow lots derive the flight from avail,
        // capped at 800 and floored at ArriveI. Wider lots use steps: avail 4800 with D 15000
        // gives 1000, while the same width with D 10000 gives 900.
        if (o.Flight <= 0)
            o.Flight = avail < 3000 ? Math.Max(ArriveI, Math.Min(800, Math.Floor((avail - 1000) / MissTerr) * 10))
                : avail < 4200 || o.D < 12000 ? 900 : avail < 5300 ? 1000 : 1100;
        return o;
    }

    /// <summary>
    /// Returns null when UT sizing fails, or when a UL core leaves less than 900 beside it.
    /// </summary>
    static Variant EdVariant(PgOpt o, string tp, bool mir, bool liftX)
    {
        double avail = o.W - 2 * o.To;
        string sk = SkOf(tp);
        Variant v = new Variant();
        v.Tpl = tp; v.Mirror = mir; v.Entry = 1; v.WcAt = "TPL";
        v.Well = tp == "B" || tp == "F"; v.LiftAt = ""; v.Sk = sk;
        v.LiftX = liftX && tp == "C" && o.Lift; v.FillLand = true;
        if (sk == "I")
        {
            v.Sw = o.Flight;
            // The length is the longer run of the first-floor and typical heights plus ArriveI,
            // rounded up to 50. For example, 4930 becomes 4950.
            v.Ls = Math.Ceiling((Math.Max(RunI(o.H1, o.Flight), RunI(o.Hn, o.Flight)) + ArriveI) / 50) * 50;
        }
        else if (sk == "UT")
        {
            double sw, ls;
            if (!UtSize(o, avail, out sw, out ls)) return null;
            v.Sw = sw; v.Ls = ls;
        }
        else if (sk == "UL")
        {
            // The width is two flights, a lift shaft and two inner wall thicknesses.
            v.Sw = 2 * o.Flight + LiftShaft + 2 * o.Ti;
            v.Ls = Math.Max(StairLenL(o.H1, o.Flight), StairLenL(o.Hn, o.Flight));
            if (avail - v.Sw < 900) return null;
        }
        else
        {
            // The width is two flights plus a 100 gap, so a 900 flight gives 1900. The length is
            // the longer of the two heights' stair lengths, rounded up to 50.
            v.Sw = 2 * o.Flight + 100;
            v.Ls = Math.Ceiling(Math.Max(StairLen(o.H1, o.Flight, false), StairLen(o.Hn, o.Flight, false)) / 50) * 50;
        }
        // Example: template B, unmirrored, with well, gives "BUTtG".
        v.Key = tp + sk + (mir ? "P" : "T") + "t" + (v.Well ? "G" : "-") + (v.LiftX ? "x" : "");
        return v;
    }

    // Danh sách lõi thang đặt được trên lô: mã lõi → tên hiển thị
    public static List<KeyValuePair<string, string>> EdCores(PgOpt o0)
    {
        List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
        // With no stair, or only one level, there are no cores to offer.
        if (!o0.Stair || o0.Levels.Count <= 1) return res;
        // The requested lift setting is tried first, so its cores head the list, followed by cores
        // for the other setting.
        foreach (bool lift in o0.Lift ? new bool[] { true, false } : new bool[] { false, true })
        {
            PgOpt o = o0.Clone(); o.Lift = lift;
            PgOpt op = EdPrep(o);
            double avail = op.W - 2 * op.To;
            List<string> tps = lift ? new List<string> { "C", "D", "G" } : new List<string> { "A", "B", "C", "E", "F", "H" };
            foreach (string tp in tps)
            {
                // Template C with a lift is offered both with and without the side-room form.
                foreach (bool lx in tp == "C" && lift ? new bool[] { true, false } : new bool[] { false })
                {
                    Variant v = EdVariant(op, tp, false, lx);
                    if (v == null) continue;
                    List<List<FloorSpec>> alts = TplAlts(op, v, v.Sw, v.Ls, avail);
                    // A core is left out if any floor has no layout alternative.
                    if (alts == null || alts.Any(a => a.Count == 0)) continue;
                    string name = TplName(tp).Replace("Mẫu " + tp + ": ", "");
                    if (lift && tp == "C") name += lx ? " + thang máy, có ô phòng cạnh" : " + thang máy sát tường";
                    else if (!lift && o0.Lift) name += " (bỏ thang máy)";
                    // Example key: template C with lift and side room gives "CTx".
                    res.Add(new KeyValuePair<string, string>(tp + (lift ? "T" : "") + (lx ? "x" : ""), name));
                }
            }
        }
        return res;
    }

    static string SkOf(string tp)
    {
        if (tp == "C") return "UT";
        if (tp == "F") return "I";
        if (tp == "G") return "UL";
        return "U";
    }

    static Band CloneBand(Band b)
    {
        Band c = new Band(b.Id, b.Min, b.Tgt, b.Max); c.Wt = b.Wt; c.Out = b.Out;
        foreach (Cs k in b.Cells) { Cs d = new Cs(k.K, k.W, k.Min); d.U = k.U; d.E = k.E; c.Cells.Add(d); }
        return c;
    }

    // Dựng lại lõi thang theo mã lõi và kích thước ô thang (rộng sw, dài ls); trả về lỗi hoặc null
    public static string EditRecore(PgEdit e, string key, double sw, double ls)
    {
        // Returns an error message or null. The edit is changed only after every check below has
        // passed.
        if (e == null || string.IsNullOrEmpty(key)) return "Chưa có bố trí.";
        string tp = key.Substring(0, 1); bool ha = key.IndexOf('T') > 0, lx = key.EndsWith("x");
        string sk = SkOf(tp);
        PgOpt prep = (e.O0 ?? e.O).Clone(); prep.Lift = ha;
        // Độ rộng vế suy từ kích thước ô thang nhập vào
        double hint = 0;
        // The flight is back-solved from the entered size. For U, sw 2100 gives (2100-100)/2 =
        // 1000. UT uses the length instead: ls 2400 gives 1000.
        if (sw > 0 && sk == "U")  hint = (sw - 100) / 2;
        else if (sw > 0 && sk == "I")  hint = sw;
        else if (sw > 0 && sk == "UL") hint = (sw - LiftShaft - 2 * prep.Ti) / 2;
        else if (ls > 0 && sk == "UT") hint = (ls - 400) / 2;
        // The hint is clamped to 700 with a lift or 750 without, up to 1400, then rounded to 10. A
        // hint of 1003 gives 1000, and 600 without a lift gives 750.
        if (hint > 0) prep.Flight = Math.Round(Math.Max(ha ? 700 : 750, Math.Min(1400, hint)) / 10) * 10;
        else if (prep.Flight <= 0 && e.O != null && e.O.Lift == ha && e.O.Flight > 0 && (e.StairW > 0 || e.StairL > 0) && SkOf(e.Tpl) == sk) prep.Flight = e.O.Flight;
        prep = EdPrep(prep);
        double avail = prep.W - 2 * prep.To;
        Variant v = EdVariant(prep, tp, e.Mirror, lx);
        if (v == null) return "Lõi này không đặt được trên lô (thang quá rộng so với lòng nhà).";
        if (ls > 0 && sk != "UT") v.Ls = Math.Max(v.Ls, Math.Round(ls / 10) * 10);  // chỉ kéo dài, không ngắn hơn tối thiểu
        // UT: chiều rộng theo sw, không nhỏ hơn tối thiểu
        if (sw > 0 && sk == "UT") { int o2 = Math.Max(OddRisers(prep.H1), OddRisers(prep.Hn)) - 1, w2 = Math.Max(3, (int)Math.Ceiling((o2 - 9) / 2.0)); v.Sw = Math.Max(w2 * 260 + prep.Flight, Math.Min(v.Sw, Math.Round(sw / 10) * 10)); }
        // At least ArriveI must remain beside the stair as a passage.
        if (avail - v.Sw < ArriveI) return "Thang rộng quá: không còn lối đi cạnh thang (cần ≥ 0,75 m).";
        List<List<FloorSpec>> alts = TplAlts(prep, v, v.Sw, v.Ls, avail);
        // Every edited floor needs at least one alternative.
        if (alts == null || alts.Count < e.Floors.Count || alts.Take(e.Floors.Count).Any(a => a.Count == 0)) return "Không dựng được lõi này với kích thước thang đó trên lô.";
        bool same = e.CoreKey == key;
        string oldT = e.Tpl; double oldYc = e.Yc;
        for (int i = 0; i < e.Floors.Count; i++)
        {
            // A zero-drop spec is preferred, otherwise the first spec is used.
            FloorSpec f = alts[i].FirstOrDefault(x => x.Drop == 0) ?? alts[i].First();
            e.Floors[i].Core = f.Core;
            // Each floor's CoreSet is kept only when the core code is unchanged.
            if (!same) e.Floors[i].CoreSet.Clear();
            if (i == 0) e.CoreLen = CoreBase(f, prep);
        }
        e.V = v; e.O = prep; e.Tpl = tp; e.Name = TplName(tp); e.CoreKey = key;
        e.StairW = sw; e.StairL = ls;
        double usD = prep.D - prep.Front - prep.Rear;
        // Template A puts the core at the rear. Coming from A, the core is placed at 45% of the
        // spare depth. Example: Front 3000, usable depth 12000 and CoreLen 4000 give 3000 + 3600 =
        // 6600. Otherwise the old Yc is kept but clamped 600 inside the front and rear.
        if (tp == "A") e.Yc = prep.D - e.CoreLen - (prep.To - prep.Ti / 2);
        else if (oldT == "A") e.Yc = Math.Round((prep.Front + Math.Max(1000, (usD - e.CoreLen) * 0.45)) / 100) * 100;  // từ mẫu A chuyển sang: đặt lõi ở ~45% chỗ dư
        else e.Yc = Math.Max(prep.Front + 600, Math.Min(prep.D - prep.Rear - e.CoreLen - 600, oldYc));
        return null;
    }

    public static void EdStairSize(PgEdit e, out double sw, out double ls)
    {
        // Both sizes are zero when there is no edit or V is not a Variant.
        Variant v = e == null ? null : e.V as Variant;
        sw = v == null ? 0 : v.Sw; ls = v == null ? 0 : v.Ls;
    }

    public static string EdStairText(PgEdit e, PgPlan p)
    {
        // Uses the first floor that has a stair. Lengths are shown in metres with the vi-VN
        // culture, so 900 prints as "0,90".
        PgStair s = p == null ? null : p.Floors.Select(f => f.Stair).FirstOrDefault(x => x != null);
        if (s == null) return "";
        CultureInfo ci = CultureInfo.GetCultureInfo("vi-VN");
        Func<double, string> num = (d => (d / 1000).ToString("0.00", ci));
        string t = "thang: vế " + num(s.Flight) + " m, ô thang " + num(s.X1 - s.X0) + " × " + num(s.Y1 - s.Y0) + " m";
        // The landing is listed only for a plain U-turn that does not turn and is not across.
        // Winders are listed only when the stair is across.
        if (s.Kind == StairKind.Uturn && s.Turn == 0 && !s.Across) t += ", chiếu nghỉ " + num(s.Land) + " m";
        if (s.Across) t += ", " + s.Winders + " bậc quạt";
        return t;
    }

    // Tạo bố trí mới theo mã lõi: mỗi tầng lấy phương án lõi đầu tiên, thêm sân/khoảng lùi mặc định
    public static PgEdit EditNew(PgOpt o0, string core, bool mirror)
    {
        // Returns null if the core code is empty, the stair cannot be placed, or any level has no
        // spec. O0 keeps the unprepared clone so EditRecore can prepare again from it.
        if (string.IsNullOrEmpty(core)) return null;
        PgOpt o = o0.Clone(); o.Lift = core.IndexOf('T') > 0;
        PgOpt op = EdPrep(o);
        double avail = op.W - 2 * op.To;
        string tp = core.Substring(0, 1); bool lx = core.EndsWith("x");
        Variant v = EdVariant(op, tp, mirror, lx);
        if (v == null) return null;
        List<List<FloorSpec>> alts = TplAlts(op, v, v.Sw, v.Ls, avail);
        if (alts == null) return null;
        PgEdit e = new PgEdit();
        e.Tpl = tp; e.Mirror = mirror; e.V = v; e.O = op; e.O0 = o; e.Name = TplName(tp); e.CoreKey = core;
        for (int i = 0; i < op.Levels.Count; i++)
        {
            FloorSpec succ = alts[i].FirstOrDefault(x => x.Drop == 0) ?? alts[i].FirstOrDefault();
            if (succ == null) return null;
            PgEditFloor ef = new PgEditFloor(); ef.Core = succ.Core;
            PgLevel lvl = op.Levels[i];
            // Default modules: a front yard on the ground floor and a setback above it. Tum levels
            // also get STHUONG at the front and PHOI placed first at the rear.
            if (i == 0 && op.Front > 0) ef.Front.Add(new PgMod("SAN"));
            if (i > 0 && op.Front > 0) ef.Front.Add(new PgMod("THONGT"));
            if (lvl.Tum) ef.Front.Add(new PgMod("STHUONG"));
            if (op.Rear > 0) ef.Rear.Add(new PgMod(i == 0 ? "SANSAU" : "THONG"));
            if (lvl.Tum) ef.Rear.Insert(0, new PgMod("PHOI"));
            if (i == 0) e.CoreLen = CoreBase(succ, op);
            e.Floors.Add(ef);
        }
        double usD = op.D - op.Front - op.Rear;
        // Yc uses the same rule as EditRecore for a new or ex-A core.
        e.Yc = tp == "A" ? op.D - e.CoreLen - (op.To - op.Ti / 2) : Math.Round((op.Front + Math.Max(1000, (usD - e.CoreLen) * 0.45)) / 100) * 100;
        return e;
    }

    public static PgEdit EditFrom(PgPlan p)
    {
        // Only template plans whose floors carry a FloorSpec with front modules can be edited.
        // Anything else gives null.
        PlanSrc src = p == null ? null : p.Src as PlanSrc;
        if (src == null || src.V.Tpl == null) return null;
        PgEdit e = new PgEdit(); e.V = src.V; e.O = src.O; e.O0 = src.O; e.Yc = src.Yc;
        e.Tpl = src.V.Tpl; e.Mirror = src.V.Mirror; e.Name = TplName(src.V.Tpl);
        // The core code is rebuilt in the same form that EdCores produces.
        e.CoreKey = src.V.Tpl + (src.O.Lift ? "T" : "") + (src.V.LiftX ? "x" : "");
        for (int i = 0; i < p.Floors.Count; i++)
        {
            FloorSpec f = p.Floors[i].Spec as FloorSpec;
            if (f == null || f.EdF == null) return null;
            PgEditFloor ef = new PgEditFloor(); ef.Core = f.Core;
            // The modules are cloned, so editing never changes the source plan.
            ef.Front = f.EdF.Select(m => m.Clone()).ToList(); ef.Rear = f.EdR.Select(m => m.Clone()).ToList();
            if (i == 0) e.CoreLen = CoreBase(f, e.O);
            e.Floors.Add(ef);
        }
        return e;
    }
    }
}
