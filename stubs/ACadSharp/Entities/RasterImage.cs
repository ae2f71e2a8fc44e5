// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>
	/// What images and wipeouts share: <see cref="Size"/> pixels placed by the insertion point (the
	/// lower left corner) and the vectors of one pixel along u and v, optionally clipped.
	/// </summary>
	public abstract partial class CadWipeoutBase : Entity
	{
		public XYZ InsertPoint { get; set; }

		/// <summary>One pixel along the image's width.</summary>
		public XYZ UVector { get; set; } = XYZ.AxisX;

		/// <summary>One pixel along the image's height.</summary>
		public XYZ VVector { get; set; } = XYZ.AxisY;

		/// <summary>The size in pixels.</summary>
		public XY Size { get; set; } = new XY(1, 1);

		public ImageDisplayFlags Flags { get; set; } = ImageDisplayFlags.ShowImage;

		public bool ClippingState { get; set; }

		public byte Brightness { get; set; } = 50;

		public byte Contrast { get; set; } = 50;

		public byte Fade { get; set; }

		/// <summary>The clip outline, in pixel coordinates (column, row from the top).</summary>
		public List<XY> ClipBoundaryVertices { get; set; } = new List<XY>();

		/// <summary>The box of the picture's corners, or of the clip outline when clipping is on.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var local = ClippingState && ClipBoundaryVertices.Count >= 2
				? ClipBoundaryVertices
				: new List<XY> { new XY(-0.5, -0.5), new XY(Size.X - 0.5, -0.5), new XY(Size.X - 0.5, Size.Y - 0.5), new XY(-0.5, Size.Y - 0.5) };
			return Geometry.Box(local.Select(p => Image.Frame.ToWorld(this, p)));
		}

		public override CadObject Clone()
		{
			var c = (CadWipeoutBase)base.Clone();
			c.ClipBoundaryVertices = new List<XY>(ClipBoundaryVertices);
			return c;
		}
	}

	/// <summary>A raster picture from an image file.</summary>
	public partial class RasterImage : CadWipeoutBase
	{
		public ImageDefinition Definition { get; set; }

		public RasterImage() { }

		public RasterImage(ImageDefinition definition) { Definition = definition; }

		public override string ObjectName => "IMAGE";

		/// <summary>A new image's definition joins the drawing's image dictionary with it, so it is saved under its own handle.</summary>
		internal override void AssignDocument(CadDocument doc)
		{
			base.AssignDocument(doc);
			if (Definition is { Document: null } d && !doc.ImageDefinitions.ContainsKey(d.Name)) doc.ImageDefinitions.Add(d);
		}
	}

	/// <summary>A blank area that hides what lies under it: an image with no picture, seen through its clip outline.</summary>
	public partial class Wipeout : RasterImage
	{
		public override string ObjectName => "WIPEOUT";
	}

	[Flags]
	public enum ImageDisplayFlags : short
	{
		None = 0,
		ShowImage = 1,
		ShowNotAlignedImage = 2,
		ShowNotAligned = ShowNotAlignedImage,
		UseClippingBoundary = 4,
		TransparencyOn = 8,
	}
}

namespace ACadSharp.Entities.Image
{
	/// <summary>The map from an image's pixel coordinates to the drawing.</summary>
	internal static class Frame
	{
		/// <summary>The drawing point of pixel coordinates p (column, row from the top; whole numbers at pixel centres).</summary>
		public static XYZ ToWorld(CadWipeoutBase image, XY p) =>
			image.InsertPoint + image.UVector * (p.X + 0.5) + image.VVector * (image.Size.Y - p.Y - 0.5);
	}
}
