// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Objects;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>A multiline: parallel elements of a style along a path of vertices.</summary>
	public partial class MLine : Entity
	{
		public MLineStyle Style { get; set; }

		public double ScaleFactor { get; set; } = 1.0;

		public MLineJustification Justification { get; set; }

		public MLineFlags Flags { get; set; } = MLineFlags.Has;

		public XYZ StartPoint { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public List<Vertex> Vertices { get; set; } = new List<Vertex>();

		public override string ObjectName => "MLINE";

		/// <summary>The box of each element's point at each vertex: the position moved along the miter by the element's offset.</summary>
		public override BoundingBox GetBoundingBox()
		{
			var pts = new List<XYZ>();
			foreach (var v in Vertices)
			{
				pts.Add(v.Position);
				foreach (var s in v.Segments)
					if (s.Parameters.Count > 0) pts.Add(v.Position + v.Miter * s.Parameters[0]);
			}
			return Geometry.Box(pts);
		}

		public override CadObject Clone()
		{
			var c = (MLine)base.Clone();
			c.Vertices = Vertices.Select(v => new Vertex
			{
				Position = v.Position,
				Direction = v.Direction,
				Miter = v.Miter,
				Segments = v.Segments.Select(s => new Vertex.Segment { Parameters = new List<double>(s.Parameters), AreaFillParameters = new List<double>(s.AreaFillParameters) }).ToList(),
			}).ToList();
			return c;
		}

		/// <summary>One vertex: its point, the direction of the next segment and the miter direction.</summary>
		public partial class Vertex
		{
			public XYZ Position { get; set; }

			public XYZ Direction { get; set; }

			public XYZ Miter { get; set; }

			/// <summary>One entry for each element of the style.</summary>
			public List<Segment> Segments { get; set; } = new List<Segment>();

			/// <summary>
			/// The parameters of one element at this vertex: the first is the offset along the miter,
			/// the rest the lengths where the element is broken.
			/// </summary>
			public partial class Segment
			{
				public List<double> Parameters { get; set; } = new List<double>();

				public List<double> AreaFillParameters { get; set; } = new List<double>();
			}
		}
	}

	public enum MLineJustification : short
	{
		Top = 0,
		Zero = 1,
		Bottom = 2,
	}

	[Flags]
	public enum MLineFlags : short
	{
		Has = 1,
		Closed = 2,
		NoStartCaps = 4,
		NoEndCaps = 8,
	}
}
