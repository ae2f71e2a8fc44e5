// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects.Evaluations
{
	/// <summary>A value of a graph node together with its DXF group code.</summary>
	public class DxfValuePair
	{
		public DxfCode Code { get; }

		public object Value { get; }

		public DxfValuePair(DxfCode code, object value)
		{
			Code = code;
			Value = value;
		}
	}

	/// <summary>A named output of a node, read by another node.</summary>
	public class EvalConnection
	{
		public int Id { get; set; }

		public string Name { get; set; } = string.Empty;
	}

	/// <summary>The connections that feed one property of a parameter.</summary>
	public class EvalParameterProperty
	{
		public List<EvalConnection> Connections { get; } = new List<EvalConnection>();
	}

	public enum ParameterValueSetType
	{
		None = 0,
		Anything = 1,
		Increment = 2,
		List = 3,
		MinimumIncrement = 4,
		NonNegative = 5,
	}

	/// <summary>The values a parameter may take: anything, a stepped range or a list.</summary>
	public class ParameterValueSet
	{
		public ParameterValueSetType Type { get; set; } = ParameterValueSetType.Anything;
		public double Minimum { get; set; }
		public double Maximum { get; set; }
		public double Increment { get; set; }
		public List<double> AllowedValues { get; } = new List<double>();
	}

	/// <summary>Which point of a two-point parameter stays when it changes.</summary>
	public enum LinearParameterBaseLocation
	{
		First = 0,
		Middle = 1,
	}

	/// <summary>An entity a stretch moves, with the indexes of the points that move.</summary>
	public class StretchEntityBind
	{
		public Entity Entity { get; }

		public List<int> PointIndexes { get; }

		public StretchEntityBind(Entity entity, List<int> pointIndexes)
		{
			Entity = entity;
			PointIndexes = pointIndexes;
		}
	}

	/// <summary>A node a stretch moves, with the indexes of the points that move.</summary>
	public class StretchNode
	{
		public int NodeId { get; set; }

		public List<int> PointIndexes { get; }

		public StretchNode(int nodeId, List<int> pointIndexes)
		{
			NodeId = nodeId;
			PointIndexes = pointIndexes;
		}
	}

	/// <summary>The output of a graph node read at a grip's place.</summary>
	public partial class BlockGripLocationComponent : EvaluationExpression
	{
		public EvalConnection Connection { get; set; }

		public DxfValuePair EvaluatedValue { get; set; }
	}

	/// <summary>A named element of a dynamic block: a parameter, grip or action.</summary>
	public abstract partial class BlockElement : EvaluationExpression
	{
		public string ElementName { get; set; } = string.Empty;

		public int Value1071 { get; set; }
	}

	public abstract partial class BlockParameter : BlockElement
	{
		public bool ShowProperties { get; set; } = true;

		public bool ChainActions { get; set; }
	}

	/// <summary>A parameter at one point.</summary>
	public abstract partial class Block1PtParameter : BlockParameter
	{
		public XYZ Location { get; set; }

		/// <summary>The id of the parameter's grip node.</summary>
		public int GripId { get; set; }
	}

	/// <summary>A parameter between two points, with up to four grips.</summary>
	public abstract partial class Block2PtParameter : BlockParameter
	{
		public XYZ FirstPoint { get; set; }

		public XYZ SecondPoint { get; set; }

		public LinearParameterBaseLocation BaseLocation { get; set; }

		public List<long> GripIds { get; } = new List<long>();
	}

	public partial class BlockPointParameter : Block1PtParameter
	{
		public string Label { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public XYZ LabelPosition { get; set; }
		public EvalParameterProperty DisplacementX { get; } = new EvalParameterProperty();
		public EvalParameterProperty DisplacementY { get; } = new EvalParameterProperty();
	}

	public partial class BlockLinearParameter : Block2PtParameter
	{
		public string Label { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public double LabelOffset { get; set; }
		public EvalParameterProperty SecondPointDisplacementX { get; } = new EvalParameterProperty();
		public EvalParameterProperty SecondPointDisplacementY { get; } = new EvalParameterProperty();
		public ParameterValueSet ValueSet { get; set; } = new ParameterValueSet();
	}

	public partial class BlockFlipParameter : Block2PtParameter
	{
		public string Label { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string BaseStateName { get; set; } = string.Empty;
		public string FlippedStateName { get; set; } = string.Empty;
		public XYZ LabelPosition { get; set; }
		public EvalConnection UpdatedFlipConnection { get; set; }
	}

	public partial class BlockRotationParameter : Block2PtParameter
	{
		public XYZ Point { get; set; }
		public string Label { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public double LabelOffset { get; set; }
		public EvalParameterProperty SecondPointDisplacementX { get; } = new EvalParameterProperty();
		public EvalParameterProperty SecondPointDisplacementY { get; } = new EvalParameterProperty();
		public ParameterValueSet ValueSet { get; set; } = new ParameterValueSet();
	}

	public partial class BlockXYParameter : Block2PtParameter
	{
		public string LabelX { get; set; } = string.Empty;
		public string LabelY { get; set; } = string.Empty;
		public string DescriptionX { get; set; } = string.Empty;
		public string DescriptionY { get; set; } = string.Empty;
		public double LabelOffsetX { get; set; }
		public double LabelOffsetY { get; set; }
		public EvalParameterProperty SecondPointDisplacementX { get; } = new EvalParameterProperty();
		public EvalParameterProperty SecondPointDisplacementY { get; } = new EvalParameterProperty();
		public ParameterValueSet ValueSetX { get; set; } = new ParameterValueSet();
		public ParameterValueSet ValueSetY { get; set; } = new ParameterValueSet();
	}

	public partial class BlockPolarParameter : Block2PtParameter
	{
		public string Label { get; set; } = string.Empty;
		public string AngleName { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string AngleDescription { get; set; } = string.Empty;
		public double LabelOffset { get; set; }
		public EvalParameterProperty SecondPointDisplacementX { get; } = new EvalParameterProperty();
		public EvalParameterProperty SecondPointDisplacementY { get; } = new EvalParameterProperty();
		public ParameterValueSet DistanceValueSet { get; set; } = new ParameterValueSet();
		public ParameterValueSet AngleValueSet { get; set; } = new ParameterValueSet();
	}

	/// <summary>Named sets of the block's entities, one of which shows at a time.</summary>
	public partial class BlockVisibilityParameter : Block1PtParameter
	{
		/// <summary>One visibility state: the entities it shows and the expressions it keeps.</summary>
		public class State
		{
			public string Name { get; set; } = string.Empty;

			public List<Entity> Entities { get; } = new List<Entity>();

			public List<EvaluationExpression> Expressions { get; } = new List<EvaluationExpression>();
		}

		Dictionary<string, State> _states = new Dictionary<string, State>(StringComparer.InvariantCultureIgnoreCase);

		public string Label { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public bool Value281 { get; set; }
		public bool Value91 { get; set; }

		/// <summary>Every entity that some state shows or hides.</summary>
		public List<Entity> Entities { get; } = new List<Entity>();

		/// <summary>The states by name, the case not counting.</summary>
		public IReadOnlyDictionary<string, State> States => _states;
	}

	public partial class BlockLookupParameter : Block1PtParameter
	{
		public string Label { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public int ActionId { get; set; }
	}

	public partial class BlockBasePointParameter : Block1PtParameter
	{
		public XYZ BasePoint { get; set; }
	}

	public partial class BlockAlignmentParameter : Block2PtParameter
	{
		public bool AlignPerpendicular { get; set; }
	}

	/// <summary>A grip of a dynamic block, reading its place from two grip location components.</summary>
	public abstract partial class BlockGrip : BlockElement
	{
		public XYZ Location { get; set; }
		public bool Cycling { get; set; }
		public int ExpressionId1 { get; set; }
		public int ExpressionId2 { get; set; }
		public int Value93 { get; set; } = -1;
	}

	public partial class BlockXYGrip : BlockGrip { }

	public partial class BlockLinearGrip : BlockGrip
	{
		public double DistanceX { get; set; }
		public double DistanceY { get; set; }
		public double DistanceZ { get; set; }
	}

	public partial class BlockFlipGrip : BlockGrip
	{
		public double DirectionX { get; set; }
		public double DirectionY { get; set; }
		public double DirectionZ { get; set; }
		public int FlipExpressionId { get; set; }
	}

	public partial class BlockRotationGrip : BlockGrip { }

	public partial class BlockPolarGrip : BlockGrip { }

	public partial class BlockVisibilityGrip : BlockGrip { }

	public partial class BlockLookupGrip : BlockGrip { }

	/// <summary>An action: what changes the selected entities when a parameter changes.</summary>
	public abstract partial class BlockAction : BlockElement
	{
		public List<Entity> Entities { get; } = new List<Entity>();

		public XYZ LabelPosition { get; set; }
	}

	/// <summary>An action about a base point (scale, rotation).</summary>
	public abstract partial class BlockActionBasePt : BlockAction
	{
		public XYZ BasePoint { get; set; }
		public EvalConnection UpdateBaseXConnection { get; set; }
		public EvalConnection UpdateBaseYConnection { get; set; }
		public XYZ Value1012 { get; set; }
		public bool Value280 { get; set; }
	}

	public partial class BlockStretchAction : BlockAction
	{
		public EvalConnection EndXDeltaConnection { get; set; }
		public EvalConnection EndYDeltaConnection { get; set; }
		public double DistanceMultiplier { get; set; } = 1.0;
		public double AngleOffset { get; set; }
		public int UnknownFlag { get; set; }
		public List<XY> Boundary { get; } = new List<XY>();
		public List<StretchEntityBind> StretchBindings { get; } = new List<StretchEntityBind>();
		public List<StretchNode> StretchNodes { get; } = new List<StretchNode>();
	}

	public partial class BlockMoveAction : BlockAction
	{
		public EvalConnection XDeltaConnection { get; set; }
		public EvalConnection YDeltaConnection { get; set; }
		public double DistanceMultiplier { get; set; } = 1.0;
		public double AngleOffset { get; set; }
		public int UnknownFlag { get; set; }
	}

	public partial class BlockScaleAction : BlockActionBasePt
	{
		public EvalConnection ScaleConnection { get; set; }
		public EvalConnection XScaleConnection { get; set; }
		public EvalConnection YScaleConnection { get; set; }
		public int ScaleType { get; set; }
	}

	public partial class BlockRotationAction : BlockActionBasePt
	{
		public EvalConnection AngleDeltaConnection { get; set; }
	}

	public partial class BlockArrayAction : BlockAction
	{
		public EvalConnection BaseConnection { get; set; }
		public EvalConnection EndConnection { get; set; }
		public EvalConnection UpdatedBaseConnection { get; set; }
		public EvalConnection UpdatedEndConnection { get; set; }
		public double ColumnOffset { get; set; }
		public double RowOffset { get; set; }
	}

	public partial class BlockPolarStretchAction : BlockAction
	{
		public EvalConnection BaseConnection { get; set; }
		public EvalConnection BaseXDeltaConnection { get; set; }
		public EvalConnection BaseYDeltaConnection { get; set; }
		public EvalConnection EndConnection { get; set; }
		public EvalConnection UpdatedBaseConnection { get; set; }
		public EvalConnection UpdatedEndConnection { get; set; }
		public double DistanceMultiplier { get; set; } = 1.0;
		public double AngleOffset { get; set; }
		public List<XY> Boundary { get; } = new List<XY>();
		public List<StretchEntityBind> StretchBindings { get; } = new List<StretchEntityBind>();
		public List<Entity> RotateBindings { get; } = new List<Entity>();
	}

	public partial class BlockFlipAction : BlockAction
	{
		public EvalConnection FlipConnection { get; set; }
		public EvalConnection UpdatedBaseConnection { get; set; }
		public EvalConnection UpdatedEndConnection { get; set; }
		public EvalConnection UpdatedFlipConnection { get; set; }
	}

	/// <summary>A lookup table: rows of values of the input parameters and the lookup property.</summary>
	public partial class BlockLookupAction : BlockAction
	{
		/// <summary>One column of the table: the node and connection it reads or writes, and its rows.</summary>
		public class ColumnData
		{
			public int NodeId { get; set; }
			public string ConnectionName { get; set; } = string.Empty;
			public int Type { get; set; }
			public int ValueType { get; set; }
			public bool IsLookupProperty { get; set; }
			public bool IsReadOnly { get; set; }
			public string UnmatchedName { get; set; } = string.Empty;
			public List<string> Rows { get; } = new List<string>();
		}

		public bool UnknownFlag { get; set; }

		public List<ColumnData> Columns { get; } = new List<ColumnData>();
	}
}
