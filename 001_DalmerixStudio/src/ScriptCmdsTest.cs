using System.Text;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

internal static class ScriptCmdsTest
{
    /// <summary>Một hình chữ nhật bằng bốn đoạn thẳng — hình nguồn cho trim/offset/fillet.</summary>
    public static List<Seg> Rect(double x0, double y0, double x1, double y1) =>
        new()
        {
            Seg.Line(x0, y0, x1, y0), Seg.Line(x1, y0, x1, y1),
            Seg.Line(x1, y1, x0, y1), Seg.Line(x0, y1, x0, y0),
        };
}

/// <summary>
/// Kịch bản kiểm <b>3DMOVE, 3DROTATE, MIRROR3D, SLICE, INTERFERE trên khối thật qua lệnh</b>.
/// Chạy cùng kho công cụ thật của Dalmerix:
/// <see cref="ScriptCmds"/> → <see cref="AcisWriter"/> → xem lại bằng <see cref="ScriptCmds.SolidBox"/>.
/// </summary>
public static class HeadlessSolid4
{
    /// <summary>
    /// Coordinates are typed as text and split on commas, so the invariant culture keeps the
    /// decimal point a period in every locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Rounding to three decimals keeps log output short and stable. For example, 0.0250000001
    /// prints as 0.025.
    /// </summary>
    static string F(double v) => Math.Round(v, 3).ToString("0.###", CI);

    static string P(double x, double y) => x.ToString(CI) + "," + y.ToString(CI);

    static string B(double[]? b) => b == null ? "-" : "[" + string.Join(", ", b.Select(v => F(v))) + "]";

    /// <summary>Bao có khớp <c>w</c> (có dung sai) không.</summary>
    static bool Near(double[]? b, params double[] w)
    {
        if (b == null) return false;
        for (int i = 0; i < 6; i++)
        {
            if (Math.Abs(b[i] - w[i]) > 0.5) return false;
        }
        return true;
    }

    /// <summary>Dựng kịch bản; trả 0 nếu mọi bài ĐẠT, 1 nếu có lỗi.</summary>
    public static int Run(string dir, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        void Chk(bool cond, string what)
        {
            log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + what);
            if (!cond) bad++;
        }
        try
        {
            CadDocument doc = DalmerixCad.NewDocument();
            CadEditor ed = new(doc, CadScene.From(doc, "solid4"));
            EditController ctl = new();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.10, Cx = 2000, Cy = 2000 });

            /// <summary>Gõ một chuỗi toạ độ/đáp lời, trả thông điệp cuối; lệnh chưa xong thì thoát lệnh và đánh dấu thông điệp.</summary>
            string Play(params string[] toks)
            {
                foreach (string t in toks) ctl.Submit(t);
                string m = (ctl.Message ?? "").Replace("\n", " ");
                if (!ctl.IsIdle) { m = "CHƯA XONG: " + m; ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return m;
            }
            /// <summary>Khối hộp đặt trực tiếp: đáy chữ nhật [x0,x1]×[y0,y1], đứng từ z0 lên z1.</summary>
            Solid3D Box(double x0, double y0, double z0, double x1, double y1, double z1)
            {
                Solid3D s = new();
                s.AcisData = AcisWriter.Solid(AcisWriter.Prism(new[] { x0, y0, x1, y0, x1, y1, x0, y1 }, z0, z1 - z0));
                return s;
            }
            /// <summary>Thể tích tuyệt đối của vật rắn xem lại từ hình học.</summary>
            double Vol(Solid3D s) => Math.Abs(AcisWriter.MeshVolume(s.AcisData!));

            // Cảnh: hộp đế 1 m × 0,5 m × 0,2 m = 0,1 m³.
            Solid3D box = Box(0, 0, 0, 1000, 500, 200);
            // Each later case undoes its change, so the base box is back at its original state
            // before the next command.
            ed.AddEntities(new List<Entity> { box }, "Hộp");
            const string Scene = "C";

            // --- 3DMOVE: gốc (0,0) → (100,0), z 300: hộp dời (100, 0, 300) ---
            string mv = Play("3DMOVE", Scene, P(-10, -10), P(1010, 510), "", P(0, 0), P(100, 0), "300");
            Chk(Near(ScriptCmds.SolidBox(box.AcisData!), 100, 0, 300, 1100, 500, 500),
                "3DMOVE (100, 0, 300): khung " + B(ScriptCmds.SolidBox(box.AcisData!)) + " — " + mv);
            ed.Undo();
            Chk(Near(ScriptCmds.SolidBox(box.AcisData!), 0, 0, 0, 1000, 500, 200), "hoàn tác 3DMOVE");

            // --- 3DROTATE quanh trục X qua gốc, 90°: khung phải thành [0, −200, 0, 1000, 0, 500], thể tích giữ nguyên ---
            string rx = Play("3DROTATE", Scene, P(-10, -10), P(1010, 510), "", "X", P(0, 0), "0", "90");
            double[] rb = ScriptCmds.SolidBox(box.AcisData!)!;
            // The volume must stay 1000 × 500 × 200 = 1e8 mm³ within 1e5.
            Chk(Near(rb, 0, -200, 0, 1000, 0, 500) && Math.Abs(Vol(box) - 1e8) < 1e5,
                "3DROTATE 90° quanh trục X: khung " + B(rb) + " (lời giải [0, −200, 0, 1000, 0, 500]), thể tích "
                    + F(Vol(box) / 1e9) + " m³ — " + rx);
            ed.Undo();

            // --- 3DROTATE 180° quanh trục nằm ngang qua hai điểm (đường chéo đáy): khối lật xuống dưới z = 0 ---
            string ry = Play("3DROTATE", Scene, P(-10, -10), P(1010, 510), "", "P", P(0, 0), P(1000, 500), "0", "180");
            double[] rb2 = ScriptCmds.SolidBox(box.AcisData!)!;
            // A half turn about a horizontal axis at z = 0 negates z. The top at 200 moves to −200
            // and the bottom stays at 0.
            Chk(rb2 != null && Math.Abs(rb2[5]) < 1 && Math.Abs(rb2[2] + 200) < 1,
                "3DROTATE 180° quanh trục nằm ngang qua hai điểm (đường chéo đáy): khối lật xuống dưới z = 0 — khung "
                + B(rb2) + " — " + ry);
            ed.Undo();

            // --- MIRROR3D qua mặt XY tại z = −100, giữ gốc (K): bản đối xứng nằm ở z ∈ [−400, −200] ---
            string m1 = Play("MIRROR3D", Scene, P(-10, -10), P(1010, 510), "", "XY", P(0, 0), "-100", "K");
            var mir = doc.Entities.OfType<Solid3D>().Where(s => !ReferenceEquals(s, box)).ToList();
            Chk(mir.Count == 1 && Near(ScriptCmds.SolidBox(mir[0].AcisData!), 0, 0, -400, 1000, 500, -200)
                && Near(ScriptCmds.SolidBox(box.AcisData!), 0, 0, 0, 1000, 500, 200),
                "MIRROR3D qua mặt XY z = −100, giữ gốc: bản đối xứng khung "
                    + (mir.Count > 0 ? B(ScriptCmds.SolidBox(mir[0].AcisData!)) : "-") + " — " + m1);
            ed.Undo();

            // --- MIRROR3D mặt ĐỨNG qua hai điểm, thay gốc: mặt phẳng x = 1500 (đi qua hai điểm và song song trục Z) ---
            string m2 = Play("MIRROR3D", Scene, P(-10, -10), P(1010, 510), "", "P", P(1500, 0), P(1500, 100), "C");
            Chk(doc.Entities.OfType<Solid3D>().Count() == 1
                && Near(ScriptCmds.SolidBox(box.AcisData!), 2000, 0, 0, 3000, 500, 200),
                "MIRROR3D qua mặt đứng x = 1500, thay gốc: khung " + B(ScriptCmds.SolidBox(box.AcisData!)) + " — " + m2);
            ed.Undo();

            // --- SLICE mặt XY z = 50, B (giữ cả hai): thể tích 0,025 + 0,075 = 0,1 m³ ---
            string sl = Play("SLICE", Scene, P(-10, -10), P(1010, 510), "", "XY", P(0, 0), "50", "B");
            var parts = doc.Entities.OfType<Solid3D>().ToList();
            var vols = parts.Select(Vol).OrderBy(x => x).ToList();
            // The cut at z = 50 gives 1000 × 500 × 50 = 2.5e7 mm³ and 1000 × 500 × 150 = 7.5e7
            // mm³. Volumes are sorted so the order of the parts does not matter.
            Chk(parts.Count == 2 && Math.Abs(vols[0] - 2.5e7) < 1e4 && Math.Abs(vols[1] - 7.5e7) < 1e4,
                "SLICE mặt XY z = 50, giữ cả hai: 2 khối " + string.Join(" + ", vols.Select(x => F(x / 1e9))) + " m³ (0,025 + 0,075) — " + sl);
            ed.Undo();

            // --- SLICE mặt đứng x = 300, phía dương giữ lại: khung [0,0,0, 300,500,200] ---
            string sr = Play("SLICE", Scene, P(-10, -10), P(1010, 510), "", "P", P(300, -100), P(300, 600), "D");
            parts = doc.Entities.OfType<Solid3D>().ToList();
            double[]? sr1 = parts.Count == 1 ? ScriptCmds.SolidBox(parts[0].AcisData!) : null;
            Chk(parts.Count == 1 && Near(sr1, 0, 0, 0, 300, 500, 200),
                "SLICE mặt đứng x = 300 (hướng +Y — trái = −X), giữ phía dương: khung " + B(sr1) + " — " + sr);
            ed.Undo();

            // --- INTERFERE: thêm Hộp 2 (800..1800 × 300..1300 × 100..600), trùng trên 200 × 200 × 100 mm ---
            Solid3D box2 = Box(800, 300, 100, 1800, 1300, 600);
            ed.AddEntities(new List<Entity> { box2 }, "Hộp 2");
            string ix = Play("INTERFERE", Scene, P(-10, -10), P(1810, 1310), "", "");
            // The interference solid is found by its layer name, not by its position in the entity
            // list.
            var ov = doc.Entities.OfType<Solid3D>().Where(s => s.Layer?.Name == "LORLEFEN-GIAOTHOA").ToList();
            Chk(ov.Count == 1 && Math.Abs(Vol(ov[0]) - 4e6) < 100,
                "INTERFERE hai hộp chồng 200 × 200 × 100: " + ov.Count + " khối giao thoa "
                    + (ov.Count > 0 ? F(Vol(ov[0]) / 1e6) + " dm³" : "") + " — " + ix);

            // --- ghi rồi đọc DWG: 3 khối (hai hộp + phần giao thoa) đọc lại được hình ---
            string path = Path.Combine(dir, "solid4.dwg");
            DalmerixCad.Save(doc, path);
            CadDocument back = DalmerixCad.Open(path);
            // The three solids are the base box, box 2 and the interference solid, since no undo
            // follows INTERFERE.
            Chk(back.Entities.OfType<Solid3D>().Count() == 3 && back.Entities.OfType<Solid3D>()
                .All(s => ScriptCmds.SolidBox(s.AcisData!) != null), "ghi / đọc DWG: 3 khối đọc lại được hình");
        }
        catch (Exception ex)
        {
            // Any exception counts as one failure and skips the remaining checks.
            Chk(false, "ngoại lệ: " + ex);
        }
        log.AppendLine("solid4test: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        return bad == 0 ? 0 : 1;
    }
}
/// <summary>
/// <b>Plugin .NET — bài kiểm headless</b>: nạp plugin thật từ DLL, chạy lệnh do
/// plugin đăng ký, hàm LISP, lỗi trong lệnh, rồi ghi DWG.
/// </summary>
public static class HeadlessPlugin
{
    public static int Run(string dir, string dll, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        void Chk(bool cond, string what)
        { log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + what); if (!cond) bad++; }

        Dalmerix.Studio.Plugins.PluginLoader.Init();
        CadDocument doc = DalmerixCad.NewDocument();
        CadEditor ed = new(doc, CadScene.From(doc, "plugin"));
        EditController ctl = new();
        var view = new ViewXf { W = 1000, H = 600 };
        view.Fit(-500, -500, 3000, 2000);
        ctl.Attach(ed, view);
        string err;
        try
        {
            Dalmerix.Studio.Plugins.PluginLoader.Info? info = Dalmerix.Studio.Plugins.PluginLoader.Load(dll, out err);
            Chk(info != null, "nạp " + Path.GetFileName(dll) + (info != null
                ? ": lệnh " + string.Join(" ", info.Commands) + "; LISP " + string.Join(" ", info.Lisp) +
                  (info.Notes.Count > 0 ? "; lưu ý " + string.Join("; ", info.Notes) : "")
                : " — " + err));
            // Returns before the summary line is written, because no later check can run without
            // the plugin.
            if (info == null) return 1;
            Chk(info.Commands.Contains("VEVUONG") && info.Commands.Contains("DEMDT") &&
                info.Lisp.Contains("LORLEFEN-MAU-TONG") && info.Lisp.Contains("LORLEFEN-MAU-PHIENBAN"),
                "đủ lệnh + hàm LISP (cả hàm đăng ký trong Initialize)");

            // Lệnh hỏi điểm + cạnh rồi vẽ hình vuông.
            foreach (string t in new[] { "VEVUONG", "0,0", "500" }) ctl.Submit(t);
            var sq = doc.Entities.OfType<LwPolyline>().FirstOrDefault(x => x.IsClosed && x.Vertices.Count == 4);
            // Shoelace formula over the four vertices. The index wraps with % 4 to close the loop.
            // A 500 side gives 250000.
            double area = sq == null ? 0 : Math.Abs(sq.Vertices.Select((v, i) =>
                {
                    var n = sq.Vertices[(i + 1) % 4];
                    return v.Location.X * n.Location.Y - n.Location.X * v.Location.Y;
                }).Sum()) / 2;
            Chk(sq != null && Math.Abs(area - 250000) < 1e-6 && ctl.IsIdle, "VEVUONG (hỏi điểm + cạnh như lệnh có sẵn): hình vuông diện tích " + area
                + " [" + ctl.Message + "]");
            foreach (string t in new[] { "VVUONG", "1000,0", "200" }) ctl.Submit(t);
            // The alias must produce a second closed four-vertex polyline.
            Chk(doc.Entities.OfType<LwPolyline>().Count(x => x.IsClosed && x.Vertices.Count == 4) == 2, "gõ tắt VVUONG");
            ed.Undo();
            // A single undo must remove the whole plugin command, leaving only the first square.
            Chk(doc.Entities.OfType<LwPolyline>().Count() == 1, "hoàn tác lệnh plugin (một bước)");

            // Lệnh void → báo cáo.
            ctl.Submit("DEMDT");
            Chk(ctl.LastReport.Contains("LWPOLYLINE") && ctl.IsIdle, "lệnh void DEMDT → báo cáo: " + ctl.LastReport.Replace("\n", " | "));

            // Hàm LISP mới + gọi từ REPL + lỗi bắt được.
            ctl.Submit("(setq ZZ (list (lorlefen-mau-tong 1 2 3.5) (lorlefen-mau-phienban)))");
            // The value is read from the LISP VM global set by the REPL line above, not from the
            // command message.
            string rz = Dalmerix.Studio.Lisp.LispFmt.Str(Dalmerix.Studio.Lisp.LispRun.Vm.Get("ZZ"), true);
            Chk(rz.StartsWith("(6.5 \"LorlefenPluginMau 1.0"), "hàm LISP của plugin: " + rz);
            // Passing a string to the sum function must raise an error that vl-catch-all-apply
            // catches, so the predicate returns T.
            ctl.Submit("(setq ZZ (vl-catch-all-error-p (vl-catch-all-apply 'lorlefen-mau-tong '(1 \"x\"))))");
            Chk(Dalmerix.Studio.Lisp.LispFmt.Str(Dalmerix.Studio.Lisp.LispRun.Vm.Get("ZZ"), true) == "T",
                "lỗi trong hàm LISP plugin → lỗi LISP bắt được");

            // Nạp lại cùng file bị từ chối; tên trùng lệnh có sẵn bị từ chối.
            Dalmerix.Studio.Plugins.PluginLoader.Info? again = Dalmerix.Studio.Plugins.PluginLoader.Load(dll, out string err2);
            Chk(again == null && err2.Contains("đã nạp"), "nạp lại cùng tệp bị từ chối: " + err2);
            // Register returns an error text on conflict and null on success.
            string? clash = ScriptCmds.Register("MOVE", "x", "", _ => Enumerable.Empty<Ask>());
            string? clashLine = ScriptCmds.Register("LINE", "x", "", _ => Enumerable.Empty<Ask>());
            Chk(clash != null && clashLine != null, "lệnh plugin trùng lệnh có sẵn bị từ chối: " + clash);
            var clashAlias = new List<string>();
            // Alias M is already taken, so it is dropped while PLGT is accepted. Dropped aliases
            // are collected in clashAlias.
            string? clash2 = ScriptCmds.Register("PLGTHU", "Thử", "M PLGT", c => Boom(c), clashAlias);
            Chk(clash2 == null && clashAlias.Contains("M") && ScriptCmds.Alias("PLGT") == "PLGTHU",
                "gõ tắt trùng (M) bị bỏ, gõ tắt mới nhận");

            // Lệnh ném lỗi: Lorlefen bắt, lệnh kết thúc.
            ctl.Submit("PLGT");
            ctl.Submit("0,0");
            Chk(ctl.IsIdle && ctl.Message.Contains("lỗi thử"), "lệnh lỗi giữa chừng: Lorlefen không văng, lệnh kết thúc [" + ctl.Message + "]");

            // PLUGINS trên bàn lệnh liệt kê plugin.
            ctl.Submit("PLUGINS");
            Chk(ctl.LastReport.Contains("LorlefenPluginMau") && ctl.LastReport.Contains("VEVUONG"), "PLUGINS liệt kê plugin");
            // Escape is sent only if the listing left the controller waiting for input.
            if (!ctl.IsIdle) ctl.Escape();

            // Ghi ra DWG.
            string outp = Path.Combine(dir, "plugintest.dwg");
            DalmerixCad.Save(doc, outp);
            log.AppendLine("ghi " + outp);
        }
        catch (Exception ex)
        {
            // Failures are counted directly here because Chk is only meant to record results from
            // completed checks.
            bad++;
            log.AppendLine("  SAI   ngoại lệ: " + ex);
        }
        log.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        return bad == 0 ? 0 : 1;
    }

    static IEnumerable<Dalmerix.Studio.Ask> Boom(Dalmerix.Studio.ScriptCtx c)
    {
        yield return c.Point("điểm");
        throw new InvalidOperationException("lỗi thử của plugin");
    }
}
