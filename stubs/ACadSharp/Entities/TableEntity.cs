// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>
	/// A table: rows and columns of cells with their styles, drawn through the anonymous block it
	/// inserts. The cells are held in its <see cref="TableContent"/>.
	/// </summary>
	public partial class TableEntity : Insert
	{
		public TableEntity() { }

		public TableEntity(BlockRecord block) : base(block) { }

		/// <summary>The rows, columns, merges and style of the table.</summary>
		internal TableContent Content { get; set; } = new TableContent();

		public TableStyle Style { get => Content.Style; set => Content.Style = value; }

		/// <summary>The table-wide overrides of the style.</summary>
		public TableStyle.CellStyle CellStyleOverride => Content.CellStyleOverride;

		public List<Row> Rows => Content.Rows;

		public List<Column> Columns => Content.Columns;

		public List<CellRange> MergedCellRanges => Content.MergedCellRanges;

		/// <summary>The direction of the table's rows.</summary>
		public XYZ HorizontalDirection { get; set; } = XYZ.AxisX;

		public int ValueFlag { get; set; }

		/// <summary>The version of the file the table was read from (none for a new table).</summary>
		public ACadVersion DalmerixRawVersion { get; set; }

		/// <summary>The table-wide overrides read from a table of an old file version, by name.</summary>
		public Dictionary<string, object> DalmerixOldOverrides { get; } = new Dictionary<string, object>();

		/// <summary>The row ranges the table is broken into, each with the offset of its part.</summary>
		internal List<(int StartRow, int EndRow, XYZ Position)> BreakRowRanges { get; private set; } = new List<(int, int, XYZ)>();

		public override string ObjectName => "ACAD_TABLE";

		/// <summary>Makes the table one part: rows <paramref name="startRow"/> to <paramref name="endRow"/> at <paramref name="position"/>.</summary>
		public void DalmerixSetBreakRowRange(int startRow, int endRow, XYZ position)
		{
			BreakRowRanges.Clear();
			BreakRowRanges.Add((startRow, endRow, position));
		}

		public override CadObject Clone()
		{
			var c = (TableEntity)base.Clone();
			c.BreakRowRanges = new List<(int, int, XYZ)>(BreakRowRanges);
			return c;
		}

		public enum CellType
		{
			Value = 1,
			Block = 2,
		}

		public enum TableCellContentType
		{
			Unknown = 0,
			Value = 1,
			Field = 2,
			Block = 4,
		}

		/// <summary>One row: its height, style, overrides and cells.</summary>
		public partial class Row
		{
			public double Height { get; set; }

			public TableStyle.CellStyle CellStyle { get; set; }

			public TableStyle.CellStyle CellStyleOverride { get; set; } = new TableStyle.CellStyle();

			public int CustomData { get; set; }

			public List<CustomDataEntry> CustomDataCollection { get; } = new List<CustomDataEntry>();

			public List<Cell> Cells { get; set; } = new List<Cell>();
		}

		/// <summary>One column: its name, width, style and overrides.</summary>
		public partial class Column
		{
			public string Name { get; set; } = string.Empty;

			public double Width { get; set; }

			public TableStyle.CellStyle CellStyle { get; set; }

			public TableStyle.CellStyle CellStyleOverride { get; set; } = new TableStyle.CellStyle();

			public int CustomData { get; set; }

			public List<CustomDataEntry> CustomDataCollection { get; } = new List<CustomDataEntry>();
		}

		/// <summary>One cell: its kind, its contents and its overrides of the style.</summary>
		public partial class Cell
		{
			public CellType Type { get; set; } = CellType.Value;

			public Table.CellStateFlags StateFlags { get; set; }

			public string ToolTip { get; set; } = string.Empty;

			public int CustomData { get; set; }

			public List<CustomDataEntry> CustomDataCollection { get; } = new List<CustomDataEntry>();

			public int EdgeFlags { get; set; }

			public int MergedValue { get; set; }

			public bool AutoFit { get; set; }

			public int BorderWidth { get; set; }

			public int BorderHeight { get; set; }

			/// <summary>Radians.</summary>
			public double Rotation { get; set; }

			public short VirtualEdgeFlag { get; set; }

			public double BlockScale { get; set; } = 1.0;

			public bool HasLinkedData { get; set; }

			/// <summary>The override flags of a cell read from a table of an old file version.</summary>
			public int DalmerixOldFlags { get; set; }

			public TableStyle.CellStyle Style { get; set; }

			public TableStyle.CellStyle StyleOverride { get; } = new TableStyle.CellStyle();

			public List<CellContent> Contents { get; } = new List<CellContent>();
		}

		/// <summary>One content of a cell: a value or a block, with its format.</summary>
		public partial class CellContent
		{
			public TableCellContentType ContentType { get; set; }

			public CadValue CadValue { get; } = new CadValue();

			public BlockRecord Block { get; set; }

			public TableStyle.ContentFormat Format { get; } = new TableStyle.ContentFormat();
		}

		/// <summary>A block of merged cells, from its top left to its bottom right cell.</summary>
		public partial class CellRange
		{
			public int TopRowIndex { get; set; }

			public int LeftColumnIndex { get; set; }

			public int BottomRowIndex { get; set; }

			public int RightColumnIndex { get; set; }
		}

		/// <summary>A named value kept with a row, column or cell.</summary>
		public partial class CustomDataEntry
		{
			public string Name { get; set; } = string.Empty;

			public CadValue Value { get; } = new CadValue();
		}
	}
}

namespace ACadSharp.Entities.Table
{
	/// <summary>The lock and link state of a table cell.</summary>
	[Flags]
	public enum CellStateFlags
	{
		None = 0,
		ContentLocked = 1,
		ContentReadOnly = 2,
		Linked = 4,
		ContentModifiedAfterUpdate = 8,
		FormatLocked = 16,
		FormatReadOnly = 32,
		FormatModifiedAfterUpdate = 64,
	}
}

namespace ACadSharp.Objects
{
	/// <summary>What a table holds: its style, table-wide overrides, rows, columns and merges.</summary>
	public partial class TableContent
	{
		public TableStyle Style { get; set; }

		public TableStyle.CellStyle CellStyleOverride { get; } = new TableStyle.CellStyle();

		public List<Entities.TableEntity.Row> Rows { get; } = new List<Entities.TableEntity.Row>();

		public List<Entities.TableEntity.Column> Columns { get; } = new List<Entities.TableEntity.Column>();

		public List<Entities.TableEntity.CellRange> MergedCellRanges { get; } = new List<Entities.TableEntity.CellRange>();
	}
}
