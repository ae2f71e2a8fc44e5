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

    static readonly Dictionary<string, object?> vars = new(StringComparer.OrdinalIgnoreCase);
    static List<Entity> previous = new();

    /// <summary>Giá trị biến hệ thống; tên không biết: giá trị setvar đã ghi, không thì nil
    /// (strict: báo lỗi).</summary>
    public static object? GetVar(ScriptCtx c, string name, bool strict)
    {
        switch (name.ToUpperInvariant())
        {
            case "CLAYER": return c.Ed.CurrentLayer?.Name ?? "0";
            case "OSMODE": return c.C.OsMode;
            case "LTSCALE": return c.Doc.Header.LineTypeScale;
            case "DWGNAME" when !vars.ContainsKey("DWGNAME"): return "Drawing1.dwg";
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
                if (!c.Doc.Layers.TryGetValue(LispLib.S(v), out Layer l)) throw new LispError("setvar: không có lớp " + LispLib.P(v));
                c.Ed.CurrentLayer = l; break;
            case "OSMODE": c.C.OsMode = LispLib.I(v); break;
            case "LTSCALE": c.Doc.Header.LineTypeScale = LispLib.D(v); break;
            default: vars[name] = v; break;
        }
        VarChanged?.Invoke(c, name.ToUpperInvariant());
    }

    /// <summary>Đối tượng vẽ sau cùng trong không gian đang làm việc.</summary>
    public static Entity? Last(ScriptCtx c) => (c.Ed.Space ?? c.Doc.ModelSpace).Entities.LastOrDefault();

    /// <summary>Tập chọn trước (ssget gần nhất).</summary>
    public static IEnumerable<Entity> Previous(ScriptCtx c) => previous.Where(e => e.Document == c.Doc).ToList();

    ScriptCtx Ctx => h.Ctx ?? throw new LispError("LISP không chạy trong một bản vẽ");
    object? Ui(Func<object?> f) => h.Ui(f);
    static Entity EntOf(object? o) => o is Ename { Obj: Entity e } ? e : throw new LispError("bad argument type: lentityp " + LispLib.P(o));

    /// <summary>Sửa lớp theo danh sách DXF (62 màu, 6 kiểu đường, 370 nét, 290 in).</summary>
    void ModLayer(Layer ly, object mods)
    {
        var c = Ctx;
        Ui(() =>
        {
            c.Ed.RunFn("Sửa lớp " + ly.Name, () =>
            {
                foreach (var p in LispDxf.Pairs(mods))
                    switch (p.Car)
                    {
                        case 62: ly.Color = LispDxf.ColorOf(LispLib.I(p.Cdr)); break;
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
        var v = vm!;
        v.Def("ENTMAKE", (vv, a) =>
        {
            LispLib.Need(a, 0, 1);
            if (a.Count == 0 || a[0] is null) return null;
            var c = Ctx;
            return Ui(() =>
            {
                var e = LispDxf.Make(c.Doc, a[0], out var why);
                if (e == null) throw new LispError("entmake: " + why);
                c.Ed.AddEntities(new List<Entity> { e }, "entmake");
                return a[0];
            });
        });
        v.Def("ENTGET", (vv, a) =>
        {
            LispLib.Need(a, 1, 2);
            var apps = a.Count > 1 ? LispLib.ToList(a[1]).Select(LispLib.S).ToList() : new List<string>();
            return a[0] is Ename en ? Ui(() => LispDxf.EntGet(en.Obj, apps)) : throw new LispError("bad argument type: lentityp " + LispLib.P(a[0]));
        });
        v.Def("ENTMOD", (vv, a) =>
        {
            LispLib.Need(a, 1, 1);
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
                var all = c.Doc.ModelSpace.Entities.ToList();
                int i = a.Count == 0 || a[0] is null ? 0 : all.IndexOf(EntOf(a[0])) + 1;
                return i > 0 || a.Count == 0 || a[0] is null ? (i < all.Count ? new Ename(all[i]) : null) : null;
            });
        });
        v.Def("ENTDEL", (vv, a) => { LispLib.Need(a, 1, 1); var e = EntOf(a[0]); var c = Ctx; Ui(() => c.Ed.Delete(new[] { e })); return a[0]; });

        v.Def("SSGET", (vv, a) =>
        {
            LispLib.Need(a, 0, 4);
            var c = Ctx;
            string mode = a.Count > 0 && a[0] is string s ? s.TrimStart('_').ToUpperInvariant() : "";
            object? filter = a.Count > 0 && a[^1] is Cons f && f.Car is Cons ? f : null;
            List<Entity> got;
            if (mode == "X")
                got = (List<Entity>)Ui(() => c.Doc.ModelSpace.Entities.ToList())!;
            else if (mode is "W" or "C" && a.Count > 2)
            {
                LispLib.Pt(a[1], out double x0, out double y0); LispLib.Pt(a[2], out double x1, out double y1);
                got = (List<Entity>)Ui(() => c.InBox(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1), mode == "C"))!;
            }
            else if (mode is "P") got = Previous(c).ToList();
            else if (mode is "L") got = Last(c) is { } le ? new List<Entity> { le } : new();
            else
            {
                got = (List<Entity>)Ui(() => c.Ed.Selection.ToList())!;
                if (got.Count == 0)
                {
                    var r = h.Ask(c.Select());
                    got = r.None || r.Sel == null ? new() : r.Sel;
                }
            }
            if (filter != null)
            {
                var cache = new Dictionary<CadObject, object>();
                got = (List<Entity>)Ui(() => got.Where(e => LispDxf.Match(vv, e, filter, cache)).ToList())!;
            }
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
            return i >= 0 && i < ss.Items.Count ? new Ename(ss.Items[i]) : null;
        });
        v.Def("SSADD", (vv, a) =>
        {
            LispLib.Need(a, 0, 2);
            var ss = a.Count > 1 ? a[1] as PickSet ?? throw new LispError("bad argument type: lselsetp " + LispLib.P(a[1])) : new PickSet();
            if (a.Count > 0 && a[0] is Ename en && !ss.Items.Contains(en.Obj)) ss.Items.Add(en.Obj);
            return ss;
        });

        v.Def("GETVAR", (vv, a) => { LispLib.Need(a, 1, 1); var c = Ctx; string n = LispLib.S(a[0]); return n.Equals("CMDACTIVE", StringComparison.OrdinalIgnoreCase) ? (h.CommandActive ? 1 : 0) : Ui(() => GetVar(c, n, false)); });
        v.Def("SETVAR", (vv, a) => { LispLib.Need(a, 2, 2); var c = Ctx; string n = LispLib.S(a[0]); Ui(() => { SetVar(c, n, a[1]); return null; }); return a[1]; });
        v.Def("COMMAND", (vv, a) => { h.Command(a); return null; });
        v.Def("GETPOINT", (vv, a) =>
        {
            LispLib.Need(a, 0, 2);
            object? basePt = a.Count > 0 && a[0] is Cons ? a[0] : null;
            string prompt = a.Count > 0 && a[^1] is string p ? p : "";
            XY? from = basePt != null && LispLib.Pt(basePt, out double bx, out double by, out _) ? new XY(bx, by) : null;
            var r = h.Ask(Ctx.Point(prompt.TrimStart('\n'), from));
            return r.None ? null : LispLib.Point(r.X, r.Y, double.IsNaN(r.Z) ? 0 : r.Z);
        });
    }
}
