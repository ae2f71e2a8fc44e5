using CSMath;

namespace Dalmerix.Studio;

/// <summary>The members of the wall-type catalogue that work with the editor and the drawing options.</summary>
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
}
