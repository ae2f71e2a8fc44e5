/*
 * Builds a whole-project cost estimate and tracks how its quantities change between exports.
 * DuToanAll gathers quantity lines from the structural and architectural collector and from the
 * electrical/plumbing takeoff (DnEstimate). It then compares them with a baseline stored in the
 * drawing, shows the differences, and can write a spreadsheet. The baseline is an XRecord in the
 * root dictionary: DtSnapSave writes a "v1|" header carrying the export time and then one
 * tab-separated entry per line, and DtSnapLoad reads these back into a map keyed by DtKey. DtDiff
 * classifies every line against that map, and DtReport lists only the lines that differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ── Dự toán toàn công trình (DUTOAN) ─────────────────────────────────

    static void RegKcDuToan()
    {
        Reg("DUTOAN", "DỰ TOÁN TOÀN CÔNG TRÌNH", "DUTOAN DTCT", DuToanAll);
        Reg("-XKL", "GHI DỮ LIỆU KHỐI LƯỢNG", "-XKL", KcEstimateData);
        Reg("KLDTN", "DỰ TOÁN TỪ NHIỀU TỆP KHỐI LƯỢNG", "KLDTN", KcEstimateMany);
    }

    /// <summary>Khoá khối lượng = phần + mã công việc + tên + đơn vị.</summary>
    public static string DtKey(string part, string code, string name, string unit)
        => part + "\t" + code + "\t" + name + "\t" + unit;

    /// <summary>Đọc mốc so sánh của lần xuất trước từ bản vẽ (XRECORD LORLEFEN_DUTOAN).</summary>
    public static System.Tuple<string, System.Collections.Generic.Dictionary<string, double>> DtSnapLoad(
        ACadSharp.CadDocument doc)
    {
        try
        {
            // A missing root dictionary or record gives null, which callers treat as the first
            // export.
            if (doc.RootDictionary == null
                || !doc.RootDictionary.TryGetEntry<ACadSharp.Objects.XRecord>(DtSnapKey, out ACadSharp.Objects.XRecord xr))
            {
                return null;
            }
            var ss = xr.Entries.Select(e => System.Convert.ToString(e.Value, KIC) ?? "").ToList();
            // The record is ignored unless its first entry is the header written by DtSnapSave.
            if (ss.Count == 0 || !ss[0].StartsWith("v1|"))
            {
                return null;
            }
            var dict = new System.Collections.Generic.Dictionary<string, double>();
            foreach (string t in ss.Skip(1))
            {
                string[] f = t.Split('\t');
                // Entries with fewer than five fields or an unparsable quantity are skipped; a
                // repeated key keeps its last value.
                if (f.Length >= 5 && double.TryParse(f[4],
                        System.Globalization.NumberStyles.Float, KIC, out double q))
                {
                    dict[DtKey(f[0], f[1], f[2], f[3])] = q;
                }
            }
            // Item1 is the header without its three-character "v1|" prefix, so "v1|X" yields "X".
            return System.Tuple.Create(ss[0].Substring(3), dict);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ghi mốc so sánh vào bản vẽ (XRECORD LORLEFEN_DUTOAN).</summary>
    public static void DtSnapSave(ACadSharp.CadDocument doc, System.Collections.Generic.List<TorvoLia.DtLine> lines,
        string when)
    {
        if (!doc.RootDictionary.TryGetEntry<ACadSharp.Objects.XRecord>(DtSnapKey, out ACadSharp.Objects.XRecord xr))
        {
            xr = new ACadSharp.Objects.XRecord(DtSnapKey);
            doc.RootDictionary.Add(xr);
        }
        // Old entries are removed so lines dropped since the last export do not linger in the
        // baseline.
        xr.Clear();
        xr.CreateEntry(1, "v1|" + when);
        foreach (TorvoLia.DtLine l in lines)
        {
            // The quantity is rounded to six decimals, as in DtDiff, and written with "R" so it
            // parses back to the same double.
            xr.CreateEntry(1, DtKey(DtClean(l.Part), DtClean(l.Code), DtClean(l.Name), DtClean(l.Unit))
                + "\t" + System.Math.Round(l.Q, 6).ToString("R", KIC));
        }
    }

    /// <summary>
    /// Turns null into empty, tabs and line feeds into spaces, and drops carriage returns, so a key
    /// always splits back into exactly its four fields.
    /// </summary>
    static string DtClean(string s) => (s ?? "").Replace("\t", " ").Replace("\n", " ").Replace("\r", "");

    public record DtChange
    {
        public string Part { get; init; }
        public string Code { get; init; }
        public string Name { get; init; }
        public string Unit { get; init; }
        public double Old { get; init; }
        public double New { get; init; }
        /// <summary>
        /// Old and New hold the baseline and current quantities; Old is 0 for new lines and New is
        /// 0 for dropped ones.
        /// </summary>
        public int Kind { get; init; }  // 0 = giữ, 1 = mới, 2 = đổi, 3 = bỏ
    }

    /// <summary>So sánh khối lượng mới với mốc. prev == null = lần xuất đầu tiên.</summary>
    public static System.Collections.Generic.List<DtChange> DtDiff(System.Collections.Generic.List<TorvoLia.DtLine> lines,
        System.Collections.Generic.Dictionary<string, double> prev)
    {
        var changes = new System.Collections.Generic.List<DtChange>();
        // Keys of the current lines; baseline keys not in this set become "dropped" entries.
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (TorvoLia.DtLine l in lines)
        {
            string key = DtKey(DtClean(l.Part), DtClean(l.Code), DtClean(l.Name), DtClean(l.Unit));
            seen.Add(key);
            double q = System.Math.Round(l.Q, 6);
            // With no baseline, every line is kind 0 with Old equal to New.
            double old = q;
            int kind = 0;
            if (prev != null)
            {
                if (!prev.TryGetValue(key, out old))
                {
                    kind = 1;
                    old = 0;
                }
                else if (System.Math.Abs(old - q) > System.Math.Max(1e-6, 1e-4 * System.Math.Max(System.Math.Abs(old), System.Math.Abs(q))))
                {
                    kind = 2;
                }
                else
                {
                    // Within tolerance, Old is set to New so the change shows as zero.
                    old = q;
                }
            }
            // The record keeps the raw texts, while matching uses the cleaned key.
            changes.Add(new DtChange { Part = l.Part, Code = l.Code, Name = l.Name, Unit = l.Unit, Old = old, New = q, Kind = kind });
        }
        if (prev != null)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, double> kv in prev)
            {
                if (!seen.Contains(kv.Key))
                {
                    // Dropped lines are rebuilt from the key, which DtClean guarantees has four
                    // tab-separated parts.
                    string[] f = kv.Key.Split('\t');
                    changes.Add(new DtChange { Part = f[0], Code = f[1], Name = f[2], Unit = f[3], Old = kv.Value, New = 0, Kind = 3 });
                }
            }
        }
        return changes;
    }

    /// <summary>
    /// Captures the rows produced by DnSheet.Boq and turns each priced row into a DtLine appended
    /// to lines, returning how many were added.
    /// </summary>
    static int DnEstimate(ScriptCtx c, PelroroMuc.Table tab, List<TorvoLia.DtLine> lines)
    {
        var rows = new List<string[]>();
        // RowsOut is reset in finally, even when Boq throws.
        DnSheet.RowsOut = rows;
        // A failing takeoff contributes no rows at all rather than a partial list.
        try { DnSheet.Boq(new DnCtx(c.Ed), new XY()); }
        catch { rows.Clear(); }
        finally { DnSheet.RowsOut = null; }
        string part = "ĐIỆN NƯỚC";
        int dnCount = 0;
        foreach (var f in rows)
        {
            if (f.Length < 6) continue;
            // A row with an empty first column is a heading that names the part for the rows below
            // it. A numbering prefix such as "2. " within the first four characters is stripped,
            // so "2. ĐƯỜNG ỐNG" becomes "ĐIỆN NƯỚC — ĐƯỜNG ỐNG".
            if (f[0] == "") // đề mục: "KHU VỰC <tên>" / "ĐƯỜNG ỐNG"
            {
                string h = f[1].Trim();
                int dot = h.IndexOf(". ");
                part = "ĐIỆN NƯỚC — " + (dot >= 0 && dot < 4 ? h.Substring(dot + 2) : h);
                continue;
            }
            // Dots are read as thousands separators and commas as the decimal point, so "1.234,5"
            // parses as 1234.5. Zero, negative or unparsable quantities are skipped.
            if (!double.TryParse(f[4].Replace(".", "").Replace(',', '.'),
                NumberStyles.Float, KIC, out double q) || q <= 0) continue;
            string name = f[1] + (string.IsNullOrWhiteSpace(f[2]) ? "" : " " + f[2]);
            // The code comes from the first table row with a "DN:" key whose remaining text occurs
            // in the item name, ignoring case. Unmatched items get an empty code and are not added
            // to the missing list.
            var hit = tab.Rows.FirstOrDefault(x => x.Key.StartsWith("DN:", StringComparison.OrdinalIgnoreCase)
                && name.ToLower(CultureInfo.CurrentCulture).Contains(x.Key.Substring(3).Trim().ToLower(CultureInfo.CurrentCulture)));
            var l = new TorvoLia.DtLine { Part = part, Code = hit != null ? hit.Code : "", Name = name, Unit = f[3], K = 1 };
            l.Det.Add(new TorvoLia.DtDet { Name = string.IsNullOrWhiteSpace(f[5]) ? "đo trên bản vẽ điện nước" : f[5], Q = q });
            lines.Add(l);
            dnCount++;
        }
        return dnCount;
    }

    /// <summary>DUTOAN: lập dự toán xây lắp cho TOÀN công trình — quét bản vẽ kết cấu (theo tầng
    /// hoặc tất cả) ra công tác từ cấu kiện + hạng mục kiến trúc + hạng mục điện nước, rồi so khối
    /// lượng với lần xuất trước (bản vẽ nhớ mốc trong XRECORD LORLEFEN_DUTOAN): công việc nào đổi khối
    /// lượng được nêu ra.</summary>
    static IEnumerable<Ask> DuToanAll(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        // The by-storey prompt appears only when some storey has a region; otherwise the whole
        // model is scanned.
        var sts = Storeys.Get(prj).Where(t2 => t2.HasRegion).ToList();
        bool byStorey = false;
        if (sts.Count > 0)
        {
            yield return c.Key("kết cấu [T = theo tầng / A = tất cả]", "T A", "T");
            byStorey = !c.R.Is("A");
        }
        // The baseline is loaded before the prompt so its export time can be shown in it.
        var prev = DtSnapLoad(c.Doc);
        yield return c.Key("[X = xuất Excel + ghi mốc so sánh / S = chỉ so sánh với lần xuất trước"
            + (prev != null ? " (" + prev.Item1 + ")" : "") + "]", "X S", "X");
        bool xlsx = !c.R.Is("S");
        var tab = PelroroMuc.Load();
        var lines = new List<TorvoLia.DtLine>();
        var miss = new HashSet<string>();
        // EstimateCollect fills lines and miss; its returned text, when not null, is appended to
        // the final messages.
        string note = EstimateCollect(c, prj, sts, byStorey, true, tab, lines, miss);
        int dnCount = DnEstimate(c, tab, lines);
        if (lines.Count == 0)
        {
            c.Note("Chưa có khối lượng nào: chưa đặt cấu kiện kết cấu, chưa gán thông tin kiến trúc (GCAO, TSON…), chưa có bản vẽ điện nước." + (note != null ? " " + note : ""));
            yield break;
        }
        // A null baseline makes DtDiff mark every line as unchanged.
        var diff = DtDiff(lines, prev?.Item2);
        int nOld = diff.Count(d => d.Kind == 2), nNew = diff.Count(d => d.Kind == 1), nGone = diff.Count(d => d.Kind == 3);
        string summary = prev == null ? "lần xuất đầu tiên (chưa có mốc so sánh)"
            : "so với lần xuất " + prev.Item1 + ": " + nOld + " công việc đổi khối lượng, " + nNew + " mới, " + nGone + " đã bỏ";
        // Parts are told apart by their name prefix; the electrical count comes from DnEstimate.
        string parts = "kết cấu " + lines.Count(l => !l.Part.StartsWith("KIẾN TRÚC") && !l.Part.StartsWith("ĐIỆN NƯỚC"))
            + ", kiến trúc " + lines.Count(l => l.Part.StartsWith("KIẾN TRÚC")) + ", điện nước " + dnCount;
        // The change report is shown in both modes, before any file is written.
        c.Report("Dự toán — thay đổi", DtReport(diff, prev?.Item1, lines.Count, parts));
        if (!xlsx)
        {
            c.Note(lines.Count + " công việc (" + parts + "); " + summary + ".");
            yield break;
        }
        string dst = KcSaveXlsx(prj, Cmds.SafeFile(Ctx.GS("name")) + "_DuToanCongTrinh.xlsx",
            "Lưu dự toán toàn công trình", null);
        // A null path from KcSaveXlsx ends the command without writing or saving a baseline.
        if (dst == null) yield break;
        // The same timestamp goes into the spreadsheet and the baseline header, so the next
        // comparison names this export.
        string when = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", KIC);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            DtWrite(dst, lines, diff, Ctx.GS("name"), prev?.Item1, when);
        }
        catch (Exception e)
        {
            c.Note("Không ghi được file: " + e.Message + ". File có đang mở trong Excel không?");
            yield break;
        }
        // The baseline is replaced only after the file is written, so a failed write keeps the
        // previous baseline. SetModified marks the drawing so the new record is kept when it is
        // saved.
        DtSnapSave(c.Doc, lines, when);
        c.Ed.SetModified();
        // Remembers the output folder in the project settings.
        prj.S["xlDir"] = Path.GetDirectoryName(dst);
        c.Note("Đã xuất " + lines.Count + " công việc (" + parts + "): " + dst
            + " — " + summary + "." + (note != null ? " " + note : "")
            + (miss.Count > 0 ? " Chưa có mã trong bảng (MADM): " + string.Join(", ", miss) + "." : "")
            + " Lưu bản vẽ để giữ mốc so sánh.");
        KcOpenFile(dst);
    }

    /// <summary>Tóm tắt thay đổi so với lần xuất trước (hộp "Thay đổi").</summary>
    static string DtReport(System.Collections.Generic.List<DtChange> diff, string prevWhen, int n, string parts)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("DỰ TOÁN TOÀN CÔNG TRÌNH — " + n + " công việc (" + parts + ")");
        if (prevWhen == null)
        {
            sb.AppendLine("Lần xuất đầu tiên: chưa có mốc so sánh. Xuất Excel (X) để ghi mốc; lần sau DUTOAN sẽ chỉ ra công việc đổi khối lượng.");
            return sb.ToString();
        }
        sb.AppendLine("So với lần xuất " + prevWhen + ":");
        // Only new, changed and dropped lines are listed, grouped by part in order of first
        // appearance.
        var ch = diff.Where(d => d.Kind != 0).ToList();
        if (ch.Count == 0)
        {
            sb.AppendLine("  Không có công việc nào đổi khối lượng.");
            return sb.ToString();
        }
        foreach (var grp in ch.GroupBy(d => d.Part))
        {
            sb.AppendLine();
            sb.AppendLine(grp.Key);
            foreach (var d in grp)
            {
                string tag = d.Kind == 1 ? "MỚI " : d.Kind == 3 ? "BỎ  " : "ĐỔI ";
                // For 200 → 250 this prints "+50 (+25.0 %)". The percentage appears only for
                // changed lines with a nonzero old value, so it never divides by zero.
                sb.AppendLine("  " + tag + (string.IsNullOrEmpty(d.Code) ? "" : d.Code + " ")
                    + d.Name + " (" + d.Unit + "): " + DtNum(d.Old) + " → " + DtNum(d.New)
                    + " (" + ((d.New - d.Old) >= 0 ? "+" : "") + DtNum(d.New - d.Old)
                    + (d.Kind == 2 && Math.Abs(d.Old) > 1e-9 ? ", " + ((d.New - d.Old) / d.Old * 100).ToString("+0.0;-0.0", KIC) + " %" : "") + ")");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros, with digit grouping taken from KIC.
    /// </summary>
    static string DtNum(double v) => Math.Round(v, 4).ToString("#,0.####", KIC);
}
