using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Tách một tường KT thành hai tại một điểm trên trục.</summary>
public static partial class KtWallTypes
{
    /// <summary>Tách tường tại chân vuông góc của (x, y) trên trục gần nhất: phần đầu ở lại tường cũ, phần sau (cả các
    /// góc, nhánh phía sau) thành tường mới cùng cấu tạo, cao, tầng; cửa thuộc phần sau chuyển sang tường mới. Một bước
    /// hoàn tác. Trả lý do khi không tách (đúng đầu tường, trong ô cửa, tường khép kín…); added = tường mới.</summary>
    public static string Split(CadEditor ed, Entity wall, double x, double y, out Entity added)
    {
        added = null;
        var doc = ed.Doc;
        var src = KtDoors.SourceOf(doc, wall) ?? wall;
        var comps = CompsOf(doc, KtModel.Build(doc), wall, out _);
        if (comps.Count == 0) return "tường chưa có trục (vẽ bằng bản cũ) — vẽ lại bằng TU";
        var comp = CompAt(comps, x, y)!;
        int ci = comps.IndexOf(comp);
        if (comp.Closed) return "tường khép kín không có đầu để tách";
        // Chân vuông góc trên trục: đoạn seg, điểm P, vị trí dọc trục at (mm từ đầu trục).
        int seg = 0; double best = double.MaxValue, at = 0, run = 0, total = 0; XY P = comp.Pts[0];
        for (int k = 0; k + 1 < comp.Pts.Count; k++)
        {
            XY a = comp.Pts[k], b = comp.Pts[k + 1];
            double vx = b.X - a.X, vy = b.Y - a.Y, L = Math.Sqrt(vx * vx + vy * vy);
            double t = L < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * vx + (y - a.Y) * vy) / (L * L)));
            var q = new XY(a.X + vx * t, a.Y + vy * t);
            double d = Math.Sqrt((q.X - x) * (q.X - x) + (q.Y - y) * (q.Y - y));
            if (d < best) { best = d; seg = k; P = q; at = run + t * L; }
            run += L;
        }
        total = run;
        if (at < 1 || at > total - 1) return "điểm tách trùng đầu tường — chọn chỗ giữa hai đầu";
        // Vị trí dọc trục của một điểm (chiếu lên trục).
        double Along(double px, double py)
        {
            double bd = double.MaxValue, r = 0, acc = 0;
            for (int k = 0; k + 1 < comp.Pts.Count; k++)
            {
                XY a = comp.Pts[k], b = comp.Pts[k + 1];
                double vx = b.X - a.X, vy = b.Y - a.Y, L = Math.Sqrt(vx * vx + vy * vy);
                double t = L < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((px - a.X) * vx + (py - a.Y) * vy) / (L * L)));
                double d = Math.Pow(a.X + vx * t - px, 2) + Math.Pow(a.Y + vy * t - py, 2);
                if (d < bd) { bd = d; r = acc + t * L; }
                acc += L;
            }
            return r;
        }
        var moveDoors = new List<Entity>();
        foreach (var d in doc.Entities.OfType<Insert>().Where(i => Kx.Handle(i, "KT_HOST") == src.Handle).ToList())
        {
            var fp = KtEdit.Footprint(d, 0, out _);
            if (fp == null || fp.Length < 8) continue;
            double s0 = double.MaxValue, s1 = double.MinValue;
            for (int k = 0; k + 1 < fp.Length; k += 2) { double s = Along(fp[k], fp[k + 1]); s0 = Math.Min(s0, s); s1 = Math.Max(s1, s); }
            if (at > s0 - 1 && at < s1 + 1) return "điểm tách nằm trong ô cửa — chọn ngoài ô cửa";
            if (s0 > at) moveDoors.Add(d);
        }
        var first = comp.Pts.Take(seg + 1).ToList();
        var second = comp.Pts.Skip(seg + 1).ToList();
        bool Same(XY a, XY b) => Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
        if (!Same(first[^1], P)) first.Add(P);
        if (!Same(second[0], P)) second.Insert(0, P);
        var q0 = Kx.Values(src, "KT_QTY");
        var o = new WallOpts
        {
            Type = comp.Layers, Just = comp.Just,
            Floor = q0.Count > 2 ? Convert.ToString(q0[2], CI) ?? "T1" : "T1",
            Height = q0.Count > 4 && q0[4] is double h ? h : 3000,
        };
        ed.Begin("Tách tường");
        try
        {
            int k = 0;
            bool linked = src != wall;
            if (linked)
            {
                // A wall with doors is shown from its source: the shown wall, its hatch and finishes and the finish bases go,
                // a plain copy of the source is rebuilt as the first half, and each half becomes a source again below.
                var m = KtModel.Build(doc);
                var shown = m.RefsTo(src, "KT_HOSTW").ToList();
                ed.Delete(shown.Concat(shown.SelectMany(w => m.RefsTo(w, "KT_OWNER").Concat(m.RefsTo(w, "KT_FINISH_OWNER"))))
                    .Concat(m.RefsTo(src, "KT_FINISH_BASE")).Distinct().ToList());
                wall = new Region { AcisData = ((Region)src).AcisData, Layer = KtWalls.EnsureLayer(doc, "KT-TUONG") };
                DynBlock.CopyXData(src, wall); Kx.Remove(wall, "KT_SOURCE");
                ed.AddEntities(new List<Entity> { wall }, "Tách tường");
            }
            var hv = Kx.Values(src, "KT_SOURCE").Select(v => Convert.ToDouble(v, CI)).ToArray();
            string err = Regen(ed, wall, c => k++ == ci, c => { c.Pts = first; return c; }, "Tách tường");
            if (err != null) return err;
            var kept = LastWall;
            err = KtWalls.Make(ed, second, false, o, out var made);
            if (err != null) return err;
            added = made[0];
            ulong nh = added.Handle, oh = src.Handle;
            if (linked)
            {
                var sa = KtDoors.Source(ed, kept, out err, hv); var sb = KtDoors.Source(ed, added, out err, hv);
                if (sa == null || sb == null) return err;
                nh = sb.Handle;
                // The first half keeps the old source, so the doors on it stay: it takes the new source's outline and data,
                // and what points at the new source points at it.
                var mb = KtModel.Build(doc);
                var links = mb.RefsTo(sa, "KT_HOSTW").Concat(mb.RefsTo(sa, "KT_FINISH_BASE")).ToList();
                ed.EditEntity(src, delegate
                {
                    ((Region)src).AcisData = ((Region)sa).AcisData;
                    foreach (var x in sa.ExtendedData.ToList()) Kx.Remove(src, x.Key.Name);
                    DynBlock.CopyXData(sa, src);
                }, "Nguồn nửa đầu");
                ed.EditProps(links, e =>
                {
                    foreach (var app in new[] { "KT_HOSTW", "KT_FINISH_BASE" })
                        if (Kx.Has(e, app)) Kx.Set(e, app, Kx.Values(e, app).Select(v => v is ulong ? oh : v).ToArray());
                }, "Nguồn nửa đầu");
                ed.Delete(new List<Entity> { sa });
            }
            if (moveDoors.Count > 0) ed.EditProps(moveDoors, e => Kx.Set(e, "KT_HOST", nh), "Cửa theo tường mới");
            KtEdit.RebuildHosts(ed, new[] { oh, nh });
        }
        finally { ed.End(); }
        return null;
    }
}
