// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. The program only imports ACadSharp.Classes (KtFamily.cs, ScriptCmds2.RectangSpell.cs) and
// uses nothing in it, so it holds the one class the namespace is named for.
namespace ACadSharp.Classes
{
	/// <summary>An entry of the drawing file's CLASSES section: a custom object class.</summary>
	public class DxfClass
	{
	}
}
