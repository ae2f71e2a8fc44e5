// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A polyline through points in space.</summary>
	public partial class Polyline3D : Polyline
	{
		public List<Vertex3D> Vertices { get; private set; } = new List<Vertex3D>();

		public Polyline3D() { Flags = PolylineFlags.Polyline3D; }

		public override string ObjectName => "POLYLINE";

		public override BoundingBox GetBoundingBox() => Geometry.Box(Vertices.Select(v => v.Location));

		public override CadObject Clone()
		{
			var c = (Polyline3D)base.Clone();
			c.Vertices = Vertices.Select(v => (Vertex3D)v.Clone()).ToList();
			return c;
		}
	}
}
