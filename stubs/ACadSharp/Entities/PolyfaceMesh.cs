// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Entities
{
	public partial class PolyfaceMesh : Entity
	{
	}
}
