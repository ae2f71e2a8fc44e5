// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Tables
{
	/// <summary>A line type: a repeated pattern of dashes, gaps and dots.</summary>
	public partial class LineType : TableEntry
	{
		public const string ByLayerName = "ByLayer";
		public const string ByBlockName = "ByBlock";
		public const string ContinuousName = "Continuous";

		public static LineType ByLayer => new LineType(ByLayerName);

		public static LineType ByBlock => new LineType(ByBlockName);

		public static LineType Continuous => new LineType(ContinuousName) { Description = "Solid line" };

		/// <summary>One element of the pattern: a dash (length above 0), a gap (below 0) or a dot (0).</summary>
		public class Segment
		{
			public double Length { get; set; }

			public LinetypeShapeFlags Flags { get; set; }

			/// <summary>The same value as <see cref="Flags"/> (the DXF reader and writer use this name).</summary>
			public LinetypeShapeFlags Shapeflag
			{
				get => Flags;
				set => Flags = value;
			}

			public short ShapeNumber { get; set; }

			public XY Offset { get; set; }

			public double Rotation { get; set; }

			public double Scale { get; set; } = 1.0;

			public string Text { get; set; } = string.Empty;

			public TextStyle Style { get; set; }

			public LineType LineType { get; internal set; }

			public Segment Clone()
			{
				var c = (Segment)MemberwiseClone();
				c.LineType = null;
				return c;
			}
		}

		List<Segment> _segments = new List<Segment>();

		public string Description { get; set; } = string.Empty;

		/// <summary>The length of one repeat of the pattern.</summary>
		public double PatternLength => _segments.Sum(s => Math.Abs(s.Length));

		public IEnumerable<Segment> Segments => _segments;

		public bool IsComplex => _segments.Any(s => s.Flags != LinetypeShapeFlags.None);

		public LineType(string name) : base(name) { }

		public void AddSegment(Segment segment)
		{
			if (segment.LineType != null && segment.LineType != this)
				throw new ArgumentException("The segment belongs to another line type.", nameof(segment));
			segment.LineType = this;
			_segments.Add(segment);
		}

		public override CadObject Clone()
		{
			var c = (LineType)base.Clone();
			c._segments = new List<Segment>();
			foreach (var s in _segments) c.AddSegment(s.Clone());
			return c;
		}
	}

	[Flags]
	public enum LinetypeShapeFlags : short
	{
		None = 0,
		RotationIsAbsolute = 1,
		Text = 2,
		Shape = 4,
		UprightText = 8,
	}
}
