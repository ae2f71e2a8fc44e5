/*
 * Draws a ceiling inside a room boundary and labels it. Make reads the boundary loops and can
 * build a stepped band (Smooth, then Inset through Clipper2) or count 600 x 600 tiles and hatch
 * them. It then deletes the label and parts from an earlier run on the same boundary, places a new
 * MText label with Place, and adds the band lines, leader and hatch. The label keeps its data as
 * extended data under App and ExtraApp, and each part stores the label handle under PartApp. Make,
 * Place and Relabel find related entities through these tags. LightAt and Lights insert light
 * blocks, create the blocks when they are missing, and then call Relabel so ceiling labels move
 * out from under the lights.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;


namespace Dalmerix.Studio
{
    /// <summary>Trần (mặc định tấm thả 600 x 600): phẳng / giật cấp.</summary>
    public static class KtCeiling
    {

/// <summary>
/// App holds the boundary handle, kind name, level, area and tile counts on the label. PartApp
/// holds the label handle on every drawn part. ExtraApp holds the five numbers behind the expanded
/// area of a stepped ceiling.
/// </summary>
public const string App = "KT_CEIL", PartApp = "KT_CEILPART", ExtraApp = "VNM_CEIL";
/// <summary>
/// Indexed by Make's kind argument (0, 1, 2). The chosen text becomes the first label line and is
/// stored under App, where Relabel reads it back.
/// </summary>
public static readonly string[] Kinds = { "Trần phẳng", "Trần giật cấp", "Trần thả 600 x 600" };
/// <summary>
/// Block name of the default light, which both Light and Lights use.
/// </summary>
public const string LightBlock = "KT_DEN_AMTRAN";
        /// <summary>
        /// Invariant culture makes every number in labels and summaries use a dot as the decimal
        /// separator.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>Bỏ các khấc nông trên biên loop: hai cạnh ngắn bằng nhau, ngược chiều, vuông góc với cạnh nằm giữa.</summary>
        public static double[] Smooth(double[] l, double depth)
        {
            // Converts the flat x,y array into a list of points so that vertices can be removed in
            // place.
            var v = new System.Collections.Generic.List<double[]>();
            for (int i = 0; i + 1 < l.Length; i += 2) v.Add(new[] { l[i], l[i + 1] });
            // Each pass removes at most one pair of vertices and then restarts the scan, because
            // removal shifts the indices. The guard caps the work at 200 passes.
            bool chg = true; int guard = 0;
            // Removal only happens while more than four vertices remain, so the loop always keeps
            // at least three.
            while (chg && v.Count > 4 && guard++ < 200)
            {
                chg = false;
                for (int i = 0; i < v.Count && v.Count > 4; i++)
                {
                    // Indices wrap modulo the count, so a notch that straddles the start of the
                    // array is still found.
                    var a = v[i]; var b = v[(i + 1) % v.Count]; var c = v[(i + 2) % v.Count]; var d = v[(i + 3) % v.Count];
                    double dx1 = b[0] - a[0], dy1 = b[1] - a[1], dx2 = c[0] - b[0], dy2 = c[1] - b[1], dx3 = d[0] - c[0], dy3 = d[1] - c[1];
                    double l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1), l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2), l3 = Math.Sqrt(dx3 * dx3 + dy3 * dy3);
                    if (l1 < 1 || l2 < 1 || l3 < 1 || l1 > depth || Math.Abs(l1 - l3) > 1) continue;  // cạnh ngắn hơn dải bớt; cạnh giữa KHÔNG bắt buộc ngắn — tường chéo vẫn là cạnh thường, đừng bỏ sót
                    // Requires the cosine between ab and bc to be within 1e-3 of zero. The next
                    // line applies the same check to cd and bc.
                    if (Math.Abs(dx1 * dx2 + dy1 * dy2) > 1e-3 * l1 * l2) continue;   // kẹp vuông góc cả ba
                    if (Math.Abs(dx3 * dx2 + dy3 * dy2) > 1e-3 * l3 * l2) continue;
                    // Requires a cosine of -0.999 or below, so ab and cd point in nearly opposite
                    // directions. Example: a(0,0) b(0,100) c(500,100) d(500,0) with depth 350:
                    // both short edges are 100 long, b and c are removed, and a joins d directly.
                    if (dx1 * dx3 + dy1 * dy3 > -.999 * l1 * l3) continue;            // hai dải đối diện nhau
                    int p1 = (i + 1) % v.Count, p2 = (i + 2) % v.Count;
                    // Removes the higher index first so the lower one stays valid. When the notch
                    // wraps, p1 is Count-1 and p2 is 0, so p1 goes first.
                    if (p1 < p2) { v.RemoveAt(p2); v.RemoveAt(p1); } else { v.RemoveAt(p1); v.RemoveAt(p2); }
                    chg = true; break;
                }
            }
            // Flattens the points back into the x,y layout used by every other helper here.
            return v.SelectMany(q => q).ToArray();
        }

        /// <summary>Co biên loop vào một khoảng (mm), ra null nếu không còn miền hợp lệ (kẹt, lọt khe).</summary>
        public static double[] Inset(double[] l, double d)
        {
            // Shrinks the loop by d with a negative InflatePaths delta. Miter joins keep square
            // corners (miter limit 10, 4 decimal places). Example: a 4000 x 3000 rectangle inset
            // by 500 becomes 3000 x 2000.
            var p = new Clipper2Lib.PathD();
            for (int i = 0; i + 1 < l.Length; i += 2) p.Add(new Clipper2Lib.PointD(l[i], l[i + 1]));
            var r = Clipper2Lib.Clipper.InflatePaths(new Clipper2Lib.PathsD { p }, -d, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 10d, 4);
            // Returns null if the result splits into several pieces (a pinched room), has fewer
            // than 3 points, or has an area under 1 square unit.
            if (r.Count != 1 || r[0].Count < 3 || Math.Abs(Clipper2Lib.Clipper.Area(r[0])) < 1.0) return null;
            return r[0].SelectMany(q => new[] { q.x, q.y }).ToArray();
        }

        /// <summary>
        /// Sums every edge length, including the closing edge from the last vertex back to the
        /// first. Example: a 3000 x 2000 rectangle gives 10000.
        /// </summary>
        static double Perim(double[] l)
        {
            double p = 0; int n = l.Length / 2;
            for (int i = 0; i < n; i++) { int j = (i + 1) % n; p += Math.Sqrt((l[2 * j] - l[2 * i]) * (l[2 * j] - l[2 * i]) + (l[2 * j + 1] - l[2 * i + 1]) * (l[2 * j + 1] - l[2 * i + 1])); }
            return p;
        }
        /// <summary>
        /// Even-odd ray test: counts edge crossings to the right of the point. Points lying exactly
        /// on an edge may come out either way.
        /// </summary>
        static bool InPoly(double[] a, double x, double y)
        { bool IQ = false; int n = a.Length / 2; for (int i = 0, j = n - 1; i < n; j = i++) { double xi = a[2 * i], yi = a[2 * i + 1], xj = a[2 * j], yj = a[2 * j + 1]; if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) IQ = !IQ; } return IQ; }
        /// <summary>
        /// Returns [minX, minY, maxX, maxY]. For an empty array the result keeps the
        /// MaxValue/MinValue start values.
        /// </summary>
        static double[] Bb(double[] l) { double a = double.MaxValue, b = double.MaxValue, c = double.MinValue, d = double.MinValue; for (int i = 0; i + 1 < l.Length; i += 2) { a = Math.Min(a, l[i]); c = Math.Max(c, l[i]); b = Math.Min(b, l[i + 1]); d = Math.Max(d, l[i + 1]); } return new[] { a, b, c, d }; }
        /// <summary>
        /// Overlap area of two boxes in Bb layout, or 0 when they only touch or are apart. Example:
        /// [0,0,10,10] and [5,5,20,20] give 25.
        /// </summary>
        static double Ov(double[] a, double[] b)
        {
            double w = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]), h = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
            return w <= 0 || h <= 0 ? 0 : w * h;
        }
        /// <summary>Khung chữ của Text / MText (mm), null nếu không đo được.</summary>
        static double[] InkBox(Entity e)
        {
            // Any exception while measuring is swallowed and the method returns null, so callers
            // must accept a null box.
            try
            {
                if (e is TextEntity te) return MTextBox.TextBox(te);
                if (e is MText m)
                {
                    double w = MTextBox.ActualWidth(m), h = MTextBox.ActualHeight(m);
                    // Attachment points 1 to 9 run row by row. (ap-1)%3 gives the column (left,
                    // centre, right) and (ap-1)/3 gives the row (top, middle, bottom). Values out
                    // of range are treated as top-left.
                    int ap = (int)m.AttachmentPoint; if (ap < 1 || ap > 9) ap = 1;
                    // Example: ap 5 (middle centre) with width 1000 puts x0 at X-500 and y1 at
                    // Y+h/2. The box is then [x0, y1-h, x0+w, y1].
                    double x0 = m.InsertPoint.X + (((ap - 1) % 3) == 1 ? -w / 2 : ((ap - 1) % 3) == 0 ? 0 : -w);
                    double y1 = m.InsertPoint.Y + (((ap - 1) / 3) == 1 ? h / 2 : ((ap - 1) / 3) == 0 ? 0 : h);
                    // Nhãn xoay: lấy khung theo góc xoay của chữ
                    return Math.Abs(m.Rotation) > 1e-6 ? MTextBox.Box(m) : new[] { x0, y1 - h, x0 + w, y1 };
                }
            }
            catch { }
            // Types other than TextEntity and MText give null.
            return null;
        }
        /// <summary>Các layer không tính là vật cản của nhãn trần.</summary>
        static readonly string[] HiddenOnCeil = { "KT-NOITHAT", "DALMERIX-TOMAU", "KT-NEN-THIETBI", "KT-SAN", "KT-CAODO" };
        /// <summary>
        /// An entity is an obstacle only if it is owned directly by ModelSpace, is not on a listed
        /// layer (compared case-insensitively), has no door label data, and its layer is on or
        /// missing.
        /// </summary>
        static bool Visible(CadDocument doc, Entity e)
        {
            // chỉ thực thể nằm trực tiếp trong ModelSpace
            if (!(e.Owner is BlockRecord ow && ow == doc.ModelSpace)) return false;
            // A missing layer becomes an empty name, which matches none of the listed layers.
            string ln = e.Layer?.Name ?? "";
            if (HiddenOnCeil.Any(h => string.Equals(h, ln, StringComparison.OrdinalIgnoreCase))) return false;
            return !Kx.Has(e, "KT_DOOR_LABEL") && !Kx.Has(e, "VNM_DOORTAG") && (e.Layer == null || e.Layer.IsOn);
        }
        /// <summary>
        /// Joins the lines with MText \P breaks. The level is shown in metres with a sign and three
        /// decimals; the area has two decimals plus an MText superscript-two escape. Example: level
        /// 2800 and area 12.5 give "CĐ +2.800" and "S = 12.50 m²"; level -150 gives "CĐ -0.150".
        /// </summary>
        static string LabelText(string kindName, double level, double area, double? sExp)
            => kindName + @"\PCĐ " + (level >= 0 ? "+" : "") + (level / 1000).ToString("F3", IC) + @"\PS = " + area.ToString("F2", IC) + @" m\U+00B2"
               + (sExp != null ? @"\PS khai triển = " + sExp.Value.ToString("F2", IC) + @" m\U+00B2" : "");
        /// <summary>Các nhãn gọn dần để thử khi nhãn đầy đủ không đặt được: nhãn đầy đủ không khai triển; tên (bỏ kích thước tấm) + cao độ; chỉ cao độ.</summary>
        static string[] Shorter(string kindName, double level, double area)
        {
            // Uses the same level format as LabelText, so the shortest fallback matches the line
            // in the full label.
            string cd = "CĐ " + (level >= 0 ? "+" : "") + (level / 1000).ToString("F3", IC);
            // Removes a trailing "number x number" size, so "Trần thả 600 x 600" becomes "Trần
            // thả" and the other kinds stay the same.
            string term = System.Text.RegularExpressions.Regex.Replace(kindName ?? "", @"\s+\d+\s*x\s*\d+\s*$", "").Trim();
            // The order matters. Place tries these after the full label in this order, and outside
            // the room each later entry costs 400 more.
            return new[] { LabelText(kindName, level, area, null), term + @"\P" + cd, cd };
        }
        /// <summary>
        /// lead is [x0, y0, x1, y1]. It gives an open line from the anchor to the label and a dot
        /// at the anchor. Place skips closed two-vertex polylines because they have exactly this
        /// dot shape.
        /// </summary>
        static List<Entity> LeadParts(CadDocument doc, double[] lead, double h)
        {
            Layer tl = KtWalls.EnsureLayer(doc, "KT-TRAN");
            var seg = new LwPolyline { Layer = tl };
            seg.Vertices.Add(new LwPolyline.Vertex(new XY(lead[0], lead[1])));
            seg.Vertices.Add(new LwPolyline.Vertex(new XY(lead[2], lead[3])));
            // The dot is two semicircles (bulge 1) drawn with a width equal to their diameter, so
            // it shows filled. Example: h 250 gives a dot 62.5 across.
            double dia3 = 0.25 * h;
            var lm = new LwPolyline { IsClosed = true, Layer = tl };
            lm.Vertices.Add(new LwPolyline.Vertex(new XY(lead[0] - dia3 / 2, lead[1])) { Bulge = 1, StartWidth = dia3, EndWidth = dia3 });
            lm.Vertices.Add(new LwPolyline.Vertex(new XY(lead[0] + dia3 / 2, lead[1])) { Bulge = 1, StartWidth = dia3, EndWidth = dia3 });
            return new List<Entity> { seg, lm };
        }

        /// <summary>Nhãn trần bị đèn đè: chọn lại vị trí (đèn có thể đặt sau trần).</summary>
        internal static void Relabel(CadEditor ed, List<Entity> lights)
        {
            // For each App-tagged label whose box overlaps a light, Relabel reads the stored data
            // back, rebuilds the text and runs Place again. It then moves the label and replaces
            // its leader.
            var doc = ed.Doc;
            // Gives boxes for blocks, circles and text. The extra test leaves arcs out.
            static double[] Ink(Entity e)
            {
                if (e is Insert bi) return KtDoors.InsBox(bi);                      // khối đèn
                if (e is Circle ci && e is not Arc) return new[] { ci.Center.X - ci.Radius, ci.Center.Y - ci.Radius, ci.Center.X + ci.Radius, ci.Center.Y + ci.Radius };
                return (e is TextEntity || e is MText) ? InkBox(e) : null;         // chữ
            }
            var lb = lights.Select(Ink).Where(b => b != null).ToList();
            // If no light could be measured, no label can be affected.
            if (lb.Count == 0) return;
            // ToList takes a snapshot, because the loop edits labels and deletes leaders while it
            // runs.
            foreach (var m in doc.Entities.OfType<MText>().Where(e => Kx.Has(e, App)).ToList())
            {
                var tb = InkBox(m);
                if (tb == null || !lb.Any(b => Ov(b, tb) > 0)) continue;
                // The App handle points to the room boundary. Labels whose boundary is gone or is
                // not an entity are skipped.
                var h = Kx.Handle(m, App);
                if (h == 0 || !doc.TryGetCadObject<CadObject>(h, out var o) || o is not Entity ce) continue;
                var loops = KtFloor.Loops(ce);
                if (loops.Count == 0) continue;
                // The first string is the kind name, and the first two doubles are level and area,
                // in the order Make writes them.
                var parts = Kx.Values(m, App);
                string kindName = parts.OfType<string>().FirstOrDefault();
                var nums = parts.OfType<double>().ToList();
                if (kindName == null || nums.Count < 2) continue;
                var extra = Kx.Values(m, ExtraApp).OfType<double>().ToList();
                double ceLv = nums[0], area = nums[1];
                string keep = kindName;
                double level = ceLv, carea = area;
                // The five ExtraApp values reproduce Make's expanded area: area + (inner perimeter
                // × step height + outer perimeter × (cove width + cove height)) / 1e6. Any other
                // count means no expanded line.
                double? extraLight = extra.Count == 5 ? area + (extra[0] * extra[1] + extra[2] * (extra[3] + extra[4])) / 1e6 : null;
                string txt = LabelText(keep, level, carea, extraLight);
                // Finds this label's old leader: two-vertex polylines tagged with its handle. The
                // open one is the line and the closed one is the dot.
                var lead = doc.Entities.OfType<LwPolyline>().Where(e => Kx.Handle(e, PartApp) == m.Handle && e.Vertices.Count == 2).ToList();
                var seg = lead.FirstOrDefault(p => !p.IsClosed);
                // Uses the old leader start (the in-room anchor) as the preferred point, or the
                // label's insert point if there is no leader.
                double px = seg != null ? seg.Vertices[0].Location.X : m.InsertPoint.X;
                double py = seg != null ? seg.Vertices[0].Location.Y : m.InsertPoint.Y;
                // A temporary copy with the same formatting lets Place measure the label at its
                // real size. Only its position and final text are copied back.
                var tc = new MText
                {
                    InsertPoint = m.InsertPoint, Height = m.Height, RectangleWidth = m.RectangleWidth,
                    AttachmentPoint = m.AttachmentPoint, LineSpacingStyle = m.LineSpacingStyle, LineSpacing = m.LineSpacing, Value = txt, Style = m.Style
                };
                double[] np; double[] nl;
                // If Place throws, this label is left exactly as it was and the loop moves on.
                try { np = Place(doc, tc, loops[0], px, py, out nl, Shorter(keep, ceLv, area), m); } catch { continue; }
                string nval = tc.Value;
                // A local copy for the edit lambda, so the change applies to this label and not to
                // the loop variable.
                var mcap = m;
                ed.EditEntity(mcap, () => { mcap.InsertPoint = new XYZ(np[0], np[1], 0); mcap.Value = nval; }, "Dời nhãn trần tránh đèn");
                // The old leader is removed even when the new spot is inside the room and needs no
                // leader.
                if (lead.Count > 0) ed.Delete(lead.Cast<Entity>().ToList());
                if (nl != null)
                {
                    var seg3 = LeadParts(doc, nl, m.Height);
                    // Tagging with the label handle lets a later Relabel or Make find and delete
                    // these parts.
                    foreach (var e in seg3) Kx.Set(e, PartApp, new object[] { m.Handle });
                    ed.AddEntities(seg3, "Đường dẫn nhãn trần");
                }
            }
        }

        /// <summary>Đặt nhãn trong phòng trước, thử các nhãn gọn nếu kẹt; vẫn kẹt thì đặt nhãn ngoài phòng kèm đường dẫn. Trả về điểm đặt.</summary>
        static double[] Place(CadDocument doc, MText t, double[] loop, double px, double py, out double[] lead, string[] alts = null, Entity skip = null, List<double[]> keepOff = null)
        {
            // lead stays null whenever the label fits inside the room.
            lead = null;
            // gap and vg pad the text box sideways and vertically in proportion to text height.
            // off is the clearance from the room edge for spots inside the room. Example: height
            // 250 gives gap 125 and vg 112.5.
            double w = MTextBox.ActualWidth(t), h = MTextBox.ActualHeight(t), gap = 0.5 * t.Height, vg = 0.45 * t.Height, off = 120;
            var rb = Bb(loop);
            // The search region is the room box grown by the larger label side plus 3000. Example:
            // a 2000 x 800 label grows the box by 5000 on every side.
            double reach = Math.Max(w, h) + 3000;
            var reg = new[] { rb[0] - reach, rb[1] - reach, rb[2] + reach, rb[3] + reach };
            var hard = new List<double[]>();          // vật cản cứng: tuyệt đối tránh
            var wa = new List<double[]>();            // khối cửa: chỉ phạt nhẹ
            var misc = new List<double[]>();          // kích thước, hatch: chỉ tính khi đặt ngoài phòng
            var roomTxt = new List<double[]>();      // biên các phòng có nhãn tên phòng
            var lines = new List<double[]>();
            // biên giật cấp và nét trần đã vẽ: nhãn không được cắt ngang
            if (keepOff != null) lines.AddRange(keepOff.Where(l => l != null && l.Length >= 4));
            // Collects polylines on the ceiling and hidden-ceiling layers that fall in the region.
            // The label may not cross them.
            foreach (var ld in doc.Entities.OfType<LwPolyline>())
            {
                var lly = ld.Layer?.Name ?? "";
                if (!lly.Equals("KT-TRAN", StringComparison.OrdinalIgnoreCase) && !lly.Equals("KT-TRAN-KHUAT", StringComparison.OrdinalIgnoreCase)) continue;   // chỉ nét trần và nét khuất của trần
                // Skips the leader line of the label being moved, which is about to be replaced.
                if (skip != null && Kx.Handle(ld, PartApp) == skip.Handle && ld.Vertices.Count == 2) continue;   // đường dẫn của chính nhãn đang dời
                if (ld.Vertices.Count == 2 && ld.IsClosed) continue;                                            // chấm đầu đường dẫn của nhãn
                double[] seg = ld.Vertices.SelectMany(v => new[] { v.Location.X, v.Location.Y }).ToArray();
                var bb = Bb(seg);
                // Keeps a polyline only if its bounding box touches the region.
                if (bb[2] >= reg[0] && bb[0] <= reg[2] && bb[3] >= reg[1] && bb[1] <= reg[3]) lines.Add(seg);
            }
            // loopHits takes edges cyclically, so each collected polyline is also tested along the
            // edge from its last vertex to its first.
            Func<double[], bool> crosses = b => lines.Any(l => loopHits(l, b));
            // If this environment variable is set, its value is used as a file path and a
            // placement trace is appended to it.
            var dbgL = Environment.GetEnvironmentVariable("LORLEFEN_CEIL_DBG");
            var dbg = string.IsNullOrEmpty(dbgL) ? null : new System.Text.StringBuilder();
            if (dbg != null) dbg.AppendLine("phòng " + string.Join(" ", rb.Select(v => v.ToString("0", IC))) + " nhãn " + w.ToString("0", IC) + " x " + h.ToString("0", IC) + " bấm " + px.ToString("0", IC) + "," + py.ToString("0", IC));
            // A null box (an unmeasurable text) is never in the region, so it is ignored.
            Func<double[], bool> inReg = b => b != null && b[2] >= reg[0] && b[0] <= reg[2] && b[3] >= reg[1] && b[1] <= reg[3];
            foreach (var e in doc.Entities)
            {
                // Only text, MText, inserts, circles, hatches and dimensions are considered as
                // obstacles.
                if (!(e is TextEntity or MText or Insert or Circle or Hatch or Dimension)) continue;
                if (e == skip || !Visible(doc, e)) continue;
                string lly = e.Layer?.Name ?? "";
                // Entities on layers starting with "KC-" are never obstacles.
                if (lly.StartsWith("KC-", StringComparison.OrdinalIgnoreCase)) continue;
                if (e is Dimension dm) { // khung gồm điểm định nghĩa, chữ và chân hai đường gióng chiếu lên đường kích thước
                    var pts = new List<XYZ> { dm.DefinitionPoint, dm.TextMiddlePoint };
                    if (dm is DimensionAligned da)
                    {
                        // Linear dimensions use their rotation. Other aligned dimensions use the
                        // angle from their first point to their second.
                        double ang = dm is DimensionLinear dl ? dl.Rotation : Math.Atan2(da.SecondPoint.Y - da.FirstPoint.Y, da.SecondPoint.X - da.FirstPoint.X);
                        double cs = Math.Cos(ang), sn = Math.Sin(ang), ox = dm.DefinitionPoint.X, oy = dm.DefinitionPoint.Y;
                        // Projects each extension point onto the dimension line through the
                        // definition point (u is the distance along the line). The box then covers
                        // the whole dimension line.
                        foreach (var q in new[] { da.FirstPoint, da.SecondPoint }) { double u = (q.X - ox) * cs + (q.Y - oy) * sn; pts.Add(new XYZ(ox + cs * u, oy + sn * u, 0)); }
                    }
                    // Pads the dimension box by 200 all round. Dimensions only go into misc, which
                    // counts only for spots outside the room.
                    var db = new[] { pts.Min(q => q.X) - 200, pts.Min(q => q.Y) - 200, pts.Max(q => q.X) + 200, pts.Max(q => q.Y) + 200 };
                    if (inReg(db)) misc.Add(db);
                    continue;
                }
                if (e is Hatch hc)
                {
                    // The hatch's bounding box comes from its boundary segments. A hatch without
                    // segments is ignored.
                    var segs = new List<Seg>(); HatchBoundary.Collect(hc, segs);
                    if (segs.Count == 0) continue;
                    var db = new[] { segs.Min(g => Math.Min(g.X0, g.X1)), segs.Min(g => Math.Min(g.Y0, g.Y1)), segs.Max(g => Math.Max(g.X0, g.X1)), segs.Max(g => Math.Max(g.Y0, g.Y1)) };
                    if (inReg(db))
                    {
                        // chỉ tính hatch phủ quá nửa khung bao, hoặc không đo được diện tích từ biên đa tuyến
                        double ar = 0;
                        // Shoelace area summed over polyline boundary edges only; other edge types
                        // add nothing.
                        foreach (var bp in hc.Paths) foreach (var ed in bp.Edges)
                                if (ed is Hatch.BoundaryPath.Polyline plb) { var pv = plb.Vertices; double s = 0; for (int i = 0; i < pv.Count; i++) { var a = pv[i]; var q = pv[(i + 1) % pv.Count]; s += a.X * q.Y - q.X * a.Y; } ar += Math.Abs(s) / 2; }
                        // Counts the hatch if no area was measured or it covers more than half its
                        // box. Example: a hatch filling 40% of its box is ignored.
                        if (ar <= 0 || ar > 0.5 * (db[2] - db[0]) * (db[3] - db[1])) misc.Add(db);
                    }
                    continue;
                }
                // Inserts use their block box, circles their square box, and text its ink box.
                double[] b = e is Insert bi ? KtDoors.InsBox(bi)
                    : e is Circle ci && e is not Arc ? new[] { ci.Center.X - ci.Radius, ci.Center.Y - ci.Radius, ci.Center.X + ci.Radius, ci.Center.Y + ci.Radius }
                    : InkBox(e);                       // mọi chữ đều là vật cản của nhãn trần
                if (!inReg(b)) continue;
                // Inserts wider or taller than 4000 are skipped, as the comment says.
                if (e is Insert big && (b[2] - b[0] > 4000 || b[3] - b[1] > 4000)) continue;   // khối quá lớn không tính là vật cản
                // Inserts on layers whose name contains "CUA" or "DOOR" only add a soft penalty
                // (wa). All other obstacles go into hard and must be avoided.
                bool light = e is Insert && (lly.IndexOf("CUA", StringComparison.OrdinalIgnoreCase) >= 0 || lly.IndexOf("DOOR", StringComparison.OrdinalIgnoreCase) >= 0);
                (light ? wa : hard).Add(b);
                if (dbg != null && b[2] > rb[0] && b[0] < rb[2] && b[3] > rb[1] && b[1] < rb[3])
                    dbg.AppendLine("   cản " + (light ? "(nhẹ) " : "") + e.GetType().Name + " " + lly + " " + string.Join(" ", b.Select(v => v.ToString("0", IC))) + (e is Insert bk ? " " + bk.Block?.Name : e is MText me ? " " + me.Value : e is TextEntity te ? " " + te.Value : ""));
                // Room name labels add their room's first loop to roomTxt. Spots outside this room
                // may sit inside those rooms.
                if (e is MText mr && Kx.Has(e, "KT_ROOM"))
                {
                    var ho = Kx.Handle(e, "KT_ROOM");
                    if (ho != 0 && doc.TryGetCadObject<CadObject>(ho, out var oo) && oo is Entity re)
                        foreach (var ring in KtFloor.Loops(re).Take(1)) roomTxt.Add(ring);
                }
            }
            // Total overlap area of a box against every box in a list.
            Func<List<double[]>, double[], double> ov = (L, b) => L.Sum(o => Ov(o, b));
            // khung nằm trọn trong đa giác: bốn góc và tâm ở trong, không đỉnh nào của đa giác lọt vào khung
            Func<double[], double[], bool> inside = (poly, b) =>
                new[] { new[] { b[0], b[1] }, new[] { b[2], b[1] }, new[] { b[2], b[3] }, new[] { b[0], b[3] }, new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 } }.All(q => InPoly(poly, q[0], q[1])) &&
                !Enumerable.Range(0, poly.Length / 2).Any(i => poly[2 * i] > b[0] + 1 && poly[2 * i] < b[2] - 1 && poly[2 * i + 1] > b[1] + 1 && poly[2 * i + 1] < b[3] - 1);
            // phạt khi sát vật cản cứng: phần đè vùng đệm 400, vật cản cùng hàng, vật cản cùng cột
            Func<double[], double> textz = b => ov(hard, new[] { b[0] - 400, b[1] - 400, b[2] + 400, b[3] + 400 }) / ((b[2] - b[0] + 800) * (b[3] - b[1] + 800)) * 3000
                + hard.Count(o => Math.Min(o[3], b[3]) - Math.Max(o[1], b[1]) > .3 * Math.Min(o[3] - o[1], b[3] - b[1]) && Math.Max(o[0] - b[2], b[0] - o[2]) < 4 * t.Height) * 5000
                + hard.Count(o => Math.Min(o[2], b[2]) - Math.Max(o[0], b[0]) > 0 && Math.Max(o[1] - b[3], b[1] - o[3]) < 1 * t.Height) * 3000;
            // trong phòng: vật cản cứng và nét trần luôn tránh; chọn vị trí gần điểm bấm nhất
            double[] press = null; double bd = double.MaxValue;
            // The full text is kept so it can be restored before the outside pass and when nothing
            // fits.
            string uv = t.Value;                       // nhãn ban đầu
            var letters = new List<string> { uv };
            // Alternatives that are empty or repeat an earlier text are dropped.
            if (alts != null) foreach (var x in alts) if (!string.IsNullOrEmpty(x) && !letters.Contains(x)) letters.Add(x);
            foreach (var ln in letters)                       // thử nhãn đầy đủ trước, kẹt thì nhãn gọn hơn
            {
                t.Value = ln;
                double tw = MTextBox.ActualWidth(t), th = MTextBox.ActualHeight(t);
                // need is the padded label area. Overlap penalties are divided by it, so they
                // scale with the share of the label covered.
                double need = (tw + 2 * gap) * (th + 2 * vg);
                // Grid step is one 24th of the smaller room side, at least 50. Example: a 3600 x
                // 4800 room gives a step of 150.
                double step = Math.Max(50, Math.Min(rb[2] - rb[0], rb[3] - rb[1]) / 24);
                // cx, cy is the label's top-left corner. Candidates run left to right and top to
                // bottom, keeping off+1 from the room box.
                for (double cx = rb[0] + off + 1; cx + tw <= rb[2] - off - 1; cx += step)
                    for (double cy = rb[3] - off - 1; cy - th >= rb[1] + off + 1; cy -= step)
                    {
                        var b = new[] { cx - gap, cy - th - vg, cx + tw + gap, cy + vg };
                        // The label box grown by off must pass the inside test against the room
                        // loop.
                        if (!inside(loop, new[] { cx - off, cy - th - off, cx + tw + off, cy + off })) continue;           // phải nằm trọn trong phòng
                        if (ov(hard, b) > 0 || crosses(b)) continue;
                        // Score is the distance to the preferred point, plus the soft overlap
                        // share × 20000, plus textz. Example: a door block covering 10% of need
                        // adds 2000.
                        double z = Math.Sqrt((cx - px) * (cx - px) + (cy - py) * (cy - py)) + ov(wa, b) / need * 20000 + textz(b);
                        if (z < bd) { bd = z; press = new[] { cx, cy }; }
                    }
                // The first text with any valid spot wins. Shorter texts are tried only when the
                // longer one fits nowhere.
                if (press != null) break;
            }
            if (dbg != null) dbg.AppendLine("   → trong phòng: " + (press != null ? press[0].ToString("0", IC) + "," + press[1].ToString("0", IC) + (t.Value != uv ? " (nhãn gọn)" : "") : "không"));
            // Returns the top-left point. t.Value is left at the text that fitted, which callers
            // read back.
            if (press != null) { if (dbg != null) File.AppendAllText(dbgL, dbg.ToString()); return press; }
            // The outside pass starts again from the full text.
            t.Value = uv;
            // nhãn ngoài phòng, nối về phòng bằng đường dẫn
            double ax = px, ay = py;
            // If the preferred point is outside the loop, the room box centre becomes the fallback
            // anchor.
            if (!InPoly(loop, ax, ay)) { ax = (rb[0] + rb[2]) / 2; ay = (rb[1] + rb[3]) / 2; }
            var ws = new List<double[]>();              // các phòng khác quanh phòng này
            // Drops any room whose box matches this room's box within 1, which is this room's own
            // label.
            foreach (var l in roomTxt) { var lb2 = Bb(l); if (Math.Abs(lb2[0] - rb[0]) < 1 && Math.Abs(lb2[1] - rb[1]) < 1 && Math.Abs(lb2[2] - rb[2]) < 1 && Math.Abs(lb2[3] - rb[3]) < 1) continue; ws.Add(l); }   // bỏ chính phòng đang đặt nhãn
            // Outside the room the grid step is the text height, but at least 100.
            double st = Math.Max(100, t.Height);
            double[] outy = null; double cost = double.MaxValue; string og = uv, gk = uv;
            // điểm neo đường dẫn trong phòng: gần nhãn, cách biên khung bao 250, không nằm trong vật cản cứng
            Func<double[], double[]> ff = b =>
            {
                // The anchor is the label centre clamped into the room box shrunk by 250. Example:
                // room x from 0 to 3000 and label centre x 5000 give qx 2750.
                double qx = Math.Max(rb[0] + 250, Math.Min((b[0] + b[2]) / 2, rb[2] - 250));
                double qy = Math.Max(rb[1] + 250, Math.Min((b[1] + b[3]) / 2, rb[3] - 250));
                // A side shorter than 500 uses the box centre instead. An anchor outside the loop
                // or inside a hard obstacle falls back to ax, ay.
                if (rb[2] - rb[0] < 500) qx = (rb[0] + rb[2]) / 2; if (rb[3] - rb[1] < 500) qy = (rb[1] + rb[3]) / 2;
                return InPoly(loop, qx, qy) && !hard.Any(o => qx >= o[0] && qx <= o[2] && qy >= o[1] && qy <= o[3]) ? new[] { qx, qy } : new[] { ax, ay };
            };
            // Separate anchors are kept for the best clean spot and the best spot that overlaps
            // obstacles.
            double[] pla = null, oca = null;       // điểm neo cho vị trí sạch / vị trí đè vật cản
            for (int li = 0; li < letters.Count; li++)
            {
                var ln = letters[li];
                t.Value = ln;
                double tw = MTextBox.ActualWidth(t), th = MTextBox.ActualHeight(t);
                double need = (tw + 2 * gap) * (th + 2 * vg);
                // Each later, shorter alternative costs 400 more, so a shorter text must win by
                // more than that.
                double lexp = 400 * li;                // phạt nhãn gọn
                for (double cx = reg[0]; cx + tw <= reg[2]; cx += st)
                    for (double cy = reg[3]; cy - th >= reg[1]; cy -= st)
                    {
                        var b = new[] { cx - gap, cy - th - vg, cx + tw + gap, cy + vg };
                        // Spots whose centre is inside the room were already covered by the inside
                        // pass.
                        if (InPoly(loop, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2)) continue;                               // trong phòng: đã thử ở trên
                        if (loopHits(loop, b) || crosses(b)) continue;           // không cắt biên phòng hay nét trần
                        // host is another room whose loop fully holds the label box grown by off.
                        var host = ws.FirstOrDefault(l => inside(l, new[] { b[0] - off, b[1] - off, b[2] + off, b[3] + off }));
                        double li_ = lexp;
                        // With no host, the box grown by 350 must not touch this room's edges or
                        // any other room, and its centre must not sit in another room. Such a spot
                        // costs 1500 plus the dimension and hatch overlap share × 20000.
                        if (host == null) { var big = new[] { b[0] - 350, b[1] - 350, b[2] + 350, b[3] + 350 }; if (loopHits(loop, big) || ws.Any(l => loopHits(l, big) || InPoly(l, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2))) continue; li_ += 1500 + ov(misc, b) / need * 20000; }
                        var ff0 = ff(b); double qx = ff0[0], qy = ff0[1];
                        // The leader ends at the point of the label box nearest the anchor. Its
                        // length adds directly to the cost.
                        double qnx = Math.Max(b[0], Math.Min(qx, b[2])), qny = Math.Max(b[1], Math.Min(qy, b[3]));
                        double el = Math.Sqrt((qnx - qx) * (qnx - qx) + (qny - qy) * (qny - qy));    // chiều dài đường dẫn
                        // Adds 4000 for each non-host room that the leader crosses.
                        li_ += ws.Count(l => !ReferenceEquals(l, host) && SegHits(l, qx, qy, qnx, qny)) * 4000;   // đường dẫn cắt qua phòng khác
                        double s = el + li_ + ov(wa, b) / need * 20000 + textz(b);
                        double hd = ov(hard, b);
                        // bd is still MaxValue here, because a spot found inside the room returns
                        // earlier. Clean spots therefore compete only with each other.
                        if (hd <= 0) { if (s < bd) { bd = s; press = new[] { cx, cy }; og = ln; pla = ff0; } }
                        else { s += hd / need * 100000; if (s < cost) { cost = s; outy = new[] { cx, cy }; gk = ln; oca = ff0; } }
                    }
            }
            // A spot that overlaps obstacles (with its penalty of hd/need × 100000) is used only
            // when no clean spot exists.
            var far = press ?? outy;
            t.Value = press != null ? og : gk;
            var anchor = (press != null ? pla : oca) ?? new[] { ax, ay };
            ax = anchor[0]; ay = anchor[1];
            if (dbg != null) { dbg.AppendLine("   → ngoài phòng: " + (far != null ? far[0].ToString("0", IC) + "," + far[1].ToString("0", IC) + (press == null ? " (đè chữ)" : "") + (t.Value != uv ? " (nhãn gọn)" : "") : "không")); File.AppendAllText(dbgL, dbg.ToString()); }
            // If nothing fits anywhere, the preferred point is returned with the full text and no
            // leader.
            if (far == null) { t.Value = uv; return new[] { px, py }; }
            double fw = MTextBox.ActualWidth(t), fh = MTextBox.ActualHeight(t);
            var fb = new[] { far[0], far[1] - fh, far[0] + fw, far[1] };
            // The leader runs from the anchor to the nearest point of the final label box, which
            // extends fh down from the top-left point far.
            lead = new[] { ax, ay, Math.Max(fb[0], Math.Min(ax, fb[2])), Math.Max(fb[1], Math.Min(ay, fb[3])) };
            return far;
        }
        /// <summary>Đoạn (x1,y1)-(x2,y2) có cắt cạnh nào của đa giác không.</summary>
        static bool SegHits(double[] l, double x1, double y1, double x2, double y2)
        {
            // An edge counts only if each segment strictly separates the other's endpoints.
            // Touching or collinear contact is not a hit.
            int n = l.Length / 2;
            for (int i = 0; i < n; i++)
            {
                double a1 = l[2 * i], b1 = l[2 * i + 1], a2 = l[2 * ((i + 1) % n)], b2 = l[2 * ((i + 1) % n) + 1];
                double d1 = (a2 - a1) * (y1 - b1) - (b2 - b1) * (x1 - a1), d2 = (a2 - a1) * (y2 - b1) - (b2 - b1) * (x2 - a1);
                double d3 = (x2 - x1) * (b1 - y1) - (y2 - y1) * (a1 - x1), d4 = (x2 - x1) * (b2 - y1) - (y2 - y1) * (a2 - x1);
                if (d1 * d2 < 0 && d3 * d4 < 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Clips each edge, wrapping to the first vertex, against the box in parametric form.
        /// Example: edge (0,0)-(10,0) against box [2,-1,5,1] clips to t 0.2 to 0.5 and counts as a
        /// hit.
        /// </summary>
        static bool loopHits(double[] l, double[] b)
        {
            int ln = l.Length / 2;
            for (int i = 0; i < ln; i++)
            {
                double x1 = l[2 * i], y1 = l[2 * i + 1], x2 = l[2 * ((i + 1) % ln)], y2 = l[2 * ((i + 1) % ln) + 1];
                double t0 = 0, t1 = 1, dx = x2 - x1, dy = y2 - y1; bool ok = true;
                foreach (var pq in new[] { new[] { -dx, x1 - b[0] }, new[] { dx, b[2] - x1 }, new[] { -dy, y1 - b[1] }, new[] { dy, b[3] - y1 } })
                {
                    double p = pq[0], q = pq[1];
                    // An edge parallel to a box side misses if it lies outside that side's slab.
                    if (Math.Abs(p) < 1e-12) { if (q < 0) { ok = false; break; } continue; }
                    double r = q / p;
                    if (p < 0) { if (r > t1) { ok = false; break; } if (r > t0) t0 = r; }
                    else { if (r < t0) { ok = false; break; } if (r < t1) t1 = r; }
                }
                // The clipped piece must have positive length, so touching the box at a single
                // point is not a hit.
                if (ok && t1 - t0 > 1e-9) return true;
            }
            return false;
        }

        static TextStyle Style(CadDocument doc)
        {
            TextStyle s;
            // Takes the first text style that exists, in this order. If none exists the label
            // keeps its default style.
            if (doc.TextStyles.TryGetValue("KT-TEXT", out s)) return s;
            if (doc.TextStyles.TryGetValue("DALMERIX", out s)) return s;
            return doc.TextStyles.TryGetValue("Standard", out s) ? s : null;
        }
        static Layer HiddenLayer(CadDocument doc)
        {
            // Ensures the hidden-ceiling layer and gives it a dashed linetype only if it has none
            // or has Continuous.
            var ly = KtWalls.EnsureLayer(doc, "KT-TRAN-KHUAT");
            if (ly.LineType == null || ly.LineType.Name == "Continuous")    // nét khuất: nét đứt
            {
                LineType lt = null;
                foreach (var n in new[] { "KT-02-25", "KT-02-18", "KT-02-13" })
                    if (doc.LineTypes.TryGetValue(n, out lt)) break;
                if (lt == null) lt = KcCad.EnsureLinetype(doc, "ACAD_ISO02W100");
                if (lt != null) ly.LineType = lt;
            }
            return ly;
        }

        /// <summary>Vẽ trần trong một loop phòng. kind: 0 phẳng, 1 giật cấp, 2 thả.</summary>
        public static string Make(CadEditor ed, Entity bound, int kind, double level, double drop,
            double px, double py, double h, out string err, double steph = 200, double covew = 150, double coveh = 100)
        {
            // On failure Make returns null and puts the reason in err.
            var doc = ed.Doc; err = null;
            var loops = KtFloor.Loops(bound);
            if (loops.Count == 0) { err = "biên phòng không đọc được"; return null; }
            double area = KtFloor.AreaM2(loops);
            // sc scales the label's rectangle width and the hidden line's linetype scale.
            double sc = KtDims.Scale(doc);

            double[] outer = null, inner = null, lead = null;
            int[] tiles = null;
            double tx = 0, ty = 0, exp = 0;
            if (kind == 1)
            {
                if (drop <= 0) { err = "Bề rộng giật cấp phải > 0."; return null; }
                // The smoothing depth is at least 350, even when drop is smaller.
                var o0 = Smooth(KtFloor.Loops(bound)[0], Math.Max(350, drop));   // bỏ khấc nông trước khi co, không thì Inset dễ kẹt
                outer = Inset(o0, drop);
                if (outer == null) { err = "Phòng quá hẹp hoặc có chỗ thắt: không giật cấp đều được với bề rộng này."; return null; }
                // A cove line is made only when drop exceeds covew by more than 100. It is inset
                // by drop - covew, so it lies covew outside the band. Example: drop 600 and covew
                // 150 put the band at 600 and the cove at 450.
                if (covew > 0 && drop > covew + 100) inner = Inset(o0, drop - covew);
                // Without a cove line, both cove sizes count as zero in the expanded area.
                if (inner == null) covew = coveh = 0;
                double po = Perim(outer), pi = inner != null ? Perim(inner) : po;
                // These five numbers are stored under ExtraApp: inner perimeter (the band's own if
                // there is no inner), step height, band perimeter (0 if there is no inner), cove
                // width and cove height.
                lead = new[] { pi, steph, inner != null ? po : 0, covew, coveh };
                // Example: a 5000 x 4000 room with drop 600 and covew 150 gives a band 3800 x 2800
                // (po 13200) and a cove 4100 x 3100 (pi 14400). exp = (14400 × 200 + 13200 × 250)
                // / 1e6 = 6.18.
                exp = (lead[0] * lead[1] + lead[2] * (lead[3] + lead[4])) / 1e6;   // diện tích khai triển thêm (m²)
            }
            if (kind == 2)
            {
                var l0 = loops[0];
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                for (int i = 0; i + 1 < l0.Length; i += 2) { x0 = Math.Min(x0, l0[i]); x1 = Math.Max(x1, l0[i]); y0 = Math.Min(y0, l0[i + 1]); y1 = Math.Max(y1, l0[i + 1]); }
                // The tile grid origin is the centre of the first loop's box, and the hatch uses
                // the same point.
                tx = (x0 + x1) / 2; ty = (y0 + y1) / 2;
                tiles = KtFloor.TileCount(loops, tx, ty, 0, 600, 600);
            }

            // xoá mọi dải của lần trước và nhãn
            var oldP = doc.Entities.OfType<MText>().Where(e => Kx.Handle(e, App) == bound.Handle).ToList();
            // Deletes labels tagged with this boundary and every part tagged with their handles,
            // so running Make again replaces the old drawing.
            var oldH = new HashSet<ulong>(oldP.Select(e => e.Handle));
            var dels = oldP.Concat(doc.Entities.Where(e => oldH.Contains(Kx.Handle(e, PartApp)))).ToList();
            if (dels.Count > 0) ed.Delete(dels);

            var txtL = KtWalls.EnsureLayer(doc, "KT-TRAN");
            var t = new MText { InsertPoint = new XYZ(px, py, 0), Height = h, RectangleWidth = 70 * sc, Layer = txtL,
                AttachmentPoint = AttachmentPointType.TopLeft, LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1 };
            // The expanded area line appears only for stepped ceilings.
            t.Value = LabelText(Kinds[kind], level, area, lead != null ? area + exp : (double?)null);
            TextStyle st = Style(doc);
            if (st != null) t.Style = st;
            double[] situ = null;
            try
            {
                // The band and cove loops are passed to Place as lines the label must not cross;
                // Place drops the null entries. Place may also shorten t.Value.
                var pos = Place(doc, t, loops[0], px, py, out situ, Shorter(Kinds[kind], level, area), null, new List<double[]> { outer, inner });
                t.InsertPoint = new XYZ(pos[0], pos[1], 0);
            }
            catch { situ = null; }   // không đặt được nhãn thì vẫn vẽ dải trần
            // If placement failed, the label stays at the picked point. The tile counts are -1 for
            // non-tiled kinds.
            Kx.Set(t, App, bound.Handle, Kinds[kind], level, area, (short)(tiles != null ? tiles[0] : -1), (short)(tiles != null ? tiles[1] : -1));
            if (lead != null) Kx.Set(t, ExtraApp, lead[0], lead[1], lead[2], lead[3], lead[4]);
            // The label is added before the parts, and the parts are then tagged with t.Handle.
            ed.AddEntities(new List<Entity> { t }, "Nhãn trần");

            var bits = new List<Entity>();
            void Add(double[] loop, Layer ly)
            {
                var pl = new LwPolyline { IsClosed = true, Layer = ly };
                for (int i = 0; i + 1 < loop.Length; i += 2) pl.Vertices.Add(new LwPolyline.Vertex(new XY(loop[i], loop[i + 1])));
                bits.Add(pl);
            }
            if (outer != null) Add(outer, KtWalls.EnsureLayer(doc, "KT-TRAN"));
            if (situ != null) bits.AddRange(LeadParts(doc, situ, h));
            // The cove loop goes on the hidden-ceiling layer, and its linetype scale follows the
            // drawing scale.
            if (inner != null) { var kl = HiddenLayer(doc); var pi = new LwPolyline { IsClosed = true, Layer = kl }; for (int i = 0; i + 1 < inner.Length; i += 2) pi.Vertices.Add(new LwPolyline.Vertex(new XY(inner[i], inner[i + 1]))); pi.LineTypeScale = sc; bits.Add(pi); }
            if (kind == 2)
            {
                var hat = new Hatch { Layer = KtWalls.EnsureLayer(doc, "KT-TRAN") };
                foreach (var lp in loops) { var bp = new Hatch.BoundaryPath(); var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true }; for (int i = 0; i + 1 < lp.Length; i += 2) pl.Vertices.Add(new XYZ(lp[i], lp[i + 1], 0)); bp.Edges.Add(pl); hat.Paths.Add(bp); }
                // The hatch pattern index is derived from the position of the pattern named "60"
                // in KtPatterns.Floor.
                int h0 = 7 + Array.FindIndex(KtPatterns.Floor, f => f.Name == "60");
                KtPatterns.Apply(hat, h0, 0, 0, new XY(tx, ty));
                bits.Add(hat);
            }
            foreach (var e in bits) Kx.Set(e, PartApp, t.Handle);
            if (bits.Count > 0) ed.AddEntities(bits, "Trần");
            // Returns a one-line summary for the caller, with tile counts only for the tiled kind.
            return Kinds[kind] + " CĐ " + (level >= 0 ? "+" : "") + (level / 1000).ToString("F3", IC)
                   + ", S = " + area.ToString("F2", IC) + " m²" + (tiles != null ? ", " + tiles[0] + " tấm nguyên + " + tiles[1] + " tấm cắt" : "");
        }


        /// <summary>Đèn âm trần: vòng tròn nhỏ + chữ thập, vẽ theo mm.</summary>
        static BlockRecord Light(CadEditor ed)
        {
            var doc = ed.Doc;
            // An existing block is returned unchanged.
            if (doc.BlockRecords.TryGetValue(LightBlock, out var bl)) return bl;
            doc.Layers.TryGetValue("0", out var L0);
            bl = new BlockRecord(LightBlock);
            // Parts use layer 0 and ByBlock colour, so each insert shows in its own layer's
            // colour.
            bl.Entities.Add(new Circle { Center = CSMath.XYZ.Zero, Radius = 50, Layer = L0, Color = Color.ByBlock });
            bl.Entities.Add(new Line { StartPoint = new CSMath.XYZ(-75, 0, 0), EndPoint = new CSMath.XYZ(75, 0, 0), Layer = L0, Color = Color.ByBlock });
            bl.Entities.Add(new Line { StartPoint = new CSMath.XYZ(0, -75, 0), EndPoint = new CSMath.XYZ(0, 75, 0), Layer = L0, Color = Color.ByBlock });
            var br = bl;
            // The block is added in an undoable step. The Contains check stops a second add, and
            // undo does nothing.
            ed.RunFn("Tạo block " + LightBlock,
                     () => { if (!doc.BlockRecords.Contains(LightBlock)) doc.BlockRecords.Add(br); }, () => { });
            return bl;
        }

        /// <summary>
        /// Maps light codes to display names. Any other code means the recessed light.
        /// </summary>
        public static string LightName(string kind)
            => kind == "R" ? "đèn rọi" : kind == "Y" ? "đèn ray" : kind == "O" ? "đèn ống LED" : kind == "T" ? "đèn thả" : "đèn âm trần";

        /// <summary>Khối đèn theo kiểu: R rọi (vòng + chùm), Y ray (thanh mảnh 3 bóng), O ống LED dài, T đèn thả (quả lắc). Không định nghĩa lại khối cũ.</summary>
        static BlockRecord LightOf(CadEditor ed, string kind)
        {
            // Unknown codes fall back to the default light block.
            if (kind != "R" && kind != "Y" && kind != "O" && kind != "T") return Light(ed);
            var doc = ed.Doc;
            string name = kind == "R" ? "KT_DEN_ROI" : kind == "Y" ? "KT_DEN_RAY" : kind == "O" ? "KT_DEN_ONG" : "KT_DEN_THA";
            // An existing block with this name is reused and never rebuilt.
            if (doc.BlockRecords.TryGetValue(name, out var bl)) return bl;
            doc.Layers.TryGetValue("0", out var L0);
            bl = new BlockRecord(name);
            if (kind == "R")
            {
                bl.Entities.Add(new Circle { Center = CSMath.XYZ.Zero, Radius = 60, Layer = L0, Color = Color.ByBlock });
                bl.Entities.Add(new Circle { Center = CSMath.XYZ.Zero, Radius = 30, Layer = L0, Color = Color.ByBlock });
                bl.Entities.Add(new Line { StartPoint = new CSMath.XYZ(30, 0, 0), EndPoint = new CSMath.XYZ(110, 0, 0), Layer = L0, Color = Color.ByBlock });
            }
            else if (kind == "O")
            {
                var L = new LwPolyline { IsClosed = true, Layer = L0, Color = Color.ByBlock };
                foreach (var v in new[] { new CSMath.XY(-600, -30), new CSMath.XY(600, -30), new CSMath.XY(600, 30), new CSMath.XY(-600, 30) })
                    L.Vertices.Add(new LwPolyline.Vertex(v));
                bl.Entities.Add(L);
                bl.Entities.Add(new Line { StartPoint = new CSMath.XYZ(-560, 0, 0), EndPoint = new CSMath.XYZ(560, 0, 0), Layer = L0, Color = Color.ByBlock });
            }
            else if (kind == "T")   // quả lắc: vòng rõ hơn, trong có chéo
            {
                bl.Entities.Add(new Circle { Center = CSMath.XYZ.Zero, Radius = 130, Layer = L0, Color = Color.ByBlock });
                bl.Entities.Add(new Line { StartPoint = new CSMath.XYZ(-92, -92, 0), EndPoint = new CSMath.XYZ(92, 92, 0), Layer = L0, Color = Color.ByBlock });
                bl.Entities.Add(new Line { StartPoint = new CSMath.XYZ(-92, 92, 0), EndPoint = new CSMath.XYZ(92, -92, 0), Layer = L0, Color = Color.ByBlock });
            }
            else   // ray: thân ray 1 m hẹp, 3 bóng
            {
                var L = new LwPolyline { IsClosed = true, Layer = L0, Color = Color.ByBlock };
                foreach (var v in new[] { new CSMath.XY(-500, -30), new CSMath.XY(500, -30), new CSMath.XY(500, 30), new CSMath.XY(-500, 30) })
                    L.Vertices.Add(new LwPolyline.Vertex(v));
                bl.Entities.Add(L);
                foreach (double x in new[] { -300.0, 0.0, 300.0 })
                    bl.Entities.Add(new Circle { Center = new CSMath.XYZ(x, 0, 0), Radius = 25, Layer = L0, Color = Color.ByBlock });
            }
            var br = bl;
            ed.RunFn("Tạo block " + name,
                     () => { if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(br); }, () => { });
            return bl;
        }

        /// <summary>
        /// Inserts one light on the KT-DEN layer, then moves any label it covers. A failure in
        /// Relabel is ignored, so the light stays.
        /// </summary>
        public static Insert LightAt(CadEditor ed, string kind, double x, double y, double ang)
        {
            var bl = LightOf(ed, kind);
            var L = KtWalls.EnsureLayer(ed.Doc, "KT-DEN");
            var ins = CadEditor.InsertOf(bl);
            ins.InsertPoint = new XYZ(x, y, 0);
            ins.Rotation = ang;
            ins.Layer = L;
            ed.AddEntities(new List<Entity> { ins }, "Đặt đèn");
            try { Relabel(ed, new List<Entity> { ins }); } catch { }
            return ins;
        }

        /// <summary>Rải đèn đều trong phòng: nx × ny cột-hàng trong bbox, lọt trong loop, né lỗ khuyết.</summary>
        public static int Lights(CadEditor ed, Entity bound, int nx, int ny)
        {
            var loops = KtFloor.Loops(bound);
            // Returns -1 for an unreadable boundary, a count below 1, or more than 400 grid
            // points.
            if (loops.Count == 0 || nx < 1 || ny < 1 || nx * ny > 400) return -1;
            var l0 = loops[0];
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            for (int i = 0; i + 1 < l0.Length; i += 2) { x0 = Math.Min(x0, l0[i]); x1 = Math.Max(x1, l0[i]); y0 = Math.Min(y0, l0[i + 1]); y1 = Math.Max(y1, l0[i + 1]); }
            var bl = Light(ed);
            var L = KtWalls.EnsureLayer(ed.Doc, "KT-DEN");
            var made = new List<Entity>();
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    // Points sit at cell centres of the first loop's box. Example: x from 0 to
                    // 6000 with nx 3 gives x = 1000, 3000, 5000.
                    double x = x0 + (i + .5) * (x1 - x0) / nx, y = y0 + (j + .5) * (y1 - y0) / ny;
                    // The first loop is the room and the rest are holes. A point must be inside
                    // the room and in no hole.
                    if (KtWalls.Inside(loops[0], x, y) && !loops.Skip(1).Any(h => KtWalls.Inside(h, x, y)))
                    {
                        var b = CadEditor.InsertOf(bl); b.InsertPoint = new XYZ(x, y, 0); b.Layer = L;
                        made.Add(b);
                    }
                }
            if (made.Count > 0)
            {
                ed.AddEntities(made, "Rải đèn");
                try { Relabel(ed, made); } catch { }   // dời nhãn trần bị đèn đè
            }
            // 0 means every grid point fell outside the room or inside a hole.
            return made.Count;   // 0 = điểm rải nào cũng lọt lỗ khuyết / ngoài loop
        }
    }
}
