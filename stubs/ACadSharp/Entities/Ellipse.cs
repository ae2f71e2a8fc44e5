// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>An ellipse or elliptical arc between two parameters (radians, 0 at the major axis end).</summary>
	public partial class Ellipse : Entity
	{
		public XYZ Center { get; set; }

		/// <summary>The end of the major axis, relative to the centre.</summary>
		public XYZ MajorAxisEndPoint { get; set; } = XYZ.AxisX;

		/// <summary>The minor axis as a share of the major axis.</summary>
		public double RadiusRatio { get; set; } = 1.0;

		public double StartParameter { get; set; }

		public double EndParameter { get; set; } = 2 * Math.PI;

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public bool IsFullEllipse => Math.Abs(Geometry.Norm(EndParameter - StartParameter)) < 1e-10
			|| Math.Abs(Math.Abs(EndParameter - StartParameter) - 2 * Math.PI) < 1e-10;

		public override string ObjectName => "ELLIPSE";

		/// <summary>The point at parameter t: centre + major·cos t + minor·sin t.</summary>
		public XYZ PointAt(double t)
		{
			XYZ minor = XYZ.Cross(Normal.Normalize(), MajorAxisEndPoint) * RadiusRatio;
			return Center + MajorAxisEndPoint * Math.Cos(t) + minor * Math.Sin(t);
		}

		/// <summary><paramref name="precision"/> points from the start to the end parameter, both ends included.</summary>
		public List<XYZ> PolygonalVertexes(int precision)
		{
			double t0 = StartParameter, sweep = IsFullEllipse ? 2 * Math.PI : Geometry.Norm(EndParameter - StartParameter);
			int n = Math.Max(precision, 2);
			var pts = new List<XYZ>(n);
			for (int i = 0; i < n; i++) pts.Add(PointAt(t0 + sweep * i / (n - 1)));
			return pts;
		}

		/// <summary>The box of the ends and of the points where the curve turns in x, y or z.</summary>
		public override BoundingBox GetBoundingBox()
		{
			XYZ minor = XYZ.Cross(Normal.Normalize(), MajorAxisEndPoint) * RadiusRatio;
			double sweep = IsFullEllipse ? 2 * Math.PI : Geometry.Norm(EndParameter - StartParameter);
			return Geometry.Box(Geometry.CurveExtremes(Center, MajorAxisEndPoint, minor, StartParameter, sweep));
		}
	}
}
