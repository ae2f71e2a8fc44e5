// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A light polyline in the plane of its normal: vertices with bulges and widths.</summary>
	public partial class LwPolyline : Entity
	{
		public List<Vertex> Vertices { get; private set; } = new List<Vertex>();

		public LwPolylineFlags Flags { get; set; }

		public bool IsClosed
		{
			get => (Flags & LwPolylineFlags.Closed) != 0;
			set => Flags = value ? Flags | LwPolylineFlags.Closed : Flags & ~LwPolylineFlags.Closed;
		}

		public double ConstantWidth { get; set; }

		/// <summary>The height of the plane above the origin along <see cref="Normal"/>.</summary>
		public double Elevation { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public double Thickness { get; set; }

		public override string ObjectName => "LWPOLYLINE";

		/// <summary>The box of the vertices and of the arcs that bulged segments make.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var pts = new List<XYZ>();
			int n = Vertices.Count, segs = IsClosed ? n : n - 1;
			for (int i = 0; i < n; i++) pts.Add(Geometry.ToWorld(Normal, new XYZ(Vertices[i].Location.X, Vertices[i].Location.Y, Elevation)));
			for (int i = 0; i < segs; i++)
				foreach (var p in Geometry.BulgeExtremes(Vertices[i].Location, Vertices[(i + 1) % n].Location, Vertices[i].Bulge))
					pts.Add(Geometry.ToWorld(Normal, new XYZ(p.X, p.Y, Elevation)));
			return Geometry.Box(pts);
		}

		public override CadObject Clone()
		{
			var c = (LwPolyline)base.Clone();
			c.Vertices = Vertices.Select(v => v.Clone()).ToList();
			return c;
		}

		/// <summary>One vertex: its point, the bulge of the segment that starts there and its widths.</summary>
		public partial class Vertex
		{
			public XY Location { get; set; }

			public double Bulge { get; set; }

			public double StartWidth { get; set; }

			public double EndWidth { get; set; }

			public Vertex() { }

			public Vertex(XY location) { Location = location; }

			public Vertex Clone() => (Vertex)MemberwiseClone();
		}
	}

	[Flags]
	public enum LwPolylineFlags
	{
		Default = 0,
		Closed = 1,
		Plinegen = 128,
	}
}
