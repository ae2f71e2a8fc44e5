/*
 * Exercises element splitting and several other drawing commands end to end. It types command
 * tokens into an EditController attached to a fresh document, then inspects the entities the
 * commands leave behind. Every check adds a pass or fail line to a shared log and counts failures.
 * All scenarios share one document and run in order, so each uses its own coordinates, and the
 * wall auto-join setting is off for the run and restored in a finally block. The log is written to
 * report.txt in the given folder and echoed to the console, and the result is 0 only when no check
 * failed.
 */
namespace Dalmerix.Studio;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Types = ACadSharp.Types;

static class WallSplitTest
{
    /// <summary>
    /// Invariant culture makes formatted numbers use a dot as the decimal separator on any machine,
    /// so the comma in P can only mean the x,y separator.
    /// </summary>
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros, e.g. 2000.0 gives "2000" and 1.5 gives
    /// "1.5".
    /// </summary>
    static string F(double v) => Math.Round(v, 2).ToString("0.##", CI);
    /// <summary>
    /// Example: P(2000, 30) gives "2000,30".
    /// </summary>
    static string P(double x, double y) => F(x) + "," + F(y);                 // tọa độ sạch cho command-line

    // 0 nếu ĐẠT — tách tường (SPLITELEMENT / TACHTUONG). Tường thẳng và tường chữ L: diện tích
    // lõi giữ nguyên, mỗi nửa một hatch, vữa tách theo hai tường, hoàn tác / làm lại; đường
    // thẳng thường: chia hai; đặt trong ô cửa: từ chối, cửa về đúng nửa chứa nó; ngăn phòng
    // (ROOMSEPARATION); trục MATCHLINE; bãi đỗ PARKING 90°/60°; lưu → mở lại.
    public static int Run(string dir)
    {
        // The folder must exist before report.txt and the dwg files are written into it.
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int bad = 0;
        // A false condition both logs a failure line and raises bad, which decides the exit code.
        Action<bool, string> ok = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "wallsplit")) { AfterStep = KtLinkAuto.Run };
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
        // The old value is kept so the finally block can put it back, with null written back as an
        // empty string.
        string idfiles = TorvoLia.UiMem.Get("wall_autojoin");
        TorvoLia.UiMem.Set("wall_autojoin", "0");                 // tắt tự nối tường trong lúc thử
        // Submits each token in order as if typed and keeps the controller message on one line. If
        // the command is still waiting for input, it presses Escape twice so the next scenario
        // starts from idle.
        string send(params string[] toks)
        {
            foreach (var t in toks) ctl.Submit(t);
            var msg = (ctl.Message ?? "").Replace("\n", " ");
            if (!ctl.IsIdle) { ctl.Escape(); ctl.Escape(); }
            return msg;
        }
        // Re-queried on each call because splits add walls to the document.
        Func<List<Entity>> walls = () => [.. doc.Entities.Where(KtModel.IsWall)];
        // Measures the source wall's core, falling back to the entity itself when SourceOf returns
        // null, by unioning its loops. Split checks compare this before and after.
        Func<Entity, double> area = (tew) =>
        {                                                // diện tích lõi tường nguồn
            var src = KtDoors.SourceOf(doc, tew) ?? tew;
            return PolyOps.Area(PolyOps.Union(new[] { KtEdit.Loops(src) }));
        };
        // Finds the wall near a point, passing 50 as the search distance.
        Func<double, double, Entity> at = (x, y) => KtDoors.WallAt(doc, walls(), x, y, 50);
        // Box of the source wall. The checks below compare index 0 and index 2 against the wall's
        // x extents.
        Func<Entity?, double[]?> bx = e => e == null ? null : KtModel.Box(KtDoors.SourceOf(doc, e) ?? e);
        // Counts hatches that point to the wall through KT_OWNER. The Document check leaves out
        // hatches no longer in the document.
        Func<Entity, int> hatches = w => KtModel.Build(doc).RefsTo(w, "KT_OWNER").OfType<Hatch>()
            .Count(h => h.Document != null);
        try
        {
            ctl.View.Fit(-2000, -3000, 22000, 9000);
            ok(ScriptCmds.Alias("SPLITELEMENT") != null && ScriptCmds.Alias("TACHTUONG") != null,
                "tên lệnh SPLITELEMENT / TACHTUONG");

            // --- Tường thẳng tách giữa: hai nửa, diện tích giữ nguyên, hatch mỗi nửa, hoàn tác ---
            send("TU", "D220", "V0", "M1", P(0, 0), P(6000, 0), "");          // tường 0..6000, trục y=0
            // Wall count and hatch count are taken before the split so the checks can compare
            // against them.
            int n0 = walls().Count;
            var w0 = at(3000, 0); double tot0 = area(w0); int hatch0 = w0 is null ? 0 : hatches(w0);
            string m1 = send("SPLITELEMENT", P(2000, 30), "");                // ngắm lệch 30 mm: chiếu lên trục x=2000
            var lo = at(1000, 0); var hi = at(4000, 0);
            var fLo = bx(lo); var fHi = bx(hi);
            // The split must add exactly one wall, with distinct walls on each side of x = 2000.
            ok(walls().Count == n0 + 1 && lo is not null && hi is not null && !ReferenceEquals(lo, hi),
                $"tách tường thẳng tại x = 2000 → hai tường ({n0} → {walls().Count}) — {m1}");
            // The lower core must span 0 to 2000 and the upper 2000 to 6000, each end within 0.05.
            ok(fLo is not null && fHi is not null && Math.Abs(fLo[0]) < .05 && Math.Abs(fLo[2] - 2000) < .05
                && Math.Abs(fHi[0] - 2000) < .05 && Math.Abs(fHi[2] - 6000) < .05,
                $"lõi 0…2000 và 2000…6000 ({(fLo is null ? "-" : F(fLo[0]) + "…" + F(fLo[2]))} / {(fHi is null ? "-" : F(fHi[0]) + "…" + F(fHi[2]))})");
            double aLo = lo is null ? 0 : area(lo), aHi = hi is null ? 0 : area(hi);
            // The lower half must be 2000 × 220 = 440000, and both halves together must match the
            // original area within 1.
            ok(Math.Abs(aLo + aHi - tot0) < 1 && Math.Abs(aLo - 440000) < 1,
                $"diện tích giữ: {F(aLo)} + {F(aHi)} = {F(aLo + aHi)} (trước {F(tot0)})");
            ok(hatch0 == 1 && lo != null && hi != null && hatches(lo) == 1 && hatches(hi) == 1,
                $"mỗi tường một hatch (trước {hatch0})");
            // The new wall's axis must have two points and start at the split point.
            ok(hi != null && KtWallTypes.ReadAxes(hi).Count == 1 && KtWallTypes.ReadAxes(hi)[0].Pts.Count == 2
                && Math.Abs(KtWallTypes.ReadAxes(hi)[0].Pts[0].X - 2000) < 1e-6,
                "trục tường mới (2000,0)→(6000,0)");
            // One Undo must restore the single wall, so the split is recorded as one step.
            ed.Undo();
            ok(walls().Count == n0 && Math.Abs(area(at(3000, 0)!) - tot0) < 1, "hoàn tác một bước → một tường như cũ");
            ed.Redo();
            ok(walls().Count == n0 + 1, "làm lại → hai tường");

            // --- Đúng các đầu tường: không tách được, nói lý do ---
            string rRim = send("SPLITELEMENT", P(6000, 0), "");
            // A pick on the wall end at x = 6000 must leave the count unchanged and give a message
            // containing "đầu".
            ok(walls().Count == n0 + 1 && rRim.Contains("đầu"), $"bấm đúng đầu tường → từ chối: {rRim}");

            // --- Tường chữ L: tách trên nhánh ngang — nửa sau giữ góc + nhánh đứng ---
            send("TU", "D220", "V15", "M1", P(10000, 0), P(16000, 0), P(16000, 5000), "");
            // The L wall runs from 10000 to 16000 along y = 0, then up to y = 5000.
            var lA = at(13000, 0); double tot1 = area(lA); int n1 = walls().Count;
            string m2 = send("TACHTUONG", P(12000, 0), "");                   // tên Việt của SPLITELEMENT
            var bot = at(11000, 0); var top = at(16000, 2500);
            // The point (14000, 0) must resolve to the same wall as the vertical branch, so the
            // corner stays with the second half.
            ok(walls().Count == n1 + 1 && bot != null && top != null && !ReferenceEquals(bot, top)
                && ReferenceEquals(top, at(14000, 0)),
                $"tách tường chữ L tại x = 12000: nửa sau giữ góc + nhánh đứng — {m2}");
            ok(bot is not null && top is not null && Math.Abs(area(bot) + area(top) - tot1) < 1,
                $"diện tích lõi giữ: {F(bot is null ? 0 : area(bot))} + {F(top is null ? 0 : area(top))} (trước {F(tot1)})");
            // The model is rebuilt after the split so its references see the new walls.
            var mdl = KtModel.Build(doc);
            int fin0 = bot == null ? 0 : mdl.RefsTo(bot, "KT_FINISH_OWNER").Count(e => e.Document != null);
            int fin1 = top == null ? 0 : mdl.RefsTo(top, "KT_FINISH_OWNER").Count(e => e.Document != null);
            // Each half must own at least one finish piece through KT_FINISH_OWNER that is still
            // in the document.
            ok(fin0 > 0 && fin1 > 0, $"vữa tách theo hai tường ({fin0} / {fin1} mảng vữa)");

            // --- Đường thẳng thường: chia thành hai đoạn ---
            var edge = new Line(new XYZ(0, 6000, 0), new XYZ(4000, 6000, 0));
            // A plain Line, not a wall, to check that non-wall entities are cut in two.
            ed.AddEntities(new List<Entity> { edge }, "đường");
            int lines0 = doc.Entities.OfType<Line>().Count();
            string m3 = send("SPLITELEMENT", P(1500, 6000), "");
            // The halves are picked by start Y = 6000 and sorted by their lower x, so the first
            // one must end at 1500.
            var halves = doc.Entities.OfType<Line>().Where(l => Math.Abs(l.StartPoint.Y - 6000) < 1e-9)
                .OrderBy(l => Math.Min(l.StartPoint.X, l.EndPoint.X)).ToList();
            ok(doc.Entities.OfType<Line>().Count() == lines0 + 1 && halves.Count == 2
                && Math.Abs(Math.Max(halves[0].StartPoint.X, halves[0].EndPoint.X) - 1500) < 1e-6,
                $"đường thẳng tách tại x = 1500 thành hai — {m3}");

            // --- Tường có cửa: tách trong ô cửa bị từ chối, cửa về đúng nửa chứa nó ---
            if (KtDoors.FindLibrary() == null)
            {
                // Thư viện khối cửa: dò thêm thư mục làm việc và thư mục con Dalmerix.
                foreach (var root in new[] { Directory.GetCurrentDirectory(),
                    Path.Combine(Directory.GetCurrentDirectory(), "Dalmerix") })
                {
                    // Sets DALMERIX_LIB to the first candidate folder that holds door.dwg;
                    // FindLibrary is then called again.
                    string cand = Path.Combine(root, "AutoCAD", "KienTruc", "Block Library", "By Category");
                    if (File.Exists(Path.Combine(cand, "door.dwg"))) { Environment.SetEnvironmentVariable("DALMERIX_LIB", cand); break; }
                }
            }
            // If no library is found the door checks are skipped without a log line.
            if (KtDoors.FindLibrary() is { } lib)
            {
                send("TU", "D220", "V0", "M1", P(0, -3000), P(6000, -3000), "");
                var smp = KtDoors.Samples(Path.Combine(lib, "door.dwg")).FirstOrDefault();
                var host = at(1000, -3000);
                if (smp != null && host != null)
                {
                    ed.Begin("cửa");
                    // The door is placed at x = 3000, 100 off the axis. The finally block makes
                    // sure End runs even if Place throws.
                    try { KtDoors.Place(ed, smp, new DoorOpts(), host, 3000, -2900, out Insert _); }
                    finally { ed.End(); }
                }
                var wd = at(1000, -3000);
                if (wd != null && KtDoors.SourceOf(doc, wd) != null)
                {
                    // The door is the Insert whose KT_HOST handle equals the wall source's handle.
                    var door = doc.Entities.OfType<Insert>().First(d => Kx.Handle(d, "KT_HOST") == KtDoors.SourceOf(doc, wd)!.Handle);
                    double[] fp = KtEdit.Footprint(door, 0, out string _);
                    // The footprint is read as four x,y corners; xL and xR are the min and max of
                    // the x values at the even indices.
                    double xL = Math.Min(Math.Min(fp[0], fp[2]), Math.Min(fp[4], fp[6]));
                    double xR = Math.Max(Math.Max(fp[0], fp[2]), Math.Max(fp[4], fp[6]));
                    // Unlike area, this measures the displayed wall, whose opening is cut out.
                    Func<Entity, double> shown = e => PolyOps.Area(PolyOps.Union(new[] { KtEdit.Loops(e) }));   // diện tích tường hiện (đã trừ ô cửa)
                    Func<Entity, ulong> hostOf = d => Kx.Handle(d, "KT_HOST");
                    double shown0 = shown(wd);
                    double src0 = area(wd);
                    int nd = walls().Count;
                    // A pick at the middle of the opening must be refused, leaving the count
                    // unchanged.
                    string md = send("SPLITELEMENT", P((xL + xR) / 2, -3000), "");
                    ok(walls().Count == nd && md.Contains("ô cửa"), "tách trong ô cửa → từ chối, không đổi: " + md);
                    // Split 600 to the left of the opening, so the door lies in the right half.
                    double xs = xL - 600;
                    md = send("SPLITELEMENT", P(xs, -3000), "");
                    var wl = at(xs - 300, -3000);
                    var wr = at(xR + 300, -3000);
                    var sl = wl == null ? null : KtDoors.SourceOf(doc, wl);
                    var sr = wr == null ? null : KtDoors.SourceOf(doc, wr);
                    ok(walls().Count == nd + 1 && wl is not null && wr is not null && !ReferenceEquals(wl, wr),
                        $"tường có cửa tách tại x = {F(xs)} → hai tường ({nd} → {walls().Count}) — {md}");
                    // The door's host must move to the right half's source and must not point to
                    // the left one.
                    ok(sr is not null && hostOf(door) == sr.Handle && (sl is null || hostOf(door) != sl.Handle),
                        $"cửa chuyển sang nguồn của nửa phải ({(sr is null ? "-" : sr.Handle.ToString("X"))})");
                    double aL = wl is null ? 0 : shown(wl), aR = wr is null ? 0 : shown(wr);
                    double sL = wl is null ? 0 : area(wl), sR = wr is null ? 0 : area(wr);
                    // The right half's shown area must be below its source area, because it still
                    // contains the opening.
                    ok(Math.Abs(aL + aR - shown0) < 1 && Math.Abs(sL + sR - src0) < 1 && aR < sR - 1,
                        $"tường hiện giữ ô cửa: {F(aL)} + {F(aR)} = {F(aL + aR)} (trước {F(shown0)}), nguồn {F(sL + sR)}");
                    ok(wl != null && wr != null && hatches(wl) == 1 && hatches(wr) == 1, "mỗi tường một hatch");
                    var lbx = bx(wl);
                    // The left half's source must end at the split point.
                    ok(lbx != null && Math.Abs(lbx[2] - xs) < .05, "nguồn nửa trái tới x = " + (lbx == null ? "-" : F(lbx[2])));
                    ed.Undo();
                    ok(walls().Count == nd && hostOf(door) == KtDoors.SourceOf(doc, at(1000, -3000))!.Handle
                        && Math.Abs(shown(at(1000, -3000)) - shown0) < 1,
                        "hoàn tác → một tường có cửa như cũ");
                    // Source handle after Undo, used to show a split right of the door leaves the
                    // host alone.
                    ulong s0h = KtDoors.SourceOf(doc, at(1000, -3000))!.Handle;
                    double xr = xR + 600;
                    md = send("SPLITELEMENT", P(xr, -3000), "");
                    var wr2 = at(xr + 300, -3000);
                    // The new right wall must have its own source, different from the door's host.
                    ok(walls().Count == nd + 1 && hostOf(door) == s0h && wr2 != null && KtDoors.SourceOf(doc, wr2) != null
                        && KtDoors.SourceOf(doc, wr2)!.Handle != s0h,
                        $"tách bên phải cửa → cửa ở lại nguồn cũ ({nd} → {walls().Count}) — {md}");
                    string dfile = Path.Combine(dir, "wallsplit_door.dwg");
                    DalmerixCad.Save(doc, dfile);
                    var reIns = DalmerixCad.Open(dfile);
                    var reWalls = reIns.Entities.Where(e => KtModel.IsWall(e)).ToList();
                    // Reopening the saved file must give the same wall count and a door still
                    // pointing to the old source handle.
                    ok(reWalls.Count == walls().Count && reIns.Entities.OfType<Insert>().Any(d => Kx.Handle(d, "KT_HOST") == s0h),
                        "lưu → mở lại: tường + cửa trỏ nguồn đủ");
                }
                else log.AppendLine("  (bỏ qua: không đặt được cửa thử — " + ctl.Message + ")");
            }

            // --- Ngăn phòng ROOMSEPARATION: phòng kín chia đôi, lớp ngăn không in ---
            send("TU", "D220", "V0", "M1", P(30000, 0), P(38000, 0), P(38000, 5000), P(30000, 5000), "C");
            // Room boundary before separation; why0 is added to the log message when no boundary
            // is found.
            var rb0 = KtRooms.Boundary(doc, 32000, 2500, out var why0);
            double room0 = rb0 == null ? 0 : KtRooms.Area(KtRooms.BoundEntity(doc, rb0)).GetValueOrDefault();
            string mr = send("NGANPHONG", P(34000, 0), P(34000, 5000), "");
            var rb1 = KtRooms.Boundary(doc, 32000, 2500, out var why1);
            double room1 = rb1 == null ? 0 : KtRooms.Area(KtRooms.BoundEntity(doc, rb1)).GetValueOrDefault();
            var sep = doc.Entities.OfType<LwPolyline>().FirstOrDefault(q => q.Layer?.Name == "KT-NGAN-PHONG");
            // 3890/7780 is one half, so the left room must be about half the original, within 2%.
            // The separator's layer must be non-plotting.
            ok(sep != null && !sep.Layer.PlotFlag && room0 > 0 && Math.Abs(room1 - room0 * 3890 / 7780) < room0 * .02,
                $"ROOMSEPARATION: phòng {F(room0)} m² → nửa trái {F(room1)} m² (lớp KT-NGAN-PHONG không in) — {mr}{(rb0 == null ? " [" + why0 + "]" : "")}");

            // --- Trục MATCHLINE: đường + hai nhãn ---
            string ml = send("MATCHLINE", P(0, 12000), P(20000, 12000), "KT-02", "KT-03");
            var mlL = doc.Entities.OfType<Line>().FirstOrDefault(l => l.Layer?.Name == "KT-MATCHLINE");
            var mlT = doc.Entities.OfType<TextEntity>().Where(t => t.Layer?.Name == "KT-MATCHLINE").ToList();
            ok(mlL != null && mlT.Count == 2 && mlT.Any(t => t.Value.Contains("KT-02")) && mlT.Any(t => t.Value.Contains("KT-03")),
                $"MATCHLINE: đường + hai nhãn \"{string.Join(" | ", mlT.Select(t => t.Value))}\" — {ml}");

            // --- Bãi đỗ PARKING: phân ô 90° và 60° ---
            string p90 = send("PARKING", P(0, 20000), P(25000, 20000), P(0, 25000));
            // Labels are counted before the 60° run so that run can be counted on its own.
            int sp0 = doc.Entities.OfType<TextEntity>().Count(t => t.Layer?.Name == "KT-DOXE");
            var dx = doc.Entities.OfType<Line>().Where(l => l.Layer?.Name == "KT-DOXE").ToList();
            // 25000 / 2500 = 10 labels. Every vertical line must be 5000 long.
            ok(sp0 == 10 && dx.Count == 12
               && dx.Where(l => Math.Abs(l.StartPoint.X - l.EndPoint.X) < 1e-6).All(l => Math.Abs(Math.Abs(l.EndPoint.Y - l.StartPoint.Y) - 5000) < 1e-6),
                $"PARKING 90°: 25 m / 2,5 m = 10 ô (11 vạch ngăn sâu 5 m + vạch đáy) — {p90}");
            string p60 = send("PARKING", "GOC", "60", P(0, 30000), P(25000, 30000), P(0, 35000));
            // Only the new labels are counted. Trace: 25000 − 5000·0.5 = 22500, 2500 / 0.866 ≈
            // 2886.8, 22500 / 2886.8 ≈ 7.79, so 7.
            ok(doc.Entities.OfType<TextEntity>().Count(t => t.Layer?.Name == "KT-DOXE") - sp0 == 7,
                $"PARKING 60°: (25000 − 5000·cos60) / (2500 / sin60) → 7 ô — {p60}");
            send("PARKING", "GOC", "90", ""); // trả góc mặc định

            // --- Lưu → mở lại: đủ tường ---
            string file = Path.Combine(dir, "wallsplit.dwg");
            DalmerixCad.Save(doc, file);
            var re = DalmerixCad.Open(file);
            // The reopened file must hold as many walls as the live document.
            ok(re.Entities.Count(e => KtModel.IsWall(e)) == walls().Count,
                $"lưu → mở lại: {re.Entities.Count(KtModel.IsWall)} tường");
        }
        catch (Exception ex) { ok(false, "ngoại lệ: " + ex); }
        finally { TorvoLia.UiMem.Set("wall_autojoin", idfiles ?? ""); }
        // The summary line goes last so it follows every check in report.txt and on the console.
        log.AppendLine("wallsplittest: " + (bad == 0 ? "ĐẠT" : $"{bad} lỗi"));
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
