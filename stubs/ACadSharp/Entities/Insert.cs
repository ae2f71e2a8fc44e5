// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A placed block: its point, scales, rotation, attributes and an optional rectangular array.</summary>
	public partial class Insert : Entity
	{
		public BlockRecord Block { get; set; }

		public XYZ InsertPoint { get; set; }

		public double XScale { get; set; } = 1.0;

		public double YScale { get; set; } = 1.0;

		public double ZScale { get; set; } = 1.0;

		/// <summary>Radians.</summary>
		public double Rotation { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public ushort ColumnCount { get; set; } = 1;

		public ushort RowCount { get; set; } = 1;

		public double ColumnSpacing { get; set; }

		public double RowSpacing { get; set; }

		public List<AttributeEntity> Attributes { get; private set; } = new List<AttributeEntity>();

		public bool HasAttributes => Attributes.Count > 0;

		public Insert() { }

		/// <summary>An insert of the block, with one attribute for each of its attribute definitions.</summary>
		public Insert(BlockRecord block)
		{
			Block = block;
			foreach (var d in block.AttributeDefinitions) Attributes.Add(new AttributeEntity(d));
		}

		public override string ObjectName => "INSERT";

		/// <summary>
		/// The map from block to drawing coordinates: the base point moves to the origin, then the
		/// scales, the rotation, the plane of the normal and the move to the insertion point.
		/// </summary>
		public Transform GetTransform() => GetTransform(0, 0);

		/// <summary>The same map for the array cell in column c and row r.</summary>
		public Transform GetTransform(int c, int r)
		{
			XYZ bp = Block?.BlockEntity?.BasePoint ?? XYZ.Zero;
			double cs = Math.Cos(Rotation), sn = Math.Sin(Rotation);
			Geometry.Ocs(Normal, out var ax, out var ay);
			XYZ n = Normal.GetLength() < 1e-12 ? XYZ.AxisZ : Normal.Normalize();
			// Columns of the rotated, scaled block axes, in the object coordinate system.
			XYZ ux = new XYZ(cs * XScale, sn * XScale, 0), uy = new XYZ(-sn * YScale, cs * YScale, 0), uz = new XYZ(0, 0, ZScale);
			XYZ W(XYZ v) => ax * v.X + ay * v.Y + n * v.Z;
			XYZ wx = W(ux), wy = W(uy), wz = W(uz);
			XYZ cell = W(new XYZ(c * ColumnSpacing * cs - r * RowSpacing * sn, c * ColumnSpacing * sn + r * RowSpacing * cs, 0));
			XYZ t = W(InsertPoint) + cell - (wx * bp.X + wy * bp.Y + wz * bp.Z);
			return new Transform(new Matrix4(new double[]
			{
				wx.X, wy.X, wz.X, t.X,
				wx.Y, wy.Y, wz.Y, t.Y,
				wx.Z, wy.Z, wz.Z, t.Z,
				0, 0, 0, 1,
			}));
		}

		/// <summary>The box of the block's entities in every array cell, and of the attributes.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var pts = new List<XYZ>();
			if (Block != null)
			{
				var boxes = new List<BoundingBox>();
				foreach (var e in Block.Entities)
				{
					if (e is AttributeDefinition) continue;
					try { boxes.Add(e.GetBoundingBox()); } catch (Exception) { }
				}
				for (int c = 0; c < Math.Max((int)ColumnCount, 1); c++)
					for (int r = 0; r < Math.Max((int)RowCount, 1); r++)
					{
						var tf = GetTransform(c, r);
						foreach (var b in boxes)
							foreach (var p in Corners(b)) pts.Add(tf.ApplyTransform(p, true));
					}
			}
			foreach (var a in Attributes)
			{
				var b = a.GetBoundingBox();
				pts.Add(b.Min); pts.Add(b.Max);
			}
			return pts.Count > 0 ? Geometry.Box(pts) : new BoundingBox(InsertPoint, InsertPoint);
		}

		/// <summary>The attributes join the document with their insert, which owns them, and take its layers and styles.</summary>
		internal override void AssignDocument(CadDocument doc)
		{
			base.AssignDocument(doc);
			foreach (var a in Attributes)
			{
				a.Owner = this;
				doc.TakeEntity(a);
				a.AssignDocument(doc);
			}
		}

		internal override void UnassignDocument()
		{
			foreach (var a in Attributes) a.UnassignDocument();
			base.UnassignDocument();
		}

		public override CadObject Clone()
		{
			var c = (Insert)base.Clone();
			c.Attributes = Attributes.Select(a => (AttributeEntity)a.Clone()).ToList();
			return c;
		}

		private static IEnumerable<XYZ> Corners(BoundingBox b)
		{
			foreach (double x in new[] { b.Min.X, b.Max.X })
				foreach (double y in new[] { b.Min.Y, b.Max.Y })
					foreach (double z in new[] { b.Min.Z, b.Max.Z })
						yield return new XYZ(x, y, z);
		}
	}
}
