using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Cắt theo biên XCLIP: đa tuyến và vùng tô với một đa giác biên (mảng xy phẳng).</summary>
public static class XClip
{
    /// <summary>Sai số "nằm trên biên" theo độ lớn toạ độ.</summary>
    public static double OnTol(double x, double y) => 1e-9 * (Math.Abs(x) + Math.Abs(y) + 1);

    /// <summary>Điểm nằm trong đa giác wp hoặc cách một cạnh không quá tol.</summary>
    public static bool InsideOrOn(double[] wp, double x, double y, double tol)
    {
        int n = wp.Length / 2; bool inside = false;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = wp[2 * i], yi = wp[2 * i + 1], xj = wp[2 * j], yj = wp[2 * j + 1];
            if (SegDist(x, y, xi, yi, xj, yj) <= tol) return true;
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    static double SegDist(double x, double y, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay, l = dx * dx + dy * dy;
        double t = l == 0 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / l, 0, 1);
        double ex = ax + t * dx - x, ey = ay + t * dy - y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>Các đoạn của đa tuyến nằm trong biên; null = nằm trọn trong biên (giữ nguyên).</summary>
    public static List<double[]> ClipPolyline(double[] pts, bool closed, double[] wp)
    {
        var seq = new List<double>(pts);
        if (closed) { seq.Add(pts[0]); seq.Add(pts[1]); }
        var outList = new List<double[]>(); var cur = new List<double>(); bool cut = false;
        int n = wp.Length / 2;
        for (int k = 0; k + 3 < seq.Count; k += 2)
        {
            double ax = seq[k], ay = seq[k + 1], bx = seq[k + 2], by = seq[k + 3];
            // Tham số cắt của đoạn với mọi cạnh biên, sắp tăng; mỗi khúc giữ khi trung điểm ở trong.
            var ts = new List<double> { 0, 1 };
            for (int i = 0, j = n - 1; i < n; j = i++)
                if (Cross(ax, ay, bx, by, wp[2 * j], wp[2 * j + 1], wp[2 * i], wp[2 * i + 1], out double t)) ts.Add(t);
            ts.Sort();
            for (int q = 0; q + 1 < ts.Count; q++)
            {
                double t0 = ts[q], t1 = ts[q + 1];
                if (t1 - t0 < 1e-12) continue;
                double mx = ax + (bx - ax) * (t0 + t1) / 2, my = ay + (by - ay) * (t0 + t1) / 2;
                if (InsideOrOn(wp, mx, my, OnTol(mx, my)))
                {
                    if (cur.Count == 0) { cur.Add(ax + (bx - ax) * t0); cur.Add(ay + (by - ay) * t0); }
                    cur.Add(ax + (bx - ax) * t1); cur.Add(ay + (by - ay) * t1);
                }
                else { cut = true; if (cur.Count >= 4) outList.Add(cur.ToArray()); cur.Clear(); }
            }
        }
        if (!cut) return null;
        if (cur.Count >= 4) outList.Add(cur.ToArray());
        return outList;
    }

    static bool Cross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy, out double t)
    {
        t = 0;
        double rx = bx - ax, ry = by - ay, sx = dx - cx, sy = dy - cy, den = rx * sy - ry * sx;
        if (Math.Abs(den) < 1e-300) return false;
        t = ((cx - ax) * sy - (cy - ay) * sx) / den;
        double u = ((cx - ax) * ry - (cy - ay) * rx) / den;
        return t > 0 && t < 1 && u >= 0 && u <= 1;
    }

    /// <summary>Vùng tô (các vòng nối nhau, số đỉnh mỗi vòng) giao với biên; null = không còn gì.</summary>
    public static Tuple<double[], int[]> ClipFill(double[] pts, int[] loops, double[] wp)
    {
        var subj = new Clipper2Lib.PathsD(); int at = 0;
        foreach (int c in loops)
        {
            var p = new Clipper2Lib.PathD(c);
            for (int i = 0; i < c; i++) p.Add(new Clipper2Lib.PointD(pts[2 * (at + i)], pts[2 * (at + i) + 1]));
            subj.Add(p); at += c;
        }
        var clip = new Clipper2Lib.PathsD { Clipper2Lib.Clipper.MakePath(wp) };
        var r = Clipper2Lib.Clipper.Intersect(subj, clip, Clipper2Lib.FillRule.EvenOdd, 8);
        if (r.Count == 0) return null;
        var o = new List<double>(); var cnt = new List<int>();
        foreach (var p in r) { foreach (var q in p) { o.Add(q.x); o.Add(q.y); } cnt.Add(p.Count); }
        return Tuple.Create(o.ToArray(), cnt.ToArray());
    }

    // ───── vùng cắt của bản chèn: từ điển mở rộng ACAD_FILTER / SPATIAL (một XRECORD) ─────

    const string FilterDict = "ACAD_FILTER", Spatial = "SPATIAL";

    /// <summary>Vùng cắt của một bản chèn: đa giác theo toạ độ của block, có hiện biên hay không.</summary>
    public sealed class Filter
    {
        public List<XY> Points = new();
        bool display = true;
        XRecord rec;

        public bool DisplayBoundary
        {
            get => display;
            set { display = value; if (rec != null) Write(rec, this); }
        }

        internal Filter(XRecord r, bool display) { rec = r; this.display = display; }
    }

    /// <summary>Vùng cắt của bản chèn; null khi không có.</summary>
    public static Filter FilterOf(Insert ins)
    {
        if (ins?.XDictionary?.GetEntry<CadDictionary>(FilterDict)?.GetEntry<XRecord>(Spatial) is not XRecord r) return null;
        var f = new Filter(r, r.Entries.FirstOrDefault(e => e.Code == 70)?.Value is short d ? d != 0 : true);
        foreach (var e in r.Entries.Where(e => e.Code == 10))
            f.Points.Add(e.Value switch { XYZ p => new XY(p.X, p.Y), XY q => q, _ => default });
        return f.Points.Count >= 3 ? f : null;
    }

    static void Write(XRecord r, Filter f)
    {
        r.Clear();
        r.CreateEntry(70, (short)(f.DisplayBoundary ? 1 : 0));
        foreach (var p in f.Points) r.CreateEntry(10, new XYZ(p.X, p.Y, 0));
    }

    /// <summary>Bản sao rời của vùng cắt (null giữ null).</summary>
    public static Filter Copy(Filter f) => f == null ? null : new Filter(null, f.DisplayBoundary) { Points = f.Points.ToList() };

    /// <summary>Đặt vùng cắt f cho bản chèn; null bỏ vùng cắt.</summary>
    public static void Put(Insert ins, Filter f)
    {
        var d = ins.XDictionary?.GetEntry<CadDictionary>(FilterDict);
        if (f == null) { d?.Remove(Spatial); return; }
        if (d == null) (ins.XDictionary ?? ins.CreateExtendedDictionary()).Add(FilterDict, d = new CadDictionary());
        if (d.GetEntry<XRecord>(Spatial) is not XRecord r) d.Add(Spatial, r = new XRecord());
        Write(r, f);
    }

    /// <summary>Chép vùng cắt của bản chèn src sang dst; false khi src không có.</summary>
    public static bool CopyFilter(Insert src, Insert dst)
    {
        var f = FilterOf(src);
        if (f == null) return false;
        Put(dst, Copy(f));
        return true;
    }

    /// <summary>Đa giác cắt theo toạ độ thế giới (2 điểm = hình chữ nhật theo đường chéo), đổi về toạ độ block.</summary>
    public static void SetPolygon(Insert ins, IList<XY> world)
    {
        var pts = world.Count == 2
            ? new List<XY> { world[0], new(world[1].X, world[0].Y), world[1], new(world[0].X, world[1].Y) }
            : world.ToList();
        var f = new Filter(null, FilterOf(ins)?.DisplayBoundary ?? true);
        foreach (var p in pts) f.Points.Add(ToBlock(ins, p));
        Put(ins, f);
    }

    /// <summary>Cắt theo hình chữ nhật (x0, y0)–(x1, y1) toạ độ thế giới.</summary>
    public static void SetRect(Insert ins, double x0, double y0, double x1, double y1) =>
        SetPolygon(ins, new List<XY> { new(x0, y0), new(x1, y1) });

    /// <summary>Đa giác cắt theo toạ độ của block (mảng xy phẳng); null khi không có vùng cắt.</summary>
    public static double[] DefPolygon(Filter f, BlockRecord b) =>
        f?.Points.SelectMany(p => new[] { p.X, p.Y }).ToArray();

    /// <summary>Đa giác cắt của bản chèn theo toạ độ thế giới (mảng xy phẳng); null khi không có.</summary>
    public static double[] WorldPolygon(Insert ins) =>
        FilterOf(ins)?.Points.Select(p => ToWorld(ins, p)).SelectMany(p => new[] { p.X, p.Y }).ToArray();

    static XY ToWorld(Insert ins, XY p)
    {
        var bp = ins.Block?.BlockEntity?.BasePoint ?? XYZ.Zero;
        double x = (p.X - bp.X) * ins.XScale, y = (p.Y - bp.Y) * ins.YScale, c = Math.Cos(ins.Rotation), s = Math.Sin(ins.Rotation);
        return new XY(ins.InsertPoint.X + x * c - y * s, ins.InsertPoint.Y + x * s + y * c);
    }

    static XY ToBlock(Insert ins, XY w)
    {
        var bp = ins.Block?.BlockEntity?.BasePoint ?? XYZ.Zero;
        double dx = w.X - ins.InsertPoint.X, dy = w.Y - ins.InsertPoint.Y, c = Math.Cos(ins.Rotation), s = Math.Sin(ins.Rotation);
        double x = dx * c + dy * s, y = -dx * s + dy * c;
        return new XY(bp.X + (ins.XScale != 0 ? x / ins.XScale : x), bp.Y + (ins.YScale != 0 ? y / ins.YScale : y));
    }
}
