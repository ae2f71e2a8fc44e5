using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>A drag-to-edit handle on a selected entity.</summary>
public sealed class Grip
{
    public double X, Y;
    /// <summary>
    /// The selected entity that this handle edits.
    /// </summary>
    public Entity E;        // owner
    public GripKind K;
    /// <summary>
    /// Index of the vertex or defining point this handle moves; 0 when not given.
    /// </summary>
    public int I;           // vertex or point index
    public Grip(Entity e, GripKind k, double x, double y, int i = 0) { E = e; K = k; X = x; Y = y; I = i; }
}
