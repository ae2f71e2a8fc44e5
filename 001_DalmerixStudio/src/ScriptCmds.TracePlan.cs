/*
 * Converts raster-trace results for a floor plan into drawing content. TracePlanKt turns
 * axis-aligned wall boxes, arcs, lines and OCR words into a TrPlan. In that plan, gaps between
 * walls become openings classed as bare, door or window, and circled labels become axis heads; the
 * arcs, lines and words it consumed are recorded. TraceExteriorDoors flood-fills a coarse grid
 * from the image border and promotes bare openings that sit between outside and inside into doors,
 * so it depends on the kinds and fills TracePlanKt set. TracePlaceOpens then inserts library door
 * and window samples into wall regions for every door or window opening, while TraceRooms uses a
 * similar grid to find enclosed free areas and create a boundary and label for each. Smaller
 * helpers find or create layers, normalize angles, test points against face loops, register
 * attribute commands and compute a default text height.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace Dalmerix.Studio;

/// <summary>Lệnh bằng NGÔN NGỮ SCRIPT AutoCAD (Avalonia/ACadSharp):
/// lớp · đường · văn bản · chọn/sửa đối tượng · công việc phiên vẽ.</summary>
public static partial class ScriptCmds
{
    // ------------------------------------------------------------------
    // Trace lớp-1: ô mở · cung cửa · đầu trục.
    // ------------------------------------------------------------------
    private static Layer DashLayer(ScriptCtx c, string name, short aci, string lt)
    {
        // Gets or creates the layer, then changes its linetype only when it differs from lt. A
        // linetype missing from the drawing is loaded first, and if it is still absent after
        // loading, the layer keeps whatever linetype it had.
        Layer l = TraceLayer(c.Doc, name, aci);
        if (l.LineType == null || l.LineType.Name != lt)
        {
            if (!c.Doc.LineTypes.Contains(lt)) LinetypeLib.Load(c.Ed, new[] { lt });
            if (c.Doc.LineTypes.TryGetValue(lt, out LineType lg)) l.LineType = lg;
        }
        return l;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is shifted up by one turn. For
    /// example, -π/2 becomes 3π/2 and 5π becomes π, so the result lies in [0, 2π).
    /// </summary>
    private static double Norm2Pi(double a)
    {
        a %= 2 * Math.PI;
        return a < 0 ? a + 2 * Math.PI : a;
    }

    /// <summary>Tra/tạo lớp trace.</summary>
    private static Layer TraceLayer(CadDocument doc, string name, short aci)
    {
        // An existing layer is returned as is with its color untouched; aci applies only to a
        // newly created layer.
        if (doc.Layers.TryGetValue(name, out Layer l)) return l;
        l = new Layer(name) { Color = new ACadSharp.Color(aci) };
        doc.Layers.Add(l);
        return l;
    }

    /// <summary>Kế hoạch xử lý ô mở (Kind: 0=mở không cửa, 1=cửa đi có cung,
    /// 2=cửa sổ vạch thẳng). Used* = cung/vạch/chữ đã dùng.</summary>
    private static TrPlan TracePlanKt(RasterTrace.Result r, List<RasterTrace.OcrWord> words, double mmPerPx)
    {
        TrPlan plan = new TrPlan();
        // Pass 0 handles horizontal walls and pass 1 vertical ones. A wall whose flag is exactly
        // 0.5 is taken in both passes.
        for (int pass = 0; pass < 2; pass++)
        {
            bool horiz = pass == 0;
            // Boxes [x0,y0,x1,y1,orientation] are rewritten as [a0,a1,b0,b1], with a running along
            // the wall and b across it, so one code path serves both directions. perp holds every
            // wall in the same frame, as jamb candidates.
            var walls = r.Walls.Where(w => horiz ? w[4] >= 0.5 : w[4] <= 0.5)
                .Select(w => horiz ? new[] { w[0], w[2], w[1], w[3] } : new[] { w[1], w[3], w[0], w[2] })
                .ToList();
            var perp = r.Walls.Select(w => horiz ? new[] { w[0], w[2], w[1], w[3] }
                                                 : new[] { w[1], w[3], w[0], w[2] }).ToList();
            var gaps = new List<double[]>();
            foreach (var w in walls)
            {
                // t is the wall thickness across its axis. Each wall end (d=-1 start, d=+1 end)
                // looks outward for the nearest wall that overlaps at least half that thickness
                // across the axis.
                double t = w[3] - w[2];
                for (int d = -1; d <= 1; d += 2)
                {
                    double end = d < 0 ? w[0] : w[1];
                    double best = double.MaxValue; double[]? jamb = null;
                    foreach (var p in perp)
                    {
                        if (p == w) continue;
                        if (Math.Min(p[3], w[3]) - Math.Max(p[2], w[2]) < 0.5 * t) continue;
                        double dist = (d < 0 ? end - p[1] : p[0] - end);
                        // Only walls lying beyond the end by more than half a pixel are counted,
                        // and the nearest one becomes the jamb.
                        if (dist > 0.5 && dist < best) { best = dist; jamb = p; }
                    }
                    if (jamb == null) continue;
                    double wmm = best * mmPerPx;
                    // Gaps narrower than 300 mm or wider than 4000 mm are not openings. With
                    // mmPerPx 20, a 50 px gap gives 1000 mm and is kept.
                    if (wmm < 300 || wmm > 4000) continue;
                    double a0 = d < 0 ? jamb[1] : end;
                    double a1 = d < 0 ? end : jamb[0];
                    double b0 = w[2]; double b1 = w[3];
                    // When the jamb has about the same thickness and starts level across the axis
                    // (both within 35% of t), the opening's cross span is narrowed to the overlap
                    // of the two walls.
                    if (Math.Abs(jamb[3] - jamb[2] - t) <= 0.35 * t && Math.Abs(jamb[2] - w[2]) <= 0.35 * t)
                    {
                        b0 = Math.Max(w[2], jamb[2]); b1 = Math.Min(w[3], jamb[3]);
                    }
                    // A gap can be found from both of its jambs, so a gap whose a0, a1 and b0 all
                    // lie within t of a stored one is dropped.
                    if (!gaps.Any(e => Math.Abs(e[0] - a0) <= t && Math.Abs(e[1] - a1) <= t && Math.Abs(e[2] - b0) <= t))
                        gaps.Add(new[] { a0, a1, b0, b1 });
                }
            }
            foreach (var gp in gaps)
            {
                double ga0 = gp[0], ga1 = gp[1], b0 = gp[2], b1 = gp[3];
                double g = ga1 - ga0, t = b1 - b0;
                // Gaps under one pixel thick are skipped. So are gaps that some wall already
                // covers along the axis (within 20% of t at each end) and overlaps across it by
                // more than a quarter of t.
                if (b1 - b0 < 1) continue;
                if (r.Walls.Any(w =>
                    {
                        double wa0 = horiz ? w[0] : w[1], wa1 = horiz ? w[2] : w[3];
                        double wb0 = horiz ? w[1] : w[0], wb1 = horiz ? w[3] : w[2];
                        return wa0 <= ga0 + 0.2 * t && wa1 >= ga1 - 0.2 * t
                            && Math.Min(wb1, b1) - Math.Max(wb0, b0) > 0.25 * t;
                    }))
                    continue;
                var op = new TrOpen { Horiz = horiz, A0 = ga0, A1 = ga1, B0 = b0, B1 = b1 };
                var fill = horiz ? new[] { ga0, b0, ga1, b1 } : new[] { b0, ga0, b1, ga1 };
                double bmid = (b0 + b1) / 2;
                // Door swing candidates are arcs [cx,cy,r,start,end] whose sweep lies between 0.4π
                // and 1.35π.
                var cin = r.Arcs.Where(c => c[4] - c[3] >= 0.4 * Math.PI && c[4] - c[3] <= 1.35 * Math.PI).ToList();
                // An arc belongs to this gap when its centre sits at either gap end along the
                // axis, within 25 px or 4% of the gap width, and within 20 px of the wall band
                // across it.
                Func<double[], double, bool> atJamb = (c, aend) =>
                {
                    double ca = horiz ? c[0] : c[1], cb = horiz ? c[1] : c[0];
                    return Math.Abs(ca - aend) <= Math.Max(25, 0.04 * g) && cb >= b0 - 20 && cb <= b1 + 20;
                };
                // One jamb arc with radius at 75–125% of the gap width is a single leaf. Otherwise
                // two arcs at 35–65% form a pair, and failing both, every jamb arc with radius at
                // 42–125% is used.
                double[]? single = cin.FirstOrDefault(c => c[2] >= 0.75 * g && c[2] <= 1.25 * g && (atJamb(c, ga0) || atJamb(c, ga1)));
                var halves = cin.Where(c => c[2] >= 0.35 * g && c[2] <= 0.65 * g && (atJamb(c, ga0) || atJamb(c, ga1))).ToList();
                List<double[]>? leaves = single != null
                    ? new List<double[]> { single }
                    : halves.Count >= 2 ? halves.Take(2).ToList() : null;
                if (leaves == null)
                {
                    var other = cin.Where(c => c[2] >= 0.42 * g && c[2] <= 1.25 * g && (atJamb(c, ga0) || atJamb(c, ga1))).ToList();
                    if (other.Count > 0) leaves = other;
                }
                if (leaves != null)
                {
                    op.Kind = 1;
                    // Double is set only when no single full-width leaf was found and the gap
                    // exceeds 1300 mm.
                    op.Double = single == null && g * mmPerPx > 1300;
                    double[] lf = leaves[0];
                    // Side is the side of the wall centreline on which the first leaf's mid-sweep
                    // point lies: 1 for the larger-b side, -1 otherwise.
                    double am = (lf[3] + lf[4]) / 2;
                    double px = lf[0] + lf[2] * Math.Cos(am), py = lf[1] + lf[2] * Math.Sin(am);
                    op.Side = (horiz ? py : px) >= bmid ? 1 : -1;
                    foreach (var c in leaves)
                    {
                        plan.UsedArcs.Add(c);
                        foreach (var l in r.Lines)
                        {
                            double lenp = Math.Sqrt((l[2] - l[0]) * (l[2] - l[0]) + (l[3] - l[1]) * (l[3] - l[1]));
                            double da = Math.Sqrt((l[0] - c[0]) * (l[0] - c[0]) + (l[1] - c[1]) * (l[1] - c[1]));
                            double db = Math.Sqrt((l[2] - c[0]) * (l[2] - c[0]) + (l[3] - c[1]) * (l[3] - c[1]));
                            // Lines with an endpoint near the arc centre and a length close to the
                            // radius are taken as the drawn leaf and marked used.
                            if (Math.Min(da, db) <= Math.Max(0.25 * c[2], 1.5 * t) && lenp >= 0.6 * c[2] && lenp <= 1.25 * c[2]) plan.UsedLines.Add(l);
                        }
                    }
                }
                else
                {
                    // With no arc, any line lying wholly inside the gap box, padded by 25 px,
                    // marks the opening as a window (Kind 2).
                    var line = r.Lines.Where(w => horiz
                        ? Math.Min(w[0], w[2]) >= ga0 - 25 && Math.Max(w[0], w[2]) <= ga1 + 25
                          && Math.Min(w[1], w[3]) >= b0 - 25 && Math.Max(w[1], w[3]) <= b1 + 25
                        : Math.Min(w[1], w[3]) >= ga0 - 25 && Math.Max(w[1], w[3]) <= ga1 + 25
                          && Math.Min(w[0], w[2]) >= b0 - 25 && Math.Max(w[0], w[2]) <= b1 + 25).ToList();
                    if (line.Count > 0) { op.Kind = 2; foreach (var w in line) plan.UsedLines.Add(w); }
                }
                // Every opening is recorded, but only doors and windows add a fill box. Kind 0
                // openings are left for TraceExteriorDoors.
                if (op.Kind > 0) plan.Fills.Add(fill);
                plan.Opens.Add(op);
            }
        }
        // Đầu trục: vòng tròn kín có chữ bên trong.
        if (words != null)
            foreach (var res in r.Arcs.Where(c => c[4] - c[3] >= 1.9 * Math.PI))
            {
                // A near-full circle (sweep at least 1.9π) is an axis head when an OCR word's
                // centre falls within 2r of the circle's centre on each axis and the word height
                // is at most 0.495 r. Only the first such word is paired with it.
                var ow = words.FirstOrDefault(w => Math.Abs(w.Cx - res[0]) <= 2 * res[2] && Math.Abs(w.Cy - res[1]) <= 2 * res[2] && w.H <= 0.9 * res[2] * 0.55);
                if (ow != null) { plan.Heads.Add(new System.Collections.Generic.KeyValuePair<double[], RasterTrace.OcrWord>(res, ow)); plan.UsedArcs.Add(res); plan.UsedWords.Add(ow); }
            }
        return plan;
    }

    private static int TraceExteriorDoors(TrPlan plan, List<double[]> walls, int Wpx, int Hpx, double tPx)
    {
        // Only Kind 0 openings are tested, and the return value is how many of them were turned
        // into doors.
        var open = plan.Opens.Where(o => o.Kind == 0).ToList();
        if (open.Count == 0) return 0;
        Func<TrOpen, double[]> fillO = o => o.Horiz ? new[] { o.A0, o.B0, o.A1, o.B1 } : new[] { o.B0, o.A0, o.B1, o.A1 };
        // Grid cells are half the wall thickness, at least 1 px. Above 20 million cells, the size
        // grows to keep about that many: 10000×8000 px with tPx 2 gives 80 million cells at cs 1,
        // so cs becomes 2 and the grid 5000×4000.
        double cs = Math.Max(1, tPx / 2.0);
        int gw = (int)Math.Ceiling(Wpx / cs), gh = (int)Math.Ceiling(Hpx / cs);
        if ((long)gw * gh > 20_000_000) { cs = Math.Sqrt((double)Wpx * Hpx / 2e7); gw = (int)Math.Ceiling(Wpx / cs); gh = (int)Math.Ceiling(Hpx / cs); }
        var blk = new bool[gw * gh];
        // Walls, existing fills and the bare openings themselves are all blocked, so the flood
        // from the border cannot pass indoors through an unfilled opening.
        foreach (var b in walls.Concat(plan.Fills).Concat(open.Select(fillO)))
        {
            int x0 = Math.Max(0, (int)Math.Floor(b[0] / cs)), y0 = Math.Max(0, (int)Math.Floor(b[1] / cs));
            // Subtracting 1e-9 stops a box whose right or bottom edge lies exactly on a cell
            // boundary from also blocking the next cell.
            int x1 = Math.Min(gw - 1, (int)Math.Floor((b[2] - 1e-9) / cs)), y1 = Math.Min(gh - 1, (int)Math.Floor((b[3] - 1e-9) / cs));
            for (int gy = y0; gy <= y1; gy++)
                for (int gx = x0; gx <= x1; gx++) blk[gy * gw + gx] = true;
        }
        var outside = new bool[gw * gh];
        var qb = new int[gw * gh]; int qh = 0, qs = 0;
        // A cell is marked outside when it is first queued, so each cell enters the queue at most
        // once and the gw×gh buffer is enough.
        Action<int> seed = idx => { if (idx >= 0 && !blk[idx] && !outside[idx]) { outside[idx] = true; qb[qs++] = idx; } };
        for (int gx = 0; gx < gw; gx++) { seed(gx); seed((gh - 1) * gw + gx); }
        for (int gy = 0; gy < gh; gy++) { seed(gy * gw); seed(gy * gw + gw - 1); }
        while (qh < qs)
        {
            int idx = qb[qh++]; int gx = idx % gw, gy = idx / gw;
            foreach (int n in new[] { gx > 0 ? idx - 1 : -1, gx < gw - 1 ? idx + 1 : -1,
                                      gy > 0 ? idx - gw : -1, gy < gh - 1 ? idx + gw : -1 })
                seed(n);
        }
        // Dò hai bên ô mở: -1 = tường, 1 = ngoài nhà, 0 = trong nhà.
        Func<double, double, int> probe = (x, y) =>
        {
            int ix = (int)Math.Floor(x / cs), iy = (int)Math.Floor(y / cs);
            // Points off the grid count as outside.
            if (ix < 0 || iy < 0 || ix >= gw || iy >= gh) return 1;
            int idx = iy * gw + ix;
            return blk[idx] ? -1 : (outside[idx] ? 1 : 0);
        };
        int n2 = 0;
        foreach (var op in open)
        {
            // Each side is probed half the wall thickness plus two cells from the opening's centre
            // line, just clear of the wall band.
            double midx = (op.A0 + op.A1) / 2, span = (op.B1 - op.B0) / 2 + 2 * cs, midy = (op.B0 + op.B1) / 2;
            int s0 = op.Horiz ? probe(midx, midy - span) : probe(midy - span, midx);
            int s1 = op.Horiz ? probe(midx, midy + span) : probe(midy + span, midx);
            // Only an opening with outside on one side and inside on the other becomes a
            // single-leaf door. Side is 1 when the smaller-b side is outside, which puts the swing
            // on the inside under the Side convention TracePlanKt uses.
            if (s0 < 0 || s1 < 0 || s0 == s1) continue;
            op.Kind = 1; op.Double = false; op.Side = s0 == 1 ? 1 : -1; plan.Fills.Add(fillO(op)); n2++;
        }
        return n2;
    }

    private static double[] TrFaceBox(AcisWriter.Face f)
    {
        // Returns the bounding box [x0,y0,x1,y1] of the face's first loop, which is stored as flat
        // x,y pairs. An empty loop yields an inverted box of MaxValue and MinValue.
        double[] lp = f.Loops[0];
        int n = lp.Length / 2;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            x0 = Math.Min(x0, lp[2 * i]);
            x1 = Math.Max(x1, lp[2 * i]);
            y0 = Math.Min(y0, lp[2 * i + 1]);
            y1 = Math.Max(y1, lp[2 * i + 1]);
        }
        return new[] { x0, y0, x1, y1 };
    }

    private static bool TrInLoop(double[] l, double x, double y)
    {
        // Even-odd ray cast: each edge straddling y whose crossing lies right of x flips the
        // result. The straddle test also guarantees that yj differs from yi, so the division is
        // defined.
        int n = l.Length / 2;
        bool inside = false;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = l[2 * i], yi = l[2 * i + 1];
            double xj = l[2 * j], yj = l[2 * j + 1];
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    private static bool TrInFace(AcisWriter.Face f, double x, double y)
    {
        // A point inside an odd number of loops is in the face. A point in a hole of an outer loop
        // counts 2 hits and is outside.
        int hits = 0;
        foreach (var lp in f.Loops)
            if (TrInLoop(lp, x, y)) hits++;
        return hits % 2 == 1;
    }

    /// <summary>Đặt cửa đi/cửa sổ từ thư viện vào tường KT tại các ô mở;
    /// trả [số cửa đi, số cửa sổ, số lỗi].</summary>
    private static int[] TracePlaceOpens(ScriptCtx c, TrPlan plan, List<KeyValuePair<Region, AcisWriter.Face>> walls, Func<double, double> X, Func<double, double> Y, double unitPerPx, out string? firstErr)
    {
        // The result is [doors placed, windows placed, failures], and firstErr keeps only the
        // first error message.
        firstErr = null;
        int doors = 0, wins = 0, fail = 0;
        string? lib = KtDoors.FindLibrary();
        if (lib == null)
        {
            firstErr = "không thấy thư viện cửa (By Category)";
            // Without the library, every door and window opening counts as a failure.
            return new[] { 0, 0, plan.Opens.Count(o => o.Kind > 0) };
        }
        List<DoorSample> doorSamples, winSamples;
        try
        {
            // Only samples whose normalized View starts with the fixed prefix are offered.
            doorSamples = KtDoors.Samples(Path.Combine(lib, "door.dwg")).Where(s => KtDoors.Norm(s.View ?? "").StartsWith("MAT BANG")).ToList();
            winSamples = KtDoors.Samples(Path.Combine(lib, "window.dwg")).Where(s => KtDoors.Norm(s.View ?? "").StartsWith("MAT BANG")).ToList();
        }
        catch (Exception ex)
        {
            firstErr = "đọc thư viện cửa: " + ex.Message;
            return new[] { 0, 0, plan.Opens.Count(o => o.Kind > 0) };
        }
        foreach (var op in plan.Opens.Where(q => q.Kind > 0))
        {
            bool isDoor = op.Kind == 1;
            double width = (op.A1 - op.A0) * unitPerPx;
            // Doors ask for the double-leaf sample when flagged double or wider than 1300 drawing
            // units, and windows always ask for it. If no name matches, the list's first sample is
            // used.
            string want = isDoor ? (op.Double || width > 1300 ? "2 cánh" : "1 cánh") : "2 cánh";
            var list = isDoor ? doorSamples : winSamples;
            DoorSample? smp = list.FirstOrDefault(q => q.Name.Contains(want)) ?? list.FirstOrDefault();
            if (smp == null)
            {
                fail++;
                firstErr ??= "thư viện không có mẫu " + (isDoor ? "cửa đi" : "cửa sổ");
                continue;
            }
            double am = (op.A0 + op.A1) / 2;
            double th = op.B1 - op.B0;
            // The insertion point is mid-gap along the wall and 15% of the thickness in from the
            // face on the Side side. With B0 100, B1 110 and Side 1, that is 108.5.
            double bm = op.Side >= 0 ? op.B1 - 0.15 * th : op.B0 + 0.15 * th;
            double wx = X(op.Horiz ? am : bm);
            double wy = Y(op.Horiz ? bm : am);
            // The point, mapped through X and Y, picks the first wall region whose face contains
            // it.
            Region? wall = walls.FirstOrDefault(kv => TrInFace(kv.Value, wx, wy)).Key;
            if (wall == null)
            {
                fail++;
                firstErr ??= "không thấy tường KT tại ô mở";
                continue;
            }
            var o = DoorOpts.For(isDoor ? 1 : 2);
            // Width snaps to 50 units using Math.Round's default round-half-to-even, so 875 gives
            // 900 but 825 gives 800.
            o.Width = Math.Round(width / 50) * 50;
            o.Mode = 0;
            string? err;
            try
            {
                // Place reports failure as a returned message, and thrown exceptions are routed
                // into that same message.
                err = KtDoors.Place(c.Ed, smp, o, wall, wx, wy, out _);
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            if (err != null) { fail++; firstErr ??= err; }
            else if (isDoor) doors++;
            else wins++;
        }
        return new[] { doors, wins, fail };
    }

    private static int TraceRooms(ScriptCtx c, List<double[]> obst, int Wpx, int Hpx, double mmPerPx, double tPx, Func<double, double> X, Func<double, double> Y, out double sum, out int fail)
    {
        // Returns the number of rooms created. sum receives their total area, and fail counts
        // candidates whose boundary could not be built.
        sum = 0; fail = 0;
        double cs = Math.Max(1, tPx / 2.0);
        int gw = (int)Math.Ceiling(Wpx / cs), gh = (int)Math.Ceiling(Hpx / cs);
        if ((long)gw * gh > 20_000_000) { cs = Math.Sqrt((double)Wpx * Hpx / 2e7); gw = (int)Math.Ceiling(Wpx / cs); gh = (int)Math.Ceiling(Hpx / cs); }
        var blocked = new bool[gw * gh];
        foreach (var b in obst)
        {
            int x0 = Math.Max(0, (int)Math.Floor(b[0] / cs)), y0 = Math.Max(0, (int)Math.Floor(b[1] / cs));
            int x1 = Math.Min(gw - 1, (int)Math.Floor((b[2] - 1e-9) / cs)), y1 = Math.Min(gh - 1, (int)Math.Floor((b[3] - 1e-9) / cs));
            for (int gy = y0; gy <= y1; gy++)
                for (int gx = x0; gx <= x1; gx++) blocked[gy * gw + gx] = true;
        }
        var color = new int[gw * gh];
        var dist = new int[gw * gh];
        var qb = new int[gw * gh]; int qh = 0, qs = 0;
        // A multi-source BFS from every blocked cell gives each free cell its 4-neighbour step
        // distance to the nearest obstacle.
        for (int i = 0; i < dist.Length; i++) dist[i] = -1;
        int comp = 0;
        for (int s = 0; s < blocked.Length; s++)
        {
            if (blocked[s]) { dist[s] = 0; qb[qs++] = s; }
        }
        while (qh < qs)
        {
            int idx = qb[qh++]; int gx = idx % gw, gy = idx / gw;
            foreach (int n in new[] { gx > 0 ? idx - 1 : -1, gx < gw - 1 ? idx + 1 : -1,
                                      gy > 0 ? idx - gw : -1, gy < gh - 1 ? idx + gw : -1 })
            {
                if (n >= 0 && dist[n] < 0) { dist[n] = dist[idx] + 1; qb[qs++] = n; }
            }
        }
        var cands = new List<double[]>();
        for (int s = 0; s < blocked.Length; s++)
        {
            // Each unvisited free cell starts a component flood. qb is reused, so after the loop
            // qs equals the component's cell count.
            if (blocked[s] || color[s] != 0) continue;
            comp++;
            qh = 0; qs = 0; qb[qs++] = s; color[s] = comp;
            bool touches = false; int far = s;
            while (qh < qs)
            {
                int idx = qb[qh++]; int gx = idx % gw, gy = idx / gw;
                if (gx == 0 || gy == 0 || gx == gw - 1 || gy == gh - 1) touches = true;
                // far tracks the component cell farthest from any obstacle, and that cell becomes
                // the component's pick point.
                if (dist[idx] > dist[far]) far = idx;
                foreach (int n in new[] { gx > 0 ? idx - 1 : -1, gx < gw - 1 ? idx + 1 : -1,
                                          gy > 0 ? idx - gw : -1, gy < gh - 1 ? idx + gw : -1 })
                {
                    if (n >= 0 && !blocked[n] && color[n] == 0) { color[n] = comp; qb[qs++] = n; }
                }
            }
            // Components touching the grid edge are outdoors; the others need at least 1.5e6 mm².
            // For example, cs 5 and mmPerPx 10 give 2500 mm² per cell, so 600 cells are needed.
            double areaMm2 = qs * cs * cs * mmPerPx * mmPerPx;
            if (!touches && areaMm2 >= 1.5e6) cands.Add(new[] { (far % gw + 0.5) * cs, (far / gw + 0.5) * cs, areaMm2 });
        }
        // One options object is reused, and its Code advances after each room created, starting at
        // P01.
        var o = new KtRooms.Opts { Code = "P01", Name = "PHÒNG", Floor = "", Level = "", Flags = "11100" };
        double dscale = KtDims.Scale(c.Doc);
        int n2 = 0;
        // Candidates are handled by pixel y, then x, so room codes follow that order.
        foreach (var cd in cands.OrderBy(v => v[1]).ThenBy(v => v[0]))
        {
            double ux = X(cd[0]), uy = Y(cd[1]);
            var b = KtRooms.Boundary(c.Doc, ux, uy, out string? btmsg);
            Entity? be = b == null ? null : KtRooms.BoundEntity(c.Doc, b);
            // A failed boundary counts as a failure and does not consume a code.
            if (be == null) { fail++; continue; }
            c.Ed.AddEntities([be], "Biên phòng");
            var lab = KtRooms.Label(c.Doc, be, ux, uy, o, dscale);
            c.Ed.AddEntities([lab], "Nhãn phòng " + o.Code);
            sum += KtRooms.Area(be) ?? 0; n2++;
            o.Code = KtRooms.Next(o.Code);
        }
        return n2;
    }

    private static void RegAttr()
    {
        // Registers the three attribute commands with their handlers.
        Reg("ATTDEF", "ĐỊNH NGHĨA THUỘC TÍNH", "ATT ATTDEF -ATTDEF DDATTDEF", AttDef);
        Reg("ATTEDIT", "SỬA THUỘC TÍNH", "ATE ATTEDIT EATTEDIT DDATTE -ATTEDIT ATTIPEDIT", AttEdit);
        Reg("ATTSYNC", "ĐỒNG BỘ THUỘC TÍNH", "ATTSYNC", AttSync);
    }

    /// <summary>Chiều cao chữ mặc định × tỉ lệ kích thước của bản vẽ.</summary>
    private static double DefTextHeight(CadDocument doc)
    {
        // Starts from 2.5, uses the header default only when it is positive, and multiplies by the
        // dimension scale only when that is positive. Header read failures fall back silently; 2.5
        // with scale 100 gives 250.
        double h = 2.5;
        try
        {
            if (doc.Header.TextHeightDefault > 0) h = doc.Header.TextHeightDefault;
        }
        catch
        {
        }
        double sc = 1;
        try
        {
            sc = doc.Header.DimensionScaleFactor;
        }
        catch
        {
        }
        return h * (sc > 0 ? sc : 1);
    }
}
