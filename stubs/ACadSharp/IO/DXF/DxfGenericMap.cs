// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>
	/// The groups of a kind that has no groups of its own in the maps (multileaders, tables,
	/// styles, dynamic block graphs …): under the subclass marker AcDb + class name, each field that
	/// the class adds to its mapped base is a group 300 with its name followed by its value. A kind
	/// with groups of its own gives the properties they leave the same way, under AcDb + class
	/// name + Members. Values go by their type: 1 text, 40 real, 90/160 integer, 290 bool, 10 point,
	/// 62/420 colour, 330 handle of an object of the drawing, 91 count of a list, 93 count of a
	/// dictionary (key, then value), 302 { … 302 } a nested object, 302 #n the nested object met
	/// n-th in the record (so that shared and circular references stay one object), 303 the type of
	/// a value whose member is declared more widely, 302 ~ nothing.
	/// </summary>
	internal sealed class DxfGenericMap : DxfMap
	{
		/// <summary>A field or property: its name in the file, its type and how it is read and set.</summary>
		sealed record Member(string Name, Type Type, Func<object, object> Get, Action<object, object> Set);

		readonly List<Member> _members;

		public DxfGenericMap(Type type, string dxfName, DxfMap baseMap, ICollection<string> covered = null)
		{
			Type = type;
			DxfName = dxfName;
			Parent = baseMap == null ? null : () => baseMap;
			Create = () => (CadObject)Activator.CreateInstance(type, true);
			bool rest = baseMap?.Type == type;
			// Below the kind's own groups (or those of the kind it derives from) come the members they leave.
			var stop = baseMap == null ? typeof(CadObject)
				: !rest ? baseMap.Type
				: baseMap.Parent?.Invoke().Type ?? (typeof(Tables.TableEntry).IsAssignableFrom(type) ? typeof(Tables.TableEntry) : typeof(CadObject));
			_members = rest ? Properties(type, stop).Where(m => covered == null || !covered.Contains(m.Name)).ToList() : Fields(type, stop);
			if (_members.Count > 0) Own.Add(new DxfField
			{
				Code = 300,
				// Members after a kind's own groups stand under a marker of their own, apart from those groups.
				Subclass = "AcDb" + type.Name + (rest ? "Members" : ""),
				Write = (w, o, c) => WriteMembers(w, o, _members, new Graph(c, o)),
				Read = (r, o, c) => ReadMember(r, o, _members, new Graph(c, o)),
				Has = o => _members.Any(p => p.Get(o) is not null),
			});
		}

		const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>The properties a type adds below a base that have a setter or a field of their own.</summary>
		static List<Member> Properties(Type type, Type stop)
		{
			var list = new List<Member>();
			for (var t = type; t != null && t != stop && t != typeof(CadObject) && t != typeof(object); t = t.BaseType)
				list.InsertRange(0, t.GetProperties(Instance | BindingFlags.DeclaredOnly)
					.Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null
						&& (p.GetSetMethod(true) != null || t.GetField($"<{p.Name}>k__BackingField", Instance) != null))
					.Select(p => new Member(p.Name, p.PropertyType, p.GetValue, p.GetSetMethod(true) == null ? null : p.SetValue)));
			return list;
		}

		/// <summary>
		/// The fields a type adds below a base, public or not, named as their property where they back
		/// one; a name that stands twice in the type's line takes the class that declares it.
		/// </summary>
		static List<Member> Fields(Type type, Type stop)
		{
			var fields = new List<FieldInfo>();
			for (var t = type; t != null && t != stop && t != typeof(CadObject) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
				fields.InsertRange(0, t.GetFields(Instance | BindingFlags.DeclaredOnly)
					.Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType) && !typeof(CadDocument).IsAssignableFrom(f.FieldType)));
			static string NameOf(FieldInfo f) => f.Name.StartsWith('<') ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name;
			return fields.Select(f => new Member(
					fields.Count(x => NameOf(x) == NameOf(f)) > 1 ? NameOf(f) + "@" + f.DeclaringType.Name : NameOf(f),
					f.FieldType, f.GetValue, f.SetValue))
				.ToList();
		}

		static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, List<Member>> AllFields =
			new System.Collections.Concurrent.ConcurrentDictionary<Type, List<Member>>();

		/// <summary>Every field of a nested object's type (kept once worked out).</summary>
		static List<Member> Members(Type t) => AllFields.GetOrAdd(t, x => Fields(x, null));

		/// <summary>The objects of one record met so far, in order, so that a second meeting refers to the first.</summary>
		sealed class Graph
		{
			public readonly DxfContext Context;
			public readonly Dictionary<object, int> Ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
			public readonly List<object> Objects = new List<object>();

			public Graph(DxfContext context, object top)
			{
				Context = context;
				Add(top);
			}

			public void Add(object o)
			{
				Ids[o] = Objects.Count;
				Objects.Add(o);
			}
		}

		static void WriteMembers(DxfStreamWriter w, object o, List<Member> members, Graph g)
		{
			foreach (var p in members)
			{
				object v = p.Get(o);
				if (v == null) continue;
				w.Write(300, p.Name);
				WriteValue(w, p.Type, v, g);
			}
		}

		static void WriteValue(DxfStreamWriter w, Type declared, object v, Graph g)
		{
			if (v == null) { w.Write(302, "~"); return; }
			var t = v.GetType();
			if (t != declared && Nullable.GetUnderlyingType(declared) != t) w.Write(303, t.FullName);
			var c = g.Context;
			switch (v)
			{
				case string s: w.Write(1, s); return;
				case double or float: w.Write(40, v); return;
				case bool b: w.Write(290, b); return;
				case Enum or sbyte or byte or short or ushort or int or char: w.Write(90, Convert.ToInt64(v, CultureInfo.InvariantCulture)); return;
				case uint or long: w.Write(160, Convert.ToInt64(v, CultureInfo.InvariantCulture)); return;
				case ulong u: w.Write(160, unchecked((long)u)); return;
				case XYZ p: w.Write(10, p); return;
				case XY p: w.Write(10, p); return;
				case Color col: if (col.IsTrueColor) w.Write(420, col.TrueColor); else w.Write(62, col.Index); return;
				case Transparency tr: w.Write(90, tr.Value); return;
				case DateTime d: w.Write(40, d.ToOADate()); return;
				case TimeSpan s: w.Write(40, s.TotalDays); return;
				case Matrix4 m:
					w.Write(91, 16);
					foreach (var f in typeof(Matrix4).GetFields()) w.Write(40, f.GetValue(m));
					return;
				case byte[] bytes:
					w.Write(91, bytes.Length);
					w.WriteBinary(310, bytes);
					return;
				case CadObject x when x.Handle != 0 && x.Document == c.Document:
					w.Write(330, x.Handle);
					if (x is Objects.NonGraphicalObject) c.Referenced.Add(x);
					return;
				case IDictionary map:
					var kv = t.GetGenericArguments();
					w.Write(93, map.Count);
					foreach (DictionaryEntry e in map)
					{
						WriteValue(w, kv.ElementAtOrDefault(0) ?? typeof(object), e.Key, g);
						WriteValue(w, kv.ElementAtOrDefault(1) ?? typeof(object), e.Value, g);
					}
					return;
				case IList list:
					var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments().FirstOrDefault() ?? typeof(object);
					w.Write(91, list.Count);
					foreach (var e in list) WriteValue(w, item, e, g);
					return;
			}
			if (!t.IsValueType)
			{
				if (g.Ids.TryGetValue(v, out int id)) { w.Write(302, "#" + id.ToString(CultureInfo.InvariantCulture)); return; }
				g.Add(v);
			}
			w.Write(302, "{");
			if (v is CadValue cv)
			{
				// The value's type goes first: setting the value sets its type from it.
				w.Write(300, "ValueType"); w.Write(90, (long)cv.ValueType);
				if (cv.Value != null) { w.Write(300, "Value"); WriteValue(w, typeof(object), cv.Value, g); }
				WriteMembers(w, cv, Properties(typeof(CadValue), null).Where(p => p.Name != "Value" && p.Name != "ValueType").ToList(), g);
			}
			else WriteMembers(w, v, Members(t), g);
			w.Write(302, "}");
		}

		/// <summary>Reads the member named by the current group 300 into the object.</summary>
		static void ReadMember(DxfRecord r, object o, List<Member> members, Graph g)
		{
			string name = r.Current.Value;
			var p = members.FirstOrDefault(m => m.Name == name);
			ReadValue(r, p?.Type ?? typeof(object), p?.Get(o), g, v => p?.Set?.Invoke(o, v));
		}

		/// <summary>Reads the value that starts at the next group; references are handed on once every record is read.</summary>
		static void ReadValue(DxfRecord r, Type t, object existing, Graph g, Action<object> assign)
		{
			if (++r.Index >= r.Pairs.Count) return;
			var p = r.Current;
			var c = g.Context;
			if (p.Code == 303)
			{
				t = typeof(CadObject).Assembly.GetType(p.Value) ?? Type.GetType(p.Value) ?? t;
				if (++r.Index >= r.Pairs.Count) return;
				p = r.Current;
			}
			t = Nullable.GetUnderlyingType(t) ?? t;
			switch (p.Code)
			{
				case 302 when p.Value == "~": assign(null); return;
				case 302 when p.Value.StartsWith('#'):
					assign(g.Objects[int.Parse(p.Value.AsSpan(1), CultureInfo.InvariantCulture)]);
					return;
				case 302:
					assign(ReadObject(r, t, existing, g));
					return;
				case 330:
					ulong h = p.AsHandle;
					c.Later(() => assign(c.Lookup(h)));
					return;
				case 91 when t == typeof(Matrix4):
					assign(new Matrix4(Enumerable.Range(0, 16).Select(_ => r.Take(40)?.AsDouble ?? 0).ToArray()));
					return;
				case 91 when t == typeof(byte[]):
					var bytes = new List<byte>();
					for (int n = p.AsInt; n > 0 && r.Take(310) is DxfPair b; n -= b.AsBinary.Length) bytes.AddRange(b.AsBinary);
					assign(bytes.ToArray());
					return;
				case 91:
					var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments().FirstOrDefault() ?? typeof(object);
					var list = existing as IList;
					if (list == null || list.IsFixedSize) list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
					list.Clear();
					for (int n = p.AsInt; n > 0; n--)
					{
						int at = list.Add(item.IsValueType ? Activator.CreateInstance(item) : null);
						ReadValue(r, item, null, g, v => list[at] = v);
					}
					if (t.IsArray) { var a = Array.CreateInstance(item, list.Count); list.CopyTo(a, 0); assign(a); }
					else if (!ReferenceEquals(list, existing)) assign(list);
					return;
				case 93:
					var kv = t.GetGenericArguments();
					var map = existing as IDictionary ?? (IDictionary)Activator.CreateInstance(t.IsInterface ? typeof(Dictionary<,>).MakeGenericType(kv) : t);
					map.Clear();
					for (int n = p.AsInt; n > 0; n--)
					{
						object key = null;
						ReadValue(r, kv.ElementAtOrDefault(0) ?? typeof(object), null, g, v => key = v);
						ReadValue(r, kv.ElementAtOrDefault(1) ?? typeof(object), null, g, v => map[key] = v);
					}
					if (!ReferenceEquals(map, existing)) assign(map);
					return;
			}
			object value = t == typeof(string) ? p.Value
				: t == typeof(double) ? p.AsDouble
				: t == typeof(float) ? (float)p.AsDouble
				: t == typeof(bool) ? p.AsBool
				: t == typeof(char) ? (char)p.AsLong
				: t.IsEnum ? Enum.ToObject(t, p.AsLong)
				: t == typeof(ulong) ? unchecked((ulong)p.AsLong)
				: t == typeof(XYZ) ? r.Point()
				: t == typeof(XY) ? ToXY(r.Point())
				: t == typeof(Color) ? (p.Code == 420 ? Color.FromTrueColor((uint)p.AsInt) : new Color(p.AsShort))
				: t == typeof(Transparency) ? new Transparency(p.AsShort)
				: t == typeof(DateTime) ? DateTime.FromOADate(p.AsDouble)
				: t == typeof(TimeSpan) ? TimeSpan.FromDays(p.AsDouble)
				: t.IsPrimitive ? Convert.ChangeType(p.AsLong, t, CultureInfo.InvariantCulture)
				: null;
			if (value == null && p.Code is >= 10 and <= 18) value = r.Point();
			assign(value);
		}

		static XY ToXY(XYZ p) => new XY(p.X, p.Y);

		/// <summary>A nested object from 302 { to 302 }: filled in place, or made and filled (a struct through its constructor).</summary>
		static object ReadObject(DxfRecord r, Type t, object existing, Graph g)
		{
			if (t == typeof(CadValue))
			{
				var cv = existing as CadValue ?? new CadValue();
				g.Add(cv);
				var type = CadValueType.Unknown;
				object value = null;
				var members = Properties(typeof(CadValue), null);
				for (r.Index++; r.Index < r.Pairs.Count && !(r.Current.Code == 302 && r.Current.Value == "}"); r.Index++)
				{
					string name = r.Current.Value;
					if (name == "ValueType") type = (CadValueType)(r.Take(90)?.AsInt ?? 0);
					else if (name == "Value") ReadValue(r, typeof(object), null, g, v => value = v);
					else ReadMember(r, cv, members, g);
				}
				cv.SetValue(value, type);
				return cv;
			}
			var fields = Members(t);
			object o = t.IsValueType ? Activator.CreateInstance(t) : existing ?? RuntimeHelpers.GetUninitializedObject(t);
			if (!t.IsValueType)
			{
				// A class made without its constructor still gets the values its fields start with.
				if (existing == null && t.GetConstructor(Instance, Type.EmptyTypes) is ConstructorInfo ctor) ctor.Invoke(o, null);
				g.Add(o);
			}
			for (r.Index++; r.Index < r.Pairs.Count && !(r.Current.Code == 302 && r.Current.Value == "}"); r.Index++)
				if (r.Current.Code == 300) ReadMember(r, o, fields, g);
			return o;
		}
	}
}
