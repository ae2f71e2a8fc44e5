// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using System.Reflection;
using ACadSharp.Objects;
using CSMath;

namespace ACadSharp.IO.DXF
{
	internal static partial class DxfMaps
	{
		/// <summary>Every kind of record, by the static fields of this class.</summary>
		static List<DxfMap> _all;

		static List<DxfMap> All => _all ??= typeof(DxfMaps).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
			.Where(f => typeof(DxfMap).IsAssignableFrom(f.FieldType)).Select(f => (DxfMap)f.GetValue(null))
			.Where(m => m?.DxfName != null).ToList();

		static readonly object Lock = new object();

		static Dictionary<string, DxfMap> _generic;

		/// <summary>
		/// The kinds with no groups of their own here, one for each concrete class of the library,
		/// named by the object's name, or by its class name where that name is taken.
		/// </summary>
		static Dictionary<string, DxfMap> Generic()
		{
			if (_generic != null) return _generic;
			var types = typeof(CadObject).Assembly.GetTypes().Where(t => typeof(CadObject).IsAssignableFrom(t) && !t.IsAbstract
				&& !t.ContainsGenericParameters && t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) != null
				&& All.All(m => m.Type != t)).ToList();
			var names = types.Select(t => (Type: t, Name: NameOf(t))).ToList();
			var generic = new Dictionary<string, DxfMap>();
			foreach (var (t, n) in names)
			{
				string name = n == null || All.Any(m => m.DxfName == n) || names.Count(x => x.Name == n) > 1 ? t.Name.ToUpperInvariant() : n;
				generic[name] = new DxfGenericMap(t, name, BaseOf(t));
			}
			return _generic = generic;
		}

		static string NameOf(Type t)
		{
			try { return ((CadObject)Activator.CreateInstance(t, true)).ObjectName; }
			catch (Exception) { return null; }
		}

		/// <summary>The map of the nearest base type that has groups of its own.</summary>
		static DxfMap BaseOf(Type type)
		{
			for (var t = type.BaseType; t != null; t = t.BaseType)
			{
				if (t == typeof(Entities.Entity)) return EntityMap;
				var m = All.FirstOrDefault(x => x.Type == t);
				if (m != null) return m;
			}
			return null;
		}

		static readonly Dictionary<DxfMap, DxfMap> _rest = new Dictionary<DxfMap, DxfMap>();

		/// <summary>A kind whose groups hold some members only, with its other members as named groups.</summary>
		static DxfMap WithRest(DxfMap m)
		{
			// A DIMENSION's kind is looked up here by records built on several threads.
			lock (Lock) return m?.Covered == null || m.DxfName == null ? m
				: _rest.TryGetValue(m, out var r) ? r
				: _rest[m] = new DxfGenericMap(m.Type, m.DxfName, m, m.Covered) { ChildrenOf = m.ChildrenOf, AddChild = m.AddChild, ChildMap = m.ChildMap };
		}

		/// <summary>The kind of a record name (LINE, LAYER, DICTIONARY …), or null.</summary>
		public static DxfMap For(string dxfName)
		{
			lock (Lock) return WithRest(All.FirstOrDefault(m => m.DxfName == dxfName)) ?? (Generic().TryGetValue(dxfName, out var g) ? g : null);
		}

		/// <summary>The kind of a record; a POLYLINE is three-dimensional by its flags (70, bit 8), a DIMENSION's kind is in its flags.</summary>
		public static DxfMap For(DxfRecord r) => r.Name switch
		{
			"POLYLINE" => r.Pairs.Any(p => p.Code == 70 && (p.AsInt & 8) != 0) ? Polyline3DMap : Polyline2DMap,
			"DIMENSION" => WithRest(DimensionKind(r)),
			_ => For(r.Name),
		};

		/// <summary>The kind of a type: its own groups, or the groups of its members after those of its mapped base.</summary>
		public static DxfMap For(Type type)
		{
			lock (Lock) return WithRest(All.FirstOrDefault(x => x.Type == type)) ?? Generic().Values.FirstOrDefault(m => m.Type == type);
		}

		static readonly DxfMap<CadDictionary> DictionaryMap = new DxfMap<CadDictionary>("DICTIONARY", null, () => new CadDictionary())
			.Sub("AcDbDictionary").Whole()
			.Bool(280, o => o.HardOwnerFlag, (o, v) => o.HardOwnerFlag = v)
			.Int(281, o => (long)o.ClonningFlags, (o, v) => o.ClonningFlags = (DictionaryCloningFlags)v)
			.Field(3, (w, o, c) =>
			{
				foreach (var e in o)
				{
					w.Write(3, e.Name);
					w.Write(o.HardOwnerFlag ? 360 : 350, c.HandleOf(e));
				}
				if (o == c.Document.RootDictionary && c.PropsHandle != 0) { w.Write(3, "DWGPROPS"); w.Write(350, c.PropsHandle); }
			}, (r, o, c) =>
			{
				string name = r.Current.Value;
				ulong h = (r.Take(350) ?? r.Take(360))?.AsHandle ?? 0;
				c.Later(() => { if (c.Lookup(h) is NonGraphicalObject e) { e.Name = name; o.Add(e); } }, true);
			});

		static readonly DxfMap<XRecord> XRecordMap = new DxfMap<XRecord>("XRECORD", null, () => new XRecord())
			.Sub("AcDbXrecord").Whole()
			.Int(280, o => (long)o.ClonningFlags, null)
			.Field(-1, (w, o, c) =>
			{
				foreach (var e in o.Entries)
				{
					switch (e.Value)
					{
						case XYZ p: w.Write(e.Code, p); break;
						case XY p: w.Write(e.Code, p); break;
						case CadObject x: w.Write(e.Code, x.Handle); break;
						default: w.Write(e.Code, e.Value); break;
					}
				}
			}, null);

		static readonly DxfMap<Group> GroupMap = new DxfMap<Group>("GROUP", null, () => new Group()).Sub("AcDbGroup")
			.Str(300, o => o.Description, (o, v) => o.Description = v)
			.Int(70, o => o.IsUnnamed ? 1 : 0, null)
			.Bool(71, o => o.Selectable, (o, v) => o.Selectable = v)
			.Field(340, (w, o, c) => { foreach (var e in o.Entities) w.Write(340, e.Handle); },
				(r, o, c) => { ulong h = r.Current.AsHandle; c.Later(() => { if (c.Lookup(h) is Entities.Entity e) o.Add(e); }); });

		static readonly DxfMap<MLineStyle> MLineStyleMap = new DxfMap<MLineStyle>("MLINESTYLE", null, () => new MLineStyle()).Sub("AcDbMlineStyle")
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (MLineStyleFlags)v)
			.Str(3, o => o.Description, (o, v) => o.Description = v)
			.Field(62, (w, o, c) => WriteColor(w, 62, o.FillColor), (r, o, c) => o.FillColor = ReadColor(r))
			.Deg(51, o => o.StartAngle, (o, v) => o.StartAngle = v)
			.Deg(52, o => o.EndAngle, (o, v) => o.EndAngle = v)
			.Field(71, (w, o, c) =>
			{
				w.Write(71, o.Elements.Count());
				foreach (var e in o.Elements)
				{
					w.Write(49, e.Offset);
					WriteColor(w, 62, e.Color);
					w.Write(6, e.LineType?.Name ?? "ByLayer");
				}
			}, (r, o, c) =>
			{
				for (int n = r.Current.AsInt; n > 0 && r.Take(49) is DxfPair offset; n--)
				{
					var e = new MLineStyle.Element { Offset = offset.AsDouble };
					if (r.Take(62) != null) e.Color = ReadColor(r);
					if (r.Take(6) is DxfPair lt) e.LineType = c.LineType(lt.Value);
					o.AddElement(e);
				}
			});

		static readonly DxfMap<SortEntitiesTable> SortEntitiesMap = new DxfMap<SortEntitiesTable>("SORTENTSTABLE", null, () => new SortEntitiesTable())
			.Sub("AcDbSortentsTable")
			.Ref(330, o => o.BlockOwner, (o, v) => o.BlockOwner = v)
			.Field(331, (w, o, c) => { foreach (var s in o) { w.Write(331, s.Entity.Handle); w.Write(5, s.SortHandle); } }, (r, o, c) =>
			{
				ulong h = r.Current.AsHandle, sort = r.Handle(5);
				c.Later(() => { if (c.Lookup(h) is Entities.Entity e) o.Add(e, sort); });
			});

		static readonly DxfMap<Scale> ScaleMap = new DxfMap<Scale>("SCALE", null, () => new Scale()).Sub("AcDbScale")
			.Int(70, o => 0, null)
			.Str(300, o => o.Name, (o, v) => o.Name = v)
			.Dbl(140, o => o.PaperUnits, (o, v) => o.PaperUnits = v)
			.Dbl(141, o => o.DrawingUnits, (o, v) => o.DrawingUnits = v)
			.Bool(290, o => o.IsUnitScale, (o, v) => o.IsUnitScale = v);

		static readonly DxfMap<DictionaryVariable> DictionaryVariableMap = new DxfMap<DictionaryVariable>("DICTIONARYVAR", null, () => new DictionaryVariable())
			.Sub("DictionaryVariables")
			.Int(280, o => o.ObjectSchemaNumber, (o, v) => o.ObjectSchemaNumber = (short)v)
			.Str(1, o => o.Value, (o, v) => o.Value = v);

		static readonly DxfMap<ImageDefinition> ImageDefinitionMap = new DxfMap<ImageDefinition>("IMAGEDEF", null, () => new ImageDefinition())
			.Sub("AcDbRasterImageDef")
			.Int(90, o => 0, null)
			.Str(1, o => o.FileName, (o, v) => o.FileName = v)
			.Pt2(10, o => o.Size, (o, v) => o.Size = v)
			.Pt2(11, o => o.DefaultSize, (o, v) => o.DefaultSize = v)
			.Bool(280, o => o.IsLoaded, (o, v) => o.IsLoaded = v);

		/// <summary>LAYOUT: its plot settings (AcDbPlotSettings), then the sheet (AcDbLayout) with the block that holds it.</summary>
		static readonly DxfMap<Layout> LayoutMap = new DxfMap<Layout>("LAYOUT", null, () => new Layout()).Sub("AcDbPlotSettings")
			.Str(1, o => o.PageName, (o, v) => o.PageName = v)
			.Str(2, o => o.SystemPrinterName, (o, v) => o.SystemPrinterName = v)
			.Str(4, o => o.PaperSize, (o, v) => o.PaperSize = v)
			.Str(6, o => o.PlotViewName, (o, v) => o.PlotViewName = v)
			.Field(40, (w, o, c) =>
			{
				var m = o.UnprintableMargin;
				w.Write(40, m.Left); w.Write(41, m.Bottom); w.Write(42, m.Right); w.Write(43, m.Top);
			}, (r, o, c) => o.UnprintableMargin = new PaperMargin(r.Current.AsDouble, r.Take(41)?.AsDouble ?? 0, r.Take(42)?.AsDouble ?? 0, r.Take(43)?.AsDouble ?? 0))
			.Dbl(44, o => o.PaperWidth, (o, v) => o.PaperWidth = v)
			.Dbl(45, o => o.PaperHeight, (o, v) => o.PaperHeight = v)
			.Dbl(46, o => o.PlotOriginX, (o, v) => o.PlotOriginX = v)
			.Dbl(47, o => o.PlotOriginY, (o, v) => o.PlotOriginY = v)
			.Field(48, (w, o, c) => { w.Write(48, o.WindowLowerLeft.X); w.Write(49, o.WindowLowerLeft.Y); },
				(r, o, c) => o.WindowLowerLeft = new XY(r.Current.AsDouble, r.Take(49)?.AsDouble ?? 0))
			.Field(140, (w, o, c) => { w.Write(140, o.WindowUpperRight.X); w.Write(141, o.WindowUpperRight.Y); },
				(r, o, c) => o.WindowUpperRight = new XY(r.Current.AsDouble, r.Take(141)?.AsDouble ?? 0))
			.Dbl(142, o => o.NumeratorScale, (o, v) => o.NumeratorScale = v)
			.Dbl(143, o => o.DenominatorScale, (o, v) => o.DenominatorScale = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (PlotFlags)v)
			.Int(72, o => (long)o.PaperUnits, (o, v) => o.PaperUnits = (PlotPaperUnits)v)
			.Int(73, o => (long)o.PaperRotation, (o, v) => o.PaperRotation = (PlotRotation)v)
			.Int(74, o => (long)o.PlotType, (o, v) => o.PlotType = (PlotType)v)
			.Str(7, o => o.StyleSheet, (o, v) => o.StyleSheet = v)
			.Int(75, o => (long)o.ScaledFit, (o, v) => o.ScaledFit = (ScaledType)v)
			.Dbl(147, o => o.StandardScale, (o, v) => o.StandardScale = v)
			.Pt2(148, o => o.PaperImageOrigin, (o, v) => o.PaperImageOrigin = v)
			.Sub("AcDbLayout")
			.Str(1, o => o.Name, (o, v) => o.Name = v)
			.Int(70, o => (long)o.LayoutFlags, (o, v) => o.LayoutFlags = (LayoutFlags)v)
			.Int(71, o => o.TabOrder, (o, v) => o.TabOrder = (int)v)
			.Pt2(10, o => o.MinLimits, (o, v) => o.MinLimits = v)
			.Pt2(11, o => o.MaxLimits, (o, v) => o.MaxLimits = v)
			.Pt(12, o => o.InsertionBasePoint, (o, v) => o.InsertionBasePoint = v)
			.Pt(14, o => o.MinExtents, (o, v) => o.MinExtents = v)
			.Pt(15, o => o.MaxExtents, (o, v) => o.MaxExtents = v)
			.Dbl(146, o => o.Elevation, (o, v) => o.Elevation = v)
			.Pt(13, o => o.Origin, (o, v) => o.Origin = v)
			.Pt(16, o => o.XAxis, (o, v) => o.XAxis = v)
			.Pt(17, o => o.YAxis, (o, v) => o.YAxis = v)
			.Ref(330, o => o.AssociatedBlock, (o, v) => o.AssociatedBlock = v)
			.Covers(nameof(Layout.UnprintableMargin), nameof(Layout.WindowLowerLeft), nameof(Layout.WindowUpperRight));

		/// <summary>An index colour (code) with the true colour after it (420) when it has one.</summary>
		static void WriteColor(DxfStreamWriter w, int code, Color color)
		{
			w.Write(code, color.IsTrueColor ? color.GetApproxIndex() : color.Index);
			if (color.IsTrueColor) w.Write(420, color.TrueColor);
		}

		/// <summary>The colour whose index group is the current one, with its true colour if one follows.</summary>
		static Color ReadColor(DxfRecord r)
		{
			short index = r.Current.AsShort;
			return r.Take(420) is DxfPair tc ? Color.FromTrueColor((uint)tc.AsInt) : new Color(index);
		}

		/// <summary>Reads the groups of an XRECORD as its entries, points kept whole, values of the code's type.</summary>
		public static void ReadEntries(DxfRecord r, XRecord x)
		{
			for (r.Index = 0; r.Index < r.Pairs.Count; r.Index++)
			{
				var p = r.Current;
				if (p.Code == 100)
				{
					// The cloning flags stand first, just after the marker.
					if (r.Take(280) is DxfPair f) x.ClonningFlags = (DictionaryCloningFlags)f.AsShort;
					continue;
				}
				object v = DxfPair.TypeOf(p.Code) switch
				{
					GroupCodeValueType.Double when p.Code is >= 10 and <= 18 or >= 110 and <= 112 or >= 1010 and <= 1013 => r.Point(),
					GroupCodeValueType.Double => p.AsDouble,
					GroupCodeValueType.Int16 => p.AsShort,
					GroupCodeValueType.Int32 => p.AsInt,
					GroupCodeValueType.Int64 => p.AsLong,
					GroupCodeValueType.Bool => p.AsBool,
					GroupCodeValueType.Handle => p.AsHandle,
					GroupCodeValueType.Binary => p.AsBinary,
					_ => p.Value,
				};
				x.CreateEntry(p.Code, v);
			}
		}
	}
}
