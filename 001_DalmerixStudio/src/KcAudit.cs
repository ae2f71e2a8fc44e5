/*
 * Audits a CAD document against a project and returns findings sorted by level, where Text counts
 * level 0 as errors, 1 as warnings and 2 as notes. Run first walks every entity once, collecting
 * resolved item blocks, reference-block points and detail-drawing records keyed by item id. Later
 * checks reuse these collections: duplicate names, stale or missing details, calculation warnings,
 * beam supports, slab edges, footing necks against columns, and blocks outside storey regions.
 * Text turns the sorted list into a printable summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.XData;
using TorvoLia;

namespace Dalmerix.Studio
{
    // Rà lỗi hồ sơ: block không thuộc cấu kiện nào, tên cấu kiện trùng, chi tiết đã vẽ cũ hoặc chưa vẽ, cảnh báo tính toán,
    // gối dầm không có cột/dầm đỡ, cạnh ô sàn không có dầm, cổ móng lệch với cột phía trên, cấu kiện nằm ngoài mọi vùng tầng.
    public static class KcAudit
    {
        /// <summary>
        /// One placed block instance: the item it resolved to, the suffix returned with it, its
        /// insertion point and its rotation.
        /// </summary>
        private sealed class Pl
        {
            public Mong It; public string Suffix; public double X, Y; public double Rot;
        }

        /// <summary>
        /// Plain Euclidean distance; callers treat points closer than 60 as coinciding.
        /// </summary>
        private static double Dist(double x0, double y0, double x1, double y1) => Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));

        public static List<Finding> Run(ACadSharp.CadDocument doc, Project prj)
        {
            var findings = new List<Finding>();
            // A null x marks a finding with no location: Has is false and X and Y fall back to 0.
            Action<int, string, double?, double?> add = (lv, t, x, y) => findings.Add(new Finding { Level = lv, Text = t, Has = x.HasValue, X = x ?? 0, Y = y ?? 0 });

            // Only storeys that have a region are kept, for both the footing offset and the
            // outside-region check.
            var sts = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
            var placed = new List<Pl>();
            // Item id mapped to the stamp and the x, y position read from the detail's extended
            // data.
            var drawn = new Dictionary<string, Tuple<string, double, double>>();
            var refCen = new List<double[]>();
            foreach (ACadSharp.Entities.Entity e in doc.Entities)
            {
                if (e is Insert ins && ins.Block != null)
                {
                    var bn = ins.Block.Name;
                    // Reference blocks only record their insertion point; the footing check treats
                    // these points as standing in for a column above.
                    if (bn.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase)) { refCen.Add(new[] { ins.InsertPoint.X, ins.InsertPoint.Y }); continue; }
                    if (bn.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase) && !bn.StartsWith("DALMERIX_KYHIEU", StringComparison.OrdinalIgnoreCase))
                    {
                        string suf;
                        var pit = Cmds.ItemOfBlock(prj, bn, out suf);
                        // A DALMERIX_DN_ block that matches no item is skipped without a finding.
                        // Any other unmatched DALMERIX_ block is reported as orphaned.
                        if (pit != null || !bn.StartsWith("DALMERIX_DN_", StringComparison.OrdinalIgnoreCase))
                        {
                            if (pit == null) add(1, "Block " + bn + " không thuộc cấu kiện nào (cấu kiện đã xóa hay đổi tên?) — xóa block hoặc tạo lại cấu kiện.", ins.InsertPoint.X, ins.InsertPoint.Y);
                            else placed.Add(new Pl { It = pit, Suffix = suf, X = ins.InsertPoint.X, Y = ins.InsertPoint.Y, Rot = ins.Rotation });
                        }
                    }
                }
                // Extended data is read from every entity, not only from inserts.
                foreach (var kv in e.ExtendedData)
                {
                    if (kv.Key.Name != "VNM_CT") continue;
                    var recs = kv.Value.Records;
                    // A usable record has a string id at index 0 and reals x, y at indexes 2 and
                    // 3; records of any other shape are ignored.
                    if (recs.Count < 4 || !(recs[0] is ExtendedDataString id) || !(recs[2] is ExtendedDataReal rx) || !(recs[3] is ExtendedDataReal ry)) continue;
                    string stamp = recs.Count > 5 && recs[5] is ExtendedDataString sh ? sh.Value : null;
                    // When several entities carry the same id, the first one met is kept.
                    if (!drawn.ContainsKey(id.Value)) drawn[id.Value] = new Tuple<string, double, double>(stamp, rx.Value, ry.Value);
                }
            }

            // Names are compared case-insensitively, and each duplicated group yields one
            // unlocated error listing the types involved.
            foreach (var g in prj.Items.GroupBy(i => i.Name.ToUpperInvariant()).Where(g => g.Count() > 1))
                add(0, "Tên cấu kiện trùng: " + g.First().Name + " (" + string.Join(", ", g.Select(i => Defs.Label[i.Type].ToLower())) + ") — số lượng, Excel sẽ lẫn nhau.", null, null);
            foreach (Mong it in prj.Items)
            {
                var at = placed.Any(p => ReferenceEquals(p.It, it));
                string cap = Defs.Label[it.Type] + " " + it.Name;
                // A drawn item is stale when its stored stamp differs from the current Cmds.Stamp;
                // a missing stamp is never reported. An item that is neither drawn nor placed gets
                // no finding here.
                if (drawn.TryGetValue(it.Id, out var dr))
                {
                    if (dr.Item1 != null && dr.Item1 != Cmds.Stamp(prj, it)) add(0, cap + ": chi tiết đã vẽ cũ hơn thông số hiện tại — vẽ lại chi tiết.", dr.Item2, dr.Item3);
                }
                else if (at)
                {
                    var p = placed.First(q => ReferenceEquals(q.It, it)); add(2, cap + ": đã đặt trên mặt bằng nhưng chưa vẽ chi tiết.", p.X, p.Y);
                }
            }

            foreach (Mong it in prj.Items)
            {
                List<string> w;
                // The two using scopes wrap only the Warnings call, so the modes chosen for this
                // item's type end before the next item is processed.
                using (Ctx.BodyMode(Defs.IsBody(it.Type)))
                using (Ctx.Mode(Defs.UsesD(it.Type)))
                {
                    w = Calc.Warnings(it);
                }
                // Warnings point at the item's first placement, or carry no location if it was
                // never placed.
                var q = placed.FirstOrDefault(p => ReferenceEquals(p.It, it));
                foreach (var m in w) add(1, Defs.Label[it.Type] + " " + it.Name + ": " + m, q?.X, q?.Y);
            }

            // Beam bodies are built from the placements counted here, with Ctx.Mode(true) active
            // around the join.
            KcCad.CountPlacements(doc, prj, out var cnt, out var placedB, null);
            List<BeamBody> bodies;
            using (Ctx.Mode(true))
            {
                bodies = BeamJoin.Bodies(prj, placedB);
            }
            var cols = KcCad.PlanColumns(doc);
            // Column outlines are matched with a tolerance of 60, which InPoly applies as an
            // expanded bounding box.
            Func<double, double, bool> inCol = (x, y) => cols.Any(pg => InPoly(pg, x, y, 60));
            if (bodies.Count > 0 && cols.Count > 0)
            {
                // Mỗi gối của dầm (trừ đầu công-xôn) phải nằm trong một cột hoặc trong một dầm cắt ngang.
                foreach (var b in bodies)
                {
                    var G = b.G;
                    var Ax0 = G.Ax;
                    for (int ai = 0; ai < Ax0.Length; ai++)
                    {
                        // The end supports of a cantilevered side are skipped, since a free end
                        // needs no support.
                        if (ai == 0 && G.CantL) continue;
                        if (ai == Ax0.Length - 1 && G.CantR) continue;
                        b.World(Ax0[ai], 0, out var px, out var py);
                        if (inCol(px, py)) continue;
                        // A beam counts as support only if the cross product of the two directions
                        // exceeds 0.5 (for unit directions, more than 30° apart), so a collinear
                        // continuing beam does not support this one.
                        if (bodies.Any(o2 => o2 != b && Math.Abs(o2.ux * b.uy - o2.uy * b.ux) > 0.5 && o2.Inside(px, py))) continue;
                        add(0, "Dầm " + b.It.Name + ": gối thứ " + (ai + 1) + " không có cột hay dầm đỡ.", px, py);
                    }
                }
            }

            if (bodies.Count > 0)
            {
                foreach (var p in placedB.Where(q => q.Panel))
                {
                    // Local frame of the panel: axis (c, s) along its length, normal (-s, c); h
                    // and w are half the length and half the width.
                    var c = Math.Cos(p.Rot); var s = Math.Sin(p.Rot);
                    double nxx = -s, nxy = c; var h = p.L / 2; var w = p.W / 2;
                    var sides = new List<string>();
                    // Bottom and top edges lie at ∓w and are sampled along the length; left and
                    // right edges lie at ∓h and are sampled along the width.
                    var sdefs = new[] { (n: "dưới", a: 0.0, b: -w, trans: true), (n: "trên", a: 0.0, b: w, trans: true), (n: "trái", a: -h, b: 0.0, trans: false), (n: "phải", a: h, b: 0.0, trans: false) };
                    foreach (var sd in sdefs)
                    {
                        int hits = 0;
                        // Three samples per edge at -0.3, 0 and 0.3 of its span; with L = 6000 the
                        // bottom edge is tested at x = -1800, 0 and 1800. An edge is reported when
                        // fewer than two samples fall inside any beam body.
                        foreach (var t in new[] { -0.3, 0.0, 0.3 })
                        {
                            double ax = sd.trans ? t * p.L : sd.a, ay = sd.trans ? sd.b : t * p.W;
                            double wx = p.X + ax * c + ay * nxx, wy = p.Y + ax * s + ay * nxy;
                            if (bodies.Any(bb => bb.Inside(wx, wy))) hits++;
                        }
                        if (hits < 2) sides.Add(sd.n);
                    }
                    if (sides.Count > 0) add(1, "Ô sàn " + p.Name + " (" + Calc.I(p.L) + "x" + Calc.I(p.W) + "): cạnh " + string.Join(", ", sides) + " không có dầm đỡ.", p.X, p.Y);
                }
            }

            var cots = placed.Where(p => p.It.Type == "cot").ToList();
            if (cots.Count > 0)
            {
                foreach (var p in placed.Where(q => q.It.Type == "don" || q.It.Type == "coc"))
                {
                    var wx = p.X; var wy = p.Y;
                    var st = Storeys.At(sts, p.X, p.Y);
                    // The footing point is moved into the next storey's region by the difference
                    // of the two storey origins, so the column on the storey above can be found;
                    // footings on the last storey or outside every region keep their own point.
                    if (st != null) { int idx = sts.IndexOf(st); if (idx + 1 < sts.Count) { wx = p.X - st.Ox + sts[idx + 1].Ox; wy = p.Y - st.Oy + sts[idx + 1].Oy; } }
                    var col = cots.FirstOrDefault(q => Dist(q.X, q.Y, wx, wy) < 60);
                    if (col == null)
                    {
                        // A nearby reference block suppresses the note.
                        if (!refCen.Any(r => Dist(r[0], r[1], wx, wy) < 60)) add(2, "Móng " + p.It.Name + ": chưa có cột đặt phía trên (lệnh DCOT).", p.X, p.Y);
                        continue;
                    }
                    var pp = p.It.P; var pc = col.It.P;
                    // When the relative rotation has |sin| above 0.7, roughly between 45° and
                    // 135°, the column's b and h are swapped before comparing.
                    bool sw2 = Math.Abs(Math.Sin(col.Rot - p.Rot)) > 0.7;
                    double cB = sw2 ? pc["h"] : pc["b"], cH = sw2 ? pc["b"] : pc["h"];
                    // A tolerance of 0.5 applies: a neck of 300 passes against a column of 300.4
                    // but fails against 301.
                    if (pp["bc"] + 0.5 < cB || pp["hc"] + 0.5 < cH) add(0, "Cổ móng " + p.It.Name + " (" + Calc.I(pp["bc"]) + "x" + Calc.I(pp["hc"]) + ") nhỏ hơn cột " + col.It.Name + " (" + Calc.I(cB) + "x" + Calc.I(cH) + ").", p.X, p.Y);
                    int sB = (int)(sw2 ? pc["nH"] : pc["nB"]), sH = (int)(sw2 ? pc["nB"] : pc["nH"]);
                    // Bar counts are compared after truncation to int, and bar diameters with a
                    // tolerance of 0.1.
                    if ((int)pp["nX"] != sB || (int)pp["nY"] != sH || Math.Abs(pp["dc"] - pc["dM"]) > 0.1)
                        add(1, "Thép chờ cổ móng " + p.It.Name + " (" + Calc.I(pp["nX"]) + "x" + Calc.I(pp["nY"]) + " thanh Ø" + Calc.I(pp["dc"]) + ") khác thép cột " + col.It.Name + " (" + sB + "x" + sH + " thanh Ø" + Calc.I(pc["dM"]) + ").", p.X, p.Y);
                }
            }

            if (sts.Count > 0)
            {
                var out2 = placed.Where(p => Storeys.At(sts, p.X, p.Y) == null).ToList();
                // At most eight distinct names are listed, and the finding is located at the first
                // block found outside.
                if (out2.Count > 0) add(2, out2.Count + " block cấu kiện nằm ngoài các vùng mặt bằng tầng (thống kê theo tầng sẽ chỉ có trong phần toàn công trình): " + string.Join(", ", out2.Select(p => p.It.Name).Distinct().Take(8)) + ".", out2[0].X, out2[0].Y);
            }

            // OrderBy is stable, so findings of equal level keep the order in which they were
            // added.
            return findings.OrderBy(f => f.Level).ToList();
        }

        // Điểm nằm trong đa giác; với đa giác bốn đỉnh và tol > 0 thì chấp nhận cả khung bao nới rộng thêm tol.
        private static bool InPoly(List<double[]> pg, double x, double y, double tol)
        {
            // Bounding-box rejection, widened by tol on every side.
            double xmin = pg.Min(p => p[0]) - tol, xmax = pg.Max(p => p[0]) + tol, ymin = pg.Min(p => p[1]) - tol, ymax = pg.Max(p => p[1]) + tol;
            if (x < xmin || x > xmax || y < ymin || y > ymax) return false;
            bool inside = false; int j = pg.Count - 1;
            for (int i = 0; i < pg.Count; j = i++)
            {
                var pi = pg[i]; var pj = pg[j];
                // Even-odd ray casting: each edge crossed by a horizontal ray to the right of the
                // point toggles inside.
                if (((pi[1] > y) != (pj[1] > y)) && x < (pj[0] - pi[0]) * (y - pi[1]) / (pj[1] - pi[1]) + pi[0]) inside = !inside;
            }
            return inside || (tol > 0 && x >= xmin && x <= xmax && y >= ymin && y <= ymax && pg.Count == 4);
        }

        /// <summary>
        /// A header with the count for each level, then one indented line per finding, with rounded
        /// coordinates only when it has a location.
        /// </summary>
        public static string Text(List<Finding> list) => "Rà lỗi hồ sơ: " + list.Count(f => f.Level == 0) + " lỗi, " + list.Count(f => f.Level == 1) + " cảnh báo, " + list.Count(f => f.Level == 2) + " lưu ý\n"
            + string.Join("\n", list.Select(f => "  [" + Finding.Names[f.Level] + "] " + f.Text + (f.Has ? "  (" + Calc.I(f.X) + ", " + Calc.I(f.Y) + ")" : "")));
    }
}
