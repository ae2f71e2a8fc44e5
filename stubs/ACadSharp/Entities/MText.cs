// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;
using CSMath;
using System.Text;

namespace ACadSharp.Entities
{
	/// <summary>Paragraph text with inline format codes, placed by an attachment point.</summary>
	public partial class MText : Entity
	{
		/// <summary>The text with its format codes (\P paragraph, {\H…;} …).</summary>
		public string Value { get; set; } = string.Empty;

		public XYZ InsertPoint { get; set; }

		/// <summary>The direction of the x axis of the text.</summary>
		public XYZ AlignmentPoint { get; set; } = XYZ.AxisX;

		/// <summary>Radians; the angle of <see cref="AlignmentPoint"/>.</summary>
		public double Rotation
		{
			get => Math.Atan2(AlignmentPoint.Y, AlignmentPoint.X);
			set => AlignmentPoint = new XYZ(Math.Cos(value), Math.Sin(value), 0);
		}

		public double Height { get; set; } = 1.0;

		/// <summary>The width of the text box; 0 lets the lines run on.</summary>
		public double RectangleWidth { get; set; }

		public double RectangleHeight { get; set; }

		public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;

		public DrawingDirectionType DrawingDirection { get; set; } = DrawingDirectionType.LeftToRight;

		public LineSpacingStyleType LineSpacingStyle { get; set; } = LineSpacingStyleType.AtLeast;

		/// <summary>The line spacing as a factor of the standard spacing.</summary>
		public double LineSpacing { get; set; } = 1.0;

		public double LineSpacingFactor { get => LineSpacing; set => LineSpacing = value; }

		public TextStyle Style { get; set; } = new TextStyle("Standard");

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public BackgroundFillFlags BackgroundFillFlags { get; set; }

		/// <summary>How far the background fill reaches beyond the text, as a factor of the height.</summary>
		public double BackgroundScale { get; set; } = 1.5;

		public TextColumn ColumnData { get; set; } = new TextColumn();

		public override string ObjectName => "MTEXT";

		/// <summary>The text without format codes, paragraphs as new lines.</summary>
		public string PlainText => Plain(Value);

		/// <summary>The box of the text lines (each character as wide as high), placed by the attachment point.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var lines = PlainText.Split('\n');
			double w = RectangleWidth > 0 ? RectangleWidth : lines.Max(l => l.Length) * Height;
			double h = Math.Max(RectangleHeight, Height + (lines.Length - 1) * Height * 5.0 / 3.0 * LineSpacing);
			int a = (int)AttachmentPoint - 1;
			double dx = -(a % 3) * w / 2, dy = (a / 3) * h / 2;
			double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
			var pts = new List<XYZ>();
			foreach (var (x, y) in new[] { (dx, dy), (dx + w, dy), (dx + w, dy - h), (dx, dy - h) })
				pts.Add(Geometry.ToWorld(Normal, new XYZ(InsertPoint.X + x * c - y * s, InsertPoint.Y + x * s + y * c, InsertPoint.Z)));
			return Geometry.Box(pts);
		}

		/// <summary>Removes the format codes of an MText value.</summary>
		internal static string Plain(string value)
		{
			var sb = new StringBuilder();
			string v = value ?? string.Empty;
			for (int i = 0; i < v.Length; i++)
			{
				char ch = v[i];
				if (ch == '{' || ch == '}') continue;
				if (ch != '\\' || i + 1 >= v.Length) { sb.Append(ch); continue; }
				char code = v[++i];
				switch (code)
				{
					case 'P': case 'X': sb.Append('\n'); break;                      // paragraph, line break
					case '~': sb.Append('\u00A0'); break;                           // no-break space
					case '\\': case '{': case '}': sb.Append(code); break;          // escaped \ { }
					case 'S':                                                      // stacked: \Sup^down;
					{
						int end = v.IndexOf(';', i);
						if (end < 0) end = v.Length;
						sb.Append(v, i + 1, end - i - 1);
						i = end;
						break;
					}
					case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;  // underline, overline, strike
					default:
					{
						int end = v.IndexOf(';', i);                          // \f…; \H…; \C…; \A…; \Q…; \W…; \T…; \p…;
						i = end < 0 ? v.Length : end;
						break;
					}
				}
			}
			return sb.ToString();
		}
	}

	/// <summary>The column layout of an MText.</summary>
	public partial class TextColumn
	{
		public ColumnType ColumnType { get; set; } = ColumnType.NoColumns;
	}

	public enum ColumnType : short
	{
		NoColumns = 0,
		StaticColumns = 1,
		DynamicColumns = 2,
	}

	public enum AttachmentPointType : short
	{
		TopLeft = 1,
		TopCenter = 2,
		TopRight = 3,
		MiddleLeft = 4,
		MiddleCenter = 5,
		MiddleRight = 6,
		BottomLeft = 7,
		BottomCenter = 8,
		BottomRight = 9,
	}

	public enum DrawingDirectionType : short
	{
		LeftToRight = 1,
		TopToBottom = 3,
		ByStyle = 5,
	}

	public enum LineSpacingStyleType : short
	{
		AtLeast = 1,
		Exact = 2,
	}

	[Flags]
	public enum BackgroundFillFlags : byte
	{
		None = 0,
		UseBackgroundFillColor = 1,
		UseDrawingWindowColor = 2,
		TextFrame = 16,
	}
}
