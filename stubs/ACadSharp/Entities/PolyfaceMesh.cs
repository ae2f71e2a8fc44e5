// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A mesh of faces given as corner vertices and faces that index them from 1.</summary>
	public partial class PolyfaceMesh : Polyline
	{
		public List<VertexFaceMesh> Vertices { get; set; } = new List<VertexFaceMesh>();

		public List<VertexFaceRecord> Faces { get; set; } = new List<VertexFaceRecord>();

		public PolyfaceMesh() { Flags = PolylineFlags.PolyfaceMesh; }

		public override string ObjectName => "POLYLINE";

		public override BoundingBox GetBoundingBox() => Geometry.Box(Vertices.Select(v => v.Location));
	}

	/// <summary>A corner point of a <see cref="PolyfaceMesh"/>.</summary>
	public partial class VertexFaceMesh : Vertex
	{
	}

	/// <summary>One face of a <see cref="PolyfaceMesh"/>: up to four vertex numbers from 1, negative for a hidden edge, 0 for none.</summary>
	public partial class VertexFaceRecord : Vertex
	{
		public short Index1 { get; set; }

		public short Index2 { get; set; }

		public short Index3 { get; set; }

		public short Index4 { get; set; }
	}

	/// <summary>An M by N grid of vertices, stored row by row.</summary>
	public partial class PolygonMesh : Polyline
	{
		public List<Vertex3D> Vertices { get; set; } = new List<Vertex3D>();

		public short MVertexCount { get; set; }

		public short NVertexCount { get; set; }

		public PolygonMesh() { Flags = PolylineFlags.PolygonMesh; }

		public override string ObjectName => "POLYLINE";

		public override BoundingBox GetBoundingBox() => Geometry.Box(Vertices.Select(v => v.Location));
	}
}
