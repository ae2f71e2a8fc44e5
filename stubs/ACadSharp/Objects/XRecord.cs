// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects
{
	/// <summary>A record of free data: a list of DXF group codes with their values.</summary>
	public partial class XRecord : NonGraphicalObject
	{
		/// <summary>One value of the record with its group code.</summary>
		public class Entry
		{
			public int Code { get; }

			public object Value { get; set; }

			public XRecord Owner { get; internal set; }

			public Entry(int code, object value)
			{
				Code = code;
				Value = value;
			}
		}

		List<Entry> _entries = new List<Entry>();

		public IEnumerable<Entry> Entries => _entries;

		public DictionaryCloningFlags ClonningFlags { get; set; } = DictionaryCloningFlags.KeepExisting;

		public XRecord() { }

		public XRecord(string name) : base(name) { }

		public void CreateEntry(int code, object value) => _entries.Add(new Entry(code, value) { Owner = this });

		public void Clear() => _entries.Clear();

		public override CadObject Clone()
		{
			var c = (XRecord)base.Clone();
			c._entries = new List<Entry>();
			foreach (var e in _entries) c.CreateEntry(e.Code, e.Value);
			return c;
		}
	}
}
