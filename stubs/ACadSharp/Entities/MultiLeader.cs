// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>
	/// A multileader: leader lines to a text or block content. The geometry is kept in
	/// <see cref="ContextData"/>; the entity holds the properties that override the style.
	/// </summary>
	public partial class MultiLeader : Entity
	{
		public MultiLeaderStyle Style { get; set; }

		public MultiLeaderObjectContextData ContextData { get; set; } = new MultiLeaderObjectContextData();

		public LeaderContentType ContentType { get; set; } = LeaderContentType.MText;

		public MultiLeaderPropertyOverrideFlags PropertyOverrideFlags { get; set; }

		public MultiLeaderPathType PathType { get; set; } = MultiLeaderPathType.StraightLineSegments;

		public Color LineColor { get; set; } = Color.ByBlock;

		public LineWeightType LeaderLineWeight { get; set; } = LineWeightType.ByBlock;

		public bool EnableLanding { get; set; } = true;

		public bool EnableDogleg { get; set; } = true;

		public double LandingDistance { get; set; }

		public double ArrowheadSize { get; set; }

		public TextStyle TextStyle { get; set; }

		public TextAttachmentType TextLeftAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;

		public TextAttachmentType TextRightAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;

		public TextAttachmentDirectionType TextAttachmentDirection { get; set; } = TextAttachmentDirectionType.Horizontal;

		public TextAttachmentPointType TextAttachmentPoint { get; set; } = TextAttachmentPointType.Left;

		public TextAlignmentType TextAlignment { get; set; } = TextAlignmentType.Left;

		public Color TextColor { get; set; } = Color.ByBlock;

		public double ScaleFactor { get; set; } = 1.0;

		public bool EnableAnnotationScale { get; set; }

		/// <summary>The values of the attributes of the content block.</summary>
		public List<BlockAttribute> BlockAttributes { get; set; } = new List<BlockAttribute>();

		public override string ObjectName => "MULTILEADER";

		/// <summary>The box of the leader lines, the landing points and the content location.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var pts = new List<XYZ>();
			var cd = ContextData;
			if (cd != null)
			{
				foreach (var root in cd.LeaderRoots)
				{
					pts.Add(root.ConnectionPoint);
					foreach (var line in root.Lines) pts.AddRange(line.Points);
				}
				if (cd.HasTextContents) pts.Add(cd.TextLocation);
				if (cd.HasContentsBlock) pts.Add(cd.BlockContentLocation);
			}
			return Geometry.Box(pts);
		}

		public override CadObject Clone()
		{
			var c = (MultiLeader)base.Clone();
			if (ContextData != null)
			{
				c.ContextData = (MultiLeaderObjectContextData)ContextData.Clone();
			}
			c.BlockAttributes = BlockAttributes.Select(a => new BlockAttribute { AttributeDefinition = a.AttributeDefinition, Text = a.Text }).ToList();
			return c;
		}

		/// <summary>The value of one attribute of the content block.</summary>
		public partial class BlockAttribute
		{
			public AttributeDefinition AttributeDefinition { get; set; }

			public string Text { get; set; }
		}
	}
}

namespace ACadSharp.Objects
{
	/// <summary>The geometry of a multileader at one annotation scale: its content and leader roots.</summary>
	public partial class MultiLeaderObjectContextData : AnnotScaleObjectContextData
	{
		public List<LeaderRoot> LeaderRoots { get; set; } = new List<LeaderRoot>();

		public double ScaleFactor { get; set; } = 1.0;

		public XYZ ContentBasePoint { get; set; }

		public XYZ BasePoint { get; set; }

		public XYZ BaseDirection { get; set; } = XYZ.AxisX;

		public XYZ BaseVertical { get; set; } = XYZ.AxisY;

		public double ArrowheadSize { get; set; }

		public double LandingGap { get; set; }

		public bool HasTextContents { get; set; }

		public string TextLabel { get; set; } = string.Empty;

		public XYZ TextNormal { get; set; } = XYZ.AxisZ;

		public TextStyle TextStyle { get; set; }

		public XYZ TextLocation { get; set; }

		public XYZ Direction { get; set; } = XYZ.AxisX;

		/// <summary>Radians.</summary>
		public double TextRotation { get; set; }

		public double TextHeight { get; set; }

		public double BoundaryWidth { get; set; }

		public double BoundaryHeight { get; set; }

		public double LineSpacingFactor { get; set; } = 1.0;

		public Color TextColor { get; set; } = Color.ByBlock;

		public TextAttachmentPointType TextAttachmentPoint { get; set; } = TextAttachmentPointType.Left;

		public TextAlignmentType TextAlignment { get; set; } = TextAlignmentType.Left;

		public TextAttachmentType TextLeftAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;

		public TextAttachmentType TextRightAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;

		public double ColumnWidth { get; set; }

		public double ColumnGutter { get; set; }

		/// <summary>The column heights of a text in columns; kept as one list per context.</summary>
		public List<double> ColumnSizes => _columnSizes;

		private List<double> _columnSizes = new List<double>();

		public bool HasContentsBlock { get; set; }

		public BlockRecord BlockContent { get; set; }

		public XYZ BlockContentLocation { get; set; }

		public XYZ BlockContentScale { get; set; } = new XYZ(1, 1, 1);

		/// <summary>Radians.</summary>
		public double BlockContentRotation { get; set; }

		/// <summary>The map of the content block into the drawing.</summary>
		public Matrix4 TransformationMatrix { get; set; } = new Matrix4(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

		/// <summary>A copy with its own leader roots and column sizes.</summary>
		public override CadObject Clone()
		{
			var c = (MultiLeaderObjectContextData)base.Clone();
			c.LeaderRoots = LeaderRoots.Select(r => (LeaderRoot)r.Clone()).ToList();
			c._columnSizes = new List<double>(_columnSizes);
			return c;
		}

		/// <summary>Where leader lines meet the content: the landing point, its direction and the lines.</summary>
		public partial class LeaderRoot
		{
			public XYZ ConnectionPoint { get; set; }

			public XYZ Direction { get; set; } = XYZ.AxisX;

			public double LandingDistance { get; set; }

			public bool ContentValid { get; set; }

			public int LeaderIndex { get; set; }

			public TextAttachmentDirectionType TextAttachmentDirection { get; set; } = TextAttachmentDirectionType.Horizontal;

			public List<LeaderLine> Lines { get; set; } = new List<LeaderLine>();

			public List<StartEndPointPair> BreakStartEndPointsPairs { get; set; } = new List<StartEndPointPair>();

			/// <summary>A copy with copies of its lines and break pairs.</summary>
			public object Clone()
			{
				var c = (LeaderRoot)MemberwiseClone();
				c.Lines = Lines.Select(l => l.Clone()).ToList();
				c.BreakStartEndPointsPairs = new List<StartEndPointPair>(BreakStartEndPointsPairs);
				return c;
			}
		}

		/// <summary>One leader line: its points from the arrow towards the landing.</summary>
		public partial class LeaderLine
		{
			public List<XYZ> Points { get; set; } = new List<XYZ>();

			public int Index { get; set; }

			public MultiLeaderPathType PathType { get; set; } = MultiLeaderPathType.StraightLineSegments;

			public Color LineColor { get; set; } = Color.ByBlock;

			public LineType LineType { get; set; }

			public LineWeightType LineWeight { get; set; } = LineWeightType.ByBlock;

			public BlockRecord Arrowhead { get; set; }

			public double ArrowheadSize { get; set; }

			public List<StartEndPointPair> StartEndPoints { get; set; } = new List<StartEndPointPair>();

			public LeaderLine Clone()
			{
				var c = (LeaderLine)MemberwiseClone();
				c.Points = new List<XYZ>(Points);
				c.StartEndPoints = new List<StartEndPointPair>(StartEndPoints);
				return c;
			}
		}

		/// <summary>The start and end of a break in a leader line.</summary>
		public readonly partial struct StartEndPointPair
		{
			public XYZ StartPoint { get; }

			public XYZ EndPoint { get; }

			public StartEndPointPair(XYZ startPoint, XYZ endPoint)
			{
				StartPoint = startPoint;
				EndPoint = endPoint;
			}
		}
	}

	/// <summary>What a multileader points to.</summary>
	public enum LeaderContentType : short
	{
		None = 0,
		Block = 1,
		MText = 2,
		Tolerance = 3,
	}

	/// <summary>Which properties of a multileader override its style.</summary>
	[Flags]
	public enum MultiLeaderPropertyOverrideFlags
	{
		None = 0,
	}

	public enum TextAttachmentType : short
	{
		TopOfTopLine = 0,
		MiddleOfTopLine = 1,
		MiddleOfText = 2,
		MiddleOfBottomLine = 3,
		BottomOfBottomLine = 4,
	}

	public enum TextAttachmentDirectionType : short
	{
		Horizontal = 0,
		Vertical = 1,
	}

	public enum TextAttachmentPointType : short
	{
		Left = 1,
		Center = 2,
		Right = 3,
	}

	public enum TextAlignmentType : short
	{
		Left = 0,
		Center = 1,
		Right = 2,
	}
}

namespace ACadSharp
{
	/// <summary>How leader lines are drawn.</summary>
	public enum MultiLeaderPathType : short
	{
		Invisible = 0,
		StraightLineSegments = 1,
		Spline = 2,
	}
}
