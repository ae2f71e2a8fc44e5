// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A heavy polyline in the plane of its normal; its vertices carry bulges and widths.</summary>
	public partial class Polyline2D : Polyline
	{
		public List<Vertex2D> Vertices { get; private set; } = new List<Vertex2D>();

		public Polyline2D() { }

		public Polyline2D(IEnumerable<Vertex2D> vertices, bool isClosed)
		{
			Vertices.AddRange(vertices);
			IsClosed = isClosed;
		}

		public override string ObjectName => "POLYLINE";

		public override BoundingBox GetBoundingBox()
		{
			var pts = new List<XYZ>();
			int n = Vertices.Count, segs = IsClosed ? n : n - 1;
			for (int i = 0; i < n; i++) pts.Add(Geometry.ToWorld(Normal, new XYZ(Vertices[i].Location.X, Vertices[i].Location.Y, Elevation)));
			for (int i = 0; i < segs; i++)
			{
				var a = Vertices[i].Location; var b = Vertices[(i + 1) % n].Location;
				foreach (var p in Geometry.BulgeExtremes(new XY(a.X, a.Y), new XY(b.X, b.Y), Vertices[i].Bulge))
					pts.Add(Geometry.ToWorld(Normal, new XYZ(p.X, p.Y, Elevation)));
			}
			return Geometry.Box(pts);
		}

		public override CadObject Clone()
		{
			var c = (Polyline2D)base.Clone();
			c.Vertices = Vertices.Select(v => (Vertex2D)v.Clone()).ToList();
			return c;
		}
	}
}
