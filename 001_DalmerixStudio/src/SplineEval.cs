using ACS     = ACadSharp.Entities.Spline;          // ACadSharp spelling
using ACSFlag = ACadSharp.Entities.SplineFlags;

namespace Dalmerix.Studio;

// A curved LINE boundary is stored as an ACadSharp SPLINE: fit points + start/end tangents,
// chord knot parametrization.
public static class SplineEval
{
    // ---- evaluation (drawing + Map estimation + the Outline buffer) ---------------------
    // [x0,y0,x1,y1,…] along the curve, in world XY (2-D, the .blk profile coordinate system).
    public static double[] Sample(ACS sp, int per = 24)
    {
        // The knot count must equal control count + degree + 1 before the control data is trusted.
        // For example, a cubic with 4 control points needs 8 knots.
        int p = sp.Degree;
        var cps = sp.ControlPoints;
        var knots = sp.Knots;
        if (p >= 1 && cps.Count >= p + 1 && knots.Count == cps.Count + p + 1)
        {
            // Weights are used only when there is exactly one per control point. Otherwise the
            // curve is evaluated as non-rational.
            var w = sp.Weights.Count == cps.Count ? sp.Weights : null;
            var dense = SampleNurbs(p, knots, cps.Select(v => new CSMath.XY(v.X, v.Y)).ToList(), w, per);
            if (dense != null) return dense;
        }
        if (sp.FitPoints.Count >= 2)
        {
            // Without usable control points the curve is interpolated through its fit points,
            // so the fit points themselves stay on the curve instead of cutting a chord across a
            // tight bend.
            var fit = sp.FitPoints.Select(v => new CSMath.XY(v.X, v.Y)).ToList();
            // If interpolation fails, the fit points are returned as a polyline instead.
            if (Fit(fit, Xy(sp.StartTangent), Xy(sp.EndTangent), out int d, out var cv, out var kn)
                && SampleNurbs(d, kn, cv, null, per) is { } dense) return dense;
            return fit.SelectMany(q => new[] { q.X, q.Y }).ToArray();
        }
        // As a last resort the control polygon is returned as it is, which may hold fewer than two
        // points.
        return cps.SelectMany(q => new[] { q.X, q.Y }).ToArray();
    }

    static CSMath.XY Xy(CSMath.XYZ v) => new(v.X, v.Y);
    static double Len(CSMath.XY a, CSMath.XY b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

    // Flat [x,y,…] NURBS sampler (homogeneous de Boor). Returns null on something it cannot form.
    public static double[]? SampleNurbs(int p, IList<double> U, IList<CSMath.XY> P, IList<double>? W, int per)
    {
        // Requires U.Count == P.Count + p + 1. The usable parameter range is U[p]..U[n+1].
        int n = P.Count - 1; if (n < p || U.Count != n + p + 2) return null;
        double us = U[p], ue = U[n + 1];
        if (!(ue > us)) return null;
        double[] Ud = U as double[] ?? U.ToArray();                   // cheap when already flat
        CSMath.XY[] Pd = P as CSMath.XY[] ?? P.ToArray();
        double[]? Wd = W == null ? null : (W as double[] ?? W.ToArray());

        // One homogeneous (x·w, y·w, w) triple per de Boor point, reused for every evaluation.
        var dk = new double[(p + 1) * 3];
        int spans = 0;
        // Counting only non-empty spans sizes the output exactly. Repeated knots give zero-length
        // spans that emit nothing. With per = 24 and 3 spans: 73 points, 146 doubles.
        for (int k = p; k <= n; k++) if (Ud[k + 1] > Ud[k]) spans++;
        var o = new double[(spans * per + 1) * 2];
        int m = 0;
        for (int k = p; k <= n; k++)
        {
            double a = Ud[k], b = Ud[k + 1];
            if (b <= a) continue;
            // s stops at per − 1, so a span's end point is not written twice where it starts the
            // next span. The curve end is appended separately below.
            for (int s = 0; s < per; s++)
            {
                var q = Point(p, Ud, Pd, Wd, k, a + (b - a) * s / per, dk);
                o[m++] = q.X; o[m++] = q.Y;
            }
        }
        var last = Point(p, Ud, Pd, Wd, Span(p, Ud, n, ue), ue, dk);
        o[m++] = last.X; o[m++] = last.Y;
        return o;
    }

    // Multiplicity-aware span search (the standard NURBS Book A2.1, binary search). At the end
    // of the parameter range it falls back to the last non-empty span.
    static int Span(int p, IList<double> U, int n, double u)
    {
        if (u >= U[n + 1])
        {
            // At the range end a plain search would land past the last span, so it steps back over
            // repeated end knots.
            int i = n; while (i > p && !(U[i + 1] > U[i])) i--; // last positive span for closed curves
            return i;
        }
        int lo = p, hi = n + 1;
        while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (u < U[mid]) hi = mid; else lo = mid; }
        return lo;
    }

    // One homogeneous de Boor evaluation point. `d` is the caller's per-span homogeneous buffer.
    static CSMath.XY Point(int p, double[] U, CSMath.XY[] P, double[]? W, int k, double u, double[] d)
    {
        for (int j = 0; j <= p; j++)
        {
            int i = k - p + j; double w = W == null ? 1 : W[i];
            d[3 * j] = P[i].X * w; d[3 * j + 1] = P[i].Y * w; d[3 * j + 2] = w;
        }
        for (int r = 1; r <= p; r++)
            for (int j = p; j >= r; j--)
            {
                int i = k - p + j; double den = U[i + p - r + 1] - U[i];
                // A repeated knot makes den zero. Its factor is then taken as 0 instead of
                // dividing.
                double a = den > 0 ? (u - U[i]) / den : 0;
                for (int e = 0; e < 3; e++) d[3 * j + e] = (1 - a) * d[3 * (j - 1) + e] + a * d[3 * j + e];
            }
        // A zero homogeneous weight is replaced by 1 so the division stays finite.
        double W2 = d[3 * p + 2]; if (Math.Abs(W2) < 1e-300) W2 = 1;
        return new CSMath.XY(d[3 * p] / W2, d[3 * p + 1] / W2);
    }

    // NURBS basis function N_{i,p}(u) (NURBS Book A2.2) and its k-th derivative.
    static double Basis(int i, int p, IList<double> U, double u, int n, int k)
    {
        if (k > 0)
        {
            if (p == 0) return 0;
            double c1 = 0, c2 = 0;
            double d1 = U[i + p] - U[i], d2 = U[i + p + 1] - U[i + 1];
            if (d1 > 0) c1 = Basis(i, p - 1, U, u, n, k - 1) / d1;
            if (d2 > 0) c2 = Basis(i + 1, p - 1, U, u, n, k - 1) / d2;
            return p * (c1 - c2);
        }
        // Degree-0 basis is half-open [U[i], U[i+1]). The range end is assigned to the last
        // non-empty span, so the basis at u = end is 1 there and not 0.
        if (p == 0) return (u >= U[i] && u < U[i + 1]) || (i == Span(0, U, n, u) && u >= U[n + 1]) ? 1 : 0;
        double a = 0, b = 0;
        double dd1 = U[i + p] - U[i], dd2 = U[i + p + 1] - U[i + 1];
        if (dd1 > 0) a = (u - U[i]) / dd1 * Basis(i, p - 1, U, u, n, 0);
        if (dd2 > 0) b = (U[i + p + 1] - u) / dd2 * Basis(i + 1, p - 1, U, u, n, 0);
        return a + b;
    }

    // Cubic interpolation through the points with chord-length knots; the end conditions are the
    // given tangents, or zero second derivative where a tangent is missing.
    public static bool Fit(IList<CSMath.XY> Q, CSMath.XY t0, CSMath.XY t1,
        out int deg, out List<CSMath.XY> ctrl, out List<double> knots)
    {
        deg = 3; ctrl = null!; knots = null!;
        var q = new List<CSMath.XY>();
        // Consecutive points within 1e-9 are dropped. A zero chord would create repeated interior
        // knots and make the system singular.
        foreach (var v in Q) if (q.Count == 0 || Len(v, q[^1]) > 1e-9) q.Add(v);
        if (q.Count < 2) return false;
        // Closure needs at least 4 distinct-run points whose first and last coincide.
        bool closed = q.Count >= 4 && Len(q[0], q[^1]) <= 1e-9;
        // A closed curve without tangents gets one shared tangent at its closure point.
        CSMath.XY N(CSMath.XY v) { double l = Math.Sqrt(v.X * v.X + v.Y * v.Y); return l > 1e-12 ? new(v.X / l, v.Y / l) : new CSMath.XY(0, 0); }
        var e0 = N(t0); var e1 = N(t1);
        if (closed && e0.X == 0 && e0.Y == 0 && e1.X == 0 && e1.Y == 0) e0 = e1 = ClosedTangent(q);
        bool have0 = e0.X != 0 || e0.Y != 0, have1 = e1.X != 0 || e1.Y != 0;
        // Unknowns: n + 1 positions plus two end conditions. For example, 5 points give n = 4, m =
        // 7 and 4 + 3 + 4 = 11 knots, which is m + 4.
        int n = q.Count - 1, m = n + 3;
        var tk = new double[n + 1];
        for (int k = 1; k <= n; k++) tk[k] = tk[k - 1] + Len(q[k], q[k - 1]);
        var U = new List<double> { 0, 0, 0, 0 };
        // Interior knots sit at cumulative chord lengths. The ends are clamped with multiplicity
        // 4.
        for (int k = 1; k < n; k++) U.Add(tk[k]);
        for (int j = 0; j < 4; j++) U.Add(tk[n]);
        double[,] A = new double[m, m]; double[] bx = new double[m], by = new double[m];
        void Row(int r, double u, int der, double x, double y)
        {
            int sp = Span(3, U, m - 1, u);
            // Only the p + 1 basis functions around the span can be non-zero, so the rest of the
            // row stays 0.
            for (int c = Math.Max(0, sp - 3); c <= Math.Min(m - 1, sp); c++) A[r, c] = Basis(c, 3, U, u, m - 1, der);
            bx[r] = x; by[r] = y;
        }
        // Row order is: first position, start condition, interior positions, end condition, last
        // position.
        Row(0, 0, 0, q[0].X, q[0].Y);
        if (have0) Row(1, 0, 1, e0.X, e0.Y); else Row(1, 0, 2, 0, 0);
        for (int k = 1; k < n; k++) Row(k + 1, tk[k], 0, q[k].X, q[k].Y);
        if (have1) Row(n + 1, tk[n], 1, e1.X, e1.Y); else Row(n + 1, tk[n], 2, 0, 0);
        Row(n + 2, tk[n], 0, q[n].X, q[n].Y);
        // Solve overwrites bx and by with the control coordinates.
        if (!Solve(A, bx, by)) return false;
        ctrl = new List<CSMath.XY>();
        for (int k = 0; k < m; k++) ctrl.Add(new(bx[k], by[k]));
        knots = U; return true;
    }

    public static CSMath.XY ClosedTangent(IList<CSMath.XY> pts)
    {
        // Expects a closed list whose first and last points coincide, so pts[n−1] precedes the
        // closure point pts[0]. Needs at least 3 entries.
        int n = pts.Count - 1; var prev = pts[n - 1]; var last = pts[0]; var first = pts[1];
        double lenPrev = Math.Max(1e-9, Len(last, prev)), lenNext = Math.Max(1e-9, Len(first, last));
        // Averages the unit directions of the two adjacent chords, each weighted by the other
        // chord's length, so the shorter chord dominates.
        double tx = (lenNext * (last.X - prev.X) / lenPrev + lenPrev * (first.X - last.X) / lenNext) / (lenPrev + lenNext);
        double ty = (lenNext * (last.Y - prev.Y) / lenPrev + lenPrev * (first.Y - last.Y) / lenNext) / (lenPrev + lenNext);
        // If the two directions cancel, (1, 0) is used.
        double l = Math.Sqrt(tx * tx + ty * ty); return l > 1e-12 ? new(tx / l, ty / l) : new(1, 0);
    }

    static bool Solve(double[,] A, double[] bx, double[] by)
    {
        int m = bx.Length;
        for (int i = 0; i < m; i++)
        {
            // Partial pivoting on the largest entry of the column.
            int piv = i; for (int k = i + 1; k < m; k++) if (Math.Abs(A[k, i]) > Math.Abs(A[piv, i])) piv = k;
            // A near-zero pivot means no unique solution. The arrays are left partly eliminated.
            if (Math.Abs(A[piv, i]) < 1e-18) return false;
            if (piv != i)
            {
                for (int c = 0; c < m; c++) (A[i, c], A[piv, c]) = (A[piv, c], A[i, c]);
                (bx[i], bx[piv]) = (bx[piv], bx[i]); (by[i], by[piv]) = (by[piv], by[i]);
            }
            for (int r = i + 1; r < m; r++)
            {
                // Rows already zero in this column are skipped.
                double f = A[r, i] / A[i, i]; if (f == 0) continue;
                for (int c = i; c < m; c++) A[r, c] -= f * A[i, c];
                bx[r] -= f * bx[i]; by[r] -= f * by[i];
            }
        }
        for (int i = m - 1; i >= 0; i--)
        {
            double sx = bx[i], sy = by[i];
            for (int c = i + 1; c < m; c++) { sx -= A[i, c] * bx[c]; sy -= A[i, c] * by[c]; }
            bx[i] = sx / A[i, i]; by[i] = sy / A[i, i];
        }
        return true;
    }

    // Build a planar cubic spline from the WCS fit points; a closed curve gets a shared
    // closure tangent, an open one zero tangents.
    public static ACS? Make(System.Collections.Generic.IList<CSMath.XY> pts, bool closed)
    {
        var q = new List<CSMath.XY>();
        foreach (var p in pts) if (q.Count == 0 || Len(p, q[^1]) > 1e-9) q.Add(p);
        // A closed curve needs at least 3 distinct points.
        if (q.Count < 2 || (closed && q.Count < 3)) return null;
        // The closure point is appended so the fit points end where they start.
        if (closed && Len(q[0], q[^1]) > 1e-9) q.Add(q[0]);

        var sp = new ACS { Degree = 3, KnotParametrization = ACadSharp.Entities.KnotParametrization.Chord, Flags = ACSFlag.Planar };
        foreach (var p in q) sp.FitPoints.Add(new CSMath.XYZ(p.X, p.Y, 0));
        // Both ends share one tangent so the closed curve joins smoothly.
        if (closed) { var tangent = ClosedTangent(q); sp.StartTangent = sp.EndTangent = new CSMath.XYZ(tangent.X, tangent.Y, 0); }
        else sp.StartTangent = sp.EndTangent = CSMath.XYZ.Zero;
        return sp;
    }
}
