// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A window on a layout sheet that shows part of the model.</summary>
	public partial class Viewport : Entity
	{
		/// <summary>The centre on the sheet.</summary>
		public XYZ Center { get; set; }

		public double Width { get; set; }

		public double Height { get; set; }

		short _id;

		/// <summary>The number of the viewport on its layout: its place among the viewports of its block
		/// (1 for the sheet itself); the number set, while no block holds it.</summary>
		public short Id
		{
			get => Owner is BlockRecord b ? (short)(b.Viewports.TakeWhile(v => v != this).Count() + 1) : _id;
			set => _id = value;
		}

		public ViewportStatusFlags Status { get; set; }

		/// <summary>The model point shown at the centre.</summary>
		public XY ViewCenter { get; set; }

		/// <summary>How much of the model shows across the height.</summary>
		public double ViewHeight { get; set; }

		public XYZ ViewDirection { get; set; } = XYZ.AxisZ;

		public XYZ ViewTarget { get; set; }

		/// <summary>Radians.</summary>
		public double TwistAngle { get; set; }

		/// <summary>The entity whose outline clips a non-rectangular viewport.</summary>
		public Entity Boundary { get; set; }

		public List<Layer> FrozenLayers { get; set; } = new List<Layer>();

		public bool UcsPerViewport { get; set; }

		public XYZ UcsOrigin { get; set; }

		public XYZ UcsXAxis { get; set; } = XYZ.AxisX;

		public XYZ UcsYAxis { get; set; } = XYZ.AxisY;

		public override string ObjectName => "VIEWPORT";

		/// <summary>The viewport's rectangle on the sheet.</summary>
		public override BoundingBox GetBoundingBox() => new BoundingBox(
			new XYZ(Center.X - Width / 2, Center.Y - Height / 2, Center.Z), new XYZ(Center.X + Width / 2, Center.Y + Height / 2, Center.Z));

		public override CadObject Clone()
		{
			var c = (Viewport)base.Clone();
			c.FrozenLayers = new List<Layer>(FrozenLayers);
			return c;
		}
	}

	[Flags]
	public enum ViewportStatusFlags
	{
		None = 0,
		PerspectiveMode = 1,
		FrontClipping = 2,
		BackClipping = 4,
		UcsFollow = 8,
		FrontClipNotAtEye = 16,
		UcsIconVisibility = 32,
		UcsIconAtOrigin = 64,
		FastZoom = 128,
		SnapMode = 256,
		GridMode = 512,
		IsometricSnapStyle = 1024,
		HidePlotMode = 2048,
		KIsoPairTop = 4096,
		KIsoPairRight = 8192,
		ViewportZoomLocking = 16384,
		CurrentlyAlwaysEnabled = 32768,
		NonRectangularClipping = 65536,
		TurnViewportOff = 131072,
		ViewportOff = TurnViewportOff,
		NoGridLimits = 262144,
		AdaptiveGridDisplay = 524288,
		SubdivisionGridBelowSpacing = 1048576,
		GridFollowsWorkplane = 2097152,
	}
}
