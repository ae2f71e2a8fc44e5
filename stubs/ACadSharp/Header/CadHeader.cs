// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Attributes;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.Header
{
	/// <summary>How line type scales apply in paper space ($PSLTSCALE).</summary>
	public enum SpaceLineTypeScaling : short
	{
		Normal = 0,
		Viewport = 1,
	}

	/// <summary>Which attributes show ($ATTMODE).</summary>
	public enum AttributeVisibilityMode : short
	{
		None = 0,
		Normal = 1,
		All = 2,
	}

	/// <summary>
	/// The drawing's header variables. The current layer, line type and styles are kept by name;
	/// the object properties look them up in the document.
	/// </summary>
	public class CadHeader
	{
		readonly CadDocument _document;

		/// <summary>The dimension variables set apart from the current style (the program reads this field by reflection).</summary>
		DimensionStyle _dimensionStyleOverrides;

		public CadHeader(CadDocument document) { _document = document; }

		/// <summary>
		/// Only the header variables listed here exist in this stub, whereas the ACadSharp header
		/// carries many more, such as $ANGBASE, $ORTHOMODE and $MIRRTEXT; any variable not listed
		/// has no property to read or set.
		/// </summary>
		[CadSystemVariable("$ACADVER")] public ACadVersion Version { get; set; } = ACadVersion.AC1032;
		[CadSystemVariable("$HANDSEED")]
		public ulong HandleSeed { get => _document.HandleSeed; set => _document.HandleSeed = value; }
		[CadSystemVariable("$FINGERPRINTGUID")] public string FingerPrintGuid { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
		[CadSystemVariable("$TDCREATE")] public DateTime CreateDateTime { get; set; } = DateTime.Now;
		[CadSystemVariable("$TDUPDATE")] public DateTime UpdateDateTime { get; set; } = DateTime.Now;
		[CadSystemVariable("$TDINDWG")] public TimeSpan TotalEditingTime { get; set; }

		[CadSystemVariable("$INSUNITS")] public UnitsType InsUnits { get; set; } = UnitsType.Millimeters;
		[CadSystemVariable("$LUNITS")] public LinearUnitFormat LinearUnitFormat { get; set; } = LinearUnitFormat.Decimal;
		[CadSystemVariable("$LUPREC")] public short LinearUnitPrecision { get; set; } = 4;
		[CadSystemVariable("$AUNITS")] public AngularUnitFormat AngularUnit { get; set; } = AngularUnitFormat.DecimalDegrees;
		[CadSystemVariable("$AUPREC")] public short AngularUnitPrecision { get; set; }

		[CadSystemVariable("$INSBASE")] public XYZ ModelSpaceInsertionBase { get; set; }
		[CadSystemVariable("$EXTMIN")] public XYZ ModelSpaceExtMin { get; set; }
		[CadSystemVariable("$EXTMAX")] public XYZ ModelSpaceExtMax { get; set; }
		[CadSystemVariable("$LIMMIN")] public XY ModelSpaceLimitsMin { get; set; }
		[CadSystemVariable("$LIMMAX")] public XY ModelSpaceLimitsMax { get; set; } = new XY(420, 297);
		[CadSystemVariable("$LIMCHECK")] public bool LimitCheckingOn { get; set; }

		[CadSystemVariable("$UCSNAME")] public string UcsName { get; set; } = "";
		[CadSystemVariable("$UCSORG")] public XYZ ModelSpaceOrigin { get; set; }
		[CadSystemVariable("$UCSXDIR")] public XYZ ModelSpaceXAxis { get; set; } = XYZ.AxisX;
		[CadSystemVariable("$UCSYDIR")] public XYZ ModelSpaceYAxis { get; set; } = XYZ.AxisY;
		[CadSystemVariable("$PUCSORG")] public XYZ PaperSpaceUcsOrigin { get; set; }
		[CadSystemVariable("$PUCSXDIR")] public XYZ PaperSpaceUcsXAxis { get; set; } = XYZ.AxisX;
		[CadSystemVariable("$PUCSYDIR")] public XYZ PaperSpaceUcsYAxis { get; set; } = XYZ.AxisY;

		/// <summary>The paper space UCS; its name is $PUCSNAME, empty while paper space is in world coordinates.</summary>
		public UCS PaperSpaceUcs { get; set; } = new UCS("PUCS") { Name = "" };

		[CadSystemVariable("$LTSCALE")] public double LineTypeScale { get; set; } = 1;
		[CadSystemVariable("$CELTSCALE")] public double CurrentEntityLinetypeScale { get; set; } = 1;
		[CadSystemVariable("$PSLTSCALE")] public SpaceLineTypeScaling PaperSpaceLineTypeScaling { get; set; } = SpaceLineTypeScaling.Viewport;
		[CadSystemVariable("$CECOLOR")] public Color CurrentEntityColor { get; set; } = Color.ByLayer;
		[CadSystemVariable("$CELWEIGHT")] public LineWeightType CurrentEntityLineWeight { get; set; } = LineWeightType.ByLayer;
		[CadSystemVariable("$LWDISPLAY")] public bool DisplayLineWeight { get; set; }
		[CadSystemVariable("$PSTYLEMODE")] public short PlotStyleMode { get; set; } = 1;
		[CadSystemVariable("$PDMODE")] public short PointDisplayMode { get; set; }
		[CadSystemVariable("$PDSIZE")] public double PointDisplaySize { get; set; }
		[CadSystemVariable("$ATTMODE")] public AttributeVisibilityMode AttributeVisibility { get; set; } = AttributeVisibilityMode.Normal;
		[CadSystemVariable("$TEXTSIZE")] public double TextHeightDefault { get; set; } = 2.5;

		[CadSystemVariable("$DIMSCALE")] public double DimensionScaleFactor { get; set; } = 1;
		[CadSystemVariable("$DIMLFAC")] public double DimensionLinearScaleFactor { get; set; } = 1;
		[CadSystemVariable("$DIMZIN")] public ZeroHandling DimensionZeroHandling { get; set; }

		[CadSystemVariable("$CLAYER")] public string CurrentLayerName { get; set; } = "0";
		[CadSystemVariable("$CELTYPE")] public string CurrentLineTypeName { get; set; } = "ByLayer";
		[CadSystemVariable("$TEXTSTYLE")] public string CurrentTextStyleName { get; set; } = "Standard";
		[CadSystemVariable("$DIMSTYLE")] public string CurrentDimensionStyleName { get; set; } = "Standard";

		public Layer CurrentLayer { get => Find(_document.Layers, CurrentLayerName); set => CurrentLayerName = value.Name; }

		public LineType CurrentLineType { get => Find(_document.LineTypes, CurrentLineTypeName); set => CurrentLineTypeName = value.Name; }

		public TextStyle CurrentTextStyle { get => Find(_document.TextStyles, CurrentTextStyleName); set => CurrentTextStyleName = value.Name; }

		public DimensionStyle CurrentDimensionStyle
		{
			get => Find(_document.DimensionStyles, CurrentDimensionStyleName);
			set => CurrentDimensionStyleName = value.Name;
		}

		static T Find<T>(Table<T> table, string name) where T : TableEntry => table.TryGetValue(name, out var v) ? v : null;
	}
}
