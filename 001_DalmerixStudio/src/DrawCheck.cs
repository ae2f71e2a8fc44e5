using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{
    /// <summary>Kiểm tra bản vẽ — đi qua bản vẽ rồi liệt kê chỗ có vấn đề của người vẽ, kèm tọa độ để tới thẳng đối tượng.
    /// Không sửa gì, không lo nhầm.
    /// Chuẩn người ta soát tay: DIM hỏng, chữ trùng chỗ/chồng nhau, số liệu kích thước với hình đo lệch xa,
    /// mã cửa dùng cho nhiều kích thước, cửa chưa gắn tường, phòng thiếu nhãn/tên, khung tên còn ô trống, lớp 0 / Defpoints lẫn vào Model,
    /// đối tượng thừa chồng hoàn toàn nhau hoặc dài 0, ghi chú công trường chưa xử lý, XREF/ảnh/phông thiếu.
    /// Kết quả theo mức độ rồi theo nhóm. </summary>
    public static class DrawCheck
    {
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>Tên ô hay là số liệu/chỗ để trống của khung tên: bỏ qua, không sao.</summary>
        static readonly HashSet<string> TitleTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TENBV","TEN_BV","TENBANVE","TEN_BAN_VE","TITLE","DRAWING_TITLE","SOHIEU","SO_HIEU","SOHIEUBV","SHEETNO",
            "SHEET_NO","DRAWING_NO","DWGNO","KYHIEU","KY_HIEU","SOBV","SO_BV","TL","TYLE","TY_LE","TILE","TI_LE","SCALE",
            "NGAY","DATE","CONGTRINH","CONG_TRINH","PROJECT","CHUDAUTU","CHU_DAU_TU","CLIENT","OWNER","HANGMUC","HANG_MUC",
            "NGUOIVE","NGUOI_VE","THIETKE","THIET_KE","KIEMTRA","KIEM_TRA","CHUTRI","CHU_TRI","DRAWN","DRAWNBY","CHECKED",
            "DESIGNED","DIADIEM","DIA_DIEM","LOCATION"
        };
        /// <summary>
        /// This matches a lone number with an optional radius/diameter prefix and an optional "mm"
        /// suffix. Group 1 keeps the digits with either '.' or ',' as separators.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex NumOnly = new System.Text.RegularExpressions.Regex(@"^(?:R|Ø|∅|ø|D|%%c|%%C)?\s*(\d+(?:[.,]\d+)*)\s*(?:mm)?$");
        /// <summary>
        /// This matches two numbers joined by ~, ÷, -&gt; , → or -, read as an accepted range.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Range = new System.Text.RegularExpressions.Regex(@"^(\d+(?:[.,]\d+)*)\s*(?:~|÷|->|→|-)\s*(\d+(?:[.,]\d+)*)\s*(?:mm)?$");
        /// <summary>
        /// Values made only of x, dots, dashes, question marks or underscores, or TBD and N/A,
        /// count as empty title fields.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Placeholder = new System.Text.RegularExpressions.Regex(@"^\s*(x+|\.+|-+|\?+|_+|tbd|n/?a)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public sealed class Item
        {
            /// <summary>0 lỗi thật, 1 cảnh báo, 2 lưu ý.</summary>
            public int Level;
            public string Group;          // "Kích thước", "Chữ", "Cửa", "Khung tên", "Phòng", "Lớp", "Đối tượng thừa", "Thiếu tệp", "Ghi chú công trường"
            public string Text;
            public bool Has;
            /// <summary>
            /// Size is the side of the zoom window. 3000 stays in effect when no location is found.
            /// </summary>
            public double X, Y, Size = 3000;  // nhảy tới khi chọn
            public string Space = "";          // Layout chứa đối tượng
            public static readonly string[] Names = { "Lỗi", "Cảnh báo", "Lưu ý" };
        }

        public static List<Item> Run(CadEditor ed)
        {
            var doc = ed.Doc;
            var list = new List<Item>();
            // Bounding boxes are keyed by entity identity, not by Equals, so two entities that
            // compare equal still get separate boxes. Each box is stored as [minX, minY, maxX,
            // maxY].
            var box = new Dictionary<object, double[]>(ReferenceEqualityComparer.Instance);
            var scene = ed.ModelCs.Scene;
            // A scene primitive counts only when it has an owner and a real box: NaN coordinates
            // or a max below the min are skipped. Several primitives of one entity are merged into
            // one box that covers them all.
            foreach (var p in scene.Items)
                if (p.Owner != null && !double.IsNaN(p.Bx0) && !(p.Bx1 < p.Bx0))
                    if (!box.TryGetValue(p.Owner, out var bb)) box[p.Owner] = new[] { p.Bx0, p.By0, p.Bx1, p.By1 };
                    else { bb[0] = Math.Min(bb[0], p.Bx0); bb[1] = Math.Min(bb[1], p.By0); bb[2] = Math.Max(bb[2], p.Bx1); bb[3] = Math.Max(bb[3], p.By1); }
            // This is the only way to add findings. It works out where to jump, or which Layout to
            // name, and appends to the shared list. A null entity gives an item with no location.
            Func<Entity, string, int, string, Item> add = (e, grp, lv, text) =>
            {
                var it = new Item { Level = lv, Group = grp, Text = text };
                double[] b = null;
                // Boxes from the scene come first. The entity's own box is used only when the
                // scene drew nothing for it, and a throw there just leaves the item without a
                // location.
                if (e != null && !box.TryGetValue(e, out b))
                    try { b = KtModel.Box(e); } catch { b = null; }   // vẽ dang dở thì thôi, đừng sập cả kiểm tra
                // Only a box with max ≥ min and a finite min X becomes a jump target.
                if (b != null && b[2] >= b[0] && !double.IsInfinity(b[0]))
                { it.Has = true; it.X = (b[0] + b[2]) / 2; it.Y = (b[1] + b[3]) / 2;
                    // The zoom window is three times the larger side of the box, but never less
                    // than 2000. For example, a 100×40 box gives max(300, 2000) = 2000, and a
                    // 1000×200 box gives 3000.
                    it.Size = Math.Max(Math.Max(b[2] - b[0], b[3] - b[1]) * 3, 2000); }
                // vật nằm trong Layout thì không nhảy tới trong Model được — chỉ ghi tên Layout
                var bo = e?.Owner as BlockRecord;
                // Entities owned by a Layout's block other than *Model_Space lose their
                // coordinates, because those coordinates are paper space and would point to the
                // wrong place in Model.
                if (bo != null && bo.Layout != null && !string.Equals(bo.Name, "*Model_Space", StringComparison.OrdinalIgnoreCase))
                { it.Space = bo.Layout.Name; it.Has = false; }
                list.Add(it);
                return it;
            };
            // Dimensions and title blocks are checked in every layout, Model and paper alike. The
            // door, room, junk and layer checks below look only at Model.
            var all = doc.BlockRecords.Where(b => b.Layout != null).SelectMany(b => b.Entities).ToList();
            var model = doc.ModelSpace.Entities.ToList();

            Dims(all, add);
            Texts(scene, add);
            TitleBlocks(all, add);
            Kt(doc, model, add);
            Junk(model, add);
            Missing(doc, add);
            // Ghi chú công trường chưa đánh dấu xử lý → báo để đi kiểm.
            foreach (var n in SiteNotes.All(doc).Where(n => !n.Done))
                add(n.Ents.FirstOrDefault(), "Ghi chú công trường", 2, "Ghi chú công trường " + n.No + " chưa xử lý: " + Short(n.Text, 80));

            // Sorting puts real errors (0) first, then warnings (1), then notes (2), with groups
            // ordinal inside each level. The order in which items were added stays within a group
            // only because LINQ OrderBy is stable.
            return list.OrderBy(i => i.Level).ThenBy(i => i.Group, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Text is flattened to one line and cut to n characters, the last being '…'. Null gives
        /// "".
        /// </summary>
        static string Short(string s, int n) { s = (s ?? "").Replace("\n", " ").Trim(); return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }

        // ============================================================ kích thước
        static void Dims(List<Entity> all, Func<Entity, string, int, string, Item> add)
        {
            // Stale dimensions are counted, not listed one by one.
            int stale = 0;
            foreach (var d in all.OfType<Dimension>())
            {
                double m;
                // Radius and diameter take their value from the geometry rather than the stored
                // Measurement. If anything throws, the dimension is skipped entirely, including
                // the stale check.
                try { m = d is DimensionRadius || d is DimensionDiameter ? DimGen.RadialMeasure(d) : d.Measurement; }
                catch { continue; }   // hỏng đến mức đếm không được gì thì kiểm tra khác lo
                bool angular = d is DimensionAngular2Line || d is DimensionAngular3Pt;
                if (double.IsNaN(m) || double.IsInfinity(m)) { add(d, "Kích thước", 0, "DIM hỏng (số đo không xác định)"); continue; }
                // A zero measurement is an error except for angular and ordinate dimensions, where
                // 0 is a valid reading.
                if (!angular && !(d is DimensionOrdinate) && Math.Abs(m) < 1e-6) { add(d, "Kích thước", 0, "DIM số đo bằng 0 (hai điểm gióng trùng nhau)"); continue; }
                string txt = d.Text ?? "";
                // Ghi đè bằng số so với số đo thật — khác thì đáng nhắc.
                if (!angular && txt.Length > 0 && txt.IndexOf("<>", StringComparison.Ordinal) < 0)
                {
                    DimGen.Vars v;
                    try { v = DimGen.VarsOf(d); } catch { v = null; }
                    if (v != null)
                    {
                        // The measured value is scaled by the style's linear factor, with 0
                        // treated as 1, and then snapped to the style's rounding step. This way it
                        // is compared with what the dimension would itself print.
                        double rawLen = Math.Abs(m) * Math.Abs(v.Lfac == 0 ? 1 : v.Lfac);
                        if (v.Rnd > 0) rawLen = Math.Round(rawLen / v.Rnd, MidpointRounding.AwayFromZero) * v.Rnd;
                        string ctl = CadScene.MTextStrip(txt).Trim();
                        // Sai số theo số thập phân của kiểu kích thước. Lệch trong một đơn vị là vẽ chưa tròn số → "lưu ý";
                        // lệch tới mười lăm phần trăm là ghi sai số đo → "lỗi"; lệch hơn nữa → "cảnh báo" (hình không theo tỉ lệ?).
                        // Khung ghi là hai số ("8~10") thì số đo nằm trong khoảng là được; dòng ghi nhiều số thì một số khớp là được.
                        double tol = Math.Max(0.51 * Math.Pow(10, -Math.Max(0, Math.Min(8, v.Dec))), 1e-3 * rawLen);
                        var claimed = Claimed(ctl);
                        if (claimed != null)
                        {
                            bool ok = claimed.Length == 2 ? rawLen >= claimed[0] - tol && rawLen <= claimed[1] + tol
                                                          : Math.Abs(claimed[0] - rawLen) <= tol;
                            // When the text holds several numbers, but only one was read as the
                            // claim, any number matching within tolerance is accepted.
                            if (!ok && claimed.Length == 1 && Numbers(ctl).Count > 1)   // có hai số trở lên: con nào khớp là được
                                ok = Numbers(ctl).Any(n => Math.Abs(n - rawLen) <= tol);
                            if (!ok)
                            {
                                // For a range, the distance is taken to the nearer bound.
                                // Otherwise it is taken to the single claimed number.
                                double best = claimed.Length == 2 ? (rawLen < claimed[0] ? claimed[0] : claimed[1]) : claimed[0];
                                double rel = Math.Abs(best - rawLen) / Math.Max(1e-9, rawLen);
                                double unit = Math.Pow(10, -Math.Max(0, Math.Min(8, v.Dec)));
                                // A miss of at most one display unit is only a note. A miss within
                                // 15 % is an error, and anything larger is a warning, since it
                                // more likely means a drawing not to scale than a typo.
                                if (Math.Abs(best - rawLen) <= unit + 1e-9)   // cách số tròn đúng một đơn vị: chữ ghi số lẻ mà vẽ chưa tròn
                                    add(d, "Kích thước", 2, "DIM ghi \"" + Short(ctl, 40) + "\", hình đo " + rawLen.ToString("0.##", IC) + " (vẽ chưa tròn số, lệch dưới một đơn vị)");
                                else if (rel <= 0.15)
                                    add(d, "Kích thước", 0, "DIM ghi đè \"" + Short(ctl, 40) + "\" khác số đo thật " + rawLen.ToString("0.##", IC));
                                else
                                    add(d, "Kích thước", 1, "DIM ghi đè \"" + Short(ctl, 40) + "\" khác hẳn số đo " + rawLen.ToString("0.##", IC) + " (hình không theo tỉ lệ?)");
                            }
                        }
                    }
                }
                // Hình dang khác điểm định nghĩa — hiện vẫn ghi đúng số đo, chỉ hình chưa cập nhật và in ra sẽ sai.
                try { if (CadScene.DimStale(d)) stale++; } catch { }
            }
            if (stale > 0)
            {
                // Only the count is reported. The item points at the first stale dimension, found
                // by running the same check again.
                var d0 = all.OfType<Dimension>().FirstOrDefault(d => { try { return CadScene.DimStale(d); } catch { return false; } });
                add(d0, "Kích thước", 1, stale + " DIM có hình lệch điểm định nghĩa (chưa cập nhật — Lorlefen vẽ lại theo điểm; DIMREGEN để ghi lại)");
            }
        }

        /// <summary>Số đo mà chữ ghi đè CHỈ CHO (null nếu không phải số). Hai số "8~10" là khung chấp nhận.</summary>
        internal static double[] Claimed(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            var m = NumOnly.Match(s);
            if (m.Success) { var v = Numbers(m.Groups[1].Value); return v.Count > 0 ? new[] { Pick(v) } : null; }
            int cut = s.LastIndexOf('=');                          // "8 (trục) = 8": lấy phần sau dấu bằng
            // Only text after the last '=' is tried, and only if it is a bare number. For example,
            // "8 (trục) = 8" yields 8.
            if (cut >= 0 && s.Substring(cut + 1).Trim() is var tail && tail.Length > 0) { m = NumOnly.Match(tail); if (m.Success) { var v = Numbers(m.Groups[1].Value); if (v.Count > 0) return new[] { Pick(v) }; } }
            m = Range.Match(s);
            // Range bounds are returned in ascending order, so "10~8" gives [8, 10].
            if (m.Success) { var a = Numbers(m.Groups[1].Value); var b = Numbers(m.Groups[2].Value); if (a.Count == 0 || b.Count == 0) return null; double p = Pick(a), q = Pick(b); return new[] { Math.Min(p, q), Math.Max(p, q) }; }
            return null;
        }
        /// <summary>
        /// An ambiguous token is read as its largest reading. For example, "1.500" gives 1500
        /// rather than 1.5.
        /// </summary>
        static double Pick(List<double> d) => d.Max();   // nhiều cách đọc một số (nhóm ngàn / thập phân): lấy số lớn nhất
        internal static List<double> Numbers(string s)
        {
            var r = new List<double>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s ?? "", @"\d+(?:[.,]\d+)*"))
            {
                string t = m.Value;
                double v;
                // Tokens shaped like thousand groups, such as "1,200" or "1.500.000", also get a
                // reading with every separator removed.
                if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d{1,3}([.,]\d{3})+$")
                    && double.TryParse(t.Replace(".", "").Replace(",", ""), System.Globalization.NumberStyles.Float, IC, out v))
                    r.Add(v);                                   // nhóm ngàn: "1.500" là một nghìn năm trăm
                // Every token also gets a reading with its last separator as the decimal point. So
                // "1.500" adds both 1500 and 1.5, and "12" adds only 12.
                int cut = Math.Max(t.LastIndexOf('.'), t.LastIndexOf(','));
                if (double.TryParse(cut < 0 ? t : t.Substring(0, cut).Replace(".", "").Replace(",", "") + "." + t.Substring(cut + 1), System.Globalization.NumberStyles.Float, IC, out v))
                    r.Add(v);
            }
            return r;
        }

        // ============================================================ chữ
        static void Texts(Scene scene, Func<Entity, string, int, string, Item> add)
        {
            // Only visible, non-blank TEXT/MTEXT primitives with a positive area take part.
            // Sorting by left edge is what makes the sweep below valid.
            var texts = scene.Items.Where(p => p.Kind == PrimKind.Text && (p.Owner is TextEntity || p.Owner is MText)
                && !string.IsNullOrWhiteSpace(p.Text) && p.Bx1 > p.Bx0 && p.By1 > p.By0 && scene.Visible(p)).OrderBy(p => p.Bx0).ToList();
            // Quét theo X: chữ đã ra khỏi khoảng X đang xét thì bỏ khỏi danh sách.
            var act = new List<Prim>();
            int rep = 0, repSame = 0;
            var flagged = new HashSet<object>(ReferenceEqualityComparer.Instance);   // cặp nào cả hai đã báo rồi thì thôi
            foreach (var t in texts)
            {
                // Because of the sort, anything whose right edge lies left of this text's left
                // edge can never overlap later texts.
                act.RemoveAll(o => o.Bx1 < t.Bx0);
                foreach (var o in act)
                {
                    // Primitives of the same entity are never compared with each other.
                    if (o.Owner == t.Owner || t.By1 <= o.By0 || o.By1 <= t.By0) continue;
                    double iw = Math.Min(t.Bx1, o.Bx1) - Math.Max(t.Bx0, o.Bx0), ih = Math.Min(t.By1, o.By1) - Math.Max(t.By0, o.By0);
                    if (iw <= 0 || ih <= 0) continue;
                    double small = Math.Min((t.Bx1 - t.Bx0) * (t.By1 - t.By0), (o.Bx1 - o.Bx0) * (o.By1 - o.By0));
                    // An overlap must cover at least 30 % of the smaller box. For example, two
                    // 10×2 boxes need at least 6 in common.
                    if (iw * ih < 0.3 * small) continue;   // khít mép, không phải đè nhau
                    // Once both owners have been reported, further pairs between them are silent.
                    // An owner reported once can still show up again with a new partner.
                    if (flagged.Contains(t.Owner) && flagged.Contains(o.Owner)) continue;
                    flagged.Add(t.Owner); flagged.Add(o.Owner);
                    // Cùng chữ ngay một điểm: copy lỡ/không xóa bản gốc.
                    if (t.Text == o.Text && Math.Abs(t.X - o.X) < 1e-3 * Math.Max(1, t.Height) && Math.Abs(t.Y - o.Y) < 1e-3 * Math.Max(1, t.Height))
                        { if (++repSame <= 60) add((Entity)t.Owner, "Chữ", 1, "Chữ trùng chồng đúng chỗ: \"" + Short(t.Text, 40) + "\""); }
                    else
                        { if (++rep <= 120) add((Entity)t.Owner, "Chữ", 1, "Chữ chồng chữ: \"" + Short(o.Text, 30) + "\" / \"" + Short(t.Text, 30) + "\""); }
                }
                act.Add(t);
            }
            // Findings stop at 120 overlaps and 60 exact duplicates, and the remainder goes into
            // one summary line.
            if (rep > 120) add(null, "Chữ", 1, "… còn " + (rep - 120) + " chỗ chữ chồng chữ nữa");
            if (repSame > 60) add(null, "Chữ", 1, "… còn " + (repSame - 60) + " chữ trùng nữa");
        }

        // ============================================================ khung tên
        static void TitleBlocks(List<Entity> all, Func<Entity, string, int, string, Item> add)
        {
            int n = 0;
            foreach (var ins in all.OfType<Insert>())
            {
                if (ins.Attributes.Count == 0) continue;
                // Spaces are removed from the tag before the lookup, so "TEN BV" matches TENBV.
                // Invisible attributes are never reported.
                var bad = ins.Attributes.Where(a => !a.IsInvisible && TitleTags.Contains((a.Tag ?? "").Replace(" ", ""))
                    && (string.IsNullOrWhiteSpace(a.Value) || Placeholder.IsMatch(a.Value))).Select(a => a.Tag).ToList();
                if (bad.Count == 0) continue;
                if (++n <= 80) add(ins, "Khung tên", 1, "Khung tên \"" + (ins.Block != null ? ins.Block.Name : "") + "\" còn trống: " + string.Join(", ", bad));
            }
            if (n > 80) add(null, "Khung tên", 1, "… còn " + (n - 80) + " khung tên có ô trống nữa");
        }

        // ============================================================ kiến trúc
        static void Kt(CadDocument doc, List<Entity> model, Func<Entity, string, int, string, Item> add)
        {
            // Tra đối tượng theo handle.
            var byHandle = new Dictionary<ulong, Entity>();
            // Handles are looked up only among Model entities, so a door hosted by something
            // outside Model counts as unhosted.
            foreach (var e in model) byHandle[e.Handle] = e;
            // Cửa: một mã dùng cho nhiều kích thước; cửa chưa gắn tường.
            foreach (var g in model.OfType<Insert>().Select(i => new { i, v = Kx.Values(i, "KT_DOOR") }).Where(t => t.v.Count >= 3)
                .GroupBy(t => Convert.ToString(t.v[0], IC) ?? "").Where(g => g.Key.Length > 0 && !g.Key.Equals("AUTO", StringComparison.OrdinalIgnoreCase)))
            {
                // A size is width×height rounded to whole units. Values that fail to convert are
                // read as 0, so they still form a size of their own.
                var sizes = g.Select(t => Num(t.v[1]).ToString("0", IC) + "×" + Num(t.v[2]).ToString("0", IC)).Distinct().ToList();
                if (sizes.Count > 1) add(g.First().i, "Cửa", 0, "Mã cửa " + g.Key + " dùng cho " + sizes.Count + " kích thước: " + string.Join(", ", sizes.Take(5)) + " (MCUA để gán lại)");
            }
            int uo = 0;
            foreach (var ins in model.OfType<Insert>().Where(i => Kx.Has(i, "KT_OPENING")))
            {
                // A host handle of 0 means no host.
                ulong host = Kx.Handle(ins, "KT_HOST");
                if (host == 0 || !byHandle.TryGetValue(host, out var w))
                    { if (++uo <= 40) add(ins, "Cửa", 1, "Cửa \"" + (ins.Block != null ? ins.Block.Name : "") + "\" chưa gắn tường — tường không khoét ô cửa (GCUA để gắn)"); }
            }
            // Nhãn phòng không tên; phòng chưa có nhãn.
            var labelled = new HashSet<ulong>();
            foreach (var r in model)
                if (Kx.Has(r, "KT_ROOM"))
                {
                    // A room label records the handle of the boundary it names. Boundaries not
                    // listed here get the "no label" note below.
                    labelled.Add(Kx.Handle(r, "KT_ROOM"));
                    var v = Kx.Values(r, "KT_ROOM");
                    if (string.IsNullOrWhiteSpace(v.Count > 2 ? Convert.ToString(v[2], IC) : "")) add(r, "Phòng", 1, "Nhãn phòng chưa có tên");
                }
            int np = 0;
            // Only LwPolylines on layer KT-BIEN-PHONG, in any case, count as room boundaries.
            // Reports stop at 40.
            foreach (var pl in model.OfType<LwPolyline>().Where(p => string.Equals(p.Layer?.Name, "KT-BIEN-PHONG", StringComparison.OrdinalIgnoreCase)))
                if (!labelled.Contains(pl.Handle)) { if (++np <= 40) add(pl, "Phòng", 2, "Biên phòng chưa có nhãn (PHONG để đặt tên + diện tích)"); }
        }
        /// <summary>
        /// Anything that does not convert gives 0 instead of throwing.
        /// </summary>
        static double Num(object o) { try { return Convert.ToDouble(o, IC); } catch { return 0; } }
        // ============================================================ đối tượng thừa & lớp lạc
        static void Junk(List<Entity> model, Func<Entity, string, int, string, Item> add)
        {
            // Overkill: chỉ báo số, không xóa.
            try
            {
                // The search only counts; nothing is deleted here. Any throw from it drops both
                // findings silently.
                var o = OverkillOps.Find(model, new OverkillOps.Opts { Tol = 1e-6 });
                if (o.Dup > 0) add(o.Delete.FirstOrDefault(), "Đối tượng thừa", 2, o.Dup + " đối tượng trùng nhau (OVERKILL để xóa)");
                if (o.Zero > 0) add(null, "Đối tượng thừa", 2, o.Zero + " đối tượng dài 0 (OVERKILL để xóa)");
            }
            catch { }
            // Lớp 0: đối tượng Model nên nằm trên lớp đúng loại.
            var zero = model.Where(e => !(e is Viewport) && string.Equals(e.Layer?.Name, "0", StringComparison.Ordinal)).ToList();
            if (zero.Count > 0) add(zero[0], "Lớp", 2, zero.Count + " đối tượng Model vẽ trên lớp 0 (nên đưa về lớp đúng loại — LAYTRANS / GLAY)");
            // Defpoints: lớp riêng AutoCAD, không rơi ra bản in.
            var dp = model.Where(e => !(e is Dimension) && !(e is Viewport) && string.Equals(e.Layer?.Name, "Defpoints", StringComparison.OrdinalIgnoreCase)).ToList();
            if (dp.Count > 0) add(dp[0], "Lớp", 1, dp.Count + " đối tượng trên lớp Defpoints — KHÔNG in ra");
        }

        // ============================================================ thiếu tệp
        static void Missing(CadDocument doc, Func<Entity, string, int, string, Item> add)
        {
            // An XREF whose status is neither loaded nor unloaded is reported. A thrown
            // exception's message is reported as the status.
            foreach (var br in doc.BlockRecords.Where(b => XrefCache.IsXref(b)))
            {
                string st;
                try { st = XrefCache.Status(doc, br); } catch (Exception x) { st = x.Message; }
                if (st != "Đã nạp" && st != "Gỡ nạp") add(null, "Thiếu tệp", 1, "XREF \"" + br.Name + "\": " + st + " (" + Short(br.BlockEntity != null ? br.BlockEntity.XRefPath : "", 60) + ")");
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var img in doc.ImageDefinitions)
            {
                string hit = null;
                try { hit = XrefCache.ResolveFile(doc, img.FileName); } catch { }
                string fn = XrefCache.FileNameOf(img.FileName ?? "");
                // Missing images are reported once per file name, case-insensitive, even if
                // several definitions use it.
                if (hit == null && fn.Length > 0 && seen.Add(fn)) add(null, "Thiếu tệp", 1, "Ảnh \"" + img.FileName + "\" không tìm thấy");
            }
            // Styles are collected from every block, not just layouts, so fonts used only inside
            // block definitions are still checked.
            var styles = new HashSet<TextStyle>();
            foreach (var e in doc.BlockRecords.SelectMany(b => b.Entities))
                if (e is TextEntity te2 && te2.Style != null) styles.Add(te2.Style);
                else if (e is MText mt2 && mt2.Style != null) styles.Add(mt2.Style);
            foreach (var s in styles)
            {
                // If the font check throws, the font is treated as present.
                bool miss; try { miss = DimGen.FontMissing(s); } catch { miss = false; }
                if (miss) add(null, "Thiếu tệp", 2, "Phông \"" + (string.IsNullOrEmpty(s.Filename) ? s.Name : s.Filename) + "\" (kiểu chữ " + s.Name + ") không có trên máy — chữ vẽ bằng phông thay");
            }
        }

        /// <summary>
        /// This gives a summary header of the counts per level, then one line per item with its
        /// coordinates, or the Layout name when it has no coordinates.
        /// </summary>
        public static string Text(List<Item> list) =>
            list.Count(i => i.Level == 0) + " lỗi, " + list.Count(i => i.Level == 1) + " cảnh báo, " + list.Count(i => i.Level == 2) + " lưu ý\n\n"
            + string.Join("\n", list.Select(i => "  [" + Item.Names[i.Level] + "] " + i.Group + ": " + i.Text
                + (i.Has ? "  (" + i.X.ToString("0", IC) + ", " + i.Y.ToString("0", IC) + ")" : i.Space.Length > 0 ? "  (Layout " + i.Space + ")" : "")));
    }
}
