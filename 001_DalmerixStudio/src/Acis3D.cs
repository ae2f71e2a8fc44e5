/*
 * Reads an ACIS body into flat records and builds a mesh from them. It reads either the binary tag
 * stream or the text form into records that hold pointers, numbers, words and flags, and a
 * record's position in the list is the index that pointers refer to. Build walks each face record
 * through its loop and coedge chains to edge curves and vertex points, collecting each edge once
 * into Wire. Planes are triangulated with a Clipper union followed by ear clipping, while cone,
 * sphere and torus faces are sampled on parametric grids. Place then applies the first transform
 * record to every stored point, and any exception is caught by From and stored in Error.
 */
using System.Globalization;
using System.Text;
using Clipper2Lib;

namespace Dalmerix.Studio;

/// <summary>Đọc thân ACIS (SAB nhị phân hoặc SAT chữ) thành lưới: mỗi mặt (phẳng, nón / trụ, cầu, xuyến) chia tam giác theo
/// pháp tuyến của mặt cong (Rev = mặt đảo chiều), vòng biên; cạnh thân (Wire) và đường tham số (Iso) của mặt cong.
/// Mặt loại khác không dựng được thì đếm vào Approx.</summary>
public sealed class Acis3D
{
    /// <summary>
    /// Tri, Loops and Grid all hold flat x, y, z runs; Grid is row-major over u, so point (i, j)
    /// sits at index i·Gv + j.
    /// </summary>
    public sealed class Face
    {
        /// <summary>
        /// Starts empty, so a face whose surface type is unknown still carries an array that Place
        /// iterates over zero times.
        /// </summary>
        public float[] Tri = Array.Empty<float>();
        public List<float[]> Loops = new();
        /// <summary>
        /// Only Grid() sets these; Gu and Gv are point counts (segments + 1), and Grid stays null
        /// for planes.
        /// </summary>
        public float[] Grid; public int Gu, Gv;
        public bool Rev;
    }
    public readonly List<Face> Faces = new();
    public readonly List<float[]> Wire = new();
    public readonly List<float[]> Iso = new();
    /// <summary>
    /// Counts faces with no surface record, faces with an unhandled surface type, and cone faces
    /// with no boundary points.
    /// </summary>
    public int Approx;
    public string Error;

    /// <summary>
    /// Values keep file order inside each list; in text records Flags is true for
    /// "reversed"/"reverse".
    /// </summary>
    sealed class Rec { public string Name; public List<int> Ptr = new(); public List<double> Num = new(); public List<string> Words = new(); public List<bool> Flags = new(); }

    /// <summary>Đọc dữ liệu thân; null khi không có dữ liệu. Lỗi đọc nằm ở Error.</summary>
    public static Acis3D From(byte[] data, bool binary)
    {
        // Empty input yields null rather than an object carrying Error.
        if (data == null || data.Length == 0) return null;
        var a = new Acis3D();
        try
        {
            // The binary reader is used when the caller asks for it or when the marker appears in
            // the first 20 bytes; otherwise the data is decoded as UTF-8 text.
            var recs = binary || Encoding.ASCII.GetString(data, 0, Math.Min(20, data.Length)).Contains("BinaryFile") ? ReadSab(data) : ReadSat(Encoding.UTF8.GetString(data));
            // Anything thrown here, such as indexing a too-short number list, lands in Error, and
            // faces already added stay in Faces.
            a.Build(recs);
        }
        catch (Exception ex) { a.Error = ex.Message; }
        return a;
    }

    // ---------- đọc bản ghi ----------
    static List<Rec> ReadSab(byte[] d)
    {
        int p = Encoding.ASCII.GetString(d, 0, Math.Min(20, d.Length)).IndexOf("BinaryFile", StringComparison.Ordinal);
        if (p < 0) throw new InvalidDataException("không phải ACIS nhị phân");
        // Example: with the marker at offset 4, reading starts at 4 + 10 + 1 + 16 = 31.
        p += "BinaryFile".Length + 1 + 16;   // số phiên bản + 4 số nguyên đầu tệp
        var recs = new List<Rec>(); var cur = new Rec(); var name = new StringBuilder();
        // Each tag byte decides how many payload bytes follow and which list, if any, gets a
        // value; name pieces ending in 0x0E are joined with '-' until a 0x0D piece completes the
        // name.
        while (p < d.Length)
        {
            byte t = d[p++];
            switch (t)
            {
                // Appending on the terminator keeps a record's list position equal to the pointer
                // value other records use.
                case 0x11: recs.Add(cur); cur = new Rec(); name.Clear(); break;
                case 0x0D: case 0x0E:
                {
                    string s = Encoding.ASCII.GetString(d, p + 1, d[p]); p += 1 + d[p];
                    name.Append(s).Append(t == 0x0E ? "-" : "");
                    // ??= keeps the first completed name, so a later full string in the same
                    // record does not rename it; the unfinished record at the end marker is not
                    // appended.
                    if (t == 0x0D) { cur.Name ??= name.ToString(); name.Clear(); if (cur.Name == "End-of-ASM-data" || cur.Name == "End-of-ACIS-data") return recs; }
                    break;
                }
                case 0x02: p += 1; break;
                case 0x03: p += 2; break;
                // Nums filters NaN out, so integers never shift the positions that the geometry
                // code indexes.
                case 0x04: cur.Num.Add(double.NaN); p += 4; break;            // số nguyên: không lấy làm toạ độ
                case 0x05: p += 4; break;
                case 0x06: cur.Num.Add(BitConverter.ToDouble(d, p)); p += 8; break;
                case 0x07: cur.Words.Add(Encoding.ASCII.GetString(d, p + 1, d[p])); p += 1 + d[p]; break;
                case 0x08: { int n = BitConverter.ToUInt16(d, p); p += 2 + n; break; }
                case 0x12: { int n = BitConverter.ToInt32(d, p); p += 4 + n; break; }
                case 0x0A: cur.Flags.Add(true); break;
                case 0x0B: cur.Flags.Add(false); break;
                case 0x0C: cur.Ptr.Add(BitConverter.ToInt32(d, p)); p += 4; break;
                case 0x0F: case 0x10: break;
                // A triple of doubles is appended to Num as three separate numbers.
                case 0x13: case 0x14: for (int k = 0; k < 3; k++) cur.Num.Add(BitConverter.ToDouble(d, p + 8 * k)); p += 24; break;
                case 0x15: p += 4; break;
                // An unknown tag aborts reading, and the message carries its byte offset.
                default: throw new InvalidDataException("mã ACIS lạ 0x" + t.ToString("X2") + " ở byte " + (p - 1));
            }
        }
        // Without an end marker, all completed records are returned.
        return recs;
    }

    static List<Rec> ReadSat(string s)
    {
        var lines = s.Replace("\r", "").Split('\n');
        // The first three lines are treated as header; joining the rest with spaces lets one
        // record span several lines.
        var body = string.Join(" ", lines.Skip(3));
        var recs = new List<Rec>();
        // '#' ends each record, and list position is used as the pointer target index.
        foreach (var raw in body.Split('#'))
        {
            var tk = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tk.Length == 0) continue;
            if (tk[0].StartsWith("-")) tk = tk.Skip(1).ToArray();          // số thứ tự bản ghi
            if (tk.Length == 0 || tk[0].StartsWith("End-of")) break;
            var r = new Rec { Name = tk[0] };
            foreach (var w in tk.Skip(1))
            {
                // "$-1" parses to -1, which At later treats as no record.
                if (w.StartsWith("$")) r.Ptr.Add(int.Parse(w[1..], CultureInfo.InvariantCulture));
                else if (double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) r.Num.Add(v);
                else if (w == "forward" || w == "reversed" || w == "reverse") r.Flags.Add(w != "forward");
                else r.Words.Add(w);
            }
            recs.Add(r);
        }
        return recs;
    }

    // ---------- dựng lưới ----------
    List<Rec> R;
    /// <summary>
    /// An out-of-range index, including -1, gives null, and that null ends the loop and coedge
    /// chains.
    /// </summary>
    Rec At(int i) => i >= 0 && i < R.Count ? R[i] : null;
    // Bỏ con trỏ thuộc tính đầu bản ghi (và con trỏ thứ hai của đầu SAB dạng mới).
    static List<int> Ptrs(Rec r, bool sab) => r.Ptr.Skip(sab ? 2 : 1).ToList();
    /// <summary>
    /// Drops the NaN placeholders, so n[0] is the first real double of the record.
    /// </summary>
    static List<double> Nums(Rec r) => r.Num.Where(v => !double.IsNaN(v)).ToList();
    bool sab;

    void Build(List<Rec> recs)
    {
        R = recs;
        // A binary file whose first record is "asmheader" has two leading pointers, which Ptrs
        // skips.
        sab = recs.Count > 0 && recs[0].Name == "asmheader";
        // Shared across faces, so an edge bounding two faces adds only one Wire polyline.
        var edgesDone = new HashSet<int>();
        for (int i = 0; i < R.Count; i++)
        {
            if (R[i].Name != "face") continue;
            var fp = Ptrs(R[i], sab);                 // kế, vòng, vỏ, vỏ con, mặt cong
            bool rev = R[i].Flags.Count > 0 && R[i].Flags[0];
            var surf = At(fp.Count > 4 ? fp[4] : -1);
            var loops = new List<List<double[]>>();
            // A loop's first pointer is the next loop and its second is the first coedge; the
            // guard stops after 10000 loops if the chain cycles.
            for (int l = fp.Count > 1 ? fp[1] : -1, guard = 0; At(l) != null && guard < 10000; guard++)
            {
                var lr = At(l); var lp = Ptrs(lr, sab);
                loops.Add(LoopPts(lp.Count > 1 ? lp[1] : -1, edgesDone));
                l = lp.Count > 0 ? lp[0] : -1;
            }
            // Loops are flattened before the surface check, so unbuilt faces still keep their
            // boundaries.
            var f = new Face { Rev = rev, Loops = loops.Select(Flat).ToList() };
            // A face with no surface record is counted but not added to Faces, unlike an unhandled
            // type, which is added with an empty Tri.
            if (surf == null) { Approx++; continue; }
            var sn = Nums(surf);
            switch (surf.Name)
            {
                // Plane and Cone use the boundary loops; Sphere and Torus ignore them and mesh the
                // whole surface.
                case "plane-surface": f.Tri = Plane(sn, loops); break;
                case "cone-surface": Cone(f, sn, loops); break;
                case "sphere-surface": Sphere(f, sn); break;
                case "torus-surface": Torus(f, sn); break;
                default: Approx++; break;
            }
            Faces.Add(f);
        }
        // Runs after all faces are built, so the transform reaches Wire and Iso too, and each
        // point is moved once.
        Place();
    }

    /// <summary>Đặt mọi điểm theo bản ghi transform của thân: p' = (p·M)·s + t (M hàng-vector, rồi t, rồi s).</summary>
    void Place()
    {
        var tf = R.FirstOrDefault(r => r.Name == "transform");
        var t = tf == null ? null : Nums(tf);
        // Needs 13 numbers: 9 matrix entries, 3 translation values and 1 scale.
        if (t == null || t.Count < 13) return;
        void Xf(float[] a)
        {
            for (int i = 0; i + 2 < a.Length; i += 3)
            {
                double x = a[i], y = a[i + 1], z = a[i + 2];
                // Example: identity matrix, translation (1, 2, 3), scale 2: (1, 0, 0) becomes
                // (1·2+1, 0·2+2, 0·2+3) = (3, 2, 3).
                for (int k = 0; k < 3; k++) a[i + k] = (float)((x * t[k] + y * t[3 + k] + z * t[6 + k]) * t[12] + t[9 + k]);
            }
        }
        foreach (var f in Faces) { Xf(f.Tri); f.Loops.ForEach(Xf); if (f.Grid != null) Xf(f.Grid); }
        Wire.ForEach(Xf); Iso.ForEach(Xf);
    }

    static float[] Flat(List<double[]> pts) => pts.SelectMany(p => p.Select(v => (float)v)).ToArray();
    /// <summary>
    /// The vertex's last pointer names the point record, whose first three numbers are the
    /// coordinates; it returns null if any step is missing.
    /// </summary>
    double[] PointOfVertex(int v) { var vr = At(v); if (vr == null) return null; var pr = At(Ptrs(vr, sab).LastOrDefault(-1)); var n = pr == null ? null : Nums(pr); return n != null && n.Count >= 3 ? new[] { n[0], n[1], n[2] } : null; }

    List<double[]> LoopPts(int first, HashSet<int> edgesDone)
    {
        var o = new List<double[]>();
        // Follows each coedge's next pointer until it returns to the first coedge or hits null;
        // the guard caps it at 100000 steps.
        for (int c = first, guard = 0; At(c) != null && guard < 100000; guard++)
        {
            var cr = At(c); var cp = Ptrs(cr, sab);           // kế, trước, đối, cạnh
            bool rev = cr.Flags.Count > 0 && cr.Flags[0];
            var pts = EdgePts(cp.Count > 3 ? cp[3] : -1);
            // Stored before the reversal, so a Wire polyline keeps the edge's own direction;
            // single-point edges are not stored.
            if (cp.Count > 3 && edgesDone.Add(cp[3]) && pts.Count >= 2) Wire.Add(Flat(pts));
            // A reversed coedge flips the edge points so the loop runs in coedge order.
            if (rev) pts.Reverse();
            // Skipping points within 1e-9 of the last one stops an endpoint shared by adjacent
            // edges from appearing twice.
            foreach (var p in pts) if (o.Count == 0 || Dist(o[^1], p) > 1e-9) o.Add(p);
            c = cp.Count > 0 ? cp[0] : -1;
            if (c == first) break;
        }
        // Removes the closing point that repeats the loop start.
        if (o.Count > 1 && Dist(o[0], o[^1]) < 1e-9) o.RemoveAt(o.Count - 1);
        return o;
    }

    /// <summary>Điểm của cạnh từ đỉnh đầu tới đỉnh cuối: đoạn thẳng, hoặc cung ellipse chia 7.5°.</summary>
    List<double[]> EdgePts(int e)
    {
        var er = At(e); if (er == null) return new();
        var ep = Ptrs(er, sab);                              // đỉnh đầu, đỉnh cuối, coedge, đường
        var a = PointOfVertex(ep.Count > 0 ? ep[0] : -1); var b = PointOfVertex(ep.Count > 1 ? ep[1] : -1);
        var cur = At(ep.Count > 3 ? ep[3] : -1);
        if (a == null) return new();
        // A missing or non-ellipse curve gives a straight segment; a missing or coincident end
        // vertex gives a single point.
        if (cur == null || cur.Name != "ellipse-curve") return b == null || Dist(a, b) < 1e-12 ? new() { a } : new() { a, b };
        var n = Nums(cur);                                   // tâm, pháp tuyến, bán trục lớn, tỉ số
        // Assumes at least 9 numbers; a shorter list throws, and From catches it.
        double[] C = { n[0], n[1], n[2] }, N = Unit(new[] { n[3], n[4], n[5] }), M = { n[6], n[7], n[8] };
        double ratio = n.Count > 9 ? n[9] : 1, rM = Len(M);
        var Mu = Unit(M); var Q = Cross(N, Mu);
        // Dividing y by the ratio gives the ellipse's parameter angle rather than the geometric
        // angle.
        double Ang(double[] p) { double x = (p[0] - C[0]) * Mu[0] + (p[1] - C[1]) * Mu[1] + (p[2] - C[2]) * Mu[2], y = (p[0] - C[0]) * Q[0] + (p[1] - C[1]) * Q[1] + (p[2] - C[2]) * Q[2]; return Math.Atan2(y / Math.Max(1e-12, ratio), x); }
        double t0 = Ang(a), t1 = b == null ? t0 : Ang(b);
        while (t1 <= t0 + 1e-9) t1 += 2 * Math.PI;
        // Example: a quarter arc gives (π/2)/(π/24) = 12 steps and 13 points; a full turn gives 48
        // steps.
        int steps = Math.Max(1, (int)Math.Ceiling((t1 - t0) / (7.5 * Math.PI / 180)));
        var o = new List<double[]>();
        for (int i = 0; i <= steps; i++)
        {
            double t = t0 + (t1 - t0) * i / steps, c = Math.Cos(t) * rM, s = Math.Sin(t) * rM * ratio;
            o.Add(new[] { C[0] + Mu[0] * c + Q[0] * s, C[1] + Mu[1] * c + Q[1] * s, C[2] + Mu[2] * c + Q[2] * s });
        }
        return o;
    }

    /// <summary>Mặt phẳng: vòng chiếu lên hệ (U, N×U), chia tam giác (có lỗ), quay theo pháp tuyến N.</summary>
    static float[] Plane(List<double> n, List<List<double[]>> loops)
    {
        double[] P = { n[0], n[1], n[2] }, N = Unit(new[] { n[3], n[4], n[5] });
        // With V = N×U, counter-clockwise in (U, V) is counter-clockwise about N, which matches
        // Triangulate's output winding.
        double[] U = n.Count >= 9 ? Unit(new[] { n[6], n[7], n[8] }) : Perp(N); var V = Cross(N, U);
        var paths = new PathsD();
        foreach (var l in loops)
        {
            // Loops with fewer than three points cannot bound area and are skipped.
            if (l.Count < 3) continue;
            var pth = new PathD();
            foreach (var p in l) pth.Add(new PointD(Dot(Sub(p, P), U), Dot(Sub(p, P), V)));
            paths.Add(pth);
        }
        var o = new List<float>();
        // Each 2D vertex is lifted back to 3D as P + U·x + V·y.
        foreach (var t in Triangulate(paths))
            foreach (var q in t) for (int k = 0; k < 3; k++) o.Add((float)(P[k] + U[k] * q.x + V[k] * q.y));
        return o.ToArray();
    }

    /// <summary>Nón / trụ: lưới theo góc quanh trục và độ cao, trong khoảng mà các vòng biên phủ; bán kính nội suy theo độ cao.</summary>
    void Cone(Face f, List<double> n, List<List<double[]>> loops)
    {
        double[] P = { n[0], n[1], n[2] }, A = Unit(new[] { n[3], n[4], n[5] }), U = Unit(new[] { n[6], n[7], n[8] }); var V = Cross(A, U);
        var pts = loops.SelectMany(l => l).ToList(); if (pts.Count == 0) { Approx++; return; }
        double h0 = double.MaxValue, h1 = double.MinValue, r0 = 0, r1 = 0, a0 = double.MaxValue, a1 = double.MinValue;
        // Scans every boundary point for the height range along A, the largest radius at each
        // extreme height, and the angle range of points off the axis.
        foreach (var p in pts)
        {
            var d = Sub(p, P); double h = Dot(d, A), x = Dot(d, U), y = Dot(d, V), r = Math.Sqrt(x * x + y * y), a = Math.Atan2(y, x);
            if (h < h0 - 1e-9) { h0 = h; r0 = r; } else if (Math.Abs(h - h0) < 1e-9) r0 = Math.Max(r0, r);
            if (h > h1 + 1e-9) { h1 = h; r1 = r; } else if (Math.Abs(h - h1) < 1e-9) r1 = Math.Max(r1, r);
            if (r > 1e-9) { a0 = Math.Min(a0, a); a1 = Math.Max(a1, a); }
        }
        // A spread above 270° is treated as a full turn from -π to π.
        bool full = a1 - a0 > 1.5 * Math.PI;
        if (full) { a0 = -Math.PI; a1 = Math.PI; }
        // The grid has 48 angle steps and 1 height step, with the radius linear in height; for
        // example, h0=0, r0=2, h1=10, r1=4 gives r=3 at t=0.5 (h=5).
        Grid(f, 48, 1, (s, t) =>
        {
            double a = a0 + (a1 - a0) * s, h = h0 + (h1 - h0) * t, r = r0 + (r1 - r0) * t, c = Math.Cos(a) * r, si = Math.Sin(a) * r;
            return new[] { P[0] + A[0] * h + U[0] * c + V[0] * si, P[1] + A[1] * h + U[1] * c + V[1] * si, P[2] + A[2] * h + U[2] * c + V[2] * si };
        });
    }

    void Sphere(Face f, List<double> n)
    {
        // The radius is taken as an absolute value, so a negative radius still yields a sphere of
        // the same size.
        double[] C = { n[0], n[1], n[2] }; double r = Math.Abs(n[3]);
        double[] U = n.Count >= 7 ? Unit(new[] { n[4], n[5], n[6] }) : new[] { 1.0, 0, 0 }, N = n.Count >= 10 ? Unit(new[] { n[7], n[8], n[9] }) : new[] { 0.0, 0, 1 }; var V = Cross(N, U);
        Grid(f, 48, 24, (s, t) =>
        {
            // s maps to longitude 0..2π and t to latitude -π/2..π/2; the rows collapse at the
            // poles.
            double a = 2 * Math.PI * s, b = Math.PI * (t - 0.5), cb = Math.Cos(b) * r;
            return new[] { C[0] + (U[0] * Math.Cos(a) + V[0] * Math.Sin(a)) * cb + N[0] * Math.Sin(b) * r, C[1] + (U[1] * Math.Cos(a) + V[1] * Math.Sin(a)) * cb + N[1] * Math.Sin(b) * r, C[2] + (U[2] * Math.Cos(a) + V[2] * Math.Sin(a)) * cb + N[2] * Math.Sin(b) * r };
        });
    }

    void Torus(Face f, List<double> n)
    {
        // R0 is the distance from the centre to the tube centre and r is the tube radius.
        double[] C = { n[0], n[1], n[2] }, N = Unit(new[] { n[3], n[4], n[5] }); double R0 = n[6], r = Math.Abs(n[7]);
        double[] U = n.Count >= 11 ? Unit(new[] { n[8], n[9], n[10] }) : Perp(N); var V = Cross(N, U);
        Grid(f, 48, 24, (s, t) =>
        {
            double a = 2 * Math.PI * s, b = 2 * Math.PI * t, rr = R0 + r * Math.Cos(b);
            return new[] { C[0] + (U[0] * Math.Cos(a) + V[0] * Math.Sin(a)) * rr + N[0] * r * Math.Sin(b), C[1] + (U[1] * Math.Cos(a) + V[1] * Math.Sin(a)) * rr + N[1] * r * Math.Sin(b), C[2] + (U[2] * Math.Cos(a) + V[2] * Math.Sin(a)) * rr + N[2] * r * Math.Sin(b) };
        });
    }

    /// <summary>Lưới (gu+1)×(gv+1) điểm của mặt tham số, hai tam giác mỗi ô; đường tham số dọc theo 4 góc.</summary>
    void Grid(Face f, int gu, int gv, Func<double, double, double[]> at)
    {
        var g = new double[gu + 1, gv + 1][];
        // Samples the surface at even parameter steps: for gu = 48, s steps by 1/48.
        for (int i = 0; i <= gu; i++) for (int j = 0; j <= gv; j++) g[i, j] = at((double)i / gu, (double)j / gv);
        var tri = new List<float>();
        // Drops triangles with a cross-product length under 1e-12, such as those at sphere poles
        // or a cone apex.
        void T(double[] a, double[] b, double[] c) { if (Len(Cross(Sub(b, a), Sub(c, a))) < 1e-12) return; foreach (var p in new[] { a, b, c }) foreach (var v in p) tri.Add((float)v); }
        // Each cell is split along its (i, j)–(i+1, j+1) diagonal.
        for (int i = 0; i < gu; i++) for (int j = 0; j < gv; j++) { T(g[i, j], g[i + 1, j], g[i + 1, j + 1]); T(g[i, j], g[i + 1, j + 1], g[i, j + 1]); }
        f.Tri = tri.ToArray(); f.Gu = gu + 1; f.Gv = gv + 1;
        f.Grid = Enumerable.Range(0, (gu + 1) * (gv + 1)).SelectMany(k => g[k / (gv + 1), k % (gv + 1)]).Select(v => (float)v).ToArray();
        // For gu = 48 the step is 12, so iso lines run at i = 0, 12, 24 and 36, each spanning the
        // whole v range.
        for (int i = 0; i < gu; i += Math.Max(1, gu / 4)) Iso.Add(Enumerable.Range(0, gv + 1).SelectMany(j => g[i, j]).Select(v => (float)v).ToArray());
    }

    /// <summary>Chia đa giác có lỗ (chẵn-lẻ) thành tam giác ngược chiều kim đồng hồ: nối lỗ vào vòng ngoài rồi cắt tai.</summary>
    public static List<PointD[]> Triangulate(PathsD paths)
    {
        var o = new List<PointD[]>();
        // The even-odd union normalises the loops into positive-area outer rings and negative-area
        // holes, with 8-decimal precision.
        var polys = Clipper.Union(paths, null, FillRule.EvenOdd, 8);
        var outers = polys.Where(p => Clipper.Area(p) > 0).ToList(); var holes = polys.Where(p => Clipper.Area(p) < 0).ToList();
        foreach (var outer in outers)
        {
            var ring = new List<PointD>(outer);
            // A hole belongs to an outer ring when its first vertex lies inside it; holes are
            // bridged rightmost first.
            foreach (var h in holes.Where(h => h.Count > 0 && Clipper.PointInPolygon(h[0], outer) == PointInPolygonResult.IsInside).OrderByDescending(h => h.Max(p => p.x)))
            {
                // nối điểm phải nhất của lỗ với đỉnh gần nhất của vòng nhìn thấy được
                int hi = 0; for (int k = 1; k < h.Count; k++) if (h[k].x > h[hi].x) hi = k;
                var hp = h[hi]; int best = -1; double bd = double.MaxValue;
                for (int k = 0; k < ring.Count; k++)
                {
                    double d = (ring[k].x - hp.x) * (ring[k].x - hp.x) + (ring[k].y - hp.y) * (ring[k].y - hp.y);
                    // Keeps the nearest ring vertex whose bridge segment crosses no ring or hole
                    // edge.
                    if (d < bd && Visible(ring, h, hp, ring[k])) { bd = d; best = k; }
                }
                // A hole with no visible vertex is not bridged and so is not cut out.
                if (best < 0) continue;
                var ins = new List<PointD>();
                // Example: for a 4-point hole with hi=2, it inserts h2, h3, h0, h1, h2 and then
                // ring[best], so the bridge is walked in both directions.
                for (int k = 0; k <= h.Count; k++) ins.Add(h[(hi + k) % h.Count]);
                ins.Add(ring[best]);
                ring.InsertRange(best + 1, ins);
            }
            // cắt tai
            var idx = Enumerable.Range(0, ring.Count).ToList(); int guard = 0;
            // The guard bounds the clipping passes at 100000.
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    PointD a = ring[idx[(k + idx.Count - 1) % idx.Count]], b = ring[idx[k]], c = ring[idx[(k + 1) % idx.Count]];
                    // Reflex and collinear corners are not ears in this counter-clockwise ring.
                    if (Cr(a, b, c) <= 1e-12) continue;
                    bool inside = false;
                    foreach (int m in idx)
                    {
                        var p = ring[m];
                        if (Same(p, a) || Same(p, b) || Same(p, c)) continue;
                        // A point lying on a triangle edge counts as inside, so that ear is
                        // rejected.
                        if (Cr(a, b, p) >= 0 && Cr(b, c, p) >= 0 && Cr(c, a, p) >= 0) { inside = true; break; }
                    }
                    if (inside) continue;
                    // Removing the ear tip changes the neighbours, so the scan restarts.
                    o.Add(new[] { a, b, c }); idx.RemoveAt(k); cut = true; break;
                }
                // If no ear is found, a vertex is dropped without emitting a triangle so that the
                // loop still shrinks.
                if (!cut) { idx.RemoveAt(0); }
            }
            // The last three indices become a triangle only if they turn counter-clockwise.
            if (idx.Count == 3 && Cr(ring[idx[0]], ring[idx[1]], ring[idx[2]]) > 1e-12) o.Add(new[] { ring[idx[0]], ring[idx[1]], ring[idx[2]] });
        }
        return o;
    }
    static bool Same(PointD a, PointD b) => Math.Abs(a.x - b.x) < 1e-12 && Math.Abs(a.y - b.y) < 1e-12;
    /// <summary>
    /// Gives twice the signed area, which is positive when a, b, c turn counter-clockwise.
    /// </summary>
    static double Cr(PointD a, PointD b, PointD c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    static bool Visible(List<PointD> ring, PathD hole, PointD p, PointD q)
    {
        // Counts only proper crossings; segments that touch p or q are excluded so that edges
        // meeting at the bridge ends do not block it.
        bool X(PointD a, PointD b) => !Same(a, p) && !Same(a, q) && !Same(b, p) && !Same(b, q) && Cr(p, q, a) * Cr(p, q, b) < 0 && Cr(a, b, p) * Cr(a, b, q) < 0;
        for (int k = 0; k < ring.Count; k++) if (X(ring[k], ring[(k + 1) % ring.Count])) return false;
        for (int k = 0; k < hole.Count; k++) if (X(hole[k], hole[(k + 1) % hole.Count])) return false;
        return true;
    }

    static double Dist(double[] a, double[] b) => Len(Sub(a, b));
    static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    static double Len(double[] a) => Math.Sqrt(Dot(a, a));
    /// <summary>
    /// A near-zero vector falls back to +Z instead of dividing by zero.
    /// </summary>
    static double[] Unit(double[] a) { double l = Len(a); return l < 1e-15 ? new[] { 0.0, 0, 1 } : new[] { a[0] / l, a[1] / l, a[2] / l }; }
    static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    /// <summary>
    /// Crosses with X unless n is close to X, in which case Y is used, so the cross product stays
    /// well away from zero.
    /// </summary>
    static double[] Perp(double[] n) => Unit(Math.Abs(n[0]) < 0.9 ? Cross(n, new[] { 1.0, 0, 0 }) : Cross(n, new[] { 0.0, 1, 0 }));
}
