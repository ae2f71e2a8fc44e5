using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Nhúng vách kính vào tường: lưu danh sách tường chủ (KT_CWHOST) trên vách kính và tính
/// các dải cắt lỗ tường dọc tuyến vách.</summary>
public static class KtCurtainEmbed
{
    public const string HostApp = "KT_CWHOST";

    /// <summary>
    /// Zero handles and duplicates are dropped, so a host list read back never holds either,
    /// whatever was stored.
    /// </summary>
    public static List<ulong> Hosts(Entity cw)
        => Kx.Values(cw, HostApp).OfType<ulong>().Where(h => h != 0).Distinct().ToList();

    private static void SetHosts(Entity cw, List<ulong> hs)
    {
        // An empty list removes the KT_CWHOST entry instead of storing an empty array, so Kx.Has
        // reports no hosts afterwards.
        if (hs.Count == 0) Kx.Remove(cw, HostApp);
        else Kx.Set(cw, HostApp, hs.Select(h => (object)h).ToArray());
    }

    /// <summary>Tuyến của vách kính: các điểm XY; tuyến đóng thì thêm điểm đầu vào cuối.</summary>
    public static List<double[]>? PathOf(Entity cw)
    {
        if (cw is not LwPolyline lw) return null;
        var poly = KtElems.PathOf(lw, out bool closed);
        if (poly == null || poly.Count < 2) return null;
        // A closed path repeats its first point so the closing segment is walked like the others;
        // two points stay as is, because closing would retrace the same segment.
        if (closed && poly.Count > 2) poly.Add(poly[0]);
        return poly;
    }

    /// <summary>Điểm có nằm trong hợp lẻ-chẵn các vòng (không phụ thuộc hướng quanh).</summary>
    private static bool InLoops(List<double[]> loops, double x, double y)
    {
        // Each loop the point is inside flips the parity, so a hole loop inside an outer loop
        // counts as outside whatever its winding.
        int k = 0;
        foreach (var l in loops) if (KtWalls.Inside(l, x, y)) k++;
        return (k & 1) == 1;
    }

    /// <summary>Giao tia p0+t·u với cạnh mọi vòng: trả các tham số t.</summary>
    private static List<double> Hits(List<double[]> loops, double x0, double y0, double ux, double uy)
    {
        var ts = new List<double>();
        foreach (var l in loops)
        {
            // Loops are flat x,y arrays; the modulo wraps the last vertex back to the first, so
            // every loop is treated as closed.
            int m = l.Length / 2;
            for (int j = 0; j < m; j++)
            {
                double ax = l[2 * j], ay = l[2 * j + 1], bx = l[(2 * j + 2) % l.Length], by = l[(2 * j + 3) % l.Length];
                double sx = bx - ax, sy = by - ay;
                double den = ux * sy - uy * sx;
                // A ray parallel to the edge has no single crossing and is skipped.
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((ax - x0) * sy - (ay - y0) * sx) / den;
                double s = ((ax - x0) * uy - (ay - y0) * ux) / den;
                // The small tolerance on s keeps hits that land exactly on a vertex, so the same t
                // may appear twice; zero-length spans are skipped later.
                if (s >= -1e-9 && s <= 1 + 1e-9) ts.Add(t);
            }
        }
        return ts;
    }

    /// <summary>Dải cắt dọc mọi đoạn vách kính: mỗi đoạn tìm các khoảng nằm trong tường; khoảng đủ dài
    /// (ít nhất 1,5 lần bề dày tường) cho một tứ giác cắt qua hết bề dày tường, nới thêm pad.</summary>
    public static List<double[]> Cuts(List<double[]> path, List<double[]> loops, double pad)
    {
        var cuts = new List<double[]>();
        if (path == null || loops == null || loops.Count == 0) return cuts;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            double ax = path[i][0], ay = path[i][1], dx = path[i + 1][0] - ax, dy = path[i + 1][1] - ay;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than 10 units are ignored entirely and produce no cut.
            if (len < 10) continue;
            double ux = dx / len, uy = dy / len, nx = -uy, ny = ux;            // u dọc đoạn · n ⊥
            // The segment ends are added so the first and last spans are tested even when no edge
            // is hit.
            var ts = new List<double> { 0, len };
            ts.AddRange(Hits(loops, ax, ay, ux, uy).Where(t => t > 1e-6 && t < len - 1e-6));
            ts.Sort();
            // các khoảng trên đoạn nằm trong tường (khoảng liền nhau được nối)
            var solid = new List<double[]>();
            for (int s = 0; s + 1 < ts.Count; s++)
            {
                // Duplicate t values from vertex hits make empty spans; they are skipped so they
                // do not break the merge below.
                if (ts[s + 1] - ts[s] < 1e-6) continue;
                double mid = (ts[s] + ts[s + 1]) / 2;
                // The midpoint test decides each span, so a span counts as wall only when its
                // middle is inside the odd-even union.
                if (InLoops(loops, ax + ux * mid, ay + uy * mid))
                { if (solid.Count > 0 && Math.Abs(solid[^1][1] - ts[s]) < 1e-6) solid[^1][1] = ts[s + 1]; else solid.Add(new[] { ts[s], ts[s + 1] }); }
            }
            foreach (var d in solid)
            {
                double mid = (d[0] + d[1]) / 2, cx = ax + ux * mid, cy = ay + uy * mid;
                // Casting along the normal from the span middle finds the nearest wall faces on
                // each side; lo is at or below zero and hi above it.
                var us = Hits(loops, cx, cy, nx, ny);
                double lo = us.Where(s => s <= 0).DefaultIfEmpty(double.NaN).Max();
                double hi = us.Where(s => s > 0).DefaultIfEmpty(double.NaN).Min();
                // Example: a wall 200 thick needs a span of at least 300 along the curtain wall; a
                // curtain wall merely grazing the wall end gives a shorter span and no cut.
                if (double.IsNaN(lo) || double.IsNaN(hi) || d[1] - d[0] < 1.5 * (hi - lo)) continue;  // khoảng quá ngắn so với bề dày tường: không cắt
                lo -= pad; hi += pad;
                // Corners go start-low, end-low, end-high, start-high, so the quad is wound
                // without crossing itself.
                cuts.Add(new[] {
                    ax+ux*d[0]+nx*lo, ay+uy*d[0]+ny*lo, ax+ux*d[1]+nx*lo, ay+uy*d[1]+ny*lo,
                    ax+ux*d[1]+nx*hi, ay+uy*d[1]+ny*hi, ax+ux*d[0]+nx*hi, ay+uy*d[0]+ny*hi });
            }
        }
        return cuts;
    }

    /// <summary>Dải cắt cho một nguồn tường: gom từ mọi vách kính có nguồn này trong danh sách tường chủ.</summary>
    public static List<double[]> CutsFor(Entity src, List<double[]> srcLoops, double pad)
    {
        var cuts = new List<double[]>();
        var doc = src?.Document;
        if (doc == null) return cuts;        // nguồn không thuộc bản vẽ nào
        foreach (var cw in doc.Entities.OfType<LwPolyline>())
        {
            // Only curtain walls that list this source among their hosts contribute, so walls that
            // merely overlap are not cut.
            if (!Kx.Has(cw, HostApp) || !Hosts(cw).Contains(src.Handle)) continue;
            var ck = KtElems.CurtainOf(cw);
            if (ck == null || ck.NoEmbed) continue;
            cuts.AddRange(Cuts(PathOf(cw), srcLoops, pad));
        }
        return cuts;
    }

    private static double[] BoxOf(List<double[]> pts, double pad)
        => new[] { pts.Min(p => p[0]) - pad, pts.Min(p => p[1]) - pad, pts.Max(p => p[0]) + pad, pts.Max(p => p[1]) + pad };

    private static bool Overlap(double[] a, double[] b)
        => a != null && b != null && a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3];

    /// <summary>Nhúng: tìm tường giao tuyến vách kính, lưu tường chủ lên vách kính; khi danh sách đổi
    /// (hoặc khi rebuild) tái tạo tường cũ + mới. Trả số tường chủ.</summary>
    public static int Embed(CadEditor ed, Entity cw, bool rebuild)
    {
        var doc = ed.Doc;
        var ck = KtElems.CurtainOf(cw);
        var path = PathOf(cw);
        var have = Hosts(cw);
        var want = new List<ulong>();
        if (ck != null && !ck.NoEmbed && path != null && cw.Document == doc)
        {
            // The 50-unit margin lets walls that just touch the path pass the box test; the exact
            // test is the Cuts call below.
            var box = BoxOf(path, 50);
            foreach (var e in doc.Entities.ToList())
            {
                // Candidates are sources and walls whose source cannot be found, so a wall with a
                // source is handled through that source.
                if (!(KtModel.IsSource(e) || (KtModel.IsWall(e) && KtDoors.SourceOf(doc, e) == null))) continue;   // nguồn hoặc vách mồ côi
                var eb = KtModel.Box(e);
                if (!Overlap(box, eb)) continue;
                var loops = KtEdit.Loops(e);
                if (Cuts(path, loops, 0).Count == 0) continue;
                var src = e; // tường không phải nguồn: ghi nguồn của nó làm tường chủ
                if (!KtModel.IsSource(e)) { src = KtDoors.Source(ed, e, out _); if (src == null) continue; }
                if (!want.Contains(src.Handle)) want.Add(src.Handle);
            }
        }
        // The lists are compared as sets; order alone never triggers an edit.
        bool same = have.Count == want.Count && have.All(want.Contains);
        if (!same)
            ed.EditProps(new List<Entity> { cw },
                e => SetHosts(e, want), "Nhúng vách kính vào tường");
        // Both old and new hosts are rebuilt: old ones lose the opening, new ones gain it.
        if (!same || rebuild) KtEdit.RebuildHosts(ed, have.Union(want).ToList());
        return want.Count;
    }

    /// <summary>Đi theo sau Edit/Undo: vách kính đổi → nhúng lại; nguồn/tường đổi → vách kính chạm
    /// hoặc đang bám tường đó nhúng lại; vách kính rời bản vẽ → tái tạo tường chủ cũ; cập nhật ký hiệu mặt bằng.</summary>
    public static void Follow(CadEditor ed, HashSet<Entity> touched)
    {
        var doc = ed.Doc;
        var hosts = new List<Entity>();
        var rb = new HashSet<ulong>();
        var srcBox = new List<double[]>();        // hộp bao nguồn/tường vừa đổi
        var orph = new HashSet<ulong>();          // handle nguồn của các tường vừa đổi
        bool ext = false;
        foreach (var e in touched)
        {
            if (e is LwPolyline lw && Kx.Has(lw, "KT_CURTAIN"))
            {
                // A curtain wall no longer in this drawing still has its stored hosts, which are
                // rebuilt so the openings it caused disappear.
                if (lw.Document != doc) { ext = true; foreach (var h in Hosts(lw)) rb.Add(h); continue; }   // vách kính đã rời bản vẽ
                if (!hosts.Contains(lw)) hosts.Add(lw);
            }
            else if (e.Document == doc && (KtModel.IsSource(e) || KtModel.IsWall(e)))
            { var b = KtModel.Box(e); if (b != null) srcBox.Add(b); orph.Add(KtModel.IsSource(e) ? e.Handle : Kx.Handle(e, "KT_HOSTW")); }
        }
        var hostSet = new HashSet<Entity>(hosts);
        if (srcBox.Count > 0)
        {
            foreach (var lw in doc.Entities.OfType<LwPolyline>())
            {
                if (hostSet.Contains(lw) || !Kx.Has(lw, "KT_CURTAIN")) continue;
                var ck = KtElems.CurtainOf(lw); if (ck == null) continue;
                var path = PathOf(lw); if (path == null) continue;
                var box = BoxOf(path, 50);
                // A curtain wall already hosted by a changed source is re-embedded even with
                // NoEmbed set, so its recorded hosts can be cleared.
                if (Hosts(lw).Any(orph.Contains) || (!ck.NoEmbed && srcBox.Any(s => Overlap(box, s))))
                    hosts.Add(lw);
            }
        }
        foreach (var lw in hosts) Embed(ed, lw, rebuild: hostSet.Contains(lw));  // tái tạo khi chính vách kính đổi
        if (rb.Count > 0) KtEdit.RebuildHosts(ed, rb.ToList());       // tường chủ cũ tái tạo không lỗ
        // Symbol errors are swallowed so a failing symbol never stops the embedding already done.
        foreach (var lw in hostSet.OfType<LwPolyline>()) { try { KtCurtainPlan.Sync(ed, lw); } catch { } }   // ký hiệu: chỉ vách kính vừa đổi
        if (ext) { try { KtCurtainPlan.Purge(ed); } catch { } }                  // ký hiệu mồ côi: chỉ quét khi có vách kính rời bản vẽ
    }
}
