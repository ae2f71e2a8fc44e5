// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Tables
{
	[Flags]
	public enum LayerFlags : short
	{
		None = 0,
		Frozen = 1,
		FrozenNewViewports = 2,
		Locked = 4,
		XrefDependent = 16,
		XrefResolved = 32,
		Referenced = 64,
	}

	/// <summary>A layer: the colour, line type and line weight its ByLayer entities take.</summary>
	public partial class Layer : TableEntry
	{
		public new LayerFlags Flags
		{
			get => (LayerFlags)base.Flags;
			set => base.Flags = (StandardFlags)value;
		}

		public Color Color { get; set; } = new Color(7);

		public LineType LineType { get; set; } = LineType.Continuous;

		public LineWeightType LineWeight { get; set; } = LineWeightType.Default;

		/// <summary>Whether the layer is plotted.</summary>
		public bool PlotFlag { get; set; } = true;

		/// <summary>The same value as <see cref="PlotFlag"/>.</summary>
		public bool IsPlottable
		{
			get => PlotFlag;
			set => PlotFlag = value;
		}

		/// <summary>Whether the layer is on (off layers are kept but not shown).</summary>
		public bool IsOn { get; set; } = true;

		public bool IsFrozen => Flags.HasFlag(LayerFlags.Frozen);

		public bool IsLocked => Flags.HasFlag(LayerFlags.Locked);

		/// <summary>The plot style object of the layer, in a drawing with named plot styles.</summary>
		public CadObject PlotStyle { get; set; }

		public Layer(string name) : base(name) { }
	}
}
