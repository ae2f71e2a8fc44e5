using ACadSharp.Entities;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>World-space points an entity keeps in its XDATA (group 1011, such as the wall axes
/// of KT_WALLAX): they follow the entity when it is dragged or stretched.</summary>
public static class XWorld
{
    public static bool Has(Entity e)
        => e != null && e.ExtendedData.Any(x => x.Value.Records.Any(r => r is ExtendedDataWorldCoordinate));

    /// <summary>Replaces each world point by map(point); a null answer leaves the point where it is.</summary>
    public static void StretchMap(Entity e, Func<XYZ, XYZ?> map)
    {
        foreach (var xd in e.ExtendedData.Select(x => x.Value))
            for (int i = 0; i < xd.Records.Count; i++)
                if (xd.Records[i] is ExtendedDataWorldCoordinate w && map(w.Value) is XYZ p)
                    xd.Records[i] = new ExtendedDataWorldCoordinate(p);
    }

    /// <summary>Moves the world points inside box {xmin, ymin, xmax, ymax} by (dx, dy).</summary>
    public static void Stretch(Entity e, double[] box, double dx, double dy)
        => StretchMap(e, w => w.X >= box[0] && w.X <= box[2] && w.Y >= box[1] && w.Y <= box[3]
            ? new XYZ(w.X + dx, w.Y + dy, w.Z) : null);
}
