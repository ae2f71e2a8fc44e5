/*
 * Measures a CAD drawing layer by layer and checks the quantity labels written in it against those
 * measurements. Run walks every root entity and expands block inserts through M2 affine
 * transforms. It records each shape as an Item (root-space box, raw length, raw area) on a Layer,
 * along with texts and block counts, in a Result. Evaluate then converts the raw values to metres
 * for one candidate unit: Finalize rebuilds each layer's totals, ParseLabel and Readings read the
 * labels, Cluster groups nearby shapes, and Match compares each label with many candidate totals.
 * Run repeats Evaluate for several units to choose the drawing unit, and Text and Sheets format
 * the final Result.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Đo khối lượng thống kê: tổng theo lớp (số đối tượng, chiều dài, diện tích,
    /// hatch, block). Một cửa duy nhất để KLLOP và bên khác dùng — quét bản vẽ,
    /// nhận kết quả, không chứa giao diện.
    ///
    /// PHẠM VI
    ///   • Hình học được phá block ảo nhiều tầng (lật gương, tỉ lệ, góc, MINSERT);
    ///     lớp "0" trong block lấy từ bản chèn.
    ///   • Khối lượng còn nhân chiều cao, trừ khấu trừ theo bản vẽ. Công cụ trả
    ///     chiều dài thô.
    /// </summary>
    public static class KtLayerQty
    {
        /// <summary>
        /// Captures the tag before '=' or ':' in group 1 and everything after it in group 2.
        /// ParseLabel upper-cases the tag and strips its spaces, so 'so luong = 3' and 'SỐ LƯỢNG:3'
        /// both end up as a count. The pattern is anchored at both ends, so a tag buried inside
        /// longer text does not match.
        /// </summary>
        static readonly Regex LabRx = new Regex(@"^\s*(L|S|V|SL|KL|SO\s*LUONG|SỐ\s*LƯỢNG|S\.L)\s*[=:]\s*(.*)$",
                                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a whole value such as '900 x 1800' or '900×1800': two runs of 2 to 5 digits
        /// joined by x, X, × or *, with optional spaces around them.
        /// </summary>
        static readonly Regex SizeRx = new Regex(@"^\s*(\d{2,5})\s*[xX×*]\s*(\d{2,5})\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Takes the leading number of a label value and lets dots and commas mix freely, so
        /// '1.234,5' stays one token. Readings decides later which mark is the decimal point.
        /// </summary>
        static readonly Regex NumRx = new Regex(@"^[-+]?\d[\d.,]*", RegexOptions.CultureInvariant);
        /// <summary>
        /// The invariant culture keeps parsing and formatting independent of the machine's regional
        /// settings, so a dot is always the decimal mark for double.TryParse and ToString here.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>Affine 2D: [x', y'] = [A B; C D]·[x;y] + [E;F]</summary>
        public struct M2
        {
            /// <summary>
            /// Stored column-wise: (A, B) is where the unit x vector goes, (C, D) is where the unit
            /// y vector goes, and (E, F) is the shift. That is why Map multiplies x by A and B.
            /// </summary>
            public double A, B, C, D, E, F;
            public void Map(double x, double y, out double u, out double v)
            {
                u = A * x + C * y + E;
                v = B * x + D * y + F;
            }
            /// <summary>this rồi tới o (o áp lên kết quả của this)</summary>
            public M2 Then(M2 o)
            {
                // Composes so that this is applied first and o second. Example: Move(1,
                // 0).Then(Scale(2, 2)) maps (0, 0) to (2, 0), while Scale(2, 2).Then(Move(1, 0))
                // maps it to (1, 0).
                return new M2
                {
                    A = o.A * A + o.C * B, B = o.B * A + o.D * B,
                    C = o.A * C + o.C * D, D = o.B * C + o.D * D,
                    E = o.A * E + o.C * F + o.E, F = o.B * E + o.D * F + o.F,
                };
            }
            public static M2 Move(double x, double y) { return new M2 { A = 1, D = 1, E = x, F = y }; }
            public static M2 Scale(double sx, double sy) { return new M2 { A = sx, D = sy }; }
            /// <summary>
            /// Counter-clockwise rotation by a radians; Rot(π/2) maps (1, 0) to (0, 1).
            /// </summary>
            public static M2 Rot(double a) { double c = Math.Cos(a), s = Math.Sin(a); return new M2 { A = c, B = s, C = -s, D = c }; }
            /// <summary>
            /// Identity transform, passed by Run for every top-level entity.
            /// </summary>
            public static readonly M2 I = new M2 { A = 1, D = 1 };
            /// <summary>
            /// Signed area factor. A 2 × 3 scale gives 6, and a mirror such as Scale(-1, 1) gives a
            /// negative value, which is why Walk takes its absolute value.
            /// </summary>
            public double Det { get { return A * D - B * C; } }
            /// <summary>Cột x của M2 có dài bằng y: phép đồng dạng. Nếu không
            /// (scale không đều bên trong block) thì chu vi tính gần đúng.</summary>
            public bool Similar
            {
                get
                {
                    // lx and ly are the squared lengths of the two column vectors. The transform
                    // counts as similar when they are equal and the columns are perpendicular,
                    // within a tolerance relative to lx. Scale(2, 2) passes; Scale(2, 1) fails
                    // because lx = 4 and ly = 1.
                    double lx = A * A + B * B, ly = C * C + D * D;
                    return Math.Abs(lx - ly) <= 1e-9 * Math.Max(1, lx) && Math.Abs(A * C + B * D) <= 1e-9 * Math.Max(1, lx);
                }
            }
            /// <summary>Có số vô cùng hay không — một INSERT tỉ lệ lỗi phải bỏ chứ
            /// không được đếm.</summary>
            public bool Finite { get { return !double.IsNaN(A + B + C + D + E + F) && !double.IsInfinity(A + B + C + D + E + F); } }
        }

        #region Đơn vị

        /// <summary>
        /// Đổi đơn vị bản vẽ → mét. INSUNITS trống hoặc "không xác định" thì coi mm
        /// — nhưng báo ra để kiểm bằng số.
        /// </summary>
        public static double UnitOf(CadDocument doc, out string name)
        {
            // Starts at Unitless so that a header read that throws falls into the default branch
            // and the drawing is treated as millimetres.
            UnitsType u = UnitsType.Unitless;
            try { u = doc.Header.InsUnits; } catch { }
            switch (u)
            {
                case UnitsType.Millimeters: name = "mm"; return 0.001;
                case UnitsType.Centimeters: name = "cm"; return 0.01;
                case UnitsType.Decimeters: name = "dm"; return 0.1;
                case UnitsType.Meters: name = "m"; return 1;
                case UnitsType.Inches: name = "inch"; return 0.0254;
                case UnitsType.Feet: name = "feet"; return 0.3048;
                // Every other unit, Unitless included, returns the millimetre factor. The name
                // starts with 'không', which Run tests to add its note that no unit was declared.
                default: name = "không đơn vị → coi là mm"; return 0.001;
            }
        }

        /// <summary>Mẫu tên lớp → Regex (* và ? là ký tự đại diện). Không có mẫu → null = mọi lớp.</summary>
        static Regex Patterns(List<string> pats)
        {
            // Trims each pattern and drops blanks. A null list, or one holding only blanks, gives
            // null, which Ctx.Want reads as every layer.
            if (pats == null) return null;
            var list = pats.Select(s => s.Trim()).Where(s => s != "").ToList();
            if (list.Count == 0) return null;
            // Each pattern is escaped, and then its escaped * and ? are turned back into
            // wildcards. So 'A-WALL*' becomes ^(A-WALL.*)$, while a dot in a name still matches
            // only a dot. The alternatives are joined with | and anchored, so the whole layer name
            // must match.
            return new Regex("^(" + string.Join("|", list.Select(s => Regex.Escape(s).Replace("\\*", ".*").Replace("\\?", "."))) + ")$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Names a unit factor for reports by exact comparison with the constants that UnitOf and
        /// GuessUnit return. Any other factor, such as a manual Opt.Unit of 0.5, prints as '0.5 m'.
        /// </summary>
        static string UName(double u)
        {
            if (u == 0.001) return "mm";
            if (u == 0.01) return "cm";
            if (u == 0.1) return "dm";
            if (u == 1) return "m";
            if (u == 0.0254) return "inch";
            if (u == 0.3048) return "feet";
            return u.ToString("0.####", CI) + " m";
        }

        #endregion

        #region Kết quả

        /// <summary>
        /// Options for Run; a null Opt is replaced by these defaults.
        /// </summary>
        public sealed class Opt
        {
            /// <summary>Chỉ đo các lớp này (không phân biệt hoa thường, khớp nguyên tên,
            /// cho phép * và ?). Null = mọi lớp.</summary>
            public List<string> Layers;
            /// <summary>Chiều dài đơn vị bản vẽ → m. 0 = tự nhận (INSUNITS + đối chiếu nhãn).</summary>
            public double Unit;
            /// <summary>Đào sâu vào block ảo. false = coi block là một điểm (nhanh, thô).</summary>
            public bool Blocks = true;
            /// <summary>Độ sâu block lồng nhau tối đa.</summary>
            public int Depth = 8;
            /// <summary>Khoảng cách tách cụm hình, m.</summary>
            public double GapM = 6;
        }
        /// <summary>
        /// One closed shape: area and perimeter in metres once Finalize has run, box centre in
        /// drawing units, and entity handle. Match offers the largest of these as candidates for
        /// area labels.
        /// </summary>
        public sealed class Shape
        {
            public double Area, Per, X, Y;
            public ulong H;
        }

        /// <summary>Một hình có khung bao: đủ để gom cụm và dò nét mẫu chú giải
        /// theo khoảng cách tới chữ.</summary>
        public sealed class Item
        {
            /// <summary>
            /// Box corners are in root coordinates after all block transforms. Len and Area stay in
            /// raw drawing units and are multiplied by the unit factor only in Finalize and
            /// Clusters, so the same items can be evaluated again under another unit.
            /// </summary>
            public double X0, Y0, X1, Y1, Len, Area;
            /// <summary>
            /// Legend is recomputed by MarkLegend on every evaluation pass and keeps the item out
            /// of totals and clusters. BadHatch keeps a hatch out of the area totals.
            /// </summary>
            public bool Closed, IsLine, IsPoly, IsHatch, IsBlock, Legend, BadHatch;
            /// <summary>
            /// Entity handle; it is set for hatches and closed shapes and stays 0 for open curves
            /// and block points.
            /// </summary>
            public ulong H;
            /// <summary>
            /// Cluster index within the layer, −1 until Cluster assigns one; Finalize resets it on
            /// each pass.
            /// </summary>
            public int Cluster = -1;
        }
        public sealed class Txt
        {
            public string S;
            /// <summary>
            /// Insertion point in root coordinates, and text height multiplied by the linear factor
            /// of the enclosing blocks.
            /// </summary>
            public double X, Y, H;
        }
        public sealed class Layer
        {
            public string Name;
            /// <summary>
            /// Flags copied from the layer table by Ctx.L. Missing is set when the effective layer
            /// name is not in the table.
            /// </summary>
            public bool Off, Frozen, NoPlot, Locked, Missing;
            /// <summary>
            /// Number of entities measured on this layer, inserts included.
            /// </summary>
            public int N;
            /// <summary>
            /// These values are in metres after Finalize; Walk first fills them with drawing-unit
            /// values. Open is the length of open curves and Closed the perimeter of closed shapes.
            /// Legend is the length of legend sample lines left out of Open, and BadArea the area
            /// of hatches rejected as broken.
            /// </summary>
            public double Open, Closed, LineLen, PolyLen, Area, HatchArea, Legend, BadArea;
            public int NClosed, NHatch, NBlock, NLegend, NBad;
            public int BadPaths, BadOpen; // tổng số biên / số biên hở trên các hatch hỏng
            /// <summary>
            /// Total measured length, used by length labels, the text report and the multiple-copy
            /// hint in Match; legend sample lines are not included.
            /// </summary>
            public double LenAll { get { return Open + Closed; } }
            /// <summary>
            /// True when Walk stored any item, blocks and hatches included. Evaluate uses it to
            /// decide whether a label sits on a text-only layer.
            /// </summary>
            public bool HasGeo { get { return Items.Count > 0; } }
            /// <summary>
            /// Entity type name mapped to its count, listed in the object-type column of the
            /// by-layer sheet.
            /// </summary>
            public Dictionary<string, int> Types = new Dictionary<string, int>(StringComparer.Ordinal);
            public List<Shape> Shapes = new List<Shape>();
            public List<Item> Items = new List<Item>();
            public List<Txt> Texts = new List<Txt>();
        }
        public sealed class Label
        {
            /// <summary>
            /// Own is the layer the label text sits on, and Target the layer it was compared with;
            /// they differ when Evaluate reassigns the label. Value is the number exactly as typed,
            /// before Readings interprets it.
            /// </summary>
            public string Text, Kind, Own, Target, Value = "";
            /// <summary>
            /// Val is the reading chosen by Match and Meas the candidate total it was matched to.
            /// Both stay NaN when nothing could be compared.
            /// </summary>
            public double Val = double.NaN, Meas = double.NaN;
            public double X, Y, H;
            /// <summary>
            /// Ok means the closest candidate fell within tolerance, and Broken means the number
            /// could not be read. NoGeo means there was nothing to compare against, and HasUnit
            /// means a unit word followed the number.
            /// </summary>
            public bool Ok, Broken, NoGeo, HasUnit;
            public double Diff { get { return Meas - Val; } }
            /// <summary>
            /// How records which candidate matched and Hint why a label failed; both are shown in
            /// the report and the label sheet.
            /// </summary>
            public string How = "", Hint = "";
        }

        /// <summary>
        /// Counts of one block definition on one layer. Sizes tallies attribute values shaped like
        /// 'width X height', weighted by the number of array copies.
        /// </summary>
        public sealed class Blk
        {
            public string Layer, Name;
            public int N;
            public Dictionary<string, int> Sizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
        public sealed class Result
        {
            /// <summary>
            /// Keyed by effective layer name regardless of case, like the layer filter, which also
            /// ignores case.
            /// </summary>
            public Dictionary<string, Layer> Layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
            public List<Label> Labels = new List<Label>();
            public Dictionary<string, Blk> Blocks = new Dictionary<string, Blk>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// NonUniform counts entities measured under a non-similar transform, Xrefs counts
            /// external-reference inserts, and Deep counts inserts whose content was skipped at the
            /// depth limit. Errors counts entities that threw or had non-finite transforms, and
            /// Entities counts everything measured.
            /// </summary>
            public int NonUniform, Xrefs, Deep, Errors, Entities;
            /// <summary>
            /// Drawing-unit-to-metre factor finally used. UnitNote explains a choice that differs
            /// from the declared unit or a missing unit declaration; Prof holds timing text when
            /// profiling is on.
            /// </summary>
            public double Unit;
            public string UnitName = "", UnitNote = "", Prof = "";
            /// <summary>
            /// Recounted on every read, so during Run's unit search they reflect the most recent
            /// Evaluate pass.
            /// </summary>
            public int LabelOk { get { return Labels.Count(l => l.Ok); } }
            public int LabelBad { get { return Labels.Count(l => !l.Ok); } }
        }

        #endregion

        #region Quét

        /// <summary>
        /// State shared by every Walk call of one Run: the document, the options, the growing
        /// Result, the compiled layer filter and the profiling counters.
        /// </summary>
        sealed class Ctx
        {
            public CadDocument Doc;
            public Opt O;
            public Result R;
            /// <summary>Thời gian và số lượt theo loại đối tượng (khi KLOP_PROF=1).</summary>
            public Dictionary<string, long[]> Prof;
            /// <summary>
            /// Stopwatch timestamp of the last progress dump, so Walk rewrites the profile file at
            /// most once every two seconds.
            /// </summary>
            public long LastDump;
            /// <summary>
            /// Written by Walk and read from the timer thread in Run, hence volatile.
            /// </summary>
            public volatile string Cur;
            public Regex Filter;
            /// <summary>
            /// Extra factor on measured lengths and areas. Run sets it to 1, so Walk's values stay
            /// in raw drawing units.
            /// </summary>
            public double U;

            /// <summary>
            /// Returns the record for a layer name and creates it on first use. Flags are read from
            /// the layer table once; a name missing from the table is kept with Missing set rather
            /// than dropped.
            /// </summary>
            public Layer L(string name)
            {
                Layer l;
                if (R.Layers.TryGetValue(name, out l)) return l;
                l = new Layer { Name = name };
                ACadSharp.Tables.Layer def;
                if (Doc.Layers.TryGetValue(name, out def))
                {
                    l.Off = !def.IsOn;
                    l.Frozen = LayerTools.IsFrozen(def);
                    l.Locked = LayerTools.IsLocked(def);
                    l.NoPlot = !def.PlotFlag;
                }
                else l.Missing = true; // lớp XREF, hoặc tên gãy sau khi explode
                R.Layers[name] = l;
                return l;
            }
            /// <summary>
            /// Filter is null when no patterns were given, so every layer is wanted.
            /// </summary>
            public bool Want(string ly) { return Filter == null || Filter.IsMatch(ly); }
        }

        /// <summary>
        /// Quét toàn bộ bản vẽ và trả tổng theo lớp: đường, đa tuyến, cung, tròn,
        /// spline, elip, HATCH, REGION, SOLID, chữ; phá block lồng nhau (lật gương,
        /// tỉ lệ, góc, MINSERT). Đơn vị lấy theo INSUNITS, đối chiếu nhãn khối lượng
        /// và phạm vi hình.
        /// </summary>
        /// <param name="roots">null = cả Entities; có thì chỉ những ROOT này +
        /// block ảo chúng gọi.</param>
        public static Result Run(CadDocument doc, IEnumerable<Entity> roots, Opt o)
        {
            // A null Opt means the defaults: all layers, blocks expanded to depth 8, a 6 m cluster
            // gap and an automatic unit.
            o = o ?? new Opt();
            var r = new Result();
            // Declared unit from the header. It is the first unit candidate and also the fallback
            // when labels give no clear evidence.
            double metric = UnitOf(doc, out string uname);
            // U is 1, so Walk stores raw drawing-unit lengths and areas; conversion to metres
            // happens later in Evaluate.
            var cx = new Ctx { Doc = doc, O = o, R = r, Filter = Patterns(o.Layers), U = 1 };
            // Profiling is switched on only when the KLOP_PROF environment variable is exactly
            // '1'.
            if (Environment.GetEnvironmentVariable("KLOP_PROF") == "1") cx.Prof = new Dictionary<string, long[]>();
            var swp = Stopwatch.StartNew();
            // Timer phụ ghi đối tượng đang xử lý ra file .cur MỖI 2 giây — khi một
            // hình gãy làm đơ giữa chừng, file còn tên của thứ chưa xong.
            string pcur = cx.Prof != null ? Environment.GetEnvironmentVariable("KLOP_PROF_FILE") : null;
            // A using statement accepts a null resource, so no timer is created without a profile
            // file. Otherwise the timer fires every 2000 ms on its own thread and is disposed when
            // the walk ends. Write failures inside the callback are swallowed, so they cannot stop
            // the scan.
            using (pcur == null ? null : new System.Threading.Timer(_ =>
            {
                try { File.WriteAllText(pcur + ".cur", swp.ElapsedMilliseconds + " ms: " + cx.Cur); } catch { }
            }, null, 2000, 2000))
                foreach (Entity root in roots ?? doc.Entities)
                    Walk(cx, root, M2.I, "0", false, 0);
            // Summarises the walk time and the eight entity types with the most accumulated ticks,
            // converted to milliseconds via Stopwatch.Frequency.
            if (cx.Prof != null)
                r.Prof = "đi hình " + swp.ElapsedMilliseconds + " ms, " + r.Layers.Values.Sum(l => l.Items.Count)
                    + " hình, " + r.Layers.Values.Sum(l => l.Texts.Count) + " chữ; chậm nhất: "
                    + string.Join(", ", cx.Prof.OrderByDescending(kv => kv.Value[0]).Take(8).Select(
                        kv => kv.Key + " " + kv.Value[0] * 1000 / Stopwatch.Frequency + " ms / " + kv.Value[1]));
            // A manual unit skips both the label vote and the span check, and leaves UnitNote
            // empty.
            if (o.Unit > 0)
            {   // đơn vị đặt tay — bỏ qua INSUNITS và đối chiếu nhãn
                Evaluate(r, o, o.Unit);
                r.Unit = o.Unit;
                r.UnitName = "đặt tay: " + UName(o.Unit);
                return r;
            }

            // Candidates are the declared unit followed by mm, cm and m, without duplicates. A
            // millimetre drawing gives 0.001, 0.01, 1; a feet drawing gives 0.3048, 0.001, 0.01,
            // 1.
            var cand = new List<double> { metric };
            foreach (double c in new[] { 0.001, 0.01, 1 }) if (!cand.Contains(c)) cand.Add(c);
            double best = metric;
            // nans holds the number of matched labels under the declared unit, and bestScore the
            // highest count over all candidates. The strict > in the loop keeps the earlier
            // candidate on a tie, and the declared unit is tried first.
            int bestScore = -1, nlabel = 0, nans = 0;
            // The unit vote runs only when at least one text on some layer parses as a quantity
            // label.
            bool any = r.Layers.Values.Any(l => l.Texts.Any(t => ParseLabel(t.S) != null));
            swp.Restart();
            if (any)
                foreach (double u in cand)
                {
                    // Each pass recomputes layer totals and label results in place, so r holds the
                    // state of the candidate last tried until the final Evaluate below.
                    Evaluate(r, o, u);
                    int score = r.LabelOk;
                    nlabel = r.Labels.Count;
                    if (u == metric) nans = score;
                    if (score > bestScore) { bestScore = score; best = u; }
                }
            // Chỉ đổi đơn vị theo nhãn khi bằng chứng rõ: ít nhất 3 nhãn, ít nhất nửa
            // số nhãn, và hơn gấp đôi số nhãn khớp ở đơn vị khai báo.
            bool suspect = any && best != metric && bestScore >= 3 && bestScore >= 0.5 * nlabel
                && bestScore > 2 * nans;
            // Without convincing evidence the declared unit stays. Example: declared mm, 10
            // labels, 6 matching at m and 2 at mm; 6 ≥ 3, 6 ≥ 5 and 6 > 4, so metres are used.
            // With 4 matching at mm instead, 6 > 8 fails and mm is kept.
            if (any && !suspect) { best = metric; bestScore = nans; }
            string note = null;
            // The span check runs only when labels neither overturned the unit nor confirmed it
            // with at least 3 matches that are also at least half of all labels. A drawing without
            // labels always reaches it.
            if (!suspect && !(nans >= 3 && nans >= 0.5 * nlabel))
            {
                // Đơn vị khai báo không hợp lý với kích thước bản vẽ thì bỏ, dùng
                // đơn vị đoán theo phạm vi hình.
                var master = r.Layers.Values.SelectMany(l => l.Items).ToList();
                // Every item of every layer, block points and legend lines included, contributes
                // its box centre to the span.
                if (master.Count > 0)
                {
                    double span = RobustSpan(master);
                    // Example: declared metres with a span of 40000 units means 40 km, which is
                    // out of range; the first fitting candidate is mm, giving 40 m.
                    double guess = GuessUnit(span, metric);
                    if (guess != metric)
                    {
                        note = "INSUNITS = " + uname + " nhưng phạm vi hình " + Math.Round(span).ToString("#,##0", CI)
                            + " đơn vị (= " + (span * metric).ToString("#,##0", CI) + " m) không hợp lý → coi là "
                            + UName(guess) + " — KIỂM bằng một kích thước đã biết";
                        best = guess;
                    }
                }
            }
            // Final pass with the chosen unit, so the layer totals and labels left in r agree with
            // r.Unit.
            Evaluate(r, o, best);
            r.Unit = best;
            r.UnitName = UName(best);
            // The pass count is the number of candidate passes plus this final one, or only the
            // final one when no label existed.
            if (cx.Prof != null)
                r.Prof += "; khớp nhãn (" + (any ? cand.Count + 1 : 1) + " lượt) " + swp.ElapsedMilliseconds
                    + " ms, " + r.Labels.Count + " nhãn";
            // Only one note is kept: a span-based change wins, then a label-based change, then a
            // plain warning that the header declared no unit.
            if (note != null) r.UnitNote = note;
            else if (best != metric)
                r.UnitNote = "INSUNITS = " + uname + " nhưng nhãn khớp nhiều nhất khi coi đơn vị bản vẽ là " + UName(best) + " (" + bestScore + " / " + nlabel + " nhãn) → dùng " + UName(best);
            else if (uname.StartsWith("không", StringComparison.Ordinal))
                r.UnitNote = "bản vẽ không khai đơn vị → coi là mm" + (any ? " (" + bestScore + " / " + nlabel + " nhãn khớp)" : " — KIỂM bằng một kích thước đã biết");
            return r;
        }

        /// <summary>Phạm vi của tâm các hình, bỏ 1 % mỗi đầu — RIÊNG từng trục —
        /// để vài bản sao nằm lệch hẳn không làm phạm vi phình ra.</summary>
        public static double RobustSpan(List<Item> its)
        {
            // Box centres are sorted separately on each axis, so the trimmed x range and y range
            // may end at different items.
            var xs = its.Select(i => (i.X0 + i.X1) / 2).OrderBy(v => v).ToList();
            var ys = its.Select(i => (i.Y0 + i.Y1) / 2).OrderBy(v => v).ToList();
            // With n = 250, lo = 2 and hi = 247, which drops two centres at each end; below 100
            // items nothing is dropped. The list must not be empty, which Run checks before
            // calling.
            int n = xs.Count, lo = (int)(n * 0.01), hi = Math.Max(lo, n - 1 - (int)(n * 0.01));
            // Returns the larger of the two trimmed ranges, in drawing units.
            return Math.Max(xs[hi] - xs[lo], ys[hi] - ys[lo]);
        }

        /// <summary>Đơn vị phù hợp với một khoảng rộng trong bản vẽ (đơn vị bản vẽ).
        /// Giữ đơn vị khai báo nếu cỡ thật 0,5–3000 m; không thì thử mm, cm, m
        /// cho cỡ 5–3000 m. Chỉ gọi khi nhãn không đủ làm bằng chứng đơn vị.</summary>
        public static double GuessUnit(double span, double u0)
        {
            // inch/feet khai sai thường gặp: nếu coi mm cho cỡ hợp lý thì dùng mm.
            if ((u0 == 0.0254 || u0 == 0.3048) && span * 0.001 >= 5 && span * 0.001 <= 3000) return 0.001;
            // Example: declared inches with a span of 20000 units is already sent to mm by the
            // line above (20 m), before this check could accept it as 508 m.
            double phys = span * u0; // cỡ bản vẽ thật theo đơn vị khai báo, m
            if (phys >= 0.5 && phys <= 3000) return u0;
            // mm, cm and m are tried in that order with a narrower 5–3000 m window; the first that
            // fits wins, and if none fits the declared unit is kept.
            foreach (double c in new[] { 0.001, 0.01, 1 })
            {
                double s = span * c;
                if (s >= 5 && s <= 3000) return c;
            }
            return u0;
        }

        /// <summary>
        /// Recomputes everything that depends on the unit factor u from the raw items, then
        /// rebuilds and matches every label. It can be called repeatedly on the same Result because
        /// Finalize resets the per-item flags and Labels is cleared.
        /// </summary>
        static void Evaluate(Result r, Opt o, double u)
        {
            string pf = Environment.GetEnvironmentVariable("KLOP_PROF_FILE");
            var sw = Stopwatch.StartNew();
            // Debug lines are written only when KLOP_PROF_FILE is set, and only for steps slower
            // than 500 ms; write errors are ignored.
            Action<string> dbg = m => { if (pf != null) try { File.AppendAllText(pf, Environment.NewLine + "[" + sw.ElapsedMilliseconds + " ms] " + m); } catch { } };
            // All layers are finalised before any label is matched, because a label may be
            // reassigned to another layer whose totals must already be in metres.
            foreach (Layer l in r.Layers.Values)
            {
                long e0 = sw.ElapsedMilliseconds;
                Finalize(l, u);
                if (sw.ElapsedMilliseconds - e0 > 500) dbg("Finalize " + l.Name + " (" + l.Items.Count + " hình, " + l.Texts.Count + " chữ) " + (sw.ElapsedMilliseconds - e0) + " ms");
            }
            dbg("u=" + u + " Finalize xong");
            // Labels are rebuilt from scratch on each pass, one per text that ParseLabel accepts,
            // taking that text's position and height.
            r.Labels.Clear();
            foreach (Layer l in r.Layers.Values)
                foreach (Txt t in l.Texts)
                {
                    Label lab = ParseLabel(t.S);
                    if (lab == null) continue;
                    lab.Own = l.Name;
                    lab.X = t.X;
                    lab.Y = t.Y;
                    lab.H = t.H;
                    r.Labels.Add(lab);
                }
            // Layers already clustered in this pass, so Cluster runs at most once per layer
            // however many labels point at it.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Spatial index of all items for NearestGeoLayer. It is built lazily by the first
            // label that needs it and reused for the rest of this pass.
            Grid<LI> near = null;
            // Cache theo lớp cho lượt đơn vị này.
            var cache = new Dictionary<Layer, LayerCache>();
            foreach (Label lab in r.Labels)
            {
                // A label starts on the layer its text sits on; only a layer with no items at all
                // counts as a text-only layer.
                Layer g = r.Layers[lab.Own];
                if (!g.HasGeo)
                {
                    // Nhãn đặt trên lớp chữ riêng thì gán vào lớp có nét gần nhất
                    // TRONG 30 CHIỀU CAO CHỮ — xa hơn thì coi như không có hình.
                    Layer n = NearestGeoLayer(r, lab, Math.Max(lab.H * 30, 2 / u), ref near, 2 / u);
                    // The search radius is 30 text heights, but at least 2 m, converted to drawing
                    // units by dividing by u; with u = 0.001 and 250-unit text it is 7500 units.
                    // If no other layer lies within reach, the label stays on its own layer and
                    // becomes NoGeo below.
                    if (n != null) { g = n; lab.How = "nhãn trên lớp chữ " + lab.Own + ", gán theo nét gần nhất; "; }
                }
                lab.Target = g.Name;
                // Broken labels still get a Target, so the report can name a layer, but they are
                // not measured.
                if (lab.Broken) { lab.Hint = "nhãn hỏng (không đọc được số)"; continue; }
                if (!g.HasGeo) { lab.NoGeo = true; lab.Hint = "không có hình học tương ứng — chưa kiểm được"; continue; }
                long e3 = sw.ElapsedMilliseconds;
                // GapM is in metres, so dividing by u gives drawing units: 6 m at u = 0.001 is
                // 6000 units.
                if (done.Add(g.Name)) Cluster(g, o.GapM / u);
                Match(lab, g, u, cache);
                if (sw.ElapsedMilliseconds - e3 > 500) dbg("nhãn \"" + lab.Text + "\" lớp " + g.Name + " (" + g.Items.Count + " hình) " + (sw.ElapsedMilliseconds - e3) + " ms");
            }
            dbg("u=" + u + " khớp " + r.Labels.Count + " nhãn xong");
        }

        #endregion

        #region Lớp

        /// <summary>
        /// Rebuilds a layer's totals in metres from its raw items for unit u. The per-item flags
        /// are cleared first because MarkLegend, and later Cluster, set them again for the current
        /// unit.
        /// </summary>
        static void Finalize(Layer l, double u)
        {
            foreach (Item i in l.Items) { i.Legend = false; i.Cluster = -1; }
            MarkLegend(l, u);
            // The totals Walk accumulated in drawing units are discarded here and recomputed, so
            // every total after Evaluate is in metres.
            l.Open = l.Closed = l.LineLen = l.PolyLen = l.Area = l.HatchArea = l.Legend = l.BadArea = 0;
            l.NClosed = l.NHatch = l.NBlock = l.NLegend = l.NBad = 0;
            l.Shapes.Clear();
            foreach (Item i in l.Items)
            {
                // Lengths scale by u and areas by u². A closed 2000 × 3000 unit rectangle at u =
                // 0.001 gives 10 m of perimeter and 6 m² of area.
                double len = i.Len * u, area = i.Area * u * u;
                // The order of the tests decides where an item counts: blocks, then broken
                // hatches, then hatches, then legend lines, then closed or open curves. Each item
                // lands in exactly one group.
                if (i.IsBlock) { l.NBlock++; continue; }    // điểm chèn, không diện tích
                if (i.BadHatch) { l.BadArea += area; l.NBad++; continue; }
                if (i.IsHatch) { l.HatchArea += area; l.NHatch++; continue; }
                if (i.Legend) { l.Legend += len; l.NLegend++; continue; }  // ngoài mọi tổng khối lượng
                if (i.Closed)
                {
                    l.Closed += len;
                    l.Area += area;
                    l.NClosed++;
                    if (i.IsPoly) l.PolyLen += len;
                    // Shapes are rebuilt here as well, since the Shape values Walk stored were in
                    // drawing units.
                    l.Shapes.Add(new Shape { Area = area, Per = len, X = (i.X0 + i.X1) / 2, Y = (i.Y0 + i.Y1) / 2, H = i.H });
                }
                else
                {
                    l.Open += len;
                    if (i.IsLine) l.LineLen += len;
                    if (i.IsPoly) l.PolyLen += len;
                }
            }
        }

        /// <summary>
        /// Example: a line on layer 0 inside a block inserted on layer WALL is measured on WALL. A
        /// nested insert on layer 0 inside that block also resolves to WALL and passes WALL down,
        /// so its own layer-0 content stays on WALL too.
        /// </summary>
        static string EffLayer(Entity e, string parent, bool inBlock)
        {
            // Lớp "0" trong block ảo kế thừa lớp của bản chèn (chuẩn AutoCAD).
            // Lớp trực tiếp ngoài block giữ nguyên, kể cả "0".
            string ly = e.Layer != null ? e.Layer.Name : "0";
            // A null layer reference counts as '0'.
            return inBlock && ly == "0" ? parent : ly;
        }

        /// <summary>Affine OCS: pháp tuyến Z âm thì lật trục x.</summary>
        static M2 Ocs(XYZ n) { return n.Z < 0 ? M2.Scale(-1, 1) : M2.I; }

        /// <summary>
        /// Measures one entity under transform m, which maps entity coordinates to root
        /// coordinates, and recurses into block inserts. parent is the effective layer of the
        /// enclosing insert and depth the nesting level. Any exception is counted in Errors and
        /// only that entity is skipped.
        /// </summary>
        static void Walk(Ctx cx, Entity e, M2 m, string parent, bool inBlock, int depth)
        {
            // An invisible entity is skipped together with all the block content it would bring
            // in.
            if (e == null || e.IsInvisible) return;
            string eLayer = EffLayer(e, parent, inBlock);
            try
            {
                // An insert is recorded as a point item and counted on its own layer. Then its
                // attributes are walked, and, unless blocks are disabled or it is an external
                // reference, its block content as well.
                if (e is Insert ins)
                {
                    var blk = ins.Block;
                    if (blk == null) return;
                    bool xref = XrefCache.IsXref(blk);
                    if (xref) cx.R.Xrefs++;
                    if (cx.Prof != null)
                    {
                        long[] pb;
                        if (!cx.Prof.TryGetValue("BLOCK " + blk.Name, out pb)) cx.Prof["BLOCK " + blk.Name] = pb = new long[2];
                        pb[1]++;
                    }
                    // The filter decides only whether the insert itself is counted. Its attributes
                    // and block content are walked either way, so an entity on a wanted layer is
                    // still found inside a block inserted on an unwanted layer.
                    if (cx.Want(eLayer))
                    {
                        var L = cx.L(eLayer);
                        L.N++;
                        Bump(L.Types, "INSERT");
                        L.NBlock++;
                        cx.R.Entities++;
                        string name = DynName(ins);
                        string key = eLayer + "\u0001" + name;
                        Blk b;
                        if (!cx.R.Blocks.TryGetValue(key, out b)) cx.R.Blocks[key] = b = new Blk { Layer = eLayer, Name = name };
                        // An array insert counts once per cell, and row or column counts of 0 are
                        // taken as 1; a 3 × 4 array adds 12.
                        int bn = Math.Max(1, (int)ins.RowCount) * Math.Max(1, (int)ins.ColumnCount);
                        b.N += bn;
                        foreach (AttributeEntity att in ins.Attributes)
                        {
                            string s = SizeOf(att.Value);
                            // Size tallies use the same multiplier, so a '900X1800' attribute on
                            // that array adds 12 to that size.
                            if (s != null) { int c; b.Sizes.TryGetValue(s, out c); b.Sizes[s] = c + bn; }
                        }
                        XYZ p = ins.InsertPoint;
                        double x, y;
                        m.Map(p.X, p.Y, out x, out y);
                        L.Items.Add(new Item { X0 = x, Y0 = y, X1 = x, Y1 = y, IsBlock = true });
                    }
                    // Attributes use the insert's transform, its effective layer as parent and the
                    // same inBlock flag as the insert.
                    foreach (AttributeEntity a in ins.Attributes)
                        Walk(cx, a, m, eLayer, inBlock, depth);
                    if (!cx.O.Blocks || xref) return;
                    // The insert itself has already been counted above; only its content is
                    // skipped past the depth limit.
                    if (depth >= cx.O.Depth) { cx.R.Deep++; return; }
                    // Phá block ảo: bỏ BasePoint, co giãn, dời theo hàng/cột, xoay, dời chèn —
                    // áp lên tọa độ bản vẽ cha.
                    XYZ bp = blk.BlockEntity != null ? blk.BlockEntity.BasePoint : XYZ.Zero;
                    int rows = Math.Max(1, (int)ins.RowCount);
                    int cols = Math.Max(1, (int)ins.ColumnCount);
                    // Each array cell is expanded as its own copy of the block content.
                    for (int row = 0; row < rows; row++)
                        for (int col = 0; col < cols; col++)
                        {
                            // Steps apply in the order written: shift the block base point to the
                            // origin, scale, offset to this array cell, rotate, move to the
                            // insertion point, mirror for a negative extrusion normal, then apply
                            // the parent transform. The cell offset comes after scaling and before
                            // rotation, so spacing runs along the insert's rotated axes.
                            M2 cm = M2.Move(-bp.X, -bp.Y)
                                .Then(M2.Scale(ins.XScale, ins.YScale))
                                .Then(M2.Move(col * ins.ColumnSpacing, row * ins.RowSpacing))
                                .Then(M2.Rot(ins.Rotation))
                                .Then(M2.Move(ins.InsertPoint.X, ins.InsertPoint.Y))
                                .Then(Ocs(ins.Normal))
                                .Then(m);
                            // A NaN or infinite factor, for example from a broken scale, skips
                            // this copy and counts an error instead of adding to the totals.
                            if (!cm.Finite) { cx.R.Errors++; continue; }
                            foreach (Entity be in blk.Entities)
                            {
                                // Định nghĩa thuộc tính — không phải hình
                                if (be is AttributeDefinition) continue;
                                Walk(cx, be, cm, eLayer, true, depth + 1);
                            }
                        }
                    return;
                }

                // The layer filter applies here, after insert handling, to every entity that is
                // not an insert.
                if (!cx.Want(eLayer)) return;
                long t0 = cx.Prof != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                // Description read by the timer thread for the .cur file: type, hex handle, layer
                // and the running entity count.
                if (cx.Prof != null) cx.Cur = (e.ObjectName ?? e.GetType().Name) + " " + e.Handle.ToString("X") + " lớp " + eLayer + " (đối tượng thứ " + cx.R.Entities + ")";
                try
                {
                Layer l = cx.L(eLayer);
                cx.R.Entities++;
                l.N++;
                Bump(l.Types, e.ObjectName ?? e.GetType().Name);

                // |det| scales areas and its square root scales lengths; under a uniform scale of
                // 2, det is 4 and lin is 2. Under a 2 × 1 scale lin is about 1.414, only an
                // average stretch, and such entities are counted in NonUniform.
                double scale = Math.Abs(m.Det);
                double lin = Math.Sqrt(scale);
                if (!m.Similar) cx.R.NonUniform++;
                double nh = cx.U;
                switch (e)
                {
                    case TextEntity t:
                        XYZ tp = t.InsertPoint;
                        // The text point is given in the entity's OCS, so the mirror for its
                        // normal is applied before the parent transform.
                        M2 tm = Ocs(t.Normal).Then(m);
                        double tx, ty;
                        tm.Map(tp.X, tp.Y, out tx, out ty);
                        // Only the decoded text is kept; the byte output is discarded.
                        string ts = CadScene.TextValue(t.Value ?? "", out byte[] _);
                        l.Texts.Add(new Txt { S = ts, X = tx, Y = ty, H = t.Height * lin });
                        break;
                    case MText mt:
                        XYZ mp = mt.InsertPoint;
                        double mx, my;
                        m.Map(mp.X, mp.Y, out mx, out my);
                        l.Texts.Add(new Txt { S = CadScene.MTextPlain(mt), X = mx, Y = my, H = mt.Height * lin });
                        break;
                    case Hatch h:
                        int pathCount = h.Paths.Count;
                        int openPaths = h.Paths.Count(p => (p.Flags & BoundaryPathFlags.NotClosed) != 0);
                        // Example: 50 boundaries with 12 open gives 12 ≥ 10 and 12 ≥ 10, so the
                        // hatch is marked broken. 200 boundaries with 15 open is not, since 15 <
                        // 40. Above 5000 boundaries a hatch is always broken, and its area is not
                        // computed at all.
                        bool bad = pathCount > 5000 || (openPaths >= 10 && openPaths >= 0.2 * pathCount); // nén hỏng: biên là nét hở rải rác
                        double ha = pathCount > 5000 ? 0 : ScriptCmds.HatchArea(h, out _);
                        // If the area cannot be computed, the hatch is dropped entirely, with no
                        // item and no count.
                        if (double.IsNaN(ha)) break;
                        Item hi = BoxItem(e, m);
                        // The area is scaled by |det| of the transform, so a hatch in a block
                        // inserted at scale 2 counts four times its local area.
                        hi.Area = ha * scale * nh * nh;
                        hi.IsHatch = true;
                        hi.BadHatch = bad;
                        hi.H = e.Handle;
                        // These running totals are in drawing units and Finalize replaces them.
                        // BadPaths and BadOpen are kept for the broken-hatch note in the report.
                        if (bad) { l.NBad++; l.BadPaths += pathCount; l.BadOpen += openPaths; l.BadArea += hi.Area; }
                        else { l.HatchArea += hi.Area; l.NHatch++; }
                        l.Items.Add(hi);
                        break;
                    case Region reg:
                        // rm is the region's perimeter, scaled like any other length.
                        double ra = ScriptCmds.AreaOf(reg, out double rm, out _);
                        if (double.IsNaN(ra)) break;
                        AddClosed(l, e, m, ra * scale * nh * nh, rm * lin * nh, false);
                        break;
                    case Solid sd:   // góc thứ 3 và 4 đảo thứ tự
                        // Corners are taken in the order 1, 2, 4, 3 so they run around the
                        // outline, and the shoelace sum over them is twice the signed area. For a
                        // unit square the sum is ±2, giving area 1 and perimeter 4.
                        var c4 = new[] { sd.FirstCorner, sd.SecondCorner, sd.FourthCorner, sd.ThirdCorner };
                        double sa = 0, sp2 = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            XYZ q = c4[i];
                            XYZ w = c4[(i + 1) % 4];
                            sa += q.X * w.Y - w.X * q.Y;
                            sp2 += Math.Sqrt((w.X - q.X) * (w.X - q.X) + (w.Y - q.Y) * (w.Y - q.Y));
                        }
                        AddClosed(l, e, m, Math.Abs(sa) / 2 * scale * nh * nh, sp2 * lin * nh, false);
                        break;
                    default:
                        if (e is Line || e is LwPolyline || e is Polyline2D || e is Polyline3D
                            || e is Arc || e is Circle || e is Spline || e is Ellipse)
                        {
                            double len = ScriptCmds.CurveLength(e);
                            if (double.IsNaN(len)) break;
                            len *= lin * nh;
                            // Endpoint tolerance for treating a light polyline as closed: 5 mm
                            // converted to drawing units with the header unit, then divided by lin
                            // to express it in the entity's own coordinates. At mm units with no
                            // scaling it is 5 units; inside a block scaled by 10 it is 0.5 local
                            // units.
                            bool closed = IsClosed(e, 0.005 / UnitOf(cx.Doc, out _) / lin);
                            bool poly = e is LwPolyline || e is Polyline2D || e is Polyline3D;
                            if (closed)
                            {
                                // If the enclosed area cannot be computed, a closed curve falls
                                // through and is recorded as an open length instead.
                                double ar = ClosedArea(e);
                                if (!double.IsNaN(ar))
                                {
                                    AddClosed(l, e, m, ar * scale * nh * nh, len, poly);
                                    break;
                                }
                            }
                            // Open curves keep no handle; their length goes to Open and, depending
                            // on type, to LineLen or PolyLen.
                            Item li = BoxItem(e, m);
                            li.Len = len;
                            li.IsLine = e is Line;
                            li.IsPoly = poly;
                            l.Items.Add(li);
                            l.Open += len;
                            if (li.IsLine) l.LineLen += len;
                            if (li.IsPoly) l.PolyLen += len;
                        }
                        break;
                }
                }
                finally
                {
                    // Runs even when measuring throws, so slow entities and failing entities both
                    // appear in the timing table.
                    if (cx.Prof != null)
                    {
                        string kd = e.ObjectName ?? e.GetType().Name;
                        long[] pr;
                        if (!cx.Prof.TryGetValue(kd, out pr)) cx.Prof[kd] = pr = new long[2];
                        pr[0] += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                        pr[1]++;
                        long now = System.Diagnostics.Stopwatch.GetTimestamp();
                        string dump = Environment.GetEnvironmentVariable("KLOP_PROF_FILE");
                        // The profile file is rewritten at most once every two seconds of
                        // Stopwatch time, listing the eight most expensive types and the twelve
                        // most inserted blocks.
                        if (dump != null && now - cx.LastDump > System.Diagnostics.Stopwatch.Frequency * 2)
                        {
                            cx.LastDump = now;
                            try { File.WriteAllText(dump, cx.R.Entities + " đối tượng; " + string.Join(", ", cx.Prof.OrderByDescending(kv => kv.Value[0]).Take(8).Select(kv => kv.Key + " " + kv.Value[0] * 1000 / System.Diagnostics.Stopwatch.Frequency + " ms / " + kv.Value[1])) + Environment.NewLine + "block chèn nhiều nhất: " + string.Join(", ", cx.Prof.Where(kv => kv.Key.StartsWith("BLOCK ", StringComparison.Ordinal)).OrderByDescending(kv => kv.Value[1]).Take(12).Select(kv => kv.Key.Substring(6) + " × " + kv.Value[1]))); } catch { }
                        }
                    }
                }
            }
            catch { cx.R.Errors++; }
        }

        /// <summary>
        /// Records a closed shape whose area and perimeter the caller has already scaled. It
        /// updates the running totals and Shapes, which Finalize later rebuilds in metres.
        /// </summary>
        static void AddClosed(Layer L, Entity e, M2 m, double area, double per, bool poly)
        {
            Item i = BoxItem(e, m);
            i.Area = area;
            i.Len = per;
            i.Closed = true;
            i.IsPoly = poly;
            i.H = e.Handle;
            L.Items.Add(i);
            L.Area += area;
            L.Closed += per;
            L.NClosed++;
            if (poly) L.PolyLen += per;
            L.Shapes.Add(new Shape { Area = area, Per = per, X = (i.X0 + i.X1) / 2, Y = (i.Y0 + i.Y1) / 2, H = e.Handle });
        }

        /// <summary>
        /// Decides closure by type: arcs never, circles always, and splines, full ellipses and
        /// polylines by their own flags. A light polyline not flagged closed still counts as closed
        /// when it has at least 4 vertices and its first and last points are closer than tol.
        /// </summary>
        static bool IsClosed(Entity e, double tol)
        {
            switch (e)
            {
                case Arc _: return false;
                case Circle _: return true;
                case LwPolyline lw:
                    if (lw.IsClosed) return true;
                    if (lw.Vertices.Count < 4) return false;
                    var p0 = lw.Vertices[0].Location;
                    var p1 = lw.Vertices[lw.Vertices.Count - 1].Location;
                    return Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y)) < tol;
                case Polyline2D pl2: return pl2.IsClosed;
                case Polyline3D pl3: return pl3.IsClosed;
                case Spline s: return s.IsClosed;
                case Ellipse el: return el.IsFullEllipse;
                default: return false;
            }
        }

        /// <summary>
        /// Area enclosed by a closed curve, in its local units. A light polyline closed only by
        /// coincident ends goes through its segment list, since its flag does not mark it closed. A
        /// 3D polyline uses the shoelace formula on X and Y only; everything else goes to
        /// ScriptCmds.ClosedArea. NaN means the area is unknown.
        /// </summary>
        static double ClosedArea(Entity e)
        {
            switch (e)
            {
                case LwPolyline lw when !lw.IsClosed:
                    bool conv;
                    var segs = Curves.Of(e, out conv);
                    // Fewer than two segments cannot enclose an area.
                    if (segs == null || segs.Count < 2) return double.NaN;
                    return Math.Abs(RegionOps.SignedArea(segs));
                case Polyline3D p3:
                    var vs = p3.Vertices.ToList();
                    if (vs.Count < 3) return double.NaN;
                    double sum = 0;
                    for (int i = 0; i < vs.Count; i++)
                    {
                        var p = vs[i].Location;
                        var q = vs[(i + 1) % vs.Count].Location;
                        sum += p.X * q.Y - q.X * p.Y;
                    }
                    return Math.Abs(sum) / 2;
                default: return ScriptCmds.ClosedArea(e);
            }
        }

        /// <summary>
        /// Axis-aligned box of an entity in root coordinates. Local points are mapped through m one
        /// by one and the extremes kept, so a rotated rectangle gets the box of all its mapped
        /// corners.
        /// </summary>
        static Item BoxItem(Entity e, M2 m)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            Action<double, double> bump = (x, y) =>
            {
                double u, v;
                m.Map(x, y, out u, out v);
                if (u < x0) x0 = u; if (u > x1) x1 = u;
                if (v < y0) y0 = v; if (v > y1) y1 = v;
            };
            bool conv;
            // Hatches, regions and solids skip the segment breakdown and use their corners or a
            // general box below.
            var segs = (e is Hatch || e is Region || e is Solid) ? null : Curves.Of(e, out conv);
            if (segs != null && segs.Count > 0)
            {
                foreach (Seg s in segs)
                {
                    bump(s.X0, s.Y0); bump(s.X1, s.Y1);
                    if (s.IsArc)      // cung: lấy khung bao cả vòng tròn
                    {
                        // All four corners of the circle's box are mapped because under rotation
                        // any of them can become an extreme; the result can be larger than the arc
                        // itself.
                        bump(s.Cx - s.R, s.Cy - s.R); bump(s.Cx + s.R, s.Cy + s.R);
                        bump(s.Cx - s.R, s.Cy + s.R); bump(s.Cx + s.R, s.Cy - s.R);
                    }
                }
            }
            else if (e is Solid sd)
            {
                bump(sd.FirstCorner.X, sd.FirstCorner.Y); bump(sd.SecondCorner.X, sd.SecondCorner.Y);
                bump(sd.ThirdCorner.X, sd.ThirdCorner.Y); bump(sd.FourthCorner.X, sd.FourthCorner.Y);
            }
            else
            {
                double[] r = KtModel.Box(e);
                // Fallback chain: the model box if there is one, then the library's bounding box,
                // and if that throws, the local origin, so every entity still gets a box.
                if (r != null) { bump(r[0], r[1]); bump(r[2], r[1]); bump(r[0], r[3]); bump(r[2], r[3]); }
                else
                    try
                    {
                        BoundingBox b = e.GetBoundingBox();
                        bump(b.Min.X, b.Min.Y); bump(b.Max.X, b.Max.Y); bump(b.Min.X, b.Max.Y); bump(b.Max.X, b.Min.Y);
                    }
                    catch { bump(0, 0); }
            }
            return new Item { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };
        }

        #endregion

        /// <summary>
        /// Increments a counter in the dictionary, starting from 0 for a new key.
        /// </summary>
        static void Bump(Dictionary<string, int> d, string k)
        {
            int c; d.TryGetValue(k, out c); d[k] = c + 1;
        }

        /// <summary>
        /// Prefers the definition name returned by DynBlock.Definition, then the insert's own block
        /// name, then an empty string; exceptions from the lookup are ignored.
        /// </summary>
        static string DynName(Insert i)
        {
            try { var d = DynBlock.Definition(i); if (d != null) return d.Name; } catch { }
            return i.Block != null ? i.Block.Name : "";
        }

        /// <summary>"900X1800" → "900X1800"; "900x1800" và "900 × 1800" cũng vậy.
        /// Không phải kích thước → null.</summary>
        public static string SizeOf(string v)
        {
            // A null value is matched as empty and returns null. '900 × 1800' becomes '900X1800',
            // while '9x18' returns null because each side needs 2 to 5 digits.
            Match m = SizeRx.Match(v ?? "");
            return m.Success ? m.Groups[1].Value + "X" + m.Groups[2].Value : null;
        }

        #region Nhãn

        /// <summary>
        /// Đánh dấu NÉT MẪU CHÚ GIẢI — nếu không thì nét mẫu bên cạnh chữ chú giải
        /// cộng vào chiều dài của chính lớp đó.
        ///
        /// LINE nằm ngang, sát một chữ CỦA LỚP ĐÓ (≤ 5 lần cao chữ, tối thiểu 0,3 m)
        /// và không liền kề hình khác của lớp (≥ 3 lần cao chữ, tối thiểu 0,2 m) —
        /// đánh dấu. Lớp không có nhãn khối lượng thì không đánh dấu gì.
        /// </summary>
        static void MarkLegend(Layer l, double u)
        {
            // Layers without texts, or whose texts include no quantity label, get no legend
            // marking, so all their lines count normally.
            if (l.Texts.Count == 0) return;
            // Không có nhãn khối lượng nào thì không có gì bị đếm, đánh dấu làm gì.
            if (l.Texts.Where(t => ParseLabel(t.S) != null).ToList().Count == 0)
                return;
            // Ngưỡng "đứng sát chữ": 5 lần cao chữ, tối thiểu 0,3 m.
            double maxH = l.Texts.Max(t => Math.Max(5 * t.H, 0.3 / u));
            // Texts are indexed by insertion point, with a cell as large as the biggest reach, so
            // one Near call per line finds every text that could qualify.
            var txt = new Grid<Txt>(Math.Max(maxH, 1e-9));
            foreach (Txt t in l.Texts) txt.Add(t, t.X, t.Y, t.X, t.Y);

            // cand collects horizontal LINE items that stand near some text; maxPh keeps the
            // tallest such text, for the isolation radius.
            var cand = new List<Item>();
            double maxPh = 0;
            foreach (Item i in l.Items)
            {
                // Only LINE items whose box height is at most 1 mm in drawing units, with a floor
                // of 1e-6, count as horizontal; at u = 0.001 that is 1 unit.
                if (!i.IsLine || Math.Abs(i.Y1 - i.Y0) > Math.Max(1e-6, 1 / (u * 1000))) continue;
                double best = -1;
                foreach (Txt t in txt.Near(i.X0 - maxH, i.Y0 - maxH, i.X1 + maxH, i.Y1 + maxH))
                {
                    // Distance from the text's insertion point to the line's box is compared with
                    // that text's own reach of 5 heights, with a 0.3 m floor. best keeps the
                    // tallest qualifying text.
                    if (BoxDist(i.X0, i.Y0, i.X1, i.Y1, t.X, t.Y) <= Math.Max(5 * t.H, 0.3 / u)) best = Math.Max(best, t.H);
                }
                if (best < 0) continue;
                cand.Add(i);
                maxPh = Math.Max(maxPh, best);
            }
            if (cand.Count == 0) return;

            // The isolation radius uses the tallest text found near any candidate; at u = 0.001
            // with 250-unit text it is max(750, 200) = 750 units.
            double halo = Math.Max(3 * maxPh, 0.2 / u); // 3 lần cao chữ, tối thiểu 0,2 m
            var geo = new Grid<Item>(halo);
            // All items of the layer are indexed, candidates included, so two candidate lines
            // standing next to each other both count as not isolated.
            foreach (Item i in l.Items) geo.Add(i, i.X0, i.Y0, i.X1, i.Y1);
            // Hàng xóm chỉ tính trong lớp đang xử lý.
            foreach (Item i in cand)
            {
                bool reach = false;
                foreach (Item h in geo.Near(i.X0 - halo, i.Y0 - halo, i.X1 + halo, i.Y1 + halo))
                    if (!ReferenceEquals(h, i) && BoxGap(h, i) < halo) { reach = true; break; }
                if (!reach) i.Legend = true;
            }
        }

        /// <summary>
        /// Đọc nhãn: L= (chiều dài m), S= (diện tích m²), V= / KL= (thể tích m³),
        /// SL= / SO LUONG= / SỐ LƯỢNG= (số lượng). Số giữ NGUYÊN DẠNG GÕ trên nhãn.
        /// Chữ còn sót "#" hoặc không có số → Broken.
        /// </summary>
        public static Label ParseLabel(string s)
        {
            // Newlines become spaces, so a two-line label still fits the single-line pattern.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Replace('\n', ' ').Trim();
            Match m = LabRx.Match(s);
            if (!m.Success) return null;
            string tag = m.Groups[1].Value.ToUpperInvariant().Replace(" ", "");
            string val = m.Groups[2].Value.Trim();
            // Tag to kind: L is length, S is area, V or KL is volume, and every other tag (SL, SO
            // LUONG, SỐ LƯỢNG, S.L) is a count.
            string kind = tag == "L" ? "L" : tag == "S" ? "S" : tag == "V" || tag == "KL" ? "V" : "N";
            var lab = new Label { Text = s, Kind = kind };
            Match nm = NumRx.Match(val);
            // Example: 'KL = ####' and 'L =' come back as Broken labels, while 'S = see note'
            // returns null and is not treated as a label at all.
            if (!nm.Success)
            {
                if (val.Contains("#") || val == "") lab.Broken = true; // nhãn gãy "KL = ####"
                else return null; // không phải nhãn khối lượng, bỏ qua
                return lab;
            }
            // Trailing separators are removed, so 'L = 12.' keeps '12'.
            lab.Value = nm.Value.TrimEnd('.', ',');
            // The remainder after the number is lower-cased. 'L = 12,5 m' leaves 'm', so HasUnit
            // is true; 'L = 4500' leaves nothing, and Match uses the missing unit for its
            // bar-length hint.
            string rest = val.Substring(nm.Length).Trim().ToLowerInvariant();
            lab.HasUnit = rest.StartsWith("m") || rest.StartsWith("cái") || rest.StartsWith("cai") || rest.StartsWith("ck") || rest.StartsWith("bộ") || rest.StartsWith("cây");
            return lab;
        }

        /// <summary>Các cách đọc số viết tay. Khi cả hai dấu cùng xuất hiện thì dấu
        /// cuối là phân cách thập phân, dấu trước là phân cách nghìn.</summary>
        public static List<double> Readings(string v)
        {
            var outs = new List<double>();
            if (string.IsNullOrEmpty(v)) return outs;
            // Each successful parse is added only once, so equal readings from different
            // interpretations do not repeat.
            Action<string> add = t => { double d; if (double.TryParse(t, NumberStyles.Float, CI, out d) && !outs.Contains(d)) outs.Add(d); };
            int nc = v.Count(ch => ch == ','), nd = v.Count(ch => ch == '.');
            // With both marks present, the last one is the decimal: '1.234,5' and '1,234.5' both
            // give 1234.5.
            if (nc > 0 && nd > 0)
            {
                if (v.LastIndexOf(',') > v.LastIndexOf('.')) add(v.Replace(".", "").Replace(',', '.'));
                else add(v.Replace(",", ""));
                return outs;
            }
            char sep = nc > 0 ? ',' : nd > 0 ? '.' : ' ';
            // No separator: the string is parsed as it is, so '250' gives 250.
            if (sep == ' ') { add(v); return outs; }
            // The same mark appearing more than once can only separate thousands: '1.234.567'
            // gives 1234567.
            if (nc + nd > 1) { add(v.Replace(sep.ToString(), "")); return outs; }
            // Một dấu, đúng ba chữ số sau dấu: thử cả hai cách đọc, ví dụ "15.000".
            int after = v.Length - v.IndexOf(sep) - 1;
            // A single mark is first read as a decimal point. '12,5' gives 12.5 only, while
            // '15.000' gives 15 and, because three digits follow the mark, also 15000. Match keeps
            // whichever reading lies closer to a measured value.
            add(v.Replace(sep, '.'));
            if (after == 3) add(v.Replace(sep.ToString(), ""));
            return outs;
        }

        #endregion

        #region So khớp

        /// <summary>
        /// Lớp khác có hình gần nhãn nhất trong bán kính rad — dùng khi nhãn ghi
        /// trên lớp chữ riêng.
        /// </summary>
        static Layer NearestGeoLayer(Result r, Label lab, double rad, ref Grid<LI> grid, double cell)
        {
            // The grid holds every item of every layer with geometry. It is built once per
            // Evaluate pass, since the caller keeps the reference and starts each pass with null.
            if (grid == null)
            {
                grid = new Grid<LI>(cell);
                foreach (Layer l in r.Layers.Values)
                    if (l.HasGeo)
                        foreach (Item i in l.Items) grid.Add(new LI { L = l, I = i }, i.X0, i.Y0, i.X1, i.Y1);
            }
            // bd starts at the radius, so only items strictly closer than rad can win, and items
            // on the label's own layer are ignored.
            Layer best = null;
            double bd = rad;
            foreach (LI li in grid.Near(lab.X - rad, lab.Y - rad, lab.X + rad, lab.Y + rad))
                if (!li.L.Name.Equals(lab.Own, StringComparison.OrdinalIgnoreCase))
                {
                    // Distance from the label point to the item's box, 0 when the point lies
                    // inside it.
                    double d = BoxDist(li.I.X0, li.I.Y0, li.I.X1, li.I.Y1, lab.X, lab.Y);
                    if (d < bd) { bd = d; best = li.L; }
                }
            return best;
        }

        /// <summary>Khoảng cách giữa hai khung bao.</summary>
        static double BoxGap(Item a, Item b)
        {
            // Per-axis gap between the boxes, 0 on any axis where they overlap, so overlapping
            // boxes give 0.
            double dx = Math.Max(0, Math.Max(a.X0 - b.X1, b.X0 - a.X1));
            double dy = Math.Max(0, Math.Max(a.Y0 - b.Y1, b.Y0 - a.Y1));
            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Distance from a point to a box, 0 when inside; point (13, 4) and box (0, 0)–(10, 10)
        /// give 3.
        /// </summary>
        static double BoxDist(double x0, double y0, double x1, double y1, double x, double y)
        {
            double dx = x < x0 ? x0 - x : x > x1 ? x - x1 : 0;
            double dy = y < y0 ? y0 - y : y > y1 ? y - y1 : 0;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Nối hình trong một lớp thành các cụm theo khung bao. Hai mặt bằng
        /// cách một khoảng trống là hai cụm, không được cộng.</summary>
        static void Cluster(Layer l, double gap)
        {
            // Legend lines and broken hatches keep Cluster = −1 from Finalize and are left out of
            // every cluster.
            var its = l.Items.Where(i => !i.Legend && !i.BadHatch).ToList();   // nét mẫu & hatch hỏng không nối cụm
            int n = its.Count;
            if (n == 0) return;
            // Union-find parents; find halves the path as it climbs, so repeated lookups stay
            // short.
            int[] par = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            find = i => { while (par[i] != i) { par[i] = par[par[i]]; i = par[i]; } return i; };
            double cell = Math.Max(gap, 1e-9);
            var seen = new Dictionary<long, int>();
            for (int i = 0; i < n; i++)
            {
                Item it = its[i];
                // Each box is grown by gap/2 on every side and mapped to grid cells of size gap,
                // and items whose grown boxes touch a common cell are joined. Boxes closer than
                // gap on both axes always overlap after growing and are joined. Boxes up to about
                // twice the gap apart can also share a cell.
                long cx0 = (long)Math.Floor((it.X0 - gap / 2) / cell), cx1 = (long)Math.Floor((it.X1 + gap / 2) / cell);
                long cy0 = (long)Math.Floor((it.Y0 - gap / 2) / cell), cy1 = (long)Math.Floor((it.Y1 + gap / 2) / cell);
                // A box covering more than 4000 cells registers only its first cell, which bounds
                // the work for very large shapes.
                if ((cx1 - cx0 + 1) * (cy1 - cy0 + 1) > 4000) { cx1 = cx0; cy1 = cy0; } // hình quá lớn so với ô: chỉ lấy ô đầu
                for (long cx = cx0; cx <= cx1; cx++)
                    for (long cy = cy0; cy <= cy1; cy++)
                    {
                        // Combines the two cell indices into one key. The first item seen in a
                        // cell is stored there, and every later item in that cell is joined to it.
                        long key = cx * 1000003L + cy;
                        int j;
                        if (seen.TryGetValue(key, out j)) { int ri = find(i), rj = find(j); if (ri != rj) par[ri] = rj; }
                        else seen[key] = i;
                    }
            }
            var id = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                int c;
                // Roots are renumbered 0, 1, 2… in order of first appearance, giving compact
                // indices for the Clu array.
                if (!id.TryGetValue(r, out c)) id[r] = c = id.Count;
                its[i].Cluster = c;
            }
        }

        /// <summary>
        /// Totals of one cluster: box in drawing units, lengths in metres, areas in square metres,
        /// and counts.
        /// </summary>
        sealed class Clu
        {
            public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;
            public double Open, Closed, Line, Poly, Area, Hatch;
            public int N, NClosed, NBlock;
        }
        /// <summary>Tổng hợp từng cụm trong một lớp — gọi MỘT LẦN mỗi lớp, không phải
        /// mỗi nhãn.</summary>
        static Clu[] Clusters(Layer l, double u)
        {
            // The cluster count is the highest index plus one. With no clustered item,
            // DefaultIfEmpty gives −1 and the array is empty.
            int c = l.Items.Where(i => i.Cluster >= 0).Select(i => i.Cluster).DefaultIfEmpty(-1).Max() + 1;
            var cl = new Clu[c];
            for (int i = 0; i < c; i++) cl[i] = new Clu { X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue };
            foreach (Item i in l.Items)
            {
                if (i.Cluster < 0) continue;    // nét mẫu chú giải: không cộng vào đâu hết
                Clu k = cl[i.Cluster];
                if (i.X0 < k.X0) k.X0 = i.X0;
                if (i.Y0 < k.Y0) k.Y0 = i.Y0;
                if (i.X1 > k.X1) k.X1 = i.X1;
                if (i.Y1 > k.Y1) k.Y1 = i.Y1;
                k.N++;
                // Blocks add to the count and the box but not to lengths or areas.
                if (i.IsBlock) { k.NBlock++; continue; }
                double len = i.Len * u, area = i.Area * u * u;
                if (i.IsHatch) { if (!i.BadHatch) k.Hatch += area; continue; }
                if (i.Closed) { k.Closed += len; k.Area += area; k.NClosed++; if (i.IsPoly) k.Poly += len; }
                else { k.Open += len; if (i.IsLine) k.Line += len; if (i.IsPoly) k.Poly += len; }
            }
            return cl;
        }

        /// <summary>
        /// Per-layer data for one Evaluate pass: cluster totals, the 200 largest closed shapes, and
        /// the number of items that are not legend lines.
        /// </summary>
        sealed class LayerCache
        {
            public Clu[] Cl;
            public List<Shape> Top;
            public int NGeo;
        }
        /// <summary>
        /// Builds candidate measurements for the label's kind from whole-layer and nearest-cluster
        /// totals. It then picks the candidate closest to any reading of the label's number and
        /// sets Ok when the difference is within tolerance. The cache lives for one Evaluate pass,
        /// because cluster totals depend on u.
        /// </summary>
        static void Match(Label lab, Layer l, double u, Dictionary<Layer, LayerCache> cache)
        {
            LayerCache cached;
            if (!cache.TryGetValue(l, out cached))
            {
                cached = new LayerCache { Cl = Clusters(l, u) };
                // Only the 200 largest shapes become single-shape candidates, which bounds the
                // work on layers with thousands of closed outlines.
                cached.Top = l.Shapes.OrderByDescending(x => x.Area).Take(200).ToList();
                cached.NGeo = l.Items.Count(i => !i.Legend);
                cache[l] = cached;
            }
            Clu[] cl = cached.Cl;
            var cand = new List<KeyValuePair<double, string>>();
            // Zero, negative and NaN totals are not offered, so a layer with no closed shapes
            // gives nothing for the closed-only candidates.
            Action<double, string> add = (v, w) => { if (!double.IsNaN(v) && v > 0) cand.Add(new KeyValuePair<double, string>(v, w)); };
            int nearest = -1; double nd = double.MaxValue;
            // The nearest cluster is the one whose box lies closest to the label point; a label
            // inside a cluster's box has distance 0.
            for (int i = 0; i < cl.Length; i++)
            {
                double d = BoxDist(cl[i].X0, cl[i].Y0, cl[i].X1, cl[i].Y1, lab.X, lab.Y);
                if (d < nd) { nd = d; nearest = i; }
            }
            // Cluster candidates are added only when the layer has more than one cluster, because
            // with one cluster they equal the whole-layer totals.
            string near = cl.Length > 1 && nearest >= 0 ? "cụm gần nhãn (" + cl[nearest].N + " / " + cached.NGeo + " đối tượng; lớp có " + cl.Length + " cụm)" : null;
            if (lab.Kind == "L")
            {
                add(l.LenAll, "cả lớp (đường hở + chu vi đường kín)");
                add(l.Open, "chỉ đường hở");
                add(l.Closed, "chỉ chu vi đường kín");
                add(l.PolyLen, "chỉ đa tuyến");
                add(l.LineLen, "chỉ LINE");
                // Legend lengths are added back as one extra candidate, for drawings whose sample
                // line was meant to be counted.
                add(l.LenAll + l.Legend, "cả lớp, kể cả nét mẫu chú giải");
                if (near != null)
                {
                    Clu k = cl[nearest];
                    add(k.Open + k.Closed, near);
                    add(k.Open, near + ", chỉ đường hở");
                    add(k.Poly, near + ", chỉ đa tuyến");
                }
            }
            else if (lab.Kind == "S")
            {
                add(l.Area, "cả lớp (hình kín)");
                add(l.HatchArea, "hatch của lớp");
                add(l.Area + l.HatchArea, "hình kín + hatch");
                var top = cached.Top;
                for (int i = 0; i < top.Count; i++)
                    add(top[i].Area, "một hình kín (lớn thứ " + (i + 1) + ")");
                // All-but-one candidates need at least two shapes; with one shape the difference
                // is 0 and would be dropped anyway.
                if (l.Shapes.Count > 1)
                    for (int i = 0; i < top.Count; i++)
                        add(l.Area - top[i].Area, "cả lớp trừ hình lớn thứ " + (i + 1));
                if (near != null)
                {
                    Clu k = cl[nearest];
                    add(k.Area, near);
                    add(k.Hatch, near + ", hatch");
                }
            }
            else if (lab.Kind == "N")
            {
                // Counts are compared as numbers, and the 0.5 tolerance below requires an exact
                // integer match.
                add(l.NBlock, "số block trên lớp");
                add(l.NClosed, "số hình kín");
                add(cached.NGeo, "số đối tượng hình");
                add(l.NHatch, "số hatch");
                if (near != null) { Clu k = cl[nearest]; add(k.NBlock, near + ", số block"); add(k.NClosed, near + ", số hình kín"); }
            }
            else
            {
                // Volume labels cannot be checked from plan geometry, so they are marked NoGeo
                // without reading the number.
                lab.Hint = "nhãn thể tích — không có chiều cao để đo lại";
                lab.NoGeo = true;
                return;
            }
            var reads = Readings(lab.Value);
            // A value that yields no reading is reclassified as broken here.
            if (reads.Count == 0) { lab.Broken = true; lab.Hint = "nhãn hỏng"; return; }
            double best = double.MaxValue;
            string how = lab.How;
            string via = null;
            // Every reading is tried against every candidate, and the pair with the smallest
            // absolute difference wins; on a tie the earlier pair is kept. Example: '15.000'
            // against a candidate of 15.02 picks the reading 15, with a difference of 0.02.
            foreach (double r in reads)
                foreach (KeyValuePair<double, string> kv in cand)
                {
                    double dd = Math.Abs(kv.Key - r);
                    if (dd < best) { best = dd; lab.Val = r; lab.Meas = kv.Key; via = kv.Value; }
                }
            // The chosen reading is named only when the label allowed more than one.
            if (via != null) lab.How = how + via + (reads.Count > 1 ? " (số trên nhãn đọc là " + lab.Val.ToString("0.###", CI) + ")" : "");
            // Val still NaN means no candidate existed; the first reading is shown and the label
            // counts as not checkable.
            if (double.IsNaN(lab.Val)) { lab.Val = reads[0]; lab.NoGeo = true; lab.Hint = "lớp không có loại hình tương ứng"; return; }
            // Số lượng PHẢI khớp tuyệt đối.
            double tol = lab.Kind == "N" ? 0.5 : Math.Max(0.02, 0.0005 * Math.Abs(lab.Val));
            // For lengths and areas the tolerance is 0.05 % of the label value, with a 0.02 floor:
            // a label of 125.4 allows 0.0627, and a label of 10 allows 0.02. Counts allow 0.5, so
            // only the exact integer passes.
            lab.Ok = best <= tol;
            if (!lab.Ok)
            {
                // Whole-layer total for the label's kind, used to spot repeated copies; for counts
                // it is the block count.
                double tot = lab.Kind == "L" ? l.LenAll : lab.Kind == "S" ? l.Area + l.HatchArea : l.NBlock;
                // Example: label 50 and a layer total of 150.9 give a ratio of 3.018, within 1 %
                // of 3, so the hint suggests three copies of the plan.
                for (int k = 2; k <= 6; k++)
                    if (lab.Val > 0 && Math.Abs(tot / lab.Val - k) <= 0.01 * k)
                    {
                        lab.Hint = "tổng cả lớp ≈ " + k + " × nhãn — có thể có " + k + " bản sao mặt bằng / căn";
                        break;
                    }
                // Without a copy hint, the hint gives the signed difference and its percentage of
                // the label value.
                if (lab.Hint == "") lab.Hint = "lệch " + (lab.Meas - lab.Val).ToString("0.###", CI) + " (" + ((lab.Meas - lab.Val) / lab.Val * 100).ToString("0.##", CI) + " %)";
                // Số nguyên lớn (≥ 100) không ghi đơn vị thường là chiều dài thanh /
                // kích thước (mm), không phải nhãn khối lượng.
                if (!lab.HasUnit && lab.Val >= 100 && Math.Abs(lab.Val - Math.Round(lab.Val)) < 1e-9)
                    lab.Hint = "không ghi đơn vị, số nguyên lớn — có thể là chiều dài thanh thép / kích thước (mm), không phải nhãn khối lượng; " + lab.Hint;
            }
        }

        #endregion

        #region Lưới

        /// <summary>
        /// Pairs an item with its layer, so a grid hit in NearestGeoLayer can return the layer.
        /// </summary>
        sealed class LI
        {
            public Layer L;
            public Item I;
        }

        /// <summary>Lưới ô vuông để tìm nhanh đối tượng gần một khung. Đối tượng phủ
        /// quá nhiều ô thì để riêng và luôn trả về.</summary>
        sealed class Grid<T> where T : class
        {
            readonly double cs;
            readonly Dictionary<long, List<T>> cells = new Dictionary<long, List<T>>();
            readonly List<T> big = new List<T>();
            public Grid(double cellSize) { cs = cellSize; }
            /// <summary>
            /// Combines the two cell indices into one dictionary key.
            /// </summary>
            static long K(long x, long y) { return x * 2000003L + y; }
            public void Add(T v, double x0, double y0, double x1, double y1)
            {
                long ax = (long)Math.Floor(x0 / cs), bx = (long)Math.Floor(x1 / cs);
                long ay = (long)Math.Floor(y0 / cs), by = (long)Math.Floor(y1 / cs);
                // Items spanning more than 400 cells go to the big list instead of being copied
                // into every cell.
                if ((bx - ax + 1) * (by - ay + 1) > 400) { big.Add(v); return; }
                for (long x = ax; x <= bx; x++)
                    for (long y = ay; y <= by; y++)
                    {
                        List<T> list;
                        if (!cells.TryGetValue(K(x, y), out list)) cells[K(x, y)] = list = new List<T>();
                        list.Add(v);
                    }
            }
            /// <summary>
            /// Lazy query that yields every big item first, then the items from cells overlapping
            /// the box, each item once. The results are only candidates; callers still check exact
            /// distances.
            /// </summary>
            public IEnumerable<T> Near(double x0, double y0, double x1, double y1)
            {
                var seen = new HashSet<T>();
                foreach (T v in big) if (seen.Add(v)) yield return v;
                long ax = (long)Math.Floor(x0 / cs), bx = (long)Math.Floor(x1 / cs);
                long ay = (long)Math.Floor(y0 / cs), by = (long)Math.Floor(y1 / cs);
                // A query box covering more than 40000 cells scans all stored lists instead of
                // walking mostly empty cells.
                if ((bx - ax + 1) * (by - ay + 1) > 40000)
                {
                    foreach (List<T> list in cells.Values)
                        foreach (T v in list) if (seen.Add(v)) yield return v;
                }
                else
                {
                    for (long x = ax; x <= bx; x++)
                        for (long y = ay; y <= by; y++)
                        {
                            List<T> list;
                            if (cells.TryGetValue(K(x, y), out list))
                                foreach (T v in list) if (seen.Add(v)) yield return v;
                        }
                }
            }
        }

        #endregion

        #region Báo cáo

        /// <summary>
        /// Thousands separators and up to three decimals in invariant format; 12345.6789 prints as
        /// '12,345.679'.
        /// </summary>
        static string N3(double v) { return v.ToString("#,##0.###", CI); }
        /// <summary>
        /// Plain-text report: a header with the unit and warnings, one fixed-width row per layer,
        /// then every label that did not match.
        /// </summary>
        public static string Text(Result r, int maxLayers = 60)
        {
            var sb = new StringBuilder();
            sb.AppendLine("KHỐI LƯỢNG THEO LỚP — đơn vị bản vẽ: " + r.UnitName + "; " + r.Entities + " đối tượng đã đo, " + r.Layers.Count + " lớp");
            if (r.UnitNote != "") sb.AppendLine("  " + r.UnitNote);
            if (r.Prof != "") sb.AppendLine("  [đo thời gian] " + r.Prof);
            if (r.NonUniform > 0) sb.AppendLine("  " + r.NonUniform + " đối tượng trong block tỉ lệ không đều — đo gần đúng");
            if (r.Xrefs > 0) sb.AppendLine("  " + r.Xrefs + " bản chèn XREF — nội dung tham chiếu KHÔNG đo");
            if (r.Deep > 0) sb.AppendLine("  " + r.Deep + " block lồng sâu hơn giới hạn — không đo bên trong");
            sb.AppendLine(string.Format("{0,-34} {1,7} {2,12} {3,12} {4,12} {5,6}  {6}",
                "Lớp", "Số ĐT", "Dài (m)", "S kín (m²)", "Hatch (m²)", "Block", "Ghi chú"));
            // Layers are ranked by a sum of metres, square metres and block count, which is only a
            // rough size order; just the first maxLayers are printed.
            var order = r.Layers.Values.OrderByDescending(x => x.LenAll + x.Area + x.HatchArea + x.NBlock).Take(maxLayers);
            foreach (Layer l in order)
                sb.AppendLine(string.Format("{0,-34} {1,7} {2,12} {3,12} {4,12} {5,6}  {6}",
                    Cut(l.Name, 34), l.N, N3(l.LenAll), N3(l.Area), N3(l.HatchArea), l.NBlock, Flags(l)));
            if (r.Labels.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("ĐỐI CHIẾU NHÃN: " + r.LabelOk + " khớp / " + r.LabelBad + " lệch hoặc chưa kiểm được");
                // Only failed labels are listed, under the layer they were compared with, or else
                // the layer they sit on.
                foreach (Label l in r.Labels.Where(x => !x.Ok))
                    sb.AppendLine("  " + Cut(l.Target ?? l.Own, 30) + "  \"" + Cut(l.Text, 30) + "\"  đo lại " + (double.IsNaN(l.Meas) ? "—" : N3(l.Meas)) + "  " + l.Hint);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shortens to n characters, including the trailing ellipsis; null prints as empty.
        /// </summary>
        static string Cut(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }
        /// <summary>
        /// Joins the layer's state and exclusions into one comma-separated note, used by both the
        /// text report and the by-layer sheet.
        /// </summary>
        static string Flags(Layer l)
        {
            var f = new List<string>();
            if (l.Off) f.Add("tắt");
            if (l.Frozen) f.Add("đóng băng");
            if (l.NoPlot) f.Add("không in");
            if (l.Locked) f.Add("khóa");
            if (l.Missing) f.Add("lớp XREF / không có trong bảng lớp");
            if (l.NLegend > 0) f.Add(l.NLegend + " nét mẫu chú giải không cộng (" + N3(l.Legend) + " m)");
            if (l.NBad > 0) f.Add(l.NBad + " HATCH HỎNG không cộng (" + l.BadPaths.ToString("#,##0", CI) + " biên, "
                + l.BadOpen.ToString("#,##0", CI) + " biên hở" + (l.BadArea > 0 ? "; nếu tính " + N3(l.BadArea) + " m²" : "")
                + ") — dựng lại hatch hoặc đo theo biên phòng");
            return string.Join(", ", f);
        }

        /// <summary>Bốn trang bảng tính cho TorvoLia: theo lớp, đối chiếu nhãn,
        /// block, ghi chú.</summary>
        public static TorvoLia.XSheet[] Sheets(Result r, string title)
        {
            // Shared heading with the drawing name, the unit and unit note, and the current local
            // time formatted day/month/year.
            string head = "Bản vẽ: " + title + " — đơn vị " + r.UnitName + (r.UnitNote != "" ? " (" + r.UnitNote + ")" : "")
                        + " — xuất lúc " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", CI);
            // Each sheet starts with a blank merged row, a merged heading row, an empty row and a
            // column-title row, and the data rows follow.
            var byLayer = new TorvoLia.XSheet { Name = "Theo lớp", Cols = new[] { 6, 36, 9, 13, 13, 12, 12, 13, 8, 13, 8, 8, 34, 40.0 }, Freeze = 4 };
            // The value returned by Add is used as the row number in the merge range written next.
            int layerTop = byLayer.Add(new[] { TorvoLia.Xlsx.V("", 6) });
            byLayer.Merges.Add("A" + layerTop + ":N" + layerTop);
            int layerHead = byLayer.Add(new[] { TorvoLia.Xlsx.V(head, 13) });
            byLayer.Merges.Add("A" + layerHead + ":N" + layerHead);
            byLayer.Add(Array.Empty<TorvoLia.XC>());
            byLayer.Add(new[] { "STT", "Lớp", "Số đối tượng", "Dài đường hở (m)", "Chu vi đường kín (m)",
                "Trong đó LINE (m)", "Trong đó đa tuyến (m)", "Diện tích hình kín (m²)", "Số hình kín",
                "Diện tích hatch (m²)", "Số hatch", "Số block", "Loại đối tượng", "Ghi chú" }.Select(v => TorvoLia.Xlsx.V(v, 2)).ToArray());
            int stt = 0;
            // Layers are sorted by name here, not by size as in the text report.
            foreach (Layer l in r.Layers.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                byLayer.Add(new[] {
                    TorvoLia.Xlsx.V(++stt, 5), TorvoLia.Xlsx.V(l.Name, 1), TorvoLia.Xlsx.V(l.N, 5),
                    TorvoLia.Xlsx.V(Math.Round(l.Open, 3), 3), TorvoLia.Xlsx.V(Math.Round(l.Closed, 3), 3),
                    TorvoLia.Xlsx.V(Math.Round(l.LineLen, 3), 3), TorvoLia.Xlsx.V(Math.Round(l.PolyLen, 3), 3),
                    TorvoLia.Xlsx.V(Math.Round(l.Area, 3), 3), TorvoLia.Xlsx.V(l.NClosed, 5),
                    TorvoLia.Xlsx.V(Math.Round(l.HatchArea, 3), 3), TorvoLia.Xlsx.V(l.NHatch, 5),
                    TorvoLia.Xlsx.V(l.NBlock, 5),
                    TorvoLia.Xlsx.V(string.Join(", ", l.Types.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value)), 1),
                    TorvoLia.Xlsx.V(Flags(l), 1) });

            var labs = new TorvoLia.XSheet { Name = "Đối chiếu nhãn", Cols = new[] { 6, 32, 30, 8, 13, 13, 12, 9, 10, 46, 40.0, 22 }, Freeze = 4 };
            int labTop = labs.Add(new[] { TorvoLia.Xlsx.V("", 6) });
            labs.Merges.Add("A" + labTop + ":L" + labTop);
            int labHead = labs.Add(new[] { TorvoLia.Xlsx.V(head + " — " + r.LabelOk + " khớp / " + r.LabelBad + " lệch hoặc chưa kiểm được", 13) });
            labs.Merges.Add("A" + labHead + ":L" + labHead);
            labs.Add(Array.Empty<TorvoLia.XC>());
            labs.Add(new[] { "STT", "Lớp", "Nhãn (chữ gốc)", "Loại", "Số trên nhãn", "Số đo lại", "Chênh", "%",
                "Kết luận", "Cách khớp", "Ghi chú", "Vị trí nhãn (x, y)" }.Select(v => TorvoLia.Xlsx.V(v, 2)).ToArray());
            stt = 0;
            // false sorts before true, so failed labels come first, then they are ordered by layer
            // name.
            foreach (Label l in r.Labels.OrderBy(x => x.Ok).ThenBy(x => x.Target ?? x.Own, StringComparer.OrdinalIgnoreCase))
            {
                // The measured and difference cells are filled only when both numbers exist; the
                // percentage also needs a non-zero label value.
                bool has = !double.IsNaN(l.Meas) && !double.IsNaN(l.Val);
                // Verdict precedence: matched, then broken, then not checkable, then mismatched.
                string verdict = l.Ok ? "KHỚP" : l.Broken ? "NHÃN HỎNG" : l.NoGeo ? "CHƯA KIỂM ĐƯỢC" : "LỆCH";
                // Failed rows use different style numbers from matched rows.
                int cs = l.Ok ? 1 : 16;
                int cn = l.Ok ? 3 : 17;
                string unit = l.Kind == "L" ? "m" : l.Kind == "S" ? "m²" : l.Kind == "V" ? "m³" : "cái";
                labs.Add(new[] {
                    TorvoLia.Xlsx.V(++stt, 5), TorvoLia.Xlsx.V(l.Target ?? l.Own, cs), TorvoLia.Xlsx.V(l.Text, cs), TorvoLia.Xlsx.V(unit, cs),
                    double.IsNaN(l.Val) ? TorvoLia.Xlsx.V("", cs) : TorvoLia.Xlsx.V(l.Val, cn),
                    has ? TorvoLia.Xlsx.V(Math.Round(l.Meas, 3), cn) : TorvoLia.Xlsx.V("", cs),
                    has ? TorvoLia.Xlsx.V(Math.Round(l.Meas - l.Val, 3), cn) : TorvoLia.Xlsx.V("", cs),
                    has && l.Val != 0 ? TorvoLia.Xlsx.V(Math.Round((l.Meas - l.Val) / l.Val * 100, 2), cn) : TorvoLia.Xlsx.V("", cs),
                    TorvoLia.Xlsx.V(verdict, cs),
                    TorvoLia.Xlsx.V(l.How, cs), TorvoLia.Xlsx.V(l.Hint, cs),
                    TorvoLia.Xlsx.V(Math.Round(l.X, 0).ToString(CI) + ", " + Math.Round(l.Y, 0).ToString(CI), cs) });
            }

            var blocks = new TorvoLia.XSheet { Name = "Block", Cols = new[] { 6, 32, 40, 10, 60.0 }, Freeze = 4 };
            int blkTop = blocks.Add(new[] { TorvoLia.Xlsx.V("", 6) });
            blocks.Merges.Add("A" + blkTop + ":E" + blkTop);
            int blkHead = blocks.Add(new[] { TorvoLia.Xlsx.V(head, 13) });
            blocks.Merges.Add("A" + blkHead + ":E" + blkHead);
            blocks.Add(Array.Empty<TorvoLia.XC>());
            blocks.Add(new[] { "STT", "Lớp", "Tên block (định nghĩa)", "Số lượng",
                "Kích thước trên thẻ (rộng X cao × số)" }.Select(v => TorvoLia.Xlsx.V(v, 2)).ToArray());
            stt = 0;
            // One row per layer-and-block pair, with sizes listed as 'size × count' in ordinal
            // order.
            foreach (Blk b in r.Blocks.Values.OrderBy(x => x.Layer, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                blocks.Add(new[] { TorvoLia.Xlsx.V(++stt, 5), TorvoLia.Xlsx.V(b.Layer, 1), TorvoLia.Xlsx.V(b.Name, 1), TorvoLia.Xlsx.V(b.N, 5),
                    TorvoLia.Xlsx.V(string.Join("; ", b.Sizes.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + " × " + kv.Value)), 1) });

            var notes = new TorvoLia.XSheet { Name = "Ghi chú", Cols = new[] { 120.0 } };
            // Fixed explanatory notes, one per row; the first row, which starts with 'CÁCH', gets
            // a different style.
            foreach (string s in new[] {
                "CÁCH ĐO (lệnh KLLOP của Lorlefen)",
                "• Đo trên hình học của bản vẽ; block được phá ảo tới " + 8 + " cấp (lật gương, tỉ lệ, góc, MINSERT); lớp \"0\" trong block lấy lớp của bản chèn như AutoCAD. Bản vẽ không bị sửa.",
                "• Dài đường hở: LINE, cung, đa tuyến hở, spline, elip hở. Đường kín (đa tuyến kín hoặc đầu trùng cuối < 5 mm, tròn, elip đủ, spline kín) tính chu vi + diện tích. Hình lồng nhau KHÔNG tự trừ nhau.",
                "• Hatch tính diện tích riêng (đã trừ đảo). REGION, SOLID 2D tính như hình kín.",
                "• Nét mẫu chú giải: LINE nằm ngang đứng sát nhãn / chữ của chính lớp đó (cách chữ ≤ 5 lần cao chữ) và đứng riêng (cách hình khác của lớp ≥ 3 lần cao chữ) — không cộng vào chiều dài, ghi ở cột Ghi chú.",
                "• Lớp tắt / đóng băng / không in VẪN được đo (ghi ở cột Ghi chú) — loại bỏ nếu không thuộc phạm vi. Nội dung XREF không đo.",
                "• Nhãn khối lượng: L = (m), S = (m²), SL / SO LUONG / SỐ LƯỢNG (cái). Số có một dấu phân cách và đúng 3 chữ số sau dấu được thử cả hai cách đọc.",
                "  So với: cả lớp, chỉ đường hở / kín / LINE / đa tuyến, từng hình kín, cả lớp trừ một hình, hatch, cụm hình gần nhãn (cụm tách khi cách nhau > 6 m). Dung sai max(0,02; 0,05 %).",
                "• Lệch mà tổng cả lớp ≈ k × nhãn: thường do có k bản sao mặt bằng / căn trong cùng bản vẽ — xem cụm, hỏi người lập.",
                "• Chiều dài nét đo chưa phải khối lượng: còn nhân chiều cao, trừ cửa / cột / dầm theo bản vẽ (xem skill QS, doc-ban-ve mục 4b)." })
                notes.Add(new[] { TorvoLia.Xlsx.V(s, s.StartsWith("CÁCH") ? 6 : 1) });

            // Sheet order: by layer, label check, blocks, notes.
            return new[] { byLayer, labs, blocks, notes };
        }
        #endregion
    }
}
