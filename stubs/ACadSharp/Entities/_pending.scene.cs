// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work. Pending: the entities part of the library may replace it.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>An embedded OLE object's frame.</summary>
	public partial class Ole2Frame : Entity
	{
		public override string ObjectName => "OLE2FRAME";

		public override BoundingBox GetBoundingBox() => default;
	}
}
