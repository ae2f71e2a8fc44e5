// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>
	/// The objects one owner holds, in order (a block's entities …): an object added gets the owner,
	/// and the owner's document when it has one; one removed leaves both.
	/// </summary>
	public class CadObjectCollection<T> : IEnumerable<T> where T : CadObject
	{
		readonly List<T> _items = new List<T>();

		public CadObject Owner { get; }

		/// <summary>Raised after an object joined, before its document took it.</summary>
		internal event Action<T> Added;

		public CadObjectCollection(CadObject owner) { Owner = owner; }

		public int Count => _items.Count;

		public T this[int index] => _items[index];

		public void Add(T item)
		{
			if (item == null) throw new ArgumentNullException(nameof(item));
			if (item.Owner != null)
				throw new ArgumentException($"The object {item.Handle:X} already has an owner.", nameof(item));
			item.Owner = Owner;
			_items.Add(item);
			Added?.Invoke(item);
			if (Owner.Document != null) item.AssignDocument(Owner.Document);
		}

		public void AddRange(IEnumerable<T> items)
		{
			foreach (var i in items) Add(i);
		}

		/// <summary>Takes the object out; null when it is not here.</summary>
		public T Remove(T item)
		{
			if (item == null || !_items.Remove(item)) return null;
			item.UnassignDocument();
			item.Owner = null;
			return item;
		}

		public void Clear()
		{
			foreach (var i in _items.ToList()) Remove(i);
		}

		public bool Contains(T item) => _items.Contains(item);

		public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		internal void AssignDocument(CadDocument doc)
		{
			foreach (var i in _items) i.AssignDocument(doc);
		}

		internal void UnassignDocument()
		{
			foreach (var i in _items) i.UnassignDocument();
		}
	}
}
