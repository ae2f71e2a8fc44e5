// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A construction line through <see cref="FirstPoint"/>, endless both ways.</summary>
	public partial class XLine : Entity
	{
		public XYZ FirstPoint { get; set; }

		public XYZ Direction { get; set; } = XYZ.AxisX;

		public override string ObjectName => "XLINE";

		/// <summary>An endless line has no finite box: the box is infinite along each axis it moves on.</summary>
		public override BoundingBox GetBoundingBox() => Geometry.Endless(FirstPoint, Direction, true);
	}
}
