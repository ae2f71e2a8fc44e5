// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>One drawing: its tables, blocks, objects and header.</summary>
	public partial class CadDocument
	{
	}
}
