using System.Globalization;

namespace TorvoLia;

/// <summary>Tổng hợp thép nhiều bộ: đọc các tệp dữ liệu thép (mỗi dòng một số hiệu, cột cách tab như
/// -XTHEP ghi), cắt thép chung theo đường kính, bảng khối lượng và bảng thống kê thép.</summary>
public static class ThepTongHop
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Một số hiệu thép của một cấu kiện trong một bộ; Sl = số cấu kiện.</summary>
    public sealed class Row
    {
        public string Bo, Ck, Loai;
        public int Sl;
        public Bar B;
        public double Kg => B.KgPer * Sl;
    }

    /// <summary>Chữ an toàn cho một ô: tab, xuống dòng và '|' (dấu nối các dòng chữ) thành khoảng trắng.</summary>
    public static string F(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('|', ' ');

    /// <summary>Đọc các tệp dữ liệu; dòng trống bỏ qua, dòng thiếu cột hoặc sai số báo lỗi kèm tệp và dòng.</summary>
    public static List<Row> Read(IEnumerable<string> files)
    {
        var rows = new List<Row>();
        foreach (var file in files)
        {
            int ln = 0;
            foreach (var line in File.ReadAllLines(file))
            {
                ln++;
                if (line.Trim().Length == 0) continue;
                var f = line.Split('\t');
                if (f.Length < 15) throw new FormatException(Path.GetFileName(file) + " dòng " + ln + ": cần 15 cột, có " + f.Length);
                try
                {
                    int I(string s) => int.Parse(s, NumberStyles.Integer, IC);
                    int[] L(string s) => s.Length == 0 ? null : s.Split(',').Select(I).ToArray();
                    var b = new Bar { Mark = f[4], D = I(f[5]), Type = f[6].Length == 0 ? null : f[6], Dims = L(f[7]),
                        Txt = f[8].Length == 0 ? null : f[8].Split('|'), Len = I(f[9]), N = I(f[10]), Nl = I(f[11]),
                        Avg = f[12] == "1", Lens = L(f[13]), Lab = f[14] };
                    rows.Add(new Row { Bo = f[0], Ck = f[1], Loai = f[2], Sl = I(f[3]), B = b });
                }
                catch (FormatException e) { throw new FormatException(Path.GetFileName(file) + " dòng " + ln + ": " + e.Message); }
            }
        }
        return rows;
    }

    /// <summary>Cắt thép chung mọi bộ, từng đường kính (tăng dần) trên cây dài stock.</summary>
    public static List<CutResult> Solve(List<Row> rows, int stock)
    {
        var byD = new SortedDictionary<int, List<CutPiece>>();
        foreach (var r in rows)
        {
            var b = r.B;
            if (b.N <= 0 || b.Len <= 0 || r.Sl <= 0) continue;
            if (!byD.TryGetValue(b.D, out var lst)) byD[b.D] = lst = new List<CutPiece>();
            var lb = r.Bo + ": " + r.Ck + "-" + b.Mk;
            // Thanh có danh sách đoạn riêng: mỗi cấu kiện cắt đủ các đoạn đó, như bảng cắt một bộ.
            if (b.Lens != null && b.Lens.Length > 0)
                for (int k = 0; k < r.Sl; k++) foreach (var len in b.Lens) lst.Add(new CutPiece { Len = len, Label = lb });
            else
                for (long k = 0; k < (long)b.N * r.Sl; k++) lst.Add(new CutPiece { Len = b.Len, Label = lb });
        }
        return byD.Select(kv => CutOpt.Solve(kv.Key, stock, kv.Value, 1000)).ToList();
    }

    /// <summary>Khối lượng thép (kg) mỗi bộ theo đường kính, dòng cuối là tổng.</summary>
    public static XSheet Mass(List<Row> rows, string name)
    {
        var ds = rows.Select(r => r.B.D).Distinct().OrderBy(d => d).ToList();
        var s = new XSheet { Name = "Khối lượng", Cols = new[] { 30.0 }.Concat(ds.Select(_ => 11.0)).Append(14).ToArray(), Freeze = 4 };
        int r0 = s.Add(Xlsx.V("KHỐI LƯỢNG THÉP THEO BỘ (kg)", 6)); s.Merges.Add("A" + r0 + ":" + Col(ds.Count + 1) + r0);
        int r1 = s.Add(Xlsx.V("Công trình: " + name, 13)); s.Merges.Add("A" + r1 + ":" + Col(ds.Count + 1) + r1);
        s.Add(Array.Empty<XC>());
        s.Add(new[] { "Bộ / phần" }.Concat(ds.Select(d => "Ø" + d)).Append("Tổng (kg)").Select(v => Xlsx.V(v, 2)).ToArray());
        int first = s.Next;
        foreach (var g in rows.GroupBy(r => r.Bo))
        {
            int rr = s.Next;
            s.Add(Xlsx.Row(Xlsx.V(g.Key, 1), ds.Select(d => Xlsx.V(Math.Round(g.Where(r => r.B.D == d).Sum(r => r.Kg), 2), 4)),
                Xlsx.Fm("SUM(B" + rr + ":" + Col(ds.Count) + rr + ")", Math.Round(g.Sum(r => r.Kg), 2), 11)));
        }
        int last = s.Last;
        s.Add(Xlsx.Row(Xlsx.V("TỔNG CỘNG", 7), Enumerable.Range(1, ds.Count + 1).Select(i =>
            Xlsx.Fm("SUM(" + Col(i) + first + ":" + Col(i) + last + ")", Math.Round(i <= ds.Count ? rows.Where(r => r.B.D == ds[i - 1]).Sum(r => r.Kg) : rows.Sum(r => r.Kg), 2), 11))));
        return s;
    }

    /// <summary>Bảng thống kê thép: các số hiệu theo bộ và cấu kiện.</summary>
    public static XSheet Bbs(List<Row> rows, string name)
    {
        var s = new XSheet { Name = "Thống kê thép", Cols = new double[] { 16, 12, 8, 8, 24, 10, 10, 9, 10, 12 }, Freeze = 4 };
        int r0 = s.Add(Xlsx.V("BẢNG THỐNG KÊ CỐT THÉP", 6)); s.Merges.Add("A" + r0 + ":J" + r0);
        int r1 = s.Add(Xlsx.V("Công trình: " + name, 13)); s.Merges.Add("A" + r1 + ":J" + r1);
        s.Add(Array.Empty<XC>());
        s.Add(new[] { "Cấu kiện", "Loại", "Số hiệu", "Ø (mm)", "Hình dạng (mm)", "Dài (mm)", "Số thanh/CK", "Số CK", "Tổng dài (m)", "Khối lượng (kg)" }
            .Select(v => Xlsx.V(v, 2)).ToArray());
        foreach (var g in rows.GroupBy(r => r.Bo))
        {
            int gr = s.Add(Xlsx.Row(Xlsx.V(g.Key, 7), Xlsx.Fill(8, 7), Xlsx.V(Math.Round(g.Sum(r => r.Kg), 2), 8)));
            s.Merges.Add("A" + gr + ":I" + gr);
            foreach (var r in g)
                s.Add(Xlsx.V(r.Ck, 1), Xlsx.V(r.Loai, 1), Xlsx.V(r.B.Mk, 10), Xlsx.V(r.B.D, 5),
                    Xlsx.V(r.B.Dims == null ? "" : string.Join(" + ", r.B.Dims), 10), Xlsx.V(r.B.Len, 5), Xlsx.V(r.B.N, 5), Xlsx.V(r.Sl, 5),
                    Xlsx.V(Math.Round(r.B.Len / 1000.0 * r.B.N * r.Sl, 2), 4), Xlsx.V(Math.Round(r.Kg, 2), 4));
        }
        s.Add(Xlsx.Row(Xlsx.V("TỔNG CỘNG THÉP", 7), Xlsx.Fill(8, 7), Xlsx.V(Math.Round(rows.Sum(r => r.Kg), 2), 11)));
        return s;
    }

    /// <summary>Chữ cái cột từ chỉ số 0 (0 = A).</summary>
    static string Col(int i) { string s = ""; for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s; return s; }
}
