// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>The groups of one record as read, with a cursor the field readers move on.</summary>
	internal sealed class DxfRecord
	{
		public string Name { get; }

		public List<DxfPair> Pairs { get; } = new List<DxfPair>();

		/// <summary>The index of the group being read.</summary>
		public int Index;

		public DxfRecord(string name) { Name = name; }

		public DxfPair Current => Pairs[Index];

		/// <summary>The value of the first group of that code, or null.</summary>
		public string Find(int code) => Pairs.FirstOrDefault(p => p.Code == code).Value;

		/// <summary>The double of the group just after the current one when it has that code, else 0.</summary>
		public double Next(int code)
		{
			if (Index + 1 < Pairs.Count && Pairs[Index + 1].Code == code) { Index++; return Current.AsDouble; }
			return 0;
		}

		/// <summary>The group just after the current one when it has that code (and moves onto it).</summary>
		public DxfPair? Take(int code)
		{
			if (Index + 1 < Pairs.Count && Pairs[Index + 1].Code == code) return Pairs[++Index];
			return null;
		}

		public int Int(int code) => Take(code)?.AsInt ?? 0;

		public ulong Handle(int code) => Take(code)?.AsHandle ?? 0;

		/// <summary>The point whose x group follows the current one.</summary>
		public XYZ TakePoint(int code) => Take(code) == null ? default : Point();

		/// <summary>The point that starts at the current group (x, then y at code+10 and z at code+20).</summary>
		public XYZ Point()
		{
			int code = Current.Code;
			double x = Current.AsDouble, y = Next(code + 10), z = Next(code + 20);
			return new XYZ(x, y, z);
		}
	}

	/// <summary>One group (or run of groups) of a kind of record: how it is written and read.</summary>
	internal sealed class DxfField
	{
		public int Code;

		/// <summary>The subclass marker (group 100) the group stands under.</summary>
		public string Subclass;

		public Action<DxfStreamWriter, CadObject, DxfContext> Write;

		public Action<DxfRecord, CadObject, DxfContext> Read;

		/// <summary>Whether the field writes anything for an object (null: always); one that does not leaves out its marker too.</summary>
		public Func<CadObject, bool> Has;
	}

	/// <summary>
	/// The groups of one kind of record (an entity, table entry or object), written in order and
	/// read by code; a kind takes the groups of the kind it derives from first.
	/// </summary>
	internal class DxfMap
	{
		public string DxfName;
		public Type Type;
		public Func<CadObject> Create;
		/// <summary>The kind this one derives from, looked up when used (the kinds are static fields of several files).</summary>
		public Func<DxfMap> Parent;
		public readonly List<DxfField> Own = new List<DxfField>();
		protected string Subclass;

		/// <summary>The records that follow this one up to a SEQEND (attributes, vertices).</summary>
		public Func<CadObject, IEnumerable<Entities.Entity>> ChildrenOf;
		public Action<CadObject, Entities.Entity> AddChild;
		public DxfMap ChildMap;

		/// <summary>The members these groups hold; the kind's other members follow as named groups (null: none follow).</summary>
		public HashSet<string> Covered = new HashSet<string>();

		List<DxfField> _fields;

		/// <summary>The groups of the kinds this one derives from, then its own (worked out once all are made).</summary>
		public List<DxfField> Fields => _fields ??= (Parent == null ? Own : Parent().Fields.Concat(Own)).ToList();

		public void WriteFields(DxfStreamWriter w, CadObject o, DxfContext ctx)
		{
			string sub = null;
			foreach (var f in Fields)
			{
				if (f.Has != null && !f.Has(o)) continue;
				if (f.Subclass != sub && f.Subclass != null) w.Write(100, f.Subclass);
				sub = f.Subclass;
				f.Write(w, o, ctx);
			}
		}

		/// <summary>Reads every group of the record that the kind knows; the others are left.</summary>
		public void ReadFields(DxfRecord r, CadObject o, DxfContext ctx)
		{
			var fields = Fields;
			string sub = null;
			for (r.Index = 0; r.Index < r.Pairs.Count; r.Index++)
			{
				var p = r.Current;
				if (p.Code == 100) { sub = p.Value; continue; }
				var f = fields.LastOrDefault(x => x.Code == p.Code && (x.Subclass == sub || sub == null || x.Subclass == null))
					?? fields.LastOrDefault(x => x.Code == p.Code);
				f?.Read(r, o, ctx);
			}
		}
	}

	internal sealed class DxfMap<T> : DxfMap where T : CadObject
	{
		public DxfMap(string dxfName, Func<DxfMap> parent = null, Func<T> create = null)
		{
			DxfName = dxfName;
			Type = typeof(T);
			Parent = parent;
			Create = create;
		}

		/// <summary>Starts the groups of a subclass (group 100); a subclass with no groups of its own still shows its marker.</summary>
		public DxfMap<T> Sub(string marker)
		{
			if (Subclass != null && Own.LastOrDefault()?.Subclass != Subclass)
				Own.Add(new DxfField { Code = -1, Subclass = Subclass, Write = (w, o, c) => { }, Read = (r, o, c) => { } });
			Subclass = marker;
			return this;
		}

		/// <summary>Names members that groups written by hand hold, so that they do not follow again as named groups.</summary>
		public DxfMap<T> Covers(params string[] members)
		{
			Covered?.UnionWith(members);
			return this;
		}

		/// <summary>Notes the member a getter such as "o => o.Radius" or "o => (long)o.Flags" reads.</summary>
		DxfMap<T> Cover(string getter)
		{
			var m = getter == null ? null : Regex.Match(getter, @"^\s*\w+\s*=>\s*(\(\w+\)\s*)?\w+\.(\w+)\s*$");
			if (m != null && m.Success) Covered?.Add(m.Groups[2].Value);
			return this;
		}

		/// <summary>The groups hold the whole object: no member follows as a named group.</summary>
		public DxfMap<T> Whole()
		{
			Covered = null;
			return this;
		}

		public DxfMap<T> Children<TChild>(Func<T, IEnumerable<TChild>> get, Action<T, Entities.Entity> add, DxfMap childMap,
			[CallerArgumentExpression(nameof(get))] string getText = null)
			where TChild : Entities.Entity
		{
			Covered?.Add(getText.Split('.').Last().Trim());
			ChildrenOf = o => get((T)o);
			AddChild = (o, e) => add((T)o, e);
			ChildMap = childMap;
			return this;
		}

		public DxfMap<T> Field(int code, Action<DxfStreamWriter, T, DxfContext> write, Action<DxfRecord, T, DxfContext> read)
		{
			Own.Add(new DxfField
			{
				Code = code,
				Subclass = Subclass,
				Write = (w, o, c) => write?.Invoke(w, (T)o, c),
				Read = (r, o, c) => read?.Invoke(r, (T)o, c),
			});
			return this;
		}

		public DxfMap<T> Str(int code, Func<T, string> get, Action<T, string> set, [CallerArgumentExpression(nameof(get))] string member = null) =>
			Cover(member).Field(code, (w, o, c) => { var v = get(o); if (v != null) w.Write(code, v); }, (r, o, c) => set?.Invoke(o, r.Current.Value));

		public DxfMap<T> Dbl(int code, Func<T, double> get, Action<T, double> set, [CallerArgumentExpression(nameof(get))] string member = null) =>
			Cover(member).Field(code, (w, o, c) => w.Write(code, get(o)), (r, o, c) => set?.Invoke(o, r.Current.AsDouble));

		public DxfMap<T> Int(int code, Func<T, long> get, Action<T, long> set, [CallerArgumentExpression(nameof(get))] string member = null) =>
			Cover(member).Field(code, (w, o, c) => w.Write(code, get(o)), (r, o, c) => set?.Invoke(o, r.Current.AsLong));

		public DxfMap<T> Bool(int code, Func<T, bool> get, Action<T, bool> set, [CallerArgumentExpression(nameof(get))] string member = null) =>
			Cover(member).Field(code, (w, o, c) => w.Write(code, get(o) ? 1 : 0), (r, o, c) => set?.Invoke(o, r.Current.AsBool));

		public DxfMap<T> Pt(int code, Func<T, XYZ> get, Action<T, XYZ> set, [CallerArgumentExpression(nameof(get))] string member = null) =>
			Cover(member).Field(code, (w, o, c) => w.Write(code, get(o)), (r, o, c) => set?.Invoke(o, r.Point()));

		public DxfMap<T> Pt2(int code, Func<T, XY> get, Action<T, XY> set, [CallerArgumentExpression(nameof(get))] string member = null) =>
			Cover(member).Field(code, (w, o, c) => w.Write(code, get(o)), (r, o, c) => { var p = r.Point(); set?.Invoke(o, new XY(p.X, p.Y)); });

		/// <summary>An angle kept in radians and written in degrees, as the file keeps angles.</summary>
		public DxfMap<T> Deg(int code, Func<T, double> get, Action<T, double> set, [CallerArgumentExpression(nameof(get))] string member = null) =>
			Cover(member).Field(code, (w, o, c) => w.Write(code, get(o) * 180 / Math.PI), (r, o, c) => set?.Invoke(o, r.Current.AsDouble * Math.PI / 180));

		/// <summary>A reference to another object by its handle, set once every record is read.</summary>
		public DxfMap<T> Ref<TRef>(int code, Func<T, TRef> get, Action<T, TRef> set, [CallerArgumentExpression(nameof(get))] string member = null)
			where TRef : CadObject =>
			Cover(member).Field(code, (w, o, c) =>
				{
					var v = get(o);
					if (v == null) return;
					w.Write(code, c.HandleOf(v));
					if (v is Objects.NonGraphicalObject) c.Referenced.Add(v);
				},
				(r, o, c) => { ulong h = r.Current.AsHandle; c.Later(() => { if (c.Lookup(h) is TRef t) set(o, t); }); });
	}
}
