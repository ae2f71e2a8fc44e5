// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>The kind of a drawing object, as numbered in the drawing file.</summary>
	public enum ObjectType : short
	{
		UNLISTED = -999,
		SEQEND = 6,
	}
}
