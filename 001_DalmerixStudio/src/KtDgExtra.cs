/*
 * Builds default bill-of-quantity lines from an ACadSharp drawing wherever no explicit finish,
 * floor or element quantity has been entered. Defaults is the only entry point: it resolves each
 * item's storey with StOf, gets wall heights from StH and classifies rooms with Kind. It walks
 * rooms first, then each storey's exterior walls, rails, curtain walls, ramps and stairs,
 * appending lines to d.Secs through KtDg.Add. Interior plaster openings are gathered per storey
 * and deducted only after the room loop ends. Drawing lengths are treated as millimetres and
 * converted to metres before output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Khối lượng được suy từ hình vẽ / thiết kế thay vì đơn giá suất: trát & sơn mặt trong và mặt ngoài,
    /// lát sàn, ốp WC, chống thấm, bê tông lót nền và đắp cát tôn nền khi nền đất, lan can / tường rào,
    /// vách kính, đường dốc, tam cấp và cầu thang.
    /// </summary>
    public static class KtDgExtra
    {
        /// <summary>
        /// Each item name is built from one of these specs, and KtDg.Add and KtDg.Deduct are given
        /// the same name string for one item.
        /// </summary>
        const string PlasterIn = "VUA XM M75 DAY 15", PlasterOut = "VUA XM M75 DAY 20",
                     PaintIn = "BA 2 LOP + SON NUOC 3 LOP", PaintOut = "BA + SON NGOAI THAT 3 LOP";
        /// <summary>
        /// Invariant culture keeps number formatting and the parsing of the ground value
        /// independent of the machine locale.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Call sites either pass dimension factors (D, R, C, K) for a product, or a ready quantity
        /// in Kl with the other values null.
        /// </summary>
        static KtDg.Line L(string name, double? d, double? r, double? c, double? k, double? kl) =>
            new KtDg.Line { Name = name, D = d, R = r, C = c, K = k, Kl = kl };
        /// <summary>
        /// Every quantity written to a line is rounded to three decimals.
        /// </summary>
        static double R3(double x) => KtDg.Round(x, 3);

        /// <summary>Loại không gian từ tên phòng — dùng chung cho KL và chi phí vật tư.</summary>
        public static string Kind(string name)
        {
            // Padding with spaces makes each keyword match only as a whole word. The checks run in
            // order, so "SAN THUONG" is caught as TERRACE before the generic " SAN " test can make
            // it YARD.
            string n = " " + KtDoors.Norm(name ?? "") + " ";
            if (n.Contains(" GIENG TROI ") || n.Contains(" THONG TANG ") || n.Contains(" LO THONG ") ||
                n.Contains(" LO THOANG ") || n.Contains(" TIEU CANH ")) return "VOID";
            if (n.Contains(" SAN THUONG ") || n.Contains(" SAN PHOI ") || n.Contains(" SAN MAI ") ||
                n.Contains(" BAN CONG ") || n.Contains(" LOGIA ") || n.Contains(" LO GIA ")) return "TERRACE";
            // A name holding both the words SAN and SANH skips YARD and falls through to the WET
            // test, then to ROOM.
            if (n.Contains(" SAN ") && !n.Contains(" SANH ")) return "YARD";
            if (n.Contains(" WC ") || n.Contains(" VE SINH ") || n.Contains(" TAM ") || n.Contains(" TOILET ") || n.Contains(" VS ")) return "WET";
            return "ROOM";
        }

        /// <summary>
        /// Resolves a storey from its label first: an exact match on the plain name, then a match
        /// on storey code. When no label is given, or no storey matches it, the point is looked up
        /// among storeys that have a region. A label of "-" counts as no label.
        /// </summary>
        static TorvoLia.Storey StOf(List<TorvoLia.Storey> sts, string label, double x, double y)
        {
            if (!string.IsNullOrWhiteSpace(label) && label != "-")
            {
                string want = KtIds.Plain(label).Trim();
                string code = KtIds.StoreyCode(label);
                // A label such as "T3" that KtIds.StoreyCode does not turn into a code is used as
                // the code itself.
                if (code == "" && Regex.IsMatch(want, @"^T\d+$")) code = want;
                // A name match wins over a code match.
                var hit = sts.FirstOrDefault(t => KtIds.Plain(t.Name).Trim() == want) ??
                          (code != "" ? sts.FirstOrDefault(t => KtIds.StoreyCode(t.Name) == code) : null);
                if (hit != null) return hit;
            }
            return TorvoLia.Storeys.At(sts.Where(t => t.HasRegion).ToList(), x, y);
        }

        /// <summary>
        /// Storey height in mm is the elevation gap to the next higher storey, with elevations
        /// multiplied by 1000. For example, Elev 3.6 and 7.2 give 3600. It returns null for the top
        /// storey, or for a gap outside 1500–12000 mm, and callers then fall back to 3300.
        /// </summary>
        static double? StH(List<TorvoLia.Storey> sts, TorvoLia.Storey t)
        {
            if (t == null) return null;
            // The 1e-6 tolerance keeps storeys at the same elevation from counting as the one
            // above.
            var up = sts.Where(q => q.Elev > t.Elev + 1e-6).OrderBy(q => q.Elev).FirstOrDefault();
            if (up == null) return null;
            double h = (up.Elev - t.Elev) * 1000;
            return h >= 1500 && h <= 12000 ? (double?)h : null;
        }

        /// <summary>Tầng sát nền (cốt ≈ 0): nền đất, chưa tôn nền.</summary>
        static bool Ground(TorvoLia.Storey t) =>
            t != null && Math.Abs(t.Elev) < 0.6 && KtIds.StoreyCode(t.Name) != "MONG";

        /// <summary>Cốt nền sân (mm) — tham số ground của KT_STAIR, mặc định -45 cm.</summary>
        public static double GroundZ(CadDocument doc)
        {
            // Any exception while reading stair records is swallowed, and the default is used.
            try
            {
                foreach (var r in KtStair.All(doc))
                    if (r.Input != null && r.Input.IndexOf("ground", StringComparison.Ordinal) >= 0)
                    {
                        // Captures the first number after the "ground" key, skipping quotes,
                        // colons and spaces. For example, "ground": -600 gives -600. A value
                        // outside (-5000, 2000) is ignored and the next record is tried.
                        var mm = Regex.Match(r.Input, "\"ground\"[^-0-9]*(-?[0-9]+(?:\\.[0-9]+)?)");
                        if (mm.Success && double.TryParse(mm.Groups[1].Value, NumberStyles.Float, CI, out double g)
                            && g > -5000 && g < 2000) return g;
                    }
            }
            catch { }
            // Default yard level is -450 mm.
            return -450;
        }

        /// <summary>
        /// Sums segment lengths and adds the closing segment only for a closed path of three or
        /// more points. A closed 1000×1000 square gives 4000.
        /// </summary>
        static double PathLen(List<double[]> p, bool closed)
        {
            double s = 0;
            for (int i = 0; i + 1 < p.Count; i++)
                s += Math.Sqrt((p[i + 1][0] - p[i][0]) * (p[i + 1][0] - p[i][0]) + (p[i + 1][1] - p[i][1]) * (p[i + 1][1] - p[i][1]));
            if (closed && p.Count > 2)
                s += Math.Sqrt((p[0][0] - p[^1][0]) * (p[0][0] - p[^1][0]) + (p[0][1] - p[^1][1]) * (p[0][1] - p[^1][1]));
            return s;
        }

        /// <summary>
        /// Shoelace formula. The absolute value makes vertex order irrelevant, so a 2000×3000
        /// rectangle gives 6,000,000 either way.
        /// </summary>
        static double PolyArea(IList<double[]> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a[0] * b[1] - b[0] * a[1]; }
            return Math.Abs(s) / 2;
        }

        /// <summary>Thêm định mức mặc định tự suy diễn từ bản vẽ. Trả số mục đã thêm.</summary>
        public static int Defaults(KtKl.Ctx c, KtDg.Data d, List<TorvoLia.Storey> stAll, bool groundSlab)
        {
            // A null storey list becomes empty. StOf then relies on positions, and StH always
            // yields null, so 3300 mm heights apply.
            var sts = (stAll ?? new List<TorvoLia.Storey>()).OrderBy(t => t.Elev).ToList();
            var secs = d.Secs;
            // The return value is the growth of d.Secs from this count.
            int before = secs.Count;
            var doors = KtKl.DoorList(c);
            // Label used for output: the resolved storey name, else the raw label, else "-".
            Func<TorvoLia.Storey, string, string> lab = (t, raw) => t != null ? t.Name : (string.IsNullOrWhiteSpace(raw) ? "-" : raw);
            // Normalised key, used to compare storey labels and room labels in the sets below.
            Func<string, string> key = s => KtIds.Plain(s ?? "").Trim();

            // Đã có mục hoàn thiện riêng (KT_ROOMFIN / bảng HOAN THIEN) → không cộng diện tích phòng.
            var finDone = new HashSet<string>();
            // Rooms that already have finish rows are recorded as storey|code, so their interior
            // plaster, paint, tile and skirting defaults are skipped.
            foreach (var r in KtKl.FinRooms(c))
            {
                var bb = KtDg.Centre(r.Bound);
                var st = StOf(sts, r.Storey, bb[0], bb[1]);
                finDone.Add(key(lab(st, r.Storey)) + "|" + r.Code);
            }
            var floorDone = new HashSet<string>();
            // Floor entries give only a label, so the storey is resolved from that label, with NaN
            // coordinates.
            foreach (var fr in KtKl.FloorList(c))
                floorDone.Add(key(lab(StOf(sts, fr.Item1, double.NaN, double.NaN), fr.Item1)) + "|" + key(fr.Item2));
            // Boundary handles that a KT_FLOOR hatch points to. Rooms in this set get no default
            // flooring. Zero handles are dropped.
            var hatched = new HashSet<ulong>(c.Doc.Entities.OfType<Hatch>().Where(h => Kx.Has(h, "KT_FLOOR")).Select(h => Kx.Handle(h, "KT_FLOOR")).Where(h => h != 0));
            var fins = KtKl.FinishRows(c);
            double groundZ = GroundZ(c.Doc);
            // Per storey label: openings used and total reveal area (m²) from all its rooms. These
            // become one deduction per storey after the loop.
            var plasterRev = new List<Tuple<string, List<KtKl.Used>, double>>();
            var doorStorey = new HashSet<string>();

            foreach (var room in KtKl.Rooms(c))
            {
                if (!KtKl.InScope(c, room.Bound)) continue;
                var loops = KtFloor.Loops(room.Bound);
                if (loops.Count == 0) continue;
                var bb = KtDg.Centre(room.Bound);
                var st = StOf(sts, room.Storey, bb[0], bb[1]);
                string sl = lab(st, room.Storey), sk = key(sl), gk = sk + "|" + room.Code;
                // A room repeated with the same storey and code is counted once. Uncoded rooms are
                // keyed by their boundary handle in hex instead.
                if (!doorStorey.Add(!string.IsNullOrWhiteSpace(room.Code) ? gk : "#" + room.Bound.Handle.ToString("X")))
                    continue;
                string kind = Kind(room.Name);
                if (kind == "VOID") continue;
                double area = KtRooms.Area(room.Bound) ?? 0;
                // Rooms with no computable area, or under 0.05 m², add nothing.
                if (area < 0.05) continue;
                string pre = (room.Code + " " + room.Name).Trim();
                // For an uncoded room, the finish is read from entities tagged to its boundary.
                // Ceil becomes a one-element array when a KT_CEIL MText points at the boundary,
                // and only whether it is null is checked later. For a coded room, the finish-table
                // row with the same code and storey is used, which may be null.
                KtKl.Finish fm = string.IsNullOrWhiteSpace(room.Code)
                    ? new KtKl.Finish { Ceil = c.Doc.Entities.OfType<MText>().Any(m => Kx.Handle(m, "KT_CEIL") == room.Bound.Handle) ? new[] { "" } : null,
                                        Tile = KtTables.WallFinOf(c.Doc, room.Bound, "KT_WALLTILE"),
                                        Skirt = KtTables.WallFinOf(c.Doc, room.Bound, "KT_SKIRT") }
                    : fins.FirstOrDefault(r => r.Code == room.Code && key(lab(StOf(sts, r.Storey, double.NaN, double.NaN), r.Storey)) == sk);
                bool has = Kx.Has(room.Bound, "KT_ROOMFIN") ||
                           (!string.IsNullOrWhiteSpace(room.Code) && finDone.Contains(sk + "|" + room.Code));
                bool floor = hatched.Contains(room.Bound.Handle) || floorDone.Contains(sk + "|" + key(pre));

                var faces = KtKl.Segments(loops);
                double? tH = StH(sts, st);
                // Wall height is the storey height less 120 mm, or 3300 when it is unknown. For
                // example, 3600 gives 3480.
                double h0 = tH != null ? tH.Value - 120 : 3300;
                var fr = KtKl.Faces(faces, doors, 0, h0, 2200, 900, 1400);
                // Faces reports areas in mm² and length in mm. Net wall area is gross less
                // cut-outs plus reveals.
                double plAd = (fr.Gross - fr.Cut + fr.Reveal) / 1.0e6, perim = fr.Len / 1000;

                if ((kind == "ROOM" || kind == "WET") && !has)
                {
                    string pln = "Trát tường trong - " + PlasterIn;
                    // Gross plaster is perimeter × height × 1. Openings are subtracted later
                    // through plasterRev. For example, 14 m × 3.48 m gives 48.72 m².
                    KtDg.Add(secs, sl, 2, pln, "m²", L(pre + ": chu vi x cao (mặc định — chưa gán TSON)", R3(perim), null, R3(h0 / 1000), 1, null));
                    // Storeys with the same label are merged into one entry.
                    int pi = plasterRev.FindIndex(g => g.Item1 == sl);     // trùng nhãn tầng vẫn dồn về một bộ
                    if (pi >= 0) plasterRev[pi] = Tuple.Create(sl, plasterRev[pi].Item2.Concat(fr.Used).ToList(), plasterRev[pi].Item3 + fr.Reveal / 1.0e6);
                    else plasterRev.Add(Tuple.Create(sl, fr.Used.ToList(), fr.Reveal / 1.0e6));

                    // A ceiling is added only when no finish was found or it has no ceiling set.
                    if (fm == null || fm.Ceil == null)
                    {
                        KtDg.Add(secs, sl, 4, "Trát trần - " + PlasterIn, "m²", L(pre + ": diện tích thông thủy (mặc định — chưa gán TSON / TRAN)", null, null, null, null, R3(area)));
                        KtDg.Add(secs, sl, 6, "Sơn bả trần - " + PaintIn, "m²", L(pre + ": diện tích thông thủy (mặc định)", null, null, null, null, R3(area)));
                    }
                    // Existing wall-tile quantity comes from fm.Tile.Item3[1], and is zero when
                    // there is no tile finish.
                    double tile = fm != null && fm.Tile != null ? fm.Tile.Item3[1] : 0;
                    if (kind == "WET" && tile <= 0)
                    {
                        // Wet rooms with no tiling get tiles up to 2.7 m, or up to the wall height
                        // if that is lower.
                        double tileH = Math.Min(2700, h0);          // mặc định gạch cao 2,7 m (hoặc chạm trần)
                        var fm5 = KtKl.Faces(faces, doors, 0, tileH, 2200, 900, 1400);
                        tile = (fm5.Gross - fm5.Cut + fm5.Reveal) / 1.0e6;
                        if (tile > 0)
                            KtDg.Add(secs, sl, 10, "Ốp tường - GACH CERAMIC 300x600 cao " + tileH.ToString("0", CI), "m²", L(pre + ": chu vi x cao - ô cửa + má cửa (mặc định — chưa gán OPLEN)", null, null, null, null, R3(tile)));
                    }
                    // Painted wall is net plaster less tile, never negative. For example, 40 m²
                    // plaster with 18 m² tile gives 22 m² of paint.
                    double pnt = Math.Max(0, plAd - tile);
                    if (pnt > 0) KtDg.Add(secs, sl, 5, "Sơn bả tường trong - " + PaintIn, "m²", L(pre + ": = trát tường - ốp gạch (mặc định)", null, null, null, null, R3(pnt)));
                    // Skirting goes only into dry rooms with no tile and no skirting set.
                    if (kind == "ROOM" && tile <= 0 && (fm == null || fm.Skirt == null))
                    {
                        // Door widths are removed from the perimeter. A 14 m room with two 0.9 m
                        // doors gives 12.2 m.
                        double snW = fr.Used.Where(u => u.IsDoor).Sum(u => u.W) / 1000, snL = Math.Max(0, perim - snW);
                        if (snL > 0) KtDg.Add(secs, sl, 9, "Len chân tường - GACH cao 100", "m", L(pre + ": chu vi - cửa đi (mặc định — chưa gán OPLEN)", null, null, null, null, R3(snL)));
                    }
                }
                if (!floor)
                {
                    var rr = KtKl.RoomInfo(c, room.Bound);
                    string mt = rr != null && !string.IsNullOrWhiteSpace(rr[3]) ? rr[3].Trim() : "";
                    bool no = mt == "";
                    // With no floor material on the room label, a default is picked by kind:
                    // anti-slip 300×300 for wet rooms and terraces, 400×400 for yards, 600×600
                    // otherwise.
                    if (no) mt = kind == "WET" || kind == "TERRACE" ? "GACH 300x300 CHONG TRON" : kind == "YARD" ? "GACH 400x400" : "GACH 600x600";
                    KtDg.Add(secs, sl, 8, (kind == "YARD" ? "Lát sân - " : "Lát sàn - ") + mt, "m²", L(pre + ": diện tích (mặc định — chưa vẽ LSAN" + (no ? ", nhãn phòng chưa ghi vật liệu sàn" : "") + ")", null, null, null, null, R3(area)));
                }
                // Waterproofing is the floor area plus a 0.3 m upturn along the perimeter, both
                // under one item.
                if (kind == "WET" || kind == "TERRACE")
                {
                    string wp = "Chống thấm sàn WC, sân thượng, ban công";
                    KtDg.Add(secs, sl, 7.5, wp, "m²", L(pre + ": diện tích sàn", null, null, null, null, R3(area)));
                    KtDg.Add(secs, sl, 7.5, wp, "m²", L(pre + ": chân tường = chu vi x 0,3", R3(perim), null, 0.3, 1, null));
                }
                // On a ground storey, unless groundSlab is set, rooms get a 0.1 m lean-concrete
                // bed. Sand fill covers the depth from yard level less 100 mm of concrete and
                // another 50 mm. With groundZ -450 that is 0.3 m, so a 20 m² room gets 6 m³.
                if (!groundSlab && (kind == "ROOM" || kind == "WET") && Ground(st))
                {
                    KtDg.Add(secs, sl, 0.5, "Bê tông lót nền đá 4x6 mác 100 dày 100", "m³", L(pre + ": diện tích x dày (mặc định — nền đất)", null, null, null, null, R3(area * 0.1)));
                    double backfill = (-groundZ - 100 - 50) / 1000;
                    // Fill is added only when it is deeper than 0.05 m, which means yard level
                    // must be below -200 mm.
                    if (backfill > 0.05)
                        KtDg.Add(secs, sl, 0.4, "Đắp cát tôn nền, tưới nước đầm kỹ", "m³", L(pre + ": diện tích x cao tôn nền (cốt sân " + (groundZ / 1000).ToString("0.000", CI) + ")", null, null, null, null, R3(area * backfill)));
                }
            }
            // Deductions run only after every room's gross plaster line exists.
            foreach (var rv in plasterRev)
                KtDg.Deduct(secs, rv.Item1, 2, "Trát tường trong - " + PlasterIn, "m²", rv.Item2, rv.Item3);

            // 1b) Mặt ngoài tường từng tầng: trát chu vi mặc định trừ ô cửa, rồi sơn.
            var extFins = c.Doc.Entities.OfType<LwPolyline>().Where(e => Kx.Has(e, "KT_EXTFIN") && KtKl.InScope(c, e))
                                          .Select(e => KtKl.EntBox(e)).Where(b => b != null).ToList();
            // Exterior finish applies to storeys that have a region, sit above -0.6 m and are not
            // MONG.
            foreach (var t in sts.Where(q => q.HasRegion && q.Elev > -0.6 && KtIds.StoreyCode(q.Name) != "MONG"))
            {
                var tb = new[] { t.X0, t.Y0, t.X1, t.Y1 };
                // A storey is skipped when any KT_EXTFIN box centre lies in it, since its exterior
                // finish is then drawn explicitly.
                if (extFins.Any(b => t.Contains((b[0] + b[2]) / 2, (b[1] + b[3]) / 2))) continue;
                Tuple<List<Entity>, List<Entity>, List<Entity>> ext;
                List<double[]> xo;
                try
                {
                    // If collecting walls or building the outline throws KtQty.Fail, that storey
                    // is skipped.
                    ext = KtKl.ExtCollect(c, tb, null);                         // phủ chu vi tầng
                    var exts = ext.Item1.Where(w => KtKl.InScope(c, w)).ToList();
                    if (exts.Count == 0) continue;
                    xo = KtKl.Outline(c, exts, ext.Item2, ext.Item3);
                    if (xo.Count == 0) continue;
                    // Only in-scope walls are kept for the height lookup below.
                    ext = Tuple.Create(exts, ext.Item2, ext.Item3);
                }
                catch (KtQty.Fail) { continue; }
                // Exterior height is the largest value in field 4 of valid "W" metadata among the
                // walls. Failures are ignored. The fallback is the storey height, or 3300, with no
                // 120 mm reduction.
                double xh = 0;
                foreach (var xe in ext.Item1)
                    try
                    {
                        var xm = KtQty.Meta(KtQty.Source(c.Q, xe));
                        if (KtQty.ValidMeta(xm, "W")) xh = Math.Max(xh, Convert.ToDouble(xm[4], CI));
                    }
                    catch (KtQty.Fail) { }
                    catch (InvalidCastException) { }
                if (xh <= 0) xh = StH(sts, t) ?? 3300;
                var fq = KtKl.Faces(KtKl.Segments(xo), doors, 0, xh, 2200, 900, 1400);
                if (fq.Len <= 0) continue;
                string pn = "Trát tường ngoài - " + PlasterOut;
                // Gross plaster is added, then openings are deducted. Paint is written straight as
                // the net area.
                KtDg.Add(secs, t.Name, 3, pn, "m²", L("mặt ngoài " + t.Name + ": chu vi x cao (mặc định trát cả chu vi — bỏ cạnh giáp nhà bên bằng TNGOAI)", R3(fq.Len / 1000), null, R3(xh / 1000), 1, null));
                KtDg.Deduct(secs, t.Name, 3, pn, "m²", fq.Used, fq.Reveal / 1.0e6);
                KtDg.Add(secs, t.Name, 7, "Sơn bả tường ngoài - " + PaintOut, "m²", L("mặt ngoài " + t.Name + ": = diện tích trát ngoài (mặc định)", null, null, null, null, R3((fq.Gross - fq.Cut + fq.Reveal) / 1.0e6)));
            }

            // 2) Lan can / tường rào: xây + trát.
            foreach (var e in c.Doc.Entities.OfType<LwPolyline>().Where(e => Kx.Has(e, "KT_RAIL")).OrderBy(e => e.Handle))
            {
                if (!KtKl.InScope(c, e)) continue;
                var rd = KtElems.RailOf(e);
                if (rd == null) continue;
                bool closed; var path = KtElems.PathOf(e, out closed);
                if (path.Count < 2) continue;
                // Path length in metres. Paths under 0.05 m are ignored.
                double qty = PathLen(path, closed) / 1000;
                if (qty < 0.05) continue;
                // The middle vertex decides the storey.
                var mid = path[path.Count / 2];
                var st = StOf(sts, null, mid[0], mid[1]);
                string stK = lab(st, null);
                // A brick rail (Kind 0) at least 1300 mm high, on a ground storey or an unresolved
                // one, is treated as a boundary wall.
                bool wall = rd.Kind == 0 && rd.H >= 1300 && (st == null || Ground(st));   // tầng trệt = tường rào
                string tag = (wall ? "tường rào " : "lan can ") + e.Handle.ToString("X");
                // Brick rails get volume = length × thickness × height. Plaster and paint cover
                // both faces plus the top. For example, 10 m at H 1500 and T 110 gives 10 × 3.11 =
                // 31.1 m². Other kinds are priced per metre: glass when Kind is 2, steel bars
                // otherwise.
                if (rd.Kind == 0)
                {
                    string bn = (wall ? "Xây tường rào gạch dày " : "Xây tường lan can gạch dày ") + rd.T.ToString("0", CI) + " mm";
                    KtDg.Add(secs, stK, 1.5, bn, "m³", L(tag + ": dài x dày x cao", R3(qty), R3(rd.T / 1000), R3(rd.H / 1000), 1, null));
                    string pn = "Trát tường ngoài - " + PlasterOut;
                    KtDg.Add(secs, stK, 3, pn, "m²", L(tag + ": hai mặt + mặt trên = dài x (2 x cao + dày)", R3(qty), null, R3((2 * rd.H + rd.T) / 1000), 1, null));
                    KtDg.Add(secs, stK, 7, "Sơn bả tường ngoài - " + PaintOut, "m²", L(tag + ": = diện tích trát", R3(qty), null, R3((2 * rd.H + rd.T) / 1000), 1, null));
                }
                else KtDg.Add(secs, stK, 13.5, (rd.Kind == 2 ? "Lan can kính cường lực, tay vịn inox cao " : "Lan can song sắt, tay vịn cao ") + rd.H.ToString("0", CI), "m", L(tag + ": chiều dài", null, null, null, null, R3(qty)));
            }

            // 3) Vách kính mặt dựng: dài x cao.
            foreach (var e in c.Doc.Entities.OfType<LwPolyline>().Where(e => Kx.Has(e, "KT_CURTAIN")).OrderBy(e => e.Handle))
            {
                if (!KtKl.InScope(c, e)) continue;
                var cd = KtElems.CurtainOf(e);
                if (cd == null) continue;
                bool closed; var path = KtElems.PathOf(e, out closed);
                if (path.Count < 2) continue;
                // Curtain wall area is path length × height from the element data.
                double qty = PathLen(path, closed) / 1000;
                if (qty < 0.05) continue;
                var mid = path[path.Count / 2];
                var st = StOf(sts, null, mid[0], mid[1]);
                KtDg.Add(secs, lab(st, null), 13.6, "Vách kính mặt dựng khung nhôm", "m²", L("vách kính " + e.Handle.ToString("X") + ": dài x cao", R3(qty), null, R3(cd.H / 1000), 1, null));
            }

            // 4) Đường dốc: bê tông + láng mặt (theo diện tích bằng × hệ số dốc).
            foreach (var e in c.Doc.Entities.OfType<LwPolyline>().Where(e => Kx.Has(e, "KT_RAMP")).OrderBy(e => e.Handle))
            {
                if (!KtKl.InScope(c, e)) continue;
                var rp = KtElems.RampOf(e);
                if (rp == null) continue;
                bool closed; var poly = KtElems.PathOf(e, out closed);
                // A ramp needs at least three points to have an area.
                if (poly.Count < 3) continue;
                double area = PolyArea(poly) / 1.0e6;
                if (area < 0.05) continue;
                // The edge index is clamped into range. The horizontal run is the largest
                // perpendicular distance from any vertex to the line through that edge.
                double horiz = 0; int edI = Math.Max(0, Math.Min(poly.Count - 1, rp.Edge));
                var aa = poly[edI]; var bq = poly[(edI + 1) % poly.Count];
                double elx = bq[0] - aa[0], ely = bq[1] - aa[1], elen = Math.Sqrt(elx * elx + ely * ely);
                if (elen > 1) foreach (var pt in poly) horiz = Math.Max(horiz, Math.Abs((pt[0] - aa[0]) * ely - (pt[1] - aa[1]) * elx) / elen);
                // Slope factor is sqrt(1 + (rise/run)²). A rise of 450 over a run of 3000 gives
                // 1.0112, shown as 15 %. With a run of 1 or less, the factor stays 1 and the
                // gradient shows "?".
                double rise = Math.Abs(rp.Z1 - rp.Z0), slope = horiz > 1 ? Math.Sqrt(1 + rise * rise / (horiz * horiz)) : 1;
                // The storey is taken at the vertex average.
                var cen = new[] { poly.Average(q => q[0]), poly.Average(q => q[1]) };
                var rSt = StOf(sts, null, cen[0], cen[1]); string sk = lab(rSt, null);
                string dk = "dốc " + e.Handle.ToString("X") + " (dốc " + (horiz > 1 ? (rise / horiz * 100).ToString("0.#", CI) + " %" : "?") + ")";
                KtDg.Add(secs, sk, 8.7, "Bê tông đường dốc đá 1x2 mác 250 dày " + rp.T.ToString("0", CI), "m³", L(dk + ": diện tích bằng x hệ số dốc x dày", R3(area), null, R3(rp.T / 1000), R3(slope), null));
                KtDg.Add(secs, sk, 8.7, "Láng mặt đường dốc tạo nhám chống trơn - " + PlasterOut, "m²", L(dk + ": diện tích bằng x hệ số dốc", R3(area), null, null, R3(slope), null));
            }

            // 5) Cầu thang / tam cấp: lát mặt bậc, cổ bậc, chiếu nghỉ; xây bậc tam cấp hoặc lan can + tay vịn.
            var shopped = new HashSet<string>();
            // Only THANG records whose input parses are used. Inputs containing "Draw=1;" and
            // specs with View 3 are skipped.
            foreach (var srec in KtStair.All(c.Doc))
            {
                string sinput; double sx, sy, fH, nth, sth, srw;
                if (srec.Kind != "THANG" || !KtStair.ParseInput(srec.Input, out sinput, out sx, out sy, out fH, out nth, out sth)) continue;
                if (sinput.Contains("Draw=1;")) continue;
                // The anchor shift moves the parsed stair position before the scope check and
                // storey lookup.
                var so = KtStair.AnchorShift(c.Doc, srec);
                sx += so.X; sy += so.Y;
                if (!KtKl.PtInScope(c, sx, sy)) continue;
                TorvoLia.StairP sp;
                try { sp = TorvoLia.StairShopCmds.ParseSpec(sinput); } catch { continue; }
                if (sp.View == 3) continue;
                var st = StOf(sts, null, sx, sy); string fstK = lab(st, null);
                // The same stair on one storey counts once. The position is rounded to 100 units,
                // so 12340, 5660 keys as 123|57.
                if (!shopped.Add(key(fstK) + "|" + Math.Round(sx / 100.0) + "|" + Math.Round(sy / 100.0))) continue;
                double risePx; List<TorvoLia.StairTread> ts;
                try { ts = TorvoLia.StairGen.Treads(sp, 100, out risePx, null); } catch { continue; }
                if (ts.Count == 0) continue;
                // Treads of Type 2 are treated as landings. The rest form the flight.
                var body = ts.Where(t => t.Type != 2).ToList(); var landings = ts.Where(t => t.Type == 2).ToList();
                double area = body.Sum(t => PolyArea(t.Poly)) / 1.0e6, landArea = landings.Sum(t => PolyArea(t.Poly)) / 1.0e6;
                // Risers are one more than flight treads.
                int nrise = body.Count + 1;
                // For Kind 6, the width is the radial span R − R0, at least 300 mm.
                double wMm = sp.Kind == 6 ? Math.Max(300, sp.R - sp.R0) : sp.W;
                // Cao lên = cốt tầng kế tiếp trên; không có tầng trên → mặc định 3,3 m.
                double baseZ = st != null ? st.Elev * 1000 : 0;
                double storyZ = st != null ? (baseZ + (StH(sts, st) ?? 3300)) : 3300;
                // A stair whose base, given by Kt3D.StepsBase, falls below zero is treated as
                // entrance steps instead of a storey stair.
                bool sunk = Kt3D.StepsBase(sp.H, baseZ, storyZ) < 0;
                string who = (sunk ? "bậc tam cấp " : "thang ") + srec.Id + " (" + nrise + " bậc, cao bậc " + risePx.ToString("0", CI) + ")";
                string tl = sunk ? "Lát bậc tam cấp - DA GRANITE" : "Lát mặt bậc, cổ bậc, chiếu nghỉ cầu thang - DA GRANITE";
                if (area > 0) KtDg.Add(secs, fstK, 8.6, tl, "m²", L(who + ": mặt bậc", null, null, null, null, R3(area)));
                // Riser area = risers × width × riser height. For example, 12 × 1.0 × 0.17 gives
                // 2.04 m².
                KtDg.Add(secs, fstK, 8.6, tl, "m²", L(who + ": cổ bậc = số bậc x rộng x cao bậc", R3(wMm / 1000), null, R3(risePx / 1000), nrise, null));
                if (landArea > 0) KtDg.Add(secs, fstK, 8.6, tl, "m²", L(who + ": chiếu nghỉ", null, null, null, null, R3(landArea)));
                if (sunk)
                {   // Tam cấp: xây gạch từng bậc = mặt bậc × cao bậc tới nền sân
                    // Each step's brick volume is its tread area × its index × riser height, so
                    // higher steps hold more fill.
                    double vol = 0; foreach (var tr in body) vol += PolyArea(tr.Poly) / 1.0e6 * (tr.Idx * risePx / 1000);
                    if (vol > 0) KtDg.Add(secs, fstK, 1.6, "Xây bậc tam cấp gạch", "m³", L(who + ": Σ mặt bậc x cao bậc tới nền sân", null, null, null, null, R3(vol)));
                }
                else if (sp.Rail && body.Count > 0)
                {   // Lan can theo độ dốc vế + mỗi chỗ quay 300 mm
                    double run = body.Count * sp.B, up = body.Count * risePx;
                    // Turns are the landings. A stair of Kind 2 or more with no landings still
                    // gets one turn.
                    int turns = Math.Max(0, landings.Count) + (sp.Kind < 2 || landings.Count != 0 ? 0 : 1);
                    // Rail length is the flight's sloped length plus 300 mm per turn. A run of
                    // 2700 and rise of 1700 with one turn gives about 3.49 m.
                    double len = (Math.Sqrt(run * run + up * up) + 300.0 * turns) / 1000;
                    string rail = "Lan can sắt cầu thang cao " + sp.RailH.ToString("0", CI);
                    KtDg.Add(secs, fstK, 13.4, rail, "m", L(who + ": dài theo độ dốc vế + chỗ quay (mặc định lan can sắt — sửa theo thiết kế)", null, null, null, null, R3(len)));
                    KtDg.Add(secs, fstK, 13.41, "Tay vịn gỗ cầu thang 8x10", "m", L(who + ": dài theo độ dốc vế + chỗ quay (mặc định tay vịn gỗ — sửa theo thiết kế)", null, null, null, null, R3(len)));
                }
            }
            // Counts sections added to d.Secs, not individual lines.
            return secs.Count - before;
        }
    }
}
