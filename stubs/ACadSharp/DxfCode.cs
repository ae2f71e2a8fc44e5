// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>The group codes of the drawing file that values are stored under.</summary>
	public enum DxfCode
	{
		Real = 40,
		Int16 = 70,
		ExtendedDataAsciiString = 1000,
		ExtendedDataRegAppName = 1001,
		ExtendedDataControlString = 1002,
		ExtendedDataLayerName = 1003,
		ExtendedDataHandle = 1005,
		ExtendedDataXCoordinate = 1010,
		ExtendedDataWorldXCoordinate = 1011,
		ExtendedDataWorldXDisp = 1012,
		ExtendedDataWorldXDir = 1013,
		ExtendedDataReal = 1040,
		ExtendedDataDist = 1041,
		ExtendedDataScale = 1042,
		ExtendedDataInteger16 = 1070,
		ExtendedDataInteger32 = 1071,
	}
}
