// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using System.Reflection;
using ACadSharp.Attributes;
using ACadSharp.Header;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>
	/// The HEADER section: each property of <see cref="CadHeader"/> that names a system variable
	/// is one variable (group 9), its groups chosen by the property's type.
	/// </summary>
	internal static class DxfHeader
	{
		/// <summary>The group codes of the usual variables that are not taken from the value's type.</summary>
		static readonly Dictionary<string, int> Codes = new Dictionary<string, int>
		{
			["$ACADVER"] = 1, ["$HANDSEED"] = 5, ["$CLAYER"] = 8, ["$CELTYPE"] = 6, ["$TEXTSTYLE"] = 7,
			["$DIMSTYLE"] = 2, ["$UCSNAME"] = 2, ["$PUCSNAME"] = 2, ["$CMLSTYLE"] = 2, ["$CELWEIGHT"] = 370,
		};

		static IEnumerable<(string Name, PropertyInfo Property)> Variables() =>
			typeof(CadHeader).GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Select(p => (p.GetCustomAttribute<CadSystemVariableAttribute>()?.Name, p))
				.Where(v => !string.IsNullOrEmpty(v.Name) && v.p.CanRead && v.p.CanWrite);

		public static void Write(DxfStreamWriter w, CadHeader header)
		{
			foreach (var (name, p) in Variables())
			{
				object v = p.GetValue(header);
				int code = Codes.TryGetValue(name, out int c) ? c : -1;
				switch (v)
				{
					case null:
						continue;
					case XYZ xyz: w.Write(9, name); w.Write(10, xyz); break;
					case XY xy: w.Write(9, name); w.Write(10, xy); break;
					case double or float: w.Write(9, name); w.Write(40, v); break;
					case DateTime t: w.Write(9, name); w.Write(40, t.ToOADate() + JulianOfOaZero); break;
					case TimeSpan s: w.Write(9, name); w.Write(40, s.TotalDays); break;
					case bool b: w.Write(9, name); w.Write(code < 0 ? 290 : code, b); break;
					case string s: w.Write(9, name); w.Write(code < 0 ? 1 : code, s); break;
					case ulong h: w.Write(9, name); w.Write(code < 0 ? 5 : code, h); break;
					case ACadVersion ver: w.Write(9, name); w.Write(1, ver.ToString()); break;
					case Color col:
						w.Write(9, name);
						w.Write(62, col.IsTrueColor ? col.GetApproxIndex() : col.Index);
						if (col.IsTrueColor) w.Write(420, col.TrueColor);
						break;
					case Enum or short or int or byte or long:
						w.Write(9, name);
						w.Write(code >= 0 ? code : Type.GetTypeCode(v.GetType()) switch
						{
							TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 => 90,
							TypeCode.Byte => 280,
							_ => 70,
						}, Convert.ToInt64(v));
						break;
				}
			}
		}

		/// <summary>The Julian day of the date 0 of <see cref="DateTime.ToOADate"/>.</summary>
		const double JulianOfOaZero = 2415018.5;

		/// <summary>Sets the header from the groups of each variable; unknown variables are left.</summary>
		public static void Read(Dictionary<string, List<DxfPair>> variables, CadHeader header, DxfContext ctx)
		{
			foreach (var (name, p) in Variables())
			{
				if (!variables.TryGetValue(name, out var g) || g.Count == 0) continue;
				try { p.SetValue(header, Value(p.PropertyType, g)); }
				catch (Exception ex)
				{
					ctx.Notify($"Header variable {name} could not be read: {ex.Message}", NotificationType.Warning, ex);
				}
			}
		}

		static object Value(Type t, List<DxfPair> g)
		{
			var first = g[0];
			double At(int code) => g.FirstOrDefault(x => x.Code == code).Value is string s ? new DxfPair(code, s).AsDouble : 0;
			if (t == typeof(XYZ)) return new XYZ(At(10), At(20), At(30));
			if (t == typeof(XY)) return new XY(At(10), At(20));
			if (t == typeof(double)) return first.AsDouble;
			if (t == typeof(DateTime)) return DateTime.FromOADate(first.AsDouble - JulianOfOaZero);
			if (t == typeof(TimeSpan)) return TimeSpan.FromDays(first.AsDouble);
			if (t == typeof(bool)) return first.AsBool;
			if (t == typeof(string)) return first.Value;
			if (t == typeof(ulong)) return first.AsHandle;
			if (t == typeof(ACadVersion)) return Enum.TryParse<ACadVersion>(first.Value, out var v) ? v : ACadVersion.Unknown;
			if (t == typeof(Color))
			{
				var tc = g.FirstOrDefault(x => x.Code == 420);
				return tc.Value != null ? Color.FromTrueColor((uint)tc.AsInt) : new Color(first.AsShort);
			}
			if (t.IsEnum) return Enum.ToObject(t, first.AsLong);
			return Convert.ChangeType(first.AsLong, t);
		}
	}
}
