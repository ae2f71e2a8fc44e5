// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Tables
{
	/// <summary>A named user coordinate system: an origin and two axes.</summary>
	public partial class UCS : TableEntry
	{
		public XYZ Origin { get; set; } = XYZ.Zero;

		public XYZ XAxis { get; set; } = XYZ.AxisX;

		public XYZ YAxis { get; set; } = XYZ.AxisY;

		public double Elevation { get; set; }

		public UCS(string name) : base(name) { }
	}
}
