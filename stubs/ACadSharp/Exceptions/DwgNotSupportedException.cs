// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. The program imports ACadSharp.Exceptions (Lisp/LispVla.ViewportPlot.cs).
namespace ACadSharp.Exceptions
{
	/// <summary>Thrown when a drawing file is of a version or kind that cannot be read.</summary>
	public class DwgNotSupportedException : NotSupportedException
	{
		public DwgNotSupportedException(string message) : base(message) { }
	}
}
