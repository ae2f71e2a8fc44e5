// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects
{
	/// <summary>What an annotative object holds for one view of it.</summary>
	public abstract partial class ObjectContextData : NonGraphicalObject
	{
		public bool HasFileToExtensionDictionary { get; set; } = true;

		public bool IsDefault { get; set; }
	}

	/// <summary>What an annotative object holds for one annotation scale.</summary>
	public abstract partial class AnnotScaleObjectContextData : ObjectContextData
	{
		public Scale Scale { get; set; }
	}
}

namespace ACadSharp.Objects
{
	/// <summary>A text's place at one annotation scale.</summary>
	public partial class TextObjectContextData : AnnotScaleObjectContextData
	{
		public CSMath.XY InsertionPoint { get; set; }
	}

	/// <summary>An MText's place at one annotation scale.</summary>
	public partial class MTextObjectContextData : AnnotScaleObjectContextData
	{
		public CSMath.XYZ InsertionPoint { get; set; }
	}

	/// <summary>A block reference's place at one annotation scale.</summary>
	public partial class BlockReferenceObjectContextData : AnnotScaleObjectContextData
	{
		public CSMath.XYZ InsertionPoint { get; set; }
	}

	/// <summary>A dimension's drawn block at one annotation scale.</summary>
	public partial class DimensionObjectContextData : AnnotScaleObjectContextData
	{
		public Tables.BlockRecord Block { get; set; }
	}

	/// <summary>A hatch's pattern lines at one annotation scale.</summary>
	public partial class HatchObjectContextData : AnnotScaleObjectContextData
	{
		public List<Entities.HatchPattern.Line> Lines { get; } = new List<Entities.HatchPattern.Line>();
	}
}
