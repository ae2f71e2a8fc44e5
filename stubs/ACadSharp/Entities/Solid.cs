// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A filled triangle or quadrilateral; the corners go 1, 2, 4, 3 around the outline.</summary>
	public partial class Solid : Entity
	{
		public XYZ FirstCorner { get; set; }

		public XYZ SecondCorner { get; set; }

		public XYZ ThirdCorner { get; set; }

		public XYZ FourthCorner { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public double Thickness { get; set; }

		public Solid() { }

		public Solid(XYZ firstCorner, XYZ secondCorner, XYZ thirdCorner, XYZ fourthCorner)
		{
			FirstCorner = firstCorner;
			SecondCorner = secondCorner;
			ThirdCorner = thirdCorner;
			FourthCorner = fourthCorner;
		}

		public override string ObjectName => "SOLID";

		public override BoundingBox GetBoundingBox() =>
			Geometry.Box(new[] { FirstCorner, SecondCorner, ThirdCorner, FourthCorner }.Select(p => Geometry.ToWorld(Normal, p)));
	}
}
