// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Objects
{
	/// <summary>The unit of an image's resolution.</summary>
	public enum ResolutionUnit : byte
	{
		None = 0,
		Centimeters = 2,
		Inches = 5,
	}

	/// <summary>A raster image file that image entities show.</summary>
	public partial class ImageDefinition : NonGraphicalObject
	{
		public string FileName { get; set; } = string.Empty;

		/// <summary>The size in pixels.</summary>
		public XY Size { get; set; }

		/// <summary>The size of one pixel in drawing units.</summary>
		public XY DefaultSize { get; set; } = new XY(1, 1);

		public bool IsLoaded { get; set; } = true;

		public ResolutionUnit Units { get; set; }

		public ImageDefinition() { }

		public ImageDefinition(string name) : base(name) { }
	}

	/// <summary>A page of a PDF file that underlay entities show.</summary>
	public partial class PdfUnderlayDefinition : NonGraphicalObject
	{
		public string File { get; set; } = string.Empty;

		/// <summary>The page, as its number or label.</summary>
		public string Page { get; set; } = "1";

		public PdfUnderlayDefinition() { }
	}

	/// <summary>The drawing's raster image settings (IMAGEFRAME, quality, units).</summary>
	public partial class RasterVariables : NonGraphicalObject
	{
		/// <summary>IMAGEFRAME: 0 hidden, 1 shown and plotted, 2 shown but not plotted.</summary>
		public short DisplayFrame { get; set; } = 1;

		public bool IsDisplayFrameShown
		{
			get => DisplayFrame != 0;
			set => DisplayFrame = (short)(value ? 1 : 0);
		}

		public bool IsHighQualityDisplay { get; set; } = true;

		public short Units { get; set; }
	}

	/// <summary>The drawing's wipeout settings (whether wipeout frames show).</summary>
	public partial class WipeoutVariables : NonGraphicalObject
	{
		public bool DisplayImageFrame { get; set; }
	}

	/// <summary>A named variable of the drawing kept in its variable dictionary.</summary>
	public partial class DictionaryVariable : NonGraphicalObject
	{
		public string Value { get; set; }

		public short ObjectSchemaNumber { get; set; }

		public DictionaryVariable() { }

		public DictionaryVariable(string name, string value) : base(name) { Value = value; }
	}
}
