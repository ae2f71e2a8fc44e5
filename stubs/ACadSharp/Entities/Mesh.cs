// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A subdivision mesh: vertices and faces that list vertex indices.</summary>
	public partial class Mesh : Entity
	{
		public List<XYZ> Vertices { get; set; } = new List<XYZ>();

		public List<int[]> Faces { get; set; } = new List<int[]>();

		public override string ObjectName => "MESH";

		public override BoundingBox GetBoundingBox() => Geometry.Box(Vertices);
	}
}
