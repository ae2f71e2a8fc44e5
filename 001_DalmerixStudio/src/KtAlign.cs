/* Căn + khóa kiểu Revit (CANKHOA, KHOAKT, CACHDEU, MOKHOA).
 *
 * Mặt = một cạnh thẳng của cấu kiện, nhận lại bằng mã Desc:
 *   "L"          đường thẳng (cả mặt tham chiếu MPTC)
 *   "G,tầng,phương,tên"   trục lưới (tìm lại theo mã: lưới vẽ lại vẫn giữ khóa)
 *   "W,trục,đoạn,k"       tường có trục (k: 0/1 lõi trái / phải, 2/3 hoàn thiện trái / phải)
 *   "E,vòng,cạnh"         cạnh đường bao (tường cũ, cột, vùng)
 *   "B,i" / "C,i"         cạnh / trục tâm của khung (block, cửa, đồ đạc, cột)
 * Khóa lưu trong dữ liệu dự án (khoá dcAlign, cùng danh sách với khóa cao độ của KtAlignZ);
 * chuỗi cách đều lưu ở khoá dcAlignEq. Sau mỗi bước sửa Follow kéo các cấu kiện bị khóa theo. */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static class KtAlign
{
    public const string Key = "dcAlign", EqKey = "dcAlignEq";
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    static readonly double ParTol = Math.Sin(0.5 * Math.PI / 180);
    const double Tol = 1e-6;

    static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace(",", "%2C").Replace(";", "%3B").Replace("~", "%7E");
    static string Unesc(string s) => (s ?? "").Replace("%7E", "~").Replace("%3B", ";").Replace("%2C", ",").Replace("%25", "%");
    static string Hex(Entity e) => e == null ? "" : e.Handle.ToString("X");
    static bool IsG(string desc) => desc != null && desc.StartsWith("G,", StringComparison.Ordinal);

    static Entity ByHandle(CadDocument doc, string hex)
    {
        if (string.IsNullOrEmpty(hex) || !ulong.TryParse(hex, NumberStyles.HexNumber, CI, out var h)) return null;
        return doc.TryGetCadObject<CadObject>(h, out var o) && o is Entity e && e.Document != null ? e : null;
    }
    static Entity ByHandle(CadDocument doc, ulong h)
        => h != 0 && doc.TryGetCadObject<CadObject>(h, out var o) && o is Entity e && e.Document != null ? e : null;

    // ═══════════════════════════ cấu kiện ═══════════════════════════

    /// <summary>Cấu kiện chủ của một phần: hatch / lớp hoàn thiện → tường / cột, nhãn cửa → cửa.</summary>
    public static Entity Owner(CadDocument doc, Entity e)
    {
        if (e == null) return null;
        doc ??= e.Document;
        if (doc == null) return e;
        for (int i = 0; i < 3; i++)
        {
            var o = ByHandle(doc, Kx.Handle(e, "KT_OWNER")) ?? ByHandle(doc, Kx.Handle(e, "KT_FINISH_OWNER"))
                 ?? (e is TextEntity ? ByHandle(doc, Kx.Handle(e, "KT_DOOR_LABEL")) : null);
            if (o == null || ReferenceEquals(o, e)) break;
            e = o;
        }
        return e;
    }

    /// <summary>Mã trục lưới "G,tầng,phương,tên" của đường trục (null nếu không phải trục).</summary>
    static string GridDesc(Entity e)
    {
        if (e is not Line || !Kx.Has(e, "DALMERIX_GRID")) return null;
        var v = Kx.Values(e, "DALMERIX_GRID");
        if (v.Count < 4 || Convert.ToString(v[1], CI) != "AX") return null;
        return "G," + Esc(Convert.ToString(v[0], CI)) + "," + Esc(Convert.ToString(v[2], CI)) + "," + Esc(Convert.ToString(v[3], CI));
    }

    /// <summary>Đường trục có mã cho trước (trục vẽ lại vẫn tìm được).</summary>
    public static Entity FindGrid(CadDocument doc, string desc)
        => doc.Entities.FirstOrDefault(e => e is Line && GridDesc(e) == desc);

    // ═══════════════════════════ mặt ═══════════════════════════

    static void Add(List<AlignFace> o, Entity e, string desc, string what, double x0, double y0, double x1, double y1, bool center = false)
    {
        if (Math.Abs(x1 - x0) + Math.Abs(y1 - y0) < 1e-9) return;
        o.Add(new AlignFace { E = e, Desc = desc, What = what, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Center = center });
    }

    /// <summary>Cạnh và trục tâm của khung u0..u1 × v0..v1 trong hệ (gốc ox,oy; phương ux,uy).</summary>
    static void BoxFaces(List<AlignFace> o, Entity e, string what, double ox, double oy, double ux, double uy,
                         double u0, double u1, double v0, double v1, bool edges)
    {
        double X(double u, double v) => ox + ux * u - uy * v;
        double Y(double u, double v) => oy + uy * u + ux * v;
        if (edges)
        {
            Add(o, e, "B,0", "cạnh " + what, X(u0, v0), Y(u0, v0), X(u1, v0), Y(u1, v0));
            Add(o, e, "B,1", "cạnh " + what, X(u1, v0), Y(u1, v0), X(u1, v1), Y(u1, v1));
            Add(o, e, "B,2", "cạnh " + what, X(u1, v1), Y(u1, v1), X(u0, v1), Y(u0, v1));
            Add(o, e, "B,3", "cạnh " + what, X(u0, v1), Y(u0, v1), X(u0, v0), Y(u0, v0));
        }
        double um = (u0 + u1) / 2, vm = (v0 + v1) / 2;
        Add(o, e, "C,0", "tâm " + what, X(u0, vm), Y(u0, vm), X(u1, vm), Y(u1, vm), true);
        Add(o, e, "C,1", "tâm " + what, X(um, v0), Y(um, v0), X(um, v1), Y(um, v1), true);
    }

    /// <summary>Cạnh thẳng của các vòng bao (bỏ cạnh cong), và trục tâm theo phương cạnh dài nhất.</summary>
    static void LoopFaces(List<AlignFace> o, Entity e, List<double[]> loops, bool closed, string what, bool centers)
    {
        double bl = -1, ux = 1, uy = 0;
        var pl = e as LwPolyline;
        for (int li = 0; li < loops.Count; li++)
        {
            var l = loops[li]; int n = l.Length / 2, m = closed ? n : n - 1;
            for (int i = 0; i < m; i++)
            {
                if (pl != null && i < pl.Vertices.Count && Math.Abs(pl.Vertices[i].Bulge) > 1e-9) continue;
                int j = (i + 1) % n;
                double x0 = l[2 * i], y0 = l[2 * i + 1], x1 = l[2 * j], y1 = l[2 * j + 1], d = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                Add(o, e, "E," + li + "," + i, what, x0, y0, x1, y1);
                if (d > bl && d > 1e-9) { bl = d; ux = (x1 - x0) / d; uy = (y1 - y0) / d; }
            }
        }
        if (!centers || bl < 0) return;
        double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
        foreach (var l in loops)
            for (int i = 0; i + 1 < l.Length; i += 2)
            {
                double u = l[i] * ux + l[i + 1] * uy, v = -l[i] * uy + l[i + 1] * ux;
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
            }
        BoxFaces(o, e, what.Replace("cạnh ", ""), 0, 0, ux, uy, u0, u1, v0, v1, false);
    }

    /// <summary>Các mặt thẳng của cấu kiện chủ của e (Dup = trùng một mặt đã có, vd. mặt hoàn thiện khi tường không trát).</summary>
    public static List<AlignFace> Faces(CadDocument doc, KtModel m, Entity e)
    {
        var o = new List<AlignFace>();
        e = Owner(doc, e);
        if (e == null) return o;
        doc ??= e.Document;
        if (e is Line ln)
        {
            var g = GridDesc(e);
            string what = g != null ? "trục " + Unesc(g.Split(',')[3])
                        : KtArch2.IsRef(e) ? "mặt tham chiếu " + KtArch2.RefName(e) : "đường";
            Add(o, e, g ?? "L", what, ln.StartPoint.X, ln.StartPoint.Y, ln.EndPoint.X, ln.EndPoint.Y);
            return o;
        }
        if (doc == null) return o;
        if (KtModel.IsWall(e))
        {
            m ??= KtModel.Build(doc);
            var comps = KtWallTypes.CompsOf(doc, m, e, out bool curved);
            if (!curved && comps.Count > 0) WallFaces(o, e, comps);
            else LoopFaces(o, e, KtEdit.Loops(e), true, "mặt tường", false);
        }
        else if (e is Insert ins) InsertFaces(o, e, ins, KtPin.WhatOf(doc, e));
        else if (e is Circle ci)
            BoxFaces(o, e, KtPin.WhatOf(doc, e), ci.Center.X, ci.Center.Y, 1, 0, -ci.Radius, ci.Radius, -ci.Radius, ci.Radius, false);
        else if (e is LwPolyline || e is Region)
            LoopFaces(o, e, KtEdit.Loops(e), !(e is LwPolyline p) || p.IsClosed, "cạnh " + KtPin.WhatOf(doc, e), !(e is LwPolyline q) || q.IsClosed);
        for (int j = 0; j < o.Count; j++)
            for (int i = 0; i < j && !o[j].Dup; i++)
                if (!o[i].Dup && Parallel(o[i], o[j]) && Math.Abs(Offset(o[i], o[j])) < Tol && Overlap(o[i], o[j]) > Tol) o[j].Dup = true;
        return o;
    }

    static void WallFaces(List<AlignFace> o, Entity e, List<WallComp> comps)
    {
        for (int ci = 0; ci < comps.Count; ci++)
        {
            var c = comps[ci];
            var off = KtWallTypes.Off(c);
            int n = c.Pts.Count, segs = c.Closed ? n : n - 1;
            for (int k = 0; k < segs; k++)
            {
                XY a = c.Pts[k], b = c.Pts[(k + 1) % n];
                double L = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (L < 1e-9) continue;
                double nx = -(b.Y - a.Y) / L, ny = (b.X - a.X) / L;
                var at = new[] { off.Hi, off.Lo, off.TotHi, off.TotLo };
                for (int j = 0; j < 4; j++)
                    Add(o, e, "W," + ci + "," + k + "," + j, j < 2 ? "mặt lõi tường" : "mặt hoàn thiện tường",
                        a.X + nx * at[j], a.Y + ny * at[j], b.X + nx * at[j], b.Y + ny * at[j]);
            }
        }
    }

    static void InsertFaces(List<AlignFace> o, Entity e, Insert ins, string what)
    {
        var blk = ins.Block;
        if (blk == null) return;
        var bp = blk.BlockEntity?.BasePoint ?? XYZ.Zero;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var be in blk.Entities)
        {
            if (be.IsInvisible || be is AttributeDefinition) continue;
            var b = KtModel.Box(be) ?? ScriptCmds.EntBoxOf(be);
            if (b == null) continue;
            foreach (var (px, py) in new[] { (b[0], b[1]), (b[2], b[3]) })
            {
                double x = ins.XScale * (px - bp.X), y = ins.YScale * (py - bp.Y);
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
        }
        if (x0 > x1) return;
        BoxFaces(o, e, what, ins.InsertPoint.X, ins.InsertPoint.Y, Math.Cos(ins.Rotation), Math.Sin(ins.Rotation), x0, x1, y0, y1, true);
    }

    /// <summary>Mặt có mã desc của e (null nếu không còn).</summary>
    public static AlignFace FaceOf(CadDocument doc, KtModel m, Entity e, string desc)
        => e == null || desc == null ? null : Faces(doc, m, e).FirstOrDefault(f => f.Desc == desc);

    /// <summary>Mặt của (chủ của) e gần điểm bấm nhất; song song với r nếu có r; center = nhận cả trục tâm.</summary>
    public static AlignFace Nearest(CadDocument doc, KtModel m, Entity e, double x, double y, AlignFace r, bool center)
    {
        AlignFace best = null; double bd = double.MaxValue;
        foreach (var f in Faces(doc, m, e))
        {
            if (f.Dup || (f.Center && !center) || (r != null && !Parallel(r, f))) continue;
            double d = f.DistTo(x, y);
            if (d < bd) { bd = d; best = f; }
        }
        return best;
    }

    public static bool Parallel(AlignFace a, AlignFace b) => Math.Abs(a.Ux * b.Uy - a.Uy * b.Ux) <= ParTol;

    /// <summary>Khoảng có dấu từ mặt r tới (trung điểm) mặt f, theo pháp tuyến trái của r.</summary>
    public static double Offset(AlignFace r, AlignFace f)
        => ((f.X0 + f.X1) / 2 - r.X0) * -r.Uy + ((f.Y0 + f.Y1) / 2 - r.Y0) * r.Ux;

    static double Overlap(AlignFace a, AlignFace b)
    {
        double s0 = (b.X0 - a.X0) * a.Ux + (b.Y0 - a.Y0) * a.Uy, s1 = (b.X1 - a.X0) * a.Ux + (b.Y1 - a.Y0) * a.Uy;
        return Math.Min(a.Len, Math.Max(s0, s1)) - Math.Max(0, Math.Min(s0, s1));
    }

    /// <summary>Khung [x0,y0,x1,y1] (nới 1 mỗi phía) của dải tường cũ giữa cạnh "E," f và cạnh song song đối diện
    /// gần nhất (≤ 1000); null nếu f không phải cạnh tường cũ hoặc không có cạnh đối diện.</summary>
    public static double[] OldWallBox(CadDocument doc, Entity w, AlignFace f)
    {
        if (w == null || f == null || !f.Desc.StartsWith("E,", StringComparison.Ordinal)) return null;
        AlignFace best = null; double bt = 1000;
        foreach (var g in Faces(doc, null, w))
        {
            if (g.Desc == f.Desc || !g.Desc.StartsWith("E,", StringComparison.Ordinal) || !Parallel(f, g)) continue;
            double t = Math.Abs(Offset(f, g));
            if (t < 1 || t >= bt || Overlap(f, g) <= 1) continue;
            best = g; bt = t;
        }
        if (best == null) return null;
        double s0 = (best.X0 - f.X0) * f.Ux + (best.Y0 - f.Y0) * f.Uy, s1 = (best.X1 - f.X0) * f.Ux + (best.Y1 - f.Y0) * f.Uy;
        double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(f.Len, Math.Max(s0, s1)), t2 = Offset(f, best);
        var xs = new List<double>(); var ys = new List<double>();
        foreach (var s in new[] { lo, hi })
            foreach (var v in new[] { 0, t2 })
            { xs.Add(f.X0 + f.Ux * s - f.Uy * v); ys.Add(f.Y0 + f.Uy * s + f.Ux * v); }
        return new[] { xs.Min() - 1, ys.Min() - 1, xs.Max() + 1, ys.Max() + 1 };
    }

    // ═══════════════════════════ căn ═══════════════════════════

    /// <summary>Dời cả cụm cấu kiện của f theo pháp tuyến của r cho Offset(r, f) = mag. Trả lý do nếu không căn được.</summary>
    public static string Align(CadEditor ed, AlignFace r, AlignFace f, double mag = 0)
    {
        if (r == null || f == null) return "Không có mặt để căn.";
        if (!Parallel(r, f)) return f.What + " không song song với " + r.What + ".";
        var doc = ed.Doc;
        var own = IsG(f.Desc) ? FindGrid(doc, f.Desc) : Owner(doc, f.E);
        if (own == null || own.Document == null) return "Cấu kiện cần căn không còn trong bản vẽ.";
        if (ReferenceEquals(own, IsG(r.Desc) ? FindGrid(doc, r.Desc) : Owner(doc, r.E))) return "Không căn " + f.What + " theo chính cấu kiện đó.";
        double d = mag - Offset(r, f);
        if (Math.Abs(d) < 1e-9) return null;
        var ents = KtModel.Build(doc).Expand(new[] { own }, false);
        return ed.Move(ents, -r.Uy * d, r.Ux * d);
    }

    /// <summary>Đặt hai gốc gióng của kích thước thẳng lên hai mặt (gốc gần mặt nào thì vào mặt đó).</summary>
    public static void SyncDim(CadEditor ed, Entity dim, AlignFace f1, AlignFace f2)
    {
        if (dim is not DimensionAligned d || dim.Document == null || f1 == null || f2 == null) return;
        double D(XYZ p, AlignFace f) => (p.X - f.X0) * -f.Uy + (p.Y - f.Y0) * f.Ux;
        XYZ On(XYZ p, AlignFace f) { double s = D(p, f); return new XYZ(p.X + f.Uy * s, p.Y - f.Ux * s, p.Z); }
        if (Math.Abs(D(d.FirstPoint, f2)) + Math.Abs(D(d.SecondPoint, f1)) < Math.Abs(D(d.FirstPoint, f1)) + Math.Abs(D(d.SecondPoint, f2)))
            (f1, f2) = (f2, f1);
        XYZ p1 = On(d.FirstPoint, f1), p2 = On(d.SecondPoint, f2);
        double m1 = Math.Abs(p1.X - d.FirstPoint.X) + Math.Abs(p1.Y - d.FirstPoint.Y), m2 = Math.Abs(p2.X - d.SecondPoint.X) + Math.Abs(p2.Y - d.SecondPoint.Y);
        if (m1 < 1e-9 && m2 < 1e-9) return;
        ed.EditProps(new[] { dim }, _ =>
        {
            var q = d.DefinitionPoint; double dx = p2.X - d.SecondPoint.X, dy = p2.Y - d.SecondPoint.Y;
            d.FirstPoint = p1; d.SecondPoint = p2;
            // Kích thước xiên: đường kích thước đi cùng gốc thứ hai; kích thước ngang / đứng giữ chỗ.
            if (d is not DimensionLinear) d.DefinitionPoint = new XYZ(q.X + dx, q.Y + dy, q.Z);
        }, "Kích thước bám mặt");
    }

    // ═══════════════════════════ khóa ═══════════════════════════

    public static List<AlignLock> Load(CadDocument doc) => Locks(KcCad.Load(doc));

    static List<AlignLock> Locks(TorvoLia.Project prj)
    {
        var l = new List<AlignLock>();
        try
        {
            if (!prj.S.TryGetValue(Key, out var v) || string.IsNullOrEmpty(v)) return l;
            foreach (var p in v.Split('~'))
            {
                var f = p.Split(';');
                if (f.Length < 5) continue;
                double.TryParse(f[4], NumberStyles.Float, CI, out double off);
                l.Add(new AlignLock { RefH = Unesc(f[0]), RefDesc = Unesc(f[1]), TgtH = Unesc(f[2]), TgtDesc = Unesc(f[3]), Off = off,
                                      DimH = f.Length > 5 ? Unesc(f[5]) : "" });
            }
        }
        catch { /* hỏng ⇒ coi như không khóa */ }
        return l;
    }

    public static void Save(CadEditor ed, List<AlignLock> l)
    {
        var prj = KcCad.Open(ed);
        if (l.Count == 0) prj.S.Remove(Key);
        else prj.S[Key] = string.Join("~", l.Select(k => Esc(k.RefH) + ";" + Esc(k.RefDesc) + ";" + Esc(k.TgtH) + ";" + Esc(k.TgtDesc)
                                                          + ";" + k.Off.ToString("R", CI) + ";" + Esc(k.DimH)));
        KcCad.Save(ed, prj);
    }

    /// <summary>Khóa mặt f theo mặt r với khoảng off (dim: kích thước bám hai mặt). Mỗi mặt chỉ một khóa.</summary>
    public static void Lock(CadEditor ed, AlignFace r, AlignFace f, double off, Entity dim = null)
    {
        var L = Load(ed.Doc);
        var k = new AlignLock { RefH = Hex(r.E), RefDesc = r.Desc, TgtH = Hex(f.E), TgtDesc = f.Desc, Off = off, DimH = Hex(dim) };
        L.RemoveAll(q => q.TgtH == k.TgtH && q.TgtDesc == k.TgtDesc);
        L.Add(k);
        ed.Begin("Khóa căn");
        try { Save(ed, L); } finally { ed.End(); }
    }

    public static Entity RefEntity(CadDocument doc, AlignLock k)
        => k.RefDesc.StartsWith("L,", StringComparison.Ordinal) ? null
         : IsG(k.RefDesc) ? FindGrid(doc, k.RefDesc) : ByHandle(doc, k.RefH);

    public static Entity TgtEntity(CadDocument doc, AlignLock k) => IsG(k.TgtDesc) ? FindGrid(doc, k.TgtDesc) : ByHandle(doc, k.TgtH);

    static string WhatOf(CadDocument doc, KtModel m, Entity e, string desc, string h)
        => e == null ? "? " + h : (FaceOf(doc, m, e, desc)?.What ?? KtPin.WhatOf(doc, e)) + " (" + Hex(e) + ")";

    public static string Describe(CadDocument doc, AlignLock k)
    {
        if (KtAlignZ.IsZ(k)) return KtAlignZ.Describe(doc, k);
        var m = KtModel.Build(doc);
        string s = WhatOf(doc, m, TgtEntity(doc, k), k.TgtDesc, k.TgtH) + " ↔ " + WhatOf(doc, m, RefEntity(doc, k), k.RefDesc, k.RefH);
        if (k.DimH.Length > 0) return s + " — kích thước " + k.DimH + ", khoảng " + Math.Abs(k.Off).ToString("0.##", CI) + " mm";
        return Math.Abs(k.Off) > 1e-9 ? s + " (lệch " + k.Off.ToString("0.##", CI) + ")" : s;
    }

    /// <summary>Mã nhận (handle của đối tượng và của chủ nó, mã trục) của các đối tượng.</summary>
    static HashSet<string> Keys(CadDocument doc, IEnumerable<Entity> es)
    {
        var hs = new HashSet<string>();
        foreach (var e in es)
        {
            if (e == null) continue;
            hs.Add(Hex(e));
            if (e.Document != null) hs.Add(Hex(Owner(doc, e)));
            var g = GridDesc(e); if (g != null) hs.Add(g);
        }
        hs.Remove("");
        return hs;
    }
    static bool Hits(AlignLock k, HashSet<string> hs)
        => hs.Contains(k.RefH) || hs.Contains(k.TgtH) || hs.Contains(k.DimH) || (IsG(k.RefDesc) && hs.Contains(k.RefDesc)) || (IsG(k.TgtDesc) && hs.Contains(k.TgtDesc));

    /// <summary>Bỏ các khóa dính tới các đối tượng chọn (null ⇒ bỏ hết). Trả số khóa đã bỏ.</summary>
    public static int Unlock(CadEditor ed, IEnumerable<Entity> sel)
    {
        var L = Load(ed.Doc);
        if (L.Count == 0) return 0;
        var hs = sel == null ? null : Keys(ed.Doc, sel);
        var keep = hs == null ? new List<AlignLock>() : L.Where(k => !Hits(k, hs)).ToList();
        int n = L.Count - keep.Count;
        if (n == 0) return 0;
        ed.Begin("Bỏ khóa căn");
        try { Save(ed, keep); } finally { ed.End(); }
        return n;
    }

    // ═══════════════════════════ cách đều ═══════════════════════════

    public static List<AlignEq> LoadEq(CadDocument doc) => Eqs(KcCad.Load(doc));

    static List<AlignEq> Eqs(TorvoLia.Project prj)
    {
        var l = new List<AlignEq>();
        try
        {
            if (!prj.S.TryGetValue(EqKey, out var v) || string.IsNullOrEmpty(v)) return l;
            foreach (var p in v.Split('~'))
            {
                var f = p.Split(';');
                if (f.Length < 3) continue;
                var q = new AlignEq();
                foreach (var (src, dst) in new[] { (f[0], q.H), (f[1], q.Desc), (f[2], q.Dims) })
                    if (src.Length > 0) dst.AddRange(src.Split(',').Select(Unesc));
                if (q.Count >= 3 && q.Desc.Count == q.Count) l.Add(q);
            }
        }
        catch { }
        return l;
    }

    static void SaveEq(CadEditor ed, List<AlignEq> l)
    {
        var prj = KcCad.Open(ed);
        if (l.Count == 0) prj.S.Remove(EqKey);
        else prj.S[EqKey] = string.Join("~", l.Select(q => string.Join(",", q.H.Select(Esc)) + ";" + string.Join(",", q.Desc.Select(Esc))
                                                           + ";" + string.Join(",", q.Dims.Select(Esc))));
        KcCad.Save(ed, prj);
    }

    public static bool SameEq(AlignEq a, AlignEq b) => a.H.SequenceEqual(b.H) && a.Desc.SequenceEqual(b.Desc);

    /// <summary>Các mặt hiện tại của chuỗi (null nếu có mặt không còn).</summary>
    public static List<AlignFace> EqFaces(CadDocument doc, KtModel m, AlignEq eq)
    {
        var o = new List<AlignFace>();
        for (int i = 0; i < eq.Count; i++)
        {
            var e = IsG(eq.Desc[i]) ? FindGrid(doc, eq.Desc[i]) : ByHandle(doc, eq.H[i]);
            var f = FaceOf(doc, m, e, eq.Desc[i]);
            if (f == null) return null;
            o.Add(f);
        }
        return o;
    }

    /// <summary>Các chuỗi có cấu kiện (hoặc kích thước) own.</summary>
    public static List<AlignEq> EqOf(CadDocument doc, Entity own)
    {
        var hs = Keys(doc, new[] { own });
        return LoadEq(doc).Where(q => EqHits(q, hs)).ToList();
    }
    static bool EqHits(AlignEq q, HashSet<string> hs)
        => q.H.Any(hs.Contains) || q.Desc.Any(d => IsG(d) && hs.Contains(d)) || q.Dims.Any(d => hs.Contains(d.Split(':')[0]));

    /// <summary>Chia đều: hai mặt đầu / cuối là mốc, các mặt giữa dời về khoảng bằng nhau; kích thước bám mặt.
    /// Trả lý do nếu có mặt không căn được.</summary>
    static string Spread(CadEditor ed, AlignEq eq, HashSet<Entity> moved)
    {
        var doc = ed.Doc;
        var fs = EqFaces(doc, KtModel.Build(doc), eq);
        if (fs == null) return "chuỗi có mặt không còn";
        string err = null;
        int n = fs.Count;
        double total = Offset(fs[0], fs[n - 1]);
        var went = new List<int>();
        for (int i = 1; i < n - 1; i++)
        {
            if (Math.Abs(Offset(fs[0], fs[i]) - total * i / (n - 1)) <= Tol) continue;
            var e = Align(ed, fs[0], fs[i], total * i / (n - 1));
            err ??= e;
            went.Add(i);
        }
        fs = EqFaces(doc, KtModel.Build(doc), eq) ?? fs;
        // Chỉ mặt đã thật sự tới chỗ mới kéo tiếp các khóa nối sau nó.
        foreach (int i in went)
            if (Math.Abs(Offset(fs[0], fs[i]) - total * i / (n - 1)) <= Tol) moved?.Add(fs[i].E);
            else err ??= fs[i].What + " không tới được chỗ cách đều";
        foreach (var d in eq.Dims)
        {
            var p = d.Split(':');
            if (p.Length == 3 && int.TryParse(p[1], out int a) && int.TryParse(p[2], out int b) && a < n && b < n)
                SyncDim(ed, ByHandle(doc, p[0]), fs[a], fs[b]);
        }
        return err;
    }

    /// <summary>Đặt chuỗi cách đều qua các mặt (dims: "handle:i1:i2" chỉ vào faces) rồi chia đều ngay.
    /// Trả null nếu được, ngược lại lý do (mặt bỏ qua / không căn được).</summary>
    public static string EqCreate(CadEditor ed, List<AlignFace> faces, List<string> dims)
    {
        if (faces == null || faces.Count < 3) return "cần ít nhất 3 mặt (2 mốc và 1 mặt giữa)";
        var f0 = faces[0];
        var idx = Enumerable.Range(0, faces.Count).Where(i => Parallel(f0, faces[i])).OrderBy(i => Offset(f0, faces[i])).ToList();
        if (idx.Count < 3) return "cần ít nhất 3 mặt song song";
        string msg = idx.Count < faces.Count ? "bỏ " + (faces.Count - idx.Count) + " mặt không song song" : null;
        var eq = new AlignEq();
        foreach (var i in idx) { eq.H.Add(Hex(faces[i].E)); eq.Desc.Add(faces[i].Desc); }
        foreach (var d in dims ?? new List<string>())
        {
            var p = d.Split(':');
            if (p.Length != 3 || !int.TryParse(p[1], out int a) || !int.TryParse(p[2], out int b)) continue;
            int a2 = idx.IndexOf(a), b2 = idx.IndexOf(b);
            if (a2 >= 0 && b2 >= 0) eq.Dims.Add(p[0] + ":" + a2 + ":" + b2);
        }
        var all = LoadEq(ed.Doc);
        all.RemoveAll(q => SameEq(q, eq));
        all.Add(eq);
        ed.Begin("Cách đều");
        try { SaveEq(ed, all); msg = Spread(ed, eq, null) ?? msg; }
        finally { ed.End(); }
        return msg;
    }

    public static string DescribeEq(CadDocument doc, AlignEq eq)
    {
        var fs = EqFaces(doc, KtModel.Build(doc), eq);
        if (fs == null) return "CÁCH ĐỀU: " + eq.Count + " mặt — có mặt KHÔNG CÒN";
        double step = Math.Abs(Offset(fs[0], fs[fs.Count - 1])) / (fs.Count - 1);
        return "CÁCH ĐỀU: " + fs.Count + " mặt (" + string.Join(" | ", fs.Select(f => f.What)) + "), mỗi khoảng " + step.ToString("0.##", CI) + " mm"
             + (eq.Dims.Count > 0 ? ", " + eq.Dims.Count + " kích thước" : "");
    }

    public static void RemoveEq(CadEditor ed, AlignEq eq)
    {
        var all = LoadEq(ed.Doc);
        if (all.RemoveAll(q => SameEq(q, eq)) == 0) return;
        ed.Begin("Bỏ cách đều");
        try { SaveEq(ed, all); } finally { ed.End(); }
    }

    /// <summary>Bỏ các chuỗi cách đều dính tới các đối tượng chọn (null ⇒ bỏ hết). Trả số chuỗi đã bỏ.</summary>
    public static int UnlockEq(CadEditor ed, IEnumerable<Entity> sel)
    {
        var all = LoadEq(ed.Doc);
        if (all.Count == 0) return 0;
        var hs = sel == null ? null : Keys(ed.Doc, sel);
        var keep = hs == null ? new List<AlignEq>() : all.Where(q => !EqHits(q, hs)).ToList();
        int n = all.Count - keep.Count;
        if (n == 0) return 0;
        ed.Begin("Bỏ cách đều");
        try { SaveEq(ed, keep); } finally { ed.End(); }
        return n;
    }

    // ═══════════════════════════ theo sau mỗi bước ═══════════════════════════

    /// <summary>Handler sau bước sửa (KtLinkAuto): tham chiếu hay cấu kiện bị khóa vừa đổi ⇒ kéo cấu kiện về
    /// đúng khoảng khóa, kích thước bám mặt, chuỗi cách đều chia lại; khóa mất tham chiếu / cấu kiện thì bỏ.
    /// Mọi thay đổi vào cùng bước đang mở (một lần hoàn tác).</summary>
    public static void Follow(CadEditor ed, HashSet<Entity> touched)
    {
        if (ed == null || touched == null || touched.Count == 0) return;
        var doc = ed.Doc;
        var prj = KcCad.Load(doc);
        var locks = Locks(prj);
        var eqs = Eqs(prj);
        if (locks.Count == 0 && eqs.Count == 0) return;
        var hot = Keys(doc, touched);
        var drop = new HashSet<AlignLock>();
        var dropEq = new HashSet<AlignEq>();
        var errs = new List<string>();
        int pulled = 0;
        for (int pass = 0; pass < 8 && hot.Count > 0; pass++)
        {
            var moved = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            KtModel m = null;
            foreach (var k in locks)
            {
                if (drop.Contains(k) || !Hits(k, hot)) continue;
                if (KtAlignZ.IsZ(k))
                {
                    int r = KtAlignZ.Follow(ed, k, moved, out string ez);
                    if (r < 0) drop.Add(k); else if (r > 0) pulled++;
                    if (ez != null) errs.Add(ez);
                    continue;
                }
                m ??= KtModel.Build(doc);
                var te = TgtEntity(doc, k);
                var rf = FaceOf(doc, m, RefEntity(doc, k), k.RefDesc);
                var tf = FaceOf(doc, m, te, k.TgtDesc);
                var dim = k.DimH.Length > 0 ? ByHandle(doc, k.DimH) : null;
                if (rf == null || tf == null || (k.DimH.Length > 0 && dim == null)) { drop.Add(k); continue; }
                if (Math.Abs(Offset(rf, tf) - k.Off) > Tol)
                {
                    var err = Align(ed, rf, tf, k.Off);
                    m = KtModel.Build(doc);
                    tf = FaceOf(doc, m, te, k.TgtDesc) ?? tf;
                    // Chỉ kéo tiếp các khóa nối sau khi mặt đã thật sự tới chỗ.
                    if (err == null && Math.Abs(Offset(rf, tf) - k.Off) <= Tol) { moved.Add(te); pulled++; }
                    else errs.Add(err ?? tf.What + " không tới được khoảng khóa");
                }
                if (dim != null) SyncDim(ed, dim, rf, tf);
            }
            foreach (var q in eqs)
            {
                if (dropEq.Contains(q) || !EqHits(q, hot)) continue;
                if (EqFaces(doc, m ?? KtModel.Build(doc), q) == null) { dropEq.Add(q); continue; }
                int before = moved.Count;
                var err = Spread(ed, q, moved);
                if (err != null) errs.Add(err);
                pulled += moved.Count - before;
            }
            hot = Keys(doc, moved);
        }
        if (drop.Count > 0) { locks.RemoveAll(drop.Contains); Save(ed, locks); }
        if (dropEq.Count > 0) { eqs.RemoveAll(dropEq.Contains); SaveEq(ed, eqs); }
        var note = new List<string>();
        if (pulled > 0) note.Add("Khóa căn: " + pulled + " cấu kiện đi theo.");
        if (drop.Count + dropEq.Count > 0)
            note.Add("Bỏ " + drop.Count + " khóa" + (dropEq.Count > 0 ? ", " + dropEq.Count + " chuỗi cách đều" : "") + " (tham chiếu / cấu kiện không còn).");
        if (errs.Count > 0) note.Add("Không căn được: " + string.Join("; ", errs.Distinct().Take(3)));
        if (note.Count > 0) ed.AutoNote = ((ed.AutoNote ?? "") + " " + string.Join(" ", note)).Trim();
    }
}
