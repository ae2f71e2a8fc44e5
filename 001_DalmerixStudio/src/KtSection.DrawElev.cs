/*
 * Draws a building elevation into the shared drawing context and supplies the storey lookups it
 * depends on. DrawElev takes storeys already projected onto the view axis. For each storey it
 * draws walls, floor lines, openings, rails, curtain walls and optional styled trim. It then adds
 * columns, gate posts, slab edges, parapets, roof, entrance steps, level marks, dimension rows,
 * grid axes and a title. ElevHit and ElevS0 pick the storey nearest a viewer along a view
 * direction, ElevStoreys loads the storey list, and CutFSteps takes a front-steps spec from a
 * section view and shifts its coordinates into another storey's origin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class KtSection
{
    /// <summary>
    /// Each pan in a storey's Pns is read as [start u, end u, depth]. u is measured along the view
    /// axis and z is elevation, both offset by pzx/pzy. Returns null on success, or a message
    /// string when no storey has any pan, in which case nothing is drawn.
    /// </summary>
    private static string DrawElev(Ctx c, List<EStorey> ts, List<Axis> axes, double pzx, double pzy, string name, double slab, double ground, double parapet, double rx, double ry, double vx, double vy, double len, double depth)
    {
        double scale = c.S;
        double sideGap = 2.5 * scale;
        Func<double, double> fx = u => pzx + u;
        Func<double, double> fy = z => pzy + z;

        double? uMin = null;
        double? uMax = null;
        foreach (var st in ts)
        {
            foreach (var pn in st.D.Pns)
            {
                uMin = uMin.HasValue ? Math.Min(uMin.Value, pn[0]) : pn[0];
                uMax = uMax.HasValue ? Math.Max(uMax.Value, pn[1]) : pn[1];
            }
        }
        // uMin/uMax span the widest pan extent over all storeys and later anchor the side level
        // columns, ground line, dimensions and title.
        if (!uMin.HasValue)
            return "Mặt đứng không thấy tường nào: đường nhìn phải ở NGOÀI nhà, nhìn vào nhà.";

        var levels = new List<double>();
        double top = 0;
        List<double[]> prevPns = null;
        Func<double, double, double[]> pt = (u, z) => new[] { fx(u), fy(z) };
        c.Villa = c.Style && ts.Any(st => st.D.Cols.Count > 0);
        var leftLv = new List<double>();
        var rightLv = new List<double>();
        var dimU = new List<double>();
        var cols = new List<double[]>();

        // The base storey is the first one at or above ground (1 unit tolerance) that has walls,
        // falling back to the first with walls, or index 0. Its edges and openings feed the
        // dimension row, and styled window heads use it as tier 0.
        int baseIdx = ts.FindIndex(t => t.Z0 >= ground - 1 && t.D.Pns.Count > 0);
        if (baseIdx < 0)
            baseIdx = Math.Max(0, ts.FindIndex(t => t.D.Pns.Count > 0));
        // The top index is the last storey with walls, so window heads above the base and below it
        // get tier 1, and those on it get tier 2.
        int topIdx = ts.FindLastIndex(t => t.D.Pns.Count > 0);
        if (topIdx < 0)
            topIdx = ts.Count - 1;

        for (int k = 0; k < ts.Count; k++)
        {
            var st = ts[k];
            var d = st.D;
            double z0 = st.Z0;
            double z1 = st.Z1;
            // The first storey's walls run down to ground, so a raised ground floor has no gap
            // under it.
            double zb = k == 0 ? ground : z0;
            levels.Add(z0);
            // top is overwritten on every pass, so only the last storey sets it: its floor level
            // if it is an empty roof storey above others, otherwise its ceiling.
            top = k == ts.Count - 1 && k > 0 && d.Pns.Count == 0 ? z0 : z1;

            // Vertical wall edges: outer ends, gaps and depth jumps.
            var edges = new List<double>();
            // Pans are assumed to be ordered by u. An edge is added at the first start and the
            // last end, at both sides of a gap over 1 unit, and where depth jumps by more than 30.
            // Example: [0,3000,100] and [3000,5000,400] give edges 0, 3000 and 5000.
            double[] prev = null;
            foreach (var pn in d.Pns)
            {
                if (prev == null)
                {
                    edges.Add(pn[0]);
                }
                else if (pn[0] - prev[1] > 1)
                {
                    edges.Add(prev[1]);
                    edges.Add(pn[0]);
                }
                else if (Math.Abs(pn[2] - prev[2]) > 30)
                {
                    edges.Add(pn[0]);
                }
                prev = pn;
            }
            if (prev != null)
                edges.Add(prev[1]);
            foreach (var u in edges)
                AddL(c, fx(u), fy(zb), fx(u), fy(z1), "KT-TUONG");
            if (k == baseIdx)
                dimU.AddRange(edges);

            // Upper floors combine their own pans with the previous storey's, so the floor line
            // also covers a storey that is wider below. A second line at z0 - slab marks the slab
            // underside.
            foreach (var sp in Span(k == 0 ? d.Pns : d.Pns.Concat(prevPns ?? new List<double[]>()).ToList()))
            {
                AddL(c, fx(sp[0]), fy(z0), fx(sp[1]), fy(z0), "KT-NHIN");
                if (k > 0)
                    AddL(c, fx(sp[0]), fy(z0 - slab), fx(sp[1]), fy(z0 - slab), "KT-NHIN");
            }

            // The "VOM" prefix is set only while the base storey's openings are drawn in styled
            // mode and is cleared right after the loop.
            c.ElevPref = c.Style && k == baseIdx ? "VOM" : null;
            foreach (var op in d.Ops)
            {
                double opBottom = z0 + op.Sill;
                double opTop = opBottom + op.H;
                // An opening whose centre lies left of the building centre feeds the left level
                // column, otherwise the right one. A window sill is recorded only when above 1
                // unit, so door bottoms at floor level add no marks.
                var sideLv = (op.U0 + op.U1) / 2 < (uMin.Value + uMax.Value) / 2 ? leftLv : rightLv;
                if (op.Win && op.Sill > 1)
                    sideLv.Add(opBottom);
                sideLv.Add(opTop);
                if (k == baseIdx)
                {
                    dimU.Add(op.U0);
                    dimU.Add(op.U1);
                }
                var far = new WFar { U0 = op.U0, U1 = op.U1, F0 = op.U0, F1 = op.U1, Win = op.Win, Sill = op.Sill, H = op.H, E = op.E };
                // If OpElev draws nothing, a plain frame is drawn instead: the outer rectangle
                // plus one inset by 50. The inset leaves the bottom edge alone for doors, so the
                // inner frame reaches the floor.
                if (!OpElev(c, far, opBottom, fx, fy, d.Ox, d.Oy, rx, ry))
                {
                    Rect(c, fx(op.U0), fy(opBottom), fx(op.U1), fy(opTop), "KT-CHITIET");
                    Rect(c, fx(op.U0 + 50), fy(opBottom + (op.Win ? 50 : 0)), fx(op.U1 - 50), fy(opTop - 50), "KT-CHITIET");
                }
                if (c.Style && !Kx.Has(op.E, "KT_LOMO") && !TcOwn(op.E))
                {
                    // Styled openings get trim capped 150 below the slab underside. When TcWinHead
                    // places a window head, the surround is skipped.
                    if (op.Win && TcWinHead(c, pt, op.U0, op.U1, opBottom, opTop, z1 - slab - 150, k == baseIdx ? 0 : k < topIdx ? 1 : 2))
                        continue;
                    TcSurround(c, pt, op.U0, op.U1, opBottom, opTop, op.Win, z1 - slab - 150);
                }
            }
            c.ElevPref = null;

            for (int r = 0; r < d.Rails.Count; r++)
            {
                var rail = d.Rails[r];
                // RailE may be shorter than Rails; rails without an entity get null. In styled
                // mode they take the styled path.
                Entity railE = r < d.RailE.Count ? d.RailE[r] : null;
                // Plain mode, or a rail entity whose RailOf kind is not 1, uses ERail. Otherwise a
                // rail block is tried and TcRail is the fallback.
                if (!c.Style || railE is not null && KtElems.RailOf(railE)?.Kind != 1)
                    ERail(c, rail[0], rail[1], z0, fx, fy, railE);
                else if (!TcRailBlk(c, pt, rail[0], rail[1], z0))
                    TcRail(c, pt, rail[0], rail[1], z0);
            }

            // CwP is indexed in step with Cws, so it must have at least as many entries or this
            // throws.
            for (int w = 0; w < d.Cws.Count; w++)
                ECurtain(c, d.Cws[w], z0, d.CwP[w], fx, fy);

            if (c.Style)
            {
                var next = k + 1 < ts.Count ? ts[k + 1].D : null;
                var spans = Span(d.Pns);
                if (k > 0)
                {
                    foreach (var sp in spans)
                        TcBand(c, pt, sp[0], sp[1], z0, slab, true, true);
                }
                foreach (var sp in spans)
                {
                    // Pilaster width is a sixth of the span, capped at 300. A 1200 span gives 200
                    // and a plain pilaster. A 600 span gives 100 and none is drawn. Only spans of
                    // at least 1800 reach 300 and try a column block first.
                    double pilasterW = Math.Min(300, (sp[1] - sp[0]) / 6);
                    foreach (var (eu, dir) in new[] { (sp[0], 1), (sp[1], -1) })
                    {
                        // The capital sits 90 below the slab underside where the storey above has
                        // a pan over this end, and 140 below where it does not.
                        double capZ = next != null && next.Pns.Any(q => q[0] <= eu && eu <= q[1])
                            ? z1 - slab - 90
                            : z1 - slab - 140;
                        if (pilasterW >= 300 && TcColBlk(c, pt, eu, dir, zb, capZ))
                            continue;
                        if (pilasterW >= 150)
                            TcPilaster(c, pt, eu, dir, pilasterW, zb, capZ);
                    }
                }
            }

            // Columns are gathered with their storey index and levels and drawn together after all
            // storeys, so MeCols sees every storey at once.
            foreach (var col in d.Cols)
                cols.Add(new double[] { col[0], col[1], k, z0, z1, col[3] });
            prevPns = d.Pns;
        }

        if (cols.Count > 0)
            MeCols(c, cols, slab, pt);

        // Gate posts beside the entrance steps of a villa.
        if (c.Villa && c.Steps && c.FSteps != null && ts[0].Z0 - ground > 30)
        {
            var d1 = ts[0].D;
            double lux = -ry;
            double luy = rx;
            var su = c.FSteps.Select(q => Dot2(q[0] - d1.Ox, q[1] - d1.Oy, rx, ry)).ToList();
            var sv = c.FSteps.Select(q => Dot2(q[0] - d1.Ox, q[1] - d1.Oy, lux, luy)).ToList();
            double ex = c.FSteps[1][0] - c.FSteps[0][0];
            double ey = c.FSteps[1][1] - c.FSteps[0][1];
            double el = Math.Sqrt(ex * ex + ey * ey);
            double mid = (su.Min() + su.Max()) / 2;
            var pnAt = d1.Pns.FirstOrDefault(q => q[0] <= mid && mid <= q[1]);
            // The steps count as front-facing when their first edge has a u-component over 0.7 of
            // its length, about within 46 degrees of the view axis. They must also stand clear of
            // the wall: there is no pan at their centre, or their nearest v lies less than 10
            // behind that pan's depth.
            if (Math.Abs(Dot2(ex, ey, rx, ry)) > 0.7 * el)
            {
                if (pnAt == null || sv.Min() < pnAt[2] + 10)
                {
                    // One post stands 350 beyond each end of the steps. The lantern is drawn only
                    // if the gate block cannot be placed.
                    foreach (var gu in new[] { su.Min() - 350, su.Max() + 350 })
                    {
                        if (!TcBlock(c, "gate", "Trụ cổng", "Mặt đứng 400 + đèn", new Dictionary<string, double> { { "CHIEU CAO", 1800 } }, pt, gu, ground))
                            TcLantern(c, pt, gu, ground);
                    }
                }
            }
        }

        var roofSts = ts.Select(st => new RSt { Name = st.Name, O = new TorvoLia.RP(st.D.Ox, st.D.Oy), Z0 = st.Z0, Z1 = st.Z1 }).ToList();
        var roofs = RoofRange(c, roofSts, rx, ry, vx, vy, len, depth, true);

        // Slab edges, cornices and parapets where the storey above does not cover.
        for (int k = 0; k < ts.Count; k++)
        {
            var d = ts[k].D;
            double z1 = ts[k].Z1;
            var up = k + 1 < ts.Count ? ts[k + 1].D : null;
            foreach (var pn in d.Pns)
            {
                // A pan's top counts as covered only by upper pans set back no more than 300
                // behind it. Deeper setbacks leave this storey's slab edge and parapet exposed.
                var covered = up != null
                    ? Span(up.Pns.Where(q => q[2] <= pn[2] + 300).ToList())
                    : new List<double[]>();
                // Parapets are interrupted where the storey above has rails and where RoofU
                // reports roof extents for this storey.
                var gaps = (up != null ? Span(up.Rails) : new List<double[]>()).Concat(RoofU(roofs, ts[k].Name)).ToList();
                foreach (var seg in Minus(pn[0], pn[1], covered))
                {
                    AddL(c, fx(seg[0]), fy(z1 - slab), fx(seg[1]), fy(z1 - slab), "KT-NHIN");
                    if (c.Style)
                        TcCornice(c, pt, seg[0], seg[1], z1, slab, Math.Abs(seg[0] - pn[0]) < 1, Math.Abs(seg[1] - pn[1]) < 1);
                    if (parapet > 0)
                    {
                        foreach (var pp in Minus(seg[0], seg[1], gaps))
                        {
                            // The mask is drawn before the parapet rectangle so the parapet hides
                            // anything drawn behind it.
                            Mask(c, fx(pp[0]), fy(z1), fx(pp[1]), fy(z1 + parapet));
                            Rect(c, fx(pp[0]), fy(z1), fx(pp[1]), fy(z1 + parapet), "KT-TUONG");
                            if (c.Style)
                            {
                                TcMRect(c, pt, pp[0] - 40, z1 + parapet - 150, pp[1] + 40, z1 + parapet - 70);
                                TcMRect(c, pt, pp[0] - 80, z1 + parapet - 70, pp[1] + 80, z1 + parapet);
                            }
                            else
                            {
                                AddL(c, fx(pp[0]), fy(z1 + parapet - 60), fx(pp[1]), fy(z1 + parapet - 60), "KT-CHITIET");
                            }
                        }
                    }
                    else
                    {
                        AddL(c, fx(seg[0]), fy(z1), fx(seg[1]), fy(z1), "KT-TUONG");
                    }
                }
            }
        }

        if (roofs.Count > 0)
            c.NRoof += RoofDraw(c, roofSts, rx, ry, vx, vy, len, depth, pzx, pzy, 0);

        // Entrance steps up to the first floor.
        double floor0 = ts[0].Z0;
        var d0 = ts[0].D;
        // Entrance steps need the first floor more than 30 above ground. The step count is at
        // least 1. Example: 450 of height and 3 steps give a rise of 150, with tread lines at
        // floor0 - 150 and floor0 - 300.
        if (c.Steps && c.FSteps != null && floor0 - ground > 30)
        {
            int stepCount = Math.Max(1, c.FStepsN);
            double rise = (floor0 - ground) / stepCount;
            double ux = -ry;
            double uy = rx;
            var su = c.FSteps.Select(q => Dot2(q[0] - d0.Ox, q[1] - d0.Oy, rx, ry)).ToList();
            var sv = c.FSteps.Select(q => Dot2(q[0] - d0.Ox, q[1] - d0.Oy, ux, uy)).ToList();
            double ex = c.FSteps[1][0] - c.FSteps[0][0];
            double ey = c.FSteps[1][1] - c.FSteps[0][1];
            double el = Math.Sqrt(ex * ex + ey * ey);
            if (Math.Abs(Dot2(ex, ey, rx, ry)) > 0.7 * el)
            {
                double mid = (su.Min() + su.Max()) / 2;
                var pnAt = d0.Pns.FirstOrDefault(q => q[0] <= mid && mid <= q[1]);
                // Front-facing steps that clear the wall are drawn as a masked block with tread
                // lines. If they sit behind the wall, nothing is drawn and HasSteps stays unset.
                if (pnAt == null || sv.Min() < pnAt[2] + 10)
                {
                    double s0 = su.Min();
                    double s1 = su.Max();
                    Mask(c, fx(s0), fy(ground), fx(s1), fy(floor0));
                    Rect(c, fx(s0), fy(ground), fx(s1), fy(floor0), "KT-TUONG");
                    for (int t = 1; t < stepCount; t++)
                        AddL(c, fx(s0), fy(floor0 - t * rise), fx(s1), fy(floor0 - t * rise), "KT-NHIN");
                    c.HasSteps = true;
                }
            }
            else
            {
                // Side-on steps take their direction from whether the fourth point lies further
                // along u than the first, so FSteps needs at least four points here.
                Steps(c, su[0], su[3] > su[0] ? 1 : -1, floor0, ground, false, fx, fy);
                c.HasSteps = true;
            }
        }

        // Everything added to Out after this index is annotation.
        c.AnnoAt = c.Out.Count;
        levels.Add(top);
        var lv = new List<double> { ground };
        lv.AddRange(levels);
        lv.AddRange(TopLv(ts[ts.Count - 1].Name, top, parapet, roofs));
        lv.Sort();
        // The sorted levels are walked from the end so RemoveAt does not shift unvisited entries.
        // Levels within 1 unit of their lower neighbour are dropped: 0, 0.5 and 3300 become 0 and
        // 3300.
        for (int t = lv.Count - 1; t > 0; t--)
        {
            if (Math.Abs(lv[t] - lv[t - 1]) < 1)
                lv.RemoveAt(t);
        }

        double reachL = LeftReach(c.Out, fx(uMin.Value), 3 * scale);
        double reachR = RightReach(c.Out, fx(uMax.Value), 3 * scale);
        var vplan = VSidePlan(c, lv, leftLv, rightLv, Math.Min(fx(uMin.Value), reachL + 2 * scale), Math.Max(fx(uMax.Value), reachR - 2 * scale));
        // The double ground line reaches 6 scale units past the walls, or further to meet the
        // outermost level columns.
        double groundX0 = Math.Min(fx(uMin.Value) - 6 * scale, vplan.XlFirst + 2 * scale);
        double groundX1 = Math.Max(fx(uMax.Value) + 6 * scale, vplan.XrFirst - 2 * scale);
        AddL(c, groundX0, fy(ground), groundX1, fy(ground), "KT-TUONG");
        AddL(c, groundX0, fy(ground - 40), groundX1, fy(ground - 40), "KT-TUONG");

        // Horizontal dimension rows.
        var axX = XUniq(axes.Select(a => fx(a.U)));
        var edgeX = XUniq(new[] { uMin.Value, uMax.Value }.Concat(dimU).Select(fx));
        var rows = new List<List<double>>();
        // The edge row is kept only when it has interior points and differs from the axis
        // positions. An overall row is added between the end axes when there are more than two
        // axes, or between the end edges when there is at most one axis. With exactly two axes,
        // the axis row already gives the overall size.
        if (edgeX.Count > 2 && !ListEq(edgeX, axX, 1))
            rows.Add(edgeX);
        if (axX.Count > 1)
            rows.Add(axX);
        if (axX.Count > 2)
            rows.Add(new List<double> { axX[0], axX[axX.Count - 1] });
        else if (axX.Count <= 1 && edgeX.Count > 2)
            rows.Add(new List<double> { edgeX[0], edgeX[edgeX.Count - 1] });

        double bubble = Math.Max(8 * scale, axes.Count > 0 ? axes.Max(a => a.B != null ? a.B.Dist : 0d) : 0d);
        List<KtPlanDim.LaidRow> laid = null;
        // A layout failure is logged to Dbg and the dimension rows are skipped rather than
        // aborting the elevation.
        try
        {
            laid = HRowsLay(c, rows);
        }
        catch (Exception err)
        {
            c.Dbg.Add("mc-hrows: " + err.Message);
        }
        double laidH = laid != null && laid.Count > 0 ? laid.Max(r => r.L) : 0;
        // Axis heads go below the double ground line by the larger of (4 + 7 per row, at least two
        // rows) scale units or the laid rows' height plus 5, then one bubble lower. Example: scale
        // 100, two rows, no laid height and bubble 800 put them 2600 below it.
        double axY = ground - 40 + pzy - Math.Max((4 + 7 * Math.Max(2, rows.Count)) * scale, laidH + 5 * scale) - bubble;

        // Grid axes with their bubbles.
        var stagger = AxStagger(axes.Select(a => fx(a.U)).ToList(), axes.Select(a => a.Name).ToList(), scale);
        for (int t = 0; t < axes.Count; t++)
        {
            var ax = axes[t];
            double rad = ax.B != null ? ax.B.Dist : 8 * scale;
            // The axis line starts at the top of its bubble and runs to 800 above the highest roof
            // or parapet level.
            double headY = axY - stagger[t];
            AddL(c, fx(ax.U), headY + rad, fx(ax.U), fy(TopAx(top, parapet, roofs) + 800), "KT-TRUC");
            if (ax.B != null)
                CopyBubble(c, ax.B, fx(ax.U), headY);
            else if (!string.IsNullOrWhiteSpace(ax.Name))
                c.Out.AddRange(ScriptCmds.AxisHead(c.Doc, fx(ax.U), headY, ax.Name, 5 * scale, 3.5 * scale, 0.6 * scale, 3 * scale));
        }
        // Lowering axY by the largest stagger keeps the title clear of the lowest bubble.
        axY -= stagger.DefaultIfEmpty(0d).Max();

        if (laid != null)
            HRowsMake(c, laid, fy(ground - 40));
        VSideDraw(c, vplan, fy, sideGap);

        // Title and scale.
        string firstAx = axes.Count > 0 ? (axes[0].Name ?? "").Trim() : "";
        string lastAx = axes.Count > 0 ? (axes[axes.Count - 1].Name ?? "").Trim() : "";
        double titleX = fx(uMin.Value);
        double titleY = axY - bubble - 10 * scale;
        // The title is underlined and names the axis range only when there are at least two axes
        // and both end names are non-blank.
        Text(c, titleX, titleY, "%%u" + name + (axes.Count > 1 && firstAx != "" && lastAx != "" ? " TRỤC " + firstAx + "-" + lastAx : ""), 5 * scale, "KT-CHITIET", false);
        Text(c, titleX, titleY - 7 * scale, "TỈ LỆ 1:" + scale.ToString("0", IC), 3 * scale, "KT-CHITIET", false);
        return null;
    }

    /// <summary>
    /// The view is treated as axis-aligned: when |vy| is over 0.5 it runs along y, otherwise along
    /// x. It returns the distance from the viewer to the near face of the storey's box. Example:
    /// looking +y from py = -1000 at Y0 = 0 gives 1000. It returns 0 when the viewer is inside, and
    /// null when the box is off to the side or behind.
    /// </summary>
    private static double? ElevHit(double px, double py, double vx, double vy, TorvoLia.Storey st)
    {
        if (Math.Abs(vy) > 0.5)
        {
            if (!(st.X0 <= px && px <= st.X1))
                return null;
            if (vy > 0)
            {
                if (py < st.Y0)
                    return st.Y0 - py;
                return py <= st.Y1 ? 0d : null;
            }
            if (py > st.Y1)
                return py - st.Y1;
            return py >= st.Y0 ? 0d : null;
        }
        if (!(st.Y0 <= py && py <= st.Y1))
            return null;
        if (vx > 0)
        {
            if (px < st.X0)
                return st.X0 - px;
            return px <= st.X1 ? 0d : null;
        }
        if (px > st.X1)
            return px - st.X1;
        return px >= st.X0 ? 0d : null;
    }

    /// <summary>
    /// The strict comparison keeps the first storey on ties. It returns null when sts is null or no
    /// storey with a region is hit.
    /// </summary>
    public static Tuple<TorvoLia.Storey, double> ElevS0(double mx, double my, double vx, double vy, List<TorvoLia.Storey> sts)
    {
        Tuple<TorvoLia.Storey, double> best = null;
        if (sts != null)
        {
            foreach (var st in sts)
            {
                if (!st.HasRegion)
                    continue;
                double? hit = ElevHit(mx, my, vx, vy, st);
                if (hit.HasValue && (best == null || hit.Value < best.Item2))
                    best = Tuple.Create(st, hit.Value);
            }
        }
        return best;
    }

    public static List<TorvoLia.Storey> ElevStoreys(CadDocument doc)
    {
        // Any failure while loading or reading storeys yields an empty list, so callers only need
        // to handle "no storeys".
        try
        {
            return TorvoLia.Storeys.Get(KcCad.Load(doc, null));
        }
        catch
        {
            return new List<TorvoLia.Storey>();
        }
    }

    /// <summary>
    /// Only section views of kind "MCAT" are scanned. A view whose input fails to parse, or that
    /// lacks "frontsteps", is ignored.
    /// </summary>
    private static string CutFSteps(CadDocument doc, List<TorvoLia.Storey> sts, TorvoLia.Storey s0)
    {
        string spec = null;
        TorvoLia.Storey specStorey = null;
        bool located = false;
        Func<double, double, TorvoLia.Storey> storeyAt = (x, y) =>
            sts?.FirstOrDefault(t => t.HasRegion && t.X0 <= x && x <= t.X1 && t.Y0 <= y && y <= t.Y1);

        foreach (var view in KtStair.All(doc))
        {
            if (view.Kind != "MCAT")
                continue;
            In input;
            try
            {
                input = Parse(view.Input);
            }
            catch
            {
                input = null;
            }
            string steps = input?.S("frontsteps");
            if (steps == null)
                continue;
            // The midpoint of the view line is tried first, as Build does, then the start point, so
            // a start lying in a neighbouring storey's region does not pick that storey.
            var st = storeyAt((input.P1[0] + input.P2[0]) / 2, (input.P1[1] + input.P2[1]) / 2)
                ?? storeyAt(input.P1[0], input.P1[1]);
            // A spec from a view that lies in a storey replaces any earlier one. An unlocated spec
            // is taken only while nothing located has been found, so the last located view wins.
            if (st is not null || !located)
            {
                spec = steps;
                specStorey = st;
                located = st is not null;
            }
        }
        if (spec == null)
            return null;

        var nums = spec.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => double.TryParse(t, NumberStyles.Float, IC, out var u) ? u : (double?)null)
            .ToList();
        // The spec must be exactly nine numbers, or null is returned.
        if (nums.Count != 9 || nums.Any(x => !x.HasValue))
            return null;

        // The offset moves coordinates from the spec's storey origin, or the first storey with a
        // region, to s0's origin. It is zero if either is missing.
        var source = specStorey ?? sts?.FirstOrDefault(t => t.HasRegion);
        double dx = source is not null && s0 is not null ? s0.Ox - source.Ox : 0;
        double dy = source is not null && s0 is not null ? s0.Oy - source.Oy : 0;
        var parts = new List<string>();
        for (int p = 0; p < 9; p++)
        {
            // Even positions shift by dx and odd ones by dy, giving four shifted points; the ninth
            // value is truncated to an integer. Example: source Ox 0, s0 Ox 5000 turns an x of
            // 1200 into "6200.0".
            parts.Add(p == 8
                ? ((int)nums[p].Value).ToString(IC)
                : (nums[p].Value + (p % 2 == 0 ? dx : dy)).ToString("0.0", IC));
        }
        return string.Join(" ", parts);
    }
}
