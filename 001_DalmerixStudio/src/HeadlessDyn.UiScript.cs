using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class HeadlessDyn
{
    /// <summary>Chạy một kịch bản dẫn giao diện lên tệp dựng sẵn. Kịch bản đi qua EditController, là đường mà người dùng thật bấm.</summary>
    public static int UiRun(string input, string dir, System.Text.StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        string stem = Path.GetFileNameWithoutExtension(input);
        CadDocument doc = DalmerixCad.Open(input);
        CadScene scene = CadScene.From(doc, stem);
        var editor = new CadEditor(doc, scene);
        var view = new ViewXf { W = 1400, H = 900 };
        var ctl = new EditController();
        ctl.Attach(editor, view);
        // Snapping is off so each click lands at the exact computed coordinates instead of being
        // pulled to nearby geometry.
        ctl.SnapOn = false;
        int bad = 0;
        Action<string, bool> ok = (what, good) => { log.AppendLine((good ? "ok   " : "LOI  ") + what); if (!good) bad++; };

        // 1) gõ CSO → giao diện được yêu cầu mở hộp cửa sổ
        int asked = -1;
        ctl.DoorDialogRequested += k => asked = k;
        ctl.Submit("CSO");
        ok("gõ CSO → giao diện được yêu cầu mở hộp cửa sổ (loại " + asked + ")", asked == 2);

        // 2) cửa dựng phải vào tường. Ứng viên = tường chưa mở nào có lỗ đo thấy giữa trung điểm một cạnh;
        //    bấm ở tâm cạnh là cách đặt cửa thật.
        Entity? host = null; double hx = 0, hy = 0;
        foreach (var w0 in doc.Entities.ToList().Where(KtModel.IsWall))
        {
            foreach (var L in KtEdit.Loops(KtDoors.SourceOf(doc, w0) ?? w0))
            {
                int k = L.Length / 2;
                for (int i = 0; i < k && host == null; i++)
                {
                    // The modulo wraps the last vertex back to the first, so the closing edge of
                    // the loop is also tested.
                    int j = (i + 1) % k;
                    // Edges under 2500 are skipped because flipping the door needs room for a
                    // shifted opening along the same edge.
                    if (Math.Sqrt(Math.Pow(L[2 * j] - L[2 * i], 2) + Math.Pow(L[2 * j + 1] - L[2 * i + 1], 2)) < 2500) continue; // chừa đủ một bộ dịch khi lật
                    // A wall with a source already has an opening; the loop stops here so only
                    // unopened walls become hosts.
                    if (KtDoors.SourceOf(doc, w0) != null) break;                                                               // tường đã mở không làm phép thử này
                    double mx = (L[2 * i] + L[2 * j]) / 2, my = (L[2 * i + 1] + L[2 * j + 1]) / 2;
                    var hit = KtDoors.WallPick(doc, w0, mx, my, out _);
                    // A depth between 80 and 400 means the midpoint hit a real wall thickness
                    // rather than a sliver or a thick mass.
                    if (hit != null && hit.Depth >= 80 && hit.Depth <= 400) { host = w0; hx = mx; hy = my; }
                }
            }
            if (host != null) break;
        }
        if (host == null) log.AppendLine("      (không có tường chưa liên kết đủ dài)");
        else
        {
            // The view is a 6000-wide window around the chosen midpoint, so screen-to-world
            // conversion stays precise.
            view.Fit(hx - 3000, hy - 3000, hx + 3000, hy + 3000);
            var wd1 = KtDoors.Samples(Path.Combine(KtDoors.FindLibrary(), "door.dwg"))
                .First(s => KtDoors.Norm(s.View ?? "").StartsWith("MAT BANG") && s.Name.Contains("1 cánh"));
            var op = DoorOpts.For(1);
            op.Width = 900;
            int before = doc.Entities.OfType<Insert>().Count();
            ctl.StartDoor(wd1, op);
            ok("StartDoor → dòng nhắc \"" + ctl.Prompt + "\"", ctl.Prompt.StartsWith("CỬA"));
            // The hover comes first because the click places the door where the hover preview was
            // computed.
            ctl.OnMove(view.Sx(hx), view.Sy(hy));             // hover: xem trước bám mép tường
            ctl.OnLeftDown(view.Sx(hx), view.Sy(hy), false);    // đặt cửa vào đúng vị trí đó
            // The highest handle is the newest entity, and the KT_AUTOFOOT mark separates the
            // placed door from other inserts.
            var ins = doc.Entities.OfType<Insert>().OrderByDescending(i => i.Handle).FirstOrDefault(i => Kx.Has(i, "KT_AUTOFOOT"));
            ok("bấm mép tường → " + ctl.Message, doc.Entities.OfType<Insert>().Count() == before + 1 && ins != null && ctl.Message.StartsWith("Đã đặt"));

            if (ins != null)
            {
                // 3) B lật bản lề (tỉ lệ Y đổi dấu), H lật hướng mở; diện tích tường giữ nguyên.
                Entity? host2 = doc.GetCadObject(Kx.Handle(ins, "KT_HOST")) as Entity;
                Func<double> holes = () => KtModel.Build(doc).RefsTo(host2, "KT_HOSTW").Sum(WallArea);
                double areaBefore = holes();
                double rot0 = ins.Rotation;
                double sy0 = ins.YScale;
                ctl.Submit("B");
                // A hinge flip is seen only as a change in the sign of the Y scale. The rotation
                // is logged but not checked.
                bool flip = Math.Sign(ins.YScale) != Math.Sign(sy0);
                double areaAfter = holes();
                ok(string.Format(CI, "B (lật bản lề): {0}; tỉ lệ Y đổi dấu {1}, góc {2:0.###}° → {3:0.###}°, diện tích tường giữ {4:0.###} = {5:0.###}",
                    ctl.Message, flip, rot0 * 180 / Math.PI, ins.Rotation * 180 / Math.PI, areaBefore, areaAfter),
                    flip && Math.Abs(areaBefore - areaAfter) < 1e-3 && GeomCheck(ins) == null);
                ctl.Submit("H");
                ok(string.Format(CI, "H (lật hướng mở): {0}; tường giữ {1}", ctl.Message, Math.Abs(holes() - areaBefore) < 1e-3),
                    Math.Abs(holes() - areaBefore) < 1e-3);
                // An empty input ends the door command, so the prompt should go back to the
                // general command prompt.
                ctl.Submit("");   // trống = hết lệnh cửa
                ok("Enter → hết lệnh cửa: \"" + ctl.Prompt.Substring(0, Math.Min(20, ctl.Prompt.Length)) + "…\"", ctl.Prompt.StartsWith("Lệnh"));
            }
        }

        // 4) cột K400 ở đầu tường ngang, tường thứ hai vuông góc tới góc
        double right = doc.Entities.Select(KtModel.Box).Where(b => b != null).Select(b => b![2]).DefaultIfEmpty(0).Max() + 30000;
        KtWalls.Make(editor, [new XY(right, 0), new XY(right + 3000, 0)], false, new WallOpts { Width = 200 }, out var made0);
        KtWalls.Make(editor, [new XY(right, 0), new XY(right, 3000)], false, new WallOpts { Width = 200 }, out var made1);
        var wh = made0.First(KtModel.IsWall);
        var wv = made1.First(KtModel.IsWall);
        view.Fit(right - 2000, -2000, right + 4000, 4000);
        ctl.Start("COT");
        ctl.Submit("K400");
        ctl.OnMove(view.Sx(right + 3000), view.Sy(0));
        // Clicking the far end of the horizontal wall centres the column on the wall end.
        ctl.OnLeftDown(view.Sx(right + 3000), view.Sy(0), false);   // mép ngoài đầu tường
        var col = doc.Entities.OfType<LwPolyline>().OrderByDescending(e => e.Handle)
            .FirstOrDefault(e => e.Layer.Name == "KT-COT");
        ctl.Submit("");
        ok("COT, K400, bấm → " + ctl.Message + (col != null ? $" ({col.Vertices.Count} đỉnh)" : ""),
            col != null && Math.Abs(Math.Abs(KtWalls.Area(KtEdit.Loops(col)[0])) - 160000) < 1);

        // 5) TTCOT trên tập chọn tường + cột: cột cắt bỏ đúng phần chồng
        editor.Selection.Clear();
        editor.Selection.Add(wh);
        editor.Selection.Add(col!);
        double areaCol0 = WallArea(wh);
        ctl.Start("TTCOT");
        var whole = doc.Entities.OfType<Region>().OrderByDescending(e => e.Handle).First(KtModel.IsWall);
        ok(string.Format(CI, "TTCOT trên tập chọn → {0}; diện tích {1:0.###} → {2:0.###} (cột 400 ở đầu tường: −200 × 200 = −40000)",
            ctl.Message, areaCol0, WallArea(whole)), Math.Abs(areaCol0 - WallArea(whole) - 40000) < 1);

        // 6) NTUONG trên tập chọn hai tường vuông góc → hợp thành một miếng
        editor.Selection.Clear();
        editor.Selection.Add(whole);
        editor.Selection.Add(wv);
        ctl.Start("NTUONG");
        var joined = doc.Entities.OfType<Region>().OrderByDescending(e => e.Handle).First(KtModel.IsWall);
        ok(string.Format(CI, "NTUONG trên tập chọn → {0}; diện tích {1:0.###}", ctl.Message, WallArea(joined)),
            ctl.Message.StartsWith("NTUONG: đã hợp") && whole.Document == null && wv.Document == null);

        // 7) chưa chọn tường: dòng nhắc gợi "NỐI TƯỜNG"
        editor.Selection.Clear();
        ctl.Submit("NTUONG");
        ok("gõ NTUONG khi chưa chọn → \"" + ctl.Prompt + "\"", ctl.Prompt.Contains("NỐI TƯỜNG"));
        ctl.Escape();

        log.AppendLine(bad == 0 ? "ĐẠT" : "LỖI " + bad);
        // The return value is 0 when every check passed and 1 otherwise, for use as a process exit
        // code.
        return bad == 0 ? 0 : 1;
    }

    private static double PolyArea(LwPolyline pl)
    {
        var cs = Curves.Of(pl, out _);
        double a = 0;
        // This is the shoelace sum over the chords. Each arc adds its circular-segment area R²(θ −
        // sin θ), which is halved together with the rest.
        foreach (var s in cs) { a += s.X0 * s.Y1 - s.X1 * s.Y0; if (s.IsArc) a += s.R * s.R * (s.Sw - Math.Sin(s.Sw)); }
        return Math.Abs(a / 2);
    }
}
