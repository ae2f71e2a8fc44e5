// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A filled area: boundary paths, a pattern or a solid fill, or a gradient.</summary>
	public partial class Hatch : Entity
	{
		public List<BoundaryPath> Paths { get; set; } = new List<BoundaryPath>();

		public HatchPattern Pattern { get; set; } = HatchPattern.Solid;

		public HatchPatternType PatternType { get; set; } = HatchPatternType.PreDefined;

		/// <summary>The angle of the pattern, radians: setting it turns the pattern's lines by the change.</summary>
		public double PatternAngle
		{
			get => _patternAngle;
			set
			{
				Pattern?.Transform(1, value - _patternAngle);
				_patternAngle = value;
			}
		}

		/// <summary>The scale of the pattern: setting it scales the pattern's lines by the change.</summary>
		public double PatternScale
		{
			get => _patternScale;
			set
			{
				if (_patternScale != 0 && value != 0) Pattern?.Transform(value / _patternScale, 0);
				_patternScale = value;
			}
		}

		private double _patternAngle;

		private double _patternScale = 1.0;

		public bool IsSolid { get; set; } = true;

		/// <summary>A user-defined pattern drawn a second time at right angles.</summary>
		public bool IsDouble { get; set; }

		/// <summary>Whether the boundary follows the objects it was made from.</summary>
		public bool IsAssociative { get; set; }

		public HatchStyleType Style { get; set; } = HatchStyleType.Normal;

		public HatchGradientPattern GradientColor { get; set; } = new HatchGradientPattern();

		public List<XY> SeedPoints { get; set; } = new List<XY>();

		public double Elevation { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public override string ObjectName => "HATCH";

		/// <summary>The box of every edge of every path, at the elevation, in the plane of the normal.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var pts = new List<XYZ>();
			foreach (var path in Paths)
				foreach (var edge in path.Edges)
				{
					var b = edge.GetBoundingBox();
					foreach (var (x, y) in new[] { (b.Min.X, b.Min.Y), (b.Max.X, b.Min.Y), (b.Max.X, b.Max.Y), (b.Min.X, b.Max.Y) })
						pts.Add(Geometry.ToWorld(Normal, new XYZ(x, y, Elevation)));
				}
			return Geometry.Box(pts);
		}

		public override CadObject Clone()
		{
			var c = (Hatch)base.Clone();
			c.Paths = Paths.Select(p => p.Clone()).ToList();
			c.SeedPoints = new List<XY>(SeedPoints);
			c.Pattern = Pattern?.Clone();
			c.GradientColor = GradientColor?.Clone();
			return c;
		}

		/// <summary>One closed loop of a hatch, made of edges or of one polyline.</summary>
		public partial class BoundaryPath
		{
			public BoundaryPathFlags Flags { get; set; }

			/// <summary>Whether the path is one polyline edge rather than separate edges.</summary>
			public bool IsPolyline => (Flags & BoundaryPathFlags.Polyline) != 0;

			public List<Edge> Edges { get; private set; } = new List<Edge>();

			/// <summary>The drawing objects the path was made from, for an associative hatch.</summary>
			public List<Entity> Entities { get; set; } = new List<Entity>();

			public BoundaryPath() { }

			public BoundaryPath(IEnumerable<Edge> edges) { Edges.AddRange(edges); }

			public BoundaryPath Clone()
			{
				var c = (BoundaryPath)MemberwiseClone();
				c.Edges = Edges.Select(e => e.Clone()).ToList();
				c.Entities = new List<Entity>(Entities);
				return c;
			}

			/// <summary>One piece of a path, in the plane of the hatch.</summary>
			public abstract partial class Edge
			{
				public abstract BoundingBox GetBoundingBox();

				public virtual Edge Clone() => (Edge)MemberwiseClone();
			}

			public partial class Line : Edge
			{
				public XY Start { get; set; }

				public XY End { get; set; }

				public override BoundingBox GetBoundingBox() => Geometry.Box(new[] { new XYZ(Start.X, Start.Y, 0), new XYZ(End.X, End.Y, 0) });
			}

			/// <summary>A circular arc; a clockwise one runs from -StartAngle to -EndAngle.</summary>
			public partial class Arc : Edge
			{
				public XY Center { get; set; }

				public double Radius { get; set; }

				public double StartAngle { get; set; }

				public double EndAngle { get; set; }

				public bool CounterClockWise { get; set; } = true;

				public override BoundingBox GetBoundingBox()
				{
					var pts = CounterClockWise ? Geometry.ArcExtremes(Radius, StartAngle, EndAngle) : Geometry.ArcExtremes(Radius, -EndAngle, -StartAngle);
					return Geometry.Box(pts.Select(p => new XYZ(Center.X + p.X, Center.Y + p.Y, 0)));
				}
			}

			/// <summary>An elliptical arc between two parameters; a clockwise one runs from -StartAngle to -EndAngle.</summary>
			public partial class Ellipse : Edge
			{
				public XY Center { get; set; }

				/// <summary>The end of the major axis, relative to the centre.</summary>
				public XY MajorAxisEndPoint { get; set; }

				public double RadiusRatio { get; set; } = 1.0;

				public double StartAngle { get; set; }

				public double EndAngle { get; set; } = 2 * Math.PI;

				public bool CounterClockWise { get; set; } = true;

				public override BoundingBox GetBoundingBox()
				{
					double s = CounterClockWise ? StartAngle : -EndAngle, e = CounterClockWise ? EndAngle : -StartAngle;
					var el = new Entities.Ellipse
					{
						Center = new XYZ(Center.X, Center.Y, 0),
						MajorAxisEndPoint = new XYZ(MajorAxisEndPoint.X, MajorAxisEndPoint.Y, 0),
						RadiusRatio = RadiusRatio,
						StartParameter = s,
						EndParameter = e,
					};
					return el.GetBoundingBox();
				}
			}

			/// <summary>A polyline loop: each vertex holds x, y and, in z, the bulge of the segment after it.</summary>
			public partial class Polyline : Edge
			{
				public List<XYZ> Vertices { get; set; } = new List<XYZ>();

				public bool IsClosed { get; set; }

				public IEnumerable<double> Bulges => Vertices.Select(v => v.Z);

				public override BoundingBox GetBoundingBox()
				{
					var pts = new List<XYZ>();
					int n = Vertices.Count, segs = IsClosed ? n : n - 1;
					for (int i = 0; i < n; i++) pts.Add(new XYZ(Vertices[i].X, Vertices[i].Y, 0));
					for (int i = 0; i < segs; i++)
					{
						var a = Vertices[i]; var b = Vertices[(i + 1) % n];
						foreach (var p in Geometry.BulgeExtremes(new XY(a.X, a.Y), new XY(b.X, b.Y), a.Z)) pts.Add(new XYZ(p.X, p.Y, 0));
					}
					return Geometry.Box(pts);
				}

				public override Edge Clone()
				{
					var c = (Polyline)base.Clone();
					c.Vertices = new List<XYZ>(Vertices);
					return c;
				}
			}

			/// <summary>A NURBS edge: control points hold x, y and, in z, the weight.</summary>
			public partial class Spline : Edge
			{
				public int Degree { get; set; } = 3;

				public bool IsRational { get; set; }

				public bool IsPeriodic { get; set; }

				public List<double> Knots { get; set; } = new List<double>();

				public List<XYZ> ControlPoints { get; set; } = new List<XYZ>();

				public List<XY> FitPoints { get; set; } = new List<XY>();

				public XY StartTangent { get; set; }

				public XY EndTangent { get; set; }

				public override BoundingBox GetBoundingBox() => ControlPoints.Count > 0
					? Geometry.Box(ControlPoints.Select(p => new XYZ(p.X, p.Y, 0)))
					: Geometry.Box(FitPoints.Select(p => new XYZ(p.X, p.Y, 0)));

				public override Edge Clone()
				{
					var c = (Spline)base.Clone();
					c.Knots = new List<double>(Knots);
					c.ControlPoints = new List<XYZ>(ControlPoints);
					c.FitPoints = new List<XY>(FitPoints);
					return c;
				}
			}
		}
	}

	[Flags]
	public enum BoundaryPathFlags
	{
		Default = 0,
		External = 1,
		Polyline = 2,
		Derived = 4,
		Textbox = 8,
		Outermost = 16,
		NotClosed = 32,
		SelfIntersecting = 64,
		TextIsland = 128,
		Duplicate = 256,
	}

	public enum HatchPatternType
	{
		UserDefined = 0,
		PreDefined = 1,
		Predefined = PreDefined,
		Custom = 2,
	}

	/// <summary>How islands inside the outer boundary are filled.</summary>
	public enum HatchStyleType
	{
		Normal = 0,
		Outer = 1,
		Ignore = 2,
	}

	/// <summary>The gradient fill of a hatch: enabled, its name, angle, shift and colours.</summary>
	public partial class HatchGradientPattern
	{
		public bool Enabled { get; set; }

		public string Name { get; set; } = string.Empty;

		/// <summary>Radians.</summary>
		public double Angle { get; set; }

		public double Shift { get; set; }

		public bool IsSingleColorGradient { get; set; }

		public double ColorTint { get; set; }

		public List<GradientColor> Colors { get; set; } = new List<GradientColor>();

		public HatchGradientPattern Clone()
		{
			var c = (HatchGradientPattern)MemberwiseClone();
			c.Colors = Colors.Select(g => new GradientColor { Value = g.Value, Color = g.Color }).ToList();
			return c;
		}
	}

	/// <summary>One colour of a gradient at its position (0 … 1).</summary>
	public partial class GradientColor
	{
		public double Value { get; set; }

		public Color Color { get; set; }
	}
}
