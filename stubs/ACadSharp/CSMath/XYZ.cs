// Stand-in for the CSMath library (no registry here serves it): written from the program's calls.
namespace CSMath
{
	/// <summary>A point or vector in the plane.</summary>
	public partial struct XY
	{
		public double X;
		public double Y;

		public XY(double x, double y) { X = x; Y = y; }
	}

	/// <summary>A point or vector in space.</summary>
	public partial struct XYZ
	{
		public double X;
		public double Y;
		public double Z;

		public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
	}
}
