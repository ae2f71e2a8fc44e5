// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>Any object of a drawing database: it has a handle, an owner and a document.</summary>
	public abstract partial class CadObject
	{
		public ulong Handle { get; internal set; }

		public CadObject Owner { get; internal set; }

		public CadDocument Document { get; internal set; }
	}
}
