using System.Text;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

/// <summary>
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
}
