using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Clipper2Lib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Nối mái: mỗi mái bỏ phần nằm DƯỚI các mái chồng lên nó, vẽ đường nối (khe) theo giao tuyến
/// hai mặt mái, và kéo cạnh đầu mái ra tới khi chạm mặt mái kia.
/// </summary>
public static class KtRoofJoin
{
    const double Tol = 1;  // dung sai nối: 1 mm

    static PathD PathOf(IEnumerable<RP> p) => new(p.Select(q => new PointD(q.X, q.Y)));

    public static List<List<RP>> Parts(PathsD ps) => ps.Where(p => p.Count >= 3)
        .Select(p => p.Select(q => new RP(q.x, q.y)).ToList()).ToList();

    /// <summary>Đọc mái từ entity (nếu là mái vẽ bằng lệnh đường bao).</summary>
    public static Nb Load(LwPolyline pl)
    {
        var tag = KtRoof.Tag(pl);
        if (tag == null || tag.Length == 0 || tag[0] != "SRC") return null;
        var o = RoofOpt.Parse(tag.Length > 1 ? tag[1] : "");
        var raw = KtRoof.Pts(pl);
        if (raw.Count < 3) return null;
        RoofOut r;
        // Any build failure means the entity is not read as a roof.
        try { r = RoofGeo.Build(o.In(raw)); }
        catch { return null; }
        if (r.Faces.Count == 0) return null;
        return new Nb { Src = pl, R = r, O = o, H = pl.Handle };
    }

    /// <summary>Mái hàng xóm = mái đường bao khác có cùng Dx, Dy (trong dung sai) và
    /// chồng lên mái này trên mặt bằng.</summary>
    public static List<Nb> Neighbors(CadDocument doc, Entity self, RoofOut r, RoofOpt o)
    {
        var all = new List<Nb>();
        if (r == null || r.Eave.Count < 3) return all;
        foreach (var pl in doc.Entities.OfType<LwPolyline>())
        {
            if (pl == self) continue;
            var tag = KtRoof.Tag(pl);
            if (tag == null || tag.Length == 0 || tag[0] != "SRC") continue;
            var o2 = RoofOpt.Parse(tag.Length > 1 ? tag[1] : "");
            // Only roofs with the same Dx and Dy, within Tol, can join.
            if (Math.Abs(o2.Dx - o.Dx) > Tol || Math.Abs(o2.Dy - o.Dy) > Tol) continue;
            var nb = Load(pl);
            if (nb != null && Overlap(r, nb.R)) all.Add(nb);
        }
        return all;
    }

    static bool Overlap(RoofOut a, RoofOut b)
    {
        if (a.Eave.Count < 3 || b.Eave.Count < 3) return false;
        var A = Box(a.Eave); var B = Box(b.Eave);
        // Boxes that only touch within Tol count as apart, so the costly Clipper intersection is
        // skipped.
        if (B[0] >= A[2] - Tol || B[2] <= A[0] + Tol || B[1] >= A[3] - Tol || B[3] <= A[1] + Tol)
            return false;
        var pa = new PathsD(); pa.Add(PathOf(a.Eave));
        var pb = new PathsD(); pb.Add(PathOf(b.Eave));
        // chỉ tính phần chồng lớn, bỏ qua chạm mép
        return Math.Abs(Clipper.Area(Clipper.Intersect(pa, pb, FillRule.NonZero))) >= 1e4;
    }

    /// <summary>Tỉa TẤT CẢ mái: mỗi mái bỏ phần nằm dưới các mái cùng Dx, Dy chồng lên nó.</summary>
    public static List<RoofOut> TrimAll(List<Nb> all)
    {
        var res = new List<RoofOut>();
        for (int k = 0; k < all.Count; k++)
        {
            var cur = all[k];
            var above = new List<Nb>();
            for (int m = 0; m < all.Count; m++)
            {
                if (m == k) continue;
                var oth = all[m];
                // Every overlapping roof is taken here whatever its height. Which parts lie above
                // is decided face by face in HiddenPieces.
                if (Math.Abs(oth.O.Dx - cur.O.Dx) > Tol || Math.Abs(oth.O.Dy - cur.O.Dy) > Tol) continue;
                if (!Overlap(cur.R, oth.R)) continue;
                above.Add(oth);
            }
            var r = cur.R;
            // If trimming throws, the roof is kept untrimmed.
            if (above.Count > 0) { try { r = Trimmed(cur.R, cur.H, above); } catch { r = cur.R; } }
            res.Add(r);
        }
        return res;
    }

    public static RoofOut Trimmed(RoofOut r, ulong selfH, List<Nb> nb)
    {
        // RoofOut mới giữ các trường của mái gốc; mặt và line dựng lại bên dưới
        var nr = new RoofOut
        {
            In = r.In, Wall = r.Wall, Eave = r.Eave, GableE = r.GableE,
            Blocks = r.Blocks, BlockPlanes = r.BlockPlanes, Gables = r.Gables,
            ZWall = r.ZWall, ZEave = r.ZEave, ZTop = r.ZTop, Note = r.Note
        };
        foreach (var f in r.Faces)
        {
            var half = f.Parts.Where(p => p.Count >= 3).ToList();
            foreach (var d in HiddenPieces(f.Pl, nb))
                half = half.SelectMany(p => Minus(p, d)).ToList();
            // Slivers of 100 mm² or less left by cutting are dropped.
            half = half.Where(p => p.Count >= 3 && Math.Abs(RoofGeo.Area(p)) > 100).ToList();
            var nf = new RoofFace { Id = f.Id, Pl = f.Pl, Parts = half };
            // không bị tỉa thì giữ biên gốc; bị tỉa thì dựng biên từ hợp các mẩu còn lại
            if (half.Count == f.Parts.Count && Math.Abs(half.Sum(p => Math.Abs(RoofGeo.Area(p))) - f.Area) < 1)
                nf.Edges = f.Edges;
            else if (half.Count > 0)
            {
                // Simplify at 0.5 mm removes the seams left where pieces met. Edges of Tol or
                // shorter are skipped.
                foreach (var q in Clipper.SimplifyPaths(Clipper.Union(new PathsD(half.Select(PathOf)), FillRule.NonZero), 0.5, true))
                    for (int i = 0; i < q.Count; i++)
                    {
                        var pa = new RP(q[i].x, q[i].y); var pb = new RP(q[(i + 1) % q.Count].x, q[(i + 1) % q.Count].y);
                        if (pa.Dist(pb) > Tol) nf.Edges.Add(new[] { pa, pb });
                    }
            }
            nr.Faces.Add(nf);
        }
        // line mái: chỉ giữ các đoạn không bị mái khác che
        foreach (var l in r.Lines)
            foreach (var seg in Visible(l.A, l.B, l.ZA, l.ZB, nb))
                nr.Lines.Add(new RoofLine
                {
                    A = l.A + (l.B - l.A) * seg[0], B = l.A + (l.B - l.A) * seg[1],
                    ZA = l.ZA + (l.ZB - l.ZA) * seg[0], ZB = l.ZA + (l.ZB - l.ZA) * seg[1],
                    Kind = l.Kind, F1 = l.F1, F2 = l.F2
                });
        // đường nối mái (khe) với các mái giao
        foreach (var j in Join(r, selfH, nb).Joins)
            nr.Lines.Add(new RoofLine { A = j.A, B = j.B, ZA = j.ZA, ZB = j.ZB, Kind = "VALLEY", F1 = j.F });
        // đầu hồi bị mái khác che (tại chân tường và tại mép thò) thì bỏ
        double hover = r.In?.Over ?? 0;
        // A gable is dropped only when it is hidden both at the wall foot and at the overhang
        // edge.
        nr.Gables = r.Gables.Where(g => !GableHidden(g, nb, 0) && !GableHidden(g, nb, hover)).ToList();
        return nr;
    }

    static bool GableHidden(RoofWall g, List<Nb> nb, double outward)
    {
        if (g.Pts.Count < 3) return false;
        var dir = g.B - g.A; double L = dir.Len; if (L < 1) return false;
        var n = new RP(dir.Y / L, -dir.X / L);
        double z0 = g.Pts.Min(q => q[2]);
        // Only points more than 1 mm above the gable's lowest point are tested. A gable with none
        // is kept.
        var cap = g.Pts.Where(q => q[2] > z0 + 1).ToList();
        if (cap.Count == 0) return false;
        foreach (var q in cap)
        {
            var ray = new RP(q[0], q[1]) + n * outward;
            bool blocked = false;
            foreach (var o in nb)
            {
                double z = o.R.Z(ray);
                if (!double.IsNaN(z) && z >= q[2] - Tol) { blocked = true; break; }
            }
            // One unblocked point is enough to keep the gable.
            if (!blocked) return false;
        }
        return true;
    }

    // ---- KÉO MÁI: dời cạnh đầu mái ra ngoài tới khi đầu mái nằm dưới mặt mái kia;
    // trả về đường bao mới và khoảng dời d.
    public static List<RP> Extend(List<RP> w, RoofOpt o, int edge, RoofOut target,
                                  out double d, out string why)
    {
        d = 0; why = null;
        int n = w.Count;
        if (n < 3 || edge < 0 || edge >= n) { why = "đường bao mái không hợp lệ"; return null; }
        RP A = w[edge], B = w[(edge + 1) % n], e = B - A;
        double len = A.Dist(B);
        if (len < 10) { why = "cạnh đầu mái quá ngắn"; return null; }
        RP u = e * (1 / len);
        // hướng ra ngoài lấy theo chiều của đường bao
        double sgn = RoofGeo.Area(w) >= 0 ? 1 : -1;
        // A positive area makes the right-hand normal point outward. A negative area flips it.
        RP nn = new RP(u.Y, -u.X) * sgn;
        Func<double, List<RP>> moved = dd => { var k = new List<RP>(w); k[edge] = A + nn * dd; k[(edge + 1) % n] = B + nn * dd; return k; };
        Func<double, bool> ok = dd =>
        {
            RoofOut t; try { t = RoofGeo.Build(o.In(moved(dd))); } catch { return false; }
            return t.Faces.Count > 0 && EndCovered(t, A + nn * dd, u, nn, len, o.Over, target);
        };
        if (ok(0))  // đầu mái này đã nằm dưới mái kia = đã nối
        { why = "đầu mái này đã nằm dưới mái kia (đã nối)"; return null; }
        // dò từng bước 100 mm, tối đa 30 m
        double best = -1;
        // Coarse search: the first distance that works wins. It costs up to 300 roof builds.
        for (double dd = 100; dd <= 30000; dd += 100) if (ok(dd)) { best = dd; break; }
        if (best < 0) { why = "kéo cạnh này ra 30 m vẫn chưa gặp mặt mái kia — bấm gần cạnh đầu mái HƯỚNG VỀ mái kia"; return null; }
        // Fine search in 10 mm steps below the coarse hit. For example, a hit at 700 tries 610 to
        // 690. 600 already failed, unless best is 100, where 0 failed in ok(0).
        for (double dd = best - 90; dd < best; dd += 10) if (ok(dd)) { best = dd; break; }  // tinh lại 10 mm
        d = best;
        return moved(best);
    }

    /// <summary>Đầu mái đã dời có nằm trọn dưới mặt mái kia không: các điểm dọc mép đầu mái
    /// và các điểm biên của mặt dốc cùng hướng nằm ở mép ấy đều phải thấp hơn mái kia.</summary>
    static bool EndCovered(RoofOut r2, RP a, RP u, RP nn, double len, double over, RoofOut target)
    {
        // The other roof must lie at least 1 mm above the point. Outside the other roof, Z gives
        // NaN, which counts as not covered.
        Func<RP, double, bool> onB = (p, zp) => { double z = target.Z(p); return !double.IsNaN(z) && z >= zp + 1; };
        int nOn = 0;
        for (int k = 0; k <= 40; k++)
        {
            // 41 samples along the end edge, 1 mm inside each overhang corner and 1 mm inside the
            // overhang edge. For example, len 6000 and over 500 give sA from -499 to 6499, in
            // steps of about 175.
            double sA = -over + 1 + (len + 2 * over - 2) * k / 40;
            var p = a + u * sA + nn * (over - 1);
            double zp = r2.Z(p);
            if (double.IsNaN(zp)) continue;
            nOn++;
            if (!onB(p, zp)) return false;
        }
        // If no sample lies on the moved roof, the end counts as not covered.
        if (nOn == 0) return false;
        foreach (var f in r2.Faces)
        {
            // Flat faces, and faces that do not slope mainly outward, are not checked.
            if (f.Pl.Grade < 1e-6) continue;
            if (f.Fall.Dot(nn) < 0.5) continue; // chỉ mặt dốc cùng hướng ra ngoài
            var pts = f.Parts.SelectMany(p => p).ToList();
            if (pts.Count == 0) continue;
            // Only faces with a vertex within 2 mm of the overhang edge belong to this end.
            if (pts.Min(v => Math.Abs((v - a).Dot(nn) - over)) > 2) continue;
            // mỗi điểm biên lùi 1 mm về phía trọng tâm các điểm
            var rp = new RP(pts.Average(v => v.X), pts.Average(v => v.Y));
            foreach (var v in pts)
            {
                RP dir = rp - v; double ln = dir.Len;
                // Each probe is pulled 1 mm toward the centroid, so points on a shared edge are
                // not judged right at the boundary.
                var probe = ln > 1 ? v + dir * (1 / ln) : v;
                if (!onB(probe, f.Pl.Z(probe))) return false;
            }
        }
        return true;
    }

    static List<List<RP>> HiddenPieces(RoofPlane pl, List<Nb> nb)
    {
        var pieces = new List<List<RP>>();
        foreach (var o in nb)
            foreach (var of in o.R.Faces)
            {
                // phần mặt kia cao hơn mặt này quá Tol = che mặt này
                double da = of.Pl.A - pl.A, db = of.Pl.B - pl.B, dc = of.Pl.C - pl.C - Tol;
                foreach (var part in of.Parts)
                {
                    var hh = Half(part, da, db, dc);
                    if (hh.Count >= 3 && Math.Abs(RoofGeo.Area(hh)) > Tol) pieces.Add(hh);
                }
            }
        return pieces;
    }

    /// <summary>Hiệu p − h bằng cắt nửa mặt phẳng theo từng cạnh của h, không qua Clipper.</summary>
    static List<List<RP>> Minus(List<RP> p, List<RP> h)
    {
        var pieces = new List<List<RP>>();
        double ea = RoofGeo.Area(h) >= 0 ? 1 : -1;
        var cur = p;
        for (int e = 0; e < h.Count && cur.Count >= 3; e++)
        {
            var A = h[e]; var d = h[(e + 1) % h.Count] - A; double l = d.Len;
            if (l < 1e-9) continue;
            // The normal (an, bn) points into h for either winding. A.X and A.Y make the value
            // zero on the edge.
            double an = -d.Y * ea, bn = d.X * ea, cn = (d.Y * A.X - d.X * A.Y) * ea;
            var inside = Half(cur, -an, -bn, -cn);             // điểm còn lại NGOÀI cạnh này
            // Each kept piece is the part of cur outside one edge, so the pieces never overlap.
            // What remains inside every edge is dropped.
            if (inside.Count >= 3 && Math.Abs(RoofGeo.Area(inside)) > Tol) pieces.Add(inside);
            cur = Half(cur, an, bn, cn);
        }
        return pieces;
    }

    /// <summary>Bbox của đa giác (minx,miny,maxx,maxy).</summary>
    static double[] Box(List<RP> p) => new[] { p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y) };

    /// <summary>Nửa mặt phẳng a·x+b·y+c &gt; 0 bằng Sutherland–Hodgman.</summary>
    static List<RP> Half(List<RP> p, double a, double b, double c)
    {
        var o = new List<RP>();
        for (int i = 0; i < p.Count; i++)
        {
            var A = p[i]; var B = p[(i + 1) % p.Count];
            double ua = a * A.X + b * A.Y + c, ub = a * B.X + b * B.Y + c;
            if (ua > 0) o.Add(A);
            // The crossing sits at t = ua/(ua−ub). For example, ua = 3 and ub = −1 give t = 0.75.
            // Points with value exactly 0 count as outside.
            if ((ua > 0) != (ub > 0)) o.Add(A + (B - A) * (ua / (ua - ub)));
        }
        return o;
    }

    /// <summary>Vùng của mặt này bị các mái khác che (hợp các mẩu mặt kia cao hơn mặt này).</summary>
    static PathsD Hidden(RoofPlane pl, List<Nb> nb)
    {
        var ps = new PathsD();
        foreach (var o in nb)
            foreach (var of in o.R.Faces)
            {
                double da = of.Pl.A - pl.A, db = of.Pl.B - pl.B, dc = of.Pl.C - pl.C - Tol;
                foreach (var part in of.Parts)
                {
                    var h = Half(part, da, db, dc);
                    if (h.Count >= 3 && Math.Abs(RoofGeo.Area(h)) > Tol) ps.Add(PathOf(h));
                }
            }
        return ps.Count > 0 ? Clipper.Union(ps, FillRule.NonZero) : ps;
    }

    static bool Keep(ref double lo, ref double hi, double v0, double v1)
    {
        if (v0 > 0 && v1 > 0) return lo < hi;
        if (v0 <= 0 && v1 <= 0) return false;
        // v changes linearly along the segment. t is where it reaches zero. For example, v0 = 2
        // and v1 = −2 give t = 0.5, and the positive side is kept.
        double t = v0 / (v0 - v1);
        if (v0 > 0) hi = Math.Min(hi, t); else lo = Math.Max(lo, t);
        return lo < hi;
    }

    /// <summary>Thu khoảng tham số [lo,hi] của đoạn A→B về phần nằm trong một mẩu mái,
    /// biên mẩu nới (pad &gt; 0) hoặc thu (pad &lt; 0) một khoảng pad.</summary>
    static bool InPart(List<RP> part, RP A, RP B, double pad, ref double lo, ref double hi)
    {
        double ea = RoofGeo.Area(part) >= 0 ? 1 : -1;
        for (int e = 0; e < part.Count; e++)
        {
            RP a0 = part[e]; var d = part[(e + 1) % part.Count] - a0; double l = d.Len;
            if (l < 1e-9) continue;
            // This is the signed distance from each end to the edge line, positive inside for
            // either winding. The interval is narrowed by every edge in turn.
            double fa = ea * d.Cross(A - a0) / l + pad, fb = ea * d.Cross(B - a0) / l + pad;
            if (!Keep(ref lo, ref hi, fa, fb)) return false;
        }
        return true;
    }

    /// <summary>Các khoảng tham số (0..1) của cạnh mái 3D A→B (ZA→ZB) KHÔNG bị mặt mái nào
    /// của các mái kia che (mặt mái cao hơn cạnh quá Tol).</summary>
    static List<double[]> Visible(RP A, RP B, double zA, double zB, IEnumerable<Nb> nb)
    {
        var cuts = new List<double[]>();   // [lo,hi] tham số 0..1 bị che
        foreach (var o in nb)
            foreach (var of in o.R.Faces)
            {
                double lo = 0, hi = 1;
                // [lo, hi] is first cut to where the face lies more than Tol above the segment.
                // Then it is cut to each part of that face.
                if (!Keep(ref lo, ref hi, of.Pl.Z(A) - zA - Tol, of.Pl.Z(B) - zB - Tol)) continue;
                foreach (var part in of.Parts)
                {
                    double mlo = lo, mhi = hi;
                    // Pad -0.5 shrinks the part, so a face that only shares an edge with the
                    // segment does not hide it.
                    if (!InPart(part, A, B, -0.5, ref mlo, ref mhi)) continue;
                    if (mhi - mlo > 1e-9) cuts.Add(new[] { mlo, mhi });
                }
            }
        var merged = new List<double[]>();    // các khoảng còn lộ giữa những khoảng bị che
        // Sweep over the sorted hidden spans. Gaps become visible spans. For example, [0.2,0.5]
        // and [0.4,0.7] leave [0,0.2] and [0.7,1].
        double run = 0; foreach (var c in cuts.OrderBy(c => c[0]))
        { if (c[0] > run) merged.Add(new[] { run, c[0] }); run = Math.Max(run, c[1]); }
        if (run < 1) merged.Add(new[] { run, 1.0 });
        double L = A.Dist(B);
        // Visible spans no longer than Tol in plan are dropped.
        return merged.Where(v => (v[1] - v[0]) * L > Tol).ToList();
    }

    // ---- Đầu ra riêng cho MÁI NỐI

    /// <summary>Phần lộ của từng mặt, các line mái còn lộ, và đường nối (khe) theo giao tuyến
    /// của từng cặp mặt giữa mái này và các mái kia; đoạn nối thẳng hàng, kề nhau, cùng mặt
    /// và cùng chủ thì gộp lại.</summary>
    public static Res Join(RoofOut r, ulong selfH, List<Nb> nb)
    {
        var o = new Res();
        // ---- phần lộ của từng mặt
        foreach (var f in r.Faces)
        {
            var massed = Clipper.Union(new PathsD(f.Parts.Select(PathOf)), FillRule.NonZero);
            var hiddenAll = Hidden(f.Pl, nb);
            var vis = hiddenAll.Count > 0 ? Clipper.Difference(massed, hiddenAll, FillRule.NonZero) : massed;
            vis = new PathsD(vis.Where(p => Math.Abs(Clipper.Area(p)) > 1e2));
            o.Vis.Add(vis); o.VisArea.Add(Math.Abs(Clipper.Area(vis)));
        }
        // line mái: bị che tới đâu cắt tới đó
        foreach (var l in r.Lines)
            foreach (var seg in Visible(l.A, l.B, l.ZA, l.ZB, nb))
                o.Lines.Add(new Seg
                {
                    A = l.A + (l.B - l.A) * seg[0], B = l.A + (l.B - l.A) * seg[1],
                    ZA = l.ZA + (l.ZB - l.ZA) * seg[0], ZB = l.ZA + (l.ZB - l.ZA) * seg[1],
                    Kind = l.Kind
                });
        foreach (var n in nb)
        {
        // ---- giao tuyến giữa hai mặt phẳng, chỉ phần nằm trong cả hai mẩu và không bị mái thứ ba che
        var othersF = nb.Where(x => x != n).ToList();
        foreach (var f in r.Faces)
            foreach (var of in n.R.Faces)
            {
                double da = of.Pl.A - f.Pl.A, db = of.Pl.B - f.Pl.B, dc = of.Pl.C - f.Pl.C;
                double den = da * da + db * db;
                if (den < 1e-12) continue; // hai mặt song song: không có giao tuyến
                // The difference plane da·x + db·y + dc = 0 is where the two faces meet in plan.
                // This point is its foot from the origin. For example, da = 1, db = 0, dc = -2000
                // gives (2000, 0).
                RP grad = new RP(-da * dc / den, -db * dc / den);   // điểm trên giao tuyến
                RP tdir = new RP(-db, da); var tu = tdir.Unit;
                // The line is stretched 1e7 mm each way so that it crosses any part. lo and hi
                // below are fractions of this 2e7 mm span.
                RP Aw = grad - tu * 1e7, Bw = grad + tu * 1e7;
                foreach (var pf in f.Parts) foreach (var po in of.Parts)
                {
                    double lo = 0, hi = 1;
                    // Pad 0.5 widens both parts, so a meeting line that lies on a part's edge is
                    // still kept.
                    if (!InPart(pf, Aw, Bw, 0.5, ref lo, ref hi) || !InPart(po, Aw, Bw, 0.5, ref lo, ref hi)) continue;
                    RP A = Aw + (Bw - Aw) * lo, B = Aw + (Bw - Aw) * hi;
                    if (A.Dist(B) < 5) continue;
                    // On the meeting line both planes give the same height, so this face's plane
                    // is enough.
                    double za = f.Pl.Z(A), zb = f.Pl.Z(B);
                    // A roof handle larger than this one's marks the join as this roof's. Of two
                    // roofs with different handles, only one counts the shared joint in Length.
                    foreach (var v in Visible(A, B, za, zb, othersF))
                    o.Joins.Add(new Seg
                    {
                        A = A + (B - A) * v[0], B = A + (B - A) * v[1],
                        ZA = za + (zb - za) * v[0], ZB = za + (zb - za) * v[1],
                        Kind = "VALLEY", Mine = n.H > selfH, F = f.Id
                    });
                }
            }
        }
        // gộp đoạn nối thẳng hàng, kề nhau — chỉ khi cùng mặt và cùng chủ
        {
            bool mg = true;
            while (mg)
            {
                mg = false;
                for (int i = 0; i < o.Joins.Count && !mg; i++)
                    for (int j = i + 1; j < o.Joins.Count && !mg; j++)
                    {
                        var s = o.Joins[i]; var t = o.Joins[j];
                        var d = (s.B - s.A).Unit;
                        // Only direction is compared here. The endpoint tests below, within Tol,
                        // keep the merged pieces touching.
                        if (Math.Abs(d.Cross((t.B - t.A).Unit)) > 1e-6) continue;   // chỉ nối thẳng hàng
                        Seg m = null;
                        // Four cases: end-to-start in either order, or a shared start or a shared
                        // end. The shared cases give the span between the two far ends.
                        if (s.B.Dist(t.A) < Tol) m = new Seg { A = s.A, ZA = s.ZA, B = t.B, ZB = t.ZB };
                        else if (t.B.Dist(s.A) < Tol) m = new Seg { A = t.A, ZA = t.ZA, B = s.B, ZB = s.ZB };
                        else if (s.A.Dist(t.A) < Tol) m = new Seg { A = s.B, ZA = s.ZB, B = t.B, ZB = t.ZB };
                        else if (s.B.Dist(t.B) < Tol) m = new Seg { A = s.A, ZA = s.ZA, B = t.A, ZB = t.ZA };
                        if (m == null || s.Mine != t.Mine || s.F != t.F) continue;
                        // After each merge both loops restart, because indexes past j have
                        // shifted.
                        m.Kind = "VALLEY"; m.Mine = s.Mine; m.F = s.F; o.Joins[i] = m; o.Joins.RemoveAt(j); mg = true;
                    }
            }
        }
        return o;
    }

    /// <summary>Điểm ghi mũi tên trên phần lộ của một mặt: giữa mặt nếu đủ xa biên, không thì
    /// điểm xa biên nhất trên lưới 25×25; trả false nếu phần lộ quá nhỏ.</summary>
    public static bool ArrowAt(Res j, int fi, RoofFace f, out RP m, out List<RP> pts)
    {
        m = f.Mid; pts = null;
        // Visible area under 1.5e6 mm² gets no arrow. fi must index r.Faces in the same order as
        // Vis.
        if (fi >= j.Vis.Count || j.VisArea[fi] < 1.5e6) return false;
        var vp = j.Vis[fi];
        pts = vp.SelectMany(p => p.Select(q => new RP(q.x, q.y))).ToList();
        // The face middle is used only when it is inside and more than 600 mm from every edge.
        if (Inside(vp, m) && Clear(vp, m) > 6e2) return true;
        double x0 = pts.Min(q => q.X), x1 = pts.Max(q => q.X), y0 = pts.Min(q => q.Y), y1 = pts.Max(q => q.Y);
        double b = -1; RP at = m;
        for (int gx = 0; gx <= 24; gx++)
            for (int gy = 0; gy <= 24; gy++)
            {
                // Samples are cell centres. For example, a box 5000 wide gives cells of 200,
                // starting at x0 + 100.
                var p = new RP(x0 + (x1 - x0) * (gx + 0.5) / 25, y0 + (y1 - y0) * (gy + 0.5) / 25);
                if (!Inside(vp, p)) continue;
                double cl = Clear(vp, p); if (cl > b) { b = cl; at = p; }
            }
        // The best grid point must still be at least 300 mm clear.
        if (b < 3e2) return false;
        m = at; return true;
    }

    static double Clear(PathsD ps, RP p)
    {
        double b = double.MaxValue;
        foreach (var o in ps)
            for (int i = 0; i < o.Count; i++)
            {
                RP s = new(o[i].x, o[i].y), e = new(o[(i + 1) % o.Count].x, o[(i + 1) % o.Count].y);
                var d = e - s; double l2 = d.Dot(d);
                // The projection is clamped to the segment. A zero-length edge is measured as a
                // point.
                double t = l2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (p - s).Dot(d) / l2));
                b = Math.Min(b, p.Dist(s + d * t));
            }
        return b;
    }

    public static bool Inside(PathsD ps, RP p)
    {
        int n = 0; var pt = new PointD(p.X, p.Y);
        // A point on an edge counts as inside. An odd count means inside, so a point in a hole is
        // seen by two paths and counts as outside.
        foreach (var o in ps) if (Clipper.PointInPolygon(pt, o) != PointInPolygonResult.IsOutside) n++;
        return n % 2 == 1;
    }

    /// <summary>Entity đồ hoạ của mái: mọi thứ không phải chữ, và chữ ghi độ dốc "i = "
    /// hoặc "CỐT NÓC ".</summary>
    public static bool IsGraphic(Entity e)
    {
        // Text with any other prefix is not part of the roof graphic.
        if (e is not TextEntity t) return true;
        string s = t.Value ?? "";
        return s.StartsWith("i = ", StringComparison.Ordinal)
            || s.StartsWith("CỐT NÓC ", StringComparison.Ordinal);
    }

    /// <summary>Mái đường bao vừa rời khỏi model space: vẽ lại các mái từng giao với nó.</summary>
    public static void Follow(CadEditor ed, HashSet<Entity> touched)
    {
        if (touched == null || touched.Count == 0) return;
        var doc = ed.Doc;
        // Roofs that left this document's model space. Handles of their neighbours are gathered so
        // a roof next to several removed roofs is redrawn once.
        var gone = touched.OfType<LwPolyline>()
            .Where(pl => !(pl.Document == doc && pl.Owner is BlockRecord br && br == doc.ModelSpace))
            .Select(pl =>
            {
                var tag = KtRoof.Tag(pl);
                if (tag == null || tag.Length == 0 || tag[0] != "SRC") return null;
                return Load(pl);
            })
            .Where(x => x != null).ToList();
        if (gone.Count == 0) return;
        var redo = new Dictionary<ulong, Nb>();
        foreach (var g in gone)
            foreach (var nb in Neighbors(doc, g.Src, g.R, g.O))
                redo[nb.H] = nb;
        foreach (var nb in redo.Values)
            KtRoof.Regraphic(ed, nb);
        if (redo.Count > 0)
            ed.AutoNote = (ed.AutoNote + " Đã vẽ lại " + redo.Count.ToString() + " mái từng giao với mái đã xóa.").Trim();
    }

    /// <summary>Mái đọc từ bản vẽ: entity gốc, mái dựng lại, tuỳ chọn và handle.</summary>
    public class Nb
    {
        public LwPolyline Src;
        public RoofOut R;
        public RoofOpt O;
        public ulong H;
    }

    /// <summary>Đoạn line mái 3D.</summary>
    public class Seg
    {
        public RP A;
        public RP B;
        public double ZA;
        public double ZB;
        public string Kind;
        public double Len3
        {
            get
            {
                double l = A.Dist(B);
                // 3D length from the plan length and the rise.
                return Math.Sqrt(l * l + (ZB - ZA) * (ZB - ZA));
            }
        }
        /// <summary>
        /// Plain roof lines keep the default true. Only joins set it from handle order.
        /// </summary>
        public bool Mine = true;
        public int F = -1;
    }

    /// <summary>Kết quả nối mái: phần lộ từng mặt, line mái còn lộ và đường nối.</summary>
    public class Res
    {
        public List<PathsD> Vis = new List<PathsD>();
        public List<double> VisArea = new List<double>();
        public List<Seg> Lines = new List<Seg>();
        public List<Seg> Joins = new List<Seg>();

        /// <summary>Diện tích mái thật (theo độ dốc) của các phần lộ.</summary>
        public double Area3(RoofOut r)
        {
            double s = 0;
            // Slope area is plan area × √(1 + A² + B²). For example, A = 0.5 and B = 0 give about
            // 1.118.
            for (int i = 0; i < r.Faces.Count && i < VisArea.Count; i++)
                s += VisArea[i] * Math.Sqrt(1 + r.Faces[i].Pl.A * r.Faces[i].Pl.A + r.Faces[i].Pl.B * r.Faces[i].Pl.B);
            return s;
        }

        /// <summary>Tổng chiều dài 3D line theo loại; "VALLEY" cộng thêm đường nối
        /// (của mái này, hoặc tất cả nếu all).</summary>
        public double Length(string kind, bool all = false) =>
            Lines.Where(l => l.Kind == kind).Sum(l => l.Len3)
            + (kind == "VALLEY" ? Joins.Where(l => all || l.Mine).Sum(l => l.Len3) : 0);
    }
}
