using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

// Véc-tơ phẳng dùng chung.
public struct DnPt
{
    public double X, Y;
    public DnPt(double x, double y) { X = x; Y = y; }
    public static DnPt operator +(DnPt a, DnPt b) => new(a.X + b.X, a.Y + b.Y);
    public static DnPt operator -(DnPt a, DnPt b) => new(a.X - b.X, a.Y - b.Y);
    public static DnPt operator *(DnPt a, double k) => new(a.X * k, a.Y * k);
    public static DnPt operator -(DnPt a) => new(-a.X, -a.Y);
    public double Len => Math.Sqrt(X * X + Y * Y);
    /// <summary>
    /// Vectors shorter than 1e-9 give the zero vector rather than NaN components.
    /// </summary>
    public DnPt Unit => Len < 1e-9 ? new(0, 0) : new(X / Len, Y / Len);
    public DnPt Perp => new(-Y, X);          // vuông góc bên trái (CCW)
    public double Dist(DnPt b) => (this - b).Len;
    public double Ang => Math.Atan2(Y, X);
    public static double Dot(DnPt a, DnPt b) => a.X * b.X + a.Y * b.Y;
    public static double Cross(DnPt a, DnPt b) => a.X * b.Y - a.Y * b.X;
    public static DnPt Dir(double ang) => new(Math.Cos(ang), Math.Sin(ang));
    /// <summary>
    /// Coordinates are rounded to whole units with the invariant culture, so the output is stable
    /// across locales. For example (12.6, -3.2) gives "13,-3".
    /// </summary>
    public override string ToString() => X.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "," + Y.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
}

// Hình học đa giác: diện tích, điểm trong, gần biên, hộp bao, hướng cạnh.
public static class DnGeo
{
    // Diện tích có dấu (CCW dương).
    public static double Area(List<DnPt> p)
    {
        double a = 0;
        // Shoelace sum over closed edges; the last point wraps back to the first. An empty list
        // gives 0. For example the unit square listed CCW gives 2, halved to 1.
        for (int i = 0, n = p.Count; i < n; i++) a += DnPt.Cross(p[i], p[(i + 1) % n]);
        return a / 2;
    }

    // Bản sao đa giác theo chiều CCW.
    public static List<DnPt> Ccw(List<DnPt> p)
    {
        var r = new List<DnPt>(p);
        // Only a clockwise input, with negative area, is reversed. A zero-area input keeps its
        // order.
        if (Area(r) < 0) r.Reverse();
        return r;
    }

    // Ray casting.
    public static bool Inside(List<DnPt> p, DnPt q)
    {
        bool hit = false;
        // j trails i, so the edge from the last point to the first is included.
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            if ((p[i].Y > q.Y) != (p[j].Y > q.Y)
                && q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) hit = !hit;
        return hit;
    }

    // Điểm gần nhất trên một cạnh (a,b); t là tham số 0..1.
    public static DnPt SegNear(DnPt a, DnPt b, DnPt q, out double t)
    {
        var ab = b - a;
        double l2 = DnPt.Dot(ab, ab);
        // A degenerate segment collapses to a; otherwise the projection is clamped to the ends.
        // For example a=(0,0), b=(10,0), q=(15,3) gives t=1.
        t = l2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, DnPt.Dot(q - a, ab) / l2));
        return a + ab * t;
    }

    // Gần nhất lên chu vi đa giác: (khoảng cách, điểm, số cạnh tới điểm, quãng đường tới điểm).
    public static double Near(List<DnPt> p, DnPt q, out DnPt at, out int edge, out double s)
    {
        double best = double.MaxValue;
        // An empty polygon returns MaxValue with edge -1 and at = q.
        at = q; edge = -1; s = 0;
        for (int i = 0, n = p.Count; i < n; i++)
        {
            var a = p[i]; var b = p[(i + 1) % n];
            var c = SegNear(a, b, q, out double t);
            double d = c.Dist(q);
            // The strict less-than means ties keep the earliest edge. s is the distance along that
            // edge from its start point, not along the whole perimeter.
            if (d < best) { best = d; at = c; edge = i; s = t * a.Dist(b); }
        }
        return best;
    }

    public static double DistB(List<DnPt> p, DnPt q) => Near(p, q, out _, out _, out _);

    /// <summary>
    /// A zero-length edge gives the zero direction.
    /// </summary>
    public static DnPt EdgeDir(List<DnPt> p, int i) => (p[(i + 1) % p.Count] - p[i]).Unit;

    public static DnPt Inward(List<DnPt> p, int i) => EdgeDir(p, i).Perp;   // phía trong (CCW)

    public static double EdgeLen(List<DnPt> p, int i) => p[i].Dist(p[(i + 1) % p.Count]);

    // Hộp bao.
    public static void Box(List<DnPt> p, out double x0, out double y0, out double x1, out double y1)
    { x0 = p.Min(v => v.X); y0 = p.Min(v => v.Y); x1 = p.Max(v => v.X); y1 = p.Max(v => v.Y); }

    public static DnPt Centroid(List<DnPt> p)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0, n = p.Count; i < n; i++)
        {
            var u = p[i]; var v = p[(i + 1) % n];
            double w = DnPt.Cross(u, v);
            a += w; cx += (u.X + v.X) * w; cy += (u.Y + v.Y) * w;
        }
        // A near-zero area falls back to the vertex mean, which avoids dividing by zero. The 1e-6
        // limit applies to twice the area.
        if (Math.Abs(a) < 1e-6) return new(p.Average(v => v.X), p.Average(v => v.Y));
        // Because the signed cross sum is used, the result holds for either winding.
        return new(cx / (3 * a), cy / (3 * a));
    }

    // Điểm trong đa giác cách biên xa nhất có thể (cho nhãn phòng L/T: tâm khối lượng
    // có thể ra ngoài phòng).
    public static DnPt Interior(List<DnPt> p)
    {
        var c = Centroid(p);
        Box(p, out double x0, out double y0, out double x1, out double y1);
        // The centroid is accepted if it lies at least 35% of the smaller box side inside the
        // boundary. For example a 4000×6000 box needs 1400.
        double span = Math.Min(x1 - x0, y1 - y0) * 0.35;
        if (Inside(p, c) && DistB(p, c) >= span) return c;
        // An outside centroid starts at -1, so any inside grid point beats it. If no grid point is
        // inside, the centroid itself is returned.
        DnPt best = c; double bd = Inside(p, c) ? DistB(p, c) : -1;
        const int G = 24;
        // A 23×23 interior grid that skips the box edges, about 529 inside tests and distance
        // scans.
        for (int i = 1; i < G; i++)
            for (int j = 1; j < G; j++)
            {
                var q = new DnPt(x0 + (x1 - x0) * i / G, y0 + (y1 - y0) * j / G);
                if (!Inside(p, q)) continue;
                // Each unit of distance from the centroid costs 0.15 unit of clearance, which
                // keeps the label near the middle when clearances are close.
                double d = DistB(p, q) - 0.15 * q.Dist(c);     // phạt nhẹ điểm xa tâm
                if (d > bd) { bd = d; best = q; }
            }
        return best;
    }

    // Diện tích phủ nhau của hai hộp.
    public static double BoxOverlap(double ax0, double ay0, double ax1, double ay1,
                                    double bx0, double by0, double bx1, double by1)
    {
        double w = Math.Min(ax1, bx1) - Math.Max(ax0, bx0), h = Math.Min(ay1, by1) - Math.Max(ay0, by0);
        // Boxes that only touch, or do not meet, give 0.
        return w <= 0 || h <= 0 ? 0 : w * h;
    }

    // Điểm giữa cung theo bulge (bulge dương: cung lồi về bên phải a→b).
    public static DnPt ArcMid(DnPt a, DnPt b, double bulge)
        => (a + b) * 0.5 - (b - a).Perp * (bulge / 2);

    // Chiều dài đường gấp khúc (không khép kín).
    public static double PolyLen(List<DnPt> p)
    {
        // Open polyline only: no closing segment is added. Fewer than two points give 0.
        double s = 0; for (int i = 1; i < p.Count; i++) s += p[i].Dist(p[i - 1]); return s;
    }
}
