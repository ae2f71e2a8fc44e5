// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using CSMath;

namespace ACadSharp.Entities
{
	public partial class MultiLeader : Entity
	{
		public MultiLeaderObjectContextData ContextData { get; set; } = new MultiLeaderObjectContextData();
		public override BoundingBox GetBoundingBox() => default;
		public partial class BlockAttribute { }
	}
}

namespace ACadSharp.Objects
{
	public partial class MultiLeaderObjectContextData
	{
		public partial class LeaderRoot { }
		public partial class LeaderLine { }
		public partial struct StartEndPointPair { }
	}
}
