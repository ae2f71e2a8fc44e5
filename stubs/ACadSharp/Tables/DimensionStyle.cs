// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Types.Units;

namespace ACadSharp.Tables
{
	/// <summary>Which zeros a measurement drops (DIMZIN); the 4 and 8 bits act on decimals.</summary>
	[Flags]
	public enum ZeroHandling : byte
	{
		SuppressZeroFeetAndInches = 0,
		ShowZeroFeetAndInches = 1,
		ShowZeroFeetSuppressZeroInches = 2,
		SuppressZeroFeetShowZeroInches = 3,
		SuppressDecimalLeadingZeroes = 4,
		SuppressDecimalTrailingZeroes = 8,
		LeadingZeros = SuppressDecimalLeadingZeroes,
		TrailingZeros = SuppressDecimalTrailingZeroes,
	}

	/// <summary>What follows text that is moved (DIMTMOVE).</summary>
	public enum TextMovement : byte
	{
		MoveLineWithText = 0,
		AddLeaderWhenTextMoved = 1,
		FreeTextPosition = 2,
		FreeMove = FreeTextPosition,
	}

	/// <summary>What moves out of the extension lines when both don't fit (DIMATFIT).</summary>
	public enum TextArrowFitType : byte
	{
		Both = 0,
		ArrowsFirst = 1,
		TextFirst = 2,
		BestFit = 3,
	}

	/// <summary>Horizontal place of dimension text (DIMJUST).</summary>
	public enum DimensionTextHorizontalAlignment : byte
	{
		Centered = 0,
		OverFirstExtLine = 1,
		OverSecondExtLine = 2,
		OverFirstExtLineRotated = 3,
		OverSecondExtLineRotated = 4,
	}

	/// <summary>Vertical place of dimension text against the dimension line (DIMTAD).</summary>
	public enum DimensionTextVerticalAlignment : byte
	{
		Centered = 0,
		Above = 1,
		Outside = 2,
		JIS = 3,
		Below = 4,
	}

	/// <summary>A dimension style: the sizes, colours, units and text placing of dimensions.</summary>
	public partial class DimensionStyle : TableEntry
	{
		public const string DefaultName = "Standard";

		public DimensionStyle(string name) : base(name) { }

		public string PostFix { get; set; } = string.Empty;
		public string AlternateDimensioningSuffix { get; set; } = string.Empty;
		public double ScaleFactor { get; set; } = 1.0;
		public double ArrowSize { get; set; } = 0.18;
		public double ExtensionLineOffset { get; set; } = 0.0625;
		public double DimensionLineIncrement { get; set; } = 0.38;
		public double ExtensionLineExtension { get; set; } = 0.18;
		public double Rounding { get; set; }
		public double DimensionLineExtension { get; set; }
		public double PlusTolerance { get; set; }
		public double MinusTolerance { get; set; }
		public double FixedExtensionLineLength { get; set; } = 1.0;
		public bool IsExtensionLineLengthFixed { get; set; }
		public bool GenerateTolerances { get; set; }
		public bool LimitsGeneration { get; set; }
		public bool TextInsideHorizontal { get; set; } = true;
		public bool TextOutsideHorizontal { get; set; } = true;
		public bool SuppressFirstExtensionLine { get; set; }
		public bool SuppressSecondExtensionLine { get; set; }
		public bool SuppressFirstDimensionLine { get; set; }
		public bool SuppressSecondDimensionLine { get; set; }
		public bool SuppressOutsideExtensions { get; set; }
		public bool TextInsideExtensions { get; set; }
		public bool TextOutsideExtensions { get; set; }
		public bool CursorUpdate { get; set; }
		public bool AlternateUnitDimensioning { get; set; }
		public bool SeparateArrowBlocks { get; set; }
		public double TextHeight { get; set; } = 0.18;
		public double CenterMarkSize { get; set; } = 0.09;
		public double TickSize { get; set; }
		public double AlternateUnitScaleFactor { get; set; } = 25.4;
		public double AlternateUnitRounding { get; set; }
		public double LinearScaleFactor { get; set; } = 1.0;
		public double DimensionLineGap { get; set; } = 0.09;
		public double ToleranceScaleFactor { get; set; } = 1.0;
		public short DecimalPlaces { get; set; } = 4;
		public short AlternateUnitDecimalPlaces { get; set; } = 2;
		public short ToleranceDecimalPlaces { get; set; } = 4;
		public short AngularDecimalPlaces { get; set; }
		public char DecimalSeparator { get; set; } = '.';
		public ZeroHandling ZeroHandling { get; set; }
		public TextMovement TextMovement { get; set; }
		public TextArrowFitType DimensionTextArrowFit { get; set; } = TextArrowFitType.BestFit;
		public DimensionTextHorizontalAlignment TextHorizontalAlignment { get; set; }
		public DimensionTextVerticalAlignment TextVerticalAlignment { get; set; }
		public LinearUnitFormat LinearUnitFormat { get; set; } = LinearUnitFormat.Decimal;
		public AngularUnitFormat AngularUnit { get; set; }
		public Color DimensionLineColor { get; set; } = Color.ByBlock;
		public Color ExtensionLineColor { get; set; } = Color.ByBlock;
		public Color TextColor { get; set; } = Color.ByBlock;
		public LineWeightType DimensionLineWeight { get; set; } = LineWeightType.ByBlock;
		public LineWeightType ExtensionLineWeight { get; set; } = LineWeightType.ByBlock;

		/// <summary>The text style of the dimension text.</summary>
		public TextStyle Style { get; set; }

		/// <summary>The arrow head block (DIMBLK); null is the closed filled arrow.</summary>
		public BlockRecord ArrowBlock { get; set; }

		public BlockRecord DimArrow1 { get; set; }

		public BlockRecord DimArrow2 { get; set; }

		public BlockRecord LeaderArrow { get; set; }

		/// <summary>The line types of the dimension line and of the two extension lines.</summary>
		public LineType LineType { get; set; }

		public LineType LineTypeExt1 { get; set; }

		public LineType LineTypeExt2 { get; set; }
	}
}
