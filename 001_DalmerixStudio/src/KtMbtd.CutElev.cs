/*
 * Draws section cuts from a picked line, the hooks that add WC callouts, sets, the symbol legend
 * and detail sheets after a plan run, and door elevations. CutMake finds the storey under the cut
 * line and stretches the line across that storey's region. It copies the front steps from an
 * existing section, shifted to that storey, then draws the section inside one edit group.
 * M2PostFloor and M2PostDraw keep their per-run state in m2States, keyed by the DrawInfo they
 * receive. For a door elevation, the block's own elevation visibility state is tried first
 * (DoorElevInsert); DoorElevDraw draws frame, leaves, glass and opening lines from the door's
 * data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;

using static Dalmerix.Studio.KtMbD;
namespace Dalmerix.Studio
{
    // Mặt bằng thang: mặt cắt, tờ chú thích ký hiệu, tờ chi tiết và mặt đứng cửa.
    public static partial class KtMbtd
    {
        /// <summary>
        /// Every saved section ("MCAT" record) whose input parses; records that KtSection.Parse
        /// rejects (null) are dropped.
        /// </summary>
        static List<KtSection.In> CutRecs(CadDocument doc)
        {
            return KtStair.All(doc)
                .Where(v => v.Kind == "MCAT")
                .Select(v => KtSection.Parse(v.Input))
                .Where(x => x != null)
                .ToList();
        }

        /// <summary>
        /// The first letter from A upward that no section name uses, comparing only the text before
        /// the first '-' (a section "B-B" takes "B"), trimmed and upper-cased.
        /// </summary>
        public static string NextName(CadDocument doc)
        {
            var used = new HashSet<string>(CutRecs(doc).Select(
                i => ((i.S("name") ?? "").Split('-')[0]).Trim().ToUpperInvariant()));
            // The search stops at Z, so Z is returned once A to Y are all in use.
            char c = 'A';
            while (c < 'Z' && used.Contains(c.ToString())) c++;
            return c.ToString();
        }

        /// <summary>
        /// Draws section name-name along p1–p2; vv and pz go straight through to Section. Returns
        /// "MBTDMC: " plus Section's error, or a message that starts with the warning when the line
        /// fell outside every storey.
        /// </summary>
        public static string CutMake(CadEditor ed, double[] p1, double[] p2, double[] vv, string name, double[] pz)
        {
            var doc = ed.Doc;
            var c = new Ctx { Ed = ed, Doc = doc, S = KtDims.Scale(doc) };
            double mx = (p1[0] + p2[0]) / 2, my = (p1[1] + p2[1]) / 2;
            var sts = TorvoLia.Storeys.Get(KcCad.Load(doc, null));
            // The storey is the first one whose region box holds the cut line's midpoint.
            var s0 = sts.FirstOrDefault(t => t.HasRegion && t.X0 <= mx && mx <= t.X1 && t.Y0 <= my && my <= t.Y1);
            var faces = new List<double[]>();
            string warn = null;
            if (s0 == null)
                warn = "Đường cắt không nằm trong vùng TANG của tầng nào — cắt một mặt bằng cho mọi tầng (theo hộp MCAT).";
            else
            {
                // Offsets of every other storey with a region from the cut storey's origin, so the
                // section can place the plans of the other floors.
                foreach (var t in sts) if (t.HasRegion && t != s0) faces.Add(new[] { t.Ox - s0.Ox, t.Oy - s0.Oy });
                // cz makes s0.Oy - cz equal s0.Y0 + 300 below, so both directions keep a 300 inset
                // from the region box.
                double cz = s0.Oy - s0.Y0 - 300;
                // A line whose ends differ by at most 1 in y counts as horizontal; any other line
                // is treated as vertical and keeps p1's x.
                if (Math.Abs(p1[1] - p2[1]) <= 1)
                {
                    // The line only grows, never shrinks: with X0 = 0 and X1 = 10000, a cut from
                    // 2000 to 5000 becomes 300 to 9700, while one from -500 to 5000 keeps -500.
                    double x0 = Math.Min(Math.Min(p1[0], p2[0]), s0.X0 + 300), x1 = Math.Max(Math.Max(p1[0], p2[0]), s0.X1 - 300);
                    p1 = new[] { x0, p1[1] }; p2 = new[] { x1, p1[1] };
                }
                else
                {
                    double y0 = Math.Min(Math.Min(p1[1], p2[1]), s0.Oy - cz), y1 = Math.Max(Math.Max(p1[1], p2[1]), s0.Y1 - 300);
                    p1 = new[] { p1[0], y0 }; p2 = new[] { p1[0], y1 };
                }
            }
            // Read before Begin, so the new section's own record is not yet among the sources.
            string fs = FSteps(doc, sts, s0);
            ed.Begin("Mặt cắt " + name + "-" + name);
            string res;
            // End runs in finally so the edit group is closed even when Section throws.
            try { res = Section(c, name + "-" + name, p1, p2, vv, pz, faces, fs); }
            finally { ed.End(); }
            if (res != null) return "MBTDMC: " + res;
            return (warn == null ? "" : warn + " ") + "Đã vẽ mặt cắt " + name + "-" + name + " (liên kết mặt bằng: sửa mặt bằng thì tự vẽ lại; CNMC vẽ lại).";
        }

        /// <summary>
        /// The first non-empty "frontsteps" of the saved sections, re-based on storey s0; null when
        /// there is none or it is not exactly 9 numbers.
        /// </summary>
        static string FSteps(CadDocument doc, List<TorvoLia.Storey> sts, TorvoLia.Storey s0)
        {
            // frontsteps: 9 số, lấy từ mặt cắt đã có.
            var fs = CutRecs(doc).Select(i => i.S("frontsteps")).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            if (fs == null) return null;
            var nums = fs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(t => { double r; return double.TryParse(t, NumberStyles.Float, IC, out r) ? r : double.NaN; })
                         .ToList();
            if (nums.Count != 9 || nums.Any(double.IsNaN)) return null;
            // Dịch 8 số tọa độ theo gốc tầng cắt so với tầng có vùng đầu tiên; số cuối giữ nguyên.
            var s0MR = sts.FirstOrDefault(t => t.HasRegion);
            // With no cut storey (s0 null), or no storey with a region, the shift is 0 and the
            // numbers pass through unchanged.
            double dx = s0MR != null && s0 != null ? s0.Ox - s0MR.Ox : 0, dy = s0MR != null && s0 != null ? s0.Oy - s0MR.Oy : 0;
            var parts = new List<string>();
            // Even indexes are x and take dx, odd ones y and take dy, each written with one
            // decimal; with dx = 20000, "1000" becomes "21000.0". The ninth number, the step
            // count, is cut to an integer.
            for (int k = 0; k < 9; k++) parts.Add(k == 8 ? ((int)nums[k]).ToString(IC) : (nums[k] + (k % 2 == 0 ? dx : dy)).ToString("0.0", IC));
            return string.Join(" ", parts);
        }

        /// <summary>
        /// After each floor: draws the floor record's extra details (item 15), then the WC
        /// callouts, which need the floor's box and lot and either dimensions or axes switched on.
        /// </summary>
        static void M2PostFloor(KtMbtd.DrawInfo di)
        {
            var f = di.Floor;
            if (f == null || f.Rec == null) return;
            // State is looked up per DrawInfo object, so every floor passed with the same DrawInfo
            // adds to the same WC counter and list.
            var st = m2States.GetOrCreateValue(di);
            var extra = KtMbD.L(KtMbD.At(f.Rec, 15));
            if (extra != null && extra.Count > 0) KtMbtdDetails.Extra(di.Ed, extra, di.S);
            // nhãn WC theo tầng
            if (f.Box == null || f.Lot == null || (!di.Dim && !di.Axes)) return;
            // Wcn goes by ref so WC numbering continues from floor to floor; Wcs collects the WCs
            // that M2PostDraw later passes to the detail sheets.
            KtCallout.WcCallouts(di.Ed, di.S,
                KtMbD.L(KtMbD.At(f.Rec, 6)), KtMbD.L(KtMbD.At(f.Rec, 14)),
                KtMbD.L(KtMbD.At(f.Rec, 13)), f.H, f.Index, ref st.Wcn, st.Wcs);
        }

        /// <summary>
        /// After the whole plan, when sets are on: the sets, then the symbol legend when at least
        /// one set was drawn, then the detail sheets; each non-null result message is added to
        /// di.Info.
        /// </summary>
        static void M2PostDraw(KtMbtd.DrawInfo di)
        {
            if (!di.Sets) return;
            var st = m2States.GetOrCreateValue(di);
            // The stopwatch only exists while profiling is on; otherwise PT gets null.
            var t0 = CadEditor.Prof != null ? Stopwatch.StartNew() : null;
            int nSets;
            var setRes = KtMbtdSets.Draw(di.Ed, di.Data, di.S, out nSets, di.TitleShift);
            if (setRes != null) di.Info.Add(setRes);
            // Chú thích ký hiệu: chỉ khi có bộ nào được vẽ.
            double[] legBand = null;
            if (nSets > 0)
            {
                // A legend failure is reported in Info and logged, and the detail sheets are still
                // drawn.
                try
                {
                    string legRes = KtMbtdDetails.Legend(di.Ed, di.Data, di.S, out legBand);
                    if (legRes != null) di.Info.Add(legRes);
                }
                catch (Exception ex)
                {
                    di.Info.Add("Tờ chú thích ký hiệu: lỗi - " + ex.Message);
                    TorvoLia.RibbonUi.Log("MBTD chu thich ky hieu: " + ex);
                }
            }
            CadEditor.PT("", t0);
            // The legend's right edge (legBand[2]) is handed to the detail sheets through the
            // static BandX1; the finally below clears it so no later call sees a stale band.
            KtMbtdDetails.BandX1 = legBand == null ? (double?)null : legBand[2];
            try
            {
                string detRes = KtMbtdDetails.Draw(di.Ed, di.Data, di.S, st.Wcs, di.StepsData);
                if (detRes != null) di.Info.Add(detRes);
            }
            finally { KtMbtdDetails.BandX1 = null; CadEditor.PT("", t0); }
        }

        // Điểm đặt bảng: dưới các hình đã có 10.5m, không có thì dưới mọi khung tầng 4m.
        static double[] TablePt(List<object> figs, List<KtMbtd.DrawFloor> fbx)
        {
            // Each figure's point is item 4 of its record; figures without one are skipped.
            var our = figs.Select(f => P(At(L(f), 4))).Where(q => q != null).ToList();
            // The x and y minimums are taken separately, so the point can lie left of one figure
            // and below another rather than at any figure's corner.
            if (our.Count > 0) return new[] { our.Min(q => q[0]), our.Min(q => q[1]) - 10500 };
            if (fbx.Count > 0) return new[] { fbx.Min(f => f.Fbx[0]), fbx.Min(f => f.Fbx[1]) - 4000 };
            return null;
        }

        /// <summary>
        /// Used for sorting: "T2" gives "T000002" and "T10" gives "T000010", so T2 sorts before T10
        /// as plain text does not.
        /// </summary>
        static string NatKey(string s)
        {
            // Khóa sắp xếp tự nhiên: cụm số -> 6 chữ số đệm 0; bỏ khoảng trắng.
            var kb = new StringBuilder();
            var num = "";
            // The trailing space flushes a number that ends the string; spaces themselves are
            // never kept.
            string cnt = s + " ";
            for (int j = 0; j < cnt.Length; j++)
            {
                char ch = cnt[j];
                if (ch >= '0' && ch <= '9') { num += ch; continue; }
                // Runs longer than six digits keep only their first six, so "1234567" and
                // "1234568" give the same key.
                if (num != "") { kb.Append(num.Length >= 6 ? num.Substring(0, 6) : num.PadLeft(6, '0')); num = ""; }
                if (ch != ' ') kb.Append(ch);
            }
            return kb.ToString();
        }

        static string FlrShort(string n)
        {
            // "TẦNG k" -> "Tk"; tên khác giữ nguyên.
            n = n ?? "";
            var up = n.ToUpperInvariant();
            // Index 1 is not checked, so any letter may stand there ("TẦNG 3" and "TANG 3" both
            // become "T3"); the length test keeps Substring(2, 3) in range, and "TẦNG " alone
            // gives "T".
            if (up.Length >= 5 && up[0] == 'T' && up.Substring(2, 3) == "NG ")
                return "T" + n.Substring(5);
            return n;
        }


        // ----- Cửa MBTD: mặt đứng -----

        // Trạng thái mặt đứng: "FRONT VIEW", không có thì "MAT DUNG*".
        static Tuple<BlockVisibilityParameter, string> ElevState(DynDef def, DynValues cur)
        {
            string Norm(string n) => KtDoors.Norm(n);
            foreach (var v in def.Vis)
            {
                // A "FRONT VIEW" state wins on any visibility parameter, before any "MAT DUNG"
                // match is tried.
                var nm = v.States.Values.Select(s => s.Name).FirstOrDefault(n => string.Equals(n, "FRONT VIEW", StringComparison.OrdinalIgnoreCase));
                if (nm != null) return Tuple.Create(v, nm);
            }
            foreach (var v in def.Vis)
            {
                var names = v.States.Values.Select(s => s.Name).ToList();
                var dung = names.FirstOrDefault(n => Norm(n).StartsWith("MAT DUNG"));
                if (dung != null)
                {
                    string cur2;
                    string ci = cur != null && cur.Vis.TryGetValue(v.Id, out cur2) ? cur2 : null;
                    var k = Norm(ci);
                    // nk is the prefix length to cut from the current state: "Mặt bằng" has 8
                    // characters and "Mặt cắt" 7, so a current "Mặt bằng 2 cánh" asks for "Mặt
                    // đứng 2 cánh".
                    int nk = k.StartsWith("MAT BANG") || k.StartsWith("MAT DUNG") ? 8 : k.StartsWith("MAT CAT") ? 7 : -1;
                    string want = nk >= 0 && ci != null && ci.Length >= nk ? "Mặt đứng" + ci.Substring(nk) : "Mặt đứng";
                    return Tuple.Create(v, names.FirstOrDefault(n => string.Equals(n, want, StringComparison.OrdinalIgnoreCase)) ?? dung);
                }
            }
            return null;
        }

        /// <summary>
        /// A new insert of the door's block switched to its elevation state, with its base at (px,
        /// yb) and reading along the footprint; null when the block cannot give one.
        /// </summary>
        static Insert DoorElevInsert(Ctx c, Insert e, double[] foot, double ul, double px, double yb)
        {
            if (Kx.Has(e, "LORLEFEN_FAM")) return null;
            var def0 = DynBlock.Definition(e);
            if (def0 == null) return null;
            var def = DynDef.Of(def0);
            if (def == null || def.Unsupported != null) return null;
            var cur = DynBlock.Values(e);
            var fs = ElevState(def, cur);
            if (fs == null) return null;
            // The visibility values are cloned so the plan door's own block values stay unchanged.
            var vals = cur.Clone(); vals.Vis[fs.Item1.Id] = fs.Item2;
            Insert ins;
            try { ins = DynBlock.NewInsert(c.Doc, def, vals); } catch { return null; }
            // Measured at the origin, unrotated, with the plan door's scales, so qb is the
            // elevation's own box.
            ins.InsertPoint = CSMath.XYZ.Zero; ins.Rotation = 0; ins.XScale = e.XScale; ins.YScale = e.YScale; ins.ZScale = e.ZScale;
            var qb = KtDoors.InsBox(ins);
            if (qb == null) return null;
            var lo = new double[] { qb[0], qb[1] };
            var hi = new double[] { qb[2], qb[3] };
            // Direction of the footprint divided by ul; Math.Max keeps ul below 1 from dividing by
            // zero.
            double ksx = (foot[2] - foot[0]) / Math.Max(1.0, ul), ksy = (foot[3] - foot[1]) / Math.Max(1.0, ul);
            double rot = e.Rotation;
            double mir = e.XScale < 0 ? -1 : 1;
            // Projects the door's (possibly mirrored) local x axis on the footprint: positive when
            // the block reads in the footprint's direction, and the elevation is then drawn
            // unmirrored.
            double fprod = Math.Cos(rot) * mir * ksx + Math.Sin(rot) * mir * ksy;
            int handed = fprod > 0 ? 1 : -1;
            // A negative scale mirrors the box on that axis, so its low and high corners swap
            // sides.
            if (e.XScale < 0) { var t = new double[] { -hi[0], lo[1] }; var z = new double[] { -lo[0], hi[1] }; lo = t; hi = z; }
            if (e.YScale < 0) { var t = new double[] { lo[0], -hi[1] }; var z = new double[] { hi[0], -lo[1] }; lo = t; hi = z; }
            // An elevation narrower than 1 unit is dropped.
            if (hi[0] - lo[0] < 1.0) return null;
            // goy puts the box bottom on yb; gox sets the x shift for the unmirrored case and,
            // when handed is -1 and the insert is mirrored, shifts by ul from the start.
            double gox = handed > 0 ? (0 - lo[0]) : (ul + lo[0]), goy = 0 - lo[1];
            ins.Rotation = 0; ins.XScale = handed * Math.Abs(e.XScale); ins.YScale = Math.Abs(e.YScale);
            ins.InsertPoint = new CSMath.XYZ(px + gox, yb + goy, 0);
            ins.Layer = Lay(c, "KT-CHITIET");
            return ins;
        }

        // Mặt đứng cửa vẽ đơn giản: khung, cánh, kính và đường mở cánh.
        static void DoorElevDraw(Ctx c, Insert e, double[] foot, double ul, double h, bool win, double px, double yb, List<Entity> es)
        {
            // The leaf count is the first KT_LEAVES short, clamped to 1–6; without it a window has
            // 2 leaves and a door 1.
            var lvs = Kx.Values(e, "KT_LEAVES").OfType<short>().ToList();
            var dd = Kx.Values(e, "KT_DOOR");
            string mat = dd.Count > 3 ? Convert.ToString(dd[3], IC) : null;
            // Without a material (KT_DOOR item 3) the leaves are drawn as glass.
            bool glassMat = mat == null || KtDoors.Norm(mat).Contains("KINH");
            int nCan = Math.Max(1, Math.Min(6, lvs.Count > 0 ? lvs[0] : (win ? 2 : 1)));
            double ksx = (foot[2] - foot[0]) / Math.Max(1.0, ul), ksy = (foot[3] - foot[1]) / Math.Max(1.0, ul);
            // Vị trí bản lề (tâm cung trong block) chiếu lên trục cửa.
            var anchors = new List<double>();
            if (e.Block != null)
                foreach (var arc in e.Block.Entities.OfType<Arc>())
                {
                    // Each arc centre of the block, taken through the door's rotation and scales
                    // to the drawing, is a hinge position; the block's base point is not applied.
                    double wx = e.InsertPoint.X + Math.Cos(e.Rotation) * e.XScale * arc.Center.X - Math.Sin(e.Rotation) * e.YScale * arc.Center.Y;
                    double wy = e.InsertPoint.Y + Math.Sin(e.Rotation) * e.XScale * arc.Center.X + Math.Cos(e.Rotation) * e.YScale * arc.Center.Y;
                    // Projected on the footprint, the hinge becomes a distance along the opening,
                    // comparable with the leaf edges ax0 and ax1.
                    anchors.Add((wx - foot[0]) * ksx + (wy - foot[1]) * ksy);
                }
            var loyer = Lay(c, "KT-CHITIET");
            var hid = Lay(c, "KT-KHUAT");
            Action<double, double, double, double> frame = (a0, b0, a1, b1) =>
            {
                var pl = new LwPolyline { IsClosed = true, Layer = loyer, Color = Color.ByLayer,
                    Vertices = { new LwPolyline.Vertex(new CSMath.XY(px + a0, yb + b0)), new LwPolyline.Vertex(new CSMath.XY(px + a1, yb + b0)),
                                 new LwPolyline.Vertex(new CSMath.XY(px + a1, yb + b1)), new LwPolyline.Vertex(new CSMath.XY(px + a0, yb + b1)) } };
                es.Add(pl);
            };
            Action<double, double, double, double, Layer> seg = (a0, b0, a1, b1, la) =>
            {
                var l = new Line { StartPoint = new CSMath.XYZ(px + a0, yb + b0, 0), EndPoint = new CSMath.XYZ(px + a1, yb + b1, 0), Layer = la, Color = Color.ByLayer };
                // Hidden-layer lines get the drawing scale as linetype scale so their dashes show
                // at plan scale.
                if (la == hid) l.LineTypeScale = c.S;
                es.Add(l);
            };

            // For a 900 by 2200 door: outer frame 0..900 by 0..2200, inner frame 50..850 by
            // 0..2150, one leaf 800 wide with a 60 glazing bead (Math.Min(60, 0.15 * 800)).
            double vHead = win ? 40 : 50, vSill = win ? 40 : 0, vFlat = h - vHead;
            frame(0, 0, ul, h);
            frame(vHead, vSill, ul - vHead, vFlat);
            double inX0 = vHead, inW = ul - vHead - inX0, lw = inW / nCan;
            for (int i = 0; i < nCan; i++)
            {
                double ax0 = inX0 + i * lw, ax1 = ax0 + lw;
                double gd = Math.Min(60, 0.15 * lw);
                bool li;
                // The hinge goes on the leaf edge nearer to any hinge arc; without arcs the left
                // half of the leaves hinge left, the rest right, and a single leaf hinges left.
                if (anchors.Count > 0)
                {
                    double da = anchors.Min(xa => Math.Abs(xa - ax0)), db = anchors.Min(xa => Math.Abs(xa - ax1));
                    li = da <= db;
                }
                else li = (i + 0.5 < nCan / 2.0) || nCan == 1;
                // A mullion separates each leaf from the one before it.
                if (i > 0) seg(ax0, vSill, ax0, vFlat, loyer);
                frame(ax0 + gd, vSill + gd, ax1 - gd, vFlat - gd);
                if (glassMat)
                {
                    double cw = lw - 2 * gd, ch = vFlat - vSill - 2 * gd;
                    // Two short diagonal strokes in the upper right of each glass pane mark the
                    // glass.
                    double smax = 0.18 * Math.Min(cw, ch), hcx = ax1 - gd - 0.3 * cw, hcy = vFlat - gd - 0.25 * ch;
                    foreach (double off in new double[] { 0, 0.6 * smax })
                        seg(hcx - smax - off, hcy - smax + off, hcx - off, hcy + off, loyer);
                }
                // The two opening lines run from the free edge's sill and head to mid-height on
                // the hinge edge, so the point of the V marks the hinge side.
                double xo = li ? ax0 : ax1, xn = li ? ax1 : ax0, yc = (vSill + vFlat) / 2;
                seg(xn, vSill, xo, yc, hid);
                seg(xn, vFlat, xo, yc, hid);
            }
        }
    }
}
