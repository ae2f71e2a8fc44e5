// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	public partial class Ole2Frame
	{
		/// <summary>The embedded object's data as the drawing holds it.</summary>
		public byte[] BinaryData { get; set; } = new byte[0];

		public XYZ UpperLeftCorner { get; set; }

		public XYZ LowerRightCorner { get; set; }
	}
}
