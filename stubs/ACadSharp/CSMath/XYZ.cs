// Stand-in for the CSMath library (no registry here serves it): written from the program's calls.
namespace CSMath
{
	/// <summary>A point or vector in the plane.</summary>
	public partial struct XY : IEquatable<XY>
	{
		public static readonly XY Zero = new XY(0, 0);
		public static readonly XY AxisX = new XY(1, 0);
		public static readonly XY AxisY = new XY(0, 1);

		public double X;
		public double Y;

		public XY(double x, double y) { X = x; Y = y; }

		public double GetLength() => Math.Sqrt(X * X + Y * Y);

		public XY Normalize() { double l = GetLength(); return l == 0 ? this : this / l; }

		public static double Dot(XY a, XY b) => a.X * b.X + a.Y * b.Y;

		/// <summary>The z part of the cross product: positive when b turns left of a.</summary>
		public static double Cross(XY a, XY b) => a.X * b.Y - a.Y * b.X;

		public static XY operator +(XY a, XY b) => new XY(a.X + b.X, a.Y + b.Y);
		public static XY operator -(XY a, XY b) => new XY(a.X - b.X, a.Y - b.Y);
		public static XY operator -(XY a) => new XY(-a.X, -a.Y);
		public static XY operator *(XY a, double s) => new XY(a.X * s, a.Y * s);
		public static XY operator *(double s, XY a) => new XY(a.X * s, a.Y * s);
		public static XY operator /(XY a, double s) => new XY(a.X / s, a.Y / s);
		public static bool operator ==(XY a, XY b) => a.Equals(b);
		public static bool operator !=(XY a, XY b) => !a.Equals(b);

		public bool Equals(XY o) => X == o.X && Y == o.Y;
		public override bool Equals(object obj) => obj is XY o && Equals(o);
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => FormattableString.Invariant($"{X},{Y}");
	}

	/// <summary>A point or vector in space.</summary>
	public partial struct XYZ : IEquatable<XYZ>
	{
		public static readonly XYZ Zero = new XYZ(0, 0, 0);
		public static readonly XYZ AxisX = new XYZ(1, 0, 0);
		public static readonly XYZ AxisY = new XYZ(0, 1, 0);
		public static readonly XYZ AxisZ = new XYZ(0, 0, 1);

		public double X;
		public double Y;
		public double Z;

		public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

		public XYZ(XY xy, double z = 0) { X = xy.X; Y = xy.Y; Z = z; }

		public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

		public XYZ Normalize() { double l = GetLength(); return l == 0 ? this : this / l; }

		public static double Dot(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

		public static XYZ Cross(XYZ a, XYZ b) =>
			new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

		public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
		public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
		public static XYZ operator *(double s, XYZ a) => new XYZ(a.X * s, a.Y * s, a.Z * s);
		public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
		public static bool operator ==(XYZ a, XYZ b) => a.Equals(b);
		public static bool operator !=(XYZ a, XYZ b) => !a.Equals(b);

		public bool Equals(XYZ o) => X == o.X && Y == o.Y && Z == o.Z;
		public override bool Equals(object obj) => obj is XYZ o && Equals(o);
		public override int GetHashCode() => HashCode.Combine(X, Y, Z);
		public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
	}
}
