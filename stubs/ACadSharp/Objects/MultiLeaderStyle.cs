// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.Objects
{
	/// <summary>A multileader style: the arrow, landing and text of multileaders.</summary>
	public partial class MultiLeaderStyle : NonGraphicalObject
	{
		public const string DefaultName = "Standard";

		public string Description { get; set; } = string.Empty;
		public LeaderContentType ContentType { get; set; } = LeaderContentType.MText;
		public MultiLeaderPathType PathType { get; set; } = MultiLeaderPathType.StraightLineSegments;
		public Color LineColor { get; set; } = Color.ByBlock;
		public LineType LeaderLineType { get; set; }
		public LineWeightType LeaderLineWeight { get; set; } = LineWeightType.ByBlock;
		public bool EnableLanding { get; set; } = true;
		public bool EnableDogleg { get; set; } = true;
		public double LandingGap { get; set; } = 2.0;
		public double LandingDistance { get; set; } = 8.0;
		public BlockRecord Arrowhead { get; set; }
		public double ArrowheadSize { get; set; } = 4.0;
		public string DefaultTextContents { get; set; } = string.Empty;
		public TextStyle TextStyle { get; set; }
		public TextAttachmentType TextLeftAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;
		public TextAttachmentType TextRightAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;
		public TextAttachmentDirectionType TextAttachmentDirection { get; set; } = TextAttachmentDirectionType.Horizontal;
		public Color TextColor { get; set; } = Color.ByBlock;
		public double TextHeight { get; set; } = 4.0;
		public bool TextFrame { get; set; }
		public double ScaleFactor { get; set; } = 1.0;
		public bool IsAnnotative { get; set; }
		public double BreakGapSize { get; set; } = 3.75;
		public BlockRecord BlockContent { get; set; }
		public Color BlockContentColor { get; set; } = Color.ByBlock;
		public int MaxLeaderSegmentsPoints { get; set; } = 2;

		public MultiLeaderStyle() { }

		public MultiLeaderStyle(string name) : base(name) { }
	}
}
