// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Types.Units;

namespace ACadSharp.Tables
{
	/// <summary>A block: a named list of entities, opened by a BLOCK and closed by an ENDBLK.</summary>
	public partial class BlockRecord : TableEntry
	{
		public const string ModelSpaceName = "*Model_Space";
		public const string PaperSpaceName = "*Paper_Space";

		/// <summary>The dictionary entry of a dynamic block's evaluation graph.</summary>
		public const string EnhancedBlockKey = "ACAD_ENHANCEDBLOCK";

		public CadObjectCollection<Entity> Entities { get; private set; }

		public Block BlockEntity { get; private set; }

		public BlockEnd BlockEnd { get; private set; }

		/// <summary>The layout whose space this block is, for model and paper space.</summary>
		public Layout Layout { get; internal set; }

		/// <summary>For a variant of a dynamic block, the block it was made from.</summary>
		public BlockRecord Source { get; set; }

		public UnitsType Units { get; set; } = UnitsType.Unitless;

		public bool IsExplodable { get; set; } = true;

		public bool CanScale { get; set; } = true;

		/// <summary>The block's kind, kept on its BLOCK entity.</summary>
		public new BlockTypeFlags Flags
		{
			get => BlockEntity.Flags;
			set => BlockEntity.Flags = value;
		}

		public bool IsAnonymous
		{
			get => Flags.HasFlag(BlockTypeFlags.AnonymousBlock);
			set => Flags = value ? Flags | BlockTypeFlags.AnonymousBlock : Flags & ~BlockTypeFlags.AnonymousBlock;
		}

		/// <summary>The evaluation graph of a dynamic block, kept in the block's extension dictionary.</summary>
		public EvaluationGraph EvaluationGraph =>
			XDictionary != null && XDictionary.TryGetEntry(EnhancedBlockKey, out EvaluationGraph g) ? g : null;

		public bool IsDynamic => EvaluationGraph != null;

		public IEnumerable<AttributeDefinition> AttributeDefinitions => Entities.OfType<AttributeDefinition>();

		/// <summary>The viewports of a paper space block; the first is the sheet's own.</summary>
		public IEnumerable<Viewport> Viewports => Entities.OfType<Viewport>();

		/// <summary>The draw order table, when the block has one.</summary>
		public SortEntitiesTable SortEntitiesTable =>
			XDictionary != null && XDictionary.TryGetEntry(SortEntitiesTable.DictionaryEntryName, out SortEntitiesTable t) ? t : null;

		public BlockRecord(string name) : base(name)
		{
			Init();
		}

		/// <summary>An external reference block to the drawing at <paramref name="xrefFile"/>, attached or overlaid.</summary>
		public BlockRecord(string name, string xrefFile, bool isOverlay = false) : this(name)
		{
			Flags = isOverlay ? BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay : BlockTypeFlags.XRef;
			BlockEntity.XRefPath = xrefFile;
		}

		void Init()
		{
			Entities = new CadObjectCollection<Entity>(this);
			Entities.Added += e => Document?.TakeEntity(e);
			BlockEntity = new Block(this);
			BlockEnd = new BlockEnd(this);
		}

		/// <summary>Gives the block a draw order table, or returns the one it has.</summary>
		public SortEntitiesTable CreateSortEntitiesTable()
		{
			var t = SortEntitiesTable;
			if (t != null) return t;
			var xd = XDictionary ?? CreateExtendedDictionary();
			t = new SortEntitiesTable(this);
			xd.Add(SortEntitiesTable.DictionaryEntryName, t);
			return t;
		}

		/// <summary>The entities in draw order: by sort handle where the table gives one, else by handle.</summary>
		public IEnumerable<Entity> GetSortedEntities()
		{
			var t = SortEntitiesTable;
			if (t == null) return Entities.ToList();
			return Entities.OrderBy(e => t.GetSorter(e)).ToList();
		}

		/// <summary>A copy with copies of the entities, not yet in any document.</summary>
		public override CadObject Clone()
		{
			var c = (BlockRecord)base.Clone();
			var flags = Flags;
			var bp = BlockEntity.BasePoint;
			var path = BlockEntity.XRefPath;
			c.Layout = null;
			c.Init();
			c.BlockEntity.Flags = flags;
			c.BlockEntity.BasePoint = bp;
			c.BlockEntity.XRefPath = path;
			foreach (var e in Entities) c.Entities.Add((Entity)e.Clone());
			return c;
		}

		internal override void AssignDocument(CadDocument doc)
		{
			base.AssignDocument(doc);
			BlockEntity.AssignDocument(doc);
			BlockEnd.AssignDocument(doc);
			foreach (var e in Entities)
			{
				doc.TakeEntity(e);
				e.AssignDocument(doc);
			}
		}

		internal override void UnassignDocument()
		{
			Entities.UnassignDocument();
			BlockEntity.UnassignDocument();
			BlockEnd.UnassignDocument();
			base.UnassignDocument();
		}
	}
}
