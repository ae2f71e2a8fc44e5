/*
 * Builds the solid bodies and bar polylines for four element forms: Flat, Doc and Vom, chosen by
 * Build from the parameter dictionary p, and the separate LanhTo. Each builder reads its sizes
 * from p and adds one or more KcSolid bodies to e.Body through Prism or Convex. It then looks up
 * bar records in r by key and turns each into a KcBars set of polylines, which Add attaches only
 * when the set has a bar and at least one line. Sections are drawn in a local (u, v) plane and
 * mapped to world coordinates by M, or by W in Vom.
 */
namespace TorvoLia;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Khối và cốt thép của ô văng và lanh tô.</summary>
public static class KcIfcOv
{
    /// <summary>
    /// Every solid vertex and bar node is an array of three doubles, x, y, z.
    /// </summary>
    private static double[] P(double x, double y, double z) { return new[] { x, y, z }; }

    /// <summary>
    /// Section to world: s stays on x, u is negated onto y and v goes to z, so a section drawn with
    /// u growing outward lands on the negative y side.
    /// </summary>
    private static double[] M(double s, double u, double v) { return P(s, -u, v); }

    /// <summary>Chọn dạng ô văng theo thông số.</summary>
    public static void Build(KcElem e, Dictionary<string, double> p, Res r)
    {
        // VomDoc is tested first, so when both VomDoc.On and OvDoc.On hold, Vom wins; Flat is the
        // fallback when neither holds.
        if (VomDoc.On(p)) { Vom(e, p, r); return; }
        if (OvDoc.On(p)) { Doc(e, p, r); return; }
        Flat(e, p, r);
    }

    /// <summary>Khối bao lồi theo điểm — khối của lăng trụ, khối có phần vát; sắp lại mặt cho vector ra ngoài.</summary>
    public static KcSolid Convex(List<List<double[]>> faces)
    {
        var pts = faces.SelectMany(f => f).ToList();
        // The centre is the mean of every face vertex, so a shared corner counts once per face it
        // belongs to; it only has to lie inside the body, which holds for a convex solid.
        double cx = pts.Average(q => q[0]), cy = pts.Average(q => q[1]), cz = pts.Average(q => q[2]);
        var outward = new List<List<double[]>>();
        foreach (var f in faces)
        {
            double nx = 0, ny = 0, nz = 0, mx = 0, my = 0, mz = 0;
            for (int i = 0; i < f.Count; i++)
            {
                var pA = f[i]; var pB = f[(i + 1) % f.Count];
                // Newell's method: summing over the edges gives a normal whose direction follows
                // the vertex winding, even for a slightly non-planar face.
                nx += (pA[1] - pB[1]) * (pA[2] + pB[2]);
                ny += (pA[2] - pB[2]) * (pA[0] + pB[0]);
                nz += (pA[0] - pB[0]) * (pA[1] + pB[1]);
                mx += pA[0]; my += pA[1]; mz += pA[2];
            }
            mx /= f.Count; my /= f.Count; mz /= f.Count;
            // Copies the vertex list so that reversing it leaves the caller's face unchanged; the
            // point arrays themselves are shared.
            var g = f.ToList();
            // A normal pointing back toward the centre means the face is wound inward, so the copy
            // is reversed. Example: on the unit cube the top face, wound counter-clockwise seen
            // from above, gives nz>0 and a dot of 0.5·nz>0, so it is kept.
            if (nx * (mx - cx) + ny * (my - cy) + nz * (mz - cz) < 0) g.Reverse();
            outward.Add(g);
        }
        // Z0 and Depth span the lowest to the highest z over all vertices.
        return new KcSolid { Faces = outward, Z0 = pts.Min(q => q[2]), Depth = pts.Max(q => q[2]) - pts.Min(q => q[2]) };
    }

    /// <summary>Khối có đáy ở s0 và đỉnh ở s1 dọc trục (s=0 là giữa cấu kiện), theo mặt phẳng mặt cắt (u, v).</summary>
    private static KcSolid Prism(List<double[]> sec, double s0, double s1)
    {
        // The two end caps come first, then one quad per section edge, wrapping from the last
        // vertex back to the first; Convex fixes their winding.
        var faces = new List<List<double[]>>
        {
            sec.Select(q => M(s0, q[0], q[1])).ToList(),
            sec.Select(q => M(s1, q[0], q[1])).ToList(),
        };
        for (int i = 0; i < sec.Count; i++)
        {
            var a = sec[i]; var b = sec[(i + 1) % sec.Count];
            faces.Add(new List<double[]> { M(s0, a[0], a[1]), M(s1, a[0], a[1]), M(s1, b[0], b[1]), M(s0, b[0], b[1]) });
        }
        return Convex(faces);
    }

    /// <summary>Chuỗi của thép theo đường cắt, đủ nhiều đoạn ngay tại chỗ — khỏi nội suy bù lệch.</summary>
    private static List<double[]> Exact(List<double[]> pts, int[] dims)
    {
        // Only the first point is kept as given. Each later node is pushed from the previous node
        // along the direction of the matching cut segment by dims[i], so leg lengths equal the bar
        // dimensions. Example: (0,0),(0,100),(50,100) with dims {120,40} gives
        // (0,0),(0,120),(40,120).
        var nodes = new List<double[]> { pts[0] };
        // Stops when either the segments or the dims run out.
        for (int i = 0; i + 1 < pts.Count && i < dims.Length; i++)
        {
            double dx = pts[i + 1][0] - pts[i][0], dy = pts[i + 1][1] - pts[i][1];
            double len = Math.Sqrt(dx * dx + dy * dy);
            var last = nodes[nodes.Count - 1];
            // A zero-length segment has no direction, so the previous node is repeated.
            nodes.Add(len < 1e-9 ? last : new[] { last[0] + dx / len * dims[i], last[1] + dy / len * dims[i] });
        }
        return nodes;
    }

    private static KcBars Set(Bar b, string where) { return new KcBars { Bar = b, Where = where }; }

    /// <summary>
    /// A set with no bar or no line is dropped silently.
    /// </summary>
    private static void Add(KcElem e, KcBars s) { if (s != null && s.Bar != null && s.Lines.Count > 0) e.Bars.Add(s); }

    private static void Flat(KcElem e, Dictionary<string, double> p, Res r)
    {
        double L = p["L"], B = p["B"], t1 = p["t1"], t2 = p["t2"], a = p["a"];
        // The top face is at v=0 from u=0 to u=B, and the underside runs from -t1 at u=0 to -t2 at
        // u=B; the section is extruded over the length L, centred on s=0.
        e.Body.Add(Prism(new List<double[]> { new double[2], new[] { B, 0.0 }, new[] { B, -t2 }, new[] { 0.0, -t1 } }, -L / 2, L / 2));
        // The edge upstand is added only when "go" is positive, as a separate bg by hg rectangle
        // standing on the slab top at u=B.
        if (p.ContainsKey("go") && p["go"] > 0)
            e.Body.Add(Prism(new List<double[]>
            {
                new[] { B - p["bg"], 0.0 }, new[] { B, 0.0 }, new[] { B, p["hg"] }, new[] { B - p["bg"], p["hg"] }
            }, -L / 2, L / 2));
        var A = r.BarOf("1");
        var B_ = r.BarOf("2");
        if (A != null && A.Dims != null && A.Dims.Length >= 2)
        {
            double v = -a - A.D / 2;
            // Each bar runs a distance A.Dims[0] outward to u=B-a, then turns down by A.Dims[1].
            // Example: B=900, a=25, Dims {700,150} gives a leg from u=175 to u=875, then a drop of
            // 150.
            double zTop = B - a - A.Dims[0];
            var o = Set(A, "thép chịu lực lớp trên (neo vào dầm / sàn)");
            foreach (double s in Calc.Spread(L - 2 * a, A.N))
                o.Lines.Add(new[] { M(s, zTop, v), M(s, B - a, v), M(s, B - a, v - A.Dims[1]) });
            Add(e, o);
        }
        if (B_ != null && B_.Dims != null && B_.Dims.Length >= 1)
        {
            // Set "2" sits just under set "1", so its level also subtracts A.D when that bar
            // exists. Here u holds the vertical level and v the outward position.
            double u = -a - (A != null ? A.D : 0) - B_.D / 2;
            double w = B_.Dims[0];
            var r2 = Set(B_, "thép phân bố");
            for (int i = 0; i < B_.N; i++)
            {
                // Rows start 20 inside the outer end of the top bars and step inward by "s2".
                // Example: B=900, a=25, s2=200 gives 855, 655, 455.
                double v = B - a - 20 - i * p["s2"];
                r2.Lines.Add(new[] { M(-w / 2, v, u), M(w / 2, v, u) });
            }
            Add(e, r2);
        }
    }

    /// <summary>Lanh tô trên cửa: phiến giữa lanh, nhô hai đầu ra g, đáy ở z (trên sàn).</summary>
    public static void LanhTo(KcElem e, Dictionary<string, double> p, Res r)
    {
        // The body is longer than "L" by "g" at each end and is centred on x=0.
        double W = p["L"] + 2 * p["g"];
        double t = p["b"];
        double H = p["h"];
        double a = p["a"];
        double z0 = p.ContainsKey("z") ? p["z"] : 2200;
        // Without "z" the bottom is set at 2200, and a note records that assumed level.
        if (!p.ContainsKey("z"))
            e.Notes.Add("lanh tô: đáy ở +" + Calc.I(z0) + " trên sàn tầng (thông số z)");
        e.Body.Add(KcSolid.Box(-W / 2, -t / 2, W / 2, t / 2, z0, z0 + H));
        var A = r.BarOf("1");
        var B = r.BarOf("2");
        var H4 = r.BarOf("st");
        // When the "st" bar is absent, its offset defaults to 6.
        double dH = H4 != null ? H4.D : 6;
        Action<Bar, double, string> bars = (bar, z, where) =>
        {
            if (bar == null || bar.Dims == null) return;
            var o = Set(bar, where);
            // Bars are spread across the width left after a and the "st" offset on both sides and
            // the bar's own D; each line runs along x, centred, with length Dims[0].
            foreach (double s in Calc.Spread(t - 2 * a - 2 * dH - bar.D, bar.N))
                o.Lines.Add(new[] { P(-bar.Dims[0] / 2, s, z), P(bar.Dims[0] / 2, s, z) });
            Add(e, o);
        };
        // Bottom bars rise from the underside by a, the "st" offset and half their D; top bars
        // mirror this down from the top face.
        bars(A, z0 + a + dH + (A != null ? A.D : 0) / 2, "thép dưới lanh tô");
        bars(B, z0 + H - a - dH - (B != null ? B.D : 0) / 2, "thép trên lanh tô");
        if (H4 != null && H4.Dims != null && H4.Dims.Length >= 2)
        {
            var h = Set(H4, "đai lanh tô");
            // Stirrup stations are spread over W - 2a - 100 along x, and each passes the
            // mid-height and the D of set "2" (0 if absent) to KcIfc.Hoop.
            foreach (double x in Calc.Spread(W - 2 * a - 100, H4.N))
                h.Lines.Add(KcIfc.Hoop(x, 0, z0 + H / 2, H4.Dims[0], H4.Dims[1], H4.D, B != null ? B.D : 0));
            Add(e, h);
        }
    }

    // ------------------ ô văng dốc theo đường cắt ------------------
    private static void Doc(KcElem e, Dictionary<string, double> p, Res r)
    {
        // OvDoc.Build supplies the section corners P0 to P3, the Top and Bot cut lines and the
        // vector g.N used to offset distribution bars.
        var g = OvDoc.Build(p);
        double L = p["L"];
        double a = p["a"];
        e.Body.Add(Prism(new List<double[]> { g.P0, g.P1, g.P2, g.P3 }, -L / 2, L / 2));
        var A = r.BarOf("1");
        var B = r.BarOf("3");
        var S3 = r.BarOf("2");
        Action<Bar, List<double[]>, string> sheets = (b, sec, where) =>
        {
            if (b == null || b.Dims == null) return;
            // The bar shape comes from Exact on the cut line and is repeated unchanged at every
            // station along the length.
            var pts = Exact(sec, b.Dims);
            var o = Set(b, where);
            foreach (double s in Calc.Spread(L - 2 * a, b.N))
                o.Lines.Add(pts.Select(q => M(s, q[0], q[1])).ToArray());
            Add(e, o);
        };
        sheets(A, g.Top, "thép lớp trên ô văng dốc");
        sheets(B, g.Bot, "thép lớp dưới ô văng dốc");
        if (S3 == null || S3.Dims == null || S3.Dims.Length < 1) return;
        bool two = B != null;
        double nd = p.ContainsKey("nd") ? p["nd"] : 0;
        // Halving is integer division, so an odd count loses one bar and a count of 1 places none.
        int per = two ? S3.N / 2 : S3.N;
        // A four-point cut line uses its middle segment; any other uses its first.
        var topL = g.Top.Count == 4 ? new[] { g.Top[1], g.Top[2] } : new[] { g.Top[0], g.Top[1] };
        var botL = g.Bot.Count == 4 ? new[] { g.Bot[1], g.Bot[2] } : new[] { g.Bot[0], g.Bot[1] };
        double oT = p["d1"] / 2 + p["d2"] / 2;
        // Half of each keyed size places a distribution bar beside the main layer; the bottom uses
        // "d3" when that layer exists.
        double oB = (two ? p["d3"] : p["d1"]) / 2 + p["d2"] / 2;
        double w3 = S3.Dims[0];
        var o3 = Set(S3, "thép phân bố ô văng dốc");
        Action<double[][], double> place = (ln, off) =>
        {
            double len = Math.Sqrt((ln[1][0] - ln[0][0]) * (ln[1][0] - ln[0][0]) + (ln[1][1] - ln[0][1]) * (ln[1][1] - ln[0][1]));
            double ux = (ln[1][0] - ln[0][0]) / len;
            double uz = (ln[1][1] - ln[0][1]) / len;
            // With "nd" positive the segment is split evenly, with a floor of 80; otherwise "s2"
            // is used. With more than one bar the spacing is then capped so all fit within len -
            // 50.
            double spacing = nd > 0 ? Math.Max(80, (len - 60) / Math.Max(1, per)) : p["s2"];
            if (per > 1) spacing = Math.Min(spacing, (len - 50) / (per - 1));
            for (int i = 0; i < per; i++)
            {
                // Bars run back from 30 short of the segment end, never nearer than 20 to its
                // start. Example: len=1000, per=5, s2=300 gives spacing min(300, 237.5)=237.5 and
                // positions 970, 732.5, 495, 257.5, 20.
                double along = Math.Max(20, len - 30 - i * spacing);
                double qx = ln[0][0] + ux * along + g.N[0] * off;
                double qz = ln[0][1] + uz * along + g.N[1] * off;
                o3.Lines.Add(new[] { M(-w3 / 2, qx, qz), M(w3 / 2, qx, qz) });
            }
        };
        place(topL, oT);
        // The bottom row is offset to the opposite side of g.N.
        if (two) place(botL, -oB);
        Add(e, o3);
    }

    // ------------------ ô văng dốc theo hình chiếu bằng (bản dốc dày) ------------------
    private static void Vom(KcElem e, Dictionary<string, double> p, Res r)
    {
        var g = VomDoc.Build(p);
        double L = g.L;
        double B = g.B;
        // The body is lowered by g.Ts, and W shifts plan stations from 0..L to a length centred on
        // x=0.
        double z0 = -g.Ts;
        double hip = 30;
        Func<double, double, double, double[]> W = (s, u, z) => P(s - L / 2, -u, z + z0);
        // A hipped end shortens the far edge by B, giving a trapezoidal plan.
        double aL = g.H1 ? B : 0;
        double aR = g.H2 ? L - B : L;
        List<double[]> sec; List<List<double[]>> faces;
        var prof = new List<double[]>();
        prof.Add(new double[2]); prof.Add(new[] { L, 0.0 }); prof.Add(new[] { aR, B }); prof.Add(new[] { aL, B });
        sec = prof;
        // If the shortened ends meet or cross, the plan becomes a triangle with its apex halfway
        // between them.
        if (aR - aL < 1) { prof = new List<double[]>(); prof.Add(new double[2]); prof.Add(new[] { L, 0.0 }); prof.Add(new[] { (aL + aR) / 2, B }); sec = prof; }
        // Each vertex takes its top and bottom height from g.Zt and g.Zb at its depth u.
        faces = new List<List<double[]>>
        {
            sec.Select(q => W(q[0], q[1], g.Zt(q[1]))).ToList(),
            sec.Select(q => W(q[0], q[1], g.Zb(q[1]))).ToList(),
        };
        for (int i = 0; i < sec.Count; i++)
        {
            var a = sec[i]; var b = sec[(i + 1) % sec.Count];
            faces.Add(new List<double[]>
            {
                W(a[0], a[1], g.Zt(a[1])), W(b[0], b[1], g.Zt(b[1])),
                W(b[0], b[1], g.Zb(b[1])), W(a[0], a[1], g.Zb(a[1])),
            });
        }
        e.Body.Add(Convex(faces));

        // ----- thép -----
        Func<string, Bar> get = k => r.Bars.FirstOrDefault(x => x.Key == k);
        // A missing key gives null, and that layer is skipped.
        var S1 = get("1");
        var S1b = get("1A");
        var E1 = get("2");
        var E1b = get("2A");
        var D1 = get("3");
        var D2 = get("4");
        double o1 = p["s1"];
        // The bottom spacing falls back to "s1" when "s3" is absent or not positive.
        double o2 = p.ContainsKey("s3") && p["s3"] > 0 ? p["s3"] : o1;
        double o3 = p["s2"];
        // Available plan depth at station s: B, cut near a hipped end to the distance from that
        // end. Example: L=3000, B=800, both hipped: s=500 gives 500, s=1500 gives 800.
        Func<double, double> til = s => { double t = B; if (g.H1) t = Math.Min(t, s); if (g.H2) t = Math.Min(t, L - s); return t; };
        var across = new Func<double, double[]>(st =>
        {
            // Stations run evenly from 50 to L-50, at least two, with a pitch of at most st; the
            // 1e-9 keeps an exact quotient from adding a station. Example: L=3000, st=200 gives 16
            // stations about 193.3 apart.
            int n = Math.Max(2, (int)System.Math.Ceiling((L - 100) / st - 1e-9) + 1);
            var o = new double[n];
            for (int i = 0; i < n; i++) o[i] = 50 + i * (L - 100) / (n - 1);
            return o;
        });
        // ----- lớp trên bản dốc: §1A góc giao mái, §1 phần mái -----
        var K1 = S1 == null ? null : Set(S1, "thép lớp trên bản dốc");
        foreach (double s in across(o1))
        {
            double til2 = til(s);
            // Stations reaching full depth (within 0.5) share one "1" set; shorter ones near a hip
            // use "1A".
            if (til2 >= B - 0.5)
            {
                if (K1 != null && S1.Dims != null && S1.Dims.Length >= 3)
                {
                    var b = new List<double[]>();
                    b.Add(new[] { g.Xe, g.Z2(g.Xe) });
                    b.Add(new[] { g.Xe, g.Z1(g.Xe) });
                    b.Add(new[] { g.C1, g.Z1(g.C1) });
                    b.Add(new[] { g.C1, g.C1 });
                    var pp = Exact(b, S1.Dims);
                    K1.Lines.Add(pp.Select(q => W(s, q[0], q[1])).ToArray());
                }
            }
            else
            {
                double qk = til2 - hip;
                // Hip bars stop 30 short of the available depth and are skipped when less than 100
                // would remain beyond g.C1.
                if (S1b == null || qk - g.C1 < 100) continue;
                // Leg lengths are worked out per station as the plan run divided by g.Cs and
                // g.Z1(g.C1) - g.C1, each rounded.
                var nodes = new[] { (int)System.Math.Round((qk - g.C1) / g.Cs), (int)System.Math.Round(g.Z1(g.C1) - g.C1) };
                var b = new List<double[]>();
                b.Add(new[] { qk, g.Z1(qk) });
                b.Add(new[] { g.C1, g.Z1(g.C1) });
                b.Add(new[] { g.C1, g.C1 });
                var pp = Exact(b, nodes);
                var one = Set(S1b, "thép lớp trên bản dốc ở góc giao mái");
                // Each hip bar gets its own set, with Geo the sum of its legs, since its length
                // changes by station.
                one.Geo = nodes.Sum();
                one.Lines.Add(pp.Select(q => W(s, q[0], q[1])).ToArray());
                Add(e, one);
            }
        }
        Add(e, K1);
        var K2 = E1 == null ? null : Set(E1, "thép lớp dưới bản dốc");
        foreach (double s in across(o2))
        {
            double til2 = til(s);
            double start = til2 >= B - 0.5 ? g.Xe : til2 - hip;
            var bar = til2 >= B - 0.5 ? E1 : E1b;
            // Bottom bars start 15 short of g.Xe or of the hip limit, and need more than 100
            // beyond g.X2.
            if (bar == null || start - 15 - g.X2 < 100) continue;
            int[] nodes = new[] { (int)System.Math.Round((start - 15 - g.X2) / g.Cs), (int)System.Math.Round(g.Z2(g.X2) - g.C1) };
            // Full-depth bars use E1.Dims when at least two are given.
            if (bar == E1 && E1.Dims != null && E1.Dims.Length >= 2) nodes = new[] { E1.Dims[0], E1.Dims[1] };
            var pts = new List<double[]>();
            pts.Add(new[] { start - 15, g.Z2(start - 15) });
            pts.Add(new[] { g.X2, g.Z2(g.X2) });
            pts.Add(new[] { g.X2, g.C1 });
            var ln = Exact(pts, nodes).Select(q => W(s, q[0], q[1])).ToArray();
            if (bar == E1) K2.Lines.Add(ln);
            else
            {
                var one = Set(E1b, "thép lớp dưới bản dốc ở góc giao mái");
                one.Geo = nodes.Sum();
                one.Lines.Add(ln);
                Add(e, one);
            }
        }
        Add(e, K2);
        // ----- gia cường mái: §3, §4 -----
        double sn = Math.Sin(g.Th);
        // Distribution bars end 30 past the station depth at a hipped end, otherwise g.A in from
        // the edge.
        Func<double, double> lo = x => g.H1 ? x + hip : g.A;
        Func<double, double> hi = x => L - (g.H2 ? x + hip : g.A);
        Action<Bar, double, double, Func<double, double>, double, string> around = (b, x0, x1, zf, off, where) =>
        {
            if (b == null) return;
            // Stations are spread over the plan run divided by g.Cs with the 50-margin rule used
            // by across, then multiplied back by g.Cs.
            double span = (x1 - x0) / g.Cs;
            int n = Math.Max(2, (int)System.Math.Ceiling((span - 100) / o3 - 1e-9) + 1);
            // Without hips every bar has the same length and joins one set; otherwise each gets
            // its own set with Geo its rounded length.
            bool merge = !g.H1 && !g.H2;
            var o = merge ? Set(b, where) : null;
            for (int i = 0; i < n; i++)
            {
                double s = x0 + (50 + i * (span - 100) / (n - 1)) * g.Cs;
                double len = hi(s) - lo(s);
                if (len <= 100) continue;
                // The bar moves off the zf line by off: sn·off is added to the depth and g.Cs·off
                // is taken from the height.
                double k = s + off * sn;
                double oo = zf(s) - off * g.Cs;
                double u = lo(s);
                double lenr = System.Math.Round(len);
                var ln = new[] { W(u, k, oo), W(u + lenr, k, oo) };
                if (merge) o.Lines.Add(ln);
                else
                {
                    var one = Set(b, where);
                    one.Geo = lenr;
                    one.Lines.Add(ln);
                    Add(e, one);
                }
            }
            if (merge) Add(e, o);
        };
        // The top row uses a positive off along g.Z1; the bottom row uses a negative one along
        // g.Z2 and stops 15 short of g.Xe, as the bottom bars do.
        around(D1, g.C1, g.Xe, g.Z1, g.D1 / 2 + g.D2 / 2, "thép phân bố lớp trên bản dốc");
        around(D2, g.X2, g.Xe - 15, g.Z2, -(g.D3 / 2 + g.D2 / 2), "thép phân bố lớp dưới bản dốc");
    }
}
