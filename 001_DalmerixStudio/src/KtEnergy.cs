/*
 * Checks a CAD drawing's building envelope for energy performance: wall thermal resistance, roof
 * thermal resistance, and solar gain through glazing for each facade direction. Check walks the
 * storeys in elevation order. For each storey it unions wall and room outlines into one outer
 * boundary, splits that boundary into facade edges with compass bearings, and attaches door/window
 * inserts and curtain-wall glazing to the nearest parallel edge. When shading is requested and
 * doors exist, a 3D model supplies downward faces of slabs and roofs for overhang detection
 * (HShade), while wall and column footprints feed side-fin detection (VShade); ShadeA turns each
 * result into a credit factor. All figures, notes and any early-exit Error go into one Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp.Entities;
using Clipper2Lib;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>KT – Hiệu chỉnh năng lượng QCVN 09:2017/BXD.</summary>
public static class KtEnergy
{
    /// <summary>
    /// Invariant culture so number parsing and formatting use '.' as the decimal separator whatever
    /// the machine locale.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    public const double HN = 25.0;                 // hệ số truyền ngoài
    /// <summary>
    /// R0 adds the reciprocal of these as the inner surface term: 1/7.692 ≈ 0.130 for walls,
    /// 1/5.882 ≈ 0.170 for roofs.
    /// </summary>
    public const double HTWall = 7.692, HTRoofDown = 5.882;
    public const string NorthKey = "nlHuongBac";

    /// <summary>Đường cong ShgcMax theo tỉ lệ WWR (%).</summary>
    static readonly double[] WwrRows = { 20, 30, 40, 50, 60, 70, 80, 90, 100 };
    /// <summary>
    /// Each curve lines up index-for-index with WwrRows. ShgcMax picks ShN for class 'B' and ShS
    /// for class 'N'.
    /// </summary>
    static readonly double[] ShN = { .90, .64, .50, .40, .33, .27, .23, .20, .17 };
    static readonly double[] ShS = { .90, .70, .56, .45, .39, .33, .28, .25, .22 };
    static readonly double[] ShO = { .80, .58, .46, .38, .32, .27, .23, .20, .17 }; // hướng khác
    /// <summary>
    /// Ordered clockwise in 45° steps starting at bearing 0, so Dir8Name can index it by rounded
    /// bearing / 45.
    /// </summary>
    static readonly string[] Dir8 = { "Bắc", "Đông Bắc", "Đông", "Đông Nam", "Nam", "Tây Nam", "Tây", "Tây Bắc" };

    // Hệ số A che nắng ngang (TabH) và đứng (TabV), hàng ứng với PF = 0.1 … 1.0. Cột: 0=Bắc, 1=Nam, 2=hướng khác.
    static readonly double[,] TabH = {
        {1.23,1.20,1.09},{1.43,1.39,1.19},{1.56,1.39,1.30},{1.64,1.39,1.41},{1.69,1.39,1.54},
        {1.75,1.39,1.64},{1.79,1.39,1.75},{1.82,1.39,1.85},{1.85,1.39,1.96},{1.85,1.39,2.08}};
    /// <summary>
    /// Row i of TabH and TabV is the PF = (i + 1) / 10 row. ShadeA interpolates linearly between
    /// neighbouring rows.
    /// </summary>
    static readonly double[,] TabV = {
        {1.25,1.11,1.01},{1.52,1.19,1.03},{1.75,1.22,1.05},{1.82,1.25,1.06},{1.85,1.28,1.09},
        {1.85,1.30,1.10},{1.89,1.30,1.12},{1.89,1.30,1.14},{1.89,1.30,1.16},{1.89,1.30,1.18}};

    /// <summary>
    /// Linear interpolation on the curve for the class. Example: class 'K' at WWR 45 % falls in the
    /// 40–50 segment, giving .46 + (.38 − .46)·5/10 = .42. Input is clamped to 20–100 first, so a
    /// WWR of 0 (no facade area) reads the 20 % value.
    /// </summary>
    public static double ShgcMax(char dir, double wwr)
    {
        // Any class character other than 'N' or 'B' uses the "other direction" curve.
        double[] c = dir == 'N' ? ShS : (dir == 'B' ? ShN : ShO);
        wwr = Math.Max(WwrRows[0], Math.Min(WwrRows[^1], wwr));
        for (int i = 0; i + 1 < WwrRows.Length; i++)
            if (wwr <= WwrRows[i + 1])
                return c[i] + (c[i + 1] - c[i]) * (wwr - WwrRows[i]) / (WwrRows[i + 1] - WwrRows[i]);
        // Only a NaN WWR reaches here, because it fails every comparison; the last value is
        // returned.
        return c[^1];
    }

    /// <summary>Phương vị (độ, tính từ hướng Bắc) của pháp tuyến (nx, ny) khi hướng Bắc của bản vẽ
    /// lệch <paramref name="northDeg"/>°.</summary>
    public static double Bearing(double nx, double ny, double northDeg)
    {
        // Subtracts the normal's math angle (counter-clockwise from +X) from the north angle, so
        // bearings increase clockwise. Example: northDeg 90 with normal (1, 0) gives 90, which is
        // Dir8 index 2. The C# % keeps the sign of its operand, so negative results are shifted
        // into [0, 360).
        double d = northDeg - Math.Atan2(ny, nx) * 180 / Math.PI; d %= 360; if (d < 0) d += 360;
        return d;
    }

    /// <summary>'B' = Bắc, 'N' = Nam, 'K' = hướng khác.</summary>
    public static char Class(double bearing) =>
        bearing <= 22.5 || bearing >= 337.5 ? 'B' :
        Math.Abs(bearing - 180) <= 22.5 ? 'N' : 'K';
    /// <summary>
    /// Rounds to the nearest 45° sector. The % 8 folds 337.5–360 back to index 0: for example, 350
    /// / 45 ≈ 7.78 rounds to 8, and 8 % 8 = 0.
    /// </summary>
    public static string Dir8Name(double bearing) =>
        Dir8[(int)Math.Round(bearing / 45) % 8];

    // ─── R₀ (QCVN 09:2017/BXD) ───
    public const double R0Wall = .56, R0Roof = 1.00;

    /// <summary>
    /// Conductivity lookup on the upper-cased code. A null code, an empty code and any unknown code
    /// all fall back to .81. "SON" returns 0, which R0 skips, so that layer adds no resistance.
    /// </summary>
    public static double Lambda(string code) => (code ?? "").ToUpperInvariant() switch
    {
        "VUA" => .93, "DAC" or "GACH" or "CHUNG" or "KHONG" or "GACHLANEM" => .81, "GACHRONG" => .52,
        "BT" => 1.20, "BTCT" => 1.55, "AAC" => .153, "THACHCAO" => .23, "EPS" or "XPS" or "CACHNHIET" => .04,
        "TON" or "THEP" => 58, "KINH" => .78, "OPDA" or "DA" => 2.30, "OPGACH" => 1.30,
        "SON" => 0, _ => .81,
    };

    /// <summary>R₀ = 0.04 + 1/α + Σδ/λ + ra.</summary>
    public static double R0(IEnumerable<Tuple<string, double>> layers, bool roof, double ra = 0)
    {
        // Example for "VUA:15|GACH:220|VUA:15": 0.04 + 0.130 + 2·(0.015/0.93) + 0.22/0.81 ≈ 0.474,
        // below the 0.56 wall limit used in Check. An empty layer list leaves only the surface
        // terms plus ra.
        double r = 0.04 + (roof ? 1 / HTRoofDown : 1 / HTWall) + ra;
        foreach (var (t, mm) in layers)
        {
            double l = Lambda(t);
            // Thickness is in mm, hence /1000. Layers with zero conductivity or non-positive
            // thickness are skipped, which also avoids division by zero.
            if (l > 0 && mm > 0) r += mm / 1000.0 / l;
        }
        return r;
    }

    /// <summary>Đọc chuỗi lớp dạng "MÃ:dày|MÃ:dày" (mm).</summary>
    public static List<Tuple<string, double>> Parse(string spec)
    {
        // Each '|' piece is trimmed, loses a trailing '*', drops everything from '@' onward, and
        // splits on ':'. For example, "gach:220*" becomes ("GACH", 220). Pieces with no parsable
        // number after ':' are dropped silently. A comma decimal is accepted. Extra ':' parts are
        // ignored.
        var l = new List<Tuple<string, double>>();
        foreach (var raw in (spec ?? "").Split('|'))
        {
            var x = raw.Trim().TrimEnd('*').Split('@')[0].Split(':');
            if (x.Length >= 2 && double.TryParse(x[1].Replace(',', '.'), NumberStyles.Float, CI, out double t))
                l.Add(Tuple.Create(x[0].Trim().ToUpperInvariant(), t));
        }
        return l;
    }

    /// <summary>R₀ tham chiếu cho tường vữa 15 + lõi + vữa 15. null nếu mã/bề dày ngoài bảng.</summary>
    public static double? Appendix6(List<Tuple<string, double>> l)
    {
        // A match needs exactly three layers, with 15 mm (±0.5) of "VUA" on both outer sides. Any
        // other shape returns null.
        if (l.Count != 3 || l[0].Item1 != "VUA" || l[2].Item1 != "VUA" || Math.Abs(l[0].Item2 - 15) > .5 || Math.Abs(l[2].Item2 - 15) > .5) return null;
        string ca = l[1].Item1; double v = l[1].Item2;
        switch (ca)
        {
            // A 100–110 mm core matches the first value (|100 − 105| < 6), and 220 ±1 mm matches
            // the second. Other thicknesses give null. The result is stored as Ref6 and does not
            // affect a wall's Ok flag.
            case "GACH": return Math.Abs(v - 105) < 6 || Math.Abs(v - 110) < 1 ? .48 : Math.Abs(v - 220) < 1 ? .62 : null;
            case "GACHRONG": return Math.Abs(v - 105) < 6 || Math.Abs(v - 110) < 1 ? .55 : Math.Abs(v - 220) < 1 ? .77 : null;
            case "AAC": return Math.Abs(v - 100) < 1 ? 1.00 : Math.Abs(v - 200) < 1 ? 1.65 : null;
            default: return null;
        }
    }

    /// <summary>
    /// NaN or PF below 0.1 means no shading credit, so the factor is 1. Windows whose PfH or PfV
    /// was never raised keep 0 and land here.
    /// </summary>
    public static double ShadeA(bool vertical, char cls, double pf)
    {
        if (double.IsNaN(pf) || pf < .1 - 1e-12) return 1;
        int c = cls == 'B' ? 0 : cls == 'N' ? 1 : 2;
        var t = vertical ? TabV : TabH;
        // q is a fractional row index. Example: pf 0.35 gives q = 2.5, so i = 2 and f = .5,
        // halfway between the 0.3 and 0.4 rows; for horizontal shading, class 'K', that is (1.30 +
        // 1.41)/2 = 1.355. PF above 1 is capped at row 9. The 1e-12 keeps values like 0.3 on their
        // exact row despite rounding.
        double q = Math.Min(1, pf) * 10 - 1; int i = (int)Math.Floor(q + 1e-12);
        if (i >= 9) return t[9, c];
        double f = Math.Max(0, q - i); return t[i, c] + f * (t[i + 1, c] - t[i, c]);
    }

    /// <summary>Mặt phẳng đa giác: Z = Pz − (Nx·(x−Px)+Ny·(y−Py))/Nz.</summary>
    internal sealed class HFace
    {
        /// <summary>
        /// P holds (x, y, z) vertices. (Px, Py, Pz) is a point on the plane and N its normal. Z
        /// solves the plane equation for z, so Nz must be non-zero. BottomFaces drops near-vertical
        /// faces, and the formula gives the same height whichever way the normal points.
        /// </summary>
        public List<double[]> P = new(); public double Px, Py, Pz, Nx, Ny, Nz;
        /// <summary>
        /// The bounds start inverted so the first Min/Max update replaces them.
        /// </summary>
        public double Zmin = 1e300, Zmax = -1e300, X0 = 1e300, Y0 = 1e300, X1 = -1e300, Y1 = -1e300;
        public double Z(double x, double y) => Pz - (Nx * (x - Px) + Ny * (y - Py)) / Nz;
        /// <summary>
        /// Builds a horizontal face from x,y pairs. With Nx = Ny = 0 and Nz = −1, Z returns z
        /// everywhere. At least one pair is required, since xy[0] and xy[1] are read.
        /// </summary>
        public static HFace Flat(double z, params double[] xy)
        {
            var f = new HFace { Nz = -1, Pz = z, Zmin = z, Zmax = z };
            for (int i = 0; i + 1 < xy.Length; i += 2) { f.P.Add(new double[] { xy[i], xy[i + 1], z }); f.X0 = Math.Min(f.X0, xy[i]); f.X1 = Math.Max(f.X1, xy[i]); f.Y0 = Math.Min(f.Y0, xy[i + 1]); f.Y1 = Math.Max(f.Y1, xy[i + 1]); }
            f.Px = xy[0]; f.Py = xy[1]; return f;
        }
    }

    /// <summary>Mặt đáy của sàn và mái từ mô hình 3D.</summary>
    internal static List<HFace> BottomFaces(Kt3D.Result m)
    {
        // Only parts whose category, or failing that layer name, marks them as slab or roof are
        // used. The part may carry a convex hull, an extruded quad or a boundary-rep body, and
        // each is handled by its own branch.
        var o = new List<HFace>();
        // Anchors the plane at the first vertex and fills the z range and x/y bounds that HShade
        // uses for fast rejection.
        Action<HFace> add = h =>
        {
            h.Px = h.P[0][0]; h.Py = h.P[0][1]; h.Pz = h.P[0][2];
            foreach (var v in h.P) { h.Zmin = Math.Min(h.Zmin, v[2]); h.Zmax = Math.Max(h.Zmax, v[2]); h.X0 = Math.Min(h.X0, v[0]); h.Y0 = Math.Min(h.Y0, v[1]); h.X1 = Math.Max(h.X1, v[0]); h.Y1 = Math.Max(h.Y1, v[1]); }
            o.Add(h);
        };
        foreach (var p in m.Parts)
        {
            string c = !string.IsNullOrEmpty(p.Cat) ? p.Cat : (p.Layer ?? "").ToUpperInvariant() == "KT-3D-SAN" ? "SAN" : (p.Layer ?? "").ToUpperInvariant() == "KT-3D-MAI" ? "MAI" : "";
            if (c != "SAN" && c != "MAI") continue;
            if (p.B == null && p.HullPts != null && p.HullFaces != null)
            {   // vỏ lồi: chỉ lấy mặt hướng xuống
                foreach (var ix in p.HullFaces)
                {
                    if (ix.Length < 3) continue;
                    var f = new HFace(); foreach (int vi in ix) f.P.Add(p.HullPts[vi]);
                    double bnx = 0, bny = 0, bnz = 0;
                    // Newell's method: the summed cross terms give a normal whose length is twice
                    // the polygon area, so its direction follows the vertex winding of HullFaces.
                    for (int i = 0; i < f.P.Count; i++) { var a = f.P[i]; var b = f.P[(i + 1) % f.P.Count]; bnx += (a[1] - b[1]) * (a[2] + b[2]); bny += (a[2] - b[2]) * (a[0] + b[0]); bnz += (a[0] - b[0]) * (a[1] + b[1]); }
                    double len = Math.Sqrt(bnx * bnx + bny * bny + bnz * bnz);
                    // Keeps only faces whose unit normal has z below −0.3, meaning they point
                    // downward. Degenerate faces with zero area are also dropped.
                    if (len < 1e-9 || bnz / len > -0.3) continue;
                    f.Nx = bnx / len; f.Ny = bny / len; f.Nz = bnz / len; add(f);
                }
                continue;
            }
            // An extruded quad thicker than 0.5 contributes a single flat underside at its bottom
            // elevation Zb.
            if (p.B == null && p.Quad != null && p.Quad.Count >= 3 && p.Zt - p.Zb > .5)
            {
                var f = new HFace { Nz = -1 };
                foreach (var v in p.Quad) f.P.Add(new double[] { v[0], v[1], p.Zb });
                add(f);
                continue;
            }
            if (p.B == null) continue;
            // mặt đứng và mặt nửa TRÊN phải bỏ
            double zil = 1e300, zax = -1e300; foreach (var v in p.B.V) { zil = Math.Min(zil, v[2]); zax = Math.Max(zax, v[2]); }
            foreach (var f in p.B.F)
            {
                // Only faces of kind 0 are read, and only their first loop.
                if (f.Kind != 0 || f.Loops.Count == 0) continue;
                var ff = new HFace();
                // Edge indices are 1-based and signed: positive means traverse V0→V1, so the start
                // is V0; negative starts at V1. Edges of kind 2 add no vertex.
                foreach (int ox in f.Loops[0]) { var e = p.B.E[Math.Abs(ox) - 1]; if (e.Kind != 2) ff.P.Add(p.B.V[ox > 0 ? e.V0 : e.V1]); }
                if (ff.P.Count < 3) continue;
                double bnx = 0, bny = 0, bnz = 0, zc = 0;
                for (int i = 0; i < ff.P.Count; i++)
                {
                    var a = ff.P[i]; var n = ff.P[(i + 1) % ff.P.Count];
                    bnx += (a[1] - n[1]) * (a[2] + n[2]); bny += (a[2] - n[2]) * (a[0] + n[0]); bnz += (a[0] - n[0]) * (a[1] + n[1]); zc += a[2];
                }
                double len = Math.Sqrt(bnx * bnx + bny * bny + bnz * bnz);
                // Unlike the hull branch, the normal's sign is not checked here, so upward faces
                // survive this test and the upper-half test below removes them.
                if (len < 1e-9 || Math.Abs(bnz) / len < 0.3) continue;   // bỏ mặt gần đứng
                zc /= ff.P.Count;
                if (zc > (zil + zax) / 2 - 1e-6) continue;   // nửa trên
                ff.Nx = bnx / len; ff.Ny = bny / len; ff.Nz = bnz / len; add(ff);
            }
        }
        return o;
    }

    /// <summary>Che nắng ngang: dò các mặt đáy sàn/mái phía trên cửa.</summary>
    internal static void HShade(Win w, List<HFace> hf, double ax, double ay, double ux, double uy, double nx, double ny, double u0, double vg, double zs, double zt, double zcap)
    {
        // (ax, ay) is the facade edge start, (ux, uy) the edge direction and (nx, ny) its outward
        // normal. u0 is the opening centre along the edge and vg its offset from the edge line. zs
        // and zt are sill and head heights, and zcap is the search ceiling. Faces are searched
        // within W + 6000 mm of the centre.
        double hx = ax + u0 * ux, hy = ay + u0 * uy, r = w.W + 6000;
        double xA = hx - r, xB = hx + r, yA = hy - r, yB = hy + r;
        foreach (var f in hf)
        {
            // Cheap rejection: the face is entirely below head − 50, entirely above the ceiling,
            // or outside the search square.
            if (f.Zmax < zt - 50 || f.Zmin > zcap || f.X1 < xA || f.X0 > xB || f.Y1 < yA || f.Y0 > yB) continue;
            double th = 1e300, zmx = -1e300; bool hit = true;
            // Nine samples spread from 10 % to 90 % of the opening width. Every sample must find
            // the face, so only an overhang spanning the whole sampled width counts.
            for (int j = 0; j < 9 && hit; j++)
            {
                double sd = u0 - w.W / 2 + w.W * (0.1 + 0.8 * j / 8.0);
                double px = ax + sd * ux, py = ay + sd * uy;
                var xs = new List<double>();
                for (int i = 0; i < f.P.Count; i++)
                {
                    var p = f.P[i]; var q = f.P[(i + 1) % f.P.Count];
                    double ex = q[0] - p[0], ey = q[1] - p[1], den = nx * ey - ny * ex;
                    if (Math.Abs(den) < 1e-12) continue;
                    // Solves point + t·n = p + k·e. Here t is the outward distance along the
                    // normal and k the position on the polygon edge. The half-open k range stops a
                    // shared vertex from being counted twice.
                    double db = p[0] - px, dc = p[1] - py, t = (db * ey - dc * ex) / den, k = (db * ny - dc * nx) / den;
                    if (k >= 0 && k < 1) xs.Add(t);
                }
                xs.Sort();
                double a0 = double.NaN, b1 = double.NaN;
                // Sorted crossings pair into inside intervals. The chosen interval must start no
                // more than 150 mm out from the edge line and end beyond 30 mm, and the one
                // reaching farthest wins.
                for (int i = 0; i + 1 < xs.Count; i += 2)
                    if (xs[i] <= 150 && xs[i + 1] > 30 && (double.IsNaN(b1) || xs[i + 1] > b1)) { a0 = xs[i]; b1 = xs[i + 1]; }
                if (double.IsNaN(b1)) { hit = false; break; }
                // The plane height is read 1 mm inside the interval start, or at the edge line if
                // the interval starts behind it.
                double bw = Math.Max(a0, 0) + 1, zp = f.Z(px + bw * nx, py + bw * ny);
                if (zp < zt - 50 || zp > zcap) { hit = false; break; }
                // The projection is the shortest exit distance beyond the opening plane (exit
                // minus vg) across samples. The height is the highest underside found.
                th = Math.Min(th, b1 - vg); zmx = Math.Max(zmx, zp);
            }
            if (!hit) continue;
            // Example: sill at 900, head at 2400, underside at 2700 and projection 900 give H =
            // 1800, pf = 0.5 and DH = 300/1800 ≈ 0.167. Only a face with a larger pf than before
            // replaces the stored values.
            double H = zmx - zs; if (H <= 1) continue;
            double pf = th / H;
            if (pf > w.PfH) { w.PfH = pf; w.BH = th; w.HH = H; w.DH = Math.Max(0, zmx - zt) / H; }
        }
    }

    /// <summary>Che nắng đứng: dò khối tường/cột hai bên cửa.</summary>
    internal static void VShade(Win w, PathsD solids, double ax, double ay, double ux, double uy, double nx, double ny, double u0, double vg)
    {
        // The probe runs on both sides: side −1 looks back along the edge direction and +1
        // forward.
        if (solids.Count == 0) return;
        for (int side = -1; side <= 1; side += 2)
        {
            // Example W = 1800: the probe spans 880 to 1120 mm from the centre along the edge, and
            // 30 to 4000 mm outward.
            double r = w.W / 2 - 20, off = w.W / 2 + w.W / 9 + 20;
            Func<double, double, PointD> at = (uu, vv) => new PointD(ax + (u0 + side * uu) * ux + vv * nx, ay + (u0 + side * uu) * uy + vv * ny);
            var dom = new PathD { at(r, 30), at(off, 30), at(off, 4000), at(r, 4000) };
            // Reoriented to positive winding before intersecting with the solids.
            if (!Clipper.IsPositive(dom)) dom.Reverse();
            var it = Clipper.Intersect(solids, new PathsD { dom }, FillRule.NonZero);
            double minx = 1e300, miny = 1e300, mzy = -1e300;
            // Intersection vertices are converted to local coordinates. uu is the distance from
            // the opening centre toward this side, and vv the distance outward from the edge line.
            foreach (var P in it) foreach (var p in P)
                {
                    double rx = p.x - ax, ry = p.y - ay;
                    double uu = side * (rx * ux + ry * uy - u0), vv = rx * nx + ry * ny;
                    minx = Math.Min(minx, uu); miny = Math.Min(miny, vv); mzy = Math.Max(mzy, vv);
                }
            // Skips the side if nothing intersected, if the solid starts more than 150 mm out, or
            // if it reaches less than 100 mm out.
            if (minx > 1e299 || miny > 150 || mzy < 100) continue;
            // B is the gap from the opening edge to the fin. Example W = 1800, fin starting 950
            // from centre and reaching 600 out with vg 0: B = 50, H = 1850, pf ≈ 0.324.
            double B = Math.Max(0, minx - w.W / 2), H = w.W + B;
            double H2 = mzy - vg, pf = H2 / H;
            if (pf > w.PfV) { w.PfV = pf; w.BV = H2; w.EB = B / H; }
        }
    }

    /// <summary>
    /// Facade lengths, heights and areas are in m/m². Glass is accumulated in m².
    /// </summary>
    public sealed class Facade { public string Storey; public string Dir; public double Bearing, Len, H, Area, Glass; public char Cls; public int Openings; }
    public sealed class WallRes { public Entity E; public string Storey, Spec; public double R0, Area; public double? Ref6; public bool Ok; }
    public sealed class Group { public string Dir; public char Cls; public double Area, Glass, Wwr, ShgcMax, ShgcEff, AEff = 1; public bool Ok; }
    /// <summary>
    /// W, H and Sill are in mm, Area in m². A = 1 means no shading credit. DH and EB stay NaN until
    /// a shade is found.
    /// </summary>
    public sealed class Win { public string Storey, Dir; public char Cls; public Entity E; public double W, H, Sill, Area; public bool Curtain; public double PfH, BH, HH, PfV, BV, A = 1, DH = double.NaN, EB = double.NaN; public string Shade = ""; }

    /// <summary>
    /// When Error is set, Check returned early and the totals are incomplete.
    /// </summary>
    public sealed class Result
    {
        public double RoofR0, RoofReq, FloorArea, Shgc, North, WwrAll, ShgcAll;
        public bool RoofOk, ShgcOk, WallsOk, ShadeOn;
        public string RoofSpec, Error;
        public int Shaded, HighShade;
        public readonly List<Facade> Facades = new();
        public readonly List<WallRes> Walls = new();
        public readonly List<Group> Groups = new();
        public readonly List<Win> Wins = new();
        public List<string> Notes = new();
    }

    // ───────── đánh giá
    public static Result Check(ACadSharp.CadDocument doc, double northDeg, double shgc, string roofSpec, bool roofSloped = false, bool roofReflective = false, bool shade = true)
    {
        // Storeys are ordered by elevation so the next index gives the storey height. Without any
        // storey region, the result carries only Error.
        var r = new Result { North = northDeg, Shgc = shgc, RoofSpec = roofSpec };
        var storeys = Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
        if (storeys.Count == 0) { r.Error = "bản vẽ chưa có vùng tầng (TANG)"; return r; }
        var walls = doc.Entities.Where(e => KtModel.IsWall(e) && !e.IsInvisible).ToList();
        var doors = doc.Entities.OfType<Insert>().Where(i => Kx.Has(i, "KT_DOOR")).ToList();

        // Mô hình 3D để dò kết cấu che nắng — chỉ khi bật che nắng và có cửa.
        Kt3D.Result m3 = null;
        List<HFace> hf = null;
        // The 3D model is built only when shading is requested and there are door inserts. If it
        // fails, a note is added and ShadeOn stays false, so shadeWin returns at once for every
        // opening.
        if (shade && doors.Count > 0)
            try
            {
                m3 = Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true, QuadOnly = true, DoorDetail = false, Detail = 0 });
                hf = BottomFaces(m3);
                r.ShadeOn = true;
            }
            catch (Exception ex) { r.Notes.Add($"Không dựng được mô hình 3D để dò kết cấu che nắng: {ex.Message}"); }
        // Curtain walls are visible lightweight polylines. Columns sit on layers containing "COT"
        // and are either closed polylines or circles; Arc derives from Circle, so arcs are
        // excluded explicitly.
        var curtains = doc.Entities.OfType<LwPolyline>().Where(e => !e.IsInvisible && KtElems.CurtainOf(e) != null).ToList();
        // Cột (lớp chứa "COT"): đa tuyến kín hoặc đường tròn.
        var colEnts = doc.Entities.Where(e => e.Layer != null && e.Layer.Name.ToUpperInvariant().Contains("COT") &&
            ((e is LwPolyline cp && cp.IsClosed) || (e is Circle && e is not Arc))).ToList();

        for (int si = 0; si < storeys.Count; si++)
        {
            var st = storeys[si];
            // Cao tầng = hiệu cao độ tới tầng kế tiếp; tầng trên cùng lấy 3300.
            double hWall = si + 1 < storeys.Count ? (storeys[si + 1].Elev - st.Elev) * 1000 : 3300;
            // Elevations are multiplied by 1000, so 0 and 3.6 give 3600 mm. Gaps under 500 mm fall
            // back to 3300, like the top storey.
            if (hWall < 500) hWall = 3300;
            // A wall belongs to the storey when its box, read as [x0, y0, x1, y1], lies inside the
            // storey region ±1 mm.
            var mine = walls.Where(w => { var b = KtModel.Box(w); return b != null && b[0] >= st.X0 - 1 && b[2] <= st.X1 + 1 && b[1] >= st.Y0 - 1 && b[3] <= st.Y1 + 1; }).ToList();
            if (mine.Count == 0) continue;

            // Vòng ngoài = hợp mọi loop tường và loop phòng của tầng.
            var loops = new PathsD();
            // Converts flat x,y arrays to paths. It forces positive winding so the NonZero union
            // fills every loop rather than cancelling reversed ones.
            void addLs(IEnumerable<double[]> ls)
            {
                foreach (var l in ls)
                {
                    var p = new PathD();
                    for (int i = 0; i + 1 < l.Length; i += 2) p.Add(new PointD(l[i], l[i + 1]));
                    if (p.Count >= 3) loops.Add(Clipper.IsPositive(p) ? p : Reverse(p));
                }
            }
            foreach (var w in mine) addLs(KtEdit.Loops(KtDoors.SourceOf(doc, w) ?? w));
            foreach (var l in RoomLoops(doc))
                if (l.All(p => InBox(p, st))) addLs(l);
            // Nở rồi co 20 mm để khép các khe hở nhỏ giữa các loop.
            var u = Clipper.InflatePaths(Clipper.InflatePaths(Clipper.Union(loops, FillRule.NonZero), 20, JoinType.Miter, EndType.Polygon), -20, JoinType.Miter, EndType.Polygon);
            // Only the largest positive path is kept. Holes come back negative and are ignored, as
            // are separate smaller outlines. Area is in mm², hence /1e6 for m².
            var outer = u.Where(Clipper.IsPositive).OrderByDescending(p => Math.Abs(Clipper.Area(p))).FirstOrDefault();
            if (outer == null) continue;
            r.FloorArea += Math.Abs(Clipper.Area(outer)) / 1e6;
            // Doors are assigned by insert point inside the storey box, with no tolerance.
            var myDoors = doors.Where(d => d.InsertPoint.X >= st.X0 && d.InsertPoint.X <= st.X1 && d.InsertPoint.Y >= st.Y0 && d.InsertPoint.Y <= st.Y1).ToList();
            var facs = new List<Facade>();
            var edgeSeg = new List<double[]>();   // đoạn mép ứng với từng mặt đứng trong facs
            // Edges under 300 mm make no facade. facs and edgeSeg share indexes, which the
            // best-edge searches rely on.
            for (int i = 0; i < outer.Count; i++)
            {
                var a = outer[i]; var b = outer[(i + 1) % outer.Count];
                double dx = b.x - a.x, dy = b.y - a.y, L = Math.Sqrt(dx * dx + dy * dy);
                if (L < 300) continue;
                // For a positive (counter-clockwise) outline, the right-hand normal points
                // outward. Example: edge (0,0)→(10000,0) gives normal (0, −1), so northDeg 90
                // yields bearing 180 and class 'N'.
                double ux2 = dx / L, uy2 = dy / L, nx2 = uy2, ny2 = -dx / L;
                double br = Bearing(nx2, ny2, northDeg);
                facs.Add(new Facade { Storey = st.Name, Bearing = br, Dir = Dir8Name(br), Cls = Class(br),
                    Len = L / 1000, H = hWall / 1000, Area = L * hWall / 1e6 });
                edgeSeg.Add(new[] { a.x, a.y, b.x, b.y });
            }
            // The 3D level is matched by storey name. If no model exists or no name matches, only
            // HShade is skipped.
            var lv = m3?.Levels.FirstOrDefault(q => q.Name == st.Name);
            // Built lazily on the first shaded opening of this storey, then reused for later
            // openings of the same storey.
            PathsD solids = null;
            Action<Win, int, double, double> shadeWin = (wi, best, qx, qy) =>
            {
                if (!r.ShadeOn || wi.W <= 0 || wi.H <= 0) return;
                double ex = edgeSeg[best][2] - edgeSeg[best][0], ey = edgeSeg[best][3] - edgeSeg[best][1];
                double el = Math.Sqrt(ex * ex + ey * ey);
                double dux = ex / el, duy = ey / el, dnx = ey / el, dny = -ex / el;
                // Projects the opening centre onto the edge frame: along-edge position and offset
                // from the edge line.
                double dqy = (qx - edgeSeg[best][0]) * dux + (qy - edgeSeg[best][1]) * duy;
                double qz = (qx - edgeSeg[best][0]) * dnx + (qy - edgeSeg[best][1]) * dny;
                if (lv != null)
                {
                    double zsd = lv.Z0 + wi.Sill;
                    // The edge start is shifted by m3.Px − st.Ox (and the Y counterpart) into the
                    // frame of the 3D faces; VShade below works in untranslated drawing
                    // coordinates. The ceiling is the level top plus 300.
                    HShade(wi, hf, edgeSeg[best][0] + m3.Px - st.Ox, edgeSeg[best][1] + m3.Py - st.Oy,
                           dux, duy, dnx, dny, dqy, qz, zsd, zsd + wi.H, lv.Z1 + 300);
                }
                // Khối tường và cột của tầng, dựng một lần.
                if (solids == null)
                {
                    var sp = new PathsD();
                    Action<List<double[]>> addP = ls => { foreach (var x in ls) { var pp = new PathD(); for (int i = 0; i + 1 < x.Length; i += 2) pp.Add(new PointD(x[i], x[i + 1])); if (pp.Count >= 3) sp.Add(pp); } };
                    foreach (var w in mine) { try { addP(KtEdit.Loops(KtDoors.SourceOf(doc, w) ?? w)); } catch { } }
                    // Circles become 32-sided polygons and are kept when their centre is in the
                    // storey box. Other column outlines need their box inside it. Loop extraction
                    // failures are skipped per entity.
                    foreach (var e in colEnts) if (e is Circle c) { if (c.Center.X < st.X0 || c.Center.X > st.X1 || c.Center.Y < st.Y0 || c.Center.Y > st.Y1) continue;
                        var pp = new PathD(); for (int i = 0; i < 32; i++) pp.Add(new PointD(c.Center.X + c.Radius * Math.Cos(i * Math.PI / 16), c.Center.Y + c.Radius * Math.Sin(i * Math.PI / 16))); sp.Add(pp); }
                    else { var rb = KtModel.Box(e); if (rb != null && rb[0] >= st.X0 - 1 && rb[2] <= st.X1 + 1 && rb[1] >= st.Y0 - 1 && rb[3] <= st.Y1 + 1) { try { addP(KtEdit.Loops(e)); } catch { } } }
                    solids = Clipper.Union(sp, FillRule.NonZero);
                }
                VShade(wi, solids, edgeSeg[best][0], edgeSeg[best][1], dux, duy, dnx, dny, dqy, qz);
                // The factor is the larger of the horizontal and vertical table values. HighShade
                // counts horizontal shades sitting more than 0.1·H above the head.
                double angH = ShadeA(false, wi.Cls, wi.PfH), angV = ShadeA(true, wi.Cls, wi.PfV);
                wi.A = Math.Max(angH, angV);
                if (wi.A > 1 + 1e-9) { r.Shaded++; wi.Shade = angH >= angV ? "ngang" : "đứng"; if (angH >= angV && wi.DH > .1 + 1e-9) r.HighShade++; }
            };
            foreach (var d in myDoors)
            {
                // KT_DOOR needs at least five values. Index 1 is width, 2 height, 3 name and 4 a
                // type text.
                var ix = Kx.Values(d, "KT_DOOR"); if (ix.Count < 5) continue;
                // Tâm và phương cửa lấy từ footprint nếu có.
                double ax = d.InsertPoint.X, ay = d.InsertPoint.Y, fnx = 0, fny = 0;
                // The centre is the average of four footprint corners, and the direction is the
                // unit vector of the longer side. Without a footprint, the insert point is used
                // and no direction test applies.
                try { var fp = KtEdit.Footprint(d, 0, out _); if (fp != null && fp.Length >= 8) { ax = (fp[0] + fp[2] + fp[4] + fp[6]) / 4.0; ay = (fp[1] + fp[3] + fp[5] + fp[7]) / 4.0; double q1 = Math.Sqrt((fp[2] - fp[0]) * (fp[2] - fp[0]) + (fp[3] - fp[1]) * (fp[3] - fp[1])), q2 = Math.Sqrt((fp[4] - fp[2]) * (fp[4] - fp[2]) + (fp[5] - fp[3]) * (fp[5] - fp[3])); if (q1 >= q2 && q1 > 0) { fnx = (fp[2] - fp[0]) / q1; fny = (fp[3] - fp[1]) / q1; } else if (q2 > 0) { fnx = (fp[4] - fp[2]) / q2; fny = (fp[5] - fp[3]) / q2; } } } catch { }
                // Mép gần nhất trong 800 mm, cùng phương với cửa.
                int best = -1; double bd = 800 + 1e-9;
                // Picks the edge with the smallest perpendicular distance, up to 800 mm, whose
                // projection parameter lies within 2 % beyond either end.
                for (int i = 0; i < edgeSeg.Count; i++)
                {
                    var s = edgeSeg[i]; double ddx = s[2] - s[0], ddy = s[3] - s[1], L = Math.Sqrt(ddx * ddx + ddy * ddy);
                    double rx = ax - s[0], ry = ay - s[1];
                    double ujt = (rx * ddx + ry * ddy) / (L * L);
                    double di = Math.Abs(rx * ddy - ry * ddx) / L;
                    if (ujt < -.02 || ujt > 1.02 || di > bd) continue;
                    // The sine of the angle between the door axis and the edge must be at most
                    // .26, about 15°.
                    if (fnx != 0 || fny != 0) { double ha = Math.Abs(fnx * ddy - fny * ddx) / L; if (ha > .26) continue; }
                    best = i; bd = di;
                }
                // Doors with no matching edge are neither counted nor shaded.
                if (best < 0) continue;
                double w = Num(ix[1]), h = Num(ix[2]);
                string nm = Convert.ToString(ix[3], CI) ?? "";
                // Glazed if the type text contains "SO" or the name contains "KINH". Non-glazed
                // openings still raise Openings but add no glass.
                bool glaz = (Convert.ToString(ix[4], CI) ?? "").Contains("SO") || nm.ToUpperInvariant().Contains("KINH");
                var F = facs[best]; F.Openings++;
                if (!glaz) continue;
                F.Glass += w * h / 1e6;
                // Cao bậu: KT_QTY cột 2; cửa sổ lớp KT-CUA-SO không có bậu thì lấy 900.
                var qv = Kx.Values(d, "KT_QTY").OfType<double>().ToList();
                bool isWin = d.Layer != null && d.Layer.Name.ToUpperInvariant() == "KT-CUA-SO";
                // Only double values are kept, so index 1 counts among those. A window with sill 0
                // or no value gets 900; other inserts without a value get 0.
                double sl = qv.Count >= 2 && (!isWin || qv[1] > 0) ? qv[1] : isWin ? 900 : 0;
                var wn = new Win { Storey = st.Name, Dir = F.Dir, Cls = F.Cls, E = d, W = w, H = h, Sill = sl, Area = w * h / 1e6 }; r.Wins.Add(wn);
                shadeWin(wn, best, ax, ay);
            }
            // Vách kính: cộng phần kính trên từng đoạn.
            foreach (var en in curtains)
            {
                var cx = KtElems.CurtainOf(en); var pth = KtElems.PathOf(en, out bool closed);
                if (cx == null || pth == null || pth.Count < 2 || pth[0][0] < st.X0 - 1 || pth[0][0] > st.X1 + 1 || pth[0][1] < st.Y0 - 1 || pth[0][1] > st.Y1 + 1) continue;
                int rowsC = cx.Rows; int p0 = 0;
                // vH is the row height. The door cut is capped so the top Mw stays above it.
                double vH = cx.H / rowsC, doorCut = Math.Min(cx.DoorH, cx.H - cx.Mw);
                int segN = closed ? pth.Count : pth.Count - 1;
                for (int s = 0; s < segN; s++)
                {
                    var a = pth[s]; var b = pth[(s + 1) % pth.Count];
                    double ddx = b[0] - a[0], ddy = b[1] - a[1], L = Math.Sqrt(ddx * ddx + ddy * ddy);
                    if (L < 1) continue;
                    // At least one panel per segment. p0 is a running panel number across
                    // segments, matching the indexes used by Doors and PanelAt.
                    int pn = Math.Max(1, (int)Math.Round(L / cx.Du));
                    int panBase = p0; p0 += pn;
                    // The counter advances before this skip, so short segments still consume their
                    // panel numbers.
                    if (L < 100) continue;
                    double glass = 0, glassZ = double.MaxValue; double ps = L / pn;
                    for (int pp = 0; pp < pn; pp++)
                    {
                        bool door = cx.Doors.Contains(panBase + pp);
                        for (int k = 0; k < rowsC; k++)
                        {
                            double z0 = k * vH, z1 = (k + 1) * vH;
                            // Door panels count every row below the cut as glass. A straddling row
                            // adds glass up to the cut, and its remainder is judged as a normal
                            // cell. Example: vH 1000 and cut 2100 give rows 0–1 fully glazed and
                            // 100·ps from row 2.
                            if (door) { if (z1 <= doorCut + 1e-6) { glass += ps * vH; glassZ = Math.Min(glassZ, z0); continue; } if (doorCut > z0) { glass += ps * (doorCut - z0); glassZ = Math.Min(glassZ, z0); } z0 = Math.Max(z0, doorCut); if (z1 - z0 < 1) continue; }
                            string cell = cx.PanelAt(panBase + pp, k);
                            // Only cells "K" or "S" count as glass.
                            if (cell == "K" || cell == "S") { glass += ps * (z1 - z0); glassZ = Math.Min(glassZ, z0); }
                        }
                    }
                    if (glass <= 1) continue;
                    // chh is the equivalent glazed height, glass / L. The edge search uses the
                    // segment midpoint.
                    double chh = glass / L, mx = (a[0] + b[0]) / 2, my = (a[1] + b[1]) / 2;
                    // Mép gần nhất trong 800 mm, song song với đoạn vách.
                    int best = -1; double bd = 800 + 1e-9;
                    for (int i = 0; i < edgeSeg.Count; i++)
                    {
                        var s2 = edgeSeg[i]; double d2x = s2[2] - s2[0], d2y = s2[3] - s2[1], L2 = Math.Sqrt(d2x * d2x + d2y * d2y);
                        double rx = mx - s2[0], ry = my - s2[1];
                        double ujt = (rx * d2x + ry * d2y) / (L2 * L2);
                        double di = Math.Abs(rx * d2y - ry * d2x) / L2;
                        if (ujt < -.02 || ujt > 1.02 || di > bd) continue;
                        // Normalised cross product: the segment must be within about 15° of
                        // parallel to the edge.
                        if (Math.Abs(ddx * d2y - ddy * d2x) / (L * L2) > .26) continue;
                        best = i; bd = di;
                    }
                    if (best < 0) continue;
                    var F = facs[best]; F.Openings++; F.Glass += glass / 1e6;
                    // The sill is the curtain base plus the lowest glazed height, or the base
                    // alone if nothing set it.
                    var wn = new Win { Storey = st.Name, Dir = F.Dir, Cls = F.Cls, E = en, W = L, H = chh, Sill = cx.Z0 + (glassZ < double.MaxValue ? glassZ : 0), Area = glass / 1e6, Curtain = true };
                    r.Wins.Add(wn); shadeWin(wn, best, mx, my);
                }
            }
            r.Facades.AddRange(facs);
            // Tường bao: có đỉnh nằm trên vòng ngoài.
            foreach (var w in mine)
            {
                // A wall counts as envelope when any loop vertex lies within 30 mm of the outer
                // boundary.
                var ls = KtEdit.Loops(KtDoors.SourceOf(doc, w) ?? w);
                if (!ls.Any(l => { for (int i = 0; i + 1 < l.Length; i += 2) if (OnPath(outer, l[i], l[i + 1])) return true; return false; })) continue;
                var speck = WallSpec(doc, w);
                var layers = Parse(speck);
                var wr = new WallRes { E = w, Storey = st.Name, Spec = speck, R0 = R0(layers, false), Ref6 = Appendix6(layers) };
                // Same threshold as R0Wall.
                wr.Ok = wr.R0 >= 0.56 - 1e-9;
                r.Walls.Add(wr);
            }
        }

        // Fires when no storey yielded an outline edge of 300 mm or more.
        if (r.Facades.Count == 0) { r.Error = "không dò được đường bao ngoài nào (chưa có tường trên vùng tầng)"; return r; }

        // ─── WWR và SHGC theo hướng
        foreach (var g in r.Facades.GroupBy(f => f.Dir).OrderBy(g => g.Min(f => f.Bearing)))
        {
            var gr = new Group { Dir = g.Key, Cls = g.First().Cls,
                Area = g.Sum(f => f.Area), Glass = g.Sum(f => f.Glass) };
            gr.Wwr = gr.Area > 0 ? 100 * gr.Glass / gr.Area : 0;
            gr.ShgcMax = ShgcMax(gr.Cls, gr.Wwr);
            var wins = r.Wins.Where(x => x.Dir == g.Key && x.Area > 0).ToList();
            // AEff is the area-weighted harmonic mean of A. Example: 2 m² at A = 1 plus 2 m² at A
            // = 1.5 gives 4 / (2 + 1.333) = 1.2, so ShgcEff = shgc / 1.2.
            double At = wins.Sum(x => x.Area), Ac = wins.Sum(x => x.Area / x.A);
            gr.AEff = At > 0 && Ac > 0 ? At / Ac : 1;
            gr.ShgcEff = shgc / gr.AEff;
            // A direction without glass passes.
            gr.Ok = gr.Glass <= 0 || gr.ShgcEff <= gr.ShgcMax + 1e-9;
            r.Groups.Add(gr);
        }
        double tot = r.Groups.Sum(g => g.Area), totG = r.Groups.Sum(g => g.Glass);
        r.WwrAll = tot > 0 ? 100 * totG / tot : 0;
        r.ShgcOk = r.Groups.All(g => g.Ok);
        r.WallsOk = r.Walls.All(w => w.Ok);

        // Uses the roof surface term; an empty spec gives only surface resistance.
        r.RoofR0 = R0(Parse(roofSpec), true);
        // R₀ yêu cầu của mái 1.0; giảm ×0.85 khi mái dốc, ×0.80 khi mái phản xạ.
        r.RoofReq = 1.0 * (roofSloped ? .85 : 1) * (roofReflective ? .80 : 1);
        r.RoofOk = r.RoofR0 >= r.RoofReq - 1e-9;

        // Adds an advisory note only; the result is still returned in full.
        if (r.FloorArea < 2500) r.Notes.Add($"Tổng diện tích sàn ≈ {r.FloorArea:0} m² < 2500 m²: QCVN 09:2017/BXD không bắt buộc với công trình này — kết quả để tham khảo.");
        return r;
    }

    /// <summary>
    /// Returns a reversed copy and leaves the input path untouched.
    /// </summary>
    static PathD Reverse(PathD p) { var r = new PathD(p); r.Reverse(); return r; }

    /// <summary>
    /// True only when every point lies in the storey box ±1 mm.
    /// </summary>
    static bool InBox(double[] l, TorvoLia.Storey st) { for (int i = 0; i + 1 < l.Length; i += 2) if (l[i] < st.X0 - 1 || l[i] > st.X1 + 1 || l[i + 1] < st.Y0 - 1 || l[i + 1] > st.Y1 + 1) return false; return true; }

    /// <summary>Loop của các phòng (KT_ROOM), trừ ban công, lô gia, sân và mái.</summary>
    internal static List<List<double[]>> RoomLoops(ACadSharp.CadDocument doc)
    {
        // Rooms are MText entries with KT_ROOM data. Slot 1, after KtDoors.Norm, is the name
        // filtered below. The handle leads to the outline entity, and missing handles or
        // extraction failures skip that room.
        var r = new List<List<double[]>>();
        foreach (var m in doc.Entities.OfType<MText>())
        {
            if (!Kx.Has(m, "KT_ROOM")) continue;
            ulong h = Kx.Handle(m, "KT_ROOM");
            var slots = Kx.Values(m, "KT_ROOM").OfType<string>().ToList();
            var nm = KtDoors.Norm(slots.Count >= 2 ? slots[1] : "");
            if (nm.Contains("BAN CONG") || nm.Contains("LO GIA") || nm.Contains("LOGIA") || nm == "SAN" || nm.StartsWith("SAN ") || nm.StartsWith("MAI")) continue;
            if (h == 0 || !doc.TryGetCadObject<ACadSharp.CadObject>(h, out var co) || co is not Entity e) continue;
            try { var ls = KtEdit.Loops(e); if (ls.Count > 0) r.Add(ls); } catch { }
        }
        return r;
    }
    /// <summary>
    /// Passes doubles through and parses anything else invariantly. Unparsable or null values give
    /// 0.
    /// </summary>
    static double Num(object o) => o is double d ? d : (double.TryParse(Convert.ToString(o, CI), NumberStyles.Float, CI, out double v) ? v : 0);

    /// <summary>Điểm (x, y) cách đường bao <paramref name="p"/> dưới 30 mm.</summary>
    static bool OnPath(PathD p, double x, double y)
    {
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
            if (l2 < 1e-9) continue;
            double t = Math.Max(0, Math.Min(1, ((x - a.x) * dx + (y - a.y) * dy) / l2));
            double ex = a.x + t * dx - x, ey = a.y + t * dy - y;
            // 900 is 30² in squared mm, so the test needs no square root. Zero-length segments are
            // skipped above.
            if (ex * ex + ey * ey < 900) return true;
        }
        return false;
    }

    /// <summary>Spec tường: ưu tiên trục lớp của tường; không có thì dựng từ vật liệu lõi và bề dày (KT_QTY, mặc định 220).</summary>
    public static string WallSpec(ACadSharp.CadDocument doc, Entity w)
    {
        // A layer spec from the wall's axes wins. Errors while reading them fall back to building
        // a spec.
        try { var ax4 = KtWallTypes.ReadAxes(KtDoors.SourceOf(doc, w) ?? w); if (ax4.Count > 0 && !string.IsNullOrEmpty(ax4[0].Spec)) return ax4[0].Spec; } catch { }
        var q = Kx.Values(w, "KT_QTY"); double t = q.Count >= 6 ? Num(q[5]) : 0;
        // Thickness comes from KT_QTY index 5, or else from a "T"-prefixed text at index 1 (for
        // example, "T200" gives 200), or else defaults to 220.
        if (t <= 0 && q.Count >= 2) { var qb = Convert.ToString(q[1], CI) ?? ""; if (qb.StartsWith("T")) double.TryParse(qb.Substring(1), NumberStyles.Float, CI, out t); }
        if (t <= 0) t = 220;
        string m = KtWallTypes.CoreOfHatch(KtTypes.WallMaterial(doc, w));
        // With KT_WALL_CORE the core is wrapped in 15 mm of VUA on each side, which lets Appendix6
        // match it. The '*' marker is stripped again by Parse.
        return Kx.Has(w, "KT_WALL_CORE") ? $"VUA:15|{m}:{t.ToString("0.##", CI)}*|VUA:15" : $"{m}:{t.ToString("0.##", CI)}*";
    }
}
