/*
 * Runs a self-check of the command-line drawing engine and returns 0 when every check passes and 1
 * otherwise. Run first calls the tokenizer, the argument parser, variable substitution and block
 * expansion directly. It then drives CoreConsole.Run end to end on drawings it creates with
 * DalmerixCad, reopening the results from disk to verify entities, layers, output files, messages
 * and exit codes. Each check goes through the local T helper, which logs a pass or fail line and
 * counts failures. Later sections reuse files made by earlier ones: the one-storey sample drawing
 * from the template run feeds the quantity checks, and the quantity CSV feeds the Excel
 * comparison. The sections must therefore run in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Tự kiểm công cụ công lệnh (lorlefen.exe --coretest).</summary>
internal static class CoreTest
{
    /// <summary>
    /// Creates dir if needed and writes report.txt plus captured console transcripts
    /// (core_run*.txt) there. The dir\core working folder is wiped first. Any exception thrown by a
    /// check is caught once, logged as a single failed check, and skips every check after it; the
    /// report is still written and the exit code reflects it.
    /// </summary>
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int bad = 0;
        // Records one check as a marker plus message and increments bad on failure; bad alone
        // decides the exit code. Messages append the actual value produced, so a failed line in
        // the report shows what the engine returned.
        Action<bool, string> T = (ok, msg) =>
        {
            log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + msg);
            if (!ok) bad++;
        };
        try
        {
            // 1. FileOps6.ScriptTokens — dòng thô
            int nl = 0;
            // Brackets each token and shows embedded newlines as ⏎, so an empty token (an Enter
            // press) appears as []. The lambda captures nl and passes it as the out argument, so
            // after each call nl holds what ScriptTokens reported for the last input only.
            Func<string[], string> scr = ls =>
                string.Join(" | ", FileOps6.ScriptTokens(ls, out nl).Select(t => "[" + t.Replace("\n", "⏎") + "]"));
            // The comment line produces nothing, spaces split the LINE tokens, and the trailing
            // empty line produces one empty token, which stands for Enter.
            string r1 = scr(new[] { "; chú thích", "LINE 0,0 100,0", "" });
            T(r1 == "[LINE] | [0,0] | [100,0] | []",
                "kịch bản: dấu cách / xuống dòng = Enter, dòng trống = Enter, ; chú thích — " + r1);
            // A trailing space on a line must produce the same final empty token as a following
            // empty line.
            string r2 = scr(new[] { "LINE 0,0 100,0 " });
            T(r2 == "[LINE] | [0,0] | [100,0] | []",
                "kịch bản: dấu cách cuối dòng = Enter (như AutoCAD) — " + r2);
            // A line holding only a LISP expression gives one token with no Enter after it; nl
            // must also come back as 1 for this input.
            string r3 = scr(new[] { "(setq a 1)", "ZOOM E" });
            T(r3 == "[(setq a 1)] | [ZOOM] | [E]" && nl == 1,
                "kịch bản: dòng chỉ có biểu thức LISP — không thêm Enter — " + r3);
            // A multi-line defun stays one token. The ")" and ";" inside the quoted string neither
            // close the form nor start a comment, while the real comment after the string is
            // dropped, leaving its two leading spaces.
            string r4 = scr(new[] { "(defun c:x ()", "  (princ \"a ) ; b\")  ; chú thích", ")", "X" });
            T(r4 == "[(defun c:x ()⏎  (princ \"a ) ; b\")  ⏎)] | [X]",
                "kịch bản: LISP nhiều dòng, ngoặc / ; trong chuỗi, chú thích bỏ — " + r4);
            // The quoted text becomes one token with its spaces kept and the quotes removed.
            string r5 = scr(new[] { "TEXT 0,0 2.5 0 \"Xin chào bạn\"" });
            T(r5 == "[TEXT] | [0,0] | [2.5] | [0] | [Xin chào bạn]", "kịch bản: chuỗi trong ngoặc kép giữ dấu cách — " + r5);
            // A LISP expression in mid line is one token, "!p" stays a separate token, and the
            // trailing space adds the Enter token.
            string r6 = scr(new[] { "LINE (list 0 0) !p " });
            T(r6 == "[LINE] | [(list 0 0)] | [!p] | []", "kịch bản: biểu thức LISP ở giữa dòng là một lần gõ — " + r6);

            // "_" and "." are stripped in any order, while "-" is kept even after "_" ("-_LAYER" →
            // "-LAYER"). Numeric text such as ".5" or "-3" and a lone "_" come back unchanged.
            T(EditController.StripCmdPrefix("_.LINE") == "LINE"
              && EditController.StripCmdPrefix("_.-LAYER") == "-LAYER"
              && EditController.StripCmdPrefix("-_LAYER") == "-LAYER"
              && EditController.StripCmdPrefix(".5") == ".5"
              && EditController.StripCmdPrefix("-3") == "-3"
              && EditController.StripCmdPrefix("_") == "_",
                "tiền tố lệnh \"_\" \".\" bỏ, \"-\" giữ, số giữ nguyên");

            // 2. CoreConsole.Parse
            string perr;
            // Mixes "/" and "-" switch styles. "/l en-US" must be consumed with its value and
            // ignored, and "/isolate" must be accepted, so Lisp stays empty and no parse error
            // results.
            var op = CoreConsole.Parse(new[] { "/i", "a.dwg", "-s", "x.scr", "/c", "QSAVE",
                                              "/pdf", "L", "/saveas", "2013", "/o", "ra", "/r",
                                              "/l", "en-US", "/isolate" }, out perr);
            T(op != null && op.Inputs.Single() == "a.dwg" && op.Script == "x.scr"
              && op.Commands.Single() == "QSAVE" && op.PdfMode == "L" && op.SaveAsVer == "2013"
              && op.OutDir == "ra" && op.Recursive && op.Lisp.Count == 0,
                "tham số kiểu AutoCAD: /i -s /c /pdf L /saveas /o /r, /l en-US (ngôn ngữ) bỏ qua, /isolate — " + perr);
            // Execute writes to the given TextWriter. "/?" prints help that mentions EXPORTPDF and
            // returns 0.
            var sw = new StringWriter();
            T(CoreConsole.Execute(new[] { "/?" }, sw, null) == 0 && sw.ToString().Contains("EXPORTPDF"),
                "/? in hướng dẫn, mã 0");
            // A script with no drawing input is rejected with exit code 2 and a missing-drawing
            // message.
            var sw2 = new StringWriter();
            T(CoreConsole.Execute(new[] { "/s", "x.scr" }, sw2, null) == 2 && sw2.ToString().Contains("Chưa có bản vẽ"),
                "thiếu bản vẽ → mã 2");
            // An unknown /saveas version (1999) is a usage error, so the exit code is 2.
            T(CoreConsole.Execute(new[] { "/i", "a.dwg", "/saveas", "1999" }, new StringWriter(), null) == 2,
                "/saveas phiên bản lạ → mã 2");

            // CoreConsole.ParseVer
            T(CoreConsole.ParseVer("R2018") == ACadVersion.AC1032 && CoreConsole.ParseVer("2010") == ACadVersion.AC1024
              && CoreConsole.ParseVer("2023") == ACadVersion.AC1032 && CoreConsole.ParseVer("abc") == null,
                "phiên bản: R2018 / 2010 / 2023 (dạng 2018)");

            // The working folder is rebuilt on every run because several checks depend on files
            // not existing yet: /new refuses an existing file, .bak detection, and the /csv rerun.
            string work = Path.Combine(dir, "core");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            Func<string, int, string> mkDwg = (name, nLines) =>
            {
                var d = DalmerixCad.NewDocument();
                for (int i = 0; i < nLines; i++)
                    d.Entities.Add(new Line(new CSMath.XYZ(0, i * 100, 0), new CSMath.XYZ(500, i * 100, 0)));
                string p = Path.Combine(work, name); Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                DalmerixCad.Save(d, p); return p;
            };
            // Three starting lines form the baseline: the script's three-point LINE adds 2
            // segments, giving the 5 checked later.
            string dwgA = mkDwg("a.dwg", 3);
            string script = Path.Combine(work, "thu.scr");
            // Written with a UTF-8 BOM and a final newline. The LINE after QUIT Y must never run,
            // and the trailing space after the last LINE point is the Enter that ends the command.
            File.WriteAllText(script, string.Join("\n", new[]
            {
                "; thử chạy ngầm Lorlefen",
                "_.LINE 0,0 1000,0 1000,1000 ",
                "(setq p (list 2000 0))",
                "CIRCLE !p 500",
                "(command \"_.CIRCLE\" (list 5000 0) 250)",
                "-LAYER M MOI",
                "",
                "(defun c:dem () (setq n (sslength (ssget \"X\" '((410 . \"Model\"))))) (princ))",
                "DEM",
                "QSAVE",
                "EXPORTPDF E",
                "SAVEAS 2010 a2010.dwg",
                "DXFOUT",
                "QUIT Y",
                "LINE 0,0 1,1 ",     // sau QUIT — không chạy
            }) + "\n", new UTF8Encoding(true));
            // A single drawing with /s and /log; res receives one FileResult per processed
            // drawing.
            var swr = new StringWriter();
            string log1 = Path.Combine(work, "nhatky1.txt");
            int code = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", dwgA, "/s", script, "/log", log1 }, out _), swr, out var res);
            string outText = swr.ToString();
            // The transcript is kept in dir so a failure can be inspected after the run.
            File.WriteAllText(Path.Combine(dir, "core_run1.txt"), outText, new UTF8Encoding(true));
            // The message adds the exit code and error count only when the run failed.
            T(code == 0 && res.Count == 1 && res[0].Ok,
                "kịch bản đầy đủ: mã 0, bản vẽ đạt (nhật ký core_run1.txt)"
                + (code != 0 ? " — mã " + code + ", " + (res.Count > 0 ? res[0].Errors + " lỗi" : "") : ""));

            // Reopens from disk, so the checks see what QSAVE actually wrote.
            var back = DalmerixCad.Open(dwgA);
            int lines = back.Entities.OfType<Line>().Count();
            // Arc derives from Circle in ACadSharp, so arcs are filtered out to count only full
            // circles.
            int circles = back.Entities.OfType<Circle>().Count(c => c is not Arc);
            T(lines == 5, "LINE \"_.LINE\" 3 điểm → +2 đoạn (5 đoạn), LINE sau QUIT không chạy — có " + lines);
            // The circle centred at X 2000 with radius 500 proves "!p" was evaluated by LISP and
            // fed to the centre prompt; centre and radius are compared within 1e-6.
            T(back.Entities.OfType<Circle>().Any(c => !(c is Arc) && Math.Abs(c.Center.X - 2000) < 1e-6 && Math.Abs(c.Radius - 500) < 1e-6),
                "CIRCLE với \"!p\" ở lời nhắc tâm (LISP tính rồi đưa vào lời nhắc)");
            // Exactly 2 full circles: one from CIRCLE !p and one from the (command ...) call.
            T(back.Entities.OfType<Circle>().Any(c => !(c is Arc) && Math.Abs(c.Center.X - 5000) < 1e-6 && Math.Abs(c.Radius - 250) < 1e-6) && circles == 2,
                "(command \"_.CIRCLE\" …) trong kịch bản — " + circles + " đường tròn");
            // The new layer must exist and also be current; the name comparison ignores case.
            T(back.Layers.Contains("MOI") && string.Equals(back.Header.CurrentLayerName, "MOI", StringComparison.OrdinalIgnoreCase),
                "-LAYER M MOI: lớp mới, hiện hành — " + back.Header.CurrentLayerName);
            // Reads the LISP global N from the shared VM after Run returns. N = 7 counts the Model
            // entities selected at DEM time: 5 lines + 2 circles.
            var nVm = Dalmerix.Studio.Lisp.LispRun.Vm.Get("N");
            T(nVm is int nn && nn == 7, "defun C:DEM rồi gõ DEM: (sslength (ssget \"X\" '((410 . \"Model\")))) = 7 — " + nVm);
            // The .bak must still hold the pre-QSAVE drawing with its 3 original lines.
            T(File.Exists(Path.ChangeExtension(dwgA, ".bak")) && DalmerixCad.Open(Path.ChangeExtension(dwgA, ".bak")).Entities.OfType<Line>().Count() == 3,
                "QSAVE đè tệp gốc → bản cũ thành .bak");
            string pdf = Path.Combine(work, "a.pdf");
            // A real PDF is identified by its "%PDF-" header bytes and a size above 500 bytes.
            T(File.Exists(pdf) && new FileInfo(pdf).Length > 500 && Encoding.ASCII.GetString(File.ReadAllBytes(pdf).Take(5).ToArray()) == "%PDF-",
                "EXPORTPDF E → a.pdf");
            string dwg2010 = Path.Combine(work, "a2010.dwg");
            // AC1024 is the version ParseVer maps "2010" to above, so the copy must open in that
            // format.
            T(File.Exists(dwg2010) && DalmerixCad.Open(dwg2010).Header.Version == ACadVersion.AC1024, "SAVEAS 2010 a2010.dwg → dạng 2010");
            string dxf = Path.Combine(work, "a.dxf");
            // DXFOUT writes a.dxf beside the drawing, and reading it back must give both circles.
            T(File.Exists(dxf) && DalmerixCad.Open(dxf).Entities.OfType<Circle>().Count() == 2, "DXFOUT → a.dxf đọc lại đủ");
            // "Lệnh: QUIT" in the transcript shows QUIT was echoed and handled; the /log file must
            // contain the closing summary.
            T(outText.Contains("Lệnh: QUIT") && File.Exists(log1) && File.ReadAllText(log1).Contains("TỔNG KẾT"),
                "nhật ký /log + QUIT ghi lại");

            // 3. /r + /o
            string many = Path.Combine(work, "nhieu");
            // Two valid copies (one in a subfolder, for /r) and one file that is not a DWG, which
            // must fail on its own without stopping the others.
            Directory.CreateDirectory(Path.Combine(many, "con"));
            File.Copy(dwgA, Path.Combine(many, "b1.dwg")); File.Copy(dwgA, Path.Combine(many, "con", "b2.dwg"));
            File.WriteAllText(Path.Combine(many, "hong.dwg"), "không phải DWG");
            string outDir = Path.Combine(work, "ra");
            var sw3 = new StringWriter();
            // Recursive folder input, separate output folder, one command, /save, and /pdf with no
            // mode argument.
            int code3 = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", many, "/r", "/o", outDir, "/c", "CIRCLE 0,0 10", "/save", "/pdf" }, out _), sw3, out var res3);
            File.WriteAllText(Path.Combine(dir, "core_run2.txt"), sw3.ToString(), new UTF8Encoding(true));
            // One broken input makes the exit code 1 even though the other two drawings succeed.
            T(code3 == 1 && res3.Count == 3 && res3.Count(r => r.Ok) == 2
              && !res3.Single(r => r.Path.EndsWith("hong.dwg")).Ok,
                "thư mục /r: 3 bản vẽ, tệp hỏng LỖI nhưng 2 bản khác vẫn chạy, mã thoát 1");
            // /o keeps each file's path relative to the input folder, so con\b2 lands in ra\con
            // along with its PDF.
            T(File.Exists(Path.Combine(outDir, "b1.dwg")) && File.Exists(Path.Combine(outDir, "con", "b2.dwg")) && File.Exists(Path.Combine(outDir, "con", "b2.pdf")),
                "/o giữ thư mục con: ra\\b1.dwg, ra\\con\\b2.dwg + PDF");
            // The source b1 keeps its 2 circles (copied from the scripted a.dwg), while the output
            // copy has 3 after "CIRCLE 0,0 10".
            T(DalmerixCad.Open(Path.Combine(many, "b1.dwg")).Entities.OfType<Circle>().Count() == 2 &&
              DalmerixCad.Open(Path.Combine(outDir, "b1.dwg")).Entities.OfType<Circle>().Count() == 3,
                "/o: tệp gốc giữ nguyên, bản ra có đường tròn mới (/c + /save)");

            // /save: không đổi thì không ghi lại
            string keep = mkDwg("khongsua.dwg", 1);
            // The 50 ms pause makes any rewrite show a newer timestamp than the one recorded.
            var lw0 = File.GetLastWriteTimeUtc(keep);
            System.Threading.Thread.Sleep(50);
            var sw4 = new StringWriter();
            // LIST does not change the drawing, so /save must skip writing and say so.
            int code4 = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", keep, "/c", "LIST", "/save" }, out _), sw4, out var res4);
            T(code4 == 0 && File.GetLastWriteTimeUtc(keep) == lw0 && sw4.ToString().Contains("không lưu"),
                "/save: bản vẽ không đổi thì không ghi lại");

            // Lệnh không có + PLOT
            var sw5 = new StringWriter();
            // An unknown command and PLOT are both errors. PLOT's message must point to EXPORTPDF
            // and stop the remaining commands, so the CIRCLE after it never runs.
            int code5 = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", keep, "/c", "KHONGCOLENHNAY", "/c", "PLOT", "/c", "CIRCLE 0,0 5" }, out _), sw5, out var res5);
            File.WriteAllText(Path.Combine(dir, "core_run4.txt"), sw5.ToString(), new UTF8Encoding(true));
            T(code5 == 1 && res5[0].Errors >= 2 && sw5.ToString().Contains("Không biết lệnh")
              && sw5.ToString().Contains("EXPORTPDF") && !sw5.ToString().Contains("Lệnh: CIRCLE"),
                "lệnh không có + PLOT = lỗi, PLOT dừng phần sau, mã 1 — " + res5[0].Errors + " lỗi");

            // Lỗi LISP — lỗi
            var sw6 = new StringWriter();
            // "(car nil)" makes "+" fail at run time; a LISP error must count as a drawing error
            // and give exit code 1.
            int code6 = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", keep, "/c", "(+ 1 (car nil))" }, out _), sw6, out var res6);
            T(code6 == 1 && res6[0].Errors >= 1,
                "lỗi LISP = lỗi, mã 1 — " + sw6.ToString().Split('\n').FirstOrDefault(l => l.Contains("lỗi")));

            // 4. /new + -CUA
            string newBv = Path.Combine(work, "moi", "nha_moi.dwg");
            // The trailing space on each -CUA command is the Enter that completes it.
            var sw7 = new StringWriter();
            // Creates a drawing with /new, draws walls with TU, places two doors and a window with
            // -CUA, then saves with QSAVE.
            int code7 = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/new", newBv,
                "/c", "TU D220 V0 M1 FT2 H3300 0,0 5000,0 5000,4000 0,4000 C",
                "/c", "-CUA D 1 2500,110 L 1500,3890 ",
                "/c", "-CUA S 1 R 1200 4890,2000 ",
                "/c", "QSAVE",
            }, out _), sw7, out var res7);
            File.WriteAllText(Path.Combine(dir, "core_run7.txt"), sw7.ToString(), new UTF8Encoding(true));
            // If the file was not made, an empty list lets the checks fail without throwing.
            var bv7 = File.Exists(newBv) ? DalmerixCad.Open(newBv) : null;
            // Only inserts carrying at least 5 KT_DOOR values count as doors or windows.
            var iten = bv7 == null ? new List<Insert>()
                : bv7.Entities.OfType<Insert>().Where(i => Kx.Values(i, "KT_DOOR").Count >= 5).ToList();
            // The first KT_DOOR value is taken as the code; sorting makes the comparison with
            // "D1,D1,S1" independent of entity order.
            var ma = iten.Select(i => Convert.ToString(Kx.Values(i, "KT_DOOR")[0],
                CultureInfo.InvariantCulture)!).OrderBy(x => x).ToList();
            // The third KT_QTY value of every door must be the same single floor tag, "T2".
            var tang = iten.Select(i => Kx.Values(i, "KT_QTY")).Where(q => q.Count >= 3)
                .Select(q => Convert.ToString(q[2], CultureInfo.InvariantCulture)!).Distinct().ToList();
            T(code7 == 0 && iten.Count == 3 && string.Join(",", ma) == "D1,D1,S1"
              && tang.SequenceEqual(new[] { "T2" }) && bv7!.Entities.Count(KtModel.IsWall) >= 1,
                "/new + -CUA: bản vẽ mới, tường, 2 cửa đi + 1 cửa sổ rộng 1200 (mã " + string.Join(",", ma)
                + ", tầng theo tường " + string.Join(",", tang) + "), lưu, mã " + code7);
            // A second /new on the same path must fail with code 2 before touching the file.
            var sw8 = new StringWriter();
            int code8 = CoreConsole.Run(CoreConsole.Parse(new[] { "/new", newBv, "/c", "LINE 0,0 1,1 " }, out _), sw8, out var res8);
            var dup = DalmerixCad.Open(newBv);
            // The unchanged insert count shows the existing file was not overwritten.
            T(code8 == 2 && sw8.ToString().Contains("đã có tệp") && dup.Entities.Count(e => e is Insert) == iten.Count,
                "/new trên tệp đã có → mã 2, tệp giữ nguyên (/force mới ghi đè)");

            // 4b. SCRIPT con + ^C + PAN / TEXTSCR + PSPACE / CTAB + ETRANSMIT + /json
            string q = Path.Combine(work, "k9");
            Directory.CreateDirectory(q);
            // The child script ends with a newline; one resulting circle shows that the newline
            // did not repeat CIRCLE.
            File.WriteAllText(Path.Combine(q, "con.scr"), "CIRCLE 0,0 500\n");
            File.WriteAllText(Path.Combine(q, "chinh.scr"), string.Join("\n", new[] {
                "LINE 0,0 1000,0 ", "SCRIPT con.scr",
                "LINE 0,0", "^C",
                "PAN",
                "TEXTSCR",
                "PSPACE", "LINE 10,10 200,10 ", "MSPACE", "CTAB Layout1", "CIRCLE 100,100 20", "CTAB Model", "QSAVE",
                "ETRANSMIT"}) + "\n");
            string qd = Path.Combine(q, "k9.dwg"); string qj = Path.Combine(q, "kq.json");
            var swq = new StringWriter();
            // /json writes the run result to kq.json as well as to the console.
            int cq = CoreConsole.Run(CoreConsole.Parse(new[] { "/new", qd, "/s", Path.Combine(q, "chinh.scr"), "/json", qj }, out _), swq, out var rq);
            File.WriteAllText(Path.Combine(dir, "core_run9.txt"), swq.ToString(), new UTF8Encoding(true));
            var qBack = DalmerixCad.Open(qd);
            // Layout1's associated block record holds the paper-space entities drawn after PSPACE
            // and CTAB.
            var qLay = qBack.Layouts.First(l => l.Name == "Layout1").AssociatedBlock;
            int qMod = qBack.ModelSpace.Entities.OfType<Line>().Count(), qModC = qBack.ModelSpace.Entities.OfType<Circle>().Count();
            int qLay1 = qLay.Entities.OfType<Line>().Count(), qLay1C = qLay.Entities.OfType<Circle>().Count();
            string qjson = File.Exists(qj) ? File.ReadAllText(qj) : "";
            // Expected counts: model has 1 line (the cancelled LINE adds none) and 1 circle from
            // the child script; Layout1 has 1 line and 1 circle. A "script ended while a command
            // was waiting" message must not appear.
            T(cq == 0 && rq[0].Errors == 0 && rq[0].Warnings == 2 && qMod == 1 && qModC == 1 && qLay1 == 1 && qLay1C == 1
              && !swq.ToString().Contains("kịch bản hết khi lệnh còn chờ"),
                "SCRIPT con (xuống dòng cuối không lặp lệnh), ^C thôi LINE dở, PAN / TEXTSCR chỉ cảnh báo, "
                + "PSPACE / CTAB vẽ trên Layout1 (Mô hình " + qMod + " đường + " + qModC + " tròn, giấy "
                + qLay1 + " + " + qLay1C + "), mã " + cq + ", " + rq[0].Errors + " lỗi / " + rq[0].Warnings + " cảnh báo");
            // ETRANSMIT writes k9.zip beside the drawing, and the JSON must record success, the
            // zip as an output and the PAN warning.
            string zip = Path.Combine(q, "k9.zip");
            T(File.Exists(zip) && qjson.Contains("\"ok\": true") && qjson.Contains("k9.zip") && qjson.Contains("PAN"),
                "ETRANSMIT ra k9.zip; /json ghi kết quả (ok, tệp ra, cảnh báo)");
            // CTAB Layout không có
            var sqM = new StringWriter();
            // Switching to a layout that doesn't exist is an error, so the exit code is 1.
            int cqM = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", qd, "/c", "CTAB KhongCo" }, out _), sqM, out var rqM);
            T(cqM == 1 && sqM.ToString().Contains("không có Layout"), "CTAB Layout không có → lỗi, mã 1");

            // 4c. NOITHAT
            string qn = Path.Combine(work, "k11");
            Directory.CreateDirectory(qn);
            string qnBv = Path.Combine(qn, "noithat.dwg");
            var swqn = new StringWriter();
            // The first -NOITHAT places sample 1 of the sofa group twice, the second time after "A
            // 90". The second -NOITHAT finds a bed by part of its name.
            int cqn = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/new", qnBv,
                "/c", "-NOITHAT sofa 1 1000,1000 A 90 3000,1000 ",
                "/c", "-NOITHAT bed giường 5000,5000 ", "/c", "QSAVE"}, out _), swqn, out var rqn);
            var qnBack = DalmerixCad.Open(qnBv);
            // Furniture is counted as inserts on layer KT-NOITHAT; inserts without a layer are
            // skipped.
            var qnFurn = qnBack.Entities.OfType<Insert>().Where(i => i.Layer != null && i.Layer.Name == "KT-NOITHAT").ToList();
            // Rotation is stored in radians; for example π/2 · 180/π rounds to 90, so the expected
            // sorted angles are 0, 0, 90.
            var qnAng = qnFurn.Select(i => Math.Round(i.Rotation * 180 / Math.PI)).OrderBy(v => v).ToList();
            T(cqn == 0 && qnFurn.Count == 3 && qnAng.SequenceEqual(new[] { 0.0, 0.0, 90.0 }),
                "-NOITHAT: nhóm sofa mẫu 1 ×2 (góc 0 / 90°) + bed theo một phần tên \"giường\" → "
                + qnFurn.Count + " đồ đạc lớp KT-NOITHAT, mã " + cqn);
            // /stoponerror
            var swso = new StringWriter();
            // With /stoponerror the first unknown command ends the run, so exactly 1 error and no
            // CIRCLE echo.
            int cso = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/i", qnBv, "/c", "KHONGCOLENH", "/c", "CIRCLE 0,0 10", "/stoponerror" }, out _), swso, out var rso);
            T(cso == 1 && rso[0].Errors == 1 && !swso.ToString().Contains("Lệnh: CIRCLE"),
                "/stoponerror: lỗi đầu → thôi kịch bản (không chạy CIRCLE sau)");

            // 5. /j song song + /timeout
            string qa = mkDwg("k11/a.dwg", 2);
            string qb = mkDwg("k11/b.dwg", 3);
            string qj2 = Path.Combine(qn, "j.json");
            var swt = new StringWriter();
            var swTimer = System.Diagnostics.Stopwatch.StartNew();
            // The LISP loops forever only where DWGNAME matches "a*", so a.dwg hangs while b.dwg
            // draws a circle and saves. /j 2 runs them side by side, and /timeout 6 must stop
            // a.dwg.
            int ct = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/i", qa, "/i", qb,
                "/c", "(if (wcmatch (getvar \"DWGNAME\") \"a*\") (while t (setq z 1)))",
                "/c", "CIRCLE 0,0 5", "/save",
                "/j", "2", "/timeout", "6", "/json", qj2
            }, out _), swt, out var rt);
            File.WriteAllText(Path.Combine(dir, "core_run13.txt"), swt.ToString(), new UTF8Encoding(true));
            // Results are found by path ending rather than by list position.
            var rTa = rt.FirstOrDefault(r => r.Path.EndsWith("a.dwg")); var rTb = rt.FirstOrDefault(r => r.Path.EndsWith("b.dwg"));
            // a.dwg must carry the timeout message and keep 0 circles because it was never saved.
            // The wall time under 30 s shows it was stopped rather than waited on.
            T(ct == 1 && rTa != null && !rTa.Ok && rTa.Messages.Any(m => m.Contains("quá 6"))
              && rTb != null && rTb.Ok && DalmerixCad.Open(qb).Entities.OfType<Circle>().Count() == 1
              && DalmerixCad.Open(qa).Entities.OfType<Circle>().Count() == 0
              && swTimer.Elapsed.TotalSeconds < 30,
                "/j 2 /timeout 6: a.dwg treo (vòng LISP vô hạn) bị dừng, b.dwg chạy xong + lưu song song ("
                + swTimer.Elapsed.TotalSeconds.ToString("0.0") + " s), mã " + ct);

            // 6. /d ${tham số} + kịch bản con SCRIPT
            string qk = Path.Combine(work, "k14");
            Directory.CreateDirectory(qk);
            File.WriteAllText(Path.Combine(qk, "con.scr"), "; con\nKHONGCO_CON\n");
            // RONG and DAI are required, BK has default 250, and TEN is read both through LISP
            // getenv and through ${TEN}. The unknown command and the child script's one make this
            // run exit with code 1.
            File.WriteAllText(Path.Combine(qk, "p.scr"), string.Join("\n", new[] {
                "RECTANG 0,0 ${RONG},${DAI}",
                "; chú thích",
                "KHONGCOLENH",
                "CIRCLE 0,0 ${BK:-250}",
                "(setq ten (getenv \"TEN\"))",
                "SCRIPT con.scr",
                "-LAYER M ${TEN} ",
                "QSAVE",
            }) + "\n");
            string qdw = Path.Combine(qk, "p.dwg");
            var swag = new StringWriter();
            // Supplies the required values with /d and asks for a PNG preview.
            int cg2 = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/new", qdw, "/s", Path.Combine(qk, "p.scr"),
                "/d", "RONG=5000", "/d", "DAI=15000", "/d", "TEN=LOP_THAM_SO", "/png"}, out _), swag, out var rg);
            File.WriteAllText(Path.Combine(dir, "core_run14.txt"), swag.ToString(), new UTF8Encoding(true));
            var dBack = DalmerixCad.Open(qdw);
            var quad = dBack.Entities.OfType<LwPolyline>().FirstOrDefault();
            var cir = dBack.Entities.OfType<Circle>().FirstOrDefault();
            // RECTANG from 0,0 to 5000,15000 gives maximum vertex coordinates X 5000 and Y 15000;
            // the circle radius comes from the ${BK:-250} default.
            T(cg2 == 1 & quad != null && Math.Abs(quad.Vertices.Max(v => v.Location.X) - 5000) < 1e-6
              && Math.Abs(quad.Vertices.Max(v => v.Location.Y) - 15000) < 1e-6
              && cir != null && Math.Abs(cir.Radius - 250) < 1e-9 && dBack.Layers.Contains("LOP_THAM_SO"),
                "/d: ${RONG} ${DAI} thay vào RECTANG 5000 × 15000, ${BK:-250} lấy mặc định"
                + ", (getenv \"TEN\") + ${TEN} đặt tên lớp");
            T(rg[0].Messages.Any(m => m.Contains("KHONGCOLENH") && m.Contains("[p.scr:3]"))
              && rg[0].Messages.Any(m => m.Contains("KHONGCO_CON") && m.Contains("[con.scr:2]")),
                "lỗi ghi kèm nơi: [p.scr:3] (bỏ dòng chú thích), kịch bản con [con.scr:2]");
            // /png writes p.png beside the drawing and lists it in Outputs.
            T(File.Exists(Path.ChangeExtension(qdw, ".png")) && rg[0].Outputs.Any(x => x.EndsWith(".png")), "/png: ảnh xem nhanh p.png");
            var swm = new StringWriter();
            // Same script without /d: the missing names are listed sorted ("DAI, RONG"), the exit
            // code is 2, and the /new drawing is not created.
            int cm2 = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/new", Path.Combine(qk, "thieu.dwg"), "/s", Path.Combine(qk, "p.scr")}, out _), swm, out var rm);
            T(cm2 == 2 && swm.ToString().Contains("DAI, RONG") && !File.Exists(Path.Combine(qk, "thieu.dwg")),
                "thiếu tham số → mã 2, báo tên (DAI, RONG), chưa tạo bản vẽ /new");

            // ${= biểu thức} + mặc định khai ở dòng chú thích
            var emIds = new SortedSet<string>();
            var emWarn = new List<string>();
            var emLines = CoreConsole.Subst(new List<string> {
                "; mặc định ${RONG:-4780} ${N1:-4500}",
                "LINE 0,0 ${= RONG/2},${=N1+N2}",
                "C ${= sqrt(RONG*RONG)} ${=2x3}",
                "Z ${= 1/0*0+ }"
            }, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["N2"] = "5000" }, emIds, emWarn);
            // Worked values: 4780/2 = 2390, 4500+5000 = 9500, sqrt(4780·4780) = 4780, and "2x3"
            // treats x as multiplication, giving 6. The malformed "1/0*0+" gives exactly one
            // warning quoting it.
            T(emLines[1] == "LINE 0,0 2390,9500" && emLines[2] == "C 4780 6" && emWarn.Count == 1 && emWarn[0].Contains("1/0*0+"),
                "${= …}: RONG/2 dùng mặc định khai ở dòng chú thích = 2390, N1+N2 = 9500, sqrt(…) = 4780, 2x3 = 6; biểu thức sai báo riêng — " + emLines[1] + " | " + string.Join("; ", emWarn));
            string bt1 = Path.Combine(work, "k14", "bt.dwg"); string bt1j = Path.Combine(work, "k14", "bt.json");
            var swbt = new StringWriter();
            // With W = 1000: rectangle 2000 × 1000 and circle radius 250.
            int cbt = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/new", bt1, "/c", "RECTANG 0,0 ${= W*2},${= W}", "/c", "CIRCLE 0,0 ${= W/4}",
                "/d", "W=1000", "/save", "/json", bt1j }, out _), swbt, out var rbt);
            var btq = DalmerixCad.Open(bt1).Entities.OfType<LwPolyline>().FirstOrDefault();
            string btj = File.Exists(bt1j) ? File.ReadAllText(bt1j) : "";
            // The JSON entity counts go from 0 on the new drawing to 2: the rectangle polyline and
            // the circle.
            T(cbt == 0 && btq != null && Math.Abs(btq.Vertices.Max(v => v.Location.X) - 2000) < 1e-6
              && btj.Contains("\"entitiesBefore\": 0") && btj.Contains("\"entitiesAfter\": 2"),
                "/d W=1000: RECTANG ${= W*2} × ${= W} = 2000 × 1000, CIRCLE R ${= W/4}; /json entitiesBefore 0 → entitiesAfter 2");
            var swbd = new StringWriter();
            // A malformed expression is caught while the script is built, giving exit code 2
            // before any command runs.
            int cbd = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/i", bt1, "/c", "LINE 0,0 ${= 3*}" }, out _), swbd, out var rbd);
            T(cbd == 2 && swbd.ToString().Contains("kịch bản không dựng được"), "biểu thức sai → mã 2 trước khi chạy");

            // 7. /csv hàng loạt + /dfile, ;@LAP / ;@NEU / ;@HET
            string w18 = Path.Combine(work, "k18");
            Directory.CreateDirectory(w18);
            // The template declares default R 100 in its comment line and needs LOP. chung.txt is
            // a /dfile with a "#" comment line and values LOP and R.
            File.WriteAllText(Path.Combine(w18, "mau.scr"), "; ${R:-100}\nCIRCLE 0,0 ${R}\n-LAYER M ${LOP} \nQSAVE\n");
            File.WriteAllText(Path.Combine(w18, "chung.txt"), "# chung\nLOP=LOP_CHUNG\nR=999\n");
            // Semicolon-separated rows, counted with the header as row 1. Row 2 (c1, R 150); row 3
            // (c2, LOP_RIENG); row 4 has no file name; row 5 repeats c1; row 6 has quoted cells "c
            // 3" and "2.5".
            File.WriteAllText(Path.Combine(w18, "ds.csv"), "TEP;R;LOP\nc1;150;\nc2;;LOP_RIENG\n;5;X\nc1;7;Y\n\"c 3\";\"2.5\";\n");
            var swc = new StringWriter();
            int cc18 = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/csv", Path.Combine(w18, "ds.csv"), "/s", Path.Combine(w18, "mau.scr"),
                "/dfile", Path.Combine(w18, "chung.txt"), "/d", "R=120", "/j", "2" }, out _), swc, out var rc18);
            File.WriteAllText(Path.Combine(dir, "core_run18.txt"), swc.ToString(), new UTF8Encoding(true));
            // Returns -1 when the drawing is missing and -2 when it has no circle, so the message
            // tells the two failures apart.
            Func<string, double> radius = n =>
            {
                string p = Path.Combine(w18, n + ".dwg");
                if (!File.Exists(p)) return -1;
                var c = DalmerixCad.Open(p).Entities.OfType<Circle>().FirstOrDefault();
                return c != null ? c.Radius : -2;
            };
            Func<string, string, bool> hasLayer = (n, l) =>
            {
                string p = Path.Combine(w18, n + ".dwg");
                return File.Exists(p) && DalmerixCad.Open(p).Layers.Contains(l);
            };
            // Precedence worked through: c1 takes R 150 from its row and LOP_CHUNG from the dfile.
            // c2 has an empty R cell, so /d's 120 beats the dfile's 999 and the default 100. Rows
            // 4 and 5 are reported, giving exit code 1.
            T(cc18 == 1 && rc18.Count == 3 && radius("c1") == 150 && radius("c2") == 120 && radius("c 3") == 2.5
              && hasLayer("c1", "LOP_CHUNG") && hasLayer("c2", "LOP_RIENG")
              && swc.ToString().Contains("dòng 4: thiếu tên tệp") && swc.ToString().Contains("dòng 5: trùng tệp"),
                "/csv (dấu ;, ô trong ngoặc kép \"c 3\" / \"2.5\"): 3 bản vẽ — cột của dòng thắng /d, /d thắng /dfile, ô trống lấy /d / /dfile; dòng thiếu tên + trùng tệp báo lỗi, mã 1 — R "
                + radius("c1") + " / " + radius("c2") + " / " + radius("c 3"));
            // QSAVE on a drawing just created by /new must not leave a .bak.
            T(!File.Exists(Path.Combine(w18, "c1.bak")) && !File.Exists(Path.Combine(w18, "c2.bak")),
                "QSAVE bản vẽ /new vừa tạo: không sinh .bak (bản trống)");
            var swc2 = new StringWriter();
            // A rerun without /force refuses the existing outputs, runs no drawing (empty result
            // list) and exits with 1.
            int cc18b = CoreConsole.Run(CoreConsole.Parse(new[] { "/csv", Path.Combine(w18, "ds.csv"), "/s", Path.Combine(w18, "mau.scr") }, out _), swc2, out var rc18b);
            T(cc18b == 1 && swc2.ToString().Contains("đã có") && rc18b.Count == 0, "/csv chạy lại không /force: tệp đã có → báo, không đè");

            var lapIds = new SortedSet<string>();
            var lapWarn = new List<string>();
            // Nested loops: T runs 1 to 3 (N defaults to 3) and C runs 0 to 1 (the bound "${= 2 -
            // 1}" contains spaces), giving 6 circles; C=1, T=3 gives "CIRCLE 10,30 1". ";@NEU T-2"
            // is false only when T-2 is 0, so X2 is dropped. lapSrc maps each output line to its
            // source line and loop value, so X3 maps to "7 T=3".
            var lapLines = CoreConsole.Expand(new List<string> {
                "; ${N:-3}", ";@LAP T 1 ${N}", ";@LAP C 0 ${= 2 - 1}", "CIRCLE ${= C*10},${= T*10} 1", ";@HET",
                ";@NEU T-2", "X${T}", ";@HET", ";@HET", "END"
            }, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), lapIds, lapWarn, out var lapSrc);
            T(lapLines.Count(l => l.StartsWith("CIRCLE")) == 6 && lapLines.Contains("CIRCLE 10,30 1")
              && lapLines.Contains("X1") && lapLines.Contains("X3") && !lapLines.Contains("X2")
              && lapLines.Last() == "END" && lapSrc[lapLines.IndexOf("X3")] == "7 T=3" && lapWarn.Count == 0,
                ";@LAP lồng (3 × 2 = 6 CIRCLE, cận \"${= 2 - 1}\" có dấu cách), ;@NEU T-2 bỏ T = 2, nơi gốc \"7 T=3\"");
            var blkIds = new SortedSet<string>();
            var blkWarn1 = new List<string>();
            // The same id set is shared by two unbalanced inputs: a loop never closed, and a ;@HET
            // with no open block.
            CoreConsole.Expand(new List<string> { ";@LAP i 1 3", "LINE" }, new Dictionary<string, string>(), blkIds, blkWarn1, out _);
            var blkWarn2 = new List<string>();
            CoreConsole.Expand(new List<string> { "A", ";@HET" }, new Dictionary<string, string>(), blkIds, blkWarn2, out _);
            T(blkWarn1.Any(x => x.Contains("thiếu ;@HET")) && blkWarn2.Any(x => x.Contains(";@HET thừa")),
                "khối thiếu ;@HET / ;@HET thừa → báo lỗi");
            string lapBv = Path.Combine(work, "k14", "lap.dwg");
            // The loop runs the unknown command for T = 1 and T = 2; each error location must
            // carry its iteration value.
            File.WriteAllText(Path.Combine(work, "k14", "lap.scr"), ";@LAP T 1 ${N}\nKHONGCO\n;@HET\n");
            var swlap = new StringWriter();
            CoreConsole.Run(CoreConsole.Parse(new[] { "/new", lapBv, "/s", Path.Combine(work, "k14", "lap.scr"), "/d", "N=2" }, out _), swlap, out var rlap);
            T(rlap[0].Messages.Count(x => x.Contains("[lap.scr:2 T=1]") || x.Contains("[lap.scr:2 T=2]")) == 2,
                "lỗi trong vòng lặp ghi [lap.scr:2 T=1] / [T=2]");

            // 8. kịch bản mẫu đi kèm
            string shipped = CoreConsole.TemplateDir();
            T(shipped != null && File.Exists(Path.Combine(shipped, "nha_pho_ntang.scr")) && File.Exists(Path.Combine(shipped, "nha_pho_ds.csv")),
                "thư mục kịch bản mẫu đi kèm — " + shipped);
            var swml = new StringWriter();
            // /mau works with no drawing input and lists the templates together with their
            // parameters.
            int cml = CoreConsole.Run(CoreConsole.Parse(new[] { "/mau" }, out _), swml, out var rml);
            var mlOut = swml.ToString();
            T(cml == 0 && mlOut.Contains("nha_pho_ntang.scr") && mlOut.Contains("SOTANG") && mlOut.Contains("xuat_pdf.scr") && mlOut.Contains("nha_pho_ds.csv"),
                "/mau liệt kê mẫu + tham số (SOTANG…), không cần /i");
            string fakeTpl = Path.Combine(work, "k14", "nha_pho_ntang.scr");
            // A real file with the template's name, used to show that an existing path is returned
            // as given.
            File.WriteAllText(fakeTpl, "LINE 0,0 1,1\n\n");
            // A bare name resolves to the shipped template with ".scr" added. A path with a folder
            // that does not exist comes back unchanged instead of being looked up among the
            // templates.
            T(CoreConsole.FindTemplate("nha_pho_ntang", ".scr") == Path.Combine(shipped ?? "", "nha_pho_ntang.scr")
              && CoreConsole.FindTemplate(fakeTpl, ".scr") == fakeTpl
              && CoreConsole.FindTemplate(Path.Combine(work, "khongco.scr"), ".scr") == Path.Combine(work, "khongco.scr"),
                "FindTemplate: tên trần → mẫu đi kèm (tự thêm .scr), tệp có thật giữ, đường dẫn có thư mục không tìm mẫu");

            // Chạy thử: nhà phố 1 tầng theo mẫu đi kèm
            string pmDr = Path.Combine(work, "k15");
            Directory.CreateDirectory(pmDr);
            string pmBv = Path.Combine(pmDr, "mau2.dwg");
            var swmv = new StringWriter();
            List<CoreConsole.FileResult> rmv;
            // KcCad.TestSample is switched off only for this run and restored in finally, so later
            // checks see the earlier setting even if Run throws.
            bool pmSv = KcCad.TestSample; KcCad.TestSample = false;
            int cmv;
            // The template is called by bare name with SOTANG=1. Its output, mau2.dwg, is reused
            // by the quantity checks later on.
            try { cmv = CoreConsole.Run(CoreConsole.Parse(new[] { "/new", pmBv, "/s", "nha_pho_ntang.scr", "/d", "SOTANG=1", "/q" }, out _), swmv, out rmv); }
            finally { KcCad.TestSample = pmSv; }
            File.WriteAllText(Path.Combine(dir, "core_mau.txt"), swmv.ToString(), new UTF8Encoding(true));
            T(cmv == 0 && rmv.Count == 1 && rmv[0].Errors == 0 && File.Exists(pmBv) && File.Exists(Path.ChangeExtension(pmBv, ".pdf")),
                "/s nha_pho_ntang.scr (mẫu đi kèm, gọi bằng tên) SOTANG=1 → bản vẽ + PDF, 0 lỗi — "
                + (rmv.Count > 0 ? rmv[0].Errors + " lỗi" : "không chạy"));

            // 9. khung tên theo /csv /open + dọn bản vẽ
            string pf = Path.Combine(work, "k20");
            Directory.CreateDirectory(pf);
            // Builds a title-block definition with three attribute definitions set to "?", inserts
            // it once in paper space and once in model space (offset -500), and adds an unused
            // layer for the purge check.
            Func<string, ACadSharp.CadDocument> mkKhung = name =>
            {
                var d = DalmerixCad.NewDocument();
                var khung = new BlockRecord("KHUNG_A3_CTY");
                khung.Entities.Add(new AttributeDefinition { Tag = "SO_TO", Prompt = "SO_TO", Value = "?", InsertPoint = new CSMath.XYZ(0, 0, 0), Height = 2.5 });
                khung.Entities.Add(new AttributeDefinition { Tag = "TEN_TO", Prompt = "TEN_TO", Value = "?", InsertPoint = new CSMath.XYZ(0, 0, 0), Height = 2.5 });
                khung.Entities.Add(new AttributeDefinition { Tag = "NGAY", Prompt = "NGAY", Value = "?", InsertPoint = new CSMath.XYZ(0, 0, 0), Height = 2.5 });
                khung.Entities.Add(new Line(new CSMath.XYZ(0, 0, 0), new CSMath.XYZ(420, 0, 0)));
                d.BlockRecords.Add(khung);
                var ins = new Insert(d.BlockRecords["KHUNG_A3_CTY"]); d.PaperSpace.Entities.Add(ins);
                var ins2 = new Insert(d.BlockRecords["KHUNG_A3_CTY"]) { InsertPoint = new CSMath.XYZ(0, -500, 0) }; d.Entities.Add(ins2);
                d.Layers.Add(new ACadSharp.Tables.Layer("RAC_KHONG_DUNG"));
                DalmerixCad.Save(d, Path.Combine(pf, name)); return d;
            };
            // Two identical drawings, both filled in from one CSV.
            mkKhung("KT-01.dwg"); mkKhung("KT-02.dwg");
            // TT_ columns name attributes by tag. KT-01 restricts the block by KHUNG_A3* and the
            // layout by Layout*. KT-02 has no ".dwg", empty filters and only SO_TO filled.
            File.WriteAllText(Path.Combine(pf, "ds.csv"),
                "TEP;KHUNG;LAYOUT;TT_SO_TO;TT_TEN_TO;TT_NGAY\n" +
                "KT-01.dwg;KHUNG_A3*;Layout*;KT-01;MẶT BẰNG TẦNG 1;22/11/2026\n" +
                "KT-02;;;KT-02;;\n", new UTF8Encoding(true));
            var swcs = new StringWriter();
            // A shipped template called by name, edited in place with /open.
            int ccs = CoreConsole.Run(CoreConsole.Parse(new[] { "/csv", Path.Combine(pf, "ds.csv"), "/s", "ghi_khung_ten.scr", "/open", "/q" }, out _), swcs, out var rcs);
            // Lists tag=value pairs per insert, Model first and then the layouts, with attributes
            // sorted by tag so the string is stable.
            Func<string, string> tags = n =>
            {
                var kd = DalmerixCad.Open(Path.Combine(pf, n));
                return string.Join(" / ", kd.BlockRecords.Where(b => b.Layout != null)
                    .OrderBy(b => b.Layout.Name == "Model" ? 0 : 1)
                    .SelectMany(b => b.Entities.OfType<Insert>())
                    .Select(i => string.Join(",", i.Attributes.OrderBy(a => a.Tag).Select(a => a.Tag + "=" + a.Value))));
            };
            string kt01 = tags("KT-01.dwg");
            string kt02 = tags("KT-02.dwg");
            // KT-01's model insert stays "?" because of the Layout* filter, while its paper insert
            // gets all three values. KT-02's empty filters update both inserts, but only SO_TO,
            // since empty cells keep their value.
            T(ccs == 0 && rcs.Count == 2 && rcs.All(r => r.Ok)
              && kt01 == "NGAY=?,SO_TO=?,TEN_TO=? / NGAY=22/11/2026,SO_TO=KT-01,TEN_TO=MẶT BẰNG TẦNG 1"
              && kt02 == "NGAY=?,SO_TO=KT-02,TEN_TO=? / NGAY=?,SO_TO=KT-02,TEN_TO=?",
                "ghi_khung_ten.scr + /csv /open: cột TT_<THẺ> → thuộc tính (@TT_), KHUNG mẫu *, LAYOUT Layout* không đụng bản trong Mô hình; ô trống giữ nguyên, KHUNG / LAYOUT trống = mọi nơi — "
                + kt01 + " | " + kt02);
            string pda = Path.Combine(pf, "KT-01.dwg");
            var swds = new StringWriter();
            // PHIENBAN=2013 also saves a KT-01_2013.dwg copy, and the unused layer must be purged
            // from the original.
            int cds = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", pda, "/s", "don_ban_ve.scr", "/d", "PHIENBAN=2013" }, out _), swds, out _);
            var pdaBack = DalmerixCad.Open(pda);
            T(cds == 0 && !pdaBack.Layers.Contains("RAC_KHONG_DUNG") && File.Exists(Path.Combine(pf, "KT-01_2013.dwg")) && swds.ToString().Contains("» đã dọn"),
                "don_ban_ve.scr: PURGE bỏ lớp không dùng, lưu (có sửa), PHIENBAN=2013 → KT-01_2013.dwg");
            // The timestamp taken after the first purge is compared after a second run.
            var pdaLW = File.GetLastWriteTimeUtc(pda);
            var swds2 = new StringWriter();
            // With nothing left to purge, the script must report that and leave the file
            // untouched.
            CoreConsole.Run(CoreConsole.Parse(new[] { "/i", pda, "/s", "don_ban_ve.scr" }, out _), swds2, out _);
            T(swds2.ToString().Contains("» không có gì phải dọn") && File.GetLastWriteTimeUtc(pda) == pdaLW,
                "don_ban_ve.scr chạy lần hai: không có gì dọn → KHÔNG ghi lại tệp (;@NEUBV DADOI())");

            // 10. khối lúc chạy ;@NEUBV / ;@KHAC / ;@DATBV
            string w19 = Path.Combine(work, "k19");
            Directory.CreateDirectory(w19);
            // On a new drawing KT-TUONG is missing, so ;@KHAC creates it. N = DEM("KT-*,X") is
            // expected to be 2, so the first -TEXT is written as "2 duong q.dwg". Inside the true
            // static ;@NEU, LAYOUT("KHONGCO*") is false, so SAI2 is skipped. The ;@KHAC after that
            // ;@HET belongs to the static ;@NEU, so SAI3 is skipped too. The last ;@IN then counts
            // 3 entities: 2 lines and 1 text.
            File.WriteAllText(Path.Combine(w19, "q.scr"), string.Join("\n", new[] {
                ";@NEUBV LOP(\"KT-TUONG\")", ";@IN có lớp", ";@KHAC", "-LAYER M KT-TUONG", "", ";@HET",
                "LINE 0,0 100,0", "", "LINE 0,10 100,10", "",
                ";@DATBV N DEM(\"KT-*,X\")", ";@NEUBV N>=2 and DEMLOAI('LINE')=2",
                "-TEXT 0,20 2.5 0 \"${@ N} duong ${@ TENBV()}\"", ";@KHAC", "-TEXT 0,30 2.5 0 SAI", ";@HET",
                ";@NEU ${A:-1}", ";@NEUBV LAYOUT(\"KHONGCO*\")", "-LAYER M SAI2", "", ";@HET", ";@KHAC", "-LAYER M SAI3", "", ";@HET",
                ";@IN cuối ${@ DEM()} lỗi ${@ LOI()}", "QSAVE"}) + "\n");
            string bv19Path = Path.Combine(w19, "q.dwg");
            var sw19 = new StringWriter();
            int c19 = CoreConsole.Run(CoreConsole.Parse(new[] { "/new", bv19Path, "/s", Path.Combine(w19, "q.scr") }, out _), sw19, out var r19);
            var bv19 = File.Exists(bv19Path) ? DalmerixCad.Open(bv19Path) : null;
            // Joins the text values of the reopened drawing, or gives an empty string if it was
            // not created.
            Func<string> texts19 = () => bv19 != null
                ? string.Join("|", bv19.Entities.OfType<TextEntity>().Select(t => t.Value))
                : "";
            T(c19 == 0 && bv19 != null && bv19.Layers.Contains("KT-TUONG") && !bv19.Layers.Contains("SAI2") && !bv19.Layers.Contains("SAI3")
              && texts19() == "2 duong q.dwg" && r19[0].Messages.Contains("IN: cuối 3 lỗi 0") && !sw19.ToString().Contains("» có lớp"),
                ";@NEUBV / ;@KHAC theo bản vẽ lúc chạy (lớp chưa có → tạo), ;@DATBV N = DEM(\"KT-*,X\") = 2, ${@ N} / ${@ TENBV()} trong -TEXT, lồng trong ;@NEU tĩnh — chữ: "
                + texts19());
            // A second run on the same drawing: the layer now exists, so the "có lớp" branch
            // prints. The count condition fails, so the ;@KHAC text "SAI" is added.
            var sw19b = new StringWriter();
            CoreConsole.Run(CoreConsole.Parse(new[] { "/i", bv19Path, "/s", Path.Combine(w19, "q.scr") }, out _), sw19b, out _);
            var bv19b = DalmerixCad.Open(bv19Path);
            T(sw19b.ToString().Contains("» có lớp") && bv19b.Entities.OfType<TextEntity>().Any(t => t.Value == "SAI"),
                "chạy lần hai trên bản vẽ đã có lớp: nhánh đúng chạy, nhánh ;@KHAC bỏ; 5 đường + 1 chữ → N = 5 ≠ điều kiện → nhánh khác");
            var sw19e = new StringWriter();
            // A runtime expression using unknown functions must give at least one error; the final
            // empty /c supplies an Enter.
            CoreConsole.Run(CoreConsole.Parse(new[] { "/new", Path.Combine(w19, "e.dwg"), "/c", "LINE 0,0 ${@ BIEN(\"KHONGCO\") + SAI(\"x\")},0", "/c", "" }, out _), sw19e, out var r19e);
            var sw19d = new StringWriter();
            // /dry marks runtime blocks with "[lúc chạy]" instead of evaluating them.
            CoreConsole.Run(CoreConsole.Parse(new[] { "/new", Path.Combine(w19, "d.dwg"), "/s", Path.Combine(w19, "q.scr"), "/dry" }, out _), sw19d, out _);
            T(r19e.Count == 1 && r19e[0].Errors >= 1
              && sw19d.ToString().Contains("[lúc chạy] ;@NEUBV LOP(\"KT-TUONG\")") && sw19d.ToString().Contains("[lúc chạy] ;@KHAC"),
                "biểu thức lúc chạy sai → lỗi có chỗ; /dry hiện dấu khối lúc chạy");

            // 11. khối lượng: -XKL / -KHOILUONG / /kl / /klso
            string klDir = Path.Combine(work, "k18");
            Directory.CreateDirectory(klDir);
            // Copies the drawing from the template run. If that run produced no file, the copies
            // are skipped and the quantity checks fail.
            string mau2 = Path.Combine(work, "k15", "mau2.dwg");
            string nha1 = Path.Combine(klDir, "nha1.dwg");
            string nha2 = Path.Combine(klDir, "nha2.dwg");
            if (File.Exists(mau2))
            {
                File.Copy(mau2, nha1, true);
                File.Copy(mau2, nha2, true);
            }
            string xklTsv = Path.Combine(klDir, "x.tsv");
            string motCsv = Path.Combine(klDir, "mot.csv");
            var swkl = new StringWriter();
            // Each /c answers the next prompt in order, and "\"\"" gives an empty answer.
            // -KHOILUONG writes mot.csv first for T and then for KC; the second run must replace
            // that drawing's rows rather than add to them.
            int ckl = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/i", nha1, "/c", "-XKL", "/c", xklTsv, "/c", "\"\"", "/c", "0", "/c", "T", "/c", "\"\"",
                "/c", "-KHOILUONG", "/c", motCsv, "/c", "T", "/c", "-KHOILUONG", "/c", motCsv, "/c", "KC" }, out _), swkl, out _);
            // Skip(1) drops the header row.
            var motRows = File.Exists(motCsv) ? ScriptCmds.KlParseCsv(File.ReadAllText(motCsv)).Skip(1).ToList() : new List<string[]>();
            var xkl = new Dictionary<string, double>();
            if (File.Exists(xklTsv))
            {
                // Sums the TSV amount (column 9) per key (column 3); one key can appear on several
                // lines.
                foreach (string line in File.ReadAllLines(xklTsv))
                {
                    string[] f = line.Split('\t');
                    xkl[f[3]] = (xkl.TryGetValue(f[3], out double v0) ? v0 : 0) + double.Parse(f[9], CultureInfo.InvariantCulture);
                }
            }
            // Totals the KC rows of the CSV per key (column 5) from column 7, for comparison with
            // the TSV totals.
            var klKc = motRows.Where(r => r[1] == "KC").GroupBy(r => r[5])
                .ToDictionary(g => g.Key, g => g.Sum(r => double.Parse(r[7], CultureInfo.InvariantCulture)));
            // Relative tolerance of 0.1% with a floor of 1: a total of 200 allows 0.2, and a total
            // of 0.5 allows 0.001. More than 5 keys are required, so a near-empty match does not
            // pass.
            bool klMatch = xkl.Count > 5 && xkl.Count == klKc.Count
                && xkl.All(kv => klKc.ContainsKey(kv.Key) && Math.Abs(klKc[kv.Key] - kv.Value) <= 0.001 * Math.Max(1, Math.Abs(kv.Value)));
            T(ckl == 0 & klMatch && motRows.All(r => r[0] == "nha1.dwg") && motRows.All(r => r[1] == "KC"),
                "-KHOILUONG kết cấu = -XKL (" + xkl.Count + " khóa định mức, từng tổng); chạy lần hai bộ môn KC THAY dòng cũ của bản vẽ (không nhân đôi, không còn dòng KT)");
            // Column 3 holds the norm code, 6 the base unit and 8 the norm unit, for example steel
            // in kg priced in tonnes.
            T(motRows.Any(r => r[5] == "BTCO" && r[3].StartsWith("AF.") && r[6] == "m3")
              && motRows.Any(r => r[5].StartsWith("TH_") && r[6] == "kg" && r[8] == "tấn"),
                "mã hiệu định mức + đơn vị gốc (m3, kg) / đơn vị định mức (tấn)");
            string klCsv = Path.Combine(klDir, "kl.csv");
            var swkl2 = new StringWriter();
            // /kl writes detail rows to kl.csv and totals to kl_tonghop.csv; /j 2 runs the
            // drawings in parallel.
            int ckl2 = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", nha1, "/i", nha2, "/kl", klCsv, "/j", "2", "/q" }, out _), swkl2, out _);
            var klRows = File.Exists(klCsv) ? ScriptCmds.KlParseCsv(File.ReadAllText(klCsv)).Skip(1).ToList() : new List<string[]>();
            string klSumPath = Path.Combine(klDir, "kl_tonghop.csv");
            var klSum = File.Exists(klSumPath) ? ScriptCmds.KlParseCsv(File.ReadAllText(klSumPath)).Skip(1).ToList() : new List<string[]>();
            Func<List<string[]>, int, double> colSum = (l, col) => l.Sum(r => double.Parse(r[col], CultureInfo.InvariantCulture));
            // The two drawings are identical copies, so the detail rows are exactly twice nha1's.
            // The summary column 5 must add up to the detail column 7 total, and column 8 must
            // count 2 drawings.
            T(ckl2 == 0 && klRows.Select(r => r[0]).Distinct().Count() == 2
              && klRows.Count == 2 * klRows.Count(r => r[0].EndsWith("nha1.dwg"))
              && klSum.Count > 0 && Math.Abs(colSum(klRows, 7) - colSum(klSum, 5)) < 0.01
              && klSum.All(r => r[8] == "2"),
                "/kl + /j 2 (tiến trình con gửi dòng qua JSON): chi tiết 2 bản vẽ " + klRows.Count + " dòng, bảng tổng "
                + klSum.Count + " hạng mục cộng đúng, SO_BAN_VE = 2");
            string klXlsx = Path.Combine(klDir, "kl.xlsx");
            var swkl3 = new StringWriter();
            // One drawing to .xlsx, compared with /klso against the two-drawing CSV from the
            // previous step.
            int ckl3 = CoreConsole.Run(CoreConsole.Parse(new[] { "/i", nha1, "/kl", klXlsx, "/klso", klCsv, "/q" }, out _), swkl3, out _);
            List<string[]> xDet, xSum;
            string xErr;
            bool xOk = File.Exists(klXlsx) && ScriptCmds.KlReadTable(klXlsx, out xDet, out xSum, out xErr) && xDet != null;
            var cmpSum = new List<string[]>();
            var cmpDet = new List<string[]>();
            if (xOk)
                ScriptCmds.KlReadTable(klXlsx, out xDet, out xSum, out xErr);
            else
            {
                xDet = new List<string[]>();
                xSum = new List<string[]>();
            }
            // The CSV has both drawings and the xlsx only nha1. Totals are compared on column 5
            // and detail on column 7, with the detail comparison flag set.
            ScriptCmds.KlReadTable(klCsv, out var cDet, out var cSum, out _);
            if (cDet != null)
            {
                cmpSum = ScriptCmds.KlCompare(cSum, xSum, ScriptCmds.KlSumKey, 5, false);
                cmpDet = ScriptCmds.KlCompare(cDet, xDet, ScriptCmds.KlDetKey, 7, true);
            }
            var nha1Rows = klRows.Where(r => r[0].EndsWith("nha1.dwg")).ToList();
            T(ckl3 == 0 & xOk && xDet.Count == nha1Rows.Count && xDet.All(r => r[0].EndsWith("nha1.dwg"))
              && Math.Abs(colSum(xDet, 7) - colSum(nha1Rows, 7)) < 0.01 && xSum.Count == klSum.Count,
                "/kl .xlsx: đọc lại trang Chi tiết " + xDet.Count + " dòng = lần CSV của nha1, Tổng hợp " + xSum.Count + " hạng mục");
            // Opens the workbook as a zip; any failure to read it leaves xlsxOk false.
            bool xlsxOk = false;
            try
            {
                using (var xlsxZip = ZipFile.OpenRead(klXlsx))
                {
                    // sheet1 must hold a SUMPRODUCT formula, and exactly 4 worksheet parts must
                    // exist.
                    xlsxOk = new StreamReader(xlsxZip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd().Contains("SUMPRODUCT(")
                        && xlsxZip.Entries.Count(e => e.FullName.StartsWith("xl/worksheets/sheet")) == 4;
                }
            }
            catch { }
            T(xlsxOk, "/kl .xlsx + /klso: 4 trang (Tổng hợp công thức SUMPRODUCT, Chi tiết, So sánh, So sánh chi tiết)");
            // A total is changed when column 6 exceeds 0.01. Because nha1 is half of two identical
            // drawings, each change is −50%, for example 20 → 10.
            var changed = cmpSum.Where(r => ScriptCmds.KlD(r[6]) > 0.01).ToList();
            // The detail differences must be exactly nha2's rows, all marked BỎ, with none
            // reported for nha1.
            T(changed.Count > 5
              && changed.All(r => r[0] == "ĐỔI" && Math.Abs(ScriptCmds.KlD(r[9]) + 50) < 0.1)
              && cmpDet.Count == klRows.Count - nha1Rows.Count
              && cmpDet.All(r => r[0] == "BỎ" && r[1].EndsWith("nha2.dwg"))
              && swkl3.ToString().Contains("So với") && swkl3.ToString().Contains(changed.Count + " hạng mục đổi"),
                "/klso: bỏ nha2 → " + changed.Count + " hạng mục ĐỔI −50 %, chi tiết " + cmpDet.Count + " dòng BỎ đúng của nha2, dòng nha1 không báo");

            // bảng Excel lưu lại: chuỗi dùng chung, ô trống bỏ, trang ghi chú đứng trước
            string savedXlsx = Path.Combine(klDir, "excel_luu.xlsx");
            // Hand-builds a workbook in the form a spreadsheet program might save: shared strings,
            // empty cells omitted, a notes sheet listed before the data, and one relationship
            // target given as an absolute part path.
            if (File.Exists(savedXlsx)) File.Delete(savedXlsx);
            using (var za = ZipFile.Open(savedXlsx, ZipArchiveMode.Create))
            {
                // Writes one zip entry; the using disposes the writer and the entry stream.
                Action<string, string> put = (nm, tx) =>
                {
                    using (var entryWriter = new StreamWriter(za.CreateEntry(nm).Open()))
                        entryWriter.Write(tx);
                };
                string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                put("xl/workbook.xml", "<workbook xmlns=\"" + ns + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Ghi chú\" sheetId=\"1\" r:id=\"rId2\"/><sheet name=\"Chi tiết\" sheetId=\"2\" r:id=\"rId1\"/></sheets></workbook>");
                put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/a.xml\" Type=\"x\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/b.xml\" Type=\"x\"/></Relationships>");
                var strs = new List<string>();
                // Deduplicates shared strings and returns each one's index: the first "TEP" gets
                // 0, and a repeated value reuses its index.
                Func<string, int> strIdx = v =>
                {
                    int k = strs.IndexOf(v);
                    if (k < 0) { strs.Add(v); k = strs.Count - 1; }
                    return k;
                };
                var sheet = new StringBuilder("<worksheet xmlns=\"" + ns + "\"><sheetData>");
                int rowNo = 1;
                // Header row first, then the same detail rows as the CSV, numbered from 1.
                foreach (string[] row in new[] { ScriptCmds.KlCsvHeaders }.Concat(klRows))
                {
                    sheet.Append("<row r=\"" + rowNo + "\">");
                    for (int col = 0; col < row.Length; col++)
                    {
                        // Empty cells are left out entirely, so the reader must place cells by
                        // their reference, not by position.
                        if (row[col].Length == 0) continue;
                        // The column letter comes from 'A' + col, which covers up to 26 columns.
                        string cell = (char)('A' + col) + rowNo.ToString();
                        // In data rows, numeric cells in columns 7 and 9 are written as numbers;
                        // every other cell becomes a shared-string reference.
                        if (rowNo > 1 && (col == 7 || col == 9)
                            && double.TryParse(row[col], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        {
                            sheet.Append("<c r=\"" + cell + "\"><v>" + row[col] + "</v></c>");
                            continue;
                        }
                        sheet.Append("<c r=\"" + cell + "\" t=\"s\"><v>" + strIdx(row[col]) + "</v></c>");
                    }
                    sheet.Append("</row>");
                    rowNo++;
                }
                put("xl/worksheets/a.xml", sheet.Append("</sheetData></worksheet>").ToString());
                // The notes sheet uses an inline string rather than the shared table.
                put("xl/worksheets/b.xml", "<worksheet xmlns=\"" + ns + "\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>ghi chú</t></is></c></row></sheetData></worksheet>");
                // Values are XML-escaped so that text such as "&" or "<" round-trips.
                put("xl/sharedStrings.xml", "<sst xmlns=\"" + ns + "\">"
                    + string.Concat(strs.Select(v => "<si><t>" + System.Security.SecurityElement.Escape(v) + "</t></si>")) + "</sst>");
            }
            // Reading this workbook must give the same detail rows as the CSV (0 differences) and
            // the same number of totals.
            bool savedOk = ScriptCmds.KlReadTable(savedXlsx, out var sDet, out var sSum, out var sErr);
            var sCmp = savedOk && sDet != null ? ScriptCmds.KlCompare(cDet, sDet, ScriptCmds.KlDetKey, 7, true) : null;
            T(savedOk && sDet != null && sDet.Count == klRows.Count && sCmp!.Count == 0 && sSum.Count == klSum.Count,
                "/klso đọc bảng Excel đã lưu lại (chuỗi dùng chung, ô trống bỏ, trang khác trước): "
                + (sDet != null ? sDet.Count : 0) + " dòng = bảng CSV, so ra 0 khác" + (sErr != null ? " — " + sErr : ""));
            // /klso without /kl is a parse error: Parse returns null and the message names /kl.
            T(CoreConsole.Parse(new[] { "/i", nha1, "/klso", klCsv }, out var klsoErr) == null && klsoErr.Contains("/kl"),
                "/klso thiếu /kl → báo lỗi tham số");

            // 12. biểu thức điều kiện + ;@DAT / ;@IN / ;@LOI
            Func<string, double?> cond = t => CoreConsole.Cond(t, out _);
            // Comparisons give 1 or 0, "and" / "or" and "&&" / "||" combine them, and a plain
            // "2*3" still evaluates to 6.
            T(cond("3>2") == 1 && cond("2>=3") == 0 && cond("(1+1)=2") == 1 && cond("4<>4") == 0
              && cond("1>2 or 3>2") == 1 && cond("1<2 and 2>3") == 0 && cond("1<2 && 2<3 || 0") == 1 && cond("2*3") == 6,
                "so sánh > >= = <> + and / or / && / || trong biểu thức khối");
            var datIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var datWarn = new List<string>();
            // S accumulates across iterations (T = 1..4 gives 1, 3, 6, 10). TEN keeps the quoted
            // text with ${N} already filled in. ;@IN adds a fifth marker line, and ";@NEU S>100"
            // is false, so ;@LOI stays silent.
            var datLines = CoreConsole.Expand(new List<string> {
                ";@DAT S 0", ";@DAT TEN \"nhà ${N}\"", ";@LAP T 1 ${N}", ";@DAT S = ${= S + T}", "X${S}", ";@HET",
                ";@IN ${TEN}: ${S}", ";@NEU S>100", ";@LOI quá lớn", ";@HET"
            }, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["N"] = "4" }, datIds, datWarn, out _);
            T(string.Join("|", datLines.Take(4)) == "X1|X3|X6|X10" && datLines.Count == 5 && datLines[4].Contains("nhà 4: 10")
              && datWarn.Count == 0 && datIds.Count == 0,
                ";@DAT cộng dồn qua lượt lặp (1, 3, 6, 10), chữ trong ngoặc kép, ;@IN dòng đánh dấu — " + string.Join("|", datLines));
            var loiWarn = new List<string>();
            // With N = 5 the condition holds, so ;@LOI adds exactly one expansion error carrying
            // its filled-in text.
            CoreConsole.Expand(new List<string> { ";@NEU N>3", ";@LOI N=${N} quá lớn", ";@HET", "LINE" },
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["N"] = "5" }, datIds, loiWarn, out _);
            T(loiWarn.Count == 1 && loiWarn[0].Contains("N=5 quá lớn"),
                ";@LOI trong ;@NEU N>3 khi N=5 → lỗi mở rộng — " + string.Join("; ", loiWarn));
            string pv = Path.Combine(work, "k16");
            Directory.CreateDirectory(pv);
            // R is set to 2*5 = 10 before the ;@IN and CIRCLE lines use it.
            File.WriteAllText(Path.Combine(pv, "in.scr"), ";@DAT R ${= 2*5}\n;@IN bán kính ${R}\nCIRCLE 0,0 ${R}\nQSAVE\n");
            var swdry = new StringWriter();
            // /dry prints each input with its file:line (CIRCLE is in.scr:3) and the ;@IN text,
            // and must not create the /new drawing.
            int cdry = CoreConsole.Run(CoreConsole.Parse(new[] { "/new", Path.Combine(pv, "dry.dwg"), "/s", Path.Combine(pv, "in.scr"), "/dry" }, out _), swdry, out _);
            T(cdry == 0 && !File.Exists(Path.Combine(pv, "dry.dwg")) && swdry.ToString().Contains("in.scr:3") && swdry.ToString().Contains("[in] bán kính 10"),
                "/dry: in lần gõ kèm tệp:dòng, không tạo bản vẽ /new");
            var swin = new StringWriter();
            // A real run prints the ;@IN text and also stores it in Messages, and the circle gets
            // radius 10.
            int cin = CoreConsole.Run(CoreConsole.Parse(new[] { "/new", Path.Combine(pv, "in.dwg"), "/s", Path.Combine(pv, "in.scr") }, out _), swin, out var rin);
            var inBv = cin == 0 ? DalmerixCad.Open(Path.Combine(pv, "in.dwg")) : null;
            T(cin == 0 && swin.ToString().Contains("» bán kính 10") && rin[0].Messages.Contains("IN: bán kính 10")
              && inBv != null && inBv.Entities.OfType<Circle>().Any(ci => Math.Abs(ci.Radius - 10) < 1e-9),
                ";@IN in lúc chạy (cả /json messages), ;@DAT dùng ở lệnh sau");

            // 13. /csv /open + /csvout
            string w30 = Path.Combine(work, "k17");
            Directory.CreateDirectory(Path.Combine(w30, "con"));
            // One drawing at the top and one in a subfolder, each with a single line.
            foreach (string rel in new[] { "a.dwg", "con/b.dwg" })
            {
                var src = DalmerixCad.NewDocument();
                src.Entities.Add(new Line(new CSMath.XYZ(0, 0, 0), new CSMath.XYZ(100, 0, 0)));
                DalmerixCad.Save(src, Path.Combine(w30, rel));
            }
            // The quoted cell contains ";". "con/b" has no extension and sits in a subfolder, and
            // khongco.dwg does not exist, so that row is reported and the exit code becomes 1.
            File.WriteAllText(Path.Combine(w30, "ds.csv"),
                "TEP;SO_TO;GHI\na.dwg;KT-01;\"Mặt bằng; tầng 1\"\ncon/b;KT-02;\nkhongco.dwg;KT-03;x\n", new UTF8Encoding(true));
            // GHI is optional with the default "chưa ghi"; SO_TO comes from each row.
            File.WriteAllText(Path.Combine(w30, "sua.scr"), ";@IN tờ ${SO_TO}\n-TEXT 0,10 2.5 0 \"${SO_TO} ${GHI:-chưa ghi}\"\nQSAVE\n");
            var swcsv = new StringWriter();
            int ccsv = CoreConsole.Run(CoreConsole.Parse(new[] {
                "/csv", Path.Combine(w30, "ds.csv"), "/s", Path.Combine(w30, "sua.scr"), "/open",
                "/csvout", Path.Combine(w30, "kq.csv"), "/q" }, out _), swcsv, out var rcsv);
            Func<string, string> texts = n =>
                string.Join("|", DalmerixCad.Open(Path.Combine(w30, n)).Entities.OfType<TextEntity>().Select(t => t.Value));
            // Both existing drawings get one text built from their own row; b.dwg uses the default
            // for its empty GHI.
            T(ccsv == 1 && rcsv.Count == 2 && rcsv.All(r => r.Ok)
              && texts("a.dwg") == "KT-01 Mặt bằng; tầng 1" && texts("con/b.dwg") == "KT-02 chưa ghi"
              && swcsv.ToString().Contains("không thấy bản vẽ"),
                "/csv /open: sửa 2 bản vẽ có sẵn (con/b — thư mục con, thiếu .dwg), -TEXT một dòng theo tham số của dòng; dòng thiếu tệp báo lỗi, mã 1 — "
                + texts("a.dwg") + " / " + texts("con/b.dwg"));
            // The result CSV has the header plus one row per drawing run. Column 1 is "1" on
            // success, and column 9 carries the ;@IN messages.
            var kq = File.Exists(Path.Combine(w30, "kq.csv")) ? CoreConsole.ReadCsv(Path.Combine(w30, "kq.csv")) : new List<string[]>();
            T(kq.Count == 3 && kq[0][0] == "TEP" && kq[0].Contains("SO_TO") && kq[0].Contains("GHI")
              && kq.Skip(1).All(r => r[1] == "1") && kq.Any(r => r.Contains("Mặt bằng; tầng 1"))
              && kq.Any(r => r[9].Contains("IN: tờ KT-02")),
                "/csvout: tiêu đề + 2 dòng (đạt 1, thông báo ;@IN, cột tham số SO_TO / GHI, ô có dấu ; trong ngoặc kép)");
            string cau = Path.Combine(w30, "cau.dwg");
            var swcau = new StringWriter();
            // A quoted sentence given as a command must be an unknown-command error and must not
            // go to the assistant. -TEXT completes on its own line, and LINE still runs
            // afterwards.
            CoreConsole.Run(CoreConsole.Parse(new[] {
                "/new", cau, "/c", "\"KT-02 Mặt đứng\"", "/c", "-TEXT 0,0 2.5 0 Mot", "/c", "LINE 0,0 5,5", "/c", "", "/save" }, out _), swcau, out var rcau);
            var cauBv = DalmerixCad.Open(cau);
            T(rcau[0].Errors == 1 && swcau.ToString().Contains("Không biết lệnh \"KT-02 Mặt đứng\"") && !swcau.ToString().Contains("Trợ lý hiểu")
              && cauBv.Entities.OfType<TextEntity>().Count() == 1 && cauBv.Entities.OfType<Line>().Count() == 1,
                "câu lạ ở dòng lệnh = lỗi (không chuyển trợ lý đoán thành MDUNG); -TEXT xong sau một dòng, LINE chạy tiếp");

            // 14. chế độ xem (bản quyền hết hạn)
            string xem = mkDwg("chedoxem.dwg", 2);
            var swxem = new StringWriter();
            var opXem = CoreConsole.Parse(new[] { "/i", xem, "/c", "LINE 0,0 9,9", "/c", "-LAYER M XEM", "/c", "QSAVE", "/pdf", "E" }, out _);
            // Replacing the license platform with ExpiredLic makes the run work in view-only mode.
            opXem.License = new ExpiredLic();
            int cxem = CoreConsole.Run(opXem, swxem, out var rxem);
            File.WriteAllText(Path.Combine(dir, "core_run6.txt"), swxem.ToString(), new UTF8Encoding(true));
            var xemBv = DalmerixCad.Open(xem);
            // Edits are blocked and so is the QSAVE that follows them, so the file keeps its 2
            // original lines and gains no XEM layer; at least 2 errors give exit code 1.
            T(cxem == 1 && rxem[0].Errors >= 2 && swxem.ToString().Contains("CHẾ ĐỘ XEM")
              && xemBv.Entities.OfType<Line>().Count() == 2 && !xemBv.Layers.Contains("XEM"),
                "chế độ xem: LINE và -LAYER bị chặn, QSAVE sau bước bị chặn cũng bị chặn (như bản cửa sổ — ViewOnlyTainted), tệp giữ nguyên, mã 1 — "
                + rxem[0].Errors + " lỗi");
            // PDF export stays available in view-only mode.
            T(File.Exists(Path.ChangeExtension(xem, ".pdf")), "chế độ xem: xuất PDF vẫn được");
            // After Run, the process-wide license state must be back to no platform and no
            // enforcement, so later work in this process is unaffected.
            T(LorlefenLic.Platform == null && !LorlefenLic.Enforce, "trả trạng thái bản quyền của tiến trình sau khi chạy");
        }
        catch (Exception e) { T(false, "NGOẠI LỆ " + e); }

        // The summary line goes first: pass, or the number of failed checks.
        log.Insert(0, "--coretest  " + (bad == 0 ? "ĐẠT" : "SAI " + bad) + "\r\n");
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString(), new UTF8Encoding(true));
        Console.Write(log);
        // Exit code 0 only when no check failed.
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// License platform with fixed machine bytes, no stored code, a fixed trial value and save
    /// methods that discard their input. The view-mode checks expect it to make the run count as
    /// expired.
    /// </summary>
    private sealed class ExpiredLic : LorlefenLic.IPlatform
    {
        public byte[] Machine() => new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        public string? LoadCode() => null;
        public void SaveCode(string code) { }
        public string[]? LoadTrial() => new[] { "zz" };
        public void SaveTrial(string v) { }
    }
}
