// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Attributes
{
	/// <summary>Names the system variable (e.g. $INSUNITS) a header property stands for.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CadSystemVariableAttribute : Attribute
	{
		public string Name { get; }

		public CadSystemVariableAttribute(string name) { Name = name; }
	}
}
