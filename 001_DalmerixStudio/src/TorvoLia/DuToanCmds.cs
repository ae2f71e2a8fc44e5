/*
 * Builds a bill of quantities and writes it to a three-sheet workbook. Add looks each quantity
 * detail up in a PelroroMuc table by key and tier, files it under a line shared by part, code,
 * name and unit, and notes keys without a match. Write lays out the detailed sheet grouped by
 * part, where each line's total is a formula over its own detail rows. It follows that with a
 * summary per code and a summary per part, both holding plain rounded numbers. Prod multiplies a
 * detail's count and dimensions so Write can tell whether the detail's quantity is their product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace TorvoLia
{
    public class DuToanCmds
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // ============================================================
        //  DỰ TOÁN TỪ KL
        //  Diễn giải KL: số cấu kiện × dài × rộng × cao.
        //  Khớp với khối lượng thì tự nhân bằng công thức, không thì ghi số.
        // ============================================================

        public class KlRec
        {
            public string Src;
            public string Part;
            public string Key;
            public double Elev;
            public DtDet Det;
        }

        /// <summary>
        /// Null becomes empty and tabs and line breaks become spaces, so the text stays on one
        /// line.
        /// </summary>
        internal static string F(string s) { return (s ?? "").Replace("\t", " ").Replace("\n", " "); }

        internal static void Add(List<DtLine> lines, PelroroMuc.Table tab, string part, string key, int tier,
                                 HashSet<string> miss, DtDet det)
        {
            if (Math.Abs(det.Q) < 1e-9) return;              // khối lượng bằng 0 thì khỏi nhập
            var row = PelroroMuc.Find(tab, key, tier);
            // An unmatched key is still added: it becomes the line name with empty code and unit
            // and factor 1, so all details with the same missing key merge into one line. The set
            // keeps each missing key once.
            if (row == null) miss.Add(key);
            var code = row != null ? row.Code : "";
            var name = row != null ? row.Name : key;
            var unit = row != null ? row.Unit : "";
            // Lines are matched on all four fields with a linear search, so a code reused in
            // another part starts a new line.
            var ln = lines.FirstOrDefault(l => l.Part == part && l.Code == code && l.Name == name && l.Unit == unit);
            if (ln == null) { ln = new DtLine { Part = part, Code = code, Name = name, Unit = unit, K = row != null ? row.K : 1.0 }; lines.Add(ln); }
            ln.Det.Add(det);
        }

        internal static void Write(string file, List<DtLine> lines, string prjName = null)
        {
            if (prjName == null) prjName = Ctx.GS("name");
            var sh = new XSheet { Name = "Tiên lượng",
                Cols = new double[] { 6, 13, 60, 8, 8, 9, 9, 9, 11, 12 }, Freeze = 5 };
            int r;
            r = sh.Add(new XC[] { Xlsx.V("", 6) });
            sh.Merges.Add("A" + r + ":J" + r);
            r = sh.Add(new XC[] { Xlsx.V("Công trình: " + prjName + " — xuất lúc " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), 13) });
            sh.Merges.Add("A" + r + ":J" + r);
            sh.Add(new XC[] { Xlsx.V("", 9) });
            sh.Add(new[] { "STT", "Mã hiệu", "Nội dung công việc / diễn giải", "Đơn vị", "Số CK", "Dài (m)", "Rộng (m)", "Cao (m)", "KL diễn giải", "Khối lượng" }
                .Select(v => Xlsx.V(v, 2)).ToArray());
            int stt = 0;
            foreach (var grp in lines.GroupBy(l => l.Part))
            {
                int g = sh.Add(Xlsx.Row(Xlsx.V("", 7), Xlsx.V(grp.Key, 7), Xlsx.Fill(8, 7)));
                sh.Merges.Add("B" + g + ":J" + g);
                foreach (var l in grp)
                {
                    int p0 = sh.Next;
                    // The line row is p0 and its details are added right after it, so they occupy
                    // p0+1 to p0+Det.Count. The range is fixed before those rows exist and relies
                    // on the inner loop adding them in order. Example: a line at row 8 with 3
                    // details sums I9:I11.
                    int f = p0 + 1, t = p0 + l.Det.Count;
                    // K is appended only when it differs from 1, written with the round-trip
                    // format and invariant culture to keep full precision and a dot decimal, e.g.
                    // ROUND(SUM(I9:I11)*1.05,4).
                    string sum = "ROUND(SUM(I" + f + ":I" + t + ")" + (Math.Abs(l.K - 1.0) > 1e-12 ? "*" + l.K.ToString("R", IC) : "") + ",4)";
                    sh.Add(new XC[] { Xlsx.V(++stt, 5), Xlsx.V(l.Code, 10), Xlsx.V(l.Name, 1), Xlsx.V(l.Unit, 10),
                                      Xlsx.V(null, 1), Xlsx.V(null, 1), Xlsx.V(null, 1), Xlsx.V(null, 1), Xlsx.V(null, 1),
                                      Xlsx.Fm(sum, Math.Round(l.Q, 4), 8) });
                    foreach (var d in l.Det)
                    {
                        int rr = sh.Next;
                        bool hasDim = d.D != null || d.R != null || d.C != null;
                        // A PRODUCT formula is used only when at least one dimension is set and N
                        // times the dimensions matches Q within a relative tolerance of 1e-6
                        // (absolute below 1); otherwise Q is written as a number. PRODUCT skips
                        // empty cells just as Prod skips nulls: N=2, D=3, R=0.5 and no height give
                        // 3.
                        bool autoSum = hasDim && Math.Abs(Prod(d) - d.Q) < 1e-6 * Math.Max(1, Math.Abs(d.Q));
                        sh.Add(new XC[] { Xlsx.V(null, 1), Xlsx.V(null, 1), Xlsx.V("   " + d.Name, 1), Xlsx.V(null, 1),
                                          Xlsx.V(d.N != null ? (object)d.N.Value : null, 4),
                                          Xlsx.V(d.D != null ? (object)d.D.Value : null, 3),
                                          Xlsx.V(d.R != null ? (object)d.R.Value : null, 3),
                                          Xlsx.V(d.C != null ? (object)d.C.Value : null, 3),
                                          autoSum ? Xlsx.Fm("PRODUCT(E" + rr + ":H" + rr + ")", d.Q, 3)
                                                  : Xlsx.V(d.Q, 3),
                                          Xlsx.V(null, 1) });
                    }
                }
            }
            sh.Add(Array.Empty<XC>());
            sh.Add(new XC[] { Xlsx.V("", 9) });
            // --- sheet 2: tổng hợp theo mã ---
            var s2 = new XSheet { Name = "Tổng hợp theo mã",
                Cols = new double[] { 6, 13, 64, 9, 13, 30 }, Freeze = 4 };
            int t0 = s2.Add(new XC[] { Xlsx.V("", 6) });
            s2.Merges.Add("A" + t0 + ":F" + t0);
            int t1 = s2.Add(new XC[] { Xlsx.V("Công trình: " + prjName, 13) });
            s2.Merges.Add("A" + t1 + ":F" + t1);
            s2.Add(Array.Empty<XC>());
            s2.Add(new[] { "STT", "Mã hiệu", "Nội dung công việc", "Đơn vị", "Khối lượng", "Gồm" }
                .Select(v => Xlsx.V(v, 2)).ToArray());
            int s2Stt = 0;
            // Lines of different parts that share code, name and unit are merged, and the last
            // column lists those parts once each.
            foreach (var g in lines.GroupBy(l => l.Code + "|" + l.Name + "|" + l.Unit))
            {
                var first = g.First();
                s2.Add(new XC[] { Xlsx.V(++s2Stt, 5), Xlsx.V(first.Code, 10), Xlsx.V(first.Name, 1),
                                  Xlsx.V(first.Unit, 10), Xlsx.V(Math.Round(g.Sum(l => l.Q), 4), 3),
                                  Xlsx.V(string.Join("; ", g.Select(l => l.Part).Distinct()), 1) });
            }
            // --- sheet 3: tổng hợp theo phần ---
            var s3 = new XSheet { Name = "Tổng hợp theo phần",
                Cols = new double[] { 6, 13, 64, 9, 13 }, Freeze = 4 };
            int u0 = s3.Add(new XC[] { Xlsx.V("", 6) });
            s3.Merges.Add("A" + u0 + ":E" + u0);
            int u1 = s3.Add(new XC[] { Xlsx.V("Công trình: " + prjName, 13) });
            s3.Merges.Add("A" + u1 + ":E" + u1);
            s3.Add(Array.Empty<XC>());
            s3.Add(new[] { "STT", "Mã hiệu", "Nội dung công việc", "Đơn vị", "Khối lượng" }
                .Select(v => Xlsx.V(v, 2)).ToArray());
            foreach (var g in lines.GroupBy(l => l.Part))
            {
                int gr = s3.Add(Xlsx.Row(Xlsx.V("", 7), Xlsx.V(g.Key, 7), Xlsx.Fill(3, 7)));
                s3.Merges.Add("B" + gr + ":E" + gr);
                // Numbering restarts at 1 inside every part.
                int sn = 0;
                foreach (var l in g)
                    s3.Add(new XC[] { Xlsx.V(++sn, 5), Xlsx.V(l.Code, 10), Xlsx.V(l.Name, 1),
                                      Xlsx.V(l.Unit, 10), Xlsx.V(Math.Round(l.Q, 4), 3) });
            }
            Xlsx.Save(file, null, sh, s2, s3);
        }
        static double Prod(DtDet d)
        {
            // A missing count counts as 1, and missing dimensions are left out of the product.
            double p = d.N ?? 1;
            foreach (var v in new double?[] { d.D, d.R, d.C }) if (v != null) p *= v.Value;
            return p;
        }
    }
}
