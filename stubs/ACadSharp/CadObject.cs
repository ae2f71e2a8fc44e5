// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.XData;

namespace ACadSharp
{
	/// <summary>Any object of a drawing database: it has a handle, an owner and a document.</summary>
	public abstract partial class CadObject : IHandledCadObject
	{
		/// <summary>The object's handle; 0 until a document takes it (or kept if still free there).</summary>
		public ulong Handle { get; internal set; }

		public CadObject Owner { get; internal set; }

		public CadDocument Document { get; internal set; }

		/// <summary>The extended data of the object, by application.</summary>
		public ExtendedDataDictionary ExtendedData { get; private set; }

		/// <summary>The object's extension dictionary, if it has one.</summary>
		public CadDictionary XDictionary { get; private set; }

		protected CadObject()
		{
			ExtendedData = new ExtendedDataDictionary(this);
		}

		/// <summary>Gives the object an extension dictionary (a new one each call).</summary>
		public CadDictionary CreateExtendedDictionary()
		{
			XDictionary = new CadDictionary { Owner = this };
			if (Document != null) XDictionary.AssignDocument(Document);
			return XDictionary;
		}

		/// <summary>
		/// The object's bytes as a DWG file held them, kept to write the object back unchanged. The
		/// DWG stand-in of this library reads no binary records, so it stays null.
		/// </summary>
		public byte[] DalmerixRawDwg { get; internal set; }

		public virtual ObjectType ObjectType => ObjectType.UNLISTED;

		/// <summary>The DXF name of the object, e.g. LINE.</summary>
		public virtual string ObjectName => GetType().Name.ToUpperInvariant();

		/// <summary>The DXF subclass marker of the object's last class, e.g. AcDbLine.</summary>
		public virtual string SubclassMarker => "AcDb" + GetType().Name;

		/// <summary>The program reads and edits this list by reflection.</summary>
		List<CadObject> _reactors = new List<CadObject>();

		/// <summary>The objects that follow this one (an associative hatch on its boundary …).</summary>
		public IEnumerable<CadObject> Reactors => _reactors;

		public void AddReactor(CadObject reactor)
		{
			if (!_reactors.Contains(reactor)) _reactors.Add(reactor);
		}

		public bool RemoveReactor(CadObject reactor) => _reactors.Remove(reactor);

		/// <summary>A detached copy: no handle, owner, document or reactors; its own extended data and dictionary.</summary>
		public virtual CadObject Clone()
		{
			var c = (CadObject)MemberwiseClone();
			c.Handle = 0;
			c.Owner = null;
			c.Document = null;
			c._reactors = new List<CadObject>();
			c.ExtendedData = ExtendedData.CloneFor(c);
			if (XDictionary != null)
			{
				c.XDictionary = (CadDictionary)XDictionary.Clone();
				c.XDictionary.Owner = c;
			}
			return c;
		}

		/// <summary>Called when the object joins a document; owners register what they hold here.</summary>
		internal virtual void AssignDocument(CadDocument doc)
		{
			doc.RegisterCadObject(this);
			ExtendedData.AssignDocument(doc);
			XDictionary?.AssignDocument(doc);
		}

		/// <summary>Called when the object leaves its document.</summary>
		internal virtual void UnassignDocument()
		{
			XDictionary?.UnassignDocument();
			Document?.RemoveCadObject(this);
		}
	}
}
