// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>An entity's transparency: a percentage 0..90, or ByLayer / ByBlock.</summary>
	public readonly struct Transparency : IEquatable<Transparency>
	{
		const short ByLayerValue = -1;
		const short ByBlockValue = 100;

		public static Transparency ByLayer => new Transparency(ByLayerValue);

		public static Transparency ByBlock => new Transparency(ByBlockValue);

		/// <summary>The percentage; -1 for ByLayer, 100 for ByBlock.</summary>
		public short Value { get; }

		public bool IsByLayer => Value == ByLayerValue;

		public bool IsByBlock => Value == ByBlockValue;

		public Transparency(short value) { Value = value; }

		public bool Equals(Transparency o) => Value == o.Value;
		public override bool Equals(object obj) => obj is Transparency o && Equals(o);
		public override int GetHashCode() => Value;
		public static bool operator ==(Transparency a, Transparency b) => a.Value == b.Value;
		public static bool operator !=(Transparency a, Transparency b) => a.Value != b.Value;
	}
}
