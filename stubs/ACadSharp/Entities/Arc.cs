// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A circular arc from <see cref="StartAngle"/> counter-clockwise to <see cref="EndAngle"/> (radians).</summary>
	public partial class Arc : Circle
	{
		public double StartAngle { get; set; }

		public double EndAngle { get; set; } = Math.PI;

		public override string ObjectName => "ARC";

		public override BoundingBox GetBoundingBox() => Geometry.Box(Outline(StartAngle, EndAngle));
	}
}
