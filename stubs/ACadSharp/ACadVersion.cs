// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>The drawing file version ($ACADVER); the numbers keep the versions in order.</summary>
	public enum ACadVersion : short
	{
		Unknown = -1,
		AC1009 = 1009,
		AC1012 = 1012,
		AC1014 = 1014,
		AC1015 = 1015,
		AC1018 = 1018,
		AC1021 = 1021,
		AC1024 = 1024,
		AC1027 = 1027,
		AC1032 = 1032,
	}
}
