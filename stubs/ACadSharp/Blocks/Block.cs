// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Blocks
{
	/// <summary>How a block is defined (DXF group 70 of BLOCK).</summary>
	[Flags]
	public enum BlockTypeFlags : short
	{
		None = 0,
		AnonymousBlock = 1,
		NonConstantAttributeDefinitions = 2,
		XRef = 4,
		XRefOverlay = 8,
		XrefDependent = 16,
		XrefResolved = 32,
		Referenced = 64,
	}

	/// <summary>The BLOCK entity that opens a block record: its base point and kind.</summary>
	public partial class Block : Entity
	{
		public XYZ BasePoint { get; set; } = XYZ.Zero;

		public BlockTypeFlags Flags { get; set; }

		/// <summary>The drawing an external reference block comes from.</summary>
		public string XRefPath { get; set; } = string.Empty;

		public string Comments { get; set; } = string.Empty;

		public BlockRecord BlockOwner => Owner as BlockRecord;

		public string Name => BlockOwner?.Name;

		public Block() { }

		public Block(BlockRecord record) { Owner = record; }

		public override BoundingBox GetBoundingBox() => new BoundingBox(BasePoint, BasePoint);
	}

	/// <summary>The ENDBLK entity that closes a block record.</summary>
	public partial class BlockEnd : Entity
	{
		public BlockEnd() { }

		public BlockEnd(BlockRecord record) { Owner = record; }

		public override BoundingBox GetBoundingBox() => default;
	}
}
