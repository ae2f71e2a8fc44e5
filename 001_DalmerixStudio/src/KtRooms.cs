using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    /// <summary>Phòng: nhãn = khối MText (CODE/TÊN/SÀN/TẦNG/DT, tham số bố cục) + tạo biên + cập nhật diện tích.</summary>
    public static class KtRooms
    {
        /// <summary>
        /// Extended-data application name on a room label; its values are read back by position in
        /// Update: boundary handle first, then code, name, floor, level as strings, then precision
        /// as a short.
        /// </summary>
        public const string RoomApp = "KT_ROOM";
        /// <summary>
        /// Separate extended-data application holding only the layout flag string, so the flags can
        /// be read without disturbing the room record.
        /// </summary>
        public const string FlagApp = "VNM_ROOM";
        public const string BoundLayer = "KT-BIEN-PHONG";
        /// <summary>
        /// Five-character fallback layout used when a label's stored flags are missing or not 5 or
        /// 6 long; with no sixth character the name is not uppercased.
        /// </summary>
        public const string Flags0 = "11110";
        /// <summary>
        /// The two tables are parallel: the character at index i of VnLo maps to index i of VnUp,
        /// so they must keep the same length and order.
        /// </summary>
        const string VnLo = "àáảãạăằắẳẵặâầấẩẫậèéẻẽẹêềếểễệìíỉĩịòóỏõọôồốổỗộơờớởỡợùúủũụưừứửữựỳýỷỹỵđ", VnUp = "ÀÁẢÃẠĂẰẮẲẴẶÂẦẤẨẪẬÈÉẺẼẸÊỀẾỂỄỆÌÍỈĨỊÒÓỎÕỌÔỒỐỔỖỘƠỜỚỞỠỢÙÚỦŨỤƯỪỨỬỮỰỲÝỶỸỴĐ";
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        static readonly HashSet<string> WallLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "KT-TUONG", "KT-HATCH", "KT-COT", "KT-VUA", "KT-NGAN-PHONG" };

        /// <summary>
        /// Escapes backslash and braces so user text cannot be read as MText formatting codes; null
        /// becomes an empty string.
        /// </summary>
        static string Esc(string s) { var b = new System.Text.StringBuilder(); foreach (char c in s ?? "") { if (c == '\\' || c == '{' || c == '}') b.Append('\\'); b.Append(c); } return b.ToString(); }

        /// <summary>Viết số diện tích: làm tròn theo số thập phân (giới hạn 0..8), giữ đủ số chữ số thập phân.</summary>
        public static string Rtos(double v, int prec)
        {
            // Precision is clamped to 0..8 before being used both for rounding and as the "F"
            // format width, so a negative or huge value cannot throw.
            int p = Math.Max(0, Math.Min(8, prec));
            // Rounds half away from zero, then formats with exactly p decimals in invariant
            // culture; e.g. v=12.345, p=2 gives "12.35", and p=0 gives "12".
            return Math.Round(v, p, MidpointRounding.AwayFromZero).ToString("F" + p, IC);
        }

        /// <summary>VIẾT HOA theo bảng chữ tiếng Việt (chữ có dấu tra bảng, chữ a-z thường đổi trực tiếp).</summary>
        public static string VnUpper(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var b = new System.Text.StringBuilder(s.Length);
            // Accented letters use the table lookup; plain a-z shift by 32 to A-Z; any other
            // character is copied unchanged.
            foreach (char c in s) { int i = VnLo.IndexOf(c); b.Append(i >= 0 ? VnUp[i] : (c >= 'a' && c <= 'z' ? (char)(c - 32) : c)); }
            return b.ToString();
        }

        /// <summary>Nội dung nhãn: dòng mã - tên, diện tích, sàn, tầng (theo cờ bật/tắt).</summary>
        public static string Text(string code, string name, string floor, string level,
            double? area, int prec, string flags)
        {
            var P = new List<string>();
            // A flag string shorter than the index counts as off, so a 5-character string leaves
            // index 5 (uppercase name) off.
            Func<int, bool> On = i => flags.Length > i && flags[i] == '1';
            if (On(5)) name = VnUpper(name);   // 0/1: viết hoa tên phòng
            // Dòng 1 = CODE - NAME khi có đủ cả hai; thiếu một phần thì chỉ ghi phần còn lại.
            if (On(0) && On(1) && code != "" && name != "") P.Add(Esc(code) + " - " + Esc(name));
            else if (On(0) && code != "") P.Add(Esc(code));
            else if (On(1) && name != "") P.Add(Esc(name));
            // The area line is built raw, not escaped, because it deliberately contains the MText
            // unicode escape for the superscript two.
            if (area != null && On(2)) P.Add("(S=" + Rtos(area.Value, prec) + "M\\U+00B2)");
            if (On(3) && floor != "") P.Add(Esc(floor));
            if (On(4) && level != "") P.Add(Esc(level));
            // Lines are joined with the MText paragraph break; if every part is off or empty the
            // result is an empty string.
            return string.Join("\\P", P);
        }

        // ---------- Tự tạo biên ----------
        /// <summary>Gom đoạn biên từ các lớp tường/cột (LwPolyline/Region/Circle/Line/Arc) và footprint cửa.</summary>
        private static List<Seg> WallSegs(ACadSharp.CadDocument doc, double px, double py)
        {
            var segs = new List<Seg>();
            foreach (Entity e in doc.Entities)
            {
                if (e.Layer == null || !WallLayers.Contains(e.Layer.Name)) continue;
                // Only these entity kinds on the listed wall layers contribute segments; anything
                // else on those layers is ignored.
                if (e is LwPolyline || e is Region || e is Circle || e is Line || e is Arc) HatchBoundary.Collect(e, segs);
            }
            // Cửa (KT_OPENING): thêm đủ 4 cạnh footprint để lấp kín ô mở trên tường.
            foreach (Insert ins in doc.Entities.OfType<Insert>())
            {
                // Only inserts carrying the opening data are treated as doors; an insert whose
                // footprint cannot be computed is skipped.
                if (!Kx.Has(ins, "KT_OPENING")) continue;
                string err; double[] f = KtEdit.Footprint(ins, 0, out err);
                if (f == null) continue;
                // The footprint array holds four corners as x,y pairs; the index q wraps the last
                // corner back to the first so the rectangle is closed.
                for (int k = 0; k < 4; k++) { int q = (k + 1) % 4; segs.Add(Seg.Line(f[2 * k], f[2 * k + 1], f[2 * q], f[2 * q + 1])); }
            }
            return segs;
        }

        public static HatchBoundary.Result Boundary(ACadSharp.CadDocument doc, double px, double py, out string err)
        {
            var segs = WallSegs(doc, px, py);
            if (segs.Count == 0) { err = "Không có tường KT trong Model để dò biên phòng."; return null; }
            // The 0.5 value is passed through as a tolerance to the boundary search; a null result
            // means no closed loop was found around the pick point.
            var r = HatchBoundary.Find(segs, px, py, 0.5, out err);
            if (r == null) err = "Không dò được biên kín quanh điểm chọn (" + err + "). Kiểm tra tường hở, cửa chưa liên kết tường; hoặc chọn polyline kín tự vẽ.";
            return r;
        }

        /// <summary>Chuyển một vòng biên (danh sách Seg nối đuôi nhau) thành mảng toạ độ [x,y,...] — cung được chia thành nhiều đỉnh (mỗi đoạn ≤ π/32 rad).</summary>
        private static double[] Loop(List<Seg> l)
        {
            var P = new List<double>();
            foreach (var s in l)
            {
                if (!s.IsArc) { P.Add(s.X0); P.Add(s.Y0); continue; }
                // Arcs get at least two vertices and one per pi/32 radians of sweep; e.g. a
                // quarter arc (pi/2) yields 16 vertices. Each arc's end point is left to the next
                // segment's start.
                int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 32.0)));
                for (int k = 0; k < n; k++) { var q = s.At((double)k / n); P.Add(q.X); P.Add(q.Y); }
            }
            return P.ToArray();
        }

        public static Entity BoundEntity(ACadSharp.CadDocument doc, HatchBoundary.Result r)
        {
            var lay = KtWalls.EnsureLayer(doc, BoundLayer);
            // Không có lỗ: LwPolyline theo biên (cung giữ bằng bulge); có lỗ: Region ACIS có lỗ.
            if (r.Holes.Count == 0)
            {
                var l = new LwPolyline { IsClosed = true, Layer = lay };
                // Bulge equals the tangent of a quarter of the sweep angle, so a signed sweep
                // keeps the arc direction; straight segments get zero.
                foreach (var s in r.Outer) l.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(s.X0, s.Y0)) { Bulge = s.IsArc ? Math.Tan(s.Sw / 4.0) : 0 });
                return l;
            }
            var loops = new List<double[]> { Loop(r.Outer) };
            loops.AddRange(r.Holes.Select(Loop));
            // Outer loop and holes are normalized and converted to faces before writing ACIS; if
            // no data is produced the method returns null instead of an entity.
            var data = AcisWriter.Region(PolyOps.Faces(PolyOps.Normalize(loops)));
            if (data != null) return new Region { AcisData = data, Layer = lay };
            return null;
        }

        /// <summary>Diện tích phòng (m²) từ LwPolyline (≥3 đỉnh) hoặc Region có dữ liệu ACIS; không xác định được thì null.</summary>
        public static double? Area(Entity e)
        {
            if (e is LwPolyline pl && pl.Vertices.Count >= 3)
            { var outer = new List<Seg>(); HatchBoundary.Collect(pl, outer); return Math.Abs(HatchBoundary.Area(outer)) / 1e6; }
            if (e is Region rg && rg.AcisData != null)
            {
                var o = AcisOutline.From(rg.AcisData, rg.IsBinaryAcisData);   // ACIS dạng text hoặc nhị phân.
                // A parse error or a non-positive area means the area is unknown, reported as null
                // rather than zero.
                if (o.Error != null || o.Area <= 0) return null;
                return o.Area / 1e6;
            }
            return null;
        }

        // ---------- Nhãn ----------
        /// <summary>Kiểu chữ nhãn phòng: nếu đồ án đã có STYLE KT-TEXT (hoặc DALMERIX) thì dùng, không thì Standard.</summary>
        internal static ACadSharp.Tables.TextStyle LabelStyle(ACadSharp.CadDocument doc)
        {
            return Style(doc) ?? doc.TextStyles["Standard"];
        }

        private static ACadSharp.Tables.TextStyle Style(ACadSharp.CadDocument doc)
        {
            ACadSharp.Tables.TextStyle st;
            if (doc.TextStyles.TryGetValue("KT-TEXT", out st)) return st;
            if (doc.TextStyles.TryGetValue("DALMERIX", out st)) return st;
            // Returns null when none of the three styles exist; LabelStyle then falls back to the
            // indexer for "Standard".
            return doc.TextStyles.TryGetValue("Standard", out st) ? st : null;
        }

        public sealed class Opts
        {
            public string Code = "P01", Name = "PHONG KHACH", Floor = "GACH LAT", Level = "TANG 1";
            /// <summary>
            /// Index 5 is the sixth flag (uppercase name); the default string has only five
            /// characters, so it stays off.
            /// </summary>
            public string Flags = "11110";   // 6 bit: CODE|NAME|DT|SÀN|TẦNG|HOA TÊN — mặc định gắn CODE/NAME/DT/SÀN
            public double Height = 2.5;      // chiều cao chữ (nhân với tỉ lệ)
            public int Precision = 2;        // số thập phân diện tích
            public bool Auto = true;
            public bool On(int i) => Flags.Length > i && Flags[i] == '1';
        }

        public static MText Label(ACadSharp.CadDocument doc, Entity bound, double x, double y, Opts o, double S)
        {
            double? a = Area(bound);
            var ml = new MText
            {
                InsertPoint = new CSMath.XYZ(x, y, 0), Height = S * o.Height, RectangleWidth = 60 * S,
                Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU"), AttachmentPoint = ACadSharp.Entities.AttachmentPointType.TopLeft,
                LineSpacingStyle = ACadSharp.Entities.LineSpacingStyleType.AtLeast, LineSpacing = 1.0,   // giữ giãn dòng 1 làm chuẩn
                Value = Text(o.Code, o.Name, o.Floor, o.Level, a, o.Precision, o.Flags)
            };
            var st = Style(doc); if (st != null) ml.Style = st;       // kiểu chữ chuẩn KT-TEXT
            // The boundary handle is stored first so Update can find the linked boundary again;
            // precision is stored as a short so it can be picked out by type.
            Kx.Set(ml, RoomApp, bound.Handle, o.Code, o.Name, o.Floor, o.Level, (short)o.Precision);
            Kx.Set(ml, FlagApp, o.Flags);                    // tham số bố cục (chuỗi cờ)
            return ml;
        }

        // ---------- Cập nhật diện tích (auto-refresh) ----------
        /// <summary>Cập nhật số liệu nhãn phòng từ biên liên kết; trả về [số nhãn cập nhật, số nhãn mất biên].</summary>
        public static int[] Update(CadEditor ed, IEnumerable<MText> labels)
        {
            var doc = ed.Doc;
            int n = 0, missing = 0;
            var byH = new Dictionary<ulong, Entity>();
            // Lookup is built once per call; entities with a zero handle are skipped since zero
            // marks an unlinked label.
            foreach (var e in doc.Entities) if (e.Handle != 0) byH[e.Handle] = e;
            var todo = new List<Tuple<MText, string>>();
            foreach (var ml in labels)
            {
                var raw = Kx.Values(ml, RoomApp);
                if (raw.Count < 1) continue;
                // A first value that is not a ulong is treated as no link, so the label counts as
                // missing.
                ulong bh = raw[0] is ulong u ? u : 0;
                var d = raw.Skip(1).OfType<string>().ToList();
                // Takes the first short in the record as precision; if none is stored the default
                // is 2.
                int prec = raw.OfType<short>().Select(x => (int)x).DefaultIfEmpty(2).First();   // v2: số thập phân (v1: không có ⇒ 2)
                // Bố cục hợp lệ = chuỗi 0/1 dài 5 hoặc 6 (bit cuối bật/tắt viết hoa tên phòng; chuỗi 5 bit ⇒ không viết hoa)
                string fl = System.Linq.Enumerable.FirstOrDefault(Kx.Values(ml, FlagApp).OfType<string>());
                if (fl == null || (fl.Length != 5 && fl.Length != 6)) fl = Flags0;
                double? a = bh != 0 && byH.TryGetValue(bh, out var be) ? Area(be) : null;
                // Labels whose boundary is gone or whose area cannot be computed are counted and
                // left unchanged.
                if (a == null) { missing++; continue; }
                todo.Add(Tuple.Create(ml, Text(d.Count > 0 ? d[0] : "", d.Count > 1 ? d[1] : "", d.Count > 2 ? d[2] : "",
                    d.Count > 3 ? d[3] : "", a, prec, fl)));
            }
            // All changes go through one edit call with the list of labels, so they form a single
            // operation.
            if (todo.Count > 0)
                ed.EditProps(todo.Select(q => (Entity)q.Item1), e =>
                {
                    // Matches by reference, not by value, to find the new text for the entity
                    // being edited.
                    var r = todo.First(z => (object)z.Item1 == (object)e);
                    ((MText)e).Value = r.Item2;
                }, "Cập nhật nhãn phòng");
            n = todo.Count;
            return new[] { n, missing };
        }

        /// <summary>Mã phòng tiếp theo: 4→5, P01→P02 (giữ số chữ số).</summary>
        public static string Next(string code)
        {
            if (string.IsNullOrEmpty(code)) return code;
            int i = code.Length;
            while (i > 0 && char.IsDigit(code[i - 1])) i--;
            // A code with no trailing digits is returned unchanged, as is a digit run too long to
            // parse as long.
            if (i == code.Length) return code;
            string num = code.Substring(i);
            long v;
            if (!long.TryParse(num, out v)) return code;
            // The zero-padded format keeps the original digit width, e.g. "P09" gives "P10"; if
            // the number outgrows it, e.g. "P99", the width grows to "P100".
            return code.Substring(0, i) + (v + 1).ToString(new string('0', num.Length), IC);
        }

    }
}
