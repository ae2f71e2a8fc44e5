using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// Cấu kiện gắn trên TRỤC XIÊN — bộ kiểm.
///   • Trục xiên (LINE) vẽ ở MỌI tầng; kích thước tạm đo từ trục xiên tới trục song song.
///   • Sửa kích thước tạm → trục dời theo pháp tuyến ở mọi tầng; cột trên trục dời theo,
///     cột ở giao với trục lưới trượt DỌC trục lưới tới giao mới, cột ngoài trục giữ nguyên;
///     móng trên trục dời theo.
///   • Hoàn tác MỘT bước đưa cả trục xiên lẫn cấu kiện về chỗ cũ.
///   • Gõ 0 (trùng trục kia) → từ chối.
/// Kết quả ghi vào report.txt; trả 0 nếu đạt, 1 nếu có lỗi.
internal static class SkewAxisTest
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>
    /// Rounds to 2 decimals for the report, e.g. 2374.996 → "2375".
    /// </summary>
    static string F(double v) => Math.Round(v, 2).ToString("0.##", CI);
    static string P(double x, double y) => F(x) + "," + F(y);
    /// <summary>
    /// Centre of the bounding box, or NaN when there is none; NaN makes every Near check fail.
    /// </summary>
    static double[] Ctr(Entity e)
    {
        var b = KtModel.Box(e);
        return b == null ? new[] { double.NaN, double.NaN } : new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 };
    }
    static bool Near(double[] p, double x, double y, double tol = 0.05)
        => Math.Abs(p[0] - x) < tol && Math.Abs(p[1] - y) < tol;

    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        // Each failed check bumps bad, which decides the exit code in Done.
        Action<bool, string> ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "skewaxis"));
        ed.AfterStep = KtLinkAuto.Run;
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
        // Both switches are forced here and restored in the finally block, so the global state
        // survives a failed run.
        bool wasOn = KtLinkAuto.On; KtLinkAuto.On = true;
        bool wasLisp = VnLisp.On; VnLisp.On = false;
        Action<string, string[]> run = (title, toks) =>
        {
            foreach (var t in toks) ctl.Submit(t);
            var msg = (ctl.Message ?? "").Replace("\n", " ");
            bool idle = ctl.IsIdle;
            // Two escapes back out of a command left waiting for input, so the next run starts
            // idle.
            if (!idle) { ctl.Escape(); ctl.Escape(); }
            log.AppendLine((idle ? "  ok   " : "  LỖI  ") + title + (msg.Length > 0 ? " — "
                + (msg.Length > 240 ? msg[..240] + "…" : msg) : ""));
            if (!idle) bad++;
        };
        Func<Project> prj = () => KcCad.Load(doc);
        // (0.8, 0.6) is the unit direction of (12000, 9000), and (nx, ny) is that direction turned
        // 90° left. S2 lies 2000 along this normal.
        const double c45 = 0.8, s45 = 0.6, nx = -0.6, ny = 0.8;   // hướng trục xiên (36.87°) và pháp tuyến
        try
        {
            // ===== Kiến tạo: 2 tầng có vùng, lưới 4 × 3, trục xiên S1 + song song S2 cách 2 m.
            run("-TANG 2 tầng có vùng", new[] { "-TANG",
                "THEM", "Tầng 1", "0", "THEM", "Tầng 2", "3.6",
                "VUNG", "Tầng 1", P(-4000, -4000), P(16000, 13000), P(0, 0),
                "VUNG", "Tầng 2", P(26000, -4000), P(46000, 13000), P(30000, 0), "" });
            run("-QLTRUC lưới 4 × 3", new[] { "-QLTRUC", "4000 4000 4000", "", "5000 4000", "", "", "M" });
            // Hai trục xiên song song, thêm trực tiếp qua KtDatum.AddExtra.
            ed.Begin("Trục xiên");
            try
            {
                var ep = KcCad.Open(ed);
                ok(KtDatum.AddExtra(ed, ep, 0, 0, 12000, 9000, "S1"), "thêm trục xiên S1");
                var ep2 = KcCad.Open(ed);
                ok(KtDatum.AddExtra(ed, ep2, 2000 * nx, 2000 * ny, 12000 + 2000 * nx, 9000 + 2000 * ny, "S2"),
                    "thêm trục xiên S2 song song cách 2000");
            }
            finally { ed.End(); }
            Func<string, string, Line> skew = (st, n) => KtDatum.FindAxis(doc, st, "E", n);
            ok(skew("Tầng 1", "S1") != null && skew("Tầng 2", "S1") != null && skew("Tầng 2", "S2") != null,
                "trục xiên vẽ ở mọi tầng");

            // ===== Cột: trên S1, ở giao S1 × trục 2, trên S1 ở tầng 2, và ngoài trục.
            Func<double, double, LwPolyline> mkPl = (x, y) =>
            {
                var pl = new LwPolyline { IsClosed = true };
                foreach (var c in new[] { new[] { -150.0, -150 }, new[] { 150.0, -150 },
                                          new[] { 150.0, 150 }, new[] { -150.0, 150 } })
                    pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(x + c[0], y + c[1])));
                return pl;
            };
            var colOn = mkPl(2000, 1500);     // trên S1 ở tầng 1
            var colMid = mkPl(4000, 3000);    // giao S1 × trục 2 (x = 4000) ở tầng 1
            var colFar = mkPl(32000, 1500);   // trên S1 ở tầng 2
            var colOff = mkPl(2000, 4000);    // không thuộc S1
            ed.Begin("cột KT");
            try
            {
                ed.AddEntities(new List<Entity> { colOn, colMid, colFar, colOff }, "cột");
                foreach (var e in new[] { colOn, colMid, colFar, colOff })
                    e.Layer = KtWalls.EnsureLayer(doc, "KT-COT");
            }
            finally { ed.End(); }

            // ===== Móng M1 tại (6000, 4500) — TRÊN TRỤC XIÊN S1.
            run("DM móng M1 trên S1 (6000, 4500)", new[] { "DM", "M1", P(6000, 4500), "" });
            var proj0 = KcMembers.ProjectOf(doc);
            var fDm = KcMembers.All(doc, proj0).FirstOrDefault(k => k.S == KcMembers.Shape.Point
                && Math.Abs(k.X - 6000) < 1 && Math.Abs(k.Y - 4500) < 1);
            ok(fDm != null, "móng M1 trên trục xiên");

            // ===== Kích thước tạm của S1: tới S2, cách 2000.
            var s1Line = skew("Tầng 1", "S1");
            var dims = KtTempDims.OfAny(doc, s1Line, 6000, 4500);
            ok(dims != null && dims.Count == 1 && dims[0].Kind == 2 && Math.Abs(dims[0].Value - 2000) < 0.01
                && dims[0].RefWhat == "trục S2",
                "chọn trục xiên S1 → kích thước tạm: " + (dims == null ? "không có"
                    : string.Join(", ", dims.Select(t => t.RefWhat + " " + F(t.Value)))));
            // Without a temporary dimension nothing can be edited, so the report is written early.
            if (dims == null || dims.Count == 0) return Done(dir, log, bad);

            // ===== Sửa kích thước thành 2500 → S1 dời 500 ra xa S2 theo pháp tuyến.
            ScriptCmds.PendingTempDim = dims[0];
            run("TEMPDIMEDIT 2500 (tới S2)", new[] { "TEMPDIMEDIT", "2500" });
            // The distance grows from 2000 to 2500, so S1 moves 500 away from S2, against the
            // normal: dx = 300, dy = -400.
            double dx = -500 * nx, dy = -500 * ny;
            var s1 = KtDatum.LoadGrid(prj()).E.FirstOrDefault(q => q.Name == "S1");
            var s1Up = skew("Tầng 2", "S1");
            // Storey 2's region origin sits at x = 30000, so the check takes the signed normal
            // distance of the storey-2 start point after removing that offset. It must be -500.
            ok(s1 != null && Math.Abs(s1.X1 - dx) < 0.2 && Math.Abs(s1.Y1 - dy) < 0.2 && s1Up != null
                && Math.Abs((s1Up.StartPoint.X - 30000) * nx + s1Up.StartPoint.Y * ny + 500) < 0.5,
                "S1 dời 500 theo pháp tuyến ở mọi tầng: điểm đầu ("
                + (s1 == null ? "-" : F(s1.X1) + ", " + F(s1.Y1)) + ")");
            var dims2 = KtTempDims.OfAny(doc, skew("Tầng 1", "S1"), 6000, 4500);
            ok(dims2 != null && dims2.Count == 1 && Math.Abs(dims2[0].Value - 2500) < 0.2,
                "đo lại tới S2: " + (dims2 == null || dims2.Count == 0 ? "-" : F(dims2[0].Value)));
            // S1 now passes through (300, -400). It meets x = 4000 after (4000 - 300) / 0.8 = 4625
            // along, which gives midY = -400 + 0.6 × 4625 = 2375.
            double along = (4000 - dx) / c45;
            double midY = dy + s45 * along;
            // Columns on S1 shift by (dx, dy) on both storeys, and the off-axis column at (2000,
            // 4000) must stay put.
            ok(Near(Ctr(colOn), 2000 + dx, 1500 + dy) && Near(Ctr(colFar), 32000 + dx, 1500 + dy)
                && Near(Ctr(colOff), 2000, 4000),
                "cột trên S1 dời theo (tầng 1 " + P(Ctr(colOn)[0], Ctr(colOn)[1]) + ", tầng 2 "
                + P(Ctr(colFar)[0], Ctr(colFar)[1]) + "), cột ngoài trục giữ");
            ok(Near(Ctr(colMid), 4000, midY),
                "cột ở giao S1 × trục 2 trượt dọc trục 2 tới giao mới (4000, " + F(midY) + "): "
                + P(Ctr(colMid)[0], Ctr(colMid)[1]));
            // Members are read again because the footing position is taken from the current
            // document.
            proj0 = KcMembers.ProjectOf(doc);
            var fDmMoved = fDm == null ? null : KcMembers.Of(proj0, fDm.E);
            ok(fDmMoved != null && Math.Abs(fDmMoved.X - (6000 + dx)) < 0.05 && Math.Abs(fDmMoved.Y - (4500 + dy)) < 0.05,
                "móng M1 dời theo S1 — " + ed.AutoNote);

            // ===== Hoàn tác MỘT bước.
            ed.Undo();
            s1 = KtDatum.LoadGrid(prj()).E.FirstOrDefault(q => q.Name == "S1");
            ok(s1 != null && Math.Abs(s1.X1) < 0.05 && Math.Abs(s1.Y1) < 0.05
                && Near(Ctr(colOn), 2000, 1500) && Near(Ctr(colMid), 4000, 3000) && Near(Ctr(colFar), 32000, 1500),
                "hoàn tác MỘT bước: S1 và cấu kiện về chỗ cũ");

            // ===== S2: kích thước tới S1; gõ 0 (trùng S1) phải bị từ chối.
            var dimsS2 = KtTempDims.OfAny(doc, skew("Tầng 1", "S2"), 6000 + 2000 * nx, 4500 + 2000 * ny);
            // Zero would put S2 on top of S1. A non-null return is treated as the refusal message,
            // and S2's start X must stay at 2000 × nx = -1200.
            var rejected = dimsS2 != null && dimsS2.Count > 0 ? KtTempDims.Apply(ed, dimsS2[0], 0) : "-";
            ok(dimsS2 != null && dimsS2.Count == 1 && dimsS2[0].RefWhat == "trục S1" && rejected != null
                && Math.Abs(KtDatum.LoadGrid(prj()).E.First(q => q.Name == "S2").X1 - 2000 * nx) < 0.05,
                "S2: kích thước tới S1; gõ 0 (trùng S1) → từ chối: " + rejected);
        }
        catch (Exception ex) { ok(false, "ngoại lệ: " + ex); }
        finally { KtLinkAuto.On = wasOn; VnLisp.On = wasLisp; }
        return Done(dir, log, bad);
    }

    static int Done(string dir, StringBuilder log, int bad)
    {
        log.AppendLine("skewaxistest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // Written with a BOM so editors show the Vietnamese text correctly.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        // Exit code 0 means every check passed and 1 means at least one failed.
        return bad == 0 ? 0 : 1;
    }
}
