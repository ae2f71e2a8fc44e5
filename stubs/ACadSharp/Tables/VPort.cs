// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Tables
{
	/// <summary>Where the UCS icon shows (UCSICON): bit 1 on, bit 2 at the UCS origin.</summary>
	[Flags]
	public enum UscIconType : short
	{
		OffInAllViewports = 0,
		OnLowerLeft = 1,
		OffAtOrigin = 2,
		OnAtOrigin = 3,
	}

	/// <summary>A tiled viewport of model space (the one named *Active is the current view).</summary>
	public partial class VPort : TableEntry
	{
		public const string DefaultName = "*Active";

		public XY BottomLeft { get; set; } = XY.Zero;

		public XY TopRight { get; set; } = new XY(1, 1);

		public XY Center { get; set; } = XY.Zero;

		public XY SnapBasePoint { get; set; } = XY.Zero;

		public XY SnapSpacing { get; set; } = new XY(10, 10);

		public XY GridSpacing { get; set; } = new XY(10, 10);

		public XYZ Direction { get; set; } = XYZ.AxisZ;

		public XYZ Target { get; set; } = XYZ.Zero;

		/// <summary>Height of the view; a new view starts at 10 about the origin, the view taken as never set.</summary>
		public double ViewHeight { get; set; } = 10.0;

		/// <summary>Width over height of the view.</summary>
		public double AspectRatio { get; set; } = 1.0;

		public double LensLength { get; set; } = 50.0;

		public double SnapRotation { get; set; }

		public double TwistAngle { get; set; }

		public bool ShowGrid { get; set; }

		public bool SnapOn { get; set; }

		public bool IsometricSnap { get; set; }

		/// <summary>The isometric plane: 0 left, 1 top, 2 right.</summary>
		public short SnapIsoPair { get; set; }

		public short MinorGridLinesPerMajorGridLine { get; set; } = 5;

		public UscIconType UcsIconDisplay { get; set; } = UscIconType.OnLowerLeft;

		public XYZ Origin { get; set; } = XYZ.Zero;

		public XYZ XAxis { get; set; } = XYZ.AxisX;

		public XYZ YAxis { get; set; } = XYZ.AxisY;

		public double Elevation { get; set; }

		/// <summary>The named UCS the view uses, or null for the world or an unnamed one.</summary>
		public UCS NamedUcs { get; set; }

		public VPort(string name) : base(name) { }
	}
}
