// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;

namespace ACadSharp.Objects
{
	/// <summary>A named set of entities that are picked together; each member knows it by a reactor.</summary>
	public partial class Group : NonGraphicalObject
	{
		readonly List<Entity> _entities = new List<Entity>();

		public string Description { get; set; } = string.Empty;

		public bool Selectable { get; set; } = true;

		public bool IsUnnamed => Name != null && Name.StartsWith("*");

		public IReadOnlyList<Entity> Entities => _entities;

		public Group() { }

		public Group(string name) : base(name) { }

		public void Add(Entity entity)
		{
			if (_entities.Contains(entity)) return;
			_entities.Add(entity);
			entity.AddReactor(this);
		}

		public void AddRange(IEnumerable<Entity> entities)
		{
			foreach (var e in entities) Add(e);
		}

		public bool Remove(Entity entity)
		{
			if (!_entities.Remove(entity)) return false;
			entity.RemoveReactor(this);
			return true;
		}

		public void Clear()
		{
			foreach (var e in _entities.ToList()) Remove(e);
		}
	}
}
