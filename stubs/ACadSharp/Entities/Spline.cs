// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A NURBS curve, given by control points, knots and weights, or by fit points.</summary>
	public partial class Spline : Entity
	{
		public int Degree { get; set; } = 3;

		public SplineFlags Flags { get; set; }

		public bool IsClosed
		{
			get => (Flags & SplineFlags.Closed) != 0;
			set => Flags = value ? Flags | SplineFlags.Closed : Flags & ~SplineFlags.Closed;
		}

		public KnotParametrization KnotParametrization { get; set; }

		public List<XYZ> ControlPoints { get; private set; } = new List<XYZ>();

		public List<double> Weights { get; private set; } = new List<double>();

		public List<double> Knots { get; private set; } = new List<double>();

		public List<XYZ> FitPoints { get; private set; } = new List<XYZ>();

		public XYZ StartTangent { get; set; }

		public XYZ EndTangent { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public override string ObjectName => "SPLINE";

		/// <summary>
		/// <paramref name="precision"/> points along the curve from its first to its last knot. A spline
		/// with no valid control net gives its fit points; with neither it gives false.
		/// </summary>
		public bool TryPolygonalVertexes(int precision, out List<XYZ> vertexes)
		{
			int n = ControlPoints.Count, p = Degree;
			if (n < 2 || p < 1 || Knots.Count < n + p + 1)
			{
				vertexes = FitPoints.Count >= 2 ? new List<XYZ>(FitPoints) : null;
				return vertexes != null;
			}
			double u0 = Knots[p], u1 = Knots[n];
			int count = Math.Max(precision, 2);
			vertexes = new List<XYZ>(count);
			for (int i = 0; i < count; i++) vertexes.Add(PointAt(u0 + (u1 - u0) * i / (count - 1)));
			return true;
		}

		/// <summary>The point at knot value u, by de Boor's rule on the weighted control points.</summary>
		public XYZ PointAt(double u)
		{
			int n = ControlPoints.Count, p = Degree;
			int k = p;
			while (k < n - 1 && u >= Knots[k + 1]) k++;
			var d = new double[p + 1, 4];
			for (int j = 0; j <= p; j++)
			{
				var c = ControlPoints[k - p + j];
				double w = Weights.Count == n && Weights[k - p + j] > 0 ? Weights[k - p + j] : 1;
				d[j, 0] = c.X * w; d[j, 1] = c.Y * w; d[j, 2] = c.Z * w; d[j, 3] = w;
			}
			for (int r = 1; r <= p; r++)
				for (int j = p; j >= r; j--)
				{
					double den = Knots[j + 1 + k - r] - Knots[j + k - p];
					double a = den == 0 ? 0 : (u - Knots[j + k - p]) / den;
					for (int q = 0; q < 4; q++) d[j, q] = (1 - a) * d[j - 1, q] + a * d[j, q];
				}
			return new XYZ(d[p, 0] / d[p, 3], d[p, 1] / d[p, 3], d[p, 2] / d[p, 3]);
		}

		/// <summary>The box of the control points (which hold the curve) or of the fit points.</summary>
		public override BoundingBox GetBoundingBox() => Geometry.Box(ControlPoints.Count > 0 ? ControlPoints : FitPoints);

		public override CadObject Clone()
		{
			var c = (Spline)base.Clone();
			c.ControlPoints = new List<XYZ>(ControlPoints);
			c.Weights = new List<double>(Weights);
			c.Knots = new List<double>(Knots);
			c.FitPoints = new List<XYZ>(FitPoints);
			return c;
		}
	}

	[Flags]
	public enum SplineFlags
	{
		None = 0,
		Closed = 1,
		Periodic = 2,
		Rational = 4,
		Planar = 8,
		Linear = 16,
	}

	public enum KnotParametrization
	{
		Chord = 0,
		SquareRoot = 1,
		Uniform = 2,
		Custom = 15,
	}
}
