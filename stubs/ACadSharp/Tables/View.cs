// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Tables
{
	/// <summary>A named view: a window of the drawing seen from a direction.</summary>
	public partial class View : TableEntry
	{
		public XY Center { get; set; }

		public double Height { get; set; } = 1.0;

		public double Width { get; set; } = 1.0;

		public XYZ Direction { get; set; } = XYZ.AxisZ;

		public XYZ Target { get; set; } = XYZ.Zero;

		public double LensLength { get; set; } = 50.0;

		public double TwistAngle { get; set; }

		/// <summary>Perspective and clipping flags of the view.</summary>
		public ViewModeType ViewMode { get; set; }

		public View(string name) : base(name) { }
	}

	/// <summary>The view mode flags (DXF group 71 of a VIEW).</summary>
	[System.Flags]
	public enum ViewModeType
	{
		Off = 0,
		PerspectiveView = 1,
		FrontClipping = 2,
		BackClipping = 4,
		Follow = 8,
		FrontClippingFromZ = 16,
	}
}
