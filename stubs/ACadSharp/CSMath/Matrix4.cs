// Stand-in for the CSMath library (no registry here serves it): written from the program's calls.
namespace CSMath
{
	/// <summary>
	/// A 4x4 transform. Mcr is the element at column c, row r; the array constructor reads the
	/// sixteen values row by row, so a translation sits at [3], [7] and [11] (M30, M31, M32).
	/// </summary>
	public struct Matrix4
	{
		public double M00, M10, M20, M30;
		public double M01, M11, M21, M31;
		public double M02, M12, M22, M32;
		public double M03, M13, M23, M33;

		public Matrix4(double[] rowMajor)
		{
			if (rowMajor == null || rowMajor.Length != 16) throw new ArgumentException("A 4x4 matrix takes 16 values.", nameof(rowMajor));
			M00 = rowMajor[0]; M10 = rowMajor[1]; M20 = rowMajor[2]; M30 = rowMajor[3];
			M01 = rowMajor[4]; M11 = rowMajor[5]; M21 = rowMajor[6]; M31 = rowMajor[7];
			M02 = rowMajor[8]; M12 = rowMajor[9]; M22 = rowMajor[10]; M32 = rowMajor[11];
			M03 = rowMajor[12]; M13 = rowMajor[13]; M23 = rowMajor[14]; M33 = rowMajor[15];
		}
	}
}
