// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;

namespace ACadSharp.Tables
{
	/// <summary>A text style: the font and the default height, width factor and slant of text.</summary>
	public partial class TextStyle : TableEntry
	{
		public const string DefaultName = "Standard";

		/// <summary>The font file (an .shx or a TrueType file name).</summary>
		public string Filename { get; set; } = "txt";

		public string BigFontFilename { get; set; } = string.Empty;

		/// <summary>The fixed height; 0 lets each text choose its own.</summary>
		public double Height { get; set; }

		/// <summary>The width factor.</summary>
		public double Width { get; set; } = 1.0;

		/// <summary>The slant, in radians.</summary>
		public double ObliqueAngle { get; set; }

		public TextMirrorFlag MirrorFlag { get; set; }

		/// <summary>The height last used with the style.</summary>
		public double LastHeight { get; set; } = 2.5;

		/// <summary>Whether the entry names a shape file rather than a text font (flag bit 1).</summary>
		public bool IsShapeFile
		{
			get => ((short)Flags & 1) != 0;
			set => Flags = (StandardFlags)(value ? (short)Flags | 1 : (short)Flags & ~1);
		}

		public TextStyle(string name) : base(name) { }
	}
}
