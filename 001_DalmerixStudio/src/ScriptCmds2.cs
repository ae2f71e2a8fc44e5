/*
 * Nested helper types of ScriptCmds: LinkMap.Apply writes an insert's opening, foot and dynamic
 * values through Kx.Set, and several plain holders carry state for layer isolation, clipboard
 * paste and team sync. CalcExpr evaluates arithmetic typed as text by recursive descent, and Bar
 * derives steel weight per metre from diameter. XBinder copies layers, line types, text and
 * dimension styles, and blocks into a host document under names prefixed with the xref name. It
 * remembers each source object it has handled, so shared references resolve to one copy, and it
 * queues an undo and a redo action for each table entry it adds.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using A = Avalonia;
using Av = Avalonia.Controls;
using C = Avalonia.Controls;
using SkiaSharp;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    sealed partial class LinkMap
    {
        public string Prop = "";
        /// <summary>
        /// Hands four keyed groups to Kx.Set: the opening group with a leading 0.0 before Width and
        /// Depth, the foot position X, Y, Rot, then Prop (null is sent as an empty string) and
        /// Extra.
        /// </summary>
        public void Apply(Insert d)
        {
            Kx.Set(d, "KT_OPENING", 0.0, Width, Depth);
            Kx.Set(d, "KT_FOOT", X, Y, Rot);
            Kx.Set(d, "KT_DYNWIDTH", Prop ?? "");
            Kx.Set(d, "KT_DYNADD", Extra);
        }
    }
    sealed class XtPiece
    {
        public double[] Pts;
        public double Thick, Len, A;
        public string Err;
    }
    sealed class IsoState
    {
        public string Current;
        public readonly List<Tuple<Layer, bool, bool>> Saved = new();
    }

    // ==================================================== clip-paste lớp nhóm

    sealed class ClipData
    {
        public CadDocument Src;
        public readonly List<Entity> Ents = new();       // bản clone
        public readonly List<ulong> Handles = new();     // handle gốc
        public readonly List<Tuple<BlockRecord, DynValues>> Dyn = new();
        public List<Prim> Prims;
        public double Bx, By;
    }

    // =========================================================== cắt lớp nhóm


    internal sealed class TeamSyncResult
    {
        public string Error;                              // lỗi thì các mục khác bỏ trống
        public CadDocument Merged; public readonly List<string> Conflicts = new();
        public int Ver, Mod, Add, Del, Skipped, ProjKeys;
        public int Layers, Blocks, NewLayouts, Viewports, HatchLinks, LayoutsRenamed, LayoutsDeleted;
        public readonly List<string> Notes = new(); public double Ms;
    }

    // ==================================================== Tìm/Thay (Find/Replace)

    // ==================== `= toán`: lời tính ngay trong bản vẽ ==========

    sealed class CalcExpr
    {
        readonly string s; int p;
        /// <summary>
        /// Spaces are dropped and commas become decimal points, so "1,5 * 2" reads as 1.5*2 = 3.
        /// </summary>
        public CalcExpr(string t) { s = t.Replace(" ", "").Replace(',', '.'); }
        /// <summary>
        /// Parsing starts at position 0 and must consume the whole string; "2)" leaves ")" unread
        /// and throws.
        /// </summary>
        public double Run() { var v = Sum(); if (p != s.Length) throw new FormatException("thừa \"" + s[p..] + "\""); return v; }
        /// <summary>
        /// Left-associative: "8-3-2" evaluates as (8-3)-2 = 3.
        /// </summary>
        double Sum() { var v = Prod(); while (p < s.Length && (s[p] == '+' || s[p] == '-')) { var op = s[p++]; var r = Prod(); v = op == '+' ? v + r : v - r; } return v; }
        /// <summary>
        /// Besides '*', the letters 'x' and '×' multiply and ':' divides, so "2x3" gives 6.
        /// </summary>
        double Prod() { var v = Pow(); while (p < s.Length && (s[p] == '*' || s[p] == '/' || s[p] == 'x' || s[p] == '×' || s[p] == ':')) { var op = s[p++]; var r = Pow(); v = op == '/' || op == ':' ? v / r : v * r; } return v; }
        /// <summary>
        /// Recursing into Pow makes powers right-associative: 2^3^2 = 2^9 = 512. Sign is applied
        /// before the power, so "-2^2" gives 4.
        /// </summary>
        double Pow() { var v = Unary(); if (p < s.Length && s[p] == '^') { p++; return Math.Pow(v, Pow()); } return v; }
        double Unary() { if (p < s.Length && s[p] == '-') { p++; return -Unary(); } if (p < s.Length && s[p] == '+') { p++; return Unary(); } return Atom(); }
        double Atom()
        {
            if (p >= s.Length) throw new FormatException("thiếu số");
            // A parenthesised group restarts at the lowest precedence and must be closed.
            if (s[p] == '(') { p++; var v = Sum(); Expect(')'); return v; }
            if (char.IsDigit(s[p]) || s[p] == '.')
            {
                // An 'e' or 'E' counts as an exponent only when a digit or sign follows, and the
                // sign is skipped with it, so "1e-3" reads as 0.001. Several dots are scanned as
                // one token, and double.Parse then throws for input like "1.2.3".
                var st = p; while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.' || ((s[p] == 'e' || s[p] == 'E') && p + 1 < s.Length && (char.IsDigit(s[p + 1]) || s[p + 1] == '-' || s[p + 1] == '+')))) { if (s[p] == 'e' || s[p] == 'E') p++; p++; }
                // Invariant culture keeps '.' as the decimal separator on every locale.
                return double.Parse(s[st..p], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (char.IsLetter(s[p]))
            {
                var st = p; while (p < s.Length && char.IsLetterOrDigit(s[p])) p++;
                var name = s[st..p].ToLowerInvariant();
                // The constants pi and e are checked before '(' is required, so they need no
                // parentheses. Every other name must be followed by one parenthesised argument.
                if (name == "pi") return Math.PI;
                if (name == "e") return Math.E;
                Expect('(');
                var v = Sum();
                Expect(')');
                // Trigonometry works in degrees: sin(30) = 0.5, and asin(0.5) returns 30.
                const double d = Math.PI / 180.0;
                switch (name)
                {
                    case "sin": return Math.Sin(v * d);
                    case "cos": return Math.Cos(v * d);
                    case "tan": return Math.Tan(v * d);
                    case "asin": return Math.Asin(v) / d;
                    case "acos": return Math.Acos(v) / d;
                    case "atan": return Math.Atan(v) / d;
                    case "sqrt": case "sqr": return Math.Sqrt(v);
                    case "abs": return Math.Abs(v);
                    case "ln": return Math.Log(v);
                    case "log": return Math.Log10(v);
                    case "exp": return Math.Exp(v);
                    // Halves round away from zero, so round(2.5) is 3 and round(-2.5) is -3.
                    case "round": return Math.Round(v, MidpointRounding.AwayFromZero);
                    case "trunc": return Math.Truncate(v);
                    case "d2r": return v * d;                 // độ → rad
                    case "r2d": return v / d;                 // rad → độ
                    default: throw new FormatException("không biết hàm " + name);
                }
            }
            throw new FormatException("ký tự lạ '" + s[p] + "'");
        }
        void Expect(char ch) { if (p >= s.Length || s[p] != ch) throw new FormatException("thiếu '" + ch + "'"); p++; }
    }

    /// <summary>Một thanh thép trong bảng BAR.</summary>
    internal sealed class Bar
    {
        public double Dia, Len, Count, A;                 // Ø mm · dài mm · số lượng
        /// <summary>
        /// Cross-section area π·Dia²/4 in mm² times 7.85e-3 kg per mm² per metre; Dia 10 gives
        /// 78.54 × 0.00785 ≈ 0.617 kg/m.
        /// </summary>
        public double KgPerM => Math.PI * Dia * Dia / 4 * 7.850e-3;
        public string Mark = "", Kind = "S", Member = "", Shape = "";
    }
    sealed class XBinder
    { // ánh xạ mục nguồn → bản đã nhập vào đích
        /// <summary>
        /// done is keyed by reference identity, so each source object is copied once, and two
        /// distinct sources with equal values each get their own copy.
        /// </summary>
        readonly CadDocument T; readonly string X; readonly Dictionary<object, object> done = new(ReferenceEqualityComparer.Instance);
        public readonly List<string> Made = new();
        public readonly List<Action> Undo = new(), Redo = new();
        public XBinder(CadDocument host, string xrefName) { T = host; X = xrefName; }
        string Name<TE>(Table<TE> tb, string n) where TE : TableEntry
        {
            // Returns the first unused name X$i$n; for xref "A" and layer "Wall" that is
            // "A$0$Wall", or "A$1$Wall" if that one exists.
            for (int i = 0; ; i++) { var c = X + "$" + i + "$" + n; if (!tb.Contains(c)) return c; }
        }
        TE Bound<TE>(Table<TE> tb, string n) where TE : TableEntry
        { // đích đã gắn sẵn xref này thì dùng lại bản ấy
            // Only suffixes 0 to 9 are searched, and the first existing entry is reused and noted
            // in Made.
            for (int i = 0; i < 10; i++)
                if (tb.TryGetValue(X + "$" + i + "$" + n, out var h)) { Made.Add(h.Name + " (đã gắn trước)"); return h; }
            return null;
        }
        public Layer Layer(Layer l)
        {
            if (l == null) return null;
            // Layer "0" and Defpoints are never copied; they map to the host's layer of the same
            // name, or null if the host lacks it.
            if (l.Name == "0" || l.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)) return T.Layers.TryGetValue(l.Name, out var g) ? g : null;
            if (done.TryGetValue(l, out var o)) return (Layer)o;
            var b = Bound(T.Layers, l.Name);
            if (b != null) { done[l] = b; return b; }
            var n = (Layer)l.Clone(); n.Name = Name(T.Layers, l.Name); done[l] = n;
            n.LineType = Lt(l.LineType);
            T.Layers.Add(n); Made.Add("lớp " + n.Name);
            // The new entry is captured so undo removes it by name and redo adds back the same
            // object.
            var c = n; Undo.Add(() => T.Layers.Remove(c.Name)); Redo.Add(() => T.Layers.Add(c));
            return n;
        }
        public LineType Lt(LineType lt)
        {
            if (lt == null) return null;
            var nm = lt.Name ?? "";
            // Continuous, ByLayer and ByBlock map to the host's entries of the same name instead
            // of being copied.
            if (nm.Equals("Continuous", StringComparison.OrdinalIgnoreCase) || nm.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) || nm.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                return T.LineTypes.TryGetValue(nm, out var g) ? g : null;
            if (done.TryGetValue(lt, out var o)) return (LineType)o;
            var b = Bound(T.LineTypes, nm); if (b != null) { done[lt] = b; return b; }
            var n = (LineType)lt.Clone(); n.Name = Name(T.LineTypes, nm); done[lt] = n;
            T.LineTypes.Add(n); Made.Add("kiểu đường " + n.Name);
            var c = n; Undo.Add(() => T.LineTypes.Remove(c.Name)); Redo.Add(() => T.LineTypes.Add(c));
            return n;
        }
        public TextStyle Style(TextStyle s)
        {
            if (s == null) return null;
            if (done.TryGetValue(s, out var o)) return (TextStyle)o;
            var b = Bound(T.TextStyles, s.Name); if (b != null) { done[s] = b; return b; }
            var n = (TextStyle)s.Clone(); n.Name = Name(T.TextStyles, s.Name); done[s] = n;
            T.TextStyles.Add(n); Made.Add("kiểu chữ " + n.Name);
            var c = n; Undo.Add(() => T.TextStyles.Remove(c.Name)); Redo.Add(() => T.TextStyles.Add(c));
            return n;
        }
        public DimensionStyle DimStyle(DimensionStyle d)
        {
            if (d == null) return null;
            if (done.TryGetValue(d, out var o)) return (DimensionStyle)o;
            var b = Bound(T.DimensionStyles, d.Name); if (b != null) { done[d] = b; return b; }
            var n = (DimensionStyle)d.Clone(); n.Name = Name(T.DimensionStyles, d.Name); done[d] = n;
            // Every style, arrow block and line type the dimension style refers to is remapped
            // through the same binder, so shared references reuse earlier copies.
            n.Style = Style(d.Style);
            n.ArrowBlock = Block(d.ArrowBlock); n.DimArrow1 = Block(d.DimArrow1);
            n.DimArrow2 = Block(d.DimArrow2); n.LeaderArrow = Block(d.LeaderArrow);
            n.LineType = Lt(d.LineType); n.LineTypeExt1 = Lt(d.LineTypeExt1); n.LineTypeExt2 = Lt(d.LineTypeExt2);
            T.DimensionStyles.Add(n); Made.Add("kiểu kích thước " + n.Name);
            var c = n; Undo.Add(() => T.DimensionStyles.Remove(c.Name)); Redo.Add(() => T.DimensionStyles.Add(c));
            return n;
        }
        public BlockRecord Block(BlockRecord b)
        {
            if (b == null) return null;
            if (done.TryGetValue(b, out var o)) return (BlockRecord)o;
            var hit = Bound(T.BlockRecords, b.Name); if (hit != null) { done[b] = hit; return hit; }
            // A fresh record keeps units, explode and scale flags and the base point; its entities
            // are cloned one by one below.
            var n = new BlockRecord(Name(T.BlockRecords, b.Name)) { Units = b.Units, IsExplodable = b.IsExplodable, CanScale = b.CanScale };
            n.BlockEntity.BasePoint = b.BlockEntity.BasePoint;
            // The record is registered in done before its entities are walked, so a nested
            // reference back to this block resolves to the new record rather than recursing again.
            done[b] = n;
            // Clone trước (map lớp/kiểu trong lúc clone), rồi mới thêm vào khối
            var ents = new List<Entity>();
            foreach (var e in b.Entities)
            {
                var c = (Entity)e.Clone();
                DynBlock.CopyXData(e, c);
                // A layer that maps to null, such as Defpoints missing in the host, falls back to
                // the host's layer "0".
                c.Layer = Layer(e.Layer) ?? T.Layers["0"];
                if (e.LineType != null) c.LineType = Lt(e.LineType) ?? c.LineType;
                if (e is TextEntity te && c is TextEntity tc0) tc0.Style = Style(te.Style);
                if (e is MText mt && c is MText mc0) mc0.Style = Style(mt.Style);
                if (e is Dimension dm && c is Dimension dc) { dc.Style = DimStyle(dm.Style); if (dm.Block != null) dc.Block = Block(dm.Block); }
                if (e is Tolerance to && c is Tolerance tc2) tc2.Style = DimStyle(to.Style);
                if (e is Insert ie && c is Insert ic)
                {
                    if (ie.Block != null) DynBlock.InsBlock.SetValue(ic, Block(ie.Block));
                    var a1 = ie.Attributes.ToList(); var a2 = ic.Attributes.ToList();
                    // Attributes are paired by position, and only up to the shorter of the two
                    // lists.
                    for (int i = 0; i < a1.Count && i < a2.Count; i++)
                    {
                        a2[i].Layer = Layer(a1[i].Layer) ?? T.Layers["0"];
                        a2[i].Style = Style(a1[i].Style);
                    }
                }
                ents.Add(c);
            }
            T.BlockRecords.Add(n);
            foreach (var c in ents) n.Entities.Add(c);
            Made.Add("block " + n.Name);
            // Undo drops the block only while its name is still in the table, and redo adds it
            // back only if the name is absent, so repeated calls have no further effect.
            var nb = n; Undo.Add(() => { if (T.BlockRecords.Contains(nb.Name)) PurgeOps.DropBlock(T, nb); }); Redo.Add(() => { if (!T.BlockRecords.Contains(nb.Name)) T.BlockRecords.Add(nb); });
            return n;
        }
    }
}
