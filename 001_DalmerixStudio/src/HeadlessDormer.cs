/*
 * Runs a headless check of dormers cut into a roof and logs each result as passed or failed. It
 * draws a 12 m × 8 m outline and a 35° gable roof by feeding command tokens to an EditController,
 * places a dormer with CUAMAI, and checks its outline and linked symbol entities against
 * hand-computed geometry. It then rebuilds the 3D model with Kt3D to compare part counts and
 * main-roof volume with and without the dormer. Each edit that follows (slope change, move) is
 * undone so later checks start from the first layout. It also writes a PNG and a DWG round trip.
 * KtLinkAuto.On and the "mai_opt" UI memory value are saved before the run and restored in
 * finally.
 */
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// <c>dotnet run -- ALL dormer &lt;dir&gt;</c> — cửa mái khoét mái: dựng mái 2 mái đầu hồi 35° bằng lệnh
/// (<c>MAI …; CUAMAI</c>), kiểm hình học và 3D: 4 khối tường mặt quanh ô kính + 1 tấm kính + 2 má + 2 tấm mái,
/// mái chính khoét dấu chân (thể tích mái giảm diện tích × 0,12 m); sửa dốc mái / dời / sửa rộng vẫn khớp;
/// chặn cửa quá rộng; ảnh 3D; ghi/đọc DWG; xóa đường bao → ký hiệu xóa theo.
/// </summary>
public static class HeadlessDormer
{
    /// <summary>
    /// Invariant culture keeps point tokens such as "6000,500" unambiguous, because a comma-decimal
    /// culture would turn 0.5 into "0,5" and split one coordinate into two.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Rounds to one decimal and drops a trailing zero, so 3350.14 gives "3350.1" and 3000 gives
    /// "3000"; it is used only in log text.
    /// </summary>
    private static string F(double v) => Math.Round(v, 1).ToString("0.#", CI);
    private static string P(double x, double y) => x.ToString(CI) + "," + y.ToString(CI);

    public static int Run(string dir, StringBuilder log)
    {
        int bad = 0;
        Directory.CreateDirectory(dir);
        // Every check goes through T, and the return value depends only on the failure count it
        // keeps.
        Action<bool, string> T = (ok, msg) =>
        {
            log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg);
            if (!ok) bad++;
        };
        bool savedAuto = KtLinkAuto.On;
        KtLinkAuto.On = true;
        // Giữ tùy chọn mái của giao diện để khôi phục sau bài.
        string? saveMai = TorvoLia.UiMem.Get("mai_opt");
        try
        {
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "dormer")) { AfterStep = KtLinkAuto.Run };
            var ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.05, Cx = 6000, Cy = 4000 });
            // Submits each token in turn, with "" as a token of its own. If the controller is
            // still busy afterwards, the message is flagged as unfinished and up to two Escapes
            // cancel the command, so the next call starts from idle.
            var Ln = (params string[] toks) =>
            {
                foreach (string t in toks) ctl.Submit(t);
                string msg = (ctl.Message ?? "").Replace("\n", " ");
                if (!ctl.IsIdle) { msg = "CHƯA XONG: " + msg; ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return msg;
            };
            // Nhà 12 m × 8 m: mái đầu hồi 35°.
            Ln("PL", P(0, 0), P(12000, 0), P(12000, 8000), P(0, 8000), "C");
            // The roof source polyline is found by the first element of its KtRoof tag being
            // "SRC"; every later check needs it.
            string mai = Ln("MAI", P(9000, 0), "K", "T", "D", "I", "O", "35", "U", "600", "C", "3000", "T", "K", "", "");
            var src = doc.Entities.OfType<LwPolyline>().FirstOrDefault(e =>
            {
                string[] tg = KtRoof.Tag(e);
                return tg != null && tg.Length > 0 && tg[0] == "SRC";
            });
            T(src != null, "mái 2 mái đầu hồi 35° — " + mai);
            if (src == null) return 1;
            // CUAMAI: rộng 1600 tại x = 6000, mặt tường 1300.
            string m1 = Ln("CUAMAI", P(6000, 500), "1600", "1300", "0", "0", "0");
            var dm = doc.Entities.FirstOrDefault(KtDormer.Is) as LwPolyline;
            // Symbol entities belong to the dormer when the handle stored under the group key
            // equals the outline's handle.
            var dg = dm != null ? doc.Entities
                .Where(e => Kx.Handle(e, "LORLEFEN_DORMERG") == dm.Handle).ToList() : new List<Entity>();
            T(dm != null && dm.Vertices.Count == 5 && dg.OfType<Wipeout>().Count() == 1 && dg.OfType<Line>().Count() == 4,
              "CUAMAI: đường bao 5 đỉnh + vùng che + 4 nét (nóc, 2 khe, mép kính) — " + m1);
            if (dm == null) return 1;
            var o = KtDormer.Read(doc, dm, out _, out var ropt)!;
            string kind;
            // Dormer geometry is derived from the roof built on the source polyline's points with
            // the roof options read back from the dormer.
            var g = KtDormer.Geo(TorvoLia.RoofGeo.Build(ropt.In(KtRoof.Pts(src))), o, out kind);
            // Cao độ mái tại mép trước: Z0 = 3000 + 500·tan;
            //   khe tới 1300/tan, nóc tới (1300 + 800·tan)/tan lên dốc.
            double tanT = Math.Tan(35 * Math.PI / 180);
            // With tan 35° ≈ 0.7002: Z0 ≈ 3000 + 350.1 = 3350.1, E = 1300/0.7002 ≈ 1856.6 and R =
            // E + 800 ≈ 2656.6, because (1300 + 800·tan)/tan always equals 1300/tan + 800.
            double Z0 = 3000 + 500 * tanT, E = 1300 / tanT, R = (1300 + 800 * tanT) / tanT;
            // V.Y ≈ 1 checks that the up-slope direction is +Y.
            T(g != null && Math.Abs(g.Z0 - Z0) < 2 && Math.Abs(g.VE - E) < 1 && Math.Abs(g.VR - R) < 1
              && Math.Abs(g.ZR - (Z0 + (1300 + 800 * tanT))) < 2 && Math.Abs(g.V.Y - 1) < 1e-6,
              "hình học: mặt mái tại mép trước +" + F(g?.Z0 ?? -1) + " (tay " + F(Z0)
              + "), khe tới " + F(g?.VE ?? -1) + " / nóc tới " + F(g?.VR ?? -1) + " mm lên dốc (tay " + F(E) + " / " + F(R) + ")");

            // The ±1e9 window takes in the whole drawing.
            Func<Kt3D.Result> Build = () => Kt3D.Build(doc, new Kt3D.Opts { Win = new[] { -1e9, -1e9, 1e9, 1e9 }, AtFirst = true, DefH = 3000 });
            var before = Build();
            Func<Kt3D.Result, string, int> N = (r, w) => r.Parts.Count(x => x.What == w);
            // Only main-roof parts whose Src is the source polyline are summed; a part whose
            // volume throws counts as 0.
            Func<Kt3D.Result, double> VolMai = r => r.Parts.Where(x => x.What == "mặt mái" && ReferenceEquals(x.Src, src))
                .Sum(x => { try { return AcisWriter.PolyVolume(x.B!); } catch { return 0.0; } });
            // 1600 × 1856.6 ≈ 2.97e6 plus 800 × 800 = 0.64e6 gives ≈ 3.61e6 mm², about 3.6 m².
            double rectA = 1600 * E + (R - E) * 800;
            double snapMai = VolMai(before);

            // Khoét: xóa đường bao → thể tích mái chính trở lại đủ.
            ed.Begin("Tạm xóa cửa mái");
            // Wrapping the delete in Begin/End makes it one undo step, so the Undo below brings dm
            // back for the later checks.
            try { ed.Delete(new List<Entity> { dm }); } finally { ed.End(); }
            var noD = Build();
            double snapNoD = VolMai(noD);
            ed.Undo();
            T(before.Dormers == 1 && N(before, "tường cửa mái") == 4 && N(before, "kính cửa mái") == 1
              && N(before, "má cửa mái") == 2 && N(before, "mái cửa mái") == 2 && noD.Dormers == 0,
              "3D: 1 cửa mái — 4 khối tường mặt quanh ô kính, 1 tấm kính, 2 má, 2 tấm mái (xóa đường bao → 0)");
            // The expected loss is about 3.61e6 × 120 ≈ 4.33e8 mm³ (0.43 m³), with 2 % tolerance.
            T(Math.Abs(snapNoD - snapMai - rectA * 120) < 0.02 * rectA * 120,
              "3D: mái chính khoét dấu chân: thể tích mái giảm " + F((snapNoD - snapMai) / 1e9)
              + " m³ (dấu chân " + F(rectA / 1e6) + " m² × 0,12 = " + F(rectA * 120 / 1e9) + ")");

            // Sửa dốc mái chính 30° → nóc cửa mái theo.
            var ridgeBefore = dm.Vertices[3].Location;
            string mSlope = Ln("MAI", P(6000, -600), "O", "30", "");
            // Vertex 3 is read as the ridge point, and its Y should be 500 + R.
            var ridgeAfter = dm.Vertices[3].Location;
            double tan30 = Math.Tan(30 * Math.PI / 180);
            // tan 30° ≈ 0.5774, so R30 ≈ 2251.7 + 800 = 3051.7, and the ridge is expected near y
            // 3551.7 instead of 3156.6.
            double R30 = (1300 + 800 * tan30) / tan30;
            T(dm.Document != null && Math.Abs(ridgeAfter.Y - (500 + R30)) < 2 && Math.Abs(ridgeBefore.Y - (500 + R)) < 2,
              "MAI sửa dốc 30° → nóc cửa mái tới y " + F(ridgeAfter.Y) + " (tay " + F(500 + R30) + ", trước " + F(ridgeBefore.Y) + ") — " + mSlope);
            ed.Undo();

            // Dời 2 m → nóc ký hiệu ở x = 8000.
            ed.Begin("Dời cửa mái"); try { ed.Move(new List<Entity> { dm }, 2000, 0); } finally { ed.End(); }
            // The symbol lines are fetched again after the move, and one of them must now run
            // along x = 8000.
            var dg2 = doc.Entities.Where(e => Kx.Handle(e, "LORLEFEN_DORMERG") == dm.Handle).ToList();
            var L2 = dg2.OfType<Line>().ToList();
            var after = Build();
            var glass = after.Parts.Where(x => x.What == "kính cửa mái").ToList();
            T(L2.Count == 4 && L2.Any(l => Math.Abs(l.StartPoint.X - 8000) < 1 && Math.Abs(l.EndPoint.X - 8000) < 1)
              && after.Dormers == 1,
              "dời đường bao +2000 → nóc ký hiệu ở x = 8000, 3D theo");
            ed.Undo();
            // CUAMAI vượt sức chịu: rộng 20 m tại x = 2500 → từ chối.
            string m2 = Ln("CUAMAI", P(2500, 500), "20000", "1300", "0", "0", "0");
            T(doc.Entities.Count(KtDormer.Is) == 1 && m2.Contains("vượt"), "cửa mái rộng 20 m → từ chối: " + m2);
            // CUAMAI trên cửa mái có sẵn → sửa rộng 2000.
            string m3 = Ln("CUAMAI", P(6000, 700), "2000", "", "", "", "");
            var o2b = KtDormer.Read(doc, dm, out _, out _)!;
            T(o2b != null && Math.Abs(o2b.W - 2000) < 1e-6 && Math.Abs(dm.Vertices[1].Location.X - dm.Vertices[0].Location.X - 2000) < 1,
              "CUAMAI chọn cửa mái có sẵn → rộng 2000 (mép trước " + F(dm.Vertices[1].Location.X - dm.Vertices[0].Location.X) + ") — " + m3);

            // Ảnh 3D: dựng lại khối, vẽ bằng Render3D rồi ghi PNG.
            try
            {
                var mod = new Model3D();
                foreach (var p in Build().Parts)
                {
                    if (p.B == null) continue;
                    // Roof layer gets a terracotta colour, glass layer blue, everything else
                    // off-white.
                    var col = p.Layer == "KT-3D-MAI" ? new SkiaSharp.SKColor(178, 84, 60)
                        : p.Layer == "KT-3D-KINH" ? new SkiaSharp.SKColor(120, 170, 220) : new SkiaSharp.SKColor(225, 222, 214);
                    // A part that fails conversion is skipped, so the picture may miss faces
                    // without failing the run.
                    try { mod.AddAcis(AcisWriter.Solid(p.B), true, col, p.Src, p.Level); } catch { }
                }
                if (mod != null && mod.Items.Count > 0)
                {
                    int bw = 1400, bh = 900;
                    var cam = new Camera3D { W = bw, H = bh };
                    cam.SetDir(-0.6, -1, 0.7);
                    cam.Fit(mod.X0, mod.Y0, mod.Z0, mod.X1, mod.Y1, mod.Z1);
                    using (var b = new SkiaSharp.SKBitmap(bw, bh, false))
                    {
                        using (var c = new SkiaSharp.SKCanvas(b))
                        {
                            c.Clear(SkiaSharp.SKColors.White);
                            Render3D.Draw(c, cam, mod, null, VisualStyle3D.ShadedEdges, null, null, false, default, true);
                        }
                        using (var img = SkiaSharp.SKImage.FromBitmap(b))
                        using (var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90))
                        using (var fs = File.Create(Path.Combine(dir, "dormer_3d.png"))) data.SaveTo(fs);
                    }
                    log.AppendLine("     ảnh 3D dormer_3d.png: " + mod.Items.Count + " mặt / nét");
                }
                else log.AppendLine("     (khung 3D sống không dựng được mô hình — bản vẽ không có TANG)");
            }
            catch (Exception exImg) { log.AppendLine("     (ảnh 3D lỗi: " + exImg.Message + ")"); }

            string path = Path.Combine(dir, "dormer.dwg");
            DalmerixCad.Save(doc, path);
            var doc2 = DalmerixCad.Open(path);
            var kw2 = doc2.Entities.FirstOrDefault(KtDormer.Is);
            // The reopened document must still yield exactly one dormer in 3D, showing the link to
            // the roof survived saving.
            var back = Kt3D.Build(doc2, new Kt3D.Opts { Win = new[] { -1e9, -1e9, 1e9, 1e9 }, AtFirst = true, DefH = 3000 });
            T(kw2 != null && back.Dormers == 1, "ghi / đọc DWG: cửa mái giữ liên kết mái, 3D dựng lại");

            ed.Begin("Xóa cửa mái"); try { ed.Delete(new List<Entity> { dm }); } finally { ed.End(); }
            // After the outline is deleted, no entity may still carry the group key.
            T(!doc.Entities.Any(e => Kx.Has(e, "LORLEFEN_DORMERG")), "xóa đường bao → ký hiệu xóa theo");
        }
        catch (Exception ex) { T(false, "ngoại lệ: " + ex); }
        finally { KtLinkAuto.On = savedAuto; TorvoLia.UiMem.Set("mai_opt", saveMai); }
        // Early returns above skip this summary line.
        log.AppendLine("dormertest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        return bad == 0 ? 0 : 1;
    }
}
