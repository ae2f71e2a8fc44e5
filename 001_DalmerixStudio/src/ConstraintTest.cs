using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Đẳng thức hình học (B8): phần lõi qua các lệnh, qua lưu/mở, và cả
/// đường gõ dòng lệnh (GCCOINCIDENT …) như kênh LISP/MCP.</summary>
internal static class ConstraintTest
{
    /// <summary>
    /// Drives every constraint command on sample geometry, appends one line per check to report.txt
    /// in dir and echoes it to the console; returns 0 only when no check failed, else 1.
    /// </summary>
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        // Every failed check, and any exception caught below, bumps bad, so the exit code and the
        // final summary line agree.
        Action<bool, string> chk = (c, s) => { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; };
        Func<double, string> f = v => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture);
        Func<Line, string> seg = l => $"({Math.Round(l.StartPoint.X, 4)},{Math.Round(l.StartPoint.Y, 4)})-({Math.Round(l.EndPoint.X, 4)},{Math.Round(l.EndPoint.Y, 4)})";
        try
        {
            var doc = DalmerixCad.NewDocument();
            var ed = new CadEditor(doc, CadScene.From(doc, "rb"));
            var ctl = new EditController();
            ctl.Attach(ed, new ViewXf { W = 1600, H = 1000, K = 0.1, Cx = 3000, Cy = 3000 });
            Func<string[], string> submit = toks =>
            {
                foreach (var t in toks) ctl.Submit(t);
                var msg = ctl.Message ?? "";
                // Escape is sent up to twice so a command still waiting for input ends idle and
                // cannot swallow the next command's tokens; the message is captured before
                // escaping.
                if (!ctl.IsIdle) { ctl.Escape(); if (!ctl.IsIdle) ctl.Escape(); }
                return msg;
            };
            Func<XYZ, double, double, bool> at = (p, x, y) => Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6;

            // ---- 0. Lệnh có: mọi tên ràng buộc đều vào được bộ lệnh.
            var names = new[]
            {
                "GEOMCONSTRAINT",
                "GCON",
                "GCHORIZONTAL",
                "GCVERTICAL",
                "GCPARALLEL",
                "GCPERPENDICULAR",
                "GCCOINCIDENT",
                "GCCOLLINEAR",
                "GCEQUAL",
                "GCCONCENTRIC",
                "GCTANGENT",
                "GCFIX",
                "GCSYMMETRIC",
                "DIMCONSTRAINT",
                "DCON",
                "DCLINEAR",
                "DCALIGNED",
                "DCHORIZONTAL",
                "DCVERTICAL",
                "DCANGULAR",
                "DCRADIUS",
                "DCDIAMETER",
                "PARAMETERS",
                "DELCONSTRAINT",
                "AUTOCONSTRAIN",
                "CONSTRAINTBAR",
                "DCDISPLAY"
            };
            var missing = names.Where(n => ScriptCmds.Alias(n) == null).ToList();
            chk(missing.Count == 0, $"tên lệnh ràng buộc ({names.Length})"
                + (missing.Count > 0 ? " — thiếu " + string.Join(" ", missing) : ""));

            // ---- Cụm chữ L + các đối tượng khác.
            //   L1: đường ngang
            //   L2: bắt đầu gần đầu L1 ở (1000,30), nghiêng
            //   L3: hơi nghiêng, phía trên
            //   L4: nghiêng, bên phải
            //   C : đường tròn bán kính 300
            var L1 = new Line(new XYZ(0, 0, 0), new XYZ(1000, 0, 0));
            var L2 = new Line(new XYZ(1000, 30, 0), new XYZ(1500, 700, 0));
            var L3 = new Line(new XYZ(0, 2000, 0), new XYZ(1000, 2050, 0));
            var L4 = new Line(new XYZ(3000, 0, 0), new XYZ(3500, 800, 0));
            var C = new Circle { Center = new XYZ(6000, 0, 0), Radius = 300 };
            ed.AddEntities(new List<Entity> { L1, L2, L3, L4, C }, "dựng");

            // ---- 1. TRÙNG ĐIỂM: GCCOINCIDENT.
            string why = submit(new[] { "GCCOINCIDENT", "990,0", "1005,60", "" });
            // L2 starts 30 units off L1's end, so after the coincident constraint only L2 must
            // move: L1 has to stay at (0,0)-(1000,0).
            chk(at(L2.StartPoint, 1000, 0) && at(L1.EndPoint, 1000, 0) && at(L1.StartPoint, 0, 0),
                $"TRÙNG ĐIỂM: đầu L2 → (1000,0), L1 giữ nguyên — {why}");

            // ---- 2. NGANG: GCHORIZONTAL trên L3.
            why = submit(new[] { "GCHORIZONTAL", "500,2025", "" });
            chk(Math.Abs(L3.StartPoint.Y - L3.EndPoint.Y) < 1e-6,
                $"NGANG: L3 y {f(L3.StartPoint.Y)} / {f(L3.EndPoint.Y)} — {why}");

            // ---- 3. VUÔNG GÓC: GCPERPENDICULAR L1–L4.
            why = submit(new[] { "GCPERPENDICULAR", "500,0", "3250,400", "" });
            chk(Math.Abs(L4.EndPoint.X - L4.StartPoint.X) < 1e-6
                && at(L1.StartPoint, 0, 0) && at(L1.EndPoint, 1000, 0),
                $"VUÔNG GÓC: L4 thành đứng ({f(L4.EndPoint.X - L4.StartPoint.X)}), L1 giữ — {why} L1 {seg(L1)} L2 {seg(L2)} L4 {seg(L4)}");

            // Hoàn tác ràng buộc vừa đặt → L4 về chỗ cũ; làm lại thì đặt lại.
            int before = Constraints.Load(doc).Count;
            ed.Undo();
            // Undo must drop exactly one stored constraint and put L4's end back at X = 3500, its
            // drawn position; Redo then restores it, which the later checks on L4 rely on.
            chk(Constraints.Load(doc).Count == before - 1 && Math.Abs(L4.EndPoint.X - 3500) < 1e-6,
                "hoàn tác ràng buộc → L4 về chỗ cũ, bớt một ràng buộc");
            ed.Redo();

            // ---- 4. PHỤ THUỘC: khoảng cách d1 = 1500 cho L1, đầu L2 theo.
            why = submit(new[] { "DCALIGNED", "", "500,0", "1500" });
            // L2's start is now tied to L1's end, so stretching L1 to 1500 must carry L2 with it
            // while L1's start stays at the origin.
            chk(at(L1.StartPoint, 0, 0) && Math.Abs(L1.EndPoint.X - 1500) < 1e-6
                && at(L2.StartPoint, L1.EndPoint.X, L1.EndPoint.Y),
                $"KHOẢNG CÁCH d1 = 1500: L1 dài 1500 (đầu giữ), đầu L2 theo ({f(L2.StartPoint.X)}) — {why} L1 {seg(L1)} L2 {seg(L2)}");

            // Dời L1 lên 500 → đầu L2 đi theo, L4 vẫn vuông góc.
            ed.Move(new Line[] { L1 }, 0, 500);
            // Moving L1 by (0,500) must move L2's start from (1500,0) to (1500,500) and keep L4
            // vertical, i.e. constraints are re-solved after an ordinary move.
            chk(at(L1.StartPoint, 0, 500) && at(L2.StartPoint, 1500, 500)
                && Math.Abs(L4.EndPoint.X - L4.StartPoint.X) < 1e-6,
                $"dời L1 lên 500: đầu L2 đi theo, L4 vẫn vuông góc — L1 {seg(L1)} L2 {seg(L2)} L4 {seg(L4)} {ed.AutoNote}");

            // Hoàn tác bước dời → cả L1 lẫn L2 về cũ, trong một bước.
            ed.Undo();
            // A single Undo has to restore both L1 and L2, so the constraint follow-up belongs to
            // the same undo step as the move.
            chk(at(L1.StartPoint, 0, 0) && at(L2.StartPoint, 1500, 0),
                "hoàn tác dời → cả L1 + L2 về (một bước)");

            // ---- 5. THAM SỐ: giá trị ràng buộc d1 đổi → hình theo.
            why = submit(new[] { "PARAMETERS", "d1=2000", "" });
            chk(Math.Abs(L1.EndPoint.X - 2000) < 1e-6 && at(L2.StartPoint, 2000, 0),
                $"PARAMETERS d1 = 2000 → L1 dài 2000, L2 theo — {why}");

            // Bán kính rad1 = d1/4 trên đường tròn → R = d1/4.
            why = submit(new[] { "DCRADIUS", "6300,0", "d1/4" });
            // d1 is 2000 at this point, so d1/4 gives R = 500; setting d1 = 1000 afterwards must
            // give 250, proving the radius keeps the expression rather than a fixed number.
            chk(Math.Abs(C.Radius - 500) < 1e-6, $"rad1 = d1/4 → R {f(C.Radius)} — {why}");
            submit(new[] { "PARAMETERS", "d1=1000", "" });
            chk(Math.Abs(C.Radius - 250) < 1e-6 && Math.Abs(L1.EndPoint.X - 1000) < 1e-6,
                $"d1 = 1000 → rad1 theo biểu thức = {f(C.Radius)}");

            // ---- 6. GCFIX: L1 không dời được nữa.
            why = submit(new[] { "GCFIX", "5,0", "" });
            // The move is expected to be refused, so success is measured by the Rejected counter
            // growing by exactly one and L1's start staying at (0,0).
            int rej = ed.Rejected;
            ed.Move(new Line[] { L1 }, 0, 300);
            chk(ed.Rejected == rej + 1 && at(L1.StartPoint, 0, 0),
                $"CỐ ĐỊNH đầu L1 → dời L1 bị trả lại ({ed.AutoNote}) — {why} L1 {seg(L1)}");

            // ---- 7. XOÁ: DELCONSTRAINT C quanh đầu L1 → L1 dời được, hết ràng buộc của L1.
            why = submit(new[] { "DELCONSTRAINT", "C", "-100,-100", "100,100", "" });
            // The window around L1's start removes its constraints, so this same 300-unit move,
            // refused above, must now go through.
            ed.Move(new Line[] { L1 }, 0, 300);
            log.AppendLine($"  (DELCONSTRAINT L1 — {why})");
            chk(!Constraints.Load(doc).Any(k => k.Refs.Any(r => r.H == L1.Handle))
                && at(L1.StartPoint, 0, 300),
                "sau DELCONSTRAINT dời L1 được, không còn ràng buộc của L1");

            // ---- 11. ĐỐI XỨNG: P và trục đứng yên, Q là ảnh của P.
            var axis = new Line(new XYZ(0, 8000, 0), new XYZ(0, 10000, 0));
            var P = new Line(new XYZ(-1000, 8500, 0), new XYZ(-500, 9500, 0));
            var Q = new Line(new XYZ(600, 8400, 0), new XYZ(1100, 9600, 0));
            ed.AddEntities(new List<Entity> { axis, P, Q }, "đối xứng");
            why = submit(new[] { "GCSYMMETRIC", "O", "-750,9000", "850,9000", "0,9100", "" });
            // The axis is x = 0, so P's (-1000,8500)-(-500,9500) mirrors to
            // (1000,8500)-(500,9500); start and end pair up in that order, and P and the axis must
            // not move.
            chk(at(Q.StartPoint, 1000, 8500) && at(Q.EndPoint, 500, 9500)
                && at(P.StartPoint, -1000, 8500) && at(axis.StartPoint, 0, 8000) && at(axis.EndPoint, 0, 10000),
                $"ĐỐI XỨNG: Q → {seg(Q)} (ảnh của P qua x = 0), P / trục giữ — {why}");
            // Moving P 200 left must push Q 200 right, to (1200,8500)-(700,9500), because the
            // symmetry is kept live.
            ed.Move(new Line[] { P }, -200, 0);
            chk(at(Q.StartPoint, 1200, 8500) && at(Q.EndPoint, 700, 9500),
                $"dời P sang trái 200 → Q dời phải 200: {seg(Q)}");

            // ---- 8. AUTOCONSTRAIN: đa tuyến gần chữ nhật → thành chữ nhật.
            var pl = new LwPolyline { IsClosed = true };
            // The vertices are off by at most 3 units from a 1000 x 1000 square; the check below
            // wants every edge exactly horizontal or vertical afterwards.
            foreach (var a in new[] { new XY(10000, 0), new XY(11000, 3), new XY(11002, 1000), new XY(10000, 998) })
                pl.Vertices.Add(new LwPolyline.Vertex(a));
            ed.AddEntities(new List<Entity> { pl }, "pl");
            why = submit(new[] { "AUTOCONSTRAIN", "W", "9900,-100", "11100,1100", "" });
            var v = pl.Vertices.Select(v => v.Location).ToList();
            chk(Math.Abs(v[0].Y - v[1].Y) < 1e-6 && Math.Abs(v[1].X - v[2].X) < 1e-6
                && Math.Abs(v[2].Y - v[3].Y) < 1e-6 && Math.Abs(v[3].X - v[0].X) < 1e-6,
                "AUTOCONSTRAIN đa tuyến gần chữ nhật → chữ nhật — " + why);

            // ---- 9. SỐNG SAU LƯU/MỞ: số ràng buộc còn nguyên.
            int keep = Constraints.Load(doc).Count;
            string dwg = Path.Combine(dir, "constrainttest.dwg");
            DalmerixCad.Save(doc, dwg);
            var re = DalmerixCad.Open(dwg);
            // keep > 0 stops an empty constraint set from passing the save/reopen comparison by
            // default.
            chk(Constraints.Load(re).Count == keep && keep > 0,
                $"lưu → mở lại: {Constraints.Load(re).Count} / {keep} ràng buộc");

            // ---- 10. PARAMETERS liệt kê được.
            log.AppendLine("  (tham số)\n" + ScriptCmds.ParamList(doc));
        }
        catch (Exception ex) { chk(false, "ngoại lệ: " + ex); }
        log.AppendLine("constrainttest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
        // UTF-8 with a byte-order mark, since the report holds Vietnamese text.
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        return bad == 0 ? 0 : 1;
    }
}
