// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace ACadSharp.IO.DXF
{
	/// <summary>Reads an ASCII DXF text into a new document: first every record, then the objects.</summary>
	internal sealed class DxfDocumentReader
	{
		readonly DxfStreamReader _r;
		readonly CadReaderConfiguration _config;
		readonly NotificationEventHandler _notification;
		readonly object _sender;

		readonly Dictionary<string, List<DxfPair>> _header = new Dictionary<string, List<DxfPair>>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, List<DxfRecord>> _sections = new Dictionary<string, List<DxfRecord>>();
		DxfContext _c;
		CadDocument _doc;
		readonly HashSet<ulong> _handles = new HashSet<ulong>();

		public DxfDocumentReader(DxfStreamReader reader, CadReaderConfiguration config, object sender, NotificationEventHandler notification)
		{
			_r = reader;
			_config = config ?? new CadReaderConfiguration();
			_sender = sender;
			_notification = notification;
		}

		/// <summary>The groups of the THUMBNAILIMAGE section, or null.</summary>
		public List<DxfRecord> Thumbnail => _sections.TryGetValue("THUMBNAILIMAGE", out var t) ? t : null;

		/// <summary>Reads the groups into records, section by section, up to EOF.</summary>
		public void ReadRecords()
		{
			List<DxfRecord> section = null;
			DxfRecord record = null;
			string variable = null;
			long n = 0;
			for (var p = _r.Read(); p != null; p = _r.Read())
			{
				var g = p.Value;
				if (++n % 4096 == 0) DalmerixProgress.Report("read", n, _r.Count);
				if (g.Code == 999) continue;
				if (g.Code == 0 && g.Value == "EOF") break;
				if (g.Code == 0 && g.Value == "SECTION")
				{
					var name = _r.Read();
					if (name?.Code != 2) throw new FormatException($"Line {_r.Line}: a SECTION has no name.");
					section = _sections[name.Value.Value] = new List<DxfRecord>();
					record = null;
					if (name.Value.Value == "THUMBNAILIMAGE") section.Add(record = new DxfRecord("THUMBNAILIMAGE"));
					continue;
				}
				if (g.Code == 0 && g.Value == "ENDSEC") { section = null; record = null; continue; }
				if (section == null) throw new FormatException($"Line {_r.Line}: group {g.Code} stands outside a section.");
				if (_sections.TryGetValue("HEADER", out var h) && h == section)
				{
					if (g.Code == 9) _header[variable = g.Value] = new List<DxfPair>();
					else if (variable != null) _header[variable].Add(g);
					continue;
				}
				if (g.Code == 5 || g.Code == 105) _handles.Add(g.AsHandle);
				if (g.Code == 0) section.Add(record = new DxfRecord(g.Value));
				else record?.Pairs.Add(g);
			}
		}

		public CadDocument Build()
		{
			_doc = new CadDocument();
			_c = new DxfContext(_doc, _sender, _notification);
			DxfHeader.Read(_header, _doc.Header, _c);
			// New objects of the document take handles above every handle of the file, and the objects
			// it made itself leave the file's handles (in the same order whether or not records are
			// then built in parallel).
			_doc.Header.HandleSeed = _handles.DefaultIfEmpty().Max() + 1;
			_handles.Remove(0);
			_c.Free(_handles);
			// ReadRecords gathers the CLASSES section, but this stub never builds it into the
			// document. ACadSharp's reader fills the document's class collection from it.
			ReadTables(Records("TABLES"));
			ReadBlocks(Records("BLOCKS"));
			ReadEntities(Records("ENTITIES"), null);
			ReadObjects(Records("OBJECTS"));
			_c.RunLater();
			if (_c.UnknownEntities.Count + _c.UnknownObjects.Count > 0) DxfContext.Kept.AddOrUpdate(_doc, _c);
			return _doc;
		}

		List<DxfRecord> Records(string section) => _sections.TryGetValue(section, out var l) ? l : new List<DxfRecord>();

		/// <summary>What every record has: handle, extension dictionary, reactors, owner, extended data; the rest is left for the map.</summary>
		ulong ReadCommon(DxfRecord r, CadObject o, out ulong owner)
		{
			ulong handle = 0;
			owner = 0;
			var rest = new List<DxfPair>();
			bool marker = false;
			for (int i = 0; i < r.Pairs.Count; i++)
			{
				var p = r.Pairs[i];
				if ((p.Code == 5 || p.Code == 105) && handle == 0) { handle = p.AsHandle; continue; }
				if (p.Code == 100) marker = true;
				if (p.Code == 330 && !marker && owner == 0) { owner = p.AsHandle; continue; }
				if (p.Code == 102 && p.Value.StartsWith("{"))
				{
					string group = p.Value;
					for (i++; i < r.Pairs.Count && r.Pairs[i].Code != 102; i++)
					{
						ulong h = r.Pairs[i].AsHandle;
						if (group == "{ACAD_XDICTIONARY") _c.Later(() => SetXDictionary(o, h));
						else if (group == "{ACAD_REACTORS") _c.Later(() => { if (_c.Lookup(h) is CadObject x) o.AddReactor(x); });
					}
					continue;
				}
				if (p.Code == 1001) { ReadXData(r.Pairs.Skip(i).ToList(), o); break; }
				rest.Add(p);
			}
			r.Pairs.Clear();
			r.Pairs.AddRange(rest);
			if (o != null) _c.Claim(handle, o);
			return handle;
		}

		void SetXDictionary(CadObject o, ulong h)
		{
			if (_c.Lookup(h) is not CadDictionary read) return;
			var x = o.XDictionary ?? o.CreateExtendedDictionary();
			_c.Claim(h, x);
			foreach (var e in read.ToList()) { read.Remove(e.Name); x.Add(e); }
		}

		void ReadXData(List<DxfPair> pairs, CadObject o)
		{
			string app = null;
			var records = new List<ExtendedDataRecord>();
			void Flush()
			{
				if (app != null && !o.ExtendedData.ContainsKeyName(app)) o.ExtendedData.Add(app, new ExtendedData(records));
				records = new List<ExtendedDataRecord>();
			}
			var r = new DxfRecord("XDATA");
			r.Pairs.AddRange(pairs);
			for (r.Index = 0; r.Index < r.Pairs.Count; r.Index++)
			{
				var p = r.Current;
				switch (p.Code)
				{
					case 1001: Flush(); app = p.Value; break;
					case 1000: records.Add(new ExtendedDataString(p.Value)); break;
					case 1002: records.Add(new ExtendedDataControlString(p.Value == "}")); break;
					case 1003:
						records.Add(new ExtendedDataLayer(_c.Layer(p.Value).Handle));
						break;
					case 1005: records.Add(new ExtendedDataHandle(p.AsHandle)); break;
					case 1010: records.Add(new ExtendedDataCoordinate(r.Point())); break;
					case 1011: records.Add(new ExtendedDataWorldCoordinate(r.Point())); break;
					case 1012: records.Add(new ExtendedDataDisplacement(r.Point())); break;
					case 1013: records.Add(new ExtendedDataDirection(r.Point())); break;
					case 1040: records.Add(new ExtendedDataReal(p.AsDouble)); break;
					case 1041: records.Add(new ExtendedDataDistance(p.AsDouble)); break;
					case 1042: records.Add(new ExtendedDataScale(p.AsDouble)); break;
					case 1070: records.Add(new ExtendedDataInteger16(p.AsShort)); break;
					case 1071: records.Add(new ExtendedDataInteger32(p.AsInt)); break;
					default: _c.Notify($"Extended data group {p.Code} is not read.", NotificationType.NotImplemented); break;
				}
			}
			Flush();
		}

		void ReadTables(List<DxfRecord> records)
		{
			foreach (var r in records)
			{
				// The LAYER table keeps its extension dictionary (the layer states).
				if (r.Name == "TABLE" && r.Find(2) == "LAYER") ReadCommon(r, _doc.Layers, out _);
				if (r.Name == "TABLE" || r.Name == "ENDTAB") continue;
				var map = DxfMaps.For(r.Name);
				if (map == null) { _c.Notify($"Table entry {r.Name} is not read.", NotificationType.NotImplemented); continue; }
				try { ReadEntry(r, map); }
				catch (Exception ex) { _c.Notify($"Table entry {r.Name} {r.Find(2)} could not be read: {ex.Message}", NotificationType.Error, ex); }
			}
		}

		/// <summary>An entry the new document already holds (layer 0, Standard …) takes the file's groups.</summary>
		void ReadEntry(DxfRecord r, DxfMap map)
		{
			string name = r.Find(2) ?? "";
			var entry = _c.Entry(map.Type, name) ?? (TableEntry)Activator.CreateInstance(map.Type, name);
			entry.Name = name;
			ReadCommon(r, entry, out _);
			map.ReadFields(r, entry, _c);
			_c.AddEntry(entry);
		}

		void ReadBlocks(List<DxfRecord> records)
		{
			var inBlock = new List<DxfRecord>();
			BlockRecord block = null;
			foreach (var r in records)
			{
				if (r.Name == "BLOCK")
				{
					string name = r.Find(2) ?? "";
					block = (BlockRecord)_c.Entry(typeof(BlockRecord), name);
					if (block == null) { block = new BlockRecord(name); _c.AddEntry(block); }
					ReadCommon(r, block.BlockEntity, out _);
					DxfMaps.For(block.BlockEntity.GetType()).ReadFields(r, block.BlockEntity, _c);
					inBlock.Clear();
				}
				else if (r.Name == "ENDBLK")
				{
					if (block == null) continue;
					ReadCommon(r, block.BlockEnd, out _);
					ReadEntities(inBlock, block);
					block = null;
				}
				else inBlock.Add(r);
			}
		}

		/// <summary>Builds the entities of the records (on several threads when set), then gives each to its block in order.</summary>
		void ReadEntities(List<DxfRecord> records, BlockRecord block)
		{
			var built = new (Entity Entity, ulong Owner, DxfMap Map)[records.Count];
			var children = records.Select((r, i) => i > 0 && (r.Name == "ATTRIB" || r.Name == "VERTEX" || r.Name == "SEQEND")).ToArray();
			void Build(int i)
			{
				var r = records[i];
				if (children[i] || r.Name == "SEQEND") return;
				built[i] = BuildEntity(r, DxfMaps.For(r), block);
			}
			_c.Build(records.Count, DalmerixReadOptions.ParallelObjects, Build);
			for (int i = 0; i < records.Count; i++)
			{
				DalmerixProgress.Report("build", i + 1, records.Count);
				var (e, owner, map) = built[i];
				if (e == null) continue;
				// The attributes or vertices that follow, up to SEQEND.
				for (int j = i + 1; j < records.Count && children[j]; j++)
				{
					if (records[j].Name == "SEQEND") { ReadCommon(records[j], null, out _); break; }
					if (map.ChildMap != null) map.AddChild(e, BuildEntity(records[j], map.ChildMap, block).Entity);
				}
				var target = block ?? (_c.Lookup(owner) as BlockRecord) ?? (records[i].Find(67) == "1" ? _doc.PaperSpace : _doc.ModelSpace);
				target.Entities.Add(e);
			}
		}

		(Entity Entity, ulong Owner, DxfMap Map) BuildEntity(DxfRecord r, DxfMap map, BlockRecord block)
		{
			if (map == null || !typeof(Entity).IsAssignableFrom(map.Type))
			{
				_c.Notify($"Entity {r.Name} is not read.", NotificationType.NotImplemented);
				// With KeepUnknownEntities set, this stub keeps only the raw record, and only for
				// entities outside blocks, so the writer can copy it back. ACadSharp instead adds
				// an UnknownEntity object to the document.
				if (_config.KeepUnknownEntities && block == null) lock (_c.UnknownEntities) _c.UnknownEntities.Add(r);
				return default;
			}
			try
			{
				var e = (Entity)map.Create();
				ReadCommon(r, e, out ulong owner);
				map.ReadFields(r, e, _c);
				return (e, owner, map);
			}
			catch (Exception ex)
			{
				_c.Notify($"Entity {r.Name} could not be read: {ex.Message}", NotificationType.Error, ex);
				return default;
			}
		}

		void ReadObjects(List<DxfRecord> records)
		{
			CadDictionary root = null;
			foreach (var r in records)
			{
				if (r.Name == "XRECORD" && r.Find(1) == "DWGPROPS COOKIE") { ReadSummary(r); continue; }
				var map = DxfMaps.For(r.Name);
				if (map == null || typeof(Entity).IsAssignableFrom(map.Type))
				{
					_c.Notify($"Object {r.Name} is not read.", NotificationType.NotImplemented);
					// In the same way, an unknown object is kept here only as its raw record, and
					// it is written back after the known objects. ACadSharp makes an
					// UnknownNonGraphicalObject for it.
					if (_config.KeepUnknownNonGraphicalObjects) _c.UnknownObjects.Add(r);
					continue;
				}
				try
				{
					var o = map.Create();
					ReadCommon(r, o, out _);
					if (o is XRecord x) DxfMaps.ReadEntries(r, x);
					else map.ReadFields(r, o, _c);
					root ??= o as CadDictionary;
				}
				catch (Exception ex) { _c.Notify($"Object {r.Name} could not be read: {ex.Message}", NotificationType.Error, ex); }
			}
			if (root != null) _c.Later(() => { _c.Claim(root.Handle, _doc.RootDictionary); Merge(root, _doc.RootDictionary); });
		}

		/// <summary>The drawing's properties from the record DWGPROPS.</summary>
		void ReadSummary(DxfRecord r)
		{
			string S(int code) => r.Find(code) ?? "";
			DateTime D(int code) => r.Find(code) is string v ? DateTime.FromOADate(new DxfPair(code, v).AsDouble) : DateTime.Now;
			_doc.SummaryInfo = new CadSummaryInfo
			{
				Title = S(2), Subject = S(3), Author = S(4), Comments = S(6), Keywords = S(7), LastSavedBy = S(8),
				RevisionNumber = S(9), CreatedDate = D(40), ModifiedDate = D(41),
				Properties = r.Pairs.Where(p => p.Code == 300 && p.Value.Contains('='))
					.Select(p => p.Value.Split('=', 2)).GroupBy(kv => kv[0]).ToDictionary(g => g.Key, g => g.First()[1]),
			};
		}

		/// <summary>Puts the file's dictionary entries into the new document's: dictionaries merge, other entries replace;
		/// the layouts are the file's alone, so a default layout the file doesn't hold goes.</summary>
		void Merge(CadDictionary from, CadDictionary into)
		{
			foreach (var e in from.ToList())
			{
				from.Remove(e.Name);
				if (e is CadDictionary d && into.TryGetEntry(e.Name, out CadDictionary have))
				{
					_c.Claim(d.Handle, have);
					if (e.Name == CadDictionary.AcadLayout) foreach (var n in have.EntryNames.Where(n => !d.ContainsKey(n)).ToList()) have.Remove(n);
					Merge(d, have);
					continue;
				}
				if (into.ContainsKey(e.Name)) into.Remove(e.Name);
				into.Add(e);
			}
		}
	}
}
