// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects
{
	[Flags]
	public enum FieldStateFlags
	{
		Unknown = 0,
		Initialized = 1,
		Compiled = 2,
		Modified = 4,
		Evaluated = 8,
		HasCache = 16,
		HasFormattedString = 32,
	}

	[Flags]
	public enum EvaluationOptionFlags
	{
		Never = 0,
		OnOpen = 1,
		OnSave = 2,
		OnPlot = 4,
		OnEtransmit = 8,
		OnRegen = 16,
		OnDemand = 32,
	}

	[Flags]
	public enum EvaluationStatusFlags
	{
		NotEvaluated = 1,
		Success = 2,
		EvaluatorNotFound = 4,
		SyntaxError = 8,
		InvalidCode = 16,
		InvalidContext = 32,
		OtherError = 64,
	}

	/// <summary>A field: a piece of text worked out from an object's property or a variable.</summary>
	public partial class Field : NonGraphicalObject
	{
		public string EvaluatorId { get; set; } = string.Empty;

		public string FieldCode { get; set; } = string.Empty;

		public string FormatString { get; set; } = string.Empty;

		public FieldStateFlags FieldStateFlags { get; set; }

		public EvaluationOptionFlags EvaluationOptionFlags { get; set; }

		public EvaluationStatusFlags EvaluationStatusFlags { get; set; }

		public int EvaluationErrorCode { get; set; }

		public string EvaluationErrorMessage { get; set; } = string.Empty;

		public CadValue Value { get; set; } = new CadValue();

		/// <summary>The named values of the field (its evaluator's inputs, checksums …).</summary>
		public Dictionary<string, CadValue> Values { get; } = new Dictionary<string, CadValue>();

		public List<Field> Children { get; } = new List<Field>();

		/// <summary>The objects the field reads.</summary>
		public List<CadObject> CadObjects { get; } = new List<CadObject>();
	}

	/// <summary>The list of the drawing's fields.</summary>
	public partial class FieldList : NonGraphicalObject
	{
		public List<Field> Fields { get; } = new List<Field>();
	}
}
