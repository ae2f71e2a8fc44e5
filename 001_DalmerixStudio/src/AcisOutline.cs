using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// Đường bao phẳng (nhìn từ trên, x,y) của một REGION/3DSOLID đọc từ dữ liệu ACIS, SAT văn bản
/// hoặc SAB nhị phân: mỗi face → các loop → chuỗi coedge → đỉnh đầu của cạnh. Cạnh thẳng và cung
/// tròn được đọc đúng; đường cong khác chỉ lấy dây cung và đánh dấu <see cref="Inexact" />.
/// </summary>
public sealed class AcisOutline
{
    /// <summary>Lý do không đọc được; null khi đọc được.</summary>
    public string Error;
    /// <summary>Diện tích thực (mỗi face: loop lớn nhất trừ các lỗ), tính cả phần cung tròn.</summary>
    public double Area;
    /// <summary>Có cạnh không phải thẳng/tròn, chỉ lấy gần đúng bằng dây cung.</summary>
    public bool Inexact;
    /// <summary>Mọi loop dạng x,y phẳng; cung tròn được chia thành đoạn thẳng.</summary>
    public readonly List<double[]> Loops = new();
    /// <summary>Theo face: mỗi loop là x, y, bulge của cạnh rời đỉnh đó.</summary>
    public readonly List<List<double[]>> Faces = new();

    const double ArcStep = 7.5 * Math.PI / 180;

    /// <summary>Vị trí ký tự nơi bản ghi đầu tiên của SAT bắt đầu, sau các dòng tiêu đề: dòng
    /// phiên bản/số bản ghi, và từ bản 2.0 thêm dòng sản phẩm và dòng đơn vị/dung sai.</summary>
    public static int SatBody(string s, int ver)
    {
        int lines = ver >= 200 ? 3 : 1, i = 0;
        for (int k = 0; k < lines && i < s.Length; k++)
        {
            int nl = s.IndexOf('\n', i);
            i = nl < 0 ? s.Length : nl + 1;
        }
        return i;
    }

    sealed class Rec
    {
        public string Name;
        public readonly List<int> Ptr = new();
        public readonly List<double> Num = new();
        /// <summary>Cờ chiều đầu tiên: true = reversed.</summary>
        public bool? Rev;
    }

    public static AcisOutline From(byte[] data, bool isBinary)
    {
        var o = new AcisOutline();
        if (data == null || data.Length == 0) { o.Error = "khong co du lieu ACIS"; return o; }
        var head = Encoding.ASCII.GetString(data, 0, Math.Min(16, data.Length));
        bool bin = isBinary || head.StartsWith("ASM BinaryFile", StringComparison.Ordinal) || head.StartsWith("ACIS BinaryFile", StringComparison.Ordinal);
        string why;
        var recs = bin ? ReadSab(data, out why) : ReadSat(Encoding.ASCII.GetString(data), out why);
        if (recs == null) { o.Error = why; return o; }
        try { o.Build(recs); }
        catch (Exception e) when (e is ArgumentOutOfRangeException || e is KeyNotFoundException || e is NullReferenceException)
        { o.Error = "cau truc ACIS hong: " + e.Message; }
        if (o.Error == null && o.Faces.Count == 0) o.Error = "khong co face nao";
        return o;
    }

    // ---- đọc bản ghi ----------------------------------------------------------

    static Dictionary<int, Rec> ReadSat(string s, out string why)
    {
        why = null;
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        int st = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
        if (!double.TryParse(s.AsSpan(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out var ver))
        { why = "SAT khong co phien ban"; return null; }
        int p = SatBody(s, (int)ver);
        // Phiên bản từ 7.0 có thêm một số nguyên và một con trỏ sau con trỏ thuộc tính.
        int skip = ver >= 700 ? 3 : 1;
        var recs = new Dictionary<int, Rec>();
        int index = 0;
        Rec cur = null; int field = 0;
        while (p < s.Length)
        {
            while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
            if (p >= s.Length) break;
            int b = p;
            if (s[p] == '@')
            {
                int q = p + 1;
                while (q < s.Length && char.IsDigit(s[q])) q++;
                if (q > p + 1 && int.TryParse(s.AsSpan(p + 1, q - p - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                { p = Math.Min(s.Length, q + 1 + n); if (cur != null) field++; continue; }
            }
            while (p < s.Length && !char.IsWhiteSpace(s[p]) && s[p] != '#') p++;
            var t = s.Substring(b, p - b);
            if (t.Length == 0) { p++; if (cur != null) { recs[index++] = cur; cur = null; } continue; }   // '#': hết bản ghi
            if (cur == null)
            {
                if (t.Length > 1 && t[0] == '-' && char.IsDigit(t[1]) && int.TryParse(t.AsSpan(1), out var num)) { index = num; continue; }
                if (t.StartsWith("End-of-", StringComparison.Ordinal)) return recs;
                cur = new Rec { Name = t }; field = 0;
                continue;
            }
            if (field++ < skip) continue;
            if (t[0] == '$') cur.Ptr.Add(int.Parse(t.AsSpan(1), CultureInfo.InvariantCulture));
            else if (t == "forward" || t == "reversed") cur.Rev ??= t == "reversed";
            else if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) cur.Num.Add(d);
        }
        if (cur != null) recs[index] = cur;
        return recs;
    }

    static Dictionary<int, Rec> ReadSab(byte[] d, out string why)
    {
        why = null;
        if (d.Length < 31) { why = "khong co du lieu ACIS"; return null; }
        var recs = new Dictionary<int, Rec>();
        var name = new StringBuilder();
        Rec cur = null; int field = 0, p = 31;
        try
        {
            while (p < d.Length)
            {
                byte t = d[p++];
                switch (t)
                {
                    case 0x0D: case 0x0E:
                        {
                            int n = d[p++];
                            string part = Encoding.ASCII.GetString(d, p, n); p += n;
                            if (cur != null) { field = Math.Max(field, 3); break; }   // chuỗi con trong bản ghi
                            name.Append(part);
                            if (t == 0x0E) { name.Append('-'); break; }
                            var rec = name.ToString(); name.Clear();
                            if (rec.StartsWith("End-of-", StringComparison.Ordinal)) return recs;
                            cur = new Rec { Name = rec }; field = 0;
                            break;
                        }
                    case 0x11: if (cur != null) recs[recs.Count] = cur; cur = null; break;
                    case 0x0C: { int v = BitConverter.ToInt32(d, p); p += 4; if (cur != null && Take(ref field, false)) cur.Ptr.Add(v); break; }
                    case 0x04: case 0x15: { int v = BitConverter.ToInt32(d, p); p += 4; if (cur != null && Take(ref field, true)) cur.Num.Add(v); break; }
                    case 0x06: case 0x17: { double v = BitConverter.ToDouble(d, p); p += 8; if (cur != null && Take(ref field, true)) cur.Num.Add(v); break; }
                    case 0x13: case 0x14:
                        for (int k = 0; k < 3; k++) { double v = BitConverter.ToDouble(d, p); p += 8; cur?.Num.Add(v); }
                        if (cur != null) field = Math.Max(field, 3);
                        break;
                    case 0x0A: case 0x0B: if (cur != null) { cur.Rev ??= t == 0x0A; field = Math.Max(field, 3); } break;
                    case 0x07: p += 1 + d[p]; if (cur != null) field = Math.Max(field, 3); break;
                    case 0x08: p += 2 + BitConverter.ToUInt16(d, p); if (cur != null) field = Math.Max(field, 3); break;
                    case 0x09: case 0x12: p += 4 + BitConverter.ToInt32(d, p); if (cur != null) field = Math.Max(field, 3); break;
                    case 0x0F: case 0x10: break;
                    default: why = "the SAB la 0x" + t.ToString("X2") + " tai byte " + (p - 1); return null;
                }
            }
        }
        catch (ArgumentException e) { why = "loi doc SAB: " + e.Message; return null; }
        catch (IndexOutOfRangeException e) { why = "loi doc SAB: " + e.Message; return null; }
        why = "thieu dau ket thuc du lieu";
        return null;
    }

    /// <summary>Đầu bản ghi SAB: con trỏ thuộc tính, rồi (từ 7.0) một số nguyên và một con trỏ.
    /// Thẻ có kiểu nên phân biệt được: số nguyên ở vị trí thứ hai nghĩa là đầu dài ba trường.
    /// field: 0, 1 = đang ở đầu; 2 = đầu dài, chờ con trỏ; 3 = trường riêng.</summary>
    static bool Take(ref int field, bool number)
    {
        switch (field)
        {
            case 0: field = 1; return false;                         // con trỏ thuộc tính
            case 1 when number: field = 2; return false;             // số nguyên lịch sử (≥ 7.0)
            case 2 when !number: field = 3; return false;
            default: field = 3; return true;
        }
    }

    // ---- dựng loop -------------------------------------------------------------

    void Build(Dictionary<int, Rec> recs)
    {
        Rec R(int i) => i >= 0 && recs.TryGetValue(i, out var r) ? r : null;
        double[] Pt(int vertex)
        {
            var v = R(vertex); var pt = v == null ? null : R(v.Ptr[^1]);
            if (pt == null || pt.Num.Count < 2) throw new KeyNotFoundException("vertex " + vertex);
            return new[] { pt.Num[0], pt.Num[1] };
        }
        foreach (var f in recs.Values.Where(r => r.Name == "face"))
        {
            var face = new List<double[]>();
            var areas = new List<double>();
            var seenLoop = new HashSet<int>();
            for (int li = f.Ptr[1]; li >= 0 && seenLoop.Add(li);)
            {
                var loop = R(li); if (loop == null) break;
                var verts = new List<double>(); var flat = new List<double>();
                double area = 0;
                int first = loop.Ptr[1], ci = first, guard = 0;
                while (ci >= 0 && guard++ < 100000)
                {
                    var co = R(ci); var ed = R(co.Ptr[3]);
                    bool cRev = co.Rev == true, eRev = ed.Rev == true;
                    var a = Pt(cRev ? ed.Ptr[1] : ed.Ptr[0]);
                    var b = Pt(cRev ? ed.Ptr[0] : ed.Ptr[1]);
                    var cu = R(ed.Ptr[3]);
                    double bulge = 0;
                    if (cu != null && cu.Name == "ellipse-curve" && cu.Num.Count >= 10 && Math.Abs(cu.Num[9] - 1) < 1e-9 && Math.Abs(cu.Num[3]) < 1e-9 && Math.Abs(cu.Num[4]) < 1e-9)
                    {
                        double cx = cu.Num[0], cy = cu.Num[1];
                        // Chiều đi trên đường tròn: ngược chiều kim đồng hồ quanh pháp tuyến, đảo theo
                        // chiều của cạnh và của coedge.
                        bool ccw = (cu.Num[5] > 0) ^ eRev ^ cRev;
                        double a0 = Math.Atan2(a[1] - cy, a[0] - cx), a1 = Math.Atan2(b[1] - cy, b[0] - cx);
                        double sw = ccw ? a1 - a0 : a0 - a1;
                        while (sw <= 1e-12) sw += 2 * Math.PI;
                        if (!ccw) sw = -sw;
                        double r = Math.Sqrt((a[0] - cx) * (a[0] - cx) + (a[1] - cy) * (a[1] - cy));
                        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sw) / ArcStep));
                        for (int k = 0; k < n; k++) { double an = a0 + sw * k / n; flat.Add(cx + r * Math.Cos(an)); flat.Add(cy + r * Math.Sin(an)); }
                        // Cung trọn vòng (một đỉnh) tách làm hai nửa để bulge hữu hạn.
                        int parts = Math.Abs(sw) > Math.PI + 1e-9 ? 2 : 1;
                        for (int k = 0; k < parts; k++)
                        {
                            double an0 = a0 + sw * k / parts, an1 = a0 + sw * (k + 1) / parts;
                            double x0 = cx + r * Math.Cos(an0), y0 = cy + r * Math.Sin(an0), x1 = cx + r * Math.Cos(an1), y1 = cy + r * Math.Sin(an1);
                            double s = sw / parts;
                            verts.Add(x0); verts.Add(y0); verts.Add(Math.Tan(s / 4));
                            area += 0.5 * (x0 * y1 - x1 * y0) + 0.5 * r * r * (s - Math.Sin(s));
                        }
                    }
                    else
                    {
                        if (cu != null && cu.Name != "straight-curve") Inexact = true;
                        flat.Add(a[0]); flat.Add(a[1]);
                        verts.Add(a[0]); verts.Add(a[1]); verts.Add(bulge);
                        area += 0.5 * (a[0] * b[1] - b[0] * a[1]);
                    }
                    ci = co.Ptr[0];
                    if (ci == first) break;
                }
                if (verts.Count > 0) { face.Add(verts.ToArray()); Loops.Add(flat.ToArray()); areas.Add(Math.Abs(area)); }
                li = loop.Ptr[0];
            }
            if (face.Count == 0) continue;
            Faces.Add(face);
            double outer = areas.Max();
            Area += outer - (areas.Sum() - outer);
        }
    }
}
