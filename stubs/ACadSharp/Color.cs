// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>An entity colour: an index (ByLayer, ByBlock, 1..255) or a true colour.</summary>
	public readonly partial struct Color : IEquatable<Color>
	{
		const int TrueFlag = 1 << 30;

		/// <summary>Index 0..256 (0 ByBlock, 256 ByLayer), or TrueFlag | 0xRRGGBB.</summary>
		readonly int _value;

		public static Color ByBlock => new Color((short)0);

		public static Color ByLayer => new Color((short)256);

		public Color(short index) { _value = index; }

		public Color(byte r, byte g, byte b) { _value = TrueFlag | r << 16 | g << 8 | b; }

		public bool IsTrueColor => (_value & TrueFlag) != 0;

		public bool IsByLayer => _value == 256;

		public bool IsByBlock => _value == 0;

		/// <summary>The colour index; -1 for a true colour.</summary>
		public short Index => IsTrueColor ? (short)-1 : (short)_value;

		/// <summary>The 0xRRGGBB value of a true colour; -1 for an index colour.</summary>
		public int TrueColor => IsTrueColor ? _value & 0xFFFFFF : -1;

		public byte R => GetRgb()[0];

		public byte G => GetRgb()[1];

		public byte B => GetRgb()[2];

		public static Color FromTrueColor(uint rgb) => new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

		/// <summary>The RGB of an index colour 1..255; ByBlock and ByLayer give black.</summary>
		public static byte[] GetIndexRGB(byte index) => (byte[])IndexRgb[index].Clone();

		/// <summary>The index colour 1..255 nearest to an RGB.</summary>
		public static byte ApproxIndex(byte r, byte g, byte b)
		{
			byte best = 1;
			int bestD = int.MaxValue;
			for (int i = 1; i < 256; i++)
			{
				var c = IndexRgb[i];
				int dr = c[0] - r, dg = c[1] - g, db = c[2] - b, d = dr * dr + dg * dg + db * db;
				if (d < bestD) { bestD = d; best = (byte)i; }
			}
			return best;
		}

		public byte GetApproxIndex() => IsTrueColor ? ApproxIndex(R, G, B) : (byte)Math.Clamp((int)_value, 0, 255);

		/// <summary>Red, green and blue: of the true colour, or from the index table (black for ByLayer/ByBlock).</summary>
		public byte[] GetRgb() => IsTrueColor
			? new[] { (byte)(_value >> 16), (byte)(_value >> 8), (byte)_value }
			: _value is > 0 and < 256 ? (byte[])IndexRgb[_value].Clone() : new byte[3];

		static readonly byte[][] IndexRgb = BuildIndexTable();

		/// <summary>
		/// 1..9 are the fixed colours; 10..249 run through 24 hues of 15°, ten shades each (even:
		/// pure hue, odd: half way to white, at brightness 1, .8, .6, .5, .3); 250..255 are greys.
		/// </summary>
		static byte[][] BuildIndexTable()
		{
			var t = new byte[256][];
			t[0] = new byte[3];
			int[][] fixedRgb =
			{
				new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
				new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 },
				new[] { 192, 192, 192 },
			};
			for (int i = 0; i < 9; i++) t[i + 1] = fixedRgb[i].Select(v => (byte)v).ToArray();
			double[] bright = { 1, 0.8, 0.6, 0.5, 0.3 };
			for (int i = 10; i < 250; i++)
			{
				double hue = (i / 10 - 1) * 15.0;
				int shade = i % 10;
				double[] rgb = Hue(hue);
				t[i] = rgb.Select(v =>
				{
					double c = v * 255;
					if (shade % 2 == 1) c += (255 - c) / 2;
					return (byte)Math.Floor(c * bright[shade / 2] + 1e-9);
				}).ToArray();
			}
			byte[] greys = { 51, 91, 132, 173, 214, 255 };
			for (int i = 0; i < 6; i++) t[250 + i] = new[] { greys[i], greys[i], greys[i] };
			return t;
		}

		/// <summary>Full-value RGB (0..1) of a hue in degrees.</summary>
		static double[] Hue(double h)
		{
			double x = (h % 60) / 60;
			return (int)(h / 60) switch
			{
				0 => new[] { 1, x, 0 },
				1 => new[] { 1 - x, 1, 0 },
				2 => new[] { 0, 1, x },
				3 => new[] { 0, 1 - x, 1 },
				4 => new[] { x, 0, 1 },
				_ => new[] { 1, 0, 1 - x },
			};
		}

		public bool Equals(Color o) => _value == o._value;
		public override bool Equals(object obj) => obj is Color o && Equals(o);
		public override int GetHashCode() => _value;
		public static bool operator ==(Color a, Color b) => a.Equals(b);
		public static bool operator !=(Color a, Color b) => !a.Equals(b);

		public override string ToString() =>
			IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock" : IsTrueColor ? $"{R},{G},{B}" : Index.ToString();
	}
}
