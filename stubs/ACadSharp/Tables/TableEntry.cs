// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Tables
{
	/// <summary>A named entry of one of the drawing's tables.</summary>
	public abstract partial class TableEntry : CadObject
	{
		public string Name { get; set; }
	}

	public partial class Layer : TableEntry { }

	public partial class LineType : TableEntry { }

	public partial class TextStyle : TableEntry { }

	public partial class BlockRecord : TableEntry { }
}
