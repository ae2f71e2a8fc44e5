// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Tables.Collections
{
	/// <summary>What follows the renaming of an entry it holds.</summary>
	internal interface ITableRename
	{
		void Renamed(TableEntry entry, string oldName);
	}

	/// <summary>
	/// One table of the drawing: its entries by name, the case of the name not counting. An entry
	/// added gets the table as owner and the table's document; the default entries a new drawing
	/// has can't be removed.
	/// </summary>
	public abstract class Table<T> : CadObject, IEnumerable<T>, ITableRename where T : TableEntry
	{
		readonly Dictionary<string, T> _entries = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The names of the entries every drawing has.</summary>
		protected abstract string[] DefaultEntries { get; }

		protected Table() { }

		public int Count => _entries.Count;

		public T this[string name] => _entries[name];

		public bool Contains(string name) => name != null && _entries.ContainsKey(name);

		public bool TryGetValue(string name, out T entry)
		{
			entry = null;
			return name != null && _entries.TryGetValue(name, out entry);
		}

		/// <summary>The drawing's objects that refer to the entry of that name (none when it is not here).</summary>
		public IEnumerable<CadObject> GetReferences(string name)
		{
			if (Document == null || !TryGetValue(name, out var entry)) return Enumerable.Empty<CadObject>();
			return Document.ReferencesOf(entry);
		}

		public void Add(T entry)
		{
			if (entry == null) throw new ArgumentNullException(nameof(entry));
			if (string.IsNullOrEmpty(entry.Name)) throw new ArgumentException("A table entry needs a name.", nameof(entry));
			if (_entries.ContainsKey(entry.Name))
				throw new ArgumentException($"The table already holds an entry named {entry.Name}.", nameof(entry));
			if (entry.Owner != null && entry.Owner != this)
				throw new ArgumentException($"The entry {entry.Name} belongs to another table.", nameof(entry));
			entry.Owner = this;
			_entries.Add(entry.Name, entry);
			if (Document != null) OnJoin(entry, Document);
		}

		/// <summary>Takes the entry of that name out; null when there is none or it is a default one.</summary>
		public T Remove(string name)
		{
			if (name == null || DefaultEntries.Contains(name, StringComparer.OrdinalIgnoreCase)) return null;
			if (!_entries.Remove(name, out var entry)) return null;
			entry.UnassignDocument();
			entry.Owner = null;
			return entry;
		}

		/// <summary>Called when an entry joins a table that has a document.</summary>
		protected virtual void OnJoin(T entry, CadDocument doc) => entry.AssignDocument(doc);

		void ITableRename.Renamed(TableEntry entry, string oldName)
		{
			if (!_entries.TryGetValue(oldName, out var e) || e != entry) return;
			if (DefaultEntries.Contains(oldName, StringComparer.OrdinalIgnoreCase) && !string.Equals(oldName, entry.Name, StringComparison.OrdinalIgnoreCase))
			{
				entry.Name = oldName;
				throw new ArgumentException($"The entry {oldName} can't be renamed.");
			}
			if (_entries.TryGetValue(entry.Name, out var other) && other != entry)
			{
				entry.Name = oldName;
				throw new ArgumentException($"The table already holds an entry named {other.Name}.");
			}
			_entries.Remove(oldName);
			_entries.Add(entry.Name, (T)entry);
		}

		public IEnumerator<T> GetEnumerator() => _entries.Values.GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		internal override void AssignDocument(CadDocument doc)
		{
			base.AssignDocument(doc);
			foreach (var e in _entries.Values.ToList()) OnJoin(e, doc);
		}
	}

	public class AppIdsTable : Table<AppId>
	{
		protected override string[] DefaultEntries => new[] { AppId.DefaultName };
	}

	public class BlockRecordsTable : Table<BlockRecord>
	{
		protected override string[] DefaultEntries => new[] { BlockRecord.ModelSpaceName, BlockRecord.PaperSpaceName };
	}

	public class DimensionStylesTable : Table<DimensionStyle>
	{
		protected override string[] DefaultEntries => new[] { DimensionStyle.DefaultName };

		protected override void OnJoin(DimensionStyle entry, CadDocument doc)
		{
			base.OnJoin(entry, doc);
			entry.Style = doc.TakeEntry(doc.TextStyles, entry.Style);
			entry.ArrowBlock = doc.TakeEntry(doc.BlockRecords, entry.ArrowBlock);
			entry.DimArrow1 = doc.TakeEntry(doc.BlockRecords, entry.DimArrow1);
			entry.DimArrow2 = doc.TakeEntry(doc.BlockRecords, entry.DimArrow2);
			entry.LeaderArrow = doc.TakeEntry(doc.BlockRecords, entry.LeaderArrow);
			entry.LineType = doc.TakeEntry(doc.LineTypes, entry.LineType);
			entry.LineTypeExt1 = doc.TakeEntry(doc.LineTypes, entry.LineTypeExt1);
			entry.LineTypeExt2 = doc.TakeEntry(doc.LineTypes, entry.LineTypeExt2);
		}
	}

	public class LayersTable : Table<Layer>
	{
		protected override string[] DefaultEntries => new[] { "0" };

		protected override void OnJoin(Layer entry, CadDocument doc)
		{
			base.OnJoin(entry, doc);
			if (entry.LineType != null) entry.LineType = doc.TakeEntry(doc.LineTypes, entry.LineType);
		}
	}

	public class LineTypesTable : Table<LineType>
	{
		protected override string[] DefaultEntries => new[] { LineType.ByLayerName, LineType.ByBlockName, LineType.ContinuousName };

		protected override void OnJoin(LineType entry, CadDocument doc)
		{
			base.OnJoin(entry, doc);
			foreach (var s in entry.Segments)
				if (s.Style != null) s.Style = doc.TakeEntry(doc.TextStyles, s.Style);
		}
	}

	public class TextStylesTable : Table<TextStyle>
	{
		protected override string[] DefaultEntries => new[] { TextStyle.DefaultName };
	}

	public class UCSTable : Table<UCS>
	{
		protected override string[] DefaultEntries => Array.Empty<string>();
	}

	public class ViewsTable : Table<View>
	{
		protected override string[] DefaultEntries => Array.Empty<string>();
	}

	public class VPortsTable : Table<VPort>
	{
		protected override string[] DefaultEntries => new[] { VPort.DefaultName };

		protected override void OnJoin(VPort entry, CadDocument doc)
		{
			base.OnJoin(entry, doc);
			if (entry.NamedUcs != null) entry.NamedUcs = doc.TakeEntry(doc.UCSs, entry.NamedUcs);
		}
	}
}
