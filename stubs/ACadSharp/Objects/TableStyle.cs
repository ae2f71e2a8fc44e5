// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;

namespace ACadSharp.Objects
{
	/// <summary>A table style: the cell styles of a table's title, header and data rows.</summary>
	public partial class TableStyle : NonGraphicalObject
	{
		public const string DefaultName = "Standard";

		[Flags]
		public enum CellStylePropertyFlags
		{
			None = 0,
			DataType = 0x1,
			DataFormat = 0x2,
			Rotation = 0x4,
			BlockScale = 0x8,
			Alignment = 0x10,
			ContentColor = 0x20,
			TextStyle = 0x40,
			TextHeight = 0x80,
			AutoScale = 0x100,
			BackgroundColor = 0x200,
			MarginLeft = 0x400,
			MarginTop = 0x800,
			MarginRight = 0x1000,
			MarginBottom = 0x2000,
			ContentLayout = 0x4000,
			MarginHorizontalSpacing = 0x20000,
			MarginVerticalSpacing = 0x40000,
			MergeAll = 0x8000,
		}

		public enum CellStyleType
		{
			Cell = 1,
			Row = 2,
			Column = 3,
			FormattedTableData = 4,
			Table = 5,
		}

		[Flags]
		public enum CellContentLayoutFlags
		{
			None = 0,
			Flow = 1,
			StackedHorizontal = 2,
			StackedVertical = 4,
		}

		[Flags]
		public enum MarginFlags
		{
			None = 0,
			Override = 1,
		}

		/// <summary>How a cell's value looks: text style, height, colour, alignment, format.</summary>
		public partial class ContentFormat
		{
			public bool HasData { get; set; } = true;
			public CellStylePropertyFlags PropertyOverrideFlags { get; set; }
			public int PropertyFlags { get; set; }
			public int ValueDataType { get; set; }
			public int ValueUnitType { get; set; }
			public string ValueFormatString { get; set; } = string.Empty;
			public double Rotation { get; set; }
			public double Scale { get; set; } = 1.0;
			/// <summary>1 top left … 9 bottom right, row by row.</summary>
			public int Alignment { get; set; } = 1;
			public Color Color { get; set; } = Color.ByBlock;
			public TextStyle TextStyle { get; set; }
			public double TextHeight { get; set; } = 0.18;
		}

		/// <summary>One edge line of a cell.</summary>
		public partial class CellBorder
		{
			public bool ApplyBorder { get; set; }
			public bool IsInvisible { get; set; }
			public double DoubleLineSpacing { get; set; }
			public Color Color { get; set; } = Color.ByBlock;
			public LineWeightType LineWeight { get; set; } = LineWeightType.ByBlock;
			public LineType LineType { get; set; }
		}

		/// <summary>The style of a kind of cell: its format, fill, margins and borders.</summary>
		public partial class CellStyle : ContentFormat
		{
			public static CellStyle DefaultTitleCellStyle => new CellStyle { Name = "_TITLE", Id = 1, Alignment = 2 };
			public static CellStyle DefaultHeaderCellStyle => new CellStyle { Name = "_HEADER", Id = 2, Alignment = 2 };
			public static CellStyle DefaultDataCellStyle => new CellStyle { Name = "_DATA", Id = 3 };

			public string Name { get; set; } = string.Empty;
			public int Id { get; set; }
			/// <summary>Where the content sits: 1 top left … 9 bottom right, row by row.</summary>
			public Entities.AttachmentPointType CellAlignment { get; set; } = Entities.AttachmentPointType.TopLeft;
			public CellStyleType Type { get; set; } = CellStyleType.Cell;
			public CellStylePropertyFlags TableCellStylePropertyFlags { get; set; }
			/// <summary>The flags the program sets itself; when given they count before <see cref="ContentFormat.PropertyOverrideFlags"/>.</summary>
			public CellStylePropertyFlags? DalmerixStyleOverrideFlags { get; set; }
			public Color BackgroundColor { get; set; } = Color.ByBlock;
			public bool IsFillColorOn { get; set; }
			public CellContentLayoutFlags ContentLayoutFlags { get; set; } = CellContentLayoutFlags.Flow;
			public MarginFlags MarginOverrideFlags { get; set; }
			public double HorizontalMargin { get; set; } = 0.06;
			public double VerticalMargin { get; set; } = 0.06;
			public double RightMargin { get; set; } = 0.06;
			public double BottomMargin { get; set; } = 0.06;
			public double MarginHorizontalSpacing { get; set; }
			public double MarginVerticalSpacing { get; set; }
			public CellBorder TopBorder { get; set; } = new CellBorder();
			public CellBorder BottomBorder { get; set; } = new CellBorder();
			public CellBorder LeftBorder { get; set; } = new CellBorder();
			public CellBorder RightBorder { get; set; } = new CellBorder();
			public CellBorder HorizontalInsideBorder { get; set; } = new CellBorder();
			public CellBorder VerticalInsideBorder { get; set; } = new CellBorder();
		}

		public string Description { get; set; } = string.Empty;

		public double HorizontalCellMargin { get; set; } = 0.06;

		public double VerticalCellMargin { get; set; } = 0.06;

		public bool SuppressTitle { get; set; }

		public bool SuppressHeaderRow { get; set; }

		public CellStyle TitleCellStyle { get; set; } = CellStyle.DefaultTitleCellStyle;

		public CellStyle HeaderCellStyle { get; set; } = CellStyle.DefaultHeaderCellStyle;

		public CellStyle DataCellStyle { get; set; } = CellStyle.DefaultDataCellStyle;

		/// <summary>The further named cell styles of the table style.</summary>
		public List<CellStyle> CellStyles { get; } = new List<CellStyle>();

		public CellStyle TableCellStyle { get; set; } = new CellStyle { Name = "_TABLE", Type = CellStyleType.Table };

		public TableStyle() { }

		public TableStyle(string name) : base(name) { }
	}
}
