/*
 * Turns rebar cutting results into an Excel workbook. Write builds a caption from the project
 * name, the part code, the selection flag and the stock bar length. It then saves a summary sheet
 * followed by one cutting-pattern sheet per result. SummarySheet writes one row per diameter,
 * using formulas Excel can recalculate, each paired with the value already computed in C#, and
 * ends with a totals row. PatternSheets lists every pattern of a diameter with how many bars use
 * it and the length used and left over.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public class CutCmds
    {
        // =============================================================================
        //  Xuất Excel: bảng tổng hợp (1 dòng/D) + 1 sheet mẫu cắt cho mỗi D
        // =============================================================================
        internal static void Write(string file, List<CutResult> res, int stock, string part, bool sel)
        {
            // Any part code other than TatCa, Mong or Dam falls through to the body label.
            string obj = Ctx.GS("name") + " — "
                + (part == "TatCa" ? "móng, dầm, phần thân" : part == "Mong" ? "phần móng" : part == "Dam" ? "phần dầm" : "phần thân")
                + (sel ? " (vùng chọn)" : "") + " — cây thép " + stock + " mm";
            var sheets = new List<XSheet>();
            sheets.Add(SummarySheet(res, stock, obj));
            sheets.AddRange(PatternSheets(res, stock, obj));
            Xlsx.Save(file, null, sheets.ToArray());
        }

        internal static XSheet SummarySheet(List<CutResult> res, int stock, string name)
        {
            var s = new XSheet { Name = "Tổng hợp", Cols = new double[] { 8, 16, 12, 16, 12, 16, 16, 14 }, Freeze = 4 };
            int r1 = s.Add(new XC[] { Xlsx.V("", 6) }); s.Merges.Add("A" + r1 + ":H" + r1);
            var t = s.Add(new XC[] { Xlsx.V("Công trình: " + name, 13) }); s.Merges.Add("A" + t + ":H" + t);
            s.Add(Array.Empty<XC>());
            var head = new[] { "Ø (mm)", "Chiều dài cần (m)", "Số cây", "Chiều dài mua (m)", "Hao hụt (%)",
                               "KL cần (kg)", "KL mua (kg)", "Đoạn thừa ≥ 1 m" }.Select(v => Xlsx.V(v, 2)).ToArray();
            s.Add(head);
            // d0 is taken before the loop and d1 after it, so the totals row sums exactly the data
            // rows.
            int d0 = s.Next;
            foreach (var x in res)
            {
                int r2 = s.Next;
                double kgm = Calc.Kgm(x.D);
                // Buy length is bar count times stock length in metres, printed with
                // InvariantCulture so the formula keeps a dot decimal. Waste is guarded by IF
                // against a zero buy length. Example: 10 bars of 11700 mm give 117 m; with 110 m
                // needed, waste is 7/117×100 ≈ 5.98 %.
                s.Add(new XC[] { Xlsx.V(x.D, 5), Xlsx.V(x.Need / 1000.0, 4), Xlsx.V(x.Bars, 5),
                    Xlsx.Fm("C" + r2 + "*" + (stock / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture), x.Buy / 1000.0, 4),
                    Xlsx.Fm("IF(D" + r2 + ">0,(D" + r2 + "-B" + r2 + ")/D" + r2 + "*100,0)", x.Waste * 100, 4),
                    Xlsx.Fm("B" + r2 + "*0.00617*A" + r2 + "^2", x.Need / 1000.0 * kgm, 4),
                    Xlsx.Fm("D" + r2 + "*0.00617*A" + r2 + "^2", x.Buy / 1000.0 * kgm, 4),
                    Xlsx.V(x.Remnants.Count, 5) });
            }
            int d1 = s.Last;
            // The waste and remnant columns get only a styled empty cell, since their figures are
            // not summed.
            s.Add(new XC[] { Xlsx.V("", 14), Xlsx.Fm("SUM(B" + d0 + ":B" + d1 + ")", res.Sum(r => r.Need) / 1000.0, 11),
                Xlsx.Fm("SUM(C" + d0 + ":C" + d1 + ")", res.Sum(r => r.Bars), 11),
                Xlsx.Fm("SUM(D" + d0 + ":D" + d1 + ")", res.Sum(r => r.Buy) / 1000.0, 11), new XC { S = 7 },
                Xlsx.Fm("SUM(F" + d0 + ":F" + d1 + ")", res.Sum(r => r.Need / 1000.0 * Calc.Kgm(r.D)), 11),
                Xlsx.Fm("SUM(G" + d0 + ":G" + d1 + ")", res.Sum(r => r.Buy / 1000.0 * Calc.Kgm(r.D)), 11), new XC { S = 7 } });
            s.Add(Array.Empty<XC>());
            s.Add(new XC[] { Xlsx.V("", 9) });
            return s;
        }

        internal static List<XSheet> PatternSheets(List<CutResult> res, int stock, string name)
        {
            var list = new List<XSheet>();
            foreach (var x in res)
            {
                var s = new XSheet { Name = "Ø" + x.D, Cols = new double[] { 6, 9, 90, 11, 11 }, Freeze = 4 };
                int r0 = s.Add(new XC[] { Xlsx.V("MẪU CẮT THÉP Ø" + x.D + " — " + x.Bars + " cây " + stock + " mm, hao hụt " + (x.Waste * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " %", 6) });
                s.Merges.Add("A" + r0 + ":E" + r0);
                int r1 = s.Add(new XC[] { Xlsx.V("Công trình: " + name, 13) }); s.Merges.Add("A" + r1 + ":E" + r1);
                s.Add(Array.Empty<XC>());
                s.Add(new[] { "STT", "Số cây", "Các đoạn cắt từ một cây: chiều dài mm (cấu kiện-số hiệu) × số đoạn", "Dùng (mm)", "Thừa (mm)" }
                    .Select(v => Xlsx.V(v, 2)).ToArray());
                int i = 0;
                // Rows are numbered from 1; the leftover is stock minus the pattern's used length,
                // per bar.
                foreach (var p in x.Patterns)
                    s.Add(new XC[] { Xlsx.V(++i, 5), Xlsx.V(p.Count, 5), Xlsx.V(CutOpt.Describe(p), 1),
                        Xlsx.V(p.Used, 5), Xlsx.V(stock - p.Used, 5) });
                list.Add(s);
            }
            return list;
        }
    }
}
