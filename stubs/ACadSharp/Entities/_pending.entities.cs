// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. Placeholders of the entities slice for members that other slices own; each
// goes once its owner's version is merged.
namespace ACadSharp.Tables
{
	public partial class Layer
	{
		public Layer(string name) { Name = name; }
	}

	public partial class LineType
	{
		public LineType(string name) { Name = name; }

		public static LineType ByLayer => new LineType("ByLayer");

		public static LineType ByBlock => new LineType("ByBlock");
	}

	public partial class DimensionStyle : TableEntry
	{
		public DimensionStyle(string name) { Name = name; }
	}

	public partial class TextStyle
	{
		public TextStyle(string name) { Name = name; }
	}

	public partial class BlockRecord
	{
		public BlockRecord(string name) { Name = name; }

		public List<Entities.Entity> Entities { get; } = new List<Entities.Entity>();
	}
}

namespace ACadSharp.Blocks
{
	public partial class Block : Entities.Entity
	{
		public CSMath.XYZ BasePoint { get; set; }

		public override CSMath.BoundingBox GetBoundingBox() => new CSMath.BoundingBox(BasePoint, BasePoint);
	}
}

namespace ACadSharp.Tables
{
	public partial class BlockRecord
	{
		public Blocks.Block BlockEntity { get; set; } = new Blocks.Block();
	}
}

namespace ACadSharp.Objects
{
	public partial class ImageDefinition : CadObject { }

	public partial class PdfUnderlayDefinition : CadObject { }

	public partial class MLineStyle : CadObject { }

	public partial class MultiLeaderStyle : CadObject { }

	public abstract partial class AnnotScaleObjectContextData : CadObject { }

	public partial class TableStyle : CadObject
	{
		public partial class CellStyle { }

		public partial class ContentFormat { }
	}
}
