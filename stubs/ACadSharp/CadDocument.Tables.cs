// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Collections;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace ACadSharp
{
	/// <summary>The document's tables, blocks, layouts and dictionaries.</summary>
	public partial class CadDocument
	{
		public AppIdsTable AppIds { get; private set; }

		public BlockRecordsTable BlockRecords { get; private set; }

		public DimensionStylesTable DimensionStyles { get; private set; }

		public LayersTable Layers { get; private set; }

		public LineTypesTable LineTypes { get; private set; }

		public TextStylesTable TextStyles { get; private set; }

		public UCSTable UCSs { get; private set; }

		public ViewsTable Views { get; private set; }

		public VPortsTable VPorts { get; private set; }

		/// <summary>The dictionary at the root of the drawing's objects.</summary>
		public CadDictionary RootDictionary { get; private set; }

		public LayoutCollection Layouts { get; private set; }

		public GroupCollection Groups { get; private set; }

		public ScaleCollection Scales { get; private set; }

		public ObjectDictionaryCollection<MLineStyle> MLineStyles { get; private set; }

		public ObjectDictionaryCollection<MultiLeaderStyle> MLeaderStyles { get; private set; }

		public ObjectDictionaryCollection<TableStyle> TableStyles { get; private set; }

		public ObjectDictionaryCollection<ImageDefinition> ImageDefinitions { get; private set; }

		public ObjectDictionaryCollection<PdfUnderlayDefinition> PdfDefinitions { get; private set; }

		public DictionaryVariableCollection DictionaryVariables { get; private set; }

		public BlockRecord ModelSpace => BlockRecords[BlockRecord.ModelSpaceName];

		public BlockRecord PaperSpace => BlockRecords[BlockRecord.PaperSpaceName];

		/// <summary>The entities of model space.</summary>
		public CadObjectCollection<Entity> Entities => ModelSpace.Entities;

		/// <summary>A new drawing with the entries every drawing has.</summary>
		public CadDocument() : this(true) { }

		/// <summary>A drawing with empty tables, or with the default entries.</summary>
		internal CadDocument(bool createDefaults)
		{
			AppIds = Join(new AppIdsTable());
			BlockRecords = Join(new BlockRecordsTable());
			DimensionStyles = Join(new DimensionStylesTable());
			Layers = Join(new LayersTable());
			LineTypes = Join(new LineTypesTable());
			TextStyles = Join(new TextStylesTable());
			UCSs = Join(new UCSTable());
			Views = Join(new ViewsTable());
			VPorts = Join(new VPortsTable());
			RootDictionary = new CadDictionary(CadDictionary.Root);
			RootDictionary.AssignDocument(this);
			if (!createDefaults) return;

			AppIds.Add(new AppId(AppId.DefaultName));
			LineTypes.Add(LineType.ByLayer);
			LineTypes.Add(LineType.ByBlock);
			LineTypes.Add(LineType.Continuous);
			Layers.Add(new Layer("0"));
			TextStyles.Add(new TextStyle(TextStyle.DefaultName));
			DimensionStyles.Add(new DimensionStyle(DimensionStyle.DefaultName) { Style = TextStyles[TextStyle.DefaultName] });
			VPorts.Add(new VPort(VPort.DefaultName));
			BlockRecords.Add(new BlockRecord(BlockRecord.ModelSpaceName));
			BlockRecords.Add(new BlockRecord(BlockRecord.PaperSpaceName));

			UpdateCollections(true);
			Layouts.Add(new Layout(Layout.ModelLayoutName) { AssociatedBlock = ModelSpace, TabOrder = 0 });
			Layouts.Add(new Layout(Layout.PaperLayoutName) { AssociatedBlock = PaperSpace, TabOrder = 1 });
			var mls = new MLineStyle(MLineStyle.DefaultName);
			mls.AddElement(new MLineStyle.Element { Offset = 0.5 });
			mls.AddElement(new MLineStyle.Element { Offset = -0.5 });
			MLineStyles.Add(mls);
			MLeaderStyles.Add(new MultiLeaderStyle(MultiLeaderStyle.DefaultName));
			TableStyles.Add(new TableStyle(TableStyle.DefaultName));
			Scales.Add(new Scale("1:1", 1, 1));
		}

		public bool TryGetLayer(string name, out Layer layer) => Layers.TryGetValue(name, out layer);

		public bool TryGetLinetype(string name, out LineType lineType) => LineTypes.TryGetValue(name, out lineType);

		public bool TryGetTextStyleRecord(string name, out TextStyle style) => TextStyles.TryGetValue(name, out style);

		T Join<T>(T table) where T : CadObject
		{
			table.AssignDocument(this);
			return table;
		}

		/// <summary>
		/// Binds the object collections to their dictionaries under the root; with
		/// <paramref name="createDictionaries"/> a missing dictionary is made first, else its
		/// collection stays null.
		/// </summary>
		public void UpdateCollections(bool createDictionaries)
		{
			CadDictionary D(string name)
			{
				if (RootDictionary.TryGetEntry(name, out CadDictionary d)) return d;
				if (!createDictionaries) return null;
				d = new CadDictionary(name);
				RootDictionary.Add(d);
				return d;
			}

			var layouts = D(CadDictionary.AcadLayout);
			Layouts = layouts == null ? null : new LayoutCollection(this, layouts);
			var groups = D(CadDictionary.AcadGroup);
			Groups = groups == null ? null : new GroupCollection(groups);
			var scales = D(CadDictionary.AcadScaleList);
			Scales = scales == null ? null : new ScaleCollection(scales);
			MLineStyles = Bind<MLineStyle>(D(CadDictionary.AcadMLineStyle));
			MLeaderStyles = Bind<MultiLeaderStyle>(D(CadDictionary.AcadMLeaderStyle));
			TableStyles = Bind<TableStyle>(D(CadDictionary.AcadTableStyle));
			ImageDefinitions = Bind<ImageDefinition>(D(CadDictionary.AcadImageDict));
			PdfDefinitions = Bind<PdfUnderlayDefinition>(D(CadDictionary.AcadPdfDefinitions));
			var vars = D(CadDictionary.VariableDictionary);
			DictionaryVariables = vars == null ? null : new DictionaryVariableCollection(vars);
		}

		/// <summary>The same as <see cref="UpdateCollections(bool)"/>; the second flag is not used.</summary>
		public void UpdateCollections(bool createDictionaries, bool reserved) => UpdateCollections(createDictionaries);

		static ObjectDictionaryCollection<T> Bind<T>(CadDictionary d) where T : NonGraphicalObject =>
			d == null ? null : new ObjectDictionaryCollection<T>(d);

		/// <summary>
		/// The drawing's entry of that name for an entry an object refers to: its own when it has
		/// one, else the entry is added (a copy when it belongs to another drawing).
		/// </summary>
		internal T TakeEntry<T>(Table<T> table, T entry) where T : TableEntry
		{
			if (entry == null || string.IsNullOrEmpty(entry.Name)) return entry;
			if (table.TryGetValue(entry.Name, out var have)) return have;
			if (entry.Owner != null && entry.Owner != table) entry = (T)entry.Clone();
			table.Add(entry);
			return entry;
		}

		/// <summary>The entities of every block, and the layers, that refer to the entry.</summary>
		internal IEnumerable<CadObject> ReferencesOf(TableEntry entry)
		{
			foreach (var l in Layers)
				if (l.LineType == entry) yield return l;
			foreach (var b in BlockRecords)
				foreach (var e in b.Entities)
				{
					TableEntry style = e switch
					{
						TextEntity t => t.Style,
						MText m => m.Style,
						Dimension d => d.Style,
						Leader l => l.Style,
						Tolerance tl => tl.Style,
						Insert i => i.Block,
						_ => null,
					};
					if (e.Layer == entry || e.LineType == entry || style == entry) yield return e;
				}
		}

		/// <summary>Points an entity that joins the drawing at the drawing's own layer, line type, styles and block.</summary>
		internal void TakeEntity(Entity e)
		{
			e.Layer = TakeEntry(Layers, e.Layer);
			e.LineType = TakeEntry(LineTypes, e.LineType);
			switch (e)
			{
				case TextEntity t: t.Style = TakeEntry(TextStyles, t.Style); break;
				case MText m: m.Style = TakeEntry(TextStyles, m.Style); break;
				case Dimension d:
					d.Style = TakeEntry(DimensionStyles, d.Style);
					d.Block = TakeEntry(BlockRecords, d.Block);
					break;
				case Leader l: l.Style = TakeEntry(DimensionStyles, l.Style); break;
				case Tolerance tl: tl.Style = TakeEntry(DimensionStyles, tl.Style); break;
				case Insert i: i.Block = TakeEntry(BlockRecords, i.Block); break;
			}
		}
	}
}
