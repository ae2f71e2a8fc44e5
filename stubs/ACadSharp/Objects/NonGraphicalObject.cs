// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects
{
	/// <summary>An object of the drawing that is not drawn; a dictionary holds it under its name.</summary>
	public abstract partial class NonGraphicalObject : CadObject
	{
		string _name = string.Empty;

		/// <summary>The object's name, which is its key in the dictionary that holds it.</summary>
		public virtual string Name
		{
			get => _name;
			set
			{
				string old = _name;
				_name = value;
				if (Owner is CadDictionary d && old != value) d.Renamed(this, old);
			}
		}

		protected NonGraphicalObject() { }

		protected NonGraphicalObject(string name) { _name = name; }
	}
}
