using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Plan dimensions: collects walls, columns, openings and axes in the plan's own frame (turned by
/// Angle), then puts rows of chained dimensions on a side: the points seen from that side, the
/// axes, the total. Rows are laid outward from the building at Offset, then every Spacing (paper mm).
/// </summary>
public static class KtPlanDim
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>How deep into the plan a point is still seen from a side (mm).</summary>
    const double SeeDepth = 2400;

    public sealed class Opts
    {
        /// <summary>Drawing scale; Offset, Spacing and Fxl are paper mm.</summary>
        public double Scale = 100, Offset = 10, Spacing = 7, Tol = 0.1, Angle, Fxl;
        public bool Chain = true, Total = true, Axes = true;
        /// <summary>Factor from the drawn length to the length written (a detail drawn k times larger writes 1/k).</summary>
        public double Lf = 1;
    }

    /// <summary>One row: the points along it, and for each where its extension line starts, as a distance from the base toward the plan (null = at the base).</summary>
    public sealed class Row { public List<double> Vals = new List<double>(); public List<double?> Ods = new List<double?>(); }

    /// <summary>Text height, arrow size and fixed extension length in drawing units.</summary>
    public sealed class Prm { public double H, Arrow, Fxl; public bool Std; }

    /// <summary>A row placed at distance L from the base, with the text point of each piece too short for its text (null = on the piece).</summary>
    public sealed class LaidRow { public Row R; public double L; public Prm P; public List<double[]> Tx = new List<double[]>(); }

    /// <summary>What a plan gives to dimension, in its own frame.</summary>
    public sealed class Geo
    {
        public List<List<XY>> Polys = new List<List<XY>>(), Cols = new List<List<XY>>();
        /// <summary>The longest edge of each wall, to tell which way it runs.</summary>
        public List<List<XY>> Blocks = new List<List<XY>>();
        /// <summary>Opening spans along X and along Y: from, to, and where they stand across.</summary>
        public List<double[]> OpenX = new List<double[]>(), OpenY = new List<double[]>();
        /// <summary>Axis positions: vertical axes give X, horizontal ones Y.</summary>
        public List<double> Xa = new List<double>(), Ya = new List<double>();
        public List<Insert> Unhosted = new List<Insert>();
        public int Out, Skip;
        public double Angle, Tol;
        public bool Empty => Polys.Count == 0 && Cols.Count == 0;

        /// <summary>Moves every point by f (an enlarged detail view).</summary>
        public void Map(Func<XY, XY> f)
        {
            foreach (var l in Polys.Concat(Cols).Concat(Blocks)) for (int i = 0; i < l.Count; i++) l[i] = f(l[i]);
            for (int i = 0; i < Xa.Count; i++) Xa[i] = f(new XY(Xa[i], 0)).X;
            for (int i = 0; i < Ya.Count; i++) Ya[i] = f(new XY(0, Ya[i])).Y;
            foreach (var o in OpenX) { var a = f(new XY(o[0], o[2])); var b = f(new XY(o[1], o[2])); o[0] = a.X; o[1] = b.X; o[2] = a.Y; }
            foreach (var o in OpenY) { var a = f(new XY(o[2], o[0])); var b = f(new XY(o[2], o[1])); o[0] = a.Y; o[1] = b.Y; o[2] = a.X; }
        }
    }

    static XY ToLocal(double x, double y, double a) => new XY(x * Math.Cos(a) + y * Math.Sin(a), -x * Math.Sin(a) + y * Math.Cos(a));
    static XYZ ToWorld(double u, double v, double a) => new XYZ(u * Math.Cos(a) - v * Math.Sin(a), u * Math.Sin(a) + v * Math.Cos(a), 0);

    /// <summary>Walls, columns and openings inside box, and (with axes) the grid lines that cross it.</summary>
    public static Geo Collect(CadDocument doc, List<Entity> ents, bool axes, double angle, double tol, double[] box)
    {
        var g = new Geo { Angle = angle, Tol = tol };
        bool In(double[] b) => box == null || b != null && b[0] >= box[0] - 1 && b[1] >= box[1] - 1 && b[2] <= box[2] + 1 && b[3] <= box[3] + 1;
        foreach (var e in ents)
        {
            string ly = e.Layer?.Name.ToUpperInvariant() ?? "";
            if (e is Line ax && ly.EndsWith("TRUC"))
            {
                if (!axes) { g.Skip++; continue; }
                var a = ToLocal(ax.StartPoint.X, ax.StartPoint.Y, angle); var b = ToLocal(ax.EndPoint.X, ax.EndPoint.Y, angle);
                if (Math.Abs(a.X - b.X) < 1) g.Xa.Add((a.X + b.X) / 2);
                else if (Math.Abs(a.Y - b.Y) < 1) g.Ya.Add((a.Y + b.Y) / 2);
                else g.Skip++;
                continue;
            }
            var bb = e.GetBoundingBox();
            if (!In(new[] { bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y })) { g.Out++; continue; }
            if (e is Insert ins && Kx.Has(ins, "KT_OPENING"))
            {
                var fp = KtEdit.Footprint(ins, 0, out _);
                if (fp == null) { g.Skip++; continue; }
                if (Kx.Handle(ins, "KT_HOSTW") == 0) { g.Unhosted.Add(ins); continue; }
                var p = ToLocal(fp[0], fp[1], angle); var q = ToLocal(fp[2], fp[3], angle);
                if (Math.Abs(p.Y - q.Y) <= Math.Abs(p.X - q.X)) g.OpenX.Add(new[] { Math.Min(p.X, q.X), Math.Max(p.X, q.X), (p.Y + q.Y) / 2 });
                else g.OpenY.Add(new[] { Math.Min(p.Y, q.Y), Math.Max(p.Y, q.Y), (p.X + q.X) / 2 });
                continue;
            }
            bool col = e is LwPolyline && ly.Contains("COT");
            if (!col && !KtModel.IsWall(e)) { g.Skip++; continue; }
            foreach (var lp in KtEdit.Loops(e))
            {
                var pts = new List<XY>();
                for (int i = 0; i + 1 < lp.Length; i += 2) pts.Add(ToLocal(lp[i], lp[i + 1], angle));
                if (pts.Count < 3) continue;
                (col ? g.Cols : g.Polys).Add(pts);
                if (!col)
                {
                    int k = Enumerable.Range(0, pts.Count).OrderByDescending(i => Dist(pts[i], pts[(i + 1) % pts.Count])).First();
                    g.Blocks.Add(new List<XY> { pts[k], pts[(k + 1) % pts.Count] });
                }
            }
        }
        return g;
    }

    static double Dist(XY a, XY b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Sorted values with those closer than tol to the one before dropped.</summary>
    static List<double> Merge(IEnumerable<double> vs, double tol)
    {
        var o = new List<double>();
        foreach (var v in vs.OrderBy(v => v)) if (o.Count == 0 || v - o[^1] > tol) o.Add(v);
        return o;
    }

    /// <summary>
    /// The rows on one side (dir 0 = a horizontal row measuring X, placed above for s = 1 or below;
    /// dir 1 = a vertical row measuring Y, right or left): the points seen from that side (wall and
    /// column corners, opening edges), the axes, the total. at puts the first row there instead of
    /// at Offset.
    /// </summary>
    public static List<Dimension> Side(CadDocument doc, Geo g, List<double> axes, int dir, double s, Opts o, double? at, out int rows, out string note)
    {
        rows = 0; note = null;
        var all = g.Polys.Concat(g.Cols).SelectMany(l => l).ToList();
        if (all.Count == 0) { note = "không có tường / cột để DIM"; return new List<Dimension>(); }
        double U(XY p) => dir == 0 ? p.X : p.Y;
        double V(XY p) => dir == 0 ? p.Y : p.X;
        double edge = s > 0 ? all.Max(V) : all.Min(V);
        bool Seen(double v) => Math.Abs(edge - v) <= SeeDepth;
        var rs = new List<Row>();
        if (o.Chain)
        {
            var seen = all.Where(p => Seen(V(p))).Select(p => (U(p), Math.Abs(edge - V(p))))
                .Concat((dir == 0 ? g.OpenX : g.OpenY).Where(q => Seen(q[2])).SelectMany(q => new[] { (q[0], Math.Abs(edge - q[2])), (q[1], Math.Abs(edge - q[2])) }))
                .OrderBy(t => t.Item1).ThenBy(t => t.Item2).ToList();
            var vals = Merge(seen.Select(t => t.Item1), Math.Max(20, o.Tol));
            if (vals.Count >= 2)
                rs.Add(new Row { Vals = vals, Ods = vals.Select(v => (double?)seen.Where(t => Math.Abs(t.Item1 - v) <= Math.Max(20, o.Tol)).Min(t => t.Item2)).ToList() });
            var ax = Merge(axes ?? new List<double>(), o.Tol);
            if (ax.Count >= 2) rs.Add(new Row { Vals = ax, Ods = ax.Select(_ => (double?)null).ToList() });
        }
        if (o.Total)
        {
            var tot = new List<double> { all.Min(U), all.Max(U) };
            if (!rs.Any(r => r.Vals.Count == 2 && Math.Abs(r.Vals[0] - tot[0]) <= o.Tol && Math.Abs(r.Vals[1] - tot[1]) <= o.Tol))
                rs.Add(new Row { Vals = tot, Ods = new List<double?> { 0, 0 } });
        }
        double l0 = at.HasValue ? Math.Max(o.Scale, s * (at.Value - edge)) : o.Offset * o.Scale;
        var laid = Lay(rs, l0, o.Spacing * o.Scale, PrmOf(doc, o, dir, s), new List<double[]>());
        rows = laid.Count;
        var dims = new List<Dimension>();
        foreach (var lr in laid) dims.AddRange(Make(lr, edge, dir, s, 0, o.Lf, o.Angle));
        return dims;
    }

    /// <summary>Rows of axis distances and their total from the base line baseY (the outer face) outward.</summary>
    public static List<Dimension> AxisRows(CadDocument doc, List<double> xs, double baseY, int dir, double s, Opts o)
    {
        var ax = Merge(xs, o.Tol);
        var rs = new List<Row>();
        if (ax.Count < 2) return new List<Dimension>();
        if (o.Chain) rs.Add(new Row { Vals = ax, Ods = ax.Select(_ => (double?)0).ToList() });
        if (o.Total && (ax.Count > 2 || !o.Chain)) rs.Add(new Row { Vals = new List<double> { ax[0], ax[^1] }, Ods = new List<double?> { 0, 0 } });
        var dims = new List<Dimension>();
        foreach (var lr in Lay(rs, o.Offset * o.Scale, o.Spacing * o.Scale, PrmOf(doc, o, dir, s), new List<double[]>()))
            dims.AddRange(Make(lr, baseY, dir, s, 0, o.Lf, o.Angle));
        return dims;
    }

    /// <summary>The text height and arrow of the drawing's dimension style at the drawing scale.</summary>
    public static Prm PrmOf(CadDocument doc, Opts o, int dir, double s)
    {
        var st = KtDims.Current(doc);
        double k = st.ScaleFactor > 1 ? st.ScaleFactor : o.Scale;
        return new Prm { H = st.TextHeight * k, Arrow = st.ArrowSize * k, Fxl = o.Fxl * o.Scale, Std = true };
    }

    /// <summary>Width of a text of height h: about 0.7 h a character, 0.6 h for a narrow font.</summary>
    public static double TextW(string s, double h, bool std) => (s ?? "").Length * h * (std ? 0.7 : 0.6);

    /// <summary>
    /// Puts rows at L0, L0 + sp …, a row moving out by sp while its band meets an obstacle [u0, L0, u1, L1].
    /// A piece too short for its text gets its text beside it, on the outer side of the row.
    /// </summary>
    public static List<LaidRow> Lay(List<Row> rows, double L0, double sp, Prm prm, List<double[]> obs)
    {
        var o = new List<LaidRow>();
        double l = L0;
        foreach (var r in rows.Where(r => r.Vals.Count >= 2))
        {
            double u0 = r.Vals.Min(), u1 = r.Vals.Max();
            while (obs.Any(b => b[0] < u1 && u0 < b[2] && b[1] < l + prm.H && l - prm.H < b[3])) l += sp;
            var lr = new LaidRow { R = r, L = l, P = prm };
            for (int i = 0; i + 1 < r.Vals.Count; i++)
            {
                double len = r.Vals[i + 1] - r.Vals[i];
                string t = Math.Round(len).ToString("0", IC);
                lr.Tx.Add(TextW(t, prm.H, prm.Std) + 2 * prm.Arrow < len ? null
                    : new[] { r.Vals[i] + len / 2, l + 1.2 * prm.H * (i % 2 == 0 ? 1 : 2) });
            }
            o.Add(lr);
            l += sp;
        }
        return o;
    }

    /// <summary>
    /// The dimensions of a laid row: base bas across the row, dir and s as in Side, du added along
    /// the row, lengths written times lf when that is not 1, the whole turned by ang about the origin.
    /// </summary>
    public static List<Dimension> Make(LaidRow lr, double bas, int dir, double s, double du, double lf, double ang)
    {
        var o = new List<Dimension>();
        var r = lr.R;
        double line = bas + s * lr.L;
        XYZ P(double u, double v) => dir == 0 ? ToWorld(u + du, v, ang) : ToWorld(v, u + du, ang);
        double From(int i)
        {
            double od = r.Ods.Count > i && r.Ods[i].HasValue ? r.Ods[i].Value : 0;
            // A fixed extension length (Fxl from the dimension line) stops the line short of a far wall.
            if (lr.P.Fxl > 0) od = Math.Min(od, lr.P.Fxl - lr.L);
            return bas - s * od;
        }
        for (int i = 0; i + 1 < r.Vals.Count; i++)
        {
            double a = r.Vals[i], b = r.Vals[i + 1];
            if (b - a < 1e-6) continue;
            var line0 = P(a, line);
            var d = KtDims.Linear(P(a, From(i)), P(b, From(i + 1)), line0.X, line0.Y, ang + (dir == 0 ? 0 : Math.PI / 2));
            d.TextMiddlePoint = P((a + b) / 2, line);
            // The written length is the drawn one times lf (DIMLFAC), as DimK does.
            if (Math.Abs(lf - 1) > 1e-9) ScriptCmds.DimSetOverrides(d, new Dictionary<int, object> { [144] = lf });
            var tx = lr.Tx.Count > i ? lr.Tx[i] : null;
            if (tx != null) { d.TextMiddlePoint = P(tx[0], bas + s * tx[1]); d.IsTextUserDefinedLocation = true; }
            o.Add(d);
        }
        return o;
    }
}
