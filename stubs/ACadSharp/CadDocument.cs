// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Header;

namespace ACadSharp
{
	/// <summary>One drawing: its tables, blocks, objects and header.</summary>
	public partial class CadDocument
	{
		/// <summary>Every object of the drawing by handle (the program reads this field by reflection).</summary>
		readonly Dictionary<ulong, CadObject> _cadObjects = new Dictionary<ulong, CadObject>();

		/// <summary>The next free handle.</summary>
		ulong _handleSeed = 1;

		CadHeader _header;

		public CadHeader Header => _header ??= new CadHeader(this);

		public CadSummaryInfo SummaryInfo { get; set; } = new CadSummaryInfo();

		/// <summary>
		/// Raw records of a DWG file that no object owned, kept to write them back. The DWG
		/// stand-in of this library reads no binary records, so it stays empty.
		/// </summary>
		public List<byte[]> DalmerixRawOrphans { get; } = new List<byte[]>();

		/// <summary>The next free handle ($HANDSEED); it is never set below one in use.</summary>
		internal ulong HandleSeed
		{
			get => _handleSeed;
			set { if (value > _handleSeed) _handleSeed = value; }
		}

		public bool TryGetCadObject<T>(ulong handle, out T cadObject) where T : CadObject
		{
			cadObject = null;
			if (handle == 0 || !_cadObjects.TryGetValue(handle, out var o) || o is not T t) return false;
			cadObject = t;
			return true;
		}

		public CadObject GetCadObject(ulong handle) => GetCadObject<CadObject>(handle);

		/// <summary>The object of that handle, or null when there is none of that type.</summary>
		public T GetCadObject<T>(ulong handle) where T : CadObject =>
			TryGetCadObject(handle, out T o) ? o : null;

		/// <summary>
		/// Takes an object into the drawing: it keeps its handle when that is free here, else it
		/// gets the next one.
		/// </summary>
		internal void RegisterCadObject(CadObject o)
		{
			if (o.Document == this && _cadObjects.TryGetValue(o.Handle, out var same) && same == o) return;
			if (o.Document != null && o.Document != this)
				throw new ArgumentException($"The object {o.Handle:X} belongs to another document.");
			if (o.Handle == 0 || _cadObjects.ContainsKey(o.Handle)) o.Handle = _handleSeed;
			_cadObjects.Add(o.Handle, o);
			if (o.Handle >= _handleSeed) _handleSeed = o.Handle + 1;
			o.Document = this;
		}

		/// <summary>Drops an object from the drawing (the program calls this by reflection).</summary>
		internal void RemoveCadObject(CadObject o)
		{
			if (o.Document != this) return;
			_cadObjects.Remove(o.Handle);
			o.Document = null;
		}
	}
}
