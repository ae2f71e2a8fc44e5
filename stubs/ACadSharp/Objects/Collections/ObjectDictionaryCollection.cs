// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;

namespace ACadSharp.Objects.Collections
{
	/// <summary>The objects of one kind that a dictionary of the drawing holds, by name.</summary>
	public class ObjectDictionaryCollection<T> : IEnumerable<T> where T : NonGraphicalObject
	{
		public CadDictionary Dictionary { get; }

		public ObjectDictionaryCollection(CadDictionary dictionary) { Dictionary = dictionary; }

		public int Count => Dictionary.OfType<T>().Count();

		public T this[string name] => Dictionary.GetEntry<T>(name) ?? throw new KeyNotFoundException($"There is no {name}.");

		public virtual void Add(T entry) => Dictionary.Add(entry);

		public bool ContainsKey(string name) => Dictionary.TryGetEntry(name, out T _);

		public bool TryGet(string name, out T entry) => Dictionary.TryGetEntry(name, out entry);

		/// <summary>Takes the entry out; null when there is none.</summary>
		public virtual T Remove(string name) => ContainsKey(name) ? (T)Dictionary.Remove(name) : null;

		public IEnumerator<T> GetEnumerator() => Dictionary.OfType<T>().GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>The drawing's layouts: adding one takes its block into the drawing's blocks.</summary>
	public class LayoutCollection : ObjectDictionaryCollection<Layout>
	{
		readonly CadDocument _document;

		public LayoutCollection(CadDocument document, CadDictionary dictionary) : base(dictionary) { _document = document; }

		public override void Add(Layout layout)
		{
			if (layout.AssociatedBlock == null)
			{
				int i = 0;
				string name = Tables.BlockRecord.PaperSpaceName;
				while (_document.BlockRecords.Contains(name)) name = Tables.BlockRecord.PaperSpaceName + i++;
				layout.AssociatedBlock = new Tables.BlockRecord(name);
			}
			if (!_document.BlockRecords.Contains(layout.AssociatedBlock.Name)) _document.BlockRecords.Add(layout.AssociatedBlock);
			base.Add(layout);
		}

		/// <summary>Takes the layout out (its block stays); the model layout stays.</summary>
		public override Layout Remove(string name) =>
			string.Equals(name, Layout.ModelLayoutName, StringComparison.OrdinalIgnoreCase) ? null : base.Remove(name);
	}

	public class GroupCollection : ObjectDictionaryCollection<Group>
	{
		public GroupCollection(CadDictionary dictionary) : base(dictionary) { }

		/// <summary>Adds the group; one with no name gets the next free *A name.</summary>
		public override void Add(Group group)
		{
			if (string.IsNullOrEmpty(group.Name))
			{
				int i = 1;
				while (ContainsKey("*A" + i)) i++;
				group.Name = "*A" + i;
			}
			base.Add(group);
		}

		/// <summary>Makes a group of the entities under the name.</summary>
		public Group CreateGroup(string name, IEnumerable<Entity> entities)
		{
			var g = new Group(name);
			g.AddRange(entities);
			Add(g);
			return g;
		}
	}

	public class ScaleCollection : ObjectDictionaryCollection<Scale>
	{
		static readonly (string Name, double Paper, double Drawing)[] Defaults =
		{
			("1:1", 1, 1), ("1:2", 1, 2), ("1:4", 1, 4), ("1:5", 1, 5), ("1:8", 1, 8), ("1:10", 1, 10),
			("1:16", 1, 16), ("1:20", 1, 20), ("1:30", 1, 30), ("1:40", 1, 40), ("1:50", 1, 50),
			("1:100", 1, 100), ("2:1", 2, 1), ("4:1", 4, 1), ("8:1", 8, 1), ("10:1", 10, 1), ("100:1", 100, 1),
		};

		public ScaleCollection(CadDictionary dictionary) : base(dictionary) { }

		/// <summary>Adds the standard scales the drawing lacks.</summary>
		public void CreateDefaults()
		{
			foreach (var d in Defaults)
				if (!ContainsKey(d.Name)) Add(new Scale(d.Name, d.Paper, d.Drawing));
		}
	}

	public class DictionaryVariableCollection : ObjectDictionaryCollection<DictionaryVariable>
	{
		public DictionaryVariableCollection(CadDictionary dictionary) : base(dictionary) { }

		/// <summary>The value of the variable; throws when there is none.</summary>
		public string GetValue(string name) =>
			TryGet(name, out var v) ? v.Value : throw new KeyNotFoundException($"There is no variable {name}.");

		public void AddOrUpdateVariable(string name, string value)
		{
			if (TryGet(name, out var v)) v.Value = value;
			else Add(new DictionaryVariable(name, value));
		}
	}
}
