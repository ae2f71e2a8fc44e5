// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>
	/// A dimension: its defining points, the measured value, the text and the anonymous block that
	/// holds its drawn geometry.
	/// </summary>
	public abstract partial class Dimension : Entity
	{
		/// <summary>The block with the lines, arrows and text the dimension shows.</summary>
		public BlockRecord Block { get; set; }

		public DimensionStyle Style { get; set; }

		public XYZ DefinitionPoint { get; set; }

		public XYZ TextMiddlePoint { get; set; }

		/// <summary>The text override; empty shows the measurement, "&lt;&gt;" stands for it.</summary>
		public string Text { get; set; } = string.Empty;

		/// <summary>Radians.</summary>
		public double TextRotation { get; set; }

		public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.MiddleCenter;

		public LineSpacingStyleType LineSpacingStyle { get; set; } = LineSpacingStyleType.AtLeast;

		public double LineSpacingFactor { get; set; } = 1.0;

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public DimensionType Flags { get; set; }

		public bool IsTextUserDefinedLocation
		{
			get => (Flags & DimensionType.TextUserDefinedLocation) != 0;
			set => Flags = value ? Flags | DimensionType.TextUserDefinedLocation : Flags & ~DimensionType.TextUserDefinedLocation;
		}

		/// <summary>The measured value: a length, or an angle in radians.</summary>
		public abstract double Measurement { get; }

		public override string ObjectName => "DIMENSION";

		/// <summary>The box of the block's geometry, or of the defining points while there is no block.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var pts = new List<XYZ>();
			if (Block != null)
				foreach (var e in Block.Entities)
				{
					var b = e.GetBoundingBox();
					pts.Add(b.Min); pts.Add(b.Max);
				}
			if (pts.Count == 0) pts.AddRange(DefiningPoints());
			return Geometry.Box(pts);
		}

		protected virtual IEnumerable<XYZ> DefiningPoints() => new[] { DefinitionPoint, TextMiddlePoint };

		protected Dimension(DimensionType type) { Flags = type; }
	}

	/// <summary>The distance between two points, measured along the line through them.</summary>
	public partial class DimensionAligned : Dimension
	{
		public XYZ FirstPoint { get; set; }

		public XYZ SecondPoint { get; set; }

		/// <summary>The oblique angle of the extension lines, radians; 0 = square to the dimension line.</summary>
		public double ExtLineRotation { get; set; }

		public DimensionAligned() : base(DimensionType.Aligned) { }

		public DimensionAligned(XYZ firstPoint, XYZ secondPoint) : this()
		{
			FirstPoint = firstPoint;
			SecondPoint = secondPoint;
		}

		protected DimensionAligned(DimensionType type) : base(type) { }

		public override double Measurement => (SecondPoint - FirstPoint).GetLength();

		protected override IEnumerable<XYZ> DefiningPoints() => new[] { FirstPoint, SecondPoint, DefinitionPoint, TextMiddlePoint };
	}

	/// <summary>The distance between two points, measured along the direction of <see cref="Rotation"/>.</summary>
	public partial class DimensionLinear : DimensionAligned
	{
		/// <summary>Radians.</summary>
		public double Rotation { get; set; }

		public DimensionLinear() : base(DimensionType.Linear) { }

		public override double Measurement
		{
			get
			{
				XYZ d = SecondPoint - FirstPoint;
				return Math.Abs(d.X * Math.Cos(Rotation) + d.Y * Math.Sin(Rotation));
			}
		}
	}

	/// <summary>A radius: from the centre (<see cref="Dimension.DefinitionPoint"/>) to the point on the curve.</summary>
	public partial class DimensionRadius : Dimension
	{
		/// <summary>The point on the curve.</summary>
		public XYZ AngleVertex { get; set; }

		public DimensionRadius() : base(DimensionType.Radius) { }

		public override double Measurement => (AngleVertex - DefinitionPoint).GetLength();

		protected override IEnumerable<XYZ> DefiningPoints() => new[] { AngleVertex, DefinitionPoint, TextMiddlePoint };
	}

	/// <summary>A diameter: between two opposite points of the curve.</summary>
	public partial class DimensionDiameter : Dimension
	{
		/// <summary>The point on the curve opposite <see cref="Dimension.DefinitionPoint"/>.</summary>
		public XYZ AngleVertex { get; set; }

		public DimensionDiameter() : base(DimensionType.Diameter) { }

		public override double Measurement => (AngleVertex - DefinitionPoint).GetLength();

		protected override IEnumerable<XYZ> DefiningPoints() => new[] { AngleVertex, DefinitionPoint, TextMiddlePoint };
	}

	/// <summary>The angle between two lines: first to second, and angle vertex to definition point.</summary>
	public partial class DimensionAngular2Line : Dimension
	{
		public XYZ FirstPoint { get; set; }

		public XYZ SecondPoint { get; set; }

		public XYZ AngleVertex { get; set; }

		/// <summary>A point on the dimension arc.</summary>
		public XYZ DimensionArc { get; set; }

		public DimensionAngular2Line() : base(DimensionType.Angular) { }

		public override double Measurement => Angle(SecondPoint - FirstPoint, DefinitionPoint - AngleVertex);

		protected override IEnumerable<XYZ> DefiningPoints() => new[] { FirstPoint, SecondPoint, AngleVertex, DefinitionPoint, DimensionArc };

		internal static double Angle(XYZ a, XYZ b)
		{
			double la = a.GetLength(), lb = b.GetLength();
			if (la < 1e-12 || lb < 1e-12) return 0;
			return Math.Acos(Math.Clamp(XYZ.Dot(a, b) / (la * lb), -1, 1));
		}
	}

	/// <summary>The angle at <see cref="AngleVertex"/> from the first to the second point.</summary>
	public partial class DimensionAngular3Pt : Dimension
	{
		public XYZ FirstPoint { get; set; }

		public XYZ SecondPoint { get; set; }

		public XYZ AngleVertex { get; set; }

		public DimensionAngular3Pt() : base(DimensionType.Angular3Point) { }

		public override double Measurement => DimensionAngular2Line.Angle(FirstPoint - AngleVertex, SecondPoint - AngleVertex);

		protected override IEnumerable<XYZ> DefiningPoints() => new[] { FirstPoint, SecondPoint, AngleVertex, DefinitionPoint };
	}

	/// <summary>The x or y distance of a feature from the origin (<see cref="Dimension.DefinitionPoint"/>).</summary>
	public partial class DimensionOrdinate : Dimension
	{
		public XYZ FeatureLocation { get; set; }

		public XYZ LeaderEndpoint { get; set; }

		public DimensionOrdinate() : base(DimensionType.Ordinate) { }

		public override double Measurement => (Flags & DimensionType.OrdinateTypeX) != 0
			? Math.Abs(FeatureLocation.X - DefinitionPoint.X) : Math.Abs(FeatureLocation.Y - DefinitionPoint.Y);

		protected override IEnumerable<XYZ> DefiningPoints() => new[] { FeatureLocation, LeaderEndpoint, DefinitionPoint };
	}

	/// <summary>What kind of dimension this is, with the flags stored beside it.</summary>
	[Flags]
	public enum DimensionType
	{
		Linear = 0,
		Aligned = 1,
		Angular = 2,
		Diameter = 3,
		Radius = 4,
		Angular3Point = 5,
		Ordinate = 6,
		BlockReference = 32,
		OrdinateTypeX = 64,
		TextUserDefinedLocation = 128,
	}
}
