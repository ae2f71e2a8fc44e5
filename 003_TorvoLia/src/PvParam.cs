using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia;

public class View {
    public string Title; public Dwg D;
    public View(string t, Dwg d) { Title = t; D = d; }
}

/// <summary>Một thông số có thể chỉnh trực tiếp trên hình: giá trị ấy nằm ở đâu trên bản vẽ.</summary>
public class PvParam
{
    public string Key;
    public string Label;
    public string Unit;
    public double Value;            // mm mặc định, hoặc m nếu Unit = "m"
    public bool Signed;             // giá trị âm có nghĩa (cốt, cao độ) → không đổi dấu khi sửa
    // ---- liên kết vào kích thước (nhãn K) ----
    public bool Mapped;             // true: Key trỏ vào một kích thước của phương án
    public double MapAdd;           // Value = Shown * MapMul + MapAdd (đổi giá trị đang ghi trên hình ra tham số)
    public double Shown;            // giá trị đang ghi trên kích thước, theo đơn vị hiển thị
    public bool KeyOnly;            // tham số chung của dự án (không nằm trên kích thước)
    public double MapMul = 1.0;     // hệ số nhân
    public string ShownUnit = "mm"; // đơn vị giá trị đang ghi trên kích thước
    public PvParam(string key, string label, string unit, double value)
    { Key = key; Label = label; Unit = string.IsNullOrEmpty(unit) ? "mm" : unit; Value = value; Signed = SignedKey(key, label); }

    /// <summary>Các key ghi số ÂM có nghĩa (cốt, cao độ, lệch tâm mỏ... ) — không được đổi dấu khi sửa.</summary>
    public static bool SignedKey(string key, string label)
    {
        string k = key ?? "", l = label ?? "";
        return k.StartsWith("cot", StringComparison.OrdinalIgnoreCase) || k == "ex" || k == "ey" || k == "ex2" || k == "ey2" || k == "zc"
            || l.StartsWith("Cốt", StringComparison.Ordinal) || l.StartsWith("Cao độ", StringComparison.Ordinal) || l.StartsWith("Lệch", StringComparison.Ordinal);
    }

    public double Mm => Unit == "m" ? Value * 1000 : Value;
    public string Text => Value.ToString(Unit == "m" ? "0.###" : "0.#", CultureInfo.InvariantCulture);
    public string ShowText => Mapped ? Shown.ToString(ShownUnit == "m" ? "0.###" : "0.#", CultureInfo.InvariantCulture) : Text;
    public string ShowUnit => Mapped ? ShownUnit : Unit;

    /// <summary>Số ghi trên kích thước (mm).</summary>
    public static double DimValue(E e) { double f = e.Lf > 0 ? e.Lf : 1; return Math.Round(Math.Abs(e.T == 'H' ? e.X2 - e.X1 : e.Y2 - e.Y1) * f); }

    /// <summary>Các thông số có GIÁ TRỊ TRÙNG với số đang ghi ở kích thước này. Bài toán 1 chiều: trùng số là trùng nghĩa (không đoán theo hướng/vị trí).</summary>
    public static List<PvParam> Match(double mm, IEnumerable<PvParam> ps)
    {
        var o = new List<PvParam>();
        if (ps == null || mm <= 0) return o;
        // The 0.5 mm tolerance matches the rounding in DimValue, so a rounded label still equals
        // the parameter.
        foreach (var p in ps) if (p != null && !p.KeyOnly && p.Mm > 0 && Math.Abs(p.Mm - mm) <= 0.500000001) o.Add(p);
        return o;
    }

    /// <summary>Thông số nào được coi là ghi trên kích thước này.
    /// Có nhãn K thì lấy đúng theo K; nhãn dạng "khóa|nhân|cộng[|nhãn]" cho một bản sao đã quy đổi giữa số ghi trên hình và giá trị tham số.
    /// Chưa có K thì với kích thước ngang/dọc mới so theo số.</summary>
    public static List<PvParam> ForDim(E e, IEnumerable<PvParam> ps)
    {
        if (e == null || ps == null) return new List<PvParam>();
        if (!string.IsNullOrEmpty(e.K))
        {
            var hit = new List<PvParam>();
            var segs = e.K.Split('|');
            // A K tag only counts as mapped with at least three segments, both numbers parsing,
            // and a multiplier that is not zero, so the division below is defined.
            if (segs.Length >= 3 && double.TryParse(segs[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double mul)
                && double.TryParse(segs[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double add) && Math.Abs(mul) > 1e-12)
            {
                foreach (var p in ps) if (p != null && p.Key == segs[0])
                    hit.Add(new PvParam(p.Key, segs.Length > 3 && segs[3] != "" ? segs[3] : p.Label, p.Unit, p.Value)
                    { Signed = p.Signed, Mapped = true, MapMul = mul, MapAdd = add,
                      Shown = (e.T == 'H' || e.T == 'V') ? DimValue(e) : (p.Value - add) / mul,
                      ShownUnit = (e.T == 'H' || e.T == 'V') ? "mm" : p.Unit });
                return hit;
            }
            // When K does not parse as a mapping, the whole tag must equal the key exactly.
            foreach (var p in ps) if (p != null && p.Key == e.K) hit.Add(p);
            return hit;
        }
        // An untagged dimension is matched by number only when it is horizontal or vertical.
        if (e.T != 'H' && e.T != 'V') return new List<PvParam>();
        return Match(DimValue(e), ps);
    }

    // Tham số chung của dự án, không nằm trên kích thước nào: giá trị phải đổi được ở đây thì nó mới đi vào hồ sơ tính toán.
    public static readonly string[][] GlobalKeys = {
        new[] { "tl", "Chiều dày bê tông lót (chung)" },
        new[] { "el", "Lót mở rộng mỗi bên (chung)" },
    };

    public static List<PvParam> Globals(Project prj)
    {
        var o = new List<PvParam>();
        foreach (var g in GlobalKeys)
            if ((prj != null && prj.N != null && prj.N.TryGetValue(g[0], out double v)) || Defs.ProjectN.TryGetValue(g[0], out v))
                o.Add(new PvParam("g:" + g[0], g[1], "mm", v) { KeyOnly = true });
        // Global parameters get a "g:" prefix so SetGlobal can tell them apart, and KeyOnly keeps
        // them out of number matching on dimensions.
        return o;
    }

    public static string SetGlobal(Project prj, PvParam p, double v)
    {
        // An empty string means the parameter is not global, and null means the value was stored.
        if (p == null || p.Key == null || !p.Key.StartsWith("g:", StringComparison.Ordinal)) return "";
        if (prj == null || prj.N == null) return "Không có dữ liệu dự án.";
        if (v < 0 || v > 2000) return "Giá trị ngoài giới hạn (0 … 2000).";
        // The "g:" prefix is stripped so the project stores the bare key; the value is rounded to
        // whole mm.
        prj.N[p.Key.Substring(2)] = Math.Round(v);
        return null;
    }

    /// <summary>Gắn nhãn K cho kích thước hoặc chữ vừa thêm vào bản vẽ.</summary>
    public static void Tag(Dwg d, int countBefore, string k)
    {
        if (d == null || d.Es.Count <= countBefore) return;
        var e = d.Es[d.Es.Count - 1];
        if (e.T == 'H' || e.T == 'V' || e.T == 'T') e.K = k;
    }

    // Nhãn K nối key và hệ số quy đổi.

    public static string MapKey(string key, double a, double b, string label = null)
    {
        // "R" keeps the doubles exact through parsing in ForDim; any '|' in the label is replaced
        // so the segments stay split correctly.
        return key + "|" + a.ToString("R", CultureInfo.InvariantCulture) + "|" + b.ToString("R", CultureInfo.InvariantCulture)
          + (string.IsNullOrEmpty(label) ? "" : "|" + label.Replace("|", "/"));
    }

    /// <summary>Nhận giá trị người dùng nhập — phải là một con số hợp lệ.</summary>
    public bool TryParse(string s, out double v)
    {
        v = 0;
        if (s == null) return false;
        if (!double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
        if (double.IsNaN(v) || double.IsInfinity(v)) return false;
        if (Mapped)
        {
            // Kích thước ghi theo mét thì giá trị nhập cũng theo mét và có thể bằng 0 hoặc mang dấu.
            if (ShownUnit == "m") { if (Math.Abs(v) > 50) v /= 1000.0; }
            else if (v <= 0) return false;
            // Reverses the K mapping: with multiplier 2 and add 50, an entered 300 becomes
            // 2·300+50 = 650 in parameter units.
            v = MapMul * v + MapAdd;                       // về đơn vị tham số
            if (!Signed && v <= 0) return false;           // tham số không mang dấu phải dương
            return true;
        }
        // A signed parameter accepts zero and negatives down to just above -1e6; others must be
        // positive.
        if (v <= 0 && !(Signed && v > -1e6)) return false;
        if (Unit == "m" && Math.Abs(v) > 50) v /= 1000.0;  // số lớn hơn 50 thì coi như nhập theo mm
        return true;
    }

    /// <summary>Danh sách thông số lấy từ lược đồ: trường nhịp tách thành từng nhịp, trường số theo mm hoặc m.</summary>
    public static List<PvParam> FromSchema(Grp[] sch, Func<string, double> getN, Func<string, string> getS)
    {
        var o = new List<PvParam>();
        if (sch == null) return o;
        foreach (var g in sch) foreach (var f in g.F)
        {
            if (f.T == "spans")
            {
                // An exception from the getter leaves s null, and the span list is then parsed
                // from null.
                string s = null; try { s = getS(f.K); } catch { }
                var sp = Views.ParseSp(s);
                for (int i = 0; i < sp.Length; i++) o.Add(new PvParam(f.K + "#" + i, "Nhịp " + (i + 1), "mm", sp[i]));
                continue;
            }
            if (f.T != "num" && f.T != "int" && f.T != "m") continue;
            bool isM = f.U == "m";
            // Number fields are shown only in mm or m; other units are skipped.
            if (!isM && f.U != "mm") continue;
            double v; try { v = getN(f.K); } catch { continue; }
            o.Add(new PvParam(f.K, f.L, isM ? "m" : "mm", v));
        }
        return o;
    }

    /// <summary>Kích thước nhịp trùng số với nhiều thông số nhịp: gom theo hướng và đường kích thước, rồi theo giá trị,
    /// xếp theo vị trí và gán mỗi kích thước đúng một nhịp theo thứ tự chỉ số. Số kích thước khác số thông số thì để nguyên.</summary>
    public static void ResolveSpans(List<KeyValuePair<E, List<PvParam>>> hits)
    {
        if (hits == null) return;
        var mine = new Dictionary<string, List<KeyValuePair<E, List<PvParam>>>>();
        foreach (var kv in hits)
        {
            if (kv.Value.Count < 2 || !kv.Value.All(p => p.Key.Contains("#"))) continue;
            // Dimensions are grouped by the coordinate of their dimension line, rounded to 0.1, so
            // only spans on the same chain are paired.
            string k = kv.Key.T + ":" + Math.Round(kv.Key.T == 'H' ? kv.Key.Y2 : kv.Key.X2, 1).ToString(CultureInfo.InvariantCulture);
            List<KeyValuePair<E, List<PvParam>>> lst;
            if (!mine.TryGetValue(k, out lst)) { lst = new List<KeyValuePair<E, List<PvParam>>>(); mine[k] = lst; }
            lst.Add(kv);
        }
        foreach (var lst in mine.Values)
        {
            foreach (var bytol in lst.GroupBy(kv => DimValue(kv.Key)))
            {
                var g = bytol.OrderBy(kv => kv.Key.T == 'H' ? Math.Min(kv.Key.X1, kv.Key.X2) : Math.Min(kv.Key.Y1, kv.Key.Y2)).ToList();
                // Parameters are ordered by span index; keys without an index sort as 0.
                var ps = g[0].Value.OrderBy(p => SpanKey(p.Key, out _, out int i) ? i : 0).ToList();
                if (g.Count != ps.Count) continue;   // số thông số với số kích thước lệch: bỏ qua ca này, không đoán
                for (int i = 0; i < g.Count; i++)
                {
                    var keep = ps[i];
                    // After sorting by position, the i-th dimension keeps only the i-th span: the
                    // leftmost or lowest dimension gets span 0.
                    g[i].Value.RemoveAll(p => p != keep);
                }
            }
        }
    }

    /// <summary>Khóa nhịp dạng "spans#2" -> nhóm key và chỉ số.</summary>
    public static bool SpanKey(string key, out string sk, out int i)
    {
        sk = null; i = -1;
        int p = key == null ? -1 : key.LastIndexOf('#');
        // A '#' at position 0 has no group name and is rejected.
        if (p <= 0 || !int.TryParse(key.Substring(p + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
        sk = key.Substring(0, p); return true;
    }

    public static string SpansWith(string spans, int i, double v)
    {
        var a = Views.ParseSp(spans);
        // An index out of range returns the text unchanged.
        if (i < 0 || i >= a.Length) return spans;
        a[i] = v;
        return string.Join(" ", a.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)).ToArray());
    }
}
