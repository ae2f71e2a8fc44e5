// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>The heavy polylines: a list of vertex entities with flags.</summary>
	public abstract partial class Polyline : Entity
	{
		public PolylineFlags Flags { get; set; }

		public bool IsClosed
		{
			get => (Flags & PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM) != 0;
			set => Flags = value ? Flags | PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM : Flags & ~PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM;
		}

		public double Elevation { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public double Thickness { get; set; }
	}

	[Flags]
	public enum PolylineFlags
	{
		Default = 0,
		ClosedPolylineOrClosedPolygonMeshInM = 1,
		ClosedPolylineOrPolygonMeshInM = ClosedPolylineOrClosedPolygonMeshInM,
		CurveFit = 2,
		SplineFit = 4,
		Polyline3D = 8,
		PolygonMesh = 16,
		ClosedPolygonMeshInN = 32,
		PolyfaceMesh = 64,
		ContinuousLinetypePattern = 128,
	}
}
