/*
 * Runs a fixed self-test of the embedded LISP interpreter against a fresh ACadSharp drawing with
 * no window, and loads arbitrary .lsp files to report what they define. Each test sends text to an
 * EditController exactly as command-line input, then reads interpreter variables or inspects the
 * drawing's entities, tables and blocks, and records a pass or failure in a shared log. The
 * sections run in a fixed order and share one document, so later sections depend on entities,
 * variables and selections left by earlier ones. Dialog tests swap in a scripted dialog hook that
 * replays planned clicks and keystrokes and records what the LISP code does.
 */
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Dalmerix.Studio.Lisp;

namespace Dalmerix.Studio;

/// <summary>Thử AutoLISP chạy thật trong vỏ Lorlefen, không cửa sổ.</summary>
public static class HeadlessLisp
{
    /// <summary>
    /// Invariant culture keeps numbers printed in log messages independent of the machine locale.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Log, counters, document, editor and controller are static and shared by every helper and
    /// section; Run and LoadFiles reset them before use, so only one run can be active at a time.
    /// </summary>
    static StringBuilder L = null!;
    static int pass, fail;
    static CadDocument Doc = null!;
    static CadEditor Ed = null!;
    static EditController C = null!;

    /// <summary>
    /// Records one check: a true condition adds to pass, a false one adds to fail and also logs the
    /// controller's current message and prompt to show where the command stopped.
    /// </summary>
    static void Ok(bool c, string what)
    {
        if (c)
        {
            pass++;
            L.AppendLine("  OK   " + what);
        }
        else
        {
            fail++;
            L.AppendLine("  LỖI  " + what + "   [" + C.Message + " | " + C.Prompt + "]");
        }
    }

    /// <summary>
    /// Submits each string to the controller in order, one command-line entry per string, so a LISP
    /// call that asks for input receives the following strings as answers.
    /// </summary>
    static void Cmd(params string[] ins)
    {
        foreach (var s in ins) C.Submit(s);
    }

    /// <summary>
    /// Reads a symbol's value from the running interpreter; it fails if no interpreter exists yet.
    /// </summary>
    static object? V(string name) => LispRun.Vm!.Get(name);
    static string S(string name) => LispFmt.Str(V(name), true);

    /// <summary>
    /// Evaluates an expression through the command line by wrapping it in a setq to ZZ and reading
    /// ZZ back. Because C# evaluates arguments left to right, an S("ZZ") written after E(...) in
    /// the same Ok call shows the value that E just produced.
    /// </summary>
    static object? Eval(string expr)
    {
        Cmd("(setq ZZ " + expr + ")");
        return V("ZZ");
    }

    static string E(string expr) => LispFmt.Str(Eval(expr), true);

    /// <summary>
    /// Relative tolerance with an absolute floor: near 5000 the allowed difference is 1e-6 × 5000 =
    /// 0.005, and for 0.5 it is 1e-6 × max(1, 0.5) = 1e-6. Any non-number fails.
    /// </summary>
    static bool Near(object? o, double v, double tol = 1e-6) =>
        LispLib.IsNum(o) && Math.Abs(LispLib.D(o) - v) <= tol * Math.Max(1, Math.Abs(v));

    /// <summary>
    /// OfType also matches subclasses, so Count&lt;Circle&gt;() would include arcs; checks below
    /// exclude Arc explicitly where that matters.
    /// </summary>
    static int Count<T>() where T : Entity => Doc.Entities.OfType<T>().Count();

    /// <summary>
    /// Sets up a new drawing, editor and controller, then runs every test section and saves the
    /// resulting drawing. Returns 0 when nothing failed and 1 otherwise.
    /// </summary>
    public static int Run(string dir, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        L = log;
        pass = fail = 0;
        Doc = DalmerixCad.NewDocument();
        Ed = new CadEditor(Doc, CadScene.From(Doc, "lisp"));
        C = new EditController();
        // The controller needs a view to attach to; this view is 1000×600 and fitted to a fixed
        // world window.
        var v = new ViewXf { W = 1000, H = 600 };
        v.Fit(-500, -500, 2000, 1500);
        C.Attach(Ed, v);

        // Each section has its own try, so an exception counts as one failure and the sections
        // after it still run. Order matters: Vla uses the circle and the `es` variable left by
        // Interactive, and Dialogs relies on the layer and commands set up earlier.
        try { Language(dir); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        try { Entities(); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        try { Commands(); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        try { Interactive(); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        try { Vla(); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        try { Blocks(); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        try { Files(dir); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        // The finally clause removes the scripted dialog hook whether Dialogs succeeds or throws,
        // so later code never reaches the simulator.
        try { Dialogs(dir); } catch (Exception ex) { fail++; log.AppendLine("  LỖI  ngoại lệ: " + ex); }
        finally { LispUi.DialogHook = null; }

        // The drawing is saved even after failures, with every entity the tests created, so the
        // result can be inspected.
        var path = Path.Combine(dir, "lisptest.dwg");
        try
        {
            DalmerixCad.Save(Doc, path);
            log.AppendLine("ghi " + path + " (" + Doc.Entities.Count() + " đối tượng)");
        }
        catch (Exception ex) { fail++; log.AppendLine("  LỖI  ghi: " + ex.Message); }

        log.AppendLine($"lisptest: {pass} đạt, {fail} lỗi");
        return fail == 0 ? 0 : 1;
    }

    /// <summary>Nạp từng tệp .lsp đưa tới — tải chương trình LISP thương mại và KIỂM: số hàm, số lệnh C:, thời gian, lỗi.</summary>
    public static int LoadFiles(string dir, string[] files, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        L = log;
        pass = fail = 0;
        Doc = DalmerixCad.NewDocument();
        Ed = new CadEditor(Doc, CadScene.From(Doc, "lispload"));
        C = new EditController();
        var v = new ViewXf { W = 1000, H = 600 };
        v.Fit(0, 0, 1000, 1000);
        C.Attach(Ed, v);

        foreach (var file in files)
        {
            // Counts symbols bound to a Lambda before and after loading; the difference is
            // reported as the number of functions the file defined.
            int symsBefore = LispRun.Vm!.Symbols.Count(s => s.Value is Lambda);
            int cmdsBefore = LispRun.Commands.Count();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Backslashes become forward slashes because a backslash inside a LISP string literal
            // starts an escape.
            Cmd($"(setq LOADRES (vl-catch-all-apply 'load (list \"{file.Replace("\\", "/")}\")))");
            sw.Stop();
            var res = V("LOADRES");
            int symsAfter = LispRun.Vm.Symbols.Count(s => s.Value is Lambda);
            int cmdsAfter = LispRun.Commands.Count();
            // A load passes only if no caught error was returned and the controller is idle; a
            // file that leaves the command line waiting for a point or a dialog counts as a
            // failure.
            bool ok = res is not CatchAllError && C.IsIdle;
            // Cancels any pending input so the next file starts from an idle command line.
            if (!C.IsIdle) C.Escape();           // dọn nếu chương trình mở hộp thoại/dò tay
            Ok(ok, Path.GetFileName(file) + $" ({new FileInfo(file).Length / 1024} KB, {sw.ElapsedMilliseconds} ms): +{symsAfter - symsBefore} hàm, +{cmdsAfter - cmdsBefore} lệnh C:" +
                (res is CatchAllError e ? " — LỖI: " + e.Message : ""));
        }
        // At most 400 command names are appended to the summary line.
        log.AppendLine("lispload: " + pass + " đạt, " + fail + " lỗi; lệnh C: " + string.Join(" ", LispRun.Commands.Take(400)));
        return fail == 0 ? 0 : 1;
    }

    // ═══ ngôn ngữ ═══════════════════════════════════════════════════════════════

    static void Language(string dir)
    {
        L.AppendLine("== ngôn ngữ");
        Cmd("(defun fact (n) (if (<= n 1) 1 (* n (fact (1- n)))))");
        // 10! = 3628800 confirms that recursion works through a defun called from inside itself.
        Ok(E("(fact 10)") == "3628800", "đệ quy (fact 10) = " + S("ZZ"));
        Ok(E("(strcat \"a\" (itoa 5) (rtos 3.14159 2 2) (substr \"Lorlefen LISP\" 6))") == "\"a53.14fen LISP\"", "chuỗi: " + S("ZZ"));
        Ok(E("(apply '+ (mapcar '(lambda (x) (* x x)) '(1 2 3)))") == "14", "mapcar / lambda / apply: " + S("ZZ"));
        Ok(E("(vl-sort '(3 1 2) '<)") == "(1 2 3)", "vl-sort: " + S("ZZ"));
        Ok(E("(list (wcmatch \"TUONG-220\" \"TUONG*\") (wcmatch \"A1\" \"#*\") (wcmatch \"ab\" \"~a*\"))") == "(T nil nil)", "wcmatch: " + S("ZZ"));
        // (/ 7 2) with two integers must truncate to 3, while 7 divided by 2.0 gives the real 3.5;
        // atoi stops at the first non-digit, so "12abc" gives 12.
        Ok(E("(list (/ 7 2) (/ 7 2.0) (rem 7 3) (fix 3.7) (atoi \"12abc\") (atof \"1.5e2\"))") == "(3 3.5 1 3 12 150.0)", "số học AutoLISP: " + S("ZZ"));
        Ok(E("(cdr (assoc \"b\" '((\"a\" . 1) (\"b\" . 2))))") == "2", "assoc: " + S("ZZ"));
        Ok(E("(subst 9 2 '(1 2 3 (2)))") == "(1 9 3 (2))", "subst: " + S("ZZ"));
        Ok(E("(vl-string-search \"cad\" \"Lorlefen\")") == "nil", "vl-string-search: " + S("ZZ"));
        Ok(E("(angtos (/ pi 4) 0 2)") == "\"45.00\"", "angtos: " + S("ZZ"));
        // Only the Y coordinate is checked, within tolerance, because the angle is π/2 and the X
        // coordinate is a floating-point value close to zero rather than exactly zero.
        Ok(E("(polar '(0 0 0) (/ pi 2) 10)").StartsWith("(") && Near(LispLib.ToList(V("ZZ"))[1], 10), "polar: " + S("ZZ"));
        // The diagonals of the 10×10 square cross at (5,5), returned as reals.
        Ok(E("(inters '(0 0) '(10 10) '(0 10) '(10 0))") == "(5.0 5.0)", "inters: " + S("ZZ"));
        Ok(E("(distance '(0 0) '(3 4))") == "5.0", "distance: " + S("ZZ"));
        Cmd("(setq lst nil)", "(foreach x '(1 2 3) (setq lst (cons (* 10 x) lst)))");
        Ok(S("LST") == "(30 20 10)", "foreach / cons: " + S("LST"));
        // The loop adds 0+1+2+3+4, so S must end at 10. This also checks that setq assigns several
        // pairs in one call.
        Cmd("(setq i 0 s 0)", "(while (< i 5) (setq s (+ s i) i (1+ i)))");
        Ok(S("S") == "10", "while / setq nhiều cặp: " + S("S"));
        Cmd("(setq k (cond ((= 1 2) \"a\") ((> 3 2) \"b\") (T \"c\")))");
        Ok(S("K") == "\"b\"", "cond: " + S("K"));
        Ok(E("(type 1.0)") == "REAL" && E("(type \"x\")") == "STR" && E("(type '(1))") == "LIST", "type");
        Ok(E("(vl-catch-all-error-p (vl-catch-all-apply '/ '(1 0)))") == "T", "vl-catch-all-apply bắt lỗi chia 0");
        // *error*: không khai báo cục bộ trong defun (khác AutoLISP: nó lấy luôn, cả giá trị lẫn hàm) → gán chung
        Cmd("(defun c:LOI () (setq *error* (lambda (m) (setq errmsg m))) (/ 1 0))", "LOI");
        // The handler set inside c:LOI must receive the divide-by-zero message when the command
        // fails.
        Ok(S("ERRMSG") == "\"divide by zero\"", "*error* nhận thông báo lỗi: " + S("ERRMSG"));
        // The global handler is cleared so later errors do not run this test's handler.
        Cmd("(setq *error* nil)");
        // chương trình xấu treo → huỷ sau giới hạn thời gian, không treo Avalonia
        LispRun.Vm.TimeLimitMs = 1500;
        var t0c = DateTime.Now;
        Cmd("(while T (setq x 1))");
        double treo = (DateTime.Now - t0c).TotalSeconds;
        LispRun.Vm.TimeLimitMs = 120000;
        Ok(treo < 10 && C.IsIdle, "vòng lặp vô tận dừng sau giới hạn (" + treo.ToString("0.0", CI) + " s): " + C.Message);
        // ! và in kết quả ở dòng lệnh
        Cmd("(setq x 42)", "!x");
        Ok(C.Message.Contains("42"), "\"!biến\" in giá trị: " + C.Message);
        Cmd("(+ 1 2)");
        Ok(C.Message.Trim() == "3", "biểu thức ở dòng lệnh in kết quả: " + C.Message);
        // dấu chấm trong danh sách
        Ok(E("(read \"(a . 1)\")") == "(A . 1)", "read cặp chấm: " + S("ZZ"));
        Ok(E("(rtos 1234.567 2 2)") == "\"1234.57\"" && E("(rtos 0.5 2 0)") == "\"1\"" || S("ZZ") == "\"0\"", "rtos làm tròn: " + S("ZZ"));
    }

    // ═══ thực thể, nhật ký, hàm cũ ═══════════════════════════════════════════════

    static void Entities()
    {
        L.AppendLine("== entmake / entget / entmod / ssget");
        int lineBefore = Count<Line>();
        // entmake with a layer name that does not exist yet must create the LISP layer and append
        // a Line.
        Cmd("(entmake '((0 . \"LINE\") (8 . \"LISP\") (10 0.0 0.0 0.0) (11 100.0 0.0 0.0)))");
        // Assumes the new line is the last Line in the entity collection; later checks keep using
        // this same object.
        var ln = Doc.Entities.OfType<Line>().LastOrDefault();
        Ok(Count<Line>() == lineBefore + 1 && ln != null && ln.Layer.Name == "LISP" && Math.Abs(ln.EndPoint.X - 100) < 1e-9, "entmake LINE (tạo lớp LISP)");
        Ok(E("(cdr (assoc 11 (entget (entlast))))") == "(100.0 0.0 0.0)", "entget mã 11: " + S("ZZ"));
        Ok(E("(cdr (assoc 0 (entget (entlast))))") == "\"LINE\"" && E("(cdr (assoc 8 (entget (entlast))))") == "\"LISP\"", "entget loại / lớp");
        // sửa điểm cuối + đổi màu bằng entmod
        Cmd("(setq e (entlast) d (entget e))",
            "(entmod (subst (cons 11 '(200.0 50.0 0.0)) (assoc 11 d) d))",
            "(entmod (append (entget e) '((62 . 1))))");
        // Checks the Line captured before the entmod calls, so entmod must change that existing
        // entity in place: end point (200,50) and colour index 1.
        Ok(Math.Abs(ln!.EndPoint.X - 200) < 1e-9 && Math.Abs(ln.EndPoint.Y - 50) < 1e-9 && ln.Color.Index == 1, "entmod sửa mã nhóm");
        // LWPOLYLINE
        Cmd("(entmake '((0 . \"LWPOLYLINE\") (100 . \"AcDbEntity\") (100 . \"AcDbPolyline\") (90 . 4) (70 . 1) (10 0.0 100.0) (10 100.0 100.0) (42 . 0.0) (10 100.0 150.0) (10 0.0 150.0)))");
        var lw = Doc.Entities.OfType<LwPolyline>().LastOrDefault();
        Ok(lw != null && lw.Vertices.Count == 4 && lw.IsClosed, "entmake LWPOLYLINE kín 4 đỉnh");
        // The closed polyline is the 100×50 rectangle from (0,100) to (100,150), so its area is
        // 100 × 50 = 5000.
        Ok(Near(Eval("(vlax-curve-getarea (entlast))"), 5000), "vlax-curve-getArea = " + S("ZZ"));
        // TEXT tiếng Việt
        Cmd("(entmake '((0 . \"TEXT\") (10 0.0 200.0 0.0) (40 . 5.0) (1 . \"Chữ LISP\")))");
        Ok(Doc.Entities.OfType<TextEntity>().Any(t => t.Value == "Chữ LISP"), "entmake TEXT tiếng Việt");
        // ssget
        Cmd("(entmake '((0 . \"CIRCLE\") (10 500.0 0.0 0.0) (40 . 25.0) (8 . \"LISP\")))");
        // On layer LISP there is one LINE (from the first entmake) and one CIRCLE, so the filter
        // must match 2.
        Ok(E("(sslength (ssget \"_X\" '((0 . \"LINE,CIRCLE\") (8 . \"LISP\"))))") == "2", "ssget X + bộ lọc loại / lớp: " + S("ZZ"));
        // The OR group matches the single TEXT and the single LWPOLYLINE, giving 2.
        Ok(E("(sslength (ssget \"X\" '((-4 . \"<OR\") (0 . \"TEXT\") (0 . \"LWPOLYLINE\") (-4 . \"OR>\"))))") == "2", "ssget bộ lọc <OR: " + S("ZZ"));
        // The circle's radius is 25, so the >20 filter finds it and the >30 filter returns nil.
        Ok(E("(sslength (ssget \"X\" '((0 . \"CIRCLE\") (-4 . \">\") (40 . 20.0))))") == "1" && Eval("(ssget \"X\" '((0 . \"CIRCLE\") (-4 . \">\") (40 . 30.0)))") is null, "ssget so sánh -4 >");
        // The crossing box around the origin touches only the line, which starts at (0,0).
        Ok(E("(sslength (ssget \"_C\" '(-10 -10) '(10 10)))") == "1", "ssget C (cắt ngang) quanh gốc: " + S("ZZ"));
        // The window from (-10,90) to (110,160) fully contains the polyline (0..100, 100..150);
        // the line ends at (200,50) and lies outside.
        Ok(E("(sslength (ssget \"_W\" '(-10 90) '(110 160)))") == "1", "ssget W (nằm trọn) quanh đa tuyến: " + S("ZZ"));
        // entnext duyệt cả bản vẽ (tới cuối danh sách, cả thực thể mới entmake) = ssget X
        Cmd("(setq cnt 0 e (entnext))", "(while e (setq cnt (1+ cnt) e (entnext e)))");
        Ok(S("CNT") == E("(sslength (ssget \"X\"))"), "entnext duyệt hết = ssget X (" + S("CNT") + ")");
        int before = Doc.Entities.Count();
        // entlast is the circle made just before, so deletion must reduce the entity count by
        // exactly one.
        Cmd("(entdel (entlast))");
        Ok(Doc.Entities.Count() == before - 1, "entdel");
        Cmd("(entdel e0)");
        // tblsearch LAYER / tblnext
        Ok(E("(cdr (assoc 2 (tblsearch \"LAYER\" \"LISP\")))") == "\"LISP\"" && Eval("(tblsearch \"LAYER\" \"KHONGCO\")") is null, "tblsearch LAYER");
        // tblnext with T starts again from the first layer; counting until nil must give the
        // document's layer count.
        Cmd("(setq nl 0 r (tblnext \"LAYER\" T))", "(while r (setq nl (1+ nl) r (tblnext \"LAYER\")))");
        Ok(LispLib.IsNum(V("NL")) && LispLib.I(V("NL")) == Doc.Layers.Count, "tblnext duyệt " + S("NL") + " lớp");
        // lớp mới + đổi lớp hiện hành
        Cmd("(entmake '((0 . \"LAYER\") (100 . \"AcDbSymbolTableRecord\") (100 . \"AcDbLayerTableRecord\") (2 . \"LISP-DO\") (70 . 0) (62 . 1) (6 . \"Continuous\")))");
        Ok(Doc.Layers.TryGetValue("LISP-DO", out var lay) && lay.Color.Index == 1, "entmake LAYER màu đỏ");
        Cmd("(setvar \"CLAYER\" \"LISP-DO\")");
        Ok(Ed.CurrentLayer.Name == "LISP-DO" && E("(getvar \"CLAYER\")") == "\"LISP-DO\"", "setvar / getvar CLAYER");
        // The current layer is reset to 0 so entities created later are not placed on LISP-DO.
        Cmd("(setvar \"CLAYER\" \"0\")");
        Ok(E("(getvar \"LUPREC\")") != "nil" && E("(getvar \"CMDACTIVE\")") == "0", "getvar LUPREC / CMDACTIVE");
        // regapp + XDATA
        Cmd("(regapp \"LORLEFEN_LISP\")",
            "(entmod (append (entget (entlast)) '((-3 (\"LORLEFEN_LISP\" (1000 . \"xin chào\") (1070 . 7) (1040 . 2.5))))))");
        Ok(E("(cadr (assoc -3 (entget (entlast) '(\"LORLEFEN_LISP\"))))") == "(\"LORLEFEN_LISP\" (1000 . \"xin chào\") (1070 . 7) (1040 . 2.5))", "XDATA ghi / đọc: " + S("ZZ"));
    }

    // ═══ command ════════════════════════════════════════════════════════════════

    static void Commands()
    {
        // Drives built-in drawing commands through (command ...) with LISP points, numbers,
        // options and selection sets, then checks the geometry directly on the ACadSharp entities.
        L.AppendLine("== command");
        int lineBefore = Count<Line>();
        // Three points followed by "" ends LINE after two segments, so exactly two Line entities
        // are added.
        Cmd("(command \"_.LINE\" '(0 300) '(100 300) '(100 400) \"\")");
        Ok(Count<Line>() == lineBefore + 2, "command LINE 2 đoạn");
        Cmd("(command \"_.CIRCLE\" '(300 300) 40)");
        // ACadSharp's Arc derives from Circle, so arcs are excluded when looking for the new
        // circle.
        Ok(Doc.Entities.OfType<Circle>().Any(c => c is not Arc && Math.Abs(c.Radius - 40) < 1e-9 && Math.Abs(c.Center.X - 300) < 1e-9), "command CIRCLE tâm + bán kính");
        // The D option takes a diameter: 30 gives radius 15.
        Cmd("(command \"CIRCLE\" '(400 300) \"D\" 30)");
        Ok(Doc.Entities.OfType<Circle>().Any(c => c is not Arc && Math.Abs(c.Radius - 15) < 1e-9), "command CIRCLE đường kính");
        // MOVE có điểm gốc, COPY giữ nguyên, ERASE tập chọn
        Cmd("(setq ee (entlast))", "(command \"_.MOVE\" ee \"\" '(0 0) '(10 20))");
        var movedC = Doc.Entities.OfType<Circle>().FirstOrDefault(c => c is not Arc && Math.Abs(c.Radius - 15) < 1e-9);
        Ok(movedC != null && Math.Abs(movedC.Center.X - 410) < 1e-9 && Math.Abs(movedC.Center.Y - 320) < 1e-9, "command MOVE");
        Cmd("(command \"_.COPY\" ee \"\" '(0 0) '(0 100) \"\")");
        Ok(Doc.Entities.OfType<Circle>().Count(c => c is not Arc && Math.Abs(c.Radius - 15) < 1e-9) == 2, "command COPY");
        // The filter on group 40 = 15.0 selects both radius-15 circles (the moved one and its
        // copy), and ERASE must remove all of them.
        Cmd("(command \"_.ERASE\" (ssget \"X\" '((0 . \"CIRCLE\") (40 . 15.0))) \"\")");
        Ok(!Doc.Entities.OfType<Circle>().Any(c => c is not Arc && Math.Abs(c.Radius - 15) < 1e-9), "command ERASE tập chọn");
        // PLINE + C khép kín
        Cmd("(command \"_.PLINE\" '(0 500) '(100 500) '(100 600) \"C\")");
        Ok(Doc.Entities.OfType<LwPolyline>().Any(p => p.IsClosed && p.Vertices.Count == 3), "command PLINE C khép kín");
        Cmd("(command \"_.TEXT\" '(0 700) 5 0 \"Ghi chú LISP\")");
        Ok(Doc.Entities.OfType<TextEntity>().Any(t => t.Value == "Ghi chú LISP" && Math.Abs(t.Height - 5) < 1e-9), "command TEXT điểm / cao / góc / nội dung");
        // lệnh dở dang giữa hai lần (command): CMDACTIVE = 1, Enter tiếp tục
        Cmd("(progn (command \"_.LINE\" '(0 800) '(50 800)) (setq act (getvar \"CMDACTIVE\")) (command '(50 850) \"\"))");
        Ok(S("ACT") == "1" && Doc.Entities.OfType<Line>().Any(l => Math.Abs(l.EndPoint.Y - 850) < 1e-9), "lệnh dở giữa hai lần (command) — CMDACTIVE 1");
        // ROTATE quanh (50,800) góc 90
        Cmd("(command \"_.ROTATE\" (entlast) \"\" '(50 800) 90)");
        var rot = Doc.Entities.OfType<Line>().FirstOrDefault(l => Math.Abs(l.StartPoint.X - 50) < 1e-9 && Math.Abs(l.StartPoint.Y - 800) < 1e-9);
        Ok(rot != null && Math.Abs(rot.EndPoint.X - 0) < 1e-6 && Math.Abs(rot.EndPoint.Y - 800) < 1e-6, "command ROTATE");
        // lệnh không có → lỗi bắt được
        Cmd("(setq r (vl-catch-all-apply 'command '(\"LENHKHONGCO\")))");
        // Reads R by building the atom and evaluating it directly, without going through the
        // command line again.
        Ok(E("(vl-catch-all-error-p r)") == "T", "lệnh không có → lỗi bắt được: " + LispFmt.Str(LispRun.Vm.Eval(LispReader.Atom(LispRun.Vm, "R")), true));
        // OSMODE qua setvar
        Cmd("(setvar \"OSMODE\" 0)");
        // OSMODE set from LISP must reach the controller's own OsMode.
        Ok(C.OsMode == 0, "setvar OSMODE");
        // Puts OSMODE back to 4133 after the zero check.
        Cmd("(setvar \"OSMODE\" 4133)");
    }

    // ═══ tương tác: command-s, getpoint… , ssget :S ═════════════════════════════

    static void Interactive()
    {
        L.AppendLine("== hỏi người dùng");
        // C:TT gõ ở dòng lệnh: getpoint rồi command CIRCLE
        Cmd("(defun c:TT ( / p) (setq p (getpoint \"\\nChọn tâm: \")) (command \"_.CIRCLE\" p 50) (princ))");
        // After TT the interpreter must be paused at getpoint, visible as the controller prompt.
        Cmd("TT");
        Ok(C.Prompt.Contains("Chọn tâm"), "C:TT gõ ở dòng lệnh → hỏi điểm: " + C.Prompt);
        // The typed point resumes the command, which then draws a radius-50 circle at (1000,1000).
        Cmd("1000,1000");
        Ok(Doc.Entities.OfType<Circle>().Any(c => c is not Arc && Math.Abs(c.Center.X - 1000) < 1e-9 && Math.Abs(c.Radius - 50) < 1e-9) && C.IsIdle, "điểm gõ → CIRCLE vẽ, lệnh xong");
        int before = Doc.Entities.Count();
        // One UNDO must remove everything the LISP run created, here the single circle.
        C.Start("UNDO");                       // gọi lệnh của Lorlefen trực tiếp: hoàn tác cả lần chạy một bước
        Ok(Doc.Entities.Count() == before - 1, "hoàn tác cả lần chạy LISP một bước");
        // REDO brings the circle back because entsel, ssget ":S" and the Vla section pick it at
        // (1050,1000), which lies on its circumference.
        C.Start("REDO");
        // đánh số liên tiếp tới Enter
        Cmd("(defun c:STT ( / n p) (setq n 1) (while (setq p (getpoint \"\\nĐiểm đặt số: \")) (entmake (list '(0 . \"TEXT\") (cons 10 p) (cons 40 2.5) (cons 1 (itoa n)))) (setq n (1+ n))) (princ))");
        // Three points place texts 1, 2 and 3; the empty answer makes getpoint return nil and ends
        // the while loop.
        Cmd("STT", "1100,1000", "1110,1000", "1120,1000", "");
        var seq = Doc.Entities.OfType<TextEntity>().Where(t => t.InsertPoint.Y == 1000 && t.InsertPoint.X >= 1100).OrderBy(x => x.Value).Select(t => t.Value).ToList();
        Ok(string.Join(",", seq) == "1,2,3" && C.IsIdle, "đánh số liên tiếp tới Enter: " + string.Join(",", seq));
        // initget + getkword (gõ tiền tố)
        Cmd("(initget 1 \"Yes No\")", "(setq kw (getkword \"\\nTiếp tục? [Yes/No]: \"))", "y");
        Ok(S("KW") == "\"Yes\"", "initget + getkword (gõ tiền tố): " + S("KW"));
        // getdist có điểm gốc: báo khoảng cách
        Cmd("(setq dd (getdist '(0 0) \"\\nKhoảng cách: \"))", "30,40");
        Ok(Near(V("DD"), 50), "getdist bấm điểm thứ hai: " + S("DD"));
        Cmd("(setq rr (getreal \"\\nSố thực: \"))", "2.5");
        Ok(Near(V("RR"), 2.5), "getreal: " + S("RR"));
        // getint có giới hạn: initget 7 từ chối số âm
        Cmd("(initget 7)", "(setq ii (getint \"\\nSố nguyên dương: \"))", "-3", "4");
        Ok(S("II") == "4", "initget 7 từ chối số âm, nhận 4: " + S("II"));
        // getstring
        Cmd("(setq ss1 (getstring T \"\\nTên: \"))", "Nhà phố 5 tầng");
        Ok(S("SS1") == "\"Nhà phố 5 tầng\"", "getstring có dấu cách: " + S("SS1"));
        // entsel bấm vào đường tròn
        Cmd("(setq es (entsel \"\\nChọn đường: \"))", "1050,1000");
        Ok(Eval("(car es)") is Ename en && en.Obj is Circle, "entsel bấm trên đường tròn: " + S("ES"));
        // ssget ":S" có bộ lọc (bộ lọc chạy trên luồng lệnh khi bấm chọn)
        Cmd("(setq s1 (ssget \":S\" '((0 . \"CIRCLE\"))))", "1050,1000");
        Ok(E("(sslength s1)") == "1" && C.IsIdle, $"ssget \":S\" + bộ lọc (bộ lọc chạy trên luồng lệnh khi bấm chọn): {S("S1")}");
        // Esc khi đang getpoint → hủy
        Cmd("(setq gp (getpoint))");
        C.Escape();
        Ok(C.IsIdle, "Esc khi LISP đang hỏi → hủy");
        // chọn rồi đổi lớp bằng vòng ssget
        Cmd("(defun c:DOILOP ( / ss i e d) (setq ss (ssget)) (if ss (progn (setq i 0) (repeat (sslength ss) (setq e (ssname ss i) d (entget e) d (subst (cons 8 \"LISP-DO\") (assoc 8 d) d) i (1+ i)) (entmod d)))) (princ))");
        // The three number texts are selected before DOILOP runs, so its plain (ssget) must return
        // that existing selection instead of asking.
        C.Ed.Selection.Clear();
        var picked = Doc.Entities.OfType<TextEntity>().Where(t => t.InsertPoint.Y == 1000 && t.InsertPoint.X >= 1100).ToList();
        foreach (var t in picked) C.Ed.Selection.Add(t);
        Cmd("DOILOP");
        Ok(picked.All(t => t.Layer.Name == "LISP-DO"), "ssget nhận tập chọn sẵn → đổi lớp (entmod)");
        // The selection is cleared so later commands do not pick it up.
        C.Ed.Selection.Clear();
    }

    // ═══ vlax / vla ═════════════════════════════════════════════════════════════

    static void Vla()
    {
        L.AppendLine("== vlax / vla");
        // `es` still holds the entsel result from Interactive, that is the radius-50 circle at
        // (1000,1000).
        Cmd("(vl-load-com)", "(setq o (vlax-ename->vla-object (car es)))");          // es: đường tròn đang chọn
        // Radius 50 gives area π × 50² = π × 2500.
        Ok(Near(Eval("(vla-get-radius o)"), 50) && Near(Eval("(vla-get-area o)"), Math.PI * 2500), "vla-get-Radius / Area");
        Cmd("(vla-put-radius o 60)", "(vla-put-layer o \"LISP\")");
        var cc = Doc.Entities.OfType<Circle>().FirstOrDefault(x => x is not Arc && Math.Abs(x.Center.X - 1000) < 1e-9);
        Ok(cc != null && Math.Abs(cc.Radius - 60) < 1e-9 && cc.Layer.Name == "LISP", "vla-put-Radius / Layer");
        // object name qua vla-object
        Ok(E("(vla-get-objectname o)") == "\"AcDbCircle\"", "vla-get-ObjectName: " + S("ZZ"));
        // vla-addLine tren modelspace + curve tham so
        Cmd("(setq ms (vla-get-modelspace (vla-get-activedocument (vlax-get-acad-object))))",
            "(setq ln (vla-addline ms (vlax-3d-point '(0 1200 0)) (vlax-3d-point '(300 1600 0))))");
        // The line from (0,1200) to (300,1600) has length √(300² + 400²) = 500.
        Ok(Near(Eval("(vla-get-length ln)"), 500), "vla-AddLine + vla-get-Length: " + S("ZZ"));
        Ok(E("(vlax-safearray->list (vlax-variant-value (vla-get-startpoint ln)))") == "(0.0 1200.0 0.0)", "biến thể / mảng an toàn: " + S("ZZ"));
        // 250 is half of the 500 length, so the point is the midpoint (150,1400,0).
        Ok(E("(vlax-curve-getpointatdist ln 250)") == "(150.0 1400.0 0.0)", "vlax-curve-getPointAtDist: " + S("ZZ"));
        // cung ARC 90 độ: độ dài + điểm tham số / điểm gần nhất
        Cmd("(entmake '((0 . \"ARC\") (10 0.0 2000.0 0.0) (40 . 100.0) (50 . 0.0) (51 . 1.5707963267949)))", "(setq a (entlast))");
        Ok(Near(Eval("(vlax-curve-getdistatparam a (vlax-curve-getendparam a))"), 100 * Math.PI / 2, 1e-9), "vlax-curve độ dài cung: " + S("ZZ"));
        // The nearest point of the arc to (200,2000) lies on the ray from the centre (0,2000)
        // along +X, at the radius: (100,2000,0).
        Ok(E("(vlax-curve-getclosestpointto a '(200 2000))") == "(100.0 2000.0 0.0)", "vlax-curve-getClosestPointTo: " + S("ZZ"));
        // và hàm nổi tiếng nhất: LISP tổng chiều dài + so với Lorlefen
        Cmd("(defun c:TLEN ( / ss i tot e) (setq ss (ssget \"_X\" '((0 . \"LINE\") (8 . \"LISP\"))) i 0 tot 0.0) (repeat (sslength ss) (setq e (ssname ss i) tot (+ tot (vlax-curve-getdistatparam e (vlax-curve-getendparam e))) i (1+ i))) (setq total tot) (princ (strcat \"\\nTổng chiều dài: \" (rtos tot 2 2))) (princ))");
        Cmd("TLEN");
        // Recomputes the same total in C# as the 2D lengths of all Line entities on layer LISP, to
        // compare with the TOTAL variable set by TLEN.
        double totalLorlefen = Doc.Entities.OfType<Line>().Where(l => l.Layer.Name == "LISP")
                                .Sum(l => Math.Sqrt(Math.Pow(l.EndPoint.X - l.StartPoint.X, 2) + Math.Pow(l.EndPoint.Y - l.StartPoint.Y, 2)));
        Ok(Near(V("TOTAL"), totalLorlefen), "LISP tổng chiều dài đường lớp LISP = " + S("TOTAL") + " (" + totalLorlefen.ToString("0.###", CI) + ")");
        // vlax-for trên bảng lớp
        Cmd("(setq nlay 0)", "(vlax-for l (vla-get-layers (vla-get-activedocument (vlax-get-acad-object))) (setq nlay (1+ nlay)))");
        int lorlefenLay = Doc.Layers.Count;
        Ok(S("NLAY") == lorlefenLay.ToString(CI), "vlax-for Layers: " + S("NLAY"));
    }

    // ═══ block + thuộc tính ═════════════════════════════════════════════════════

    static void Blocks()
    {
        L.AppendLine("== block / thuộc tính");
        // BLOCK opens a definition; the CIRCLE and ATTDEF go inside it until ENDBLK closes it.
        Cmd("(entmake '((0 . \"BLOCK\") (2 . \"LISP_BLK\") (70 . 2) (10 0.0 0.0 0.0)))",
            "(entmake '((0 . \"CIRCLE\") (10 0.0 0.0 0.0) (40 . 10.0)))",
            "(entmake '((0 . \"ATTDEF\") (10 -5.0 -15.0 0.0) (40 . 3.0) (1 . \"A1\") (3 . \"Mã\") (2 . \"MA\") (70 . 0)))",
            "(entmake '((0 . \"ENDBLK\")))");
        Ok(Doc.BlockRecords.TryGetValue("LISP_BLK", out var br) && br.Entities.Count() >= 1, "entmake BLOCK … ENDBLK");
        // Group 66 = 1 means the insert is followed by attributes; the ATTRIB entities that follow
        // belong to it until SEQEND.
        Cmd("(entmake '((0 . \"INSERT\") (2 . \"LISP_BLK\") (10 1500.0 0.0 0.0) (66 . 1)))",
            "(entmake '((0 . \"ATTRIB\") (10 1495.0 -15.0 0.0) (40 . 3.0) (1 . \"C-01\") (2 . \"MA\") (70 . 0)))",
            "(entmake '((0 . \"SEQEND\")))");
        var ins = Doc.Entities.OfType<Insert>().FirstOrDefault(i => i.Block?.Name == "LISP_BLK");
        Ok(ins != null && ins.Attributes.Count() == 1 && ins.Attributes.First().Value == "C-01", "entmake INSERT + ATTRIB … SEQEND");
        // entnext đi từ thực thể chủ → thuộc tính → SEQEND
        Cmd("(setq ie (entlast) ae (entnext ie))");
        Ok(E("(cdr (assoc 0 (entget ae)))") == "\"ATTRIB\"" && E("(cdr (assoc 1 (entget ae)))") == "\"C-01\"" && E("(cdr (assoc 0 (entget (entnext ae))))") == "\"SEQEND\"", "entnext thuộc tính → SEQEND");
        // đổi giá trị thuộc tính qua vla-GetAttributes + vla-put-TextString
        Cmd("(setq att (car (vlax-safearray->list (vlax-variant-value (vla-getattributes (vlax-ename->vla-object ie))))))",
            "(vla-put-textstring att \"C-02\")");
        Ok(ins != null && ins.Attributes.First().Value == "C-02", "vla-GetAttributes + vla-put-TextString");
        // vla-InsertBlock
        Cmd("(setq bi (vla-insertblock (vla-get-modelspace (vla-get-activedocument (vlax-get-acad-object))) (vlax-3d-point '(1600 0 0)) \"LISP_BLK\" 2 2 2 0))");
        Ok(Doc.Entities.OfType<Insert>().Count(i => i.Block?.Name == "LISP_BLK") == 2 && E("(vla-get-effectivename bi)") == "\"LISP_BLK\"", "vla-InsertBlock");
    }

    // ═══ tệp, APPLOAD ═══════════════════════════════════════════════════════════

    static void Files(string dir)
    {
        L.AppendLine("== tệp / APPLOAD");
        // Forward slashes keep the path valid inside the LISP string literal.
        string tep = Path.Combine(dir, "lisp_io.txt").Replace("\\", "/");
        Cmd($"(setq fh (open \"{tep}\" \"w\"))", "(write-line \"dòng một\" fh)", "(write-line \"dòng hai\" fh)",
            "(close fh)", $"(setq fh (open \"{tep}\" \"r\") l1 (read-line fh) l2 (read-line fh) l3 (read-line fh))", "(close fh)");
        Ok(S("L1") == "\"dòng một\"" && S("L2") == "\"dòng hai\"" && S("L3") == "nil", "write-line / read-line UTF-8");
        // APPLOAD gõ đường dẫn không ngoặc, rồi chạy C:HELLO ở dòng lệnh
        string lsp = Path.Combine(dir, "lisp_hello.lsp");
        // The test file has two C: commands, a multi-line ;| ... |; comment and top-level princ
        // calls, so the reader must skip the block comment. It is written without a BOM.
        File.WriteAllText(lsp, ";; tệp thử APPLOAD\n(defun c:HELLO () (setq hello-ran T) (alert \"Xin chào từ LISP\") (princ))\n(defun c:L2 () (setq l2-ran T) (princ))\n;| khối chú thích\n nhiều dòng |;\n(princ \"\\nĐã nạp lisp_hello\")\n(princ)\n", new UTF8Encoding(false));
        // APPLOAD reads the path as a plain answer, followed by one more answer, K.
        Cmd("APPLOAD", lsp, "K");
        Ok(LispRun.HasCommand("HELLO") && C.IsIdle, "APPLOAD (gõ đường dẫn) — lệnh HELLO: " + C.Message);
        Cmd("HELLO");
        Ok(S("HELLO-RAN") == "T", "lệnh LISP HELLO chạy từ dòng lệnh");
        // A LISP command named L2 must run even though L is a built-in short name.
        Cmd("L2");
        Ok(S("L2-RAN") == "T", "C:L2 đè tên tắt L của Lorlefen (như LISP đè PGP)");
        // The full name LINE still runs the built-in command, which finishes idle after two points
        // and Enter.
        Cmd("LINE", "0,0", "10,0", "");
        Ok(C.IsIdle, "tên lệnh đầy đủ LINE vẫn là lệnh Lorlefen");
        // (load) theo tên không đuôi: tìm trong thư mục đã nạp bằng APPLOAD
        Cmd($"(load \"lisp_hello\")");
        Ok(!C.Message.Contains("lỗi"), "(load) tìm theo tên không đuôi trong thư mục đã nạp: " + C.Message);
    }

    // ═══ hộp thoại DCL ══════════════════════════════════════════════════════════

    internal const string TestDcl = @"// thử DCL của Lorlefen
@include ""base.dcl""
mau_o : edit_box { edit_width = 10; fixed_width = true; }
thu : dialog {
  label = ""Hộp thử DCL"";
  initial_focus = ""ten"";
  : boxed_column {
    label = ""Thông số"";
    : mau_o { key = ""ten""; label = ""Tên:""; }
    : edit_box { key = ""so""; label = ""Số lượng:""; value = ""3""; edit_width = 6; }
    : popup_list { key = ""loai""; label = ""Loại:""; edit_width = 14; }
    : toggle { key = ""chk""; label = ""Cho sửa tên""; value = ""1""; }
  }
  : boxed_radio_row { key = ""kieu""; label = ""Kiểu"";
    : radio_button { key = ""a""; label = ""Kiểu A""; value = ""1""; }
    : radio_button { key = ""b""; label = ""Kiểu B""; }
  }
  : list_box { key = ""ds""; label = ""Danh sách""; height = 5; width = 30; multiple_select = true; tabs = ""8 16""; }
  : row {
    : image { key = ""anh""; width = 20; height = 4; color = -2; }
    : column {
      : button { key = ""nut""; label = ""Bấm""; }
      : button { key = ""con""; label = ""Hộp con...""; }
    }
  }
  : slider { key = ""tl""; min_value = 0; max_value = 100; value = ""40""; width = 24; }
  : text { key = ""msg""; label = ""chưa bấm""; width = 30; }
  ok_cancel_help_errtile;
}
con : dialog { label = ""Hộp con""; : text { key = ""t""; label = ""Đây là hộp con""; } ok_only; }
";

    /// <summary>
    /// The LISP driver for the test dialog: DLGT fills tiles and binds actions, then gathers every
    /// value on accept; DLGP reopens the dialog after each getpoint until done_dialog returns 1;
    /// DLGE raises an error inside an action; DLGD relies only on new_dialog's default action.
    /// </summary>
    internal const string TestLsp = @";; thử DCL
(defun c:DLGT ( / id r w h)
  (setq id (load_dialog ""dlgtest.dcl"") gId id)
  (if (not (new_dialog ""thu"" id)) (exit))
  (set_tile ""ten"" ""abc"")
  (start_list ""loai"") (mapcar 'add_list '(""Một"" ""Hai"" ""Ba"")) (end_list)
  (set_tile ""loai"" ""1"")
  (start_list ""ds"") (foreach x '(""A\t1\tx"" ""B\t2\ty"" ""C\t3\tz"") (add_list x)) (end_list)
  (setq w (dimx_tile ""anh"") h (dimy_tile ""anh"") gDim (list w h))
  (start_image ""anh"") (fill_image 0 0 w h 1) (vector_image 0 0 w h 7) (if (findfile ""acad.slb"") (slide_image 0 0 w h ""acad(brick)"")) (end_image)
  (setq gAttr (get_attr ""ten"" ""edit_width""))
  (action_tile ""chk"" ""(mode_tile \""ten\"" (- 1 (atoi $value)))"")
  (action_tile ""nut"" ""(set_tile \""msg\"" (strcat \""bam \"" (get_tile \""ten\"") \"" \"" (itoa $reason)))"")
  (action_tile ""con"" ""(setq gCon (con-dialog))"")
  (action_tile ""accept"" ""(setq gTen (get_tile \""ten\"") gSo (get_tile \""so\"") gLoai (get_tile \""loai\"") gKieu (get_tile \""kieu\"") gChk (get_tile \""chk\"") gDs (get_tile \""ds\"") gTl (get_tile \""tl\"")) (done_dialog 1)"")
  (setq r (start_dialog))
  (unload_dialog id)
  (setq gR r)
  (princ))
(defun con-dialog ( / r)
  (new_dialog ""con"" gId)
  (setq r (start_dialog))
  r)
(defun c:DLGP ( / id r p)
  (setq id (load_dialog ""dlgtest.dcl"") r 2 gPts nil)
  (while (> r 1)
    (new_dialog ""thu"" id)
    (action_tile ""nut"" ""(done_dialog 5)"")
    (setq r (start_dialog))
    (if (= r 5) (setq p (getpoint ""\nĐiểm: "") gPts (cons p gPts))))
  (unload_dialog id)
  (setq gR2 r)
  (princ))
(defun c:DLGE ( / id *error*)
  (defun *error* (m) (setq gErr m) (princ))
  (setq id (load_dialog ""dlgtest.dcl""))
  (new_dialog ""thu"" id)
  (action_tile ""nut"" ""(car 1)"")
  (start_dialog)
  (setq gAfter T)
  (princ))
(defun c:DLGD ( / id)
  (setq id (load_dialog ""dlgtest.dcl""))
  (setq gDef nil)
  (new_dialog ""thu"" id ""(setq gDef (cons $key gDef))"")
  (setq gR3 (start_dialog))
  (princ))
";

    /// <summary>
    /// Records each dialog opening and each operation the LISP actions return, for the checks to
    /// match against.
    /// </summary>
    static readonly List<string> dlgLog = new();
    /// <summary>
    /// Queue of scripted step lists for each dialog name; each opening of that dialog removes one
    /// list, so the order of Plan calls must match the order in which the dialogs open.
    /// </summary>
    static readonly Dictionary<string, Queue<string[]>> dlgPlan = new();
    static void Plan(string dlg, params string[] steps)
    {
        // Creates the queue the first time a dialog name is planned.
        if (!dlgPlan.TryGetValue(dlg, out var q)) dlgPlan[dlg] = q = new Queue<string[]>();
        q.Enqueue(steps);
    }

    /// <summary>Giả lập người dùng trên hộp thoại: ghi lần mở, chạy các bước đã định (gõ / bấm), ghi thao tác trả về.</summary>
    static int SimDialog(LispDialog d)
    {
        // A local copy of the tile values, so typed values and set_tile results can be fed back in
        // later steps without changing d.Values directly.
        var vals = new Dictionary<string, string>(d.Values);
        // Missing entries are shown as "-" or -1; this is the format the "show ..." checks compare
        // against.
        dlgLog.Add(
            $"show {d.Name} ten={(d.Values.TryGetValue("ten", out var t) ? t : "-")} loai={(d.Lists.TryGetValue("loai", out var ll) ? ll.Count : -1)}/{(d.Values.TryGetValue("loai", out var lo) ? lo : "-")} kieu={(d.Values.TryGetValue("kieu", out var k) ? k : "-")} anh={(d.Images.TryGetValue("anh", out var im) ? im.Count : -1)}");
        // With no plan left for this dialog, the user cancels.
        var plan = dlgPlan.TryGetValue(d.Name, out var q) && q.Count > 0 ? q.Dequeue() : ["!cancel"];
        // Stops early once an action closed the dialog, for example with done_dialog.
        for (int i = 0; i < plan.Length && !d.Done; i++)
        {
            string id, arg;
            int reason;
            // Click step: "!nut" gives id "nut", an empty value and reason 1.
            if (plan[i].StartsWith("!")) { id = plan[i][1..]; arg = ""; reason = 1; }
            else
            {
                // Typing step: "ten=xyz" splits at the first '=' into id "ten" and value "xyz";
                // reason 2 is used when the tile is an edit_box.
                int p = plan[i].IndexOf('=');
                id = plan[i][..p]; arg = plan[i][(p + 1)..];
                reason = d.Node(id)?.Type == "edit_box" ? 2 : 1;
                vals[id] = arg;          // người dùng gõ
            }
            // Passes the current value of every input tile to Fire, taken from the local copy,
            // with an empty string for tiles never set.
            var snap = d.Tiles.Where(x => LispDialog.IsInput(x.Type)).ToDictionary(x => x.Key, x => vals.TryGetValue(x.Key, out var v) ? v : "");
            foreach (var op in d.Fire(id, arg, reason, -1, -1, snap))
            {
                dlgLog.Add($"{d.Name}: {op}");
                // Value operations update the local copy, so later snapshots see what set_tile
                // wrote.
                if (op.Kind == 'V') vals[op.Key] = op.Value;
            }
        }
        // If the steps end with the dialog still open, it is closed as a cancel with status 0.
        if (!d.Done) { d.Done = true; d.Status = 0; }
        return d.Status;
    }

    /// <summary>
    /// Writes the test DCL and LISP to dir, installs the simulator as the dialog hook and runs the
    /// four dialog commands with scripted users, checking the logged operations and the globals the
    /// LISP code sets; it also checks *error* scoping and, when no hook exists, that new_dialog
    /// returns nil.
    /// </summary>
    static void Dialogs(string dir)
    {
        L.AppendLine("== hộp thoại DCL");
        File.WriteAllText(Path.Combine(dir, "dlgtest.dcl"), TestDcl, new UTF8Encoding(false));
        string lsp = Path.Combine(dir, "dlgtest.lsp");
        File.WriteAllText(lsp, TestLsp, new UTF8Encoding(false));
        LispUi.DialogHook = SimDialog;
        Cmd($"(load \"{lsp.Replace("\\", "/")}\")");
        Ok(LispRun.HasCommand("DLGT"), "nạp LISP thử DCL: " + C.Message);

        // Steps for the main dialog in DLGT: type a name, untick, click, select list items, the
        // radio button and the slider value, open the child dialog, then accept.
        Plan("thu", "ten=xyz", "chk=0", "!nut", "loai=2", "kieu=b", "ds=0 2", "tl=75", "!con", "!accept");
        Plan("con", "!accept");                                                  // hộp con: OK → giá trị trả = 1
        dlgLog.Clear();
        Cmd("DLGT");
        L.AppendLine("     " + string.Join(" | ", dlgLog));
        // Expected state at opening: ten set to abc, popup with 3 items and value 1, default radio
        // a, two recorded image operations.
        Ok(dlgLog.Count > 0 && dlgLog[0] == "show thu ten=abc loai=3/1 kieu=a anh=2", "trước start_dialog: set_tile / start_list / ảnh / radio value — " + (dlgLog.Count > 0 ? dlgLog[0] : ""));
        Ok(dlgLog.Contains("thu: E ten 0"), "action_tile toggle → mode_tile (tắt ô)");
        Ok(dlgLog.Contains("thu: V msg bam xyz 1"), "action_tile nút → get_tile + set_tile + $reason");
        // The child dialog has none of the logged tiles, so each field shows "-" or -1; accepting
        // it makes con-dialog return 1.
        Ok(dlgLog.Contains("show con ten=- loai=-1/- kieu=- anh=-1") && S("GCON") == "1", "hộp con mở trong action_tile, ok_only → 1: gCon=" + S("GCON"));
        Ok(S("GR") == "1" && S("GTEN") == "\"xyz\"" && S("GSO") == "\"3\"" && S("GLOAI") == "\"2\"" && S("GKIEU") == "\"b\"" && S("GCHK") == "\"0\"" && S("GDS") == "\"0 2\"" && S("GTL") == "\"75\"",
            "accept: get_tile mọi ô + done_dialog 1: " + string.Join(" ", new[] { "GR", "GTEN", "GSO", "GLOAI", "GKIEU", "GCHK", "GDS", "GTL" }.Select(S)));
        // The expected size is (140 60), and edit_width 10 comes from the mau_o prototype that ten
        // inherits.
        Ok(S("GDIM") == "(140 60)" && S("GATTR") == "\"10\"", "dimx_tile / dimy_tile / get_attr (mẫu ô kế thừa): " + S("GDIM") + " " + S("GATTR"));
        Ok(C.IsIdle, "lệnh xong");

        // done_dialog 5 → getpoint → hộp thoại hiện lại
        Plan("thu", "!nut");                                                     // lần một: bấm nút
        Plan("thu", "!nut");                                                     // lần hai: bấm nút
        Plan("thu", "!accept");                                                  // lần ba: accept
        dlgLog.Clear();
        Cmd("DLGP");
        // The click ended the dialog with 5, so DLGP is now paused at getpoint and the controller
        // is not idle.
        Ok(!C.IsIdle && C.Prompt.Contains("Điểm"), "done_dialog 5 → getpoint hỏi: " + C.Prompt);
        Cmd("100,200");
        Ok(!C.IsIdle && C.Prompt.Contains("Điểm"), "hộp thoại hiện lại, lần hai hỏi điểm");
        Cmd("300,400");
        // Accept returns 1 and ends the loop; two points were collected over three openings.
        Ok(C.IsIdle && S("GR2") == "1" && LispLib.ToList(V("GPTS")).Count == 2 && dlgLog.Count(x => x.StartsWith("show thu")) == 3, "ba lần hiện, hai điểm, accept → 1: " + S("GPTS"));

        // lỗi trong action_tile → *error* bật lên, hộp thoại đóng (0)
        Plan("thu", "!nut");
        Cmd("DLGE");
        Ok(C.IsIdle && S("GERR").Contains("bad argument") && S("GAFTER") == "nil", "lỗi trong action_tile → *error*: " + S("GERR"));
        // action mặc định của new_dialog + cancel không có action riêng → vẫn đóng với 0
        Plan("thu", "so=7", "!cancel");
        Cmd("DLGD");
        Ok(S("GDEF") == "(\"cancel\" \"so\")" && S("GR3") == "0", "action mặc định của new_dialog ($key), cancel không action riêng → vẫn đóng, 0: " + S("GDEF") + " " + S("GR3"));
        // *error* khai báo cục bộ trong defun (mẫu phổ biến) vẫn được gọi, thấy được biến cục bộ của hàm đang lỗi
        Cmd("(defun c:ERRL ( / *error* oldv) (setq oldv 42) (defun *error* (m) (setq gErrL (list m oldv)) (princ)) (car 1))", "ERRL");
        Ok(S("GERRL") == "(\"bad argument type: consp 1\" 42)", "*error* khai báo cục bộ được gọi, thấy biến cục bộ: " + S("GERRL"));

        // tiện đường: không có giao diện → new_dialog nil
        LispUi.DialogHook = null;
        Cmd("(setq nd (new_dialog \"thu\" (load_dialog \"dlgtest.dcl\")))");
        Ok(S("ND") == "nil", "không có giao diện → new_dialog nil");

        // tệp DCL thật của Autodesk (nếu có): đọc hết không lỗi, dựng được mọi hộp thoại
        string exp = @"C:\Program Files\Autodesk\AutoCAD 2023\Express";
        if (Directory.Exists(exp))
        {
            int files = 0, dialogs = 0, fails = 0;
            foreach (var f in Directory.GetFiles(exp, "*.dcl"))
            {
                files++;
                try
                {
                    var df = DclFile.Load(f);
                    foreach (var kv in df.Defs.Where(x => x.Value.Type == "dialog"))
                    {
                        // Each dialog definition is resolved and built on its own; a dialog that
                        // builds no tiles counts as a failure, just like a file that throws.
                        var ld = new LispDialog { Name = kv.Key, Root = df.Resolve(kv.Value, 0) };
                        ld.Build(); dialogs++;
                        if (ld.Tiles.Count == 0) { fails++; L.AppendLine("     không có ô: " + Path.GetFileName(f) + " " + kv.Key); }
                    }
                }
                catch (Exception e) { fails++; L.AppendLine("     lỗi " + Path.GetFileName(f) + ": " + e.Message); }
            }
            Ok(fails == 0 && dialogs > 0, $"đọc {files} tệp DCL Express: {dialogs} hộp thoại, lỗi {fails}");
        }
    }
}
