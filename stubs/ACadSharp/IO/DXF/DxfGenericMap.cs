// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using System.Collections;
using System.Globalization;
using System.Reflection;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>
	/// The groups of a kind that has no groups of its own in the maps (multileaders, tables,
	/// styles …): under the subclass marker AcDb + class name, each member that the class adds to
	/// its mapped base is a group 300 with its name followed by its value. A kind with groups of its
	/// own gives the members they leave the same way, under AcDb + class name + Members. Values go by
	/// their type: 1 text, 40 real, 90/160 integer, 290 bool, 10 point, 62/420 colour, 330 handle
	/// of an object of the drawing, 91 count of a list, 302 { … 302 } a nested object, 303 the
	/// type of a value whose member is declared more widely, 302 ~ nothing.
	/// </summary>
	internal sealed class DxfGenericMap : DxfMap
	{
		readonly List<Member> _properties;

		/// <summary>A property, or the field of a type that has only fields (a value tuple, a matrix).</summary>
		sealed record Member(string Name, Type Type, Func<object, object> Get, Action<object, object> Set);
		readonly string _marker;

		public DxfGenericMap(Type type, string dxfName, DxfMap baseMap, ICollection<string> covered = null)
		{
			Type = type;
			DxfName = dxfName;
			Parent = baseMap == null ? null : () => baseMap;
			Create = () => (CadObject)Activator.CreateInstance(type, true);
			// Members after a kind's own groups stand under a marker of their own, apart from those groups.
			_marker = "AcDb" + type.Name + (baseMap?.Type == type ? "Members" : "");
			// Below the kind's own groups (or those of the kind it derives from) come the members they leave.
			var stop = baseMap == null ? typeof(Objects.NonGraphicalObject)
				: baseMap.Type != type ? baseMap.Type
				: baseMap.Parent?.Invoke().Type ?? (typeof(Tables.TableEntry).IsAssignableFrom(type) ? typeof(Tables.TableEntry) : typeof(CadObject));
			_properties = Members(type, stop).Where(m => covered == null || !covered.Contains(m.Name)).ToList();
			if (_properties.Count > 0) Own.Add(new DxfField
			{
				Code = 300,
				Subclass = _marker,
				Write = (w, o, c) => WriteMembers(w, o, _properties, c, 0),
				Read = (r, o, c) => ReadMember(r, o, c),
			});
		}

		const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>
		/// The members a type adds below a base: settable public properties and properties kept in a
		/// field of their own (public or not); a type with none of them gives its public fields.
		/// </summary>
		static List<Member> Members(Type type, Type stop)
		{
			var list = new List<Member>();
			for (var t = type; t != null && t != stop && t != typeof(CadObject) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
				list.InsertRange(0, t.GetProperties(Instance | BindingFlags.DeclaredOnly)
					.Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null
						&& (p.GetSetMethod(true) != null || t.GetField($"<{p.Name}>k__BackingField", Instance) != null))
					.Select(p => new Member(p.Name, p.PropertyType, p.GetValue, p.GetSetMethod(true) == null ? null : p.SetValue)));
			if (list.Count == 0)
				list.AddRange(type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => new Member(f.Name, f.FieldType, f.GetValue, f.SetValue)));
			return list;
		}

		static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, List<Member>> AllMembers =
			new System.Collections.Concurrent.ConcurrentDictionary<Type, List<Member>>();

		/// <summary>Every member of a type (kept once worked out).</summary>
		static List<Member> Members(Type t) => AllMembers.GetOrAdd(t, x => Members(x, null));

		static Member Find(Type t, string name) => Members(t).FirstOrDefault(m => m.Name == name);

		static void WriteMembers(DxfStreamWriter w, object o, List<Member> members, DxfContext c, int depth)
		{
			foreach (var p in members)
			{
				object v = p.Get(o);
				if (v == null || v is IDictionary) continue;
				w.Write(300, p.Name);
				WriteValue(w, p.Type, v, c, depth);
			}
		}

		static void WriteValue(DxfStreamWriter w, Type declared, object v, DxfContext c, int depth)
		{
			if (v == null) { w.Write(302, "~"); return; }
			var t = v.GetType();
			if (t != declared && Nullable.GetUnderlyingType(declared) != t) w.Write(303, t.FullName);
			switch (v)
			{
				case string s: w.Write(1, s); return;
				case double or float: w.Write(40, v); return;
				case bool b: w.Write(290, b); return;
				case Enum or sbyte or byte or short or ushort or int: w.Write(90, Convert.ToInt64(v, CultureInfo.InvariantCulture)); return;
				case uint or long: w.Write(160, Convert.ToInt64(v, CultureInfo.InvariantCulture)); return;
				case ulong u: w.Write(160, unchecked((long)u)); return;
				case XYZ p: w.Write(10, p); return;
				case XY p: w.Write(10, p); return;
				case Color col: if (col.IsTrueColor) w.Write(420, col.TrueColor); else w.Write(62, col.Index); return;
				case Transparency tr: w.Write(90, tr.Value); return;
				case Matrix4 m:
					w.Write(91, 16);
					foreach (var f in typeof(Matrix4).GetFields()) w.Write(40, f.GetValue(m));
					return;
				case DateTime d: w.Write(40, d.ToOADate()); return;
				case TimeSpan s: w.Write(40, s.TotalDays); return;
				case byte[] bytes:
					w.Write(91, bytes.Length);
					w.WriteBinary(310, bytes);
					return;
				case CadObject x when x.Handle != 0 && x.Document == c.Document:
					w.Write(330, x.Handle);
					if (x is Objects.NonGraphicalObject) c.Referenced.Add(x);
					return;
				case CadValue cv:
					w.Write(302, "{");
					w.Write(300, "ValueType"); w.Write(90, (long)cv.ValueType);
					if (cv.Value != null) { w.Write(300, "Value"); WriteValue(w, typeof(object), cv.Value, c, depth + 1); }
					WriteMembers(w, cv, Members(typeof(CadValue)).Where(p => p.Name != "Value" && p.Name != "ValueType").ToList(), c, depth + 1);
					w.Write(302, "}");
					return;
				case IList list:
					var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments().FirstOrDefault() ?? typeof(object);
					w.Write(91, list.Count);
					foreach (var e in list) WriteValue(w, item, e, c, depth + 1);
					return;
			}
			if (depth > 16 || t.IsPrimitive) { w.Write(302, "~"); return; }
			w.Write(302, "{");
			WriteMembers(w, v, Members(t), c, depth + 1);
			w.Write(302, "}");
		}

		void ReadMember(DxfRecord r, CadObject o, DxfContext c) => ReadMember(r, o, Type, c);

		/// <summary>Reads the member named by the current group 300 into the object.</summary>
		static void ReadMember(DxfRecord r, object o, Type type, DxfContext c)
		{
			var p = Find(type, r.Current.Value);
			ReadValue(r, p?.Type ?? typeof(object), p?.Get(o), c, v => p?.Set?.Invoke(o, v));
		}

		/// <summary>Reads the value that starts at the next group; references are handed on once every record is read.</summary>
		static void ReadValue(DxfRecord r, Type t, object existing, DxfContext c, Action<object> assign)
		{
			if (++r.Index >= r.Pairs.Count) return;
			var g = r.Current;
			if (g.Code == 303)
			{
				t = typeof(CadObject).Assembly.GetType(g.Value) ?? Type.GetType(g.Value) ?? t;
				if (++r.Index >= r.Pairs.Count) return;
				g = r.Current;
			}
			t = Nullable.GetUnderlyingType(t) ?? t;
			switch (g.Code)
			{
				case 302 when g.Value == "~": assign(null); return;
				case 330:
					ulong h = g.AsHandle;
					c.Later(() => assign(c.Lookup(h)));
					return;
				case 91 when t == typeof(Matrix4):
					assign(new Matrix4(Enumerable.Range(0, 16).Select(_ => r.Take(40)?.AsDouble ?? 0).ToArray()));
					return;
				case 91 when t == typeof(byte[]):
					var bytes = new List<byte>();
					for (int n = g.AsInt; n > 0 && r.Take(310) is DxfPair b;) { bytes.AddRange(b.AsBinary); n -= b.AsBinary.Length; }
					assign(bytes.ToArray());
					return;
				case 91:
					var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments().FirstOrDefault() ?? typeof(object);
					var list = existing as IList;
					if (list == null || list.IsFixedSize) list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
					list.Clear();
					for (int n = g.AsInt; n > 0; n--)
					{
						int at = list.Add(item.IsValueType ? Activator.CreateInstance(item) : null);
						ReadValue(r, item, null, c, v => list[at] = v);
					}
					if (t.IsArray) { var a = Array.CreateInstance(item, list.Count); list.CopyTo(a, 0); assign(a); }
					else if (!ReferenceEquals(list, existing)) assign(list);
					return;
				case 302:
					assign(ReadObject(r, t, existing, c));
					return;
			}
			object v = t == typeof(string) ? g.Value
				: t == typeof(double) ? g.AsDouble
				: t == typeof(float) ? (float)g.AsDouble
				: t == typeof(bool) ? g.AsBool
				: t.IsEnum ? Enum.ToObject(t, g.AsLong)
				: t == typeof(ulong) ? unchecked((ulong)g.AsLong)
				: t == typeof(XYZ) ? r.Point()
				: t == typeof(XY) ? ToXY(r.Point())
				: t == typeof(Color) ? (g.Code == 420 ? Color.FromTrueColor((uint)g.AsInt) : new Color(g.AsShort))
				: t == typeof(Transparency) ? new Transparency(g.AsShort)
				: t == typeof(DateTime) ? DateTime.FromOADate(g.AsDouble)
				: t == typeof(TimeSpan) ? TimeSpan.FromDays(g.AsDouble)
				: t.IsPrimitive ? Convert.ChangeType(g.AsLong, t, CultureInfo.InvariantCulture)
				: null;
			if (v == null && g.Code is >= 10 and <= 18) v = r.Point();
			assign(v);
		}

		static XY ToXY(XYZ p) => new XY(p.X, p.Y);

		/// <summary>A nested object from 302 { to 302 }: filled in place, or made and filled (a struct through its constructor).</summary>
		static object ReadObject(DxfRecord r, Type t, object existing, DxfContext c)
		{
			if (t == typeof(CadValue))
			{
				var cv = existing as CadValue ?? new CadValue();
				var type = CadValueType.Unknown;
				object value = null;
				for (r.Index++; r.Index < r.Pairs.Count && !(r.Current.Code == 302 && r.Current.Value == "}"); r.Index++)
				{
					string name = r.Current.Value;
					if (name == "ValueType") type = (CadValueType)(r.Take(90)?.AsInt ?? 0);
					else if (name == "Value") ReadValue(r, typeof(object), null, c, v => value = v);
					else ReadMember(r, cv, t, c);
				}
				cv.SetValue(value, type);
				return cv;
			}
			var members = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			object o = existing ?? (t.IsValueType || t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) == null
				? null : Activator.CreateInstance(t, true));
			for (r.Index++; r.Index < r.Pairs.Count && !(r.Current.Code == 302 && r.Current.Value == "}"); r.Index++)
			{
				if (r.Current.Code != 300) continue;
				if (o != null && !t.IsValueType) { ReadMember(r, o, t, c); continue; }
				string name = r.Current.Value;
				ReadValue(r, Find(t, name)?.Type ?? typeof(object), null, c, v => members[name] = v);
			}
			if (o != null && !t.IsValueType) return o;
			// A struct, or a class with no parameterless constructor: the constructor whose parameters the members name.
			var ctor = t.GetConstructors().OrderByDescending(k => k.GetParameters().Length)
				.FirstOrDefault(k => k.GetParameters().All(a => members.ContainsKey(a.Name)));
			if (ctor != null) return ctor.Invoke(ctor.GetParameters().Select(a => members[a.Name]).ToArray());
			var s = Activator.CreateInstance(t);
			foreach (var kv in members) Find(t, kv.Key)?.Set?.Invoke(s, kv.Value);
			return s;
		}
	}
}
