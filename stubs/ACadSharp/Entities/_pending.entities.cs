// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. Placeholders of the entities slice for members that other slices own; each
// goes once its owner's version is merged.
namespace CSMath
{
	/// <summary>A point or vector in the plane.</summary>
	public partial struct XY : IEquatable<XY>
	{
		public static readonly XY Zero = new XY(0, 0);
		public static readonly XY AxisX = new XY(1, 0);
		public static readonly XY AxisY = new XY(0, 1);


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

namespace CSMath
{
	public partial struct BoundingBox
	{
		public XYZ Min;
		public XYZ Max;

		public BoundingBox(XYZ min, XYZ max) { Min = min; Max = max; }
	}
}

namespace ACadSharp
{
	public readonly partial struct Transparency
	{
		private readonly short _value;

		public Transparency(short value) { _value = value; }

		public static Transparency ByLayer => new Transparency(-1);

		public static Transparency ByBlock => new Transparency(100);
	}

	public abstract partial class CadObject
	{
		public virtual string ObjectName => GetType().Name.ToUpperInvariant();

		public virtual CadObject Clone()
		{
			var c = (CadObject)MemberwiseClone();
			c.Handle = 0;
			c.Owner = null;
			c.Document = null;
			return c;
		}
	}
}

namespace ACadSharp.Tables
{
	public partial class Layer
	{
		public Layer(string name) { Name = name; }
	}

	public partial class LineType
	{
		public LineType(string name) { Name = name; }

		public static LineType ByLayer => new LineType("ByLayer");

		public static LineType ByBlock => new LineType("ByBlock");
	}

	public partial class TextStyle
	{
		public TextStyle(string name) { Name = name; }
	}

	public partial class BlockRecord
	{
		public BlockRecord(string name) { Name = name; }

		public List<Entities.Entity> Entities { get; } = new List<Entities.Entity>();
	}
}

namespace ACadSharp
{
	/// <summary>A line weight in hundredths of a millimetre, or one of the inherited values.</summary>
	public enum LineWeightType : short
	{
		Standard = -4,
		Default = -3,
		ByBlock = -2,
		ByLayer = -1,
		W0 = 0, W5 = 5, W9 = 9, W13 = 13, W15 = 15, W18 = 18, W20 = 20, W25 = 25, W30 = 30,
		W35 = 35, W40 = 40, W50 = 50, W53 = 53, W60 = 60, W70 = 70, W80 = 80, W90 = 90,
		W100 = 100, W106 = 106, W120 = 120, W140 = 140, W158 = 158, W200 = 200, W211 = 211,
	}
}

namespace CSMath
{
	/// <summary>A 4×4 matrix; Mcr is the entry in column c, row r.</summary>
	public partial struct Matrix4
	{
		public double M00, M10, M20, M30, M01, M11, M21, M31, M02, M12, M22, M32, M03, M13, M23, M33;

		/// <summary>A matrix from its 16 entries, row by row.</summary>
		public Matrix4(params double[] rows)
		{
			M00 = rows[0]; M10 = rows[1]; M20 = rows[2]; M30 = rows[3];
			M01 = rows[4]; M11 = rows[5]; M21 = rows[6]; M31 = rows[7];
			M02 = rows[8]; M12 = rows[9]; M22 = rows[10]; M32 = rows[11];
			M03 = rows[12]; M13 = rows[13]; M23 = rows[14]; M33 = rows[15];
		}
	}

	/// <summary>An affine map of space given by a matrix whose last column is the translation.</summary>
	public partial class Transform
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

namespace ACadSharp.Blocks
{
	public partial class Block : Entities.Entity
	{
		public CSMath.XYZ BasePoint { get; set; }

		public override CSMath.BoundingBox GetBoundingBox() => new CSMath.BoundingBox(BasePoint, BasePoint);
	}
}

namespace ACadSharp.Tables
{
	public partial class BlockRecord
	{
		public Blocks.Block BlockEntity { get; set; } = new Blocks.Block();
	}
}
