// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A geometric tolerance frame; the text holds its coded contents.</summary>
	public partial class Tolerance : Entity
	{
		public XYZ InsertionPoint { get; set; }

		public XYZ Direction { get; set; } = XYZ.AxisX;

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public DimensionStyle Style { get; set; }

		public string Text { get; set; } = string.Empty;

		public override string ObjectName => "TOLERANCE";

		public override BoundingBox GetBoundingBox() => new BoundingBox(InsertionPoint, InsertionPoint);
	}
}
