// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Entities.ProxyGraphics
{
	/// <summary>One record of an entity's proxy graphics.</summary>
	public abstract partial class ProxyGeometry
	{
	}
}
