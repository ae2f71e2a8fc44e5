using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Lệnh kỹ sư kết cấu KC*: bảng mã định mức + dự toán khối lượng tách tầng
/// (cột mã cho bảng định mức, dòng công tác cho Excel hồ sơ).</summary>
public static partial class ScriptCmds
{
    // ===================== KCDINHMUC / KCDUTOAN — bảng mã định mức =====================

    /// <summary>Mở/cập nhật/ghi bảng mã định mức dùng chung (KLDT/DUTOAN nhận theo khi thêm mã).</summary>
    static IEnumerable<Ask> KcCodes(ScriptCtx c)
    {
        PelroroMuc.Load();
        int upgraded = 0;
        // A failed upgrade is only reported; the command still shows the table path.
        try { upgraded = PelroroMuc.UpgradeFile(); }
        catch (Exception ex) { c.Note("Không cập nhật được bảng mã: " + ex.Message); }
        c.Note("Bảng mã định mức: " + PelroroMuc.FilePath + " — sửa xong lưu lại rồi chạy KLDT / DUTOAN (mã theo TT 12/2021/TT-BXD — kiểm tra mác, cấp đất, biện pháp thi công)." +
               (upgraded > 0 ? $" Đã cập nhật {upgraded} dòng theo bảng mặc định mới (bản cũ: MaPelroroMuc.txt.bak)." : ""));
        // Editor errors are swallowed so the note above stays the result.
        if (Dlg.HasUi) { try { Dlg.EditText(PelroroMuc.FilePath); } catch { } }
        yield break;
    }

    /// <summary>Mã chuẩn: VK móng đơn/móng cọc → mã VK riêng nếu có; cọc có đường kính Dc có trong mã → mã đúng đường kính; còn lại dùng mã gốc.</summary>
    static string KcKey(PelroroMuc.Table tab, Mong it, string code, int tier)
    {
        string tp = it?.Type ?? "";
        // VK_COT is used only when the table actually contains it for this tier; otherwise
        // formwork of isolated and pile foundations falls back to the generic VK code.
        if (code == "VK" && (tp == "don" || tp == "coc") && PelroroMuc.Find(tab, "VK_COT", tier) != null) return "VK_COT";
        if (code == "COC" && it != null && it.P.TryGetValue("Dc", out double dc) && dc > 0)
        {
            // Any positive "shape" value keeps the plain COC code even when a diameter-specific
            // code exists.
            bool rung = it.P.TryGetValue("shape", out double sh) && sh > 0;
            // Dc is divided by 10 and rounded to form the code suffix, so Dc = 300 gives "COC_30"
            // and Dc = 305 gives "COC_30" too (banker's rounding of 30.5).
            string by = "COC_" + Math.Round(dc / 10).ToString(KIC);
            if (!rung && PelroroMuc.Find(tab, by, tier) != null) return by;
        }
        return code;
    }

    /// <summary>Rút khối lượng tính toán từ mô hình (QModel) → dòng thi công theo mã; nhóm thép → dòng thép theo mã thép.</summary>
    static void KcTakeEstimate(List<DtLine> lines, PelroroMuc.Table tab, string part, QModel M, int tier, HashSet<string> miss)
    {
        foreach (var sc in M.Secs)
            foreach (var line in sc.Lines)
            {
                var d = line.Pt.Dims;
                string name = (line.Pt.Code == "COC" ? line.Gr.Label : Defs.Label[line.Gr.It.Type] + " " + line.Gr.Label)
                              + ": " + line.Pt.Name;
                DuToanCmds.Add(lines, tab, part, KcKey(tab, line.Gr.It, sc.Code, tier), tier, miss,
                    new DtDet { Name = name, N = line.N,
                                D = d != null && d.Length > 0 ? d[0] : null,
                                R = d != null && d.Length > 1 ? d[1] : null,
                                C = d != null && d.Length > 2 ? d[2] : null,
                                Q = line.T });
            }
        foreach (var g in M.Gs)
        {
            // Steel is grouped by SteelKey, so several diameters can share one line. Q is the kg
            // per member times the member count, for example 12.5 kg × 4 = 50 kg.
            string grp = g.It.Type == "cocbt" ? "COC" : Defs.IsBeam(g.It.Type) ? "DAM" : Defs.IsBody(g.It.Type) ? BodyCalc.SteelGroup(g.It.Type) : "MONG";
            foreach (var steel in g.R.Bars.GroupBy(b => PelroroMuc.SteelKey(grp, b.D)))
                DuToanCmds.Add(lines, tab, part, steel.Key, tier, miss,
                    new DtDet { Name = Defs.Label[g.It.Type] + " " + g.Label + ": thép Ø"
                                       + string.Join(", Ø", steel.Select(b => b.D).Distinct().OrderBy(v => v))
                                       + " — " + g.N + " CK × " + steel.Sum(b => b.KgPer).ToString("0.00", KIC) + " kg",
                                Q = steel.Sum(b => b.KgPer * g.N) });
        }
    }

    /// <summary>KCDUTOAN — dự toán khối lượng tách tầng → Excel dòng công tác theo mã định mức.</summary>
    static IEnumerable<Ask> KcEstimate(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        var sts = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
        // Without storeys that have regions the question is skipped and everything goes into one
        // part.
        bool byStorey = false;
        if (sts.Count > 0)
        {
            yield return c.Key("phạm vi [T = theo tầng / A = tất cả]", "T A", "T");
            byStorey = !c.R.Is("A");
        }
        // Without a UI the default is to leave out the architectural quantities.
        yield return c.Key("kèm khối lượng kiến trúc (tường, trát, sơn, lát, trần, cửa) [C = có / K = không]", "C K", Dlg.HasUi ? "C" : "K");
        bool arch = c.R.Is("C");

        var tab = PelroroMuc.Load();
        var lines = new List<DtLine>();
        var miss = new HashSet<string>();
        var sum = EstimateCollect(c, prj, sts, byStorey, arch, tab, lines, miss);
        // No file is written when nothing was collected.
        if (lines.Count == 0) { c.Note("Chưa có khối lượng nào (chưa đặt cấu kiện hay nhập số lượng)." + (sum != null ? " " + sum : "")); yield break; }

        string path = KcSaveXlsx(prj, Cmds.SafeFile(Ctx.GS("name")) + "_DuToan.xlsx", "Lưu khối lượng dự toán", null);
        // A null path means the save was cancelled.
        if (path == null) yield break;
        // The folder is created first because the chosen path may not exist yet.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); DuToanCmds.Write(path, lines, null); }
        catch (Exception ex) { c.Note("Không ghi được file: " + ex.Message + ". File có đang mở trong Excel không?"); yield break; }
        c.Note($"Đã xuất {lines.Count} dòng khối lượng dự toán" + (arch ? "" : " (phần kết cấu)") + ": " + path + (sum != null ? " — " + sum : "")
               + (miss.Count > 0 ? " — chưa có mã trong bảng (MADM): " + string.Join(", ", miss) : ""));
        KcOpenFile(path);
    }

    /// <summary>Tầng khớp tên; không có thì theo mã tầng; không có nữa thì theo thứ tự cao độ (“TẦNG n” → tầng thứ n trên móng, “MÁI” → tầng cao nhất).</summary>
    static Storey? EstStorey(List<Storey> sts, string tang)
    {
        if (string.IsNullOrWhiteSpace(tang)) return null;
        string p = KtIds.Plain(tang).Trim();
        string code = KtIds.StoreyCode(tang);
        var hit = sts.FirstOrDefault(t => KtIds.Plain(t.Name).Trim() == p)
            ?? (code != "" ? sts.FirstOrDefault(t => KtIds.StoreyCode(t.Name) == code) : null);
        if (hit != null) return hit;
        // Only storeys above -0.6 whose plain name lacks "MONG" are counted, ordered by elevation,
        // so "TẦNG 2" means the second such storey and "MÁI" means the highest.
        var up = sts.Where(t => t.Elev > -0.6 && !KtIds.Plain(t.Name).Contains("MONG")).OrderBy(t => t.Elev).ToList();
        if (up.Count == 0) return null;
        if (p.Contains("MAI")) return up[up.Count - 1];
        var m = Regex.Match(p, @"TANG (\d+)");
        if (m.Success)
        {
            int n = int.Parse(m.Groups[1].Value, KIC);
            // A storey number outside 1..count gives null instead of throwing.
            if (n >= 1 && n <= up.Count) return up[n - 1];
        }
        return null;
    }

    /// <summary>
    /// The part label is the upper-case storey name plus its formatted elevation.
    /// </summary>
    static string EstPart(Storey t) => t.Name.ToUpper(CultureInfo.CurrentCulture) + " (" + Dwg.FmtElev(t.Elev) + ")";

    /// <summary>m³/m² → m3/m2 ra Excel.</summary>
    internal static string DtUnit(string u) => (u ?? "").Replace("m³", "m3").Replace("m²", "m2").Replace("M³", "m3").Replace("M²", "m2");

    /// <summary>Khối lượng tính toán của một cấu kiện → Excel dòng công tác theo mã định mức + dòng thép theo mã thép.</summary>
    static void KcTakeGroup(List<DtLine> lines, PelroroMuc.Table tab, string part, QModel M, QGroup g, int tier, HashSet<string> miss)
    {
        foreach (var sc in M.Secs)
            foreach (var line in sc.Lines.Where(l => l.Gr == g))
            {
                var d = line.Pt.Dims;
                string name = (line.Pt.Code == "COC" ? line.Gr.Label : Defs.Label[line.Gr.It.Type] + " " + line.Gr.Label)
                              + ": " + line.Pt.Name;
                DuToanCmds.Add(lines, tab, part, KcKey(tab, line.Gr.It, sc.Code, tier), tier, miss,
                    new DtDet { Name = name, N = line.N,
                                D = d != null && d.Length > 0 ? d[0] : null,
                                R = d != null && d.Length > 1 ? d[1] : null,
                                C = d != null && d.Length > 2 ? d[2] : null,
                                Q = line.T });
            }
        // This uses the same group mapping as KcTakeEstimate; both must change together or the
        // steel codes will diverge.
        string grp = g.It.Type == "cocbt" ? "COC" : Defs.IsBeam(g.It.Type) ? "DAM" : Defs.IsBody(g.It.Type) ? BodyCalc.SteelGroup(g.It.Type) : "MONG";
        foreach (var steel in g.R.Bars.GroupBy(b => PelroroMuc.SteelKey(grp, b.D)))
            DuToanCmds.Add(lines, tab, part, steel.Key, tier, miss,
                new DtDet { Name = Defs.Label[g.It.Type] + " " + g.Label + ": thép Ø"
                                   + string.Join(", Ø", steel.Select(b => b.D).Distinct().OrderBy(v => v))
                                   + " — " + g.N + " CK × " + steel.Sum(b => b.KgPer).ToString("0.00", KIC) + " kg",
                            Q = steel.Sum(b => b.KgPer * g.N) });
    }

    /// <summary>Tiêu đề công tác kiến trúc — sơn bả tách 2 dòng: “Bả …” và “Sơn …” (kèm vật liệu đã viết hoa chữ đầu).</summary>
    static IEnumerable<string> KtWorkTitles(string t)
    {
        var m = Regex.Match(t ?? "", @"^Sơn bả (tường trong|tường ngoài|trần)(.*)$");
        if (!m.Success) { yield return t; yield break; }
        string where = m.Groups[1].Value;
        string rest = m.Groups[2].Value.Trim();
        // A leading "- " separator is dropped before splitting on " + ". For example, "Sơn bả
        // tường trong - bột bả + sơn nước" gives "Bả tường trong - Bột bả" and "Sơn tường trong -
        // Sơn nước".
        string mh = rest.StartsWith("- ", StringComparison.Ordinal) ? rest.Substring(2).Trim() : rest;
        int pi = mh.IndexOf(" + ", StringComparison.Ordinal);
        string ba = pi >= 0 ? mh.Substring(0, pi).Trim() : "";
        string so = pi >= 0 ? mh.Substring(pi + 3).Trim() : mh;
        Func<string, string> cap = x => x.Length > 0 ? char.ToUpper(x[0], CultureInfo.CurrentCulture) + x.Substring(1) : x;
        // A filler named just "bả" is not repeated after the title.
        yield return "Bả " + where + (ba != "" && !string.Equals(ba, "bả", StringComparison.OrdinalIgnoreCase) ? " - " + cap(ba) : "");
        yield return "Sơn " + where + (so != "" ? " - " + cap(so) : "");
    }

    /// <summary>Mã định mức theo tiêu đề công tác (tường gạch đặc theo độ dày, gạch lát/ốp theo cỡ viên).</summary>
    static DmRow? KtCodeRow(PelroroMuc.Table tab, string title, int tier)
    {
        // Xây tường gạch đặc: mã theo độ dày; gạch ống/không nung/block… dùng mã theo tiêu đề.
        var mx = Regex.Match(title ?? "", @"^Xây tường (.*?)dày (\d+)", RegexOptions.IgnoreCase);
        if (mx.Success)
        {
            string body = " " + KtIds.Plain(mx.Groups[1].Value) + " ";
            double dia = double.Parse(mx.Groups[2].Value, KIC);
            bool maxon = Regex.IsMatch(body, @"\b(ONG|RONG|KHONG NUNG|BLOCK|BE TONG|NHE|AAC|ALC|XI MANG)\b");
            // Walls up to 110 map to XAY_11 and up to 330 to XAY_33. Thicker walls, or walls of
            // hollow, unfired or block material, fall through to the title lookup.
            string code = dia <= 110 ? "XAY_11" : dia <= 330 ? "XAY_33" : null;
            if (!maxon && code != null)
            {
                var row = PelroroMuc.Find(tab, code, tier);
                // A row found with a blank code is ignored so the title lookup can still supply
                // one.
                if (row != null && !string.IsNullOrWhiteSpace(row.Code)) return row;
            }
        }
        // Gạch lát/ốp: mã theo diện tích viên (cỡ “… 40x40”).
        var mf = Regex.Match(title ?? "", @"^(Lát sàn|Lát sân|Lát nền|Ốp tường) - (.*?)(\d{2,4})\s*[xX×]\s*(\d{2,4})");
        if (mf.Success)
        {
            string body = " " + KtIds.Plain(mf.Groups[2].Value) + " ";
            if (body.Contains(" GACH ") && !Regex.IsMatch(body, @"\b(DA|GO|SAN GO)\b")) // đá & sàn gỗ không theo cỡ viên
            {
                double m2 = double.Parse(mf.Groups[3].Value, KIC) * double.Parse(mf.Groups[4].Value, KIC) / 1e6;
                bool ot = mf.Groups[1].Value == "Ốp tường";
                // Tile area in m² is checked against ascending upper bounds; the 1e-9 tolerance
                // keeps exact sizes from missing their step through rounding. For example, floor
                // 400x400 gives 0.16, which is index 4 and code LAT_50; wall tile 300x600 gives
                // 0.18, which is index 4 (≤ .25) and code OP_50.
                int tn = Array.FindIndex(ot ? new[] { .05, .06, .09, .16, .25, .36, .40, .54 }
                                            : new[] { .023, .04, .06, .09, .16, .25, .27, .36, .54 }, x => m2 <= x + 1e-9);
                // An oversized tile returns null here, so the title lookup in FindKt is never
                // tried for it.
                if (tn < 0) return null; // viên lớn hơn cỡ cuối bảng → xét riêng
                var row = PelroroMuc.Find(tab, (ot ? "OP_" : "LAT_") + ((tn + 1) * 10).ToString(KIC), tier);
                if (row != null) return row;
            }
        }
        return PelroroMuc.FindKt(tab, title);
    }

    /// <summary>Có block sàn (hoặc block “_P” của nó) đặt trong một tầng sát cốt ±0 hay không.</summary>
    static bool GroundSlab(ScriptCtx c, Project prj)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var san in prj.Items.Where(i => i.Type == "san"))
        {
            string bk = Acad.BlockName(san);
            // The "_P" variant of each slab block also counts as the slab.
            names.Add(bk); names.Add(bk + "_P");
        }
        if (names.Count == 0) return false;
        // A storey counts as ground level when its elevation is within 0.6 of ±0.
        var sts = Storeys.Get(prj).Where(t => t.HasRegion && Math.Abs(t.Elev) < 0.6).ToList();
        if (sts.Count == 0) return false;
        // Only the insertion point is tested against the storey region, not the block extents.
        return c.Doc.Entities.OfType<Insert>().Any(i => i.Block != null && names.Contains(i.Block.Name) && sts.Any(t => t.Contains(i.InsertPoint.X, i.InsertPoint.Y)));
    }
}
