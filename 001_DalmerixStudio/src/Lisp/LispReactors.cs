/*
 * Implements AutoLISP reactors for the embedded Lisp VM. Register defines the VLR-* functions.
 * Each reactor constructor builds a Reactor, adds it to a static list and, on the first call,
 * subscribes once to host events: command start and end, entity touches, system-variable changes
 * and saves. The event handlers only enqueue entries through Fire or FireOne. Dispatch later
 * drains the queue through host.RunSync, and only while the host is idle and no drain is already
 * running. All state is static and shared, and vm and host hold whatever the latest Register call
 * passed, so Register must run before Dispatch can do anything.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Dalmerix.Studio;

namespace Dalmerix.Studio.Lisp;

using System.Runtime.CompilerServices;

/// <summary>
///     Reactor AutoLISP/VLISP — bộ bắt sự kiện mà chương trình tự khai báo: (vlr-editor-reactor data
///     '((:vlr-commandwillstart . cb-bắt-đầu) (:vlr-commandended . cb-xong))). Reactor còn hiệu lực đến khi
///     VLR-REMOVE / VLR-REMOVE-ALL. Sự kiện host sinh ra → reactor khớp → hàm được xếp hàng và chạy khi host rảnh.
/// </summary>
public static class LispReactors
{
    /// <summary>
    /// A reactor as Lisp sees it. Obj wraps the reactor in a VlaObject tagged with it, which is how
    /// R gets it back. Type is the upper-case constructor name. When Added is false, Fire skips the
    /// reactor and Dispatch drops its queued calls.
    /// </summary>
    public sealed class Reactor
    {
        public string Type;
        public bool Added = true;
        /// <summary>
        /// Keys are event symbol names matched case-insensitively. The constructor can store
        /// duplicate keys, and each of them fires.
        /// </summary>
        public readonly List<KeyValuePair<string, object>> Cbs = new(); // (sự kiện . hàm)
        public readonly List<CadObject> Owners = new();                 // đối tượng mà reactor đối tượng theo dõi
        /// <summary>
        /// Opaque user value, read and written only through VLR-DATA and VLR-DATA-SET.
        /// </summary>
        public object Data;
        public bool Pers;                                               // cờ vlr-pers
        public VlaObject Obj;
        public override string ToString() => Pretty(Type);
    }

    /// <summary>
    /// Set by Register. Dispatch returns early while host is null.
    /// </summary>
    private static LispVm vm;
    private static LispHost host;
    private static readonly List<Reactor> all = new();
    /// <summary>
    /// Callbacks waiting to run. Fire and FireOne only append to this list, and Dispatch is the
    /// only place that runs its entries.
    /// </summary>
    private static readonly List<Ev> queue = new();
    /// <summary>
    /// Re-entrancy flag, so a callback that triggers a host event cannot start a nested drain.
    /// </summary>
    private static bool dispatching;
    /// <summary>
    /// Makes sure the static host events are subscribed only once, however many reactors are
    /// created.
    /// </summary>
    private static bool hooked;
    /// <summary>
    /// Held weakly so this class does not keep a controller alive. The save handler uses it to
    /// choose which controller drains the queue.
    /// </summary>
    private static WeakReference<EditController> lastCtl;

    /// <summary>
    /// One pending call. Fn is the cdr of the (event . function) pair and is applied with Args.
    /// </summary>
    private sealed class Ev
    {
        public Reactor R;
        public object Fn;
        public List<object> Args;
    }

    /// <summary>
    /// Example: "VLR-EDITOR-REACTOR" splits into VLR, EDITOR and REACTOR. VLR is kept and the other
    /// parts keep their first letter and lower-case the rest, giving "VLR-Editor-Reactor".
    /// </summary>
    private static string Pretty(string t) => string.Join("-", t.Split('-').Select(p =>
        p == "VLR" ? "VLR" : p[..1] + p[1..].ToLowerInvariant()));

    public static IReadOnlyList<Reactor> All => all;

    /// <summary>Phát sinh sự kiện cho mọi reactor khớp: đưa vào hàng đợi, chỉ tiêu thụ ở Dispatch.</summary>
    private static void Fire(string evt, Func<Reactor, List<object>> args, Func<Reactor, bool> match)
    {
        // Iterates over a copy, and calls args(r) once per matching callback, so each queued entry
        // gets its own argument list.
        foreach (var r in all.ToList())
        {
            if (!r.Added || !match(r)) continue;
            foreach (var cb in r.Cbs)
                if (string.Equals(cb.Key, evt, StringComparison.OrdinalIgnoreCase))
                    queue.Add(new Ev { R = r, Fn = cb.Value, Args = args(r) });
        }
    }

    /// <summary>
    /// Exact, case-sensitive comparison against Type.
    /// </summary>
    private static bool Is(Reactor r, params string[] types) => types.Contains(r.Type);

    /// <summary>
    ///     Tiêu thụ hàng đợi reactor: CHỈ khi host đang rảnh (không đang chạy script) và KHÔNG đang giữa một hàm
    ///     reactor (chống lồng nhau). Mỗi hàm được gọi qua host.RunSync; lỗi được ghi ra nhưng không dừng hàng đợi.
    /// </summary>
    private static void Dispatch(EditController ctl)
    {
        // Does nothing unless there is work, no drain is running, a host exists and is not busy,
        // and the controller has an editor.
        if (queue.Count == 0 || dispatching || host == null || host.Busy || ctl == null || ctl.Ed == null) return;
        dispatching = true;
        try
        {
            // A single context serves every callback in this drain, and error notes are written to
            // it.
            var c = new ScriptCtx(ctl, "REACTOR", "reactor");
            // At most 20 rounds. Anything queued by callbacks during the last round is discarded
            // by the Clear after the loop.
            for (var guard = 0; queue.Count > 0 && guard < 20; guard++) // guard: hàm reactor lại sinh sự kiện mới
            {
                // The queue is copied and cleared before running, so events raised by callbacks
                // land in the next round and not in the list being iterated.
                var evs = queue.ToList();
                queue.Clear();
                foreach (var ev in evs)
                {
                    // A reactor removed after its event was queued does not get called.
                    if (!ev.R.Added) continue;
                    // RunSync returns the error instead of throwing, so one failing callback only
                    // adds a note and the remaining callbacks still run.
                    var err = host.RunSync(c, () => vm.Apply(ev.Fn, ev.Args));
                    if (err != null) c.Note("; lỗi trong hàm reactor " + LispFmt.Str(ev.Fn, true) + ": " + err);
                }
            }
            queue.Clear();
        }
        finally
        {
            // Clears the flag even if an exception escapes, otherwise no later drain could ever
            // start.
            dispatching = false;
        }
    }

    private static object Owner(CadObject o) => new VlaObject(o);

    private static void Hook()
    {
        if (hooked) return;
        hooked = true;
        // Records the controller, queues :VLR-COMMANDWILLSTART for command and editor reactors,
        // then drains immediately.
        EditController.CommandStarted += (ctl, name) =>
        {
            lastCtl = new WeakReference<EditController>(ctl);
            Fire(":VLR-COMMANDWILLSTART", r => [r.Obj, LispLib.List(name)],
                r => Is(r, "VLR-COMMAND-REACTOR", "VLR-EDITOR-REACTOR"));
            Dispatch(ctl);
        };
        EditController.CommandEnded += (ctl, name, cancelled) =>
        {
            lastCtl = new WeakReference<EditController>(ctl);
            // Commands that run Lisp do not raise events, but Dispatch below still runs. This is
            // the point where events queued by LispEnded get consumed.
            if (!name.StartsWith("LISP:", StringComparison.Ordinal) && name != "LISPEXPR") // lệnh chạy LISP không tính là lệnh
                Fire(cancelled ? ":VLR-COMMANDCANCELLED" : ":VLR-COMMANDENDED", r => [r.Obj, LispLib.List(name)],
                    r => Is(r, "VLR-COMMAND-REACTOR", "VLR-EDITOR-REACTOR"));
            Dispatch(ctl);
        };
        // Mọi thay đổi dữ liệu đi qua CadEditor.AnyTouched với tập entity vừa chạm — chỉ xét đúng tập đó, không quét cả bản vẽ.
        CadEditor.AnyTouched += (ed, touched) =>
        {
            // Object reactors count only when they have owners. With no active object or ACDB
            // reactor the handler returns before touching any sets.
            bool objReactors = all.Any(r => r.Added && r.Type == "VLR-OBJECT-REACTOR" && r.Owners.Count > 0);
            bool acdbReactors = all.Any(r => r.Added && r.Type == "VLR-ACDB-REACTOR");
            if (!objReactors && !acdbReactors) return;
            if (objReactors)
                foreach (var r in all.Where(x => x.Added && x.Type == "VLR-OBJECT-REACTOR").ToList())
                    foreach (var ent in r.Owners.OfType<Entity>().Where(touched.Contains).ToList())
                    {
                        // The erased set is shared with the ACDB branch. When an ACDB reactor is
                        // active, the unerase test only reads the set and leaves removal to the
                        // ACDB loop, which then still reports :VLR-OBJECTUNERASED. Otherwise the
                        // entity is removed from the set here.
                        var reactor = r;
                        var entity = ent;
                        // Owner rời khỏi doc → :vlr-erased (ghi vào `erased`); quay lại → :vlr-unerased; còn lại → sửa đổi.
                        if (ent.Document == null)
                        {
                            erased.Add(ent);
                            FireOne(reactor, ":VLR-ERASED", [Owner(entity), reactor.Obj, null]);
                        }
                        else if (acdbReactors ? erased.Contains(ent) : erased.Remove(ent))
                            FireOne(reactor, ":VLR-UNERASED", [Owner(entity), reactor.Obj, null]);
                        else
                        {
                            // A modification queues two events in order, modified and then
                            // objectclosed, each with the list (owner reactor nil).
                            FireOne(reactor, ":VLR-MODIFIED", [Owner(entity), reactor.Obj, null]);
                            FireOne(reactor, ":VLR-OBJECTCLOSED", [Owner(entity), reactor.Obj, null]);
                        }
                    }
            if (acdbReactors)
            {
                // Built lazily per document and then updated in place by the Add and Remove calls
                // below.
                var known = KnownOf(ed.Doc); // tập entity đã biết đang gắn vào doc: phân biệt thêm mới / xóa / sửa
                var docObj = new VlaObject(null, "DOC");
                foreach (var ent in touched)
                {
                    // Trace: ERASE of a known line leaves Document null, known.Remove succeeds,
                    // the event is OBJECTERASED and the line goes into erased. UNDO sets Document
                    // again, known.Add succeeds, erased.Remove succeeds, and the event is
                    // OBJECTUNERASED. A new entity gives OBJECTAPPENDED, a known one gives
                    // OBJECTMODIFIED, and a detached unknown entity gives null and is skipped.
                    string evt;
                    if (ent.Document == null) evt = known.Remove(ent) ? ":VLR-OBJECTERASED" : null;
                    else evt = known.Add(ent) ? erased.Remove(ent) ? ":VLR-OBJECTUNERASED" : ":VLR-OBJECTAPPENDED" : ":VLR-OBJECTMODIFIED";
                    if (evt == null) continue;
                    if (evt == ":VLR-OBJECTERASED") erased.Add(ent);
                    var e = ent;
                    // Callbacks receive the reactor and a list of a document placeholder and the
                    // entity name.
                    Fire(evt, r => [r.Obj, LispLib.List(docObj, new Ename(e))],
                        r => r.Type == "VLR-ACDB-REACTOR");
                }
            }
        };
        // Queues both events after the change, with no drain here. The second event adds vm.T,
        // which is read when the event fires.
        LispCad.VarChanged += (c, name) =>
        {
            Fire(":VLR-SYSVARWILLCHANGE", r => [r.Obj, LispLib.List(name)],
                r => Is(r, "VLR-SYSVAR-REACTOR", "VLR-EDITOR-REACTOR"));
            Fire(":VLR-SYSVARCHANGED", r => [r.Obj, LispLib.List(name, vm.T)],
                r => Is(r, "VLR-SYSVAR-REACTOR", "VLR-EDITOR-REACTOR"));
        };
        DalmerixCad.SaveHook += (doc, path, done) =>
        {
            Fire(done ? ":VLR-SAVECOMPLETE" : ":VLR-BEGINSAVE", r => [r.Obj, LispLib.List(path)],
                r => Is(r, "VLR-DWG-REACTOR", "VLR-EDITOR-REACTOR"));
            // Drains only when the saved document belongs to the most recent controller. Otherwise
            // the events wait for the next dispatch point.
            if (lastCtl != null && lastCtl.TryGetTarget(out var ctlSave) && ctlSave.Ed?.Doc == doc)
                Dispatch(ctlSave); // chỉ chạy hàm reactor khi bản vẽ được lưu là bản vẽ của bộ điều khiển gần nhất
        };
    }

    /// <summary>Tập entity đang gắn vào doc (Entities của mọi block), dựng một lần và nhớ theo từng doc.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadDocument, HashSet<Entity>> knownOf = new();

    /// <summary>
    /// A null document gets a fresh empty set that is never cached. Reference equality makes
    /// membership a matter of identity, and the weak table lets each set die with its document.
    /// </summary>
    private static HashSet<Entity> KnownOf(CadDocument doc)
    {
        if (doc == null) return new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        return knownOf.GetValue(doc, d => new HashSet<Entity>(d.BlockRecords.SelectMany(b => b.Entities), ReferenceEqualityComparer.Instance));
    }

    /// <summary>
    /// Identity set of entities already reported as erased, shared by the object and ACDB branches
    /// above.
    /// </summary>
    private static readonly HashSet<CadObject> erased = new(ReferenceEqualityComparer.Instance); // đối tượng đã nổ sự kiện xóa

    /// <summary>Xếp hàng MỘT sự kiện cho MỘT reactor.</summary>
    private static void FireOne(Reactor r, string evt, List<object> args)
    {
        // Unlike Fire, every matching callback of the reactor receives the same args list
        // instance. Added is not checked here, because the caller already filtered on it.
        foreach (var cb in r.Cbs)
            if (string.Equals(cb.Key, evt, StringComparison.OrdinalIgnoreCase))
                queue.Add(new Ev { R = r, Fn = cb.Value, Args = args });
    }

    /// <summary>Sự kiện bắt đầu / kết thúc một lần chạy LISP cho VLR-LISP-REACTOR.</summary>
    internal static void LispStarting(ScriptCtx c, string what)
    {
        // all also holds reactors removed with VLR-REMOVE, so this returns early only when none
        // were ever created or VLR-REMOVE-ALL cleared them.
        if (all.Count == 0) return;
        lastCtl = new WeakReference<EditController>(c.C);
        Fire(":VLR-LISPWILLSTART", r => [r.Obj, LispLib.List(what)], r => r.Type == "VLR-LISP-REACTOR");
        Dispatch(c.C);
    }

    internal static void LispEnded(ScriptCtx c, bool cancelled)
    {
        if (all.Count == 0) return;
        lastCtl = new WeakReference<EditController>(c.C);
        // Lisp reactors get (reactor nil). The events stay queued until a command dispatch point.
        Fire(cancelled ? ":VLR-LISPCANCELLED" : ":VLR-LISPENDED", r => [r.Obj, null], r => r.Type == "VLR-LISP-REACTOR");
        // KHÔNG Dispatch ở đây: hàng đợi được tiêu thụ ở điểm cấp lệnh kế tiếp.
    }

    /// <summary>
    /// Fails with a Lisp type error unless the argument is a VlaObject whose Tag is a Reactor.
    /// </summary>
    private static Reactor R(object o) => (o as VlaObject)?.Tag as Reactor
                                          ?? throw new LispError("bad argument type: VLR-REACTOR " + LispLib.P(o));

    /// <summary>(:evt.hàm ...) → danh sách callback.</summary>
    private static List<KeyValuePair<string, object>> Callbacks(object list)
    {
        // Each item must be a cons whose car is a symbol. The cdr is stored unchanged as the
        // function, and any other item raises an error.
        var l = new List<KeyValuePair<string, object>>();
        foreach (var item in LispLib.ToList(list))
            if (item is Cons { Car: Sym s } cons) l.Add(new KeyValuePair<string, object>(s.Name, cons.Cdr));
            else throw new LispError("bad argument type: danh sách (sự kiện . hàm) " + LispLib.P(item));
        return l;
    }

    /// <summary>
    /// Owners may be VlaObjects or enames. Items that give no object are dropped silently.
    /// </summary>
    private static object Make(LispVm v, string type, object owners, object data, object cbs)
    {
        var r = new Reactor { Type = type, Data = data };
        r.Cbs.AddRange(Callbacks(cbs));
        if (owners != null)
            foreach (var o in LispLib.ToList(owners))
            {
                var ent = (o as VlaObject)?.Obj ?? (o as Ename)?.Obj;
                if (ent != null) r.Owners.Add(ent);
            }

        r.Obj = new VlaObject(null, "REACTOR", r);
        all.Add(r);
        // Hook does nothing after the first call.
        Hook();
        // Reactor ACDB mới: dựng lại tập known của doc hiện tại ngay, để các thay đổi kế tiếp được so với trạng thái này.
        if (type == "VLR-ACDB-REACTOR" && host != null)
            host.Ui(() =>
            {
                var doc = host.Ctx?.Doc;
                // Dropping the cached set forces a rebuild from the current block records. A stale
                // set would miss entities added while no ACDB reactor existed, because the touch
                // handler returned early then, and those entities would later be reported as
                // appended.
                if (doc != null) { knownOf.Remove(doc); LispReactors.KnownOf(doc); }
                return null;
            });
        return r.Obj;
    }

    /// <summary>
    /// Every name here gets a constructor and is returned by VLR-TYPES.
    /// </summary>
    private static readonly string[] Types =
    [
        "VLR-COMMAND-REACTOR", "VLR-EDITOR-REACTOR", "VLR-LISP-REACTOR", "VLR-SYSVAR-REACTOR",
        "VLR-OBJECT-REACTOR", "VLR-ACDB-REACTOR", "VLR-DWG-REACTOR", "VLR-DOCMANAGER-REACTOR",
        "VLR-MOUSE-REACTOR", "VLR-MISCELLANEOUS-REACTOR", "VLR-TOOLBAR-REACTOR", "VLR-UNDO-REACTOR",
        "VLR-WBLOCK-REACTOR", "VLR-INSERT-REACTOR", "VLR-LINKER-REACTOR", "VLR-DEEPCLONE-REACTOR",
        "VLR-XREF-REACTOR", "VLR-WINDOW-REACTOR"
    ];

    public static void Register(LispVm v, LispHost h)
    {
        vm = v;
        host = h;
        foreach (var type in Types)
        {
            var t = type;
            // Object reactors take (owners data callbacks). All other types take (data callbacks),
            // and both forms need exactly that many arguments.
            if (t == "VLR-OBJECT-REACTOR")
                v.Def(t, (vv, a) =>
                {
                    LispLib.Need(a, 3, 3);
                    return Make(vv, t, a[0], a[1], a[2]); // (owners data callbacks)
                });
            else
                v.Def(t, (vv, a) =>
                {
                    LispLib.Need(a, 2, 2);
                    return Make(vv, t, null, a[0], a[1]); // (data callbacks)
                });
        }

        // Sets the flag again and puts the reactor back in the list if VLR-REMOVE-ALL dropped it.
        v.Def("VLR-ADD", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            var r = R(a[0]);
            r.Added = true;
            if (!all.Contains(r)) all.Add(r);
            return a[0];
        });
        // Only clears the flag, so the reactor stays in all and VLR-ADD can revive it.
        v.Def("VLR-REMOVE", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            R(a[0]).Added = false;
            return a[0];
        });
        v.Def("VLR-ADDED-P", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            return LispLib.Bool(vv, R(a[0]).Added);
        });
        v.Def("VLR-REMOVE-ALL", (vv, a) =>
        {
            // A keyword such as :VLR-EDITOR-REACTOR loses its colon. With no argument, or a
            // non-symbol one, type is null and every reactor is removed.
            var type = a.Count > 0 ? (a[0] as Sym)?.Name.TrimStart(':') : null;
            foreach (var r in all.Where(x => type == null || x.Type == type).ToList())
            {
                r.Added = false;
                // Unlike VLR-REMOVE, this also drops the reactor from all, so VLR-PERS-LIST no
                // longer reports it.
                all.Remove(r);
            }

            return null;
        });
        v.Def("VLR-REACTORS", (vv, a) =>
        {
            // Symbol names keep their case, while strings are upper-cased before comparison with
            // Type.
            var want = a.Select(x => (x as Sym)?.Name.TrimStart(':') ?? LispLib.S(x).TrimStart(':').ToUpperInvariant()).ToList();
            var groups = new List<object>();
            // Builds ((:type r1 r2 ...) ...) from active reactors only, or returns nil when none
            // match.
            foreach (var grp in all.Where(r => r.Added && (want.Count == 0 || want.Contains(r.Type))).GroupBy(r => r.Type))
            {
                var items = new List<object> { vv.Intern(":" + grp.Key) };
                items.AddRange(grp.Select(r => (object)r.Obj));
                groups.Add(LispLib.List(items));
            }

            return groups.Count > 0 ? LispLib.List(groups) : null;
        });
        v.Def("VLR-TYPE", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            return vv.Intern(":" + R(a[0]).Type);
        });
        v.Def("VLR-TYPES", (vv, a) => LispLib.List(Types.Select(t => (object)vv.Intern(":" + t)).ToList()));
        v.Def("VLR-DATA", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            return R(a[0]).Data;
        });
        v.Def("VLR-DATA-SET", (vv, a) =>
        {
            LispLib.Need(a, 2, 2);
            R(a[0]).Data = a[1];
            return a[1];
        });
        v.Def("VLR-REACTIONS", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            var r = R(a[0]);
            return LispLib.List(r.Cbs.Select(kv => (object)new Cons(vv.Intern(kv.Key), kv.Value)).ToList());
        });
        v.Def("VLR-REACTION-SET", (vv, a) =>
        {
            LispLib.Need(a, 3, 3);
            var r = R(a[0]);
            // The event name is stored as given. Matching elsewhere is case-insensitive, so
            // earlier callbacks for the event are replaced and the new one goes last.
            var evt = a[1] is Sym s ? s.Name : LispLib.S(a[1]).ToUpperInvariant();
            r.Cbs.RemoveAll(kv => string.Equals(kv.Key, evt, StringComparison.OrdinalIgnoreCase));
            r.Cbs.Add(new KeyValuePair<string, object>(evt, a[2]));
            return a[2];
        });
        v.Def("VLR-REACTION-NAMES", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            var type = (a[0] is Sym ss ? ss.Name.TrimStart(':') : LispLib.S(a[0]).ToUpperInvariant());
            // Unknown types fall through to an empty array.
            string[] names = type switch
            {
                "VLR-COMMAND-REACTOR" => [":VLR-UNKNOWNCOMMAND", ":VLR-COMMANDWILLSTART", ":VLR-COMMANDENDED", ":VLR-COMMANDCANCELLED", ":VLR-COMMANDFAILED"],
                "VLR-LISP-REACTOR" => [":VLR-LISPWILLSTART", ":VLR-LISPENDED", ":VLR-LISPCANCELLED"],
                "VLR-SYSVAR-REACTOR" => [":VLR-SYSVARWILLCHANGE", ":VLR-SYSVARCHANGED"],
                "VLR-OBJECT-REACTOR" => [":VLR-CANCELLED", ":VLR-COPIED", ":VLR-ERASED", ":VLR-UNERASED", ":VLR-GOODBYE", ":VLR-OPENEDFORMODIFY", ":VLR-MODIFIED", ":VLR-SUBOBJMODIFIED", ":VLR-MODIFYUNDONE", ":VLR-MODIFIEDXDATA", ":VLR-UNAPPENDED", ":VLR-REAPPENDED", ":VLR-OBJECTCLOSED"],
                "VLR-ACDB-REACTOR" => [":VLR-OBJECTAPPENDED", ":VLR-OBJECTUNAPPENDED", ":VLR-OBJECTREAPPENDED", ":VLR-OBJECTOPENEDFORMODIFY", ":VLR-OBJECTMODIFIED", ":VLR-OBJECTERASED", ":VLR-OBJECTUNERASED"],
                "VLR-DWG-REACTOR" => [":VLR-BEGINCLOSE", ":VLR-DATABASECONSTRUCTED", ":VLR-DATABASETOBEDESTROYED", ":VLR-BEGINDWGOPEN", ":VLR-ENDDWGOPEN", ":VLR-DWGFILEOPENED", ":VLR-BEGINSAVE", ":VLR-SAVECOMPLETE"],
                "VLR-EDITOR-REACTOR" => [":VLR-COMMANDWILLSTART", ":VLR-COMMANDENDED", ":VLR-COMMANDCANCELLED", ":VLR-SYSVARCHANGED", ":VLR-BEGINSAVE", ":VLR-SAVECOMPLETE"],
                _ => Array.Empty<string>()
            };
            return LispLib.List(names.Select(x => (object)vv.Intern(x)).ToList());
        });
        v.Def("VLR-OWNERS", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            // Each call wraps the owners in new VlaObjects.
            return LispLib.List(R(a[0]).Owners.Select(o => (object)new VlaObject(o)).ToList());
        });
        v.Def("VLR-OWNER-ADD", (vv, a) =>
        {
            LispLib.Need(a, 2, 2);
            var r = R(a[0]);
            var ent = (a[1] as VlaObject)?.Obj ?? (a[1] as Ename)?.Obj;
            // Owners are added at most once. Arguments that give no object are ignored, but the
            // argument is still returned.
            if (ent != null && !r.Owners.Contains(ent)) r.Owners.Add(ent);
            return a[1];
        });
        v.Def("VLR-OWNER-REMOVE", (vv, a) =>
        {
            LispLib.Need(a, 2, 2);
            var r = R(a[0]);
            var ent = (a[1] as VlaObject)?.Obj ?? (a[1] as Ename)?.Obj;
            if (ent != null) r.Owners.Remove(ent);
            return a[1];
        });
        v.Def("VLR-PERS", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            // Only sets a flag. In this class it is read only by VLR-PERS-P and VLR-PERS-LIST.
            R(a[0]).Pers = true;
            return a[0];
        });
        v.Def("VLR-PERS-RELEASE", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            R(a[0]).Pers = false;
            return a[0];
        });
        v.Def("VLR-PERS-P", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            // Returns the reactor itself when the flag is set, otherwise nil.
            return R(a[0]).Pers ? a[0] : null;
        });
        v.Def("VLR-PERS-LIST", (vv, a) =>
        {
            var l = all.Where(r => r.Pers).Select(r => (object)r.Obj).ToList();
            return l.Count > 0 ? LispLib.List(l) : null;
        });
        // Chỉ có một chế độ thông báo cố định: VLR-SET-NOTIFICATION chỉ trả lại đối số.
        v.Def("VLR-NOTIFICATION", (vv, a) => vv.Intern(":VLR-ACTIVE-DOCUMENT-ONLY"));
        v.Def("VLR-SET-NOTIFICATION", (vv, a) => a.Count > 0 ? a[0] : null);
        v.Def("VLR-TRACE-REACTION", (vv, a) =>
        {
            // Prints every argument in readable form on one line.
            vv.Out("; reactor: " + string.Join(" ", a.Select(x => LispFmt.Str(x, true))) + "\n");
            return null;
        });
        // Accepts any arguments and returns nil.
        v.Def("VLR-BEEP-REACTION", (vv, a) => null);
    }
}
