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
}
