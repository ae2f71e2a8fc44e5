// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A straight segment between two points.</summary>
	public partial class Line : Entity
	{
		public XYZ StartPoint { get; set; }

		public XYZ EndPoint { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public double Thickness { get; set; }

		public Line() { }

		public Line(XYZ startPoint, XYZ endPoint)
		{
			StartPoint = startPoint;
			EndPoint = endPoint;
		}

		public override string ObjectName => "LINE";

		public override BoundingBox GetBoundingBox() => Geometry.Box(new[] { StartPoint, EndPoint });
	}
}
