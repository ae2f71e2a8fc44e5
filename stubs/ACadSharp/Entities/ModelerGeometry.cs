// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>
	/// A body kept as ACIS modeler data. The library keeps the data as it is and does not read it:
	/// the program reads and writes it itself.
	/// </summary>
	public abstract partial class ModelerGeometry : Entity
	{
		/// <summary>The ACIS data: SAT text or SAB binary.</summary>
		public byte[] AcisData { get; set; }

		/// <summary>Whether <see cref="AcisData"/> is binary (SAB) rather than text (SAT).</summary>
		public bool IsBinaryAcisData { get; set; }

		/// <summary>The extents are not known without reading the ACIS data: every bound is NaN.</summary>
		public override BoundingBox GetBoundingBox() => new BoundingBox(new XYZ(double.NaN, double.NaN, double.NaN), new XYZ(double.NaN, double.NaN, double.NaN));

		public override CadObject Clone()
		{
			var c = (ModelerGeometry)base.Clone();
			c.AcisData = (byte[])AcisData?.Clone();
			return c;
		}
	}

	/// <summary>A closed plane area as ACIS data.</summary>
	public partial class Region : ModelerGeometry
	{
		public override string ObjectName => "REGION";
	}

	/// <summary>A solid body as ACIS data.</summary>
	public partial class Solid3D : ModelerGeometry
	{
		public override string ObjectName => "3DSOLID";
	}
}
