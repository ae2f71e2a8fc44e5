// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects
{
	/// <summary>What a copied dictionary does with an entry the target already has.</summary>
	public enum DictionaryCloningFlags : short
	{
		NotApplicable = 0,
		KeepExisting = 1,
		UseClone = 2,
		XrefValueName = 3,
		ValueName = 4,
		UnmangleName = 5,
	}

	/// <summary>
	/// A dictionary: objects by name (the case of the name not counting), in the order they came;
	/// an entry added after a removal takes the last freed place, so a replaced entry keeps its
	/// place. An object added gets the dictionary as owner and its document.
	/// </summary>
	public partial class CadDictionary : NonGraphicalObject, IEnumerable<NonGraphicalObject>
	{
		public const string Root = "";
		public const string AcadLayout = "ACAD_LAYOUT";
		public const string AcadGroup = "ACAD_GROUP";
		public const string AcadMLineStyle = "ACAD_MLINESTYLE";
		public const string AcadMLeaderStyle = "ACAD_MLEADERSTYLE";
		public const string AcadTableStyle = "ACAD_TABLESTYLE";
		public const string AcadScaleList = "ACAD_SCALELIST";
		public const string AcadImageDict = "ACAD_IMAGE_DICT";
		public const string AcadPdfDefinitions = "ACAD_PDFDEFINITIONS";
		public const string VariableDictionary = "AcDbVariableDictionary";

		List<NonGraphicalObject> _entries = new List<NonGraphicalObject>();
		List<int> _free = new List<int>();

		public bool HardOwnerFlag { get; set; }

		public DictionaryCloningFlags ClonningFlags { get; set; } = DictionaryCloningFlags.KeepExisting;

		public CadDictionary() { }

		public CadDictionary(string name) : base(name) { }

		public int Count => _entries.Count - _free.Count;

		public IEnumerable<string> EntryNames => this.Select(e => e.Name);

		public IEnumerable<ulong> EntryHandles => this.Select(e => e.Handle);

		public NonGraphicalObject this[string key] =>
			Find(key) ?? throw new KeyNotFoundException($"The dictionary has no entry {key}.");

		NonGraphicalObject Find(string key) =>
			key == null ? null : this.FirstOrDefault(e => string.Equals(e.Name, key, StringComparison.OrdinalIgnoreCase));

		public bool ContainsKey(string key) => Find(key) != null;

		/// <summary>Adds the object under its own name.</summary>
		public void Add(NonGraphicalObject value) => Add(value.Name, value);

		/// <summary>Adds the object under the key, which becomes its name.</summary>
		public void Add(string key, NonGraphicalObject value)
		{
			if (value == null) throw new ArgumentNullException(nameof(value));
			if (string.IsNullOrEmpty(key)) throw new ArgumentException("A dictionary entry needs a name.", nameof(key));
			if (ContainsKey(key)) throw new ArgumentException($"The dictionary already holds an entry {key}.", nameof(key));
			if (value.Owner != null && value.Owner != this)
				throw new ArgumentException($"The object {key} belongs to another owner.", nameof(value));
			value.Owner = null;
			value.Name = key;
			value.Owner = this;
			if (_free.Count == 0) _entries.Add(value);
			else { _entries[_free[^1]] = value; _free.RemoveAt(_free.Count - 1); }
			if (Document != null) value.AssignDocument(Document);
		}

		/// <summary>Takes the entry out; null when there is none.</summary>
		public NonGraphicalObject Remove(string key)
		{
			var e = Find(key);
			if (e == null) return null;
			int i = _entries.IndexOf(e);
			_entries[i] = null;
			_free.Add(i);
			e.UnassignDocument();
			e.Owner = null;
			return e;
		}

		public bool TryGetEntry<T>(string name, out T value) where T : NonGraphicalObject
		{
			value = Find(name) as T;
			return value != null;
		}

		public T GetEntry<T>(string name) where T : NonGraphicalObject => Find(name) as T;

		internal void Renamed(NonGraphicalObject entry, string oldName)
		{
			if (this.Any(e => e != entry && string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase)))
			{
				entry.Name = oldName;
				throw new ArgumentException($"The dictionary already holds an entry {oldName}.");
			}
		}

		public IEnumerator<NonGraphicalObject> GetEnumerator() => _entries.Where(e => e != null).GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>A copy holding copies of the entries.</summary>
		public override CadObject Clone()
		{
			var c = (CadDictionary)base.Clone();
			c._entries = new List<NonGraphicalObject>();
			c._free = new List<int>();
			foreach (var e in this) c.Add(e.Name, (NonGraphicalObject)e.Clone());
			return c;
		}

		internal override void AssignDocument(CadDocument doc)
		{
			base.AssignDocument(doc);
			foreach (var e in this) e.AssignDocument(doc);
		}

		internal override void UnassignDocument()
		{
			foreach (var e in this) e.UnassignDocument();
			base.UnassignDocument();
		}
	}
}
