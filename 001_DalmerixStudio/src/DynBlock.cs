using System.Globalization;
using System.Reflection;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Block động trên bản vẽ: định nghĩa của một INSERT, giá trị tham số hiện tại, và hình của block
/// ẩn danh (*U) tính từ các tham số / hành động của định nghĩa theo giá trị đó.
/// Insert dùng thẳng định nghĩa mang giá trị mặc định; insert đã đổi giá trị trỏ tới block *U có
/// XData <c>AcDbBlockRepBTag</c> (handle của định nghĩa) và bản ghi giá trị <see cref="ValuesKey"/>.
/// </summary>
public static partial class DynBlock
{
    public const string BTag = "AcDbBlockRepBTag";
    public const string ETag = "AcDbBlockRepETag";
    /// <summary>XRecord trong từ điển của block *U giữ giá trị các tham số.</summary>
    public const string ValuesKey = "DYN_VALUES";
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Đặt block của INSERT (đổi định nghĩa / block *U).</summary>
    public static readonly PropertyInfo InsBlock = typeof(Insert).GetProperty(nameof(Insert.Block))!;

    public enum PropKind { Linear, Angle, Flip, Visibility, Lookup, XY, Point }

    /// <summary>Một thuộc tính động của insert (một tham số, hoặc một trục của tham số XY / cực).</summary>
    public sealed class Prop
    {
        public int Id, Sub;
        public string Name = "";
        public PropKind Kind;
        /// <summary>Khoảng cách (đơn vị block) hoặc góc (radian).</summary>
        public double Value;
        public bool Flipped;
        public string? State;
        public List<string> States = new();
        /// <summary>Điểm (tham số điểm) hoặc độ lệch (tham số XY).</summary>
        public XY Pt;
        /// <summary>Hệ số đổi đơn vị block → bản vẽ theo tỉ lệ insert (K: theo trục tham số).</summary>
        public double K = 1, Kx = 1, Ky = 1;
        public double Min, Max, Inc;
        public List<double>? Allowed;

        /// <summary>Đưa giá trị về danh sách cho phép, bước và khoảng của tham số.</summary>
        public double Snap(double v)
        {
            if (Allowed is { Count: > 0 }) return Allowed.OrderBy(a => Math.Abs(a - v)).First();
            if (Inc > 0) v = Min + Math.Round((v - Min) / Inc) * Inc;
            if (Max > Min) v = Math.Clamp(v, Min, Max);
            else if (Min > 0 && v < Min) v = Min;
            return v;
        }
    }

    /// <summary>Kết quả tính: entity của block (bản sao đã biến đổi) và điểm từng tham số.</summary>
    public sealed class Result
    {
        public List<Entity> Ents = new();
        public Dictionary<int, XYZ[]> Pts = new();
    }

    // ==== Định nghĩa và giá trị ====

    /// <summary>Định nghĩa block động của insert; null nếu không phải block động.</summary>
    public static BlockRecord? Definition(Insert ins)
    {
        var b = ins?.Block;
        if (b == null) return null;
        if (b.EvaluationGraph != null) return b;
        var doc = b.Document ?? ins.Document;
        if (doc == null || !b.ExtendedData.TryGet(BTag, out var x)) return null;
        var h = x.Records.OfType<ExtendedDataHandle>().FirstOrDefault();
        return h != null && doc.GetCadObject(h.Value) is BlockRecord d && d.EvaluationGraph != null ? d : null;
    }

    /// <summary>Giá trị hiện tại: mặc định của định nghĩa, phủ bằng giá trị ghi trên block *U.</summary>
    public static DynValues Values(Insert ins)
    {
        var dd = DynDef.Of(Definition(ins));
        if (dd == null) return new DynValues();
        var v = dd.Defaults();
        if (ins.Block != dd.Block && ins.Block.XDictionary != null
            && ins.Block.XDictionary.TryGetEntry<XRecord>(ValuesKey, out var r)) Read(r, v);
        return v;
    }

    static void Write(XRecord r, DynValues v)
    {
        void E(string k, int id, params (int, object)[] vals) { r.CreateEntry(1, k); r.CreateEntry(90, id); foreach (var (c, o) in vals) r.CreateEntry(c, o); }
        foreach (var kv in v.Lin) E("L", kv.Key, (40, kv.Value));
        foreach (var kv in v.Rot) E("R", kv.Key, (40, kv.Value));
        foreach (var kv in v.Flip) E("F", kv.Key, (70, (short)(kv.Value ? 1 : 0)));
        foreach (var kv in v.Vis) if (kv.Value != null) E("V", kv.Key, (300, kv.Value));
        foreach (var kv in v.Look) if (kv.Value != null) E("K", kv.Key, (300, kv.Value));
        foreach (var kv in v.Pt) E("P", kv.Key, (40, kv.Value.X), (40, kv.Value.Y));
        foreach (var kv in v.XYd) E("X", kv.Key, (40, kv.Value.X), (40, kv.Value.Y));
        foreach (var id in v.Forced) E("C", id);
    }

    static void Read(XRecord r, DynValues v)
    {
        var es = r.Entries.ToList();
        for (int i = 0; i + 1 < es.Count; i++)
        {
            if (es[i].Code != 1 || es[i + 1].Code != 90) continue;
            string k = Convert.ToString(es[i].Value, CI);
            int id = Convert.ToInt32(es[i + 1].Value, CI);
            object A(int j) => i + j < es.Count ? es[i + j].Value : null;
            double D(int j) => Convert.ToDouble(A(j), CI);
            switch (k)
            {
                case "L": v.Lin[id] = D(2); break;
                case "R": v.Rot[id] = D(2); break;
                case "F": v.Flip[id] = Convert.ToInt32(A(2), CI) != 0; break;
                case "V": v.Vis[id] = Convert.ToString(A(2), CI); break;
                case "K": v.Look[id] = Convert.ToString(A(2), CI); break;
                case "P": v.Pt[id] = new XY(D(2), D(3)); break;
                case "X": v.XYd[id] = new XY(D(2), D(3)); break;
                case "C": v.Forced.Add(id); break;
            }
        }
    }

    static string NameOf(string label, BlockElement e) => string.IsNullOrWhiteSpace(label) ? e.ElementName : label;

    static void Range(Prop p, ParameterValueSet? s)
    {
        if (s == null) return;
        if (s.Type == ParameterValueSetType.List) p.Allowed = s.AllowedValues.ToList();
        else if (s.Type is ParameterValueSetType.Increment or ParameterValueSetType.MinimumIncrement)
        { p.Min = s.Minimum; p.Max = s.Maximum; p.Inc = s.Increment; }
    }

    /// <summary>Các thuộc tính động của insert, theo thứ tự tham số trong định nghĩa.</summary>
    public static List<Prop> Props(Insert ins)
    {
        var l = new List<Prop>();
        var dd = DynDef.Of(Definition(ins));
        if (dd == null) return l;
        var v = Values(ins);
        double sx = Math.Abs(ins.XScale), sy = Math.Abs(ins.YScale);
        foreach (var x in dd.Node.Values)
            switch (x)
            {
                case BlockLinearParameter p:
                {
                    var q = new Prop { Id = p.Id, Kind = PropKind.Linear, Name = NameOf(p.Label, p), Value = v.Lin.GetValueOrDefault(p.Id), K = AxisK(p, sx, sy), Kx = sx, Ky = sy };
                    Range(q, p.ValueSet); l.Add(q); break;
                }
                case BlockPolarParameter p:
                {
                    var q = new Prop { Id = p.Id, Kind = PropKind.Linear, Name = NameOf(p.Label, p), Value = v.Lin.GetValueOrDefault(p.Id), K = AxisK(p, sx, sy), Kx = sx, Ky = sy };
                    Range(q, p.DistanceValueSet); l.Add(q);
                    var a = new Prop { Id = p.Id, Sub = 1, Kind = PropKind.Angle, Name = NameOf(p.AngleName, p), Value = v.Rot.GetValueOrDefault(p.Id) };
                    Range(a, p.AngleValueSet); l.Add(a); break;
                }
                case BlockRotationParameter p:
                {
                    var q = new Prop { Id = p.Id, Kind = PropKind.Angle, Name = NameOf(p.Label, p), Value = v.Rot.GetValueOrDefault(p.Id) };
                    Range(q, p.ValueSet); l.Add(q); break;
                }
                case BlockXYParameter p:
                {
                    var d = v.XYd.GetValueOrDefault(p.Id);
                    var qx = new Prop { Id = p.Id, Sub = 0, Kind = PropKind.XY, Name = NameOf(p.LabelX, p), Value = d.X, Pt = d, K = sx, Kx = sx, Ky = sy };
                    var qy = new Prop { Id = p.Id, Sub = 1, Kind = PropKind.XY, Name = NameOf(p.LabelY, p), Value = d.Y, Pt = d, K = sy, Kx = sx, Ky = sy };
                    Range(qx, p.ValueSetX); Range(qy, p.ValueSetY); l.Add(qx); l.Add(qy); break;
                }
                case BlockFlipParameter p:
                {
                    bool f = v.Flip.GetValueOrDefault(p.Id);
                    l.Add(new Prop { Id = p.Id, Kind = PropKind.Flip, Name = NameOf(p.Label, p), Flipped = f, Value = f ? 1 : 0,
                        States = new() { p.BaseStateName, p.FlippedStateName }, State = f ? p.FlippedStateName : p.BaseStateName });
                    break;
                }
                case BlockVisibilityParameter p:
                    l.Add(new Prop { Id = p.Id, Kind = PropKind.Visibility, Name = NameOf(p.Label, p), State = v.Vis.GetValueOrDefault(p.Id),
                        States = p.States.Values.Select(s => s.Name).ToList() });
                    break;
                case BlockLookupParameter p:
                    l.Add(new Prop { Id = p.Id, Kind = PropKind.Lookup, Name = NameOf(p.Label, p), State = v.Look.GetValueOrDefault(p.Id),
                        States = dd.LookupChoices(p) });
                    break;
                case BlockPointParameter p:
                    l.Add(new Prop { Id = p.Id, Kind = PropKind.Point, Name = NameOf(p.Label, p), Pt = v.Pt.GetValueOrDefault(p.Id), Kx = sx, Ky = sy });
                    break;
            }
        return l;
    }

    static double AxisK(Block2PtParameter p, double sx, double sy)
    {
        double dx = p.SecondPoint.X - p.FirstPoint.X, dy = p.SecondPoint.Y - p.FirstPoint.Y, d = Math.Sqrt(dx * dx + dy * dy);
        return d < 1e-12 ? sx : Math.Sqrt(dx * dx * sx * sx + dy * dy * sy * sy) / d;
    }

    /// <summary>Giá trị cho định nghĩa mới theo tên tham số của định nghĩa cũ (cùng loại); còn lại lấy mặc định.</summary>
    public static DynValues MapByName(DynDef? oldDef, DynValues vals, DynDef newDef)
    {
        var v = newDef.Defaults();
        if (oldDef == null) return v;
        string Key(EvaluationExpression x) => x.GetType().Name + "|" + (x is BlockElement e ? e.ElementName : "");
        var old = oldDef.Node.Values.OfType<BlockParameter>().GroupBy(Key).ToDictionary(g => g.Key, g => g.First().Id);
        foreach (var x in newDef.Node.Values.OfType<BlockParameter>())
        {
            if (!old.TryGetValue(Key(x), out var o)) continue;
            if (vals.Lin.TryGetValue(o, out var d)) v.Lin[x.Id] = d;
            if (vals.Rot.TryGetValue(o, out var r)) v.Rot[x.Id] = r;
            if (vals.Flip.TryGetValue(o, out var f)) v.Flip[x.Id] = f;
            if (vals.Vis.TryGetValue(o, out var s) && x is BlockVisibilityParameter vp && s != null && vp.States.ContainsKey(s)) v.Vis[x.Id] = s;
            if (vals.Look.TryGetValue(o, out var k)) v.Look[x.Id] = k;
            if (vals.Pt.TryGetValue(o, out var pt)) v.Pt[x.Id] = pt;
            if (vals.XYd.TryGetValue(o, out var xy)) v.XYd[x.Id] = xy;
            if (vals.Forced.Contains(o)) v.Forced.Add(x.Id);
        }
        return v;
    }

    /// <summary>Tham số <paramref name="id"/> có bị lật (số lẻ tham số lật đang lật hình của nó) không.</summary>
    public static bool FlipParity(DynDef def, DynValues v, int id)
    {
        var own = new HashSet<Entity>(def.ByParam.GetValueOrDefault(id)?.SelectMany(a => a.Entities) ?? [], ReferenceEqualityComparer.Instance);
        int n = 0;
        foreach (var fa in def.FlipActs)
            if (fa.FlipConnection is { } c && v.Flip.GetValueOrDefault(c.Id) && fa.Entities.Any(own.Contains)) n++;
        return n % 2 == 1;
    }

    // ==== XData ====

    /// <summary>Chép XData (mọi ứng dụng chưa có ở đích) từ <paramref name="src"/> sang <paramref name="dst"/>.</summary>
    public static void CopyXData(CadObject src, CadObject dst)
    {
        foreach (var kv in src.ExtendedData.ToList())
            if (!dst.ExtendedData.ContainsKeyName(kv.Key.Name))
                dst.ExtendedData.Add(kv.Key.Name, new ExtendedData(kv.Value.Records.ToList()));
    }

    /// <summary>Thẻ <c>AcDbBlockRepETag</c> của entity trỏ tới ứng dụng đã đăng ký của bản vẽ chứa nó.</summary>
    public static void FixETag(Entity e)
    {
        var doc = e.Document;
        if (doc != null && e.ExtendedData.ContainsKeyName(ETag) && !doc.AppIds.Contains(ETag)) doc.AppIds.Add(new AppId(ETag));
    }

    /// <summary>Đường viền của wipeout/ảnh trong hệ tọa độ chứa nó (2 đỉnh = hình chữ nhật).</summary>
    public static List<XY> WipePts(CadWipeoutBase w)
    {
        var uv = w.ClipBoundaryVertices is { Count: >= 2 } c ? c.ToList() : new List<XY> { new(-0.5, -0.5), new(0.5, 0.5) };
        if (uv.Count == 2) uv = new List<XY> { uv[0], new(uv[1].X, uv[0].Y), uv[1], new(uv[0].X, uv[1].Y) };
        return uv.Select(a => WipeToWorld(w, a)).ToList();
    }
    static XY WipeToWorld(CadWipeoutBase w, XY a)
    {
        double px = (a.X + 0.5) * w.Size.X, py = (0.5 - a.Y) * w.Size.Y;
        return new XY(w.InsertPoint.X + px * w.UVector.X + py * w.VVector.X, w.InsertPoint.Y + px * w.UVector.Y + py * w.VVector.Y);
    }

    // ==== Block *U ====

    /// <summary>Insert mới (chưa vào không gian nào) của block động với các giá trị đã cho.</summary>
    public static Insert NewInsert(CadDocument doc, DynDef def, DynValues v)
    {
        var nb = Rep(doc, def, v);
        doc.BlockRecords.Add(nb);
        return new Insert(nb);
    }

    /// <summary>Block ẩn danh *U (chưa thêm vào bản vẽ) mang hình tính theo <paramref name="v"/>.</summary>
    static BlockRecord Rep(CadDocument doc, DynDef def, DynValues v)
    {
        if (def.Unsupported != null) throw new InvalidOperationException("Block động có phần chưa hỗ trợ: " + def.Unsupported);
        var r = Evaluate(def, v);
        int n = 1;
        var used = new HashSet<string>(doc.BlockRecords.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        while (used.Contains("*U" + n)) n++;
        var nb = new BlockRecord("*U" + n) { Units = def.Block.Units, IsExplodable = def.Block.IsExplodable, CanScale = def.Block.CanScale };
        nb.IsAnonymous = true;
        nb.BlockEntity.BasePoint = def.Block.BlockEntity.BasePoint;
        foreach (var e in r.Ents) nb.Entities.Add(e);
        nb.ExtendedData.Add(BTag, new ExtendedData(new ExtendedDataRecord[] { new ExtendedDataInteger16(1), new ExtendedDataHandle(def.Block.Handle) }));
        var rec = new XRecord(ValuesKey);
        Write(rec, v);
        nb.CreateExtendedDictionary().Add(ValuesKey, rec);
        return nb;
    }
}
