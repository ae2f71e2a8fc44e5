// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A single line of text.</summary>
	public partial class TextEntity : Entity
	{
		public string Value { get; set; } = string.Empty;

		/// <summary>The first alignment point: the left end of the base line.</summary>
		public XYZ InsertPoint { get; set; }

		/// <summary>The second alignment point, used unless the text is left aligned on its base line.</summary>
		public XYZ AlignmentPoint { get; set; }

		public double Height { get; set; } = 1.0;

		/// <summary>Radians, counter-clockwise from the x axis.</summary>
		public double Rotation { get; set; }

		public double WidthFactor { get; set; } = 1.0;

		/// <summary>Radians.</summary>
		public double ObliqueAngle { get; set; }

		public TextStyle Style { get; set; } = new TextStyle("Standard");

		public TextHorizontalAlignment HorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;

		public TextVerticalAlignmentType VerticalAlignment { get; set; } = TextVerticalAlignmentType.Baseline;

		public TextMirrorFlag Mirror { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public double Thickness { get; set; }

		public override string ObjectName => "TEXT";

		/// <summary>
		/// The box of the text rectangle, taking each character as wide as it is high times the width
		/// factor, placed by the alignment and turned by the rotation.
		/// </summary>
		public override BoundingBox GetBoundingBox()
		{
			double w = Height * WidthFactor * (Value ?? string.Empty).Length, h = Height;
			bool fitted = HorizontalAlignment == TextHorizontalAlignment.Aligned || HorizontalAlignment == TextHorizontalAlignment.Fit;
			bool byAlignmentPoint = !fitted && (HorizontalAlignment != TextHorizontalAlignment.Left || VerticalAlignment != TextVerticalAlignmentType.Baseline);
			XYZ anchor = byAlignmentPoint ? AlignmentPoint : InsertPoint;
			if (fitted) w = (AlignmentPoint - InsertPoint).GetLength();
			double dx = !byAlignmentPoint ? 0 : HorizontalAlignment switch
			{
				TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle => -w / 2,
				TextHorizontalAlignment.Right => -w,
				_ => 0,
			};
			double dy = !byAlignmentPoint ? 0 : HorizontalAlignment == TextHorizontalAlignment.Middle ? -h / 2 : VerticalAlignment switch
			{
				TextVerticalAlignmentType.Middle => -h / 2,
				TextVerticalAlignmentType.Top => -h,
				_ => 0,
			};
			double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
			var pts = new List<XYZ>();
			foreach (var (x, y) in new[] { (dx, dy), (dx + w, dy), (dx + w, dy + h), (dx, dy + h) })
				pts.Add(Geometry.ToWorld(Normal, new XYZ(anchor.X + x * c - y * s, anchor.Y + x * s + y * c, anchor.Z)));
			return Geometry.Box(pts);
		}
	}

	public enum TextHorizontalAlignment : short
	{
		Left = 0,
		Center = 1,
		Right = 2,
		Aligned = 3,
		Middle = 4,
		Fit = 5,
	}

	public enum TextVerticalAlignmentType : short
	{
		Baseline = 0,
		Bottom = 1,
		Middle = 2,
		Top = 3,
	}

	[Flags]
	public enum TextMirrorFlag : short
	{
		None = 0,
		Backward = 2,
		UpsideDown = 4,
	}
}
