// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. Placeholder of the tables slice for members the core slice owns; it goes
// once the core's version is merged.
using ACadSharp.Objects;

namespace ACadSharp
{
	public abstract partial class CadObject
	{
		/// <summary>The object's extension dictionary, if it has one.</summary>
		public CadDictionary XDictionary { get; private set; }

		/// <summary>Gives the object an extension dictionary.</summary>
		public CadDictionary CreateExtendedDictionary()
		{
			XDictionary = new CadDictionary { Owner = this };
			if (Document != null) XDictionary.AssignDocument(Document);
			return XDictionary;
		}
	}
}
