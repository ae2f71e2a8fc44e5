// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects.Evaluations
{
	/// <summary>The graph of a dynamic block: its parameters, grips and actions as nodes, their links as edges.</summary>
	public partial class EvaluationGraph : NonGraphicalObject
	{
		[Flags]
		public enum NodeFlags
		{
			None = 0,
			Enabled = 1,
		}

		/// <summary>One node: an expression (parameter, grip, action …) with its place in the graph.</summary>
		public class Node
		{
			public int Index { get; set; }

			public int Id { get; set; }

			public NodeFlags Flags { get; set; }

			public EvaluationExpression Expression { get; set; }

			/// <summary>The first and last incoming edge indices (−1 for none).</summary>
			public int Data1 { get; set; } = -1;
			public int Data2 { get; set; } = -1;

			/// <summary>The first and last outgoing edge indices (−1 for none).</summary>
			public int Data3 { get; set; } = -1;
			public int Data4 { get; set; } = -1;

			public Node Clone() => (Node)MemberwiseClone();
		}

		/// <summary>One link between two nodes, chained to its neighbours by index.</summary>
		public class Edge
		{
			public int Index { get; set; }
			public int FromNodeIndex { get; set; }
			public int ToNodeIndex { get; set; }
			public int TrackedCount { get; set; }
			public int Flags { get; set; }
			public int Data1 { get; set; } = -1;
			public int Data2 { get; set; } = -1;
			public int Data3 { get; set; } = -1;
			public int Data4 { get; set; } = -1;
			public int Data5 { get; set; } = -1;

			public Edge Clone() => (Edge)MemberwiseClone();
		}

		public int Value96 { get; set; }

		public int Value97 { get; set; }

		public List<Node> Nodes { get; private set; } = new List<Node>();

		public List<Edge> Edges { get; private set; } = new List<Edge>();

		/// <summary>Adds an empty node at the end and returns it.</summary>
		public Node CreateNode()
		{
			var n = new Node { Index = Nodes.Count, Id = Nodes.Count + 1 };
			Nodes.Add(n);
			return n;
		}

		public override CadObject Clone()
		{
			var c = (EvaluationGraph)base.Clone();
			c.Nodes = Nodes.Select(n => n.Clone()).ToList();
			c.Edges = Edges.Select(e => e.Clone()).ToList();
			return c;
		}
	}

	/// <summary>Anything a node of an evaluation graph evaluates.</summary>
	public abstract partial class EvaluationExpression : CadObject
	{
		public int Id { get; set; }

		public int Value98 { get; set; }

		public int Value99 { get; set; }
	}
}

namespace ACadSharp.Objects
{
	/// <summary>The object that keeps a dynamic block's definition from being purged.</summary>
	public partial class DynamicBlockPurgePreventer : NonGraphicalObject
	{
		public short Version { get; set; } = 1;

		/// <summary>The block it keeps.</summary>
		internal Tables.BlockRecord Block { get; set; }
	}
}
