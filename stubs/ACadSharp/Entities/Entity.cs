// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Entities
{
	/// <summary>A drawable object: it lies on a layer, with a colour and a line type.</summary>
	public abstract partial class Entity : CadObject
	{
	}
}
