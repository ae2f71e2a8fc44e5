// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A three- or four-sided face in space.</summary>
	public partial class Face3D : Entity
	{
		public XYZ FirstCorner { get; set; }

		public XYZ SecondCorner { get; set; }

		public XYZ ThirdCorner { get; set; }

		public XYZ FourthCorner { get; set; }

		/// <summary>Which edges are hidden (bit 1 the first edge … bit 8 the fourth).</summary>
		public InvisibleEdgeFlags Flags { get; set; }

		public override string ObjectName => "3DFACE";

		public override BoundingBox GetBoundingBox() => Geometry.Box(new[] { FirstCorner, SecondCorner, ThirdCorner, FourthCorner });
	}

	[Flags]
	public enum InvisibleEdgeFlags
	{
		None = 0,
		First = 1,
		Second = 2,
		Third = 4,
		Fourth = 8,
	}
}
