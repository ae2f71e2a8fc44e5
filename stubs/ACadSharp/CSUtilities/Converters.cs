// Stand-in for the CSUtilities library (no registry here serves it): written from the program's
// calls. The program only imports the namespace CSUtilities.Converters (ScriptCmds.FloorShaft.cs) and
// calls nothing in it, so it holds one empty class for the import to resolve.
namespace CSUtilities.Converters
{
	/// <summary>Value conversions; none are called by the program.</summary>
	public static class Converter
	{
	}
}
