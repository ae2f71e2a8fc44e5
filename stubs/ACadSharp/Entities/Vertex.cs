// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A vertex of a heavy polyline.</summary>
	public abstract partial class Vertex : Entity
	{
		public XYZ Location { get; set; }

		public double Bulge { get; set; }

		public double StartWidth { get; set; }

		public double EndWidth { get; set; }

		public VertexFlags Flags { get; set; }

		public override string ObjectName => "VERTEX";

		public override BoundingBox GetBoundingBox() => new BoundingBox(Location, Location);
	}

	/// <summary>A vertex of a <see cref="Polyline2D"/>, in the plane of the polyline.</summary>
	public partial class Vertex2D : Vertex
	{
		public Vertex2D() { }

		public Vertex2D(double x, double y) { Location = new XYZ(x, y, 0); }
	}

	/// <summary>A vertex of a <see cref="Polyline3D"/>.</summary>
	public partial class Vertex3D : Vertex
	{
		public Vertex3D() { Flags = VertexFlags.Polyline3DVertex; }
	}

	[Flags]
	public enum VertexFlags
	{
		Default = 0,
		CurveFittingExtraVertex = 1,
		CurveFitTangent = 2,
		SplineVertexFromSplineFitting = 8,
		SplineFrameControlPoint = 16,
		Polyline3DVertex = 32,
		PolygonMesh = 64,
		PolyfaceMeshVertex = 128,
	}
}
