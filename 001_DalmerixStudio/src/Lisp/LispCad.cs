/*
 * Registers the drawing-facing LISP builtins on a LispVm and carries them out against the document
 * of the host's current context. Each builtin checks its argument count, takes Ctx, and runs its
 * document reads and writes inside Ui. Edits go through the editor's RunFn, AddEntities or Delete.
 * Prompts and picks go through h.Ask and are not wrapped in Ui. System variables set through
 * setvar and the last ssget result are static, so every instance shares them. The initget flags
 * and the table cursors belong to one instance: INITGET must run just before the get… call it
 * governs.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio.Lisp;

/// <summary>
/// Hàm LISP làm việc với bản vẽ đang mở: entmake / entget / entmod / entlast / entnext / entdel,
/// ssget và tập chọn, getvar / setvar, command, getpoint. Mọi thay đổi bản vẽ chạy trên luồng
/// chính qua host.Ui; câu hỏi người dùng đi qua host.Ask.
/// </summary>
public sealed class LispCad
{
    readonly LispVm? vm;
    readonly ILispHost h;

    public LispCad(LispVm? vm, ILispHost h) { this.vm = vm; this.h = h; }

    /// <summary>Báo một biến hệ thống vừa đổi qua setvar.</summary>
    public static event Action<ScriptCtx, string>? VarChanged;

    /// <summary>
    /// Values of variables with no built-in case, written by SetVar's default branch; names compare
    /// ignoring case.
    /// </summary>
    static readonly Dictionary<string, object?> vars = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Result of the latest non-empty ssget; it is shared across drawings, so Previous keeps only
    /// the entities of the asked document.
    /// </summary>
    static List<Entity> previous = new();
    /// <summary>
    /// Gives each attributed Insert one SEQEND marker object, so repeated entnext walks find the
    /// same marker with IndexOf; the weak table does not keep the Insert alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Insert, SeqEndMark> seqEnds = new();

    /// <summary>Giá trị biến hệ thống; tên không biết: giá trị setvar đã ghi, không thì nil
    /// (strict: báo lỗi).</summary>
    public static object? GetVar(ScriptCtx c, string name, bool strict)
    {
        // Built-in names are read live from the document or editor; anything else falls through to
        // the vars table.
        switch (name.ToUpperInvariant())
        {
            case "CLAYER": return c.Ed.CurrentLayer?.Name ?? "0";
            case "OSMODE": return c.C.OsMode;
            case "LTSCALE": return c.Doc.Header.LineTypeScale;
            // DWGNAME is computed from the host path only until setvar stores a value for it;
            // after that the stored value wins.
            case "DWGNAME" when !vars.ContainsKey("DWGNAME"): return XrefCache.FileNameOf(XrefCache.HostPath(c.Doc) ?? "Drawing1.dwg");
            // Always 0 here; the GETVAR builtin answers CMDACTIVE itself from the host before
            // reaching this method.
            case "CMDACTIVE": return 0;
            case "LUNITS" or "LUPREC" or "AUNITS" or "AUPREC": return LispLib.UnitVar(name.ToUpperInvariant());
        }
        if (vars.TryGetValue(name, out var v)) return v;
        if (strict) throw new LispError("getvar: không có biến " + name);
        return null;
    }

    public static void SetVar(ScriptCtx c, string name, object? v)
    {
        switch (name.ToUpperInvariant())
        {
            case "CLAYER":
                // CLAYER accepts only an existing layer name; an unknown name throws and
                // VarChanged is not raised.
                if (!c.Doc.Layers.TryGetValue(LispLib.S(v), out Layer l)) throw new LispError("setvar: không có lớp " + LispLib.P(v));
                c.Ed.CurrentLayer = l; break;
            case "OSMODE": c.C.OsMode = LispLib.I(v); break;
            case "LTSCALE":
                {
                    // A header change, so it goes through the editor: refused in view mode and undone by UNDO.
                    double was = c.Doc.Header.LineTypeScale, now = LispLib.D(v);
                    c.Ed.RunFn("LTSCALE", () => c.Doc.Header.LineTypeScale = now, () => c.Doc.Header.LineTypeScale = was);
                    break;
                }
            // Any other name is just remembered, so a later getvar of the same name returns it
            // unchanged.
            default: vars[name] = v; break;
        }
        // Raised with the upper-case name after every successful set, built-in or not.
        VarChanged?.Invoke(c, name.ToUpperInvariant());
    }

    /// <summary>Đối tượng vẽ sau cùng trong không gian đang làm việc.</summary>
    /// <summary>Mọi thực thể của bản vẽ, Model rồi mọi Layout (ssget "X", entnext).</summary>
    static List<Entity> Drawing(ScriptCtx c) => c.Doc.ModelSpace.Entities.Concat(c.Doc.BlockRecords.Where(b => b.Layout != null && b != c.Doc.ModelSpace).SelectMany(b => b.Entities)).ToList();

    /// <summary>
    /// The current editing space if there is one, else model space; null when that space is empty.
    /// </summary>
    public static Entity? Last(ScriptCtx c) => (c.Ed.Space ?? c.Doc.ModelSpace).Entities.LastOrDefault();

    /// <summary>Tập chọn trước (ssget gần nhất).</summary>
    public static IEnumerable<Entity> Previous(ScriptCtx c) => previous.Where(e => e.Document == c.Doc).ToList();

    /// <summary>
    /// Every builtin that touches the document needs a drawing; with no context the LISP call fails
    /// with this error.
    /// </summary>
    ScriptCtx Ctx => h.Ctx ?? throw new LispError("LISP không chạy trong một bản vẽ");
    object? Ui(Func<object?> f) => h.Ui(f);
    static Entity EntOf(object? o) => o is Ename { Obj: Entity e } ? e : throw new LispError("bad argument type: lentityp " + LispLib.P(o));

    /// <summary>Sửa lớp theo danh sách DXF (62 màu, 6 kiểu đường, 370 nét, 290 in).</summary>
    void ModLayer(Layer ly, object mods)
    {
        var c = Ctx;
        // Ctx is read before the Ui call, and all the listed changes run as one editor step named
        // after the layer.
        Ui(() =>
        {
            c.Ed.RunFn("Sửa lớp " + ly.Name, () =>
            {
                foreach (var p in LispDxf.Pairs(mods))
                    switch (p.Car)
                    {
                        case 62: ly.Color = LispDxf.ColorOf(LispLib.I(p.Cdr)); break;
                        // A line type name that is not in the drawing is ignored without an error.
                        case 6: if (c.Doc.LineTypes.TryGetValue(LispLib.S(p.Cdr), out LineType lt)) ly.LineType = lt; break;
                        case 370: ly.LineWeight = (LineWeightType)(short)LispLib.I(p.Cdr); break;
                        case 290: ly.PlotFlag = LispLib.I(p.Cdr) != 0; break;
                    }
            }, null);
            return null;
        });
    }

    public void Register()
    {
        // Register needs the constructor to have been given a vm.
        var v = vm!;
        v.Def("ENTMAKE", (vv, a) =>
        {
            LispLib.Need(a, 0, 1);
            // (entmake) and (entmake nil) return nil without touching the drawing.
            if (a.Count == 0 || a[0] is null) return null;
            var c = Ctx;
            // A list whose group 0 is LAYER creates a layer-table entry instead of an entity.
            if (LispDxf.Pairs(a[0]).FirstOrDefault(p => p.Car is 0)?.Cdr is string type && type.Equals("LAYER", StringComparison.OrdinalIgnoreCase))
            {
                string name = LispDxf.Pairs(a[0]).FirstOrDefault(p => p.Car is 2)?.Cdr as string ?? throw new LispError("entmake: LAYER cần tên (mã 2)");
                var ly = (Layer)Ui(() =>
                {
                    // An existing layer of that name is reused, so entmake only applies the listed
                    // properties to it; a new layer's undo removes it by name.
                    if (c.Doc.Layers.TryGetValue(name, out Layer old)) return old;
                    var nl = new Layer(name);
                    c.Ed.RunFn("entmake LAYER " + name, () => c.Doc.Layers.Add(nl), () => c.Doc.Layers.Remove(name));
                    return nl;
                })!;
                ModLayer(ly, a[0]);
                return a[0];
            }
            return Ui(() =>
            {
                // Make returns null with a reason when the DXF list cannot build an entity; that
                // reason becomes the LISP error.
                var e = LispDxf.Make(c.Doc, a[0], out var why);
                if (e == null) throw new LispError("entmake: " + why);
                c.Ed.AddEntities(new List<Entity> { e }, "entmake");
                return a[0];
            });
        });
        v.Def("ENTGET", (vv, a) =>
        {
            LispLib.Need(a, 1, 2);
            // The optional second argument lists the application names whose extended data entget
            // should include.
            var apps = a.Count > 1 ? LispLib.ToList(a[1]).Select(LispLib.S).ToList() : new List<string>();
            return a[0] is Ename en ? Ui(() => LispDxf.EntGet(en.Obj, apps)) : throw new LispError("bad argument type: lentityp " + LispLib.P(a[0]));
        });
        v.Def("ENTMOD", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            // The entity to change comes from the list's -1 group; a list without one fails in
            // EntOf.
            var e = EntOf(LispDxf.Pairs(a[0]).FirstOrDefault(p => p.Car is -1)?.Cdr);
            var c = Ctx;
            Ui(() => { c.Ed.RunFn("entmod", () => LispDxf.Apply(c.Doc, e, a[0], false), null, new List<Entity> { e }); return null; });
            return a[0];
        });
        v.Def("ENTLAST", (vv, a) => { LispLib.Need(a, 0, 0); var c = Ctx; return Ui(() => Last(c) is { } e ? new Ename(e) : null); });
        v.Def("ENTNEXT", (vv, a) =>
        {
            LispLib.Need(a, 0, 1);
            var c = Ctx;
            return Ui(() =>
            {
                // Sau bản chèn có thuộc tính là các ATTRIB của nó rồi SEQEND.
                var all = Drawing(c).SelectMany(e => e is Insert { HasAttributes: true } ins ? ins.Attributes.Prepend<CadObject>(ins).Append(seqEnds.GetValue(ins, p => new SeqEndMark(p))) : new CadObject[] { e }).ToList();
                // With no argument i is 0, the first object. Otherwise it is the argument's
                // position plus one. Example: over [line, ins, att, seqend, circle], entnext of
                // ins gives 2, the ATTRIB.
                int i = a.Count == 0 || a[0] is null ? 0 : all.IndexOf(a[0] is Ename { Obj: SeqEndMark m } ? m : EntOf(a[0])) + 1;
                // An argument not found in the walk gives IndexOf -1, so i is 0 and the result is
                // nil rather than the first object; past the end is also nil.
                return i > 0 || a.Count == 0 || a[0] is null ? (i < all.Count ? new Ename(all[i]) : null) : null;
            });
        });
        v.Def("ENTDEL", (vv, a) => { LispLib.Need(a, 1, 1); var e = EntOf(a[0]); var c = Ctx; Ui(() => c.Ed.Delete(new[] { e })); return a[0]; });

        v.Def("SSGET", (vv, a) =>
        {
            LispLib.Need(a, 0, 4);
            var c = Ctx;
            // Leading underscores are dropped, so "_X" and "X" select the same mode.
            string mode = a.Count > 0 && a[0] is string s ? s.TrimStart('_').ToUpperInvariant() : "";
            // The filter is the last argument when it is a list of lists such as ((0 . "LINE")).
            object? filter = a.Count > 0 && a[^1] is Cons f && f.Car is Cons ? f : null;
            List<Entity> got;
            if (mode == "X")
                got = (List<Entity>)Ui(() => Drawing(c))!;
            else if (mode is "W" or "C" && a.Count > 2)
            {
                LispLib.Pt(a[1], out double x0, out double y0); LispLib.Pt(a[2], out double x1, out double y1);
                // The two corners may come in any order: min and max rebuild the box, and C
                // selects crossing instead of window.
                got = (List<Entity>)Ui(() => c.InBox(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1), mode == "C"))!;
            }
            else if (mode is "P") got = Previous(c).ToList();
            else if (mode is "L") got = Last(c) is { } le ? new List<Entity> { le } : new();
            else if (mode == ":S")
            {
                // A single pick rejects objects that fail the filter with a message rather than
                // returning them.
                var r = h.Ask(c.Pick("Chọn đối tượng", filter == null ? null : e => LispDxf.Match(vv, e, filter, new()) ? null : "không khớp bộ lọc"));
                got = r.None || r.Ent == null ? new() : new List<Entity> { r.Ent };
            }
            else
            {
                // With no mode, the editor's current selection is used first; the user is asked
                // only when it is empty.
                got = (List<Entity>)Ui(() => c.Ed.Selection.ToList())!;
                if (got.Count == 0)
                {
                    var r = h.Ask(c.Select());
                    got = r.None || r.Sel == null ? new() : r.Sel;
                }
            }
            if (filter != null)
            {
                // One cache serves the whole filter pass, shared by every entity tested.
                var cache = new Dictionary<CadObject, object>();
                got = (List<Entity>)Ui(() => got.Where(e => LispDxf.Match(vv, e, filter, cache)).ToList())!;
            }
            // An empty result returns nil and leaves the previous set unchanged.
            if (got.Count == 0) return null;
            previous = got;
            var ss = new PickSet();
            ss.Items.AddRange(got);
            return ss;
        });
        v.Def("SSLENGTH", (vv, a) => { LispLib.Need(a, 1, 1); return a[0] is PickSet ss ? ss.Items.Count : throw new LispError("bad argument type: lselsetp " + LispLib.P(a[0])); });
        v.Def("SSNAME", (vv, a) =>
        {
            LispLib.Need(a, 2, 2);
            var ss = a[0] as PickSet ?? throw new LispError("bad argument type: lselsetp " + LispLib.P(a[0]));
            int i = LispLib.I(a[1]);
            // An index out of range gives nil rather than an error.
            return i >= 0 && i < ss.Items.Count ? new Ename(ss.Items[i]) : null;
        });
        v.Def("SSADD", (vv, a) =>
        {
            LispLib.Need(a, 0, 2);
            // With no set argument a new empty set is made. Otherwise the given set itself is
            // changed and returned.
            var ss = a.Count > 1 ? a[1] as PickSet ?? throw new LispError("bad argument type: lselsetp " + LispLib.P(a[1])) : new PickSet();
            // An entity already in the set is not added twice.
            if (a.Count > 0 && a[0] is Ename en && !ss.Items.Contains(en.Obj)) ss.Items.Add(en.Obj);
            return ss;
        });

        // CMDACTIVE is answered from the host's command state without a Ui call; other names go
        // through GetVar in non-strict mode, so unknown names give nil.
        v.Def("GETVAR", (vv, a) => { LispLib.Need(a, 1, 1); var c = Ctx; string n = LispLib.S(a[0]); return n.Equals("CMDACTIVE", StringComparison.OrdinalIgnoreCase) ? (h.CommandActive ? 1 : 0) : Ui(() => GetVar(c, n, false)); });
        v.Def("SETVAR", (vv, a) => { LispLib.Need(a, 2, 2); var c = Ctx; string n = LispLib.S(a[0]); Ui(() => { SetVar(c, n, a[1]); return null; }); return a[1]; });
        v.Def("COMMAND", (vv, a) => { h.Command(a); return null; });
        v.Def("ALERT", (vv, a) => { LispLib.Need(a, 1, 1); var c = Ctx; Ui(() => { c.Note(LispLib.S(a[0])); return null; }); return null; });
        v.Def("INITGET", (vv, a) =>
        {
            LispLib.Need(a, 0, 2);
            // Bits come from an integer first argument and keywords from a string last argument,
            // so (initget "Yes No") sets keywords with bits 0.
            initBits = a.Count > 0 && a[0] is int b ? b : 0;
            initKeys = a.Count > 0 && a[^1] is string k ? k : null;
            return null;
        });
        v.Def("GETPOINT", (vv, a) =>
        {
            LispLib.Need(a, 0, 2);
            var r = Get(a, (c, p, from, keys) => c.Point(p, from, keys), r => false);
            // A keyword reply returns the keyword string; a point with no Z comes back with Z 0.
            return r == null ? null : r.Key != null ? Keyword(r.Key) : LispLib.Point(r.X, r.Y, double.IsNaN(r.Z) ? 0 : r.Z);
        });
        v.Def("GETDIST", (vv, a) => Number(a, (c, p, from, keys) => c.Number(p, null, from, dist: true, keys: keys), false));
        v.Def("GETREAL", (vv, a) => Number(a, (c, p, from, keys) => c.Number(p, null, null, keys: keys), false));
        v.Def("GETINT", (vv, a) => Number(a, (c, p, from, keys) => { var q = c.Number(p, null, null, keys: keys); q.Int = true; return q; }, true));
        v.Def("GETKWORD", (vv, a) =>
        {
            LispLib.Need(a, 0, 1);
            var r = Get(a, (c, p, from, keys) => c.Key(p, keys ?? ""), r => false);
            return r?.Key == null ? null : Keyword(r.Key);
        });
        v.Def("GETSTRING", (vv, a) =>
        {
            LispLib.Need(a, 0, 2);
            // Spaces are allowed in the answer only when two arguments are given and the first is
            // not nil.
            bool spaces = a.Count > 1 && a[0] != null;
            string prompt = a.Count > 0 && a[^1] is string p ? p : "";
            var r = h.Ask(Ctx.Text(prompt.TrimStart('\n'), null, spaces));
            // An empty or cancelled reply yields "" rather than nil.
            return r.None ? "" : r.Text ?? "";
        });
        v.Def("ENTSEL", (vv, a) =>
        {
            LispLib.Need(a, 0, 1);
            string prompt = a.Count > 0 && a[0] is string p ? p : "Select object: ";
            var r = h.Ask(Ctx.Pick(prompt.TrimStart('\n')));
            return r.None || r.Ent == null ? null : LispLib.List(new Ename(r.Ent), LispLib.Point(r.X, r.Y, 0));
        });

        v.Def("REGAPP", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
            string name = LispLib.S(a[0]);
            var c = Ctx;
            return Ui(() =>
            {
                // An already-registered name returns nil; a new one is added and its name
                // returned.
                if (c.Doc.AppIds.Contains(name)) return null;
                c.Doc.AppIds.Add(new AppId(name));
                return name;
            });
        });
        v.Def("TBLSEARCH", (vv, a) =>
        {
            LispLib.Need(a, 2, 3);
            string name = LispLib.S(a[1]);
            var c = Ctx;
            return Ui(() =>
            {
                var rows = Table(c.Doc, LispLib.S(a[0]));
                int i = rows.FindIndex(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) return null;
                // A non-nil third argument moves the table's cursor past the found row, so the
                // next tblnext continues from there.
                if (a.Count > 2 && a[2] != null) cursor[LispLib.S(a[0]).ToUpperInvariant()] = i + 1;
                return TableRow(rows[i]);
            });
        });
        v.Def("TBLNEXT", (vv, a) =>
        {
            LispLib.Need(a, 1, 2);
            string table = LispLib.S(a[0]).ToUpperInvariant();
            var c = Ctx;
            return Ui(() =>
            {
                var rows = Table(c.Doc, table);
                // A non-nil second argument rewinds to the first row; otherwise reading resumes at
                // the stored cursor, 0 at first.
                int i = a.Count > 1 && a[1] != null ? 0 : cursor.GetValueOrDefault(table);
                // The cursor advances even past the last row, so further calls keep returning nil
                // until a rewind.
                cursor[table] = i + 1;
                return i < rows.Count ? TableRow(rows[i]) : null;
            });
        });
    }

    /// <summary>
    /// Set by INITGET and cleared by Get after one question; lastKeys keeps the keywords of that
    /// question for Keyword.
    /// </summary>
    int initBits;
    string? initKeys, lastKeys;
    /// <summary>
    /// Per table name in upper case: index of the next row tblnext returns.
    /// </summary>
    readonly Dictionary<string, int> cursor = new();

    /// <summary>DXF của một bản ghi bảng, không kèm tên thực thể -1 (như tblsearch).</summary>
    static object? TableRow(TableEntry t) => LispLib.List(LispLib.Iter(LispDxf.EntGet(t, new List<string>())).Where(x => x is not Cons { Car: -1 }));

    /// <summary>
    /// Unknown table names throw; LAYER is cast so every branch yields the same element type.
    /// </summary>
    static List<TableEntry> Table(CadDocument d, string name) => (name.ToUpperInvariant() switch
    {
        "LAYER" => d.Layers.Cast<TableEntry>(),
        "LTYPE" => d.LineTypes,
        "STYLE" => d.TextStyles,
        "BLOCK" => d.BlockRecords,
        "DIMSTYLE" => d.DimensionStyles,
        "APPID" => d.AppIds,
        "UCS" => d.UCSs,
        "VIEW" => d.Views,
        "VPORT" => d.VPorts,
        _ => throw new LispError("bad argument value: table name " + name),
    }).ToList();

    /// <summary>Từ khoá đúng như initget khai báo, cho câu trả lời (đã viết hoa) của người dùng.</summary>
    string Keyword(string key) =>
        (lastKeys ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? key;

    /// <summary>
    /// Một câu hỏi get…: lời nhắc là đối số chuỗi cuối, điểm gốc là đối số danh sách đầu. Cờ initget:
    /// 1 không nhận Enter; bad(reply) hỏi lại. Trả null khi người dùng Enter. Cờ initget hết hiệu lực
    /// sau câu hỏi.
    /// </summary>
    Reply? Get(List<object?> a, Func<ScriptCtx, string, XY?, string?, Ask> make, Func<Reply, bool> bad)
    {
        // The prompt is the last string argument, and the base point is a first argument that is a
        // list parsing as a point.
        string prompt = a.Count > 0 && a[^1] is string p ? p : "";
        XY? from = a.Count > 0 && a[0] is Cons && LispLib.Pt(a[0], out double bx, out double by, out _) ? new XY(bx, by) : null;
        // The initget settings are copied before asking, because the finally block clears the
        // fields even when the question throws.
        int bits = initBits; string? keys = initKeys;
        try
        {
            while (true)
            {
                var r = h.Ask(make(Ctx, prompt.TrimStart('\n'), from, keys));
                // Enter repeats the question when bit 1 is set; otherwise it returns null.
                if (r.None) { if ((bits & 1) != 0) continue; return null; }
                // Keyword replies skip the check; any other reply the check rejects asks again.
                if (r.Key == null && bad(r)) continue;
                return r;
            }
        }
        finally { initBits = 0; initKeys = null; lastKeys = keys; }
    }

    object? Number(List<object?> a, Func<ScriptCtx, string, XY?, string?, Ask> make, bool integer)
    {
        LispLib.Need(a, 0, 2);
        int bits = initBits;
        // Bit 2 rejects zero and bit 4 rejects negatives; with (initget 6), a reply of -3 or 0
        // asks again.
        var r = Get(a, make, r => ((bits & 2) != 0 && r.Num == 0) || ((bits & 4) != 0 && r.Num < 0));
        if (r == null) return null;
        if (r.Key != null) return Keyword(r.Key);
        // GETINT gets an int, GETREAL and GETDIST the number as read.
        return integer ? (object)(int)r.Num : r.Num;
    }
}
