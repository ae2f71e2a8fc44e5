using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>Clash detection between building elements held as triangle meshes, one solid per owner and category.</summary>
public static class KtClash
{
    public sealed class Solid
    {
        public object Owner;                   // DWG entity, linked DWG reference, IFC product, or a category|level string
        public string Key;                     // owner key and category
        public string Cat, What;
        public bool Closed;                    // every edge is matched by an opposite half-edge
        public int Level = -1;                 // level of the element (-1: none)
        public readonly List<double> T = new();
        public double[] B = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
    }

    public sealed class Hit
    {
        public Solid A, B;
        /// <summary>
        /// For an open-mesh pair the point is the middle of the contained vertices' box, and Vol
        /// stays 0.
        /// </summary>
        public double X, Y, Z, Vol;            // point of the overlap region (midpoint of its box)
        public int Level;                       // level of the first solid that has one
        /// <summary>
        /// Ordinal ordering makes the key the same whichever solid is A.
        /// </summary>
        public string Key => string.CompareOrdinal(A.Key, B.Key) < 0 ? A.Key + "|" + B.Key : B.Key + "|" + A.Key;
    }

    public static readonly Dictionary<string, string[]> Groups = new()
    {
        ["KT"] = new[] { "TUONG", "CUA", "LANCAN", "THANG", "TRAN", "VACHKINH", "DOC", "NOITHAT" },
        ["KC"] = new[] { "COT", "DAM", "SAN", "MONG", "MAI" },
        ["DN"] = KtDn3D.Cats,
        ["IFC"] = new[] { "IFC" },
    };

    public static readonly Dictionary<string, string> CatName = new()
    {
        ["TUONG"] = "Tường", ["CUA"] = "Cửa", ["LANCAN"] = "Lan can", ["THANG"] = "Thang", ["TRAN"] = "Trần", ["VACHKINH"] = "Vách kính",
        ["DOC"] = "Dốc", ["NOITHAT"] = "Nội thất", ["COT"] = "Cột", ["DAM"] = "Dầm", ["SAN"] = "Sàn", ["MONG"] = "Móng", ["MAI"] = "Mái",
        ["DIEN"] = "Điện", ["CAPNUOC"] = "Cấp nước", ["THOATNUOC"] = "Thoát nước", ["ONGGIO"] = "Ống gió", ["IFC"] = "IFC liên kết",
    };

    /// <summary>A stable text key for an owner: link file and handle, IFC guid or id, DWG handle, a string, or a hash.</summary>
    public static string OwnerKey(object o) =>
        o is DwgLinkRef l ? "L" + Path.GetFileName(l.File ?? "") + ":" + (l.E != null ? l.E.Handle.ToString("X") : "-")
      : o is IfcProd p ? "I" + (string.IsNullOrEmpty(p.Gid) ? p.Id.ToString() : p.Gid)
      : o is ACadSharp.Entities.Entity e ? "H" + e.Handle.ToString("X")
      : o is string s ? "S" + s
      : o != null ? "O" + o.GetHashCode().ToString("X")
      : "-";

    /// <summary>A readable label for a solid: category name, sub-kind and owner.</summary>
    static string Describe(Solid s)
    {
        string cat = CatName.TryGetValue(s.Cat, out var cn) ? cn : s.Cat;
        string host = s.Owner is ACadSharp.Entities.Entity e ? " " + e.Handle.ToString("X")
                    : s.Owner is IfcProd p ? " " + (p.Name ?? p.Type)
                    : "";
        return cat + (!string.IsNullOrEmpty(s.What) && s.What != s.Cat ? " (" + s.What + ")" : "") + host;
    }

    /// <summary>A readable label for a solid, for the owner card and the report.</summary>
    public static string Name(Solid s) => Describe(s);

    /// <summary>Builds one solid per owner and category from a render model: every face item whose category
    /// asks to be clashed, with its bounds per coordinate.</summary>
    public static List<Solid> Solids(Model3D m, ICollection<string> cats)
    {
        var d = new Dictionary<string, Solid>();
        foreach (var it in m.Items)
        {
            if (!it.Face || it.P == null || it.P.Length < 9 || it.Cat == null || !cats.Contains(it.Cat)) continue;
            // An item without an owner is grouped by category and level, so all loose items of one
            // category on one level form a single solid.
            string host = OwnerKey(it.Owner ?? (it.Cat + "|" + it.Level));
            string key = host + "#" + it.Cat;
            if (!d.TryGetValue(key, out var s)) d[key] = s = new Solid
            {
                Owner = it.Owner ?? (it.Cat + "|" + it.Level), Key = key, Cat = it.Cat, What = it.Sub, Level = it.Level,
            };
            for (int i = 0; i < it.P.Length; i++)
            {
                s.T.Add(it.P[i]);
                // T holds flat x,y,z triples, so the position modulo 3 picks the axis: B[0..2] are
                // minima and B[3..5] maxima.
                int k = i % 3;
                s.B[k] = Math.Min(s.B[k], it.P[i]);
                s.B[k + 3] = Math.Max(s.B[k + 3], it.P[i]);
            }
        }
        // Closure is worked out once all items are merged, because one owner's faces may come from
        // several items.
        foreach (var s in d.Values) s.Closed = IsClosed(s.T);
        return d.Values.ToList();
    }

    /// <summary>A mesh is closed when every directed edge is matched by as many opposite half-edges. Vertices are
    /// snapped to a 0.1 grid, and edges that collapse on it are skipped.</summary>
    static bool IsClosed(List<double> t)
    {
        var e = new Dictionary<(long, long, long, long, long, long), int>();
        // Coordinates are scaled by 10 and rounded, so vertices within about 0.05 of each other
        // fall on the same grid point and share edges; 1.23 becomes 12, and 1.26 becomes 13.
        Func<int, (long, long, long)> q = i => ((long)Math.Round(t[i] * 10), (long)Math.Round(t[i + 1] * 10), (long)Math.Round(t[i + 2] * 10));
        for (int f = 0; f + 8 < t.Count; f += 9)
            for (int k = 0; k < 3; k++)
            {
                var a = q(f + 3 * k); var c = q(f + 3 * ((k + 1) % 3));
                // An edge whose ends snap to the same point would be counted as its own opposite,
                // so it is left out of the check.
                if (a == c) continue;
                var key = (a.Item1, a.Item2, a.Item3, c.Item1, c.Item2, c.Item3);
                e.TryGetValue(key, out int n); e[key] = n + 1;
            }
        foreach (var kv in e)
        {
            var rev = (kv.Key.Item4, kv.Key.Item5, kv.Key.Item6, kv.Key.Item1, kv.Key.Item2, kv.Key.Item3);
            // Each directed edge needs the same count of reversed edges; a duplicated face on one
            // side only makes the mesh count as open.
            if (!e.TryGetValue(rev, out int m) || m != kv.Value) return false;
        }
        // A mesh with no usable edges counts as open, so an empty or fully collapsed mesh is never
        // taken as closed.
        return e.Count > 0;
    }

    /// <summary>Point in a closed mesh by ray-crossing parity along +X. The ray is offset slightly in Y and Z so it
    /// misses edges and vertices, and a triangle only counts when the crossing lies ahead of the point.</summary>
    static bool Inside(List<double> t, double[] B, double x, double y, double z)
    {
        // A point outside the mesh box cannot be inside, so the triangle loop is skipped.
        if (x < B[0] || x > B[3] || y < B[1] || y > B[4] || z < B[2] || z > B[5]) return false;
        // The odd offsets move the ray off the grid the geometry is usually drawn on, so it rarely
        // passes exactly through a shared edge or vertex and a face is not counted twice.
        double yy = y + 0.0137, zz = z + 0.0071;
        int n = 0;
        for (int i = 0; i + 8 < t.Count; i += 9)
        {
            double x1 = t[i], y1 = t[i + 1] - yy, z1 = t[i + 2] - zz;
            double x2 = t[i + 3], y2 = t[i + 4] - yy, z2 = t[i + 5] - zz;
            double x3 = t[i + 6], y3 = t[i + 7] - yy, z3 = t[i + 8] - zz;
            // These are signed areas of the triangle's projection onto the YZ plane around the
            // ray; all three share a sign only when the ray passes through the triangle.
            double u = y1 * z2 - z1 * y2, v = y2 * z3 - z2 * y3, w = y3 * z1 - z3 * y1;
            if (u >= 0 && v >= 0 && w >= 0 || u <= 0 && v <= 0 && w <= 0)
            {
                double d = u + v + w;
                // The barycentric weights give the X of the crossing; a triangle seen edge-on (d
                // near zero) is skipped, and only crossings beyond x count toward parity.
                if (Math.Abs(d) >= 1e-18 && (x1 * v + x2 * w + x3 * u) / d > x) n++;
            }
        }
        return (n & 1) != 0;
    }

    /// <summary>A route rather than a fixture: its sub-kind names a pipe, shaft or tray, or it is a duct.</summary>
    static bool IsRun(Solid s)
    {
        var w = (s.What ?? "").ToLowerInvariant();
        return w.Contains("ống") || w.Contains("trục") || w.Contains("máng") || w.Contains("ong ") || s.Cat == "ONGGIO";
    }

    static readonly HashSet<string> Concrete = new() { "COT", "DAM", "SAN", "MONG", "MAI" };

    /// <summary>The name of the normal connection between two solids, or null when the contact is not one.</summary>
    public static string? Normal(Solid a, Solid b, double vol)
    {
        bool ca = Concrete.Contains(a.Cat), cb = Concrete.Contains(b.Cat);
        if (ca && cb)
        {
            // Two different concrete kinds always count as a normal joint, whatever the overlap
            // volume.
            if (a.Cat != b.Cat) return "bê tông liền khối";           // a column set into the slab it joins
            // Same kind: a joint unless the overlap takes more than half of the smaller closed solid.
            double va = a.Closed ? Math.Abs(Csg3D.Volume(a.T)) : 0.0, vb = b.Closed ? Math.Abs(Csg3D.Volume(b.T)) : 0.0;
            double vo = Math.Min(va, vb);
            // An open solid gives zero volume here, so a same-kind concrete contact with an open
            // side is always treated as a joint.
            if (!(vo > 0 && vol > 0.5 * vo)) return "nối cùng loại";
            return null;
        }
        // When both sides are concrete this line is not reached, so env is the single concrete
        // side, if any.
        Solid? env = ca ? a : cb ? b : null, oth = ca ? b : a;
        if (env != null && (oth.Cat == "TUONG" || oth.Cat == "TRAN")) return "tường / trần xây qua kết cấu";
        if (env != null && oth.Cat == "DOC" && (env.Cat == "SAN" || env.Cat == "MONG")) return "dốc đổ liền sàn / móng";
        // Services through slabs and walls, fixtures mounted on the structure, conduit cast into concrete.
        bool ds = KtDn3D.Cats.Contains(a.Cat), dT = KtDn3D.Cats.Contains(b.Cat);
        if (ds || dT)
        {
            var dn = ds ? a : b; var on = ds ? b : a;
            if (on.Cat == "SAN" || on.Cat == "MONG" || on.Cat == "MAI" || on.Cat == "TUONG" || on.Cat == "TRAN")
                return "điện nước xuyên sàn / tường (lỗ chờ)";
            // This rule is reached only when the other side is not a slab, footing, roof, wall or
            // ceiling, so in practice it covers columns and beams.
            if (!IsRun(dn) && (Concrete.Contains(on.Cat) || on.Cat == "TUONG"))
                return "thiết bị gắn trên kết cấu";
            if (dn.Cat == "DIEN" && (dn.What ?? "").ToLowerInvariant().Contains("luồn") && Concrete.Contains(on.Cat))
                return "ống luồn dây đi ngầm trong bê tông";
        }
        return null;
    }

    /// <summary>Two solids clash when their boxes overlap beyond the tolerance and, for two closed solids, their
    /// intersection holds at least the minimum volume and is thicker than the tolerance; with an open mesh, when
    /// some of its vertices lie inside the other closed solid. Parts of one owner are not tested against each other.</summary>
    public static List<Hit> Run(List<Solid> A, List<Solid> B, double tol, double minVol, Func<bool> cancel = null) =>
        Run(A, B, tol, minVol, false, out _, cancel);

    // With rules on, a contact that is a normal connection is counted as skipped instead of reported.
    public static List<Hit> Run(List<Solid> A, List<Solid> B, double tol, double minVol, bool rules, out int skipped,
        Func<bool>? cancel = null)
    {
        skipped = 0;
        var hits = new List<Hit>();
        var seen = new HashSet<string>();
        foreach (var a in A)
        {
            foreach (var b in B)
            {
            if (cancel != null && cancel()) return hits;
            if (a == b) continue;
            // String owners stand for whole category-and-level groups, so two solids sharing such
            // a string are still tested against each other.
            if (a.Owner == b.Owner && a.Owner != null && a.Owner is not string) continue;   // an element is not under itself
            // Each box is shrunk by tol on every side, so boxes that overlap by 2·tol or less on
            // any axis are dropped. For example, with tol 0.01, boxes [0,1] and [0.98,2] are
            // skipped.
            if (a.B[0] + tol >= b.B[3] - tol || b.B[0] + tol >= a.B[3] - tol
             || a.B[1] + tol >= b.B[4] - tol || b.B[1] + tol >= a.B[4] - tol
             || a.B[2] + tol >= b.B[5] - tol || b.B[2] + tol >= a.B[5] - tol) continue;
            var h = new Hit { A = a, B = b };
            // The key orders both solid keys, so a pair met again with A and B swapped, as when
            // both lists hold the same solids, is only tested once.
            if (!seen.Add(h.Key)) continue;
            double[]? bx = null; double vol = 0.0;
            if (a.Closed && b.Closed)
            {
                try
                {
                    // A fresh mesh is built for each pair, so the cost grows with pairs ×
                    // triangles.
                    var inter = Csg3D.Intersect(Csg3D.FromTriangles(a.T), Csg3D.FromTriangles(b.T));
                    var ot = Csg3D.ToTriangles(inter);
                    vol = Math.Abs(Csg3D.Volume(ot));
                    if (ot.Count >= 9) bx = Csg3D.Box(ot);
                }
                catch { bx = null; vol = 0.0; }   // a mesh the kernel refuses does not take the run with it
                if (bx == null || vol < minVol) continue;
                // The overlap has to be thicker than tol along every axis; a thin sliver from
                // faces that only touch is not reported.
                if (Math.Min(bx[3] - bx[0], Math.Min(bx[4] - bx[1], bx[5] - bx[2])) <= tol)
                    continue;   // a tangency, not a clash
            }
            else
            {
                // At least one side is an open mesh: box of its vertices that the other, closed solid holds.
                var open = a.Closed ? b : a; var closed = a.Closed ? a : b;
                // Two open meshes cannot be tested, so such a pair is never reported.
                if (!closed.Closed) continue;
                var pts = new List<double>();
                // Every vertex is tested, including repeats shared by adjacent triangles; this
                // only adds work and does not change the resulting box.
                for (int u = 0; u + 2 < open.T.Count; u += 3)
                    if (Inside(closed.T, closed.B, open.T[u], open.T[u + 1], open.T[u + 2]))
                    { pts.Add(open.T[u]); pts.Add(open.T[u + 1]); pts.Add(open.T[u + 2]); }
                if (pts.Count == 0) continue;
                bx = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
                for (int u = 0; u + 2 < pts.Count; u += 3)
                    for (int k = 0; k < 3; k++) { bx[k] = Math.Min(bx[k], pts[u + k]); bx[k + 3] = Math.Max(bx[k + 3], pts[u + k]); }
            }
            // Open-mesh pairs reach this point with vol = 0, so the same-kind concrete rule always
            // calls them joints.
            if (rules && Normal(a, b, vol) != null) { skipped++; continue; }   // normal, not a clash
            h.X = (bx[0] + bx[3]) / 2; h.Y = (bx[1] + bx[4]) / 2; h.Z = (bx[2] + bx[5]) / 2; h.Vol = vol;
            h.Level = a.Level >= 0 ? a.Level : b.Level;
            hits.Add(h);
            }
        }
        return hits;
    }
}

/// <summary>Options of the column command: the tokens after the point, parsed case-insensitively.</summary>
public sealed class ColumnOpts
{
    public double Size = 300;                  // K — cạnh vuông/trục ngang/đường kính
    public double Length = 500;                // L — trục đứng của chữ nhật
    public bool Round;                         // R — cột tròn
    public bool Rect;                          // C — chữ nhật theo hai kích thước
    public double Angle;                       // A — góc quay (rad); áp cột vuông và chữ nhật
    public bool Hatch = true;                  // H — tắt là không tô
    public int Mat = 6;                        // mặt vẽ, như tường

    private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    public string Describe() =>
        (Round ? "tròn Ø" + F(Size) : Rect ? "chữ nhật " + F(Size) + "×" + F(Length) : "vuông " + F(Size)) +
        (Angle != 0 && !Round ? ", góc " + F(Angle * 180 / Math.PI) + "°" : "") +
        (!Hatch ? ", không tô" : Mat == 6 ? ", tô đặc" : ", tô " + WallOpts.MatNames[Mat]);

    public bool Option(string t, out string msg)
    {
        msg = null;
        if (string.IsNullOrWhiteSpace(t)) return false;
        // The first character picks the option and the rest is its value; "K 400" and "k400" both
        // set Size to 400.
        string key = t.Trim().ToUpperInvariant(), v = key.Substring(1).Trim();
        // A comma is accepted as the decimal mark, so "K12,5" gives 12.5.
        bool num = double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d);
        switch (key[0])
        {
            case 'R' when v.Length == 0: Round = true; Rect = false; msg = "Cột tròn"; return true;
            case 'V' when v.Length == 0: Round = false; Rect = false; msg = "Cột vuông"; return true;
            case 'C' when v.Length == 0: Round = false; Rect = true; msg = "Cột chữ nhật"; return true;
            case 'K' when num && d > 0: Size = d; msg = "Cạnh " + F(d); return true;
            // Giving a length implies a rectangular column.
            case 'L' when num && d > 0: Length = d; Rect = true; Round = false; msg = "Dài " + F(d); return true;
            // The angle is given in degrees and stored in radians; A90 stores π/2.
            case 'A' when num: Angle = d * Math.PI / 180; msg = "Góc " + F(d) + "°"; return true;
            case 'H' when v == "0" || v == "1": Hatch = v == "1"; msg = Hatch ? "Tô cột" : "Không tô cột"; return true;
            // Only whole numbers 1 to 6 are accepted, which keeps the index into the material
            // names within that range; choosing a material also turns hatching back on.
            case 'M' when num && d >= 1 && d <= 6 && d == Math.Floor(d): Mat = (int)d; Hatch = true; msg = "Tô " + WallOpts.MatNames[Mat]; return true;
        }
        return false;
    }
}
