namespace Dalmerix.Studio;

/// <summary>Phép Boole khối 3D (hợp / trừ / giao) trên lưới mặt: mỗi khối ACIS đọc bằng Acis3D thành đa giác hướng ra ngoài,
/// ghép bằng cây BSP (chia đa giác theo mặt phẳng của khối kia), kết quả thành đa diện AcisWriter.Brep.</summary>
public static class SolidCsg
{
    public enum Op { Union, Subtract, Intersect }
    const double Eps = 1e-5;

    sealed class Poly
    {
        public List<double[]> V; public double[] N; public double W;
        public Poly(List<double[]> v)
        {
            V = v; var a = v[0]; var b = v[1]; var c = v[2];
            N = Unit(Cross(Sub(b, a), Sub(c, a))); W = Dot(N, a);
        }
        Poly(List<double[]> v, double[] n, double w) { V = v; N = n; W = w; }
        public Poly Flip() { var v = new List<double[]>(V); v.Reverse(); return new Poly(v, new[] { -N[0], -N[1], -N[2] }, -W); }
    }

    sealed class Node
    {
        double[] n; double w; Node front, back; readonly List<Poly> polys = new();
        public Node(List<Poly> p) { if (p.Count > 0) Build(p); }
        public void Invert()
        {
            for (int i = 0; i < polys.Count; i++) polys[i] = polys[i].Flip();
            if (n != null) { n = new[] { -n[0], -n[1], -n[2] }; w = -w; }
            front?.Invert(); back?.Invert(); (front, back) = (back, front);
        }
        public List<Poly> Clip(List<Poly> ps)
        {
            if (n == null) return new(ps);
            var f = new List<Poly>(); var b = new List<Poly>();
            foreach (var p in ps) Split(n, w, p, f, b, f, b);
            f = front != null ? front.Clip(f) : f;
            b = back != null ? back.Clip(b) : new();
            f.AddRange(b); return f;
        }
        public void ClipTo(Node o) { var k = o.Clip(polys); polys.Clear(); polys.AddRange(k); front?.ClipTo(o); back?.ClipTo(o); }
        public List<Poly> All() { var l = new List<Poly>(polys); if (front != null) l.AddRange(front.All()); if (back != null) l.AddRange(back.All()); return l; }
        public void Build(List<Poly> ps)
        {
            if (ps.Count == 0) return;
            if (n == null) { n = ps[0].N; w = ps[0].W; }
            var f = new List<Poly>(); var b = new List<Poly>();
            foreach (var p in ps) Split(n, w, p, polys, polys, f, b);
            if (f.Count > 0) (front ??= new Node(new())).Build(f);
            if (b.Count > 0) (back ??= new Node(new())).Build(b);
        }
    }

    /// <summary>Chia đa giác theo mặt phẳng (n, w): đồng phẳng vào cf / cb theo hướng, còn lại vào f / b (cắt đôi khi cắt ngang).</summary>
    static void Split(double[] n, double w, Poly p, List<Poly> cf, List<Poly> cb, List<Poly> f, List<Poly> b)
    {
        int all = 0; var t = new int[p.V.Count];
        for (int i = 0; i < p.V.Count; i++) { double d = Dot(n, p.V[i]) - w; t[i] = d < -Eps ? 2 : d > Eps ? 1 : 0; all |= t[i]; }
        switch (all)
        {
            case 0: (Dot(n, p.N) > 0 ? cf : cb).Add(p); break;
            case 1: f.Add(p); break;
            case 2: b.Add(p); break;
            default:
                var fv = new List<double[]>(); var bv = new List<double[]>();
                for (int i = 0; i < p.V.Count; i++)
                {
                    int j = (i + 1) % p.V.Count; var vi = p.V[i]; var vj = p.V[j];
                    if (t[i] != 2) fv.Add(vi);
                    if (t[i] != 1) bv.Add(vi);
                    if ((t[i] | t[j]) == 3)
                    {
                        double s = (w - Dot(n, vi)) / Dot(n, Sub(vj, vi));
                        var m = new[] { vi[0] + (vj[0] - vi[0]) * s, vi[1] + (vj[1] - vi[1]) * s, vi[2] + (vj[2] - vi[2]) * s };
                        fv.Add(m); bv.Add(m);
                    }
                }
                if (fv.Count >= 3) f.Add(new Poly(fv) { N = p.N, W = p.W });
                if (bv.Count >= 3) b.Add(new Poly(bv) { N = p.N, W = p.W });
                break;
        }
    }

    /// <summary>Khối a (ACIS) với từng khối trong bs theo op. null + err null = kết quả rỗng; null + err = không làm được.</summary>
    public static AcisWriter.Brep Run(Op op, byte[] a, List<byte[]> bs, out string err, out int faces)
    {
        err = null; faces = 0;
        var cur = Polys(a, out err); if (err != null) return null;
        foreach (var bd in bs)
        {
            var other = Polys(bd, out err); if (err != null) return null;
            var A = new Node(cur); var B = new Node(other);
            switch (op)
            {
                case Op.Union: A.ClipTo(B); B.ClipTo(A); B.Invert(); B.ClipTo(A); B.Invert(); A.Build(B.All()); break;
                case Op.Subtract: A.Invert(); A.ClipTo(B); B.ClipTo(A); B.Invert(); B.ClipTo(A); B.Invert(); A.Build(B.All()); A.Invert(); break;
                default: A.Invert(); B.ClipTo(A); B.Invert(); A.ClipTo(B); B.ClipTo(A); A.Build(B.All()); A.Invert(); break;
            }
            cur = A.All();
        }
        if (cur.Count == 0) return null;
        // hàn đỉnh trùng, mỗi đa giác thành một mặt phẳng của đa diện
        var pts = new List<double[]>(); var key = new Dictionary<(long, long, long), int>(); var fs = new List<int[]>();
        int Id(double[] p)
        {
            var k = ((long)Math.Round(p[0] * 1e4), (long)Math.Round(p[1] * 1e4), (long)Math.Round(p[2] * 1e4));
            if (!key.TryGetValue(k, out int i)) { key[k] = i = pts.Count; pts.Add(p); }
            return i;
        }
        foreach (var p in cur)
        {
            var ix = new List<int>();
            foreach (var v in p.V) { int i = Id(v); if (ix.Count == 0 || ix[^1] != i) ix.Add(i); }
            if (ix.Count > 1 && ix[0] == ix[^1]) ix.RemoveAt(ix.Count - 1);
            if (ix.Count >= 3) fs.Add(ix.ToArray());
        }
        if (fs.Count == 0) return null;
        faces = fs.Count;
        return AcisWriter.Polyhedron(pts, fs);
    }

    /// <summary>Đa giác hướng ra ngoài của một khối: tam giác của mặt, đảo khi mặt ACIS đảo chiều.</summary>
    static List<Poly> Polys(byte[] data, out string err)
    {
        err = null; var o = new List<Poly>();
        var g = Acis3D.From(data, data != null && data.Length > 15 && System.Text.Encoding.ASCII.GetString(data, 0, 16).Contains("BinaryFile"));
        if (g == null || g.Error != null) { err = "khối không đọc được" + (g?.Error != null ? ": " + g.Error : ""); return o; }
        foreach (var f in g.Faces)
            for (int i = 0; i + 8 < f.Tri.Length; i += 9)
            {
                var v = new List<double[]> { new double[] { f.Tri[i], f.Tri[i + 1], f.Tri[i + 2] }, new double[] { f.Tri[i + 3], f.Tri[i + 4], f.Tri[i + 5] }, new double[] { f.Tri[i + 6], f.Tri[i + 7], f.Tri[i + 8] } };
                if (Len(Cross(Sub(v[1], v[0]), Sub(v[2], v[0]))) < 1e-12) continue;
                if (f.Rev) v.Reverse();
                o.Add(new Poly(v));
            }
        if (o.Count == 0) err = "khối không có mặt";
        return o;
    }

    static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    static double Len(double[] a) => Math.Sqrt(Dot(a, a));
    static double[] Unit(double[] a) { double l = Len(a); return l < 1e-15 ? new[] { 0.0, 0, 1 } : new[] { a[0] / l, a[1] / l, a[2] / l }; }
    static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
}
