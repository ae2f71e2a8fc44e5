// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A full circle in the plane of its normal.</summary>
	public partial class Circle : Entity
	{
		/// <summary>The centre, in the object coordinate system of <see cref="Normal"/>.</summary>
		public XYZ Center { get; set; }

		public double Radius { get; set; } = 1.0;

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public double Thickness { get; set; }

		public Circle() { }

		public Circle(XYZ center, double radius)
		{
			Center = center;
			Radius = radius;
		}

		public override string ObjectName => "CIRCLE";

		public override BoundingBox GetBoundingBox() => Geometry.Box(Outline(0, 2 * Math.PI));

		/// <summary>Points, in drawing coordinates, that bound the part of the circle from angle a0 counter-clockwise to a1.</summary>
		protected IEnumerable<XYZ> Outline(double a0, double a1)
		{
			Geometry.Ocs(Normal, out var ax, out var ay);
			return Geometry.CurveExtremes(Geometry.ToWorld(Normal, Center), ax * Radius, ay * Radius, a0, Geometry.Sweep(a0, a1));
		}
	}
}
