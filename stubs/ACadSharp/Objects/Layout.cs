// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects
{
	[Flags]
	public enum PlotFlags : short
	{
		None = 0,
		PlotViewportBorders = 1,
		ShowPlotStyles = 2,
		PlotCentered = 4,
		PlotHidden = 8,
		UseStandardScale = 16,
		PlotPlotStyles = 32,
		ScaleLineweights = 64,
		PrintLineweights = 128,
		DrawViewportsFirst = 512,
		ModelType = 1024,
		UpdatePaper = 2048,
		ZoomToPaperOnUpdate = 4096,
		Initializing = 8192,
		PrevPlotInit = 16384,
	}

	public enum PlotPaperUnits : short
	{
		Inches = 0,
		Millimeters = 1,
		Milimeters = Millimeters,
		Pixels = 2,
	}

	public enum PlotRotation : short
	{
		NoRotation = 0,
		Degrees90 = 1,
		Degrees180 = 2,
		Degrees270 = 3,
	}

	/// <summary>What part of the drawing is plotted.</summary>
	public enum PlotType : short
	{
		LastScreenDisplay = 0,
		DrawingExtents = 1,
		DrawingLimits = 2,
		View = 3,
		Window = 4,
		Layout = 5,
	}

	/// <summary>The standard plot scale (group 75).</summary>
	public enum ScaledType : short
	{
		ScaleToFit = 0,
		OneToOne = 16,
	}

	[Flags]
	public enum LayoutFlags : short
	{
		None = 0,
		PaperSpaceLinetypeScaling = 1,
		LimitsChecking = 2,
	}

	/// <summary>The unprintable margins of a sheet, in millimetres.</summary>
	public readonly struct PaperMargin
	{
		public double Left { get; }
		public double Bottom { get; }
		public double Right { get; }
		public double Top { get; }

		public PaperMargin(double left, double bottom, double right, double top)
		{
			Left = left; Bottom = bottom; Right = right; Top = top;
		}
	}

	/// <summary>How a sheet is plotted: device, paper, area, scale and plot style.</summary>
	public partial class PlotSettings : NonGraphicalObject
	{
		public string PageName { get; set; } = "none_device";
		public string SystemPrinterName { get; set; } = "none_device";
		public string PaperSize { get; set; } = "ISO_A4_(210.00_x_297.00_MM)";
		public string PlotViewName { get; set; } = string.Empty;
		public string StyleSheet { get; set; } = string.Empty;
		public PaperMargin UnprintableMargin { get; set; } = new PaperMargin(7.5, 20, 7.5, 20);
		public double PaperWidth { get; set; } = 210;
		public double PaperHeight { get; set; } = 297;
		public double PlotOriginX { get; set; }
		public double PlotOriginY { get; set; }
		public XY WindowLowerLeft { get; set; }
		public XY WindowUpperRight { get; set; }
		public double NumeratorScale { get; set; } = 1;
		public double DenominatorScale { get; set; } = 1;
		public PlotFlags Flags { get; set; } = PlotFlags.PlotPlotStyles | PlotFlags.DrawViewportsFirst | PlotFlags.PrintLineweights | PlotFlags.UseStandardScale;
		public PlotPaperUnits PaperUnits { get; set; } = PlotPaperUnits.Millimeters;
		public PlotRotation PaperRotation { get; set; }
		public PlotType PlotType { get; set; } = PlotType.DrawingExtents;
		public ScaledType ScaledFit { get; set; }
		public double StandardScale { get; set; } = 1;
		public XY PaperImageOrigin { get; set; }

		public PlotSettings() { }

		public PlotSettings(string name) : base(name) { }
	}

	/// <summary>A sheet of the drawing: model space or one paper space, with its plot settings.</summary>
	public partial class Layout : PlotSettings
	{
		public const string ModelLayoutName = "Model";
		public const string PaperLayoutName = "Layout1";

		BlockRecord _associatedBlock;

		/// <summary>The block that holds the sheet's entities.</summary>
		public BlockRecord AssociatedBlock
		{
			get => _associatedBlock;
			internal set
			{
				if (_associatedBlock != null && _associatedBlock.Layout == this) _associatedBlock.Layout = null;
				_associatedBlock = value;
				if (value != null) value.Layout = this;
			}
		}

		public bool IsPaperSpace => !string.Equals(Name, ModelLayoutName, StringComparison.OrdinalIgnoreCase);

		public int TabOrder { get; set; }

		public LayoutFlags LayoutFlags { get; set; } = LayoutFlags.PaperSpaceLinetypeScaling;

		public XY MinLimits { get; set; } = new XY(-20, -7.5);

		public XY MaxLimits { get; set; } = new XY(277, 202.5);

		public XYZ InsertionBasePoint { get; set; }

		public XYZ MinExtents { get; set; } = new XYZ(25.7, 19.5, 0);

		public XYZ MaxExtents { get; set; } = new XYZ(231.3, 175.5, 0);

		public double Elevation { get; set; }

		public XYZ Origin { get; set; }

		public XYZ XAxis { get; set; } = XYZ.AxisX;

		public XYZ YAxis { get; set; } = XYZ.AxisY;

		public Layout() { }

		public Layout(string name) : base(name) { }

		/// <summary>A layout with a new block of that name to hold its entities.</summary>
		public Layout(string name, string blockName) : base(name)
		{
			AssociatedBlock = new BlockRecord(blockName);
		}

		/// <summary>
		/// Fits the sheet's own viewport (the first of its block, made when missing) to the paper:
		/// centred on it, as large as it, turned with it.
		/// </summary>
		public void UpdatePaperViewport()
		{
			if (AssociatedBlock == null) return;
			double w = PaperWidth, h = PaperHeight;
			if (PaperRotation == PlotRotation.Degrees90 || PaperRotation == PlotRotation.Degrees270) (w, h) = (h, w);
			var vp = AssociatedBlock.Viewports.FirstOrDefault();
			if (vp == null)
			{
				vp = new Viewport { Id = 1 };
				AssociatedBlock.Entities.Add(vp);
			}
			vp.Center = new XYZ(w / 2, h / 2, 0);
			vp.Width = w;
			vp.Height = h;
			vp.ViewCenter = new XY(w / 2, h / 2);
			vp.ViewHeight = h;
		}

		public override CadObject Clone()
		{
			var c = (Layout)base.Clone();
			c._associatedBlock = null;
			return c;
		}
	}
}
