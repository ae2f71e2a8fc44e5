/*
 * A recursive evaluator that walks cons cells directly. Every symbol is interned once and holds
 * one global value, so function calls bind parameters and locals by saving each symbol's value,
 * overwriting it, and restoring it in a finally block. Special forms live in a separate table that
 * Eval checks before a symbol's function value. Tick polls for cancellation and the time limit on
 * every 1024th list evaluation. Errors reach the *ERROR* handler once per exception: either the
 * innermost function that declares *ERROR* calls it, or RunGuarded does at the top. ResetClock
 * must run before a program for the time limit to measure anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dalmerix.Studio.Lisp
{
    /// <summary>
    /// Máy LISP dạng cây đệ quy: evaluator walks the cons tree directly.
    /// </summary>
    public sealed class LispVm
    {
        public readonly Sym Quote, T, LambdaSym, Pause;
        /// Ký hiệu *ERROR* của AutoLISP: hàm xử lý lỗi do chương trình LISP khai báo.
        public readonly Sym ErrorSym;
        /// <summary>
        /// Volatile so a request set from another thread is seen by Tick. Tick clears it when it
        /// fires, so the next run is not cancelled as well.
        /// </summary>
        public volatile bool CancelRequested;
        int ticks;
        int depth;
        const int MaxDepth = 6000;
        /// <summary>
        /// Looked up by symbol name when a called symbol has no value. A non-null result is stored
        /// on the symbol, so each name is looked up only once.
        /// </summary>
        public Func<string, object> FallbackFunction;
        /// <summary>
        /// Keys are compared ordinally, so callers of Intern must pass upper-case names themselves;
        /// Def, DefSpecial, Get and Set upper-case for them.
        /// </summary>
        readonly Dictionary<string, Sym> syms = new(StringComparer.Ordinal);
        readonly Dictionary<Sym, Func<Cons, object>> special = new();
        public System.Action<string> Out = _ => { };
        /// <summary>
        /// A value of zero or less disables the limit.
        /// </summary>
        public long TimeLimitMs = 120_000;
        /// <summary>
        /// A new Stopwatch is not running and reports zero elapsed time, so the limit never
        /// triggers until ResetClock has been called.
        /// </summary>
        readonly System.Diagnostics.Stopwatch clock = new();

        public LispVm()
        {
            Quote = Intern("QUOTE"); T = Intern("T"); LambdaSym = Intern("LAMBDA");
            ErrorSym = Intern("*ERROR*");
            T.Value = T; T.Bound = true;
            Pause = Intern("PAUSE"); Pause.Value = "\\"; Pause.Bound = true;
            var pi = Intern("PI"); pi.Value = Math.PI; pi.Bound = true;
            Special();
            LispLib.Register(this);
        }

        public Sym Intern(string upperName)
        {
            // Different case gives different symbols: "quote" would not be the QUOTE symbol.
            if (!syms.TryGetValue(upperName, out var s)) syms[upperName] = s = new Sym(upperName);
            return s;
        }
        public IEnumerable<Sym> Symbols => syms.Values;

        public void Def(string name, LispNative fn)
        {
            var s = Intern(name.ToUpperInvariant());
            // The builtin is stored as the symbol's ordinary value, so a later SETQ of the same
            // name replaces it.
            s.Value = new Builtin(s.Name, fn);
            s.Bound = true;
        }
        public void DefSpecial(string name, Func<Cons, object> f) => special[Intern(name.ToUpperInvariant())] = f;

        /// <summary>
        /// Unknown names give nil here without being interned, while Set interns them.
        /// </summary>
        public object Get(string name) => syms.TryGetValue(name.ToUpperInvariant(), out Sym s) ? s.Value : null;
        public void Set(string name, object v) { var s = Intern(name.ToUpperInvariant()); s.Value = v; s.Bound = true; }

        public void ResetClock() => clock.Restart();

        void Tick()
        {
            // The low ten bits are zero only on every 1024th call, so the checks below cost one
            // mask per evaluation.
            if ((++ticks & 1023) != 0) return;
            if (CancelRequested) { CancelRequested = false; throw new LispCancel("Function cancelled"); }
            if (TimeLimitMs > 0 && clock.ElapsedMilliseconds > TimeLimitMs)
                throw new LispError("LISP chạy quá " + TimeLimitMs / 1000 + " giây không dừng (vòng lặp vô tận?) — đã dừng");
        }

        public object EvalString(string code)
        {
            object r = null;
            // An empty string evaluates no forms and returns nil.
            foreach (var form in LispReader.ReadAll(this, code)) r = Eval(form);
            return r;
        }

        public object Eval(object x)
        {
            if (x == null) return null;
            // Symbols evaluate to their value, which is nil when unbound; other non-list values
            // evaluate to themselves.
            if (x is Sym s) return s.Value;
            if (x is not Cons call) return x; // numbers, strings
            Tick();
            object head = call.Car;
            // Only a Lambda value shadows a special form; a Builtin on the same symbol does not.
            if (head is Sym sx1 && special.TryGetValue(sx1, out var sp) && !(sx1.Value is Lambda))
                return sp(call); // a user (defun IF ...) shadows the special form
            object fn;
            // A symbol head gives its value without evaluation; any other head, such as a lambda
            // expression, is evaluated.
            if (head is Sym sx2) { fn = sx2.Value; }
            else fn = Eval(head);
            if (fn == null && head is Sym sx3 && FallbackFunction != null)
            {
                fn = FallbackFunction(sx3.Name);
                if (fn != null) { sx3.Value = fn; sx3.Bound = true; }
            }
            if (fn == null) throw new LispError("no function definition: " + (head is Sym sx4 ? sx4.Name : LispFmt.Str(head, true)));
            var args = new List<object>(4);
            // Arguments are evaluated left to right, and a dotted tail is ignored.
            for (var n = call.Cdr; n is Cons c; n = c.Cdr) args.Add(Eval(c.Car));
            return Apply(fn, args, head);
        }

        public object Apply(object f, List<object> args, object name = null)
        {
            switch (f)
            {
                case Builtin b: return b.Fn(this, args);
                case Lambda l: return Call(l, args);
                case Cons c when c.Car == LambdaSym: return Call(MakeLambda(c.Cdr as Cons, null), args);
                // A symbol is resolved through SymFunction, but a value that is itself a symbol is
                // rejected rather than followed, which prevents chains of symbols.
                case Sym s when SymFunction(s) is { } sf and not Sym: return Apply(sf, args, s);
                default: throw new LispError("bad function: " + LispFmt.Str(name ?? f, true));
            }
        }

        /// Giá trị hàm của ký hiệu; khi chưa có thì hỏi FallbackFunction và gán lại.
        object SymFunction(Sym s)
        {
            var fn = s.Value;
            if (fn == null && FallbackFunction != null)
            {
                fn = FallbackFunction(s.Name);
                if (fn != null) { s.Value = fn; s.Bound = true; }
            }
            return fn;
        }

        object Call(Lambda l, List<object> args)
        {
            // Arity must match exactly: there are no optional parameters.
            if (args.Count < l.Params.Length) throw new LispError("too few arguments");
            if (args.Count > l.Params.Length) throw new LispError("too many arguments");
            // The throw comes before the try, so this frame's finally will not decrement depth;
            // the counter is reset here instead.
            if (++depth > MaxDepth) { depth = 0; throw new LispError("LISP: đệ quy quá sâu (" + MaxDepth + " lớp)"); }
            int np = l.Params.Length, ln = l.Locals.Length;
            // Slots 0 to np-1 hold parameters and slots np onward hold locals; both are filled
            // before any binding, so a symbol listed twice still gets back its value from before
            // the call.
            var save = new object[np + ln];
            var wasBound = new bool[np + ln];
            for (int i = 0; i < np; i++) { save[i] = l.Params[i].Value; wasBound[i] = l.Params[i].Bound; }
            for (int i = 0; i < ln; i++) { save[np + i] = l.Locals[i].Value; wasBound[np + i] = l.Locals[i].Bound; }
            try
            {
                // AutoLISP locals: nil and unbound.
                for (int i = 0; i < np; i++) { l.Params[i].Value = args[i]; l.Params[i].Bound = true; }
                for (int i = 0; i < ln; i++) { l.Locals[i].Value = null; l.Locals[i].Bound = false; }
                object r = null;
                // An empty body returns nil.
                for (var b = l.Body; b is Cons c; b = c.Cdr) r = Eval(c.Car);
                return r;
            }
            catch (Exception ex) when (ex is LispError or LispCancel)
            {
                // Only the call that declared *ERROR* handles; the
                // handler is called on the innermost one and runs while its frame
                // variables are still bound (called BEFORE the finally restores).
                if (!ex.Data.Contains(Handled) && DeclaresError(l))
                {
                    // Marking the exception stops outer frames and RunGuarded from calling the
                    // handler again.
                    ex.Data[Handled] = true;
                    CallHandler(ex);
                }
                throw;
            }
            finally
            {
                for (int i = ln - 1; i >= 0; i--) { l.Locals[i].Value = save[np + i]; l.Locals[i].Bound = wasBound[np + i]; }
                for (int i = np - 1; i >= 0; i--) { l.Params[i].Value = save[i]; l.Params[i].Bound = wasBound[i]; }
                depth--;
            }
        }

        /// <summary>
        /// The argument list splits at "/": (a b / c) gives Params [A, B] and Locals [C].
        /// Everything after the argument list becomes the body.
        /// </summary>
        Lambda MakeLambda(Cons spec, string name)
        {
            if (spec == null) throw new LispError("bad lambda");
            var ps = new List<Sym>();
            var locals = new List<Sym>();
            bool afterSlash = false;
            for (var n = spec.Car; n is Cons c; n = c.Cdr)
            {
                if (c.Car is not Sym s) throw new LispError("bad argument list: " + LispFmt.Str(spec.Car, true));
                if (s.Name == "/") afterSlash = true;
                else (afterSlash ? locals : ps).Add(s);
            }
            return new Lambda { Name = name, Params = ps.ToArray(), Locals = locals.ToArray(), Body = spec.Cdr };
        }

        /// <summary>
        /// A dotted tail is dropped.
        /// </summary>
        static List<object> Items(object l)
        {
            var r = new List<object>();
            for (var n = l; n is Cons c; n = c.Cdr) r.Add(c.Car);
            return r;
        }

        /// <summary>
        /// Only nil is false; zero and the empty string are true.
        /// </summary>
        public static bool True(object o) => o != null;

        void Sp(string name, Func<Cons, object> f) => special[Intern(name)] = f;

        void Special()
        {
            Sp("QUOTE", f => f.Cdr is Cons c ? c.Car : null);
            Sp("FUNCTION", f =>
            {
                var x = f.Cdr is Cons c ? c.Car : null;
                if (x is Cons lc && lc.Car == LambdaSym) return MakeLambda(lc.Cdr as Cons, null);
                // An unbound symbol is returned as itself, so Apply can resolve it later through
                // SymFunction.
                if (x is Sym s) return s.Value ?? s;
                return x;
            });
            Sp("LAMBDA", f => MakeLambda(f.Cdr as Cons, null));
            // Pairs are assigned left to right, and the last value is returned. An odd count
            // throws only after the earlier pairs are set.
            Sp("SETQ", f =>
            {
                object r = null;
                for (var n = f.Cdr; n is Cons c;)
                {
                    if (c.Car is not Sym s) throw new LispError("bad argument type: symbolp " + LispFmt.Str(c.Car, true));
                    if (s == T) throw new LispError("attempt to set constant T");
                    if (c.Cdr is not Cons vc) throw new LispError("too few arguments");
                    r = Eval(vc.Car);
                    s.Value = r; s.Bound = true;
                    n = vc.Cdr;
                }
                return r;
            });
            Func<Cons, object> defun = f =>
            {
                if (f.Cdr is not Cons c || c.Car is not Sym s) throw new LispError("bad argument type: symbolp");
                var l = MakeLambda(c.Cdr as Cons, s.Name);
                s.Value = l; s.Bound = true;
                // Both DEFUN forms return the symbol, not the lambda.
                return s;
            };
            Sp("DEFUN", defun);
            Sp("DEFUN-Q", defun);
            Sp("IF", f =>
            {
                var a = Items(f.Cdr);
                if (a.Count < 2) throw new LispError("too few arguments");
                if (True(Eval(a[0]))) return Eval(a[1]);
                // Arguments past the else branch are never evaluated.
                return a.Count > 2 ? Eval(a[2]) : null;
            });
            Sp("COND", f =>
            {
                for (var n = f.Cdr; n is Cons c; n = c.Cdr)
                {
                    // Clauses that are not lists are skipped. A clause with only a test returns
                    // the test's own value, so (cond ((member x l))) gives the member result.
                    if (c.Car is not Cons clause) continue;
                    object r = Eval(clause.Car);
                    if (!True(r)) continue;
                    for (var b = clause.Cdr; b is Cons bc; b = bc.Cdr) r = Eval(bc.Car);
                    return r;
                }
                return null;
            });
            Sp("PROGN", f =>
            {
                object r = null;
                for (var n = f.Cdr; n is Cons c; n = c.Cdr) r = Eval(c.Car);
                return r;
            });
            Sp("WHILE", f =>
            {
                if (f.Cdr is not Cons c) throw new LispError("too few arguments");
                object r = null;
                // Returns the last body value from the final pass, or nil when the test fails at
                // once.
                while (True(Eval(c.Car)))
                    for (var b = c.Cdr; b is Cons bc; b = bc.Cdr) r = Eval(bc.Car);
                return r;
            });
            Sp("REPEAT", f =>
            {
                if (f.Cdr is not Cons c) throw new LispError("too few arguments");
                object nv = Eval(c.Car);
                // The count must be an int: 2.0 throws, and zero or a negative count runs the body
                // no times.
                if (nv is not int count) throw new LispError("bad argument type: fixnump: " + LispFmt.Str(nv, true));
                object r = null;
                for (int i = 0; i < count; i++)
                    for (var b = c.Cdr; b is Cons bc; b = bc.Cdr) r = Eval(bc.Car);
                return r;
            });
            Sp("FOREACH", f =>
            {
                if (f.Cdr is not Cons c || c.Car is not Sym s || c.Cdr is not Cons lc)
                    throw new LispError("too few arguments");
                object list = Eval(lc.Car);
                // The loop symbol's old value is restored in the finally block, even when the body
                // throws.
                object oldValue = s.Value;
                bool oldBound = s.Bound;
                object r = null;
                try
                {
                    for (var n = list; n is Cons nc; n = nc.Cdr)
                    {
                        s.Value = nc.Car; s.Bound = true;
                        for (var b = lc.Cdr; b is Cons bc; b = bc.Cdr) r = Eval(bc.Car);
                    }
                }
                finally
                {
                    s.Value = oldValue; s.Bound = oldBound;
                }
                return r;
            });
            // AND returns T rather than the last value, and an empty AND gives T; an empty OR
            // gives nil.
            Sp("AND", f =>
            {
                for (var n = f.Cdr; n is Cons c; n = c.Cdr)
                    if (!True(Eval(c.Car))) return null;
                return T;
            });
            Sp("OR", f =>
            {
                for (var n = f.Cdr; n is Cons c; n = c.Cdr)
                    if (True(Eval(c.Car))) return T;
                return null;
            });
        }

        /// <summary>
        /// This key in Exception.Data marks an exception whose handler has already run.
        /// </summary>
        const string Handled = "lisp_error_handled";

        /// <summary>Entry point for a LISP run: calls the *error* handler on the
        /// first error that no function has handled yet.</summary>
        public object RunGuarded(Func<object> body)
        {
            try { return body(); }
            catch (Exception ex) when (ex is LispError or LispCancel)
            {
                // The frames have already unwound, so depth is reset to 0.
                depth = 0;
                if (!ex.Data.Contains(Handled))
                {
                    ex.Data[Handled] = true;
                    CallHandler(ex);
                }
                throw;
            }
        }

        /// <summary>True when the function declares *ERROR* as a parameter or a
        /// local variable.</summary>
        bool DeclaresError(Lambda l)
        {
            foreach (var local in l.Locals) if (ReferenceEquals(local, ErrorSym)) return true;
            foreach (var param in l.Params) if (ReferenceEquals(param, ErrorSym)) return true;
            return false;
        }

        /// The handler value on the *error* symbol, called with the message while
        /// the *current* frame's variables are still bound.
        void CallHandler(Exception ex)
        {
            // A handler that is nil or any other non-function value is ignored.
            var h = ErrorSym.Value;
            if (h is not Lambda && h is not Builtin) return;
            int save = depth;
            // The depth is capped so the handler has at least 200 levels to run in, even after a
            // recursion overflow: a depth of 6000 becomes 5800.
            if (depth > MaxDepth - 200) depth = MaxDepth - 200;
            // The handler gets a fresh time limit.
            ResetClock();
            // Errors raised inside the handler are dropped so the original exception is the one
            // rethrown.
            try { Apply(h, new List<object>(1) { ex.Message }); }
            catch (Exception hex) when (hex is LispError or LispCancel) { }
            finally { depth = save; }
        }
    }
}
