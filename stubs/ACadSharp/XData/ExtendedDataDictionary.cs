// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using System.Collections;
using ACadSharp.Tables;

namespace ACadSharp.XData
{
	/// <summary>
	/// The extended data of one object, by application. Names match ignoring case; once the object
	/// is in a document each key is that document's registered application.
	/// </summary>
	public class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
	{
		/// <summary>The entries (the program reads this field by reflection).</summary>
		readonly Dictionary<AppId, ExtendedData> _data = new Dictionary<AppId, ExtendedData>();

		readonly CadObject _owner;

		public ExtendedDataDictionary(CadObject owner) { _owner = owner; }

		public IEnumerable<AppId> Keys => _data.Keys;

		/// <summary>Adds the data of an application; an application has one entry only.</summary>
		public void Add(AppId app, ExtendedData data)
		{
			if (ContainsKeyName(app.Name))
				throw new ArgumentException($"The object already has extended data of {app.Name}.");
			_data.Add(Registered(app, _owner.Document), data);
		}

		public void Add(AppId app, IEnumerable<ExtendedDataRecord> records) => Add(app, new ExtendedData(records));

		public void Add(string appName, ExtendedData data) => Add(new AppId(appName), data);

		public bool ContainsKeyName(string appName) => Find(appName).Key != null;

		public bool TryGet(string appName, out ExtendedData data)
		{
			var kv = Find(appName);
			data = kv.Value;
			return kv.Key != null;
		}

		KeyValuePair<AppId, ExtendedData> Find(string appName) =>
			_data.FirstOrDefault(kv => string.Equals(kv.Key.Name, appName, StringComparison.OrdinalIgnoreCase));

		/// <summary>Points every key at the document's application of that name, registering new names.</summary>
		internal void AssignDocument(CadDocument doc)
		{
			var entries = _data.ToList();
			_data.Clear();
			foreach (var kv in entries) _data.Add(Registered(kv.Key, doc), kv.Value);
		}

		/// <summary>Deep copy of the entries for a cloned owner.</summary>
		internal ExtendedDataDictionary CloneFor(CadObject owner)
		{
			var c = new ExtendedDataDictionary(owner);
			foreach (var kv in _data)
				c._data.Add(kv.Key.Document == null ? kv.Key : new AppId(kv.Key.Name), new ExtendedData(kv.Value.Records));
			return c;
		}

		static AppId Registered(AppId app, CadDocument doc)
		{
			if (doc == null || app.Document == doc) return app;
			if (doc.AppIds.TryGetValue(app.Name, out var known)) return known;
			if (app.Document != null) app = new AppId(app.Name);
			doc.AppIds.Add(app);
			return app;
		}

		public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => _data.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
