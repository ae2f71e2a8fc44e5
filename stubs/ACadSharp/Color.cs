// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>An entity colour: an index (ByLayer, ByBlock, 1..255) or a true colour.</summary>
	public readonly partial struct Color
	{
	}
}
