// ============================================================
// EN: Headless proof that the master plan generator works on a plot that is
//     not a rectangle, with bearing walls built along its edges.
// VI: Bằng chứng không giao diện rằng bộ sinh mặt bằng chạy được trên lô không
//     phải hình chữ nhật, với tường bao bám cạnh lô.
// ============================================================
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

internal static class HeadlessMbtdLot
{
    private static readonly System.Globalization.CultureInfo CI =
        System.Globalization.CultureInfo.InvariantCulture;

    // EN: Straight distance from (x, y) to the nearest edge of the polygon.
    // VI: Khoảng cách thẳng từ (x, y) đến cạnh gần nhất của đa giác.
    private static double Dist(System.Collections.Generic.List<double[]> P, double x, double y)
    {
        double best = double.MaxValue;
        int n = P.Count;
        for (int i = 0; i < n; i++)
        {
            // The modulo closes the ring, so the last vertex pairs with the first.
            double[] a = P[i], b = P[(i + 1) % n];
            double dx = b[0] - a[0], dy = b[1] - a[1], len2 = dx * dx + dy * dy;
            // t is the projection of the point onto the segment, clamped to 0..1 so the nearest
            // point stays on the segment; a zero-length edge falls back to its start vertex.
            double t = len2 > 0 ? System.Math.Max(0, System.Math.Min(1,
                ((x - a[0]) * dx + (y - a[1]) * dy) / len2)) : 0;
            best = System.Math.Min(best,
                System.Math.Sqrt(System.Math.Pow(x - a[0] - t * dx, 2) + System.Math.Pow(y - a[1] - t * dy, 2)));
        }
        return best;
    }

    // EN: Runs every check; appends a verdict per line to log. Returns the count
    //     of failures. Always restores PlanState.HasLot/LotPoly.
    // VI: Chạy mọi kiểm tra, ghi kết quả từng dòng vào log; trả số lỗi. Luôn
    //     khôi phục PlanState.HasLot/LotPoly.
    public static int Run(string dir, System.Text.StringBuilder log)
    {
        System.IO.Directory.CreateDirectory(dir);
        int bad = 0;
        System.Action<bool, string> Chk = (cond, msg) =>
        {
            log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + msg);
            if (!cond) bad++;
        };
        System.Func<double, string> N = v => v.ToString("0.###", CI);

        // EN: 1. PlanLot geometry: an L shaped plot is valid and not convex, and
        //        ClipAny against it is exact.
        // VI: 1. Hình học PlanLot: lô chữ L hợp lệ, không lồi, và ClipAny cho
        //        kết quả đúng diện tích.
        var L = new System.Collections.Generic.List<double[]>
        {
            new double[] { 0, 0 }, new double[] { 8000, 0 }, new double[] { 8000, 10000 },
            new double[] { 5000, 10000 }, new double[] { 5000, 15000 }, new double[] { 0, 15000 },
        };
        try
        {
            // The L is the 8000 x 15000 frame less a 3000 x 5000 notch at the top right: 120e6 −
            // 15e6 = 105e6 mm².
            Chk(TorvoLia.PlanLot.Usable(L) && !TorvoLia.PlanLot.Convex(L)
                && System.Math.Abs(TorvoLia.PlanLot.Area(L) - 105e6) < 1.0,
                "lô chữ L: đa giác đơn, lõm, diện tích " + N(TorvoLia.PlanLot.Area(L) / 1e6) + " m²");

            var selfX = new System.Collections.Generic.List<double[]>
            {
                new double[] { 0, 0 }, new double[] { 8000, 15000 },
                new double[] { 8000, 0 }, new double[] { 0, 15000 },
            };
            Chk(!TorvoLia.PlanLot.Usable(selfX), "lô tự cắt (hình nơ) bị từ chối");

            // Point 5030 is 30 mm beyond the notch edge at x 5000, so the 50 mm tolerance accepts
            // it while 5100 is rejected.
            Chk(TorvoLia.PlanLot.Inside(L, 2000, 12000, 0)
                && !TorvoLia.PlanLot.Inside(L, 6500, 12500, 0)
                && TorvoLia.PlanLot.Inside(L, 5030, 12000, 50)
                && !TorvoLia.PlanLot.Inside(L, 5100, 12000, 50),
                "điểm trong: nhánh đứng " + TorvoLia.PlanLot.Inside(L, 2000, 12000, 0)
                + ", phần khoét " + TorvoLia.PlanLot.Inside(L, 6500, 12500, 0) + " (sai = đúng), "
                + "sát cạnh khoét 30 mm dung sai 50 " + TorvoLia.PlanLot.Inside(L, 5030, 12000, 50)
                + ", 100 mm " + TorvoLia.PlanLot.Inside(L, 5100, 12000, 50));

            // EN: a window straddling the inner corner is clipped to the plot's area.
            // VI: Cửa sổ vắt qua góc trong bị cắt theo diện tích phần lô của nó.
            var win = TorvoLia.PlanLot.ClipAny(TorvoLia.PlanLot.Rect(3000, 8000, 7000, 12000), L);
            // The window 3000..7000 x 8000..12000 loses the 2000 x 2000 square above z 10000 and
            // right of x 5000: 16 − 4 = 12 m².
            Chk(System.Math.Abs(TorvoLia.PlanLot.Area(win) - 12e6) < 1.0,
                "chữ nhật 4 × 4 m vắt qua góc lõm ∩ lô = "
                + N(TorvoLia.PlanLot.Area(win) / 1e6) + " m² (16 − 2 × 2 = 12)");

            // EN: a concave sub-room clipped to the plot keeps the expected area
            //     and stays inside the plot.
            // VI: Phòng con lõm bị cắt theo lô giữ đúng diện tích và vẫn trong lô.
            var lph = new System.Collections.Generic.List<double[]>
            {
                new double[] { 3000, 8000 }, new double[] { 7000, 8000 },
                new double[] { 7000, 12000 }, new double[] { 4000, 12000 },
                new double[] { 4000, 9000 }, new double[] { 3000, 9000 },
            };
            var cut = TorvoLia.PlanLot.ClipAny(lph, L);
            bool cutIn = System.Linq.Enumerable.All(cut, v => TorvoLia.PlanLot.Inside(L, v[0], v[1], 1));
            // The L-shaped room is 16 m² less its 1000 x 3000 notch = 13; the plot cut removes
            // another 2 x 2 = 4, leaving 9 m².
            Chk(System.Math.Abs(TorvoLia.PlanLot.Area(cut) - 9e6) < 1.0 && cutIn,
                "phòng chữ L vắt qua phần khoét ∩ lô chữ L = " + N(TorvoLia.PlanLot.Area(cut) / 1e6)
                + " m² (13 − 2 × 2 = 9), đỉnh trong lô " + cutIn);

            // EN: a concave sub-room that straddles the plot's own inner corner is
            //     clipped against that corner too.
            // VI: Phòng con lõm vắt qua chính góc trong của lô cũng bị cắt theo góc
            //     đó.
            var inOver = new System.Collections.Generic.List<double[]>
            {
                new double[] { 2000, 8000 }, new double[] { 7000, 8000 },
                new double[] { 7000, 13000 }, new double[] { 4000, 13000 },
                new double[] { 4000, 11000 }, new double[] { 2000, 11000 },
            };
            var overCut = TorvoLia.PlanLot.ClipAny(inOver, L);
            // At least four vertices are required so a degenerate clip cannot pass on area alone.
            bool overIn = overCut.Count >= 4 && System.Linq.Enumerable.All(overCut,
                v => TorvoLia.PlanLot.Inside(L, v[0], v[1], 1));
            // 5000 x 5000 = 25, less the room's own 2000 x 2000 notch = 4 at the top left, less
            // the 3000 x 2000 part lying in the plot notch = 6, giving 15 m².
            Chk(overIn && System.Math.Abs(TorvoLia.PlanLot.Area(overCut) - 15e6) < 1.0,
                "phòng chữ L vắt qua góc lõm ∩ lô = " + N(TorvoLia.PlanLot.Area(overCut) / 1e6)
                + " m² (25 − 4 − 6 = 15), " + overCut.Count + " đỉnh, "
                + (overIn ? "mọi đỉnh trong lô" : "CÓ ĐỈNH TRONG PHẦN KHOÉT"));

            // EN: the thu-thành-vào safe area is still one polygon, 220 mm inside.
            // VI: Vùng an toàn thu-thành-vào vẫn là một đa giác, vào trong 220 mm.
            var inset = TorvoLia.PlanLot.Inset(L, 220);
            // Worked by hand: 7560 x 14560 = 110,073,600 minus the inset notch 3000 x 5000 =
            // 15,000,000 gives 95,073,600 mm².
            double insetTarget = 95_073_600;
            Chk(System.Math.Abs(TorvoLia.PlanLot.Area(inset) - insetTarget) < 1.0
                && inset.Count == 6,
                "lô thu vào 220: " + inset.Count + " đỉnh, "
                + N(TorvoLia.PlanLot.Area(inset) / 1e6) + " m² (tay " + N(insetTarget / 1e6) + ")");

            // EN: only the two plot edges not on the 8000 x 15000 frame are inner.
            // VI: Chỉ hai cạnh lô không nằm trên khung 8000 × 15000 là cạnh trong.
            var inner = TorvoLia.PlanLot.InnerEdges(L, 8000, 15000);
            Chk(inner.Count == 2, "cạnh không nằm trên khung bao (cạnh khoét, cần tường bao): "
                + inner.Count);

            // EN: 2-3. One real option on the real L plan: every wall lies on the
            //        plot, and perimeter walls run along both cutout edges.
            // VI: 2-3. Một phương án thật trên mặt bằng chữ L: mọi tường nằm trên lô,
            //        và tường bao chạy dọc cả hai cạnh khoét.
            TorvoLia.PlanState.Load();
            // Clearing edit state makes the regeneration produce fresh options instead of reusing
            // an edited plan.
            TorvoLia.PlanState.Editing = false;
            TorvoLia.PlanState.Edit = null;
            TorvoLia.PlanState.EditPlan = null;
            TorvoLia.PlanState.Opt = TorvoLia.PgOpt.Parse(
                "W=8000;D=15000;Front=0;Rear=0;H1=3600;Hn=3300;Stair=1;Lift=0;Well=0;Party=1;"
                + "Feng=0;To=220;Ti=110;Sk=0;Rf=0;L1=khach,bep,pn:0,wc:1,xe:0;L2=khepkin,pn:2,wc:2;L3=khepkin,pn:2,wc:2",
                TorvoLia.PgOpt.Typical(3, true));
            TorvoLia.PlanState.HasLot = true;
            TorvoLia.PlanState.Ox = 0; TorvoLia.PlanState.Oy = 0;
            TorvoLia.PlanState.Ux = 1; TorvoLia.PlanState.Uy = 0;
            // LotPoly is set only for a simple, non-rectangular plot; for a rectangle it stays
            // null so the ordinary path is used.
            TorvoLia.PlanState.LotPoly = TorvoLia.PlanLot.Usable(L)
                && !TorvoLia.PlanLot.IsRect(L, 8000, 15000, 50) ? L : null;
            // Turning off furniture, dimensions and other overlays keeps the data reply and
            // drawing limited to walls, rooms and labels.
            foreach (var fl in new[] { "furn", "dim", "axes", "cut", "elev", "steps" })
                TorvoLia.PlanState.SetFlag(fl, false);
            TorvoLia.PlanState.SetFlag("label", true);
            TorvoLia.PlanState.RegenerateNow();
            // LotSort reorders the options before the first one is taken, which the stair and WC
            // check below relies on.
            TorvoLia.PlanState.Plans = TorvoLia.PlanState.LotSort(TorvoLia.PlanState.Plans);
            TorvoLia.PlanState.Index = 0;
            var p = TorvoLia.PlanState.Current;
            Chk(p != null && TorvoLia.PlanState.LotPoly != null,
                "phương án trên lô lõm: "
                + (p == null ? TorvoLia.PlanState.Why
                   : TorvoLia.PlanState.Plans.Count + " — " + p.Summary));
            // Without a plan the remaining checks would dereference null, so the count so far is
            // returned; finally still restores PlanState.
            if (p == null) return bad;

            // All four corners of every stair and toilet cell must fall within 50 mm of the plot.
            bool thInside = System.Linq.Enumerable.All(p.Floors, f =>
                System.Linq.Enumerable.All(System.Linq.Enumerable.Where(f.Cells,
                    c => c.Kind == "THANG" || c.Kind == "WC" || c.Kind == "WCR"),
                    c => TorvoLia.PlanLot.Inside(L, c.X0, c.Y0, 50)
                      && TorvoLia.PlanLot.Inside(L, c.X1, c.Y0, 50)
                      && TorvoLia.PlanLot.Inside(L, c.X1, c.Y1, 50)
                      && TorvoLia.PlanLot.Inside(L, c.X0, c.Y1, 50)));
            Chk(thInside, "thang / WC của phương án đầu nằm trong lô (LotSort)");

            // Inset by 220, matching the To=220 outer wall thickness in the options.
            var lotIn = TorvoLia.PlanLot.Inset(L, 220);
            var refFar = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.List<double[]>>>();
            TorvoLia.PlanState.LotPoly = null;
            // Reference pass with LotPoly cleared, so rooms are generated as on the full
            // rectangle; LotPoly is set back to L right after, and the finally block clears it
            // again if this throws.
            foreach (System.Collections.Generic.List<object> fr in KtSection.ReadSexp(TorvoLia.MbtdCmds.DataStr(new System.Collections.Generic.List<double> { 0, 0 }))
                               as System.Collections.Generic.List<object>)
            {
                // Each floor is laid out side by side along x; subtracting its start minus half
                // the frame width brings vertices back to plot coordinates, so a floor with start
                // 4000 and W 8000 gets an offset of 0.
                double z0 = System.Convert.ToDouble(((System.Collections.Generic.List<object>)fr[1])[0], CI) - p.W / 2.0;
                foreach (var rm in (System.Collections.Generic.List<object>)fr[6])
                {
                    var rl = (System.Collections.Generic.List<object>)rm;
                    var rp = System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.OfType<System.Collections.Generic.List<object>>(rl));
                    if (rp == null) continue;
                    var gv = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(rp,
                        v => System.Convert.ToDouble(v, CI)));
                    var g = new System.Collections.Generic.List<double[]>();
                    // Coordinates arrive flat as x, y pairs; a trailing odd value is dropped by
                    // the q + 1 bound.
                    for (int q = 0; q + 1 < gv.Count; q += 2)
                        g.Add(new[] { gv[q] - z0, gv[q + 1] });
                    // Key is floor id plus room name, so the clipped pass can look up the same
                    // room from the rectangle pass; rooms sharing a name (two "WC riêng") are all kept.
                    string rk = System.Convert.ToString(fr[2], CI) + "|" + System.Convert.ToString(rl[1]);
                    if (!refFar.ContainsKey(rk)) refFar[rk] = new System.Collections.Generic.List<System.Collections.Generic.List<double[]>>();
                    refFar[rk].Add(g);
                }
            }
            TorvoLia.PlanState.LotPoly = L;

            var js = TorvoLia.MbtdCmds.DataStr(new System.Collections.Generic.List<double> { 0d, 0d });
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "mbtdlot_data.txt"), js,
                new System.Text.UTF8Encoding(false));
            var reply = KtSection.ReadSexp(js) as System.Collections.Generic.List<object>;
            int nW = 0, wFar = 0, nParty = 0, nR = 0, nRFar = 0, nRSplit = 0;
            double wMax = 0;
            var chamfers = new System.Collections.Generic.List<string>();
            foreach (System.Collections.Generic.List<object> fr in reply)
            {
                var fw = System.Convert.ToDouble(((System.Collections.Generic.List<object>)fr[1])[0], CI) - p.W / 2.0;
                System.Func<System.Collections.Generic.List<object>, System.Collections.Generic.List<double[]>> verts =
                    line =>
                    {
                        var vg = new System.Collections.Generic.List<double[]>();
                        var vs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(line, v => System.Convert.ToDouble(v, CI)));
                        for (int q = 0; q + 1 < vs.Count; q += 2)
                            vg.Add(new[] { vs[q] - fw, vs[q + 1] });
                        return vg;
                    };
                foreach (var wi in (System.Collections.Generic.List<object>)fr[5])
                {
                    var poly = verts((System.Collections.Generic.List<object>)((System.Collections.Generic.List<object>)wi)[0]);
                    nW++;
                    // Vertices inside the plot within 1 mm count as zero; others count their
                    // distance to the nearest plot edge, so wMax reports the worst overshoot in
                    // millimetres.
                    double far = System.Linq.Enumerable.Max(poly, v =>
                        TorvoLia.PlanLot.Inside(L, v[0], v[1], 1) ? 0.0 : Dist(L, v[0], v[1]));
                    wMax = System.Math.Max(wMax, far);
                    // A wall is counted as outside only past 1 mm, to tolerate rounding in the
                    // returned text.
                    if (far > 1) wFar++;
                    // EN: a party wall sits at z 10000 or x 5000, along a cutout edge.
                    // VI: Tường bao đứng ở z 10000 hoặc x 5000, dọc cạnh khoét.
                    double mx = System.Linq.Enumerable.Average(poly, v => v[0]);
                    double mz = System.Linq.Enumerable.Average(poly, v => v[1]);
                    // The 400 mm band absorbs wall thickness around the cutout edges at z 10000
                    // (for x between 5000 and 8000) and x 5000 (for z above 10000).
                    if ((System.Math.Abs(mz - 10000) < 400 && mx > 5000 && mx < 8000)
                        || (System.Math.Abs(mx - 5000) < 400 && mz > 10000)) nParty++;
                }
                foreach (System.Collections.Generic.List<object> ri in (System.Collections.Generic.List<object>)fr[6])
                {
                    nR++;
                    var rp = System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.OfType<System.Collections.Generic.List<object>>(ri));
                    if (rp == null) continue;
                    var poly = verts(rp);
                    if (System.Linq.Enumerable.Any(poly,
                        v => !TorvoLia.PlanLot.Inside(L, v[0], v[1], 1))) nRFar++;
                    string key = System.Convert.ToString(fr[2], CI) + "|" + System.Convert.ToString(ri[1]);
                    // A three-vertex room outline means a corner was cut off diagonally, which the
                    // check below treats as a failure.
                    if (poly.Count == 3) chamfers.Add(System.Convert.ToString(ri[1]) + " biên tam giác");
                    // Of the rooms sharing the name, the one whose vertex mean lies nearest is this room.
                    else if (refFar.TryGetValue(key, out var refs)
                        && System.Linq.Enumerable.MinBy(refs, r => System.Math.Abs(System.Linq.Enumerable.Average(r, v => v[0]) - System.Linq.Enumerable.Average(poly, v => v[0]))
                            + System.Math.Abs(System.Linq.Enumerable.Average(r, v => v[1]) - System.Linq.Enumerable.Average(poly, v => v[1]))) is { } refPoly
                        && System.Linq.Enumerable.All(refPoly,
                            v => TorvoLia.PlanLot.Inside(lotIn, v[0], v[1], 1))
                        && System.Math.Abs(TorvoLia.PlanLot.Area(poly)
                            - TorvoLia.PlanLot.Area(refPoly)) > 0.01 * TorvoLia.PlanLot.Area(refPoly))
                        chamfers.Add(System.Convert.ToString(ri[1]) + " "
                            + N(TorvoLia.PlanLot.Area(poly) / 1e6) + " ≠ "
                            + N(TorvoLia.PlanLot.Area(refPoly) / 1e6) + " m²");
                    if (poly.Count > 4) nRSplit++;
                }
            }
            Chk(nW > 0 && wFar == 0, "tường: " + nW + " mảnh, mọi đỉnh trong lô (lệch xa nhất "
                + N(wMax) + " mm)");
            Chk(nParty >= 2, "tường bao dọc hai cạnh khoét: " + nParty + " mảnh");
            Chk(chamfers.Count == 0, "biên phòng không chạm phần khoét giữ nguyên như trên lô chữ nhật, "
                + "không có biên tam giác" + (chamfers.Count > 0 ? ": " + string.Join("; ", chamfers) : ""));
            Chk(nR > 0 && nRFar == 0, "phòng: " + nR + ", mọi biên trong lô; " + nRSplit
                + " phòng biên > 4 đỉnh (phòng chữ L sẵn hoặc bị cắt theo góc lõm)");

            // EN: drive MBTDVE end to end and draw it.
            // VI: Chạy MBTDVE từ đầu đến cuối và vẽ ra.
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "mbtdlot"));
            var eo = new EditController();
            var xf = new ViewXf { W = 1600, H = 1000 };
            eo.Attach(ed, xf);
            eo.Submit("MBTDVE");
            string mbtdMsg = eo.Message ?? "";
            log.AppendLine("    " + mbtdMsg.Replace("\n", "\n    "));
            // At least one wall REGION per floor is expected on layer KT-TUONG.
            int wallRegions = System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<Region>(doc.Entities),
                r => r.Layer != null && r.Layer.Name == "KT-TUONG");
            Chk(wallRegions >= p.Floors.Count && !mbtdMsg.Contains(": lỗi") && !mbtdMsg.Contains("Không vẽ được"),
                "MBTDVE: " + wallRegions + " REGION tường cho " + p.Floors.Count + " tầng, không lỗi");
            // A failed save or render is only logged and does not count as a failed check.
            try
            {
                DalmerixCad.Save(doc, System.IO.Path.Combine(dir, "mbtdlot.dwg"));
                SceneRenderer.SavePng(CadScene.From(doc, "l").Scene,
                    System.IO.Path.Combine(dir, "mbtdlot.png"), 2600, 1400);
            }
            catch (System.Exception ex) { log.AppendLine("    (lỗi ghi: " + ex.Message + ")"); }
        }
        catch (System.Exception ex) { Chk(false, "ngoại lệ: " + ex); }
        finally { TorvoLia.PlanState.HasLot = false; TorvoLia.PlanState.LotPoly = null; }

        log.AppendLine(bad == 0 ? "mbtdlottest: ĐẠT" : "mbtdlottest: " + bad + " SAI");
        return bad;
    }
}
