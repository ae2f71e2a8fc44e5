// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Tables
{
	/// <summary>A registered application name, under which objects carry extended data.</summary>
	public partial class AppId : TableEntry
	{
		public const string DefaultName = "ACAD";

		public AppId(string name) : base(name) { }
	}
}
