// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A drawable object: it lies on a layer, with a colour and a line type.</summary>
	public abstract partial class Entity : CadObject
	{
		public Layer Layer { get; set; } = new Layer("0");

		public Color Color { get; set; } = Color.ByLayer;

		public LineType LineType { get; set; } = LineType.ByLayer;

		public double LineTypeScale { get; set; } = 1.0;

		public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;

		public Transparency Transparency { get; set; } = Transparency.ByLayer;

		public bool IsInvisible { get; set; }

		/// <summary>How the plot style is found: by layer, by block, the default or <see cref="PlotStyle"/>.</summary>
		public PlotStyleType PlotStyleType { get; set; } = PlotStyleType.ByLayer;

		/// <summary>The plot style object when <see cref="PlotStyleType"/> is ByObjectId.</summary>
		public CadObject PlotStyle { get; set; }

		/// <summary>The recorded proxy graphics of an entity that a reader could not interpret.</summary>
		public List<ProxyGraphics.ProxyGeometry> ProxyGeometries { get; } = new List<ProxyGraphics.ProxyGeometry>();

		/// <summary>The smallest box, in drawing coordinates, that holds the entity.</summary>
		public abstract BoundingBox GetBoundingBox();
	}

	/// <summary>Where an entity takes its plot style from.</summary>
	public enum PlotStyleType
	{
		ByLayer = 0,
		ByBlock = 1,
		ByDictionaryDefault = 2,
		ByObjectId = 3,
	}
}
