// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.Objects
{
	/// <summary>The draw order of a block: each listed entity is drawn by its sort handle, not its own.</summary>
	public partial class SortEntitiesTable : NonGraphicalObject, IEnumerable<SortEntitiesTable.Sorter>
	{
		public const string DictionaryEntryName = "ACAD_SORTENTS";

		/// <summary>An entity and the handle it is drawn by.</summary>
		public class Sorter
		{
			public Entity Entity { get; }

			public ulong SortHandle { get; set; }

			public Sorter(Entity entity, ulong sortHandle)
			{
				Entity = entity;
				SortHandle = sortHandle;
			}
		}

		readonly List<Sorter> _sorters = new List<Sorter>();

		public BlockRecord BlockOwner { get; internal set; }

		public SortEntitiesTable() { Name = DictionaryEntryName; }

		public SortEntitiesTable(BlockRecord owner) : this() { BlockOwner = owner; }

		public void Add(Entity entity, ulong sortHandle)
		{
			var s = _sorters.FirstOrDefault(x => x.Entity == entity);
			if (s != null) s.SortHandle = sortHandle;
			else _sorters.Add(new Sorter(entity, sortHandle));
		}

		public bool Remove(Entity entity) => _sorters.RemoveAll(x => x.Entity == entity) > 0;

		public void Clear() => _sorters.Clear();

		/// <summary>The handle the entity is drawn by: its sort handle, else its own.</summary>
		public ulong GetSorter(Entity entity) => _sorters.FirstOrDefault(x => x.Entity == entity)?.SortHandle ?? entity.Handle;

		public IEnumerator<Sorter> GetEnumerator() => _sorters.GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
