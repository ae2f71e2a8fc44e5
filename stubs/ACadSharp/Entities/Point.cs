// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A point marker.</summary>
	public partial class Point : Entity
	{
		public XYZ Location { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public double Thickness { get; set; }

		public override string ObjectName => "POINT";

		public override BoundingBox GetBoundingBox() => new BoundingBox(Location, Location);
	}
}
