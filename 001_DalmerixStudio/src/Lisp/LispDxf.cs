/*
 * Converts CAD objects into Lisp association lists keyed by DXF group codes, and applies such
 * lists back onto entities. EntGet builds one object's list in a fixed order: header pairs, then
 * entity or table fields (Specific fills the entity part), then an optional -3 XDATA section.
 * Apply writes a list onto an existing entity. Common sets the shared properties, a type switch
 * reads the geometry codes using current values as fallbacks, and XData replaces per-application
 * records last. Make chooses the type from code 0, seeds defaults and then calls Apply. Match
 * checks a filter against EntGet output, caching each object's list, and walks nested -4 groups
 * through Group, Test, Cmp and Rel.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio.Lisp
{
    /// <summary>
    /// Chuyển đối tượng CAD sang biểu diễn DXL (association list mã-nhóm) và
    /// ngược lại cho entget / entset / entmake / entmod / ssget / dxf…
    /// </summary>
    public static class LispDxf
    {
        /// <summary>
        /// Small builders shared by every converter: L makes a Lisp list, P makes a dotted (code .
        /// value) pair, and Pt/Pt2 turn 3D and 2D points into lists of 3 or 2 reals.
        /// </summary>
        private static object L(params object[] a) => LispLib.List(a);
        private static Cons P(int code, object v) => new(code, v);
        private static object Pt(XYZ p) => L(p.X, p.Y, p.Z);
        private static object Pt2(XY p) => L(p.X, p.Y);

        /// <summary>Mã màu DXF chuẩn: 256 = ByLayer, 0 = ByBlock.</summary>
        public static int Aci(Color c)
        {
            // ByLayer and ByBlock are tested before the index, so those two states map to 256 and
            // 0 whatever index the Color holds. A true color has no exact index, so
            // Color.ApproxIndex maps its RGB to the nearest palette entry.
            if (c.IsByLayer) return 256;
            if (c.IsByBlock) return 0;
            return c.IsTrueColor ? Color.ApproxIndex(c.R, c.G, c.B) : c.Index;
        }

        /// <summary>Tên bố cục của một khối: “Model” hoặc tên Layout.</summary>
        public static string LayoutName(BlockRecord br)
        {
            // An entity with no block owner is reported as being in model space, and so is the
            // model space block itself under any letter case.
            if (br is null) return "Model";
            if (br.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase))
                return "Model";
            // Reading Layout may throw for some blocks. The catch returns the block's own name, so
            // callers always get a string.
            try { return br.Layout is not null ? br.Layout.Name : br.Name; }
            catch { return br.Name; }
        }

        /// <summary>
        /// This is a prefix test, so it matches the plain paper space block and also numbered
        /// variants such as "*Paper_Space0".
        /// </summary>
        private static bool IsPaper(BlockRecord br)
            => br is not null
               && br.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Đối tượng → DXL. <paramref name="apps"/>: các AppId XDATA cần kèm (“*”
        /// là tất cả).
        /// </summary>
        public static object EntGet(CadObject o, IList<string> apps)
        {
            // Every list starts with (-1 . ename). An end-of-sequence marker gets a short list of
            // type, owner (330) and the parent again under -2, with no handle and no XDATA.
            var r = new List<object> { P(-1, new Ename(o)) };

            if (o is SeqEndMark seq)
            {
                r.Add(P(0, "SEQEND"));
                r.Add(P(330, new Ename(seq.Parent)));
                r.Add(P(-2, new Ename(seq.Parent)));
                return LispLib.List(r);
            }

            // Falls back to the upper-cased CLR type name when the object has no DXF name, so code
            // 0 is never null.
            r.Add(P(0, o.ObjectName ?? o.GetType().Name.ToUpperInvariant()));
            if (o.Owner is CadObject own) r.Add(P(330, new Ename(own)));
            // The handle is written as upper-case hex without leading zeros. For example, handle
            // 255 becomes "FF".
            r.Add(P(5, o.Handle.ToString("X")));

            if (o is Entity e)
            {
                r.Add(P(100, "AcDbEntity"));
                BlockRecord br = e.Owner as BlockRecord;
                // Code 67 is added only for entities in a paper space block. Model space entities
                // omit it, and Test treats a missing 67 as 0.
                if (IsPaper(br)) r.Add(P(67, 1));
                r.Add(P(410, LayoutName(br)));
                r.Add(P(8, e.Layer is not null ? e.Layer.Name : "0"));
                // Linetype and color are omitted when they are ByLayer. That keeps the list short
                // and matches the defaults Test substitutes for missing 6 and 62.
                if (e.LineType is not null
                    && !e.LineType.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
                    r.Add(P(6, e.LineType.Name));
                int aci = Aci(e.Color);
                if (aci != 256) r.Add(P(62, aci));
                // A true-color entity gets both the approximated index under 62 and the packed RGB
                // value under 420.
                if (e.Color.IsTrueColor) r.Add(P(420, e.Color.TrueColor));
                if (e.LineWeight != LineWeightType.ByLayer)
                    r.Add(P(370, (int)(short)e.LineWeight));
                // Linetype scale appears only when it differs from 1.0 by more than 1e-12.
                if (Math.Abs(e.LineTypeScale - 1.0) > 1e-12) r.Add(P(48, e.LineTypeScale));
                if (e.IsInvisible) r.Add(P(60, 1));
                Specific(e, r);
            }
            else if (o is TableEntry t)
            {
                r.Add(P(2, t.Name));
                r.Add(P(70, (int)t.Flags));
                if (o is Layer layer)
                {
                    // A layer that is off reports its color index negated. For example, an off
                    // layer with color 7 gives (62 . -7). ColorOf takes the absolute value when
                    // the list is applied back.
                    r.Add(P(62, layer.IsOn ? Aci(layer.Color) : -Aci(layer.Color)));
                    r.Add(P(6, layer.LineType is not null ? layer.LineType.Name : "Continuous"));
                    r.Add(P(290, layer.PlotFlag ? 1 : 0));
                    r.Add(P(370, (int)(short)layer.LineWeight));
                }
                else if (o is TextStyle ts)
                {
                    r.Add(P(40, ts.Height));
                    r.Add(P(41, ts.Width));
                    r.Add(P(50, ts.ObliqueAngle));
                    r.Add(P(3, ts.Filename ?? ""));
                    r.Add(P(4, ts.BigFontFilename ?? ""));
                }
                else if (o is LineType lt)
                {
                    r.Add(P(3, lt.Description ?? ""));
                    // Counts the pattern segments with LINQ Count(), since only an enumerable is
                    // used here.
                    r.Add(P(73, lt.Segments.Count()));
                    r.Add(P(40, lt.PatternLength));
                }
                else if (o is BlockRecord block)
                {
                    r.Add(P(10, Pt(block.BlockEntity is not null
                        ? block.BlockEntity.BasePoint : XYZ.Zero)));
                    // Only the first entity of the block is exposed under -2, as the entry point
                    // into the block's entity sequence.
                    foreach (Entity first in block.Entities.Take(1))
                        r.Add(P(-2, new Ename(first)));
                }
            }
            else if (o is CadDictionary dict)
            {
                r.Add(P(100, "AcDbDictionary"));
                // Each child is emitted as a name (3) followed by its ename (350), so names and
                // objects alternate pairwise.
                foreach (NonGraphicalObject child in dict)
                {
                    r.Add(P(3, child.Name));
                    r.Add(P(350, new Ename(child)));
                }
            }
            else if (o is XRecord xr)
            {
                r.Add(P(100, "AcDbXrecord"));
                foreach (XRecord.Entry xe in xr.Entries)
                    r.Add(P(xe.Code, Value(xe.Value)));
            }

            // With apps null or empty, no XDATA is collected at all. Data relies on this when it
            // passes null for non-XDATA tests.
            if (apps is { Count: > 0 } && o.ExtendedData is not null)
            {
                var xdata = new List<object>();
                foreach (KeyValuePair<AppId, ExtendedData> kv in o.ExtendedData)
                {
                    // "*" selects every application. Any other entry is a wildcard pattern matched
                    // case-insensitively against the AppId name.
                    if (!apps.Any(a => a == "*"
                        || LispLib.WcMatch(kv.Key.Name.ToUpperInvariant(), a.ToUpperInvariant())))
                        continue;
                    // Each application becomes a list whose first element is the app name string
                    // and whose rest are (code . value) pairs. XData and Test both read this
                    // shape.
                    var rec = new List<object> { kv.Key.Name };
                    foreach (ExtendedDataRecord d in kv.Value.Records)
                        rec.Add(P((int)d.Code, Value(d.RawValue)));
                    xdata.Add(LispLib.List(rec));
                }
                // The -3 pair is added only when at least one application matched, so an object
                // without matching XDATA has no -3 entry.
                if (xdata.Count > 0) r.Add(new Cons(-3, LispLib.List(xdata)));
            }

            return LispLib.List(r);
        }

        /// <summary>
        /// Normalises a stored value to a type the Lisp side handles. A null stays null, and any
        /// type not listed falls back to ToString().
        /// </summary>
        private static object Value(object v) => v switch
        {
            null => null,
            string s => s,
            double f => f,
            float f => (double)f,
            short i => (int)i,
            int i => i,
            // DXL chỉ có số thực/chuỗi — số nguyên không vừa Int32 thì xuất dưới dạng
            // số thực.
            long i => i is >= int.MinValue and <= int.MaxValue ? (object)(int)i : (double)i,
            ulong i => i.ToString("X"),
            byte i => (int)i,
            bool b => b ? 1 : 0,
            XYZ p => Pt(p),
            XY p => Pt2(p),
            CadObject o => new Ename(o),
            byte[] bytes => BitConverter.ToString(bytes).Replace("-", ""),
            _ => v.ToString()
        };

        /// <summary>
        /// Appends the AcDbText subclass block shared by plain text, attributes and attribute
        /// definitions. Callers add their own subclass marker and tag fields after it.
        /// </summary>
        private static void TextCommon(TextEntity t, List<object> r)
        {
            r.Add(P(100, "AcDbText"));
            r.Add(P(10, Pt(t.InsertPoint)));
            r.Add(P(40, t.Height));
            r.Add(P(1, t.Value ?? ""));
            r.Add(P(50, t.Rotation));
            r.Add(P(41, t.WidthFactor));
            r.Add(P(51, t.ObliqueAngle));
            r.Add(P(7, t.Style is not null ? t.Style.Name : "Standard"));
            r.Add(P(71, (int)t.Mirror));
            r.Add(P(72, (int)t.HorizontalAlignment));
            r.Add(P(11, Pt(t.AlignmentPoint)));
            r.Add(P(210, Pt(t.Normal)));
            r.Add(P(73, (int)t.VerticalAlignment));
        }

        private static void Specific(Entity e, List<object> r)
        {
            switch (e)
            {
                // Each case emits the subclass marker (100) followed by that type's geometric
                // codes, in an order close to what a DXF file holds.
                case Line l:
                    r.Add(P(100, "AcDbLine"));
                    r.Add(P(10, Pt(l.StartPoint)));
                    r.Add(P(11, Pt(l.EndPoint)));
                    r.Add(P(210, Pt(l.Normal)));
                    break;
                // Arc is matched before Circle and writes both the circle subclass and the arc
                // subclass, so an arc list carries center and radius as well as angles.
                case Arc a:
                    r.Add(P(100, "AcDbCircle"));
                    r.Add(P(10, Pt(a.Center)));
                    r.Add(P(40, a.Radius));
                    r.Add(P(210, Pt(a.Normal)));
                    r.Add(P(100, "AcDbArc"));
                    r.Add(P(50, a.StartAngle));
                    r.Add(P(51, a.EndAngle));
                    break;
                case Circle c:
                    r.Add(P(100, "AcDbCircle"));
                    r.Add(P(10, Pt(c.Center)));
                    r.Add(P(40, c.Radius));
                    r.Add(P(210, Pt(c.Normal)));
                    break;
                case Point pt:
                    r.Add(P(100, "AcDbPoint"));
                    r.Add(P(10, Pt(pt.Location)));
                    r.Add(P(210, Pt(pt.Normal)));
                    break;
                // Attribute types are matched before TextEntity, so the plain text case only
                // handles entities that are neither.
                case AttributeEntity atr:
                    TextCommon(atr, r);
                    r.Add(P(100, "AcDbAttribute"));
                    r.Add(P(2, atr.Tag ?? ""));
                    r.Add(P(70, (int)atr.Flags));
                    break;
                case AttributeDefinition ad:
                    TextCommon(ad, r);
                    r.Add(P(100, "AcDbAttributeDefinition"));
                    r.Add(P(3, ad.Prompt ?? ""));
                    r.Add(P(2, ad.Tag ?? ""));
                    r.Add(P(70, (int)ad.Flags));
                    break;
                case TextEntity te:
                    TextCommon(te, r);
                    break;
                case MText m:
                    r.Add(P(100, "AcDbMText"));
                    r.Add(P(10, Pt(m.InsertPoint)));
                    r.Add(P(40, m.Height));
                    r.Add(P(41, m.RectangleWidth));
                    r.Add(P(71, (int)m.AttachmentPoint));
                    r.Add(P(72, (int)m.DrawingDirection));
                    r.Add(P(1, m.Value ?? ""));
                    r.Add(P(7, m.Style is not null ? m.Style.Name : "Standard"));
                    r.Add(P(210, Pt(m.Normal)));
                    r.Add(P(11, Pt(m.AlignmentPoint)));
                    // Code 50 is derived from the alignment direction vector rather than stored.
                    // For example, a direction of (0, 1, 0) gives atan2(1, 0) = π/2.
                    r.Add(P(50, Math.Atan2(m.AlignmentPoint.Y, m.AlignmentPoint.X)));
                    r.Add(P(44, m.LineSpacing));
                    break;
                case LwPolyline lw:
                    r.Add(P(100, "AcDbPolyline"));
                    // Code 90 gives the vertex count before the per-vertex groups of 10, 40, 41,
                    // 42 and 91. Apply rebuilds vertices from these repeated groups.
                    r.Add(P(90, lw.Vertices.Count));
                    r.Add(P(70, (int)lw.Flags));
                    r.Add(P(43, lw.ConstantWidth));
                    r.Add(P(38, lw.Elevation));
                    foreach (LwPolyline.Vertex v in lw.Vertices)
                    {
                        r.Add(P(10, Pt2(v.Location)));
                        r.Add(P(40, v.StartWidth));
                        r.Add(P(41, v.EndWidth));
                        r.Add(P(42, v.Bulge));
                        // Vertex identifiers are always reported as 0.
                        r.Add(P(91, 0));
                    }
                    r.Add(P(210, Pt(lw.Normal)));
                    break;
                case Insert ins:
                    // Code 66 is set only when the insert has attributes.
                    if (ins.Attributes.Any()) r.Add(P(66, 1));
                    r.Add(P(100, "AcDbBlockReference"));
                    r.Add(P(2, ins.Block is not null ? ins.Block.Name : ""));
                    r.Add(P(10, Pt(ins.InsertPoint)));
                    r.Add(P(41, ins.XScale));
                    r.Add(P(42, ins.YScale));
                    r.Add(P(43, ins.ZScale));
                    r.Add(P(50, ins.Rotation));
                    r.Add(P(70, (int)ins.ColumnCount));
                    r.Add(P(71, (int)ins.RowCount));
                    r.Add(P(44, ins.ColumnSpacing));
                    r.Add(P(45, ins.RowSpacing));
                    r.Add(P(210, Pt(ins.Normal)));
                    break;
                case Ellipse el:
                    r.Add(P(100, "AcDbEllipse"));
                    r.Add(P(10, Pt(el.Center)));
                    r.Add(P(11, Pt(el.MajorAxisEndPoint)));
                    r.Add(P(210, Pt(el.Normal)));
                    r.Add(P(40, el.RadiusRatio));
                    r.Add(P(41, el.StartParameter));
                    r.Add(P(42, el.EndParameter));
                    break;
                case Solid so:
                    r.Add(P(100, "AcDbTrace"));
                    r.Add(P(10, Pt(so.FirstCorner)));
                    r.Add(P(11, Pt(so.SecondCorner)));
                    r.Add(P(12, Pt(so.ThirdCorner)));
                    r.Add(P(13, Pt(so.FourthCorner)));
                    r.Add(P(210, Pt(so.Normal)));
                    break;
                case Spline sp:
                    r.Add(P(100, "AcDbSpline"));
                    r.Add(P(210, Pt(sp.Normal)));
                    r.Add(P(70, (int)sp.Flags));
                    r.Add(P(71, sp.Degree));
                    r.Add(P(72, sp.Knots.Count));
                    r.Add(P(73, sp.ControlPoints.Count));
                    r.Add(P(74, sp.FitPoints.Count));
                    foreach (double k in sp.Knots) r.Add(P(40, k));
                    foreach (XYZ cp in sp.ControlPoints) r.Add(P(10, Pt(cp)));
                    foreach (XYZ fp in sp.FitPoints) r.Add(P(11, Pt(fp)));
                    break;
                case Hatch hatch:
                    r.Add(P(100, "AcDbHatch"));
                    // Only the hatch elevation is exposed, as the Z of an otherwise zero point.
                    // Boundary paths are reported just as a count under 91.
                    r.Add(P(10, L(0.0, 0.0, hatch.Elevation)));
                    r.Add(P(210, Pt(hatch.Normal)));
                    r.Add(P(2, hatch.Pattern is not null ? hatch.Pattern.Name : ""));
                    r.Add(P(70, hatch.IsSolid ? 1 : 0));
                    r.Add(P(71, hatch.IsAssociative ? 1 : 0));
                    r.Add(P(91, hatch.Paths.Count));
                    r.Add(P(75, (int)hatch.Style));
                    r.Add(P(76, (int)hatch.PatternType));
                    r.Add(P(52, hatch.PatternAngle));
                    r.Add(P(41, hatch.PatternScale));
                    break;
                case Dimension d:
                    r.Add(P(100, "AcDbDimension"));
                    r.Add(P(2, d.Block is not null ? d.Block.Name : ""));
                    r.Add(P(10, Pt(d.DefinitionPoint)));
                    r.Add(P(11, Pt(d.TextMiddlePoint)));
                    r.Add(P(70, (int)d.Flags));
                    r.Add(P(1, d.Text ?? ""));
                    r.Add(P(3, d.Style is not null ? d.Style.Name : "Standard"));
                    // Reading the measurement can throw. The exception is swallowed and code 42 is
                    // simply left out.
                    try { r.Add(P(42, d.Measurement)); } catch { }
                    switch (d)
                    {
                        // The linear case is listed before aligned and also ends with the
                        // rotated-dimension marker, so the order of these two cases decides which
                        // marker a linear dimension gets.
                        case DimensionLinear linear:
                            r.Add(P(100, "AcDbAlignedDimension"));
                            r.Add(P(13, Pt(linear.FirstPoint)));
                            r.Add(P(14, Pt(linear.SecondPoint)));
                            r.Add(P(50, linear.Rotation));
                            r.Add(P(100, "AcDbRotatedDimension"));
                            break;
                        case DimensionAligned al:
                            r.Add(P(100, "AcDbAlignedDimension"));
                            r.Add(P(13, Pt(al.FirstPoint)));
                            r.Add(P(14, Pt(al.SecondPoint)));
                            break;
                    }
                    break;
                case Leader ld:
                    r.Add(P(100, "AcDbLeader"));
                    r.Add(P(3, ld.Style is not null ? ld.Style.Name : "Standard"));
                    r.Add(P(71, ld.ArrowHeadEnabled ? 1 : 0));
                    r.Add(P(76, ld.Vertices.Count));
                    foreach (XYZ v in ld.Vertices) r.Add(P(10, Pt(v)));
                    break;
                case Polyline2D p2:
                    // Old-style 2D and 3D polylines always report 66 = 1, because their vertices
                    // follow as separate entities.
                    r.Add(P(66, 1));
                    r.Add(P(100, "AcDb2dPolyline"));
                    r.Add(P(10, L(0.0, 0.0, p2.Elevation)));
                    r.Add(P(70, (int)p2.Flags));
                    r.Add(P(210, Pt(p2.Normal)));
                    break;
                case Polyline3D p3:
                    r.Add(P(66, 1));
                    r.Add(P(100, "AcDb3dPolyline"));
                    r.Add(P(10, L(0.0, 0.0, 0.0)));
                    r.Add(P(70, (int)p3.Flags));
                    break;
                case Vertex v:
                    r.Add(P(100, "AcDbVertex"));
                    r.Add(P(10, Pt(v.Location)));
                    r.Add(P(40, v.StartWidth));
                    r.Add(P(41, v.EndWidth));
                    r.Add(P(42, v.Bulge));
                    r.Add(P(70, (int)v.Flags));
                    break;
                case Viewport vp:
                    r.Add(P(100, "AcDbViewport"));
                    r.Add(P(10, Pt(vp.Center)));
                    r.Add(P(40, vp.Width));
                    r.Add(P(41, vp.Height));
                    r.Add(P(69, (int)vp.Id));
                    r.Add(P(12, Pt2(vp.ViewCenter)));
                    r.Add(P(45, vp.ViewHeight));
                    break;
            }
        }

        // ------------------------------------------------------------------ Set/entset

        /// <summary>Các cặp (code . value) của một danh sách — bỏ qua phần tử không phải.</summary>
        public static IEnumerable<Cons> Pairs(object list)
        {
            // Skips any element that is not a dotted pair, so stray atoms in a user-supplied list
            // are ignored rather than rejected.
            foreach (object c in LispLib.Iter(list)) if (c is Cons p) yield return p;
        }

        /// <summary>
        /// Returns the value of the first pair with this code, or null if there is none. Callers
        /// then fall back to their default through ToXYZ or Num.
        /// </summary>
        private static object First(object list, int code)
        {
            foreach (Cons p in Pairs(list))
                if (p.Car is int i && i == code) return p.Cdr;
            return null;
        }

        /// <summary>
        /// Lets callers tell an absent code from a present one, which matters where the fallback is
        /// a fixed value rather than the current value.
        /// </summary>
        private static bool Has(object list, int code)
        {
            foreach (Cons p in Pairs(list))
                if (p.Car is int i && i == code) return true;
            return false;
        }

        /// <summary>
        /// Anything LispLib.Pt cannot read as a point yields the caller's default, usually the
        /// current property value.
        /// </summary>
        private static XYZ ToXYZ(object v, XYZ def)
            => LispLib.Pt(v, out double x, out double y, out double z) ? new XYZ(x, y, z) : def;

        private static double Num(object v, double def) => LispLib.IsNum(v) ? LispLib.D(v) : def;
        /// <summary>
        /// A real is truncated toward zero, so 3.9 gives 3. Any other type gives the default.
        /// </summary>
        private static int Int(object v, int def)
            => v is int i ? i : v is double d ? (int)d : def;

        /// <summary>Mã màu AutoCAD (1–255) → Color; 256 = BYLAYER, 0 = BYBLOCK.</summary>
        public static Color ColorOf(int aci)
            => aci == 256 ? Color.ByLayer
               : aci == 0 ? Color.ByBlock
               : new Color((short)Math.Max(1, Math.Min(255, Math.Abs(aci))));

        // Thuộc tính chung của thực thể: layer, kiểu đường, màu, độ dày nét, tỉ lệ nét, ẩn
        private static void Common(CadDocument doc, Entity e, object list, bool make)
        {
            foreach (Cons p in Pairs(list))
            {
                if (p.Car is not int code) continue;
                switch (code)
                {
                    case 8:
                        if (p.Cdr is string ln && !string.IsNullOrEmpty(ln))
                        {
                            // A layer name that does not exist yet is created and added to the
                            // document, so applying a list can add layers.
                            if (!doc.Layers.TryGetValue(ln, out Layer lay))
                            { lay = new Layer(ln); doc.Layers.Add(lay); }
                            e.Layer = lay;
                        }
                        break;
                    case 6:
                        if (p.Cdr is string lt && !string.IsNullOrEmpty(lt))
                        {
                            // An unknown linetype is an error for entmod-style calls. With make
                            // set it is silently skipped, and the entity keeps its current
                            // linetype.
                            if (doc.LineTypes.TryGetValue(lt, out LineType l))
                                e.LineType = l;
                            else if (!make) throw new LispError($"Kiểu đường \"{lt}\" chưa có trong bản vẽ");
                        }
                        break;
                    // A non-numeric value falls back to 256, so the color becomes ByLayer.
                    case 62: e.Color = ColorOf(Int(p.Cdr, 256)); break;
                    // The true-color code is applied only when the value is an int. Because it
                    // follows the 62 case in the loop order of the list, whichever pair comes
                    // later wins.
                    case 420 when p.Cdr is int tc:
                        e.Color = Color.FromTrueColor((uint)tc); break;
                    // A non-numeric value gives -1 after the short cast.
                    case 370: e.LineWeight = (LineWeightType)(short)Int(p.Cdr, -1); break;
                    case 48: e.LineTypeScale = Num(p.Cdr, 1.0); break;
                    case 60: e.IsInvisible = Int(p.Cdr, 0) != 0; break;
                }
            }
        }

        /// <summary>Trường dùng chung của TEXT/ATTRIB/ATTDEF — style thì cho giữ.</summary>
        private static void TextFields(CadDocument doc, TextEntity t, object list)
        {
            // Unlike the geometry switch in Apply, this walks every pair, so when a code repeats
            // its last occurrence wins.
            foreach (Cons p in Pairs(list))
            {
                if (p.Car is not int code) continue;
                switch (code)
                {
                    case 10: t.InsertPoint = ToXYZ(p.Cdr, t.InsertPoint); break;
                    case 11: t.AlignmentPoint = ToXYZ(p.Cdr, t.AlignmentPoint); break;
                    case 40: t.Height = Num(p.Cdr, t.Height); break;
                    case 1: if (p.Cdr is string s) t.Value = s; break;
                    case 50: t.Rotation = Num(p.Cdr, t.Rotation); break;
                    case 41: t.WidthFactor = Num(p.Cdr, t.WidthFactor); break;
                    case 51: t.ObliqueAngle = Num(p.Cdr, t.ObliqueAngle); break;
                    case 7:
                        // The style changes only when a style with that name exists. An unknown
                        // name leaves the current style in place.
                        if (p.Cdr is string sn && doc.TextStyles.TryGetValue(sn, out TextStyle st))
                            t.Style = st;
                        break;
                    // The alignment and mirror enums are cast through short, so out-of-range ints
                    // wrap before being converted to the enum.
                    case 71: t.Mirror = (TextMirrorFlag)(int)(short)Int(p.Cdr, 0); break;
                    case 72: t.HorizontalAlignment = (TextHorizontalAlignment)(int)(short)Int(p.Cdr, 0); break;
                    case 73: t.VerticalAlignment = (TextVerticalAlignmentType)(int)(short)Int(p.Cdr, 0); break;
                    case 210: t.Normal = ToXYZ(p.Cdr, t.Normal); break;
                }
            }
        }

        /// <summary>
        /// Áp danh sách (code . value) lên thực thể — kiểu đối tượng giữ nguyên, chỉ thay
        /// dữ liệu. <paramref name="make"/>: entmake — kiểu đường chưa có thì bỏ qua,
        /// không đổi block của INSERT.
        /// </summary>
        public static void Apply(CadDocument doc, Entity e, object list, bool make)
        {
            // Shared properties are applied first, then type-specific fields, and XDATA last. An
            // XDATA error therefore leaves the earlier property and geometry changes in place.
            Common(doc, e, list, make);

            switch (e)
            {
                case Line l:
                    // First() returns the first occurrence of a code. Where First returns null the
                    // current value is kept, so a partial list only changes the codes it contains.
                    l.StartPoint = ToXYZ(First(list, 10), l.StartPoint);
                    l.EndPoint = ToXYZ(First(list, 11), l.EndPoint);
                    l.Normal = ToXYZ(First(list, 210), l.Normal);
                    break;
                case Arc a:
                    a.Center = ToXYZ(First(list, 10), a.Center);
                    a.Radius = Num(First(list, 40), a.Radius);
                    a.StartAngle = Num(First(list, 50), a.StartAngle);
                    a.EndAngle = Num(First(list, 51), a.EndAngle);
                    a.Normal = ToXYZ(First(list, 210), a.Normal);
                    break;
                case Circle c:
                    c.Center = ToXYZ(First(list, 10), c.Center);
                    c.Radius = Num(First(list, 40), c.Radius);
                    c.Normal = ToXYZ(First(list, 210), c.Normal);
                    break;
                case Point pt:
                    pt.Location = ToXYZ(First(list, 10), pt.Location);
                    break;
                case AttributeEntity at:
                    TextFields(doc, at, list);
                    // The tag changes only when code 2 holds a string.
                    if (First(list, 2) is string tag) at.Tag = tag;
                    break;
                case AttributeDefinition ad:
                    TextFields(doc, ad, list);
                    if (First(list, 2) is string at2) ad.Tag = at2;
                    if (First(list, 3) is string pr) ad.Prompt = pr;
                    break;
                case TextEntity te:
                    TextFields(doc, te, list);
                    break;
                case MText m:
                    m.InsertPoint = ToXYZ(First(list, 10), m.InsertPoint);
                    m.Height = Num(First(list, 40), m.Height);
                    m.RectangleWidth = Num(First(list, 41), m.RectangleWidth);
                    // The attachment point is taken only from an int value. A real under 71 is
                    // ignored here, unlike the Int() helper used elsewhere.
                    if (First(list, 71) is int ap) m.AttachmentPoint = (AttachmentPointType)(short)ap;
                    if (First(list, 1) is string txt) m.Value = txt;
                    if (First(list, 7) is string sn && doc.TextStyles.TryGetValue(sn, out TextStyle st))
                        m.Style = st;
                    // Code 11 takes precedence over 50. An angle alone becomes a unit direction in
                    // the XY plane. For example, 50 = π/2 gives (cos, sin, 0) ≈ (0, 1, 0).
                    if (Has(list, 11)) m.AlignmentPoint = ToXYZ(First(list, 11), m.AlignmentPoint);
                    else if (Has(list, 50))
                    {
                        double ang = Num(First(list, 50), 0.0);
                        m.AlignmentPoint = new XYZ(Math.Cos(ang), Math.Sin(ang), 0.0);
                    }
                    // Uses Has so that an absent 44 leaves the spacing alone. A present but
                    // non-numeric 44 also keeps the current value.
                    if (Has(list, 44)) m.LineSpacing = Num(First(list, 44), m.LineSpacing);
                    break;
                case LwPolyline pl:
                    // Flags are read only from an int value.
                    if (First(list, 70) is int flags) pl.Flags = (LwPolylineFlags)flags;
                    if (Has(list, 43)) pl.ConstantWidth = Num(First(list, 43), 0.0);
                    if (Has(list, 38)) pl.Elevation = Num(First(list, 38), 0.0);
                    if (Has(list, 210)) pl.Normal = ToXYZ(First(list, 210), pl.Normal);
                    // The vertex list is replaced only when at least one code 10 is present.
                    // Otherwise the existing vertices are kept, even if width or bulge codes
                    // appear.
                    if (Has(list, 10))
                    {
                        // mã 10 lặp theo từng đỉnh, kèm 40/41/42 của đỉnh đó — xây lại
                        // toàn bộ
                        var verts = new List<LwPolyline.Vertex>();
                        LwPolyline.Vertex cur = null;
                        // Pairs are read in list order. Each parsable 10 starts a new vertex, and
                        // the 40, 41 and 42 after it belong to that vertex. For example, ((10 0 0)
                        // (42 . 1.0) (10 5 0)) gives two vertices, the first with bulge 1. Widths
                        // or bulges before the first 10 are dropped.
                        foreach (Cons p in Pairs(list))
                        {
                            if (p.Car is not int code) continue;
                            if (code == 10 && LispLib.Pt(p.Cdr, out double x, out double y, out _))
                            {
                                cur = new LwPolyline.Vertex(new XY(x, y));
                                verts.Add(cur);
                            }
                            else if (cur is not null && code == 40) cur.StartWidth = Num(p.Cdr, 0.0);
                            else if (cur is not null && code == 41) cur.EndWidth = Num(p.Cdr, 0.0);
                            else if (cur is not null && code == 42) cur.Bulge = Num(p.Cdr, 0.0);
                        }
                        pl.Vertices.Clear();
                        pl.Vertices.AddRange(verts);
                    }
                    break;
                case Insert ins:
                    ins.InsertPoint = ToXYZ(First(list, 10), ins.InsertPoint);
                    // For these codes Has is checked first, so a present but non-numeric value
                    // resets to the fixed fallback (1.0 or 0.0) instead of keeping the current
                    // value.
                    if (Has(list, 41)) ins.XScale = Num(First(list, 41), 1.0);
                    if (Has(list, 42)) ins.YScale = Num(First(list, 42), 1.0);
                    if (Has(list, 43)) ins.ZScale = Num(First(list, 43), 1.0);
                    if (Has(list, 50)) ins.Rotation = Num(First(list, 50), 0.0);
                    if (Has(list, 210)) ins.Normal = ToXYZ(First(list, 210), ins.Normal);
                    // đổi tên block: trỏ sang BlockRecord có sẵn (entmake chưa cho).
                    if (!make && First(list, 2) is string bn && ins.Block is not null
                        && !bn.Equals(ins.Block.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!doc.BlockRecords.TryGetValue(bn, out BlockRecord br))
                            throw new LispError($"Block \"{bn}\" chưa có trong bản vẽ");
                        // The new block record is assigned through DynBlock.InsBlock rather than a
                        // plain property setter.
                        DynBlock.InsBlock.SetValue(ins, br);
                    }
                    break;
                case Ellipse el:
                    el.Center = ToXYZ(First(list, 10), el.Center);
                    el.MajorAxisEndPoint = ToXYZ(First(list, 11), el.MajorAxisEndPoint);
                    el.RadiusRatio = Num(First(list, 40), el.RadiusRatio);
                    el.StartParameter = Num(First(list, 41), el.StartParameter);
                    el.EndParameter = Num(First(list, 42), el.EndParameter);
                    break;
                case Solid so:
                    so.FirstCorner = ToXYZ(First(list, 10), so.FirstCorner);
                    so.SecondCorner = ToXYZ(First(list, 11), so.SecondCorner);
                    so.ThirdCorner = ToXYZ(First(list, 12), so.ThirdCorner);
                    // When code 13 is absent, the fourth corner takes the third corner that was
                    // just assigned, which gives a three-cornered solid.
                    so.FourthCorner = ToXYZ(First(list, 13), so.ThirdCorner);
                    break;
                case Vertex v:
                    v.Location = ToXYZ(First(list, 10), v.Location);
                    if (Has(list, 42)) v.Bulge = Num(First(list, 42), 0.0);
                    break;
                case Leader ld:
                    // When any code 10 is present, every leader vertex is rebuilt from all 10
                    // pairs in order. A value that is not a point becomes the origin.
                    if (Has(list, 10))
                    {
                        ld.Vertices.Clear();
                        foreach (Cons p in Pairs(list))
                            if (p.Car is int code && code == 10) ld.Vertices.Add(ToXYZ(p.Cdr, XYZ.Zero));
                    }
                    break;
            }

            // XDATA is handled last, so the entity already carries the new properties when an
            // unknown application raises an error.
            XData(doc, e, list);
        }

        /// <summary>
        /// Mã -3: danh sách ("APPID" (dx . giá_trị)…) — thay XDATA của AppId đó. Giá trị
        /// ghi kèm được chuyển về kiểu đúng với mã (địa chỉ handle là chuỗi hex).
        /// </summary>
        private static void XData(CadDocument doc, CadObject e, object list)
        {
            // Only the first -3 pair is used. Any later -3 pairs in the same list are ignored.
            object xd = null;
            foreach (Cons p in Pairs(list))
                if (p.Car is int code && code == -3) { xd = p.Cdr; break; }
            if (xd is null) return;

            foreach (object item in LispLib.Iter(xd))
            {
                List<object> i = LispLib.ToList(item);
                // Each entry must be a list headed by the application name string. Entries of any
                // other shape are skipped.
                if (i.Count == 0 || i[0] is not string app) continue;
                var recs = new List<ExtendedDataRecord>();
                // Records are built before the application is checked. An unsupported code or bad
                // hex value therefore throws before that application's existing data is touched.
                for (int k = 1; k < i.Count; k++)
                    if (i[k] is Cons p && p.Car is int code)
                        recs.Add(XRecord(code, p.Cdr, doc));
                // The application must already be registered in the document. Applications earlier
                // in the -3 list stay replaced if a later one fails.
                if (!doc.AppIds.TryGetValue(app, out AppId aid))
                    throw new LispError($"Ứng dụng XDATA \"{app}\" chưa đăng ký (regapp)");
                // Existing data for this application is removed first. With no valid records, the
                // application ends up with no XDATA at all, which is how a list deletes it.
                Kx.Remove(e, app);
                if (recs.Count > 0)
                    e.ExtendedData.Add(app, new ExtendedData(recs));
            }
        }

        /// <summary>Một bản ghi XDATA theo mã code.</summary>
        internal static ExtendedDataRecord XRecord(int code, object v, CadDocument doc = null) => code switch
        {
            1000 => new ExtendedDataString(LispLib.S(v)),
            1002 => new ExtendedDataControlString(LispLib.S(v) == "}"),
            // A layer is given by name; the hex handle that entget reports for 1003 is taken too.
            1003 => new ExtendedDataLayer(doc != null && doc.Layers.TryGetValue(LispLib.S(v), out Layer l) ? l.Handle : Convert.ToUInt64(LispLib.S(v), 16)),
            1005 => new ExtendedDataHandle(Convert.ToUInt64(LispLib.S(v), 16)),
            1010 => new ExtendedDataCoordinate(ToXYZ(v, XYZ.Zero)),
            1011 => new ExtendedDataWorldCoordinate(ToXYZ(v, XYZ.Zero)),
            1012 => new ExtendedDataDisplacement(ToXYZ(v, XYZ.Zero)),
            1013 => new ExtendedDataDirection(ToXYZ(v, XYZ.Zero)),
            1040 => new ExtendedDataReal(LispLib.D(v)),
            1041 => new ExtendedDataDistance(LispLib.D(v)),
            1042 => new ExtendedDataScale(LispLib.D(v)),
            1070 => new ExtendedDataInteger16((short)LispLib.I(v)),
            1071 => new ExtendedDataInteger32(LispLib.I(v)),
            // mã khác (block, binary, extended data block): chưa hỗ trợ
            _ => throw new LispError($"Mã XDATA {code} không hỗ trợ")
        };

        /// <summary>entmake: dựng thực thể mới từ "danh sách phần tử" — null nếu chưa hỗ trợ.</summary>
        public static Entity Make(CadDocument doc, object list, out string why)
        {
            // Returns null with a reason in why for unsupported types or a missing block, instead
            // of throwing. Apply may still throw for unknown XDATA applications.
            why = null;
            // A missing or non-string code 0 becomes the empty string and ends in the
            // unsupported-type branch.
            string type = (First(list, 0) as string ?? "").ToUpperInvariant();
            Entity e = null;
            switch (type)
            {
                case "LINE": e = new Line(); break;
                // Circles and arcs start with radius 1 so that a list without code 40 still gives
                // a visible shape.
                case "CIRCLE": e = new Circle { Radius = 1.0 }; break;
                case "ARC": e = new Arc { Radius = 1.0 }; break;
                case "POINT": e = new Point(); break;
                // The default text height comes from the drawing header, floored at 1e-6 so a zero
                // or negative header value never gives zero-height text.
                case "TEXT": e = new TextEntity { Height = Math.Max(1e-6, doc.Header.TextHeightDefault) }; break;
                case "MTEXT": e = new MText { Height = Math.Max(1e-6, doc.Header.TextHeightDefault) }; break;
                case "LWPOLYLINE": e = new LwPolyline(); break;
                case "ELLIPSE": e = new Ellipse(); break;
                case "SOLID": e = new Solid(); break;
                case "LEADER": e = new Leader(); break;
                case "INSERT":
                    string bname = First(list, 2) as string;
                    // An insert needs code 2 naming an existing block before any other field is
                    // applied. Without one it fails with the reason string.
                    if (string.IsNullOrEmpty(bname) || !doc.BlockRecords.TryGetValue(bname, out BlockRecord br))
                    { why = $"Block \"{bname}\" chưa có trong bản vẽ"; return null; }
                    e = CadEditor.InsertOf(br);
                    break;
                default:
                    why = $"entmake chưa hỗ trợ loại \"{type}\"";
                    return null;
            }
            // TEXT mới dựng lấy kiểu chữ hiện hành của bản vẽ (nếu có); mã 7 trong danh
            // sách sẽ ghi đè.
            if (e is TextEntity tex)
            {
                // The current text style is set before Apply, so a code 7 naming an existing style
                // overrides it. An unknown code 7 leaves the current style.
                TextStyle cur = doc.Header.CurrentTextStyle;
                if (cur is not null) tex.Style = cur;
            }
            // make = true makes unknown linetypes silently ignored and blocks insert renaming,
            // since the block was already chosen above.
            Apply(doc, e, list, true);
            // TEXT không có mã 11: điểm căn lấy bằng điểm chèn.
            if (e is TextEntity tx && !Has(list, 11)) tx.AlignmentPoint = tx.InsertPoint;
            return e;
        }

        // ------------------------------------------------------------------ filter

        /// <summary>
        /// Khớp bộ lọc (ssget) với một đối tượng. Bộ lọc là danh sách (code . value):
        /// -3 = XDATA, -4 = toán tử logic, riêng mã và giá trị dùng được ký tự wild-card
        /// theo cú pháp wcmatch.
        /// </summary>
        public static bool Match(LispVm vm, CadObject o, object filter,
            Dictionary<CadObject, object> cache)
        {
            // The filter is flattened into its dotted pairs, and a shared index walks them once.
            // The top level behaves like an implicit AND group.
            List<Cons> items = Pairs(filter).ToList();
            int i = 0;
            return Group(vm, o, items, ref i, "AND", cache);
        }

        private static object Data(CadObject o, Dictionary<CadObject, object> cache, bool xdata)
        {
            // The cache is keyed by object alone, not by the xdata flag. A cached list without -3
            // is rebuilt with XDATA when an XDATA test asks for it.
            if (cache.TryGetValue(o, out object d) && (!xdata || Has(d, -3))) return d;
            // Passing "*" pulls every application's XDATA into the list. Passing null leaves -3
            // out.
            d = EntGet(o, xdata ? new List<string> { "*" } : null);
            cache[o] = d;
            return d;
        }

        /// <summary>
        /// Consumes pairs from index i until a matching closer or the end of the list, and returns
        /// the combined result for op. Nested openers recurse and advance the same index. For
        /// example, ((-4 . "&lt;OR") (0 . "LINE") (0 . "ARC") (-4 . "OR&gt;") (8 . "0")) gives
        /// AND(OR(line, arc), layer 0).
        /// </summary>
        private static bool Group(LispVm vm, CadObject o, List<Cons> items, ref int i,
            string op, Dictionary<CadObject, object> cache)
        {
            var results = new List<bool>();
            string rel = null;
            while (i < items.Count)
            {
                Cons p = items[i++];
                if (p.Car is int code && code == -4 && p.Cdr is string s)
                {
                    string u = s.Trim().ToUpperInvariant();
                    // Openers are recognised case-insensitively and may have surrounding spaces.
                    // The recursion's result counts as one operand of the enclosing group.
                    if (u.StartsWith("<") && (u == "<AND" || u == "<OR" || u == "<NOT" || u == "<XOR"))
                    { results.Add(Group(vm, o, items, ref i, u.Substring(1), cache)); continue; }
                    // Any known closer ends the current group without checking that it matches the
                    // opener.
                    if (u.EndsWith(">") && (u == "AND>" || u == "OR>" || u == "NOT>" || u == "XOR>"))
                        break;
                    // Any other -4 string is a relational operator. It is kept as written, apart
                    // from trimming, and applies only to the next test.
                    rel = s.Trim();
                    continue;
                }
                results.Add(Test(vm, o, p, rel, cache));
                // The operator is cleared after one test, so each comparison needs its own -4
                // operator.
                rel = null;
            }
            switch (op)
            {
                case "OR": return results.Any(b => b);
                // NOT looks only at its first operand. An empty NOT group is true.
                case "NOT": return results.Count == 0 || !results[0];
                // XOR is true only when exactly one operand is true. For example, three true
                // operands give false.
                case "XOR": return results.Count(b => b) == 1;
                // AND and the top level are true for an empty group, because All over no results
                // is true.
                default: return results.All(b => b);
            }
        }

        private static bool Test(LispVm vm, CadObject o, Cons f, string rel,
            Dictionary<CadObject, object> cache)
        {
            int code;
            // A filter pair whose key is not an int number passes automatically.
            if (f.Car is int ci) code = ci;
            else return true;

            if (code == -3) // mỗi giá trị phải khớp một mục XDATA
            {
                // Every requested application pattern must match at least one application name in
                // the object's XDATA, compared in upper case. A pattern missing from the request
                // entry defaults to "*".
                object xd = First(Data(o, cache, true), -3);
                foreach (object want in LispLib.Iter(f.Cdr))
                {
                    string pat = (LispLib.ToList(want).FirstOrDefault() as string ?? "*")
                        .ToUpperInvariant();
                    bool any = LispLib.Iter(xd).Any(x => LispLib.ToList(x).FirstOrDefault() is string s
                        && LispLib.WcMatch(s.ToUpperInvariant(), pat));
                    if (!any) return false;
                }
                return true;
            }

            object d = Data(o, cache, false);
            bool found = false;
            // A code may appear several times, for example vertex points. The test passes if any
            // one occurrence satisfies the comparison.
            foreach (Cons p in Pairs(d))
            {
                if (p.Car is not int c || c != code) continue;
                found = true; // mã có trên đối tượng
                if (Cmp(p.Cdr, f.Cdr, rel)) return true;
            }
            // Codes that EntGet leaves out when they have their default value are compared against
            // that default: color 256, linetype "BYLAYER" and space flag 0.
            if (!found)
            {
                if (code == 62) return Cmp(256, f.Cdr, rel);
                if (code == 6) return Cmp("BYLAYER", f.Cdr, rel);
                if (code == 67) return Cmp(0, f.Cdr, rel);
            }
            return false;
        }

        /// <summary>So giá trị có trên đối tượng với giá trị lọc theo quan hệ DXF.</summary>
        private static bool Cmp(object have, object want, string rel)
        {
            // Strings support only equal and not-equal, as case-insensitive wildcard matches. Any
            // other operator makes a string test fail.
            if (have is string hs && want is string ws)
            {
                // chuỗi chỉ có quan hệ bằng/khác theo mẫu wcmatch
                if (rel == null || rel == "=" || rel == "*") return LispLib.WcMatch(hs.ToUpperInvariant(), ws.ToUpperInvariant());
                return (rel == "!=" || rel == "/=" || rel == "<>")
                    && !LispLib.WcMatch(hs.ToUpperInvariant(), ws.ToUpperInvariant());
            }
            if (LispLib.IsNum(have) && LispLib.IsNum(want)) return Rel(LispLib.D(have), LispLib.D(want), rel);
            // Points are compared component by component with a comma-separated operator list. A
            // missing operator reuses the last one. For example, ">,<" on a 3D point tests x >, y
            // < and z <. "*" skips a component.
            if (have is Cons && want is Cons)
            {
                // so từng phần tử của điểm — quan hệ tách theo dấu phẩy, tương ứng từng phần tử
                List<object> a = LispLib.ToList(have), b = LispLib.ToList(want);
                string[] rp = rel is null ? new[] { "=" } : rel.Split(',');
                for (int k = 0; k < Math.Min(a.Count, b.Count); k++)
                {
                    string r = rp.Length > k ? rp[k].Trim() : rp[rp.Length - 1].Trim();
                    if (r == "*") continue;
                    if (!(LispLib.IsNum(a[k]) && LispLib.IsNum(b[k]) && Rel(LispLib.D(a[k]), LispLib.D(b[k]), r)))
                        return false;
                }
                return true;
            }
            // ENAME: cùng đối tượng
            if (have is Ename eh && want is Ename ew) return ReferenceEquals(eh.Obj, ew.Obj);
            // Values of any other shape fall back to LispLib.Equal.
            return LispLib.Equal(have, want, 0);
        }

        /// <summary>
        /// Numeric comparison. Equality and inequality use an absolute tolerance of 1e-12, and an
        /// unknown or missing operator means equals.
        /// </summary>
        private static bool Rel(double a, double b, string rel) => (rel ?? "=") switch
        {
            "*" => true,
            "!=" or "/=" or "<>" => Math.Abs(a - b) > 1e-12,
            "<" => a < b,
            "<=" => a <= b,
            ">" => a > b,
            ">=" => a >= b,
            "&" => ((int)a & (int)b) != 0,
            "&=" => ((int)a & (int)b) == (int)b,
            _ => Math.Abs(a - b) <= 1e-12 // "=" mặc định
        };
    }
}
