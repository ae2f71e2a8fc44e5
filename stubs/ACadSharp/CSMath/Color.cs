// Stand-in for the CSMath library (no registry here serves it): written from the program's calls.
// ScriptCmds.RenameFind.cs aliases the name CSMath.Color and uses nothing under it. It is a namespace here:
// a type of that name would clash with ACadSharp.Color in every file that imports both.
namespace CSMath.Color
{
	/// <summary>Holds the namespace CSMath.Color; nothing calls it.</summary>
	public static class ColorNames
	{
	}
}
