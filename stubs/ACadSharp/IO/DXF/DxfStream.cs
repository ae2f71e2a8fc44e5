// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using System.Globalization;
using System.Text;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>The kind of value a group code carries, by the code's range.</summary>
	internal enum GroupCodeValueType
	{
		String,
		Double,
		Int16,
		Int32,
		Int64,
		Bool,
		Handle,
		Binary,
		Comment,
	}

	/// <summary>One group of a DXF file: a code and its value as text.</summary>
	internal readonly struct DxfPair
	{
		public int Code { get; }

		public string Value { get; }

		public DxfPair(int code, string value) { Code = code; Value = value; }

		public static GroupCodeValueType TypeOf(int code) => code switch
		{
			>= 0 and <= 9 or 100 or 102 or >= 300 and <= 309 or >= 410 and <= 419 or >= 430 and <= 439
				or >= 470 and <= 479 or >= 1000 and <= 1003 or >= 1006 and <= 1009 => GroupCodeValueType.String,
			999 => GroupCodeValueType.Comment,
			>= 10 and <= 59 or >= 110 and <= 149 or >= 210 and <= 239 or >= 460 and <= 469 or >= 1010 and <= 1059 => GroupCodeValueType.Double,
			>= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 289 or >= 370 and <= 389 or >= 400 and <= 409 or >= 1060 and <= 1070 => GroupCodeValueType.Int16,
			>= 90 and <= 99 or >= 420 and <= 429 or >= 440 and <= 459 or 1071 => GroupCodeValueType.Int32,
			>= 160 and <= 169 => GroupCodeValueType.Int64,
			>= 290 and <= 299 => GroupCodeValueType.Bool,
			105 or >= 320 and <= 369 or >= 390 and <= 399 or >= 480 and <= 481 or 1005 => GroupCodeValueType.Handle,
			>= 310 and <= 319 or 1004 => GroupCodeValueType.Binary,
			_ => GroupCodeValueType.String,
		};

		public double AsDouble => double.Parse(Value, NumberStyles.Float, CultureInfo.InvariantCulture);

		public long AsLong => long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
			: (long)Math.Round(AsDouble);

		public int AsInt => (int)AsLong;

		public short AsShort => (short)AsLong;

		public bool AsBool => AsLong != 0;

		public ulong AsHandle => ulong.TryParse(Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) ? h : 0;

		public byte[] AsBinary => Convert.FromHexString(Value);

		public override string ToString() => $"{Code}: {Value}";
	}

	/// <summary>Reads the groups of an ASCII DXF text, one code line and one value line each.</summary>
	internal sealed class DxfStreamReader
	{
		readonly string[] _lines;
		int _next;

		/// <summary>The number of groups the text holds.</summary>
		public int Count => _lines.Length / 2;

		/// <summary>The line of the text (counted from 1) that the last group's code stood on.</summary>
		public int Line { get; private set; }

		public DxfStreamReader(Stream stream)
		{
			var bytes = new MemoryStream();
			stream.CopyTo(bytes);
			_lines = Decode(bytes.ToArray()).Split('\n');
		}

		/// <summary>UTF-8 when the bytes are valid UTF-8, else the code page the header names ($DWGCODEPAGE, e.g. ANSI_1258).</summary>
		static string Decode(byte[] bytes)
		{
			try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
			catch (DecoderFallbackException) { }
			string text = Encoding.Latin1.GetString(bytes);
			var page = System.Text.RegularExpressions.Regex.Match(text, @"\$DWGCODEPAGE\s*\r?\n\s*3\s*\r?\n\s*ANSI_(\d+)");
			if (!page.Success) return text;
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			return Encoding.GetEncoding(int.Parse(page.Groups[1].Value, CultureInfo.InvariantCulture)).GetString(bytes);
		}

		/// <summary>The next group, or null at the end of the text.</summary>
		public DxfPair? Read()
		{
			if (_next >= _lines.Length || _next == _lines.Length - 1 && _lines[_next].Trim().Length == 0) return null;
			Line = _next + 1;
			string codeText = _lines[_next++].Trim();
			if (!int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
				throw new FormatException($"Line {Line}: \"{codeText}\" is not a group code.");
			if (_next >= _lines.Length) throw new FormatException($"Line {Line}: group {code} has no value.");
			string value = _lines[_next++].TrimEnd('\r');
			return new DxfPair(code, DxfPair.TypeOf(code) == GroupCodeValueType.String ? Unescape(value) : value.Trim());
		}

		/// <summary>Turns the caret escapes of control characters (^J, "^ ") and \U+XXXX back into characters.</summary>
		static string Unescape(string s)
		{
			if (s.IndexOf('^') < 0 && s.IndexOf("\\U+", StringComparison.Ordinal) < 0) return s;
			var b = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '^' && i + 1 < s.Length) { char n = s[++i]; b.Append(n == ' ' ? '^' : (char)(n - 64)); }
				else if (c == '\\' && i + 6 < s.Length && s[i + 1] == 'U' && s[i + 2] == '+'
					&& int.TryParse(s.AsSpan(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
				{ b.Append((char)u); i += 6; }
				else b.Append(c);
			}
			return b.ToString();
		}
	}

	/// <summary>Writes groups as ASCII DXF: the code on one line, the value on the next.</summary>
	internal sealed class DxfStreamWriter : IDisposable
	{
		readonly TextWriter _writer;

		public DxfStreamWriter(Stream stream)
		{
			_writer = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16, true) { NewLine = "\r\n" };
		}

		public void Write(int code, object value)
		{
			_writer.WriteLine(code < 10 ? "  " + code : code < 100 ? " " + code : code.ToString(CultureInfo.InvariantCulture));
			_writer.WriteLine(Format(code, value));
		}

		/// <summary>A point as its x, y, z groups (code, code+10, code+20).</summary>
		public void Write(int code, XYZ value)
		{
			Write(code, value.X);
			Write(code + 10, value.Y);
			Write(code + 20, value.Z);
		}

		public void Write(int code, XY value)
		{
			Write(code, value.X);
			Write(code + 10, value.Y);
		}

		/// <summary>Bytes as groups of at most 127 bytes each, in hexadecimal.</summary>
		public void WriteBinary(int code, byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i += 127) Write(code, bytes.AsSpan(i, Math.Min(127, bytes.Length - i)).ToArray());
		}

		static string Format(int code, object value) => value switch
		{
			null => "",
			string s => Escape(s),
			double d => d.ToString("R", CultureInfo.InvariantCulture),
			float f => ((double)f).ToString("R", CultureInfo.InvariantCulture),
			bool b => b ? "1" : "0",
			ulong h => h.ToString("X", CultureInfo.InvariantCulture),
			byte[] bytes => Convert.ToHexString(bytes),
			Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			_ => value.ToString(),
		};

		/// <summary>Control characters as a caret and a letter (^J for a line feed), a caret as "^ ".</summary>
		static string Escape(string s)
		{
			if (!s.Any(c => c < ' ' || c == '^')) return s;
			var b = new StringBuilder(s.Length + 8);
			foreach (char c in s)
			{
				if (c == '^') b.Append("^ ");
				else if (c < ' ') b.Append('^').Append((char)(c + 64));
				else b.Append(c);
			}
			return b.ToString();
		}

		public void Flush() => _writer.Flush();

		public void Dispose() => _writer.Dispose();
	}
}
