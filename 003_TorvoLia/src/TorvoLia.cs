using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // ====== MODEL ======

    // Một thông số trong form
    public class Fld
    {
        public string K;            // khóa tham số
        public string L, U;         // nhãn, đơn vị
        public string T;            // loại
        public double[] OV;         // giá trị sổ xuống (null = tự do)
        public string[] OL;         // nhãn theo giá trị
        public Fld(string k, string l, string u, string t) { K = k; L = l; U = u; T = t; }
        public Fld Opt(double[] v, params string[] l) { OV = v; OL = l; return this; }
    }

    // Một nhóm thông số trong form
    public class Grp
    {
        public string Name;
        public Fld[] F;
        public Grp(string n, params Fld[] f) { Name = n; F = f; }
    }

    // Một cấu kiện trong dự án, giữ nguyên thông số đã nhập
    public class Mong
    {
        public string Id;
        public string Type;                            // móng | sàn | ...
        public string Name;                            // tên thể hiện
        public string OrigName;                        // tên gốc trong bản vẽ, chỉ để hiển thị
        public int Qty = 1;                            // số lượng cấu kiện này trong dự án
        public Dictionary<string, double> P = new();   // thông số
        public Dictionary<string, string> T = new();   // thông số dạng văn bản

        public string TS(string k) { return T.TryGetValue(k, out var v) ? v : ""; }

        // Số lượng tự động theo số vị trí đã đặt, hoặc theo Qty nhập tay.
        public bool QtyAuto { get => !P.TryGetValue("_qa", out var a) || a > 0; set => P["_qa"] = value ? 1 : 0; }  // chưa có khóa = tự động
        /// <summary>
        /// With auto quantity on and at least one placed position, the placed count wins; e.g. Qty
        /// 3, placed 5 gives 5, placed 0 gives 3.
        /// </summary>
        public int CountFor(int placed) => !QtyAuto || placed <= 0 ? Qty : placed;

        // Lấy thông số theo khóa, không có thì 0
        public double V(string k) { return P.TryGetValue(k, out double v) ? v : 0; }

        public Mong Clone()
        {
            // The copy gets a new 10-character Id so it does not collide with the source; OrigName
            // is not copied.
            var m = new Mong { Id = Guid.NewGuid().ToString("N")[..10], Type = Type, Name = Name, Qty = Qty };
            foreach (var kv in P) m.P[kv.Key] = kv.Value;
            foreach (var kv in T) m.T[kv.Key] = kv.Value;
            return m;
        }
    }

    public class Project
    {
        public Dictionary<string, double> N = new();   // thông số chung đã lưu
        public Dictionary<string, string> S = new();
        public List<Mong> Items = new();
        public string Sel;                             // cấu kiện đang được chọn
        public string GridX = "3600 4200 3600 3600";   // khoảng cách lưới trục theo X
        public string GridY = "4500 4500";             // khoảng cách lưới trục theo Y
        public double OriginX, OriginY;                // vị trí chân cột (1,1)
        public bool HasOrigin;                         // đã xác định hay chưa

        /// <summary>
        /// Falls back to the first item when Sel is null or names a removed item; null only when
        /// Items is empty.
        /// </summary>
        public Mong Current => Items.FirstOrDefault(i => i.Id == Sel) ?? Items.FirstOrDefault();
        /// <summary>
        /// The match ignores case, so M1 and m1 count as the same name.
        /// </summary>
        public Mong Find(string name) => Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public static Mong NewItem(string type, string name)
        {
            var m = new Mong { Id = Guid.NewGuid().ToString("N")[..10], Type = type, Name = name, Qty = 1 };
            foreach (var kv in Defs.Def(type)) m.P[kv.Key] = kv.Value;
            foreach (var kv in Defs.DefT(type)) m.T[kv.Key] = kv.Value;
            Calc.SyncSpans(m);
            return m;
        }

        public string NextName(string type)
        {
            // Throws KeyNotFoundException for a type without a prefix.
            string pre = Defs.Prefix[type];
            int max = 0;
            foreach (var i in Items)
                if (i.Name.StartsWith(pre, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(i.Name.Substring(pre.Length), out int n) && n > max) max = n;
            return pre + (max + 1);
        }

        public static Project Blank()
        {
            var p = new Project();
            foreach (var kv in Defs.ProjectN) p.N[kv.Key] = kv.Value;
            foreach (var kv in Defs.ProjectS) p.S[kv.Key] = kv.Value;
            // A new project is already in the TCVN form, so Parse never migrates it.
            p.N["tcvn18"] = 1;  // tệp tạo mới dùng kiểu chiều dài neo TCVN
            return p;
        }

        /// <summary>
        /// "R" with the invariant culture gives a round-trippable number with "." as decimal point,
        /// matching the InvariantCulture parse in Parse.
        /// </summary>
        static string Inv(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// "|" separates fields and each line is one record, so these characters are replaced
        /// before saving; the change is not undone on reading.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " "); }

        public List<string> Serialize()
        {
            // Mỗi dòng bắt đầu bằng một loại: V phiên bản, N thông số, S văn bản, I cấu kiện
            var lines = new List<string> { "V|1" };
            foreach (var kv in N) lines.Add("N|" + kv.Key + "|" + Inv(kv.Value));
            foreach (var kv in S) lines.Add("S|" + kv.Key + "|" + Clean(kv.Value));
            lines.Add("GX|" + Clean(GridX));
            lines.Add("GY|" + Clean(GridY));
            if (HasOrigin) lines.Add("GO|" + Inv(OriginX) + "|" + Inv(OriginY));  // vị trí chân cột (1,1)
            if (Sel != null) lines.Add("SEL|" + Sel);
            foreach (var g in Items)
                lines.Add("I|" + g.Id + "|" + g.Type + "|" + Clean(g.Name) + "|" + g.Qty + "|" +
                    string.Join(";", g.P.Select(kv => kv.Key + "=" + Inv(kv.Value))) + "|" +
                    string.Join(";", g.T.Select(kv => kv.Key + "=" + Clean(kv.Value).Replace(";", " ").Replace("=", " "))));
            return lines;
        }

        // Đưa giá trị hệ thống cũ sang kiểu chiều dài neo TCVN (1), chỉ khi vẫn giữ giá mặc định cũ.
        static void MigrateTcvn(Project p)
        {
            // Only values still equal to the old default are replaced; a value the user changed,
            // or a missing key, is left as it is.
            void M(string k, double oldV, double newV) { if (p.N.TryGetValue(k, out var v) && Math.Abs(v - oldV) < 1e-9) p.N[k] = newV; }
            M("kLap", 40, 0); M("kLapD", 40, 0); M("c", 25, 40);
            foreach (var it in p.Items)
            {
                void F(string k, double oldV, double newV) { if (it.P.TryGetValue(k, out var v) && Math.Abs(v - oldV) < 1e-9) it.P[k] = newV; }
                // The old default differs per type, so each type gets its own replacement value.
                if (it.Type == "san" || it.Type == "thang") F("a", 15, 20);
                if (it.Type == "ovang") F("a", 15, 30);
                if (it.Type == "giang") F("neo", 400, 0);
                if (it.Type == "dam" || it.Type == "bang") F("neo", 300, 0);
            }
            p.N["tcvn18"] = 1;
        }

        // Đọc lại từ các dòng đã lưu
        public static Project Parse(IEnumerable<string> lines)
        {
            var p = Blank();
            bool hasVersion = false;
            foreach (var line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                var parts = line.Split('|');
                switch (parts[0])
                {
                    case "N":
                        if (parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double nv))
                            p.N[parts[1]] = nv;
                        // The key alone marks a new-style file, even when its value fails to
                        // parse, so such a file is never migrated.
                        if (parts.Length > 1 && parts[1] == "tcvn18") hasVersion = true;
                        break;
                    case "S":
                        if (parts.Length > 2) p.S[parts[1]] = parts[2];
                        break;
                    case "GX":
                        if (parts.Length > 1) p.GridX = parts[1];
                        break;
                    case "GY":
                        if (parts.Length > 1) p.GridY = parts[1];
                        break;
                    case "GO":
                        if (parts.Length > 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double gox)
                            && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double goy))
                        {
                            p.OriginX = gox; p.OriginY = goy; p.HasOrigin = true;
                        }
                        break;
                    case "SEL":
                        if (parts.Length > 1) p.Sel = parts[1];
                        break;
                    case "I":
                        // Tên giữ nguyên như đã lưu
                        if (parts.Length >= 6 && Defs.Prefix.ContainsKey(parts[2]))
                        {
                            // NewItem seeds the type defaults first, so keys absent from an older
                            // file keep their defaults and stored values override them.
                            var m = NewItem(parts[2], parts[3]);
                            m.Id = parts[1];
                            if (int.TryParse(parts[4], out int q)) m.Qty = q;
                            // Entries without "=", or whose number does not parse, are skipped; an
                            // empty field gives one empty entry and adds nothing.
                            foreach (var kv in parts[5].Split(';'))
                            {
                                int n = kv.IndexOf('=');
                                if (n > 0 && double.TryParse(kv.Substring(n + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                                    m.P[kv.Substring(0, n)] = v;
                            }
                            // Cấu kiện thang của dự án cũ chưa có thông số loai thì giữ kiểu cũ
                            if (m.Type == "thang" && !parts[5].Split(';').Any(kv => kv.StartsWith("loai="))) m.P["loai"] = -1;
                            if (parts.Length > 6)
                                foreach (var kv in parts[6].Split(';'))
                                {
                                    int n = kv.IndexOf('=');
                                    // Splitting at the first "=" only works because Serialize
                                    // replaced ";" and "=" inside text values with spaces.
                                    if (n > 0) m.T[kv.Substring(0, n)] = kv.Substring(n + 1);
                                }
                            Calc.SyncSpans(m);
                            p.Items.Add(m);
                        }
                        break;
                }
            }
            // Files with no "N|tcvn18" line predate the TCVN anchorage defaults and are migrated;
            // Blank() sets tcvn18 = 1, so this flag, not p.N, must be checked.
            if (!hasVersion) MigrateTcvn(p);
            return p;
        }
    }
}
