/*
 * Runs Lisp source through one LispVm per test and compares the printed form of each result. This
 * covers user functions with locals, loops, list functions, reading and printing, error handlers
 * and file copying.
 */
using Dalmerix.Studio.Lisp;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>The Lisp interpreter (LispVm, LispLib) with its reader, printer and values.</summary>
public class LispTests
{
    /// <summary>
    /// The true flag prints strings in quoted form, as the expected texts show.
    /// </summary>
    static string Run(LispVm vm, string code) => LispFmt.Str(vm.EvalString(code), true);

    [Fact]
    public void ProgramWithCommandLoopsAndListsGivesItsValues()
    {
        var vm = new LispVm();
        Run(vm, """
            ; a C: command that builds a list of points in a loop
            (defun c:pts (n / i r)
              (setq i 0 r nil)
              (while (< i n) (setq r (cons (list (* i 10.0) 0.0) r) i (1+ i)))
              (reverse r))
            ;| sum with foreach and a local |;
            (defun sum (l / tot) (setq tot 0) (foreach v l (setq tot (+ tot v))) tot)
            """);
        Assert.Equal("((0.0 0.0) (10.0 0.0) (20.0 0.0))", Run(vm, "(c:pts 3)"));
        Assert.Equal("10", Run(vm, "(sum '(1 2 3 4))"));
        // tot was local to sum, so after the call the global symbol is still nil.
        Assert.Equal("nil", Run(vm, "tot"));
        Assert.Equal("14", Run(vm, "(apply '+ (mapcar '(lambda (x) (* x x)) '(1 2 3)))"));
        // Integer division truncates 7/2 to 3, a real operand gives 3.5, and atof reads an
        // exponent.
        Assert.Equal("(3 3.5 1 150.0)", Run(vm, "(list (/ 7 2) (/ 7 2.0) (rem 7 3) (atof \"1.5e2\"))"));
        Assert.Equal("(USUBR SUBR SYM)", Run(vm, "(list (type c:pts) (type car) (type 'a))"));
    }

    [Fact]
    public void ReaderAndPrinterKeepTheirForms()
    {
        var vm = new LispVm();
        Assert.Equal("(A . 1)", Run(vm, "(read \"(a . 1)\")"));
        Assert.Equal("(QUOTE (B C))", Run(vm, "(read \"'(b c)\")"));
        Assert.Equal("(A B C)", Run(vm, "'(a . (b c))"));
        Assert.Equal("\"a\\\"b\\\\c\\nd\"", Run(vm, "\"a\\\"b\\\\c\\nd\""));
        Assert.Equal("(1.0 2.5 3.14159 1.0e+20 nil T)", Run(vm, "(list 1.0 2.5 pi 1e20 nil t)"));
        // An integer literal beyond the 32-bit range is read as a real.
        Assert.Equal("3.0e+09", Run(vm, "3000000000"));
        Assert.Throws<LispError>(() => vm.EvalString("(+ 1 2"));
    }

    [Fact]
    public void ErrorsReachTheHandlerAndCatchAll()
    {
        var vm = new LispVm();
        Assert.Equal("T", Run(vm, "(vl-catch-all-error-p (vl-catch-all-apply '/ '(1 0)))"));
        // *error* is local to f. The failing car call reaches the handler, which stores the
        // message in the global msg, and the error still reaches the caller.
        Run(vm, "(defun f (/ *error*) (setq *error* (lambda (m) (setq msg m))) (car 5))");
        Assert.Throws<LispError>(() => vm.EvalString("(f)"));
        Assert.Equal("\"bad argument type: consp 5\"", Run(vm, "msg"));
        Assert.Throws<LispError>(() => vm.EvalString("(nofunc 1)"));
    }

    [Fact]
    public void FileCopyInAppendModeAddsTheBytesAsTheyAre()
    {
        var dir = Directory.CreateTempSubdirectory("lispcopy").FullName;
        try
        {
            string src = Path.Combine(dir, "a.bin"), dst = Path.Combine(dir, "b.bin");
            File.WriteAllBytes(src, new byte[] { 0xE9, 0xFF, 0x41 });
            File.WriteAllBytes(dst, new byte[] { 0x42 });
            // With the append flag, the three raw bytes are added after the existing one, and the
            // result is the new size, 4.
            Assert.Equal("4", Run(new LispVm(), "(vl-file-copy \"" + src + "\" \"" + dst + "\" T)"));
            Assert.Equal(new byte[] { 0x42, 0xE9, 0xFF, 0x41 }, File.ReadAllBytes(dst));
        }
        finally { Directory.Delete(dir, true); }
    }
}
