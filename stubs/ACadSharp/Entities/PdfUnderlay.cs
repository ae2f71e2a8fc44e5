// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A page of a PDF file shown under the drawing.</summary>
	public partial class PdfUnderlay : Entity
	{
		public PdfUnderlayDefinition Definition { get; set; }

		public XYZ InsertPoint { get; set; }

		public double XScale { get; set; } = 1.0;

		public double YScale { get; set; } = 1.0;

		public double ZScale { get; set; } = 1.0;

		/// <summary>Radians.</summary>
		public double Rotation { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public UnderlayDisplayFlags Flags { get; set; } = UnderlayDisplayFlags.ShowUnderlay;

		public byte Contrast { get; set; } = 100;

		public byte Fade { get; set; }

		/// <summary>The clip outline, in the underlay's own units.</summary>
		public List<XY> ClipBoundaryVertices { get; set; } = new List<XY>();

		public PdfUnderlay() { }

		public PdfUnderlay(PdfUnderlayDefinition definition) { Definition = definition; }

		public override string ObjectName => "PDFUNDERLAY";

		/// <summary>The box of the clip outline, scaled and turned, or of the insertion point when there is none.</summary>
		public override BoundingBox GetBoundingBox()
		{
			if (ClipBoundaryVertices.Count == 0) return new BoundingBox(InsertPoint, InsertPoint);
			double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
			return Geometry.Box(ClipBoundaryVertices.Select(p => Geometry.ToWorld(Normal,
				new XYZ(InsertPoint.X + p.X * XScale * c - p.Y * YScale * s, InsertPoint.Y + p.X * XScale * s + p.Y * YScale * c, InsertPoint.Z))));
		}

		public override CadObject Clone()
		{
			var c = (PdfUnderlay)base.Clone();
			c.ClipBoundaryVertices = new List<XY>(ClipBoundaryVertices);
			return c;
		}
	}

	[Flags]
	public enum UnderlayDisplayFlags : byte
	{
		None = 0,
		ClippingOn = 1,
		ShowUnderlay = 2,
		Monochrome = 4,
		AdjustForBackground = 8,
		ClipInsideMode = 16,
	}
}
