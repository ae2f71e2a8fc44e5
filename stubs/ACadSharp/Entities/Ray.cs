// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A half line from <see cref="StartPoint"/> along <see cref="Direction"/>.</summary>
	public partial class Ray : Entity
	{
		public XYZ StartPoint { get; set; }

		public XYZ Direction { get; set; } = XYZ.AxisX;

		public override string ObjectName => "RAY";

		public override BoundingBox GetBoundingBox() => Geometry.Endless(StartPoint, Direction, false);
	}
}
