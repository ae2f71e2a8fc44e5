/*
 * Declares the host contract that the Lisp VM calls into, and LispNative, the delegate shape for
 * native functions.
 */
using System;
using System.Collections.Generic;

namespace Dalmerix.Studio.Lisp {
    public interface ILispHost {
        Reply Ask(Ask a);
        object Ui(Func<object> f);
        void Command(List<object> args);
        bool CommandActive { get; }
        ScriptCtx Ctx { get; }
    }

    public delegate object LispNative(LispVm vm, List<object> args);
}
