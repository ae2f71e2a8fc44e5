// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A leader: a path of vertices from an arrow to its annotation.</summary>
	public partial class Leader : Entity
	{
		public List<XYZ> Vertices { get; set; } = new List<XYZ>();

		public DimensionStyle Style { get; set; }

		public bool ArrowHeadEnabled { get; set; } = true;

		public LeaderPathType PathType { get; set; } = LeaderPathType.StraightLineSegments;

		public LeaderCreationType CreationType { get; set; } = LeaderCreationType.CreatedWithoutAnnotation;

		public double TextHeight { get; set; }

		public double TextWidth { get; set; }

		/// <summary>The text, tolerance or block the leader points out (group 340).</summary>
		public Entity AssociatedAnnotation { get; internal set; }

		public XYZ HorizontalDirection { get; set; } = XYZ.AxisX;

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public override string ObjectName => "LEADER";

		public override BoundingBox GetBoundingBox() => Geometry.Box(Vertices);

		public override CadObject Clone()
		{
			var c = (Leader)base.Clone();
			c.Vertices = new List<XYZ>(Vertices);
			return c;
		}
	}

	public enum LeaderPathType : short
	{
		StraightLineSegments = 0,
		Spline = 1,
	}

	public enum LeaderCreationType : short
	{
		CreatedWithTextAnnotation = 0,
		CreatedWithToleranceAnnotation = 1,
		CreatedWithBlockReferenceAnnotation = 2,
		CreatedWithoutAnnotation = 3,
	}
}
