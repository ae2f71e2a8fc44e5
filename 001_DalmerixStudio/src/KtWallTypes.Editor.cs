using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>The members of the wall-type catalogue that work with the editor, the drawing options and the wall sources.</summary>
public static partial class KtWallTypes
{
    /// <summary>Wall type picker the window hands in: (editor, pick) → chosen type name or null.</summary>
    public static Func<CadEditor, bool, string?>? DialogHook;
    public static Func<bool>? DialogOk;
    public static bool UseDialog => DialogHook != null && (DialogOk?.Invoke() ?? false);

    /// <summary>The axis record of one drawing operation: the chosen type, or the free options
    /// (core width and hatch, plaster on the chosen sides) as a one-off spec.</summary>
    public static WallComp CompOf(IList<XY> path, bool closed, WallOpts o)
    {
        string spec;
        if (o.Type != null) spec = o.Type.Spec;
        else
        {
            string core = CoreOfHatch(o.Material) + ":" + Fm(o.Width) + "*", vua = "VUA:" + Fm(o.Plaster);
            bool left = o.Plaster > 0 && o.PlasterSides != 2, right = o.Plaster > 0 && o.PlasterSides != 1;
            spec = (left ? vua + "|" : "") + core + (right ? "|" + vua : "");
        }
        return new WallComp { Type = o.Type?.Name ?? "", Spec = spec, Just = o.Just, Closed = closed, Pts = new List<XY>(path) };
    }

    /// <summary>Stores (or redefines) a type in the drawing, undoable; error text or null.</summary>
    public static string? Put(CadEditor ed, WallType t)
    {
        var name = (t?.Name ?? "").Trim();
        if (name.Length == 0) return "Kiểu tường cần có tên";
        var doc = ed.Doc; var spec = t!.Spec; var old = Get(doc, name);
        ed.RunFn("Lưu kiểu tường " + name, () => { if (old != null) WriteRec(doc, old.Name, null); WriteRec(doc, name, spec); },
            () => { WriteRec(doc, name, null); if (old != null) WriteRec(doc, old.Name, old.Spec); });
        return null;
    }

    /// <summary>Drops a type from the catalogue; the walls that use it keep their layers.</summary>
    public static string? Remove(CadEditor ed, string name)
    {
        var doc = ed.Doc; var t = Get(doc, name);
        if (t == null) return "Không có kiểu \"" + name + "\"";
        ed.RunFn("Xóa kiểu tường " + t.Name, () => WriteRec(doc, t.Name, null), () => WriteRec(doc, t.Name, t.Spec));
        if (string.Equals(Current, t.Name, StringComparison.OrdinalIgnoreCase)) Current = "";
        return null;
    }

    /// <summary>Renames a type; the walls' axes and the current type follow in the same step.</summary>
    public static string? Rename(CadEditor ed, string from, string to)
    {
        var doc = ed.Doc; var t = Get(doc, from);
        if (t == null) return "Không có kiểu \"" + from + "\"";
        to = (to ?? "").Trim();
        if (to.Length == 0) return "Tên mới trống";
        if (string.Equals(to, t.Name, StringComparison.Ordinal)) return null;
        if (Get(doc, to) != null && !string.Equals(to, t.Name, StringComparison.OrdinalIgnoreCase)) return "Đã có kiểu \"" + to + "\"";
        var walls = doc.Entities.Where(e => ReadAxes(e).Any(c => string.Equals(c.Type, t.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        ed.Begin("Đổi tên kiểu tường");
        try
        {
            ed.RunFn("Đổi tên kiểu tường", () => { WriteRec(doc, t.Name, null); WriteRec(doc, to, t.Spec); },
                () => { WriteRec(doc, to, null); WriteRec(doc, t.Name, t.Spec); });
            if (walls.Count > 0)
                ed.EditProps(walls, x =>
                {
                    var axes = ReadAxes(x);
                    foreach (var c in axes) if (string.Equals(c.Type, t.Name, StringComparison.OrdinalIgnoreCase)) c.Type = to;
                    WriteAxes(x, axes);
                }, "Kiểu tường");
        }
        finally { ed.End(); }
        if (string.Equals(Current, t.Name, StringComparison.OrdinalIgnoreCase)) Current = to;
        return null;
    }

    /// <summary>The axes of a wall: those it or its source keeps; else, for a plain rectangle drawn
    /// before axes were kept, one centred axis along its long sides, the core from KT_QTY and the
    /// finishes that the wall owns on either side. curved: the outline holds arcs (no axis then).</summary>
    public static List<WallComp> CompsOf(CadDocument doc, KtModel m, Entity wall, out bool curved)
    {
        var src = KtDoors.SourceOf(doc, wall) ?? wall;
        var axes = ReadAxes(src);
        curved = false;
        if (axes.Count > 0 || src is not LwPolyline pl || pl.Vertices.Count != 4) return axes;
        curved = pl.Vertices.Any(v => Math.Abs(v.Bulge) > 1e-9);
        var p = pl.Vertices.Select(v => v.Location).ToList();
        double Len(XY u, XY w) => Math.Sqrt((w.X - u.X) * (w.X - u.X) + (w.Y - u.Y) * (w.Y - u.Y));
        for (int i = 0; i < 4; i++)
        {
            XY a0 = p[i], a1 = p[(i + 1) % 4], a2 = p[(i + 2) % 4];
            if (Math.Abs((a1.X - a0.X) * (a2.X - a1.X) + (a1.Y - a0.Y) * (a2.Y - a1.Y)) > 1e-6 * Len(a0, a1) * Len(a1, a2)) return axes;
        }
        if (curved) return axes;
        int k = Len(p[0], p[1]) >= Len(p[1], p[2]) ? 0 : 1;
        XY s0 = p[k], s1 = p[k + 1], s2 = p[k + 2];
        double t = Len(s1, s2), hx = (s2.X - s1.X) / 2, hy = (s2.Y - s1.Y) / 2;
        var a = new XY(s0.X + hx, s0.Y + hy); var b = new XY(s1.X + hx, s1.Y + hy);
        var q = Kx.Values(wall, "KT_QTY");
        string core = q.Count >= 4 && IsCoreMat(Convert.ToString(q[3], CI) ?? "") ? Convert.ToString(q[3], CI)! : "GACH";
        // finishes: their outer edge (KT_PLASTER, from the core face) and side by the box centre
        var left = new SortedDictionary<double, string>(); var right = new SortedDictionary<double, string>();
        foreach (var f in m.RefsTo(wall, "KT_FINISH_OWNER"))
        {
            double cum = Kx.Values(f, "KT_PLASTER").OfType<double>().FirstOrDefault();
            var bx = KtModel.Box(f);
            double side = (b.X - a.X) * ((bx[1] + bx[3]) / 2 - a.Y) - (b.Y - a.Y) * ((bx[0] + bx[2]) / 2 - a.X);
            if (cum > 0) (side > 0 ? left : right)[cum] = Kx.Values(f, "KT_FINISH_MAT").OfType<string>().FirstOrDefault() ?? "VUA";
        }
        var parts = new List<string>(); double prev = 0;
        foreach (var kv in left) { parts.Insert(0, kv.Value + ":" + Fm(kv.Key - prev)); prev = kv.Key; }
        parts.Add(core + ":" + Fm(t) + "*"); prev = 0;
        foreach (var kv in right) { parts.Add(kv.Value + ":" + Fm(kv.Key - prev)); prev = kv.Key; }
        // Just 0 centres the whole assembly: the axis moves off the core centre by half the finish difference
        double L = Len(a, b), sh = (left.Keys.LastOrDefault() - right.Keys.LastOrDefault()) / 2, nx = -(b.Y - a.Y) / L * sh, ny = (b.X - a.X) / L * sh;
        axes.Add(new WallComp { Spec = string.Join("|", parts), Pts = new List<XY> { new(a.X + nx, a.Y + ny), new(b.X + nx, b.Y + ny) } });
        return axes;
    }
}
