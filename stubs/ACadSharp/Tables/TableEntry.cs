// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Tables
{
	/// <summary>The flags every table entry has (DXF group 70).</summary>
	[Flags]
	public enum StandardFlags : short
	{
		None = 0,
		XrefDependent = 16,
		XrefResolved = 32,
		Referenced = 64,
	}

	/// <summary>A named entry of one of the drawing's tables.</summary>
	public abstract partial class TableEntry : CadObject
	{
		string _name;

		/// <summary>The entry's name; its table follows a rename.</summary>
		public string Name
		{
			get => _name;
			set
			{
				string old = _name;
				_name = value;
				if (Owner is Collections.ITableRename t && old != null && old != value) t.Renamed(this, old);
			}
		}

		/// <summary>The entry's flags; the kinds that have more (layers, blocks) show them typed.</summary>
		public StandardFlags Flags { get; set; }

		protected TableEntry() { }

		protected TableEntry(string name)
		{
			_name = name;
		}

		public override string ToString() => $"{GetType().Name}:{Name}";
	}
}
