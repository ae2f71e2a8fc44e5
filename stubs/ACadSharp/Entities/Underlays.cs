// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A DWF sheet shown under the drawing; the program tells it apart by its type only.</summary>
	public partial class DwfUnderlay : Entity
	{
		public XYZ InsertPoint { get; set; }

		public override string ObjectName => "DWFUNDERLAY";

		public override BoundingBox GetBoundingBox() => new BoundingBox(InsertPoint, InsertPoint);
	}

	/// <summary>A DGN design file shown under the drawing; the program tells it apart by its type only.</summary>
	public partial class DgnUnderlay : Entity
	{
		public XYZ InsertPoint { get; set; }

		public override string ObjectName => "DGNUNDERLAY";

		public override BoundingBox GetBoundingBox() => new BoundingBox(InsertPoint, InsertPoint);
	}
}
