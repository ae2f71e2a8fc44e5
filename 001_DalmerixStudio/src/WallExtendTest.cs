using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Xác nhận <c>KEODAITUONG</c> kéo dài / cắt ngắn tường tới tường đích trên model thật:
/// lõi tới mặt tường đích, trục ghi lại, hoàn tác một bước, chạm tường xiên không khe, tự nối vào tường đích,
/// ghi/đọc lại.</summary>
internal static class WallExtendTest
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// The value is rounded to 2 decimals with an invariant culture, so 7890.004 prints as "7890".
    /// </summary>
    static string F(double v) => Math.Round(v, 2).ToString("0.##", CI);
    static string P(double x, double y) => F(x) + "," + F(y);

    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int bad = 0;
        void Check(bool cond, string what) { log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + what); if (!cond) bad++; }
        var doc = DalmerixCad.NewDocument();
        var editor = new CadEditor(doc, CadScene.From(doc, "wallext"));
        var ctl = new EditController();
        ctl.Attach(editor, new ViewXf { W = 1600, H = 1000 });
        // Tắt tự nối cho các bước đầu; bật lại ở bước tự nối.
        string mem0 = TorvoLia.UiMem.Get("wall_autojoin");
        TorvoLia.UiMem.Set("wall_autojoin", "0");

        void Cmd(string title, params string[] toks)
        {
            foreach (var t in toks) ctl.Submit(t);
            string msg = (ctl.Message ?? "").Replace("\n", " ");
            // The first Escape may only back out one level, so a second one is sent. This makes
            // sure the next command starts idle, and the failure is still counted.
            bool idle = ctl.IsIdle; if (!idle) { ctl.Escape(); ctl.Escape(); }
            log.AppendLine((idle ? "  ok   " : "  LỖI  ") + title + (msg.Length > 0 ? " — " + (msg.Length > 240 ? msg.Substring(0, 240) + "…" : msg) : ""));
            if (!idle) bad++;
        }
        // A hit within 50 drawing units of the point counts; the first argument narrows the search
        // to walls only.
        Entity? WallAt(double x, double y) => KtDoors.WallAt(doc, doc.Entities.Where(e => KtModel.IsWall(e)).ToList(), x, y, 50);
        // The fallback to the entity itself covers the case where SourceOf returns null.
        double[]? Core(Entity? e) => e is null ? null : KtModel.Box(KtDoors.SourceOf(doc, e) ?? e);

        try
        {
            ctl.View.Fit(-2000, -6000, 14000, 8000);
            Cmd("TU tường ngang", "TU", "D220", "V0", P(0, 0), P(5000, 0), "");
            Cmd("TU tường đứng x = 8000", "TU", "D220", "V0", P(8000, -2000), P(8000, 6000), "");
            Cmd("TU tường dài qua tường đứng", "TU", "D220", "V0", P(0, 4000), P(10000, 4000), "");

            // Kéo đầu tường ngang (0,0)-(5000,0) tới tường đứng x = 8000: lõi tới mặt gần 7890.
            Cmd("KEODAITUONG kéo dài", "KEODAITUONG", P(4900, 0), P(8000, 1000), "");
            var grown = Core(WallAt(2000, 0));
            Check(grown != null && Math.Abs(grown[2] - 7890) < 0.05 && Math.Abs(grown[0] - 0) < 0.05, "kéo dài: lõi từ 0 tới 7890 (" + (grown == null ? "không thấy" : F(grown[0]) + "…" + F(grown[2])) + ")");
            Check(KtWallTypes.ReadAxes(KtDoors.SourceOf(doc, WallAt(2000, 0)) ?? WallAt(2000, 0)!).Any(c => c.Pts.Any(p => Math.Abs(p.X - 7890) < 0.05)), "trục ghi lại đầu mới 7890");
            editor.Undo();
            var restored = Core(WallAt(2000, 0));
            Check(restored != null && Math.Abs(restored[2] - 5000) < 0.05, "hoàn tác một bước → về 5000 (" + (restored == null ? "-" : F(restored[2])) + ")");
            // Redo brings the extension back, so the "already touching" step below runs against
            // the extended wall.
            editor.Redo();

            // Cắt ngắn: tường dài về mặt gần của tường đứng (7890).
            Cmd("KEODAITUONG cắt ngắn", "KEODAITUONG", P(9900, 4000), P(8000, 1000), "");
            var cut = Core(WallAt(2000, 4000));
            Check(cut != null && Math.Abs(cut[2] - 7890) < 0.05, "cắt ngắn: tường dài về 7890 (" + (cut == null ? "-" : F(cut[2])) + ")");

            // Đã chạm → chỉ báo, không đổi.
            Cmd("KEODAITUONG khi đã chạm", "KEODAITUONG", P(7800, 0), P(8000, 1000), "");
            Check((ctl.Message ?? "").Contains("đã chạm"), "đã chạm → báo, không đổi");

            // Tường đích xiên: hai mép lõi của tường kéo dài phải chạm mặt tường xiên, không khe.
            Cmd("TU tường xiên", "TU", "D220", "V0", P(12000, -3000), P(16000, 5000), "");
            Cmd("TU tường ngắn", "TU", "D220", "V0", P(9000, -1000), P(11000, -1000), "");
            Cmd("KEODAITUONG tới tường xiên", "KEODAITUONG", P(10900, -1000), P(14000, 1000), "");
            var tgt = WallAt(10000, -1000)!;
            var td = KtDoors.SourceOf(doc, tgt) ?? tgt;
            var snap = KtEdit.Loops(td);
            // Khoảng cách có dấu tới mặt gần của tường xiên.
            double s5 = Math.Sqrt(5), fx = 12000 - 220 / s5, fy = -3000 + 110 / s5;
            // Signed distance from the near face, measured along the normal (2,-1)/√5. It is
            // positive past the face, into the slanted wall, and negative while there is still a
            // gap.
            double along(double x, double y) => ((x - fx) * 2 - (y - fy) * 1) / s5;
            double top = double.NaN, bot = double.NaN;
            if (snap.Count > 0)
            {
                var ly = snap[0];
                for (int i = 0; i + 1 < ly.Length; i += 2)
                {
                    double u = along(ly[i], ly[i + 1]);
                    // The short wall lies on y = -1000 with half thickness 110, so its core edges
                    // sit at y = -890 and y = -1110. The largest u on each edge is the vertex that
                    // reaches furthest toward the slanted wall.
                    if (Math.Abs(ly[i + 1] - (-890)) < 1) top = double.IsNaN(top) ? u : Math.Max(top, u);   // mép TRÊN
                    if (Math.Abs(ly[i + 1] - (-1110)) < 1) bot = double.IsNaN(bot) ? u : Math.Max(bot, u);  // mép DƯỚI
                }
            }
            // Both edges must reach the face (no gap). The smaller one must lie on the face,
            // within 0.05, so the cut follows the slant.
            Check(
                top >= -0.05 && bot >= -0.05 && Math.Min(top, bot) < 0.05,
                "tường xiên: hai mép lõi chạm mặt, không khe (mép trên " + F(top) + ", dưới " + F(bot) + ")");

            // Tự nối: tường mới kéo tới tường đứng thì hợp vào tường đích.
            TorvoLia.UiMem.Set("wall_autojoin", "1");
            Cmd("TU tường mới + KEODAITUONG tự nối", "TU", "D220", "V0", P(0, 2000), P(5000, 2000), "");
            // The count is taken after the new wall is drawn, so the only change measured is the
            // one KEODAITUONG makes.
            int wi = doc.Entities.Count(e => KtModel.IsWall(e));
            Cmd("KEODAITUONG tự nối", "KEODAITUONG", P(4900, 2000), P(8000, 1000), "");
            int wa = doc.Entities.Count(e => KtModel.IsWall(e));
            // Joining merges the extended wall into the target wall, so the wall count drops by
            // exactly one.
            Check(wa == wi - 1, "tự nối: hợp với tường đích (" + wi + " → " + wa + " tường) — " + (ctl.Message ?? "").Replace("\n", " "));

            // Ghi / đọc lại:
            string path = Path.Combine(dir, "wallextend.dwg");
            DalmerixCad.Save(doc, path);
            var rd = DalmerixCad.Open(path);
            Check(rd.Entities.Count(e => KtModel.IsWall(e)) == wa, "ghi / đọc lại");
        }
        catch (Exception ex) { Check(false, ex.ToString()); }
        finally { TorvoLia.UiMem.Set("wall_autojoin", mem0 ?? ""); }
        log.AppendLine("wallextendtest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
