// Stand-in for the CSMath library (no registry here serves it): written from the program's calls.
namespace CSMath
{
	/// <summary>An axis-aligned box: its lowest and highest corner.</summary>
	public readonly struct BoundingBox
	{
		public XYZ Min { get; }

		public XYZ Max { get; }

		public BoundingBox(XYZ min, XYZ max) { Min = min; Max = max; }

		/// <summary>The smallest box holding every point; an empty list gives the zero box.</summary>
		public static BoundingBox FromPoints(IEnumerable<XYZ> points)
		{
			bool any = false;
			XYZ lo = default, hi = default;
			foreach (var p in points)
			{
				if (!any) { lo = hi = p; any = true; continue; }
				lo = new XYZ(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
				hi = new XYZ(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
			}
			return new BoundingBox(lo, hi);
		}

		/// <summary>The smallest box holding both.</summary>
		public BoundingBox Merge(BoundingBox other) => FromPoints(new[] { Min, Max, other.Min, other.Max });
	}
}
