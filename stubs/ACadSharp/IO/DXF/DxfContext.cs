// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.IO.DXF
{
	/// <summary>What a reading or writing run shares: the document, the objects by handle, the messages.</summary>
	internal sealed class DxfContext
	{
		public CadDocument Document { get; }

		readonly object _sender;
		readonly NotificationEventHandler _notification;

		/// <summary>The objects read, by the handle the file gave them.</summary>
		readonly Dictionary<ulong, CadObject> _read = new Dictionary<ulong, CadObject>();

		/// <summary>Work that waits until every record is read (references by handle).</summary>
		readonly List<Action> _later = new List<Action>();

		public DxfContext(CadDocument document, object sender, NotificationEventHandler notification)
		{
			Document = document;
			_sender = sender;
			_notification = notification;
		}

		public void Notify(string message, NotificationType type = NotificationType.None, Exception ex = null)
		{
			var e = new NotificationEventArgs(message, type, ex);
			if (_held != null) lock (_held) _held.Add((_record, e));
			else _notification?.Invoke(_sender, e);
		}

		/// <summary>Messages given while records are built in parallel, with the record each came from.</summary>
		List<(int Record, NotificationEventArgs Message)> _held;

		[ThreadStatic] static int _record;

		/// <summary>Runs the building of each record (in parallel or in turn); its messages come out in record order.</summary>
		public void Build(int count, bool parallel, Action<int> build)
		{
			if (!parallel)
			{
				for (int i = 0; i < count; i++) build(i);
				return;
			}
			_held = new List<(int, NotificationEventArgs)>();
			try { Parallel.For(0, count, i => { _record = i; build(i); }); }
			finally
			{
				var held = _held;
				_held = null;
				foreach (var (_, e) in held.OrderBy(h => h.Record)) _notification?.Invoke(_sender, e);
			}
		}

		/// <summary>The handle of the record DWGPROPS (the drawing's properties) that the root dictionary names.</summary>
		public ulong PropsHandle;

		/// <summary>The objects that written members refer to by handle.</summary>
		public readonly HashSet<CadObject> Referenced = new HashSet<CadObject>();

		/// <summary>The name of the block whose BLOCK record is being written.</summary>
		public string BlockName;

		public ulong HandleOf(CadObject o) => o?.Handle ?? 0;

		/// <summary>The objects read from the file (kept apart from those the new document made itself).</summary>
		readonly HashSet<CadObject> _fromFile = new HashSet<CadObject>();

		/// <summary>Notes the handle the file gave an object.</summary>
		void Keep(ulong handle, CadObject o)
		{
			if (handle == 0) return;
			lock (_read) { _read[handle] = o; _fromFile.Add(o); }
		}

		/// <summary>
		/// Gives an object the handle the file gave it, so that handles stay the same from save to
		/// open: an object the new document made itself that holds that handle moves to a new one.
		/// </summary>
		public void Claim(ulong handle, CadObject o)
		{
			if (handle == 0) return;
			// The same lock as every other change to the document while records are built in parallel.
			lock (this)
			{
				Keep(handle, o);
				if (Document.TryGetCadObject(handle, out CadObject x) && x != o && !_fromFile.Contains(x)) Rehandle(x, 0);
				if (o.Document == Document) Rehandle(o, handle);
				else if (o.Document == null) o.Handle = handle;
			}
		}

		/// <summary>Moves the objects the new document made itself off the file's handles, in handle order, before any record is built.</summary>
		public void Free(IEnumerable<ulong> handles)
		{
			foreach (ulong h in handles.Order())
				if (Document.TryGetCadObject(h, out CadObject x)) Rehandle(x, 0);
		}

		void Rehandle(CadObject o, ulong handle)
		{
			if (o.Handle == handle) return;
			Document.RemoveCadObject(o);
			o.Handle = handle;
			Document.RegisterCadObject(o);
		}

		public CadObject Lookup(ulong handle)
		{
			lock (_read) return _read.TryGetValue(handle, out var o) ? o : null;
		}

		/// <summary>Work that waits for every record; with first, it runs before the rest (dictionary entries).</summary>
		public void Later(Action a, bool first = false)
		{
			lock (_later) (first ? _first : _later).Add(a);
		}

		readonly List<Action> _first = new List<Action>();

		/// <summary>The records of unknown kinds that a reader kept for each document: entities, then objects.</summary>
		public static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadDocument, DxfContext> Kept
			= new System.Runtime.CompilerServices.ConditionalWeakTable<CadDocument, DxfContext>();

		public readonly List<DxfRecord> UnknownEntities = new List<DxfRecord>();

		public readonly List<DxfRecord> UnknownObjects = new List<DxfRecord>();

		/// <summary>Whether the entities being written are those of the paper space block (group 67).</summary>
		public bool InPaperSpace;

		/// <summary>The document's entry of that type and name, or null.</summary>
		public TableEntry Entry(Type type, string name)
		{
			lock (this)
			{
				TableEntry e = null;
				bool found = type == typeof(Layer) ? Document.Layers.TryGetValue(name, out var l) && (e = l) != null
					: type == typeof(LineType) ? Document.LineTypes.TryGetValue(name, out var lt) && (e = lt) != null
					: type == typeof(TextStyle) ? Document.TextStyles.TryGetValue(name, out var ts) && (e = ts) != null
					: type == typeof(DimensionStyle) ? Document.DimensionStyles.TryGetValue(name, out var ds) && (e = ds) != null
					: type == typeof(BlockRecord) ? Document.BlockRecords.TryGetValue(name, out var b) && (e = b) != null
					: type == typeof(AppId) ? Document.AppIds.TryGetValue(name, out var a) && (e = a) != null
					: type == typeof(VPort) ? Document.VPorts.TryGetValue(name, out var vp) && (e = vp) != null
					: type == typeof(View) ? Document.Views.TryGetValue(name, out var v) && (e = v) != null
					: type == typeof(UCS) && Document.UCSs.TryGetValue(name, out var u) && (e = u) != null;
				return found ? e : null;
			}
		}

		/// <summary>Adds an entry to its table unless the table holds it already.</summary>
		public void AddEntry(TableEntry e)
		{
			lock (this)
			{
				if (Entry(e.GetType(), e.Name) != null) return;
				switch (e)
				{
					case Layer l: Document.Layers.Add(l); break;
					case LineType lt: Document.LineTypes.Add(lt); break;
					case TextStyle ts: Document.TextStyles.Add(ts); break;
					case DimensionStyle ds: Document.DimensionStyles.Add(ds); break;
					case BlockRecord b: Document.BlockRecords.Add(b); break;
					case AppId a: Document.AppIds.Add(a); break;
					case VPort vp: Document.VPorts.Add(vp); break;
					case View v: Document.Views.Add(v); break;
					case UCS u: Document.UCSs.Add(u); break;
				}
			}
		}

		/// <summary>The document's entry of that name, made and added when the tables lack it.</summary>
		T Named<T>(string name, Func<string, T> create) where T : TableEntry
		{
			lock (this)
			{
				if (Entry(typeof(T), name) is T t) return t;
				t = create(name);
				AddEntry(t);
				return t;
			}
		}

		public Layer Layer(string name) => Named(name, n => new Layer(n));

		public LineType LineType(string name) => Named(name, n => new LineType(n));

		public TextStyle TextStyle(string name) => Named(name, n => new TextStyle(n));

		public DimensionStyle DimensionStyle(string name) => Named(name, n => new DimensionStyle(n));

		public BlockRecord Block(string name) => Entry(typeof(BlockRecord), name) as BlockRecord;

		/// <summary>Runs the work that waited for every record, reporting what fails.</summary>
		public void RunLater()
		{
			foreach (var a in _first.Concat(_later))
			{
				try { a(); }
				catch (Exception ex) { Notify("A reference could not be set: " + ex.Message, NotificationType.Warning, ex); }
			}
			_first.Clear();
			_later.Clear();
		}
	}
}
