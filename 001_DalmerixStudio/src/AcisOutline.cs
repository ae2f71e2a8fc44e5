<<<<<<< HEAD
using System.Text;
using System.Text.RegularExpressions;
=======
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
>>>>>>> kl

namespace Dalmerix.Studio;

/// <summary>
<<<<<<< HEAD
/// Đường bao phẳng của một REGION / BODY ACIS (SAT chữ hoặc SAB nhị phân): các vòng của từng mặt
/// thành dãy x,y (khép về điểm đầu, cung chia thành dây), tổng diện tích có dấu của các vòng.
/// </summary>
public sealed class AcisOutline
{
    /// <summary>Mọi vòng của mọi mặt, mỗi vòng là dãy x,y không lặp điểm đầu.</summary>
    public readonly List<double[]> Loops = new();
    /// <summary>Các vòng theo mặt.</summary>
    public readonly List<List<double[]>> Faces = new();
    /// <summary>Tổng diện tích có dấu (vòng ngược chiều kim đồng hồ dương, lỗ âm).</summary>
    public double Area;
    /// <summary>Có cạnh cong đã được chia thành dây cung.</summary>
    public bool Inexact;
    /// <summary>Lý do không đọc được; null khi đọc được.</summary>
    public string Error;

    readonly struct Ptr { public readonly int I; public Ptr(int i) => I = i; }

    sealed class Rec
    {
        public string Name; public readonly List<object> T = new();
        public List<int> Ptrs(int head) => T.Skip(head).OfType<Ptr>().Select(p => p.I).ToList();
        public List<double> Nums(int head) => T.Skip(head).SelectMany(t => t switch { double d => new[] { d }, int i => new double[] { i }, double[] a => a, _ => Array.Empty<double>() }).ToList();
        public bool Reversed(int head) => T.Skip(head).OfType<bool>().FirstOrDefault();
    }

    public static AcisOutline From(byte[] data, bool binary)
    {
        var o = new AcisOutline();
        try
        {
            int version;
            var recs = binary ? ReadSab(data, out version) : ReadSat(Encoding.Latin1.GetString(data), out version);
            // From ASM 20 on, every record starts with an attribute pointer, a history number and
            // one more pointer; before that only the attribute pointer.
            int head = version >= 20000 ? 3 : 1;
            Rec At(int i) => i >= 0 && i < recs.Count ? recs[i] : null;
            foreach (var f in recs.Where(r => r.Name == "face"))
            {
                var loops = new List<double[]>();
                var fp = f.Ptrs(head);
                for (var lp = At(fp.Count > 1 ? fp[1] : -1); lp != null && lp.Name == "loop"; lp = At(lp.Ptrs(head)[0]))
                {
                    var pts = new List<double>();
                    int first = lp.Ptrs(head)[1], c = first, guard = 0;
                    do
                    {
                        var co = At(c); if (co == null || co.Name != "coedge") break;
                        var cp = co.Ptrs(head);
                        o.Walk(At(cp[3]), co.Reversed(head), At, head, pts);
                        c = cp[0];
                    } while (c != first && c >= 0 && ++guard < 100000);
                    if (pts.Count >= 6) { loops.Add(pts.ToArray()); o.Loops.Add(pts.ToArray()); o.Area += Shoelace(pts); }
                    if (lp.Ptrs(head)[0] < 0) break;
                }
                if (loops.Count > 0) o.Faces.Add(loops);
            }
            if (o.Loops.Count == 0) o.Error = "không có vòng biên";
        }
        catch (Exception ex) { o.Error = ex.Message; }
        return o;
    }

    /// <summary>Thêm điểm đầu (và các điểm giữa nếu cạnh cong) của cạnh theo chiều đi của coedge.</summary>
    void Walk(Rec edge, bool coRev, Func<int, Rec> At, int head, List<double> pts)
    {
        if (edge == null) return;
        var ep = edge.Ptrs(head);
        double[] P(int v) { var vp = At(v).Ptrs(head); var n = At(vp[vp.Count - 1]).Nums(head); return new[] { n[0], n[1] }; }
        var a = P(ep[0]); var b = P(ep[1]);
        bool rev = edge.Reversed(head) != coRev;
        var cur = At(ep.Count > 3 ? ep[3] : -1);
        if (coRev) (a, b) = (b, a);
        pts.Add(a[0]); pts.Add(a[1]);
        if (cur?.Name != "ellipse-curve") return;
        var n = cur.Nums(head);
        double cx = n[0], cy = n[1], nz = n[5], mx = n[6], my = n[7], ratio = n.Count > 9 && n[9] > 0 ? n[9] : 1;
        // Minor axis = ratio · (normal × major); the curve runs counter-clockwise about its normal.
        double bx = -nz * my * ratio, by = nz * mx * ratio;
        double T(double[] p)
        {
            double u = p[0] - cx, v = p[1] - cy, det = mx * by - my * bx;
            return Math.Atan2((mx * v - my * u) / det, (u * by - v * bx) / det);
        }
        double t0 = T(a), t1 = T(b);
        bool ccw = !rev;
        double sweep = ccw ? t1 - t0 : t0 - t1;
        while (sweep <= 1e-12) sweep += 2 * Math.PI;
        int steps = Math.Max(2, (int)Math.Ceiling(sweep / (Math.PI / 32)));
        for (int i = 1; i < steps; i++)
        {
            double t = t0 + (ccw ? 1 : -1) * sweep * i / steps;
            pts.Add(cx + mx * Math.Cos(t) + bx * Math.Sin(t)); pts.Add(cy + my * Math.Cos(t) + by * Math.Sin(t));
        }
        Inexact = true;
    }

    static double Shoelace(List<double> p)
    {
        double s = 0; int n = p.Count / 2;
        for (int i = 0; i < n; i++) { int j = (i + 1) % n; s += p[2 * i] * p[2 * j + 1] - p[2 * j] * p[2 * i + 1]; }
        return s / 2;
    }

    static readonly Regex SatTok = new(@"@(\d+) |\S+", RegexOptions.Compiled);

    static List<Rec> ReadSat(string s, out int version)
    {
        var lines = s.Replace("\r", "").Split('\n');
        version = int.Parse(lines[0].Trim().Split(' ')[0]);
        var body = string.Join("\n", lines.Skip(3));
        var recs = new List<Rec>();
        foreach (var raw in body.Split('#'))
        {
            var r = new Rec(); int at = 0; var txt = raw.Trim();
            if (txt.Length == 0 || txt.StartsWith("End-of-")) continue;
            for (var m = SatTok.Match(txt); m.Success; m = SatTok.Match(txt, at))
            {
                at = m.Index + m.Length;
                object tok;
                if (m.Groups[1].Success) { int len = int.Parse(m.Groups[1].Value); tok = txt.Substring(at, Math.Min(len, txt.Length - at)); at += len; }
                else
                {
                    string w = m.Value;
                    if (w[0] == '$' && int.TryParse(w[1..], out int pi)) tok = new Ptr(pi);
                    else if (w is "forward" or "F") tok = false;
                    else if (w is "reversed" or "T") tok = true;
                    else if (double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)) tok = d;
                    else tok = w;
                }
                // A record may begin with its own "-n" index; the name is the first word.
                if (r.Name == null) { if (tok is string nm) r.Name = nm; continue; }
                r.T.Add(tok);
            }
            if (r.Name != null) recs.Add(r);
        }
        return recs;
    }

    static List<Rec> ReadSab(byte[] b, out int version)
    {
        int i = 15;
        version = BitConverter.ToInt32(b, i); i += 16;
        var recs = new List<Rec>();
        // The header holds three strings (product, version, date) and three numbers (units and
        // tolerances), with no record end after them.
        for (int k = 0; k < 6; k++) i += b[i] == 0x06 ? 9 : b[i] == 0x07 ? 2 + b[i + 1] : 3 + BitConverter.ToUInt16(b, i + 1);
        while (i < b.Length)
        {
            var r = new Rec(); i = Tokens(b, i, r);
            if (r.Name == null || r.Name.StartsWith("End-of-")) break;
            recs.Add(r);
        }
        return recs;
    }

    /// <summary>Đọc các mục có thẻ của một bản ghi SAB đến thẻ kết thúc (17) hoặc hết dữ liệu.</summary>
    static int Tokens(byte[] b, int i, Rec r)
    {
        var name = new StringBuilder();
        while (i < b.Length)
        {
            byte t = b[i++];
            object tok = null;
            switch (t)
            {
                case 0x11: return i;
                case 0x0D: case 0x0E:
                    {
                        int len = b[i++]; string part = Encoding.ASCII.GetString(b, i, len); i += len;
                        if (r.Name == null) { name.Append(part); if (t == 0x0E) name.Append('-'); else r.Name = name.ToString(); if (r.Name?.StartsWith("End-of-") == true) return b.Length; }
                        else tok = part;
                        break;
                    }
                case 0x02: i += 1; break;
                case 0x03: i += 2; break;
                case 0x04: tok = BitConverter.ToInt32(b, i); i += 4; break;
                case 0x05: tok = (double)BitConverter.ToSingle(b, i); i += 4; break;
                case 0x06: tok = BitConverter.ToDouble(b, i); i += 8; break;
                case 0x07: { int len = b[i++]; tok = Encoding.ASCII.GetString(b, i, len); i += len; break; }
                case 0x08: { int len = BitConverter.ToUInt16(b, i); i += 2; tok = Encoding.ASCII.GetString(b, i, len); i += len; break; }
                case 0x09: case 0x12: { int len = BitConverter.ToInt32(b, i); i += 4; tok = Encoding.ASCII.GetString(b, i, len); i += len; break; }
                case 0x0A: tok = true; break;
                case 0x0B: tok = false; break;
                case 0x0C: tok = new Ptr(BitConverter.ToInt32(b, i)); i += 4; break;
                case 0x0F: case 0x10: break;
                case 0x13: case 0x14: tok = new[] { BitConverter.ToDouble(b, i), BitConverter.ToDouble(b, i + 8), BitConverter.ToDouble(b, i + 16) }; i += 24; break;
                case 0x15: tok = BitConverter.ToInt32(b, i); i += 4; break;
                case 0x16: tok = new[] { BitConverter.ToDouble(b, i), BitConverter.ToDouble(b, i + 8) }; i += 16; break;
                default: throw new InvalidDataException("thẻ SAB lạ " + t);
            }
            if (tok != null) r.T.Add(tok);
        }
        return i;
    }
=======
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
>>>>>>> kl
}
