// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	public partial class TableEntity : Insert
	{
		public TableEntity() { }
		public TableEntity(BlockRecord block) : base(block) { }
		public partial class Cell { }
		public partial class CellRange { }
		public partial class CellContent { }
		public partial class Row { }
		public partial class Column { }
		public partial class CustomDataEntry { }
	}
}
