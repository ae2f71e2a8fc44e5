/*
 * Runs a scripted ceiling and floor-opening check against a real drawing and writes a pass/fail
 * report. It takes the second storey returned by KtArch2.Levels and looks for a test room there.
 * It then sends the TRAN and LOTHONG commands to an EditController as text tokens. After each step
 * it compares the horizontal TRAN face area of the 3D model before and after, and checks it again
 * after an undo. The static switches KtLinkAuto.On and VnLisp.On are changed for the run and
 * always restored. Every exit path goes through Done, which returns 0 only when no check failed.
 */
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using TorvoLia;
namespace Dalmerix.Studio;

// Kiểm thử Trần theo phòng (KT_CEIL liên kết trần ↔ phòng) + lỗ thông tầng trên bản vẽ thật.
internal static class CeilShaftTest
{
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Rounds to two decimals with the invariant culture, so submitted coordinates always use '.'
    /// as the separator. For example, 1234.567 becomes "1234.57" and 5.0 becomes "5".
    /// </summary>
    private static string F(double v) => Math.Round(v, 2).ToString("0.##", CI);

    public static int Run(string dir, string dwg)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        // Logs one pass/fail line per check and counts failures; that count alone decides the exit
        // code in Done.
        void B(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }

        // The original switch values are captured before they are forced on or off, so the finally
        // block can put them back even after an exception.
        bool ak0 = KtLinkAuto.On, vn0 = VnLisp.On;
        KtLinkAuto.On = true; VnLisp.On = false;
        try
        {
            var doc = DalmerixCad.Open(dwg);
            var levels = KtArch2.Levels(doc);
            // levels[1] is the storey under test and levels[3] is the opening's target, so fewer
            // than four storeys ends the run early.
            if (levels.Count < 4) { B(false, "cần ≥ 4 tầng có vùng"); return Done(dir, log, bad); }
            Storey st = levels[1];
            // phòng điển hình trong tầng: lỗ 1 × 1 m quanh tâm lọt trong biên, diện tích 6–60 m²
            var room = doc.Entities.OfType<MText>()
                .Where(t => Kx.Has(t, "KT_ROOM") && t.InsertPoint.X > st.X0 && t.InsertPoint.X < st.X1
                    && t.InsertPoint.Y > st.Y0 && t.InsertPoint.Y < st.Y1)
                .Select(t => new { T = t, B = doc.GetCadObject((ulong)Kx.Values(t, "KT_ROOM")[0]) as Entity })
                .Where(x => x.B != null && KtFloor.Loops(x.B).Count > 0).Select(x =>
                {
                    // lp is a flat x,y array for the first loop. The shoelace sum gives twice the
                    // signed area, and the centre is the plain vertex average. For a 4000 × 4000
                    // square the terms are 0, 16e6, 16e6, 0, so A = 32e6 / 2 = 16e6 mm², shown as
                    // 16 m².
                    var lp = KtFloor.Loops(x.B!)[0]; double ar = 0, cxx = 0, cyy = 0; int nn = lp.Length / 2;
                    for (int i = 0; i < nn; i++) { int j = (i + 1) % nn; ar += lp[2 * i] * lp[2 * j + 1] - lp[2 * j] * lp[2 * i + 1]; cxx += lp[2 * i]; cyy += lp[2 * i + 1]; }
                    double qx = cxx / nn, qy = cyy / nn;
                    // Requires all four points 800 mm diagonally from the centre to lie inside the
                    // loop, leaving margin around the ±500 mm hole made later.
                    bool fits = new[] { -800.0, 800 }.All(ox => new[] { -800.0, 800 }.All(oy => KtWalls.Inside(lp, qx + ox, qy + oy)));
                    return new { x.T, x.B, A = Math.Abs(ar) / 2, Cx = qx, Cy = qy, Fits = fits };
                }).Where(x => x.Fits && x.A > 6e6 && x.A < 6e7).OrderByDescending(x => x.A).FirstOrDefault();
            B(room != null, "phòng thử " + st.Name + " (lỗ 1 × 1 m lọt giữa phòng): " + (room == null ? "-" : F(room.A / 1e6) + " m²"));
            if (room == null) return Done(dir, log, bad);
            double cx = room.Cx, cy = room.Cy;

            var ed = new CadEditor(doc, CadScene.From(doc, "ceilshaft")) { AfterStep = KtLinkAuto.Run };
            var c = new EditController();
            var vw = new ViewXf { W = 1600, H = 1000 };
            vw.Fit(st.X0 - 2000, st.Y0 - 2000, st.X1 + 2000, st.Y1 + 2000);
            c.Attach(ed, vw);
            // Reads Message before escaping, then escapes up to twice so the next token sequence
            // starts from an idle controller.
            string Sub(string[] toks) { foreach (var t in toks) c.Submit(t); var m = c.Message ?? ""; if (!c.IsIdle) { c.Escape(); if (!c.IsIdle) c.Escape(); } return m; }

            // — TRAN click vào phòng: trần theo phòng, gắn KT_CEIL với biên phòng
            string po = F(cx) + "," + F(cy);
            string m1 = Sub(new[] { "TRAN", po, "" });
            // The ceiling counts as linked when some label's KT_CEIL handle equals the room
            // boundary's handle.
            var et = doc.Entities.OfType<MText>().FirstOrDefault(t => Kx.Handle(t, "KT_CEIL") == room.B!.Handle);
            B(et != null, "TRAN phòng " + st.Name + " — " + m1);

            // — LOTHONG giữa phòng: mặt ngang của trần tầng giảm đúng diện tích lỗ
            double SurfNg()
            {
                var model = KtLive3D.BuildNoMep(doc);
                int li = model.Levels.FindIndex(q => q.Name == st.Name);
                double area = 0;   // mặt ngang (z-up) của lưới TRAN thuộc tầng
                // P holds triangles as nine consecutive coordinates; the k + 8 bound skips a
                // trailing partial triangle.
                foreach (var it in model.Model.Items.Where(i => i.Face && i.Cat == "TRAN" && i.Level == li))
                    for (int k = 0; k + 8 < it.P.Length; k += 9)
                    {
                        double ax = it.P[k], ay = it.P[k + 1], az = it.P[k + 2], bx = it.P[k + 3], by = it.P[k + 4], bz = it.P[k + 5], cx = it.P[k + 6], cy = it.P[k + 7], cz = it.P[k + 8];
                        // Triangles whose three z values differ by more than 1 are not horizontal
                        // and are skipped.
                        if (Math.Abs(az - bz) > 1 || Math.Abs(az - cz) > 1) continue;   // chỉ mặt nằm ngang
                        // Half the absolute 2D cross product is the triangle's area projected onto
                        // XY.
                        area += Math.Abs((bx - ax) * (cy - ay) - (cx - ax) * (by - ay)) / 2;
                    }
                return area;
            }
            double s0 = SurfNg();
            string m2 = Sub(new[] { "LOTHONG", F(cx - 500) + "," + F(cy - 500), F(cx + 500) + "," + F(cy - 500), F(cx + 500) + "," + F(cy + 500), F(cx - 500) + "," + F(cy + 500), "C", levels[3].Name });
            double s1 = SurfNg();
            // A 1000 × 1000 hole removes 1e6 mm² from both the top and bottom faces, so a 2e6 drop
            // is expected within 20000. s0 > 2e6 ensures there was a ceiling to cut.
            B(s0 > 2e6 && Math.Abs(s0 - s1 - 2e6) < 20000,
              "LOTHONG 1000 × 1000 " + st.Name + " → " + levels[3].Name + ": mặt ngang trần tầng " + F(s0 / 1e6) + " → " + F(s1 / 1e6) + " m² (giảm 2 × 1 m² — mặt trên + dưới) — " + m2);
            // Undo reverts the opening, so the area must come back to within 1000 mm² of s0.
            ed.Undo();
            double s2 = SurfNg();
            B(Math.Abs(s2 - s0) < 1000, "hoàn tác lỗ → trần kín lại (" + F(s2 / 1e6) + " m²)");

            // — TRAN V: biên vẽ tay 2 × 1,5 m, không theo phòng
            int n0 = doc.Entities.OfType<MText>().Count(t => Kx.Has(t, "KT_CEIL"));
            // A hand-drawn 2000 × 1500 boundary gives 3e6 mm² per face, or 6e6 for top and bottom,
            // hence the > 5.9e6 test below.
            string m3 = Sub(new[] { "TRAN", "V", F(cx - 1000) + "," + F(cy - 750), F(cx + 1000) + "," + F(cy - 750), F(cx + 1000) + "," + F(cy + 750), F(cx - 1000) + "," + F(cy + 750), "C", "" });
            var ceils = doc.Entities.OfType<MText>().Where(t => Kx.Has(t, "KT_CEIL")).ToList();
            // The new ceiling is recognised by its 4-vertex boundary whose first vertex X equals
            // cx − 1000.
            var hand = ceils.FirstOrDefault(t => doc.GetCadObject(Kx.Handle(t, "KT_CEIL")) is LwPolyline pl && pl.Vertices.Count == 4
                && Math.Abs(pl.Vertices[0].Location.X - (cx - 1000)) < 0.01);
            double s3 = SurfNg();
            log.AppendLine("    (trần: " + n0 + " → " + ceils.Count + ", biên vẽ tay " + (hand != null)
                + (hand != null ? ", nhãn " + F(hand.InsertPoint.X - cx) + "," + F(hand.InsertPoint.Y - cy) : "")
                + "; biên các trần mới: " + string.Join(" | ", ceils.Select(t => doc.GetCadObject(Kx.Handle(t, "KT_CEIL"))).OfType<LwPolyline>()
                    .Where(pl => pl.Vertices.Count == 4).Select(pl => F(pl.Vertices[0].Location.X - cx) + "," + F(pl.Vertices[0].Location.Y - cy))) + ")");
            // Exactly one ceiling label must be added, and it must sit within 3500 of the room
            // centre.
            B(ceils.Count == n0 + 1 && hand != null && Math.Abs(hand.InsertPoint.X - cx) < 3500 && Math.Abs(hand.InsertPoint.Y - cy) < 3500 && s3 - s2 > 5.9e6,
              "TRAN V (biên vẽ tay 2 × 1,5 m, không theo phòng): thêm 1 trần gắn biên vẽ tay, nhãn gần biên (có đường dẫn khi trần nhỏ), mặt ngang 3D +" + F((s3 - s2) / 1e6) + " m² — " + m3);
        }
        catch (Exception ex) { B(false, "ngoại lệ: " + ex); }
        finally { KtLinkAuto.On = ak0; VnLisp.On = vn0; }
        return Done(dir, log, bad);
    }

    private static int Done(string dir, StringBuilder log, int bad)
    {
        // The report is written with a UTF-8 BOM because the messages contain Vietnamese
        // characters.
        log.AppendLine("ceilshafttest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
