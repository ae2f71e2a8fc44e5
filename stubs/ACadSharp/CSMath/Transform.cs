// Stand-in for the CSMath library (no registry here serves it): written from the program's calls.
namespace CSMath
{
	/// <summary>An affine map of space given by a matrix whose last column is the translation.</summary>
	public class Transform
	{
		public Matrix4 Matrix { get; }

		public Transform(Matrix4 matrix) { Matrix = matrix; }

		/// <summary>The image of a point (with the translation) or of a direction (without it).</summary>
		public XYZ ApplyTransform(XYZ p, bool isPoint)
		{
			var m = Matrix;
			double w = isPoint ? 1 : 0;
			return new XYZ(m.M00 * p.X + m.M10 * p.Y + m.M20 * p.Z + m.M30 * w,
				m.M01 * p.X + m.M11 * p.Y + m.M21 * p.Z + m.M31 * w,
				m.M02 * p.X + m.M12 * p.Y + m.M22 * p.Z + m.M32 * w);
		}
	}
}
