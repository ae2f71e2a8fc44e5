/*
 * Runs a command-line check of 3D rebar generation on a real drawing. It counts rebar faces with
 * rebar turned off and on, checks that slab and wall bars lie within their host solids' heights,
 * and checks that slab bars run both ways. If the drawing has no walls, it places one with the
 * DVACH command and rebuilds. It then renders PNG snapshots and writes a pass/fail report,
 * returning 0 only when no check fails.
 */
using System.Text;
using ACadSharp.Entities;
using SkiaSharp;

namespace Dalmerix.Studio;

/// Kiểm thử `--rebartest`: kết cấu 3D bản
/// vẽ thật — thép sàn/vách đúng kích thước, chụp hình 3D (mắt người)
internal static class RebarTest
{
    /// <summary>
    /// Returns the process exit code, 0 if every Ok passed and 1 otherwise; dir receives report.txt
    /// and the PNGs.
    /// </summary>
    public static int Run(string dir, string dwg)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        // Each check appends a pass or fail line to the log, and each failure raises bad, which
        // decides the exit code.
        void Ok(bool c, string s)
        {
            log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s);
            if (!c) bad++;
        }

        // KtLive3D.Rebar is a static toggle that this test flips twice, so the caller's value is
        // saved here and restored in finally even if Build throws.
        var junk = KtLive3D.Rebar;
        try
        {
            var doc = DalmerixCad.Open(dwg);
            // 1) Tắt thép: KHÔNG có thép
            KtLive3D.Rebar = false;
            var off = KtLive3D.Build(doc).Model.Items.Count(i => i.Cat == "THEP");
            // 2) Bật thép: kết cấu đủ theo bản vẽ
            KtLive3D.Rebar = true;
            var live = KtLive3D.Build(doc);
            var model = live.Model;
            var st = live.Rebars;
            // Slab and wall bars are separated only by the prefix of Sub; a null Sub counts as
            // empty and matches neither.
            var slab = model.Items.Where(i => i.Cat == "THEP" && (i.Sub ?? "").StartsWith("thép sàn", StringComparison.Ordinal)).ToList();
            var wall = model.Items.Where(i => i.Cat == "THEP" && (i.Sub ?? "").StartsWith("thép vách", StringComparison.Ordinal)).ToList();
            var solids = Kt3D.KcSolids(doc, false);
            int slabObjs = solids.Count(s => s.Type == "san" && s.Cat == "SAN"), wallObjs = solids.Count(s => s.Type == "vach");

            Ok(off == 0 && st.Slabs > 0 && slab.Count > 0,
                $"thép sàn 3D: {st.Slabs} / {slabObjs} ô sàn có thép, {slab.Count} mặt tam giác; tắt thép → 0 ({off}) — tổng {st.Beams} nhịp dầm, {st.Cols} cột, {st.Walls} vách, {st.Bars} thanh" + (st.Skip.Length > 0 ? $" [bỏ: {st.Skip}]" : ""));
            // Allows up to 10% of slabs to have no rebar; with 50 slab solids, at least 45 must
            // have rebar.
            Ok(st.Slabs >= slabObjs * 0.9, $"gần như mọi ô sàn có thép ({st.Slabs} / {slabObjs})");
            // thanh thép nằm TRONG bề dày ô sàn (có lớp bảo vệ)
            var sl = solids.Where(s => s.Type == "san").Select(s => (s.Zb, s.Zt)).ToList();
            int outside = 0;
            foreach (var m in slab)
            {
                double z0 = double.MaxValue, z1 = double.MinValue;
                // P holds flat x,y,z triples, so starting at 2 and stepping by 3 reads only the z
                // values.
                for (int k = 2; k < m.P.Length; k += 3)
                {
                    z0 = Math.Min(z0, m.P[k]);
                    z1 = Math.Max(z1, m.P[k]);
                }

                // A face passes if some slab holds its whole z span at least 19 in from both
                // faces; for a slab from 0 to 200, a face at 25..175 passes but one at 10..100
                // does not.
                if (!sl.Any(s => z0 >= s.Item1 + 19 && z1 <= s.Item2 - 19)) outside++;
            }

            Ok(outside == 0, $"mọi mặt thép sàn nằm trong bề dày ô sàn, cách mặt ≥ lớp bảo vệ 20 ({outside} mặt lệch)");
            // thanh theo CẢ HAI phương: mặt dọc X (đi theo Y) và mặt dọc Y (đi theo X) đều phải có
            int runX = 0, runY = 0;
            // Only the first 4000 faces are classified, which is enough to find at least one in
            // each direction.
            foreach (var m in slab.Take(4000))
            {
                double dx = 0, dy = 0;
                // The loop stops while k+5 is still inside P, so index k+4 always reads a whole
                // next vertex; dx and dy hold the largest step between consecutive vertices.
                for (int k = 0; k + 5 < m.P.Length; k += 3)
                {
                    dx = Math.Max(dx, Math.Abs(m.P[k + 3] - m.P[k]));
                    dy = Math.Max(dy, Math.Abs(m.P[k + 4] - m.P[k + 1]));
                }

                // A face counts as long along one axis only if it spans more than 200 and more
                // than three times the other axis; dx 3000 with dy 12 counts as runX.
                if (dx > 3 * dy && dx > 200) runX++;
                else if (dy > 3 * dx && dy > 200) runY++;
            }

            Ok(runX > 0 && runY > 0, $"lưới hai phương (mặt dọc X {runX}, dọc Y {runY})");
            // vách (nếu bản vẽ có VACH)
            if (wallObjs == 0)
            {
                // Bản vẽ mẫu không có vách → ĐẶT THỬ 1 vách bằng đường DVACH (entity Insert thật), rồi test
                var sac = solids.FirstOrDefault(x => x.Type == "cot" && x.Src != null);
                // If no column has a source insert, no wall is placed, wallObjs stays 0, and the
                // "không đặt được vách thử" check fails.
                if (sac != null)
                {
                    var ed = new CadEditor(doc, CadScene.From(doc, "rebarvach"));
                    var cc = new EditController();
                    var vfV = new ViewXf { W = 1600, H = 1000 };
                    vfV.Fit(sac.Src.InsertPoint.X - 5000, sac.Src.InsertPoint.Y - 5000, sac.Src.InsertPoint.X + 5000,
                        sac.Src.InsertPoint.Y + 5000);
                    cc.Attach(ed, vfV);
                    // The test wall starts 600 right of and 600 above the column insert point and
                    // runs 2400 along X.
                    double x0 = sac.Src.InsertPoint.X + 600, y0 = sac.Src.InsertPoint.Y + 600, len = 2400;
                    // The commands are fed to the controller one at a time, in order, as if typed:
                    // the command name, an empty entry, two points, and an empty entry to finish.
                    foreach (var cmd in new[]
                    {
                        "DVACH", "", F(x0) + "," + F(y0), F(x0 + len) + "," + F(y0), ""
                    }) cc.Submit(cmd);
                    // Cancels any command still running so the rebuild below sees a finished edit.
                    if (!cc.IsIdle) cc.Escape();
                    // The document was edited, so the model, the rebar stats, the wall faces and
                    // the solids are all built again.
                    var lv = KtLive3D.Build(doc);
                    st = lv.Rebars;
                    model = lv.Model;
                    wall = model.Items.Where(i => i.Cat == "THEP" && (i.Sub ?? "").StartsWith("thép vách", StringComparison.Ordinal)).ToList();
                    solids = Kt3D.KcSolids(doc, false);
                    wallObjs = solids.Count(s => s.Type == "vach");
                    log.AppendLine($"  (bản vẽ không có vách — đặt thử 1 vách {len} bằng DVACH: {cc.Message})");
                }
            }

            if (wallObjs > 0)
            {
                var ws = solids.Where(s => s.Type == "vach").ToList();
                int wout = 0;
                foreach (var m in wall)
                {
                    double z0 = double.MaxValue, z1 = double.MinValue;
                    for (int k = 2; k < m.P.Length; k += 3)
                    {
                        z0 = Math.Min(z0, m.P[k]);
                        z1 = Math.Max(z1, m.P[k]);
                    }

                    // Wall faces get a tolerance of 1 on each end of the wall's z range.
                    if (!ws.Any(w => z0 >= w.Zb - 1 && z1 <= w.Zt + 1)) wout++;
                }

                Ok(st.Walls > 0 && wall.Count > 0 && wout == 0,
                    $"thép vách 3D: {st.Walls} / {wallObjs} vách-tầng, {wall.Count} mặt, {wout} mặt ngoài cao độ vách");
                // ws is not empty here because it uses the same filter as the wallObjs count
                // above.
                var cot1 = ws.First().Src;
                var prMain = KcMembers.ProjectOf(doc);
                var loai = KcMembers.Of(prMain, cot1)?.It;
                int biens = model.Items.Count(i =>
                    i.Cat == "THEPDAI" && (i.Sub ?? "").StartsWith("đai biên vách", StringComparison.Ordinal));
                // Edge hoops are required only when the member type declares bien greater than 0;
                // otherwise this is only logged.
                if (loai != null && loai.V("bien") > 0)
                    Ok(biens > 0,
                        $"vách có cấu kiện biên (lb {loai.V("lb")}, {loai.V("nbN")}Ø{loai.V("db")}) → đai biên 3D {biens} mặt");
                else log.AppendLine("  (loại vách không khai báo cấu kiện biên)");
            }
            else Ok(false, "không đặt được vách thử");

            // 3) Chụp bức tranh 3D — nhìn thử bằng mắt
            var pack = new Model3D();
            foreach (var g in model.Items.Where(i => i.Cat == "THEP" || i.Cat == "THEPDAI").GroupBy(i => i.C))
                pack.AddItems(g.ToList(), null, 0, g.Key);
            // The overall shot uses the bounds of the full model, taken before model is replaced
            // by the rebar-only pack.
            Snap(pack, dir, "rebar_canha.png", model.X0, model.Y0, model.Z0, model.X1, model.Y1, model.Z1);
            model = pack;
            // cận cảnh một ô sàn
            var one = solids.FirstOrDefault(s => s.Type == "san" && s.Q is { Count: 4 });
            if (one != null)
            {
                // A level that is not found gives offset 0, so the close-up then uses the slab's
                // raw quad coordinates.
                int lv0 = live.Levels.FindIndex(l => l.Name == one.Level);
                double lx0 = lv0 >= 0 ? live.Levels[lv0].Dx : 0, ly0 = lv0 >= 0 ? live.Levels[lv0].Dy : 0;
                Snap(model, dir, "rebar_osan.png", one.Q.Min(q => q[0]) + lx0 - 300, one.Q.Min(q => q[1]) + ly0 - 300, one.Zb - 400,
                    one.Q.Max(q => q[0]) + lx0 + 300, one.Q.Max(q => q[1]) + ly0 + 300, one.Zt + 400);
            }
        }
        catch (Exception e) { Ok(false, "ngoại lệ: " + e); }
        finally { KtLive3D.Rebar = junk; }

        log.AppendLine("rebartest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // The report is written in UTF-8 with a byte-order mark.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// Formats with an invariant decimal point and at most three decimals, so 1234.5 gives
    /// "1234.5".
    /// </summary>
    static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    static void Snap(Model3D m, string dir, string name, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Every snapshot uses a fixed 1400×900 perspective camera looking from the same direction
        // and fitted to the given box.
        var cam = new Camera3D { W = 1400, H = 900, Persp = true, Fov = 0.8726646259971648 };
        cam.SetDir(-0.6, -1, 0.7);
        cam.Fit(x0, y0, z0, x1, y1, z1);
        using var bmp = new SKBitmap((int)cam.W, (int)cam.H);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(new SKColor(250, 250, 250));
        Render3D.Draw(canvas, cam, m, null, VisualStyle3D.Shaded, null, null, false, null, true);
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        using var fs = File.Create(Path.Combine(dir, name));
        data.SaveTo(fs);
    }
}
