/*
 * One wall-type layer's material codes, thickness and core flag, with a member-wise copy.
 */
using ACadSharp;
using ACadSharp.Entities;
namespace Dalmerix.Studio;

public sealed class WallLayer
{
    public string Mat = null!, Material = "";
    public double T;
    public bool Core;
    public WallLayer Clone() => new WallLayer { Mat = Mat, T = T, Core = Core, Material = Material };
}
