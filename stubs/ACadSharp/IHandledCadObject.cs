// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>Anything of a drawing that has a handle.</summary>
	public interface IHandledCadObject
	{
		ulong Handle { get; }
	}
}
