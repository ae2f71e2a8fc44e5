// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A named hatch pattern: families of parallel dashed lines.</summary>
	public partial class HatchPattern
	{
		/// <summary>The solid fill.</summary>
		public static HatchPattern Solid => new HatchPattern("SOLID");

		public string Name { get; set; }

		public string Description { get; set; } = string.Empty;

		public List<Line> Lines { get; set; } = new List<Line>();

		public HatchPattern(string name) { Name = name; }

		public HatchPattern Clone()
		{
			var c = (HatchPattern)MemberwiseClone();
			c.Lines = Lines.Select(l => new Line { Angle = l.Angle, BasePoint = l.BasePoint, Offset = l.Offset, DashLengths = new List<double>(l.DashLengths) }).ToList();
			return c;
		}

		/// <summary>Scales every line family by k about the origin and turns it by angle (radians).</summary>
		internal void Transform(double k, double angle)
		{
			double c = Math.Cos(angle), s = Math.Sin(angle);
			XY Map(XY p) => new XY((p.X * c - p.Y * s) * k, (p.X * s + p.Y * c) * k);
			foreach (var l in Lines)
			{
				l.Angle += angle;
				l.BasePoint = Map(l.BasePoint);
				l.Offset = Map(l.Offset);
				l.DashLengths = l.DashLengths.Select(d => d * k).ToList();
			}
		}

		/// <summary>
		/// One family of lines: through <see cref="BasePoint"/> at <see cref="Angle"/> (radians), repeated
		/// every <see cref="Offset"/>, dashed by <see cref="DashLengths"/> (negative for gaps).
		/// </summary>
		public partial class Line
		{
			public double Angle { get; set; }

			public XY BasePoint { get; set; }

			public XY Offset { get; set; }

			public List<double> DashLengths { get; set; } = new List<double>();
		}
	}
}
