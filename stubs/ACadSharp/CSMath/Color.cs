// Stand-in for the CSMath library (no registry here serves it): written from the program's calls.
namespace CSMath
{
	/// <summary>An RGB colour; the program only names the type (ScriptCmds.85.cs aliases it).</summary>
	public readonly struct Color
	{
	}
}
