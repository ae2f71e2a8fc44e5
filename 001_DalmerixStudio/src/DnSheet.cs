/*
 * Produces Vietnamese-language design sheets in a CAD document: an electrical single-line diagram
 * with its load table, water supply and drainage riser diagrams, a calculation report set out on
 * A3-sized pages, a bill of quantities and a symbol legend. The public entry points read the
 * floors from the drawing and build panel or plumbing results through helper classes. Each then
 * calls Begin, which erases the entities a previous run tagged with the same SODO kind and returns
 * a Pen. The Pen scales, positions and tags every new entity, and it also draws tables and splits
 * long tables across several side-by-side copies. Flow sits on top of a Pen and lays out headings,
 * wrapped paragraphs and tables in two columns per page frame, starting a new column or page when
 * space runs out. Report passes each Flow layout through Fit, which can redraw it at 88 % size and
 * erase whichever attempt uses more pages.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;
using static Dalmerix.Studio.DnCmds;

namespace Dalmerix.Studio;

/// <summary>
/// Vẽ SƠ ĐỒ NGUYÊN LÝ cấp điện và cấp - thoát nước dạng tài liệu thiết kế:
/// các tủ/trục hiện ra với thực thể, toàn bộ gắn nhãn tag SODO|DIEN / NUOC.
/// </summary>
public static class DnSheet
{
    /// <summary>
    /// Fixed culture so number formatting always gives '.' as the decimal point, which the
    /// formatters then swap for ','.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Drawing helper that works in local sheet units. Every call converts coordinates through O
    /// and S, tags the entity with SODO and Kind, and records it in Made while Made is set.
    /// </summary>
    sealed class Pen(DnCtx x, string kind, XY o, double s)
    {
        public readonly DnCtx X = x;
        public readonly double S = s;
        public readonly string Kind = kind;
        public readonly DnPt O = new(o.X, o.Y);
        /// <summary>
        /// Set to a fresh list only while Fit is running, so that one complete layout attempt can
        /// be erased as a group; null the rest of the time.
        /// </summary>
        public List<Entity>? Made;

        /// <summary>
        /// Converts a local point to drawing coordinates as origin plus offset times scale, e.g. O
        /// = (1000, 0), S = 50, (2, -3) gives (1100, -150).
        /// </summary>
        DnPt P(double x, double y) => new(O.X + x * S, O.Y + y * S);

        /// <summary>
        /// The SODO/Kind tag is what Begin matches when it erases an earlier output of the same
        /// kind, so an entity created without Tag would survive a re-run.
        /// </summary>
        void Tag(Entity e)
        {
            DnCad.Put(e, "SODO", Kind);
            Made?.Add(e);
        }

        public void L(double x0, double y0, double x1, double y1, string ly = "DN-SODO") =>
            Tag(DnCad.Ln(X, P(x0, y0), P(x1, y1), ly));

        /// <summary>
        /// A closed four-vertex polyline through the corners (x0,y0), (x1,y0), (x1,y1) and (x0,y1),
        /// in that order, so either corner pair may be given first.
        /// </summary>
        public void Rect(double x0, double y0, double x1, double y1, string ly = "DN-SODO") =>
            Tag(DnCad.Poly(X, [P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1)], null, ly, true, 0));

        /// <summary>
        /// Text height is scaled by S along with position, so callers give heights in sheet units.
        /// </summary>
        public void T(string s, double x, double y, double h, int align = 0, double rot = 0, string ly = "DN-CHU") =>
            Tag(DnCad.Text(X, s, P(x, y), h * S, rot, ly, align));

        public void Sym(string code, double x, double y, double k = 1, double rot = 0,
            string ly = "DN-D-THIETBI")
        {
            // The symbol's scale is the pen scale times k, so k = 1 draws the symbol at its
            // nominal sheet size.
            var e = DnCad.Sym(X, code, P(x, y), rot, S * k, ly);
            Tag(e);
        }

        /// <summary>
        /// Each point may carry an optional third value, which is passed per vertex (0 when
        /// absent); a positive lt is scaled by S, and zero or negative gives 0.
        /// </summary>
        public void Pl(List<double[]> pts, string ly, double lt = 0)
            => Tag(DnCad.Poly(X, pts.Select(a => P(a[0], a[1])).ToList(),
                   pts.Select(a => a.Length > 2 ? a[2] : 0).ToList(), ly, false, lt > 0 ? lt * S : 0));

        /// <summary>Aptomat / chống giật vẽ trên sơ đồ nguyên lý.</summary>
        public void Mcb(double x, double y, bool rcd)
        {
            // Breaker glyph: an 8 × 4 box centred on y with a diagonal stroke; with rcd a circle
            // of radius 1.2 is added at x + 10, just right of the box.
            Rect(x, y - 2, x + 8, y + 2);
            L(x + 1.5, y - 2, x + 6.5, y + 2);
            // The circle is built directly, not through DnCad, so its centre and radius are scaled
            // by hand with the same O + x·S rule as P, and the layer is resolved through DnCad.L.
            if (rcd) Tag(X.Add(new ACadSharp.Entities.Circle
            {
                Center = new XYZ(O.X + (x + 10) * S, O.Y + y * S, 0),
                Radius = 1.2 * S, Layer = DnCad.L(X.Doc, "DN-SODO"),
            }));
        }

        /// <summary>Bảng kẻ một lần. Trả về chiều cao.</summary>
        public double Table(double x, double y, double[] w, List<string[]> rows,
            double rh = 7, int[]? align = null, HashSet<int>? bold = null)
        {
            // The table hangs downward from its top edge y: the total width is the sum of the
            // column widths and the height is rows × rh; the height is returned so the caller can
            // move its cursor.
            var W = w.Sum();
            var H = rows.Count * rh;
            Rect(x, y - H, x + W, y, "DN-BANG");
            // Inner horizontal rules only, since the outer border comes from the rectangle; the
            // rule under the header row goes on DN-SODO and the others on DN-BANG.
            for (var i = 1; i < rows.Count; i++)
                L(x, y - i * rh, x + W, y - i * rh, i == 1 ? "DN-SODO" : "DN-BANG");
            var cx = x;
            // Only the w.Length − 1 separators between columns are drawn; the outer verticals are
            // part of the rectangle.
            for (var j = 0; j < w.Length - 1; j++)
            {
                cx += w[j];
                L(cx, y, cx, y - H, "DN-BANG");
            }
            for (var r = 0; r < rows.Count; r++)
            {
                cx = x;
                // Text is placed on the vertical middle of the row.
                var cy = y - (r + .5) * rh;
                // A row shorter than w leaves its trailing cells blank; extra cells beyond w are
                // ignored.
                for (var c = 0; c < w.Length && c < rows[r].Length; c++)
                {
                    var s = rows[r][c] ?? "";
                    // The header row is always centred (1); other rows use the per-column
                    // alignment when given, otherwise left (0).
                    var al = r == 0 ? 1 : align != null && c < align.Length ? align[c] : 0;
                    // The header row and any row listed in bold use height 2.2; other rows use
                    // 2.0.
                    double h = r == 0 || bold?.Contains(r) == true ? 2.2 : 2.0;
                    if (s != "")
                    {
                        var tx = Fit(s, w[c], h);
                        // Anchor x for the alignment: column centre, 1.2 in from the left, or 1.2
                        // in from the right; e.g. w = 20, align 2 gives cx + 18.8.
                        var px = cx + (al == 1 ? w[c] / 2 : al == 0 ? 1.2 : w[c] - 1.2);
                        T(tx, px, cy, h, al);
                    }
                    cx += w[c];
                }
            }
            return H;
        }

        /// <summary>
        /// Each character is taken as 0.62·h wide, e.g. w = 62, h = 2 allows 50 characters, so a
        /// longer string becomes its first 49 characters plus an ellipsis; when four or fewer
        /// characters would fit, the text is returned uncut.
        /// </summary>
        static string Fit(string s, double w, double h)
        {
            var max = (int)(w / (h * 0.62));
            return s.Length <= max || max <= 4 ? s : s[..(max - 1)] + "…";
        }

        /// <summary>
        /// Tách thành nhiều bảng nối nhau (mỗi bảng tối đa maxH, lặp tiêu đề), trải từ x0.
        /// Trả về x, dòng đầu, số dòng và đáy của từng bảng.
        /// </summary>
        public List<double[]> Chunks(double x, double y, string title, double[] w,
            List<string[]> rows, double rh, int[] align, HashSet<int>? bold,
            double maxH, double gap = 60, double tail = 0)
        {
            // Each entry of outs describes one drawn table, and callers read the last entry to
            // place notes below it.
            List<double[]> outs = [];
            // rows[0] là tiêu đề in đậm; chia đều tải, có phần đầu (title + header) lặp lại
            var cap = Math.Max(3, (int)Math.Floor(maxH / rh) - 1);       // chỗ cho dữ liệu/bảng
            // The same count with tail reserved under the last table; with tail = 17: floor(186 /
            // 6) − 1 = 30.
            var capT = Math.Max(3, (int)Math.Floor((maxH - tail) / rh) - 1); // bảng cuối nhường chỗ ghi chú
            var d = Math.Max(1, rows.Count - 1);
            var parts = (d + cap - 1) / cap;                             // số bảng tối thiểu
            while ((d + parts - 1) / parts > capT && parts < d) parts++; // nếu cần nhường tail
            // The per-table count becomes the even share, so the tables are balanced and the last
            // one is never longer than the rest.
            cap = (d + parts - 1) / parts;                               // số dòng đều mỗi bảng
            var W = w.Sum();
            // The part == 0 condition guarantees one table (header only) even when rows holds
            // nothing but the header.
            for (int i = 1, part = 0; i < rows.Count || part == 0; part++)
            {
                List<string[]> chunk = [rows[0]];
                HashSet<int> bb = [];
                var from = i;
                for (var k = 0; k < cap && i < rows.Count; k++, i++)
                {
                    chunk.Add(rows[i]);
                    // Bold flags refer to indices in rows, so they are remapped to the row's
                    // position inside this chunk.
                    if (bold?.Contains(i) == true) bb.Add(chunk.Count - 1);
                }
                // Continuation tables sit side by side to the right, each one table width plus gap
                // further along.
                var px = x + part * (W + gap);
                T(part == 0 ? title : title + " (TIẾP)", px, y + 6, 4, 0, 0);
                Table(px, y, w, chunk, rh, align, bb);
                // from is an index into rows (1-based for data), which Legend uses to match its
                // drawing callbacks to table rows.
                outs.Add([px, from, i - from, y - chunk.Count * rh]); // x, row from, count, bottom y
            }
            return outs;
        }
    }

    const double Rho = 0.0225;
    const double PanelW = 120; // rộng tủ trên sơ đồ nguyên lý

    /// <summary>
    /// Formats v with d decimals and a comma decimal mark, e.g. Fv(3.14159, 2) gives "3,14"; d = 0
    /// goes to F0, which uses vi-VN digit grouping instead.
    /// </summary>
    static string Fv(double v, int d) => d switch
    {
        0 => F0(v),
        1 => v.ToString("0.0", IC).Replace('.', ','),
        2 => v.ToString("0.00", IC).Replace('.', ','),
        _ => v.ToString("0.000", IC).Replace('.', ','),
    };
    /// <summary>
    /// Whole numbers print without decimals and others with one, e.g. 24.0 gives "24" and 17.5
    /// gives "17,5"; the 1e-6 tolerance absorbs floating error.
    /// </summary>
    static string Fz(double v) => Math.Abs(v - Math.Round(v)) < .000001
        ? Fv(v, 0) : Fv(v, 1);

    // --- lớp in trên khổ A3, mỗi trang một khung ---
    const double PW = 368; // khung viền trang
    const double PH = 205;  // khung viền trang
    /// <summary>
    /// Two columns fit the frame: margin 6 + 173 + gap 10 + 173 = 362, leaving 6 on the right of
    /// the 368 frame; content starts Top below the frame top and stops Bot above its bottom, at
    /// −198.
    /// </summary>
    const double ColW = 173, ColGap = 10, Mx = 6, Top = 17, Bot = 7, PageGap = 60;

    /// <summary>
    /// Layout cursor: Y runs downward in negative values from the page top at 0, Col is 0 or 1, and
    /// pages are placed side by side at (pageBase + Page) × (PW + PageGap).
    /// </summary>
    sealed class Flow
    {
        readonly Pen g;
        readonly string head;
        readonly int pageBase;
        readonly double K; // ép chữ nhỏ: chỉ dùng để thử thu gọn rồi FIT quyết định

        /// <summary>
        /// Page starts at −1 so the constructor's NewPage brings it to 0; after layout, Page is the
        /// zero-based index of the last page.
        /// </summary>
        public int Page = -1, Col;
        public double Y, ColTop;
        public readonly List<double> PageX = [];

        public Flow(Pen g, string head, int pageBase = 0, double k = 1)
        {
            this.g = g;
            this.head = head;
            this.pageBase = pageBase;
            K = k;
            NewPage();
        }

        /// <summary>Mức lấp đầy trang vừa in (đại lượng liên tục): cột 1 cộng tỷ lệ cột 2.</summary>
        public double LastFill => (Col + Math.Min(1, (ColTop - Y) / (PH - Bot + ColTop))) / 2;

        /// <summary>
        /// Left edge of the current column: page x plus margin, plus 183 for column 1.
        /// </summary>
        public double X0 => PageX[Page] + Mx + Col * (ColW + ColGap);

        /// <summary>
        /// Draws the page frame, a header with the 1-based page number and a rule under it, then
        /// resets the cursor to column 0 at −Top.
        /// </summary>
        public void NewPage()
        {
            Page++;
            var px = (pageBase + Page) * (PW + PageGap);
            PageX.Add(px);
            g.Rect(px, -PH, px + PW, 0, "DN-BANG");    // khung bản vẽ, đúng PW x PH
            g.T(head + " — TRANG " + (Page + 1), px + 6, -7, 4.2);
            g.L(px + 6, -11, px + PW - 6, -11, "DN-BANG");
            Col = 0; Y = ColTop = -Top;
        }

        /// <summary>
        /// Column 1 starts from ColTop rather than the page top, so a wide table that moved ColTop
        /// is not overdrawn.
        /// </summary>
        void NextCol()
        {
            if (Col == 0) { Col = 1; Y = ColTop; }
            else NewPage();
        }

        /// <summary>
        /// Content of height h fits when its bottom stays at or above −(PH − Bot), i.e. −198.
        /// </summary>
        bool Fits(double h) => Y - h >= -(PH - Bot);
        public void Need(double h) { if (!Fits(h)) NextCol(); }
        /// <summary>
        /// Content spanning both columns cannot start in column 1, so it always forces a new page
        /// there, as it does when h does not fit.
        /// </summary>
        public void Wide(double h = 40) { if (Col == 1 || !Fits(h)) NewPage(); }

        public void H1(string s)
        {
            // Reserves room below the heading (48, or 30 when compressed) so a heading is not left
            // alone at the bottom of a column.
            Need(K < 1 ? 30 : 48);
            Y -= 2.5;
            g.T(s, X0, Y - 1.8, 3.4);
            Y -= 6.5;
        }

        public void H2(string s)
        {
            // Reserves 28 below a subheading for the same reason.
            Need(28);
            Y -= 1.0;
            g.T(s, X0, Y - 1.5, 2.8);
            Y -= 5.0;
        }

        public void P(string s, bool dash = false, double h = 2.3)
        {
            // Dashed paragraphs are indented 4, and the wrap width is reduced by the same amount.
            var ind = dash ? 4.0 : 0;
            var first = true;
            foreach (var ln in Wrap(s, ColW - ind, h))
            {
                // Line spacing is 1.75·h, or 1.6·h when compressed; e.g. h = 2.3 gives 4.025 per
                // line.
                var lh = h * (K < 1 ? 1.6 : 1.75);
                // Fit is checked line by line, so a long paragraph may continue in the next column
                // or on the next page.
                Need(lh);
                if (dash && first) g.T("-", X0 + 1, Y - h * 0.6, h);
                g.T(ln, X0 + ind, Y - h * 0.6, h);
                Y -= lh;
                first = false;
            }
            // Small gap after the paragraph, tighter when compressed.
            Y -= K < 1 ? 0.5 : 0.8;
        }

        /// <summary>Bảng dính trong cột hiện tại; cột chữ nhỏ thì bảng hơi nhỏ, còn chữ thì gọn.</summary>
        public void Tab(double[] w, List<string[]> rows, double rh = 5.6, int[]? al = null,
            HashSet<int>? bold = null, bool wide = false)
        {
            // Wide tables span both columns and so are never started in column 1.
            if (wide && Col == 1) NewPage();
            // Row height shrinks with K, which is how a compressed layout saves space in tables.
            rh *= K;
            var i = 1; // bỏ dòng tiêu đề, sẽ lặp lại ở bảng nối khi cần
            while (i < rows.Count)
            {
                // Data rows that fit below Y, less one for the repeated header; e.g. Y = −100, rh
                // = 5.6: floor(98 / 5.6) − 1 = 16.
                var n = (int)Math.Floor((Y - (-(PH - Bot))) / rh) - 1;
                // Fewer than three rows is not worth a fragment, so the table moves to the next
                // column (or page, if wide) and the count is recomputed.
                if (n < 3)
                {
                    if (wide) NewPage();
                    else NextCol();
                    continue;
                }
                // Every fragment repeats the header row rows[0].
                List<string[]> ch = [rows[0]];
                HashSet<int> bb = [];
                for (var k = 0; k < n && i < rows.Count; k++, i++)
                {
                    ch.Add(rows[i]);
                    // Bold indices are remapped from rows to positions inside the fragment, as in
                    // Chunks.
                    if (bold?.Contains(i) == true) bb.Add(ch.Count - 1);
                }
                var h = g.Table(X0, Y, w, ch, rh, al, bb);
                // Cursor moves past the fragment plus a gap of 3.
                Y -= h + 3;
                // A wide table covers both columns, so column 1 must start below it rather than at
                // the page top.
                if (wide) ColTop = Y; // bảng dọc trang mới thì bắt đầu lại từ đầu trang
            }
            Y -= 1;
        }

        static IEnumerable<string> Wrap(string s, double w, double h)
        {
            // Characters per line taken as 0.56·h wide, at least 10; e.g. ColW 173 at h = 2.3
            // gives 134 characters.
            var max = Math.Max(10, (int)(w / (h * 0.56)));
            var line = "";
            foreach (var wd in (s ?? "").Split(' '))
            {
                // Only spaces split words; a word longer than max is placed on its own line
                // without breaking.
                if (line.Length > 0 && line.Length + 1 + wd.Length > max)
                {
                    yield return line;
                    line = wd;
                }
                else line = line.Length == 0 ? wd : line + " " + wd;
            }
            if (line.Length > 0) yield return line;
        }
    }

    /// <summary>
    /// Dàn trang tự FIT: in ở cỡ chuẩn; nếu trang cuối gần như trống thì thử in lại ở cỡ 88 %
    /// và giữ bản có ít trang hơn.
    /// </summary>
    static Flow Fit(Pen g, Func<double, Flow> draw)
    {
        // Made collects every entity of the first attempt so it can be erased as one group if the
        // second attempt wins.
        g.Made = [];
        var s = draw(1);
        // A retry happens only with two or more pages and a sparse last page. LastFill is (Col +
        // used share of the column) / 2, where the column spans PH − Bot + ColTop = 181 from −17.
        // So column 0 with Y = −40 gives 23 / 181 / 2 ≈ 0.06, which triggers a retry, while column
        // 1 with Y = −100 gives ≈ 0.73.
        if (s.Page > 0 && s.LastFill < .25)                       // trang cuối gần như trống
        {
            var first = g.Made;
            g.Made = [];
            var s2 = draw(.88);                                   // thử dóng lại ở 88 %
            // Picks the attempt to discard: the first when the 88 % layout saved a page, otherwise
            // the second, so a tie keeps the standard-size version.
            var use = s2.Page < s.Page ? first : g.Made;          // bản bị xóa
            if (s2.Page < s.Page) s = s2;
            g.X.Erase(use);
        }
        // Tracking stops here so later drawing is not recorded.
        g.Made = null;
        return s;
    }

    /// <summary>Thuyết minh tính toán điện + nước, mỗi bộ vào khổ A3 nhiều cột/trang.</summary>
    public static string Report(DnCtx dnx, XY at)
    {
        // With no floors the reader's message is returned and nothing is drawn.
        var floors = DnCad.ReadFloors(dnx, out var msg);
        if (floors.Count == 0) return msg;
        var S = Scale(dnx);
        var o = Opt;
        var pans = Panels(dnx, floors, out _);
        // Supply and drain results built from the floors, the options and the stacks to keep.
        var R = DnPlumb.Build(floors, o, KeepStacksAll(dnx, floors));
        // Begin erases any earlier "TM" report before the new one is drawn.
        var g = Begin(dnx, "TM", at, S);
        // tự FIT: in ở cỡ chuẩn, chỉ dồn chữ khi trang cuối còn gần như trống
        var fe = Fit(g, k =>
        {
            Flow f = new(g, "THUYẾT MINH TÍNH TOÁN HỆ THỐNG ĐIỆN", k: k);
            General(f, floors, false);
            Electric(f, floors, pans);
            f.H1("4. KẾT LUẬN");
            f.P("Các lộ điện có aptomat In ≥ 1,25·Itt và dây dẫn có dòng cho phép Iz ≥ In; "
                + "sụt áp lớn nhất tính từ công tơ ≤ 5 %. Mặt bằng chiếu sáng, ổ cắm, điều hòa, "
                + "sơ đồ nguyên lý và bảng tính phụ tải kèm theo là cơ sở thi công.", true);
            f.P("Khối lượng vật tư: xem BẢNG THỐNG KÊ VẬT TƯ ĐIỆN NƯỚC — phần A. PHẦN ĐIỆN "
                + "(dây = tuyến × 1,15 + 2,5 m mỗi thiết bị).", true);
            return f;
        });
        var fw = Fit(g, k =>
        {
            // The water pages are numbered after the electrical ones (pageBase = fe.Page + 1) so
            // they continue to the right; this requires the electrical Fit to be final first.
            Flow f = new(g, "THUYẾT MINH TÍNH TOÁN HỆ THỐNG CẤP THOÁT NƯỚC", fe.Page + 1, k);
            General(f, floors, true);
            Water(f, floors, R, o, 3);
            Drain(f, R, 4);
            f.H1("5. KẾT LUẬN");
            f.P("Ống cấp nước chọn theo lưu lượng tính toán, vận tốc trong giới hạn; bồn mái, "
                + "máy bơm đủ nhu cầu dùng nước; ống thoát theo thiết bị và đương lượng thoát. "
                + "Mặt bằng cấp nước, thoát nước và sơ đồ nguyên lý kèm theo là cơ sở thi công.", true);
            f.P("Khối lượng vật tư: xem BẢNG THỐNG KÊ VẬT TƯ ĐIỆN NƯỚC — phần B. PHẦN CẤP THOÁT NƯỚC "
                + "(ống = chiều dài × 1,1 + đoạn đứng).", true);
            return f;
        });
        // Page indices are zero-based, so 2 is added to count both sets; e.g. fe.Page = 2 and
        // fw.Page = 1 give 5 pages.
        var total = fe.Page + fw.Page + 2;
        dnx.Flush();
        return total + " trang thuyết minh (điện + cấp thoát nước)";
    }

    /// <summary>Quy mô công trình và căn cứ thiết kế.</summary>
    static void General(Flow fl, List<DnFloor> floors, bool water)
    {
        // Totals come from the room labels: area sums every room, while bedrooms and WCs are
        // counted by their Kind codes.
        var area = floors.Sum(f => f.Rooms.Sum(r => r.Area));
        var beds = floors.Sum(f => f.Rooms.Count(r => r.Kind == "PN"));
        var wcs = floors.Sum(f => f.Rooms.Count(r => r.Kind == "WC"));
        fl.H1("1. QUY MÔ CÔNG TRÌNH");
        fl.P("Nhà ở " + floors.Count + " tầng (" + string.Join(", ", floors.Select(f => f.Name))
            + "); tổng diện tích sàn sử dụng (theo nhãn phòng) " + Fv(area, 1) + " m²; "
            + beds + " phòng ngủ, " + wcs + " phòng vệ sinh.");
        List<string[]> t =
            [new[] { "Tầng", "Cao độ sàn", "Cao tầng", "Số phòng", "Diện tích (m²)", "Phòng chính" }];
        // Floor elevation and height are held in mm and printed in metres; the last column lists
        // up to four distinct room names, excluding HALL rooms.
        foreach (var f in floors)
            t.Add([f.Name, Dwg.FmtElev(f.Elev / 1000d), Fv(f.H / 1000d, 2) + " m",
                f.Rooms.Count.ToString(IC), Fv(f.Rooms.Sum(r => r.Area), 1),
                string.Join(", ", f.Rooms.Where(r => r.Kind != "HALL").Select(r => r.Name).Distinct().Take(4))]);
        fl.Tab([20, 22, 18, 14, 22, 83], t, 5.4, [0, 1, 1, 1, 2, 0]);
        fl.H1("2. CĂN CỨ THIẾT KẾ");
        // The design-basis list depends on water: one fixed list for the plumbing report and
        // another for the electrical report.
        foreach (var s in water
                     ? new[]
                     {
                         "TCVN 4513:1988 — Cấp nước bên trong — Tiêu chuẩn thiết kế.",
                         "TCVN 4474:1987 — Thoát nước bên trong — Tiêu chuẩn thiết kế.",
                         "Hồ sơ kiến trúc: mặt bằng các tầng, bố trí thiết bị vệ sinh, bếp, giặt.",
                     }
                     : new[]
                     {
                         "QCVN 12:2014/BXD — Quy chuẩn kỹ thuật quốc gia về hệ thống điện của nhà ở và nhà công cộng.",
                         "TCVN 9206:2012 — Đặt thiết bị điện trong nhà ở và công trình công cộng — Tiêu chuẩn thiết kế.",
                         "TCVN 9207:2012 — Đặt đường dẫn điện trong nhà ở và công trình công cộng — Tiêu chuẩn thiết kế.",
                         "TCVN 7447 (IEC 60364) — Hệ thống lắp đặt điện hạ áp; dòng điện cho phép của dây dẫn theo phương pháp lắp đặt B1 (dây luồn ống trong tường).",
                         "Hồ sơ kiến trúc: mặt bằng các tầng, bố trí nội thất.",
                     })
            fl.P(s, true);
    }

    /// <summary>Nhóm điện: giải pháp, công thức, bảng tính sụt áp, cân bằng tải 3 pha (nếu có).</summary>
    static void Electric(Flow fl, List<DnFloor> floors, List<DnPanel> pans)
    {
        fl.H1("3. HỆ THỐNG ĐIỆN");
        // Without panels the section is a single note, and the rest of the electrical calculations
        // are skipped.
        if (pans.Count == 0)
        {
            fl.P("Chưa có bố trí điện trên bản vẽ (chạy DNBT).");
            return;
        }
        // The flagged main panel is used when present, otherwise the first panel; its Three flag
        // selects the three-phase or single-phase wording throughout.
        var main = pans.FirstOrDefault(p => p.Main) ?? pans[0];
        fl.H2("3.1. Giải pháp cấp điện");
        if (main.Three)
        {
            fl.P("Nguồn điện 3 pha 4 dây 380/220 V lấy từ lưới điện hạ áp khu vực qua công tơ 3 pha, "
                + $"cáp {main.Cable} vào tủ điện tổng {main.Code} đặt tại tầng 1 (aptomat tổng "
                + $"{main.Breaker}). Các lộ của tủ tổng và các tủ điện tầng (1 pha 220 V) chia vào "
                + "3 pha L1 / L2 / L3 cho cân tải (bảng 3.6). Mỗi tủ chia lộ chiếu sáng, ổ cắm, "
                + "ổ cắm khu ướt (RCBO 30 mA), lộ riêng cho điều hòa, bình nóng lạnh, bếp từ.", true);
        }
        else
        {
            fl.P("Nguồn điện 1 pha 220 V lấy từ lưới điện hạ áp khu vực qua công tơ, cáp "
                + $"{main.Cable} vào tủ điện tổng {main.Code} đặt tại tầng 1; từ tủ tổng cấp tới các "
                + "tủ điện tầng. Mỗi tủ chia lộ chiếu sáng, ổ cắm, ổ cắm khu ướt (RCBO 30 mA), lộ "
                + "riêng cho điều hòa, bình nóng lạnh, bếp từ.", true);
        }
        fl.P("Dây dẫn dùng dây đơn CV (ruột đồng cách điện PVC 450/750 V): mỗi lộ 2 dây pha + trung "
            + "tính và 1 dây tiếp địa (vàng sọc xanh), luồn ống PVC chôn tường, đi trần. Hệ thống "
            + "nối đất an toàn có điện trở R ≤ 4 Ω.", true);
        fl.P("Chiếu sáng theo công năng phòng (đèn âm trần, ốp trần, đèn chống ẩm khu vệ sinh, đèn "
            + "tường ban công); công tắc cạnh cửa phía tay nắm, h = 1,25 m; phòng ngủ có công tắc "
            + "đảo chiều đầu giường. Ổ cắm h = 0,4 m (mặt bếp, bàn 1,1 m; khu ướt dùng ổ chống "
            + "nước có nắp).", true);

        fl.H2("3.2. Công thức tính toán");
        fl.P("Công suất tính toán lộ: Ptt = Ks · ΣPđ; ổ cắm tính 300 W/ổ, Ks = max(0,4; 1,2/√n) "
            + "(n: số ổ); chiếu sáng Ks = 1; thiết bị riêng Ks = 1.", true);
        fl.P("Dòng điện tính toán: Itt = Ptt / (U · cosφ), U = 220 V; cosφ: chiếu sáng 0,9, "
            + "ổ cắm / điều hòa 0,85, bình nóng lạnh 1, bếp từ 0,95.", true);
        fl.P("Aptomat: In ≥ max(Imin; 1,25 · Itt) (Imin: chiếu sáng 10 A, ổ cắm 20 A, "
            + "bình nóng lạnh 20 A, bếp từ 25 A). Dây dẫn: tiết diện nhỏ nhất có Iz ≥ In (bảng B1), "
            + "không nhỏ hơn tối thiểu của loại lộ (chiếu sáng 1,5 mm²; ổ cắm 4 mm²).", true);
        fl.P("Tủ điện: Ptt tủ = Kđt · ΣPtt lộ (Kđt theo số lộ: ≤ 3 lộ 1; ≤ 5 lộ 0,9; ≤ 9 lộ 0,8; "
            + "> 9 lộ 0,7; tủ tổng cấp ≥ 3 tủ tầng Kđt ≤ 0,65); aptomat tổng In ≥ Itt tủ.", true);
        // The three-phase service-cable formula is appended only when the main panel is
        // three-phase.
        fl.P("Sụt áp: ΔU% = 2 · L · Itt · ρ / (S · U) · 100 % (mạch 1 pha), ρ = 0,0225 Ω·mm²/m"
            + (main.Three ? "; cáp nguồn 3 pha cân tải: ΔU% = L · Ipha · ρ / (S · 220) · 100 %" : "")
            + "; L lộ nhánh = 1,15 × khoảng cách theo hai phương từ tủ tới thiết bị xa nhất + 3 m; "
            + "tổng sụt áp từ công tơ tới thiết bị xa nhất ≤ 5 %.", true);

        // Keeps the Iz intro sentence together with the short table that follows it.
        fl.Need(26);
        fl.P("Dòng điện cho phép Iz của dây đồng cách điện PVC luồn ống trong tường (phương pháp "
            + "B1, 2 dây mang tải, 30 °C):");
        // Two-row table of the first seven conductor sizes and their permitted currents, taken
        // from the DnCalc arrays.
        List<string[]> a =
        [
            ["S (mm²)", ..DnCalc.Sizes.Take(7).Select(v => DnCalc.S(v))],
            ["Iz (A)", ..DnCalc.Iz.Take(7).Select(v => Fv(v, 1))],
        ];
        fl.Tab([25, 22, 22, 22, 22, 22, 22, 22], a, 5.4, [0, 1, 1, 1, 1, 1, 1, 1]);

        fl.H2("3.3. Mật độ công suất chiếu sáng");
        List<string[]> t =
            [new[] { "Tầng", "Phòng", "S (m²)", "Số đèn", "P (W)", "W/m²" }];
        // Lighting density uses each panel's lighting circuits (Kind "L"), keeping devices of
        // group 'L' that carry a room name; panels whose floor is not found are skipped.
        foreach (var p in pans)
        {
            var f = floors.FirstOrDefault(x => x.Code == p.Floor);
            if (f == null) continue;
            foreach (var g in p.Circuits.Where(c => c.Kind == "L")
                                        .SelectMany(c => c.Devs)
                                        .Where(d => d.Grp == 'L' && d.RoomName != "")
                                        .GroupBy(d => d.RoomName))
            {
                // Area sums all rooms on the floor with that name, so rooms sharing a name are
                // combined into one line.
                var m2 = f.Rooms.Where(r => r.Name == g.Key).Sum(r => r.Area);
                var w = g.Sum(d => d.Pw);
                // W/m² is left blank for areas of 0.5 m² or less, avoiding huge ratios from tiny
                // or unlabelled rooms.
                t.Add([f.Name, g.Key, Fv(m2, 1), g.Count().ToString(IC),
                    Fv(w, 0), m2 > .5 ? Fv(w / m2, 1) : ""]);
            }
        }
        fl.Tab([22, 62, 20, 18, 26, 22], t, 5.2, [0, 0, 2, 1, 2, 2]);
        // The following voltage-drop table is wide, so this ensures it starts on a page with room.
        fl.Wide();

        fl.H2("3.4. Bảng tính chọn aptomat, dây dẫn và kiểm tra sụt áp");
        var mainDu = main.Three ? DuPct(15, main.I, main.S) / 2 : DuPct(15, main.I, main.S);
        List<string[]> du =
            [new[]{ "Tủ", "Lộ", "Pha", "Tên phụ tải", "Ptt (W)", "Itt (A)", "Aptomat",
                "Dây dẫn", "Iz (A)", "L (m)", "ΔU lộ %", "ΔU từ công tơ %", "Kết luận" }];
        // Rows for the service cable and each sub-panel feeder are marked bold, and worst tracks
        // the highest cumulative drop among the final circuits.
        var dg = new HashSet<int>();
        double worst = 0; string worstW = "";
        // Main panel first, then by floor order; a panel whose floor is not found gets index −1
        // and sorts before the others.
        var pl = pans.OrderBy(p => p.Main ? 0 : 1)
                     .ThenBy(p => floors.FindIndex(f => f.Code == p.Floor)).ToList();
        // Iz comes from the exact cable size; the row passes when the breaker rating In does not
        // exceed Iz (with a 1e-6 tolerance).
        du.Add([main.Code, "", main.Three ? "3P" : "1P",
            "Cáp nguồn từ công tơ", Fv(main.Ptt, 0), Fv(main.I, 1), main.Breaker, main.Cable,
            Fz(IzOf(main.S)), "15", Fv(mainDu, 2), Fv(mainDu, 2),
            main.In <= IzOf(main.S) + 1e-6 ? "Đạt" : "Tăng dây"]);
        dg.Add(du.Count - 1);
        foreach (var p in pl)
        {
            var f = floors.FirstOrDefault(x => x.Code == p.Floor);
            double subMain;
            if (!p.Main)
            {
                // The feeder circuit on the main panel is the one coded "F" plus the sub-panel's
                // floor code.
                var feeder = main.Circuits.FirstOrDefault(c => c.Kind == "F" && c.Code == "F" + p.Floor);
                // Feeder length is the floor's height above the first floor in metres plus 8, or
                // 12 when the floor is missing; e.g. elevation 6600 mm gives 14.6 m.
                var runF = f != null ? Math.Abs(f.Elev - floors[0].Elev) / 1000d + 8 : 12;
                var duF = DuPct(runF, p.I, p.S);
                // Drops accumulate: service cable plus feeder gives the drop at the sub-panel,
                // which its circuits then add to.
                subMain = mainDu + duF;
                du.Add([main.Code, feeder?.Code ?? "", p.Ph > 0 ? "L" + p.Ph : "", "Cấp " + p.Code,
                        Fv(p.Ptt, 0), Fv(p.I, 1), p.Breaker, p.Cable, Fz(IzOf(p.S)),
                        Fv(runF, 1), Fv(DuPct(runF, p.I, p.S), 2), Fv(subMain, 2),
                        p.In <= IzOf(p.S) + 1e-6 ? "Đạt" : "Tăng dây"]);
                dg.Add(du.Count - 1);
            }
            else subMain = mainDu;
            // Feeder circuits were already covered by the sub-panel rows, so only final circuits
            // are listed here.
            foreach (var c in p.Circuits.Where(x => x.Kind != "F"))
            {
                // Run is 1.15 × the largest horizontal-plus-vertical distance (mm) from panel to
                // device, in metres, plus 3; e.g. 4000 + 3000 mm gives 1.15·7 + 3 = 11.05 m. A
                // circuit with no devices gets 0.
                var run = c.Devs.Count == 0 ? 0 :
                    1.15 * c.Devs.Max(d => Math.Abs(d.P.X - p.P.X) + Math.Abs(d.P.Y - p.P.Y)) / 1000 + 3;
                var du2 = DuPct(run, c.I, c.S);
                var total = subMain + du2;
                if (total > worst) { worst = total; worstW = p.Code + " / " + c.Code + " " + c.Name; }
                // A circuit passes only if its breaker is within Iz and the total drop from the
                // meter is at most 5 %.
                var ok = c.In <= IzOf(c.S) + 1e-6 && total <= 5;
                // Circuits without their own phase inherit the panel's phase.
                var phc = c.Ph > 0 ? c.Ph : p.Ph;
                du.Add([p.Code, c.Code, phc > 0 ? "L" + phc : "", c.Name,
                    Fv(c.Ptt, 0), Fv(c.I, 1), c.Breaker, c.Cable, Fz(IzOf(c.S)),
                    Fv(run, 1), Fv(DuPct(run, c.I, c.S), 2), Fv(total, 2),
                    ok ? "Đạt" : total > 5 ? "Sụt áp lớn" : "Tăng dây"]);
            }
        }
        fl.Tab([17, 12, 10, 60, 18, 15, 44, 38, 14, 14, 18, 26, 22], du, 5.2,
            [0, 1, 1, 0, 2, 2, 0, 0, 2, 2, 2, 2, 1], dg, true);
        fl.P($"Sụt áp lớn nhất từ công tơ: {Fv(worst, 2)} % ({worstW}) "
            + (worst <= 5 ? "≤ 5 % — đạt." : "> 5 % — tăng tiết diện dây lộ / cáp cấp tủ."), true);

        fl.H2("3.5. Tổng hợp phụ tải các tủ điện");
        List<string[]> tt =
            [new[] { "Tủ", "Số lộ", "ΣPtt lộ (W)", "Kđt", "Ptt (W)", "Itt (A)", "Aptomat tổng",
                "Dây / cáp vào" }];
        foreach (var p in pl)
            tt.Add([p.Code, p.Circuits.Count.ToString(IC), Fv(p.P0, 0), Fv(p.Kdt, 2), Fv(p.Ptt, 0),
                Fv(p.I, 1), p.Breaker, p.Cable]);
        fl.Tab([18, 12, 22, 12, 20, 16, 30, 49], tt, 5.4, [0, 1, 2, 1, 2, 2, 0, 0]);
        // Above 11 kW on a single-phase supply the text recommends a three-phase connection.
        fl.P($"Tổng công suất tính toán toàn nhà Ptt = {Fv(main.Ptt / 1000, 2)} kW, "
            + $"Itt = {Fv(main.I, 1)} A → aptomat tổng {main.Breaker}, cáp nguồn {main.Cable}."
            + (main.Three ? "" : (main.Ptt > 11000
                ? " Công suất > 11 kW: nên xin cấp điện 3 pha (ô Nguồn điện trên bảng Điện nước), "
                  + "chia đều phụ tải các tầng / lộ cho 3 pha."
                : " Cấp điện 1 pha là phù hợp.")), true);

        if (main.Three)
        {
            fl.H2("3.6. Cân bằng tải 3 pha");
            fl.P("Lộ 1 pha của tủ tổng (lộ riêng tầng 1, cấp các tủ tầng) xếp từ lớn tới nhỏ, mỗi lộ "
                + "vào pha đang có tổng công suất nhỏ nhất. Dòng pha Ipha = Kđt · ΣPtt pha / (220 · 0,85).", true);
            List<string[]> ph =
                [new[] { "Pha", "Các lộ / tủ", "ΣPtt (W)", "Kđt · ΣPtt (W)", "Ipha (A)" }];
            for (var k = 0; k < 3; k++)
            {
                // Each phase row lists the main panel's circuits assigned to it; feeders are shown
                // by name with "Cấp " removed, others by code, and the phase totals come from PhP
                // and PhI.
                var cs = main.Circuits.Where(c => c.Ph == k + 1).ToList();
                ph.Add(["L" + (k + 1), string.Join(", ",
                    cs.Select(c => c.Kind == "F" ? c.Name.Replace("Cấp ", "") : c.Code)),
                    Fv(cs.Sum(c => c.Ptt), 0), Fv(main.PhP[k], 0), Fv(main.PhI[k], 1)]);
            }
            fl.Tab([14, 75, 28, 32, 26], ph, 5.4, [1, 0, 2, 2, 2]);
            // Unbalance is a fraction, printed as a percentage, and it passes at 0.2 or less.
            fl.P($"Độ lệch tải giữa các pha (Imax − Imin) / Imax = {Fv(DnCalc.Unbalance(main) * 100, 0)} %"
                + (DnCalc.Unbalance(main) <= .2 ? " — đạt (≤ 20 %)." : " — lớn, nên đổi pha một số lộ trên sơ đồ khi thi công."), true);
        }
    }

    /// <summary>
    /// Exact lookup in the size table; a size not in the table returns 0, so any In &gt; 0 then
    /// fails the Iz check.
    /// </summary>
    static double IzOf(double s)
    {
        var i = Array.IndexOf(DnCalc.Sizes, s);
        return i < 0 ? 0 : DnCalc.Iz[i];
    }

    /// <summary>
    /// Single-phase drop with ρ = 0.0225 and 220 V, returned in percent; a size of zero or less
    /// gives 0 instead of dividing by it.
    /// </summary>
    static double DuPct(double L, double I, double S)
        => S <= 0 ? 0 : 2 * L * I * .0225 / S / 220 * 100;

    /// <summary>Mục cấp nước: giải pháp, nhu cầu dùng nước, lưu lượng và chọn ống.</summary>
    static void Water(Flow fl, List<DnFloor> floors, DnPlumbResult R, DnOpt o, int sec)
    {
        fl.H1(sec + ". HỆ THỐNG CẤP NƯỚC");
        var people = DnPlumb.People(floors);
        // Daily demand is 150 L per person, converted to m³, and the peak day is 1.3 × that; e.g.
        // 8 people give 1.2 and 1.56 m³.
        var qday = people * 150d / 1000;
        var qmax = qday * 1.3;
        var nHot = R.HeaterOf.Count;
        var hPump = DnPlumb.PumpHead(floors);
        // The tank option is in litres and is compared in m³.
        var tank = o.Tank / 1000d; // m3
        fl.H2(sec + ".1. Giải pháp cấp nước");
        fl.P("Nước sạch từ mạng cấp nước khu vực qua đồng hồ vào bể ngầm, máy bơm đưa lên bồn inox "
            + "trên mái; từ bồn mái cấp tự chảy xuống các tầng theo các trục cấp ("
            + string.Join(", ", R.Stacks.Where(s => s.Sys == "C").Select(s => s.Code)) + "), mỗi nhánh "
            + "vào phòng có van khóa. Nước nóng: bình nóng lạnh cục bộ tại các phòng vệ sinh có sen / "
            + "bồn tắm (" + nHot + " bình 30 L, 2,5 kW).", true);
        fl.P("Ống cấp nước PPR: nước lạnh PN10, nước nóng PN20; ống nhánh vào thiết bị Ø20.", true);

        fl.H2(sec + ".2. Nhu cầu dùng nước, bồn mái, máy bơm");
        fl.P($"Số người tính toán N = 2 người/phòng ngủ = {people} người; tiêu chuẩn dùng nước "
            + $"q = {Fv(150, 0)} l/người.ngày đêm.", true);
        fl.P($"Lượng nước ngày trung bình Qngđ = N · q = {Fv(qday, 2)} m³/ngđ; ngày dùng nhiều nhất "
            + $"Qngđ.max = Kng · Qngđ = {Fv(1.3, 1)} × {Fv(qday, 2)} = {Fv(qmax, 2)} m³/ngđ.", true);
        // Half the peak-day volume rounded up to 0.1 m³; e.g. 0.78 becomes 0.8.
        var gh = Math.Ceiling(0.5 * qmax * 10) / 10;
        // The 1e-6 margin lets a tank exactly equal to the requirement pass.
        fl.P($"Bồn mái (bơm tự động theo phao, ~2 lần/ngày): V ≥ 0,5 · Qngđ.max = {Fv(gh, 2)} m³ "
            + $"→ chọn bồn inox {o.Tank} L" + (tank + 1e-6 >= gh ? " (đạt)."
            : " — CHƯA ĐỦ, tăng dung tích bồn (ô Bồn nước mái trên bảng Điện nước)."), true);
        fl.P($"Máy bơm: Qb ≥ Vbồn / 1 h = {Fv(tank, 1)} m³/h; cột áp "
            + $"Hb = 1,2 · Hhh + Htd = {Fv(hPump, 0)} m (Hhh: từ đáy bể ngầm tới miệng xả bồn mái; "
            + "20 % tổn thất; áp lực tự do 2 m).", true);

        fl.H2(sec + ".3. Lưu lượng tính toán, chọn đường kính ống");
        fl.P("Lưu lượng tính toán theo đương lượng (TCVN 4513:1988, nhà ở): "
            + "q = 0,2 · a · √N + K · N (l/s), a = 2,15, K = 0,002; không lớn hơn tổng lưu lượng "
            + "các thiết bị. Vận tốc v ≤ 1,5 m/s trên trục, ≤ 2 m/s trên nhánh.", true);
        List<string[]> a =
        [
            new[] { "Thiết bị", "Đương lượng N", "Số lượng", "Cấp nóng" },
            ..R.Fix.Where(x => x.Spec.Fu > 0).GroupBy(x => x.Spec.Name).Select(
                g => new[] { g.Key, Fv(g.First().Spec.Fu, 2), g.Count().ToString(IC),
                    g.First().Spec.Hot ? "có" : "" }),
        ];
        fl.Tab([60, 32, 30, 30], a, 5.2, [0, 2, 1, 1]);

        List<string[]> b =
            [new[] { "Trục", "Đoạn tới tầng", "ΣN", "q (l/s)", "Ống PPR", "v (m/s)" }];
        // Each supply stack is walked from its top floor Z1 down to Z0. The segment at floor z
        // carries the fixture units of its fixtures on that floor and below, so the load grows
        // toward the top.
        foreach (var s in R.Stacks.Where(s => s.Sys == "C").OrderBy(s => s.Code))
            for (var z = s.Z1; z >= s.Z0; z--)
            {
                var n = R.Fix.Where(x => x.Supply == s.Code && x.Floor <= z).Sum(x => x.Spec.Fu);
                // Floors with no load on this stack are left out of the table.
                if (n <= 0) continue;
                var inflow = DnPlumb.Q(n);
                // The diameter defaults to 0 when the stack has none stored for the floor, and the
                // pipe and velocity cells are then left blank.
                s.D.TryGetValue(z, out var d);
                b.Add([s.Code, floors[z].Name, Fv(n, 2), Fv(inflow, 3),
                    d > 0 ? "Ø" + Fv(d, 0) : "", d > 0 ? Fv(DnPlumb.Velocity(inflow, d), 2) : ""]);
            }
        fl.Tab([18, 40, 22, 24, 28, 24], b, 5.2, [1, 0, 2, 2, 1, 2]);

        List<string[]> c =
            [new[] { "Tầng", "Phòng", "Thiết bị", "ΣN", "q (l/s)", "Ống", "v (m/s)" }];
        // One row per room, keyed by floor and room index; only fixtures with fixture units and an
        // assigned supply stack are included.
        foreach (var g in R.Fix.Where(x => x.Spec.Fu > 0 && x.Supply != "")
                                .GroupBy(x => x.Floor + ":" + x.Room).OrderBy(g => g.First().Floor))
        {
            var x = g.First();
            var n = g.Sum(v => v.Spec.Fu);
            var q = DnPlumb.Q(n);
            // Branch diameter for the room's total units comes from DnPlumb.Ppr, and the velocity
            // is checked at that diameter.
            var dia = DnPlumb.Ppr(n, 2, 25);
            c.Add([floors[x.Floor].Name, floors[x.Floor].Rooms[x.Room].Name, FixList(g),
                Fv(n, 2), Fv(q, 3), "Ø" + Fv(dia, 0), Fv(DnPlumb.Velocity(q, dia), 2)]);
        }
        fl.Tab([18, 26, 58, 16, 18, 16, 18], c, 5.2, [0, 0, 0, 2, 2, 1, 2]);
    }

    /// <summary>Mục thoát nước: giải pháp, ống nhánh theo thiết bị, trục đứng.</summary>
    static void Drain(Flow fl, DnPlumbResult R, int n)
    {
        fl.H1(n + ". HỆ THỐNG THOÁT NƯỚC");
        fl.H2(n + ".1. Giải pháp thoát nước");
        fl.P("Thoát nước xí (TX) riêng xuống bể tự hoại 3 ngăn; thoát nước rửa (TR: lavabo, sen tắm, "
            + "phễu thu, chậu rửa, máy giặt) xuống hố ga; ống thông hơi (TH) nối các trục thoát, vượt "
            + "mái ≥ 0,6 m có chụp; thoát nước mưa (TM) từ mái, ban công, sân thượng xuống hố ga thoát "
            + "nước mưa.", true);
        fl.P("Ống thoát dùng uPVC; ống nhánh nằm ngang có độ dốc i theo đường kính: "
            + "Ø ≤ 60: 3 %; Ø ≤ 90: 2,5 %; Ø110: 2 %; nối ống bằng chếch 45° và tê xiên, có cửa thăm / "
            + "ống kiểm tra ở chân trục.", true);
        fl.H2(n + ".2. Đường kính ống nhánh theo thiết bị");
        // Fixture types with a drain code are listed once each; code 'X' is reported as toilet
        // drainage and any other code as wash drainage.
        List<string[]> a =
        [
            new[] { "Thiết bị", "Hệ thoát", "Ø nhánh (mm)", "Độ dốc i", "Đương lượng thoát", "Số lượng" },
            ..R.Fix.Where(x => x.Spec.Drain != ' ').GroupBy(x => x.Spec.Name).Select(
                sq => { var s = sq.First().Spec;
                    return new[] { sq.Key, s.Drain == 'X' ? "Thoát xí" : "Thoát rửa",
                    Fv(s.Dd, 0), DnPlumb.Pct(DnPlumb.Slope(s.Dd)), Fv(s.Dfu, 0),
                    sq.Count().ToString(IC) }; }),
        ];
        fl.Tab([40, 24, 26, 20, 34, 24], a, 5.2, [0, 0, 1, 1, 1, 1]);

        fl.H2(n + ".3. Trục đứng");
        List<string[]> b =
            [new[] { "Trục", "Hệ", "Từ – tới tầng", "Số TB", "ΣĐL thoát", "Ø trục (mm)" }];
        // Non-supply stacks are ordered toilet, wash, vent, then rain, and by code within each
        // system.
        foreach (var s in R.Stacks.Where(s => s.Sys != "C").OrderBy(
                     s => s.Sys == "X" ? 0 : s.Sys == "R" ? 1 : s.Sys == "H" ? 2 : 3).ThenBy(s => s.Code))
        {
            // Stacks with no fixtures attached (vent or rain) leave the count and drainage-unit
            // cells blank.
            var fs = R.Fix.Where(x => x.Stack == s.Code).ToList();
            b.Add([s.Code, s.Sys == "X" ? "Thoát xí" : s.Sys == "R" ? "Thoát rửa"
                : s.Sys == "H" ? "Thông hơi" : "Thoát mưa",
                R.Floors[s.Z0].Name + " – " + R.Floors[s.Z1].Name,
                fs.Count > 0 ? fs.Count.ToString(IC) : "",
                fs.Count > 0 ? Fv(fs.Sum(x => x.Spec.Dfu), 0) : "", Fv(s.Dmax, 0)]);
        }
        fl.Tab([16, 26, 44, 18, 26, 26], b, 5.2, [1, 0, 0, 1, 1, 1]);
        fl.P("Trục thoát xí Ø110 (≥ đường kính ống nhánh xí); trục thoát rửa Ø90, tổng đương lượng "
            + "thoát > 16 dùng Ø110; trục thông hơi Ø76 (nhà > 4 tầng Ø90); thoát mưa Ø90.", true);
    }



    /// <summary>
    /// Integer format with vi-VN digit grouping; F1 and F2 give one or two decimals with a comma
    /// mark.
    /// </summary>
    static string F0(double v) => v.ToString("#,0", CultureInfo.GetCultureInfo("vi-VN"));
    static string F1(double v) => v.ToString("0.0", IC).Replace('.', ',');
    static string F2(double v) => v.ToString("0.00", IC).Replace('.', ',');

    /// <summary>
    /// Erases only entities tagged SODO with this exact kind, so re-running one sheet replaces that
    /// sheet and leaves the other sheets' output untouched.
    /// </summary>
    static Pen Begin(DnCtx x, string kind, XY at, double S)
    {
        DnCad.Prepare(x, true);
        DnCad.EraseWhere(x, a => a[0] == "SODO" && a.Length > 1 && a[1] == kind);
        return new Pen(x, kind, at, S);
    }

    // ============================== BẢN VẼ SƠ ĐỒ NGUYÊN LÝ ==============================

    /// <summary>Sơ đồ nguyên lý cấp điện: bảng đơn + bảng phụ tải.</summary>
    public static string ElecDiagram(DnCtx dnx, XY at)
    {
        var floors = DnCad.ReadFloors(dnx, out var msg);
        if (floors.Count == 0) return msg;
        var S = Scale(dnx);
        var pans = Panels(dnx, floors, out var warn);
        // The context is flushed even when there is nothing to draw.
        if (pans.Count == 0) { dnx.Flush(); return "Chưa có bố trí điện (chạy DNBT trước)."; }
        var g = Begin(dnx, "DIEN", at, S);

        // Same order as the report: main panel first, then by floor.
        var ordered = pans.OrderBy(p => p.Main ? 0 : 1)
                          .ThenBy(p => floors.FindIndex(f => f.Code == p.Floor)).ToList();
        const double PanelGap = 126; // khoảng cách ngang giữa các tủ trên sơ đồ nguyên lý
        var x0 = 0.0;
        var maxH = 0.0;
        // Panels are drawn three per group; each panel is 126 to the right of the previous one,
        // with an extra 54 between groups. E.g. with four panels they sit at 0, 126, 252 and 432,
        // and maxH keeps the tallest frame.
        for (var s0 = 0; s0 < ordered.Count; s0 += 3)
        {
            var grp = ordered.Skip(s0).Take(3).ToList();
            g.T("SƠ ĐỒ NGUYÊN LÝ CẤP ĐIỆN" + (s0 > 0 ? " (TIẾP)" : "") + " — "
                + string.Join(", ", grp.Select(p => p.Code)), x0, 12, 5);
            foreach (var p in grp)
            {
                maxH = Math.Max(maxH, PanelDiagram(g, p, x0, 0, floors));
                x0 += PanelGap;
            }
            x0 += 54;
        }

        // phụ tải các tủ, phân trang theo tủ
        var yt = -maxH - 40;
        List<string[]> rows =
           [new[] { "STT", "Tủ", "Lộ", "Pha", "Tên phụ tải", "Số TB", "P (W)", "Ks", "Ptt (W)",
               "cosφ", "Itt (A)", "Aptomat", "Dây dẫn" }];
        var dg = new HashSet<int>();
        var stt = 0;
        foreach (var p in ordered)
        {
            // One row per circuit with a running number; feeder circuits (Kind "F") show no device
            // count.
            foreach (var c in p.Circuits)
                rows.Add([(++stt).ToString(IC), p.Code, c.Code, Pha(c.Ph > 0 ? c.Ph : p.Ph), c.Name,
                    c.Kind == "F" ? "" : c.Points.ToString(IC), F0(c.P), F2(c.Ks), F0(c.Ptt),
                    F2(c.Cos), F1(c.I), c.Breaker, c.Cable]);
            // rows.Count before the Add is the index of the total row, which is marked bold.
            dg.Add(rows.Count);
            rows.Add(["", p.Code, "", p.Three ? "3P" : Pha(p.Ph), "TỔNG " + p.Code + " (Kđt = "
                + F2(p.Kdt) + ")", "", F0(p.P0), F2(p.Kdt), F0(p.Ptt),
                "0,85", F1(p.I), p.Breaker, p.Cable]);
            // A three-phase panel adds one bold row per phase with its diversified load and
            // current.
            if (p.Three)
            {
                for (var k = 0; k < 3; k++)
                {
                    dg.Add(rows.Count);
                    rows.Add(["", p.Code, "", Pha(k + 1), "Pha L" + (k + 1)
                        + " (Kđt · ΣPtt các lộ của pha)", "", "", "",
                        F0(p.PhP[k]), "0,85", F1(p.PhI[k]), "", ""]);
                }
            }
        }
        // maxH 203 with tail 17 leaves room under the last table for the three note lines at 6, 10
        // and 14 below it.
        var chunks = g.Chunks(0, yt, "BẢNG TÍNH PHỤ TẢI", [10, 20, 12, 9, 62, 12,
            18, 10, 18, 11, 14, 36, 44], rows, 6, [1, 1, 1, 1, 0, 1, 2, 1, 2, 1, 2, 0, 0], dg,
            203, 60, 17);
        // Notes are aligned with the left edge of the last table and placed under its bottom.
        var lastTop = chunks[^1][0];
        var lastBot = chunks[^1][3];
        g.T("Ghi chú: Itt = Ptt / (220·cosφ); aptomat ≥ 1,25·Itt; dây CV = dây đơn ruột đồng cách "
            + "điện PVC (Cu/PVC 450/750 V), 2 dây pha + trung tính, E dây tiếp địa (vàng sọc xanh), "
            + "luồn ống chôn tường theo TCVN 9207:2012 (dòng cho phép phương pháp B1); dây ổ cắm "
            + $"≥ {DnCalc.S(Opt.SocketWire)} mm²;", lastTop, lastBot - 6, 2.2);
        g.T("lộ ổ cắm khu ướt, bình nóng lạnh dùng RCBO 30 mA; ổ cắm 300 W/ổ, hệ số Ks theo số ổ; "
            + "điều hòa theo diện tích phòng.", lastTop, lastBot - 10, 2.2);
        // A missing main panel skips both supply notes.
        var main = ordered.FirstOrDefault(p => p.Main);
        if (main?.Three == true)
            g.T("Nguồn 3 pha 4 dây 380/220 V: các lộ của tủ tổng và các tủ tầng (1 pha) chia vào L1 / "
                + $"L2 / L3 cho cân tải; dòng pha lớn nhất {F1(main.I)} A, độ lệch tải giữa các pha "
                + $"{F0(DnCalc.Unbalance(main) * 100)} %.", lastTop, lastBot - 14, 2.2);
        else if (main != null && main.Ptt > 11000)
            g.T($"Tổng công suất tính toán {F1(main.Ptt / 1000)} kW > 11 kW: nên xin cấp điện 3 pha "
                + "(chia đều phụ tải các tầng / lộ cho 3 pha) — sơ đồ trên tính 1 pha.", lastTop, lastBot - 14, 2.2);
        dnx.Flush();
        // The load figure uses the main panel, falling back to the first panel; panel warnings are
        // appended one per line.
        return pans.Count + " tủ, " + pans.Sum(p => p.Circuits.Count) + " lộ; tổng Ptt tủ tổng "
            + F1((pans.FirstOrDefault(p => p.Main) ?? pans[0]).Ptt / 1000) + " kW"
            + (warn.Count > 0 ? "\n" + string.Join("\n", warn) : "");
    }

    /// <summary>Vẽ một tủ theo sơ đồ một sợi: vạch lộ, sứ aptomat, nhãn dây, phía tải nhãn thiết bị.</summary>
    static double PanelDiagram(Pen g, DnPanel p, double x0, double y0, List<DnFloor> floors)
    {
        // Vertical bus axis 22 in from the frame's left edge.
        var xT = x0 + 22;                 // trục thanh cái
        var n = p.Circuits.Count;
        g.T("TỦ ĐIỆN " + p.Code + (p.Three ? " — 3 PHA" : p.Ph > 0 ? " — PHA L" + p.Ph : ""),
            x0, y0 + 2, 2.8);
        g.T("Ptt = " + F1(p.Ptt / 1000) + " kW; "
            + (p.Three ? "Ipha = " + string.Join(" / ", p.PhI.Select(v => F1(v)))
                + " A (L1 / L2 / L3)"
              : "Itt = " + F1(p.I) + " A"),
            x0, y0 - 3, 2.2);
        // The bus starts 30 below the title; the incoming line comes down to the main breaker at
        // busY + 12.
        var busY = y0 - 30;               // thanh cái phân phối
        g.L(xT, y0 - 8, xT, busY + 12, "DN-SODO-DAM");   // dây dẫn vào thanh cái
        g.T(p.Main ? p.Three ? "Từ công tơ EVN 3 pha 380/220 V"
                    : "Từ công tơ EVN 1 pha 220 V"
                  : "Từ TĐT" + (p.Ph > 0 ? " (pha L" + p.Ph + ")" : ""),
            xT + 3, y0 - 9, 2.2);
        g.T(p.Cable, xT + 3, y0 - 13, 2);
        // aptomat tổng
        g.Rect(xT - 2, busY + 4, xT + 2, busY + 12);
        g.L(xT - 2, busY + 5.5, xT + 2, busY + 10.5);
        g.T(p.Breaker, xT + 4, busY + 8, 2.2);
        g.L(xT, busY + 4, xT, busY, "DN-SODO-DAM");      // qua aptomat xuống thanh
        // Bus length gives each circuit 10 units, at least one slot; e.g. n = 5 with y0 = 0 gives
        // yEnd = −76, so the frame runs from −88 to 6 and the returned height is 94.
        var yEnd = busY - Math.Max(1, n) * 10 + 4;
        g.L(xT, busY, xT, yEnd, "DN-SODO-DAM");

        for (var i = 0; i < n; i++)
        {
            var c = p.Circuits[i];
            // Circuit i branches at busY − 2 − 10·i.
            var y = busY - 2 - i * 10;
            var rcd = c.Breaker.StartsWith("RCBO");
            g.L(xT, y, xT + 10, y);
            g.Mcb(xT + 10, y, rcd);
            // The outgoing line starts after the breaker glyph, which ends at xT + 18, or after
            // the RCD circle (centre xT + 20, radius 1.2) when the breaker is an RCBO.
            var xr = xT + (rcd ? 21.2 : 18);
            g.L(xr, y, x0 + PanelW - 10, y);
            g.T(c.Breaker, xT + 14, y + 3.4, 1.9, 1);
            g.T(c.Cable, xT + 27, y + 1.6, 1.9);
            // Circuit code and phase sit at the right end, 8 inside the frame.
            g.T(c.Code, x0 + PanelW - 8, y, 2.2);
            if (c.Ph > 0) g.T("pha L" + c.Ph, x0 + PanelW - 8, y - 2.8, 1.7);
            g.T(c.Name + (c.Kind == "F" ? "" : " - " + F0(c.P) + " W"), xT + 27, y - 2.3, 1.9);
        }
        g.L(xT, yEnd, xT, yEnd - 6);                       // đáy thanh cái
        // Earth symbol: three shortening horizontal strokes under the bus.
        g.L(xT - 3, yEnd - 6, xT + 3, yEnd - 6);           // nối đất
        g.L(xT - 2, yEnd - 7, xT + 2, yEnd - 7);
        g.L(xT - 1, yEnd - 8, xT + 1, yEnd - 8);
        g.T("Tiếp địa R ≤ 4Ω", xT + 4, yEnd - 7, 2);
        // khung tủ
        g.Rect(x0, yEnd - 12, x0 + PanelW, y0 + 6, "DN-BANG");
        // Height of the frame drawn, used by the caller to place the load table below.
        return (y0 + 6) - (yEnd - 12);
    }

    /// <summary>Sơ đồ nguyên lý cấp nước — bể ngầm, bồn mái, trục cấp từng tầng.</summary>
    public static string WaterDiagram(DnCtx dnx, XY at)
    {
        var floors = DnCad.ReadFloors(dnx, out var msg);
        if (floors.Count == 0) return msg;
        var S = Scale(dnx);
        var o = Opt;
        // Stacks to keep are read from the drawing before the plumbing result is built.
        var R = DnPlumb.Build(floors, o, KeepStacksAll(dnx, floors));
        var g = Begin(dnx, "NUOC", at, S);
        // Floor spacing shrinks with more floors, e.g. four floors give min(32, 28) = 28. Hs is a
        // static field shared by Lv and both diagrams, so it must be set before they draw.
        Hs = Math.Min(32, 140d / (floors.Count + 1));
        var n = R.Stacks.Count(s => s.Sys == "C");
        WaterSupply(g, R, o, 0, 0);
        // The drainage diagram starts right of the supply diagram: supply width 60 + 70 per stack
        // plus 60, at least 260; e.g. two stacks give exactly 260.
        WaterDrain(g, R, Math.Max(260, 60 + Math.Max(1, n) * 70 + 60), 0);
        dnx.Flush();
        // Fixtures of type PHEU are not counted as water-using devices.
        return R.Stacks.Count + " trục; " + R.Fix.Count(x => x.Type != "PHEU") + " thiết bị dùng nước";
    }

    static string Pha(int k) => k <= 0 ? "" : "L" + k;

    // Cao độ vẽ của tầng z: tầng trên cùng ở -Hs, mỗi tầng dưới thấp thêm Hs
    static double Hs = 32; // khoảng mở rộng mỗi khối trên khổ A3
    /// <summary>
    /// Example with three floors and Hs = 32: floor 2 at −32, floor 0 at −96; the roof line Lv(top)
    /// + Hs falls at 0.
    /// </summary>
    static double Lv(DnPlumbResult R, int z) => -(R.Floors.Count - 1 - z) * Hs - Hs;

    /// <summary>
    /// One line per floor with the uppercase name above and the elevation below, then a roof line
    /// whose elevation is the top floor's level plus its height.
    /// </summary>
    static void Levels(Pen g, DnPlumbResult R, double x0, double w, string roof)
    {
        var top = R.Floors.Count - 1;
        for (var z = 0; z <= top; z++)
        {
            var y = Lv(R, z);
            var f = R.Floors[z];
            g.Pl([[x0, y], [x0 + w, y]], "DN-BANG", .3);
            g.T(f.Name.ToUpper(CultureInfo.GetCultureInfo("vi-VN")), x0, y + 2.5, 2.4);
            g.T(Dwg.FmtElev(f.Elev / 1000d), x0, y - 2.5, 2);
        }
        double ym = Lv(R, top) + Hs;
        g.Pl([[x0, ym], [x0 + w, ym]], "DN-BANG", .3);
        g.T(roof, x0, ym + 2.5, 2.4);
        g.T(Dwg.FmtElev((R.Floors[top].Elev + R.Floors[top].H) / 1000d), x0, ym - 2.5, 2);
    }

    /// <summary>
    /// Groups fixtures by type name, prefixing counts above one, e.g. two of type A and one of type
    /// B give "2 a, b".
    /// </summary>
    static string FixList(IEnumerable<DnFix> fx) => string.Join(", ",
        fx.GroupBy(x => x.Spec.Name).Select(gq =>
            (gq.Count() > 1 ? gq.Count() + " " : "") + gq.Key.ToLowerInvariant()));

    static void WaterSupply(Pen g, DnPlumbResult R, DnOpt o, double x0, double y0)
    {
        var top = R.Floors.Count - 1;
        var cols = R.Stacks.Where(s => s.Sys == "C").OrderBy(s => s.Code).ToList();
        // Width allows 60 for the tank and pump area plus 70 per supply stack.
        var w = 60 + Math.Max(1, cols.Count) * 70;
        g.T("SƠ ĐỒ NGUYÊN LÝ CẤP NƯỚC", x0, y0 + 26, 5);
        Levels(g, R, x0, w, "MÁI");
        double r = Lv(R, top) + Hs;
        // bồn mái
        var bx = x0 + 30;
        g.Rect(bx - 14, r + 4, bx + 14, r + 14, "DN-SODO-DAM");
        g.T("BỒN INOX " + o.Tank + " L", bx, r + 9, 2.2, 1);
        // bơm + bể ngầm
        var pumpX = x0 + 18;
        g.L(pumpX, Lv(R, 0) - 14, pumpX, r + 9, "DN-N-LANH");
        g.L(pumpX, r + 9, bx - 14, r + 9, "DN-N-LANH");
        g.T("Ống bơm lên bồn PPR Ø32", pumpX + 6, Lv(R, 0) - 17, 2);
        g.Rect(pumpX - 4, Lv(R, 0) - 22, pumpX + 4, Lv(R, 0) - 14);
        g.T("BƠM", pumpX, Lv(R, 0) - 18, 1.8, 1);
        g.T("Từ bể ngầm / đồng hồ nước", pumpX - 6, Lv(R, 0) - 26, 2);

        for (var i = 0; i < cols.Count; i++)
        {
            var s = cols[i];
            var cx = x0 + 60 + i * 70;
            // Each stack is fed from the tank along a line at r + 6, then runs down to just above
            // its lowest floor Z0.
            g.L(bx + 14, r + 6, cx, r + 6, "DN-N-LANH");
            g.L(cx, r + 6, cx, Lv(R, s.Z0) + 4, "DN-N-LANH");
            g.Sym("VAN", cx, r + 2, 1, Math.PI / 2, "DN-N-THIETBI");
            g.T(s.Code, cx, r + 9, 2.4, 1);
            for (var z = s.Z0; z <= s.Z1; z++)
            {
                var y = Lv(R, z) + 4;
                s.D.TryGetValue(z, out var d);
                // The stack diameter for each floor is printed half a floor above that floor's
                // branch.
                g.T("Ø" + d.ToString("0", IC), cx - 1.5, y + Hs / 2, 2, 2, 0, "DN-CHU");
                var fx = R.Fix.Where(x => x.Floor == z && x.Supply == s.Code).ToList();
                // Floors where the stack serves no fixtures get only the diameter label, not a
                // branch.
                if (fx.Count == 0) continue;
                g.L(cx, y, cx + 22, y, "DN-N-LANH");
                g.Sym("VAN", cx + 7, y, 1, 0, "DN-N-THIETBI");
                // Branch diameter is taken from the floor's total fixture units on this stack.
                g.T("Ø" + DnPlumb.Ppr(fx.Sum(x => x.Spec.Fu), 2, 25).ToString("0", IC), cx + 14, y + 2.2, 1.9, 1);
                // Each room on the branch gets its own line, stacked 3.2 apart, and rooms with a
                // hot-water fixture are flagged.
                foreach (var p in fx.GroupBy(x => x.Room).Select((gq, k) => (gq, k)))
                {
                    var name = R.Floors[z].Rooms[p.gq.Key].Name;
                    g.T(name + ": " + FixList(p.gq)
                        + (p.gq.Any(x => x.Hot) ? " (+ nóng từ BNL)" : ""),
                        cx + 24, y + p.k * 3.2, 1.9);
                }
            }
        }
        g.T("Ống PPR PN10 (nước lạnh), PN20 (nước nóng); nhánh vào thiết bị Ø20; q = 0,2·a·√N + K·N "
            + "(TCVN 4513:1988, a = 2,15, K = 0,002), v ≤ 1,5 m/s trục, ≤ 2 m/s nhánh.",
            x0, Lv(R, 0) - 34, 2);
    }

    static void WaterDrain(Pen g, DnPlumbResult R, double x0, double y0)
    {
        var top = R.Floors.Count - 1;
        // Drain stacks are grouped by Col, then ordered toilet, wash, vent, rain within a column.
        var cols = R.Stacks.Where(s => s.Sys != "C")
                    .OrderBy(s => s.Col).ThenBy(s => s.Sys == "X" ? 0 : s.Sys == "R" ? 1 : s.Sys == "H" ? 2 : 3).ToList();
        // Column spacing is at most 46 and shrinks to fit about 320 in total, e.g. 10 stacks give
        // 32.
        var cw = Math.Min(46, 320d / Math.Max(1, cols.Count));
        var w = 40 + Math.Max(1, cols.Count) * cw;
        g.T("SƠ ĐỒ NGUYÊN LÝ THOÁT NƯỚC", x0, y0 + 26, 5);
        Levels(g, R, x0, w, "MÁI");
        double rt = Lv(R, top) + Hs;

        for (var i = 0; i < cols.Count; i++)
        {
            var s = cols[i];
            var cx = x0 + 34 + i * cw;
            var pl = s.Sys == "X" ? "DN-N-XI" : s.Sys == "M" ? "DN-N-MUA" : s.Sys == "H" ? "DN-N-TRUC" : "DN-N-RUA";
            // Vent stacks rise 10 above the roof line; other stacks start just above their top
            // floor Z1.
            var topY = s.Sys == "H" ? rt + 10 : s.Sys == "M" ? Lv(R, s.Z1) + 6 : Lv(R, s.Z1) + 6;
            // Vent stacks stop at their lowest floor, while other stacks continue 12 below the
            // ground floor to a destination box.
            var botY = s.Sys == "H" ? Lv(R, s.Z0) + 6 : Lv(R, 0) - 12;
            g.Pl([[cx, topY], [cx, botY]], pl, s.Sys == "X" ? 0 : .3);
            g.T(s.Code, cx, topY + 3, 2.4, 1);
            g.T("Ø" + s.Dmax.ToString("0", IC), cx + 1.5, (topY + botY) / 2, 2, 0, Math.PI / 2);
            // Vents get a cap symbol; other stacks end in a box naming the septic tank (toilet) or
            // the inspection pit.
            if (s.Sys == "H")
            {
                g.L(cx - 3, topY, cx + 3, topY);
                g.L(cx - 3, topY, cx, topY + 2);
                g.L(cx + 3, topY, cx, topY + 2);
                g.T("chụp thông hơi", cx + 2, topY + 6, 1.8);
            }
            else
            {
                var dest = s.Sys == "X" ? "BỂ TỰ HOẠI" : "HỐ GA";
                g.Rect(cx - 9, botY - 7, cx + 9, botY);
                g.T(dest, cx, botY - 3.5, 1.8, 1);
            }
            for (var z = 0; z <= top; z++)
            {
                var fx = R.Fix.Where(x => x.Floor == z && x.Stack == s.Code).ToList();
                if (fx.Count == 0) continue;
                var y = Lv(R, z) + 6;
                // Rain branches are drawn as 90; others use the largest fixture drain diameter on
                // that floor.
                var d = fx.Max(x => s.Sys == "M" ? 90d : x.Spec.Dd);
                // Each branch is a short sloped stroke off the stack, labelled with diameter,
                // slope and fixture list.
                g.L(cx, y, cx + 16, y + 3, pl);
                g.T("Ø" + d.ToString("0", IC) + " i=" + DnPlumb.Pct(DnPlumb.Slope(d)), cx + 3, y + 4.6, 1.7);
                g.T(FixList(fx), cx + 17, y + 3, 1.7);
            }
        }
        g.T("Ống uPVC; thoát xí Ø110 → bể tự hoại; thoát rửa, thoát mưa → hố ga; "
            + "thông hơi lên mái ≥ 600 có chụp; độ dốc ống nhánh theo TCVN 4474:1987.",
            x0, Lv(R, 0) - 34, 2);
    }

    // ================== Bảng thống kê vật tư (tính từ hình vẽ) ==================

    public static List<string[]>? RowsOut;

    /// <summary>Bảng thống kê vật tư: đếm thiết bị theo ký hiệu, đo dây và ống theo hình vẽ, tủ theo số lộ.</summary>
    public static string Boq(DnCtx dnx, XY at)
    {
        var floors = DnCad.ReadFloors(dnx, out var msg);
        if (floors.Count == 0) return msg;
        var S = Scale(dnx);
        var o = Opt;

        List<string[]> rows =
        [
            new[] { "STT", "Vật tư / thiết bị", "Quy cách", "ĐVT", "Khối lượng", "Ghi chú" },
        ];
        var n = 0;
        // Items with zero or negative quantity are skipped, so absent materials never appear and
        // numbering runs only over listed items; fmt "0" gives grouped integers, anything else one
        // decimal.
        Action<string, string, string, double, string, string> add = (name, spec, unit, q, fmt, note) =>
        {
            if (q <= 0) return;
            rows.Add([(++n).ToString(IC), name, spec, unit,
                fmt == "0" ? F0(q) : F1(q), note]);
        };

        // Each item pairs an entity with its tag fields, and field 0 names the kind of object
        // (DEV, DAY, ONG and so on).
        var doc = DnCad.Tagged(dnx).ToList();

        /* ---- thiết bị, đếm theo ký hiệu ---- */
        var syms = doc.Where(t => t.Item2[0] == "DEV" && t.Item2.Length > 10).Select(t => t.Item2).ToList();
        // The section header is added only when the drawing holds device symbols with the full
        // tag.
        if (syms.Count > 0) rows.Add(["", "A. PHẦN ĐIỆN", "", "", "", ""]);
        // Air conditioners and dedicated sockets are split by tag field 10, so each capacity or
        // use gets its own line; groups follow catalogue order.
        foreach (var g in syms.GroupBy(a => a[3] == "DH" ? "DH|" + a[10]
            : a[3] == "OC_R" ? "OC_R|" + a[10] : a[3]).OrderBy(gq => Order(gq.First()[3])))
        {
            var a = g.First();
            var sym = DnSym.Of(a[3]);
            // Codes missing from the catalogue, and DNG, are not listed.
            if (sym == null || a[3] == "DNG") continue;
            var nm = sym.Name; var sp = sym.Spec;
            if (a[3] == "DH") { nm = "Điều hòa treo tường 1 chiều"; sp = a[10].Replace("ĐH ", ""); }
            if (a[3] == "OC_R") nm = "Ổ cắm riêng " + (a[10] == "ĐH" ? "điều hòa"
                : a[10].ToLowerInvariant());
            // Symbols of group 'P' are not counted here; panels come from the panel list below.
            if (sym.Grp != 'P')
                add(nm, sp, a[3] == "DH" || a[3] == "BNL" ? "bộ" : "cái", g.Count(), "0",
                    sym.H > 0 ? "h = " + sym.H.ToString("0", IC) : "");
        }

        /* ---- tủ điện và aptomat ---- */
        var pans = Panels(dnx, floors, out _);
        // One line per panel, described by its circuit count.
        foreach (var p in pans)
            add(p.Main ? "Tủ điện tổng " + p.Code : "Tủ điện tầng " + p.Code,
                p.Circuits.Count + " lộ, vỏ tôn âm tường", "tủ", 1, "0", "");
        // Breakers are counted across all non-feeder circuits plus each panel's main breaker,
        // grouped by identical rating text.
        foreach (var g in pans.SelectMany(p => p.Circuits.Where(c => c.Kind != "F").Select(c => c.Breaker)
                .Concat([p.Breaker])).GroupBy(b => b).OrderBy(g => g.Key))
            add(g.Key.StartsWith("RCBO") ? "Aptomat chống giật" : "Aptomat", g.Key, "cái",
                g.Count(), "0", "");

        /* ---- dây dẫn, đo thẳng trên đường vạch dây ---- */
        DnCad.Copies(dnx);
        SortedDictionary<double, double[]> wire = new();  // cỡ dây → [pha+trung tính, tiếp địa] (m), gộp theo mm²
        var feed = 0.0;
        // Phase and neutral add two lengths to size s, while earth adds one length under
        // DnCalc.Earth(s), which may be a different size key; e.g. Wire(4, 10) adds 20 m at 4 and
        // 10 m to the earth entry of Earth(4). feed keeps the single route length for conduit.
        void Wire(double s, double len)
        {
            if (!wire.TryGetValue(s, out var v)) wire[s] = v = [0, 0];
            v[0] += 2 * len;
            var key = DnCalc.Earth(s);
            if (!wire.TryGetValue(key, out var tg)) wire[key] = tg = [0, 0];
            tg[1] += len;
        }
        foreach (var p in pans)
        {
            var f = floors.FirstOrDefault(x => x.Code == p.Floor);
            // Panels whose floor is not found add no wire.
            if (f == null) continue;
            foreach (var c in p.Circuits)
                if (c.Kind == "F")
                {
                    // Feeder length uses the same rule as the report: height above the first floor
                    // plus 8 m, or 12 m.
                    var fl = floors.FirstOrDefault(top => "F" + top.Code == c.Code);
                    var run = fl != null ? Math.Abs(fl.Elev - floors[0].Elev) / 1000.0 + 8 : 12;
                    Wire(c.S, run); feed += run;
                }
                else
                {
                    // Measured length of the wire routes drawn for this floor and circuit, mm
                    // converted to m, times 1.15, plus 2.5 m per device.
                    var len = doc.Where(t => t.Item2[0] == "DAY" && t.Item2.Length > 3
                        && t.Item2[2] == f.Name && t.Item2[3] == c.Code)
                        .Sum(t => Len(t.Item1)) / 1000 * 1.15
                        + c.Devs.Count * 2.5;
                    Wire(c.S, len); feed += len;
                }
        }
        {
            // The service cable is a fixed 15 m entry whenever a main panel exists.
            var main = pans.FirstOrDefault(p => p.Main);
            if (main != null)
                add("Cáp nguồn từ công tơ", main.Cable, "m", 15, "0", "ước 15 m");
        }
        // SortedDictionary keeps the wire lines in ascending cable size; lengths are rounded up to
        // whole metres.
        foreach (var kv in wire)
        {
            add("Dây đơn CV (Cu/PVC 450/750 V)", "1x" + DnCalc.S(kv.Key) + "mm² pha + trung tính",
                "m", Math.Ceiling(kv.Value[0]), "0", "2 dây × (tuyến × 1,15 + 2,5 m/TB)");
            add("Dây đơn CV (Cu/PVC 450/750 V)", "1x" + DnCalc.S(kv.Key) + "mm² tiếp địa (vàng xanh)",
                "m", Math.Ceiling(kv.Value[1]), "0", "1 dây / lộ");
        }

        /* ---- ống luồn, ống đồng điều hòa ---- */
        add("Ống luồn dây PVC chôn tường, trần", "Ø20", "m", Math.Ceiling(feed), "0", "");

        Dictionary<string, double> conds = [];               // cỡ (Ø6/10...) → tổng dài + 1.5 m/bộ
        var drain = 0.0;
        // Each air-conditioner run adds its length × 1.1 plus 1.5 m; the pipe pair size is read
        // from tag field 4 when it matches the Ø6/Ø… pattern, otherwise Ø6/Ø10 is assumed, and the
        // same length feeds the condensate total.
        foreach (var t in doc.Where(t => t.Item2[0] == "ONGDH" && t.Item2.Length > 4))
        {
            var len = Len(t.Item1) / 1000 * 1.1 + 1.5;
            var ms = Regex.Match(t.Item2[4], @"Ø6/Ø\d+");
            Acc(conds, ms.Success ? ms.Value : "Ø6/Ø10", len);
            drain += len;
        }
        foreach (var kv in conds.OrderBy(k => k.Key))
            add("Ống đồng điều hòa (gas + lỏng), bọc bảo ôn", kv.Key, "m", Math.Ceiling(kv.Value), "0",
                "tuyến × 1,1 + 1,5 m/bộ");
        add("Ống thoát nước ngưng điều hòa PVC", "Ø21", "m", Math.Ceiling(drain), "0", "");

        /* ---- hệ thống cấp - thoát nước ---- */
        var pipes = doc.Where(t => t.Item2[0] == "ONG" && t.Item2.Length > 4).ToList();
        // The plumbing section header appears only when pipes or stacks are tagged in the drawing.
        var stacks = doc.Where(t => t.Item2[0] == "TRUC" && t.Item2.Length > 5).ToList();
        if (pipes.Count + stacks.Count > 0) rows.Add(["", "B. PHẦN CẤP THOÁT NƯỚC", "", "", "", ""]);

        Dictionary<string, double> pipeLen = [];
        // Horizontal pipes are summed per system name and diameter, with measured length × 1.1.
        foreach (var t in pipes)
            Acc(pipeLen, PipeName(t.Item2[3]) + "|" + t.Item2[4], Len(t.Item1) / 1000 * 1.1);
        // Each stack entry adds one storey height from the floor named in the tag, or 3.3 m when
        // that floor is not found.
        foreach (var t in stacks)
        {
            var f = floors.FirstOrDefault(x => x.Name == t.Item2[2]);
            Acc(pipeLen, PipeName(t.Item2[4]) + "|" + t.Item2[5],
                f != null ? f.H / 1000d : 3.3);
        }
        foreach (var kv in pipeLen.OrderBy(k => k.Key))
        {
            // The combined key is split back into name and diameter; PPR names get a PPR size
            // prefix and all others uPVC.
            var a = kv.Key.Split('|');
            add(a[0], (a[0].StartsWith("Ống PPR") ? "PPR Ø" : "uPVC Ø") + a[1], "m",
                Math.Ceiling(kv.Value), "0", "");
        }

        // Point marks are counted by code, with one fitting set estimated per supply or drain
        // point.
        var vals = doc.Where(t => t.Item2[0] == "MARK" && t.Item2.Length > 3).Select(t => t.Item2[3]).ToList();
        add("Van khóa nhánh", "PPR Ø25", "cái", vals.Count(m => m == "VAN"), "0", "");
        add("Phễu thu sàn", "inox chống mùi Ø60 / Ø90", "cái", vals.Count(m => m == "PHEU"), "0", "");
        var nFit = vals.Count(m => m == "DCL" || m == "DCN");
        var nDrice = vals.Count(m => m == "DT");
        add("Tê, cút, măng sông PPR", "Ø20–Ø32", "bộ", nFit, "0", "ước tính 1 bộ / điểm chờ");
        add("Tê, cút, chếch uPVC", "Ø42–Ø110", "bộ", nDrice + vals.Count(m => m == "PHEU"), "0",
            "ước tính 1 bộ / điểm thoát");
        // Tank, pump and vent caps are listed only when plumbing is drawn; vent caps count
        // distinct stack codes of system H.
        if (pipes.Count + stacks.Count > 0)
        {
            add("Bồn nước inox mái", o.Tank + " L, kèm phao cơ", "bồn", 1, "0", "");
            add("Máy bơm nước", "H ≥ " + DnPlumb.PumpHead(floors).ToString("0", IC)
                + " m, Q ≥ " + F1(o.Tank / 1000d) + " m³/h", "bộ", 1, "0", "bể ngầm → bồn mái");
            add("Ống thông hơi chụp mái", "uPVC", "bộ",
                stacks.Where(t => t.Item2[4] == "H").Select(t => t.Item2[3]).Distinct().Count(), "0", "");
        }

        // In collect mode the rows are handed over and nothing is drawn or flushed.
        if (RowsOut != null) { RowsOut.AddRange(rows.Skip(1)); return (rows.Count - 1) + " dòng"; }
        var pen = Begin(dnx, "THONGKE", at, S);
        // Section-header rows (empty number cell, index above 0) are bold; maxH 198 with tail 8
        // leaves room for the note placed 5 below the last table.
        var chunks = pen.Chunks(0, 0, "BẢNG THỐNG KÊ VẬT TƯ ĐIỆN NƯỚC",
            [9, 56, 40, 10, 16, 44], rows, 6, [1, 0, 0, 1, 2, 0],
            new HashSet<int>(rows.Select((r, i) => new { r, i })
                .Where(x => x.r[0] == "" && x.i > 0).Select(x => x.i)),
            198, 60, 8);
        var ll = chunks[^1];
        pen.T("Khối lượng đo trên bản vẽ (mặt bằng × hệ số hao hụt + đoạn đứng) — chỉ để tham khảo, "
            + "kiểm tra lại khi lập dự toán.", ll[0], ll[3] - 5, 2);
        dnx.Flush();
        return (rows.Count - 1) + " dòng";
    }

    /// <summary>Sắp xếp mã ký hiệu theo thứ tự trong danh mục DnSym; mã lạ xếp cuối.</summary>
    static int Order(string code)
    {
        // Catalogue index as sort key; 999 places unknown codes after every catalogue entry.
        var i = DnSym.All.FindIndex(s => s.Code == code);
        return i >= 0 ? i : 999;
    }

    /// <summary>
    /// Adds v to the running total for key k, starting from 0.
    /// </summary>
    static void Acc(Dictionary<string, double> d, string k, double v) =>
        d[k] = (d.TryGetValue(k, out var x) ? x : 0) + v;

    static double Len(ACadSharp.Entities.Entity e)
    {
        // A NaN length is counted as 0, so curves without a measurable length add nothing.
        var m = ScriptCmds.CurveLength(e);
        return double.IsNaN(m) ? 0 : m;
    }

    // Tên ống theo hệ
    static string PipeName(string sys) => sys switch
    {
        "C" => "Ống PPR cấp nước lạnh",
        "N" => "Ống PPR cấp nước nóng",
        "X" => "Ống uPVC thoát xí",
        "M" => "Ống uPVC thoát mưa",
        "H" => "Ống uPVC thông hơi",
        _ => "Ống uPVC thoát rửa",
    };

    /// <summary>Chú thích ký hiệu — chỉ các dòng/ống/vật tư đang có thực trong bản vẽ, không vẽ thừa.</summary>
    public static string Legend(DnCtx dnx, XY at)
    {
        // Entries are included only for symbols, marks, pipe systems, stacks and wires actually
        // tagged in the drawing.
        var S = Scale(dnx);
        var n = 0;
        var doc = DnCad.Tagged(dnx).ToList();
        var codes = doc.Where(t => t.Item2[0] == "DEV" && t.Item2.Length > 3).Select(t => t.Item2[3])
            .ToHashSet();
        var vals = doc.Where(t => t.Item2[0] == "MARK" && t.Item2.Length > 3).Select(t => t.Item2[3])
            .ToHashSet();
        var pipes = doc.Where(t => t.Item2[0] == "ONG" && t.Item2.Length > 3).Select(t => t.Item2[3])
            .ToHashSet();
        var stackShown = doc.Any(t => t.Item2[0] == "TRUC");
        var poleShown = doc.Any(t => t.Item2[0] == "DAY");
        // Nothing tagged: the context is flushed and no legend is drawn.
        if (codes.Count + vals.Count + pipes.Count == 0 && !stackShown)
        {
            dnx.Flush();
            return "Chưa có ký hiệu điện nước trên bản vẽ.";
        }

        var g = Begin(dnx, "CHUTHICH", at, S);
        var cw = new double[] { 24, 66, 40, 34 };
        const double rh = 9;
        List<string[]> rows = [new[] { "Ký hiệu", "Tên", "Quy cách", "Lắp đặt" }];
        // draw runs parallel to rows: draw[i − 1] draws the sample for rows[i], so every rows.Add
        // must be paired with exactly one draw.Add in the same order.
        List<Action<double, double>> draw = [];
        // Symbols follow catalogue order, not drawing order.
        foreach (var s0 in DnSym.All.Where(s => codes.Contains(s.Code)))
        {
            var s = s0;
            rows.Add(["", s0.Name, s0.Spec, s0.H > 0 ? "h = " + s0.H.ToString("0", IC)
                + " từ sàn" : s0.Grp == 'S' ? "theo thiết bị" : "trên trần"]);
            // Wall-mounted symbols sit 1.4 lower; DEN_TUYP is drawn at 0.8 scale and group 'P'
            // symbols on the panel layer.
            draw.Add((x, y) => g.Sym(s.Code, x + 12, y - (s.Wall ? 1.4 : 0),
                s.Code == "DEN_TUYP" ? .8
                    : 1, 0, s.Grp == 'P' ? "DN-D-TUDIEN" : "DN-D-THIETBI"));
        }
        // Wire samples appear when any wire route is tagged; the socket wire size comes from the
        // current options.
        if (poleShown)
        {
            var ws = Opt.SocketWire;
            rows.Add(["", "Dây chiếu sáng (dây đơn, đi trần)", DnCalc.CableText(1.5, false), ""]);
            draw.Add((x, y) => g.Pl([[x + 3, y, .3], [x + 21, y]], "DN-D-DAY"));
            rows.Add(["", "Dây ổ cắm / thiết bị (dây đơn, chôn tường)", "≥ " + DnCalc.CableText(ws, false), ""]);
            draw.Add((x, y) => g.Pl([[x + 3, y, .3], [x + 21, y]], "DN-D-DAYOC", .3));
        }
        // điều hòa: ống đồng gas+lỏng và ống thoát ngưng đi trần
        if (doc.Any(t => t.Item2[0] == "ONGDH"))
        {
            rows.Add(["", "Ống đồng gas + ống nước ngưng điều hòa (đi trần)", "Cu Ø6/Ø10…, PVC Ø21", ""]);
            draw.Add((x, y) => g.Pl([[x + 3, y], [x + 21, y]], "DN-DH-ONG", .3));
        }
        // Marks appear in this fixed order, and only those present; HG is drawn at half scale.
        foreach (var c in new[] { "VAN", "DCL", "DCN", "PHEU", "DT", "HG" }.Where(vals.Contains))
        {
            var v = c == "VAN" ? "Van khóa" : c == "DCL" ? "Điểm chờ nước lạnh"
                : c == "DCN" ? "Điểm chờ nước nóng" : c == "PHEU" ? "Phễu thu sàn"
                : c == "DT" ? "Điểm thoát thiết bị" : "Hố ga";
            rows.Add(["", v, "", ""]);
            draw.Add((x, y) => g.Sym(c, x + 12, y, c == "HG" ? .5 : 1, 0, "DN-N-THIETBI"));
        }
        if (stackShown)
        {
            rows.Add(["", "Trục ống đứng (TC cấp, TX xí, TR rửa, TH thông hơi, TM mưa)", "", ""]);
            draw.Add((x, y) => g.Sym("TRUC", x + 12, y, 1, 0, "DN-N-TRUC"));
        }
        // Pipe systems appear in the fixed order C, N, X, R, M, and only those present.
        foreach (var c in new[] { "C", "N", "X", "R", "M" }.Where(pipes.Contains))
        {
            var p = c;
            rows.Add(["", PipeName(c), "", ""]);
            draw.Add((x, y) => g.Pl([[x + 3, y], [x + 21, y]],
                DnCad.PipeLayer(p), p == "C" || p == "X" ? 0 : .3));
        }
        // Each chunk lists rows from c[1] for c[2] rows. The sample for row i is drawn at the
        // chunk's x and at the centre of its table row, −(i − from + 1.5)·rh, because the header
        // takes the first row; the first data row is centred at −13.5.
        foreach (var c in g.Chunks(0, 0, "CHÚ THÍCH KÝ HIỆU", cw, rows, rh, [1, 0, 0, 0], null, 190, 60))
            for (var i = (int)c[1]; i < c[1] + c[2]; i++)
                draw[i - 1](c[0], -(i - c[1] + 1.5) * rh);
        // Count excludes the header row.
        n = rows.Count - 1;
        dnx.Flush();
        return n + " ký hiệu";
    }
}
