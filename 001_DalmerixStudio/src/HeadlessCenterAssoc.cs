using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Test đường tâm kéo theo: CENTERLINE (vượt từ tim đến tim), dấu tâm DIMCENTER,
/// kéo theo khi DỜI/XOAY/CHÉP/TỈ LỆ, giữ qua ghi/đọc DWG và bỏ liên kết khi XÓA.</summary>
public static class HeadlessCenterAssoc
{
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    static string F(double v) => Math.Round(v, 3).ToString("0.###", CI);

    public static int Run(string dir, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        void Check(bool ok, string msg) { log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg); if (!ok) bad++; }
        try
        {
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "ctr")) { AfterStep = KtLinkAuto.Run };
            var ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.05, Cx = 5000, Cy = 2000 });
            // Gửi lệnh THEO ĐÚNG TRÌNH TỰ đã cho; xong thì dọn về rỗi.
            string Do(params string[] toks)
            {
                foreach (var t in toks) ctl.Submit(t);
                var m = ctl.Message ?? "";
                // Up to two Escapes return the controller to idle, so a command left waiting for
                // input cannot take in the next call's tokens.
                if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return m;
            }
            var line1 = new Line(new XYZ(0, 0, 0), new XYZ(4000, 0, 0));
            var line2 = new Line(new XYZ(0, 1000, 0), new XYZ(4000, 1000, 0));
            ed.AddEntities(new List<Entity> { line1, line2 }, "Hai đường");

            // (1) CENTERLINE giữa hai đường → đường tâm y = 500, vượt ra hai đầu
            var m1 = Do("CENTERLINE", "2000,0", "2000,1000");
            var ctLine = doc.Entities.OfType<Line>().FirstOrDefault(e => Kx.Has(e, "LORLEFEN_CENTERLINE"));
            double ctOver = ctLine != null ? Kx.Values(ctLine, "LORLEFEN_CENTERLINE").OfType<double>().FirstOrDefault() : -1;
            // The centre line overshoots both source lines by ctOver, so its start X is −ctOver;
            // the overshoot length is stored as the first double on the LORLEFEN_CENTERLINE tag.
            Check(ctLine != null && Math.Abs(ctLine.StartPoint.Y - 500) < 1e-9 && Math.Abs(ctLine.StartPoint.X + ctOver) < 1e-9 && ctLine.LineType?.Name == "CENTER",
                $"CENTERLINE: đường tâm y = 500, vượt {F(ctOver)}, kiểu CENTER, mang liên kết — {m1}");
            if (ctLine == null) return 1;
            // (2) DỜI đường 2 lên 1000 → đường tâm y = 1000 (cùng vượt)
            ed.Begin("Dời đường 2");
            try { ed.Move(new List<Entity> { line2 }, 0, 1000); } finally { ed.End(); }
            Check(Math.Abs(ctLine.StartPoint.Y - 1000) < 1e-9 && Math.Abs(ctLine.EndPoint.Y - 1000) < 1e-9,
                $"dời đường 2 lên 1000 → đường tâm theo (y = {F(ctLine.StartPoint.Y)})");
            ed.Undo();
            // Hoàn tác MỘT bước phải trả cả đường 2 + đường tâm
            Check(Math.Abs(ctLine.StartPoint.Y - 500) < 1e-9 && Math.Abs(line2.StartPoint.Y - 1000) < 1e-9,
                "hoàn tác một bước: đường 2 + đường tâm về chỗ cũ");
            // (3) XOAY đường 1 quanh gốc 5°
            ed.Begin("Xoay đường 1");
            try { ed.Rotate(new List<Entity> { line1 }, 0, 0, 5 * Math.PI / 180); } finally { ed.End(); }
            // After line1 is rotated, the centre line must run from the midpoint of the two start
            // points, (0, 500), to the midpoint of the two end points, then extend by ctOver in
            // that direction.
            double mxx = (line1.EndPoint.X + 4000) / 2, mxy = (line1.EndPoint.Y + 1000) / 2;
            double dx = mxx - 0, dy = mxy - 500; double len = Math.Sqrt(dx * dx + dy * dy);
            double wantY = mxy + dy / len * ctOver, wantX = -dx / len * ctOver;
            Check(Math.Abs(ctLine.EndPoint.Y - wantY) < 1e-6 && Math.Abs(ctLine.StartPoint.X - wantX) < 1e-6,
                $"xoay đường 1 quanh gốc 5° → đường tâm qua giữa hai đầu, vượt {F(ctOver)} (y cuối {F(ctLine.EndPoint.Y)} / {F(wantY)})");
            ed.Undo();
            // (4) CHÉP cả bộ {line1, line2, ctLine} lên 5000, dời đường 2 bản chép → đường tâm bản chép theo (y = 6000)
            List<Entity>? cp;
            ed.Begin("Chép");
            try { cp = ed.Copy(new List<Entity> { line1, line2, ctLine }, 0, 5000); } finally { ed.End(); }
            var cpCt = cp?.OfType<Line>().FirstOrDefault(e => Kx.Has(e, "LORLEFEN_CENTERLINE"));
            // The copied line2 is told apart from the copied line1 by its start Y: 1000 + 5000 =
            // 6000.
            var cpL2 = cp?.OfType<Line>().FirstOrDefault(e => !Kx.Has(e, "LORLEFEN_CENTERLINE") && Math.Abs(e.StartPoint.Y - 6000) < 1e-6);
            if (cpCt != null && cpL2 != null)
            {
                ed.Begin("Dời bản chép");
                try { ed.Move(new List<Entity> { cpL2 }, 0, 1000); } finally { ed.End(); }
            }
            // The copy's centre line is also expected at 6000 after the copied line2 moves, which
            // shows it follows the copied pair and not the original.
            Check(cpCt != null && cpL2 != null && Math.Abs(cpCt.StartPoint.Y - 6000) < 1e-9 && Math.Abs(ctLine.StartPoint.Y - 500) < 1e-9,
                $"chép cả bộ lên 5000, dời đường 2 bản chép → đường tâm BẢN CHÉP y = {(cpCt != null ? F(cpCt.StartPoint.Y) : "-")}, đường tâm gốc giữ {F(ctLine.StartPoint.Y)}");
            // (5) DIMCENTER với kích cỡ dấu tâm âm; tỉ lệ đường tròn ×2 → dấu tâm kéo theo
            var cir = new Circle { Center = new XYZ(8000, 0, 0), Radius = 500 };
            ed.AddEntities(new List<Entity> { cir }, "Tròn");
            var dstyle = doc.DimensionStyles.FirstOrDefault(s => doc.Header.CurrentDimensionStyleName == s.Name) ?? doc.DimensionStyles.First();
            // A negative centre-mark size gives both a mark and extension lines (six strokes); the
            // style is restored right after so later drawing is not affected.
            double oldCm = dstyle.CenterMarkSize; dstyle.CenterMarkSize = -50;
            var m3 = Do("DIMCENTER", "8500,0");
            dstyle.CenterMarkSize = oldCm;
            System.Func<List<Entity>> viewCt = () => doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_CENTERMARK")).ToList();
            var ct0 = viewCt();
            // tầm dấu tâm: nét xa tâm nhất theo trục X
            double span0 = ct0.OfType<Line>().Max(l => Math.Max(Math.Abs(l.StartPoint.X - 8000), Math.Abs(l.EndPoint.X - 8000)));
            ed.Begin("Tỉ lệ tròn");
            try { ed.Scale(new List<Entity> { cir }, 8000, 0, 2); } finally { ed.End(); }
            var ct1 = viewCt();
            double span1 = ct1.Count > 0 ? ct1.OfType<Line>().Max(l => Math.Max(Math.Abs(l.StartPoint.X - 8000), Math.Abs(l.EndPoint.X - 8000))) : 0;
            // After scaling ×2 the radius is 1000, so the farthest stroke reaches 1000 plus the
            // mark gap of 50, scaled by DIMSCALE when that is positive.
            Check(ct0.Count == 6 && ct1.Count == 6 && Math.Abs(span1 - (1000 + Math.Abs(dstyle.ScaleFactor > 0 ? 50 * dstyle.ScaleFactor : 50))) < 1e-6 && span1 > span0,
                $"DIMCENTER (âm): {ct0.Count} nét, tầm {F(span0)} → tỉ lệ đường tròn ×2: {ct1.Count} nét, tầm {F(span1)} — {m3}");
            ed.Undo();
            Check(Math.Abs(viewCt().OfType<Line>().Max(l => Math.Abs(l.EndPoint.X - 8000)) - span0) < 1e-6 && Math.Abs(cir.Radius - 500) < 1e-9,
                "hoàn tác: đường tròn + dấu tâm như cũ");
            // Ghi/đọc DWG: liên kết đường tâm phải còn sau khi nạp lại, kéo theo khi sửa tiếp.
            string ctrData = Path.Combine(dir, "centertest.dwg");
            DalmerixCad.Save(doc, ctrData);
            var doc3 = DalmerixCad.Open(ctrData);
            var ed3 = new CadEditor(doc3, CadScene.From(doc3, "ctr2")) { AfterStep = KtLinkAuto.Run };
            var l1x = doc3.Entities.OfType<Line>().First(e => !Kx.Has(e, "LORLEFEN_CENTERLINE") && Math.Abs(e.StartPoint.Y - 1000) < 1e-6 && Math.Abs(e.EndPoint.X - 4000) < 1e-6);
            // The links must survive saving and reloading: moving the reloaded line2 down 400
            // moves the centre line from 500 to 300.
            var ctx = doc3.Entities.OfType<Line>().First(e => Kx.Has(e, "LORLEFEN_CENTERLINE") && Math.Abs(e.StartPoint.Y - 500) < 1e-6);
            ed3.Begin("Dời");
            try { ed3.Move(new List<Entity> { l1x }, 0, -400); } finally { ed3.End(); }
            Check(Math.Abs(ctx.StartPoint.Y - 300) < 1e-9, $"ghi / đọc DWG → dời đường 2 xuống 400 → đường tâm y = {F(ctx.StartPoint.Y)}");
            ed3.Begin("Xóa");
            try { ed3.Delete(new List<Entity> { l1x }); } finally { ed3.End(); }
            // Deleting a source line keeps the centre line in the drawing but removes its link
            // tag.
            Check(ctx.Document != null && !Kx.Has(ctx, "LORLEFEN_CENTERLINE"), "xóa đường gốc → đường tâm giữ, bỏ liên kết");
        }
        catch (Exception ex) { Check(false, "ngoại lệ: " + ex); }
        log.AppendLine($"centertest: {(bad == 0 ? "ĐẠT" : $"{bad} lỗi")}");
        return bad == 0 ? 0 : 1;
    }
}
