/*
 * Storey data lives in the project's string settings under one key, as '~'-separated records whose
 * fields are ';'-separated. Get parses that text into Storey objects sorted by elevation, and Set
 * writes them back in the same order, so a list survives a round trip. At and Height work on such
 * a sorted list: At finds the storey whose region holds a point, and Height gives the difference
 * to the next elevation. Sample builds a default list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // Tầng: cao độ, vùng cột/vách và gốc tọa độ riêng.
    public class Storey
    {
        public string Name = "";
        public double Elev;          // z (m)
        public bool HasRegion;
        public double X0, Y0, X1, Y1; // vùng cột/vách (mm)
        public double Ox, Oy;        // gốc toạ độ riêng (mm)
        public bool Arch;

        public bool Contains(double x, double y)
        { return HasRegion && x >= X0 - 1 && x <= X1 + 1 && y >= Y0 - 1 && y <= Y1 + 1; }

        /// <summary>
        /// All fields are value types or strings, so the shallow copy shares no mutable state.
        /// </summary>
        public Storey Clone() { return (Storey)MemberwiseClone(); }
    }

    public static class Storeys
    {
        const string Key = "tangs";
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        static string N(double v) { return v.ToString("0.####", IC); }
        static string Clean(string s) { return (s ?? "").Replace("~", "-").Replace(";", ",").Replace("|", "/").Trim(); }
        // "Tên;cao độ[;x0;y0;x1;y1;ox;oy][;A]~…"
        public static List<Storey> Get(Project prj)
        {
            var list = new List<Storey>();
            string s;
            if (prj == null || !prj.S.TryGetValue(Key, out s) || string.IsNullOrWhiteSpace(s)) return list;
            foreach (string p in s.Split('~'))
            {
                string[] f = p.Split(';');
                // Records with fewer than two fields or a blank name are dropped.
                if (f.Length < 2 || f[0].Trim() == "") continue;
                var t = new Storey { Name = f[0].Trim() };
                // An unparsable elevation leaves Elev at 0.
                double v; double.TryParse(f[1], NumberStyles.Float, IC, out v); t.Elev = v;
                if (f.Length >= 8)
                {
                    var nums = f.Skip(2).Take(6).Select(x => { double d; return double.TryParse(x, NumberStyles.Float, IC, out d) ? (double?)d : null; }).ToArray();
                    // The region and origin are set only when all six fields parse; otherwise
                    // HasRegion stays false.
                    if (nums.All(x => x != null)) { t.HasRegion = true; t.X0 = nums[0].Value; t.Y0 = nums[1].Value; t.X1 = nums[2].Value; t.Y1 = nums[3].Value; t.Ox = nums[4].Value; t.Oy = nums[5].Value; }
                }
                if (f.Length >= 9 && f[8].Trim() == "A") t.Arch = true;
                list.Add(t);
            }
            // Sorting ascending makes index i + 1 the storey above i, which Height relies on.
            return list.OrderBy(t => t.Elev).ToList();
        }
        public static void Set(Project prj, IEnumerable<Storey> list)
        {
            // When Arch is set without a region, six empty fields keep "A" at index 8. For
            // example, "Mái;10.2;;;;;;;A" reads back with Arch set and no region, because the
            // empty fields fail to parse. N keeps at most four decimals, so values are rounded on
            // save.
            prj.S[Key] = string.Join("~", list.OrderBy(t => t.Elev).Select(t =>
                Clean(t.Name) + ";" + N(t.Elev) + (t.HasRegion ? ";" + string.Join(";", new[] { t.X0, t.Y0, t.X1, t.Y1, t.Ox, t.Oy }.Select(N)) : t.Arch ? ";;;;;;" : "") + (t.Arch ? ";A" : "")).ToArray());
        }
        public static Storey At(List<Storey> list, double x, double y)
        {
            return list.FirstOrDefault(t => t.Contains(x, y));
        }
        public static double Height(List<Storey> list, int i)
        {
            // The top storey gets 0. For example, elevations 0 and 3.6 give Height(list, 0) = 3.6.
            return i + 1 < list.Count ? list[i + 1].Elev - list[i].Elev : 0;  // tang tren
        }
        public static string Title(Storey t) { return "MẶT BẰNG KẾT CẤU " + t.Name.ToUpper(CultureInfo.CurrentCulture) + " (" + TorvoLia.Dwg.FmtElev(t.Elev) + ")"; }
        // Nha mau: mong + Tang 1 + (floors-1) tang + mai
        public static List<Storey> Sample(int floors, double h1, double h)
        {
            var list = new List<Storey> { new Storey { Name = "Móng", Elev = -1.5 }, new Storey { Name = "Tầng 1", Elev = 0 } };
            double z = h1;
            // For floors = 3, h1 = 3.6 and h = 3.3 this gives Tầng 2 at 3.6, Tầng 3 at 6.9 and Mái
            // at 10.2. With floors below 2 the loop is skipped and Mái sits at h1.
            for (int i = 2; i <= floors; i++) { list.Add(new Storey { Name = "Tầng " + i, Elev = z }); z += h; }
            list.Add(new Storey { Name = "Mái", Elev = z });
            return list;
        }
    }
}
