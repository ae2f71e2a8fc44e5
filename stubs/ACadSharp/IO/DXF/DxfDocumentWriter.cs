// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>Writes a whole document, section by section, as ASCII DXF.</summary>
	internal sealed class DxfDocumentWriter
	{
		readonly DxfStreamWriter _w;
		readonly CadDocument _doc;
		readonly DxfContext _c;
		readonly DwgPreview _preview;
		long _done, _total;

		public DxfDocumentWriter(DxfStreamWriter writer, CadDocument document, DxfContext context, DwgPreview preview)
		{
			_w = writer;
			_doc = document;
			_c = context;
			_preview = preview;
		}

		public void Write()
		{
			_total = _doc.BlockRecords.Sum(b => (long)b.Entities.Count()) + 1;
			ulong propsHandle = _c.PropsHandle = _doc.Header.HandleSeed;
			_doc.Header.HandleSeed = propsHandle + 1;

			Section("HEADER", () => DxfHeader.Write(_w, _doc.Header));
			// This stub always writes the CLASSES section empty, while ACadSharp writes the
			// document's class entries into it.
			Section("CLASSES", () => { });
			Section("TABLES", WriteTables);
			Section("BLOCKS", WriteBlocks);
			Section("ENTITIES", () =>
			{
				foreach (var e in _doc.ModelSpace.Entities) WriteEntity(e, _doc.ModelSpace);
				_c.InPaperSpace = true;
				foreach (var e in _doc.PaperSpace.Entities) WriteEntity(e, _doc.PaperSpace);
				if (DxfContext.Kept.TryGetValue(_doc, out var kept)) kept.UnknownEntities.ForEach(WriteKept);
			});
			Section("OBJECTS", () => WriteObjects(propsHandle));
			if (_preview?.RawImage != null) Section("THUMBNAILIMAGE", () =>
			{
				_w.Write(90, _preview.RawImage.Length);
				_w.WriteBinary(310, _preview.RawImage);
			});
			_w.Write(0, "EOF");
			_w.Flush();
		}

		void Section(string name, Action body)
		{
			_w.Write(0, "SECTION");
			_w.Write(2, name);
			body();
			_w.Write(0, "ENDSEC");
		}

		IEnumerable<TableEntry> Entries() => new IEnumerable<TableEntry>[]
		{
			_doc.VPorts, _doc.LineTypes, _doc.Layers, _doc.TextStyles, _doc.Views, _doc.UCSs, _doc.AppIds, _doc.DimensionStyles, _doc.BlockRecords,
		}.SelectMany(t => t);

		void WriteTables()
		{
			Table("VPORT", _doc.VPorts);
			Table("LTYPE", _doc.LineTypes);
			Table("LAYER", _doc.Layers);
			Table("STYLE", _doc.TextStyles);
			Table("VIEW", _doc.Views);
			Table("UCS", _doc.UCSs);
			Table("APPID", _doc.AppIds);
			Table("DIMSTYLE", _doc.DimensionStyles);
			Table("BLOCK_RECORD", _doc.BlockRecords);
		}

		void Table<T>(string name, IEnumerable<T> entries) where T : TableEntry
		{
			var list = entries.ToList();
			var table = entries as CadObject;
			_w.Write(0, "TABLE");
			_w.Write(2, name);
			_w.Write(5, _c.HandleOf(table));
			// The table's own extension dictionary (the layer states of the LAYER table).
			if (table.XDictionary != null)
			{
				_w.Write(102, "{ACAD_XDICTIONARY");
				_w.Write(360, _c.HandleOf(table.XDictionary));
				_w.Write(102, "}");
				_c.Referenced.Add(table.XDictionary);
			}
			_w.Write(330, 0UL);
			_w.Write(100, "AcDbSymbolTable");
			_w.Write(70, list.Count);
			foreach (var e in list) WriteRecord(e, DxfMaps.For(e.GetType()));
			_w.Write(0, "ENDTAB");
		}

		void WriteBlocks()
		{
			foreach (var b in _doc.BlockRecords)
			{
				_c.BlockName = b.Name;
				WriteRecord(b.BlockEntity, DxfMaps.For(b.BlockEntity.GetType()), b);
				if (b != _doc.ModelSpace && b != _doc.PaperSpace)
					foreach (var e in b.Entities) WriteEntity(e, b);
				_w.Write(0, "ENDBLK");
				_w.Write(5, _c.HandleOf(b.BlockEnd));
				_w.Write(330, _c.HandleOf(b));
				_w.Write(100, "AcDbEntity");
				_w.Write(8, b.BlockEntity.Layer?.Name ?? "0");
				_w.Write(100, "AcDbBlockEnd");
			}
		}

		void WriteEntity(Entity e, BlockRecord owner)
		{
			DalmerixProgress.Report("write", ++_done, _total);
			var map = DxfMaps.For(e.GetType());
			if (map == null)
			{
				_c.Notify($"{e.GetType().Name} {e.Handle:X} is not written: the DXF writer has no groups for it.", NotificationType.NotImplemented);
				return;
			}
			WriteRecord(e, map, owner);
		}

		/// <summary>One record: name, handle, extension dictionary, reactors, owner, groups, extended data, then its children.</summary>
		void WriteRecord(CadObject o, DxfMap map, CadObject owner = null)
		{
			_w.Write(0, map.DxfName);
			_w.Write(o is DimensionStyle ? 105 : 5, _c.HandleOf(o));
			if (o.XDictionary != null)
			{
				_w.Write(102, "{ACAD_XDICTIONARY");
				_w.Write(360, _c.HandleOf(o.XDictionary));
				_w.Write(102, "}");
			}
			var reactors = o.Reactors.Where(r => r.Handle != 0).ToList();
			if (reactors.Count > 0)
			{
				_w.Write(102, "{ACAD_REACTORS");
				reactors.ForEach(r => _w.Write(330, r.Handle));
				_w.Write(102, "}");
			}
			_w.Write(330, _c.HandleOf(owner ?? o.Owner));
			map.WriteFields(_w, o, _c);
			WriteXData(o);
			if (map.ChildrenOf == null) return;
			var children = map.ChildrenOf(o).ToList();
			if (children.Count == 0 && o is Insert) return;
			foreach (var child in children) WriteRecord(child, map.ChildMap, o);
			_w.Write(0, "SEQEND");
			// Every SEQEND gets handle 0 here, so it never has a handle of its own. ACadSharp
			// keeps a Seqend entity with its own handle for it.
			_w.Write(5, 0UL);
			_w.Write(330, _c.HandleOf(o));
			_w.Write(100, "AcDbEntity");
			_w.Write(8, (o as Entity)?.Layer?.Name ?? "0");
		}

		void WriteXData(CadObject o)
		{
			foreach (var kv in o.ExtendedData)
			{
				_w.Write(1001, kv.Key.Name);
				foreach (var r in kv.Value.Records)
				{
					switch (r.RawValue)
					{
						case XYZ p: _w.Write((int)r.Code, p); break;
						// A layer goes by its name.
						case ulong h when r is ExtendedDataLayer: _w.Write(1003, _doc.GetCadObject<Layer>(h)?.Name ?? ""); break;
						case ulong h: _w.Write((int)r.Code, h); break;
						default: _w.Write((int)r.Code, r.RawValue); break;
					}
				}
			}
		}

		void WriteObjects(ulong propsHandle)
		{
			var root = _doc.RootDictionary;
			var written = new HashSet<CadObject>();
			var queue = new List<CadObject> { root };
			// Extension dictionaries of everything in the tables, blocks and entities.
			queue.AddRange(Entries().Cast<CadObject>().Concat(_doc.BlockRecords.SelectMany(b => b.Entities)).Select(e => e.XDictionary).Where(x => x != null));
			for (int i = 0; ; i++)
			{
				// Then the objects of the drawing that members refer to and no dictionary holds.
				if (i == queue.Count) queue.AddRange(_c.Referenced.Except(written));
				if (i == queue.Count) break;
				var o = queue[i];
				if (!written.Add(o)) continue;
				var map = DxfMaps.For(o.GetType());
				if (map == null)
				{
					_c.Notify($"{o.GetType().Name} {o.Handle:X} is not written: the DXF writer has no groups for it.", NotificationType.NotImplemented);
					continue;
				}
				WriteRecord(o, map);
				if (o is CadDictionary d) queue.InsertRange(i + 1, d.Cast<CadObject>());
				if (o.XDictionary != null) queue.Add(o.XDictionary);
			}
			WriteSummary(propsHandle, root);
			if (DxfContext.Kept.TryGetValue(_doc, out var kept)) kept.UnknownObjects.ForEach(WriteKept);
		}

		/// <summary>A record of a kind the reader did not know, written back as it was read.</summary>
		void WriteKept(DxfRecord r)
		{
			_w.Write(0, r.Name);
			foreach (var p in r.Pairs) _w.Write(p.Code, p.Value);
		}

		/// <summary>The drawing's properties, as the record DWGPROPS of the root dictionary.</summary>
		void WriteSummary(ulong handle, CadObject root)
		{
			var s = _doc.SummaryInfo;
			_w.Write(0, "XRECORD");
			_w.Write(5, handle);
			_w.Write(330, _c.HandleOf(root));
			_w.Write(100, "AcDbXrecord");
			_w.Write(1, "DWGPROPS COOKIE");
			_w.Write(2, s.Title);
			_w.Write(3, s.Subject);
			_w.Write(4, s.Author);
			_w.Write(6, s.Comments);
			_w.Write(7, s.Keywords);
			_w.Write(8, s.LastSavedBy);
			_w.Write(9, s.RevisionNumber);
			_w.Write(40, s.CreatedDate.ToOADate());
			_w.Write(41, s.ModifiedDate.ToOADate());
			foreach (var kv in s.Properties) _w.Write(300, kv.Key + "=" + kv.Value);
		}
	}
}
